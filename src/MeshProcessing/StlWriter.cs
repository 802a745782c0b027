/*
 * Writes a Mesh to disk as STL. SaveToStl checks its arguments and then dispatches to a binary or
 * an ASCII writer, while SaveToCompressedBinaryStl is a separate entry point that writes binary.
 * All three writers skip triangles marked IsRemoved, write triangle.Normal exactly as stored, and
 * substitute the origin for any vertex index outside the Vertices list. The binary files consist
 * of an 80-byte header, a uint32 triangle count and then 50 bytes per triangle. The compressed
 * writer first maps approximately equal positions to a single representative. It still writes the
 * same binary layout, with three full positions for each triangle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;

namespace SelbeZo.MeshProcessing
{
    /// <summary>
    /// ジオメトリデータをSTLファイルに書き込むためのクラスです。
    /// バイナリSTLとASCII STLの両方の形式をサポートしています。
    /// </summary>
    public class StlWriter
    {
        /// <summary>
        /// ジオメトリデータをSTLファイルに保存します。
        /// </summary>
        /// <param name="mesh">STLに変換するメッシュデータ。</param>
        /// <param name="outputFilePath">出力STLファイルのパス。</param>
        /// <param name="asBinary">バイナリ形式で保存するかどうか。</param>
        public static void SaveToStl(Mesh mesh, string outputFilePath, bool asBinary = true)
        {
            // A null mesh fails here, before any file is created or truncated.
            if (mesh == null)
            {
                throw new ArgumentNullException(nameof(mesh));
            }
            
            // Null and empty paths are rejected. A path made only of whitespace passes this check
            // and fails later in the stream constructor.
            if (string.IsNullOrEmpty(outputFilePath))
            {
                throw new ArgumentException("出力ファイルパスが指定されていません。", nameof(outputFilePath));
            }

            if (asBinary)
            {
                // Binary is the default when asBinary is omitted.
                SaveToBinaryStl(mesh, outputFilePath);
            }
            else
            {
                SaveToAsciiStl(mesh, outputFilePath);
            }
        }

        /// <summary>
        /// バイナリ形式でSTLファイルに保存します。
        /// </summary>
        private static void SaveToBinaryStl(Mesh mesh, string outputFilePath)
        {
            // 有効な三角形の数を計算（削除されていない三角形）
            int validTriangleCount = 0;
            // The count is computed before writing because the header stores it ahead of the
            // triangle records. It must match the IsRemoved skip in the loop below, or readers
            // will misparse the file.
            foreach (var triangle in mesh.Triangles)
            {
                if (!triangle.IsRemoved) validTriangleCount++;
            }
            
            // FileMode.Create truncates any existing file at this path.
            using (var fileStream = new FileStream(outputFilePath, FileMode.Create))
            using (var writer = new BinaryWriter(fileStream))
            {
                // ヘッダー（80バイト）の作成（ASCIIテキスト + NULL埋め）
                byte[] header = new byte[80];
                // The text is shorter than 80 bytes, so the rest of the header stays zero. It also
                // does not begin with "solid", which some readers use to recognize ASCII STL.
                Encoding.ASCII.GetBytes("STL file created by SelbeZo Mesh Processor").CopyTo(header, 0);
                writer.Write(header);

                // 三角形の数（4バイト）- 削除された三角形を除外
                writer.Write((uint)validTriangleCount);

                // 各三角形のデータを書き込み
                foreach (var triangle in mesh.Triangles)
                {
                    // 削除されたトライアングルをスキップ
                    if (triangle.IsRemoved) continue;
                    
                    // 法線ベクトル
                    Vector3 normal = triangle.Normal;
                    // BinaryWriter writes each float as 4 little-endian IEEE bytes, which is what
                    // binary STL expects.
                    writer.Write(normal.X);
                    writer.Write(normal.Y);
                    writer.Write(normal.Z);
                    
                    // 頂点データの取得と検証
                    bool hasZeroVertices = false;
                    Vector3[] vertices = new Vector3[3];
                    
                    for (int i = 0; i < 3; i++)
                    {
                        int vertexIndex = triangle.GetVertexIndex(i);
                        // Out-of-range indices still produce a full triangle record located at the
                        // origin. This keeps the number of records equal to the count already
                        // written.
                        if (vertexIndex >= 0 && vertexIndex < mesh.Vertices.Count)
                        {
                            vertices[i] = mesh.Vertices[vertexIndex].Position;
                            
                            // 頂点が (0,0,0) の場合の検証
                            if (vertices[i].X == 0 && vertices[i].Y == 0 && vertices[i].Z == 0)
                            {
                                // A vertex that really lies at (0,0,0) is flagged here as well, so
                                // the warning does not necessarily mean the data is bad.
                                hasZeroVertices = true;
                            }
                        }
                        else
                        {
                            vertices[i] = Vector3.Zero;
                            hasZeroVertices = true;
                        }
                    }
                    
                    // もし頂点データに異常があれば警告を表示（デバッグ用）
                    if (hasZeroVertices)
                    {
                        // The reported index is the triangle's position among all triangles,
                        // removed ones included, as found by IndexOf on a fresh list.
                        Console.WriteLine($"警告: ゼロ座標の頂点が検出されました。三角形インデックス: {mesh.Triangles.ToList().IndexOf(triangle)}");
                    }
                    
                    // 頂点データを書き込み
                    for (int i = 0; i < 3; i++)
                    {
                        writer.Write(vertices[i].X);
                        writer.Write(vertices[i].Y);
                        writer.Write(vertices[i].Z);
                    }
                    
                    // アトリビュートデータ（2バイト）- 通常は0
                    writer.Write((ushort)0);
                }
            }
        }

        /// <summary>
        /// ASCII形式でSTLファイルに保存します。
        /// </summary>
        private static void SaveToAsciiStl(Mesh mesh, string outputFilePath)
        {
            // Passing false overwrites any existing file. Encoding.ASCII turns non-ASCII
            // characters, such as those in a file name, into '?'.
            using (var writer = new StreamWriter(outputFilePath, false, Encoding.ASCII))
            {
                // ファイル名を抽出してソリッド名として使用
                string solidName = Path.GetFileNameWithoutExtension(outputFilePath);
                
                // The solid name is the file name without its folder or extension, so
                // "out/part.stl" gives "solid part".
                writer.WriteLine($"solid {solidName}");

                // 各三角面の書き込み
                foreach (var triangle in mesh.Triangles)
                {
                    // 削除された三角形をスキップ
                    if (triangle.IsRemoved) continue;
                    
                    // 法線ベクトル
                    Vector3 normal = triangle.Normal;
                    // The indentation follows the usual ASCII STL nesting of facet, outer loop and
                    // vertex.
                    writer.WriteLine($"  facet normal {FormatFloat(normal.X)} {FormatFloat(normal.Y)} {FormatFloat(normal.Z)}");
                    writer.WriteLine("    outer loop");
                    
                    // 頂点データの取得と検証
                    bool hasZeroVertices = false;
                    Vector3[] vertices = new Vector3[3];
                    
                    for (int i = 0; i < 3; i++)
                    {
                        int vertexIndex = triangle.GetVertexIndex(i);
                        if (vertexIndex >= 0 && vertexIndex < mesh.Vertices.Count)
                        {
                            vertices[i] = mesh.Vertices[vertexIndex].Position;
                            
                            // 頂点が (0,0,0) の場合の検証
                            if (vertices[i].X == 0 && vertices[i].Y == 0 && vertices[i].Z == 0)
                            {
                                hasZeroVertices = true;
                            }
                        }
                        else
                        {
                            vertices[i] = Vector3.Zero;
                            hasZeroVertices = true;
                        }
                    }
                    
                    // もし頂点データに異常があれば警告を表示（デバッグ用）
                    if (hasZeroVertices)
                    {
                        // This is the same warning as the binary writer and uses the same indexing
                        // rule.
                        Console.WriteLine($"警告: ゼロ座標の頂点が検出されました。三角形インデックス: {mesh.Triangles.ToList().IndexOf(triangle)}");
                    }
                    
                    // 頂点データを書き込み
                    for (int i = 0; i < 3; i++)
                    {
                        writer.WriteLine($"      vertex {FormatFloat(vertices[i].X)} {FormatFloat(vertices[i].Y)} {FormatFloat(vertices[i].Z)}");
                    }
                    
                    writer.WriteLine("    endloop");
                    writer.WriteLine("  endfacet");
                }

                // The closing line repeats the name used on the opening solid line.
                writer.WriteLine($"endsolid {solidName}");
            }
        }
        
        /// <summary>
        /// 浮動小数点数を文字列にフォーマットします（一貫したフォーマットを使用）
        /// </summary>
        private static string FormatFloat(float value)
        {
            // Every value is written with exactly six decimals and a '.' separator, whatever the
            // current culture. For example, 1.5f gives "1.500000" and -0.25f gives "-0.250000".
            return value.ToString("0.000000", System.Globalization.CultureInfo.InvariantCulture);
        }
        
        /// <summary>
        /// 頂点の圧縮に対応したバイナリSTLファイル書き込み（保存容量を削減）
        /// 重複頂点の除去、動的な三角形数の計算を行います
        /// </summary>
        /// <param name="mesh">STLに変換するメッシュデータ</param>
        /// <param name="outputFilePath">出力STLファイルのパス</param>
        public static void SaveToCompressedBinaryStl(Mesh mesh, string outputFilePath)
        {
            // 重複頂点を除去したリストを作成
            var uniqueVertices = new Dictionary<Vector3, int>(new Vector3ApproximateComparer());
            // The list runs parallel to the dictionary, so each dictionary value is the position
            // of that vertex in this list.
            var uniqueVertexList = new List<Vector3>();
            
            // 削除された三角形でない有効な三角形のみを処理
            int uniqueVertexIndex = 0;
            foreach (var triangle in mesh.Triangles)
            {
                if (triangle.IsRemoved) continue;
                
                for (int i = 0; i < 3; i++)
                {
                    int vertexIndex = triangle.GetVertexIndex(i);
                    // Invalid indices are left out of the dictionary here. The writing loop below
                    // handles them by writing the origin.
                    if (vertexIndex >= 0 && vertexIndex < mesh.Vertices.Count)
                    {
                        Vector3 vertexPos = mesh.Vertices[vertexIndex].Position;
                        
                        // 既に同一の頂点が登録されているか確認
                        if (!uniqueVertices.ContainsKey(vertexPos))
                        {
                            // Only the first position in each approximate group is stored. Any
                            // later position that compares Equal maps back to that first one.
                            uniqueVertices[vertexPos] = uniqueVertexIndex++;
                            uniqueVertexList.Add(vertexPos);
                        }
                    }
                }
            }
            
            using (var fileStream = new FileStream(outputFilePath, FileMode.Create))
            using (var writer = new BinaryWriter(fileStream))
            {
                // ヘッダー（80バイト）の作成（ASCIIテキスト + NULL埋め）
                byte[] header = new byte[80];
                Encoding.ASCII.GetBytes("Compressed STL by SelbeZo Mesh Processor").CopyTo(header, 0);
                writer.Write(header);

                // 有効な三角形の数を計算（削除されていない三角形）
                int validTriangleCount = mesh.Triangles.Count(t => !t.IsRemoved);

                // 三角形の数（4バイト）
                writer.Write((uint)validTriangleCount);

                // 各三角形のデータを書き込み
                foreach (var triangle in mesh.Triangles)
                {
                    // 削除されたトライアングルをスキップ
                    if (triangle.IsRemoved) continue;
                    
                    // 法線ベクトル
                    writer.Write(triangle.Normal.X);
                    writer.Write(triangle.Normal.Y);
                    writer.Write(triangle.Normal.Z);
                    
                    // 頂点データ（重複を排除した参照に置き換え）
                    for (int i = 0; i < 3; i++)
                    {
                        int vertexIndex = triangle.GetVertexIndex(i);
                        
                        if (vertexIndex >= 0 && vertexIndex < mesh.Vertices.Count)
                        {
                            // ユニークな頂点に対応するインデックスを取得
                            Vector3 vertexPos = mesh.Vertices[vertexIndex].Position;
                            // This lookup uses the same comparer and the same positions as the
                            // first pass, so it finds the key unless the mesh changes between the
                            // two passes.
                            int uniqueIdx = uniqueVertices[vertexPos];
                            Vector3 uniquePos = uniqueVertexList[uniqueIdx];
                            
                            // What gets written is the group's first-seen position, which can
                            // differ from this vertex by up to Epsilon in each axis.
                            writer.Write(uniquePos.X);
                            writer.Write(uniquePos.Y);
                            writer.Write(uniquePos.Z);
                        }
                        else
                        {
                            // 無効なインデックスの場合は原点を使用
                            writer.Write(0.0f);
                            writer.Write(0.0f);
                            writer.Write(0.0f);
                        }
                    }
                    
                    // アトリビュートデータ（2バイト）
                    writer.Write((ushort)0);
                }
            }
        }
    }
    
    /// <summary>
    /// Vector3の近似的な等価比較を行うためのコンパレーター
    /// </summary>
    internal class Vector3ApproximateComparer : IEqualityComparer<Vector3>
    {
        /// <summary>
        /// Two positions count as equal only when every axis differs by less than this value.
        /// </summary>
        private const float Epsilon = 0.00001f;
        
        public bool Equals(Vector3 x, Vector3 y)
        {
            return Math.Abs(x.X - y.X) < Epsilon &&
                   Math.Abs(x.Y - y.Y) < Epsilon &&
                   Math.Abs(x.Z - y.Z) < Epsilon;
        }
        
        /// <summary>
        /// The hash snaps each axis to the nearest 0.00001 step and scales it to an integer. For
        /// example, X = 1.234567 gives 123456.7, which rounds to 123457, and the later
        /// ×0.00001×100000 leaves 123457.
        /// </summary>
        public int GetHashCode(Vector3 obj)
        {
            // 近似比較に対応するためのハッシュコード計算
            int x = (int)(Math.Round(obj.X / Epsilon) * Epsilon * 100000);
            int y = (int)(Math.Round(obj.Y / Epsilon) * Epsilon * 100000);
            int z = (int)(Math.Round(obj.Z / Epsilon) * Epsilon * 100000);
            
            unchecked
            {
                // The three integers are combined with the common 17/23 multiply-add. unchecked
                // lets the arithmetic wrap on overflow instead of throwing.
                int hash = 17;
                hash = hash * 23 + x.GetHashCode();
                hash = hash * 23 + y.GetHashCode();
                hash = hash * 23 + z.GetHashCode();
                return hash;
            }
        }
    }
}

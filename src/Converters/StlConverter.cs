/*
 * Writes an ASCII STL file from an STL input. An input that IsBinaryStl rejects is treated as
 * already text and copied unchanged. Otherwise ConvertBinaryToText checks the header's triangle
 * count against the file length, and ConvertValidatedFile rewrites each 50-byte record as a facet
 * with culture-invariant numbers. Malformed or truncated input surfaces as InvalidDataException,
 * and other I/O errors come back wrapped in IOException.
 */
using System;
using System.IO;
using System.Text;

namespace SelbeZo
{
    class StlConverter
    {
        // バイナリSTLファイルをテキストSTLファイルに変換する
        public static void ConvertBinaryToText(string inputFile, string outputFile)
        {
            // 出力ディレクトリが存在しない場合は作成
            string outputDir = Path.GetDirectoryName(outputFile);
            // An empty directory part means the output is a bare file name in the current folder,
            // so nothing is created.
            if (!string.IsNullOrEmpty(outputDir) && !Directory.Exists(outputDir))
            {
                Directory.CreateDirectory(outputDir);
            }

            // すでにテキストSTLならそのまま使用
            if (!IsBinaryStl(inputFile))
            {
                // Input and output are compared case-insensitively; when they match, nothing is
                // copied and the file is used as it is.
                if (!string.Equals(inputFile, outputFile, StringComparison.OrdinalIgnoreCase))
                    File.Copy(inputFile, outputFile, true);
                return;
            }

            // ファイルサイズの検査
            FileInfo fileInfo = new FileInfo(inputFile);
            if (fileInfo.Length < 84)
            {
                throw new InvalidDataException("入力ファイルが小さすぎます。有効なSTLバイナリファイルではない可能性があります。");
            }

            // 三角形数を読み取って、整合性チェック
            using (FileStream fs = new FileStream(inputFile, FileMode.Open, FileAccess.Read))
            using (BinaryReader reader = new BinaryReader(fs))
            {
                try
                {
                    // STLヘッダーをスキップ
                    reader.ReadBytes(80);
                    uint triangleCount = reader.ReadUInt32();

                    // ファイルサイズの期待値チェック
                    long expectedSize = 84 + (triangleCount * 50);
                    if (fileInfo.Length < expectedSize)
                    {
                        throw new InvalidDataException($"ファイルサイズ({fileInfo.Length}バイト)が三角形数({triangleCount})から予想されるサイズ({expectedSize}バイト)と一致しません。");
                    }

                    // The file is reopened read-only inside, which the outer read-only stream
                    // allows while it stays open.
                    ConvertValidatedFile(inputFile, outputFile, triangleCount);
                }
                catch (EndOfStreamException)
                {
                    throw new InvalidDataException("ファイルの読み込み中にエラーが発生しました。ファイルが破損している可能性があります。");
                }
            }
        }

        // ファイル検証済みのバイナリSTLファイルの変換処理
        private static void ConvertValidatedFile(string inputFile, string outputFile, uint triangleCount)
        {
            // Reads the header again and requires the same count as the caller validated. It then
            // writes "solid <header>", one facet per triangle and "endsolid". The output file is
            // created or overwritten before any triangle is read.
            using (FileStream fs = new FileStream(inputFile, FileMode.Open, FileAccess.Read))
            using (BinaryReader reader = new BinaryReader(fs))
            using (StreamWriter writer = new StreamWriter(outputFile))
            {
                try
                {
                    // STLヘッダーを読み込み
                    byte[] header = reader.ReadBytes(80);
                    // NULs at either end are trimmed, and a blank header becomes "Converted_STL"
                    // after "solid".
                    string headerString = Encoding.ASCII.GetString(header).Trim('\0');
                    
                    // 三角形数（検証済みの値と照合）
                    uint count = reader.ReadUInt32();
                    if (count != triangleCount)
                    {
                        throw new InvalidDataException("内部エラー: 三角形数の不一致");
                    }

                    // テキストSTLヘッダーを書き込み
                    writer.WriteLine("solid " + (string.IsNullOrWhiteSpace(headerString) ? "Converted_STL" : headerString));

                    // テキストSTL形式で三角形データを書き込み
                    for (int i = 0; i < triangleCount; i++)
                    {
                        // 法線ベクトル
                        float nx = reader.ReadSingle();
                        float ny = reader.ReadSingle();
                        float nz = reader.ReadSingle();

                        // 無効な法線ベクトルチェック
                        if (float.IsNaN(nx) || float.IsNaN(ny) || float.IsNaN(nz) ||
                            float.IsInfinity(nx) || float.IsInfinity(ny) || float.IsInfinity(nz))
                        {
                            // A bad normal is replaced by zeros with only a console warning, while
                            // a bad vertex coordinate below aborts the whole conversion.
                            Console.WriteLine($"警告: 三角形 {i + 1} の法線ベクトルに無効な値が含まれています。ゼロで置き換えます。");
                            nx = ny = nz = 0.0f;
                        }

                        // Invariant formatting keeps "." as the decimal mark in any locale, so 0.5
                        // is never written as "0,5".
                        writer.WriteLine(FormattableString.Invariant($"  facet normal {nx} {ny} {nz}"));
                        writer.WriteLine("    outer loop");

                        // 3つの頂点
                        for (int j = 0; j < 3; j++)
                        {
                            float x = reader.ReadSingle();
                            float y = reader.ReadSingle();
                            float z = reader.ReadSingle();

                            // 無効な座標値チェック
                            if (float.IsNaN(x) || float.IsNaN(y) || float.IsNaN(z) ||
                                float.IsInfinity(x) || float.IsInfinity(y) || float.IsInfinity(z))
                            {
                                throw new InvalidDataException($"三角形 {i + 1} の頂点 {j + 1} に無効な座標値が含まれています。");
                            }

                            writer.WriteLine(FormattableString.Invariant($"      vertex {x} {y} {z}"));
                        }

                        writer.WriteLine("    endloop");
                        writer.WriteLine("  endfacet");

                        // 属性バイト数
                        reader.ReadUInt16();
                    }

                    writer.WriteLine("endsolid");
                }
                catch (EndOfStreamException)
                {
                    throw new InvalidDataException("ファイルの読み込み中に予期せぬ終端に達しました。ファイルが破損している可能性があります。");
                }
                catch (IOException ex)
                {
                    // Other I/O errors are rethrown with a combined message, keeping the original
                    // as the inner exception.
                    throw new IOException($"ファイルの読み書き中にエラーが発生しました: {ex.Message}", ex);
                }
            }
        }

        // バイナリSTLかどうかを判定する
        public static bool IsBinaryStl(string filePath)
        {
            // Decides by size alone: true when the length is at least 84 + 50 × the count in bytes
            // 80–83; the content is never checked. For example, a 684-byte file with count 12
            // needs 684 bytes and is accepted. A missing file, one under 84 bytes or any exception
            // gives false.
            try
            {
                if (!File.Exists(filePath))
                    return false;

                FileInfo fileInfo = new FileInfo(filePath);

                // バイナリSTLの最小サイズは84バイト（ヘッダー80 + 三角形数4バイト）
                if (fileInfo.Length < 84)
                    return false;

                using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                using (BinaryReader reader = new BinaryReader(fs))
                {
                    // STLヘッダーをスキップ
                    reader.ReadBytes(80);

                    // 三角形数を読み取る
                    uint triangleCount = reader.ReadUInt32();

                    // ファイルサイズの期待値計算
                    long expectedSize = 84 + (triangleCount * 50);

                    // サイズが期待値以上ならバイナリSTL（末尾の余分なバイトは許容）
                    return fileInfo.Length >= expectedSize;
                }
            }
            catch
            {
                return false;
            }
        }
    }
}

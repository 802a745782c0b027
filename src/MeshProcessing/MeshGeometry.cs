/*
 * Defines the per-element data that the mesh links by index. A vertex holds a position, a normal,
 * flags and the list of triangles that use it. A triangle holds three vertex indices, three edge
 * slots that stay at -1 until assigned, a normal, and degenerate and removed flags. The geometry
 * helpers take the mesh's vertex list and look up each corner position by index.
 */
using System;
using System.Collections.Generic;
using System.Numerics;


namespace SelbeZo.MeshProcessing
{

    /// <summary>
    /// メッシュの頂点を表すクラス
    /// </summary>
    public class Vertex
    {
        // この頂点が属するトライアングルのインデックスのリスト
        private List<int> _triangleIndices;

        public Vector3 Position { get; set; }
        public Vector3 Normal { get; set; }
        public bool IsBoundary { get; set; }

        /// <summary>
        /// この頂点が非多様体点（非マニホールド）かどうか
        /// </summary>
        public bool IsNonManifold { get; set; }

        public Vertex(Vector3 position)
        {
            Position = position;
            Normal = Vector3.Zero;
            IsBoundary = false;
            IsNonManifold = false;
            _triangleIndices = new List<int>();
        }

        /// <summary>
        /// この頂点が属するトライアングルのインデックス
        /// </summary>
        public IReadOnlyList<int> TriangleIndices => _triangleIndices;

        /// <summary>
        /// 頂点に関連するトライアングルを追加
        /// </summary>
        public void AddTriangle(int triangleIndex)
        {
            // The linear Contains check keeps each triangle index at most once, so repeated
            // AddTriangle calls do not inflate the list.
            if (!_triangleIndices.Contains(triangleIndex))
            {
                _triangleIndices.Add(triangleIndex);
            }
        }

        /// <summary>
        /// 頂点から関連するトライアングルを削除
        /// </summary>
        public void RemoveTriangle(int triangleIndex)
        {
            // List.Remove drops the first match, and an index that is not present is a no-op.
            _triangleIndices.Remove(triangleIndex);
        }
    }



    /// <summary>
    /// メッシュのトライアングルを表すクラス
    /// </summary>
    public class Triangle
    {
        // 3つの頂点インデックスと3つのエッジインデックスを格納
        private int[] _vertexIndices;
        private int[] _edgeIndices;

        public Vector3 Normal { get; set; }

        /// <summary>
        /// このトライアングルが退化している（面積がゼロ）かどうか
        /// </summary>
        public bool IsDegenerate { get; set; }

        /// <summary>
        /// このトライアングルが削除されたかどうか（穴埋めや修復で使用）
        /// </summary>
        public bool IsRemoved { get; set; }

        public Triangle(int v1, int v2, int v3, Vector3 normal)
        {
            _vertexIndices = new[] { v1, v2, v3 };
            // -1 marks an edge slot that has not been assigned yet.
            _edgeIndices = new[] { -1, -1, -1 }; // 初期値は未接続
            Normal = normal;
            IsDegenerate = false;
            IsRemoved = false;
        }

        /// <summary>
        /// 指定した位置の頂点インデックスを取得
        /// </summary>
        public int GetVertexIndex(int index)
        {
            // Valid slots are 0 to 2; other values throw from the array access.
            return _vertexIndices[index];
        }

        /// <summary>
        /// 指定した位置のエッジインデックスを取得
        /// </summary>
        public int GetEdgeIndex(int index)
        {
            return _edgeIndices[index];
        }

        /// <summary>
        /// エッジインデックスを設定
        /// </summary>
        public void SetEdge(int index, int edgeIndex)
        {
            _edgeIndices[index] = edgeIndex;
        }

        /// <summary>
        /// 指定した頂点がこのトライアングルに含まれるかどうか
        /// </summary>
        public bool ContainsVertex(int vertexIndex)
        {
            return Array.IndexOf(_vertexIndices, vertexIndex) != -1;
        }

        /// <summary>
        /// トライアングルの面積を計算
        /// </summary>
        public float CalculateArea(List<Vertex> vertices)
        {
            var p1 = vertices[_vertexIndices[0]].Position;
            var p2 = vertices[_vertexIndices[1]].Position;
            var p3 = vertices[_vertexIndices[2]].Position;

            // Half the cross-product length gives the area. For example, (0,0,0), (2,0,0), (0,2,0)
            // give a cross product of (0,0,4) and an area of 2.
            return Vector3.Cross(p2 - p1, p3 - p1).Length() / 2;
        }

        /// <summary>
        /// トライアングルの周囲の長さを計算
        /// </summary>
        public float CalculatePerimeter(List<Vertex> vertices)
        {
            var p1 = vertices[_vertexIndices[0]].Position;
            var p2 = vertices[_vertexIndices[1]].Position;
            var p3 = vertices[_vertexIndices[2]].Position;

            float edge1 = Vector3.Distance(p1, p2);
            float edge2 = Vector3.Distance(p2, p3);
            float edge3 = Vector3.Distance(p3, p1);

            return edge1 + edge2 + edge3;
        }

        /// <summary>
        /// トライアングルのアスペクト比を計算（周長と面積から求め、正三角形で1.0）
        /// </summary>
        public float CalculateAspectRatio(List<Vertex> vertices)
        {
            var p1 = vertices[_vertexIndices[0]].Position;
            var p2 = vertices[_vertexIndices[1]].Position;
            var p3 = vertices[_vertexIndices[2]].Position;

            // The ratio is P² / (12·√3·A), which equals 1 for an equilateral triangle: side 1
            // gives P=3 and A=√3/4, so 9/9=1. A right isosceles triangle with legs of 1 gives
            // about 11.657/10.392 ≈ 1.12.
            float edge1 = Vector3.Distance(p1, p2);
            float edge2 = Vector3.Distance(p2, p3);
            float edge3 = Vector3.Distance(p3, p1);

            // 面積ベクトルの計算
            Vector3 area = Vector3.Cross(p2 - p1, p3 - p1);
            float areaLength = area.Length() / 2f;

            // 最小面積を設定（ゼロ除算を防ぐ）
            const float minArea = 1e-8f;

            // 面積が小さすぎる場合は退化トライアングルと判断
            if (areaLength < minArea)
            {
                // Areas below 1e-8 return float.MaxValue, so degenerate triangles rank as the
                // worst quality.
                return float.MaxValue; // 非常に高いアスペクト比を返す（悪い品質）
            }

            // より数値的に安定した計算方法
            // 正三角形からの比率を計算することで数値的安定性を向上
            float perimeter = edge1 + edge2 + edge3;

            // 正三角形の場合のアスペクト比は1.0
            // それより大きくなると品質が悪い
            float aspectRatio = (perimeter * perimeter) / (12.0f * (float)Math.Sqrt(3) * areaLength);

            // 数値的安定性をチェック（NaNやInfinityを防ぐ）
            if (float.IsNaN(aspectRatio) || float.IsInfinity(aspectRatio))
            {
                return float.MaxValue;
            }

            // 極端に小さい値を防ぐ（1.0を下回るのは正三角形の丸め誤差）
            if (aspectRatio < 1.0f)
            {
                // Rounding can push an equilateral result slightly below 1, so values are clamped
                // to 1.
                return 1.0f;
            }

            return aspectRatio;
        }


    }
}

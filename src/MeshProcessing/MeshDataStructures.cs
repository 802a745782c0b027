/*
 * Core mesh data types: undirected edges with their adjacent triangle lists and a hashable edge
 * key, an axis-aligned bounding box, a uniform-grid spatial index over vertex positions, an STL
 * facet record, a tolerance-based Vector3 comparer, and the option and result bags for the
 * optimization pipeline. SpatialIndex is the only type whose behavior spans several members. A
 * constructor or Build fixes the box and the cell scale, and AddVertex and UpdateBounds keep the
 * grid and its vertex list in step as points arrive. The queries map a position to a cell, gather
 * indices from the surrounding cells and filter them by squared distance, returning indices into
 * the stored vertex list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace SelbeZo.MeshProcessing
{
    /// <summary>
    /// Undirected edge between two vertex indices, stored smallest first, that also records which
    /// triangles use it; the triangle count drives the boundary and non-manifold tests.
    /// </summary>
    public class Edge
    {
        public int VertexIndex1 { get; }
        public int VertexIndex2 { get; }
        /// <summary>
        /// Triangle indices adjacent to this edge, kept free of duplicates by AddTriangle; its
        /// count is what IsBoundary and IsNonManifold read.
        /// </summary>
        private List<int> _triangleIndices;

        /// <summary>
        /// Exactly one adjacent triangle marks an open border; an edge with no triangles yet counts
        /// as neither boundary nor non-manifold.
        /// </summary>
        public bool IsBoundary => _triangleIndices.Count == 1;
        /// <summary>
        /// Three or more triangles sharing one edge break the two-face rule of a manifold surface,
        /// for example three fins meeting along one line.
        /// </summary>
        public bool IsNonManifold => _triangleIndices.Count > 2;

        public Edge(int v1, int v2)
        {
            // Ordering the pair makes Edge(7, 3) and Edge(3, 7) hold identical indices, so both
            // directions describe the same edge.
            if (v1 <= v2)
            {
                VertexIndex1 = v1;
                VertexIndex2 = v2;
            }
            else
            {
                VertexIndex1 = v2;
                VertexIndex2 = v1;
            }
            _triangleIndices = new List<int>();
        }

        public IReadOnlyList<int> TriangleIndices => _triangleIndices;

        public void AddTriangle(int triangleIndex)
        {
            // Contains is a linear scan, which stays cheap because an edge normally has one or two
            // triangles; adding an index that is already present leaves the list unchanged.
            if (!_triangleIndices.Contains(triangleIndex))
            {
                _triangleIndices.Add(triangleIndex);
            }
        }

        public void RemoveTriangle(int triangleIndex)
        {
            // List.Remove deletes only the first match and returns false without error when the
            // index is absent; because AddTriangle never stores duplicates, one call removes the
            // index fully.
            _triangleIndices.Remove(triangleIndex);
        }

        public bool ContainsVertex(int vertexIndex)
        {
            return VertexIndex1 == vertexIndex || VertexIndex2 == vertexIndex;
        }

        /// <summary>
        /// Both indices must be valid positions in the given list; the result is the Euclidean
        /// distance between the two vertex positions.
        /// </summary>
        public float CalculateLength(List<Vertex> vertices)
        {
            var v1 = vertices[VertexIndex1].Position;
            var v2 = vertices[VertexIndex2].Position;
            return Vector3.Distance(v1, v2);
        }
    }

    /// <summary>
    /// Value-type key for dictionaries and sets of edges, normalized like Edge so that both vertex
    /// orders compare and hash the same.
    /// </summary>
    public struct EdgeKey : IEquatable<EdgeKey>
    {
        public int VertexIndex1 { get; }
        public int VertexIndex2 { get; }

        public EdgeKey(int v1, int v2)
        {
            if (v1 <= v2)
            {
                VertexIndex1 = v1;
                VertexIndex2 = v2;
            }
            else
            {
                VertexIndex1 = v2;
                VertexIndex2 = v1;
            }
        }

        /// <summary>
        /// Boxed comparisons unwrap to the typed Equals; any object that is not an EdgeKey,
        /// including null, is unequal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is EdgeKey key)
            {
                return Equals(key);
            }
            return false;
        }

        public bool Equals(EdgeKey other)
        {
            return VertexIndex1 == other.VertexIndex1 && VertexIndex2 == other.VertexIndex2;
        }

        public override int GetHashCode()
        {
            // Overflow wraps instead of throwing even in a checked build. Example: EdgeKey(5, 2)
            // normalizes to (2, 5), and an int hashes to its own value, so hash = (17 * 23 + 2) *
            // 23 + 5 = 9044.
            unchecked
            {
                int hash = 17;
                hash = hash * 23 + VertexIndex1.GetHashCode();
                hash = hash * 23 + VertexIndex2.GetHashCode();
                return hash;
            }
        }
    }

    /// <summary>
    /// Axis-aligned box given by two opposite corners; the constructor does no validation, so Min
    /// may exceed Max.
    /// </summary>
    public struct BoundingBox
    {
        public Vector3 Min { get; }
        public Vector3 Max { get; }

        public BoundingBox(Vector3 min, Vector3 max)
        {
            Min = min;
            Max = max;
        }

        /// <summary>
        /// Inverted box: Min holds the largest float and Max the most negative one. The first
        /// Vector3.Min/Max merge with any point therefore replaces both corners, and Contains is
        /// false for every point until then.
        /// </summary>
        public static BoundingBox Empty()
        {
            return new BoundingBox(
                new Vector3(float.MaxValue),
                new Vector3(float.MinValue));
        }

        /// <summary>
        /// For Empty() this evaluates to the origin, because the opposite float extremes cancel
        /// exactly.
        /// </summary>
        public Vector3 Center => (Min + Max) * 0.5f;
        /// <summary>
        /// Negative on every axis for an inverted box such as Empty().
        /// </summary>
        public Vector3 Size => Max - Min;

        public float Diagonal => Vector3.Distance(Min, Max);

        /// <summary>
        /// Inclusive on both faces, so a point lying exactly on Min or Max counts as inside.
        /// </summary>
        public bool Contains(Vector3 point)
        {
            return point.X >= Min.X && point.X <= Max.X &&
                    point.Y >= Min.Y && point.Y <= Max.Y &&
                    point.Z >= Min.Z && point.Z <= Max.Z;
        }
    }

    // スパースグリッドを使った空間インデックス
    public class SpatialIndex
    {
        /// <summary>
        /// Vertex list that the grid's indices point into. Build adopts the caller's list instance
        /// directly, while AddVertex grows the list so that each vertex sits at its own index,
        /// padding any gaps with null.
        /// </summary>
        private List<Vertex> _vertices;
        /// <summary>
        /// Sparse grid: only cells holding at least one vertex get a key, and each key maps to the
        /// indices of the vertices inside that cell.
        /// </summary>
        private Dictionary<Tuple<int, int, int>, List<int>> _grid;
        /// <summary>
        /// Cells per axis; GetCell clamps coordinates to 0..19, so points outside the box pile into
        /// the outer layer of cells.
        /// </summary>
        private int _gridSize = 20; // グリッド解像度
        private BoundingBox _boundingBox;
        /// <summary>
        /// Cell edge length per axis, used by the queries to turn a distance into a cell radius;
        /// GetCell itself scales positions with _boundingBoxSizeReciprocal instead.
        /// </summary>
        private Vector3 _cellSize;
        /// <summary>
        /// While this is false, GetCell returns cell (0, 0, 0) for every position.
        /// </summary>
        private bool _isInitialized = false;

        // デフォルトコンストラクタ
        public SpatialIndex()
        {
            // Leaves _vertices null and _isInitialized false, so the first AddVertex or Build sets
            // up the box; until a rescale happens, the cell scale is one cell per unit of length.
            _grid = new Dictionary<Tuple<int, int, int>, List<int>>(256);
            _cellSize = new Vector3(1.0f, 1.0f, 1.0f); // デフォルトセルサイズ
            _boundingBox = BoundingBox.Empty();
            _boundingBoxSizeReciprocal = new Vector3(1.0f, 1.0f, 1.0f); // デフォルト値
        }

        // 最小・最大座標を受け取るコンストラクタ
        public SpatialIndex(Vector3 min, Vector3 max)
        {
            // Cell size and its reciprocal are derived once here from the given box. Example: min
            // (0,0,0) and max (10,2,0) give size (10,2,0), cell size (0.5, 0.1, 0.0001) and
            // reciprocal (2, 10, 10000); on the flat Z axis the floors prevent a division by zero.
            _grid = new Dictionary<Tuple<int, int, int>, List<int>>(256);

            // 境界ボックスを保存
            _boundingBox = new BoundingBox(min, max);

            // グリッドサイズの計算（最小値保護付き）
            Vector3 size = max - min;
            _cellSize = new Vector3(
                Math.Max(size.X / _gridSize, 0.0001f),
                Math.Max(size.Y / _gridSize, 0.0001f),
                Math.Max(size.Z / _gridSize, 0.0001f)
            );

            _boundingBoxSizeReciprocal = new Vector3(
                size.X > 0.0001f ? _gridSize / size.X : 10000f,
                size.Y > 0.0001f ? _gridSize / size.Y : 10000f,
                size.Z > 0.0001f ? _gridSize / size.Z : 10000f
            );

            // Marking the index initialized here means a later AddVertex outside the box goes
            // through UpdateBounds instead of resetting the box.
            _vertices = new List<Vertex>();
            _isInitialized = true;
        }

        // 境界ボックスサイズの逆数（セル計算用）
        private Vector3 _boundingBoxSizeReciprocal;

        /// <summary>
        /// Replaces all contents from a full vertex list, using that list instance itself as
        /// storage. The box is set to the tight fit of the positions, but _cellSize and
        /// _boundingBoxSizeReciprocal keep the values a constructor or UpdateBounds set, so cells
        /// use the new Min with the existing scale.
        /// </summary>
        public void Build(List<Vertex> vertices)
        {
            _vertices = vertices;
            _grid.Clear();

            // With an empty list the grid stays cleared, and the previous box and initialized flag
            // are kept.
            if (vertices.Count == 0) return;

            // 境界ボックスの計算
            Vector3 min = vertices[0].Position;
            Vector3 max = vertices[0].Position;

            foreach (var vertex in vertices)
            {
                min = Vector3.Min(min, vertex.Position);
                max = Vector3.Max(max, vertex.Position);
            }

            _boundingBox = new BoundingBox(min, max);
            // From here on, an AddVertex call that lands outside this box extends it through
            // UpdateBounds.
            _isInitialized = true;

            // グリッドセルに頂点を割り当て
            for (int i = 0; i < vertices.Count; i++)
            {
                AddVertexToGrid(vertices[i].Position, i);
            }
        }

        /// <summary>
        /// Inserts one vertex under an index chosen by the caller. On an uninitialized index, the
        /// first vertex fixes a zero-size box at its own position. Once the index is initialized, a
        /// point outside the box triggers UpdateBounds, which rebuilds the grid from the stored
        /// vertices; the new vertex is written to _vertices only after that rebuild and is added to
        /// the grid once, at the end.
        /// </summary>
        public void AddVertex(Vertex vertex, int index)
        {
            if (!_isInitialized)
            {
                if (_vertices == null || _vertices.Count == 0)
                {
                    // 初めての頂点の場合、初期境界ボックスを設定
                    _boundingBox = new BoundingBox(vertex.Position, vertex.Position);
                    // Only the cell size is reset here; the reciprocal that GetCell uses keeps its
                    // current value.
                    _cellSize = new Vector3(1.0f, 1.0f, 1.0f); // 初期値
                }
                else
                {
                    // 暫定的な境界ボックスを設定
                    _boundingBox = new BoundingBox(
                        Vector3.Min(_boundingBox.Min, vertex.Position),
                        Vector3.Max(_boundingBox.Max, vertex.Position)
                    );
                }

                _isInitialized = true;
            }
            else
            {
                // 境界ボックスの更新が必要か確認
                if (vertex.Position.X < _boundingBox.Min.X || vertex.Position.Y < _boundingBox.Min.Y ||
                    vertex.Position.Z < _boundingBox.Min.Z || vertex.Position.X > _boundingBox.Max.X ||
                    vertex.Position.Y > _boundingBox.Max.Y || vertex.Position.Z > _boundingBox.Max.Z)
                {
                    // 境界ボックスを拡張（既存の頂点もセルに登録し直す）
                    UpdateBounds(
                        Vector3.Min(_boundingBox.Min, vertex.Position),
                        Vector3.Max(_boundingBox.Max, vertex.Position)
                    );
                }
            }

            // 検索用の頂点リストにも登録（インデックスを合わせる）
            _vertices ??= new List<Vertex>();
            while (_vertices.Count <= index) _vertices.Add(null);
            // The list is padded with nulls up to the index, so sparse or out-of-order indices
            // still land at the right position; an entry already stored at that index is
            // overwritten.
            _vertices[index] = vertex;

            AddVertexToGrid(vertex.Position, index);
        }

        /// <summary>
        /// Creates the cell's index list on first use; an index added twice is listed twice in its
        /// cell.
        /// </summary>
        private void AddVertexToGrid(Vector3 position, int index)
        {
            var cell = GetCell(position);

            if (!_grid.TryGetValue(cell, out var vertexList))
            {
                vertexList = new List<int>();
                _grid[cell] = vertexList;
            }

            vertexList.Add(index);
        }

        /// <summary>
        /// Maps a position to integer cell coordinates by scaling its offset from the box minimum
        /// with the per-axis reciprocal and truncating. Example with the (0,0,0) to (10,2,0) box:
        /// the point (7.3, 1.05, 0) gives x = (int)14.6 = 14, y = (int)10.5 = 10 and z = 0; a point
        /// at X = 10 gives 20, which is clamped to 19.
        /// </summary>
        private Tuple<int, int, int> GetCell(Vector3 position)
        {
            // セルサイズが0以下の場合の安全対策
            if (!_isInitialized || _cellSize.X <= 0f || _cellSize.Y <= 0f || _cellSize.Z <= 0f)
            {
                return Tuple.Create(0, 0, 0);
            }

            // 比に基づいて値を計算（乗算の方が除算より速い）
            int x = (int)((position.X - _boundingBox.Min.X) * _boundingBoxSizeReciprocal.X);
            int y = (int)((position.Y - _boundingBox.Min.Y) * _boundingBoxSizeReciprocal.Y);
            int z = (int)((position.Z - _boundingBox.Min.Z) * _boundingBoxSizeReciprocal.Z);

            // 値を制限
            x = Math.Max(0, Math.Min(x, _gridSize - 1));
            // Truncation toward zero together with this clamp sends every point outside the box to
            // the nearest edge cell instead of producing an out-of-range key.
            y = Math.Max(0, Math.Min(y, _gridSize - 1));
            z = Math.Max(0, Math.Min(z, _gridSize - 1));

            return Tuple.Create(x, y, z);
        }

        // 最適化された近傍検索関数
        private HashSet<int> GetVerticesInNearCells(Tuple<int, int, int> cell, int cellRadius = 1)
        {
            // 初期容量を指定して作成
            var result = new HashSet<int>(Math.Min(100, _vertices?.Count ?? 100));

            // The search cube is clipped to the grid, so radius r visits at most (2r + 1)^3 cells:
            // 27 for r = 1, fewer at the grid edge. A HashSet merges the per-cell lists, so an
            // index is reported once even if it appears in several cells.
            int minX = Math.Max(0, cell.Item1 - cellRadius);
            int maxX = Math.Min(_gridSize - 1, cell.Item1 + cellRadius);
            int minY = Math.Max(0, cell.Item2 - cellRadius);
            int maxY = Math.Min(_gridSize - 1, cell.Item2 + cellRadius);
            int minZ = Math.Max(0, cell.Item3 - cellRadius);
            int maxZ = Math.Min(_gridSize - 1, cell.Item3 + cellRadius);

            for (int x = minX; x <= maxX; x++)
            {
                for (int y = minY; y <= maxY; y++)
                {
                    for (int z = minZ; z <= maxZ; z++)
                    {
                        var nearbyCell = Tuple.Create(x, y, z);
                        // Empty cells have no key, so a miss here simply skips the cell.
                        if (_grid.TryGetValue(nearbyCell, out var vertexList))
                        {
                            foreach (int idx in vertexList)
                            {
                                result.Add(idx);
                            }
                        }
                    }
                }
            }

            return result;
        }

        // 最近傍頂点検索
        public int FindNearestVertex(Vector3 position, float maxDistance = float.MaxValue)
        {
            // Returns -1 when nothing is stored, and also when no candidate in the searched cells
            // lies within maxDistance.
            if (_vertices == null || _vertices.Count == 0) return -1;

            // より効率的な近傍セル計算
            int cellRadius;
            // A finite maxDistance is turned into a cell radius using the smallest cell edge, so
            // that the cube of cells covers the whole search sphere. For example, maxDistance 0.25
            // with cell edges (0.5, 0.1, 0.0001) gives Ceiling(0.25 / 0.0001) = 2500, which the
            // clipping in GetVerticesInNearCells reduces to the full grid.
            if (maxDistance < float.MaxValue)
            {
                float minCellSize = Math.Min(Math.Min(_cellSize.X, _cellSize.Y), _cellSize.Z);
                cellRadius = (int)Math.Ceiling(maxDistance / minCellSize);
            }
            else
            {
                // A vertex farther away than one ring of cells is not seen, and -1 comes back if
                // all those cells are empty.
                cellRadius = 1; // デフォルトは直接のセル+隣接セル
            }

            var cell = GetCell(position);
            var nearbyVertices = GetVerticesInNearCells(cell, cellRadius);

            int nearestIndex = -1;

            // 最適化された頂点検索
            float minDistanceSquared = maxDistance * maxDistance;

            // With the default limit, float.MaxValue squared overflows to positive infinity, so
            // any finite candidate distance beats it on the first comparison.
            if (nearbyVertices.Count > 0)
            {
                foreach (int idx in nearbyVertices)
                {
                    var vertexPos = _vertices[idx].Position;
                    float distSquared = Vector3.DistanceSquared(position, vertexPos);

                    // Strict less-than keeps the first of several equally distant candidates, in
                    // the HashSet's enumeration order.
                    if (distSquared < minDistanceSquared)
                    {
                        minDistanceSquared = distSquared;
                        nearestIndex = idx;

                        // 非常に近い場合は早期終了
                        if (distSquared < 0.0000000001f)
                        {
                            // A squared distance below 1e-10, that is a distance below 1e-5,
                            // counts as an exact hit and is returned at once.
                            return idx;
                        }
                    }
                }
            }

            return nearestIndex;
        }

        // 指定位置の頂点を探す（最大距離付き）
        public List<int> FindVerticesInRadius(Vector3 position, float radius)
        {
            // Results are unordered indices whose squared distance is at most radius squared, so
            // points exactly on the sphere are included; a zero or negative radius returns an
            // empty list.
            var result = new List<int>();

            if (_vertices == null || _vertices.Count == 0 || radius <= 0)
                return result;

            // 最適化されたセル半径計算
            float minCellSize = Math.Min(Math.Min(_cellSize.X, _cellSize.Y), _cellSize.Z);
            // Same cell-radius rule as FindNearestVertex: radius 1.2 with a smallest cell edge of
            // 0.5 gives Ceiling(2.4) = 3 rings of cells around the center cell.
            int cellRadius = (int)Math.Ceiling(radius / minCellSize);

            // radius^2（距離の2乗）を事前計算して比較回数を減らす
            float radiusSquared = radius * radius;

            // 対象のセルを計算
            var cell = GetCell(position);
            var nearbyVertices = GetVerticesInNearCells(cell, cellRadius);

            // 結果用のリストを予約（実際の結果数で最終的に確定）
            result.Capacity = Math.Min(nearbyVertices.Count, 100);

            foreach (int idx in nearbyVertices)
            {
                var vertexPos = _vertices[idx].Position;
                if (Vector3.DistanceSquared(position, vertexPos) <= radiusSquared)
                {
                    result.Add(idx);
                }
            }

            return result;
        }

        // 効率的な境界ボックス更新メソッド
        public void UpdateBounds(Vector3 min, Vector3 max)
        {
            // 適切な境界条件をチェック
            bool significantChange = false;
            // Cell size is recalculated only when the diagonal changes by more than 20 percent of
            // the current one. Going from 10 to 13 gives 0.3 and rescales the cells; going from 10
            // to 11 gives 0.1 and keeps the old scale, moving only the box origin. Before
            // initialization no comparison is made and the scale stays as it is.
            if (_isInitialized)
            {
                Vector3 existingSize = _boundingBox.Max - _boundingBox.Min;
                float existingDiagonal = existingSize.Length();

                Vector3 newSize = max - min;
                float newDiagonal = newSize.Length();

                // 境界ボックスが20%以上変わった場合はセルサイズを再計算
                if (Math.Abs(newDiagonal - existingDiagonal) / existingDiagonal > 0.2f)
                {
                    significantChange = true;
                }
            }

            // The box is replaced even without a significant change, so GetCell then measures
            // offsets from the new Min with the old reciprocal.
            _boundingBox = new BoundingBox(min, max);

            if (significantChange)
            {
                // グリッドサイズの再計算（最小値保護付き）
                Vector3 size = max - min;
                _cellSize = new Vector3(
                    Math.Max(size.X / _gridSize, 0.0001f),
                    Math.Max(size.Y / _gridSize, 0.0001f),
                    Math.Max(size.Z / _gridSize, 0.0001f)
                );

                // The same floors as in the min/max constructor keep a flat axis from dividing by
                // zero.
                _boundingBoxSizeReciprocal = new Vector3(
                    size.X > 0.0001f ? _gridSize / size.X : 10000f,
                    size.Y > 0.0001f ? _gridSize / size.Y : 10000f,
                    size.Z > 0.0001f ? _gridSize / size.Z : 10000f
                );
            }

            // 新しいセル割り当てで既存の頂点を登録し直す
            _grid.Clear();
            // Every call rebuilds the whole grid from _vertices and skips null padding slots, so
            // its cost grows with the number of stored vertices.
            for (int i = 0; i < (_vertices?.Count ?? 0); i++)
            {
                if (_vertices[i] != null) AddVertexToGrid(_vertices[i].Position, i);
            }
        }
    }

    /// <summary>
    /// One STL facet: a normal plus its three corners. Vertices is an array, so copies of this
    /// struct share the same array, and a default-constructed value has it null.
    /// </summary>
    public struct StlTriangle
    {
        public Vector3 Normal;
        public Vector3[] Vertices;

        public StlTriangle(Vector3 normal, Vector3 v1, Vector3 v2, Vector3 v3)
        {
            Normal = normal;
            Vertices = new Vector3[] { v1, v2, v3 };
        }
    }

    // 頂点座標の高精度比較クラス
    public class Vector3Comparer : IEqualityComparer<Vector3>
    {
        /// <summary>
        /// Per-axis tolerance used by Equals; it matches the 10000 scale used in GetHashCode.
        /// </summary>
        public const float Epsilon = 0.0001f;

        /// <summary>
        /// Points are equal when every axis differs by strictly less than 0.0001. This relation is
        /// not transitive, so points in a chain can each equal their neighbor while the first and
        /// last points are not equal.
        /// </summary>
        public bool Equals(Vector3 x, Vector3 y)
        {
            return Math.Abs(x.X - y.X) < Epsilon &&
                    Math.Abs(x.Y - y.Y) < Epsilon &&
                    Math.Abs(x.Z - y.Z) < Epsilon;
        }

        public int GetHashCode(Vector3 obj)
        {
            // 高精度な座標値のハッシュコード
            int precision = 10000; // 0.0001単位
            // Each coordinate is scaled to units of 0.0001 and truncated toward zero; for example,
            // 2.5 becomes 25000, and both -0.00005 and 0.00005 become 0.
            int x = (int)(obj.X * precision);
            int y = (int)(obj.Y * precision);
            int z = (int)(obj.Z * precision);

            unchecked // オーバーフローを許容
            {
                // Same 17/23 mixing as EdgeKey, applied to the three quantized coordinates.
                int hash = 17;
                hash = hash * 23 + x;
                hash = hash * 23 + y;
                hash = hash * 23 + z;
                return hash;
            }
        }
    }

    /// <summary>
    /// メッシュ最適化オプション
    /// </summary>
    public class MeshOptimizationOptions
    {
        /// <summary>
        /// メッシュ簡略化を適用するかどうか
        /// </summary>
        public bool ApplySimplification { get; set; }
        /// <summary>
        /// メッシュ平滑化を適用するかどうか
        /// </summary>
        public bool ApplySmoothing { get; set; }
        /// <summary>
        /// メッシュ修復を適用するかどうか
        /// </summary>
        public bool ApplyRepair { get; set; }
        /// <summary>
        /// ホールを閉じるかどうか
        /// </summary>
        public bool CloseHoles { get; set; }
        /// <summary>
        /// 非多様体を修正するかどうか
        /// </summary>
        public bool FixNonManifold { get; set; }
        /// <summary>
        /// メッシュを簡略化するかどうか
        /// </summary>
        public bool SimplifyMesh { get; set; }
        /// <summary>
        /// 三角形品質を向上させるかどうか
        /// </summary>
        public bool ImproveTriangleQuality { get; set; }
        /// <summary>
        /// PDEタイプ
        /// </summary>
        public PDEType PDEType { get; set; }
        /// <summary>
        /// 物理ベース最適化を適用するかどうか
        /// </summary>
        public bool ApplyPhysicsBasedOptimization { get; set; }

        /// <summary>
        /// 簡略化比率(0.0f～1.0f)
        /// </summary>
        public float SimplificationRatio { get; set; } = 0.5f;
        /// <summary>
        /// 平滑化の繰り返し回数
        /// </summary>
        public int SmoothingIterations { get; set; } = 1;
        /// <summary>
        /// 平滑化の強度係数
        /// </summary>
        public float SmoothingLambda { get; set; } = 0.5f;
        /// <summary>
        /// 平滑化時に体積を維持するかどうか
        /// </summary>
        public bool PreserveVolume { get; set; } = true;
        /// <summary>
        /// 平滑化時に特徴部を維持するかどうか
        /// </summary>
        public bool ProtectFeatures { get; set; } = true;
        /// <summary>
        /// 閉じるホールの最大サイズ
        /// </summary>
        public int MaxHoleSize { get; set; } = 50;
        /// <summary>
        /// 簡略化の目標削減率(0.0f～1.0f)
        /// </summary>
        public float TargetReduction { get; set; } = 0.5f;
        /// <summary>
        /// 簡略化時の最大許容誤差
        /// </summary>
        public float MaxSimplificationError { get; set; } = 0.01f;
        /// <summary>
        /// 最大アスペクト比 (小さい値ほど正三角形に近づける)
        /// </summary>
        public float MaxAspectRatio { get; set; } = 10.0f;
        /// <summary>
        /// 境界を保持するかどうか
        /// </summary>
        public bool PreserveBoundaries { get; set; } = true;
        /// <summary>
        /// 境界保持の強度 (0.0～1.0)
        /// </summary>
        public float BoundaryPreservationStrength { get; set; } = 1.0f;
        /// <summary>
        /// 境界保持時の角度閾値（度数法）
        /// </summary>
        public float BoundaryAngleThreshold { get; set; } = 30.0f;

        // 物理ベース最適化用のパラメータ
        /// <summary>
        /// データ項の重み
        /// </summary>
        public float DataWeight { get; set; } = 1.0f;
        /// <summary>
        /// 境界条件項の重み
        /// </summary>
        public float BoundaryWeight { get; set; } = 1.0f;
        /// <summary>
        /// 正則化項の重み
        /// </summary>
        public float RegularizationWeight { get; set; } = 0.1f;
        /// <summary>
        /// 最大反復回数
        /// </summary>
        public int MaxIterations { get; set; } = 100;
        /// <summary>
        /// 収束閾値
        /// </summary>
        public float ConvergenceThreshold { get; set; } = 0.0001f;
        /// <summary>
        /// 最大許容誤差
        /// </summary>
        public float MaxError { get; set; } = 0.01f;
        /// <summary>
        /// CPUにフォールバックするかどうか
        /// </summary>
        public bool GPUFallbackToCPU { get; set; } = true;
        /// <summary>
        /// 混合精度を使用するかどうか
        /// </summary>
        public bool UseMixedPrecision { get; set; }
        /// <summary>
        /// CPUにフォールバックするかどうか
        /// </summary>
        public bool FallbackToCPU { get; set; } = true;

        // 平滑化アルゴリズム拡張
        /// <summary>
        /// 平滑化アルゴリズム
        /// </summary>
        public SmoothingAlgorithmType SmoothingAlgorithm { get; set; } = SmoothingAlgorithmType.CotangentLaplacian;
        /// <summary>
        /// 特徴検出閾値
        /// </summary>
        public float FeatureDetectionThreshold { get; set; } = 0.5f;
        /// <summary>
        /// 特徴検出を有効化するかどうか
        /// </summary>
        public bool EnableFeatureDetection { get; set; } = true;
        /// <summary>
        /// 特徴検出の曲率閾値
        /// </summary>
        public float FeatureCurvatureThreshold { get; set; } = 0.5f;
        /// <summary>
        /// 特徴保存の強度
        /// </summary>
        public float FeaturePreservationStrength { get; set; } = 0.8f;

        // GPU計算オプション
        /// <summary>
        /// GPU計算を使用する
        /// </summary>
        public bool UseGPU { get; set; }
        /// <summary>
        /// GPU計算のタイプ
        /// </summary>
        public GPUComputeType GPUComputeType { get; set; }
        /// <summary>
        /// GPUワークグループ
        /// </summary>
        public int GPUWorkGroupSize { get; set; }

        // メッシュ最適化用のパラメータ
        /// <summary>
        /// 最適化反復回数
        /// </summary>
        public int OptimizationIterations { get; set; } = 10;
        /// <summary>
        /// マルチスレッドを使用するかどうか
        /// </summary>
        public bool UseMultithreading { get; set; } = true;
        /// <summary>
        /// GPU加速を使用するかどうか
        /// </summary>
        public bool UseGPUAcceleration { get; set; }
        /// <summary>
        /// 最大並列スレッド数
        /// </summary>
        public int MaxParallelThreads { get; set; }

        // 特徴検出のためのパラメータ
        /// <summary>
        /// 特徴検出方法
        /// </summary>
        public FeatureDetectionMethod FeatureDetection { get; set; }
        /// <summary>
        /// スレッド数
        /// </summary>
        public int ThreadCount { get; set; }

        // BGNN関連のパラメータ
        /// <summary>
        /// BGNNのサンプリング回数
        /// </summary>
        public int BGNNSamples { get; set; } = 5;
        /// <summary>
        /// 物理的制約の重み
        /// </summary>
        public float PhysicsConstraintWeight { get; set; } = 0.3f;

        // 物理的制約関連のパラメータ
        /// <summary>
        /// 物理的制約を適用するかどうか
        /// </summary>
        public bool ApplyPhysicsConstraints { get; set; }
        /// <summary>
        /// 物理的制約の重み
        /// </summary>
        public float PhysicsWeight { get; set; }

        // Bayesian GNN関連のパラメータ
        /// <summary>
        /// Bayesian不確実性を使用するかどうか
        /// </summary>
        public bool UseBayesianUncertainty { get; set; }
        /// <summary>
        /// Bayesianサンプル数
        /// </summary>
        public int BayesianSamples { get; set; } = 5;
        /// <summary>
        /// 不確実性閾値
        /// </summary>
        public float UncertaintyThreshold { get; set; } = 0.7f;

        // 仮想エッジ関連のパラメータ
        /// <summary>
        /// 仮想エッジ距離係数
        /// </summary>
        public float VirtualEdgeDistanceFactor { get; set; } = 0.05f;
        /// <summary>
        /// 最大仮想エッジ数/頂点
        /// </summary>
        public int MaxVirtualEdgesPerVertex { get; set; } = 3;

        // プリトレーニング済みモデル関連のパラメータ
        /// <summary>
        /// プリトレーニング済みモデルを使用するかどうか
        /// </summary>
        public bool UsePretrainedModel { get; set; }
        /// <summary>
        /// プリトレーニング済みモデルのパス
        /// </summary>
        public string PretrainedModelPath { get; set; } = "";
        /// <summary>
        /// モデルを保存するかどうか
        /// </summary>
        public bool SaveModel { get; set; }
        /// <summary>
        /// モデルの保存パス
        /// </summary>
        public string ModelSavePath { get; set; } = "";

        // 偏微分方程式ベースの最適化のためのプロパティ
        /// <summary>
        /// ラプラシアン残差の重み
        /// </summary>
        public float LaplacianResidualWeight { get; set; }
        /// <summary>
        /// 境界条件の重み
        /// </summary>
        public float BoundaryConditionWeight { get; set; }
        /// <summary>
        /// エネルギー最小化の重み
        /// </summary>
        public float EnergyMinimizationWeight { get; set; }

        // 精度向上のためのプロパティ
        /// <summary>
        /// ガウス曲率最適化を有効化するかどうか
        /// </summary>
        public bool EnableGaussianCurvatureOptimization { get; set; } = true;
        /// <summary>
        /// ガウス曲率重み
        /// </summary>
        public float GaussianCurvatureWeight { get; set; } = 1.0f;

        /// <summary>
        /// BGNN用の最適化オプションを作成
        /// </summary>
        public static MeshOptimizationOptions CreateBGNNPreset()
        {
            // Returns a new instance each time, so callers may change it freely. Most listed
            // values equal the property defaults. The settings that actually differ from a plain
            // new instance are ApplySmoothing, the BayesianGNN algorithm, SmoothingLambda 0.3 and
            // PhysicsWeight 0.1.
            return new MeshOptimizationOptions
            {
                ApplySmoothing = true,
                SmoothingAlgorithm = SmoothingAlgorithmType.BayesianGNN,
                SmoothingIterations = 1,
                SmoothingLambda = 0.3f,
                PreserveVolume = true,
                ProtectFeatures = true,
                UseMultithreading = true,
                BGNNSamples = 5,
                PhysicsWeight = 0.1f,
                UncertaintyThreshold = 0.7f,
                VirtualEdgeDistanceFactor = 0.05f,
                MaxVirtualEdgesPerVertex = 3,
                OptimizationIterations = 10
            };
        }

        /// <summary>
        /// 物理的制約に基づく平滑化用の最適化オプションを作成
        /// </summary>
        public static MeshOptimizationOptions CreatePhysicsBasedPreset()
        {
            // Compared with a plain new instance, this sets the PhysicsBased algorithm, 3
            // smoothing iterations, lambda 0.4 and 15 optimization iterations. It also gives the
            // three PDE weights values of 0.5, 0.3 and 0.2; they default to zero.
            return new MeshOptimizationOptions
            {
                ApplySmoothing = true,
                SmoothingAlgorithm = SmoothingAlgorithmType.PhysicsBased,
                SmoothingIterations = 3,
                SmoothingLambda = 0.4f,
                PreserveVolume = true,
                ProtectFeatures = true,
                UseMultithreading = true,
                LaplacianResidualWeight = 0.5f,
                BoundaryConditionWeight = 0.3f,
                EnergyMinimizationWeight = 0.2f,
                OptimizationIterations = 15
            };
        }

        /// <summary>
        /// 混合型平滑化用の最適化オプションを作成
        /// </summary>
        public static MeshOptimizationOptions CreateHybridPreset()
        {
            // The Hybrid preset mixes both families: 3 BGNN samples and PhysicsWeight 0.2 from the
            // Bayesian side, plus Laplacian and boundary weights of 0.3 and 0.2.
            // EnergyMinimizationWeight stays at its default of zero, with 2 smoothing iterations
            // and 8 optimization iterations.
            return new MeshOptimizationOptions
            {
                ApplySmoothing = true,
                SmoothingAlgorithm = SmoothingAlgorithmType.Hybrid,
                SmoothingIterations = 2,
                SmoothingLambda = 0.5f,
                PreserveVolume = true,
                ProtectFeatures = true,
                UseMultithreading = true,
                BGNNSamples = 3,
                PhysicsWeight = 0.2f,
                LaplacianResidualWeight = 0.3f,
                BoundaryConditionWeight = 0.2f,
                OptimizationIterations = 8
            };
        }
    }

    /// <summary>
    /// メッシュ最適化結果
    /// </summary>
    public class MeshOptimizationResult
    {
        /// <summary>
        /// 元のメッシュの解析結果
        /// </summary>
        public MeshAnalysisResult OriginalMeshAnalysis { get; set; }
        /// <summary>
        /// 処理後のメッシュの解析結果
        /// </summary>
        public MeshAnalysisResult ProcessedMeshAnalysis { get; set; }
        /// <summary>
        /// 処理された頂点数
        /// </summary>
        public int ProcessedVertices { get; set; }
        /// <summary>
        /// 削除された三角形数
        /// </summary>
        public int RemovedTriangles { get; set; }
        /// <summary>
        /// 変更されたエッジ数
        /// </summary>
        public int FlippedEdges { get; set; }
        /// <summary>
        /// 元の三角形数
        /// </summary>
        public int OriginalTriangleCount { get; set; }
        /// <summary>
        /// 最適化後の三角形数
        /// </summary>
        public int OptimizedTriangleCount { get; set; }
        /// <summary>
        /// 多様体チェックが実行されたかどうか
        /// </summary>
        public bool ManifoldCheckPerformed { get; set; }
        /// <summary>
        /// 重複頂点チェックが実行されたかどうか
        /// </summary>
        public bool DuplicateCheckPerformed { get; set; }
        /// <summary>
        /// 法線チェックが実行されたかどうか
        /// </summary>
        public bool NormalCheckPerformed { get; set; }
        /// <summary>
        /// 無効な三角形チェックが実行されたかどうか
        /// </summary>
        public bool InvalidTriangleCheckPerformed { get; set; }
        /// <summary>
        /// 平滑化処理が実行されたかどうか
        /// </summary>
        public bool SmoothingPerformed { get; set; }
        /// <summary>
        /// メッシュ簡略化が実行されたかどうか
        /// </summary>
        public bool SimplificationPerformed { get; set; }
        /// <summary>
        /// 品質改善処理が実行されたかどうか
        /// </summary>
        public bool QualityImprovementPerformed { get; set; }
        /// <summary>
        /// 元の三角形数からの削減率(0.0f～1.0f)
        /// </summary>
        public float TriangleReductionRatio { get; set; }
        /// <summary>
        /// 品質改善の比率(0.0f～1.0f)
        /// </summary>
        public float QualityImprovementRatio { get; set; }
        /// <summary>
        /// 最適化ログ
        /// </summary>
        public List<string> OptimizationLog { get; set; } = new List<string>();
        /// <summary>
        /// ガウス曲率最適化が実行されたかどうか
        /// </summary>
        public bool GaussianCurvatureOptimizationApplied { get; set; }
        /// <summary>
        /// 境界保存が適用されたかどうか
        /// </summary>
        public bool BoundaryPreservationApplied { get; set; }
        /// <summary>
        /// 特徴保存が適用されたかどうか
        /// </summary>
        public bool FeaturePreservationApplied { get; set; }

        /// <summary>
        /// The property initializer runs before this body, so the log ends up as the list assigned
        /// here, and each result starts with its own empty log.
        /// </summary>
        public MeshOptimizationResult()
        {
            OptimizationLog = new List<string>();
        }
    }
}

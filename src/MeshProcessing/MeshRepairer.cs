/*
 * Repairs a Mesh in place through a fixed pipeline: remove duplicate and degenerate triangles,
 * optionally split non-manifold vertices and detach surplus triangles from overloaded edges, make
 * winding consistent per connected component, then optionally fill small holes and reorient again.
 * Each step appends a line to _repairLog. SignedVolume and HasDirectedEdge are also used by
 * MeshOptimizer for volume-preserving smoothing and orientation checks during flips.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace SelbeZo.MeshProcessing
{
    /// <summary>
    /// メッシュの修復（穴埋め・重複/退化三角形の削除・法線方向の統一・非多様体の修復）を行うクラス
    /// </summary>
    public class MeshRepairer
    {
        private Mesh _mesh;
        private List<string> _repairLog;

        /// <summary>
        /// メッシュ修復クラスのコンストラクタ
        /// </summary>
        /// <param name="mesh">修復対象のメッシュ</param>
        public MeshRepairer(Mesh mesh)
        {
            _mesh = mesh ?? throw new ArgumentNullException(nameof(mesh));
            _repairLog = new List<string>();
        }

        /// <summary>
        /// 修復ログを取得
        /// </summary>
        public IReadOnlyList<string> GetRepairLog()
        {
            return _repairLog;
        }

        /// <summary>
        /// 総合的なメッシュ修復（nullの場合は穴埋めと非多様体修復を行う既定値）
        /// </summary>
        public void RepairMesh(MeshOptimizationOptions options)
        {
            // A null options object means holes are filled and non-manifold parts fixed, with
            // MaxHoleSize left at its default.
            options = options ?? new MeshOptimizationOptions { CloseHoles = true, FixNonManifold = true };
            _repairLog.Add("メッシュ修復を開始...");

            // Duplicates are removed before the non-manifold step, which otherwise would see them
            // as extra faces on shared edges.
            RemoveDuplicateTriangles();
            RemoveDegenerateTriangles();

            if (options.FixNonManifold)
            {
                RepairNonManifold();
            }

            // 穴埋めの三角形は隣接三角形の向きに合わせるため、先に向きを揃える
            UnifyNormalDirection();

            if (options.CloseHoles)
            {
                if (RepairHoles(options.MaxHoleSize) > 0)
                {
                    // 閉じた成分を外向きに揃え直す
                    UnifyNormalDirection();
                }
            }

            _mesh.RecalculateNormals();
            _repairLog.Add("メッシュ修復が完了しました");
        }

        /// <summary>
        /// 重複三角形の削除
        /// </summary>
        public int RemoveDuplicateTriangles()
        {
            // Every triangle DetectDuplicateTriangles returns is removed; the reported count is
            // that list's length.
            var duplicates = _mesh.DetectDuplicateTriangles();
            foreach (int triangleIndex in duplicates)
            {
                _mesh.RemoveTriangle(triangleIndex);
            }

            _repairLog.Add($"重複三角形を削除: {duplicates.Count}個");
            return duplicates.Count;
        }

        /// <summary>
        /// 面積がminArea未満の退化三角形の削除
        /// </summary>
        public int RemoveDegenerateTriangles(float minArea = 1e-8f)
        {
            // Vertex snapshot for area computation; triangles already flagged removed are skipped.
            var vertices = _mesh.Vertices.ToList();
            int removed = 0;

            for (int i = 0; i < _mesh.Triangles.Count; i++)
            {
                var triangle = _mesh.Triangles[i];
                if (!triangle.IsRemoved && triangle.CalculateArea(vertices) < minArea)
                {
                    _mesh.RemoveTriangle(i);
                    removed++;
                }
            }

            _repairLog.Add($"退化三角形を削除: {removed}個");
            return removed;
        }

        /// <summary>
        /// 連結成分ごとに三角形の向きを隣接三角形に揃え、閉じた成分は外向きにする
        /// </summary>
        public int UnifyNormalDirection()
        {
            var flipped = new HashSet<int>();

            // Within each component the first triangle is the reference; a breadth-first walk
            // flips any neighbour that runs a shared edge in the same direction as the current
            // triangle, because consistently wound neighbours run it in opposite directions.
            foreach (var component in _mesh.FindConnectedComponents())
            {
                // 幅優先探索で隣接三角形の向きを基準三角形に揃える
                var visited = new HashSet<int> { component[0] };
                var queue = new Queue<int>();
                queue.Enqueue(component[0]);

                while (queue.Count > 0)
                {
                    int current = queue.Dequeue();
                    var triangle = _mesh.Triangles[current];

                    for (int i = 0; i < 3; i++)
                    {
                        int a = triangle.GetVertexIndex(i);
                        int b = triangle.GetVertexIndex((i + 1) % 3);
                        var edge = _mesh.Edges[triangle.GetEdgeIndex(i)];

                        foreach (int adjacent in edge.TriangleIndices.ToList())
                        {
                            if (adjacent == current || _mesh.Triangles[adjacent].IsRemoved || !visited.Add(adjacent))
                                continue;

                            // 共有エッジが同じ向きなら反転する
                            if (HasDirectedEdge(_mesh.Triangles[adjacent], a, b))
                            {
                                Flip(adjacent, flipped);
                            }
                            queue.Enqueue(adjacent);
                        }
                    }
                }

                // 閉じた成分で符号付き体積が負なら内向きなので全体を反転
                if (IsClosedComponent(component) && SignedVolume(_mesh, component) < 0)
                {
                    foreach (int triangleIndex in component)
                    {
                        Flip(triangleIndex, flipped);
                    }
                }
            }

            _repairLog.Add($"法線方向を統一: {flipped.Count}個の三角形を反転");
            return flipped.Count;
        }

        /// <summary>
        /// 非多様体の頂点とエッジを頂点の複製で分離する
        /// </summary>
        public bool RepairNonManifold()
        {
            // Up to three passes: split vertices whose triangles form several separate fans, then
            // detach trailing triangles from any edge with more than two until two remain; it
            // stops early once a pass detaches nothing.
            int splitVertices = 0;
            int detachedTriangles = 0;

            for (int pass = 0; pass < 3; pass++)
            {
                splitVertices += SplitNonManifoldVertices();

                // 頂点の分離で解消しないエッジ（3つ以上の三角形）は、余分な三角形を切り離す
                int detached = 0;
                for (int e = 0; e < _mesh.Edges.Count; e++)
                {
                    var edge = _mesh.Edges[e];
                    while (edge.TriangleIndices.Count > 2)
                    {
                        DetachTriangle(edge.TriangleIndices[edge.TriangleIndices.Count - 1]);
                        detached++;
                    }
                }
                detachedTriangles += detached;

                if (detached == 0)
                    break;
            }

            // The return value and log report a separate manifold check made by MeshVerifier.
            bool isManifold = new MeshVerifier(_mesh).CheckManifold().IsManifold;
            _repairLog.Add($"非多様体を修復: {splitVertices}個の頂点を分離、{detachedTriangles}個の三角形を切り離し（{(isManifold ? "マニフォールド" : "非マニフォールド")}）");
            return isManifold;
        }

        /// <summary>
        /// maxHoleSize以下のエッジ数の穴を、隣接三角形と同じ向きの三角形で埋める
        /// </summary>
        public int RepairHoles(int maxHoleSize)
        {
            var holes = new MeshVerifier(_mesh).DetectHoles(3).Holes;
            int filled = 0;

            foreach (var hole in holes)
            {
                // 閉じていない境界ループや大きすぎる穴は対象外
                if (hole.EdgeIndices.Count > maxHoleSize || hole.VertexIndices.Count != hole.EdgeIndices.Count)
                    continue;

                var loop = hole.VertexIndices;
                int n = loop.Count;

                // 隣接三角形が loop[0]→loop[1] の向きを持っていれば、穴埋めは逆回り
                bool reverse = IsLoopDirectionUsed(loop[0], loop[1]);

                if (n == 3)
                {
                    AddFillTriangle(loop[0], loop[1], loop[2], reverse);
                }
                else
                {
                    // 中心に頂点を追加して扇状に埋める
                    int center = _mesh.DuplicateVertex(loop[0]);
                    _mesh.UpdateVertexPosition(center, hole.CalculateCenter(_mesh.Vertices));
                    for (int i = 0; i < n; i++)
                    {
                        AddFillTriangle(loop[i], loop[(i + 1) % n], center, reverse);
                    }
                }

                filled++;
                _repairLog.Add($"穴を埋めました: エッジ数={n}");
            }

            _repairLog.Add($"穴埋め完了: {filled}個の穴を修復");
            return filled;
        }

        /// <summary>
        /// 三角形群の符号付き体積（閉じたメッシュで外向きなら正）
        /// </summary>
        internal static double SignedVolume(Mesh mesh, IEnumerable<int> triangleIndices)
        {
            // Sums signed tetrahedron volumes p0·(p1×p2)/6 against the origin; for a closed
            // surface the origin's position cancels out. Removed triangles are skipped.
            double volume = 0;
            foreach (int triangleIndex in triangleIndices)
            {
                var triangle = mesh.Triangles[triangleIndex];
                if (triangle.IsRemoved)
                    continue;
                var p0 = mesh.Vertices[triangle.GetVertexIndex(0)].Position;
                var p1 = mesh.Vertices[triangle.GetVertexIndex(1)].Position;
                var p2 = mesh.Vertices[triangle.GetVertexIndex(2)].Position;
                volume += Vector3.Dot(p0, Vector3.Cross(p1, p2)) / 6.0;
            }
            return volume;
        }

        /// <summary>
        /// 三角形が a→b の向きのエッジを持つか
        /// </summary>
        internal static bool HasDirectedEdge(Triangle triangle, int a, int b)
        {
            // Checks the three cyclic corner pairs (0,1), (1,2) and (2,0).
            for (int i = 0; i < 3; i++)
            {
                if (triangle.GetVertexIndex(i) == a && triangle.GetVertexIndex((i + 1) % 3) == b)
                    return true;
            }
            return false;
        }

        private void Flip(int triangleIndex, HashSet<int> flipped)
        {
            _mesh.FlipTriangle(triangleIndex);
            // flipped tracks net flips: a triangle flipped twice leaves the set, so the count
            // covers only triangles whose final winding differs.
            if (!flipped.Remove(triangleIndex))
            {
                flipped.Add(triangleIndex);
            }
        }

        private bool IsClosedComponent(List<int> component)
        {
            foreach (int triangleIndex in component)
            {
                var triangle = _mesh.Triangles[triangleIndex];
                for (int i = 0; i < 3; i++)
                {
                    // Closed means every edge of every triangle in the component has exactly two
                    // triangles.
                    if (_mesh.Edges[triangle.GetEdgeIndex(i)].TriangleIndices.Count != 2)
                        return false;
                }
            }
            return true;
        }

        private bool IsLoopDirectionUsed(int a, int b)
        {
            // Looks for the directed edge a→b only among the triangles around a.
            foreach (int triangleIndex in _mesh.Vertices[a].TriangleIndices)
            {
                if (HasDirectedEdge(_mesh.Triangles[triangleIndex], a, b))
                    return true;
            }
            return false;
        }

        private void AddFillTriangle(int a, int b, int c, bool reverse)
        {
            // Swapping a and b reverses the fill triangle's winding.
            if (reverse)
            {
                int temp = a;
                a = b;
                b = temp;
            }

            var p0 = _mesh.Vertices[a].Position;
            var normal = Vector3.Cross(_mesh.Vertices[b].Position - p0, _mesh.Vertices[c].Position - p0);
            // A degenerate fill triangle keeps its unnormalised near-zero normal.
            if (normal.Length() > 1e-12f)
            {
                normal = Vector3.Normalize(normal);
            }

            // The new triangle's index is the count before adding; its edges and the links from
            // its three vertices are registered with that index.
            int triangleIndex = _mesh.Triangles.Count;
            _mesh.AddTriangle(new Triangle(a, b, c, normal));
            _mesh.AddTriangleEdges(triangleIndex, a, b, c);
            _mesh.Vertices[a].AddTriangle(triangleIndex);
            _mesh.Vertices[b].AddTriangle(triangleIndex);
            _mesh.Vertices[c].AddTriangle(triangleIndex);
        }

        /// <summary>
        /// 頂点周りの三角形を、2つの三角形で共有されるエッジでつながる扇ごとに分け、2つ目以降の扇に複製した頂点を割り当てる
        /// </summary>
        private int SplitNonManifoldVertices()
        {
            int split = 0;
            // vertexCount is fixed at the start, so duplicates made during this pass are not
            // examined themselves.
            int vertexCount = _mesh.Vertices.Count;

            for (int v = 0; v < vertexCount; v++)
            {
                var remaining = new HashSet<int>(_mesh.Vertices[v].TriangleIndices);
                bool firstFan = true;

                while (remaining.Count > 0)
                {
                    // 扇を1つ集める
                    var fan = new List<int>();
                    var queue = new Queue<int>();
                    int start = remaining.First();
                    remaining.Remove(start);
                    queue.Enqueue(start);

                    while (queue.Count > 0)
                    {
                        int current = queue.Dequeue();
                        fan.Add(current);
                        var triangle = _mesh.Triangles[current];
                        for (int i = 0; i < 3; i++)
                        {
                            var edge = _mesh.Edges[triangle.GetEdgeIndex(i)];
                            // Fans grow only across edges at v shared by exactly two triangles;
                            // boundary and overloaded edges separate fans.
                            if (!edge.ContainsVertex(v) || edge.TriangleIndices.Count != 2)
                                continue;
                            foreach (int adjacent in edge.TriangleIndices)
                            {
                                if (remaining.Remove(adjacent))
                                    queue.Enqueue(adjacent);
                            }
                        }
                    }

                    // The first fan keeps the original vertex and each further fan gets its own
                    // copy; two cones touching at their tip yield one new vertex.
                    if (firstFan)
                    {
                        firstFan = false;
                        continue;
                    }

                    int newVertex = _mesh.DuplicateVertex(v);
                    foreach (int triangleIndex in fan)
                    {
                        ReplaceVertex(triangleIndex, v, newVertex);
                    }
                    split++;
                }
            }

            return split;
        }

        /// <summary>
        /// 三角形の3頂点を複製した頂点に置き換えて、周囲から切り離す
        /// </summary>
        private void DetachTriangle(int triangleIndex)
        {
            var triangle = _mesh.Triangles[triangleIndex];
            int[] original = { triangle.GetVertexIndex(0), triangle.GetVertexIndex(1), triangle.GetVertexIndex(2) };
            foreach (int v in original)
            {
                // Each corner gets a fresh duplicate, so the triangle shares no vertex index with
                // the rest of the mesh.
                ReplaceVertex(triangleIndex, v, _mesh.DuplicateVertex(v));
            }
        }

        private void ReplaceVertex(int triangleIndex, int oldVertex, int newVertex)
        {
            var triangle = _mesh.Triangles[triangleIndex];
            for (int i = 0; i < 3; i++)
            {
                // Only the first slot holding oldVertex changes; a triangle without it is left as
                // it is.
                if (triangle.GetVertexIndex(i) == oldVertex)
                {
                    _mesh.ReplaceTriangleVertex(triangleIndex, i, newVertex);
                    return;
                }
            }
        }
    }
}

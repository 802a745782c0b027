/*
 * Edits a shared Mesh in place with Laplacian smoothing (uniform or cotangent weights, with
 * optional volume rescaling), quadric-error edge-collapse simplification and edge flips that lower
 * the worse aspect ratio of two adjacent triangles. Simplification keeps its candidates in a
 * min-heap and uses per-vertex version stamps to discard entries made stale by earlier collapses.
 * Repair and physics-based optimisation are handed to MeshRepairer and PhysicsBasedMeshOptimizer
 * on the same mesh. The physics helper also receives the same log list. The smoothing,
 * simplification and flip operations write start and finish messages to _optimizationLog and
 * recalculate normals afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace SelbeZo.MeshProcessing
{
    /// <summary>
    /// メッシュの最適化（スムージング・簡略化・エッジフリップ）を行うクラス
    /// </summary>
    public class MeshOptimizer : IDisposable
    {
        // 改良版簡略化で許容する法線の回転（cos 30°）
        private const float EnhancedMinNormalDot = 0.866f;

        // 境界エッジを保つための拘束平面の重み
        private const double BoundaryQuadricWeight = 1000.0;

        /// <summary>
        /// The mesh edited in place; the same object is handed to MeshRepairer and
        /// PhysicsBasedMeshOptimizer.
        /// </summary>
        private Mesh _mesh;
        /// <summary>
        /// GetOptimizationLog returns this list object itself, so callers see entries appended
        /// later.
        /// </summary>
        private List<string> _optimizationLog;

        /// <summary>
        /// メッシュ最適化クラスのコンストラクタ
        /// </summary>
        /// <param name="mesh">最適化対象のメッシュ</param>
        public MeshOptimizer(Mesh mesh)
        {
            _mesh = mesh ?? throw new ArgumentNullException(nameof(mesh));
            _optimizationLog = new List<string>();
        }

        /// <summary>
        /// 最適化ログを取得
        /// </summary>
        public IReadOnlyList<string> GetOptimizationLog()
        {
            return _optimizationLog;
        }

        /// <summary>
        /// コタンジェント重み付きラプラシアンスムージング
        /// </summary>
        /// <returns>移動した頂点の数</returns>
        public int ApplyLaplacianSmoothing(int iterations, float lambda, bool preserveVolume)
        {
            // Both smoothing entry points share ApplySmoothing; the last flag selects cotangent
            // weights, which are recomputed on every iteration.
            return ApplySmoothing(iterations, lambda, preserveVolume, true);
        }

        /// <summary>
        /// 均等重み付きラプラシアンスムージング
        /// </summary>
        /// <returns>移動した頂点の数</returns>
        public int ApplyUniformLaplacianSmoothing(int iterations, float lambda, bool preserveVolume)
        {
            return ApplySmoothing(iterations, lambda, preserveVolume, false);
        }

        /// <summary>
        /// 二次誤差メトリック（QEM）によるエッジ崩壊の簡略化
        /// </summary>
        /// <returns>削除した三角形の数</returns>
        public int SimplifyMesh(float targetReduction, float maxError)
        {
            // The three simplification entry points differ only in the boundary-preservation flag
            // and the normal-rotation limit.
            return Simplify(targetReduction, maxError, false, false);
        }

        /// <summary>
        /// 境界頂点を動かさないメッシュ簡略化
        /// </summary>
        /// <returns>削除した三角形の数</returns>
        public int SimplifyPreservingBoundaries(float targetReduction, float maxError)
        {
            return Simplify(targetReduction, maxError, true, false);
        }

        /// <summary>
        /// 法線の向きの変化も制限する改良版メッシュ簡略化
        /// </summary>
        /// <returns>削除した三角形の数</returns>
        public int SimplifyMeshEnhanced(float targetReduction, float maxError, bool preserveBoundary)
        {
            return Simplify(targetReduction, maxError, preserveBoundary, true);
        }

        /// <summary>
        /// アスペクト比の悪い三角形の内部エッジをフリップして品質を改善
        /// </summary>
        /// <returns>フリップしたエッジの数</returns>
        public int ImproveTriangleQuality(float maxAspectRatio)
        {
            _optimizationLog.Add($"三角形品質の改善を開始: 最大アスペクト比={maxAspectRatio}");
            // The vertex snapshot is taken once for the aspect-ratio helpers; this loop changes
            // only triangle vertex indices, never positions.
            var vertices = _mesh.Vertices.ToList();
            int flips = 0;

            // Edges.Count is read on every pass, so the loop also reaches any edges appended while
            // it runs.
            for (int e = 0; e < _mesh.Edges.Count; e++)
            {
                var edge = _mesh.Edges[e];
                // Only edges shared by exactly two triangles are flip candidates.
                if (edge.TriangleIndices.Count != 2)
                    continue;

                int t1 = edge.TriangleIndices[0];
                int t2 = edge.TriangleIndices[1];
                int a = edge.VertexIndex1;
                int b = edge.VertexIndex2;
                // Orders a and b so that t1 holds the directed edge a→b; the check below then also
                // requires t2 to hold b→a, meaning the pair is consistently wound.
                if (!MeshRepairer.HasDirectedEdge(_mesh.Triangles[t1], a, b))
                {
                    int temp = a;
                    a = b;
                    b = temp;
                }

                // 向きが揃っていない組はフリップしない
                if (!MeshRepairer.HasDirectedEdge(_mesh.Triangles[t1], a, b) || !MeshRepairer.HasDirectedEdge(_mesh.Triangles[t2], b, a))
                    continue;
                // i is a's corner slot in t1 and j is b's slot in t2; because t1 runs a→b, slot
                // i+1 holds b and slot i+2 the apex c; likewise t2's slot j+1 holds a and j+2
                // holds d.
                int i = PositionOf(_mesh.Triangles[t1], a);
                int j = PositionOf(_mesh.Triangles[t2], b);

                // The pair is considered only when the worse of its two aspect ratios exceeds the
                // limit; e.g. with limit 4 and ratios 3 and 6, before is 6 and the edge is
                // examined.
                float before = Math.Max(_mesh.Triangles[t1].CalculateAspectRatio(vertices), _mesh.Triangles[t2].CalculateAspectRatio(vertices));
                if (before <= maxAspectRatio)
                    continue;

                int c = _mesh.Triangles[t1].GetVertexIndex((i + 2) % 3);
                int d = _mesh.Triangles[t2].GetVertexIndex((j + 2) % 3);
                // 既存のエッジc-dと重複する場合はフリップしない
                if (c == d || _mesh.GetAdjacentVertices(c).Contains(d))
                    continue;

                var newT1 = new Triangle(a, d, c, Vector3.Zero);
                var newT2 = new Triangle(b, c, d, Vector3.Zero);
                float after = Math.Max(newT1.CalculateAspectRatio(vertices), newT2.CalculateAspectRatio(vertices));
                // oldNormal is the sum of the two unnormalised face normals, an area-weighted
                // average; each new triangle must face into the same half-space, otherwise the
                // flip would fold the surface across a non-convex quad.
                Vector3 oldNormal = TriangleNormal(a, b, c) + TriangleNormal(b, a, d);
                // A flip is kept only if it strictly lowers the worse aspect ratio of the pair.
                if (after >= before ||
                    Vector3.Dot(TriangleNormal(a, d, c), oldNormal) <= 0 ||
                    Vector3.Dot(TriangleNormal(b, c, d), oldNormal) <= 0)
                    continue;

                // (a,b,c),(b,a,d) → (a,d,c),(b,c,d)：巻き方向は保たれる
                _mesh.ReplaceTriangleVertex(t1, (i + 1) % 3, d);
                _mesh.ReplaceTriangleVertex(t2, (j + 1) % 3, c);
                flips++;
            }

            // Normals are recomputed once after all flips, not after each one.
            _mesh.RecalculateNormals();
            _optimizationLog.Add($"三角形品質の改善が完了: {flips}個のエッジをフリップ");
            return flips;
        }

        /// <summary>
        /// メッシュ修復（MeshRepairerに委譲）
        /// </summary>
        public void RepairMesh(bool closeHoles, int maxHoleSize, bool fixNonManifold)
        {
            // A fresh MeshRepairer works on the same mesh; its log lines are copied here
            // afterwards, so they follow everything already logged.
            var repairer = new MeshRepairer(_mesh);
            repairer.RepairMesh(new MeshOptimizationOptions
            {
                CloseHoles = closeHoles,
                MaxHoleSize = maxHoleSize,
                FixNonManifold = fixNonManifold
            });
            _optimizationLog.AddRange(repairer.GetRepairLog());
        }

        /// <summary>
        /// 物理ベースの最適化（PhysicsBasedMeshOptimizerに委譲）
        /// </summary>
        /// <returns>実行した反復回数</returns>
        public int ApplyPhysicsBasedOptimization(MeshOptimizationOptions options)
        {
            var physics = new PhysicsBasedMeshOptimizer(_mesh, _optimizationLog);
            physics.SetWeights(options.DataWeight, options.PhysicsWeight, options.BoundaryWeight, options.RegularizationWeight);
            // Only the iteration count of the result is passed back to the caller.
            return physics.Optimize(options.MaxIterations, options.ConvergenceThreshold).PerformedIterations;
        }

        /// <summary>
        /// 偏微分方程式の境界値問題を解く（PhysicsBasedMeshOptimizerに委譲）
        /// </summary>
        /// <returns>実行した反復回数</returns>
        public int SolvePDEBoundaryValueProblem(PDEType pdeType, Dictionary<int, float> boundaryConditions, int iterations)
        {
            var physics = new PhysicsBasedMeshOptimizer(_mesh, _optimizationLog);
            physics.SetupPDEBoundaryValueProblem(pdeType, boundaryConditions);
            // Optimize is called with only an iteration count on this path.
            return physics.Optimize(iterations).PerformedIterations;
        }

        /// <summary>
        /// リソースを解放
        /// </summary>
        public void Dispose()
        {
            // Only the mesh reference is dropped; operations that use _mesh afterwards fail on the
            // null reference.
            _mesh = null;
        }

        /// <summary>
        /// Jacobi-style iterations: each pass computes every new position from the old ones before
        /// writing any, moving each free vertex by lambda toward the weighted mean of its edge
        /// neighbours, then optionally rescales to restore the starting volume.
        /// </summary>
        private int ApplySmoothing(int iterations, float lambda, bool preserveVolume, bool cotangent)
        {
            string name = cotangent ? "コタンジェント重み付きラプラシアンスムージング" : "均等重み付きラプラシアンスムージング";
            _optimizationLog.Add($"{name}を開始: 反復回数={iterations}, λ={lambda}, 体積保存={preserveVolume}");

            int vertexCount = _mesh.Vertices.Count;
            // Indices of triangles not flagged removed, taken once; they drive the volume, the
            // cotangent weights and the set of used vertices.
            var liveTriangles = Enumerable.Range(0, _mesh.Triangles.Count).Where(t => !_mesh.Triangles[t].IsRemoved).ToList();

            // 境界・非多様体エッジ上の頂点は動かさない
            var fixedVertices = new bool[vertexCount];
            // closed stays true only if no edge has one or more than two triangles; edges with no
            // triangles are ignored.
            bool closed = true;
            foreach (var edge in _mesh.Edges)
            {
                if (edge.TriangleIndices.Count == 1 || edge.TriangleIndices.Count > 2)
                {
                    fixedVertices[edge.VertexIndex1] = true;
                    fixedVertices[edge.VertexIndex2] = true;
                    closed = false;
                }
            }

            double originalVolume = MeshRepairer.SignedVolume(_mesh, liveTriangles);
            // Volume correction needs a closed surface and a nonzero starting volume, because it
            // rescales by the cube root of a volume ratio.
            bool keepVolume = preserveVolume && closed && Math.Abs(originalVolume) > 1e-12;
            var moved = new HashSet<int>();
            // Vertices referenced by live triangles; only these define the centroid and are
            // rescaled, so unreferenced vertices are left alone by the volume step.
            var used = liveTriangles.SelectMany(t => new[] { _mesh.Triangles[t].GetVertexIndex(0), _mesh.Triangles[t].GetVertexIndex(1), _mesh.Triangles[t].GetVertexIndex(2) }).Distinct().ToList();

            for (int iter = 0; iter < iterations; iter++)
            {
                // Cotangent weights depend on the current positions, so they are rebuilt each
                // iteration.
                var weights = cotangent ? CotangentWeights(liveTriangles) : null;
                var sums = new Vector3[vertexCount];
                var weightSums = new float[vertexCount];

                for (int e = 0; e < _mesh.Edges.Count; e++)
                {
                    var edge = _mesh.Edges[e];
                    // Edges no longer used by any triangle contribute nothing to either endpoint.
                    if (edge.TriangleIndices.Count == 0)
                        continue;
                    // 負のコタンジェント重みは0に切り詰める
                    float w = cotangent ? Math.Max(weights[e], 0f) : 1f;
                    int v1 = edge.VertexIndex1;
                    int v2 = edge.VertexIndex2;
                    sums[v1] += w * _mesh.Vertices[v2].Position;
                    weightSums[v1] += w;
                    sums[v2] += w * _mesh.Vertices[v1].Position;
                    weightSums[v2] += w;
                }

                var newPositions = new Vector3[vertexCount];
                for (int v = 0; v < vertexCount; v++)
                {
                    Vector3 position = _mesh.Vertices[v].Position;
                    newPositions[v] = position;
                    // Fixed vertices, and vertices whose weights are all zero or clamped away,
                    // keep their position.
                    if (fixedVertices[v] || weightSums[v] <= 1e-12f)
                        continue;
                    // Example: position (0,0,0), neighbour mean (2,0,0) and lambda 0.5 give
                    // (1,0,0); lambda 1 would move it onto the mean.
                    newPositions[v] = position + lambda * (sums[v] / weightSums[v] - position);
                }

                for (int v = 0; v < vertexCount; v++)
                {
                    // Only positions that actually changed are written; a vertex counts once in
                    // moved however many iterations move it.
                    if (newPositions[v] != _mesh.Vertices[v].Position)
                    {
                        _mesh.UpdateVertexPosition(v, newPositions[v]);
                        moved.Add(v);
                    }
                }

                // 体積保存：重心を中心に拡大して元の体積に戻す
                if (keepVolume)
                {
                    double volume = MeshRepairer.SignedVolume(_mesh, liveTriangles);
                    // Rescaling is skipped if the volume changed sign. Example: if a pass shrinks
                    // the volume from 8 to 1, scale is the cube root of 8, i.e. 2, doubling each
                    // used vertex's distance from the centroid.
                    if (volume * originalVolume > 0)
                    {
                        float scale = (float)Math.Pow(originalVolume / volume, 1.0 / 3.0);
                        Vector3 centroid = Vector3.Zero;
                        foreach (int v in used)
                            centroid += _mesh.Vertices[v].Position;
                        // The centroid is the plain mean of used vertex positions, not a volume
                        // centroid; used is non-empty here because the volume was nonzero.
                        centroid /= used.Count;
                        foreach (int v in used)
                            _mesh.UpdateVertexPosition(v, centroid + (_mesh.Vertices[v].Position - centroid) * scale);
                    }
                }
            }

            _mesh.RecalculateNormals();
            _mesh.RecalculateBoundingBox();
            _optimizationLog.Add($"{name}が完了: {moved.Count}個の頂点を移動");
            return moved.Count;
        }

        // エッジごとのコタンジェント重み (cot α + cot β) / 2
        private float[] CotangentWeights(List<int> liveTriangles)
        {
            // For corner pk opposite edge m (pi to pj), dot/|cross| is the cotangent of the angle
            // at pk; each adjacent live triangle adds half of it, so an interior edge gets the sum
            // of both halves. A right angle adds 0, a 45° angle adds 0.5, an obtuse angle adds a
            // negative value, and near-zero-area triangles add nothing.
            var weights = new float[_mesh.Edges.Count];
            foreach (int t in liveTriangles)
            {
                var triangle = _mesh.Triangles[t];
                for (int m = 0; m < 3; m++)
                {
                    Vector3 pi = _mesh.Vertices[triangle.GetVertexIndex(m)].Position;
                    Vector3 pj = _mesh.Vertices[triangle.GetVertexIndex((m + 1) % 3)].Position;
                    Vector3 pk = _mesh.Vertices[triangle.GetVertexIndex((m + 2) % 3)].Position;
                    float cross = Vector3.Cross(pi - pk, pj - pk).Length();
                    if (cross > 1e-12f)
                    {
                        weights[triangle.GetEdgeIndex(m)] += 0.5f * Vector3.Dot(pi - pk, pj - pk) / cross;
                    }
                }
            }
            return weights;
        }

        /// <summary>
        /// Greedy quadric-error simplification: each edge in use gets a candidate at its cheapest
        /// target position, candidates are popped cheapest first, stale ones are skipped, and
        /// collapses are applied until enough triangles are removed, the heap empties, or the
        /// cheapest cost exceeds maxCost.
        /// </summary>
        private int Simplify(float targetReduction, float maxError, bool preserveBoundary, bool normalAware)
        {
            string name = normalAware ? "メッシュ簡略化（法線考慮版）" : preserveBoundary ? "境界保持メッシュ簡略化" : "メッシュ簡略化";
            int liveCount = _mesh.Triangles.Count(t => !t.IsRemoved);
            // targetReduction is clamped to [0,1]; e.g. 1000 live triangles and 0.3 give 300. A
            // collapse can remove two triangles, so the final count may exceed the target by one.
            int targetRemoved = (int)(liveCount * Math.Max(0f, Math.Min(1f, targetReduction)));
            _optimizationLog.Add($"{name}を開始: 三角形数={liveCount}, 目標削減数={targetRemoved}, 最大誤差={maxError}");
            if (targetRemoved <= 0)
                return 0;

            _mesh.RecalculateBoundingBox();
            // maxError is relative to the bounding-box diagonal and squared because quadric costs
            // are squared distances; e.g. maxError 0.01 with a diagonal of 200 allows a cost of 4.
            double maxCost = Math.Pow(maxError * _mesh.BoundingBox.Diagonal, 2);
            var state = new SimplifyState(_mesh, preserveBoundary, normalAware ? EnhancedMinNormalDot : 0f);

            // Each edge with at least one triangle is offered once; Push declines pairs with a
            // locked vertex, and pairs with both ends on the boundary when boundaries are
            // preserved.
            for (int e = 0; e < _mesh.Edges.Count; e++)
            {
                var edge = _mesh.Edges[e];
                if (edge.TriangleIndices.Count > 0)
                    state.Push(edge.VertexIndex1, edge.VertexIndex2);
            }

            int removed = 0;
            while (removed < targetRemoved && state.Heap.Count > 0)
            {
                var candidate = state.Heap.Pop();
                // Outdated candidates are not removed from the heap when vertices change; they are
                // filtered out here as they surface.
                if (!state.IsCurrent(candidate))
                    continue;
                // 最小コストが許容誤差を超えたら終了
                if (candidate.Cost > maxCost)
                    break;
                // A rejected collapse returns 0 and its candidate is dropped without being pushed
                // again.
                removed += state.TryCollapse(candidate);
            }

            _mesh.RecalculateNormals();
            _mesh.RecalculateBoundingBox();
            _optimizationLog.Add($"{name}が完了: {removed}個の三角形を削除（{liveCount}→{liveCount - removed}）");
            return removed;
        }

        /// <summary>
        /// Unnormalised normal whose length is twice the triangle's area, following the a→b→c
        /// winding.
        /// </summary>
        private Vector3 TriangleNormal(int a, int b, int c)
        {
            Vector3 p0 = _mesh.Vertices[a].Position;
            return Vector3.Cross(_mesh.Vertices[b].Position - p0, _mesh.Vertices[c].Position - p0);
        }

        /// <summary>
        /// Returns the corner slot 0–2 holding the vertex, or -1 if the triangle does not use it.
        /// </summary>
        private static int PositionOf(Triangle triangle, int vertexIndex)
        {
            for (int i = 0; i < 3; i++)
            {
                if (triangle.GetVertexIndex(i) == vertexIndex)
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// エッジ崩壊の候補
        /// </summary>
        private struct CollapseCandidate
        {
            public double Cost;
            /// <summary>
            /// Keep survives the collapse and Remove is merged into it.
            /// </summary>
            public int Keep;
            public int Remove;
            /// <summary>
            /// Version stamps of both vertices at push time; IsCurrent compares them with the
            /// current stamps.
            /// </summary>
            public int KeepVersion;
            public int RemoveVersion;
            /// <summary>
            /// Position Keep is moved to when the collapse is applied.
            /// </summary>
            public Vector3 Target;
        }

        /// <summary>
        /// コストの小さい順に候補を取り出す二分ヒープ
        /// </summary>
        private class CandidateHeap
        {
            /// <summary>
            /// Array layout of a binary min-heap by Cost: children of slot i are at 2i+1 and 2i+2,
            /// its parent at (i-1)/2.
            /// </summary>
            private readonly List<CollapseCandidate> _items = new List<CollapseCandidate>();

            public int Count => _items.Count;

            public void Push(CollapseCandidate item)
            {
                _items.Add(item);
                int i = _items.Count - 1;
                while (i > 0)
                {
                    int parent = (i - 1) / 2;
                    if (_items[parent].Cost <= _items[i].Cost)
                        break;
                    Swap(i, parent);
                    i = parent;
                }
            }

            public CollapseCandidate Pop()
            {
                var top = _items[0];
                _items[0] = _items[_items.Count - 1];
                _items.RemoveAt(_items.Count - 1);
                int i = 0;
                while (true)
                {
                    int left = 2 * i + 1;
                    int right = left + 1;
                    int smallest = i;
                    if (left < _items.Count && _items[left].Cost < _items[smallest].Cost)
                        smallest = left;
                    if (right < _items.Count && _items[right].Cost < _items[smallest].Cost)
                        smallest = right;
                    if (smallest == i)
                        break;
                    Swap(i, smallest);
                    i = smallest;
                }
                return top;
            }

            private void Swap(int i, int j)
            {
                var temp = _items[i];
                _items[i] = _items[j];
                _items[j] = temp;
            }
        }

        /// <summary>
        /// 簡略化中の二次誤差行列・境界・候補の状態
        /// </summary>
        private class SimplifyState
        {
            private readonly Mesh _mesh;
            private readonly bool _preserveBoundary;
            private readonly float _minNormalDot;
            // 対称4x4行列の上三角10要素 (a11,a12,a13,a14,a22,a23,a24,a33,a34,a44)
            private readonly double[][] _quadrics;
            /// <summary>
            /// True for vertices on an edge with exactly one triangle; a collapse passes the flag
            /// on to the kept vertex.
            /// </summary>
            private readonly bool[] _boundary;
            /// <summary>
            /// Vertices on edges with more than two triangles; no candidate involving them is ever
            /// pushed.
            /// </summary>
            private readonly bool[] _locked;
            /// <summary>
            /// Incremented at both ends of each applied collapse, invalidating older heap entries
            /// for those vertices.
            /// </summary>
            private readonly int[] _versions;

            public CandidateHeap Heap { get; } = new CandidateHeap();

            public SimplifyState(Mesh mesh, bool preserveBoundary, float minNormalDot)
            {
                _mesh = mesh;
                _preserveBoundary = preserveBoundary;
                _minNormalDot = minNormalDot;
                int n = mesh.Vertices.Count;
                _quadrics = new double[n][];
                for (int v = 0; v < n; v++)
                    _quadrics[v] = new double[10];
                _boundary = new bool[n];
                _locked = new bool[n];
                _versions = new int[n];

                foreach (var triangle in mesh.Triangles)
                {
                    if (triangle.IsRemoved)
                        continue;
                    Vector3 p0 = mesh.Vertices[triangle.GetVertexIndex(0)].Position;
                    Vector3 normal = Vector3.Cross(mesh.Vertices[triangle.GetVertexIndex(1)].Position - p0, mesh.Vertices[triangle.GetVertexIndex(2)].Position - p0);
                    // Faces with a near-zero cross product give no usable plane and add nothing.
                    if (normal.Length() < 1e-12f)
                        continue;
                    normal = Vector3.Normalize(normal);
                    for (int i = 0; i < 3; i++)
                        AddPlane(_quadrics[triangle.GetVertexIndex(i)], normal, p0, 1.0);
                }

                foreach (var edge in mesh.Edges)
                {
                    int count = edge.TriangleIndices.Count;
                    if (count > 2)
                    {
                        // 非多様体エッジの頂点は崩壊させない
                        _locked[edge.VertexIndex1] = true;
                        _locked[edge.VertexIndex2] = true;
                    }
                    else if (count == 1)
                    {
                        _boundary[edge.VertexIndex1] = true;
                        _boundary[edge.VertexIndex2] = true;

                        // 境界エッジに垂直な拘束平面で境界の形を保つ
                        var triangle = mesh.Triangles[edge.TriangleIndices[0]];
                        Vector3 p0 = mesh.Vertices[triangle.GetVertexIndex(0)].Position;
                        Vector3 faceNormal = Vector3.Cross(mesh.Vertices[triangle.GetVertexIndex(1)].Position - p0, mesh.Vertices[triangle.GetVertexIndex(2)].Position - p0);
                        Vector3 a = mesh.Vertices[edge.VertexIndex1].Position;
                        // Edge direction crossed with the face normal gives a plane that contains
                        // the edge and stands perpendicular to the face, so sliding a boundary
                        // vertex sideways within the surface adds error.
                        Vector3 planeNormal = Vector3.Cross(mesh.Vertices[edge.VertexIndex2].Position - a, faceNormal);
                        if (planeNormal.Length() < 1e-12f)
                            continue;
                        planeNormal = Vector3.Normalize(planeNormal);
                        AddPlane(_quadrics[edge.VertexIndex1], planeNormal, a, BoundaryQuadricWeight);
                        AddPlane(_quadrics[edge.VertexIndex2], planeNormal, a, BoundaryQuadricWeight);
                    }
                }
            }

            private static void AddPlane(double[] q, Vector3 n, Vector3 point, double weight)
            {
                double a = n.X, b = n.Y, c = n.Z, d = -Vector3.Dot(n, point);
                q[0] += weight * a * a; q[1] += weight * a * b; q[2] += weight * a * c; q[3] += weight * a * d;
                q[4] += weight * b * b; q[5] += weight * b * c; q[6] += weight * b * d;
                q[7] += weight * c * c; q[8] += weight * c * d;
                q[9] += weight * d * d;
            }

            private static double Error(double[] q, Vector3 v)
            {
                double x = v.X, y = v.Y, z = v.Z;
                return q[0] * x * x + 2 * q[1] * x * y + 2 * q[2] * x * z + 2 * q[3] * x
                     + q[4] * y * y + 2 * q[5] * y * z + 2 * q[6] * y
                     + q[7] * z * z + 2 * q[8] * z + q[9];
            }

            /// <summary>
            /// 頂点対(a,b)の崩壊候補をコスト付きで登録
            /// </summary>
            public void Push(int a, int b)
            {
                // Self-pairs and pairs touching a locked vertex get no candidate.
                if (a == b || _locked[a] || _locked[b])
                    return;

                // The pair's quadric is the sum of both endpoint quadrics.
                var q = new double[10];
                for (int i = 0; i < 10; i++)
                    q[i] = _quadrics[a][i] + _quadrics[b][i];

                Vector3 pa = _mesh.Vertices[a].Position;
                Vector3 pb = _mesh.Vertices[b].Position;
                int keep = a, remove = b;
                Vector3 target;

                // With boundary preservation, a boundary end stays where it is and the interior
                // end merges into it; an edge whose ends are both on the boundary is never offered
                // in this mode.
                if (_preserveBoundary && (_boundary[a] || _boundary[b]))
                {
                    // 境界頂点は元の位置のまま残す
                    if (_boundary[a] && _boundary[b])
                        return;
                    if (_boundary[b])
                    {
                        keep = b;
                        remove = a;
                    }
                    target = _mesh.Vertices[keep].Position;
                }
                else if (!TryOptimalPosition(q, pa, pb, out target))
                {
                    // 最適位置が求まらない場合は端点と中点から誤差最小を選ぶ
                    Vector3 mid = (pa + pb) * 0.5f;
                    target = pa;
                    if (Error(q, pb) < Error(q, target)) target = pb;
                    if (Error(q, mid) < Error(q, target)) target = mid;
                }

                // The cost is clamped at 0 in case rounding makes the quadric error slightly
                // negative.
                Heap.Push(new CollapseCandidate
                {
                    Cost = Math.Max(0, Error(q, target)),
                    Keep = keep,
                    Remove = remove,
                    KeepVersion = _versions[keep],
                    RemoveVersion = _versions[remove],
                    Target = target
                });
            }

            private static bool TryOptimalPosition(double[] q, Vector3 pa, Vector3 pb, out Vector3 target)
            {
                target = Vector3.Zero;
                double a11 = q[0], a12 = q[1], a13 = q[2], a22 = q[4], a23 = q[5], a33 = q[7];
                double b1 = -q[3], b2 = -q[6], b3 = -q[8];
                double det = a11 * (a22 * a33 - a23 * a23) - a12 * (a12 * a33 - a23 * a13) + a13 * (a12 * a23 - a22 * a13);
                double scale = (a11 + a22 + a33) / 3;
                // The determinant test is relative to the cube of the mean diagonal, so
                // near-singular systems, such as a flat area where all planes are parallel, fall
                // back to the endpoint/midpoint choice; an all-zero quadric also fails here.
                if (Math.Abs(det) <= 1e-6 * scale * scale * scale)
                    return false;

                double x = (b1 * (a22 * a33 - a23 * a23) - a12 * (b2 * a33 - a23 * b3) + a13 * (b2 * a23 - a22 * b3)) / det;
                double y = (a11 * (b2 * a33 - b3 * a23) - b1 * (a12 * a33 - a23 * a13) + a13 * (a12 * b3 - b2 * a13)) / det;
                double z = (a11 * (a22 * b3 - a23 * b2) - a12 * (a12 * b3 - b2 * a13) + b1 * (a12 * a23 - a22 * a13)) / det;
                target = new Vector3((float)x, (float)y, (float)z);

                // 辺から大きく離れた解は採用しない
                float length = Vector3.Distance(pa, pb);
                return !float.IsNaN(target.X) && Vector3.Distance(target, (pa + pb) * 0.5f) <= 2 * length;
            }

            public bool IsCurrent(CollapseCandidate candidate)
            {
                return _versions[candidate.Keep] == candidate.KeepVersion &&
                       _versions[candidate.Remove] == candidate.RemoveVersion &&
                       _mesh.Vertices[candidate.Remove].TriangleIndices.Count > 0;
            }

            /// <summary>
            /// 候補のエッジを崩壊させる。多様体性や向きが壊れる場合は何もしない
            /// </summary>
            /// <returns>削除した三角形の数</returns>
            public int TryCollapse(CollapseCandidate candidate)
            {
                int keep = candidate.Keep;
                int remove = candidate.Remove;
                var removeTriangles = _mesh.Vertices[remove].TriangleIndices.ToList();
                var keepTriangles = _mesh.Vertices[keep].TriangleIndices.ToList();
                // Triangles containing both ends: one for a boundary edge, two for an interior
                // edge; any other count rejects the collapse.
                var shared = removeTriangles.Intersect(keepTriangles).ToList();
                if (shared.Count == 0 || shared.Count > 2)
                    return 0;

                // 境界頂点どうしを内部エッジで崩壊させると境界がつながってしまう
                if (_boundary[keep] && _boundary[remove] && shared.Count != 1)
                    return 0;

                // リンク条件：両端の共通の隣接頂点は、共有三角形の対頂点だけであること
                var opposite = new HashSet<int>(shared.SelectMany(t => Corners(t)).Where(v => v != keep && v != remove));
                var common = new HashSet<int>(Neighbors(removeTriangles, remove));
                common.IntersectWith(Neighbors(keepTriangles, keep));
                common.Remove(keep);
                common.Remove(remove);
                if (!common.SetEquals(opposite))
                    return 0;

                // 残る三角形が裏返る・退化する・法線が大きく回転する・既存の三角形と重なる場合は崩壊させない
                var keepKeys = new HashSet<TriangleKey>(keepTriangles.Except(shared).Select(t => Key(t, remove, keep)));
                foreach (int t in removeTriangles.Concat(keepTriangles).Except(shared))
                {
                    var corners = Corners(t);
                    // The old normal uses current positions; the new one renames remove to keep
                    // and places keep at Target, so triangles around both ends are tested.
                    Vector3 oldNormal = Normal(corners, -1, Vector3.Zero);
                    Vector3 newNormal = Normal(corners.Select(v => v == remove ? keep : v).ToArray(), keep, candidate.Target);
                    float oldLength = oldNormal.Length();
                    float newLength = newNormal.Length();
                    // Rejects a triangle that would shrink below a millionth of its old doubled
                    // area or to practically zero.
                    if (newLength <= 1e-6f * Math.Max(oldLength, 1e-12f) || newLength < 1e-20f)
                        return 0;
                    if (oldLength > 1e-20f && Vector3.Dot(oldNormal / oldLength, newNormal / newLength) <= _minNormalDot)
                        return 0;
                    if (removeTriangles.Contains(t) && keepKeys.Contains(Key(t, remove, keep)))
                        return 0;
                }

                // Changes begin only after every check has passed, so a rejected collapse leaves
                // the mesh as it was.
                foreach (int t in shared)
                {
                    _mesh.RemoveTriangle(t);
                }
                foreach (int t in removeTriangles.Except(shared))
                {
                    // Remove's other triangles are rewired to keep in the same corner slot, so
                    // their winding is unchanged.
                    _mesh.ReplaceTriangleVertex(t, PositionOf(_mesh.Triangles[t], remove), keep);
                }
                _mesh.UpdateVertexPosition(keep, candidate.Target);

                // keep inherits remove's quadric, so later costs measure error against the planes
                // of both original neighbourhoods.
                for (int i = 0; i < 10; i++)
                    _quadrics[keep][i] += _quadrics[remove][i];
                _boundary[keep] |= _boundary[remove];
                _versions[keep]++;
                _versions[remove]++;

                // New candidates are pushed for each edge at keep with fresh versions; older
                // entries for these vertices then fail IsCurrent.
                foreach (int neighbor in _mesh.GetAdjacentVertices(keep))
                {
                    Push(keep, neighbor);
                }
                // 1 for a boundary edge, 2 for an interior edge.
                return shared.Count;
            }

            private int[] Corners(int t)
            {
                var triangle = _mesh.Triangles[t];
                return new[] { triangle.GetVertexIndex(0), triangle.GetVertexIndex(1), triangle.GetVertexIndex(2) };
            }

            private IEnumerable<int> Neighbors(List<int> triangles, int vertex)
            {
                return triangles.SelectMany(t => Corners(t)).Where(v => v != vertex);
            }

            private TriangleKey Key(int t, int from, int to)
            {
                // Key of triangle t with vertex from renamed to to.
                var corners = Corners(t).Select(v => v == from ? to : v).ToArray();
                return new TriangleKey(corners[0], corners[1], corners[2]);
            }

            // 頂点movedの位置をpositionに置き換えた三角形の法線（正規化なし）
            private Vector3 Normal(int[] corners, int moved, Vector3 position)
            {
                Vector3 Position(int v) => v == moved ? position : _mesh.Vertices[v].Position;
                Vector3 p0 = Position(corners[0]);
                return Vector3.Cross(Position(corners[1]) - p0, Position(corners[2]) - p0);
            }
        }
    }
}

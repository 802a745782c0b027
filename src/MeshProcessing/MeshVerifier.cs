/*
 * Checks a mesh for edges shared by more than two triangles, for vertices whose surrounding
 * triangles split into separate groups, and for open boundary edges, which it chains into hole
 * loops. CheckManifold and DetectHoles each reset their own working sets, but every call appends
 * to one shared log that is never cleared. VerifyMesh runs the manifold check, then hole detection
 * with the default minimum size, then two checks provided by the mesh, and copies only flags and
 * counts into a summary. The result classes carry index lists, and HoleBoundary turns its indices
 * into positions using a vertex list the caller supplies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace SelbeZo.MeshProcessing
{
    /// <summary>
    /// メッシュの検証と穴検出を行うクラス
    /// </summary>
    public class MeshVerifier
    {
        private Mesh _mesh;
        /// <summary>
        /// Grows across every check run on this instance, in call order.
        /// </summary>
        private List<string> _verificationLog;
        private HashSet<int> _nonManifoldVertices;
        private HashSet<int> _nonManifoldEdges;
        private List<HoleBoundary> _holes;

        /// <summary>
        /// メッシュ検証クラスのコンストラクタ
        /// </summary>
        /// <param name="mesh">検証対象のメッシュ</param>
        public MeshVerifier(Mesh mesh)
        {
            _mesh = mesh ?? throw new ArgumentNullException(nameof(mesh));
            _verificationLog = new List<string>();
            _nonManifoldVertices = new HashSet<int>();
            _nonManifoldEdges = new HashSet<int>();
            _holes = new List<HoleBoundary>();
        }

        /// <summary>
        /// メッシュのマニフォールド性をチェック
        /// </summary>
        public ManifoldCheckResult CheckManifold()
        {
            _verificationLog.Add("マニフォールド性チェックを開始...");
            
            ManifoldCheckResult result = new ManifoldCheckResult();
            // Clearing here means a second call does not report edges or vertices found by an
            // earlier call.
            _nonManifoldEdges.Clear();
            _nonManifoldVertices.Clear();
            
            // 各エッジをチェック（エッジは最大2つの三角形で共有されるべき）
            CheckEdgeManifold(result);
            
            // 各頂点をチェック（頂点周りの三角形が連結している必要がある）
            CheckVertexManifold(result);
            
            // 最終的なマニフォールド判定
            result.IsManifold = result.NonManifoldEdges.Count == 0 && result.NonManifoldVertices.Count == 0;
            
            _verificationLog.Add($"マニフォールド性チェック完了: {(result.IsManifold ? "マニフォールド" : "非マニフォールド")}");
            _verificationLog.Add($"非マニフォールドエッジ数: {result.NonManifoldEdges.Count}");
            _verificationLog.Add($"非マニフォールド頂点数: {result.NonManifoldVertices.Count}");
            
            return result;
        }

        /// <summary>
        /// エッジのマニフォールド性をチェック
        /// </summary>
        private void CheckEdgeManifold(ManifoldCheckResult result)
        {
            _verificationLog.Add("エッジのマニフォールド性をチェック中...");
            
            // 各エッジの三角形数をチェック
            foreach (var edge in _mesh.Edges)
            {
                // Boundary edges (one triangle) and interior edges (two triangles) pass; only
                // edges with three or more triangles are recorded.
                if (edge.TriangleIndices.Count > 2)
                {
                    // エッジが3つ以上の三角形で共有されている
                    int edgeIndex = _mesh.Edges.ToList().IndexOf(edge);
                    if (edgeIndex >= 0)
                    {
                        _nonManifoldEdges.Add(edgeIndex);
                    }
                }
            }
            
            // The list is copied from a HashSet, so its order is not specified.
            result.NonManifoldEdges = _nonManifoldEdges.ToList();
        }

        /// <summary>
        /// 頂点のマニフォールド性をチェック
        /// </summary>
        private void CheckVertexManifold(ManifoldCheckResult result)
        {
            _verificationLog.Add("頂点のマニフォールド性をチェック中...");
            
            // 各頂点周りの三角形連結性をチェック
            for (int i = 0; i < _mesh.Vertices.Count; i++)
            {
                Vertex vertex = _mesh.Vertices[i];
                // Isolated vertices have no neighbourhood to test and are neither manifold nor
                // non-manifold here.
                if (vertex.TriangleIndices.Count == 0)
                    continue;
                
                // この頂点に接続しているエッジを取得
                var vertexEdges = _mesh.GetVertexEdges(i);
                
                // 頂点周りの三角形をリストアップ
                List<int> vertexTriangles = vertex.TriangleIndices.ToList();
                
                // 三角形の連結性をチェック
                if (!IsVertexNeighborhoodConnected(i, vertexTriangles))
                {
                    _nonManifoldVertices.Add(i);
                }
            }
            
            result.NonManifoldVertices = _nonManifoldVertices.ToList();
        }

        /// <summary>
        /// 頂点周りの三角形が連結しているかチェック
        /// </summary>
        private bool IsVertexNeighborhoodConnected(int vertexIndex, List<int> triangleIndices)
        {
            // Zero or one triangle around a vertex is connected by definition.
            if (triangleIndices.Count <= 1)
                return true;
                
            // 最初の三角形から開始して、到達可能な三角形をマークしていく
            HashSet<int> visitedTriangles = new HashSet<int>();
            Queue<int> trianglesToProcess = new Queue<int>();
            
            // 開始点を追加
            trianglesToProcess.Enqueue(triangleIndices[0]);
            // A breadth-first search starts from the first triangle around the vertex and only
            // moves between triangles that share an edge through that vertex.
            visitedTriangles.Add(triangleIndices[0]);
            
            while (trianglesToProcess.Count > 0)
            {
                int currentTriangleIndex = trianglesToProcess.Dequeue();
                Triangle currentTriangle = _mesh.Triangles[currentTriangleIndex];
                
                // 現在の三角形のエッジをチェック
                for (int i = 0; i < 3; i++)
                {
                    int currentEdgeIndex = currentTriangle.GetEdgeIndex(i);
                    Edge edge = _mesh.Edges[currentEdgeIndex];
                    
                    // このエッジに対象頂点が含まれているかを確認
                    if (edge.ContainsVertex(vertexIndex))
                    {
                        // このエッジを共有する他の三角形を探索
                        foreach (int adjacentTriangleIndex in edge.TriangleIndices)
                        {
                            // Restricting the walk to triangles around the vertex stops it from
                            // leaving the vertex's neighbourhood. Example: a bowtie vertex with
                            // triangles A and B in one fan and C and D in another reaches only A
                            // and B, so 2 of 4 are visited and the vertex is reported.
                            if (adjacentTriangleIndex != currentTriangleIndex &&
                                triangleIndices.Contains(adjacentTriangleIndex) &&
                                !visitedTriangles.Contains(adjacentTriangleIndex))
                            {
                                trianglesToProcess.Enqueue(adjacentTriangleIndex);
                                visitedTriangles.Add(adjacentTriangleIndex);
                            }
                        }
                    }
                }
            }
            
            // 全ての三角形が到達可能であれば連結している
            return visitedTriangles.Count == triangleIndices.Count;
        }

        /// <summary>
        /// メッシュの穴を検出
        /// </summary>
        public HoleDetectionResult DetectHoles(int minHoleSize = 3)
        {
            _verificationLog.Add("穴検出を開始...");
            
            HoleDetectionResult result = new HoleDetectionResult();
            _holes = new List<HoleBoundary>(); // 前回返した結果は書き換えない
            
            // 境界エッジ（三角形が1つしかないエッジ）を取得
            var boundaryEdgeIndices = _mesh.GetBoundaryEdges();
            
            // With no boundary edges the result keeps its default empty Holes list, which
            // VerifyMesh relies on when it reads the hole count.
            if (boundaryEdgeIndices.Count == 0)
            {
                _verificationLog.Add("境界エッジが見つかりません。メッシュは閉じています（穴なし）。");
                result.IsClosed = true;
                return result;
            }
            
            result.IsClosed = false;
            
            // 境界エッジをグループ化して穴（閉じた境界）を検出
            HashSet<int> processedEdges = new HashSet<int>();
            List<HoleBoundary> detectedHoles = new List<HoleBoundary>();
            
            foreach (int edgeIndex in boundaryEdgeIndices)
            {
                // Edges already consumed by an earlier trace are skipped, so each boundary edge
                // belongs to at most one traced loop.
                if (processedEdges.Contains(edgeIndex))
                    continue;
                
                // このエッジから始まる連続した境界をトレース
                HoleBoundary hole = TraceHoleBoundary(edgeIndex, boundaryEdgeIndices, processedEdges);
                
                // サイズが十分大きければ記録
                if (hole.EdgeIndices.Count >= minHoleSize)
                {
                    detectedHoles.Add(hole);
                }
            }
            
            // 結果を設定
            _holes = detectedHoles;
            result.Holes = _holes;
            
            _verificationLog.Add($"穴検出完了: {_holes.Count}個の穴が見つかりました");
            foreach (var hole in _holes)
            {
                // Holes are numbered from 1 in the log, in detection order.
                _verificationLog.Add($"  穴 {detectedHoles.IndexOf(hole) + 1}: {hole.EdgeIndices.Count}個のエッジ、周囲長: {hole.Perimeter:F3}");
            }
            
            return result;
        }

        /// <summary>
        /// 境界エッジから穴境界をトレース
        /// </summary>
        private HoleBoundary TraceHoleBoundary(int startEdgeIndex, IReadOnlyList<int> boundaryEdges, HashSet<int> visitedEdges)
        {
            HoleBoundary hole = new HoleBoundary();
            
            // The trace leaves from VertexIndex1 towards VertexIndex2 of the start edge. Example:
            // boundary edges (v0,v1), (v1,v2) and (v2,v0) give vertices [v0, v1, v2], three edges,
            // and a perimeter equal to the sum of the three lengths.
            Edge startEdge = _mesh.Edges[startEdgeIndex];
            hole.EdgeIndices.Add(startEdgeIndex);
            visitedEdges.Add(startEdgeIndex);
            
            // 開始エッジの頂点を追加
            int currentVertex = startEdge.VertexIndex1;
            int nextVertex = startEdge.VertexIndex2;
            
            // The start vertex is stored once and not repeated at the end; the loop ends when the
            // walk returns to it.
            hole.VertexIndices.Add(currentVertex);
            
            // 周囲長の初期値
            float perimeter = startEdge.CalculateLength(_mesh.Vertices.ToList());
            
            // 境界をトレース
            while (nextVertex != hole.VertexIndices[0])
            {
                hole.VertexIndices.Add(nextVertex);
                
                bool foundNextEdge = false;
                
                // 次のエッジを探す
                foreach (int edgeIndex in boundaryEdges)
                {
                    if (visitedEdges.Contains(edgeIndex))
                        continue;
                    
                    Edge edge = _mesh.Edges[edgeIndex];
                    
                    // このエッジが次の頂点を含むか
                    if (edge.ContainsVertex(nextVertex))
                    {
                        hole.EdgeIndices.Add(edgeIndex);
                        visitedEdges.Add(edgeIndex);
                        perimeter += edge.CalculateLength(_mesh.Vertices.ToList());
                        
                        // 次の頂点を更新
                        currentVertex = nextVertex;
                        // The walk continues from whichever endpoint of the chosen edge it did not
                        // arrive at.
                        nextVertex = edge.VertexIndex1 == nextVertex ? edge.VertexIndex2 : edge.VertexIndex1;
                        
                        foundNextEdge = true;
                        break;
                    }
                }
                
                // If no edge continues the walk, the partial chain is still returned with the
                // perimeter summed so far, and DetectHoles keeps it if it has enough edges.
                if (!foundNextEdge)
                {
                    // 閉じていない境界ループを検出（通常は発生しない）
                    _verificationLog.Add("警告: 閉じていない境界ループが見つかりました");
                    break;
                }
            }
            
            hole.Perimeter = perimeter;
            return hole;
        }

        /// <summary>
        /// 検証ログを取得
        /// </summary>
        public IReadOnlyList<string> GetVerificationLog()
        {
            // Returns the live list, so entries added by later checks appear through the same
            // reference.
            return _verificationLog;
        }
        
        /// <summary>
        /// 完全なメッシュ検証を実行
        /// </summary>
        public MeshVerificationResult VerifyMesh()
        {
            MeshVerificationResult result = new MeshVerificationResult();
            
            // マニフォールド性チェック
            ManifoldCheckResult manifoldResult = CheckManifold();
            result.IsManifold = manifoldResult.IsManifold;
            result.NonManifoldEdgeCount = manifoldResult.NonManifoldEdges.Count;
            result.NonManifoldVertexCount = manifoldResult.NonManifoldVertices.Count;
            result.ManifoldCheckPerformed = true;
            
            // 穴検出
            HoleDetectionResult holeResult = DetectHoles();
            result.IsClosed = holeResult.IsClosed;
            result.HoleCount = holeResult.Holes.Count;
            result.HoleDetectionPerformed = true;
            
            // 法線の整合性チェック
            bool hasConsistentNormals = _mesh.CheckNormalConsistency();
            result.HasConsistentNormals = hasConsistentNormals;
            result.NormalConsistencyCheckPerformed = true;
            
            // 重複三角形のチェック
            List<int> duplicateTriangles = _mesh.DetectDuplicateTriangles();
            result.DuplicateTriangleCount = duplicateTriangles.Count;
            result.DuplicateTriangleCheckPerformed = true;
            
            return result;
        }
    }
    
    /// <summary>
    /// マニフォールドチェック結果を格納するクラス
    /// </summary>
    public class ManifoldCheckResult
    {
        public bool IsManifold { get; set; }
        public List<int> NonManifoldEdges { get; set; } = new List<int>();
        public List<int> NonManifoldVertices { get; set; } = new List<int>();
    }
    
    /// <summary>
    /// 穴検出結果を格納するクラス
    /// </summary>
    public class HoleDetectionResult
    {
        public bool IsClosed { get; set; }
        public List<HoleBoundary> Holes { get; set; } = new List<HoleBoundary>();
    }
    
    /// <summary>
    /// 穴の境界情報を格納するクラス
    /// </summary>
    public class HoleBoundary
    {
        public List<int> EdgeIndices { get; set; } = new List<int>();
        public List<int> VertexIndices { get; set; } = new List<int>();
        public float Perimeter { get; set; }
        
        /// <summary>
        /// 穴の中心座標を計算
        /// </summary>
        public Vector3 CalculateCenter(IReadOnlyList<Vertex> vertices)
        {
            // An empty boundary gives the origin rather than dividing by zero.
            if (VertexIndices.Count == 0)
                return Vector3.Zero;
                
            Vector3 center = Vector3.Zero;
            foreach (int vertexIndex in VertexIndices)
            {
                // Indices refer to the mesh the boundary was traced on, so the caller must pass
                // that mesh's vertex list.
                center += vertices[vertexIndex].Position;
            }
            
            // The centroid is the plain average of the boundary vertices. Because the start vertex
            // is not repeated, each vertex is weighted once, so a loop with corners (0,0,0),
            // (2,0,0) and (0,2,0) gives a centre of (2/3, 2/3, 0).
            return center / VertexIndices.Count;
        }
        
        /// <summary>
        /// 穴の境界頂点を取得
        /// </summary>
        public List<Vector3> GetVertexPositions(IReadOnlyList<Vertex> vertices)
        {
            // Positions follow the trace order of VertexIndices.
            List<Vector3> positions = new List<Vector3>();
            foreach (int vertexIndex in VertexIndices)
            {
                positions.Add(vertices[vertexIndex].Position);
            }
            return positions;
        }
    }
}

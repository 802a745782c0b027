/*
 * Builds an indexed triangle mesh from a list of STL triangles and keeps three cross-referenced
 * lists: vertices record the triangles that use them, triangles record their three vertex and
 * three edge indices, and edges record the triangles that share them. Construction merges equal
 * positions into shared vertices and registers each undirected edge once through _edgeMap. It also
 * fills the bounding box and the spatial index. Editing methods mark triangles as removed and
 * rewire these references in place, so list positions do not shift. Topology queries walk the
 * edge-to-triangle links. Verification, optimization and repair go to helper objects that are
 * created on first use and kept for later calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace SelbeZo.MeshProcessing;

/// <summary>
/// STLデータから生成されたメッシュを表すクラス
/// </summary>
public class Mesh
{
    /// <summary>
    /// Vertices, triangles and edges refer to each other only by position in these lists. Triangles
    /// are removed by setting IsRemoved, not by taking them out of the list, so stored indices keep
    /// pointing at the same objects.
    /// </summary>
    private List<Vertex> _vertices;
    private List<Triangle> _triangles;
    private List<Edge> _edges;

    /// <summary>
    /// エッジ検索用の辞書（頂点ペアをキーとしてエッジインデックスを効率的に検索）
    /// </summary>
    private Dictionary<EdgeKey, int> _edgeMap;

    private bool _isManifold;
    private bool _isClosed;
    private bool _hasConsistentNormals;
    private BoundingBox _boundingBox;
    private SpatialIndex _spatialIndex;
    /// <summary>
    /// The verifier, optimizer and repairer are created on first use with a reference to this mesh,
    /// and later calls reuse the same instance.
    /// </summary>
    private MeshVerifier _verifier;
    private MeshOptimizer _optimizer;
    private Mesh _originalMesh;
    private MeshRepairer _repairer;

    /// <summary>
    /// メッシュの初期化
    /// </summary>
    public Mesh()
    {
        // Starts with empty lists and an empty bounding box, so a mesh built through AddTriangle
        // and AddTriangleEdges works without STL input.
        _vertices = new List<Vertex>();
        _triangles = new List<Triangle>();
        _edges = new List<Edge>();
        _edgeMap = new Dictionary<EdgeKey, int>();
        _spatialIndex = new SpatialIndex();
        _boundingBox = BoundingBox.Empty();
    }

    /// <summary>
    /// STLデータからメッシュを作成します
    /// </summary>
    public static Mesh FromStlData(List<StlTriangle> stlTriangles)
    {
        // The mesh is fully built before it is returned; callers never see a half-filled instance.
        var mesh = new Mesh();
        mesh.BuildFromStlTriangles(stlTriangles);
        return mesh;
    }

    /// <summary>
    /// STLトライアングルからメッシュを構築します
    /// </summary>
    private void BuildFromStlTriangles(List<StlTriangle> stlTriangles)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();

        // ドメインに合わせた初期容量設定
        int triangleCount = stlTriangles.Count;
        // For a closed triangle mesh of genus zero, Euler's formula gives about T/2 vertices and
        // 3T/2 edges, since each edge is shared by two triangles. For example, 10000 triangles
        // give capacities of 5000 vertices and 15000 edges. These are only starting capacities,
        // and the lists grow if the input exceeds them.
        int estimatedVertexCount = triangleCount / 2; // STLでは三角形ごとに独立した頂点を持つことが多い
        int estimatedEdgeCount = (triangleCount * 3) / 2; // エッジは約三角形数の1.5倍

        _vertices = new List<Vertex>(estimatedVertexCount);
        _triangles = new List<Triangle>(triangleCount);
        _edges = new List<Edge>(estimatedEdgeCount);

        // 頂点の座標から頂点インデックスを引くための辞書
        // キャパシティを適切に設定
        var vertexMap = new Dictionary<Vector3, int>(estimatedVertexCount, new Vector3Comparer());

        // エッジの効率的な検索用辞書
        _edgeMap = new Dictionary<EdgeKey, int>(estimatedEdgeCount);

        // バウンディングボックスの計算用
        Vector3 min = stlTriangles[0].Vertices[0];
        // Reading stlTriangles[0] requires a non-empty list. The first pass covers every input
        // corner, so the bounds are known before any vertex is created.
        Vector3 max = stlTriangles[0].Vertices[0];

        // バウンディングボックスを計算
        foreach (var stlTri in stlTriangles)
        {
            foreach (var vertex in stlTri.Vertices)
            {
                min = Vector3.Min(min, vertex);
                max = Vector3.Max(max, vertex);
            }
        }

        // 空間インデックスを初期化
        _spatialIndex = new SpatialIndex(min, max);
        // The spatial index is constructed with the final bounds before the loop below adds
        // vertices to it, so each AddVertex call already has its extent.
        _boundingBox = new BoundingBox(min, max);

        var sw2 = System.Diagnostics.Stopwatch.StartNew();

        // メッシュデータの構築
        int processed = 0;
        int lastPercentage = 0;
        const int BatchSize = 10000; // 1万トライアングルごとに処理

        // トライアングルデータを直接処理
        for (int batchIndex = 0; batchIndex < triangleCount; batchIndex += BatchSize)
        {
            // Triangles are walked in chunks of at most BatchSize. For example, 25000 triangles
            // run as batches of 10000, 10000 and 5000.
            int batchSize = Math.Min(BatchSize, triangleCount - batchIndex);

            for (int j = 0; j < batchSize; j++)
            {
                StlTriangle stlTri = stlTriangles[batchIndex + j];

                // トライアングルの3つの頂点を処理
                int[] vertexIndices = new int[3];

                for (int i = 0; i < 3; i++)
                {
                    // Corners with equal positions, as judged by Vector3Comparer, share one
                    // Vertex. For example, two facets that both have a corner at (1,0,0) get the
                    // same index, which is what lets edges and adjacency link neighbouring facets.
                    Vector3 vertexPos = stlTri.Vertices[i];

                    // この座標を持つ頂点が既に存在するか確認
                    if (vertexMap.TryGetValue(vertexPos, out int existingIndex))
                    {
                        // 既存の頂点を使用
                        vertexIndices[i] = existingIndex;
                    }
                    else
                    {
                        // 新しい頂点を作成
                        int newIndex = _vertices.Count;
                        var newVertex = new Vertex(vertexPos);
                        _vertices.Add(newVertex);

                        // 辞書に追加
                        vertexMap.Add(vertexPos, newIndex);

                        // 空間インデックスにも追加
                        _spatialIndex.AddVertex(newVertex, newIndex);

                        vertexIndices[i] = newIndex;
                    }
                }

                // トライアングルを作成
                var triangle = new Triangle(
                    vertexIndices[0],
                    vertexIndices[1],
                    vertexIndices[2],
                    stlTri.Normal
                );

                // このトライアングルのインデックス
                int triangleIndex = _triangles.Count;
                // The triangle's index is its position in _triangles. It is taken before Add, so
                // it matches the slot that Add fills.
                _triangles.Add(triangle);

                // 頂点にトライアングル参照を追加
                for (int i = 0; i < 3; i++)
                {
                    // Vertex.AddTriangle skips indices it already holds, so a facet that repeats a
                    // corner is listed only once for that vertex.
                    _vertices[vertexIndices[i]].AddTriangle(triangleIndex);
                }

                // エッジを処理（重複エッジの登録を避ける）
                for (int i = 0; i < 3; i++)
                {
                    int v1 = vertexIndices[i];
                    // Edge slot i joins corner i to corner (i+1)%3, so slot 0 is v0-v1, slot 1 is
                    // v1-v2 and slot 2 is v2-v0. The key sorts the pair, so both windings of one
                    // pair find the same edge.
                    int v2 = vertexIndices[(i + 1) % 3];

                    // 常に小さい方をv1に
                    var edgeKey = new EdgeKey(Math.Min(v1, v2), Math.Max(v1, v2));

                    int edgeIndex;
                    // A second facet on the same vertex pair adds itself to the existing edge.
                    // Edges with more than two facets are what GetNonManifoldEdges reports.
                    if (_edgeMap.TryGetValue(edgeKey, out edgeIndex))
                    {
                        // 既存のエッジ
                        var existingEdge = _edges[edgeIndex];
                        // エッジに関連トライアングルを追加
                        existingEdge.AddTriangle(triangleIndex);
                    }
                    else
                    {
                        // 新しいエッジ
                        var newEdge = new Edge(v1, v2);
                        edgeIndex = _edges.Count;
                        _edges.Add(newEdge);
                        newEdge.AddTriangle(triangleIndex);

                        // エッジマップに登録
                        _edgeMap.Add(edgeKey, edgeIndex);
                    }

                    // トライアングルにエッジを関連付け
                    triangle.SetEdge(i, edgeIndex);
                }


                // 進捗状況の更新
                processed++;
                int percentage = (int)((processed * 100.0) / triangleCount);
                if (processed % 5000 == 0 || processed == triangleCount || percentage > lastPercentage)
                {
                    lastPercentage = percentage;
                }
            }

            // バッチ処理ごとにメモリを開放（GC側にヒント）
            if (batchIndex + BatchSize < triangleCount && (batchIndex + BatchSize) % 50000 == 0)
            {
                // A generation-0 collection runs when the next batch starts at a multiple of 50000
                // and triangles remain. For example, with 120000 triangles it runs after the
                // 50000th and the 100000th triangle.
                GC.Collect(0);
            }
        }

        sw2.Stop();
        sw.Stop();
    }

    /// <summary>
    /// 空間インデックスを構築します
    /// </summary>
    private void BuildSpatialIndex()
    {
        // Rebuilds the spatial index from the current vertex list. A null or empty list leaves the
        // existing index as it is.
        if (_vertices != null && _vertices.Count > 0)
        {
            _spatialIndex.Build(_vertices);
        }
    }
    /// <summary>
    /// ジオメトリからバウンディングボックスを計算します
    /// </summary>
    private void CalculateBoundingBox()
    {
        // On an empty vertex list this resets the box to BoundingBox.Empty().
        // RecalculateBoundingBox, by contrast, keeps the old box in that case.
        if (_vertices.Count == 0)
        {
            _boundingBox = BoundingBox.Empty();
            return;
        }

        Vector3 min = _vertices[0].Position;
        Vector3 max = _vertices[0].Position;

        foreach (var vertex in _vertices)
        {
            min = Vector3.Min(min, vertex.Position);
            max = Vector3.Max(max, vertex.Position);
        }

        _boundingBox = new BoundingBox(min, max);
    }
    /// <summary>
    /// メッシュのトライアングルを更新
    /// </summary>
    public void UpdateTriangle(int index, Triangle newTriangle)
    {
        // Swaps in the given instance without a range check and without touching vertex or edge
        // triangle lists. The caller must keep those references consistent with the new triangle.
        _triangles[index] = newTriangle;
    }

    /// <summary>
    /// 頂点位置の更新
    /// </summary>
    public void UpdateVertexPosition(int index, Vector3 newPosition)
    {
        // Out-of-range indices are ignored silently. Moving a vertex does not refresh the bounding
        // box or the spatial index; RecalculateBoundingBox refreshes the box and passes the new
        // bounds to the index.
        if (index >= 0 && index < _vertices.Count)
        {
            _vertices[index].Position = newPosition;
        }
    }

    /// <summary>
    /// バウンディングボックスの再計算
    /// </summary>
    public void RecalculateBoundingBox()
    {
        // Returns without any change when there are no vertices, so the previous box and index
        // bounds remain.
        if (_vertices == null || _vertices.Count == 0)
            return;

        Vector3 min = _vertices[0].Position;
        Vector3 max = _vertices[0].Position;

        foreach (var vertex in _vertices)
        {
            min = Vector3.Min(min, vertex.Position);
            max = Vector3.Max(max, vertex.Position);
        }

        _boundingBox = new BoundingBox(min, max);

        // 空間インデックスも更新
        if (_spatialIndex != null)
        {
            // Only the bounds are passed to the spatial index here; vertex entries are not
            // re-added.
            _spatialIndex.UpdateBounds(min, max);
        }
    }

    /// <summary>
    /// トライアングルの削除
    /// </summary>
    public void RemoveTriangle(int triangleIndex)
    {
        // Marks the triangle as removed and detaches it from its three vertices and from its
        // edges. It stays in _triangles, so later indices do not shift.
        if (triangleIndex < 0 || triangleIndex >= _triangles.Count)
            return;

        var triangle = _triangles[triangleIndex];
        // Removing an already removed triangle does nothing, so repeated calls are harmless.
        if (triangle.IsRemoved)
            return;

        // マーク
        triangle.IsRemoved = true;

        // 頂点からの参照を削除
        for (int i = 0; i < 3; i++)
        {
            int vertexIndex = triangle.GetVertexIndex(i);
            _vertices[vertexIndex].RemoveTriangle(triangleIndex);
        }

        // エッジからの参照を削除
        for (int i = 0; i < 3; i++)
        {
            int edgeIndex = triangle.GetEdgeIndex(i);
            // Edge slots hold -1 until they are assigned, for example after AddTriangle without
            // AddTriangleEdges, so only valid slots are touched.
            if (edgeIndex >= 0 && edgeIndex < _edges.Count)
            {
                _edges[edgeIndex].RemoveTriangle(triangleIndex);
            }
        }
    }

    /// <summary>
    /// 複数のトライアングルを一括で削除（大規模メッシュ最適化版）
    /// </summary>
    /// <param name="triangleIndices">削除するトライアングルのインデックスリスト</param>
    public void RemoveTrianglesBatch(List<int> triangleIndices)
    {
        // Sorts the caller's list in place, in descending order. Each entry is then handled like
        // RemoveTriangle: out-of-range and already removed indices are skipped.
        var sw = System.Diagnostics.Stopwatch.StartNew();

        // 削除対象のトライアングルを降順にソート（インデックスずれを防ぐ）
        triangleIndices.Sort((a, b) => b.CompareTo(a));

        // 削除マークと参照の削除
        foreach (int triangleIndex in triangleIndices)
        {
            if (triangleIndex < 0 || triangleIndex >= _triangles.Count)
                continue;

            var triangle = _triangles[triangleIndex];
            // A duplicated index in the list reaches this check a second time and is skipped,
            // because the first pass already set IsRemoved.
            if (triangle.IsRemoved)
                continue;

            // マーク
            triangle.IsRemoved = true;

            // 頂点からの参照を削除
            for (int i = 0; i < 3; i++)
            {
                int vertexIndex = triangle.GetVertexIndex(i);
                _vertices[vertexIndex].RemoveTriangle(triangleIndex);
            }

            // エッジからの参照を削除
            for (int i = 0; i < 3; i++)
            {
                int edgeIndex = triangle.GetEdgeIndex(i);
                if (edgeIndex >= 0 && edgeIndex < _edges.Count)
                {
                    _edges[edgeIndex].RemoveTriangle(triangleIndex);
                }
            }
        }

        sw.Stop();
    }

    /// <summary>
    /// 法線の再計算
    /// </summary>
    public void RecalculateNormals()
    {
        // 頂点法線をゼロにリセットする
        foreach (var vertex in _vertices)
        {
            // Vertex is a reference type, so assigning through the loop variable resets the stored
            // vertices.
            vertex.Normal = Vector3.Zero;
        }

        // 各トライアングルの法線を計算
        foreach (var triangle in _triangles)
        {
            // Removed triangles keep their old normal and add nothing to their vertices.
            if (triangle.IsRemoved)
                continue;

            // トライアングルの頂点座標を取得
            int vertexIndex1 = triangle.GetVertexIndex(0);
            int vertexIndex2 = triangle.GetVertexIndex(1);
            int vertexIndex3 = triangle.GetVertexIndex(2);

            Vector3 p1 = _vertices[vertexIndex1].Position;
            Vector3 p2 = _vertices[vertexIndex2].Position;
            Vector3 p3 = _vertices[vertexIndex3].Position;

            // エッジベクトルの計算
            Vector3 edge1 = p2 - p1;
            // The face normal follows the corner order by the right-hand rule. For example,
            // p1=(0,0,0), p2=(1,0,0), p3=(0,1,0) give edge1=(1,0,0), edge2=(0,1,0) and a cross
            // product of (0,0,1), with length 1.
            Vector3 edge2 = p3 - p1;

            // 外積計算で法線ベクトルを取得
            Vector3 normal = Vector3.Cross(edge1, edge2);

            // ベクトルの長さでノーマライズ（ゼロ除算防止）
            float length = normal.Length();
            // A cross product of length 1e-6 or less marks a degenerate triangle. Its stored
            // normal is left unchanged and it adds nothing to the vertex sums.
            if (length > 1e-6f)
            {
                normal /= length;

                // 法線を更新
                triangle.Normal = normal;

                // 頂点法線に加算（後でノーマライズする）
                _vertices[vertexIndex1].Normal += normal;
                _vertices[vertexIndex2].Normal += normal;
                _vertices[vertexIndex3].Normal += normal;
            }
        }

        // 頂点法線の正規化
        foreach (var vertex in _vertices)
        {
            // Each vertex normal is the normalized, unweighted sum of the unit normals of its
            // non-degenerate triangles. A vertex with no contributing triangle keeps Vector3.Zero.
            float length = vertex.Normal.Length();
            if (length > 1e-6f)
            {
                vertex.Normal /= length;
            }
        }

        // 法線の一貫性をチェック
        HasConsistentNormals = CheckNormalConsistency();
    }

    // プロパティ
    public IReadOnlyList<Vertex> Vertices => _vertices;
    /// <summary>
    /// These views expose the live lists, so they reflect later edits, and the elements themselves
    /// stay mutable.
    /// </summary>
    public IReadOnlyList<Triangle> Triangles => _triangles;
    public IReadOnlyList<Edge> Edges => _edges;
    public BoundingBox BoundingBox => _boundingBox;
    public bool IsManifold
    {
        get { return _isManifold; }
        private set { _isManifold = value; }
    }

    public bool IsClosed
    {
        get { return _isClosed; }
        private set { _isClosed = value; }
    }

    public bool HasConsistentNormals
    {
        get { return _hasConsistentNormals; }
        private set { _hasConsistentNormals = value; }
    }

    /// <summary>
    /// 指定位置に最も近い頂点のインデックスを返す
    /// </summary>
    public int FindNearestVertex(Vector3 position, float maxDistance = float.MaxValue)
    {
        // The search runs over the spatial index, which holds the vertices added during
        // construction.
        return _spatialIndex.FindNearestVertex(position, maxDistance);
    }

    /// <summary>
    /// 指定位置の半径内にある全頂点を返す
    /// </summary>
    public List<int> FindVerticesInRadius(Vector3 position, float radius)
    {
        return _spatialIndex.FindVerticesInRadius(position, radius);
    }

    /// <summary>
    /// 特定の頂点に隣接する頂点のインデックスを返す
    /// </summary>
    public List<int> GetAdjacentVertices(int vertexIndex)
    {
        // Neighbours are found through shared triangles, not through edges. The HashSet removes
        // repeats, so a vertex shared by several triangles appears once, and the order of the
        // result is not defined.
        var result = new HashSet<int>();

        // 頂点が属するすべての三角形を調べる
        foreach (int triangleIndex in _vertices[vertexIndex].TriangleIndices)
        {
            var triangle = _triangles[triangleIndex];

            // 三角形の各頂点を調べる
            for (int i = 0; i < 3; i++)
            {
                int adjacentVertex = triangle.GetVertexIndex(i);
                if (adjacentVertex != vertexIndex)
                {
                    result.Add(adjacentVertex);
                }
            }
        }

        return result.ToList();
    }

    /// <summary>
    /// 特定の頂点が含まれるエッジのインデックスを返す
    /// </summary>
    public List<int> GetVertexEdges(int vertexIndex)
    {
        // Each triangle around the vertex has two edges that touch it. An edge between two such
        // triangles is met twice, and the set keeps it once; for example, a closed fan of four
        // triangles yields four edges.
        var result = new HashSet<int>();

        // 頂点が属するすべての三角形を調べる
        foreach (int triangleIndex in _vertices[vertexIndex].TriangleIndices)
        {
            var triangle = _triangles[triangleIndex];

            // 三角形の各エッジを調べる
            for (int i = 0; i < 3; i++)
            {
                int edgeIndex = triangle.GetEdgeIndex(i);
                if (_edges[edgeIndex].ContainsVertex(vertexIndex))
                {
                    result.Add(edgeIndex);
                }
            }
        }

        return result.ToList();
    }

    /// <summary>
    /// 境界エッジ（一つのトライアングルにのみ関連するエッジ）のインデックスを返す
    /// </summary>
    public List<int> GetBoundaryEdges()
    {
        // Edges left with no triangles, for example after every triangle on them was removed, are
        // neither boundary edges nor non-manifold edges.
        var result = new List<int>();

        for (int i = 0; i < _edges.Count; i++)
        {
            if (_edges[i].TriangleIndices.Count == 1)
            {
                result.Add(i);
            }
        }

        return result;
    }

    /// <summary>
    /// 非多様体エッジ（3つ以上のトライアングルに関連するエッジ）のインデックスを返す
    /// </summary>
    public List<int> GetNonManifoldEdges()
    {
        var result = new List<int>();

        for (int i = 0; i < _edges.Count; i++)
        {
            // A count of exactly two triangles is the regular manifold case, so it is excluded
            // here and from the boundary list.
            if (_edges[i].TriangleIndices.Count > 2)
            {
                result.Add(i);
            }
        }

        return result;
    }

    /// <summary>
    /// メッシュが正当な多様体かどうかを検証
    /// </summary>
    public ManifoldCheckResult CheckManifold()
    {
        // The cached verifier is bound to this mesh, so it sees the current lists on each call.
        _verifier = _verifier ?? new MeshVerifier(this);
        return _verifier.CheckManifold();
    }

    /// <summary>
    /// メッシュの穴を検出
    /// </summary>
    public List<HoleBoundary> DetectHoles(int minHoleSize = 3)
    {
        _verifier = _verifier ?? new MeshVerifier(this);
        var holeResult = _verifier.DetectHoles(minHoleSize);
        return holeResult.Holes;
    }

    /// <summary>
    /// メッシュが閉じているかを検証
    /// </summary>
    public bool CheckClosed()
    {
        _verifier = _verifier ?? new MeshVerifier(this);
        // Uses the same minimum hole size of 3 as the DetectHoles default. The result is returned
        // without being stored in IsClosed.
        var holeResult = _verifier.DetectHoles(3); // 最小の穴サイズを3として検出

        // 穴がない場合のみメッシュは閉じていると判断
        return holeResult.IsClosed;
    }

    /// <summary>
    /// 重複した三角形を検出
    /// </summary>
    public List<int> DetectDuplicateTriangles()
    {
        var result = new List<int>();
        // TriangleKey ignores corner order, so the same three vertices in either winding count as
        // a duplicate. The first occurrence is kept, and later indices are returned in ascending
        // order; for example, (1,2,3) at index 0 and (3,2,1) at index 5 return [5].
        var seenTriangles = new Dictionary<TriangleKey, int>();

        for (int i = 0; i < _triangles.Count; i++)
        {
            var triangle = _triangles[i];
            if (triangle.IsRemoved)
                continue;

            var key = new TriangleKey(
                triangle.GetVertexIndex(0),
                triangle.GetVertexIndex(1),
                triangle.GetVertexIndex(2)
            );

            if (seenTriangles.TryGetValue(key, out int _))
            {
                result.Add(i); // 重複したトライアングルを追加
            }
            else
            {
                seenTriangles[key] = i;
            }
        }

        return result;
    }

    /// <summary>
    /// 法線ベクトルの向きの一貫性をチェック
    /// </summary>
    public bool CheckNormalConsistency()
    {
        // Stops at the first inconsistent component. A mesh without live triangles has no
        // components and yields true.
        var connectedComponents = FindConnectedComponents();

        bool allConsistent = true;
        foreach (var component in connectedComponents)
        {
            if (!CheckComponentNormalConsistency(component))
            {
                allConsistent = false;
                break;
            }
        }

        return allConsistent;
    }

    /// <summary>
    /// メッシュの連結成分を検出
    /// </summary>
    public List<List<int>> FindConnectedComponents()
    {
        var result = new List<List<int>>();
        // Breadth-first search across shared edges groups live triangles into components. Each
        // triangle is marked visited when it is enqueued, so none is queued twice. Components
        // start at the lowest unvisited index and list their triangles in visit order.
        var visited = new bool[_triangles.Count];

        for (int i = 0; i < _triangles.Count; i++)
        {
            if (_triangles[i].IsRemoved || visited[i])
                continue;

            // 新しい連結成分を開始
            var component = new List<int>();
            var queue = new Queue<int>();

            queue.Enqueue(i);
            visited[i] = true;

            while (queue.Count > 0)
            {
                int current = queue.Dequeue();
                component.Add(current);

                var triangle = _triangles[current];
                for (int j = 0; j < 3; j++)
                {
                    int edgeIndex = triangle.GetEdgeIndex(j);
                    // Every live triangle must have all three edge slots set, because a slot still
                    // at -1 would index outside _edges.
                    var edge = _edges[edgeIndex];

                    foreach (int adjacent in edge.TriangleIndices)
                    {
                        // A non-manifold edge links every triangle on it, so all of them join the
                        // same component.
                        if (adjacent != current && !visited[adjacent] && !_triangles[adjacent].IsRemoved)
                        {
                            queue.Enqueue(adjacent);
                            visited[adjacent] = true;
                        }
                    }
                }
            }

            result.Add(component);
        }

        return result;
    }

    /// <summary>
    /// 連結成分内の法線の一貫性をチェック
    /// </summary>
    private bool CheckComponentNormalConsistency(List<int> component)
    {
        // A component of zero or one triangle has no shared edge to compare, so it counts as
        // consistent.
        if (component.Count <= 1)
            return true; // 単一トライアングルは一貫している

        // 最初のトライアングルを基準にする
        int startIndex = component[0];
        var startTriangle = _triangles[startIndex];

        // 法線ベクトルの向きを比較するために
        // 連結成分を探索して各三角形の法線の向きが一貫しているかチェック
        var visited = new bool[_triangles.Count];
        // The visited array spans all triangles, while the component.Contains test keeps the
        // search inside this component.
        visited[startIndex] = true;
        var queue = new Queue<int>();
        queue.Enqueue(startIndex);

        while (queue.Count > 0)
        {
            int currentIndex = queue.Dequeue();
            var currentTriangle = _triangles[currentIndex];

            // 現在の三角形の法線と隣接する三角形の法線の向きをチェック
            for (int i = 0; i < 3; i++)
            {
                int edgeIndex = currentTriangle.GetEdgeIndex(i);
                var edge = _edges[edgeIndex];

                foreach (int adjacentIndex in edge.TriangleIndices)
                {
                    // Each neighbour is compared only across the edge by which it is first
                    // reached. Pairs whose triangles have both been visited already are not
                    // compared again.
                    if (adjacentIndex != currentIndex && !visited[adjacentIndex] && component.Contains(adjacentIndex))
                    {
                        var adjacentTriangle = _triangles[adjacentIndex];

                        // エッジを共有する三角形の向きの一貫性を確認
                        // 共有エッジにおいて頂点の順序が逆になっていることを確認
                        if (!CheckEdgeConsistency(currentTriangle, adjacentTriangle, edge))
                        {
                            return false; // 向きが一貫していない
                        }

                        visited[adjacentIndex] = true;
                        queue.Enqueue(adjacentIndex);
                    }
                }
            }
        }

        return true; // 全ての三角形が一貫した向き
    }

    /// <summary>
    /// 隣接する三角形間のエッジの向きの一貫性をチェック
    /// </summary>
    private bool CheckEdgeConsistency(Triangle triangle1, Triangle triangle2, Edge sharedEdge)
    {
        // 共有エッジ上の頂点を見つける
        int[] edge1Vertices = new int[2];
        int[] edge2Vertices = new int[2];
        int count1 = 0, count2 = 0;

        for (int i = 0; i < 3; i++)
        {
            // Both triangles' corners are scanned in slot order, collecting the corners that lie
            // on the shared edge. The collected pair follows the winding except when the edge is
            // the closing side from slot 2 to slot 0.
            int v1 = triangle1.GetVertexIndex(i);
            if (v1 == sharedEdge.VertexIndex1 || v1 == sharedEdge.VertexIndex2)
            {
                edge1Vertices[count1++] = v1;
            }

            int v2 = triangle2.GetVertexIndex(i);
            if (v2 == sharedEdge.VertexIndex1 || v2 == sharedEdge.VertexIndex2)
            {
                edge2Vertices[count2++] = v2;
            }
        }

        // 共有エッジが3番目から1番目の頂点への辺の場合、巡回順に合わせて入れ替える
        int middle1 = triangle1.GetVertexIndex(1);
        // If the middle corner is not on the edge, the edge is the slot 2 to slot 0 side and the
        // pair is reversed to match the winding. For example, for (5,7,9) with edge 9-5 the
        // collected [5,9] becomes [9,5].
        if (count1 == 2 && middle1 != sharedEdge.VertexIndex1 && middle1 != sharedEdge.VertexIndex2)
        {
            int temp = edge1Vertices[0];
            edge1Vertices[0] = edge1Vertices[1];
            edge1Vertices[1] = temp;
        }

        // Consistent neighbours run along the shared edge in opposite directions. For example,
        // (0,1,2) gives [1,2] and (2,1,3) gives [2,1] on edge 1-2, so the cross-match succeeds and
        // the result is true.
        int middle2 = triangle2.GetVertexIndex(1);
        if (count2 == 2 && middle2 != sharedEdge.VertexIndex1 && middle2 != sharedEdge.VertexIndex2)
        {
            int temp = edge2Vertices[0];
            edge2Vertices[0] = edge2Vertices[1];
            edge2Vertices[1] = temp;
        }

        // エッジ上の頂点の順序が逆になっていることを確認
        if (edge1Vertices[0] == edge2Vertices[1] && edge1Vertices[1] == edge2Vertices[0])
        {
            return true; // 法線の向きが一貫している
        }

        return false; // 法線の向きが一貫していない
    }

    /// <summary>
    /// Laplacian スムージングによるメッシュの滑らか化
    /// </summary>
    public int ApplyLaplacianSmoothing(int iterations = 1, float lambda = 0.5f, bool preserveVolume = true)
    {
        // Each optimizer entry point creates the shared MeshOptimizer on first use and returns its
        // count unchanged.
        _optimizer = _optimizer ?? new MeshOptimizer(this);
        return _optimizer.ApplyLaplacianSmoothing(iterations, lambda, preserveVolume);
    }

    /// <summary>
    /// メッシュの簡略化（エッジ崩壊アルゴリズム）
    /// </summary>
    public int SimplifyMesh(float targetReduction = 0.5f, float maxError = 0.01f)
    {
        _optimizer = _optimizer ?? new MeshOptimizer(this);
        return _optimizer.SimplifyMesh(targetReduction, maxError);
    }

    /// <summary>
    /// 三角形の品質を改善する最適化
    /// </summary>
    public int ImproveTriangleQuality(float maxAspectRatio = 10.0f)
    {
        _optimizer = _optimizer ?? new MeshOptimizer(this);
        return _optimizer.ImproveTriangleQuality(maxAspectRatio);
    }

    /// <summary>
    /// 物理ベースの最適化（PINNの概念を取り入れた最適化）
    /// </summary>
    public int ApplyPhysicsBasedOptimization(MeshOptimizationOptions options)
    {
        _optimizer = _optimizer ?? new MeshOptimizer(this);
        return _optimizer.ApplyPhysicsBasedOptimization(options);
    }

    /// <summary>
    /// 境界値問題（BVP）を解く（熱方程式を使用した滑らかな遷移点の生成）
    /// </summary>
    public int SolvePDEBoundaryValueProblem(
        PDEType pdeType,
        Dictionary<int, float> boundaryConditions,
        int iterations = 100)
    {
        _optimizer = _optimizer ?? new MeshOptimizer(this);
        return _optimizer.SolvePDEBoundaryValueProblem(
            pdeType, boundaryConditions, iterations);
    }

    /// <summary>
    /// 総合的なメッシュ最適化（複数のアルゴリズムを組み合わせて実行）
    /// </summary>
    public MeshOptimizationResult OptimizeMesh(MeshOptimizationOptions options = null)
    {
        try
        {
            // A null argument falls back to a default MeshOptimizationOptions, so callers may omit
            // it.
            if (options == null)
            {
                options = new MeshOptimizationOptions();
            }

            // 最適化処理を実行
            _optimizer = _optimizer ?? new MeshOptimizer(this);

            // 元のトライアングル数を記録
            int oldTriangleCount = _triangles.Count;

            // 1. スムージング
            if (options.ApplySmoothing)
            {
                // UniformLaplacian calls the optimizer's uniform method directly. Every other
                // choice, including Hybrid and unknown values, runs ApplyLaplacianSmoothing,
                // except PhysicsBased with ApplyPhysicsBasedOptimization set.
                switch (options.SmoothingAlgorithm)
                {
                    case SmoothingAlgorithmType.UniformLaplacian:
                        _optimizer.ApplyUniformLaplacianSmoothing(
                            options.SmoothingIterations,
                            options.SmoothingLambda,
                            options.PreserveVolume);
                        break;

                    case SmoothingAlgorithmType.CotangentLaplacian:
                        ApplyLaplacianSmoothing(
                            options.SmoothingIterations,
                            options.SmoothingLambda,
                            options.PreserveVolume);
                        break;

                    case SmoothingAlgorithmType.PhysicsBased:
                        // PhysicsBased runs the physics pass only when its separate flag is on;
                        // otherwise it falls back to Laplacian smoothing.
                        if (options.ApplyPhysicsBasedOptimization)
                        {
                            ApplyPhysicsBasedOptimization(options);
                        }
                        else
                        {
                            ApplyLaplacianSmoothing(
                                options.SmoothingIterations,
                                options.SmoothingLambda,
                                options.PreserveVolume);
                        }
                        break;

                    case SmoothingAlgorithmType.Hybrid:
                        ApplyLaplacianSmoothing(
                            options.SmoothingIterations,
                            options.SmoothingLambda,
                            options.PreserveVolume);
                        break;

                    default:
                        ApplyLaplacianSmoothing(
                            options.SmoothingIterations,
                            options.SmoothingLambda,
                            options.PreserveVolume);
                        break;
                }
            }

            // 2. 簡略化
            if (options.SimplifyMesh)
            {
                // The steps run in a fixed order: smoothing, then simplification, then quality
                // improvement, each one working on the result of the previous step.
                SimplifyMesh(options.TargetReduction, options.MaxSimplificationError);
            }

            // 3. 三角形品質改善
            if (options.ImproveTriangleQuality)
            {
                ImproveTriangleQuality(options.MaxAspectRatio);
            }

            // 有効な三角形をカウント
            int newTriangleCount = 0;
            // OriginalTriangleCount was taken from _triangles.Count, which includes slots already
            // marked removed, while this count includes only live triangles.
            foreach (var triangle in _triangles)
            {
                if (!triangle.IsRemoved)
                {
                    newTriangleCount++;
                }
            }

            // 最適化結果を返す
            return new MeshOptimizationResult
            {
                OriginalTriangleCount = oldTriangleCount,
                OptimizedTriangleCount = newTriangleCount,
                OptimizationLog = _optimizer.GetOptimizationLog().ToList()
            };
        }
        catch (Exception)
        {
            // エラーを再スロー
            throw;
        }
    }

    /// <summary>
    /// 境界を保持しながらメッシュを簡略化
    /// </summary>
    public int SimplifyPreservingBoundaries(float targetReduction = 0.5f, float maxError = 0.01f)
    {
        _optimizer = _optimizer ?? new MeshOptimizer(this);
        return _optimizer.SimplifyPreservingBoundaries(targetReduction, maxError);
    }
    /// <summary>
    /// トライアングルを追加
    /// </summary>
    /// <param name="triangle">追加するトライアングル</param>
    public void AddTriangle(Triangle triangle)
    {
        // Appends the triangle with its edge slots at -1 and without adding it to any vertex. The
        // caller calls AddTriangleEdges with the new index, which is Count - 1 after this call.
        _triangles.Add(triangle);
    }

    /// <summary>
    /// トライアングルに関連するエッジの更新
    /// </summary>
    public void AddTriangleEdges(int triangleIndex, int v1, int v2, int v3)
    {
        // Registers the edges in the same slot order as construction: slot 0 is v1-v2, slot 1 is
        // v2-v3, slot 2 is v3-v1. Vertex triangle lists are not updated here.
        var triangle = _triangles[triangleIndex];

        // 3つのエッジを処理
        AddOrUpdateEdge(triangleIndex, v1, v2, 0);
        AddOrUpdateEdge(triangleIndex, v2, v3, 1);
        AddOrUpdateEdge(triangleIndex, v3, v1, 2);
    }

    /// <summary>
    /// エッジの追加または更新
    /// </summary>
    private void AddOrUpdateEdge(int triangleIndex, int v1, int v2, int edgePosition)
    {
        // Looks up the key built from v1 and v2 in the order given; if it is missing, a new edge
        // is appended and recorded in _edgeMap. In both cases the triangle is added to the edge
        // and the edge index is written into the triangle's slot.
        var edgeKey = new EdgeKey(v1, v2);
        int edgeIndex;

        // 既存のエッジがなければ新規作成
        if (!_edgeMap.TryGetValue(edgeKey, out edgeIndex))
        {
            var newEdge = new Edge(v1, v2);

            edgeIndex = _edges.Count;
            _edges.Add(newEdge);
            _edgeMap.Add(edgeKey, edgeIndex);
        }

        // エッジにトライアングルを追加
        _edges[edgeIndex].AddTriangle(triangleIndex);

        // トライアングルにエッジを設定
        _triangles[triangleIndex].SetEdge(edgePosition, edgeIndex);
    }

    /// <summary>
    /// 頂点を複製する（トライアングルの再マッピングは行わない）
    /// </summary>
    public int DuplicateVertex(int vertexIndex)
    {
        // Returns -1 for an index outside the vertex list.
        if (vertexIndex < 0 || vertexIndex >= _vertices.Count)
            return -1;   // 無効

        var sourceVertex = _vertices[vertexIndex];

        // Only the position and normal are copied. The copy starts with no triangles and with
        // IsBoundary and IsNonManifold cleared, and it is not added to the spatial index.
        var newVertex = new Vertex(sourceVertex.Position);
        newVertex.Normal = sourceVertex.Normal;

        // 新しい頂点をリストに追加
        int newVertexIndex = _vertices.Count;
        _vertices.Add(newVertex);

        return newVertexIndex;
    }


    /// <summary>
    /// トライアングル内の頂点を別の頂点に置き換える
    /// </summary>
    public void ReplaceTriangleVertex(int triangleIndex, int vertexPosition, int newVertexIndex)
    {
        // Any out-of-range triangle, slot or vertex index makes the call return without changes.
        if (triangleIndex < 0 || triangleIndex >= _triangles.Count ||
            vertexPosition < 0 || vertexPosition >= 3 ||
            newVertexIndex < 0 || newVertexIndex >= _vertices.Count)
            return;

        var triangle = _triangles[triangleIndex];
        int oldVertexIndex = triangle.GetVertexIndex(vertexPosition);

        // 古い頂点からの参照を削除
        _vertices[oldVertexIndex].RemoveTriangle(triangleIndex);

        // 古いエッジからの参照を削除（残るエッジはAddTriangleEdgesで再登録される）
        for (int i = 0; i < 3; i++)
        {
            // The old instance's edge slots are read before it is replaced, because the new
            // Triangle starts with all slots at -1.
            int edgeIndex = triangle.GetEdgeIndex(i);
            if (edgeIndex >= 0 && edgeIndex < _edges.Count)
                _edges[edgeIndex].RemoveTriangle(triangleIndex);
        }

        // 新しい頂点に参照を追加
        _vertices[newVertexIndex].AddTriangle(triangleIndex);

        // 頂点添字を更新
        int v0 = vertexPosition == 0 ? newVertexIndex : triangle.GetVertexIndex(0);
        int v1 = vertexPosition == 1 ? newVertexIndex : triangle.GetVertexIndex(1);
        int v2 = vertexPosition == 2 ? newVertexIndex : triangle.GetVertexIndex(2);

        // 三角形を再作成（新しいインスタンスを作成して置き換える）
        var newTriangle = new Triangle(v0, v1, v2, triangle.Normal);
        // A new instance is built because Triangle offers no setter for vertex indices. The flags
        // and the stored normal are carried over, and the normal is not recomputed.
        newTriangle.IsDegenerate = triangle.IsDegenerate;
        newTriangle.IsRemoved = triangle.IsRemoved;

        // 置き換え
        _triangles[triangleIndex] = newTriangle;

        // エッジを更新
        AddTriangleEdges(triangleIndex, v0, v1, v2);
    }

    /// <summary>
    /// トライアングルの向きを反転
    /// </summary>
    public void FlipTriangle(int triangleIndex)
    {
        if (triangleIndex < 0 || triangleIndex >= _triangles.Count)
            return;

        var triangle = _triangles[triangleIndex];

        // 頂点順序を反転
        int v0 = triangle.GetVertexIndex(0);
        // Swapping slots 1 and 2 reverses the winding; for example, (0,1,2) becomes (0,2,1). The
        // vertex set is unchanged, so vertex triangle lists stay valid.
        int v1 = triangle.GetVertexIndex(1);
        int v2 = triangle.GetVertexIndex(2);
        Vector3 normal = -triangle.Normal;

        // 新しいトライアングルを作成して置き換える
        var newTriangle = new Triangle(v0, v2, v1, normal);
        newTriangle.IsDegenerate = triangle.IsDegenerate;
        // AddTriangleEdges reassigns all three slots for the new corner order, so slot 0 becomes
        // v0-v2.
        newTriangle.IsRemoved = triangle.IsRemoved;

        // 置き換え
        _triangles[triangleIndex] = newTriangle;

        // エッジを更新
        AddTriangleEdges(triangleIndex, v0, v2, v1);
    }



    /// <summary>
    /// 穴の修復
    /// </summary>
    public int RepairHoles(int maxHoleSize = 20)
    {
        // Each repair entry point creates the shared MeshRepairer on first use and returns its
        // result unchanged.
        _repairer = _repairer ?? new MeshRepairer(this);
        return _repairer.RepairHoles(maxHoleSize);
    }

    /// <summary>
    /// 重複トライアングルの削除
    /// </summary>
    public int RemoveDuplicateTriangles()
    {
        _repairer = _repairer ?? new MeshRepairer(this);
        return _repairer.RemoveDuplicateTriangles();
    }

    /// <summary>
    /// 退化トライアングルの削除
    /// </summary>
    public int RemoveDegenerateTriangles(float minArea = 1e-8f)
    {
        _repairer = _repairer ?? new MeshRepairer(this);
        return _repairer.RemoveDegenerateTriangles(minArea);
    }

    /// <summary>
    /// 法線方向の統一
    /// </summary>
    public int UnifyNormalDirection()
    {
        _repairer = _repairer ?? new MeshRepairer(this);
        return _repairer.UnifyNormalDirection();
    }

    /// <summary>
    /// 非多様体エッジの修復
    /// </summary>
    public bool RepairNonManifold()
    {
        _repairer = _repairer ?? new MeshRepairer(this);
        return _repairer.RepairNonManifold();
    }

    /// <summary>
    /// 総合的なメッシュ修復
    /// </summary>
    public MeshRepairResult RepairMesh(MeshOptimizationOptions options = null)
    {
        _repairer = _repairer ?? new MeshRepairer(this);

        // 修復前のメッシュ状態を検証
        var verifier = new MeshVerifier(this);
        // A fresh verifier is used for both checks instead of the cached _verifier. Both checks
        // read the same mesh, before and after the repair mutates it.
        var beforeRepair = verifier.VerifyMesh();

        // 修復処理
        _repairer.RepairMesh(options);

        // 修復後のメッシュ状態を検証
        var afterRepair = verifier.VerifyMesh();

        // 修復結果
        return new MeshRepairResult
        {
            BeforeRepair = beforeRepair,
            AfterRepair = afterRepair,
            RepairLog = _repairer.GetRepairLog().ToList(),
            Success = afterRepair.IsManifold &&
                      afterRepair.IsClosed &&
                      afterRepair.DuplicateTriangleCount == 0 &&
                      afterRepair.HasConsistentNormals
        };
    }
}
/// <summary>
/// 3つの頂点からなるトライアングルのキー（頂点の順序に依存しない）
/// </summary>
public struct TriangleKey : IEquatable<TriangleKey>
{
    /// <summary>
    /// The three indices are stored sorted, so equality and hashing do not depend on corner order.
    /// </summary>
    private int[] _sortedIndices;

    public TriangleKey(int v1, int v2, int v3)
    {
        _sortedIndices = new[] { v1, v2, v3 };
        // For example, (3,1,2) is stored as [1,2,3], the same as (2,3,1).
        Array.Sort(_sortedIndices);
    }

    public override bool Equals(object obj)
    {
        return obj is TriangleKey key && Equals(key);
    }

    public bool Equals(TriangleKey other)
    {
        // Element-wise comparison of the sorted arrays, so any permutation of the same three
        // indices is equal.
        return _sortedIndices[0] == other._sortedIndices[0] &&
               _sortedIndices[1] == other._sortedIndices[1] &&
               _sortedIndices[2] == other._sortedIndices[2];
    }

    public override int GetHashCode()
    {
        unchecked
        {
            // The hash combines the sorted values with 17 and 23, using unchecked wrap-around. For
            // example, [1,2,3] gives ((17·23+1)·23+2)·23+3 = 207417, since int.GetHashCode returns
            // the value itself.
            int hash = 17;
            hash = hash * 23 + _sortedIndices[0].GetHashCode();
            hash = hash * 23 + _sortedIndices[1].GetHashCode();
            hash = hash * 23 + _sortedIndices[2].GetHashCode();
            return hash;
        }
    }
}

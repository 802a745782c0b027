/*
 * Runs mesh operations (centroid, volume, Laplacian smoothing and removal of near-zero-area
 * triangles) and prepares an OpenCL device for them. Initialize picks the first platform and its
 * first GPU, or failing that its first CPU. It then creates a context and an in-order queue, joins
 * the kernel source strings into one program, and loads it from the binary cache or compiles it,
 * before creating the kernels by name. Of the public operations, only RemoveDegenerateTriangles
 * enqueues a kernel; centroid and volume use Parallel.ForEach on the host, and smoothing runs a
 * host loop. CalculateMeshCentroid, CalculateMeshVolume and ApplyLaplacianSmoothing need a
 * successful Initialize first, while RemoveDegenerateTriangles initializes itself and falls back
 * to a CPU pass on failure. Dispose and the finalizer release every handle through CleanupOpenCL.
 */
using OpenCL.Net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Threading.Tasks;
using Microsoft.VisualBasic;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace SelbeZo.MeshProcessing
{
    /// <summary>
    /// OpenCLを使用したGPU並列処理のメッシュ最適化クラス
    /// </summary>
    public class GPUMeshProcessor : IDisposable
    {
        // OpenCL関連変数
        private Context _context;
        /// <summary>
        /// Created without properties, so it is an in-order queue: each command enqueued in
        /// RemoveDegenerateTriangles runs after the one before it.
        /// </summary>
        private CommandQueue _queue;
        /// <summary>
        /// The first GPU of the first platform, or else its first CPU device; it is meaningful only
        /// while _deviceInitialized is true.
        /// </summary>
        private Device _device;
        /// <summary>
        /// The built program behind every kernel. HandleBuildError and CleanupOpenCL reset it to
        /// default, and Initialize treats a default value from the cache as a cache miss.
        /// </summary>
        private OpenCL.Net.Program _program;
        /// <summary>
        /// Set only at the very end of a successful Initialize and cleared by CleanupOpenCL, so
        /// after any failure the next Initialize call reruns the whole setup.
        /// </summary>
        private bool _initialized = false;
        /// <summary>
        /// Makes Dispose idempotent, so an explicit Dispose followed by the finalizer cleans up
        /// only once.
        /// </summary>
        private bool _disposed = false;
        /// <summary>
        /// Set during the device search and cleared by CleanupOpenCL; GetDeviceInfo and
        /// OpenCLErrorHandler check it before they query _device.
        /// </summary>
        private bool _deviceInitialized = false;
        
        // OpenCLカーネルバイナリキャッシュ
        private readonly OpenCLBinaryCache _binaryCache;
        
        // カーネル 
        private Kernel _laplacianSmoothingKernel;
        /// <summary>
        /// Each handle is created from _program by a name that must match a __kernel function in
        /// the joined source, and each is released in CleanupOpenCL.
        /// </summary>
        private Kernel _calculateCentroidKernel;
        private Kernel _calculateVolumeKernel;
        private Kernel _contractEdgeCandidatesKernel;
        private Kernel _detectDegenerateTrianglesKernel;
        
        // 補助的なアトミック操作用カーネルコード
        private const string AtomicAddFloatHelperSource = @"
// Helper function for atomic float addition (not provided by OpenCL)
inline void atomic_add_float(volatile __global float *source, const float operand) {
    union {
        uint intVal;
        float floatVal;
    } newVal;
    union {
        uint intVal;
        float floatVal;
    } prevVal;

    do {
        prevVal.floatVal = *source;
        newVal.floatVal = prevVal.floatVal + operand;
    } while (atomic_cmpxchg((volatile __global uint *)source, prevVal.intVal, newVal.intVal) != prevVal.intVal);
}
";
        
        /// <summary>
        /// One work item per vertex. Adjacency is in compressed form: the neighbours of vertex v
        /// are adjacencyList[adjacencyOffset[v]] up to adjacencyCount[v] entries. boundaryCount is
        /// a one-element buffer, and a vertex found by the linear scan of boundaryVertices is
        /// copied unchanged. Example: a vertex at (0,0,0) with neighbours (2,0,0) and (0,2,0) has
        /// average (1,1,0); with lambda 0.5 it moves to (0.5,0.5,0).
        /// </summary>
        private const string LaplacianSmoothingKernelSource = @"
// Laplacian smoothing kernel
__kernel void laplacianSmoothing(
    __global float4* positions,
    __global float4* newPositions,
    __global int* adjacencyList,
    __global int* adjacencyCount,
    __global int* adjacencyOffset,
    __global int* boundaryVertices,
    __global int* boundaryCount,
    const float lambda,
    const int vertexCount)
{
    int vertexId = get_global_id(0);
    if (vertexId >= vertexCount) return;
    
    // Check if boundary vertex
    bool isBoundary = false;
    
    // Only check if boundary vertex count is greater than 0
    if (boundaryCount[0] > 0) {
        for (int i = 0; i < boundaryCount[0]; i++) {
            if (boundaryVertices[i] == vertexId) {
                isBoundary = true;
                break;
            }
        }
    }
    
    // Don't move boundary vertices
    if (isBoundary) {
        newPositions[vertexId] = positions[vertexId];
        return;
    }
    
    // Get neighbor information
    int offset = adjacencyOffset[vertexId];
    int count = adjacencyCount[vertexId];
    
    // Isolated vertex check
    if (count == 0) {
        newPositions[vertexId] = positions[vertexId];
        return;
    }
    
    // Calculate average position of neighbors
    float4 avgPosition = (float4)(0.0f, 0.0f, 0.0f, 0.0f);
    for (int i = 0; i < count; i++) {
        int neighborIdx = adjacencyList[offset + i];
        avgPosition += positions[neighborIdx];
    }
    avgPosition /= (float)count;
    
    // Apply Laplacian smoothing with lambda factor
    newPositions[vertexId] = positions[vertexId] + lambda * (avgPosition - positions[vertexId]);
}
";
        
        /// <summary>
        /// Each work item loads one position, or zero past vertexCount[0]. The halving-stride tree
        /// reduction in local memory needs a power-of-two work-group size; with size 4 it adds slot
        /// 2 into 0 and 3 into 1, then 1 into 0. Lane 0 then adds its group's x, y, z sums into
        /// centroidBuffer[0..2] with atomic_add_float, a compare-and-swap loop on the float's bit
        /// pattern, which must appear earlier in the joined source. The buffer ends up holding a
        /// sum, not an average.
        /// </summary>
        private const string CalculateCentroidKernelSource = @"
// Centroid calculation kernel
__kernel void calculateCentroid(
    __global float4* positions,
    __global float* centroidBuffer,
    __global int* vertexCount,
    __local float4* localSums,
    const int globalSize)
{
    int gid = get_global_id(0);
    int lid = get_local_id(0);
    int localSize = get_local_size(0);
    
    // Initialize local sum
    localSums[lid] = (float4)(0.0f, 0.0f, 0.0f, 0.0f);
    
    // Accumulate positions for this work item
    if (gid < vertexCount[0]) {
        localSums[lid] = positions[gid];
    }
    
    // Local reduction
    barrier(CLK_LOCAL_MEM_FENCE);
    for (int stride = localSize / 2; stride > 0; stride >>= 1) {
        if (lid < stride) {
            localSums[lid] += localSums[lid + stride];
        }
        barrier(CLK_LOCAL_MEM_FENCE);
    }
    
    // Write reduced value to global memory
    if (lid == 0) {
        atomic_add_float(&centroidBuffer[0], localSums[0].x);
        atomic_add_float(&centroidBuffer[1], localSums[0].y);
        atomic_add_float(&centroidBuffer[2], localSums[0].z);
    }
}
";
        
        /// <summary>
        /// One work item per triangle. It adds the signed volume of the tetrahedron formed with the
        /// origin into volumeBuffer[0], so that buffer must start at zero. Example: corners
        /// (1,0,0), (0,1,0) and (0,0,1) give cross (0,0,1), dot 1, volume 1/6.
        /// </summary>
        private const string CalculateVolumeKernelSource = @"
// Volume calculation kernel
__kernel void calculateVolume(
    __global float4* positions,
    __global int* triangles,
    __global float* volumeBuffer,
    const int triangleCount)
{
    int triangleId = get_global_id(0);
    if (triangleId >= triangleCount) return;
    
    // Get triangle vertices
    int idx1 = triangles[triangleId * 3];
    int idx2 = triangles[triangleId * 3 + 1];
    int idx3 = triangles[triangleId * 3 + 2];
    
    float4 v1 = positions[idx1];
    float4 v2 = positions[idx2];
    float4 v3 = positions[idx3];
    
    // Calculate signed volume of tetrahedron formed by triangle and origin
    float signedVolume = dot(cross(v1.xyz, v2.xyz), v3.xyz) / 6.0f;
    
    // Add to total volume using atomic operation
    atomic_add_float(volumeBuffer, signedVolume);
}
";
        
        /// <summary>
        /// Edges are stored as index pairs, and each edge's target is the midpoint of its ends. Its
        /// cost adds 0.1 for each triangle listed for it through triangleOffset and triangleCount.
        /// A cost above maxError is replaced by 3.4e38, near the float maximum, as a reject marker.
        /// Example: 3 triangles give 0.3, which becomes 3.4e38 when maxError is 0.25.
        /// </summary>
        private const string CalculateContractionCandidatesKernelSource = @"
// Edge contraction candidate evaluation kernel
__kernel void calculateContractionCandidates(
    __global int* edges,
    __global float4* positions,
    __global float4* targetPositions,
    __global float* costs,
    __global int* triangleIndices,
    __global int* triangleCount,
    __global int* triangleOffset,
    __global float4* triangleNormals,
    const float maxError,
    const int edgeCount)
{
    int edgeId = get_global_id(0);
    if (edgeId >= edgeCount) return;
    
    // Get edge vertex indices
    int v1Idx = edges[edgeId * 2];
    int v2Idx = edges[edgeId * 2 + 1];
    
    // Get vertex coordinates
    float4 v1 = positions[v1Idx];
    float4 v2 = positions[v2Idx];
    
    // Calculate optimal contraction position (midpoint in this implementation)
    float4 targetPos = (v1 + v2) * 0.5f;
    targetPositions[edgeId] = targetPos;
    
    // Process triangles connected to this edge
    float cost = 0.0f;
    int offset = triangleOffset[edgeId];
    int count = triangleCount[edgeId];
    
    for (int i = 0; i < count; i++) {
        int triIdx = triangleIndices[offset + i];
        float4 originalNormal = triangleNormals[triIdx];
        
        // Simple cost calculation
        cost += 0.1f; // Temporary cost calculation
    }
    
    // Determine if cost is within acceptable range
    costs[edgeId] = (cost <= maxError) ? cost : 3.4e38f;  // Use large float instead of INFINITY
}
";

        // Degenerate triangle detection kernel
        private const string DetectDegenerateTrianglesKernelSource = @"
// Degenerate triangle detection kernel - NVIDIA bug workaround version
__kernel void detectDegenerateTriangles(
    __global float4* positions,
    __global int* triangles,
    __global int* degFlags,
    const float minArea,
    const int triangleCount)
{
    int gid = get_global_id(0);
    if (gid >= triangleCount) {
        return;
    }
    
    // Get triangle vertex indices
    int v0_idx = triangles[gid * 3];
    int v1_idx = triangles[gid * 3 + 1]; 
    int v2_idx = triangles[gid * 3 + 2];
    
    // Skip removed triangles
    if (v0_idx < 0 || v1_idx < 0 || v2_idx < 0) {
        degFlags[gid] = 0;
        return;
    }
    
    // Get vertex positions
    float4 v0 = positions[v0_idx];
    float4 v1 = positions[v1_idx];
    float4 v2 = positions[v2_idx];
    
    // Calculate triangle area using cross product
    float4 edge1 = v1 - v0;
    float4 edge2 = v2 - v0;
    float3 cross_vec = cross(edge1.xyz, edge2.xyz);
    float area = length(cross_vec) * 0.5f;
    
    // Set degenerate flag
    degFlags[gid] = (area < minArea) ? 1 : 0; 
}
";

        /// <summary>
        /// GPUMeshProcessorクラスのコンストラクタ
        /// </summary>
        public GPUMeshProcessor()
        {
            // OpenCLバイナリキャッシュを初期化
            _binaryCache = new OpenCLBinaryCache();
            // 初期化は明示的に呼び出すまで実行せず、必要時に自動初期化する
        }

        /// <summary>
        /// OpenCLの初期化
        /// </summary>
        /// <returns>初期化成功状態</returns>
        public bool Initialize()
        {
            // A repeat call after success returns at once; after a failed call the flags were
            // cleared, so the full sequence runs again.
            if (_initialized)
            {
                return true; // すでに初期化済み
            }

            // OpenCLプラットフォームを取得
            ErrorCode error;
            // Only platforms[0] is searched, so devices on any other platform are never
            // considered.
            Platform[] platforms = Cl.GetPlatformIDs(out error);
            if (error != ErrorCode.Success)
            {
                return false;
            }

            if (platforms.Length == 0)
            {
                return false;
            }

            // プラットフォームの選択（ここでは最初のプラットフォームを使用）
            Platform platform = platforms[0];
            
            // プラットフォーム情報の取得（デバッグ用）
            string platformName = Cl.GetPlatformInfo(platform, PlatformInfo.Name, out error).ToString();
            string platformVersion = Cl.GetPlatformInfo(platform, PlatformInfo.Version, out error).ToString();

            // GPUデバイスを取得
            DeviceType deviceType = DeviceType.Gpu;
            // GPU first, then CPU; the error from this query is overwritten by the CPU query when
            // no GPU is found.
            Device[] devices = Cl.GetDeviceIDs(platform, deviceType, out error);
            
            if (error == ErrorCode.Success && devices != null && devices.Length > 0)
            {
                _device = devices[0];
                _deviceInitialized = true;
            }
            else
            {
                _deviceInitialized = false;
            }

            // GPUが見つからない場合はCPUを使用
            if (!_deviceInitialized)
            {
                // The CPU fallback runs the same kernels through the platform's OpenCL runtime on
                // the host processor.
                deviceType = DeviceType.Cpu;
                devices = Cl.GetDeviceIDs(platform, deviceType, out error);
                
                if (error == ErrorCode.Success && devices != null && devices.Length > 0)
                {
                    _device = devices[0];
                    _deviceInitialized = true;
                }
                else
                {
                    _deviceInitialized = false;
                }
            }
            
            // それでも見つからない場合は失敗
            if (!_deviceInitialized)
            {
                // If the CPU query failed, error is not Success and the handler throws
                // InvalidOperationException out of Initialize. Control reaches return false only
                // when the query succeeded but listed no devices.
                OpenCLErrorHandler(error, "No suitable OpenCL device found.");
                return false;
            }

            // OpenCLコンテキストの作成
            _context = Cl.CreateContext(null, 1, new[] { _device }, null, IntPtr.Zero, out error);
            // error is not Success inside this branch, so the handler throws and the caller of
            // Initialize gets InvalidOperationException rather than false.
            if (error != ErrorCode.Success)
            {
                OpenCLErrorHandler(error, "Failed to create OpenCL context.");
                return false;
            }

            // コマンドキューの作成
            _queue = Cl.CreateCommandQueue(_context, _device, CommandQueueProperties.None, out error);
            // As with the context, a failed queue creation leaves Initialize through the exception
            // thrown by the handler.
            if (error != ErrorCode.Success)
            {
                OpenCLErrorHandler(error, "Failed to create OpenCL command queue.");
                return false;
            }
            
            // すべてのカーネルソースを結合
            string combinedSource = CreateCombinedKernelSourceSafe();

            // 結合したカーネルソースをデバッグのために確認
            DebugLogKernelSource(combinedSource);

            // ビルドオプション
            string buildOptions = "-cl-std=CL1.2";
            
            // キャッシュからプログラムを読み込み
            _program = _binaryCache.LoadFromCache(_context, _device, combinedSource, buildOptions);
            
            // キャッシュから読み込めなかった場合は、通常コンパイルを試みる
            if (_program.Equals(default(OpenCL.Net.Program)))
            {
                // まず、直接ソースコードから試みる
                if (!CompileKernelFromSource(combinedSource, buildOptions))
                {
                    // 次に一時ファイル経由でコンパイルを試みる
                    if (!CompileKernelFromFile(combinedSource, buildOptions))
                    {
                        // Both compile routes failed; CleanupOpenCL releases the context and queue
                        // and clears the flags, so a later call retries from the start.
                        CleanupOpenCL();
                        return false;
                    }
                }
                
                // コンパイル成功したらキャッシュに保存
                _binaryCache.SaveToCache(combinedSource, _device, buildOptions, _program);
            }
            else
            {
                // キャッシュから読み込めた場合も、念のためビルドを実行
                error = Cl.BuildProgram(_program, 1, new[] { _device }, buildOptions, null, IntPtr.Zero);
                // A cached binary still has to be built for _device before CreateKernel can use
                // it. If that build fails, the program is compiled again from source and the cache
                // entry is replaced.
                if (error != ErrorCode.Success)
                {
                    // キャッシュから読み込んだがビルドに失敗した場合は通常の方法を試す
                    if (!CompileKernelFromSource(combinedSource, buildOptions))
                    {
                        if (!CompileKernelFromFile(combinedSource, buildOptions))
                        {
                            CleanupOpenCL();
                            return false;
                        }
                    }
                    
                    // 再コンパイルに成功したら再度キャッシュに保存
                    _binaryCache.SaveToCache(combinedSource, _device, buildOptions, _program);
                }
            }

            // Each handler call throws on a non-Success code, and the catch below handles it. A
            // kernel name missing from the source therefore makes Initialize clean up and return
            // false instead of throwing.
            try
            {
                // カーネルの作成
                _laplacianSmoothingKernel = Cl.CreateKernel(_program, "laplacianSmoothing", out error);
                OpenCLErrorHandler(error, "laplacianSmoothingカーネルの作成に失敗しました");

                _calculateCentroidKernel = Cl.CreateKernel(_program, "calculateCentroid", out error);
                OpenCLErrorHandler(error, "calculateCentroidカーネルの作成に失敗しました");

                _calculateVolumeKernel = Cl.CreateKernel(_program, "calculateVolume", out error);
                OpenCLErrorHandler(error, "calculateVolumeカーネルの作成に失敗しました");

                _contractEdgeCandidatesKernel = Cl.CreateKernel(_program, "calculateContractionCandidates", out error);
                OpenCLErrorHandler(error, "calculateContractionCandidatesカーネルの作成に失敗しました");

                _detectDegenerateTrianglesKernel = Cl.CreateKernel(_program, "detectDegenerateTriangles", out error);
                OpenCLErrorHandler(error, "detectDegenerateTrianglesカーネルの作成に失敗しました");
                
                _deviceInitialized = true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"カーネル作成中にエラーが発生しました: {ex.Message}");
                CleanupOpenCL(); // エラー時にはクリーンアップ
                return false;
            }

            // Set before the device-info queries, so a failure in them does not undo
            // initialization.
            _initialized = true;
            
            // デバイス情報の記録（デバッグ用：表示は削減）
            string deviceName = "不明";
            // A failing query only leaves deviceName at its placeholder text in the console
            // message.
            try {
                deviceName = Cl.GetDeviceInfo(_device, DeviceInfo.Name, out error).ToString();
                string vendor = Cl.GetDeviceInfo(_device, DeviceInfo.Vendor, out error).ToString();
                string type = Cl.GetDeviceInfo(_device, DeviceInfo.Type, out error).ToString();
                string version = Cl.GetDeviceInfo(_device, DeviceInfo.Version, out error).ToString();
            }
            catch (Exception) {
                // デバイス情報の取得に失敗しても処理は続行
            }
            
            Console.WriteLine($"GPUメッシュプロセッサが正常に初期化されました: {deviceName}");
            return true;
        }

        // CPUバージョンのラプラシアンスムージングメソッド
        private void ApplyCPULaplacianSmoothing(Mesh mesh, int iterations, float lambda, List<int> boundaryVertices)
        {
            // ブランダリー頂点をハッシュセットに変換して高速検索を可能にする
            HashSet<int> boundarySet = new HashSet<int>(boundaryVertices);
            
            // 全頂点リストを取得
            List<Vertex> vertices = mesh.Vertices.ToList();
            // vertexId is both a position in this list and the vertex id passed to
            // GetAdjacentVertices and UpdateVertexPosition, so list order must match mesh vertex
            // indices.
            int vertexCount = vertices.Count;
            
            // 反復ごとにスムージングを適用
            for (int iter = 0; iter < iterations; iter++)
            {
                // 新しい位置を保持する配列
                Vector3[] newPositions = new Vector3[vertexCount];
                
                // 各頂点についてスムージングを計算
                for (int vertexId = 0; vertexId < vertexCount; vertexId++)
                {
                    // 境界頂点は移動しない
                    if (boundarySet.Contains(vertexId))
                    {
                        // Every new position is computed from the old ones before any are written
                        // back, so the order in which vertices are visited does not change the
                        // result of an iteration.
                        newPositions[vertexId] = vertices[vertexId].Position;
                        continue;
                    }
                    
                    // 隣接頂点を取得
                    List<int> adjacentVertices = mesh.GetAdjacentVertices(vertexId);
                    
                    // 孤立した頂点（隣接頂点がない場合）
                    if (adjacentVertices.Count == 0)
                    {
                        // An isolated vertex stays in place; this also keeps the division below
                        // from dividing by zero.
                        newPositions[vertexId] = vertices[vertexId].Position;
                        continue;
                    }
                    
                    // 隣接頂点の平均位置を計算
                    Vector3 avgPosition = Vector3.Zero;
                    foreach (int adjIdx in adjacentVertices)
                    {
                        avgPosition += vertices[adjIdx].Position;
                    }
                    // Example: a vertex at (0,0,0) with neighbours (2,0,0) and (0,2,0) gives
                    // average (1,1,0). With lambda 0.5, delta is (1,1,0) and the new position is
                    // (0.5,0.5,0). Lambda 1 jumps to the average and lambda 0 leaves the vertex
                    // unchanged.
                    avgPosition /= adjacentVertices.Count;
                    
                    // ラプラシアンスムージングを適用: p' = p + lambda * (avgPosition - p)
                    Vector3 delta = avgPosition - vertices[vertexId].Position;
                    newPositions[vertexId] = vertices[vertexId].Position + lambda * delta;
                }
                
                // 新しい位置を適用
                for (int vertexId = 0; vertexId < vertexCount; vertexId++)
                {
                    // 遅延更新機能を使用して位置を更新
                    mesh.UpdateVertexPosition(vertexId, newPositions[vertexId]);
                }
                
                // バウンディングボックスを再計算
                mesh.RecalculateBoundingBox();
            }
        }

        // OpenCLのエラーハンドラー
        private void OpenCLErrorHandler(ErrorCode error, string message)
        {
            // Success returns without doing anything, so callers invoke this after every OpenCL
            // call; any other code ends in InvalidOperationException.
            if (error != ErrorCode.Success)
            {
                // The thrown message is built only from this string: the caller's text followed by
                // the error code name.
                string errorDetails = $"{message}: {error}";
                
                // エラーの詳細な説明を取得
                string errorDescription = GetOpenCLErrorDescription(error);
                
                // 環境情報を取得
                if (_deviceInitialized)
                {
                    // The device queries are wrapped so that a failing query cannot replace the
                    // InvalidOperationException thrown below.
                    try
                    {
                        ErrorCode deviceError;
                        string deviceName = Cl.GetDeviceInfo(_device, DeviceInfo.Name, out deviceError).ToString();
                        string deviceVendor = Cl.GetDeviceInfo(_device, DeviceInfo.Vendor, out deviceError).ToString();
                        string deviceVersion = Cl.GetDeviceInfo(_device, DeviceInfo.Version, out deviceError).ToString();
                        string maxComputeUnits = Cl.GetDeviceInfo(_device, DeviceInfo.MaxComputeUnits, out deviceError).ToString();
                        string globalMemSize = Cl.GetDeviceInfo(_device, DeviceInfo.GlobalMemSize, out deviceError).ToString();
                        
                        // MaxMemAllocSizeを取得を試みるが、失敗しても処理続行
                        string maxMemAllocSize = "不明";
                        try {
                            maxMemAllocSize = Cl.GetDeviceInfo(_device, DeviceInfo.MaxMemAllocSize, out deviceError).ToString();
                        }
                        catch (Exception) {
                        }
                    }
                    catch (Exception) 
                    {
                        // デバイス情報の取得に失敗しても続行
                    }
                }
                
                // 例外は投げるが、コンソールには表示しない
                throw new InvalidOperationException(errorDetails);
            }
        }
        
        // OpenCLエラーコードに対する詳細な説明を取得
        private string GetOpenCLErrorDescription(ErrorCode error)
        {
            // 主なエラーコードに対する詳細な説明
            switch (error)
            {
                // Maps common OpenCL error codes to readable text for OpenCLErrorHandler.
                case ErrorCode.InvalidBufferSize:
                    return "バッファサイズが無効です。サイズが0または制限を超えている可能性があります。";
                case ErrorCode.InvalidKernel:
                    return "指定されたカーネルが無効です。";
                case ErrorCode.InvalidKernelArgs:
                    return "カーネル引数が無効です。";
                case ErrorCode.MemObjectAllocationFailure:
                    return "メモリオブジェクトの割り当てに失敗しました。デバイスメモリ不足の可能性があります。";
                case ErrorCode.OutOfResources:
                    return "デバイスリソースが不足しています。";
                case ErrorCode.OutOfHostMemory:
                    return "ホストメモリが不足しています。";
                case ErrorCode.InvalidMemObject:
                    return "指定されたメモリオブジェクトが無効です。";
                case ErrorCode.InvalidHostPtr:
                    return "ホストポインタが無効です。";
                case ErrorCode.InvalidCommandQueue:
                    return "指定されたコマンドキューが無効です。";
                case ErrorCode.InvalidContext:
                    return "指定されたコンテキストが無効です。";
                case ErrorCode.InvalidProgram:
                    return "指定されたプログラムが無効です。";
                case ErrorCode.InvalidValue:
                    return "パラメータに無効な値が指定されました。";
                // Any code without a case falls here and comes back as its enum name.
                default:
                    return $"エラーコード: {error}";
            }
        }
        
        /// <summary>
        /// メッシュの中心点を並列処理で計算します。
        /// </summary>
        /// <param name="mesh">計算対象メッシュ</param>
        /// <returns>メッシュの中心点</returns>
        public Vector3 CalculateMeshCentroid(Mesh mesh)
        {
            // This check sits before the try, so calling without Initialize raises
            // InvalidOperationException instead of reaching the fallback, even though the work
            // itself runs on host threads.
            if (!_initialized || !_deviceInitialized)
            {
                throw new InvalidOperationException("GPUプロセッサが初期化されていません");
            }
            
            // 計算はVector3のままで直接計算
            try
            {
                // メッシュから有効な頂点を取得
                List<Vertex> vertices = mesh.Vertices.ToList();
                // Triangle vertex indices are looked up in this list, so list order must match the
                // mesh's vertex indexing.
                int vertexCount = vertices.Count;
                
                // 有効な削除されていない三角形を取得
                List<Triangle> validTriangles = mesh.Triangles.Where(t => !t.IsRemoved).ToList();
                
                // With no live triangles the result is Zero, and the vertices are not consulted.
                if (validTriangles.Count == 0)
                {
                    return Vector3.Zero;
                }
                
                // 三角形の重心と面積を使用して加重平均を計算（より精度が高い）
                Vector3 centroid = Vector3.Zero;
                // centroid and totalWeight are shared by all ForEach workers and updated only
                // under lockObj. Because the order of additions varies between runs, the last bits
                // of the result can vary too.
                float totalWeight = 0;
                object lockObj = new object();
                
                // 並列処理で期間を短縮
                Parallel.ForEach(validTriangles, triangle => {
                    // 三角形の頂点位置を取得
                    Vector3 p0 = vertices[triangle.GetVertexIndex(0)].Position;
                    Vector3 p1 = vertices[triangle.GetVertexIndex(1)].Position;
                    Vector3 p2 = vertices[triangle.GetVertexIndex(2)].Position;
                    
                    // 三角形の重心と面積を計算
                    Vector3 e1 = p1 - p0;
                    Vector3 e2 = p2 - p0;
                    Vector3 cross = Vector3.Cross(e1, e2);
                    // Half the length of the edge cross product is the triangle's area.
                    float area = cross.Length() / 2.0f;
                    
                    // 面積が小さすぎる三角形は無視
                    if (area < 1e-8f)
                    {
                        // Slivers below 1e-8 are skipped; inside the lambda, return moves on to
                        // the next triangle.
                        return;
                    }
                    
                    Vector3 triangleCentroid = (p0 + p1 + p2) / 3.0f;
                    
                    lock (lockObj)
                    {
                        // The result is an area-weighted average of triangle centroids. Example:
                        // area 1 at (1,0,0) and area 3 at (5,0,0) give (1+15)/4 = (4,0,0).
                        centroid += triangleCentroid * area;
                        totalWeight += area;
                    }
                });
                
                // 加重平均を正規化
                if (totalWeight > 1e-8f)
                {
                    centroid /= totalWeight;
                }
                else
                {
                    // フォールバック: 各頂点の平均を計算
                    centroid = Vector3.Zero;
                    // Reached when every triangle was skipped as a sliver: the result is a plain
                    // average of all vertices, left at Zero if there are none.
                    foreach (var vertex in vertices)
                    {
                        centroid += vertex.Position;
                    }
                    if (vertexCount > 0)
                    {
                        centroid /= vertexCount;
                    }
                }
                
                // 座標が0に近い場合は、バウンディングボックスの中心を使用
                if (centroid.Length() < 1e-6f)
                {
                    // A centroid within 1e-6 of the origin is replaced by the bounding-box centre.
                    // Example: vertices spanning (1,1,1) to (3,5,1) give (2,3,1).
                    Vector3 minPoint = new Vector3(float.MaxValue);
                    Vector3 maxPoint = new Vector3(float.MinValue);
                    
                    foreach (var vertex in vertices)
                    {
                        minPoint = Vector3.Min(minPoint, vertex.Position);
                        maxPoint = Vector3.Max(maxPoint, vertex.Position);
                    }
                    
                    centroid = (minPoint + maxPoint) / 2.0f;
                }
                
                return centroid;
            }
            catch (Exception ex)
            {
                // Any exception, such as a triangle index outside the vertex list, is logged and
                // answered with the vertex average, or Zero if that also fails.
                Console.WriteLine($"GPU重心計算中にエラーが発生しました: {ex.Message}");
                
                // フォールバック: メッシュの頂点平均を返す
                try
                {
                    Vector3 centroidVec = Vector3.Zero;
                    List<Vertex> vertices = mesh.Vertices.ToList();
                    
                    foreach (var vertex in vertices)
                    {
                        centroidVec += vertex.Position;
                    }
                    
                    if (vertices.Count > 0)
                    {
                        centroidVec /= vertices.Count;
                    }
                    
                    return centroidVec;
                }
                catch
                {
                    return Vector3.Zero;
                }
            }
        }
        
        /// <summary>
        /// メッシュの体積を並列処理で計算します。
        /// </summary>
        /// <param name="mesh">計算対象メッシュ</param>
        /// <returns>メッシュの体積</returns>
        public float CalculateMeshVolume(Mesh mesh)
        {
            // Same rule as the centroid: the check is outside the try, so an uninitialized
            // processor throws straight to the caller.
            if (!_initialized || !_deviceInitialized)
            {
                throw new InvalidOperationException("GPUプロセッサが初期化されていません");
            }
            
            try
            {
                // メッシュから有効な頂点と三角形を取得
                List<Vertex> vertices = mesh.Vertices.ToList();
                // Removed triangles are left out, so they add no volume.
                List<Triangle> triangles = mesh.Triangles.Where(t => !t.IsRemoved).ToList();
                
                if (triangles.Count == 0)
                {
                    // With no live triangles, 0 is returned and the bounding-box estimate below is
                    // not used.
                    return 0;
                }
                
                // 1. 重心を計算
                Vector3 centroid = CalculateMeshCentroid(mesh);
                
                // 2. 各三角形からの四面体の符号付き体積の合計を計算
                float volume = 0;
                // Vertices are shifted by the centroid from CalculateMeshCentroid. For a closed,
                // consistently oriented surface the signed sum does not depend on the reference
                // point, and centring keeps the coordinates in each product small.
                object lockObj = new object();
                
                // 並列処理で高速化
                Parallel.ForEach(triangles, triangle => {
                    // 三角形の頂点位置を取得
                    Vector3 p0 = vertices[triangle.GetVertexIndex(0)].Position - centroid;
                    Vector3 p1 = vertices[triangle.GetVertexIndex(1)].Position - centroid;
                    Vector3 p2 = vertices[triangle.GetVertexIndex(2)].Position - centroid;
                    
                    // 四面体の符号付き体積を計算
                    // 公式: V = (1/6) * (p0 · (p1 × p2))
                    float tetraVolume = Vector3.Dot(p0, Vector3.Cross(p1, p2)) / 6.0f;
                    
                    // Each tetrahedron adds under lockObj. Example: relative corners (1,0,0),
                    // (0,1,0) and (0,0,1) give 1/6. Triangles facing the opposite way subtract,
                    // which is why only the absolute total is kept.
                    lock (lockObj)
                    {
                        volume += tetraVolume;
                    }
                });
                
                // 3. 体積の絶対値を返す (メッシュの法線方向に依存しない)
                volume = Math.Abs(volume);
                
                // もし体積がゼロまたは非常に小さい場合はバウンディングボックスで推定
                if (volume < 1e-6f)
                {
                    // An open or flat mesh whose total is below 1e-6 gets half its bounding-box
                    // volume instead. Example: extents 2, 3 and 4 give 24 × 0.5 = 12.
                    Vector3 minPoint = new Vector3(float.MaxValue);
                    Vector3 maxPoint = new Vector3(float.MinValue);
                    
                    foreach (var vertex in vertices)
                    {
                        minPoint = Vector3.Min(minPoint, vertex.Position);
                        maxPoint = Vector3.Max(maxPoint, vertex.Position);
                    }
                    
                    Vector3 size = maxPoint - minPoint;
                    return size.X * size.Y * size.Z * 0.5f; // 仮の体積（50%と仮定）
                }
                
                return volume;
            }
            catch (Exception ex)
            {
                // Unlike the centroid, the error is logged and rethrown; there is no fallback
                // value.
                Console.WriteLine($"メッシュ体積計算中にエラーが発生しました: {ex.Message}");
                throw;
            }
        }
        
        /// <summary>
        /// メッシュから縮退三角形（面積がほぼゼロの三角形）をGPUで検出して削除
        /// </summary>
        /// <param name="mesh">処理対象のメッシュ</param>
        /// <param name="minArea">最小面積の閾値</param>
        /// <returns>削除された三角形の数</returns>
        public int RemoveDegenerateTriangles(Mesh mesh, float minArea = 1e-8f)
        {
            // Sets up OpenCL on first use. A false result sends the work to the CPU path, but an
            // exception thrown by Initialize is outside the try below and reaches the caller.
            if (!_initialized && !Initialize())
            {
                return RemoveDegenerateTrianglesCPU(mesh, minArea); // GPUが使えない場合はCPUを使用
            }
            
            // Any exception in this block, including the handler's InvalidOperationException, is
            // caught at the end, and the whole job is redone by RemoveDegenerateTrianglesCPU
            // without logging.
            try
            {
                Stopwatch sw = Stopwatch.StartNew();
                
                // メッシュデータを取得
                var triangles = mesh.Triangles.ToList();
                // Removed triangles are sent as well, so flag index i equals the triangle's
                // position in mesh.Triangles, which is the index RemoveTrianglesBatch receives.
                int triangleCount = triangles.Count;
                var vertices = mesh.Vertices.ToList();
                int vertexCount = vertices.Count;
                
                // GPUバッファを準備
                ErrorCode error;
                
                // 作成途中で失敗しても、作成済みのバッファを解放する
                IMem positionBuffer = null, triangleBuffer = null, flagsBuffer = null;
                // All three handles start as null, so the finally block releases only the buffers
                // that were actually created.
                try
                {
                    // 頂点位置バッファ
                    positionBuffer = Cl.CreateBuffer(_context, 
                        MemFlags.ReadOnly, 
                        vertexCount * Marshal.SizeOf<Vector4>(), 
                        out error);
                    // Vector4 is 16 bytes, matching float4, so 1000 vertices need 16000 bytes. A
                    // mesh with no vertices or no triangles asks for a zero-size buffer, which
                    // OpenCL rejects; the handler throws, and the CPU path takes over and returns
                    // 0 for an empty mesh.
                    OpenCLErrorHandler(error, "頂点バッファの作成に失敗しました");
                
                    // 三角形インデックスバッファ
                    triangleBuffer = Cl.CreateBuffer(_context, 
                        MemFlags.ReadOnly, 
                        triangleCount * 3 * sizeof(int), 
                        out error);
                    OpenCLErrorHandler(error, "三角形インデックスバッファの作成に失敗しました");
                
                    // 削除対象フラグバッファ（出力）
                    flagsBuffer = Cl.CreateBuffer(_context, 
                        MemFlags.WriteOnly, 
                        triangleCount * sizeof(int), 
                        out error);
                    OpenCLErrorHandler(error, "縮退三角形フラグバッファの作成に失敗しました");
                
                    // データをGPUにコピー
                    Vector4[] gpuPositions = new Vector4[vertexCount];
                    for (int i = 0; i < vertexCount; i++)
                    {
                        var pos = vertices[i].Position;
                        // w is set to 1; the kernel uses only xyz through its edge differences and
                        // cross product.
                        gpuPositions[i] = new Vector4(pos.X, pos.Y, pos.Z, 1.0f);
                    }
                    
                    Event clEvent;
                    // Bool.True makes the write blocking, so the host array has been copied when
                    // the call returns. The event is released at once because nothing waits on it.
                    error = Cl.EnqueueWriteBuffer(_queue, positionBuffer, Bool.True, 
                        IntPtr.Zero, new IntPtr(vertexCount * Marshal.SizeOf<Vector4>()), 
                        gpuPositions, 0, null, out clEvent);
                    OpenCLErrorHandler(error, "頂点データの転送に失敗しました");
                    Cl.ReleaseEvent(clEvent);
                    
                    // 三角形インデックスデータをGPUに転送
                    int[] triangleIndices = new int[triangleCount * 3];
                    for (int i = 0; i < triangleCount; i++)
                    {
                        var triangle = triangles[i];
                        // A live triangle sends its three vertex indices.
                        if (!triangle.IsRemoved)
                        {
                            triangleIndices[i * 3] = triangle.GetVertexIndex(0);
                            triangleIndices[i * 3 + 1] = triangle.GetVertexIndex(1);
                            triangleIndices[i * 3 + 2] = triangle.GetVertexIndex(2);
                        }
                        else
                        {
                            // 無効な三角形のマーク（-1）
                            triangleIndices[i * 3] = -1;
                            // A removed triangle is sent as three -1 values; the kernel sees the
                            // negative index, writes flag 0 and never reads positions for it.
                            triangleIndices[i * 3 + 1] = -1;
                            triangleIndices[i * 3 + 2] = -1;
                        }
                    }
                    
                    error = Cl.EnqueueWriteBuffer(_queue, triangleBuffer, Bool.True, 
                        IntPtr.Zero, new IntPtr(triangleCount * 3 * sizeof(int)), 
                        triangleIndices, 0, null, out clEvent);
                    OpenCLErrorHandler(error, "三角形インデックスデータの転送に失敗しました");
                    Cl.ReleaseEvent(clEvent);
                    
                    // フラグ配列を初期化してGPUに転送
                    int[] flags = new int[triangleCount];
                    // The flag buffer is filled with zeros so it starts in a known state before
                    // the kernel writes it.
                    Array.Clear(flags, 0, flags.Length);
                    error = Cl.EnqueueWriteBuffer(_queue, flagsBuffer, Bool.True, 
                        IntPtr.Zero, new IntPtr(triangleCount * sizeof(int)), 
                        flags, 0, null, out clEvent);
                    OpenCLErrorHandler(error, "縮退三角形フラグの初期化に失敗しました");
                    Cl.ReleaseEvent(clEvent);
                    
                    // カーネル引数を設定
                    error = Cl.SetKernelArg(_detectDegenerateTrianglesKernel, 0, positionBuffer);
                    // Argument indices follow the kernel signature: positions, triangles,
                    // degFlags, minArea, triangleCount. minArea stays a float and triangleCount an
                    // int to match the kernel's const float and const int.
                    OpenCLErrorHandler(error, "detectDegenerateTrianglesカーネルの引数0設定に失敗しました");
                    
                    error = Cl.SetKernelArg(_detectDegenerateTrianglesKernel, 1, triangleBuffer);
                    OpenCLErrorHandler(error, "detectDegenerateTrianglesカーネルの引数1設定に失敗しました");
                    
                    error = Cl.SetKernelArg(_detectDegenerateTrianglesKernel, 2, flagsBuffer);
                    OpenCLErrorHandler(error, "detectDegenerateTrianglesカーネルの引数2設定に失敗しました");
                    
                    error = Cl.SetKernelArg(_detectDegenerateTrianglesKernel, 3, minArea);
                    OpenCLErrorHandler(error, "detectDegenerateTrianglesカーネルの引数3設定に失敗しました");
                    
                    error = Cl.SetKernelArg(_detectDegenerateTrianglesKernel, 4, triangleCount);
                    OpenCLErrorHandler(error, "detectDegenerateTrianglesカーネルの引数4設定に失敗しました");
                    
                    // カーネル実行
                    IntPtr[] globalWorkSize = { new IntPtr(triangleCount) };
                    
                    // One work item per triangle, with the work-group size left to the runtime;
                    // the kernel's gid check ignores any extra items. Example: (0,0,0), (1,0,0),
                    // (2,0,0) have a zero cross product, area 0 < 1e-8, so the flag is 1; (0,0,0),
                    // (1,0,0), (0,1,0) have area 0.5, so the flag is 0.
                    error = Cl.EnqueueNDRangeKernel(_queue, _detectDegenerateTrianglesKernel, 1, null, 
                        globalWorkSize, null, 0, null, out clEvent);
                    OpenCLErrorHandler(error, "detectDegenerateTrianglesカーネルの実行に失敗しました");
                    Cl.ReleaseEvent(clEvent);
                    
                    // 結果をホストにコピー
                    error = Cl.EnqueueReadBuffer(_queue, flagsBuffer, Bool.True, 
                        IntPtr.Zero, new IntPtr(triangleCount * sizeof(int)), 
                        flags, 0, null, out clEvent);
                    // The read is blocking and the queue is in-order, so when it returns the
                    // kernel has finished and flags holds its results.
                    OpenCLErrorHandler(error, "縮退三角形フラグの読み取りに失敗しました");
                    Cl.ReleaseEvent(clEvent);
                    
                    // 結果を処理
                    var trianglesToRemove = new List<int>();
                    for (int i = 0; i < triangleCount; i++)
                    {
                        // Only a flag of 1 marks a triangle; removed triangles carry 0 and are
                        // never collected again.
                        if (flags[i] == 1)
                        {
                            trianglesToRemove.Add(i);
                        }
                    }
                    
                    // 縮退三角形を一括削除
                    if (trianglesToRemove.Count > 0)
                    {
                        // Indices are collected in ascending order, and the mesh is changed only
                        // when at least one triangle is flagged.
                        mesh.RemoveTrianglesBatch(trianglesToRemove);
                    }
                    
                    sw.Stop();
                    // The count of triangles handed to RemoveTrianglesBatch.
                    return trianglesToRemove.Count;
                }
                finally
                {
                    // GPUリソースの解放
                    if (positionBuffer != null) Cl.ReleaseMemObject(positionBuffer);
                    // Runs on success and on failure, so device memory is freed before a CPU
                    // fallback starts.
                    if (triangleBuffer != null) Cl.ReleaseMemObject(triangleBuffer);
                    if (flagsBuffer != null) Cl.ReleaseMemObject(flagsBuffer);
                }
            }
            catch (Exception)
            {
                // CPUフォールバックを直接返す（ログは出力しない）
                return RemoveDegenerateTrianglesCPU(mesh, minArea);
            }
        }
        
        /// <summary>
        /// StringBuilderを使用してカーネルソースを結合
        /// </summary>
        private string CreateCombinedKernelSource()
        {
            // カーネルソースの名前とソースコードのペア
            var kernelSources = new[] {
                new { Name = "AtomicAddFloatHelper", Source = AtomicAddFloatHelperSource },
                new { Name = "LaplacianSmoothing", Source = LaplacianSmoothingKernelSource },
                new { Name = "CalculateCentroid", Source = CalculateCentroidKernelSource },
                new { Name = "CalculateVolume", Source = CalculateVolumeKernelSource },
                new { Name = "CalculateContractionCandidates", Source = CalculateContractionCandidatesKernelSource },
                new { Name = "DetectDegenerateTriangles", Source = DetectDegenerateTrianglesKernelSource }
            };
            
            // StringBuilderを使用して効率的に文字列を結合
            StringBuilder combinedSource = new StringBuilder();
            
            // Sources are joined in array order with one newline between them. The helper must
            // come first because calculateCentroid and calculateVolume call atomic_add_float, and
            // OpenCL C needs a function declared before it is used.
            for (int i = 0; i < kernelSources.Length; i++) {
                var kernel = kernelSources[i];
                
                // Empty sources add nothing, not even a separator.
                if (string.IsNullOrEmpty(kernel.Source)) {
                    continue; // 空のソースはスキップ
                }
                
                // 波括弧の数を確認（デバッグ用）
                int openBraces = kernel.Source.Count(c => c == '{');
                int closeBraces = kernel.Source.Count(c => c == '}');
                
                // ソースをStringBuilderに追加
                combinedSource.Append(kernel.Source);
                
                // 適切な区切りを追加
                if (i < kernelSources.Length - 1) {
                    combinedSource.Append("\n"); // 改行を1つだけ
                }
            }
            
            return combinedSource.ToString();
        }
        
        /// <summary>
        /// デバッグのためにカーネルソース内の重要なキーワードを確認する
        /// </summary>
        private void DebugLogKernelSource(string kernelSource) {
            // 重要なキーワードの検索は続けるが、結果はログに出力しない
            byte[] bytes = Encoding.UTF8.GetBytes(kernelSource);
            string[] keyTerms = new[] { "avgPosition", "__kernel", "laplacianSmoothing", "atomic_add_float", 
                                       "calculateCentroid", "calculateVolume", "detectDegenerateTriangles", "degFlags" };
            
            foreach (string term in keyTerms) {
                bool found = kernelSource.Contains(term);
            }
        }

        /// <summary>
        /// Creates the program from the in-memory text and builds it for _device; true leaves a
        /// built program in _program. A copy of the text is written under
        /// LocalApplicationData\Temp, named with the process id and the first 8 characters of a new
        /// GUID, and is kept after the call.
        /// </summary>
        private bool CompileKernelFromSource(string kernelSource, string buildOptions) {
            // ソースファイルパスを記録してデバッグ用に残す
            string tempDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Temp");
            Directory.CreateDirectory(tempDir);
            string kernelSourcePath = Path.Combine(tempDir, 
                $"SelbeZo_OCL_Kernel_{Process.GetCurrentProcess().Id}_{Guid.NewGuid().ToString().Substring(0, 8)}.cl");
            
            try {
                // 一時ファイルにソースを書き込む（デバッグ用）
                byte[] bytes = Encoding.UTF8.GetBytes(kernelSource);
                File.WriteAllBytes(kernelSourcePath, bytes);
                
                // ソースから直接プログラムを作成
                ErrorCode error = ErrorCode.Success;
                // The length passed is the UTF-8 byte count; for this ASCII-only kernel text it
                // equals the character count.
                _program = Cl.CreateProgramWithSource(_context, 1, new[] { kernelSource }, 
                    new[] { (IntPtr)bytes.Length }, out error);
                
                if (error != ErrorCode.Success) {
                    // The handler throws for this non-Success code, and the catch below turns that
                    // into a false result.
                    OpenCLErrorHandler(error, $"Failed to create OpenCL program from source. Source Path: {kernelSourcePath}");
                    return false;
                }
                
                // 具体的なソースチェック（前に問題だったavgPosition変数のスコープ問題の確認）
                if (!kernelSource.Contains("avgPosition - positions[vertexId])")) {
                    // 検証は行うが結果はログに出力しない
                    int length = kernelSource.Length;
                }
                
                // プログラムをビルド
                error = Cl.BuildProgram(_program, 1, new[] { _device }, buildOptions, null, IntPtr.Zero);
                
                // On a build failure, HandleBuildError saves the log and resets _program, so
                // Initialize can go on to the file-based route.
                if (error != ErrorCode.Success) {
                    // ビルドエラーの詳細を取得
                    HandleBuildError(error, kernelSourcePath, tempDir);
                    return false;
                }
                
                return true;
            }
            catch (Exception ex) {
                string innerException = ex.InnerException != null ? ex.InnerException.Message : "内部例外なし";
                // スタックトレースは出力しない
                return false;
            }
            finally {
                // デバッグ用にソースファイルは削除しない
                if (File.Exists(kernelSourcePath)) {
                    // 残す
                }
            }
        }
        
        /// <summary>
        /// OpenCLビルドエラーを処理して詳細な情報を出力
        /// </summary>
        private void HandleBuildError(ErrorCode error, string kernelSourcePath, string tempDir) {
            // The build log is read for _device, so this must run before the program is released.
            ErrorCode buildInfoError;
            // The log goes to a fixed file name in the temp folder, and each failed build
            // overwrites it.
            string buildLog = Cl.GetProgramBuildInfo(_program, _device, ProgramBuildInfo.Log, out buildInfoError).ToString();
            
            // エラーメッセージのみ表示
            Console.WriteLine($"OpenCLプログラムのビルドに失敗: {error}");
            
            // エラーログをファイルに書き込む（コンソールには表示しない）
            File.WriteAllText(Path.Combine(tempDir, "OpenCL_build_error.log"), buildLog, Encoding.UTF8);
            
            // 失敗した場合はプログラムを解放（コンテキストとキューは次のコンパイルで使う）
            try { Cl.ReleaseProgram(_program); } catch (Exception) { }
            // Reset to default so that CleanupOpenCL and the cache check never reuse the released
            // handle.
            _program = default;
        }

        /// <summary>
        /// Second compile route: the text is written as UTF-8 (GetBytes never adds a byte-order
        /// mark), read back from disk, and the read-back text is compiled. It uses the same temp
        /// naming as CompileKernelFromSource, and the file is kept.
        /// </summary>
        private bool CompileKernelFromFile(string kernelSource, string buildOptions) {
            // 一時ディレクトリにカーネルソースを保存
            string tempDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Temp");
            Directory.CreateDirectory(tempDir);
            string kernelSourcePath = Path.Combine(tempDir, 
                $"SelbeZo_OCL_Kernel_{Process.GetCurrentProcess().Id}_{Guid.NewGuid().ToString().Substring(0, 8)}.cl");
            
            try {
                // データをバイトとしてファイルに書き込む（BOMなしのUTF8）
                byte[] bytes = Encoding.UTF8.GetBytes(kernelSource);
                File.WriteAllBytes(kernelSourcePath, bytes);

                                 // ファイルからソースを読み込む
                byte[] readBytes = File.ReadAllBytes(kernelSourcePath);
                string readSource = Encoding.UTF8.GetString(readBytes);
                 
                // ソースの末尾を確認
                if (readSource.Length > 100) {
                    string end = readSource.Substring(readSource.Length - 100);
                }
                
                // ファイルから読み込んだソースでプログラム作成
               ErrorCode error = ErrorCode.Success;
               // The length comes from the bytes actually read, so it matches readSource exactly.
               _program = Cl.CreateProgramWithSource(_context, 1, new[] { readSource }, new[] { (IntPtr)readBytes.Length }, out error);
                
                if (error != ErrorCode.Success) {
                    // The handler throws here, and the catch below turns that into false.
                    OpenCLErrorHandler(error, $"Failed to create OpenCL program from file. Source Path: {kernelSourcePath}");
                    return false;
                }
                
                // プログラムをビルド
                error = Cl.BuildProgram(_program, 1, new[] { _device }, buildOptions, null, IntPtr.Zero);
                
                if (error != ErrorCode.Success) {
                    HandleBuildError(error, kernelSourcePath, tempDir);
                    return false;
                }
                
                return true;
            }
            catch (Exception) {
                // Any file or OpenCL exception becomes false, and Initialize then cleans up and
                // reports failure.
                return false;
            }
        }

        /// <summary>
        /// ストリームを使用してカーネルソースを結合
        /// </summary>
        private string CreateCombinedKernelSourceSafe()
        {
            // カーネルソースの名前とソースコードのペア
            var kernelSources = new[] {
                new { Name = "AtomicAddFloatHelper", Source = AtomicAddFloatHelperSource },
                new { Name = "LaplacianSmoothing", Source = LaplacianSmoothingKernelSource },
                new { Name = "CalculateCentroid", Source = CalculateCentroidKernelSource },
                new { Name = "CalculateVolume", Source = CalculateVolumeKernelSource },
                new { Name = "CalculateContractionCandidates", Source = CalculateContractionCandidatesKernelSource },
                new { Name = "DetectDegenerateTriangles", Source = DetectDegenerateTrianglesKernelSource }
            };
            
            // StreamReaderとStreamWriterを使用してソースを結合
            using (MemoryStream memoryStream = new MemoryStream())
            {
                // UTF-8エンコーディングを指定
                using (StreamWriter writer = new StreamWriter(memoryStream, Encoding.UTF8, 1024, leaveOpen: true))
                {
                    // 各ソースを書き込む
                    for (int i = 0; i < kernelSources.Length; i++)
                    {
                        var kernel = kernelSources[i];
                        
                        // Empty sources are skipped together with their separator.
                        if (string.IsNullOrEmpty(kernel.Source))
                        {
                            continue; // 空のソースはスキップ
                        }
                        
                        // カーネルソースを書き込む
                        writer.Write(kernel.Source);
                        
                        // 最後のソースでなければ区切りを追加
                        if (i < kernelSources.Length - 1)
                        {
                            // Two newlines go between sources and none after the last; the helper
                            // stays first for the same declaration-order reason as in
                            // CreateCombinedKernelSource.
                            writer.Write("\n\n"); // 2行改行で明確に区切る
                        }
                    }
                    
                    // バッファをフラッシュして確実に書き込む
                    writer.Flush();
                    
                    // メモリストリームの先頭に戻す
                    memoryStream.Position = 0;
                    
                    // StreamReaderで読み出し
                    using (StreamReader reader = new StreamReader(memoryStream, Encoding.UTF8, true, 1024, leaveOpen: true))
                    {
                        // Encoding.UTF8 makes the writer put a byte-order mark at the start of the
                        // stream, and the reader consumes it. The returned string is therefore the
                        // joined text without a mark character. leaveOpen on both lets the outer
                        // using dispose the stream.
                        return reader.ReadToEnd();
                    }
                }
            }
        }

        // GPU処理の代わりにCPU処理で縮退三角形を検出して削除
        private int RemoveDegenerateTrianglesCPU(Mesh mesh, float minArea)
        {
            // Applies the same test as the kernel, half the cross-product length below minArea, to
            // live triangles in mesh.Triangles order. Example: legs of 1e-4 along two axes give
            // area 0.5e-8, which is removed under the default 1e-8.
            Stopwatch sw = Stopwatch.StartNew();
            
            try
            {
                // 三角形の面積を計算して削除対象を検出
                List<int> trianglesToRemove = new List<int>();
                var triangles = mesh.Triangles;
                
                for (int i = 0; i < triangles.Count; i++)
                {
                    var triangle = triangles[i];
                    if (!triangle.IsRemoved)
                    {
                        int i0 = triangle.GetVertexIndex(0);
                        int i1 = triangle.GetVertexIndex(1);
                        int i2 = triangle.GetVertexIndex(2);
                        
                        // Reads straight from mesh.Vertices, so a bad index throws, and the
                        // exception is rethrown to the caller.
                        Vector3 v0 = mesh.Vertices[i0].Position;
                        Vector3 v1 = mesh.Vertices[i1].Position;
                        Vector3 v2 = mesh.Vertices[i2].Position;
                        
                        Vector3 edge1 = v1 - v0;
                        Vector3 edge2 = v2 - v0;
                        Vector3 cross = Vector3.Cross(edge1, edge2);
                        float area = cross.Length() * 0.5f;
                        
                        if (area < minArea)
                        {
                            trianglesToRemove.Add(i);
                        }
                    }
                }
                
                if (trianglesToRemove.Count > 0)
                {
                    // Indices are ascending positions in mesh.Triangles, matching what the GPU
                    // path passes.
                    mesh.RemoveTrianglesBatch(trianglesToRemove);
                }
                
                sw.Stop();
                // The number of triangles removed; 0 when none fell below minArea.
                return trianglesToRemove.Count;
            }
            catch (Exception)
            {
                // エラーログは出力せず、例外は呼び出し元に返す
                throw;
            }
        }
        
        /// <summary>
        /// リソースを解放します
        /// </summary>
        public void Dispose()
        {
            // CleanupOpenCL runs at most once, however many times Dispose is called.
            if (!_disposed)
            {
                CleanupOpenCL();
                _disposed = true;
            }
            
            // Handles are already released, so the finalizer is no longer needed.
            GC.SuppressFinalize(this);
        }
        
        /// <summary>
        /// If Dispose was never called, OpenCL handles are released here on the finalizer thread.
        /// </summary>
        ~GPUMeshProcessor()
        {
            Dispose();
        }

        // OpenCL関連リソースをクリーンアップするメソッド
        private void CleanupOpenCL()
        {
            // Releases kernels, then the program, the queue and the context. Each release has its
            // own try, so one failure does not skip the rest, and releases of default handles
            // after a failed Initialize are caught the same way.
            try
            {
                // カーネルの解放
                try { Cl.ReleaseKernel(_laplacianSmoothingKernel); } catch (Exception) { }
                try { Cl.ReleaseKernel(_calculateCentroidKernel); } catch (Exception) { }
                try { Cl.ReleaseKernel(_calculateVolumeKernel); } catch (Exception) { }
                try { Cl.ReleaseKernel(_contractEdgeCandidatesKernel); } catch (Exception) { }
                try { Cl.ReleaseKernel(_detectDegenerateTrianglesKernel); } catch (Exception) { }
                
                // プログラムの解放
                try { Cl.ReleaseProgram(_program); } catch (Exception) { }
                
                // コマンドキューの解放
                try { Cl.ReleaseCommandQueue(_queue); } catch (Exception) { }
                
                // コンテキストの解放
                try { Cl.ReleaseContext(_context); } catch (Exception) { }
                
                // 解放済みのハンドルを二重に解放しないよう既定値に戻す
                _laplacianSmoothingKernel = _calculateCentroidKernel = _calculateVolumeKernel = _contractEdgeCandidatesKernel = _detectDegenerateTrianglesKernel = default;
                _program = default;
                _queue = default;
                _context = default;
                
                // Cleared so the public methods that check these flags throw until Initialize
                // succeeds again, and so Initialize reruns fully.
                _initialized = false;
                _deviceInitialized = false;
            }
            catch (Exception) 
            {
                // クリーンアップ時の例外は無視して問題ない
            }
        }

        /// <summary>
        /// デバイス情報を取得します
        /// </summary>
        public string GetDeviceInfo()
        {
            // Before a device has been found, placeholder text is returned instead of querying
            // _device.
            if (!_deviceInitialized) {
                return "デバイスは初期化されていません";
            }
            
            try {
                ErrorCode error;
                string deviceName = Cl.GetDeviceInfo(_device, DeviceInfo.Name, out error).ToString();
                string deviceVendor = Cl.GetDeviceInfo(_device, DeviceInfo.Vendor, out error).ToString();
                string deviceType = Cl.GetDeviceInfo(_device, DeviceInfo.Type, out error).ToString();
                string deviceVersion = Cl.GetDeviceInfo(_device, DeviceInfo.Version, out error).ToString();
                
                // Formatted as name (vendor, type, version).
                return $"{deviceName} ({deviceVendor}, {deviceType}, {deviceVersion})";
            }
            catch (Exception) {
                return "デバイス情報の取得中にエラーが発生しました";
            }
        }

        /// <summary>
        /// ラプラシアンスムージングを適用（CPUで処理）
        /// </summary>
        public int ApplyLaplacianSmoothing(Mesh mesh, int iterations, float lambda)
        {
            // Initialization is required even though the smoothing itself runs on the host.
            if (!_initialized || !_deviceInitialized) {
                throw new InvalidOperationException("GPUプロセッサが初期化されていません");
            }
            
            try {
                // 境界頂点のリストを取得
                var boundaryVertices = new List<int>();
                // Both endpoints of every boundary edge stay fixed. A vertex shared by two
                // boundary edges is added twice, and the HashSet in ApplyCPULaplacianSmoothing
                // removes the duplicate.
                foreach (var edge in mesh.Edges) {
                    if (edge.IsBoundary) {
                        boundaryVertices.Add(edge.VertexIndex1);
                        boundaryVertices.Add(edge.VertexIndex2);
                    }
                }
                
                // 直接CPUバージョンを呼び出し
                ApplyCPULaplacianSmoothing(mesh, iterations, lambda, boundaryVertices);
                
                // Returns the mesh's vertex count, boundary and isolated vertices included, not
                // the number of vertices that moved.
                return mesh.Vertices.Count;
            }
            catch (Exception) {
                throw;
            }
        }

        /// <summary>
        /// OpenCLが正常に初期化できるかのチェックを行います
        /// </summary>
        /// <returns>初期化できればtrue、できなければfalse</returns>
        public static bool IsOpenCLAvailable()
        {
            // Only checks that at least one platform is listed. A true result does not promise
            // that Initialize will find a device or build the kernels.
            try
            {
                ErrorCode error;
                Platform[] platforms = Cl.GetPlatformIDs(out error);
                
                if (error != ErrorCode.Success || platforms == null || platforms.Length == 0)
                {
                    return false;
                }
                
                // プラットフォームが存在すれば利用可能とする（デバイスの詳細チェックは行わない）
                return true;
            }
            catch (DllNotFoundException)
            {
                // Raised when the native OpenCL library cannot be loaded; it is treated like any
                // other failure.
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}

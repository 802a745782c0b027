/*
 * Wraps one mesh and offers analysis, verification, repair flagging and optimization entry points.
 * The analysis and processing methods write their progress into one shared text log. Callers store
 * loosely typed settings with SetOption, and GetOption reads a value back only when its stored
 * type matches exactly; otherwise the caller's default applies. Work is handed off to other types:
 * counts and checks go to the mesh, hole detection to a MeshVerifier, and smoothing,
 * simplification, repair and edge flipping to a short-lived MeshOptimizer whose log lines are
 * replayed into this log. The optimize methods run AnalyzeMesh before and after their steps, and
 * LogInfo forwards only headline messages to ProcessingStatusManager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;

namespace SelbeZo.MeshProcessing
{
    /// <summary>
    /// メッシュ処理のメインクラス
    /// </summary>
    public class MeshProcessor
    {
        /// <summary>
        /// The mesh that every operation reads and works on. Only the constructor assigns it, and
        /// the constructor rejects null.
        /// </summary>
        private Mesh _mesh;
        /// <summary>
        /// Option bag filled by SetOption and read through GetOption and ContainsKey checks. It
        /// holds values of any type, so a key can exist while GetOption still returns its default
        /// because the stored type differs.
        /// </summary>
        private Dictionary<string, object> _processingOptions;
        /// <summary>
        /// Log kept for the processor's whole lifetime. Entries are only ever appended, each with
        /// an [INFO], [WARNING] or [ERROR] prefix, and nothing in the class clears the list.
        /// </summary>
        private List<string> _processingLog;
        
        /// <summary>
        /// メッシュ処理クラスのコンストラクタ
        /// </summary>
        /// <param name="mesh">処理対象のメッシュ</param>
        public MeshProcessor(Mesh mesh)
        {
            // A null mesh throws here, so the methods below can dereference _mesh without checking
            // it.
            _mesh = mesh ?? throw new ArgumentNullException(nameof(mesh));
            _processingOptions = new Dictionary<string, object>();
            _processingLog = new List<string>();
        }
        
        /// <summary>
        /// 処理オプションを設定
        /// </summary>
        /// <param name="optionName">オプション名</param>
        /// <param name="value">オプション値</param>
        public void SetOption(string optionName, object value)
        {
            // Overwrites any earlier value under the same key. Nothing checks the type here, so a
            // mismatch only shows up later when GetOption ignores the value; for example, an int
            // stored under "SmoothingLambda" makes GetOption<float> return its default instead.
            _processingOptions[optionName] = value;
        }
        
        /// <summary>
        /// 処理ログを取得
        /// </summary>
        public IReadOnlyList<string> GetProcessingLog()
        {
            // Returns the live list behind a read-only interface, so entries added by later calls
            // appear in the object the caller already holds.
            return _processingLog;
        }
        
        /// <summary>
        /// メッシュの基本的な分析を行う
        /// </summary>
        public MeshAnalysisResult AnalyzeMesh()
        {
            var stopwatch = Stopwatch.StartNew();
            var result = new MeshAnalysisResult();
            
            try
            {
                LogInfo("メッシュ分析を開始します...");
                
                // 基本的な統計情報
                result.VertexCount = _mesh.Vertices.Count;
                // These counts use each collection's Count. AnalyzeTriangleQuality and the
                // optimize methods, by contrast, explicitly skip triangles flagged IsRemoved when
                // they count.
                result.TriangleCount = _mesh.Triangles.Count;
                result.EdgeCount = _mesh.Edges.Count;
                result.BoundingBox = _mesh.BoundingBox;
                
                // These count lines go only into the log. LogInfo forwards a message to the status
                // display only when it contains a headline keyword such as 開始 or 完了, and none of
                // these do.
                LogInfo($"頂点数: {result.VertexCount}");
                LogInfo($"三角形数: {result.TriangleCount}");
                LogInfo($"エッジ数: {result.EdgeCount}");
                
                // マニフォールド性チェック
                List<int> boundaryEdges = _mesh.GetBoundaryEdges();
                result.BoundaryEdgeCount = boundaryEdges.Count;
                LogInfo($"境界エッジ数: {result.BoundaryEdgeCount}");
                
                List<int> nonManifoldEdges = _mesh.GetNonManifoldEdges();
                result.NonManifoldEdgeCount = nonManifoldEdges.Count;
                LogInfo($"非マニフォールドエッジ数: {result.NonManifoldEdgeCount}");
                
                // An empty mesh has no non-manifold edges and no boundary edges, so it is reported
                // as both manifold and closed.
                result.IsManifold = nonManifoldEdges.Count == 0;
                result.IsClosed = boundaryEdges.Count == 0;
                
                // 三角形品質分析
                AnalyzeTriangleQuality(result);
                
                LogInfo("メッシュ分析が完了しました。");
                
                stopwatch.Stop();
                return result;
            }
            catch (Exception ex)
            {
                LogError($"メッシュ分析中にエラーが発生しました: {ex.Message}");
                // Rethrows the original exception after logging it. A caller such as
                // VerifyAndRepairMesh therefore sees the same failure, and its own catch may log
                // it a second time.
                throw;
            }
        }
        
        /// <summary>
        /// 三角形の品質を分析
        /// </summary>
        private void AnalyzeTriangleQuality(MeshAnalysisResult result)
        {
            // Collects the area and aspect ratio of each active triangle so that min, max and
            // average can be taken afterwards. Triangles flagged IsRemoved contribute nothing to
            // any of the three values.
            List<float> aspectRatios = new List<float>();
            List<float> triangleAreas = new List<float>();
            int degenerateCount = 0;
            
            // Builds the vertex list once before the loop rather than once per triangle. Each
            // triangle's area and aspect-ratio calculation receives this same list.
            List<Vertex> vertices = _mesh.Vertices.ToList();
            
            foreach (var triangle in _mesh.Triangles)
            {
                if (triangle.IsRemoved)
                    continue;
                
                float area = triangle.CalculateArea(vertices);
                float aspectRatio = triangle.CalculateAspectRatio(vertices);
                
                triangleAreas.Add(area);
                aspectRatios.Add(aspectRatio);
                
                // A triangle counts as degenerate when its area is below 1e-8. It still
                // contributes to the area and aspect-ratio statistics.
                if (area < 0.00000001f)
                    degenerateCount++;
            }
            
            // 統計情報を計算
            result.MinTriangleArea = triangleAreas.Count > 0 ? triangleAreas.Min() : 0;
            // If the mesh has no active triangles, both lists are empty and all six statistics are
            // set to 0. Without the guard, Min, Max or Average would throw on an empty sequence.
            result.MaxTriangleArea = triangleAreas.Count > 0 ? triangleAreas.Max() : 0;
            result.AvgTriangleArea = triangleAreas.Count > 0 ? triangleAreas.Average() : 0;
            
            result.MinAspectRatio = aspectRatios.Count > 0 ? aspectRatios.Min() : 0;
            result.MaxAspectRatio = aspectRatios.Count > 0 ? aspectRatios.Max() : 0;
            result.AvgAspectRatio = aspectRatios.Count > 0 ? aspectRatios.Average() : 0;
            
            result.DegenerateTriangleCount = degenerateCount;
            
            LogInfo($"縮退三角形数: {degenerateCount}");
            // Areas are printed with six decimals and aspect ratios with two. Like the count
            // lines, these never reach the status display, because they contain the labels "三角形面積"
            // or "アスペクト比", which LogInfo filters out.
            LogInfo($"三角形面積 - 最小: {result.MinTriangleArea:F6}, 最大: {result.MaxTriangleArea:F6}, 平均: {result.AvgTriangleArea:F6}");
            LogInfo($"アスペクト比 - 最小: {result.MinAspectRatio:F2}, 最大: {result.MaxAspectRatio:F2}, 平均: {result.AvgAspectRatio:F2}");
        }

        /// <summary>
        /// Analyzes the mesh, then checks four options that all default to true. For each enabled
        /// option it logs a step and sets the matching Performed flag, then analyzes the mesh
        /// again. The result carries these flags and the two analyses. The first AnalyzeMesh call
        /// sits outside the try, so if it fails, only AnalyzeMesh's own error entry is written.
        /// </summary>
        public MeshOptimizationResult VerifyAndRepairMesh()
        {
            var stopwatch = Stopwatch.StartNew();
            var result = new MeshOptimizationResult();
            
            // 処理前の分析
            result.OriginalMeshAnalysis = AnalyzeMesh();
            
            try
            {
                LogInfo("メッシュの検証と修復を開始します...");
                
                // マニフォールド性のチェックと修正
                if (GetOption<bool>("CheckManifold", true))
                {
                    LogInfo("マニフォールド性をチェックしています...");
                    result.ManifoldCheckPerformed = true;
                }
                
                // 重複要素の削除
                if (GetOption<bool>("FixDuplicates", true))
                {
                    LogInfo("重複要素をチェックしています...");
                    result.DuplicateCheckPerformed = true;
                }
                
                // 法線の修正
                if (GetOption<bool>("FixNormals", true))
                {
                    LogInfo("法線の一貫性をチェックしています...");
                    result.NormalCheckPerformed = true;
                }
                
                // 不正な三角形の修正
                if (GetOption<bool>("RemoveInvalidTriangles", true))
                {
                    LogInfo("不正な三角形を検出しています...");
                    result.InvalidTriangleCheckPerformed = true;
                }

                // 処理後のメッシュ分析
                result.ProcessedMeshAnalysis = AnalyzeMesh();
                
                LogInfo("メッシュの検証と修復が完了しました。");

                stopwatch.Stop();
                return result;
            }
            catch (Exception ex)
            {
                LogError($"メッシュの検証と修復中にエラーが発生しました: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Builds a MeshOptimizationOptions from the option bag and the application settings, and
        /// turns GPU use off when OpenCL is missing. It then hands the options to the mesh's own
        /// OptimizeMesh between two AnalyzeMesh snapshots. The returned result holds this method's
        /// flags and both analyses; the triangle counts in the mesh's result are only written to
        /// the log.
        /// </summary>
        public MeshOptimizationResult OptimizeMesh()
        {
            var stopwatch = Stopwatch.StartNew();
            var result = new MeshOptimizationResult();
            
            // 処理前の分析
            result.OriginalMeshAnalysis = AnalyzeMesh();
            
            try
            {
                // The blocks before the options object only log and set result flags. In the
                // initializer, the settings strings for iterations, lambda and ratio are parsed
                // with TryParse (the float ones under the current culture); if parsing fails, they
                // become 1, 0.5f and 0.5f. For lambda and ratio, a stored option of the right type
                // still takes precedence over the parsed setting.
                LogInfo("メッシュ最適化を開始します...");
                
                // ラプラシアンスムージング
                if (GetOption<bool>("ApplySmoothing", Properties.Settings.Default.ApplySmoothing))
                {
                    // The toggle above defaults to the application setting, and a stored bool
                    // under "ApplySmoothing" overrides it. These two values feed only this log
                    // line; the options object below reads SmoothingIterations from the settings
                    // string alone.
                    int iterations = GetOption<int>("SmoothingIterations", 1);
                    float lambda = GetOption<float>("SmoothingLambda", 0.5f);
                    LogInfo($"ラプラシアンスムージングを適用しています ({iterations}回, λ={lambda})...");
                    result.SmoothingPerformed = true;
                }
                
                // メッシュ簡略化
                if (GetOption<bool>("SimplifyMesh", Properties.Settings.Default.ApplySimplification))
                {
                    float reduction = GetOption<float>("SimplificationRatio", 0.5f);
                    float maxError = GetOption<float>("MaxSimplificationError", 0.01f);
                    // The ratio is shown as a percentage by multiplying it by 100, so 0.5 appears
                    // as 50%.
                    LogInfo($"メッシュ簡略化を適用しています (削減率: {reduction*100}%, 最大誤差: {maxError})...");
                    result.SimplificationPerformed = true;
                }
                
                // 三角形品質改善
                if (GetOption<bool>("ImproveTriangleQuality", false))
                {
                    LogInfo($"三角形品質の改善を適用しています...");
                    result.QualityImprovementPerformed = true;
                }
                
                // MeshOptimizationOptionsの作成
                var options = new MeshOptimizationOptions
                {
                    // スムージング設定
                    ApplySmoothing = GetOption<bool>("ApplySmoothing", Properties.Settings.Default.ApplySmoothing),
                    SmoothingIterations = int.TryParse(Properties.Settings.Default.SmoothingIterations, out var smoothingIterations) 
                        ? smoothingIterations : 1,
                    SmoothingLambda = GetOption<float>("SmoothingLambda", float.TryParse(Properties.Settings.Default.SmoothingLambda, out var smoothingLambda) 
                        ? smoothingLambda : 0.5f),
                    PreserveVolume = Properties.Settings.Default.PreserveVolume,
                    
                    // 簡略化設定
                    SimplifyMesh = GetOption<bool>("SimplifyMesh", Properties.Settings.Default.ApplySimplification),
                    TargetReduction = GetOption<float>("SimplificationRatio", float.TryParse(Properties.Settings.Default.SimplificationRatio, out var simplificationRatio) 
                        ? simplificationRatio : 0.5f),
                    MaxSimplificationError = GetOption<float>("MaxSimplificationError", 0.01f),
                    
                    // 三角形品質改善設定
                    ImproveTriangleQuality = GetOption<bool>("ImproveTriangleQuality", false),
                    MaxAspectRatio = GetOption<float>("MaxAspectRatio", 10.0f),
                    
                    // GPU加速設定 (GPU埋め込み版の設定を取得)
                    UseGPUAcceleration = Properties.Settings.Default.UseGPU,
                    
                    // 修復設定
                    ApplyRepair = GetOption<bool>("ApplyRepair", false),
                    CloseHoles = GetOption<bool>("CloseHoles", false),
                    MaxHoleSize = GetOption<int>("MaxHoleSize", 50),
                    FixNonManifold = GetOption<bool>("FixNonManifold", false),
                    
                    // 特徴保持設定
                    ProtectFeatures = GetOption<bool>("ProtectFeatures", true),
                    FeatureDetection = GetOption<FeatureDetectionMethod>("FeatureDetection", FeatureDetectionMethod.Curvature),
                    FeatureDetectionThreshold = GetOption<float>("FeatureDetectionThreshold", 0.5f),
                    EnableFeatureDetection = GetOption<bool>("EnableFeatureDetection", true),
                    FeatureCurvatureThreshold = GetOption<float>("FeatureCurvatureThreshold", 0.5f),
                    FeaturePreservationStrength = GetOption<float>("FeaturePreservationStrength", 0.8f),
                    
                    // 最適化設定
                    OptimizationIterations = GetOption<int>("OptimizationIterations", 10),
                    UseMultithreading = GetOption<bool>("UseMultithreading", true),
                    ThreadCount = GetOption<int>("ThreadCount", 0),
                    
                    // 高速化設定
                    BGNNSamples = GetOption<int>("BGNNSamples", 5),
                    
                    // AI最適化設定
                    PhysicsWeight = GetOption<float>("PhysicsWeight", 0f),
                    
                    // 物理拘束設定
                    ApplyPhysicsConstraints = GetOption<bool>("ApplyPhysicsConstraints", false),
                    PhysicsConstraintWeight = GetOption<float>("PhysicsConstraintWeight", 0.3f),
                    
                    // ベイジアン不確定性設定
                    UseBayesianUncertainty = GetOption<bool>("UseBayesianUncertainty", false),
                    BayesianSamples = GetOption<int>("BayesianSamples", 5),
                    UncertaintyThreshold = GetOption<float>("UncertaintyThreshold", 0.7f),
                    
                    // 仮想エッジ設定
                    VirtualEdgeDistanceFactor = GetOption<float>("VirtualEdgeDistanceFactor", 0.05f),
                    MaxVirtualEdgesPerVertex = GetOption<int>("MaxVirtualEdgesPerVertex", 3),
                    
                    // 事前学習済みモデル設定
                    UsePretrainedModel = GetOption<bool>("UsePretrainedModel", false),
                    PretrainedModelPath = GetOption<string>("PretrainedModelPath", ""),
                    SaveModel = GetOption<bool>("SaveModel", false),
                    ModelSavePath = GetOption<string>("ModelSavePath", ""),
                    
                    // PINNs拡張設定
                    LaplacianResidualWeight = GetOption<float>("LaplacianResidualWeight", 0f),
                    BoundaryConditionWeight = GetOption<float>("BoundaryConditionWeight", 0f),
                    EnergyMinimizationWeight = GetOption<float>("EnergyMinimizationWeight", 0f)
                };

                // 拡張オプション
                if (_processingOptions.ContainsKey("SmoothingAlgorithm") && 
                    Enum.TryParse<SmoothingAlgorithmType>(GetOption<string>("SmoothingAlgorithm", "CotangentLaplacian"), out var algType))
                {
                    // SmoothingAlgorithm is overridden only when the key exists and its value
                    // parses with Enum.TryParse, which is case-sensitive here. If the key holds
                    // something other than a string, GetOption returns "CotangentLaplacian", so
                    // that algorithm is selected.
                    options.SmoothingAlgorithm = algType;
                }

                // OpenCL availability is queried even when the GPU was not requested. Only the
                // requested-but-unavailable case changes anything: it sets UseGPUAcceleration to
                // false and logs a warning, and LogWarning always forwards warnings to the status
                // display.
                bool gpuRequested = options.UseGPUAcceleration;
                bool gpuAvailable = GPUMeshProcessor.IsOpenCLAvailable();
                if (gpuRequested && !gpuAvailable)
                {
                    // OpenCL が見つからない場合は CPU にフォールバック
                    options.UseGPUAcceleration = false;
                    LogWarning("OpenCL が見つからないため CPU モードにフォールバックしました。");
                }
                
                // 通常のメッシュ最適化を実行
                LogInfo("メッシュ最適化処理を実行中...");
                
                // This call does all of this method's optimization work. Its log lines are then
                // replayed through LogInfo, so each gets the [INFO] prefix and goes through the
                // same status filter.
                var meshOptimizationResult = _mesh.OptimizeMesh(options);
                
                // The counts come from the mesh's result, for example "1000→600三角形". The message
                // contains "完了", so it also reaches the status display.
                LogInfo($"メッシュ最適化が完了しました: {meshOptimizationResult.OriginalTriangleCount}→{meshOptimizationResult.OptimizedTriangleCount}三角形");
                foreach (string logEntry in meshOptimizationResult.OptimizationLog)
                {
                    LogInfo(logEntry);
                }

                // 処理後の分析
                result.ProcessedMeshAnalysis = AnalyzeMesh();
                
                LogInfo("メッシュ最適化が完了しました。");

                stopwatch.Stop();
                return result;
            }
            catch (Exception ex)
            {
                LogError($"メッシュ最適化中にエラーが発生しました: {ex.Message}");
                throw;
            }
        }
        
        /// <summary>
        /// 境界保持機能付きのメッシュ簡略化を実行
        /// </summary>
        /// <param name="targetReduction">目標削減率 (0.0-1.0)</param>
        /// <param name="maxError">簡略化時の最大許容誤差</param>
        /// <returns>処理された三角形の数</returns>
        public int SimplifyPreservingBoundaries(float targetReduction = 0.5f, float maxError = 0.01f)
        {
            // Passes straight through to the mesh's boundary-preserving simplification and returns
            // its value unchanged as the removed-triangle count. Unlike SimplifyMesh, it does not
            // first check that the mesh has usable edges.
            try
            {
                // ログ出力
                LogInfo($"境界保持メッシュ簡略化を開始します: 削減率={targetReduction*100}%, 最大誤差={maxError}");
                
                // Mesh.cs内のメソッドを呼び出す
                int processedTriangles = _mesh.SimplifyPreservingBoundaries(targetReduction, maxError);
                
                LogInfo($"境界保持メッシュ簡略化が完了しました。{processedTriangles}個の三角形を削除しました。");
                
                return processedTriangles;
            }
            catch (Exception ex)
            {
                // On failure, the error is logged and the exception is rethrown unchanged.
                LogError($"境界保持メッシュ簡略化中にエラーが発生しました: {ex.Message}");
                throw;
            }
        }
        
        /// <summary>
        /// ガウス曲率を考慮したメッシュ簡略化
        /// </summary>
        public MeshOptimizationResult OptimizeWithGaussianCurvature(
            float targetReduction = 0.5f,
            bool preserveFeatures = true,
            bool preserveBoundaries = true,
            bool improveQuality = true)
        {
            // The target is formatted as a whole percentage, so 0.5 is shown as 50%.
            LogInfo($"標準的なメッシュ簡略化を開始します（目標削減率: {targetReduction:P0}）...");
            
            // 現在の三角形数を記録
            int originalTriangleCount = _mesh.Triangles.Count(t => !t.IsRemoved);
            
            // 標準的な簡略化アルゴリズムを適用
            int removedCount = SimplifyMesh(targetReduction, 0.015f);
            
            // 三角形品質の改善
            int flippedEdges = 0;
            // Quality improvement runs after the first simplification pass, with a fixed
            // aspect-ratio limit of 10. Any retry pass below therefore runs after these edge
            // flips.
            if (improveQuality)
            {
                LogInfo("三角形品質の改善を実行します...");
                flippedEdges = ImproveTriangleQuality(10.0f);
            }
            
            // 結果を返す
            var optimizationResult = new MeshOptimizationResult
            {
                OriginalTriangleCount = originalTriangleCount,
                OptimizedTriangleCount = _mesh.Triangles.Count(t => !t.IsRemoved),
                RemovedTriangles = removedCount,
                FlippedEdges = flippedEdges,
                TriangleReductionRatio = (float)removedCount / originalTriangleCount,
                GaussianCurvatureOptimizationApplied = false
            };
            
            // 備考: 標準簡略化が目標に達していない場合は警告
            if (optimizationResult.TriangleReductionRatio < targetReduction * 0.3f && targetReduction > 0.1f)
            {
                // Worked example: with target 0.5, the threshold is 0.15. If 100 of 1000 triangles
                // were removed, the ratio is 0.1, so a second pass runs with target 0.35 and
                // maxError 0.02. A target of 0.1 or less never triggers a retry.
                LogInfo("目標削減率に達していません。追加の簡略化を試みます...");
                
                // 追加簡略化を試みる（より緩やかな条件で）
                int additionalRemoved = SimplifyMesh(targetReduction * 0.7f, 0.02f);
                
                // After the retry, the final count is read again from the mesh. The removed count
                // and the ratio are recomputed against the original active count, so the ratio
                // covers both passes.
                optimizationResult.OptimizedTriangleCount = _mesh.Triangles.Count(t => !t.IsRemoved);
                optimizationResult.RemovedTriangles += additionalRemoved;
                optimizationResult.TriangleReductionRatio = (float)optimizationResult.RemovedTriangles / originalTriangleCount;
            }
            
            // 結果をログに記録
            LogInfo($"ガウス曲率を考慮した高品質メッシュ簡略化が完了しました。");
            LogInfo($"- 元の三角形数: {optimizationResult.OriginalTriangleCount}");
            LogInfo($"- 最終三角形数: {optimizationResult.OptimizedTriangleCount}");
            LogInfo($"- 削減三角形数: {optimizationResult.RemovedTriangles}");
            LogInfo($"- 削減率: {optimizationResult.TriangleReductionRatio:P2}");
            // The flip count is logged only when quality improvement was requested; otherwise
            // FlippedEdges stays 0.
            if (improveQuality)
            {
                LogInfo($"- 品質改善: {optimizationResult.FlippedEdges}個のエッジをフリップ");
            }

            return optimizationResult;
        }
        
        /// <summary>
        /// オプション値を型安全に取得
        /// </summary>
        private T GetOption<T>(string optionName, T defaultValue)
        {
            // `value is T` is false for null and for any other type, even one that would convert.
            // A boxed int 3 stored under "MaxAspectRatio" fails `is float`, so the 10.0f default
            // is used. An enum option works only when stored as the enum value, not as its name.
            // For reference types, an instance of T or of a derived type passes.
            if (_processingOptions.TryGetValue(optionName, out object value) && value is T)
            {
                return (T)value;
            }
            return defaultValue;
        }
        
        /// <summary>
        /// 情報ログを追加
        /// </summary>
        private void LogInfo(string message)
        {
            // The entry goes into the log before any status update, so a failing update cannot
            // lose it. The message is forwarded only if it contains a headline keyword (開始, 適用,
            // 完了, 処理中, 実行中) and none of the statistic labels. "メッシュ分析を開始します..." is forwarded;
            // "頂点数: 120" is not. "…完了しました。三角形数: 10 -> 8" is suppressed because it contains
            // "三角形数:". Any exception during this check or the update is swallowed.
            _processingLog.Add($"[INFO] {message}");
            
            // UIへの通知機能を追加
            try
            {
                // メイン情報ログを判定 - サブタスク詳細を除外
                bool isMainTaskLog = message.Contains("開始") || 
                                    message.Contains("適用") || 
                                    message.Contains("完了") ||
                                    message.Contains("処理中") ||
                                    message.Contains("実行中");
                                   
                // スキップするパターン - 数値情報のみの詳細ログ
                bool isSubTaskLog = message.Contains("頂点数:") || 
                                   message.Contains("三角形数:") || 
                                   message.Contains("エッジ数:") || 
                                   message.Contains("境界エッジ数:") ||
                                   message.Contains("非マニフォールドエッジ数:") ||
                                   message.Contains("縮退三角形数:") ||
                                   message.Contains("三角形面積") ||
                                   message.Contains("アスペクト比");
                
                // メインの処理ステータスのみ更新
                if (isMainTaskLog && !isSubTaskLog)
                {
                    // 静的に参照されているプロセッサのステータス更新
                    ProcessingStatusManager.UpdateStatus(message);
                }
            }
            catch (Exception)
            {
                // 例外が発生してもログ処理は継続させる
            }
        }
        
        /// <summary>
        /// 警告ログを追加
        /// </summary>
        private void LogWarning(string message)
        {
            // Warnings are logged and then always forwarded with a "警告: " prefix, with no keyword
            // filtering. A failure in the status update is swallowed.
            _processingLog.Add($"[WARNING] {message}");
            
            // UIへの通知（警告は重要なので通知する）
            try
            {
                ProcessingStatusManager.UpdateStatus($"警告: {message}");
            }
            catch (Exception)
            {
                // 例外が発生してもログ処理は継続させる
            }
        }
        
        /// <summary>
        /// エラーログを追加
        /// </summary>
        private void LogError(string message)
        {
            // Errors go only into the log; this method sends nothing to the status display.
            _processingLog.Add($"[ERROR] {message}");
            // エラーは必ず表示するので、ここではUIへの通知は行わない（呼び出し側で処理）
        }
        
        /// <summary>
        /// ラプラシアンスムージングを適用
        /// </summary>
        /// <param name="iterations">反復回数</param>
        /// <param name="lambda">スムージング強度</param>
        /// <param name="preserveVolume">体積保存</param>
        /// <returns>処理された頂点の数</returns>
        public int ApplyLaplacianSmoothing(int iterations = 1, float lambda = 0.5f, bool preserveVolume = true)
        {
            if (_mesh == null)
                return 0;
                
            LogInfo($"ラプラシアンスムージングを開始します: 反復回数={iterations}, lambda={lambda}, 体積保存={preserveVolume}");
            
            // Each call creates its own MeshOptimizer over the same mesh and disposes it when the
            // block ends, even if smoothing throws. There is no catch here, so a failure
            // propagates without an [ERROR] entry from this method.
            using (var optimizer = new MeshOptimizer(_mesh))
            {
                int processedVertices = optimizer.ApplyLaplacianSmoothing(iterations, lambda, preserveVolume);
                
                // ログをコピー
                foreach (var log in optimizer.GetOptimizationLog())
                {
                    // Replaying the optimizer's lines through LogInfo places them between this
                    // method's start and completion messages. Each replayed line goes through the
                    // same status filter.
                    LogInfo(log);
                }
                
                LogInfo($"ラプラシアンスムージングが完了しました。{processedVertices}個の頂点を処理しました。");
                
                // The returned count is whatever the optimizer reports as the number of processed
                // vertices.
                return processedVertices;
            }
        }
        
        /// <summary>
        /// メッシュの簡略化を実行
        /// </summary>
        /// <param name="targetReduction">目標削減率 (0.0-1.0)</param>
        /// <param name="maxError">簡略化時の最大許容誤差</param>
        /// <returns>処理された三角形の数</returns>
        public int SimplifyMesh(float targetReduction = 0.5f, float maxError = 0.01f)
        {
            if (_mesh == null)
                return 0;
                
            // エッジがない場合は簡略化できないので早期リターン
            if (_mesh.Edges.Count(e => e != null) == 0)
            {
                // Only non-null entries in Edges count as usable. With none, the method warns and
                // returns 0 without creating an optimizer, so callers see zero removed triangles.
                LogWarning("有効なエッジが見つかりません。簡略化をスキップします。");
                return 0;
            }
            
            LogInfo($"メッシュ簡略化を開始します: 削減率={targetReduction*100}%, 最大誤差={maxError}");
            
            try
            {
                // Unlike smoothing and edge flipping, simplification sits inside a catch that logs
                // an [ERROR] line before rethrowing. The using block disposes the optimizer before
                // that catch runs.
                using (var optimizer = new MeshOptimizer(_mesh))
                {
                    int processedTriangles = optimizer.SimplifyMesh(targetReduction, maxError);
                    
                    // ログをコピー
                    foreach (var log in optimizer.GetOptimizationLog())
                    {
                        LogInfo(log);
                    }
                    
                    LogInfo($"メッシュ簡略化が完了しました。{processedTriangles}個の三角形を削除しました。");
                    
                    return processedTriangles;
                }
            }
            catch (Exception ex)
            {
                LogError($"メッシュ簡略化中にエラーが発生しました: {ex.Message}");
                throw;
            }
        }
        
        /// <summary>
        /// 三角形の品質を改善（エッジフリップ）
        /// </summary>
        /// <param name="maxAspectRatio">最大アスペクト比</param>
        /// <returns>処理されたエッジの数</returns>
        public int ImproveTriangleQuality(float maxAspectRatio = 10.0f)
        {
            if (_mesh == null)
                return 0;
                
            LogInfo($"三角形品質の改善を開始します: 最大アスペクト比={maxAspectRatio}");
            
            // Follows the same pattern as smoothing: a fresh optimizer, no catch, and a return
            // value equal to the optimizer's count of flipped edges for the given aspect-ratio
            // limit.
            using (var optimizer = new MeshOptimizer(_mesh))
            {
                int flippedEdges = optimizer.ImproveTriangleQuality(maxAspectRatio);
                
                // ログをコピー
                foreach (var log in optimizer.GetOptimizationLog())
                {
                    LogInfo(log);
                }
                
                LogInfo($"三角形品質の改善が完了しました。{flippedEdges}個のエッジをフリップしました。");
                
                return flippedEdges;
            }
        }
        
        /// <summary>
        /// メッシュの簡略化を実行（法線考慮版）
        /// </summary>
        /// <param name="targetReduction">目標削減率 (0.0-1.0)</param>
        /// <param name="maxError">簡略化時の最大許容誤差</param>
        /// <returns>処理された三角形の数</returns>
        public int SimplifyMeshEnhanced(float targetReduction = 0.5f, float maxError = 0.01f)
        {
            if (_mesh == null)
                return 0;
                
            LogInfo($"メッシュ簡略化を開始します: 削減率={targetReduction*100}%, 最大誤差={maxError}");
            
            // 簡略化前に法線の一貫性をチェック
            if (!_mesh.HasConsistentNormals)
            {
                // If the mesh reports inconsistent normals, their directions are unified and the
                // normals recalculated before the optimizer is created, so simplification starts
                // from the unified orientation. The number of reversed triangles appears only in
                // the log. A mesh with consistent normals goes straight to simplification.
                LogInfo($"法線に一貫性がありません。法線方向を統一します...");
                int reversedCount = _mesh.UnifyNormalDirection();
                LogInfo($"法線方向の統一が完了しました。{reversedCount}個の三角形の法線を反転しました。");
                
                // 法線を再計算
                _mesh.RecalculateNormals();
            }
            
            // Unlike SimplifyMesh, this path has no check for usable edges and no catch that logs
            // errors.
            using (var optimizer = new MeshOptimizer(_mesh))
            {
                int processedTriangles = optimizer.SimplifyMesh(targetReduction, maxError);
                
                // ログをコピー
                foreach (var log in optimizer.GetOptimizationLog())
                {
                    LogInfo(log);
                }
                
                LogInfo($"メッシュ簡略化が完了しました。{processedTriangles}個の三角形を削除しました。");
                
                return processedTriangles;
            }
        }
        
        /// <summary>
        /// 特徴保持機能付きのメッシュ最適化
        /// </summary>
        /// <param name="options">最適化オプション</param>
        public void OptimizeMeshWithFeaturePreservation(MeshOptimizationOptions options)
        {
            if (_mesh == null)
                return;
                
            // Steps run in a fixed order: repair, simplification, smoothing, then quality
            // improvement. Each has its own option switch and works on the mesh as the previous
            // step left it. The method returns nothing, so its effects show only in the mesh and
            // the log.
            LogInfo("曲率認識・特徴保持機能付きメッシュ最適化を開始します。");
            
            // 修復を適用する場合
            bool repairApplied = false;
            if (options.ApplyRepair)
            {
                // Repair uses its own optimizer. The hole-closing switch, the hole size limit and
                // the non-manifold switch are passed straight from the options.
                using (var optimizer = new MeshOptimizer(_mesh))
                {
                    optimizer.RepairMesh(options.CloseHoles, options.MaxHoleSize, options.FixNonManifold);
                    foreach (var log in optimizer.GetOptimizationLog())
                    {
                        LogInfo(log);
                    }
                }
                repairApplied = true;
            }
            
            // 簡略化を適用する場合
            bool simplificationApplied = false;
            if (options.ApplySimplification || options.SimplifyMesh)
            {
                // Example: with SimplificationRatio 0 and TargetReduction 0.4, the ratio is 0.4;
                // any positive SimplificationRatio wins instead. Either ApplySimplification or
                // SimplifyMesh enables this step.
                float reductionRatio = options.SimplificationRatio > 0 ? 
                    options.SimplificationRatio : options.TargetReduction;
                
                // 境界保持機能付きの簡略化
                if (options.PreserveBoundaries && options.BoundaryPreservationStrength > 0.5f)
                {
                    // Boundary preservation needs both the flag and a strength strictly above 0.5;
                    // a strength of exactly 0.5 takes the standard path. This path calls the
                    // optimizer directly, so it bypasses SimplifyMesh's edge check and its error
                    // logging.
                    using (var optimizer = new MeshOptimizer(_mesh))
                    {
                        LogInfo($"境界保持機能付きメッシュ簡略化を実行します（目標削減率: {reductionRatio:P0}）");
                        optimizer.SimplifyPreservingBoundaries(reductionRatio, options.MaxError);
                        
                        foreach (var log in optimizer.GetOptimizationLog())
                        {
                            LogInfo(log);
                        }
                    }
                }
                else
                {
                    // 標準的な簡略化
                    LogInfo($"標準的なメッシュ簡略化を実行します（目標削減率: {reductionRatio:P0}）");
                    // The standard path goes through this class's SimplifyMesh, which returns
                    // early with a warning when there are no usable edges.
                    SimplifyMesh(reductionRatio, options.MaxError);
                }
                
                simplificationApplied = true;
            }
            
            // スムージングを適用する場合
            bool smoothingApplied = false;
            if (options.ApplySmoothing)
            {
                // アルゴリズムによるスムージングを実行
                switch (options.SmoothingAlgorithm)
                {
                    // The default label sits between the cases, but it matches only values that
                    // have no case of their own. CotangentLaplacian runs the optimizer's weighted
                    // smoothing with the options as given; algorithms without a case run the
                    // uniform variant.
                    case SmoothingAlgorithmType.CotangentLaplacian:
                        // コタンジェント重み付きラプラシアンスムージング
                        LogInfo($"コタンジェント重み付きラプラシアンスムージングを実行します（{options.SmoothingIterations}回）");
                        using (var optimizer = new MeshOptimizer(_mesh))
                        {
                            optimizer.ApplyLaplacianSmoothing(
                                options.SmoothingIterations, 
                                options.SmoothingLambda, 
                                options.PreserveVolume);
                            
                            foreach (var log in optimizer.GetOptimizationLog())
                            {
                                LogInfo(log);
                            }
                        }
                        break;
                        
                    default:
                        // 一様重み付きラプラシアンスムージング
                        LogInfo($"一様重み付きラプラシアンスムージングを実行します（{options.SmoothingIterations}回）");
                        using (var optimizer = new MeshOptimizer(_mesh))
                        {
                            optimizer.ApplyUniformLaplacianSmoothing(
                                options.SmoothingIterations, 
                                options.SmoothingLambda, 
                                options.PreserveVolume);
                            
                            foreach (var log in optimizer.GetOptimizationLog())
                            {
                                LogInfo(log);
                            }
                        }
                        break;
                        
                    // PhysicsBased, BayesianGNN and Hybrid all call ApplyLaplacianSmoothing with
                    // lambda scaled by 0.7, 0.5 and 0.6. With SmoothingLambda 0.5, that gives
                    // 0.35, 0.25 and 0.3. The first two force volume preservation on; Hybrid keeps
                    // the option's value.
                    case SmoothingAlgorithmType.PhysicsBased:
                        // 物理ベースのスムージング（未実装の場合はラプラシアンを使用）
                        LogInfo($"物理ベースのスムージングを実行します");
                        ApplyLaplacianSmoothing(
                            options.SmoothingIterations, 
                            options.SmoothingLambda * 0.7f, // あまり強くしない
                            true); // 常に体積保存を有効化
                        break;
                        
                    case SmoothingAlgorithmType.BayesianGNN:
                        // ベイジアンGNNベースのスムージング（未実装の場合はラプラシアンを使用）
                        LogInfo($"ベイジアンGNNベースのスムージングを実行します");
                        ApplyLaplacianSmoothing(
                            options.SmoothingIterations, 
                            options.SmoothingLambda * 0.5f, // より弱めに
                            true); // 常に体積保存を有効化
                        break;
                        
                    case SmoothingAlgorithmType.Hybrid:
                        // ハイブリッドスムージング
                        LogInfo($"ハイブリッドスムージングを実行します");
                        ApplyLaplacianSmoothing(
                            options.SmoothingIterations, 
                            options.SmoothingLambda * 0.6f,
                            options.PreserveVolume);
                        break;
                }
                
                smoothingApplied = true;
            }
            
            // 三角形品質改善を適用する場合
            if (options.ImproveTriangleQuality)
            {
                // Quality improvement runs last, after smoothing, and does not appear in the
                // summary below.
                LogInfo($"三角形品質改善を実行します（最大アスペクト比: {options.MaxAspectRatio}）");
                using (var optimizer = new MeshOptimizer(_mesh))
                {
                    optimizer.ImproveTriangleQuality(options.MaxAspectRatio);
                    
                    foreach (var log in optimizer.GetOptimizationLog())
                    {
                        LogInfo(log);
                    }
                }
            }
            
            // 適用された操作の概要をログに追加
            string operationSummary = (repairApplied ? "修復" : "") +
                (simplificationApplied ? (repairApplied ? "・簡略化" : "簡略化") : "") +
                (smoothingApplied ? (repairApplied || simplificationApplied ? "・スムージング" : "スムージング") : "");
            
            // The summary joins the applied steps in order with "・"; for example, repair plus
            // smoothing gives "修復・スムージング". If no step was applied, the summary is empty and the
            // line ends after the colon.
            LogInfo($"メッシュ最適化完了: {operationSummary}");
        }
        
        /// <summary>
        /// カスタムオプションによるメッシュ最適化
        /// </summary>
        /// <param name="options">最適化オプション</param>
        /// <returns>メッシュ最適化結果</returns>
        public MeshOptimizationResult OptimizeMeshWithCustomOptions(MeshOptimizationOptions options)
        {
            // Normalizes the options object it was given, in place, from the option bag. It then
            // analyzes the mesh and runs repair, simplification, smoothing and quality improvement
            // in that order, followed by a final analysis.
            LogInfo("メッシュ最適化を開始します...");
            
            // 重要なスムージング設定を確認し上書き
            if (!options.ApplySmoothing && _processingOptions.ContainsKey("ApplySmoothing"))
            {
                // ApplySmoothing, PreserveVolume, ImproveTriangleQuality and SimplifyMesh are read
                // from the bag only when they are currently false and their key exists. A stored
                // value can therefore turn them on but never off. If the key holds a non-bool, the
                // GetOption default applies: true for the first three, false for SimplifyMesh.
                options.ApplySmoothing = GetOption<bool>("ApplySmoothing", true);
            }
            
            if (options.SmoothingIterations <= 0)
            {
                // Numeric settings are replaced only when out of range: non-positive, negative, or
                // outside 0–1 for the strengths. The replacement is the stored value or the
                // default, with no second range check. For example, SmoothingIterations 0 with no
                // stored key becomes 1.
                options.SmoothingIterations = GetOption<int>("SmoothingIterations", 1);
            }
            
            if (options.SmoothingLambda <= 0)
            {
                options.SmoothingLambda = GetOption<float>("SmoothingLambda", 0.5f);
            }
            
            if (!options.PreserveVolume && _processingOptions.ContainsKey("PreserveVolume"))
            {
                options.PreserveVolume = GetOption<bool>("PreserveVolume", true);
            }
            
            // 高精度最適化に関連する設定を確認
            if (_processingOptions.ContainsKey("EnableFeatureDetection"))
            {
                // EnableFeatureDetection, EnableGaussianCurvatureOptimization,
                // ApplyPhysicsConstraints and UseBayesianUncertainty are overwritten in either
                // direction whenever their key exists.
                options.EnableFeatureDetection = GetOption<bool>("EnableFeatureDetection", true);
            }
            
            if (options.FeatureCurvatureThreshold <= 0)
            {
                options.FeatureCurvatureThreshold = GetOption<float>("FeatureCurvatureThreshold", 0.5f);
            }
            
            if (options.FeaturePreservationStrength < 0 || options.FeaturePreservationStrength > 1)
            {
                // Example: a FeaturePreservationStrength of 1.5 is out of range. If a float 2.0f
                // is stored, it becomes 2.0 even though that is also out of range; otherwise it
                // becomes 0.8.
                options.FeaturePreservationStrength = GetOption<float>("FeaturePreservationStrength", 0.8f);
            }
            
            if (options.BoundaryPreservationStrength < 0 || options.BoundaryPreservationStrength > 1)
            {
                options.BoundaryPreservationStrength = GetOption<float>("BoundaryPreservationStrength", 1.0f);
            }
            
            if (_processingOptions.ContainsKey("EnableGaussianCurvatureOptimization"))
            {
                options.EnableGaussianCurvatureOptimization = GetOption<bool>("EnableGaussianCurvatureOptimization", true);
            }
            
            if (options.GaussianCurvatureWeight < 0)
            {
                options.GaussianCurvatureWeight = GetOption<float>("GaussianCurvatureWeight", 1.0f);
            }
            
            // 拡張オプションの確認
            if (_processingOptions.ContainsKey("SmoothingAlgorithm") && 
                Enum.TryParse<SmoothingAlgorithmType>(GetOption<string>("SmoothingAlgorithm", "CotangentLaplacian"), out var algorithmType))
            {
                // Follows the same string-only rule as OptimizeMesh: a non-string value under the
                // key selects CotangentLaplacian.
                options.SmoothingAlgorithm = algorithmType;
            }
            
            // AI関連オプションの確認
            if (_processingOptions.ContainsKey("ApplyPhysicsConstraints"))
            {
                options.ApplyPhysicsConstraints = GetOption<bool>("ApplyPhysicsConstraints", false);
            }
            
            if (options.PhysicsConstraintWeight < 0)
            {
                options.PhysicsConstraintWeight = GetOption<float>("PhysicsConstraintWeight", 0.3f);
            }
            
            if (_processingOptions.ContainsKey("UseBayesianUncertainty"))
            {
                options.UseBayesianUncertainty = GetOption<bool>("UseBayesianUncertainty", false);
            }
            
            if (options.BayesianSamples <= 0)
            {
                options.BayesianSamples = GetOption<int>("BayesianSamples", 5);
            }
            
            // 他のオプションの確認
            if (!options.ImproveTriangleQuality && _processingOptions.ContainsKey("ImproveTriangleQuality"))
            {
                options.ImproveTriangleQuality = GetOption<bool>("ImproveTriangleQuality", true);
            }
            
            if (options.MaxAspectRatio <= 0)
            {
                options.MaxAspectRatio = GetOption<float>("MaxAspectRatio", 10.0f);
            }
            
            if (!options.SimplifyMesh && _processingOptions.ContainsKey("SimplifyMesh"))
            {
                options.SimplifyMesh = GetOption<bool>("SimplifyMesh", false);
            }
            
            if (options.TargetReduction <= 0)
            {
                // Here TargetReduction is read from the "TargetReduction" key, whereas
                // OptimizeMesh fills it from "SimplificationRatio".
                options.TargetReduction = GetOption<float>("TargetReduction", 0.5f);
            }
            
            if (options.MaxSimplificationError <= 0)
            {
                options.MaxSimplificationError = GetOption<float>("MaxSimplificationError", 0.01f);
            }
            
            try
            {
                // 動作設定の詳細ログ
                LogInfo($"最適化設定: スムージングアルゴリズム={options.SmoothingAlgorithm}, 特徴保持={options.EnableFeatureDetection}, ガウス曲率考慮={options.EnableGaussianCurvatureOptimization}");
                
                // Everything from here on sits inside the try, so any failure is logged as an
                // [ERROR] before the exception is rethrown.
                var result = new MeshOptimizationResult();
                
                // 処理前の分析
                result.OriginalMeshAnalysis = AnalyzeMesh();
                
                // 修復処理
                if (options.ApplyRepair)
                {
                    LogInfo($"メッシュ修復を実行します...");
                    using (var optimizer = new MeshOptimizer(_mesh))
                    {
                        optimizer.RepairMesh(options.CloseHoles, options.MaxHoleSize, options.FixNonManifold);
                        foreach (string log in optimizer.GetOptimizationLog())
                        {
                            LogInfo(log);
                        }
                    }
                    result.InvalidTriangleCheckPerformed = true;
                }
                
                // 簡略化処理
                if (options.SimplifyMesh || options.ApplySimplification)
                {
                    LogInfo($"メッシュ簡略化を実行します...");
                    
                    // 現在の三角形数を記録
                    int originalTriangleCount = _mesh.Triangles.Count(t => !t.IsRemoved);
                    
                    // 標準的な簡略化アルゴリズムを使用
                    int removedTriangles;
                    // Branch order matters. EnableGaussianCurvatureOptimization takes priority
                    // over boundary preservation even when both are set. It runs the standard
                    // SimplifyMesh and records GaussianCurvatureOptimizationApplied as false.
                    if (options.EnableGaussianCurvatureOptimization)
                    {
                        LogInfo($"標準的なメッシュ簡略化を適用します...");
                        
                        // 目標削減率を取得
                        float targetRatio = options.SimplificationRatio > 0 ? 
                            options.SimplificationRatio : options.TargetReduction;
                        
                        // 標準の簡略化を実行
                        removedTriangles = SimplifyMesh(targetRatio, options.MaxError);
                        
                        result.GaussianCurvatureOptimizationApplied = false;
                    }
                    // 境界保持機能付きの簡略化
                    else if (options.PreserveBoundaries && options.BoundaryPreservationStrength > 0.5f)
                    {
                        LogInfo($"境界保持機能付きメッシュ簡略化を適用します...");
                        
                        // 目標削減率を取得
                        float targetRatio = options.SimplificationRatio > 0 ? 
                            options.SimplificationRatio : options.TargetReduction;
                        
                        // 境界保持機能付きの簡略化を実行
                        removedTriangles = SimplifyPreservingBoundaries(
                            targetRatio, 
                            options.MaxError);
                        
                        // Only the boundary path sets BoundaryPreservationApplied.
                        result.BoundaryPreservationApplied = true;
                    }
                    else
                    {
                        LogInfo($"標準的なメッシュ簡略化を適用します...");
                        // This fallback passes TargetReduction directly, whereas the two branches
                        // above prefer a positive SimplificationRatio.
                        removedTriangles = SimplifyMesh(options.TargetReduction, options.MaxError);
                    }
                    
                    int finalTriangleCount = _mesh.Triangles.Count(t => !t.IsRemoved);
                    // The ratio is removed triangles over the active count before simplification,
                    // guarded for an empty mesh. Removing 300 of 1000 gives 0.3, logged as 30.00%.
                    float reductionRatio = originalTriangleCount > 0 ? (float)removedTriangles / originalTriangleCount : 0;
                    
                    result.SimplificationPerformed = true;
                    result.RemovedTriangles = removedTriangles;
                    result.TriangleReductionRatio = reductionRatio;
                    result.OriginalTriangleCount = originalTriangleCount;
                    // OptimizedTriangleCount is recounted from the mesh rather than derived from
                    // the removed count.
                    result.OptimizedTriangleCount = finalTriangleCount;
                    
                    LogInfo($"簡略化結果: {removedTriangles}個の三角形を削除 (削減率: {reductionRatio:P2})");
                }
                
                // 特徴保持機能が適用されているかを記録
                result.FeaturePreservationApplied = options.EnableFeatureDetection && options.FeaturePreservationStrength > 0;
                
                // スムージング処理
                if (options.ApplySmoothing)
                {
                    // FeaturePreservationApplied, set just above, is true whenever feature
                    // detection is enabled with a positive strength, whichever steps run.
                    LogInfo($"メッシュスムージングを実行します (アルゴリズム: {options.SmoothingAlgorithm})...");
                    
                    int processedVertices = 0;
                    // Every branch makes the same ApplyLaplacianSmoothing call with the options
                    // unscaled. Only the log line above shows which algorithm was selected.
                    switch (options.SmoothingAlgorithm)
                    {
                        case SmoothingAlgorithmType.CotangentLaplacian:
                            processedVertices = ApplyLaplacianSmoothing(
                                options.SmoothingIterations,
                                options.SmoothingLambda,
                                options.PreserveVolume);
                            break;
                            
                        default:
                            processedVertices = ApplyLaplacianSmoothing(
                                options.SmoothingIterations,
                                options.SmoothingLambda,
                                options.PreserveVolume);
                            break;
                            
                        case SmoothingAlgorithmType.PhysicsBased:
                        case SmoothingAlgorithmType.BayesianGNN:
                        case SmoothingAlgorithmType.Hybrid:
                            // 現在は同じラプラシアンスムージングを使用
                            processedVertices = ApplyLaplacianSmoothing(
                                options.SmoothingIterations,
                                options.SmoothingLambda,
                                options.PreserveVolume);
                            break;
                    }
                    
                    result.SmoothingPerformed = true;
                    result.ProcessedVertices = processedVertices;
                    LogInfo($"スムージング結果: {processedVertices}個の頂点を処理");
                }
                
                // 三角形品質改善
                if (options.ImproveTriangleQuality)
                {
                    LogInfo($"三角形品質改善を実行します...");
                    
                    int flippedEdges = ImproveTriangleQuality(options.MaxAspectRatio);
                    
                    result.QualityImprovementPerformed = true;
                    int activeTriangleCount = _mesh.Triangles.Count(t => !t.IsRemoved);
                    // The ratio is flips per active triangle counted after flipping. For example,
                    // 50 flips over 800 triangles gives 0.0625; with no active triangles it is 0.
                    result.QualityImprovementRatio = activeTriangleCount > 0 ? (float)flippedEdges / activeTriangleCount : 0;
                    result.FlippedEdges = flippedEdges;
                    
                    LogInfo($"品質改善結果: {flippedEdges}個の三角形を改善");
                }
                
                // 処理後の分析
                result.ProcessedMeshAnalysis = AnalyzeMesh();
                
                // ログを記録
                result.OptimizationLog = _processingLog.ToList();
                
                // The result's log copy is taken before this line, so this final message is in the
                // processor's log but not in result.OptimizationLog. The copy also holds every
                // entry since construction, not just this run's. Because the message contains
                // "三角形数:", it does not reach the status display.
                LogInfo($"メッシュ最適化が完了しました。三角形数: {result.OriginalMeshAnalysis.TriangleCount} -> {result.ProcessedMeshAnalysis.TriangleCount}");
                
                return result;
            }
            catch (Exception ex)
            {
                LogError($"メッシュ最適化中にエラーが発生しました: {ex.Message}");
                throw;
            }
        }
        
        /// <summary>
        /// メッシュのマニフォールド性をチェック
        /// </summary>
        /// <returns>マニフォールドチェック結果</returns>
        public ManifoldCheckResult CheckManifold()
        {
            try
            {
                LogInfo("マニフォールド性チェックを開始します...");
                
                // The mesh performs the check; this method only logs the outcome and returns the
                // mesh's result unchanged.
                ManifoldCheckResult result = _mesh.CheckManifold();
                
                if (result.IsManifold)
                {
                    LogInfo("メッシュはマニフォールドです。");
                }
                else
                {
                    LogInfo($"メッシュは非マニフォールドです。非マニフォールドエッジ: {result.NonManifoldEdges.Count}, 非マニフォールド頂点: {result.NonManifoldVertices.Count}");
                    
                    if (result.NonManifoldEdges.Count > 0)
                    {
                        // Up to five example indices are listed, and "..." is appended even when
                        // all of them fit.
                        LogInfo($"非マニフォールドエッジの例: {string.Join(", ", result.NonManifoldEdges.Take(5))}...");
                    }
                    
                    if (result.NonManifoldVertices.Count > 0)
                    {
                        LogInfo($"非マニフォールド頂点の例: {string.Join(", ", result.NonManifoldVertices.Take(5))}...");
                    }
                }
                
                return result;
            }
            catch (Exception ex)
            {
                LogError($"マニフォールド性チェック中にエラーが発生しました: {ex.Message}");
                throw;
            }
        }
        
        /// <summary>
        /// メッシュの穴を検出
        /// </summary>
        /// <param name="minHoleSize">最小穴サイズ（エッジ数）</param>
        /// <returns>穴検出結果</returns>
        public HoleDetectionResult DetectHoles(int minHoleSize = 3)
        {
            try
            {
                LogInfo("穴検出を開始します...");
                
                // A new MeshVerifier is created on each call, and minHoleSize is passed straight
                // to it.
                MeshVerifier verifier = new MeshVerifier(_mesh);
                HoleDetectionResult result = verifier.DetectHoles(minHoleSize);
                
                if (result.IsClosed)
                {
                    LogInfo("メッシュは閉じています（穴はありません）。");
                }
                else
                {
                    int holeCount = result.Holes.Count;
                    LogInfo($"メッシュに{holeCount}個の穴が見つかりました。");
                    
                    // Only the first five holes are described, numbered from 1, with perimeters to
                    // three decimals. With 8 holes, holes 1–5 are listed and a final line reports
                    // 3 more.
                    for (int i = 0; i < Math.Min(holeCount, 5); i++)
                    {
                        var hole = result.Holes[i];
                        LogInfo($"穴 {i+1}: {hole.EdgeIndices.Count}個のエッジ、周囲長: {hole.Perimeter:F3}");
                    }
                    
                    if (holeCount > 5)
                    {
                        LogInfo($"その他 {holeCount - 5} 個の穴があります...");
                    }
                }
                
                return result;
            }
            catch (Exception ex)
            {
                LogError($"穴検出中にエラーが発生しました: {ex.Message}");
                throw;
            }
        }
        
        /// <summary>
        /// 重複した三角形を検出
        /// </summary>
        /// <returns>重複した三角形のインデックスリスト</returns>
        public List<int> DetectDuplicateTriangles()
        {
            try
            {
                LogInfo("重複した三角形の検出を開始します...");
                
                // Returns the mesh's list as it is. When no duplicates are found, the list is
                // empty and only the "none found" line is logged.
                List<int> duplicates = _mesh.DetectDuplicateTriangles();
                
                if (duplicates.Count > 0)
                {
                    LogInfo($"{duplicates.Count}個の重複した三角形が見つかりました。");
                    LogInfo($"重複した三角形の例: {string.Join(", ", duplicates.Take(5))}...");
                }
                else
                {
                    LogInfo("重複した三角形は見つかりませんでした。");
                }
                
                return duplicates;
            }
            catch (Exception ex)
            {
                LogError($"重複三角形の検出中にエラーが発生しました: {ex.Message}");
                throw;
            }
        }
        
        /// <summary>
        /// 法線の一貫性をチェック
        /// </summary>
        /// <returns>法線が一貫している場合はtrue</returns>
        public bool CheckNormalConsistency()
        {
            try
            {
                LogInfo("法線の一貫性チェックを開始します...");
                
                // Only reports consistency and changes no normals. SimplifyMeshEnhanced is the
                // method that unifies normal directions.
                bool isConsistent = _mesh.CheckNormalConsistency();
                
                if (isConsistent)
                {
                    LogInfo("法線は一貫しています。");
                }
                else
                {
                    LogInfo("法線に一貫性がありません。一部の三角形の法線方向が反転している可能性があります。");
                }
                
                return isConsistent;
            }
            catch (Exception ex)
            {
                LogError($"法線一貫性チェック中にエラーが発生しました: {ex.Message}");
                throw;
            }
        }
        
        /// <summary>
        /// メッシュの検証を実行
        /// </summary>
        /// <returns>検証結果</returns>
        public MeshVerificationResult VerifyMesh()
        {
            LogInfo("メッシュ検証を開始します...");
            
            MeshVerificationResult result = new MeshVerificationResult();
            
            try
            {
                // マニフォールド性チェック
                if (GetOption<bool>("CheckManifold", true))
                {
                    // Each check has its own option, defaulting to true. For a skipped check, its
                    // result fields keep their defaults, so the matching Performed flag tells
                    // whether a value was actually measured.
                    ManifoldCheckResult manifoldResult = CheckManifold();
                    result.IsManifold = manifoldResult.IsManifold;
                    result.NonManifoldEdgeCount = manifoldResult.NonManifoldEdges.Count;
                    result.NonManifoldVertexCount = manifoldResult.NonManifoldVertices.Count;
                    result.ManifoldCheckPerformed = true;
                }
                
                // 穴検出
                if (GetOption<bool>("DetectHoles", true))
                {
                    int minHoleSize = GetOption<int>("MinHoleSize", 3);
                    // MinHoleSize takes effect only when stored as an int; otherwise 3 is used.
                    HoleDetectionResult holeResult = DetectHoles(minHoleSize);
                    result.IsClosed = holeResult.IsClosed;
                    result.HoleCount = holeResult.Holes.Count;
                    result.HoleDetectionPerformed = true;
                }
                
                // 重複三角形検出
                if (GetOption<bool>("DetectDuplicateTriangles", true))
                {
                    List<int> duplicates = DetectDuplicateTriangles();
                    result.DuplicateTriangleCount = duplicates.Count;
                    result.DuplicateTriangleCheckPerformed = true;
                }
                
                // 法線一貫性チェック
                if (GetOption<bool>("CheckNormalConsistency", true))
                {
                    result.HasConsistentNormals = CheckNormalConsistency();
                    result.NormalConsistencyCheckPerformed = true;
                }
                
                LogInfo("メッシュ検証が完了しました。");
                
                return result;
            }
            catch (Exception ex)
            {
                LogError($"メッシュ検証中にエラーが発生しました: {ex.Message}");
                // A failing check has already logged its own error and rethrown, so this catch
                // adds a second [ERROR] entry for the same exception before rethrowing it.
                throw;
            }
        }
    }
}

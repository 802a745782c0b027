/*
 * Provides a static status sink for the UI, a logger that discards its input, option enums, and
 * AnisotropicQuadric, which gathers per-vertex principal directions and curvatures from triangles
 * and turns them into a 4x4 error matrix. ProcessingStatusManager does nothing until Setup has
 * stored both a control and a form, and UpdateStatus drops every message before then.
 * EstimatePrincipalDirectionsFromTriangle sends six vertex-edge pairs from each triangle to
 * UpdatePrincipalDirectionsForVertex. That method writes into four caller-owned arrays indexed by
 * vertex, holding a lock per vertex while it does so. The arrays and the locks therefore need one
 * slot for every vertex index that is passed in. CalculateAnisotropicQuadric later converts one
 * vertex's two directions and two curvatures into a matrix.
 */
using System;
using System.Linq;
using System.Numerics;
using System.Windows.Forms;

namespace SelbeZo.MeshProcessing
{
    /// <summary>
    /// 処理ステータスの表示を管理するクラス
    /// </summary>
    public static class ProcessingStatusManager
    {
        // ステータス表示用の参照（メインフォームから設定）
        private static Control _statusControl;
        /// <summary>
        /// Form whose Invoke moves updates onto the UI thread; UpdateStatus returns at once unless
        /// this field and _statusControl are both non-null.
        /// </summary>
        private static Form _parentForm;

        /// <summary>
        /// ステータス表示コントロールと親フォームを設定
        /// </summary>
        public static void Setup(Control statusControl, Form form)
        {
            // Calling Setup again replaces the earlier references, and passing null for either
            // argument turns status updates off.
            _statusControl = statusControl;
            _parentForm = form;
        }
        
        /// <summary>
        /// ステータス表示を更新（スレッドセーフ）
        /// </summary>
        public static void UpdateStatus(string message)
        {
            // Any exception thrown here, for example by a disposed form or control, is swallowed,
            // so a status update never interrupts the processing that called it.
            try
            {
                // Before Setup has run both fields are null, so early status messages are dropped
                // without any error.
                if (_statusControl == null || _parentForm == null)
                    return;

                // InvokeRequired is true on a non-UI thread; Form.Invoke is synchronous, so the
                // calling worker waits until the UI thread has set the text.
                if (_statusControl.InvokeRequired)
                {
                    _parentForm.Invoke(new Action(() => {
                        _statusControl.Text = message;
                        // Update repaints the control right away, so the new text shows even while
                        // the UI thread is busy with a long operation.
                        _statusControl.Update();
                    }));
                }
                else
                {
                    _statusControl.Text = message;
                    _statusControl.Update();
                }
            }
            catch (Exception)
            {
                // UI更新の失敗は無視（処理を中断させない）
            }
        }
    }
    
    /// <summary>
    /// ログ出力用のフォールバッククラス
    /// </summary>
    internal static class FallbackLogger
    {
        /// <summary>
        /// The message is discarded, so nothing is written anywhere.
        /// </summary>
        public static void Write(string message)
        {
            // 何もしない（UpdateStatusに影響させない）
        }
    }
    
    /// <summary>
    /// スムージングアルゴリズムの種類
    /// </summary>
    public enum SmoothingAlgorithmType
    {
        /// <summary>
        /// 均等重み付きラプラシアンスムージング
        /// </summary>
        UniformLaplacian,
        
        /// <summary>
        /// コタンジェント重み付きラプラシアンスムージング
        /// </summary>
        CotangentLaplacian,
        
        /// <summary>
        /// 物理ベースのスムージング
        /// </summary>
        PhysicsBased,
        
        /// <summary>
        /// 階層的ハイブリッドスムージング
        /// </summary>
        Hybrid,
        
        /// <summary>
        /// ベイジアングラフニューラルネットワーク
        /// </summary>
        BayesianGNN
    }

    /// <summary>
    /// 特徴検出の方法
    /// </summary>
    public enum FeatureDetectionMethod
    {
        /// <summary>
        /// 曲率ベースの特徴検出
        /// </summary>
        Curvature,
        
        /// <summary>
        /// エッジ検出に基づく特徴検出
        /// </summary>
        EdgeDetection,
        
        /// <summary>
        /// 機械学習ベースの特徴検出
        /// </summary>
        Learning,
        
        /// <summary>
        /// 複数手法のハイブリッド検出
        /// </summary>
        Hybrid
    }
    
    /// <summary>
    /// GPU計算のタイプ
    /// </summary>
    public enum GPUComputeType
    {
        /// <summary>
        /// OpenCL
        /// </summary>
        OpenCL,
        
        /// <summary>
        /// DirectCompute (Windows)
        /// </summary>
        DirectCompute,
        
        /// <summary>
        /// CUDA (NVIDIA)
        /// </summary>
        CUDA
    }
    
    /// <summary>
    /// 偏微分方程式の種類
    /// </summary>
    public enum PDEType
    {
        /// <summary>
        /// ラプラス方程式（定常状態）
        /// </summary>
        Laplace,
        
        /// <summary>
        /// ポアソン方程式（外力項あり）
        /// </summary>
        Poisson,
        
        /// <summary>
        /// 双調和方程式（4階）
        /// </summary>
        BiLaplace,
        
        /// <summary>
        /// 熱伝導方程式（時間発展）
        /// </summary>
        HeatDiffusion
    }

    /// <summary>
    /// アニソトロピック2次誤差メトリック（主曲率方向を考慮したメッシュ簡略化のサポート）
    /// </summary>
    public class AnisotropicQuadric
    {
        /// <summary>
        /// 三角形から主曲率方向を推定
        /// </summary>
        /// <param name="mesh">対象メッシュ</param>
        /// <param name="v1">頂点1のインデックス</param>
        /// <param name="v2">頂点2のインデックス</param>
        /// <param name="v3">頂点3のインデックス</param>
        /// <param name="edge1">三角形エッジ1</param>
        /// <param name="edge2">三角形エッジ2</param>
        /// <param name="edge3">三角形エッジ3</param>
        /// <param name="normal">三角形の法線</param>
        /// <param name="principalDirections1">計算した第1主方向（出力）</param>
        /// <param name="principalDirections2">計算した第2主方向（出力）</param>
        /// <param name="principalCurvatures1">計算した第1主曲率（出力）</param>
        /// <param name="principalCurvatures2">計算した第2主曲率（出力）</param>
        /// <param name="locks">ロックオブジェクト</param>
        public static void EstimatePrincipalDirectionsFromTriangle(Mesh mesh, int v1, int v2, int v3,
                                                                Vector3 edge1, Vector3 edge2, Vector3 edge3,
                                                                Vector3 normal,
                                                                Vector3[] principalDirections1, Vector3[] principalDirections2,
                                                                float[] principalCurvatures1, float[] principalCurvatures2,
                                                                object[] locks)
        {
            // 各頂点の法線を取得
            var n1 = mesh.Vertices[v1].Normal;
            // The vertex normals are passed on without normalizing them;
            // UpdatePrincipalDirectionsForVertex normalizes them and skips any whose length is
            // 0.001 or less.
            var n2 = mesh.Vertices[v2].Normal;
            var n3 = mesh.Vertices[v3].Normal;

            // 頂点1の主方向（エッジ1および2に沿った方向）
            UpdatePrincipalDirectionsForVertex(mesh, v1, edge1, n1, n2, normal,
                                              principalDirections1, principalDirections2,
                                              principalCurvatures1, principalCurvatures2, locks);
                                              
            // Each vertex gets two contributions, one for each triangle edge that touches it. The
            // negations on the calls below follow from the normal pairings and imply that edge1
            // runs v1→v2, edge2 v1→v3 and edge3 v2→v3, so each direction points away from the
            // vertex being updated.
            UpdatePrincipalDirectionsForVertex(mesh, v1, edge2, n1, n3, normal,
                                              principalDirections1, principalDirections2,
                                              principalCurvatures1, principalCurvatures2, locks);
            
            // 頂点2の主方向（エッジ1反転およびエッジ3に沿った方向）
            UpdatePrincipalDirectionsForVertex(mesh, v2, -edge1, n2, n1, normal,
                                              principalDirections1, principalDirections2,
                                              principalCurvatures1, principalCurvatures2, locks);
                                              
            // For v2, edge3 is used as given and is paired with v3's normal.
            UpdatePrincipalDirectionsForVertex(mesh, v2, edge3, n2, n3, normal,
                                              principalDirections1, principalDirections2,
                                              principalCurvatures1, principalCurvatures2, locks);
            
            // 頂点3の主方向（エッジ2反転およびエッジ3反転に沿った方向）
            UpdatePrincipalDirectionsForVertex(mesh, v3, -edge2, n3, n1, normal,
                                              principalDirections1, principalDirections2,
                                              principalCurvatures1, principalCurvatures2, locks);
                                              
            // For v3, both edges are negated so they point from v3 toward v1 and toward v2.
            UpdatePrincipalDirectionsForVertex(mesh, v3, -edge3, n3, n2, normal,
                                              principalDirections1, principalDirections2,
                                              principalCurvatures1, principalCurvatures2, locks);
        }
        
        /// <summary>
        /// 頂点の主方向を更新
        /// </summary>
        /// <param name="mesh">対象メッシュ</param>
        /// <param name="vertexIndex">頂点インデックス</param>
        /// <param name="direction">エッジ方向</param>
        /// <param name="vertexNormal">頂点法線</param>
        /// <param name="neighborNormal">隣接頂点法線</param>
        /// <param name="faceNormal">三角面法線</param>
        /// <param name="principalDirections1">第1主方向配列</param>
        /// <param name="principalDirections2">第2主方向配列</param>
        /// <param name="principalCurvatures1">第1主曲率配列</param>
        /// <param name="principalCurvatures2">第2主曲率配列</param>
        /// <param name="locks">ロックオブジェクト</param>
        private static void UpdatePrincipalDirectionsForVertex(Mesh mesh, int vertexIndex, Vector3 direction, 
                                                             Vector3 vertexNormal, Vector3 neighborNormal,
                                                             Vector3 faceNormal,
                                                             Vector3[] principalDirections1, Vector3[] principalDirections2,
                                                             float[] principalCurvatures1, float[] principalCurvatures2,
                                                             object[] locks)
        {
            // 法線の曲率を計算
            float normalCurvature = 0;
            // The curvature is 1 - dot of the two unit normals. Normals at 60° give 0.5, opposite
            // normals give 2, and identical normals give 0. Math.Max clamps small negative results
            // that float rounding can produce when the dot product slightly exceeds 1.
            if (vertexNormal.Length() > 0.001f && neighborNormal.Length() > 0.001f)
            {
                // 法線の曲率を計算
                // この値が大きいほど、曲面の変化が大きい領域
                Vector3 n1 = Vector3.Normalize(vertexNormal);
                Vector3 n2 = Vector3.Normalize(neighborNormal);

                // 内積が1に近いほど平坦、小さいほど急激に曲がっている
                float dot = Vector3.Dot(n1, n2);
                
                // 曲率を1-dot（値域0～2）で表現
                normalCurvature = Math.Max(0, 1 - dot);
            }
            
            // 法線が平行の場合（平坦など）、処理をスキップ
            if (normalCurvature < 0.001f)
                return;
                
            // 主方向の計算 - エッジ方向を面に投影して正規化
            Vector3 projectedDirection = direction - Vector3.Dot(direction, faceNormal) * faceNormal;
            
            // Subtracting the component along faceNormal projects the edge into the face plane,
            // which is only exact if faceNormal has unit length. An edge that points along the
            // normal leaves almost nothing, so it is skipped.
            if (projectedDirection.Length() < 0.001f)
                return;
                
            // From this point on, each contribution is a unit direction within the face plane
            // together with a curvature of at least 0.001.
            Vector3 normalizedDirection = Vector3.Normalize(projectedDirection);
            
            // 頂点の主方向を更新（スレッドセーフに）
            lock (locks[vertexIndex])
            {
                // 主方向が未設定の場合は設定
                if (principalDirections1[vertexIndex].Length() < 0.001f)
                {
                    // A slot whose length is under 0.001 counts as unset, so the first
                    // contribution for a vertex fills slot 1 directly.
                    principalDirections1[vertexIndex] = normalizedDirection;
                    principalCurvatures1[vertexIndex] = normalCurvature;
                }
                else
                {
                    // 第1主方向とほぼ平行な場合は第1主方向を更新
                    if (Math.Abs(Vector3.Dot(principalDirections1[vertexIndex], normalizedDirection)) > 0.8f)
                    {
                        // 加重平均で更新
                        float w1 = principalCurvatures1[vertexIndex];
                        // The stored curvature acts as both the value and its own weight, which
                        // pulls the average toward larger curvatures. For example, stored 0.2 and
                        // new 0.6 give a total weight of 0.8 and a result of (0.04 + 0.36) / 0.8 =
                        // 0.5.
                        float w2 = normalCurvature;
                        // The total is always positive, because both weights come from curvatures
                        // of at least 0.001 or from averages of such curvatures.
                        float totalWeight = w1 + w2;
                        
                        // Because the check above uses Math.Abs, an |dot| above 0.8 (within about
                        // 37°) merges the new direction whether it points the same way or the
                        // opposite way. The sum is then renormalized to unit length.
                        principalDirections1[vertexIndex] = Vector3.Normalize(
                            principalDirections1[vertexIndex] * w1 + normalizedDirection * w2);
                        principalCurvatures1[vertexIndex] = (principalCurvatures1[vertexIndex] * w1 + normalCurvature * w2) / totalWeight;
                    }
                    else
                    {
                        // 第2主方向として設定
                        if (principalDirections2[vertexIndex].Length() < 0.001f)
                        {
                            // A contribution that matches slot 1 goes into slot 1. One that
                            // matches neither slot 1 nor a filled slot 2 is dropped, because this
                            // chain has no final else.
                            principalDirections2[vertexIndex] = normalizedDirection;
                            principalCurvatures2[vertexIndex] = normalCurvature;
                        }
                        else if (Math.Abs(Vector3.Dot(principalDirections2[vertexIndex], normalizedDirection)) > 0.8f)
                        {
                            // 加重平均で更新
                            float w1 = principalCurvatures2[vertexIndex];
                            // This uses the same curvature-weighted average as slot 1, applied to
                            // the second direction.
                            float w2 = normalCurvature;
                            float totalWeight = w1 + w2;
                            
                            principalDirections2[vertexIndex] = Vector3.Normalize(
                                principalDirections2[vertexIndex] * w1 + normalizedDirection * w2);
                            principalCurvatures2[vertexIndex] = (principalCurvatures2[vertexIndex] * w1 + normalCurvature * w2) / totalWeight;
                        }
                    }
                }
                    
                // 第1主方向が第2主方向より大きい曲率を持つように交換
                if (principalCurvatures2[vertexIndex] > principalCurvatures1[vertexIndex])
                {
                    // The swap runs after every contribution and keeps the larger curvature in
                    // slot 1, so slot 1 always holds the stronger direction when the lock is
                    // released.
                    var tempDir = principalDirections1[vertexIndex];
                    var tempCurv = principalCurvatures1[vertexIndex];
                    
                    principalDirections1[vertexIndex] = principalDirections2[vertexIndex];
                    principalCurvatures1[vertexIndex] = principalCurvatures2[vertexIndex];
                    
                    principalDirections2[vertexIndex] = tempDir;
                    principalCurvatures2[vertexIndex] = tempCurv;
                }
            }
        }
        
        /// <summary>
        /// アニソトロピック誤差メトリックを計算
        /// </summary>
        /// <param name="dir1">第1主方向</param>
        /// <param name="dir2">第2主方向</param>
        /// <param name="curv1">第1主曲率</param>
        /// <param name="curv2">第2主曲率</param>
        /// <returns>4x4誤差行列（アニソトロピック）</returns>
        public static Matrix4x4 CalculateAnisotropicQuadric(Vector3 dir1, Vector3 dir2, float curv1, float curv2)
        {
            // 主方向の直交基底を構築
            Vector3 normal = Vector3.Cross(dir1, dir2);
            
            // The length of the cross product is |dir1|·|dir2|·sin θ. It is near zero when the
            // directions are parallel or when either is zero, for example at a vertex whose second
            // slot was never filled. new Matrix4x4() is the all-zero struct, not the identity.
            if (normal.Length() < 0.001f)
            {
                // 主方向が平行な場合はゼロ行列を返す
                return new Matrix4x4();
            }
            
            // Normalization happens only after the degeneracy test. dir2 is not made orthogonal to
            // dir1, but normal is perpendicular to both of them.
            normal = Vector3.Normalize(normal);
            dir1 = Vector3.Normalize(dir1);
            dir2 = Vector3.Normalize(dir2);
            
            // 主曲率の比率
            float curvatureRatio = Math.Min(5.0f, Math.Max(1.0f, curv1 / Math.Max(0.001f, curv2)));
            
            // 主方向に沿ったアニソトロピック誤差（高曲率方向に強い誤差メトリック）
            float a = dir1.X * curvatureRatio;
            // a, b and c are dir1 scaled by the curvature ratio. The ratio clamps curv1/curv2 to
            // the range 1..5, with curv2 floored at 0.001. For example, curv1 0.6 and curv2 0.2
            // give 3, and curv2 0 gives the cap of 5.
            float b = dir1.Y * curvatureRatio;
            float c = dir1.Z * curvatureRatio;
            
            // dir2 enters without any scaling, so it carries unit weight.
            float d = dir2.X;
            float e = dir2.Y;
            float f = dir2.Z;
            
            // The normal also carries unit weight. It forms the third row of the matrix whose Gram
            // product is built below.
            float g = normal.X;
            float h = normal.Y;
            float i = normal.Z;
            
            // The arguments are row-major, M11 to M44. The upper-left 3x3 block is MᵀM, where the
            // rows of M are the scaled dir1, dir2 and normal, so it is symmetric. The fourth row
            // and column are zero except for M44 = 1. For orthonormal directions and a ratio of r,
            // the block equals the identity plus (r² - 1)·dir1·dir1ᵀ, so an offset along dir1
            // costs r² times as much as the same offset along dir2 or the normal.
            return new Matrix4x4(
                // x^2項
                a * a + d * d + g * g,
                // xy項
                a * b + d * e + g * h,
                // xz項
                a * c + d * f + g * i,
                0,
                
                // yx項
                a * b + d * e + g * h,
                // y^2項
                b * b + e * e + h * h,
                // yz項
                b * c + e * f + h * i,
                0,
                
                // zx項
                a * c + d * f + g * i,
                // zy項
                b * c + e * f + h * i,
                // z^2項
                c * c + f * f + i * i,
                0,
                
                0, 0, 0, 1
            );
        }
    }
}

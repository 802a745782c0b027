/*
 * Test fixtures. IcadSession points ICADDIR at a fresh temporary folder, captures console output
 * and error messages, and initialises ICADcommon; Dispose undoes those process-wide changes. Ui
 * runs form code on one long-lived STA thread that has a message loop. Shapes builds triangle
 * lists (cube, icosphere, height grid) and measures a Mesh.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using SelbeZo.MeshProcessing;
using Xunit;

// iCADスタンドイン・設定・Console出力はプロセス共通なので、テストは順番に実行する
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelbeZo.Tests
{
    /// <summary>
    /// ICADDIRを一時フォルダに向けてiCADスタンドインを初期化し、その出力とエラーメッセージを記録する
    /// </summary>
    public sealed class IcadSession : IDisposable
    {
        private readonly StringWriter _output = new StringWriter();
        /// <summary>
        /// Field initializers run before the constructor body, so this keeps the writer in use
        /// before SetOut redirects it.
        /// </summary>
        private readonly TextWriter _originalOut = Console.Out;

        public List<string> Errors { get; } = new List<string>();
        public string Dir { get; }
        public string Output => _output.ToString();

        public IcadSession()
        {
            Dir = Path.Combine(Path.GetTempPath(), "selbezo-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Dir);
            Environment.SetEnvironmentVariable("ICADDIR", Dir);
            Console.SetOut(TextWriter.Synchronized(_output));
            // The lock keeps additions from several threads from corrupting the list.
            MsgShow.ErrHandler = message => { lock (Errors) Errors.Add(message); };
            // A nonzero result fails the test inside the constructor, before the test body runs.
            Assert.Equal(0, ICADcommon.SxInit(3999));
        }

        /// <summary>
        /// name may include subfolders, because the parent directory is created first.
        /// </summary>
        public string File(string name, string content = "data")
        {
            string path = Path.Combine(Dir, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            System.IO.File.WriteAllText(path, content);
            return path;
        }

        /// <summary>
        /// Restores the real console, clears the handler and unsets ICADDIR, so the next serially
        /// run test starts clean.
        /// </summary>
        public void Dispose()
        {
            Console.SetOut(_originalOut);
            MsgShow.ErrHandler = null;
            Environment.SetEnvironmentVariable("ICADDIR", null);
        }
    }

    /// <summary>
    /// フォームを扱うテストは、メッセージループを持つ1本のSTAスレッドで実行する
    /// （MonoのWinFormsは最初にコントロールを作ったスレッドへ非同期の続きを送るため）
    /// </summary>
    public static class Ui
    {
        /// <summary>
        /// Built on first use of Ui; one thread and one control serve the whole run.
        /// </summary>
        private static readonly Control _control = Start();

        private static Control Start()
        {
            Control control = null;
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                control = new Control();
                // BeginInvoke needs the window handle, which this creates on the UI thread.
                control.CreateControl();
                // Signalled before Application.Run, which blocks for the rest of the thread's life
                // while it processes posted work.
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // The wait ensures the closure has assigned control before it is returned.
            ready.Wait();
            return control;
        }

        public static void Run(Func<Task> action)
        {
            var done = new TaskCompletionSource<bool>();
            // The lambda runs on the UI thread, so awaits inside action resume there. An exception
            // thrown before or after the first await is moved into done.
            _control.BeginInvoke(new Action(async () =>
            {
                try
                {
                    await action();
                    done.SetResult(true);
                }
                catch (Exception ex)
                {
                    done.SetException(ex);
                }
            }));
            // Task.Wait rethrows a recorded exception wrapped in AggregateException, so failures
            // surface on the test thread. After three minutes the assertion fails instead.
            Assert.True(done.Task.Wait(TimeSpan.FromMinutes(3)), "UIスレッドの処理が終わりませんでした");
        }

        public static void Run(Action action)
        {
            Run(() => { action(); return Task.CompletedTask; });
        }
    }

    /// <summary>
    /// テスト用のメッシュ（StlTriangleのリスト）
    /// </summary>
    public static class Shapes
    {
        // 外向きの単位立方体（12三角形）
        public static List<StlTriangle> Cube(float offset = 0)
        {
            // Each quad's corner order makes the right-hand normal point out of the cube; for
            // example, {0,2,6,4} is the z=0 face and gives (0,0,-1).
            int[][] quads =
            {
                new[] { 0, 2, 6, 4 }, new[] { 1, 5, 7, 3 }, new[] { 0, 4, 5, 1 },
                new[] { 2, 3, 7, 6 }, new[] { 0, 1, 3, 2 }, new[] { 4, 6, 7, 5 },
            };
            // 角の番号 = x*4 + y*2 + z
            Vector3 Corner(int i) => new Vector3(offset + (i >> 2 & 1), i >> 1 & 1, i & 1);
            var result = new List<StlTriangle>();
            foreach (var q in quads)
            {
                // Quad k yields triangles 2k and 2k+1, split along the q[0]-q[2] diagonal with the
                // quad's winding kept; tests rely on this order.
                result.Add(Tri(Corner(q[0]), Corner(q[1]), Corner(q[2])));
                result.Add(Tri(Corner(q[0]), Corner(q[2]), Corner(q[3])));
            }
            return result;
        }

        public static StlTriangle Tri(Vector3 a, Vector3 b, Vector3 c)
        {
            return new StlTriangle(Vector3.Normalize(Vector3.Cross(b - a, c - a)), a, b, c);
        }

        public static StlTriangle Flipped(StlTriangle t)
        {
            // Swapping the last two vertices reverses the winding, and Tri recomputes a matching
            // normal.
            return Tri(t.Vertices[0], t.Vertices[2], t.Vertices[1]);
        }

        // 正二十面体を分割した球（noiseで半径を乱す）
        public static List<StlTriangle> Sphere(int subdivisions, float radius = 10, float noise = 0)
        {
            // t is the golden ratio; the 12 points are cyclic permutations of (±1, ±t, 0),
            // normalized onto the unit sphere.
            float t = (1 + (float)Math.Sqrt(5)) / 2;
            var v = new List<Vector3>
            {
                new Vector3(-1, t, 0), new Vector3(1, t, 0), new Vector3(-1, -t, 0), new Vector3(1, -t, 0),
                new Vector3(0, -1, t), new Vector3(0, 1, t), new Vector3(0, -1, -t), new Vector3(0, 1, -t),
                new Vector3(t, 0, -1), new Vector3(t, 0, 1), new Vector3(-t, 0, -1), new Vector3(-t, 0, 1),
            }.Select(Vector3.Normalize).ToList();
            // For the first face, {0,11,5}, the normal points along (-2,2,2), which is the
            // direction of the face's centre, so the face points outward.
            var faces = new List<int[]>
            {
                new[] {0,11,5}, new[] {0,5,1}, new[] {0,1,7}, new[] {0,7,10}, new[] {0,10,11},
                new[] {1,5,9}, new[] {5,11,4}, new[] {11,10,2}, new[] {10,7,6}, new[] {7,1,8},
                new[] {3,9,4}, new[] {3,4,2}, new[] {3,2,6}, new[] {3,6,8}, new[] {3,8,9},
                new[] {4,9,5}, new[] {2,4,11}, new[] {6,2,10}, new[] {8,6,7}, new[] {9,8,1},
            };
            for (int s = 0; s < subdivisions; s++)
            {
                // Keyed by the unordered edge and rebuilt each pass, so two faces sharing an edge
                // get one midpoint and the mesh stays closed.
                var cache = new Dictionary<long, int>();
                int Mid(int a, int b)
                {
                    // (11,5) and (5,11) both map to 5<<32 | 11.
                    long key = (long)Math.Min(a, b) << 32 | (uint)Math.Max(a, b);
                    if (!cache.TryGetValue(key, out int index))
                    {
                        v.Add(Vector3.Normalize(v[a] + v[b]));
                        cache[key] = index = v.Count - 1;
                    }
                    return index;
                }
                faces = faces.SelectMany(f =>
                {
                    int ab = Mid(f[0], f[1]), bc = Mid(f[1], f[2]), ca = Mid(f[2], f[0]);
                    // Three corner triangles and a centre one, each in the parent's winding; two
                    // passes take 20 faces to 320 and 12 vertices to 162.
                    return new[] { new[] { f[0], ab, ca }, new[] { f[1], bc, ab }, new[] { f[2], ca, bc }, new[] { ab, bc, ca } };
                }).ToList();
            }
            var random = new Random(1);
            // The fixed seed makes radii repeatable; each point is scaled by radius plus noise
            // times a value in [-1, 1), so noise 0 gives a true sphere.
            var points = v.Select(p => p * (radius + noise * (float)(random.NextDouble() * 2 - 1))).ToList();
            return faces.Select(f => Tri(points[f[0]], points[f[1]], points[f[2]])).ToList();
        }

        // z = 高さ関数の開いた格子（n×n マス）
        public static List<StlTriangle> Grid(int n, Func<float, float, float> height)
        {
            Vector3 P(int i, int j) => new Vector3(i, j, height(i, j));
            var result = new List<StlTriangle>();
            for (int i = 0; i < n; i++)
                for (int j = 0; j < n; j++)
                {
                    // For an n by n grid this gives 2n² triangles with open borders. On a flat
                    // height the normals are +z; cell (0,0)'s first triangle gives (0,0,1).
                    result.Add(Tri(P(i, j), P(i + 1, j), P(i + 1, j + 1)));
                    result.Add(Tri(P(i, j), P(i + 1, j + 1), P(i, j + 1)));
                }
            return result;
        }

        public static MeshVerificationResult Verify(Mesh mesh)
        {
            return new MeshVerifier(mesh).VerifyMesh();
        }

        public static int LiveTriangles(Mesh mesh)
        {
            // Removed triangles stay in the list, so only those without IsRemoved count.
            return mesh.Triangles.Count(t => !t.IsRemoved);
        }

        // 使われている頂点の符号付き体積
        public static double Volume(Mesh mesh)
        {
            // Sums dot(p0, p1×p2)/6 over live triangles. A closed mesh wound outward gives its
            // enclosed volume, for example 1 for Cube(); wound inward, the sum is negative.
            double volume = 0;
            foreach (var t in mesh.Triangles.Where(t => !t.IsRemoved))
            {
                var p = Enumerable.Range(0, 3).Select(i => mesh.Vertices[t.GetVertexIndex(i)].Position).ToArray();
                volume += Vector3.Dot(p[0], Vector3.Cross(p[1], p[2])) / 6.0;
            }
            return volume;
        }
    }
}

/*
 * Checks the mesh-processing algorithms on generated shapes. The same properties are read before
 * and after an operation: live triangle count, manifold, closed and consistent-normal checks,
 * volume, and the spread of vertex radii. Simplification is tested for the removed share, for the
 * error tolerance and for keeping boundaries fixed; smoothing for noise reduction with and without
 * volume preservation; an edge flip for aspect ratio and winding; MeshProcessor for SetOption
 * winning over settings; and the spatial index for nearest-vertex lookups after building, adding
 * and moving vertices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using SelbeZo.MeshProcessing;
using Xunit;

namespace SelbeZo.Tests
{
    public class MeshOptimizerTests
    {
        [Fact]
        public void 閉じたメッシュを指定の割合だけ簡略化し_閉じたマニフォールドのまま保つ()
        {
            var mesh = Mesh.FromStlData(Shapes.Sphere(3));
            int before = Shapes.LiveTriangles(mesh);
            int removed;

            using (var optimizer = new MeshOptimizer(mesh))
            {
                // The first argument asks for half the triangles to be removed and the second
                // bounds the error; the return value is the number removed, expected within ±2 of
                // half.
                removed = optimizer.SimplifyMesh(0.5f, 0.05f);
            }
            Assert.InRange(removed, before / 2 - 2, before / 2 + 2);

            // The live count must drop by exactly the reported number, so removed triangles are
            // flagged and not left counted.
            Assert.Equal(before - removed, Shapes.LiveTriangles(mesh));
            var check = Shapes.Verify(mesh);
            Assert.True(check.IsManifold);
            Assert.True(check.IsClosed);
            Assert.True(check.HasConsistentNormals);
            Assert.Equal(0, check.DuplicateTriangleCount);
            // 削除・書き換えた三角形を参照している頂点・エッジが無い
            Assert.All(mesh.Edges, e => Assert.All(e.TriangleIndices, t =>
            {
                var tri = mesh.Triangles[t];
                Assert.False(tri.IsRemoved);
                Assert.True(tri.ContainsVertex(e.VertexIndex1) && tri.ContainsVertex(e.VertexIndex2));
            }));
            Assert.All(Enumerable.Range(0, mesh.Vertices.Count), v =>
                Assert.All(mesh.Vertices[v].TriangleIndices, t => Assert.True(mesh.Triangles[t].ContainsVertex(v))));
        }

        [Fact]
        public void 許容誤差を超える簡略化はしない()
        {
            var mesh = Mesh.FromStlData(Shapes.Sphere(2));
            using (var optimizer = new MeshOptimizer(mesh))
            {
                // With a tolerance of 0.0001 no collapse is cheap enough, so nothing is removed.
                Assert.Equal(0, optimizer.SimplifyMesh(0.5f, 0.0001f));
            }
        }

        [Fact]
        public void 境界保持の簡略化は開いたメッシュの境界頂点を動かさない()
        {
            // An open, gently curved grid whose outer rim is its boundary.
            var mesh = Mesh.FromStlData(Shapes.Grid(12, (x, y) => (float)Math.Sin(x * 0.3) * 0.2f));
            var boundary = BoundaryPositions(mesh);

            int removed = mesh.SimplifyPreservingBoundaries(0.5f, 0.05f);

            Assert.True(removed > 0);
            // Subset in both directions makes the two position sets equal, so no boundary vertex
            // moved or disappeared.
            Assert.Subset(boundary, BoundaryPositions(mesh));
            Assert.Subset(BoundaryPositions(mesh), boundary);
            Assert.True(Shapes.Verify(mesh).IsManifold);
        }

        private static HashSet<Vector3> BoundaryPositions(Mesh mesh)
        {
            // Both endpoints of each boundary edge are collected; the HashSet merges the endpoints
            // that neighbouring edges share.
            return new HashSet<Vector3>(mesh.GetBoundaryEdges().SelectMany(e => new[] { mesh.Vertices[mesh.Edges[e].VertexIndex1].Position, mesh.Vertices[mesh.Edges[e].VertexIndex2].Position }));
        }

        [Theory]
        [InlineData(SmoothingAlgorithmType.CotangentLaplacian)]
        [InlineData(SmoothingAlgorithmType.UniformLaplacian)]
        public void スムージングはノイズを減らし_体積保存では体積を保つ(SmoothingAlgorithmType algorithm)
        {
            // The extra arguments give a noisy sphere; the noise is measured as the spread of
            // vertex radii.
            var mesh = Mesh.FromStlData(Shapes.Sphere(3, 10, 0.3f));
            double noise = RadiusDeviation(mesh);
            double volume = Shapes.Volume(mesh);

            var result = mesh.OptimizeMesh(new MeshOptimizationOptions
            {
                ApplySmoothing = true,
                SmoothingAlgorithm = algorithm,
                SmoothingIterations = 3,
                SmoothingLambda = 0.5f,
                PreserveVolume = true,
            });

            // Mesh.OptimizeMeshはオプションが指定したアルゴリズムを実行する
            string expected = algorithm == SmoothingAlgorithmType.CotangentLaplacian ? "コタンジェント重み付き" : "均等重み付き";
            // The log names the weighting that ran, which shows the option chose the algorithm.
            Assert.Contains(result.OptimizationLog, l => l.Contains(expected));
            Assert.True(RadiusDeviation(mesh) < noise / 2);
            // The volume ratio must round to 1.000 at three decimal places.
            Assert.Equal(1.0, Shapes.Volume(mesh) / volume, 3);
        }

        [Fact]
        public void 体積保存なしのスムージングでは球が縮む()
        {
            var mesh = Mesh.FromStlData(Shapes.Sphere(2));
            double volume = Shapes.Volume(mesh);
            using (var optimizer = new MeshOptimizer(mesh))
            {
                // The return value is the number of vertices moved, which here is every vertex;
                // with false the shrinkage is not corrected.
                Assert.Equal(mesh.Vertices.Count, optimizer.ApplyUniformLaplacianSmoothing(2, 0.5f, false));
            }
            Assert.True(Shapes.Volume(mesh) < volume * 0.99);
        }

        /// <summary>
        /// Population standard deviation of the vertex distances from the origin; for radii 0.9 and
        /// 1.1 the mean is 1.0 and the result is 0.1.
        /// </summary>
        private static double RadiusDeviation(Mesh mesh)
        {
            var radii = mesh.Vertices.Select(v => (double)v.Position.Length()).ToList();
            double mean = radii.Average();
            return Math.Sqrt(radii.Average(r => (r - mean) * (r - mean)));
        }

        [Fact]
        public void エッジフリップで最悪のアスペクト比を下げ_巻き方向を保つ()
        {
            // 細長い2三角形（対角線a-b）を、短い対角線c-dに入れ替える
            var a = new Vector3(-2, 0, 0);
            var b = new Vector3(2, 0, 0);
            var c = new Vector3(0, 0.3f, 0);
            var d = new Vector3(0, -0.3f, 0);
            // Both triangles share edge a-b, and the reversed order b, a, d gives both a +Z
            // normal: (4,0,0)×(2,0.3,0) and (-4,0,0)×(-2,-0.3,0) both have z = 1.2.
            var mesh = Mesh.FromStlData(new List<StlTriangle> { Shapes.Tri(a, b, c), Shapes.Tri(b, a, d) });
            float before = WorstAspectRatio(mesh);

            // With argument 2.0 exactly one flip is made, and both new triangles must keep facing
            // +Z.
            Assert.Equal(1, mesh.ImproveTriangleQuality(2.0f));

            Assert.True(WorstAspectRatio(mesh) < before);
            Assert.True(mesh.CheckNormalConsistency());
            Assert.All(mesh.Triangles, t => Assert.True(t.Normal.Z > 0.99f));
            // With argument 100 no further flip is made.
            Assert.Equal(0, mesh.ImproveTriangleQuality(100f));

            // 正三角形のアスペクト比は向きによらず1.0
            Vector3 P(double degrees) => new Vector3((float)Math.Cos(degrees * Math.PI / 180), (float)Math.Sin(degrees * Math.PI / 180), 0);
            Assert.Equal(1f, WorstAspectRatio(Mesh.FromStlData(new List<StlTriangle> { Shapes.Tri(P(7), P(127), P(247)) })), 3);
        }

        [Fact]
        public void OptimizeMesh_SetOptionの指定を設定より優先する()
        {
            var settings = Properties.Settings.Default;
            // The stored settings ask for the opposite of the SetOption calls below, so the result
            // shows which source won.
            settings.ApplySmoothing = false;
            settings.ApplySimplification = true;
            var mesh = Mesh.FromStlData(Shapes.Sphere(2, 10, 0.5f));
            int before = Shapes.LiveTriangles(mesh);
            double noise = RadiusDeviation(mesh);

            var processor = new MeshProcessor(mesh);
            processor.SetOption("ApplySmoothing", true);
            processor.SetOption("SimplifyMesh", false);
            var result = processor.OptimizeMesh();
            // Reload drops these in-memory setting edits so later tests read the stored values.
            settings.Reload();

            Assert.True(result.SmoothingPerformed);
            Assert.False(result.SimplificationPerformed);
            Assert.True(RadiusDeviation(mesh) < noise);
            // Simplification did not run, so the triangle count is unchanged.
            Assert.Equal(before, Shapes.LiveTriangles(mesh));
        }

        [Fact]
        public void 空間インデックス_構築_追加_移動した頂点を近傍検索で見つける()
        {
            // Distinct positions give each index its own point, so a lookup at that point can only
            // return that index.
            var vertices = Shapes.Sphere(1).SelectMany(t => t.Vertices).Distinct().Select(p => new Vertex(p)).ToList();
            var built = new SpatialIndex();
            built.Build(vertices);
            var added = new SpatialIndex();
            for (int i = 0; i < vertices.Count; i++)
            {
                added.AddVertex(vertices[i], i); // 最小座標が順に広がる
            }
            Assert.All(Enumerable.Range(0, vertices.Count), i =>
            {
                Assert.Equal(i, built.FindNearestVertex(vertices[i].Position));
                Assert.Equal(i, added.FindNearestVertex(vertices[i].Position));
            });

            // 読み込んだメッシュの頂点を動かしてバウンディングボックスを更新
            var mesh = Mesh.FromStlData(Shapes.Cube());
            int corner = mesh.FindNearestVertex(Vector3.UnitX);
            Assert.Equal(Vector3.UnitX, mesh.Vertices[corner].Position);
            int moved = mesh.FindNearestVertex(Vector3.One);
            // After the move, RecalculateBoundingBox must run before the next searches.
            mesh.UpdateVertexPosition(moved, new Vector3(3));
            mesh.RecalculateBoundingBox();
            Assert.Equal(corner, mesh.FindNearestVertex(Vector3.UnitX));
            // Only the moved vertex lies within 0.1 of (3,3,3), and the corner is still found at
            // its old place.
            Assert.Equal(new[] { moved }, mesh.FindVerticesInRadius(new Vector3(3), 0.1f));
        }

        private static float WorstAspectRatio(Mesh mesh)
        {
            var vertices = mesh.Vertices.ToList();
            // Removed triangles are skipped, so only the live mesh is scored.
            return mesh.Triangles.Where(t => !t.IsRemoved).Max(t => t.CalculateAspectRatio(vertices));
        }
    }
}

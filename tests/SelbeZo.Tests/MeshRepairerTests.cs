/*
 * Exercises the Mesh repair operations on small shapes from Shapes. Each test damages a good cube
 * or sphere by a known count, builds a Mesh from the triangle list, and checks the number each
 * repair call returns and what the check methods report afterwards. The same calls on an undamaged
 * mesh must report no change.
 */
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using SelbeZo.MeshProcessing;
using Xunit;

namespace SelbeZo.Tests
{
    public class MeshRepairerTests
    {
        [Fact]
        public void 重複三角形と退化三角形を削除し_健全なメッシュには何もしない()
        {
            var cube = Shapes.Cube();
            // Adds an exact copy of cube[3] and a triangle whose three vertices lie on the x axis,
            // giving one duplicate and one zero-area triangle among 14; StlTriangle's first
            // argument is the normal.
            var broken = cube.Concat(new[]
            {
                cube[3],
                new StlTriangle(Vector3.Zero, new Vector3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(0.5f, 0, 0)),
            }).ToList();

            var mesh = Mesh.FromStlData(broken);
            Assert.Equal(1, mesh.RemoveDuplicateTriangles());
            Assert.Equal(1, mesh.RemoveDegenerateTriangles());
            // Removed triangles stay in mesh.Triangles flagged IsRemoved, so the 12 survivors are
            // counted instead of taking the list length.
            Assert.Equal(12, Shapes.LiveTriangles(mesh));

            var healthy = Mesh.FromStlData(cube);
            Assert.Equal(0, healthy.RemoveDuplicateTriangles());
            Assert.Equal(0, healthy.RemoveDegenerateTriangles());
        }

        [Fact]
        public void 法線方向を隣接に揃え_閉じた裏返しの成分は外向きにする()
        {
            var cube = Shapes.Cube();
            // Triangle 0 lies on the z=0 face and triangle 7 on the y=1 face, so exactly two
            // triangles are reversed among correctly wound neighbours.
            var mixed = cube.Select((t, i) => i == 0 || i == 7 ? Shapes.Flipped(t) : t).ToList();
            var mesh = Mesh.FromStlData(mixed);
            Assert.False(mesh.CheckNormalConsistency());
            Assert.Equal(2, mesh.UnifyNormalDirection());
            Assert.True(mesh.CheckNormalConsistency());
            Assert.True(Shapes.Volume(mesh) > 0);

            // With every triangle reversed the mesh is consistent but faces inward; a positive
            // volume after 12 flips shows it now faces outward.
            var inside = Mesh.FromStlData(cube.Select(Shapes.Flipped).ToList());
            Assert.Equal(12, inside.UnifyNormalDirection());
            Assert.True(Shapes.Volume(inside) > 0);

            Assert.Equal(0, Mesh.FromStlData(cube).UnifyNormalDirection());
        }

        [Fact]
        public void 辺を共有する2つの立方体を分離してマニフォールドにする()
        {
            // x=0..1 と x=1..2,y=1..2 の立方体は辺 (1,1,z) を共有する
            var second = Shapes.Cube(1).Select(t => new StlTriangle(t.Normal, t.Vertices[0] + Vector3.UnitY, t.Vertices[1] + Vector3.UnitY, t.Vertices[2] + Vector3.UnitY));
            var mesh = Mesh.FromStlData(Shapes.Cube().Concat(second).ToList());
            Assert.False(mesh.CheckManifold().IsManifold);

            Assert.True(mesh.RepairNonManifold());
            Assert.True(mesh.CheckManifold().IsManifold);
            // All 24 triangles survive with no holes, so the repair does not delete faces around
            // the shared edge.
            Assert.Equal(24, Shapes.LiveTriangles(mesh));
            Assert.Empty(mesh.DetectHoles());

            // On a cube that is already manifold the call still returns true, but it must not add
            // vertices.
            int vertices = Mesh.FromStlData(Shapes.Cube()).Vertices.Count;
            var cube = Mesh.FromStlData(Shapes.Cube());
            Assert.True(cube.RepairNonManifold());
            Assert.Equal(vertices, cube.Vertices.Count);
        }

        [Fact]
        public void 最大サイズ以下の穴を隣接と同じ向きで埋める()
        {
            // 底面（2三角形）の無い箱：エッジ4本の穴
            var openBox = Shapes.Cube().Skip(2).ToList();

            var tooSmall = Mesh.FromStlData(openBox);
            // A limit of 3 is below the hole's 4 boundary edges, so nothing is filled.
            Assert.Equal(0, tooSmall.RepairHoles(3));
            var holes = tooSmall.DetectHoles();
            Assert.False(tooSmall.CheckClosed());
            Assert.Single(holes); // 次の検出で前回の結果が消えない

            var mesh = Mesh.FromStlData(openBox);
            Assert.Equal(1, mesh.RepairHoles(4));
            Assert.True(mesh.CheckClosed());
            Assert.True(mesh.CheckNormalConsistency());
            Assert.True(mesh.CheckManifold().IsManifold);

            Assert.Equal(0, Mesh.FromStlData(Shapes.Cube()).RepairHoles(50));
        }

        [Fact]
        public void RepairMesh_修復前後の検証結果と成功を返す()
        {
            var sphere = Shapes.Sphere(2);
            // Sphere(2) has 320 triangles: dropping the first opens a three-edge hole, every tenth
            // of the remaining 319 (32 triangles) is reversed, an unflipped copy of sphere[5] is
            // appended, and a triangle that repeats a vertex is added.
            var broken = sphere.Skip(1)
                .Select((t, i) => i % 10 == 0 ? Shapes.Flipped(t) : t)
                .Concat(new[] { sphere[5], new StlTriangle(Vector3.Zero, sphere[6].Vertices[0], sphere[6].Vertices[1], sphere[6].Vertices[0]) })
                .ToList();
            var mesh = Mesh.FromStlData(broken);

            var result = mesh.RepairMesh(null);

            Assert.False(result.BeforeRepair.IsClosed);
            Assert.False(result.BeforeRepair.IsManifold);
            // Only the copy of sphere[5] counts as a duplicate; it puts a third triangle on each
            // of that triangle's edges.
            Assert.Equal(1, result.BeforeRepair.DuplicateTriangleCount);
            Assert.True(result.AfterRepair.IsManifold);
            Assert.True(result.AfterRepair.IsClosed);
            Assert.True(result.AfterRepair.HasConsistentNormals);
            Assert.Equal(0, result.AfterRepair.DuplicateTriangleCount);
            Assert.True(result.Success);
            Assert.NotEmpty(result.RepairLog);
            Assert.True(Shapes.Volume(mesh) > 0);
        }
    }
}

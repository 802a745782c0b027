/*
 * Property bags hold the outcomes of mesh verification, mesh analysis and mesh repair; the repair
 * result nests two verification results so the mesh state before and after can be compared, along
 * with a text log.
 */
using System.Collections.Generic;

namespace SelbeZo.MeshProcessing
{
    /// <summary>
    /// メッシュ検証結果を格納するクラス
    /// </summary>
    public class MeshVerificationResult
    {
        /// <summary>
        /// Each group of checks starts with a Performed flag, and its results default to false or
        /// 0, so a false or zero value only means something when that flag is true.
        /// </summary>
        public bool ManifoldCheckPerformed { get; set; }
        public bool IsManifold { get; set; }
        public int NonManifoldEdgeCount { get; set; }
        public int NonManifoldVertexCount { get; set; }

        public bool HoleDetectionPerformed { get; set; }
        public bool IsClosed { get; set; }
        public int HoleCount { get; set; }

        public bool DuplicateTriangleCheckPerformed { get; set; }
        public int DuplicateTriangleCount { get; set; }

        public bool NormalConsistencyCheckPerformed { get; set; }
        public bool HasConsistentNormals { get; set; }
    }

    /// <summary>
    /// メッシュ分析結果を格納するクラス
    /// </summary>
    public class MeshAnalysisResult
    {
        public int VertexCount { get; set; }
        public int TriangleCount { get; set; }
        public int EdgeCount { get; set; }
        public BoundingBox BoundingBox { get; set; }
        public int BoundaryEdgeCount { get; set; }
        public int NonManifoldEdgeCount { get; set; }
        public bool IsManifold { get; set; }
        public bool IsClosed { get; set; }
        public float MinTriangleArea { get; set; }
        public float MaxTriangleArea { get; set; }
        public float AvgTriangleArea { get; set; }
        public float MinAspectRatio { get; set; }
        public float MaxAspectRatio { get; set; }
        public float AvgAspectRatio { get; set; }
        public int DegenerateTriangleCount { get; set; }
    }

    /// <summary>
    /// メッシュ修復結果を格納するクラス
    /// </summary>
    public class MeshRepairResult
    {
        /// <summary>
        /// Both snapshots stay null until assigned.
        /// </summary>
        public MeshVerificationResult BeforeRepair { get; set; }
        public MeshVerificationResult AfterRepair { get; set; }
        /// <summary>
        /// RepairLog starts as an empty list so entries can be appended without a null check,
        /// though the setter can still replace it.
        /// </summary>
        public List<string> RepairLog { get; set; } = new List<string>();
        public bool Success { get; set; }
    }
}

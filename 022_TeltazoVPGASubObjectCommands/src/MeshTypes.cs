/*
 * MeshTypes names the mesh slots that the IUpdatePlatformMeshes calls address,
 * OperationGeometryType sorts geometry into kinds, and SnappingTypes picks a snapping mode.
 */
using System;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public enum MeshTypes
    {
        /// <summary>
        /// StaticControlMesh is 0 and each later member counts up by one, so inserting a member
        /// shifts every later value.
        /// </summary>
        StaticControlMesh = 0,
        StaticSubDMesh,
        DynamicSubDMesh,
        DynamicControlMesh,
        DynamicSubDRestoreMesh,
        DynamicControlRestoreMesh,
        StaticNURBSBrepMesh,
        DynamicNURBSBrepMesh,
        BrepCrossHatchMesh,
        ConstraintMesh,
        ControlPolygonMesh,
        NormalsOfBrepMesh,
        SketchCurvesAndPointsMesh,
        SketchCurvatureMesh,
        TriangularMesh,
        SketchKnotMesh,
        BrepPolygonEdges,
        BrepCurves
    };

    public enum OperationGeometryType
    {
        Unknown = 0,
        NURBSBrep = 1,
        PolygonalMesh = 2,
        SubdividedMesh = 3
    }

    public enum SnappingTypes
    {
        ClosestPointSnap = 0,
        NormalPointSnap = 1,
        NoSnap = 2,
    }
}

/*
 * Persisted enum naming each display mesh slot that IUpdatePlatformMeshes creates, updates, splits
 * and joins. The slots cover static and dynamic control, subdivision and NURBS meshes together
 * with their restore data, as well as sketch, section, curve and overlay meshes.
 */
using System;
using Persistence = Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SubCommands
{
    //persisted must never be changed or reorder values
    [Serializable]
    [Persistence.PersistedEnum("psiw.subcommands.meshtypes")]
    public enum MeshTypes
    {
        StaticControlMesh,            //mesh to display control. subd reused 
        StaticSubDMesh,
        DynamicSubDMesh,
        DynamicControlMesh,
        DynamicSubDRestoreMesh,       //for subd object 
        DynamicControlRestoreMesh,       //for subd object 
        StaticNURBSBrepMesh,
        DynamicNURBSBrepMesh,
        BrepCrossHatchMesh,
        ConstraintMesh,
        ControlPolygonMesh,
        NormalsOfBrepMesh,

        /// <summary>
        /// The first twelve members take the implicit values 0 through 11, so NormalsOfBrepMesh is
        /// 11 and the explicit numbering continues at 12 with no gap and no clash.
        /// </summary>
        SketchCurvesAndPointsMesh = 12,
        SketchCurvatureMesh = 13,
        SketchPrimitivesMesh = 14,
        TriangularMesh = 15,
        SketchKnotMesh = 16,
        BrepPolygonEdges = 17,
        BrepCurves = 18,
        ConstructionPlaneAxii = 19,
        SketchDimensionsAndConstraintsMesh = 20,
        SketchSectionMesh = 21,
        SketchFrozenSectionMesh = 22,
        SilhouetteCurvesMesh = 23,
		CameraMesh = 24,
    }
}

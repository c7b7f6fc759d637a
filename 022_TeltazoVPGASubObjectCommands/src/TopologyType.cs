/*
 * Flag values naming the kinds of sub-object a selection can hold. Each kind has one bit, so kinds
 * combine with bitwise or.
 */
using System;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    [Flags]
    public enum TopologyType
    {
        None = 0,
        DimensionVertices = 1<<0, // independent of contextual type

        PolyVertices = 1 << 1,
        PolyEdges = 1<<2,
        PolyFaces = 1<<3,
        
        SketchVertices = 1 << 4,
        SketchSegments = 1 << 5,

        BrepFaces = 1 << 6,
        BrepEdges = 1 << 7,
        BrepOuterLoops = 1 << 8,
        BrepPatches = 1 << 9,
        BrepVolumes = 1 << 10,

        MeshVertices = 1 << 11,
        MeshEdges = 1 << 12,
        MeshFaces = 1 << 13,
        /// <summary>
        /// Per-family groups; AllPolyTopology is 2 | 4 | 8 = 14.
        /// </summary>
        AllPolyTopology = PolyVertices | PolyEdges | PolyFaces,
        AllSketchTopology = SketchVertices | SketchSegments,
        AllBrepTopology = BrepFaces | BrepEdges | BrepOuterLoops | BrepPatches | BrepVolumes,
        AllMeshTopology = MeshVertices | MeshEdges | MeshFaces,
        /// <summary>
        /// Covers bits 1 through 13 but not DimensionVertices, which gives 16382.
        /// </summary>
        AllTopology = AllPolyTopology | AllSketchTopology | AllBrepTopology | AllMeshTopology
    };
}

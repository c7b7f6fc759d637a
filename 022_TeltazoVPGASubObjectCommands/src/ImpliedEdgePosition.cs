using System;
using System.ComponentModel;
using Teltazo.SolidsSharp.Brep;

namespace Teltazo.VPGASubObjectCommands
{
	/// <summary>
	/// This enum defines how to connect edges with a face over a subset of a face's vertices
	/// </summary>
	[Serializable]
	public enum ImpliedEdgePosition {
		/// <summary>
		/// The new edge is placed after the start face vertex and before
		/// the original edge's first vertex.
		/// </summary>
		AfterStartVertex = 0,

		/// <summary>
		/// The new edge is placed before the end face vertex and after
		/// the original edge's second vertex.
		/// </summary>
		BeforeEndVertex = 1,

		/// <summary>
		/// The new edge is placed opposite of the direction that the original edge vertices face.
		/// </summary>
		OppositeSide = 2
	}

    /// <summary>
    /// A serialized value is stored by its ordinal, so the members should keep their order.
    /// </summary>
    [Serializable]
    public enum InternalDisplayMode
    {
        ControlMesh,
        SubDMesh,
        SubDCage
    }

    /// <summary>
    /// The enum definition for declaring the normal computation query type
    /// </summary>
    [TypeConverter(typeof(EnumTypeConverter))]
    [Serializable]
    public enum IwNormalComputationType
    {
        /// <summary>
        /// Only AreaWeighted has an explicit value; each member after it counts up from zero by
        /// one.
        /// </summary>
        AreaWeighted = 0,
        NonWeighted,
        EachVertexSelFaces,
        EachVertexAllFaces,
        ReferenceSurfaceNormal
    }

    /// <summary>
    /// The enum definition for declaring the type of grouping to perform
    /// on a set of PolyEdges.
    /// </summary>
    [Serializable]
    public enum IwPolyEdgeGroupingType
    {
        /// <summary>
        /// Starts at zero, so a default-initialized field means no grouping.
        /// </summary>
        NoGrouping = 0,
        VertexAdjacencyByTypeGrouping
    }

    /// <summary>
    /// The enum definition for declaring the type of grouping to perform
    /// on a set of PolyFaces.
    /// </summary>
    [TypeConverter(typeof(EnumTypeConverter))]
    [Serializable]
    public enum IwPolyFaceGroupingType
    {
        /// <summary>
        /// The other members follow NoGrouping as 1, 2 and 3.
        /// </summary>
        NoGrouping = 0,
        EdgeGrouping,
        NonCreaseGrouping,
        MirrorCrossing
    }
}

/*
 * Enumerations for building fillets: cross-section and shape choices, radius blending laws, solver
 * and surface generator kinds, the roles of generated edges, vertices and geometry, corner
 * classes, processing stages, and status and error codes. Several of the serializable ones carry
 * fixed explicit values. Where the first member is an unknown or none state, a field left at its
 * default reads as that state.
 */
using System;

namespace Teltazo.SolidsSharp.Fillet
{
    [Serializable]
	[PersistedEnum("psiw.solidsharp.fillet.filletcrosssectiontype")]
	public enum FilletCrossSectionType
	{
		/// <summary>
		/// Values are explicit, 0 to 5, and the type is serializable, so a stored number maps back
		/// by value; renumbering changes what old data means.
		/// </summary>
		CircularArc = 0, 
		ApproxArc = 1, 
		Chamfer = 2, 
		G1Continuity = 3, 
		G2Continuity = 4, 
		G3Continuity = 5
	}

    [Serializable]
	[PersistedEnum("psiw.solidsharp.fillet.filletlawblending")]
	public enum FilletLawBlending
	{
		InterpolateRadii, 
		CubicBlendRadii
	}

    [Serializable]
	[PersistedEnum("psiw.solidsharp.fillet.filletobjecttype")]
	public enum FilletObjectType
	{
		/// <summary>
		/// None is -1 so the object kinds keep 0, 1 and 2; a default FilletObjectType is therefore
		/// Vertex, not None.
		/// </summary>
		None = -1, 
		Vertex = 0, 
		Edge = 1, 
		Face = 2
	}

    [Serializable]
	[PersistedEnum("psiw.solidsharp.fillet.filletshapetype")]
	public enum FilletShapeType
	{
		ConstantRadius = 0, 
		ConstantDistance = 1, 
		VariableRadius = 2
	}

	public enum IwBoundaryTrimmingType
	{
		IW_BT_NONE, 
		IW_BT_MINIMAL, 
		IW_BT_MAXIMAL, 
		IW_BT_BEVEL, 
		IW_BT_BLEND, 
		IW_BT_INT_SIDEFACE
	}

	public enum IwFilStatus
	{
		/// <summary>
		/// Unprocessed is 0, so a status field left at its default reads as Unprocessed.
		/// </summary>
		Unprocessed, 
		Processed, 
		Failure, 
		SurfaceIntersectionFailure, 
		EndPointDropFailure, 
		ToBeSqueezed, 
		CubicRailRailInterpolate, 
		SolverNotConverge, 
		ToBeDeleted, 
		SurfTracingFailure, 
		SelfIntHandlingFailure, 
		SurfSkinningFailure
	}

	public enum IwFilletCornerType
	{
		/// <summary>
		/// Unknown comes first here (0), whereas the edge and vertex type enums below put it last,
		/// so their defaults are IW_FE_BLENDING_RAIL and IW_FV_FILLET_X_FILLET.
		/// </summary>
		IW_FCR_UNKNOWN, 
		IW_FCR_OPEN, 
		IW_FCR_DEGENERATE, 
		IW_FCR_1_x_1, 
		IW_FCR_2_x_2, 
		IW_FCR_3_x_2, 
		IW_FCR_3_x_2_MIXED, 
		IW_FCR_4_x_2, 
		IW_FCR_4_x_3, 
		IW_FCR_N_x_1_CLOSED, 
		IW_FCR_N_x_1, 
		IW_FCR_N_x_N, 
		IW_FCR_N_x_N_CONVEX, 
		IW_FCR_N_x_N_CONCAVE
	}

	public enum IwFilletEdgeType
	{
		IW_FE_BLENDING_RAIL, 
		IW_FE_CROSS_SECTION, 
		IW_FE_CLIFF_RAIL, 
		IW_FE_FILLET_END, 
		IW_FE_FILLET_X_FILLET, 
		IW_FE_FILLET_X_SIDE_FACE, 
		IW_FE_ON_EDGE, 
		IW_FE_ON_EXTEND_EDGE, 
		IW_FE_PRECOMPUTED, 
		IW_FE_RAIL, 
		IW_FE_RAIL_EXTENSION, 
		IW_FE_RAIL_RAIL_INTERPOLATION, 
		IW_FE_SETBACK_RAIL, 
		IW_FE_SPLIT_FACE, 
		IW_FE_TOPO_EDGE_ON_SIDE_FACE, 
		IW_FE_UNKNOWN
	}

	public enum IwFilletErrorType
	{
		/// <summary>
		/// Codes are grouped by hundreds: corner failures are 1 to 5, edge failures 101 to 104 and
		/// execution failures 201 to 204; 0 has no name.
		/// </summary>
		CornerUnableToMakeTopology = 1, 
		CornerVertexComputationFailure = 2, 
		CornerTopologyAdjustmentFailure = 3, 
		CornerEdgeComputationFailure = 4, 
		CornerGeometryComputationFailure = 5, 
		EdgeUnableToTrimRailCurve = 101, 
		EdgeSurfaceComputationFailure = 102, 
		UnableToProcessRollover = 103, 
		EdgeFilletFaceCreation = 104, 
		ExecErrorSewingFillets = 201, 
		ExecErrorSewingToOriginalBrep = 202, 
		ExecErrorCreatingFilletBrep = 203, 
		ExecEdgesWithMoreThanTwoFaces = 204
	}

	public enum IwFilletGeomType
	{
		IW_FG_DEFAULT, 
		IW_FG_BLENDS, 
		IW_FG_CLIFF_ROLLOVER, 
		IW_FG_TANGENT_ROLLOVER, 
		IW_FG_CLIFF_SIDE_PATCH, 
		IW_FG_GAP_FILLER, 
		IW_FG_CORNER_FILLET, 
		IW_FG_SURFACE
	}

	public enum IwFilletSolverType
	{
		Unknown, 
		ConstantRadius, 
		VariableRadius, 
		SurfaceSurface, 
		MultipleSurfaceSurface, 
		ConstantDistanceSurfaceSurface, 
		VariableRadiusSurfaceSurface, 
		ConstantDistance, 
		CurveBased, 
		ConstRadiusAssisted, 
		VariableRadiusWithSpine
	}

	public enum IwFilletStageType
	{
		/// <summary>
		/// None is 0, the default, ahead of the stages numbered 1 to 5.
		/// </summary>
		None = 0, 
		CreatedFilletBrep = 1, 
		TopologyInsertion = 2, 
		GlobalMerge = 3, 
		LocalMerge = 4, 
		LocalSewAndClean = 5
	}

	public enum IwFilletSurfaceGeneratorType
	{
		Unknown,
		/// <summary>   Default cross-sections are straight lines.  </summary>
		Linear,
		/// <summary>   Lets you swith to circular cross-sections.  </summary>
		Circular,
		BlendCurve
	}

	public enum IwFilletVertexType
	{
		IW_FV_FILLET_X_FILLET, 
		IW_FV_FILLET_X2_FILLETS, 
		IW_FV_MATE, 
		IW_FV_ON_VERTEX, 
		IW_FV_ON_CROSS_SECTION, 
		IW_FV_CLIFF_RAIL_X_EDGE, 
		IW_FV_RAIL_END, 
		IW_FV_RAIL_X_RAIL, 
		IW_FV_RAIL_X_EDGEUSE, 
		IW_FV_RAIL_X_VERTEX, 
		IW_FV_RAIL_X_EXTENDED_EDGEUSE, 
		IW_FV_SETBACK, 
		IW_FV_UNKNOWN
	}

	public enum IwSeltIntersectionHandlingType
	{
		Unknown,
		Smoothing,
		Blending
	}

	public enum IwTerminalPointType
	{
		IW_TP_INTERIOR_POINT, 
		IW_TP_G1_POINT, 
		IW_TP_SURFACE_BOUNDAY_POINT
	}

}

/*
 * Enumerations for polygon and subdivision meshes: constraint kinds with display descriptions,
 * edge and vertex sharpness, subdivision styles and types, Boolean operations, face splitting,
 * parent, corner and side kinds, and bit-valued edge and vertex classifications. Members tagged
 * with Description carry display text read through System.ComponentModel, and that text may differ
 * from the member name.
 */
using System;
using System.ComponentModel;

namespace Teltazo.SolidsSharp.Polygon
{

	[Serializable]
	[PersistedEnum("psiw.solidsharp.polygon.constrainttype")]
	public enum ConstraintType
	{
		[Description("Perpendicular")]
		Perpendicular, 
		[Description("Parallel")]
		Parallel,
		// Further types used by callers, appended so the stored values above stay.
		None,
		General,
		ReferenceConstraintTo,
		CFSystem,
		SetRelative
	}

	/// <summary>
	/// Values are 0, 1 and 10, so 2 to 9 have no name; VertexSharpnessMask also uses 10 for
	/// infinitely sharp.
	/// </summary>
	public enum EdgeSharpnessMask
	{
		k_Smooth, 
		k_Sharp = 1, 
		k_InfinitelySharp = 10
	}

	[PersistedEnum("psiw.solidsharp.polygon.edgesubdstyle")]
	public enum EdgeSubDStyle
	{
		Smooth, 
		Crease
	}

	[Serializable]
	[PersistedEnum("psiw.solidsharp.polygon.facesubdstyle")]
	public enum FaceSubDStyle
	{
		QuadDominant,
		TriDominant,
		Planar
	}

	public enum IwFindBigAreaFacesOnBrepStandard
	{
		UseSmallestFaceArea, 
		UseAverageFaceArea
	}

	[Serializable]
	[PersistedEnum("psiw.solidsharp.polygon.iwmagnitudetype")]
	public enum IwMagnitudeType
	{
		Natural, 
		Relative, 
		Absolute
	}

	public enum IwPolyBooleanOperationType
	{
		Union, 
		Intersection, 
		Difference, 
		Merge, 
		PartialMerge, 
		ExtractSeparate
	}

	/// <summary>
	/// TrianglesAndQuadsOnly is 3, the sum of TrianglesOnly 1 and QuadsOnly 2, though the enum has
	/// no Flags attribute.
	/// </summary>
	public enum IwPolyBrepFaceType
	{
		Unknown = 0,
		TrianglesOnly = 1,
		QuadsOnly = 2,
		TrianglesAndQuadsOnly = 3,
		NSided = 4
	}

	public enum IwSSComputationalType
	{
		IncludedInResult = 0,
		ComputationOnly = 1
	}

	/// <summary>
	/// Members are powers of two and OnAnySymmetryPlane is 224 = 32 + 64 + 128. Without Flags,
	/// ToString of a combination such as 96 gives the number, not the names.
	/// </summary>
	public enum IwSSEdgeType
	{
		UnknownEdgeType = 0,
		Boundary = 1,
		InteriorOfQuad = 2,
		InteriorOfTriangle = 4,
		TriQuadBoundary = 8,
		PlanarSurfaceBoundary = 16,
		OnSymmetryPlaneX = 32,
		OnSymmetryPlaneY = 64,
		OnSymmetryPlaneZ = 128,
		OnAnySymmetryPlane = 224
	}

	/// <summary>
	/// NoSplitting is 0, the default.
	/// </summary>
	public enum IwSSFaceSplitType
	{
		NoSplitting,
		QuadSplit,
		TriSplit,
		TriSplitOptimized,
		HorizontalSpit,
		VerticalSplit,
		EdgeSplittingOnly,
		CentroidSplitting,
		TVertexFaceSplit
	}

	public enum IwSSFaceType
	{
		Quad,
		Tri,
		Planar,
		NSided,
		TriOptimized,
		TVertexFace
	}

	public enum IwSSParentType
	{
		Unknown,
		Vertex,
		Edge,
		Face
	}

	public enum IwSSQuadCornerType
	{
		BottomLeft,
		BottomRight,
		TopLeft,
		TopRight
	}

	public enum IwSSQuadSideType
	{
		Bottom,
		Right,
		Top,
		Left
	}

	/// <summary>
	/// Combined names are ORs: XY 768 = 256|512, YZ 1536 = 512|1024 and XZ 1280 = 256|1024.
	/// OnSymmetryPlaneXYZ and OnAnySymmetryPlane both equal 1792, so ToString may return either
	/// name.
	/// </summary>
	[Flags]
	public enum IwSSVertexType
	{
		UnknownVertexType = 0,
		InteriorOfQuad = 1,
		InteriorOfTriangle = 2,
		TriQuadBoundary = 4,
		PlanarSurfaceBoundary = 8,
		Dart = 16,
		Corner = 32,
		Crease = 64,
		TVertex = 128,
		OnSymmetryPlaneX = 256,
		OnSymmetryPlaneY = 512,
		OnSymmetryPlaneZ = 1024,
		OnSymmetryPlaneXY = 768,
		OnSymmetryPlaneYZ = 1536,
		OnSymmetryPlaneXZ = 1280,
		OnSymmetryPlaneXYZ = 1792,
		OnAnySymmetryPlane = 1792
	}

	/// <summary>
	/// Attribute ids of the subdivision attributes on poly faces, edges and vertices.
	/// </summary>
	public enum IwPolyAttributeIDs
	{
		FaceSubD = 323,
		EdgeSubD = 324,
		VertexSubD = 327
	}

	public enum IwSelectGridSideType
	{
		TopSide,
		BottomSide,
		LeftSide,
		RightSide
	}

	[Serializable]
	public enum IwShrinkWrapType
	{
		Default = 0, 
		Offset = 1, 
		LOD = 2
	}

	/// <summary>
	/// None is last, so a default IwSubdivisionSurfaceType is PixarCatmulClark (0), not None.
	/// </summary>
	[PersistedEnum("psiw.solidsharp.polygon.iwsubdivisionsurfacetype")]
	public enum IwSubdivisionSurfaceType
	{
		PixarCatmulClark,
		DyadicTMesh,
		EquaDistant,
		WrappedQuadTriMesh,
		None
	}

	public enum MultiSurfacesConstraintType
	{
		OneSurfaceConstraint,
		TwoSurfacesConstraint,
		ParallelPlanesConstraint
	}

	[Serializable]
	[PersistedEnum("psiw.solidsharp.polygon.oneoffconstrainttype")]
	public enum OneOffConstraintType
	{
		/// <summary>
		/// Description text need not match the member: Nothing shows as CheckNone and MakeTangent
		/// as Tangent.
		/// </summary>
		[Description("CheckNone")]
		Nothing, 
		[Description("Tangent")]
		MakeTangent, 
		[Description("Perpendicular")]
		MakePerpendicular, 
		[Description("From Edge Direction")]
		FromSubDEdgeDirection, 
		[Description("TangentG2Continuity")]
		MakeTangentG2, 
		[Description("TangentG3Continuity")]
		MakeTangentG3, 
		[Description("Mixed Values")]
		MixedValues,
		// Further types used by callers, appended so the stored values above stay.
		Fixed,
		Crease,
		TypeStandard,
		TypeUnconstrained,
		// Other spellings of the values above, used by callers.
		None = Nothing
	}

	public enum TFaceHalfType
	{
		Left, 
		Right
	}

	public enum VertexSharpnessMask
	{
		k_Smooth, 
		k_Dart, 
		k_Crease, 
		k_Corner, 
		k_InfinitelySharp = 10
	}
}

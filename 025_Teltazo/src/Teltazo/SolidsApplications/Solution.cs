/*
 * Enumerations that label geometry, topology, mesh conversion, octree cells and Boolean operations
 * for the solid modelling code. They hold no behaviour of their own: the code that uses them reads
 * their names, their integer values and their attributes. Where no value is written, the first
 * member is 0. That member is also what a new field or array element of the enum holds.
 */
using Teltazo.SolidsSharp.Core;
using System;
namespace Teltazo.SolidsApplications
{
	[Serializable]
	public enum IwMTNEdgeShapeType
	{
	Unknown,
	Linear,
	Circular,
	NURBS
}
}
namespace Adjacency
{
	internal enum StageKind
	{
	Start,
	Middle,
	End,
	Finish
}
}
namespace Adjacency
{
	internal enum RoutingMode
	{
	Direct,
	Relayed,
	Buffered,
	Queued
}
}
namespace Adjacency
{
	internal enum ToggleState
	{
	Disabled,
	Enabled
}
}
namespace Teltazo.SolidsApplications
{
	[Serializable]
	public enum IwMTNConversionType
	{
	OrganicSubDMesh,
	MechanicalSubDMesh,
	MechanicalTriangleMesh
}
}
namespace Teltazo.SolidsApplications
{
	[Serializable]
	public enum IwMTNConversionSetting
	{
	VeryTight,
	Tight,
	Medium,
	Loose,
	VeryLoose,
	SuperLoose,
	ExtremeLoose,
	IncredibleLoose,
	FixedKnot
}
}
namespace Teltazo.SolidsApplications
{
	[Serializable]
	public enum IwMTNFaceGroupType
	{
	QuadGroup,
	TriangleGroup
}
}
namespace Teltazo.SolidsApplications
{
	[Serializable]
	public enum IwMTNFaceShapeType
	{
	Unknown,
	Planar,
	Extrude,
	Cylindrical,
	Conical,
	Blend,
	Blendcorner,
	Spherical,
	Ruled,
	Quadpatch,
	TriangleInsideQuads,
	FiveSidedpatch
}
}
namespace Teltazo.SolidsApplications
{
	[Serializable]
	public enum IwMTNQuadFilletType
	{
	Unknown,
	NotAFillet,
	FilletEdgeBoundary,
	FilletEdgeInterior,
	FilletCornerInterior,
	FilletCornerBoundary,
	FilletCornerCorner
}
}
namespace Teltazo.SolidsApplications
{
	[Serializable]
	public enum IwMTNBuildPhase
	{
	BuildSurfacesForFaces,
	BuildSurfacesFromPoints,
	RebuildSurfacesForFaces
}
}
namespace Teltazo.SolidsApplications
{
	[Serializable]
	public enum IwCreateSurfacesOrderType
	{
	CreateSurfacesSmallToBig,
	CreateSurfacesBigToSmall
}
}
namespace Teltazo.SolidsApplications
{
	[Serializable]
	public enum IwCompositeEdgeType
	{
	Tangent,
	Intersection
}
}
namespace Teltazo.BrepOperations
{
	public enum Classification
	{
	Inside,
	Outside,
	Coincident,
	CoincidentOutside,
	CoincidentInside
}
}
namespace Teltazo.BrepOperations
{
	public enum Operation
	{
	None,
	[System.ComponentModel.Description("Find Points of Maximal Coincident Distance")]
	FindPointsOfMaximalCoincidence,
	[System.ComponentModel.Description("Diff")]
	Diff,
	[System.ComponentModel.Description("Union")]
	Union,
	[System.ComponentModel.Description("Intersection")]
	Intersection,
	Triangulate
}
}
namespace Teltazo.SolidsApplications
{
	public enum TopologyToCheck
	{
	None = 0,
	LaminaEdges = 1,
	ZeroLengthEdges = 2,
	DegenerateFaces = 4,
	OverlappingFaces = 8,
	SelfintersectingFaces = 16
}
}
namespace Teltazo.SolidsApplications
{
	public enum SubDConversionType
	{
	StandardNurbs = 0,
	OneToOnePlanar = 1,
	OneToOneNurbs = 2,
	HardSurface = 3
}
}
namespace Teltazo.SolidsApplications
{
	/// <summary>
	/// A type converter is attached to this enum, and each member carries a Description string for
	/// display.
	/// </summary>
	[System.ComponentModel.TypeConverterAttribute(typeof(Teltazo.SolidsSharp.Brep.EnumTypeConverter))]
	public enum SubDCageProblem
	{
	[System.ComponentModel.Description("Check Everything")]
	CheckEveryThing,
	[System.ComponentModel.Description("More than 5 Sided Faces")]
	MoreThan5SidedFaces,
	[System.ComponentModel.Description("Concave Faces")]
	ConcaveFaces,
	[System.ComponentModel.Description("Overlapping Faces")]
	OverlappingFaces,
	[System.ComponentModel.Description("Zero Length Edges")]
	ZeroLengthEdges,
	[System.ComponentModel.Description("Very Short Edges")]
	VeryShortEdges,
	[System.ComponentModel.Description("Twisted Faces")]
	TwistedFaces,
	[System.ComponentModel.Description("Very Small Faces")]
	VerySmallFaces,
	[System.ComponentModel.Description("Triangles")]
	Triangles,
	[System.ComponentModel.Description("Open Edges")]
	OpenEdges,
	[System.ComponentModel.Description("Sharp Edges")]
	SharpEdges,
	[System.ComponentModel.Description("High Valence Vertices")]
	HighValenceVertices,
	[System.ComponentModel.Description("No Geometry")]
	NoGeometry
}
}
namespace Teltazo.SolidsApplications
{
	public enum RotationType
	{
	Rotate90By = 0,
	Rotate180By = 1,
	Rotate60By = 2
}
}
namespace Teltazo.SolidsApplications
{
	public enum OptimizationType
	{
	CompatOrientationExtrinsic4 = 0,
	CompatOrientationIntrinsic4 = 1
}
}
namespace Teltazo.SolidsSharp.Polygon
{
	public enum IwPolyVertexClass
	{
	IW_PVC_NOT_COMPUTED = 0,
	IW_PVC_UNKNOWN = 1,
	IW_PVC_SIMPLE = 2,
	IW_PVC_BOUNDARY = 3,
	IW_PVC_INTERIOR = 4,
	IW_PVC_CORNER = 5
}
}
namespace Teltazo.SolidsApplications
{
	public enum IwQuadWrapContainObjectType
	{
	IW_SW_POLYLINES = 0,
	IW_SW_POLYBREP = 1,
	IW_SW_MESH = 2
}
}
namespace Teltazo.SolidsApplications
{
	public enum GridBoxType
	{
	IW_UNKNOWN_BOX = 0,
	IW_BOUNDARY_BOX = 1,
	IW_OUTSIDE_BOX = 2,
	IW_INSIDE_BOX = 3,
	IW_INNERLOOP_BOX = 4,
	IW_BOUNDARY_INSIDE_SHARE_BOX = 5,
	IW_OBJECT_BOX = 6
}
}
namespace Teltazo.SolidsApplications
{
	public enum BoxFaceDirection
	{
	xMax,
	xMin,
	yMax,
	yMin,
	zMax,
	zMin
}
}
namespace Teltazo.SolidsApplications
{
	public enum BoxCorner
	{
	XPlusYPlusZ,
	XPlusYMinusZ,
	XMinusYPlusZ,
	XMinusYMinusZ,
	XPlusYZPlus,
	XPlusYZMinus,
	XMinusYZPlus,
	XMinusYZMinus,
	XYPlusZPlus,
	XYPlusZMinus,
	XYMinusZPlus,
	XYMinusZMinus
}
}
namespace Teltazo.SolidsApplications
{
	public enum IwOccChildPosition
	{
	MinXMinYMinZ,
	MinXMinYMaxZ,
	MinXMaxYMinZ,
	MinXMaxYMaxZ,
	MaxXMinYMinZ,
	MaxXMinYMaxZ,
	MaxXMaxYMinZ,
	MaxXMaxYMaxZ,
	NoParent
}
}
namespace Teltazo.SolidsApplications
{
	public enum IwOccTreeEdgeType
	{
	MinXMinY,
	MinXMaxY,
	MaxXMaxY,
	MaxXMinY,
	MinYMinZ,
	MinYMaxZ,
	MaxYMinZ,
	MaxYMaxZ,
	MinXMaxZ,
	MinXMinZ,
	MaxXMaxZ,
	MaxXMinZ
}
}
namespace Teltazo.SolidsApplications
{
	public enum IwOccTreeNodeClassification
	{
	None,
	Boundary,
	OutsideObject,
	InsideObject,
	ContainsFaces
}
}
namespace Teltazo.SolidsApplications
{
	public enum IwOccTreeVertexType
	{
	MinXMinYMinZ,
	MinXMinYMaxZ,
	MinXMaxYMinZ,
	MinXMaxYMaxZ,
	MaxXMinYMinZ,
	MaxXMinYMaxZ,
	MaxXMaxYMinZ,
	MaxXMaxYMaxZ
}
}
namespace Teltazo.SolidsApplications
{
	public enum AreaType
	{
	Unknown,
	ThreeSided,
	FourSided,
	FiveSided,
	FourSidedNatural,
	FourSidedWithCorner
}
}
namespace Teltazo.SolidsApplications
{
	public enum IwOccSideType
	{
	MinYSide,
	MaxYSide,
	MinXSide,
	MaxXSide,
	MinZSide,
	MaxZSide
}
}

using System;

namespace Teltazo.SolidsSharp.Core
{
	public enum IwPeriodicExtentIntersectionType
	{
		AreDisjoint,
		NoIntersection = AreDisjoint,
		SingleRegionIntersection,
		SinglePointIntersection,
		IntersectionAtTwoPoints,
		IntersectsOnTwoRegions,
		IntersectsOnOneRegionAndOnePoint
	}

	public enum IwPointClassType
	{
		Unknown,
		Region,
		Face,
		Edge,
		Vertex,
		Point,
		Curve,
		Surface,
		Edgeuse,
		Vertexuse,
		// Other spellings of the values above, used by callers.
		Unclassified = Unknown,
		Undefined = Unknown,
		// A point off the face: face classification leaves it Unknown.
		External = Unknown,
		Other = Unknown
	}

	public enum IwPointClassification
	{
		Inside,
		Outside,
		On
	}

	/// <summary>
	/// Serializable enums persist by numeric value, so reordering or renumbering members changes
	/// how stored data reads back.
	/// </summary>
	[Serializable]
	public enum IwPolarBoxState
	{
		/// <summary>
		/// Uninitialized is 0, so a default-constructed value reads as uninitialized.
		/// </summary>
		Uninitialized = 0, 
		SinglePoint = 1, 
		CircularArc = 2, 
		RegionOfSphere = 3, 
		Unbounded = 4
	}

	public enum IwPolygonFileType
	{
		RawTriangles,
		ASCIIStlFile,
		BinaryStlFile
	}

	public enum IwProjectionType
	{
		Parallel,
		Perspective
	}

	/// <summary>
	/// Flags enum: each value is one bit, so a point outside several planes combines them. AllBits
	/// (63) is the OR of all six plane bits, 1+2+4+8+16+32.
	/// </summary>
	[Serializable, Flags]
	public enum IwPseudoBoxClassificationFlags
	{
		NoBits = 0,
		OutsideMinXPlane = 1,
		OutsideMaxXPlane = 2,
		OutsideMinYPlane = 4,
		OutsideMaxYPlane = 8,
		OutsideMinZPlane = 16,
		OutsideMaxZPlane = 32,
		AllBits = 63
	}

	[Serializable]
	public enum IwRelationCardinalityType
	{
		OneToOne = 0, 
		OneToMany = 1, 
		ManyToOne = 2, 
		ManyToMany = 3
	}

	/// <summary>
	/// Explicit values run from 0 to 4; adding a member at the end keeps existing numbers stable.
	/// </summary>
	public enum IwSolutionRequestedType
	{
		Single = 0, 
		OnlyOne = Single,
		FirstOrBest = Single,
		SingleMinimum = Single,
		BestAnswerOnly = Single,
		Any = Single,
		LowestDimension = 1, 
		All = 2, 
		FindAmbiguities = 3, 
		Nodes = 4
	}

	public enum IwSolutionType
	{
		Unknown,
		NodesOnly,
		SingleValue,
		RangeOfValues
	}

	public enum IwSolverOperationType
	{
		Intersect,
		IntersectWireframe,
		IntersectionTest,
		Minimize,
		Maximize,
		Normalize,
		AtGivenDistance,
		DirectedAtGivenDistance,
		FindSomething,
		RayFire,
		PlaneIntersect,
		PlaneClassify,
		SignedDirectedMinimize3D,
		SignedDirectedMinimize,
		DirectedMinimize,
		DirectedMaximize,
		ProjectedMinimize,
		ProjectedMaximize,
		ProjectedIntersect,
		AngleMinimize,
		SignedAngleMinimize,
		ProjectedTangency,
		SignedPivotMinimize,
		FilletSolve,
		MinimizeOnOffset,
		MinimizeWithNormal,
		RayfireWithNormal,
		/// <summary>
		/// Drop a point onto the object: like Minimize, but only answers within the distance
		/// tolerance (the point lies on the object) count.
		/// </summary>
		Drop,
		/// <summary>
		/// Minimize that may also answer with tree nodes when Nodes are requested.
		/// </summary>
		Neighbor,
		/// <summary>
		/// Normalize for surfaces that give no second derivatives.
		/// </summary>
		NormalizeWithoutDerivatives,
		/// <summary>
		/// Only tells whether the tolerance-grown boxes overlap; no numeric solve.
		/// </summary>
		AreDisjointFast,
		// Other spellings of the values above, used by callers.
		Closest = Minimize,
		Locate = Drop
	}

	public enum IwSortKeyType
	{
		BySolutionValue,
		ByFirstParameter,
		ByValueWithParameter,
		ByFirstTwoParameters,
		ByAllParameters
	}

	/// <summary>
	/// Success is 0, the default value of the enum.
	/// </summary>
	public enum IwStatus
	{
		Success,
		Error,
		/// <summary>
		/// Part of the work was done (e.g. a split was made).
		/// </summary>
		PartialSuccess,
		// Other spellings of the values above, used by callers.
		ProceedStatus = Success,
		IW_SUCCESS = Success,
		IW_SS_OK = Success,
		IW_SPA_SUCCESS = Success,
		OK = Success,
		NO_ERROR = Success
	}

	[Serializable]
	[PersistedEnum("psiw.solidsharp.core.iwsymmetrytype")]
	public enum IwSymmetryType
	{
		NoSymmetry,
		ZSymmetry,
		ZXSymmetry,
		ZXYSymmetry,
		RotationalSymmetry
	}

	public enum IwTessStepTestResultType
	{
		AcceptStep,
		CutStep,
		IncreaseStep,
		Untested
	}

	[Serializable]
	[PersistedEnum("psiw.solidsharp.core.iwtexturealphasource")]
	public enum IwTextureAlphaSource
	{
		None, 
		RGBIntensity, 
		Black
	}

	[Serializable]
	[PersistedEnum("psiw.solidsharp.core.iwtexturemaptype")]
	public enum IwTextureMapType
	{
		None, 
		Planar, 
		Spherical, 
		Cylindrical, 
		Box, 
		Face, 
		UV, 
		Environment
	}

	[Serializable]
	[PersistedEnum("psiw.solidsharp.core.iwtextureuse")]
	public enum IwTextureUse
	{
		Standard = 0, 
		ShadowMap = 1, 
		LightMap = 2, 
		SphericalReflectionMap = 3, 
		SphereReflectionMap = 4, 
		BumpNormalMap = 5
	}

	/// <summary>
	/// Numbering starts at 1, so the default value 0 of this enum names no member.
	/// </summary>
	public enum IwThrowExceptions
	{
		ComputationError = 1,
		InvalidData = 2,
		InvalidNullObject = 3,
		UnhandledCase = 4,
		InvalidMethodCall = 5
	}

	/// <summary>
	/// Values are explicit and not contiguous; code may compare or store these numbers, so keep
	/// each one fixed.
	/// </summary>
	[Serializable]
	[PersistedEnum("psiw.solidsharp.core.iwtopologytype")]
	public enum IwTopologyType
	{
		IwFace = 16002,
		IwLoop = 16003,
		IwLoopuse = 16004,
		IwEdgeuse = 16005,
		IwVertexuse = 16006,
		IwBrep = 16011,
		IwRegion = 16012,
		IwShell = 16013,
		IwEdge = 16016,
		IwFaceuse = 16022
	}

	public enum IwValidityCheckType
	{
		CheckNone,
		CheckAll,
		CheckDefinition,
		CheckForSelfIntersection,
		CheckForCusps,
		CheckForNotBeingSmooth
	}

	/// <summary>
	/// Each flag is one bit of a 16-bit range; AllBits (65535) is every bit from 1 through 32768
	/// set.
	/// </summary>
	[Flags, Serializable]
	[PersistedEnum("psiw.solidsharp.core.listnodebitflags")]
	public enum ListNodeBitFlags
	{
		NoBits = 0,
		SelectionBitFlag = 1,
		NotVisibleBitFlag = 2,
		NotSelectableBitFlag = 4,
		OnSymmetryPlaneZBitFlag = 8,
		SubDCornerBitFlag = 16,
		ConstrainedToReferenceBitFlag = 32,
		NonValence4BitFlag = 64,
		WasModifiedBitFlag = 128,
		FrozenBitFlag = 256,
		OnSymmetryPlaneXBitFlag = 512,
		OnSymmetryPlaneYBitFlag = 1024,
		IsMirroredFlag = 2048,
		SelectionBit12BitFlag = 4096,
		SelectionBit13BitFlag = 8192,
		HideBitFlag = 16384,
		ConstrainedToOpenMeshEdgeBitFlag = 32768,
		AllBits = 65535
	}

	/// <summary>
	/// Success is 0, the default value of the enum.
	/// </summary>
	public enum ReturnStatus
	{
		Success,
		Failure
	}
}

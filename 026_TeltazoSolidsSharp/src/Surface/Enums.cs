/*
 * Surface enumerations for B-spline forms, local shape, seam and pole location, parameter sides
 * and directions, boundaries, and trim and intersection-curve kinds. Two plain structs each pair
 * an int with a topology object reference; the vertexuse one also holds two 2D vectors.
 */
using System;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Surface
{
	[Serializable]
	public enum IwBSplineSurfaceForm
	{
		/// <summary>
		/// Unspecified is 9, not 0, so a default IwBSplineSurfaceForm reads as PlaneSurf.
		/// </summary>
		PlaneSurf, 
		CylindricalSurf, 
		ConicalSurf, 
		SphericalSurf, 
		SurfOfRevolution, 
		RuledSurf, 
		GeneralizedCone, 
		QuadricSurf, 
		SurfOfLinearExtrusion, 
		Unspecified,
		Polynomial,
		// Last, so that the values stored before it keep their numbers.
		ToroidalSurf
	}

	public struct IwCurveListRef
	{
		public int m_lNext;

		public IwAObject m_pEU;
	}

	[Serializable]
	public enum IwLocalSurfaceType
	{
		Planar, 
		Elliptical, 
		Hyperbolic, 
		Cylindrical
	}

	[Serializable]
	public enum IwLocationType
	{
		Pole, 
		USeam, 
		VSeam, 
		UVSeam, 
		Interior
	}

	[Serializable]
	public enum IwParameterSide
	{
		/// <summary>
		/// None is 3, the last value, so the default is MinimumSide.
		/// </summary>
		MinimumSide, 
		MaximumSide, 
		BothSides, 
		None
	}

	[Serializable]
	public enum IwSrfParamType
	{
		/// <summary>
		/// The aliases share values: U, UDir, UParam and IW_SPT_U are 0, while V, VParam and
		/// IW_SPT_V are 1.
		/// </summary>
		UDirection, 
		VDirection,
		// Other spellings of the values above, used by callers.
		U = UDirection,
		UDir = UDirection,
		UParam = UDirection,
		IW_SPT_U = UDirection,
		V = VDirection,
		VParam = VDirection,
		IW_SPT_V = VDirection
	}

	[Serializable]
	public enum IwSurfaceBoundaryType
	{
		MinUBoundary, 
		MaxUBoundary, 
		MinVBoundary, 
		MaxVBoundary
	}

	[Serializable]
	public enum IwSurfaceSideType
	{
		OnSurfaceSide, 
		AboveSurfaceSide, 
		BelowSurfaceSide
	}

	[Serializable]
	public enum IwSurfaceSubdivisionType
	{
		/// <summary>
		/// BothDirections is 3, the OR of UDirection 1 and VDirection 2.
		/// </summary>
		None = 0, 
		UDirection = 1, 
		VDirection = 2, 
		BothDirections = 3
	}

	[Serializable]
	public enum IwTrimType
	{
		KeepPoint, 
		DeletePoint, 
		Split
	}

	[Serializable]
	public enum IwTsectCurveType
	{
		Touching, 
		Crossing, 
		Tangent, 
		Coincident, 
		NearTangent, 
		RegionBoundary
	}

	public struct IwVertexListRef
	{
		public int m_lNext;

		public IwVertexuse m_pVU;

		public IwVector2d m_vUVPoint;

		public IwVector2d m_vUVTol;
	}
}

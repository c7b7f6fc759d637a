using System;
using System.Linq;

namespace Teltazo.SolidsSharp.Construction
{
    /// <summary>
	/// 2D Boolean type flags that can be used to determine the resulting region of
	/// a 2D boolean operation between two curve regions.
	/// 
	/// @defgroup IwSolidModelingEnum2DBooleanOperationType IwSolidModeling 2D Boolean
	/// Operation Type Enum
	/// @{
	/// </summary>
	public enum Iw2DBooleanOperationType
	{
		/// <summary>
		/// Curve Region's shape after the operation represents the 2D union, or addition, 
		/// of the two input curve regions.
		/// </summary>
		Union2D,
		/// <summary>
		/// Curve Region's shape after the operation is the 2D intersection of the two input curve regions.
		/// </summary>
		Intersection2D,
		/// <summary>
		/// Curve Region's shape after the operation is the 2D difference, or subtraction, of the two input curve regions.
		/// </summary>
		Difference2D,
		/// <summary>
		/// Curve Region's shape after the operation is based on the input curve regions'
		/// shapes, but the curves have been 'combined' such that existing boundaries
		/// are joined - though meshes are not created - and the assigned GroupIDs are not
		/// altered.
		/// </summary>
		Merge2D
	}

    /// <summary>
    /// Values that can be used to specify the types of blending/offset crossboundary curves.
    /// </summary>
    public enum IwBlendCurveType
    {
        /// <summary>
        /// StarboardRight circular arcs are used in resulting surface that represent the blend boundary curves.
        /// </summary>
        PreciceCircularArc,
        /// <summary>
        /// Rational parametric curves are used in resulting surface that represent the blend boundary curves - have circular percent error.
        /// </summary>
        ApproximatedCircularArc,
        /// <summary>
        /// Cubic non-rational parametric curves are used in resulting surface that represent the blend boundary curves.
        /// </summary>
        CubicBlend,
        /// <summary>
        /// NURBS shape is used in resulting surface that represent the blend boundary curves -
        /// combining both existing and new curves into a single NURBS - but remaining
        /// non-rational.
        /// </summary>
        InterpolatingBlend,
        /// <summary>
        /// Piecewise linear line segments are used in resulting surface that represent the blend boundary curves.
        /// </summary>
        LineSegmentBlend,
        /// <summary>
        /// IwNonRateCurve is used in resulting surface that represents the blend boundary curves,
        /// combining both the existing and new curves into a single bezier curve.
        /// </summary>
        OptimizedBlend,
        /// <summary>
        /// Rational parametric curves are used in resulting Blendsurface, as opposed to circular 
        /// arcs.
        /// </summary>
        ConicBlend,
        /// <summary>
        /// These two come last, at 7 and 8, so the documented members keep their values 0 to 6.
        /// </summary>
        FilletedLineBlend,
        BlendLine
    }

    /// <summary>
    /// Values that can be used to specify the types of crossboundary curves.
    /// </summary>
    public enum IwCrossBoundaryType
    {
        /// <summary>
        /// For the crossboundary curve use a line.
        /// </summary>
        Line,
        /// <summary>
        /// For the crossboundary curve use GeometricContinuity1.
        /// </summary>
        GeometricContinuity1,
        /// <summary>
        /// For the crossboundary curve use GeometricContinuity2.
        /// </summary>
        GeometricContinuity2,
        /// <summary>
        /// For the crossboundary curve use GeometricContinuity3.
        /// </summary>
        GeometricContinuity3,
        /// <summary>
        /// For the crossboundary curve use GeometricContinuity4.
        /// </summary>
        GeometricContinuity4,
        /// <summary>
        /// For the crossboundary curve use a circle.
        /// </summary>
        Circle,
        /// <summary>
        /// For the crossboundary curve use GeometricContinuity0.
        /// </summary>
        GeometricContinuity0
    }

    /// <summary>
    /// The type of curvature inferred at a boundary of a surface.
    /// </summary>
    public enum IwCurvatureType
    {
        /// <summary>
        /// The surface boundary specified using the IwBoundary class will be G2 continuous.
        /// </summary>
        NoCurvature,
        /// <summary>
        /// The surface boundary specified using the IwBoundary class will be G2 continuous.
        /// </summary>
        G2FromSurface,
        /// <summary>
        /// The surface boundary specified using the IwBoundary class will be G3 continuous.
        /// </summary>
        G3FromSurface,
        /// <summary>
        /// The surface boundary specified using the IwBoundary class will be G2 continuous.
        /// </summary>
        G2FromCurve,
        /// <summary>
        /// The surface boundary specified using the IwBoundary class will use the curvature parameters.
        /// </summary>
        FromParameters
    }

    /// <summary>
    /// The constraint object types.
    /// </summary>
    [Flags]
    public enum IwCurveConstraintType
    {
        /// <summary>
        /// No constraint type constraint.
        /// </summary>
        None = 0,
        /// <summary>
        /// The constraint type for point on a curve.
        /// </summary>
        CurvePosition = 1,
        /// <summary>
        /// The constraint type for surface tangency normal.
        /// </summary>
        SurfaceNormal = 2,
        /// <summary>
        /// The constraint type for surface tangency field.
        /// </summary>
        SurfaceTangencyField = 4,
        /// <summary>
        /// The constraint type for surface tangency and curvature field
        /// </summary>
        SurfaceTangencyAndCurvatureField = 8
    }

    /// <summary>
    /// A plain value struct. A default instance has every field 0, and it is copied on assignment.
    /// </summary>
    public struct IwDerivMorph
    {
        public double m_dParameter;
        public double m_dTanLength;
        public double m_dRotationAroundCurveDeg;
        public double m_dRotationAlongCurveDeg;
        public double m_dRadiusOfCurvature;
        public double m_dAccelaration;
    };

    /// <summary>
    /// Describes the operation that should be performed in the IwVector::Find() function.
    /// </summary>
    public enum IwFindDoubleArrayType
    {
        /// <summary>
        /// A Find operation describing - get maximum.
        /// </summary>
        GetMax,
        /// <summary>
        /// A Find operation describing - get average.
        /// </summary>
        GetAverage,
        /// <summary>
        /// A Find operation describing - get minimum.
        /// </summary>
        GetMin,
        /// <summary>
        /// A Find operation describing - get total.
        /// </summary>
        GetTotal
    }

    /// <summary>
    /// Unlike IwCurveConstraintType this enum is not marked Flags. Its values run 0 to 7 in
    /// sequence, so they cannot be combined with a bitwise or.
    /// </summary>
    public enum IwPointConstraintType
    {
        /// <summary>
        /// Unknown point constraint type.
        /// </summary>
        None,
        /// <summary>
        /// The constraint type.
        /// </summary>
        PositionIn3D,
        /// <summary>
        /// The constraint type.
        /// </summary>
        SurfaceNormal,
        /// <summary>
        /// The constraint type.
        /// </summary>
        UPartial,
        /// <summary>
        /// The constraint type.
        /// </summary>
        VPartial,
        /// <summary>
        /// The constraint type.
        /// </summary>
        UUPartial,
        /// <summary>
        /// The constraint type.
        /// </summary>
        VVPartial,
        /// <summary>
        /// The constraint type.
        /// </summary>
        UVPartial
    }

    /// <summary>
    /// Defines the side of a surface's domain rectangle in a constraint related class.
    /// </summary>
    public enum IwSideType
    {
        /// <summary>
        /// The unknown side.
        /// </summary>
        Unknown,
        /// <summary>
        /// The umin side.
        /// </summary>
        UMinSide,
        /// <summary>
        /// The umax side.
        /// </summary>
        UMaxSide,
        /// <summary>
        /// The vmin side.
        /// </summary>
        VMinSide,
        /// <summary>
        /// The vmax side.
        /// </summary>
        VMaxSide
    }

    /// <summary>
    /// SparseSolver is 0, so it is the default.
    /// </summary>
    public enum IwSparseSolverType
    {
        SparseSolver,
        SparseLinearSolver
    }

    /// <summary>
    /// Values that can be used to specify how to distribute curves in an interopolation.
    /// </summary>
    /// <remarks>Values in this enum can be used to spline surface interpolation.</remarks>
    public enum IwSurfaceInterpolationType
    {
        /// <summary>
        /// Use values of IndividualPoint to distribute points in interior curves according to average of all curves.
        /// </summary>
        Addaptive,
        /// <summary>
        /// Use uniform distribution of points in interior curves for more stabililty, but less control.
        /// </summary>
        UniformAddaptive,
        /// <summary>
        /// points are distributed according to number of interior curves for more stability, but less control.
        /// </summary>
        NumberCurves,
        /// <summary>
        /// Use values of IndividualPoint to distribute points in interior curves according to knots of end curves.
        /// </summary>
        Knots,
        /// <summary>
        /// Use values of IndividualPoint to distribute points in interior curves according to average knot spacing.
        /// </summary>
        KnotsAddaptive
    }

    /// <summary>
    /// Values that can be used to identify the form of surface tangency to be used in this
    /// spline surface interpolation.
    /// </summary>
    public enum IwSurfaceTangencyType
    {
        /// <summary>
        /// No tangency.
        /// </summary>
        AlongSurfaceIso,
        /// <summary>
        /// Perpendicular to edge.
        /// </summary>
        PerpendicularToEdge,
        /// <summary>
        /// Average edge.
        /// </summary>
        EdgeAveraging,
        /// <summary>
        /// TargetCurve.
        /// </summary>
        UseTargetCurve
    }

    /// <summary>
    /// Only NoTangency is given a value. The rest follow in order, from EdgeSurface1 = 1 to
    /// PerpendicularToCurvature = 7.
    /// </summary>
    public enum IwTangencyType
    {
        /// <summary>
        /// It is formed as if the tangents are perpendicular to the surface.
        /// </summary>
        NoTangency = 0,
        /// <summary>
        /// Along surface u, v of first surface.
        /// </summary>
        EdgeSurface1,
        /// <summary>
        /// Along surface u, v of second surface.
        /// </summary>
        EdgeSurface2,
        /// <summary>
        /// G1 continuous from curve.
        /// </summary>
        G1FromCurve,
        /// <summary>
        /// Fill surface in specified direction.
        /// </summary>
        AlongVector,
        /// <summary>
        /// Fill surface perpendicular to specified direction.
        /// </summary>
        PerpendicularToVector,
        /// <summary>
        /// G2 might not be achieved.
        /// </summary>
        ParallelToCurvature,
        /// <summary>
        /// G2 might not be achieved.
        /// </summary>
        PerpendicularToCurvature
    }

    /// <summary>
    /// The values run 0, 1, 2 in declaration order, so IW_CONSTANT_DIR is the default.
    /// </summary>
    public enum IwTangentDirType
    {
        /// <summary>
        /// Indicates we want to set tangent length to cursor position from given input vector.
        /// </summary>
        IW_CONSTANT_DIR = 0,
        /// <summary>
        /// Indicates we want to interpolate the cross tangency.
        /// </summary>
        IW_INTERPOLATE_DIR,
        /// <summary>
        /// Indicates the surface tangency should be perpendicular to the curve tangent.
        /// </summary>
        IW_PERPENDICULAR_DIR
    }

    /// <summary>
    /// Indicates a const tapTo axis objects to be used to specify the taper axis direction of the property to be tracked.
    /// </summary>
    [Core.Persistence.PersistedEnum("psiw.solidsharp.construction.iwtaperaxistoggle")]
    public enum IwTaperAxisToggle
    {
        /// <summary>
        /// The values come in groups of three per axis in X, Y, Z order, with the two-direction
        /// taper last in each group. For example, YAxisXZTaper = 5 = 1 * 3 + 2.
        /// </summary>
        XAxisYTaper = 0,
        XAxisZTaper = 1,
        XAxisYZTaper = 2,
        YAxisXTaper = 3,
        YAxisZTaper = 4,
        YAxisXZTaper = 5,
        ZAxisXTaper = 6,
        ZAxisYTaper = 7,
        ZAxisXYTaper = 8
    }

    /// <summary>
    /// Determines which type of taper curve to use to manipulate the var_array.
    /// </summary>
    [Core.Persistence.PersistedEnum("psiw.solidsharp.construction.iwtapercurvetype")]
    public enum IwTaperCurveType
    {
        /// <summary>
        /// Bezier is 0, so an unassigned taper curve type is Bezier.
        /// </summary>
        Bezier = 0,
        Quadratic = 1
    }

    /// <summary>
    /// Trace point type flags to define the type of a trace point.
    /// </summary>
    public enum IwTracePointType
    {
        /// <summary>
        /// IW_TP_NORMAL is 0, so a default trace point type is IW_TP_NORMAL.
        /// </summary>
        IW_TP_NORMAL,
        IW_TP_SINGULARITY,
        IW_TP_TANGENT_POINT,
        IW_TP_TANGENT_LINE
    }
}

using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Linq;

namespace Teltazo.SolidsSharp.Core
{
    /// <summary>
	/// Describes how angle measurements are interpretted by development T7 methods.
	/// </summary>
	[Serializable]
	public enum AngleUnits
	{
		/// <summary>
		/// Indicates angle data is expressed in degrees.
		/// </summary>
		Degrees,
		/// <summary>
		/// Indicates angle data is expressed in radians.
		/// </summary>
		Radians
	};

    /// <summary>
    /// A default instance has primitiveType PointList (0), startVertex 0 and primitiveCount 0.
    /// </summary>
    public struct DebugGraphicPrimitive
    {
        public DebugPrimitiveType primitiveType;
        public int startVertex;
        public int primitiveCount;
        public IwColor color;
    };

    public enum DebugPrimitiveType
    {
        PointList = 0,
        LineList = 1,
        LineStrip = 2,
        TriangleList = 3,
        TriangleStrip = 4,
        TriangleFan = 5,
    }

    /// <summary>
    /// Relative is 0 and is the default. The numbering differs from IwUnits: Millimeters is 2 here
    /// but 1 in IwUnits, so casting between the two enums gives the wrong unit.
    /// </summary>
    [Serializable]
	public enum DistanceUnits
	{
		/// <summary>
		/// Indicates distance relationships are interpretted in relative or model specific units.
		/// </summary>
		Relative,
		/// <summary>
		/// Indicates distance relationships are interpretted in universal or T7 native units.
		/// </summary>
		Universal,
		/// <summary>
		/// Indicates distance relationships are interpretted in units of Millimeters.
		/// </summary>
		Millimeters,
		/// <summary>
		/// Indicates distance relationships are interpretted in units of Meters.
		/// </summary>
		Meters,
		/// <summary>
		/// Indicates distance relationships are interpretted in units of Kilometers.
		/// </summary>
		Kilometers,
		/// <summary>
		/// Indicates distance relationships are interpretted in units of Inches.
		/// </summary>
		Inches,
		/// <summary>
		/// Indicates distance relationships are interpretted in units of Feet.
		/// </summary>
		Feet,
		/// <summary>
		/// Indicates distance relationships are interpretted in units of yards.
		/// </summary>
		Yards,
		/// <summary>
		/// Indicates distance relationships are interpretted in units of centimeters.
		/// </summary>
		Centimeters
	};

	/// <summary>
	/// Provides an interface indicating an object is uniquely identifiable.
	/// </summary>
	/// <remarks>Many objects in the Teltazo world have individual identities autmatically assigned when they are created.</remarks>
	public interface IIdentifiable
	{
		/// <summary>
		/// A unique identifying number for the referencing object.
		/// </summary>
		/// <remarks>Many objects in the Teltazo world have individual identities autmatically assigned when they are created.</remarks>
		int UniqueId
		{
			get;
			set;
		}
	}

	/// <summary>
	/// Provides a common methodology to identify containers that have UniqueIDs.
	/// </summary>
	public interface IIdentifiableContainer : IDisposable
	{
        /// <summary>
		/// Checks to see if the element has a valid UniqueID.
		/// </summary>
		/// <param name="element">The identifiable element.</param>
		bool IsUniqueIDValid(IIdentifiable element);

		/// <summary>
		/// Forces all IDs to be regenerated inside each container.
		/// </summary>
		/// <remarks>Routine searches and tags all objects inside the topology eith a unique ID. Unique IDs</remarks>
		void IDMappersGenerateUniqueIDs();

		/// <summary>
		/// Forces all Entities to be assigned to specific IDs inside each container.
		/// </summary>
		/// <remarks>Routine searches the topology and creates id mapping records that ids are assigned to topology.</remarks>
		void IDMappersAssignIDsToNewTopology();
	}

	/// <summary>
	/// Utilized in object recycling, classes which implement this interface can be recycled without negatively impacting the ecosystem.
	/// </summary>
	public interface IRecyclable
	{
		/// <summary>
		/// Reinitializes an object back to its constructed state and readies it for recycling.
		/// </summary>
		void Init();
		/// <summary>
		/// Arbitrary workspace. Can release excess storage or perform expensive tasks. Guaranteed to run before both ReleaseInfo() and Init().
		/// </summary>
		void OnRecycle();
	}

	/// <summary>
	/// Values that indicate the presence of extended information
	/// in an RGBE file.
	/// </summary>
	public enum InfoFlags
	{
		/// <summary>
		/// PROGRAMTYPE= line was in header.
		/// </summary>
		RGBE_VALID_PROGRAMTYPE = 0x01,

		/// <summary>
		/// GAMMA= line was in header.
		/// </summary>
		RGBE_VALID_GAMMA = 0x02,

		/// <summary>
		/// EXPOSURE= line was in header.
		/// </summary>
		RGBE_VALID_EXPOSURE = 0x04,
	}

	/// <summary>
	/// Values that can be used to specify the type of algorithm to use for approximating
	/// curves.
	/// </summary>
	public enum IwApproxAlgorithmType
	{
		/// <summary>
		/// Use behavior copy.
		/// </summary>
		Hermite,
	}

	/// <summary>
	/// Defines how attributes are handled when their owners are copied.
	/// </summary>
	[Serializable]
	[PersistedEnum("psiw.solidsharp.core.iwattributebehaviortype")]
	public enum IwAttributeBehaviorType
	{
		/// <summary>
		/// Use behavior copy.
		/// </summary>
		Copy,
		/// <summary>
		/// Use behavior reference.
		/// </summary>
		Reference,
		/// <summary>
		/// Behavior standalone copy.
		/// </summary>
		StandaloneCopy,
		/// <summary>
		/// Use behavior standalone.
		/// </summary>
		StandaloneReference,
		/// <summary>
		/// Use behavior standalone reference with no backpointers.
		/// </summary>
		StandaloneReferenceNoBackpointers,
	}

	/// <summary>
	/// Used to identify type of the main auxiliary data structure.
	/// </summary>
	[Serializable]
	public enum IwAuxDataType
	{
		/// <summary>
		/// No auxiliary data structure defined.
		/// </summary>
		None, /* No auxdata structure defined. */
		/// <summary>
		/// Curve data, not valid psuedo-IwAuxData.
		/// </summary>
		BezierCurve, /* Curve data, not valid psuedo-IwAuxData. */
		/// <summary>
		/// Curve data.
		/// </summary>
		CurveData,
		/// <summary>
		/// Not valid psuedo-IwAuxData.
		/// </summary>
		BezierSurface, /* Not valid psuedo-IwAuxData. */
		/// <summary>
		/// Not valid psuedo-IwAuxData.
		/// </summary>
		BezierSurfaceHead, /* Not valid psuedo-IwAuxData. */
		/// <summary>
		/// Surface data.
		/// </summary>
		SurfaceData,
		/// <summary>
		/// A general curve or surface aux-data structure.
		/// </summary>
		AuxData, /* A general curve or surface aux-data structure. */
		/// <summary>
		/// Cube aux data.
		/// </summary>
		CubeauxData,
		/// <summary>
		/// A list of IwObjects.
		/// </summary>
		ObjectList, /* A list of IwObjects. */
		/// <summary>
		/// A poly block.
		/// </summary>
		PolyBlock,
		/// <summary>
		/// An analytic surface.
		/// </summary>
		AnalyticSurface,
		/// <summary>
		/// An analytic curve.
		/// </summary>
		AnalyticCurve
	}

	/// <summary>
	/// Identifies a coordinate axis.
	/// </summary>
	[Serializable]
	[PersistedEnum("psiw.solidsharp.core.iwaxistype")]
	public enum IwAxisType
	{
		/// <summary>
		/// The X axis.
		/// </summary>
		XAxis,
		/// <summary>
		/// The Y axis.
		/// </summary>
		YAxis,
		/// <summary>
		/// The Z axis.
		/// </summary>
		ZAxis
	}

	/// <summary>
	/// Various types of curve forms.
	/// </summary>
	[Serializable]
	public enum IwBSplineCurveForm
	{
		/// <summary>
		/// No special form.
		/// </summary>
		PolylineForm, /* No special form. */
		/// <summary>
		/// Special circular arc form.
		/// </summary>
		CircularArc, /* Special circular arc form. */
		/// <summary>
		/// Special elliptic arc form.
		/// </summary>
		EllipticArc, /* Special elliptic arc form. */
		/// <summary>
		/// Special hyperbolic arc form.
		/// </summary>
		ParabolicArc, /* Special hyperbolic arc form. */
		/// <summary>
		/// Special parabolic arc form.
		/// </summary>
		HyperbolicArc, /* Special parabolic arc form. */
		/// <summary>
		/// Placed last, so it is 5 and leaves the values of the earlier forms unchanged.
		/// </summary>
		Unspecified
	};

	/// <summary>
	/// Describes the geometric and/or non geometric continuities can be found
	/// at the subparts of an IwCurve or IwSurface.
	/// </summary>	
	/// <remarks>Infinitly many derivatives (IW_CT_MATH_CONTINUITY_INFINITY) at the patch boundaries would be found
	/// on a polyline, a circle, an ellipse-based parametric curve, or a surface created
	/// as a linear or blend interpolation between surface boundary curves. To determine if a curve
	/// is circular in shape but yet still composed of nonrational parametric
	/// curves as a type of IwBSplineCurve use the FindCircularCurveAttrib()
	/// method.<para />
	/// Continuity means being able to take derivatives in the range [0, 1].  Although most always
	/// referring to higher derivatives, - math continuity of order 0 (IW_CT_MATH_CONTINUITY_0) means that
	/// the curve only needs to be defined on the interval [0, 1].  A jump discontinuity implies
	/// the overall curve is unbounded or can not be evaluated - the left and right parameterizations
	/// at some point in the curve has two widely different values - hence the jump discontinuity.
	/// 
	/// Possible continuity types include the trivial case where a curve exists consisting of only
	/// one span, the curve is clamped, and no inserted knots exist.  Geometric continuities with
	/// multiplicities tend to apply to span ends of a curve.  Geometric continuity means that
	/// two vector directions at the ends of two spans that are joined end to end are parallel 
	/// - differing only by a scalar factor.  If two spans are joined end to end, - and if we 
	/// are not evaluating the first derivative at a boundary between the spans and if we have geometric continuity
	/// 1 (IW_CT_GEOMETRIC_CONTINUITY_1) then we can safely compare the evaluated
	/// tangent vectors at corresponding parameter values.<para />
	/// 
	/// Note that the presence of any type of math continuity implies the presence of geometric continuity
	/// but not necessarily vice versa.  Therefore, we say that a curve or surface with math
	/// continuity of order zero (IW_CT_MATH_CONTINUITY_0) also has geometric continuity of 
	/// order zero (IW_CT_GEOMETRIC_CONTINUITY_0).  In the
	/// same way if a curve or surface is found to have geometric continuity of order 1
	/// (IW_CT_GEOMETRIC_CONTINUITY_1), it could also have math continuity of
	/// order zero (IW_CT_MATH_CONTINUITY_0).  Math continuity requirements are stronger
	/// than geometric continuity.  That is,  if the derivatives 
	/// on adjoining curves or surfaces are the same,
	/// geometric requirements for continuity at the joined ends are met because the vectors are
	/// directionally identical - not just parallel.  A curve or surface with math continuity
	/// of order 1 (IW_CT_MATH_CONTINUITY_1) also has geometric continuity of order 1 (IW_CT_GEOMETRIC_CONTINUITY_1).</remarks>
	public enum IwContinuityType
	{
		/// <summary>
		/// Discontinuous.
		/// </summary>
		Discontinuous = 1,
		/// <summary>
		/// Math Continuity order 0.
		/// </summary>
		MathContinuity0 = 2,
		/// <summary>
		/// Geometric Continuity order 1.
		/// </summary>
		GeometricContinuity1 = 3,
		/// <summary>
		/// Geometric Continuity Ruled order 1.
		/// </summary>
		GeometricContinuity1Ruled = 4,
		/// <summary>
		/// Geometric Continuity order 1 and 2.
		/// </summary>
		GeometricContinuity1And2 = 5,
		/// <summary>
		/// Math Continuity order 1.
		/// </summary>
		MathContinuity1 = 6,
		/// <summary>
		/// Math Continuity order 1 and Geometric Continuity order 2.
		/// </summary>
		MathContinuity1AndGeometricContinuity2 = 7,
		/// <summary>
		/// Math Continuity order 1 and 2.
		/// </summary>
		MathContinuity1And2 = 8,
		/// <summary>
		/// Math Continuity inifinity order.
		/// </summary>
		MathContinuityInfinity = 9,
		/// <summary>
		/// Normal Vector Continuity.
		/// </summary>
		NormalVectorContinuity = 10,
		// Other spellings of the values above, used by callers.
		C0Cont = MathContinuity0,
		int_C0 = MathContinuity0,
		PositionOnly = MathContinuity0,
		G1 = GeometricContinuity1,
		PositionAndDirection = GeometricContinuity1,
		G2 = GeometricContinuity1And2,
		MathContinuity2 = MathContinuity1And2,
		MathContinuity = MathContinuity1And2,
		// Lowest value that includes G2 (callers test ">= GeometricContinuity2" beside GeometricContinuity1And2).
		GeometricContinuity2 = MathContinuity1AndGeometricContinuity2,
		// Highest value below C2 (callers fail "<= C2Position" where C2 is needed).
		C2Position = MathContinuity1AndGeometricContinuity2,
		// Inside a span: callers treat ends below it as candidates, like "<= MathContinuity1And2".
		Continuous = MathContinuityInfinity
	}

	/// <summary>
	/// Describes the various rational forms that may be found in IwBSplineCurve or IwBSplineSurface control points.
	/// </summary>
	public enum IwControlPointFormType
	{
		/// <summary>
		/// Control point IwVector4d components V[0], V[1], and V[2] are x, y, and z
		/// respectively from the Cartesian coordinate system.  Component V[3] is 1 for
		/// vertex arrays and 0 for gradient arrays.
		/// </summary>
		NonRational,
		/// <summary>
		/// Control point IwVector4d components V[0], V[1], and V[2] are x*W, y*W, and z*W
		/// respectively from the Cartesian coordinate system.  Component V[3] is the denominator
		/// in the Homogeneous form.  For a non-rational control point component V[3]=1.0
		/// and V[0], V[1], and V[2] are the x, y, and z values respectively.
		/// </summary>
		HomogeneousRational,
		/// <summary>
		/// Control point IwVector4d components V[0], V[1], and V[2] are enforced such that
		/// the V[3] (weight) property is equal to 1 for vertex arrays and 0 for gradient arrays.
		/// The Euclidean form implies V[0], V[1], and V[2] (point location) is euclidean normalized
		/// by the weight component.  For a non-rational control point component V[3]=1.0
		/// and V[0], V[1], and V[2] are the x, y, and z values respectively.
		/// </summary>
		EuclidianRational
	}

	/// <summary>
	/// Curve parameterization methods.
	/// </summary>
	public enum IwCurveParameterizationType
	{
		/// <summary>
		/// Uniform parameterization.
		/// </summary>
		Uniform,
		/// <summary>
		/// Chord length parameterization.
		/// </summary>
		ChordLength,
		/// <summary>
		/// Centripetal parameterization.
		/// </summary>
		Centripetal
	}

	/// <summary>
	/// Different attribute type of a curve or one of its pieces.
	/// </summary>
	public enum IwCurvePropertyType
	{
		/// <summary>
		/// IwCurveProperty attribute that is perpendicular to the provided vetor.
		/// </summary>
		PerpendicularToVector,
		/// <summary>
		/// IwCurveProperty attribute for inflection points.
		/// </summary>
		InflectionPoints,
		/// <summary>
		/// IwCurveProperty attribute for a curve's radius of curvature.
		/// </summary>
		RadiusOfCurvature,
		/// <summary>
		/// IwCurveProperty attribute for the length of the tangent vector.
		/// </summary>
		FirstDerivativeLength,
		/// <summary>
		/// IwCurveProperty attribute for a curves parrallel to a vector.
		/// </summary>
		ParallelToVector,
		/// <summary>
		/// IwCurveProperty attribute for a silhouette vector.
		/// </summary>
		SilhouetteVector,
		/// <summary>
		/// IwCurveProperty attribute for a silhouette point.
		/// </summary>
		SilhouettePoint,
		/// <summary>
		/// IwCurveProperty attribute for a X tangent is zero.
		/// </summary>
		XTangentZero,
		/// <summary>
		/// IwCurveProperty attribute for a Y tangent is zero.
		/// </summary>
		YTangentZero,
		/// <summary>
		/// IwCurveProperty attribute for a Z tangent is zero.
		/// </summary>
		ZTangentZero,
		/// <summary>
		/// IwCurveProperty attribute for any X, Y, Z tangent which is zero.
		/// </summary>
		XYZTangentZero,
		/// <summary>
		/// IwCurveProperty attribute to minimize first derivative.
		/// </summary>
		MinimizeFirstDerivative,
		/// <summary>
		/// IwCurveProperty attribute to maximize first derivative.
		/// </summary>
		MaximizeFirstDerivative,
		/// <summary>
		/// IwCurveProperty attribute to minimize radius of curvature.
		/// </summary>
		MinimizeRadiusOfCurvature,
		/// <summary>
		/// IwCurveProperty attribute to maximize radius of curvature.
		/// </summary>
		MaximizeRadiusOfCurvature,
		/// <summary>
		/// IwCurveProperty attribute for a plane classification.
		/// </summary>
		PlaneClassify,
		/// <summary>
		/// IwCurveProperty attribute for a plane intersection.
		/// </summary>
		PlaneIntersection,
		/// <summary>
		/// IwCurveProperty attribute to minimize the angle to plane.
		/// </summary>
		MinimizeAngleToPlane,
		/// <summary>
		/// IwCurveProperty attribute to minimize a directed angle.
		/// </summary>
		MinimizeDirectedAngle,
		/// <summary>
		/// IwCurveProperty attribute to minimize a counter-clockwise angle.
		/// </summary>
		MinimizeCcwAngle,
		/// <summary>
		/// IwCurveProperty attribute to minimize a projected point.
		/// </summary>
		ProjectedPointMinimize,
		/// <summary>
		/// IwCurveProperty attribute to maximize a projected point.
		/// </summary>
		ProjectedPointMaximize,
		/// <summary>
		/// IwCurveProperty attribute for a cylinder intersection.
		/// </summary>
		CylinderIntersection,
		/// <summary>
		/// IwCurveProperty attribute for a point inversion.
		/// </summary>
		PointInversion,
		/// <summary>
		/// IwCurveProperty attribute for a sphere intersection.
		/// </summary>
		SphereIntersection,
		/// <summary>
		/// IwCurveProperty attribute for a distince.
		/// </summary>
		AtGivenDistance,
	}

	/// <summary>
	/// Defines the methods that can be used to interpolate through a set of points to generate
	/// curves.  Different curve interpolation methods take different parameters as inputs.
	/// </summary>
	public enum IwCurveReconstructionType
	{
		/// <summary>
		/// Use a uniform cardinal representation for curves.
		/// </summary>
		CardinalSpline = 1,
		/// <summary>
		/// Use the algortihm that will reconstruct tangents.
		/// </summary>
		HermiteInterpolation,
		/// <summary>
		/// Use the algorithmn that will not reconstruct tangents.
		/// </summary>
		InterpolatePoints,
		/// <summary>
		/// Use the algortihn that will approximate points.
		/// </summary>
		ApproximatePoints
	}

	/// <summary>
	/// For the end knots of a curve.
	/// </summary>
	public enum IwEndKnotFormType
	{
		/// <summary>
		/// Use the behavior clampped.
		/// </summary>
		ClamppedKnots,
		/// <summary>
		/// Use the behavior unclamppedvkont.
		/// </summary>
		UnClamppedKnots
	}

	/// <summary>
	/// The type of file for I/O operations.
	/// </summary>
	public enum IwFileType
	{
		/// <summary>
		/// Child object IwAttribute.
		/// </summary>
		ASCIIFileType,
		/// <summary>
		/// Child object IwAuxData.
		/// </summary>
		BinaryFileType,
		/// <summary>
		/// No file: the database is closed.
		/// </summary>
		NullFileType
	}

	/// <summary>
	/// Indicates the type of (de) serialization activities that are being taken.
	/// </summary>
	public enum IwIOType
	{
		/// <summary>
		/// Performing Read operations to restore a(n) object(s)/ state from a database.
		/// </summary>
		/// <remarks>Constructor Operations.<para />
		/// The DataReferences are placed in a KeyTable - before, or after omForceNotify has been called.<para />
		/// The results are saved to a [pointer] to a T7Object - before any child notifies have been restored.<para />
		/// During restore - after u8ObjectType obtained from database stream.<para />
		/// Uses a valid Constructor.<para />
		/// Deserialization Mode/Operation: Read Binary/ASCII File (Database); IwDataSource IO Device<para />
		/// Can pipe the deserialized results to a MessageClient via a T7Event transmission.</remarks>
		ReadFromDatabase,
		/// <summary>
		/// Performing write operations to Save a(n) object(s) state to a database.
		/// </summary>
		/// <remarks>
		/// The DataReferences are placed in a KeyTable - before, or after omForceNotify has been called.<para />
		/// Does not use a Constructor. It is active only after all child object notifies have been complete.<para />
		/// Monitor an (OM)-Object Stream of Notifies to a given object. (nStoreStackState).<para />
		/// Serialization Mode/Operation: Write Binary/ASCII File (Database); IwDataSource IO Device<para />
		/// During a serialization, write values out to an array of u8*.<para />
		/// Database gets filled with [Variable]Values.<para />
		/// Database entry consists of a &lt;KEY, Variable&gt;.<para />
		/// Can pipe the serialized results to a MessageClient via a T7Event Transmission.</remarks>
		WriteToDatabase
	}

	/// <summary>
	/// Spline interpolation types.
	/// </summary>
	public enum IwInterpolationType
	{
		/// <summary>
		/// Space the knot values evenly distributed on the standard range [0, num_spans] for
		/// open curves,
		/// and [0, immediate_num_spans] for closed curves.
		/// </summary>
		Uniform,
		/// <summary>
		/// Space the knot values according to the cumulative chord length (length of the local
		/// polyline).
		/// </summary>
		Chordlength,
		/// <summary>
		/// Use a centripetal parameterization.
		/// </summary>
		Centripetal
	}

	/// <summary>
	/// Describes the many types of knot formulations that can be found in kinds of curve
	/// and surface spline forms.
	/// </summary>
	[Serializable]
	public enum IwKnotType
	{
		/// <summary>
		/// Uniform knots.
		/// </summary>
		UniformKnots,
		/// <summary>
		/// Unspecified knots.
		/// </summary>
		UnspecifiedKnots,
		/// <summary>
		/// Quasi uniform knots.
		/// </summary>
		QuasiUniformKnots,
		/// <summary>
		/// Piecewise Bezier knots.
		/// </summary>
		PiecewiseBezierKnots,
		/// <summary>
		/// Nurbs knots.
		/// </summary>
		NurbsKnots,
		/// <summary>
		/// Unclampped knots.
		/// </summary>
		UnclamppedKnots
	}

	/// <summary>
	/// Describes the underlying geometry of an IwAuxAnalyticCurve or IwAuxAnalyticSurface.
	/// </summary>
	[Serializable]
	public enum IwNodeGeometryType
	{
		/// <summary>
		/// Cannot determine the underlying geometry.
		/// </summary>
		Unknown,
		/// <summary>
		/// The underlying geometry is represented with a simple IwLinesegment.
		/// </summary>
		LineSegment,
		/// <summary>
		/// The underlying geometry is represented with an IwPolygon defined in the
		/// parent defining objects parameter space.
		/// </summary>
		Polygon
	}

	/// <summary>
	/// Indicates that SolidsSharp object has sent out a notification about down-stream
	/// object changes to the systema - and what type of notification it was.
	/// </summary>
	public enum IwNotifyOperation
	{
		/// <summary>
		/// Objects were Copied. New Ids may have been assigned.
		/// </summary>
		CopyNotification = 0, /* Objects were Copied. New Ids may have been assigned. */
		/// <summary>
		/// Objects were Split.
		/// </summary>
		SplitNotification = 1, /* Objects were Split. */
		/// <summary>
		/// Objects were Merged.
		/// </summary>
		MergeNotification = 2, /* Objects were Merged. */
		/// <summary>
		/// A Child was added or removed form the database.
		/// </summary>
		PreEditNotification = 3, /* A Child was added or removed form the database. */
		/// <summary>
		/// An edit operation occurred to a child. Complete set of backpointers may have changed.
		/// </summary>
		/// <remarks>TreatAll backpointers as opaque universe and resend topology accordingly.</remarks>
		PostEditNotification = 4, /* An edit operation occurred to a child. Complete set of backpointers
							may have changed. Treat all backpointers as opaque universe and resend
							topology accordingly. */
		/// <summary>
		/// Creation of an object. It is safe to default op type here. (Default ASSERT)
		/// </summary>
		ConstructionNotification = 5, /* Creation of an object. It is safe to default op type here. (Default ASSERT) */
		/// <summary>
		/// Object being deleted. Class assert macro DESTRUCTOR_OKAY_ASSERT will handle this.
		/// </summary>
		DestructionNotification = 6,
		/// <summary>
		/// The geometry of an object was modified.
		/// </summary>
		ModificationNotification = 7,
		/// <summary>
		/// An object was transformed.
		/// </summary>
		TransformNotification = 8
	}/* Object being deleted. Class assert macro DESTRUCTOR_OKAY_ASSERT will handle this. */

	/// <summary>
	/// Defines two NURBS approximations for a circle.
	/// </summary>
	public enum IwNurbCircleParam
	{
		/// <summary>
		/// Use the behavior IW_NCP_QUADRIC.
		/// </summary>
		Quadric,
		/// <summary>
		/// Use the behavior IW_NCP_FIFTH_ORDER.
		/// </summary>
		Quintic
	}

	/// <summary>
	/// Indicates the type of geometry object that can be cached by the IwCObjectCache.
	/// </summary>
	public enum IwObjectCacheType
	{
		/// <summary>
		/// IwObjectCache of type curve.
		/// </summary>
		Curve,
		/// <summary>
		/// IwObjectCache of type surface.
		/// </summary>
		Surface,
		/// <summary>
		/// IwObjectCache of type trimmed surface - a face.
		/// </summary>
		TrimmedSurface,
		/// <summary>
		/// IwObjectCache of type brep.
		/// </summary>
		Brep
	}

	/// <summary>
	/// Defines how to handle a corner in an offset operation.
	/// </summary>
	[PersistedEnum("psiw.solidsharp.core.iwoffsetcornertype")]
	public enum IwOffsetCornerType
	{
		/// <summary>
		/// A Behavior type that extends curves linearly.
		/// </summary>
		LinearExtension,
		/// <summary>
		/// A Behavior type that extends curves filleted.
		/// </summary>
		FilletCorner
	}

	/// <summary>
	/// Method of offsetting a curve.
	/// </summary>
	[PersistedEnum("psiw.solidsharp.core.iwoffsetdirectiontype")]
	public enum IwOffsetDirectionType
	{
		/// <summary>
		/// The curve is offset to the right.
		/// </summary>
		RightHandSide,
		/// <summary>
		/// The curve is offset to the left.
		/// </summary>
		LeftHandSide,
		/// <summary>
		/// The curve is offset in both directions.
		/// </summary>
		BothSides
	}

	/// <summary>
	/// The Operation type of a Polygon tessellation class.
	/// </summary>
	public enum IwOperationCategory
	{
		/// <summary>
		/// The operation is minimized.
		/// </summary>
		OperationMinimize,
		/// <summary>
		/// The operation is maximized.
		/// </summary>
		OperationMaximize,
		/// <summary>
		/// The operation is signed.
		/// </summary>
		OperationSigned,
		/// <summary>
		/// The operation is a filletIntersection.
		/// </summary>
		FilletIntersection,
		/// <summary>
		/// The operation is other.
		/// </summary>
		OperationOther
	}

	/// <summary>
	/// Orientation of one BOUNDARY_TOLERANCE_TYPE to another.
	/// </summary>
	[PersistedEnum("psiw.solidsharp.core.iworientationtype")]
	public enum IwOrientationType
	{
		/// <summary>
		/// Same Orientation.
		/// </summary>
		SameOrientation,
		/// <summary>
		/// Orientation is opposite.
		/// </summary>
		OppositeOrientation,
		/// <summary>
		/// Orientation is unknown.
		/// </summary>
		UnknownOrientation,
		// Other spellings of the values above, used by callers.
		Forward = SameOrientation,
		OriginalOrientation = SameOrientation,
		CoOrientation = SameOrientation,
		eSame = SameOrientation,
		kSameType = SameOrientation,
		iwFaceOrientation_Positive = SameOrientation,
		// A loop with positive area about the normal, or a face's outer side.
		CounterClockwise = SameOrientation,
		CounterClockwiseOrientation = SameOrientation,
		IwOK = SameOrientation,
		Exterior = SameOrientation,
		External = SameOrientation,
		Unknown = UnknownOrientation,
		// No usable orientation between two edges.
		Incompatible = UnknownOrientation
	}

	/// <summary>
	/// Ids of attributes that the kernel and the application look up on breps, faces, edges and
	/// vertices (cast to int for FindAttribute and the attribute constructors).
	/// </summary>
	[Serializable]
	public enum IwAttributeType
	{
		/// <summary>
		/// Colour of a brep or face (IwVector3dAttribute, RGB).
		/// </summary>
		RGBFrontColorAttribute = 100,
		/// <summary>
		/// Tag of a topology element (IwTagAttribute).
		/// </summary>
		BrepTag = 106,
		/// <summary>
		/// Constraint of a polygon face, edge or vertex to a reference brep (BrepConstraintAttribute).
		/// </summary>
		BrepConstraint = Polygon.BrepConstraintAttribute.BrepConstraintAttributeID,
		/// <summary>
		/// Tag of a brep face naming the SubD face it was made from (IwTagAttribute).
		/// </summary>
		FaceToSubDFaceTag = 330,
		/// <summary>
		/// Normal stored on an edge (IwVector3dAttribute).
		/// </summary>
		kEdgeNormalAttribType = 331,
		/// <summary>
		/// Normal stored on a vertex (IwVector3dAttribute).
		/// </summary>
		kVertexNormalAttribType = 332,
		/// <summary>
		/// Marks a planar polygon face.
		/// </summary>
		Planar = 333,
		/// <summary>
		/// Alignment preference of a polygon edge, carried to the edges that replace it.
		/// </summary>
		AlignmentPreference = 334,
		/// <summary>
		/// Reference string of a surface that SubD brep constraints name in their TagString
		/// (IwGenericAttribute).
		/// </summary>
		VPGASubDReference = 335
	}
}

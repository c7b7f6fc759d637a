/*
 * Turns the surface entity of a STEP advanced face into a modeller surface, picking a builder from
 * the entity's runtime type. A Face first gets raw ids through SetReferences. ResolveReferences
 * then swaps those ids for the FaceBound list and the surface entity from the parsed entity map,
 * and CreateIwSurface is only meaningful after that. The instance CreateIwSurface adds one step
 * before the shared static builder: for a spindle torus, whose surface has two revolution
 * branches, it samples the face's boundary points to decide which branch the face lies on. The
 * static builder recurses for offset surfaces and moves the STEP attributes onto the result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Brep;

namespace Teltazo.SolidsSharp.StepFileReader
{    
    // Supporting entities
    internal class Face : TopologicalRepresentationItem
    { 
        /// <summary>
        /// Raw surface id stored by SetReferences. It stays the fallback for FaceGeometryId and
        /// ToDisplayString while FaceGeometry is unresolved.
        /// </summary>
        private long _faceGeometryId;
        
        internal StepEntity FaceGeometry { get; set; }
        
        // Exposes the FaceGeometryId
        internal long FaceGeometryId 
        { 
            // Prefers the resolved entity's Id, so the raw stored id is reported only while
            // FaceGeometry is null.
            get { return FaceGeometry?.Id ?? _faceGeometryId; }
        }
        
        /// <summary>
        /// ResolveReferences rebuilds this in the order of the stored bound ids.
        /// SelectSpindleBranch and the shell topology walk both read it.
        /// </summary>
        internal List<FaceBound> Bounds { get; set; } = new List<FaceBound>();
        internal bool SameSense { get; set; } = true;
        
        /// <summary>
        /// SetReferences stores the caller's list itself rather than a copy, so later changes to
        /// that list by the caller show up here.
        /// </summary>
        private List<long> _boundIds = new List<long>();
        
        internal Face(long id) : base(id, "ADVANCED_FACE") { }

        /// <summary>
        /// When the geometry is a spindle torus, Bounds must already be resolved. importedEdges
        /// lets the branch test sample interior points of edge curves; without it, only vertices
        /// are tested. Every other geometry goes straight to the static builder with its attributes
        /// moved.
        /// </summary>
        internal IwSurface CreateIwSurface(IwExtent3d bboxOfModel, string angleUnits,
            IReadOnlyDictionary<EdgeCurve, IwEdge> importedEdges = null, double tolerance = 0.0)
        {
            // Stays null for every surface except a spindle torus. The static builder throws if a
            // spindle torus reaches it without a branch.
            bool? spindleOuter = null;
            if (FaceGeometry is ToroidalSurface spindleTorus &&
                IsSpindleTorus(spindleTorus))
            {
                spindleOuter = SelectSpindleBranch(spindleTorus, importedEdges, tolerance);
            }

            return CreateIwSurface(FaceGeometry, bboxOfModel, angleUnits, moveAttributes: true, spindleOuter);
        }

        /// <summary>
        /// Shared builder that needs no Face instance. Its pattern-match chain is checked top to
        /// bottom, so the first matching branch wins. Plane, cylinder and cone are sized from
        /// bboxOfModel, while the other kinds are built from their own parameters only. A type that
        /// matches no branch leaves the result null and reaches the assert at the end.
        /// </summary>
        internal static IwSurface CreateIwSurface(StepEntity geometry, IwExtent3d bboxOfModel, string angleUnits,
            bool moveAttributes = true, bool? spindleOuter = null)
        {
            IwSurface iwSurface = null;
            if (geometry == null)
                return null;

            if (geometry is Plane plane)
            {
                var placeMinor = plane.Position.ToIwAxis2Placement();
                iwSurface = IwBSPlane.CreatePlaneUsingBoundingBox(placeMinor, bboxOfModel);
            }
            else if (geometry is CylindricalSurface cylindrical)
            {
                var placeMinor = cylindrical.Position.ToIwAxis2Placement();
                double radius = cylindrical.Radius;
                iwSurface = IwBSCylinder.CreateCylinderUsingBoundingBox(placeMinor, radius, bboxOfModel);
            }
            else if (geometry is ConicalSurface conical)
            {
                var placeMinor = conical.Position.ToIwAxis2Placement();
                double radius = conical.Radius;
            
                // Convert semi-angle to degrees based on angle units
                double semiAngleDeg = angleUnits == "DEGREE" 
                    ? conical.SemiAngle  // Already in degrees
                    : IwMath.RadiansToDegrees(conical.SemiAngle);  // Convert from radians
            
                // Only the exact string DEGREE counts as degrees. Any other unit name, null
                // included, is read as radians; for example, 0.5236 becomes about 30 degrees.
                iwSurface = IwBSCone.CreateConeUsingBoundingBox(placeMinor, radius, semiAngleDeg, bboxOfModel);
            }
            else if (geometry is SphericalSurface spherical)
            {
                var placeMinor = spherical.Position.ToIwAxis2Placement();
                double radius = spherical.Radius;
                IwBSSphere sphere;
                // Unlike the plane, cylinder and cone, the sphere is built from placement and
                // radius alone, without the bounding box.
                IwBSSphere.CreateCanonical(placeMinor, radius, out sphere);
                iwSurface = sphere;
            }
            else if (geometry is ToroidalSurface toroidal)
            {
                var placeMinor = toroidal.Position.ToIwAxis2Placement();
                double majorRadius = toroidal.MajorRadius;
                double minorRadius = toroidal.MinorRadius;
                if (IsSpindleTorus(toroidal))
                {
                    // A spindle torus cannot be built without knowing its branch, which only the
                    // face boundaries supply, so this static path refuses instead of guessing.
                    if (!spindleOuter.HasValue)
                        throw new InvalidDataException(
                            $"STEP spindle torus #{toroidal.Id} requires face boundaries to select its revolution branch.");
                    // The flag picks which part of the self-intersecting tube becomes the surface;
                    // see CreateSpindleRevolution for the arc geometry.
                    iwSurface = CreateSpindleRevolution(
                        placeMinor, majorRadius, minorRadius, spindleOuter.Value);
                }
                else
                {
                    IwBSTorus torus;
                    IwBSTorus.CreateCanonical(placeMinor, majorRadius, minorRadius, out torus);
                    iwSurface = torus;
                }
            }
            else if (geometry is SurfaceOfLinearExtrusion surfOfLinearExtrusion)
            {
                var iwCurve = surfOfLinearExtrusion.SweptCurve.CreateIwCurve();

                // Only B-spline swept curves are handled. Any other curve kind hits the assert and
                // leaves iwSurface null.
                if (iwCurve is IwBSplineCurve bsCurve)
                {
                    var dirIw = surfOfLinearExtrusion.ExtrudedDirection.ToIwVector3d();
                    IwBSSurfOfExtrusion extrusionSurf;
                    IwBSSurfOfExtrusion.CreateCanonical(bsCurve, dirIw, out extrusionSurf);
                    iwSurface = extrusionSurf;
                }
                else
                {
                    IwAssert.Fails();
                }
            }
            else if (geometry is SurfaceOfRevolution surfOfRevolution)
            {
                var iwCurve = surfOfRevolution.SweptCurve.CreateIwCurve();

                if (iwCurve is IwBSplineCurve bsCurve)
                {
                    var place = surfOfRevolution.AxisPosition.ToIwAxis2Placement();
                    IwBSSurfOfRevolution revolutionSurf;
                    // The revolution axis is the line through the placement origin along its
                    // YAxis.
                    IwBSSurfOfRevolution.CreateCanonical(bsCurve, place.Origin, place.YAxis, out revolutionSurf);
                    iwSurface = revolutionSurf;
                }
                else
                {
                    IwAssert.Fails();
                }
            }
            else if (geometry is RationalBSplineSurface ratBSplineSurf)
            {
                var ctrlPnts = ratBSplineSurf.GetIwControlPoints();
                var weights = ratBSplineSurf.GetIwWeights();
                // true selects the U direction and false the V direction. Knots come as distinct
                // values with a separate multiplicity list per direction.
                var knotsU = ratBSplineSurf.GetIwKnots(true);
                var multU = ratBSplineSurf.GetIwKnotMultiplicities(true);
                var knotsV = ratBSplineSurf.GetIwKnots(false);
                var multV = ratBSplineSurf.GetIwKnotMultiplicities(false);

                var form = ratBSplineSurf.GetIwSurfaceForm();
                    
                // Don't trim - preserve shared vertex positions for proper stitching
                // When two faces share an edge, their control points along that edge
                // must have identical positions for stitching to work.

                IwBSplineSurface iwBSpline;
                var error = IwBSplineSurface.CreateCanonical(
                    ratBSplineSurf.UDegree, ratBSplineSurf.VDegree, 
                    ctrlPnts, 
                    form,
                    multU, multV,
                    knotsU, knotsV,
                    IwKnotType.UnspecifiedKnots,
                    weights, 
                    null, 
                    out iwBSpline);

                iwSurface = iwBSpline;
            }
            else if (geometry is BSplineSurfaceWithKnots bsurf)
            {
                var ctrlPnts = bsurf.GetIwControlPoints();
                // Weights stay null here, unlike in the rational branch above, which reads them
                // from the entity.
                double[,]? qWeights = null;
                var knotsU = bsurf.GetIwKnots(true);
                var multU = bsurf.GetIwKnotMultiplicities(true);
                var knotsV = bsurf.GetIwKnots(false);
                var multV = bsurf.GetIwKnotMultiplicities(false);

                var form = bsurf.GetIwSurfaceForm();

                // Don't trim - preserve shared vertex positions for proper stitching

                IwBSplineSurface iwBSpline;
                var error = IwBSplineSurface.CreateCanonical(
                    bsurf.UDegree, bsurf.VDegree, 
                    ctrlPnts, 
                    form,
                    multU, multV,
                    knotsU, knotsV,
                    IwKnotType.UnspecifiedKnots,
                    qWeights, 
                    null, 
                    out iwBSpline);

                iwSurface = iwBSpline;
            }
            else if (geometry is ComplexEntity complexSurf)
            {
                // A complex entity spreads one B-spline surface over several sub-entities, so each
                // piece is gathered in the loop and the surface is built once afterwards. Degrees
                // default to 3 and the form to Unspecified if no BSplineSurface part is present.
                IwVector3d[,]? ctrlPnts = null;
                IwTArray<int>? multU = null;
                IwTArray<int>? multV = null;
                IwTArray<double>? knotsU = null;
                IwTArray<double>? knotsV = null;
                double[,]? weights = null;

                int degreeU = 3;
                int degreeV = 3;
                IwBSplineSurfaceForm form = IwBSplineSurfaceForm.Unspecified;
                    
                foreach (var subEntity in complexSurf.SubEntities)
                {
                    // The exact runtime type is compared, so a subclass of any of these types
                    // matches none of the cases.
                    if (subEntity.Entity.GetType() == typeof(RationalBSplineSurface))
                    {
                        var ratSurf = (RationalBSplineSurface)subEntity.Entity;
                        weights = ratSurf.GetIwWeights();
                    }
                    else if (subEntity.Entity.GetType() == typeof(BSplineSurfaceWithKnots))
                    {
                        var bsurfWithKnots = (BSplineSurfaceWithKnots)subEntity.Entity;
                        multU = bsurfWithKnots.GetIwKnotMultiplicities(true);
                        multV = bsurfWithKnots.GetIwKnotMultiplicities(false);
                        knotsU = bsurfWithKnots.GetIwKnots(true);
                        knotsV = bsurfWithKnots.GetIwKnots(false);
                    }
                    else if (subEntity.Entity.GetType() == typeof(BSplineSurface))
                    {
                        var bSurface = (BSplineSurface)subEntity.Entity;
                        degreeU = bSurface.UDegree;
                        degreeV = bSurface.VDegree;
                        form = bSurface.GetIwSurfaceForm();

                        ctrlPnts = bSurface.GetIwControlPoints();
                    }
                    else if (subEntity.Entity.GetType() == typeof(QuasiUniformSurface))
                    {
                        {
                            // The knots are derived from the size of the control-point grid, so
                            // this case needs the BSplineSurface part to come earlier in
                            // SubEntities. It also overwrites any knots taken from a knots part.
                            int numU = ctrlPnts.GetLength(0);
                            int numV = ctrlPnts.GetLength(1);

                            CreateQuasiUniformKnots(numU, degreeU, out knotsU, out multU);
                            CreateQuasiUniformKnots(numV, degreeV, out knotsV, out multV);
                        }
                    }
                }

                IwBSplineSurface iwSurf;
                IwBSplineSurface.CreateCanonical(degreeU, degreeV, ctrlPnts, form, multU, multV, knotsU, knotsV, IwKnotType.UnspecifiedKnots, weights, null, out iwSurf);
                iwSurface = iwSurf;
            }
            else if (geometry is OffsetSurface offsetSurf)
            {
                // The basis is built with the same flags, so a spindle torus basis also needs
                // spindleOuter. With moveAttributes set, attributes move from both the basis
                // entity and the offset entity.
                var subSurface = CreateIwSurface(offsetSurf.BasisSurface, bboxOfModel, angleUnits, moveAttributes, spindleOuter);
                iwSurface = new IwOffsetSurface(offsetSurf.Distance, subSurface, true);
            }
            else if (geometry is RuledSurface ruledSurface)
            {
                // A ruled surface is formed between exactly two curves; any other count asserts
                // and leaves iwSurface null.
                if (ruledSurface.Curves.Count != 2)
                {
                    IwAssert.Fails("Ruled surface does not have 2 curves");
                }
                else
                {
                    var curve0 = ruledSurface.Curves[0].CreateIwCurve();
                    var curve1 = ruledSurface.Curves[1].CreateIwCurve();

                    // As for extrusions, only B-spline curves can be ruled.
                    if (curve0 is IwBSplineCurve bsCurve0 && curve1 is IwBSplineCurve bsCurve1)
                    {
                        IwBSplineSurface ruledSurf;
                        IwBSplineSurface
                            .CreateRuledSurface(bsCurve0, bsCurve1, IwSrfParamType.UDirection, out ruledSurf);
                        iwSurface = ruledSurf;
                    }
                    else
                    {
                        IwAssert.Fails();
                    }
                }
            }
            else if (geometry is QuasiUniformSurface quasiUniformSurface)
            {
                IwVector3d[,]? ctrlPnts = null;
                int degreeU = 3;
                int degreeV = 3;

                {
                    // The entity's degrees replace the default of 3 set above.
                    degreeU = quasiUniformSurface.UDegree;
                    degreeV = quasiUniformSurface.VDegree;

                    ctrlPnts = quasiUniformSurface.GetIwControlPoints();
                }

                // The two grid dimensions, first index then second, are passed as the counts
                // together with the degrees.
                int numDecompU = ctrlPnts.GetLength(0);
                int numDecompV = ctrlPnts.GetLength(1);

                IwBSplineSurface iwSurf;
                IwBSplineSurface.CreateControlPointSurface(
                    degreeU,
                    degreeV,
                    numDecompU,
                    numDecompV,
                    ctrlPnts,
                    out iwSurf);
                iwSurface = iwSurf;
            }

            // Attributes move only when a surface was built. With moveAttributes false they stay
            // on the STEP entity.
            if (iwSurface != null)
            {
                if (moveAttributes)
                    geometry.MoveAttributesTo(iwSurface);
            }
            else
            { 
                IwAssert.Fails();
            }
            
            return iwSurface;
        }

        private static bool IsSpindleTorus(ToroidalSurface torus)
        {
            // The tube radius exceeds the distance from the axis to the tube centre, so the tube
            // crosses the axis; major 1 with minor 2 is an example. A major radius of 0, or one
            // equal to the minor radius, fails this test and goes to the canonical torus.
            return torus.MajorRadius > 0.0 && torus.MajorRadius < torus.MinorRadius;
        }

        /// <summary>
        /// Returns true for the outer branch and false for the inner one. It throws when the
        /// boundary points show both branches or neither.
        /// </summary>
        private bool SelectSpindleBranch(ToroidalSurface torus,
            IReadOnlyDictionary<EdgeCurve, IwEdge> importedEdges, double tolerance)
        {
            var place = torus.Position.ToIwAxis2Placement();
            double tubeRadius = torus.MinorRadius;
            // The floor scales with the tube radius; a radius of 5 gives 5e-10. The caller's
            // tolerance is used instead when it is larger.
            double branchAngularTolerance = Math.Max(
                1e-12, tubeRadius * 1e-10);
            double sampleTolerance = Math.Max(tolerance, branchAngularTolerance);
            bool containsOuter = false;
            bool containsInner = false;

            void InspectPoint(IwVector3d point)
            {
                // Projects the point into the torus frame with Z as the axis. It then measures the
                // point's distance to the two tube circles in its meridian half-plane: the one
                // centred at +major is the outer branch, and the one centred at -major, from the
                // opposite side reaching across the axis, is the inner branch.
                var local = point - place.Origin;
                double x = local.Dot(place.XAxis);
                double y = local.Dot(place.YAxis);
                double z = local.Dot(place.ZAxis);
                double radialDistance = Math.Sqrt(x * x + y * y);
                double radialOffset = radialDistance - torus.MajorRadius;
                double outerOffset = radialDistance + torus.MajorRadius;
                double outerError = Math.Abs(
                    Math.Sqrt(radialOffset * radialOffset + z * z) -
                    tubeRadius);
                double innerError = Math.Abs(
                    Math.Sqrt(outerOffset * outerOffset + z * z) -
                    tubeRadius);
                double bestError = Math.Min(outerError, innerError);

                // Skips points off the torus, meaning more than 4 times the tolerance from both
                // circles. It also skips points near where the branches meet: a point on the axis
                // has equal errors and tells nothing.
                if (!double.IsFinite(outerError) || !double.IsFinite(innerError) ||
                    bestError > sampleTolerance * 4.0 ||
                    Math.Abs(outerError - innerError) <= sampleTolerance * 2.0)
                {
                    // Only points that strongly identify one branch are
                    // considered. Higher-order edge arcs may deviate from the
                    // torus surface by up to ABSOLUTE_ACCURACY.
                    return;
                }

                if (outerError < innerError)
                    containsOuter = true;
                else
                    containsInner = true;
            }

            // An edge used by several loops is sampled only once.
            var inspectedEdges = new HashSet<EdgeCurve>();
            foreach (var faceBound in Bounds)
            {
                if (faceBound.Bound is VertexLoop vertexLoop)
                {
                    // A vertex loop adds just its single point.
                    InspectPoint(vertexLoop.LoopVertex.VertexGeometry.ToIwVector3d());
                    continue;
                }
                if (faceBound.Bound is not EdgeLoop edgeLoop)
                    continue;
                foreach (var orientedEdge in edgeLoop.EdgeList)
                {
                    var edge = orientedEdge.EdgeElement;
                    if (edge == null || !inspectedEdges.Add(edge))
                        continue;

                    InspectPoint(edge.EdgeStart.VertexGeometry.ToIwVector3d());
                    InspectPoint(edge.EdgeEnd.VertexGeometry.ToIwVector3d());

                    if (importedEdges != null &&
                        importedEdges.TryGetValue(edge, out var iwEdge))
                    {
                        // Takes seven interior points at eighths of the edge's parameter interval;
                        // the ends were already tested as vertices. Edges missing from
                        // importedEdges contribute only their vertices.
                        for (int sample = 1; sample < 8; sample++)
                        {
                            iwEdge.Curve.EvaluatePoint(
                                iwEdge.Interval.Evaluate(sample / 8.0),
                                out IwVector3d point);
                            InspectPoint(point);
                        }
                    }
                }
            }

            // Equal flags mean either both branches were seen or neither.
            if (containsOuter == containsInner)
            {
                throw new InvalidDataException(
                    $"STEP face #{Id} on spindle torus #{torus.Id}: " +
                    (containsOuter
                        ? "boundaries span both revolution branches; the face needs splitting."
                        : "boundaries do not identify a unique revolution branch."));
            }

            return containsOuter;
        }

        private static IwBSSurfOfRevolution CreateSpindleRevolution(
            IwAxis2Placement place, double majorRadius, double minorRadius,
            bool selectOuter)
        {
            // phi is the tube-circle angle where the tube meets the axis, from major +
            // minor*cos(phi) = 0. For major 1 and minor 2, phi is 120 degrees, so the outer arc
            // sweeps 240 degrees from -120 and the inner arc takes the remaining 120.
            double phi = Math.Acos(-majorRadius / minorRadius);
            double startAngle = selectOuter ? -phi : 2.0 * Math.PI - phi;
            double sweepAngle = selectOuter ? 2.0 * phi : 2.0 * Math.PI - 2.0 * phi;
            // For the inner arc, the negated second axis runs the circle the other way: from -phi
            // through 180 degrees to +phi. Its surface normal is therefore reversed relative to
            // the outer case.
            double normalSign = selectOuter ? 1.0 : -1.0;
            var startDirection = Math.Cos(startAngle) * place.XAxis +
                Math.Sin(startAngle) * place.ZAxis;
            var semiMinorAxis = normalSign * (
                -Math.Sin(startAngle) * place.XAxis +
                Math.Cos(startAngle) * place.ZAxis);
            double sweepDegrees = IwMath.RadiansToDegrees(sweepAngle);
            // The circle is centred at major radius along XAxis and lies in the X-Z plane of the
            // placement. Its parameter range is in degrees.
            var generatingCircle = new IwBSCircle(
                place.Origin + majorRadius * place.XAxis,
                startDirection,
                semiMinorAxis,
                new IwExtent1d(0.0, sweepDegrees),
                minorRadius);
            generatingCircle.MakeNurbCurve();

            // The surface's parameter box is 360 degrees of revolution by the arc's sweep in
            // degrees.
            var revolution = new IwBSSurfOfRevolution(
                generatingCircle,
                place.Origin,
                place.XAxis,
                place.YAxis,
                new IwExtent2d(
                    new IwVector2d(0.0, 0.0),
                    new IwVector2d(360.0, sweepDegrees)),
                false);
            revolution.MakeNurb();
            return revolution;
        }

        // Helper methods
        internal static void CreateQuasiUniformKnots(int numCtrlPnts, int degree, out IwTArray<double> knots, out IwTArray<int> knotMult)
        {
            // Example: 5 control points at degree 3 give 1 interior knot, so knots [0,1,2] with
            // multiplicities [4,1,4], which sum to 5+3+1. With degree+1 points there are no
            // interior knots, which gives a single Bezier span [0,1].
            int numKnots = numCtrlPnts - degree - 1;

            knotMult = new IwTArray<int>();
            knotMult.Add(degree + 1);

            knots = new IwTArray<double>();
            knots.Add(0);

            for (int i = 0; i < numKnots; ++i)
            {
                knots.Add(i + 1);
                knotMult.Add(1);
            }
            knots.Add(numKnots + 1);
            knotMult.Add(degree + 1);
        }
        
        /// <summary>
        /// Stores the raw ids only. Nothing is looked up until ResolveReferences.
        /// </summary>
        internal void SetReferences(List<long> boundIds, int faceGeometryId)
        {
            _boundIds = boundIds;
            _faceGeometryId = faceGeometryId;
        }
        
        /// <summary>
        /// Clearing first means a repeated call does not duplicate bounds. Ids that are missing, or
        /// that are not a FaceBound, are skipped silently, and FaceGeometry keeps its old value if
        /// the surface id is not found.
        /// </summary>
        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            Bounds.Clear();
            foreach (var boundId in _boundIds)
            {
                if (entityMap.TryGetValue(boundId, out var entity) && entity is FaceBound faceBound)
                {
                    Bounds.Add(faceBound);
                }
            }

            if (entityMap.TryGetValue(_faceGeometryId, out var surfaceEntity))
            {
                FaceGeometry = surfaceEntity;
            }
        }
        
        internal override string ToDisplayString()
        {
            // Falls back to Surface#id when the surface is unresolved.
            return $"ADVANCED_FACE '{Id}' '{Name}' with {Bounds.Count} bounds on {FaceGeometry?.EntityType ?? $"Surface#{_faceGeometryId}"}";
        }
    }
}

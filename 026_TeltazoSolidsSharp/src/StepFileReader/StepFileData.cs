using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;

#pragma warning disable CA1822 // Mark members as static
namespace Teltazo.SolidsSharp.StepFileReader {
    public partial class StepFileData {

        public IReadOnlyList<StepBrepSource> GetBrepSources() {
            // This maps each kernel face back to the id of the first STEP face that referenced it.
            // When several faces share one kernel face, only the lowest-listed id is kept.
            // The kernel face is the face entity's own reference; its geometry entity refers to
            // the face's surface.
            Dictionary<IwFace, long> originalFaces = Entities
                .OfType<Face>()
                .Where(face => face.IwObjectReference is IwFace)
                .GroupBy(face => (IwFace)face.IwObjectReference!)
                .ToDictionary(group => group.Key, group => group.First().Id);

            List<StepBrepSource> sources = [];
            foreach (ImportPart importPart in GetImportItems()) {
                ShapeRepresentation shape = importPart.Shape;
                StepEntity body = importPart.Body;
                // Bodies that did not import as a brep are left out of the result.
                if (body.IwObjectReference is not IwBrep brep) {
                    continue;
                }

                // A brep just read has no face ids yet; the faces get them here, keeping any they
                // hold, so the map below has one key per face.
                brep.IDMappersGenerateUsingExistingUniqueIDs();
                using IwTArray<IwFace> brepFaces = brep.GetFaces();
                sources.Add(new StepBrepSource(
                    brep,
                    shape.GetProduct()?.DisplayName,
                    body.Name,
                    ConvertToIwUnits(shape.Units)) {
                        Ordinal = importedOrdinals.GetValueOrDefault(brep),
                    EntityId = body.Id,
                    EntityType = body.EntityType,
                    FaceEntityIds = brepFaces
                        .Where(originalFaces.ContainsKey)
                        .ToDictionary(face => face.UniqueId, face => originalFaces[face]),
                });
            }

            return sources;
        }

        internal int TotalEntities {
            // New entity ids are taken from this count, so each entity must be added with
            // AddEntity before the next id is read. The count grows by one with every
            // Entities.Add, which keeps the ids unique. With 10 entities the next id is 15.
            get { return Entities.Count + 5; }
        }

        internal void AddImportIssue(string message) {
            // Blank messages are ignored, and duplicates are kept only once. The lock lets several
            // threads report issues concurrently.
            if (string.IsNullOrWhiteSpace(message)) {
                return;
            }

            lock (ImportIssues) {
                if (!ImportIssues.Contains(message)) {
                    ImportIssues.Add(message);
                }
            }
        }

        /// <summary>
        /// Entity types are grouped without regard to case and sorted, so names that differ only by
        /// case are counted together.
        /// </summary>
        internal IReadOnlyDictionary<string, int> GetUnsupportedEntityTypeCounts() =>
            GetUnsupportedEntities()
            .GroupBy(entity => entity.EntityType, StringComparer.OrdinalIgnoreCase)
            .OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Count(), StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// These are the supertype names that appear as parts of complex rational curve and surface
        /// entities.
        /// </summary>
        private static bool IsExpectedGenericEntityType(string entityType) =>
            string.Equals(entityType, "BOUNDED_CURVE", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(entityType, "CURVE", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(entityType, "BOUNDED_SURFACE", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(entityType, "SURFACE", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(entityType, "REPRESENTATION_ITEM", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(entityType, "GEOMETRIC_REPRESENTATION_ITEM", StringComparison.OrdinalIgnoreCase);

        internal Dictionary<long, StepEntity>? EntityMap { get; set; }

#region Create Step Entities

        // Method AddEntity
        internal void AddEntity(
            StepEntity entity,
            IwAObject? iwObj = null) {

            // Every entity goes into Entities so that TotalEntities moves on. Only entities with a
            // kernel object are entered in IwToEntityMap, so the later lookups by vertex, edge or
            // face depend on that registration.
            Entities.Add(entity);
            if (iwObj != null) {
                // A name attribute on the kernel object is copied to the entity, and it replaces
                // any name set before this call.
                if (iwObj.FindAttribute(IwAttribute.StringId.IwPartName)
                    is IwStringAttribute nameAttribute) {

                    entity.Name = nameAttribute.GetValue();
                }

                // Dictionary.Add throws if the same kernel object is registered twice, so each
                // vertex, edge, face or loop may map to only one entity.
                IwToEntityMap.Add(iwObj, entity);
            }
        }   // Method AddEntity

        // Method AddSubEntity
        /// <summary>
        /// Adds one typed part to a complex entity. The part takes its own id from Entities, but it
        /// is written only inside the complex entity.
        /// </summary>
        internal void AddSubEntity(ComplexEntity complexEntity, StepEntity subEntity) {
            subEntity.IsSubEntity = true;
            AddEntity(subEntity);
            complexEntity.SubEntities.Add(new SubEntity(subEntity.EntityType) { Entity = subEntity });
        }   // Method AddSubEntity

        // Method CreateAxis2PlacementEntities
        /// <summary>
        /// Creates the location, axis and reference direction of a placement before the placement
        /// itself, so the three get lower ids than the AXIS2_PLACEMENT_3D.
        /// </summary>
        internal Axis2Placement3D CreateAxis2PlacementEntities(IwAxis2Placement placement) {
            CartesianPoint location = new(TotalEntities, placement.Origin);
            AddEntity(location);
            Direction axis = new(TotalEntities, placement.ZAxis);
            AddEntity(axis);
            Direction refDirection = new(TotalEntities, placement.XAxis);
            AddEntity(refDirection);

            Axis2Placement3D placementStep = new(TotalEntities);
            AddEntity(placementStep);
            placementStep.Location = location;
            placementStep.Axis = axis;
            placementStep.RefDirection = refDirection;
            return placementStep;
        }   // Method CreateAxis2PlacementEntities

        // Method CreateAxis1PlacementEntities
        internal Axis1Placement CreateAxis1PlacementEntities(IwVector3d origin, IwVector3d axisVector) {
            CartesianPoint location = new(TotalEntities, origin);
            AddEntity(location);
            axisVector.Unitize();
            Direction axis = new(TotalEntities, axisVector);
            AddEntity(axis);

            Axis1Placement placementStep = new(TotalEntities);
            AddEntity(placementStep);
            placementStep.Location = location;
            placementStep.Axis = axis;
            return placementStep;
        }   // Method CreateAxis1PlacementEntities

        // Method CreateStepSurface
        /// <summary>
        /// Creates and registers a step-displayable representation of the specified surface, handling various
        /// surface types.
        /// </summary>
        /// <remarks>This method converts supported surface types into their corresponding step entity
        /// representations and registers them for use in step-based operations. If the surface type is not
        /// recognized, an assertion failure is triggered.</remarks>
        /// <param name="surface">The surface to be converted into a step entity. Can be a supported IwSurface subclass, such as a plane,
        /// cylinder, cone, sphere, torus, or parametric surface.</param>
        /// <returns>A StepEntity representing the surface in a step-displayable form. The returned entity is already added to
        /// the appropriate collection.</returns>
        internal StepEntity CreateStepSurface(
            IwSurface surface) {

            if (surface is IwBSPlane bSPlane) {
                Axis2Placement3D p22 = CreateAxis2PlacementEntities(bSPlane.Position);
                Plane planeSurface = new(TotalEntities);
                AddEntity(planeSurface);
                planeSurface.Position = p22;
                return planeSurface;
            }

            if (surface is IwBSCylinder bSCylinder) {
                Axis2Placement3D p22 =
                    CreateAxis2PlacementEntities(bSCylinder.Position);
                CylindricalSurface cySurface = new(TotalEntities);
                AddEntity(cySurface);
                cySurface.Radius = bSCylinder.RadiusOfCylinder;
                cySurface.Position = p22;
                return cySurface;
            }

            if (surface is IwBSCone bSCone) {
                Axis2Placement3D p22 =
                    CreateAxis2PlacementEntities(bSCone.Position);
                ConicalSurface coneSurface = new(TotalEntities);
                AddEntity(coneSurface);
                coneSurface.Radius = bSCone.BottomRadius;
                coneSurface.Position = p22;
                coneSurface.SemiAngle = bSCone.SemiAngle;
                return coneSurface;
            }

            if (surface is IwBSSphere bSSphere) {
                Axis2Placement3D p22 =
                    CreateAxis2PlacementEntities(bSSphere.Position);
                SphericalSurface sphericalSurface = new SphericalSurface(TotalEntities);
                AddEntity(sphericalSurface);
                sphericalSurface.Radius = bSSphere.RadiusOfSphere;
                sphericalSurface.Position = p22;
                return sphericalSurface;
            }

            if (surface is IwBSTorus bSTorus) {
                Axis2Placement3D p22 =
                    CreateAxis2PlacementEntities(bSTorus.Position);
                ToroidalSurface torusSurface = new(TotalEntities);
                AddEntity(torusSurface);
                torusSurface.MajorRadius = bSTorus.MajorTorusRadius;
                torusSurface.MinorRadius = bSTorus.MinorTorusRadius;
                torusSurface.Position = p22;
                return torusSurface;
            }

            if (surface is IwBSSurfOfExtrusion bSExtrusion) {
                bSExtrusion.GetCanonical(
                    out IwBSplineCurve curve,
                    out IwVector3d extrusionVector);

                // The curve and vector entities are created before the surface that references
                // them. This means they get lower ids than the surface.
                StepEntity composite = CreateStepCurve(curve);
                // This uses the ExtrusionVector property rather than the vector returned by
                // GetCanonical.
                Vector extrusionVectorStep = CreateStepVector(bSExtrusion.ExtrusionVector);

                SurfaceOfLinearExtrusion linearExtrusionSurface = new(TotalEntities);
                AddEntity(linearExtrusionSurface);
                linearExtrusionSurface.ExtrudedDirection = extrusionVectorStep;
                linearExtrusionSurface.SweptCurve = composite;
                return linearExtrusionSurface;
            }

          if (surface is IwBSSurfOfRevolution bSRevolution) {
                bSRevolution.GetCanonical(
                    out IwCurve curve,
                    out IwVector3d axisOrigin,
                    out IwVector3d axisVector);

                StepEntity composite = CreateStepCurve(curve);
                Axis1Placement axisPlacement = CreateAxis1PlacementEntities(axisOrigin, axisVector);

                SurfaceOfRevolution surfaceOfRevolution = new(TotalEntities);
                AddEntity(surfaceOfRevolution);
                surfaceOfRevolution.SweptCurve = composite;
                surfaceOfRevolution.AxisPosition = axisPlacement;
                return surfaceOfRevolution;
            }

            if (surface is IwOffsetSurface offset) {
                // The base surface is converted recursively first, so nested offsets produce a
                // chain of offset entities.
                StepEntity basisSurface = CreateStepSurface(offset.BaseSurface);
                _ = offset.OffsetDistance;

                OffsetSurface offsetsrf = new(TotalEntities);
                AddEntity(offsetsrf);
                offsetsrf.BasisSurface = basisSurface;
                offsetsrf.Distance = offset.OffsetDistance;
                return offsetsrf;
            }

            if (surface is IwBSplineSurface bsplineSurf) {
                IwTArray<IwVector3d> controlPoints = [];
                IwTArray<double> weights = [];
                IwTArray<double> uVKnots = [];
                IwTArray<int> uVKnotsMult = [];
                IwTArray<double> vUKnots = [];
                IwTArray<int> vUKnotsMult = [];

                bsplineSurf.GetCanonical(
                    out int uDegree,
                    out int vDegree,
                    controlPoints,
                    out IwBSplineSurfaceForm form,
                    uVKnotsMult,
                    vUKnotsMult,
                    uVKnots,
                    vUKnots,
                    out IwKnotType knotType,
                    weights);

                bool uIsClosed = bsplineSurf.IsClosed(
                    bsplineSurf.NaturalUVDomain,
                    IwSrfParamType.UDirection);
                bool vIsClosed = bsplineSurf.IsClosed(
                    bsplineSurf.NaturalUVDomain,
                    IwSrfParamType.VDirection);
                int numU = bsplineSurf.GetNumberControlPoints(
                    IwSrfParamType.UDirection);
                int numV = bsplineSurf.GetNumberControlPoints(
                    IwSrfParamType.VDirection);

                if (bsplineSurf.IsRational()) {
                    // A rational B-spline surface is written as one complex entity. Its parts are
                    // the bounded surface, B-spline surface, knots, geometric item, rational
                    // weights, representation item and surface. They are added in that order and
                    // each gets its own id.
                    ComplexEntity cmplxEnt = new ComplexEntity(TotalEntities);
                    AddEntity(cmplxEnt);

                    GenericStepEntity ent0 = new(
                        TotalEntities,
                        "BOUNDED_SURFACE");
                    AddSubEntity(cmplxEnt, ent0);

                    BSplineSurface surface0 = new(
                        TotalEntities,
                        "B_SPLINE_SURFACE");
                    AddSubEntity(cmplxEnt, surface0);
                    surface0.UDegree = uDegree;
                    surface0.VDegree = vDegree;
                    surface0.SurfaceForm = "UNSPECIFIED";
                    surface0.UClosed = uIsClosed;
                    surface0.VClosed = vIsClosed;
                    surface0.SelfIntersect = false;

                    BSplineSurfaceWithKnots surf1 = new(TotalEntities);
                    AddSubEntity(cmplxEnt, surf1);

                    // U knots and U multiplicities are read in pairs at the same index, so the two
                    // arrays from GetCanonical must be the same length.
                    for (int iter = 0; iter < uVKnots.Size; iter++) {
                        surf1.UKnots.Add(uVKnots[iter]);
                        surf1.UMultiplicities.Add(uVKnotsMult[iter]);
                    }
                    for (int iter = 0; iter < vUKnots.Size; iter++) {
                        surf1.VKnots.Add(vUKnots[iter]);
                        surf1.VMultiplicities.Add(vUKnotsMult[iter]);
                    }

                    surf1.KnotSpec = "UNSPECIFIED";

                    GenericStepEntity ent2 = new(
                        TotalEntities,
                        "GEOMETRIC_REPRESENTATION_ITEM");
                    AddSubEntity(cmplxEnt, ent2);

                    RationalBSplineSurface surf3 = new(TotalEntities);
                    AddSubEntity(cmplxEnt, surf3);
                    for (int udx = 0; udx < numU; udx++) {
                        List<double> uWeights = [];
                        surf3.Weights.Add(uWeights);
                        List<CartesianPoint> controlPtsRow = [];
                        surface0.ControlPointsNet.Add(controlPtsRow);
                        for (int vdx = 0; vdx < numV; vdx++) {
                            // Control points arrive as one flat array in U-major order, so row
                            // udx, column vdx sits at udx * numV + vdx. With numU = 3 and numV =
                            // 4, the point at row 1, column 2 is index 6. The net is built as numU
                            // rows of numV points, with weights kept in the same shape.
                            int icp = udx * numV + vdx;
                            IwVector3d cp = controlPoints[icp];
                            double wt = weights[icp];
                            CartesianPoint cpStep = new(TotalEntities, cp);
                            AddEntity(cpStep);
                            controlPtsRow.Add(cpStep);
                            uWeights.Add(wt);
                        }
                    }

                    GenericStepEntity ent4 = new(
                        TotalEntities,
                        "REPRESENTATION_ITEM");
                    AddSubEntity(cmplxEnt, ent4);
                    GenericStepEntity ent5 = new(
                        TotalEntities,
                        "SURFACE");
                    AddSubEntity(cmplxEnt, ent5);
                    return cmplxEnt;
                }
                else {
                    BSplineSurfaceWithKnots surface0 = new(TotalEntities);
                    AddEntity(surface0);
                    surface0.UDegree = uDegree;
                    surface0.VDegree = vDegree;
                    surface0.SurfaceForm = "UNSPECIFIED";
                    surface0.UClosed = uIsClosed;
                    surface0.VClosed = vIsClosed;
                    surface0.SelfIntersect = false;
                    surface0.KnotSpec = "UNSPECIFIED";
                    for (int udx = 0; udx < uVKnots.Size; udx++) {
                        surface0.UKnots.Add(uVKnots[udx]);
                        surface0.UMultiplicities.Add(uVKnotsMult[udx]);
                    }
                    for (int vdx = 0; vdx < vUKnots.Size; vdx++) {
                        surface0.VKnots.Add(vUKnots[vdx]);
                        surface0.VMultiplicities.Add(vUKnotsMult[vdx]);
                    }
                    for (int udx = 0; udx < numU; udx++) {
                        List<CartesianPoint> controlPtsRow = [];
                        surface0.ControlPointsNet.Add(controlPtsRow);
                        for (int vdx = 0; vdx < numV; vdx++) {
                            // This uses the same U-major indexing as the rational branch, so row
                            // 2, column 0 of a net with numV = 4 is index 8.
                            int icp = (udx * numV) + vdx;
                            IwVector3d cp = controlPoints[icp];
                            CartesianPoint cpStep = new(TotalEntities, cp);
                            AddEntity(cpStep);
                            controlPtsRow.Add(cpStep);
                        }
                    }
                    return surface0;
                }
            }

            // A surface type not handled above triggers an assertion and returns null to the
            // caller.
            IwAssert.Fails("Missing Unimplemented Surface Type");

            return null!;
        }   // Method CreateStepSurface

        // Method CreateStepVector
        /// <summary>
        /// Creates a step-compatible vector from the specified three-dimensional vector, adding the corresponding
        /// direction and vector entities.
        /// </summary>
        /// <remarks>This method modifies the input vector by unitizing it and creates associated entities
        /// for use in step-based geometry processing.</remarks>
        /// <param name="vec">The three-dimensional vector to be converted. The vector will be unitized as part of the conversion process.</param>
        /// <returns>A Vector step entity representing the input vector, including its orientation and magnitude references.</returns>
        internal Vector CreateStepVector(IwVector3d vec) {
            // The length is taken before Unitize changes vec. The direction carries the unit
            // vector and the magnitude keeps the original length. For example, (3,0,4) becomes
            // direction (0.6,0,0.8) with magnitude 5. A zero-length vector gives magnitude 0.
            double length = vec.Length();
            vec.Unitize();
            Direction dirStep = new(TotalEntities, vec);
            AddEntity(dirStep);

            Vector vecStep = new(TotalEntities);
            AddEntity(vecStep);
            vecStep.Magnitude = length;
            vecStep.Orientation = dirStep;
            return vecStep;
        }   // Method CreateStepVector

        // Method CreateStepCurve
        /// <summary>
        /// Creates a corresponding step-displayable curve entity from the specified parametric curve.
        /// </summary>
        /// <remarks>This method supports multiple curve types, including lines, circles, ellipses,
        /// parabolas, hyperbolas, and B-spline curves. If the specified curve type is not supported, an assertion
        /// failure is triggered and the method returns null.</remarks>
        /// <param name="curve">The parametric curve to convert into a step entity. Supported curve types include IwLine, IwBSCircle,
        /// IwBSEllipse, IwBSParabola, IwBSHyperbola, and IwBSplineCurve.</param>
        /// <returns>A StepEntity representing the input curve in a step-displayable format, or null if the curve type is
        /// unsupported.</returns>
        internal StepEntity CreateStepCurve(IwCurve curve) {

            if (curve is IwLine iwLine) {
                Line lineStep = new(TotalEntities);
                AddEntity(lineStep);
                IwVector3d start = iwLine.StartPoint;
                IwVector3d lineVec = iwLine.LineVector;
                double scale = iwLine.Scale;
                CartesianPoint startPt = new(TotalEntities, start);
                AddEntity(startPt);
                // The line's vector is scaled by Scale, so the STEP vector magnitude holds the
                // parameter scale.
                Vector lineVecStep = CreateStepVector(lineVec * scale);

                lineStep.Direction = lineVecStep;
                lineStep.Point = startPt;
                return lineStep;
            }

            if (curve is IwBSCircle circle) {
                Circle circleStep = new(TotalEntities);
                AddEntity(circleStep);
                circleStep.Radius = circle.Radius;
                Axis2Placement3D p22 = CreateAxis2PlacementEntities(circle.Position);
                circleStep.Position = p22;
                return circleStep;
            }

            if (curve is IwBSEllipse ellipse) {
                Ellipse ellipseStep = new(TotalEntities);
                AddEntity(ellipseStep);
                ellipseStep.SemiAxis1 = ellipse.m_radiusAtXAxis;
                ellipseStep.SemiAxis2 = ellipse.m_radiusAtYAxis;
                Axis2Placement3D p22 =
                    CreateAxis2PlacementEntities(ellipse.Position);
                ellipseStep.Position = p22;
                return ellipseStep;
            }

            if (curve is IwBSParabola iwParabola) {
                Parabola parabola = new(TotalEntities);
                AddEntity(parabola);
                parabola.FocalDistance = iwParabola.FocalDist;
                parabola.Position = CreateAxis2PlacementEntities(iwParabola.Position);
                return parabola;
            }

            if (curve is IwBSHyperbola iwHyperbola) {
                Hyperbola hyperbola = new(TotalEntities);
                AddEntity(hyperbola);
                hyperbola.SemiAxis = iwHyperbola.SemiAxis;
                hyperbola.SemiImagAxis = iwHyperbola.SemiImageAxis;
                hyperbola.Position = CreateAxis2PlacementEntities(iwHyperbola.Position);
                return hyperbola;
            }

          if (curve is IwBSplineCurve nurbsCurve) {
                IwTArray<IwVector3d> controlPoints = [];
                IwTArray<double> weights = [];
                IwTArray<double> knots = [];
                IwTArray<int> knotMults = [];

                nurbsCurve.GetCanonical(
                    out _,
                    out int degree,
                    controlPoints,
                    out IwBSplineCurveForm curveForm,
                    knotMults,
                    knots,
                    out IwKnotType knotType,
                    weights);

                if (nurbsCurve.IsRational) {
                    // A rational curve is likewise one complex entity assembled from its parts in
                    // a fixed order. The control points are stored on the B_SPLINE_CURVE part,
                    // while the weights go on the rational part.
                    ComplexEntity cmplxEntity = new ComplexEntity(TotalEntities);
                    AddEntity(cmplxEntity);

                    GenericStepEntity ent0 = new(
                        TotalEntities,
                        "BOUNDED_CURVE");
                    AddSubEntity(cmplxEntity, ent0);

                    BSplineCurve curve0 = new(TotalEntities, "B_SPLINE_CURVE");
                    AddSubEntity(cmplxEntity, curve0);
                    curve0.Degree = degree;
                    curve0.CurveForm = "UNSPECIFIED";
                    curve0.ClosedCurve = nurbsCurve.IsClosed(nurbsCurve.NaturalInterval);
                    curve0.SelfIntersect = false;

                    BSplineCurveWithKnots curve1 = new(
                        TotalEntities,
                        "B_SPLINE_CURVE_WITH_KNOTS");
                    AddSubEntity(cmplxEntity, curve1);
                    curve1.KnotSpec = "UNSPECIFIED";
                    for (int iter = 0; iter < knots.Size; iter++) {
                        curve1.Knots.Add(knots[iter]);
                        curve1.KnotMultiplicities.Add(knotMults[iter]);
                    }

                    GenericStepEntity ent2 = new(TotalEntities, "CURVE");
                    AddSubEntity(cmplxEntity, ent2);
                    GenericStepEntity ent3 = new(
                        TotalEntities,
                        "GEOMETRIC_REPRESENTATION_ITEM");
                    AddSubEntity(cmplxEntity, ent3);

                    RationalBSplineCurve rationalCurve = new(TotalEntities);
                    AddSubEntity(cmplxEntity, rationalCurve);
                    // The weights are copied in control-point order, so weight i belongs to
                    // control point i.
                    foreach (double wt in weights) {
                        rationalCurve.Weights.Add(wt);
                    }
                    for (int idx = 0; idx < controlPoints.Size; idx++) {
                        _ = weights[idx];
                        IwVector3d cp = controlPoints[idx];
                        CartesianPoint cpStep = new(TotalEntities, cp);
                        AddEntity(cpStep);
                        curve0.ControlPoints.Add(cpStep);
                    }

                    GenericStepEntity ent5 = new(
                        TotalEntities,
                        "REPRESENTATION_ITEM");
                    AddSubEntity(cmplxEntity, ent5);

                    return cmplxEntity;
                }
                else {
                    BSplineCurveWithKnots curve0 = new(
                        TotalEntities,
                        "B_SPLINE_CURVE_WITH_KNOTS");
                    AddEntity(curve0);

                    curve0.Degree = degree;
                    curve0.CurveForm = "UNSPECIFIED";
                    curve0.ClosedCurve = nurbsCurve.IsClosed(nurbsCurve.NaturalInterval);
                    curve0.SelfIntersect = false;
                    curve0.KnotSpec = "UNSPECIFIED";
                    for (int iter = 0; iter < knots.Size; iter++) {
                        curve0.Knots.Add(knots[iter]);
                        curve0.KnotMultiplicities.Add(knotMults[iter]);
                    }
                    foreach (IwVector3d cp in controlPoints) {
                        CartesianPoint cpStep = new(TotalEntities, cp);
                        AddEntity(cpStep);
                        curve0.ControlPoints.Add(cpStep);
                    }
                    return curve0;
                }
            }

            // A curve type not handled above triggers an assertion and returns null.
            IwAssert.Fails("Missing Unimplemented Curve Type");
            return null!;
        }   // Method CreateStepCurve

        // Method AddStepBrepEdges
        /// <summary>
        /// Adds step representations of all edges in the specified B-rep solid to the solid's topology.
        /// </summary>
        /// <remarks>This method converts each edge in the B-rep solid into its corresponding STEP edge
        /// entity and updates the solid's topology accordingly. The method ensures that each edge is represented in
        /// the correct orientation with respect to its adjacent vertices.</remarks>
        /// <param name="brep">The B-rep solid containing the edges to be converted. This parameter must not be null.</param>
        internal void AddStepBrepEdges(IwBrep brep) {

            foreach (IwEdge iwEdge in brep.GetEdges()) {
                EdgeCurve edgeStep = new(TotalEntities);
                AddEntity(edgeStep, iwEdge);

                IwVertex v0 = iwEdge.PrimaryEdgeuse.Vertexuse.Vertex;
                IwVertex v1 = iwEdge.GetOtherVertex(v0);
                // The ends are swapped when the primary edge use is opposite, so start and end
                // follow the curve direction. SameSense can then always be true.
                if (iwEdge.PrimaryEdgeuse.Orientation ==
                    IwOrientationType.OppositeOrientation) {

                    IwVertex vhold = v0;
                    v0 = v1;
                    v1 = vhold;
                }
                edgeStep.SameSense = true;

                Vertex vertex0 = (Vertex)IwToEntityMap[v0];
                Vertex vertex1 = (Vertex)IwToEntityMap[v1];
                edgeStep.EdgeStart = vertex0;
                edgeStep.EdgeEnd = vertex1;
            }
        }   // Method AddStepBrepEdges

        // Method AddStepBrepCurves
        /// <summary>
        /// Generates and assigns step-compatible edge geometry to each edge in the specified B-rep object.
        /// </summary>
        /// <remarks>This method processes all edges in the provided B-rep, converting their curve geometry
        /// into a format suitable for STEP operations and updating the corresponding EdgeCurve entity in the internal
        /// map. It is typically used when preparing a B-rep for export or further topological processing. The method
        /// modifies the internal state of the underlying map and does not return a value.</remarks>
        /// <param name="brep">The B-rep object containing the edges whose curves are to be processed. Cannot be null.</param>
        internal void AddStepBrepCurves(IwBrep brep) {

            foreach (IwEdge iwEdge in brep.GetEdges()) {
                EdgeCurve edgeStep = (EdgeCurve)IwToEntityMap[iwEdge];
                edgeStep.EdgeGeometry = CreateStepCurve(iwEdge.Curve);
            }
        }   // Method AddStepBrepCurves

        // Method AddStepBrepSurfaces
        /// <summary>
        /// Generates and assigns step-compatible geometry to each face in the specified B-rep.
        /// </summary>
        /// <remarks>This method processes all faces of the provided B-rep, applying step geometry
        /// assignment. It is typically used when preparing a B-rep for export in step or similar formats, or when
        /// interoperating with step-based modeling applications.</remarks>
        /// <param name="brep">The B-rep object whose faces will be processed. Cannot be null.</param>
        internal void AddStepBrepSurfaces(IwBrep brep) {

            foreach (IwFace iwFace in brep.GetFaces()) {
                Face faceStep = (Face)IwToEntityMap[iwFace];
                faceStep.FaceGeometry = CreateStepSurface(iwFace.Surface);
            }
        }   // Method AddStepBrepSurfaces

        // Method AddStepBrepVertices
        /// <summary>
        /// Adds vertex representations to the specified B-rep model using STEP-compatible data structures.
        /// </summary>
        /// <remarks>This method updates the B-rep model by creating and associating vertex entities based
        /// on the current vertex points. It is intended for scenarios where B-rep model data needs to be prepared for
        /// STEP-based processing or data exchange.</remarks>
        /// <param name="brep">The B-rep model to which vertex data will be added. Must not be null.</param>
        internal void AddStepBrepVertices(IwBrep brep) {

            // Points are created in a first pass and vertices in a second. As a result, all point
            // ids come before the vertex ids, and the vertex at index i uses point i.
            IwTArray<IwVertex> iwVertices = brep.GetVertices();
            IwTArray<CartesianPoint> iwCartVertices = [];
            for (int ivx = 0; ivx < iwVertices.Size; ivx++) {
                IwVector3d vertex = iwVertices[ivx].Point;
                CartesianPoint vertexStep = new(TotalEntities);
                AddEntity(vertexStep);
                vertexStep.FromIwVector3d(vertex);
                iwCartVertices.Add(vertexStep);
            }

            for (int ivx = 0; ivx < iwVertices.Size; ivx++) {
                IwVertex iwVertex = iwVertices[ivx];
                CartesianPoint cartPoint = iwCartVertices[ivx];

                Vertex vertexStep = new(TotalEntities);
                // Only the Vertex is registered against the kernel vertex. The CartesianPoint is
                // not mapped.
                AddEntity(vertexStep, iwVertex);
                vertexStep.VertexGeometry = cartPoint;
            }
        }   // Method AddStepBrepVertices

        // Method AddStepFacesToStepShell
        /// <summary>
        /// Adds STEP faces corresponding to the specified IW faces to the given STEP shell.
        /// </summary>
        /// <remarks>This method processes unique faces from the provided IW shell, creating STEP faces
        /// and associating them with the STEP shell. Each face is aligned with its orientation in the IW shell. The
        /// method is typically used in geometric processing workflows where both IW and STEP representations are
        /// required.</remarks>
        /// <param name="shell">The STEP shell to which the newly created STEP faces will be added.</param>
        /// <param name="iwShell">The IW shell containing the source faces that will be converted to STEP faces and associated with the STEP
        /// shell.</param>
        internal void AddStepFacesToStepShell(Shell shell, IwShell iwShell) {
            HashSet<IwFace> facesMap = [];
            IwTArray<IwFaceuse> faceuses = [];
            IwTArray<IwEdgeuse> edgeuses = [];
            IwTArray<IwLoopuse> loopuses = [];
            iwShell.GetFaceuses(faceuses);
            // A solid region's shell holds the faceuses that face into the solid, while a STEP
            // face of a closed shell faces out of it, so those faces are written through their
            // other faceuse.
            bool bOutOfSolid = !iwShell.Region.IsVoidRegion;
            foreach (IwFaceuse shellFaceuse in faceuses) {
                IwFaceuse faceuse = bOutOfSolid ? shellFaceuse.OtherFaceuse : shellFaceuse;
                IwFace face = faceuse.Face;
                // A face can appear in more than one face use. Only the first use is converted,
                // and its orientation decides SameSense.
                if (!facesMap.Contains(face)) {
                    facesMap.Add(face);
                    Face faceStep = new(TotalEntities);
                    AddEntity(faceStep, faceuse.Face);
                    shell.CfsFaces.Add(faceStep);
                    faceStep.SameSense = true;
                    if (faceuse.Orientation == IwOrientationType.OppositeOrientation) {
                        faceStep.SameSense = false;
                    }
                    // A surface of revolution is written in its canonical form (CreateStepSurface:
                    // angle first, then the curve); one whose U and V are swapped has its normal
                    // the other way round there, so the face's sense turns with it.
                    if (face.Surface?.GetType() == typeof(IwBSSurfOfRevolution) && ((IwBSSurfOfRevolution)face.Surface).SwapUVFlag) {
                        faceStep.SameSense = !faceStep.SameSense;
                    }

                    // The loop-use and edge-use arrays are reused across iterations. This relies
                    // on GetLoopuses and GetEdgeuses replacing their contents.
                    faceuse.GetLoopuses(loopuses);
                    for (int ilx = 0; ilx < loopuses.Size; ilx++) {
                        string name = "";

                        FaceBound faceBound;
                        IwLoopuse loopuse = loopuses[ilx];
                        
                        // The first loop is the outer loop
                        if (ilx == 0) {
                            // Outer loop
                            faceBound = new FaceOuterBound(TotalEntities);
                            faceBound.Name = name;
                            AddEntity(faceBound, loopuse);
                            faceStep.Bounds.Add(faceBound);
                            faceBound.Orientation = true;
                        }
                        else {
                            // Inner loop
                            faceBound = new FaceBound(TotalEntities);
                            faceBound.Name = name;
                            AddEntity(faceBound, loopuse);
                            faceStep.Bounds.Add(faceBound);
                            faceBound.Orientation = true;
                        }
                        EdgeLoop edgeLoopStep;
                        // A vertex loop takes its vertex from IwToEntityMap, so the vertices must
                        // already be added.
                        if (loopuse.IsVertexLoopuse()) {
                            VertexLoop vertexLoopStep = new(TotalEntities);
                            vertexLoopStep.LoopVertex =
                                (Vertex)IwToEntityMap[
                                    loopuse.Vertexuse.Vertex];
                            AddEntity(vertexLoopStep, loopuse.Loop);
                            faceBound.Bound = vertexLoopStep;
                        }
                        else {
                            edgeLoopStep = new(TotalEntities);
                            AddEntity(edgeLoopStep, loopuse.Loop);
                            faceBound.Bound = edgeLoopStep;
                            // The faceuse's loop already runs round the face as the face is
                            // written (SameSense included), so its edges go in as they are.
                            loopuse.GetEdgeuses(edgeuses);
                            foreach (IwEdgeuse edgeuse in edgeuses) {
                                IwEdge edge = edgeuse.Edge;
                                EdgeCurve edgeStep =
                                    (EdgeCurve)IwToEntityMap[edge];
                                OrientedEdge orientedEdge = new(TotalEntities);
                                AddEntity(orientedEdge, edgeuse);
                                edgeLoopStep.EdgeList.Add(orientedEdge);

                                if (edgeuse.Orientation ==
                                    IwOrientationType.SameOrientation) {
                                    orientedEdge.Orientation = true;
                                }
                                else {
                                    orientedEdge.Orientation = false;
                                }
                                orientedEdge.EdgeElement = edgeStep;
                            }
                        }
                    }
                }
            }
        }   // Method AddStepFacesToStepShell

        // Method CreateEntities
        /// <summary>
        /// Builds the entities of a STEP file from kernel objects: one application context and
        /// protocol, one representation context with its length, angle and solid angle units and
        /// its uncertainty, and for each brep a product (product, formation, definition, shape,
        /// shape definition representation) whose representation holds the brep as manifold solids
        /// (closed) or as a shell based surface model (open). Free curves and surfaces go into one
        /// geometric set of their own product. Coordinates are written as they are; units only
        /// names the length unit they are in. Assembly instances are not written.
        /// </summary>
        public void CreateEntities(IwTArray<IwCurve> curves, IwTArray<IwSurface> surfaces,
            IwTArray<IwAssemblyInstance> instances, IwTArray<IwBrep> breps, IwUnits units) {

            ApplicationContext application = new(TotalEntities) {
                Application = "configuration controlled 3D designs of mechanical parts and assemblies" };
            AddEntity(application);
            AddEntity(new ApplicationProtocolDefinition(TotalEntities) {
                Status = "international standard",
                ApplicationInterpretedModelSchemaName = "ap203_configuration_controlled_3d_design_of_mechanical_parts_and_assemblies_mim_lf",
                ApplicationProtocolYear = 2011, ApplicationContext = application });
            ProductContext productContext = new(TotalEntities) {
                Name = "", FrameOfReference = application, DisciplineType = "mechanical" };
            AddEntity(productContext);
            ProductDefinitionContext definitionContext = new(TotalEntities) {
                Name = "part definition", FrameOfReference = application, DisciplineType = "design" };
            AddEntity(definitionContext);

            ComplexEntity lengthUnit = CreateLengthUnit(units);
            ComplexEntity angleUnit = CreateSiUnit(new PlaneAngleUnit(0), null, "RADIAN");
            ComplexEntity solidAngleUnit = CreateSiUnit(new SolidAngleUnit(0), null, "STERADIAN");
            double tolerance = 0.0;
            foreach (IwBrep brep in breps) {
                tolerance = System.Math.Max(tolerance, brep.Tolerance);
            }
            UncertaintyMeasureWithUnit uncertainty = new(TotalEntities) {
                ValueComponent = tolerance > 0.0 ? tolerance : 1E-07, UnitComponent = lengthUnit,
                UncertaintyType = "distance_accuracy_value", Description = "confusion accuracy" };
            AddEntity(uncertainty);
            ComplexEntity context = new(TotalEntities);
            AddEntity(context);
            AddSubEntity(context, new GeometricRepresentationContext(TotalEntities) { CoordinateSpaceDimension = 3 });
            GlobalUncertaintyAssignedContext uncertaintyContext = new(TotalEntities);
            uncertaintyContext.Uncertainties.Add(uncertainty);
            AddSubEntity(context, uncertaintyContext);
            GlobalUnitAssignedContext unitContext = new(TotalEntities);
            unitContext.Units.AddRange([lengthUnit, angleUnit, solidAngleUnit]);
            AddSubEntity(context, unitContext);
            AddSubEntity(context, new RepresentationContext(TotalEntities) {
                ContextIdentifier = "Context #1", ContextType = "3D Context with UNIT and UNCERTAINTY" });

            int partNumber = 0;
            foreach (IwBrep brep in breps) {
                AddStepBrepVertices(brep);
                AddStepBrepEdges(brep);
                AddStepBrepCurves(brep);
                // The faces are taken from the shells of the solid regions; a brep without any
                // (an open one) has its faces in the shells of the void regions.
                bool solid = brep.IsManifoldSolid();
                List<Shell> shells = [];
                foreach (bool voidRegions in new[] { false, true }) {
                    foreach (IwRegion region in brep.GetRegions()) {
                        if (region.IsVoidRegion != voidRegions) {
                            continue;
                        }
                        foreach (IwShell iwShell in region.GetShells()) {
                            if (iwShell.IsVertexShell() || iwShell.IsWireShell()) {
                                continue;
                            }
                            Shell shell = new(TotalEntities, solid ? "CLOSED_SHELL" : "OPEN_SHELL");
                            AddEntity(shell, iwShell);
                            AddStepFacesToStepShell(shell, iwShell);
                            shells.Add(shell);
                        }
                    }
                    if (shells.Count > 0) {
                        break;
                    }
                }
                AddStepBrepSurfaces(brep);

                ShapeRepresentation representation;
                List<StepEntity> bodies = [];
                // The bodies are added before the representation takes its id.
                if (solid) {
                    foreach (Shell shell in shells) {
                        ManifoldSolidBrep body = new(TotalEntities) { Outer = shell };
                        AddEntity(body, bodies.Count == 0 ? brep : null);
                        bodies.Add(body);
                    }
                    representation = new AdvancedBrepShapeRepresentation(TotalEntities);
                }
                else {
                    ShellBasedSurfaceModel body = new(TotalEntities) { SbsmBoundary = shells };
                    AddEntity(body, brep);
                    bodies.Add(body);
                    representation = new ManifoldSurfaceShapeRepresentation(TotalEntities);
                }
                string name = bodies.Count > 0 && !string.IsNullOrEmpty(bodies[0].Name) ? bodies[0].Name! : $"Part{++partNumber}";
                CreateProductEntities(name, representation, bodies, context, productContext, definitionContext);
            }

            if (curves.Size + surfaces.Size > 0) {
                GeometricSet set = new(TotalEntities) { Name = "" };
                AddEntity(set);
                foreach (IwCurve curve in curves) {
                    set.Elements.Add(CreateStepCurve(curve));
                }
                foreach (IwSurface surface in surfaces) {
                    set.Elements.Add(CreateStepSurface(surface));
                }
                CreateProductEntities("Geometry", new ShapeRepresentation(TotalEntities), [set], context, productContext, definitionContext);
            }
        }   // Method CreateEntities

        /// <summary>
        /// Adds a representation of the items in the given context (after a placement at the
        /// origin) and the product structure that owns it.
        /// </summary>
        private void CreateProductEntities(string name, ShapeRepresentation representation, List<StepEntity> items,
            ComplexEntity context, ProductContext productContext, ProductDefinitionContext definitionContext) {

            representation.Name = name;
            representation.ComplexContext = context;
            AddEntity(representation);
            representation.Items.Add(CreateAxis2PlacementEntities(IwAxis2Placement.Identity));
            representation.Items.AddRange(items);

            Product product = new(TotalEntities) { Id_Product = name, Name = name, Description = "" };
            product.FrameOfReference.Add(productContext);
            AddEntity(product);
            ProductRelatedProductCategory category = new(TotalEntities) { Name = "part" };
            category.Products.Add(product);
            AddEntity(category);
            ProductDefinitionFormation formation = new(TotalEntities) { Id_Formation = "", Description = "", Product = product };
            AddEntity(formation);
            ProductDefinition definition = new(TotalEntities) {
                Id_Definition = "design", Description = "", Formation = formation, Context = definitionContext };
            AddEntity(definition);
            ProductDefinitidorviRia shape = new(TotalEntities) { Name = "", Description = "", Definition = definition };
            AddEntity(shape);
            AddEntity(new ShapeDefinitionRepresentation(TotalEntities) { Definition = shape, UsedRepresentation = representation });
        }

        /// <summary>
        /// The complex length unit entity of the given units: an SI unit (METRE with a prefix) or,
        /// for the other units, a conversion-based unit defined through millimetres.
        /// </summary>
        private ComplexEntity CreateLengthUnit(IwUnits units) {
            string? prefix = units switch {
                IwUnits.Meters => null,
                IwUnits.Millimeters => "MILLI",
                IwUnits.Centimeters => "CENTI",
                IwUnits.Microns => "MICRO",
                IwUnits.Nanometers => "NANO",
                IwUnits.Kilometers => "KILO",
                IwUnits.Megameters => "MEGA",
                _ => "",
            };
            if (prefix != "") {
                return CreateSiUnit(new LengthUnit(0), prefix, "METRE");
            }

            ComplexEntity millimetre = CreateSiUnit(new LengthUnit(0), "MILLI", "METRE");
            LengthMeasureWithUnit factor = new(TotalEntities) {
                ValueComponent = IwMath.ConversionScale(units, IwUnits.Millimeters), UnitComponent = millimetre };
            AddEntity(factor);
            DimensionalExponents exponents = new(TotalEntities) { LengthExponent = 1.0 };
            AddEntity(exponents);
            string unitName = units switch {
                IwUnits.Inches => "INCH",
                IwUnits.Feet => "FOOT",
                IwUnits.Mils => "THOU",
                _ => units.ToString().ToUpperInvariant(),
            };
            ComplexEntity unit = new(TotalEntities);
            AddEntity(unit);
            AddSubEntity(unit, new ConversionBasedUnit(TotalEntities) { Name = unitName, ConversionFactor = factor });
            AddSubEntity(unit, new LengthUnit(TotalEntities));
            AddSubEntity(unit, new NamedUnit(TotalEntities) { Dimensions = exponents });
            return unit;
        }

        /// <summary>
        /// A complex SI unit entity: its kind (length, plane angle or solid angle unit), NAMED_UNIT
        /// and SI_UNIT, in the alphabetical order STEP requires.
        /// </summary>
        private ComplexEntity CreateSiUnit(StepEntity kind, string? prefix, string name) {
            ComplexEntity unit = new(TotalEntities);
            AddEntity(unit);
            List<StepEntity> parts = [kind, new NamedUnit(0) { UsesAsterisk = true }, new SiUnit(0) { Prefix = prefix ?? "$", Name = name }];
            foreach (StepEntity part in parts.OrderBy(part => part.EntityType, StringComparer.Ordinal)) {
                part.Id = TotalEntities;
                AddSubEntity(unit, part);
            }
            return unit;
        }
#endregion
    }
}   // class StepFileData

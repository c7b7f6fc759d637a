/*
 * Models a plane as a placement (origin and axes), a per-direction UV scale and a rectangular UV
 * domain, and keeps a degree-1 B-spline patch alongside it for the inherited surface machinery. A
 * UV pair maps to 3D as Origin + u·XAxis·scale.x + v·YAxis·scale.y. ProjectPointToUVDomain goes
 * the other way with dot products against the axes, and most operations here are built from these
 * two steps: curve and point dropping, line and plane intersection, coincidence checks and domain
 * unions. The methods that change position, scale or domain either rebuild the patch with MakeNurb
 * or call the base routine. Cases the closed forms do not cover are passed to the base B-spline
 * surface implementation.
 */
namespace Teltazo.SolidsSharp.Surface
{

  using Teltazo.SolidsSharp.Core;
  using Teltazo.SolidsSharp.Curve;
  using Teltazo.SolidsSharp.Performance;

  using System;

  using System.Text;

  /// <summary>
  /// Plane surface whose geometry lives in m_vPosition, m_vUVScale and m_vAnalUVDomain. The
  /// inherited NURBS representation is the bilinear patch that MakeNurb builds from the domain's
  /// four corners, or the patch that IsNurbSurfacePlane installs.
  /// </summary>
  [Serializable]
  public class IwBSPlane : IwBSplineSurface
  {
    /// <summary>
    /// Supplies the origin and the X and Y axes used by every evaluation and projection. Its ZAxis
    /// serves as the surface normal in EvaluateNormal, offsetting, coincidence and intersection
    /// tests.
    /// </summary>
    private IwAxis2Placement m_vPosition = new IwAxis2Placement(false);

    /// <summary>
    /// The single rectangular parameter domain. STEPUVDomain and NaturalUVDomain both return it,
    /// EvaluatePoint and Evaluate clamp to it, and IsBounded compares it against ±1.234567E+06, the
    /// value that the normal-only constructor and CreateCanonical assign.
    /// </summary>
    private IwExtent2d m_vAnalUVDomain;

    /// <summary>
    /// Model length covered by one parameter unit: moving u by 1 moves scale.x along XAxis, and
    /// moving v by 1 moves scale.y along YAxis. ProjectPointToUVDomain divides by these components.
    /// </summary>
    private IwVector2d m_vUVScale;

    /// <summary>
    /// Stores the given values without calling MakeNurb, so a caller has to build the B-spline
    /// itself. CreateCanonical calls MakeNurb, CreatePlaneUsingBoundingBox relies on
    /// AdjustSTEPUVDomain, and IsNurbSurfacePlane sets the NURBS pointer directly.
    /// </summary>
    public IwBSPlane(IwVector3d crOrigin, IwVector3d crXAxis, IwVector3d crYAxis, IwVector2d crUVScale, IwExtent2d crUVAnalDomain)
    {
      this.m_vAnalUVDomain = crUVAnalDomain;
      this.m_vUVScale = crUVScale;
      this.m_vPosition.SetCanonical(crOrigin, crXAxis, crYAxis);
    }

    /// <summary>
    /// Builds a plane from an origin and a normal with unit UV scale. Two unit vectors from
    /// MakeUnitOrthoVectors become the in-plane axes, and the domain is set to ±1.234567E+06 in
    /// both directions, which IsBounded reports as unbounded. No NURBS is built here.
    /// </summary>
    public IwBSPlane(IwVector3d crOrigin, IwVector3d crPlaneNormal)
    {
      this.m_vUVScale = new IwVector2d(1d, 1d);
      // The normal's squared length must exceed 1E-24, that is, its length must exceed 1E-12, or
      // the assertion fires before any axes are derived.
      IwAssert.IsTrue(crPlaneNormal.LengthSquared() > 1E-24);
      IwVector3d zero = new IwVector3d();
      IwVector3d v1 = new IwVector3d();
      IwVector3d v2 = new IwVector3d();
      // The first output (named zero) is not used. v1 and v2 become the X and Y axes passed to
      // SetCanonical.
      crPlaneNormal.MakeUnitOrthoVectors(null, out zero, out v1, out v2);
      this.m_vPosition.SetCanonical(crOrigin, v1, v2);
      // The domain is set after the placement. The field's own SetMinMax is called, so the stored
      // domain itself changes.
      this.m_vAnalUVDomain.SetMinMax(new IwVector2d(-1.234567E+06, -1.234567E+06), new IwVector2d(1.234567E+06, 1.234567E+06));
    }

    /// <summary>
    /// A plane through crOrigin with the given normal, bounded to the projection of the box's
    /// eight corners (as CreatePlaneUsingBoundingBox does).
    /// </summary>
    public IwBSPlane(IwVector3d crOrigin, IwVector3d crPlaneNormal, IwExtent3d crBox) : this(crOrigin, crPlaneNormal)
    {
      // Chains to the normal-based constructor, then shrinks the default domain to the bounding
      // rectangle of the box corners' UV projections. For example, if the derived axes come out as
      // world X and Y with unit scale, a box from (0,0,0) to (2,3,5) gives the domain [0,2]×[0,3].
      IwVector3d[] aCorners = new IwVector3d[8];
      crBox.ComputeEightCorners(aCorners);
      IwExtent2d uvbox = new IwExtent2d();
      uvbox.Init();
      foreach (IwVector3d vCorner in aCorners)
      {
        this.ProjectPointToUVDomain(vCorner, out IwVector2d uvPoint);
        uvbox.AddPoint2d(uvPoint);
      }
      // The corner rectangle normally differs from the ±1.234567E+06 default, so this call
      // replaces the domain and builds the NURBS through MakeNurb.
      this.AdjustSTEPUVDomain(uvbox);
    }

    /// <summary>
    /// Copy constructor. The base copies the B-spline part, and the three analytic fields are
    /// assigned from the source plane.
    /// </summary>
    public IwBSPlane(IwBSPlane crPlane) : base(crPlane)
    {
      this.m_vUVScale = crPlane.m_vUVScale;
      this.m_vPosition = crPlane.m_vPosition;
      this.m_vAnalUVDomain = crPlane.m_vAnalUVDomain;
    }

    /// <summary>
    /// Mutual containment means the two domains are equal, so nothing changes and the NURBS is not
    /// rebuilt. Any other rectangle, larger or smaller, replaces the domain and MakeNurb rebuilds
    /// the patch over it.
    /// </summary>
    public override void AdjustSTEPUVDomain(IwExtent2d crNewSTEPUVDomain)
    {
      if (crNewSTEPUVDomain.IsContainedBy(this.m_vAnalUVDomain) && this.m_vAnalUVDomain.IsContainedBy(crNewSTEPUVDomain))
        return;
      this.m_vAnalUVDomain = crNewSTEPUVDomain;
      this.MakeNurb();
    }

    public virtual void AssertValid()
    {
    }

    /// <summary>
    /// Hands back the three analytic fields, which together with SetCanonical form the plane's full
    /// canonical state.
    /// </summary>
    public void GetCanonical(out IwAxis2Placement position, out IwExtent2d uvDomain, out IwVector2d uvScale)
    {
      position = this.m_vPosition;
      uvDomain = this.m_vAnalUVDomain;
      uvScale = this.m_vUVScale;
    }

    /// <summary>
    /// Order matters. The NURBS pointer is cleared first, the three fields are replaced, and only
    /// then does MakeNurb read them to build a patch that matches the new plane.
    /// </summary>
    public void SetCanonical(IwAxis2Placement position, IwExtent2d uvDomain, IwVector2d uvScale)
    {
      this.SetFromNurbs(null);
      this.m_vAnalUVDomain = uvDomain;
      this.m_vUVScale = uvScale;
      this.m_vPosition = position;
      this.MakeNurb();
    }

    /// <summary>
    /// A plane has no interior breaks, so the minimum continuity is MathContinuity1And2. The list
    /// is cleared and then gets exactly two Discontinuous entries, whichever direction eSurfParam
    /// names.
    /// </summary>
    public override void CalculateContinuities(IwSrfParamType eSurfParam, out IwContinuityType reMinContinuityInSurfaceKnot, IwTArray<IwContinuityType> rContinuitiesAtKnots)
    {
      reMinContinuityInSurfaceKnot = IwContinuityType.MathContinuity1And2;
      rContinuitiesAtKnots.ReSet();
      rContinuitiesAtKnots.Add(IwContinuityType.Discontinuous);
      rContinuitiesAtKnots.Add(IwContinuityType.Discontinuous);
    }

    /// <summary>
    /// Measures how far each plane's four domain corners lie from the other plane and takes the
    /// larger of the two maxima; coincidence holds when that is below the tolerance. Non-planes
    /// are never reported coincident.
    /// </summary>
    public override void CoincidenceCheck(IwSurface crSurface, double d3DTolerance, out bool rbAreCoincident, out double rdMaxDistanceBetween, out bool rbOppositeOrientation)
    {
      // All outputs start at their negative defaults, so each early return reports not coincident,
      // same orientation and a distance of 0.
      rdMaxDistanceBetween = 0.0;
      rbOppositeOrientation = false;
      rbAreCoincident = false;
      // Only another IwBSPlane can be judged coincident. Any other surface type returns
      // immediately with the defaults.
      IwBSPlane plane1 = crSurface as IwBSPlane;
      if (plane1 == null)
        return;
      // The fractions 0 and 1 in both directions pick the four corners of a domain through
      // Evaluate.
      double[] numbers = new double[2]
      {
        0.0,
        1.0
      };
      IwVector3d origin1 = this.m_vPosition.Origin;
      IwVector3d zaxis1 = this.m_vPosition.ZAxis;
      double dMaxDistFromThis = 0.0;
      for (int uIndex = 0; uIndex < 2; ++uIndex)
      {
        for (int vIndex = 0; vIndex < 2; ++vIndex)
        {
          // The first pass measures the other plane's domain corners against this plane's origin
          // and normal.
          IwVector2d uv = plane1.m_vAnalUVDomain.Evaluate(numbers[uIndex], numbers[vIndex]);
          IwVector3d point = new IwVector3d();
          plane1.EvaluatePointFast(uv, out point);
          double dDist = 0.0;
          IwGeometryUtilities.PlanePointDistance(origin1, zaxis1, point, out dDist);
          if (dDist > dMaxDistFromThis)
            dMaxDistFromThis = dDist;
        }
      }
      IwVector3d origin2 = plane1.m_vPosition.Origin;
      IwVector3d zaxis2 = plane1.m_vPosition.ZAxis;
      double dMaxDistFromOther = 0.0;
      for (int uIndex = 0; uIndex < 2; ++uIndex)
      {
        for (int vIndex = 0; vIndex < 2; ++vIndex)
        {
          // The second pass measures this plane's corners against the other plane, so a small
          // plane lying inside a tilted large one is still caught by the large plane's corners.
          IwVector2d uv = this.m_vAnalUVDomain.Evaluate(numbers[uIndex], numbers[vIndex]);
          IwVector3d point = new IwVector3d();
          this.EvaluatePointFast(uv, out point);
          double dDist = 0.0;
          IwGeometryUtilities.PlanePointDistance(origin2, zaxis2, point, out dDist);
          if (dDist > dMaxDistFromOther)
            dMaxDistFromOther = dDist;
        }
      }
      // Worked example: with corner maxima of 0.002 and 0.005, dMaxDist is 0.005. That is
      // coincident for a tolerance of 0.01 but not for 0.005, because the test uses >=.
      double dMaxDist = System.Math.Max(dMaxDistFromThis, dMaxDistFromOther);
      if (dMaxDist >= d3DTolerance)
        return;
      // Coincident planes whose normals have a negative dot product are flagged as oppositely
      // oriented. A dot product of exactly 0 counts as the same orientation.
      if (zaxis2.Dot(zaxis1) < 0.0)
        rbOppositeOrientation = true;
      rbAreCoincident = true;
      // The distance is reported only on success. Non-coincident results keep the initial 0.
      rdMaxDistanceBetween = dMaxDist;
    }

    public override void Copy(out IwSurface rpNewSurface)
    {
      // Uses the copy constructor, so the new surface carries this plane's position, scale, domain
      // and base B-spline data.
      IwBSPlane iwBsPlane = new IwBSPlane(this);
      IwAssert.NotNull(iwBsPlane);
      rpNewSurface = iwBsPlane;
    }

    /// <summary>
    /// Gives the new plane the ±1.234567E+06 domain that IsBounded treats as unbounded, plus unit
    /// scale. MakeNurb is called explicitly because the five-argument constructor does not build
    /// the B-spline.
    /// </summary>
    public static void CreateCanonical(IwAxis2Placement crOrigin, out IwBSPlane rpNewPlane)
    {
      IwExtent2d rBox = new IwExtent2d(new IwVector2d(-1.234567E+06, -1.234567E+06), new IwVector2d(1.234567E+06, 1.234567E+06));
      rpNewPlane = new IwBSPlane(crOrigin.Origin, crOrigin.XAxis, crOrigin.YAxis, new IwVector2d(1.0, 1.0), rBox);
      rpNewPlane.MakeNurb();
    }

    /// <summary>
    /// Builds the iso-line as a straight segment between two evaluated points. UDirection fixes u
    /// and runs across the v range, and any other value fixes v and runs across u. Example: domain
    /// [0,10]×[0,4], UDirection, iso 3 gives the endpoints (3,0) and (3,4) and the parameter range
    /// [0,4].
    /// </summary>
    public override void CreateIsoParametricCurve(IwSrfParamType eSurfParam, double dIsoParameter, double d3DTolerance, out IwCurve rpNewIsoCurve, IwExtent2d? pOptDomain)
    {
      rpNewIsoCurve = null;
      IwExtent2d naturalUvDomain = this.NaturalUVDomain;
      IwVector2d min = naturalUvDomain.Min;
      IwVector2d max = naturalUvDomain.Max;
      // A supplied domain replaces the natural domain as the source of the running range.
      if (pOptDomain.HasValue)
      {
        min = pOptDomain.Value.Min;
        max = pOptDomain.Value.Max;
      }
      IwExtent1d rInterval = new IwExtent1d();
      switch (eSurfParam)
      {
        case IwSrfParamType.UDirection:
          min.x = dIsoParameter;
          max.x = dIsoParameter;
          rInterval.SetMinMax(min.y, max.y);
          break;
        default:
          min.y = dIsoParameter;
          max.y = dIsoParameter;
          rInterval.SetMinMax(min.x, max.x);
          break;
      }
      IwVector3d rPoint1 = new IwVector3d();
      IwVector3d rPoint2 = new IwVector3d();
      // EvaluatePointFast does not clamp, so an iso parameter outside the domain yields a line off
      // the plane's rectangle rather than one on its edge.
      this.EvaluatePointFast(min, out rPoint1);
      this.EvaluatePointFast(max, out rPoint2);
      IwLine isoLine;
      // Form value 3 is the one CreateSurfaceRay uses for model-space lines, and 2 the one it uses
      // for parameter-space lines.
      IwLine.CreateLineSegment(3, rPoint1, rPoint2, out isoLine);
      // The line is re-parameterised over the running parameter's range, so the curve parameter
      // matches the surface parameter along it.
      isoLine.EditParameterization(rInterval);
      rpNewIsoCurve = isoLine;
    }

    /// <summary>
    /// Produces exactly one offset surface: a copy of this plane moved along its ZAxis by the
    /// signed distance. Example: ZAxis (0,0,1) and an offset of -2 shift the origin by (0,0,-2),
    /// and the domain and scale are unchanged. The output array is cleared first.
    /// </summary>
    public override void CreateOffsetSurface(double dSignedOffsetDistance, double dApproximationTolerance, IwTArray<IwSurface> rOffsetSurfaces)
    {
      rOffsetSurfaces.ReSet();
      IwBSPlane transformAxis2PlacementWithScale = new IwBSPlane(this);
      // A new placement carries only the translation. Transform is then given no scale, so the
      // copy's UV scale stays as it was.
      IwAxis2Placement crRotateNMove = new IwAxis2Placement(false);
      IwVector3d crTranslate = this.m_vPosition.ZAxis * dSignedOffsetDistance;
      crRotateNMove.Translate(crTranslate);
      transformAxis2PlacementWithScale.Transform(crRotateNMove, null);
      rOffsetSurfaces.Add(transformAxis2PlacementWithScale);
    }

    /// <summary>
    /// Builds a plane on the given placement with unit scale and a provisional [0,1]×[0,1] domain.
    /// It then replaces the domain with the bounding rectangle of the eight box corners projected
    /// into UV, which also builds the NURBS through AdjustSTEPUVDomain.
    /// </summary>
    public static IwBSPlane CreatePlaneUsingBoundingBox(IwAxis2Placement placement, IwExtent3d bbox)
    {
      IwVector3d[] iwVector3ds = new IwVector3d[8];
      bbox.ComputeEightCorners(iwVector3ds);
      IwExtent2d iwExtent2d = new IwExtent2d(new IwVector2d(0.0, 0.0), new IwVector2d(1.0, 1.0));
      IwBSPlane iwBsPlane = new IwBSPlane(placement.Origin, placement.XAxis, placement.YAxis, new IwVector2d(1.0, 1.0), iwExtent2d);
      IwExtent2d uvbox = new IwExtent2d();
      uvbox.Init();
      for (int index = 0; index < 8; ++index)
      {
        IwVector2d uvPoint = new IwVector2d();
        iwBsPlane.ProjectPointToUVDomain(iwVector3ds[index], out uvPoint);
        uvbox.AddPoint2d(uvPoint);
      }
      iwBsPlane.AdjustSTEPUVDomain(uvbox);
      return iwBsPlane;
    }

    /// <summary>
    /// Makes a straight ray from crStartPoint to one edge of crUVDomain. UDirection moves only v,
    /// to the max or min edge, and any other value moves only u. Example: domain [0,4]×[0,2], start
    /// (1,1), UDirection toward upper gives the end (1,2).
    /// </summary>
    public override void CreateSurfaceRay(IwExtent2d crUVDomain, IwVector2d crStartPoint, bool bCurveInParameterSpace, bool bTowardUpperBoundaryOfDomain, IwSrfParamType eSurfParam, double d3DTolerance, out IwCurve rpRayCurve)
    {
      rpRayCurve = null;
      IwVector2d crPoint1 = crStartPoint;
      IwVector2d point2 = crStartPoint;
      if (eSurfParam == IwSrfParamType.UDirection)
      {
        if (bTowardUpperBoundaryOfDomain)
        {
          IwVector2d max = crUVDomain.Max;
          point2.y = max.y;
        }
        else
        {
          IwVector2d min = crUVDomain.Min;
          point2.y = min.y;
        }
      }
      else if (bTowardUpperBoundaryOfDomain)
      {
        IwVector2d max = crUVDomain.Max;
        point2.x = max.x;
      }
      else
      {
        IwVector2d min = crUVDomain.Min;
        point2.x = min.x;
      }
      IwVector3d rPoint1 = new IwVector3d();
      IwVector3d rPoint2 = new IwVector3d();
      int eCurveForm;
      // In parameter space the UV points are stored with z = 0 and form 2. Otherwise both points
      // are evaluated onto the plane and the line uses form 3.
      if (bCurveInParameterSpace)
      {
        eCurveForm = 2;
        rPoint1.x = crPoint1.x;
        rPoint1.y = crPoint1.y;
        rPoint1.z = 0.0;
        rPoint2.x = point2.x;
        rPoint2.y = point2.y;
        rPoint2.z = 0.0;
      }
      else
      {
        eCurveForm = 3;
        this.EvaluatePointFast(crPoint1, out rPoint1);
        this.EvaluatePointFast(point2, out rPoint2);
      }
      IwVector3d rResultVector = rPoint2 - rPoint1;
      double rLength = rResultVector.Length();
      rResultVector.Unitize();
      IwExtent1d rInterval = new IwExtent1d(0.0, 1.0);
      // The line is described by its start, a unit direction, its length and the parameter range
      // [0,1].
      rpRayCurve = new IwLine(rPoint1, rResultVector, rInterval, rLength, eCurveForm);
    }

    /// <summary>
    /// Maps a 3D curve into this plane's UV space, filling rpUVCurves and the distance outputs.
    /// Lines become 2D lines between clamped end projections. An analytic curve in a parallel
    /// plane, with equal UV scales, is copied, moved into the plane's frame and scaled. Other
    /// curves have their NURBS control points projected when each lies within tolerance of its
    /// normal foot, and the remaining cases go to base.DropCurve. Every path returns 0.
    /// </summary>
    public override int DropCurve(IwExtent2d crUVDomain, IwCurve cr3dCurve, IwExtent1d crInterval, double dApproximationTolerance, out double rdMaxDistToSurf, out double rdTheoreticalDeviation, IwTArray<IwCurve> rpUVCurves)
    {
      rdMaxDistToSurf = 0.0;
      rdTheoreticalDeviation = 0.0;
      rpUVCurves.ReSet();
      IwTArray<IwVector3d> rControlPoints = new IwTArray<IwVector3d>();
      IwTArray<int> rMultiplicities = new IwTArray<int>();
      IwTArray<double> rInteriorKnots = new IwTArray<double>();
      IwTArray<double> rWeights = new IwTArray<double>();
      try
      {
        // Squared tolerance, so the per-control-point check below compares squared lengths without
        // square roots.
        double dTolSq = dApproximationTolerance * dApproximationTolerance;
        IwLine iwLine1 = cr3dCurve as IwLine;
        if (iwLine1 != null)
        {
          IwVector3d rPoint1 = new IwVector3d();
          IwVector3d rPoint2 = new IwVector3d();
          iwLine1.EvaluatePoint(crInterval.Min, out rPoint1);
          iwLine1.EvaluatePoint(crInterval.Max, out rPoint2);
          IwVector2d rUvPoint1 = new IwVector2d();
          IwVector2d rUvPoint2 = new IwVector2d();
          this.ProjectPointToUVDomain(rPoint1, out rUvPoint1);
          this.ProjectPointToUVDomain(rPoint2, out rUvPoint2);
          // Clamping the projections to crUVDomain means rdMaxDistToSurf measures both the height
          // above the plane and any overhang beyond the domain, since the distances are taken to
          // the clamped points.
          IwVector2d crUvPoint1 = crUVDomain.ClampPoint2d(rUvPoint1);
          IwVector2d crUvPoint2 = crUVDomain.ClampPoint2d(rUvPoint2);
          IwVector3d rPoint3 = new IwVector3d();
          IwVector3d rPoint4 = new IwVector3d();
          this.EvaluatePointFast(crUvPoint1, out rPoint3);
          this.EvaluatePointFast(crUvPoint2, out rPoint4);
          double dStartDist = rPoint3.DistanceBetween(rPoint1);
          double dEndDist = rPoint4.DistanceBetween(rPoint2);
          rdMaxDistToSurf = System.Math.Max(dStartDist, dEndDist);
          IwVector2d rResultVector = crUvPoint2 - crUvPoint1;
          double rLength = rResultVector.Length();
          // UV segments no longer than 1E-06 skip this branch and continue to the analytic and
          // NURBS checks below.
          if (rLength > 1E-06)
          {
            rResultVector.Unitize();
            IwExtent1d rInterval = new IwExtent1d(0.0, 1.0);
            // The 2D line is stored with UV values in x and y and form 2. It is then
            // re-parameterised to crInterval so that its parameters match the 3D curve's.
            IwLine iwLine2 = new IwLine((IwVector3d) crUvPoint1, (IwVector3d) rResultVector, rInterval, rLength, 2);
            IwAssert.NotNull(iwLine2);
            iwLine2.EditParameterization(crInterval);
            rpUVCurves.Add(iwLine2);
            return 0;
          }
        }
        IwAnalyticCurve iwAnalyticCurve1 = cr3dCurve as IwAnalyticCurve;
        if (iwAnalyticCurve1 != null)
        {
          // The plane's normal and the curve's normal are each formed from their X and Y axes with
          // the vector * operator. A dot product equal to 1 or -1 means the curve lies in a plane
          // parallel to this one, so its shape survives the projection unchanged.
          IwVector3d zaxis = this.m_vPosition.XAxis * this.m_vPosition.YAxis;
          IwVector3d xaxis = iwAnalyticCurve1.Position.XAxis;
          IwVector3d yaxis = iwAnalyticCurve1.Position.YAxis;
          IwVector3d curveNormal = xaxis * yaxis;
          double dot = zaxis.DotFaster(ref curveNormal);
          if (IwMath.AreSame(dot, 1.0) || IwMath.AreSame(dot, -1.0))
          {
            // A single inverse scale is applied to all axes below, so only equal u and v scales
            // take this path. Non-uniform scales go to base.DropCurve.
            if (IwMath.AreSame(this.m_vUVScale.x, this.m_vUVScale.y))
            {
              IwVector2d rUvPoint = new IwVector2d();
              this.ProjectPointToUVDomain(iwAnalyticCurve1.Position.Origin, out rUvPoint);
              // projectedPoint is the foot of the curve's origin on this plane. Its distance from
              // that origin is the gap between the curve's plane and this one, reported as
              // rdMaxDistToSurf.
              IwVector3d projectedPoint = this.m_vPosition.Origin + rUvPoint.x * this.m_vPosition.XAxis * this.m_vUVScale.x + rUvPoint.y * this.m_vPosition.YAxis * this.m_vUVScale.y;
              rdMaxDistToSurf = projectedPoint.DistanceBetween(iwAnalyticCurve1.Position.Origin);
              IwCurve rpNewCurve;
              iwAnalyticCurve1.Copy(out rpNewCurve);
              IwAnalyticCurve iwAnalyticCurve2 = (IwAnalyticCurve) rpNewCurve;
              iwAnalyticCurve2.ConvertTo2D();
              // The copy's placement is re-expressed in this plane's local frame by transforming
              // with the inverse of Position.
              iwAnalyticCurve2.Position = iwAnalyticCurve1.Position.TransformAxis2Placement(this.Position.Invert());
              IwAssert.IsTrue(this.m_vUVScale.x > 1E-12);
              // Model lengths are divided by the UV scale. With scale 2, a model distance of 4
              // becomes 2 parameter units, matching what ProjectPointToUVDomain does to points.
              double dInvScale = 1.0 / this.m_vUVScale.x;
              IwVector3d rScale = new IwVector3d(dInvScale, dInvScale, dInvScale);
              IwAxis2Placement rRotateNMove = new IwAxis2Placement(false);
              iwAnalyticCurve2.Transform(rRotateNMove, new IwVector3d?(rScale));
              iwAnalyticCurve2.Trim(ref crInterval);
              rpUVCurves.Add(iwAnalyticCurve2);
              return 0;
            }
          }
          // Analytic curves that are not parallel, or planes with unequal scales, go to the
          // general base routine, and its outputs are kept.
          base.DropCurve(crUVDomain, cr3dCurve, crInterval, dApproximationTolerance, out rdMaxDistToSurf, out rdTheoreticalDeviation, rpUVCurves);
          return 0;
        }
        // Curves that are neither handled lines nor analytic curves are processed through their
        // NURBS form.
        IwBSplineCurve nurbs = cr3dCurve.GetNURBS(true);
        IwExtent1d naturalInterval = nurbs.NaturalInterval;
        int rDimension;
        int rDegree;
        IwBSplineCurveForm rCurveForm;
        IwKnotType reKnotType;
        // When the curve's natural interval extends beyond crInterval, a copy is trimmed so only
        // the requested part is projected and the source curve is left as it was.
        if (!naturalInterval.IsContainedBy(crInterval))
        {
          IwCurve rpNewCurve1;
          nurbs.Copy(out rpNewCurve1);
          IwBSplineCurve iwBsPlineCurve = (IwBSplineCurve) rpNewCurve1;
          IwAssert.NotNull(iwBsPlineCurve);
          iwBsPlineCurve.Trim(ref crInterval);
          iwBsPlineCurve.GetCanonical(out rDimension, out rDegree, rControlPoints, out rCurveForm, rMultiplicities, rInteriorKnots, out reKnotType, rWeights);
        }
        else
        {
          nurbs.GetCanonical(out rDimension, out rDegree, rControlPoints, out rCurveForm, rMultiplicities, rInteriorKnots, out reKnotType, rWeights);
        }
        // For each control point: project it, clamp it to the domain, evaluate the clamped point,
        // and track the largest squared distance between the control point and that point.
        double dMaxDistSq = 0.0;
        for (int index = 0; index < rControlPoints.Size; ++index)
        {
          IwVector3d rControlPoint = rControlPoints[index];
          IwVector2d uvPoint1 = new IwVector2d();
          this.ProjectPointToUVDomain(rControlPoint, out uvPoint1);
          IwVector2d crUvPoint = crUVDomain.ClampPoint2d(uvPoint1);
          IwVector3d point2 = new IwVector3d();
          this.EvaluatePointFast(crUvPoint, out point2);
          double dDistSq = point2.DistanceBetweenSquared(rControlPoint);
          if (dDistSq > dMaxDistSq)
            dMaxDistSq = dDistSq;
          IwVector3d rResultVector = new IwVector3d();
          // The normal line through the clamped point passes through the control point only if
          // clamping moved nothing sideways. If the control point lies farther than the tolerance
          // from that line, the projection is not exact and the base routine takes over.
          this.EvaluateNormal(crUvPoint, true, true, out rResultVector);
          double rLength = 0.0;
          IwGeometryUtilities.LineClosestPoint(point2, rResultVector, rControlPoint, out rLength);
          IwVector3d a = point2 + rLength * rResultVector;
          if ((a - rControlPoint).LengthSquared() > dTolSq)
          {
            base.DropCurve(crUVDomain, nurbs, crInterval, dApproximationTolerance, out rdMaxDistToSurf, out rdTheoreticalDeviation, rpUVCurves);
            return 0;
          }
          // The control point is replaced by its UV image with z = 0. Because the plane map is
          // affine, the curve built from these projected points is exactly the projection of the
          // curve.
          rControlPoints[index] = new IwVector3d(crUvPoint.x, crUvPoint.y, 0.0);
        }
        IwBSplineCurve iwBsPlineCurve1;
        // For rational curves with matching counts, each UV control point is multiplied by its
        // weight before CreateCanonical. The weights themselves are passed unchanged.
        if (nurbs.IsRational)
        {
          if (rControlPoints.Size == rWeights.Size)
          {
            for (int index = 0; index < rControlPoints.Size; ++index)
              rControlPoints[index] = rControlPoints[index] * rWeights[index];
          }
          // Dimension 2 marks the new curve as a parameter-space curve.
          IwBSplineCurve.CreateCanonical(2, rDegree, rControlPoints, rCurveForm, rMultiplicities, rInteriorKnots, reKnotType, rWeights, new IwExtent1d?(), out iwBsPlineCurve1);
        }
        else
          IwBSplineCurve.CreateCanonical(2, rDegree, rControlPoints, rCurveForm, rMultiplicities, rInteriorKnots, reKnotType, null, new IwExtent1d?(), out iwBsPlineCurve1);
        IwExtent1d rNewInterval = crInterval;
        // The UV curve is trimmed to the requested interval, so its parameter range follows
        // crInterval.
        iwBsPlineCurve1.Trim(ref rNewInterval);
        rpUVCurves.Add(iwBsPlineCurve1);
        // The deviation is reported as the largest control-point distance, because dMaxDistSq held
        // squared values.
        rdMaxDistToSurf = IwMath.Sqrt(dMaxDistSq);
        // The control-point projection is exact, so no approximation deviation is reported.
        rdTheoreticalDeviation = 0.0;
      }
      finally
      {
        // The temporary arrays are disposed on every exit, including the early returns inside the
        // try block.
        rControlPoints.Dispose();
        rMultiplicities.Dispose();
        rInteriorKnots.Dispose();
        rWeights.Dispose();
      }
      return 0;
    }

    /// <summary>
    /// Finds the foot of crTestPoint on the plane by orthogonal projection, clamps it to crUVDomain
    /// and returns one single-value solution holding its UV and distance. Example: plane z = 0 with
    /// unit scale, domain [0,1]², point (2,0.5,3). The foot (2,0.5) clamps to (1,0.5), giving a
    /// distance of √10 ≈ 3.162.
    /// </summary>
    public override bool DropPointFast(IwExtent2d crUVDomain, IwSolverOperationType eSolverOperation, IwVector3d crTestPoint, IwVector3d? cpOptInteriorPointingVector, double dDistanceTolerance, double? cpdOptTargetDistance, IwSolutionRequestedType eSolutionRequested, IwSolutionArray rSolutions)
    {
      // Only Minimize, Normalize and Intersect are supported. Any other operation triggers an
      // assertion failure, and the projection below still runs afterwards.
      if (eSolverOperation != IwSolverOperationType.Minimize && eSolverOperation != IwSolverOperationType.Normalize && eSolverOperation != IwSolverOperationType.Intersect)
        IwAssert.Fails();
      rSolutions.ReSet();
      IwVector2d rUvPoint1 = new IwVector2d();
      this.ProjectPointToUVDomain(crTestPoint, out rUvPoint1);
      // Normalize needs a true perpendicular foot, so a foot outside the domain yields no solution
      // and false.
      if (eSolverOperation == IwSolverOperationType.Normalize && !crUVDomain.ContainsPoint2d(rUvPoint1))
        return false;
      IwVector2d crPoint = crUVDomain.ClampPoint2d(rUvPoint1);
      IwVector3d rPoint = new IwVector3d();
      this.EvaluatePointFast(crPoint, out rPoint);
      double dDist = rPoint.DistanceBetween(crTestPoint);
      // Intersect accepts the clamped point only if it lies within dDistanceTolerance of the test
      // point. Minimize accepts it at any distance.
      if (eSolverOperation == IwSolverOperationType.Intersect && dDist > dDistanceTolerance)
        return false;
      IwSolution iwSolution = new IwSolution();
      iwSolution.m_eSolutionType = IwSolutionType.SingleValue;
      iwSolution.m_lNumObjects = 1;
      iwSolution.m_apObjects[0] = this;
      iwSolution.m_apNodes[0] = null;
      iwSolution.m_lNumVariables = 2;
      // The solution value is the 3D distance, and the two variables are the clamped u and v.
      iwSolution.m_vStart.m_dSolutionValue = dDist;
      iwSolution.m_vStart[0] = crPoint.x;
      iwSolution.m_vStart[1] = crPoint.y;
      rSolutions.Add(iwSolution);
      return true;
    }

    /// <summary>
    /// Clamps the parameter to the analytic domain before applying the plane map. EvaluatePointFast
    /// skips the clamp, so internal callers that need points outside the domain use that one.
    /// </summary>
    public override void EvaluatePoint(IwVector2d crUV, out IwVector3d rPoint)
    {
      IwVector2d crUv = crUV;
      if (!this.m_vAnalUVDomain.ContainsPoint2d(crUv))
        crUv = this.m_vAnalUVDomain.ClampPoint2d(crUv);
      IwVector3d iwVector3d = this.m_vPosition.Origin + crUv.x * this.m_vPosition.XAxis * this.m_vUVScale.x + crUv.y * this.m_vPosition.YAxis * this.m_vUVScale.y;
      rPoint = iwVector3d;
    }

    /// <summary>
    /// The unclamped plane map, shared by projections, ray and iso-line building, and MakeNurb.
    /// </summary>
    public void EvaluatePointFast(IwVector2d crUV, out IwVector3d rPoint)
    {
      rPoint = this.m_vPosition.Origin + crUV.x * this.m_vPosition.XAxis * this.m_vUVScale.x + crUV.y * this.m_vPosition.YAxis * this.m_vUVScale.y;
    }

    /// <summary>
    /// Clamps the parameter and zeroes the requested derivative slots. It then fills the position,
    /// the v derivative YAxis·scale.y and the u derivative XAxis·scale.x. Every second and mixed
    /// derivative of a plane is zero, so zeroing covers them.
    /// </summary>
    public override void Evaluate(IwVector2d crUV, int lHighestUDeriv, int lHighestVDeriv, bool bUFromLeft, bool bVFromLeft, bool bOnlyUpperHalf, IwVector3d[,] aDerivatives)
    {
      IwVector2d iwVector2d = crUV;
      if (!this.m_vAnalUVDomain.ContainsPoint2d(iwVector2d))
        iwVector2d = this.m_vAnalUVDomain.ClampPoint2d(iwVector2d);
      // With bOnlyUpperHalf, only slots with uDeriv + vDeriv ≤ lHighestVDeriv are cleared.
      // Example: with both limits at 2, the cleared slots are (0,0..2), (1,0..1) and (2,0).
      if (bOnlyUpperHalf)
      {
        for (int uDeriv = 0; uDeriv <= lHighestUDeriv; ++uDeriv)
        {
          for (int vDeriv = 0; vDeriv <= lHighestVDeriv - uDeriv; ++vDeriv)
          {
            aDerivatives[uDeriv, vDeriv].x = aDerivatives[uDeriv, vDeriv].y = aDerivatives[uDeriv, vDeriv].z = 0.0;
          }
        }
      }
      else
      {
        for (int uDeriv = 0; uDeriv <= lHighestUDeriv; ++uDeriv)
        {
          for (int vDeriv = 0; vDeriv <= lHighestVDeriv; ++vDeriv)
          {
            aDerivatives[uDeriv, vDeriv].x = aDerivatives[uDeriv, vDeriv].y = aDerivatives[uDeriv, vDeriv].z = 0.0;
          }
        }
      }
      aDerivatives[0, 0] = this.m_vPosition.Origin + iwVector2d.x * this.m_vPosition.XAxis * this.m_vUVScale.x + iwVector2d.y * this.m_vPosition.YAxis * this.m_vUVScale.y;
      // The v derivative is written only when a v derivative is requested, so aDerivatives needs
      // column 1 only in that case.
      if (lHighestVDeriv > 0)
        aDerivatives[0, 1] = this.m_vPosition.YAxis * this.m_vUVScale.y;
      // The u derivative slot is written only when lHighestUDeriv is positive.
      if (lHighestUDeriv <= 0)
        return;
      aDerivatives[1, 0] = this.m_vPosition.XAxis * this.m_vUVScale.x;
    }

    /// <summary>
    /// The normal is the constant ZAxis. The UV and side flags do not affect it, and the point
    /// comes from the unclamped map.
    /// </summary>
    public override void EvaluateNormal(IwVector2d crUV, bool bUFromLeft, bool bVFromLeft, out IwVector3d surfacePoint, out IwVector3d rSurfaceNormal)
    {
      this.EvaluatePointFast(crUV, out surfacePoint);
      rSurfaceNormal = this.m_vPosition.ZAxis;
    }

    /// <summary>
    /// Returns only the placement, unlike the three-output GetCanonical.
    /// </summary>
    public void GetCanonical(ref IwAxis2Placement rOrigin)
    {
      rOrigin = this.m_vPosition;
    }

    /// <summary>
    /// Both domain properties return the same field, so the STEP domain and the natural domain
    /// never differ for this plane.
    /// </summary>
    public override IwExtent2d STEPUVDomain
    {
      get
      {
        return this.m_vAnalUVDomain;
      }
    }

    public override IwExtent2d NaturalUVDomain
    {
      get
      {
        return this.m_vAnalUVDomain;
      }
    }

    public override IwAxis2Placement Position
    {
      get
      {
        return this.m_vPosition;
      }
    }

    public IwVector2d GetUVScale()
    {
      return this.m_vUVScale;
    }

    /// <summary>
    /// AdjustSTEPUVDomain adopts crAnalUVDomain before solving, which may rebuild the NURBS.
    /// Minimize, Normalize and Intersect are handled by DropPointFast. Maximize uses the fact that
    /// the farthest point of a planar rectangle from any point is one of its corners.
    /// </summary>
    public override void GlobalPointSolveSTEP(IwExtent2d crAnalUVDomain, IwSolverOperationType eSolverOperation, IwVector3d crTestPoint, double dDistanceTolerance, double? cpdOptTargetDistance, IwSolutionRequestedType eSolutionRequested, IwSolutionArray rSolutions)
    {
      IwAssert.IsTrue(eSolverOperation == IwSolverOperationType.Minimize || eSolverOperation == IwSolverOperationType.Maximize || (eSolverOperation == IwSolverOperationType.Normalize || eSolverOperation == IwSolverOperationType.Intersect));
      this.AdjustSTEPUVDomain(crAnalUVDomain);
      switch (eSolverOperation)
      {
        case IwSolverOperationType.Minimize:
        case IwSolverOperationType.Normalize:
        case IwSolverOperationType.Intersect:
          this.DropPointFast(crAnalUVDomain, eSolverOperation, crTestPoint, null, dDistanceTolerance, cpdOptTargetDistance, eSolutionRequested, rSolutions);
          break;
        default:
          IwVector2d min = crAnalUVDomain.Min;
          IwVector2d max = crAnalUVDomain.Max;
          IwVector2d[] cornerUVs = new IwVector2d[4];
          double[] cornerDistances = new double[4];
          int[] farthestCorners = new int[4];
          cornerUVs[0] = new IwVector2d(min.x, min.y);
          cornerUVs[1] = new IwVector2d(min.x, max.y);
          cornerUVs[2] = new IwVector2d(max.x, min.y);
          cornerUVs[3] = new IwVector2d(max.x, max.y);
          for (int index = 0; index < 4; ++index)
          {
            // -1 marks unused slots. Only the entries from 0 to lastFarthest are read later.
            farthestCorners[index] = -1;
            IwVector3d rPoint = new IwVector3d();
            this.EvaluateSTEPPoint(cornerUVs[index], out rPoint);
            cornerDistances[index] = crTestPoint.DistanceBetween(rPoint);
          }
          // Corners within dDistanceTolerance of the current maximum are kept as ties, and a
          // corner beyond maximum plus tolerance restarts the list. Example with tolerance 0.001:
          // distances 5, 5.0005, 7, 6.9995 give the list [0,1], then a restart at [2], then [2,3],
          // so two solutions are emitted.
          double maxDistance = cornerDistances[0];
          int lastFarthest = 0;
          farthestCorners[lastFarthest] = 0;
          for (int cornerIndex = 1; cornerIndex < 4; ++cornerIndex)
          {
            if (cornerDistances[cornerIndex] >= maxDistance - dDistanceTolerance)
            {
              if (cornerDistances[cornerIndex] > maxDistance + dDistanceTolerance)
              {
                lastFarthest = 0;
                farthestCorners[lastFarthest] = cornerIndex;
                maxDistance = cornerDistances[cornerIndex];
              }
              else
              {
                // Inside a tie the maximum still rises to the larger value, so later corners are
                // compared against the largest distance seen.
                if (cornerDistances[cornerIndex] > maxDistance)
                  maxDistance = cornerDistances[cornerIndex];
                ++lastFarthest;
                farthestCorners[lastFarthest] = cornerIndex;
              }
            }
          }
          int solutionIndex = 0;
          while (solutionIndex <= lastFarthest)
          {
            IwSolution iwSolution = new IwSolution();
            iwSolution.m_eSolutionType = IwSolutionType.SingleValue;
            iwSolution.m_lNumObjects = 1;
            iwSolution.m_apObjects[0] = this;
            iwSolution.m_apNodes[0] = null;
            iwSolution.m_lNumVariables = 2;
            iwSolution.m_vStart[0] = cornerUVs[farthestCorners[solutionIndex]].x;
            iwSolution.m_vStart[1] = cornerUVs[farthestCorners[solutionIndex]].y;
            // Each farthest corner becomes its own single-value solution holding its UV and its
            // distance.
            iwSolution.m_vStart.m_dSolutionValue = cornerDistances[farthestCorners[solutionIndex]];
            rSolutions.Add(iwSolution);
            ++solutionIndex;
          }
          break;
      }
    }

    /// <summary>
    /// Has three cases. A line parallel to the plane (perpendicular to the normal within 1E-4) is
    /// checked for lying in it and may yield a range solution. A non-parallel line on a plane with
    /// a SurfaceOwner goes to the base solver. Otherwise the line-plane crossing is computed
    /// directly.
    /// </summary>
    public override void GlobalLineIntersect(IwExtent2d crUVDomain, IwVector3d crLinePoint, IwVector3d crLineVector, IwExtent1d? cpOptLineInterval, bool bFireRay, double dDistanceTolerance, IwSolutionArray rSolutions)
    {
      IwAssert.NotZeroVector(crLineVector);
      rSolutions.ReSet();
      IwVector3d rPoint = new IwVector3d();
      // The normal is constant, so evaluating it at the domain minimum serves for the whole plane.
      this.EvaluateNormal(crUVDomain.Min, true, true, out rPoint);
      double dAngleTol = 0.0001;
      if (rPoint.IsPerpendicularTo(crLineVector, dAngleTol))
      {
        // Without an interval, ±1E+10 bounds the line. bFireRay overrides any interval so the line
        // starts at parameter 0.
        IwExtent1d rInterval = new IwExtent1d(-1E+10, 1E+10);
        if (cpOptLineInterval.HasValue)
          rInterval = cpOptLineInterval.Value;
        if (bFireRay)
          rInterval.SetMinMax(0.0, 1E+10);
        IwVector3d rPoint1 = crLinePoint + rInterval.Min * crLineVector;
        IwVector3d point2 = crLinePoint + rInterval.Max * crLineVector;
        IwVector2d rUvPoint1 = new IwVector2d();
        IwVector2d rUvPoint2 = new IwVector2d();
        this.ProjectPointToUVDomain(rPoint1, out rUvPoint1);
        this.ProjectPointToUVDomain(point2, out rUvPoint2);
        IwVector2d rResultVector = rUvPoint2 - rUvPoint1;
        IwExtent1d rOverlap = new IwExtent1d();
        bool rbSegmatOverlaps;
        // The UV image of the segment is trimmed against the domain. rOverlap holds fractions of
        // rResultVector and is clamped to [0,1] just below; for example, [-0.2,0.6] becomes
        // [0,0.6].
        crUVDomain.TrimLine2d(rUvPoint1, rResultVector, out rbSegmatOverlaps, ref rOverlap);
        if (!rbSegmatOverlaps)
          return;
        double dOverlapStart = System.Math.Max(rOverlap.Min, 0.0);
        double dOverlapEnd = System.Math.Min(rOverlap.Max, 1.0);
        // An empty or near-zero-length overlap means the line misses the domain.
        if (dOverlapStart > dOverlapEnd - 1E-12)
          return;
        IwVector2d crUvPoint1 = rUvPoint1 + dOverlapStart * rResultVector;
        IwVector2d point1 = rUvPoint1 + dOverlapEnd * rResultVector;
        this.EvaluatePointFast(crUvPoint1, out rPoint1);
        this.EvaluatePointFast(point1, out point2);
        double rLength1 = 0.0;
        // Both overlap ends are measured back to the line. If either lies farther than the
        // tolerance, the line is parallel to the plane but off it, and no solution is produced.
        IwGeometryUtilities.LineClosestPoint(crLinePoint, crLineVector, rPoint1, out rLength1);
        IwVector3d iwVector3d1 = crLinePoint + rLength1 * crLineVector;
        double dStartDist = iwVector3d1.DistanceBetween(rPoint1);
        if (dStartDist > dDistanceTolerance)
          return;
        double rLength2 = 0.0;
        IwGeometryUtilities.LineClosestPoint(crLinePoint, crLineVector, point2, out rLength2);
        IwVector3d iwVector3d2 = crLinePoint + rLength2 * crLineVector;
        double dEndDist = iwVector3d2.DistanceBetween(point2);
        if (dEndDist > dDistanceTolerance)
          return;
        // When both ends map to the same line parameter, the segment gives no usable range. The
        // base solver is called instead with a widened interval: ±1 around that parameter, or the
        // caller's interval if one was given.
        if (IwMath.AreSame(rLength1, rLength2))
        {
          rLength1 = rLength1 - 1.0;
          rLength2 = rLength2 + 1.0;
          if (cpOptLineInterval.HasValue)
          {
            rLength1 = cpOptLineInterval.Value.Min;
            rLength2 = cpOptLineInterval.Value.Max;
          }
          IwExtent1d crLineInterval = new IwExtent1d(rLength1, rLength2);
          IwSurfaceCacheRef surfaceCacheRef = IwSurface.GetSurfaceCacheRef(this);
          IwAssert.NotNull(surfaceCacheRef);
          // The trimmed-cache flag is saved before checking out the cache and restored in finally,
          // so the base call leaves the cache state as it found it.
          bool cache = surfaceCacheRef.HaveTrimmedSurfaceCache;
          try
          {
            IwCacheMgr.CheckOutCache(surfaceCacheRef);
            base.GlobalLineIntersect(crUVDomain, crLinePoint, crLineVector, new IwExtent1d?(crLineInterval), bFireRay, dDistanceTolerance, rSolutions);
          }
          catch
          {
            IwAssert.Fails();
          }
          finally
          {
            IwCacheMgr.CheckInCache(surfaceCacheRef);
            surfaceCacheRef.HaveTrimmedSurfaceCache = cache;
          }
          return;
        }
        // rPoint1 and point2 now hold the clamped overlap ends, so they are projected again to get
        // their UVs.
        this.ProjectPointToUVDomain(rPoint1, out rUvPoint1);
        this.ProjectPointToUVDomain(point2, out rUvPoint2);
        // The range solution has three variables (line parameter, u, v) at each end, and its
        // values are the end distances. The line parameters are clamped to the working interval.
        IwSolution iwSolution = new IwSolution();
        iwSolution.m_lNumVariables = 3;
        iwSolution.m_lNumObjects = 0;
        iwSolution.m_eSolutionType = IwSolutionType.RangeOfValues;
        iwSolution.m_vStart.m_dSolutionValue = dStartDist;
        iwSolution.m_vStart[0] = rInterval.ClampValue(rLength1);
        iwSolution.m_vStart[1] = rUvPoint1.x;
        iwSolution.m_vStart[2] = rUvPoint1.y;
        iwSolution.m_vEnd.m_dSolutionValue = dEndDist;
        iwSolution.m_vEnd[0] = rInterval.ClampValue(rLength2);
        iwSolution.m_vEnd[1] = rUvPoint2.x;
        iwSolution.m_vEnd[2] = rUvPoint2.y;
        rSolutions.Add(iwSolution);
      }
      else if (this.SurfaceOwner != null)
      {
        // Surfaces with an owner always use the base solver when the line is not parallel.
        base.GlobalLineIntersect(crUVDomain, crLinePoint, crLineVector, cpOptLineInterval, bFireRay, dDistanceTolerance, rSolutions);
      }
      else
      {
        IwExtent1d rInterval = new IwExtent1d(-1E+10, 1E+10);
        if (cpOptLineInterval.HasValue)
          rInterval = cpOptLineInterval.Value;
        if (bFireRay)
          rInterval.SetMinMax(0.0, 1.7976931348623158E+307);
        IwVector3d zaxis = this.m_vPosition.ZAxis;
        IwVector3d origin = this.m_vPosition.Origin;
        double rLineParam = 0.0;
        bool rbLinesColinear;
        if (IwGeometryUtilities.LinePlaneIntersect(crLinePoint, crLineVector, origin, zaxis, out rLineParam, out rbLinesColinear))
        {
          // A colinear report is treated as an assertion failure. A false return means no
          // crossing, so nothing is added.
          if (rbLinesColinear)
            IwAssert.Fails();
        }
        else
          return;
        // A crossing outside the working interval, for example behind a fired ray's start, is
        // discarded.
        if (!rInterval.ContainsValue(rLineParam))
          return;
        IwVector3d rPoint1 = crLinePoint + rLineParam * crLineVector;
        IwVector2d rUvPoint = new IwVector2d();
        this.ProjectPointToUVDomain(rPoint1, out rUvPoint);
        // The crossing is clamped to crUVDomain. If clamping moves it more than the tolerance, the
        // line meets the plane outside the domain and no solution is reported.
        IwVector2d crUVDomainPoint = crUVDomain.ClampPoint2d(rUvPoint);
        IwVector3d rPoint2 = new IwVector3d();
        this.EvaluatePointFast(crUVDomainPoint, out rPoint2);
        double dDist = rPoint2.DistanceBetween(rPoint1);
        if (dDist > dDistanceTolerance)
          return;
        IwSolution iwSolution = new IwSolution();
        iwSolution.m_lNumVariables = 3;
        iwSolution.m_lNumObjects = 0;
        iwSolution.m_eSolutionType = IwSolutionType.SingleValue;
        iwSolution.m_vStart.m_dSolutionValue = dDist;
        iwSolution.m_vStart[0] = rLineParam;
        iwSolution.m_vStart[1] = crUVDomainPoint.x;
        iwSolution.m_vStart[2] = crUVDomainPoint.y;
        rSolutions.Add(iwSolution);
      }
    }

    /// <summary>
    /// Plane–plane is solved here; for the listed analytic surfaces the other surface's routine is
    /// called with the argument order and edge flags swapped. The base intersector runs only when
    /// bNeedsMoreIntersections remains true.
    /// </summary>
    public override void GlobalSurfaceIntersect(IwExtent2d crUVDomain, IwSurface crOtherSurface, IwExtent2d crOtherUVDomain, bool[] bUseSurfaceEdges, double? pdOpt3DApproximationTol, double? pdOptAngleTolRadians, IwTArray<IwCurve> pOpt3DCurves, IwTArray<IwCurve> pOptSurface1UVCurves, IwTArray<IwCurve> pOptSurface2UVCurves, IwTArray<IwTsectCurveType> pOptCurveTypes, IwTArray<double> pOptDeviations)
    {
      // Starts true, so surface types not listed below go straight to the base intersector.
      bool bNeedsMoreIntersections = true;
      if (crOtherSurface is IwBSPlane)
      {
        this.IntersectWithPlane(crUVDomain, (IwBSPlane) crOtherSurface, crOtherUVDomain, bUseSurfaceEdges, pdOpt3DApproximationTol, pdOptAngleTolRadians, out bNeedsMoreIntersections, pOpt3DCurves, pOptSurface1UVCurves, pOptSurface2UVCurves, pOptCurveTypes, pOptDeviations);
      }
      else if (crOtherSurface is IwBSCone)
      {
        ((IwBSCone) crOtherSurface).IntersectWithPlane(crOtherUVDomain, this, crUVDomain, new bool[2]
        {
          bUseSurfaceEdges[1],
          bUseSurfaceEdges[0]
        }, pdOpt3DApproximationTol, pdOptAngleTolRadians, out bNeedsMoreIntersections, pOpt3DCurves, pOptSurface2UVCurves, pOptSurface1UVCurves, pOptCurveTypes, pOptDeviations);
      }
      else if (crOtherSurface is IwCone)
      {
        ((IwCone) crOtherSurface).IntersectWithPlane(crOtherUVDomain, this, crUVDomain, new bool[2]
        {
          bUseSurfaceEdges[1],
          bUseSurfaceEdges[0]
        }, pdOpt3DApproximationTol, pdOptAngleTolRadians, out bNeedsMoreIntersections, pOpt3DCurves, pOptSurface2UVCurves, pOptSurface1UVCurves, pOptCurveTypes, pOptDeviations);
      }
      else if (crOtherSurface is IwBSSphere)
      {
        ((IwBSSphere) crOtherSurface).IntersectWithPlane(crOtherUVDomain, this, crUVDomain, new bool[2]
        {
          bUseSurfaceEdges[1],
          bUseSurfaceEdges[0]
        }, pdOpt3DApproximationTol, pdOptAngleTolRadians, out bNeedsMoreIntersections, pOpt3DCurves, pOptSurface2UVCurves, pOptSurface1UVCurves, pOptCurveTypes, pOptDeviations);
      }
      else if (crOtherSurface is IwSphere)
      {
        ((IwSphere) crOtherSurface).IntersectWithPlane(crOtherUVDomain, this, crUVDomain, new bool[2]
        {
          bUseSurfaceEdges[1],
          bUseSurfaceEdges[0]
        }, pdOpt3DApproximationTol, pdOptAngleTolRadians, out bNeedsMoreIntersections, pOpt3DCurves, pOptSurface2UVCurves, pOptSurface1UVCurves, pOptCurveTypes, pOptDeviations);
      }
      else if (crOtherSurface is IwBSSurfOfExtrusion)
      {
        ((IwBSSurfOfExtrusion) crOtherSurface).IntersectWithPlane(crOtherUVDomain, this, crUVDomain, new bool[2]
        {
          bUseSurfaceEdges[1],
          bUseSurfaceEdges[0]
        }, pdOpt3DApproximationTol, pdOptAngleTolRadians, out bNeedsMoreIntersections, pOpt3DCurves, pOptSurface2UVCurves, pOptSurface1UVCurves, pOptCurveTypes, pOptDeviations);
      }
      else if (crOtherSurface is IwBSSurfOfRevolution)
      {
        ((IwBSSurfOfRevolution) crOtherSurface).IntersectWithPlane(crOtherUVDomain, this, crUVDomain, new bool[2]
        {
          bUseSurfaceEdges[1],
          bUseSurfaceEdges[0]
        }, pdOpt3DApproximationTol, pdOptAngleTolRadians, out bNeedsMoreIntersections, pOpt3DCurves, pOptSurface2UVCurves, pOptSurface1UVCurves, pOptCurveTypes, pOptDeviations);
      }
      else if (crOtherSurface is IwSurfOfRevolution)
      {
        ((IwSurfOfRevolution) crOtherSurface).IntersectWithPlane(crOtherUVDomain, this, crUVDomain, new bool[2]
        {
          bUseSurfaceEdges[1],
          bUseSurfaceEdges[0]
        }, pdOpt3DApproximationTol, pdOptAngleTolRadians, out bNeedsMoreIntersections, pOpt3DCurves, pOptSurface2UVCurves, pOptSurface1UVCurves, pOptCurveTypes, pOptDeviations);
      }
      else if (crOtherSurface is IwTorus)
      {
        ((IwTorus) crOtherSurface).IntersectWithPlane(crOtherUVDomain, this, crUVDomain, new bool[2]
        {
          bUseSurfaceEdges[1],
          bUseSurfaceEdges[0]
        }, pdOpt3DApproximationTol, pdOptAngleTolRadians, out bNeedsMoreIntersections, pOpt3DCurves, pOptSurface2UVCurves, pOptSurface1UVCurves, pOptCurveTypes, pOptDeviations);
      }
      // The specialised routines clear this flag when they have produced the complete answer. In
      // that case the general intersector is skipped.
      if (!bNeedsMoreIntersections)
        return;
      base.GlobalSurfaceIntersect(crUVDomain, crOtherSurface, crOtherUVDomain, bUseSurfaceEdges, pdOpt3DApproximationTol, pdOptAngleTolRadians, pOpt3DCurves, pOptSurface1UVCurves, pOptSurface2UVCurves, pOptCurveTypes, pOptDeviations);
    }

    /// <summary>
    /// Clears every supplied output array and sets rbNeedsMoreIntersections to false. Parallel
    /// planes that overlap within tolerance set it to true so the caller runs the general
    /// intersector. Non-parallel planes yield one Crossing line: unbounded if either plane is
    /// unbounded, otherwise trimmed to both domains.
    /// </summary>
    public override void IntersectWithPlane(IwExtent2d crUVDomain, IwBSPlane crOtherPlane, IwExtent2d crOtherUVDomain, bool[] bUseSurfaceEdges, double? pdOpt3DApproximationTol, double? pdOptAngleTolRadians, out bool rbNeedsMoreIntersections, IwTArray<IwCurve> pOpt3DCurves, IwTArray<IwCurve> pOptSurface1UVCurves, IwTArray<IwCurve> pOptSurface2UVCurves, IwTArray<IwTsectCurveType> pOptCurveTypes, IwTArray<double> pOptDeviations)
    {
      rbNeedsMoreIntersections = false;
      if (pOpt3DCurves != null)
        pOpt3DCurves.ReSet();
      if (pOptSurface1UVCurves != null)
        pOptSurface1UVCurves.ReSet();
      if (pOptSurface2UVCurves != null)
        pOptSurface2UVCurves.ReSet();
      if (pOptCurveTypes != null)
        pOptCurveTypes.ReSet();
      if (pOptDeviations != null)
        pOptDeviations.ReSet();
      // Intersecting a plane with itself produces nothing and asks for no further work.
      if (ReferenceEquals(this, crOtherPlane))
        return;
      IwVector3d rPoint1 = new IwVector3d();
      this.EvaluatePointFast(crUVDomain.Evaluate(0.5, 0.5), out rPoint1);
      // The default tolerance scales with the coordinates of this domain's midpoint. For example,
      // a MaxDimension of 250 gives 1E-06 × 251 = 2.51E-04. A supplied approximation tolerance
      // replaces it.
      double dTol = 1E-06 * (1.0 + rPoint1.MaxDimension);
      if (pdOpt3DApproximationTol.HasValue)
        dTol = pdOpt3DApproximationTol.Value;
      IwVector3d rPoint2 = new IwVector3d();
      crOtherPlane.EvaluatePointFast(crOtherUVDomain.Evaluate(0.5, 0.5), out rPoint2);
      IwVector3d zaxis = this.m_vPosition.ZAxis;
      IwVector3d iwVector3d1 = crOtherPlane.m_vPosition.ZAxis;
      // zaxis * iwVector3d1 is used as the intersection direction, and its squared length as the
      // parallelism test. Below 1E-12 the normals are treated as parallel.
      IwVector3d iwVector3d2 = zaxis * iwVector3d1;
      if (iwVector3d2.LengthSquared() < 1E-12)
      {
        IwPseudoBox rCoefficients1 = new IwPseudoBox();
        IwPseudoBox rCoefficients2 = new IwPseudoBox();
        IwExtent3d rUVBoundingBox1 = new IwExtent3d();
        IwExtent3d rUVBoundingBox2 = new IwExtent3d();
        this.CalculateBoundingBox(crUVDomain, ref rUVBoundingBox1, ref rCoefficients1);
        crOtherPlane.CalculateBoundingBox(crOtherUVDomain, ref rUVBoundingBox2, ref rCoefficients2);
        // For parallel planes, disjoint bounding boxes or disjoint pseudo-boxes mean there is no
        // contact.
        if (rUVBoundingBox1.AreDisjoint(rUVBoundingBox2))
          return;
        if (rCoefficients1.AreDisjoint(rCoefficients2))
          return;
        IwVector2d uvPoint = new IwVector2d();
        this.ProjectPointToUVDomain(rPoint2, out uvPoint);
        IwVector3d point2 = new IwVector3d();
        this.EvaluatePointFast(uvPoint, out point2);
        // The other domain's midpoint must lie on this plane within dTol. Otherwise the planes are
        // parallel and separate.
        if (rPoint2.DistanceBetween(point2) > dTol)
          return;
        rbNeedsMoreIntersections = true;
      }
      else
      {
        // The direction is unitised so the line and the solve below use a unit vector.
        iwVector3d2.Unitize();
        IwVector3d iwVector3d3 = (rPoint1 + rPoint2) / 2.0;
        // A point on both planes is found by solving zaxis·p = zaxis·P1, otherNormal·p =
        // otherNormal·P2 and dir·p = dir·mid. The third equation picks the point on the line level
        // with the midpoint of the two domain centres.
        IwMatrix iwMatrix = new IwMatrix(3, 3);
        for (int index = 0; index < 3; ++index)
        {
          iwMatrix.SetAt(0, index, zaxis[index]);
          iwMatrix.SetAt(1, index, iwVector3d1[index]);
          iwMatrix.SetAt(2, index, iwVector3d2[index]);
        }
        IwTArray<double> rb = new IwTArray<double>(3, 3);
        rb.SetAt(0, zaxis.Dot(rPoint1));
        rb.SetAt(1, iwVector3d1.Dot(rPoint2));
        rb.SetAt(2, iwVector3d2.Dot(iwVector3d3));
        IwTArray<double> rResult = new IwTArray<double>(3);
        IwStatus iwStatus = iwMatrix.SolveLinearSystem(rb, rResult);
        // A failed solve triggers an assertion failure, and execution then continues with whatever
        // rResult holds.
        if (iwStatus != IwStatus.Success)
          IwAssert.Fails();
        IwVector3d iwVector3d4 = new IwVector3d(rResult[0], rResult[1], rResult[2]);
        // If either plane is unbounded, an untrimmed 3D line is returned. Null UV-curve entries
        // keep the parallel output arrays aligned index by index.
        if (!this.IsBounded() || !crOtherPlane.IsBounded())
        {
          IwCurve iwCurve = new IwLine(iwVector3d4, iwVector3d2, 3);
          if (pOpt3DCurves != null)
            pOpt3DCurves.Add(iwCurve);
          if (pOptSurface1UVCurves != null)
            pOptSurface1UVCurves.Add(null);
          if (pOptSurface2UVCurves != null)
            pOptSurface2UVCurves.Add(null);
          if (pOptCurveTypes != null)
            pOptCurveTypes.Add(IwTsectCurveType.Crossing);
          if (pOptDeviations != null)
            pOptDeviations.Add(0.0);
        }
        else
        {
          IwPseudoBox rCoefficients1 = new IwPseudoBox();
          IwPseudoBox rCoefficients2 = new IwPseudoBox();
          IwExtent3d rUVBoundingBox1 = new IwExtent3d();
          IwExtent3d rUVBoundingBox2 = new IwExtent3d();
          this.CalculateBoundingBox(crUVDomain, ref rUVBoundingBox1, ref rCoefficients1);
          crOtherPlane.CalculateBoundingBox(crOtherUVDomain, ref rUVBoundingBox2, ref rCoefficients2);
          // Only this plane's box is grown by dTol before the disjointness test, which lets
          // touching boxes pass.
          rUVBoundingBox1.ExpandAbsolute(dTol);
          if (rUVBoundingBox1.AreDisjoint(rUVBoundingBox2) || rCoefficients1.AreDisjoint(rCoefficients2))
            return;
          double rbox1RadiusApprox;
          IwVector3d rBox1CenterPoint;
          rUVBoundingBox1.ComputeSphereBound(out rBox1CenterPoint, out rbox1RadiusApprox);
          double rbox2RadiusApprox;
          IwVector3d rBox2CenterPoint;
          rUVBoundingBox2.ComputeSphereBound(out rBox2CenterPoint, out rbox2RadiusApprox);
          // The line point is pushed out both ways by twice the sum of the two sphere radii, so
          // the segment spans both domains. Radii of 3 and 4 give an extension of 14 and a segment
          // 28 long.
          double dExtension = 2.0 * (rbox1RadiusApprox + rbox2RadiusApprox);
          IwVector3d iwVector3d5 = iwVector3d4 - dExtension * iwVector3d2;
          IwVector3d iwVector3d6 = iwVector3d4 + dExtension * iwVector3d2;
          IwVector2d uvPoint1 = new IwVector2d();
          IwVector2d uvPoint2 = new IwVector2d();
          this.ProjectPointToUVDomain(iwVector3d5, out uvPoint1);
          this.ProjectPointToUVDomain(iwVector3d6, out uvPoint2);
          IwVector2d rResultVector = uvPoint2 - uvPoint1;
          IwExtent1d rInterval = new IwExtent1d();
          bool rbSegmatOverlaps;
          crUVDomain.TrimLine2d(uvPoint1, rResultVector, out rbSegmatOverlaps, ref rInterval);
          if (!rbSegmatOverlaps)
            return;
          // uvPoint2 is computed first because both ends derive from the original uvPoint1, which
          // the next line overwrites.
          uvPoint2 = uvPoint1 + rInterval.Max * rResultVector;
          uvPoint1 = uvPoint1 + rInterval.Min * rResultVector;
          this.EvaluatePointFast(uvPoint1, out iwVector3d5);
          this.EvaluatePointFast(uvPoint2, out iwVector3d6);
          crOtherPlane.ProjectPointToUVDomain(iwVector3d5, out uvPoint1);
          crOtherPlane.ProjectPointToUVDomain(iwVector3d6, out uvPoint2);
          rResultVector = uvPoint2 - uvPoint1;
          // The segment trimmed to this domain is mapped into the other plane's UV space and
          // trimmed again there, so the result lies inside both domains. rInterval is overwritten
          // with the new fractions.
          crOtherUVDomain.TrimLine2d(uvPoint1, rResultVector, out rbSegmatOverlaps, ref rInterval);
          if (!rbSegmatOverlaps)
            return;
          // An overlap shorter than dTol, measured in fractions of rResultVector, is lengthened at
          // its max end by 10·dTol. For example, with dTol 1E-06, [0.3,0.3000005] becomes
          // [0.3,0.3000105].
          if (rInterval.Length < dTol)
            rInterval.SetMinMax(rInterval.Min, rInterval.Max + 10.0 * dTol);
          uvPoint2 = uvPoint1 + rInterval.Max * rResultVector;
          uvPoint1 = uvPoint1 + rInterval.Min * rResultVector;
          crOtherPlane.EvaluatePointFast(uvPoint1, out iwVector3d5);
          crOtherPlane.EvaluatePointFast(uvPoint2, out iwVector3d6);
          double length = iwVector3d5.DistanceBetween(iwVector3d6);
          // Ends closer than 1E-12 in 3D produce no curve.
          if (length < 1E-12)
            return;
          // The line starts at the first trimmed end, with the unit direction and the measured
          // length over the parameter range [0,1].
          IwCurve iwCurve = new IwLine(iwVector3d5, iwVector3d2, new IwExtent1d(0.0, 1.0), length, 3);
          if (pOpt3DCurves != null)
            pOpt3DCurves.Add(iwCurve);
          if (pOptSurface1UVCurves != null)
            pOptSurface1UVCurves.Add(null);
          if (pOptSurface2UVCurves != null)
            pOptSurface2UVCurves.Add(null);
          if (pOptCurveTypes != null)
            pOptCurveTypes.Add(IwTsectCurveType.Crossing);
          if (pOptDeviations != null)
            pOptDeviations.Add(0.0);
        }
      }
    }

    public override bool IsBounded()
    {
      // Uses exact comparison. A domain exactly equal to ±1.234567E+06 in both directions is
      // unbounded, and moving any single bound makes the plane bounded. For example, a plane from
      // the normal-only constructor is unbounded, while the box constructor's plane normally is
      // not.
      return this.m_vAnalUVDomain.Min.x != -1.234567E+06 || this.m_vAnalUVDomain.Max.x != 1.234567E+06 || this.m_vAnalUVDomain.Min.y != -1.234567E+06 || this.m_vAnalUVDomain.Max.y != 1.234567E+06;
    }

    /// <summary>
    /// Tests whether a B-spline surface is a plane and, on success, returns a new IwBSPlane
    /// carrying the surface's own NURBS. The degree limits depend on HIGHER_ORDER_USE_ANALYTICS.
    /// The candidate must pass derivative perpendicularity at two corners, normal parallelism at
    /// two sample parameters, and agreement at ten sample points within dTol.
    /// </summary>
    public static bool IsNurbSurfacePlane(IwBSplineSurface pBSP, out IwBSPlane rpPlane, double dToleranceScale)
    {
      rpPlane = null;
      if (IwMath.HIGHER_ORDER_USE_ANALYTICS)
      {
        if (pBSP.GetDegree(IwSrfParamType.UDirection) > 3 || pBSP.GetDegree(IwSrfParamType.VDirection) > 3)
          return false;
      }
      else if (pBSP.GetDegree(IwSrfParamType.UDirection) > 1 || pBSP.GetDegree(IwSrfParamType.VDirection) > 1 || (pBSP.GetNumberControlPoints(IwSrfParamType.UDirection) > 2 || pBSP.GetNumberControlPoints(IwSrfParamType.VDirection) > 2))
        return false;
      IwExtent2d naturalUvDomain1 = pBSP.NaturalUVDomain;
      IwVector3d rPoint = new IwVector3d();
      IwVector3d rResultVector1 = new IwVector3d();
      IwVector3d rResultVector2 = new IwVector3d();
      pBSP.Evaluate1stDerivatives(naturalUvDomain1.Evaluate(1.0, 1.0), true, true, out rPoint, out rResultVector1, out rResultVector2);
      // dToleranceScale widens or narrows the 1E-4 angle tolerance used in every perpendicularity
      // and parallelism check here.
      double dAngleTol = dToleranceScale * 0.0001;
      if (!rResultVector1.IsPerpendicularTo(rResultVector2, dAngleTol))
        return false;
      // dTol is derived from the point evaluated at the (1,1) corner, before rPoint is overwritten
      // by the (0,0) evaluation.
      double dTol = 1E-06 * (1.0 + rPoint.MaxDimension);
      double dTolSq = dTol * dTol;
      pBSP.Evaluate1stDerivatives(naturalUvDomain1.Evaluate(0.0, 0.0), true, true, out rPoint, out rResultVector1, out rResultVector2);
      if (!rResultVector1.IsPerpendicularTo(rResultVector2, dAngleTol))
        return false;
      // The product of the (0,0) derivatives is compared with the normals at (1,1) and at
      // (0.45,0.56), so a twisted surface fails even when its corner derivatives are
      // perpendicular.
      IwVector3d a = rResultVector1 * rResultVector2;
      IwVector3d rResultVector3 = new IwVector3d();
      pBSP.EvaluateNormal(naturalUvDomain1.Evaluate(1.0, 1.0), true, true, out rResultVector3);
      if (!a.IsParallelTo(rResultVector3, dAngleTol))
        return false;
      pBSP.EvaluateNormal(naturalUvDomain1.Evaluate(0.45, 0.56), true, true, out rResultVector3);
      if (!a.IsParallelTo(rResultVector3, dAngleTol))
        return false;
      // The UV scale comes from the derivative lengths at the domain minimum. Each derivative's
      // length is the model distance covered per parameter unit.
      IwVector2d rUVScale = new IwVector2d(rResultVector1.Length(), rResultVector2.Length());
      rResultVector1.Unitize();
      rResultVector2.Unitize();
      IwExtent2d naturalUvDomain2 = pBSP.NaturalUVDomain;
      // The origin is back-computed so that the domain minimum maps to the evaluated corner point.
      // Example: min (2,0), scale.x 3, X axis (1,0,0) and corner (10,0,0) give the origin (4,0,0).
      IwVector3d crOrigin = rPoint - naturalUvDomain2.Min.x * rResultVector1 * rUVScale.x - naturalUvDomain2.Min.y * rResultVector2 * rUVScale.y;
      // When the unit derivatives are not orthogonal within 1E-12, the Y axis is rebuilt from the
      // X and Y axes with the vector * operator and unitised.
      if (rResultVector1.Dot(rResultVector2) > 1E-12)
      {
        rResultVector2 = rResultVector1 * rResultVector2 * rResultVector1;
        rResultVector2.Unitize();
      }
      IwBSPlane iwBsPlane = new IwBSPlane(crOrigin, rResultVector1, rResultVector2, rUVScale, naturalUvDomain2);
      try
      {
        IwVector2d[] sampleUVs = new IwVector2d[10];
        sampleUVs[0] = naturalUvDomain2.Evaluate(0.3, 0.4);
        sampleUVs[1] = naturalUvDomain2.Evaluate(0.2, 0.1);
        sampleUVs[2] = naturalUvDomain2.Evaluate(0.6, 0.4);
        sampleUVs[3] = naturalUvDomain2.Evaluate(0.7, 0.7);
        sampleUVs[4] = naturalUvDomain2.Evaluate(0.8, 0.9);
        sampleUVs[5] = naturalUvDomain2.Evaluate(0.4, 0.6);
        sampleUVs[6] = naturalUvDomain2.Evaluate(0.9, 0.2);
        sampleUVs[7] = naturalUvDomain2.Evaluate(0.6, 0.1);
        sampleUVs[8] = naturalUvDomain2.Evaluate(0.1, 0.8);
        sampleUVs[9] = naturalUvDomain2.Evaluate(1.0, 0.0);
        IwVector3d rPoint1 = new IwVector3d();
        IwVector3d rPoint2 = new IwVector3d();
        for (int index = 0; index < 10; ++index)
        {
          pBSP.EvaluatePoint(sampleUVs[index], out rPoint1);
          iwBsPlane.EvaluatePoint(sampleUVs[index], out rPoint2);
          // Any sample farther than dTol from the B-spline's point rejects the surface, and the
          // finally block disposes the candidate.
          if (rPoint1.DistanceBetweenSquared(rPoint2) > dTolSq)
            return false;
        }
        // The plane takes a NURBS built from pBSP's, so it carries the source surface's B-spline
        // rather than the bilinear patch from MakeNurb.
        iwBsPlane.SetNurbPointer(new IwNurbsSurface(pBSP.NurbPointer));
        if (IwMath.REDUCE_DEGREE_FOR_ANALYTICS)
        {
          if (iwBsPlane.GetDegree(IwSrfParamType.UDirection) > 1)
          {
            iwBsPlane.DegreeReduction(dTol, true, IwSrfParamType.UDirection);
            // If degree reduction still leaves a degree above 1, IwAssert.Message is called with
            // A.ac.ij(1922), and the plane is still returned.
            if (iwBsPlane.GetDegree(IwSrfParamType.UDirection) > 1)
              IwAssert.Message(A.ac.ij(1922));
          }
          if (iwBsPlane.GetDegree(IwSrfParamType.VDirection) > 1)
          {
            iwBsPlane.DegreeReduction(dTol, true, IwSrfParamType.VDirection);
            if (iwBsPlane.GetDegree(IwSrfParamType.VDirection) > 1)
              IwAssert.Message(A.ac.ij(1922));
          }
        }
        pBSP.Notify(IwNotifyOperation.CopyNotification, iwBsPlane, null);
        rpPlane = iwBsPlane;
        // Clearing the local reference stops the finally block from disposing the plane now owned
        // by rpPlane.
        iwBsPlane = null;
      }
      finally
      {
        iwBsPlane?.Dispose();
      }
      return true;
    }

    /// <summary>
    /// A plane has no singular points. The direction output is set only because an out parameter
    /// must be assigned.
    /// </summary>
    public override bool IsSingularity(IwVector2d crUVToTest, out IwSrfParamType reSingularDirection)
    {
      reSingularDirection = IwSrfParamType.UDirection;
      return false;
    }

    /// <summary>
    /// Builds a degree-1 by degree-1 patch whose four control points are the domain corners,
    /// indexed [u][v]. Each direction has knot values at the domain min and max with multiplicity
    /// 2, the form is PlaneSurf and there are no weights. SwapNurbs installs the result, replacing
    /// the previous B-spline.
    /// </summary>
    public override void MakeNurb()
    {
      int rDegreeU = 1;
      int rDegreeV = 1;
      IwVector3d[,] rControlPoints = new IwVector3d[2, 2];
      IwTArray<int> iwTarray1 = new IwTArray<int>(2, 2);
      IwTArray<int> iwTarray2 = new IwTArray<int>(2, 2);
      IwTArray<double> numbers1 = new IwTArray<double>(2, 2);
      IwTArray<double> numbers2 = new IwTArray<double>(2, 2);
      IwVector3d rPoint = new IwVector3d();
      this.EvaluatePointFast(this.m_vAnalUVDomain.Evaluate(0.0, 0.0), out rPoint);
      rControlPoints[0, 0] = rPoint;
      this.EvaluatePointFast(this.m_vAnalUVDomain.Evaluate(0.0, 1.0), out rPoint);
      rControlPoints[0, 1] = rPoint;
      this.EvaluatePointFast(this.m_vAnalUVDomain.Evaluate(1.0, 0.0), out rPoint);
      rControlPoints[1, 0] = rPoint;
      this.EvaluatePointFast(this.m_vAnalUVDomain.Evaluate(1.0, 1.0), out rPoint);
      rControlPoints[1, 1] = rPoint;
      numbers1[0] = this.m_vAnalUVDomain.Min.x;
      numbers1[1] = this.m_vAnalUVDomain.Max.x;
      numbers2[0] = this.m_vAnalUVDomain.Min.y;
      numbers2[1] = this.m_vAnalUVDomain.Max.y;
      iwTarray1[0] = 2;
      iwTarray1[1] = 2;
      iwTarray2[0] = 2;
      iwTarray2[1] = 2;
      IwBSplineSurface rpNewSurface;
      IwBSplineSurface.CreateCanonical(rDegreeU, rDegreeV, rControlPoints, IwBSplineSurfaceForm.PlaneSurf, iwTarray1, iwTarray2, numbers1, numbers2, IwKnotType.UnspecifiedKnots, null, new IwExtent2d?(), out rpNewSurface);
      this.SwapNurbs(rpNewSurface);
    }

    /// <summary>
    /// Inverts EvaluatePointFast by taking dot products with the axes and dividing by the scale,
    /// ignoring any height above the plane. Example: origin (1,1,0), axes X and Y, scale (2,4): the
    /// point (5,9,7) maps to (2,2), which evaluates back to (5,9,0).
    /// </summary>
    public void ProjectPointToUVDomain(IwVector3d cr3DPoint, out IwVector2d rUVPoint)
    {
      IwVector3d rResultVector = cr3DPoint - this.m_vPosition.Origin;
      double x1 = this.m_vPosition.XAxis.Dot(rResultVector);
      double x2 = this.m_vPosition.YAxis.Dot(rResultVector);
      rUVPoint.x = x1 / this.m_vUVScale.x;
      rUVPoint.y = x2 / this.m_vUVScale.y;
    }

    /// <summary>
    /// Equal domains return unchanged. Otherwise the scales are multiplied by the ratio of the old
    /// diagonal to the new one, and the origin is shifted so the new minimum lands on the old
    /// minimum's 3D point. The plane keeps covering the same 3D rectangle. Example: u range [0,10]
    /// with scale 1 becoming [0,5] gives scale 2.
    /// </summary>
    public override void Reparameterize(IwExtent2d crNewDomain)
    {
      if (this.m_vAnalUVDomain.IsContainedBy(crNewDomain) && crNewDomain.IsContainedBy(this.m_vAnalUVDomain))
        return;
      IwVector3d rPoint;
      this.EvaluatePoint(this.m_vAnalUVDomain.Min, out rPoint);
      IwVector2d diagonalVector1 = this.m_vAnalUVDomain.DiagonalVector;
      IwVector2d diagonalVector2 = crNewDomain.DiagonalVector;
      this.m_vUVScale.x = this.m_vUVScale.x * diagonalVector1.x / diagonalVector2.x;
      this.m_vUVScale.y = this.m_vUVScale.y * diagonalVector1.y / diagonalVector2.y;
      this.m_vAnalUVDomain = crNewDomain;
      IwVector3d rPoint1;
      // This evaluation uses the new domain and new scale but the old origin. The gap to rPoint is
      // the translation needed to realign the minimum corner.
      this.EvaluatePoint(this.m_vAnalUVDomain.Min, out rPoint1);
      IwVector3d translate = rPoint - rPoint1;
      this.m_vPosition.Translate(translate);
      // The base routine then reparameterises the B-spline part to the new domain.
      base.Reparameterize(crNewDomain);
    }

    public override void SwapUV()
    {
      // After the base swap, Transform is called with a new placement and no scale. That clears
      // the NURBS pointer and rebuilds it with MakeNurb from the analytic fields.
      base.SwapUV();
      IwAxis2Placement iwAxis2Placement = new IwAxis2Placement(false);
      this.Transform(iwAxis2Placement, null);
    }

    public override int GetDegree(IwSrfParamType eSurfParam)
    {
      // Without a NURBS the plane reports degree 1, the degree MakeNurb uses.
      return this.m_pNurb == null ? 1 : base.GetDegree(eSurfParam);
    }

    public override void Transform(IwAxis2Placement crRotateNMove, IwVector3d? cpOptScale = null)
    {
      // The NURBS pointer is cleared first, and MakeNurb rebuilds it at the end from the
      // transformed fields.
      this.SetNurbPointer(null);
      if (cpOptScale.HasValue)
      {
        // The scale is stored on the given placement, so the caller's crRotateNMove carries it
        // afterwards. Example: a scale of (2,3,1) turns a UV scale of (1,1) into (2,3).
        crRotateNMove.Scale = cpOptScale.Value;
        this.m_vUVScale.x = this.m_vUVScale.x * cpOptScale.Value.x;
        // The u scale takes the x factor and the v scale takes the y factor, so a non-uniform
        // scale is applied along the axes that match u and v.
        this.m_vUVScale.y = this.m_vUVScale.y * cpOptScale.Value.y;
      }
      this.m_vPosition = this.m_vPosition.TransformAxis2PlacementWithScale(crRotateNMove);
      this.MakeNurb();
    }

    /// <summary>
    /// The trim domain must lie inside the natural domain, or an assertion fails. An equal domain
    /// changes nothing. Otherwise a pre-edit notification goes out before AdjustSTEPUVDomain
    /// shrinks the domain and rebuilds the NURBS.
    /// </summary>
    public override void TrimWithDomain(IwExtent2d crTrimDomain)
    {
      IwExtent2d naturalUvDomain = this.NaturalUVDomain;
      if (!crTrimDomain.IsContainedBy(naturalUvDomain))
        IwAssert.Fails();
      if (naturalUvDomain.IsContainedBy(crTrimDomain))
        return;
      this.Notify(IwNotifyOperation.PreEditNotification, null, null);
      this.AdjustSTEPUVDomain(crTrimDomain);
    }

    /// <summary>
    /// Grows both planes' domains so each covers its own rectangle plus the other's four corners
    /// projected into it. Only another IwBSPlane succeeds, and only this plane sends a pre-edit
    /// notification. The local copies of the two domains are grown first, then applied through
    /// AdjustSTEPUVDomain.
    /// </summary>
    public override void UnionCoincidenceDomains(IwSurface pSurface, out bool rbSuccess)
    {
      rbSuccess = false;
      if (!(pSurface is IwBSPlane))
        return;
      this.Notify(IwNotifyOperation.PreEditNotification, null, null);
      IwBSPlane iwBsPlane = pSurface as IwBSPlane;
      IwExtent2d iwExtent2d = iwBsPlane.m_vAnalUVDomain;
      IwExtent2d rUVBox = this.m_vAnalUVDomain;
      for (int uIndex = 0; uIndex < 2; ++uIndex)
      {
        for (int vIndex = 0; vIndex < 2; ++vIndex)
        {
          IwVector3d rPoint1 = new IwVector3d();
          IwVector3d rPoint2 = new IwVector3d();
          IwVector2d uvPoint1 = new IwVector2d();
          IwVector2d uvPoint2 = new IwVector2d();
          double x = uIndex;
          double y = vIndex;
          this.EvaluatePointFast(this.m_vAnalUVDomain.Evaluate(x, y), out rPoint2);
          iwBsPlane.ProjectPointToUVDomain(rPoint2, out uvPoint1);
          iwExtent2d.AddPoint2d(uvPoint1);
          iwBsPlane.EvaluatePointFast(iwBsPlane.m_vAnalUVDomain.Evaluate(x, y), out rPoint1);
          this.ProjectPointToUVDomain(rPoint1, out uvPoint2);
          rUVBox.AddPoint2d(uvPoint2);
        }
      }
      iwBsPlane.AdjustSTEPUVDomain(iwExtent2d);
      this.AdjustSTEPUVDomain(rUVBox);
      rbSuccess = true;
    }

    /// <summary>
    /// Sends a pre-edit notification, then returns Success unchanged unless pSurface's exact type
    /// is IwBSPlane, so subclasses are skipped. Each face box is grown by the other face's corners
    /// projected into it. Each grown box is then unioned with that plane's analytic domain and
    /// applied through AdjustSTEPUVDomain when it contains the current domain.
    /// </summary>
    public IwStatus UnionCoincidenceFaceDomains(IwExtent2d rFaceDomain, IwSurface pSurface, IwExtent2d rFaceDomain1)
    {
      this.Notify(IwNotifyOperation.PreEditNotification, null, null);
      if (pSurface.GetType() != typeof (IwBSPlane))
        return IwStatus.Success;
      IwBSPlane iwBsPlane = pSurface as IwBSPlane;
      IwExtent2d rUVBox1 = rFaceDomain;
      IwExtent2d rUVBox2 = rFaceDomain1;
      for (int uIndex = 0; uIndex < 2; ++uIndex)
      {
        for (int vIndex = 0; vIndex < 2; ++vIndex)
        {
          IwVector3d rPoint1 = new IwVector3d();
          IwVector2d uvPoint = new IwVector2d();
          double x = uIndex;
          double y = vIndex;
          this.EvaluatePointFast(rFaceDomain.Evaluate(x, y), out rPoint1);
          iwBsPlane.ProjectPointToUVDomain(rPoint1, out uvPoint);
          rUVBox2.AddPoint2d(uvPoint);
          iwBsPlane.EvaluatePointFast(rFaceDomain1.Evaluate(x, y), out rPoint1);
          this.ProjectPointToUVDomain(rPoint1, out uvPoint);
          rUVBox1.AddPoint2d(uvPoint);
        }
      }
      rFaceDomain = rUVBox1;
      rFaceDomain1 = rUVBox2;
      rUVBox1.Union(this.m_vAnalUVDomain, ref rUVBox1);
      rUVBox2.Union(iwBsPlane.m_vAnalUVDomain, ref rUVBox2);
      if (this.m_vAnalUVDomain.IsContainedBy(rUVBox1))
        this.AdjustSTEPUVDomain(rUVBox1);
      if (iwBsPlane.m_vAnalUVDomain.IsContainedBy(rUVBox2))
        iwBsPlane.AdjustSTEPUVDomain(rUVBox2);
      return IwStatus.Success;
    }

    /// <summary>
    /// Maps the point into the plane's local frame with the inverse placement. The point must lie
    /// within dTol of the plane (local z), and its local x and y must fall inside the domain scaled
    /// by the UV scale. Example: domain [0,2]×[0,1] with scale (3,1) gives the rectangle
    /// [0,6]×[0,1], so local (5,0.5,1E-12) is on the plane.
    /// </summary>
    public static bool IsPointOnPlane(IwBSPlane crPlane, IwVector3d pPoint, double dTol = 1E-10)
    {
      bool bOnPlane = false;
      IwAxis2Placement rResult = new IwAxis2Placement();
      crPlane.Position.Invert(ref rResult);
      IwVector3d rPoint;
      rResult.TransformPoint(pPoint, out rPoint);
      if (System.Math.Abs(rPoint.z) > dTol)
        return bOnPlane;
      IwVector2d uvScale = crPlane.GetUVScale();
      IwExtent2d naturalUvDomain = crPlane.NaturalUVDomain;
      // The scaled min and max are added as points to an initialised box rather than used directly
      // as its bounds, so a negative scale that reverses their order still yields a valid
      // rectangle.
      IwVector2d iwVector2d1 = new IwVector2d(naturalUvDomain.Min.x * uvScale.x, naturalUvDomain.Min.y * uvScale.y);
      IwVector2d iwVector2d2 = new IwVector2d(naturalUvDomain.Max.x * uvScale.x, naturalUvDomain.Max.y * uvScale.y);
      IwExtent2d rUVBox = new IwExtent2d();
      rUVBox.Init();
      rUVBox.AddPoint2d(iwVector2d1);
      rUVBox.AddPoint2d(iwVector2d2);
      if (rUVBox.ContainsPoint2d(new IwVector2d(rPoint.x, rPoint.y)))
        bOnPlane = true;
      return bOnPlane;
    }

    public override string ToString()
    {
      StringBuilder stringBuilder = new StringBuilder();
      // Uses the result of A.ac.ij(8564) as the format string for the origin and the two axes,
      // then appends a line break.
      stringBuilder.AppendFormat(A.ac.ij(8564), this.Position.Origin, this.Position.XAxis, this.Position.YAxis);
      stringBuilder.AppendLine();
      return stringBuilder.ToString();
    }
  }
}

/*
 * Models a surface made by rotating a generating curve about an axis: the x parameter is the
 * rotation angle in degrees and y is the generator parameter, with m_bSwapUV exchanging them in
 * some members. EvaluatePoint and Evaluate rotate generator points about the placement's Z axis
 * through m_vPosition.Origin. Point inversion and fast point drops go the other way:
 * TransformPointToStartPlane turns a 3D point back into the angle-zero half-plane, and the
 * generator is then solved there. Intersections with planes, spheres, cones and coaxial surfaces
 * of revolution are built from rotated copies of the generator and from circles swept by generator
 * points. Any case these routines do not handle sets a flag, and GlobalSurfaceIntersect then falls
 * back to the base solver. The planar-generator flag set at construction gates these fast paths.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Performance;

namespace Teltazo.SolidsSharp.Surface
{
  public partial class IwSurfOfRevolution : IwAnalyticSurface
  {
    /// <summary>
    /// The revolved curve, owned by this surface; the copy constructor deep-copies it.
    /// TrimWithDomain and AdjustSTEPUVDomain narrow it in place, so trimming the surface also
    /// changes this curve.
    /// </summary>
    private IwCurve _generatingCurve;
    /// <summary>
    /// Set false by the parameterised constructor and carried over by the copy constructor. In this
    /// class it is only read back through GetMakeNurbsGenCurve.
    /// </summary>
    private bool _bMakeNurbsGeneratingCurves;
    /// <summary>
    /// True only when the generator was found planar and lying on the plane through the origin
    /// normal to the Y axis passed to the constructor. When false, DropPointFast returns false and
    /// the plane and surface-of-revolution intersections request the generic solver.
    /// </summary>
    private bool _bGeneratorIsPlanar;

    /// <summary>
    /// Leaves the generator null and both flags at their default of false; members that dereference
    /// _generatingCurve would throw on such an instance.
    /// </summary>
    public IwSurfOfRevolution()
    {
    }

    /// <summary>
    /// Stores the curve and domain references as given, without copying them, then tests the
    /// generator against the plane it must lie in for the fast paths to apply.
    /// </summary>
    public IwSurfOfRevolution(IwCurve pGenCurve, IwVector3d crOrigin, IwVector3d crXAxis, IwVector3d crYAxis, IwPeriodicUVDomain crAnalUVDomain, bool bSwapUV)
    {
      _generatingCurve = pGenCurve;
      m_vAnalUVDomain = crAnalUVDomain;
      m_bSwapUV = bSwapUV;

      _bMakeNurbsGeneratingCurves = false;
      _bGeneratorIsPlanar = true;
      IwVector3d vGenStart = new IwVector3d();
      double dTol = 0.0;
      // With a null generator the checks are skipped, so _bGeneratorIsPlanar stays true.
      if (pGenCurve != null)
      {
        pGenCurve.EvaluatePoint(pGenCurve.NaturalInterval.Evaluate(0.5), out vGenStart);
        // The tolerance scales with the size of the curve's midpoint: a midpoint whose largest
        // coordinate is 50 gives 1e-10 * 51 = 5.1e-9.
        dTol = 1.0e-10 * (1.0 + vGenStart.MaxDimension);
        if (pGenCurve.IsPlanar(dTol) == false)
          _bGeneratorIsPlanar = false;
        double dSignedDistance;
        // The generator must also lie in the plane through crOrigin normal to crYAxis, which is
        // the half-plane at angle zero where TransformPointToStartPlane puts projected points.
        if (pGenCurve.IsOnPlane(crOrigin, crYAxis, dTol, out dSignedDistance) == false)
          _bGeneratorIsPlanar = false;
      }

      // The placement is set last; its Z axis is the axis of revolution used by every evaluation
      // and intersection.
      m_vPosition.SetCanonical(crOrigin, crXAxis, crYAxis);
    }

    /// <summary>
    /// Makes a copy that has its own generator curve, so changes to one surface's generator never
    /// reach the other. An assert fires if the source has no generator or if the copy comes back
    /// null.
    /// </summary>
    public IwSurfOfRevolution(IwSurfOfRevolution crSource)
      : base(crSource)
    {
      _bMakeNurbsGeneratingCurves = crSource._bMakeNurbsGeneratingCurves;
      m_vPosition = crSource.m_vPosition;
      m_vAnalUVDomain = crSource.m_vAnalUVDomain;
      m_bSwapUV = crSource.m_bSwapUV;
      _bGeneratorIsPlanar = crSource._bGeneratorIsPlanar;
      if (crSource._generatingCurve != null)
      {
        IwCurve rpNewCurve;
        crSource._generatingCurve.Copy(out rpNewCurve);
        _generatingCurve = rpNewCurve;
        if (_generatingCurve == null)
        {
          IwAssert.Message("Failed to copy the IwSurfOfRevolution generator curve in the copy constructor for IwSurfOfRevolution.");
        }
      }
      else
      {
        IwAssert.Message("Why does a IwSurfOfRevolution have no generating curve?");
      }
    }

    /// <summary>
    /// Returns early when the two domains contain each other, which means they are equal. Otherwise
    /// it replaces the domain and narrows the generator to the generator-parameter span, which is y
    /// normally and x when swapped. For example, an unswapped new domain (0,2)-(180,5) trims the
    /// generator to [2,5].
    /// </summary>
    public override void AdjustSTEPUVDomain(IwPeriodicUVDomain crNewSTEPUVDomain)
    {
      if (crNewSTEPUVDomain.IsContainedBy(m_vAnalUVDomain) && m_vAnalUVDomain.IsContainedBy(crNewSTEPUVDomain))
        return;
      m_vAnalUVDomain = crNewSTEPUVDomain;
      IwVector2d vMinPt = m_vAnalUVDomain.Min;
      IwVector2d vMaxPt = m_vAnalUVDomain.Max;
      IwExtent1d oGeneratorInterval = new IwExtent1d(vMinPt.y, vMaxPt.y);
      if (m_bSwapUV)
        oGeneratorInterval = new IwExtent1d(vMinPt.x, vMaxPt.x);
      _generatingCurve.AdjustSTEPInterval(oGeneratorInterval);
    }

    /// <summary>
    /// Goes through the copy constructor, so the new surface owns a separate copy of the generator.
    /// </summary>
    public override void Copy(out IwSurface rpNewSurface)
    {
      IwSurfOfRevolution pNewSurOfRev = new IwSurfOfRevolution(this);
      IwAssert.NotNull(pNewSurOfRev);
      rpNewSurface = pNewSurOfRev;
    }

    /// <summary>
    /// Builds a frame with its Z axis along rAxisDirection and its angle zero toward the curve's
    /// start point. The domain covers u 0..360 with a period of 360, and v covers the curve's STEP
    /// interval.
    /// </summary>
    public static void CreateCanonical(IwBSplineCurve pSweptCurve, IwVector3d rAxisPoint, IwVector3d rAxisDirection, out IwSurfOfRevolution rpNewSurfOfRevolution)
    {
      IwVector3d vAxisNormalized = rAxisDirection;
      vAxisNormalized.Unitize();

      IwExtent1d oVAxisInterval = pSweptCurve.STEPInterval;
      IwVector3d[] vCurvePointArray = new IwVector3d[1];
      pSweptCurve.EvaluateSTEP(oVAxisInterval.Min, 0, true, vCurvePointArray);
      IwVector3d vYAxis = vCurvePointArray[0] - rAxisPoint;
      // The start point cannot define a radial direction if it lies within 1e-6 of the axis point
      // or along the axis. In that case the cross product below would be zero, so the point at 45%
      // of the interval is used instead.
      if (vYAxis.Length() < 1.0e-6 || vYAxis.IsParallelTo(vAxisNormalized, 1.0e+00))
      {
        // bad choice - try an arbitrary point along the diameter
        pSweptCurve.EvaluateSTEP(oVAxisInterval.Evaluate(0.45), 0, true, vCurvePointArray);
        vYAxis = vCurvePointArray[0] - rAxisPoint;
      }
      // The * operator between two vectors is the cross product here, as in EvaluatePoint. It
      // gives a unit direction perpendicular to both the axis and the radial vector.
      IwVector3d vXAxis = vAxisNormalized * vYAxis;
      vXAxis.Unitize();
      // Recomputing Y as X cross axis removes any component of the radial vector along the axis,
      // which leaves the frame orthogonal.
      vYAxis = vXAxis * vAxisNormalized;

      // A curve STEP interval of [0,1] gives the domain (0,0)-(360,1).
      IwPeriodicUVDomain oCanonicalUVDomain = new IwPeriodicUVDomain(new IwVector2d(0, oVAxisInterval.Min), new IwVector2d(360.0, oVAxisInterval.Max));
      oCanonicalUVDomain.SetPeriodicU(true, 360.0);
      rpNewSurfOfRevolution = new IwSurfOfRevolution(pSweptCurve, rAxisPoint, vYAxis, vXAxis, oCanonicalUVDomain, false);
      IwAssert.NotNull(rpNewSurfOfRevolution);
    }

    /// <summary>
    /// Offsets the generator within its plane and revolves each offset piece into a separate
    /// B-spline surface. A copy of the generator is wrapped in a degree-3 composite curve so that
    /// CreateTrimmedOffsets can be used, and rOffsetSurfaces is cleared first.
    /// </summary>
    public override void CreateOffsetSurface(double dSignedOffsetDistance, double dApproximationTolerance, IwTArray<IwSurface> rOffsetSurfaces)
    {
      rOffsetSurfaces.ReSet();
      
      IwTArray<IwCurve> aCurveList = new IwTArray<IwCurve>();
      IwCurve pCopyOfGeneratingCurve;
      _generatingCurve.Copy(out pCopyOfGeneratingCurve);
      aCurveList.Add(pCopyOfGeneratingCurve);

      IwCompositeCurve pOffsetGenCurve = new IwCompositeCurve(3, aCurveList, _generatingCurve.IsClosed(_generatingCurve.NaturalInterval), null, null);

                                                              // swap lhs/rhs when surface is swapped
      IwVector3d vOffsetDirection = -m_vPosition.YAxis;       // direction for offset of generator of surface of revolution
      double dAbsOffsetDistance = Math.Abs(dSignedOffsetDistance); // so Generator can be given offset distance
      // Sign table: unswapped with a positive distance keeps -YAxis, unswapped with a negative
      // distance flips it, swapped with a distance of 0 or more flips it, and swapped with a
      // negative distance keeps it. The offset magnitude itself is always the absolute value.
      double dMult = 1.0;
      if (m_bSwapUV == false && dSignedOffsetDistance < 0.0)
        dMult = -1;
      if (m_bSwapUV == true && dSignedOffsetDistance >= 0.0)
        dMult = -1;
      vOffsetDirection *= dMult;
      IwTArray<IwBSplineCurve> aOffsetCurve = new IwTArray<IwBSplineCurve>();
      // The tolerance passed here is a tenth of the caller's approximation tolerance, the same
      // value used for knot removal below.
      pOffsetGenCurve.CreateTrimmedOffsets(dApproximationTolerance/10.0, vOffsetDirection, IwOffsetCornerType.FilletCorner, IwOffsetDirectionType.RightHandSide, true, dAbsOffsetDistance, aOffsetCurve);  // turn-on self-intersecting

      for (int i = 0; i < aOffsetCurve.Size; i++)
      {
        IwBSplineCurve pOffsetCurve = aOffsetCurve[i];
        // Remove Extra Knots
        pOffsetCurve.RemoveExtraKnots(dApproximationTolerance / 10.0);

        // When revolved, does this part of the curve self-intersect the axis of revolution?
        IwVector3d vAxisDir = m_vPosition.XAxis;
        // Together with vAxisDir this defines the plane X·p - X·Origin = 0, which passes through
        // the surface origin and is normal to the X axis. PlaneClassify splits each offset piece
        // against that plane with a 1e-12 tolerance.
        double dAxisConstant = -vAxisDir.Dot(m_vPosition.Origin);
        IwVector3d[] aDirection = { vAxisDir };
        // Solution arrays come from a pool; the finally block returns this one even if revolving a
        // piece throws.
        IwSolutionArray pCloseSolArray = IwSolutionArray.RecycleSolution();
        try
        {
          pOffsetCurve.GlobalPropertyAnalysis(pOffsetCurve.NaturalInterval, IwCurvePropertyType.PlaneClassify, dAxisConstant, aDirection, 1.0e-12, pCloseSolArray);
          // Each classified interval is trimmed from a fresh copy of the offset piece and becomes
          // its own surface, so one offset piece can produce several surfaces.
          for (int j = 0; j < pCloseSolArray.Size; j++)
          {
            IwBSplineCurve pNewOffsetCurve = new IwBSplineCurve(pOffsetCurve);

            IwSolution oSol = pCloseSolArray[j];
            IwExtent1d oTrimInterval = new IwExtent1d(oSol.m_vStart[0], oSol.m_vEnd[0]);
            pNewOffsetCurve.Trim(ref oTrimInterval);

            IwBSplineSurface pOffsetSurface;
            // Revolves by the angular span of this surface: a domain from 30 to 120 degrees gives
            // a 90-degree sweep about the origin and Z axis.
            IwBSplineSurface.CreateSurfOfRevolution(pNewOffsetCurve, m_vPosition.Origin, m_vPosition.ZAxis, EndAngleInDegrees - StartAngleInDegrees, out pOffsetSurface, m_bSwapUV);

            // adjust parameterization for new surface
            IwExtent2d vNewParamOffsetSurface = pOffsetSurface.NaturalUVDomain;
            IwExtent2d vParamOfThis = this.NaturalUVDomain;
            // Whichever component is angular on the new surface (y when swapped, x otherwise) gets
            // this surface's angle range, and the other component keeps the offset surface's own
            // range. With a domain of 30..120, the offset surface's angle also runs 30..120.
            if (m_bSwapUV == true)
            {
              IwVector2d vMin = vNewParamOffsetSurface.Min;
              IwVector2d vMax = vNewParamOffsetSurface.Max;
              vNewParamOffsetSurface.SetMinMax(new IwVector2d(vMin.x, vParamOfThis.Min.y), new IwVector2d(vMax.x, vParamOfThis.Max.y));
            }
            else
            {
              IwVector2d vMin = vParamOfThis.Min;
              IwVector2d vMax = vParamOfThis.Max;
              vNewParamOffsetSurface.SetMinMax(new IwVector2d(vMin.x, vNewParamOffsetSurface.Min.y), new IwVector2d(vMax.x, vNewParamOffsetSurface.Max.y));
            }

            pOffsetSurface.Reparameterize(vNewParamOffsetSurface);  // reparameterize the offset surface
            rOffsetSurfaces.Add(pOffsetSurface);
          }
        }
        finally
        {
          IwSolutionArray.RecycleSolution(pCloseSolArray);
        }
      }
    }

    /// <summary>
    /// Returns the stored generator itself rather than a copy, so changes made through pSweptCurve
    /// affect this surface.
    /// </summary>
    public void GetCanonical(out IwCurve pSweptCurve, out IwVector3d rAxisPoint, out IwVector3d rAxisDirection)
    {
      // we know the swept curve - it's just the generator
      pSweptCurve = _generatingCurve;
      rAxisPoint = m_vPosition.Origin;
      rAxisDirection = m_vPosition.ZAxis;
    }

    public override bool InsideOutFlag
    {
      // Because this returns false in this class, TransformPointToStartPlane never reverses the
      // axis direction.
      get { return false; } // surface of revolution does not allow inside out
    }

    public bool GetMakeNurbsGenCurve()
    { return _bMakeNurbsGeneratingCurves; }

    public override IwExtent2d PeriodicUVDomainUnbounded
    {
      // Built from the trim bounds of the analytic domain rather than from Min and Max.
      get { return new IwExtent2d(m_vAnalUVDomain.TrimMin, m_vAnalUVDomain.TrimMax); }
    }

    /// <summary>
    /// The angle and generator accessors read the x and y components of m_vAnalUVDomain as they
    /// stand; they do not consult m_bSwapUV.
    /// </summary>
    public double StartAngleInDegrees
    {
      get
      {
        IwVector2d vMinParam = m_vAnalUVDomain.Min;
        return vMinParam.x;
      }
    }

    public double EndAngleInDegrees
    {
      get
      {
        IwVector2d vMaxParam = m_vAnalUVDomain.Max;
        return vMaxParam.x;
      }
    }

    public double GetGeneratorStartParam()
    {
      IwVector2d vMinParam = m_vAnalUVDomain.Min;
      return vMinParam.y;
    }

    public double GetGeneratorEndParam()
    {
      IwVector2d vMaxParam = m_vAnalUVDomain.Max;
      return vMaxParam.y;
    }

    public override IwPeriodicUVDomain PeriodicUVDomain
    {
      // Returns the stored domain object, not a copy.
      get { return m_vAnalUVDomain; }
    }

    public IwCurve GetGenCurve()
    { return _generatingCurve; }

    /// <summary>
    /// Builds the circle that the generator point at dGeneratorParamArg sweeps about the axis, and
    /// returns that circle's radius and centre. The centre is the foot of the perpendicular from
    /// the point to the axis, taken from the line parameter that LineClosestPoint returns. With a
    /// unit axis along Z through the origin, the point (3,0,5) gives a parameter of 5, a centre of
    /// (0,0,5) and a radius of 3.
    /// </summary>
    public virtual void CreateDirectrixAtGeneratorParam(double dGeneratorParamArg, out IwBSplineCurve rpDirectrixArg, out double dRadiusArg, out IwVector3d sAxisPointArg)
    {
      rpDirectrixArg = null;                   // init.
      IwExtent1d oIntervalOfGenerator = new IwExtent1d(_generatingCurve.NaturalInterval);
      // The parameter must lie in the generator's natural interval, not in the trimmed surface
      // domain.
      if (!oIntervalOfGenerator.ContainsValue(dGeneratorParamArg))
        IwAssert.Fails();

      IwVector3d vPointOnGenerator = new IwVector3d();
      _generatingCurve.EvaluatePoint(dGeneratorParamArg, out vPointOnGenerator);

      IwVector3d vLinePoint = new IwVector3d(m_vPosition.Origin);
      IwVector3d vLineDir = new IwVector3d(m_vPosition.ZAxis);
      IwGeometryUtilities.LineClosestPoint(vLinePoint, vLineDir, vPointOnGenerator, out double dParanArg);
      IwVector3d vCenterPoint = new IwVector3d(vLinePoint + dParanArg * vLineDir);

      IwAxis2Placement oPlace = new IwAxis2Placement(m_vPosition);
      // Moving the placement along the axis to the centre keeps its X axis at angle zero, so the
      // arc below starts and ends at the surface's own start and end angles.
      oPlace.Translate(vCenterPoint - vLinePoint);

      dRadiusArg = (vPointOnGenerator - vCenterPoint).Length();
      // A point on the axis sweeps no circle; a degree-3 degenerate curve at the centre stands in
      // for it so that callers still get a curve.
      if (Math.Abs(dRadiusArg) < 1.0e-12)
      {
        IwBSplineCurve pDegenerateCurve;
        IwBSplineCurve.CreateDegenerateCurve(3, oPlace.Origin, out pDegenerateCurve);
        rpDirectrixArg = pDegenerateCurve;
        sAxisPointArg = oPlace.Origin;                          // = vCenterPoint
        return;
      }
      IwBSplineCurve pCircArc;
      // This is a degree-3 quadric arc from StartAngleInDegrees to EndAngleInDegrees, so it covers
      // only the surface's angular range.
      IwBSplineCurve.CreateCircleSegment(3, oPlace, dRadiusArg, StartAngleInDegrees, EndAngleInDegrees, IwNurbCircleParam.Quadric, out pCircArc, null);
      IwAssert.NotNull(pCircArc);
      rpDirectrixArg = pCircArc;
      sAxisPointArg = vCenterPoint;
      return;
    }

    /// <summary>
    /// Returns a copy of the generator rotated about the axis at the origin. Angles within
    /// 1.0e-12 of zero return an unrotated copy.
    /// </summary>
    public override void CreateGeneratorFromAngle(double dAngleDegArg, out IwCurve rpGeneratorCurveArg)
    {
      IwCurve pGeneratorCurve = null;
      // A copy is always made, so the caller owns the result and the stored generator is never
      // transformed.
      _generatingCurve.Copy(out pGeneratorCurve);

      if (Math.Abs(dAngleDegArg) > 1.0e-12)
      {
        IwAxis2Placement oPlace = new IwAxis2Placement(false);
        oPlace.RotateAboutAxisAtPointDegrees(dAngleDegArg, m_vPosition.Origin, m_vPosition.ZAxis);
        pGeneratorCurve.Transform(oPlace);
      }
      rpGeneratorCurveArg = pGeneratorCurve;
    }

    /// <summary>
    /// Finds the surface points nearest a test point for a planar generator. The test point is
    /// rotated into the angle-zero half-plane, the generator is solved there, and each generator
    /// solution at each candidate angle is then lifted back to a (u,v) solution. It returns false
    /// only for a non-planar generator, which tells the caller to use the general point solver;
    /// otherwise it returns true even when nothing is found.
    /// </summary>
    public override bool DropPointFast(IwExtent2d crUVDomain, IwSolverOperationType eSolverOperation, IwVector3d crTestPoint, IwVector3d? cpOptInteriorPointingVector, double dDistanceTolerance, double? cpdOptTargetDistance, IwSolutionRequestedType eSolutionRequested, IwSolutionArray rSolutions)
    {
      if (_bGeneratorIsPlanar == false)
        return false; // too complicated to handle this -- return to GlobalPointSolve
      rSolutions.ReSet();
      IwGlobalSolverRef pLocalSolverRef = new IwGlobalSolverRef();
      pLocalSolverRef.Set3DTolerance(dDistanceTolerance);
      if (cpdOptTargetDistance.HasValue == true)
        pLocalSolverRef.SetAtDistance(cpdOptTargetDistance.Value);
      pLocalSolverRef.SetSolverOperation(eSolverOperation);
      pLocalSolverRef.SetSolutionRequested(IwSolutionRequestedType.All);
      pLocalSolverRef.SetOperationCategory(IwOperationCategory.OperationMinimize);
      pLocalSolverRef.SetSolutions(rSolutions);
      // Starts the best squared distance far above any real distance, so the first solution found
      // is accepted.
      pLocalSolverRef.SetBestAnswerSoFarSq(1.7976931348623158e+307);

      int nNumRotationAngles;
      double[] dAngles = new double[2];
      IwVector3d vXYPoint = new IwVector3d();
      TransformPointToStartPlane(crTestPoint, out vXYPoint, out nNumRotationAngles, dAngles);

      // Two angles come back for points on the axis or near the angle seam. An interior-pointing
      // vector decides between them: a positive dot product with YAxis keeps the first angle, a
      // negative one keeps the second, and a dot within ±1e-6 keeps both.
      if (nNumRotationAngles == 2)
      {
        if (cpOptInteriorPointingVector.HasValue == true)
        {
          double dDotRes = cpOptInteriorPointingVector.Value.Dot(m_vPosition.YAxis);
          if (dDotRes > 1.0e-6)
            nNumRotationAngles = 1;
          else
          if (dDotRes < -1.0e-6)
          {
            nNumRotationAngles = 1;
            dAngles[0] = dAngles[1];
          }
        }
      }

      // The generator is solved only over the generator-parameter span of the caller's domain: y
      // normally, and x when swapped.
      IwExtent1d oGenCurveTrimDomain = new IwExtent1d(crUVDomain.Min.y, crUVDomain.Max.y);
      if (m_bSwapUV == true)
        oGenCurveTrimDomain.SetMinMax(crUVDomain.Min.x, crUVDomain.Max.x);

      IwSolutionArray oGenCurveSolutions = IwSolutionArray.RecycleSolution();
      try
      {
        _generatingCurve.GlobalPointSolve(oGenCurveTrimDomain, eSolverOperation, vXYPoint, dDistanceTolerance, cpdOptTargetDistance, null, eSolutionRequested, oGenCurveSolutions);
        for (int i = 0; i < nNumRotationAngles; i++)
        {
          double nAngleValue = dAngles[i];
          for (int j = 0; j < oGenCurveSolutions.Size; j++)
          {
            IwSolution oGenCurveSolution = oGenCurveSolutions[j];
            double dCurveParam = oGenCurveSolution.m_vStart[0];
            // figure out if we are near a seam -- and if so then pick the parameter that is picked that exists on the surface
            if (oGenCurveSolutions.Size > 1)
            {
              if (cpOptInteriorPointingVector.HasValue == true)
              {
                if (_generatingCurve.IsPeriodic(oGenCurveTrimDomain))
                {
                  if (IwMath.AreSame(dCurveParam, oGenCurveTrimDomain.Min))
                  {
                    IwVector3d[] vDerivatives = new IwVector3d[2];
                    _generatingCurve.Evaluate(dCurveParam, 1, true, vDerivatives);
                    if (vDerivatives[1].Dot(cpOptInteriorPointingVector.Value) < -1.0e-6)
                      continue;
                  }
                  if (IwMath.AreSame(dCurveParam, oGenCurveTrimDomain.Max))
                  {
                    IwVector3d[] vDerivatives = new IwVector3d[2];
                    _generatingCurve.Evaluate(dCurveParam, 1, true, vDerivatives);
                    if (vDerivatives[1].Dot(cpOptInteriorPointingVector.Value) > 1.0e-6)
                      continue;
                  }
                }
              }
            }

            // solution with x param at angle dAngles[i] and y of generator at curve soln
            IwSolution oSolution = new IwSolution();
            oSolution.m_eSolutionType = IwSolutionType.SingleValue;
            oSolution.m_lNumObjects = 1;
            oSolution.m_apObjects[0] = this;
            oSolution.m_apNodes[0] = null;
            oSolution.m_lNumVariables = 2;
            // Places the angle and the generator parameter in the slots that match the swap state.
            // Note that EvaluatePoint just below always reads x as the angle.
            if (m_bSwapUV == true)
            {
              oSolution.m_vStart[1] = nAngleValue;
              oSolution.m_vStart[0] = oGenCurveSolution.m_vStart[0];
            }
            else
            {
              oSolution.m_vStart[0] = nAngleValue;
              oSolution.m_vStart[1] = oGenCurveSolution.m_vStart[0];
            }

            // do surface eval here ....
            IwVector2d vEvalAtPt = new IwVector2d(oSolution.m_vStart[0], oSolution.m_vStart[1]);
            IwVector3d vEvalPoint;
            EvaluatePoint(vEvalAtPt, out vEvalPoint);
            // The solution value is the real 3D distance from the test point, which is what
            // AddSortedSolution sorts by.
            oSolution.m_vStart.m_dSolutionValue = crTestPoint.DistanceBetween(vEvalPoint); // solution value is the distance from the given input point

            // Only minimisation discards candidates that lie beyond the distance tolerance; other
            // operations keep them all.
            if ((eSolverOperation == IwSolverOperationType.Minimize) && (oSolution.m_vStart.m_dSolutionValue > dDistanceTolerance))
              continue;

            pLocalSolverRef.AddSortedSolution(oSolution, IwSortKeyType.BySolutionValue);
          }
        }
      }
      finally
      {
        IwSolutionArray.RecycleSolution(oGenCurveSolutions);
      }
      return true;
    }

    /// <summary>
    /// Computes position and pure derivatives at a point clamped to the analytic domain. v
    /// derivatives come from the generator rotated by the angle. u derivatives come from the circle
    /// of radius r about the axis, scaled by pi/180 because the angle is in degrees. Mixed
    /// derivatives stay zero: only pure u and v derivatives are computed below.
    /// </summary>
    public override void Evaluate(IwVector2d crUV, int lHighestUDeriv, int lHighestVDeriv, bool bUFromLeft, bool bVFromLeft, bool bOnlyUpperHalf, IwVector3d[,] aDerivatives)
    {
      IwVector2d vClampedUV = m_vAnalUVDomain.ClampPoint2d(crUV);

      // Zero out higher order derivatives. Caller might not have set them to zero.
      if (lHighestUDeriv == 1)
        if (lHighestVDeriv == 1)
          if (bOnlyUpperHalf == false)
            aDerivatives[1, 1] = new IwVector3d(0, 0, 0);
      if (lHighestVDeriv > 1)
      {
        aDerivatives[1, 1] = new IwVector3d(0, 0, 0);
        if (bOnlyUpperHalf == false)
        {
          aDerivatives[2, 2] = new IwVector3d(0, 0, 0);
          aDerivatives[2, 1] = new IwVector3d(0, 0, 0);
          aDerivatives[1, 2] = new IwVector3d(0, 0, 0);
        }
      }

      EvaluateSTEPPoint(vClampedUV, out aDerivatives[0, 0]); // pos
      IwVector3d vZAxis = m_vPosition.ZAxis;

      if (lHighestVDeriv > 0) // dv, dvv
      {
        IwVector3d[] vResults = new IwVector3d[3];
        _generatingCurve.EvaluateSTEP(vClampedUV.y, 2, true, vResults);
        aDerivatives[0, 1] = vResults[1];
        IwAxis2Placement oPlace = new IwAxis2Placement(false);
        // For a direction only the rotation matters, so rotating about the axis direction without
        // the axis point is enough for the generator's derivative vectors.
        oPlace.RotateAboutAxisDegrees(vClampedUV.x, vZAxis);
        oPlace.TransformVector(aDerivatives[0, 1], out aDerivatives[0, 1]);

        if (lHighestVDeriv > 1)
        {
          aDerivatives[0, 2] = vResults[2];
          oPlace.TransformVector(aDerivatives[0, 2], out aDerivatives[0, 2]);
        }
      }

      if (lHighestUDeriv > 0) // du
      {
        IwVector3d vOrigin = m_vPosition.Origin;
        IwVector3d vLineDir = vZAxis;
        // r is the point's distance from the axis. Below 1e-12 the point is on the axis, where
        // turning the angle does not move it, so the u derivatives are zero.
        IwGeometryUtilities.LinePointDistance(vOrigin, vLineDir, aDerivatives[0, 0], out double dR);
        if (dR < 1.0e-12)
        {
          aDerivatives[1, 0] = new IwVector3d(0, 0, 0);
          if (lHighestUDeriv > 1) // duu
            aDerivatives[2, 0] = new IwVector3d(0, 0, 0);
        }
        else
        {
          IwVector3d vXAxis2 = m_vPosition.XAxis;
          IwVector3d vYAxis = m_vPosition.YAxis;
          double dAngRadians = IwMath.DegreesToRadians(vClampedUV.x);

          // Derivative of r(cos t X + sin t Y) with respect to t. With r = 2 at 90 degrees this is
          // -2 X, and the scaled result is about -0.0349 X per degree.
          IwVector3d vDU = dR * (-Math.Sin(dAngRadians) * vXAxis2 + Math.Cos(dAngRadians) * vYAxis);
          aDerivatives[1, 0] = vDU * Math.PI / 180.0;

          if (lHighestUDeriv > 1)
          {
            IwVector3d vDUU = dR * (-Math.Cos(dAngRadians) * vXAxis2 - Math.Sin(dAngRadians) * vYAxis);
            // The second u derivative takes the degree-to-radian factor twice: (pi/180)^2 is about
            // 3.05e-4.
            aDerivatives[2, 0] = vDUU * (Math.PI / 180.0) * (Math.PI / 180.0);
          }
        }
      }
    }

    /// <summary>
    /// Rotates the generator point at v = y about the axis by x degrees using Rodrigues' formula: p
    /// cos t + (k·p)k(1 - cos t) + (k × p) sin t, where k is the Z axis. Unlike Evaluate, it does
    /// not clamp the parameters first. With k = Z, p = (1,0,0) and 90 degrees, the result is origin
    /// + (0,1,0).
    /// </summary>
    public override void EvaluatePoint(IwVector2d crUV, out IwVector3d rPoint)
    {
      IwVector3d vGenPoint = new IwVector3d();
      _generatingCurve.EvaluateSTEP(crUV.y, 0, true, ref vGenPoint);

      IwVector3d origin = m_vPosition.Origin;
      IwVector3d vAxisDir = m_vPosition.ZAxis;
      IwVector3d p = vGenPoint - origin;

      double dAngleDegrees = crUV.x;
      double dAngleRadians = dAngleDegrees * Math.PI / 180.0;
      double dCos = Math.Cos(dAngleRadians);
      double dSin = Math.Sin(dAngleRadians);
      IwVector3d dPCrossAxis = vAxisDir * p;
      rPoint = origin + p * dCos + vAxisDir.Dot(p) * vAxisDir * (1.0 - dCos) + dPCrossAxis * dSin;
    }

    /// <summary>
    /// In the angular U direction, the only knots are the domain's start and end angles, each with
    /// multiplicity 1. The other direction reports the generator's own knots. The multiplicity
    /// array is optional and is skipped when null.
    /// </summary>
    public override void GetKnots(IwSrfParamType eSurfParam, IwTArray<double> rKnots, IwTArray<int> pKnotMultiplicities)
    {
      rKnots.ReSet();
      if (pKnotMultiplicities != null)
        pKnotMultiplicities.ReSet();
      if (eSurfParam == IwSrfParamType.UDirection)
      {
        rKnots.Add(m_vAnalUVDomain.Min.x);
        rKnots.Add(m_vAnalUVDomain.Max.x);
        if (pKnotMultiplicities != null)
        {
          pKnotMultiplicities.Add(1);
          pKnotMultiplicities.Add(1);
        }
      }
      else
      {
        _generatingCurve.GetKnots(rKnots, pKnotMultiplicities);
      }
    }

    /// <summary>
    /// Solves over the caller's domain, then re-inverts every solution to get analytic parameters
    /// and a location type. Solutions that land on the same seam or pole are then spread apart. The
    /// call to AdjustSTEPUVDomain changes this surface's domain and trims its generator to
    /// crAnalUVDomain, and that change persists after the call.
    /// </summary>
    public override void GlobalPointSolveSTEP(IwExtent2d crAnalUVDomain, IwSolverOperationType eSolverOperation, IwVector3d crTestPoint, double dDistanceTolerance, double? cpdOptTargetDistance, IwSolutionRequestedType eSolutionRequested, IwSolutionArray rSolutions)
    {
      IwAssert.IsTrue(eSolverOperation == IwSolverOperationType.Minimize || eSolverOperation == IwSolverOperationType.Maximize || eSolverOperation == IwSolverOperationType.Normalize || eSolverOperation == IwSolverOperationType.Intersect);
      AdjustSTEPUVDomain(crAnalUVDomain); // truncate the generator if needed
      IwExtent2d oOptUVDomain = NaturalUVDomain;
      GlobalPointSolve(oOptUVDomain, eSolverOperation, crTestPoint, dDistanceTolerance, cpdOptTargetDistance, eSolutionRequested, rSolutions); // calculate the solutions
      if (rSolutions.Size == 0)
        return;

      IwVector2d vDiagVec = crAnalUVDomain.DiagonalVector;
      // The tolerance for matching parameters is 1e-4 times (1 + the domain's width + height). A
      // 360 by 1 domain gives 1e-4 * 362 = 0.0362.
      double dTol = 100.0 * 1.0e-6 * (1.0 + vDiagVec.x + vDiagVec.y);

      // Determine whether we have a Parameter which is at a seam
      int lPoleCount = 0;
      int lUVSeamCount = 0;
      for (int i = 0; i < rSolutions.Size; i++)
      {
        IwLocationType eLocation;

        IwVector3d oEvaluatedPoint = new IwVector3d();
        IwSolution oSolution = rSolutions[i];  // pass solution to determine which one we want
        IwVector2d oTestPoint = new IwVector2d(oSolution.m_vStart[0], oSolution.m_vStart[1]);
        EvaluatePoint(oTestPoint, out oEvaluatedPoint);

        IwPeriodicUVDomain oDomain = new IwPeriodicUVDomain(crAnalUVDomain);
        // STEPInversion recomputes the parameters from the 3D point, which replaces whatever
        // parameters the solver produced near tangencies.
        STEPInversion(oDomain, oEvaluatedPoint, dDistanceTolerance, out IwVector2d doDPoint, out eLocation);

        oSolution.m_vStart[0] = doDPoint.x; // get the surface parameters without worrying about things being tangent
        oSolution.m_vStart[1] = doDPoint.y;
        rSolutions[i] = oSolution;

        // Only UVSeam and Pole hits are counted. Those counts decide, for repeated hits, which
        // copy moves where.
        if (eLocation != IwLocationType.Interior)
        {
          switch (eLocation)
          {
            case IwLocationType.UVSeam:
              ++lUVSeamCount;
              break;
            case IwLocationType.Pole:
              ++lPoleCount;
              break;
          }
          // If the parameters have been the same just distribute locations around angular
          // directions (if not getting the right answer for USeam case this is where to look)
          for (int j = 0; j < i; ++j)
          {
            IwSolution oCheckSolution = rSolutions[j];
            IwVector2d oCheckUV = new IwVector2d(oCheckSolution.m_vStart[0], oCheckSolution.m_vStart[1]);
            IwVector2d oCurrUV = doDPoint;
            if (oCurrUV.DistanceBetween(oCheckUV) > dTol)
              continue;
            switch (eLocation)
            {
              case IwLocationType.USeam:
                oSolution.m_vStart[0] = 360.0;
                break;
              case IwLocationType.VSeam:
                oSolution.m_vStart[1] = crAnalUVDomain.Max.y;
                break;
              case IwLocationType.UVSeam:
                if (lUVSeamCount > 2)
                  oSolution.m_vStart[0] = 360.0;
                if ((lUVSeamCount % 2) == 0)
                  oSolution.m_vStart[1] = crAnalUVDomain.Max.y;
                break;
              case IwLocationType.Pole:
                // The second pole moves to the maximum angle. Later poles are spread evenly: with
                // 4 solutions over 360 degrees the step is 120, so the third pole goes to min +
                // 120.
                if (lPoleCount == 2)
                  oSolution.m_vStart[0] = crAnalUVDomain.Max.x;
                else
                if (lPoleCount > 2)
                {
                  double dDiff = vDiagVec.x / (rSolutions.Size - 1);
                  oSolution.m_vStart[0] = crAnalUVDomain.Min.x + dDiff * (lPoleCount - 2);
                }
                break;
            }
          }
          rSolutions[i] = oSolution;
        }
      }
    }

    /// <summary>
    /// Dispatches on the other surface's type to a specialised routine. Each routine clears the
    /// optional outputs and may set bNeedsMoreIntersections. For any other surface type the flag
    /// stays true, so the base class solver runs.
    /// </summary>
    public override void GlobalSurfaceIntersect(IwExtent2d crUVDomain, IwSurface crOtherSurface, IwExtent2d crOtherUVDomain, bool[] bUseSurfaceEdges, double? pdOpt3DApproximationTol, double? pdOptAngleTolRadians, IwTArray<IwCurve> pOpt3DCurves, IwTArray<IwCurve> pOptSurface1UVCurves, IwTArray<IwCurve> pOptSurface2UVCurves, IwTArray<IwTsectCurveType> pOptCurveTypes, IwTArray<double> pOptDeviations)
    {
      bool bNeedsMoreIntersections = true;
      if (crOtherSurface is IwBSPlane)
        IntersectWithPlane(crUVDomain, (IwBSPlane)crOtherSurface, crOtherUVDomain, bUseSurfaceEdges, pdOpt3DApproximationTol, pdOptAngleTolRadians, out bNeedsMoreIntersections, pOpt3DCurves, pOptSurface1UVCurves, pOptSurface2UVCurves, pOptCurveTypes, pOptDeviations);
      else
      if (crOtherSurface is IwSphere)
        IntersectWithSphere(crUVDomain, (IwSphere)crOtherSurface, crOtherUVDomain, bUseSurfaceEdges, pdOpt3DApproximationTol, pdOptAngleTolRadians, out bNeedsMoreIntersections, pOpt3DCurves, pOptSurface1UVCurves, pOptSurface2UVCurves, pOptCurveTypes, pOptDeviations);
      else
      if (crOtherSurface is IwCone)
        IntersectWithCone(crUVDomain, (IwCone)crOtherSurface, crOtherUVDomain, bUseSurfaceEdges, pdOpt3DApproximationTol, pdOptAngleTolRadians, out bNeedsMoreIntersections, pOpt3DCurves, pOptSurface1UVCurves, pOptSurface2UVCurves, pOptCurveTypes, pOptDeviations);
      else
      if (crOtherSurface is IwSurfOfRevolution)
        IntersectWithSurfOfRevolution(crUVDomain, (IwSurfOfRevolution)crOtherSurface, crOtherUVDomain, bUseSurfaceEdges, pdOpt3DApproximationTol, pdOptAngleTolRadians, out bNeedsMoreIntersections, pOpt3DCurves, pOptSurface1UVCurves, pOptSurface2UVCurves, pOptCurveTypes, pOptDeviations);

      if (bNeedsMoreIntersections == true)
        base.GlobalSurfaceIntersect(crUVDomain, crOtherSurface, crOtherUVDomain, bUseSurfaceEdges, pdOpt3DApproximationTol, pdOptAngleTolRadians, pOpt3DCurves, pOptSurface1UVCurves, pOptSurface2UVCurves, pOptCurveTypes, pOptDeviations);
    }

    /// <summary>
    /// Handles a plane that either contains the axis or is perpendicular to it, and only for a
    /// planar generator. Every other case sets rbNeedsMoreIntersections for the generic solver.
    /// Each output array is cleared first and then filled in parallel, so index i of each array
    /// describes the same curve.
    /// </summary>
    public override void IntersectWithPlane(IwExtent2d crUVDomain, IwBSPlane crPlane, IwExtent2d crPlaneUVDomain, bool[] bUseSurfaceEdges, double? pdOpt3DApproximationTol, double? pdOptAngleTolRadians, out bool rbNeedsMoreIntersections, IwTArray<IwCurve> pOpt3DCurves, IwTArray<IwCurve> pOptSurface1UVCurves, IwTArray<IwCurve> pOptSurface2UVCurves, IwTArray<IwTsectCurveType> pOptCurveTypes, IwTArray<double> pOptDeviations)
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

      if (_bGeneratorIsPlanar == false)
      {
        rbNeedsMoreIntersections = true;
        return;  // too complicated to handle this -- return to GlobalSurfaceIntersect
      }

      // The plane
      IwVector3d vPlaneNormal = crPlane.Position.ZAxis;
      IwVector3d vPlaneOrigin = crPlane.Position.Origin;

      // Surface of Revolution - this
      IwVector3d vAxisDirection = m_vPosition.ZAxis;

      double dParallelTol = 1.0e-6;

      // When the axis lies along the plane, a plane containing the axis cuts the surface in
      // rotated copies of the generator. These lie in the two half-planes whose directions are
      // ±(axis × plane normal).
      if (vAxisDirection.IsPerpendicularTo(vPlaneNormal, dParallelTol))
      {
        // axis of revolution is parallel to plane
        IwVector3d vOriginDiff = m_vPosition.Origin - vPlaneOrigin; // vector from plane origin to surface of rev origin
        double dDot = vOriginDiff.Dot(vPlaneNormal);          // if it is zero then surface and plane intersect or are coincident
        // With a unit normal, dDot is the origin's signed distance from the plane. The tolerance
        // scales with the plane origin, so a largest coordinate of 100 gives 1.01e-8.
        double dTol = 1.0e-10 * (1.0 + vPlaneOrigin.MaxDimension);
        if (Math.Abs(dDot) > dTol)
        { // axis of rev and plane DO NOT intersect
          rbNeedsMoreIntersections = true;
          return;
        }
        // create intersection so its a revolution about the point Q by angle a and only keep the portion between startangle and endangle
        double dStartAngle = StartAngleInDegrees * Math.PI / 180.0;
        double dEndAngle = EndAngleInDegrees * Math.PI / 180.0;
        IwVector3d vIntInt = vAxisDirection * vPlaneNormal;

        vAxisDirection.CCWAngleBetweenInRadians(m_vPosition.XAxis, vIntInt, out double dAngleToRotate);
        // Negative angles are moved into [0, 2pi): -pi/2 becomes 3pi/2, which is 270 degrees.
        if (dAngleToRotate < 0.0)
          dAngleToRotate = 2.0 * Math.PI + dAngleToRotate;
        // The angles here are in radians, and 1e-6 is used as a radian tolerance at both ends of
        // the range.
        if (dAngleToRotate > (dStartAngle - dParallelTol) && dAngleToRotate < (dEndAngle + dParallelTol))
        {
          _generatingCurve.Copy(out IwCurve pCopy0);
          IwAxis2Placement oRotAboutAxis = new IwAxis2Placement(false);
          // The copy is moved to the origin, rotated about the axis direction, and moved back;
          // this amounts to a rotation about the axis line itself. The radian angle is converted
          // back to degrees for RotateAboutAxisDegrees.
          oRotAboutAxis.Translate(-m_vPosition.Origin);
          oRotAboutAxis.RotateAboutAxisDegrees((180 * dAngleToRotate / Math.PI), m_vPosition.ZAxis);
          oRotAboutAxis.Translate(m_vPosition.Origin);
          pCopy0.Transform(oRotAboutAxis);

          if (pOpt3DCurves != null)
            pOpt3DCurves.Add(pCopy0);
        }

        // Second Curve
        vAxisDirection.CCWAngleBetweenInRadians(m_vPosition.XAxis, -vIntInt, out dAngleToRotate);
        if (dAngleToRotate < 0.0)
          dAngleToRotate = 2.0 * Math.PI + dAngleToRotate;
        if (dAngleToRotate > (dStartAngle - dParallelTol) && dAngleToRotate < (dEndAngle + dParallelTol))
        {
          _generatingCurve.Copy(out IwCurve pCopy1);
          IwAxis2Placement oRotAboutAxis2 = new IwAxis2Placement(false);
          oRotAboutAxis2.Translate(-m_vPosition.Origin);
          oRotAboutAxis2.RotateAboutAxisDegrees((180 * dAngleToRotate / Math.PI), m_vPosition.ZAxis);
          oRotAboutAxis2.Translate(m_vPosition.Origin);
          pCopy1.Transform(oRotAboutAxis2);

          if (pOpt3DCurves != null)
            pOpt3DCurves.Add(pCopy1);
        }
      }
      else
      if (vAxisDirection.IsParallelTo(vPlaneNormal, dParallelTol))
      {
        // When the plane is perpendicular to the axis, each point where it crosses the generator
        // sweeps a circle. That circle is the isoparametric curve at the crossing's generator
        // parameter, taken in whichever direction holds that parameter.
        IwSrfParamType eMode;
        if (m_bSwapUV == true)
          eMode = IwSrfParamType.UDirection;
        else
          eMode = IwSrfParamType.VDirection;

        IwSolutionArray aSols = IwSolutionArray.RecycleSolution();
        try
        {
          // The plane is written as n·p + d = 0 with d = -n·origin; the crossings are found with a
          // 1e-5 tolerance.
          double dConstant = -vPlaneOrigin.Dot(vPlaneNormal);
          IwExtent1d oNaturalInterval = _generatingCurve.NaturalInterval;
          _generatingCurve.GlobalPropertyAnalysis(oNaturalInterval, IwCurvePropertyType.PlaneIntersection, dConstant, vPlaneNormal, 1.0e-5, aSols);
          bool bClosedCurve = _generatingCurve.IsClosed(oNaturalInterval);
          for (int j = 0; j < aSols.Size; j++)
          {
            IwVector3d[] aDeriv = new IwVector3d[3];
            double dCurveParam;
            IwCurve pDiaCurve = null;
            IwSolution oSolution = aSols[j];
            dCurveParam = oSolution.m_vStart[0];
            _generatingCurve.Evaluate(dCurveParam, 2, true, aDeriv);
            // If the tangent at a crossing lies in the plane and the second derivative is under
            // 1e-6, the generator may run flat along the plane. The curves found so far are
            // discarded and the generic solver is requested.
            if (aDeriv[1].IsPerpendicularTo(vPlaneNormal, dParallelTol))
            {
              // second derivative is zero or its length too small
              if (aDeriv[2].Length() < 1.0e-6)
              {
                if (pOpt3DCurves != null)
                  pOpt3DCurves.ReSet(); // don't use the curves we found so far.
                rbNeedsMoreIntersections = true;
                return;
              }
            }
            // On a closed generator, a crossing at the interval maximum is the same point as the
            // one at the minimum, so it is skipped to avoid a duplicate circle.
            if (bClosedCurve == false || IwMath.AreSame(dCurveParam, oNaturalInterval.Max) == false)
            {
              CreateIsoParametricCurve(eMode, dCurveParam, 0.0, out pDiaCurve);
              if (pOpt3DCurves != null)
              if (pDiaCurve != null)
                pOpt3DCurves.Add(pDiaCurve);
            }
          }
        }
        finally
        {
          IwSolutionArray.RecycleSolution(aSols);
        }
      }
      else
      {
        // doesn't seem to intersect as expected
        rbNeedsMoreIntersections = true;
        return;
      }

      // Adds a null UV curve, a Crossing type and a deviation of 0 for each 3D curve. Nothing is
      // added when pOpt3DCurves is null.
      for (int i = 0; pOpt3DCurves != null && i < pOpt3DCurves.Size; i++)
      {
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

    /// <summary>
    /// Handles only two surfaces whose axes coincide and whose generators are both planar; in every
    /// other case the generic solver is requested. The angular ranges are first matched in this
    /// surface's frame, and the generators are then intersected at a sample angle in each common
    /// range. my_intersect_generators fills the curve types, and this method adds only the UV
    /// placeholders and the deviations.
    /// </summary>
    public virtual void IntersectWithSurfOfRevolution(IwExtent2d crUVDomain, IwSurfOfRevolution crSurfOfRevolution, IwExtent2d crPlaneUVDomain, bool[] bUseSurfaceEdges, double? pdOpt3DApproximationTol, double? pdOptAngleTolRadians, out bool rbNeedsMoreIntersections, IwTArray<IwCurve> pOpt3DCurves, IwTArray<IwCurve> pOptSurface1UVCurves, IwTArray<IwCurve> pOptSurface2UVCurves, IwTArray<IwTsectCurveType> pOptCurveTypes, IwTArray<double> pOptDeviations)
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

      if (_bGeneratorIsPlanar == false || crSurfOfRevolution._bGeneratorIsPlanar == false)
      {
        rbNeedsMoreIntersections = true;
        return;  // too complicated to handle this -- return to GlobalSurfaceIntersect
      }

      // A surface compared equal to itself is sent to the generic solver.
      if (this == crSurfOfRevolution)
      {
        rbNeedsMoreIntersections = true;
        return;
      }

      IwAxis2Placement oPlane = crSurfOfRevolution.Position;

      IwVector3d vOtherPoint = oPlane.Origin;
      IwVector3d vOtherDirection = oPlane.ZAxis;
      IwVector3d vOtherXAxis = oPlane.XAxis;

      double dParallelTol = 1.0e-6;
      IwAxis2Placement vPosition = this.Position;
      IwVector3d vZaxis = vPosition.ZAxis;
      IwVector3d vPointA = vPosition.Origin;
      IwVector3d vXAxis = vPosition.XAxis;

      if (vZaxis.IsParallelTo(vOtherDirection, dParallelTol) == false)
      {
        rbNeedsMoreIntersections = true;
        return; // don't try and handle this case -- the other two surface of revs are not parallel
      }

      double dTol;
      if (pdOpt3DApproximationTol.HasValue == true)
      {
        dTol = pdOpt3DApproximationTol.Value;
      }
      else
      {
        IwExtent3d oBox = new IwExtent3d();
        CalculateBoundingBox(crUVDomain, ref oBox);
        IwVector3d oDiag = oBox.DiagonalVector;
        // Without a caller tolerance, the tolerance comes from the bounding box of the domain: a
        // diagonal of 99 gives 1e-6 * 100 = 1e-4.
        dTol = 1.0e-6 * (1.0 + oDiag.Length());
      }

      // The distance from the other origin to this axis must be within one hundredth of the
      // tolerance. Parallel axes that are offset from each other go to the generic solver.
      IwGeometryUtilities.LinePointDistance(vPointA, vZaxis, vOtherPoint, out double dLineToLineDist); // the line point is on both axis'
      if (dLineToLineDist > dTol / 100.0)
      {
        rbNeedsMoreIntersections = true;
        return; // the axes have to be coincident, not just parallel
      }

      double[] aAngses = new double[2];
      double[] aOthAngses = new double[2];
      IwPeriodicExtent1d vFirstExt = new IwPeriodicExtent1d(0.0);
      IwPeriodicExtent1d vSecondExt = new IwPeriodicExtent1d(0.0);

      my_angular_domains_intersect(this, vOtherDirection, vOtherXAxis,
        crSurfOfRevolution.StartAngleInDegrees, crSurfOfRevolution.EndAngleInDegrees,
        out bool bIntersects, out IwPeriodicExtentIntersectionType eIntType, ref vFirstExt, ref vSecondExt,
        aAngses, aOthAngses);

      // Angular ranges that do not overlap mean the surfaces cannot meet. The method returns with
      // empty outputs and does not request the generic solver.
      if (bIntersects == false)
      {
        // no point in even calling intersect generators since there is no intersection
        rbNeedsMoreIntersections = false;
        return;
      }
      my_intersect_generators(this, crSurfOfRevolution, dTol, eIntType, vFirstExt, vSecondExt, aAngses, aOthAngses, pOpt3DCurves, pOptCurveTypes);

      for (int i = 0; pOpt3DCurves != null && i < pOpt3DCurves.Size; i++)
      {
        if (pOptSurface1UVCurves != null)
          pOptSurface1UVCurves.Add(null);
        if (pOptSurface2UVCurves != null)
          pOptSurface2UVCurves.Add(null);
        if (pOptDeviations != null)
          pOptDeviations.Add(0.0);
      }
    }

    /// <summary>
    /// A sphere is a surface of revolution with a circular generator; the coaxial case is solved
    /// through the generators, any other is left to the generic solver.
    /// </summary>
    public virtual void IntersectWithSphere(IwExtent2d crUVDomain, IwSphere crSphere, IwExtent2d crSphereUVDomain, bool[] bUseSurfaceEdges, double? pdOpt3DApproximationTol, double? pdOptAngleTolRadians, out bool rbNeedsMoreIntersections, IwTArray<IwCurve> pOpt3DCurves, IwTArray<IwCurve> pOptSurface1UVCurves, IwTArray<IwCurve> pOptSurface2UVCurves, IwTArray<IwTsectCurveType> pOptCurveTypes, IwTArray<double> pOptDeviations)
    {
      // The sphere is passed through as it is, so its own generator, placement and angular domain
      // are used.
      IntersectWithSurfOfRevolution(crUVDomain, crSphere, crSphereUVDomain, bUseSurfaceEdges, pdOpt3DApproximationTol, pdOptAngleTolRadians, out rbNeedsMoreIntersections, pOpt3DCurves, pOptSurface1UVCurves, pOptSurface2UVCurves, pOptCurveTypes, pOptDeviations);
    }

    /// <summary>
    /// The cone is handled as a surface of revolution of its straight generator at angle 0 about
    /// its own axis, over its own angular range; only the 3D curves depend on it.
    /// </summary>
    public virtual void IntersectWithCone(IwExtent2d crUVDomain, IwCone crCone, IwExtent2d crConeUVDomain, bool[] bUseSurfaceEdges, double? pdOpt3DApproximationTol, double? pdOptAngleTolRadians, out bool rbNeedsMoreIntersections, IwTArray<IwCurve> pOpt3DCurves, IwTArray<IwCurve> pOptSurface1UVCurves, IwTArray<IwCurve> pOptSurface2UVCurves, IwTArray<IwTsectCurveType> pOptCurveTypes, IwTArray<double> pOptDeviations)
    {
      crCone.CreateGeneratorFromAngle(0.0, out IwCurve pConeGenerator);
      IwAxis2Placement vConePosition = crCone.Position;
      // The temporary surface's constructor runs the planarity test on the cone's generator. If
      // that test fails, IntersectWithSurfOfRevolution requests the generic solver.
      IwSurfOfRevolution vConeRevolution = new IwSurfOfRevolution(pConeGenerator, vConePosition.Origin, vConePosition.XAxis, vConePosition.YAxis, crCone.PeriodicUVDomain, false);
      IntersectWithSurfOfRevolution(crUVDomain, vConeRevolution, crConeUVDomain, bUseSurfaceEdges, pdOpt3DApproximationTol, pdOptAngleTolRadians, out rbNeedsMoreIntersections, pOpt3DCurves, pOptSurface1UVCurves, pOptSurface2UVCurves, pOptCurveTypes, pOptDeviations);
    }

    /// <summary>
    /// u spans come from the angular range with the angle and chord-height steps of the largest
    /// distance of the generator from the axis; v spans from the turning of the generator's tangent
    /// with the angle step. Each count is at least 1.
    /// </summary>
    internal override void GetCacheDimensions(A.TessellationTolerances crTol, out int rnUSpans, out int rnVSpans)
    {
      // An angle tolerance of zero means no angular limit, marked by double.MaxValue, which yields
      // one span where it alone governs.
      double dAngleStep = crTol.AngleInRadians == 0 ? double.MaxValue : IwMath.RadiansToDegrees(crTol.AngleInRadians);
      IwExtent1d vGenInterval = _generatingCurve.NaturalInterval;
      const int nSamples = 16;
      double dMaxRadius = 0.0, dTurnDeg = 0.0;
      IwVector3d vPrevTangent = new IwVector3d();
      // Samples 17 evenly spaced generator points. It records the largest distance from the axis
      // and adds up the tangent turning between consecutive samples, skipping samples whose
      // tangent has zero length.
      for (int i = 0; i <= nSamples; i++)
      {
        IwVector3d[] aDeriv = new IwVector3d[2];
        _generatingCurve.Evaluate(vGenInterval.Evaluate((double)i / nSamples), 1, true, aDeriv);
        IwGeometryUtilities.LinePointDistance(m_vPosition.Origin, m_vPosition.ZAxis, aDeriv[0], out double dRadius);
        dMaxRadius = Math.Max(dMaxRadius, dRadius);
        if (i > 0 && aDeriv[1].Length() > 0.0 && vPrevTangent.Length() > 0.0)
          dTurnDeg += vPrevTangent.AngleBetweenInDegrees(aDeriv[1]);
        vPrevTangent = aDeriv[1];
      }
      double dChordStep = double.MaxValue;
      // This is the angle whose chord has a sagitta equal to ChordHeight on a circle of the
      // largest radius. For R = 10 and h = 0.1, 2 acos(0.99) is about 16.22 degrees, so 360
      // degrees needs 23 spans. Requiring h < R also excludes a zero radius.
      if (crTol.ChordHeight > 0.0 && crTol.ChordHeight < dMaxRadius)
        dChordStep = IwMath.RadiansToDegrees(2.0 * Math.Acos((dMaxRadius - crTol.ChordHeight) / dMaxRadius));
      double dUStep = Math.Min(dAngleStep, dChordStep);
      rnUSpans = dUStep == double.MaxValue ? 1 : Math.Max(1, (int)Math.Ceiling(NaturalUVDomain.DiagonalVector.x / dUStep));
      // Generator spans follow only the angle tolerance: a total turning of 90 degrees with a
      // 15-degree step gives 6 spans.
      rnVSpans = dAngleStep == double.MaxValue ? 1 : Math.Max(1, (int)Math.Ceiling(dTurnDeg / dAngleStep));
      if (crTol.MinimumSideLengthRatioUV != 0)
      {
        // Caps both counts; a ratio of 0.05 allows at most 20 spans in each direction.
        int nMaxSpans = (int)(1.0 / crTol.MinimumSideLengthRatioUV);
        rnUSpans = Math.Min(rnUSpans, nMaxSpans);
        rnVSpans = Math.Min(rnVSpans, nMaxSpans);
      }
    }

    /// <summary>
    /// Fills the boxes of each cache node from its four corners and its centre, as the torus does
    /// on its unoptimised path: the boxes hold the corners and the corners moved by the bulge of
    /// the centre; the polar box holds the corner normals.
    /// </summary>
    internal override void CreateCache(IwSurfaceCacheRef pCache, bool bDoNormalBox, bool bDoPseudoBox, bool bDoPolarBox)
    {
      int nUSpans = pCache.NumberUSpans;
      int nVSpans = pCache.NumberVSpans;
      double[,] aCorners = { { 0.0, 0.0 }, { 1.0, 0.0 }, { 0.0, 1.0 }, { 1.0, 1.0 } };
      // Nodes are addressed by index 0 to nUSpans * nVSpans - 1, and each node's data selects its
      // UV sub-domain in the cache.
      for (int nNode = 0; nNode < nUSpans * nVSpans; nNode++)
      {
        IwTreeNodeRef<int> vNode = pCache.Tree.GetTreeNode(nNode);
        IwExtent2d vAuxDomain = pCache.GetAuxUVDomain(vNode.m_pData);
        IwVector3d[] aPoints = new IwVector3d[4];
        for (int i = 0; i < 4; i++)
          EvaluatePoint(vAuxDomain.Evaluate(aCorners[i, 0], aCorners[i, 1]), out aPoints[i]);
        EvaluatePoint(vAuxDomain.Evaluate(0.5, 0.5), out IwVector3d vMid);
        // The bulge is the centre point minus the average of the four corners. If the corners
        // average (0,0,0) and the centre is at (0,0,0.2), each corner is also added 0.2 higher,
        // which stretches the box over the curved patch.
        IwVector3d vBulge = vMid - (aPoints[0] + aPoints[1] + aPoints[2] + aPoints[3]) / 4.0;
        if (bDoNormalBox)
        {
          IwExtent3d vBox = new IwExtent3d(aPoints[0]);
          foreach (IwVector3d vPoint in aPoints)
          {
            vBox.AddPoint3d(vPoint);
            vBox.AddPoint3d(vPoint + vBulge);
          }
          pCache.Tree.SetNodeBBox(nNode, vBox);
        }
        if (bDoPseudoBox)
        {
          IwPseudoBox vPseudoBox = new IwPseudoBox();
          // The edge from corner 0 to corner 1 sets the first direction. When that edge has
          // collapsed, for example at a pole, the edge from corner 3 to corner 2 is used instead.
          // The edge from corner 0 to corner 2 orients the rest of the basis.
          IwVector3d vDir = aPoints[0].DistanceBetweenSquared(aPoints[1]) < IwTolerance.IwDefaultTolerance * IwTolerance.IwDefaultTolerance
            ? aPoints[2] - aPoints[3] : aPoints[0] - aPoints[1];
          if (vDir.LengthSquared() > IwTolerance.IwDefaultTolerance)
          {
            vDir.MakeUnitOrthoVectors(aPoints[0] - aPoints[2], out IwVector3d vX, out IwVector3d vY, out IwVector3d vZ);
            vPseudoBox.SetBasis(vX, vY, vZ);
          }
          else
          {
            vPseudoBox.Init();
          }
          // The intervals are reset to empty so that only the points added below define the pseudo
          // box.
          IwExtent1d vEmpty = new IwExtent1d();
          vEmpty.Init();
          vPseudoBox.SetIntervals(vEmpty, vEmpty, vEmpty);
          foreach (IwVector3d vPoint in aPoints)
          {
            vPseudoBox.AddPoint3d(vPoint);
            vPseudoBox.AddPoint3d(vPoint + vBulge);
          }
          pCache.SetNodePseudoBox(nNode, vPseudoBox);
        }
        if (bDoPolarBox)
        {
          IwPolarBox vPolarBox = new IwPolarBox();
          for (int i = 0; i < 4; i++)
          {
            EvaluateNormal(vAuxDomain.Evaluate(aCorners[i, 0], aCorners[i, 1]), false, false, out IwVector3d vNormal);
            vPolarBox.AddVector3d(vNormal);
          }
          pCache.SetNodePolarBox(nNode, vPolarBox);
        }
      }
    }

    public override bool IsBounded()
    {
      return _generatingCurve.IsBounded;
    }

    /// <summary>
    /// Returns a new surface, leaving this one unchanged. Both the generator copy and the placement
    /// are rotated by the same angle about the axis, and the generator is converted to NURBS. The
    /// domain and swap flag are carried over.
    /// </summary>
    public void RotationAboutAxisZ(double dAngleDeg, out IwSurfOfRevolution rpNewSurf)
    {
      IwCurve pRotatedCurve = null;
      CreateGeneratorFromAngle(dAngleDeg, out pRotatedCurve);
      IwAxis2Placement oPlacement = new IwAxis2Placement(false);
      oPlacement.RotateAboutAxisAtPointDegrees(dAngleDeg, m_vPosition.Origin, m_vPosition.ZAxis);  // assumes that we are rotating about the z axis
      IwAxis2Placement vFinalPlace = new IwAxis2Placement(false);
      m_vPosition.TransformAxis2Placement(oPlacement, ref vFinalPlace);

      rpNewSurf = new IwSurfOfRevolution(pRotatedCurve.GetNURBS(true),
        vFinalPlace.Origin, vFinalPlace.XAxis, vFinalPlace.YAxis, m_vAnalUVDomain, m_bSwapUV);
    }

    /// <summary>
    /// After the base class swaps the parameters, this calls Transform with a newly built placement
    /// and no scale, which applies it to both the generator and m_vPosition.
    /// </summary>
    public override void SwapUV()
    {
      base.SwapUV();
      IwAxis2Placement oTransform = new IwAxis2Placement(false);
      Transform(oTransform, null);
    }

    /// <summary>
    /// Finds the analytic (angle, generator) parameters of a point on the surface and classifies
    /// where it lies. The angle comes from TransformPointToStartPlane, and the generator parameter
    /// comes from intersecting the generator with the projected point. It asserts when no angle or
    /// no generator solution is found.
    /// </summary>
    public override void STEPInversion(IwPeriodicUVDomain crAnalDomain, IwVector3d crPointOnSurf, double d3DTolerance, out IwVector2d rdAnalUVParameter, out IwLocationType reLocation)
    {
      rdAnalUVParameter = new IwVector2d(0.0, 0.0);
      reLocation = IwLocationType.Interior;

      int nAngleCount;
      double[] dAngles = new double[2];
      IwVector3d vXYPointOnSurface = new IwVector3d();

      TransformPointToStartPlane(crPointOnSurf, out vXYPointOnSurface, out nAngleCount, dAngles);
      if (nAngleCount == 0)
        IwAssert.Fails();

      IwGeometryUtilities.LinePointDistance(m_vPosition.Origin, m_vPosition.ZAxis, crPointOnSurf, out double dDistToAxis);

      rdAnalUVParameter.x = dAngles[0];
      // Of two candidate angles, the second is taken unless it is essentially 360; in that case
      // the first is kept.
      if (nAngleCount > 1 && dAngles[1] < 359.999999999999)
        rdAnalUVParameter.x = dAngles[1];

      // A point on the axis is classified Pole even when two angles were found; two angles alone
      // mean USeam.
      if (dDistToAxis < d3DTolerance)
        reLocation = IwLocationType.Pole;
      else
      if (nAngleCount == 2)
        reLocation = IwLocationType.USeam;

      IwExtent1d oGenInterval = _generatingCurve.NaturalInterval;
      IwSolutionArray oAnswer = IwSolutionArray.RecycleSolution();
      try
      {
        _generatingCurve.GlobalPointSolveSTEP(oGenInterval, IwSolverOperationType.Intersect, vXYPointOnSurface, d3DTolerance, null, null, IwSolutionRequestedType.All, oAnswer);
        if (oAnswer.Size == 0)
          IwAssert.Fails();
        // vXYPointOnSurface should be on generator
        IwSolution oGenSolution = oAnswer[0];
        rdAnalUVParameter.y = oGenSolution.m_vStart[0];
        // Several generator solutions on a closed generator, with the chosen one on the interval
        // boundary, mean the point is on the v seam. Interior becomes VSeam and USeam becomes
        // UVSeam; a Pole stays a Pole.
        if (oAnswer.Size > 1) // need to distribute them along the poles if intersection on whole generator...
        {
          if (_generatingCurve.IsClosed(oGenInterval, d3DTolerance))
          {
            if (oGenInterval.IsValueOnBoundary(rdAnalUVParameter.y))
            {
              if (reLocation == IwLocationType.Interior)
              {
                reLocation = IwLocationType.VSeam;
              }
              else
              if (reLocation == IwLocationType.USeam)
                reLocation = IwLocationType.UVSeam;
            }
          }
        }
      }
      finally
      {
        IwSolutionArray.RecycleSolution(oAnswer);
      }
    }

    /// <summary>
    /// Rotates a point about the axis into the angle-zero half-plane and returns up to two
    /// candidate angles in degrees. Two candidates come back when the point is within 10 degrees of
    /// both the start angle and the end angle of a range that nearly closes. Candidates are then
    /// checked against the angular range widened by 10 degrees and clamped to it. The returned
    /// point keeps its axial position and its radius.
    /// </summary>
    public virtual void TransformPointToStartPlane(IwVector3d crPointToTransform, out IwVector3d rTransformedPoint, out int rlNumAngles, double[] adAnglesDeg)
    {
      // a point on the axis is on both the start plane and the end plane
      IwVector3d vOrigin = m_vPosition.Origin;
      IwVector3d vAxisDirection = m_vPosition.ZAxis;
      IwGeometryUtilities.LinePointDistance(m_vPosition.Origin, vAxisDirection, crPointToTransform, out double dDist);
      double dTol = 1.0e-10 * (1.0 + crPointToTransform.MaxDimension);
      // A point on the axis belongs to every angle, so both the start and end angles are returned
      // and the point is left unchanged.
      if (dDist < dTol)
      {
        adAnglesDeg[0] = StartAngleInDegrees;
        adAnglesDeg[1] = EndAngleInDegrees;
        rTransformedPoint = crPointToTransform;
        rlNumAngles = 2;
        return;
      }
      IwVector3d vEvalPoint = crPointToTransform - vOrigin;
      IwVector3d vXAxis = m_vPosition.XAxis;


      if (InsideOutFlag == true)
        vAxisDirection = -vAxisDirection;

      vAxisDirection.CCWAngleBetweenInRadians(vXAxis, vEvalPoint, out double dAngle);
      IwExtent1d oExtent;
      if (dAngle < 0)
      {
        // A small negative angle lies just below angle zero. With start 0 and end 360, -3 degrees
        // gives start 0 (0 + 3 < 10) and end min(357, 360) = 357, which makes two candidates.
        if (dAngle > -10.0 * Math.PI / 180.0)
        {
          // is closed a tolerance - make sure its not a rounding error if its close to being closed
          double dAngleDeg = Math.Abs(dAngle * 180.0 / Math.PI);  // dAngle is represented by angles greater than 180 when this occurs...
          rlNumAngles = 0;
          if (this.StartAngleInDegrees + dAngleDeg < 10.0)
          {
            adAnglesDeg[rlNumAngles] = StartAngleInDegrees;
            ++rlNumAngles;
          }
          if (360.0 - dAngleDeg - this.EndAngleInDegrees < 10.0)
          {
            adAnglesDeg[rlNumAngles] = Math.Min(180.0 * (2.0 * Math.PI + dAngle) / Math.PI, EndAngleInDegrees);
            ++rlNumAngles;
          }
        }
        else
        {
          rlNumAngles = 1;
          // Other negative angles are wrapped around: -90 degrees becomes 270.
          adAnglesDeg[0] = 180.0 * (2.0 * Math.PI + dAngle) / Math.PI;
        }
      }
      else
      {
        // again need to check to see if we are close to zero - if we are on a start plane then we want to return both solutions
        double dAngleDeg = dAngle * 180.0 / Math.PI;
        if (Math.Abs(dAngleDeg) < 10.0)
        {
          rlNumAngles = 0;
          // A small positive angle is used as it is when it is past the start, and moves up to the
          // start when it is within 10 degrees below it. With start 0 and end 360, 5 degrees gives
          // 5 and also 360, because 360 > 275 and 360 - 360 + 5 < 10.
          if (StartAngleInDegrees < dAngleDeg)
          {
            rlNumAngles = 1;
            adAnglesDeg[0] = dAngleDeg;
          }
          else
          if (StartAngleInDegrees - dAngleDeg < 10.0)
          {
            rlNumAngles = 1;
            adAnglesDeg[0] = StartAngleInDegrees;
          }
          if (EndAngleInDegrees > (dAngleDeg + 270.0))
          {
            if ((360 - EndAngleInDegrees + dAngleDeg) < 10.0)
            {
              adAnglesDeg[rlNumAngles] = EndAngleInDegrees;
              ++rlNumAngles;
            }
          }
        }
        else
        {
          rlNumAngles = 1;
          adAnglesDeg[0] = dAngleDeg;
        }
      }
      oExtent = new IwExtent1d(StartAngleInDegrees, EndAngleInDegrees);
      IwExtent1d oExpandedExtent = oExtent;

      // expand the region in which we count as being valid to start plane but also check that we are near the end plane
      // by checking the other point if we have one.
      oExpandedExtent.ExpandAbsolute(10.0);
      // A second candidate outside the widened range is dropped; one inside is clamped to the true
      // range.
      if (rlNumAngles == 2)
      {
        if (oExpandedExtent.ContainsValue(adAnglesDeg[1]) == false)
          rlNumAngles = 1; // we are close to the start point but not close to the end plane
        else
            adAnglesDeg[1] = oExtent.ClampValue(adAnglesDeg[1]);
      }
      if (rlNumAngles > 0)
      {
        // A first candidate outside the widened range is replaced by the second one, or dropped
        // when there is no second; one inside is clamped.
        if (oExpandedExtent.ContainsValue(adAnglesDeg[0]) == false)
        {
          if (rlNumAngles == 2)
          {
            adAnglesDeg[0] = adAnglesDeg[1];
            rlNumAngles = 1;
          }
          else
            rlNumAngles = 0;
        }
        else
            adAnglesDeg[0] = oExtent.ClampValue(adAnglesDeg[0]);
      }

      double dPosOnAxis = vAxisDirection.Dot(vEvalPoint);
      IwVector3d vPosOnRadialPlane; // vector that spans the circle created when swept in Z
      // The part of the point perpendicular to the axis gives the radius. The point is then
      // rebuilt at that radius along XAxis and at the same height along the axis.
      IwGeometryUtilities.VectorProjectToPlane(vEvalPoint, vAxisDirection, out vPosOnRadialPlane); // project the point to the plane vAxisDirection
      double dRadius = vPosOnRadialPlane.Length();
      rTransformedPoint = vOrigin + vAxisDirection * dPosOnAxis + vXAxis * dRadius;
    }

    /// <summary>
    /// Only uniform scale is allowed: unequal components assert. The generator receives both the
    /// rigid move and the scale, while the placement is transformed by the rigid part alone.
    /// </summary>
    public override void Transform(IwAxis2Placement crRotateNMove, IwVector3d? cpOptScale = null)
    {
      if (cpOptScale.HasValue == true)
      {
        if (cpOptScale.Value.x != 1.0 || cpOptScale.Value.y != 1.0 || cpOptScale.Value.z != 1.0)
          if (!IwMath.AreSame(cpOptScale.Value.x, cpOptScale.Value.y) || !IwMath.AreSame(cpOptScale.Value.x, cpOptScale.Value.z))
            IwAssert.Fails();
      }

      _generatingCurve.Transform(crRotateNMove, cpOptScale);
      m_vPosition = m_vPosition.TransformAxis2Placement(crRotateNMove);
    }

    /// <summary>
    /// Asserts if the trim domain is not inside the natural domain, and does nothing if the two are
    /// equal. Otherwise it narrows the domain and trims the generator to the matching generator
    /// span, which is y normally and x when swapped.
    /// </summary>
    public override void TrimWithDomain(IwExtent2d rTrimDomain)
    {
      IwExtent2d oThisUVExtent = NaturalUVDomain;
      if (rTrimDomain.IsContainedBy(oThisUVExtent) == false)
        IwAssert.Fails();
      if (oThisUVExtent.IsContainedBy(rTrimDomain))
        return;
      IwVector2d vMinPt = rTrimDomain.Min;
      IwVector2d vMaxPt = rTrimDomain.Max;
      m_vAnalUVDomain.SetMinMax(vMinPt, vMaxPt);
      IwExtent1d oGeneratorInterval = new IwExtent1d(vMinPt.y, vMaxPt.y);
      if (m_bSwapUV)
        oGeneratorInterval = new IwExtent1d(vMinPt.x, vMaxPt.x);
      _generatingCurve.AdjustSTEPInterval(oGeneratorInterval);
    }

    /// <summary>
    /// Expresses the other surface's angular range in this surface's angular frame and intersects
    /// the two ranges. It returns up to two common extents and a sample angle at the middle of
    /// each, stated in both frames. When the ranges are disjoint it returns at once, and only the
    /// flag and the AreDisjoint type are set.
    /// </summary>
    public static void my_angular_domains_intersect(IwSurfOfRevolution pMyselfArg, IwVector3d sOZAxisArg, IwVector3d sOXAxisArg, double dOStartAngleArg, double dOEndAngleArg, out bool bAngularDomainsIntersectArg, out IwPeriodicExtentIntersectionType reIntersectionTypeArg, ref IwPeriodicExtent1d rCommonAngularExtentArg, ref IwPeriodicExtent1d rCommonAngularExtentArg2, double[] dAngleInMyRegionArg, double[] dAngleInORegionArg)
    {
      reIntersectionTypeArg = IwPeriodicExtentIntersectionType.AreDisjoint;
      IwAxis2Placement oMyPosition = pMyselfArg.Position;
      IwVector3d vMyXAxis = oMyPosition.XAxis;
      IwVector3d vMyZAxis = oMyPosition.ZAxis;
      IwPeriodicExtent1d oMyAngles = new IwPeriodicExtent1d(pMyselfArg.StartAngleInDegrees, pMyselfArg.EndAngleInDegrees, 360.0);
      IwPeriodicExtent1d oOtherAngles = new IwPeriodicExtent1d(dOStartAngleArg, dOEndAngleArg, 360.0);

      // when the axes point in opposite directions the other surface turns the other way
      bool bAxesOpposed = vMyZAxis.Dot(sOZAxisArg) < 0.0;
      // Inverting turns the other range so that it runs the same way around this surface's axis.
      if (bAxesOpposed)
        oOtherAngles.InvertInterval();

      // bring the other angles into the angular frame of this surface
      vMyZAxis.CCWAngleBetweenInRadians(vMyXAxis, sOXAxisArg, out double dShiftRadians);
      double dShiftDegrees = 180.0 * dShiftRadians / Math.PI;
      // The shift is the counterclockwise angle about this Z axis from this X axis to the other X
      // axis.
      oOtherAngles.ShiftBy(dShiftDegrees);

      bAngularDomainsIntersectArg = oMyAngles.AreDisjoint(oOtherAngles) == false;
      if (bAngularDomainsIntersectArg == false)
        return;

      rCommonAngularExtentArg = new IwPeriodicExtent1d(360.0);
      rCommonAngularExtentArg2 = new IwPeriodicExtent1d(360.0);
      oMyAngles.Intersect(oOtherAngles, ref rCommonAngularExtentArg, ref rCommonAngularExtentArg2, out reIntersectionTypeArg);

      dAngleInMyRegionArg[0] = rCommonAngularExtentArg.Evaluate(0.5);
      // The sample angle is mapped back by removing the shift, negating when the axes are opposed,
      // and wrapping negatives into [0, 360). A 90-degree shift and a common region of 100..140
      // give 120 here and 30 on the other surface, or 330 when the axes are opposed.
      double dOtherAngle = dAngleInMyRegionArg[0] - dShiftDegrees;
      if (bAxesOpposed)
        dOtherAngle = -dOtherAngle;
      if (dOtherAngle < 0.0)
        dOtherAngle += 360.0;
      dAngleInORegionArg[0] = dOtherAngle;

      if (reIntersectionTypeArg == IwPeriodicExtentIntersectionType.IntersectionAtTwoPoints ||
          reIntersectionTypeArg == IwPeriodicExtentIntersectionType.IntersectsOnTwoRegions ||
          reIntersectionTypeArg == IwPeriodicExtentIntersectionType.IntersectsOnOneRegionAndOnePoint)
      {
        dAngleInMyRegionArg[1] = rCommonAngularExtentArg2.Evaluate(0.5);
        double dOtherAngle2 = dAngleInMyRegionArg[1] - dShiftDegrees;
        if (bAxesOpposed)
          dOtherAngle2 = -dOtherAngle2;
        if (dOtherAngle2 < 0.0)
          dOtherAngle2 += 360.0;
        dAngleInORegionArg[1] = dOtherAngle2;
      }
    }

    /// <summary>
    /// For each common angular region, both generators are rotated to the region's sample angle and
    /// intersected. A crossing point sweeps a circle, trimmed to the region, or gives a point when
    /// the region is a single angle. An overlap gives boundary generators at the region's ends and
    /// circles at the overlap's ends. Curve types are added alongside each curve.
    /// </summary>
    public static void my_intersect_generators(IwSurfOfRevolution pThis, IwSurfOfRevolution pOSurfOfRevolution, double dSSITolerance, IwPeriodicExtentIntersectionType eIntersectionType, IwPeriodicExtent1d sCommonAngularDomainOnThis, IwPeriodicExtent1d sCommonAngularDomainOnThis2, double[] dAngleInThisRegion, double[] dAngleInORegion, IwTArray<IwCurve> pOpt3DCurves, IwTArray<IwTsectCurveType> pOptCurveTypes)
    {
      if (eIntersectionType == IwPeriodicExtentIntersectionType.NoIntersection)
        IwAssert.Fails();

      // Two regions are handled when the angular intersection has two parts: two points, two
      // regions, or a region and a point.
      int nNumRegions = 1;
      if (eIntersectionType == IwPeriodicExtentIntersectionType.IntersectsOnTwoRegions ||
          eIntersectionType == IwPeriodicExtentIntersectionType.IntersectionAtTwoPoints ||
          eIntersectionType == IwPeriodicExtentIntersectionType.IntersectsOnOneRegionAndOnePoint)
        nNumRegions = 2;

      IwSolutionArray aGeneratorSolutions = IwSolutionArray.RecycleSolution();
      IwSolutionArray aPointSolutions = IwSolutionArray.RecycleSolution();
      try
      {
        for (int iRegion = 0; iRegion < nNumRegions; iRegion++)
        {
          IwPeriodicExtent1d oRegion = iRegion == 0 ? sCommonAngularDomainOnThis : sCommonAngularDomainOnThis2;

          IwCurve pThisGenerator;
          pThis.CreateGeneratorFromAngle(dAngleInThisRegion[iRegion], out pThisGenerator);
          IwAssert.NotNull(pThisGenerator);
          IwCurve pOtherGenerator;
          pOSurfOfRevolution.CreateGeneratorFromAngle(dAngleInORegion[iRegion], out pOtherGenerator);
          IwAssert.NotNull(pOtherGenerator);

          // directions from the axis to the start and end of the common region
          IwAxis2Placement oPlace = new IwAxis2Placement(pThis.Position);
          IwVector3d vAxis = new IwVector3d(oPlace.ZAxis);
          // vStartDir is this surface's X axis turned to the region's start angle. vEndDir is
          // turned further by the region's length, and is computed only for regions with a length
          // rather than single points.
          oPlace.RotateAboutAxisDegrees(oRegion.Min, vAxis);
          IwVector3d vStartDir = new IwVector3d(oPlace.XAxis);
          double dRegionLength = -1.0;
          IwVector3d vEndDir = new IwVector3d();

          bool bIsRegion = false;
          if (iRegion == 0 && eIntersectionType == IwPeriodicExtentIntersectionType.SingleRegionIntersection)
            bIsRegion = true;
          if (eIntersectionType == IwPeriodicExtentIntersectionType.IntersectsOnTwoRegions)
            bIsRegion = true;
          if (iRegion == 0 && eIntersectionType == IwPeriodicExtentIntersectionType.IntersectsOnOneRegionAndOnePoint)
            bIsRegion = true;
          if (bIsRegion)
          {
            dRegionLength = oRegion.GetLength();
            oPlace.RotateAboutAxisDegrees(dRegionLength, vAxis);
            vEndDir = oPlace.XAxis;
          }

          pThisGenerator.GlobalCurveIntersect(pThisGenerator.NaturalInterval, pOtherGenerator, pOtherGenerator.NaturalInterval, dSSITolerance, aGeneratorSolutions);
          for (int iSol = 0; iSol < aGeneratorSolutions.Size; iSol++)
          {
            IwSolution oGenSolution = aGeneratorSolutions[iSol];
            if (oGenSolution.m_eSolutionType == IwSolutionType.SingleValue)
            {
              // the generators cross at a point - it sweeps a circle (or a point when the region is a point)
              IwBSplineCurve pDirectrix;
              double dRadius;
              IwVector3d vCenter = new IwVector3d();
              pThis.CreateDirectrixAtGeneratorParam(oGenSolution.m_vStart[0], out pDirectrix, out dRadius, out vCenter);
              IwVector3d vStartPoint = new IwVector3d(vCenter + dRadius * vStartDir);
              if (bIsRegion == false)
              {
                IwBSplineCurve pPointCurve;
                IwBSplineCurve.CreateDegenerateCurve(3, vStartPoint, out pPointCurve);
                IwAssert.NotNull(pPointCurve);
                if (pOpt3DCurves != null)
                  pOpt3DCurves.Add(pPointCurve);
                if (pOptCurveTypes != null)
                  pOptCurveTypes.Add(IwTsectCurveType.Crossing);
              }
              else
              {
                // A circle that covers the whole period is kept whole. Otherwise it is trimmed
                // between the parameters nearest the start and end points. When the start
                // parameter exceeds the end parameter on a periodic circle, the trim runs from the
                // start to the interval maximum; a non-periodic circle in that case is kept
                // untrimmed.
                if (oRegion.ContainsFullPeriod() == false)
                {
                  IwVector3d vEndPoint = new IwVector3d(vCenter + dRadius * vEndDir);
                  pDirectrix.GlobalPointSolve(pDirectrix.NaturalInterval, IwSolverOperationType.Minimize, vStartPoint, 1.0e-6, null, null, IwSolutionRequestedType.Single, aPointSolutions);
                  if (aPointSolutions.Size != 1)
                    IwAssert.Fails();
                  double dStartParam = aPointSolutions[0].m_vStart[0];
                  pDirectrix.GlobalPointSolve(pDirectrix.NaturalInterval, IwSolverOperationType.Minimize, vEndPoint, 1.0e-6, null, null, IwSolutionRequestedType.Single, aPointSolutions);
                  if (aPointSolutions.Size != 1)
                    IwAssert.Fails();
                  double dEndParam = aPointSolutions[0].m_vStart[0];
                  if (dStartParam < dEndParam)
                  {
                    IwExtent1d oTrimInterval = new IwExtent1d(dStartParam, dEndParam);
                    pDirectrix.Trim(ref oTrimInterval);
                  }
                  else
                  if (pDirectrix.IsPeriodic(pDirectrix.NaturalInterval))
                  {
                    dEndParam = pDirectrix.NaturalInterval.Max;
                    IwExtent1d oTrimInterval = new IwExtent1d(dStartParam, dEndParam);
                    pDirectrix.Trim(ref oTrimInterval);
                  }
                }
                IwAssert.NotNull(pDirectrix);
                if (pOpt3DCurves != null)
                  pOpt3DCurves.Add(pDirectrix);
                if (pOptCurveTypes != null)
                  pOptCurveTypes.Add(IwTsectCurveType.Crossing);
              }
            }
            else
            {
              // the generators overlap - the overlap is a boundary of the common region
              double dOverlapStart = oGenSolution.m_vStart[0];
              double dOverlapEnd = oGenSolution.m_vEnd[0];
              IwExtent1d oOverlap = new IwExtent1d(dOverlapStart, dOverlapEnd);

              IwCurve pBoundaryGenerator;
              pThis.CreateGeneratorFromAngle(oRegion.Min, out pBoundaryGenerator);
              IwAssert.NotNull(pBoundaryGenerator);
              pBoundaryGenerator.Trim(ref oOverlap);
              if (pOpt3DCurves != null)
                pOpt3DCurves.Add(pBoundaryGenerator);

              // The overlap is marked RegionBoundary when the angular domains meet in a single
              // region, and Coincident in every other case.
              IwTsectCurveType eCurveType = IwTsectCurveType.RegionBoundary;
              if (eIntersectionType != IwPeriodicExtentIntersectionType.SingleRegionIntersection)
                eCurveType = IwTsectCurveType.Coincident;
              if (pOptCurveTypes != null)
                pOptCurveTypes.Add(eCurveType);

              if (bIsRegion)
              {
                pThis.CreateGeneratorFromAngle(oRegion.Max, out pBoundaryGenerator);
                IwAssert.NotNull(pBoundaryGenerator);
                pBoundaryGenerator.Trim(ref oOverlap);
                if (pOpt3DCurves != null)
                  pOpt3DCurves.Add(pBoundaryGenerator);
                if (pOptCurveTypes != null)
                  pOptCurveTypes.Add(eCurveType);
              }

              if (bIsRegion)
              {
                // circular boundaries at both ends of the overlap
                IwBSplineCurve pStartDirectrix;
                double dStartRadius;
                IwVector3d vStartCenter = new IwVector3d();
                pThis.CreateDirectrixAtGeneratorParam(dOverlapStart, out pStartDirectrix, out dStartRadius, out vStartCenter);
                IwAssert.NotNull(pStartDirectrix);
                if (oRegion.ContainsFullPeriod() == false)
                {
                  IwVector3d vFromPoint = new IwVector3d(vStartCenter + dStartRadius * vStartDir);
                  IwVector3d vToPoint = new IwVector3d(vStartCenter + dStartRadius * vEndDir);
                  IwSolutionArray aDirectrixSolutions = IwSolutionArray.RecycleSolution();
                  try
                  {
                    pStartDirectrix.GlobalPointSolve(pStartDirectrix.NaturalInterval, IwSolverOperationType.Minimize, vFromPoint, 1.0e-6, null, null, IwSolutionRequestedType.Single, aDirectrixSolutions);
                    double dFromParam = aDirectrixSolutions[0].m_vStart[0];
                    pStartDirectrix.GlobalPointSolve(pStartDirectrix.NaturalInterval, IwSolverOperationType.Minimize, vToPoint, 1.0e-6, null, null, IwSolutionRequestedType.Single, aDirectrixSolutions);
                    double dToParam = aDirectrixSolutions[0].m_vStart[0];
                    if (dFromParam < dToParam)
                    {
                      IwExtent1d oTrimInterval = new IwExtent1d(dFromParam, dToParam);
                      pStartDirectrix.Trim(ref oTrimInterval);
                    }
                    else
                    if (pStartDirectrix.IsPeriodic(pStartDirectrix.NaturalInterval))
                    {
                      dToParam = pStartDirectrix.NaturalInterval.Max;
                      IwExtent1d oTrimInterval = new IwExtent1d(dFromParam, dToParam);
                      pStartDirectrix.Trim(ref oTrimInterval);
                    }
                  }
                  finally
                  {
                    IwSolutionArray.RecycleSolution(aDirectrixSolutions);
                  }
                }
                if (pOpt3DCurves != null)
                  pOpt3DCurves.Add(pStartDirectrix);
                if (pOptCurveTypes != null)
                  pOptCurveTypes.Add(IwTsectCurveType.RegionBoundary);

                IwBSplineCurve pEndDirectrix;
                double dEndRadius;
                IwVector3d vEndCenter = new IwVector3d();
                try
                {
                  pThis.CreateDirectrixAtGeneratorParam(dOverlapEnd, out pEndDirectrix, out dEndRadius, out vEndCenter);
                }
                catch
                {
                  // If building the end circle throws, the rest of this solution is skipped. The
                  // curves already added for it remain in the outputs.
                  continue;
                }
                IwAssert.NotNull(pEndDirectrix);
                if (oRegion.ContainsFullPeriod() == false)
                {
                  IwVector3d vFromPoint = new IwVector3d(vEndCenter + dEndRadius * vStartDir);
                  IwVector3d vToPoint = new IwVector3d(vEndCenter + dEndRadius * vEndDir);
                  pEndDirectrix.GlobalPointSolve(pEndDirectrix.NaturalInterval, IwSolverOperationType.Minimize, vFromPoint, 1.0e-6, null, null, IwSolutionRequestedType.Single, aPointSolutions);
                  double dFromParam = aPointSolutions[0].m_vStart[0];
                  pEndDirectrix.GlobalPointSolve(pEndDirectrix.NaturalInterval, IwSolverOperationType.Minimize, vToPoint, 1.0e-6, null, null, IwSolutionRequestedType.Single, aPointSolutions);
                  double dToParam = aPointSolutions[0].m_vStart[0];
                  if (dFromParam < dToParam)
                  {
                    IwExtent1d oTrimInterval = new IwExtent1d(dFromParam, dToParam);
                    pEndDirectrix.Trim(ref oTrimInterval);
                  }
                  else
                  if (pEndDirectrix.IsPeriodic(pEndDirectrix.NaturalInterval))
                  {
                    dToParam = pEndDirectrix.NaturalInterval.Max;
                    IwExtent1d oTrimInterval = new IwExtent1d(dFromParam, dToParam);
                    pEndDirectrix.Trim(ref oTrimInterval);
                  }
                }
                if (pOpt3DCurves != null)
                  pOpt3DCurves.Add(pEndDirectrix);
                if (pOptCurveTypes != null)
                  pOptCurveTypes.Add(IwTsectCurveType.RegionBoundary);
              }
            }
          }
        }
      }
      finally
      {
        IwSolutionArray.RecycleSolution(aGeneratorSolutions);
        IwSolutionArray.RecycleSolution(aPointSolutions);
      }
    }
  }
}

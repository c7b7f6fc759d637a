namespace Teltazo.SolidsSharp.Surface
{
  /// <summary>
  /// Class that defines an analytic surface.
  /// </summary>
  /// <remarks>
  /// 	<para>
  /// 	Analytic surfaces are surfaces whose geometry can be expressed in closed form and that
  /// 	can be specified with a given uv domain and position. Examples of analytic surfaces
  /// 	include planes, the IwCylinder class (an extrusion) and the IwTorus class (a surface
  /// 	of revolution). The following table shows how analytic surfaces differ from NURBS and
  /// 	SSI surfaces:
  /// 	</para>
  /// 	<para>
  /// 	<para>
  /// 	<table width="80%" border="1">
  /// 	<tr bgcolor="#999999">
  /// 	<th width="20%">Feature</th>
  /// 	<th width="20%">NURBS</th>
  /// 	<th width="20%">Analytic</th>
  /// 	<th width="20%">SSI</th>
  /// 	</tr>
  /// 	<tr>
  /// 	<td width="20%">Geometric Representation</td>
  /// 	<td width="20%">Control Polygon</td>
  /// 	<td width="20%">Closed Form</td>
  /// 	<td width="20%">Control Polygon</td>
  /// 	</tr>
  /// 	<tr>
  /// 	<td width="20%">UV Domain</td>
  /// 	<td width="20%">Fixed</td>
  /// 	<td width="20%">Variable</td>
  /// 	<td width="20%">Variable</td>
  /// 	</tr>
  /// 	<tr>
  /// 	<td width="20%">Position</td>
  /// 	<td width="20%">Independent</td>
  /// 	<td width="20%">Independent</td>
  /// 	<td width="20%">Intimate</td>
  /// 	</tr>
  /// 	</table>
  /// 	</para>
  /// 	</para>
  /// </remarks>
  public abstract class IwAnalyticSurface : IwSurface
  {
    // Can't use an Extent for the parameters because the parameter range must always be a point.
    protected Core.IwPeriodicUVDomain m_vAnalUVDomain;
    /// <summary>
    /// Created eagerly so the default constructor still leaves a usable placement.
    /// </summary>
    protected Core.IwAxis2Placement m_vPosition = new Core.IwAxis2Placement(false);
    // If true, analytic surface will be used. If false, analytic surface will be converted to ssi
    public bool m_bOptimize = true;
    /// <summary>
    /// If true, U and V are reversed.
    /// </summary>
    protected bool m_bSwapUV;
    /// <summary>
    /// If true, a "fast cache creation code path" will be used. N.B. The surface cannot have origin offsets,
    /// and the parameters must vary by one unit to call this.
    /// </summary>
    public bool m_bUseBezierCacheCreation;

    /// <summary>
    /// High-fidelity tesselation cache creation for analytic surfaces, typically basis curves and offset intersections.
    /// This is off by default because it really creates extremely high-resolution meshes that are generally not needed.
    /// Instead, just use m_bOptimize=False which approximates the analytic surface with an SSI surface, which is convenient
    /// and efficient for facetting and rendering.
    /// When set to True, this option only works if m_bOptimize is set to False, otherwise the facetting will be
    /// done on approximate surface not the analytic surface. The performance impact of this is greater when facetting
    /// with interactive display tolerance; for high resolution tolerances, it doesn't matter much. The choice is between
    /// creating a cache that "looks good", or one that is really smooth. Currently, this is used when database
    /// actuators are created, and when "ifacet" command is "high".
    /// </summary>
    public bool m_bHighTesselCache;

    /// <summary>
    /// Constructor for analytic surfaces.
    /// </summary>
    /// <param name="crOrigin">
    /// Origin of analytic surface.
    /// </param>
    /// <param name="crXAxis">
    /// XAxis of analytic surface.
    /// </param>
    /// <param name="crYAxis">
    /// YAxis of analytic surface.
    /// </param>
    /// <param name="crAnalUVDomain">
    /// UV Domain of analytic surface.
    /// </param>
    /// <param name="bSwapUV">
    /// Flag controlling the parameter swap of U and V on the surface.
    /// This is primarily to make it easy to change the parameter direction of Revolved
    /// Surfaces.
    /// </param>
    public IwAnalyticSurface(Core.IwVector3d crOrigin, Core.IwVector3d crXAxis, Core.IwVector3d crYAxis,
        Core.IwPeriodicUVDomain crAnalUVDomain, bool bSwapUV)
    {
      // The domain may have Min above Max in a periodic direction; NaturalUVDomain unwraps that.
      m_vAnalUVDomain = crAnalUVDomain;
      m_bSwapUV = bSwapUV;
      m_vPosition.SetCanonical(crOrigin, crXAxis, crYAxis);
    }
    /// <summary>
    /// Default constructor for analytic surfaces.
    /// </summary>
    public IwAnalyticSurface()
    {
    }
    /// <summary>
    /// Copy constructor for IwAnalyticSurface objects.
    /// </summary>
    /// <param name="other">
    /// IwAnalyticSurface object to copy from.
    /// </param>
    /// <remarks>
    /// 	<para>
    /// 	Each concrete analytic surface class should have a copy-from-self constructor.
    /// 	This constructor is used to call the copy constructor for its base class.
    /// 	</para>
    /// </remarks>
    public IwAnalyticSurface(IwAnalyticSurface other)
      : base(other)
    {
      m_vAnalUVDomain = other.m_vAnalUVDomain;
      m_vPosition = other.m_vPosition;
      m_bSwapUV = other.m_bSwapUV;
    }

    /// @copydoc SwapUVFlag
    public bool SwapUVFlag
    {
      get { return m_bSwapUV; }
    }
    /// @copydoc IwSurface.Position
    /// <remarks>
    /// The origin, and the XYAxes define the Canonical space of the analytic surface.
    /// </remarks>
    public override Core.IwAxis2Placement Position
    {
      get { return m_vPosition; }
    }

    /// @copydoc IwSurface.NaturalDomain
    public override Core.IwExtent2d NaturalUVDomain
    {
      get
      {
        Core.IwVector2d crMin = m_vAnalUVDomain.Min;
        Core.IwVector2d crMax = m_vAnalUVDomain.Max;

        // A wrapped periodic range is unwrapped by one period, e.g. u from 5 to 1 with period 2π
        // becomes about -1.28 to 1.
        if (crMin.x > crMax.x)
        {
          if (m_vAnalUVDomain.IsPeriodicU)
            crMin.x -= m_vAnalUVDomain.UPeriod;
        }
        if (crMin.y > crMax.y)
        {
          if (m_vAnalUVDomain.IsPeriodicV)
            crMin.y -= m_vAnalUVDomain.VPeriod;
        }
        // A non-periodic direction with Min above Max is returned unchanged, as an inverted
        // extent.
        return new Core.IwExtent2d(crMin, crMax);
    }
    }

    /// @copydoc IwSurface.PeriodicDomain
    public override Core.IwPeriodicUVDomain PeriodicUVDomain
    {
      get { return m_vAnalUVDomain; }
    }
    /// @copydoc IwSurface.Transform()
    public override void Transform(Core.IwAxis2Placement crRotateNMove, Core.IwVector3d? cpOptScale)
    {
      // Only the origin is scaled; the axes stay unit directions, so shape scaling must come from
      // each derived surface's own size data.
      if (cpOptScale != null && (cpOptScale.Value.x != 1.0 || cpOptScale.Value.y != 1.0 || cpOptScale.Value.z != 1.0))
      {
        // Non-uniform scaling only asserts and still proceeds, scaling the origin per axis.
        if (!(Core.IwMath.AreSame(cpOptScale.Value.x, cpOptScale.Value.y) &&
            Core.IwMath.AreSame(cpOptScale.Value.x, cpOptScale.Value.z)))
          Core.IwAssert.Fails(); // Only uniform scaling allowed

        Core.IwVector3d vOrigin = m_vPosition.Origin;
        vOrigin.x *= cpOptScale.Value.x;
        vOrigin.y *= cpOptScale.Value.y;
        vOrigin.z *= cpOptScale.Value.z;

        m_vPosition.SetCanonical(vOrigin, m_vPosition.XAxis, m_vPosition.YAxis);
      }
      // Scaling runs before the rigid move, so the origin is scaled about the world origin and
      // then carried by the placement.
      m_vPosition = m_vPosition.TransformAxis2Placement(crRotateNMove);
    }
    /// @copydoc IwSurface.GetKnots()
    public override void GetKnots(IwSrfParamType eSurfParam, Core.IwTArray<double> rKnots,
        Core.IwTArray<int> pKnotMultiplicities)
    {
      // Both lists are cleared first, so callers may reuse arrays; multiplicities are optional.
      rKnots.ReSet();
      if (pKnotMultiplicities != null)
      {
        pKnotMultiplicities.ReSet();
      }
      // Any value other than UParam is treated as V.
      if (eSurfParam == IwSrfParamType.UParam)
      {
        // An analytic surface has one span per direction: just the raw domain ends, each with
        // multiplicity one.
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
        rKnots.Add(m_vAnalUVDomain.Min.y);
        rKnots.Add(m_vAnalUVDomain.Max.y);
        if (pKnotMultiplicities != null)
        {
          pKnotMultiplicities.Add(1);
          pKnotMultiplicities.Add(1);
        }
      }
    }

    /// <summary>
    /// Evaluates the points and partial derivatives through approximation.
    /// </summary>
    /// <param name="crUV">
    /// Representative surface parameter.
    /// </param>
    /// <param name="lHighestUDeriv">
    /// Highest U derivative.
    /// </param>
    /// <param name="lHighestVDeriv">
    /// Highest V derivative.
    /// </param>
    /// <param name="bOnlyUpperHalf">
    /// Is Upper Half Only.
    /// </param>
    /// <param name="aDerivatives">
    /// Derivatives.
    /// </param>
    /// <remarks>
    /// This is next best thing to type(u,v) = 1 if the vanilla Evaluate() method is not defined.
    /// </remarks>
    public Core.IwStatus EvaluateThroughApproximation(Core.IwVector2d crUV, long lHighestUDeriv, long lHighestVDeriv,
        bool bOnlyUpperHalf, Core.IwVector3d[,] aDerivatives)
    {
      // Steps start at 1e-6 times 1e3, i.e. 1e-3 of (1 + domain size), and grow by 4 when points
      // are too close.
      const double dScale = 1.0E3;
      const double dRelativeSpacing = 1.0E-6;
      const double dScaleGrowth = 4.0;

      Core.IwExtent2d vBox = STEPUVDomain;
      Core.IwVector2d vDiagonal = vBox.DiagonalVector;
      Core.IwVector3d[] aPoints = new Core.IwVector3d[6];
      Core.IwVector2d[] aParams = new Core.IwVector2d[6];
      double dDu, dDv;
      Core.IwVector2d vDeltas;
      vDeltas = (vBox.Max - vBox.Min);
      double dScaleU = dScale;
      double dScaleV = dScale;
      // lMaxDeriv of 2 means only first derivatives were asked, so the second-difference points 4
      // and 5 are skipped.
      long lMaxDeriv = System.Math.Max(lHighestUDeriv, lHighestVDeriv) + 1;
      long lNPts = 6;
      if (lMaxDeriv == 2)
        lNPts = 4;
      bool bOK;
      do
      {
        dDu = (1.0 + vDeltas.x) * dRelativeSpacing * dScaleU;
        dDv = (1.0 + vDeltas.y) * dRelativeSpacing * dScaleV;
        // Steps flip backward near the upper domain edge so every sample, out to two steps, stays
        // inside the box.
        if (crUV.x + 2.0 * dDu > vBox.Max.x)
          dDu = -dDu;
        if (crUV.y + 2.0 * dDv > vBox.Max.y)
          dDv = -dDv;
        aParams[0] = crUV;
        aParams[1].x = crUV.x + dDu;
        aParams[1].y = crUV.y;
        aParams[2].x = crUV.x;
        aParams[2].y = crUV.y + dDv;
        aParams[3].x = crUV.x + dDu;
        aParams[3].y = crUV.y + dDv;
        aParams[4].x = crUV.x + 2.0 * dDu;
        aParams[4].y = crUV.y;
        aParams[5].x = crUV.x;
        aParams[5].y = crUV.y + 2.0 * dDv;
        for (int i = 0; i < lNPts; i++)
        {
          EvaluatePoint(aParams[i], out aPoints[i]);
        }
        // Tolerance uses the fixed dScale, not the grown one, so it stays constant while the steps
        // grow.
        double dTol = ((1.0 + aPoints[0].MaxDimension) * dRelativeSpacing * dScale);
        double dDist01 = aPoints[0].DistanceBetween(aPoints[1]);
        double dDist02 = aPoints[0].DistanceBetween(aPoints[2]);

        bOK = true;
        if (dDist01 < dTol)
        {
          dScaleU *= dScaleGrowth;
          // Growth stops retrying once the scale reaches 1e5; e.g. 1e3 grows to 4e3, 1.6e4, 6.4e4,
          // then 2.56e5 ends the loop.
          if (dScaleU < 1.0E+5)
          {
            bOK = false;
          }
        }
        if (dDist02 < dTol)
        {
          dScaleV *= dScaleGrowth;
          if (dScaleV < 1.0E+5)
          {
            bOK = false;
          }
        }
      } while (!bOK);

      // lMaxDeriv is not read after this point.
      if (lMaxDeriv == 2 && !bOnlyUpperHalf)
        lMaxDeriv++;

      aDerivatives[0, 0] = aPoints[0];
      if (lHighestUDeriv > 0)
      {
        // One-sided forward differences; a negative step still gives the right sign because it
        // divides by the signed step.
        aDerivatives[1, 0] = (aPoints[1] - aPoints[0]) / dDu;
      }
      if (lHighestVDeriv > 0)
      {
        aDerivatives[0, 1] = (aPoints[2] - aPoints[0]) / dDv;
      }
      if ((lHighestUDeriv > 1 && lHighestVDeriv > 1) || (lHighestUDeriv == 1 && lHighestVDeriv == 1 && !bOnlyUpperHalf))
      {
        // Mixed term from the four corner samples; it needs lNPts of at least 4, which both sample
        // counts satisfy.
        aDerivatives[1, 1] = (aPoints[3] - aPoints[2] - (aPoints[1] - aPoints[0])) / (dDu * dDv);
      }
      if (lHighestUDeriv > 1)
      {
        // Second difference over samples 0, 1 and 4, all spaced by the same signed step.
        aDerivatives[2, 0] = (aPoints[4] - 2.0 * aPoints[1] + aPoints[0]) / (dDu * dDu);
      }
      if (lHighestVDeriv > 1)
      {
        aDerivatives[0, 2] = (aPoints[5] - 2.0 * aPoints[2] + aPoints[0]) / (dDv * dDv);
      }
      if (lHighestUDeriv > 1 && lHighestVDeriv > 1 && !bOnlyUpperHalf)
      {
        // The full lower-half set with both second orders is not produced here and only asserts.
        Core.IwAssert.Fails();
      }
      return Core.IwStatus.Success;
    }
    #region Methods to be implemented by derived classes
    /// @copydoc AdjustSTEPUVDomain
    abstract public void AdjustSTEPUVDomain(Core.IwPeriodicUVDomain crNewSTEPUVDomain);
    /// @copydoc CreateGeneratorFromAngle(double dAngleDeg, out IwCurve rpGeneratorCurve)
    abstract public void CreateGeneratorFromAngle(double dAngleDegArg, out Teltazo.SolidsSharp.Curve.IwCurve rpGeneratorCurveArg);

    internal abstract void GetCacheDimensions(A.TessellationTolerances cacheData, out int uCount, out int vCount);
    internal abstract void CreateCache(IwSurfaceCacheRef cacheRef, bool bOptimize, bool bUseBezierCacheCreation, bool bHighTesselCache);

    abstract public bool InsideOutFlag { get; }
    abstract public void STEPInversion(Core.IwPeriodicUVDomain crAnalUVDomain, Core.IwVector3d crPointOnSurf, double d3DTolerance, out Core.IwVector2d rdAnalUVParameter, out IwLocationType reLocation);

    #endregion
  }
}

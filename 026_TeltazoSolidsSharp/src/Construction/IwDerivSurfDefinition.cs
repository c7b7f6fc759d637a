/*
 * Builds tangent and curvature ("derivative") surfaces along curves, from user settings held in
 * public fields. Morph records in m_vMorphs are turned into three interpolated curves by
 * UpdateMorphCurves, and EvaluateMorphs reads them back at a sample fraction to get tangent
 * length, two rotation angles, radius of curvature and acceleration. Each builder samples a base
 * curve or a surface edge and computes a cross tangent plus optional second and third cross
 * derivatives. It turns each sample into a short cross-section curve from a Taylor expansion, then
 * skins or sweeps those sections into one surface. The MakeDerivVectors overloads pack samples
 * into a flat vector field that CreateSurfaceFromDerivVectors reads back in the same order, and
 * ComputeCompositeCrvAndDerivSurf chains both steps over grouped curves and inserts blends between
 * neighbouring results. UpdateMorphCurves must run after m_vMorphs changes, or EvaluateMorphs
 * falls back to the first morph's constant values.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Construction;

/// <summary>
/// Definition of user-defined parameters needed to create a tangent or curvature surface.
/// </summary>
public class IwDerivSurfDefinition : IDisposable
{
    #region Fields

    /// <summary>
    /// Number of sampling intervals, not samples: most loops run from 0 to m_lNumSamples inclusive,
    /// so the default 25 gives 26 cross sections. It must be positive, because the sample fractions
    /// are computed by dividing by it.
    /// </summary>
    public int m_lNumSamples;
    public double m_dAngleTolerance;
    /// <summary>
    /// Selects how the cross tangent is derived from the base curve when no base surface is used:
    /// along m_vVector, perpendicular to it, parallel or perpendicular to the curve's curvature, or
    /// towards m_pTangentReference.
    /// </summary>
    public IwTangencyType m_eTangencyType;
    /// <summary>
    /// Selects how the cross tangent is derived when a base surface is present: along a surface iso
    /// direction, perpendicular to the edge, or towards a target curve.
    /// </summary>
    public IwSurfaceTangencyType m_eSurfaceTangencyType;
    public int m_lMorphBlending;
    /// <summary>
    /// UV direction at the start of the base curve; CreateDerivativeSurface blends it linearly
    /// towards m_vUVTanEnd by sample fraction when the UV boundary line is used.
    /// </summary>
    public IwVector2d m_vUVTanStart;
    public IwVector2d m_vUVTanEnd;
    /// <summary>
    /// Negates the cross tangent, and in most methods also the crossing angle from the morphs, so
    /// the rotation stays mirrored consistently with the tangent.
    /// </summary>
    public bool m_bFlipTangent;
    /// <summary>
    /// User direction. It serves as the tangent itself for AlongVector, is crossed with the base
    /// tangent for PerpendicularToVector, is the fallback wherever the curvature vanishes, and
    /// decides the side of the tangent for surface-based rules.
    /// </summary>
    public IwVector3d m_vVector;
    /// <summary>
    /// Optional curve whose distance from the base curve sets the tangent length, and whose
    /// direction from the base point is the tangent for G1FromCurve. Dispose disposes it, so this
    /// object owns whatever curve is stored here.
    /// </summary>
    public IwCurve? m_pTangentReference;
    /// <summary>
    /// Decides how many derivative sets each sample carries: the G2 variants add a second cross
    /// derivative and G3FromSurface also adds a third. Which G2 variants count differs between
    /// methods (see the switches in each builder).
    /// </summary>
    public IwCurvatureType m_eCurvatureType;
    public bool m_bFlipCurvature;
    /// <summary>
    /// Largest angle in degrees between curve ends that MakeOrientedAndSortedCurves still treats as
    /// a tangent connection when grouping curves in ComputeCompositeCrvAndDerivSurf.
    /// </summary>
    public double m_dMaxConnectionAngleDeg;
    /// <summary>
    /// Optional curve whose distance from the base point replaces the morph radius of curvature;
    /// the curvature direction is also turned to point towards it.
    /// </summary>
    public IwCurve? m_pCurvatureReference;
    /// <summary>
    /// Interpolates the morphs with the parameter in x, tangent length in y and radius of curvature
    /// in z; rebuilt by UpdateMorphCurves.
    /// </summary>
    public IwBSplineCurve? m_pMorphCurveTan;
    /// <summary>
    /// Interpolates the morphs with the parameter in x, rotation around the curve in y and rotation
    /// along the curve in z.
    /// </summary>
    public IwBSplineCurve? m_pMorphCurveRot;
    /// <summary>
    /// Interpolates the morphs with the parameter in x and acceleration in y; its z repeats the
    /// parameter and is never read.
    /// </summary>
    public IwBSplineCurve? m_pMorphCurveAccel;
    /// <summary>
    /// Morph records, expected in ascending m_dParameter order: EvaluateMorphs treats element 0 as
    /// the lowest parameter and the last element as the highest when clamping.
    /// </summary>
    public IwTArray<IwDerivMorph> m_vMorphs;

    #endregion

    #region Construction

    /// <summary>
    /// Sets defaults that make CreateDerivativeSurface expect a base surface, because EdgeSurface1
    /// and AlongSurfaceIso both satisfy its surface check.
    /// </summary>
    public IwDerivSurfDefinition()
    {
        m_eTangencyType = IwTangencyType.EdgeSurface1;
        m_eSurfaceTangencyType = IwSurfaceTangencyType.AlongSurfaceIso;
        m_vVector = new IwVector3d(0.0, 0.0, 0.0);
        m_pTangentReference = null;
        m_eCurvatureType = IwCurvatureType.G2FromSurface;
        m_bFlipCurvature = false;
        m_bFlipTangent = false;
        m_pCurvatureReference = null;
        m_dAngleTolerance = 0.0;
        m_lNumSamples = 25;
        m_pMorphCurveTan = null;
        m_pMorphCurveRot = null;
        m_pMorphCurveAccel = null;
        // Default tolerance for tangent connections between curves; ends meeting within 2 degrees
        // are treated as tangent.
        m_dMaxConnectionAngleDeg = 2.0;
        // Starts empty, so EvaluateMorphs returns the neutral values (length 1, no rotation) until
        // morphs are added.
        m_vMorphs = new IwTArray<IwDerivMorph>();
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// Releases the referenced curves.
    /// </summary>
    public void Dispose()
    {
        // Suppressing finalization is valid because the class declares no finalizer work beyond
        // what Dispose(true) does.
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Releases the reference curves and the morph curves.
    /// </summary>
    /// <param name="disposing">True if the method is called from Dispose, false if called from the finalizer.</param>
    protected void Dispose(bool disposing)
    {
        // Nothing is released on the finalizer path; the curves are only disposed from an explicit
        // Dispose call.
        if (!disposing)
            return;

        // Only the five referenced curves are disposed; the morph records in m_vMorphs are left
        // alone. The fields keep their references afterwards.
        if (m_pTangentReference is not null)
        {
            m_pTangentReference.Dispose();
        }

        if (m_pCurvatureReference is not null)
        {
            m_pCurvatureReference.Dispose();
        }

        if (m_pMorphCurveTan is not null)
        {
            m_pMorphCurveTan.Dispose();
        }

        if (m_pMorphCurveRot is not null)
        {
            m_pMorphCurveRot.Dispose();
        }

        if (m_pMorphCurveAccel is not null)
        {
            m_pMorphCurveAccel.Dispose();
        }
    }

    /// <summary>
    /// Returns five shaping values for a sample fraction dParam. With no morphs the outputs are
    /// length 1 and zeros. With one morph, no built morph curves, or dParam at or before the first
    /// morph, the first morph's values are copied; at or after the last morph, the last morph's
    /// values are copied. Otherwise the three interpolated morph curves are evaluated at dParam.
    /// For example, with morphs at 0.2 and 0.8, dParam 0.1 gives the first morph's values and 0.9
    /// the last's.
    /// </summary>
    public void EvaluateMorphs(double dParam, ref double rdLength, ref double rdRotationAroundCurveDeg, ref double rdRotationAlongCurveDeg, ref double rdRadiusOfCurvature, ref double rdAcceleration)
    {
        // Neutral defaults: a unit tangent scale and no rotation, radius or acceleration, so
        // callers that skip morphs get an unchanged tangent.
        rdLength = 1.0;
        rdRotationAroundCurveDeg = 0.0;
        rdRotationAlongCurveDeg = 0.0;
        rdRadiusOfCurvature = 0.0;
        rdAcceleration = 0.0;

        if (m_vMorphs.Size == 0)
            return;

        // A null tangent morph curve means UpdateMorphCurves has not run or found fewer than two
        // distinct parameters, so interpolation is impossible and the first morph acts as a
        // constant.
        if (m_pMorphCurveTan is null || m_vMorphs.Size == 1 ||
            (dParam <= m_vMorphs[0].m_dParameter))
        {
            rdLength = m_vMorphs[0].m_dTanLength;
            rdRotationAroundCurveDeg = m_vMorphs[0].m_dRotationAroundCurveDeg;
            rdRotationAlongCurveDeg = m_vMorphs[0].m_dRotationAlongCurveDeg;
            rdRadiusOfCurvature = m_vMorphs[0].m_dRadiusOfCurvature;
            rdAcceleration = m_vMorphs[0].m_dAccelaration;
            return;
        }

        // Parameters beyond the last morph are clamped to its values rather than extrapolated
        // along the morph curves.
        if (dParam >= m_vMorphs.LastElement.m_dParameter)
        {
            rdLength = m_vMorphs.LastElement.m_dTanLength;
            rdRotationAroundCurveDeg = m_vMorphs.LastElement.m_dRotationAroundCurveDeg;
            rdRotationAlongCurveDeg = m_vMorphs.LastElement.m_dRotationAlongCurveDeg;
            rdRadiusOfCurvature = m_vMorphs.LastElement.m_dRadiusOfCurvature;
            rdAcceleration = m_vMorphs.LastElement.m_dAccelaration;
            return;
        }

        // Between the first and last morph, values come from the interpolated curves; x is the
        // parameter coordinate, so only y and z carry morph data.
        IwVector3d vReturnValue = default;                      

        // Tangent morph curve: y is the tangent length, z the radius of curvature.
        m_pMorphCurveTan!.EvaluatePoint(dParam, out vReturnValue);
        rdLength = vReturnValue.y;
        rdRadiusOfCurvature = vReturnValue.z;

        // Rotation morph curve: y is the rotation around the curve, z the rotation along it, both
        // in degrees.
        m_pMorphCurveRot!.EvaluatePoint(dParam, out vReturnValue);
        rdRotationAroundCurveDeg = vReturnValue.y;
        rdRotationAlongCurveDeg = vReturnValue.z;

        // Acceleration morph curve: only y is meaningful.
        m_pMorphCurveAccel!.EvaluatePoint(dParam, out vReturnValue);
        rdAcceleration = vReturnValue.y;
    }

    /// <summary>
    /// Samples the base curve m_lNumSamples + 1 times. For each sample it finds a point, a cross
    /// tangent and, for curvature types, a second or third cross derivative, applies the morph
    /// length and rotations, and builds one cross-section curve. It then skins all sections along
    /// the base curve at the sampled parameters. The tangent comes from the curve's own derivatives
    /// and m_vVector when cpOptBaseSurface is null, and from the surface's UV directions otherwise.
    /// </summary>
    public void CreateDerivativeSurface(IwCurve crBaseCurve, IwSurface? cpOptBaseSurface, IwOrientationType eCurveOrientation, double dTolerance, IwBSplineSurface? rpDerivSurface)
    {
        // The skinned surface is written into rpDerivSurface at the end; it starts cleared here.
        rpDerivSurface = null;

        IwTArray<double> arrSurface1Params = [];
        IwExtent1d extUnroundedBase = crBaseCurve.NaturalInterval;
        // Curve-only mode (Frenet-style vectors and m_vVector) is used only when no base surface
        // is passed; any base surface switches to the surface-driven branch.
        bool bUseCurvature = true;
        if (cpOptBaseSurface is not null)
        {
            bUseCurvature = false;
        }

        // Number of derivative sets per sample: 1 gives tangents only, 2 adds second derivatives,
        // 3 adds third derivatives. G2FromCurve and FromParameters count as 2 here.
        int lNumSetsPerSample = 1;
        switch (m_eCurvatureType)
        {
            case IwCurvatureType.G2FromSurface:
            case IwCurvatureType.G2FromCurve:
            case IwCurvatureType.FromParameters:
                lNumSetsPerSample = 2;
                break;
            case IwCurvatureType.G3FromSurface:
                lNumSetsPerSample = 3;
                break;
            default:
                break;
        }

        bool bUseUVBoundaryLine = false;
        IwExtent2d extUVBaseRegion = new();
        // Any edge, iso or surface-curvature setting needs the base surface's UV domain. With the
        // constructor defaults this condition already holds.
        if (m_eTangencyType == IwTangencyType.EdgeSurface1 ||
            m_eTangencyType == IwTangencyType.EdgeSurface2 ||
            m_eSurfaceTangencyType == IwSurfaceTangencyType.AlongSurfaceIso ||
            m_eCurvatureType == IwCurvatureType.G2FromSurface ||
            m_eCurvatureType == IwCurvatureType.G3FromSurface)
        {
            if (cpOptBaseSurface is null)
            {
                IwAssert.Fails(); // Need to have a base surface.
            }

            bUseUVBoundaryLine = true;
            // Closed base curves and planes skip the interpolated UV boundary directions and fall
            // back to the iso or perpendicular-to-edge rules.
            if (crBaseCurve.IsClosed(extUnroundedBase) ||
                cpOptBaseSurface is IwBSPlane)
            {
                bUseUVBoundaryLine = false;
            }

            // The UV domain bounds the point solves that locate each sample on the surface.
            extUVBaseRegion = cpOptBaseSurface.NaturalUVDomain;
        }

        // Start and end points, tangents and higher derivatives of each cross section.
        IwTArray<IwVector3d> vInitialVectorField = [];
        // Start and end tangents of the current section; reset and refilled for every sample.
        IwTArray<IwVector3d> vBaseCurveTangents = [];
        // Start and end second (and third) derivatives of the current section; left empty for
        // tangent-only sections.
        IwTArray<IwVector3d> vVector1_2ndDerivArray = [];
        // One cross-section curve per sample, in sample order, later skinned into the surface.
        IwTArray<IwBSplineCurve> pCurves = [];

        // Curvature direction of the previous sample.
        IwVector3d vLastCurvature = new(0.0, 0.0, 0.0);

        // UV direction dropped onto the surface at the first sample.
        IwVector2d vUVTanIso = new();
        // Set once at the first sample for PerpendicularToEdge and then kept, so the tangent stays
        // on the same side of the edge even if its dot product with m_vVector changes sign further
        // along.
        double dNormalFlipper = 1.0;

        // Replaces a degenerate base curve.
        IwBSplineCurve? pBSplineArc = null;
        // Position of a degenerate base curve; every section starts here even though derivatives
        // come from the substitute circle.
        IwVector3d pBSplineArcStart = new();
        IwExtent1d pBSplineArcDomain = new();

        // A degenerate (point-like) base curve has no usable tangent, so a full circle of radius
        // ten times the tolerance around that point, in the XY plane, supplies tangent and
        // curvature directions instead.
        if (crBaseCurve.IsDegenerate())
        {
            crBaseCurve.EvaluatePoint(crBaseCurve.NaturalInterval.Min, out pBSplineArcStart);
            IwAxis2Placement Position = new();
            Position.SetCanonical(pBSplineArcStart, new IwVector3d(1.0, 0.0, 0.0), new IwVector3d(0.0, 1.0, 0.0));
            // Degree-3 circle over 0 to 360 degrees, so the sample fractions sweep the whole
            // circle.
            IwBSplineCurve.CreateCircleSegment(3, Position, dTolerance * 10, 0.0, 360.0, IwNurbCircleParam.Quadric, out pBSplineArc);

            IwAssert.NotNull(pBSplineArc);

            pBSplineArcDomain = pBSplineArc.NaturalInterval;
        }

        // Inclusive upper bound: with 25 intervals the loop visits ii = 0..25, and both curve ends
        // get a section.
        for (int ii = 0; ii <= m_lNumSamples; ii++)
        {
            // Fraction along the base curve, for example ii = 5 of 25 gives 0.2; with opposite
            // orientation it becomes 0.8, so sections run from the other end.
            double dSample = (double)ii / m_lNumSamples;

            if (eCurveOrientation == IwOrientationType.OppositeOrientation)
                dSample = 1.0 - dSample;

            // Sampling.
            double dBase = extUnroundedBase.Evaluate(dSample);

            // Get the vectors from the base curve.
            IwVector3d[] vDerivArray = new IwVector3d[4];
            if (pBSplineArc is not null)
            {
                // On the substitute circle the parameter comes from the circle's own domain at the
                // same fraction; this value is also what gets recorded for skinning.
                dBase = pBSplineArcDomain.Evaluate(dSample);

                try
                {
                    // Order 3 fills four entries: point, first, second and third derivatives. Only
                    // the first three are used below.
                    pBSplineArc.EvaluateGeometric(dBase, 3, true, vDerivArray);
                }
                catch
                {
                    // Fall back to the tangent when the acceleration cannot be evaluated.
                    crBaseCurve.EvaluateGeometric(dBase, 2, true, vDerivArray);
                    vDerivArray[2] = new IwVector3d(0.0, 0.0, 1.0);
                }

                // The section start is reset to the degenerate point, since the circle's point
                // lies a small distance away.
                vDerivArray[0] = pBSplineArcStart;
            }
            else
            {
                try
                {
                    // Same evaluation as the degenerate branch, but directly on the base curve.
                    crBaseCurve.EvaluateGeometric(dBase, 3, true, vDerivArray);
                }
                catch 
                {                
                    // Fall back to the tangent when the acceleration cannot be evaluated.
                    crBaseCurve.EvaluateGeometric(dBase, 2, true, vDerivArray);
                    vDerivArray[2] = new IwVector3d(0.0, 0.0, 1.0);
                }
            }

            // Start point of this sample's cross section.
            IwVector3d vBasePt = vDerivArray[0];

            IwVector3d vTanVector = new();
            IwVector3d vCurvature = new();
            IwVector2d vUV12 = new();

            IwVector3d vCurvTanPt = new();
            if (m_pTangentReference is not null)
            {
                // The reference curve is evaluated at the base curve's parameter, so both curves
                // are expected to share a parameter range.
                m_pTangentReference.EvaluatePoint(dBase, out vCurvTanPt);
            }

            if (bUseCurvature)
            {
                // The negated second derivative is used as the curvature direction. From the
                // second sample on, it is flipped back whenever it opposes the previous sample's,
                // so it does not jump across inflection points.
                vDerivArray[2] *= -1.0;
                if (ii > 0)
                {
                    // Keep a consistent curvature direction between samples.
                    if (vDerivArray[2].Dot(vLastCurvature) < 0.0)
                    {
                        vDerivArray[2] *= -1.0;
                    }
                }

                // Stored before the tangency switch so the next sample compares against this
                // sample's corrected direction.
                vLastCurvature = vDerivArray[2];
                // Each rule sets the tangent direction, and vCurvature becomes tangent × base
                // tangent (cross product). That vector is perpendicular to both and later serves
                // as the crossing-rotation axis.
                switch (m_eTangencyType)
                {
                    case IwTangencyType.AlongVector:
                        vTanVector = m_vVector;
                        if (m_bFlipTangent)
                            vTanVector *= -1.0;
                        // AlongVector uses m_vVector unchanged, so every section starts in the
                        // same direction, scaled later by the morphs.
                        vCurvature = vTanVector * vDerivArray[1];
                        break;

                    case IwTangencyType.PerpendicularToVector:
                        // Cross product with the base tangent makes the tangent perpendicular to
                        // both the curve and m_vVector.
                        vTanVector = vDerivArray[1] * m_vVector;
                        if (m_bFlipTangent)
                            vTanVector *= -1.0;
                        vCurvature = vTanVector * vDerivArray[1];
                        break;

                    case IwTangencyType.ParallelToCurvature:
                        vTanVector = vDerivArray[2];
                        // A squared length below 1e-24 (length below 1e-12) means the curve is
                        // locally straight with no curvature direction, so the
                        // perpendicular-to-vector direction is substituted.
                        if (vTanVector.LengthSquared() < 1.0E-24)
                        {
                            vTanVector = vDerivArray[1] * m_vVector;
                        }

                        if (m_bFlipTangent)
                            vTanVector *= -1.0;
                        vCurvature = vTanVector * vDerivArray[1];
                        break;

                    case IwTangencyType.PerpendicularToCurvature:
                        IwVector3d vCurvatureVector = vDerivArray[2];
                        if (vCurvatureVector.LengthSquared() < 1.0E-24)
                        {
                            vCurvatureVector = vDerivArray[1] * m_vVector;
                        }

                        // Tangent is curvature × base tangent, which lies perpendicular to the
                        // curvature and the curve; the curvature itself is kept as the crossing
                        // axis.
                        vTanVector = vCurvatureVector * vDerivArray[1];
                        if (m_bFlipTangent)
                            vTanVector *= -1.0;
                        vCurvature = vCurvatureVector;
                        break;

                    case IwTangencyType.G1FromCurve:
                        if (m_pTangentReference is not null)
                        {
                            // Direction from the base point towards the reference curve point at
                            // the same parameter. Without a reference curve the tangent stays
                            // zero.
                            vTanVector = vCurvTanPt - vDerivArray[0];
                            if (m_bFlipTangent)
                                vTanVector *= -1.0;
                            vCurvature = vTanVector * vDerivArray[1];
                        }
                        break;

                    // Edge-surface and no-tangency types leave the tangent zero on this curve-only
                    // path.
                    default:
                        break;
                }

                if (vCurvature.LengthSquared() > 1.0E-24)
                {
                    // Only non-vanishing vectors are normalised, so a zero vector is never divided
                    // by its length.
                    vCurvature.Unitize();
                }
            }
            else
            {
                // Finds the base point's UV on the surface by minimising distance; all solutions
                // are requested so that ambiguous projections can be detected.
                IwSolutionArray arrSolutions = new(8);
                cpOptBaseSurface!.GlobalPointSolve(extUVBaseRegion,
                                                  IwSolverOperationType.Minimize,
                                                  vBasePt,
                                                  dTolerance,
                                                  null,
                                                  IwSolutionRequestedType.All,
                                                  arrSolutions);

                // Should only be one that is an actual point that lies on the surface.
                if (arrSolutions.Size != 1)
                {
                    // Zero or several projections are flagged through IwAssert; element 0 is still
                    // read below.
                    IwAssert.Fails();
                }

                // Grab those UV's.
                vUV12.Set(arrSolutions[0].m_vStart[0], arrSolutions[0].m_vStart[1]);

                IwVector2d vTanUV = new();

                if (bUseUVBoundaryLine)
                {
                    // Linear blend of the UV start and end directions, normalised below; for
                    // example start (1,0), end (0,1) and dSample 0.5 give (0.5,0.5).
                    vTanUV = m_vUVTanStart + dSample * (m_vUVTanEnd - m_vUVTanStart);
                }
                else if (m_eSurfaceTangencyType == IwSurfaceTangencyType.AlongSurfaceIso)
                {
                    // Only the first sample drops m_vVector into UV; later samples reuse that
                    // direction, so all sections follow the same iso direction.
                    if (ii == 0) // First sample point
                    {
                        // Get the u,v direction that allows the correct vector to be dropped onto the surface.
                        cpOptBaseSurface.DropVector(vUV12,
                                                    true,
                                                    true,
                                                    m_vVector,
                                                    out vUVTanIso);

                        // Keeps only the dominant UV component so the direction is exactly an iso
                        // line; for example (0.3,-0.8) becomes (0,-0.8).
                        if (Math.Abs(vUVTanIso.x) < Math.Abs(vUVTanIso.y))
                            vUVTanIso.x = 0.0;
                        else
                            vUVTanIso.y = 0.0;

                        vTanUV = vUVTanIso;
                    }
                    else // Subsequent sample points.
                    {
                        // Use the direction of the first sample.
                        vTanUV = vUVTanIso;
                    }
                }
                else if (m_eSurfaceTangencyType == IwSurfaceTangencyType.PerpendicularToEdge)
                {
                    // Get surface normal.
                    IwVector3d vNormal = new();
                    // Surface normal at the sample's UV, used to build a tangent that lies in the
                    // surface and is perpendicular to the edge.
                    cpOptBaseSurface.EvaluateNormal(vUV12, true, true, out vNormal);

                    // Create tangent vector.
                    vTanVector = vNormal * vDerivArray[1];

                    if (ii == 0)
                    {
                        // The side is chosen at the first sample so that the tangent agrees with
                        // m_vVector there; dNormalFlipper then holds that choice.
                        if (vTanVector.Dot(m_vVector) < 0.0)
                        {
                            dNormalFlipper = -1.0;
                        }
                    }

                    // Applies the first sample's side choice to every sample.
                    vTanVector = dNormalFlipper * vTanVector;

                    // Have to drop this vector instead of the passed in vector.
                    cpOptBaseSurface.DropVector(vUV12,
                                                true,
                                                true,
                                                vTanVector,
                                                out vTanUV);
                }

                // Only the UV direction matters here; its 3D length is set later from the morphs.
                vTanUV.Unitize();

                IwVector3d vDUV = new();
                IwVector3d vDVD = new();
                // Surface partial derivatives Su and Sv at the sample, used to turn the UV
                // direction into a 3D tangent.
                cpOptBaseSurface.Evaluate1stDerivatives(vUV12,
                                                        true,
                                                        true,
                                                        out _,
                                                        out vDUV,
                                                        out vDVD);

                // Maps the UV direction (du,dv) to 3D as Su*du + Sv*dv.
                vTanVector = vDUV * vTanUV.x + vDVD * vTanUV.y;
            }

            // Unit tangent length unless morphs or a tangent reference change it.
            double dTanScaleFactor = 1.0;

            double dTwirlingDegrees, dCrossingDegrees, dRadius, dAccel;

            dTwirlingDegrees = 0.0;
            dCrossingDegrees = 0.0;
            dRadius = 0.0;
            dAccel = 0.0;
            // Morphs are evaluated at the 0..1 sample fraction (already reversed for opposite
            // orientation), so morph parameters are on that same scale.
            EvaluateMorphs(dSample, ref dTanScaleFactor, ref dTwirlingDegrees, ref dCrossingDegrees, ref dRadius, ref dAccel);
            if (m_bFlipTangent)
            {
                // Flipping the tangent mirrors the crossing rotation so the tilt stays on the same
                // side of the flipped tangent.
                dCrossingDegrees = -dCrossingDegrees;
            }

            if (m_pTangentReference is not null)
            {
                // A tangent reference overrides the morph length with three times the distance to
                // it; for example a distance of 2 gives a tangent length of 6.
                dTanScaleFactor = 3.0 * vDerivArray[0].DistanceBetween(vCurvTanPt);
            }

            // The tangent is normalised first so that its final length equals dTanScaleFactor
            // whatever the source direction's length was.
            vTanVector.Unitize();
            double dNop = dTanScaleFactor;
            vTanVector *= dNop;

            // Rotate the tangent about the curvature direction.
            if (vCurvature.LengthSquared() > 1.0E-24)
            {
                // Rotates the tangent about the curvature axis by the crossing angle; skipped when
                // the angle is negligible or there is no axis.
                if (Math.Abs(dCrossingDegrees) > 1.0E-12)
                {
                    IwVector3d vAxis = vCurvature;
                    vAxis.Unitize();
                    IwAxis2Placement Tmat = new(false);
                    Tmat.RotateAboutAxisDegrees(dCrossingDegrees, vAxis);
                    Tmat.TransformPoint(vTanVector, out vTanVector);
                }
            }

            // Rotate the tangent and the curvature about the base curve tangent.
            if (vDerivArray[1].LengthSquared() > 1.0E-24)
            {
                // The twirl rotates the tangent and the curvature together about the unit base
                // tangent, which keeps them in the same relative position. The rotation is applied
                // even for a zero angle.
                vDerivArray[1].Unitize();
                IwAxis2Placement Tmat = new(false);
                Tmat.RotateAboutAxisDegrees(dTwirlingDegrees, vDerivArray[1]);
                Tmat.TransformPoint(vTanVector, out vTanVector);
                Tmat.TransformPoint(vCurvature, out vCurvature);
            }

            IwVector3d vDerivStart = new(0.0, 0.0, 0.0);
            IwVector3d vDerivEnd = new(0.0, 0.0, 0.0);
            // Second and third derivatives are only needed for curvature-continuous sections;
            // tangent-only sections keep them zero.
            if (lNumSetsPerSample > 1)
            {
                if (bUseCurvature)
                {
                    // With a reference curve the curvature radius is the distance to it.
                    if (m_pCurvatureReference is not null)
                    {
                        // The radius and direction from the reference curve override the morph
                        // radius for this sample.
                        IwVector3d vCurvaturePoint = new();
                        m_pCurvatureReference.EvaluatePoint(dBase, out vCurvaturePoint);

                        dRadius = vCurvaturePoint.DistanceBetween(vDerivArray[0]);

                        // Turns the curvature so that it points from the base point towards the
                        // reference curve.
                        if ((vCurvaturePoint - vDerivArray[0]).Dot(vCurvature) < 0.0)
                        {
                            vCurvature *= -1.0;
                        }
                    }

                    if (m_bFlipCurvature)
                        vCurvature *= -1.0;

                    // Gives the curvature vector magnitude 1/radius. A zero radius gives
                    // non-finite components, but the guard below then leaves vDerivStart at zero,
                    // so that vector is never used.
                    vCurvature /= dRadius;

                    // The second derivative is |T|²·κ plus a tenth of the acceleration along T.
                    // For example, with tangent length 6 and radius 3 its curvature part has
                    // length 36/3 = 12.
                    double dTanLength = vTanVector.Length();
                    // The second derivative is only set when the radius exceeds one twentieth of
                    // the tangent length (0.3 for length 6); tighter radii leave it zero.
                    if (Math.Abs(dRadius) > dTanLength / 20.0)
                    {
                        vDerivStart = dTanLength * dTanLength * vCurvature;
                        vDerivStart += vTanVector * dAccel / 10.0;
                    }
                }
                else
                {
                    // Surface path: the final 3D tangent is dropped to a UV direction and the
                    // surface supplies the second and third derivatives along it. For G2 types the
                    // third derivative is discarded.
                    cpOptBaseSurface!.DropVector(vUV12, true, true, vTanVector, out IwVector2d vTanDirUV);
                    cpOptBaseSurface.ComputeHigherOrderDerivs(vUV12, vTanDirUV, out vDerivStart, out vDerivEnd);
                    if (lNumSetsPerSample == 2)
                        vDerivEnd = new IwVector3d(0.0, 0.0, 0.0);
                }
            }

            // End conditions of the cross section from a Taylor expansion at the base point.
            IwVector3d vThirdTerm = vDerivEnd / 6.0;
            // The section is treated as a cubic Taylor polynomial P + T·t + D2·t²/2 + D3·t³/6
            // evaluated at t = 1.
            IwVector3d vSecondTerm = vDerivStart / 2.0;
            IwVector3d vFirstTerm = vTanVector;
            // End point at t = 1; for example T = (1,0,0), D2 = (0,2,0) and D3 = 0 give P +
            // (1,1,0).
            IwVector3d vEndPoint = vBasePt + vFirstTerm + vSecondTerm + vThirdTerm;
            // Derivatives of the same polynomial at t = 1; with the example above the end tangent
            // is (1,2,0) and the end second derivative is (0,2,0).
            IwVector3d vEndTangent = vFirstTerm + 2.0 * vSecondTerm + 3.0 * vThirdTerm;
            IwVector3d vEnd2ndDeriv = 2.0 * vSecondTerm + 6.0 * vThirdTerm;
            IwVector3d vEnd3rdDeriv = 6.0 * vThirdTerm;

            // The per-section arrays are reused and must be cleared before each sample's two
            // entries are added.
            vInitialVectorField.ReSet();
            vInitialVectorField.Add(vBasePt);
            vInitialVectorField.Add(vEndPoint);

            vBaseCurveTangents.ReSet();
            vBaseCurveTangents.Add(vTanVector);
            vBaseCurveTangents.Add(vEndTangent);

            vVector1_2ndDerivArray.ReSet();
            // The degree is the number of end conditions minus one: 4 conditions (points and
            // tangents) give 3, 6 give 5, and 8 give 7.
            int iDegree = 3;
            if (lNumSetsPerSample > 1)
            {
                iDegree = 5;
                vVector1_2ndDerivArray.Add(vDerivStart);
                vVector1_2ndDerivArray.Add(vEnd2ndDeriv);
                if (lNumSetsPerSample > 2)
                {
                    iDegree = 7;
                    vVector1_2ndDerivArray.Add(vDerivEnd);
                    vVector1_2ndDerivArray.Add(vEnd3rdDeriv);
                }
            }

            // Cross section curve.
            IwBSplineCurve.CreateInterpolatingCurve(IwCurveParameterizationType.Uniform,
                                                    3,
                                                    iDegree,
                                                    vInitialVectorField,
                                                    vBaseCurveTangents,
                                                    vVector1_2ndDerivArray,
                                                    false,
                                                    out IwBSplineCurve pCurve);

            // Sections are appended in sample order and must match arrSurface1Params one to one.
            pCurves.Add(pCurve);

            // The base parameter of each section, which places it along the base curve during
            // skinning.
            arrSurface1Params.Add(dBase);
        }

        // Two-slot surface array that the skinning call takes along with the section list.
        IwBSplineSurface[] vSurface2 = new IwBSplineSurface[2];

        // The base curve must be a B-spline; any other curve type throws InvalidCastException
        // here.
        IwBSplineCurve pBase = (IwBSplineCurve)crBaseCurve;
        // Skins the sections in the U direction along the base curve, placing each section at its
        // recorded base parameter.
        IwBSplineSurface.CreateSkinnedSurface(pCurves, true, IwSrfParamType.UDirection, dTolerance, pBase, null, false, arrSurface1Params, vSurface2, out rpDerivSurface);
    }

    /// <summary>
    /// Creates a derivative surface along an iso-parametric curve of a surface.
    /// </summary>
    public void CreateIsoDerivativeSurface(IwCurve pIsoCurve,
                                          IwBSplineCurve? pOptUVCurve,
                                          IwSurface pSurface,
                                          IwVector2d? pOptUVDir,
                                          double dTolerance,
                                          IwBSplineSurface? rpDerivSurface)
    {
        // Builds sections across an iso curve of pSurface. The cross direction is perpendicular to
        // the iso curve in UV, mapped to 3D with the surface derivatives, and then scaled and
        // rotated by the morphs before skinning. The output parameter is cleared first.
        rpDerivSurface = null;
        // The iso curve must be a B-spline; other curve types throw on this cast.
        IwBSplineCurve pCurveToUse = (IwBSplineCurve)pIsoCurve;

        IwExtent1d extUnroundeBase = pCurveToUse.NaturalInterval;
        // A supplied UV curve is used as is; otherwise one is computed by dropping the iso curve
        // onto the surface.
        IwCurve? pUVCurve = pOptUVCurve;

        // Without a UV curve, drop the iso curve onto the surface.
        if (pUVCurve is null)
        {
            // Full UV domain of the surface, searched by every point solve below.
            IwExtent2d extUnroundedSurfaceDomain = pSurface.NaturalUVDomain;

            // First, get a point on the curve in world space.
            IwVector3d vPtOnCurv = new();

            // The iso curve's start point seeds the drop onto the surface.
            pCurveToUse.EvaluatePoint(extUnroundeBase.Min, out vPtOnCurv);

            // Now we want to drop this onto the surface.
            IwSolutionArray arrSolutions = new(10);
            // First try: the closest point on the surface to the curve start.
            pSurface.GlobalPointSolve(extUnroundedSurfaceDomain,
                                        IwSolverOperationType.Minimize,
                                        vPtOnCurv,
                                        dTolerance,
                                        null,
                                        IwSolutionRequestedType.Single,
                                        arrSolutions);

            if (arrSolutions.Size == 0)
            {
                // Try another way.
                pSurface.GlobalPointSolve(extUnroundedSurfaceDomain,
                                            IwSolverOperationType.Intersect,
                                            vPtOnCurv,
                                            dTolerance,
                                            null,
                                            IwSolutionRequestedType.Single,
                                            arrSolutions);
            }

            // This will be our first stab at the UV for the surface.
            IwVector2d vSurfUV = new();
            // The first solution becomes the UV seed for dropping the curve.
            vSurfUV.x = arrSolutions[0].m_vStart[0];
            vSurfUV.y = arrSolutions[0].m_vStart[1];

            // Receives which parameter direction is singular when the seed lies on a singularity.
            IwSrfParamType eSingSurfUV;
            // A seed at a surface singularity is replaced by a point 9.5% along the curve, solved
            // with a tenfold tighter tolerance.
            if (pSurface.IsSingularity(vSurfUV, out eSingSurfUV))
            {
                // Use a point a little way along the curve instead of the singular one.
                pCurveToUse.EvaluatePoint(extUnroundeBase.Evaluate(0.095), out vPtOnCurv);

                // Re-solves for the shifted point with a tighter tolerance.
                pSurface.GlobalPointSolve(extUnroundedSurfaceDomain,
                                          IwSolverOperationType.Minimize,
                                          vPtOnCurv,
                                          dTolerance / 10.0,
                                          null,
                                          IwSolutionRequestedType.Single,
                                          arrSolutions);

                if (arrSolutions.Size == 0)
                {
                    // Fail for debug.
                    IwAssert.Fails();
                }

                // Now have a new stab at UV.
                vSurfUV.x = arrSolutions[0].m_vStart[0];
                // The retried UV replaces the singular seed before the boundary snap below.
                vSurfUV.y = arrSolutions[0].m_vStart[1];

                // Relative position of the new seed within the UV domain; for example u = 0.15 in
                // a domain 0..10 gives 0.015.
                double dPartialSolutionU = (vSurfUV.x - extUnroundedSurfaceDomain.Min.x) /
                                        (extUnroundedSurfaceDomain.Max.x - extUnroundedSurfaceDomain.Min.x);
                double dPartialSolutionV = (vSurfUV.y - extUnroundedSurfaceDomain.Min.y) /
                                        (extUnroundedSurfaceDomain.Max.y - extUnroundedSurfaceDomain.Min.y);

                // Snap values close to a boundary onto the boundary.
                if (dPartialSolutionU < 0.02)
                {
                    // Within 2% of a boundary the seed is moved onto it, so 0.015 snaps u to the
                    // domain minimum.
                    vSurfUV.x = extUnroundedSurfaceDomain.Min.x;
                }
                else if (dPartialSolutionU > 0.98)
                {
                    vSurfUV.x = extUnroundedSurfaceDomain.Max.x;
                }

                if (dPartialSolutionV < 0.02)
                {
                    vSurfUV.y = extUnroundedSurfaceDomain.Min.y;
                }
                else if (dPartialSolutionV > 0.98)
                {
                    vSurfUV.y = extUnroundedSurfaceDomain.Max.y;
                }
            }

            // Drops the iso curve into UV starting from the seed; bAdvancedUsed reports whether
            // this method produced the curve.
            pSurface.DropIsoCurve(extUnroundedSurfaceDomain,
                                    pCurveToUse,
                                    pCurveToUse.NaturalInterval,
                                    vSurfUV,
                                    dTolerance,
                                    out bool bAdvancedUsed,
                                    out _,
                                    out pUVCurve);

            // When the iso drop did not succeed, a general curve drop is used and its first result
            // becomes the UV curve.
            if (!bAdvancedUsed)
            {
                // Use the other methodology.
                IwTArray<IwCurve> arrCurvesTemp = [];
                // Drops the 3D curve into UV pieces collected in arrCurvesTemp.
                pSurface.DropCurve(extUnroundedSurfaceDomain,
                                    pCurveToUse,
                                    pCurveToUse.NaturalInterval,
                                    dTolerance,
                                    out _,
                                    out _,
                                    arrCurvesTemp);

                if (arrCurvesTemp.Size > 0)
                {
                    // Takes the first piece and removes it from the temporary array.
                    pUVCurve = arrCurvesTemp[0];
                    arrCurvesTemp.RemoveAt(0, 1);
                }
            }
        }

        // UV directions perpendicular to the UV curve at its ends.
        IwVector3d vApproaching = new(0.0, 0.0, 1.0);
        // Receives point and first derivative of the UV curve.
        IwVector3d[] vArray = new IwVector3d[2];

        if (pUVCurve is null)
        {
            IwAssert.Fails();
        }

        // The UV curve is evaluated at the iso curve's interval ends, so both are expected to
        // share a parameter range.
        pUVCurve!.Evaluate(extUnroundeBase.Min, 1, true, vArray);
        // Z × (a,b,0) = (-b,a,0) turns the UV tangent 90 degrees counter-clockwise; for example a
        // UV tangent (1,0) gives the cross direction (0,1).
        IwVector3d vTan0Deriv = vApproaching * vArray[1];

        pUVCurve!.Evaluate(extUnroundeBase.Max, 1, true, vArray);
        // The same perpendicular at the curve's end.
        IwVector3d vTan1Deriv = vApproaching * vArray[1];

        // An optional UV direction decides which side of the iso curve the sections go. Both end
        // perpendiculars are flipped only when neither has a positive dot product with it (the
        // test uses 1e-12).
        if (pOptUVDir.HasValue)
        {
            IwVector3d vOptUVDir = new(pOptUVDir.Value);

            if (vOptUVDir.Dot(vTan0Deriv) < 1.0E-12)
                if (vOptUVDir.Dot(vTan1Deriv) < 1.0E-12)
                {
                    vTan0Deriv *= -1.0;
                    vTan1Deriv *= -1.0;
                }
        }

        // Base curve parameters of the cross sections.
        IwTArray<double> vSample = [];

        // Interval count; the loop produces nCurveSamples + 1 sections.
        int nCurveSamples = m_lNumSamples;

        // Only G2FromSurface and G3FromSurface add derivative sets here; G2FromCurve and
        // FromParameters give tangent-only sections in this method.
        int iNumVectors = 1;
        switch (m_eCurvatureType)
        {
            case IwCurvatureType.G2FromSurface:
                iNumVectors = 2;
                break;
            case IwCurvatureType.G3FromSurface:
                iNumVectors = 3;
                break;
            default:
                break;
        }

        IwTArray<IwVector3d> vInitFields = [];
        IwTArray<IwVector3d> vRail1Tangents = [];
        IwTArray<IwVector3d> vRail1_2ndDerivs = [];
        IwTArray<IwBSplineCurve> pCurves = [];

        // On a periodic curve the last section must coincide with the first.
        bool bPeriodic = pCurveToUse.IsPeriodic(extUnroundeBase);
        double dOriginalFirstValue = 0.0;

        for (int iii = 0; iii <= nCurveSamples; iii++)
        {
            // Param along iso-parametric curve.
            double dSample = iii * 1.0 / nCurveSamples;

            // Parameter at the sample fraction; for example a fraction of 0.4 on an interval
            // 10..20 gives 14.
            double dUnRounded = extUnroundeBase.Evaluate(dSample);

            // The unreplaced parameter is stored, so the skinning parameters keep increasing even
            // when the last sample's geometry is taken from the first.
            vSample.Add(dUnRounded);

            if (iii == 0)
                dOriginalFirstValue = dUnRounded;
            else
            {
                // On a periodic curve the last sample repeats the first one.
                if (bPeriodic && iii == nCurveSamples)
                {
                    // The geometry of the last sample reuses the first parameter, so a closed
                    // surface meets itself exactly.
                    dUnRounded = dOriginalFirstValue;
                }
            }

            // UV of the sample on the surface.
            IwVector3d vForPoint = new();
            // UV position of the sample, read from the UV curve at the same parameter.
            pUVCurve.EvaluatePoint(extUnroundeBase.Evaluate(dSample), out vForPoint);

            IwVector2d vUV12 = new(vForPoint.x, vForPoint.y);

            // Interpolated UV direction across the iso curve.
            IwVector3d vCurvTangent = vTan0Deriv + dSample * (vTan1Deriv - vTan0Deriv);

            // Test for small tangents.
            if (vCurvTangent.LengthSquared() > 1.0E-24)
            {
                // Normalised only when non-zero; the blend of the two end perpendiculars can
                // vanish when they point in opposite directions.
                vCurvTangent.Unitize();
            }

            IwVector2d vUV1 = new(vForPoint.x, vForPoint.y);
            // The surface partial derivatives map the UV direction to 3D.
            pSurface.Evaluate1stDerivatives(vUV1, true, true, out _, out IwVector3d vDerivU, out IwVector3d vDerivV);
            IwVector3d vSurfCurveTan = vDerivU * vCurvTangent.x + vDerivV * vCurvTangent.y;

            // Point and tangent of the base curve.
            IwVector3d[] arrDerivatives = new IwVector3d[2];
            // Base point and tangent; the tangent later serves as an axis for both rotations.
            pCurveToUse.Evaluate(dUnRounded, 1, true, arrDerivatives);
            IwVector3d vBaseCurvePoint = arrDerivatives[0];

            double dTanScaleFactor = 1.0;
            if (m_pTangentReference is not null)
            {
                IwVector3d vCurvTanPt;
                m_pTangentReference.EvaluatePoint(dUnRounded, out vCurvTanPt);

                // A tangent reference sets the length to three times the distance; unlike
                // CreateDerivativeSurface, morphs evaluated next overwrite this value whenever any
                // exist.
                dTanScaleFactor = vBaseCurvePoint.DistanceBetween(vCurvTanPt);
                dTanScaleFactor *= 3.0;
            }

            double dTwirlingDegrees = 0.0;
            double dCrossingDegrees = 0.0;
            double dRadius = 0.0;
            double dAccel = 0.0;
            // EvaluateMorphs resets the scale to 1 before applying morphs, so the reference-based
            // length survives only when there are no morphs.
            if (m_vMorphs.Size > 0)
                EvaluateMorphs(dSample, ref dTanScaleFactor, ref dTwirlingDegrees, ref dCrossingDegrees, ref dRadius, ref dAccel);

            // Divides the factor by three; with a reference at distance 2 the length goes 6 → 2,
            // and without a reference or morphs it becomes 1/3.
            dTanScaleFactor /= 3.0;
            // Scales the 3D cross tangent to exactly dTanScaleFactor.
            double dScaleFactor = dTanScaleFactor / vSurfCurveTan.Length();
            vSurfCurveTan *= dScaleFactor;

            if (m_bFlipTangent)
            {
                dCrossingDegrees = -dCrossingDegrees;
                // Flips the tangent and mirrors the crossing angle together.
                vSurfCurveTan *= -1.0;
            }

            IwVector3d vDerivStart = new(0.0, 0.0, 0.0);
            IwVector3d vDerivEnd = new(0.0, 0.0, 0.0);
            if (iNumVectors > 1)
            {
                // The surface supplies the higher derivatives along the UV direction of the scaled
                // tangent, so they match its length.
                pSurface.DropVector(vUV12, true, true, vSurfCurveTan, out IwVector2d vUVDerivIso);
                pSurface.ComputeHigherOrderDerivs(vUV12,
                                                    vUVDerivIso,
                                                    out vDerivStart,
                                                    out vDerivEnd);

                if (iNumVectors == 2)
                    vDerivEnd = new IwVector3d(0.0, 0.0, 0.0);
            }

            // Take care of crossing degrees first.
            IwVector3d vCrossAxis = vSurfCurveTan * arrDerivatives[1];
            // The crossing axis, tangent × base tangent, is perpendicular to both; with no such
            // axis the crossing rotation is skipped.
            if (vCrossAxis.LengthSquared() > 1.0E-24)
            {
                IwVector3d surfCurvTans = vCrossAxis;
                surfCurvTans.Unitize();
                IwAxis2Placement Tmat = new(false);
                Tmat.RotateAboutAxisDegrees(dCrossingDegrees, surfCurvTans);
                Tmat.TransformPoint(vSurfCurveTan, out vSurfCurveTan);
            }

            // Rotate about the base curve tangent.
            if (arrDerivatives[1].LengthSquared() > 1.0E-24)
            {
                // Twirls the cross tangent about the unit base tangent.
                arrDerivatives[1].Unitize();
                IwAxis2Placement Tmat = new(false);
                Tmat.RotateAboutAxisDegrees(dTwirlingDegrees, arrDerivatives[1]);
                Tmat.TransformPoint(vSurfCurveTan, out vSurfCurveTan);
            }

            // End conditions of the cross section from a Taylor expansion at the base point.
            IwVector3d vThirdTerm = vDerivEnd / 6.0;
            // Same Taylor construction as in CreateDerivativeSurface: the section is P + T + D2/2
            // + D3/6, with derivatives taken at t = 1.
            IwVector3d vSecondTerm = vDerivStart / 2.0;
            IwVector3d vFirstTerm = vSurfCurveTan;
            IwVector3d vEndPoint = vBaseCurvePoint + vFirstTerm + vSecondTerm + vThirdTerm;
            IwVector3d vEndTangent = vFirstTerm + 2.0 * vSecondTerm + 3.0 * vThirdTerm;
            IwVector3d vEnd2ndDeriv = 2.0 * vSecondTerm + 6.0 * vThirdTerm;
            IwVector3d vEnd3rdDeriv = 6.0 * vThirdTerm;

            vInitFields.ReSet();
            vInitFields.Add(vBaseCurvePoint);
            vInitFields.Add(vEndPoint);

            vRail1Tangents.ReSet();
            vRail1Tangents.Add(vSurfCurveTan);
            vRail1Tangents.Add(vEndTangent);

            vRail1_2ndDerivs.ReSet();

            // Degree 3, 5 or 7 according to the number of end conditions.
            int iDegree = 3;

            if (iNumVectors > 1)
            {
                iDegree = 5;
                vRail1_2ndDerivs.Add(vDerivStart);
                vRail1_2ndDerivs.Add(vEnd2ndDeriv);
                if (iNumVectors > 2)
                {
                    iDegree = 7;
                    vRail1_2ndDerivs.Add(vDerivEnd);
                    vRail1_2ndDerivs.Add(vEnd3rdDeriv);
                }
            }

            // Have to create the curve for use as a cross-section.
            IwBSplineCurve.CreateInterpolatingCurve(IwCurveParameterizationType.Uniform,
                                                    3,
                                                    iDegree,
                                                    vInitFields,
                                                    vRail1Tangents,
                                                    vRail1_2ndDerivs,
                                                    false,
                                                    out IwBSplineCurve pCurve);

            // One section per sample, aligned with vSample.
            pCurves.Add(pCurve);
        }

        IwBSplineSurface[] vSurface2 = new IwBSplineSurface[2];

        // Skins the sections along the iso curve, placed at the stored parameters.
        IwBSplineSurface.CreateSkinnedSurface(pCurves, true, IwSrfParamType.UDirection, dTolerance, pCurveToUse, null, false, vSample, vSurface2, out rpDerivSurface);
    }

    /// <summary>
    /// For each surface/curve pair, samples an iso line of the surface at fraction
    /// dPercentIsoParam. It packs the curve points with the surface's tangent and derivatives into
    /// a vector field, builds a surface from it, and appends the results to rNewDerivSurfs in input
    /// order.
    /// </summary>
    public void  CreateSurfaceFromDerivSurf(
        IwTArray<IwSurface> rDerivSurfs,
        IwSrfParamType eSurfDir,
        double dPercentIsoParam,
        double dTolerance,
        IwTArray<IwCurve> rCurves,
        IwTArray<IwSurface> rNewDerivSurfs)
    {
        // Surfaces and curves are paired by index, so both arrays must have the same size.
        int iCurveAndSurfNums = rCurves.Size;

        if (rDerivSurfs.Size != iCurveAndSurfNums)
        {
            IwAssert.Fails();
        }

        // Only G2FromSurface and G3FromSurface add derivative sets here.
        int lNumSetsPerSample = 1;
        switch (m_eCurvatureType)
        {
            case IwCurvatureType.G2FromSurface:
                lNumSetsPerSample = 2;
                break;
            case IwCurvatureType.G3FromSurface:
                lNumSetsPerSample = 3;
                break;
            default:
                break;
        }

        // Each sample stores the parameter vector and the point before its derivative sets; for
        // example G3 gives 5 vectors per sample.
        int lTotalSetsPerSample = lNumSetsPerSample + 2;

        // Reused for every pair and cleared at the start of each.
        IwTArray<IwVector3d> vVectorField = new();

        for (int ii = 0; ii < iCurveAndSurfNums; ii++)
        {
            vVectorField.ReSet();

            IwSurface pSurface = rDerivSurfs[ii];
            // Each curve must be a B-spline; other types throw on this cast.
            IwBSplineCurve pCurve = (IwBSplineCurve)rCurves[ii];

            IwExtent1d extCurveDomain = pCurve.NaturalInterval;
            IwExtent2d extSurfaceDomain = pSurface.NaturalUVDomain;

            // Fractional step between samples; m_lNumSamples must be positive.
            double dStep = ((double)1.0 / m_lNumSamples);

            for (int jj = 0; jj <= m_lNumSamples; jj++)
            {
                double dSample = jj * dStep;

                // The last fraction is set to exactly 1, so round-off in jj * dStep cannot leave
                // the end short.
                if (jj == m_lNumSamples)
                    dSample = (double)1.0;

                // UV sample point and the UV direction along which the higher derivatives are
                // taken.
                IwVector2d vUVPoint1y, vNormalDir12;

                // Which way iso parameter line direction.
                if (eSurfDir == IwSrfParamType.VDirection)
                {
                    // In the V setting the first domain fraction follows the sample and the second
                    // is fixed at dPercentIsoParam; derivatives are taken along v.
                    vUVPoint1y = extSurfaceDomain.Evaluate(dSample, dPercentIsoParam);
                    vNormalDir12 = new IwVector2d(0.0, 1.0);
                }
                else // u direction
                {
                    // In the U setting the roles swap: the first fraction is fixed and derivatives
                    // are taken along u.
                    vUVPoint1y = extSurfaceDomain.Evaluate(dPercentIsoParam, dSample);
                    vNormalDir12 = new IwVector2d(1.0, 0.0);
                }

                // Derivatives on a base surface.
                IwVector3d vPtOnSurf = new();
                // Receives the first partial derivative; its out position comes straight after the
                // point.
                IwVector3d vD1uv = new();
                IwVector3d vD1vuvuu = new();
                // Fills the point and both partial derivatives at the UV sample.
                pSurface.Evaluate1stDerivatives(vUVPoint1y,
                                                true,
                                                true,
                                                out vPtOnSurf,
                                                out vD1uv,
                                                out vD1vuvuu);

                // The cross tangent is taken from this derivative in both direction settings.
                IwVector3d vBaseTan = vD1uv;

                // Get modifier values from the morphs.
                double dTanScaleFactor = 1.0;
                // Neutral morph defaults, kept when there are no morphs.
                double dTwirlingDegrees = 0.0;
                double dCrossingDegrees = 0.0;
                double dNormalRotationDegrees = 0.0;
                double dAccel = 0.0;

                if (m_vMorphs.Size > 0)
                    EvaluateMorphs(dSample, ref dTanScaleFactor, ref dTwirlingDegrees, ref dCrossingDegrees, ref dNormalRotationDegrees, ref dAccel);

                // Length of derivative to surface.
                double dLen = dTanScaleFactor / vBaseTan.Length();

                // Scales the tangent to length dTanScaleFactor; for example a derivative of length
                // 4 with factor 2 gives 0.5, and the result has length 2.
                vBaseTan *= dLen;

                if (m_bFlipTangent)
                {
                    vBaseTan *= -1.0;
                    // The UV direction is flipped too, so the higher derivatives follow the
                    // flipped tangent.
                    vNormalDir12 *= -1.0;
                }

                // Derivative to surface.
                IwVector3d vDerivStart = new();
                // Stays zero unless derivative sets are requested.
                IwVector3d vDerivEnd = new();
                if (lNumSetsPerSample > 1)
                {
                    // Higher derivatives along the UV direction, which has unit length here, not
                    // the scaled tangent length.
                    pSurface.ComputeHigherOrderDerivs(vUVPoint1y,
                                                      vNormalDir12,
                                                      out vDerivStart,
                                                      out vDerivEnd);

                    if (lNumSetsPerSample == 2)
                        vDerivEnd = new IwVector3d(0.0, 0.0, 0.0);
                }

                // Curve parameter at the same fraction as the surface sample, so points come from
                // the curve while derivatives come from the surface.
                double dParam = extCurveDomain.Evaluate(dSample);

                IwVector3d vPointOnCurve = new();
                pCurve.EvaluatePoint(dParam, out vPointOnCurve);
                // The curve parameter is packed into x so it travels in the same vector array;
                // CreateSurfaceFromDerivVectors reads it back from x.
                IwVector3d vDerivArray = new(dParam, 0.0, 0.0);

                // Layout per sample: parameter, point, tangent, then second and third derivatives.
                // CreateSurfaceFromDerivVectors expects exactly this order.
                vVectorField.Add(vDerivArray);
                vVectorField.Add(vPointOnCurve);
                // Always true in this method, since lNumSetsPerSample is at least 1.
                if (lNumSetsPerSample > 0)
                {
                    vVectorField.Add(vBaseTan);
                }

                if (lNumSetsPerSample > 1)
                {
                    vVectorField.Add(vDerivStart);
                }

                if (lNumSetsPerSample > 2)
                {
                    vVectorField.Add(vDerivEnd);
                }
            }

            IwBSplineSurface? pNewDerivSurf = null;
            // lTotalSetsPerSample tells the builder how many vectors make up one sample.
            CreateSurfaceFromDerivVectors(dTolerance, pCurve, lTotalSetsPerSample, vVectorField, out pNewDerivSurf);

            // Appended even when the builder produced no surface.
            rNewDerivSurfs.Add(pNewDerivSurf!);
        }
    }

    /// <summary>
    /// Creates a surface swept along cross sections built from sets of vectors: the base parameter,
    /// the base point, the cross tangent and optionally the second and third cross derivatives.
    /// </summary>
    public static void CreateSurfaceFromDerivVectors(
    double dTolerance,
    IwBSplineCurve pBaseCurve,
    int lNumVectors,
    IwTArray<IwVector3d> rVectorField,
    out IwBSplineSurface? rpTangentSurface)
    {
        // Reads the vector field in blocks of lNumVectors: parameter (in x), start point, cross
        // tangent and optional second and third derivatives. It builds one cross-section curve per
        // block by Taylor expansion and sweeps them into a surface. A field with fewer than two
        // vectors returns null.
        rpTangentSurface = null;

        // There might not be anything in the field.
        if (rVectorField.Size < 2)
            return;

        // Base parameters collected per section.
        IwTArray<double> vBasePts = [];
        IwTArray<IwBSplineCurve> vRail1s = [];
        // Counts vectors, not samples.
        int iNumSets = rVectorField.Size;

        // The field must hold whole samples; for example 26 samples of 5 vectors give 130 entries.
        if (iNumSets % lNumVectors != 0)
        {
            IwAssert.Fails();
        }

        // Sets after the parameter and point: 1 for tangent only, 2 with second derivatives, 3
        // with third derivatives.
        int lNumSetsPerSample = lNumVectors - 2;
        // Number of sections, one per complete block.
        int iNumRail1Sets = iNumSets / lNumVectors;

        IwTArray<IwVector3d> vDerivArray = new();
        IwTArray<IwVector3d> vDerivArray2 = new();
        IwTArray<IwVector3d> vSecondDeriv = new();

        for (int iii = 0; iii < iNumRail1Sets; iii++)
        {
            // Start of this block; for example section 2 with 5 vectors per sample starts at index
            // 10.
            int iBase = iii * lNumVectors;

            IwVector3d vBasePt = rVectorField[iBase];
            // The parameter travels in x of the first vector of each block.
            double dArchParam = vBasePt.x;

            // Rail1's start point.
            IwVector3d vRail1StartPt = rVectorField[iBase + 1];

            // Missing sets stay zero, so shorter blocks reduce the Taylor expansion to lower
            // order.
            IwVector3d vRail1StartTan = new(0.0, 0.0, 0.0);
            IwVector3d vRail1StartDer = new(0.0, 0.0, 0.0);
            IwVector3d vRail1Start3rdDer = new(0.0, 0.0, 0.0);

            if (lNumSetsPerSample > 0)
            {
                vRail1StartTan = rVectorField[iBase + 2];
            }

            if (lNumSetsPerSample > 1)
            {
                vRail1StartDer = rVectorField[iBase + 3];
            }

            if (lNumSetsPerSample > 2)
            {
                vRail1Start3rdDer = rVectorField[iBase + 4];
            }

            // End conditions of the cross section from a Taylor expansion at the start.
            IwVector3d vThirdTerm = vRail1Start3rdDer / 6.0;
            // The section end conditions come from P + T + D2/2 + D3/6 at t = 1, as in the other
            // builders.
            IwVector3d vSecondTerm = vRail1StartDer / 2.0;
            IwVector3d vFirstTerm = vRail1StartTan;
            IwVector3d vRail1EndPt = vRail1StartPt + vFirstTerm + vSecondTerm + vThirdTerm;
            IwVector3d vRail1EndTan = vFirstTerm + 2.0 * vSecondTerm + 3.0 * vThirdTerm;
            IwVector3d vRail1EndDer = 2.0 * vSecondTerm + 6.0 * vThirdTerm;
            IwVector3d vRail1End3rdDer = 6.0 * vThirdTerm;

            vDerivArray.ReSet();
            vDerivArray.Add(vRail1StartPt);
            vDerivArray.Add(vRail1EndPt);

            vDerivArray2.ReSet();
            vDerivArray2.Add(vRail1StartTan);
            vDerivArray2.Add(vRail1EndTan);

            vSecondDeriv.ReSet();

            // Degree 3, 5 or 7 matching 4, 6 or 8 end conditions.
            int iDegree = 3;

            if (lNumSetsPerSample > 1)
            {
                iDegree = 5;

                vSecondDeriv.Add(vRail1StartDer);
                vSecondDeriv.Add(vRail1EndDer);

                if (lNumSetsPerSample > 2)
                {
                    iDegree = 7;
                    vSecondDeriv.Add(vRail1Start3rdDer);
                    vSecondDeriv.Add(vRail1End3rdDer);
                }
            }

            IwBSplineCurve.CreateInterpolatingCurve(IwCurveParameterizationType.Uniform,
                                                    3,
                                                    iDegree,
                                                    vDerivArray,
                                                    vDerivArray2,
                                                    vSecondDeriv,
                                                    false,
                                                    out IwBSplineCurve rRail1);

            // Store the corresponding base param.
            vBasePts.Add(dArchParam);

            // Sections are swept in block order, so the field must be ordered along the base
            // curve.
            vRail1s.Add(rRail1);
        }

        // Sweeps the sections with an empty first rail array; a non-success status and a null
        // result are both flagged through IwAssert.
        IwStatus status = IwBSplineSurface.CreateRailsSweeperSurface([], vRail1s, out rpTangentSurface, null);
        if (status != IwStatus.IW_SUCCESS)
        {
            IwAssert.Fails();
        }

        // Flagged through IwAssert; the out parameter may still be null for the caller.
        if (rpTangentSurface is null)
        {
            IwAssert.Fails();
        }
    }

    /// <summary>
    /// Rebuilds the three morph curves from m_vMorphs. Old curves are disposed and cleared first,
    /// so with fewer than two usable morphs the fields stay null and EvaluateMorphs uses the first
    /// morph as a constant. lDegree and eParameterization go straight to the interpolation;
    /// bClosedCurve is honoured only when first and last morphs match.
    /// </summary>
    public void UpdateMorphCurves(IwCurveParameterizationType eParameterization, int lDegree, bool bClosedCurve)
    {
        if (m_pMorphCurveTan is not null)
        {
            // Old curves are disposed and nulled before rebuilding so an early return cannot leave
            // stale curves in use.
            m_pMorphCurveTan.Dispose();
            m_pMorphCurveTan = null;
        }

        if (m_pMorphCurveRot is not null)
        {
            m_pMorphCurveRot.Dispose();
            m_pMorphCurveRot = null;
        }

        if (m_pMorphCurveAccel is not null)
        {
            m_pMorphCurveAccel.Dispose();
            m_pMorphCurveAccel = null;
        }

        // Interpolation needs two records at least.
        if (m_vMorphs.Size < 2)
            return;

        // Fill data points.
        IwTArray<IwVector3d> vTanDataPoints = [];
        // Rotation data points: parameter, rotation around the curve, rotation along the curve.
        IwTArray<IwVector3d> vRotDataPoints = [];
        IwTArray<IwVector3d> vAccelDataPoints = [];

        // Fill data parameters, skipping repeated parameters.
        IwTArray<double> vParameterArray = new(32);
        // A huge starting value, so the first parameter can never count as a repeat.
        double dOne = 1.7976931348623158E+307;
        for (int iii = 0; iii < m_vMorphs.Size; iii++)
        {
            double dParam = m_vMorphs[iii].m_dParameter;

            // Parameters within 1e-6 of the last kept one are skipped with their data; for example
            // 0.5, 0.5000004 and 0.7 keep only 0.5 and 0.7.
            if (Math.Abs(dParam - dOne) < 1.0E-06)
            {
                continue;
            }

            vParameterArray.Add(dParam);
            dOne = dParam;

            // Tangent data point: parameter, tangent length, radius of curvature.
            IwVector3d dTanDataPoint = new(m_vMorphs[iii].m_dParameter, m_vMorphs[iii].m_dTanLength, m_vMorphs[iii].m_dRadiusOfCurvature);
            vTanDataPoints.Add(dTanDataPoint);

            IwVector3d dRotDataPoint = new(m_vMorphs[iii].m_dParameter, m_vMorphs[iii].m_dRotationAroundCurveDeg, m_vMorphs[iii].m_dRotationAlongCurveDeg);
            vRotDataPoints.Add(dRotDataPoint);

            // Acceleration data point; z repeats the parameter.
            IwVector3d dAccelDataPoint = new(m_vMorphs[iii].m_dParameter, m_vMorphs[iii].m_dAccelaration, m_vMorphs[iii].m_dParameter);
            vAccelDataPoints.Add(dAccelDataPoint);
        }

        // Need at least two parameters to interpolate.
        if (vParameterArray.Size < 2)
            return;

        // Test for closed curve and change to open if not definitively closed.
        if (bClosedCurve)
        {
            // Test for closed curve.
            IwVector3d vTest = vTanDataPoints[0];
            // Sums the first-minus-last differences of tangent length and radius; for example
            // first (0,2,5) and last (1,2,5) give 0.
            double dLengthDiff = vTest.y - vTanDataPoints.LastElement.y;
            vTest = vTanDataPoints[0];
            dLengthDiff += vTest.z;
            vTest = vTanDataPoints.LastElement;
            dLengthDiff -= vTest.z;

            vTest = vRotDataPoints[0];
            double dRotAroundDiff = vTest.y - vRotDataPoints.LastElement.y;
            vTest = vRotDataPoints[0];
            dRotAroundDiff += vTest.z;
            vTest = vRotDataPoints.LastElement;
            dRotAroundDiff -= vTest.z;

            // Relative tolerance, 1e-5 times one plus the last point's MaxDimension; a
            // MaxDimension of 9 gives 1e-4.
            double dCloseTanLenTolerance = 1.0E-05 * (1.0 + vTanDataPoints.LastElement.MaxDimension);
            double dCloseRotTolerance = 1.0E-05 * (1.0 + vRotDataPoints.LastElement.MaxDimension);

            // A mismatch in either sum turns off periodic interpolation so it cannot force unequal
            // ends together.
            if (Math.Abs(dLengthDiff) > dCloseTanLenTolerance || Math.Abs(dRotAroundDiff) > dCloseRotTolerance)
                bClosedCurve = false;
        }

        // Interpolate data to create morph curves.
        IwBSplineCurve.InterpolatePoints(vTanDataPoints,
                                           vParameterArray,
                                           lDegree,
                                           null,
                                           null,
                                           bClosedCurve,
                                           eParameterization,
                                           out m_pMorphCurveTan);

        // Rotation curve built on the same parameters, degree and closure as the tangent curve.
        IwBSplineCurve.InterpolatePoints(vRotDataPoints,
                                           vParameterArray,
                                           lDegree,
                                           null,
                                           null,
                                           bClosedCurve,
                                           eParameterization,
                                           out m_pMorphCurveRot);

        // Acceleration curve built the same way, so all three curves share one parameter space.
        IwBSplineCurve.InterpolatePoints(vAccelDataPoints,
                                          vParameterArray,
                                          lDegree,
                                          null,
                                          null,
                                          bClosedCurve,
                                          eParameterization,
                                          out m_pMorphCurveAccel);
    }

    /// <summary>
    /// Orders the input curves into a linked node list and walks it, merging runs of identical or
    /// (when bJoinCurves) tangent-connected curves into groups. Each group becomes one composite
    /// curve and one derivative surface, optionally extended at untangent ends. Neighbouring
    /// surfaces are then either marked for rebuilding when their far edges meet inside, or joined
    /// by an inserted blend surface when their boundaries coincide. Composites and surfaces are
    /// returned index-aligned.
    /// </summary>
    public void ComputeCompositeCrvAndDerivSurf(IwTArray<IwCurve> crCurves,
        double dTolerance,
        bool bJoinCurves,
        bool bJoinTangents,
        IwTArray<IwCurve> rComposites,
        IwTArray<IwSurface> rSurfaces)
    {
        // First clear out the arrays for output.
        rComposites.ReSet();
        // Outputs are cleared, so results from earlier calls are not kept.
        rSurfaces.ReSet();

        IwTList<IwCurveNode> vBasicNodeList = new();

        // Orients and sorts the curves into nodes, recording sameness, tangency and orientation
        // relative to neighbours using tolerance and m_dMaxConnectionAngleDeg.
        IwCurveNode.MakeOrientedAndSortedCurves(dTolerance, 2, m_dMaxConnectionAngleDeg, crCurves, vBasicNodeList);

        IwCurveNode? pFirstNode = vBasicNodeList.FirstNodeInList;
        IwCurveNode? pLastNode = vBasicNodeList.LastNodeInList;

        IwTArray<IwCurveNode> crBasicNodes = [];
        // Flat array of all nodes, used only for counting.
        vBasicNodeList.GetAllNodes(crBasicNodes);

        int nTotalCurves = crBasicNodes.Size;

        // An end node without a curve is not counted.
        bool bNeedStraightPlane = false;
        // A trailing node without a curve is dropped from the count and the last node moves back
        // by one. Only when the last node has a curve is bNeedStraightPlane set, which allows
        // extension and transition work at the list's end.
        if (pLastNode.m_pCurve is not null)
        {
            bNeedStraightPlane = true;
        }
        else
        {
            pLastNode = (IwCurveNode)pLastNode.m_pPrev;
            --nTotalCurves;
        }

        IwCurveNode pCurCurveNode = pFirstNode;

        // Array of all the connected curves.
        IwTArray<IwCurveNode> vConnectedCurveNodes = [];

        // Vector field shared by all curves of the current group; reset after each group.
        IwTArray<IwVector3d> vVectorField2 = [];
        IwTList<IwSurfaceNode> vSurfaceNodes = new();

        int iCurvaturDegree = 3;
        // Vectors per sample: 3 (parameter, point, tangent) for FromParameters, 4 (adding the
        // second derivative) otherwise.
        if (m_eCurvatureType != IwCurvatureType.FromParameters)
        {
            iCurvaturDegree = 4;
        }

        // Each pass collects one group of connected nodes, builds its surface and moves on, until
        // the list wraps or reaches a node without a curve.
        while (true)
        {
            vConnectedCurveNodes.Add(pCurCurveNode);

            // Go on to the next one in the linked list.
            IwCurveNode pNextNode = (IwCurveNode)pCurCurveNode.m_pNext;

            // Identical neighbours are merged into the current group; stopping at the first node
            // keeps a closed chain from looping forever.
            if (pCurCurveNode.m_bIsSameAsNext && pNextNode != pFirstNode)
            {
                // Go to the next node.
                pCurCurveNode = pNextNode;
                // Continues collecting with the next node.
                continue;
            }
            else if (bJoinCurves && pCurCurveNode.m_bIsTangentToNext && pNextNode != pFirstNode)
            {
                // With bJoinCurves, tangent neighbours also join the group.
                pCurCurveNode = pNextNode;
                continue;
            }

            // Longest curve in the group; each curve is sampled relative to it.
            int iCurvesInGroup = vConnectedCurveNodes.Size;
            // The longest curve in the group sets the sample count that shorter curves scale from.
            double dMaxCurveLenInGroup = 0.0;
            for (int ii = 0; ii < iCurvesInGroup; ii++)
            {
                double dCurveLen = vConnectedCurveNodes[ii].m_dCurveLen;
                if (dCurveLen > dMaxCurveLenInGroup)
                    dMaxCurveLenInGroup = dCurveLen;
            }

            IwBSplineCurve? pFirstSurfaceCurve = null;

            double dResizedStartingParam = 0.0;
            bool bTangencyAtStart = false;
            bool bTangencyAtEnd = false;

            for (int ii = 0; ii < iCurvesInGroup; ii++)
            {
                IwCurveNode pNode = vConnectedCurveNodes[ii];

                // Scales the sample count by relative length; for example lengths 10 and 4 with 25
                // samples give about 25 and 10 samples.
                double dScaleFactor = 1.0;

                // Curves won't be zero length, but nodes might be.
                if (pNode.m_dCurveLen > 1.0E-12)
                    dScaleFactor = pNode.m_dCurveLen / dMaxCurveLenInGroup;

                // The last sample is shared with the following curve of the group.
                bool bJoinIfNON_ZERO_STARTING_CURVATUREReally = false;
                // For every curve but the group's last, MakeDerivVectors then emits only
                // iSamplesUsed sets instead of iSamplesUsed + 1.
                if (bJoinCurves && ii < iCurvesInGroup - 1)
                    bJoinIfNON_ZERO_STARTING_CURVATUREReally = true;

                // The node's curve must be a B-spline; the new curve built from it is what gets
                // reversed, reparameterised and joined below.
                IwBSplineCurve pFirstSurfaceCurveCache = new((IwBSplineCurve)pNode.m_pCurve!);
                IwExtent1d extUnrounded = pFirstSurfaceCurveCache.NaturalInterval;

                if (pNode.m_eOrient == IwOrientationType.OppositeOrientation)
                {
                    // Reverses curves stored opposite to the chain direction, so the whole group
                    // runs one way.
                    pFirstSurfaceCurveCache.ReverseParameterization(extUnrounded, ref extUnrounded);
                }

                // Tangency extensions are only considered when tangents are joined and the group
                // does not hold every curve.
                if (bJoinTangents && iCurvesInGroup < nTotalCurves)
                {
                    // The start is extended when the group's first curve is not tangent to its
                    // predecessor and either is not the list's first node or bNeedStraightPlane is
                    // set.
                    if (ii == 0 && !pNode.m_bIsTangentToPrev && (pNode != pFirstNode || bNeedStraightPlane))
                        bTangencyAtStart = true;

                    // The end is extended under the mirrored conditions on the group's last curve.
                    if (ii == iCurvesInGroup - 1 && !pNode.m_bIsTangentToNext && (pNode != pLastNode || bNeedStraightPlane))
                        bTangencyAtEnd = true;
                }

                // Chain the parameter ranges of the group.
                double dResizedEndingParam = dResizedStartingParam + extUnrounded.Length;
                // Chains parameter ranges; for example curves with parameter lengths 3 and 5
                // become [0,3] and [3,8], so the base parameters of their samples increase
                // monotonically.
                IwExtent1d extResized = new(dResizedStartingParam, dResizedEndingParam);
                pFirstSurfaceCurveCache.EditParameterization(extResized);

                // Appends this curve's samples to the group's shared field, using the chained
                // parameters.
                MakeDerivVectors(pFirstSurfaceCurveCache, dScaleFactor, bJoinIfNON_ZERO_STARTING_CURVATUREReally, iCurvaturDegree, vVectorField2);

                if (ii == 0)
                {
                    pFirstSurfaceCurve = pFirstSurfaceCurveCache;
                }
                else
                {
                    // Extends the first curve into the group's composite base curve.
                    pFirstSurfaceCurve!.JoinWith(1, pFirstSurfaceCurveCache, 0, true);
                }

                // The next curve starts where this one ended.
                dResizedStartingParam = dResizedEndingParam;
            }

            // Create the surface from the vectors.
            bool bRuleBlend = false;

            // A ruled surface suffices when a single morph adds no rotation.
            if (m_eTangencyType == IwTangencyType.AlongVector && m_eCurvatureType == IwCurvatureType.FromParameters)
            {
                // Neutral values, overwritten only when exactly one morph exists.
                double dChordLength = 1.0;
                double dRotationAroundCurveInDeg = 0.0;
                double dRotationAlongCurveInDeg = 0.0;
                double dRadiusOfCurvature = 0.0;
                double dAcceleration = 0.0;

                // With a single morph the values are constant along the curve, so evaluating at 0
                // is enough.
                if (m_vMorphs.Size == 1)
                {
                    EvaluateMorphs(0.0, ref dChordLength, ref dRotationAroundCurveInDeg, ref dRotationAlongCurveInDeg, ref dRadiusOfCurvature, ref dAcceleration);

                    if (m_bFlipTangent)
                    {
                        // The along-curve angle is mirrored for a flipped tangent, as in the
                        // builders.
                        dRotationAlongCurveInDeg = -dRotationAlongCurveInDeg;
                    }

                    // With no rotation every tangent is the same fixed vector, so a ruled linear
                    // sweep reproduces the surface.
                    if (dRotationAroundCurveInDeg == 0 && dRotationAlongCurveInDeg == 0)
                        bRuleBlend = true;
                }
            }

            IwBSplineSurface? pSurface = null;

            if (bRuleBlend)
            {
                // Sweeps the composite along the first sample's tangent, which sits at index 2 of
                // the field after the parameter and the point.
                IwBSplineSurface.CreateLinearSweep(pFirstSurfaceCurve!, vVectorField2[2], out pSurface);

                // Default is that tangent direction is U, but we need it in V
                pSurface.SwapUV();
            }
            else
            {
                // General case: sections from the field swept into a surface.
                CreateSurfaceFromDerivVectors(dTolerance, pFirstSurfaceCurve!, iCurvaturDegree, vVectorField2, out pSurface);
            }

            if (bTangencyAtStart || bTangencyAtEnd)
            {
                // Extensions reach half the composite's approximate length.
                double dDist = 0.5 * pFirstSurfaceCurve!.ApproximateLength(pFirstSurfaceCurve.NaturalInterval, 5);
                IwBSplineSurface? pTempSurface = null;
                if (bTangencyAtStart)
                {
                    // Extends at the U minimum with first-order ruled continuity; the old surface
                    // is disposed and replaced.
                    pSurface.CreateExtendedSurface(IwSrfParamType.UDirection, IwParameterSide.MinimumSide, dDist, IwContinuityType.GeometricContinuity1Ruled, out pTempSurface);

                    pSurface.Dispose();
                    pSurface = pTempSurface;
                }

                if (bTangencyAtEnd)
                {
                    // Same extension at the U maximum, applied to the already extended surface
                    // when both flags are set.
                    pSurface.CreateExtendedSurface(IwSrfParamType.UDirection, IwParameterSide.MaximumSide, dDist, IwContinuityType.GeometricContinuity1Ruled, out pTempSurface);

                    pSurface.Dispose();
                    pSurface = pTempSurface;
                }
            }

            // Tangency flags stored as 0 or 1 in the surface node.
            int bFirst = 0;
            int bLast = 0;

            if (bTangencyAtStart)
            {
                bFirst = 1;
            }

            if (bTangencyAtEnd)
            {
                bLast = 1;
            }

            IwCurve? pIsoCurve = null;
            IwExtent2d extSurfaceDomain = pSurface.NaturalUVDomain;

            // The iso curve at maximum v is the surface's far edge, used to compare neighbours.
            pSurface.CreateIsoParametricCurve(IwSrfParamType.VDirection, extSurfaceDomain.Max.y, 1.0E-02, out pIsoCurve);

            // Node keeps the base curve, surface, far-edge curve and extension flags for the
            // neighbour pass.
            IwSurfaceNode pSurfaceNode = new(pFirstSurfaceCurve!,
                                             pSurface,
                                             pIsoCurve!.GetNURBS(true),
                                             bFirst,
                                             bLast);

            vSurfaceNodes.Append(pSurfaceNode);

            // Composite and surface are added together so that both outputs stay index-aligned.
            rComposites.Add(pFirstSurfaceCurve!);

            rSurfaces.Add(pSurface);

            // Clears the shared field and group for the next pass.
            vVectorField2.ReSet();
            vConnectedCurveNodes.ReSet();

            pCurCurveNode = pNextNode;

            // Stops at a node without a curve or when the walk returns to the first node.
            if (pCurCurveNode.m_pCurve is null || pCurCurveNode == pFirstNode)
                break;
        }

        // A single surface has no neighbours to connect.
        if (rSurfaces.Size == 1)
            return;

        IwTArray<IwSurfaceNode> vAllSurfaceNodes = [];
        vSurfaceNodes.GetAllNodes(vAllSurfaceNodes);
        // The last node is handled only when bNeedStraightPlane is set.
        IwSurfaceNode? pLastSurfaceNode = vSurfaceNodes.LastNodeInList;

        // Definition used for the transition surfaces between neighbours.
        IwDerivSurfDefinition pTrajectoryDefinition = new();
        // Definition used to build cross surfaces for the blends: 100 intervals with third-order
        // surface derivatives.
        pTrajectoryDefinition.m_lNumSamples = 100;
        pTrajectoryDefinition.m_eCurvatureType = IwCurvatureType.G3FromSurface;

        // Insertion index into the outputs. Each inserted blend and each processed node advances
        // it, so blends land between their neighbours: A,B,C with a blend X after A becomes
        // A,X,B,C, and the next blend goes to index 3.
        int bFirstSpot = 1;
        for (int ii = 0; ii < vAllSurfaceNodes.Size; ii++)
        {
            IwSurfaceNode pNode = vAllSurfaceNodes[ii];
            // The neighbour whose far edge is compared with this node's.
            IwSurfaceNode pNext = (IwSurfaceNode)pNode.m_pNext;

            // The last node connects on to the next only when bNeedStraightPlane is set.
            if (pNode == pLastSurfaceNode && !bNeedStraightPlane)
                break;

            IwBSplineCurve pIsoVMaxCurve = pNode.m_pIsoVMaxCurve;
            IwBSplineCurve pNextIsoVMaxCurve = pNext.m_pIsoVMaxCurve;

            IwExtent1d extIsoVMaxCurve = pIsoVMaxCurve.NaturalInterval;
            IwExtent1d extNextIsoVMaxCurve = pNextIsoVMaxCurve.NaturalInterval;

            IwSolutionArray vSolutionArray = new(16);

            // Only open, non-degenerate far-edge curves are compared.
            if (pIsoVMaxCurve.IsDegenerate() == false && pIsoVMaxCurve.IsClosed(extIsoVMaxCurve) == false)
            {
                // Closest pair of points between this far edge and the next one.
                pIsoVMaxCurve.GlobalCurveSolve(extIsoVMaxCurve,
                                               pNextIsoVMaxCurve,
                                               extNextIsoVMaxCurve,
                                               IwSolverOperationType.Minimize,
                                               dTolerance,
                                               null,
                                               null,
                                               IwSolutionRequestedType.Single,
                                               vSolutionArray);

                if (vSolutionArray.Size < 1)
                {
                    IwAssert.Fails();
                }

                IwSolution pSolution = vSolutionArray[0];
                double dSolution0 = pSolution.m_vStart[0];
                double dSolution1 = pSolution.m_vStart[1];

                // A closest pair away from both curves' ends means the edges meet in their
                // interiors, so both nodes are marked with connection 1 for rebuilding.
                if (pNode.m_lConnectionToNext == 0)
                {
                    if (extIsoVMaxCurve.IsValueOnBoundary(dSolution0) == false || extNextIsoVMaxCurve.IsValueOnBoundary(dSolution1) == false)
                    {
                        pNode.m_lConnectionToNext = 1;
                        pNext.m_lConnectionToPrev = 1;
                    }
                }

                // Connected edges get no blend; they are rebuilt in the final loop instead.
                if (pNode.m_lConnectionToNext == 1)
                {
                    IwVector3d vEval0;
                    IwVector3d vEval1;
                    pIsoVMaxCurve.EvaluatePoint(dSolution0, out vEval0);
                    pNextIsoVMaxCurve.EvaluatePoint(dSolution1, out vEval1);
                    IwVector3d vMergedIsoPoints = 0.5 * (vEval0 + vEval1);
                }
                else
                {
                    // Otherwise the neighbouring surfaces may be blended across their shared
                    // boundary.
                    IwBSplineSurface pTangentSurface = pNode.m_pTangentSurface;
                    IwBSplineSurface pNextTangentSurface = pNext.m_pTangentSurface;

                    IwExtent2d extTangent = pTangentSurface.NaturalUVDomain;
                    IwExtent2d extNextTangent = pNextTangentSurface.NaturalUVDomain;

                    // Boundary curves of the two tangent surfaces that meet.
                    IwCurve? pBoundaryCurve = null;
                    // This surface's U-maximum boundary meets the next surface's U-minimum
                    // boundary.
                    pTangentSurface.CreateIsoParametricCurve(IwSrfParamType.UDirection,
                                                             extTangent.Max.x,
                                                             1.0E-02,
                                                             out pBoundaryCurve);

                    IwCurve? pNextBoundaryCurve = null;
                    pNextTangentSurface.CreateIsoParametricCurve(IwSrfParamType.UDirection,
                                                                 extNextTangent.Min.x,
                                                                 1.0E-02,
                                                                 out pNextBoundaryCurve);

                    IwSolutionArray vCoincidenceArray = new(16);
                    bool bCoincident;
                    // A blend is only built when the two boundary curves coincide within
                    // tolerance.
                    pBoundaryCurve!.GlobalCoincidenceChecker(pBoundaryCurve.NaturalInterval,
                                                             pNextBoundaryCurve!,
                                                             pNextBoundaryCurve!.NaturalInterval,
                                                             dTolerance,
                                                             out bCoincident,
                                                             vCoincidenceArray);

                    if (bCoincident)
                    {
                        IwBSplineSurface? pCrossSurface = null;
                        // Cross-derivative surfaces along each boundary supply the G2 conditions
                        // for the blend.
                        pTrajectoryDefinition.CreateIsoDerivativeSurface(pBoundaryCurve,
                                                                         null,
                                                                         pTangentSurface,
                                                                         null,
                                                                         dTolerance,
                                                                         pCrossSurface);

                        IwBSplineSurface? pNextCrossSurface = null;
                        pTrajectoryDefinition.CreateIsoDerivativeSurface(pNextBoundaryCurve,
                                                                         null,
                                                                         pNextTangentSurface,
                                                                         null,
                                                                         dTolerance,
                                                                         pNextCrossSurface);

                        IwTArray<IwBlendSection> vBlendSections = [];

                        // Each blend section pairs a boundary curve with its cross surface, in V,
                        // with second-order continuity and a flipped tangent direction.
                        IwBlendSection pSection1Class = new(pBoundaryCurve,
                                                            pCrossSurface,
                                                            IwSrfParamType.VDirection,
                                                            true);

                        pSection1Class.CrossBoundaryType = IwCrossBoundaryType.GeometricContinuity2;
                        pSection1Class.FlipSurfaceTangentDirectionFlag = true;
                        vBlendSections.Add(pSection1Class);

                        IwBlendSection pSection2Class = new(pNextBoundaryCurve,
                                                            pNextCrossSurface,
                                                            IwSrfParamType.VDirection,
                                                            true);

                        pSection2Class.CrossBoundaryType = IwCrossBoundaryType.GeometricContinuity2;
                        pSection2Class.FlipSurfaceTangentDirectionFlag = true;
                        vBlendSections.Add(pSection2Class);

                        IwBlendSurface pBlendSurf = new(dTolerance);
                        // One rail step with uniform adaptive interpolation.
                        pBlendSurf.SetNumberRailSteps(1);
                        pBlendSurf.SetSurfaceInterpolation(IwSurfaceInterpolationType.UniformAddaptive);
                        pBlendSurf.SetBlendType(0);

                        int lNumCrossSections = 1;
                        int lNumRailSteps = 1;
                        bool bConvex = true;
                        double dFirstUV = 1.0;

                        IwBSplineSurface? pTooManySurface2Simplify = null;
                        // Interpolates the two sections into the transition surface.
                        pBlendSurf.InterpolateCurves(vBlendSections,
                                                    lNumCrossSections,
                                                    lNumRailSteps,
                                                    bConvex,
                                                    dFirstUV,
                                                    out pTooManySurface2Simplify);

                        // UV for pSurface is flipped by default.
                        pTooManySurface2Simplify.SwapUV();

                        // The blend gets a point curve at the end of the base curve.
                        IwBSplineCurve pBaseCurve = pNode.m_pBaseCurve;
                        // The blend's companion curve is a point at the end of this node's base
                        // curve.
                        IwVector3d vRoundedPoint = new();
                        IwExtent1d extBaseCurve = pBaseCurve.NaturalInterval;
                        pBaseCurve.EvaluatePoint(extBaseCurve.Max, out vRoundedPoint);

                        IwBSplineCurve? pZeroCurve = null;
                        // A degree-2 point curve, so rComposites keeps one entry per surface after
                        // insertion.
                        IwBSplineCurve.CreatePointCurve(vRoundedPoint, 2, out pZeroCurve);

                        // Inserted right after the current surface and its composite, keeping the
                        // two outputs aligned.
                        rSurfaces.InsertAt(bFirstSpot, pTooManySurface2Simplify);
                        rComposites.InsertAt(bFirstSpot, pZeroCurve);
                        bFirstSpot++;
                    }
                }

                bFirstSpot++;
            }
        }

        // Rebuild the surfaces connected to a neighbour.
        for (int ii = 0; ii < vAllSurfaceNodes.Size; ii++)
        {
            // Rebuild pass over every surface node.
            IwSurfaceNode pCurNode = vAllSurfaceNodes[ii];
            IwBSplineSurface pTangentSurface = pCurNode.m_pTangentSurface;
            IwBSplineCurve pBaseCurve = pCurNode.m_pBaseCurve;
            IwBSplineCurve pIsoVMaxCurve = pCurNode.m_pIsoVMaxCurve;
            // Only surfaces marked as meeting a neighbour are rebuilt.
            if (pCurNode.m_lConnectionToPrev == 1 || pCurNode.m_lConnectionToNext == 1)
            {
                int nSamples = this.m_lNumSamples;
                // Rebuilds the tangent surface in place from its base curve and far edge.
                my_recreate_surface(pTangentSurface,
                                    pBaseCurve,
                                    pIsoVMaxCurve,
                                    dTolerance,
                                    nSamples);
            }
            // Each node's far-edge curve is disposed after use, whether or not its surface was
            // rebuilt.
            pIsoVMaxCurve.Dispose();
        }
    }

    /// <summary>
    /// Samples a curve at equal parameter steps and appends, for every sample, the base parameter,
    /// the point on the curve, the cross tangent and, when requested, the cross second derivative.
    /// </summary>
    public void MakeDerivVectors(
    IwCurve pBaseCurve,
    double dSamplingRatio,
    bool bSkipLastSet,
    int lNumVectors,
    IwTArray<IwVector3d> rVectorField)
    {
        // Samples a curve at equal fractions and appends one block per sample to rVectorField:
        // parameter in x, point, cross tangent, and a second-derivative guess when lNumVectors is
        // 4. The tangent rules, morph scaling and rotations mirror CreateDerivativeSurface's
        // curve-only path, and the block layout matches what CreateSurfaceFromDerivVectors reads.
        IwExtent1d extUnroundedBase = pBaseCurve.NaturalInterval;

        // Truncates towards zero; for example 0.39 × 25 = 9.75 gives 9 intervals.
        int iSamplesUsed = (int)(dSamplingRatio * this.m_lNumSamples);

        // AlongVector with a single morph and no rotation produces identical tangents, so two
        // intervals suffice.
        if (this.m_eTangencyType == IwTangencyType.AlongVector)
        {
            if (this.m_eCurvatureType == IwCurvatureType.FromParameters)
            {
                if (this.m_vMorphs.Size == 1)
                {
                    double dChordLength = 1.0;
                    double dRotationAroundCurveInDeg = 0.0;
                    double dRotationAlongCurveInDeg = 0.0;
                    double dRadiusOfCurvature = 0.0;
                    double dAcceleration = 0.0;

                    this.EvaluateMorphs(0.0, ref dChordLength, ref dRotationAroundCurveInDeg, ref dRotationAlongCurveInDeg, ref dRadiusOfCurvature, ref dAcceleration);
                    // Without rotation two samples are enough.
                    if (dRotationAroundCurveInDeg == 0.0 && dRotationAlongCurveInDeg == 0.0)
                        iSamplesUsed = 2;
                }
            }
        }

        // We at least need two divisions to make lines.
        if (iSamplesUsed < 2)
            iSamplesUsed = 2;

        // Derivative sets after the parameter and point.
        int lNumSetsPerSample = lNumVectors - 2;

        // Periodic curves get their last sample replaced by the first.
        bool bPeriodic = pBaseCurve.IsPeriodic(extUnroundedBase);
        double dOriginalFirstValue = 0.0;

        int nTotalSamples = iSamplesUsed;
        // The step is based on the interval count; the extra closing sample is added only when the
        // last set is not skipped.
        double dStep = 1.0 / iSamplesUsed;
        if (bSkipLastSet == false)
            nTotalSamples++;

        // Curvature direction of the previous sample.
        IwVector3d vLastCurvature = new(0.0, 0.0, 0.0);

        for (int iii = 0; iii < nTotalSamples; iii++)
        {
            // Fraction along the curve, from 0 up to 1 or one step short of 1.
            double dSample = iii * dStep;

            double dUnrounded = extUnroundedBase.Evaluate(dSample);

            // The unreplaced parameter is packed into x before any periodic replacement.
            IwVector3d vUnroundedBasePointForInitField = new(dUnrounded, 0.0, 0.0);

            if (iii == 0)
                dOriginalFirstValue = dUnrounded;
            else
            {
                // On a periodic curve the last sample repeats the first one.
                if (bPeriodic && iii == iSamplesUsed)
                {
                    // Reached only when the last set is not skipped; the point then equals the
                    // first one.
                    dUnrounded = dOriginalFirstValue;
                }
            }

            // Slots for the point and first through third derivatives.
            IwVector3d[] vDerivArray = new IwVector3d[4];

            try
            {
                // Order 3 evaluation fills all four slots.
                pBaseCurve.EvaluateGeometric(dUnrounded, 3, true, vDerivArray);
            }
            catch
            {
                if (this.m_pTangentReference is not null)
                {
                    // Try to use the tangent reference curve.
                    IwExtent1d extTanRef = this.m_pTangentReference.NaturalInterval;
                    // The tangent reference is sampled at the same fraction of its own interval
                    // and supplies all derivatives.
                    m_pTangentReference.EvaluateGeometric(extTanRef.Evaluate(dSample), 3, true, vDerivArray);
                }
                else
                {
                    // Without a reference, only the curvature slot receives the z axis.
                    vDerivArray[2] = new IwVector3d(0.0, 0.0, 1.0);
                }
            }

            // Negated second derivative as the curvature direction, kept consistent with the
            // previous sample.
            vDerivArray[2] *= -1.0;

            if (iii > 0)
            {
                // Keep a consistent curvature direction between samples.
                if (vDerivArray[2].Dot(vLastCurvature) < 0.0)
                {
                    vDerivArray[2] *= -1.0;
                }
            }

            // Saved for the next sample's direction check.
            vLastCurvature = vDerivArray[2];

            IwVector3d vForPoint = default;
            // The point is evaluated separately from the derivative array, so it is always the
            // base curve's point even when the reference curve supplied the derivatives.
            pBaseCurve.EvaluatePoint(dUnrounded, out vForPoint);

            IwVector3d vBaseTanVector = new();
            // Chooses the raw tangent direction; its length is normalised afterwards.
            switch (m_eTangencyType)
            {
                case IwTangencyType.AlongVector:
                    // The user vector is used as is.
                    vBaseTanVector = m_vVector;
                    break;

                case IwTangencyType.PerpendicularToVector:
                    // Perpendicular to both the curve tangent and m_vVector.
                    vBaseTanVector = vDerivArray[1] * m_vVector;
                    break;

                case IwTangencyType.ParallelToCurvature:
                    // The curvature direction, with a perpendicular fallback on straight parts.
                    vBaseTanVector = vDerivArray[2];
                    if (vBaseTanVector.LengthSquared() < 1.0E-24)
                    {
                        vBaseTanVector = vDerivArray[1] * m_vVector;
                    }
                    break;

                case IwTangencyType.PerpendicularToCurvature:
                    if (vDerivArray[2].LengthSquared() < 1.0E-24)
                    {
                        // The fallback is written back into the curvature slot so that it also
                        // becomes the curvature vector used below.
                        vDerivArray[2] = vDerivArray[1] * m_vVector;
                    }

                    // Curvature × tangent, perpendicular to both.
                    vBaseTanVector = vDerivArray[2] * vDerivArray[1];
                    break;

                case IwTangencyType.G1FromCurve:
                    if (m_pTangentReference is not null)
                    {
                        IwVector3d vDirectionToCurvTangent = new();
                        IwExtent1d tempExtTangentRef = this.m_pTangentReference.NaturalInterval;
                        // Sampled at the same fraction of the reference's interval, not at the
                        // same parameter.
                        m_pTangentReference.EvaluatePoint(tempExtTangentRef.Evaluate(dSample), out vDirectionToCurvTangent);
                        // Points from the base point to the reference point.
                        vBaseTanVector = vDirectionToCurvTangent - vForPoint;
                    }
                    break;

                // These types leave the tangent zero on this curve-only path.
                case IwTangencyType.NoTangency:
                    break;

                case IwTangencyType.EdgeSurface1:
                    break;

                case IwTangencyType.EdgeSurface2:
                    break;

                default:
                    break;
            }

            double dTanScaleFactor = 1.0;
            double dTwirlingDegrees = 0.0;
            double dCrossingDegrees = 0.0;
            double dRadiusOfCurvature = 0.0;
            double dAcceleration = 0.0;

            if (m_vMorphs.Size > 0)
                EvaluateMorphs(dSample, ref dTanScaleFactor, ref dTwirlingDegrees, ref dCrossingDegrees, ref dRadiusOfCurvature, ref dAcceleration);

            // Scales the tangent to dTanScaleFactor; a zero tangent gets factor 0 rather than a
            // division by zero. For example length 4 with scale 2 gives 0.5.
            double dCorrectorZero = vBaseTanVector.LengthSquared() > 1.0E-24 ? dTanScaleFactor / vBaseTanVector.Length() : 0.0;

            vBaseTanVector *= dCorrectorZero;

            if (m_bFlipTangent)
            {
                vBaseTanVector *= -1.0;
                // Mirrors the crossing angle with the flipped tangent.
                dCrossingDegrees *= -1.0;
            }

            IwVector3d vCalcCurvature;
            // PerpendicularToCurvature keeps the curve's curvature; other types use tangent × base
            // tangent as the curvature direction.
            if (m_eTangencyType == IwTangencyType.PerpendicularToCurvature)
            {
                vCalcCurvature = vDerivArray[2];
            }
            else
            {
                vCalcCurvature = vBaseTanVector * vDerivArray[1];
            }

            // With a reference curve the curvature radius is the distance to it.
            if (m_eCurvatureType == IwCurvatureType.G2FromCurve && m_pCurvatureReference is not null)
            {
                IwVector3d vRefarenceCurveDeriv = new();
                m_pCurvatureReference.EvaluatePoint(dUnrounded, out vRefarenceCurveDeriv);

                // The distance to the reference becomes the radius, replacing the morph radius.
                dRadiusOfCurvature = vRefarenceCurveDeriv.DistanceBetween(vDerivArray[0]);

                // Points the curvature towards the reference curve.
                if ((vRefarenceCurveDeriv - vDerivArray[0]).Dot(vCalcCurvature) < 0.0)
                {
                    vCalcCurvature *= -1.0;
                }
            }

            // User flip applied after the reference orientation.
            if (m_bFlipCurvature)
                vCalcCurvature *= -1.0;

            if (vCalcCurvature.LengthSquared() > 1.0E-24)
            {
                // Unit direction before scaling by 1/radius.
                vCalcCurvature.Unitize();
            }

            // A radius below 1e-12 leaves the unit direction unscaled; for example radius 5 gives
            // magnitude 0.2.
            if (dRadiusOfCurvature > 1.0E-12)
            {
                vCalcCurvature /= dRadiusOfCurvature;
            }

            // Crossing rotation about the curvature axis when the angle and axis are not
            // negligible.
            if (Math.Abs(dCrossingDegrees) > 1.0E-12)
            {
                // Test for case where curvature vector is small.
                if (vCalcCurvature.LengthSquared() > 1.0E-24)
                {
                    // Unit axis copy, so the curvature vector itself keeps its 1/radius length.
                    IwVector3d vAxis = vCalcCurvature;
                    vAxis.Unitize();
                    IwAxis2Placement Tmat = new(false);
                    Tmat.RotateAboutAxisDegrees(dCrossingDegrees, vAxis);
                    Tmat.TransformPoint(vBaseTanVector, out vBaseTanVector);
                }
            }

            // Twirl angle in degrees.
            double dOpTanangle = dTwirlingDegrees;
            if (Math.Abs(dTwirlingDegrees) > 1.0E-12)
            {
                // Rotate about the base curve tangent.
                if (vDerivArray[1].LengthSquared() > 1.0E-24)
                {
                    // Rotates the tangent about the unit curve tangent.
                    vDerivArray[1].Unitize();
                    IwAxis2Placement Tmat = new(false);
                    Tmat.RotateAboutAxisDegrees(dOpTanangle, vDerivArray[1]);
                    Tmat.TransformPoint(vBaseTanVector, out vBaseTanVector);
                }
            }

            // Put base curve vector onto init field.
            rVectorField.Add(vUnroundedBasePointForInitField);
            // Block layout: parameter vector, point, tangent and an optional second-derivative
            // guess.
            rVectorField.Add(vForPoint);

            // A 3-vector layout gives a tangent only; a 4-vector layout adds the guess.
            if (lNumSetsPerSample > 0)
            {
                rVectorField.Add(vBaseTanVector);
            }

            if (lNumSetsPerSample > 1)
            {
                // Holds |T|² despite the name; the guess is |T|²·curvature plus a tenth of the
                // acceleration along T. For example |T| = 2 and radius 4 give a curvature part of
                // length 1.
                double dDistSquared = vBaseTanVector.Length();
                dDistSquared *= dDistSquared;
                IwVector3d vGuess = dDistSquared * vCalcCurvature;
                vGuess += vBaseTanVector * dAcceleration / 10.0;
                rVectorField.Add(vGuess);
            }
        }
    }

    /// <summary>
    /// Samples a curve lying on a surface and appends, for every sample, the base parameter,
    /// the point on the curve, the cross tangent along the surface and the higher cross derivatives.
    /// </summary>
    public void MakeDerivVectors(
        IwSurface pBaseSurface,
        double dApproximationTol,
        double dSamplingRatio,
        IwCurve pBaseCurve,
        IwCurve? pOptUVCurve,
        bool bUseBinormal,
        IwOrientationType eCurveOrient,
        IwVector3d rTanStart,
        IwVector3d rTanEnd,
        bool bSkipLastSet,
        int lNumVectors,
        IwTArray<IwVector3d> rVectorField)
    {
        // Samples a curve lying on pBaseSurface at tessellation parameters and appends one block
        // per sample to rVectorField: parameter in x, point, cross tangent in the surface, and
        // surface higher derivatives. The tangent comes from a target curve, from UV directions
        // blended between rTanStart and rTanEnd, from normal × curve tangent, or from the nearer
        // iso direction. The surface's point testing is switched off during sampling and restored
        // afterwards.
        IwAssert.NotNull(pBaseCurve);
        IwAssert.NotNull(pBaseSurface);

        // UV domain searched by every point solve.
        IwExtent2d extUnroundedSurfaceDomain = pBaseSurface!.NaturalUVDomain;
        IwExtent1d extUnroundedBase = pBaseCurve!.NaturalInterval;

        // UV direction of rTanStart, set at the first emitted sample.
        IwVector2d vUVTanStart = new();
        IwVector2d vUVTanEnd = new();

        // Solution buffer reused by every global solve.
        IwSolutionArray arrSolutions = new(4);

        // The end UV direction is only needed for the interpolated-tangent mode.
        if (bUseBinormal == false)
        {
            if (m_eSurfaceTangencyType != IwSurfaceTangencyType.AlongSurfaceIso)
            {
                IwVector2d vUVForTan = new();

                // UV of the end of the curve.
                if (pOptUVCurve is not null)
                {
                    // With a UV curve, its end point is the end UV directly.
                    IwVector3d vPtOnCurve3d = new();
                    pOptUVCurve.EvaluatePoint(extUnroundedBase.Max, out vPtOnCurve3d);
                    vUVForTan.Set(vPtOnCurve3d.x, vPtOnCurve3d.y);
                }
                else
                {
                    IwVector3d vPtOnCurv = new();
                    pBaseCurve.EvaluatePoint(extUnroundedBase.Max, out vPtOnCurv);

                    // Now we want to drop this onto the surface.
                    pBaseSurface.GlobalPointSolve(extUnroundedSurfaceDomain,
                                                 IwSolverOperationType.Minimize,
                                                 vPtOnCurv,
                                                 dApproximationTol,
                                                 null,
                                                 IwSolutionRequestedType.Single,
                                                 arrSolutions);

                    // No projection is flagged through IwAssert; element 0 is read anyway.
                    if (arrSolutions.Size < 1)
                    {
                        IwAssert.Fails();
                    }

                    vUVForTan.Set(arrSolutions[0].m_vStart[0], arrSolutions[0].m_vStart[1]);
                }

                // UV direction of the end tangent.
                pBaseSurface.DropVector(vUVForTan,
                                        true,
                                        true,
                                        rTanEnd,
                                        out vUVTanEnd);
            }
        }

        // The first sample is only used when the field is empty.
        bool bUseStartingTangent = false;

        // The first tessellation sample is emitted only into an empty field; otherwise it is
        // skipped.
        if (rVectorField.Size == 0)
        {
            bUseStartingTangent = true;
        }

        // At least two intervals, scaled by dSamplingRatio.
        int iSamplesUsed = (int)(dSamplingRatio * this.m_lNumSamples);

        if (iSamplesUsed < 2)
        {
            iSamplesUsed = 2;
        }

        // Derivative sets after the parameter and point.
        int lNumSetsPerSample = lNumVectors - 2;

        // A periodic curve has its last sample replaced by the first.
        bool bClosedCurve = pBaseCurve.IsPeriodic(extUnroundedBase);
        double dOriginalFirstValue = 0.0;

        // Shared first-pass flag: the target-curve branch uses it to decide bNeedToFixTangent, the
        // iso branch to measure the iso angles.
        bool bFirstPass = true;
        double dAngleUmax = 0.0;
        double dAngleVmax = 0.0;

        // Point testing is disabled on the surface cache and restored in the finally block, even
        // when an exception leaves the loop.
        IwSurfaceCacheRef pBaseData = IwSurface.GetSurfaceCacheRef(pBaseSurface);
        bool bPointTesting = pBaseData.PointTestEnabled;
        pBaseData.PointTestEnabled = false;

        try
        {
            // Tessellation parameters replace equal steps, so samples follow the curve's shape.
            IwTArray<double> vFirstParameterArray = new(200);
            IwTArray<IwVector3d> vFirstPointArray = new(200);
            // Tessellates with a hundredfold looser tolerance, with iSamplesUsed as the sample
            // count argument.
            pBaseCurve.Tessellate(extUnroundedBase,
                                  dApproximationTol * 100.0,
                                  20.0,
                                  iSamplesUsed,
                                  vFirstParameterArray,
                                  vFirstPointArray);

            if (eCurveOrient == IwOrientationType.OppositeOrientation)
            {
                // Opposite orientation walks the parameters from the far end.
                vFirstParameterArray.ReverseArray(0, vFirstParameterArray.Size);
            }

            // Previous sample's UV, used as the seed of a local solve.
            IwVector2d vUVPrev = new();
            bool bScrewIt = false;
            // Decided once, on the first target-curve pass, and kept for every later sample.
            bool bNeedToFixTangent = false;
            bool bFlipNormal = false;
            // Once set at the first emitted sample, bFlipNormal is applied to every later sample
            // too.
            for (int iii = 0; iii < vFirstParameterArray.Size; iii++)
            {
                // Skips the shared start when appending to an existing field.
                if ((bUseStartingTangent == false) && (iii == 0))
                    continue;

                // True for the first emitted sample: index 0, or 1 when index 0 was skipped.
                bool bFirstSet = iii == 0 || (bUseStartingTangent == false && iii == 1);

                // Tessellation parameter of this sample, possibly reversed.
                double dUnrounded = vFirstParameterArray[iii];

                IwVector3d vUnroundedBasePointForInitField = new(dUnrounded, 0.0, 0.0);

                double dSample;
                // Converts the parameter to a fraction for the morphs; for example 3 in [2,6]
                // gives 0.25.
                extUnroundedBase.Inversion(dUnrounded, out dSample);

                // Store the original first value.
                if (iii == 0)
                    dOriginalFirstValue = dUnrounded;
                else
                {
                    // On a periodic curve the last sample repeats the first one.
                    if (bClosedCurve && iii == (vFirstParameterArray.Size - 1))
                    {
                        // Closes a periodic curve exactly.
                        dUnrounded = dOriginalFirstValue;
                    }
                }

                // Get modifier values from the morphs.
                double dTanScaleFactor = 1.0;
                // Neutral morph defaults.
                double dTwirlingDegrees = 0.0;
                double dCrossingDegrees = 0.0;
                double dRadiusOfCurvature = 0.0;
                double dAcceleration = 0.0;

                if (m_vMorphs.Size > 0)
                    EvaluateMorphs(dSample, ref dTanScaleFactor, ref dTwirlingDegrees, ref dCrossingDegrees, ref dRadiusOfCurvature, ref dAcceleration);

                // Point and tangent on the base curve.
                IwVector3d[] vDerivOnBaseCurve = new IwVector3d[2];
                // Point and tangent of the base curve.
                pBaseCurve.Evaluate(dUnrounded, 1, true, vDerivOnBaseCurve);
                IwVector3d vForPoint = vDerivOnBaseCurve[0];

                IwVector2d vUV12 = new();

                if (pOptUVCurve is not null)
                {
                    IwVector3d vPtOnCurve3d = new();
                    // A supplied UV curve gives the UV directly.
                    pOptUVCurve.EvaluatePoint(dUnrounded, out vPtOnCurve3d);
                    vUV12.Set(vPtOnCurve3d.x, vPtOnCurve3d.y);
                }
                else
                {
                    bool bFound = false;
                    IwSolution pSolution = default;
                    // After the first sample, a local solve from the previous UV is tried first.
                    if (bScrewIt)
                    {
                        pBaseSurface.LocalPointSolve(extUnroundedSurfaceDomain,
                                                     IwSolverOperationType.Minimize,
                                                     vForPoint,
                                                     vUVPrev,
                                                     out bFound,
                                                     ref pSolution);
                    }

                    // Falls back to a global solve when the local one fails or its residual
                    // exceeds the tolerance.
                    if (bFound == false || pSolution.m_vStart.m_dSolutionValue > dApproximationTol)
                    {
                        pBaseSurface.GlobalPointSolve(extUnroundedSurfaceDomain,
                                                     IwSolverOperationType.Minimize,
                                                     vForPoint,
                                                     dApproximationTol,
                                                     null,
                                                     IwSolutionRequestedType.Single,
                                                     arrSolutions);

                        if (arrSolutions.Size < 1)
                        {
                            IwAssert.Fails();
                        }

                        pSolution = arrSolutions[0];
                    }

                    vUV12.x = pSolution.m_vStart[0];
                    vUV12.y = pSolution.m_vStart[1];
                    // Seed for the next sample's local solve.
                    vUVPrev = vUV12;
                    bScrewIt = true;
                }

                IwVector3d vSurfaceNormal = new();
                // Normal at the sample, used for the in-surface direction.
                pBaseSurface.EvaluateNormal(vUV12, true, true, out vSurfaceNormal);

                // Surface curve tangent is the cross product of the surface normal and the base curve tangent.
                IwVector3d vNormalTimesCurveTan = vSurfaceNormal * vDerivOnBaseCurve[1];
                // A vanishing cross product triggers a re-evaluation of the tangent with the third
                // argument false, and the product is recomputed.
                if (vNormalTimesCurveTan.LengthSquared() < 1.0E-24)
                {
                    pBaseCurve.Evaluate(dUnrounded, 1, false, vDerivOnBaseCurve);
                    vNormalTimesCurveTan = vSurfaceNormal * vDerivOnBaseCurve[1];
                }

                // Orient along the start tangent on the first pass.
                if (bFirstSet)
                {
                    // At the first sample the side is chosen to agree with rTanStart; the choice
                    // persists for the rest of the curve.
                    if (rTanStart.Dot(vNormalTimesCurveTan) < 0.0)
                        bFlipNormal = true;
                }

                if (bFlipNormal)
                    vNormalTimesCurveTan *= -1.0;

                IwVector2d vUVIso = new();
                // Length correction for tangents that are not perpendicular to the curve; it stays
                // 1 except in the interpolated mode.
                double dScaleTanFactorForferTrautonable = 1.0;
                IwVector3d vSurfaceTan;

                // Target-curve mode points the tangent at m_pTangentReference projected into the
                // tangent plane; m_pTangentReference must not be null here.
                if (m_eSurfaceTangencyType == IwSurfaceTangencyType.UseTargetCurve)
                {
                    // grab tangent on target curve
                    IwVector3d vOnRailCurve = new();
                    // Sampled at the same parameter as the base curve.
                    m_pTangentReference!.EvaluatePoint(dUnrounded, out vOnRailCurve);

                    IwVector3d vTanToRailCurve = vOnRailCurve - vForPoint;

                    // Project it onto the tangent plane of the surface.
                    IwGeometryUtilities.VectorProjectToPlane(vTanToRailCurve,
                                                             vSurfaceNormal,
                                                             out vSurfaceTan);

                    // Lengths before and after projection decide the corrections below.
                    double dPlanarLen = vSurfaceTan.Length();
                    double dResultLen = vTanToRailCurve.Length();

                    // A projection shorter than a tenth of the full vector is stretched back to
                    // the full length; for example length 10 projected to 0.5 is scaled by 20.
                    if (dPlanarLen < dResultLen / 10)
                    {
                        if (vSurfaceTan.LengthSquared() > 1.0E-24)
                        {
                            vSurfaceTan = vSurfaceTan * dResultLen / dPlanarLen;
                        }
                    }

                    // For twirls between 60 and 300 degrees the length may be set to twice the
                    // normal component; for example a normal component of 3 gives length 6.
                    if (dTwirlingDegrees > 60.0 && dTwirlingDegrees < 300.0)
                    {
                        double dDotter = Math.Abs(vTanToRailCurve.Dot(vSurfaceNormal));
                        if (bFirstPass)
                        {
                            bFirstPass = false;
                            // Fix-up is needed when the normal component exceeds a tenth of the
                            // in-plane length, decided at the first such sample.
                            bNeedToFixTangent = dDotter > vSurfaceTan.Length() / 10.0;
                        }

                        if (bNeedToFixTangent)
                            vSurfaceTan = vSurfaceTan * (2.0 * dDotter) / vSurfaceTan.Length();
                    }

                    // Uses dPlanarLen from before the stretch: below a thirtieth, the direction
                    // falls back to normal × tangent at full length.
                    if (dPlanarLen < dResultLen / 30)
                    {
                        vSurfaceTan = vNormalTimesCurveTan;
                        vSurfaceTan.Unitize();
                        vSurfaceTan *= dResultLen;
                    }
                    else if (vSurfaceTan.Dot(vNormalTimesCurveTan) < 0.0)
                        vSurfaceTan *= -1.0;

                    // For the tangent vector we need its UV representation for when we do the loft
                    pBaseSurface.DropVector(vUV12,
                                            true,
                                            true,
                                            vSurfaceTan,
                                            out vUVIso);

                    // UV and 3D tangents are both doubled; because the scale factor later is
                    // skipped for target curves, this length is kept.
                    double dFirstScale = 2.0;
                    vUVIso *= dFirstScale;
                    vSurfaceTan *= dFirstScale;
                }
                else if (!bUseBinormal && m_eSurfaceTangencyType != IwSurfaceTangencyType.AlongSurfaceIso)
                {
                    // Interpolated mode: the first emitted sample uses rTanStart and records its
                    // UV direction as the interpolation start.
                    if (bFirstSet)
                    {
                        vSurfaceTan = rTanStart;

                        pBaseSurface.DropVector(vUV12,
                                                true,
                                                true,
                                                vSurfaceTan,
                                                out vUVTanStart);

                        // UV direction of this sample.
                        vUVIso = vUVTanStart;
                    }
                    else
                    {
                        // Interpolate between the start and end UV directions.
                        vUVIso = vUVTanStart + dSample * (vUVTanEnd - vUVTanStart);
                        // Blend normalised unless it vanishes.
                        if (vUVIso.LengthSquared() > 1.0E-24)
                        {
                            vUVIso.Unitize();
                        }

                        pBaseSurface.Evaluate1stDerivatives(vUV12,
                                                            true,
                                                            true,
                                                            out _,
                                                            out IwVector3d vDerivGuess,
                                                            out IwVector3d vDeriv2uv);

                        // Maps the blended UV direction to 3D.
                        vSurfaceTan = vDerivGuess * vUVIso.x + vDeriv2uv * vUVIso.y;
                    }

                    // Factor 1/cos of the angle to normal × tangent, so the part perpendicular to
                    // the curve keeps the target length; for example 60 degrees gives 2.
                    vNormalTimesCurveTan.AngleBetweenInRadians(vSurfaceTan, out double dAngleBetween);
                    double dCOS = Math.Cos(dAngleBetween);
                    dScaleTanFactorForferTrautonable = 1.0 / dCOS;
                }
                else
                {
                    // Binormal and iso modes start from normal × tangent.
                    vSurfaceTan = vNormalTimesCurveTan;

                    // UV form of that direction, needed for the higher derivatives.
                    pBaseSurface.DropVector(vUV12,
                                            true,
                                            true,
                                            vSurfaceTan,
                                            out vUVIso);

                    // Iso mode snaps the tangent to the u or v derivative, whichever is closer in
                    // angle.
                    if (m_eSurfaceTangencyType == IwSurfaceTangencyType.AlongSurfaceIso)
                    {
                        // Align the tangent with the closer iso direction of the surface.
                        pBaseSurface.Evaluate1stDerivatives(vUV12, true, true, out _, out IwVector3d vSomeDeriv1, out IwVector3d vSomeDeriv2);

                        // The u-or-v choice is made once, at the first pass; later samples only
                        // pick the sign.
                        if (bFirstPass)
                        {
                            bFirstPass = false;

                            vNormalTimesCurveTan.AngleBetweenInRadians(vSomeDeriv1, out dAngleUmax);
                            // Angles are folded to at most 90 degrees so the direction's sign does
                            // not matter; for example 120 becomes 60.
                            if (dAngleUmax > Math.PI / 2.0)
                                dAngleUmax = Math.PI - dAngleUmax;

                            vNormalTimesCurveTan.AngleBetweenInRadians(vSomeDeriv2, out dAngleVmax);
                            if (dAngleVmax > Math.PI / 2.0)
                                dAngleVmax = Math.PI - dAngleVmax;
                        }

                        // The closer iso direction wins; its sign is chosen to agree with normal ×
                        // tangent.
                        if (dAngleUmax < dAngleVmax)
                        {
                            if (vSomeDeriv1.Dot(vNormalTimesCurveTan) < 0.0)
                            {
                                vUVIso.x = -1.0;
                                vUVIso.y = 0.0;
                                vSurfaceTan = -vSomeDeriv1;
                            }
                            else
                            {
                                vUVIso.x = 1.0;
                                vUVIso.y = 0.0;
                                vSurfaceTan = vSomeDeriv1;
                            }
                        }
                        else
                        {
                            if (vSomeDeriv2.Dot(vNormalTimesCurveTan) < 0.0)
                            {
                                vSurfaceTan = -vSomeDeriv2;
                                vUVIso.x = 0.0;
                                vUVIso.y = -1.0;
                            }
                            else
                            {
                                vSurfaceTan = vSomeDeriv2;
                                vUVIso.x = 0.0;
                                vUVIso.y = 1.0;
                            }
                        }
                    }
                }

                // With a tangent reference curve the length is the distance to it.
                if (this.m_pTangentReference is not null)
                {
                    // A tangent reference sets the length to the distance itself, with no factor
                    // of three here.
                    IwVector3d vCurvatureTanPoint = new();
                    this.m_pTangentReference.EvaluatePoint(dUnrounded, out vCurvatureTanPoint);

                    dTanScaleFactor = vForPoint.DistanceBetween(vCurvatureTanPoint);
                }

                double dScaleFactor = 1.0;
                // The target-curve length is already final, so it is not rescaled.
                if (m_eSurfaceTangencyType != IwSurfaceTangencyType.UseTargetCurve)
                {
                    // Scales the tangent to dTanScaleFactor.
                    dScaleFactor = dTanScaleFactor / vSurfaceTan.Length();
                }

                // The UV direction gets the same scaling, so the higher derivatives match the 3D
                // tangent length.
                vSurfaceTan = vSurfaceTan * dScaleFactor * dScaleTanFactorForferTrautonable;
                vUVIso = vUVIso * dScaleFactor * dScaleTanFactorForferTrautonable;

                if (m_bFlipTangent)
                {
                    vSurfaceTan *= -1.0;
                    vUVIso *= -1.0;
                    // Mirrors the crossing angle with the flip.
                    dCrossingDegrees *= -1.0;
                }

                IwVector3d vDerivStart = new(0.0, 0.0, 0.0);
                IwVector3d vDerivEnd = new(0.0, 0.0, 0.0);
                // Surface higher derivatives along the scaled UV direction.
                if (lNumSetsPerSample > 1)
                {
                    pBaseSurface.ComputeHigherOrderDerivs(vUV12,
                                                          vUVIso,
                                                          out vDerivStart,
                                                          out vDerivEnd);

                    // G2 layouts drop the third derivative.
                    if (lNumSetsPerSample == 2)
                        vDerivEnd.Set(0.0, 0.0, 0.0);
                }

                // Take care of crossing degrees first.
                IwVector3d vCrossAxis = vSurfaceTan * vDerivOnBaseCurve[1];
                // The crossing axis is perpendicular to the tangent and the curve; the rotation is
                // skipped when it vanishes.
                if (vCrossAxis.LengthSquared() > 1.0E-24)
                {
                    IwVector3d vAxisNTimesCT = vCrossAxis;
                    vAxisNTimesCT.Unitize();
                    IwAxis2Placement Tmat = new(false);
                    Tmat.RotateAboutAxisDegrees(dCrossingDegrees, vAxisNTimesCT);
                    Tmat.TransformPoint(vSurfaceTan, out vSurfaceTan);
                }

                // Rotating around the base curve tangent.
                double dDegreesSurfNormal = dTwirlingDegrees;

                // The twirl rotation; any exception inside it is swallowed and leaves the tangent
                // unrotated.
                try
                {
                    // Unit curve tangent as the twirl axis.
                    vDerivOnBaseCurve[1].Unitize();
                    IwVector3d vRotationAxis = vDerivOnBaseCurve[1];
                    // For target curves the axis is projected perpendicular to the tangent before
                    // use.
                    if (m_eSurfaceTangencyType == IwSurfaceTangencyType.UseTargetCurve)
                    {
                        IwVector3d vTanDir = vSurfaceTan;
                        vTanDir.Unitize();
                        IwGeometryUtilities.VectorProjectToPlane(vRotationAxis, vTanDir, out vRotationAxis);
                        vRotationAxis.Unitize();
                    }

                    IwAxis2Placement Tmat2 = new(false);

                    // Opposite orientation reverses the twirl so it keeps the same sense along the
                    // reversed walk.
                    if (eCurveOrient == IwOrientationType.OppositeOrientation)
                    {
                        Tmat2.RotateAboutAxisDegrees(-dDegreesSurfNormal, vRotationAxis);
                    }
                    else
                    {
                        Tmat2.RotateAboutAxisDegrees(dDegreesSurfNormal, vRotationAxis);
                    }

                    // Applies the twirl to the cross tangent.
                    Tmat2.TransformPoint(vSurfaceTan, out vSurfaceTan);
                }
                catch
                {
                }

                // Same block layout as the curve-only overload.
                rVectorField.Add(vUnroundedBasePointForInitField);
                rVectorField.Add(vForPoint);

                if (lNumSetsPerSample > 0)
                {
                    rVectorField.Add(vSurfaceTan);
                }

                if (lNumSetsPerSample > 1)
                {
                    rVectorField.Add(vDerivStart);
                }

                if (lNumSetsPerSample > 2)
                {
                    rVectorField.Add(vDerivEnd);
                }
            }
        }
        finally
        {
            // Replace on way out.
            pBaseData.PointTestEnabled = bPointTesting;
        }
    }

    /// <summary>
    /// Rebuilds a tangent surface from its base curve and the iso curve at its far edge.
    /// </summary>
    public static void my_recreate_surface(IwBSplineSurface pSurface,
                                           IwBSplineCurve pBaseCurve,
                                           IwBSplineCurve pIsoVMaxCurve,
                                           double dTolerance,
                                           int lNumSamples)
    {
        // Rebuilds pSurface with first-order sections that run from the base curve to the far-edge
        // curve at equal fractions; each cross tangent is the vector between the two points, so
        // every section ends exactly on the edge. The new NURBS data overwrites pSurface in place.
        IwExtent1d extBaseCurve = pBaseCurve.NaturalInterval;
        IwExtent1d extIsoVMaxCurve = pIsoVMaxCurve.NaturalInterval;
        // lNumSamples must be positive; lNumSamples + 1 sections are built.
        double dStep = 1.0 / lNumSamples;
        IwTArray<IwVector3d> vVectorField = new();

        for (int ii = 0; ii <= lNumSamples; ii++)
        {
            double dSample = ii * dStep;
            // The last fraction is pinned to exactly 1.
            if (ii == lNumSamples)
                dSample = 1.0;

            double dBaseParam = extBaseCurve.Evaluate(dSample);

            IwVector3d vBasePoint = new();
            pBaseCurve.EvaluatePoint(dBaseParam, out vBasePoint);

            IwVector3d vIsoPoint = new();
            pIsoVMaxCurve.EvaluatePoint(extIsoVMaxCurve.Evaluate(dSample), out vIsoPoint);

            // With no higher terms, the section runs from the base point to the edge point.
            IwVector3d vCrossTangent = vIsoPoint - vBasePoint;

            // Layout of three vectors: parameter, point, tangent.
            vVectorField.Add(new IwVector3d(dBaseParam, 0.0, 0.0));
            vVectorField.Add(vBasePoint);
            vVectorField.Add(vCrossTangent);
        }

        IwBSplineSurface? pNewSurface = null;
        // Three vectors per sample give cubic sections.
        CreateSurfaceFromDerivVectors(dTolerance, pBaseCurve, 3, vVectorField, out pNewSurface);

        IwNurbsSurface pNurbs = pNewSurface!.NurbPointer;
        // Copies the new geometry into the caller's surface object.
        pSurface.SetFromNurbs(pNurbs);
    }

    #endregion
}

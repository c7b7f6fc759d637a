using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.SolidsSharp.Construction
{
    /// <summary>Class for setting up and executing a multisurface blend.</summary>
    /// <remarks>
    ///  <para>  Note that surfaces that are to be blended should generally all be defined 
    ///  with respect to the same 2-d coordinate space.  That is, each surface should point up.  
    ///  In addition, the surfaces should be positioned so that their properly oriented edges 
    ///  join each other.  To accomplish this, surfaces can be transformed or reversed using 
    ///  <see cref="IwBSplineSurface.CreateTransformed">IwBSplineSurface.CreateTransformed</see> 
    ///  and <see cref="IwSurface.InvertUV">IwSurface.InvertUV</see>.
    ///  </para>
    ///  <para>
    ///  The algorithm used is to pre-store a series of surfaces, parameterizations for each 
    ///  one for each one that it joins with, and normal information for each one.  A
    ///  cross-boundary blend is chosen that has smoothly varying normal influences from each 
    ///  of the surfaces being blended.  Note that this requires that each boundary of each 
    ///  surface be associated with the geometry that it is supposed to join.
    ///  </para>
    /// </remarks>
    public class IwSurfaceBlendExec : IwAObject
    {
        // member variables ==============================================
        /// <summary>Storage of all the input surfaces.</summary>
        public IwTArray<IwSurface> m_vSurfaces = new IwTArray<IwSurface>();

        /// <summary>Storage of blend sides for each surface. </summary>
        public IwTArray<IwBlendingSurface> m_vSurfaceBlends = new IwTArray<IwBlendingSurface>();

        /// <summary>Stores definition of blends to create. </summary>
        public IwTArray<IwBlendDefinition> m_vBlendDefs = new IwTArray<IwBlendDefinition>();

        /// <summary>Tolerance for determining whether points on two blend boundaries match. </summary>
        public double m_dTolerance;

        /// <summary>Method for blending. </summary>
        public IwCrossBoundaryType m_eCrossBoundaryType;

        /// <summary>Distance to step off a surface boundary. </summary>
        public double m_dStepOffDist;

        /// <summary>Blending derivative strength. </summary>
        public double m_dBlendStrength;

        /// <summary>Constructor</summary>
        /// <param name="dTolerance">point comparison tolerance</param>
        /// <param name="dStepOffDist">approximate curve distance to step off an input surface</param>
        /// <param name="dBlendStrength">strength of the parameterization along an interpolated curve</param>
        /// <param name="eCrossBoundaryType">blending method</param>
        /// <param name="crSurfaces">array of surfaces to search for matching boundaries</param>
        public IwSurfaceBlendExec(double dTolerance, double dStepOffDist, double dBlendStrength,
            IwCrossBoundaryType eCrossBoundaryType, IwTArray<IwSurface> crSurfaces)
        {
            m_dTolerance = dTolerance;
            m_dStepOffDist = dStepOffDist;
            m_dBlendStrength = dBlendStrength;
            m_eCrossBoundaryType = eCrossBoundaryType;

            // Only the surfaces passed in get a blending wrapper; the index i ties each wrapper to
            // its slot in m_vSurfaces, so the two arrays must stay aligned.
            int nSurfaces = m_vSurfaces.Append(crSurfaces);

            for (int i = 0; i < m_vSurfaces.Size; i++)
            {
                IwBlendingSurface pSurfaceBlend = new IwBlendingSurface(this, i);
                m_vSurfaceBlends.Add(pSurfaceBlend);
            }
        }

        /// <summary>Create a single, interpolating blend between two sides of surfaces.</summary>
        /// <param name="pSide1">side 1</param>
        /// <param name="pSide2">side 2</param>
        /// <param name="pBlendSurface">surface blend object used to construct the blend</param>
        /// <param name="rpNewSurface">returned new surface created</param>
        public void BlendTwoSides(IwSideStepOff pSide1, IwSideStepOff pSide2,
            IwBlendSurface pBlendSurface,
            out IwSurface rpNewSurface)
        {
            rpNewSurface = null;

            IwBlendSection pCurve1 = pSide1.CreateBlendSection(true);
            IwBlendSection pCurve2 = pSide2.CreateBlendSection(false);

            // store the user's requested cross boundary type
            pCurve1.CrossBoundaryType = m_eCrossBoundaryType;
            pCurve2.CrossBoundaryType = m_eCrossBoundaryType;

            IwTArray<IwBlendSection> vCurves = new IwTArray<IwBlendSection>();

            Teltazo.SolidsSharp.Surface.IwBSplineSurface pNewSurface = null;
            vCurves.Add(pCurve1);
            vCurves.Add(pCurve2);

            int lCrossCurveOrder = 1;
            int lAlongCurveOrder = 1;
            bool bTransposeSurface = true;

            // Working on a copy leaves the caller's blend settings untouched, so the auto-orient
            // change below does not leak back.
            IwBlendSurface pWorkingBlendSurface = new IwBlendSurface(pBlendSurface);
            // Tangent orientation is already fixed by the outward flag on side 1 and the inward
            // flag on side 2, so automatic reorientation is turned off.
            pWorkingBlendSurface.SetAutoOrientTangents(false);
            pWorkingBlendSurface.InterpolateCurves(vCurves, lCrossCurveOrder,
                lAlongCurveOrder, bTransposeSurface,
                m_dBlendStrength, out pNewSurface);

            // On failure the out value stays null, and callers test for that.
            if (pNewSurface != null)
            {
                rpNewSurface = pNewSurface;
            }
        }

        /// <summary>Check surfaces and create any blend sides where boundaries match.</summary>
        public void CreateSideBlendsForEachSurface()
        {
            // for each blend surface, search for other blend surface boundaries that match, and create IwSideStepOffs
            for (int i = 0; i < m_vSurfaceBlends.Size; i++)
            {
                IwBlendingSurface pSurfaceBlend1 = m_vSurfaceBlends[i];

                // Starting j at i tests each unordered pair once and also tests a surface against
                // itself, so two edges of one surface that meet can be blended; same-boundary
                // pairs are rejected inside the test.
                for (int j = i; j < m_vSurfaceBlends.Size; j++)
                {
                    IwBlendingSurface pSurfaceBlend2 = m_vSurfaceBlends[j];

                    pSurfaceBlend1.TestForAndAddSideBlend(pSurfaceBlend2,
                        m_dStepOffDist, m_dTolerance);
                }
            }
        }

        /// <summary>Trim already blended surfaces along a fixed u,v (straight) line in parameter space.</summary>
        public void CreateTrimmedSurfaces()
        {
            // Each surface is trimmed at the step-off parameters of all its sides, so step-off
            // parameters must be set before this runs.
            for (int i = 0; i < m_vSurfaceBlends.Size; i++)
            {
                IwBlendingSurface pSurfaceBlend = m_vSurfaceBlends[i];
                pSurfaceBlend.CreateTrimmedSurface();
            }
        }

        /// <summary>Create an interpolating surface blends for each blend definition.</summary>
        /// <param name="pBlendSurface">surface blend object to use</param>
        public void CreateSurfaceBlends(IwBlendSurface pBlendSurface)
        {
            for (int i = 0; i < m_vBlendDefs.Size; i++)
            {
                IwBlendDefinition pBlendDef = m_vBlendDefs[i];

                // Each definition must hold exactly two sides, one from each boundary of the
                // match.
                if (pBlendDef.m_vSides.Size != 2)
                {
                    IwAssert.Fails();
                }

                // create NURBS curve approximations to the input surface edges to be blended
                IwSideStepOff pSide1 = pBlendDef.m_vSides[0];
                IwSideStepOff pSide2 = pBlendDef.m_vSides[1];

                // Side 1 is built with an outward field and side 2 with an inward one, so both
                // tangent fields point the same way across the gap.
                IwBlendSection pCurve1 = pSide1.CreateBlendSection(true);
                IwBlendSection pCurve2 = pSide2.CreateBlendSection(false);

                // store the user's requested cross boundary type
                pCurve1.CrossBoundaryType = m_eCrossBoundaryType;
                pCurve2.CrossBoundaryType = m_eCrossBoundaryType;

                IwTArray<IwBlendSection> vCurves = new IwTArray<IwBlendSection>();
                Teltazo.SolidsSharp.Surface.IwBSplineSurface pNewSurface = null;
                vCurves.Add(pCurve1);
                vCurves.Add(pCurve2);

                int lCrossCurveOrder = 1;
                int lAlongCurveOrder = 1;
                bool bTransposeSurface = true;

                IwBlendSurface pWorkingBlendSurface = new IwBlendSurface(pBlendSurface);
                pWorkingBlendSurface.SetAutoOrientTangents(false);
                pWorkingBlendSurface.InterpolateCurves(vCurves, lCrossCurveOrder,
                    lAlongCurveOrder, bTransposeSurface, m_dBlendStrength,
                    out pNewSurface);

                // A definition whose interpolation failed keeps an empty surface list, and the
                // corner pass later skips it.
                if (pNewSurface != null)
                {
                    pBlendDef.m_vBlendSurfaces.Add(pNewSurface);
                }
            }
        }

        /// <summary>Construct blends where 3 surfaces interact.</summary>
        /// <param name="pBlendSurface">surface blend object to use.</param>
        public void CreateCornerBlends(IwBlendSurface pBlendSurface)
        {
            // there may be blend cross sections that are at locations where 3 surfaces interact.  
            // The bad thing about these blends is that the boundaries they are of are not necessarily 
            // isoparameteric lines.  So some sort of approximation needs to go here.  
            // It is assumed that the previous blend definitions have been created.  
            // First, create surface blends for each source surface boundary that does not have a similar match
            IwTArray<IwSideStepOff> vSides = new IwTArray<IwSideStepOff>();

            for (int i = 0; i < m_vBlendDefs.Size; i++)
            {
                IwBlendDefinition pBlendDef = m_vBlendDefs[i];

                // Only definitions with exactly one blend surface feed the corner search, so
                // failed or split blends take no part in it.
                if (pBlendDef.m_vBlendSurfaces.Size == 1)
                {
                    // it has 2 candidate sides.
                    IwSurface pSurface = pBlendDef.m_vBlendSurfaces[0];

                    // The new wrapper's index equals the current size, and the surface is appended
                    // right after, so the index points at this blend surface in m_vSurfaces.
                    int dummySurfaceBlendIndex = m_vSurfaceBlends.Size;
                    IwBlendingSurface pSurfaceBlend = new IwBlendingSurface(this, dummySurfaceBlendIndex);
                    m_vSurfaceBlends.Add(pSurfaceBlend);
                    m_vSurfaces.Add(pSurface);

                    // Boundaries 0 and 1 are taken as the two edges of the blend surface that run
                    // across the gap and can meet other blends at a corner.
                    IwSurfaceIsoBoundary vIsoBoundaryV0 = new IwSurfaceIsoBoundary(pSurface, m_dTolerance, 0);
                    IwSurfaceIsoBoundary vIsoBoundaryV1 = new IwSurfaceIsoBoundary(pSurface, m_dTolerance, 1);
                    IwSideStepOff pSide0 = new IwSideStepOff(pSurfaceBlend, null, vIsoBoundaryV0);
                    IwSideStepOff pSide1 = new IwSideStepOff(pSurfaceBlend, null, vIsoBoundaryV1);

                    vSides.Add(pSide0);
                    vSides.Add(pSide1);
                }
            }

            while (vSides.Size > 0)
            {
                // Taking from the end and removing first keeps the start side out of its own
                // search; FindAdjoiningCornerSides also removes any side it matches.
                IwSideStepOff vStartSide = vSides.LastElement;
                vSides.RemoveLast();

                IwSideStepOff pMatchMin;
                IwSideStepOff pMatchMax;
                bool bMinStartToStart;
                bool bMaxEndToEnd;
                IwSideStepOff pFourthSide;

                FindAdjoiningCornerSides(vStartSide, vSides, out pMatchMin, out bMinStartToStart,
                    out pMatchMax, out bMaxEndToEnd, out pFourthSide);

                if (pMatchMin != null && pMatchMax != null)
                {
                    // see if they are on the same surface. if so, make sure they're not on adjoining sides. 
                    // When this blend has occurred, it will always be flat.  Check the middle points of 
                    // these curves - if they're within tolerance, skip it.
                    IwSurface pSurface0 = pMatchMin.m_pOwningBlend.Surface;
                    // Both lines read pMatchMin, so pSurface0 and pSurface1 are always equal and
                    // the midpoint test below runs for every match.
                    IwSurface pSurface1 = pMatchMin.m_pOwningBlend.Surface;

                    if (pSurface0 == pSurface1)
                    {
                        IwVector3d vMidPoint0 = new IwVector3d();
                        IwVector3d vMidPoint1 = new IwVector3d();
                        pMatchMin.NormalizedEvaluatePoint(.5, out vMidPoint0);
                        pMatchMax.NormalizedEvaluatePoint(.5, out vMidPoint1);
                        double dDist = vMidPoint0.DistanceBetween(vMidPoint1);

                        // Matching sides whose midpoints coincide are taken to describe the same
                        // curve, and no corner blend is made for them.
                        if (dDist < m_dTolerance)
                        {
                            continue;
                        }
                    }

                    // matches found - create a blend
                    double dAdjustedParameter;

                    // A percent offset of 0.0 puts the step-off on the boundary itself, so the
                    // corner blend starts right at the edges of the existing blends.
                    pMatchMin.m_vBoundary.ComputePercentOffsetIsoParameter(0.0, out dAdjustedParameter);
                    pMatchMin.m_dUVStepOffParameter = dAdjustedParameter;

                    pMatchMax.m_vBoundary.ComputePercentOffsetIsoParameter(0.0, out dAdjustedParameter);
                    pMatchMax.m_dUVStepOffParameter = dAdjustedParameter;

                    IwSurface pNewSurface;
                    BlendTwoSides(pMatchMin, pMatchMax, pBlendSurface, out pNewSurface);

                    if (pNewSurface != null)
                    {
                        // The new definition registers itself in m_vBlendDefs in its constructor;
                        // it holds a surface but no sides.
                        IwBlendDefinition pNewDef = new IwBlendDefinition(this);
                        pNewDef.m_vBlendSurfaces.Add(pNewSurface);
                    }
                }
            }
        }

        /// <summary>This function actually finds the adjoining surface isoparameter sides.</summary>
        /// <param name="pStartSide">start side to search for connections to other sides</param>
        /// <param name="rSides">already computed sides</param>
        /// <param name="rpMatchMin">connecting curve side at start</param>
        /// <param name="rbMinStartToStart">true if the start of the connecting side meets the start of the start side</param>
        /// <param name="rpMatchMax">connecting curve side at end</param>
        /// <param name="rbMaxEndToEnd">true if the end of the connecting side meets the end of the start side</param>
        /// <param name="rpFourthSide">the other side (the one not involved in start or end connections)</param>
        public void FindAdjoiningCornerSides(IwSideStepOff pStartSide, IwTArray<IwSideStepOff> rSides,
            out IwSideStepOff rpMatchMin, out bool rbMinStartToStart,
            out IwSideStepOff rpMatchMax, out bool rbMaxEndToEnd, out IwSideStepOff rpFourthSide)
        {
            rpFourthSide = null;
            rpMatchMin = null;
            rpMatchMax = null;
            rbMaxEndToEnd = false;
            rbMinStartToStart = false;

            // evaluate start side
            IwVector3d vStartStart = new IwVector3d();
            IwVector3d vStartEnd = new IwVector3d();

            pStartSide.NormalizedEvaluatePoint(0.0, out vStartStart);
            pStartSide.NormalizedEvaluatePoint(1.0, out vStartEnd);

            // These two starting values are far apart, so with no match the fourth-side search
            // still runs.
            IwVector3d vMinNonMatch = new IwVector3d(300, 300, 300);
            IwVector3d vMaxNonMatch = new IwVector3d(100, 100, 100);

            // find match at start
            for (int i = 0; i < rSides.Size; i++)
            {
                IwSideStepOff pSide = rSides[i];

                IwVector3d vSideStart = new IwVector3d();
                IwVector3d vSideEnd = new IwVector3d();
                pSide.NormalizedEvaluatePoint(0.0, out vSideStart);
                pSide.NormalizedEvaluatePoint(1.0, out vSideEnd);

                if (vSideStart.DistanceBetween(vStartStart) < m_dTolerance)
                {
                    rbMinStartToStart = true;
                    rpMatchMin = pSide;
                    // The matched side is removed from the caller's list, so it cannot be matched
                    // again at the end or by a later start side.
                    rSides.RemoveAt(i);

                    vMinNonMatch = vSideEnd;

                    break;
                }

                // Either end of a candidate may touch the start point; the flag records which, and
                // the far end becomes the reference for the fourth side.
                if (vSideEnd.DistanceBetween(vStartStart) < m_dTolerance)
                {
                    rbMinStartToStart = false;
                    rpMatchMin = pSide;
                    rSides.RemoveAt(i);

                    vMinNonMatch = vSideStart;

                    break;
                }
            }

            // find match at end
            for (int i = 0; i < rSides.Size; i++)
            {
                IwSideStepOff pSide = rSides[i];

                IwVector3d vSideStart = new IwVector3d();
                IwVector3d vSideEnd = new IwVector3d();
                pSide.NormalizedEvaluatePoint(0.0, out vSideStart);
                pSide.NormalizedEvaluatePoint(1.0, out vSideEnd);

                // Start-to-end is reported as false and end-to-end as true, so the flag tells
                // whether the two sides run in the same direction.
                if (vSideStart.DistanceBetween(vStartEnd) < m_dTolerance)
                {
                    rbMaxEndToEnd = false;
                    rpMatchMax = pSide;
                    rSides.RemoveAt(i);

                    vMaxNonMatch = vSideEnd;

                    break;
                }

                if (vSideEnd.DistanceBetween(vStartEnd) < m_dTolerance)
                {
                    rbMaxEndToEnd = true;
                    rpMatchMax = pSide;
                    rSides.RemoveAt(i);

                    vMaxNonMatch = vSideStart;

                    break;
                }
            }

            // If the far ends of the two matches coincide, the corner is three-sided and no fourth
            // side is searched.
            if (vMinNonMatch.DistanceBetween(vMaxNonMatch) > m_dTolerance)
            {
                // find the fourth side
                for (int i = 0; i < rSides.Size; i++)
                {
                    IwSideStepOff pSide = rSides[i];

                    IwVector3d vSideStart = new IwVector3d();
                    IwVector3d vSideEnd = new IwVector3d();
                    pSide.NormalizedEvaluatePoint(0.0, out vSideStart);
                    pSide.NormalizedEvaluatePoint(1.0, out vSideEnd);

                    // The fourth side is matched only against the far end of the start match, not
                    // against the far end of the end match.
                    if (vSideStart.DistanceBetween(vMinNonMatch) < m_dTolerance)
                    {
                        rpFourthSide = pSide;
                        rSides.RemoveAt(i);
                        return;
                    }

                    if (vSideEnd.DistanceBetween(vMinNonMatch) < m_dTolerance)
                    {
                        rpFourthSide = pSide;
                        rSides.RemoveAt(i);
                        return;
                    }
                }
            }
        }
    }
}

using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.SolidsSharp.Construction
{
    /// <summary>A surface that participates in multi-surface blending.</summary>
    public class IwBlendingSurface : IwAObject
    {
        // member variables ==============================================
        /// <summary>An input surface receiving a blend.</summary>
        public IwSurfaceBlendExec m_pExec;

        /// <summary>Index number in the list of surfaces to be blended.</summary>
        public int m_lIndex;

        /// <summary>Trimmed surface, if trimming is necessary.</summary>
        public IwSurface m_pTrimmedSurface;

        // composition classes ===========================================
        public IwTArray<IwSideStepOff> m_vSides = new IwTArray<IwSideStepOff>();

        /// <summary>Initializing constructor.</summary>
        /// <param name="pExec">blend exec object</param>
        /// <param name="lIndex">index of blend surface</param>
        public IwBlendingSurface(IwSurfaceBlendExec pExec, int lIndex)
        {
            m_pExec = pExec;
            m_lIndex = lIndex;
            m_pTrimmedSurface = null;
        }

        /// <summary>Test this surface with another.</summary>
        /// <remarks>
        ///  <para>
        ///  This method initializes a sidestepoff and a blend definition, and adds them if 
        ///  they are relevant.  Otherwise they are discarded.
        ///  </para>
        /// </remarks>
        /// <param name="pOtherSurfaceBlend">blend surface to compare this to</param>
        /// <param name="dStepOffDist">approximate distance to step off from a surface</param>
        /// <param name="dTolerance">nearness check</param>
        public void TestForAndAddSideBlend(IwBlendingSurface pOtherSurfaceBlend,
            double dStepOffDist, double dTolerance)
        {
            IwSurface pSurface0 = Surface;
            IwSurface pSurface1 = pOtherSurfaceBlend.Surface;

            // Boundaries 0 to 3 are the four iso sides of each surface; all 16 pairs are tested.
            for (int i = 0; i < 4; i++)
            {
                IwSurfaceIsoBoundary vIsoBoundaryA =
                    new IwSurfaceIsoBoundary(pSurface0, dTolerance, i);

                for (int j = 0; j < 4; j++)
                {
                    IwSurfaceIsoBoundary vIsoBoundaryB =
                        new IwSurfaceIsoBoundary(pSurface1, dTolerance, j);

                    // if not the same boundary, test for a match, the add a blend definition
                    if ((pSurface0 != pSurface1) || (i != j))
                    {
                        if (vIsoBoundaryA.AreMatchingBoundaries(vIsoBoundaryB))
                        {
                            IwBlendDefinition pBlendDef = new IwBlendDefinition(m_pExec);

                            // add the side to the set of blend sides
                            IwSideStepOff pSide0 = new IwSideStepOff(this, pBlendDef, vIsoBoundaryA);
                            IwSideStepOff pSide1 = new IwSideStepOff(pOtherSurfaceBlend, pBlendDef, vIsoBoundaryB);

                            // if the transition is already smooth, dispose of these sides...
                            if (pSide0.IsSmoothTransition(pSide1, 5))
                            {
                                // RemoveLast works only because the definition and the two sides
                                // were the last items added to each list; any add in between would
                                // remove the wrong entry.
                                m_pExec.m_vBlendDefs.RemoveLast();
                                pBlendDef.Dispose();

                                // When both sides are on this same surface, both were appended to
                                // this m_vSides, and the second RemoveLast takes the other one off
                                // the same list.
                                m_vSides.RemoveLast();
                                pSide0.Dispose();

                                pOtherSurfaceBlend.m_vSides.RemoveLast();
                                pSide1.Dispose();
                            }
                            else
                            {
                                double dTemp;

                                // The step-off parameter lies about dStepOffDist along the surface
                                // from the boundary and is sampled at 5 points.
                                vIsoBoundaryA.ComputeOffsetIsoParameter(dStepOffDist, 5, out dTemp);
                                double dParameter0 = dTemp;

                                vIsoBoundaryB.ComputeOffsetIsoParameter(dStepOffDist, 5, out dTemp);
                                double dParameter1 = dTemp;

                                pSide0.m_dUVStepOffParameter = dParameter0;
                                pSide1.m_dUVStepOffParameter = dParameter1;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>Get the blend surface this refers to.</summary>
        public IwSurface Surface
        {
            get
            {
                // The surface is found by index each time, so growing m_vSurfaces does not change
                // this wrapper's surface.
                return m_pExec.m_vSurfaces[m_lIndex];
            }
        }

        /// <summary>Trim already created blends.</summary>
        /// <remarks>This method is called to trim blends along a fixed u,v (straight) line 
        /// in parameter space.</remarks>
        public void CreateTrimmedSurface()
        {
            IwSurface pSurface = Surface;

            IwExtent2d vUVDom = pSurface.NaturalUVDomain;

            IwVector2d vMin = vUVDom.Min;
            IwVector2d vMax = vUVDom.Max;

            IwSurface pTrimmedSurface;

            for (int i = 0; i < m_vSides.Size; i++)
            {
                IwSideStepOff pSide = m_vSides[i];

                // A U-direction side moves the u limit and any other side moves the v limit; the
                // min or max flag picks which end.
                if (pSide.m_vBoundary.m_eParam == IwSrfParamType.UDirection)
                {
                    if (pSide.m_vBoundary.m_bMinParam)
                    {
                        vMin.x = pSide.m_dUVStepOffParameter;
                    }
                    else
                    {
                        vMax.x = pSide.m_dUVStepOffParameter;
                    }
                }
                else
                {
                    if (pSide.m_vBoundary.m_bMinParam)
                    {
                        vMin.y = pSide.m_dUVStepOffParameter;
                    }
                    else
                    {
                        vMax.y = pSide.m_dUVStepOffParameter;
                    }
                }
            }

            vUVDom.SetMinMax(vMin, vMax);
            // A copy is trimmed so the input surface keeps its full domain.
            pSurface.Copy(out pTrimmedSurface);
            pTrimmedSurface.TrimWithDomain(vUVDom);

            m_pTrimmedSurface = pTrimmedSurface;
        }
    }
}

using System;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Brep
{
    /// <summary>
    /// Represents a trimmed portion of a surface. A face can be a member of one or more shells.
    /// Faces are bounded above by an iwfaceuse.
    /// 
    /// </summary>
    [Serializable]
    public partial class IwFace : IwTopology, IIdentifiable
    {
        [ThreadStatic]
        static IwTArrayRecycleBin<IwFace> s_bin;
        ///<summary>
        /// Gets a bin used to retrieve IwFace arrays
        /// which are recycled when retrieval is complete. 
        /// </summary>
        public static IwTArrayRecycleBin<IwFace> Bin
        {
            get
            {
                // The bin is per thread because the field is ThreadStatic, so it is created lazily
                // on each thread's first access.
                if (s_bin == null)
                {
                    s_bin = new IwTArrayRecycleBin<IwFace>();
                }
                return s_bin;
            }
        }
        internal IwFaceuse m_pFU;				/* Backpointer to top-level faceuse.	*/
        internal Boolean m_bNaturalTrimming;	/* Cached indication of naturally trimmed surfaces.	*/
        internal IwSurface m_pSurface;			/* Underlying surface of this face. */
        internal IwExtent2d m_vUVDomain;		/*This is the UVDomain */
        internal double m_dTol;					/*tolerance array of this face */
        internal Int32 m_uniqueId;				/* Unique ID */
        [ThreadStatic]
        private static IwTArray<IwLoopuse> s_loopuses;
        [ThreadStatic]
        private static IwTArray<IwEdge> s_edges;

        public IwTArray<IwUVCompositeCurve> TrimBoundary { get; private set; }

        /// <summary>
        /// Gets/Sets the unique identifier.
        /// </summary>
        /// <value>The unique identifier.</value>
        public Int32 UniqueId
        {
            get { return m_uniqueId; }
            set { m_uniqueId = value; }
        }
        /// <summary>
        /// Gets/Sets the material ID Associated with this face
        /// </summary>
        /// <value>The material identifier.</value>
        public int MaterialID
        {
            // MaterialID is stored in UserIndex2, so writing either one changes the other.
            get { return UserIndex2; }
            set { UserIndex2 = value; }
        }
        /// <summary>
        /// Called when serializing.
        /// </summary>
        /// <param name="sc">The streaming context object.</param>
        [System.Runtime.Serialization.OnSerializing]
        public void OnSerializing(System.Runtime.Serialization.StreamingContext sc)
        {
        }

        /// <summary>
        /// Releases resources before garbage collection.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                if (disposing)
                {
                    // The surface is disposed only when this face owns it. A surface shared with
                    // another owner is just unreferenced.
                    if (m_pSurface != null)
                        if (m_pSurface.SurfaceOwner == this)
                        {
                            m_pSurface.Dispose();
                        }
                    m_pSurface = null;
                    m_pFU = null;
                }
                // Base disposal runs on both the disposing and finalizer paths. IsDisposed is set
                // afterwards, so a second call does nothing.
                base.Dispose(disposing);

				IsDisposed = true;
            }
        }
        /// <summary>
        /// Builds uv curve grid for a given face.
        /// 
        /// </summary>
        /// <param name="lNumU">The number of U curves to build.</param>
        /// <param name="lNumV">The number of V curves to build.</param>
        /// <param name="bDisplayKnots">if set to <c>true</c> [display knots].</param>
        /// <param name="rUCurves">The object that receives the U direction curves.</param>
        /// <param name="rVCurves">The object that receives the V direction curves.</param>
        public void BuildUVCurveGrid(int lNumU, int lNumV, bool bDisplayKnots, IwTArray<IwBSplineCurve> rUCurves, IwTArray<IwBSplineCurve> rVCurves)
        {
            rUCurves.ReSet();
            rVCurves.ReSet();

            IwTArray<double> dNewKnots = new IwTArray<double>();
            IwTArray<double> dSurfaceKnots = new IwTArray<double>();
            IwTArray<int> lMults = new IwTArray<int>();
            IwTArray<IwBSplineCurve> NewCurves = new IwTArray<IwBSplineCurve>();
            IwFace pThisFace = this;
            bool bNaturallyTrimmed;

            // Need the actual natural UV Domain.
            IwExtent2d vTrimDomain = new IwExtent2d();
            pThisFace.CalculateUVDomainFromTrimCurves(ref vTrimDomain);
            IwExtent2d vFaceDomain = pThisFace.Surface.NaturalUVDomain;
            IwExtent2d vNUVDomain = new IwExtent2d();
            pThisFace.FindIfNaturallyTrimmed(out vNUVDomain, out bNaturallyTrimmed);

			pThisFace.SetIsNaturallyTrimmed(bNaturallyTrimmed);
			// When the face is naturally trimmed, UVDomain is replaced with the natural domain
			// before grid lines are made.
			if (bNaturallyTrimmed)
            {
                pThisFace.UVDomain = vNUVDomain;
            }
            double V0 = vTrimDomain.Max.x;
            double V1 = vTrimDomain.Min.x;
            double dStep = V0 - V1;
            // Dividing by count+1 keeps the grid lines off the boundaries. For example, lNumU 3
            // over u in [0,4] gives step 1 and lines at u = 1, 2, 3.
            dStep /= (lNumU + 1.0);//account for the boundaries

            dNewKnots.ReSet();
            for (int i = 0; i < lNumU; i++)
            {
                double dValue = vTrimDomain.Min.x + (i + 1) * dStep;

                dNewKnots.Add(dValue);
            }

            //get the natural splines knots off the surface and add them to the
            //loop curve splits if desired. We do this because the natural spline
            //knots lie exactly along the surface boundaries where curves of
            //surface intersections also lie.
            if (bDisplayKnots)
            {
                pThisFace.Surface.GetKnots(IwSrfParamType.UDirection, dSurfaceKnots);
                // Surface knots replace the evenly spaced values only when there are more than two
                // knots. With two or fewer, the even spacing is kept.
                if ((dSurfaceKnots.Size - 2) > 0)
                {
                    //remove any old knots from the dNewKnots array
                    dNewKnots.ReSet();
                    //append the surface knots to the dNewKnots array
                    int id = dNewKnots.Append(dSurfaceKnots);
                }
            }
            int j = 0;
            while (j < dNewKnots.Size)
            {
                double uValue = dNewKnots[j];

                // Lines run across the full natural V range of the surface, not just the trimmed
                // range. Spacing, however, comes from the trim-curve domain.
                IwVector2d v1 = new IwVector2d(uValue, vFaceDomain.Min.y);
                IwVector2d v2 = new IwVector2d(uValue, vFaceDomain.Max.y);

                ExtractUVCurves(pThisFace.Surface, v1, v2, 0d, 0d, lMults, null, NewCurves);

                for (int k = 0; k < NewCurves.Size; k++)
                {
                    IwBSplineCurve pNewCurve = NewCurves[k];
                    //Don't add degenerate curves.
                    if (!pNewCurve.IsDegenerate())
                    {
                        rUCurves.Add(pNewCurve);
                    }
                }
                j++;
            }

            V0 = vTrimDomain.Max.y;
            V1 = vTrimDomain.Min.y;
            dStep = V0 - V1;
            dStep /= (lNumV + 1.0);//account for the boundaries

            dNewKnots.ReSet();
            for (int i = 0; i < lNumV; i++)
            {
                double dValue = vTrimDomain.Min.y + (i + 1) * dStep;
                dNewKnots.Add(dValue);
            }

            //get the natural splines knots off the surface and add them to the
            //loop curve splits if desired. We do this because the natural spline
            //knots lie exactly along the surface boundaries where curves of
            //surface intersections also lie.
            if (bDisplayKnots)
            {
                pThisFace.Surface.GetKnots(IwSrfParamType.VDirection, dSurfaceKnots);
                if ((dSurfaceKnots.Size - 2) > 0)
                {
                    //remove any old knots from the dNewKnots array
                    dNewKnots.ReSet();
                    //append the surface knots to the dNewKnots array
                    int id = dNewKnots.Append(dSurfaceKnots);
                }
            }

            for (int i = 0; i < dNewKnots.Size; i++)
            {
                double vValue = dNewKnots[i];

                IwVector2d v1 = new IwVector2d(vFaceDomain.Min.x, vValue);
                IwVector2d v2 = new IwVector2d(vFaceDomain.Max.x, vValue);

                ExtractUVCurves(pThisFace.Surface, v1, v2, 0d, 0d, lMults, null, NewCurves);

                for (int k = 0; k < NewCurves.Size; k++)
                {
                    IwBSplineCurve pNewCurve = NewCurves[k];
                    //Don't add degenerate curves.
                    if (!pNewCurve.IsDegenerate())
                    {
                        rVCurves.Add(pNewCurve);
                    }
                }
            }
        }

        /// <summary>
        /// Makes the straight UV line from crStartUV to crEndUV of the surface, lengthened by
        /// dStartExtension and dEndExtension (UV lengths) at its ends, as a linear B-spline in UV
        /// space. With pOptTrimFace the line is split at that face's trimming and only the pieces
        /// inside the face are kept. rKnotMultiplicities receives the end knot multiplicity of
        /// each curve (2 for a line).
        /// </summary>
        private static void ExtractUVCurves(IwSurface pSurface, IwVector2d crStartUV, IwVector2d crEndUV,
            double dStartExtension, double dEndExtension, IwTArray<int> rKnotMultiplicities,
            IwFace pOptTrimFace, IwTArray<IwBSplineCurve> rCurves)
        {
            rCurves.ReSet();
            rKnotMultiplicities.ReSet();
            IwVector2d direction = crEndUV - crStartUV;
            double dLength = direction.Length();
            if (dLength > 0.0)
            {
                direction = direction / dLength;
            }
            IwVector2d startUV = crStartUV - direction * dStartExtension;
            IwVector2d endUV = crEndUV + direction * dEndExtension;
            IwBSplineCurve.CreateLineSegment(2, new IwVector3d(startUV.x, startUV.y, 0.0),
                new IwVector3d(endUV.x, endUV.y, 0.0), out IwBSplineCurve pUVLine);
            if (pOptTrimFace == null)
            {
                rCurves.Add(pUVLine);
                rKnotMultiplicities.Add(2);
                return;
            }
            IwCrvOnSurf pCurveOnSurface = new IwCrvOnSurf(pUVLine, pSurface);
            BrepOperations.IwCurveClass curveClass = new BrepOperations.IwCurveClass(pCurveOnSurface, pUVLine.NaturalInterval, pUVLine,
                pOptTrimFace.Brep.Tolerance);
            pOptTrimFace.CurveOnClassify(false, curveClass);
            for (int i = 0; i < curveClass.Size; i++)
            {
                BrepOperations.IwCurveInterval interval = curveClass[i];
                if (interval.MidPointClass.PointClass != IwPointClassType.Face)
                {
                    continue;
                }
                IwBSplineCurve pPiece = new IwBSplineCurve(pUVLine);
                IwExtent1d pieceInterval = interval.Interval;
                pPiece.Trim(ref pieceInterval);
                rCurves.Add(pPiece);
                rKnotMultiplicities.Add(2);
            }
        }

        /// <summary>
        /// Computes the bounding box of a face.
        /// </summary>
        /// <param name="rFaceBBox">receives the bounding box.</param>
        /// 
        public void CalculateBoundingBox(ref IwExtent3d rFaceBBox)
        {
            IwExtent3d vBbox = new IwExtent3d();
            vBbox.Init();

            IwSurface pSurface = Surface;

            int iUDeg = pSurface.GetDegree(IwSrfParamType.UDirection);
            int iVDeg = pSurface.GetDegree(IwSrfParamType.VDirection);

            // With degree 1 in either direction, the box is built from vertices and edge curves
            // instead of the surface. The recycled arrays are returned in the finally block even
            // if evaluation throws.
            if (iUDeg == 1 || iVDeg == 1)
            {
                // A bspline surface degree 1 in one direction may be degenerate.  
                // So handle this special case by computing the
                // bounding box from the face's vertices and edges.
                IwTArray<IwVertex> VertexList = IwVertex.Bin.RecycleArray();
                IwTArray<IwEdge> EdgeList = IwEdge.Bin.RecycleArray();

                try
                {
                    GetVertices(VertexList);

                    for (int i = 0; i < VertexList.Size; i++)
                    {
                        IwVertex Vertex = VertexList[i];
                        IwExtent3d BoundingBoxOfPointGeometry = new IwExtent3d(Vertex.Point);
                        vBbox.Union(BoundingBoxOfPointGeometry, ref vBbox);
                    }

                    GetEdges(EdgeList);

                    for (int i = 0; i < EdgeList.Size; i++)
                    {
                        IwEdge Edge = EdgeList[i];
                        IwExtent3d vEdgeBbox = new IwExtent3d();
                        Edge.Curve.CalculateBoundingBox(Edge.Interval, ref vEdgeBbox);
                        vBbox.Union(vEdgeBbox, ref vBbox);
                    }
                }
                finally
                {
                    IwVertex.Bin.RecycleArray(VertexList);
                    IwEdge.Bin.RecycleArray(EdgeList);
                }
            }
            else
            {
                // Only the part of the surface inside UVDomain is bounded.
                pSurface.CalculateBoundingBox(UVDomain, ref vBbox);
            }

            rFaceBBox = vBbox;
        }

        /// <summary>
        /// Recalculate a new face domain from the UV curves.
        /// </summary>
        /// <param name="rNewFaceDomain">The new face domain</param>
        public void CalculateUVDomainFromTrimCurves(ref IwExtent2d rNewFaceDomain)
        {
            double dummy;

            // Trim curves are created before loop bounds are read, because each loopuse's UV
            // bounding box is computed from them. The out values are not needed here.
            CreateTrimCurves(
                false,
                null,
                null,
                out dummy,
                out dummy,
                out dummy,
                out dummy,
                out dummy,
                out dummy
            );

            IwFace pThisFace = this;

            IwTArray<IwLoopuse> pLPUses = new IwTArray<IwLoopuse>(32);
            IwTArray<IwEdgeuse> pEdgeusesInLoop = new IwTArray<IwEdgeuse>(64);

            pThisFace.GetUpwardLoopuses(pLPUses);

            // If we don't have any curves then use the domain of
            // the surface.
            if (pLPUses.Size == 0)
            {
                rNewFaceDomain = pThisFace.UVDomain;
                return;
            }

            IwExtent2d LoopUVExtents = new IwExtent2d();
            bool bFirst = false;
            for (int i = 0; i < pLPUses.Size; i++)
            {
                IwExtent2d BoundingBoxInUVParamSpace = new IwExtent2d();
                try
                {
                    pLPUses[i].CalculateUVBoundingBox(ref BoundingBoxInUVParamSpace);
                }
                catch
                {
                    IwAssert.Warning("bad curve bounding");
                    continue;
                }

                // The first successful box seeds the extents so that the union does not include a
                // default box.
                if (!bFirst)
                {
                    LoopUVExtents = BoundingBoxInUVParamSpace;
                    bFirst = true;
                }
                else
                {
                    LoopUVExtents.Union(BoundingBoxInUVParamSpace, ref LoopUVExtents);
                }
            }

            // Don't extend beyond original face extents.
            IwExtent2d newFaceDomain = LoopUVExtents.Intersect(pThisFace.UVDomain, ref LoopUVExtents);

            rNewFaceDomain = LoopUVExtents;
        }

        /// <summary>
        /// Adjusts the closure of a vertex curve loop to ensure a good trimming loop for periodic surfaces.
        /// </summary>
        /// <param name="crCurves">A loop of curves that are supposed to enclose a region of a surface.</param>
        public void CloseupPeriodicTrimCurveLoop(IwTArray<IwCurve> crCurves)
        {
            IwPeriodicUVDomain pUvd = this.Surface.PeriodicUVDomain;
            // Fewer than three curves, or a surface that is not periodic in either direction,
            // leaves the loop untouched.
            if (crCurves.Size < 3 || (!pUvd.IsPeriodicU && !pUvd.IsPeriodicV))
            {
                return;
            }

            IwCurve pCurve, pPrevCurve, pNextCurve;
            IwAxis2Placement vCurveAdjust;

            for (int i = 0; i < crCurves.Size; i++)
            {
                pPrevCurve = i == 0 ? crCurves.LastElement : crCurves[i - 1];
                pCurve = crCurves[i];
                pNextCurve = i == crCurves.Size - 1 ? crCurves[0] : crCurves[i + 1];
                if (!(pCurve is IwLine pLine))
                {
                    continue;
                }

                IwVector3d v = pLine.EndPoint - pLine.StartPoint;
                double dx = Math.Abs(v.x);
                double dy = Math.Abs(v.y);
                // Tests whether this line spans exactly one period along a periodic direction with
                // no offset across it, to within 1e-12.
                if ((pUvd.IsPeriodicV && dx < 1e-12 && Math.Abs(dy - pUvd.VPeriod) < 1e-12) || (pUvd.IsPeriodicU && dy < 1e-12 && Math.Abs(dx - pUvd.UPeriod) < 1e-12))
                {
                    IwVector3d vEndDir, vStrtDir, vPrvEValue, vNxtSValue;
                    pPrevCurve.Evaluate1st(pPrevCurve.NaturalInterval.Max, true, out vPrvEValue, out vEndDir);
                    pNextCurve.Evaluate1st(pNextCurve.NaturalInterval.Min, false, out vNxtSValue, out vStrtDir);

                    // The seam line is dropped only when the tangent leaving the previous curve
                    // matches the tangent entering the next one, within 1e-12 squared distance.
                    // That means the loop runs straight across the seam there.
                    if ((vEndDir.DistanceBetweenSquared(vStrtDir) < 1e-12))
                    {
                        // RemoveAt shifts the later curves down while i still advances, so the
                        // curve that follows a removed one is not examined on this pass.
                        crCurves.RemoveAt(i);
                    }
                }


            }

            //Transform curves to all connect up.
            pCurve = crCurves.LastElement;

            // The translation is accumulated. Each curve is moved so its start meets the previous
            // curve's end, and every later curve carries all earlier offsets.
            vCurveAdjust = new IwAxis2Placement(false);

            for (int i = 0; i < crCurves.Size; i++)
            {
                pNextCurve = crCurves[i];
                IwVector3d vAdjust = pCurve.EndPoint - (pNextCurve.StartPoint + vCurveAdjust.Origin);
                vCurveAdjust.Translate(vAdjust);
                pNextCurve.Transform(vCurveAdjust);
                pCurve = pNextCurve;
            }
        }

        /// <summary>
        /// Determines if the faces uv trim curves and sense directions give a consistant trimming loop. 
        /// A key feature of a BREP model is that all trim curves must make a non-self intersecting loop.
        /// Although we do our best to ensure that from the Boolean or Symmetric differnce operations performed,
        /// its always good to check.
        /// </summary>
        /// <param name="bComputeLoopOrientations">if set to <c>true</c> [b compute loop orientations].</param>
        /// <returns></returns>
        public bool
        HasConsistentTrimming(bool bComputeLoopOrientations = false)
        {
            bool bPeriodicTrim = false;
            int iNumPeriodicTrims = 0;

            IwTArray<IwLoopuse> pLoopUses = new IwTArray<IwLoopuse>();
            GetUpwardLoopuses(pLoopUses);

            for (int i = 0; i < pLoopUses.Size; i++)
            {
                IwLoopuse pLoopuse = pLoopUses[i];
                IwOrientationType eOrientation = pLoopuse.Orientation;

                if (bComputeLoopOrientations)
                {
                    bool bZeroAreaLoop;
                    ComputeLoopOrientation(pLoopuse.Loop, out eOrientation, null, false, out bZeroAreaLoop);
                    pLoopuse.SetOrientation(eOrientation);
                }

                // The first loopuse must be the outer loop, unless it is periodic. A non-periodic
                // first loop with opposite orientation, or any later non-periodic loop with same
                // orientation, fails the check.
                if (i == 0)
                {
                    if (pLoopuse.Loop.IsPeriodic)
                    {
                        bPeriodicTrim = true; iNumPeriodicTrims++;
                    }
                    else if (eOrientation == IwOrientationType.OppositeOrientation)
                    {
                        return false;
                    }
                }
                else if (pLoopuse.Loop.IsPeriodic)
                {
                    if (bPeriodicTrim && iNumPeriodicTrims == 1)
                    {
                        iNumPeriodicTrims++;
                    }
                }
                else if (eOrientation == IwOrientationType.SameOrientation)
                {
                    return false;
                }
            }//for(loopuses)

            // Periodic loops must come in pairs. A lone periodic loop cannot bound a region on its
            // own. The count is only incremented while it is 1, so it stops at 2.
            if (bPeriodicTrim && iNumPeriodicTrims == 1)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Determines conclusively if this loop is a periodic loop by computing whether 
        /// the start and end points are within a space of the period. The loop must be disjoint and
        /// closed for this function to give consistent results.
        /// </summary>
        /// <param name="pLoop">The loop to examine to see if it is a periodic loop around a seam
        ///	of the periodic face. For example if the face is periodic in U then a periodic loop
        ///	would start near u=0 and end near u=0.
        /// </param>
        /// <returns></returns>
        public bool
        IsLoopPeriodic(IwLoop pLoop)
        {
            IwSurface pSurface = Surface;
            IwPeriodicUVDomain periodicUVDomain = pSurface.PeriodicUVDomain;
            IwVector3d vEvalPoint;
            if (!periodicUVDomain.IsPeriodicU)
            {
                if (!periodicUVDomain.IsPeriodicV)
                {
                    return false;
                }
            }

            if (pLoop.loopuse.IsVertexLoopuse())
            {
                vEvalPoint = (pLoop.loopuse.m_pChild as IwVertexuse).Vertex.Point;
                pSurface.DropPoint(vEvalPoint, out IwVector2d uv);
                // A vertex loop counts as periodic only when its point drops onto a surface
                // singularity.
                if (pSurface.IsSingularity(uv, out IwSrfParamType eSingularityType))
                {
                    return true;
                }
                return false;
            }

            bool bIsInward;
            ComputeLoopOrientation(pLoop, out IwOrientationType _, null, true, out bIsInward);

            IwTArray<IwEdgeuse> pEdgeUses = new IwTArray<IwEdgeuse>();
            pLoop.loopuse.GetEdgeuses(pEdgeUses);

            int nedges = pEdgeUses.Size;
            int iNumEdgesCrossingSeam = 0;
            // This walks each edgeuse together with its predecessor, with k starting at the last
            // index, so the wrap-around pair (last, first) is included.
            for (int i = 0, k = nedges - 1; i < nedges; k = i++)
            {
                IwEdgeuse peCPreEdgeuse = pEdgeUses[k];
                IwEdgeuse peCEdgeuse = pEdgeUses[i];
                bool bCSameTail = peCPreEdgeuse.Edge.GetOtherVertex(peCPreEdgeuse.Vertexuse.Vertex) == peCEdgeuse.Vertexuse.Vertex;

                if (bCSameTail)
                {
                    // Connection with other face edges is the norm.
                    // Determine if we are close to a seam.
                    // -OR-If the point is at a singularity.
                    IwVector3d vPPreEndPt, vEndPreviousPt;
                    peCPreEdgeuse.NormalizedEvaluate(1.0, true, out vPPreEndPt);
                    peCEdgeuse.NormalizedEvaluate(0.0, true, out vEndPreviousPt);
                    double dDistanceBetween = vEndPreviousPt.DistanceBetween(vPPreEndPt);
                    IwSrfParamType eDirection;
                    if (periodicUVDomain.IsPeriodicU)
                    {
                        // A joint lying on a surface singularity makes the loop count as
                        // non-periodic at once, whatever the crossing count.
                        if (pSurface.IsSingularity(new IwVector2d(vEndPreviousPt), out eDirection))
                        {
                            return false;
                        }
                        else if (Math.Abs(dDistanceBetween - periodicUVDomain.UPeriod) < periodicUVDomain.UPeriod / 10.0)
                        {
                            iNumEdgesCrossingSeam++;
                        }
                    }
                    else
                    {
                        if (pSurface.IsSingularity(new IwVector2d(vEndPreviousPt), out eDirection))
                        {
                            return false;
                        }
                        else if (Math.Abs(dDistanceBetween - periodicUVDomain.VPeriod) < periodicUVDomain.VPeriod / 10.0)
                        {
                            iNumEdgesCrossingSeam++;
                        }
                    }
                }
            }

            // If odd number of edges crossed seam.
            if (iNumEdgesCrossingSeam % 2 == 1)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Compute whether a given loop is an outward (block material is inside the closed loop)
        /// or inward.
        /// </summary>
        /// <param name="pLoop">The given loop to determine or compute orientation.</param>
        /// <param name="reLoopOrient">The orientation of the loop.</param>
        /// <param name="pUVBounds">A valid pointer set to the intended bounding
        ///	box only if computing a loop orientation on the plane. (As in Loft).</param>
        /// <param name="bDo3DLoopComputation">if set to <c>true</c> [b do3 d loop computation].</param>
        /// <param name="bZeroAreaLoop">if set to <c>true</c> [b zero area loop].</param>
        public void ComputeLoopOrientation(
            IwLoop pLoop,
            out IwOrientationType reLoopOrient,
            IwExtent2d? pUVBounds,
            bool bDo3DLoopComputation,
            out bool bZeroAreaLoop)
        {
            bZeroAreaLoop = false;
            IwLoopuse pLP1, pLP2;
            IwTArray<IwEdgeuse> pEdgeUses;
            bool bAllClosedLoose;
            IwTArray<int> piBoundaryGrouping;
            IwTArray<IwCurve> BoundaryCurves;
            IwTArray<bool> bIsCurveReversed;
            IwVector3d vUnitVector;
            IwExtent2d BoundUVExtents;

            if (pUVBounds.HasValue)
            {
                BoundUVExtents = pUVBounds.Value;
                BoundUVExtents.Init();
            }

            IwAssert.NotNull(pLoop);

            pLoop.GetLoopuses(out pLP1, out pLP2);
            // A vertex loopuse has no edges to wind around, so it is always treated as opposite
            // orientation.
            if (pLP1.IsVertexLoopuse())
            {
                reLoopOrient = IwOrientationType.OppositeOrientation;
                return;
            }

            pEdgeUses = new IwTArray<IwEdgeuse>(256);
            pLP1.GetEdgeuses(pEdgeUses);
            /* First check for a loop of all tiny edges */
            bAllClosedLoose = true;
            for (int i = 0; i < pEdgeUses.Size; i++)
            {
                IwEdge pEdge = pEdgeUses[i].Edge;

                // A loop counts as all tiny closed edges only if every edge occurs twice on this
                // face and none is a seam. Such a loop is reported as opposite orientation without
                // measuring angles.
                if (pEdge.GetNumberFaceOccurances(this) != 2)
                {
                    bAllClosedLoose = false;
                    break;
                }

                if (pEdge.IsSeam(Surface, true))
                {
                    bAllClosedLoose = false;
                    break;
                }
            }

            if (bAllClosedLoose)
            {
                reLoopOrient = IwOrientationType.OppositeOrientation; ;
                return;
            }

            if (bDo3DLoopComputation)
            {
                IwTArray<IwVector3d> vPoints = new IwTArray<IwVector3d>();
                // A copy of the surface is used for point solving and normal evaluation, so solver
                // work does not touch the face's own surface.
                this.Surface.Copy(out IwSurface pSrf);

                IwAssert.NotNull(pSrf);
                IwTArray<double> dTessPts = new IwTArray<double>();
                IwSolutionArray pSols = IwSolutionArray.RecycleSolution();

                try
                {
                    double dTotalAngle = 0.0;
                    IwVector3d vCurvePoint = new IwVector3d();
                    IwVector3d vPreviousTangent = new IwVector3d();
                    IwVector3d vUVPoint;
                    IwVector3d vTangent = new IwVector3d();
                    
                    // Seeds the previous tangent from 99% along the last edgeuse, so the first
                    // turn measured is the corner from the loop's last edge into its first.
                    pEdgeUses.LastElement.NormalizedEvaluate(.99, false, ref vCurvePoint, ref vPreviousTangent);
                    for (int iEdgeuseLoop = 0; iEdgeuseLoop < pEdgeUses.Size; iEdgeuseLoop++)
                    {
                        IwEdgeuse pEdgeUse = pEdgeUses[iEdgeuseLoop];
                        IwExtent1d eInterval = pEdgeUse.Edge.Interval;
                        pEdgeUse.Edge.Curve.Tessellate(eInterval,
                            0.0, 15.0, 2, dTessPts, null);
                        // The first and last tessellation parameters are overwritten with the
                        // interval ends, so each edge is sampled from exactly its start to its
                        // end.
                        dTessPts[0] = eInterval.Min;
                        dTessPts[dTessPts.Size - 1] = eInterval.Max;
                        for (int j = 0, lsttess = dTessPts.Size; j < lsttess; j++)
                        {
                            double dAdded3DAngle = 0.0;
                            if (j == 0)
                            {
                                // A strut edgeuse is traversed out and straight back, so it
                                // contributes a half turn of ±π instead of a measured angle. The
                                // sector test on neighbouring tangents picks the sign.
                                if (pEdgeUse.IsStrut())
                                {
                                    IwVector3d dStrutNormCurrTan = new IwVector3d();
                                    IwVector3d dStrutRevTanToCompare = new IwVector3d();
                                    IwVector3d dStrutProd = new IwVector3d();

                                    IwVector3d dStrutBaseNormal;
                                    pEdgeUse.NormalizedEvaluate(0.0, true, ref vCurvePoint, ref dStrutNormCurrTan);
                                    pEdgeUse.CWEdgeuse.CWEdgeuse.NormalizedEvaluate(1.0, true, ref vCurvePoint, ref dStrutRevTanToCompare);
                                    dStrutBaseNormal = IwVector3d.UnitZ * dStrutRevTanToCompare;
                                    pEdgeUse.CCWEdgeuse.NormalizedEvaluate(0.0, true, ref vCurvePoint, ref dStrutProd);

                                    dStrutNormCurrTan = -dStrutNormCurrTan;
                                    if (dStrutNormCurrTan.IsInsideSector(-dStrutRevTanToCompare, dStrutBaseNormal, dStrutProd))
                                    {
                                        /* 180 degree turn */
                                        dAdded3DAngle = -Math.PI;
                                    }
                                    else
                                    {
                                        dAdded3DAngle = Math.PI;
                                    }
                                    pEdgeUse.NormalizedEvaluate(0.0, false, ref vCurvePoint, ref vPreviousTangent);
                                    dTotalAngle += dAdded3DAngle;
                                    continue;
                                }
                            }

                            double dCurInvNormParam;
                            eInterval.Inversion(dTessPts[j], out dCurInvNormParam);
                            if (j == 0)
                            {
                                /* Insure we get a non-weird derivative when calc curve on surfaces. */
                                dCurInvNormParam = 0.01;
                            }
                            if (j == (lsttess - 1))
                            {
                                /* Insure we get a non-weird derivative when calc curve on surfaces. */
                                dCurInvNormParam = 0.99;
                            }

                            pEdgeUse.NormalizedEvaluate(dCurInvNormParam, false, ref vCurvePoint, ref vTangent);

                            // If we have trim curves then just evaluate derivatives off the edge's nurbs curve.
                            IwVector2d vUVPos = new IwVector2d();

                            if (pEdgeUse.UVTrimCurve != null)
                            {
                                pEdgeUse.NormalizedEvaluate(dCurInvNormParam, true, out IwVector3d vEUVPos);
                                vUVPos.x = vEUVPos.x;
                                vUVPos.y = vEUVPos.y;
                            }
                            else
                            {
                                pSrf.GlobalPointSolve(UVDomain, IwSolverOperationType.Minimize, vCurvePoint, Tolerance, null,
                                    IwSolutionRequestedType.Single, pSols);
                                if (pSols.Size == 0)
                                {
                                    // If the point cannot be placed on the surface, the sample is
                                    // skipped and the previous tangent is left unchanged. The next
                                    // angle then spans both samples.
                                    continue;
                                }

                                IwSolution pSol = pSols[0];
                                vUVPos = new IwVector2d(pSol.m_vStart[0], pSol.m_vStart[1]);
                            }

                            pSrf.EvaluateNormal(vUVPos, true, true, out vUVPoint);
                            IwVector3d x = vUVPoint * vPreviousTangent;
                            IwVector3d y = vUVPoint * vTangent;

                            // When either tangent is almost parallel to the normal, the cross
                            // product is near zero (squared length below 1e-24) and the angle is
                            // undefined. Such a sample adds nothing to the total.
                            if (x.LengthSquared() < 1e-24 || y.LengthSquared() < 1e-24)
                            {
                                dAdded3DAngle = 0.0;
                            }
                            else
                            {
                                vUVPoint.CCWAngleBetweenInRadians(vPreviousTangent, vTangent, out dAdded3DAngle);
                            }

                            vPreviousTangent = vTangent;
                            // Summing signed turning angles, a loop that winds counter-clockwise
                            // about the surface normal totals about +2π and a clockwise one about
                            // -2π. The ±2π/10 thresholds below leave a wide margin for
                            // tessellation error while still treating near-zero totals as zero
                            // area.
                            dTotalAngle += dAdded3DAngle;
                        }
                    }

                    if (dTotalAngle > (2.0 * Math.PI / 10.0))
                    {
                        reLoopOrient = IwOrientationType.SameOrientation;
                    }
                    else if (dTotalAngle < (-2.0 * Math.PI / 10.0))
                    {
                        reLoopOrient = IwOrientationType.OppositeOrientation;
                    }
                    else
                    {
                        /* this loop has zero area */
                        reLoopOrient = IwOrientationType.UnknownOrientation;
                        bZeroAreaLoop = true;
                    }
                }
                finally
                {
                    IwSolutionArray.RecycleSolution(pSols);
                }
            }
            else
            {
                piBoundaryGrouping = new IwTArray<int>(32);
                BoundaryCurves = new IwTArray<IwCurve>(64);
                CreateLoopOrientedTrimBoundary(pLoop, true, true, piBoundaryGrouping, BoundaryCurves);
                if (BoundaryCurves.Size == 0)
                {
                    reLoopOrient = IwOrientationType.OppositeOrientation;
                    // With no boundary curves there is nothing to orient. The orientation is set
                    // first so the out parameter holds a value when the throw is raised.
                    IwAssert.Throw(IwThrowExceptions.ComputationError);
                }

                bIsCurveReversed = new IwTArray<bool>(64);
                // Every boundary curve starts out flagged as reversed. There is one entry per
                // curve, filled with true.
                bIsCurveReversed.InsertAt(0, true, BoundaryCurves.Size);

                vUnitVector = new IwVector3d(0.0, 0.0, 1.0);
                BoundUVExtents = UVDomain;

                if (pUVBounds != null)
                {
                    BoundUVExtents = pUVBounds.Value;
                }

                // Seam lines a full period long are removed and the curves are translated end to
                // end before the projected orientation is computed. The curves in BoundaryCurves
                // are changed in place.
                CloseupPeriodicTrimCurveLoop(BoundaryCurves);
                IwCompositeCurve.ComputeProjectedLoopOrientation
                    (BoundaryCurves,
                    bIsCurveReversed,
                    vUnitVector, out reLoopOrient, ref BoundUVExtents,
                    out bZeroAreaLoop);
            }
        }
    }
}

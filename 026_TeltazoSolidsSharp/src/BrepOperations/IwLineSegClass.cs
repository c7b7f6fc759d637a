/*
 * Classifies a straight segment against polygonal B-rep topology as an ordered list of parameter
 * intervals along P(t) = m_cLineStart + t * m_cLineVec. Each interval carries start, middle and
 * end point classifications such as vertex, edge, face or unknown. Homogenize gives two lists
 * identical interval breaks, and CleanupAndValidate then squeezes out tiny slivers next to edges.
 * MergeClassifications then turns every stretch that both lists see on an edge or face into real
 * topology, merging boundary points and splitting faces with new edges. Adjacent intervals store
 * their shared boundary twice, and instances are pooled per thread.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using System;


namespace Teltazo.SolidsSharp.BrepOperations
{
    /// <summary>
    /// Interval i covers this[i].m_vInterval. Intervals stay in increasing parameter order, with
    /// one interval's Max equal to the next one's Min, and FindInterval's first-match scan and
    /// PointClassIndex's boundary numbering rely on that order. A fresh list holds the single
    /// interval [0, 1], which is the whole segment from m_cLineStart to m_cLineStart + m_cLineVec.
    /// </summary>
    public class IwLineSegClass : IwTArray<IwLineSegInterval>
    {
        /// <summary>
        /// ThreadStatic gives each thread its own pool. A thread sees null until its first Get or
        /// Recycle call creates the array, which is why both methods test for null instead of
        /// relying on an initializer.
        /// </summary>
        [ThreadStatic] private static IwTArray<IwLineSegClass> s_recycledLineSegs;
        /// <summary>
        /// Parameter 0 maps to this point. Every 3D computation below maps a parameter t to
        /// m_cLineStart + t * m_cLineVec.
        /// </summary>
        public IwVector3d m_cLineStart;
        /// <summary>
        /// Not normalised: 3D lengths are parameter spans times m_cLineVec.Length(). With a vector
        /// 10 long, the interval [0.2, 0.25] is 0.5 long in space.
        /// </summary>
        public IwVector3d m_cLineVec;
        /// <summary>
        /// 3D tolerance of the line itself. The snapping and merging tests add it to, or take the
        /// larger of it and, point, vertex and edge tolerances.
        /// </summary>
        public double m_dTolerance;

        /// <summary>
        /// lInitialCount only sizes the base array. The content is always one interval [0, 1],
        /// whose three point classifications come from the IwLineSegInterval constructor.
        /// </summary>
        public IwLineSegClass(int lInitialCount, IwVector3d crLineStart, IwVector3d crLineVec, double dTolerance)
            : base(lInitialCount)
        {
            m_cLineStart = crLineStart;
            m_cLineVec = crLineVec;
            m_dTolerance = dTolerance;

            Add(new IwLineSegInterval(new IwExtent1d(0.0, 1.0)));
            return;
        }

        /// <summary>
        /// A pooled instance whose Size exceeds this is cut back with SetDataSize before reuse, so
        /// one large classification does not keep a large buffer alive on its thread.
        /// </summary>
        private static int s_maxRecycledDataSize = 64;
        /// <summary>
        /// Once a thread holds this many pooled instances, further recycled ones are disposed
        /// instead of kept.
        /// </summary>
        private static int s_maxRecycledCount = 20;

        /// <summary>
        /// Returns a pooled instance when the thread has one and a new one otherwise. A reused
        /// instance ignores lInitialCount, takes the new line and tolerance, and is reset to the
        /// single interval [0, 1], so callers see the same starting state either way.
        /// </summary>
        public static IwLineSegClass GetRecycledLineSeg(int lInitialCount, IwVector3d crLineStart, IwVector3d crLineVec, double dTolerance)
        {
            if (s_recycledLineSegs == null)
            {
                s_recycledLineSegs = new IwTArray<IwLineSegClass>();
            }
            if (s_recycledLineSegs.Size == 0)
            {
                return new IwLineSegClass(lInitialCount, crLineStart, crLineVec, dTolerance);
            }
            IwLineSegClass usedArray;
            bool bPopped = s_recycledLineSegs.Pop(out usedArray);
            usedArray.m_cLineStart = crLineStart;
            usedArray.m_cLineVec = crLineVec;
            usedArray.m_dTolerance = dTolerance;
            // ReSet empties the intervals left from the previous use before the fresh [0, 1]
            // interval is added.
            usedArray.ReSet();
            usedArray.Add(new IwLineSegInterval(new IwExtent1d(0.0, 1.0)));
            return usedArray;
        }

        /// <summary>
        /// The caller hands over usedArray. Afterwards it is either pooled for a later
        /// GetRecycledLineSeg on the same thread or disposed, so the caller must not use it again.
        /// </summary>
        public static void RecycleLineSeg(IwLineSegClass usedArray)
        {
            if (s_recycledLineSegs == null)
            {
                s_recycledLineSegs = new IwTArray<IwLineSegClass>();
            }
            int lCount = usedArray.Size;
            // Clears every interval slot first, so the pooled or disposed array no longer holds
            // the intervals or the topology they point to.
            for (int i = 0; i < lCount; i++)
            {
                usedArray[i] = null;
            }
            // A full pool of 20 disposes the array rather than growing.
            if (s_recycledLineSegs.Size >= s_maxRecycledCount)
            {
                usedArray.Dispose();
                return;
            }
            // Example: an instance that grew to 200 intervals is trimmed to a data size of 64
            // before it is pooled.
            if (usedArray.Size > s_maxRecycledDataSize)
            {
                usedArray.SetDataSize(s_maxRecycledDataSize);
            }
            usedArray.ReSet();
            s_recycledLineSegs.Push(usedArray);
        }

        /// <summary>
        /// Same value as m_dTolerance. Homogenize, AreCoincidentMaybe and SqueezeToMatch read it
        /// through this property.
        /// </summary>
        public double Tolerance
        {
            get
            {
                return m_dTolerance;
            }
            set
            {
                m_dTolerance = value;
            }
        }

        /// <summary>
        /// Detects a sliver at index lIntervalIndex in both this and crOther, which must already
        /// share breaks from Homogenize because the same index is read on both. Four checks run in
        /// order: this start, other start, this end, other end. Each needs one side's middle and
        /// that boundary on an edge, an interval shorter than a tenth of that edge and than ten
        /// times the summed tolerances, and a compatible class on the other side. The returned
        /// position tells SqueezeInterval which boundary to drop.
        /// </summary>
        public bool AreCoincidentMaybe(IwLineSegClass crOther, int lIntervalIndex, out IwPolyIntervalPosition rePositionOfCoincidentMaybe)
        {
            rePositionOfCoincidentMaybe = IwPolyIntervalPosition.InsideInterval;
            IwLineSegInterval lineSegInterval = this[lIntervalIndex];
            IwLineSegInterval lineSegInterval2 = crOther[lIntervalIndex];
            IwPolyPointClass vMid = lineSegInterval.m_vMid;
            IwPolyPointClass vMid2 = lineSegInterval2.m_vMid;
            IwPolyPointClass vStart = lineSegInterval.m_vStart;

            IwPolyPointClass vStart2 = lineSegInterval2.m_vStart;
            IwPolyPointClass vEnd = lineSegInterval.m_vEnd;
            IwPolyPointClass vEnd2 = lineSegInterval2.m_vEnd;


            if (vMid.PointClass == IwPolyPointClassType.OnEdge && vStart.PointClass == IwPolyPointClassType.OnEdge)
            {
                IwPolyEdge polyEdge = (IwPolyEdge)vStart.ObjectUsed;
                double dEdgeLength = polyEdge.Length();
                // 3D length of the interval. A span of 0.01 with |m_cLineVec| = 10 gives 0.1.
                // Against an edge 5 long with tolerances 0.01 + 0.01, both limits (0.5 and 0.2)
                // pass. Every check uses this side's span, which equals the other side's span once
                // the breaks match.
                double dIntervalLength = (lineSegInterval.m_vInterval.Max - lineSegInterval.m_vInterval.Min) * m_cLineVec.Length();
                // Besides the size limits, the other side must either have its middle class equal
                // to its start class (edge, face, region or unknown), or have its middle on a face
                // with an unknown start.
                if (dIntervalLength < dEdgeLength / 10.0 && dIntervalLength < (polyEdge.Tolerance + Tolerance) * 10.0 && (
                        vMid2.PointClass == vStart2.PointClass && (vStart2.PointClass == IwPolyPointClassType.OnEdge || vStart2.PointClass == IwPolyPointClassType.OnFace || vStart2.PointClass == IwPolyPointClassType.InRegion || vStart2.PointClass == IwPolyPointClassType.Unknown) ||
                        vMid2.PointClass == IwPolyPointClassType.OnFace && vStart2.PointClass == IwPolyPointClassType.Unknown)
                    )
                {
                    rePositionOfCoincidentMaybe = IwPolyIntervalPosition.OnStart;
                    return true;

                }
            }

            // Mirror of the first check with the two lists swapped, so the edge comes from the
            // other side's start boundary.
            if (vMid2.PointClass == IwPolyPointClassType.OnEdge && vStart2.PointClass == IwPolyPointClassType.OnEdge)
            {
                IwPolyEdge polyEdge2 = (IwPolyEdge)vStart2.ObjectUsed;
                double dOtherStartEdgeLength = polyEdge2.Length();
                double dIntervalLengthAtOtherStart = (lineSegInterval.m_vInterval.Max - lineSegInterval.m_vInterval.Min) * m_cLineVec.Length();
                if (dIntervalLengthAtOtherStart < dOtherStartEdgeLength / 10.0 && dIntervalLengthAtOtherStart < (polyEdge2.Tolerance + Tolerance) * 10.0 && (vMid.PointClass == vStart.PointClass && (vStart.PointClass == IwPolyPointClassType.OnEdge || vStart.PointClass == IwPolyPointClassType.OnFace || vStart.PointClass == IwPolyPointClassType.InRegion || vStart.PointClass == IwPolyPointClassType.Unknown) || (vMid.PointClass == IwPolyPointClassType.OnFace && vStart.PointClass == IwPolyPointClassType.Unknown)))
                {
                    rePositionOfCoincidentMaybe = IwPolyIntervalPosition.OnStart;
                    return true;
                }
            }
            // Same test at the end boundary. A match reports OnEnd, so the interval is squeezed
            // into its successor rather than its predecessor.
            if (vMid.PointClass == IwPolyPointClassType.OnEdge && vEnd.PointClass == IwPolyPointClassType.OnEdge)
            {
                IwPolyEdge polyEdge3 = (IwPolyEdge)vEnd.ObjectUsed;
                double dEndEdgeLength = polyEdge3.Length();
                double dIntervalLengthAtEnd = (lineSegInterval.m_vInterval.Max - lineSegInterval.m_vInterval.Min) * m_cLineVec.Length();
                if (dIntervalLengthAtEnd < dEndEdgeLength / 10.0 && dIntervalLengthAtEnd < (polyEdge3.Tolerance + Tolerance) * 10.0 && (vMid2.PointClass == vEnd2.PointClass && (vEnd2.PointClass == IwPolyPointClassType.OnEdge || vEnd2.PointClass == IwPolyPointClassType.OnFace || vEnd2.PointClass == IwPolyPointClassType.InRegion || vEnd2.PointClass == IwPolyPointClassType.Unknown) || (vMid2.PointClass == IwPolyPointClassType.OnFace && vEnd2.PointClass == IwPolyPointClassType.Unknown)))
                {
                    rePositionOfCoincidentMaybe = IwPolyIntervalPosition.OnEnd;
                    return true;
                }
            }
            // Mirror of the end check, with the other side's end boundary supplying the edge.
            if (vMid2.PointClass == IwPolyPointClassType.OnEdge && vEnd2.PointClass == IwPolyPointClassType.OnEdge)
            {
                IwPolyEdge polyEdge4 = (IwPolyEdge)vEnd2.ObjectUsed;
                double dOtherEndEdgeLength = polyEdge4.Length();
                double dIntervalLengthAtOtherEnd = (lineSegInterval.m_vInterval.Max - lineSegInterval.m_vInterval.Min) * m_cLineVec.Length();
                if (dIntervalLengthAtOtherEnd < dOtherEndEdgeLength / 10.0 && dIntervalLengthAtOtherEnd < (polyEdge4.Tolerance + Tolerance) * 10.0 && (vMid.PointClass == vEnd.PointClass && (vEnd.PointClass == IwPolyPointClassType.OnEdge || vEnd.PointClass == IwPolyPointClassType.OnFace || vEnd.PointClass == IwPolyPointClassType.InRegion || vEnd.PointClass == IwPolyPointClassType.Unknown) || (vMid.PointClass == IwPolyPointClassType.OnFace && vEnd.PointClass == IwPolyPointClassType.Unknown)))
                {
                    rePositionOfCoincidentMaybe = IwPolyIntervalPosition.OnEnd;
                    return true;
                }
            }
            // No sliver at this index. The out parameter stays InsideInterval and carries no
            // meaning.
            return false;
        }

        /// <summary>
        /// Removes paired slivers until a full scan finds none. Each hit squeezes the same index
        /// out of both lists, so their sizes stay equal, and end removal is allowed so an outer
        /// sliver is dropped outright. The scan restarts from zero because removing an interval
        /// shifts every later index. Every pass either removes one interval from each list or ends
        /// the loop, so the loop terminates.
        /// </summary>
        public void CleanupAndValidate(IwLineSegClass rOther)
        {
            bool bClean = false;
            while (!bClean)
            {
                bClean = true;
                int lCount = Size;
                for (int i = 0; i < lCount; i++)
                {
                    IwPolyIntervalPosition iwPolyIntervalPosition;
                    if (AreCoincidentMaybe(rOther, i, out iwPolyIntervalPosition))
                    {
                        // The position computed for this side is applied to both lists, so they
                        // lose the same boundary.
                        SqueezeInterval(i, iwPolyIntervalPosition, true);
                        rOther.SqueezeInterval(i, iwPolyIntervalPosition, true);
                        bClean = false;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Decides whether interval lIntervalIndex lies in pFaceToClassify and, when it does, marks
        /// its middle OnFace with that face. Boundaries on an edge or vertex are judged by the
        /// direction in which the segment leaves them. A point-in-polygon test is used when no
        /// boundary helps and bDoPointClassify is set, or when the two boundaries disagree. With
        /// pOldFace given, only intervals whose middle refers to pOldFace are reconsidered;
        /// MergeInterval uses this after splitting that face.
        /// </summary>
        public void ClassifyFaceInterval(int lIntervalIndex, bool bDoPointClassify, IwPolyFace pFaceToClassify, IwPolyFace pOldFace)
        {
            IwLineSegInterval lineSegInterval = this[lIntervalIndex];
            // Continues only for an unknown middle, or for an OnFace middle when pOldFace is
            // given. Otherwise an already classified middle stays as it is.
            if ((lineSegInterval.m_vMid.PointClass != IwPolyPointClassType.OnFace || pOldFace == null) && lineSegInterval.m_vMid.PointClass != IwPolyPointClassType.Unknown)
            {
                return;
            }
            // With pOldFace given, the middle must refer to exactly that face object. An unknown
            // middle that refers to anything else also returns here.
            if (pOldFace != null && !ReferenceEquals(lineSegInterval.m_vMid.ObjectUsed, pOldFace))
            {
                return;
            }
            IwPolyFace polyFace = pFaceToClassify;
            bool bStartOnBoundary = false;
            bool bEndOnBoundary = false;
            bool bStartInFace = false;
            bool bEndInFace = false;
            IwPolyPointClassType pointClass = lineSegInterval.m_vStart.PointClass;
            IwPolyVertex pVertex;
            if (pointClass != IwPolyPointClassType.OnEdge)
            {
                if (pointClass == IwPolyPointClassType.OnVertex)
                {
                    bStartOnBoundary = true;
                    pVertex = (IwPolyVertex)lineSegInterval.m_vStart.ObjectUsed;
                    IwAssert.NotNull(pVertex);
                    IwPolyEdge edge = null;
                    // Direction from the start vertex toward the segment's far point, m_cLineStart
                    // + m_cLineVec. A sector found there means the segment enters the face from
                    // this vertex.
                    IwVector3d crLineDir = m_cLineStart + m_cLineVec - pVertex.Point;
                    polyFace.FindVertexSector(pVertex, crLineDir, true, out edge);
                    if (edge != null)
                    {
                        bStartInFace = true;
                    }
                }
            }
            else
            {
                bStartOnBoundary = true;
                IwPolyEdge pSector = (IwPolyEdge)lineSegInterval.m_vStart.ObjectUsed;
                IwAssert.NotNull(pSector);
                // From an edge boundary the segment leaves along +m_cLineVec. bStartInFace
                // receives whether that direction points into the face.
                polyFace.EdgeLineSegOnClassify(pSector, m_cLineVec, out bStartInFace);
            }
            pointClass = lineSegInterval.m_vEnd.PointClass;
            if (pointClass != IwPolyPointClassType.OnEdge)
            {
                if (pointClass == IwPolyPointClassType.OnVertex)
                {
                    bEndOnBoundary = true;
                    pVertex = (IwPolyVertex)lineSegInterval.m_vEnd.ObjectUsed;
                    IwAssert.NotNull(pVertex);
                    IwPolyEdge edge = null;
                    // At the end vertex the segment looks back toward m_cLineStart, the opposite
                    // direction from the start test.
                    IwVector3d crLineDir2 = m_cLineStart - pVertex.Point;
                    polyFace.FindVertexSector(pVertex, crLineDir2, true, out edge);
                    if (edge != null)
                    {
                        bEndInFace = true;
                    }
                }
            }
            else
            {
                bEndOnBoundary = true;
                IwPolyEdge pSector2 = (IwPolyEdge)lineSegInterval.m_vEnd.ObjectUsed;
                IwAssert.NotNull(pSector2);
                // The segment leaves the end boundary backwards, so the direction is negated.
                polyFace.EdgeLineSegOnClassify(pSector2, -m_cLineVec, out bEndInFace);
            }
            // With no boundary to judge from, the interval is sampled by a point test.
            if (bDoPointClassify && !bStartOnBoundary && !bEndOnBoundary)
            {
                // Samples the interval at Evaluate(0.4895) and maps that parameter onto the line.
                double dSampleParameter = lineSegInterval.m_vInterval.Evaluate(0.4895);
                IwVector3d crPoint = m_cLineStart + dSampleParameter * m_cLineVec;
                bool rbPointIsInPolygon;
                polyFace.PointInPolygon(crPoint, out rbPointIsInPolygon, true);
                if (rbPointIsInPolygon)
                {
                    lineSegInterval.m_vMid.ObjectUsed = polyFace;
                    lineSegInterval.m_vMid.PointClass = IwPolyPointClassType.OnFace;
                }
                // The middle can be OnFace here either from the test above or from an earlier
                // classification on pOldFace. In the second case the ends below are pointed at
                // that existing face object, and otherwise a miss returns.
                if (lineSegInterval.m_vMid.PointClass != IwPolyPointClassType.OnFace)
                {
                    return;
                }
                // Boundaries already classed OnFace are re-pointed to the middle's face, so the
                // interval refers to one face throughout.
                if (lineSegInterval.m_vStart.PointClass == IwPolyPointClassType.OnFace)
                {
                    lineSegInterval.m_vStart.ObjectUsed = lineSegInterval.m_vMid.ObjectUsed;
                }
                if (lineSegInterval.m_vEnd.PointClass == IwPolyPointClassType.OnFace)
                {
                    lineSegInterval.m_vEnd.ObjectUsed = lineSegInterval.m_vMid.ObjectUsed;
                }
            }
            else
            {
                // Both ends lie on the face boundary, but one says the segment enters the face and
                // the other says it does not. The sample point breaks the tie, and a miss leaves
                // the interval unchanged.
                if (bStartOnBoundary && bEndOnBoundary && bStartInFace != bEndInFace)
                {
                    double dTieBreakParameter = lineSegInterval.m_vInterval.Evaluate(0.4895);
                    IwVector3d crPoint2 = m_cLineStart + dTieBreakParameter * m_cLineVec;
                    bool rbPointIsInPolygon2;
                    polyFace.PointInPolygon(crPoint2, out rbPointIsInPolygon2, true);
                    if (rbPointIsInPolygon2)
                    {
                        lineSegInterval.m_vMid.ObjectUsed = polyFace;
                        lineSegInterval.m_vMid.PointClass = IwPolyPointClassType.OnFace;
                    }
                    else
                    {
                        return;
                    }
                    if (lineSegInterval.m_vMid.PointClass != IwPolyPointClassType.OnFace)
                    {
                        return;
                    }
                    if (lineSegInterval.m_vStart.PointClass == IwPolyPointClassType.OnFace)
                    {
                        lineSegInterval.m_vStart.ObjectUsed = lineSegInterval.m_vMid.ObjectUsed;
                    }
                    if (lineSegInterval.m_vEnd.PointClass == IwPolyPointClassType.OnFace)
                    {
                        lineSegInterval.m_vEnd.ObjectUsed = lineSegInterval.m_vMid.ObjectUsed;
                        return;
                    }
                }
                else if ((bStartOnBoundary && bStartInFace) || (bEndOnBoundary && bEndInFace))
                {
                    lineSegInterval.m_vMid.PointClass = IwPolyPointClassType.OnFace;
                    lineSegInterval.m_vMid.ObjectUsed = polyFace;
                    if (lineSegInterval.m_vStart.PointClass == IwPolyPointClassType.OnFace)
                    {
                        lineSegInterval.m_vStart.ObjectUsed = polyFace;
                    }
                    if (lineSegInterval.m_vEnd.PointClass == IwPolyPointClassType.OnFace)
                    {
                        lineSegInterval.m_vEnd.ObjectUsed = polyFace;
                    }
                }
            }
        }

        /// <summary>
        /// Reports whether the two matched lists share any stretch that both see on an edge or
        /// face, which is the same selection MergeClassifications uses. A pair whose midpoints do
        /// not fall inside each other's interval only raises a message and is skipped.
        /// </summary>
        public bool ClassificationsIntersect(IwLineSegClass rOther)
        {
            int lCount = Size;
            for (int i = 0; i < lCount; i++)
            {
                IwLineSegInterval lineSegInterval = this[i];
                IwLineSegInterval lineSegInterval2 = rOther[i];
                // Checks that index i denotes the same stretch on both sides: each interval's
                // midpoint must lie inside the other's interval.
                if (!lineSegInterval2.m_vInterval.ContainsValue(lineSegInterval.m_vInterval.Evaluate(0.5)))
                {
                    IwAssert.Message("Bad Param");
                    continue;
                }
                if (!lineSegInterval.m_vInterval.ContainsValue(lineSegInterval2.m_vInterval.Evaluate(0.5)))
                {
                    IwAssert.Message("Bad Param");
                    continue;
                }
                IwPolyPointClassType pointClass = lineSegInterval.m_vMid.PointClass;
                IwPolyPointClassType pointClass2 = lineSegInterval2.m_vMid.PointClass;
                if ((pointClass == IwPolyPointClassType.OnEdge || pointClass == IwPolyPointClassType.OnFace) && (pointClass2 == IwPolyPointClassType.OnEdge || pointClass2 == IwPolyPointClassType.OnFace))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Finds the first interval whose max is not below dParameter (within 1e-12) and says
        /// whether the parameter sits at its start, at its end or inside. Exact hits win first.
        /// Otherwise the parameter snaps to a boundary when its 3D point is within tolerance of a
        /// start vertex, an end vertex, the start, then the end, in that order. rdDistanceFromEnd
        /// is the 3D gap to the snapped boundary and zero otherwise.
        /// </summary>
        public void FindInterval(double dParameter, double dLastParameter, double d3DTolerance, out int rlIndex, out double rdDistanceFromEnd, out IwPolyIntervalPosition rePosition)
        {
            rlIndex = 0;
            rdDistanceFromEnd = 0.0;
            rePosition = IwPolyIntervalPosition.OnEnd;
            int lCount = Size;
            int i = 0;
            while (i < lCount)
            {
                IwLineSegInterval lineSegInterval = this[i];
                double min = lineSegInterval.m_vInterval.Min;
                double max = lineSegInterval.m_vInterval.Max;
                if (dParameter <= max + 1E-12)
                {
                    // Checked before the start test, so a zero-length interval reports OnEnd.
                    if (dParameter > max - 1E-12)
                    {
                        rlIndex = i;
                        rePosition = IwPolyIntervalPosition.OnEnd;
                        return;
                    }
                    if (dParameter < min + 1E-12)
                    {
                        rlIndex = i;
                        rePosition = IwPolyIntervalPosition.OnStart;
                        return;
                    }
                    rlIndex = i;
                    bool bSnapped = false;
                    if (lineSegInterval.m_vStart.PointClass == IwPolyPointClassType.OnVertex)
                    {
                        IwPolyVertex pSrfVtx = (IwPolyVertex)lineSegInterval.m_vStart.ObjectUsed;
                        IwAssert.NotNull(pSrfVtx);
                        // 3D point of dParameter, tested against the vertex's own tolerance plus
                        // d3DTolerance.
                        IwVector3d iwVector3d = m_cLineStart + dParameter * m_cLineVec;
                        double dStartVertexTol = pSrfVtx.Tolerance + d3DTolerance;
                        if (pSrfVtx.Point.DistanceBetween(iwVector3d) < dStartVertexTol)
                        {
                            rdDistanceFromEnd = Math.Abs(dParameter - min) * m_cLineVec.Length();
                            rePosition = IwPolyIntervalPosition.OnStart;
                            bSnapped = true;
                        }
                    }
                    if (!bSnapped)
                    {
                        if (lineSegInterval.m_vEnd.PointClass == IwPolyPointClassType.OnVertex)
                        {
                            IwPolyVertex pSrfVtx2 = (IwPolyVertex)lineSegInterval.m_vEnd.ObjectUsed;
                            IwAssert.NotNull(pSrfVtx2);
                            IwVector3d iwVector3d2 = m_cLineStart + dParameter * m_cLineVec;
                            double dEndVertexTol = pSrfVtx2.Tolerance + d3DTolerance;
                            if (pSrfVtx2.Point.DistanceBetween(iwVector3d2) < dEndVertexTol)
                            {
                                rdDistanceFromEnd = Math.Abs(dParameter - max) * m_cLineVec.Length();
                                rePosition = IwPolyIntervalPosition.OnEnd;
                                bSnapped = true;
                            }
                        }
                    }
                    if (!bSnapped)
                    {
                        // Example: interval [0.2, 0.6], |m_cLineVec| = 10 and dParameter 0.205
                        // give dStartDist 0.05. With d3DTolerance 0.1 and a start tolerance of 0,
                        // it snaps OnStart with rdDistanceFromEnd 0.05.
                        double dStartDist = Math.Abs(dParameter - min) * m_cLineVec.Length();
                        if (dStartDist < d3DTolerance + lineSegInterval.m_vStart.GetTolerance())
                        {
                            rdDistanceFromEnd = dStartDist;
                            rePosition = IwPolyIntervalPosition.OnStart;
                            bSnapped = true;
                        }
                    }
                    if (!bSnapped)
                    {
                        double dEndDist = Math.Abs(dParameter - max) * m_cLineVec.Length();
                        if (dEndDist < d3DTolerance + lineSegInterval.m_vEnd.GetTolerance())
                        {
                            rdDistanceFromEnd = dEndDist;
                            rePosition = IwPolyIntervalPosition.OnEnd;
                            bSnapped = true;
                        }
                    }
                    // Keeps successive points from piling onto one start. If dLastParameter is
                    // nearer to the start than dParameter, the snap is undone to InsideInterval.
                    // Callers pass 1.79e307 when there is no previous point; that value is always
                    // farther away, so the snap is kept.
                    if (bSnapped && rePosition == IwPolyIntervalPosition.OnStart)
                    {
                        double dLastDistFromStart = Math.Abs(dLastParameter - lineSegInterval.m_vInterval.Min);
                        double dDistFromStart = Math.Abs(dParameter - lineSegInterval.m_vInterval.Min);
                        if (dLastDistFromStart < dDistFromStart)
                        {
                            rePosition = IwPolyIntervalPosition.InsideInterval;
                        }
                        return;
                    }
                    if (!bSnapped)
                    {
                        rePosition = IwPolyIntervalPosition.InsideInterval;
                    }
                    return;
                }
                else
                {
                    i++;
                }
            }
            // Reached only when dParameter exceeds every interval's max by more than 1e-12. The
            // outputs then keep index 0 and OnEnd.
            IwAssert.Fails();
        }

        public void GetLineSeg(out IwVector3d rLineStart, out IwVector3d rLineVec)
        {
            rLineStart = m_cLineStart;
            rLineVec = m_cLineVec;
        }

        /// <summary>
        /// Chooses which boundary of interval lIndex SqueezeInterval should drop. It picks the
        /// boundary whose IwPolyPointClassType has the smaller enum value; on a tie it picks the
        /// one with the larger Deviation, and OnEnd when the deviations are equal too. Squeezing
        /// OnStart discards the start point and keeps the end, and OnEnd does the reverse.
        /// </summary>
        public IwPolyIntervalPosition FindBestSqueezeEnd(int lIndex)
        {
            IwLineSegInterval lineSegInterval = this[lIndex];
            IwPolyPointClass vStart = lineSegInterval.m_vStart;
            IwPolyPointClass vEnd = lineSegInterval.m_vEnd;
            if (vStart.PointClass < vEnd.PointClass)
            {
                return IwPolyIntervalPosition.OnStart;
            }
            if (vStart.PointClass > vEnd.PointClass)
            {
                return IwPolyIntervalPosition.OnEnd;
            }
            if (vStart.Deviation > vEnd.Deviation)
            {
                return IwPolyIntervalPosition.OnStart;
            }
            return IwPolyIntervalPosition.OnEnd;
        }

        /// <summary>
        /// Removes breaks so that rInto no longer has several intervals where crFrom has one, and
        /// crFrom has no interval that shrinks to a single break of rInto. Both ends of each crFrom
        /// interval are located in rInto. If they fall in different intervals, the shorter of the
        /// first and last is squeezed out of rInto. If they land on one boundary, the crFrom
        /// interval is squeezed and the pass restarts recursively, since crFrom's indices shifted.
        /// </summary>
        private void SqueezeToMatch(IwLineSegClass crFrom, IwLineSegClass rInto)
        {
            int lCount = crFrom.Size;
            for (int i = 0; i < lCount; i++)
            {
                IwLineSegInterval lineSegInterval = crFrom[i];
                if (lineSegInterval != null)
                {
                    int lIndex;
                    double dStartDist;
                    IwPolyIntervalPosition eStartIn;
                    // A failed lookup skips this interval instead of aborting the whole pass.
                    try
                    {
                        // The huge last-parameter keeps any OnStart snap in FindInterval. The
                        // tolerance is the larger of the boundary's own tolerance and crFrom's
                        // tolerance.
                        rInto.FindInterval(lineSegInterval.m_vInterval.Min, 1.7976931348623158E+307, Math.Max(lineSegInterval.m_vStart.GetTolerance(), crFrom.Tolerance), out lIndex, out dStartDist, out eStartIn);
                    }
                    catch
                    {
                        continue;
                    }
                    int lEndIndex;
                    double dEndDist;
                    IwPolyIntervalPosition eEndIn;
                    try
                    {
                        rInto.FindInterval(lineSegInterval.m_vInterval.Max, 1.7976931348623158E+307, Math.Max(lineSegInterval.m_vEnd.GetTolerance(), crFrom.Tolerance), out lEndIndex, out dEndDist, out eEndIn);
                    }
                    catch
                    {
                        continue;
                    }
                    // An end that lands on the start of a later interval is the same break as the
                    // end of the interval before it. Rewriting it that way avoids counting one
                    // extra interval: a start in 2 and an end OnStart of 3 become a start in 2 and
                    // an end OnEnd of 2.
                    if (eEndIn == IwPolyIntervalPosition.OnStart && lEndIndex > lIndex)
                    {
                        eEndIn = IwPolyIntervalPosition.OnEnd;
                        lEndIndex--;
                    }
                    // Symmetric rewrite: a start on the end of an earlier interval becomes the
                    // start of the next one.
                    if (eStartIn == IwPolyIntervalPosition.OnEnd && lIndex < lEndIndex)
                    {
                        eStartIn = IwPolyIntervalPosition.OnStart;
                        lIndex++;
                    }
                    if (lIndex != lEndIndex)
                    {
                        IwLineSegInterval lineSegInterval2 = rInto[lIndex];
                        IwLineSegInterval lineSegInterval3 = rInto[lEndIndex];
                        // The shorter of the two intervals is squeezed. FindBestSqueezeEnd picks
                        // which of its boundaries disappears, and the false flag keeps the outer
                        // ends of rInto in place.
                        if (lineSegInterval2.m_vInterval.Length < lineSegInterval3.m_vInterval.Length)
                        {
                            IwPolyIntervalPosition eEnd = rInto.FindBestSqueezeEnd(lIndex);
                            rInto.SqueezeInterval(lIndex, eEnd, false);
                        }
                        else
                        {
                            IwPolyIntervalPosition eEnd2 = rInto.FindBestSqueezeEnd(lEndIndex);
                            rInto.SqueezeInterval(lEndIndex, eEnd2, false);
                        }
                    }
                    else if (eStartIn == eEndIn && eStartIn != IwPolyIntervalPosition.InsideInterval)
                    {
                        IwPolyIntervalPosition eEnd3 = crFrom.FindBestSqueezeEnd(i);
                        crFrom.SqueezeInterval(i, eEnd3, true);
                        SqueezeToMatch(crFrom, rInto);
                    }
                }
            }
        }

        /// <summary>
        /// Gives this and rOther the same interval breaks, which every index-by-index method
        /// requires. First each boundary of this is located in rOther and inserted there when it
        /// falls inside an rOther interval. Then rOther's boundaries are inserted into this the
        /// same way. Example: breaks 0, 0.4, 1 and 0, 0.7, 1 both end as 0, 0.4, 0.7, 1. If the
        /// sizes still differ, SqueezeToMatch removes breaks in either direction, and any remaining
        /// mismatch fails the assert.
        /// </summary>
        public void Homogenize(IwLineSegClass rOther)
        {
            double dTolerance = Tolerance;
            double dOtherTolerance = rOther.Tolerance;
            double dPrevParameter = 1.7976931348623158E+307;
            int size = Size;
            // Boundary indices run from 0 to Size inclusive, one more than the interval count, as
            // numbered by PointClassIndex.
            for (int i = 0; i <= size; i++)
            {
                double dPointParameter;
                IwPolyPointClass iwPolyPointClass = PointClassIndex(i, out dPointParameter);
                double dPointTolerance = Math.Max(iwPolyPointClass.GetTolerance(), dTolerance);
                bool bForceInsertion = false;
                // dPrevParameter carries the previous parameter as dLastParameter, so successive points near
                // one boundary are not all snapped onto it.
                rOther.FindInterval(dPointParameter, dPrevParameter, dPointTolerance, out int lIndex, out double dDistFromEnd, out IwPolyIntervalPosition eEndIn);
                dPrevParameter = dPointParameter;
                // If the previous interval of this starts where the found rOther interval starts,
                // that rOther start already stands for boundary i - 1. Boundary i must then become
                // a new break, even if it snapped onto that start.
                if (eEndIn == IwPolyIntervalPosition.OnStart || eEndIn == IwPolyIntervalPosition.InsideInterval)
                {
                    if (i > 0)
                    {
                        IwExtent1d vInterval = this[i - 1].m_vInterval;
                        IwExtent1d other = rOther[lIndex].m_vInterval;
                        if (IwMath.AreSame(vInterval.Min, other.Min))
                        {
                            eEndIn = IwPolyIntervalPosition.InsideInterval;
                            bForceInsertion = true;
                        }
                    }
                }
                // A snap onto rOther's start that moved the point by more than tolerance / 100000
                // is refused when that start sits at the parameter of boundary i - 1, because one
                // break would otherwise stand for two boundaries.
                if (i > 0 && dDistFromEnd > dPointTolerance / 100000.0 && eEndIn == IwPolyIntervalPosition.OnStart)
                {
                    double min = rOther[lIndex].m_vInterval.Min;
                    IwPolyPointClass iwPolyPointClass2 = PointClassIndex(i - 1, out double dParameter);
                    if (IwMath.AreSame(min, dParameter))
                    {
                        eEndIn = IwPolyIntervalPosition.InsideInterval;
                        bForceInsertion = true;
                    }
                }
                // Same rule on the far side: a moved snap onto rOther's end is refused when that
                // end already matches boundary i + 1.
                if (i < Size - 1 && dDistFromEnd > dPointTolerance / 100000.0 && eEndIn == IwPolyIntervalPosition.OnEnd)
                {
                    double max = rOther[lIndex].m_vInterval.Max;
                    IwPolyPointClass iwPolyPointClass3 = PointClassIndex(i + 1, out double dParameter2);
                    if (IwMath.AreSame(max, dParameter2))
                    {
                        eEndIn = IwPolyIntervalPosition.InsideInterval;
                        bForceInsertion = true;
                    }
                }
                if (eEndIn == IwPolyIntervalPosition.OutsideInterval)
                {
                    IwAssert.Fails();
                }
                // The new break takes the class of the rOther interior it splits, so rOther still
                // describes the same geometry.
                if (eEndIn == IwPolyIntervalPosition.InsideInterval)
                {
                    IwPolyPointClass crPointClass = rOther[lIndex].m_vMid;
                    rOther.InsertPointClass(crPointClass, dPointParameter, bForceInsertion, out bool bInserted);
                    if (!bInserted)
                    {
                        IwAssert.Fails();
                    }
                }
            }
            // Second pass with the roles swapped, inserting rOther's breaks into this. Only this
            // grows here, so rOther.Size and size2 stay fixed.
            double dPrevOtherParameter = 1.7976931348623158E+307;
            int size2 = rOther.Size;
            for (int j = 0; j <= size2; j++)
            {
                IwPolyPointClass iwPolyPointClass4 = rOther.PointClassIndex(j, out double dParameter3);
                double dOtherPointTolerance = Math.Max(iwPolyPointClass4.GetTolerance(), dOtherTolerance);
                FindInterval(dParameter3, dPrevOtherParameter, dOtherPointTolerance, out int lIndex2, out double dOtherDistFromEnd, out IwPolyIntervalPosition eEndIn2);
                dPrevOtherParameter = dParameter3;
                bool bForceOtherInsertion = false;
                if (eEndIn2 == IwPolyIntervalPosition.OnStart || eEndIn2 == IwPolyIntervalPosition.InsideInterval)
                {
                    if (j > 0)
                    {
                        IwExtent1d vInterval2 = rOther[j - 1].m_vInterval;
                        IwExtent1d vInterval3 = this[lIndex2].m_vInterval;
                        if (IwMath.AreSame(vInterval2.Min, vInterval3.Min))
                        {
                            eEndIn2 = IwPolyIntervalPosition.InsideInterval;
                            bForceOtherInsertion = true;
                        }
                    }
                }
                if (j > 0 && dOtherDistFromEnd > dOtherPointTolerance / 100000.0 && eEndIn2 == IwPolyIntervalPosition.OnStart)
                {
                    double min2 = this[lIndex2].m_vInterval.Min;
                    IwPolyPointClass iwPolyPointClass5 = rOther.PointClassIndex(j - 1, out double dParameter4);
                    if (IwMath.AreSame(min2, dParameter4))
                    {
                        eEndIn2 = IwPolyIntervalPosition.InsideInterval;
                        bForceOtherInsertion = true;
                    }
                }
                if (j < rOther.Size && dOtherDistFromEnd > dOtherPointTolerance / 100000.0 && eEndIn2 == IwPolyIntervalPosition.OnEnd)
                {
                    double max2 = this[lIndex2].m_vInterval.Max;
                    IwPolyPointClass iwPolyPointClass6 = rOther.PointClassIndex(j + 1, out double dParameter5);
                    if (IwMath.AreSame(max2, dParameter5))
                    {
                        eEndIn2 = IwPolyIntervalPosition.InsideInterval;
                        bForceOtherInsertion = true;
                    }
                }
                if (eEndIn2 == IwPolyIntervalPosition.OutsideInterval)
                {
                    IwAssert.Fails();
                }
                if (eEndIn2 == IwPolyIntervalPosition.InsideInterval)
                {
                    IwPolyPointClass crPointClass2 = this[lIndex2].m_vMid;
                    InsertPointClass(crPointClass2, dParameter3, bForceOtherInsertion, out bool bInserted2);
                    if (!bInserted2)
                    {
                        IwAssert.Fails();
                    }
                }
            }
            // Breaks that insertion could not match are removed, first from rOther and then, if
            // still needed, from this.
            if (Size != rOther.Size)
            {
                SqueezeToMatch(this, rOther);
                if (Size != rOther.Size)
                {
                    SqueezeToMatch(rOther, this);
                }

                if (Size != rOther.Size)
                {
                    IwAssert.Fails();
                }
            }
        }

        /// <summary>
        /// Imprints one classified interval, given by its parameters and its start, middle and end
        /// classes, onto this list. Its ends are located with FindInterval. Ends that fall inside
        /// an interval are added by InsertPointClass, and ends on existing boundaries are combined
        /// into them. The middle class is then combined into the single interval between the two
        /// ends. An input spanning more than two existing intervals only raises a warning and
        /// changes nothing.
        /// </summary>
        public void InsertLineSegInterval(IwLineSegInterval crLineSegInterval)
        {
            double dStartTolerance = Math.Max(crLineSegInterval.m_vStart.GetTolerance(), m_dTolerance);
            FindInterval(crLineSegInterval.m_vInterval.Min, 1.7976931348623158E+307, dStartTolerance, out int lIndex, out double _, out IwPolyIntervalPosition eEndIn);
            IwAssert.IsTrue(eEndIn != IwPolyIntervalPosition.OutsideInterval);
            double dEndTolerance = Math.Max(crLineSegInterval.m_vEnd.GetTolerance(), m_dTolerance);
            FindInterval(crLineSegInterval.m_vInterval.Max, 1.7976931348623158E+307, dEndTolerance, out int lIndex2, out double _, out IwPolyIntervalPosition eEndIn2);
            IwAssert.IsTrue(eEndIn2 != IwPolyIntervalPosition.OutsideInterval);
            // An end on a later start is rewritten as the end of the earlier interval, and a start
            // on an earlier end as the start of the next one, as in SqueezeToMatch.
            if (eEndIn2 == IwPolyIntervalPosition.OnStart && lIndex2 > lIndex)
            {
                eEndIn2 = IwPolyIntervalPosition.OnEnd;
                lIndex2--;
            }
            if (eEndIn == IwPolyIntervalPosition.OnEnd && lIndex < lIndex2)
            {
                eEndIn = IwPolyIntervalPosition.OnStart;
                lIndex++;
            }
            // The input still covers two adjacent intervals. When the break between them is a
            // vertex and exactly one side's middle is on an edge, the input goes wholly into the
            // side whose middle is not on an edge. Otherwise the lower interval's end is squeezed,
            // leaving one interval at lLowIndex.
            if (lIndex != lIndex2)
            {
                int lLowIndex = Math.Min(lIndex, lIndex2);
                int lHighIndex = Math.Max(lIndex, lIndex2);
                if (lHighIndex - lLowIndex > 1)
                {
                    IwAssert.Warning("1 LZ04E50455 IwLineSegClass::InsertLineSegInterval - Not an error, but need to make arrayque");
                    return;
                }
                IwLineSegInterval lineSegInterval = this[lLowIndex];
                IwLineSegInterval lineSegInterval2 = this[lHighIndex];
                if (lineSegInterval.m_vEnd.PointClass == IwPolyPointClassType.OnVertex)
                {
                    if (lineSegInterval.m_vMid.PointClass == IwPolyPointClassType.OnEdge && lineSegInterval2.m_vMid.PointClass != IwPolyPointClassType.OnEdge)
                    {
                        lIndex2 = (lIndex = lHighIndex);
                    }
                    else if (lineSegInterval.m_vMid.PointClass != IwPolyPointClassType.OnEdge && lineSegInterval2.m_vMid.PointClass == IwPolyPointClassType.OnEdge)
                    {
                        lIndex2 = (lIndex = lLowIndex);
                    }
                    else
                    {
                        SqueezeInterval(lLowIndex, IwPolyIntervalPosition.OnEnd, false);
                        lIndex2 = (lIndex = lLowIndex);
                    }
                }
                else
                {
                    SqueezeInterval(lLowIndex, IwPolyIntervalPosition.OnEnd, false);
                    lIndex2 = (lIndex = lLowIndex);
                }
            }
            IwLineSegInterval lineSegInterval3 = this[lIndex];
            // Both ends are on the same boundary, so the input is degenerate there. Both of its
            // end classes are combined into that boundary and nothing else changes.
            if (eEndIn == eEndIn2)
            {
                if (eEndIn == IwPolyIntervalPosition.OnStart || eEndIn == IwPolyIntervalPosition.OnEnd)
                {
                    if (eEndIn == IwPolyIntervalPosition.OnStart)
                    {
                        lineSegInterval3.m_vStart = lineSegInterval3.m_vStart.Combine(crLineSegInterval.m_vStart);
                        lineSegInterval3.m_vStart = lineSegInterval3.m_vStart.Combine(crLineSegInterval.m_vEnd);
                        return;
                    }
                    lineSegInterval3.m_vEnd = lineSegInterval3.m_vEnd.Combine(crLineSegInterval.m_vStart);
                    lineSegInterval3.m_vEnd = lineSegInterval3.m_vEnd.Combine(crLineSegInterval.m_vEnd);
                    return;
                }
            }
            if (eEndIn == IwPolyIntervalPosition.OnStart)
            {
                lineSegInterval3.m_vStart = lineSegInterval3.m_vStart.Combine(crLineSegInterval.m_vStart);
            }
            else if (eEndIn == IwPolyIntervalPosition.InsideInterval)
            {
                // Splits the interval at the input's start. The input then lies in the following
                // interval, hence lIndex++. A refused split abandons the insertion.
                InsertPointClass(crLineSegInterval.m_vStart, crLineSegInterval.m_vInterval.Min, false, out bool bInserted);
                if (!bInserted)
                {
                    return;
                }
                lIndex++;
            }
            else
            {
                IwAssert.Fails();
            }
            IwLineSegInterval lineSegInterval4 = this[lIndex];
            if (eEndIn2 == IwPolyIntervalPosition.OnEnd)
            {
                lineSegInterval4.m_vEnd = lineSegInterval4.m_vEnd.Combine(crLineSegInterval.m_vEnd);
            }
            else if (eEndIn2 == IwPolyIntervalPosition.InsideInterval)
            {
                // The end is looked up again because inserting the start shifted the intervals.
                // The end break is added only if it still falls strictly inside an interval.
                FindInterval(crLineSegInterval.m_vInterval.Max, 1.7976931348623158E+307, dEndTolerance, out int _, out double _, out IwPolyIntervalPosition eEndIn3);
                if (eEndIn3 != IwPolyIntervalPosition.InsideInterval)
                {
                    return;
                }
                InsertPointClass(crLineSegInterval.m_vEnd, crLineSegInterval.m_vInterval.Max, false, out bool _);
            }

            // lIndex now names the interval that runs from the input's start to its end, so the
            // input's middle class is combined into it.
            IwLineSegInterval lineSegInterval5 = this[lIndex];
            lineSegInterval5.m_vMid = lineSegInterval5.m_vMid.Combine(crLineSegInterval.m_vMid);
        }

        /// <summary>
        /// Adds a break with class crPointClass at dParameter. Near an existing boundary, the class
        /// is normally combined into both stored copies of that boundary. A split is forced instead
        /// when that boundary is a different topological object, or an unknown boundary the
        /// parameter really moves. A split is refused, with rbInsertionMade false, when the
        /// interval's classified middle refers to an object other than crPointClass's.
        /// </summary>
        public void InsertPointClass(IwPolyPointClass crPointClass, double dParameter, bool bForceInsertion, out bool rbInsertionMade)
        {
            rbInsertionMade = false;
            // The snapping tolerance is the largest of the point's tolerance, the line's tolerance
            // and the point's deviation.
            double dTolerance = Math.Max(crPointClass.GetTolerance(), Tolerance);
            dTolerance = Math.Max(dTolerance, crPointClass.Deviation);
            FindInterval(dParameter, 1.7976931348623158E+307, dTolerance, out int lIndex, out double dDistFromEnd, out IwPolyIntervalPosition eEndIn);
            IwAssert.IsTrue(eEndIn != IwPolyIntervalPosition.OutsideInterval);
            IwLineSegInterval lineSegInterval = this[lIndex];
            if (eEndIn == IwPolyIntervalPosition.OnStart)
            {
                if (lineSegInterval.m_vStart.PointClass == IwPolyPointClassType.OnEdge && crPointClass.PointClass == IwPolyPointClassType.OnEdge && lineSegInterval.m_vStart.ObjectUsed != crPointClass.ObjectUsed && !IwMath.AreSame(lineSegInterval.m_vInterval.Min, dParameter))
                {
                    bForceInsertion = true;
                }
                if (lineSegInterval.m_vStart.PointClass == IwPolyPointClassType.OnVertex && crPointClass.PointClass == IwPolyPointClassType.OnVertex)
                {
                    IwPolyVertex pSrfVtx = (IwPolyVertex)lineSegInterval.m_vStart.ObjectUsed;
                    IwPolyVertex pSrfVtx2 = (IwPolyVertex)crPointClass.ObjectUsed;
                    if (!ReferenceEquals(pSrfVtx, pSrfVtx2) && !IwMath.AreSame(lineSegInterval.m_vInterval.Min, dParameter))
                    {
                        bForceInsertion = true;
                    }
                }
                // The first interval's unknown start is a free end of the segment. Moving it by
                // more than a hundredth of the tolerance makes a new break rather than
                // reclassifying that start.
                if (lIndex == 0 && lineSegInterval.m_vStart.PointClass == IwPolyPointClassType.Unknown && dDistFromEnd > dTolerance / 100.0)
                {
                    bForceInsertion = true;
                }
                bool bStartVertexMeetsEdge = false;
                IwPolyEdge iwPolyEdge = null;
                IwPolyVertex pSrfVtx3 = null;
                if (lineSegInterval.m_vStart.PointClass == IwPolyPointClassType.OnVertex && crPointClass.PointClass == IwPolyPointClassType.OnEdge)
                {
                    bStartVertexMeetsEdge = true;
                    pSrfVtx3 = (IwPolyVertex)lineSegInterval.m_vStart.ObjectUsed;
                    iwPolyEdge = (IwPolyEdge)crPointClass.ObjectUsed;
                }
                if (lineSegInterval.m_vStart.PointClass == IwPolyPointClassType.OnEdge && crPointClass.PointClass == IwPolyPointClassType.OnVertex)
                {
                    bStartVertexMeetsEdge = true;
                    pSrfVtx3 = (IwPolyVertex)crPointClass.ObjectUsed;
                    iwPolyEdge = (IwPolyEdge)lineSegInterval.m_vStart.ObjectUsed;
                }
                if (bStartVertexMeetsEdge)
                {
                    IwPolyVertex endVertex = iwPolyEdge.StartVertex;
                    IwPolyVertex endVertex2 = iwPolyEdge.EndVertex;
                    if (!ReferenceEquals(pSrfVtx3, endVertex) && !ReferenceEquals(pSrfVtx3, endVertex2) && !IwMath.AreSame(lineSegInterval.m_vInterval.Min, dParameter))
                    {
                        bForceInsertion = true;
                    }
                }
                // Relative slack: for an interval [0.5, 1.5] it is 1e-12 * 2 = 2e-12. Any
                // parameter beyond 0.5 + 2e-12 splits off a new break instead of relabelling an
                // unknown start.
                double dStartSlack = 1E-12 * (Math.Abs(lineSegInterval.m_vInterval.Min) + Math.Abs(lineSegInterval.m_vInterval.Max));
                if (lineSegInterval.m_vStart.PointClass == IwPolyPointClassType.Unknown && dParameter > lineSegInterval.m_vInterval.Min + dStartSlack)
                {
                    bForceInsertion = true;
                }
            }
            if (eEndIn == IwPolyIntervalPosition.OnEnd)
            {
                if (lineSegInterval.m_vEnd.PointClass == IwPolyPointClassType.OnEdge && crPointClass.PointClass == IwPolyPointClassType.OnEdge && lineSegInterval.m_vEnd.ObjectUsed != crPointClass.ObjectUsed && !IwMath.AreSame(lineSegInterval.m_vInterval.Max, dParameter))
                {
                    bForceInsertion = true;
                }
                if (lineSegInterval.m_vEnd.PointClass == IwPolyPointClassType.OnVertex && crPointClass.PointClass == IwPolyPointClassType.OnVertex)
                {
                    IwPolyVertex pSrfVtx4 = (IwPolyVertex)lineSegInterval.m_vEnd.ObjectUsed;
                    IwPolyVertex pSrfVtx5 = (IwPolyVertex)crPointClass.ObjectUsed;
                    if (!ReferenceEquals(pSrfVtx4, pSrfVtx5) && !IwMath.AreSame(lineSegInterval.m_vInterval.Max, dParameter))
                    {
                        bForceInsertion = true;
                    }
                }
                // Mirrors the start rule for the unknown end of the last interval.
                if (lIndex == Size - 1 && lineSegInterval.m_vEnd.PointClass == IwPolyPointClassType.Unknown && dDistFromEnd > dTolerance / 100.0)
                {
                    bForceInsertion = true;
                }
                bool bEndVertexMeetsEdge = false;
                IwPolyEdge iwPolyEdge2 = null;
                IwPolyVertex pSrfVtx6 = null;
                if (lineSegInterval.m_vEnd.PointClass == IwPolyPointClassType.OnVertex && crPointClass.PointClass == IwPolyPointClassType.OnEdge)
                {
                    bEndVertexMeetsEdge = true;
                    pSrfVtx6 = (IwPolyVertex)lineSegInterval.m_vEnd.ObjectUsed;
                    iwPolyEdge2 = (IwPolyEdge)crPointClass.ObjectUsed;
                }
                if (lineSegInterval.m_vEnd.PointClass == IwPolyPointClassType.OnEdge && crPointClass.PointClass == IwPolyPointClassType.OnVertex)
                {
                    bEndVertexMeetsEdge = true;
                    pSrfVtx6 = (IwPolyVertex)crPointClass.ObjectUsed;
                    iwPolyEdge2 = (IwPolyEdge)lineSegInterval.m_vEnd.ObjectUsed;
                }
                if (bEndVertexMeetsEdge)
                {
                    IwPolyVertex endVertex3 = iwPolyEdge2.StartVertex;
                    IwPolyVertex endVertex4 = iwPolyEdge2.EndVertex;
                    if (!ReferenceEquals(pSrfVtx6, endVertex3) && !ReferenceEquals(pSrfVtx6, endVertex4) && !IwMath.AreSame(lineSegInterval.m_vInterval.Max, dParameter))
                    {
                        bForceInsertion = true;
                    }
                }
                // The slack here scales with dParameter alone, so it is 1e-12 at parameter 1.
                double dEndSlack = 1E-12 * Math.Abs(dParameter);
                if (lineSegInterval.m_vEnd.PointClass == IwPolyPointClassType.Unknown && dParameter < lineSegInterval.m_vInterval.Max - dEndSlack)
                {
                    bForceInsertion = true;
                }
            }
            if (eEndIn == IwPolyIntervalPosition.InsideInterval || bForceInsertion)
            {
                // An interval whose middle is already on some object cannot take a break on
                // another object, so nothing is inserted.
                if (lineSegInterval.m_vMid.PointClass != IwPolyPointClassType.Unknown && lineSegInterval.m_vMid.ObjectUsed != crPointClass.ObjectUsed)
                {
                    rbInsertionMade = false;
                    return;
                }
                rbInsertionMade = true;
                // The copy keeps the original's classes. After InsertAt, the left part ends at
                // dParameter with crPointClass and the right part starts there, so the two halves
                // cover the old interval exactly.
                IwLineSegInterval iwLineSegInterval = new IwLineSegInterval(new IwExtent1d(0.0, 1.0));
                iwLineSegInterval.CopyFrom(this[lIndex]);
                InsertAt(lIndex + 1, iwLineSegInterval, 1);
                IwLineSegInterval lineSegInterval2 = this[lIndex];
                IwLineSegInterval lineSegInterval3 = this[lIndex + 1];
                lineSegInterval2.m_vEnd = crPointClass;
                lineSegInterval2.m_vInterval.SetMinMax(lineSegInterval2.m_vInterval.Min, dParameter);
                lineSegInterval3.m_vStart = crPointClass;
                lineSegInterval3.m_vInterval.SetMinMax(dParameter, lineSegInterval3.m_vInterval.Max);
                return;
            }
            if (eEndIn == IwPolyIntervalPosition.OnStart)
            {
                // A shared boundary is stored as this interval's start and the previous interval's
                // end, and both copies are combined so they stay in step.
                lineSegInterval.m_vStart = lineSegInterval.m_vStart.Combine(crPointClass);
                rbInsertionMade = true;
                if (lIndex > 0)
                {
                    IwLineSegInterval lineSegInterval4 = this[lIndex - 1];
                    lineSegInterval4.m_vEnd = lineSegInterval4.m_vEnd.Combine(crPointClass);
                    return;
                }
            }
            else if (eEndIn == IwPolyIntervalPosition.OnEnd)
            {
                lineSegInterval.m_vEnd = lineSegInterval.m_vEnd.Combine(crPointClass);
                rbInsertionMade = true;
                if (lIndex < Size - 1)
                {
                    IwLineSegInterval lineSegInterval5 = this[lIndex + 1];
                    lineSegInterval5.m_vStart = lineSegInterval5.m_vStart.Combine(crPointClass);
                    return;
                }
            }
        }

        /// <summary>
        /// Imprints both lists wherever both see an edge or face in the middle at the same index,
        /// calling MergeInterval on each side; the lists must already share breaks. The optional
        /// arrays are cleared first and then collect, across all indices, the faces and edges
        /// MergeInterval reports for each side. The scratch arrays come from the Bin pools and go
        /// back in the finally block, even if a merge throws.
        /// </summary>
        public void MergeClassifications(IwLineSegClass rOther, IwTArray<IwPolyFace> pOptNewFaces, IwTArray<IwPolyFace> pOptNewFacesOther, IwTArray<IwPolyEdge> pOptNewEdges, IwTArray<IwPolyEdge> pOptNewEdgesOther)
        {
            if (pOptNewFaces != null)
            {
                pOptNewFaces.ReSet();
            }
            if (pOptNewFacesOther != null)
            {
                pOptNewFacesOther.ReSet();
            }
            if (pOptNewEdges != null)
            {
                pOptNewEdges.ReSet();
            }
            if (pOptNewEdgesOther != null)
            {
                pOptNewEdgesOther.ReSet();
            }
            IwTArray<IwPolyFace> newFaces = IwPolyFace.Bin.RecycleArray();
            IwTArray<IwPolyFace> otherNewFaces = IwPolyFace.Bin.RecycleArray();
            IwTArray<IwPolyEdge> newEdges = IwPolyEdge.Bin.RecycleArray();
            IwTArray<IwPolyEdge> otherNewEdges = IwPolyEdge.Bin.RecycleArray();
            try
            {
                int lCount = Size;
                for (int i = 0; i < lCount; i++)
                {
                    IwLineSegInterval lineSegInterval = this[i];
                    IwLineSegInterval otherInterval = rOther[i];
                    if (!otherInterval.m_vInterval.ContainsValue(lineSegInterval.m_vInterval.Evaluate(0.5)))
                    {
                        IwAssert.Message("Bad Param");
                        continue;
                    }
                    if (!lineSegInterval.m_vInterval.ContainsValue(otherInterval.m_vInterval.Evaluate(0.5)))
                    {
                        IwAssert.Message("Bad Param");
                        continue;
                    }
                    IwPolyPointClassType pointClass = lineSegInterval.m_vMid.PointClass;
                    IwPolyPointClassType otherPointClass = otherInterval.m_vMid.PointClass;
                    if ((pointClass == IwPolyPointClassType.OnEdge || pointClass == IwPolyPointClassType.OnFace) && (otherPointClass == IwPolyPointClassType.OnEdge || otherPointClass == IwPolyPointClassType.OnFace))
                    {
                        // MergeInterval clears newFaces and newEdges on entry, so each append adds
                        // only this interval's results.
                        MergeInterval(i, newFaces, newEdges);
                        if (pOptNewFaces != null)
                        {
                            _ = pOptNewFaces.Append(newFaces);
                        }
                        if (pOptNewEdges != null)
                        {
                            _ = pOptNewEdges.Append(newEdges);
                        }
                        rOther.MergeInterval(i, otherNewFaces, otherNewEdges);
                        if (pOptNewFacesOther != null)
                        {
                            _ = pOptNewFacesOther.Append(otherNewFaces);
                        }
                        if (pOptNewEdgesOther != null)
                        {
                            _ = pOptNewEdgesOther.Append(otherNewEdges);
                        }
                    }
                }
            }
            finally
            {
                IwPolyEdge.Bin.RecycleArray(newEdges);
                IwPolyEdge.Bin.RecycleArray(otherNewEdges);
                IwPolyFace.Bin.RecycleArray(otherNewFaces);
                IwPolyFace.Bin.RecycleArray(newFaces);
            }
        }

        /// <summary>
        /// Turns interval lIntervalIndex into real topology. Its two boundaries are merged, and
        /// when its middle lies on a face, the two boundary vertices are joined by an existing or a
        /// new edge. If the new edge splits the face, every interval of this list whose middle
        /// referred to the old face is reclassified against the new one.
        /// </summary>
        public void MergeInterval(int lIntervalIndex, IwTArray<IwPolyFace> pOptNewFaces, IwTArray<IwPolyEdge> pOptNewEdges)
        {
            if (pOptNewFaces != null)
            {
                pOptNewFaces.ReSet();
            }
            if (pOptNewEdges != null)
            {
                pOptNewEdges.ReSet();
            }
            IwLineSegInterval lineSegInterval = this[lIntervalIndex];
            if (lineSegInterval.m_vMid.PointClass == IwPolyPointClassType.Unknown)
            {
                return;
            }
            IwExtent1d vInterval = lineSegInterval.m_vInterval;
            IwVector3d iwVector3d = m_cLineStart + m_cLineVec * vInterval.Min;
            IwVector3d crSecondPoint = m_cLineStart + m_cLineVec * vInterval.Max;
            // The two end points are closer than m_dTolerance, so merging them would make them
            // coincide. Only a message is raised.
            if (iwVector3d.DistanceBetween(crSecondPoint) < m_dTolerance)
            {
                IwAssert.Message("LZ05F50494 IwLineSegClass::MergeInterval - Setting up to merge points that are already too close");
                return;
            }
            // An unknown boundary of an on-face interval is taken to lie on the same face, and the
            // copy held by the neighbouring interval is updated as well.
            if (lineSegInterval.m_vStart.PointClass == IwPolyPointClassType.Unknown && lineSegInterval.m_vMid.PointClass == IwPolyPointClassType.OnFace)
            {
                lineSegInterval.m_vStart.PointClass = IwPolyPointClassType.OnFace;
                lineSegInterval.m_vStart.ObjectUsed = lineSegInterval.m_vMid.ObjectUsed;
                SetPointClassMate(lIntervalIndex, lineSegInterval.m_vStart);
            }
            if (lineSegInterval.m_vEnd.PointClass == IwPolyPointClassType.Unknown && lineSegInterval.m_vMid.PointClass == IwPolyPointClassType.OnFace)
            {
                lineSegInterval.m_vEnd.PointClass = IwPolyPointClassType.OnFace;
                lineSegInterval.m_vEnd.ObjectUsed = lineSegInterval.m_vMid.ObjectUsed;
                SetPointClass(lIntervalIndex + 1, lineSegInterval.m_vEnd);
            }
            // Merges boundary lIntervalIndex (this interval's start) and lIntervalIndex + 1 (its
            // end). The casts below expect both boundaries to refer to vertices afterwards.
            MergePointClass(lIntervalIndex, pOptNewEdges);
            MergePointClass(lIntervalIndex + 1, pOptNewEdges);
            IwPolyVertex pStartVertex = (IwPolyVertex)lineSegInterval.m_vStart.ObjectUsed;
            IwPolyVertex pEndVertex = (IwPolyVertex)lineSegInterval.m_vEnd.ObjectUsed;
            // Both ends merged into one vertex, so there is nothing to connect.
            if (ReferenceEquals(pStartVertex, pEndVertex))
            {
                return;
            }
            // An edge that already joins the two vertices is reused, turning the middle into
            // OnEdge without changing the topology.
            if (lineSegInterval.m_vMid.PointClass == IwPolyPointClassType.OnFace)
            {
                // vertexEdges is borrowed from the pool and returned after the scan.
                IwTArray<IwPolyEdge> vertexEdges = IwPolyEdge.Bin.RecycleArray();
                pStartVertex.GetPolyEdges(vertexEdges);
                int lEdgeCount = vertexEdges.Size;
                for (int i = 0; i < lEdgeCount; i++)
                {
                    IwPolyEdge iwPolyEdge = vertexEdges[i];
                    IwAssert.NotNull(iwPolyEdge);
                    if (ReferenceEquals(iwPolyEdge.StartVertex, pEndVertex) || ReferenceEquals(iwPolyEdge.EndVertex, pEndVertex))
                    {
                        lineSegInterval.m_vMid.PointClass = IwPolyPointClassType.OnEdge;
                        lineSegInterval.m_vMid.ObjectUsed = iwPolyEdge;
                        break;
                    }
                }
                IwPolyEdge.Bin.RecycleArray(vertexEdges);
            }
            if (lineSegInterval.m_vMid.PointClass == IwPolyPointClassType.OnFace)
            {
                IwPolyFace iwPolyFace = (IwPolyFace)lineSegInterval.m_vMid.ObjectUsed;
                IwPolyBrep polyBrep = iwPolyFace.PolyBrep;
                IwPolyEdge pNewEdge = null;
                IwPolyLoop pNewLoop = null;
                IwPolyFace pNewFace = null;
                double tolerance = iwPolyFace.Tolerance;
                // Adds an edge between the two vertices inside the face. A split reports pNewFace,
                // which joins the old face's IwCPolyFace group, created here when the face has
                // none.
                polyBrep.MakeEdgeInFace(iwPolyFace, pStartVertex, pEndVertex, tolerance, out pNewEdge, out pNewLoop, out pNewFace, false, false);
                if (pNewFace != null)
                {
                    IwCPolyFace iwCPolyFace = iwPolyFace.CPolyFace;
                    if (iwCPolyFace == null)
                    {
                        iwCPolyFace = new IwCPolyFace(iwPolyFace);
                    }
                    iwCPolyFace.AddPolyFace(pNewFace);
                    pOptNewFaces?.Add(pNewFace);
                }
                if (pNewEdge != null)
                {
                    if (pOptNewEdges != null)
                    {
                        pOptNewEdges.Add(pNewEdge);
                    }
                    // The new edge and its Radial take the face tolerance, and the middle then
                    // lies on the new edge.
                    pNewEdge.SetTolerance(tolerance, false);
                    pNewEdge.Radial.SetTolerance(tolerance, false);
                    lineSegInterval.m_vMid.ObjectUsed = pNewEdge;
                    lineSegInterval.m_vMid.PointClass = IwPolyPointClassType.OnEdge;
                }
                // Intervals on the old face may now lie in the new one, so each is rechecked with
                // a point test against pNewFace.
                if (pNewFace != null)
                {
                    int lCount = Size;
                    for (int j = 0; j < lCount; j++)
                    {
                        ClassifyFaceInterval(j, true, pNewFace, iwPolyFace);
                    }
                }
            }
        }

        /// <summary>
        /// Merges boundary lPointClassIndex at the 3D location of its parameter. On an edge the
        /// location is first dropped onto the edge; on a face it is projected onto the face plane.
        /// Merge then acts on the classification, and the result is written back to both stored
        /// copies of the boundary. When Merge reports exactly two edges, every reference in this
        /// list to the original edge moves to whichever of the two lies within tolerance of that
        /// start, end or midpoint.
        /// </summary>
        public void MergePointClass(int lPointClassIndex, IwTArray<IwPolyEdge> pOptNewEdges)
        {
            IwTArray<IwPolyEdge> mergedEdges = IwPolyEdge.Bin.RecycleArray();
            try
            {
                double dParameter;
                IwPolyPointClass iwPolyPointClass = PointClassIndex(lPointClassIndex, out dParameter);
                IwVector3d iwVector3d = m_cLineStart + dParameter * m_cLineVec;
                IwPolyEdge iwPolyEdge = null;
                if (iwPolyPointClass.PointClass == IwPolyPointClassType.OnEdge)
                {
                    iwPolyEdge = (IwPolyEdge)iwPolyPointClass.ObjectUsed;
                    // Replaces the line point with the nearest edge point and reports that edge to
                    // the caller.
                    iwPolyEdge.DropPoint(iwVector3d, out double rdParam, out double _);
                    iwPolyEdge.EvaluatePoint(rdParam, out iwVector3d);
                    pOptNewEdges?.Add(iwPolyEdge);
                }
                if (iwPolyPointClass.PointClass == IwPolyPointClassType.OnFace)
                {
                    IwPolyFace iwPolyFace = (IwPolyFace)iwPolyPointClass.ObjectUsed;
                    IwVector3d point = iwPolyFace.GetPoint(false);
                    iwPolyFace.GetNormal(false, false, out IwVector3d normal);
                    IwGeometryUtilities.PointProjectToPlane(iwVector3d, point, normal, out IwVector3d rMapToHere);
                    iwVector3d = rMapToHere;
                }
                // Edges reported by Merge are passed on as well. mergedEdges is a borrowed scratch
                // array that goes back to the pool in finally.
                iwPolyPointClass.Merge(iwVector3d, m_dTolerance, mergedEdges);
                if (pOptNewEdges != null)
                {
                    _ = pOptNewEdges.Append(mergedEdges);
                }
                SetPointClass(lPointClassIndex, iwPolyPointClass);
                // A start or end that neither edge reaches within tolerance fails the assert. A
                // middle that neither edge reaches keeps its old reference.
                if (mergedEdges.Size == 2)
                {
                    IwPolyEdge pFirstHalfEdge = mergedEdges[0];
                    IwPolyEdge pSecondHalfEdge = mergedEdges[1];
                    int size = Size;
                    for (int i = 0; i < size; i++)
                    {
                        IwLineSegInterval lineSegInterval = this[i];
                        if (ReferenceEquals(lineSegInterval.m_vStart.ObjectUsed, iwPolyEdge))
                        {
                            double min = lineSegInterval.m_vInterval.Min;
                            IwVector3d startPoint = m_cLineStart + min * m_cLineVec;
                            pFirstHalfEdge.DropPoint(startPoint, out double _, out double dStartDist);
                            if (dStartDist < m_dTolerance + pFirstHalfEdge.Tolerance)
                            {
                                lineSegInterval.m_vStart.ObjectUsed = pFirstHalfEdge;
                            }
                            else
                            {
                                pSecondHalfEdge.DropPoint(startPoint, out double _, out dStartDist);
                                if (dStartDist < m_dTolerance + pSecondHalfEdge.Tolerance)
                                {
                                    lineSegInterval.m_vStart.ObjectUsed = pSecondHalfEdge;
                                }
                                else
                                {
                                    IwAssert.Fails();
                                }
                            }
                        }
                        if (ReferenceEquals(lineSegInterval.m_vEnd.ObjectUsed, iwPolyEdge))
                        {
                            double max = lineSegInterval.m_vInterval.Max;
                            IwVector3d endPoint = m_cLineStart + max * m_cLineVec;
                            pFirstHalfEdge.DropPoint(endPoint, out double _, out double dEndDist);
                            if (dEndDist < m_dTolerance + pFirstHalfEdge.Tolerance)
                            {
                                lineSegInterval.m_vEnd.ObjectUsed = pFirstHalfEdge;
                            }
                            else
                            {
                                pSecondHalfEdge.DropPoint(endPoint, out double _, out dEndDist);
                                if (dEndDist < m_dTolerance + pSecondHalfEdge.Tolerance)
                                {
                                    lineSegInterval.m_vEnd.ObjectUsed = pSecondHalfEdge;
                                }
                                else
                                {
                                    IwAssert.Fails();
                                }
                            }
                        }
                        if (ReferenceEquals(lineSegInterval.m_vMid.ObjectUsed, iwPolyEdge))
                        {
                            double dMidParameter = lineSegInterval.m_vInterval.Evaluate(0.5);
                            IwVector3d midPoint = m_cLineStart + dMidParameter * m_cLineVec;
                            pFirstHalfEdge.DropPoint(midPoint, out double _, out double dMidDist);
                            if (dMidDist < m_dTolerance + pFirstHalfEdge.Tolerance)
                            {
                                lineSegInterval.m_vMid.ObjectUsed = pFirstHalfEdge;
                            }
                            else
                            {
                                pSecondHalfEdge.DropPoint(midPoint, out double _, out dMidDist);
                                if (dMidDist < m_dTolerance + pSecondHalfEdge.Tolerance)
                                {
                                    lineSegInterval.m_vMid.ObjectUsed = pSecondHalfEdge;
                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                IwPolyEdge.Bin.RecycleArray(mergedEdges);
            }
        }

        /// <summary>
        /// Numbers the Size + 1 boundaries. An index i below Size is the start of interval i, with
        /// parameter Min, and index Size is the end of the last interval, with parameter Max. With
        /// three intervals, indices 0, 1 and 2 are starts and 3 is the final end.
        /// </summary>
        public IwPolyPointClass PointClassIndex(int lPointClassIndex, out double rdParameter)
        {
            IwAssert.IsTrue(lPointClassIndex <= Size);
            if (lPointClassIndex == Size)
            {
                IwLineSegInterval lineSegInterval = this[Size - 1];
                rdParameter = lineSegInterval.m_vInterval.Max;
                return lineSegInterval.m_vEnd;
            }
            IwLineSegInterval lineSegInterval2 = this[lPointClassIndex];
            rdParameter = lineSegInterval2.m_vInterval.Min;
            return lineSegInterval2.m_vStart;
        }

        /// <summary>
        /// Writes boundary i into both places it is stored: the start of interval i and the end of
        /// interval i - 1. Index Size writes only the last end, and index 0 only the first start.
        /// </summary>
        public void SetPointClass(int lPointClassIndex, IwPolyPointClass pointClass)
        {
            IwAssert.IsTrue(lPointClassIndex <= Size);
            if (lPointClassIndex == Size)
            {
                this[Size - 1].m_vEnd = pointClass;
                return;
            }
            this[lPointClassIndex].m_vStart = pointClass;
            if (lPointClassIndex > 0)
            {
                this[lPointClassIndex - 1].m_vEnd = pointClass;
            }
        }

        /// <summary>
        /// Returns the second stored copy of boundary i, the end of interval i - 1. The outer
        /// boundaries have no second copy, so fails is set and this[0].m_vStart is returned.
        /// </summary>
        public IwPolyPointClass PointClassMate(int lPointClassIndex, out bool fails)
        {
            IwAssert.IsTrue(lPointClassIndex <= Size);
            if (lPointClassIndex == Size || lPointClassIndex == 0)
            {
                fails = true;
                return this[0].m_vStart;
            }
            fails = false;
            return this[lPointClassIndex - 1].m_vEnd;
        }

        /// <summary>
        /// Writes only the second copy of boundary i and does nothing for the outer boundaries.
        /// MergeInterval calls it after updating an interval's start in place.
        /// </summary>
        public void SetPointClassMate(int lPointClassIndex, IwPolyPointClass sNewMate)
        {
            IwAssert.IsTrue(lPointClassIndex <= Size);
            if (lPointClassIndex == Size || lPointClassIndex == 0)
            {
                return;
            }
            this[lPointClassIndex - 1].m_vEnd = sNewMate;
        }

        /// <summary>
        /// Re-points start and end boundaries from a deleted vertex to its replacement. Middles are
        /// left alone.
        /// </summary>
        public void ReplaceVertex(IwPolyVertex pDeletedV, IwPolyVertex pNewV)
        {
            int size = Size;
            for (int i = 0; i < size; i++)
            {
                IwLineSegInterval lineSegInterval = this[i];
                if (ReferenceEquals(lineSegInterval.m_vStart.ObjectUsed, pDeletedV))
                {
                    lineSegInterval.m_vStart.ObjectUsed = pNewV;
                }
                if (ReferenceEquals(lineSegInterval.m_vEnd.ObjectUsed, pDeletedV))
                {
                    lineSegInterval.m_vEnd.ObjectUsed = pNewV;
                }
            }
        }

        /// <summary>
        /// Removes interval lIntervalIndex by dropping one of its boundaries. OnStart widens the
        /// previous interval over it and gives the previous one this interval's end class; OnEnd
        /// widens the next interval back and gives it this start class. Example: [0, 0.3], [0.3, 1]
        /// squeezed at index 1 OnStart leaves [0, 1] with the second interval's end class. At the
        /// list ends the interval is simply removed, and the covered range shrinks.
        /// </summary>
        public void SqueezeInterval(int lIntervalIndex, IwPolyIntervalPosition eEndToSqueeze, bool bAllowRemovalOfEnds)
        {
            if (lIntervalIndex >= Size)
            {
                IwAssert.Fails();
            }
            // Without end removal the squeeze is turned inward, away from the first start and the
            // last end. A single interval meets both rules, ends up as OnStart at index 0, and is
            // still removed below.
            if (!bAllowRemovalOfEnds)
            {
                if (eEndToSqueeze == IwPolyIntervalPosition.OnStart && lIntervalIndex == 0)
                {
                    eEndToSqueeze = IwPolyIntervalPosition.OnEnd;
                }
                if (eEndToSqueeze == IwPolyIntervalPosition.OnEnd && lIntervalIndex == Size - 1)
                {
                    eEndToSqueeze = IwPolyIntervalPosition.OnStart;
                }
            }
            if ((eEndToSqueeze == IwPolyIntervalPosition.OnStart && lIntervalIndex == 0) || (eEndToSqueeze == IwPolyIntervalPosition.OnEnd && lIntervalIndex == Size - 1))
            {
                RemoveAt(lIntervalIndex, 1);
                return;
            }
            if (eEndToSqueeze == IwPolyIntervalPosition.OnStart)
            {
                IwLineSegInterval lineSegInterval = this[lIntervalIndex];
                IwLineSegInterval previousInterval = this[lIntervalIndex - 1];
                // AddValue widens the previous extent to this interval's max, so the two ranges
                // become one.
                previousInterval.m_vInterval.AddValue(lineSegInterval.m_vInterval.Max);
                previousInterval.m_vEnd = lineSegInterval.m_vEnd;
                RemoveAt(lIntervalIndex, 1);
                return;
            }
            if (eEndToSqueeze == IwPolyIntervalPosition.OnEnd)
            {
                IwLineSegInterval lineSegInterval3 = this[lIntervalIndex];
                IwLineSegInterval nextInterval = this[lIntervalIndex + 1];
                nextInterval.m_vInterval.AddValue(lineSegInterval3.m_vInterval.Min);
                nextInterval.m_vStart = lineSegInterval3.m_vStart;
                RemoveAt(lIntervalIndex, 1);
            }
        }
    }
}

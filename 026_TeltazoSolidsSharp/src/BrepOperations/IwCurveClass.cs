using System;
using System.Collections.Generic;

using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.BrepOperations
{
    /// <summary>
    /// IwCurveClass represents a collection of <see cref="IwCurveInterval"/> objects, which are each constructed as a split of a
    /// parent <see cref="IwCurve"/> object.
    /// </summary>
    /// <remarks>
    /// The intervals partition the <see cref="Interval"/> of the curve. Each interval carries a point classification for its
    /// start, its middle and its end, which records the face, edge, vertex or region that the curve meets there.
    /// </remarks>
    public class IwCurveClass : IwTArray<IwCurveInterval>
    {
        private IwSurface m_pOriginatingSurface;

        /// <summary>
        /// Curve whose parameter range the intervals partition; points, lengths, bounding boxes and
        /// closure tests are taken from it. ExtractGeometry requires it to be an IwBSplineCurve,
        /// and IntersectTSBound treats it as a curve lying in the face's UV space.
        /// </summary>
        private IwCurve m_pCurve;

        /// <summary>
        /// Bounding box of the curve, computed by the first constructor or supplied to the second.
        /// IntersectVertices and IntersectEdges use it to skip vertices and edges that cannot come
        /// within tolerance before any solver runs; setting Curve later does not refresh it.
        /// </summary>
        private IwExtent3d m_sCurveBox;

        /// <summary>
        /// Optional parameter-space counterpart of the curve, assumed to share its
        /// parameterization. When present, ExtractGeometry trims copies of it with the same
        /// intervals, ClassifyFaceInterval classifies in UV instead of 3D, and MergeInterval passes
        /// a trimmed copy when it builds an edge inside a face.
        /// </summary>
        private IwCurve m_pCurveUV;

        /// <summary>
        /// 3D tolerance of the class; most thresholds below are derived from it, for example one
        /// hundredth of it before a forced split, twice it for trim-boundary intersections and ten
        /// times it for the short-interval test in ClassifyFaceInterval.
        /// </summary>
        private double m_dTolerance;

        /// <summary>
        /// Overall parameter range. It starts as the construction interval and is shrunk by
        /// SqueezeInterval when an end interval is removed, so it keeps matching the first
        /// interval's Min and the last interval's Max.
        /// </summary>
        private IwExtent1d m_sInterval;

        /// <summary>
        /// When set, AreCoincidentMaybe squeezes edge ends regardless of their deviation and also
        /// accepts intervals shorter than half the curve, and my_insert_solutions drops nearly
        /// tangent edge crossings and short partial overlaps.
        /// </summary>
        private bool m_bIgnoreTangency;

        /// <summary>
        /// When set, ClassifyFaceInterval skips both its midpoint point test and its short-interval
        /// fallback for doubtful ends, relying on the end classifications alone.
        /// </summary>
        private bool m_bIsRayfire;

        /// <summary>
        /// Passed by IntersectTSBound to my_refine_cci_in_3d; when false only solutions whose
        /// tangents are within 5 degrees of parallel or antiparallel are refined.
        /// </summary>
        private bool m_bDo3DRefinement;

        /// <summary>
        /// Copied onto the midpoint classification through SetIsOnClosedSeam just before
        /// ClassifyFaceInterval runs its point test.
        /// </summary>
        private bool m_bIsClosedSeamCurve;

        /// <summary>
        /// Construct this curveClass with the specified IwCurve and an IwExtent1d interval.
        /// </summary>
        /// <param name="cpCurve">Input Curve from which intervals are segmented.</param>
        /// <param name="crInterval">The IwExtent1d curve interval corresponding to the curve.</param>
        /// <param name="cpUVCurve">UV Curve corresponding to the Curve.</param>
        /// <param name="dTolerance">The 3D tolerance.</param>
        public IwCurveClass(IwCurve cpCurve, IwExtent1d crInterval, IwCurve cpUVCurve, double dTolerance)
        {
            m_pCurve = cpCurve;

            IwExtent3d box;

            box = default(IwExtent3d);
            // The box is computed from the curve without restricting it to crInterval; the second
            // constructor lets a caller that already holds a box skip this evaluation.
            cpCurve.CalculateBoundingBox(ref box); m_sCurveBox = box;
            CurveUV = (cpUVCurve);

            m_sInterval = (crInterval);

            m_dTolerance = dTolerance;

            m_bIgnoreTangency = false;

            m_bIsRayfire = false;

            m_bDo3DRefinement = true;

            m_bIsClosedSeamCurve = false;
            // Both constructors start with one interval covering crInterval with default
            // classifications. Every later insert splits or combines within this partition, so the
            // list stays non-empty until an end squeeze removes its last interval.
            Add(new IwCurveInterval(crInterval));
        }

        /// <summary>
        /// Construct this curveClass with the specified IwCurve, an IwExtent1d interval and a precomputed bounding box.
        /// </summary>
        /// <param name="cpCurve">Input Curve from which intervals are segmented.</param>
        /// <param name="crInterval">The IwExtent1d curve interval corresponding to the curve.</param>
        /// <param name="boxOfCurve">The bounding box of the curve.</param>
        /// <param name="cpUVCurve">UV Curve corresponding to the Curve.</param>
        /// <param name="dTolerance">The 3D tolerance.</param>
        public IwCurveClass(IwCurve cpCurve, IwExtent1d crInterval, IwExtent3d boxOfCurve, IwCurve cpUVCurve, double dTolerance)
        {
            this.m_pCurve = cpCurve;

            // The supplied box is stored as given and is not checked against the curve or the
            // interval.
            this.m_sCurveBox = boxOfCurve;

            CurveUV = (cpUVCurve);

            m_sInterval = (crInterval);

            m_dTolerance = dTolerance;

            m_bIgnoreTangency = false;

            m_bIsRayfire = false;

            m_bDo3DRefinement = true;

            m_bIsClosedSeamCurve = false;
            Add(new IwCurveInterval(crInterval));
        }

        /// <summary>
        /// Gets or sets the underlying curve.
        /// </summary>
        public IwCurve Curve
        {
            get
            {
                return m_pCurve;
            }
            set
            {
                // Replacing the curve does not recompute m_sCurveBox or m_sInterval, and existing
                // intervals keep their parameters and classifications.
                m_pCurve = value;
            }
        }

        /// <summary>
        /// Get the IwCurveClass interval.
        /// </summary>
        public IwExtent1d Interval
        {
            get
            {
                return m_sInterval;
            }
        }

        /// <summary>
        /// Gets or sets the curveClass tolerance.
        /// </summary>
        public double Tolerance
        {
            get
            {
                return m_dTolerance;
            }
            set
            {
                // Later tests read the new value; classifications already inserted with the old
                // tolerance are not revisited.
                m_dTolerance = value;
            }
        }

        /// <summary>
        /// Gets or sets the ray-fire flag of this curveClass.
        /// </summary>
        public bool IsRayfire
        {
            get
            {
                return m_bIsRayfire;
            }
            set
            {
                // Read by ClassifyFaceInterval to decide whether a doubtful or unclassified
                // interval falls back to a point test.
                m_bIsRayfire = value;
            }
        }

        /// <summary>
        /// Get and Set the Surface originating the curveClass.
        /// </summary>
        public IwSurface OriginatingSurface
        {
            get
            {
                return m_pOriginatingSurface;
            }
            set
            {
                m_pOriginatingSurface = value;
            }
        }

        /// <summary>
        /// Gets or sets the underlying 2D curve.
        /// </summary>
        public IwCurve CurveUV
        {
            get
            {
                return m_pCurveUV;
            }
            set
            {
                // May be null; the methods here that evaluate or copy it test for null first, and
                // the others pass it on unchanged.
                m_pCurveUV = value;
            }
        }

        /// <summary>
        /// Set the owning curve class of each interval to this curve class.
        /// </summary>
        public void SetBackPointersFromIntervals()
        {
            // Only the intervals present at the time of the call are updated, so it has to be
            // called again after splits or squeezes change the list.
            foreach (IwCurveInterval curveInterval in this)
                curveInterval.OwningCurveClass = this;
        }

        /// <summary>
        /// Produces a string combining the number of intervals, the minimum and maximum of the interval and each interval.
        /// </summary>
        /// <param name="mode">Not currently being used.</param>
        /// <returns>A string with the number of intervals, the minimum and maximum of the interval.</returns>
        public override string ToStringDetailed(int mode)
        {
            // The header is formatted with Size and the two range bounds as arguments 0, 1 and 2;
            // the mode argument is not read.
            string description = String.Format(A.ac.ij(50143), Size, m_sInterval.Min, m_sInterval.Max);
            int index = 0;
            foreach (IwCurveInterval curveInterval in this)
            {
                // Each interval appends a line built from its index, its own ToString text and a
                // fixed separator string.
                description += String.Format(A.ac.ij(50222), index) + curveInterval.ToString() + A.ac.ij(32367);
                index++;
            }
            return description;
        }

        /// <summary>
        /// Query the tangency-ignorance status.
        /// </summary>
        /// <returns> True if ignore tangency. </returns>
        public bool GetIgnoreTangency()
        {
            return m_bIgnoreTangency;
        }

        /// <summary>
        /// Set the curveClass to ignore tangency.
        /// </summary>
        /// <param name="bIgnoreTangency">Instruction to ignore tangency, true or false.</param>
        public void SetIgnoreTangency(bool bIgnoreTangency)
        {
            // Read by AreCoincidentMaybe and my_insert_solutions when they run, so it must be set
            // before intersections are inserted to have any effect on them.
            m_bIgnoreTangency = bIgnoreTangency;
        }

        /// <summary>
        /// Set the refinement in 3D.
        /// </summary>
        /// <param name="bDo3DRefinement">Instruction to refine in 3D True or False.</param>
        public void SetDo3DRefinement(bool bDo3DRefinement)
        {
            // Only IntersectTSBound reads this flag, when it refines trim-boundary intersections.
            m_bDo3DRefinement = bDo3DRefinement;
        }

        /// <summary>
        /// Set whether this curveClass lies on a closed seam.
        /// </summary>
        /// <param name="bClosedSeamCurve">True if the curve lies on a closed seam.</param>
        public void SetIsClosedSeamCurve(bool bClosedSeamCurve)
        {
            // Only affects the midpoint point test that ClassifyFaceInterval runs afterwards.
            m_bIsClosedSeamCurve = bClosedSeamCurve;
        }

        /// <summary>
        /// Extract the geometry shared by this curveClass and another one.
        /// </summary>
        /// <param name="rOther">The other curveClass.</param>
        /// <param name="r3DCurves">Receives the trimmed 3D curves.</param>
        /// <param name="pOptUVCurves1">Optionally receives the trimmed UV curves of this curveClass.</param>
        /// <param name="pOptUVCurves2">Optionally receives the trimmed UV curves of the other curveClass.</param>
        /// <param name="pOpt3DPoints">Optionally receives isolated 3D points.</param>
        public void ExtractGeometry(IwCurveClass rOther, IwTArray<IwCurve> r3DCurves, IwTArray<IwCurve> pOptUVCurves1, IwTArray<IwCurve> pOptUVCurves2, IwTArray<IwVector3d> pOpt3DPoints)
        {
            // Every output array is emptied first so results of an earlier call do not mix with
            // this one; the three optional arrays may be null and are then skipped.
            r3DCurves.ReSet();

            if ((pOptUVCurves1 != null))
            {
                pOptUVCurves1.ReSet();
            }

            if ((pOptUVCurves2 != null))
            {
                pOptUVCurves2.ReSet();
            }

            if ((pOpt3DPoints != null))
            {
                pOpt3DPoints.ReSet();
            }

            // Homogenize gives both classes the same breaks and Size, and CleanupAndValidate then
            // squeezes matching short intervals out of both at once; the index-wise pairing of
            // this[index] with rOther[index] below depends on both running first.
            Homogenize(rOther);

            CleanupAndValidate(rOther);

            // One flag per interval, in index order, telling the point pass below which intervals
            // were turned into curves.
            IwTArray<bool> intervalExtracted;

            intervalExtracted = new IwTArray<bool>();
            bool bPreviousExtracted;

            for (int index = 0; (index < Size); index++)
            {
                IwCurveInterval thisInterval;

                thisInterval = this[index];
                IwCurveInterval otherInterval;

                otherInterval = rOther[index];
                IwPointClassType thisType;

                thisType = thisInterval.MidPointClass.PointClass;
                IwPointClassType otherType;

                otherType = otherInterval.MidPointClass.PointClass;

                bool bExtracted;

                bExtracted = false;

                // An interval is shared geometry when both midpoints lie on an edge, a face or a
                // region; unknown, vertex and use classifications on either side exclude it.
                if ((((thisType == IwPointClassType.Edge) || (((thisType == IwPointClassType.Face) || (thisType == IwPointClassType.Region)))) && (((otherType == IwPointClassType.Edge) || (((otherType == IwPointClassType.Face) || (otherType == IwPointClassType.Region)))))))
                {
                    bExtracted = true;

                    IwBSplineCurve curve3D;

                    // The copy goes through the IwBSplineCurve copy constructor, so the curve must
                    // be an IwBSplineCurve; any other type fails the cast with an
                    // InvalidCastException before this interval adds any output.
                    curve3D = new IwBSplineCurve(((IwBSplineCurve)(m_pCurve)));
                    IwAssert.NotNull(curve3D);

                    IwExtent1d trimInterval;

                    trimInterval = thisInterval.Interval;
                    // The same trimInterval variable then trims both UV copies, so the other
                    // class's UV curve is cut at this class's parameters; this relies on all three
                    // curves sharing one parameterization, as Homogenize assumes too.
                    curve3D.Trim(ref trimInterval);
                    r3DCurves.Add(curve3D);

                    if (((CurveUV != null) && (pOptUVCurves1 != null)))
                    {
                        IwBSplineCurve uvCurve1;

                        uvCurve1 = new IwBSplineCurve(((IwBSplineCurve)(CurveUV)));
                        IwAssert.NotNull(uvCurve1);

                        uvCurve1.Trim(ref trimInterval);
                        pOptUVCurves1.Add(uvCurve1);
                    }

                    if (((rOther.CurveUV != null) && (pOptUVCurves2 != null)))
                    {
                        IwBSplineCurve uvCurve2;

                        uvCurve2 = new IwBSplineCurve(((IwBSplineCurve)(rOther.CurveUV)));
                        IwAssert.NotNull(uvCurve2);

                        uvCurve2.Trim(ref trimInterval);
                        pOptUVCurves2.Add(uvCurve2);
                    }
                }

                intervalExtracted.Add(bExtracted);
            }

            // On an open curve the point at index 0 has no interval before it. On a closed curve
            // the start point is also the end of the last interval, so the last interval's flag
            // stands in as the one before it.
            bPreviousExtracted = false;

            if (m_pCurve.IsClosed(m_sInterval, m_dTolerance))
                bPreviousExtracted = intervalExtracted.LastElement;

            // Visits point indices 0 through Size - 1, the start of each interval; the end of the
            // last interval is not visited. A point is added only when both classes classify it
            // and neither neighbouring interval was extracted. Example on an open curve with flags
            // false, true, false: point 0 can be added, point 1 is skipped because interval 1 was
            // extracted, and point 2 is skipped because interval 1 precedes it.
            for (int pointIndex = 0; (pointIndex < Size); pointIndex++)
            {
                double thisParameter;
                double otherParameter;
                IwPointClass thisPointClass;

                thisPointClass = PointClassIndex(pointIndex, out thisParameter);
                IwPointClass otherPointClass;

                otherPointClass = rOther.PointClassIndex(pointIndex, out otherParameter);
                IwPointClassType thisType;

                thisType = thisPointClass.PointClass;
                IwPointClassType otherType;

                otherType = otherPointClass.PointClass;

                // Unlike the interval test above, a vertex classification counts here, since an
                // isolated contact point may sit on a vertex.
                if ((((thisType == IwPointClassType.Edge) || (((thisType == IwPointClassType.Face) || (((thisType == IwPointClassType.Region) || (thisType == IwPointClassType.Vertex)))))) && (((otherType == IwPointClassType.Edge) || (((otherType == IwPointClassType.Face) || (((otherType == IwPointClassType.Region) || (otherType == IwPointClassType.Vertex)))))))))
                {
                    if ((!(intervalExtracted[pointIndex]) && !(bPreviousExtracted)))
                    {
                        IwVector3d point;

                        point = new IwVector3d();
                        // The point comes from this class's curve at this class's parameter;
                        // otherParameter is not used for the position.
                        m_pCurve.EvaluatePoint(thisParameter, out point);

                        if ((pOpt3DPoints != null))
                        {
                            pOpt3DPoints.Add(point);
                        }
                    }
                }

                // Carried forward so the next point knows whether the interval ending at it was
                // extracted.
                bPreviousExtracted = intervalExtracted[pointIndex];
            }
        }


        /// <summary>
        /// Find the interval containing the specified parameter and the position of the parameter within it.
        /// </summary>
        /// <param name="dParameter">Parameter</param>
        /// <param name="dLastParameter">Last Parameter</param>
        /// <param name="d3DTolerance">Tolerance</param>
        /// <param name="rlIndex">Index of the interval found.</param>
        /// <param name="rdDistanceFromEnd">Distance from the nearby end of the interval.</param>
        /// <param name="rePosition">Position within the interval.</param>
        /// <returns> True if an interval was found. </returns>
        public bool FindInterval(double dParameter, double dLastParameter, double d3DTolerance, out int rlIndex, out double rdDistanceFromEnd, out IwIntervalPosition rePosition)
        {
            // Defaults for the case where the loop finds no interval: the method then returns
            // false with rlIndex 0 and position End. No path in this method sets Outside.
            rlIndex = 0;

            rdDistanceFromEnd = 0;

            rePosition = IwIntervalPosition.End;

            bool bFound;

            bFound = true;
            // Intervals are scanned in order and the first whose Max plus 1e-12 reaches the
            // parameter is taken, so a parameter below the whole range falls to interval 0 and is
            // judged by 3D distance. Example with intervals [0,1] and [1,2]: parameter 1.0 gives
            // index 0 at End, while 1.5 gives index 1 and goes on to the distance tests.
            for (int index = 0; (index < Size); index++)
            {
                IwCurveInterval curveInterval;

                curveInterval = this[index];

                if ((dParameter > (curveInterval.Interval.Max + 1E-12)))
                {
                    continue;
                }
                // Within 1e-12 of Max in parameter the answer is the end of this interval, not the
                // start of the next one, which is why callers such as InsertCurveInterval shift an
                // End to the following Start when comparing indices.
                if ((dParameter > (curveInterval.Interval.Max - 1E-12)))
                {
                    rlIndex = index;
                    rePosition = IwIntervalPosition.End;

                    return bFound;
                }
                // Only a parameter strictly above Min and within 1e-12 of it counts as the start
                // by parameter alone; a parameter equal to Min, or below it, goes on to the 3D
                // test.
                if ((dParameter > curveInterval.Interval.Min))
                {
                    if ((dParameter < (curveInterval.Interval.Min + 1E-12)))
                    {
                        rlIndex = index;
                        rePosition = IwIntervalPosition.Start;

                        return bFound;
                    }
                }
                // From here the interval is fixed and the position is decided by 3D distance to
                // the interval's end points, so a parameter that is close in space but not in
                // parameter can still snap onto a break.
                rlIndex = index;

                IwVector3d startPoint;

                startPoint = new IwVector3d();
                IwVector3d point;

                point = new IwVector3d();
                m_pCurve.EvaluatePoint(curveInterval.Interval.Min, out startPoint);
                m_pCurve.EvaluatePoint(dParameter, out point);
                double tolerance;

                // The start classification's own tolerance widens the search, so a break on a
                // loose edge or vertex attracts nearby parameters from farther away.
                tolerance = (d3DTolerance + curveInterval.StartPointClass.GetTolerance());

                // For a two-dimensional curve the points are planar, and only d3DTolerance is
                // used, without the start class's tolerance.
                if ((m_pCurve.Dimension == 2))
                {
                    tolerance = d3DTolerance;
                }

                IwVector3d difference;

                difference = (startPoint - point);

                // Squared lengths are compared first; the square root is taken only for the
                // distance handed back to the caller.
                if ((difference.LengthSquared() < (tolerance * tolerance)))
                {
                    rdDistanceFromEnd = difference.Length();
                    double lastOffset;

                    // dLastParameter is the previously placed point. If it lies closer to this
                    // interval's Min than the current parameter does, the current one is reported
                    // as Inside, so two successive close points do not both snap onto the same
                    // start. Example with Min 2.0, last 2.0 and current 2.001 within tolerance: 0
                    // < 0.001 gives Inside. With the very large value most callers pass,
                    // lastOffset is huge and this branch is not taken.
                    lastOffset = Math.Abs((dLastParameter - curveInterval.Interval.Min));
                    double offset;

                    offset = Math.Abs((dParameter - curveInterval.Interval.Min));
                    if ((lastOffset < offset))
                    {
                        rePosition = IwIntervalPosition.Inside;

                        return bFound;
                    }
                    rePosition = IwIntervalPosition.Start;

                    // On a closed interval the start and end evaluate to the same point, so the
                    // start test also matches parameters near Max; the nearer end in parameter
                    // then decides. Example on [0,10]: parameter 9.99 is 0.01 from Max and 9.99
                    // from Min, giving End.
                    if (m_pCurve.IsClosed(curveInterval.Interval, m_dTolerance))
                    {
                        if ((Math.Abs((curveInterval.Interval.Max - dParameter)) < Math.Abs((curveInterval.Interval.Min - dParameter))))
                        {
                            rePosition = IwIntervalPosition.End;
                        }
                    }

                    return bFound;
                }

                // The end point is tested only after the start test failed, so when both ends are
                // within tolerance the start wins.
                IwVector3d endPoint;

                endPoint = new IwVector3d();
                m_pCurve.EvaluatePoint(curveInterval.Interval.Max, out endPoint);
                difference = (endPoint - point);
                // The end classification's tolerance is used here, mirroring the start test, and
                // the same two-dimensional exception follows.
                tolerance = (d3DTolerance + curveInterval.EndPointClass.GetTolerance());

                if ((m_pCurve.Dimension == 2))
                {
                    tolerance = d3DTolerance;
                }

                if ((difference.LengthSquared() < (tolerance * tolerance)))
                {
                    rdDistanceFromEnd = difference.Length();
                    rePosition = IwIntervalPosition.End;

                    return bFound;
                }
                // Neither end is close in space, so the parameter lies properly inside this
                // interval and rdDistanceFromEnd stays 0.
                rePosition = IwIntervalPosition.Inside;

                return bFound;
            }
            // Reached only when the parameter exceeds every interval's Max by more than 1e-12.
            return false;
        }


        /// <summary>
        /// Get the best end of an interval to squeeze.
        /// </summary>
        /// <param name="lIndex">Index of the interval.</param>
        /// <returns> The end to squeeze.</returns>
        public IwIntervalPosition FindBestSqueezeEnd(int lIndex)
        {
            // Squeezing an end merges the interval into its neighbour on that side and drops the
            // point classification stored at that end, so the choice here decides which break is
            // lost.
            IwCurveInterval curveInterval;

            curveInterval = this[lIndex];
            IwPointClass startPointClass;

            startPointClass = curveInterval.StartPointClass;
            IwPointClass endPointClass;

            endPointClass = curveInterval.EndPointClass;

            // Compares the numeric values of IwPointClassType: the end whose type has the smaller
            // value is squeezed and the other end's classification survives.
            if ((startPointClass.PointClass < endPointClass.PointClass))
            {
                return IwIntervalPosition.Start;
            }

            if ((startPointClass.PointClass > endPointClass.PointClass))
            {
                return IwIntervalPosition.End;
            }

            // With equal types the end with the larger Deviation is squeezed, keeping the
            // closer-fitting classification; on equal deviations End is chosen.
            if ((startPointClass.Deviation > endPointClass.Deviation))
            {
                return IwIntervalPosition.Start;
            }

            return IwIntervalPosition.End;
        }


        /// <summary>
        /// Give two curve classes the same interval structure.
        /// </summary>
        /// <param name="rOther">The other curve class</param>
        public void Homogenize(IwCurveClass rOther)
        {
            double dLastParameter;

            // A very large previous parameter, so that FindInterval does not treat the first point
            // as following an earlier one.
            dLastParameter = 1.7976931348623158E+307;
            // Runs over point indices 0 through Size, the start of every interval plus the end of
            // the last. Inserts in this loop go only into rOther, so Size is fixed while it runs.
            for (int pointIndex = 0; (pointIndex <= Size); pointIndex++)
            {
                double parameter;

                parameter = 0;
                IwPointClass pointClass;

                pointClass = PointClassIndex(pointIndex, out parameter);
                IwIntervalPosition position;

                position = new IwIntervalPosition();
                int otherIndex;

                otherIndex = 0;
                double distance;

                distance = 0;

                // Each point of this class is located in rOther with the larger of this class's
                // tolerance and the point's own tolerance. The return value is not read; the
                // position alone decides what happens next.
                rOther.FindInterval(parameter, dLastParameter, Math.Max(Tolerance, pointClass.GetTolerance()), out otherIndex, out distance, out position);

                if ((position == IwIntervalPosition.Outside))
                {
                    IwAssert.Fails();
                }

                // Start or End means rOther already has a break at or near this point; only a
                // point that lands inside one of rOther's intervals needs a new break there.
                if ((position == IwIntervalPosition.Inside))
                {
                    // The break added to rOther carries rOther's own midpoint classification of
                    // the interval being split, not this class's point classification, so each
                    // class keeps describing its own topology.
                    IwPointClass midPointClass;

                    midPointClass = rOther[otherIndex].MidPointClass;

                    // For a face or edge classification the point parameters are recomputed at
                    // this point's 3D location; if that throws, the classification type becomes
                    // Unknown and the insertion still goes ahead.
                    if (((midPointClass.PointClass == IwPointClassType.Face) || (midPointClass.PointClass == IwPointClassType.Edge)))
                    {
                        IwVector3d point;

                        point = new IwVector3d();
                        m_pCurve.EvaluatePoint(parameter, out point);

                        try
                        {
                            midPointClass.ComputePointParameters(point);
                        }
                        catch
                        {
                            midPointClass.PointClass = IwPointClassType.Unknown;
                        }
                    }

                    bool bInserted;

                    // The previous point's parameter is passed so FindInterval inside
                    // InsertPointClass can tell two close consecutive points apart.
                    rOther.InsertPointClass(midPointClass, parameter, dLastParameter, out bInserted);

                    // InsertPointClass refuses when the target interval's midpoint names another
                    // object; that case is reported through IwAssert.Fails.
                    if (!(bInserted))
                    {
                        IwAssert.Fails();
                    }
                }

                // Remembered for the next point's FindInterval call.
                dLastParameter = parameter;
            }

            double dOtherLastParameter;

            dOtherLastParameter = 1.7976931348623158E+307;
            // Mirror pass: the points of rOther, including any just added by the first loop, are
            // located in this class and inserted into it. rOther.Size does not change during this
            // loop.
            for (int otherPointIndex = 0; (otherPointIndex <= rOther.Size); otherPointIndex++)
            {
                double otherParameter;
                IwPointClass otherPointClass;

                otherPointClass = rOther.PointClassIndex(otherPointIndex, out otherParameter);
                IwIntervalPosition thisPosition;

                thisPosition = new IwIntervalPosition();
                int thisIndex;

                thisIndex = 0;
                double thisDistance;

                thisDistance = 0;

                FindInterval(otherParameter, dOtherLastParameter, Math.Max(rOther.Tolerance, otherPointClass.GetTolerance()), out thisIndex, out thisDistance, out thisPosition);

                if ((thisPosition == IwIntervalPosition.Outside))
                {
                    IwAssert.Fails();
                }

                if ((thisPosition == IwIntervalPosition.Inside))
                {
                    IwPointClass thisMidPointClass;

                    thisMidPointClass = this[thisIndex].MidPointClass;

                    if (((thisMidPointClass.PointClass == IwPointClassType.Face) || (thisMidPointClass.PointClass == IwPointClassType.Edge)))
                    {
                        IwVector3d otherPoint;

                        otherPoint = new IwVector3d();
                        // The 3D point comes from this class's curve at rOther's parameter, so
                        // both classes are expected to share one curve parameterization.
                        m_pCurve.EvaluatePoint(otherParameter, out otherPoint);

                        try
                        {
                            thisMidPointClass.ComputePointParameters(otherPoint);
                        }
                        catch
                        {
                            thisMidPointClass.PointClass = IwPointClassType.Unknown;
                        }
                    }

                    bool bThisInserted;

                    InsertPointClass(thisMidPointClass, otherParameter, dOtherLastParameter, out bThisInserted);

                    if (!(bThisInserted))
                    {
                        IwAssert.Fails();
                    }
                }

                dOtherLastParameter = otherParameter;
            }

            // After cross-insertion, some intervals may still straddle breaks of the other class;
            // these passes squeeze such intervals, first checking this class's intervals against
            // rOther and then the reverse.
            my_fix_problems_by_squeezing(this, rOther);

            my_fix_problems_by_squeezing(rOther, this);

            // If the counts still differ, the shortest interval of the longer class is squeezed
            // one at a time. Each squeeze removes exactly one interval, so the loops end as soon
            // as the sizes match.
            while ((Size > rOther.Size))
            {
                my_fix_count_by_squeezing(this);
            }

            while ((rOther.Size > Size))
            {
                my_fix_count_by_squeezing(rOther);
            }
        }


        /// <summary>
        /// Determine if both curve classes have an interval on an edge, edgeuse or face at the same index.
        /// </summary>
        /// <param name="other">The curveClass to which to compare.</param>
        /// <returns> True or False </returns>
        public bool HaveValidInterval(IwCurveClass other)
        {
            // Intervals are paired by index, so other must have at least Size intervals, as it
            // does after Homogenize.
            for (int index = 0; (index < Size); index++)
            {
                IwCurveInterval thisInterval;

                thisInterval = this[index];
                IwCurveInterval otherInterval;

                otherInterval = other[index];

                // Edgeuse counts here and Region does not, unlike the shared-interval test in
                // ExtractGeometry and MergeClassifications; the first matching index returns true.
                if ((((thisInterval.MidPointClass.PointClass == IwPointClassType.Edge) || (((thisInterval.MidPointClass.PointClass == IwPointClassType.Edgeuse) || (thisInterval.MidPointClass.PointClass == IwPointClassType.Face)))) && (((otherInterval.MidPointClass.PointClass == IwPointClassType.Edge) || (((otherInterval.MidPointClass.PointClass == IwPointClassType.Edgeuse) || (otherInterval.MidPointClass.PointClass == IwPointClassType.Face)))))))
                {
                    return true;
                }
            }

            return false;
        }


        /// <summary>
        /// Move an edge or vertex classification to the corresponding edgeuse or vertexuse on the surface.
        /// </summary>
        /// <param name="surface">The surface of the uses.</param>
        /// <param name="orig">The original point classification.</param>
        /// <param name="place">0 for start, 1 for middle, 2 for end.</param>
        /// <param name="curve">The curve being classified.</param>
        /// <param name="curveIvl">Curve Interval</param>
        /// <param name="curveOrientation">Curve orientation</param>
        /// <param name="curveTolerance">Curve Tolerance</param>
        /// <returns> A point classification.</returns>
        public IwPointClass MoveClassificationToUses(IwSurface surface, IwPointClass orig, int place, IwCurve curve, IwExtent1d curveIvl, IwOrientationType curveOrientation, double curveTolerance)
        {
            // Unknown and face classifications have no use to move to and are returned unchanged;
            // edgeuse, vertexuse and region classifications also fall through to the final return
            // untouched.
            if (((orig.PointClass == IwPointClassType.Unknown) || (orig.PointClass == IwPointClassType.Face)))
            {
                return orig;
            }

            if ((orig.PointClass == IwPointClassType.Edge))
            {
                IwTArray<Brep.IwEdgeuse> edgeuses;

                // ObjectUsed is converted with as, so it must be an IwEdge for GetEdgeuses to be
                // reached.
                edgeuses = new IwTArray<Brep.IwEdgeuse>();
                (orig.ObjectUsed as Brep.IwEdge).GetEdgeuses(edgeuses);
                Brep.IwEdgeuse foundEdgeuse = null;
                bool bMultiple;

                bMultiple = false;
                // Candidates are edgeuses on a face's upward faceuse whose face lies on the given
                // surface; the first one is kept and any further match sets bMultiple.
                foreach (Brep.IwEdgeuse edgeuse in edgeuses)
                    if (edgeuse.Faceuse != null)
                        if (edgeuse.Faceuse == edgeuse.Faceuse.Face.UpwardFaceuse)
                            if (edgeuse.Face.Surface == surface)
                                if (foundEdgeuse == null)
                                    foundEdgeuse = edgeuse;
                                else
                                    bMultiple = true;

                if ((foundEdgeuse == null))
                {
                    IwAssert.Fails();

                    return orig;
                }

                // With a single candidate, or for a midpoint (place 1), the edgeuse is taken
                // directly; at an end with several candidates the choice is left to
                // EdgeCurveOnClassify below.
                if ((!(bMultiple) || (place == 1)))
                {
                    orig.PointClass = IwPointClassType.Edgeuse;
                    orig.ObjectUsed = foundEdgeuse;
                }
                bool bInsideFace;

                // Runs in every edge case, starting from the first candidate. Its out edgeuse
                // replaces foundEdgeuse, and the classification moves to that edgeuse only when
                // the curve is reported inside the face; orig.CrvParameter supplies the edge
                // parameter.
                foundEdgeuse.Face.EdgeCurveOnClassify(foundEdgeuse.Edge, orig.CrvParameter, curve, curveIvl, curveOrientation, curveTolerance, out bInsideFace, out foundEdgeuse, out bool bPossibleProblem);

                if (bInsideFace)
                {
                    orig.PointClass = IwPointClassType.Edgeuse;
                    orig.ObjectUsed = foundEdgeuse;
                }
            }

            if ((orig.PointClass == IwPointClassType.Vertex))
            {
                IwTArray<Brep.IwVertexuse> vertexuses;

                vertexuses = new IwTArray<Brep.IwVertexuse>();
                Brep.IwVertex vertex;

                vertex = orig.ObjectUsed as Brep.IwVertex;
                vertex.GetVertexuses(vertexuses);
                Brep.IwVertexuse foundVertexuse = null;
                bool bMultiple;

                bMultiple = false;
                // Same candidate search as for edges, over the vertex's vertexuses, keeping the
                // first and flagging any further match.
                foreach (Brep.IwVertexuse vertexuse in vertexuses)
                {
                    if (vertexuse.Faceuse != null)
                    {
                        if ((vertexuse.Faceuse == vertexuse.Faceuse.Face.UpwardFaceuse))
                        {
                            if ((vertexuse.Faceuse.Face.Surface == surface))
                            {
                                if ((foundVertexuse == null))
                                {
                                    foundVertexuse = vertexuse;
                                }
                                else
                                {
                                    bMultiple = true;
                                }
                            }
                        }
                    }
                }

                if ((foundVertexuse == null))
                {
                    IwAssert.Fails();

                    return orig;
                }

                // A vertex classification at a midpoint is not expected and is reported through
                // IwAssert.Fails.
                if ((place == 1))
                {
                    IwAssert.Fails();
                }

                if ((!(bMultiple)))
                {
                    orig.PointClass = IwPointClassType.Vertexuse;
                    orig.ObjectUsed = foundVertexuse;
                }

                // The sector is looked up at the end of the interval this class sits at: Min for
                // SameOrientation and Max for OppositeOrientation, which matches
                // MoveClassificationToUsesOnSurface passing OppositeOrientation for end classes.
                double parameter;

                parameter = curveIvl.Min;

                if ((curveOrientation == IwOrientationType.OppositeOrientation))
                {
                    parameter = curveIvl.Max;
                }

                IwVertexuse sectorVertexuse;

                bool bPossibleProblem;
                // A vertexuse found by FindVertexSector overrides the single-candidate choice made
                // above; with several candidates and no sector found, the class stays a Vertex.
                foundVertexuse.Faceuse.Face.FindVertexSector(vertex, curve, null, parameter, curveOrientation, curveTolerance, true, out sectorVertexuse, out bPossibleProblem);

                if ((sectorVertexuse != null))
                {
                    orig.PointClass = IwPointClassType.Vertexuse;
                    orig.ObjectUsed = sectorVertexuse;
                }
            }

            return orig;
        }


        /// <summary>
        /// Move the classifications of all intervals to the uses on the surface.
        /// </summary>
        /// <param name="surface">Surface of the uses</param>
        public void MoveClassificationToUsesOnSurface(IwSurface surface)
        {
            foreach (IwCurveInterval curveInterval in this)
            {
                // The midpoint is moved with place 1, so an edge midpoint becomes an edgeuse even
                // when several candidates exist.
                IwPointClass midPointClass = curveInterval.MidPointClass;

                curveInterval.MidPointClass = MoveClassificationToUses(surface, midPointClass, 1, this.Curve, curveInterval.Interval, IwOrientationType.SameOrientation, this.Tolerance);

                IwPointClass startPointClass = curveInterval.StartPointClass;

                // Start classes use SameOrientation, so edge and sector tests look forward along
                // the curve from the interval's Min.
                curveInterval.StartPointClass = MoveClassificationToUses(surface, startPointClass, 0, this.Curve, curveInterval.Interval, IwOrientationType.SameOrientation, this.Tolerance);

                IwPointClass endPointClass = curveInterval.EndPointClass;

                // End classes use OppositeOrientation, so the tests look back along the curve from
                // Max. Each result is written back because MoveClassificationToUses returns the
                // class it worked on.
                curveInterval.EndPointClass = MoveClassificationToUses(surface, endPointClass, 2, this.Curve, curveInterval.Interval, IwOrientationType.OppositeOrientation, this.Tolerance);
            }
        }


        /// <summary>
        /// Link two curveClasses.
        /// </summary>
        /// <param name="other">The other curveClass</param>
        /// <remarks>
        /// The two curveClasses must be of equal size.  The intervals are linked index-wise as mates.
        /// </remarks>
        public void LinkMateCurveClasses(IwCurveClass other)
        {
            // Intervals are paired by index, so differing sizes are reported and no links are made
            // at all.
            if ((Size != other.Size))
            {
                IwAssert.Fails();

                return;
            }

            for (int index = 0; (index < Size); index++)
            {
                IwCurveInterval thisInterval;

                thisInterval = this[index];
                IwCurveInterval otherInterval;

                otherInterval = other[index];
                // Links are set both ways, so each interval can reach its counterpart in the other
                // class.
                thisInterval.MateInterval = otherInterval;
                otherInterval.MateInterval = thisInterval;
            }
        }


        /// <summary>
        /// Squeeze out intervals that may be coincident in both curveClasses.
        /// </summary>
        /// <param name="rOther">The other curveClass</param>
        public void CleanupAndValidate(IwCurveClass rOther)
        {
            bool bDone;

            bDone = false;
            // After any squeeze the scan restarts from index 0, because the indices after it have
            // shifted. Both classes lose one interval per squeeze, at the same index and end, so
            // they keep equal sizes; the loop ends when a full scan finds no candidate.
            while ((!(bDone)))
            {
                bDone = true;
                for (int index = 0; (index < Size); index++)
                {
                    IwIntervalPosition position;

                    position = new IwIntervalPosition();

                    // AreCoincidentMaybe reads rOther at the same index, so rOther must have at
                    // least Size intervals.
                    if (AreCoincidentMaybe(rOther, index, out position))
                    {
                        // Removal of end intervals is allowed here, so a candidate at the first or
                        // last interval shortens the overall range of both classes.
                        SqueezeInterval(index, position, true);

                        rOther.SqueezeInterval(index, position, true);
                        bDone = false;

                        break;
                    }
                }
            }
        }


        /// <summary>
        /// Returns true if an end of the interval may be coincident with an edge.
        /// </summary>
        /// <param name="crOther">The other curve class.</param>
        /// <param name="lIntervalIndex">The index of the interval</param>
        /// <param name="rePositionOfCoincidentMaybe">The end of the interval.</param>
        /// <returns> True or False </returns>
        public bool AreCoincidentMaybe(IwCurveClass crOther, int lIntervalIndex, out IwIntervalPosition rePositionOfCoincidentMaybe)
        {
            // Inside is the answer when no test matches; otherwise Start or End names the end to
            // squeeze in both classes.
            rePositionOfCoincidentMaybe = IwIntervalPosition.Inside;

            IwCurveInterval thisInterval;

            thisInterval = this[lIntervalIndex];

            IwCurveInterval otherInterval;

            otherInterval = crOther[lIntervalIndex];

            IwPointClass thisMid;

            thisMid = thisInterval.MidPointClass;

            IwPointClass otherMid;

            otherMid = otherInterval.MidPointClass;

            IwPointClass thisStart;

            thisStart = thisInterval.StartPointClass;

            IwPointClass otherStart;

            otherStart = otherInterval.StartPointClass;

            IwPointClass thisEnd;

            thisEnd = thisInterval.EndPointClass;

            IwPointClass otherEnd;

            otherEnd = otherInterval.EndPointClass;

            // Four checks run in order: this start, other start, this end, other end. Each needs
            // an edge midpoint whose same end is also on an edge, then a short interval, and
            // finally an agreeing classification on the opposite class at that end.
            if ((thisMid.PointClass == IwPointClassType.Edge))
            {
                if ((thisStart.PointClass == IwPointClassType.Edge))
                {
                    // The end qualifies when tangency is ignored or its deviation exceeds one
                    // thousandth of the tolerance. Example with tolerance 0.01: a deviation of
                    // 0.001 passes the 0.00001 threshold.
                    if ((m_bIgnoreTangency || (thisStart.Deviation > (m_dTolerance / 1000))))
                    {
                        Brep.IwEdge edge;

                        edge = (Brep.IwEdge)(thisStart.ObjectUsed);

                        double edgeLength;

                        // Approximate lengths of the end's edge over its interval, of this
                        // interval and of the whole range.
                        edgeLength = edge.Curve.ApproximateLength(edge.Interval, 4);

                        double intervalLength;

                        intervalLength = m_pCurve.ApproximateLength(thisInterval.Interval, 4);

                        double curveLength;

                        curveLength = m_pCurve.ApproximateLength(m_sInterval, 4);

                        // Short means under one tenth of the end edge's length or, when ignoring
                        // tangency, under half of the whole curve. Example: an edge of length 50
                        // and an interval of length 3 pass because 3 < 5.
                        if (((intervalLength < (edgeLength / 10)) || (m_bIgnoreTangency && (intervalLength < (curveLength / 2)))))
                        {
                            // The other class agrees when its midpoint and start share one type
                            // among edge, face and region, or when its midpoint is a face and its
                            // start is still unknown.
                            if ((((otherMid.PointClass == otherStart.PointClass) && (((otherStart.PointClass == IwPointClassType.Edge) || ((otherStart.PointClass == IwPointClassType.Face) || (otherStart.PointClass == IwPointClassType.Region))))) || (((otherMid.PointClass == IwPointClassType.Face) && (otherStart.PointClass == IwPointClassType.Unknown)))))
                            {
                                rePositionOfCoincidentMaybe = IwIntervalPosition.Start;

                                return true;
                            }
                        }
                    }
                }
            }

            if ((otherMid.PointClass == IwPointClassType.Edge))
            {
                if ((otherStart.PointClass == IwPointClassType.Edge))
                {
                    // The other class's tangency flag decides whether its deviation matters, but
                    // the threshold uses this class's tolerance.
                    if ((crOther.m_bIgnoreTangency || (otherStart.Deviation > (m_dTolerance / 1000))))
                    {
                        Brep.IwEdge edge;

                        edge = (Brep.IwEdge)(otherStart.ObjectUsed);

                        double edgeLength;

                        edgeLength = edge.Curve.ApproximateLength(edge.Interval, 4);

                        double intervalLength;

                        // Lengths are still measured on this class's curve and interval, and the
                        // half-curve test uses this class's flag.
                        intervalLength = m_pCurve.ApproximateLength(thisInterval.Interval, 4);

                        double curveLength;

                        curveLength = m_pCurve.ApproximateLength(m_sInterval, 4);

                        if (((intervalLength < (edgeLength / 10)) || (m_bIgnoreTangency && (intervalLength < (curveLength / 2)))))
                        {
                            if ((((thisMid.PointClass == thisStart.PointClass) && (((thisStart.PointClass == IwPointClassType.Edge) || ((thisStart.PointClass == IwPointClassType.Face) || (thisStart.PointClass == IwPointClassType.Region))))) || (((thisMid.PointClass == IwPointClassType.Face) && (thisStart.PointClass == IwPointClassType.Unknown)))))
                            {
                                rePositionOfCoincidentMaybe = IwIntervalPosition.Start;

                                return true;
                            }
                        }
                    }
                }
            }

            // Same test at the end of this interval, answering End.
            if ((thisMid.PointClass == IwPointClassType.Edge))
            {
                if ((thisEnd.PointClass == IwPointClassType.Edge))
                {
                    if ((m_bIgnoreTangency || (thisEnd.Deviation > (m_dTolerance / 1000))))
                    {
                        Brep.IwEdge edge;

                        edge = (Brep.IwEdge)(thisEnd.ObjectUsed);

                        double edgeLength;

                        edgeLength = edge.Curve.ApproximateLength(edge.Interval, 4);

                        double intervalLength;

                        intervalLength = m_pCurve.ApproximateLength(thisInterval.Interval, 4);

                        double curveLength;

                        curveLength = m_pCurve.ApproximateLength(m_sInterval, 4);

                        if (((intervalLength < (edgeLength / 10)) || (m_bIgnoreTangency && (intervalLength < (curveLength / 2)))))
                        {
                            if ((((otherMid.PointClass == otherEnd.PointClass) && (((otherEnd.PointClass == IwPointClassType.Edge) || ((otherEnd.PointClass == IwPointClassType.Face) || (otherEnd.PointClass == IwPointClassType.Region))))) || (((otherMid.PointClass == IwPointClassType.Face) && (otherEnd.PointClass == IwPointClassType.Unknown)))))
                            {
                                rePositionOfCoincidentMaybe = IwIntervalPosition.End;

                                return true;
                            }
                        }
                    }
                }
            }

            // Mirror of the previous check with the two classes' roles swapped, again answering
            // End.
            if ((otherMid.PointClass == IwPointClassType.Edge))
            {
                if ((otherEnd.PointClass == IwPointClassType.Edge))
                {
                    if ((crOther.m_bIgnoreTangency || (otherEnd.Deviation > (m_dTolerance / 1000))))
                    {
                        Brep.IwEdge edge;

                        edge = (Brep.IwEdge)(otherEnd.ObjectUsed);

                        double edgeLength;

                        edgeLength = edge.Curve.ApproximateLength(edge.Interval, 4);

                        double intervalLength;

                        intervalLength = m_pCurve.ApproximateLength(thisInterval.Interval, 4);

                        double curveLength;

                        curveLength = m_pCurve.ApproximateLength(m_sInterval, 4);

                        if (((intervalLength < (edgeLength / 10)) || (m_bIgnoreTangency && (intervalLength < (curveLength / 2)))))
                        {
                            if ((((thisMid.PointClass == thisEnd.PointClass) && (((thisEnd.PointClass == IwPointClassType.Edge) || ((thisEnd.PointClass == IwPointClassType.Face) || (thisEnd.PointClass == IwPointClassType.Region))))) || (((thisMid.PointClass == IwPointClassType.Face) && (thisEnd.PointClass == IwPointClassType.Unknown)))))
                            {
                                rePositionOfCoincidentMaybe = IwIntervalPosition.End;

                                return true;
                            }
                        }
                    }
                }
            }

            return false;
        }


        /// <summary>
        /// Squeeze the interval on this curveClass.
        /// </summary>
        /// <param name="lIntervalIndex">Index of the interval</param>
        /// <param name="eEndToSqueeze">The end to squeeze</param>
        /// <param name="bAllowRemovalOfEnds">Instruction to allow removal of the first and last interval.</param>
        public void SqueezeInterval(int lIntervalIndex, IwIntervalPosition eEndToSqueeze, bool bAllowRemovalOfEnds)
        {
            // An index past the last interval is reported through IwAssert.Fails.
            if ((lIntervalIndex >= Size))
            {
                IwAssert.Fails();
            }

            // When ends must not be removed, a squeeze toward the outside of the first or last
            // interval is turned inward, so the overall range keeps its extent.
            if (!(bAllowRemovalOfEnds))
            {
                if (((eEndToSqueeze == IwIntervalPosition.Start) && (lIntervalIndex == 0)))
                {
                    eEndToSqueeze = IwIntervalPosition.End;
                    
                }
                if ((eEndToSqueeze == IwIntervalPosition.End))
                {
                    if ((lIntervalIndex == (Size - 1)))
                    {
                        eEndToSqueeze = IwIntervalPosition.Start;
                    }
                }
            }

            // Squeezing the first interval at its start, or the last at its end, removes it and
            // shrinks m_sInterval to the new first Min and last Max. Example: intervals [0,1] and
            // [1,5] squeezed at index 0, Start, leave [1,5] with a range of [1,5]. If no interval
            // remains, the range keeps its old value.
            if (((((eEndToSqueeze == IwIntervalPosition.Start) && (lIntervalIndex == 0)) || ((eEndToSqueeze == IwIntervalPosition.End) && (lIntervalIndex == (Size - 1))))))
            {
                RemoveAt(lIntervalIndex);

                if ((0 < Size))
                {
                    IwCurveInterval first;

                    first = this[0];
                    IwCurveInterval last;

                    last = this[(Size - 1)];
                    m_sInterval.SetMinMax(first.Interval.Min, last.Interval.Max);
                }
            }
            else if ((eEndToSqueeze == IwIntervalPosition.Start))
            {
                    // Start: the interval is absorbed into the previous one, which extends to its
                    // Max and takes its end class unless that is Unknown; the break between them
                    // and its classification disappear. Example: [0,1], [1,1.2], [1.2,3] squeezed
                    // at index 1, Start, become [0,1.2] and [1.2,3].
                    IwCurveInterval current;

                    current = this[lIntervalIndex];
                    IwCurveInterval previous;

                    previous = this[(lIntervalIndex - 1)];
                    previous.Interval.AddValue(current.Interval.Max);

                    if ((current.EndPointClass.PointClass != IwPointClassType.Unknown))
                    {
                        previous.EndPointClass = current.EndPointClass;
                    }
                    RemoveAt(lIntervalIndex);
            }
            else if ((eEndToSqueeze == IwIntervalPosition.End))
            {
                // End: mirror case, where the next interval extends down to this interval's Min
                // and takes its start class unless that is Unknown.
                IwCurveInterval current;

                current = this[lIntervalIndex];
                IwCurveInterval next;

                next = this[(lIntervalIndex + 1)];
                next.Interval.AddValue(current.Interval.Min);

                if ((current.StartPointClass.PointClass != IwPointClassType.Unknown))
                {
                    next.StartPointClass = current.StartPointClass;
                }
                RemoveAt(lIntervalIndex);
            }
        }


        /// <summary>
        /// Insert the specified point class into this curveClass.
        /// </summary>
        /// <param name="crPointClass">Input Point class</param>
        /// <param name="dCurveParameter">Parameter value for the point class</param>
        /// <param name="dLastCurveParameter">Last position along the parameter</param>
        /// <param name="rbInsertionMade">Insertion Status</param>
        public void InsertPointClass(IwPointClass crPointClass, double dCurveParameter, double dLastCurveParameter, out bool rbInsertionMade)
        {
            // The monitor on the instance is held for the whole insert, so concurrent
            // InsertPointClass calls on one class run one at a time.
            lock (this)
            {
                rbInsertionMade = false;


                int lIntervalIndex;

                IwIntervalPosition rePosition;

                // For a 3D curve the search tolerance widens to the point's own tolerance when
                // that is larger; a 2D curve keeps the class tolerance.
                double dTolerance = Tolerance;

                if ((m_pCurve.Dimension == 3))
                {
                    dTolerance = Math.Max(crPointClass.GetTolerance(), dTolerance);
                }

                // dLastCurveParameter lets FindInterval report Inside rather than snap a second
                // close point onto the same start.
                FindInterval(dCurveParameter, dLastCurveParameter, dTolerance, out lIntervalIndex, out double dDistanceFromEnd, out rePosition);

                IwAssert.IsTrue(!(rePosition == IwIntervalPosition.Outside));


                IwCurveInterval curveInterval;

                curveInterval = this[lIntervalIndex];
                bool bSplit;

                bSplit = false;

                // At a start, the point is normally combined with the existing break, but a new
                // break is forced when the two describe different objects at a different
                // parameter: another edge, another vertex, or a vertex that is not an end of the
                // edge.
                if ((rePosition == IwIntervalPosition.Start))
                {
                    if ((curveInterval.StartPointClass.PointClass == IwPointClassType.Edge))
                    {
                        if ((crPointClass.PointClass == IwPointClassType.Edge))
                        {
                            if ((curveInterval.StartPointClass.ObjectUsed != crPointClass.ObjectUsed))
                            {
                                // An identical parameter means both classifications describe one
                                // place, so they are combined instead of split.
                                if (!(IwMath.AreSame(curveInterval.Interval.Min, dCurveParameter)))
                                {
                                    bSplit = true;
                                }
                            }
                        }
                    }

                    if ((curveInterval.StartPointClass.PointClass == IwPointClassType.Vertex))
                    {
                        if ((crPointClass.PointClass == IwPointClassType.Vertex))
                        {
                            if ((curveInterval.StartPointClass.ObjectUsed != crPointClass.ObjectUsed))
                            {
                                if (!(IwMath.AreSame(curveInterval.Interval.Min, dCurveParameter)))
                                {
                                    bSplit = true;
                                }
                            }
                        }
                    }

                    // The first interval's start has no neighbour; if it is unclassified and the
                    // point lies more than one hundredth of the tolerance away in 3D, a new break
                    // is made instead of labelling the curve's start.
                    if ((lIntervalIndex == 0))
                    {
                        if (((curveInterval.StartPointClass.PointClass == IwPointClassType.Unknown) && (dDistanceFromEnd > (dTolerance / 100))))
                        {
                            bSplit = true;
                        }
                    }

                    // A vertex meeting an edge at one break counts as the same place only when the
                    // vertex is one of the edge's two end vertices.
                    bool bVertexAndEdge;

                    bVertexAndEdge = false;

                    Brep.IwEdge edge = null;
                    Brep.IwVertex vertex = null;

                    if ((curveInterval.StartPointClass.PointClass == IwPointClassType.Vertex))
                    {
                        if ((crPointClass.PointClass == IwPointClassType.Edge))
                        {
                            bVertexAndEdge = true;
                            vertex = (Brep.IwVertex)(curveInterval.StartPointClass.ObjectUsed);

                            edge = (Brep.IwEdge)(crPointClass.ObjectUsed);
                        }
                    }

                    if ((curveInterval.StartPointClass.PointClass == IwPointClassType.Edge))
                    {
                        if ((crPointClass.PointClass == IwPointClassType.Vertex))
                        {
                            bVertexAndEdge = true;
                            vertex = (Brep.IwVertex)(crPointClass.ObjectUsed);

                            edge = (Brep.IwEdge)(curveInterval.StartPointClass.ObjectUsed);
                        }
                    }


                    if ((bVertexAndEdge))
                    {
                        Brep.IwVertex edgeVertex;

                        edgeVertex = edge.Vertex;
                        Brep.IwVertex otherEdgeVertex;

                        otherEdgeVertex = edge.GetOtherVertex(edgeVertex);

                        if ((((vertex != edgeVertex) && (vertex != otherEdgeVertex))))
                        {
                            if (!(IwMath.AreSame(curveInterval.Interval.Min, dCurveParameter)))
                            {
                                bSplit = true;
                            }
                        }
                    }
                    double epsilon;

                    // Epsilon relative to the interval's magnitude. Example on [2,6]: 1e-12 times
                    // 8 is 8e-12, so parameter 2.0000001 lies past Min and an unclassified start
                    // is split off rather than overwritten.
                    epsilon = (1E-12 * (Math.Abs(curveInterval.Interval.Min) + Math.Abs(curveInterval.Interval.Max)));

                    if (curveInterval.StartPointClass.PointClass == IwPointClassType.Unknown)
                    {
                        if ((dCurveParameter > (curveInterval.Interval.Min + epsilon)))
                        {
                            bSplit = true;
                        }
                    }
                }

                // The end case repeats the start tests against the end classification, with the
                // last interval taking the place of the first.
                if ((rePosition == IwIntervalPosition.End))
                {
                    if ((curveInterval.EndPointClass.PointClass == IwPointClassType.Edge))
                    {
                        if ((crPointClass.PointClass == IwPointClassType.Edge))
                        {
                            if ((curveInterval.EndPointClass.ObjectUsed != crPointClass.ObjectUsed))
                            {
                                if (!(IwMath.AreSame(curveInterval.Interval.Max, dCurveParameter)))
                                {
                                    bSplit = true;
                                }
                            }
                        }
                    }

                    if ((curveInterval.EndPointClass.PointClass == IwPointClassType.Vertex))
                    {
                        if ((crPointClass.PointClass == IwPointClassType.Vertex))
                        {
                            if ((curveInterval.EndPointClass.ObjectUsed != crPointClass.ObjectUsed))
                            {
                                if (!(IwMath.AreSame(curveInterval.Interval.Max, dCurveParameter)))
                                {
                                    bSplit = true;
                                }
                            }
                        }
                    }

                    // The last interval's end has no neighbour, mirroring the first interval's
                    // start.
                    if ((lIntervalIndex == (Size - 1)))
                    {
                        if (((curveInterval.EndPointClass.PointClass == IwPointClassType.Unknown) && (dDistanceFromEnd > (dTolerance / 100))))
                        {
                            bSplit = true;
                        }
                    }

                    bool bVertexAndEdge;

                    bVertexAndEdge = false;

                    Brep.IwEdge edge = null;
                    Brep.IwVertex vertex = null;

                    if ((curveInterval.EndPointClass.PointClass == IwPointClassType.Vertex))
                    {
                        if ((crPointClass.PointClass == IwPointClassType.Edge))
                        {
                            bVertexAndEdge = true;
                            vertex = (Brep.IwVertex)(curveInterval.EndPointClass.ObjectUsed);

                            edge = (Brep.IwEdge)(crPointClass.ObjectUsed);
                        }
                    }

                    if ((curveInterval.EndPointClass.PointClass == IwPointClassType.Edge))
                    {
                        if ((crPointClass.PointClass == IwPointClassType.Vertex))
                        {
                            bVertexAndEdge = true;
                            vertex = (Brep.IwVertex)(crPointClass.ObjectUsed);

                            edge = (Brep.IwEdge)(curveInterval.EndPointClass.ObjectUsed);
                        }
                    }


                    if ((bVertexAndEdge))
                    {
                        Brep.IwVertex edgeVertex;

                        edgeVertex = edge.Vertex;
                        Brep.IwVertex otherEdgeVertex;

                        otherEdgeVertex = edge.GetOtherVertex(edgeVertex);

                        if ((((vertex != edgeVertex) && (vertex != otherEdgeVertex))))
                        {
                            if (!(IwMath.AreSame(curveInterval.Interval.Max, dCurveParameter)))
                            {
                                bSplit = true;
                            }
                        }
                    }
                    double epsilon;

                    // The end epsilon scales with the parameter itself rather than the interval
                    // bounds. Example: parameter 5 gives 5e-12.
                    epsilon = (1E-12 * Math.Abs(dCurveParameter));

                    if (curveInterval.EndPointClass.PointClass == IwPointClassType.Unknown)
                    {
                        if ((dCurveParameter < (curveInterval.Interval.Max - epsilon)))
                        {
                            bSplit = true;
                        }
                    }
                }
                // Inside, or a forced split: the interval is duplicated, the lower copy ends at
                // the parameter and the upper starts there, both holding crPointClass at the new
                // break, while the midpoint classification is copied. Example: [0,4] split at 1.5
                // gives [0,1.5] and [1.5,4].
                if (((rePosition == IwIntervalPosition.Inside) || (bSplit)))
                {
                    // A known midpoint must refer to the same object as the new point, otherwise
                    // nothing is inserted and rbInsertionMade stays false; an unclassified
                    // midpoint accepts any point.
                    if (curveInterval.MidPointClass.PointClass != IwPointClassType.Unknown)
                    {
                        if (curveInterval.MidPointClass.ObjectUsed != crPointClass.ObjectUsed)
                        {
                            rbInsertionMade = false;

                            return;
                        }
                    }
                    rbInsertionMade = true;
                    IwCurveInterval original;

                    original = this[lIntervalIndex];
                    InsertAt((lIntervalIndex + 1), new IwCurveInterval(original));

                    IwCurveInterval lower;

                    lower = this[lIntervalIndex];
                    IwCurveInterval upper;

                    upper = this[(lIntervalIndex + 1)];
                    lower.EndPointClass = crPointClass;
                    lower.Interval = new IwExtent1d(lower.Interval.Min, dCurveParameter);
                    upper.StartPointClass = crPointClass;
                    upper.Interval = new IwExtent1d(dCurveParameter, upper.Interval.Max);

                    return;
                }

                    // Otherwise the point lands on an existing break and is combined into both
                    // stored copies of it: the start of this interval and the end of the one
                    // before, or the end of this interval and the start of the one after.
                    if ((rePosition == IwIntervalPosition.Start))
                    {
                            curveInterval.StartPointClass = curveInterval.StartPointClass.Combine(crPointClass);

                            rbInsertionMade = true;

                            // The first interval's start has no previous copy to update.
                            if (((lIntervalIndex <= 0)))
                            {
                                return;
                            }
                            IwCurveInterval previous;

                            previous = this[(lIntervalIndex - 1)];
                            previous.EndPointClass = previous.EndPointClass.Combine(crPointClass);
                    }
                    else if ((rePosition == IwIntervalPosition.End))
                    {
                            curveInterval.EndPointClass = curveInterval.EndPointClass.Combine(crPointClass);

                            rbInsertionMade = true;

                            if ((lIntervalIndex < (Size - 1)))
                            {
                                IwCurveInterval next;

                                next = this[(lIntervalIndex + 1)];
                                next.StartPointClass = next.StartPointClass.Combine(crPointClass);
                            }
                    }
            }
        }


        /// <summary>
        /// Insert a curve interval into this class.
        /// </summary>
        /// <param name="crCurveInterval">The curve interval to insert.</param>
        public void InsertCurveInterval(IwCurveInterval crCurveInterval)
        {
            int lStartIndex;

            IwIntervalPosition eStartPosition;

            double dStartDistance;

            // Both ends are located with the very large previous parameter, so FindInterval's
            // Inside preference for consecutive points does not come into play.
            FindInterval(crCurveInterval.Interval.Min, 1.7976931348623158E+307, Math.Max(Tolerance, crCurveInterval.StartPointClass.GetTolerance()), out lStartIndex, out dStartDistance, out eStartPosition);

            IwAssert.IsTrue(!(eStartPosition == IwIntervalPosition.Outside));

            int lEndIndex;

            IwIntervalPosition eEndPosition;

            double dEndDistance;

            FindInterval(crCurveInterval.Interval.Max, 1.7976931348623158E+307, Math.Max(Tolerance, crCurveInterval.EndPointClass.GetTolerance()), out lEndIndex, out dEndDistance, out eEndPosition);

            IwAssert.IsTrue(!(eEndPosition == IwIntervalPosition.Outside));

            // A break parameter is reported as the End of the earlier interval, so ends are
            // shifted to the neighbouring interval when that keeps them in one interval. Example
            // with [0,1], [1,2], [2,3] and a new range [1,2]: start 1 is End of 0 and moves to
            // Start of 1, end 2 is End of 1, so both fall in interval 1.
            if ((eEndPosition == IwIntervalPosition.Start))
            {
                if ((lEndIndex > lStartIndex))
                {
                    eEndPosition = IwIntervalPosition.End; lEndIndex--;

                }
            }

            if ((eStartPosition == IwIntervalPosition.End))
            {
                if ((lStartIndex < lEndIndex))
                {
                    eStartPosition = IwIntervalPosition.Start; lStartIndex++;

                }
            }

            // The range still spans several intervals. One interval is squeezed and the insert
            // retried; every squeeze removes one interval, so the recursion ends.
            if ((lStartIndex != lEndIndex))
            {
                IwIntervalPosition eSqueezePosition;

                // AreCoincidentMaybe is asked with this class on both sides, so an edge end with
                // an agreeing classification on the same interval qualifies.
                if ((AreCoincidentMaybe(this, lStartIndex, out eSqueezePosition)))
                {
                    SqueezeInterval(lStartIndex, eSqueezePosition, false);

                    InsertCurveInterval(crCurveInterval);

                    return;
                }

                    if ((AreCoincidentMaybe(this, lEndIndex, out eSqueezePosition)))
                    {
                        SqueezeInterval(lEndIndex, eSqueezePosition, false);

                        InsertCurveInterval(crCurveInterval);

                        return;
                    }

                    // Two adjacent intervals: unless the first starts at a vertex, the first is
                    // merged into the second when it is less than ten times longer, otherwise the
                    // second into the first. Example: lengths 0.5 and 2 merge the first, since 0.5
                    // < 20.
                    if ((lEndIndex == (lStartIndex + 1)))
                    {
                        IwCurveInterval first;

                        first = this[lStartIndex];
                        IwCurveInterval second;

                        second = this[lEndIndex];

                        if ((first.StartPointClass.PointClass != IwPointClassType.Vertex))
                        {
                            if ((first.Interval.Length < (second.Interval.Length * 10)))
                            {
                                SqueezeInterval(lStartIndex, IwIntervalPosition.End, false);

                                InsertCurveInterval(crCurveInterval);

                                return;
                            }
                            
                                if ((second.Interval.Length < (first.Interval.Length * 10)))
                                {
                                    SqueezeInterval(lEndIndex, IwIntervalPosition.Start, false);

                                    InsertCurveInterval(crCurveInterval);

                                    return;
                                }
                        }
                    }

                    // Still spanning several intervals: an edge range is dropped quietly and
                    // anything else is reported.
                    if (crCurveInterval.MidPointClass.PointClass == IwPointClassType.Edge)
                        return;
                    
                    IwAssert.Fails();
            }

            IwCurveInterval startInterval;

            startInterval = this[lStartIndex];

            // Both ends on the same break means the range collapsed onto one point of this
            // partition; both end classes are combined into that break and the midpoint is not
            // used.
            if ((eStartPosition == eEndPosition))
            {
                if (((eStartPosition == IwIntervalPosition.Start) || (eStartPosition == IwIntervalPosition.End)))
                {
                    if (eStartPosition == IwIntervalPosition.Start)
                    {
                        startInterval.StartPointClass = startInterval.StartPointClass.Combine(crCurveInterval.StartPointClass);

                        startInterval.StartPointClass = startInterval.StartPointClass.Combine(crCurveInterval.EndPointClass);

                        return;
                    }
                    startInterval.EndPointClass = startInterval.EndPointClass.Combine(crCurveInterval.StartPointClass);

                    startInterval.EndPointClass = startInterval.EndPointClass.Combine(crCurveInterval.EndPointClass);

                    return;
                }
            }

            // Start end: combined into the existing break, or, when inside, a new break is made
            // and the index moves to the upper piece that now starts there. A refused split ends
            // the insert.
            if (eStartPosition == IwIntervalPosition.Start)
            {
                startInterval.StartPointClass = startInterval.StartPointClass.Combine(crCurveInterval.StartPointClass);
            }
            else
            {
                if ((eStartPosition == IwIntervalPosition.Inside))
                {
                    bool bInserted;

                    InsertPointClass(crCurveInterval.StartPointClass, crCurveInterval.Interval.Min, 1.7976931348623158E+307, out bInserted);

                    if (!(bInserted))
                    {
                        return;
                    }
                    lStartIndex++;
                }
                else
                {
                    IwAssert.Fails();
                }
            }

            IwCurveInterval currentInterval;

            currentInterval = this[lStartIndex];

            if ((eEndPosition == IwIntervalPosition.End))
            {
                currentInterval.EndPointClass = currentInterval.EndPointClass.Combine(crCurveInterval.EndPointClass);
            }
            else
            {
                // The start split has shifted indices, so the end is located again; if it now sits
                // on a break nothing more is done, including the midpoint.
                if ((eEndPosition == IwIntervalPosition.Inside))
                {
                    int lCheckIndex;

                    IwIntervalPosition eCheckPosition;

                    double dCheckDistance;
                    FindInterval(crCurveInterval.Interval.Max, 1.7976931348623158E+307, Math.Max(Tolerance, crCurveInterval.EndPointClass.GetTolerance()), out lCheckIndex, out dCheckDistance, out eCheckPosition);

                    if ((eCheckPosition != IwIntervalPosition.Inside))
                    {
                        return;
                    }
                    bool bEndInserted;

                    // After this split the interval at lStartIndex spans exactly the inserted
                    // range.
                    InsertPointClass(crCurveInterval.EndPointClass, crCurveInterval.Interval.Max, 1.7976931348623158E+307, out bEndInserted);
                }
            }

            IwCurveInterval midInterval;

            midInterval = this[lStartIndex];
            // The range's midpoint classification is combined into the interval that now covers
            // it.
            midInterval.MidPointClass = midInterval.MidPointClass.Combine(crCurveInterval.MidPointClass);
        }


        /// <summary>
        /// Insert topology intersections from the solution array into this curve class.
        /// </summary>
        /// <param name="rSolutions">Input solutions.</param>
        public void InsertTopologyIntersections(IwSolutionArray rSolutions)
        {
            // Three passes over the same solutions: ranges on non-face objects first, then single
            // points, then ranges on faces. Ranges go in before points so that a point falling on
            // a range end meets an existing break.
            for (int pass = 0; (pass < 3); pass++)
            {
                for (int index = 0; (index < rSolutions.Size); index++)
                {
                    IwSolution solution;

                    solution = rSolutions[index];
                    bool bIsFace;

                    bIsFace = false;

                    // m_apObjects[1] holds the object that was hit; m_vStart[0] and m_vEnd[0] are
                    // curve parameters.
                    if ((solution.m_apObjects[1] != null))
                    {
                        if ((solution.m_apObjects[1] is Brep.IwFace))
                        {
                            bIsFace = true;
                        }
                    }

                    if ((((pass == 1) && (solution.m_eSolutionType == IwSolutionType.SingleValue))))
                    {
                        IwPointClass pointClass;

                        pointClass = new IwPointClass();
                        pointClass.LoadFromIntersection(solution.m_apObjects[1], solution.m_vStart, 1);

                        bool bInserted;

                        // Each single value becomes a break classified from its hit object.
                        InsertPointClass(pointClass, solution.m_vStart[0], 1.7976931348623158E+307, out bInserted);
                    }

                    if ((((((pass == 0) && (solution.m_eSolutionType == IwSolutionType.RangeOfValues))) && !(bIsFace))))
                    {
                        // Reversed ranges are skipped.
                        if ((solution.m_vStart[0] > solution.m_vEnd[0]))
                        {
                            continue;
                        }
                        // Start and midpoint are loaded from the start solution vector, the end
                        // from the end vector.
                        IwCurveInterval curveInterval = new IwCurveInterval(new IwExtent1d(solution.m_vStart[0], solution.m_vEnd[0]));
                        curveInterval.StartPointClass.LoadFromIntersection(solution.m_apObjects[1], solution.m_vStart, 1);

                        curveInterval.MidPointClass.LoadFromIntersection(solution.m_apObjects[1], solution.m_vStart, 1);

                        curveInterval.EndPointClass.LoadFromIntersection(solution.m_apObjects[1], solution.m_vEnd, 1);

                        InsertCurveInterval(curveInterval);
                    }

                    if ((((pass == 2) && (solution.m_eSolutionType == IwSolutionType.RangeOfValues)) && (bIsFace)))
                    {
                        Brep.IwFace face;

                        face = (Brep.IwFace)solution.m_apObjects[1];
                        double minimumLength;

                        // Face ranges shorter than one twentieth of the whole range are ignored.
                        // Example on [0,10]: a range from 2 to 2.3 is under 0.5 and skipped.
                        minimumLength = ((m_sInterval.Max - m_sInterval.Min) / 20);

                        if ((solution.m_vStart[0] > (solution.m_vEnd[0] - minimumLength)))
                        {
                            continue;
                        }
                        // The face classifies this whole class, not just the solution's range.
                        face.CurveOnClassify(true, this, false, null);
                    }
                }
            }
        }


        /// <summary>
        /// Insert the points where the vertices lie on the curve.
        /// </summary>
        /// <param name="crVertices">The vertices to test</param>
        /// <param name="crSurface">The surface used for projection</param>
        /// <param name="bUseProjection">Instruction to use projection</param>
        /// <param name="pTempSurface">Optional temporary surface</param>
        public virtual void IntersectVertices(IwTArray<Brep.IwVertex> crVertices, IwSurface crSurface, bool bUseProjection, IwSurface pTempSurface = null)
        {
            double sampleTolerance;

            // Solver sampling tolerance is one hundredth of the approximate curve length.
            sampleTolerance = (m_pCurve.ApproximateLength(m_sInterval, 5) / 100);
            // The solution arrays are shared across vertices and filled by each solve.
            IwSolutionArray solutions = new IwSolutionArray(4);

            IwSolutionArray surfaceSolutions = new IwSolutionArray(4);

            // A caller can supply the temporary surface; otherwise a copy is made the first time
            // projection is needed and reused for the remaining vertices.
            IwSurface tempSurface = pTempSurface;

            for (int vertexIndex = 0; (vertexIndex < crVertices.Size); vertexIndex++)
            {
                Brep.IwVertex vertex;

                vertex = crVertices[vertexIndex];
                double vertexTolerance;

                // Example: class tolerance 0.01 and vertex tolerance 0.005 give 0.015.
                vertexTolerance = (m_dTolerance + vertex.Tolerance);
                IwVector3d vertexPoint;

                vertexPoint = (vertex.Point);

                // Vertices outside the curve box grown by that tolerance are skipped without
                // solving.
                if ((m_sCurveBox.ContainsPoint3d(vertexPoint, vertexTolerance)))
                {
                    double minimum;
                    minimum = 0;

                    // Finds every local minimum of distance from the curve to the vertex;
                    // m_dSolutionValue holds the distance and m_vStart[0] the curve parameter.
                    m_pCurve.GlobalPointSolve(m_sInterval, IwSolverOperationType.Minimize, vertexPoint, sampleTolerance, new double?(minimum), null, IwSolutionRequestedType.All, solutions);

                    for (int solutionIndex = 0; (solutionIndex < solutions.Size); solutionIndex++)
                    {
                        IwSolution solution;

                        solution = solutions[solutionIndex];

                        // A minimum farther than the tolerance is skipped unless projection is
                        // enabled.
                        if ((solution.m_vStart.m_dSolutionValue > vertexTolerance))
                        {
                            if (!(bUseProjection))
                            {
                                continue;
                            }

                            if ((tempSurface == null))
                            {
                                crSurface.Copy(out tempSurface);
                            }

                            // With projection, the vertex and the closest curve point are both
                            // projected onto the surface copy; the minimum is kept only when both
                            // projections succeed, lie within the tolerance of each other, and the
                            // 3D gap stays within a thousand times the brep tolerance.
                            tempSurface.GlobalPointSolve(tempSurface.NaturalUVDomain, IwSolverOperationType.Minimize, vertex.Point, vertexTolerance, null, IwSolutionRequestedType.Single, surfaceSolutions);

                            if ((surfaceSolutions.Size == 0))
                            {
                                continue;
                            }

                            IwVector2d vertexUV;

                            vertexUV = new IwVector2d(surfaceSolutions[0].m_vStart[0], surfaceSolutions[0].m_vStart[1]);
                            IwVector3d projectedVertex;

                            projectedVertex = new IwVector3d();
                            tempSurface.EvaluatePoint(vertexUV, out projectedVertex);

                            IwVector3d curvePoint;

                            curvePoint = new IwVector3d();
                            m_pCurve.EvaluatePoint(solution.m_vStart[0], out curvePoint);

                            tempSurface.GlobalPointSolve(tempSurface.NaturalUVDomain, IwSolverOperationType.Minimize, curvePoint, vertexTolerance, null, IwSolutionRequestedType.Single, surfaceSolutions);

                            if ((surfaceSolutions.Size == 0))
                            {
                                continue;
                            }

                            IwVector2d curvePointUV;

                            curvePointUV = new IwVector2d(surfaceSolutions[0].m_vStart[0], surfaceSolutions[0].m_vStart[1]);
                            IwVector3d projectedCurvePoint;

                            projectedCurvePoint = new IwVector3d();
                            tempSurface.EvaluatePoint(curvePointUV, out projectedCurvePoint);

                            if (((projectedCurvePoint.DistanceBetween(projectedVertex) > vertexTolerance) || (solution.m_vStart.m_dSolutionValue > (vertex.Brep.Tolerance * 1000))))
                            {
                                continue;
                            }
                        }

                        IwPointClass pointClass;

                        pointClass = new IwPointClass();
                        // Accepted minima are inserted as vertex classifications with the distance
                        // as deviation; a vertex near the curve at several parameters adds several
                        // breaks.
                        pointClass.PointClass = IwPointClassType.Vertex;
                        pointClass.ObjectUsed = vertex; pointClass.Deviation = solution.m_vStart.m_dSolutionValue;

                        bool bInserted;

                        InsertPointClass(pointClass, solution.m_vStart[0], 1.7976931348623158E+307, out bInserted);
                    }
                }
            }
        }


        /// <summary>
        /// Insert the intersections of the edges with the curve.
        /// </summary>
        /// <param name="crEdges">The edges to check.</param>
        /// <param name="crSurface">The surface used for projection</param>
        /// <param name="bUseProjection">Instruction to use projection</param>
        /// <param name="pTempSurface">Optional temporary surface</param>
        /// <param name="bClassifySeamCurve">Instruction to handle the curve as a seam curve.</param>
        public virtual void IntersectEdges(IwTArray<Brep.IwEdge> crEdges, IwSurface crSurface, bool bUseProjection, IwSurface pTempSurface = null, bool bClassifySeamCurve = false)
        {
            double curveLength;

            // Curve length is computed once and bounds the solve tolerance for every edge.
            curveLength = (m_pCurve.ApproximateLength(m_sInterval, 5));

            IwSolutionArray solutions = new IwSolutionArray(4);
            IwSolutionArray otherSolutions = new IwSolutionArray(4);
            IwSurface tempSurface = pTempSurface;
            for (int edgeIndex = 0; (edgeIndex < crEdges.Size); edgeIndex++)
            {
                Brep.IwEdge edge;

                edge = crEdges[edgeIndex];
                IwAssert.NotNull(edge);

                IwExtent1d edgeInterval;

                edgeInterval = edge.Interval;

                IwCurve edgeCurve;
                edgeCurve = edge.Curve;

                IwAssert.NotNull(edgeCurve);

                double checkTolerance;

                // checkTolerance combines edge and class tolerances; intersectTolerance starts
                // equal to it and may be widened by the projection checks for this edge.
                checkTolerance = (edge.Tolerance + m_dTolerance);

                double intersectTolerance;

                intersectTolerance = (checkTolerance);

                IwExtent3d edgeBox;

                edgeBox = new IwExtent3d();
                edgeCurve.CalculateBoundingBox(edgeInterval, ref edgeBox);
                double size;

                // The smaller of the curve length and the edge box diagonal sets the scale for the
                // minimum-distance solve, at one hundredth of it. Example: curve length 20 and
                // diagonal 5 give 0.05.
                size = Math.Min(curveLength, edgeBox.DiagonalVector.Length());

                if ((bUseProjection))
                {
                    double solveTolerance;

                    solveTolerance = (size / 100);

                    if ((m_sCurveBox.AreDisjointBy(ref edgeBox, solveTolerance)))
                    {
                        continue;
                    }

                    // Finds the closest approaches between curve and edge before the real
                    // intersection, so near misses can widen the intersection tolerance.
                    m_pCurve.GlobalCurveSolve(m_sInterval, edgeCurve, edgeInterval, IwSolverOperationType.Minimize, solveTolerance, new double?(solveTolerance), null, IwSolutionRequestedType.All, solutions);

                    if ((solutions.Size == 0))
                    {
                        continue;
                    }

                    IwTArray<IwSolution> uniqueSolutions;

                    uniqueSolutions = new IwTArray<IwSolution>();

                    // Solutions are de-duplicated: each one after the first is refined locally and
                    // dropped when the refined parameters match an already kept solution within
                    // 1e-12 on both curves.
                    for (int solutionIndex = 0; (solutionIndex < solutions.Size); solutionIndex++)
                    {
                        IwSolution solution;

                        solution = solutions[solutionIndex];
                        bool bDuplicate;

                        bDuplicate = false;

                        if ((solutionIndex > 0))
                        {
                            if ((uniqueSolutions.Size > 0))
                            {
                                double curveParameter;

                                curveParameter = solution.m_vStart[0];
                                double edgeParameter;

                                edgeParameter = solution.m_vStart[1];
                                IwSolution localSolution;

                                localSolution = new IwSolution();
                                m_pCurve.LocalCurveSolve(m_sInterval, edgeCurve, edgeInterval, IwSolverOperationType.Minimize, checkTolerance, null, null, curveParameter, edgeParameter, out bool bLocalFound, ref localSolution);

                                if ((bLocalFound))
                                {
                                    for (int uniqueIndex = 0; (uniqueIndex < uniqueSolutions.Size); uniqueIndex++)
                                    {
                                        double uniqueCurveParameter;

                                        uniqueCurveParameter = uniqueSolutions[uniqueIndex].m_vStart[0];
                                        double uniqueEdgeParameter = uniqueSolutions[uniqueIndex].m_vStart[1];

                                        if ((Math.Abs((uniqueCurveParameter - localSolution.m_vStart[0])) < 1E-12))
                                        {
                                            if ((Math.Abs((uniqueEdgeParameter - localSolution.m_vStart[1])) < 1E-12))
                                            {
                                                bDuplicate = true;

                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        if ((!(bDuplicate)))
                        {
                            uniqueSolutions.Add(solution);
                            // A kept solution whose gap exceeds half of checkTolerance is examined
                            // on the surface to see whether the gap can be absorbed.
                            if ((solution.m_vStart.m_dSolutionValue > (checkTolerance / 2)))
                            {
                                IwVector3d curvePoint;

                                curvePoint = new IwVector3d();
                                IwVector3d edgePoint;

                                edgePoint = new IwVector3d();
                                m_pCurve.EvaluatePoint(solution.m_vStart[0], out curvePoint);

                                edgeCurve.EvaluatePoint(solution.m_vStart[1], out edgePoint);

                                if ((tempSurface == null))
                                {
                                    crSurface.Copy(out tempSurface);
                                }
                                // Projects the curve point onto the surface copy over the
                                // surface's natural domain.
                                tempSurface.GlobalPointSolve(crSurface.NaturalUVDomain, IwSolverOperationType.Minimize, curvePoint, checkTolerance, null, IwSolutionRequestedType.Single, otherSolutions);

                                if ((otherSolutions.Size != 0))
                                {
                                    double surfaceU;

                                    surfaceU = otherSolutions[0].m_vStart[0];
                                    IwVector2d curvePointUV;

                                    curvePointUV = new IwVector2d(surfaceU, otherSolutions[0].m_vStart[1]);
                                    IwVector3d surfacePoint;

                                    surfacePoint = new IwVector3d();
                                    tempSurface.EvaluatePoint(curvePointUV, out surfacePoint);

                                    IwVector3d normal;

                                    normal = new IwVector3d();
                                    tempSurface.EvaluateNormal(curvePointUV, true, true, out normal);

                                    IwVector3d offset;

                                    offset = (curvePoint - surfacePoint);

                                    double curveDistance;

                                    curveDistance = offset.Length();

                                    // The edge point is examined unless the curve point lies
                                    // farther than checkTolerance from the surface and its offset
                                    // makes more than about 0.52 radians with the surface normal.
                                    if (!((((normal.Length() > checkTolerance) && (curveDistance > checkTolerance)) && (offset.AngleBetweenInRadians(normal) > 0.5235987755982988))))
                                    {
                                        tempSurface.GlobalPointSolve(crSurface.NaturalUVDomain, IwSolverOperationType.Minimize, edgePoint, checkTolerance, null, IwSolutionRequestedType.Single, otherSolutions);

                                        if ((otherSolutions.Size != 0))
                                        {
                                            double edgeSurfaceU;

                                            edgeSurfaceU = otherSolutions[0].m_vStart[0];
                                            IwVector2d edgePointUV;

                                            edgePointUV = new IwVector2d(edgeSurfaceU, otherSolutions[0].m_vStart[1]);
                                            IwVector3d edgeSurfacePoint;

                                            edgeSurfacePoint = new IwVector3d();
                                            tempSurface.EvaluatePoint(edgePointUV, out edgeSurfacePoint);

                                            // Both feet must land within checkTolerance of each
                                            // other on the surface, and the two gaps together must
                                            // stay within a thousand times the brep tolerance.
                                            if ((edgeSurfacePoint.DistanceBetween(surfacePoint) <= checkTolerance))
                                            {
                                                double edgeDistance;

                                                edgeDistance = edgeSurfacePoint.DistanceBetween(edgePoint);

                                                if (!(((curveDistance + edgeDistance) > (edge.Brep.Tolerance * 1000))))
                                                {
                                                    // The intersection tolerance is set to twice the sum
                                                    // of both gaps when either exceeds half of it.
                                                    // Example: intersectTolerance 0.02, curve gap 0.015
                                                    // and edge gap 0.004 give 0.038.
                                                    if (((curveDistance > (intersectTolerance / 2)) || (edgeDistance > (intersectTolerance / 2))))
                                                    {
                                                        intersectTolerance = curveDistance*2 + edgeDistance*2;
                                                    }

                                                    // The edge's own tolerance is raised to twice its
                                                    // gap when the gap exceeds half of it, which changes
                                                    // the brep. Example: edge tolerance 0.006 and gap
                                                    // 0.004 give 0.008.
                                                    if ((edgeDistance > (edge.Tolerance / 2)))
                                                    {
                                                        if ((edgeDistance < (edge.Brep.Tolerance * 1000)))
                                                        {
                                                            edge.SetTolerance(edgeDistance*2, true);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // The real intersection runs only when the boxes come within the possibly widened
                // tolerance.
                if ((!m_sCurveBox.AreDisjointBy(ref edgeBox, intersectTolerance)))
                {
                    m_pCurve.GlobalCurveIntersect(m_sInterval, edgeCurve, edgeInterval, intersectTolerance, solutions);

                    if ((solutions.Size > 0))
                    {
                        // For a seam curve, a first solution that is a range not covering the
                        // whole edge is retried with smaller tolerances, starting at a tenth and
                        // doubling while below intersectTolerance; a single crossing found that
                        // way replaces the solutions. Example with 0.04: tries 0.004, 0.008, 0.016
                        // and 0.032.
                        if ((bClassifySeamCurve))
                        {
                            IwSolution firstSolution;

                            firstSolution = solutions[0];
                            if ((firstSolution.m_eSolutionType == IwSolutionType.RangeOfValues))
                            {
                                IwExtent1d edgeRange;

                                edgeRange = new IwExtent1d(solutions[0].m_vStart[1]);
                                edgeRange.AddValue(solutions[0].m_vEnd[1]);
                                if (!(edgeInterval.IsContainedBy(edgeRange)))
                                {
                                    double startTolerance;
                                    startTolerance = intersectTolerance / 10;

                                    for (double seamTolerance = startTolerance; (seamTolerance < intersectTolerance); seamTolerance += seamTolerance)
                                    {
                                        m_pCurve.GlobalCurveIntersect(m_sInterval, edgeCurve, edgeInterval, seamTolerance, otherSolutions);
                                        if ((otherSolutions.Size > 0))
                                        {
                                            break;
                                        }
                                    }

                                    if ((otherSolutions.Size > 0))
                                    {
                                        IwSolution firstSeamSolution;

                                        firstSeamSolution = otherSolutions[0];

                                        if ((firstSeamSolution.m_eSolutionType == IwSolutionType.SingleValue))
                                        {
                                            solutions.ReSet();

                                            solutions.Append(otherSolutions);
                                        }
                                    }
                                }
                            }
                        }

                        // Points become edge breaks and ranges become edge intervals.
                        my_insert_solutions(this, solutions, edge);
                    }
                }
            }
        }
        
        /// <summary>
        /// Refine the single-value intersections of a curve on a surface with a 3D curve.
        /// </summary>
        /// <param name="crSurface">Surface</param>
        /// <param name="crUVCurve1">The parameter curve on the surface.</param>
        /// <param name="crInterval1">The interval of the parameter curve.</param>
        /// <param name="cr3DCurve2">The 3D curve.</param>
        /// <param name="crInterval2">The interval of the 3D curve.</param>
        /// <param name="d3DTolerance">The 3D tolerance.</param>
        /// <param name="bDo3DRefinement">If false, only nearly tangent intersections are refined.</param>
        /// <param name="rSolutions">The solutions to refine.</param>
        public void my_refine_cci_in_3d(IwSurface crSurface, IwCurve crUVCurve1, IwExtent1d crInterval1, IwCurve cr3DCurve2, IwExtent1d crInterval2, double d3DTolerance, bool bDo3DRefinement, IwSolutionArray rSolutions)
        {
            // Pairs the UV curve with the surface so it can be evaluated in 3D alongside the other
            // curve.
            IwCrvOnSurf curveOnSurface = new IwCrvOnSurf(crUVCurve1, crSurface);

            double maximumAngle;

            // Largest angle between tangents, in radians, for a solution to count as nearly
            // tangent.
            maximumAngle = IwMath.DegreesToRadians(5);
            IwVector3d[] surfaceDerivatives = new IwVector3d[2];

            IwVector3d[] curveDerivatives = new IwVector3d[2];

            for (int index = 0; (index < rSolutions.Size); index++)
            {
                IwSolution solution;

                solution = rSolutions[index];

                // Only single-value solutions are refined; ranges are left as they are.
                if ((solution.m_eSolutionType == IwSolutionType.SingleValue))
                {
                    // Element 0 of each derivative array is used as the position and element 1 as
                    // the tangent.
                    curveOnSurface.Evaluate(solution.m_vStart[0], 1, true, surfaceDerivatives);
                    cr3DCurve2.Evaluate(solution.m_vStart[1], 1, true, curveDerivatives);

                    double distance;

                    distance = surfaceDerivatives[0].DistanceBetween(curveDerivatives[0]);

                    // With refinement off, only solutions whose tangents are within 5 degrees of
                    // parallel or antiparallel go on to refinement.
                    if ((!bDo3DRefinement))
                    {
                        double angle;

                        surfaceDerivatives[1].AngleBetweenInRadians(curveDerivatives[1], out angle);

                        if (((angle > maximumAngle) && ((Math.PI - angle) > maximumAngle)))
                        {
                            continue;
                        }
                    }

                    // Local 3D intersection from the current parameters; the result is kept only
                    // if it brings the two points closer than before.
                    curveOnSurface.LocalCurveIntersect(crInterval1, cr3DCurve2, crInterval2, d3DTolerance, solution.m_vStart[0], solution.m_vStart[1], out bool bFound, out double parameter1, out double parameter2, out double newDistance);

                    if ((bFound))
                    {
                        if ((newDistance < distance))
                        {
                            solution.m_vStart.m_dSolutionValue = newDistance;

                            solution.m_vStart[0] = parameter1;
                            solution.m_vStart[1] = parameter2;
                            // The updated solution is stored back into the array.
                            rSolutions[index] = solution;
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Insert the intersections of the curve with the trim boundary of the face.
        /// </summary>
        /// <param name="cpFace">The face whose trim boundary is intersected.</param>
        /// <remarks>
        /// The trimmed surface cache is used when it is available and the face was not modified.
        /// </remarks>
        public void IntersectTSBound(Brep.IwFace cpFace)
        {
            IwSurface surface;

            surface = cpFace.Surface;
            IwAssert.NotNull(surface);

            // The trimmed-surface cache of the face's surface is created on demand.
            Performance.IwTrimSrfCacheRef cache = (Performance.IwTrimSrfCacheRef)(Performance.IwCacheMgr.GetOrCreateObjectCache(IwObjectCacheType.TrimmedSurface, surface));

            IwAssert.NotNull(cache);

            IwSolutionArray solutions;

            // The recycled solution array is returned in the finally block whichever path runs.
            solutions = IwSolutionArray.RecycleSolution();

            try
            {
                IwCurve curve;

                curve = (this.Curve);

                // Without a usable cache, every loop of the owning face, or of each component of a
                // composite face, is walked directly.
                if (cache.FaceWasModified || !cache.HaveTrimmedSurfaceCache)
                {
                    Brep.IwFace owner = (Brep.IwFace)(surface.SurfaceOwner);

                    IwTArray<Brep.IwFace> faces = Brep.IwFace.Bin.RecycleArray();

                    IwTArray<Brep.IwLoopuse> loopuses = Brep.IwLoopuse.Bin.RecycleArray();

                    IwTArray<Brep.IwVertexuse> vertexuses = Brep.IwVertexuse.Bin.RecycleArray();

                    IwTArray<Brep.IwEdgeuse> edgeuses = Brep.IwEdgeuse.Bin.RecycleArray();

                    try
                    {
                        if ((owner is Brep.IwCFace))
                        {
                            ((Brep.IwCFace)(owner)).GetFaces(faces);
                        }
                        else
                        {
                            faces.Add(owner);
                        }

                        for (int faceIndex = 0; (faceIndex < faces.Size); faceIndex++)
                        {
                            faces[faceIndex].UpwardFaceuse.GetLoopuses(loopuses);

                            for (int loopIndex = 0; (loopIndex < loopuses.Size); loopIndex++)
                            {
                                Brep.IwLoopuse loopuse;

                                loopuse = loopuses[loopIndex];

                                IwSurface surfaceCopy;

                                // A surface copy per loop is used to compute vertexuse UV points.
                                faces[faceIndex].Surface.Copy(out surfaceCopy);

                                loopuse.GetVertexuses(vertexuses);

                                for (int vertexuseIndex = 0; (vertexuseIndex < vertexuses.Size); vertexuseIndex++)
                                {
                                    Brep.IwVertexuse vertexuse;

                                    vertexuse = vertexuses[vertexuseIndex];

                                    IwVector2d uvPoint;

                                    uvPoint = default(IwVector2d);
                                    // This class's curve is treated as a curve in the surface's UV
                                    // space: the vertexuse's UV point is dropped onto it directly.
                                    vertexuse.ComputeUVPoint(ref uvPoint, surfaceCopy);

                                    IwVector3d point;

                                    point = new IwVector3d(uvPoint);

                                    double dropTolerance;

                                    // Fixed tolerances of 1e-6 are used throughout this path.
                                    dropTolerance = 1E-06;

                                    curve.DropPoint(m_sInterval, point, null, dropTolerance, null, out bool bFound, out double parameter, out double deviation);

                                    if ((bFound))
                                    {
                                        IwPointClass pointClass;

                                        pointClass = new IwPointClass();
                                        pointClass.PointClass = IwPointClassType.Vertex;
                                        pointClass.ObjectUsed = vertexuse.Vertex; pointClass.Deviation = deviation;

                                        bool bInserted;

                                        InsertPointClass(pointClass, parameter, 1.7976931348623158E+307, out bInserted);
                                    }
                                }

                                loopuse.GetEdgeuses(edgeuses);

                                for (int edgeuseIndex = 0; (edgeuseIndex < edgeuses.Size); edgeuseIndex++)
                                {
                                    Brep.IwEdgeuse edgeuse;

                                    edgeuse = edgeuses[edgeuseIndex];

                                    Brep.IwEdge edge;

                                    edge = edgeuse.Edge;

                                    IwCurve uvTrimCurve;

                                    uvTrimCurve = edgeuse.UVTrimCurve;
                                    IwAssert.NotNull(uvTrimCurve);

                                    IwExtent1d trimInterval;

                                    trimInterval = uvTrimCurve.NaturalInterval;

                                    double intersectTolerance;

                                    intersectTolerance = 1E-06;

                                    // Intersects with the edgeuse's UV trim curve, which must
                                    // already exist here; the cached path below creates one when
                                    // missing.
                                    curve.GlobalCurveIntersect(m_sInterval, uvTrimCurve, trimInterval, intersectTolerance, solutions);

                                    // Solutions are refined in 3D against the edge curve with
                                    // twice the edge tolerance.
                                    my_refine_cci_in_3d(surface, curve, m_sInterval, edge.Curve, edge.Interval, (edge.Tolerance * 2), m_bDo3DRefinement, solutions);

                                    my_insert_solutions(this, solutions, edgeuse.Edge);
                                }
                            }
                        }

                        // The uncached path ends here; the finally block returns the borrowed
                        // arrays.
                        return;
                    }
                    finally
                    {
                        Brep.IwFace.Bin.RecycleArray(faces);

                        Brep.IwLoopuse.Bin.RecycleArray(loopuses);

                        Brep.IwVertexuse.Bin.RecycleArray(vertexuses);

                        Brep.IwEdgeuse.Bin.RecycleArray(edgeuses);
                    }
                }

                // Cached path: the curve's box, from its bounding box for a line or from the top
                // node of its cache tree otherwise, is read in x and y as a UV box.
                IwExtent3d box;

                box = new IwExtent3d();

                if ((curve is IwLine))
                {
                    curve.CalculateBoundingBox(m_sInterval, ref box);
                }
                else
                {
                    IwCurveCacheRef curveCache = ((IwCurveCacheRef)(Performance.IwCacheMgr.GetOrCreateObjectCache(IwObjectCacheType.Curve, curve)));

                    IwAssert.NotNull(curveCache);

                    Performance.IwTreeRef<int> tree;

                    tree = (curveCache.Tree);

                    int topNode;

                    topNode = tree.TopNode;

                    box = (tree.GetNodeBBox(topNode));
                }

                IwTArray<int> nodes;

                nodes = new IwTArray<int>(50);

                IwExtent2d uvBox;

                uvBox = new IwExtent2d(new IwVector2d(box.Min), new IwVector2d(box.Max));

                // The UV box grows by 1e-6 in each direction before cache nodes are looked up.
                uvBox.ExpandAbsolute(1E-06, 1E-06);

                cache.FindUVNodes(uvBox, nodes);

                // A vertexuse or edgeuse may be listed under several nodes; these sets make each
                // one processed once.
                HashSet<Brep.IwVertexuse> visitedVertexuses;

                visitedVertexuses = new HashSet<Brep.IwVertexuse>();

                HashSet<Brep.IwEdgeuse> visitedEdgeuses;

                visitedEdgeuses = new HashSet<Brep.IwEdgeuse>();

                IwTArray<int> vertexLists;

                vertexLists = new IwTArray<int>(100);

                IwTArray<int> curveLists;

                curveLists = new IwTArray<int>(100);

                for (int nodeIndex = 0; (nodeIndex < nodes.Size); nodeIndex++)
                {
                    int node;

                    node = nodes[nodeIndex];
                    cache.GetVertexListOfNode(node, vertexLists);

                    for (int listIndex = 0; (listIndex < vertexLists.Size); listIndex++)
                    {
                        Surface.IwVertexListRef vertexList;

                        vertexList = cache.m_sVertexLists[vertexLists[listIndex]];
                        Brep.IwVertexuse vertexuse;

                        vertexuse = vertexList.m_pVU;
                        Brep.IwVertex vertex;

                        vertex = vertexuse.Vertex;

                        if ((!visitedVertexuses.Contains(vertexuse)))
                        {
                            visitedVertexuses.Add(vertexuse);
                            IwVector3d uvPoint;

                            uvPoint = new IwVector3d(vertexList.m_vUVPoint);
                            double dropTolerance;

                            // Drop tolerance is the larger of twice the class tolerance and the
                            // length of the vertex list's UV tolerance vector.
                            dropTolerance = Math.Max((m_dTolerance * 2), vertexList.m_vUVTol.Length());

                            bool bFound;

                            double parameter, deviation;

                            curve.DropPoint(m_sInterval, uvPoint, null, dropTolerance, null, out bFound, out parameter, out deviation);

                            if ((bFound))
                            {
                                IwPointClass pointClass;

                                pointClass = new IwPointClass();
                                pointClass.PointClass = IwPointClassType.Vertex;
                                pointClass.ObjectUsed = vertex; pointClass.Deviation = deviation;

                                bool bInserted;

                                InsertPointClass(pointClass, parameter, 1.7976931348623158E+307, out bInserted);
                            }
                        }
                    }
                }

                for (int nodeIndex = 0; (nodeIndex < nodes.Size); nodeIndex++)
                {
                    int node;

                    node = nodes[nodeIndex];
                    cache.GetCurveListOfNode(node, curveLists);

                    for (int listIndex = 0; (listIndex < curveLists.Size); listIndex++)
                    {
                        Surface.IwCurveListRef curveList;

                        curveList = cache.m_sCurveLists[curveLists[listIndex]];

                        Brep.IwEdgeuse edgeuse;

                        edgeuse = (curveList.m_pEU as Brep.IwEdgeuse);

                        IwAssert.NotNull(edgeuse);

                        Brep.IwEdge edge;

                        edge = edgeuse.Edge;

                        IwAssert.NotNull(edge);

                        if ((!visitedEdgeuses.Contains(edgeuse)))
                        {
                            visitedEdgeuses.Add(edgeuse);

                            IwCurve uvTrimCurve;

                            uvTrimCurve = edgeuse.UVTrimCurve;

                            // A missing UV trim curve is built and stored on the edgeuse, which
                            // changes the brep.
                            if ((uvTrimCurve == null))
                            {
                                double trimTolerance;

                                edgeuse.CreateUVTrimCurve(out trimTolerance, out uvTrimCurve, null);

                                edgeuse.SetUVTrimCurve(uvTrimCurve, trimTolerance);
                            }
                            IwExtent1d trimInterval;

                            trimInterval = uvTrimCurve.NaturalInterval;
                            double refineTolerance;
                            refineTolerance = 1E-06;

                            // Intersection uses twice the class tolerance and refinement a fixed
                            // 1e-6.
                            curve.GlobalCurveIntersect(m_sInterval, uvTrimCurve, trimInterval, (m_dTolerance * 2), solutions);

                            my_refine_cci_in_3d(surface, curve, m_sInterval, edge.Curve, edge.Interval, refineTolerance, m_bDo3DRefinement, solutions);

                            my_insert_solutions(this, solutions, edge);
                        }
                    }
                }
            }
            finally
            {
                IwSolutionArray.RecycleSolution(solutions);
            }
        }


        /// <summary>
        /// Merge the classifications of this curve class and another one into the topology.
        /// </summary>
        /// <param name="rOther">The other curve class</param>
        /// <param name="bMergeSingularities">Instruction to also merge the point classifications.</param>
        /// <param name="pOptNewFaces">Optionally receives new faces.</param>
        /// <param name="pOptNewFacesOther">Optionally receives new faces of the other curve class.</param>
        /// <param name="pOptNewEdges">Optionally receives new edges</param>
        /// <param name="pOptNewEdgesOther">Optionally receives new edges of the other curve class</param>
        /// <param name="pOptNewVertices">Optionally receives new vertices</param>
        /// <param name="pOptNewVerticesOther">Optionally receives new vertices of the other curve class</param>
        public void MergeClassifications(IwCurveClass rOther, bool bMergeSingularities, IwTArray<Brep.IwFace> pOptNewFaces, IwTArray<Brep.IwFace> pOptNewFacesOther, IwTArray<Brep.IwEdge> pOptNewEdges, IwTArray<Brep.IwEdge> pOptNewEdgesOther, IwTArray<Brep.IwVertex> pOptNewVertices, IwTArray<Brep.IwVertex> pOptNewVerticesOther)
        {
            // Optional outputs are emptied first; each interval or point merge appends its results
            // afterwards.
            if ((pOptNewFaces != null))
            {
                pOptNewFaces.ReSet();
            }

            if ((pOptNewFacesOther != null))
            {
                pOptNewFacesOther.ReSet();
            }

            if ((pOptNewEdges != null))
            {
                pOptNewEdges.ReSet();
            }

            if ((pOptNewEdgesOther != null))
            {
                pOptNewEdgesOther.ReSet();
            }

            if ((pOptNewVertices != null))
            {
                pOptNewVertices.ReSet();
            }


            if ((pOptNewVerticesOther != null))
            {
                pOptNewVerticesOther.ReSet();
            }

            IwTArray<Brep.IwFace> newFaces;

            // Scratch arrays borrowed from the bins and returned in the finally block;
            // MergeInterval clears them on each call.
            newFaces = IwFace.Bin.RecycleArray();

            IwTArray<Brep.IwFace> newFacesOther;

            newFacesOther = IwFace.Bin.RecycleArray();

            IwTArray<Brep.IwEdge> newEdges;

            newEdges = IwEdge.Bin.RecycleArray();
            IwTArray<Brep.IwEdge> newEdgesOther;

            newEdgesOther = IwEdge.Bin.RecycleArray();

            IwTArray<Brep.IwVertex> newVertices = IwVertex.Bin.RecycleArray();

            IwTArray<Brep.IwVertex> newVerticesOther = IwVertex.Bin.RecycleArray();

            try
            {
                bool bClosed;

                // Closure is tested once, before any merge changes the topology.
                bClosed = m_pCurve.IsClosed(m_sInterval, m_dTolerance);
                for (int index = 0; (index < Size); index++)
                {
                    IwCurveInterval thisInterval;

                    thisInterval = this[index];
                    IwCurveInterval otherInterval;

                    otherInterval = rOther[index];
                    IwPointClassType thisType;

                    thisType = thisInterval.MidPointClass.PointClass;
                    IwPointClassType otherType;

                    otherType = otherInterval.MidPointClass.PointClass;

                    // Same shared-interval test as ExtractGeometry; intervals are paired by index,
                    // so both classes must already have matching breaks.
                    if ((((thisType == IwPointClassType.Edge) || (((thisType == IwPointClassType.Face) || (thisType == IwPointClassType.Region)))) && (((otherType == IwPointClassType.Edge) || (((otherType == IwPointClassType.Face) || (otherType == IwPointClassType.Region)))))))
                    {
                        // Each interval is merged into this class's topology and then the same
                        // index into the other's.
                        MergeInterval(index, newFaces, newEdges, newVertices);

                        if ((pOptNewFaces != null))
                        {
                            pOptNewFaces.Append(newFaces);
                        }

                        if ((pOptNewEdges != null))
                        {
                            pOptNewEdges.Append(newEdges);
                        }

                        if ((pOptNewVertices != null))
                        {
                            pOptNewVertices.Append(newVertices);
                        }

                        rOther.MergeInterval(index, newFacesOther, newEdgesOther, newVerticesOther);

                        if ((pOptNewFacesOther != null))
                        {
                            pOptNewFacesOther.Append(newFacesOther);
                        }

                        if ((pOptNewEdgesOther != null))
                        {
                            pOptNewEdgesOther.Append(newEdgesOther);
                        }

                        if ((pOptNewVerticesOther != null))
                        {
                            pOptNewVerticesOther.Append(newVerticesOther);
                        }

                        // On a closed curve the first interval's merged start classification is
                        // copied to the end of the last interval in both classes, so the closing
                        // point refers to the same object.
                        if ((index == 0) && bClosed)
                        {
                            IwCurveInterval lastInterval;

                            lastInterval = this[(Size - 1)];
                            IwCurveInterval otherLastInterval;

                            otherLastInterval = rOther[(Size - 1)];
                            lastInterval.EndPointClass = thisInterval.StartPointClass;
                            otherLastInterval.EndPointClass = otherInterval.StartPointClass;
                        }
                    }
                }

                // Optional second pass over point indices 0 through Size, merging points that both
                // sides classify, vertices included.
                if ((bMergeSingularities))
                {
                    for (int pointIndex = 0; (pointIndex <= Size); pointIndex++)
                    {
                        double parameter;

                        parameter = 0;
                        IwPointClass thisPointClass;

                        thisPointClass = PointClassIndex(pointIndex, out parameter);
                        IwPointClass otherPointClass;

                        otherPointClass = rOther.PointClassIndex(pointIndex, out parameter);
                        IwPointClassType thisPointType;

                        thisPointType = thisPointClass.PointClass;
                        IwPointClassType otherPointType;

                        otherPointType = otherPointClass.PointClass;

                        if ((((thisPointType == IwPointClassType.Edge) || (((thisPointType == IwPointClassType.Face) || (((thisPointType == IwPointClassType.Region) || (thisPointType == IwPointClassType.Vertex)))))) && (((otherPointType == IwPointClassType.Edge) || (((otherPointType == IwPointClassType.Face) || (((otherPointType == IwPointClassType.Region) || (otherPointType == IwPointClassType.Vertex)))))))))
                        {
                            MergePointClass(pointIndex, newEdges, newVertices);
                            if ((pOptNewEdges != null))
                            {
                                pOptNewEdges.Append(newEdges);
                            }


                            if ((pOptNewVertices != null))
                            {
                                pOptNewVertices.Append(newVertices);
                            }


                            rOther.MergePointClass(pointIndex, newEdgesOther, newVerticesOther);

                            if ((pOptNewEdgesOther != null))
                            {
                                pOptNewEdgesOther.Append(newEdgesOther);
                            }


                            if ((pOptNewVerticesOther != null))
                            {
                                pOptNewVerticesOther.Append(newVerticesOther);
                            }
                        }
                    }
                }
            }
            finally
            {
                IwFace.Bin.RecycleArray(newFaces);

                IwFace.Bin.RecycleArray(newFacesOther);

                IwEdge.Bin.RecycleArray(newEdges);

                IwEdge.Bin.RecycleArray(newEdgesOther);

                IwVertex.Bin.RecycleArray(newVertices);

                IwVertex.Bin.RecycleArray(newVerticesOther);
            }
        }

        /// <summary>
        /// Compute the face point class of a 3D location.
        /// </summary>
        /// <param name="cr3DPoint">The 3D location to test.</param>
        /// <param name="pFace">The face on which the point lies.</param>
        /// <param name="d3DTolerance">The 3D tolerance with which to test.</param>
        /// <param name="rPointClass">Receives the point class.</param>
        public static void my_compute_face_point_class(IwVector3d cr3DPoint, Brep.IwFace pFace, double d3DTolerance, ref IwPointClass rPointClass)
        {
            IwSurface surface = pFace.Surface;

            IwAssert.NotNull(surface);

            // The class names the face before any solving, so it stays a face classification even
            // when no solution is found.
            rPointClass.PointClass = IwPointClassType.Face;

            rPointClass.ObjectUsed = pFace;

            IwSolutionArray solutions;

            solutions = IwSolutionArray.RecycleSolution();

            try
            {
                // First attempt within the face's UV domain at the 3D tolerance plus the face
                // tolerance.
                surface.GlobalPointSolve(pFace.UVDomain, IwSolverOperationType.Intersect, cr3DPoint, (d3DTolerance + pFace.Tolerance), null, IwSolutionRequestedType.All, solutions);

                // Fallback over the surface's natural domain with the tolerance grown tenfold at
                // each step. Example: 0.011 gives 0.11, then 1.1, then 11; the last attempt also
                // reports through IwAssert.Fails.
                if ((solutions.Size == 0))
                {
                    Surface.IwSurfaceCacheRef cache;

                    cache = (Surface.IwSurfaceCacheRef)(Performance.IwCacheMgr.GetOrCreateObjectCache(IwObjectCacheType.TrimmedSurface, surface));

                    // The cache is checked out and its point test switched off during the
                    // fallback; the finally block restores the setting and checks the cache back
                    // in.
                    Performance.IwCacheMgr.CheckOutCache(cache);

                    bool bPointTestEnabled;

                    bPointTestEnabled = cache.PointTestEnabled;

                    cache.PointTestEnabled = false;
                    try
                    {
                        IwExtent2d domain;

                        domain = surface.NaturalUVDomain;

                        surface.GlobalPointSolve(domain, IwSolverOperationType.Intersect, cr3DPoint, (10 * (d3DTolerance + pFace.Tolerance)), null, IwSolutionRequestedType.All, solutions);

                        if ((solutions.Size == 0))
                        {
                            surface.GlobalPointSolve(domain, IwSolverOperationType.Intersect, cr3DPoint, (100 * (d3DTolerance + pFace.Tolerance)), null, IwSolutionRequestedType.All, solutions);

                            if ((solutions.Size == 0))
                            {
                                surface.GlobalPointSolve(domain, IwSolverOperationType.Intersect, cr3DPoint, (1000 * (d3DTolerance + pFace.Tolerance)), null, IwSolutionRequestedType.All, solutions);

                                IwAssert.Fails();
                            }
                        }
                    }
                    finally
                    {
                        cache.PointTestEnabled = bPointTestEnabled;
                        Performance.IwCacheMgr.CheckInCache(cache);
                    }
                }

                double minimumDistance;
                minimumDistance = 1.7976931348623158E+307;

                int index;
                index = 0;
                // Keeps the closest solution. Each solution that improves on the best so far
                // updates the class and, when its UV lies outside the face's UV domain, grows that
                // domain, so the domain can widen for a candidate later beaten. With no solution,
                // SurfUVParameter and Deviation keep their earlier values.
                while (index < (solutions.Size))
                {
                    IwSolution solution;

                    solution = solutions[index];

                    if ((solution.m_vStart.m_dSolutionValue < minimumDistance))
                    {
                        minimumDistance = solution.m_vStart.m_dSolutionValue;
                        IwVector2d uv;
                        uv = new IwVector2d(solution.m_vStart[0], solution.m_vStart[1]);
                        if ((!pFace.UVDomain.ContainsPoint2d(uv)))
                        {
                            IwExtent2d domain;
                            domain = pFace.UVDomain;
                            domain.AddPoint2d(uv);
                            pFace.UVDomain = domain;
                        }

                        rPointClass.SurfUVParameter = uv;

                        rPointClass.Deviation = minimumDistance;
                    }

                    index++;
                }
            }
            finally
            {
                IwSolutionArray.RecycleSolution(solutions);
            }
        }


        private void DrawUVCurveDeviation(IwSurface surface, IwCurve curve, IwCurve uvCurve, int sampleCount, double tolerance)
        {
            // Samples the UV curve at sampleCount + 1 evenly spaced parameters including both ends
            // and maps them onto the surface. Example: 4 samples on [0,1] give 0, 0.25, 0.5, 0.75
            // and 1.
            IwExtent1d uvInterval = uvCurve.NaturalInterval;
            double step = uvInterval.Length / sampleCount;
            double start = uvInterval.Min;
            IwTArray<IwVector3d> points = new IwTArray<IwVector3d>();
            int sampleIndex;
            double parameter;
            IwVector2d uv;
            IwVector3d point;
            for (sampleIndex = 0; (sampleIndex < (sampleCount + 1)); sampleIndex++)
            {
                parameter = (start + (sampleIndex * step));
                uvCurve.EvaluatePoint(parameter, out uv);
                surface.EvaluatePoint(uv, out point);
                points.Add(point);
            }
            // Largest distance from a sampled surface point to the 3D curve among the points that
            // DropPoint finds.
            double maximumDeviation = 0;
            for (int pointIndex = 0; (pointIndex < points.Size); pointIndex++)
            {
                IwVector3d samplePoint = points[pointIndex];
                curve.DropPoint(samplePoint, tolerance, out bool bFound, out double dropParameter, out double deviation);

                if ((bFound))
                {
                    if ((deviation > maximumDeviation))
                    {
                        maximumDeviation = deviation;
                    }
                }
            }
            // Draws the surface with knots in black, the curve in cyan and the samples in red.
            Gfx.Erase();
            Gfx.Black();
            surface.DrawWithKnots();
            Gfx.Cyan();
            curve.Draw();
            Gfx.Red();
            for (int drawIndex = 0; (drawIndex < points.Size); drawIndex++)
            {
                points[drawIndex].Draw();
            }

            Gfx.Show(false);
        }


        /// <summary>
        /// Merges the interval into the topology.
        /// </summary>
        /// <param name="lIntervalIndex">The index of the interval.</param>
        /// <param name="pOptNewFaces">Optionally receives new faces.</param>
        /// <param name="pOptNewEdges">Optionally receives new edges</param>
        /// <param name="pOptNewVertices">Optionally receives new vertices</param>
        public void MergeInterval(int lIntervalIndex, IwTArray<Brep.IwFace> pOptNewFaces, IwTArray<Brep.IwEdge> pOptNewEdges, IwTArray<Brep.IwVertex> pOptNewVertices)
        {
            // Outputs are reset on each call; callers append them after every interval.
            if ((pOptNewFaces != null))
            {
                pOptNewFaces.ReSet();
            }

            if ((pOptNewEdges != null))
            {
                pOptNewEdges.ReSet();
            }

            if ((pOptNewVertices != null))
            {
                pOptNewVertices.ReSet();
            }

            IwCurveInterval curveInterval;

            curveInterval = this[lIntervalIndex];

            // An unclassified interval has nothing to merge.
            if ((curveInterval.MidPointClass.PointClass == IwPointClassType.Unknown))
            {
                return;
            }

            IwVector3d startPoint;

            startPoint = new IwVector3d();

            IwVector3d endPoint;

            endPoint = new IwVector3d();
            m_pCurve.EvaluatePoint(curveInterval.Interval.Min, out startPoint);
            m_pCurve.EvaluatePoint(curveInterval.Interval.Max, out endPoint);

            bool bClosedInterval;

            // An unclassified start is filled from the midpoint: a face midpoint gets a face
            // classification computed at the start point, a region midpoint is copied. The copy at
            // the end of the previous interval is updated to match.
            if ((curveInterval.StartPointClass.PointClass == IwPointClassType.Unknown))
            {
                if ((curveInterval.MidPointClass.PointClass == IwPointClassType.Face))
                {
                        Brep.IwFace face = (Brep.IwFace)(curveInterval.MidPointClass.ObjectUsed);
                        try
                        {
                            my_compute_face_point_class(startPoint, face, m_dTolerance, ref curveInterval.StartPointClass);
                        }
                        catch
                        {
                            // A failure to compute the face classification only warns; the start
                            // keeps whatever state the call left it in.
                            IwAssert.Warning(A.ac.ij(50243));
                        }

                        SetPointClassMate(lIntervalIndex, curveInterval.StartPointClass);
                }
                else
                {
                    if ((curveInterval.MidPointClass.PointClass == IwPointClassType.Region))
                    {
                        curveInterval.StartPointClass = curveInterval.MidPointClass;

                        SetPointClassMate(lIntervalIndex, curveInterval.StartPointClass);
                    }
                }
            }
            

                    // Same for an unclassified end; for a face, SetPointClass at the next index
                    // writes the start of the following interval, or this interval's end when it
                    // is the last.
                    if ((curveInterval.EndPointClass.PointClass == IwPointClassType.Unknown))
                    {
                        if ((curveInterval.MidPointClass.PointClass == IwPointClassType.Face))
                        {
                            Brep.IwFace face = (Brep.IwFace)(curveInterval.MidPointClass.ObjectUsed);

                            try
                            {
                                my_compute_face_point_class(endPoint, face, m_dTolerance, ref curveInterval.EndPointClass);
                            }
                            catch
                            {
                                IwAssert.Warning(A.ac.ij(50243));
                            }

                            SetPointClass(lIntervalIndex + 1, curveInterval.EndPointClass);
                        }
                        else
                        {
                            if ((curveInterval.MidPointClass.PointClass == IwPointClassType.Region))
                            {
                                curveInterval.EndPointClass = curveInterval.MidPointClass;

                                SetPointClassMate(lIntervalIndex + 1, curveInterval.EndPointClass);
                            }
                        }
                    }
                    

            bClosedInterval = false;

                    // A closed interval starts and ends at one point, so that point is merged once
                    // and copied to the end index; a closed interval shorter than the tolerance
                    // produces no edge.
                    if ((startPoint.DistanceBetween(endPoint) < m_dTolerance))
                    {
                        if ((m_pCurve.IsClosed(curveInterval.Interval, m_dTolerance)))
                        {
                            bClosedInterval = true;

                            MergePointClass(lIntervalIndex, pOptNewEdges, pOptNewVertices);

                            double parameter;
                            parameter = 0;

                            IwPointClass pointClass;

                            pointClass = PointClassIndex(lIntervalIndex, out parameter);

                            UpdatePointClass((lIntervalIndex + 1), pointClass);

                            if ((m_pCurve.ApproximateLength(curveInterval.Interval, 10) < m_dTolerance))
                            {
                                return;
                            }
                        }
                    }

                    // Otherwise both ends are merged, which turns them into vertices and may split
                    // edges they lie on.
                    if (!bClosedInterval)
                    {
                        MergePointClass(lIntervalIndex, pOptNewEdges, pOptNewVertices);

                        MergePointClass((lIntervalIndex + 1), pOptNewEdges, pOptNewVertices);
                    }



            // After MergePointClass both ends should be vertices (or vertexuses, as Merge leaves a
            // split edge's new vertex). An edge with the same vertex at both ends is made only for a
            // closed interval.
            Brep.IwVertex startVertex;

            startVertex = curveInterval.StartPointClass.ObjectUsed as Brep.IwVertex ?? ((Brep.IwVertexuse)curveInterval.StartPointClass.ObjectUsed).Vertex;

            Brep.IwVertex endVertex;

            endVertex = curveInterval.EndPointClass.ObjectUsed as Brep.IwVertex ?? ((Brep.IwVertexuse)curveInterval.EndPointClass.ObjectUsed).Vertex;

            // An edge from a vertex back to itself is made only for a closed interval.
            if (((startVertex == endVertex) && !(bClosedInterval)))
            {
                return;
            }

            if ((startVertex == null))
            {
                IwAssert.Fails();

                return;
            }

            Brep.IwBrep brep;

            brep = (startVertex.Brep);

            // Region midpoint: a wire edge is made in the region from a trimmed copy of the curve,
            // and the midpoint becomes that edge.
            if ((curveInterval.MidPointClass.PointClass == IwPointClassType.Region))
            {
                IwCurve trimmedCurve;
                m_pCurve.Copy(out trimmedCurve);

                trimmedCurve.Trim(ref curveInterval.Interval);
                Brep.IwRegion region = (Brep.IwRegion)(curveInterval.MidPointClass.ObjectUsed);

                Brep.IwEdge wireEdge;
                brep.MakeWireEdge(region, startVertex, endVertex, trimmedCurve, curveInterval.Interval, IwOrientationType.SameOrientation, out wireEdge);

                if ((wireEdge != null))
                {
                    if ((pOptNewEdges != null))
                    {
                        pOptNewEdges.Add(wireEdge);
                    }
                }

                if ((wireEdge == null))
                {
                    return;
                }

                double edgeTolerance;

                // The wire edge gets at least the class tolerance.
                edgeTolerance = Math.Max(brep.Tolerance, m_dTolerance);

                wireEdge.Tolerance = edgeTolerance;
                curveInterval.MidPointClass.ObjectUsed = wireEdge;
                curveInterval.MidPointClass.PointClass = IwPointClassType.Edge;

                return;
            }

            // Face midpoint: before building a new edge, an existing edge joining the two vertices
            // is reused when it lies along the interval.
            if ((curveInterval.MidPointClass.PointClass == IwPointClassType.Face))
            {
                IwTArray<Brep.IwEdge> edges = IwEdge.Bin.RecycleArray();

                try
                {
                    startVertex.GetEdges(edges);

                    Brep.IwFace face = (Brep.IwFace)(curveInterval.MidPointClass.ObjectUsed);

                    for (int edgeIndex = 0; (edgeIndex < edges.Size); edgeIndex++)
                    {
                        Brep.IwEdge edge = edges[edgeIndex];

                        if ((edge.GetOtherVertex(startVertex) == endVertex))
                        {
                            double edgeStart;

                            edgeStart = edge.Interval.Min;
                            double edgeEnd;

                            edgeEnd = edge.Interval.Max;

                            // Edge parameters are swapped when the edge starts at endVertex, so
                            // both curves are compared in the same direction.
                            if ((edge.Vertex == endVertex))
                            {
                                double swap = edgeStart;

                                edgeStart = edgeEnd;
                                edgeEnd = swap;
                            }

                            double distance;

                            // Example: edge tolerance 0.001 and class tolerance 0.01 allow a
                            // distance up to 0.11.
                            double maximumDistance = (10 * (edge.Tolerance + m_dTolerance));

                            // A quick comparison with 20 samples screens each candidate; one that
                            // passes gets the full comparison with 0, and an edge not bounding
                            // this face is rejected by setting the distance very large.
                            m_pCurve.CurveMaxDistanceBetween(curveInterval.Interval, edge.Curve, edgeStart, edgeEnd, 20, maximumDistance, out distance);

                            if ((distance < maximumDistance))
                            {
                                m_pCurve.CurveMaxDistanceBetween(curveInterval.Interval, edge.Curve, edgeStart, edgeEnd, 0, maximumDistance, out distance);

                                IwTArray<Brep.IwFace> edgeFaces = new IwTArray<Brep.IwFace>();
                                edge.GetFaces(edgeFaces);
                                if (!(edgeFaces.FindElement(face, out int faceIndex)))
                                {
                                    distance = 1.7976931348623158E+307;
                                }
                            }

                            if ((distance < maximumDistance))
                            {
                                // The interval now lies on that edge; its tolerance grows to cover
                                // the measured distance and both vertex tolerances are updated.
                                curveInterval.MidPointClass.PointClass = IwPointClassType.Edge;
                                curveInterval.MidPointClass.ObjectUsed = edge;

                                double edgeTolerance = Math.Max(edge.Tolerance, distance);

                                edge.Tolerance = edgeTolerance;
                                Brep.IwVertex edgeVertex = edge.Vertex;
                                edgeVertex.UpdateTolerance();

                                edge.GetOtherVertex(edgeVertex).UpdateTolerance();

                                break;
                            }
                        }
                    }
                }
                finally
                {
                    IwEdge.Bin.RecycleArray(edges);
                }
            }

            // Still a face midpoint: a new edge is built in the face.
            if ((curveInterval.MidPointClass.PointClass == IwPointClassType.Face))
            {
                IwCurve uvCurve = null;

                IwCurve spaceCurve = null;

                // For a planar iso curve the copy is taken from its IsoCurve.
                if ((m_pCurve is IwPlanarIsoCurve isoCurve))
                {
                    isoCurve.IsoCurve.Copy(out spaceCurve);
                }
                else
                {
                    m_pCurve.Copy(out spaceCurve);
                }
                spaceCurve.Trim(ref curveInterval.Interval);

                if ((CurveUV != null))
                {
                    CurveUV.Copy(out uvCurve);
                    uvCurve.Trim(ref curveInterval.Interval);
                }

                Brep.IwFace face = (Brep.IwFace)(curveInterval.MidPointClass.ObjectUsed);

                Brep.IwBrep faceBrep = (face.Brep);

                double edgeTolerance;

                // Edge tolerance starts at the larger of the face and class tolerances.
                edgeTolerance = Math.Max(face.Tolerance, m_dTolerance);

                if ((CurveUV != null))
                {
                    IwSurface faceSurface = face.Surface;

                    IwCrvOnSurf curveOnSurface = new IwCrvOnSurf(uvCurve, faceSurface);

                    double maximumDistance;
                    spaceCurve.CurveMaxDistanceBetween(curveInterval.Interval, curveOnSurface, curveOnSurface.NaturalInterval.Min, curveOnSurface.NaturalInterval.Max, 20, null, out maximumDistance);

                    // When the space curve and the trimmed UV curve on the surface differ by more
                    // than three quarters of it, the full measurement decides and the tolerance
                    // becomes 1.25 times the gap. Example: 0.01 with a gap of 0.009 gives 0.01125.
                    if ((maximumDistance > (edgeTolerance - (edgeTolerance / 4))))
                    {
                        spaceCurve.CurveMaxDistanceBetween(curveInterval.Interval, curveOnSurface, curveOnSurface.NaturalInterval.Min, curveOnSurface.NaturalInterval.Max, 0, null, out maximumDistance);

                        if ((maximumDistance > (edgeTolerance - (edgeTolerance / 4))))
                        {
                            edgeTolerance = (maximumDistance * 1.25);
                        }
                    }
                }



                double startParameter = curveInterval.Interval.Min;
                double endParameter;

                endParameter = curveInterval.Interval.Max;
                IwOrientationType endOrientation;

                endOrientation = IwOrientationType.OppositeOrientation;
                // Vertexuses are found at each end facing into the interval: the start looking
                // forward from Min, the end looking back from Max.
                face.FindVertexSector(startVertex, spaceCurve, uvCurve, startParameter, IwOrientationType.SameOrientation, faceBrep.Tolerance, false, out Brep.IwVertexuse startVertexuse, out bool bPossibleProblem);

                face.FindVertexSector(endVertex, spaceCurve, uvCurve, endParameter, endOrientation, faceBrep.Tolerance, false, out Brep.IwVertexuse endVertexuse, out bPossibleProblem);

                // If either is missing on this face, every face shared by both vertices is tried
                // until both are found.
                if (((startVertexuse == null) || (endVertexuse == null)))
                {
                    IwTArray<Brep.IwFace> endFaces = IwFace.Bin.RecycleArray();

                    IwTArray<Brep.IwFace> startFaces = IwFace.Bin.RecycleArray();

                    try
                    {
                        endVertex.GetFaces(endFaces);

                        startVertex.GetFaces(startFaces);

                        for (int startIndex = 0; (startIndex < startFaces.Size); startIndex++)
                        {
                            Brep.IwFace startFace = startFaces[startIndex];

                            for (int endIndex = 0; (endIndex < endFaces.Size); endIndex++)
                            {
                                Brep.IwFace endFace = endFaces[endIndex];

                                if ((startFace == endFace))
                                {
                                    startFace.FindVertexSector(startVertex, spaceCurve, uvCurve, startParameter, IwOrientationType.SameOrientation, faceBrep.Tolerance, false, out startVertexuse, out bPossibleProblem);

                                    startFace.FindVertexSector(endVertex, spaceCurve, uvCurve, endParameter, endOrientation, faceBrep.Tolerance, false, out endVertexuse, out bPossibleProblem);

                                    if (((startVertexuse != null) && (endVertexuse != null)))
                                    {
                                        break;
                                    }
                                }
                            }

                            if (((startVertexuse != null) && (endVertexuse != null)))
                            {
                                break;
                            }
                        }

                        if (((startVertexuse == null) || (endVertexuse == null)))
                        {
                            IwAssert.Fails();
                        }
                    }
                    finally
                    {
                        IwFace.Bin.RecycleArray(endFaces);

                        IwFace.Bin.RecycleArray(startFaces);
                    }
                }

                // Without both vertexuses no edge is made.
                if (((startVertexuse == null) || (endVertexuse == null)))
                {
                    return;
                }

                IwAssert.NotNull(startVertexuse);

                IwAssert.NotNull(endVertexuse);

                // May also split the face, returning the new face.
                faceBrep.MakeEdgeInFaceWithVU(face, startVertexuse, endVertexuse, spaceCurve, uvCurve, curveInterval.Interval, IwOrientationType.SameOrientation, edgeTolerance, false, out Brep.IwEdge newEdge, out Brep.IwLoop newLoop, out Brep.IwFace newFace);

                if ((newFace != null))
                {
                    if ((pOptNewFaces != null))
                    {
                        pOptNewFaces.Add(newFace);
                    }
                }

                if ((newEdge != null))
                {
                    if ((pOptNewEdges != null))
                    {
                        pOptNewEdges.Add(newEdge);
                    }
                }

                if ((newEdge == null))
                {
                    return;
                }

                newEdge.Tolerance = edgeTolerance;
                curveInterval.MidPointClass.ObjectUsed = newEdge;

                curveInterval.MidPointClass.PointClass = IwPointClassType.Edge;

                // After a split, every interval of this class still classified on the old face is
                // reclassified against the new face, with point classification enabled.
                if ((newFace != null))
                {
                    for (int index = 0; (index < Size); index++)
                    {
                        ClassifyFaceInterval(index, true, newFace, face);
                    }
                }
                // Both vertex tolerances are updated for the new edge.
                Brep.IwVertex newEdgeVertex = newEdge.Vertex;
                newEdgeVertex.UpdateTolerance();

                newEdge.GetOtherVertex(newEdgeVertex).UpdateTolerance();
                return;
            }

            // Edge midpoint: the existing edge is kept and only its tolerance is adjusted to cover
            // the interval.
            if ((curveInterval.MidPointClass.PointClass == IwPointClassType.Edge))
            {
                Brep.IwEdge edge = (Brep.IwEdge)(curveInterval.MidPointClass.ObjectUsed);

                IwCurve edgeCurve = (edge.Curve);
                double edgeStart;

                edgeStart = (edge.Interval.Min);
                double edgeEnd;

                edgeEnd = (edge.Interval.Max);

                IwVector3d[] curveDerivatives = IwVector3d.GetLittleVector3dArray();

                IwVector3d[] edgeDerivatives = IwVector3d.GetLittleVector3dArray();

                try
                {
                    IwCurve evaluationCurve = m_pCurve;

                    if (m_pCurve is IwPlanarIsoCurve)
                    {
                        IwPlanarIsoCurve isoCurve = m_pCurve as IwPlanarIsoCurve;

                        evaluationCurve = isoCurve.IsoCurve;
                    }

                    // Evaluated at the interval's midpoint to compare directions with the edge.
                    evaluationCurve.Evaluate(curveInterval.Interval.Evaluate(0.5), 1, true, curveDerivatives);

                    edgeCurve.DropPoint(edge.Interval, curveDerivatives[0], null, (m_dTolerance * 10), null, out bool bFound, out double edgeParameter, out double dropDistance);

                    if ((bFound))
                    {
                        edgeCurve.Evaluate(edgeParameter, 1, true, edgeDerivatives);

                        // A negative dot product of the tangents means the edge runs the other
                        // way, so its parameter bounds are swapped before distances are measured.
                        if ((curveDerivatives[1].Dot(edgeDerivatives[1]) < 0))
                        {
                            double swap = edgeStart;

                            edgeStart = edgeEnd;

                            edgeEnd = swap;
                        }
                        double maximumDistance;

                        evaluationCurve.CurveMaxDistanceBetween(curveInterval.Interval, edgeCurve, edgeStart, edgeEnd, 20, null, out maximumDistance);

                        // A quick 20-sample measurement; when it exceeds half the edge tolerance,
                        // the full measurement sets the edge tolerance.
                        if ((maximumDistance > (edge.Tolerance / 2)))
                        {
                            evaluationCurve.CurveMaxDistanceBetween(curveInterval.Interval, edgeCurve, edgeStart, edgeEnd, 0, null, out maximumDistance);

                            edge.Tolerance = maximumDistance;
                        }
                    }

                    // The edge tolerance is at least the class tolerance.
                    if ((m_dTolerance > edge.Tolerance))
                    {
                        edge.Tolerance = m_dTolerance;
                    }
                    Brep.IwVertex edgeVertex;
                    edgeVertex = edge.Vertex;
                    edgeVertex.UpdateTolerance();

                    edge.GetOtherVertex(edgeVertex).UpdateTolerance();
                }
                finally
                {
                    IwVector3d.RecycleLittleVector3dArray(curveDerivatives);

                    IwVector3d.RecycleLittleVector3dArray(edgeDerivatives);
                }
            }
        }


        /// <summary>
        /// Merge the point class at the specified index into the topology.
        /// </summary>
        /// <param name="lPointClassIndex">The index of the point class.</param>
        /// <param name="pOptNewEdges">Optionally receives new edges</param>
        /// <param name="pOptNewVertices">Optionally receives new vertices</param>
        public void MergePointClass(int lPointClassIndex, IwTArray<Brep.IwEdge> pOptNewEdges, IwTArray<Brep.IwVertex> pOptNewVertices)
        {
            double parameter;
            parameter = 0;

            IwPointClass pointClass;

            // Point index as in PointClassIndex: the start of interval lPointClassIndex, or the
            // end of the last interval at index Size.
            pointClass = PointClassIndex(lPointClassIndex, out parameter);

            IwAssert.NotNull(pointClass);

            IwVector3d point;

            point = new IwVector3d();
            m_pCurve.EvaluatePoint(parameter, out point);

            IwTArray<Brep.IwEdge> splitEdges = IwEdge.Bin.RecycleArray();

            try
            {
                // The edge is captured before Merge, because Merge can replace it with two split
                // edges.
                Brep.IwEdge oldEdge = null;
                if ((pointClass.PointClass == IwPointClassType.Edge))
                {
                    oldEdge = (Brep.IwEdge)(pointClass.ObjectUsed);
                }
                // Merges the point into the topology at its 3D position, collecting split edges
                // and new vertices.
                pointClass.Merge(point, m_dTolerance, splitEdges, pOptNewVertices);
                if ((pOptNewEdges != null))
                {
                    pOptNewEdges.Append(splitEdges);
                }


                // Writes the merged class to both stored copies of the point.
                UpdatePointClass(lPointClassIndex, pointClass);

                // When the edge was split in two, every classification naming the old edge is
                // pointed at one of the halves.
                if ((splitEdges.Size == 2))
                {
                    Brep.IwEdge firstEdge = splitEdges[0];

                    Brep.IwEdge secondEdge = splitEdges[1];

                    for (int index = 0; (index < Size); index++)
                    {
                        IwCurveInterval curveInterval;

                        curveInterval = this[index];

                        // Ends choose by their stored edge parameter, CrvParameter, against each
                        // half's interval.
                        if ((curveInterval.StartPointClass.ObjectUsed == oldEdge))
                        {
                            double startParameter;

                            startParameter = (curveInterval.StartPointClass.CrvParameter);

                            if ((firstEdge.Interval.ContainsValue(startParameter)))
                            {
                                curveInterval.StartPointClass.ObjectUsed = firstEdge;
                            }
                            else
                            {
                                if ((secondEdge.Interval.ContainsValue(startParameter)))
                                {
                                    curveInterval.StartPointClass.ObjectUsed = secondEdge;
                                }
                                else
                                {
                                    IwAssert.Fails();
                                }
                            }
                        }

                        if ((curveInterval.EndPointClass.ObjectUsed == oldEdge))
                        {
                            double endParameter;

                            endParameter = (curveInterval.EndPointClass.CrvParameter);

                            if ((firstEdge.Interval.ContainsValue(endParameter)))
                            {
                                curveInterval.EndPointClass.ObjectUsed = firstEdge;
                            }
                            else
                            {
                                if ((secondEdge.Interval.ContainsValue(endParameter)))
                                {
                                    curveInterval.EndPointClass.ObjectUsed = secondEdge;
                                }
                                else
                                {
                                    IwAssert.Fails();
                                }
                            }
                        }

                        // Midpoints are dropped onto the halves at the interval's midpoint with a
                        // growing tolerance, scale 1, 2, 4 up to 64 times the edge plus class
                        // tolerance, seven tries in all.
                        if ((curveInterval.MidPointClass.ObjectUsed == oldEdge))
                        {
                            IwCurve curve = (this.Curve);

                            IwVector3d midPoint;

                            midPoint = new IwVector3d();
                            curve.EvaluatePoint(curveInterval.Interval.Evaluate(0.5), out midPoint);

                            IwCurve firstCurve = firstEdge.Curve;

                            IwAssert.NotNull(firstCurve);
                            double scale;

                            for (scale = 1; (scale < 100); scale = (scale * 2))
                            {
                                firstCurve.DropPoint(firstEdge.Interval, midPoint, null, (scale * (firstEdge.Tolerance + m_dTolerance)), null, out bool bFirstFound, out double firstParameter, out double firstDistance);

                                if ((bFirstFound))
                                {
                                    // The first half wins at once when within one hundredth of the
                                    // tolerance; otherwise the second half is taken if found and
                                    // the first is not closer.
                                    if ((firstDistance < (m_dTolerance / 100)))
                                    {
                                        curveInterval.MidPointClass.ObjectUsed = firstEdge;

                                        break;
                                    }
                                }

                                secondEdge.Curve.DropPoint(secondEdge.Interval, midPoint, null, (scale * (secondEdge.Tolerance + m_dTolerance)), null, out bool bSecondFound, out double secondParameter, out double secondDistance);

                                if ((bSecondFound))
                                {
                                    if ((bFirstFound))
                                    {
                                        if ((firstDistance < secondDistance))
                                        {
                                            curveInterval.MidPointClass.ObjectUsed = firstEdge;

                                            break;
                                        }
                                    }


                                    curveInterval.MidPointClass.ObjectUsed = secondEdge;

                                    break;
                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                IwEdge.Bin.RecycleArray(splitEdges);
            }
        }

        /// <summary>
        /// Merge all intervals into the topology.
        /// </summary>
        /// <param name="pOptNewFaces">Optionally receives new faces.</param>
        /// <param name="pOptNewEdges">Optionally receives new edges.</param>
        /// <param name="pOptNewVertices">Optionally receives new vertices.</param>
        public void MergeIntervals(IwTArray<Brep.IwFace> pOptNewFaces, IwTArray<Brep.IwEdge> pOptNewEdges, IwTArray<Brep.IwVertex> pOptNewVertices)
        {
            if ((pOptNewFaces != null))
            {
                pOptNewFaces.ReSet();
            }

            if ((pOptNewEdges != null))
            {
                pOptNewEdges.ReSet();
            }

            if ((pOptNewVertices != null))
            {
                pOptNewVertices.ReSet();
            }

            IwTArray<Brep.IwFace> newFaces = IwFace.Bin.RecycleArray();

            IwTArray<Brep.IwEdge> newEdges = IwEdge.Bin.RecycleArray();

            IwTArray<Brep.IwVertex> newVertices = IwVertex.Bin.RecycleArray();

            try
            {
                // An exception while merging one interval skips its outputs and moves on to the
                // next.
                for (int index = 0; (index < Size); index++)
                {
                    try
                    {
                        MergeInterval(index, newFaces, newEdges, newVertices);
                    }
                    catch
                    {
                        continue;
                    }

                    if ((pOptNewFaces != null))
                    {
                        pOptNewFaces.Append(newFaces);
                    }

                    if ((pOptNewEdges != null))
                    {
                        pOptNewEdges.Append(newEdges);
                    }

                    if ((pOptNewVertices != null))
                    {
                        pOptNewVertices.Append(newVertices);
                    }
                }
            }
            finally
            {
                IwFace.Bin.RecycleArray(newFaces);

                IwEdge.Bin.RecycleArray(newEdges);

                IwVertex.Bin.RecycleArray(newVertices);
            }
        }

        /// <summary>
        /// Writes the point at lPointClassIndex into both its copies: the start of that interval
        /// and the end of the one before.
        /// </summary>
        public void UpdatePointClass(int lPointClassIndex, IwPointClass rNewValues)
        {
            SetPointClass(lPointClassIndex, rNewValues);

            SetPointClassMate(lPointClassIndex, rNewValues);
        }

        /// <summary>
        /// Classifies one end of an interval against a face through its edge or vertex: an edge end
        /// goes to EdgeCurveOnClassify, a vertex end to FindVertexSector, where a found vertexuse
        /// means inside. Any other end type leaves bDidClassify false and the outputs at their
        /// defaults.
        /// </summary>
        public void ClassifyFaceIntervalEnd(Brep.IwFace pCurrFace, IwCurveInterval rCurveInterval, bool bStartOfInterval, out bool bDidClassify, out Brep.IwVertexuse pVUFound, out Brep.IwEdgeuse pEUFound, out bool bInsideFace, out bool bPossibleProblem)
        {
            bDidClassify = false;

            bInsideFace = false;

            pVUFound = null;

            pEUFound = null;

            bPossibleProblem = false;

            if ((bStartOfInterval))
            {
                IwPointClassType startType;

                startType = rCurveInterval.StartPointClass.PointClass;

                if ((startType == IwPointClassType.Edge))
                {
                    bDidClassify = true;

                    Brep.IwEdge edge = (Brep.IwEdge)(rCurveInterval.StartPointClass.ObjectUsed);

                    IwAssert.NotNull(edge);

                    double edgeParameter;

                    edgeParameter = rCurveInterval.StartPointClass.CrvParameter;

                    // The start looks forward along the curve with SameOrientation.
                    pCurrFace.EdgeCurveOnClassify(edge, edgeParameter, m_pCurve, rCurveInterval.Interval, IwOrientationType.SameOrientation, m_dTolerance, out bInsideFace, out pEUFound, out bPossibleProblem);
                }
                else
                {
                    if ((startType == IwPointClassType.Vertex))
                    {
                        bDidClassify = true;

                        Brep.IwVertex vertex = (Brep.IwVertex)(rCurveInterval.StartPointClass.ObjectUsed);

                        IwAssert.NotNull(vertex);

                        pCurrFace.FindVertexSector(vertex, m_pCurve, CurveUV, rCurveInterval.Interval.Min, IwOrientationType.SameOrientation, m_dTolerance, true, out pVUFound, out bPossibleProblem);

                        if ((pVUFound != null))
                        {
                            bInsideFace = true;
                        }
                        else
                        {
                            bInsideFace = false;
                        }
                    }
                }
            }
            else
            {
                IwPointClassType endType;

                endType = rCurveInterval.EndPointClass.PointClass;

                if ((endType == IwPointClassType.Edge))
                {
                    bDidClassify = true;

                    Brep.IwEdge edge = (Brep.IwEdge)(rCurveInterval.EndPointClass.ObjectUsed);

                    IwAssert.NotNull(edge);

                    double edgeParameter;

                    edgeParameter = rCurveInterval.EndPointClass.CrvParameter;

                    // The end looks back along the curve with OppositeOrientation.
                    pCurrFace.EdgeCurveOnClassify(edge, edgeParameter, m_pCurve, rCurveInterval.Interval, IwOrientationType.OppositeOrientation, m_dTolerance, out bInsideFace, out pEUFound, out bPossibleProblem);
                }
                else
                {
                    if ((endType == IwPointClassType.Vertex))
                    {
                        bDidClassify = true;

                        Brep.IwVertex vertex = (Brep.IwVertex)(rCurveInterval.EndPointClass.ObjectUsed);

                        IwAssert.NotNull(vertex);

                        pCurrFace.FindVertexSector(vertex, m_pCurve, CurveUV, rCurveInterval.Interval.Max, IwOrientationType.OppositeOrientation, m_dTolerance, true, out pVUFound, out bPossibleProblem);

                        if ((pVUFound != null))
                        {
                            bInsideFace = true;
                        }
                        else
                        {
                            bInsideFace = false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Shorter form without projection.
        /// </summary>
        public void ClassifyFaceInterval(int lIntervalIndex, bool bDoPointClassify, Brep.IwFace pFaceToClassify, Brep.IwFace pOldFace)
        {
            ClassifyFaceInterval(lIntervalIndex, bDoPointClassify, false, pFaceToClassify, pOldFace);
        }

        /// <summary>
        /// Classifies one interval against a face, possibly composite, using its end
        /// classifications first and a point test as fallback; a successful result sets the
        /// midpoint to the face and makes face ends follow.
        /// </summary>
        public void ClassifyFaceInterval(int lIntervalIndex, bool bDoPointClassify, bool bUseProjection, Brep.IwFace pFaceToClassify, Brep.IwFace pOldFace = null)
        {
            IwCurveInterval curveInterval;

            curveInterval = this[lIntervalIndex];

            // Only unclassified intervals, or face intervals on pOldFace when one is given, are
            // reclassified; intervals on other faces are left alone.
            if ((((curveInterval.MidPointClass.PointClass == IwPointClassType.Face) && (pOldFace != null)) || (curveInterval.MidPointClass.PointClass == IwPointClassType.Unknown)))
            {
                if ((pOldFace != null))
                {
                    if ((((Brep.IwFace)(curveInterval.MidPointClass.ObjectUsed) != pOldFace)))
                    {
                        return;
                    }
                }
                IwTArray<Brep.IwFace> faces = IwFace.Bin.RecycleArray();
                try
                {
                    // A composite face is classified through its component faces, and the first
                    // face that takes the interval ends the search.
                    if ((pFaceToClassify is Brep.IwCFace))
                    {
                        ((Brep.IwCFace)(pFaceToClassify)).GetFaces(faces);
                    }
                    else
                    {
                        Brep.IwFace singleFace = pFaceToClassify;

                        faces.Add(singleFace);
                    }


                    for (int faceIndex = 0; (faceIndex < faces.Size); faceIndex++)
                    {
                        Brep.IwFace face = faces[faceIndex];

                        bool bStartClassified;

                        bStartClassified = false; bool bEndClassified;

                        bEndClassified = false;
                        bool bStartInside;

                        bStartInside = false;

                        bool bEndInside;

                        bEndInside = false;

                        bool bStartProblem;

                        bStartProblem = false;

                        bool bEndProblem;

                        bEndProblem = false;

                        // Both ends are tried first; their problem flags mark doubtful answers.
                        ClassifyFaceIntervalEnd(face, curveInterval, true, out bStartClassified, out Brep.IwVertexuse vertexuse, out Brep.IwEdgeuse edgeuse, out bStartInside, out bStartProblem);

                        ClassifyFaceIntervalEnd(face, curveInterval, false, out bEndClassified, out vertexuse, out edgeuse, out bEndInside, out bEndProblem);

                        // With a doubtful end: if both ends agree, the point test is skipped.
                        // Otherwise, unless ray-firing, a short interval under ten times the
                        // tolerance copies the one classified end to the other, and a longer one
                        // discards both and forces the point test.
                        if ((bEndProblem))
                        {
                            if (((bStartClassified && bEndClassified) && (bStartInside == bEndInside)))
                            {
                                bDoPointClassify = false;
                            }
                            else
                            {
                                if (!IsRayfire)
                                {
                                    if ((m_pCurve.ApproximateLength(curveInterval.Interval, 5) < (10 * m_dTolerance)))
                                    {
                                        bDoPointClassify = false;

                                        if ((bStartClassified && !(bEndClassified)))
                                        {
                                            bEndInside = bStartInside;
                                            bEndClassified = true;
                                        }

                                        if ((bEndClassified && !(bStartClassified)))
                                        {
                                            bStartInside = bEndInside;

                                            bStartClassified = true;
                                        }
                                    }
                                    else
                                    {
                                        bStartClassified = false;

                                        bEndClassified = false;

                                        bDoPointClassify = true;
                                    }
                                }
                            }
                        }

                        // Point test when no end was classified: the curve is classified at 0.4895
                        // of the way along the interval, in UV when a UV curve exists and in 3D
                        // otherwise. Example on [0,2]: parameter 0.979.
                        if (((bDoPointClassify && !(bStartClassified)) && !(bEndClassified)))
                        {
                            if (!IsRayfire)
                            {
                                curveInterval.MidPointClass.SetIsOnClosedSeam(m_bIsClosedSeamCurve);
                                double testParameter = curveInterval.Interval.Evaluate(0.4895);


                                if ((CurveUV != null))
                                {
                                    IwVector3d uvPoint;

                                    uvPoint = new IwVector3d();
                                    CurveUV.EvaluatePoint(testParameter, out uvPoint);

                                    IwVector2d uv = new IwVector2d(uvPoint.x, uvPoint.y);

                                    face.PointClassify(uv, false, true, ref curveInterval.MidPointClass);
                                }
                                else
                                {
                                    IwVector3d point;
                                    point = new IwVector3d();

                                    m_pCurve.EvaluatePoint(testParameter, out point);

                                    try
                                    {
                                        // 3D classification failures are swallowed; the midpoint
                                        // then keeps whatever state it had.
                                        face.Point3DClassify(point, m_dTolerance, false, bUseProjection, ref curveInterval.MidPointClass);
                                    }
                                    catch
                                    {
                                    }
                                }

                                // A face result makes the face ends take the same face object and
                                // ends the search.
                                if ((curveInterval.MidPointClass.PointClass == IwPointClassType.Face))
                                {
                                    if ((curveInterval.StartPointClass.PointClass == IwPointClassType.Face))
                                    {
                                        curveInterval.StartPointClass.ObjectUsed = curveInterval.MidPointClass.ObjectUsed;
                                    }

                                    if ((curveInterval.EndPointClass.PointClass == IwPointClassType.Face))
                                    {
                                        curveInterval.EndPointClass.ObjectUsed = curveInterval.MidPointClass.ObjectUsed;
                                    }

                                    return;
                                }
                            }
                        }


                        if ((bStartClassified))
                        {
                            // Ends disagree: the problem flags decide first, then deviation
                            // overrides them, the end with the larger deviation taking the other's
                            // answer.
                            if ((bEndClassified && (bStartInside != bEndInside)))
                            {
                                if ((bStartProblem && !(bEndProblem)))
                                {
                                    bStartInside = bEndInside;
                                }
                                else
                                {
                                    if ((bEndProblem && !(bStartProblem)))
                                    {
                                        bEndInside = bStartInside;
                                    }
                                }

                                if ((curveInterval.StartPointClass.Deviation > curveInterval.EndPointClass.Deviation))
                                {
                                    bStartInside = bEndInside;
                                }
                                else
                                {
                                    bEndInside = bStartInside;
                                }

                                // Inside: the interval is put on this face and face ends follow.
                                if ((bStartInside))
                                {
                                    curveInterval.MidPointClass.PointClass = IwPointClassType.Face;
                                    curveInterval.MidPointClass.ObjectUsed = face;

                                    if ((curveInterval.StartPointClass.PointClass == IwPointClassType.Face))
                                    {
                                        curveInterval.StartPointClass.ObjectUsed = curveInterval.MidPointClass.ObjectUsed;
                                    }

                                    if ((curveInterval.EndPointClass.PointClass == IwPointClassType.Face))
                                    {
                                        curveInterval.EndPointClass.ObjectUsed = curveInterval.MidPointClass.ObjectUsed;
                                    }

                                    return;
                                }
                            }
                            else
                            {
                                // Ends agree, or only the start was classified: the start's answer
                                // decides.
                                if ((bStartInside))
                                {
                                    curveInterval.MidPointClass.PointClass = IwPointClassType.Face;
                                    curveInterval.MidPointClass.ObjectUsed = face;

                                    if ((curveInterval.StartPointClass.PointClass == IwPointClassType.Face))
                                    {
                                        curveInterval.StartPointClass.ObjectUsed = curveInterval.MidPointClass.ObjectUsed;
                                    }

                                    if ((curveInterval.EndPointClass.PointClass == IwPointClassType.Face))
                                    {
                                        curveInterval.EndPointClass.ObjectUsed = curveInterval.MidPointClass.ObjectUsed;
                                    }

                                    return;
                                }
                            }
                        }
                        else
                        {
                            // Only the end was classified; inside puts the interval on this face.
                            if ((bEndClassified && bEndInside))
                                    {
                                        curveInterval.MidPointClass.PointClass = IwPointClassType.Face;
                                        curveInterval.MidPointClass.ObjectUsed = face;

                                        if ((curveInterval.StartPointClass.PointClass == IwPointClassType.Face))
                                        {
                                            curveInterval.StartPointClass.ObjectUsed = curveInterval.MidPointClass.ObjectUsed;
                                        }

                                        if ((curveInterval.EndPointClass.PointClass == IwPointClassType.Face))
                                        {
                                            curveInterval.EndPointClass.ObjectUsed = curveInterval.MidPointClass.ObjectUsed;
                                        }

                                        return;
                                    }
                        }
                    }
                }
                finally
                {
                    IwFace.Bin.RecycleArray(faces);
                }
            }
        }


        /// <summary>
        /// Point index i is the start of interval i; index Size is the end of the last interval.
        /// Example with three intervals: indices 0 to 3, where 3 gives the last interval's end and
        /// its Max.
        /// </summary>
        public IwPointClass PointClassIndex(int lPointClassIndex, out double rdCurveParameter)
        {
            IwAssert.IsTrue((lPointClassIndex <= Size));


            if ((lPointClassIndex == Size))
            {
                IwCurveInterval lastInterval;

                lastInterval = this[(Size - 1)];
                rdCurveParameter = lastInterval.Interval.Max;

                return lastInterval.EndPointClass;
            }


            IwCurveInterval curveInterval;

            curveInterval = this[lPointClassIndex];
            rdCurveParameter = curveInterval.Interval.Min;

            return curveInterval.StartPointClass;
        }

        /// <summary>
        /// Writes only the first copy of the point: the start of interval lPointClassIndex, or the
        /// last end at index Size; indices past Size are ignored.
        /// </summary>
        public void SetPointClass(int lPointClassIndex, IwPointClass newPointClass)
        {
            if ((lPointClassIndex > Size))
            {
                return;
            }

            if ((lPointClassIndex == Size))
            {
                this[Size - 1].EndPointClass = newPointClass;

                return;
            }

            this[lPointClassIndex].StartPointClass = newPointClass;
        }

        /// <summary>
        /// Maps the position from FindInterval onto the start, middle or end class of the found
        /// interval; rPointClass is replaced by that class.
        /// </summary>
        public void FindPointClass(double dParameter, double d3DTolerance, ref IwPointClass rPointClass)
        {
            FindInterval(dParameter, 1.7976931348623158E+307, d3DTolerance, out int lIntervalIndex, out double dDistanceFromEnd, out IwIntervalPosition rePosition);

            IwCurveInterval curveInterval;

            curveInterval = this[lIntervalIndex];

            if ((rePosition == IwIntervalPosition.Inside))
            {
                rPointClass = curveInterval.MidPointClass;

                return;
            }

            if (rePosition == IwIntervalPosition.Start)
            {
                rPointClass = curveInterval.StartPointClass;

                return;
            }
            
            if ((rePosition == IwIntervalPosition.End))
            {
                rPointClass = curveInterval.EndPointClass;
            }
        }

        /// <summary>
        /// Returns the second stored copy of a point, the end of the previous interval. At index 0
        /// that is the last interval's end on a closed curve; on an open curve fails is set and
        /// default is returned. At index Size fails is set but the last interval's end is still
        /// returned.
        /// </summary>
        public IwPointClass PointClassMate(int lPointClassIndex, out bool fails)
        {
            fails = false;

            IwAssert.IsTrue((lPointClassIndex <= Size));

            if ((lPointClassIndex == Size || lPointClassIndex == 0))
            {
                if (((m_pCurve.IsClosed(m_sInterval, m_dTolerance) && lPointClassIndex == 0)))
                {
                    return this[Size - 1].EndPointClass;
                }

                fails = true;

                if ((lPointClassIndex == 0))
                {
                    return default;
                }
            }

            return this[lPointClassIndex - 1].EndPointClass;
        }

        /// <summary>
        /// Writes the second copy, the previous interval's end. Index 0 writes the last interval's
        /// end only on a closed curve; index Size has no second copy and is left alone.
        /// </summary>
        public void SetPointClassMate(int lPointClassIndex, IwPointClass newPointClass)
        {
            if ((lPointClassIndex > Size))
            {
                return;
            }

            if ((lPointClassIndex == Size || lPointClassIndex == 0))
            {
                if (((m_pCurve.IsClosed(m_sInterval, m_dTolerance) && lPointClassIndex == 0)))
                {
                    this[Size - 1].EndPointClass = newPointClass;
                }

                return;
            }

            this[lPointClassIndex - 1].EndPointClass = newPointClass;
        }

        /// <summary>
        /// Checks the first, then the last, then a single interval where both classes lie on edges,
        /// and for the first coincidence range found returns a copy of this class's edge curve with
        /// its deviation as the new tolerance; 0 and null mean nothing found.
        /// </summary>
        public void TestForPartialCoincidentEdges(IwCurveClass rOther, out double rdNewTolerance, out IwCurve copy)
        {
            rdNewTolerance = 0;

            copy = null;

            // Empty classes or a closed curve give no result.
            if (((Size == 0) || (rOther.Size == 0)))
            {
                return;
            }

            if ((m_pCurve.IsClosed(m_sInterval)))
            {
                return;
            }

            IwCurveInterval firstInterval;

            firstInterval = this[0];
            IwCurveInterval otherFirstInterval;

            otherFirstInterval = rOther[0];
            IwPointClass firstMid;

            firstMid = firstInterval.MidPointClass;

            IwPointClass otherFirstMid;

            otherFirstMid = otherFirstInterval.MidPointClass;

            if ((((firstMid.PointClass == IwPointClassType.Edge) && (otherFirstMid.PointClass == IwPointClassType.Edge))))
            {
                IwPointClass start;

                start = firstInterval.StartPointClass;

                IwPointClass otherStart;

                otherStart = otherFirstInterval.StartPointClass;

                // Ends on vertices are left alone.
                if ((((start.PointClass != IwPointClassType.Vertex) && (otherStart.PointClass != IwPointClassType.Vertex))))
                {
                    // A first interval under a tenth of the range with unknown starts on both
                    // sides has both midpoints reset to Unknown instead, and the search moves on
                    // to the last interval.
                    if ((firstInterval.Interval.Length < (0.1 * m_sInterval.Length)))
                    {
                        if (start.PointClass == IwPointClassType.Unknown)
                        {
                            if (otherStart.PointClass == IwPointClassType.Unknown)
                            {
                                firstMid.PointClass = IwPointClassType.Unknown;

                                otherFirstMid.PointClass = IwPointClassType.Unknown;
                            }
                        }
                    }
                    else
                    {
                        {
                            Brep.IwEdge edge = (Brep.IwEdge)(firstMid.ObjectUsed);

                            IwAssert.NotNull(edge);

                            Brep.IwEdge otherEdge = (Brep.IwEdge)(otherFirstMid.ObjectUsed);

                            IwAssert.NotNull(otherEdge);

                            double checkTolerance;

                            // Example: edge tolerances 0.001 and 0.002 give a check tolerance of
                            // 0.009.
                            checkTolerance = (3 * (edge.Tolerance + otherEdge.Tolerance));

                            IwCurve edgeCurve = edge.Curve;

                            IwAssert.NotNull(edgeCurve);

                            IwCurve otherEdgeCurve = otherEdge.Curve;

                            IwAssert.NotNull(otherEdgeCurve);

                            bool bCoincident;

                            IwSolutionArray coincidences = IwSolutionArray.RecycleSolution();

                            try
                            {
                                // The first range solution decides: its larger end deviation is
                                // reported, with a recheck at a third of the tolerance when it
                                // exceeds half of it.
                                edgeCurve.GlobalCoincidenceChecker(edge.Interval, otherEdgeCurve, otherEdge.Interval, checkTolerance, out bCoincident, coincidences);
                                for (int index = 0; (index < coincidences.Size); index++)
                                {
                                    IwSolution solution;

                                    solution = coincidences[index];
                                    if ((solution.m_eSolutionType == IwSolutionType.RangeOfValues))
                                    {
                                        double deviation;

                                        deviation = Math.Max(solution.m_vStart.m_dSolutionValue, solution.m_vEnd.m_dSolutionValue);
                                        if ((deviation > (checkTolerance / 2)))
                                        {
                                            edgeCurve.GlobalCoincidenceChecker(edge.Interval, otherEdgeCurve, otherEdge.Interval, (checkTolerance / 3), out bCoincident, coincidences);
                                            if ((coincidences.Size > 0))
                                            {
                                                IwSolution recheck;

                                                recheck = coincidences[0];
                                                if ((recheck.m_eSolutionType == IwSolutionType.RangeOfValues))
                                                {
                                                    deviation = Math.Max(solution.m_vStart.m_dSolutionValue, solution.m_vEnd.m_dSolutionValue);
                                                }
                                            }
                                        }

                                        edge.Curve.Copy(out copy);

                                        rdNewTolerance = deviation;


                                        return;
                                    }
                                }
                            }
                            finally
                            {
                                IwSolutionArray.RecycleSolution(coincidences);
                            }
                        }
                    }
                }
            }

            int lastIndex;

            lastIndex = Size;

            int otherLastIndex;

            otherLastIndex = rOther.Size;

            IwCurveInterval lastInterval;

            lastInterval = this[(lastIndex - 1)];

            IwCurveInterval otherLastInterval;

            otherLastInterval = rOther[(otherLastIndex - 1)];

            IwPointClass lastMid;

            lastMid = lastInterval.MidPointClass;

            IwPointClass otherLastMid;

            otherLastMid = otherLastInterval.MidPointClass;

            // Same test for the last intervals.
            if ((((lastMid.PointClass == IwPointClassType.Edge) && (otherLastMid.PointClass == IwPointClassType.Edge))))
            {
                IwPointClass end;

                end = lastInterval.EndPointClass;

                IwPointClass otherEnd;

                otherEnd = otherLastInterval.EndPointClass;

                if ((((end.PointClass != IwPointClassType.Vertex) && (otherEnd.PointClass != IwPointClassType.Vertex))))
                {
                    if ((lastInterval.Interval.Length < (0.1 * m_sInterval.Length)))
                    {
                        if (end.PointClass == IwPointClassType.Unknown)
                        {
                            if (otherEnd.PointClass == IwPointClassType.Unknown)
                            {
                                lastMid.PointClass = IwPointClassType.Unknown;

                                otherLastMid.PointClass = IwPointClassType.Unknown;
                            }
                        }
                    }
                    else
                    {
                        {
                            Brep.IwEdge edge = (Brep.IwEdge)(lastMid.ObjectUsed);

                            IwAssert.NotNull(edge);

                            Brep.IwEdge otherEdge = (Brep.IwEdge)(otherLastMid.ObjectUsed);

                            IwAssert.NotNull(otherEdge);

                            double checkTolerance;

                            checkTolerance = (3 * (edge.Tolerance + otherEdge.Tolerance));

                            IwCurve edgeCurve = edge.Curve;

                            IwAssert.NotNull(edgeCurve);

                            IwCurve otherEdgeCurve = otherEdge.Curve;

                            IwAssert.NotNull(otherEdgeCurve);

                            bool bCoincident;

                            IwSolutionArray coincidences = IwSolutionArray.RecycleSolution();

                            try
                            {
                                edgeCurve.GlobalCoincidenceChecker(edge.Interval, otherEdgeCurve, otherEdge.Interval, checkTolerance, out bCoincident, coincidences);
                                for (int index = 0; (index < coincidences.Size); index++)
                                {
                                    IwSolution solution;

                                    solution = coincidences[index];
                                    if ((solution.m_eSolutionType == IwSolutionType.RangeOfValues))
                                    {
                                        double deviation;

                                        deviation = Math.Max(solution.m_vStart.m_dSolutionValue, solution.m_vEnd.m_dSolutionValue);
                                        if ((deviation > (checkTolerance / 2)))
                                        {
                                            edgeCurve.GlobalCoincidenceChecker(edge.Interval, otherEdgeCurve, otherEdge.Interval, (checkTolerance / 3), out bCoincident, coincidences);
                                            if ((coincidences.Size > 0))
                                            {
                                                IwSolution recheck;

                                                recheck = coincidences[0];
                                                if ((recheck.m_eSolutionType == IwSolutionType.RangeOfValues))
                                                {
                                                    deviation = Math.Max(solution.m_vStart.m_dSolutionValue, solution.m_vEnd.m_dSolutionValue);
                                                }
                                            }
                                        }

                                        edge.Curve.Copy(out copy);

                                        rdNewTolerance = deviation;


                                        return;
                                    }
                                }
                            }
                            finally
                            {
                                IwSolutionArray.RecycleSolution(coincidences);
                            }
                        }
                    }
                }
            }

            // A single interval per class: nothing when both are bounded by vertices; otherwise
            // the side bounded by vertices is tested with the plain sum of tolerances, reporting
            // only deviations above a tenth of it.
            if ((Size == 1))
            {
                IwCurveInterval onlyInterval;

                onlyInterval = this[0];

                IwCurveInterval otherOnlyInterval;

                otherOnlyInterval = rOther[0];

                IwPointClass onlyMid;

                onlyMid = onlyInterval.MidPointClass;

                IwPointClass otherOnlyMid;

                otherOnlyMid = otherOnlyInterval.MidPointClass;

                if ((((onlyMid.PointClass == IwPointClassType.Edge) && ((otherOnlyMid.PointClass == IwPointClassType.Edge)))))
                {
                    bool bThisBetweenVertices;
                    bThisBetweenVertices = false;
                    bool bOtherBetweenVertices;
                    bOtherBetweenVertices = false;

                    IwPointClass onlyEnd;

                    onlyEnd = onlyInterval.EndPointClass;

                    IwPointClass otherOnlyEnd;

                    otherOnlyEnd = otherOnlyInterval.EndPointClass;

                    IwPointClass onlyStart;

                    onlyStart = onlyInterval.StartPointClass;

                    IwPointClass otherOnlyStart;

                    otherOnlyStart = otherOnlyInterval.StartPointClass;
                    if ((onlyEnd.PointClass == IwPointClassType.Vertex))
                    {
                        if ((onlyStart.PointClass == IwPointClassType.Vertex))
                        {
                            bThisBetweenVertices = true;
                        }
                    }

                    if ((otherOnlyStart.PointClass == IwPointClassType.Vertex))
                    {
                        if ((otherOnlyEnd.PointClass == IwPointClassType.Vertex))
                        {
                            bOtherBetweenVertices = true;
                        }
                    }

                    if ((bThisBetweenVertices && bOtherBetweenVertices))
                    {
                        return;
                    }

                    if ((bThisBetweenVertices))
                    {
                        Brep.IwEdge edge = (Brep.IwEdge)(onlyMid.ObjectUsed);

                        IwAssert.NotNull(edge);

                        Brep.IwEdge otherEdge = (Brep.IwEdge)(otherOnlyMid.ObjectUsed);

                        IwAssert.NotNull(otherEdge);

                        double checkTolerance;

                        checkTolerance = (edge.Tolerance + otherEdge.Tolerance);

                        IwCurve edgeCurve = edge.Curve;

                        IwAssert.NotNull(edgeCurve);

                        IwCurve otherEdgeCurve = otherEdge.Curve;

                        IwAssert.NotNull(otherEdgeCurve);

                        bool bCoincident;

                        IwSolutionArray coincidences = IwSolutionArray.RecycleSolution();

                        try
                        {
                            edgeCurve.GlobalCoincidenceChecker(edge.Interval, otherEdgeCurve, otherEdge.Interval, checkTolerance, out bCoincident, coincidences);
                            for (int index = 0; (index < coincidences.Size); index++)
                            {
                                IwSolution solution;

                                solution = coincidences[index];
                                if ((solution.m_eSolutionType == IwSolutionType.RangeOfValues))
                                {
                                    double deviation;

                                    deviation = Math.Max(solution.m_vStart.m_dSolutionValue, solution.m_vEnd.m_dSolutionValue);
                                    if ((deviation > (checkTolerance / 2)))
                                    {
                                        edgeCurve.GlobalCoincidenceChecker(edge.Interval, otherEdgeCurve, otherEdge.Interval, (checkTolerance / 3), out bCoincident, coincidences);
                                        if ((coincidences.Size > 0))
                                        {
                                            IwSolution recheck;

                                            recheck = coincidences[0];
                                            if ((recheck.m_eSolutionType == IwSolutionType.RangeOfValues))
                                            {
                                                deviation = Math.Max(solution.m_vStart.m_dSolutionValue, solution.m_vEnd.m_dSolutionValue);
                                            }
                                        }
                                    }

                                    if ((deviation > (checkTolerance / 10)))
                                    {
                                        edge.Curve.Copy(out copy);

                                        rdNewTolerance = deviation;
                                    }


                                    return;
                                }
                            }
                        }
                        finally
                        {
                            IwSolutionArray.RecycleSolution(coincidences);
                        }
                    }

                    if ((bOtherBetweenVertices))
                    {
                        Brep.IwEdge edge = (Brep.IwEdge)(onlyMid.ObjectUsed);

                        IwAssert.NotNull(edge);

                        Brep.IwEdge otherEdge = (Brep.IwEdge)(otherOnlyMid.ObjectUsed);

                        IwAssert.NotNull(otherEdge);

                        double checkTolerance;

                        checkTolerance = (edge.Tolerance + otherEdge.Tolerance);

                        IwCurve edgeCurve = edge.Curve;

                        IwAssert.NotNull(edgeCurve);

                        IwCurve otherEdgeCurve = otherEdge.Curve;

                        IwAssert.NotNull(otherEdgeCurve);

                        bool bCoincident;

                        IwSolutionArray coincidences = IwSolutionArray.RecycleSolution();

                        try
                        {
                            edgeCurve.GlobalCoincidenceChecker(edge.Interval, otherEdgeCurve, otherEdge.Interval, checkTolerance, out bCoincident, coincidences);
                            for (int index = 0; (index < coincidences.Size); index++)
                            {
                                IwSolution solution;

                                solution = coincidences[index];
                                if ((solution.m_eSolutionType == IwSolutionType.RangeOfValues))
                                {
                                    double deviation;

                                    deviation = Math.Max(solution.m_vStart.m_dSolutionValue, solution.m_vEnd.m_dSolutionValue);
                                    if ((deviation > (checkTolerance / 2)))
                                    {
                                        edgeCurve.GlobalCoincidenceChecker(edge.Interval, otherEdgeCurve, otherEdge.Interval, (checkTolerance / 3), out bCoincident, coincidences);
                                        if ((coincidences.Size > 0))
                                        {
                                            IwSolution recheck;

                                            recheck = coincidences[0];
                                            if ((recheck.m_eSolutionType == IwSolutionType.RangeOfValues))
                                            {
                                                deviation = Math.Max(solution.m_vStart.m_dSolutionValue, solution.m_vEnd.m_dSolutionValue);
                                            }
                                        }
                                    }

                                    // On this branch a line edge is copied in its NURBS form.
                                    if ((deviation > (checkTolerance / 10)))
                                    {
                                        if ((edge.Curve is IwLine))
                                        {
                                            IwLine line = edge.Curve as IwLine;

                                            copy = line.GetNURBS(false);
                                        }
                                        else
                                        {
                                            edge.Curve.Copy(out copy);
                                        }

                                        rdNewTolerance = deviation;
                                    }


                                    return;
                                }
                            }
                        }
                        finally
                        {
                            IwSolutionArray.RecycleSolution(coincidences);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Colours each interval by midpoint: red on a face, black on an edge, yellow otherwise.
        /// </summary>
        public void Draw()
        {
            foreach (IwCurveInterval curveInterval in this)
            {
                switch (curveInterval.MidPointClass.PointClass)
                {
                    case IwPointClassType.Face:
                        Gfx.Red();

                        break;
                    case IwPointClassType.Edge:
                        Gfx.Black();

                        break;
                    default:
                        Gfx.Yellow();

                        break;
                }

                m_pCurve.DrawInterval(curveInterval.Interval);
            }
        }

        public void DrawFaces()
        {
        }

        /// <summary>
        /// Squeezes the shortest interval, the first on ties, at its best end without removing end
        /// intervals. Example with lengths 2, 0.5, 0.5 and 3: index 1 is squeezed.
        /// </summary>
        public static void my_fix_count_by_squeezing(IwCurveClass rCurveClass)
        {
            int shortestIndex;
            shortestIndex = 0;

            for (int index = 1; (index < rCurveClass.Size); index++)
            {
                IwCurveInterval shortest;

                shortest = rCurveClass[shortestIndex];

                if ((rCurveClass[index].Interval.Length < shortest.Interval.Length))
                {
                    shortestIndex = index;
                }
            }

            IwIntervalPosition squeezeEnd;

            squeezeEnd = rCurveClass.FindBestSqueezeEnd(shortestIndex);

            rCurveClass.SqueezeInterval(shortestIndex, squeezeEnd, false);
        }

        /// <summary>
        /// For each interval of rCurveClass, finds where its ends fall in rCurveClassOther. If in
        /// different intervals there, the shorter of those two is squeezed in the other class; if
        /// both land on the same break, the interval has no counterpart, is squeezed out of
        /// rCurveClass with end removal allowed, and the scan restarts.
        /// </summary>
        public void my_fix_problems_by_squeezing(IwCurveClass rCurveClass, IwCurveClass rCurveClassOther)
        {
            for (int index = 0; (index < rCurveClass.Size); index++)
            {
                IwCurveInterval curveInterval;

                curveInterval = rCurveClass[index];
                int startIndex;

                startIndex = 0; int endIndex;

                endIndex = 0;
                
                IwIntervalPosition startPosition, endPosition;
                startPosition = new IwIntervalPosition();
                endPosition = new IwIntervalPosition();
                double startDistance, endDistance;
                startDistance = 0;
                endDistance = 0;

                if (rCurveClassOther.FindInterval(curveInterval.Interval.Min, 1.7976931348623158E+307, Math.Max(curveInterval.StartPointClass.GetTolerance(), rCurveClass.Tolerance), out startIndex, out startDistance, out startPosition))
                {
                    if (rCurveClassOther.FindInterval(curveInterval.Interval.Max, 1.7976931348623158E+307, Math.Max(curveInterval.EndPointClass.GetTolerance(), rCurveClass.Tolerance), out endIndex, out endDistance, out endPosition))
                    {
                        // Break parameters are reported as the End of the earlier interval, so
                        // positions are shifted as in InsertCurveInterval before indices are
                        // compared.
                        if ((((endPosition == IwIntervalPosition.Start) && (endIndex > startIndex))))
                        {
                            endPosition = IwIntervalPosition.End; endIndex--;

                        }
                        if ((((startPosition == IwIntervalPosition.End) && (startIndex < endIndex))))
                        {
                            startPosition = IwIntervalPosition.Start; startIndex++;

                        }
                        if ((startIndex != endIndex))
                        {
                            IwCurveInterval startInterval;

                            startInterval = rCurveClassOther[startIndex];
                            IwCurveInterval endInterval;

                            endInterval = rCurveClassOther[endIndex];

                            if ((startInterval.Interval.Length < endInterval.Interval.Length))
                            {
                                IwIntervalPosition squeezeEnd;

                                squeezeEnd = rCurveClassOther.FindBestSqueezeEnd(startIndex);

                                rCurveClassOther.SqueezeInterval(startIndex, squeezeEnd, false);
                            }
                            else
                            {
                                IwIntervalPosition squeezeEnd;

                                squeezeEnd = rCurveClassOther.FindBestSqueezeEnd(endIndex);

                                rCurveClassOther.SqueezeInterval(endIndex, squeezeEnd, false);
                            }
                        }
                        else
                        {
                            if (((startPosition == endPosition) && (startPosition != IwIntervalPosition.Inside)))
                            {
                                IwIntervalPosition squeezeEnd;

                                squeezeEnd = rCurveClass.FindBestSqueezeEnd(index);

                                rCurveClass.SqueezeInterval(index, squeezeEnd, true);

                                my_fix_problems_by_squeezing(rCurveClass, rCurveClassOther);

                                return;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Turns edge intersection solutions into classifications on pCurveClass: points become
        /// edge breaks carrying the edge parameter, ranges become edge intervals.
        /// </summary>
        public static void my_insert_solutions(IwCurveClass pCurveClass, IwSolutionArray rSolutions, Brep.IwEdge pE)
        {
            IwCurve curve = (pCurveClass.Curve);

            IwVector3d point;

            IwVector3d tangent;

            for (int index = 0; (index < rSolutions.Size); index++)
            {
                IwSolution solution;

                solution = rSolutions[index];
                // A range degenerate in either parameter is treated as a single point.
                if ((((solution.m_eSolutionType == IwSolutionType.SingleValue) || (IwMath.AreSame(solution.m_vStart[0], solution.m_vEnd[0]) || IwMath.AreSame(solution.m_vStart[1], solution.m_vEnd[1])))))
                {
                    IwPointClass pointClass;

                    pointClass = new IwPointClass();
                    pointClass.PointClass = IwPointClassType.Edge;

                    pointClass.ObjectUsed = pE;

                    pointClass.Deviation = solution.m_vStart.m_dSolutionValue;

                    pointClass.CrvParameter = solution.m_vStart[1];

                    bool bInserted;

                    bool bInsert;

                    bInsert = true;

                    // When ignoring tangency, the angle is folded to at most a right angle so
                    // opposite directions count as parallel, and crossings under about 0.087
                    // radians are dropped unless they sit on the ends of the class interval.
                    if ((pCurveClass.GetIgnoreTangency()))
                    {
                        curve.Evaluate1st(solution.m_vStart[0], true, out point, out tangent);

                        IwVector3d curveTangent;

                        curveTangent = tangent;
                        pE.Curve.Evaluate1st(solution.m_vStart[1], true, out point, out tangent);

                        IwVector3d edgeTangent;

                        edgeTangent = tangent;
                        double angle;

                        edgeTangent.AngleBetweenInRadians(curveTangent, out angle);

                        if ((angle > 1.5707963267948966))
                        {
                            angle = (3.141592653589793 - angle);
                        }

                        if ((angle < 0.08726646259971647))
                        {
                            bInsert = false;
                        }

                        IwExtent1d classInterval;

                        classInterval = pCurveClass.Interval;
                        if ((classInterval.IsValueOnBoundary(solution.m_vStart[0])))
                        {
                            bInsert = true;
                        }
                    }

                    if ((bInsert))
                    {
                        pCurveClass.InsertPointClass(pointClass, solution.m_vStart[0], 1.7976931348623158E+307, out bInserted);
                    }
                }
                else
                {
                    if ((solution.m_eSolutionType == IwSolutionType.RangeOfValues))
                    {
                        // Reversed ranges are skipped.
                        if ((solution.m_vStart[0] > solution.m_vEnd[0]))
                        {
                            continue;
                        }

                        IwCurveInterval rangeInterval = new IwCurveInterval(new IwExtent1d(solution.m_vStart[0], solution.m_vEnd[0]));

                        rangeInterval.StartPointClass.PointClass = IwPointClassType.Edge;

                        rangeInterval.StartPointClass.ObjectUsed = pE;


                        rangeInterval.StartPointClass.Deviation = solution.m_vStart.m_dSolutionValue;

                        rangeInterval.StartPointClass.CrvParameter = solution.m_vStart[1];

                        rangeInterval.MidPointClass.PointClass = IwPointClassType.Edge;

                        rangeInterval.MidPointClass.ObjectUsed = pE;

                        rangeInterval.EndPointClass.PointClass = IwPointClassType.Edge;

                        rangeInterval.EndPointClass.ObjectUsed = pE;


                        rangeInterval.EndPointClass.Deviation = solution.m_vEnd.m_dSolutionValue;

                        rangeInterval.EndPointClass.CrvParameter = solution.m_vEnd[1];

                        double rangeLength;

                        rangeLength = rangeInterval.Interval.Length; IwExtent1d classInterval;

                        classInterval = pCurveClass.Interval;

                        double ratio;

                        ratio = (rangeLength / classInterval.Length); bool bWithinTolerance;

                        bWithinTolerance = false;

                        // A range counts as within tolerance when both end deviations are under
                        // one hundredth of the edge tolerance.
                        if (((Math.Max(solution.m_vStart.m_dSolutionValue, solution.m_vEnd.m_dSolutionValue)) < (pE.Tolerance / 100)))
                        {
                            bWithinTolerance = true;
                        }

                        bool bRangeInserted;

                        bool bInsertInterval = true;

                        // Otherwise, when ignoring tangency and the range covers under half the
                        // class range, only its ends lying on the class boundary are inserted as
                        // points. Example: class range [0,10] and range [0,3] give ratio 0.3, so
                        // only the start at 0 is inserted.
                        if ((!bWithinTolerance))
                        {
                            if (((pCurveClass.GetIgnoreTangency()) && (ratio < 0.5)))
                            {
                                bInsertInterval = false;

                                IwExtent1d boundaryInterval;

                                boundaryInterval = pCurveClass.Interval;
                                double boundaryTolerance;

                                boundaryTolerance = (1E-06 * boundaryInterval.Length);
                                if ((boundaryInterval.IsValueOnBoundary(solution.m_vStart[0], boundaryTolerance)))
                                {
                                    pCurveClass.InsertPointClass(rangeInterval.StartPointClass, solution.m_vStart[0], 1.7976931348623158E+307, out bRangeInserted);
                                }

                                if ((boundaryInterval.IsValueOnBoundary(solution.m_vEnd[0], boundaryTolerance)))
                                {
                                    pCurveClass.InsertPointClass(rangeInterval.EndPointClass, solution.m_vEnd[0], 1.7976931348623158E+307, out bRangeInserted);
                                }
                            }
                        }

                        if ((bInsertInterval))
                        {
                            pCurveClass.InsertCurveInterval(rangeInterval);
                        }
                    }
                }
            }
        }
    }
}

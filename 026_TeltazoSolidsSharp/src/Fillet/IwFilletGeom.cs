using System;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Construction;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Brep;

namespace Teltazo.SolidsSharp.Fillet
{
    /// <summary>
    /// Holds one fillet patch owned by an IwFilletSolver; in every two-element array here, index 0
    /// refers to the lower rail and index 1 to the upper rail of the rolling ball.
    /// </summary>
    public class IwFilletGeom : IwAObject
    {
        /// <summary>
        /// Backing field of FilletGeomType; the type selects branches in MakeFaceBrep,
        /// ReCalcFilletGeom, TopologySplit, InsertIntersectionTopology and TrimRailCurves.
        /// </summary>
        public IwFilletGeomType m_filletGeomType;

        /// <summary>
        /// Owning solver; it supplies tolerances, the executive, the pseudo brep and the original
        /// edgeuses, and Copy requires both geoms to share it.
        /// </summary>
        public IwFilletSolver m_pFilletSolver;

        /// <summary>
        /// The two main rails, filled by MakeRailEdge, MakeRailEdgeuse or SetRail; most methods
        /// dereference both entries without a null check, so they must be set first.
        /// </summary>
        public IwFilletEdge[] m_vRails = new IwFilletEdge[2];

        /// <summary>
        /// Further rail segments that continue rail 0, appended in order by DivideAndCopyRail;
        /// loops elsewhere process m_vRails[0] first and then these, in this order.
        /// </summary>
        public IwTArray<IwFilletEdge> m_vOtherRails1 = new IwTArray<IwFilletEdge>();

        /// <summary>
        /// Further rail segments that continue rail 1, filled and walked the same way as
        /// m_vOtherRails1; MakeFaceBrep walks this chain backwards when it forms the second side of
        /// the loop.
        /// </summary>
        public IwTArray<IwFilletEdge> m_vOtherRails2 = new IwTArray<IwFilletEdge>();

        //!<   Contains the edges of the fillet surface.
        public IwTArray<IwFilletEdge> m_vEdges = new IwTArray<IwFilletEdge>();

        /// <summary>
        /// Vertices created for this geom by MakeRailEdge and TopologySplit; GetFilletVerts hands
        /// them out by appending.
        /// </summary>
        public IwTArray<IwFilletVertex> m_vVertices = new IwTArray<IwFilletVertex>();

        /// <summary>
        /// Edgeuses referenced by this geom; TopologySplit moves those lying on the cliff corner to
        /// the new geom and removes them here.
        /// </summary>
        public IwTArray<IwFilletEdgeuse> m_vRefEUs = new IwTArray<IwFilletEdgeuse>();

        /// <summary>
        /// Side edgeuses, mostly from cross-section edges; MakeFaceBrep joins rail ends through
        /// them and InsertIntersectionTopology merges their edges into the original faces.
        /// </summary>
        public IwTArray<IwFilletEdgeuse> m_vSideEUs = new IwTArray<IwFilletEdgeuse>();

        /// <summary>
        /// Center line curve; Dispose releases it and Copy duplicates it, so this object owns
        /// whatever curve is held.
        /// </summary>
        public Curve.IwCurve m_pCenterLineCurve;

        /// <summary>
        /// Surface evaluated for every point of the fillet; rails are built as its V isocurves, and
        /// MakeFaceBrep, CreateEndCurve and the trimming methods assert it is set.
        /// </summary>
        public Surface.IwBSplineSurface m_pFilletSurface;

        /// <summary>
        /// Split flag, read and written only through GetSplitFlag and SetSplitFlag here.
        /// </summary>
        public bool m_bNeedSplit;

        /// <summary>
        /// One deviation value per rail, zeroed by the constructor and carried over by Copy.
        /// </summary>
        public double[] m_dDeviations = new double[2];

        /// <summary>
        /// Set by MakeFaceBrep when an end of the loop had to be closed by capping along the UV
        /// domain; InsertIntersectionTopology skips the faces around that solver vertex when the
        /// matching flag is true.
        /// </summary>
        public bool[] m_bCapped = new bool[2];

        /// <summary>
        /// Processing state; starts as Unprocessed and ReCalcFilletGeom sets it to Processed after
        /// the cross sections are computed.
        /// </summary>
        public IwFilStatus m_eStatus;

        /////////////////////
        /// P  U  B  L  I  C
        /////////////////////


        //!<  Constructor.
        //!
        //!     IN      pFilletSolver:  The fillet solver object owning this data.
        //!     IN      filletGeomType: The type of fillet geometry in this object.
        //!
        public IwFilletGeom(IwFilletSolver pFilletSolver, IwFilletGeomType filletGeomType)
        {
            // The solver is stored first because FilletSolver and every tolerance lookup in later
            // calls read it.
            m_pFilletSolver = pFilletSolver;
            m_pFilletSurface = null;
            // The type is assigned through the property so the getter and field stay the single
            // source.
            FilletGeomType = filletGeomType;
            m_pCenterLineCurve = null;
            m_bNeedSplit = false;
            // A new geom starts Unprocessed until ReCalcFilletGeom completes.
            m_eStatus = IwFilStatus.Unprocessed;

            // Both rails stay null here, so a geom built with this constructor needs MakeRailEdge,
            // MakeRailEdgeuse or SetRail before any method that walks the rails.
            for (int i = 0; i < 2; i++)
            {
                m_vRails[i] = null;
                m_dDeviations[i] = 0.0;
            }
        }


        //!<  Copy constructor.
        //!
        //!     IN      pFilletGeomToCopy: The fillet geom to be copied.
        //!
        public IwFilletGeom(IwFilletGeom pFilletGeomToCopy)
        {
            // Defaults are set before Copy so a source without a surface or center line leaves
            // these null.
            m_pFilletSurface = null;
            m_pCenterLineCurve = null;
            m_bNeedSplit = false;
            m_eStatus = IwFilStatus.Unprocessed;

            // The solver comes from the source geom; Copy later checks that both geoms share it.
            IwFilletSolver pFilletSolver = pFilletGeomToCopy.m_pFilletSolver;
            m_pFilletSolver = pFilletSolver;

            // The new rail edges and vertices are created inside the executive's pseudo brep.
            IwFilletBrep pFilletBrep = pFilletSolver.m_pExecutive.PseudoBrep;

            // Make rails.
            for (int i = 0; i < 2; i++)
            {
                // The out value is not needed because MakeRailEdge stores the new rail through
                // SetRail and records its two vertices in m_vVertices.
                IwFilletEdge pFilletEdge = null;
                // Rails must exist before Copy runs, since Copy writes into GetRail(nRail) for
                // both indices.
                MakeRailEdge(pFilletBrep, i, out pFilletEdge);
            }

            // Copies the surface, center line, deviations, rail types, faces, curves and UV trim
            // curves into the fresh rails.
            Copy(pFilletGeomToCopy);

            // The type is set last because Copy does not touch it.
            FilletGeomType = pFilletGeomToCopy.FilletGeomType;
        }

        //!<  The type of fillet geometry in this object.
        public IwFilletGeomType FilletGeomType
        {
            get { return m_filletGeomType; }
            set { m_filletGeomType = value; }
        }

        //!<  Disposes the center line curve, if any.
        protected override void Dispose(bool disposing)
        {
            // The flag makes a second Dispose call do nothing.
            if (!IsDisposed)
            {
                // Only the managed path releases the center line curve; the surface and rails are
                // not released here.
                if (disposing)
                {
                    if (m_pCenterLineCurve != null)
                        m_pCenterLineCurve.Dispose();
                }

                // Marked disposed on both the managed and the finalizer path.
                IsDisposed = true;
            }
        }


        //!<  Adds a fillet edgeuse to the array of referenced edgeuses.
        //!     
        //!     IN      pRefEdgeuse: The pointer to a fillet edgeuse to be
        //!                          added to the referenced list.
        //!
        public void AddReferencedFilletEdgeuse(IwFilletEdgeuse pRefEdgeuse)
        {
            // Goes through AddUnique; the returned flag is not acted on.
            bool bAdded = m_vRefEUs.AddUnique(pRefEdgeuse);
        }

        //!<  Adds a fillet edgeuse to the array of side edgeuses.
        //!     
        //!     IN      pSideEdgeuse: The pointer to a fillet edgeuse to be
        //!                           added to the side edge array.
        //!
        public void AddSideFilletEdgeuse(IwFilletEdgeuse pSideEdgeuse)
        {
            // Goes through AddUnique; the returned flag is not acted on.
            bool bAdded = m_vSideEUs.AddUnique(pSideEdgeuse);
        }


        //!<  Adjust the boundaries of the fillet surface.
        //!
        public void AdjustCrossSectionalBoundaries(IwBSplineCurve[] pCrossSectionCurves, IwFace[] pSideFaces)
        {
            // Entry 0 of each array is the lower end and entry 1 the upper end; both arrays need
            // at least two elements, and either curve may be null.
            IwBSplineCurve pLowerBDCurve = pCrossSectionCurves[0];
            IwBSplineCurve pUpperBDCurve = pCrossSectionCurves[1];

            // A side face is used for an end only when that end has no boundary curve.
            IwFace pLowerSideFace = pSideFaces[0];
            IwFace pUpperSideFace = pSideFaces[1];

            // The surface must exist, since its control points, knots and isocurves are used
            // throughout.
            IwAssert.NotNull(m_pFilletSurface);

            // The nested tests assert only when both boundary curves and both side faces are null,
            // that is when neither end could get an end curve.
            if (pLowerBDCurve == null || pUpperBDCurve == null)
            {
                if (pLowerSideFace == null && pUpperSideFace == null)
                {
                    if (pLowerBDCurve == null && pUpperBDCurve == null)
                    {
                        IwAssert.Fails();
                    }
                }
            }

            // Knot matching runs only when at least one boundary curve is given.
            if (pLowerBDCurve != null || pUpperBDCurve != null)
            {
                // Do we have to fix the number of control points?
                int nLowerIntPoints = 0;
                if (pLowerBDCurve != null)
                    nLowerIntPoints = pLowerBDCurve.NumberControlPoints;

                int nUpperIntPoints = 0;
                if (pUpperBDCurve != null)
                    nUpperIntPoints = pUpperBDCurve.NumberControlPoints;

                // The count of V control points is compared with the denser boundary curve to
                // decide whether knots must be inserted.
                int nVkntIntPoints = m_pFilletSurface.GetNumberControlPoints(IwSrfParamType.VDirection);

                // The denser boundary curve wins, and a tie keeps the upper one: lower 6 and upper
                // 4 gives 6 from the lower curve, lower 5 and upper 5 gives 5 from the upper
                // curve.
                int nMaxIntPoints = nUpperIntPoints;
                IwBSplineCurve pMaxContCurve = pUpperBDCurve;
                if (nLowerIntPoints > nUpperIntPoints)
                {
                    nMaxIntPoints = nLowerIntPoints;
                    pMaxContCurve = pLowerBDCurve;
                }

                // The surface can only be raised to match the denser boundary curve. The code
                // accepts a gap of exactly two control points, with a two-knot surface V vector
                // and a three-knot boundary vector. The knot chosen by computeKnotInsertionValue is then inserted twice.
                // Any other shape fails.
                if (nVkntIntPoints < nMaxIntPoints)
                {
                    // We need to bump up the surface if too short.
                    int nNumberPointsNeeded = nMaxIntPoints - nVkntIntPoints;

                    // For example a surface with 4 V points against a 6-point boundary needs 2 and
                    // proceeds, while 3 against 6 needs 3 and returns before any boundary, rail or
                    // end curve is changed.
                    if (nNumberPointsNeeded != 2)
                    {
                        IwAssert.Fails();
                        return;
                    }

                    // The boundary curve's knots and the surface's V knots are collected so the
                    // insertion value can be chosen from both vectors.
                    IwTArray<double> contVkntKnots = new IwTArray<double>();
                    IwTArray<double> fsVkntKnots = new IwTArray<double>();
                    pMaxContCurve.GetKnots(contVkntKnots);
                    m_pFilletSurface.GetKnots(IwSrfParamType.VDirection, fsVkntKnots);

                    // Returning here also skips the rail and end-curve rebuild below.
                    if (fsVkntKnots.Size != 2 || contVkntKnots.Size != 3)
                    {
                        IwAssert.Fails();
                        return;
                    }

                    double dKnotInsert;
                    // The value to insert comes back through the out parameter.
                    IwNurbsSurface.computeKnotInsertionValue(contVkntKnots, fsVkntKnots, out dKnotInsert);
                    // The knot is inserted with multiplicity nNumberPointsNeeded, which is 2 at
                    // this point, bringing the V point count up to the boundary curve's count.
                    m_pFilletSurface.InsertOneKnot(dKnotInsert, nNumberPointsNeeded,
                                                   IwSrfParamType.VDirection);
                }
            }

            // A fixed tolerance of 0.1 is passed to both boundary adjustments, independent of the
            // solver's approximation tolerance.
            double dTol = 0.1;

            if (pLowerBDCurve != null)
            {
                // The lower boundary is adjusted with the flag true and the upper with false, both
                // along U; the rails are rebuilt afterwards from the adjusted surface.
                m_pFilletSurface.AdjustBoundaryCurve(pLowerBDCurve,
                                                     IwSrfParamType.UDirection,
                                                     true,
                                                     dTol);
            }

            if (pUpperBDCurve != null)
            {
                // Runs after the lower adjustment, so both ends of the surface are updated before
                // the rails are rebuilt.
                m_pFilletSurface.AdjustBoundaryCurve(pUpperBDCurve,
                                                     IwSrfParamType.UDirection,
                                                     false,
                                                     dTol);
            }

            // Fix-up rails.
            IwExtent2d naturalUVDomain = m_pFilletSurface.NaturalUVDomain;

            // Rail 0 lies on the minimum V of the surface and rail 1 on the maximum V.
            double[] dVs = {naturalUVDomain.Min.y, naturalUVDomain.Max.y};
            // Used below as the tolerance for classifying rail curves on their original faces and
            // for the length test on short border pieces.
            double dApproximationTol = FilletSolver.ApproximationTol;

            // Each rail gets a new 3D curve, interval, UV line and end points that match the
            // adjusted surface.
            for (int nRail = 0; nRail < 2; nRail++)
            {
                IwFilletEdge pFilletEdge = m_vRails[nRail];

                IwCurve pOld3DCurve = pFilletEdge.Curve;

                IwCurve pIsoCurve;
                // The new rail curve is the V isocurve at the rail's boundary, built with
                // tolerance 1e-12.
                m_pFilletSurface.CreateIsoParametricCurve(IwSrfParamType.VDirection, dVs[nRail], 1.0E-12,
                                                          out pIsoCurve);

                // The edge takes the isocurve and the curve is told its owning edge.
                pFilletEdge.Curve = pIsoCurve;
                pIsoCurve.SetOwner(pFilletEdge);

                // The edge interval follows the isocurve's natural interval; the UV line below is
                // reparameterized to the same interval.
                IwExtent1d mycurveProps3DInterval = pIsoCurve.NaturalInterval;
                pFilletEdge.Interval = mycurveProps3DInterval;

                IwFilletEdgeuse pFilletEdgeuse = (IwFilletEdgeuse) pFilletEdge.PrimaryEdgeuse;

                IwCurve pOldUVTrimCurve = pFilletEdgeuse.UVTrimCurvePointer;

                // UV end points run across the whole U range at the rail's V value.
                IwVector2d uvStart = new IwVector2d(naturalUVDomain.Min.x, dVs[nRail]);
                IwVector2d uvEnd = new IwVector2d(naturalUVDomain.Max.x, dVs[nRail]);

                IwCurve pLineCurve = null;
                // A straight UV trim line between the two end points, built from 3D vectors made
                // from the 2D points.
                IwCurve.CreateLineSegment(2, true,
                                          new IwVector3d(uvStart), new IwVector3d(uvEnd),
                                          out pLineCurve);

                IwAssert.NotNull(pLineCurve);
                // Reparameterizing to the 3D interval lets one parameter address matching points
                // on the 3D rail and its UV line, which SetUpRailPoint relies on.
                pLineCurve.EditParameterization(mycurveProps3DInterval);
                // The primary edgeuse carries the rail's UV curve on the fillet surface.
                pFilletEdgeuse.CurveUV = pLineCurve;


                // Start and end vertices.
                IwPointClass freshClass = new IwPointClass();
                // The rail end vertex is set only for an end that has a boundary curve; both calls
                // share the same freshly made point class.
                if (pLowerBDCurve != null)
                {
                    // Places the start vertex at umin on the rail, writing its 3D point, UV point
                    // and type.
                    SetUpRailPoint(nRail, 0, uvStart.x, freshClass);
                }

                if (pUpperBDCurve != null)
                {
                    // Places the end vertex at umax on the rail in the same way.
                    SetUpRailPoint(nRail, 1, uvEnd.x, freshClass);
                }


                // Any existing UV trim curve on the mate edgeuse is cleared, since it was built
                // for the old rail curve.
                IwFilletEdgeuse pFilletMateEdgeuse = (IwFilletEdgeuse) pFilletEdgeuse.Mate;
                if (pFilletMateEdgeuse.UVTrimCurvePointer != null)
                {
                    pFilletMateEdgeuse.CurveUV = null;
                }

                // The curve class is cleared after the curve was replaced, so no classification
                // tied to the old curve remains.
                IwCurveClass pOldCurveClass = pFilletEdge.CurveClass;
                pFilletEdge.SetCurveClass(null);
            }


            // Now fix the sides.
            if (pLowerBDCurve != null)
            {
                // With a boundary curve at the lower end, the end curve is the minimal kind, a
                // straight UV line between the rail vertices.
                CreateEndCurve(0, IwBoundaryTrimmingType.IW_BT_MINIMAL, null);
            }
            else if (pLowerSideFace != null)
            {
                // Without a lower boundary curve, the lower end curve comes from intersecting the
                // fillet surface with the lower side face.
                CreateEndCurve(0, IwBoundaryTrimmingType.IW_BT_INT_SIDEFACE, pLowerSideFace);
            }

            // The upper end is chosen the same way; an end with neither a curve nor a side face
            // gets no end curve.
            if (pUpperBDCurve != null)
            {
                CreateEndCurve(1, IwBoundaryTrimmingType.IW_BT_MINIMAL, null);
            }
            else if (pUpperSideFace != null)
            {
                CreateEndCurve(1, IwBoundaryTrimmingType.IW_BT_INT_SIDEFACE, pUpperSideFace);
            }


            // Second pass: each rail is classified on its original face, pieces lying on other
            // faces are dropped or reassigned, and the rail is divided to match.
            for (int nRail = 0; nRail < 2; nRail++)
            {
                IwFilletEdge refRail = m_vRails[nRail];
                IwCurve pActualCurve = refRail.Curve;
                // The rail's current natural interval is captured before any trimming.
                IwExtent1d mycurveProps3DInterval = pActualCurve.NaturalInterval;

                IwFilletEdgeuse pFilletEdgeHANDEDNESS = (IwFilletEdgeuse) refRail.PrimaryEdgeuse;
                IwFilletEdgeuse pFilletMate = (IwFilletEdgeuse) pFilletEdgeHANDEDNESS.Mate;

                IwCurve pOldHANDUVTrimCurve = pFilletEdgeHANDEDNESS.UVTrimCurvePointer;
                IwCurve pOldMateUVTrimCurve = pFilletMate.UVTrimCurvePointer;

                // The curve class pairs the 3D rail with the mate edgeuse's UV curve, which is the
                // rail's trace on the original face.
                IwCurveClass refRCClass = new IwCurveClass(pActualCurve, mycurveProps3DInterval,
                                                           pOldMateUVTrimCurve, dApproximationTol);

                // The original face must be known, since classification and face reassignment
                // depend on it.
                IwFace pRailOriginalFace = refRail.OriginalFace;
                IwAssert.NotNull(pRailOriginalFace);

                // Classification splits the rail into intervals, each recording the object its
                // midpoint, start and end lie on.
                pRailOriginalFace.CurveOnClassify(true, refRCClass, true, null);

                // Compress out parts of the rail curve that are on other faces.
                int nCurveIntervals = refRCClass.Size;
                // More than three intervals triggers an assertion.
                if (nCurveIntervals > 3)
                {
                    IwAssert.Fails();
                }

                // A single interval needs no filtering or division.
                if (nCurveIntervals > 1)
                {
                    // Walking from the last interval to the first keeps unvisited indices valid
                    // while RemoveAt shrinks the class.
                    for (int nCurveInterval = nCurveIntervals; nCurveInterval > 0; nCurveInterval--)
                    {
                        IwCurveInterval pci = refRCClass[nCurveInterval - 1];
                        // Only intervals whose midpoint is not on the rail's original face are
                        // candidates for removal.
                        if (pci.MidPointClass.ObjectUsed != pRailOriginalFace)
                        {
                            IwEdge pBody3dEdge = null;
                            // The body edge bounding the piece is taken from the interval's start
                            // when that point is on an edge, otherwise from its end.
                            if (pci.StartPointClass.PointClass == IwPointClassType.Edge)
                            {
                                pBody3dEdge = (IwEdge) pci.StartPointClass.ObjectUsed;
                            }
                            else if (pci.EndPointClass.PointClass == IwPointClassType.Edge)
                            {
                                pBody3dEdge = (IwEdge) pci.EndPointClass.ObjectUsed;
                            }

                            IwAssert.NotNull(pBody3dEdge);

                            bool bDoit = false;
                            bool bef;
                            // The piece is removed when the helper reports the edge as not a
                            // manifold tangent edge within 0.0001, or when the edge passes but the
                            // piece is shorter than the approximation tolerance.
                            if (!IwFilletSolver.my_test_manifold_tangent_edge(pBody3dEdge, out bef, 0.0001))
                            {
                                bDoit = true;
                            }
                            else
                            {
                                // Very short border edge.
                                if (pActualCurve.ApproximateLength(pci.Interval, 5) < dApproximationTol)
                                {
                                    // Length is estimated with 5 samples; for example a 0.0004
                                    // long piece against a 0.001 tolerance is removed.
                                    bDoit = true;
                                }
                            }

                            // Pieces that survive stay so the rail can be reassigned to the
                            // neighbouring face below.
                            if (bDoit)
                            {
                                refRCClass.RemoveAt(nCurveInterval - 1);
                            }
                        }
                    }

                    // The count is read again after removals.
                    nCurveIntervals = refRCClass.Size;

                    // With two or more intervals left, the rail is split into that many edges,
                    // adding one fewer new segments to m_vOtherRails1 or m_vOtherRails2.
                    if (nCurveIntervals > 1)
                    {
                        DivideAndCopyRail(nRail, nCurveIntervals);
                    }
                }

                // The list holds the main rail followed by its extra segments, in the same order
                // as the intervals of the curve class.
                IwTArray<IwFilletEdge> pProcRails = new IwTArray<IwFilletEdge>();
                pProcRails.Add(m_vRails[nRail]);
                int nRails = 0;
                // Rail 0 continues with m_vOtherRails1 and rail 1 with m_vOtherRails2.
                if (nRail == 0)
                {
                    nRails = pProcRails.Append(m_vOtherRails1);
                }
                else
                {
                    nRails = pProcRails.Append(m_vOtherRails2);
                }


                // Interval i is paired with rail segment i in the list, so interval order and
                // segment order must match.
                for (int nRailIndex = 0; nRailIndex < refRCClass.Size; nRailIndex++)
                {
                    IwFilletEdge pRefRail = pProcRails[nRailIndex];

                    IwCurve pCurve = pRefRail.Curve;

                    IwFilletEdgeuse pHandedness = (IwFilletEdgeuse) pRefRail.PrimaryEdgeuse;
                    IwFilletEdgeuse pMate = (IwFilletEdgeuse) pHandedness.Mate;
                    IwCurve pFilletTrimCurve = pHandedness.UVTrimCurvePointer;
                    IwCurve pMateFilletTrimCurve = pMate.UVTrimCurvePointer;

                    // An interval on the original face trims the fillet UV curve, the mate UV
                    // curve if present and the 3D curve to that interval, then moves on.
                    IwCurveInterval curveClassIntervalInStepI = refRCClass[nRailIndex];
                    if (curveClassIntervalInStepI.MidPointClass.ObjectUsed == pRailOriginalFace)
                    {
                        // Trim takes the interval by reference and may adjust it.
                        pFilletTrimCurve.Trim(ref curveClassIntervalInStepI.Interval);
                        if (pMateFilletTrimCurve != null)
                            pMateFilletTrimCurve.Trim(ref curveClassIntervalInStepI.Interval);
                        pCurve.Trim(ref curveClassIntervalInStepI.Interval);
                        pRefRail.Interval = mycurveProps3DInterval;
                        continue;
                    }

                    // Find the edge we're on.
                    IwEdge sideEdge = null;
                    // The bounding body edge is again taken from the interval start first, then
                    // from its end.
                    if (curveClassIntervalInStepI.StartPointClass.PointClass == IwPointClassType.Edge)
                    {
                        sideEdge = (IwEdge) curveClassIntervalInStepI.StartPointClass.ObjectUsed;
                    }
                    else if (curveClassIntervalInStepI.EndPointClass.PointClass == IwPointClassType.Edge)
                    {
                        sideEdge = (IwEdge) curveClassIntervalInStepI.EndPointClass.ObjectUsed;
                    }

                    // A piece off the original face must touch a body edge, otherwise the
                    // neighbouring face cannot be found.
                    IwAssert.NotNull(sideEdge);

                    // Get the faces touching there.
                    IwTArray<IwFace> sideEdgeFaces = new IwTArray<IwFace>();
                    // The faces sharing the body edge include the rail's original face and its
                    // neighbour.
                    sideEdge.GetFaces(sideEdgeFaces);

                    // Pick the other one to be the original face.
                    IwFace pSecondFace = null;
                    // If the first face is the original face the second is chosen, otherwise the
                    // first; this assumes the edge has at least two faces.
                    if (sideEdgeFaces[0] == pRailOriginalFace)
                    {
                        pSecondFace = sideEdgeFaces[1];
                    }
                    else
                    {
                        pSecondFace = sideEdgeFaces[0];
                    }

                    // The segment now belongs to the neighbouring face, which later merging and
                    // trimming read through OriginalFace.
                    pRefRail.SetOriginalFace(pSecondFace);

                    // Confine the fillet curve to the portion that splits.
                    pCurve.Trim(ref curveClassIntervalInStepI.Interval);
                    // The edge interval is set to the piece's interval.
                    pRefRail.Interval = curveClassIntervalInStepI.Interval;

                    // The fillet-side UV curve is trimmed along with the 3D curve when it exists.
                    if (pFilletTrimCurve != null)
                        pFilletTrimCurve.Trim(ref curveClassIntervalInStepI.Interval);
                    // The mate UV curve is cleared instead of trimmed, since the segment now lies
                    // on a different original face than the one that curve was built on.
                    if (pMateFilletTrimCurve != null)
                    {
                        pMate.CurveUV = null;
                    }
                }
            }
        }


        //!<  Calculate all the geometry of this fillet that impacts on the
        //!   blending topology.
        public void CalcBlendingGeom()
        {
            // The solver supplies the surface generator and tolerances used below.
            IwFilletSolver solver = FilletSolver;

            IwFilletEdge lowerRail = m_vRails[0];
            IwFilletEdge upperRail = m_vRails[1];

            // Both rails must be rail-rail interpolation edges; each computes its interpolation
            // before its blending data is read.
            for (int nRail = 0; nRail < 2; nRail++)
            {
                IwFilletEdge railEdge = m_vRails[nRail];
                // A rail of any other type triggers an assertion but is still interpolated.
                if (railEdge.FilletEdgeType != IwFilletEdgeType.IW_FE_RAIL_RAIL_INTERPOLATION)
                {
                    IwAssert.Fails();
                }

                // Both rails are interpolated here, before their curves feed the blend sections.
                railEdge.CalcRailRailInterpolation(null);
            }

            // Spine type code passed to the corner blend: 0 circular, 1 approximated arcs, 2
            // linear, and 2 plus the continuity for blend curves.
            int nSpineType = 0;

            // Default Scale factor is irrelevant for non-blend-curve spines.
            double dScaleFactor = 1.0;

            // The generator's type decides the spine type and, for blend curves, the scale factor.
            IwFilletSurfaceGenerator surfGenerator = solver.FilletSurfaceGenerator;

            // Use the surface generator to determine the spine type.
            IwBlendCurveCrossSectionFSG blendingFSG = null;
            // Only the three generator types below are handled.
            IwFilletSurfaceGeneratorType eType = surfGenerator.FilletSurfaceGeneratorType;
            switch (eType)
            {
                case IwFilletSurfaceGeneratorType.Linear:
                    {
                        // Linear sections use spine type 2 with the default scale factor 1.0.
                        nSpineType = 2;
                        break;
                    }

                case IwFilletSurfaceGeneratorType.BlendCurve:
                    {
                        // The generator is cast to the blend-curve form to read its scale and
                        // continuity.
                        blendingFSG = surfGenerator as IwBlendCurveCrossSectionFSG;
                        dScaleFactor = blendingFSG.BlendScale;
                        // For example a continuity of 2 gives spine type 4.
                        nSpineType = 2 + blendingFSG.Continuity;
                        break;
                    }

                case IwFilletSurfaceGeneratorType.Circular:
                    {
                        // The generator is cast to the circular form to ask whether arcs are
                        // approximated.
                        IwCircularCrossSectionFSG circularFSG = surfGenerator as IwCircularCrossSectionFSG;
                        nSpineType = 0; // circular.
                        // Approximated arcs switch the spine type from 0 to 1.
                        if (circularFSG.GetApproximateArcs())
                        {
                            nSpineType = 1;
                        }

                        break;
                    }

                default:
                    {
                        // Any other generator type asserts and leaves spine type 0.
                        IwAssert.Fails();
                        break;
                    }
            }

            // Find the end curves
            IwFilletEdge pLowerEdge = null;
            // The end edges are found from the lower rail's two vertices only.
            IwFilletEdge pUpperEdge = null;

            // Edges around the lower rail's start vertex; the first cross-section edge found there
            // becomes the lower end edge.
            IwTArray<IwEdge> pEdges = new IwTArray<IwEdge>();
            IwVertex lowerRailLowerVertex = lowerRail.Vertex;
            // GetEdges fills pEdges with the edges at the start vertex.
            lowerRailLowerVertex.GetEdges(pEdges);

            // The search stops at the first cross-section edge, so with several such edges only
            // the first is used.
            for (int e = 0; e < pEdges.Size; e++)
            {
                // Every edge at these vertices is treated as a fillet edge.
                IwFilletEdge pFilEdge = pEdges[e] as IwFilletEdge;
                if (pFilEdge.FilletEdgeType == IwFilletEdgeType.IW_FE_CROSS_SECTION)
                {
                    pLowerEdge = pFilEdge;
                    break;
                }
            }

            // Edges around the lower rail's other vertex supply the upper end edge in the same
            // way.
            lowerRail.GetOtherVertex(lowerRailLowerVertex).GetEdges(pEdges);
            for (int e = 0; e < pEdges.Size; e++)
            {
                IwFilletEdge pFilEdge = pEdges[e] as IwFilletEdge;
                if (pFilEdge.FilletEdgeType == IwFilletEdgeType.IW_FE_CROSS_SECTION)
                {
                    pUpperEdge = pFilEdge;
                    break;
                }
            }

            // Both end edges must exist before the four blend sections can be built.
            IwAssert.NotNull(pLowerEdge);
            IwAssert.NotNull(pUpperEdge);


            // Grab the rail and edge curve data.
            IwCurve pRail1Curve = null;
            // Each GetBlendingSectionData call returns two curves and the surface containing the
            // first.
            IwCurve pRail2Curve = null;
            IwSurface pSurfaceContainingRail1Curve = null;
            // The lower rail supplies the first rail section.
            lowerRail.GetBlendingSectionData(out pRail1Curve,
                                             out pRail2Curve,
                                             out pSurfaceContainingRail1Curve);

            // Each section is made from the second curve, the surface, the NURBS form of the first
            // curve, the U direction and G2 cross-boundary continuity.
            IwBlendSection rail1Vector =
                new IwBlendSection(pRail2Curve, pSurfaceContainingRail1Curve,
                                   pRail1Curve.GetNURBS(false), IwSrfParamType.UDirection,
                                   IwCrossBoundaryType.GeometricContinuity2, false);

            // The same variables are reused for the upper rail's data.
            upperRail.GetBlendingSectionData(out pRail1Curve,
                                             out pRail2Curve,
                                             out pSurfaceContainingRail1Curve);

            // Second rail section, built the same way from the upper rail.
            IwBlendSection rail2Vector =
                new IwBlendSection(pRail2Curve, pSurfaceContainingRail1Curve,
                                   pRail1Curve.GetNURBS(false), IwSrfParamType.UDirection,
                                   IwCrossBoundaryType.GeometricContinuity2, false);

            // The cross-section edges supply the two profile sections.
            IwCurve pEdge1Curve = null;
            IwCurve pEdge2Curve = null;
            IwSurface pSurfaceContainingEdge1Curve = null;
            // The lower end edge supplies the bottom profile.
            pLowerEdge.GetBlendingSectionData(out pEdge1Curve,
                                              out pEdge2Curve,
                                              out pSurfaceContainingEdge1Curve);

            // Bottom profile section.
            IwBlendSection sectionVector =
                new IwBlendSection(pEdge2Curve, pSurfaceContainingEdge1Curve,
                                   pEdge1Curve.GetNURBS(false), IwSrfParamType.UDirection,
                                   IwCrossBoundaryType.GeometricContinuity2, false);

            // The upper end edge supplies the top profile.
            pUpperEdge.GetBlendingSectionData(out pEdge1Curve,
                                              out pEdge2Curve,
                                              out pSurfaceContainingEdge1Curve);

            // Top profile section.
            IwBlendSection topSectionVector =
                new IwBlendSection(pEdge2Curve, pSurfaceContainingEdge1Curve,
                                   pEdge1Curve.GetNURBS(false), IwSrfParamType.UDirection,
                                   IwCrossBoundaryType.GeometricContinuity2, false);

            // The approximation tolerance is used both for the blend surface and for deciding
            // below whether rails lie on it.
            double dApproximationTol = solver.ApproximationTol;

            // The solver's tangency tolerance is converted to degrees for the blend surface.
            double dTangencyTol = IwMath.RadiansToDegrees(solver.TangencyTolerance);

            // The blend surface is defined by the two rail sections and the two profile sections.
            IwBlendSurface pBlendSurface =
                new IwBlendSurface(rail1Vector, rail2Vector,
                                   sectionVector, topSectionVector,
                                   dApproximationTol, dTangencyTol);

            // Fixed settings: rail usage 1, 12 rail steps and 3 profile steps.
            pBlendSurface.SetRailUsage(1);
            // Twelve steps along the rails.
            pBlendSurface.SetNumberRailSteps(12);
            // Three steps across the profile.
            pBlendSurface.SetNumberProfileSteps(3);

            IwBSplineSurface pNewSurface = null;

            // This flag is passed as false.
            bool accountForLABIUndefinedWhenIGCIsSmall = false;

            // Builds the corner blend with the chosen spine type and scale factor into
            // pNewSurface.
            pBlendSurface.CreateRailSweepCornerBlend(
                accountForLABIUndefinedWhenIGCIsSmall,
                nSpineType,
                dScaleFactor,
                out pNewSurface);

            // The new surface replaces the stored reference; the previous surface is not released
            // here.
            m_pFilletSurface = pNewSurface;

            // Rail assignment according to model curves at the vertices.
            bool bContAtLowerVertex = true;

            // Rails are compared against the minimum and maximum V boundaries of the new surface.
            IwExtent2d extentUV = m_pFilletSurface.NaturalUVDomain;
            // Each rail keeps its B-spline curve when that curve lies on a V boundary within
            // tolerance; otherwise it is replaced by a V isocurve and reprojected onto its
            // original face.
            for (int nRail = 0; nRail < 2; nRail++)
            {
                IwFilletEdge pFilletRail = m_vRails[nRail];
                // A rail curve that is not a B-spline, or is null, leaves railCurve null so the
                // rail is rebuilt.
                IwBSplineCurve railCurve = pFilletRail.Curve as IwBSplineCurve;

                // Rebuild is the default and is cleared only for a B-spline rail curve.
                bool doSrfCurve = true;

                // A B-spline rail is tested against the surface at one interior parameter.
                if (railCurve != null)
                {
                    doSrfCurve = false;

                    // The rail's natural interval provides the sample parameter.
                    IwExtent1d dCurveUV = railCurve.NaturalInterval;

                    // The fraction 0.34567 of the interval gives one interior test point.
                    double u = 0.34567; // Take an arbitrary internal point on the surface.
                    // The same parameter value is used as U on the surface, assuming rail and
                    // surface share the U parameterization.
                    double dparam = dCurveUV.Evaluate(u);
                    // The two candidates are the surface points at that U on the minimum and
                    // maximum V boundaries.
                    IwVector2d param = new IwVector2d(dparam, extentUV.Min.y);
                    IwVector2d param2 = new IwVector2d(dparam, extentUV.Max.y);

                    // If that U falls outside the surface domain, the surface is sampled at the
                    // same fraction of its own domain instead and the rail is rebuilt regardless.
                    if (!extentUV.ContainsPoint2d(param) ||
                        !extentUV.ContainsPoint2d(param2))
                    {
                        // Fractions 0 and 1 in V pick the lower and upper boundaries.
                        param = extentUV.Evaluate(u, 0.0);
                        param2 = extentUV.Evaluate(u, 1.0);
                        doSrfCurve = true;
                    }


                    // Surface points on both V boundaries at the sample.
                    IwVector3d surfPnt = new IwVector3d();
                    m_pFilletSurface.EvaluatePoint(param, out surfPnt);
                    IwVector3d surfPnt2 = new IwVector3d();
                    m_pFilletSurface.EvaluatePoint(param2, out surfPnt2);

                    IwVector3d crvPnt = new IwVector3d();
                    railCurve.EvaluatePoint(dparam, out crvPnt);

                    // The rail point is compared with both boundary points, and the nearer
                    // boundary is the one the rail follows.
                    double d1 = crvPnt.DistanceBetween(surfPnt);
                    double d2 = crvPnt.DistanceBetween(surfPnt2);
                    // For example d1 of 0.3 and d2 of 0.01 selects the maximum V boundary, and d1
                    // becomes 0.01.
                    if (d1 > d2)
                    {
                        // When rail 0 lies nearer the maximum V boundary, the flag records that
                        // the surface runs the other way, and rail 1 is placed to match.
                        if (nRail == 0)
                            bContAtLowerVertex = false;
                        d1 = d2;
                    }

                    // A rail farther than tolerance from both boundaries is rebuilt.
                    if (d1 > dApproximationTol)
                    {
                        doSrfCurve = true;
                    }
                }

                // Rebuild: the old curve is released and replaced by the V isocurve on the chosen
                // boundary.
                if (doSrfCurve)
                {
                    if (railCurve != null)
                    {
                        // The old B-spline rail curve is released before the edge takes the
                        // isocurve.
                        railCurve.Dispose();
                    }

                    // Defaults to the minimum V boundary.
                    IwVector2d pStart = extentUV.Min;
                    double dV = pStart.y;

                    // Rail 0 uses maximum V only when it was found closer to it, and rail 1 then
                    // uses minimum V; otherwise rail 1 uses maximum V, so the two rails land on
                    // opposite boundaries.
                    if (nRail == 0 && !bContAtLowerVertex || nRail == 1 && bContAtLowerVertex)
                    {
                        IwVector2d pMax = extentUV.Max;
                        dV = pMax.y;
                    }

                    IwCurve pIsoCurve;
                    // New rail curve along U at the chosen V, built with tolerance 1e-12.
                    m_pFilletSurface.CreateIsoParametricCurve(IwSrfParamType.VDirection, dV, 1.0E-12, out pIsoCurve);

                    // The edge takes the isocurve and the curve is told its owning edge.
                    pFilletRail.Curve = pIsoCurve;
                    pIsoCurve.SetOwner(pFilletRail);

                    IwExtent1d mycurveProps3DInterval = pIsoCurve.NaturalInterval;
                    // The edge interval follows the isocurve's natural interval.
                    pFilletRail.Interval = mycurveProps3DInterval;

                    // The rebuilt rail is projected onto its original face to get its UV trace
                    // there.
                    IwFace pOrigFace = pFilletRail.OriginalFace;
                    IwAssert.NotNull(pOrigFace);
                    IwSurface pOrigSurface = pOrigFace.Surface;

                    IwTArray<IwCurve> pUVCurves = new IwTArray<IwCurve>();
                    double pDist;
                    double pFirstCurveParam;
                    // DropCurve projects the isocurve into the original surface's UV domain and
                    // fills pUVCurves.
                    int dropStatus = pOrigSurface.DropCurve(pOrigSurface.NaturalUVDomain,
                                                            pIsoCurve,
                                                            mycurveProps3DInterval,
                                                            dApproximationTol,
                                                            out pDist,
                                                            out pFirstCurveParam,
                                                            pUVCurves);

                    // An empty result triggers an assertion.
                    if (pUVCurves.Size == 0)
                    {
                        IwAssert.Fails();
                    }

                    // The first projected curve is taken and removed from the list.
                    IwCurve pTrimUVCurve = pUVCurves[0];
                    pUVCurves.RemoveAt(0, 1);

                    // The mate edgeuse carries the rail's UV curve on the original face, so its
                    // old trim curve is released and replaced.
                    IwFilletEdgeuse pFilletEdgeuse = (IwFilletEdgeuse) pFilletRail.PrimaryEdgeuse;
                    IwFilletEdgeuse pFilletMateEdgeuse = (IwFilletEdgeuse) pFilletEdgeuse.Mate;
                    IwCurve pFilletMateUVTrimCurve = pFilletMateEdgeuse.UVTrimCurvePointer;
                    if (pFilletMateUVTrimCurve != null)
                        pFilletMateUVTrimCurve.Dispose();
                    // The projection becomes the mate's UV trim curve.
                    pFilletMateEdgeuse.CurveUV = pTrimUVCurve;
                }
            }
        }


        //!<  Copies another fillet geom into this one.
        //!
        //!     IN      pFilletGeomToCopy: the fillet geom to be copied.
        //!
        public void Copy(IwFilletGeom pFilletGeomToCopy)
        {
            // The source geom is required.
            IwAssert.NotNull(pFilletGeomToCopy);
            // Both geoms must share a solver, since rails and faces are copied by reference from
            // the source.
            if (m_pFilletSolver != pFilletGeomToCopy.m_pFilletSolver)
            {
                IwAssert.Fails();
            }

            // A source surface is duplicated through the B-spline copy constructor; without one
            // this geom's surface is left as is.
            if (pFilletGeomToCopy.m_pFilletSurface != null)
            {
                // Any surface already held here is replaced without being released.
                m_pFilletSurface = new IwBSplineSurface(pFilletGeomToCopy.m_pFilletSurface);
            }

            // The center line is duplicated only when the source has one.
            if (pFilletGeomToCopy.m_pCenterLineCurve != null)
            {
                // The copy goes straight into this geom's field through the out parameter.
                pFilletGeomToCopy.m_pCenterLineCurve.Copy(out m_pCenterLineCurve);
            }

            // Both rails take the source rail's data; the target rails must already exist.
            for (int nRail = 0; nRail < 2; nRail++)
            {
                // Deviations are copied per rail.
                m_dDeviations[nRail] = pFilletGeomToCopy.m_dDeviations[nRail];
                // Source and target rails are fetched by the same index.
                IwFilletEdge pFilEdgeToCopy = pFilletGeomToCopy.GetRail(nRail);
                IwFilletEdge pFilEdge = GetRail(nRail);
                // Edge type, original face and original edge are copied by reference.
                pFilEdge.SetFilletEdgeType(pFilEdgeToCopy.FilletEdgeType);
                pFilEdge.SetOriginalFace(pFilEdgeToCopy.OriginalFace);
                pFilEdge.SetOriginalEdge(pFilEdgeToCopy.GetOriginalEdge());

                // The source rail curve is treated as a B-spline, and a null curve skips the 3D
                // copy.
                IwBSplineCurve pCtRail = (IwBSplineCurve) pFilEdgeToCopy.Curve;
                if (pCtRail != null)
                {
                    // The 3D rail curve is duplicated and owned by the target rail.
                    IwBSplineCurve pRail = new IwBSplineCurve(pCtRail);
                    pFilEdge.Curve = pRail;
                    pRail.SetOwner(pFilEdge);

                    // The target interval is the natural interval of the copied curve, not the
                    // source edge's interval.
                    IwExtent1d mycurveProps3DInterval = pRail.NaturalInterval;
                    pFilEdge.Interval = mycurveProps3DInterval;
                }

                // The source rail's primary edgeuse supplies the fillet-side UV curve.
                IwFilletEdgeuse pFuse = (IwFilletEdgeuse) pFilEdgeToCopy.PrimaryEdgeuse;
                IwCurve pUVTrimCurve = pFuse.UVTrimCurve;
                if (pUVTrimCurve != null)
                {
                    IwCurve pCopyUVTrimCurve;
                    pUVTrimCurve.Copy(out pCopyUVTrimCurve);
                    // The copy is set only when the target rail has a primary edgeuse.
                    IwFilletEdgeuse pNewFuse = (IwFilletEdgeuse) pFilEdge.PrimaryEdgeuse;
                    if (pNewFuse != null)
                    {
                        pNewFuse.CurveUV = pCopyUVTrimCurve;
                    }
                }

                // The mate UV curve is copied onto the target's mate edgeuse in the same way.
                pUVTrimCurve = pFuse.Mate.UVTrimCurve;
                if (pUVTrimCurve != null)
                {
                    IwCurve pCopyUVTrimCurve;
                    pUVTrimCurve.Copy(out pCopyUVTrimCurve);
                    // The target mate is reached through the target rail's primary edgeuse.
                    IwFilletEdgeuse pNewFuse = (IwFilletEdgeuse) pFilEdge.PrimaryEdgeuse.Mate;
                    if (pNewFuse != null)
                    {
                        pNewFuse.CurveUV = pCopyUVTrimCurve;
                    }
                }
            }
        }


        //!<  Create's a fillet surface's end curve to match the physical model.
        //!
        //!     IN      lEndIndex: A value of 0 uses the rail's vertex.  A value
        //!                        of 1 uses the rail's mate's vertex.
        //!     IN      eTrimType: Type of trimming required.
        //!     IN      pSideFace: Side face with which to make the end curve
        //!                        intersection, if required.
        //!
        public void CreateEndCurve(int lEndIndex, IwBoundaryTrimmingType eTrimType, IwFace pSideFace)
        {
            // The pseudo brep receives a new cross-section edge if one is needed.
            IwFilletBrep pPseudoBrep = m_pFilletSolver.m_pExecutive.m_pPseudoBrep;

            // End 0 is reached through rail 0's primary edgeuse and end 1 through its mate; the
            // edgeuse's vertexuse gives the vertex at that end.
            IwEdgeuse pRailEU = m_vRails[0].PrimaryEdgeuse;
            if (lEndIndex != 0) pRailEU = pRailEU.Mate;
            IwFilletVertexuse pLowerFilVU = (IwFilletVertexuse) pRailEU.Vertexuse;
            IwFilletVertex pLowerFilV = (IwFilletVertex) pLowerFilVU.Vertex;

            // The upper rail's vertex at the same end is found the same way.
            IwEdgeuse upperRailEU = m_vRails[1].PrimaryEdgeuse;
            if (lEndIndex != 0) upperRailEU = upperRailEU.Mate;
            IwFilletVertexuse pUpperFilVU = (IwFilletVertexuse) upperRailEU.Vertexuse;
            IwFilletVertex pUpperFilV = (IwFilletVertex) pUpperFilVU.Vertex;

            // The UV positions stored on the vertexuses are the end points of any UV end curve.
            IwVector2d pLowerStartingPoint = pLowerFilVU.PointInUV;
            IwVector2d pUpperStartingPoint = pUpperFilVU.PointInUV;

            // The end curve is built on the fillet surface, which must exist.
            IwSurface pFilletSurface = FilletSurface;
            IwAssert.NotNull(pFilletSurface);

            // Tolerance for the degenerate-end test and for the side-face intersection.
            double dApproximationTol = m_pFilletSolver.ApproximationTol;

            IwVector3d pLowerRailPoint = pLowerFilV.Point;
            IwVector3d pUpperRailPoint = pUpperFilV.Point;
            // When the two rail points are within tolerance, no end curve is made: for example
            // points 0.004 apart with tolerance 0.01 leave the edges unchanged.
            if (pLowerRailPoint.DistanceBetween(pUpperRailPoint) < dApproximationTol)
            {
                return;
            }

            // Up to three outputs: the 3D end curve, its UV curve on the fillet surface, and its
            // UV curve on the side face.
            IwCurve pClipBody3DCurve = null;
            IwCurve pClipUVCurve = null;
            IwCurve pOtherEndCurve = null;


            // Blend trimming builds a Hermite curve in UV between the two vertices, using body
            // edge tangents where found.
            if (eTrimType == IwBoundaryTrimmingType.IW_BT_BLEND)
            {
                bool bFound1 = false;
                IwVector3d tangentVector1 = new IwVector3d();
                // Tangent of the body edge at the lower rail's end, if that vertex lies on an
                // edge.
                FindEdgeTangentAtPoint(0,
                                       lEndIndex,
                                       out bFound1,
                                       ref tangentVector1);

                bool bFound2 = false;
                IwVector3d tangentVector2 = new IwVector3d();
                // Tangent at the upper rail's end.
                FindEdgeTangentAtPoint(1,
                                       lEndIndex,
                                       out bFound2,
                                       ref tangentVector2);

                // Default UV tangent (0, 1), pointing along V.
                IwVector2d uvTangent = new IwVector2d(0.0, 1.0);
                // The 3D tangents are scaled to the distance between the rail points before they
                // are dropped into UV.
                double bailOutDist = pLowerRailPoint.DistanceBetween(pUpperRailPoint);

                // Only a found tangent replaces the default.
                if (bFound1)
                {
                    tangentVector1.Unitize();
                    tangentVector1 *= bailOutDist;
                    // DropVector maps the 3D tangent at the lower UV point into a UV direction.
                    IwStatus status1 = pFilletSurface.DropVector(pLowerStartingPoint,
                                                                 true, true,
                                                                 tangentVector1,
                                                                 out uvTangent);

                    // The UV tangent is flipped to point toward increasing V.
                    if (uvTangent.y < 0.0)
                    {
                        uvTangent = -uvTangent;
                    }

                    // A tangent whose V part is below 0.1 is replaced by pure V: for example (0.9,
                    // 0.05) becomes (0, 1).
                    if (uvTangent.y < 0.1)
                    {
                        uvTangent.y = 1.0;
                        uvTangent.x = 0.0;
                    }
                }

                // The upper tangent follows the same rules from the upper UV point.
                IwVector2d mateTan = new IwVector2d(0.0, 1.0);
                if (bFound2)
                {
                    tangentVector2.Unitize();
                    tangentVector2 *= bailOutDist;
                    IwStatus status2 = pFilletSurface.DropVector(pUpperStartingPoint,
                                                                 true, true,
                                                                 tangentVector2,
                                                                 out mateTan);

                    if (mateTan.y < 0.0)
                    {
                        mateTan = -mateTan;
                    }

                    if (mateTan.y < 0.1)
                    {
                        mateTan.y = 1.0;
                        mateTan.x = 0.0;
                    }
                }

                // With no tangent at either end, a straight UV line is used.
                if (!bFound1 && !bFound2)
                {
                    // Straight UV line between the two vertex UV points.
                    IwCurve.CreateLineSegment(2, true,
                                              new IwVector3d(pLowerStartingPoint),
                                              new IwVector3d(pUpperStartingPoint), out pClipUVCurve);

                    IwAssert.NotNull(pClipUVCurve);
                }
                else
                {
                    // Both tangents are scaled by the solver's blend factor times 1.5; for example
                    // a factor of 0.5 scales them by 0.75.
                    uvTangent = m_pFilletSolver.m_dEdgeBlendFactor * uvTangent * 1.5;
                    mateTan = m_pFilletSolver.m_dEdgeBlendFactor * mateTan * 1.5;

                    // Hermite curve from the lower UV point to the upper one with the scaled
                    // tangents.
                    IwHermiteCurve hc = new IwHermiteCurve(pLowerStartingPoint, uvTangent,
                                                           pUpperStartingPoint, mateTan, 2);

                    // Parameters 0 and 1 are the required approximation points.
                    IwTArray<double> pOptParamValues = new IwTArray<double>();
                    pOptParamValues.Add(0.0);
                    pOptParamValues.Add(1.0);

                    double pActualApproxTol;
                    IwBSplineCurve hermAppoxCurve = null;
                    // The Hermite curve is approximated with a tenth of the approximation
                    // tolerance, and the B-spline result becomes the UV end curve.
                    hc.ApproximateCurve(IwApproxAlgorithmType.Hermite,
                                        pOptParamValues,
                                        m_pFilletSolver.ApproximationTol / 10.0,
                                        out pActualApproxTol,
                                        out hermAppoxCurve,
                                        false);
                    // The approximating B-spline is used as the UV clip curve.
                    pClipUVCurve = hermAppoxCurve;
                }
            }

            else if (eTrimType == IwBoundaryTrimmingType.IW_BT_INT_SIDEFACE)
            {
                // Side-face trimming needs a side face.
                IwAssert.NotNull(pSideFace);

                IwSurface pSideSurface = pSideFace.Surface;

                // Angle tolerance for the surface-surface intersection.
                double dAngleTolerance = m_pFilletSolver.AngleTolerance;

                // The seed direction runs from the lower rail point to the upper one.
                IwVector3d seedVector = pUpperRailPoint - pLowerRailPoint;

                try
                {
                    // Intersects the fillet surface with the side surface between the two
                    // vertices, returning the 3D curve, the fillet UV curve and the side-face UV
                    // curve.
                    IwFilletEdge.my_srf_srf_intersection(pLowerFilV, pUpperFilV,
                                                         seedVector,
                                                         pFilletSurface, pSideSurface,
                                                         dApproximationTol, dAngleTolerance,
                                                         out pClipBody3DCurve, out pClipUVCurve, out pOtherEndCurve,
                                                         false);

                    // A missing 3D curve asserts.
                    if (pClipBody3DCurve == null)
                    {
                        IwAssert.Fails();
                    }
                }
                catch
                {
                    // An exception from the intersection asserts instead of propagating.
                    IwAssert.Fails();
                }
            }
            else
            {
                // Any other trimming type uses a straight UV line between the vertex UV points.
                IwCurve.CreateLineSegment(2, true,
                                          new IwVector3d(pLowerStartingPoint),
                                          new IwVector3d(pUpperStartingPoint), out pClipUVCurve);

                IwAssert.NotNull(pClipUVCurve);
            }

            // When no 3D curve came from an intersection, the UV end curve is lifted onto the
            // fillet surface with a quarter of the approximation tolerance.
            if (pClipBody3DCurve == null)
            {
                double pApproxError;

                double lpdOutTol = m_pFilletSolver.ApproximationTol;

                IwExtent2d extentUV = pFilletSurface.NaturalUVDomain;
                // LiftCurve evaluates the UV curve on the surface over its natural interval to
                // build the 3D curve.
                pFilletSurface.LiftCurve(extentUV,
                                         pClipUVCurve,
                                         pClipUVCurve.NaturalInterval,
                                         lpdOutTol / 4.0,
                                         out pApproxError,
                                         out pClipBody3DCurve, false);
                // The lift must produce a 3D curve.
                IwAssert.NotNull(pClipBody3DCurve);
            }

            // The end curve goes on an existing edge between the two vertices or on a new one.
            IwFilletEdge pFilEdge = null;
            IwFilletEdgeuse pClipEU = null;
            IwTArray<IwEdge> edges = new IwTArray<IwEdge>();
            // Collects the edges shared by the two end vertices.
            pLowerFilV.GetCommonEdges(pUpperFilV, edges);
            // Exactly one shared edge is reused; zero or several shared edges lead to a new
            // cross-section edge.
            if (edges.Size == 1)
            {
                pFilEdge = (IwFilletEdge) edges[0];
                pFilEdge.Replace3DCurve(pClipBody3DCurve);

                pClipEU = (IwFilletEdgeuse) pFilEdge.PrimaryEdgeuse;
                IwCurve pCurv = pClipEU.UVTrimCurvePointer;
                // The reused edge's previous UV trim curve is released before the new one is set.
                if (pCurv != null)
                {
                    pClipEU.UVTrimCurvePointer.Dispose();
                }

                // The reused edge's primary edgeuse takes the new UV end curve.
                pClipEU.CurveUV = pClipUVCurve;
            }
            else
            {
                // A new edge joins the two vertices in the pseudo brep and is typed as a cross
                // section.
                IwFilletEdge.MakeFilletEdge(pPseudoBrep, pLowerFilV, pUpperFilV, out pFilEdge, null);
                pFilEdge.SetFilletEdgeType(IwFilletEdgeType.IW_FE_CROSS_SECTION);
                pClipEU = (IwFilletEdgeuse) pFilEdge.PrimaryEdgeuse;
                // The new primary edgeuse is recorded as a side edgeuse, so MakeFaceBrep can join
                // rail ends through it.
                m_vSideEUs.Add(pClipEU);
                m_vEdges.Add(pFilEdge);

                // The new edge takes the 3D end curve as its own.
                pFilEdge.Curve = pClipBody3DCurve;
                pClipBody3DCurve.SetOwner(pFilEdge);

                IwExtent1d clipCurveProps3DInterval = pClipBody3DCurve.NaturalInterval;
                pFilEdge.Interval = clipCurveProps3DInterval;
                pClipEU.CurveUV = pClipUVCurve;
            }

            // A side-face end curve retypes the edge as crossing the side face, ties it to that
            // face, and gives the mate the side-face UV curve.
            if (eTrimType == IwBoundaryTrimmingType.IW_BT_INT_SIDEFACE)
            {
                // Retyping lets InsertIntersectionTopology merge this edge with
                // MergeFilletEdgeOnSurfaces.
                pFilEdge.SetFilletEdgeType(IwFilletEdgeType.IW_FE_FILLET_X_SIDE_FACE);
                pFilEdge.SetOriginalFace(pSideFace);
                IwFilletEdgeuse pOriginalCEU = (IwFilletEdgeuse) pClipEU.Mate;
                // The mate edgeuse carries the end curve's UV trace on the side face.
                pOriginalCEU.CurveUV = pOtherEndCurve;
            }
        }


        //! <  Finds edge tangent at a point on the specified fillet rail.
        //!
        //!     IN      lRailIndex:   Index in m_vRails[] of the rail to use.
        //!     IN      lEndIndex:    Which vertex of the rail (0 or 1) to use.
        //!     OUT     rbFoundTangent True if we found a tangent.
        //!     OUT     rTangent:     Computed tangent returned in this variable.
        //!
        public void FindEdgeTangentAtPoint(int lRailIndex, int lEndIndex,
                                           out bool rbFoundTangent,
                                           ref IwVector3d rTangent)
        {
            // Cleared first so every early exit reports no tangent.
            rbFoundTangent = false;

            IwFilletEdge rail = m_vRails[lRailIndex];

            // End 0 is the rail's own vertex and end 1 the other vertex.
            IwFilletVertex railVertex = (IwFilletVertex) rail.Vertex;
            if (lEndIndex != 0)
            {
                railVertex = (IwFilletVertex) rail.GetOtherVertex(railVertex);
            }

            // Only a vertex classified on a body edge yields a tangent; other classes leave the
            // output unchanged.
            if (railVertex.PointClassType == IwPointClassType.Edge)
            {
                // The vertex's parameter on the original body edge curve.
                double dEdgeParam = railVertex.OriginalCurveParameter;

                // Receives the point and its first derivative.
                IwVector3d[] pOutPoints = new IwVector3d[2];
                IwEdge pClassObject = (IwEdge) railVertex.PointClassObject;
                IwAssert.NotNull(pClassObject);
                IwCurve pBodyEdgeCurve = pClassObject.Curve;
                IwAssert.NotNull(pBodyEdgeCurve);
                // Evaluates with one derivative, so entry 1 is the edge tangent at the vertex.
                pBodyEdgeCurve.Evaluate(dEdgeParam, 1, true, pOutPoints);
                // A squared length at or below 1e-24, a length of 1e-12, counts as no tangent.
                if (pOutPoints[1].LengthSquared() > 1.0E-24)
                {
                    pOutPoints[1].Unitize();
                    rTangent = pOutPoints[1];
                    rbFoundTangent = true;
                }
            }
            else
            {
                IwPointClassType classType = railVertex.PointClassType;
            }
        }


        //!<  Returns the center line curve, if present
        //!
        public IwCurve CenterLineCurve
        {
            // Returns the stored reference, which may be null.
            get { return m_pCenterLineCurve; }
        }


        //!<  Get the fillet edges array.
        //!
        //!     OUT     rEdges: The array of fillet edges referenced by
        //!                     this fillet geom.
        //!
        public void GetFilletEdges(IwTArray<IwFilletEdge> rEdges)
        {
            // Appends to the caller's array rather than replacing its contents.
            int nAppended = rEdges.Append(m_vEdges);
        }

        //!<  The fillet solver object owning this data.
        public IwFilletSolver FilletSolver
        {
            // The solver passed to the constructor.
            get { return m_pFilletSolver; }
        }

        //!<  Evaluation surface for all points over the fillet area.
        public IwBSplineSurface FilletSurface
        {
            // Returns the stored reference, which may be null until a surface is set.
            get { return m_pFilletSurface; }
        }

        //!<  Get the fillet vertices array.
        //!     
        //!     OUT     rVerts: The array of fillet vertices referenced by
        //!                     this fillet geom.
        //!
        public void GetFilletVerts(IwTArray<IwFilletVertex> rVerts)
        {
            // Appends to the caller's array rather than replacing its contents.
            int nAppended = rVerts.Append(m_vVertices);
        }


        //!<  Get the pointer to a rail.
        //!     
        //!     IN      lIndex: A value of 0 indicates lower rail.  Value of 1
        //!                     indicates the upper rail of the rolling ball.
        //!
        public IwFilletEdge GetRail(int lIndex)
        {
            // No range check; the index must be 0 or 1.
            return m_vRails[lIndex];
        }


        //!<  Get the referenced rail vertexuse.
        //!
        //!     IN      lRailIndex: A value of 0 indicates lower rail.  Value of 1
        //!                         indicates the upper rail of the rolling ball.
        //!     IN      lEndIndex:  A value of 0 indicates the vertexuse at the
        //!                         rail's start.  Value of 1 indicates the vertexuse
        //!                         at the rail's end.  This is based on the rail's
        //!                         primary edgeuse, so that it returns a consistent
        //!                         value.
        //!
        public IwFilletVertexuse GetRailVertexuse(int lRailIndex, int lEndIndex)
        {
            // Both indices must be below 2.
            IwAssert.IsTrue(lRailIndex < 2);
            IwAssert.IsTrue(lEndIndex < 2);

            // The rail must exist.
            IwFilletEdge pFilEdge = m_vRails[lRailIndex];
            IwAssert.IsTrue(pFilEdge != null);

            IwFilletEdgeuse pPrimFuse = (IwFilletEdgeuse) pFilEdge.PrimaryEdgeuse;
            IwAssert.IsTrue(pPrimFuse != null);

            // The walk starts from the same-oriented edgeuse, so end 0 is the rail's start in its
            // own direction whichever edgeuse is primary.
            if (pPrimFuse.Orientation == IwOrientationType.OppositeOrientation)
            {
                pPrimFuse = (IwFilletEdgeuse) pPrimFuse.Mate;
            }

            // End 1 is reached through the mate, whose vertexuse sits at the other end.
            if (lEndIndex != 0)
            {
                pPrimFuse = (IwFilletEdgeuse) pPrimFuse.Mate;
            }

            // For example a primary edgeuse with opposite orientation and lEndIndex 0 returns the
            // mate's vertexuse.
            return (IwFilletVertexuse) pPrimFuse.Vertexuse;
        }

        //!<  Get the referenced rail vertex.
        //!     
        //!     IN      lRailIndex: A value of 0 indicates lower rail.  Value of 1
        //!                         indicates the upper rail of the rolling ball.
        //!     IN      lEndIndex:  A value of 0 indicates the vertexuse at the
        //!                         rail's start.  Value of 1 indicates the vertexuse
        //!                         at the rail's end.  This is based on the rail's
        //!                         primary edgeuse, so that it returns a consistent
        //!                         value.
        //!
        public IwFilletVertex GetRailVertex(int lRailIndex, int lEndIndex)
        {
            // Same end selection as GetRailVertexuse.
            return (IwFilletVertex) GetRailVertexuse(lRailIndex, lEndIndex).Vertex;
        }

        //!<  Get split flag for this fillet geom.
        //!
        public bool GetSplitFlag()
        {
            // Read-only access to m_bNeedSplit.
            return m_bNeedSplit;
        }

        //!<  Get status of this fillet geom.
        //!
        public IwFilStatus GetStatus()
        {
            // Read-only access to m_eStatus.
            return m_eStatus;
        }

        //!<  Insert topological entities of the trimmed fillet into the original model.
        //!     
        //!     IN      pFilletBrep: optional, brep to receive new edge and face entries
        //!                          generated during the process of intersecting the 
        //!                          faces of the original model with the portion of the
        //!                          fillet being trimmed to the original model here.
        //!
        public void InsertIntersectionTopology(IwBrep pFilletBrep)
        {
            // The executive's topology intersector receives every merge and surface-surface
            // registration below.
            IwFilletSolver pSolver = m_pFilletSolver;
            IwFilletExecutive pFilletExec = pSolver.FilletExecutive;
            // This intersector is shared by rails and side edges, so its tangency flag is saved
            // and restored around each rail merge.
            IwTopologyIntersector pInt = pFilletExec.TopologyIntersector;

            IwSurface pFilletSurface = FilletSurface;

            // These arrays are passed to every RegisterExistingSSI call and are not filled here.
            IwTArray<IwCurve> pIgnoreCurves1 = new IwTArray<IwCurve>();
            IwTArray<IwCurve> pIgnoreCurves2 = new IwTArray<IwCurve>();
            IwTArray<IwCurve> pIgnoreCurves3 = new IwTArray<IwCurve>();
            IwTArray<IwTsectCurveType> pIgnoreCurveTypes = new IwTArray<IwTsectCurveType>();
            IwTArray<double> pIgnoreParams = new IwTArray<double>();
            // Refilled by each GetUsers call before an edge lookup.
            IwTArray<IwAObject> users = new IwTArray<IwAObject>();

            // Add details from our rails.
            for (int nRail = 0; nRail < 2; nRail++)
            {
                // The list holds the main rail followed by its extra segments.
                IwTArray<IwFilletEdge> procRails = new IwTArray<IwFilletEdge>();
                procRails.Add(m_vRails[nRail]);
                int nRails = 0;
                if (nRail == 0)
                {
                    nRails = procRails.Append(m_vOtherRails1);
                }
                else
                {
                    nRails = procRails.Append(m_vOtherRails2);
                }


                // Each rail segment is merged onto its original face.
                for (int nRailIndex = 0; nRailIndex < procRails.Size; nRailIndex++)
                {
                    IwFilletEdge pFilletEdge = procRails[nRailIndex];

                    IwCurve pBody3DCurve = pFilletEdge.Curve;
                    // Degenerate rail curves are skipped.
                    if (pBody3DCurve.IsDegenerate())
                        continue;

                    IwFace pOrigFace = pFilletEdge.OriginalFace;

                    // Only segments with an original face can be merged.
                    if (pOrigFace != null)
                    {
                        // Composite building is switched on for the original face's brep before
                        // merging.
                        pOrigFace.Brep.MakeComposites = true;
                        // The brep edge corresponding to this fillet edge.
                        IwEdge actualEdge = pFilletEdge.GetFilletBrepEdge();

                        if (actualEdge != null)
                        {
                            // The edge is processed only if it is among the users of the
                            // executive's edge attribute.
                            pFilletExec.m_pAttributeE.GetUsers(users);
                            int namesEdgePos;
                            // FindElement searches the users list for the edge.
                            if (users.FindElement(actualEdge, out namesEdgePos))
                            {
                                // The tangency flag is saved so the finally block can restore it
                                // even if merging throws.
                                bool bOldIgnore = pInt.m_bIgnoreTangency;
                                try
                                {
                                    // For cliff side patches, plain rail segments are merged with
                                    // tangency not ignored.
                                    if (FilletGeomType == IwFilletGeomType.IW_FG_CLIFF_SIDE_PATCH)
                                    {
                                        // Only the rail type changes the flag.
                                        if (pFilletEdge.FilletEdgeType == IwFilletEdgeType.IW_FE_RAIL)
                                        {
                                            pInt.m_bIgnoreTangency = false;
                                        }
                                    }


                                    // The rail's bounding box limits the merge search.
                                    IwExtent3d mycurveProps3DExtents1 = new IwExtent3d();
                                    pFilletEdge.Curve.CalculateBoundingBox(ref mycurveProps3DExtents1);

                                    bool bMerged;
                                    // Merges the rail curve onto the original surface using the
                                    // edge's tolerance and the rail's UV curve on the original
                                    // face.
                                    pInt.MergeCurveOnSurfaces(pOrigFace.Surface, null,
                                                              actualEdge.Tolerance,
                                                              pFilletEdge.Curve,
                                                              mycurveProps3DExtents1,
                                                              pFilletEdge.GetOriginalUVCurve(),
                                                              null, null, actualEdge,
                                                              out bMerged);

                                    // Registers the intersection between the original surface and
                                    // the fillet surface as already known.
                                    pInt.RegisterExistingSSI(
                                        pOrigFace.Surface, pFilletSurface,
                                        false,
                                        pIgnoreCurves1, pIgnoreCurves2, pIgnoreCurves3,
                                        pIgnoreCurveTypes, pIgnoreParams,
                                        false);
                                }
                                finally
                                {
                                    // Restores the caller's tangency setting.
                                    pInt.m_bIgnoreTangency = bOldIgnore;
                                }
                            }
                        }
                    }
                }
            }


            // Side edges are merged onto the faces they trim.
            for (int nSFVIndex = 0; nSFVIndex < m_vSideEUs.Size; nSFVIndex++)
            {
                IwFilletEdge refRefEdge = (IwFilletEdge) m_vSideEUs[nSFVIndex].Edge;
                IwFace pTrimFace = refRefEdge.OriginalFace;
                // Side edges without an original face are skipped.
                if (pTrimFace != null)
                {
                    IwEdge pActualEdge = refRefEdge.GetFilletBrepEdge();
                    // Only edges that exist in the fillet brep are considered.
                    if (pActualEdge != null)
                    {
                        // The edge must also be among the edge attribute's users.
                        pFilletExec.m_pAttributeE.GetUsers(users);
                        int pActualEdgeOffset;
                        if (users.FindElement(pActualEdge, out pActualEdgeOffset))
                        {
                            // Only non-manifold edges are merged here.
                            if (!pActualEdge.IsManifold())
                            {
                                IwBrep pBrep = pTrimFace.Brep;
                                IwSurface pTrimSurface = pTrimFace.Surface;

                                // The side edge's UV curve on the trim face.
                                IwCurve pSideCurve = refRefEdge.GetOriginalUVCurve();
                                bool bMerged;
                                // With a fillet brep supplied, an edge crossing a side face is
                                // first checked for whether it lies on the trim face.
                                if (pFilletBrep != null)
                                {
                                    // Only edges typed as crossing a side face take this check.
                                    if (refRefEdge.FilletEdgeType == IwFilletEdgeType.IW_FE_FILLET_X_SIDE_FACE)
                                    {
                                        IwExtent1d mycurveProps3DInterval3 = refRefEdge.Interval;
                                        IwVector3d someVectorPoint = new IwVector3d();
                                        // Midpoint of the side edge's interval evaluated on its UV
                                        // curve.
                                        pSideCurve.EvaluatePoint(mycurveProps3DInterval3.Evaluate(0.5),
                                                                 out someVectorPoint);
                                        bool bInSystem = true;
                                        bool bOnFace = true;
                                        IwPointClass pointClass = new IwPointClass();
                                        // The UV midpoint is classified on the trim face.
                                        pTrimFace.PointClassify(
                                            new IwVector2d(someVectorPoint.x, someVectorPoint.y),
                                            bInSystem, bOnFace, ref pointClass);
                                        // An Unknown class means the edge is missing from the
                                        // face, so the trim face is rebuilt in the fillet brep
                                        // with the edge added, and the standard merge is skipped.
                                        if (pointClass.PointClass == IwPointClassType.Unknown)
                                        {
                                            // Copy the trim face and use it to add the missed edge.
                                            IwSurface pCopySurface = null;
                                            // The trim surface is copied, and a face over its
                                            // whole UV domain is made in the fillet brep.
                                            pTrimSurface.CopyAndAddAnalytics(out pCopySurface);
                                            IwFace pFaceCopy = null;
                                            // Face over the full natural domain of the copied
                                            // surface.
                                            pFilletBrep.CreateFaceFromSurface(pCopySurface,
                                                                              pCopySurface.NaturalUVDomain,
                                                                              out pFaceCopy);

                                            // A temporary brep with the trim face's tolerance
                                            // receives a copy of the trim face.
                                            IwBrep pTempBrep = new IwBrep();
                                            double dTol = pTrimFace.Tolerance;
                                            pTempBrep.SetTolerance(dTol);
                                            IwTArray<IwFace> pFaces = new IwTArray<IwFace>();
                                            pFaces.Add(pTrimFace);
                                            // CopyFaces puts a copy of the trim face into the
                                            // temporary brep.
                                            pBrep.CopyFaces(pFaces, pTempBrep, null);

                                            // The first face of the temporary brep is that copy.
                                            pTempBrep.GetFaces(pFaces);
                                            IwFace pTempFaceCopy = pFaces[0];

                                            // A quick intersector between the fillet brep and the
                                            // temporary brep.
                                            IwTopologyIntersector pSideQuickIntersector =
                                                new IwTopologyIntersector(pFilletBrep, pTempBrep, dTol,
                                                                          0.3490658503988659);

                                            IwTArray<IwFace> pKeptFaces1 = new IwTArray<IwFace>();
                                            IwTArray<IwFace> pDelFaces1 = new IwTArray<IwFace>();
                                            // Merges the full-domain face with the copied trim
                                            // face; exactly one kept face is expected.
                                            pSideQuickIntersector.MergeCoincidentSurfaces(pCopySurface,
                                                                                          pTempFaceCopy.Surface, pKeptFaces1,
                                                                                          pDelFaces1);

                                            // Anything other than one kept face asserts.
                                            if (pKeptFaces1.Size != 1)
                                            {
                                                IwAssert.Fails();
                                            }

                                            // The kept face is deleted from the fillet brep.
                                            pFilletBrep.DeleteFace(pKeptFaces1[0]);

                                            // The face currently owning the copied surface is read
                                            // again, since the merge and deletion changed the
                                            // faces.
                                            pFaceCopy = (IwFace) pCopySurface.SurfaceOwner;

                                            // The vertices of that face are the candidates for the
                                            // new edge's end points.
                                            IwTArray<IwVertex> pFaceVertices = new IwTArray<IwVertex>();
                                            pFaceCopy.GetVertices(pFaceVertices);

                                            IwCurve rLEdgeCurve = refRefEdge.Curve;
                                            IwVector3d rl1Point = new IwVector3d();
                                            // Start point of the side edge's 3D curve at its
                                            // interval minimum.
                                            rLEdgeCurve.EvaluatePoint(mycurveProps3DInterval3.Min, out rl1Point);

                                            IwVertex nearestVertex1 = null;
                                            // A very large starting distance, so the first vertex
                                            // checked is always taken.
                                            double nearestVertexDist1 = 1.7976931348623158E+307;
                                            IwVector3d ptTest;
                                            // Linear scan for the vertex nearest the start point.
                                            for (int nFaceVertex = 0; nFaceVertex < pFaceVertices.Size; nFaceVertex++)
                                            {
                                                IwVertex pVChk = pFaceVertices[nFaceVertex];
                                                ptTest = pVChk.Point;
                                                double dDist = ptTest.DistanceBetween(rl1Point);

                                                if (dDist < nearestVertexDist1)
                                                {
                                                    nearestVertexDist1 = dDist;
                                                    nearestVertex1 = pVChk;
                                                }
                                            }

                                            // End point at the interval maximum, matched in a
                                            // second scan.
                                            rLEdgeCurve.EvaluatePoint(mycurveProps3DInterval3.Max, out rl1Point);

                                            IwVertex nearestVertex2 = null;
                                            double nearestVertexDist2 = 1.7976931348623158E+307;
                                            for (int nFaceVertex = 0; nFaceVertex < pFaceVertices.Size; nFaceVertex++)
                                            {
                                                IwVertex pVChk = pFaceVertices[nFaceVertex];

                                                ptTest = pVChk.Point;
                                                double dDist = ptTest.DistanceBetween(rl1Point);
                                                if (dDist < nearestVertexDist2)
                                                {
                                                    nearestVertexDist2 = dDist;
                                                    nearestVertex2 = pVChk;
                                                }
                                            }

                                            // If either nearest vertex is beyond the face
                                            // tolerance, a message is issued and the nearest
                                            // vertices are used anyway.
                                            if (nearestVertexDist1 > dTol || nearestVertexDist2 > dTol)
                                            {
                                                IwAssert.Message(
                                                    "CreateTopologyAndCleanup, adding missed edge to existing side face, can't find vertices.");
                                            }

                                            // Make the new edge we were looking for.
                                            IwCurve pNew3DCurve = null;
                                            // The new edge gets its own copies of the 3D and UV
                                            // curves.
                                            refRefEdge.Curve.Copy(out pNew3DCurve);
                                            IwCurve pOriginalUVCurve = null;
                                            pSideCurve.Copy(out pOriginalUVCurve);

                                            IwEdge pEdge = null;
                                            IwLoop pLoop = null;
                                            IwFace pDummyFace1 = null;
                                            // Adds the edge inside the face copy between the two
                                            // vertices; pDummyFace1 receives the second face this
                                            // produces.
                                            pFilletBrep.MakeEdgeInFace(
                                                pFaceCopy,
                                                nearestVertex1, nearestVertex2,
                                                pNew3DCurve, pOriginalUVCurve as IwBSplineCurve,
                                                mycurveProps3DInterval3, IwOrientationType.SameOrientation,
                                                pFaceCopy.Tolerance,
                                                out pEdge, out pLoop,
                                                out pDummyFace1);

                                            // The split must produce a second face.
                                            IwAssert.NotNull(pDummyFace1);

                                            IwVector3d[] pTPnt = new IwVector3d[2];
                                            // Tangent of the new edge at its start.
                                            pNew3DCurve.Evaluate(mycurveProps3DInterval3.Min, 1, true, pTPnt);
                                            IwVector3d pTant = pTPnt[1];

                                            // Takes the same-oriented edgeuse of the new edge,
                                            // then its CW neighbour edgeuse.
                                            IwEdgeuse pQuickEdgeuse = pEdge.PrimaryEdgeuse;
                                            // An edgeuse with other orientation is swapped for its
                                            // radial.
                                            if (pQuickEdgeuse.Orientation != IwOrientationType.SameOrientation)
                                            {
                                                pQuickEdgeuse = pQuickEdgeuse.Radial;
                                            }

                                            // The CW neighbour's edge is the one the new edge's
                                            // tangent is compared with.
                                            pQuickEdgeuse = pQuickEdgeuse.CWEdgeuse;
                                            IwEdge TempEdge = pQuickEdgeuse.Edge;

                                            IwExtent1d TempEdgeProps3DInterval = TempEdge.Interval;
                                            IwCurve TempEdgeProps3DCurve = TempEdge.Curve;

                                            IwVector3d TempPointOnCurve = new IwVector3d();
                                            // The neighbour's tangent is taken at its end in loop
                                            // direction: at Max when same-oriented, otherwise at
                                            // Min and negated.
                                            if (pQuickEdgeuse.Orientation ==
                                                IwOrientationType.SameOrientation)
                                            {
                                                TempEdgeProps3DCurve.Evaluate(
                                                    TempEdgeProps3DInterval.Max, 1, true, pTPnt);
                                                TempPointOnCurve = pTPnt[1];
                                            }
                                            else
                                            {
                                                TempEdgeProps3DCurve.Evaluate(
                                                    TempEdgeProps3DInterval.Min, 1, true, pTPnt);
                                                TempPointOnCurve = -pTPnt[1];
                                            }

                                            double dAngleBetween;
                                            // Angle between the new edge's start tangent and the
                                            // neighbour's end tangent.
                                            pTant.AngleBetweenInRadians(TempPointOnCurve, out dAngleBetween);

                                            // The face of the neighbour edgeuse is the deletion
                                            // candidate and the other of the two faces is kept.
                                            IwFace pTempFace = pQuickEdgeuse.Face;
                                            IwFace pFaceToKeep = null;
                                            if (pTempFace == pFaceCopy)
                                            {
                                                pFaceToKeep = pDummyFace1;
                                            }
                                            else
                                            {
                                                pFaceToKeep = pFaceCopy;
                                            }

                                            // An angle above a right angle swaps the kept and
                                            // deleted faces; for example 2.0 radians swaps them,
                                            // 1.0 does not.
                                            if (dAngleBetween > 1.5707963267948966)
                                            {
                                                IwMath.Swap(ref pFaceToKeep, ref pTempFace);
                                            }

                                            // The rejected face is deleted together with
                                            // surrounding wire edges and vertices.
                                            IwTArray<IwFace> pToDelete = new IwTArray<IwFace>();
                                            pToDelete.Add(pTempFace);
                                            pFilletBrep.DeleteFacesAndSurroundingWireEdgesVertices(pToDelete, false,
                                                                                                   true);

                                            // The actual edge's start and end are glued to the new
                                            // edge's start and end.
                                            IwVertex pActualStart = pActualEdge.StartVertex;
                                            IwVertex pActualEnd = pActualEdge.GetOtherVertex(pActualStart);

                                            IwVertex pShortStart = pEdge.StartVertex;
                                            IwVertex pShortEnd = pEdge.GetOtherVertex(pShortStart);

                                            // Start vertices are glued first.
                                            pFilletBrep.GlueVertices(pActualStart, pShortStart, null);
                                            // A closed new edge has one vertex, so the end is
                                            // glued only when the ends differ.
                                            if (pShortStart != pShortEnd)
                                            {
                                                pFilletBrep.GlueVertices(pActualEnd, pShortEnd, null);
                                            }

                                            // The new edge is glued onto the actual edge with the
                                            // same orientation.
                                            pFilletBrep.GlueEdgesGeneral(pActualEdge, IwOrientationType.SameOrientation,
                                                                         pActualEdge.Tolerance, false, pEdge);

                                            // Every other edge of the kept face is merged onto the
                                            // trim surface.
                                            IwTArray<IwEdge> pFaceEdges = new IwTArray<IwEdge>();
                                            pFaceToKeep.GetEdges(pFaceEdges);
                                            for (int nEdgeMerge = 0; nEdgeMerge < pFaceEdges.Size; nEdgeMerge++)
                                            {
                                                IwEdge refPotentiallyMergeable = pFaceEdges[nEdgeMerge];
                                                // The actual edge itself is skipped.
                                                if (refPotentiallyMergeable != pActualEdge)
                                                {
                                                    IwExtent3d extPotentMerge = new IwExtent3d();
                                                    refPotentiallyMergeable.Curve.CalculateBoundingBox(
                                                        ref extPotentMerge);

                                                    bool bDidMerge;
                                                    // Merges the edge curve onto the trim surface,
                                                    // bounded by its box, with no UV curve.
                                                    pInt.MergeCurveOnSurfaces(pTrimSurface, null,
                                                                              pActualEdge.Tolerance,
                                                                              refPotentiallyMergeable.Curve,
                                                                              extPotentMerge,
                                                                              null,
                                                                              null,
                                                                              null,
                                                                              refPotentiallyMergeable,
                                                                              out bDidMerge);

                                                    // Registers the intersection of the trim surface
                                                    // with the copied surface.
                                                    pInt.RegisterExistingSSI(pTrimSurface, pCopySurface, false,
                                                                             pIgnoreCurves1,
                                                                             pIgnoreCurves2,
                                                                             pIgnoreCurves3,
                                                                             pIgnoreCurveTypes,
                                                                             pIgnoreParams,
                                                                             false);
                                                }
                                            }

                                            // Skips the standard merge below for this side edge.
                                            continue;
                                        }
                                    }
                                }

                                // Standard path: composites are switched on in the trim face's
                                // brep.
                                pBrep.MakeComposites = true;
                                // Edges crossing a side face are merged with their 3D and UV
                                // curves; other side edges use the general curve merge bounded by
                                // their box.
                                if (refRefEdge.FilletEdgeType == IwFilletEdgeType.IW_FE_FILLET_X_SIDE_FACE)
                                {
                                    pInt.MergeFilletEdgeOnSurfaces(pTrimSurface, pActualEdge.Tolerance,
                                                                   refRefEdge.Curve, pSideCurve,
                                                                   pActualEdge, out bMerged);
                                }
                                else
                                {
                                    // Bounding box for the general merge.
                                    IwExtent3d mycurveProps3DExtents1 = new IwExtent3d();
                                    refRefEdge.Curve.CalculateBoundingBox(ref mycurveProps3DExtents1);

                                    pInt.MergeCurveOnSurfaces(pTrimSurface, null,
                                                              pActualEdge.Tolerance,
                                                              refRefEdge.Curve,
                                                              mycurveProps3DExtents1,
                                                              pSideCurve,
                                                              null, null, pActualEdge,
                                                              out bMerged);
                                }

                                // Registers the intersection of the trim surface and the fillet
                                // surface.
                                pInt.RegisterExistingSSI(pTrimSurface, pFilletSurface,
                                                         false,
                                                         pIgnoreCurves1, pIgnoreCurves2, pIgnoreCurves3,
                                                         pIgnoreCurveTypes, pIgnoreParams, false);
                            }
                        }
                    }
                }
            }

            // Finally, deal with rails that do not cross trim boundaries.
            {
                // Each solver vertex not closed by a cap registers intersections with the faces
                // around it.
                for (int nRail = 0; nRail < 2; nRail++)
                {
                    // The solver vertex at this index may be null.
                    IwVertex refPseudoFV = m_pFilletSolver.GetVertex(nRail);
                    if (refPseudoFV != null)
                    {
                        // Capped ends were closed along the UV domain, so their surrounding faces
                        // are not registered.
                        if (!m_bCapped[nRail])
                        {
                            IwTArray<IwFace> pFaces = new IwTArray<IwFace>();
                            // All faces around the solver vertex.
                            refPseudoFV.GetFaces(pFaces);
                            for (int nFaceIndex = 0; nFaceIndex < pFaces.Size; nFaceIndex++)
                            {
                                IwFace refFace = pFaces[nFaceIndex];
                                // Registers the intersection of each such face with the fillet
                                // surface.
                                pInt.RegisterExistingSSI(refFace.Surface, pFilletSurface, false,
                                                         pIgnoreCurves1, pIgnoreCurves2, pIgnoreCurves3,
                                                         pIgnoreCurveTypes, pIgnoreParams, false);
                            }
                        }
                    }
                }
            }
        }


        //!<  Create topologically correct geometry out of this fillet.
        //!
        //!     IN      pBrep: The fillet brep to be populated with faces.
        //!
        public void MakeFaceBrep(IwBrep pBrep)
        {
            // A surface is required for every fillet type.
            IwAssert.NotNull(m_pFilletSurface);

            // For blends all we need is the surface.
            if (FilletGeomType == IwFilletGeomType.IW_FG_BLENDS)
            {
                // Blend geoms become one face over the whole surface domain with no trimming.
                IwFace pFace = null;
                pBrep.CreateFaceFromSurface(m_pFilletSurface, m_pFilletSurface.NaturalUVDomain, out pFace);
                return;
            }

            // nStart selects which rail begins the loop; UV curves are used for every type except
            // cliff side patches.
            int nStart = 0;
            bool bUseUVCurves = false;
            // Cliff side patches keep rail 0 first and work in model space.
            if (FilletGeomType != IwFilletGeomType.IW_FG_CLIFF_SIDE_PATCH)
            {
                bUseUVCurves = true;
                IwVector3d[] pt3D = new IwVector3d[2];
                // Each rail's primary UV curve is sampled at the middle of the rail interval.
                for (int nRail = 0; nRail < 2; nRail++)
                {
                    IwFilletEdge refRail = m_vRails[nRail];
                    IwEdgeuse pEU = refRail.PrimaryEdgeuse;
                    IwAssert.NotNull(pEU);
                    IwCurve pOld2DCurve = pEU.UVTrimCurve;
                    IwAssert.NotNull(pOld2DCurve);
                    IwExtent1d curveProps3DInterval = refRail.Interval;
                    // The UV point lands in pt3D; only x and y are used.
                    pOld2DCurve.EvaluatePoint(curveProps3DInterval.Evaluate(0.5), out pt3D[nRail]);
                }

                // The rail with the smaller V value starts the loop: midpoints at V 0.9 for rail 0
                // and 0.1 for rail 1 give nStart 1.
                if (pt3D[0].y > pt3D[1].y)
                {
                    nStart = 1;
                }
            }

            // The whole surface domain is the trimming domain.
            IwExtent2d naturalUVDomain = m_pFilletSurface.NaturalUVDomain;
            IwVector2d diagonalVector = naturalUVDomain.DiagonalVector;
            double dApproximationTol = m_pFilletSolver.ApproximationTol;

            double dClosureTol;
            // Model-space trimming uses the approximation tolerance.
            if (!bUseUVCurves)
            {
                dClosureTol = dApproximationTol;
            }
            else
            {
                // UV trimming scales with the domain: a 2 by 3 domain gives 0.001 times 5, or
                // 0.005.
                dClosureTol = 0.001 * (diagonalVector.x + diagonalVector.y);
            }

            // Group 1 accumulates the final loop; groups 2 to 4 hold the second rail chain and the
            // two caps before being appended.
            IwTArray<IwOrientationType> pCurve1Orients = new IwTArray<IwOrientationType>();
            IwTArray<IwOrientationType> pCurve2Orients = new IwTArray<IwOrientationType>();
            IwTArray<IwOrientationType> pCurve3Orients = new IwTArray<IwOrientationType>();
            IwTArray<IwOrientationType> pCurve4Orients = new IwTArray<IwOrientationType>();

            // 3D curves of each group.
            IwTArray<IwCurve> pCurves1 = new IwTArray<IwCurve>();
            IwTArray<IwCurve> pCurves2 = new IwTArray<IwCurve>();
            IwTArray<IwCurve> pCurves3 = new IwTArray<IwCurve>();
            IwTArray<IwCurve> pCurves4 = new IwTArray<IwCurve>();

            // Matching UV curves, kept index-aligned with the 3D curves and orientations.
            IwTArray<IwCurve> pUVCurves1 = new IwTArray<IwCurve>();
            IwTArray<IwCurve> pUVCurves2 = new IwTArray<IwCurve>();
            IwTArray<IwCurve> pUVCurves3 = new IwTArray<IwCurve>();
            IwTArray<IwCurve> pUVCurves4 = new IwTArray<IwCurve>();

            // First rail.
            IwFilletEdge pRail = m_vRails[nStart];

            // Start and end vertices of the first rail.
            IwVertex refStart = pRail.Vertex;
            IwVertex refEnd = pRail.GetOtherVertex(refStart);

            // The first rail runs forward.
            pCurves1.Add(pRail.Curve);
            pCurve1Orients.Add(IwOrientationType.SameOrientation);
            IwEdgeuse pFuse = pRail.PrimaryEdgeuse;
            IwAssert.NotNull(pFuse);

            // UV is left null in model-space mode.
            IwCurve pFuseCurveUV = null;
            if (bUseUVCurves)
            {
                pFuseCurveUV = pFuse.UVTrimCurve;
            }

            // A null entry is added in model-space mode so the arrays stay aligned.
            pUVCurves1.Add(pFuseCurveUV);

            // An opposite primary edgeuse swaps start and end so refEnd is the loop-forward end.
            if (pFuse.Orientation == IwOrientationType.OppositeOrientation)
            {
                IwMath.Swap(ref refStart, ref refEnd);
            }


            // The first rail's extra segments follow it.
            IwTArray<IwFilletEdge> pProcRails = m_vOtherRails1;
            if (nStart == 1)
            {
                pProcRails = m_vOtherRails2;
            }

            // Segments are appended in order; the last one's other vertex becomes the loop-forward
            // end.
            for (int nRails1 = pProcRails.Size, nRailIndex = 0; nRailIndex < nRails1; nRailIndex++)
            {
                IwEdge pLocalEdge = pProcRails.GetAt(nRailIndex);

                pCurves1.Add(pLocalEdge.Curve);
                pCurve1Orients.Add(IwOrientationType.SameOrientation);
                pFuse = pLocalEdge.PrimaryEdgeuse;
                IwAssert.NotNull(pFuse);
                pUVCurves1.Add(pFuse.UVTrimCurve);

                // Only the last segment updates refEnd.
                if (nRailIndex == nRails1 - 1)
                {
                    IwVertex refLocalStart = pLocalEdge.Vertex;
                    refEnd = pLocalEdge.GetOtherVertex(refLocalStart);
                }
            }


            // Second rail
            IwFilletEdge refRail2 = m_vRails[1 - nStart];
            // Start and end vertices of the second rail.
            IwVertex refStart2 = refRail2.Vertex;
            IwVertex refEnd2 = refRail2.GetOtherVertex(refStart2);

            // The second rail's extra segments.
            IwTArray<IwFilletEdge> pRails2 = m_vOtherRails2;
            if (nStart == 1)
                pRails2 = m_vOtherRails1;

            // Segments are walked from last to first and each is reversed, so the second side runs
            // back toward the second rail's start.
            for (int nRails1 = pRails2.Size, nRailIndex = 1; nRailIndex <= nRails1; nRailIndex++)
            {
                // Index nRails1 - nRailIndex visits the last segment first.
                IwEdge pLocalEdge = pRails2.GetAt(nRails1 - nRailIndex);

                pCurves2.Add(pLocalEdge.Curve);
                pCurve2Orients.Add(IwOrientationType.OppositeOrientation);
                pFuse = pLocalEdge.PrimaryEdgeuse;
                IwAssert.NotNull(pFuse);

                pUVCurves2.Add(pFuse.UVTrimCurve);

                // The last segment, visited first, supplies refEnd2, where the second side of the
                // loop begins.
                if (nRailIndex == 1)
                {
                    IwVertex refLocalStart = pLocalEdge.Vertex;
                    refEnd2 = pLocalEdge.GetOtherVertex(refLocalStart);
                }
            }

            // The main second rail comes last, also reversed.
            pFuse = refRail2.PrimaryEdgeuse;
            IwAssert.NotNull(pFuse);

            // Its UV trim curve goes to the end of group 2.
            IwCurve pOppositeRailCurveUV = pFuse.UVTrimCurve;

            pUVCurves2.Add(pOppositeRailCurveUV);

            pCurves2.Add(refRail2.Curve);
            pCurve2Orients.Add(IwOrientationType.OppositeOrientation);

            // An opposite primary edgeuse swaps its start and end.
            if (pFuse.Orientation == IwOrientationType.OppositeOrientation)
            {
                IwMath.Swap(ref refStart2, ref refEnd2);
            }


            //  Join the new vertices with edges.
            bool bConnected;
            // Joins the end of the first side to the start of the second through side edgeuses,
            // appending their curves to group 1.
            JoinTwoFilletVertsByCurves(this, refEnd, refEnd2,
                                       m_vSideEUs, dClosureTol,
                                       pCurves1, pUVCurves1, pCurve1Orients, out bConnected);

            // The capped flags are reset on each call.
            m_bCapped[1] = false;
            // In UV mode, an end that side edgeuses cannot close is capped along the surface
            // domain boundary.
            if (bUseUVCurves && !bConnected)
            {
                // Add a non-trimmed area that just goes to the UV isocurve.
                m_bCapped[1] = true;
                // The cap runs from the last UV curve of group 1 to the first UV curve of group 2,
                // both taken in same orientation.
                JoinVertsByCapping(dApproximationTol,
                                   m_pFilletSurface,
                                   pUVCurves1.LastElement,
                                   IwOrientationType.SameOrientation,
                                   pUVCurves2[0],
                                   IwOrientationType.SameOrientation,
                                   pCurves3, pUVCurves3, pCurve3Orients);

                // Cap curves are appended before the second side.
                int dummy1 = pCurves1.Append(pCurves3);
                int dummy2 = pUVCurves1.Append(pUVCurves3);
                int dummy3 = pCurve1Orients.Append(pCurve3Orients);
            }

            // The second rail chain is appended to the loop.
            int dummy4 = pCurves1.Append(pCurves2);
            int dummy5 = pUVCurves1.Append(pUVCurves2);
            int dummy6 = pCurve1Orients.Append(pCurve2Orients);


            // Closes the loop from the second rail's start back to the first rail's start.
            JoinTwoFilletVertsByCurves(this, refStart2, refStart,
                                       m_vSideEUs, dClosureTol,
                                       pCurves1, pUVCurves1, pCurve1Orients, out bConnected);

            // Same reset and capping for the closing end.
            m_bCapped[0] = false;
            if (bUseUVCurves && !bConnected)
            {
                // Add a non-trimmed area that just goes to the UV isocurve.
                m_bCapped[0] = true;
                // The closing cap runs from the loop's last curve to its first, both in opposite
                // orientation.
                JoinVertsByCapping(dApproximationTol,
                                   m_pFilletSurface,
                                   pUVCurves1.LastElement,
                                   IwOrientationType.OppositeOrientation,
                                   pUVCurves1[0],
                                   IwOrientationType.OppositeOrientation,
                                   pCurves4, pUVCurves4, pCurve4Orients);

                int dummy1 = pCurves1.Append(pCurves4);
                int dummy2 = pUVCurves1.Append(pUVCurves4);
                int dummy3 = pCurve1Orients.Append(pCurve4Orients);
            }


            // Remove degenerates.
            for (int nIndex = pCurves1.Size - 1; nIndex >= 0; nIndex--)
            {
                // Degenerate curves are removed from last to first, keeping the three arrays
                // aligned.
                if (pCurves1[nIndex].IsDegenerate())
                {
                    pCurves1.RemoveAt(nIndex);
                    pUVCurves1.RemoveAt(nIndex);
                    pCurve1Orients.RemoveAt(nIndex);
                }
            }


            // All curves form a single loop.
            IwTArray<int> pNumEdgesPerLoop = new IwTArray<int>();
            pNumEdgesPerLoop.Add(pCurves1.Size);

            int nCurveIndex = 0;
            // Any null UV curve switches the face construction to model-space trimming.
            while (nCurveIndex < pUVCurves1.Size)
            {
                if (pUVCurves1[nCurveIndex] == null)
                {
                    bUseUVCurves = false;
                    break;
                }

                nCurveIndex++;
            }

            // Every 3D curve is replaced by a B-spline copy, converting lines through their NURBS
            // form, so the face does not share rail curves.
            for (int nLoopIndex = 0; nLoopIndex < pCurves1.Size; nLoopIndex++)
            {
                IwBSplineCurve c3d = pCurves1[nLoopIndex] as IwBSplineCurve;
                if (c3d == null)
                {
                    // Lines are converted; any other non-B-spline curve leaves c3d null and
                    // asserts.
                    IwLine pLineOriginal = pCurves1[nLoopIndex] as IwLine;
                    if (pLineOriginal != null)
                    {
                        IwBSplineCurve tempLine = pLineOriginal.GetNURBS(false);
                        IwAssert.NotNull(tempLine);
                        c3d = tempLine;
                    }
                }

                // Every loop curve must end up as a B-spline.
                IwAssert.NotNull(c3d);
                // The loop holds its own copy of each 3D curve.
                pCurves1[nLoopIndex] = new IwBSplineCurve(c3d);

                // UV curves are copied only when they will be used.
                if (bUseUVCurves)
                {
                    IwAssert.NotNull(pUVCurves1[nLoopIndex]);
                    IwCurve pUVCopy;
                    pUVCurves1[nLoopIndex].Copy(out pUVCopy);
                    pUVCurves1[nLoopIndex] = pUVCopy;
                }
            }


            // No degenerate-vertex points are supplied.
            IwTArray<IwVector3d> PointAtDegenerateVertex = new IwTArray<IwVector3d>();

            // Without UV curves, the surface is trimmed by the 3D curves in model space.
            if (!bUseUVCurves)
            {
                bool TryForceBrep = false;
                // TryForceBrep stays false.
                IwTrimmingTools.TrimSurfaceWithModelSpaceCurves(pBrep.InfiniteRegion,
                                                                dClosureTol,
                                                                pNumEdgesPerLoop, pCurves1,
                                                                pCurve1Orients,
                                                                PointAtDegenerateVertex,
                                                                m_pFilletSurface, naturalUVDomain,
                                                                IwOrientationType.SameOrientation,
                                                                true,
                                                                false,
                                                                false,
                                                                TryForceBrep);
                return;
            }

            IwRegion pRegion;
            IwShell pShell;
            IwFace pNewFace;
            // With UV curves, the face is built directly from the 3D curves, UV curves and
            // orientations.
            pBrep.MakeFaceWithCurves(pBrep.InfiniteRegion, pNumEdgesPerLoop,
                                     pCurves1, pUVCurves1, pCurve1Orients, PointAtDegenerateVertex,
                                     m_pFilletSurface, naturalUVDomain,
                                     IwOrientationType.SameOrientation,
                                     out pRegion, out pShell, out pNewFace);
        }

        //!<  Adjust the rail vertices of this fillet to fill the gap to the
        //!   last fillet geom of the solver.
        //!
        public void MakeGapFiller()
        {
            // The last fillet geom of the solver is the side wall this geom meets; its surface
            // must be set.
            IwBSplineSurface pSideWall = m_pFilletSolver.LastFilletGeom.FilletSurface;
            IwFilletVertex[] pSideWallRailVertices = new IwFilletVertex[2];
            IwFilletVertex[] pNearlyDoneRailVertices = new IwFilletVertex[2];

            // Each rail's start vertex faces the side wall and its other vertex is the nearly done
            // end.
            for (int j = 0; j < 2; j++)
            {
                pSideWallRailVertices[j] = (IwFilletVertex) m_vRails[j].Vertex;
                pNearlyDoneRailVertices[j] = (IwFilletVertex) m_vRails[j].GetOtherVertex(pSideWallRailVertices[j]);
            }

            // The side wall's domain corners supply the two candidate points.
            IwExtent2d mywindowProps = pSideWall.NaturalUVDomain;
            IwVector2d getPoint = mywindowProps.Max;

            IwVector3d ptUpper = new IwVector3d();
            IwVector3d ptLower = new IwVector3d();
            // The upper point is the wall surface at maximum U and maximum V.
            pSideWall.EvaluatePoint(getPoint, out ptUpper);
            // The lower point is at maximum U and minimum V.
            getPoint.y = mywindowProps.Min.y;
            pSideWall.EvaluatePoint(getPoint, out ptLower);

            double dApproximationTol = m_pFilletSolver.ApproximationTol;

            // 99 means no rail end matched either corner.
            int nMatePt = 99;
            IwVector3d done3DPnt = new IwVector3d();
            // A rail end near one corner takes the other corner as the done point; when both
            // match, the later rail wins.
            for (int i = 0; i < 2; i++)
            {
                // Closeness to the upper corner is tested with a strict comparison and to the
                // lower corner with less-or-equal.
                if (pNearlyDoneRailVertices[i].Point.DistanceBetween(ptUpper) < dApproximationTol)
                {
                    done3DPnt = ptLower;
                }
                else if (pNearlyDoneRailVertices[i].Point.DistanceBetween(ptLower) <= dApproximationTol)
                {
                    // Near the lower corner the done point is the upper corner.
                    done3DPnt = ptUpper;
                }
                else
                {
                    // A rail end near neither corner is ignored.
                    continue;
                }

                // Records which rail end matched.
                nMatePt = i;
            }

            // No matching rail end asserts.
            if (nMatePt == 99)
            {
                IwAssert.Fails();
            }

            // The other rail's start vertex becomes a mate vertex at the done point.
            pSideWallRailVertices[1 - nMatePt].TypeOfVertex = IwFilletVertexType.IW_FV_MATE;
            pSideWallRailVertices[1 - nMatePt].Point = done3DPnt;

            // The matched rail end must be a rail-edgeuse crossing vertex.
            IwFilletVertexType theType = pNearlyDoneRailVertices[nMatePt].TypeOfVertex;
            IwAssert.IsTrue(theType == IwFilletVertexType.IW_FV_RAIL_X_EDGEUSE);

            // The matched rail's start vertex takes the type and point of its nearly done end.
            pSideWallRailVertices[nMatePt].TypeOfVertex = theType;
            pSideWallRailVertices[nMatePt].Point = pNearlyDoneRailVertices[nMatePt].Point;


            // The matched end becomes a mate, and the two nearly done ends point to each other
            // through mate slot 0.
            pNearlyDoneRailVertices[nMatePt].TypeOfVertex = IwFilletVertexType.IW_FV_MATE;
            // Mate links are set both ways.
            pNearlyDoneRailVertices[nMatePt].SetMate(0, pNearlyDoneRailVertices[1 - nMatePt]);
            pNearlyDoneRailVertices[1 - nMatePt].SetMate(0, pNearlyDoneRailVertices[nMatePt]);


            // A vertexuse at the other rail's nearly done end that belongs to a different rail
            // edge is searched for.
            IwTArray<IwVertexuse> pVertexUses = new IwTArray<IwVertexuse>();
            IwFilletVertexuse pMateRailVU = null;
            pNearlyDoneRailVertices[1 - nMatePt].GetVertexuses(pVertexUses);

            // The loop stops at the first match.
            for (int eu = 0; eu < pVertexUses.Size && pMateRailVU == null; eu++)
            {
                // Only rail edges other than this geom's rail at that index count.
                IwFilletEdge refCheckMateRail = (IwFilletEdge) pVertexUses[eu].Edgeuse.Edge;
                if (refCheckMateRail.FilletEdgeType == IwFilletEdgeType.IW_FE_RAIL &&
                    refCheckMateRail != m_vRails[1 - nMatePt])
                {
                    pMateRailVU = (IwFilletVertexuse) pVertexUses[eu];
                }
            }

            IwAssert.NotNull(pMateRailVU);

            // That vertexuse's intersection point supplies the UV value at index nMatePt, slot 0.
            IwVector2d pointInUV = pMateRailVU.IntersectionPoint.m_vUVCurvePV[nMatePt, 0];

            // The vertexuse list is refilled for the matched rail's nearly done end.
            pNearlyDoneRailVertices[nMatePt].GetVertexuses(pVertexUses);

            IwFace pMateFace = null;
            // The original face of another rail at that end is the face the UV value is evaluated
            // on.
            for (int eu = 0; eu < pVertexUses.Size && pMateFace == null; eu++)
            {
                IwFilletEdge refCheckMateRail = (IwFilletEdge) pVertexUses[eu].Edgeuse.Edge;
                if (refCheckMateRail.FilletEdgeType == IwFilletEdgeType.IW_FE_RAIL &&
                    refCheckMateRail != m_vRails[nMatePt])
                {
                    pMateFace = refCheckMateRail.OriginalFace;
                }
            }

            // A face must be found.
            IwAssert.NotNull(pMateFace);

            IwVector3d onFace;
            // The matched end is moved onto the mate face surface at that UV point.
            pMateFace.Surface.EvaluatePoint(pointInUV, out onFace);
            pNearlyDoneRailVertices[nMatePt].Point = onFace;
        }


        //!<  Creates a fillet rail edge.
        //!
        //!     IN      pPseudoBrep: The brep into which to create the edge.
        //!     IN      lRailIndex:  Index of the rail (0 = first, lower).
        //!     OUT     rpNewRail:   The new rail edge.
        //!
        public void MakeRailEdge(IwFilletBrep pPseudoBrep, int lRailIndex, out IwFilletEdge rpNewRail)
        {
            // The new edge lives in the pseudo brep and is typed as a rail.
            IwFilletEdge newRail = new IwFilletEdge(pPseudoBrep, null);
            IwAssert.NotNull(newRail);
            newRail.SetFilletEdgeType(IwFilletEdgeType.IW_FE_RAIL);

            // Two edgeuses, one per end of the rail.
            IwFilletEdgeuse newEU1 = new IwFilletEdgeuse(pPseudoBrep);
            IwAssert.NotNull(newEU1);

            IwFilletEdgeuse newEU2 = new IwFilletEdgeuse(pPseudoBrep);
            IwAssert.NotNull(newEU2);

            IwFilletVertexuse newFVU1 = new IwFilletVertexuse();
            IwAssert.NotNull(newFVU1);
            // Each vertexuse is tied to its edgeuse.
            newFVU1.SetProperty(newEU1);

            IwFilletVertexuse newFVU2 = new IwFilletVertexuse();
            IwAssert.NotNull(newFVU2);

            // Two new vertices, one per end.
            IwFilletVertex newFV1 = new IwFilletVertex(pPseudoBrep, null);
            IwAssert.NotNull(newFV1);

            IwFilletVertex newFV2 = new IwFilletVertex(pPseudoBrep, null);
            IwAssert.NotNull(newFV2);

            // Each vertex takes its vertexuse.
            newFV1.PostInsert(newFVU1);
            newFV2.PostInsert(newFVU2);

            // The second vertexuse is tied to the second edgeuse.
            newFVU2.SetProperty(newEU2);

            // The first edgeuse is inserted before and the second after, giving the rail's two
            // sides.
            newRail.PreInsert(newEU1);
            newRail.PostInsert(newEU2);

            // Edgeuses are linked back to their vertexuses.
            newEU1.FilletVertexuse = newFVU1;
            newEU2.FilletVertexuse = newFVU2;

            // The out value is set before the rail is stored.
            rpNewRail = newRail;

            // Stored at the given index, replacing any rail there.
            SetRail(lRailIndex, newRail);

            // Both vertices are recorded for GetFilletVerts.
            m_vVertices.Add(newFV1);
            m_vVertices.Add(newFV2);
        }


        //!<  Creates a fillet rail edgeuse.
        //!
        //!     IN      pPseudoBrep:     The brep into which to create the edgeuse.
        //!     IN      lRailIndex:      Index of the rail (0 = lower; 1 = upper).
        //!     IN      pFilVertex:      The vertex owning this edgeuse.
        //!     OUT     rpNewEdgeuse:    The new edgeuse.
        //!     IN      eOrient:         Edgeuse orientation.
        //!     IN      pOptBelongingRail: If the fillet rail from the other rails container
        //!                              already exists, use it.
        //!
        public void MakeRailEdgeuse(IwFilletBrep pPseudoBrep, int lRailIndex,
                                    IwFilletVertex pFilVertex,
                                    out IwFilletEdgeuse rpNewEdgeuse,
                                    IwOrientationType eOrient = IwOrientationType.UnknownOrientation,
                                    IwFilletEdge pOptBelongingRail = null)
        {
            // Stays null on the early return.
            rpNewEdgeuse = null;

            // An index of 99999999 is rejected.
            if (lRailIndex == 99999999)
            {
                IwAssert.Fails();
                return;
            }

            // The solver supplies the original edgeuse for the rail index.
            IwFilletSolver pFilletSolver = FilletSolver;
            IwAssert.NotNull(pFilletSolver);

            IwFilletVertex pFV = pFilVertex;
            IwAssert.NotNull(pFV);

            // New edgeuse, with a vertexuse on the given vertex, owned by this geom.
            IwFilletEdgeuse newEU1 = new IwFilletEdgeuse(pPseudoBrep);
            IwAssert.NotNull(newEU1);

            IwFilletVertexuse pFVU = new IwFilletVertexuse();
            IwAssert.NotNull(pFVU);
            // Vertexuse and edgeuse are linked both ways.
            pFVU.SetProperty(newEU1);
            newEU1.FilletVertexuse = pFVU;
            // The given vertex takes the new vertexuse.
            pFV.PostInsert(pFVU);
            // Ownership is set here; TopologySplit relies on this when it hands edgeuses to the
            // new geom.
            newEU1.FilletGeom = this;


            // Rail choice: the supplied rail, else the stored rail at the index, else a new rail
            // stored at the index.
            IwFilletEdge belongingRail = pOptBelongingRail;
            if (belongingRail == null)
                belongingRail = GetRail(lRailIndex);

            // A new rail is created only when neither a supplied nor a stored rail exists.
            if (belongingRail == null)
            {
                belongingRail = new IwFilletEdge(pPseudoBrep, null);
                IwAssert.NotNull(belongingRail);

                belongingRail.SetFilletEdgeType(IwFilletEdgeType.IW_FE_RAIL);
                SetRail(lRailIndex, belongingRail);
            }


            // The solver's original edgeuse for this index gives the rail's original face.
            IwEdgeuse pOrigUse = pFilletSolver.GetEdgeuse(lRailIndex);
            IwAssert.NotNull(pOrigUse);

            // The rail's original face is reset from the solver on every call.
            belongingRail.SetOriginalFace(pOrigUse.Face);


            // An explicit orientation is used as given; otherwise it is derived from the original
            // edgeuse.
            if (eOrient != IwOrientationType.UnknownOrientation)
            {
                newEU1.SetOrientation(eOrient);
            }
            else
            {
                // Same orientation is the default when no rule below applies.
                newEU1.SetOrientation(IwOrientationType.SameOrientation);

                // Orientation is undecided if the body edge loops on itself.
                IwVertex pOldVertex = pOrigUse.Vertexuse.Vertex;
                // Orientation is derived only when the original edge's two ends are different
                // vertices.
                if (pOldVertex != pOrigUse.Mate.Vertexuse.Vertex)
                {
                    // The vertex filleted at this vertex's corner.
                    IwVertex pNewVertex = pFV.FilletCorner.FilletedVertex;

                    // Opposite orientation results when a same-oriented original edgeuse does not
                    // start at that vertex, or an opposite-oriented one does start there.
                    if (pOrigUse.Orientation == IwOrientationType.SameOrientation && pNewVertex != pOldVertex ||
                        pOrigUse.Orientation == IwOrientationType.OppositeOrientation && pNewVertex == pOldVertex)
                    {
                        newEU1.SetOrientation(IwOrientationType.OppositeOrientation);
                    }
                }
            }

            // Same orientation inserts before, opposite orientation inserts after.
            if (newEU1.Orientation == IwOrientationType.SameOrientation)
            {
                belongingRail.PreInsert(newEU1);
            }
            else
            {
                belongingRail.PostInsert(newEU1);
            }

            // The new edgeuse is returned.
            rpNewEdgeuse = newEU1;
        }


        //!<  Re-calculate certain fields in the fillet geom - essentially
        //!   the set of rails and the fillet surface.
        //!
        //!     IN      bIsAnalyticFillet: True if this is an analytic fillet.
        //!     IN      pOptMarchDir:      direction to prefer when marching.
        //!     IN      pOptRefCurve:      Optional reference curve to direct marching.
        public void ReCalcFilletGeom(bool bIsAnalyticFillet, IwVector3d? pOptMarchDir, IwCurve pOptRefCurve)
        {
            // The solver supplies edgeuses, offset surfaces, tolerances and the analytic and
            // marching routines.
            IwFilletSolver solver = FilletSolver;

            IwCurve refCurve = null;
            bool bUse3DCurve = true;

            // Corner fillets march along the supplied reference curve in 3D.
            if (FilletGeomType == IwFilletGeomType.IW_FG_CORNER_FILLET)
            {
                refCurve = pOptRefCurve;
                IwAssert.NotNull(refCurve);
            }
            else
            {
                // Tangent rollover keeps 3D mode; other types switch to UV mode.
                if (FilletGeomType != IwFilletGeomType.IW_FG_TANGENT_ROLLOVER)
                {
                    bUse3DCurve = false;
                }

                // The reference curve is the curve of solver edgeuse 0's edge.
                refCurve = solver.GetEdgeuse(0).Edge.Curve;
                IwAssert.NotNull(refCurve);
            }

            // Parameter range of the reference curve.
            IwExtent1d curveProps3DInterval = refCurve.NaturalInterval;

            // Closedness is tested only for non-corner fillets.
            bool bClosed = false;
            if (FilletGeomType != IwFilletGeomType.IW_FG_CORNER_FILLET)
            {
                // A closed curve changes how boundary parameters are sorted below.
                if (refCurve.IsClosed(curveProps3DInterval))
                {
                    bClosed = true;
                }
            }

            // The two offset surfaces bounding the fillet.
            IwOffsetSurface os1 = solver.GetSurface(0);
            IwOffsetSurface os2 = solver.GetSurface(1);

            // Their base surfaces provide the domains that are extended later.
            IwSurface srf1 = os1.BaseSurface;
            IwAssert.NotNull(srf1);

            IwSurface srf2 = os2.BaseSurface;
            IwAssert.NotNull(srf2);

            // Get uv domains and extend them to the maximum.
            IwExtent2d domain1 = srf1.NaturalUVDomain;
            // Domain of the second base surface.
            IwExtent2d domain2 = srf2.NaturalUVDomain;

            // Tolerance for point solves and marching.
            double dProcTol = solver.m_dApproximationTol;
            double dAngleTol = solver.AngleTolerance;

            // The parameter length scales the duplicate test.
            double ParamLength = curveProps3DInterval.Length;

            // Intersection points, kept sorted by curve parameter.
            IwTArray<IwTsectPnt> pIntPoints = new IwTArray<IwTsectPnt>(64);

            // Parameters parallel to pIntPoints.
            IwTArray<double> dCurveParams = new IwTArray<double>();
            // Both sides of the fillet contribute points from their rail vertices.
            for (int nSRF = 0; nSRF < 2; nSRF++)
            {
                // In UV mode each side uses the UV trim curve of its own solver edgeuse.
                if (!bUse3DCurve)
                {
                    IwEdgeuse pRefEdgeuse = solver.GetEdgeuse(nSRF);
                    IwAssert.NotNull(pRefEdgeuse);
                    refCurve = pRefEdgeuse.UVTrimCurve;
                    IwAssert.NotNull(refCurve);
                }

                // Main rail then its extra segments.
                IwTArray<IwFilletEdge> procRails = new IwTArray<IwFilletEdge>();
                procRails.Add(m_vRails[nSRF]);
                int nRails = 0;
                if (nSRF == 0)
                {
                    nRails = procRails.Append(m_vOtherRails1);
                }
                else
                {
                    nRails = procRails.Append(m_vOtherRails2);
                }


                // Each segment's two edgeuses give its two end vertices.
                for (int nRail = 0; nRail < procRails.Size; nRail++)
                {
                    IwFilletEdge pFilEdge = procRails[nRail];
                    IwAssert.NotNull(pFilEdge);

                    IwTArray<IwEdgeuse> pEdgeUses = new IwTArray<IwEdgeuse>();
                    // Both edgeuses of the segment are collected.
                    pFilEdge.GetEdgeuses(pEdgeUses);
                    // Anything other than two asserts.
                    if (pEdgeUses.Size != 2)
                    {
                        IwAssert.Fails();
                    }


                    // One vertexuse per edgeuse.
                    for (int nFILE = 0; nFILE < 2; nFILE++)
                    {
                        IwEdgeuse pEdgeuse = pEdgeUses[nFILE];

                        // Get the associated vertex.
                        IwFilletVertexuse pVertexUse = (IwFilletVertexuse) pEdgeuse.Vertexuse;
                        // The vertex at this edgeuse's end.
                        IwFilletVertex pFilVertex = (IwFilletVertex) pVertexUse.Vertex;

                        // Unprocessed vertices have no intersection point yet.
                        if (pFilVertex.StatusOfVertex == IwFilStatus.Unprocessed)
                            continue;

                        // Mate vertices and extended-edgeuse crossings are skipped too.
                        if (pFilVertex.TypeOfVertex == IwFilletVertexType.IW_FV_MATE)
                            continue;
                        if (pFilVertex.TypeOfVertex == IwFilletVertexType.IW_FV_RAIL_X_EXTENDED_EDGEUSE)
                            continue;

                        // The vertexuse's intersection point.
                        IwTsectPnt dCurrIntPnt = pVertexUse.IntersectionPoint;
                        IwVector3d intPntUV = new IwVector3d();
                        if (!bUse3DCurve)
                        {
                            // UV mode reads slot [nSRF, 0], and a coordinate equal to the large
                            // negative value is skipped.
                            intPntUV = new IwVector3d(dCurrIntPnt.m_vUVCurvePV[nSRF, 0]);
                            // Checked per coordinate.
                            if (intPntUV.x == -1.7976931348623158E+307)
                                continue;
                            if (intPntUV.y == -1.7976931348623158E+307)
                                continue;
                        }
                        else
                        {
                            // In 3D mode an unknown point is evaluated on the first offset surface
                            // from its first UV slot after the solver sets up the offsets.
                            if (dCurrIntPnt.m_ePointType == IwIntersectionPointType.IW_IP_UNKNOWN)
                            {
                                IwVector2d dTemp = dCurrIntPnt.m_vUVCurvePV[0, 0];
                                double myOutDelta;
                                // The offsets are set up before the evaluation.
                                solver.SetupOffsetValues(dCurrIntPnt, out myOutDelta);
                                os1.EvaluatePoint(dTemp, out dCurrIntPnt.m_v3DCurvePV[0]);
                            }

                            // 3D mode uses slot 0 of the 3D data.
                            intPntUV = dCurrIntPnt.m_v3DCurvePV[0];
                        }


                        // Space for up to 8 solutions.
                        IwSolutionArray refSolutions = new IwSolutionArray(8);
                        // Finds the single closest parameter on the reference curve.
                        refCurve.GlobalPointSolve(curveProps3DInterval,
                                                  IwSolverOperationType.Minimize,
                                                  intPntUV, dProcTol, null, null,
                                                  IwSolutionRequestedType.Single, refSolutions
                                                 );

                        // Anything other than one solution asserts.
                        if (refSolutions.Size != 1)
                        {
                            IwAssert.Fails();
                        }

                        // The first solution is used.
                        IwSolution refSoln = refSolutions[0];
                        double curveParam = refSoln.m_vStart[0];
                        // On a closed curve a boundary solution from an opposite-oriented edgeuse
                        // is moved to Max: on [0, 10] a solution of 0 becomes 10, sorting that
                        // point last.
                        if (bUse3DCurve && curveProps3DInterval.IsValueOnBoundary(curveParam) && bClosed)
                        {
                            if (pEdgeuse.Orientation == IwOrientationType.OppositeOrientation)
                            {
                                curveParam = curveProps3DInterval.Max;
                            }
                        }

                        // Sorted insertion: the default slot is the end.
                        int nPossibleIndex = dCurveParams.Size;
                        bool bAdd = true;
                        // A value within 1e-6 of the parameter length of an existing one is a
                        // duplicate; with length 100 the threshold is 1e-4.
                        for (int nDIndex = 0; nDIndex < dCurveParams.Size; nDIndex++)
                        {
                            // Duplicates are dropped.
                            if (Math.Abs(curveParam - dCurveParams[nDIndex]) < 1.0E-06 * ParamLength)
                            {
                                bAdd = false;
                                break;
                            }

                            // Inserted before the first larger value.
                            if (curveParam < dCurveParams[nDIndex])
                            {
                                nPossibleIndex = nDIndex;
                                break;
                            }
                        }

                        // New points go into both arrays at the same index.
                        if (bAdd)
                        {
                            dCurveParams.InsertAt(nPossibleIndex, curveParam);
                            // The curve parameter is reset to a large negative value before
                            // insertion, so a later negative value means it was not assigned.
                            dCurrIntPnt.m_dCurveParameter = -1.7976931348623158E+307;

                            // Same index keeps points aligned with their parameters.
                            pIntPoints.InsertAt(nPossibleIndex, dCurrIntPnt);
                        }
                    }
                }
            }


            // Set when an analytic construction succeeds.
            bool bCylinderCheck = false;
            // Analytic construction is tried only for analytic fillets.
            if (bIsAnalyticFillet)
            {
                // Tangent rollovers skip the analytic attempt.
                if (FilletGeomType != IwFilletGeomType.IW_FG_TANGENT_ROLLOVER)
                {
                    // The || short-circuits, so the torus-or-cone attempt runs only when the
                    // cylinder attempt does not report Success. If either path succeeds, the
                    // general marching intersection below is skipped.
                    if (solver.CalcCylinderFilletGeom(pIntPoints, this) == IwStatus.Success ||
                        solver.CalcTorusOrConeFilletGeom(pIntPoints, this) == IwStatus.Success)
                    {
                        bCylinderCheck = true;
                    }
                }
            }

            // Without analytic success, the offset surfaces are intersected by marching.
            if (!bCylinderCheck)
            {
                // Both domains are extended by the solver's extension factor.
                IwFilletSolver.SetupOffsetExtension(srf1, ref domain1, solver.SurfaceExtensionFactor);
                IwFilletSolver.SetupOffsetExtension(srf2, ref domain2, solver.SurfaceExtensionFactor);
                IwFilletIntersection filletIntersection = new IwFilletIntersection(os1, domain1, os2, domain2,
                                                                                   solver, this);

                bool dummyOne = false;
                bool dummyTwo = false;

                // Only the first geom may extend before its start, and only the last may extend
                // after its end.
                if (this == solver.FirstFilletGeom)
                {
                    dummyOne = solver.m_bExtendBefore;
                }

                // Last geom's flag.
                if (this == solver.LastFilletGeom)
                {
                    dummyTwo = solver.m_bExtendAfter;
                }

                // Without a given direction, marching follows rail 0's end tangent or, without a
                // rail curve, the first point's 3D derivative.
                if (!pOptMarchDir.HasValue)
                {
                    IwVector3d marchDir;
                    // An existing rail curve gives the tangent.
                    if (m_vRails[0].Curve != null)
                    {
                        m_vRails[0].GetEndTangent(true, out marchDir);
                    }
                    else
                    {
                        // Slot 1 of the first point's 3D data.
                        marchDir = pIntPoints[0].m_v3DCurvePV[1];
                    }

                    pOptMarchDir = marchDir;
                }

                // Outputs of the marching intersection.
                IwBSplineCurve caliCurve;
                IwBSplineCurve[] pOutputFilletCurves = new IwBSplineCurve[2];


                IwTsectCurveType currentFilletRailType;
                double currentFilletCenterLineTol;
                // Marches the point intersection from the sorted points.
                filletIntersection.DoPointIntersection(pIntPoints, dummyOne, dummyTwo,
                                                       pOptMarchDir,
                                                       dProcTol, dAngleTol,
                                                       out caliCurve, out pOutputFilletCurves[0],
                                                       out pOutputFilletCurves[1],
                                                       out currentFilletRailType,
                                                       out currentFilletCenterLineTol);

                // From index 1 on, a parameter still negative asserts.
                for (int i = 1; i < pIntPoints.Size; ++i)
                {
                    if (pIntPoints[i].m_dCurveParameter < 0.0)
                    {
                        IwAssert.Fails();
                    }
                }
            }


            // Compute its center curve and necessary geom.
            IwTArray<IwFilletEdge> edges = new IwTArray<IwFilletEdge>();
            // Cross-section edges are recalculated after the surface changes.
            GetFilletEdges(edges);
            for (int i = 0; i < edges.Size; ++i)
            {
                IwFilletEdge pFilletZone = edges[i];
                // Only cross-section edges.
                if (pFilletZone.FilletEdgeType == IwFilletEdgeType.IW_FE_CROSS_SECTION)
                {
                    pFilletZone.CalcCrossSection(null);
                }
            }

            // Status becomes Processed after the cross sections.
            m_eStatus = IwFilStatus.Processed;
        }

        //!<  Refining a fillet point is not supported.
        public void RefineFilletPoint(int lRailIndex, int lEndIndex)
        {
            // Always asserts.
            IwAssert.Fails();
        }


        //!<  Removes a fillet edgeuse from the array of referenced edgeuses.
        //!   Does nothing.
        //!     
        //!     IN      pRefEdgeuse: The pointer to a fillet edgeuse.
        //!
        public void RemoveReferencedFilletEdgeuse(IwFilletEdgeuse pRefEdgeuse)
        {
        }


        //!<  Set the fillet surface center line curve.
        //!     
        //!     IN      pCenterLine: The center line curve.
        //!
        public void SetCenterLineCurve(IwCurve pCenterLine)
        {
            // Replaces the reference; Dispose later releases whatever curve is held.
            m_pCenterLineCurve = pCenterLine;
        }


        //!<  Set the fillet surface.
        //!     
        //!     IN      pSurface: Evaluation surface for all points
        //!                       over the fillet area.
        //!
        public void SetFilletSurface(IwBSplineSurface pSurface)
        {
            // Replaces the stored surface reference.
            m_pFilletSurface = pSurface;
        }


        //!<  Set a rail.
        //!     
        //!     IN      lIndex: A value of 0 indicates lower rail.  Value of 1
        //!                     indicates the upper rail of the rolling ball.
        //!     IN      pRailE: Pointer to a rail edge.
        //!
        public void SetRail(int lIndex, IwFilletEdge pRailE)
        {
            // No range check; index must be 0 or 1.
            m_vRails[lIndex] = pRailE;
        }

        //!<  Set split flag for this fillet geom.
        //!
        //!     IN      bNeedSplit: True if topological entities must be split now.
        //!
        public void SetSplitFlag(bool bNeedSplit)
        {
            // Stores the flag.
            m_bNeedSplit = bNeedSplit;
        }


        //!<  Set the status of a fillet geom.
        //!
        //!     IN      eStatus: The new status of this fillet.
        //!
        public void SetStatus(IwFilStatus eStatus)
        {
            // Stores the status.
            m_eStatus = eStatus;
        }

        //!<  Set up a point on the fillet surface from a rail boundary vertex
        //!     IN      lRailIndex: A value of 0 indicates lower rail.  Value of 1
        //!                         indicates the upper rail of the rolling ball.
        //!     IN      lEndIndex:  A value of 0 indicates the vertexuse at the
        //!                         rail's start.  Value of 1 indicates the vertexuse
        //!                         at the rail's end.  This is based on the rail's
        //!                         primary edgeuse, so that it returns a consistent
        //!                         value.
        //!     IN      dParameter: The value of the parameter of the rail curve.
        //!     IN      pOptPointClass: The object whereto the rail, if any, is anchored.
        //!
        public void SetUpRailPoint(int lRailIndex, int lEndIndex, double dParameter, IwPointClass pOptPointClass)
        {
            // Requires the surface.
            IwBSplineSurface surface = FilletSurface;
            IwAssert.NotNull(surface);

            // The surface domain gives the rail's V value.
            IwExtent2d bounds = surface.NaturalUVDomain;
            // Corner selection uses the end index as the U fraction and the rail index as the V
            // fraction, so rail 0 lands on minimum V and rail 1 on maximum V.
            IwVector2d uvPoint = new IwVector2d(bounds.Evaluate(lEndIndex, lRailIndex));
            // U is then replaced by the rail parameter: on domain [0, 1] by [2, 5], rail 1 with
            // parameter 0.3 gives (0.3, 5).
            uvPoint.x = dParameter;

            // Same end selection as GetRailVertexuse.
            IwFilletVertexuse pFilletVertexUse = GetRailVertexuse(lRailIndex, lEndIndex);
            IwFilletVertex pFilletVertex = (IwFilletVertex) pFilletVertexUse.Vertex;

            // The rail curve must accept the same parameter, which holds when it was
            // reparameterized to match the surface.
            IwCurve pCurve3d = GetRail(lRailIndex).Curve;

            IwVector3d point3D = new IwVector3d();
            // The vertex point is the rail curve at the parameter.
            pCurve3d.EvaluatePoint(dParameter, out point3D);

            // Type is reset and then set from the point class.
            pFilletVertex.TypeOfVertex = IwFilletVertexType.IW_FV_UNKNOWN;
            pFilletVertex.CopyPointClass(pOptPointClass);
            // Edge class makes a rail-edgeuse crossing.
            if (pOptPointClass.PointClass == IwPointClassType.Edge)
            {
                pFilletVertex.TypeOfVertex = IwFilletVertexType.IW_FV_RAIL_X_EDGEUSE;
            }

            // Vertex class makes a rail-vertex crossing.
            if (pOptPointClass.PointClass == IwPointClassType.Vertex)
            {
                pFilletVertex.TypeOfVertex = IwFilletVertexType.IW_FV_RAIL_X_VERTEX;
            }

            // The vertex takes the rail point.
            pFilletVertex.Point = point3D;
            // The vertexuse takes the UV point.
            pFilletVertexUse.PointInUV = uvPoint;
            // Marked processed so later trimming uses this point.
            pFilletVertex.StatusOfVertex = IwFilStatus.Processed;
        }


        //!<  Divide a rail into subsegments.
        //!
        //!     IN      lRailIndex: which rail from this fillet geom object.
        //!     IN      lSegments: How many fillet subsegments are to be created.
        public void DivideAndCopyRail(int lRailIndex, int lSegments)
        {
            // At least two segments.
            IwAssert.IsTrue(lSegments > 1);
            IwFilletEdge procRail = GetRail(lRailIndex);

            // New vertices and edges go into the executive's pseudo brep.
            IwFilletBrep pPseudoBrep = FilletSolver.FilletExecutive.PseudoBrep;

            // Copy rails and extend.
            IwCurve procRail3DCurve = procRail.Curve;
            // The 3D and both UV curves of the first rail are copied whole to every new segment;
            // the caller trims them afterwards.
            IwEdgeuse procRailEU = procRail.PrimaryEdgeuse;
            // Fillet-side UV of the primary edgeuse.
            IwCurve procRailEU1Curve = procRailEU.UVTrimCurvePointer;
            IwCurve procRailEU2Curve = procRailEU.Mate.UVTrimCurvePointer;

            // lSegments minus one splits, each peeling a new segment off the current end.
            for (int i = 1; i < lSegments; ++i)
            {
                // Start and end vertex of the current segment.
                IwFilletVertex refRailStartVertex = (IwFilletVertex) procRail.Vertex;
                IwFilletVertex refRailEndVertex = (IwFilletVertex) procRail.GetOtherVertex(refRailStartVertex);
                // The mate edgeuse sits at the segment's end.
                IwEdgeuse pAttachedEU = procRail.PrimaryEdgeuse.Mate; // on the end of the previous segment.
                IwVertexuse pAttachedVertexUse = pAttachedEU.Vertexuse;


                // It must sit on the end vertex.
                if (pAttachedVertexUse.Vertex != refRailEndVertex)
                {
                    IwAssert.Fails();
                }


                // A closed segment's mate must be opposite-oriented.
                if (refRailStartVertex == refRailEndVertex)
                {
                    if (pAttachedEU.Orientation != IwOrientationType.OppositeOrientation)
                    {
                        IwAssert.Fails();
                    }
                }

                // The mate's vertexuse moves from the old end vertex to a new vertex, so the
                // current segment now ends there.
                refRailEndVertex.Remove(pAttachedVertexUse);
                // The new vertex lives in the pseudo brep.
                IwFilletVertex pNewFilletVertex = new IwFilletVertex(pPseudoBrep, null);
                pNewFilletVertex.PostInsert(pAttachedVertexUse);

                IwFilletEdge refNewRail = null;
                // The new segment runs from the new vertex to the old end vertex.
                IwFilletEdge.MakeFilletEdge(pPseudoBrep, pNewFilletVertex, refRailEndVertex, out refNewRail, null);

                // It is a rail on the same original face.
                refNewRail.SetFilletEdgeType(IwFilletEdgeType.IW_FE_RAIL);
                refNewRail.SetOriginalFace(procRail.OriginalFace);
                IwCurve pNewAttachedCurve = null;
                // It gets a full copy of the original 3D curve.
                procRail3DCurve.Copy(out pNewAttachedCurve);
                refNewRail.Curve = pNewAttachedCurve;
                pNewAttachedCurve.SetOwner(refNewRail);

                // Same tolerance as the current segment.
                refNewRail.Tolerance = procRail.Tolerance;
                IwFilletEdgeuse pNewRailEdgeuse = (IwFilletEdgeuse) refNewRail.PrimaryEdgeuse;
                IwFilletEdgeuse pNewRailEdgeuseMate = (IwFilletEdgeuse) pNewRailEdgeuse.Mate;
                // The mate edgeuse is owned by this geom.
                pNewRailEdgeuseMate.FilletGeom = this;

                // Translate line to non-lines if required.
                if (procRailEU1Curve != null)
                {
                    IwCurve pNewRailEU1Curve = null;
                    // Line UV curves become NURBS; others are copied.
                    if (procRailEU1Curve is IwLine)
                    {
                        pNewRailEU1Curve = (procRailEU1Curve as IwLine).GetNURBS(false);
                    }
                    else
                    {
                        procRailEU1Curve.Copy(out pNewRailEU1Curve);
                    }

                    // Stored as a B-spline.
                    pNewRailEdgeuse.CurveUV = (IwBSplineCurve) pNewRailEU1Curve;
                }

                if (procRailEU2Curve != null)
                {
                    // The mate UV curve follows the same rule.
                    IwCurve pNewRailEU2Curve = null;
                    if (procRailEU2Curve is IwLine)
                    {
                        pNewRailEU2Curve = (procRailEU2Curve as IwLine).GetNURBS(false);
                    }
                    else
                    {
                        procRailEU2Curve.Copy(out pNewRailEU2Curve);
                    }

                    pNewRailEdgeuseMate.CurveUV = (IwBSplineCurve) pNewRailEU2Curve;
                }

                // Appended to the extra segments of the rail index.
                if (lRailIndex == 0)
                {
                    m_vOtherRails1.Add(refNewRail);
                }
                else
                {
                    m_vOtherRails2.Add(refNewRail);
                }

                // The next split acts on the new segment, so segments form an ordered chain.
                procRail = refNewRail;
            }
        }


        //!<  Split a fillet geom's topology into two fillet geoms.
        //!
        //!     IN      eNewGeomType:         Type of fillet to create for the
        //!                                  new fillet to the side.
        //!     OUT     rpNewFilletGeom:      Ptr to the new fillet geom created
        //!                                  during the topology split operation.
        //!
        public void TopologySplit(IwFilletGeomType eNewGeomType, out IwFilletGeom rpNewFilletGeom)
        {
            // The new geom shares this solver.
            rpNewFilletGeom = new IwFilletGeom(m_pFilletSolver, eNewGeomType);

            // Topology is built in the pseudo brep.
            IwFilletBrep psPseudoBrep = m_pFilletSolver.FilletExecutive.PseudoBrep;

            // One fresh vertex per rail marks the split.
            IwFilletVertex[] pNewVerts1 = new IwFilletVertex[2];

            IwFilletVertex[] pOldVert2s = new IwFilletVertex[2];
            IwFilletVertex[] pNewVert2s = new IwFilletVertex[2];
            // Each rail is split at the far end of its last segment.
            for (int i = 0; i < 2; i++)
            {
                // The main rail is used when there are no extra segments.
                IwFilletEdge refLastOtherRail = GetRail(i);
                if (i == 0)
                {
                    // The last extra segment of rail 0.
                    if (m_vOtherRails1.Size > 0)
                        refLastOtherRail = m_vOtherRails1.LastElement;
                }

                if (i == 1)
                {
                    if (m_vOtherRails2.Size > 0)
                        refLastOtherRail = m_vOtherRails2.LastElement;
                }

                // Start vertex and far end of that segment.
                pOldVert2s[i] = (IwFilletVertex) refLastOtherRail.Vertex;
                // The far end is the split point.
                pNewVert2s[i] = (IwFilletVertex) refLastOtherRail.GetOtherVertex(pOldVert2s[i]);

                // Find the vertexuse owned by the original fillet at the rail end.
                IwFilletVertexuse pVU = pNewVert2s[i].GetVUAtRailEnd(this, null);
                // A vertexuse at the rail end owned by this geom must exist.
                IwAssert.NotNull(pVU);
                IwFilletEdgeuse pEUForOrientation = (IwFilletEdgeuse) pVU.Edgeuse;
                // It must sit on an opposite-oriented edgeuse; otherwise the next candidate after
                // it is taken.
                if (pEUForOrientation.Orientation != IwOrientationType.OppositeOrientation)
                {
                    // Second search from the first vertexuse.
                    pVU = pNewVert2s[i].GetVUAtRailEnd(this, pVU);
                    IwAssert.NotNull(pVU);
                    pEUForOrientation = (IwFilletEdgeuse) pVU.Edgeuse;
                }

                // Fresh vertex.
                pNewVerts1[i] = new IwFilletVertex(psPseudoBrep, null);

                // Rip the edgeuse off of the old curve and put down a new curve for the original fillet.
                refLastOtherRail.Remove(pEUForOrientation);
                // The detached edgeuse's UV curve is kept for the replacement edgeuse.
                IwCurve pCurveUV = pEUForOrientation.UVTrimCurvePointer;
                // Cleared before it moves.
                pEUForOrientation.CurveUV = null;
                IwFilletEdgeuse pNEU = null;
                // The replacement edgeuse sits on the same rail segment at the fresh vertex,
                // opposite-oriented.
                MakeRailEdgeuse(psPseudoBrep, i, pNewVerts1[i], out pNEU,
                                IwOrientationType.OppositeOrientation, refLastOtherRail);
                // It takes over the UV curve.
                pNEU.CurveUV = pCurveUV;

                // New fillet geometry's new topology.
                rpNewFilletGeom.MakeRailEdgeuse(psPseudoBrep, i, pNewVerts1[i], out pNEU,
                                                IwOrientationType.SameOrientation, null);
                // The new geom's rail edge, created with a same-oriented edgeuse at the fresh
                // vertex.
                IwFilletEdge refPN = (IwFilletEdge) pNEU.Edge;
                // The detached edgeuse joins it and is owned by the new geom.
                refPN.PostInsert(pEUForOrientation);
                pEUForOrientation.FilletGeom = rpNewFilletGeom;

                int foundRef;
                // It leaves this geom's referenced list.
                if (m_vRefEUs.FindElement(pEUForOrientation, out foundRef))
                {
                    m_vRefEUs.RemoveAt(foundRef);
                }

                // Typed as a rail on the same original face.
                refPN.SetFilletEdgeType(IwFilletEdgeType.IW_FE_RAIL);
                refPN.SetOriginalFace(refLastOtherRail.OriginalFace);

                // Rail i of the new geom.
                rpNewFilletGeom.SetRail(i, refPN);
            }

            // new blend geom's vertices.
            pNewVerts1[0].TypeOfVertex = IwFilletVertexType.IW_FV_RAIL_END;
            // Both fresh vertices are rail ends.
            pNewVerts1[1].TypeOfVertex = IwFilletVertexType.IW_FV_RAIL_END;
            IwFilletEdge refNewFESideWall = null;
            // A cross-section edge joins the fresh vertices.
            IwFilletEdge.MakeFilletEdge(psPseudoBrep, pNewVerts1[0], pNewVerts1[1], out refNewFESideWall, null);
            refNewFESideWall.SetFilletEdgeType(IwFilletEdgeType.IW_FE_CROSS_SECTION);
            IwFilletEdgeuse refSideEUSide1 = (IwFilletEdgeuse) refNewFESideWall.PrimaryEdgeuse;
            IwFilletEdgeuse refSideEUSide2 = (IwFilletEdgeuse) refSideEUSide1.Mate;
            IwFilletGeom pAssignMe1, pAssignMe2;
            // For blends and tangent rollovers the primary side goes to the new geom and the mate
            // to this one; otherwise the reverse.
            if (FilletGeomType == IwFilletGeomType.IW_FG_BLENDS ||
                FilletGeomType == IwFilletGeomType.IW_FG_TANGENT_ROLLOVER)
            {
                pAssignMe1 = rpNewFilletGeom;
                pAssignMe2 = this;
            }
            else
            {
                pAssignMe1 = this;
                pAssignMe2 = rpNewFilletGeom;
            }

            // The primary side edgeuse belongs to pAssignMe1.
            refSideEUSide1.FilletGeom = pAssignMe1;
            // That geom records the edge.
            pAssignMe1.m_vEdges.Add(refNewFESideWall);
            // The other geom records the mate as a side edgeuse.
            pAssignMe2.AddSideFilletEdgeuse(refSideEUSide2);
            // The fresh vertices belong to pAssignMe1.
            pAssignMe1.m_vVertices.Add(pNewVerts1[0]);
            pAssignMe1.m_vVertices.Add(pNewVerts1[1]);


            // Add cliff tracking as required for the new fillet.
            IwVertex refClFV = FilletSolver.GetVertex(1);
            // Solver vertex 1 is required.
            IwAssert.NotNull(refClFV);
            // The corner at that vertex.
            IwFilletCorner refClFC = FilletSolver.FilletExecutive.GetFilletCornerOfVertex(refClFV);
            IwFilletCornerType eCornerType = refClFC.CornerType;

            // Move the referenced edgeuses of the cliff corner to the new fillet.
            for (int i = m_vRefEUs.Size - 1; i >= 0; --i)
            {
                // Walked backwards so RemoveAt keeps unvisited indices valid.
                IwFilletEdgeuse pEU = m_vRefEUs[i];

                // Each referenced edgeuse must have an owner.
                IwAssert.NotNull(pEU.FilletGeom);

                IwFilletEdge pFE = (IwFilletEdge) pEU.Edge;
                if (pFE != null)
                {
                    IwFilletCorner pFC = pFE.FilletCorner;
                    // Only edgeuses on the cliff corner move.
                    if (pFC == refClFC)
                    {
                        // For closed N by 1 and 1 by 1 corners, primary edgeuses stay.
                        if (eCornerType == IwFilletCornerType.IW_FCR_N_x_1_CLOSED ||
                            eCornerType == IwFilletCornerType.IW_FCR_1_x_1)
                        {
                            if (pEU == pFE.PrimaryEdgeuse)
                                continue;
                        }

                        // Assign over the referenced geometry.
                        pEU.FilletGeom = rpNewFilletGeom;
                        // UV curves on both sides are cleared when present.
                        if (pEU.UVTrimCurvePointer != null)
                        {
                            pEU.CurveUV = null;
                        }

                        // Mate's UV is cleared too.
                        IwFilletEdgeuse pMF = (IwFilletEdgeuse) pEU.Mate;
                        if (pMF.UVTrimCurvePointer != null)
                        {
                            pMF.CurveUV = null;
                        }

                        // Removed from this geom's referenced list.
                        m_vRefEUs.RemoveAt(i);

                        int foundSide;
                        // And from its side list if present.
                        if (m_vSideEUs.FindElement(pEU, out foundSide))
                        {
                            m_vSideEUs.RemoveAt(foundSide);
                        }
                    }
                }
            }
        }

        //!<  Trim both rails of a cliff to a rolling ball fillet.
        public void TrimCliffRails()
        {
            // Only cliff rollovers.
            if (FilletGeomType != IwFilletGeomType.IW_FG_CLIFF_ROLLOVER)
            {
                IwAssert.Fails();
            }

            // Tolerances for point tests and intersections.
            double appTol = m_pFilletSolver.ApproximationTol;
            double angTol = m_pFilletSolver.AngleTolerance;

            IwBSplineSurface fSurface = m_pFilletSurface;
            IwAssert.NotNull(fSurface);
            // The surface domain gives the rail's V boundary.
            IwExtent2d extentUV = fSurface.NaturalUVDomain;


            // Each rail is rebuilt from copies, and its original curves are released at the end
            // unless a closed segment still uses them.
            for (int i = 0; i < 2; i++)
            {
                IwCurve rail = m_vRails[i].Curve;
                IwAssert.NotNull(rail);

                // Disposal flags.
                bool bDisposeRail = true;
                IwExtent1d myIntv = rail.NaturalInterval;

                IwFilletEdgeuse pFuse = (IwFilletEdgeuse) m_vRails[i].PrimaryEdgeuse;
                // The primary UV curve is cleared.
                if (pFuse.UVTrimCurvePointer != null)
                {
                    pFuse.CurveUV = null;
                }

                IwVector3d pt3D = new IwVector3d();
                IwVector3d pt3DS = new IwVector3d();

                // The fraction 0.34567 of the interval is the test point.
                double dParam = myIntv.Evaluate(.34567);
                rail.EvaluatePoint(dParam, out pt3D);
                IwVector2d uvPoint = new IwVector2d(dParam, extentUV.Min.y);
                // Compared first with minimum V.
                fSurface.EvaluatePoint(uvPoint, out pt3DS);

                // Beyond tolerance, maximum V is tried; beyond again asserts. uvPoint.y ends at
                // the matching V.
                if (pt3D.DistanceBetween(pt3DS) > appTol)
                {
                    // Maximum V.
                    uvPoint.y = extentUV.Max.y;
                    fSurface.EvaluatePoint(uvPoint, out pt3DS);
                    if (pt3D.DistanceBetween(pt3DS) > appTol)
                    {
                        IwAssert.Fails();
                    }
                }

                // A UV line over the rail interval at that V.
                IwVector2d uFilSt = new IwVector2d(myIntv.Min, uvPoint.y);
                IwVector2d uFilEn = new IwVector2d(myIntv.Max, uvPoint.y);

                IwCurve newCrossUV = null;
                // The straight UV line.
                IwCurve.CreateLineSegment(2, true,
                                          new IwVector3d(uFilSt),
                                          new IwVector3d(uFilEn),
                                          out newCrossUV);
                IwAssert.NotNull(newCrossUV);
                // Reparameterized to the rail interval.
                newCrossUV.EditParameterization(myIntv);

                // The primary edgeuse takes it.
                pFuse.CurveUV = newCrossUV;

                // Released later unless a closed segment keeps it.
                bool bDisposeCrossUV = true;
                IwCurve mateUVTrimCurve = pFuse.Mate.UVTrimCurvePointer;
                // The mate's UV curve is released later only if present.
                bool bDisposeMateUV = mateUVTrimCurve != null;

                // Main rail then its extra segments.
                IwTArray<IwFilletEdge> procRails = new IwTArray<IwFilletEdge>();
                procRails.Add(m_vRails[i]);
                if (i == 0)
                {
                    int nRails1 = procRails.Append(m_vOtherRails1);
                }
                else
                {
                    int nRails2 = procRails.Append(m_vOtherRails2);
                }

                // Each segment is recomputed or trimmed.
                for (int nRail = 0; nRail < procRails.Size; nRail++)
                {
                    IwFilletEdge procRail = procRails[nRail];
                    IwFilletEdgeuse procEU = (IwFilletEdgeuse) procRail.PrimaryEdgeuse;
                    IwFilletEdgeuse procMateEU = (IwFilletEdgeuse) procEU.Mate;
                    // Its two end vertices.
                    IwFilletVertex startVertex = (IwFilletVertex) procRail.Vertex;
                    IwFilletVertex endVertex = (IwFilletVertex) procRail.GetOtherVertex(startVertex);

                    // Unprocessed cliff-rail-edge vertices are computed from the fillet surface.
                    if (!startVertex.IsProcessed())
                    {
                        // Only that vertex type.
                        if (startVertex.TypeOfVertex == IwFilletVertexType.IW_FV_CLIFF_RAIL_X_EDGE)
                        {
                            startVertex.CalcCliffRailIntEdge(fSurface, appTol);
                        }
                    }

                    if (!endVertex.IsProcessed())
                    {
                        if (endVertex.TypeOfVertex == IwFilletVertexType.IW_FV_CLIFF_RAIL_X_EDGE)
                        {
                            endVertex.CalcCliffRailIntEdge(fSurface, appTol);
                        }
                    }

                    IwVector3d startPoint = startVertex.Point;
                    IwVector3d endPoint = endVertex.Point;

                    IwFilletEdgeType edgeType = procRail.FilletEdgeType;
                    // Cliff rails are replaced by an intersection with the neighbour surface.
                    if (edgeType == IwFilletEdgeType.IW_FE_CLIFF_RAIL)
                    {
                        // The neighbour geom comes from the edgeuse whose vertexuse sits at the
                        // start vertex.
                        IwFilletGeom neighbourGeom = procEU.FilletGeom;
                        // Otherwise from the mate.
                        if (procEU.Vertexuse.Vertex != startVertex)
                        {
                            neighbourGeom = procMateEU.FilletGeom;
                        }

                        // A neighbour other than this geom supplies its fillet surface; otherwise
                        // the original face surface.
                        IwBSplineSurface otherSurface = null;
                        if (neighbourGeom != null && neighbourGeom != this)
                        {
                            otherSurface = neighbourGeom.FilletSurface;
                        }
                        else
                        {
                            // Cast to B-spline.
                            otherSurface = (IwBSplineSurface) procRail.OriginalFace.Surface;
                        }

                        IwAssert.NotNull(otherSurface);

                        IwCurve cliff3DCurve = null;
                        IwCurve cliffUVCurve = null;
                        IwCurve otherUVCurve = null;
                        // Seed from start to end.
                        IwVector3d seedVector = endPoint - startPoint;
                        // Intersects the fillet surface with the neighbour surface.
                        IwFilletEdge.my_srf_srf_intersection(startVertex, endVertex, seedVector,
                                                             fSurface, otherSurface, appTol, angTol,
                                                             out cliff3DCurve, out cliffUVCurve, out otherUVCurve,
                                                             false);
                        IwAssert.NotNull(cliff3DCurve);

                        // The segment takes the intersection curve.
                        procRail.Curve = cliff3DCurve;
                        cliff3DCurve.SetOwner(procRail);
                        procRail.Interval = cliff3DCurve.NaturalInterval;
                        // Primary takes the intersection's UV curve and the mate's UV is cleared.
                        procEU.CurveUV = cliffUVCurve;
                        // Cleared.
                        procMateEU.CurveUV = null;
                    }
                    else if (edgeType == IwFilletEdgeType.IW_FE_RAIL)
                    {
                        // A closed segment keeps the shared curves, so nothing is released.
                        if (startVertex == endVertex)
                        {
                            bDisposeRail = false;
                            bDisposeCrossUV = false;
                            bDisposeMateUV = false;
                        }
                        else
                        {
                            // Trim bounds default to the whole rail interval.
                            IwExtent1d trimIntv = myIntv;
                            bool bFound;
                            // Bounds for processed ends.
                            double lowerTrim = trimIntv.Min;
                            double upperTrim = trimIntv.Max;
                            double dDist;
                            double dTol = m_pFilletSolver.ApproximationTol;

                            // A processed start vertex sets the lower bound by projection.
                            if (startVertex.IsProcessed())
                            {
                                try
                                {
                                    // DropPoint finds the parameter nearest the start point.
                                    rail.DropPoint(trimIntv, startPoint, null, dTol, null,
                                                   out bFound, out lowerTrim, out dDist);
                                    // No projection asserts.
                                    if (!bFound)
                                    {
                                        IwAssert.Fails();
                                    }
                                }
                                catch
                                {
                                    IwAssert.Fails();
                                }
                            }

                            // A processed end vertex sets the upper bound from all minimizing
                            // parameters.
                            if (endVertex.IsProcessed())
                            {
                                IwSolutionArray pResults = new IwSolutionArray(8);
                                // All minima near the end point.
                                rail.GlobalPointSolve(trimIntv, IwSolverOperationType.Minimize, endPoint, dTol, null,
                                                      null, IwSolutionRequestedType.All, pResults);

                                // One solution is used directly; with two, the second is used.
                                switch (pResults.Size)
                                {
                                    case 1:
                                        upperTrim = pResults[0].m_vStart[0];
                                        break;
                                    // Second solution.
                                    case 2:
                                        upperTrim = pResults[1].m_vStart[0];
                                        break;
                                    default:
                                        IwAssert.Fails();
                                        break;
                                }
                            }

                            // Reversed bounds assert.
                            if (lowerTrim > upperTrim)
                            {
                                IwAssert.Fails();
                            }

                            // Both bounds are set.
                            trimIntv.SetMinMax(lowerTrim, upperTrim);

                            IwCurve trimmedRail = null;
                            // A trimmed copy becomes the rail curve.
                            rail.Copy(out trimmedRail);
                            trimmedRail.Trim(ref trimIntv);

                            // The segment owns the copy.
                            procRail.Curve = trimmedRail;
                            trimmedRail.SetOwner(procRail);
                            procRail.Interval = trimIntv;

                            // The UV line is copied and trimmed the same way.
                            IwCurve trimmedUV = null;
                            newCrossUV.Copy(out trimmedUV);
                            trimmedUV.Trim(ref trimIntv);
                            // Lines become NURBS before the cast.
                            if (trimmedUV is IwLine)
                            {
                                IwBSplineCurve nurbsUV = (trimmedUV as IwLine).GetNURBS(false);
                                IwAssert.NotNull(nurbsUV);
                                trimmedUV = nurbsUV;
                            }

                            procEU.CurveUV = (IwBSplineCurve) trimmedUV;

                            // The mate UV is trimmed too.
                            if (mateUVTrimCurve != null)
                            {
                                IwCurve trimmedMateUV = null;
                                mateUVTrimCurve.Copy(out trimmedMateUV);
                                trimmedMateUV.Trim(ref trimIntv);
                                if (trimmedMateUV is IwLine)
                                {
                                    IwBSplineCurve nurbsMateUV = (trimmedMateUV as IwLine).GetNURBS(false);
                                    IwAssert.NotNull(nurbsMateUV);
                                    trimmedMateUV = nurbsMateUV;
                                }

                                procMateEU.CurveUV = (IwBSplineCurve) trimmedMateUV;
                            }
                        }
                    }
                }

                // The original rail curve is released unless a closed segment kept it.
                if (bDisposeRail)
                {
                    rail.Dispose();
                }

                // Released unless kept.
                if (bDisposeCrossUV)
                {
                    newCrossUV.Dispose();
                }

                // Released only when the mate had one and it was not kept.
                if (bDisposeMateUV)
                {
                    mateUVTrimCurve.Dispose();
                }
            }
        }

        //!<  Trim both rails of one side of the fillet.
        public void TrimRailCurves()
        {
            // Cliff rollovers use their own method.
            if (FilletGeomType == IwFilletGeomType.IW_FG_CLIFF_ROLLOVER)
            {
                TrimCliffRails();
                return;
            }

            // Requires the surface.
            IwAssert.NotNull(m_pFilletSurface);
            IwExtent2d extentUV = m_pFilletSurface.NaturalUVDomain;
            // Tolerance for the tests and solves.
            double dTolSave = m_pFilletSolver.ApproximationTol;


            // Each rail is trimmed to its processed end points.
            for (int i = 0; i < 2; i++)
            {
                IwFilletEdge pFEGoingAway = GetRail(i);
                // Primary edgeuse and mate give the two ends.
                IwFilletEdgeuse pPrimaryEU = (IwFilletEdgeuse) pFEGoingAway.PrimaryEdgeuse;
                IwFilletEdgeuse pOtherEU = (IwFilletEdgeuse) pPrimaryEU.Mate;
                IwFilletVertexuse pPrimaryVU = (IwFilletVertexuse) pPrimaryEU.Vertexuse;
                IwFilletVertexuse pOtherVU = (IwFilletVertexuse) pOtherEU.Vertexuse;
                IwFilletVertex pPrimaryVert = (IwFilletVertex) pPrimaryVU.Vertex;
                IwFilletVertex pOtherVert = (IwFilletVertex) pOtherVU.Vertex;

                // Corner points, if processed.
                IwVector3d pt3DP = new IwVector3d(-1000.0, 9999.0, 2000.0);
                // Two distinct fixed points stand in for unprocessed vertices, so the distance
                // test below exceeds tolerance unless both vertices are processed and coincide.
                if (pPrimaryVert.IsProcessed())
                    pt3DP = pPrimaryVert.Point;
                // Second placeholder.
                IwVector3d pt3DO = new IwVector3d(3456.0, 8901.0, 4521.0);
                if (pOtherVert.IsProcessed())
                    pt3DO = pOtherVert.Point;


                // Treated as a B-spline.
                IwBSplineCurve r3EC = (IwBSplineCurve) pFEGoingAway.Curve;
                IwAssert.NotNull(r3EC);

                // Rail interval.
                IwExtent1d myLimit = r3EC.NaturalInterval;

                // The rail's UV curve on the fillet surface.
                IwCurve pCrvtr = null;

                IwVector3d ptCntr;
                IwVector3d pSstr;
                IwVector3d pSend;

                // Test parameter.
                double dvParam = myLimit.Evaluate(.34567);
                r3EC.EvaluatePoint(dvParam, out ptCntr);
                // Surface points at minimum and maximum V.
                IwVector2d uvStart = new IwVector2d(dvParam, extentUV.Min.y);
                m_pFilletSurface.EvaluatePoint(uvStart, out pSstr);
                IwVector2d uvEnd = new IwVector2d(dvParam, extentUV.Max.y);
                m_pFilletSurface.EvaluatePoint(uvEnd, out pSend);

                // The nearer boundary gives the corner V: distances 0.2 and 0.001 select maximum
                // V.
                double dLowCrnrUV = uvStart.y;

                // Distances to both boundaries.
                double dDist1 = ptCntr.DistanceBetween(pSstr);
                double dDist2 = ptCntr.DistanceBetween(pSend);

                // Nearer one wins.
                if (dDist1 > dDist2)
                {
                    dDist1 = dDist2;
                    dLowCrnrUV = uvEnd.y;
                }

                // A rail off both boundaries is projected onto the surface.
                if (dDist1 > dTolSave)
                {
                    // hard pull.
                    IwAssert.Fails();
                    IwFilletGeomType filType = FilletGeomType;

                    double dResultTol;
                    double dFirstCurveParam;
                    IwTArray<IwCurve> pCurves = new IwTArray<IwCurve>();

                    // DropCurve produces the UV curve.
                    int pointInversionError = m_pFilletSurface.DropCurve(m_pFilletSurface.NaturalUVDomain,
                                                                         r3EC, r3EC.NaturalInterval, dTolSave,
                                                                         out dResultTol, out dFirstCurveParam,
                                                                         pCurves);
                    // First projected curve is used.
                    if (pCurves.Size > 0)
                    {
                        pCrvtr = pCurves[0];
                        pCurves.RemoveAt(0, 1);
                    }
                }

                // Cross-sections, start and end.
                IwVector2d uFilSt = new IwVector2d(myLimit.Min, dLowCrnrUV);
                // End of the UV line.
                IwVector2d uFilEn = new IwVector2d(myLimit.Max, dLowCrnrUV);

                // Previous UV curve.
                IwCurve newCrossUV = pPrimaryEU.UVTrimCurvePointer;
                // Without a projection, a UV line at the corner V is used.
                if (pCrvtr == null)
                {
                    IwCurve.CreateLineSegment(2, true,
                                              new IwVector3d(uFilSt), new IwVector3d(uFilEn),
                                              out pCrvtr);
                    IwAssert.NotNull(pCrvtr);
                    // Reparameterized to the rail interval.
                    pCrvtr.EditParameterization(myLimit);
                }

                // Primary takes the UV curve.
                pPrimaryEU.CurveUV = pCrvtr;

                // Untrimmed bounds.
                double dStart = myLimit.Min;
                double dCurveEnd = myLimit.Max;

                // Distinct end points trim the rail to their parameters.
                if (pt3DP.DistanceBetween(pt3DO) > dTolSave)
                {
                    // A processed start gives the lower bound.
                    if (pPrimaryVert.IsProcessed())
                    {
                        // Up to 8 solutions.
                        IwSolutionArray pIntersections = new IwSolutionArray(8);
                        r3EC.GlobalPointSolve(myLimit,
                                              IwSolverOperationType.Minimize,
                                              pt3DP, dTolSave, null, null,
                                              IwSolutionRequestedType.All,
                                              pIntersections);

                        // More than two solutions retries with a hundredth of the tolerance.
                        if (pIntersections.Size > 2)
                        {
                            r3EC.GlobalPointSolve(myLimit,
                                                  IwSolverOperationType.Minimize,
                                                  pt3DP, dTolSave / 100.0, null, null,
                                                  IwSolutionRequestedType.All,
                                                  pIntersections);
                        }

                        // No solution asserts.
                        if (pIntersections.Size == 0)
                        {
                            IwAssert.Fails();
                        }

                        // Smallest parameter is the start.
                        IwSolution pSoln = pIntersections[0];
                        dStart = pSoln.m_vStart[0];


                        // Scan for the minimum.
                        for (int s = 1; s < pIntersections.Size; s++)
                        {
                            pSoln = pIntersections[s];
                            double dOvarParam = pSoln.m_vStart[0];
                            if (dStart > dOvarParam)
                            {
                                dStart = dOvarParam;
                            }
                        }

                        // The start UV point moves to the new bound at the corner V.
                        if (pCrvtr != null)
                        {
                            uFilSt = new IwVector2d(dStart, dLowCrnrUV);
                            pPrimaryVU.PointInUV = uFilSt;
                        }
                    }

                    // A processed end gives the upper bound.
                    if (pOtherVert.IsProcessed())
                    {
                        // Same solve for the end point.
                        IwSolutionArray pResults2 = new IwSolutionArray(8);
                        r3EC.GlobalPointSolve(myLimit, IwSolverOperationType.Minimize, pt3DO, dTolSave, null, null,
                                              IwSolutionRequestedType.All, pResults2);

                        // Same retry.
                        if (pResults2.Size > 2)
                        {
                            r3EC.GlobalPointSolve(myLimit, IwSolverOperationType.Minimize, pt3DO, dTolSave / 100.0, null,
                                                  null,
                                                  IwSolutionRequestedType.All, pResults2);
                        }

                        if (pResults2.Size == 0)
                        {
                            IwAssert.Fails();
                        }

                        IwSolution pSoln = pResults2[0];
                        // Largest parameter is the end.
                        dCurveEnd = pSoln.m_vStart[0];

                        // Scan for the maximum.
                        for (int s = 1; s < pResults2.Size; s++)
                        {
                            pSoln = pResults2[s];
                            double dOvarParam = pSoln.m_vStart[0];

                            if (dCurveEnd < dOvarParam)
                            {
                                dCurveEnd = dOvarParam;
                            }
                        }

                        // The end UV point moves.
                        if (pCrvtr != null)
                        {
                            IwVector2d pNearEnd = new IwVector2d(dCurveEnd, dLowCrnrUV);
                            pOtherVU.PointInUV = pNearEnd;
                        }
                    }

                    // Swapped to keep bounds ordered.
                    if (dStart > dCurveEnd)
                    {
                        IwMath.Swap(ref dStart, ref dCurveEnd);
                    }

                    // New interval.
                    myLimit.SetMinMax(dStart, dCurveEnd);

                    // The rail, the mate UV and the primary UV are trimmed to the same interval.
                    try
                    {
                        r3EC.Trim(ref myLimit);
                        // The rail edge spans only the trimmed curve.
                        pFEGoingAway.Interval = myLimit;


                        // UV curves follow.
                        if (pCrvtr != null)
                        {
                            IwCurve pBCrv = pOtherEU.UVTrimCurvePointer;
                            // Mate UV is trimmed when present.
                            if (pBCrv != null)
                            {
                                try
                                {
                                    pBCrv.Trim(ref myLimit);
                                }
                                catch
                                {
                                    IwAssert.Fails();
                                }
                            }

                            try
                            {
                                pCrvtr.Trim(ref myLimit);
                            }
                            catch
                            {
                                IwAssert.Fails();
                            }
                        }
                    }
                    catch
                    {
                    }
                }
                else if (!r3EC.IsClosed(myLimit, dTolSave))
                {
                    // Coincident ends on an open, non-degenerate rail are trimmed at its
                    // self-intersection.
                    if (!r3EC.IsDegenerate())
                    {
                        // Up to 10 results.
                        IwSolutionArray pSelfIntersections = new IwSolutionArray(10);
                        // Self-intersections within ten times the tolerance.
                        r3EC.GlobalCurveSelfIntersect(myLimit, dTolSave * 10.0, pSelfIntersections);
                        // Only a single crossing trims.
                        if (pSelfIntersections.Size == 1)
                        {
                            IwSolution pSoln = pSelfIntersections[0];
                            dStart = pSoln.m_vStart[0];
                            dCurveEnd = pSoln.m_vStart[1];
                            // Starts at one parameter and grows to include the other, so order
                            // does not matter: 0.8 and 0.2 give [0.2, 0.8].
                            myLimit.SetMinMax(dStart, dStart);
                            myLimit.AddValue(dCurveEnd);
                            r3EC.Trim(ref myLimit);
                            pFEGoingAway.Interval = myLimit;

                            // UV curves follow.
                            if (pCrvtr != null)
                            {
                                IwCurve pBCrv = pOtherEU.UVTrimCurvePointer;
                                if (pBCrv != null)
                                {
                                    pBCrv.Trim(ref myLimit);
                                }

                                pCrvtr.Trim(ref myLimit);
                            }
                        }
                    }
                }
            }
        }

        //!<  Trims the original surfaces topologically.
        //!
        //!     OUT     rFilletBrepFacesKept:   Original surfaces left in original model.
        //!     OUT     rOriginalFacesDelete:   Original surfaces to be removed from original model.
        //!
        public void TrimOriginalSurfaces(IwTArray<IwFace> rFilletBrepFacesKept, IwTArray<IwFace> rOriginalFacesDelete)
        {
            // Solver and intersector.
            IwFilletSolver pSolver = m_pFilletSolver;
            // Maps fillet brep edges to original edges.
            IwTopologyIntersector pInt = pSolver.FilletExecutive.TopologyIntersector;
            IwTArray<IwFace> pOriginalFaces = new IwTArray<IwFace>();
            IwTArray<IwFace> pDeleteFaces = new IwTArray<IwFace>();
            IwTArray<IwFace> pFaces = new IwTArray<IwFace>();
            // The fillet surface.
            IwBSplineSurface pFilletSurface = FilletSurface;

            IwTArray<IwFace> pSurfaceFacesInFillet = new IwTArray<IwFace>(); // All faces that share the fillet srf
            // Faces sharing the fillet surface.
            IwBrep.GetFacesOfSurface(pFilletSurface, pSurfaceFacesInFillet);
            // Set when a deletion set reaches the radial face; then nothing is deleted.
            bool bTangentEdge = false;

            // Each side.
            for (int nSRF = 0; nSRF < 2; nSRF++)
            {
                IwTArray<IwFilletEdge> procRails = new IwTArray<IwFilletEdge>();
                procRails.Add(m_vRails[nSRF]);
                int nRails = 0;
                if (nSRF == 0)
                {
                    nRails = procRails.Append(m_vOtherRails1);
                }
                else
                {
                    nRails = procRails.Append(m_vOtherRails2);
                }

                // Store the surface of the current rail
                IwSurface pSurface = null;
                // The rail's original face surface filters edgeuses below.
                IwFace pRailFace = m_vRails[nSRF].OriginalFace;
                if (pRailFace != null)
                {
                    pSurface = pRailFace.Surface;
                }

                // Each segment.
                for (int nRail = 0; nRail < procRails.Size; nRail++)
                {
                    IwFilletEdge pFilEdge = procRails[nRail];
                    // Only rails.
                    if (pFilEdge.FilletEdgeType != IwFilletEdgeType.IW_FE_RAIL)
                        continue;

                    // Its fillet brep edge.
                    IwEdge pFilEdgeBodyEdge = pFilEdge.GetFilletBrepEdge();
                    if (pFilEdgeBodyEdge == null)
                        continue;

                    // The mapped original edge.
                    IwEdge pActualEdge = (IwEdge) pInt.GetBrep(pFilEdgeBodyEdge);
                    // Not mapped: try a composite owner's member edges.
                    if (pActualEdge == null)
                    {
                        IwCurve pFETestCurve = pFilEdgeBodyEdge.Curve;
                        IwAssert.NotNull(pFETestCurve);
                        // An edge owning its own curve is skipped.
                        if (pFETestCurve.Owner == pFilEdgeBodyEdge)
                            continue;

                        // The owner is a composite edge.
                        IwCEdge pCEdge = (IwCEdge) pFETestCurve.Owner;
                        IwTArray<IwEdge> manifoldCurveEdges = new IwTArray<IwEdge>();
                        pCEdge.GetEdges(manifoldCurveEdges);

                        // The first mapped member wins.
                        for (int j = 0; j < manifoldCurveEdges.Size; j++)
                        {
                            IwEdge pCEdgeEdge = manifoldCurveEdges[j];
                            IwEdge mappedEdge = (IwEdge) pInt.GetBrep(pCEdgeEdge);
                            if (mappedEdge != null)
                            {
                                pFilEdgeBodyEdge = pCEdgeEdge;
                                pActualEdge = mappedEdge;
                                break;
                            }
                        }
                    }

                    // Only mapped edges.
                    if (pActualEdge != null)
                    {
                        // Faces on the original edge.
                        pActualEdge.GetFaces(pOriginalFaces);
                        // The fillet edge's primary edgeuse and face.
                        IwEdgeuse pActualEU = pFilEdgeBodyEdge.PrimaryEdgeuse;
                        IwFace pActualFace = pActualEU.Face;

                        // Collect all the faces connected to the actual face.
                        IwTopologyTraverser quickD = new IwTopologyTraverser();
                        // All connected faces are kept.
                        quickD.CollectFaces(pActualFace, pFaces);
                        for (int i = 0; i < pFaces.Size; ++i)
                        {
                            bool bAdded = rFilletBrepFacesKept.AddUnique(pFaces[i]);
                        }

                        // Only edges with two faces.
                        if (pOriginalFaces.Size == 2)
                        {
                            // Midpoint of the fillet edge.
                            IwExtent1d pActualIntv = pFilEdgeBodyEdge.Interval;
                            IwVector3d actualPoint = new IwVector3d();
                            IwVector3d actualEdgeuseNormal = new IwVector3d();
                            // Binormal at that midpoint.
                            pActualEU.EvaluateBinormal(pActualIntv.Evaluate(0.5), false, out actualPoint,
                                                       out actualEdgeuseNormal);

                            // The original edge curve.
                            IwCurve actualCurve = pActualEdge.Curve;
                            IwAssert.NotNull(actualCurve);
                            IwExtent1d actualCurveExtent = pActualEdge.Interval;

                            bool bPoint;
                            double dCurveParam;
                            double dDist;
                            // Parameter of the midpoint on the original edge.
                            actualCurve.DropPoint(actualCurveExtent,
                                                  actualPoint,
                                                  null,
                                                  pFilEdgeBodyEdge.Tolerance +
                                                  pActualEdge.Tolerance,
                                                  null,
                                                  out bPoint,
                                                  out dCurveParam, out dDist);
                            if (!bPoint)
                            {
                                IwAssert.Fails();
                            }

                            // Original edgeuses.
                            IwTArray<IwEdgeuse> actualEdgeuses = new IwTArray<IwEdgeuse>();
                            pActualEdge.GetEdgeuses(actualEdgeuses);
                            // Each is compared with the fillet binormal.
                            for (int j = 0; j < actualEdgeuses.Size; ++j)
                            {
                                IwEdgeuse pCurrentEU = actualEdgeuses[j];

                                // Only edgeuses on the rail's original surface.
                                IwSurface pTestSurf = pCurrentEU.Face.Surface;
                                // Skipped otherwise.
                                if (pSurface != null && pTestSurf != pSurface)
                                    continue;

                                IwVector3d curveBinormal = new IwVector3d();
                                IwVector3d testEUPoint = new IwVector3d();
                                // Binormal at the parameter.
                                pCurrentEU.EvaluateBinormal(dCurveParam, false, out testEUPoint, out curveBinormal);

                                // Reversed when the solver asks.
                                if (pSolver.ReverseTrimFlag)
                                {
                                    curveBinormal = -curveBinormal;
                                }

                                // Positive dot selects faces on the trimmed side.
                                if (actualEdgeuseNormal.Dot(curveBinormal) > 0.0)
                                {
                                    // Loop face and radial face.
                                    IwFace pLoopFace = pCurrentEU.Loopuse.Loop.Face;
                                    IwFace pRadialFace = pCurrentEU.Radial.Face;
                                    // Faces of the edge.
                                    IwTArray<IwFace> pFaces1 = new IwTArray<IwFace>();
                                    pActualEdge.GetFaces(pFaces1);
                                    // Only when not a single face.
                                    if (pFaces1.Size != 1)
                                    {
                                        // Faces connected to the loop face.
                                        IwTopologyTraverser quickDude = new IwTopologyTraverser();
                                        quickDude.CollectFaces(pLoopFace, pFaces);

                                        for (int k = 0; k < pFaces.Size; ++k)
                                        {
                                            // Reaching the radial face marks a tangent edge.
                                            if (pFaces[k] == pRadialFace)
                                            {
                                                bTangentEdge = true;
                                            }

                                            // Added and marked for deletion.
                                            bool bAdded = pDeleteFaces.AddUnique(pFaces[k]);
                                            pFaces[k].Mark();
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }


            // Deletion only when no tangent edge.
            if (!bTangentEdge)
            {
                // Unique adds.
                for (int j = 0, end = pDeleteFaces.Size; j < end; ++j)
                {
                    bool bAdded = rOriginalFacesDelete.AddUnique(pDeleteFaces[j]);
                }
            }
        }

        //!<  Convert a fillet geom to a string.
        //!
        public override string ToString()
        {
            // Type name in the text.
            return string.Format("Fillet geom {0}.", FilletGeomType);
        }

        //!<  Try to join two fillet vertices by IwCurves from their rails.
        //!
        //!     IN      pFilletGeom:    Current FG.
        //!     IN      pStartFV:       Vertex on first rail to start joining from.
        //!     IN      pEndFV:         Vertex on other fillet rail to start from.
        //!     IN      rSideEUs:       Side edgeuses available for joining.
        //!     IN      dMaxTol:        Max allowed distance between eventual joined vertices.
        //!     IN/OUT  r3DCurves:      In: Curves defined from other vtx.
        //!                             Out: All curves to complete vertex to close the gap.
        //!     IN/OUT  rUVCurves:      Same as r3DCurves with corresponding UV curves.
        //!     IN/OUT  rCurveOrients:  Same as r3DCurves with corresponding orientations.
        //!     OUT     rbMadeConnection: True if there is connections to the end of both rails.
        //!
        public static void JoinTwoFilletVertsByCurves(IwFilletGeom pFilletGeom,
                                                      IwVertex pStartFV, IwVertex pEndFV,
                                                      IwTArray<IwFilletEdgeuse> rSideEUs,
                                                      double dMaxTol,
                                                      IwTArray<IwCurve> r3DCurves,
                                                      IwTArray<IwCurve> rUVCurves,
                                                      IwTArray<IwOrientationType> rCurveOrients,
                                                      out bool rbMadeConnection)
        {
            // Surface and tolerance for the 3D check.
            IwBSplineSurface pFilletSurface = pFilletGeom.FilletSurface;
            // Solver tolerance.
            double dTol = pFilletGeom.FilletSolver.ApproximationTol;

            // False unless the walk reaches the end.
            rbMadeConnection = false;

            // UV mode only when every UV curve is set.
            bool bUseUVCurves = true;
            for (int nUV = 0; nUV < rUVCurves.Size && bUseUVCurves; nUV++)
            {
                if (rUVCurves[nUV] == null)
                {
                    bUseUVCurves = false;
                }
            }

            // The last curve's orientation picks its far end.
            IwOrientationType orientOfLastCurve = rCurveOrients.LastElement;

            // UV or 3D curve.
            IwCurve pCurve = null;
            IwVector3d pt3D = new IwVector3d();
            if (bUseUVCurves)
            {
                pCurve = rUVCurves.LastElement;
            }
            else
            {
                pCurve = r3DCurves.LastElement;
            }

            // Its interval.
            IwExtent1d curveProps3DInterval = pCurve.NaturalInterval;

            double dParam;
            // Same orientation ends at Max.
            if (orientOfLastCurve == IwOrientationType.SameOrientation)
            {
                dParam = curveProps3DInterval.Max;
            }
            else
            {
                dParam = curveProps3DInterval.Min;
            }

            // Current point; in UV mode this is a UV point.
            pCurve.EvaluatePoint(dParam, out pt3D);

            // Working copy so each side edgeuse is used once.
            IwTArray<IwFilletEdgeuse> pSide2SideEUs = new IwTArray<IwFilletEdgeuse>();
            int nSide2SideEUs = pSide2SideEUs.Append(rSideEUs);

            // Walk starts here.
            IwVertex pCurrentFilRailVertex = pStartFV;

            // Stops when no edge continues.
            bool bCurvesFound = true;
            // Until the end vertex.
            while (!ReferenceEquals(pCurrentFilRailVertex, (pEndFV)) && bCurvesFound)
            {
                bCurvesFound = false;
                // First touching edge wins.
                for (int s2sEU = 0; s2sEU < pSide2SideEUs.Size; s2sEU++)
                {
                    // Edge, curve and vertices.
                    IwEdge pB3dEdge = pSide2SideEUs[s2sEU].Edge;
                    IwCurve pB3dCurve = pB3dEdge.Curve;
                    IwVertex pVertex = pB3dEdge.Vertex;
                    IwVertex pOtherVertex = pB3dEdge.GetOtherVertex(pVertex);

                    // Touches the current vertex.
                    if (ReferenceEquals(pVertex, (pCurrentFilRailVertex)) ||
                        ReferenceEquals(pOtherVertex, (pCurrentFilRailVertex)))
                    {
                        // Its UV curve.
                        IwCurve pUVCrv = pSide2SideEUs[s2sEU].UVTrimCurve;
                        IwExtent1d curveProps2DInterval = new IwExtent1d();
                        if (pUVCrv != null)
                        {
                            curveProps2DInterval = pUVCrv.NaturalInterval;
                        }

                        // Forward by default.
                        IwOrientationType orientOfCurve = IwOrientationType.SameOrientation;
                        IwVertex pOtherStart = pOtherVertex;

                        // Reversed when the current vertex is its end.
                        if (ReferenceEquals(pOtherVertex, (pCurrentFilRailVertex)))
                        {
                            orientOfCurve = IwOrientationType.OppositeOrientation;
                            pOtherStart = pVertex;
                        }

                        // UV continuity check.
                        if (bUseUVCurves && pUVCrv != null)
                        {
                            // Start and end.
                            double a = curveProps2DInterval.Min;
                            double b = curveProps2DInterval.Max;
                            // Swapped for reverse.
                            if (orientOfCurve == IwOrientationType.OppositeOrientation)
                            {
                                IwMath.Swap(ref b, ref a);
                            }

                            // Start point.
                            IwVector3d pStPnt = new IwVector3d();
                            pUVCrv.EvaluatePoint(a, out pStPnt);
                            // Gap to current point.
                            double dCurToTop = pStPnt.DistanceBetween(pt3D);
                            // Over tolerance.
                            if (dCurToTop > dMaxTol)
                            {
                                // Over ten times is skipped: tolerance 0.005, gap 0.03 skips, 0.02
                                // is checked in 3D.
                                if (dCurToTop > 10.0 * dMaxTol)
                                {
                                    continue; // Too far, bail.
                                }

                                // Compare the points in 3D.
                                IwVector3d pSStPnt = new IwVector3d();
                                // Both points are evaluated on the surface.
                                IwVector2d pSStPnt2 = new IwVector2d(pStPnt.x, pStPnt.y);
                                pFilletSurface.EvaluatePoint(pSStPnt2, out pSStPnt);

                                // Second point.
                                IwVector3d pSOtapnt = new IwVector3d();
                                IwVector2d pSOtapnt2 = new IwVector2d(pt3D.x, pt3D.y);
                                pFilletSurface.EvaluatePoint(pSOtapnt2, out pSOtapnt);

                                // A 3D gap over ten times the solver tolerance issues a message
                                // and skips.
                                if (pSStPnt.DistanceBetween(pSOtapnt) > 10.0 * dTol)
                                {
                                    IwAssert.Message(
                                        "JoinTwoFilletVertsByCurves problem, vertices don't match to IGC.");
                                    continue; // Bail.
                                }
                            }

                            // Current point moves to the far end.
                            pUVCrv.EvaluatePoint(b, out pt3D);

                            rUVCurves.Add(pUVCrv);
                        }

                        // Orientation added.
                        rCurveOrients.Add(orientOfCurve);

                        // Next vertex.
                        pCurrentFilRailVertex = pOtherStart;
                        r3DCurves.Add(pB3dCurve);

                        bCurvesFound = true;
                        // Removed; the scan restarts.
                        pSide2SideEUs.RemoveAt(s2sEU);

                        // Restart.
                        break;
                    }
                }
            }

            // Connected when the end is reached.
            if (ReferenceEquals(pCurrentFilRailVertex, (pEndFV)))
                rbMadeConnection = true;
        }

        //!<  Join two vertices by capping with UV isocurves at the end of the UV domain.
        //!     
        //!     IN      dApproximationTol:  Approximation value for step 1 curves.
        //!     IN      pSurface:           Surface to use for uv->3D evaluation.
        //!     IN      pUVCurve1:          UV trim curve from vertex 1.
        //!     IN      eOrient1:           Orientation of this curve.
        //!     IN      pUVCurve2:          UV trim curve from vertex 2.
        //!     IN      eOrient2:           Orientation of this curve.
        //!     IN/OUT  r3DCurves:      In: Curves defined from other vtx.
        //!                             Out: All curves to complete vertex to close the gap.
        //!     IN/OUT  rUVCurves:      Same as r3DCurves with corresponding UV curves.
        //!     IN/OUT  rOrients:       Same as r3DCurves with corresponding orientations.
        //!
        public static void JoinVertsByCapping(double dApproximationTol,
                                              IwSurface pSurface,
                                              IwCurve pUVCurve1, IwOrientationType eOrient1,
                                              IwCurve pUVCurve2, IwOrientationType eOrient2,
                                              IwTArray<IwCurve> r3DCurves,
                                              IwTArray<IwCurve> rUVCurves,
                                              IwTArray<IwOrientationType> rOrients)
        {
            // End points.
            IwVector3d pt3DCrvPnt = new IwVector3d();
            IwExtent1d curveProps2DInterval;

            // Curve 1 end.
            curveProps2DInterval = pUVCurve1.NaturalInterval;
            double t;
            // Opposite ends at Min, same at Max.
            if (eOrient1 == IwOrientationType.OppositeOrientation)
            {
                t = curveProps2DInterval.Min;
            }
            else
            {
                t = curveProps2DInterval.Max;
            }

            // First vertex.
            pUVCurve1.EvaluatePoint(t, out pt3DCrvPnt);
            IwVector2d lpVertex1 = new IwVector2d(pt3DCrvPnt.x, pt3DCrvPnt.y);

            // Curve 2 end.
            curveProps2DInterval = pUVCurve2.NaturalInterval;
            if (eOrient2 == IwOrientationType.OppositeOrientation)
            {
                t = curveProps2DInterval.Min;
            }
            else
            {
                t = curveProps2DInterval.Max;
            }

            pUVCurve2.EvaluatePoint(t, out pt3DCrvPnt);
            IwVector2d lpVertex2 = new IwVector2d(pt3DCrvPnt.x, pt3DCrvPnt.y);

            // Cap corners sit on maximum U for same and minimum U for opposite.
            IwExtent2d mydomProps = pSurface.NaturalUVDomain;
            IwVector2d point1 = mydomProps.Max;
            IwVector2d point2 = mydomProps.Max;
            // Minimum U.
            if (eOrient1 == IwOrientationType.OppositeOrientation)
            {
                point1 = mydomProps.Min;
                point2 = mydomProps.Min;
            }

            // Corners take each vertex's V, so the cap runs to the U boundary, along it and back.
            point1.y = lpVertex1.y;
            point2.y = lpVertex2.y;

            // Cap at the closest isoparametric in U.

            IwCurve lpCanadaCrossSection;
            IwCurve pCanadaDone;

            double appx;
            // Segments shorter than 1e-6 are skipped.
            if (lpVertex1.DistanceBetween(point1) > 0.000001)
            {
                // First segment.
                IwCurve.CreateLineSegment(2, true,
                                          new IwVector3d(lpVertex1.x, lpVertex1.y, 0.0),
                                          new IwVector3d(point1.x, point1.y, 0.0),
                                          out lpCanadaCrossSection);

                double dOutTol;
                // Lifted to 3D.
                pSurface.LiftCurve(mydomProps,
                                   lpCanadaCrossSection,
                                   lpCanadaCrossSection.NaturalInterval,
                                   dApproximationTol,
                                   out dOutTol, out pCanadaDone, false);

                // Added in same orientation.
                rUVCurves.Add(lpCanadaCrossSection);
                r3DCurves.Add(pCanadaDone);
                rOrients.Add(IwOrientationType.SameOrientation);
            }

            // Along the boundary.
            if (point1.DistanceBetween(point2) > 0.000001)
            {
                IwCurve.CreateLineSegment(2, true,
                                          new IwVector3d(point1.x, point1.y, 0.0),
                                          new IwVector3d(point2.x, point2.y, 0.0),
                                          out lpCanadaCrossSection);

                pSurface.LiftCurve(mydomProps,
                                   lpCanadaCrossSection,
                                   lpCanadaCrossSection.NaturalInterval,
                                   dApproximationTol,
                                   out appx,
                                   out pCanadaDone, false);

                rUVCurves.Add(lpCanadaCrossSection);
                r3DCurves.Add(pCanadaDone);
                rOrients.Add(IwOrientationType.SameOrientation);
            }

            // Back to the second vertex.
            if (point2.DistanceBetween(lpVertex2) > 0.000001)
            {
                IwCurve.CreateLineSegment(2, true,
                                          new IwVector3d(point2.x, point2.y, 0.0),
                                          new IwVector3d(lpVertex2.x, lpVertex2.y, 0.0),
                                          out lpCanadaCrossSection);

                pSurface.LiftCurve(mydomProps,
                                   lpCanadaCrossSection,
                                   lpCanadaCrossSection.NaturalInterval,
                                   dApproximationTol,
                                   out appx,
                                   out pCanadaDone, false);

                rUVCurves.Add(lpCanadaCrossSection);
                r3DCurves.Add(pCanadaDone);
                rOrients.Add(IwOrientationType.SameOrientation);
            }
        }
    }
}

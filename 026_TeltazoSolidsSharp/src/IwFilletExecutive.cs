/*
 * Builds fillet and blend geometry between faces or surfaces and merges it into a target brep.
 * Fillet solvers are registered through LoadFilletSolver, which also records, for each vertex at a
 * solver's edgeuse end, the edgeuses that meet there. CreateFilletCorners later turns those
 * per-vertex lists into corner objects. CreateFilletBrep computes solver and corner geometry in
 * fixed stages and sews the resulting faces into the separate fillet brep. DoFilleting (or
 * DoSurfaceFilleting for the surface-to-surface entry points) then inserts intersection topology,
 * trims the original faces, merges, sews and cleans up. Errors go through FilletExecErr,
 * FilletCornerErr and FilletSolverErr, which fill m_pFilletErrors when one was supplied and
 * otherwise raise an IwAssert message.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Surface;
using TopologySolver.Adapters;

namespace Teltazo.SolidsSharp
{
namespace Fillet
{
    /// <summary>
    /// The constructor disables editing on the target brep and sets the shared
    /// TopologyIntersector.m_bIgnoreTangency flag. Editing on the target is turned back on only
    /// inside DoFilleting and EdgeLoopFilleting. The finalizer disposes the solvers, the corners
    /// and the pseudo brep, and detaches m_pAttributeE from every object still carrying it.
    /// </summary>
    public class IwFilletExecutive : IwMerge
    {
        /// <summary>
        /// Solvers in load order. Every stage of CreateFilletBrep walks this list by index.
        /// EdgeLoopFilleting removes the last entry when a march repeats itself, and
        /// TestAndConvertFilletGeom removes a solver whose geometry it folds into a corner.
        /// </summary>
        public IwTArray<IwFilletSolver> m_vFilletSolvers = new IwTArray<IwFilletSolver>();
        /// <summary>
        /// Corners built by CreateFilletCorners. TestAndConvertFilletGeom can replace two entries
        /// with one merged corner, keeping the lower slot.
        /// </summary>
        public IwTArray<IwFilletCorner> m_vFilletCorners = new IwTArray<IwFilletCorner>();
        /// <summary>
        /// Each vertex enters this list once, the first time LoadFilletSolver sees it at the end of
        /// a solver's edgeuse. It is the iteration order used by CreateFilletCorners.
        /// </summary>
        public IwTArray<IwVertex> m_vFilletedVertices = new IwTArray<IwVertex>();
        /// <summary>
        /// The value type depends on the phase. Before CreateFilletCorners a value is an
        /// IwTArray&lt;IwEdgeuse&gt;; afterwards it is the IwFilletCorner for that vertex. Casts
        /// elsewhere assume the right phase. The Dictionary indexer throws KeyNotFoundException for
        /// a vertex that was never added or whose corner could not be created.
        /// </summary>
        public Dictionary<IwVertex, object> m_vVertexCornerMap = new Dictionary<IwVertex, object>();
        /// <summary>
        /// Filled by LoadFilletSolver through Dictionary.Add. Loading a second solver on an edgeuse
        /// already present throws ArgumentException.
        /// </summary>
        public Dictionary<IwEdgeuse, IwFilletSolver> m_vEdgeuseSolverMap = new Dictionary<IwEdgeuse, IwFilletSolver>();
        /// <summary>
        /// Edges appended through AddTopoEdges. In the trimming branch of DoFilleting this list is
        /// rebuilt after the merge from the edges that carry the marker attributes, and
        /// RemoveTopoEdges then consumes it.
        /// </summary>
        public IwTArray<IwEdge> m_vTopoEdges = new IwTArray<IwEdge>();
        /// <summary>
        /// Surfaces held here are disposed by the finalizer. Nothing in this class adds entries.
        /// </summary>
        public Dictionary<IwFace, IwSurface> m_vExtendedSurfacesMap = new Dictionary<IwFace, IwSurface>();
        /// <summary>
        /// The brep that receives the fillets. It may be null only for the standalone use in
        /// CreateSurfaceFillets, which never touches brep-level operations.
        /// </summary>
        public IwBrep m_pTargetBrep;
        /// <summary>
        /// Separate brep that receives the fillet faces. It is created in the constructor, and
        /// DoFilleting and DoPiecewiseMerge set it to null once its contents have been merged.
        /// </summary>
        public IwBrep m_pFilletBrep;
        /// <summary>
        /// Working brep owned by this executive and disposed in the finalizer. It is exposed
        /// through PseudoBrep.
        /// </summary>
        public IwFilletBrep m_pPseudoBrep;
        /// <summary>
        /// When set, DoFilleting and DoSurfaceFilleting call InsertIntersectionTopology on each
        /// fillet geom (and on each corner in DoFilleting) before merging.
        /// </summary>
        public bool m_bDoTopologyInsertion;
        public bool m_bDoTrimming;
        public IwSelfIntersectionHandler m_pSelfIntersectionHandler;
        /// <summary>
        /// Gates the rollover test and the rebuild of split corners in CreateFilletBrep.
        /// </summary>
        public bool m_bDoClassificationFlag;
        /// <summary>
        /// When set, DoFilleting runs the intersector's global IntersectInsertRelate pass before
        /// trimming.
        /// </summary>
        public bool m_bDoGlobalMerge;
        /// <summary>
        /// Checked first in DoFilleting. When true, DoPiecewiseMerge replaces the whole insertion,
        /// trimming and sewing path.
        /// </summary>
        public bool m_bDoPiecewiseMerge;
        /// <summary>
        /// Marker attribute attached to every edge of the fillet brep after it is built. The
        /// finalizer removes it from all its users before disposing it.
        /// </summary>
        public IwAttribute m_pAttributeE;
        /// <summary>
        /// When true, DoFilleting combines the fillet brep into the target right after topology
        /// insertion and returns, with no trimming or sewing.
        /// </summary>
        public bool m_bMergeFilletsOnly;

        /// <summary>
        /// Error sink chosen by CreateFilletBrep from its argument. When it is null, the error
        /// helpers only raise IwAssert messages.
        /// </summary>
        public IwFilletErrorInfo m_pFilletErrors;

        /// <summary>
        /// Initializes in this order: flags, pseudo brep, emptied containers, the global tangency
        /// flag, the marker attribute, target editing off, and then a fresh composite-making fillet
        /// brep. m_bDoPiecewiseMerge keeps its default of false.
        /// </summary>
        public IwFilletExecutive(IwBrep pTargetBrep, bool bMergeFilletsOnly) : base(pTargetBrep)
        {
            m_pTargetBrep = pTargetBrep;
            this.m_pFilletBrep = null;
            m_bDoTopologyInsertion = true;
            m_bDoTrimming = true;
            m_bDoClassificationFlag = true;
            m_bDoGlobalMerge = false;
            m_pAttributeE = null;
            m_bMergeFilletsOnly = bMergeFilletsOnly;
            this.m_pFilletErrors = null;

            m_pPseudoBrep = new IwFilletBrep();
            m_pPseudoBrep.EditingEnabled = true;

            m_vFilletSolvers.ReSet();
            m_vFilletCorners.ReSet();
            m_vTopoEdges.ReSet();
            m_pSelfIntersectionHandler = null;

            // Static state on the intersector, shared by all executives. EdgeLoopFilleting refuses
            // to run unless this flag is set.
            TopologyIntersector.m_bIgnoreTangency = true;
            
            m_pAttributeE = new IwAttribute(111, IwAttributeBehaviorType.StandaloneReference);

            if (pTargetBrep != null)
            {
                // The target stays locked while solvers and corners compute their geometry.
                // Editing is reopened only where merging starts.
                pTargetBrep.EditingEnabled = false;
            }

            // The fillet brep is editable and makes composites from the start, because
            // MakeFaceBrep adds faces to it directly.
            this.m_pFilletBrep = new IwBrep();                
            this.m_pFilletBrep.EditingEnabled = true;
            this.m_pFilletBrep.MakeComposites = true;

        }

        /// <summary>
        /// Runs on the finalizer thread at a time the garbage collector chooses, so disposal order
        /// with respect to other objects is not fixed.
        /// </summary>
        ~IwFilletExecutive()
        {
            if (m_pPseudoBrep != null)
            {
                m_pPseudoBrep.Dispose();
            }

            // Only the surface values are disposed. The face keys belong to the breps.
            foreach (KeyValuePair<IwFace, IwSurface> p in m_vExtendedSurfacesMap)
            {
                if (p.Value != null)
                    p.Value.Dispose();
            }

            int i;
            for (i = 0; i < m_vFilletCorners.Size; i++)
            {
                m_vFilletCorners[i].Dispose();
            }

            for (i = 0; i < m_vFilletSolvers.Size; i++)
            {
                m_vFilletSolvers[i].Dispose();
            }

            // Need to remove newly added Map attribute ...
            IwTArray<IwAObject> users = new IwTArray<IwAObject>();
            // GetUsers collects every object carrying the marker, and each one is stripped of it
            // before the attribute itself is disposed.
            if (m_pAttributeE != null)
            {
                m_pAttributeE.GetUsers(users);

                for (i = 0; i < users.Size; i++)
                {
                    users[i].RemoveAttribute(m_pAttributeE);
                }

                m_pAttributeE.Dispose();
            }
        }

        /// <summary>
        /// Registration for edges that RemoveTopoEdges will try to delete after trimming. The
        /// argument is stored as a plain IwEdge.
        /// </summary>
        public void AddTopoEdges(IwFilletEdge pTopoEdge)
        {
            m_vTopoEdges.Add(pTopoEdge);
        }

        /// <summary>
        /// Linear scan that returns true as soon as one stored point is strictly closer than
        /// closetol. An empty list gives false. With closetol 0.01, a point 0.005 away from any
        /// entry counts as the same.
        /// </summary>
        private static bool my_same_vertex(IwTArray<IwVector3d> vVerts, IwVector3d point, double closetol)
        {
            bool bsame = false;
            for (int i = 0; i < vVerts.Size; i++)
            {
                if (point.DistanceBetween(vVerts[i]) < closetol)
                {
                    bsame = true;
                    break;
                }
            }
            return bsame;
        }

        /// <summary>
        /// Picks the fillet geom whose rail-0 endpoints lie nearest otherpoint, skipping any geom
        /// whose surface midpoint already appears in vPoints. The comparison uses &lt;=, so a later
        /// geom wins a tie. If no geom qualifies, mindex stays 0 and the distance stays at the
        /// large starting value, which triggers the message below and returns the first geom. The
        /// method returns true on every path.
        /// </summary>
        private static bool my_find_fillet_geom(IwTArray<IwFilletGeom> vFilGeoms, IwVector3d otherpoint, double closetol, IwTArray<IwVector3d> vPoints, out IwFilletGeom foundfg)
        {
            double mindist = 1.7976931348623158e+307;
            int mindex = 0;
            double d;

            for (int i = 0; i < vFilGeoms.Size; i++)
            {
                IwFilletGeom pfg = vFilGeoms[i];
                IwFilletEdge r = pfg.GetRail(0);
                IwVertex v0 = r.StartVertex;
                IwVector3d p00 = v0.Point;
                IwVector3d p01 = r.GetOtherVertex(v0).Point;
                // The distance is taken to whichever end of the rail is closer, so the rail's
                // direction does not matter.
                d = Math.Min(p00.DistanceBetween(otherpoint), p01.DistanceBetween(otherpoint));
                // The midpoint test runs only for candidates that are already at least as close as
                // the best so far. It rejects surfaces already produced on an earlier step of the
                // march.
                if (d <= mindist)
                {
                    IwBSplineSurface pfs = pfg.FilletSurface;
                    IwVector3d mid = new IwVector3d();
                    pfs.EvaluatePoint(pfs.NaturalUVDomain.Evaluate(0.5, 0.5), out mid);
                    if (!my_same_vertex(vPoints, mid, closetol))
                    {
                        mindist = d;
                        mindex = i;
                    }
                }
            }

            // A nearest match farther than closetol is reported, but it is still returned.
            if (mindist > closetol)
            {
                IwAssert.Message(StringTable.GetString(1922));
            }

            foundfg = vFilGeoms[mindex];
            return true;
        }

        /// <summary>
        /// Returns the first interval whose midpoint classifies onto pTargetFace. When none does,
        /// rbFound is false and the index is the sentinel 99999999, so callers must test rbFound
        /// before indexing.
        /// </summary>
        public static void my_find_good_interval_in_face(IwCurveClass pCC, IwFace pTargetFace, out bool rbFound, out int rlFoundIndex)
        {
            rbFound = false;
            rlFoundIndex = 99999999;
            for (int j = 0; j < pCC.Size; j++)
            {
                if (pCC[j].MidPointClass.ObjectUsed == pTargetFace)
                {
                    rbFound = true;
                    rlFoundIndex = j;
                    return;
                }
            }
        }
        /// <summary>
        /// Marches a constant-radius or constant-distance fillet along a chain of edges, face pair
        /// by face pair. Each step offsets two faces, intersects the offsets, solves one fillet
        /// piece, classifies its rails against the faces to find where it leaves them, and then
        /// either moves across a tangent edge or restarts backwards from the first piece. When the
        /// march ends, the pieces are turned into a fillet brep, combined into the target and sewn
        /// with a growing tolerance.
        /// </summary>
        public void EdgeLoopFilleting(IwTArray<IwEdge> rFilletedEdges, double dFilletRadiusOrDist, int lSolverType, IwBoundaryTrimmingType eTrimType, int lCrossSectionType, double dTolerance, double dBlendScale)
        {
            // The offset intersections below depend on the intersector ignoring tangency, which
            // the constructor sets globally.
            if (!TopologyIntersector.m_bIgnoreTangency)
            {
                IwAssert.Fails();
            }
            // For the constant-distance solver (type 1), the offset depth is distance·√2/2. For
            // example, a distance of 2 gives offsets of about 1.414. The IwConstantDistanceFS
            // itself still receives the unscaled distance. Types above 1 are rejected.
            double ldFilletRadOrDist = dFilletRadiusOrDist;
            if (lSolverType == 1)
            {
                ldFilletRadOrDist = dFilletRadiusOrDist * IwMath.Sqrt(2.0) * 0.5;
            }
            else if (lSolverType > 1)
            {
                IwAssert.Fails();
            }

            // bSingleCornerL3 tells whether the chain closes on itself, which later allows closure
            // against the first piece and disables the backward restart.
            bool bSingleCornerL3 = false;
            IwEdge pfirst = rFilletedEdges[0];
            int lMaxIndex = rFilletedEdges.Size;
            // The face pair is probed at the middle edge of the chain. With 5 edges that is index
            // 2, with 1 edge it is index 0.
            IwEdge pbest = rFilletedEdges[lMaxIndex / 2];

            // The first edge's two vertices are compared against the last edge's vertices to
            // detect a closed chain.
            IwVertex pStart = rFilletedEdges[0].Vertex;
            IwVertex pEnd = rFilletedEdges[0].GetOtherVertex(pStart);
            // test for loop with no split points needed ...
            if (lMaxIndex == 1 && pStart == pEnd)
            {
                bSingleCornerL3 = true;
            }
            else
            {
                // Closure rules: a single edge whose two ends are the same vertex; two edges where
                // the last touches both ends of the first; or three or more edges where the last
                // shares exactly one vertex with the first. For example, a square loop of 4 edges
                // shares one vertex between its last and first edges, so it counts as closed.
                IwEdge plast = rFilletedEdges.LastElement;
                IwTArray<IwVertex> vLeftVerts = new IwTArray<IwVertex>();
                plast.GetVertices(vLeftVerts);
                int lElem;
                int lcount = 0;
                if (vLeftVerts.FindElement(pStart, out lElem))
                {
                    lcount++;
                }
                if (vLeftVerts.FindElement(pEnd, out lElem))
                {
                    lcount++;
                }
                if (lMaxIndex == 2)
                {
                    if (lcount == 2)
                    {
                        bSingleCornerL3 = true;
                    }
                }
                else if (lMaxIndex > 2 && lcount == 1)
                {
                    bSingleCornerL3 = true;
                }
            }

            // The probe is the first output of the radial edgeuse's binormal evaluation at
            // mid-edge, shifted by the mean of the second outputs from both edgeuses. It is then
            // dropped onto each face's surface to decide the offset side.
            IwCurve pcrv = pbest.Curve;
            double dpar = pbest.Interval.Evaluate(0.5);
            IwEdgeuse pvEU = pbest.PrimaryEdgeuse;
            pvEU.EvaluateBinormal(dpar, false, out var v0, out var v1);
            pvEU.Radial.EvaluateBinormal(dpar, false, out v0, out var v2);
            v0 += 0.5 * (v1 + v2);
            {
                // Exactly two faces must meet at the probed edge. Their surfaces are the starting
                // offset pair.
                IwTArray<IwFace> vspfaces = new IwTArray<IwFace>();
                pbest.GetFaces(vspfaces);
                IwAssert.IsTrue(vspfaces.Size == 2);
                IwSurface pfsurf1 = vspfaces[0].Surface;
                IwSurface pfsurf2 = vspfaces[1].Surface;
                double dlon1, dlon2;
                dlon1 = 1.0;
                dlon2 = 1.0;
                IwSolutionArray solnptr = new IwSolutionArray(10);
                // figure out local normal directions ...
                IwFilletEdge.my_surface_drop_point(pfsurf1, v0, dTolerance, solnptr);
                // The drop must find at least one solution. Only the first solution's (u,v) is
                // used.
                if (solnptr.Size == 0)
                {
                    IwAssert.Fails();
                }
                IwVector2d v_drop_point = new IwVector2d(solnptr[0].m_vStart[0], solnptr[0].m_vStart[1]);
                pfsurf1.EvaluateNormal(v_drop_point, true, true, out var vnormsurf1);
                pfsurf1.EvaluatePoint(v_drop_point, out var psurfpt1);
                var vshould1 = v0 - psurfpt1;
                vshould1.Unitize();
                vnormsurf1.Unitize();
                // If the direction from the surface point to the probe opposes the surface normal,
                // that surface is offset on its negative side (dlon = -1). The same test is
                // repeated for the second surface.
                if (vshould1.Dot(vnormsurf1) < 0)
                {
                    dlon1 = -1.0;
                }

                IwFilletEdge.my_surface_drop_point(pfsurf2, v0, dTolerance, solnptr);
                if (solnptr.Size == 0)
                {
                    IwAssert.Fails();
                }
                v_drop_point = new IwVector2d(solnptr[0].m_vStart[0], solnptr[0].m_vStart[1]);
                pfsurf2.EvaluateNormal(v_drop_point, true, true, out vnormsurf1);
                pfsurf2.EvaluatePoint(v_drop_point, out psurfpt1);
                vshould1 = v0 - psurfpt1;
                vshould1.Unitize();
                vnormsurf1.Unitize();
                if (vshould1.Dot(vnormsurf1) < 0)
                {
                    dlon2 = -1.0;
                }

                // Holds the extended surfaces made by the retry loop. After an extension, pfsurf1
                // and pfsurf2 point to those surfaces.
                IwTArray<IwBSplineSurface> vpFilSurfArray = new IwTArray<IwBSplineSurface>();
                IwTArray<IwCurve> vCurves1 = new IwTArray<IwCurve>();
                IwTArray<IwCurve> vCurves2 = new IwTArray<IwCurve>();

                // Up to three attempts. When the offsets do not intersect, both surfaces are
                // extended by the offset depth with G1 continuity and the intersection is retried.
                // Failing on the third attempt raises IwAssert.Fails.
                int maxiters = 3;
                bool bExtended = false;
                for (int ii = 1; ii <= maxiters; ii++)
                {
                    // Offsets are signed by dlon so that each offset lies on the probe's side of
                    // its surface.
                    IwOffsetSurface offsurf1 = new IwOffsetSurface(dlon1 * ldFilletRadOrDist, pfsurf1, false);
                    IwOffsetSurface offsurf2 = new IwOffsetSurface(dlon2 * ldFilletRadOrDist, pfsurf2, false);
                    bool[] bEnable = { true, true };
                    offsurf1.GlobalSurfaceIntersect(offsurf1.NaturalUVDomain, offsurf2, offsurf2.NaturalUVDomain, bEnable, dTolerance, null, null, vCurves1, vCurves2, null, null);
                    if (vCurves1.Size == 0)
                    {
                        if (ii == maxiters)
                        {
                            IwAssert.Fails();
                        }
                        IwBSplineSurface pfilletedsurf1 = null;
                        IwBSplineSurface pfilletedsurf2 = null;

                        ((IwBSplineSurface)pfsurf1).CreateExtendedSurface(ldFilletRadOrDist, IwContinuityType.GeometricContinuity1, out pfilletedsurf1);
                        vpFilSurfArray.Add(pfilletedsurf1);
                        pfsurf1 = pfilletedsurf1;

                        ((IwBSplineSurface)pfsurf2).CreateExtendedSurface(ldFilletRadOrDist, IwContinuityType.GeometricContinuity1, out pfilletedsurf2);
                        vpFilSurfArray.Add(pfilletedsurf2);
                        pfsurf2 = pfilletedsurf2;
                    }
                    else
                    {
                        // When there are several intersection curves, no two of them may cross.
                        // Only the first curve of each list is used below.
                        if (vCurves1.Size > 1)
                        {
                            for (int ie = 0; ie < vCurves1.Size; ie++)
                            {
                                IwCurve pc = vCurves1[ie];
                                IwExtent1d cinterval1 = pc.NaturalInterval;
                                for (int ie2 = ie + 1; ie2 < vCurves1.Size; ie2++)
                                {
                                    IwCurve pc2 = vCurves1[ie2];
                                    IwExtent1d cinterval2 = pc2.NaturalInterval;
                                    IwSolutionArray vsoln = new IwSolutionArray(10);
                                    pc.GlobalCurveIntersect(cinterval1, pc2, cinterval2, dTolerance, vsoln);
                                    if (vsoln.Size > 0)
                                    {
                                        IwAssert.Fails();
                                    }
                                }
                            }
                        }
                        // vCurves1[0] and vCurves2[0] are paired curves of the same intersection,
                        // one per surface. Both start with the first curve's natural domain as the
                        // working interval.
                        IwCurve[] vintercs = new IwCurve[] { vCurves1[0], vCurves2[0] };
                        IwSurface[] vpsurfs = new IwSurface[] { pfsurf1, pfsurf2 };
                        bool[] vbOnFace = new bool[] { false, false };
                        var vintercvdom = vintercs[0].NaturalInterval;

                        IwExtent1d[] vcintervals = new IwExtent1d[] { vintercvdom, vintercvdom };
                        for (int j = 0; j < 2; j++)
                        {
                            // The intersection curve is classified against the face that owns the
                            // surface. The first interval lying on that face, if any, becomes that
                            // side's working interval.
                            IwCurveClass cc = new IwCurveClass(new IwCrvOnSurf(vintercs[j], vpsurfs[j]), vintercvdom, vintercs[j], dTolerance);

                            vspfaces[j].CurveOnClassify(true, cc, true, null);
                            int jj = 0;
                            my_find_good_interval_in_face(cc, vspfaces[j], out vbOnFace[j], out jj);
                            if (vbOnFace[j])
                            {
                                // find a good interval on face for classification ...
                                vcintervals[j] = cc[jj].Interval;
                            }
                        }
                        // If at least one side lies on its face, overlapping intervals are
                        // narrowed to their overlap. Disjoint intervals keep side 0's interval and
                        // mark side 1 as off its face, which sends side 1 through the face search
                        // below.
                        if (vbOnFace[0] || vbOnFace[1])
                        {
                            if (!vcintervals[0].AreDisjoint(vcintervals[1]))
                            {
                                vcintervals[0].Intersect(vcintervals[1], ref vintercvdom);
                            }
                            else
                            {
                                vintercvdom = vcintervals[0];
                                vbOnFace[1] = false;
                            }
                        }

                        // Offset signs are copied into an array so that a face switch below can
                        // flip one of them.
                        double[] ldLons = new double[] { dlon1, dlon2 };
                        for (int j = 0; j < 2; j++)
                        {
                            IwFace pface = vspfaces[j];
                            IwSurface psurf = pface.Surface;
                            // For a side whose curve is off its face, the point at the middle of
                            // the working interval is located in the brep. The x and y of that
                            // curve point are read as (u,v) on the possibly extended surface.
                            if (!vbOnFace[j])
                            {
                                vintercs[j].EvaluatePoint(vintercvdom.Evaluate(0.5), out IwVector3d vinterpt);
                                IwVector2d vuv = new IwVector2d(vinterpt.x, vinterpt.y);
                                vpsurfs[j].EvaluatePoint(vuv, out var vlayerpt);
                                vpsurfs[j].EvaluateNormal(vuv, true, true, out var vlayernorm);
                                IwSolutionArray solout = new IwSolutionArray(10);
                                // The nearest point on the whole target brep must be a single face
                                // hit (two solution variables). That face replaces the one owned
                                // by this side.
                                IwTopologySolver.BrepPointSolve(m_pTargetBrep, vlayerpt, IwSolverOperationType.Minimize, IwSolutionRequestedType.All, m_pTargetBrep.Tolerance, 1.7976931348623158e+307, null, solout);
                                if (solout.Size != 1 || solout[0].m_lNumVariables != 2)
                                {
                                    IwAssert.Fails();
                                }
                                IwSolution bestsoln = solout[0];
                                vspfaces[j] = (IwFace)bestsoln.m_apObjects[0];
                                pface = vspfaces[j];
                                psurf = pface.Surface;
                                vuv = new IwVector2d(bestsoln.m_vStart[0], bestsoln.m_vStart[1]);
                                psurf.EvaluateNormal(vuv, true, true, out var psurfnormal);
                                // If the new face's normal opposes the extended surface's normal
                                // at that spot, the offset side is flipped so the offset still
                                // faces the same way.
                                if (vlayernorm.Dot(psurfnormal) < 0.0)
                                {
                                    ldLons[j] *= -1.0;
                                }
                                // A face switch forces the marching loop to recompute the
                                // intersection from the new faces on its first pass.
                                bExtended = true;
                            }
                            if (j == 0)
                            {
                                pfsurf1 = psurf;
                            }
                            else
                            {
                                pfsurf2 = psurf;
                            }
                        }
                        dlon1 = ldLons[0];
                        dlon2 = ldLons[1];
                        break;
                    }
                }

                // Cross-section types 0 and 1 both use the circular generator, with the circular
                // flag set only for type 1 and a tolerance 100 times dTolerance. Types 3, 4 and 5
                // use the blend generator with modes 1, 2 and 3. Any other value raises
                // IwAssert.Fails and leaves the generator null.
                IwFilletSurfaceGenerator pFSG = null;

                bool bcircular = false;
                if (lCrossSectionType == 1)
                {
                    bcircular = true;
                }
                switch (lCrossSectionType)
                {
                    case 0: // IW_FSG_CROSS_SECTION_CIRCULAR_ARC
                    case 1: // IW_FSG_CROSS_SECTION_CIRCULAR_ARC_ORIG
                    {
                        pFSG = new IwCircularCrossSectionFSG(bcircular, dTolerance * 100.0, false, false);
                        break;
                    }
                    case 2: // IW_FSG_CROSS_SECTION_LINEAR
                    {
                        pFSG = new IwLinearCrossSectionFSG();
                        break;
                    }
                    case 3: // IW_FSG_CROSS_SECTION_ARC_BLEND
                    {
                        pFSG = new IwBlendCurveCrossSectionFSG(dBlendScale, 1);
                        break;
                    }
                    case 4: // IW_FSG_CROSS_SECTION_CGD3_BLEND
                    {
                        pFSG = new IwBlendCurveCrossSectionFSG(dBlendScale, 2);
                        break;
                    }
                    case 5: // IW_FSG_CROSS_SECTION_CURVATURE_BLEND
                    {
                        pFSG = new IwBlendCurveCrossSectionFSG(dBlendScale, 3);
                        break;
                    }
                    default:
                        IwAssert.Fails();
                        break;
                }
                // State carried between marching steps. vPoints holds the midpoints of fillet
                // surfaces already made, vbck holds the cross-section curves built so far, the
                // back faces and signs are saved for one backward restart, vPrevPt and vNextPt are
                // the first piece's start and the current forward end, and pPrevCC is the last
                // cross-section.
                IwTArray<IwVector3d> vPoints = new IwTArray<IwVector3d>();
                IwTArray<IwBSplineCurve> vbck = new IwTArray<IwBSplineCurve>();

                IwFace pBackFace1 = null;
                IwFace pBackFace2 = null;
                double dBackLon1 = 0;
                double dBackLon2 = 0;
                // Forces the first pass to seed vPrevPt and vNextPt from the first piece's rail
                // instead of matching it to a previous piece.
                bool bDoForwardLoop = true;
                IwVector3d vPrevPt, vNextPt;
                vPrevPt = new IwVector3d();
                vNextPt = new IwVector3d();
                IwBSplineCurve pPrevCC = null;
                int lcount = 0;
                // Each pass makes one fillet piece. The loop ends when a piece's midpoint repeats
                // an earlier one, or when the march has no new cross-section and no saved back
                // faces to restart from.
                while (true)
                {
                    lcount++;
                    // Later passes recompute the offset intersection for the current face pair.
                    // The first pass reuses the curves found above and only sets the flag.
                    if (bExtended)
                    {
                        vCurves1.ReSet();
                        vCurves2.ReSet();
                        if (vspfaces[0] == null || vspfaces[1] == null)
                            IwAssert.Fails();
                        pfsurf1 = vspfaces[0].Surface;
                        pfsurf2 = vspfaces[1].Surface;
                        IwOffsetSurface offsurf1 = new IwOffsetSurface(dlon1 * ldFilletRadOrDist, pfsurf1, false);
                        IwOffsetSurface offsurf2 = new IwOffsetSurface(dlon2 * ldFilletRadOrDist, pfsurf2, false);
                        bool[] bEnable = { true, true };
                        var uvdom1 = pfsurf1.NaturalUVDomain;
                        var uvdom2 = pfsurf2.NaturalUVDomain;
                        offsurf1.GlobalSurfaceIntersect(uvdom1, offsurf2, uvdom2, bEnable, dTolerance, null, null, vCurves1, vCurves2, null, null);
                        if (vCurves1.Size == 0)
                        {
                            // Fallback when the offsets miss each other: extension is allowed and
                            // each (u,v) domain is widened through SetupOffsetExtension with
                            // factor 0.4 before intersecting again. The corner evaluations discard
                            // their results.
                            offsurf1.SetAllowExtension(true);
                            offsurf2.SetAllowExtension(true);
                            IwFilletSolver.SetupOffsetExtension(pfsurf1, ref uvdom1, 0.4);
                            IwFilletSolver.SetupOffsetExtension(pfsurf2, ref uvdom2, 0.4);
                            offsurf1.EvaluatePoint(uvdom1.Min, out var vpt);
                            offsurf1.EvaluatePoint(uvdom1.Max, out vpt);
                            offsurf2.EvaluatePoint(uvdom2.Min, out vpt);
                            offsurf2.EvaluatePoint(uvdom2.Max, out vpt);
                            offsurf1.GlobalSurfaceIntersect(uvdom1, offsurf2, uvdom2, bEnable, dTolerance, null, null, vCurves1, vCurves2, null, null);
                            if (vCurves1.Size == 0)
                            {
                                IwAssert.Fails();
                            }
                        }
                        // With several candidates, the curve whose lifted version comes closest to
                        // vNextPt wins. It is swapped into slot 0 of both lists so the paired
                        // curves stay aligned.
                        if (vCurves1.Size > 1)
                        {
                            double dboth = 1.7976931348623158e+307;
                            int lwinner = 999999;
                            for (int i = 0; i < vCurves1.Size; i++)
                            {
                                var pc = vCurves1[i];

                                IwCrvOnSurf pons1 = new IwCrvOnSurf(pc, pfsurf1);
                                IwSolutionArray besoln = new IwSolutionArray(10);

                                pons1.GlobalPointSolve(pc.NaturalInterval, IwSolverOperationType.Minimize, vNextPt, dTolerance, null, null, IwSolutionRequestedType.Single, besoln);
                                if (besoln.Size > 0)
                                {
                                    if (besoln[0].m_vStart.m_dSolutionValue < dboth)
                                    {
                                        dboth = besoln[0].m_vStart.m_dSolutionValue;
                                        lwinner = i;
                                    }
                                }
                            }
                            // lwinner keeps its sentinel 999999 when no candidate produced a
                            // solution, which trips the check.
                            if (lwinner > vCurves1.Size)
                            {
                                IwAssert.Fails();
                            }
                            if (lwinner > 0)
                            {
                                IwMath.Swap(ref vCurves1.DataArray[0], ref vCurves1.DataArray[lwinner]);
                                IwMath.Swap(ref vCurves2.DataArray[0], ref vCurves2.DataArray[lwinner]);
                            }
                        }
                    }
                    else
                    {
                        bExtended = true;
                    }
                    // The seed (u,v) for each surface is read from x and y of its intersection
                    // curve at the fixed fraction 0.4567 of its natural interval.
                    IwCurve pc1 = vCurves1[0];
                    IwCurve pc2 = vCurves2[0];
                    IwExtent1d crvint1 = pc1.NaturalInterval;
                    IwExtent1d crvint2 = pc2.NaturalInterval;
                    pc1.EvaluatePoint(crvint1.Evaluate(0.4567), out IwVector3d vpt1);
                    pc2.EvaluatePoint(crvint2.Evaluate(0.4567), out IwVector3d vpt2);
                    IwVector2d vuv1, vuv2;
                    vuv1 = new IwVector2d();
                    vuv2 = new IwVector2d();
                    vuv1.x = vpt1.x;
                    vuv1.y = vpt1.y;
                    vuv2.x = vpt2.x;
                    vuv2.y = vpt2.y;

                    // The solvers take the side as a flag. A negative offset sign selects the
                    // opposite side.
                    bool bone = true;
                    bool btwo = true;
                    if (dlon1 < 0)
                    {
                        bone = false;
                    }
                    if (dlon2 < 0)
                    {
                        btwo = false;
                    }
                    IwFilletSolver pFS = null;
                    // Type 0 uses the scaled depth as the same radius on both sides. Type 1 passes
                    // the original distance.
                    switch (lSolverType)
                    {
                        case 0:
                            pFS = new IwConstantRadiusFS(dTolerance, IwMath.DegreesToRadians(30.0), IwMath.DegreesToRadians(1.0), ldFilletRadOrDist, ldFilletRadOrDist, pfsurf1, pfsurf2, bone, btwo);
                            break;
                        case 1:
                            pFS = new IwConstantDistanceFS(dTolerance, IwMath.DegreesToRadians(30.0), IwMath.DegreesToRadians(1.0), dFilletRadiusOrDist, pfsurf1, pfsurf2, bone, btwo);
                            break;
                        default:
                            IwAssert.Fails();
                            break;
                    }

                    // The generator must be set before the geometry is computed. LoadFilletSolver
                    // checks that both surfaces are present and registers the solver and its
                    // edgeuses with this executive.
                    pFS.SetFilletSurfaceGenerator(pFSG);
                    LoadFilletSolver(pFS);
                    pFS.CalcSurfaceFilletGeom(vuv1, vuv2, eTrimType);

                    // The first geom must carry a surface.
                    IwFilletGeom pFG = pFS.FirstFilletGeom;
                    if (pFG.FilletSurface == null)
                    {
                        IwAssert.Fails();
                    }
                    // When a solve produced several geoms, only one is kept. From the second
                    // solver on, the geom nearest vNextPt that is not a repeat is chosen with a
                    // tolerance of 500·dTolerance; otherwise the first geom stays. The other
                    // geoms' surfaces are disposed, and the solver's list is reduced to the kept
                    // geom.
                    if (pFG != pFS.LastFilletGeom)
                    {
                        IwTArray<IwFilletGeom> vFilGeoms = new IwTArray<IwFilletGeom>();
                        pFS.GetFilletGeoms(vFilGeoms);
                        if (m_vFilletSolvers.Size > 1)
                        {
                            IwFilletSolver pSimpleFS = m_vFilletSolvers[m_vFilletSolvers.Size - 2];
                            if (!bSingleCornerL3 && pBackFace1 == null)
                            {
                                pSimpleFS = m_vFilletSolvers[0];
                            }
                            IwBSplineSurface pz = pSimpleFS.FirstFilletGeom.FilletSurface;
                            bool bfound = my_find_fillet_geom(vFilGeoms, vNextPt, 500.0 * dTolerance, vPoints, out pFG);
                            if (!bfound)
                            {
                                IwAssert.Fails();
                            }
                        }
                        for (int ii = 0; ii < vFilGeoms.Size; ii++)
                        {
                            IwFilletGeom gg = vFilGeoms[ii];
                            if (gg != pFG)
                            {
                                if (gg.FilletSurface != null)
                                {
                                    gg.FilletSurface.Dispose();
                                }
                            }
                        }
                        pFS.m_vFilletGeoms.ReSet();
                        pFS.m_vFilletGeoms.Add(pFG);
                    }

                    // Each rail gets a fresh curve class built from its 3D curve and its mate
                    // edgeuse's UV trim curve, classified against the rail's original face. It
                    // must come out as a single interval.
                    for (int j = 0; j < 2; j++)
                    {
                        IwFilletEdge rail = pFG.GetRail(j);
                        IwCurveClass pCC = rail.CurveClass;
                        IwCurve pOrigCrv = rail.Curve;
                        IwFilletEdgeuse fu = (IwFilletEdgeuse)((IwFilletEdgeuse)rail.PrimaryEdgeuse).Mate;
                        IwCurveClass ncc = new IwCurveClass(pOrigCrv, pOrigCrv.NaturalInterval, fu.UVTrimCurve, dTolerance);
                        rail.SetCurveClass(ncc);
                        IwFace pf = rail.OriginalFace;
                        pf.CurveOnClassify(true, ncc, true, null);
                        if (ncc.Size > 1)
                        {
                            IwAssert.Fails();
                        }
                        IwCurveInterval pCI = ncc[0];
                        // An end classified as Other is retried at 100 times the tolerance (for
                        // example 1e-4 becomes 1e-2). A looser end class replaces it only if the
                        // looser classification is one interval whose midpoint lies on the face
                        // and whose matching end is not Other.
                        if (pCI.StartPointClass.PointClass == IwPointClassType.Other || pCI.EndPointClass.PointClass == IwPointClassType.Other)
                        {
                            ncc.Tolerance = dTolerance;
                            IwCurveClass ncc2 = new IwCurveClass(pOrigCrv, pOrigCrv.NaturalInterval, fu.UVTrimCurve, 100 * dTolerance);
                            pf.CurveOnClassify(true, ncc2, true, null);
                            if (ncc2.Size == 1)
                            {
                                IwCurveInterval pCiNew = ncc2[0];
                                if (pCiNew.MidPointClass.PointClass == IwPointClassType.Face)
                                {
                                    if (pCI.StartPointClass.PointClass == IwPointClassType.Other)
                                    {
                                        if (pCiNew.StartPointClass.PointClass != IwPointClassType.Other)
                                        {
                                            pCI.StartPointClass = pCiNew.StartPointClass;
                                        }
                                    }
                                    if (pCI.EndPointClass.PointClass == IwPointClassType.Other)
                                    {
                                        if (pCiNew.EndPointClass.PointClass != IwPointClassType.Other)
                                        {
                                            pCI.EndPointClass = pCiNew.EndPointClass;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    bool bSingCrossSect = false;
                    IwBSplineCurve[] vbcurves = new IwBSplineCurve[2];
                    IwFace[] vpspfaces = new IwFace[2];
                    IwFace pnewface1 = null;
                    IwFace pnewface2 = null;
                    double dNewLon1 = 0;
                    double dNewLon2 = 0;
                    int iBestSoln = 0;
                    IwCurve pSingleCrossSect = null;
                    bool bClosedLoop = false;
                    // End 0 is the start of each rail's classified interval and end 1 is its end.
                    // For each end, the loop decides whether the fillet stops there, crosses a
                    // sharp edge, or continues across a tangent edge with a new cross-section.
                    for (int iend = 0; iend < 2; iend++)
                    {
                        IwFace[] vNewFaces = new IwFace[] { vspfaces[0], vspfaces[1] };
                        double[] vNewLons = new double[] { dlon1, dlon2 };
                        bool bSkipEnd = false;
                        for (int j = 0; j < 2; j++)
                        {
                            IwFilletEdge rail = pFG.GetRail(j);
                            IwCurveInterval pCI = rail.CurveClass[0];
                            IwVector3d vStartPt = new IwVector3d();
                            IwVector3d vEndPt = new IwVector3d();
                            rail.Curve.EvaluatePoint(pCI.Interval.Min, out vStartPt);
                            rail.Curve.EvaluatePoint(pCI.Interval.Max, out vEndPt);
                            // The first piece only records its own start and end points. iBestSoln
                            // = 3 matches neither end, so no end reuses a previous cross-section.
                            if (bDoForwardLoop)
                            {
                                vPrevPt = vStartPt;
                                vNextPt = vEndPt;
                                bDoForwardLoop = false;
                                iBestSoln = 3;
                            }
                            else if (iend == 0 && j == 0)
                            {
                                // On later pieces, the end of rail 0 nearer vNextPt is the end
                                // shared with the previous piece (iBestSoln), and the far end
                                // becomes the new vNextPt.
                                if (vNextPt.DistanceBetween(vStartPt) < vNextPt.DistanceBetween(vEndPt))
                                {
                                    iBestSoln = 0;
                                    vNextPt = vEndPt;
                                }
                                else
                                {
                                    iBestSoln = 1;
                                    vNextPt = vStartPt;
                                }
                                // On a closed chain, the march has closed once the new far end
                                // lies within 100·dTolerance of the first piece's start.
                                if (bSingleCornerL3)
                                {
                                    if (vNextPt.DistanceBetween(vPrevPt) < 100.0 * dTolerance)
                                    {
                                        bClosedLoop = true;
                                    }
                                }
                            }
                            IwEdge pCrossEdge = null;
                            double dCrossParam = 0;
                            // An end that lands on an edge gives the edge to cross and its curve
                            // parameter. An end on a vertex stops the fillet at that end.
                            IwPointClass pPointClass = pCI.StartPointClass;
                            if (iend == 1)
                            {
                                pPointClass = pCI.EndPointClass;
                            }
                            switch (pPointClass.PointClass)
                            {
                                case IwPointClassType.Edge:
                                    pCrossEdge = (IwEdge)pPointClass.ObjectUsed;
                                    dCrossParam = pPointClass.CrvParameter;
                                    break;
                                case IwPointClassType.Vertex:
                                    bSkipEnd = true;
                                    break;
                            }
                            IwTArray<IwFace> vCrossFaces = new IwTArray<IwFace>();
                            if (pCrossEdge != null)
                            {
                                pCrossEdge.GetFaces(vCrossFaces);
                                bool bTangent;
                                // When the manifold-tangent test returns false, the fillet stops
                                // at this end, and the face across the edge is recorded as the
                                // bounding face for that end. Both rails must report the same
                                // face.
                                if (!IwFilletSolver.my_test_manifold_tangent_edge(pCrossEdge, out bTangent, 0.1))
                                {
                                    bSkipEnd = true;
                                    if (vCrossFaces.Size > 1)
                                    {
                                        int iOther = 0;
                                        if (vCrossFaces[iOther] == vspfaces[j])
                                        {
                                            iOther = 1;
                                        }
                                        if (vpspfaces[iend] != null)
                                        {
                                            if (vpspfaces[iend] != vCrossFaces[iOther])
                                            {
                                                IwAssert.Fails();
                                            }
                                        }
                                        vpspfaces[iend] = vCrossFaces[iOther];
                                    }
                                }
                                else if (iBestSoln == iend)
                                {
                                    // The end shared with the previous piece reuses that piece's
                                    // closing cross-section, so adjacent pieces meet on one curve.
                                    vbcurves[iend] = pPrevCC;
                                }
                                else if (bClosedLoop)
                                {
                                    // On a closed march, the final end reuses the very first
                                    // cross-section.
                                    vbcurves[iend] = vbck[0];
                                }
                                else
                                {
                                    // A new cross-section is built once per end. The second rail
                                    // reuses the curve built for the first.
                                    if (vbcurves[iend] == null)
                                    {
                                        // The edgeuse must be the one on this rail's face, so the
                                        // rail can be intersected with it.
                                        IwEdgeuse pCrossEU = pCrossEdge.PrimaryEdgeuse;
                                        if (pCrossEU.Face != vspfaces[j])
                                        {
                                            pCrossEU = pCrossEU.Radial;
                                        }
                                        bool bIntersected;
                                        IwTsectPnt tsect = new IwTsectPnt();
                                        double dTsectParam;
                                        pFS.RailEdgeuseIntersect(j, pCrossEU, dCrossParam, out bIntersected, tsect, out dTsectParam);
                                        if (!bIntersected)
                                        {
                                            IwAssert.Fails();
                                        }
                                        // The tip is the offset point above pt1 for constant
                                        // radius. For constant distance, it is the closest point
                                        // of the two normal lines through pt1 and pt2.
                                        IwVector2d uv1 = tsect.m_vUVCurvePV[0, 0];
                                        IwVector2d uv2 = tsect.m_vUVCurvePV[1, 0];
                                        pfsurf1.EvaluatePoint(uv1, out var pt1);
                                        pfsurf2.EvaluatePoint(uv2, out var pt2);
                                        pfsurf1.EvaluateNormal(uv1, true, true, out var norm1);
                                        norm1.Unitize();
                                        IwVector3d tippt;
                                        if (lSolverType == 0)
                                        {
                                            tippt = pt1 + dlon1 * ldFilletRadOrDist * norm1;
                                        }
                                        else
                                        {
                                            pfsurf2.EvaluateNormal(uv2, true, true, out var norm2);
                                            double dParam1, dParam2;
                                            IwGeometryUtilities.LineLineClosestPoint(pt1, norm1, pt2, norm2, out dParam1, out dParam2);
                                            tippt = pt1 + dParam1 * norm1;
                                        }
                                        // The generator builds the cross-section from both
                                        // surfaces, their (u,v) points, the tip and the two
                                        // contact points. Its NURBS form bounds the piece and is
                                        // kept in vbck.
                                        pFS.m_pFSG.CreateCrossSection(pfsurf1, pfsurf2, uv1, uv2, tippt, pt1, pt2, dTolerance, out pSingleCrossSect);
                                        vbcurves[iend] = pSingleCrossSect.GetNURBS(true);
                                        vbck.Add(vbcurves[iend]);
                                        bSingCrossSect = true;
                                    }
                                    // Across the tangent edge, the march continues on the edge's
                                    // other face. The side sign is flipped when the test's out
                                    // flag bTangent was set.
                                    if (vCrossFaces.Size == 2)
                                    {
                                        if (vCrossFaces[0] == vspfaces[j])
                                        {
                                            vNewFaces[j] = vCrossFaces[1];
                                        }
                                        else
                                        {
                                            vNewFaces[j] = vCrossFaces[0];
                                        }
                                        if (bTangent)
                                        {
                                            vNewLons[j] *= -1.0;
                                        }
                                    }
                                }
                            }
                        }
                        // An end that was not stopped must have a bounding cross-section.
                        if (!bSkipEnd)
                        {
                            if (vbcurves[iend] == null)
                            {
                                IwAssert.Fails();
                            }
                            // On an open chain, the faces and signs beyond the first cross-section
                            // ever built are saved as the starting point for the backward restart.
                            if (!bSingleCornerL3)
                            {
                                if (vbck.Size == 1)
                                {
                                    pBackFace1 = vNewFaces[0];
                                    pBackFace2 = vNewFaces[1];
                                    dBackLon1 = vNewLons[0];
                                    dBackLon2 = vNewLons[1];
                                }
                            }
                            // Faces and signs beyond this pass's own new cross-section become the
                            // next step's face pair.
                            if (pSingleCrossSect == vbcurves[iend])
                            {
                                pnewface1 = vNewFaces[0];
                                pnewface2 = vNewFaces[1];
                                dNewLon1 = vNewLons[0];
                                dNewLon2 = vNewLons[1];
                            }
                        }
                    }
                    // The new cross-section's NURBS form is handed to the next pass as the shared
                    // boundary.
                    if (pSingleCrossSect != null)
                    {
                        pPrevCC = pSingleCrossSect.GetNURBS(true);
                    }

                    // The piece is cut to the two end cross-sections, or to the recorded faces at
                    // stopped ends.
                    pFG.AdjustCrossSectionalBoundaries(vbcurves, vpspfaces);
                    IwBSplineSurface pfilletsurf = pFG.FilletSurface;
                    IwVector3d _junk_pt = new IwVector3d();
                    // The midpoint of the trimmed surface identifies the piece. A midpoint within
                    // 10·dTolerance of an earlier one means the march came back over itself, so
                    // the duplicate solver is dropped and the loop ends.
                    pfilletsurf.EvaluatePoint(pfilletsurf.NaturalUVDomain.Evaluate(0.5, 0.5), out _junk_pt);
                    if (my_same_vertex(vPoints, _junk_pt, 10.0 * dTolerance))
                    {
                        m_vFilletSolvers.RemoveLast();
                        break;
                    }
                    else
                    {
                        vPoints.Add(_junk_pt);
                    }
                    // Forward progress goes to the faces across the new cross-section. Without a
                    // new cross-section, the march restarts once from the saved back faces heading
                    // the other way, starting from the first piece's start point and its first
                    // cross-section.
                    if (bSingCrossSect)
                    {
                        vspfaces[0] = pnewface1;
                        vspfaces[1] = pnewface2;
                        dlon1 = dNewLon1;
                        dlon2 = dNewLon2;
                    }
                    else
                    {
                        if (pBackFace1 == null)
                        {
                            break;
                        }
                        vspfaces[0] = pBackFace1;
                        vspfaces[1] = pBackFace2;
                        dlon1 = dBackLon1;
                        dlon2 = dBackLon2;
                        pBackFace2 = null;
                        pBackFace1 = null;
                        vNextPt = vPrevPt;
                        pPrevCC = vbck[0];
                    }
                }

                // All pieces become faces of the fillet brep through DoSurfaceFilleting, including
                // insertion and trimming as flagged, and are then combined into the target without
                // intersection.
                m_pTargetBrep.EditingEnabled = true;
                DoSurfaceFilleting(null);

                int lParamPropagateBoundary = 0;
                m_pTargetBrep.MergeBrep(m_pFilletBrep, IwMergeOperationType.CombineOnly, lParamPropagateBoundary, false);

                {
                    // Sew back together ...
                    double _junk_double = 0.1 * m_pTargetBrep.Tolerance;
                    // Sewing starts at 0.1 of the target tolerance and doubles until a pass
                    // deletes no edges or the tolerance reaches 1e-4 of the largest bounding-box
                    // diagonal component. For example, tolerance 1e-3 and diagonal 100 give passes
                    // at 1e-4, 2e-4, … up to 6.4e-3, which is at most seven passes.
                    IwExtent3d box = new IwExtent3d();
                    m_pTargetBrep.CalculateBoundingBox(ref box);
                    double dMaxTol = 0.0001 * box.DiagonalVector.MaxDimension;
                    IwSew sewiter = new IwSew(new IwSewCallBack(), _junk_double, false, false);
                    sewiter.m_bDoRegionNesting = true;
                    sewiter.m_bIgnoreProblems = false;
                    sewiter.m_bFastEdgeCompare = true;
                    for (; _junk_double < dMaxTol;)
                    {
                        sewiter.SetSewingTolerance(_junk_double);
                        try
                        {
                            int iEdgesChanged, iEdgesDeleted;
                            double dOverallSewTolUsed, dMaxSewTolUsed;
                            ParallelOptions poptions = new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount };
                            sewiter.DoSewing(m_pTargetBrep, poptions, null, null, out iEdgesChanged, out iEdgesDeleted, out dOverallSewTolUsed, out dMaxSewTolUsed, false);
                            if (iEdgesDeleted == 0)
                            {
                                break;
                            }
                            _junk_double *= 2.0;
                            sewiter.SetSewingTolerance(_junk_double);
                        }
                        catch
                        {
                            // A sewing exception records the error code and raises IwAssert.Fails.
                            FilletExecErr(IwFilletErrorType.ExecErrorSewingToOriginalBrep);
                            IwAssert.Fails();
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Fillets two given faces at a constant distance. The offset side of each surface comes
        /// from bOr1 and bOr2. A constant-distance solver is created for each intersection curve of
        /// the two offsets, and DoSurfaceFilleting then builds, inserts and trims the faces. When
        /// the offsets do not meet, the method returns without changing anything.
        /// </summary>
        public void ConstDistSurfaceFilleting(IwTArray<IwFace> rFaces, int rlCurrFaceIndex, IwTArray<IwFace> rFaces2, int rlCurrFaceIndex2, bool bOr1, bool bOr2, double dDistance, IwBoundaryTrimmingType eTrimType, int lCrossSectionType, double dTolerance, double dBlendScale)
        {
            IwFace psp = rFaces[rlCurrFaceIndex];
            IwFace psp2 = rFaces2[rlCurrFaceIndex2];

            IwSurface psurf1 = psp.Surface;
            IwSurface psurf2 = psp2.Surface;

            double dl1_lon = 1.0;
            double dl2_lon = 1.0;
            if (!bOr1)
            {
                dl1_lon = -1.0;
            }
            if (!bOr2)
            {
                dl2_lon = -1.0;
            }
            IwOffsetSurface offsurf1 = new IwOffsetSurface(dl1_lon * dDistance, psurf1, false);
            IwOffsetSurface offsurf2 = new IwOffsetSurface(dl2_lon * dDistance, psurf2, false);
            IwTArray<IwCurve> vCurves1 = new IwTArray<IwCurve>();
            IwTArray<IwCurve> vCurves2 = new IwTArray<IwCurve>();
            bool[] bEnable = { true, true };
            // The intersection tolerance scales with the distance. For example, a distance of 2
            // gives 0.002.
            double dTol = Math.Abs(dDistance) / 1000.0;
            offsurf1.GlobalSurfaceIntersect(offsurf1.NaturalUVDomain, offsurf2, offsurf2.NaturalUVDomain, bEnable, dTol, 0.0, null, vCurves1, vCurves2, null, null);

            if (vCurves1.Size == 0)
            {
                return;
            }
            // Several intersection curves are allowed only if none of them cross each other.
            if (vCurves1.Size > 1)
            {
                for (int i = 0; i < vCurves1.Size; i++)
                {
                    IwCurve pc = vCurves1[i];
                    var pinterval1 = pc.NaturalInterval;
                    for (int j = i + 1; j < vCurves1.Size; j++)
                    {
                        IwCurve pc2 = vCurves1[j];
                        var pinterval2 = pc2.NaturalInterval;

                        IwSolutionArray vsoln = new IwSolutionArray(10);
                        pc.GlobalCurveIntersect(pinterval1, pc2, pinterval2, dTol, vsoln);
                        if (vsoln.Size > 0)
                        {
                            IwAssert.Fails();
                        }
                    }
                }
            }

            IwFilletSurfaceGenerator pFSG = null;

            bool bcircular = false;
            if (lCrossSectionType == 1)
            {
                bcircular = true;
            }

            // Same generator mapping as EdgeLoopFilleting: 0 and 1 circular (flag set only for 1),
            // 2 linear, 3 to 5 blend modes 1 to 3.
            switch (lCrossSectionType)
            {
                case 0: // IW_FSG_CROSS_SECTION_CIRCULAR_ARC
                case 1: // IW_FSG_CROSS_SECTION_CIRCULAR_ARC_ORIG
                {
                    pFSG = new IwCircularCrossSectionFSG(bcircular, dTolerance * 100.0, false, false);
                    break;
                }
                case 2: // IW_FSG_CROSS_SECTION_LINEAR
                {

                    pFSG = new IwLinearCrossSectionFSG();
                    break;
                }
                case 3: // IW_FSG_CROSS_SECTION_ARC_BLEND
                {
                    pFSG = new IwBlendCurveCrossSectionFSG(dBlendScale, 1);
                    break;
                }
                case 4://IW_FSG_CROSS_SECTION_CGD3_BLEND
                {
                    pFSG = new IwBlendCurveCrossSectionFSG(dBlendScale, 2);
                    break;
                }
                case 5://IW_FSG_CROSS_SECTION_CURVATURE_BLEND
                {
                    pFSG = new IwBlendCurveCrossSectionFSG(dBlendScale, 3);
                    break;
                }
                default:
                    IwAssert.Fails();
                    break;
            }

            // One solver per paired curve. Each solver is seeded at x and y of both curves at the
            // 0.4567 fraction of their intervals.
            for (int k = 0; k < vCurves1.Size; k++)
            {
                var pcc1 = vCurves1[k];
                var dChckA1 = pcc1.NaturalInterval;

                var pcc2 = vCurves2[k];
                var dchck2 = pcc2.NaturalInterval;

                pcc1.EvaluatePoint(dChckA1.Evaluate(0.4567), out IwVector3d p1);
                pcc2.EvaluatePoint(dchck2.Evaluate(0.4567), out IwVector3d p2);
                IwVector2d uv1, uv2;
                uv1 = new IwVector2d();
                uv2 = new IwVector2d();
                uv1.x = p1.x;
                uv1.y = p1.y;
                uv2.x = p2.x;
                uv2.y = p2.y;


                IwFilletSolver pFS = new IwConstantDistanceFS(dTolerance, IwMath.DegreesToRadians(30.0), IwMath.DegreesToRadians(1.0), dDistance, psurf1, psurf2, bOr1, bOr2);

                pFS.SetFilletSurfaceGenerator(pFSG);
                LoadFilletSolver(pFS);
                pFS.CalcSurfaceFilletGeom(uv1, uv2, eTrimType);
            }
            DoSurfaceFilleting(null);
        }
        /// <summary>
        /// Like ConstDistSurfaceFilleting, but each radius's sign picks the offset side and the
        /// solver receives the magnitudes with side flags. For example, radii 2 and -3 offset the
        /// second surface by -3 and pass 3 with bOr2 false.
        /// </summary>
        public void ConstRadiusSurfaceFilleting(IwTArray<IwFace> rFaces, int rlCurrFaceIndex, IwTArray<IwFace> rFaces2, int rlCurrFaceIndex2, double dFilletRadius1, double dFilletRadius2, IwBoundaryTrimmingType eTrimType, int lCrossSectionType, double dTolerance, double dBlendScale)
        {
            IwFace psp = rFaces[rlCurrFaceIndex];
            IwFace psp2 = rFaces2[rlCurrFaceIndex2];

            IwSurface psurf1 = psp.Surface;
            IwSurface psurf2 = psp2.Surface;

            IwOffsetSurface offsurf1 = new IwOffsetSurface(dFilletRadius1, psurf1, false);
            IwOffsetSurface offsurf2 = new IwOffsetSurface(dFilletRadius2, psurf2, false);
            IwTArray<IwCurve> vCurves1 = new IwTArray<IwCurve>();
            IwTArray<IwCurve> vCurves2 = new IwTArray<IwCurve>();
            bool[] bEnable = { true, true };
            // The intersection tolerance is the sum of the radius magnitudes divided by 1000.
            // Radii 2 and -3 give 0.005.
            double dTol = (Math.Abs(dFilletRadius1) + Math.Abs(dFilletRadius2)) / 1000.0;
            offsurf1.GlobalSurfaceIntersect(offsurf1.NaturalUVDomain, offsurf2, offsurf2.NaturalUVDomain, bEnable, dTol, null, null, vCurves1, vCurves2, null, null);

            if (vCurves1.Size == 0)
            {
                return;
            }
            if (vCurves1.Size > 1)
            {
                for (int i = 0; i < vCurves1.Size; i++)
                {
                    IwCurve pc = vCurves1[i];
                    var pinterval1 = pc.NaturalInterval;
                    for (int j = i + 1; j < vCurves1.Size; j++)
                    {
                        IwCurve pc2 = vCurves1[j];
                        var pinterval2 = pc2.NaturalInterval;

                        IwSolutionArray vsoln = new IwSolutionArray(10);
                        pc.GlobalCurveIntersect(pinterval1, pc2, pinterval2, dTol, vsoln);
                        if (vsoln.Size > 0)
                        {
                            IwAssert.Fails();
                        }
                    }
                }
            }

            IwFilletSurfaceGenerator pFSG = null;

            bool bcircular = false;
            if (lCrossSectionType == 1)
            {
                bcircular = true;
            }

            switch (lCrossSectionType)
            {
                case 0: // IW_FSG_CROSS_SECTION_CIRCULAR_ARC
                case 1: // IW_FSG_CROSS_SECTION_CIRCULAR_ARC_ORIG
                {
                    pFSG = new IwCircularCrossSectionFSG(bcircular, dTolerance * 100.0, false, false);
                    break;
                }
                case 2: // IW_FSG_CROSS_SECTION_LINEAR
                {

                    pFSG = new IwLinearCrossSectionFSG();
                    break;
                }
                case 3: // IW_FSG_CROSS_SECTION_ARC_BLEND
                {
                    pFSG = new IwBlendCurveCrossSectionFSG(dBlendScale, 1);
                    break;
                }
                case 4://IW_FSG_CROSS_SECTION_CGD3_BLEND
                {
                    pFSG = new IwBlendCurveCrossSectionFSG(dBlendScale, 2);
                    break;
                }
                case 5://IW_FSG_CROSS_SECTION_CURVATURE_BLEND
                {
                    pFSG = new IwBlendCurveCrossSectionFSG(dBlendScale, 3);
                    break;
                }
                default:
                    IwAssert.Fails();
                    break;
            }

            for (int k = 0; k < vCurves1.Size; k++)
            {
                var pcc1 = vCurves1[k];
                var dChckA1 = pcc1.NaturalInterval;

                var pcc2 = vCurves2[k];
                var dchck2 = pcc2.NaturalInterval;

                pcc1.EvaluatePoint(dChckA1.Evaluate(0.4567), out IwVector3d p1);
                pcc2.EvaluatePoint(dchck2.Evaluate(0.4567), out IwVector3d p2);
                IwVector2d uv1, uv2;
                uv1 = new IwVector2d();
                uv2 = new IwVector2d();
                uv1.x = p1.x;
                uv1.y = p1.y;
                uv2.x = p2.x;
                uv2.y = p2.y;

                bool bOr1 = true;
                bool bOr2 = true;
                if (dFilletRadius1 < 0)
                {
                    bOr1 = false;
                }
                if (dFilletRadius2 < 0)
                {
                    bOr2 = false;
                }
                IwFilletSolver pFS = new IwConstantRadiusFS(dTolerance, IwMath.DegreesToRadians(30.0), IwMath.DegreesToRadians(1.0), Math.Abs(dFilletRadius1), Math.Abs(dFilletRadius2), psurf1, psurf2, bOr1, bOr2);

                pFS.SetFilletSurfaceGenerator(pFSG);
                LoadFilletSolver(pFS);
                pFS.CalcSurfaceFilletGeom(uv1, uv2, eTrimType);
            }
            DoSurfaceFilleting(null);
        }
        /// <summary>
        /// Fillets two faces with a radius given by a law curve. The offsets use the law's value at
        /// the middle of [0,1]. Two intersections are made: one over the natural (u,v) domains,
        /// which gives paired curves on each surface, and one over domains widened by 0.2, which
        /// gives the curve each solver follows. That curve is trimmed around the natural-domain
        /// span before a variable-radius solver is built for it. Trimming is forced on before
        /// DoSurfaceFilleting.
        /// </summary>
        public void VariableRadiusSurfaceFilleting(IwFace pFace, IwFace pFace2, bool bOr1, bool bOr2, IwLawCurve pLaw, IwBoundaryTrimmingType eTrimType, int lCrossSectionType, double dTolerance, double dBlendScale)
        {
            IwSurface psurf1 = pFace.Surface;
            IwSurface psurf2 = pFace2.Surface;

            IwExtent1d crvint = new IwExtent1d(0, 1);
            double[] vrlon = new double[3];
            pLaw.Evaluate(crvint.Evaluate(0.5), crvint, false, vrlon);

            double dlon1 = 1.0;
            double dlon2 = 1.0;

            // The first value returned by the law at the middle parameter 0.5 sets the offset
            // depth and the intersection tolerance.
            double dAvgLaw = vrlon[0];

            if (!bOr1)
            {
                dlon1 = -1.0;
            }
            if (!bOr2)
            {
                dlon2 = -1.0;
            }

            IwOffsetSurface offsurf1 = new IwOffsetSurface(dlon1 * dAvgLaw, psurf1, false);
            offsurf1.SetAllowExtension(true);
            IwOffsetSurface offsurf2 = new IwOffsetSurface(dlon2 * dAvgLaw, psurf2, false);
            offsurf2.SetAllowExtension(true);
            IwTArray<IwCurve> vCurves1 = new IwTArray<IwCurve>();
            IwTArray<IwCurve> vCurves2 = new IwTArray<IwCurve>();
            IwTArray<IwCurve> vCurvesNew = new IwTArray<IwCurve>();
            IwTArray<IwCurve> vCurvesDum = new IwTArray<IwCurve>();
            bool[] bEnable = { true, true };

            IwSurface pBaseOffSurf1 = offsurf1.BaseSurface;
            IwAssert.NotNull(pBaseOffSurf1);
            IwSurface pBaseOffSurf2 = offsurf2.BaseSurface;
            IwAssert.NotNull(pBaseOffSurf2);

            var uvdom1 = pBaseOffSurf1.NaturalUVDomain;
            var uvdom2 = pBaseOffSurf2.NaturalUVDomain;

            double dTol = dAvgLaw / 1000.0;

            // On the natural domains, vCurves2 receives one curve kind and vCurvesNew and
            // vCurvesDum receive the paired curves on surface 1 and surface 2, which later seed
            // the solver (u,v).
            offsurf1.GlobalSurfaceIntersect(uvdom1, offsurf2, uvdom2, bEnable, dTol, null, vCurves2, vCurvesNew, vCurvesDum, null, null);

            IwFilletSolver.SetupOffsetExtension(pBaseOffSurf1, ref uvdom1, 0.2);
            IwFilletSolver.SetupOffsetExtension(pBaseOffSurf2, ref uvdom2, 0.2);
            // On the widened domains only the first curve kind is kept, in vCurves1. Its index k
            // is assumed to match index k of the natural-domain lists.
            offsurf1.GlobalSurfaceIntersect(uvdom1, offsurf2, uvdom2, bEnable, dTol, null, vCurves1, null, null, null, null);

            if (vCurvesNew.Size == 0)
            {
                return;
            }
            if (vCurvesNew.Size > 1)
            {
                for (int i = 0; i < vCurvesNew.Size; i++)
                {
                    IwCurve pc = vCurvesNew[i];
                    var pinterval1 = pc.NaturalInterval;
                    for (int j = i + 1; j < vCurvesNew.Size; j++)
                    {
                        IwCurve pc2 = vCurvesNew[j];
                        var pinterval2 = pc2.NaturalInterval;

                        IwSolutionArray vsoln = new IwSolutionArray(10);
                        pc.GlobalCurveIntersect(pinterval1, pc2, pinterval2, dTol, vsoln);
                        if (vsoln.Size > 0)
                        {
                            IwAssert.Fails();
                        }
                    }
                }
            }

            IwFilletSurfaceGenerator pFSG = null;

            bool bCircular = false;
            if (lCrossSectionType == 1) // IW_FSG_CROSS_SECTION_CIRCULAR_ARC_ORIG
            {
                bCircular = true;
            }

            switch (lCrossSectionType)
            {
                case 0: // IW_FSG_CROSS_SECTION_CIRCULAR_ARC
                case 1: // IW_FSG_CROSS_SECTION_CIRCULAR_ARC_ORIG
                {
                    pFSG = new IwCircularCrossSectionFSG(bCircular, dTolerance * 100.0, false, false);
                    break;
                }
                case 2: // IW_FSG_CROSS_SECTION_LINEAR
                {

                    pFSG = new IwLinearCrossSectionFSG();
                    break;
                }
                case 3: // IW_FSG_CROSS_SECTION_ARC_BLEND
                {
                    pFSG = new IwBlendCurveCrossSectionFSG(dBlendScale, 1);
                    break;
                }
                case 4://IW_FSG_CROSS_SECTION_CGD3_BLEND
                {
                    pFSG = new IwBlendCurveCrossSectionFSG(dBlendScale, 2);
                    break;
                }
                case 5://IW_FSG_CROSS_SECTION_CURVATURE_BLEND
                {
                    pFSG = new IwBlendCurveCrossSectionFSG(dBlendScale, 3);
                    break;
                }
                default:
                    IwAssert.Fails();
                    break;
            }

            if (vCurves2.Size != vCurves1.Size)
            {
                IwAssert.Fails();
            }

            // The loop also indexes vCurvesNew and vCurvesDum by k, so all four lists must have
            // the same count.
            for (int k = 0; k < vCurves2.Size; k++)
            {
                var pcf = vCurves1[k];
                var pfFlrpt = vCurvesNew[k];
                var pfFlrint = vCurvesDum[k];
                var intskn6Extent = pfFlrpt.NaturalInterval;
                var crvIntsknExtent = pfFlrint.NaturalInterval;
                var newdomain = new IwExtent1d();
                // Minimal trimming keeps the overlap of the two paired curves' intervals. Any
                // other trim type keeps their union.
                if (eTrimType == IwBoundaryTrimmingType.IW_BT_MINIMAL)
                {
                    intskn6Extent.Intersect(crvIntsknExtent, ref newdomain);
                }
                else
                {
                    intskn6Extent.Union(crvIntsknExtent, ref newdomain);
                }
                // An open spine curve is cut down. The natural-domain curve's endpoints over that
                // span are projected onto the spine; if either projection fails, no solver is made
                // for this k.
                if (!pcf.IsClosed(newdomain))
                {
                    IwCurve pcfNew = vCurves2[k];
                    IwVector3d crv1pt1, crv1pt2;
                    crv1pt1 = new IwVector3d();
                    crv1pt2 = new IwVector3d();
                    pcfNew.EvaluatePoint(newdomain.Min, out crv1pt1);
                    pcfNew.EvaluatePoint(newdomain.Max, out crv1pt2);
                    double dRad1, dRad2, dSpacing;
                    bool bClosestPoint1, bClosestPoint2;
                    var dom = pcf.NaturalInterval;
                    pcf.DropPoint(dom, crv1pt1, null, dTolerance * 100.0, null, out bClosestPoint1, out dRad1, out dSpacing);
                    pcf.DropPoint(dom, crv1pt2, null, dTolerance * 100.0, null, out bClosestPoint2, out dRad2, out dSpacing);
                    if (!(bClosestPoint1 && bClosestPoint2))
                    {
                        continue;
                    }
                    // The span between the two projected parameters is widened by 20% of its
                    // length on each side and clamped to the spine's domain. Projections at 2 and
                    // 5 give [1.4, 5.6] before clamping.
                    newdomain.SetMinMax(dRad1, dRad1);
                    newdomain.AddValue(dRad2);
                    double dToLow = newdomain.Min - 0.2 * newdomain.Length;
                    double dToHigh = newdomain.Max + 0.2 * newdomain.Length;
                    dToLow = dom.ClampValue(dToLow);
                    dToHigh = dom.ClampValue(dToHigh);
                    newdomain.SetMinMax(dToLow, dToHigh);
                    pcf.Trim(ref newdomain);
                }
                var pcc1 = vCurvesNew[k];
                var pcf2 = vCurvesDum[k];
                var dChckA1 = pcc1.NaturalInterval;
                var dchck2 = pcf2.NaturalInterval;

                pcc1.EvaluatePoint(dChckA1.Evaluate(0.4567), out IwVector3d p1);
                pcf2.EvaluatePoint(dchck2.Evaluate(0.4567), out IwVector3d p2);
                IwVector2d uv1, uv2;
                uv1 = new IwVector2d();
                uv2 = new IwVector2d();
                uv1.x = p1.x;
                uv1.y = p1.y;
                uv2.x = p2.x;
                uv2.y = p2.y;

                // The solver takes both signs, the trimmed spine and the law. The seeds come from
                // the natural-domain paired curves at the 0.4567 fraction.
                IwFilletSolver pFS = new IwVariableRadiusSurfaceSurfaceFS(dTolerance, IwMath.DegreesToRadians(30.0), IwMath.DegreesToRadians(1.0), psurf1, psurf2, dlon1, dlon2, pcf, pLaw, false);

                pFS.SetFilletSurfaceGenerator(pFSG);
                LoadFilletSolver(pFS);
                pFS.CalcSurfaceFilletGeom(uv1, uv2, eTrimType);
            }
            SetDoTrimming(true);
            DoSurfaceFilleting(null);
        }
        /// <summary>
        /// Returns the solution with the smallest solution value. Callers reach it only after
        /// checking that the array is not empty, because an empty array would leave the index at
        /// 999999.
        /// </summary>
        private static IwSolution get_best_match(IwSolutionArray vSols)
        {
            double dmin = 1.7976931348623158e+307;
            int lSelect = 999999;
            for (int i = 0; i < vSols.Size; i++)
            {
                IwSolution pS = vSols[i];
                if (pS.m_vStart.m_dSolutionValue < dmin)
                {
                    dmin = pS.m_vStart.m_dSolutionValue;
                    lSelect = i;
                }
            }
            return vSols[lSelect];
        }
        /// <summary>
        /// Builds a rolling-ball blend between a surface and a curve around a given center curve.
        /// The surface contact curve comes from dropping the center curve onto the surface offset
        /// by the radius and lifting the result back onto the surface. At 101 samples along the
        /// center curve, a plane normal to the center tangent cuts the contact curve and pCurve,
        /// and an arc of radius |dFilletRadius| joins the two cut points around the center. Two
        /// rails are interpolated through those points and tangents, and the rails and arcs are
        /// swept into rpBlendSurface.
        /// </summary>
        public static void ConstRadiusSurfaceCurveBlending(IwSurface pSurface, IwCurve pCurve, IwCurve pCenterCurve, double dFilletRadius, int lCrossSectionType, double dBlendScale, double dTolerance, out IwBSplineSurface rpBlendSurface)
        {
            // Number of steps. Samples run from 0 to 100 inclusive, which gives 101 arcs.
            int igranny = 100;

            var center_curve_domain = pCenterCurve.NaturalInterval;
            pCenterCurve.EvaluatePoint(center_curve_domain.Evaluate(0.5), out IwVector3d center_approx_point);

            IwExtent2d surf_domain = pSurface.NaturalUVDomain;
            IwSolutionArray solnSurf = new IwSolutionArray(8);
            pSurface.GlobalPointSolve(surf_domain, IwSolverOperationType.Minimize, center_approx_point, dTolerance, null, IwSolutionRequestedType.All, solnSurf);
            if (solnSurf.Size < 1)
            {
                IwAssert.Fails();
            }
            IwSolution s = solnSurf[0];
            IwVector2d uv = new IwVector2d(s.m_vStart[0], s.m_vStart[1]);
            // su * sv gives the surface reference direction. If the center's midpoint lies behind
            // it, the radius is made negative so the offset moves toward the center curve.
            pSurface.Evaluate1stDerivatives(uv, true, true, out var surfpt, out var su, out var sv);
            var vaxdef = su * sv;
            var evecshouldpt = center_approx_point - surfpt;
            if (vaxdef.Dot(evecshouldpt) < -1e-12)
            {
                dFilletRadius = -Math.Abs(dFilletRadius);
            }

            IwOffsetSurface layersurfoff = new IwOffsetSurface(dFilletRadius, pSurface, false);

            IwExtent1d crv_domain = pCurve.NaturalInterval;
            IwTArray<IwCurve> layercurves = new IwTArray<IwCurve>();
            double dtolcinout, dcvparout;
            // Exactly one layer curve within tolerance is required.
            _ = layersurfoff.DropCurve(surf_domain, pCenterCurve, crv_domain, dTolerance, out dtolcinout, out dcvparout, layercurves);
            if (layercurves.Size != 1 || dtolcinout > dTolerance)
            {
                IwAssert.Fails();
            }
            var outcurve = layercurves[0];

            IwCurve oUVcstep = null;
            double dtolonsurf;
            // The lifted curve, oUVcstep, is the surface contact curve intersected by each plane
            // below.
            pSurface.LiftCurve(surf_domain, outcurve, outcurve.NaturalInterval, dTolerance, out dtolonsurf, out oUVcstep, false);

            IwExtent1d center_crv_domain = oUVcstep.NaturalInterval;
            bool bwentsurfwrong = false;

            double dstep = 1.0 / igranny;
            IwTArray<IwBSplineCurve> vECurves = new IwTArray<IwBSplineCurve>();
            IwTArray<double> vparams = new IwTArray<double>();
            IwTArray<IwVector3d> vEloc = new IwTArray<IwVector3d>();
            IwTArray<IwVector3d> vCloc = new IwTArray<IwVector3d>();
            IwTArray<IwVector3d> vEds1 = new IwTArray<IwVector3d>();
            IwTArray<IwVector3d> vCds1 = new IwTArray<IwVector3d>();

            for (int i = 0; i <= igranny; i++)
            {
                double dcur = i * dstep;
                // The last sample is set to 1.0 exactly so that accumulated steps of 0.01 still
                // land on the domain end.
                if (i == igranny)
                {
                    dcur = 1.0;
                }
                dcur = center_curve_domain.Evaluate(dcur);

                IwVector3d[] vDerivs = new IwVector3d[2];
                pCenterCurve.Evaluate(dcur, 1, true, vDerivs);
                IwVector3d center_pt = vDerivs[0];
                IwVector3d centertan = vDerivs[1];
                centertan.Unitize();
                // Once a sample has shown a reversed turning direction, every later tangent is
                // flipped too, so all arcs turn the same way.
                if (bwentsurfwrong)
                {
                    centertan = -centertan;
                }
                // The plane is written as tangent·x + ddotpr = 0, so it passes through the current
                // center point.
                double ddotpr = -center_pt.Dot(centertan);
                IwSolutionArray vsoln = new IwSolutionArray(16);
                // Intersection with the plane is retried at ten times the tolerance before
                // failing. The same pattern is used for pCurve below.
                oUVcstep.GlobalPropertyAnalysis(center_crv_domain, IwCurvePropertyType.PlaneIntersection, ddotpr, centertan, dTolerance, vsoln);
                if (vsoln.Size == 0)
                {
                    oUVcstep.GlobalPropertyAnalysis(center_crv_domain, IwCurvePropertyType.PlaneIntersection, ddotpr, centertan, 10 * dTolerance, vsoln);
                    if (vsoln.Size == 0)
                    {
                        IwAssert.Fails();
                    }
                }
                IwSolution bestoffsolu = get_best_match(vsoln);
                oUVcstep.Evaluate(bestoffsolu.m_vStart[0], 1, true, vDerivs);
                IwVector3d offset_pt = vDerivs[0];
                IwVector3d offsettan = vDerivs[1];

                pCurve.GlobalPropertyAnalysis(crv_domain, IwCurvePropertyType.PlaneIntersection, ddotpr, centertan, dTolerance, vsoln);
                if (vsoln.Size == 0)
                {
                    pCurve.GlobalPropertyAnalysis(crv_domain, IwCurvePropertyType.PlaneIntersection, ddotpr, centertan, 10 * dTolerance, vsoln);
                    if (vsoln.Size == 0)
                    {
                        IwAssert.Fails();
                    }
                }
                IwSolution basedoffsolu = get_best_match(vsoln);
                pCurve.Evaluate(basedoffsolu.m_vStart[0], 1, true, vDerivs);
                IwVector3d base_pt = vDerivs[0];
                IwVector3d basetan = vDerivs[1];
                IwVector3d offsetvec = offset_pt - center_pt;
                IwVector3d basedvec = base_pt - center_pt;
                double doffset = offsetvec.Length();
                double dbased = basedvec.Length();
                // The arc angle is measured counterclockwise about the tangent, from the contact
                // direction to the pCurve direction.
                centertan.CCWAngleBetweenInRadians(offsetvec, basedvec, out var angle_between_vecs);
                // A negative angle flips the tangent and makes the angle positive, and the flip
                // stays for the rest of the samples.
                if (angle_between_vecs < 0)
                {
                    bwentsurfwrong = true;
                    centertan = -centertan;
                    angle_between_vecs = -angle_between_vecs;
                }
                // On the first sample only, an angle above π is taken the other way round. For
                // example, 4.0 radians becomes 2π − 4.0, about 2.28.
                if (i == 0 && angle_between_vecs > Math.PI)
                {
                    bwentsurfwrong = true;
                    centertan = -centertan;
                    angle_between_vecs = 2.0 * Math.PI - angle_between_vecs;
                }

                double dangle1 = 0;
                // CreateCircleSegment takes degrees. An angle of π/2 becomes an arc from 0 to 90.
                double dangle2 = (angle_between_vecs * 180.0) / Math.PI;
                offsetvec.Unitize();
                // The arc plane is spanned by the contact direction and tangent × contact
                // direction, with the arc starting at the contact point.
                IwVector3d normal = centertan * offsetvec;
                normal.Unitize();
                IwAxis2Placement circleplace = new IwAxis2Placement(false);
                circleplace.SetCanonical(center_pt, offsetvec, normal);
                IwBSplineCurve bc7 = null;
                IwBSplineCurve.CreateCircleSegment(3, circleplace, Math.Abs(dFilletRadius), dangle1, dangle2, IwNurbCircleParam.Quadric, out bc7);
                vECurves.Add(bc7);
                vparams.Add(dcur);
                vEloc.Add(offset_pt);
                vCloc.Add(base_pt);
                vCds1.Add(offsettan);
                vEds1.Add(basetan);
            }

            IwBSplineCurve p1 = null;
            // Both rails are degree-3 interpolants through the arc endpoints and tangents, using
            // the sample parameters as knots, so rail and arc indices line up.
            IwCurve.CreateByInterpolateWithKnots(3, vEloc, vCds1, vparams, out p1);

            IwBSplineCurve p2 = null;
            IwCurve.CreateByInterpolateWithKnots(3, vCloc, vEds1, vparams, out p2);

            IwStatus itsainio = IwBSplineSurface.CreateRailsSweeperSurface(new IwTArray<IwBSplineCurve>() { p1, p2 }, vECurves, out rpBlendSurface, null);
            if (itsainio != IwStatus.Success)
            {
                IwAssert.Fails();
            }
        }

        /// <summary>
        /// Computes constant-radius fillet surfaces between two bare surfaces, without any brep
        /// merging, and appends them to rFilletSurfs. The caller supplies a curve in the (u,v)
        /// space of each surface to seed the solve. The cross-section mapping differs from the brep
        /// methods: 1 is linear, 2 is circular with the circular flag off, and 3 is circular with
        /// it on. The circular tolerance is fixed at 0.1.
        /// </summary>
        public static void CreateSurfaceFillets(IwSurface pSurface1, IwSurface pSurface2,
            IwCurve pUVCurve1, IwCurve pUVCurve2,
            double dTolerance, double dFilletRadius1, double dFilletRadius2, int lCrossSectionType,
            IwTArray<IwBSplineSurface> rFilletSurfs)
        {
            // A temporary executive with no target brep, used only to register the solver.
            IwFilletExecutive pFExec = new IwFilletExecutive(null, false);
            IwFilletSurfaceGenerator pFSG = null;
            bool bCircular = true;
            double dCircTol = 0.1;
            bool bMapRepeatedParam = false;
            bool bUseUnSimplified = false;

            switch (lCrossSectionType)
            {
                case 1:
                {
                    pFSG = new IwLinearCrossSectionFSG();
                    break;
                }
                case 2:
                {
                    bCircular = false;
                    pFSG = new IwCircularCrossSectionFSG(bCircular, dCircTol, bMapRepeatedParam, bUseUnSimplified);
                    break;
                }
                case 3:
                {
                    pFSG = new IwCircularCrossSectionFSG(bCircular, dCircTol, bMapRepeatedParam, bUseUnSimplified);
                    break;
                }
                default:
                    IwAssert.Fails();
                    break;
            }

            // Seeds are x and y of each UV curve at the 0.4567 fraction of its interval.
            var alwaysInside1 = pUVCurve1.NaturalInterval;
            var alwaysInside2 = pUVCurve2.NaturalInterval;

            pUVCurve1.EvaluatePoint(alwaysInside1.Evaluate(0.4567), out IwVector3d ptOnUV1);
            pUVCurve2.EvaluatePoint(alwaysInside2.Evaluate(0.4567), out IwVector3d ptOnUV2);
            IwVector2d uv1, uv2;
            uv1 = new IwVector2d();
            uv2 = new IwVector2d();
            uv1.x = ptOnUV1.x;
            uv1.y = ptOnUV1.y;
            uv2.x = ptOnUV2.x;
            uv2.y = ptOnUV2.y;

            // Negative radii select the opposite side, and the solver receives magnitudes.
            bool bOr1 = true;
            bool bOr2 = true;
            if (dFilletRadius1 < 0)
            {
                bOr1 = false;
            }
            if (dFilletRadius2 < 0)
            {
                bOr2 = false;
            }

            IwConstantRadiusFS pFS = new IwConstantRadiusFS(dTolerance, IwMath.DegreesToRadians(30.0), IwMath.DegreesToRadians(1.0), 
                Math.Abs(dFilletRadius1), Math.Abs(dFilletRadius2), pSurface1, pSurface2, bOr1, bOr2);
            
            // Reverse trimming is turned off for this solve.
            pFS.SetReverseTrim(false);


            pFS.SetFilletSurfaceGenerator(pFSG);
            pFExec.LoadFilletSolver(pFS);

            IwFace pFace1 = null, pFace2 = null;

            // Faces spanning each surface's whole natural domain are created in an auxiliary brep
            // before the geometry is computed.
            IwBrep pAuxBrep = new IwBrep();
            pAuxBrep.CreateFaceFromSurface(pSurface1, pSurface1.NaturalUVDomain, out pFace1);
            pAuxBrep.CreateFaceFromSurface(pSurface2, pSurface2.NaturalUVDomain, out pFace2);

            pAuxBrep.EditingEnabled = true;

            // No boundary trimming is applied to the resulting fillets.
            pFS.CalcSurfaceFilletGeom(uv1, uv2, IwBoundaryTrimmingType.IW_BT_NONE);

            IwTArray<IwFilletGeom> vFilGeoms = new IwTArray<IwFilletGeom>();
            pFS.GetFilletGeoms(vFilGeoms);
            // Each produced surface is moved to the caller, and its geom is told to forget it, so
            // the caller alone holds the surface. rFilletSurfs is appended to, not cleared.
            for (int i = 0; i < vFilGeoms.Size; i++)
            {
                var fg = vFilGeoms[i];
                IwBSplineSurface pfSurf = fg.FilletSurface;
                if (pfSurf != null)
                {
                    rFilletSurfs.Add(pfSurf);
                    fg.SetFilletSurface(null);
                }
            }
        }
        /// <summary>
        /// Debug drawing. The brep's faces are drawn in red with a cyan normal at each surface's
        /// (u,v) midpoint. A null brep draws nothing.
        /// </summary>
        public void DrawFacesDebug(IwBrep pBrep)
        {
            if (pBrep == null)
            {
                return;
            }
            IwTArray<IwFace> vfaces = new IwTArray<IwFace>();
            pBrep.GetFaces(vfaces);
            Gfx.Erase();
            for (int i = 0; i < vfaces.Size; i++)
            {
                Gfx.Red();
                IwFace pf = vfaces[i];
                pf.Draw();
                IwSurface ps = pf.Surface;
                ps.EvaluateNormal(ps.NaturalUVDomain.Evaluate(0.5, 0.5), true, true, out var normpt, out var norm);
                Gfx.Cyan();
                norm.Draw(normpt);
            }
            Gfx.Show(false);
        }
        /// <summary>
        /// Builds the fillet brep from the loaded solvers and corners in stages: corner topology
        /// and vertex geometry; topology adjustment of non-degenerate corners; solver geometry;
        /// corner vertex and edge geometry again; rail trimming; optional rollover handling; full
        /// corner geometry; faces. A failing item records its error and sets eStatus, and
        /// IwAssert.Fails is raised between stages when anything failed. The faces are then tagged
        /// and sewn.
        /// </summary>
        public void CreateFilletBrep(IwFilletErrorInfo pOptFilletErrorInfo)
        {
            IwAssert.NotNull(m_pTargetBrep);

            IwStatus eStatus = IwStatus.Success;

            double dTargetTol = m_pTargetBrep.Tolerance;
            // The fillet brep works at a tenth of the target tolerance until the end, when the
            // target tolerance is restored. A target of 0.01 gives 0.001 while building.
            m_pFilletBrep.SetTolerance(0.1 * dTargetTol);
            // DoFilleting reads this sink after the call to decide whether to continue.
            m_pFilletErrors = pOptFilletErrorInfo;

            {
                // construct the fillet corners from the vertex-edge maps ...

                for (int i = 0; i < m_vFilletCorners.Size; i++)
                {
                    // If topology fails for a corner, its vertex geometry is skipped. A
                    // vertex-geometry failure moves on to the next corner.
                    IwFilletCorner pCorner = m_vFilletCorners[i];
                    try
                    {
                        pCorner.MakeCornerTopology(); // can throw
                    }
                    catch
                    {
                        FilletCornerErr(pCorner, IwFilletErrorType.CornerUnableToMakeTopology);
                        eStatus = IwStatus.Error;
                        continue;
                    }

                    try
                    {
                        pCorner.CalcCornerVertGeom(); // can throw
                    }
                    catch
                    {
                        FilletCornerErr(pCorner, IwFilletErrorType.CornerVertexComputationFailure);
                        eStatus = IwStatus.Error;
                        continue;
                    }
                }

                if (eStatus != IwStatus.Success)
                {
                    IwAssert.Fails();
                }

                // Topology is adjusted only for corners whose CheckDegeneracy does not return
                // true.
                for (int i = 0; i < m_vFilletCorners.Size; i++)
                {
                    IwFilletCorner pCorner = m_vFilletCorners[i];
                    if (pCorner.CheckDegeneracy() != true)
                    {
                        try
                        {
                            pCorner.AdjustTopology(); // can throw 
                        }
                        catch
                        {
                            FilletCornerErr(pCorner, IwFilletErrorType.CornerTopologyAdjustmentFailure);
                            eStatus = IwStatus.Error;
                        }
                    }
                }
            }

            if (eStatus != IwStatus.Success)
            {
                IwAssert.Fails();
            }

            // Solver geometry is computed after the first corner pass, and corner vertex geometry
            // is then computed again over the result.
            for (int i = 0; i < m_vFilletSolvers.Size; i++)
            {
                IwFilletSolver pFS = m_vFilletSolvers[i];
                try
                {
                    pFS.CalcFilletGeom(); // can throw 
                }
                catch
                {
                    FilletSolverErr(pFS, IwFilletErrorType.EdgeSurfaceComputationFailure);
                    eStatus = IwStatus.Error;
                }
            }

            if (eStatus != IwStatus.Success)
            {
                IwAssert.Fails();
            }

            for (int i = 0; i < m_vFilletCorners.Size; i++)
            {
                IwFilletCorner pCorner = m_vFilletCorners[i];
                try
                {
                    pCorner.CalcCornerVertGeom();//can throw
                }
                catch
                {
                    FilletCornerErr(pCorner, IwFilletErrorType.CornerVertexComputationFailure);
                    eStatus = IwStatus.Error;
                }
                try
                {
                    pCorner.CalcCornerEdgeGeom();//can throw
                }
                catch
                {
                    FilletCornerErr(pCorner, IwFilletErrorType.CornerEdgeComputationFailure);
                    eStatus = IwStatus.Error;
                }
            }

            if (eStatus != IwStatus.Success)
            {
                IwAssert.Fails();
            }

            for (int i = 0; i < m_vFilletSolvers.Size; i++)
            {
                IwFilletSolver pFS = m_vFilletSolvers[i];
                try
                {
                    pFS.TrimRails();
                }
                catch
                {
                    FilletSolverErr(pFS, IwFilletErrorType.EdgeUnableToTrimRailCurve);
                    eStatus = IwStatus.Error;
                }
            }

            if (eStatus != IwStatus.Success)
            {
                IwAssert.Fails();
            }

            // TestRollOver collects corners that the solvers split. Those corners get their edges
            // reinitialized and recomputed before full corner geometry.
            if (m_bDoClassificationFlag)
            {
                IwTArray<IwFilletCorner> vpSplitupCorners = new IwTArray<IwFilletCorner>();

                for (int i = 0; i < m_vFilletSolvers.Size; i++)
                {
                    IwFilletSolver pFS = m_vFilletSolvers[i];
                    try
                    {
                        pFS.TestRollOver(vpSplitupCorners);
                    }
                    catch
                    {
                        FilletSolverErr(pFS, IwFilletErrorType.UnableToProcessRollover);
                        eStatus = IwStatus.Error;
                    }
                }

                for (int i = 0; i < vpSplitupCorners.Size; i++)
                {
                    IwFilletCorner pFC = vpSplitupCorners[i];
                    pFC.ReInitializeCornerEdges();

                    try
                    {
                        pFC.CalcCornerEdgeGeom(); // can throw 
                    }
                    catch
                    {
                        FilletCornerErr(pFC, IwFilletErrorType.CornerEdgeComputationFailure);
                        eStatus = IwStatus.Error;
                    }
                }
            }

            if (eStatus != IwStatus.Success)
            {
                IwAssert.Fails();
            }

            for (int i = 0; i < m_vFilletCorners.Size; i++)
            {
                IwFilletCorner pFC = m_vFilletCorners[i];
                try
                {
                    pFC.CalcCornerGeom(); // can throw 
                }
                catch
                {
                    FilletCornerErr(pFC, IwFilletErrorType.CornerGeometryComputationFailure);
                    eStatus = IwStatus.Error;
                }
            }

            if (eStatus != IwStatus.Success)
            {
                IwAssert.Fails();
            }

            // Every geom of every solver becomes faces of the fillet brep, and a failure records
            // the owning solver.
            for (int i = 0; i < m_vFilletSolvers.Size; i++)
            {
                IwFilletSolver pFS = m_vFilletSolvers[i];
                for (int fgc = 0; fgc < pFS.m_vFilletGeoms.Size; fgc++)
                {
                    IwFilletGeom pFG = pFS.m_vFilletGeoms[fgc];
                    try
                    {
                        pFG.MakeFaceBrep(m_pFilletBrep); //can throw
                    }
                    catch
                    {
                        FilletSolverErr(pFS, IwFilletErrorType.EdgeFilletFaceCreation);
                        eStatus = IwStatus.Error;
                    }
                }
            }

            if (eStatus != IwStatus.Success)
            {
                IwAssert.Fails();
            }

            // Every fillet brep edge carries m_pAttributeE from here until the finalizer removes
            // it.
            IwTArray<IwEdge> vedg = new IwTArray<IwEdge>();
            m_pFilletBrep.GetEdges(vedg);
            for (int i = 0; i < vedg.Size; i++)
            {
                vedg[i].AddAttribute(m_pAttributeE);
            }

            // The first sew runs at the fillet brep's own tolerance with problems ignored and no
            // validation.
            IwSew Iter = new IwSew(new IwSewCallBack(), m_pFilletBrep.Tolerance, true, true);
            Iter.m_bDoRegionNesting = false;
            Iter.m_bIgnoreProblems = true;
            Iter.m_bFastEdgeCompare = true;
            Iter.m_bValidateResult = false;

            int iEdgesChanged, iEdgesDeleted;
            double dOverallSewTolUsed, dMaxSewTolUsed;
            try
            {
                ParallelOptions poptions = new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount };
                Iter.DoSewing(m_pFilletBrep, poptions, null, null, out iEdgesChanged, out iEdgesDeleted, out dOverallSewTolUsed, out dMaxSewTolUsed, false);
            }
            catch
            {
                FilletExecErr(IwFilletErrorType.ExecErrorSewingFillets);
                IwAssert.Fails();
            }

            // Two more sewing passes at 1× and 2× the target tolerance. A target of 0.01 gives
            // 0.01 and then 0.02.
            try
            {
                for (int ii = 1; ii <= 2; ii++)
                {
                    Iter.SetSewingTolerance(ii * dTargetTol);
                    ParallelOptions poptions = new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount };
                    Iter.DoSewing(m_pFilletBrep, poptions, null, null, out iEdgesChanged, out iEdgesDeleted, out dOverallSewTolUsed, out dMaxSewTolUsed, false);
                }
            }
            catch
            {
                FilletExecErr(IwFilletErrorType.ExecErrorSewingFillets);
                IwAssert.Fails();
            }

            m_pFilletBrep.SetTolerance(dTargetTol);
        }
        /// <summary>
        /// Turns each filleted vertex's collected edgeuse list into a corner and stores the corner
        /// in place of the list. When IwFilletCorner.Create returns null, a message is raised and
        /// the vertex is removed from the map, so later lookups for it throw.
        /// </summary>
        public void CreateFilletCorners(bool bMakeBevelCorner, IwFilletErrorInfo pOptFilletErrorInfo)
        {
            for (int i = 0; i < m_vFilletedVertices.Size; i++)
            {
                IwVertex pStartV = m_vFilletedVertices[i];
                // The cast assumes the value is still a list, so this must run once, after all
                // solvers are loaded.
                var vpEU = (IwTArray<IwEdgeuse>)m_vVertexCornerMap[pStartV];
                IwAssert.NotNull(vpEU);


                IwFilletCorner pCorner = IwFilletCorner.Create(pStartV, vpEU, this);
                if (pCorner == null)
                {
                    IwAssert.Message(StringTable.GetString(2664));
                    bool res = m_vVertexCornerMap.Remove(pStartV);
                }
                else
                {
                    // The map key is reused: the list entry is removed and the corner is added
                    // under the same vertex.
                    m_vFilletCorners.Add(pCorner);
                    bool b = m_vVertexCornerMap.Remove(pStartV);
                    m_vVertexCornerMap.Add(pStartV, pCorner);
                }
            }
        }
        /// <summary>
        /// Runs the whole brep fillet after the solvers and corners are set up. It builds the
        /// fillet brep, then either runs the piecewise merge or links the fillet brep edges,
        /// inserts intersection topology, optionally merges globally, and, when trimming is on,
        /// deletes the unwanted faces, merges, sews, removes temporary topo edges and
        /// post-processes. At the end, any edge that is neither manifold, lamina nor wire is
        /// reported. The optional error info's stage field follows the progress.
        /// </summary>
        public void DoFilleting(IwFilletErrorInfo pOptFilletErrorInfo)
        {
            if (pOptFilletErrorInfo != null)
            {
                pOptFilletErrorInfo.m_eStage = IwFilletStageType.None;
            }

            // An exception from CreateFilletBrep is recorded as a fillet-brep creation error.
            try
            {
                CreateFilletBrep(pOptFilletErrorInfo);
            }
            catch
            {
                FilletExecErr(IwFilletErrorType.ExecErrorCreatingFilletBrep);
                IwAssert.Fails();
            }
            // Without a whole fillet brep the target is left as it was.
            if (m_pFilletErrors != null && m_pFilletErrors.m_lErrorCode != 0)
            {
                return;
            }

            if (pOptFilletErrorInfo != null)
            {
                pOptFilletErrorInfo.m_eStage = IwFilletStageType.CreatedFilletBrep;
            }

            // The target becomes editable only now, and the intersector is pointed at the target
            // and fillet breps for every merge path below.
            m_pTargetBrep.EditingEnabled = true;
            m_pTargetBrep.MakeComposites = true;
            TopologyIntersector.SetPrimaryBrep(m_pTargetBrep);
            TopologyIntersector.SetOtherBrep(m_pFilletBrep);

            if (m_bDoPiecewiseMerge)
            {
                DoPiecewiseMerge();
                return;
            }

            // Fillet edges must be linked to their fillet brep edges before topology insertion
            // uses them.
            SetFilletBrepEdgeMap();

            IwTArray<IwFilletGeom> vFilGeoms = new IwTArray<IwFilletGeom>();
            if (m_bDoTopologyInsertion)
            {
                for (int i = 0; i < m_vFilletSolvers.Size; i++)
                {
                    m_vFilletSolvers[i].GetFilletGeoms(vFilGeoms);
                    for (int j = 0; j < vFilGeoms.Size; j++)
                    {
                        vFilGeoms[j].InsertIntersectionTopology(null);
                    }
                }
                for (int i = 0; i < m_vFilletCorners.Size; i++)
                {
                    m_vFilletCorners[i].InsertIntersectionTopology();
                }
                if (pOptFilletErrorInfo != null)
                {
                    pOptFilletErrorInfo.m_eStage = IwFilletStageType.TopologyInsertion;
                }
            }
            // This mode stops after combining the two breps, with no trimming, sewing or final
            // edge check.
            if (m_bMergeFilletsOnly)
            {
                m_pTargetBrep.MergeBrep(m_pFilletBrep, IwMergeOperationType.CombineOnly, 0, false);
                return;
            }
            if (m_bDoGlobalMerge)
            {
                TopologyIntersector.m_lIntersectLaminaEdges = 1;
                TopologyIntersector.Set3DApproximationTolerance(m_pTargetBrep.Tolerance);
                TopologyIntersector.IntersectInsertRelate();
                if (pOptFilletErrorInfo != null)
                {
                    pOptFilletErrorInfo.m_eStage = IwFilletStageType.GlobalMerge;
                }
            }

            // The trimming path. Vertices and edges of the target that the intersector paired with
            // fillet brep topology are marked together with their partners, before the geoms
            // choose which original faces to keep.
            if (m_bDoTrimming)
            {
                IwTopologyIntersector TInt = TopologyIntersector;

                // A new mark is started on the infinite region before the Mark calls on the paired
                // topology below.
                int lLostFoundMark = m_pTargetBrep.InfiniteRegion.NewMark();

                IwTArray<IwVertex> vVertsOnTargetBrep = new IwTArray<IwVertex>();
                m_pTargetBrep.GetVertices(vVertsOnTargetBrep);
                for (int i = 0; i < vVertsOnTargetBrep.Size; i++)
                {
                    IwVertex other = (IwVertex)TInt.GetOther(vVertsOnTargetBrep[i]);
                    if (other != null)
                    {
                        other.Mark(); // just intersected vertices on targetbrep
                        vVertsOnTargetBrep[i].Mark();
                    }
                }
                IwTArray<IwEdge> vEdgesOnTargetBrep = new IwTArray<IwEdge>();
                m_pTargetBrep.GetEdges(vEdgesOnTargetBrep);
                int lCount = 0;
                for (int i = 0; i < vEdgesOnTargetBrep.Size; i++)
                {
                    IwEdge edge = vEdgesOnTargetBrep[i];
                    IwEdge other = (IwEdge)TInt.GetOther(edge);
                    if (other != null)
                    {
                        lCount++;
                        edge.Mark();
                        other.Mark();
                    }
                }

                // TrimOriginalSurfaces splits faces into kept (small) and removed (big) lists.
                // Every fillet brep face not on the small list is added to the big list before
                // deletion.
                IwTArray<IwFace> vBigFaces = new IwTArray<IwFace>();
                IwTArray<IwFace> vSmallFaces = new IwTArray<IwFace>();

                for (int i = 0; i < m_vFilletSolvers.Size; i++)
                {
                    m_vFilletSolvers[i].GetFilletGeoms(vFilGeoms);
                    for (int j = 0; j < vFilGeoms.Size; j++)
                    {
                        vFilGeoms[j].TrimOriginalSurfaces(vSmallFaces, vBigFaces);
                    }
                }

                IwTArray<IwFace> vAllFaces = new IwTArray<IwFace>();
                m_pFilletBrep.GetFaces(vAllFaces);
                for (int i = 0; i < vAllFaces.Size; i++)
                {
                    IwFace pFace = vAllFaces[i];
                    int lFound;
                    if (vSmallFaces.FindElement(pFace, out lFound) != true)
                        vBigFaces.AddUnique(pFace);
                }
                TopologyIntersector.DeleteFaces(vBigFaces, true);

                // ... mark the active fillet brep edge attributes ...

                IwTArray<IwAttribute> vAttrsMarked = new IwTArray<IwAttribute>();

                IwTArray<IwEdge> vpEdges = new IwTArray<IwEdge>();
                m_pFilletBrep.GetEdges(vpEdges);


                // Topo edges lying on an original edge or on a side face get a fresh marker
                // attribute on their fillet brep edge. After the merge, those edges are found
                // again through the marker's users.
                for (int i = 0; i < m_vTopoEdges.Size; i++)
                {
                    IwFilletEdge pFE = m_vTopoEdges[i] as IwFilletEdge;
                    if (pFE != null)
                    {
                        if (pFE.FilletEdgeType == IwFilletEdgeType.IW_FE_ON_EDGE
                            || pFE.FilletEdgeType == IwFilletEdgeType.IW_FE_TOPO_EDGE_ON_SIDE_FACE)
                        {
                            if (pFE.Curve != null)
                            {
                                IwEdge pFilletE = pFE.GetFilletBrepEdge();
                                if (pFilletE != null)
                                {
                                    int lIndex;
                                    if (vpEdges.FindElement(pFilletE, out lIndex) == true)
                                    {
                                        IwAttribute Attr = new IwAttribute(110, IwAttributeBehaviorType.StandaloneReference);
                                        pFilletE.AddAttribute(Attr);
                                        vAttrsMarked.Add(Attr);
                                    }
                                }
                            }
                        }
                    }
                }

                // ... merge fillets into target brep ...

                m_pTargetBrep.MergeBrep(m_pFilletBrep, IwMergeOperationType.CombineOnly, 0, false);

                // After the combine, the fillet brep's contents belong to the target, and the
                // fillet brep object itself is disposed.
                if (pOptFilletErrorInfo != null)
                {
                    pOptFilletErrorInfo.m_eStage = IwFilletStageType.LocalMerge;
                }

                m_pFilletBrep.Dispose();

                // ... and sew the faces back together ...

                double dinit_sewtol = 0.1 * m_pTargetBrep.Tolerance;
                // Sewing starts at 0.1 of the target tolerance and doubles until a pass deletes no
                // edges, capped at 8e-4 of the largest bounding-box diagonal component. Tolerance
                // 1e-3 and diagonal 100 allow passes from 1e-4 to 5.12e-2, at most ten.
                IwExtent3d box = new IwExtent3d();
                m_pTargetBrep.CalculateBoundingBox(ref box);
                double dMaxTol = 0.0008 * box.DiagonalVector.MaxDimension;
                IwSew Iter = new IwSew(new IwSewCallBack(), dinit_sewtol, true, true);
                Iter.m_bDoRegionNesting = true;
                Iter.m_bIgnoreProblems = false;
                Iter.m_bValidateResult = false;

                for (; dinit_sewtol < dMaxTol;)
                {
                    Iter.SetSewingTolerance(dinit_sewtol);
                    int ilCount = 0;
                    try
                    {
                        int iEdgesChanged;
                        double dOverallSewTolUsed, dMaxSewTolUsed;
                        ParallelOptions poptions = new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount };
                        Iter.DoSewing(m_pTargetBrep, poptions, null, null, out iEdgesChanged, out ilCount, out dOverallSewTolUsed, out dMaxSewTolUsed, false);

                        if (ilCount == 0)
                        {
                            break; // done
                        }

                        dinit_sewtol *= 2.0;
                        Iter.SetSewingTolerance(dinit_sewtol);
                    }
                    catch
                    {
                        FilletExecErr(IwFilletErrorType.ExecErrorSewingToOriginalBrep);
                        IwAssert.Fails();
                        // A failed pass leaves the tolerance as it was, so the loop stops here.
                        break;
                    }
                }
                // The intersector's primary brep is reset to the sewn target.
                TInt.SetPrimaryBrep(m_pTargetBrep);

                // ... cleanup topological point attributes ...

                m_vTopoEdges.ReSet();
                // The topo-edge list is rebuilt from the marker attributes. Each marker is
                // expected to sit on exactly one edge of the merged target.
                IwTArray<IwAObject> vpUsers = new IwTArray<IwAObject>();
                for (int i = 0; i < vAttrsMarked.Size; i++)
                {
                    vAttrsMarked[i].GetUsers(vpUsers); // those user(s) should be edges ...
                    if (vpUsers.Size != 0)
                    {
                        IwAssert.IsTrue(vpUsers.Size == 1);
                        m_vTopoEdges.Add(vpUsers[0] as IwEdge);
                    }
                }

                // The topo edges are removed first and the boolean post-processing runs next. The
                // fillet brep reference is then cleared because its contents now live in the
                // target.
                RemoveTopoEdges();
                BooleanPostProcess(true);
                m_pFilletBrep = null;

                if (pOptFilletErrorInfo != null)
                {
                    pOptFilletErrorInfo.m_eStage = IwFilletStageType.LocalSewAndClean;
                }
            }

            // The non-manifold check runs whether or not trimming was done. The first offending
            // edge records the error and ends the method.
            IwTArray<IwEdge> vpFinalEdges = new IwTArray<IwEdge>();
            m_pTargetBrep.GetEdges(vpFinalEdges);
            for (int i = 0; i < vpFinalEdges.Size; i++)
            {
                IwEdge pe = vpFinalEdges[i];
                if (pe.IsManifold() != true && pe.IsLamina() != true && pe.IsWire() != true)
                {
                    FilletExecErr(IwFilletErrorType.ExecEdgesWithMoreThanTwoFaces);
                    return;
                }
            }
        }
        /// <summary>
        /// Merges the fillet brep through PiecewiseMerge, guided by a many-to-many relation from
        /// new fillet and corner surfaces to the original surfaces they touch. Surfaces and regions
        /// are tagged with long attributes before the merge. Afterwards, the tags on the merged
        /// faces are used to reassign region void flags, and then the surface tags are removed.
        /// Finally the target is made manifold over its solid, non-infinite regions.
        /// </summary>
        public void DoPiecewiseMerge()
        {
            IwBrep pTargetBrep = m_pTargetBrep;
            bool isManifoldSldParent = false;
            // The parent's manifold state is captured before merging. A parent that was not a
            // manifold solid is always passed to MakeManifold at the end.
            if (pTargetBrep.IsManifoldSolid())
            {
                isManifoldSldParent = true;
            }

            IwTArray<IwRegion> vRegionsParent = new IwTArray<IwRegion>();
            pTargetBrep.GetRegions(vRegionsParent);

            // Each parent region is tagged with attribute 109, value 1 if it is a void region and
            // 0 otherwise. This value later decides the region's new void flag.
            for (int ii = 0; ii < vRegionsParent.Size; ii++)
            {
                var pRegion = vRegionsParent[ii];
                int jj = 0;
                if (pRegion.IsVoidRegion == true)
                {
                    jj = 1;
                }
                var pAttrInt = new IwLongAttribute(109, jj, IwAttributeBehaviorType.Reference);
                pRegion.AddAttribute(pAttrInt);
            }

            IwRelation<IwSurface, IwSurface> pOldToNewSrf = new IwRelation<IwSurface, IwSurface>(IwRelationCardinalityType.ManyToMany);

            IwTArray<IwFilletGeom> vFilGeoms = new IwTArray<IwFilletGeom>();

            for (int jj = 0; jj < m_vFilletSolvers.Size; jj++)
            {
                var pFilSolver = m_vFilletSolvers[jj];
                pFilSolver.GetFilletGeoms(vFilGeoms);

                for (int ii = 0; ii < vFilGeoms.Size; ii++)
                {
                    var pFilGeom = vFilGeoms[ii];
                    // Cliff-side patches are neither tagged nor related.
                    if (pFilGeom.FilletGeomType == IwFilletGeomType.IW_FG_CLIFF_SIDE_PATCH)
                    {
                        continue;
                    }

                    // The region on the side of the solver's first edgeuse decides the tag value
                    // for that solver's surfaces.
                    var pFilSolver_EU = pFilSolver.GetEdgeuse(0);
                    IwAssert.NotNull(pFilSolver_EU);
                    IwAssert.NotNull(pFilSolver_EU.Edge);
                    IwShell pShell = pFilSolver_EU.Shell;
                    IwAssert.NotNull(pShell);

                    var pFilRegion = pShell.Region;
                    // bOrigVoid ends up true when that region is not a void region, and the tag
                    // 107 written below is 1 in that case.
                    bool bOrigVoid = true;
                    if (pFilRegion.IsVoidRegion)
                    {
                        bOrigVoid = false;
                    }

                    // Each rail with an original face relates the fillet surface to that face's
                    // surface, and the fillet surface carries tag 107.
                    for (int kk = 0; kk < 2; kk++)
                    {
                        var pfEdge = pFilGeom.GetRail(kk);
                        var pParentFace = pfEdge.OriginalFace;
                        if (pParentFace == null)
                        {
                            continue;
                        }
                        var pParentFilSrf = pParentFace.Surface;
                        if (pParentFilSrf == null)
                        {
                            continue;
                        }
                        var pFilSrf = pFilGeom.FilletSurface;
                        if (pFilSrf != null)
                        {
                            int lVoid = 0;
                            if (bOrigVoid == true)
                            {
                                lVoid = 1;
                            }
                            var pAttrInt = new IwLongAttribute(107, lVoid, IwAttributeBehaviorType.Reference);
                            pFilSrf.AddAttribute(pAttrInt);
                            pOldToNewSrf.RelatePair(pFilSrf, pParentFilSrf);
                        }

                    }
                
                }

            }

            IwTArray<IwFace> vFilSurfs = new IwTArray<IwFace>();

            // Corner topology is inserted here, because this path skips the insertion step of
            // DoFilleting.
            for (int ii = 0; ii < m_vFilletCorners.Size; ii++)
            {
                var pCorner = m_vFilletCorners[ii];
                pCorner.InsertIntersectionTopology();

                // For blending corners, each corner surface is related to the surfaces of the
                // faces at the corner's vertex and receives tag 108.
                if (pCorner.m_bBlending == true)
                {
                    var pFilVert = pCorner.m_cpVertex;
                    pFilVert.GetFaces(vFilSurfs);
                    for (int jj = 0; jj < vFilSurfs.Size; jj++)
                    {
                        var pFilSrf = vFilSurfs[jj].Surface;
                        if (pFilSrf != null)
                        {
                            for (int kk = 0; kk < pCorner.m_vSurfaces.Size; kk++)
                            {
                                var pCSrf = pCorner.m_vSurfaces[kk];
                                pOldToNewSrf.RelatePair(pCSrf, pFilSrf);

                                var pAttrInt = new IwLongAttribute(108, 0, IwAttributeBehaviorType.Reference);
                                pCSrf.AddAttribute(pAttrInt);
                            }
                        }
                    }
                }

                // Every corner surface is also related to the original surface of each corner edge
                // that has an original face.
                for (int kk = 0; kk < pCorner.m_vEdges.Size; kk++)
                {
                    var pCEdge = pCorner.m_vEdges[kk];
                    if (pCEdge != null)
                    {
                        var pFasute = pCEdge.OriginalFace;
                        if (pFasute != null)
                        {
                            var pOrigSrf = pFasute.Surface;
                            if (pOrigSrf != null)
                            {
                                for (int jj = 0; jj < pCorner.m_vSurfaces.Size; jj++)
                                {
                                    var pCSrf = pCorner.m_vSurfaces[jj];
                                    pOldToNewSrf.RelatePair(pCSrf, pOrigSrf);
                                }
                            }
                        }
                    }
                }
            }

            TopologyIntersector.Set3DApproximationTolerance(TopologyIntersector.GetOtherBrep().Tolerance);
            // The approximation tolerance of the merge is taken from the other (fillet) brep.
            PiecewiseMerge(pOldToNewSrf, true, true, out var pOutBrep);

            IwTArray<IwFace> vBigParentFaces = new IwTArray<IwFace>();
            m_pTargetBrep.GetFaces(vBigParentFaces);
            // The new mark on the target lets each region below be reassigned at most once.
            int lTargetMark = m_pTargetBrep.NewMark();


            for (int ii = 0; ii < vBigParentFaces.Size; ii++)
            {
                var pBigFace = vBigParentFaces[ii];
                IwAssert.NotNull(pBigFace);
                var pBigSrf = pBigFace.Surface;
                IwAssert.NotNull(pBigSrf);

                // Only faces whose surface carries tag 107 are used to fix region void flags.
                var p_LogAttrLength = (IwLongAttribute)pBigSrf.FindAttribute(107);
                if (p_LogAttrLength != null)
                {
                    // if this match, then pBigFace normal should go with
                    // Other-Void region
                    pBigSrf.EvaluateNormal(pBigFace.UVDomain.Evaluate(0.5, 0.5), true, true, out var normal);
                    // The normal and the curvature vector are both taken at the middle of the
                    // face's (u,v) domain.
                    pBigSrf.Evaluate2ndDerivatives(pBigFace.UVDomain.Evaluate(0.5, 0.5), true, true, out var drdu, out var drdv, out var drdu2, out var drdv2, out var drdudv, out var curvector);

                    var eValue = p_LogAttrLength.GetValue();
                    Boolean lIsOtherVoidReg;
                    lIsOtherVoidReg = eValue == 1;
                    var pComingUp = pBigFace.UpwardFaceuse;
                    // A curvature vector shorter than 1e-12 gives no direction, so such faces are
                    // skipped.
                    if (curvector.Length() >= 1e-12)
                    {
                        // The faceuse examined is the upward one, or its opposite when the normal
                        // points along the curvature vector.
                        if (normal.Dot(curvector) > 0)
                        {
                            pComingUp = pComingUp.OtherFaceuse; // other direction ...
                        }
                        var wasOldRegion = pComingUp.Shell.Region;
                        // Only a faceuse whose two sides bound different regions can reassign a
                        // region. The region must not yet be marked.
                        if (pComingUp.OtherFaceuse.Shell.Region != wasOldRegion)
                        {
                            if (wasOldRegion.IsMarked() == false)
                            {
                                // The region's new void flag is the inverse of its 109 tag: a
                                // region tagged 1 becomes non-void, and a region tagged 0 becomes
                                // void.
                                var lVal = ((IwLongAttribute)wasOldRegion.FindAttribute(109)).GetValue();
                                if (lVal==1)
                                {
                                    lIsOtherVoidReg = false;
                                }
                                else
                                {
                                    lIsOtherVoidReg = true;
                                }
                                wasOldRegion.Mark(); // once only, mark as processed ...
                                if (lIsOtherVoidReg == true)
                                {
                                    wasOldRegion.IsVoidRegion = true;
                                }
                                else
                                {
                                    wasOldRegion.IsVoidRegion = false;
                                }
                            }
                        }
                    }
                }
            }

            // Tags 107 and 108 are removed from the surfaces of all target faces.
            for (int ii = 0; ii < vBigParentFaces.Size; ii++)
            {
                var pBigFace = vBigParentFaces[ii];
                IwAssert.NotNull(pBigFace);
                var pBigSrf = pBigFace.Surface;
                IwAssert.NotNull(pBigSrf);

                var p_LogAttrLength = (IwLongAttribute)pBigSrf.FindAttribute(107);
                if (p_LogAttrLength != null)
                {
                    pBigSrf.RemoveAttribute(p_LogAttrLength);
                }
                p_LogAttrLength = (IwLongAttribute)pBigSrf.FindAttribute(108);
                if (p_LogAttrLength != null)
                {
                    pBigSrf.RemoveAttribute(p_LogAttrLength);
                }
            }

            // Solid regions are the non-void regions other than the infinite one.
            IwTArray<IwRegion> vBigRegions = new IwTArray<IwRegion>();
            m_pTargetBrep.GetRegions(vRegionsParent);

            for (int ii = 0; ii < vRegionsParent.Size; ii++)
            {
                var pBigRegion = vRegionsParent[ii];
                if (pBigRegion.IsVoidRegion == false)
                {
                    if (pBigRegion != m_pTargetBrep.InfiniteRegion)
                    {
                        vBigRegions.Add(pBigRegion);
                    }
                }
            }

            // MakeManifold runs when some solid region exists, or when the parent was not a
            // manifold solid to begin with.
            if (vBigRegions.Size > 0 || isManifoldSldParent == false)
            {
                m_pTargetBrep.MakeManifold(vBigRegions, false);
            }
            m_pFilletBrep = null;

        }
        /// <summary>
        /// Builds the fillet brep from the solvers' geoms, sews it, links fillet edges to it,
        /// optionally inserts intersection topology, and with trimming on deletes the original
        /// faces that TrimOriginalSurfaces puts on its big list. The fillet brep is not combined
        /// into the target here. EdgeLoopFilleting does that after calling this method.
        /// </summary>
        public void DoSurfaceFilleting(IwFilletErrorInfo pOptFilletErrorInfo)
        {
            IwBrep pFilBrep = m_pFilletBrep;

            // The fillet brep tolerance and the sewing tolerance are the largest approximation
            // tolerance among the solvers. With no solvers, it stays 0.
            double dInitSewToler = 0.0;

            for (int i = 0; i < m_vFilletSolvers.Size; i++)
            {
                IwFilletSolver pFS = m_vFilletSolvers[i];
                dInitSewToler = Math.Max(dInitSewToler, pFS.ApproximationTol);
            }
            pFilBrep.SetTolerance(dInitSewToler);
            IwTArray<IwFilletGeom> vFilGeoms = new IwTArray<IwFilletGeom>();
            for (int i = 0; i < m_vFilletSolvers.Size; i++)
            {
                IwFilletSolver pFS = m_vFilletSolvers[i];
                pFS.GetFilletGeoms(vFilGeoms);
                // The bound is the solver's own geom count, while the index goes into vFilGeoms,
                // so GetFilletGeoms must return that same number of geoms.
                for (int j = 0; j < pFS.m_vFilletGeoms.Size; j++)
                {
                    IwFilletGeom pFGeom = vFilGeoms[j];
                    // Geoms without a surface (for example those whose surface was handed out)
                    // make no faces.
                    if (pFGeom.FilletSurface != null)
                    {
                        pFGeom.MakeFaceBrep(pFilBrep);// This can throw ...
                    }
                }
            }

            IwTArray<IwEdge> vEdges = new IwTArray<IwEdge>();
            pFilBrep.GetEdges(vEdges);
            for (int i = 0; i < vEdges.Size; i++)
            {
                vEdges[i].AddAttribute(m_pAttributeE);
            }


            pFilBrep.EditingEnabled = true;
            // One sewing pass at the solvers' tolerance joins the new faces before the edge map is
            // built.
            pFilBrep.SewFaces(dInitSewToler, out var iEdgeschanged, out var iEdgesdeleted, out var dOverallSewTolUsed, out var dMaxSewTolUsed);

            SetFilletBrepEdgeMap();

            if (m_bDoTopologyInsertion == true)
            {
                for (int i = 0; i < m_vFilletSolvers.Size; i++)
                {
                    IwFilletSolver pFS = m_vFilletSolvers[i];
                    IwTArray<IwFilletGeom> vSolverGeoms = new IwTArray<IwFilletGeom>();
                    pFS.GetFilletGeoms(vSolverGeoms);
                    for (int j = 0; j < vSolverGeoms.Size; j++)
                    {
                        IwFilletGeom pFG = vSolverGeoms[j];
                        if (pFG.FilletSurface != null)
                        {
                            pFG.InsertIntersectionTopology(pFilBrep);
                        }
                    }
                }
            }

            // Editing is locked again before trimming.
            pFilBrep.EditingEnabled = false;

            if (m_bDoTrimming == true)
            {
                IwTopologyIntersector TInt = TopologyIntersector;

                int lLostFoundMark = pFilBrep.InfiniteRegion.NewMark();

                IwTArray<IwVertex> vVertsOnFilletBrep = new IwTArray<IwVertex>();
                pFilBrep.GetVertices(vVertsOnFilletBrep);
                for (int i = 0; i < vVertsOnFilletBrep.Size; i++)
                {
                    // Here the partner is looked up with GetBrep, whereas DoFilleting uses
                    // GetOther. Paired topology is marked on both sides.
                    IwVertex other = (IwVertex)TInt.GetBrep(vVertsOnFilletBrep[i]);
                    if (other != null)
                    {
                        other.Mark();
                        vVertsOnFilletBrep[i].Mark();
                    }
                }

                IwTArray<IwEdge> vEdgesOnFilletBrep = new IwTArray<IwEdge>();
                pFilBrep.GetEdges(vEdgesOnFilletBrep);
                for (int i = 0; i < vEdgesOnFilletBrep.Size; i++)
                {
                    IwEdge edge = vEdgesOnFilletBrep[i];
                    IwEdge other = (IwEdge)TInt.GetBrep(edge);
                    if (other != null)
                    {
                        other.Mark();
                        edge.Mark();
                    }
                }

                IwTArray<IwFace> vSmallFaces = new IwTArray<IwFace>();
                IwTArray<IwFace> vBigFaces = new IwTArray<IwFace>();
                for (int i = 0; i < m_vFilletSolvers.Size; i++)
                {
                    IwFilletSolver pFS = m_vFilletSolvers[i];
                    IwTArray<IwFilletGeom> vTrimGeoms = new IwTArray<IwFilletGeom>();
                    pFS.GetFilletGeoms(vTrimGeoms);
                    for (int j = 0; j < vTrimGeoms.Size; j++)
                    {
                        IwFilletGeom pFG = vTrimGeoms[j];
                        if (pFG.FilletSurface != null)
                        {
                            pFG.TrimOriginalSurfaces(vSmallFaces, vBigFaces);
                        }
                    }
                }

                // Only the faces that TrimOriginalSurfaces put on the big list are deleted, with
                // false as the second argument, unlike the call in DoFilleting.
                TopologyIntersector.DeleteFaces(vBigFaces, false);
            }
        }
        public bool DoClassificationFlag { get { return m_bDoClassificationFlag; } }
        public bool DoGlobalMergeFlag { get { return m_bDoGlobalMerge; } }
        public IwBrep FilletBrep { get { return m_pFilletBrep; } }
        /// <summary>
        /// Returns the live list, not a copy.
        /// </summary>
        public IwTArray<IwFilletCorner> GetFilletCorners()
        {
            return m_vFilletCorners;
        }
        /// <summary>
        /// Valid only after CreateFilletCorners. Before that the cast fails on the stored edgeuse
        /// list, and an absent vertex throws.
        /// </summary>
        public IwFilletCorner GetFilletCornerOfVertex(IwVertex pVertex)
        {
            return (IwFilletCorner)m_vVertexCornerMap[pVertex];
        }
        /// <summary>
        /// Chooses which edgeuse of an edge a fillet solver should follow, or returns null. Null is
        /// returned for a lamina edge, when no suitable non-infinite, same-orientation edgeuse is
        /// found, or when the two sides are parallel within the tangency tolerance converted
        /// through RadiansToDegrees. On a non-manifold edge, a step-off test can switch the choice
        /// to the mate side.
        /// </summary>
        public static IwEdgeuse GetFilletEdgeuse(IwEdge pEdge, double dTangencyTolDeg)
        {
            if (pEdge.IsLamina())
            {
                return null;
            }
            var pEU = pEdge.PrimaryEdgeuse;
            var pEUmate = pEU.Mate;

            bool bNonManifold = false;
            // Both edgeuses bounding the same region marks the edge as non-manifold. In that case
            // the same-orientation one of the pair is preferred.
            if (pEU.Shell.Region == pEUmate.Shell.Region)
            {
                bNonManifold = true;
                if (pEU.Orientation == IwOrientationType.OppositeOrientation)
                {
                    pEU = pEU.Mate;
                }
                if (pEU == null)
                {
                    return null; // edge is degenerate of some kind (ie. dangle, hidden)
                }
            }
            else
            {
                // On a manifold edge, the edgeuse on the infinite-region side is replaced by its
                // mate, and an opposite-oriented result by its radial.
                IwShell psp = pEU.Shell;
                IwRegion pInfRegion = psp.Brep.InfiniteRegion;
                if (psp.Region == pInfRegion)
                {
                    pEU = pEU.Mate; // need non-void version ...
                }
                if (pEU.Orientation == IwOrientationType.OppositeOrientation)
                {
                    pEU = pEU.Radial;
                }

                // If the adjustments still leave the infinite side or an opposite orientation, no
                // fillet edgeuse exists.
                if (pEU.Shell.Region == pInfRegion || pEU.Orientation == IwOrientationType.OppositeOrientation)
                {
                    return null;
                }
                if (pEU == null)
                {
                    return null; // edge is degenerate of some kind (ie. dangle, hidden)
                }
            }

            if (pEU == null)
            {
                return null; // edge is degenerate of some kind (ie. dangle, hidden)
            }

            var pRadial = pEU.Radial;
            // Both sides are compared at 0.34 of the edge's interval.
            double dMarch = pEdge.Interval.Evaluate(0.34);
            pEU.EvaluateBinormal(dMarch, false, out var lga1, out var lga2, out var vDummy, out var vGetMap);

            pRadial.EvaluateBinormal(dMarch, false, out var rga1, out var rga2, out vDummy, out var vConvex);

            vGetMap.Unitize();
            vConvex.Unitize();

            lga2.Unitize();
            rga2.Unitize();

            // Parallel second outputs from both sides mean the faces meet tangentially, and such
            // an edge is not filleted.
            if (lga2.IsParallelTo(rga2, IwMath.RadiansToDegrees(dTangencyTolDeg)))
            {
                return null;
            }

            if (bNonManifold == true)
            {
                // could still be all converging in an odd fashion ...

                double dDeltaU = 0.001;
                // The non-manifold check steps off by 0.001. If the difference of the first
                // outputs opposes both sides' fourth outputs (both dots negative), the mate side
                // is used instead.
                int lResult = pEU.EvaluateBinormalStepOff(dMarch, dDeltaU, out lga1, out lga2, out vDummy, out vGetMap);
                int rResult = pRadial.EvaluateBinormalStepOff(dMarch, dDeltaU, out rga1, out rga2, out vDummy, out vConvex);
                var vTest0 = rga1 - lga1;
                vTest0.Unitize();

                vGetMap.Unitize();
                double dTest0 = vTest0.Dot(vGetMap);

                vTest0 = -vTest0;
                vConvex.Unitize();
                double dTest1 = vTest0.Dot(vConvex);

                if (dTest0 < 0 && dTest1 < 0)
                {
                    pEU = pEU.Mate;
                    if (pEU.Orientation == IwOrientationType.OppositeOrientation)
                    {
                        pEU = pEU.Radial;
                    }
                    pRadial = pEU.Radial;
                }
            }
            return pEU;
        }
        public IwTArray<IwFilletSolver> GetFilletSolvers()
        {
            return m_vFilletSolvers;
        }
        /// <summary>
        /// Returns null for an edgeuse that no loaded solver covers.
        /// </summary>
        public IwFilletSolver GetFilletSolverOfEdgeuse(IwEdgeuse pEdgeuse)
        {
            IwFilletSolver pFound = null;
            if (m_vEdgeuseSolverMap.ContainsKey(pEdgeuse))
            {
                pFound = m_vEdgeuseSolverMap[pEdgeuse];
            }
            return pFound;
        }
        public IwFilletBrep PseudoBrep { get { return m_pPseudoBrep; } }
        /// <summary>
        /// Registers a solver. Both of its surfaces are required. If it has a first edgeuse, the G1
        /// knots of that edge's curve are copied into the solver. The solver is added to the list
        /// and linked back. Each of its edgeuses is mapped to it. Each edgeuse is also added to the
        /// list of its end vertex, unless an edgeuse of the same edge is already there. For
        /// example, two solvers on edges meeting at V leave V's list as [eu1, eu2], from which
        /// CreateFilletCorners later builds one corner.
        /// </summary>
        public void LoadFilletSolver(IwFilletSolver pFS)
        {
            for (int i = 0; i < 2; i++)
            {
                if (pFS.m_pSurfaces[i] == null)
                {
                    IwAssert.Fails();
                }
            }

            IwEdgeuse pEUOrig = pFS.GetEdgeuse(0);
            if (pEUOrig != null)
            {
                IwCurve pC = pEUOrig.Edge.Curve;
                IwAssert.NotNull(pC);

                // Knots and the cached continuity array are paired by index. A knot whose
                // continuity is GeometricContinuity1 goes into the solver's G1 knot list.
                IwTArray<double> vdKn = new IwTArray<double>();
                pC.GetKnots(vdKn);
                IwCurveCacheRef pC2 = (IwCurveCacheRef)IwCacheMgr.GetOrCreateObjectCache(IwObjectCacheType.Curve, pC);
                IwAssert.NotNull(pC2);
                IwTArray<IwContinuityType> vCont = pC2.GetContinuitiesArray();
                for (int k = 0; k < vCont.Size; k++)
                {
                    if (vCont[k] == IwContinuityType.GeometricContinuity1)
                    {
                        pFS.m_vG1Knots.Add(vdKn[k]);
                    }
                }
            }
            m_vFilletSolvers.Add(pFS);
            pFS.SetFilletExecutive(this);

            IwEdgeuse[] vEUses = new IwEdgeuse[2];
            IwVertex[] vVS = new IwVertex[2];
            for (int i = 0; i < 2; i++)
            {
                vEUses[i] = pFS.GetEdgeuse(i);
                if (vEUses[i] != null)
                {
                    // Dictionary.Add throws if this edgeuse is already mapped, so each edgeuse can
                    // belong to one solver only.
                    m_vEdgeuseSolverMap.Add(vEUses[i], pFS);
                    vVS[i] = vEUses[i].Vertexuse.Vertex;
                }
            }

            // Index i pairs edgeuse i with the vertex of its vertexuse. A vertex already in the
            // list just gains the edgeuse.
            for (int i = 0; i < 2; i++)
            {
                IwTArray<IwEdgeuse> vpEs = null;
                bool bWeWereHere = false;
                for (int j = 0; j < m_vFilletedVertices.Size; j++)
                {
                    IwVertex pV = m_vFilletedVertices[j];

                    if (vVS[i] == pV)
                    {
                        vpEs = (IwTArray<IwEdgeuse>)m_vVertexCornerMap[pV];
                        IwAssert.NotNull(vpEs);

                        bWeWereHere = true;
                        bool bFound = false;
                        for (int k = 0; k < vpEs.Size; k++)
                        {
                            IwEdgeuse pEU = vpEs.GetAt(k);
                            if (vEUses[i].Edge == pEU.Edge)
                            {
                                bFound = true;
                                break;
                            }
                        }

                        if (bFound == true)
                        {
                            break;
                        }
                        vpEs.Add(vEUses[i]);
                        break;
                    }
                }

                // A vertex seen for the first time gets a new one-element list. This happens only
                // when the solver has a first edgeuse, so surface-only solvers with no edgeuses
                // leave the vertex lists untouched.
                if (bWeWereHere != true && vEUses[0] != null)
                {
                    IwTArray<IwEdgeuse> vpEUs = new IwTArray<IwEdgeuse>();
                    IwAssert.NotNull(vpEUs);

                    vpEUs.Add(vEUses[i]);
                    m_vFilletedVertices.Add(vVS[i]);
                    m_vVertexCornerMap.Add(vVS[i], vpEUs);
                }
            }
        }
        /// <summary>
        /// Deletes each recorded topo edge from the target and then tidies its end vertices. If the
        /// two faces at the edge sit on different surfaces, a copy of one surface (with analytics)
        /// is first given to every face of the other surface. When the two (u,v) domains are equal,
        /// both faces are instead flipped to match their first loop's orientation. After deletion,
        /// a vertex left with no edges is deleted. A vertex left between two distinct manifold
        /// edges with four vertexuses is removed in favour of the shorter edge.
        /// </summary>
        public void RemoveTopoEdges()
        {
            for (int itopo = 0; itopo < m_vTopoEdges.Size; itopo++)
            {
                var pTopoEdge = m_vTopoEdges[itopo];

                // get vertices before edge change/remove ...

                IwTArray<IwVertex> vEndVerts = new IwTArray<IwVertex>();
                // The end vertices must be read before the edge is deleted.
                pTopoEdge.GetVertices(vEndVerts);

                IwTArray<IwFace> vfaces = new IwTArray<IwFace>();
                pTopoEdge.GetFaces(vfaces);

                // Only edges with exactly two faces are processed. Other topo edges are left in
                // place.
                if (vfaces.Size == 2)
                {
                    var pSrf1 = vfaces[0].Surface;
                    IwSurface pSrf2 = null;
                    if (vfaces.Size == 2)
                    {
                        pSrf2 = vfaces[1].Surface;
                    }
                    if (pSrf2 != null && pSrf1 != pSrf2)
                    {
                        var extent1 = pSrf1.NaturalUVDomain;
                        var extent2 = pSrf2.NaturalUVDomain;
                        IwSurface pSrf1Adj = null;
                        IwSurface pSrf2Adj = null;

                        // If domain 1 lies inside domain 2 and the two are not equal, surface 2 is
                        // the one copied onto the faces of surface 1. If domain 1 is not
                        // contained, surface 1 is copied onto the faces of surface 2.
                        if (extent1.IsContainedBy(extent2))
                        {
                            // Equal domains mean no surface is replaced. Each face is flipped
                            // unless its first loop computes as SameOrientation.
                            if (extent2.IsContainedBy(extent1))
                            {
                                IwTArray<IwLoop> vLoops = new IwTArray<IwLoop>(32);
                                vfaces[0].GetLoops(vLoops);
                                vfaces[0].ComputeLoopOrientation(vLoops[0], out var nop, null, false, out var bVfaces0);
                                if (nop != IwOrientationType.SameOrientation)
                                {
                                    vfaces[0].FlipFaceOrientation();
                                }

                                vfaces[1].GetLoops(vLoops);
                                vfaces[1].ComputeLoopOrientation(vLoops[0], out nop, null, false, out var bVfaces1);
                                if (nop != IwOrientationType.SameOrientation)
                                {
                                    vfaces[1].FlipFaceOrientation();
                                }
                            }
                            else
                            {
                                pSrf1Adj = pSrf2;
                                pSrf2Adj = pSrf1;
                            }
                        }
                        else
                        {
                            pSrf1Adj = pSrf1;
                            pSrf2Adj = pSrf2;
                        }

                        if (pSrf2Adj != null)
                        {
                            IwSurface pSrfCopy = null;
                            // Each face receiving the copy also takes the copy's natural domain,
                            // and the copy's owner is set to the last such face.
                            pSrf1Adj.CopyAndAddAnalytics(out pSrfCopy);
                            IwExtent2d srfCopExtent = pSrfCopy.NaturalUVDomain;

                            IwTArray<IwFace> vpSpsInExtra = new IwTArray<IwFace>();

                            IwBrep.GetFacesOfSurface(pSrf2Adj, vpSpsInExtra);

                            for (int jj = 0; jj < vpSpsInExtra.Size; jj++)
                            {
                                IwFace pfDoFix = vpSpsInExtra[jj];
                                pfDoFix.UVDomain = (srfCopExtent);
                                pfDoFix.Surface = pSrfCopy;
                                pSrfCopy.SetOwner(pfDoFix);
                            }

                            // When more than one face shares the replaced surface, the composite
                            // face that owns surface 1 is also moved to the copy.
                            if (vpSpsInExtra.Size > 1)
                            {
                                IwCFace pOrigCface = (IwCFace)pSrf1.SurfaceOwner;
                                pOrigCface.UVDomain = (srfCopExtent);
                                pOrigCface.Surface = pSrfCopy;
                                pSrfCopy.SetOwner(pOrigCface);
                            }
                        }
                    }
                    try
                    {
                        m_pTargetBrep.DeleteEdge(pTopoEdge, false);
                    }
                    catch
                    {
                        // A failed deletion raises a message and leaves this edge's vertices
                        // untouched.
                        IwAssert.Message(StringTable.GetString(1922));
                        continue;
                    }
                    for (int ivert = 0; ivert < vEndVerts.Size; ivert++)
                    {
                        var pTopoVert = vEndVerts[ivert];

                        IwTArray<IwEdge> vpAttachedEdges = new IwTArray<IwEdge>();
                        pTopoVert.GetEdges(vpAttachedEdges);
                        int lSize = vpAttachedEdges.Size;
                        switch (lSize)
                        {
                            case 0:
                                m_pTargetBrep.DeleteVertex(pTopoVert, false);
                                break;
                            case 2:
                                {
                                    var pe1 = vpAttachedEdges[0];
                                    var pe2 = vpAttachedEdges[1];
                                    var vverts = new IwTArray<IwVertexuse>();
                                    pTopoVert.GetVertexuses(vverts);
                                    // Four vertexuses on a vertex between exactly two manifold
                                    // edges are the condition for removing the vertex.
                                    if (vverts.Size == 4)
                                    {
                                        // can remove topo point ...

                                        if (pe1.IsManifold() == true)
                                        {
                                            if (pe2.IsManifold() == true)
                                            {
                                                if (pe1 != pe2)
                                                {
                                                    // Each length is approximated from 5 samples, and
                                                    // the shorter edge is passed along. For lengths 3
                                                    // and 1, pe2 is passed.
                                                    double dd1 = pe1.Curve.ApproximateLength(pe1.Interval, 5);
                                                    double dd2 = pe2.Curve.ApproximateLength(pe2.Interval, 5);
                                                    var pbest = pe1;
                                                    if (dd2 < dd1)
                                                    {
                                                        pbest = pe2;
                                                    }

                                                    // The removed edge is dropped from m_vTopoEdges if
                                                    // listed. Exceptions from this step are swallowed.
                                                    try
                                                    {
                                                        m_pTargetBrep.DeleteTopologicalVertex(pTopoVert, pbest);
                                                        int iC;
                                                        if (m_vTopoEdges.FindElement(pbest, out iC))
                                                        {
                                                            m_vTopoEdges.RemoveAt(iC);
                                                        }
                                                    }
                                                    catch
                                                    {
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                break;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Requires corners to exist already, because the stored value is cast to a corner.
        /// </summary>
        public void SetBevelCorner(IwVertex pCornerVert)
        {
            var pCorner = (IwFilletCorner)m_vVertexCornerMap[pCornerVert];
            IwAssert.NotNull(pCorner);

            pCorner.SetBevel(true);
        }
        public void SetDoClassification(bool bDoClassification)
        {
            m_bDoClassificationFlag = bDoClassification;
        }
        public void SetDoGlobalMerge(bool bDoGlobalMerge)
        {
            m_bDoGlobalMerge = bDoGlobalMerge;
        }
        /// <summary>
        /// Read by DoFilleting just after the fillet brep is built. When true, trimming and sewing
        /// are replaced by DoPiecewiseMerge.
        /// </summary>
        public void SetDoPiecewiseMerge(bool bDoPiecewiseMerge)
        {
            m_bDoPiecewiseMerge = bDoPiecewiseMerge;
        }
        public void SetMergeFilletsOnly(bool bMergeFilletsOnly)
        {
            m_bMergeFilletsOnly = bMergeFilletsOnly;
        }
        public void SetDoTopologyInsertion(bool bDoInsert)
        {
            m_bDoTopologyInsertion = bDoInsert;
        }
        public void SetDoTrimming(bool bDoTrim)
        {
            m_bDoTrimming = bDoTrim;
        }
        /// <summary>
        /// Links every fillet edge to its counterpart edge in the current fillet brep: each geom's
        /// two rails, its other rails, and its side edges that have an original face, plus each
        /// corner edge that has an original face or original edge. Must run after the fillet brep's
        /// faces exist.
        /// </summary>
        public void SetFilletBrepEdgeMap()
        {
            IwTArray<IwEdge> vEdges = new IwTArray<IwEdge>();
            m_pFilletBrep.GetEdges(vEdges);

            IwTArray<IwFilletGeom> vFilGeoms = new IwTArray<IwFilletGeom>();
            for (int i = 0; i < m_vFilletSolvers.Size; i++)
            {
                m_vFilletSolvers[i].GetFilletGeoms(vFilGeoms);
                for (int j = 0; j < vFilGeoms.Size; j++)
                {
                    IwFilletGeom pFG = vFilGeoms[j];
                    var vpEdges = new IwTArray<IwFilletEdge>();
                    // The rails are listed first and the two other-rail arrays are appended after
                    // them. All of these are searched without set-back.
                    vpEdges.Add(pFG.m_vRails[0]);
                    vpEdges.Add(pFG.m_vRails[1]);
                    int loNo;
                    loNo = vpEdges.Append(pFG.m_vOtherRails1);
                    loNo = vpEdges.Append(pFG.m_vOtherRails2);
                    for (int k = 0; k < vpEdges.Size; k++)
                    {
                        vpEdges[k].FindFilletBrepEdge(vEdges, false);
                    }
                    for (int k = 0; k < pFG.m_vSideEUs.Size; k++)
                    {
                        var pEU = pFG.m_vSideEUs[k];
                        var pFE = (IwFilletEdge)pEU.Edge;
                        if (pFE.OriginalFace != null)
                        {
                            pFE.FindFilletBrepEdge(vEdges, false);
                        }
                    }
                }
            }

            for (int i = 0; i < m_vFilletCorners.Size; i++)
            {
                IwFilletCorner pFC = m_vFilletCorners[i];
                bool bNeedSetBack = false;
                double dSetBackDist = pFC.GetSetBackDist();
                // A corner with a set-back distance above 1e-12 searches its edges with set-back
                // enabled.
                if (dSetBackDist > 1e-12)
                {
                    bNeedSetBack = true;
                }
                for (int j = 0; j < pFC.m_vEdges.Size; j++)
                {
                    var pFE = pFC.m_vEdges[j];
                    if (pFE != null)
                    {
                        if (pFE.OriginalFace != null || pFE.GetOriginalEdge() != null)
                        {
                            pFE.FindFilletBrepEdge(vEdges, bNeedSetBack);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Removes the primary edgeuse from the edge and re-inserts it with PostInsert.
        /// TestAndConvertFilletGeom calls this when the edge's Vertex is not the vertex it needs.
        /// </summary>
        public static void MY_REVERSE_FILLET_EDGE(IwFilletEdge e)
        {
            var ea = (IwFilletEdgeuse)e.PrimaryEdgeuse;
            var eb = (IwFilletEdgeuse)ea.Mate;
            e.Remove(ea);
            e.PostInsert(ea);
        }
        /// <summary>
        /// If the primary edgeuse referred to fg, it takes over the mate's geom. The mate's geom
        /// reference is always cleared. For example, with ea→fg and eb→G, the result is ea→G and
        /// eb→null.
        /// </summary>
        public static void MY_MODIFY_CORNEREDGE_FILLET_RELATION(IwFilletEdge e, IwFilletGeom fg)
        {
            var ea = (IwFilletEdgeuse)e.PrimaryEdgeuse;
            var eb = (IwFilletEdgeuse)ea.Mate;
            if (ea.FilletGeom == fg)
            {
                ea.FilletGeom = eb.FilletGeom;
            }
            eb.FilletGeom = null;
        }
        public void SetSelfIntersectionHandler(IwSelfIntersectionHandler pSelfIntersectionHandler)
        {
            m_pSelfIntersectionHandler = pSelfIntersectionHandler;
        }
        /// <summary>
        /// Folds a fillet geom lying between two 3x2 corners into a single convex NxN corner. This
        /// happens when the geom's rails run in opposite directions and both are longer than the
        /// solver tolerance. One rail and one vertex are dropped, the other rail becomes a
        /// cross-section edge, the two old corners' single edges join the new corner, the corner
        /// list and vertex map are updated, and the solver is removed. rbConvertedToCorner reports
        /// whether the change was made.
        /// </summary>
        public void TestAndConvertFilletGeom(IwFilletGeom pFG, out bool rbConvertedToCorner)
        {
            rbConvertedToCorner = false;

            IwFilletVertex[] v_dx = new IwFilletVertex[2];
            IwFilletVertex[] v_pu_x = new IwFilletVertex[2];
            IwVector3d[] pts_dx = new IwVector3d[2];

            // must be corners on either side of fillet geom,
            // one corner is the other rail, the other other rail

            IwFilletCorner pCorner1 = null;
            IwFilletCorner pCorner2 = null;

            // The corners are taken from side 0's vertices. Both sides must then show 3x2 corners
            // and processed vertices, or the method returns unchanged.
            for (int iside = 0; iside < 2; iside++)
            {
                IwEdgeuse pEU1 = pFG.GetRail(iside).PrimaryEdgeuse;
                IwEdgeuse pEU2 = pEU1.Mate;

                v_dx[iside] = (IwFilletVertex)pEU1.Vertexuse.Vertex;
                v_pu_x[iside] = (IwFilletVertex)pEU2.Vertexuse.Vertex;

                if (iside == 0)
                {
                    pCorner1 = v_dx[iside].FilletCorner;
                    IwAssert.NotNull(pCorner1);
                    pCorner2 = v_pu_x[iside].FilletCorner;
                    IwAssert.NotNull(pCorner2);

                    // Corners whose topology was already adjusted are never converted.
                    if (pCorner1.m_bTopologyAdjusted || pCorner2.m_bTopologyAdjusted)
                    {
                        return;
                    }
                }

                if (pCorner1.CornerType != IwFilletCornerType.IW_FCR_3_x_2 ||
                    pCorner2.CornerType != IwFilletCornerType.IW_FCR_3_x_2 ||
                    v_dx[iside].IsProcessed() != true ||
                    v_pu_x[iside].IsProcessed() != true)
                {
                    return;
                }

                var pt1 = v_dx[iside].Point;
                var pt2 = v_pu_x[iside].Point;

                // pts_dx holds the vector from each rail's primary vertex to its mate-side vertex.
                pts_dx[iside] = pt2 - pt1;
            }

            // For special corners of this sort, rail curve should
            // be the one that is not degenerate, if they are
            // both degenerate -->  unhandled special condition

            double d0 = pts_dx[0].Length();
            // Both vectors must be longer than the solver's approximation tolerance and point in
            // opposite directions (dot ≤ 0), or the method returns unchanged.
            double d1 = pts_dx[1].Length();

            var tgtsolver = pFG.FilletSolver;
            double thedoubletol = tgtsolver.ApproximationTol;

            if (d0 < thedoubletol || d1 < thedoubletol || pts_dx[0].Dot(pts_dx[1]) > 0.0)
            {
                return;
            }

            // The side to collapse is the one where both vertices are of MATE type, with side 0
            // tried first.
            int iSide = 0;

            if (v_dx[iSide].TypeOfVertex != IwFilletVertexType.IW_FV_MATE ||
                v_pu_x[iSide].TypeOfVertex != IwFilletVertexType.IW_FV_MATE)
            {
                iSide = 1;
                if (v_dx[iSide].TypeOfVertex != IwFilletVertexType.IW_FV_MATE ||
                    v_pu_x[iSide].TypeOfVertex != IwFilletVertexType.IW_FV_MATE)
                {
                    IwAssert.Fails();
                }
            }

            // Convert to corner for solver just constructed ...

            pFG.GetRail(iSide).Dispose();
            // The collapsed rail is disposed and cleared from the geom, and its mate-side vertex's
            // vertexuses move onto v_dx before that vertex is disposed.
            pFG.SetRail(iSide, null);

            IwTArray<IwVertexuse> vpVU = new IwTArray<IwVertexuse>();
            v_pu_x[iSide].GetVertexuses(vpVU);
            for (int ii = 0; ii < vpVU.Size; ii++)
            {
                IwVertexuse pvu = vpVU[ii];
                v_pu_x[iSide].Remove(pvu);
                v_dx[iSide].PostInsert(pvu);
            }
            v_pu_x[iSide].Dispose();

            // needs mates still for corner adjustment ...

            v_dx[iSide].TypeOfVertex = IwFilletVertexType.IW_FV_RAIL_X_RAIL;

            // Mate links pointing back at the collapsed vertex are cleared on the far side and on
            // the vertex itself. The vertex is then reset to unprocessed and recomputed as a
            // rail-rail intersection.
            for (int i = 0; i < 2; i++)
            {
                IwFilletVertex pMtOnOtherside = v_dx[iSide].GetMate(i);
                if (pMtOnOtherside != null)
                {
                    if (v_dx[iSide] == pMtOnOtherside.GetMate(0))
                    {
                        pMtOnOtherside.SetMate(0, null);
                    }
                    else if (v_dx[iSide] == pMtOnOtherside.GetMate(1))
                    {
                        pMtOnOtherside.SetMate(1, null);
                    }
                }
            }

            v_dx[iSide].SetMate(0, null);
            v_dx[iSide].SetMate(1, null);
            v_dx[iSide].StatusOfVertex = IwFilStatus.Unprocessed;

            v_dx[iSide].CalcRailIntRail();

            // adjust remaining rail for correct type and details ...

            IwFilletEdge pfe = pFG.GetRail(1 - iSide);

            // The surviving rail becomes a cross-section edge. Both of its edgeuses drop their
            // geom reference and it is removed from the geom.
            pfe.SetFilletEdgeType(IwFilletEdgeType.IW_FE_CROSS_SECTION);

            IwFilletEdgeuse pFEU1 = (IwFilletEdgeuse)pfe.PrimaryEdgeuse;
            IwFilletEdgeuse pFEU2 = (IwFilletEdgeuse)pFEU1.Mate;

            pFEU1.FilletGeom = null;
            pFEU2.FilletGeom = null;

            pFG.SetRail(1 - iSide, null);

            // The new corner takes the surviving rail's two vertices and the collapsed vertex,
            // then three edges: the surviving rail and the single edge of each old corner.
            IwFilletConvexNxNCorner pTriCorner = new IwFilletConvexNxNCorner(null, null, null, this, thedoubletol,
                tgtsolver.TangencyTolerance);

            v_dx[iSide].SetFilletCorner(pTriCorner);
            v_dx[1 - iSide].SetFilletCorner(pTriCorner);
            v_pu_x[1 - iSide].SetFilletCorner(pTriCorner);
            pTriCorner.m_vVertices.Add(v_dx[1 - iSide]);
            pTriCorner.m_vVertices.Add(v_pu_x[1 - iSide]);
            pTriCorner.m_vVertices.Add(v_dx[iSide]);

            pfe.SetFilletCorner(pTriCorner);
            pTriCorner.m_vEdges.Add(pfe);

            // swap Edges if directions are wrong ...

            if (pCorner2.m_vEdges.Size != 1)
            {
                IwAssert.Fails();
            }
            // Each old corner must have exactly one edge. The edge is re-oriented if needed so its
            // Vertex is the expected one, then its edgeuse geom link is adjusted before it joins
            // the new corner.
            var pW = pCorner2.m_vEdges[0];
            if (pW.Vertex != v_pu_x[1 - iSide])
            {
                MY_REVERSE_FILLET_EDGE(pW);
            }

            MY_MODIFY_CORNEREDGE_FILLET_RELATION(pW, pFG);
            pCorner2.m_vVertices.ReSet();

            pW.SetFilletCorner(pTriCorner);
            pTriCorner.m_vEdges.Add(pW);

            if (pCorner1.m_vEdges.Size != 1)
            {
                IwAssert.Fails();
            }
            var pV = pCorner1.m_vEdges[0];
            if (pV.Vertex != v_dx[iSide])
            {
                MY_REVERSE_FILLET_EDGE(pV);
            }

            MY_MODIFY_CORNEREDGE_FILLET_RELATION(pV, pFG);
            pCorner1.m_vVertices.ReSet();

            pV.SetFilletCorner(pTriCorner);
            pTriCorner.m_vEdges.Add(pV);

            // fix the corner arrays ...

            if (!m_vFilletCorners.FindElement(pCorner1, out var i1))
            {
                IwAssert.Fails();
            }
            if (!m_vFilletCorners.FindElement(pCorner2, out var i2))
            {
                IwAssert.Fails();
            }

            // The new corner takes the lower of the two slots and the higher slot is removed, so
            // entries between them keep their order. Slots 5 and 2 become: slot 2 set, slot 5
            // removed.
            if (i1 > i2)
            {
                IwMath.Swap(ref i1, ref i2);
            }

            m_vFilletCorners.SetAt(i1, pTriCorner);
            m_vFilletCorners.RemoveAt(i2);

            IwVertex p1 = pCorner1.FilletedVertex;
            IwAssert.NotNull(p1);
            IwVertex p2 = pCorner2.FilletedVertex;
            IwAssert.NotNull(p2);

            var ppCorner1Test = (IwFilletCorner)m_vVertexCornerMap[p1];
            var ppCorner2Test = (IwFilletCorner)m_vVertexCornerMap[p2];

            // Both filleted vertices are remapped to the new corner.
            if (m_vVertexCornerMap.ContainsKey(p1))
            {
                bool bplain622 = m_vVertexCornerMap.Remove(p1);
            }

            if (m_vVertexCornerMap.ContainsKey(p2))
            {
                bool bplain629 = m_vVertexCornerMap.Remove(p2);
            }

            m_vVertexCornerMap.Add(p1, pTriCorner);
            m_vVertexCornerMap.Add(p2, pTriCorner);


            // fix the solver info ...
            if (!m_vFilletSolvers.FindElement(tgtsolver, out var iOffSet))
            {
                IwAssert.Fails();
            }
            // The solver is removed from the list, so later stages no longer compute or trim it.
            m_vFilletSolvers.RemoveAt(iOffSet);

            rbConvertedToCorner = true;

            return;
        }
        /// <summary>
        /// With no error sink, only a message is raised. Otherwise the error code is overwritten,
        /// so the last reported error is the one kept.
        /// </summary>
        public void FilletExecErr(IwFilletErrorType eErrorType)
        {
            if (m_pFilletErrors == null)
            {
                IwAssert.Message(eErrorType.ToString());
                return;
            }
            // Only the code is set here. No vertex or edge index is recorded.
            m_pFilletErrors.m_lErrorCode = (int)eErrorType;
        }
        /// <summary>
        /// Records the error code, then renumbers every target vertex's UserIndex1 with its
        /// position and stores the corner vertex's position and the error type in the two parallel
        /// problem lists. A vertex at position 7 adds 7 to m_vProblemVertices and the error code to
        /// m_vVertexProblems.
        /// </summary>
        public void FilletCornerErr(IwFilletCorner pCorner, IwFilletErrorType eErrorType)
        {
            if (m_pFilletErrors == null)
            {
                IwAssert.Message(eErrorType.ToString());
                return;
            }
            m_pFilletErrors.m_lErrorCode = (int)eErrorType;
            IwTArray<IwVertex> vVerts = new IwTArray<IwVertex>(32);
            m_pTargetBrep.GetVertices(vVerts);
            for (int i = 0; i < vVerts.Size; i++)
            {
                vVerts[i].UserIndex1 = i;
            }
            var pVert = pCorner.FilletedVertex;
            if (pVert != null)
            {
                // The index is recorded only if it is below the vertex count.
                int lLoc = pVert.UserIndex1;
                if (lLoc < vVerts.Size)
                {
                    m_pFilletErrors.m_vProblemVertices.Add(lLoc);
                    m_pFilletErrors.m_vVertexProblems.Add((int)eErrorType);
                }
            }
        }
        /// <summary>
        /// Same pattern as FilletCornerErr, but for edges. Target edges are renumbered and the edge
        /// of the solver's first edgeuse is recorded, so the solver must have an edgeuse at index
        /// 0.
        /// </summary>
        public void FilletSolverErr(IwFilletSolver pSolver, IwFilletErrorType eErrorType)
        {
            if (m_pFilletErrors == null)
            {
                IwAssert.Message(eErrorType.ToString());
                return;
            }
            m_pFilletErrors.m_lErrorCode = (int)eErrorType;
            IwTArray<IwEdge> vEdges = new IwTArray<IwEdge>(32);
            m_pTargetBrep.GetEdges(vEdges);
            for (int i = 0; i < vEdges.Size; i++)
            {
                vEdges[i].UserIndex1 = i;
            }
            var pEdge = pSolver.GetEdgeuse(0).Edge;
            int lLoc = pEdge.UserIndex1;
            if (lLoc < vEdges.Size)
            {
                m_pFilletErrors.m_vProblemEdges.Add(lLoc);
                m_pFilletErrors.m_vEdgeProblems.Add((int)eErrorType);
            }
        }
    }
}
}

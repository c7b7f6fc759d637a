using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Brep
{
    /// <summary>
    /// The IwBrep class is the top level topology object in the topology tree.
    /// </summary>
    public partial class IwBrep : IwTopology
    {
        /// <summary>
        /// Constructs a complete topological face described by a set of trimmed 
        /// curve boundaries (loops) in the BREP. The face is added to the BREP.
        /// </summary>
        /// <param name="pRegion">pRegion is the region to which the constructed face
        /// will originally belong. It may be the infinite region.</param>
        /// <param name="crCurveLoops">crCurveLoops contains the number of curves in
        /// each loop. The curves in the loops are passed in cpOpt3DCurves and/or
        /// cpOptUVCurves and the orientations of the curves are passed in
        /// crCurveOrientations. If there is more than
        /// one value in this array then rcLoopPoint must contain an interior point
        /// for each loop of curves in the array rcLoopPoint.</param>
        /// <param name="cpOpt3DCurves">cpOpt3DCurves either contains 0, or is an Array of 
        /// IwCurves (3D trim curves) which will be transferred into the BREP. 
        /// The edges of the face are created by treating each original trim curve
        /// as an edge curve, creating a degenerate face corresponding to the edge curve 
        /// using the surface provided in pSurface, then creating UV-curves corresponding
        /// to the edge curve. No changes are made to the old curve
        /// pointers stored in rcCurve. The old memory is left in the user's hands.
        /// </param>
        /// <param name="cpOptUVCurves">cpOptUVCurves either contains 0, or is an Array of UV
        /// curves corresponding to the 3D curves in pArrCurve will be transferred into
        /// the BREP. No changes are made to the old curve pointers stored in pArrCurve.
        /// The old memory is left in the user's hands and should be deleted when the
        /// new BREP surface is no longer needed.
        /// </param>
        /// <param name="crCurveOrientations">crCurveOrientations is an array of IwOrientationType's specifying
        /// the orientation of each edge with respect to its edge curve.
        /// The number of
        /// IwOrientationType's should be the same as the number of IwCurve's passed in cpOpt3DCurves and cpOptUVCurves.
        /// </param>
        /// <param name="crLoopPoints">crLoopPoints is either an array of IwVector3d points in the interior of each loop,
        /// or an array of size 0. If crCurveLoops.GetSize() > 1, then cpLoopPoints 
        /// must contain interior points for each loop. The interior points are used by 
        /// this method to determine which of the loops, if any, are holes. If 
        /// crCurveLoops.GetSize() = 1 then crLoopPoints may contain one valid point or
        /// may have length 0 (which means the loop is outer by default).
        /// </param>
        /// <param name="pSurface">pSurface is a pointer to the IwSurface
        /// which will be used to created
        /// an IwFace that will be added to *this BREP. This surface is
        /// mapped onto to make an IwFace
        /// which will be topologically equivalent to a 2-manifold
        /// sheet body. The outer and inner
        /// loop boundaries are made from the passed in curves. The UV-curves,
        /// if not already provided, are constructed as a projection of 3D-curves
        /// onto pSurface.
        /// See SetUVCurve(). The 3D edge curves are as passed in or are constructed
        /// by lifting the UV-curves provided.
        /// </param>
        /// <param name="crUVDomain">crUVDomain is the UV-domain of pSurface. It represents the
        /// range of UV values over which pSurface is defined. If the surface provided
        /// has a parameterization where d1() == false, and d2() == false, then
        /// crUVDomain encompasses the entire range of UV words over which pSurface is defined.
        /// </param>
        /// <param name="eSurfaceOrientation">eSurfaceOrientation is an enum of type IwOrientationType which describes the 
        /// relationship between the passed in direction and the natural direction of the
        /// passed IwSurface pSurface.
        /// (i.e. if the natural normal vector points from the UV domain 
        /// "outward" in 3 space, then the vector would be pointing "inward" with respect to
        /// the face or white curve of the OutermostCoEdgeLoop
        /// </param>
        /// <param name="rpNewRegion">Pointer to new region, or Null if not defined.</param>
        /// <param name="rpNewShell">Pointer to new shell, or Null if not defined.</param>
        /// <param name="rpNewFace">Pointer to new face, or Null if not defined.</param>
        public void MakeFaceWithCurves(IwRegion pRegion,
                                      IwTArray<int> crCurveLoops,
                                      IwTArray<IwCurve> cpOpt3DCurves,
                                      IwTArray<IwCurve> cpOptUVCurves,
                                      IwTArray<IwOrientationType> crCurveOrientations,
                                      IwTArray<IwVector3d> crLoopPoints,
                                      IwSurface pSurface,
                                      IwExtent2d crUVDomain,
                                      IwOrientationType eSurfaceOrientation,
                                      out IwRegion rpNewRegion,
                                      out IwShell rpNewShell,
                                      out IwFace rpNewFace)
        {
            rpNewRegion = null;
            rpNewShell = null;
            rpNewFace = null;

            if ((cpOpt3DCurves == null) && (cpOptUVCurves == null))
            {
                IwAssert.Throw(IwThrowExceptions.ComputationError);
            }
            if (crCurveLoops.Size == 0)
            {
                IwAssert.Throw(IwThrowExceptions.ComputationError);
            }
            if (cpOpt3DCurves != null)
            {
                if ((cpOpt3DCurves.Size > 0) && (cpOpt3DCurves[0] == null))
                {
                    IwAssert.Throw(IwThrowExceptions.ComputationError);
                }
            }

            // With no usable BREP tolerance (below 1e-12), one is derived from the model size: the
            // diagonal of the 3D trim curves' combined box, or of the surface box when there are
            // no 3D curves, times 1e-5. For example, a diagonal of 200 gives a tolerance of 0.002.
            // The BREP's own tolerance is overwritten with it.
            double my_tol = Tolerance;
            if (my_tol < 1e-12)
            {
                if (cpOpt3DCurves != null)
                {
                    if (cpOpt3DCurves.Size > 0)
                    {
                        IwExtent3d extent = new IwExtent3d();
                        extent.Init();
                        foreach (IwCurve crv in cpOpt3DCurves)
                        {
                            IwExtent3d crvext = new IwExtent3d();
                            crv.CalculateBoundingBox(ref crvext);
                            extent.Union(crvext, ref extent);
                        }
                        my_tol = extent.DiagonalVector.Length() * 1.0e-6 * 10;

                        SetTolerance(my_tol);
                    }
                    else
                    {
                        my_tol = pSurface.CalculateBoundingBox().DiagonalVector.Length() * 1.0e-6 * 10;
                        SetTolerance(my_tol);
                    }
                }
                else
                {
                    my_tol = pSurface.CalculateBoundingBox().DiagonalVector.Length() * 1.0e-6 * 10;
                    SetTolerance(my_tol);
                }
            }

            // Every input array is indexed by loop_curve_start + j. Curves, UV curves and
            // orientations for all loops are stored end to end, in the order given by
            // crCurveLoops.
            int loop_curve_start = 0;
            IwTArray<IwVertex> v_list = new IwTArray<IwVertex>();
            IwTArray<IwEdge> e_list = new IwTArray<IwEdge>();
            IwTArray<int> orientations = new IwTArray<int>();
            IwTArray<int> loop_sizes = new IwTArray<int>();
            IwTArray<IwVertex> new_vertices = new IwTArray<IwVertex>();
            IwTArray<IwEdge> new_edges = new IwTArray<IwEdge>();
            try
            {
                loop_sizes.SetSize(crCurveLoops.Size);
                IwTArray<IwCurve> cpArrCurve_corrected = null;
                if (cpOpt3DCurves != null)
                {
                    cpArrCurve_corrected = cpOpt3DCurves;
                }
                IwValidityCheckType msg;
                if (pSurface.PassesValidityCheck(IwValidityCheckType.CheckAll, out msg) == false)
                {
                    IwAssert.Fails("MakeFaceWithCurves(): PassesValidityCheck: ");
                }
                for (int i = 0; i < crCurveLoops.Size; i++)
                {
                    int i_free_edge_count_in_one_loop = 0;
                    // Vertices are matched only within the current loop. Loops therefore never
                    // share vertices, even when their end points coincide.
                    v_list.ReSet();
                    for (int j = 0; j < crCurveLoops[i]; j++)
                    {
                        IwCurve curv3d = null;
                        if (cpOpt3DCurves != null)
                        {
                            curv3d = cpOpt3DCurves[loop_curve_start + j];
                            IwAssert.NotNull(curv3d);
                        }
                        IwCurve pCurve2d = null;
                        if (cpOptUVCurves != null)
                        {
                            pCurve2d = cpOptUVCurves[loop_curve_start + j];
                            IwAssert.NotNull(pCurve2d);
                            pCurve2d.ConvertTo2D();
                        }
                        // When only a UV curve is given, it is lifted onto the surface at a
                        // quarter of the tolerance. If lifting throws, a degenerate point curve at
                        // the UV curve's mid-parameter takes its place. The length test below then
                        // drops that curve from the loop.
                        if (curv3d == null)//one of the loop curves is 2d
                        {
                            IwAssert.IsTrue(pCurve2d != null);
                            IwCurve tmp_crv;
                            try
                            {
                                double dummy;
                                pSurface.LiftCurve(crUVDomain, pCurve2d, pCurve2d.NaturalInterval, my_tol / 4, out dummy, out tmp_crv, false);
                                IwAssert.NotNull(tmp_crv);
                                curv3d = tmp_crv;
                            }
                            catch //instead of bailing out, let's just crank out a point curve...
                            {
                                IwVector3d point = new IwVector3d();
                                pCurve2d.EvaluatePoint(pCurve2d.NaturalInterval.Evaluate(0.5), out point);
                                IwBSplineCurve degen_crv;
                                IwBSplineCurve.CreateDegenerateCurve(3, point, out degen_crv);
                                curv3d = degen_crv;
                            }
                        }
                        IwExtent1d range = curv3d.NaturalInterval;
                        // Degenerate or sub-tolerance curves are dropped and counted. The count is
                        // taken off this loop's size further down. The same slot in the caller's
                        // 3D array is set to null, because cpArrCurve_corrected refers to that
                        // same array and is not a copy.
                        if (curv3d.IsDegenerate() || (curv3d.ApproximateLength(range, 5) < my_tol))
                        {
                            i_free_edge_count_in_one_loop++;
                            curv3d.Dispose();
                            if (cpArrCurve_corrected != null)
                            {
                                cpArrCurve_corrected[loop_curve_start + j] = null; // for deleting after MakeFaceWithCurve is finished
                            }
                            continue;
                        }

                        double start_param = range.Min;
                        double end_param = range.Max;
                        IwOrientationType o = IwOrientationType.SameOrientation;
                        int ori = 0;
                        // Orientation is kept in two forms. The enum goes to the edge
                        // constructors. The 0/1 integer picks the matching edgeuse later: 0 means
                        // SameOrientation and 1 means OppositeOrientation.
                        if (crCurveOrientations[loop_curve_start + j] == IwOrientationType.OppositeOrientation)
                        {
                            start_param = range.Max;
                            end_param = range.Min;
                            o = IwOrientationType.OppositeOrientation;
                            ori = 1;
                        }
                        IwVector3d start_pnt, end_pnt;
                        curv3d.EvaluatePoint(start_param, out start_pnt);
                        curv3d.EvaluatePoint(end_param, out end_pnt);
                        // Find the idx of a vertex that is in the neighborhood of the start_point of the trim curve
                        // or is -1 if no vertex is there (for any reason.)
                        bool is_old_vertex;
                        int idx_of_old_vertex;
                        double param_dist;
                        // The start point has to join a vertex already in this loop, namely the
                        // end of an earlier curve. Only the loop's first curve may start a new
                        // vertex. If the nearest vertex is within 1000 times the tolerance, the
                        // search is tried again with a wider tolerance. A start point that still
                        // doesn't match is a hard error.
                        my_search_vertex_list(v_list, start_pnt, my_tol, out is_old_vertex, out idx_of_old_vertex, out param_dist);
                        if ((v_list.Size > 0) && (is_old_vertex == false))
                        {
                            //search with more tolerance
                            if (param_dist < my_tol * 1000)
                            {
                                my_search_vertex_list(v_list, start_pnt, my_tol + param_dist, out is_old_vertex, out idx_of_old_vertex, out param_dist);
                            }
                            if (is_old_vertex == false)
                            {
                                IwAssert.Fails();
                            }
                        }
                        IwVertex v_start = null;
                        if ((v_list.Size == 0) && (is_old_vertex == false))
                        {
                            IwShell dummy;
                            MakeShellVertex(pRegion, start_pnt, out dummy, out v_start);
                            v_list.Add(v_start);
                            new_vertices.Add(v_start);
                        }
                        else if (is_old_vertex == false)
                        {
                            IwAssert.Throw(IwThrowExceptions.ComputationError);
                        }
                        else
                        {
                            v_start = v_list[idx_of_old_vertex];
                        }
                        // A curve whose two ends coincide within tolerance is accepted only if its
                        // length is not below tolerance. Shorter ones make the call throw.
                        if (end_pnt.DistanceBetweenSquared(start_pnt) < (my_tol * my_tol))
                        {
                            if (curv3d.ApproximateLength(range, 5) < my_tol)
                            {
                                // The loop curve is small and looks like a possible error,
                                // but it is also possible a legal reason could exist.
                                IwAssert.Warning(("MakeFaceWithCurves: " + "What look like an open trim curve is drawn shorter than" + " the allowed tolerance."));
                                IwAssert.Throw(IwThrowExceptions.ComputationError);
                            }
                        }
                        bool is_old_end_vertex;
                        my_search_vertex_list(v_list, end_pnt, my_tol, out is_old_end_vertex, out idx_of_old_vertex, out param_dist);
                        // The last curve of a loop has to end on an existing vertex, so the loop
                        // closes. Its end search gets the same wider retry as the start search.
                        // Earlier curves whose end point matches a vertex also close onto it,
                        // without making a new vertex.
                        if ((j == crCurveLoops[i] - 1) && (is_old_end_vertex == false))
                        {
                            //search with more tolerance
                            if (param_dist < my_tol * 1000)
                            {
                                my_search_vertex_list(v_list, end_pnt, my_tol + param_dist, out is_old_end_vertex, out idx_of_old_vertex, out param_dist);
                            }
                            if (is_old_end_vertex == false)
                            {
                                IwAssert.Throw(IwThrowExceptions.ComputationError);
                            }
                        }
                        if (is_old_end_vertex == true)//loop_closing
                        {
                            IwVertex v_end = v_list[idx_of_old_vertex];
                            // If the end vertex is the most recently added one, the start is
                            // probably the same vertex and the edge would be closed. That is
                            // refused when the curve is shorter than tolerance.
                            if (v_end == v_list.LastElement)
                            {
                                //should never try to create a closed edge
                                if (curv3d.ApproximateLength(curv3d.NaturalInterval, 5) < my_tol)
                                {
                                    IwAssert.Throw(IwThrowExceptions.ComputationError);
                                }
                            }
                            IwEdge pEdge = null;
                            // When both end vertices already exist, an existing edge between them
                            // with nearly the same curve (within a thousandth of the tolerance) is
                            // reused rather than duplicated. Its curve is disposed and nulled in
                            // the caller's array. The orientation recorded comes from the existing
                            // edge's entry and is adjusted by whether the match is flipped.
                            if (is_old_vertex)
                            {
                                bool found_coin_edge;
                                bool flip;
                                int pIdxOfOtherEdge;
                                double dDist;
                                my_find_coin_edge(v_start, v_end, curv3d, my_tol, e_list, out found_coin_edge, out flip, out pIdxOfOtherEdge, out dDist);
                                if (found_coin_edge && (dDist < (my_tol * 0.001)))
                                {
                                    curv3d.Dispose();
                                    if (cpArrCurve_corrected != null)
                                    {
                                        cpArrCurve_corrected[loop_curve_start + j] = null;
                                    }
                                    e_list.Add(e_list[pIdxOfOtherEdge]);
                                    if (!flip)
                                    {
                                        ori = 1 - ori;
                                    }
                                    if (orientations[pIdxOfOtherEdge] == ori)
                                    {
                                        orientations.Add(orientations[pIdxOfOtherEdge]);
                                    }
                                    else
                                    {
                                        orientations.Add(1 - orientations[pIdxOfOtherEdge]);
                                    }
                                    continue;
                                }
                            }
                            // The curve joins two existing vertices, so only an edge is made.
                            MakeWireEdge(pRegion, v_start, v_end, curv3d, range, o, out pEdge);
                            e_list.Add(pEdge);
                            orientations.Add(ori);
                            new_edges.Add(pEdge);
                        }
                        else //dangling
                        {
                            IwEdge pEdge = null;
                            // The end point is new, so the edge and its end vertex are made
                            // together. That vertex becomes the next curve's start candidate.
                            MakeWireEdgeVertex(pRegion, v_start, curv3d, range, o, end_pnt, out pEdge, out var v_end);
                            e_list.Add(pEdge);
                            orientations.Add(ori);
                            v_list.Add(v_end);
                            new_edges.Add(pEdge);
                            new_vertices.Add(v_end);
                        }
                    }
                    loop_curve_start += crCurveLoops[i];
                    loop_sizes[i] = crCurveLoops[i] - i_free_edge_count_in_one_loop;
                }
                IwTArray<IwVertex> v_shell_list = new IwTArray<IwVertex>();
                IwTArray<IwEdgeuse> og_eu = new IwTArray<IwEdgeuse>();
                IwTArray<IwEdgeuse> edgeuses = new IwTArray<IwEdgeuse>();
                try
                {
                    // Each interior loop point becomes its own shell vertex. MakeFace uses these
                    // to tell outer loops from holes. An empty array leaves that choice to
                    // MakeFace.
                    for (int i = 0; i < crLoopPoints.Size; i++)
                    {
                        IwVector3d pnt = crLoopPoints[i];
                        IwShell pNewShell;
                        IwVertex pVertex;
                        MakeShellVertex(pRegion, pnt, out pNewShell, out pVertex);
                        new_vertices.Add(pVertex);
                        v_shell_list.Add(pVertex);
                    }
                    // For each edge, the edgeuse whose orientation matches the recorded 0/1 value
                    // is taken. og_eu therefore follows the loop order of e_list, which MakeFace
                    // splits up using loop_sizes.
                    for (int i = 0; i < e_list.Size; i++)
                    {
                        IwEdge edge1 = e_list[i];
                        int ori1 = orientations[i];
                        edge1.GetEdgeuses(edgeuses);
                        for (int j = 0; j < edgeuses.Size; j++)
                        {
                            IwEdgeuse eu = edgeuses[j];
                            if ((eu.Orientation == IwOrientationType.SameOrientation) && (ori1 == 0))
                            {
                                og_eu.Add(eu);
                                break;
                            }
                            if ((eu.Orientation == IwOrientationType.OppositeOrientation) && (ori1 == 1))
                            {
                                og_eu.Add(eu);
                                break;
                            }
                        }
                    }
                    // This is reached when every curve was degenerate or too short, so no boundary
                    // remains.
                    if (e_list.Size == 0)
                    {
                        IwAssert.Fails();
                        IwAssert.Throw(IwThrowExceptions.ComputationError);
                    }
                    MakeFace(pRegion,
                            loop_sizes,
                            og_eu,
                            v_shell_list,
                            pSurface,
                            crUVDomain,
                            eSurfaceOrientation,
                            out rpNewRegion,
                            out rpNewShell,
                            out rpNewFace);

                    if (rpNewFace == null)
                    {
                        IwAssert.Throw(IwThrowExceptions.ComputationError);
                    }
                    // Once the face exists, the edges and vertices made above belong to it.
                    // Emptying these lists stops the finally block from deleting them. Any throw
                    // before this point rolls them back.
                    new_edges.ReSet();
                    new_vertices.ReSet();

                    // For a face opposite to the surface, the caller's UV curves are reversed in
                    // place before trim curves are made from them, so the caller's curve objects
                    // are changed.
                    if (cpOptUVCurves != null)
                    {
                        if (eSurfaceOrientation == IwOrientationType.OppositeOrientation)
                        {
                            for (int i = 0; i < cpOptUVCurves.Size; i++)
                            {
                                IwCurve crv = cpOptUVCurves[i];
                                IwAssert.NotNull(crv);
                                IwExtent1d naturalinterval = crv.NaturalInterval;
                                crv.ReverseParameterization(naturalinterval, ref naturalinterval);
                            }
                        }
                        rpNewFace.CreateTrimCurves(false, cpOptUVCurves, crCurveOrientations,
                                                   out double _, out double _, out double _,
                                                   out double _, out double _, out double _);
                    }
                }
                finally
                {
                    og_eu.Dispose();
                    edgeuses.Dispose();
                    v_shell_list.Dispose();
                }
            }
            finally
            {
                // Cleanup runs on success and failure alike. After MakeFace succeeds both new-item
                // lists were emptied, so nothing is deleted. On any exception, every edge and
                // vertex made so far is deleted again, so a failed call leaves the BREP without
                // stray wire edges or shell vertices.
                v_list.Dispose();
                e_list.Dispose();
                orientations.Dispose();
                loop_sizes.Dispose();
                // Editing is switched on before the rollback deletes edges and vertices. It is
                // left on afterwards, not restored to its earlier value as MakeManifold does.
                EditingEnabled = true;
                foreach (var pEdge in new_edges)
                {
                    DeleteEdge(pEdge);
                }
                foreach (var pVertex in new_vertices)
                {
                    DeleteVertex(pVertex);
                }
            }
        }

        /// <summary>
        /// Constructs a topological face bounded by loops of UV trim curves. Each UV curve
        /// is wrapped in a curve on pSurface and the result is passed to MakeFaceWithCurves()
        /// as the 3D trim curves.
        /// </summary>
        /// <param name="pRegion">pRegion is the region to which the constructed face
        /// will originally belong. It may be the infinite region.</param>
        /// <param name="crCurveLoops">crCurveLoops contains the number of curves in each loop.</param>
        /// <param name="crUVCurves">crUVCurves contains the UV trim curves of all loops.</param>
        /// <param name="crCurveOrientations">crCurveOrientations specifies the orientation
        /// of each edge with respect to its edge curve.</param>
        /// <param name="crLoopPoints">crLoopPoints is either an array of points in the interior
        /// of each loop, or an array of size 0.</param>
        /// <param name="pSurface">pSurface is the surface of the new face.</param>
        /// <param name="crUVDomain">crUVDomain is the UV-domain of pSurface.</param>
        /// <param name="eSurfaceOrientation">eSurfaceOrientation describes the orientation
        /// of the face with respect to the natural direction of pSurface.</param>
        /// <param name="rpNewRegion">Pointer to new region, or Null if not defined.</param>
        /// <param name="rpNewShell">Pointer to new shell, or Null if not defined.</param>
        /// <param name="rpNewFace">Pointer to new face, or Null if not defined.</param>
        public void MakeFaceWithCurvesFast(IwRegion pRegion,
                                          IwTArray<int> crCurveLoops,
                                          IwTArray<IwBSplineCurve> crUVCurves,
                                          IwTArray<IwOrientationType> crCurveOrientations,
                                          IwTArray<IwVector3d> crLoopPoints,
                                          IwSurface pSurface,
                                          IwExtent2d crUVDomain,
                                          IwOrientationType eSurfaceOrientation,
                                          out IwRegion rpNewRegion,
                                          out IwShell rpNewShell,
                                          out IwFace rpNewFace)
        {
            // An empty crCurveLoops only asserts here. The throw comes from MakeFaceWithCurves.
            if (crCurveLoops.Size == 0)
            {
                IwAssert.Fails();
            }

            IwTArray<IwCurve> curves_on_surface = new IwTArray<IwCurve>(256);
            for (int i = 0; i < crUVCurves.Size; i++)
            {
                // Each UV curve is wrapped as a curve on pSurface, so MakeFaceWithCurves gets 3D
                // curves and never lifts them. No separate UV curves are passed on.
                IwCrvOnSurf crv_on_srf = new IwCrvOnSurf(crUVCurves[i], pSurface, crUVDomain, 1);
                IwAssert.NotNull(crv_on_srf);
                curves_on_surface.Add(crv_on_srf);
            }

            MakeFaceWithCurves(pRegion,
                              crCurveLoops,
                              curves_on_surface,
                              null,
                              crCurveOrientations,
                              crLoopPoints,
                              pSurface,
                              crUVDomain,
                              eSurfaceOrientation,
                              out rpNewRegion,
                              out rpNewShell,
                              out rpNewFace);
        }

        /// <summary>
        /// Create a new topological face described by a set of trimmed 
        /// curve boundaries (loops) in the BREP. The face is added to the BREP.
        /// </summary>
        /// <param name="pRegion">pRegion is the region to which the constructed face
        /// will originally belong. It may be the infinite region.</param>
        /// <param name="crCurveLoops">crCurveLoops contains the number of curves in
        /// each loop. The curves in the loops are passed in cpOpt3DCurves and/or
        /// cpOptUVCurves and the orientations of the curves are passed in
        /// crCurveOrientations. If there is more than
        /// one value in this array then rcLoopPoint must contain an interior point
        /// for each loop of curves in the array rcLoopPoint.</param>
        /// <param name="cpOpt3DCurves">cpOpt3DCurves either contains 0, or is an Array of 
        /// IwCurves (3D trim curves) which will be transferred into the BREP. 
        /// The edges of the face are created by treating each original trim curve
        /// as an edge curve, creating a degenerate face corresponding to the edge curve 
        /// using the surface provided in pSurface, then creating UV-curves corresponding
        /// to the edge curve.No changes are made to the old curve
        /// pointers stored in rcCurve. The old memory is left in the user's hands.</param> 
        /// <param name="cpOptUVCurves">cpOptUVCurves either contains 0, or is an Array of UV
        /// curves corresponding to the 3D curves in cpOpt3DCurves will be transferred into
        /// the BREP. No changes are made to the old curve pointers stored in pArrCurve.
        /// The old memory is left in the user's hands and should be deleted when the
        /// new BREP surface is no longer needed.</param> 
        /// <param name="crCurveOrientations">crCurveOrientations is an array of IwOrientationType's specifying
        /// the orientation of each edge with respect to its edge curve.
        /// The number of
        /// IwOrientationType's should be the same as the number of IwCurve's passed in cpOpt3DCurves and cpOptUVCurves.</param>
        /// <param name="crLoopPoints">crLoopPoints is either an array of IwVector3d points in the interior of each loop,
        /// or an array of size 0. If crCurveLoops.GetSize() > 1, then crLoopPoints 
        /// must contain interior points for each loop. The interior points are used by 
        /// this method to determine which of the loops, if any, are holes. If 
        /// crCurveLoops.GetSize() = 1 then crLoopPoints may contain one valid point or
        /// may have length 0 (which means the loop is outer by default).</param>
        /// <param name="pSurface">pSurface is a pointer to the IwSurface
        /// which will be used to create the IwFace that will be added to *this BREP.
        /// This surface is
        /// mapped onto to make the face part of the BREP which will be topologically 
        /// equivalent to a 2-manifold
        /// sheet body. The outer and inner
        /// loop boundaries are made from the passed in curves. The UV-curves,
        /// if not already provided, are constructed as a projection of 3D-curves
        /// onto pSurface.
        /// See SetUVCurve(). The 3D edge curves are as passed in or are constructed
        /// by lifting the UV-curves provided.</param>
        /// <param name="crUVDomain">crUVDomain is the UV-domain of pSurface. It represents the
        /// range of UV values over which pSurface is defined. If the surface provided
        /// has a parameterization where d1() == false, and d2() == false, then
        /// crUVDomain encompasses the entire range of UV words over which pSurface is defined.
        /// </param>
        /// <param name="eSurfaceOrientation">eSurfaceOrientation is an IwOrientationType which describes the 
        /// relationship between the passed in direction and the natural direction of the
        /// passed IwSurface pSurface.
        /// (i.e. if the natural normal vector points from the UV domain 
        /// "outward" in 3 space, then the vector would be pointing "inward" with respect to
        /// the face or white curve of the OutermostCoEdgeLoop
        ///</param>
        /// <param name="rpNewRegion">Pointer to new region, or Null if not defined.</param>
        /// <param name="rpNewShell">Pointer to new shell, or Null if not defined.</param>
        /// <param name="rNewFaces">New faces.</param>
        public void MakeFacesWithCurves(IwRegion pRegion,
                                       IwTArray<int> crCurveLoops,
                                       IwTArray<IwCurve> cpOpt3DCurves,
                                       IwTArray<IwCurve> cpOptUVCurves,
                                       IwTArray<IwOrientationType> crCurveOrientations,
                                       IwTArray<IwVector3d> crLoopPoints,
                                       IwSurface pSurface,
                                       IwExtent2d crUVDomain,
                                       IwOrientationType eSurfaceOrientation,
                                       out IwRegion rpNewRegion,
                                       out IwShell rpNewShell,
                                       IwTArray<IwFace> rNewFaces)
        {
            IwFace pNewFace = null;

            MakeFaceWithCurves(pRegion,
                              crCurveLoops,
                              cpOpt3DCurves,
                              cpOptUVCurves,
                              crCurveOrientations,
                              crLoopPoints,
                              pSurface,
                              crUVDomain,
                              eSurfaceOrientation,
                              out rpNewRegion,
                              out rpNewShell,
                              out pNewFace);

            // The face is built first and then split where its surface is not C0-continuous. The
            // pieces go into rNewFaces, and the single face is not returned.
            SubdivideFaceAtDiscontinuities(pNewFace, rNewFaces, IwContinuityType.MathContinuity0);
        }

        /// <summary>Create a manifold topology from a nonmanifold BREP.
        /// </summary> 
        ///<param name="pOptRegionsToKeep">If an array of regions is provided via pOptRegionsToKeep, only the 
        ///the provided regions adajcent to an interior face will be preserved in the
        ///model. Otherwise, all regions adjacent to an interior face are
        ///preserved. </param>
        ///<param name="bKeepInteriorFaces">The input parameter bKeepInteriorFaces wil determine if interior faces
        ///will be preserved in the model. An iterior face is a face adjacent to
        ///two regions (one faceuse in each region). MakeManifold() will  eliminate
        ///unused edges and unused vertices in the model also.</param>
        public void MakeManifold(IwTArray<IwRegion> pOptRegionsToKeep, bool bKeepInteriorFaces)
        {
            // The caller's editing mode is restored afterwards, even if an exception is thrown.
            bool temporary_old_editing_mode = EditingEnabled;
            EditingEnabled = true;
            try
            {
                IwTArray<IwRegion> IwRegionList = new IwTArray<IwRegion>();
                if (pOptRegionsToKeep != null)
                {
                    IwRegionList.Append(pOptRegionsToKeep);
                }
                else
                {
                    // With no regions given, every region except the infinite one is kept.
                    GetRegions(IwRegionList);
                    for (int i = 0; i < IwRegionList.Size; ++i)
                    {
                        if (IwRegionList[i] == InfiniteRegion)
                        {
                            IwRegionList.RemoveAt(i, 1);
                            break;
                        }
                    }
                }

                if (IwRegionList.Size == 0)
                {
                    IwAssert.Fails();
                }

                IwTArray<IwFace> IwFaceList = new IwTArray<IwFace>();
                GetFaces(IwFaceList);
                for (int i = 0; i < IwFaceList.Size; ++i)
                {
                    var pFace = IwFaceList[i];

                    pFace.GetFaceuses(out var pFaceuse0, out var pFaceuse1);

                    var pRegion0 = pFaceuse0.Shell.Region;
                    var pRegion1 = pFaceuse1.Shell.Region;
                    IwAssert.NotNull(pRegion0);
                    IwAssert.NotNull(pRegion1);

                    bool foundRegion0 = IwRegionList.FindElement(pRegion0, out int _);
                    bool foundRegion1 = IwRegionList.FindElement(pRegion1, out int _);

                    // A face is deleted when both faceuses lie in one region. It is also deleted
                    // when both regions are treated alike: both kept with interior faces not
                    // wanted, or neither kept. A face between a kept region and a dropped one is
                    // always kept.
                    if ((pRegion0 == pRegion1) ||
                         ((foundRegion0 == foundRegion1) &&
                         (!bKeepInteriorFaces || (foundRegion0 == false))))
                    {
                        DeleteFace(pFace);
                    }
                }

                // Wire edges and shell vertices are removed only after the face deletions, which
                // may leave more of them behind.
                IwTArray<IwEdge> IwEdgeList = new IwTArray<IwEdge>();
                GetEdges(IwEdgeList);
                for (int i = 0; i < IwEdgeList.Size; ++i)
                {
                    var pEdge = IwEdgeList[i];
                    if (pEdge.IsWire() == true)
                    {
                        DeleteEdge(pEdge);
                    }
                }

                IwTArray<IwVertex> IwVertexList = new IwTArray<IwVertex>();
                GetVertices(IwVertexList);
                for (int i = 0; i < IwVertexList.Size; ++i)
                {
                    var pVertex = IwVertexList[i];
                    if (pVertex.IsShellVertex() == true)
                    {
                        DeleteVertex(pVertex);
                    }
                }

                // The region list is rebuilt from the model. Afterwards only the infinite region
                // is void, and every remaining region is solid.
                GetRegions(IwRegionList);
                for (int i = 0; i < IwRegionList.Size; ++i)
                {
                    if (IwRegionList[i] == InfiniteRegion)
                    {
                        IwRegionList[i].IsVoidRegion = true;
                    }
                    else
                    {
                        IwRegionList[i].IsVoidRegion = false;
                    }
                }
            }
            finally
            {
                EditingEnabled = temporary_old_editing_mode;
            }
        }

        /// <summary>
        /// Creates a complete Data structure for a new void region and a new face use shell.
        /// It is called by other methods that need a new void region and its shell.
        /// </summary>
        /// <param name="rpNewRegion">Pointer to new region, or Null if not defined.</param>
        /// <param name="rpNewShell">Pointer to new shell, or Null if not defined.</param>
        public void MakeRegionAndFaceuseShell(out IwRegion rpNewRegion, out IwShell rpNewShell)
        {
            rpNewShell = new IwShell();
            var pRegion = new IwRegion
            {
                IsVoidRegion = true
            };

            // The new region starts out void. Its one shell is typed to hold faceuses and is
            // inserted in the region before the region goes into the BREP.
            rpNewShell.SetShellType(IwTopologyType.IwFaceuse);
            pRegion.PostInsert(rpNewShell);
            PostInsert(pRegion);
            rpNewRegion = pRegion;

        }

        /// <summary>
        /// It is called by other methods to construct a shell vertex and the topology required
        /// to associate a vertex with a shell.
        /// </summary>
        /// <param name="pRegion">pRegion is the region to which the vertex shell
        /// will belong. It may be the infinite region, and must not be null.</param>
        /// <param name="rpNewShell">Pointer to new shell.</param>
        /// <param name="rpNewVertex">Pointer to new vertex.</param>
        public void MakeShellVertexTopology(IwRegion pRegion,
                                            out IwShell rpNewShell,
                                            out IwVertex rpNewVertex)
        {
            IwAssert.NotNull(pRegion);

            var pShell = new IwShell();
            IwAssert.NotNull(pShell);
            var pVertex = new IwVertex();
            IwAssert.NotNull(pVertex);
            var pVertexuse = new IwVertexuse();
            IwAssert.NotNull(pVertexuse);

            // The vertexuse is tied to the shell by hand, as both the shell's list head and the
            // vertexuse's parent. Callers have to set the point and notify, as MakeShellVertex
            // does.
            pRegion.PostInsert(pShell);
            AddToVertexListHead(pVertex);

            pVertex.PreInsert(pVertexuse);
            pShell.m_tShellType = IwTopologyType.IwVertexuse;
            pShell.ListHead = pVertexuse;
            pVertexuse.m_eTopologyType = IwTopologyType.IwShell;
            pVertexuse.m_pOwner = pShell;
            pVertex.Tolerance = Tolerance;

            rpNewShell = pShell;
            rpNewVertex = pVertex;
        }

        /// <summary>
        /// Construct a lone IwVertex in a given region, along with a single IwShell usually used
        /// to hold the vertex expresssing the given IwVector3d.
        /// </summary>
        /// <param name="pRegion">pRegion is the region to which the vertex shell
        /// will belong. It may be the infinite region, and must not be null.</param>
        /// <param name="crPoint">The crPoint parameter contains the position of the new vertex.</param>
        /// <param name="rpNewShell">Pointer to new shell.</param>
        /// <param name="rpNewVertex">Pointer to new vertex.</param>
        public void MakeShellVertex(IwRegion pRegion,
                                   IwVector3d crPoint,
                                   out IwShell rpNewShell,
                                   out IwVertex rpNewVertex)
        {
            IwAssert.IsTrue(pRegion != null);

            MakeShellVertexTopology(pRegion, out rpNewShell, out rpNewVertex);

            rpNewVertex.Point = crPoint;
            rpNewVertex.Tolerance = Tolerance;

            // Observers are notified of the vertex and then the shell, only after the position and
            // tolerance have been set.
            Notify(IwNotifyOperation.ConstructionNotification, rpNewVertex);
            Notify(IwNotifyOperation.ConstructionNotification, rpNewShell);
        }

        private static void add_attributes(IwAObject target, IwTArray<int> idxs, IwTArray<IwAttribute> listAttributes)
        {
            // A null index array means there are no attributes to add. Each index has to be valid
            // for listAttributes.
            if (idxs == null)
            {
                return;
            }
            for (int i = 0; i < idxs.Size; i++)
            {
                int index = idxs[i];
                IwAttribute attrib = listAttributes[index];
                target.AddAttribute(attrib);
            }
        }
    }
}

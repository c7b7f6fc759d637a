using System;
using System.Runtime.Serialization;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SolidsSharp.Brep
{

    /// <summary>
    /// A Brep contains a set of IwShell objects. Each IwShell defines a contiguous region of space which 
    /// is called a "region of the Brep". There is always at least one region of the Brep, and there are
    /// always regions in pairs (with one being on the exterior side of the Brep and one being on the interior side 
    /// of the Brep). When the Brep contains more than 2 regions, all of these are holes in the InfiniteRegion. 
    /// </summary>
    public partial class IwBrep : IwTopology, ISerializable, IIdentifiableContainer, IDisposable
    {
		/// <summary>
		/// This method allows a non-seam, non-ring shaped edge to be glued to any other edge to form a matched 
		/// edge pair. The edges do not need to have a natural geometric fit, or even compatible parameterization.
		/// Where the edges are connected to the rest of the topology, however, the connections are maintained 
		/// intact.
		/// </summary>
		/// <param name="pSurvivingEdgeArg">The edge that should remain and be refit when the other edge is deleted.</param>
		/// <param name="eRelativeOrientation">How the parameterizations of the surviving and deleted edges are related.</param>
		/// <param name="dEdgeGap">The maximum spacing between the two edges for the glueing to be successful.</param>
		/// <param name="bDoRegionNesting">Specifies whether the regions of the resulting glued edge should be nested 
		/// correctly (true) or not (false).</param>
		/// <param name="pEdgeToDeleteArg">The edge that should be deleted after being glued to the surviving edge.</param>
		public void GlueEdgesGeneral(IwEdge pSurvivingEdgeArg, IwOrientationType eRelativeOrientation,
										double dEdgeGap, bool bDoRegionNesting, IwEdge pEdgeToDeleteArg)
        {
            Notify(IwNotifyOperation.PreEditNotification, null, null);
            pSurvivingEdgeArg.Notify(IwNotifyOperation.PreEditNotification, null, null);
            pEdgeToDeleteArg.Notify(IwNotifyOperation.MergeNotification, pSurvivingEdgeArg, pSurvivingEdgeArg);
            pEdgeToDeleteArg.Notify(IwNotifyOperation.DestructionNotification, null, null);

            // there's nothing to do with a wire edge
            if (pEdgeToDeleteArg.IsWire())
            {
                DeleteEdge(pEdgeToDeleteArg, false);
                return;
            }
            // get all the back and forth edgeuse pairs around the face we are going to delete
            // okay now we are going to try to glue this edge to that edge.

            IwTArray<IwEdgeuse> edgeeuses = IwEdgeuse.Bin.RecycleArray();
            IwTArray<IwEdgeuse> edgeeuses1 = IwEdgeuse.Bin.RecycleArray();
            IwTArray<IwFace> faces = IwFace.Bin.RecycleArray();
            IwTArray<IwEdgeuse> glue_edgeeuses = IwEdgeuse.Bin.RecycleArray();
            IwTArray<IwEdgeuse> loops = IwEdgeuse.Bin.RecycleArray();

            try
            {
                pEdgeToDeleteArg.GetFaces(faces);
                for (int i = 0; i < faces.Size; i++)
                {
                    faces[i].Notify(IwNotifyOperation.PreEditNotification, null, null);
                }

                IwCurve survivor_curve = pSurvivingEdgeArg.Curve;
                IwCurve deleted_curve = pEdgeToDeleteArg.Curve;
                bool data_overwritten = false;
                // Overwriting the trim data is only tried when the requested gap is under one
                // twentieth of the surviving edge's tolerance, e.g. tolerance 0.001 allows a gap
                // below 0.00005.
                if (dEdgeGap < pSurvivingEdgeArg.Tolerance / 20)
                {
                    if (pSurvivingEdgeArg.IsLamina())
                    {
                        if (pEdgeToDeleteArg.IsLamina())
                        {
                            // Both edges are lamina and their natural curve intervals differ by
                            // less than 1e-6, so the second UV trim line can be re-ranged onto the
                            // first one's interval without changing its span.
                            if (Math.Abs(survivor_curve.NaturalInterval.Length - deleted_curve.NaturalInterval.Length) < 1e-6)
                            {
                                IwCurve uv_edgeuse_curve = pSurvivingEdgeArg.PrimaryEdgeuse.UVTrimCurve;
                                IwCurve uv_edgeuse_curve1 = pEdgeToDeleteArg.PrimaryEdgeuse.UVTrimCurve;
                                if (uv_edgeuse_curve is IwLine && uv_edgeuse_curve1 is IwLine)
                                {
                                    data_overwritten = true;
                                    IwExtent1d new_parameterization = uv_edgeuse_curve.NaturalInterval;
                                    // If the edge curves were "RelativelyParameterized", i.e. if you can figure out how
                                    // they're related, then the parameterization of one curve can be modified to that of 
                                    // the other when we are saying we want to use the surviving edge's curve's x(t).   
                                    if (eRelativeOrientation == IwOrientationType.OppositeOrientation)
                                    {
                                        uv_edgeuse_curve1.ReverseParameterization();
                                    }
                                    uv_edgeuse_curve1.EditParameterization(new_parameterization);
                                }
                            }
                        }
                    }
                }
                // With same orientation and matching intervals, the curves are compared by
                // distance; only a near-exact match lets the existing trim data stay in place.
                if (eRelativeOrientation == IwOrientationType.SameOrientation)
                {
                    IwExtent1d survivor_interval = pSurvivingEdgeArg.Interval;
                    IwExtent1d deleted_interval = pEdgeToDeleteArg.Interval;
                    if (IwMath.AreSame(survivor_interval.Min, deleted_interval.Min) && IwMath.AreSame(survivor_interval.Max, deleted_interval.Max))
                    {
                        double maxSampleDistanceToUse = pSurvivingEdgeArg.Tolerance/100;
                        double max_gap;
                        // The maximum gap is sampled at a step of tolerance/100, and the curves
                        // must then agree within tolerance/1000, e.g. 1e-6 for a tolerance of
                        // 0.001.
                        survivor_curve.CurveMaxDistanceBetween(survivor_curve.NaturalInterval, deleted_curve, deleted_curve.NaturalInterval.Min, deleted_curve.NaturalInterval.Max, 4, maxSampleDistanceToUse, out max_gap);
                        if (max_gap < pSurvivingEdgeArg.Tolerance / 1000)
                        {
                            //just sample to make sure they are really close
                            const double arb_parameter = 0.45678; // just an arbitrary number
                            double arbitrary_sample_value = survivor_interval.Evaluate(arb_parameter);
                            IwVector3d from1 = new IwVector3d();
                            IwVector3d to1 = new IwVector3d();
                            survivor_curve.EvaluatePoint(arbitrary_sample_value, out from1);
                            deleted_curve.EvaluatePoint(arbitrary_sample_value, out to1);
                            double gap_tol = 1e-12 * (1 + from1.MaxDimension);
                            if (from1.DistanceBetween(to1) < gap_tol)
                            {
                                data_overwritten = true;
                            }
                        }
                    }
                }

                IwVertex survivor_start = pSurvivingEdgeArg.StartVertex;
                IwVertex survivor_end = pSurvivingEdgeArg.GetOtherVertex(survivor_start);
                IwVertex deleted_start = pEdgeToDeleteArg.StartVertex;
                IwVertex deleted_end = pEdgeToDeleteArg.GetOtherVertex(deleted_start);
                // Each end of the surviving edge must be one of the deleted edge's ends. A
                // mismatch is only asserted; the glue still goes on.
                bool first_vertex_same = survivor_start == deleted_start || survivor_start == deleted_end;
                bool second_vertex_same = survivor_end == deleted_start || survivor_end == deleted_end;
                if (!first_vertex_same || !second_vertex_same)
                {
                    IwAssert.Fails();
                }
                bool surviving_edge_is_wire = pSurvivingEdgeArg.IsWire();
                pEdgeToDeleteArg.GetEdgeuses(edgeeuses);
                int num_edgeeuses = edgeeuses.Size;

                // if we are going to do region nesting, we're going to need to find a radial sector for the new edge to go in
                if (bDoRegionNesting)
                {
                    // Edgeuses come in mate pairs stored at i-1 and i, so the loop walks backwards
                    // two at a time and needs an even count. This first pass only runs the radial
                    // sector search and asserts that it succeeds for every pair before any
                    // topology is changed.
                    for (int i = num_edgeeuses - 1; i >= 0; i -= 2)
                    {
                        IwEdgeuse edgeeuse = edgeeuses[i - 1];
                        IwVertex edgeuse_start_vertex = edgeeuse.Vertexuse.Vertex;
                        IwVertex edgeuse_end_vertex = pEdgeToDeleteArg.GetOtherVertex(edgeuse_start_vertex);
                        IwEdgeuse primary_edgeuse = pSurvivingEdgeArg.PrimaryEdgeuse;
                        IwVertex primary_start_vertex = primary_edgeuse.Vertexuse.Vertex;
                        IwOrientationType alignment;
                        // A closed edge has the same start and end vertex, so vertex identity
                        // cannot give the direction. The start tangent and the reversed end
                        // tangent are compared with the surviving edge's start tangent instead.
                        if (edgeuse_start_vertex == edgeuse_end_vertex) // loop 
                        {
                            IwVector3d start_vertex_position = new IwVector3d();
                            IwVector3d edgeuse_start_sample = new IwVector3d();
                            IwVector3d edgeuse_end_sample = new IwVector3d();
                            edgeeuse.NormalizedEvaluate(0, false, ref start_vertex_position, ref edgeuse_start_sample);
                            edgeeuse.NormalizedEvaluate(1, false, ref start_vertex_position, ref edgeuse_end_sample);
                            edgeuse_end_sample = -edgeuse_end_sample; // we want to see if the loop is pointed in the same general direction as the edge, to know if it's the but end or the but start side that we should match them along
                            IwVector3d successor_tangent = new IwVector3d();
                            primary_edgeuse.NormalizedEvaluate(0, false, ref start_vertex_position, ref successor_tangent);
                            edgeuse_start_sample.Unitize();
                            edgeuse_end_sample.Unitize();
                            successor_tangent.Unitize();
                            if (edgeuse_start_sample.Dot(successor_tangent) > edgeuse_end_sample.Dot(successor_tangent))
                            {
                                alignment = primary_edgeuse.Orientation;
                            }
                            else
                            {
                                alignment = IwMath.ReverseOrientation(primary_edgeuse.Orientation);
                            }
                        }
                        else if (primary_start_vertex == edgeuse_start_vertex)
                        {
                            alignment = primary_edgeuse.Orientation;
                        }
                        else
                        {
                            alignment = IwMath.ReverseOrientation(primary_edgeuse.Orientation);
                        }

                        IwRegion desired_region = null;
                        IwEdgeuse inside_edgeuse = null;
                        IwFaceuse faceuse = null;
                        if (pSurvivingEdgeArg.FindRadialSector(edgeeuse, desired_region, alignment, out inside_edgeuse, out faceuse) != IwStatus.ProceedStatus)
                        {
                            IwAssert.Fails();
                        }
                        if (inside_edgeuse == null)
                        {
                            IwAssert.Fails();
                        }
                    }
                }

                IwFaceuse new_wireshell = null;   
                // The second pass does the actual move. It repeats the alignment test from the
                // first pass because the surviving edge gains edgeuses during the loop.
                for (int i = num_edgeeuses - 1; i >= 0; i -= 2)
                {
                    IwEdgeuse first_edgeuse = edgeeuses[i - 1];
                    IwEdgeuse second_edgeuse = edgeeuses[i];
                    IwVertex deleted_start_vertex = first_edgeuse.Vertexuse.Vertex;

                    IwVertex deleted_end_vertex = pEdgeToDeleteArg.GetOtherVertex(deleted_start_vertex);
                    IwEdgeuse primary_edgeuse = pSurvivingEdgeArg.PrimaryEdgeuse;
                    IwVertex primary_start_vertex = primary_edgeuse.Vertexuse.Vertex;
                    IwOrientationType alignment;
                    if (deleted_start_vertex == deleted_end_vertex) // loop 
                    {
                        IwVector3d start_vertex_position = new IwVector3d();
                        IwVector3d edgeuse_start_sample = new IwVector3d();
                        IwVector3d edgeuse_end_sample = new IwVector3d();
                        first_edgeuse.NormalizedEvaluate(0, false, ref start_vertex_position, ref edgeuse_start_sample);
                        first_edgeuse.NormalizedEvaluate(1, false, ref start_vertex_position, ref edgeuse_end_sample);
                        edgeuse_end_sample = -edgeuse_end_sample; // we want to see if the loop is pointed in the same general direction as the edge, to know if it's the but end or the but start side that we should match them along
                        IwVector3d successor_tangent = new IwVector3d();
                        primary_edgeuse.NormalizedEvaluate(0, false, ref start_vertex_position, ref successor_tangent);
                        edgeuse_start_sample.Unitize();
                        edgeuse_end_sample.Unitize();
                        successor_tangent.Unitize();
                        if (edgeuse_start_sample.Dot(successor_tangent) > edgeuse_end_sample.Dot(successor_tangent))
                        {
                            alignment = primary_edgeuse.Orientation;
                        }
                        else
                        {
                            alignment = IwMath.ReverseOrientation(primary_edgeuse.Orientation);
                        }
                    }
                    else if (primary_start_vertex == deleted_start_vertex)
                    {
                        alignment = primary_edgeuse.Orientation;
                    }
                    else
                    {
                        alignment = IwMath.ReverseOrientation(primary_edgeuse.Orientation);
                    }

                    IwRegion desired_region = null;
                    IwEdgeuse inside_edgeuse = null;
                    IwFaceuse faceuse = null;
                    if (bDoRegionNesting)
                    {
                        if (pSurvivingEdgeArg.FindRadialSector(first_edgeuse, desired_region, alignment, out inside_edgeuse, out faceuse) != IwStatus.ProceedStatus)
                        {
                            IwAssert.Fails();
                        }
                        // hit the assert rather than the NULL that must be checked for here 
                        if (inside_edgeuse == null)
                        {
                            IwAssert.Fails();
                        }
                    }

                    // if we couldn't find an edgeuse along the surviving edge that was anywhere near us, 
                    // the assumption is that we are going on the primary side.
                    // no reason to believe that there might be a better one somewhere in the Brep though 
                    if (inside_edgeuse == null && faceuse == null)
                    {
                        inside_edgeuse = pSurvivingEdgeArg.PrimaryEdgeuse;
                        if (alignment == IwOrientationType.SameOrientation)
                        {
                            if (inside_edgeuse.Orientation != first_edgeuse.Orientation)
                            {
                                inside_edgeuse = inside_edgeuse.Mate;
                            }
                        }
                        else
                        {
                            if (inside_edgeuse.Orientation == first_edgeuse.Orientation)
                            {
                                inside_edgeuse = inside_edgeuse.Mate;
                            }
                        }
                    }

                    // If we went on the wrong edgeuse, swap the two edgeuses since the check 
                    // for position plus orientation is not always enough when we have multi-region stuff  
                    // and the infinite region along the lower face is really small.
                    IwRegion inside_region = inside_edgeuse.Shell.Region;
                    // The pair is swapped when the second edgeuse, not the first, lies in the
                    // target region. If neither one does, this is only asserted and the first
                    // edgeuse is kept.
                    if (first_edgeuse.Shell.Region != inside_region)
                    {
                        if (second_edgeuse.Shell.Region == inside_region)
                        {
                            second_edgeuse = edgeeuses[i - 1];
                            first_edgeuse = edgeeuses[i];
                            deleted_start_vertex = first_edgeuse.Vertexuse.Vertex;
                            deleted_end_vertex = pEdgeToDeleteArg.GetOtherVertex(deleted_start_vertex);
                        }
                        else
                        {
                            IwAssert.Fails();
                        }
                    }

                    // When the curves were not shown to coincide, the old UV trim curves no longer
                    // describe the surviving edge's geometry and are cleared.
                    if (!data_overwritten)
                    {
                        first_edgeuse.SetUVTrimCurve(null, 0);
                        second_edgeuse.SetUVTrimCurve(null, 0);
                    }

                    // remove the loop edgeuses from the edges structures to avoid unwanted deletion  
                    pEdgeToDeleteArg.Remove(first_edgeuse);
                    pEdgeToDeleteArg.Remove(second_edgeuse);

                    // if the two edgeuses are in the same shell then that shell must also be deleted 
                    if (first_edgeuse.Shell == inside_edgeuse.Shell)
                    {
                        if (inside_edgeuse.IsLoopEdgeuse() && inside_edgeuse.Shell == inside_edgeuse.Mate.Shell)
                        {
                            new_wireshell = inside_edgeuse.Faceuse;
                        }
                        else if (first_edgeuse.IsLoopEdgeuse())
                        {
                            if (first_edgeuse.Shell == second_edgeuse.Shell)
                            {
                                new_wireshell = first_edgeuse.Faceuse;
                            }
                        }
                    }

                    // With opposite orientation, the two edgeuses swap orientations so that they
                    // run consistently with the surviving edge's parameterization.
                    if (eRelativeOrientation == IwOrientationType.OppositeOrientation)
                    {
                        IwOrientationType temp_orient = first_edgeuse.Orientation;
                        first_edgeuse.SetOrientation(second_edgeuse.Orientation);
                        second_edgeuse.SetOrientation(temp_orient);
                    }

                    // if we got here, the two edgeuse pairs match and need to be attached 
                    pSurvivingEdgeArg.GetEdgeuses(edgeeuses1);
                    pSurvivingEdgeArg.AddOrientedEUPair(first_edgeuse, second_edgeuse, inside_edgeuse);
                    if (surviving_edge_is_wire)
                    {
                        for (int z = 0; z < edgeeuses1.Size; z++)
                        {
                            IwEdgeuse edgeuse = edgeeuses1[z];
                            pSurvivingEdgeArg.Remove(edgeuse);
                            IwVertexuse vertexuse = edgeuse.Vertexuse;
                            vertexuse.Vertex.Remove(vertexuse);
                            vertexuse.Dispose();
                            edgeuse.Dispose();

                        }
                        surviving_edge_is_wire = false;
                    }
                    double edgeTol = pEdgeToDeleteArg.Tolerance;
                    // The new tolerance is the requested gap plus the larger of the two edge
                    // tolerances, and at least twice the gap. It only replaces the old tolerance
                    // when it grows by more than 10%. For example, gap 0.01 with tolerances 0.001
                    // and 0.002 gives 0.012, more than twice 0.01 would require? No: twice the gap
                    // is 0.02, so 0.02 is used.
                    double edgeGap = dEdgeGap + Math.Max(edgeTol, pSurvivingEdgeArg.Tolerance);
                    if (edgeGap < dEdgeGap * 2)
                    {
                        edgeGap = dEdgeGap * 2;
                    }
                    if (edgeGap > pSurvivingEdgeArg.Tolerance * 1.1)
                    {
                        pSurvivingEdgeArg.Tolerance = edgeGap;
                    }

                    // test to see if the deleted edge has no more edgeuses.  
                    // If so, it has been unglued, and should be deleted.  
                    pEdgeToDeleteArg.GetEdgeuses(glue_edgeeuses);
                    // The deleted edge is disposed only once every pair has moved off it, which
                    // happens after the last iteration.
                    if (glue_edgeeuses.Size == 0)
                    {
                        RemoveFromEdgeListHead(pEdgeToDeleteArg);
                        pEdgeToDeleteArg.Dispose();
                    }
                }

                // Radial neighbours that lie in different shells are now joined through this edge,
                // so the edgeuse's shell is merged into its neighbour's shell and then disposed.
                pSurvivingEdgeArg.GetEdgeuses(loops);
                for (int i1 = 0; i1 < loops.Size; i1++)
                {
                    IwEdgeuse edgeuse = loops[i1];
                    IwEdgeuse edgeuse_mate = edgeuse.Radial;
                    if (!data_overwritten)
                    {
                        edgeuse.SetUVTrimCurve(null, 0);
                    }
                    IwShell edgeuse_shell = edgeuse.Shell;
                    IwShell edgeuse_mate_shell = edgeuse_mate.Shell;
                    if (edgeuse_shell != edgeuse_mate_shell)
                    {
                        IwTopologyTraverser topology_tool = new IwTopologyTraverser();
                        topology_tool.RemoveShell(edgeuse_shell, edgeuse_mate_shell);
                        edgeuse_shell.Region.Remove(edgeuse_shell);
                        edgeuse_shell.Dispose();
                    }
                }

                // A non-manifold result can leave faces bounded by this single edge. Those faces
                // are removed.
                if (!pSurvivingEdgeArg.IsManifold())
                {
                    // Delete any deleteak faces. 
                    IwTArray<IwFace> faceArr = new IwTArray<IwFace>();
                    IwTArray<IwEdge> edgesArr = new IwTArray<IwEdge>();
                    pSurvivingEdgeArg.GetFaces(faceArr);
                    foreach (IwFace pFace in faceArr)
                    {
                        // Find number of edges.
                        pFace.GetEdges(edgesArr);

                        if (edgesArr.Size == 1)
                        { // Face has only 1 edge. It's a weak. Delete it.
                            DeleteFaceAdvanced(pFace, true);
                        }
                    }
                }

                // An exception during region splitting is caught and reported, so the glue already
                // made is kept.
                if (new_wireshell != null && bDoRegionNesting)
                {
                    try
                    {
                        IwShell new_shell = null;
                        IwRegion new_region = null;
                        TestClosureSplitRegion(true, new_wireshell, out new_shell, out new_region);
                    }
                    catch
                    {
                        IwAssert.Message("ACIS attempted to nest incorrectly");
                    }
                }
            }
            finally
            {
                // The recycled arrays are returned on every exit, including the wire-edge early
                // return and any exception.
                IwEdgeuse.Bin.RecycleArray(edgeeuses);
                IwEdgeuse.Bin.RecycleArray(edgeeuses1);
                IwFace.Bin.RecycleArray(faces);
                IwEdgeuse.Bin.RecycleArray(glue_edgeeuses);
                IwEdgeuse.Bin.RecycleArray(loops);
            }
        }

		/// <summary>
		/// The function is used to reduce the vertex count in a Brep. This is done by "gluing" a vertex onto 
		/// another vertex in the Brep, deleting a vertex in favor of a better positioned vertex.
		/// </summary>
		/// <param name="pSurvivingVertex">The better positioned vertex which should remain after the "glueing". 
		/// The position of this vertex will not be changed as a result of this computation.</param>
		/// <param name="pVertexToDelete">The extraneous vertex which should be deleted during the "glueing".</param>
		/// <param name="pOptWireEdgesInBrep">A list of wire edges that are in the Brep in the same shell as the 
		/// vertex being deleted. If this parameter is NULL, they will not be correctly maintained in the Brep.</param>
		public void GlueVertices(IwVertex pSurvivingVertex, IwVertex pVertexToDelete, IwTArray<IwEdge> pOptWireEdgesInBrep)
        { 
            // Disposed vertices are rejected. Gluing a vertex to itself does nothing and sends no
            // notifications.
            if (pSurvivingVertex.IsDisposed || pVertexToDelete.IsDisposed)
            {
                IwAssert.Fails();
                return;
            }
            if (pSurvivingVertex == pVertexToDelete)
            {
                return;
            }
            Notify(IwNotifyOperation.PreEditNotification, null, null);
            pSurvivingVertex.Notify(IwNotifyOperation.PreEditNotification, null, null);
            pVertexToDelete.Notify(IwNotifyOperation.MergeNotification, pSurvivingVertex, pSurvivingVertex);
            pVertexToDelete.Notify(IwNotifyOperation.DestructionNotification, null, null);

            // get faces into an array bcuz we're going to remove them when we're done, thus breaking the adjacency
            // list and we need them all in an array so we can sort out the new ID's that we'll need to do crackups.
            IwTArray<IwFace> face_array = IwFace.Bin.RecycleArray();
            IwTArray<IwRegion> sys_regions = IwRegion.Bin.RecycleArray();
            IwTArray<IwRegion> opp_regions = IwRegion.Bin.RecycleArray();
            IwTArray<IwVertexuse> vertexuses = IwVertexuse.Bin.RecycleArray();
            try
            {
                pVertexToDelete.GetFaces(face_array);
                for (int i = 0; i < face_array.Size; i++)
                {
                    face_array[i].Notify(IwNotifyOperation.PreEditNotification, null, null);
                }

                IwVector3d sys_point = pSurvivingVertex.Point;
                double gap = sys_point.DistanceBetween(pVertexToDelete.Point);
                pSurvivingVertex.GetRegions(sys_regions);
                pVertexToDelete.GetRegions(opp_regions);

                // The shared region for them is the surviving shell, the one containing the hole in the rng and inf rgns.
                // we need a way to efficiently find the intersection of these regions. Comparisons in general are expensive, BUT regions and faces had better
                // have a unique ID anyway in order to form a tight, crisply bounded b-Rep, so we'll do a single array compare of equiv
                // regions and wind up with a valid surviving shell.

                if (opp_regions.Size == 0)
                {
                    int j = opp_regions.Append(sys_regions);
                }
                IwRegion shared_region = null;
                for (int i = 0; i < sys_regions.Size; i++)
                {
                    IwRegion sys_reg = sys_regions[i];
                    int iFoundIndex;
                    if (opp_regions.FindElement(sys_reg, out iFoundIndex))
                    {
                        // When several regions are shared, the infinite region wins. Two shared
                        // finite regions are only asserted.
                        if (shared_region != null) // pick lower number shell IDs if possible
                        {
                            if (sys_reg == InfiniteRegion)
                            {
                                shared_region = sys_reg;
                            }
                            else if (shared_region != InfiniteRegion)
                            {
                                // all this fancy stuff to get a b-Rep to incorporate
                                // regions with unique ID's so the bailouts don't hurt might
                                // have made it a little too complex. Something
                                // weird is happening here.

                                IwAssert.Fails();
                            }
                        }
                        else
                        {
                            shared_region = sys_reg; // whichever of the two is the infinite region
                        }
                    }
                }
                // no shared region means they are toplogically incompatible: don't allow the operation
                if (shared_region == null)
                {
                    // With no shared region, the call returns without changing topology, although
                    // the edit notifications have already been sent.
                    return;
                }

                IwShell surviving_shell;
                IwShell deleted_shell;
                pSurvivingVertex.GetShellInRegion(shared_region, out surviving_shell);
                pVertexToDelete.GetShellInRegion(shared_region, out deleted_shell);
                // The shell with the larger list count is kept as the surviving shell, so fewer
                // children have to be moved.
                if (surviving_shell.ListCount < deleted_shell.ListCount)
                {
                    // avoid cost of moving topology around if possible 
                    IwShell temp = surviving_shell;
                    surviving_shell = deleted_shell;
                    deleted_shell = temp;
                }

                // The surviving vertex's tolerance grows to cover the gap plus the deleted
                // vertex's tolerance, e.g. gap 0.003 plus 0.001 gives 0.004. It never shrinks.
                double new_vertex_tol = gap + pVertexToDelete.Tolerance;
                if (new_vertex_tol > pSurvivingVertex.Tolerance)
                {
                    pSurvivingVertex.Tolerance = new_vertex_tol;
                }

                // A vertex standing alone in a shell has no uses to move, so it is simply deleted.
                if (pVertexToDelete.IsShellVertex())
                {
                    DeleteVertex(pVertexToDelete, false);
                    deleted_shell = null;
                    return;
                }

                // if the vertex that we're going to want to keep hangs by itself, we need to delete the lone shell.
                if (pSurvivingVertex.IsShellVertex())
                {
                    // delete the old vertex use, remove it from the surviving vertex, delete it
                    IwVertexuse old_vertexuse = pSurvivingVertex.PrimaryVertexuse;
                    IwShell shell = old_vertexuse.Shell;
                    if (shell.m_tShellType == IwTopologyType.IwVertexuse)
                    {
                        // get out of there before it hurts us
                        if (shell.ListHead == old_vertexuse)
                        {
                            shell.Region.Remove(shell);
                            shell.Dispose();
                            surviving_shell = null;
                        }
                        else
                        {
                            IwAssert.Fails();
                        }
                    }
                    else
                    {
                        IwAssert.Fails();
                    }
                    pSurvivingVertex.Remove(old_vertexuse);
                    old_vertexuse.Dispose();
                }

                // for each vertexuse hanging off of the other vertex, remove it from the old vertex, PostInsert
                // it into the new vertex.

                pVertexToDelete.GetVertexuses(vertexuses);
                // Uses are moved off the deleted vertex before it is disposed. Otherwise disposing
                // it would take them along.
                for (int i = 0; i < vertexuses.Size; i++)
                {
                    IwVertexuse vertexuse = vertexuses[i];
                    pVertexToDelete.Remove(vertexuse);
                    pSurvivingVertex.PostInsert(vertexuse);
                }
                  
                RemoveFromVertexListHead(pVertexToDelete);
                pVertexToDelete.Dispose();


                // make sure it's not already the case that we've merged into a degenerate vertex here.
                // if it wasn't already and isn't now, we've burnt memory. Scram.  
                if (deleted_shell != null && surviving_shell != null && deleted_shell != surviving_shell)
                {  
                    if (deleted_shell.IsVertexShell())
                    {
                        // remove it from the shell, the shell from the region, delete it
                        IwVertexuse shell_link = (IwVertexuse)deleted_shell.ListHead;
                        shell_link.Vertex.Remove(shell_link);
                        deleted_shell.ListHead = null;
                        shell_link.Dispose();
                    }
                    else
                    {
                        deleted_shell.TransferChildrenTo(surviving_shell, pOptWireEdgesInBrep);
                    }

                    deleted_shell.Region.Remove(deleted_shell);
                    deleted_shell.Dispose();
                }
            }
            finally
            {
                IwFace.Bin.RecycleArray(face_array);
                IwRegion.Bin.RecycleArray(sys_regions);
                IwRegion.Bin.RecycleArray(opp_regions);
                IwVertexuse.Bin.RecycleArray(vertexuses);
            }
        }

		/// <summary>
		/// This method returns true if the Brep contains one or more shells with no topology, false if all shells are non-empty.
		/// </summary>
		/// <returns>TRUE if there is an empty shell, else FALSE.</returns>
		public bool HasEmptyShells()
        {
            IwTArray<IwRegion> regs = new IwTArray<IwRegion>();
		    IwTArray <IwShell> shells = new IwTArray<IwShell>();

		    // Returns on the first shell with an empty list head. A body with no regions gives
		    // false.
		    GetRegions(regs);
		    for( int r = 0; r < regs.Size; r++ )
		    {
			    regs[r].GetShells( shells );
			    for( int s = 0; s < shells.Size; s++ )
			    {
				    if( shells[s].ListHead == null )
				    {
					    return true;
                    }
			    }
		    }

		    return false;
        }

        /// <summary>
        /// This method checks if the element has a valid Unique ID.
        /// </summary>
        /// <param name="element">The element to be checked.</param>
        /// <returns>TRUE if the element is the one registered under its Unique ID, else FALSE.</returns>
		public bool IsUniqueIDValid(IIdentifiable element)
        {
            // Only poly vertices, edges and faces are checked against the mappers. Any other
            // element counts as valid.
            if (element is IwPolyVertex)
            {
                return (element == GetVertexFromID(element.UniqueId));
            }
            if (element is IwPolyEdge)
            {
                return (element == GetEdgeFromID(element.UniqueId));
            }
            if (element is IwPolyFace)
            {
                return (element == GetFaceFromID(element.UniqueId));
            }
            return true;
        }

		/// <summary>
		/// Populates the ID mappers using existing unique IDs in the Brep.
		/// </summary>
		public void IDMappersGenerateUsingExistingUniqueIDs()
        {
            IwTArray<IwFace> face_array = new IwTArray<IwFace>();
		    IwTArray<IwEdge> edge_array = new IwTArray<IwEdge>();
		    IwTArray<IwVertex> vertex_array = new IwTArray<IwVertex>();

		    // Each mapper is disposed and rebuilt from the IDs the elements already hold. Elements
		    // still at ID 0 then get fresh IDs in the final step.
		    if (m_faceIdMapper != null)
            {
                m_faceIdMapper.Dispose();
            }
		    GetFaces(face_array);
		    m_faceIdMapper = new IwUniqueIdMapper<IwFace>();
		    m_faceIdMapper.GenerateUsingExistingIDS(face_array);

		    if (m_edgeIdMapper != null)
            {
                m_edgeIdMapper.Dispose();
            }
		    GetEdges(edge_array);
		    m_edgeIdMapper = new IwUniqueIdMapper<IwEdge>();
		    m_edgeIdMapper.GenerateUsingExistingIDS(edge_array);

		    if (m_vertexIdMapper != null)
            {
                m_vertexIdMapper.Dispose();
            }
		    GetVertices(vertex_array);
		    m_vertexIdMapper = new IwUniqueIdMapper<IwVertex>();
		    m_vertexIdMapper.GenerateUsingExistingIDS(vertex_array);

		    IDMappersAssignIDsToNewTopology();
        }

        /// <summary>
        /// Generate new and unique IDs based on current Brep size, undoing the operations done with GenerateUsingExistingUniqueIDs.
        /// </summary>
        public void IDMappersGenerateUniqueIDs()
        {
		    IwTArray<IwFace> face_array = new IwTArray<IwFace>();
		    IwTArray<IwEdge> edge_array = new IwTArray<IwEdge>();
		    IwTArray<IwVertex> vertex_array = new IwTArray<IwVertex>();

		    // Unlike the method above, this one numbers every element afresh and replaces the IDs
		    // the elements held before.
		    if (m_faceIdMapper != null)
            {
                m_faceIdMapper.Dispose();
            }
		    GetFaces(face_array);
		    m_faceIdMapper = new IwUniqueIdMapper<IwFace>();
		    m_faceIdMapper.Generate(face_array);

		    if (m_edgeIdMapper != null)
            {
                m_edgeIdMapper.Dispose();
            }
		    GetEdges(edge_array);
		    m_edgeIdMapper = new IwUniqueIdMapper<IwEdge>();
		    m_edgeIdMapper.Generate(edge_array);

		    if (m_vertexIdMapper != null)
            {
                m_vertexIdMapper.Dispose();
            }
		    GetVertices(vertex_array);
		    m_vertexIdMapper = new IwUniqueIdMapper<IwVertex>();
		    m_vertexIdMapper.Generate(vertex_array);

		    IDMappersAssignIDsToNewTopology();
        }

        /// <summary>
        /// Populates the idMappers from the Brep using the specified parameters.  
        /// By default, neither uniqueIDs nor the 
        /// tag values will be preserved. 
        /// </summary>
        /// <param name="generateFace">Generates new faceIdMapper if true. Using existingFaceIDs if false.</param>
        /// <param name="generateEdge">Generates new edgeIdMapper if true. Using existingEdgeIDs if false.</param>
        /// <param name="generateVertex">Generates new vertexIdMapper if true. Using existingVertexIDs if false.</param>
        public void PopulateIDMappers(bool generateFace = true, bool generateEdge = true, bool generateVertex = true)
        {
            // Unlike the two methods above, this one replaces the mappers without disposing the
            // old ones.
            IwTArray<IwFace> faceArray = new IwTArray<IwFace>();
            GetFaces(faceArray);
            if (generateFace)
            {
                m_faceIdMapper = new IwUniqueIdMapper<IwFace>();
                m_faceIdMapper.Generate(faceArray);
            }
            else
            {
                m_faceIdMapper = new IwUniqueIdMapper<IwFace>(faceArray);
            }

            IwTArray<IwEdge> edgeArray = new IwTArray<IwEdge>();
            GetEdges(edgeArray);
            if (generateEdge)
            {
                m_edgeIdMapper = new IwUniqueIdMapper<IwEdge>();
                m_edgeIdMapper.Generate(edgeArray);
            }
            else
            {
                m_edgeIdMapper = new IwUniqueIdMapper<IwEdge>(edgeArray);
            }

            IwTArray<IwVertex> vertexArray = new IwTArray<IwVertex>();
            GetVertices(vertexArray);

            if (generateVertex)
            {
                m_vertexIdMapper = new IwUniqueIdMapper<IwVertex>();
                m_vertexIdMapper.Generate(vertexArray);
            }
            else
            {
                m_vertexIdMapper = new IwUniqueIdMapper<IwVertex>(vertexArray);
            }
        }

        /// <summary>
        /// This method assigns a unique ID to all elements that are not yet part of a Brep.
        /// </summary>
	    public void IDMappersAssignIDsToNewTopology()
        {
		    IwTArray<IwFace> face_array = new IwTArray<IwFace>();
            GetFaces(face_array);
		    // An ID of 0 marks an element that has not been numbered yet. Only those elements get
		    // IDs, unless there is no mapper yet, in which case all of them are numbered.
		    if (FaceIdMapper == null)
            {
                FaceIdMapper = new IwUniqueIdMapper<IwFace>();
                FaceIdMapper.Generate(face_array);
            }
            else
            {
			    foreach (IwFace face in face_array)
                {
				    if (face.UniqueId == 0)
                    {
					    int a = FaceIdMapper.AssignID(face);
                    }
                }
            }

            IwTArray<IwEdge> edge_array = new IwTArray<IwEdge>();
            GetEdges(edge_array);
            if (EdgeIdMapper == null)
            {
                EdgeIdMapper = new IwUniqueIdMapper<IwEdge>();
                EdgeIdMapper.Generate(edge_array);
            }
            else
            {
                foreach (IwEdge edge in edge_array)
                {
                    if (edge.UniqueId == 0)
                    {
                        int a = EdgeIdMapper.AssignID(edge);
                    }
                }
            }

            IwTArray<IwVertex> vertex_array = new IwTArray<IwVertex>();
            GetVertices(vertex_array);
            if (VertexIdMapper == null)
            {
                VertexIdMapper = new IwUniqueIdMapper<IwVertex>();
                VertexIdMapper.Generate(vertex_array);
            }
            else
            {
                foreach (IwVertex vertex in vertex_array)
                {
                    if (vertex.UniqueId == 0)
                    {
                        int a = VertexIdMapper.AssignID(vertex);
                    }
                }
            }
        } 

		/// <summary>
		/// Tests if two Breps are equivalent within the current tolerance, rather than if they are structurally identical.
		/// The routine works in the following way: the Breps are tested to see if they evaluate the same everywhere,
		/// comparing them both evaluated at their deform points against the tolerance of this Brep to see
		/// if every point is within the allowed distance of the other. Topological features are not considered in the test.
		/// </summary>
		/// <param name="pOther">The other body to test equivalence with.</param>
		/// <returns>TRUE if the Breps are equivalent within the boundaries of tolerance, else FALSE.</returns>
		public bool IsEquivalent(IwBrep pOther)
        {
		    IwTArray<IwVector3d> arrSelf = new IwTArray<IwVector3d>(256);
		    IwTArray<IwVector3d> arrOther = new IwTArray<IwVector3d>(256);
		
		    // Points are compared by index, so both bodies must produce their deform points in the
		    // same order. The limit is Tolerance/100, compared squared, e.g. 0.001 becomes 1e-5,
		    // or 1e-10 squared.
		    GetDeformPoints(arrSelf);
		    pOther.GetDeformPoints(arrOther);
		
		    // The number of deform points should be the same.
		    if( arrSelf.Size != arrOther.Size )
            {
			    return false;
            }

		    // Tolerant modeling does not use tolerance directly - only positional distance matters.
		    double dTolLimit = Tolerance / 100;
		    double dTolSq = dTolLimit * dTolLimit;

		    // Deform points of both Breps should be close within tolerance.
		    for( int i = 0; i < arrSelf.Size; i++ )
		    {
			    IwVector3d oPt1 = arrSelf[i];
			    IwVector3d oPt2 = arrOther[i];
	  	
			    if( oPt1.DistanceBetweenSquared(oPt2) > dTolSq )
			    {
				    return false;
			    }
		    }

		    return true;
        }

        /// <summary>
        /// This method tests if this Brep is a valid manifold solid or not. It is not a sufficient test for correctness 
        /// as it operates only at the topology level, not guaranteeing the validity of the underlying geometric definition. 
        /// </summary>
        /// <returns>Returns true if the Brep is a closed region of volume in 3-dimensional space.</returns>
        public bool IsManifoldSolid()
        {
		    IwTArray<IwRegion> regList = new IwTArray<IwRegion>();
		    GetRegions(regList);

		    // a single shell contained in an infinite region cannot be a solid, you need a space outside it...
		    if( regList.Size < 2 )
            {
			    return false;
            }

		    IwTArray<IwVertex> vertexArr = new IwTArray<IwVertex>();
		    // A vertex that sits alone in its own shell marks isolated topology, so the body is
		    // not a solid.
		    GetShellVertices(vertexArr);
		    if( vertexArr.Size > 0 )
            {
			    return false;
            }

		    IwTArray<IwEdge> edges = new IwTArray<IwEdge>();
		    GetEdges(edges);
		    for (int i = 0; i < edges.Size; i++)
		    {
			    // it is not sufficient to test for laminar/wire edges in the edges list of a body.  There might
			    // be a stray edgeuse on an edge that belongs to a hole shell, rather than to the manifold shell.
			    if( !edges[i].IsManifold() )
                {
				    return false;
                }
		    }
		    
		    return true;
        }
    }
}

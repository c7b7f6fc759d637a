/*
 * Splits B-rep faces and edges where their geometry loses continuity, stamps ordinal tag
 * attributes on faces, edges and isolated vertices, and, once a faceuse closes a volume, splits
 * the enclosing region in two. SubdivideFaceAtDiscontinuities cleans degenerate edge ends, calls
 * SplitFaceEdgesAtDiscontinuities, cuts the face's surface into pieces along iso-parameter knots,
 * merges the matching iso curves into the face, and then gives each resulting face its own surface
 * piece. TestClosureSplitRegion moves the closed faceuses onto a new shell in a new region, then
 * sorts the remaining faceuses, wire edges and sibling shells between the two shells by firing
 * rays. The EditingEnabled and MakeComposites flags are switched on or off around these edits and
 * set back afterwards. Mark state from NewMark tracks which faceuses have already been placed.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Surface;
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Teltazo.SolidsSharp.Brep
{
    public partial class IwBrep : IwTopology, System.Runtime.Serialization.ISerializable, IIdentifiableContainer, IDisposable
    {
        /// <summary>
        /// Cuts pFace along iso-parameter lines of its surface at the knots that
        /// FindKnotsByMaxContinuity reports for eOptContinuityToSplit, or at caller-supplied
        /// parameters in one direction. rResultingFaces is cleared first and then receives the
        /// faces covering the old face. If there is nothing to cut, or no cut changes the surface,
        /// it receives pFace alone.
        /// </summary>
        public void SubdivideFaceAtDiscontinuities(IwFace pFace, IwTArray<IwFace> rResultingFaces, IwContinuityType eOptContinuityToSplit, IwSrfParamType? pOptParam = null, IwTArray<double> pOptSplitParameters = null)
        {
            IwAssert.NotNull(pFace);
            rResultingFaces.ReSet();
            // Both flags are saved and then forced on for the whole edit. The finally block puts
            // them back, including on the early returns.
            bool brepEditable = EditingEnabled;
            bool brepCompositable = MakeComposites;
            EditingEnabled = true;
            MakeComposites = true;
            try
            {

                IwTArray<double> pUIsoKnots = new IwTArray<double>();
                IwTArray<double> pVIsoKnots = new IwTArray<double>();
                IwSurface pSurface = pFace.Surface;
                // Gathers candidate knots in both directions. They are reduced below if a
                // direction is forced.
                pSurface.FindKnotsByMaxContinuity(eOptContinuityToSplit, false, pUIsoKnots, pVIsoKnots);
                // A forced direction drops every knot in the other direction, and
                // pOptSplitParameters, if given, replaces the found knots. Example: pOptParam =
                // UDirection with parameters {0.25, 0.5} gives U knots {0.25, 0.5} and no V knots.
                if (pOptParam != null)
                {
                    switch (pOptParam.Value)
                    {
                        case IwSrfParamType.UDirection:
                            {
                                pVIsoKnots.ReSet();
                                if (pOptSplitParameters != null)
                                {
                                    pUIsoKnots.ReSet();
                                    pUIsoKnots.Append(pOptSplitParameters);
                                }
                                break;
                            }
                        case IwSrfParamType.VDirection:
                            {
                                pUIsoKnots.ReSet();
                                if (pOptSplitParameters != null)
                                {
                                    pVIsoKnots.ReSet();
                                    pVIsoKnots.Append(pOptSplitParameters);
                                }
                                break;
                            }
                    }
                }
                // With no knots in either direction the face is returned as is, before any
                // notification or edit.
                if (pUIsoKnots.Size == 0 && pVIsoKnots.Size == 0)
                {
                    rResultingFaces.Add(pFace);
                    return;
                }
                // Listeners are told the face is about to change before any of its edges are
                // trimmed or split.
                pFace.Notify(IwNotifyOperation.PreEditNotification, null, null);
                IwTArray<IwEdge> edges = new IwTArray<IwEdge>(64);
                // Strips degenerate pieces from edge curves until a full pass over the face's
                // edges changes nothing. A split alters the edge list, and a trim that changes the
                // knot count may expose another null segment, so either one forces another pass.
                bool loop_done = false;
                while (!loop_done)
                {
                    loop_done = true;
                    pFace.GetEdges(edges);
                    IwTArray<double> knots = new IwTArray<double>();
                    for (int i = 0; i < edges.Size; i++)
                    {
                        IwEdge edge = edges[i];
                        IwCurve curve = edge.Curve;
                        curve.GetNullSegments(knots);
                        // Only acts when at least two null-segment parameters come back and both
                        // knots[0] and knots[1] lie inside the edge's interval.
                        if (knots.Size > 1)
                        {
                            IwExtent1d interval = edge.Interval;
                            if (interval.ContainsValue(knots[0]))
                            {
                                if (interval.ContainsValue(knots[1]))
                                {
                                    // A null segment at the start of the edge is trimmed off.
                                    // Example: interval [0,10] with null-segment knots {0, 2}
                                    // keeps [2,10].
                                    if (IwMath.AreSame(interval.Min, knots[0]))
                                    {
                                        interval.SetMinMax(knots[1], interval.Max);
                                        int numberOfKnotsBefore = curve.NumberNaturalKnots;
                                        curve.Trim(ref interval);
                                        // The interval is re-read from the edge, and the trimmed
                                        // curve is reparameterized onto it so that curve and edge
                                        // parameters stay aligned.
                                        interval = edge.Interval;
                                        curve.EditParameterization(interval);
                                        int numberOfKnotsAfter = curve.NumberNaturalKnots;
                                        if (numberOfKnotsAfter != numberOfKnotsBefore)
                                            loop_done = false;
                                    }
                                    else if (IwMath.AreSame(interval.Max, knots.LastElement))
                                    {
                                        interval.SetMinMax(interval.Min, knots[knots.Size - 2]);
                                        int numberOfKnotsBefore = curve.NumberNaturalKnots;
                                        curve.Trim(ref interval);
                                        interval = edge.Interval;
                                        curve.EditParameterization(interval);
                                        int numberOfKnotsAfter = curve.NumberNaturalKnots;
                                        if (numberOfKnotsAfter != numberOfKnotsBefore)
                                            loop_done = false;
                                    }
                                    else
                                    {
                                        // A null segment inside the edge is instead split off at
                                        // knots[0]. Composite creation is off only for this split
                                        // and is restored even if the split throws.
                                        bool old_ready = MakeComposites;
                                        MakeComposites = false;
                                        try
                                        {
                                            IwStatus stat = MakeVertexSplitEdge(edge, knots[0], out IwEdge newEdge1, out IwEdge newEdge2, out IwVertex newVertex);
                                        }
                                        finally
                                        {
                                            MakeComposites = old_ready;
                                        }
                                        loop_done = false;
                                    }
                                }
                            }
                        }
                    }
                }

                // Splits the face's edges at knots of low curve continuity, so that vertices exist
                // there before the iso curves are merged in.
                SplitFaceEdgesAtDiscontinuities(pFace, IwContinuityType.MathContinuity1);

                // Collects the cutting curves for MergeCurvesOnSurface. Closed iso curves are
                // appended, while open ones are inserted at the front, so every open curve comes
                // before every closed one.
                IwTArray<IwCurve> iso_curves = new IwTArray<IwCurve>();
                IwTArray<IwSurface> u_surfs = new IwTArray<IwSurface>();
                // The U pass cuts the surface knot by knot. Each SplitAt yields a piece that is
                // kept and a remainder that the next knot cuts, and the last remainder is appended
                // after the loop.
                if (pUIsoKnots.Size == 0)
                    u_surfs.Add(pSurface);
                else
                {
                    IwSurface current_surf = pSurface;
                    for (int i = 0; i < pUIsoKnots.Size; i++)
                    {
                        double uParam = pUIsoKnots[i];
                        IwCurve iso_curve = null;
                        pSurface.CreateIsoParametricCurve(IwSrfParamType.UDirection, uParam, Tolerance, out iso_curve);
                        if (iso_curve.IsClosed(iso_curve.NaturalInterval))
                            iso_curves.Add(iso_curve);
                        else
                            iso_curves.InsertAt(0, iso_curve);
                        IwSurface new_surf = null;
                        IwSurface remaining_surf = null;
                        // The domain's mid point, moved to u = uParam, tests whether the knot lies
                        // on the domain boundary, where a cut would produce nothing. Example:
                        // domain [0,1]x[0,1] with uParam 0 gives (0, 0.5), which is on the
                        // boundary and skipped. uParam 0.3 gives (0.3, 0.5), which is interior and
                        // split.
                        IwExtent2d ext = current_surf.NaturalUVDomain;
                        IwVector2d pnt = ext.Evaluate(0.5, 0.5);
                        pnt.x = uParam;
                        if (!ext.IsPoint2dOnBoundary(pnt))
                        {
                            current_surf.SplitAt(uParam, IwSrfParamType.UDirection, out new_surf, out remaining_surf);
                            u_surfs.Add(new_surf);
                            // Intermediate pieces are disposed once they have been cut. pSurface
                            // is kept because it is still needed for iso curves, merging and the
                            // final detach.
                            if (current_surf != pSurface)
                                current_surf.Dispose();
                            current_surf = remaining_surf;
                        }
                    }
                    u_surfs.Add(current_surf);
                }
                // The V pass cuts every U piece at every V knot with the same boundary test.
                // Example: two effective U cuts give three pieces, and one V knot cutting each
                // piece gives six.
                IwTArray<IwSurface> v_surfs = new IwTArray<IwSurface>(16);
                if (pVIsoKnots.Size == 0)
                    v_surfs.Append(u_surfs);
                else
                {
                    for (int i = 0; i < pVIsoKnots.Size; i++)
                    {
                        double vParam = pVIsoKnots[i];
                        // V iso curves are taken from the original surface, so each one spans the
                        // whole face and not a single U piece.
                        pSurface.CreateIsoParametricCurve(IwSrfParamType.VDirection, vParam, Tolerance, out IwCurve iso_curve);
                        if (iso_curve.IsClosed(iso_curve.NaturalInterval))
                            iso_curves.Add(iso_curve);
                        else
                            iso_curves.InsertAt(0, iso_curve);
                    }
                    for (int i = 0; i < u_surfs.Size; i++)
                    {
                        IwSurface current_surf = u_surfs[i];
                        for (int j = 0; j < pVIsoKnots.Size; j++)
                        {
                            double vParam = pVIsoKnots[j];
                            IwSurface new_surf = null;
                            IwSurface remaining_surf = null;
                            IwExtent2d ext = current_surf.NaturalUVDomain;
                            IwVector2d pnt = ext.Evaluate(0.5, 0.5);
                            pnt.y = vParam;
                            if (!ext.IsPoint2dOnBoundary(pnt))
                            {
                                current_surf.SplitAt(vParam, IwSrfParamType.VDirection, out new_surf, out remaining_surf);
                                v_surfs.Add(new_surf);
                                if (current_surf != pSurface)
                                    current_surf.Dispose();
                                current_surf = remaining_surf;
                            }
                        }
                        v_surfs.Add(current_surf);
                    }
                }
                // A single remaining piece that is pFace's own surface means no cut took effect,
                // so the face is returned unchanged.
                if (v_surfs.Size == 1 && v_surfs[0] == pSurface)
                {
                    rResultingFaces.Add(pFace);
                    return;
                }
                // Counts how many faces claim each piece. The first face to claim a piece takes
                // it, and any later claimant gets a copy, so no surface ends up with two owners.
                int resultingSurfaceCount = v_surfs.Size;
                IwTArray<int> surfaceDuplicates = new IwTArray<int>(resultingSurfaceCount, resultingSurfaceCount);
                for (int i = 0; i < resultingSurfaceCount; i++)
                    surfaceDuplicates[i] = 0;
                IwTArray<IwFace> tfaces = new IwTArray<IwFace>();
                IwTArray<IwEdge> tCurves = new IwTArray<IwEdge>();
                double tol = 0.00001;
                pFace.Notify(IwNotifyOperation.PreEditNotification, null, null);
                // Merges the iso curves into the face on the original surface with a fixed
                // tolerance of 1e-5.
                MergeCurvesOnSurface(pSurface, tol, iso_curves, null, tfaces, tCurves, true, false, false);
                // The faces to process are found through the surface owner. An IwCFace owner
                // supplies its own list of faces, and otherwise only pFace is processed.
                IwAObject surfaceOwner = (IwAObject)pSurface.SurfaceOwner;
                IwTArray<IwFace> cfaces = new IwTArray<IwFace>();
                if (surfaceOwner is IwCFace cface)
                {
                    cface.GetFaces(cfaces);
                }
                else
                {
                    cfaces.Add(pFace);
                }
                // Each face is matched to a surface piece by the middle of the UV extent of its
                // first loop. The first piece whose natural domain contains that point wins.
                for (int i = 0; i < cfaces.Size; i++)
                {
                    bool surf_found = false;
                    IwFace face = cfaces[i];
                    IwTArray<IwLoop> cloops = new IwTArray<IwLoop>();
                    face.GetLoops(cloops);
                    IwLoop cloop = cloops[0];
                    IwExtent2d testUVExtent = new IwExtent2d();
                    // Only testUVExtent is used from this call. Its mid point becomes the face's
                    // sample point in parameter space.
                    face.ComputeLoopOrientation(cloop, out IwOrientationType cloop_orientation, testUVExtent, false, out bool create_orientation);
                    IwVector2d testUVPoint = testUVExtent.Evaluate(0.5, 0.5);
                    for (int j = 0; j < resultingSurfaceCount; j++)
                    {
                        IwExtent2d ext = v_surfs[j].NaturalUVDomain;
                        if (ext.ContainsPoint2d(testUVPoint))
                        {
                            surf_found = true;
                            int sdup = surfaceDuplicates[j];
                            surfaceDuplicates[j] = sdup + 1;
                            IwSurface surf = null;
                            if (surfaceDuplicates[j] > 1)
                                v_surfs[j].Copy(out surf);
                            else
                                surf = v_surfs[j];
                            // The face is bound directly to its piece: its surface field, its UV
                            // domain and the piece's owner are all set here.
                            face.m_pSurface = surf;
                            face.m_vUVDomain = surf.NaturalUVDomain;
                            surf.SetOwner(face);
                            break;
                        }
                    }
                    if (!surf_found)
                    {
                        // Reaching this line means no piece's domain contains the face's sample
                        // point.
                        IwAssert.Fails();
                    }
                }
                // The original surface is detached and disposed, and an IwCFace owner is deleted,
                // since every face now owns its own piece.
                rResultingFaces.Append(cfaces);
                pSurface.SetOwner(null);
                if (surfaceOwner is IwCFace)
                {
                    DeleteCFace((IwCFace)surfaceOwner);
                }
                pSurface.Dispose();
                IwTArray<IwEdge> edgeArray = new IwTArray<IwEdge>(64);
                // Rebuilds the trim data of every resulting face. Parameter-space curves are
                // dropped first, and CreateTrimCurves regenerates them at the end. Its numeric
                // outputs are discarded into dummy.
                for (int i = 0; i < rResultingFaces.Size; i++)
                {
                    IwFace resultingFace = rResultingFaces[i];
                    resultingFace.RemoveParameterSpaceCurves();
                    resultingFace.GetEdges(edges);
                    double dummy;
                    for (int j = 0; j < edges.Size; j++)
                    {
                        IwEdge edge = edges[j];
                        IwAObject ecurveOwner = (IwAObject)edge.Curve.Owner;
                        // An edge whose curve is owned by something other than itself is treated
                        // as part of an IwCEdge. Each edge of that IwCEdge gets its own copy of
                        // the shared curve, trimmed to its interval and owned by it, and then the
                        // IwCEdge is disposed.
                        if (ecurveOwner != edge)
                        {
                            IwCEdge cEdge = (IwCEdge)ecurveOwner;
                            IwCurve copied_curve = cEdge.Curve;
                            if (cEdge != null)
                            {
                                cEdge.GetEdges(edgeArray);
                                for (int k = 0; k < edgeArray.Size; k++)
                                {
                                    IwEdge cedge = edgeArray[k];
                                    copied_curve.Copy(out IwCurve lcurveCopy);
                                    IwExtent1d interval = cedge.Interval;
                                    lcurveCopy.Trim(ref interval);
                                    cedge.Interval = interval;
                                    cedge.Curve = lcurveCopy;
                                    lcurveCopy.SetOwner(cedge);
                                }
                                cEdge.Dispose();
                            }
                        }
                    }
                    resultingFace.CreateTrimCurves(true, null, null, out dummy, out dummy, out dummy, out dummy, out dummy, out dummy);
                }
            }
            finally
            {
                // Puts the editing and composite flags back to their values on entry.
                brepEditable = EditingEnabled = brepEditable;
                brepCompositable = MakeComposites = brepCompositable;
            }
        }

        /// <summary>
        /// Splits every edge of pFace at each curve knot where ContinuityAtParameter reports less
        /// than MathContinuity2. The edge list is read once, so edges created by the splits are not
        /// themselves examined again by the outer loop.
        /// </summary>
        public void SplitFaceEdgesAtDiscontinuities(IwFace pFace, IwContinuityType iwContinuityType)
        {
            IwTArray<IwEdge> fEdges = new IwTArray<IwEdge>();
            pFace.GetEdges(fEdges);
            IwTArray<double> knots = new IwTArray<double>(64);
            IwTArray<double> discontinuitySplits = new IwTArray<double>(16); // these knots have low continuity
            for (int i = 0; i < fEdges.Size; i++)
            {
                IwEdge edge = fEdges[i];
                IwCurve curve = edge.Curve;
                // knots is refilled for each edge, and discontinuitySplits is cleared, so
                // parameters never carry over from one edge to the next.
                curve.GetKnots(knots);
                discontinuitySplits.ReSet();
                bool ready;
                for (int j = 0; j < knots.Size; j++)
                {
                    curve.ContinuityAtParameter(knots[j], out IwContinuityType contin);
                    if (contin < IwContinuityType.MathContinuity2)
                        discontinuitySplits.Add(knots[j]);
                }
                if (discontinuitySplits.Size != 0)
                {
                    // Composite creation is turned off while the edge is split and restored
                    // afterwards.
                    ready = MakeComposites;
                    MakeComposites = false;
                    for (int k = 0; k < discontinuitySplits.Size; k++)
                    {
                        try
                        {
                            IwStatus stat = MakeVertexSplitEdge(edge, discontinuitySplits[k], out IwEdge newEdge1, out IwEdge newEdge2, out IwVertex newVertex);
                            // After each split the work moves to whichever new edge's interval
                            // contains the next split parameter. Example: splits {1, 2} on an edge
                            // over [0,3]: after the split at 1, the piece whose interval holds 2
                            // is split next.
                            if (k < discontinuitySplits.Size - 1)
                            {
                                double nextParam = discontinuitySplits[k + 1];
                                if (newEdge1.Interval.ContainsValue(nextParam))
                                    edge = newEdge1;
                                else
                                    edge = newEdge2;
                            }
                        }
                        catch
                        {

                        }
                    }
                    MakeComposites = ready;
                }
            }
        }

        /// <summary>
        /// Adds ordinal tag attributes carrying lTagID. The ordinal is the 1-based position in the
        /// list returned by GetFaces, GetEdges or GetVertices, so the numbering follows that list
        /// order, and entities that already carry an ordinal tag are left alone.
        /// </summary>
        public void TagBrepOrdinally(int lTagID)
        {
            IwTArray<IwFace> faces = new IwTArray<IwFace>(64);
            GetFaces(faces);
            for (int i = 0; i < faces.Size; i++)
            {
                IwFace face = faces[i];
                // Every untagged face is tagged. Example: the third face in the list gets ordinal
                // 3.
                if (face.FindAttribute(IwTagAttribute.IW_TI_ORDINAL) == null)
                {
                    IwTagAttribute tag = new IwTagAttribute(IwTagAttribute.IW_TI_ORDINAL, lTagID, i + 1);
                    face.AddAttribute(tag);
                }
            }
            IwTArray<IwEdge> edges = new IwTArray<IwEdge>(64);
            GetEdges(edges);
            for (int i = 0; i < edges.Size; i++)
            {
                IwEdge edge = edges[i];
                IwAttribute attribute = edge.FindAttribute(IwTagAttribute.IW_TI_ORDINAL);
                // An untagged edge first inherits a copy of any ordinal tag on its curve, so curve
                // numbering carries over to the edge.
                if (attribute == null)
                {
                    IwTagAttribute iwTag = (IwTagAttribute)edge.Curve.FindAttribute(IwTagAttribute.IW_TI_ORDINAL);
                    if (iwTag != null)
                    {
                        iwTag = new IwTagAttribute(iwTag);
                        edge.AddAttribute(iwTag);
                        attribute = iwTag;
                    }
                }
                // A fresh ordinal is added only to non-manifold edges that are still untagged,
                // whether or not a curve tag was copied.
                if (!edge.IsManifold() && attribute == null)
                {
                    IwTagAttribute tag = new IwTagAttribute(IwTagAttribute.IW_TI_ORDINAL, lTagID, i + 1);
                    edge.AddAttribute(tag);
                }
            }
            IwTArray<IwVertex> vertices = new IwTArray<IwVertex>(64);
            GetVertices(vertices);
            for (int i = 0; i < vertices.Size; i++)
            {
                IwVertex vertex = vertices[i];
                vertex.GetEdges(edges);
                // Only isolated vertices with no edges are tagged. The edges array is reused here
                // to hold each vertex's edges.
                if (edges.Size == 0 && vertex.FindAttribute(IwTagAttribute.IW_TI_ORDINAL) == null)
                {
                    IwTagAttribute tag = new IwTagAttribute(IwTagAttribute.IW_TI_ORDINAL, lTagID, i + 1);
                    vertex.AddAttribute(tag);
                }
            }
        }

        /// <summary>
        /// Checks whether the faceuses reachable from pFUStart enclose a volume. If they do, it
        /// creates a new shell in a new region and moves those faceuses onto it. It then
        /// distributes the rest of the start shell's faceuses, its wire edges and the other shells
        /// of the start region between the old and new shells by ray classification. Both outputs
        /// stay null when nothing is split.
        /// </summary>
        public void TestClosureSplitRegion(bool bDoInfiniteRegionTesting, IwFaceuse pFUStart, out IwShell rpNewShell, out IwRegion rpNewRegion)
        {
            rpNewShell = null;
            rpNewRegion = null;
            IwTArray<IwEdge> eb = IwEdge.Bin.RecycleArray();
            try
            {
                // A lamina edge on the starting face means the face cannot bound a closed volume,
                // so the method returns with null outputs. The pooled edge array goes back to its
                // bin in either case.
                pFUStart.Face.GetEdges(eb);
                for (int i = 0; i < eb.Size; i++)
                {
                    if (eb[i].IsLamina())
                        return;
                }
            }
            finally
            {
                IwEdge.Bin.RecycleArray(eb);
            }
            IwTopologyTraverser traverser = new IwTopologyTraverser();
            // Nothing changes unless the closure traversal reports a closed set of faceuses.
            traverser.ClosureTraversal(pFUStart, out bool is_closed);
            if (is_closed)
            {
                IwShell startShell = pFUStart.Shell;
                IwRegion startRegion = startShell.Region;
                IwTArray<IwEdge> wireEdges = new IwTArray<IwEdge>(256);
                IwTArray<IwFaceuse> prestartshell_fuarray = new IwTArray<IwFaceuse>(256);
                IwTArray<IwEdgeuse> euArray1 = IwEdgeuse.Bin.RecycleArray();
                IwTArray<IwFaceuse> ltFU = IwFaceuse.Bin.RecycleArray();
                try
                {
                    // Snapshots the start shell's faceuses and wire edges before the new shell
                    // takes some of them, so that every original member can be revisited below.
                    startShell.GetFaceuses(prestartshell_fuarray);
                    startShell.GetWireEdges(wireEdges);
                    // The new faceuse shell is placed in a new region, which is inserted into this
                    // B-rep before any faceuses move.
                    IwShell pNewShell = new IwShell();
                    IwRegion pNewRegion = new IwRegion();
                    pNewShell.SetShellType(IwTopologyType.IwFaceuse);
                    pNewRegion.PostInsert(pNewShell);
                    PostInsert(pNewRegion);
                    IwTopologyTraverser subTraverser = new IwTopologyTraverser();
                    IwTArray<IwFaceuse> subface_array = new IwTArray<IwFaceuse>(64);
                    IwTArray<IwFaceuse> subface_other_array = new IwTArray<IwFaceuse>(64);
                    // Moves the faceuses connected to pFUStart onto the new shell and records
                    // them. Those reached from the opposite faceuse are also recorded, and both
                    // lists are marked below as already placed.
                    subTraverser.FaceuseShellReplacement(pFUStart, pNewShell, subface_array);
                    subTraverser.FaceuseTraversal(pFUStart.OtherFaceuse, out is_closed, subface_other_array);
                    subface_array.Append(subface_other_array);
                    rpNewRegion = pNewRegion;
                    rpNewShell = pNewShell;
                    Notify(IwNotifyOperation.PreEditNotification, null, null);
                    startRegion.Notify(IwNotifyOperation.SplitNotification, startRegion, pNewRegion);
                    // When the split region was the infinite one and testing is requested,
                    // FindAndSetInfiniteRegion is asked to decide which region is infinite,
                    // starting from the new shell.
                    if (startRegion == InfiniteRegion)
                    {
                        if (bDoInfiniteRegionTesting)
                        {
                            FindAndSetInfiniteRegion(pNewShell);
                        }
                    }
                    // NoRayShell is the shell whose faces supply the bounding box and receive the
                    // rays. TestShell is where a piece goes when the ray does not place it inside
                    // NoRayShell's region. If the new region became infinite, the two roles swap.
                    IwShell NoRayShell = pNewShell;
                    IwShell TestShell = startShell;
                    if (pNewRegion == InfiniteRegion)// means the new region is
                    {                                // completely disconnected, making existing
                        NoRayShell = startShell;     // region infinite - reverse ray tester
                        TestShell = pNewShell;       // shell functionality
                    }
                    // mark the fus on the new shell
                    int TempMark = NewMark();
                    // Marks the faceuses already moved to the new shell so that the classification
                    // loops skip them.
                    for (int i = 0; i < subface_array.Size; i++)
                    {
                        subface_array[i].Mark();
                    }
                    //************** FIX FOR OSD 65-2006
                    // if its not infiniteregion, then
                    // traverse any starting faceuse that's not
                    // be marked and see if it can make a connection with
                    // the new region, we need to define this connectivity
                    // to properly place facous on whatever shells they need
                    // to be on pNewShell or startShell
                    if (NoRayShell == startShell)
                        for (int j = 0; j < prestartshell_fuarray.Size; j++)
                        {
                            IwFaceuse FUInitial = prestartshell_fuarray[j];
                            if (!FUInitial.IsMarked())
                            {
                                ltFU.ReSet();
                                traverser.FaceuseShellReplacement(FUInitial, pNewShell, ltFU);
                                for (int i = 0; i < ltFU.Size; i++)
                                {
                                    ltFU[i].Mark();
                                }
                            }
                        }
                    // Takes another mark and marks the collected faceuses again before
                    // classification.
                    int temp_mark = NewMark();
                    for (int i = 0; i < subface_array.Size; i++)
                    {
                        subface_array[i].Mark();
                    }
                    //************** FIX FOR OSD 65-2006
                    // end fix
                    IwTArray<IwFace> CollisionIwFaces = new IwTArray<IwFace>(128);
                    NoRayShell.GetFaces(CollisionIwFaces);
                    // The bounding box of NoRayShell's faces is set by the first face and extended
                    // by each later one. Test points outside it are classified without firing a
                    // ray.
                    IwExtent3d bbox = new IwExtent3d();
                    for (int i = 0; i < CollisionIwFaces.Size; i++)
                    {
                        IwFace face = CollisionIwFaces[i];
                        IwExtent3d fbbox = new IwExtent3d();
                        face.CalculateBoundingBox(ref fbbox);
                        if (i == 0)
                        {
                            bbox = fbbox;
                        }
                        else
                            bbox.Union(fbbox, ref bbox);
                    }
                    IwPointClass op = new IwPointClass();
                    // Each original faceuse whose own mark and mate's mark are both clear is
                    // marked together with its mate, then classified by a point stepped off its
                    // first edgeuse.
                    for (int i = 0; i < prestartshell_fuarray.Size; i++)
                    {
                        IwFaceuse FUInitial = prestartshell_fuarray[i];
                        IwFaceuse FUCollOther = FUInitial.OtherFaceuse;
                        if (!FUInitial.IsMarked())
                        {
                            if (!(FUCollOther.IsMarked()))
                            {
                                FUInitial.Mark();
                                FUCollOther.Mark();
                                FUInitial.GetEdgeuses(euArray1);
                                if (euArray1.Size == 0)
                                {
                                    IwAssert.Fails();
                                }
                                IwEdgeuse euFUCollOther = euArray1[0];
                                IwVector3d tvRtTest = new IwVector3d();
                                IwEdge edge = euFUCollOther.Edge;
                                // The step-off distance starts at the smaller of 20 times the edge
                                // tolerance and 20 times the B-rep tolerance. Example: edge
                                // tolerance 1e-4 and B-rep tolerance 1e-3 give 2e-3.
                                double dOffsetTol = Math.Min(20.0 * edge.Tolerance, 20.0 * Tolerance);
                                bool found_inside_region = false;
                                // At most ten test points are tried. A ray that throws multiplies
                                // the offset by 20 and retries, and that retry is asserted against
                                // when the step-off already had to shrink. If all ten attempts
                                // fail, classification of the remaining faceuses stops.
                                for (int j = 0; j < 10; j++)
                                {
                                    IwVector3d tvNorm = new IwVector3d();
                                    IwVector3d tvCurveTest = new IwVector3d();
                                    bool bWasAnError = false;
                                    IwVector3d tv_outside = new IwVector3d();
                                    do
                                    {
                                        // Evaluates at the fixed fraction 0.4567 of the edge
                                        // interval. A nonzero status halves the offset until a
                                        // step-off succeeds, and the offset is not allowed to fall
                                        // below 1e-12.
                                        if (euFUCollOther.EvaluateBinormalStepOff(edge.Interval.Evaluate(0.4567), dOffsetTol, out tvRtTest, out tvNorm, out tv_outside) == 0)
                                            break;
                                        bWasAnError = true;
                                        dOffsetTol /= 2.0;
                                        if (dOffsetTol < 1.0e-12)
                                        {
                                            IwAssert.Fails();
                                        }
                                    }
                                    while (true);
                                    bool old_state = EditingEnabled;
                                    // Editing is switched off only for the ray query and restored
                                    // in the finally block, even when RayFire throws.
                                    EditingEnabled = false;
                                    try
                                    {
                                        IwVector3d tvDir = new IwVector3d(1.0, 0.0, 0.0);
                                        IwRegion pRIRegion = null;
                                        // Resetting the class to Unknown means a point accepted
                                        // outside the box always ends up on TestShell below.
                                        op.PointClass = IwPointClassType.Unknown;
                                        // A test point outside the box cannot lie inside the
                                        // shell, so the faceuse is placed on TestShell without
                                        // firing a ray.
                                        if (!bbox.ContainsPoint3d(tvRtTest, Tolerance))
                                        {
                                            found_inside_region = true;
                                            break;
                                        }
                                        try
                                        {
                                            // Rays are fired along +x from the stepped-off point
                                            // against NoRayShell.
                                            NoRayShell.RayFire(tvRtTest, tvDir, out pRIRegion, ref op);
                                            found_inside_region = true;
                                            break;
                                        }
                                        catch
                                        {
                                            if (bWasAnError)
                                            {
                                                IwAssert.Fails();
                                            }
                                            // try another ray origin
                                            dOffsetTol *= 20.0;
                                            continue;
                                        }
                                    }
                                    finally
                                    {
                                        EditingEnabled = old_state;
                                    }
                                }
                                if (!found_inside_region)
                                    break;
                                // The faceuse goes to NoRayShell only when the ray classifies the
                                // point as inside NoRayShell's own region. It is then moved with
                                // its connected faceuses, and all of them are marked so later
                                // iterations skip them.
                                IwShell PlaceShellFace = TestShell;
                                if (op.PointClass == IwPointClassType.Region)
                                {
                                    if (op.ObjectUsed == NoRayShell.Region)
                                        PlaceShellFace = NoRayShell;
                                }
                                ltFU.ReSet();
                                traverser.FaceuseShellReplacement(FUInitial, PlaceShellFace, ltFU);
                                for (int j = 0; j < ltFU.Size; j++)
                                {
                                    ltFU[j].Mark();
                                }
                            }
                        }
                    }
                    // Wire edges are placed one connected group at a time. A group's first wire
                    // provides the sample point at normalized parameter 0.4567, and a ray is fired
                    // only when that point lies inside the box.
                    IwEdge pWire = null;
                    if (wireEdges.Size > 0)
                        pWire = wireEdges[0];
                    while (pWire != null)
                    {
                        IwTArray<IwEdge> wire_ltPassBackWires = new IwTArray<IwEdge>(256);
                        int wire_edges_mark = NewMark();
                        IwTopologyTraverser.CollectWireEdges(pWire, wire_ltPassBackWires);
                        IwVector3d vDirPoint = new IwVector3d();
                        IwStatus evalStatus = pWire.PrimaryEdgeuse.NormalizedEvaluate(0.4567, false, out vDirPoint);
                        bool old_ready = EditingEnabled;
                        EditingEnabled = false;
                        try
                        {
                            IwVector3d tvDir = new IwVector3d(1.0, 0.0, 0.0);
                            IwRegion pRIRegion = null;
                            op.PointClass = IwPointClassType.Unknown;
                            if (bbox.ContainsPoint3d(vDirPoint, Tolerance))
                                NoRayShell.RayFire(vDirPoint, tvDir, out pRIRegion, ref op);
                        }
                        finally
                        {
                            EditingEnabled = old_ready;
                        }
                        IwShell PlaceShellWire = TestShell;
                        // Same rule as for faceuses: NoRayShell only on a region hit for its own
                        // region, otherwise TestShell.
                        if (op.PointClass == IwPointClassType.Region && op.ObjectUsed == NoRayShell.Region)
                            PlaceShellWire = NoRayShell;
                        for (int i = 0; i < wire_ltPassBackWires.Size; i++)
                        {
                            IwEdgeuse pEU = wire_ltPassBackWires[i].PrimaryEdgeuse;
                            IwEdgeuse mEU = pEU.Mate;
                            // Both edgeuses of every wire in the group are reassigned to
                            // the shell chosen by the ray test directly.
                            pEU.m_tEdgeuseType = IwTopologyType.IwShell;
                            pEU.m_pSorLU = PlaceShellWire;
                            mEU.m_tEdgeuseType = IwTopologyType.IwShell;
                            mEU.m_pSorLU = PlaceShellWire;
                        }
                        // Processed wires are nulled out of wireEdges, and any wire still present
                        // becomes the next group's seed. The loop ends once every wire is null.
                        // Example: wires {a, b, c} with a and b connected: group {a, b} is
                        // cleared, and c seeds the next group.
                        pWire = null;
                        for (int i = 0; i < wireEdges.Size; i++)
                        {
                            IwEdge wire = wireEdges[i];
                            if (wire != null)
                            {
                                if (wire_ltPassBackWires.FindElement(wire, out int lMyWireIndex))
                                {
                                    wireEdges[i] = null;
                                }
                                else
                                    pWire = wire;
                            }
                        }
                    }
                    // Every other shell of the start region, excluding the start shell and the new
                    // shell, is moved to a region chosen by one ray test.
                    IwTArray<IwShell> otherRegionShells = new IwTArray<IwShell>(32);
                    startShell.Region.GetShells(otherRegionShells);
                    IwTArray<IwEdgeuse> euArray2 = IwEdgeuse.Bin.RecycleArray();
                    try
                    {
                        for (int i = 0; i < otherRegionShells.Size; i++)
                        {
                            IwShell pOtherShell = otherRegionShells[i];
                            if (pOtherShell != startShell && pOtherShell != pNewShell)
                            {
                                IwVector3d vText = new IwVector3d();
                                IwRegion pRIRegion2 = null;
                                // A faceuse shell is sampled by stepping off its first edgeuse by
                                // 20 times the edge tolerance. With no edgeuses, it must hold a
                                // vertex loopuse, and the vertex point is used instead.
                                if (pOtherShell.IsFaceuseShell())
                                {
                                    euArray2.ReSet();
                                    IwFaceuse pFU = pOtherShell.GetFirstFaceuse();
                                    IwAssert.NotNull(pFU);
                                    pFU.GetEdgeuses(euArray2);
                                    if (euArray2.Size > 0)
                                    {
                                        IwEdgeuse pEU = euArray2[0];
                                        IwEdge ec = pEU.Edge;
                                        double dTol = 20 * ec.Tolerance;
                                        IwVector3d nvec = new IwVector3d();
                                        IwVector3d cvec = new IwVector3d();
                                        int nStatus = pEU.EvaluateBinormalStepOff(ec.Interval.Evaluate(0.4567), dTol, out vText, out nvec, out cvec);
                                    }
                                    else
                                    {
                                        IwTArray<IwLoopuse> pLUs = new IwTArray<IwLoopuse>(16);
                                        pFU.GetLoopuses(pLUs);
                                        if (pLUs.Size == 0)
                                        {
                                            IwAssert.Fails();
                                        }
                                        IwLoopuse pLU = pLUs[0];
                                        if (!(pLU.IsVertexLoopuse()))
                                        {
                                            IwAssert.Fails();
                                        }
                                        vText = pLU.Vertexuse.Vertex.Point;
                                    }
                                }
                                else if (pOtherShell.IsWireShell())
                                {
                                    IwEdge ecW = pOtherShell.GetWireEdge();
                                    IwAssert.NotNull(ecW);
                                    if (ecW == null)
                                        continue;
                                    IwStatus iws = ecW.PrimaryEdgeuse.NormalizedEvaluate(0.4567, false, out vText);
                                }
                                else if (pOtherShell.IsVertexShell())
                                {
                                    IwVertex vert = pOtherShell.GetVertex();
                                    IwAssert.NotNull(vert);
                                    vText = vert.Point;
                                }
                                bool ready = EditingEnabled;
                                EditingEnabled = false;
                                try
                                {
                                    // The sample point is nudged along the unit (1,1,1) direction
                                    // by a distance that grows with the point's size, and the ray
                                    // goes the same way. Example: MaxDimension 100 gives d =
                                    // 1.0e-6 × 101 = 1.01e-4.
                                    IwVector3d tv_dir = new IwVector3d(1.0, 1.0, 1.0);
                                    double d = 1.0e-06 * (1.0 + vText.MaxDimension);
                                    tv_dir.Unitize();
                                    vText = vText + tv_dir * d;
                                    op.PointClass = IwPointClassType.Unknown;
                                    if (bbox.ContainsPoint3d(vText, Tolerance))
                                    {
                                        NoRayShell.RayFire(vText, tv_dir, out pRIRegion2, ref op);
                                    }
                                }
                                finally
                                {
                                    EditingEnabled = ready;
                                }
                                // The shell moves into the region reported by the ray. With no ray
                                // hit, or no ray because the point lay outside the box, it moves
                                // into TestShell's region.
                                IwRegion regionOfShell = TestShell.Region;
                                if (pRIRegion2 != null)
                                    regionOfShell = pRIRegion2;
                                pOtherShell.Region.Remove(pOtherShell);
                                regionOfShell.PostInsert(pOtherShell);
                            }
                        }
                    }
                    finally
                    {
                        IwEdgeuse.Bin.RecycleArray(euArray2);
                    }
                }
                finally
                {
                    // The pooled edgeuse and faceuse arrays are returned to their bins however the
                    // block exits.
                    IwEdgeuse.Bin.RecycleArray(euArray1);
                    IwFaceuse.Bin.RecycleArray(ltFU);
                }
            }
        }
    }
}

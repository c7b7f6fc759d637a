/*
 * Drops curves and edges onto a brep face by face, and finds the faces that lie inside a region
 * bounded by coincident edges. Each curve or edge is split by probing the midpoint of an interval
 * for the nearest brep point, taking the face found there (or the face of an edge's primary
 * edgeuse), and classifying the piece against the face that owns that surface. Pieces classified
 * Unknown are queued again as sub-intervals, with at most 100 intervals handled per curve or edge.
 * FindCoincidentFacesFromEdges chains two steps: MergeCoincidentEdgeToBrep maps brep edges to the
 * input edges that coincide with them, and FindInteriorFaces uses that map to pick seed faces and
 * then floods across unmapped edges. FindInteriorFacesUsingOrientation reads the same map but
 * decides sides by binormal angles.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Surface;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using Teltazo.SolidsSharp.BrepOperations;
using ac = A.ac;

namespace Teltazo.SolidsSharp.Brep
{
    public partial class IwBrep : IwTopology
    {
        /// <summary>
        /// Returns true only when the best single solution lies on a face. The point is then
        /// evaluated on that face's surface at the UV held in the first two entries of m_vStart. A
        /// nearest object that is an edge or vertex gives false, and result stays zero.
        /// </summary>
        public bool CanFindClosestPoint(IwVector3d testPnt, out IwVector3d result)
        {
            result = IwVector3d.Zero;
            // The using block disposes the solution array on every return path, including the
            // early ones.
            using (IwSolutionArray solutions = new IwSolutionArray(5))
            {
                IwTopologySolver.BrepPointSolveFacesFirst(this, 
                    testPnt,
                    IwSolverOperationType.Minimize,
                    IwSolutionRequestedType.Single,
                    Tolerance,
                    1.7976931348623158e+307, 
                    null,
                    solutions);
                if (solutions.Size == 0)
                    return false;
                IwSolution solution = solutions[0];

                if (solution.m_apObjects[0] is IwFace face)
                {
                    IwVector2d uv = new IwVector2d(solution.m_vStart[0], solution.m_vStart[1]);
                    face.Surface.EvaluatePoint(uv, out result);
                    return true;
                }
                return false;
            }
        }
        /// <summary>
        /// Sends a post-edit notification to the brep and then to each of its faces.
        /// MergeCoincidentEdgeToBrep runs the same sequence inline before its solver queries.
        /// </summary>
        public void CleanOutBrepAndFaceCaches()
        {
            Notify(IwNotifyOperation.PostEditNotification, null, null);
            foreach (IwFace face in GetFaces())
            {
                face.Notify(IwNotifyOperation.PostEditNotification, null, null);
            }
        }
        /// <summary>
        /// Splits each input curve into pieces on brep faces or edges. Each piece goes into
        /// trimmedCurves, and its face or edge goes into facesOrEdgesOfCurves at the same index, so
        /// the two outputs stay parallel. Both outputs are cleared first. A curve whose probes find
        /// no brep point adds nothing, and the method returns Success in every case.
        /// </summary>
        public IwStatus DropAndTrimCurves(IwTArray<IwCurve> originalCurves, IwTArray<IwCurve> trimmedCurves, IwTArray<IwTopology> facesOrEdgesOfCurves)
        {
            trimmedCurves.ReSet();
            facesOrEdgesOfCurves.ReSet();
            // Editing stays disabled while the solver and classifier read the brep, and it is
            // still disabled on return.
            EditingEnabled = false;

            int curCount = originalCurves.Size;
            for (int curveIndex = 0; curveIndex < curCount; curveIndex++)
            {
                // One solution array per curve is reused for every interval probed on that curve.
                IwSolutionArray solutions = new IwSolutionArray(5);
                IwCurve curve = originalCurves[curveIndex];

                IwTArray<IwExtent1d> toDo = new IwTArray<IwExtent1d>();
                toDo.Add(curve.NaturalInterval);

                int whileCount = 0;

                while (toDo.Size > 0)
                {
                    whileCount++;
                    // After 100 intervals the curve is abandoned. Anything still queued is
                    // discarded with this curve's stack.
                    if (whileCount > 100)
                        break;
                    IwExtent1d def = toDo.LastElement;
                    toDo.RemoveLast();

                    // The interval's midpoint is the probe. For example, interval [2, 6] is probed
                    // at parameter 4.
                    curve.EvaluatePoint(def.Evaluate(0.5), out IwVector3d pnt);
                    IwTopologySolver.BrepPointSolveFacesFirst(this, pnt, IwSolverOperationType.Minimize,
                        IwSolutionRequestedType.Single, Tolerance, 1.7976931348623158e+307, null, solutions);

                    // With no hit at the brep tolerance, the search is retried once at 100 times
                    // that tolerance. If it still fails, the interval is skipped after the
                    // assertion.
                    if (solutions.Size == 0)
                    {
                        IwTopologySolver.BrepPointSolveFacesFirst(this, pnt, IwSolverOperationType.Minimize,
                                                        IwSolutionRequestedType.Single, Tolerance * 100.0, 1.7976931348623158e+307, null, solutions);
                        if (solutions.Size == 0)
                        {
                            IwAssert.Fails(ac.Text(@"3_fY$30i"), 0);
                            continue;
                        }
                    }

                    IwSolution solution = solutions[0];

                    // A solution value above 100 times the tolerance means the midpoint is not on
                    // the brep, so no piece is made for this interval.
                    if (solution.m_vStart.m_dSolutionValue > Tolerance * 100.0)
                        continue;
                    // When the nearest object is an edge rather than a face, the face of its
                    // primary edgeuse stands in.
                    IwFace face = solution.m_apObjects[0] as IwFace;
                    if (face == null)
                    {
                        IwEdge edge = solution.m_apObjects[0] as IwEdge;
                        if (edge == null)
                        {
                            IwAssert.Fails();
                            continue;
                        }
                        IwFace eface = edge.PrimaryEdgeuse.Face;
                        if (eface == null)
                        {
                            IwAssert.Fails();
                            continue;
                        }
                        face = eface;
                    }
                    // Classification runs on the face that owns the surface. When faces share one
                    // surface object, as split faces do with composites on, that owner can differ
                    // from the found face.
                    IwFace parentFace = face.Surface.SurfaceOwner as IwFace;
                    curve.Copy(out IwCurve newCurve);
                    // Intervals shorter than 1e-6 in parameter are dropped.
                    if (def.Length < 1.0e-6)
                        continue;
                    // After trimming, the copy's natural interval is exactly this piece, and that
                    // is the range classified below.
                    newCurve.Trim(ref def);

                    face.Surface.Copy(out IwSurface newSurface);
                    IwCurveClass onTopo = new IwCurveClass(newCurve, newCurve.NaturalInterval, null, parentFace.Tolerance);
                    parentFace.CurveOnClassify(true, onTopo, true, newSurface);

                    // Each classified interval is handled by what its midpoint lands on. An
                    // Unknown piece is re-queued only if the classification split the curve,
                    // because a single Unknown interval would reproduce the same probe. Hits on an
                    // edge or a face each add a trimmed copy.
                    foreach (IwCurveInterval interval in onTopo)
                    {
                        if (interval.MidPointClass.PointClass == IwPointClassType.Unknown)
                        {
                            if (onTopo.Size > 1)
                                toDo.Add(interval.Interval);
                            continue;
                        }
                        // The edge test comes before the face test, so a piece lying along an edge
                        // is recorded with the edge.
                        IwEdge edge = interval.MidPointClass.ObjectUsed as IwEdge;
                        if (edge != null)
                        {
                            newCurve.Copy(out IwCurve edgeCopy);
                            IwExtent1d intv = interval.Interval;
                            edgeCopy.Trim(ref intv);
                            // Both outputs are appended under one lock, so each curve stays paired
                            // with its face or edge.
                            lock (trimmedCurves)
                            {
                                trimmedCurves.Add(edgeCopy);
                                facesOrEdgesOfCurves.Add(edge);
                            }
                            continue;
                        }
                        if (interval.MidPointClass.ObjectUsed is IwFace usedFace)
                        {
                            newCurve.Copy(out IwCurve interiorCurve);
                            IwExtent1d intvInterior = interval.Interval;
                            interiorCurve.Trim(ref intvInterior);
                            lock (trimmedCurves)
                            {
                                trimmedCurves.Add(interiorCurve);
                                facesOrEdgesOfCurves.Add(usedFace);
                            }
                        }
                    }
                }
            }
            return IwStatus.Success;
        }
        /// <summary>
        /// Builds edgeToOrigEdgeMap from brep edges to the input edges lying on them. The first
        /// pass splits each input edge by midpoint probes and stores, per piece, its
        /// classification, the owning face's surface and a surface copy. The second pass, with
        /// editing enabled, classifies each stored piece again, merges its intervals and maps every
        /// brep edge that an interval's midpoint uses.
        /// </summary>
        public IwStatus MergeCoincidentEdgeToBrep(IwTArray<IwEdge> edges, Dictionary<IwEdge, IwEdge> edgeToOrigEdgeMap)
        {
            edgeToOrigEdgeMap.Clear();
            EditingEnabled = true;
            MakeComposites = true;
            IwSolutionArray solutions = new IwSolutionArray(5);
            int edgeCount = edges.Size;

            EditingEnabled = false;


            // The brep and its faces are notified before any solver query, as in
            // CleanOutBrepAndFaceCaches.
            Notify(IwNotifyOperation.PostEditNotification, null, null);
            foreach (IwFace face in GetFaces())
            {
                face.Notify(IwNotifyOperation.PostEditNotification, null, null);
            }

            IwBrepCache faceCache = (IwBrepCache)IwCacheMgr.GetOrCreateObjectCache(IwObjectCacheType.Brep, this);
            // Three parallel lists indexed by input edge. Entry j holds the classifications,
            // owning surfaces and surface copies for edge j in the same order, and stays null when
            // edge j found no face.
            IwTArray<IwTArray<IwCurveClass>> idMap = new IwTArray<IwTArray<IwCurveClass>>();
            idMap.SetSize(edgeCount);

            IwTArray<IwTArray<IwSurface>> idSurfaceMap = new IwTArray<IwTArray<IwSurface>>();
            idSurfaceMap.SetSize(edgeCount);

            IwTArray<IwTArray<IwSurface>> idNewFaceSurfaceMap = new IwTArray<IwTArray<IwSurface>>();
            idNewFaceSurfaceMap.SetSize(edgeCount);

            // The stack is shared across edges. It either empties or is cleared when the cap is
            // hit, so one edge's leftovers never carry into the next edge.
            IwTArray<IwExtent1d> toDo = new IwTArray<IwExtent1d>();

            for (int j = 0; j < edgeCount; j++)
            {
                IwEdge edge = edges[j];

                // The solver limit is the square of 100 times the summed tolerances. For example,
                // brep 0.001 and edge 0.002 give 0.3, so the limit is 0.09.
                double tempValue = 100.0 * (Tolerance + edge.Tolerance);
                double dist = tempValue * tempValue;

                toDo.Add(edge.Interval);

                int whileCount = 0;

                while (toDo.Size > 0)
                {
                    whileCount++;
                    if (whileCount > 100)
                    {
                        toDo.ReSet();
                        break;
                    }
                    IwExtent1d def = toDo.LastElement;
                    toDo.RemoveLast();

                    edge.Curve.EvaluatePoint(def.Evaluate(0.5), out IwVector3d pnt);
                    IwTopologySolver.BrepPointSolveFacesFirst(this, pnt, IwSolverOperationType.Minimize,
                        IwSolutionRequestedType.Single, Tolerance, dist, null, solutions);

                    if (solutions.Size == 0)
                    {
                        IwTopologySolver.BrepPointSolveFacesFirst(this, pnt, IwSolverOperationType.Minimize,
                                                        IwSolutionRequestedType.Single, Tolerance * 100, dist, null, solutions);
                        // Unlike the curve case, an edge probe with no hit is skipped without an
                        // assertion.
                        if (solutions.Size == 0)
                            continue;
                    }


                    IwSolution solution = solutions[0];

                    if (solution.m_vStart.m_dSolutionValue > Tolerance * 100.0)
                        continue;
                    IwFace face = solution.m_apObjects[0] as IwFace;
                    if (face == null)
                    {
                        IwEdge iedge = solution.m_apObjects[0] as IwEdge;
                        if (iedge == null)
                        {
                            IwAssert.Fails();
                            continue;
                        }
                        IwFace eface = iedge.PrimaryEdgeuse.Face;
                        if (eface == null)
                        {
                            IwAssert.Fails();
                            continue;
                        }
                        face = eface;
                    }
                    IwFace parentFace = face.Surface.SurfaceOwner as IwFace;
                    edge.Curve.Copy(out IwCurve newCurve);
                    // The whole interval is trimmed here, with no minimum length check as in the
                    // curve case.
                    newCurve.Trim(ref def);

                    face.Surface.Copy(out IwSurface newSurface);
                    // The tolerance is the larger of the edge's and the owning face's. For
                    // example, 0.002 and 0.001 give 0.002.
                    IwCurveClass onTopo = new IwCurveClass(newCurve, newCurve.NaturalInterval, null, Math.Max(edge.Tolerance, parentFace.Tolerance));
                    parentFace.CurveOnClassify(true, onTopo, true, newSurface);
                    // The three lists for edge j are created together on its first hit, which
                    // keeps their indices aligned.
                    if (idMap[j] == null)
                    {
                        idMap[j] = new IwTArray<IwCurveClass>();
                        idSurfaceMap[j] = new IwTArray<IwSurface>();
                        idNewFaceSurfaceMap[j] = new IwTArray<IwSurface>();
                    }
                    idMap[j].Add(onTopo);
                    idSurfaceMap[j].Add(parentFace.Surface);
                    idNewFaceSurfaceMap[j].Add(newSurface);
                    // Unknown sub-intervals are re-queued only when classification split the
                    // piece. The stored classification keeps all its intervals either way.
                    if (onTopo.Size > 1)
                    {
                        foreach (IwCurveInterval curveInterval in onTopo)
                        {
                            if (curveInterval.MidPointClass.PointClass == IwPointClassType.Unknown)
                            {
                                toDo.Add(curveInterval.Interval);
                            }
                        }
                    }
                }
            }
            // Editing is enabled only for the second pass and disabled again before return.
            MakeComposites = true;
            EditingEnabled = true;
            for (int j = 0; j < edgeCount; j++)
            {
                IwEdge edge = edges[j];

                IwTArray<IwCurveClass> xIcs = idMap[j];
                IwTArray<IwSurface> surfaces = idSurfaceMap[j];
                IwTArray<IwSurface> newFaceSurfaces = idNewFaceSurfaceMap[j];
                if (xIcs == null)
                    continue;
                for (int i = 0; i < xIcs.Size; i++)
                {
                    IwCurveClass xIc = xIcs[i];
                    // The face is recovered from the stored surface's owner, not kept from the
                    // first pass.
                    IwFace xFace = surfaces[i].SurfaceOwner as IwFace;
                    IwSurface newSurface = newFaceSurfaces[i];
                    double dTol = Math.Max(edge.Tolerance, xFace.Tolerance);
                    IwCurveClass onTopo = new IwCurveClass(xIc.Curve, xIc.Interval, null, dTol);

                    xFace.CurveOnClassify(true, onTopo, true, newSurface);
                    // A piece that splits again only raises a message, and processing goes on.
                    if (onTopo.Size > 1)
                    {
                        IwAssert.Message(ac.Text(@"_F19VpVt"));
                    }
                    // Adjacent intervals are merged, so a run of intervals on one brep edge is
                    // seen as one.
                    onTopo.MergeIntervals(null, null, null);

                    foreach (IwCurveInterval curveInterval in onTopo)
                    {
                        IwEdge medge = curveInterval.MidPointClass.ObjectUsed as IwEdge;
                        if (medge == null)
                            continue;
                        // The first input edge in order to reach a brep edge keeps it. For
                        // example, if input edges A and then B both land on brep edge E, E maps to
                        // A.
                        if (!edgeToOrigEdgeMap.ContainsKey(medge))
                            edgeToOrigEdgeMap.Add(medge, edge);
                    }
                }
            }


            IwTArray<IwFace> workFaces = GetFaces();
            EditingEnabled = false;
            return IwStatus.Success;
        }
        /// <summary>
        /// Votes per face. At each mapped edge, the two radial faces are ranked by the
        /// counterclockwise angle of their binormals from the original edge's binormal. The larger
        /// angle gives +1 to that face and the other face gets -1. Faces with positive totals are
        /// kept, grown by one ring across manifold unmapped edges, and then trimmed of faces that
        /// border outside faces. Returns Success in every case.
        /// </summary>
        public IwStatus FindInteriorFacesUsingOrientation(Dictionary<IwEdge, IwEdge> edgeToOrigEdgeMap, IwTArray<IwFace> rInteriorFaces)
        {
            rInteriorFaces.ReSet();
            Dictionary<IwFace, int> facesWithEdgeCount = new Dictionary<IwFace, int>();


            IwTArray<IwFace> accumulatedInteriorCoincidentFaces = IwFace.Bin.RecycleArray();
            IwTArray<IwEdgeuse> edgeuses = new IwTArray<IwEdgeuse>();
            foreach (KeyValuePair<IwEdge, IwEdge> kvp in edgeToOrigEdgeMap)
            {
                IwEdge edge = kvp.Key;
                IwEdge origEdge = kvp.Value;
                IwCurve origCurve = origEdge.Curve;
                IwOrientationType eoOrigEdgeUse = origEdge.PrimaryEdgeuse.m_eOrientation;

                IwVector3d[] curveEvalD1 = new IwVector3d[2];

                // The coincident edge is evaluated at its mid-parameter with one derivative; index
                // 0 holds the point that is projected onto the original curve.
                double interv = edge.Interval.Evaluate(0.5);

                edge.Curve.Evaluate(interv, 1, curveEvalD1);
                //drop the mid point onto the coincident curve
                origCurve.DropPoint(curveEvalD1[0], Tolerance * 100.0, out bool res, out double interval, out double sqrDist);

                // An edge whose midpoint does not project onto its original within 100 times the
                // tolerance casts no vote.
                if (!res)
                {
                    IwAssert.Fails();
                    continue;
                }

                IwVector3d[] interiorCurveEvalD1 = new IwVector3d[2];

                origCurve.Evaluate(interval, 1, interiorCurveEvalD1);

                // The reference binormal is taken from the edgeuse on a Forward faceuse, switching
                // to its mate when needed, so every edge uses the same side as reference.
                IwEdgeuse interiorEdgeUse = origEdge.PrimaryEdgeuse;
                if (interiorEdgeUse.Faceuse.Orientation != IwOrientationType.Forward)
                    interiorEdgeUse = interiorEdgeUse.Mate;

                interiorEdgeUse.EvaluateBinormal(interval, true, out IwVector3d surfNormal, out IwVector3d edgeNormal, out IwVector3d surfPDirec, out IwVector3d edgePDirec);

                // eu and its radial partner are the two faces that meet at the coincident edge.
                IwEdgeuse eu = edge.PrimaryEdgeuse;
                IwEdgeuse eu2 = eu.Radial;


                //get the binormals of the neighboring faces
                eu.EvaluateBinormal(interv, true, out IwVector3d surf1Normal, out IwVector3d edge1Normal);
                eu2.EvaluateBinormal(interv, true, out IwVector3d surf2Normal, out IwVector3d edge2Normal);

                //compute the surface 1 positive angle from the binormal 
                double angle1Pos = surfPDirec.CCWPositiveAngleBetweenInDegrees(edgeNormal, edge1Normal);

                //compute the surface 2 positive angle from the binormal 
                double angle2Pos = surfPDirec.CCWPositiveAngleBetweenInDegrees(edgeNormal, edge2Normal);


                double angle1Neg = edgeNormal.AngleBetweenInDegrees(edge1Normal);
                double angle2Neg = edgeNormal.AngleBetweenInDegrees(edge2Normal);

                IwFace exterior = null;
                IwFace interior = null;
                // The larger counterclockwise angle marks the exterior face. For example, 270 and
                // 90 make eu's face exterior, while equal angles make eu2's face exterior.
                if (angle1Pos > angle2Pos)//This is exterior
                {
                    exterior = eu.Face;
                    interior = eu2.Face;
                }
                else
                {
                    exterior = eu2.Face;
                    interior = eu.Face;
                }

                if (exterior != null)
                {
                    // The count is updated by removing the entry and adding it back with the new
                    // value. A face that is exterior at two edges and interior at one ends at +1.
                    if (facesWithEdgeCount.ContainsKey(exterior))
                    {
                        int count = facesWithEdgeCount[exterior];
                        bool remove = facesWithEdgeCount.Remove(exterior);

                        facesWithEdgeCount.Add(exterior, count + 1);
                    }
                    else
                        facesWithEdgeCount.Add(exterior, 1);
                }
                if (interior != null)
                {
                    if (facesWithEdgeCount.ContainsKey(interior))
                    {
                        int count = facesWithEdgeCount[interior];
                        bool remove = facesWithEdgeCount.Remove(interior);

                        facesWithEdgeCount.Add(interior, count - 1);
                    }
                    else
                        facesWithEdgeCount.Add(interior, -1);
                }
            }
            HashSet<IwFace> stagingVolumeFaces = new HashSet<IwFace>();
            foreach (KeyValuePair<IwFace, int> kvp in facesWithEdgeCount)
            {
                int count = kvp.Value;
                IwFace face = kvp.Key;
                if (count > 0)
                    stagingVolumeFaces.Add(face);
            }

            // Neighbours are collected in a separate set and added after the loop, since a HashSet
            // cannot change while it is being enumerated.
            HashSet<IwFace> circlingFaces = new HashSet<IwFace>();

            foreach (IwFace face in stagingVolumeFaces)
            {
                foreach (IwEdgeuse eu in face.GetUpwardEdgesuses())
                {
                    IwEdge edge = eu.Edge;
                    if (!edge.IsManifold())
                        continue;

                    if (edgeToOrigEdgeMap.ContainsKey(edge))
                        continue;

                    IwFace other = eu.Radial.Face;
                    if (other == null)
                        continue;
                    if (stagingVolumeFaces.Contains(other))
                        continue;
                    circlingFaces.Add(other);
                }
            }
            foreach (IwFace face in circlingFaces)
            {
                stagingVolumeFaces.Add(face);
            }
            // A face is dropped if any manifold unmapped edge leads outside the grown set.
            // Removals happen only after every face is tested, so one removal does not change
            // another face's test.
            IwTArray<IwFace> removeFaces = new IwTArray<IwFace>();
            foreach (IwFace face in stagingVolumeFaces)
            {
                IwTArray<IwEdgeuse> volumeEdgeuses = face.GetUpwardEdgesuses();
                bool foundOne = false;
                foreach (IwEdgeuse eu in volumeEdgeuses)
                {
                    IwEdge edge = eu.Edge;
                    if (!edge.IsManifold())
                        continue;

                    if (edgeToOrigEdgeMap.ContainsKey(edge))
                        continue;

                    IwEdgeuse eu2 = eu.Radial;
                    if (eu2 == null)
                        continue;
                    IwFace other = eu2.Face;



                    if (stagingVolumeFaces.Contains(other))
                        continue;

                    foundOne = true;
                    break;
                }
                if (foundOne)
                    removeFaces.Add(face);
            }
            foreach (IwFace face in removeFaces)
            {
                bool removeIt = stagingVolumeFaces.Remove(face);
            }
            foreach (IwFace face in stagingVolumeFaces)
            {
                rInteriorFaces.Add(face);
            }
            return IwStatus.Success;
        }
        /// <summary>
        /// Seeds come from EdgesWedgeHelper. For each mapped pair, the original edge's first
        /// edgeuse gives a binormal at the point nearest the coincident edge's midpoint, and the
        /// face of the returned edgeuse becomes a seed. A flood fill then adds every face that
        /// shares an unmapped edge. Each face appears once in the result, with seeds first in seed
        /// order.
        /// </summary>
        public IwStatus FindInteriorFaces(Dictionary<IwEdge, IwEdge> edgeToOrigEdgeMap, IwTArray<IwFace> rInteriorFaces)
        {
            rInteriorFaces.ReSet();

            IwTArray<IwFace> accumulatedInteriorCoincidentFaces = IwFace.Bin.RecycleArray();
            IwTArray<IwEdgeuse> edgeuses = new IwTArray<IwEdgeuse>();
            foreach (KeyValuePair<IwEdge, IwEdge> kvp in edgeToOrigEdgeMap)
            {
                IwEdge edge = kvp.Value;
                IwEdge coincidentEdge = kvp.Key;
                edge.GetEdgeuses(edgeuses);
                // A coincident edge whose sample does not project onto the original edge
                // contributes no seed.
                coincidentEdge.EvaluatePoint(0.5, out IwVector3d midPoint);
                edge.ClosestPoint(midPoint, out bool found, out double param, out double dist);
                if (found)
                {
                    edgeuses[0].EvaluateBinormal(param, true, out IwVector3d surfNormal, out IwVector3d binormal);

                    IwEdgeuse pickedOne = null;
                    IwStatus status = EdgesWedgeHelper(binormal, coincidentEdge, out pickedOne);
                    if (pickedOne != null)
                        accumulatedInteriorCoincidentFaces.AddUnique(pickedOne.Face);
                }
            }
            int caiCount = accumulatedInteriorCoincidentFaces.Size;
            // workSet marks faces when they are queued, so no face is listed or expanded twice.
            HashSet<IwFace> workSet = new HashSet<IwFace>();
            IwTArray<IwFace> workArray = IwFace.Bin.RecycleArray();
            for (int ii = 0; ii < caiCount; ii++)
            {
                IwFace face = accumulatedInteriorCoincidentFaces[ii];

                if (workSet.Contains(face))
                    continue;

                bool ignore = workSet.Add(face);
                workArray.Add(face);
                rInteriorFaces.Add(face);
            }
            IwTArray<IwEdgeuse> workEdgeuses = IwEdgeuse.Bin.RecycleArray();
            IwTArray<IwEdge> workEdges = IwEdge.Bin.RecycleArray();

            bool isDone = false;
            // Faces are popped from the end, giving a depth-first fill. The loop ends when
            // workArray is empty.
            while (!isDone)
            {
                if (workArray.Size == 0)
                    break;
                IwFace startFace = workArray.LastElement;
                workArray.RemoveLast();
                startFace.GetEdges(workEdges);
                int edgeCount = workEdges.Size;
                for (int ii = 0; ii < edgeCount; ii++)
                {
                    IwEdge edge = workEdges[ii];

                    // Mapped edges form the boundary, and the fill never crosses them.
                    if (edgeToOrigEdgeMap.ContainsKey(edge))
                        continue;


                    edge.GetEdgeuses(workEdgeuses);

                    int edgeUseCount = workEdgeuses.Size;
                    for (int jj = 0; jj < edgeUseCount; jj++)
                    {
                        IwEdgeuse edgeUse = workEdgeuses[jj];
                        // Every other face at the edge is a candidate, including faces at
                        // non-manifold edges.
                        if (edgeUse.Face == startFace)
                            continue;
                        IwFace candidateFace = edgeUse.Face;
                        if (workSet.Contains(candidateFace))
                            continue;
                        bool ignore = workSet.Add(candidateFace);
                        workArray.Add(candidateFace);

                        rInteriorFaces.Add(candidateFace);
                    }
                }


            }
            return IwStatus.Success;
        }
        /// <summary>
        /// Runs the merge step and then the fill. rCoinFaces is cleared first, so it stays empty if
        /// the merge step reports failure, and either failure returns Error.
        /// </summary>
        public IwStatus FindCoincidentFacesFromEdges(IwTArray<IwEdge> Edges, IwTArray<IwFace> rCoinFaces)
        {
            rCoinFaces.ReSet();
            Dictionary<IwEdge, IwEdge> edgeToOrigEdgeMap = new Dictionary<IwEdge, IwEdge>();

            if (MergeCoincidentEdgeToBrep(Edges, edgeToOrigEdgeMap) != IwStatus.Success)
                return IwStatus.Error;

            if (FindInteriorFaces(edgeToOrigEdgeMap, rCoinFaces) != IwStatus.Success)
                    return IwStatus.Error;


            return IwStatus.Success;
        }
    }
}

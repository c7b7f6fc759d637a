/*
 * Keeps one operand's state for a boolean operation between two breps: the operand (OrigBrep), a
 * scratch brep of wire edges made from intersection-curve intervals (TempBrep), the two maps
 * between those edges and their intervals, and the face subsets to delete. Temp edges are grouped
 * by originating surface and inserted into the faces of OrigBrep, and their point classes are
 * rewritten to name brep vertexuses and edges. Each interval's MateInterval belongs to the record
 * of the other operand, so several steps read or write both records. ClassifyOnFaces then fills
 * the inside and outside sets, BuildSubsetsAndMergeMaps deletes the dropped faces, and MergeWith
 * moves the other operand's surfaces over and sews coincident edges.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.BrepOperations
{
    public partial class IwBrepMergeInfo : IwAObject
    {
        /// <summary>
        /// The operand brep whose faces are split, classified and deleted. Dispose disposes it with
        /// this record, and MergeWith disposes the other record's one after taking its surfaces.
        /// </summary>
        private IwBrep origBrep = null;
        /// <summary>
        /// Scratch brep that holds one wire edge per kept curve interval, each made in its infinite
        /// region by MakeWireEdgeForInterval. Its edges are the keys of EdgeGetInterval.
        /// </summary>
        private IwBrep tempBrep = null;
        /// <summary>
        /// Faces of OrigBrep that ClassifyOnFaces places inside the other operand;
        /// DeleteInsideFaces hands this set to DeleteFacesAdvanced. Because it is a set, a face
        /// reached by several flood fills is listed once.
        /// </summary>
        private readonly HashSet<IwFace> insideFaces = new HashSet<IwFace>();
        private readonly HashSet<IwFace> outsideFaces = new HashSet<IwFace>();
        /// <summary>
        /// Maps a faceuse of OrigBrep to the coincident faceuse of the other operand. The first
        /// pairing found is kept; a later, different pairing for the same faceuse reaches an
        /// assertion in ClassifyOnFaces.
        /// </summary>
        private readonly Dictionary<IwFaceuse, IwFaceuse> onFacesMyFaceToOtherMap = new Dictionary<IwFaceuse, IwFaceuse>();
        /// <summary>
        /// For each surface of OrigBrep, true when the first face met on it has its upward faceuse
        /// in a shell of a void region. ClassifySurfaces fills it and never overwrites an entry.
        /// </summary>
        private Dictionary<IwSurface, bool> outSideSurface = new Dictionary<IwSurface, bool>();
        /// <summary>
        /// Maps the curve of an edge split by UnsewSingleFace to the copy given to the new edge.
        /// ResewUnsewnCurves joins the owners of each pair again and keeps the key's edge.
        /// </summary>
        private Dictionary<IwCurve, IwCurve> unSewnCurves = new Dictionary<IwCurve, IwCurve>();
        /// <summary>
        /// Maps each temp edge to the curve interval it was made from. The dictionary indexer
        /// throws for a missing key, so every edge returned by TempBrep.GetEdges must stay in here;
        /// the deleting methods remove the map entries and the wire edge together.
        /// </summary>
        private Dictionary<IwEdge, IwCurveInterval> edgeGetInterval = new Dictionary<IwEdge, IwCurveInterval>();
        /// <summary>
        /// Inverse of EdgeGetInterval, kept in step with it wherever a temp edge is added or
        /// removed.
        /// </summary>
        private Dictionary<IwCurveInterval, IwEdge> intervalGetEdge = new Dictionary<IwCurveInterval, IwEdge>();
        /// <summary>
        /// The intersection curves with their intervals; Dispose disposes their contents.
        /// </summary>
        private IwTArray<IwCurveClass> curveClasses = new IwTArray<IwCurveClass>();
        /// <summary>
        /// Surfaces whose faces UnsewIntersectedFaces unsews.
        /// </summary>
        private HashSet<IwSurface> intersectedSurfaces = new HashSet<IwSurface>();
        /// <summary>
        /// One group per originating surface, built and sorted by BuildSurfaceIntervals;
        /// InsertSurfaceIntervals works through the groups in that order.
        /// </summary>
        private IwTArray<IwSurfaceIntervals> surfaceIntervals = new IwTArray<IwSurfaceIntervals>();
        /// <summary>
        /// Vertex loops left in faces by the curve insertion (DetermineSeveredVertexuses); their
        /// vertices are deleted when the subsets are built.
        /// </summary>
        private readonly HashSet<IwVertexuse> severedVertexuses = new HashSet<IwVertexuse>();
        /// <summary>
        /// The merge maps of closed (cylindrical or conical) surfaces: the faces on each such
        /// surface, the duplicate lamina edges on them (merged edge to surviving edge) and the
        /// end vertices of those duplicates (merged vertex to surviving vertex).
        /// </summary>
        private readonly Dictionary<IwSurface, IwTArray<IwFace>> mergeFaceMap = new Dictionary<IwSurface, IwTArray<IwFace>>();
        private readonly Dictionary<IwEdge, IwEdge> mergeEdgeMap = new Dictionary<IwEdge, IwEdge>();
        private readonly Dictionary<IwVertex, IwVertex> mergeVertexMap = new Dictionary<IwVertex, IwVertex>();

        public IwBrepMergeInfo()
        {
        }

        internal IwBrep OrigBrep
        {
            get => origBrep;
            set => origBrep = value;
        }

        internal IwBrep TempBrep
        {
            get => tempBrep;
            set => tempBrep = value;
        }

        internal HashSet<IwFace> InsideFaces => insideFaces;

        internal HashSet<IwFace> OutsideFaces => outsideFaces;

        internal Dictionary<IwFaceuse, IwFaceuse> OnFacesMyFaceToOtherMap => onFacesMyFaceToOtherMap;

        internal Dictionary<IwSurface, bool> OutSideSurface
        {
            get => outSideSurface;
            set => outSideSurface = value;
        }

        internal Dictionary<IwCurve, IwCurve> UnSewnCurves
        {
            get => unSewnCurves;
            set => unSewnCurves = value;
        }

        internal Dictionary<IwEdge, IwCurveInterval> EdgeGetInterval
        {
            get => edgeGetInterval;
            set => edgeGetInterval = value;
        }

        internal Dictionary<IwCurveInterval, IwEdge> IntervalGetEdge
        {
            get => intervalGetEdge;
            set => intervalGetEdge = value;
        }

        internal IwTArray<IwCurveClass> CurveClasses
        {
            get => curveClasses;
            set => curveClasses = value;
        }

        internal HashSet<IwSurface> IntersectedSurfaces
        {
            get => intersectedSurfaces;
            set => intersectedSurfaces = value;
        }

        internal IwTArray<IwSurfaceIntervals> SurfaceIntervals
        {
            get => surfaceIntervals;
            set => surfaceIntervals = value;
        }

        /// <summary>
        /// The body runs only on the first call. With disposing true it disposes the contents of
        /// the interval and curve containers and nulls both properties, then disposes both breps.
        /// Afterwards SurfaceIntervals and CurveClasses are null, while TempBrep and OrigBrep still
        /// refer to the disposed breps.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (IsDisposed == false)
            {
                if (disposing)
                {
                    SurfaceIntervals.DisposeContents();
                    SurfaceIntervals = null;
                    CurveClasses.DisposeContents();
                    CurveClasses = null;
                    if (TempBrep != null)
                    {
                        TempBrep.Dispose();
                    }

                    if (OrigBrep != null)
                    {
                        OrigBrep.Dispose();
                    }
                }
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Draws the record with Gfx. Type 0 draws the temp edges in black and colours each temp
        /// vertex by how many edges GetEdges reports for it: green for none, red for one, blue for
        /// two, cyan for more. Type 1 draws the curve classes. Any other value draws nothing but
        /// still calls Gfx.Show.
        /// </summary>
        public void Draw(int type = 0)
        {
            if (type == 0)
            {
                Gfx.Black();
                IwTArray<IwEdge> edges = TempBrep.GetEdges();
                IwTArray<IwVertex> vertices = TempBrep.GetVertices();
                foreach (IwEdge t in edges)
                {
                    t.Draw();
                }

                IwTArray<IwEdge> ia = new IwTArray<IwEdge>();
                foreach (IwVertex v in vertices)
                {
                    v.GetEdges(ia);
                    if (ia.Size == 0)
                    {
                        Gfx.Green();
                    }
                    else if (ia.Size == 1)
                    {
                        Gfx.Red();
                    }
                    else if (ia.Size == 2)
                    {
                        Gfx.Blue();
                    }
                    else if (ia.Size > 2)
                    {
                        Gfx.Cyan();
                    }

                    v.Point.Draw();
                }
            }

            if (type == 1)
            {
                foreach (IwCurveClass cc in CurveClasses)
                {
                    cc.Draw();
                }
            }

            Gfx.Show(false);
        }

        public void DrawAndShow()
        {
            // Draw already ends with Gfx.Show(false), so this path calls Show twice.
            Draw(1);
            Gfx.Show(false);
        }

        /// <summary>
        /// Moves every vertexuse of vb onto va and then disposes vb. va is the vertex that
        /// survives, so anything still holding vb must be redirected first. Passing the same vertex
        /// twice does nothing.
        /// </summary>
        internal void MergeVertices(IwVertex va, IwVertex vb)
        {
            if (ReferenceEquals(vb, va))
            {
                return;
            }

            double dist = vb.Point.DistanceBetween(va.Point);
            // The tolerance check runs only when the gap exceeds a relative noise level; with
            // MaxDimension 100 that level is 1e-10. A gap above va's tolerance only raises an
            // assertion message, and the merge still goes ahead.
            if (dist > 1e-12 * vb.Point.MaxDimension)
            {
                if (dist > va.Tolerance)
                {
                    IwAssert.Message("Merging vertices that are not within tolerance");
                }
            }
            IwTArray<IwVertexuse> ta = new IwTArray<IwVertexuse>();
            vb.GetVertexuses(ta);
            foreach (IwVertexuse v in ta)
            {
                vb.Remove(v);
                va.PostInsert(v);
            }

            vb.Dispose();
        }

        /// <summary>
        /// Moves e2's two edgeuses into e1's radial list, merges e2's end vertices into e1's and
        /// disposes e2. Only e2's primary edgeuse and its mate are moved, so e2 is expected to
        /// carry just that pair.
        /// </summary>
        internal void MergeEdges(IwEdge e1, IwEdge e2)
        {
            IwEdgeuse eu11 = e1.PrimaryEdgeuse;
            IwEdgeuse eu12 = eu11.Mate;

            IwEdgeuse eu21 = e2.PrimaryEdgeuse;
            IwEdgeuse eu22 = eu21.Mate;

            // Swaps the pair so that eu21 runs the same way as eu11. eu21 then starts where eu11
            // starts and eu22 where eu12 starts, which is the pairing the two MergeVertices calls
            // use.
            if (eu21.Orientation != eu11.Orientation)
            {
                (eu21, eu22) = (eu22, eu21);
            }

            e2.Remove(eu21);
            e2.Remove(eu22);
            // eu21 goes directly after eu12 and eu22 after eu21. When e1 held only its own pair,
            // the list reads eu11, eu12, eu21, eu22.
            e1.InsertAfter(eu21, eu12);
            e1.InsertAfter(eu22, eu21);

            // e1's vertices survive and take over the vertexuses of e2's vertices, which are
            // disposed.
            MergeVertices(eu11.Vertexuse.Vertex, eu21.Vertexuse.Vertex);
            MergeVertices(eu12.Vertexuse.Vertex, eu22.Vertexuse.Vertex);

            e2.Dispose();
        }

        /// <summary>
        /// Finds the edge among overlaps that matches e1. Only the first overlap whose interval
        /// contains e1's middle parameter is tested, and the result is that edge or null; later
        /// overlaps are never tried once one contains the parameter.
        /// </summary>
        internal IwEdge FindMatchingEdge(IwEdge e1, IwTArray<IwEdge> overlaps)
        {
            e1.EvaluatePoint(0.0, out IwVector3d s1);
            e1.EvaluatePoint(1.0, out IwVector3d e1Point);

            // e1's parameter at the middle of its interval. With interval [0, 2] this is 1, so an
            // overlap with interval [0.5, 1.5] would be the one tested.
            double midParam = e1.Interval.Evaluate(0.5);

            foreach (IwEdge e2 in overlaps)
            {
                if (e2.Interval.ContainsValue(midParam))
                {
                    e2.EvaluatePoint(0.0, out IwVector3d s2);
                    e2.EvaluatePoint(1.0, out IwVector3d e2Point);
                    // The same-direction pairing is tried first, comparing end to end. If the
                    // starts are farther apart than e1's start-vertex tolerance, the reversed
                    // pairing is tried: e2's start must lie at e1's end, and endDist becomes the
                    // gap from e2's end to e1's start. Example: e1 runs A to B and e2 runs B to A.
                    // s2 is far from s1 but lies at e1Point, endDist is |A − A| = 0, and e2 is
                    // returned.
                    double endDist = e2Point.DistanceBetween(e1Point);
                    if (s2.DistanceBetween(s1) > e1.Vertex.Tolerance)
                    {
                        endDist = e2Point.DistanceBetween(s1);
                        if (s2.DistanceBetween(e1Point) > e1.Vertex.Tolerance)
                        {
                            return null;
                        }
                    }

                    // The end gap is checked against the tolerance of e1's other vertex, whichever
                    // pairing was used.
                    if (endDist > e1.GetOtherVertex(e1.Vertex).Tolerance)
                    {
                        return null;
                    }

                    return e2;
                }
            }

            return null;
        }

        internal void DeleteInsideFaces()
        {
            OrigBrep.DeleteFacesAdvanced(InsideFaces, true);
        }

        internal void DeleteOutsideFaces()
        {
            OrigBrep.DeleteFacesAdvanced(OutsideFaces, true);
        }

        /// <summary>
        /// Folds the other operand into this one after both have been trimmed. When this returns,
        /// other.OrigBrep refers to a disposed brep.
        /// </summary>
        internal void MergeWith(IwBrepMergeInfo other, IwBooleanOperationType type)
        {
            OrigBrep.CleanupAllSurfacesArray();
            other.OrigBrep.CleanupAllSurfacesArray();

            // The other array is emptied after the append, so its surfaces are listed only in this
            // brep's array when other.OrigBrep is disposed at the end.
            OrigBrep.m_allSurfaces.Append(other.OrigBrep.m_allSurfaces);
            other.OrigBrep.m_allSurfaces.ReSet();

            OrigBrep.FinishParallelProcessing(type);

            // Sewing runs after FinishParallelProcessing and uses this record's temp edges, whose
            // interval pairs name one brep edge from each operand.
            SewCoincidentEdges();

            other.OrigBrep.Dispose();
        }

        /// <summary>
        /// For each remaining temp edge, takes the brep edge under its interval (e1, in this
        /// operand) and the one under the mate interval (e2, in the other operand). When both have
        /// at most two edgeuses, they become one edge: end vertices are merged, e2's edgeuses move
        /// onto e1, and e2 is disposed. Temp edges whose classes are not edges reach the assertions
        /// and are skipped.
        /// </summary>
        internal void SewCoincidentEdges()
        {
            foreach (IwEdge e in TempBrep.GetEdges())
            {
                IwCurveInterval ci1 = EdgeGetInterval[e];
                IwCurveInterval ci2 = ci1.MateInterval;

                IwEdge e1 = ci1.MidPointClass.ObjectUsed as IwEdge;
                IwEdge e2 = ci2.MidPointClass.ObjectUsed as IwEdge;

                if (e1 == null)
                {
                    IwAssert.Fails();
                }

                if (e2 == null)
                {
                    IwAssert.Fails();
                }

                bool order = true;

                if (e1 != null && e2 != null)
                {
                    if (e1.ListCount <= 2)
                    {
                        if (e2.ListCount <= 2)
                        {
                            IwEdgeuse eu11 = e1.PrimaryEdgeuse;
                            IwEdgeuse eu12 = eu11.Mate;

                            IwEdgeuse eu21 = e2.PrimaryEdgeuse;
                            IwEdgeuse eu22 = eu21.Mate;

                            IwVertex va1 = eu11.Vertexuse.Vertex;
                            IwVertex vb1 = e1.GetOtherVertex(va1);

                            IwVertex va2 = eu21.Vertexuse.Vertex;
                            IwVertex vb2 = e2.GetOtherVertex(va2);

                            // When va1 is not yet shared with e2, the nearer of e2's ends decides
                            // the pairing. Example: va1 at (0,0,0), vb1 at (1,0,0), va2 at
                            // (1,0,0), vb2 at (0,0,0). Then ds1 = 1 and ds2 = 0, so the crosswise
                            // branch merges va1 with vb2 and vb1 with va2 and sets order to false.
                            if (!ReferenceEquals(va1, va2) && !ReferenceEquals(va1, vb2))
                            {
                                double ds1 = va1.Point.DistanceBetween(va2.Point);
                                double ds2 = va1.Point.DistanceBetween(vb2.Point);
                                if (ds1 < ds2)
                                {
                                    MergeVertices(va1, va2);
                                    MergeVertices(vb1, vb2);
                                }
                                else
                                {
                                    order = false;
                                    MergeVertices(va1, vb2);
                                    MergeVertices(vb1, va2);
                                }
                            }
                            else if (!ReferenceEquals(vb1, va2) && !ReferenceEquals(vb1, vb2))
                            {
                                double ds1 = vb1.Point.DistanceBetween(va2.Point);
                                double ds2 = vb1.Point.DistanceBetween(vb2.Point);
                                if (ds1 < ds2)
                                {
                                    order = false;
                                    MergeVertices(vb1, va2);
                                }
                                else
                                {
                                    MergeVertices(vb1, vb2);
                                }
                            }
                            else if (ReferenceEquals(va1, vb2) && !ReferenceEquals(va1, va2))
                            {
                                order = false;
                            }

                            // If both end vertices are already shared, no merge runs above, and
                            // order is false only when they are shared crosswise (not for a closed
                            // edge, whose ends are one vertex).
                            e2.Remove(eu21);
                            e2.Remove(eu22);

                            // With order true, eu21 goes after eu12 and eu22 after it. With order
                            // false, eu22 goes first, so the moved pair follows the vertex pairing
                            // that was chosen above.
                            if (order)
                            {
                                e1.InsertAfter(eu21, eu12);
                                e1.InsertAfter(eu22, eu21);
                            }
                            else
                            {
                                e1.InsertAfter(eu22, eu12);
                                e1.InsertAfter(eu21, eu22);
                            }

                            e2.Dispose();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Classifies faces of OrigBrep against the other operand, using temp edges that lie on
        /// edges of this brep. The parallel pass (OnFaceClassificationState.ClassifyEdgeRange) fills m_faceEdgeuses, m_sectorEdgeuses and m_coincidentFaceuses at matching
        /// indices. At each index, m_coincidentFaceuses holds the coincident faceuse on the other solid, or
        /// else m_sectorEdgeuses holds a faceuse that sets the inside or outside side.
        /// </summary>
        internal void ClassifyOnFaces(IwBooleanOperationType type, bool onFaceTypeIsStarter)
        {
            var state = new OnFaceClassificationState();
            state.m_mergeInfo = this;
            state.m_tempEdges = TempBrep.GetEdges();
            int tempEdgeCount = state.m_tempEdges.Size;
            // With no temp edges nothing is classified, and the inside set, outside set and
            // coincident map keep what they held.
            if (tempEdgeCount == 0)
            {
                return;
            }

            // Chunks are tempEdgeCount divided by the thread count, and at least 1. For example,
            // 10 edges on 4 threads give chunk size 2 and the ranges [0,2), [2,4), [4,6), [6,8),
            // [8,10); each range is one call to ClassifyEdgeRange.
            var rangePartitioner = Partitioner.Create(0, tempEdgeCount, Math.Max(1, tempEdgeCount / IwParallelBoolean.NumberOfThreadsToUse));
            state.m_faceEdgeuses = new IwTArray<IwEdgeuse>();
            state.m_sectorEdgeuses = new IwTArray<IwEdgeuse>();
            state.m_coincidentFaceuses = new IwTArray<IwFaceuse>();
            state.m_origFaces = OrigBrep.GetFaces();
            // UserIndex1 is set to each face's position in m_origFaces. The parallel pass uses this index
            // to enter each face once, so this must run before Parallel.ForEach.
            for (int i = 0; i < state.m_origFaces.Size; i++)
            {
                state.m_origFaces[i].UserIndex1 = i;
            }

            Parallel.ForEach(rangePartitioner, new Action<Tuple<int, int>>(state.ClassifyEdgeRange));
            // Collects the brep edges under every temp edge's middle class. They are the boundary
            // passed to CollectFacesWithHash, so each flood fill below stops at the intersection
            // curves. A temp edge whose middle class is neither Edge nor Edgeuse reaches the
            // assertion.
            var boundingEdges = new HashSet<IwTopology>();
            foreach (var tempEdge in state.m_tempEdges)
            {
                var pointClass = EdgeGetInterval[tempEdge].MidPointClass;
                IwEdge brepEdge = null;
                switch (pointClass.PointClass)
                {
                    case IwPointClassType.Edge:
                        brepEdge = pointClass.ObjectUsed as IwEdge;
                        break;
                    case IwPointClassType.Edgeuse:
                        brepEdge = (pointClass.ObjectUsed as IwEdgeuse).Edge;
                        break;
                }

                if (brepEdge != null)
                {
                    boundingEdges.Add(brepEdge);
                }
                else
                {
                    IwAssert.Fails();
                }
            }

            var tArray3 = new IwTArray<IwFace>();
            // The three arrays are appended together under one lock, so index k names the same
            // entered face in each of them.
            int size = state.m_faceEdgeuses.Size;
            for (int k = 0; k < size; k++)
            {
                // For a coincident face, the subset depends on the operation and on whether this
                // record is the starter, which BuildSubsetsAndMergeMaps classifies with true. Only
                // the face at this edgeuse is placed; no flood fill runs from it.
                if (state.m_coincidentFaceuses[k] != null)
                {
                    var faceuse2 = state.m_faceEdgeuses[k].Faceuse;
                    if (!OnFacesMyFaceToOtherMap.ContainsKey(faceuse2))
                    {
                        OnFacesMyFaceToOtherMap.Add(faceuse2, state.m_coincidentFaceuses[k]);
                        switch (type)
                        {
                            // Union: the non-starter's face is always inside. The starter's face
                            // is inside only when exactly one of the two shells belongs to a void
                            // region.
                            case IwBooleanOperationType.Union:
                                if (!onFaceTypeIsStarter)
                                {
                                    InsideFaces.Add(faceuse2.Face);
                                }
                                else if (faceuse2.Shell.Region.IsVoidRegion != state.m_coincidentFaceuses[k].Shell.Region.IsVoidRegion)
                                {
                                    InsideFaces.Add(faceuse2.Face);
                                }

                                break;
                            // Difference: the non-starter's face goes to the outside set. The
                            // starter's face goes to the inside set when both shells are void or
                            // neither is. For a difference, BuildSubsetsAndMergeMaps deletes the
                            // starter's inside set and the other's outside set, so both faces of
                            // such a pair are removed.
                            case IwBooleanOperationType.Difference:
                                if (!onFaceTypeIsStarter)
                                {
                                    OutsideFaces.Add(faceuse2.Face);
                                }
                                else if (faceuse2.Shell.Region.IsVoidRegion == state.m_coincidentFaceuses[k].Shell.Region.IsVoidRegion)
                                {
                                    InsideFaces.Add(faceuse2.Face);
                                }

                                break;
                            // Intersection: the non-starter's face is outside, and the starter's
                            // face is outside only when exactly one of the two shells is void.
                            // Operation types with no case here only record the pair in the map.
                            case IwBooleanOperationType.Intersection:
                                if (!onFaceTypeIsStarter)
                                {
                                    OutsideFaces.Add(faceuse2.Face);
                                }
                                else if (faceuse2.Shell.Region.IsVoidRegion != state.m_coincidentFaceuses[k].Shell.Region.IsVoidRegion)
                                {
                                    OutsideFaces.Add(faceuse2.Face);
                                }

                                break;
                        }
                    }
                    else if (!ReferenceEquals(OnFacesMyFaceToOtherMap[faceuse2], state.m_coincidentFaceuses[k]))
                    {
                        IwAssert.Fails();
                    }
                }
                else if (state.m_sectorEdgeuses[k] != null)
                {
                    if (state.m_sectorEdgeuses[k].Faceuse.Shell.Region.IsVoidRegion)
                    {
                        tArray3.ReSet();
                        IwTopologyTraverser.CollectFacesWithHash(state.m_faceEdgeuses[k].Face, boundingEdges, tArray3);
                        foreach (var outsideFace in tArray3)
                        {
                            OutsideFaces.Add(outsideFace);
                        }
                    }
                    else
                    {
                        tArray3.ReSet();
                        IwTopologyTraverser.CollectFacesWithHash(state.m_faceEdgeuses[k].Face, boundingEdges, tArray3);
                        foreach (var insideFace in tArray3)
                        {
                            InsideFaces.Add(insideFace);
                        }
                    }
                }
                else
                {
                    IwAssert.Fails();
                }
            }
        }

        /// <summary>
        /// Joins each edge split by UnsewSingleFace with its copy. Plain edges are merged directly.
        /// When both sides are IwCEdge, their sub-edges (m_pEdges) are matched one-to-one by
        /// FindMatchingEdge. Any other combination, a count mismatch or a failed match reaches the
        /// assertion.
        /// </summary>
        internal void ResewUnsewnCurves()
        {
            foreach (var unSewnCurve in UnSewnCurves)
            {
                IwCurve key = unSewnCurve.Key;
                IwCurve value = unSewnCurve.Value;
                // The key curve is still owned by the original edge and the value curve by the
                // edge UnsewSingleFace split off. MergeEdges therefore keeps the original edge and
                // disposes the split one.
                IwEdge keyEdge = key.Owner as IwEdge;
                IwEdge valueEdge = value.Owner as IwEdge;
                IwCEdge keyCEdge = keyEdge as IwCEdge;
                IwCEdge valueCEdge = valueEdge as IwCEdge;
                // When neither edge is an IwCEdge, the plain pair is merged straight away.
                if (keyCEdge == null && valueCEdge == null)
                {
                    MergeEdges(keyEdge, valueEdge);
                    continue;
                }

                if (keyCEdge != null && valueCEdge != null)
                {
                    IwTArray<IwEdge> keySubEdges = keyCEdge.m_pEdges;
                    IwTArray<IwEdge> valueSubEdges = valueCEdge.m_pEdges;
                    IwTArray<IwEdge> tArray = new IwTArray<IwEdge>();
                    // Sub-edges are matched in key order, and the search stops at the first
                    // sub-edge with no match. tArray therefore reaches keySubEdges.Size only when
                    // every sub-edge matched, and tArray[i] is then the partner of keySubEdges[i].
                    if (keySubEdges.Size == valueSubEdges.Size)
                    {
                        foreach (IwEdge subEdge in keySubEdges)
                        {
                            IwEdge matchingEdge = FindMatchingEdge(subEdge, valueSubEdges);
                            if (matchingEdge != null)
                            {
                                tArray.Add(matchingEdge);
                                continue;
                            }

                            break;
                        }

                        if (keySubEdges.Size == tArray.Size)
                        {
                            for (int i = 0; i < keySubEdges.Size; i++)
                            {
                                IwEdge keptEdge = keySubEdges[i];
                                IwEdge disposedEdge = tArray[i];
                                MergeEdges(keptEdge, disposedEdge);
                            }

                            continue;
                        }
                    }
                }

                // Reached for a mixed pair, for unequal sub-edge counts or for an incomplete
                // match; the pair stays unsewn.
                IwAssert.Fails("Unable to link cedges.");
            }
        }

        /// <summary>
        /// Inserts a group of connected temp edges into faces of OrigBrep in repeated passes,
        /// stopping when a pass inserts nothing. An edge is ready when one of its ends lies on an
        /// existing vertexuse or edgeuse, or, failing both, when its middle lies in a face. Each
        /// insertion copies its new end classes to neighbouring temp edges, which can make them
        /// ready in a later pass. Example: edges listed C, B, A, where only A starts on an edgeuse
        /// and neither B nor C has its middle in a face. Pass 1 inserts A, pass 2 inserts B, pass 3
        /// inserts C, and pass 4 inserts nothing, which ends the loop.
        /// </summary>
        internal void InsertEdges(IwTArray<IwEdge> edges)
        {
            if (edges.Size == 0)
            {
                return;
            }

            // Each edge is inserted at most once. An edge that never becomes ready is left out
            // without any assertion.
            HashSet<IwEdge> insertedEdges = new HashSet<IwEdge>();
            bool insertedAny;
            do
            {
                insertedAny = false;
                foreach (IwEdge edge in edges)
                {
                    if (insertedEdges.Contains(edge))
                    {
                        continue;
                    }

                    IwCurveInterval edgeInterval = EdgeGetInterval[edge];
                    var canInsert = false;
                    switch (edgeInterval.StartPointClass.PointClass)
                    {
                        case IwPointClassType.Vertexuse:
                        case IwPointClassType.Edgeuse:
                            canInsert = true;
                            break;
                        default:
                        {
                            switch (edgeInterval.EndPointClass.PointClass)
                            {
                                case IwPointClassType.Edgeuse:
                                case IwPointClassType.Vertexuse:
                                    canInsert = true;
                                    break;
                                default:
                                {
                                    if (edgeInterval.MidPointClass.PointClass == IwPointClassType.Face)
                                    {
                                        canInsert = true;
                                    }

                                    break;
                                }
                            }

                            break;
                        }
                    }

                    if (canInsert)
                    {
                        insertedAny = true;
                        insertedEdges.Add(edge);
                        InsertEdge(edge);
                        PropagatePointClasses(edge);
                    }
                }
            } while (insertedAny);
        }

        /// <summary>
        /// Takes the start and end classes that InsertEdge left on this temp edge's interval and
        /// hands them to the other temp edges that meet it at a temp vertex and come from the same
        /// originating surface. Those neighbours then join the same brep vertex when they are
        /// inserted. A neighbour whose edgeuse at the vertex has the same orientation gets its
        /// start class set; any other gets its end class set.
        /// </summary>
        internal void PropagatePointClasses(IwEdge edge)
        {
            IwCurveInterval ci = EdgeGetInterval[edge];
            IwPointClass startPointClass = ci.StartPointClass;
            IwPointClass endPointClass = ci.EndPointClass;
            IwVertex vertex = edge.Vertex;
            IwVertex otherVertex = edge.GetOtherVertex(vertex);
            IwSurface originSurface = GetOriginatingSurface(edge);
            IwTArray<IwEdgeuse> surfaceEdgeuses = new IwTArray<IwEdgeuse>();
            CollectEdgeusesOnSurface(vertex, originSurface, surfaceEdgeuses);
            foreach (IwEdgeuse current in surfaceEdgeuses)
            {
                if (ReferenceEquals(current.Edge, edge))
                {
                    continue;
                }

                IwCurveInterval startSideInterval = EdgeGetInterval[current.Edge];
                if (current.Orientation == IwOrientationType.SameOrientation)
                {
                    startSideInterval.StartPointClass = startPointClass;
                }
                else
                {
                    startSideInterval.EndPointClass = startPointClass;
                }
            }

            // The end side repeats this with the other vertex and the end class.
            // CollectEdgeusesOnSurface empties the array before refilling it.
            CollectEdgeusesOnSurface(otherVertex, originSurface, surfaceEdgeuses);
            foreach (IwEdgeuse endSideEdgeuse in surfaceEdgeuses)
            {
                if (ReferenceEquals(endSideEdgeuse.Edge, edge))
                {
                    continue;
                }

                IwCurveInterval endSideInterval = EdgeGetInterval[endSideEdgeuse.Edge];
                if (endSideEdgeuse.Orientation == IwOrientationType.SameOrientation)
                {
                    endSideInterval.StartPointClass = endPointClass;
                }
                else
                {
                    endSideInterval.EndPointClass = endPointClass;
                }
            }
        }

        /// <summary>
        /// Handles a point class on an edgeuse whose edge interval does not contain the class's
        /// curve parameter. The class moves to the sub-edge of the owning IwCEdge that does contain
        /// the parameter, keeping the same surface, faceuse orientation and edgeuse orientation.
        /// Example: sub-edges with intervals [0,1] and [1,2], and parameter 1.5 on the first one,
        /// so the class moves to the matching edgeuse of the second. If no sub-edge contains the
        /// parameter, the class is left as it was. pc is a ref to the interval's own field.
        /// </summary>
        private void UpdateEdgeuseFromCEdge(ref IwPointClass pc)
        {
            double parameter = pc.CrvParameter;
            IwEdgeuse iwEdgeuse = pc.ObjectUsed as IwEdgeuse;
            if (iwEdgeuse.Edge.Interval.ContainsValue(parameter))
            {
                return;
            }

            IwSurface surface = iwEdgeuse.Face.Surface;
            IwOrientationType orientation = iwEdgeuse.Faceuse.Orientation;
            IwCEdge iwCEdge = iwEdgeuse.Edge.Curve.Owner as IwCEdge;

            if (iwCEdge == null)
            {
                IwAssert.Fails();
            }

            foreach (IwEdge edge in iwCEdge.m_pEdges)
            {
                if (edge.Interval.ContainsValue(parameter))
                {
                    IwEdgeuse sideEdgeuse = edge.GetOrientedEdgeuseOfSurfaceSide(surface, orientation, iwEdgeuse.Orientation);
                    if (sideEdgeuse == null)
                    {
                        IwAssert.Fails();
                    }

                    pc.ObjectUsed = sideEdgeuse;
                    return;
                }
            }
        }

        /// <summary>
        /// Sets an interval's middle class to the brep edge under it, with class Edge. When that
        /// edge's middle is farther than its tolerance from the curve's middle and the edge's curve
        /// belongs to an IwCEdge, the sub-edge with the nearest middle is used instead. For an edge
        /// that is not in an IwCEdge, the class is left unchanged.
        /// </summary>
        private void SnapMidPointClassToEdge(IwCurveInterval ci, IwCurve curve)
        {
            curve.EvaluatePoint(ci.Interval.Evaluate(0.5), out IwVector3d point);
            IwEdge iwEdge = ci.MidPointClass.ObjectUsed as IwEdge;
            if (ci.MidPointClass.PointClass == IwPointClassType.Edgeuse)
            {
                iwEdge = (ci.MidPointClass.ObjectUsed as IwEdgeuse).Edge;
            }
            else if (ci.MidPointClass.PointClass == IwPointClassType.Edge)
            {
                iwEdge = ci.MidPointClass.ObjectUsed as IwEdge;
            }

            if (iwEdge != null)
            {
                iwEdge.EvaluatePoint(0.5, out IwVector3d edgePoint);
                // Example: the interval's middle is at x = 0.75 on an edge from 0 to 2 with a tiny
                // tolerance, and the edge's middle at 1 is 0.25 away. If that edge belongs to an
                // IwCEdge with sub-edges 0–1 and 1–2, their middles are 0.25 and 0.75 away, so the
                // first sub-edge is chosen.
                if (edgePoint.DistanceBetween(point) > iwEdge.Tolerance)
                {
                    IwCEdge iwCEdge = iwEdge.Curve.Owner as IwCEdge;
                    if (iwCEdge == null)
                    {
                        return;
                    }

                    // The starting value is larger than any distance computed below, so the first
                    // sub-edge with a smaller distance replaces it.
                    double bestDist = 1.7976931348623158e+307;
                    IwEdge nearestEdge = null;
                    foreach (var subEdge in iwCEdge.m_pEdges)
                    {
                        var candidate = subEdge;
                        candidate.EvaluatePoint(0.5, out var subEdgeMidPoint);
                        double dist = subEdgeMidPoint.DistanceBetween(point);
                        if (dist < bestDist)
                        {
                            nearestEdge = candidate;
                            bestDist = dist;
                        }
                    }

                    if (nearestEdge == null)
                    {
                        IwAssert.Fails();
                    }

                    ci.MidPointClass.ObjectUsed = nearestEdge;
                    ci.MidPointClass.PointClass = IwPointClassType.Edge;
                }
                else
                {
                    ci.MidPointClass.ObjectUsed = iwEdge;
                    ci.MidPointClass.PointClass = IwPointClassType.Edge;
                }
            }
            else
            {
                IwAssert.Fails();
            }
        }

        /// <summary>
        /// Inserts one temp edge into OrigBrep, and the order of the four steps matters. Ends on
        /// edgeuses are merged into their edges first. The sectors at vertexuse ends then fix which
        /// face the edge enters and hand that face to classes still Face or Unknown. Vertex loops
        /// are made next for ends that are still in a face, and only then is the edge made in the
        /// face.
        /// </summary>
        internal void InsertEdge(IwEdge edge)
        {
            IwCurveInterval ci = EdgeGetInterval[edge];
            MergeEdgeuseEndPoints(ci);
            FindVertexuseSectors(ci);
            MakeEndVertices(ci);
            MakeEdgeInFace(ci);
        }

        /// <summary>
        /// Only an interval whose middle lies in a face gets a new edge. Copies of the 3D curve
        /// and, when present, of the UV curve trimmed to the interval are passed to
        /// MakeEdgeInFaceWithVU together with the two end vertexuses. Afterwards the interval names
        /// the new edge's end vertexuses and the edge itself, which PropagatePointClasses and later
        /// steps read.
        /// </summary>
        internal void MakeEdgeInFace(IwCurveInterval ci)
        {
            var tempCClass = ci.OwningCurveClass;
            var cc = tempCClass.Curve;
            var extent = ci.Interval;
            if (ci.MidPointClass.PointClass == IwPointClassType.Face)
            {
                cc.Copy(out var auxCurveCopy);
                IwCurve ccUv = null;
                if (tempCClass.CurveUV != null)
                {
                    tempCClass.CurveUV.Copy(out ccUv);
                    IwExtent1d tempExt = extent;
                    ccUv.Trim(ref tempExt);
                }

                var iwFace = ci.MidPointClass.ObjectUsed as IwFace;
                // Both ends are expected to be vertexuses here, as the earlier steps of InsertEdge
                // leave them.
                var iwVertexuse = ci.StartPointClass.ObjectUsed as IwVertexuse;
                var iwVertexuse2 = ci.EndPointClass.ObjectUsed as IwVertexuse;

                iwFace.Brep.MakeEdgeInFaceWithVU(iwFace, iwVertexuse, iwVertexuse2, auxCurveCopy, ccUv, extent,
                    IwOrientationType.SameOrientation, tempCClass.Tolerance, true, out var iwEdge, out var loop,
                    out var face);
                ci.StartPointClass.ObjectUsed = iwEdge.Vertex.PrimaryVertexuse;
                ci.StartPointClass.PointClass = IwPointClassType.Vertexuse;
                ci.EndPointClass.ObjectUsed = iwEdge.GetOtherVertex(iwEdge.Vertex).PrimaryVertexuse;
                ci.EndPointClass.PointClass = IwPointClassType.Vertexuse;
                if (iwEdge != null)
                {
                    ci.MidPointClass.ObjectUsed = iwEdge;
                    ci.MidPointClass.PointClass = IwPointClassType.Edge;
                }
                else
                {
                    IwAssert.Fails();
                }
            }
        }

        /// <summary>
        /// An end that lies inside a face gets a new vertex loop in that face at the curve point,
        /// using interval Min for the start and Max for the end. The class then becomes that
        /// vertex's primary vertexuse.
        /// </summary>
        internal void MakeEndVertices(IwCurveInterval ci)
        {
            var cc = ci.OwningCurveClass.Curve;
            var extent = ci.Interval;
            if (ci.StartPointClass.PointClass == IwPointClassType.Face)
            {
                cc.EvaluatePoint(extent.Min, out IwVector3d point);
                var iwFace = ci.StartPointClass.ObjectUsed as IwFace;
                iwFace.Brep.MakeVertexLoop(iwFace, point, out var loop, out var iwVertex);

                ci.StartPointClass.PointClass = IwPointClassType.Vertexuse;
                ci.StartPointClass.ObjectUsed = iwVertex.PrimaryVertexuse;
            }

            if (ci.EndPointClass.PointClass == IwPointClassType.Face)
            {
                cc.EvaluatePoint(extent.Max, out IwVector3d point);
                var iwFace = ci.EndPointClass.ObjectUsed as IwFace;
                iwFace.Brep.MakeVertexLoop(iwFace, point, out var loop, out var iwVertex);

                ci.EndPointClass.PointClass = IwPointClassType.Vertexuse;
                ci.EndPointClass.ObjectUsed = iwVertex.PrimaryVertexuse;
            }
        }

        /// <summary>
        /// For ends on vertexuses, asks the face for the vertexuse sector the curve enters. The
        /// start leaves the vertex at interval Min with same orientation, and the end arrives at
        /// Max with opposite orientation. Both sectors must lie in one faceuse, or the assertion
        /// fires. That faceuse's face is then given to every class still marked Face or Unknown, so
        /// the edge and any free end go into the face the sectors belong to.
        /// </summary>
        internal void FindVertexuseSectors(IwCurveInterval ci)
        {
            var tempCClass = ci.OwningCurveClass;
            var cc = tempCClass.Curve;
            var ccUv = tempCClass.CurveUV;
            IwFaceuse tempFU = null;
            if (ci.StartPointClass.PointClass == IwPointClassType.Vertexuse)
            {
                var tempVU = ci.StartPointClass.ObjectUsed as IwVertexuse;
                tempVU.Faceuse.Face.FindVertexuseSectorOnSurfaceOfUpwardFaceuse(tempVU, cc, ccUv,
                    ci.Interval.Min, IwOrientationType.SameOrientation, tempCClass.Tolerance, true, out var tempVU2,
                    out _);
                if (tempVU2 != null)
                {
                    ci.StartPointClass.ObjectUsed = tempVU2;
                    tempFU = tempVU2.Faceuse;
                }
            }

            if (ci.EndPointClass.PointClass == IwPointClassType.Vertexuse)
            {
                var tempVU = ci.EndPointClass.ObjectUsed as IwVertexuse;
                tempVU.Faceuse.Face.FindVertexuseSectorOnSurfaceOfUpwardFaceuse(tempVU, cc, ccUv, ci.Interval.Max,
                    IwOrientationType.OppositeOrientation, tempCClass.Tolerance, true, out var tempVU2, out _);
                if (tempVU2 != null)
                {
                    ci.EndPointClass.ObjectUsed = tempVU2;
                    if (tempFU != null)
                    {
                        if (!ReferenceEquals(tempFU, tempVU2.Faceuse))
                        {
                            IwAssert.Fails();
                        }
                    }
                    else
                    {
                        tempFU = tempVU2.Faceuse;
                    }
                }
            }

            // Without a vertexuse end, the classes stay as they came.
            if (tempFU == null)
            {
                return;
            }

            if (ci.StartPointClass.PointClass == IwPointClassType.Face || ci.StartPointClass.PointClass == IwPointClassType.Unknown)
            {
                ci.StartPointClass.ObjectUsed = tempFU.Face;
                ci.StartPointClass.PointClass = IwPointClassType.Face;
            }

            if (ci.EndPointClass.PointClass == IwPointClassType.Face || ci.EndPointClass.PointClass == IwPointClassType.Unknown)
            {
                ci.EndPointClass.ObjectUsed = tempFU.Face;
                ci.EndPointClass.PointClass = IwPointClassType.Face;
            }

            if (ci.MidPointClass.PointClass == IwPointClassType.Face || ci.MidPointClass.PointClass == IwPointClassType.Unknown)
            {
                ci.MidPointClass.ObjectUsed = tempFU.Face;
                ci.MidPointClass.PointClass = IwPointClassType.Face;
            }
        }

        /// <summary>
        /// Ends on an edgeuse are first moved to the right IwCEdge sub-edge and then merged with
        /// that edge at the curve's point for that end, within the edge's tolerance. The middle
        /// class is only moved to the right sub-edge and is not merged.
        /// </summary>
        internal void MergeEdgeuseEndPoints(IwCurveInterval ci)
        {
            var curveEdges = new IwTArray<IwEdge>();

            var tempCClass = ci.OwningCurveClass;
            if (ci.StartPointClass.PointClass == IwPointClassType.Edgeuse)
            {
                UpdateEdgeuseFromCEdge(ref ci.StartPointClass);
                var iwEdgeuse = ci.StartPointClass.ObjectUsed as IwEdgeuse;
                tempCClass.Curve.EvaluatePoint(ci.Interval.Min, out IwVector3d point);
                ci.StartPointClass.Merge(point, iwEdgeuse.Edge.Tolerance, curveEdges, null);
            }

            if (ci.EndPointClass.PointClass == IwPointClassType.Edgeuse)
            {
                UpdateEdgeuseFromCEdge(ref ci.EndPointClass);
                var iwEdgeuse = ci.EndPointClass.ObjectUsed as IwEdgeuse;
                tempCClass.Curve.EvaluatePoint(ci.Interval.Max, out IwVector3d point);
                ci.EndPointClass.Merge(point, iwEdgeuse.Edge.Tolerance, curveEdges, null);
            }

            if (ci.MidPointClass.PointClass == IwPointClassType.Edgeuse)
            {
                UpdateEdgeuseFromCEdge(ref ci.MidPointClass);
            }
        }

        /// <summary>
        /// Inserts the closed temp-edge loops of one surface group. The middle of the first loop's
        /// last edge is classified on the face that owns the surface, and that class seeds one edge
        /// of every loop.
        /// </summary>
        internal void InsertLoops(IwTArray<IwTArray<IwEdge>> partialLoopTempEdges)
        {
            if (partialLoopTempEdges.Size == 0)
            {
                return;
            }

            var curveEdges = partialLoopTempEdges[0];
            if (curveEdges.Size == 0)
            {
                return;
            }

            // Only the first loop is classified, and the result is used for all loops of the
            // group, since they share the originating surface.
            var tempEdge = curveEdges.LastElement;
            tempEdge.EvaluatePoint(0.5, out var point);
            var tempSurface = GetOriginatingSurface(tempEdge).SurfaceOwner as IwFace;
            var pClass = EdgeGetInterval[tempEdge].StartPointClass;
            tempSurface.Point3DClassify(point, tempEdge.Tolerance, false, false, ref pClass);

            foreach (var edges in partialLoopTempEdges)
            {
                // Removes the last edge from the group's stored array and inserts it alone, with
                // start, middle and end all in the classified place. Its new vertexuses are then
                // handed to its neighbours, and InsertEdges places the rest of the loop from
                // there. If the classification is not Face, MakeEndVertices and MakeEdgeInFace
                // change nothing.
                var ed = edges.LastElement;
                edges.RemoveLast();
                var ci = EdgeGetInterval[ed];
                ci.StartPointClass = pClass;
                ci.MidPointClass = pClass;
                ci.EndPointClass = pClass;
                MakeEndVertices(ci);
                MakeEdgeInFace(ci);
                PropagatePointClasses(ed);
                InsertEdges(edges);
            }
        }

        /// <summary>
        /// For each face's upward loopuses whose child is an edgeuse, re-collects the edgeuses of
        /// that loopuse and of its other loopuse, starting from their children. A loopuse whose
        /// child is not an edgeuse is skipped.
        /// </summary>
        internal void CollectLoopEdgeuses()
        {
            IwTArray<IwLoopuse> tempLU = new IwTArray<IwLoopuse>();
            foreach (var tempF in OrigBrep.GetFaces())
            {
                tempF.GetUpwardLoopuses(tempLU);
                foreach (var loopuse in tempLU)
                {
                    var iwEdgeuse = loopuse.m_pChild as IwEdgeuse;
                    if (iwEdgeuse != null)
                    {
                        loopuse.CollectEdgeuses(iwEdgeuse);
                        var iwEdgeuse2 = loopuse.m_pOtherLoopuse.m_pChild as IwEdgeuse;
                        loopuse.m_pOtherLoopuse.CollectEdgeuses(iwEdgeuse2);
                    }
                }
            }
        }

        /// <summary>
        /// Works per surface group in the sorted order: partial groups come first, each as one
        /// InsertEdges call, and the closed loops follow through InsertLoops.
        /// </summary>
        internal void InsertSurfaceIntervals()
        {
            foreach (var item in SurfaceIntervals)
            {
                foreach (var partialLoopTempEdge in item.PartialLoopTempEdges)
                {
                    InsertEdges(partialLoopTempEdge);
                }

                if (item.ClosedLoopTempEdges.Size > 0)
                {
                    InsertLoops(item.ClosedLoopTempEdges);
                }
            }
        }

        internal IwSurface GetOriginatingSurface(IwEdge e)
        {
            IwCurveInterval value;
            // The dictionary indexer throws for an edge that is not in the map; this null check
            // only covers an interval stored as null.
            if ((value = EdgeGetInterval[e]) == null)
            {
                return null;
            }

            return value.OwningCurveClass.OriginatingSurface;
        }

        /// <summary>
        /// Collects into useTA the temp edges connected to ed through shared vertices, following
        /// only edges from the given originating surface. It is a depth-first walk over vertices in
        /// which each newly visited edge pushes its ends other than the current vertex. Each edge
        /// is visited once, so there are at most two pushes per edge and the walk ends.
        /// </summary>
        internal void CollectConnectedEdges(IwEdge ed, IwSurface surface, IwTArray<IwEdge> useTA)
        {
            useTA.ReSet();
            if (ed is null)
            {
                return;
            }

            useTA.Add(ed);
            // visitedEdges is built on useTA, which already holds ed; BuildSurfaceIntervals reads
            // the connected set from useTA.
            var visitedEdges = new IwHashArray<IwEdge>(useTA, 20);
            var vertexuses = new IwTArray<IwVertexuse>();
            var vertexStack = new IwTArray<IwVertex>();
            var vertex = ed.Vertex;
            var otherVertex = ed.GetOtherVertex(vertex);
            vertexStack.Add(vertex);
            vertexStack.Add(otherVertex);
            while (vertexStack.Size > 0)
            {
                var currentVertex = vertexStack.LastElement;
                vertexStack.RemoveLast();
                currentVertex.GetVertexuses(vertexuses);
                foreach (var vertexuse in vertexuses)
                {
                    var auxEdge = vertexuse.Edgeuse.Edge;
                    if (ReferenceEquals(auxEdge, ed))
                    {
                        continue;
                    }

                    if (!ReferenceEquals(GetOriginatingSurface(auxEdge), surface))
                    {
                        continue;
                    }

                    if (visitedEdges.Contains(auxEdge))
                    {
                        continue;
                    }

                    visitedEdges.AddUnique(auxEdge);
                    var auxStart = auxEdge.Vertex;
                    var auxEnd = auxEdge.GetOtherVertex(auxStart);
                    // Only the far end of the edge is pushed. A closed edge whose ends are both
                    // the current vertex pushes nothing.
                    if (!ReferenceEquals(auxStart, currentVertex))
                    {
                        vertexStack.Add(auxStart);
                    }

                    if (ReferenceEquals(auxEnd, currentVertex))
                    {
                        continue;
                    }

                    vertexStack.Add(auxEnd);
                }
            }
        }

        internal void CollectEdgeusesOnSurface(IwVertex v, IwSurface surface, IwTArray<IwEdgeuse> useTA)
        {
            useTA.ReSet();
            if (v is null)
            {
                return;
            }

            var tArray = new IwTArray<IwVertexuse>();
            v.GetVertexuses(tArray);
            foreach (var item in tArray)
            {
                var edgeuse = item.Edgeuse;
                var edge = edgeuse.Edge;
                if (ReferenceEquals(GetOriginatingSurface(edge), surface))
                {
                    useTA.Add(edgeuse);
                }
            }
        }

        /// <summary>
        /// For each temp edge, turns the middle classes of its interval and of its mate interval
        /// from Edgeuse into the edgeuse's Edge. SewCoincidentEdges and BuildSubsetsAndMergeMaps
        /// read these classes as IwEdge. When both records run this, the second one finds those
        /// classes already Edge and leaves them.
        /// </summary>
        internal void ConvertMidEdgeusesToEdges()
        {
            foreach (var tempEdge in TempBrep.GetEdges())
            {
                var startCI = EdgeGetInterval[tempEdge];
                var endCI = startCI.MateInterval;

                var endClass = startCI.MidPointClass;
                var startClass = endCI.MidPointClass;

                if (endClass.PointClass == IwPointClassType.Edgeuse)
                {
                    endClass.PointClass = IwPointClassType.Edge;
                    var eU = endClass.ObjectUsed as IwEdgeuse;
                    if (eU == null)
                    {
                        IwAssert.Fails();
                    }

                    endClass.ObjectUsed = eU.Edge;
                    // The converted class is written back so the interval holds it.
                    startCI.MidPointClass = endClass;
                }

                if (startClass.PointClass == IwPointClassType.Edgeuse)
                {
                    startClass.PointClass = IwPointClassType.Edge;
                    var eU = startClass.ObjectUsed as IwEdgeuse;
                    if (eU == null)
                    {
                        IwAssert.Fails();
                    }

                    startClass.ObjectUsed = eU.Edge;
                    endCI.MidPointClass = startClass;
                }
            }
        }


        /// <summary>
        /// Groups the temp edges by originating surface for InsertSurfaceIntervals, after setting
        /// the back pointers on the curve classes. A TempBrep shell whose wire edges all come from
        /// one surface becomes one closed-loop group of that surface. A shell that spans surfaces
        /// is split into connected same-surface pieces, each of which becomes a partial group.
        /// </summary>
        internal void BuildSurfaceIntervals()
        {
            foreach (var cc in CurveClasses)
            {
                cc.SetBackPointersFromIntervals();
            }

            var tempSurfaceIntervals = new Dictionary<IwSurface, IwSurfaceIntervals>();
            var wireEdges = new IwTArray<IwEdge>();
            foreach (var shell in TempBrep.GetRegions().SelectMany(r => r.GetShells()))
            {
                shell.GetWireEdgesByTraversal(wireEdges);
                if (wireEdges.Size == 0)
                {
                    continue;
                }

                IwSurface tempSurface = null;
                var order1 = true;
                foreach (IwEdge curEdge in wireEdges)
                {
                    if (!EdgeGetInterval.ContainsKey(curEdge))
                    {
                        IwAssert.Fails();
                    }
                    else
                    {
                        IwSurface tempSurface2 = GetOriginatingSurface(curEdge);
                        if (tempSurface == null)
                        {
                            tempSurface = tempSurface2;
                        }
                        else if (!ReferenceEquals(tempSurface, tempSurface2))
                        {
                            order1 = false;
                        }
                    }
                }

                if (order1)
                {
                    if (!tempSurfaceIntervals.ContainsKey(tempSurface))
                    {
                        var idit = new IwSurfaceIntervals(tempSurface);
                        tempSurfaceIntervals.Add(tempSurface, idit);
                    }

                    // A copy is stored, because wireEdges is refilled for the next shell.
                    tempSurfaceIntervals[tempSurface].ClosedLoopTempEdges.Add(new IwTArray<IwEdge>(wireEdges));
                    continue;
                }

                // processed stops an edge from starting a second piece once CollectConnectedEdges
                // has put it in one.
                HashSet<IwEdge> processed = new HashSet<IwEdge>();
                foreach (IwEdge curEdge in wireEdges)
                {
                    if (processed.Contains(curEdge))
                    {
                        continue;
                    }

                    IwSurface tempSurface2 = GetOriginatingSurface(curEdge);
                    IwTArray<IwEdge> tArray = new IwTArray<IwEdge>();
                    CollectConnectedEdges(curEdge, tempSurface2, tArray);

                    foreach (var e in tArray)
                    {
                        processed.Add(e);
                    }

                    if (!tempSurfaceIntervals.ContainsKey(tempSurface2))
                    {
                        var idit = new IwSurfaceIntervals(tempSurface2);
                        tempSurfaceIntervals.Add(tempSurface2, idit);
                    }

                    tempSurfaceIntervals[tempSurface2].PartialLoopTempEdges.Add(tArray);
                }
            }

            if (tempSurfaceIntervals.Count > 0)
            {
                SurfaceIntervals.SetSizeExact(tempSurfaceIntervals.Count);
                var nextIndex = 0;
                foreach (var item in tempSurfaceIntervals)
                {
                    SurfaceIntervals[nextIndex++] = item.Value;
                }

                // Sorting uses the element type's comparison, so the insertion order comes from
                // that comparison and not from the dictionary's enumeration order.
                Array.Sort(SurfaceIntervals.DataArray);
            }
        }

        internal void ClassifySurfaces()
        {
            foreach (var tempFace in OrigBrep.GetFaces())
            {
                var s = tempFace.Surface;
                if (OutSideSurface.ContainsKey(s))
                {
                    continue;
                }

                if (tempFace.UpwardFaceuse.Shell.Region.IsVoidRegion)
                {
                    OutSideSurface.Add(s, true);
                }
                else
                {
                    OutSideSurface.Add(s, false);
                }
            }
        }

        /// <summary>
        /// The vertex is stored under its point's box grown by its tolerance, so FindNearestVertex
        /// finds it from any point inside that box. Example: a vertex at the origin with tolerance
        /// 0.001 is found from (0.0005, 0, 0) but not from (0.002, 0, 0).
        /// </summary>
        internal void AddVertexToTree(IwTree<IwVertex> vtree, IwVertex v2)
        {
            IwExtent3d ext = new IwExtent3d(v2.Point);
            ext.ExpandAbsolute(v2.Tolerance);
            vtree.AddToSpatialTree(ext, v2);
        }

        /// <summary>
        /// Queries the tree with a zero-size box at pt, so a hit is a vertex whose tolerance box
        /// contains pt. A single hit is returned without a distance check, several hits give the
        /// nearest, and none gives null.
        /// </summary>
        internal IwVertex FindNearestVertex(IwTree<IwVertex> vtree, IwVector3d pt)
        {
            IwExtent3d pointBox = new IwExtent3d(pt);
            IwTArray<IwVertex> nearbyVertices = new IwTArray<IwVertex>();
            vtree.GetObjectsInBox(pointBox, nearbyVertices);
            if (nearbyVertices.Size == 0)
            {
                return null;
            }

            if (nearbyVertices.Size == 1)
            {
                return nearbyVertices[0];
            }

            double bestDist = 1.7976931348623158e+307;
            IwVertex result = null;
            foreach (IwVertex nearbyVertex in nearbyVertices)
            {
                double dist = nearbyVertex.Point.DistanceBetween(pt);
                if (dist < bestDist)
                {
                    bestDist = dist;
                    result = nearbyVertex;
                }
            }

            return result;
        }

        /// <summary>
        /// Makes the temp wire edge for interval number index of ccc. It reuses any vertex whose
        /// tolerance box holds an end point and otherwise makes a new vertex in TempBrep's infinite
        /// region. An interval that duplicates an edge already lying between the same two vertices
        /// gets no edge and no map entry.
        /// </summary>
        internal void MakeWireEdgeForInterval(IwTree<IwVertex> vtree, IwCurveClass ccc, int index)
        {
            IwCurveInterval curveInterval = ccc[index];
            IwExtent1d interval = curveInterval.Interval;
            ccc.Curve.EvaluatePoint(interval.Min, out IwVector3d startPoint);
            ccc.Curve.EvaluatePoint(interval.Max, out IwVector3d endPoint);
            IwVertex startVertex = FindNearestVertex(vtree, startPoint);
            if (startVertex == null)
            {
                TempBrep.MakeShellVertex(TempBrep.InfiniteRegion, startPoint, out var _, out startVertex);
                AddVertexToTree(vtree, startVertex);
            }

            IwVertex endVertex = FindNearestVertex(vtree, endPoint);
            if (endVertex == null)
            {
                TempBrep.MakeShellVertex(TempBrep.InfiniteRegion, endPoint, out var _, out endVertex);
                AddVertexToTree(vtree, endVertex);
            }

            ccc.Curve.Copy(out var curveCopy);
            IwTArray<IwEdge> commonEdges = new IwTArray<IwEdge>();
            startVertex.GetCommonEdges(endVertex, commonEdges);
            // A common edge duplicates the interval when its middle drops onto a copy of this
            // curve over the interval within the edge tolerance.
            foreach (IwEdge commonEdge in commonEdges)
            {
                commonEdge.EvaluatePoint(0.5, out var edgeMidPoint);
                curveCopy.DropPoint(interval, edgeMidPoint, null, commonEdge.Tolerance, null, out var _, out var _, out var dOutDist);
                if (dOutDist < commonEdge.Tolerance)
                {
                    return;
                }
            }

            TempBrep.MakeWireEdge(TempBrep.InfiniteRegion, startVertex, endVertex, curveCopy, interval,
                IwOrientationType.SameOrientation, out var edge);
            var startPointClass = curveInterval.StartPointClass;
            var midPointClass = curveInterval.MidPointClass;
            var endPointClass = curveInterval.EndPointClass;
            startPointClass.TemporaryObject = startVertex;
            midPointClass.TemporaryObject = edge;
            endPointClass.TemporaryObject = endVertex;
            curveInterval.StartPointClass = startPointClass;
            curveInterval.MidPointClass = midPointClass;
            curveInterval.EndPointClass = endPointClass;
            // Dictionary.Add throws on a duplicate key, so each edge and each interval is
            // registered only once.
            EdgeGetInterval.Add(edge, curveInterval);
            IntervalGetEdge.Add(curveInterval, edge);
        }

        internal void UnsewIntersectedFaces()
        {
            foreach (var tempFace in OrigBrep.GetFaces())
            {
                var s = tempFace.Surface;
                if (!IntersectedSurfaces.Contains(s))
                {
                    continue;
                }

                UnsewSingleFace(tempFace);
            }
        }

        /// <summary>
        ///     Separate all of a face's edges that are not SAT and do not have both edgeuses on the same
        ///     face.
        /// </summary>
        /// <param name="f">The input face to separate.</param>
        public void UnsewSingleFace(IwFace f)
        {
            var eus = f.GetUpwardEdgesuses();
            var tempVtxMap = new Dictionary<IwVertex, IwVertex>();
            var vus = new IwTArray<IwVertexuse>();
            // Gives the face its own copy of each boundary vertex that another face also uses. A
            // new vertex with the same point and tolerance takes over all of this face's
            // vertexuses there, while the other faces keep the old vertex. A later edgeuse at the
            // same vertex finds only this face's vertexuses on the new vertex and makes no further
            // copy.
            foreach (var eu in eus)
            {
                eu.Vertexuse.Vertex.GetVertexuses(vus);
                var oVtxFound = false;
                foreach (var vu in vus)
                {
                    if (vu.Faceuse != null)
                    {
                        if (!ReferenceEquals(vu.Faceuse.Face, f))
                        {
                            oVtxFound = true;
                            break;
                        }
                    }
                }

                if (oVtxFound)
                {
                    var tempV = eu.Vertexuse.Vertex;
                    if (!tempVtxMap.ContainsKey(tempV))
                    {
                        var newv = new IwVertex();
                        newv.Point = tempV.Point;
                        newv.Tolerance = tempV.Tolerance;
                        // The new vertex goes into the same list as the old one.
                        tempV.ListOwner.PostInsert(newv);
                        foreach (var vu in vus)
                        {
                            if (vu.Faceuse != null)
                            {
                                if (ReferenceEquals(vu.Faceuse.Face, f))
                                {
                                    vu.Vertex.Remove(vu);
                                    newv.PostInsert(vu);
                                }
                            }
                        }
                    }
                }
            }

            // Takes off its edge each loop edgeuse on an edge that is not lamina and is either
            // non-manifold or has its radial on another face. The edgeuse and its mate move to a
            // new edge with the same interval and tolerance, so the face no longer shares that
            // edge.
            foreach (var eu in eus)
            {
                if (eu.IsLoopEdgeuse())
                {
                    if (!eu.Edge.IsLamina())
                    {
                        if (!eu.Edge.IsManifold() || !ReferenceEquals(eu.Radial.Face, eu.Face))
                        {
                            // not sat
                            var tempEu2 = eu.Mate;
                            var tempE = eu.Edge;
                            tempE.Remove(eu);
                            tempE.Remove(tempEu2);

                            var tempE2 = new IwEdge();
                            tempE2.PreInsert(tempEu2);
                            tempE2.PreInsert(eu);
                            tempE2.Interval = tempE.Interval;
                            tempE2.m_dTol = tempE.m_dTol;

                            // The first split of an edge's curve gives the new edge its own copy,
                            // records the pair for ResewUnsewnCurves and lists the new edge after
                            // the old one. A second split of the same curve reuses that copy and
                            // raises the message, and its new edge is not listed.
                            if (!UnSewnCurves.ContainsKey(tempE.Curve))
                            {
                                tempE.Curve.Copy(out var c);
                                tempE2.Curve = c;
                                c.SetOwner(tempE2);
                                UnSewnCurves.Add(tempE.Curve, c);
                                tempE.ListOwner.PostInsert(tempE2);
                            }
                            else
                            {
                                IwAssert.Message("Can do this when its 1 way sewing");
                                var c = UnSewnCurves[tempE.Curve];
                                tempE2.Curve = c;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gives this operand its own copy of each intersection curve. After the surface pass the
        /// class of a curve and its mate class share one curve object; with a copy each, the steps
        /// that run on the two records at the same time never use one curve object from two tasks.
        /// The copy keeps the parameterisation, so the intervals stay valid. The intervals' back
        /// pointers are set as well.
        /// </summary>
        internal void ExtractCurveReps()
        {
            foreach (IwCurveClass cc in CurveClasses)
            {
                cc.Curve.Copy(out IwCurve curveCopy);
                cc.Curve = curveCopy;
                cc.SetBackPointersFromIntervals();
            }
        }

        /// <summary>
        /// The brep edge a point class lies on (an Edge or Edgeuse class), or null.
        /// </summary>
        private static IwEdge EdgeOfPointClass(IwPointClass pc)
        {
            switch (pc.PointClass)
            {
                case IwPointClassType.Edge:
                    return pc.ObjectUsed as IwEdge;
                case IwPointClassType.Edgeuse:
                    return (pc.ObjectUsed as IwEdgeuse)?.Edge;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Relates each temp edge to the brep edge made or found for it: an interval whose middle
        /// lies on an edge or edgeuse of OrigBrep is snapped to the (sub-)edge under it. Only this
        /// record's intervals are written, so both records run at once.
        /// </summary>
        internal void BuildRelationshipDataStructures()
        {
            foreach (IwEdge tempEdge in TempBrep.GetEdges())
            {
                IwCurveInterval ci = EdgeGetInterval[tempEdge];
                if (EdgeOfPointClass(ci.MidPointClass) != null)
                {
                    SnapMidPointClassToEdge(ci, ci.OwningCurveClass.Curve);
                }
            }
        }

        /// <summary>
        /// Deletes the temp edges (intersection curve uses) whose interval or mate interval did not
        /// end up on an edge of its brep: the insertion left them in a face or unclassified, so they
        /// can neither bound the face classification nor be sewn. Mate intervals are only read, so
        /// both records run at once and drop the same pairs.
        /// </summary>
        internal void DeleteIntersectionCurveUsesEvaluatingNotClassified()
        {
            foreach (IwEdge tempEdge in TempBrep.GetEdges())
            {
                IwCurveInterval ci = EdgeGetInterval[tempEdge];
                if (EdgeOfPointClass(ci.MidPointClass) != null && ci.MateInterval != null
                    && EdgeOfPointClass(ci.MateInterval.MidPointClass) != null)
                {
                    continue;
                }

                // Both map entries are removed along with the wire edge, so the map keys keep
                // matching TempBrep.GetEdges for the loops of later steps.
                EdgeGetInterval.Remove(tempEdge);
                IntervalGetEdge.Remove(ci);
                TempBrep.DeleteWireEdgeSimple(tempEdge);
            }
        }

        /// <summary>
        /// Finishes the faces split by the curve networks: the edgeuses of every loopuse are linked
        /// to it again, and the middle classes of both intervals of each temp edge are turned into
        /// edges for sewing. The mate intervals belong to the other record, so the two records run
        /// this one after the other.
        /// </summary>
        internal void MergeFacesAndCurveNetworksPostProcess()
        {
            CollectLoopEdgeuses();
            ConvertMidEdgeusesToEdges();
        }

        /// <summary>
        /// Sectioning keeps the coincident faces of both operands, so the inside and outside
        /// subsets are filled in here without the operation's coincident-face rule (the switch in
        /// ClassifyOnFaces has no sectioning case).
        /// </summary>
        internal void FillInSectioningOperation()
        {
            ClassifyOnFaces(IwBooleanOperationType.Sectioning, true);
        }

        /// <summary>
        /// Collects the vertex loops left in the faces of OrigBrep: end points made in a face whose
        /// edge was never inserted, or where a cut only touches the face. A difference would leave
        /// them as stray vertices in the result.
        /// </summary>
        internal void DetermineSeveredVertexuses()
        {
            // Cleared so that a second call does not keep vertexuses from an earlier one.
            severedVertexuses.Clear();
            IwTArray<IwVertexuse> vertexuses = new IwTArray<IwVertexuse>();
            foreach (IwVertex v in OrigBrep.GetVertices())
            {
                v.GetVertexuses(vertexuses);
                foreach (IwVertexuse vu in vertexuses)
                {
                    if (vu.IsLoopVertexuse())
                    {
                        severedVertexuses.Add(vu);
                    }
                }
            }
        }

        /// <summary>
        /// For an intersection, deletes the face-connected pieces of OrigBrep that no intersection
        /// edge bounds: the flood fill of ClassifyOnFaces never reaches them, and they do not meet
        /// the other operand, so they lie outside it.
        /// </summary>
        internal void RemoveUnconnectedOrExtraPLanarFaces()
        {
            HashSet<IwEdge> intersectionEdges = new HashSet<IwEdge>();
            foreach (IwEdge tempEdge in TempBrep.GetEdges())
            {
                // The brep edges under the temp edges' middle classes.
                IwEdge e = EdgeOfPointClass(EdgeGetInterval[tempEdge].MidPointClass);
                if (e != null)
                {
                    intersectionEdges.Add(e);
                }
            }

            HashSet<IwFace> seen = new HashSet<IwFace>();
            List<IwFace> unconnected = new List<IwFace>();
            IwTArray<IwFace> piece = new IwTArray<IwFace>();
            IwTArray<IwEdge> faceEdges = new IwTArray<IwEdge>();
            foreach (IwFace f in OrigBrep.GetFaces())
            {
                if (seen.Contains(f))
                {
                    continue;
                }

                piece.ReSet();
                // With no boundary edges, the fill collects the whole face-connected piece that
                // contains f.
                IwTopologyTraverser.CollectFacesWithHash(f, null, piece);
                bool connected = false;
                foreach (IwFace pf in piece)
                {
                    seen.Add(pf);
                    pf.GetEdges(faceEdges);
                    // The loop goes on after a match, so every face of the piece is marked seen
                    // and none starts another piece.
                    connected = connected || faceEdges.Any(intersectionEdges.Contains);
                }

                if (!connected)
                {
                    unconnected.AddRange(piece);
                }
            }

            OrigBrep.DeleteFacesAdvanced(unconnected, true);
        }

        /// <summary>
        /// Classifies the faces of both operands (this one is the starter), deletes the subsets the
        /// operation drops and the severed vertex loops, and keeps in the merge map (the temp edges
        /// read by SewCoincidentEdges) only pairs whose two brep edges survived.
        /// </summary>
        internal void BuildSubsetsAndMergeMaps(IwBrepMergeInfo other, IwBooleanOperationType type)
        {
            // Sectioning filled the subsets in already (FillInSectioningOperation).
            if (type != IwBooleanOperationType.Sectioning)
            {
                // This record classifies as the starter and the other as the non-starter, which
                // selects the branches of the coincident-face switch.
                ClassifyOnFaces(type, true);
                other.ClassifyOnFaces(type, false);
            }

            // Each operation deletes from each operand the subsets it drops; InverseDifference is
            // Difference with the roles swapped.
            switch (type)
            {
                case IwBooleanOperationType.Union:
                    DeleteInsideFaces();
                    other.DeleteInsideFaces();
                    break;
                case IwBooleanOperationType.Intersection:
                    DeleteOutsideFaces();
                    other.DeleteOutsideFaces();
                    break;
                case IwBooleanOperationType.Difference:
                    DeleteInsideFaces();
                    other.DeleteOutsideFaces();
                    break;
                case IwBooleanOperationType.InverseDifference:
                    DeleteOutsideFaces();
                    other.DeleteInsideFaces();
                    break;
                case IwBooleanOperationType.Sectioning:
                    // The cut operand closes the pieces with its faces inside this one.
                    other.DeleteOutsideFaces();
                    break;
            }

            // The severed vertices of both records are deleted after the face deletions.
            // Vertexuses or vertices already disposed by then are skipped, and each record's set
            // is cleared.
            foreach (IwBrepMergeInfo info in new[] { this, other })
            {
                foreach (IwVertexuse vu in info.severedVertexuses)
                {
                    IwVertex v = vu.Vertex;
                    if (!vu.IsDisposed && v != null && !v.IsDisposed)
                    {
                        info.OrigBrep.DeleteVertex(v);
                    }
                }

                info.severedVertexuses.Clear();
            }

            // Only this record's maps and TempBrep are trimmed, and the other record's are left as
            // they are. A brep edge under either interval that is not an IwEdge counts as gone.
            foreach (IwEdge tempEdge in TempBrep.GetEdges())
            {
                IwCurveInterval ci = EdgeGetInterval[tempEdge];
                IwEdge e1 = ci.MidPointClass.ObjectUsed as IwEdge;
                IwEdge e2 = ci.MateInterval.MidPointClass.ObjectUsed as IwEdge;
                if (e1 == null || e2 == null || e1.IsDisposed || e2.IsDisposed)
                {
                    EdgeGetInterval.Remove(tempEdge);
                    IntervalGetEdge.Remove(ci);
                    TempBrep.DeleteWireEdgeSimple(tempEdge);
                }
            }
        }

        internal Dictionary<IwEdge, IwEdge> MergeEdgeMap => mergeEdgeMap;

        internal Dictionary<IwVertex, IwVertex> MergeVertexMap => mergeVertexMap;

        /// <summary>
        /// Face merge map: the faces of OrigBrep on each surface closed in U or V (cylinders,
        /// cones), whose split pieces meet again across the seam.
        /// </summary>
        internal void BuildMergeMapCylindrical()
        {
            mergeFaceMap.Clear();
            foreach (IwFace f in OrigBrep.GetFaces())
            {
                IwSurface s = f.Surface;
                // A surface counts when it is closed in U or in V over its natural domain.
                if (!s.IsClosed(s.NaturalUVDomain, IwSrfParamType.UDirection)
                    && !s.IsClosed(s.NaturalUVDomain, IwSrfParamType.VDirection))
                {
                    continue;
                }

                if (!mergeFaceMap.TryGetValue(s, out IwTArray<IwFace> faces))
                {
                    faces = new IwTArray<IwFace>();
                    mergeFaceMap.Add(s, faces);
                }

                faces.Add(f);
            }
        }

        /// <summary>
        /// Edge merge map: on each closed surface of the face map, a lamina edge (at most two
        /// edgeuses) that runs between the same end points as an earlier one, with its middle on
        /// it, is mapped to that earlier edge.
        /// </summary>
        internal void BuildMergeEdgeMapCylindrical()
        {
            mergeEdgeMap.Clear();
            IwTArray<IwEdge> faceEdges = new IwTArray<IwEdge>();
            foreach (IwTArray<IwFace> faces in mergeFaceMap.Values)
            {
                List<IwEdge> lamina = new List<IwEdge>();
                foreach (IwFace f in faces)
                {
                    f.GetEdges(faceEdges);
                    foreach (IwEdge e in faceEdges)
                    {
                        // List.Contains keeps each edge once, in first-seen order, and that order
                        // decides which of two duplicates survives.
                        if (e.ListCount <= 2 && !lamina.Contains(e))
                        {
                            lamina.Add(e);
                        }
                    }
                }

                // Each edge is compared with the earlier ones and mapped to the first earlier
                // duplicate that is not itself mapped. An earlier edge that is still unmapped when
                // a later one is checked never becomes a key, so every value in the map is a
                // surviving edge. Example: duplicates A, B and C in that order give B→A and C→A.
                for (int i = 0; i < lamina.Count; i++)
                {
                    IwEdge e2 = lamina[i];
                    for (int j = 0; j < i; j++)
                    {
                        IwEdge e1 = lamina[j];
                        if (!mergeEdgeMap.ContainsKey(e1) && AreDuplicateEdges(e1, e2))
                        {
                            mergeEdgeMap.Add(e2, e1);
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// True when e2 runs between e1's end points (either way round) within vertex tolerance and
        /// its middle lies on e1's middle within edge tolerance.
        /// </summary>
        private static bool AreDuplicateEdges(IwEdge e1, IwEdge e2)
        {
            e1.EvaluatePoint(0.0, out IwVector3d s1);
            e1.EvaluatePoint(1.0, out IwVector3d t1);
            e2.EvaluatePoint(0.0, out IwVector3d s2);
            e2.EvaluatePoint(1.0, out IwVector3d t2);
            // The ends use the larger start-vertex tolerance and the middles the larger edge
            // tolerance. For example, tolerances of 0.001 and 0.002 let the ends differ by up to
            // 0.002.
            double tol = Math.Max(e1.Vertex.Tolerance, e2.Vertex.Tolerance);
            bool ends = (s1.DistanceBetween(s2) <= tol && t1.DistanceBetween(t2) <= tol)
                || (s1.DistanceBetween(t2) <= tol && t1.DistanceBetween(s2) <= tol);
            if (!ends)
            {
                return false;
            }

            e1.EvaluatePoint(0.5, out IwVector3d m1);
            e2.EvaluatePoint(0.5, out IwVector3d m2);
            return m1.DistanceBetween(m2) <= Math.Max(e1.Tolerance, e2.Tolerance);
        }

        /// <summary>
        /// Vertex merge map: each end vertex of a mapped edge goes to the nearer end vertex of the
        /// edge it is merged into, when they are different vertices.
        /// </summary>
        internal void BuildMergeVertexMapCylindrical()
        {
            mergeVertexMap.Clear();
            foreach (KeyValuePair<IwEdge, IwEdge> pair in mergeEdgeMap)
            {
                IwVertex a1 = pair.Value.Vertex;
                IwVertex b1 = pair.Value.GetOtherVertex(a1);
                IwVertex a2 = pair.Key.Vertex;
                foreach (IwVertex v in new[] { a2, pair.Key.GetOtherVertex(a2) })
                {
                    // Ties go to a1, and a vertex that is already mapped keeps its first target.
                    IwVertex target = v.Point.DistanceBetween(a1.Point) <= v.Point.DistanceBetween(b1.Point) ? a1 : b1;
                    if (!ReferenceEquals(v, target) && !mergeVertexMap.ContainsKey(v))
                    {
                        mergeVertexMap.Add(v, target);
                    }
                }
            }
        }

        private sealed partial class OnFaceClassificationState
        {
            /// <summary>
            /// The temp edges that the ranges index into.
            /// </summary>
            public IwTArray<IwEdge> m_tempEdges;
            public IwBrepMergeInfo m_mergeInfo;
            /// <summary>
            /// OrigBrep's faces, in the positions recorded in UserIndex1.
            /// </summary>
            public IwTArray<IwFace> m_origFaces;
            public IwTArray<IwEdgeuse> m_faceEdgeuses;
            public IwTArray<IwEdgeuse> m_sectorEdgeuses;
            public IwTArray<IwFaceuse> m_coincidentFaceuses;
            /// <summary>
            /// Faces already entered, by their UserIndex1 position in m_origFaces; made on first use.
            /// </summary>
            private bool[] m_faceEntered;

            /// <summary>
            /// The parallel pass of ClassifyOnFaces over the temp edges m_tempEdges[range]. For each face
            /// of OrigBrep along the brep edge under a temp edge, the other operand's edge under
            /// the mate interval gives the radial sector the face lies in (FindRadialSector, as in
            /// IwMerge.ManifoldBoolean): the face's edgeuse goes to m_faceEdgeuses, the other's sector edgeuse
            /// to m_sectorEdgeuses and, when the faces coincide, the other's faceuse to m_coincidentFaceuses. Each face is
            /// entered once; the three arrays are appended together under one lock.
            /// </summary>
            public void ClassifyEdgeRange(Tuple<int, int> range)
            {
                // Reused for every edge of the range; each call makes its own, so concurrent
                // ranges do not share it.
                IwTArray<IwEdgeuse> edgeuses = new IwTArray<IwEdgeuse>();
                for (int i = range.Item1; i < range.Item2; i++)
                {
                    IwCurveInterval ci = m_mergeInfo.EdgeGetInterval[m_tempEdges[i]];
                    IwEdge myEdge = EdgeOfPointClass(ci.MidPointClass);
                    IwEdge otherEdge = ci.MateInterval == null ? null : EdgeOfPointClass(ci.MateInterval.MidPointClass);
                    // A temp edge without a brep edge on both sides gives no sector and is
                    // skipped.
                    if (myEdge == null || otherEdge == null)
                    {
                        continue;
                    }

                    myEdge.GetEdgeuses(edgeuses);
                    // Every other edgeuse of the radial list: one per face side, not its mate.
                    for (int j = 0; j < edgeuses.Size; j += 2)
                    {
                        IwEdgeuse eu = edgeuses[j];
                        if (eu.IsShellEdgeuse())
                        {
                            continue;
                        }

                        int faceIndex = eu.Face.UserIndex1;
                        // indexed is false for a face whose UserIndex1 does not point back to that
                        // face in m_origFaces. Such a face is never marked and can be entered more
                        // than once.
                        bool indexed = faceIndex >= 0 && faceIndex < m_origFaces.Size && ReferenceEquals(m_origFaces[faceIndex], eu.Face);
                        // An early check under the lock avoids the FindRadialSector call for a
                        // face another edge has already entered. The check is repeated below,
                        // because another task can enter the face in between.
                        lock (m_faceEdgeuses)
                        {
                            if (indexed && m_faceEntered != null && m_faceEntered[faceIndex])
                            {
                                continue;
                            }
                        }

                        // A failed or empty sector search enters nothing and leaves the face free
                        // for another edge.
                        if (otherEdge.FindRadialSector(eu, null, IwOrientationType.SameOrientation,
                                out IwEdgeuse sectorEdgeuse, out IwFaceuse coincidentFaceuse) != IwStatus.Success
                            || sectorEdgeuse == null)
                        {
                            continue;
                        }

                        lock (m_faceEdgeuses)
                        {
                            if (indexed)
                            {
                                // Created lazily under the lock, so only one task creates it.
                                m_faceEntered ??= new bool[m_origFaces.Size];
                                if (m_faceEntered[faceIndex])
                                {
                                    continue;
                                }

                                m_faceEntered[faceIndex] = true;
                            }

                            m_faceEdgeuses.Add(eu);
                            // When the faces coincide, only the faceuse is kept and the sector
                            // slot is null. Otherwise the sector edgeuse, which is not null here,
                            // fills that slot, so each index holds exactly one of the two.
                            m_sectorEdgeuses.Add(coincidentFaceuse == null ? sectorEdgeuse : null);
                            m_coincidentFaceuses.Add(coincidentFaceuse);
                        }
                    }
                }
            }
        }
    }
}

using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Polygon
{
    public partial class IwPolyBrep
    {
        /// <summary>
        /// Sorts the edges of the faces: an edge whose radial lies in a face of the set is
        /// interior (both halves are listed), any other non-wire edge is a boundary edge.
        /// </summary>
        public static void FindInteriorAndBoundaryEdgesOfFaces(IEnumerable<IwPolyFace> faces, IwTArray<IwPolyEdge> rInteriorEdges, IwTArray<IwPolyEdge> rBoundaryEdges)
        {
            rInteriorEdges.ReSet();
            rBoundaryEdges.ReSet();
            HashSet<IwPolyFace> faceSet = new HashSet<IwPolyFace>(faces);
            IwTArray<IwPolyEdge> faceEdges = new IwTArray<IwPolyEdge>();
            foreach (IwPolyFace face in faceSet)
            {
                face.GetPolyEdges(faceEdges);
                for (int i = 0; i < faceEdges.Size; i++)
                {
                    IwPolyEdge edge = faceEdges[i];
                    IwPolyEdge radial = edge.Radial;
                    if (radial != null && radial != edge && faceSet.Contains(radial.PolyFace))
                    {
                        rInteriorEdges.Add(edge);
                    }
                    else
                    {
                        rBoundaryEdges.Add(edge);
                    }
                }
            }
        }

        /// <summary>
        /// Breaks a set of possibly overlapping solids into pieces that are disjoint, as
        /// IwMerge.VolumeDecompose does for breps: each volume is split against every piece found
        /// so far into piece-minus-volume and piece-and-volume, and is itself reduced by each
        /// overlapping piece; what is left of it becomes a piece too. The inputs are copied, not
        /// changed. The coplanar cleanup flags are passed to each merge as in PolygonalCutter.
        /// </summary>
        public static void VolumeDecompose(IwTArray<IwPolyBrep> sVolumes, bool bCleanupCoplanarOperands,
            bool bCleanupCoplanarResults, IwTArray<IwPolyBrep> rResults)
        {
            rResults.ReSet();
            if (sVolumes.Size == 0)
            {
                return;
            }
            double dAngleTolerance = 20.0 * (Math.PI / 180.0);
            IwTArray<IwPolyBrep> pieces = new IwTArray<IwPolyBrep>();
            pieces.Add(new IwPolyBrep(sVolumes[0], null, false, true));
            for (int idx = 1; idx < sVolumes.Size; idx++)
            {
                IwPolyBrep volume = new IwPolyBrep(sVolumes[idx], null, false, true);
                IwExtent3d volumeBox = new IwExtent3d();
                volume.CalculateBoundingBox(ref volumeBox);
                IwTArray<IwPolyBrep> nextPieces = new IwTArray<IwPolyBrep>();
                for (int jdx = 0; jdx < pieces.Size; jdx++)
                {
                    IwPolyBrep piece = pieces[jdx];
                    IwExtent3d pieceBox = new IwExtent3d();
                    piece.CalculateBoundingBox(ref pieceBox);
                    if (volume == null || pieceBox.AreDisjoint(volumeBox))
                    {
                        nextPieces.Add(piece);
                        continue;
                    }
                    double dTolerance = Math.Max(piece.Tolerance, volume.Tolerance);
                    AddIfNotEmpty(VolumeBoolean(piece, volume, dTolerance, dAngleTolerance, IwPolyBooleanOperationType.Difference,
                        bCleanupCoplanarOperands, bCleanupCoplanarResults), nextPieces);
                    if (AddIfNotEmpty(VolumeBoolean(piece, volume, dTolerance, dAngleTolerance, IwPolyBooleanOperationType.Intersection,
                        bCleanupCoplanarOperands, bCleanupCoplanarResults), nextPieces))
                    {
                        IwPolyBrep rest = VolumeBoolean(volume, piece, dTolerance, dAngleTolerance, IwPolyBooleanOperationType.Difference,
                            bCleanupCoplanarOperands, bCleanupCoplanarResults);
                        volume.Dispose();
                        volume = rest.GetPolyFaces().Size > 0 ? rest : null;
                        if (volume == null)
                        {
                            rest.Dispose();
                        }
                    }
                    piece.Dispose();
                }
                if (volume != null)
                {
                    nextPieces.Add(volume);
                }
                pieces = nextPieces;
            }
            rResults.Append(pieces);
        }

        // One boolean of two solids for VolumeDecompose.
        private static IwPolyBrep VolumeBoolean(IwPolyBrep first, IwPolyBrep second, double dTolerance, double dAngleTolerance,
            IwPolyBooleanOperationType eOperation, bool bCleanupCoplanarOperands, bool bCleanupCoplanarResults)
        {
            IwPolyMerge merge = new IwPolyMerge(first, second, dTolerance, dAngleTolerance, false);
            if (bCleanupCoplanarOperands)
            {
                merge.SetRemoveOnlyInvisibleEdges(true);
                merge.CleanupCoPlanarFaces();
            }
            merge.SetRemoveCoPlanarEdges(bCleanupCoplanarResults);
            merge.ManifoldBoolean(eOperation, out IwPolyBrep result);
            return result;
        }

        // Adds the brep when it has faces (true), else disposes it (false).
        private static bool AddIfNotEmpty(IwPolyBrep brep, IwTArray<IwPolyBrep> rBreps)
        {
            if (brep.GetPolyFaces().Size > 0)
            {
                rBreps.Add(brep);
                return true;
            }
            brep.Dispose();
            return false;
        }

        /// <summary>
        /// Removes the edges of the face whose end points are no farther apart than the tolerance
        /// (0: coincident points) with <see cref="RemoveDegenerateEdges"/>. Calls from parallel
        /// loops are run one at a time, because they change shared topology.
        /// </summary>
        public void RemoveDegenerateEdgesOptimized(IwPolyFace face, double tolerance)
        {
            lock (this)
            {
                if (face.IsDisposed)
                {
                    return;
                }
                IwTArray<IwPolyEdge> faceEdges = new IwTArray<IwPolyEdge>();
                face.GetPolyEdges(faceEdges);
                IwTArray<IwPolyEdge> shortEdges = new IwTArray<IwPolyEdge>();
                for (int i = 0; i < faceEdges.Size; i++)
                {
                    IwPolyEdge edge = faceEdges[i];
                    if (edge.StartPoint.DistanceBetween(edge.EndPoint) <= tolerance)
                    {
                        shortEdges.Add(edge);
                    }
                }
                if (shortEdges.Size > 0)
                {
                    // RemoveDegenerateEdges keeps edges at or above its tolerance, so the next
                    // larger double makes the test inclusive.
                    RemoveDegenerateEdges(shortEdges, Math.BitIncrement(tolerance), false, false,
                        new IwTArray<IwPolyEdge>(), new IwTArray<IwPolyFace>());
                }
            }
        }

        /// <summary>
        /// Shared state and passes of <see cref="SimpleTriangleSmooth"/>. ACTION1 runs over a range
        /// of faces, ACTION2 and ACTION3 over a range of the smoothed vertices; each pass finishes
        /// before the next starts, so ACTION2 reads only positions from before the pass.
        /// </summary>
        private sealed class INITParams
        {
            public IwPolyBrep eCore;
            public int vRings;
            public double dSmoothingStepSize;
            public bool vDontExpandToOutside;
            public bool vDontContractToInside;
            public Mesh.IwMesh pMesh;
            public double dongoffet;
            public double dFallShiftInSigmas;
            public IwTArray<IwVector3d> aNewPerformanceVertexPositions;
            public IwTArray<IwPolyVertex> aPortablePerformanceVertexArray;
            public IwTArray<double> aPortablePerformanceVertexSize;
            public IwTArray<IwPolyFace> aPerformanceArrayOfPolyfaces;
            public Action<Tuple<int, int>> action1;
            public Action<Tuple<int, int>> action2;
            public Action<Tuple<int, int>> action3;

            /// <summary>
            /// Recomputes the normals of the faces in the range (the vertices moved).
            /// </summary>
            public void ACTION1(Tuple<int, int> range)
            {
                for (int i = range.Item1; i < range.Item2; i++)
                {
                    aPerformanceArrayOfPolyfaces[i].GetNormal(true);
                }
            }

            /// <summary>
            /// New position of each vertex in the range: a step toward the average of its vertex
            /// rings, at most dSmoothingStepSize long, scaled by a Gaussian fall-off of the vertex's
            /// distance from the selection (sigma dFallShiftInSigmas). A move along the vertex
            /// normal outward (dont expand) or inward (dont contract) is removed.
            /// </summary>
            public void ACTION2(Tuple<int, int> range)
            {
                IwTArray<IwPolyVertex> rings = new IwTArray<IwPolyVertex>();
                for (int i = range.Item1; i < range.Item2; i++)
                {
                    IwPolyVertex vertex = aPortablePerformanceVertexArray[i];
                    IwVector3d point = vertex.Point;
                    vertex.GetAdjacentVertexRings(Math.Max(1, vRings), rings);
                    if (rings.Size < 2)
                    {
                        aNewPerformanceVertexPositions[i] = point;
                        continue;
                    }
                    // Index 0 is the vertex itself.
                    IwVector3d average = IwVector3d.Zero;
                    for (int r = 1; r < rings.Size; r++)
                    {
                        average += rings[r].Point;
                    }
                    average = average / (rings.Size - 1);
                    IwVector3d move = average - point;
                    double length = move.Length();
                    if (length > dSmoothingStepSize && length > 0.0)
                    {
                        move = move * (dSmoothingStepSize / length);
                    }
                    double distance = aPortablePerformanceVertexSize[i];
                    double weight = dFallShiftInSigmas > 0.0
                        ? Math.Exp(-0.5 * (distance / dFallShiftInSigmas) * (distance / dFallShiftInSigmas))
                        : 1.0;
                    move = move * weight;
                    if (vDontExpandToOutside || vDontContractToInside)
                    {
                        IwVector3d normal = vertex.ComputeAverageNormalNoRecompute();
                        double along = move.Dot(normal);
                        if ((along > 0.0 && vDontExpandToOutside) || (along < 0.0 && vDontContractToInside))
                        {
                            move = move - normal * along;
                        }
                    }
                    aNewPerformanceVertexPositions[i] = point + move;
                }
            }

            /// <summary>
            /// Moves the vertices of the range to their new positions; with a base mesh each is
            /// put on the mesh's closest point, dongoffet along the vertex normal away from it.
            /// </summary>
            public void ACTION3(Tuple<int, int> range)
            {
                for (int i = range.Item1; i < range.Item2; i++)
                {
                    IwPolyVertex vertex = aPortablePerformanceVertexArray[i];
                    IwVector3d newPoint = aNewPerformanceVertexPositions[i];
                    if (pMesh != null)
                    {
                        pMesh.ClosestPoint(newPoint, pMesh.Tolerance, out bool found, out IwVector3d closest);
                        if (found)
                        {
                            newPoint = closest + vertex.ComputeAverageNormalNoRecompute() * dongoffet;
                        }
                    }
                    vertex.Point = newPoint;
                }
            }
        }
    }
}

/*
 * Traces where a plane cuts a mesh between a point on one face and a point on another, classifies
 * points against a face's vertices and edges, fires rays at the mesh through a BVH solver, and
 * smooths and re-projects the vertices of a polygon brep. IntersectFaceToFace walks from face to
 * face, using ClassifyPointOnFace to find the faces that touch the current path end, and gathers
 * points and face indices into an IwMeshPath. The ray-fire methods each call
 * IwMeshSolverBVH.MeshPointSolve and read the first solution. PlanarDepthVertexSmoothing computes
 * new positions in parallel, writes them back serially, then calls RayBasedProjection, which hands
 * the remaining vertices to RayBasedPurpendicularVertexProjection for the same compute-then-apply
 * pattern.
 */
using System;
using System.Collections.Concurrent;    // For Parallel.ForEach partitioning
using System.Runtime.Serialization;
using System.Collections.Generic;
using System.Threading.Tasks;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SolidsSharp.Mesh
{
    public partial class IwMesh : IwAObject, ISerializable, IIdentifiableContainer, IDisposable
    {
        /// <summary>
        /// Returns a path lying in the plane through pnt1 whose normal is the product of
        /// perpendicularDirection and the pnt1-to-pnt2 segment, walking from face1 toward face2 one
        /// neighbouring face at a time. Returns null when that product is near zero, when no points
        /// are gathered, when either path end lands more than 100 times Tolerance from its target,
        /// or when a segment leaves the search box on the reversed attempt. reverseStartDirection
        /// makes the walk leave pnt1 the other way; the method calls itself with it set to true at
        /// most once, because both recursive calls require it to be false.
        /// </summary>
        public IwMeshPath IntersectFaceToFace(int face1, int face2, IwVector3d pnt1, IwVector3d pnt2, IwVector3d perpendicularDirection, bool reverseStartDirection)
        {

            // Running length of the segments chained so far; once it exceeds the straight distance
            // between the points, the wrong-direction test below is enabled.
            double totalstartEndLength = 0.0;
            IwVector3d pntSegment = pnt2 - pnt1;
            double distanceBet2Points = pntSegment.Length();
            // A squared length below 1e-24 (a length below 1e-12) means the product vanishes, so
            // no plane normal can be formed.
            IwVector3d planeNormal = perpendicularDirection * pntSegment;
            if (planeNormal.LengthSquared() < 1e-24)
            {
                return null;
            }
            planeNormal.Unitize();


            // Search box: the bounding box of pnt1 and pnt2 grown by twice their distance, so
            // points 10 apart give a box expanded by 20; a cut segment lying entirely outside it
            // means the walk has strayed.
            IwExtent3d extent;
            extent = new IwExtent3d();
            extent.Init();
            extent.AddPoint3d(pnt1);
            extent.AddPoint3d(pnt2);
            extent.ExpandAbsolute(pntSegment.Length()*2.0);

            // Per-walk state: meshPath and faceIndices accumulate the result, addIndices is a
            // stack of faces to visit (last in, first out), processedFace stops a face from being
            // visited twice, and facesOf1stPoint and facesOf2dnPoint mark the faces touching pnt1
            // or pnt2, which get the start and end handling below.
            IwTArray<CacheFaceIntersectionSegment> faceIntersectionSegments = new IwTArray<CacheFaceIntersectionSegment>();
            IwTArray<IwVector3d> meshPath = new IwTArray<IwVector3d>();
            IwTArray<int> faceIndices = new IwTArray<int>();
            bool bReachedTargetFace = false;

            int nNextface = face1; 


            IwTArray<IwVector3d> lastIntersectPoints = new IwTArray<IwVector3d>();
            IwTArray<int> lastIndex = new IwTArray<int>();

            IwExtent3d newExtent;
            newExtent = new IwExtent3d();

            IwTArray<int> addIndices = new IwTArray<int>();
            IwTArray<int> vertexIndex = new IwTArray<int>();
            HashSet<int> processedFace = new HashSet<int>();

            IwTArray<int> facesOf1stPoint = new IwTArray<int>();
            IwTArray<int> facesOf2dnPoint = new IwTArray<int>();


            int faceIdx;

            // Seeding the stack: if pnt1 lies on an edge, the face across that edge is also a
            // start candidate; if on a vertex, every face around that vertex is. faceIdx receives
            // an edge index or a vertex index to match the classification.
            IwMeshFaceClassificationType face1Type =
            ClassifyPointOnFace(face1, pnt1, out faceIdx);

           

            // face1 is marked processed first so the edge and vertex branches below do not push
            // it; it is pushed after them, so it is the first face popped.
            bool isFace1Processed = processedFace.Add(face1);
            // push the first and second mesh faces on the stack
            if (face1Type == IwMeshFaceClassificationType.OnEdge)
            {
                // radialEdgeIndex leads to the paired edge on the adjacent face; a negative edge
                // index or face index means there is no face to add.
                int fstFaceEdgeIndex = MeshEdges[faceIdx].radialEdgeIndex;
                if (fstFaceEdgeIndex >= 0)
                {
                    int fstFaceFaceIndex = MeshEdges[fstFaceEdgeIndex].faceIndex;
                    if (fstFaceFaceIndex >= 0)
                    {
                        if (!processedFace.Contains(fstFaceFaceIndex))
                        {
                            addIndices.Add(fstFaceFaceIndex);
                            bool isRadialFaceAdded = facesOf1stPoint.AddUnique(fstFaceFaceIndex);
                        }
                    }
                }
            }
            else if (face1Type == IwMeshFaceClassificationType.OnVertex)
            {
                // Every face around the vertex becomes a start candidate, except face1, which is
                // already marked processed.
                GetFaceIndicesOfVertexIndex(faceIdx, vertexIndex);
                foreach (int globalVrtxIdx in vertexIndex)
                {
                    if (!processedFace.Contains(globalVrtxIdx))
                    {
                        addIndices.Add(globalVrtxIdx);
                        bool isVertexFaceAdded = facesOf1stPoint.AddUnique(globalVrtxIdx);
                    }
                }
            }

            addIndices.Add(face1);
            bool isFace1Added = facesOf1stPoint.AddUnique(face1);
            // The faces touching pnt2 are only recorded, never pushed: reaching one of them is
            // what triggers the end handling, and the walk itself gets there through neighbour
            // gathering.
            IwMeshFaceClassificationType face2Type =
            ClassifyPointOnFace(face2, pnt2, out faceIdx);
           
            bool isFace2Added = facesOf2dnPoint.AddUnique(face2);
            if (face2Type == IwMeshFaceClassificationType.OnEdge)
            {
                int snd_radialFace_idx = MeshEdges[faceIdx].radialEdgeIndex;
                if (snd_radialFace_idx >= 0)
                {
                    int snd_radialFace_faceIdx = MeshEdges[snd_radialFace_idx].faceIndex;
                    if (snd_radialFace_faceIdx >= 0)
                    {
                        bool isRadialFace2Added = facesOf2dnPoint.AddUnique(snd_radialFace_faceIdx);
                    }
                }
            }
            else if (face2Type == IwMeshFaceClassificationType.OnVertex)
            {
                GetFaceIndicesOfVertexIndex(faceIdx, vertexIndex);
                foreach (int globalVrtxIdx in vertexIndex)
                {
                    bool isVertexFaceAdded = facesOf2dnPoint.AddUnique(globalVrtxIdx);
                }

            }

            // Counts how often the wrong-direction test fires; above 4 the walk restarts reversed.
            int numreversePath = 0;
            // Each pass pops one face, cuts it with the plane, turns its cut segments into a chunk
            // of points (lastIntersectPoints, with the faces in lastIndex), joins the chunk to
            // meshPath and then pushes only the faces next to the new path end. The loop ends when
            // the target is reached or no face is left to visit.
            while (!bReachedTargetFace && addIndices.Size > 0)
            {
                nNextface = addIndices.LastElement;
                if (!processedFace.Contains(nNextface))
                {
                    bool isNextFaceProcessed = processedFace.Add(nNextface);
                }
                addIndices.RemoveLast();
                // classify the plane with the current face
                IntersectPlaneWithFace(nNextface, pnt1, planeNormal, faceIntersectionSegments);
                // At most one cut segment per face is expected; more than one raises an assertion,
                // and the segments are then processed in turn.
                if (faceIntersectionSegments.Size > 1)
                {
                    IwAssert.Fails();
                }


                // The chunk is rebuilt from scratch for each face.
                lastIntersectPoints.ReSet();
                lastIndex.ReSet();
                foreach (CacheFaceIntersectionSegment segment in faceIntersectionSegments)
                {
                    IwVector3d segDirection = segment.endPoint - segment.startPoint;
                    // Segments shorter than Tolerance contribute nothing and are skipped.
                    if (segDirection.Length() < this.Tolerance)
                        continue;


                    // Extra caution step to eliminate wrong direction 
                    // Safety Step 
                    if (totalstartEndLength > distanceBet2Points)
                    {
                        // Wrong-direction test: the path is judged to be heading away when its
                        // last step points against pnt1-to-pnt2 (negative dot product), pnt2 is
                        // farther from the path end than it is from pnt1, and the reversed step
                        // lies within 45 degrees of pnt1-to-pnt2.
                        if (meshPath.Size >= 2)
                        {
                            IwVector3d lastSegment = meshPath.LastElement - meshPath.NextToLastElement;
                            double val = lastSegment.Dot(pntSegment);
                            if (val < 0)
                            {
                                if (pnt2.DistanceBetween(meshPath.LastElement) > distanceBet2Points)
                                {
                                    lastSegment = -1.0 * lastSegment;
                                    if (lastSegment.AngleBetweenInDegrees(pntSegment) < 45.0)
                                    {
                                        ++numreversePath;
                                        // The fifth such hit restarts the whole search from pnt1
                                        // in the reversed direction; on the reversed attempt the
                                        // hits are only counted.
                                        if (numreversePath > 4 && !reverseStartDirection)
                                        {
                                            IwMeshPath dd = IntersectFaceToFace(face1, face2, pnt1, pnt2, perpendicularDirection, true);
                                            return dd;
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // newExtent is reused for every segment, so it is reinitialised before the two
                    // endpoints are added.
                    newExtent.Init();
                    newExtent.AddPoint3d(segment.startPoint);
                    newExtent.AddPoint3d(segment.endPoint);

                    // check of the segement is part of the extent, consider
                    if (newExtent.AreDisjoint(extent))
                    {
                        // A segment outside the search box means the walk went the wrong way: the
                        // first attempt retries reversed, and the reversed attempt gives up with
                        // null.
                        if (!reverseStartDirection)
                        {
                            IwMeshPath dd = IntersectFaceToFace(face1, face2, pnt1, pnt2, perpendicularDirection, true);
                            return dd;
                        }
                        else
                        {
                            return null;
                        }
                    }
                    
                    // check fro degeneracy


                    var frm_face1 = facesOf1stPoint.DoesContainElement(nNextface); ;
                    // Start handling for faces touching pnt1. LineClosestPoint gives pnt1's
                    // parameter along the segment, 0 at startPoint and 1 at endPoint; pnt1 counts
                    // as lying on the segment when that parameter is strictly between 0 and 1 and
                    // the foot point is within Tolerance.
                    if (frm_face1)
                    {
                        double parameter1;
                        IwGeometryUtilities.LineClosestPoint(segment.startPoint, segDirection, pnt1, out parameter1);
                        if (parameter1 > 0 && parameter1 < 1.0)
                        {
                            IwVector3d closestPntOnsegment = segment.startPoint + parameter1 * segDirection;
                            if (closestPntOnsegment.DistanceBetween(pnt1) < this.Tolerance)
                            {
                                // Gather all initial Points
                                lastIntersectPoints.Add(closestPntOnsegment);
                                double par1, par2;
                                // The endpoint to follow from pnt1 is chosen by projecting both
                                // endpoints onto the pnt1-to-pnt2 line. With pnt1 at x=0, pnt2 at
                                // x=10 and the segment running from x=3 to x=-2, par1 is 0.3 and
                                // par2 is -0.2, so startPoint is kept; on the reversed attempt the
                                // signs flip to -0.3 and 0.2, and endPoint is kept instead.
                                IwGeometryUtilities.LineClosestPoint(pnt1, pntSegment, segment.startPoint, out par1);
                                IwGeometryUtilities.LineClosestPoint(pnt1, pntSegment, segment.endPoint, out par2);
                                if (reverseStartDirection)
                                {
                                    par1 = -par1;
                                    par2 = -par2;
                                }
                                if (par1 > par2 && par1 > 0.0)
                                {
                                    // If the chosen endpoint coincides with pnt1, the segment
                                    // gives no length from pnt1 in that direction, so pnt1 is
                                    // withdrawn and the segment skipped.
                                    if (lastIntersectPoints.LastElement.DistanceBetween(segment.startPoint) < this.Tolerance)
                                    {
                                        lastIntersectPoints.RemoveLast();
                                        continue;
                                    }
                                    lastIntersectPoints.Add(segment.startPoint);
                                    lastIndex.Add(nNextface);
                                }
                                else
                                {
                                    if (lastIntersectPoints.LastElement.DistanceBetween(segment.endPoint) < this.Tolerance)
                                    {
                                        lastIntersectPoints.RemoveLast();
                                        continue;
                                    }
                                    lastIntersectPoints.Add(segment.endPoint);
                                    lastIndex.Add(nNextface);
                                }
                                // The chunk now runs from pnt1 to the chosen endpoint; unless this
                                // face is also face2, the chaining step below is skipped so the
                                // other half of the segment is not added.
                                if (nNextface != face2)
                                {
                                    continue;
                                }
                                // vertex-vertex case
                                // we need to connect
                                IwGeometryUtilities.LineClosestPoint(segment.startPoint, segDirection, pnt2, out parameter1);
                                // When pnt2 also lies inside this segment of face2, the chunk is
                                // replaced by just pnt1 and pnt2, joining them directly. The
                                // bounds 1e-12 and 0.999999999999 exclude pnt2 sitting on a
                                // segment endpoint.
                                if (parameter1 > 1e-12 && parameter1 < 0.999999999999)
                                {
                                    lastIntersectPoints.ReSet();
                                    lastIndex.ReSet();
                                    lastIntersectPoints.Add(pnt1);
                                    lastIntersectPoints.Add(pnt2);
                                    lastIndex.Add(nNextface);
                                    continue;
                                }
                            }
                        }
                        else
                        {
                            // Here pnt1 projects outside the open span of the segment. A parameter
                            // above 0.5 means endPoint is nearer pnt1's foot, so the points are
                            // swapped to make the nearer one startPoint. The segment is then
                            // skipped if its midpoint projects below 0 or above 1 on the
                            // pnt1-to-pnt2 line.
                            if (parameter1 > 0.5)
                            {
                                segment.SwapPoints();
                            }
                            IwGeometryUtilities.LineClosestPoint(pnt1, pntSegment,
                                                  0.5 * (segment.startPoint + segment.endPoint),
                                                  out parameter1);
                            if (parameter1 < 0 || parameter1 > 1)
                            {
                                continue;
                            }
                        }
                    }
                    // ends
                    // case for plane-face intersection ends
                    
                    var frm_face2 = facesOf2dnPoint.DoesContainElement(nNextface);
                    // End handling for faces touching pnt2, using the same on-segment test against
                    // pnt2. A hit sets bReachedTargetFace and skips chaining for this segment,
                    // unless the path already ends at pnt2's foot point.
                    if (frm_face2)
                    {
                        double par1;
                        IwGeometryUtilities.LineClosestPoint(segment.startPoint, segDirection, pnt2, out par1);
                        if (par1 > 0 && par1 < 1)
                        {
                            IwVector3d closestPntOnSeg = segment.startPoint + par1 * segDirection;
                            if (closestPntOnSeg.DistanceBetween(pnt2) < this.Tolerance)
                            {
                                // With a path already built, the chunk becomes the path end
                                // followed by pnt2's foot point; the join step then measures a
                                // zero gap at the front and drops the repeated path end.
                                if (meshPath.Size > 0)
                                {
                                    if (meshPath.LastElement.DistanceBetween(closestPntOnSeg) < this.Tolerance)
                                    {
                                        continue;
                                    }
                                    lastIntersectPoints.Add(meshPath.LastElement);
                                    lastIntersectPoints.Add(closestPntOnSeg);
                                    lastIndex.Add(nNextface);
                                }
                                else if (lastIntersectPoints.Size == 0)
                                {
                                    // With nothing gathered yet, par2 measures from pnt2 back
                                    // toward pnt1: a positive value puts startPoint on pnt1's
                                    // side, so the chunk runs from startPoint to pnt2, and
                                    // otherwise from pnt2 to endPoint.
                                    double par2;
                                    IwGeometryUtilities.LineClosestPoint(pnt2, -pntSegment, segment.startPoint, out par2);
                                    if (par2 > 0)
                                    {
                                        if (segment.startPoint.DistanceBetween(closestPntOnSeg) < this.Tolerance)
                                        {
                                            continue;
                                        }
                                        lastIntersectPoints.Add(segment.startPoint);
                                        lastIntersectPoints.Add(closestPntOnSeg);
                                        lastIndex.Add(nNextface);
                                    }
                                    else
                                    {
                                        if (segment.endPoint.DistanceBetween(closestPntOnSeg) < this.Tolerance)
                                        {
                                            continue;
                                        }
                                        lastIntersectPoints.Add(closestPntOnSeg);
                                        lastIntersectPoints.Add(segment.endPoint);
                                        lastIndex.Add(nNextface);
                                    }
                                }
                                // If the chunk already holds points from the start handling for
                                // this face, they stay as they are and only the flag is set.
                                bReachedTargetFace = true;
                                continue;
                            }
                        }
                        else
                        {
                            IwGeometryUtilities.LineClosestPoint(pnt1, pntSegment, 
                                                  0.5 * (segment.startPoint + segment.endPoint), 
                                                  out par1);
                            if (par1 < 0 || par1 > 1)
                            {
                                continue;
                            }
                        }
                    }

                    // some house keeping
                    if (lastIntersectPoints.Size > 0)
                    {
                        // Chaining: the segment is attached at whichever chunk end it touches
                        // within Tolerance. Its far endpoint is placed at the front or back, with
                        // the face index placed to match, and its length is added to
                        // totalstartEndLength. A segment touching neither end raises an assertion,
                        // and nothing is added for it.
                        IwVector3d first = lastIntersectPoints.FirstElement;
                        IwVector3d last = lastIntersectPoints.LastElement;
                        if (first.DistanceBetween(segment.startPoint) < this.Tolerance)
                        {
                            totalstartEndLength += lastIntersectPoints.FirstElement.DistanceBetween(segment.endPoint);
                            lastIntersectPoints.InsertAt(0, segment.endPoint);
                            lastIndex.InsertAt(0, nNextface);
                        }
                        else if (first.DistanceBetween(segment.endPoint) < this.Tolerance)
                        {
                            totalstartEndLength += lastIntersectPoints.FirstElement.DistanceBetween(segment.startPoint);
                            lastIntersectPoints.InsertAt(0, segment.startPoint);
                            lastIndex.InsertAt(0, nNextface);
                        }
                        else if (last.DistanceBetween(segment.startPoint) < this.Tolerance)
                        {
                            totalstartEndLength += lastIntersectPoints.LastElement.DistanceBetween(segment.endPoint);
                            lastIntersectPoints.Add(segment.endPoint);
                            lastIndex.Add(nNextface);
                        }
                        else if (last.DistanceBetween(segment.endPoint) < this.Tolerance)
                        {
                            totalstartEndLength += lastIntersectPoints.LastElement.DistanceBetween(segment.startPoint);
                            lastIntersectPoints.Add(segment.startPoint);
                            lastIndex.Add(nNextface);
                        }
                        else
                        {
                            // error case
                           IwAssert.Fails();
                        }
                    }
                    else
                    {
                        // The first segment of a chunk seeds it with both endpoints in their
                        // stored order; the join step decides the orientation.
                        lastIntersectPoints.Add(segment.startPoint);
                        lastIntersectPoints.Add(segment.endPoint);
                        lastIndex.Add(nNextface);
                        totalstartEndLength += segment.startPoint.DistanceBetween(segment.endPoint);
                    }
                }

                // A face whose cut produced nothing is skipped; the stack is left as it is, so any
                // remaining seeded faces are still tried.
                if (lastIntersectPoints.Size == 0) // intersection was not successful
                {
                    continue;
                }

                // collect all the points and faces
                if (meshPath.Size > 0)
                {
                    // Join: the chunk is turned so that the end nearer the current path end comes
                    // first, that shared point is dropped, and the rest is appended. A gap over
                    // 100 times Tolerance only raises a message. For a path ending at P and a
                    // chunk [Q, R] with R on P, distance2 is smaller, so the chunk becomes [R, Q]
                    // and only Q is appended.
                    IwVector3d startpoint = meshPath.LastElement;
                    IwVector3d startpoint1 = lastIntersectPoints.FirstElement;
                    double distance1 = startpoint.DistanceBetween(startpoint1);
                    IwVector3d startpoint2 = lastIntersectPoints.LastElement;
                    double distance2 = startpoint.DistanceBetween(startpoint2);
                    if (distance1 < distance2)
                    {
                        if (distance1 > Tolerance * 100.0)
                        {
                            IwAssert.Message("Intersection Filter");
                        }
                        lastIntersectPoints.RemoveFirst();
                        meshPath.Append(lastIntersectPoints);
                        faceIndices.Append(lastIndex);
                    }
                    else
                    {
                        if (distance2 > Tolerance * 100.0)
                        {
                            IwAssert.Message("Intersection Filter");
                        }
                        // Points and face indices are reversed together so each face index keeps
                        // its position relative to the chunk order.
                        lastIntersectPoints.ReverseArray();
                        lastIndex.ReverseArray();
                        lastIntersectPoints.RemoveFirst();
                        meshPath.Append(lastIntersectPoints);
                        faceIndices.Append(lastIndex);
                    }
                }
                else
                {
                    meshPath.Append(lastIntersectPoints);
                    faceIndices.Append(lastIndex);
                }

                // && binds tighter than ||, so the walk stops either when the path has at least
                // two points and ends within Tolerance of pnt2, or when the end handling flagged
                // the target face.
                if (meshPath.Size > 1 && pnt2.DistanceBetween(meshPath.LastElement) < this.Tolerance || bReachedTargetFace)
                    break;

                // Gather neighbor faces. Consider only faces (not vertices or edges) that were intersected.
                addIndices.ReSet();
                // gets the last points.

                IwVector3d lastPoint = meshPath.LastElement;
                int LastlastPointEnt;
                // The stack has just been cleared, so the walk continues only from the new path
                // end. Classifying that end against the current face picks the next faces: the
                // face across the edge it lies on, or all faces around the vertex it lies on,
                // skipping processed ones. An end inside the face gives no neighbours, the stack
                // stays empty, and the loop ends.
                IwMeshFaceClassificationType res = ClassifyPointOnFace(nNextface, lastPoint, out LastlastPointEnt);

                switch (res)
                {
                    case IwMeshFaceClassificationType.OnFace:
                        {
                            break; // catch-all case
                        }
                    case IwMeshFaceClassificationType.OnVertex:
                        {
                            // get all the faces connected by the given vertex
                            GetFaceIndicesOfVertexIndex(LastlastPointEnt, vertexIndex);
                            foreach (int v in vertexIndex)
                            {
                                if (!processedFace.Contains(v))
                                {
                                    addIndices.Add(v);
                                }
                            }
                            break;
                        }
                    case IwMeshFaceClassificationType.OnEdge:
                        {
                            int radialFace_idx = MeshEdges[LastlastPointEnt].radialEdgeIndex;
                            if (radialFace_idx >= 0)
                            {
                                int radialFace_faceIdx = MeshEdges[radialFace_idx].faceIndex;
                                if (radialFace_faceIdx >= 0)
                                {
                                    if (!processedFace.Contains(radialFace_faceIdx))
                                    {
                                        addIndices.Add(radialFace_faceIdx);
                                    }
                                }
                            }
                            break;
                        }
                    default: break;
                }


            }

            // With no points gathered, there is no path to return.
            if (meshPath.Size == 0)
            {
                return null;
            }

            IwVector3d firstPointOnPath = meshPath[0];
            double dist1stPath = firstPointOnPath.DistanceBetween(pnt1);
            IwVector3d lastPointOnPath = meshPath.LastElement;
            double dist2ndPath = lastPointOnPath.DistanceBetween(pnt2);

            // check if the path is too far off
            if (dist1stPath > this.Tolerance*100.0)
            {
                // If the first point is too far from pnt1 but the second point is close, the first
                // point and the first face index are dropped, and the distance is measured again
                // from the new first point.
                firstPointOnPath = meshPath[1];
                if (firstPointOnPath.DistanceBetween(pnt1) < this.Tolerance*100.0)
                {
                    meshPath.RemoveFirst();
                    faceIndices.RemoveFirst();
                    firstPointOnPath = meshPath[0];
                    dist1stPath = firstPointOnPath.DistanceBetween(pnt1);
                }
            }
            // Either end farther than 100 times Tolerance from its target rejects the path.
            if (dist1stPath > this.Tolerance*100.0 || dist2ndPath > this.Tolerance*100.0)
            {
                return null; // don't create a path that is too weird (e.g., did not connect with the initial faces)
            }

            return new IwMeshPath(this, meshPath, faceIndices,planeNormal);
        }

        /// <summary>
        /// Checks each edge of the face in turn, testing the two endpoints before the segment
        /// itself; the first test within Tolerance wins. entIndex receives a mesh vertex index for
        /// OnVertex, a mesh edge index for OnEdge and faceIndex itself for OnFace. Because edges
        /// are visited in order, a point within Tolerance of an earlier edge's interior is reported
        /// OnEdge even if it is also within Tolerance of a vertex that a later edge would have
        /// found.
        /// </summary>
        public IwMesh.IwMeshFaceClassificationType ClassifyPointOnFace(int faceIndex, IwVector3d pntToClassify, out int entIndex)
        {
            entIndex = -1;
            IwTArray<int> vEdgeIndices = new IwTArray<int>();
            GetEdgeIndicesOfFaceIndex(faceIndex, vEdgeIndices);
            foreach (int edgeIdx in vEdgeIndices)
            {
                IwVector3d ptA = VertexPoints[MeshEdges[edgeIdx].startVertex];
                IwVector3d ptB = VertexPoints[MeshEdges[edgeIdx].endVertex];
                if (pntToClassify.DistanceBetween(ptA) < Tolerance)
                {
                    entIndex = MeshEdges[edgeIdx].startVertex;
                    return IwMesh.IwMeshFaceClassificationType.OnVertex;
                }
                if (pntToClassify.DistanceBetween(ptB) < Tolerance)
                {
                    entIndex = MeshEdges[edgeIdx].endVertex;
                    return IwMesh.IwMeshFaceClassificationType.OnVertex;
                }
                Double tolerance;
                Double fact;
                // The distance from the point to the segment arrives in the out variable named
                // tolerance and is compared with the mesh's Tolerance.
                IwGeometryUtilities.SegmentPointDistance(ptA, ptB, pntToClassify, out tolerance, out fact);
                if (tolerance < Tolerance)
                {
                    entIndex = edgeIdx;
                    return IwMesh.IwMeshFaceClassificationType.OnEdge;
                }
            }
            entIndex = faceIndex;
            return IwMesh.IwMeshFaceClassificationType.OnFace;
        }
        /// <summary>
        /// Bounding box of the two vertex points of one mesh edge.
        /// </summary>
        private IwExtent3d GetMeshEdgeExtent(IwMeshEdge e)
        {
            int from = e.startVertex;
            int to = e.endVertex;
            IwExtent3d retval;
            retval = new IwExtent3d();
            retval.Init();
            retval.AddPoint3d(VertexPoints[from]);
            retval.AddPoint3d(VertexPoints[to]);
            return retval;
        }


        /// <summary>
        /// Fires a ray from point along -normal and then along +normal, and keeps the hit with the
        /// smaller m_dSolutionValue from the solver. success stays false when neither direction
        /// yields a solution, and the solver is given the squared search radius. For example,
        /// values of 3.0 downward and 1.5 upward return the upward hit.
        /// </summary>
        public void RayFireUpDownOnMesh(IwVector3d point, IwVector3d normal, double dTol, double maxSearchRadius, out bool success, out IwVector3d rayMeshIntersection)
        {
            success = false;
            rayMeshIntersection = IwVector3d.Zero;

            // Sentinel start for the minimum; only a real solution below it sets success.
            double minmagnitude = 1.7976931348623158e+307;

            IwSolutionArray soln = new IwSolutionArray(4);

            double maxSearchRadSquared = maxSearchRadius * maxSearchRadius;

            IwVector3d temp_ = (-1.0) * normal;

            IwVector3d[] vUnitVectors = new IwVector3d[2];
            vUnitVectors[0] = temp_;

            IwVector3d c_meshRayIntersectPnt = IwVector3d.Zero;
            for (int iUpDown = 0; iUpDown < 2; ++iUpDown)
            {
                IwMeshSolverBVH.MeshPointSolve(this, point, IwSolverOperationType.RayFire, IwSolutionRequestedType.Single, dTol, maxSearchRadSquared,
                                              vUnitVectors, soln);
                // The direction slot is switched after the first solve, so pass 0 fires along
                // -normal and pass 1 along +normal.
                vUnitVectors[0] = normal;
                if (soln.Size == 0)
                    continue;
                IwSolution p_0 = soln[0];

                // Because the comparison is strict, a tie keeps the downward hit found first.
                double magnitude = p_0.m_vStart.m_dSolutionValue;
                if (magnitude < minmagnitude)
                {
                    minmagnitude = magnitude;
                    c_meshRayIntersectPnt = new IwVector3d 
                    { 
                        x = p_0.m_vStart[0],
                        y = p_0.m_vStart[1],
                        z = p_0.m_vStart[2]
                    };
                }
            }
            if (minmagnitude < 1.7976931348623158e+307)
            {
                success = true;
                rayMeshIntersection = c_meshRayIntersectPnt;
            }
        }

        /// <summary>
        /// Same up-and-down search, but each ray starts averageEdgeLength behind point along its
        /// own direction, uses the RayfireWithNormal operation, and also receives +normal in the
        /// second slot of vUnitVectors. With point at z=0, normal +z and averageEdgeLength 2, the
        /// first ray starts at z=2 firing down and the second at z=-2 firing up.
        /// </summary>
        public void RayFireUpDownOnMeshWithNormal(IwVector3d point, IwVector3d normal, double dTol, double averageEdgeLength, double maxSearchRadius, out bool success, out IwVector3d rayMeshIntersection)
        {
            success = false;
            rayMeshIntersection = IwVector3d.Zero;

            double minmagnitude = 1.7976931348623158e+307;

            IwSolutionArray soln = new IwSolutionArray(4);

            double maxSearchRadSquared = maxSearchRadius * maxSearchRadius;

            IwVector3d temp_ = (-1.0) * normal;

            IwVector3d[] vUnitVectors = new IwVector3d[2];
            vUnitVectors[0] = temp_;
            vUnitVectors[1] = normal;

            IwVector3d c_meshRayIntersectPnt = IwVector3d.Zero;
            for (int iUpDown = 0; iUpDown < 2; ++iUpDown)
            {
                IwMeshSolverBVH.MeshPointSolve(this, point - averageEdgeLength * vUnitVectors[0], IwSolverOperationType.RayfireWithNormal, IwSolutionRequestedType.Single, dTol, maxSearchRadSquared,
                                              vUnitVectors, soln);
                vUnitVectors[0] = normal;
                if (soln.Size == 0)
                    continue;
                IwSolution p_0 = soln[0];

                double magnitude = p_0.m_vStart.m_dSolutionValue;
                if (magnitude < minmagnitude)
                {
                    minmagnitude = magnitude;
                    c_meshRayIntersectPnt = new IwVector3d
                    {
                        x = p_0.m_vStart[0],
                        y = p_0.m_vStart[1],
                        z = p_0.m_vStart[2]
                    };
                }
            }
            if (minmagnitude < 1.7976931348623158e+307)
            {
                success = true;
                rayMeshIntersection = c_meshRayIntersectPnt;
            }
        }

        // helper function for Rayfiring

        public void RayFireOnMesh(IwVector3d point, IwVector3d rayVector, double maxSearchRadius, double dTol, out bool success, out IwVector3d rayMeshIntersection, out IwVector3d meshNormal, out int meshFaceIndex)
        {
            // Fires one ray from point along rayVector and returns the first solution's point.
            // When that solution's first object is an IwBVHObject, the hit face index and the
            // normal from ComputeFaceNormal are also returned. success is true whenever any
            // solution exists, so success can come with meshNormal zero and meshFaceIndex -1.
            success = false;
            rayMeshIntersection = IwVector3d.Zero;
            meshNormal = IwVector3d.Zero;
            meshFaceIndex = -1;

            IwSolutionArray soln = new IwSolutionArray(4);

            double maxSearchRadSquared = maxSearchRadius * maxSearchRadius;

            IwVector3d[] vUnitVectors = new IwVector3d[2];
            vUnitVectors[0] = rayVector;

            IwMeshSolverBVH.MeshPointSolve(this, point, IwSolverOperationType.RayFire, IwSolutionRequestedType.Single, dTol, maxSearchRadSquared,
                                            vUnitVectors, soln);
            
            if (soln.Size == 0)
            {
                return;
            }

            IwSolution sln = soln[0];

            rayMeshIntersection = new IwVector3d 
                { 
                    x = sln.m_vStart[0],
                    y = sln.m_vStart[1],
                    z = sln.m_vStart[2]
                };
                
            // find the plane equation 
            // intersection with the prospective plane
            IwBVHObject p_BVHobj = sln.m_apObjects[0] as IwBVHObject;
            if (p_BVHobj != null)
            {
                meshNormal = ComputeFaceNormal(p_BVHobj.m_meshFace);
                meshFaceIndex = p_BVHobj.m_meshFace;    
            }
            success = true;
        }

        /// <summary>
        /// Holds the vertices of lamina edges still by putting both ends of every lamina edge into
        /// the ignore set. It then runs numPasses passes with shift and projection limits of 4.0
        /// and a blend factor of 1.0, so each pass moves the remaining vertices fully to their
        /// smoothed positions.
        /// </summary>
        public void PlanarDepthVertexSmoothing(IwPolyBrep brep, int numPasses)
        {
            HashSet<IwPolyVertex> ignore_fixedbreak = new HashSet<IwPolyVertex>();

            IwTArray<IwPolyEdge> laminaEdges = new IwTArray<IwPolyEdge>();
            brep.GetLaminaEdges(laminaEdges);
            foreach(IwPolyEdge edge in laminaEdges)
            {
                bool res0 = ignore_fixedbreak.Add(edge.StartVertex);
                bool res1 = ignore_fixedbreak.Add(edge.EndVertex);
            }
            for (int i = 0; i < numPasses; ++i)
            {
                PlanarDepthVertexSmoothing(brep, 4.0, 4.0, ignore_fixedbreak, 1.0);
            }
        }

        /// <summary>
        /// One pass: the start vertices of frozen edges, unless ignored, go into fixedVertices,
        /// which ProjectNeighboringFaces receives. The vertices to move are those that are neither
        /// frozen nor ignored. Their new positions are computed in parallel and blended in
        /// serially, and RayBasedProjection then projects the non-ignored vertices.
        /// </summary>
        public void PlanarDepthVertexSmoothing(IwPolyBrep pBrep, double maxShiftDistance, double maxProjectionScale, HashSet<IwPolyVertex> ignoreVerts, double dLamda)
        {
            if (pBrep == null)
            {
                return;
            }

            HashSet<IwPolyVertex> fixedVertices = new HashSet<IwPolyVertex>();
            foreach (IwPolyEdge edge in pBrep.GetPolyEdges())
            {
                if (!ignoreVerts.Contains(edge.StartVertex))
                {
                    if (edge.IsFrozen)
                    {
                        bool res = fixedVertices.Add(edge.StartVertex);
                    }
                }
            }

            // The array comes from IwPolyVertex.Bin, is filled from the brep, and is then narrowed
            // in place to the filtered list.
            IwTArray<IwPolyVertex> vertices = IwPolyVertex.Bin.RecycleArray();
            pBrep.GetPolyVertices(vertices);
            if (ignoreVerts != null)
            {
                IwTArray<IwPolyVertex> filtered_verts = new IwTArray<IwPolyVertex>();
                foreach (IwPolyVertex vert in vertices)
                {
                    if (!vert.IsFrozen)
                    {
                        if(!ignoreVerts.Contains(vert))
                        {
                            filtered_verts.Add(vert);
                        }
                    }
                }
                vertices.ReSet();
                int stat = vertices.Append(filtered_verts);
            }

            IwTArray<IwVector3d> smoothShiftVector = new IwTArray<IwVector3d>();
            int vertexCount = vertices.Size;
            if (vertexCount == 0)
            {
                return;
            }
            smoothShiftVector.SetSize(vertexCount);

            int numCores = System.Environment.ProcessorCount;
            // Partitioner splits the indices into contiguous ranges of vertexCount /
            // ProcessorCount, at least 1, so 1000 vertices on 8 cores give ranges of 125. Each
            // index belongs to exactly one range and writes its own slot of the pre-sized array,
            // so no two workers write the same element.
            var sm_rangePartitioner = Partitioner.Create(0, vertexCount, Math.Max(1, vertexCount / numCores));
            ParallelLoopResult loop1 = Parallel.ForEach(sm_rangePartitioner,
                                            range =>
                                            {
                                                for (int i = range.Item1; i < range.Item2; i++)
                                                {
                                                    // get projected neighbors 
                                                    IwVector3d[] neighbors = ProjectNeighboringFaces(vertices[i], maxShiftDistance, fixedVertices);
                                                    
                                                    // get taubin shift vector
                                                    smoothShiftVector[i] = SmoothOuterCorner(0.95, neighbors, vertices[i].Point);
                                                }
                                            }
                                      );
            // This method moves no vertex until the parallel loop has finished, so every position
            // in the pass was computed from the same starting positions, whatever order the ranges
            // ran in.
            for (int i = 0; i < vertices.Size; ++i)
            {
                // dLamda blends old and new: 1.0 takes the smoothed position, 0.0 leaves the
                // vertex in place, and 0.5 goes halfway. SmoothOuterCorner's result is used here
                // as a position, not added as an offset.
                vertices[i].Point = dLamda * smoothShiftVector[i] + (1.0 - dLamda) * vertices[i].Point;
            }
            // The projection step receives the same ignore set, so ignored vertices are left in
            // place there as well.
            RayBasedProjection(pBrep, maxProjectionScale, ignoreVerts);
        }
     
        /// <summary>
        /// Collects every brep vertex not in ignoreVerts, frozen or not, and projects them; nothing
        /// happens when none remain.
        /// </summary>
        public void RayBasedProjection(IwPolyBrep brep, double maxProjectionScale, HashSet<IwPolyVertex> ignoreVerts)
        {
            IwTArray<IwPolyVertex> verts = brep.GetPolyVertices();
            IwTArray<IwPolyVertex> verts2Project = new IwTArray<IwPolyVertex>();
            foreach (IwPolyVertex vert in verts)
            {
                if (!ignoreVerts.Contains(vert))
                {
                    verts2Project.Add(vert);
                }
            }
            if (verts2Project.Size == 0)
            {
                return;
            }
            RayBasedPurpendicularVertexProjection(verts2Project, maxProjectionScale);
        }

        /// <summary>
        /// Projects vertices onto the mesh in parallel, passing
        /// maxProjectionDistanceRelativeToEdgeLength through to PerpendicularProjectVertex, and
        /// moves only the vertices whose projection succeeded. Results go into per-index slots
        /// first, so no projection in the loop sees another vertex already moved.
        /// </summary>
        public void RayBasedPurpendicularVertexProjection(IwTArray<IwPolyVertex> vertices, double maxProjectionDistanceRelativeToEdgeLength)
        {
            IwTArray<IwPolyVertex> preAllocated_matchedpoints = new IwTArray<IwPolyVertex>();
            IwTArray<IwVector3d> preAllocated_resultingPoints = new IwTArray<IwVector3d>();

            int vertexCount = vertices.Size;

            if (vertexCount == 0)
            {
                return;
            }

            // Both slot arrays are sized to the vertex count before the loop, so the workers only
            // assign to existing indices; the apply loop treats a null matched slot as a failed
            // projection.
            preAllocated_matchedpoints.SetSize(vertexCount);
            preAllocated_resultingPoints.SetSize(vertexCount);

            int numCores = System.Environment.ProcessorCount;
            // Same range split as in the smoothing pass: about vertexCount / ProcessorCount
            // indices per range, at least 1.
            var sm_rangePartitioner = Partitioner.Create(0, vertexCount, Math.Max(1, vertexCount / numCores));

            IwVector3d tempVertex;
            double shiftPar;
            bool test;
            this.PerpendicularProjectVertex(vertices[0], .1, 1, out test,out tempVertex, out shiftPar);


            ParallelLoopResult loop1 = Parallel.ForEach(sm_rangePartitioner,
                                            (range, loopState) =>
                                            {
                                                for ( int i = range.Item1; i < range.Item2; i++)
                                                {
                                                    IwVector3d projectedVertex;
                                                    double projectedShiftPar;
                                                    bool projected;
                                                    this.PerpendicularProjectVertex(vertices[i], maxProjectionDistanceRelativeToEdgeLength, 1, out projected, out projectedVertex, out projectedShiftPar);
                                                    preAllocated_resultingPoints[i] = projectedVertex;
                                                    // The projected point is stored even on failure, but
                                                    // the apply loop uses it only when the matched slot
                                                    // was set here.
                                                    if (projected)
                                                        preAllocated_matchedpoints[i] = vertices[i];
                                                }
                                            }
                                    );
            // Only slots holding a vertex, those whose projection hit the mesh, receive the
            // projected point.
            for (int i = 0; i < preAllocated_matchedpoints.Size; ++i)
            {
                if (preAllocated_matchedpoints[i] != null)
                {
                    preAllocated_matchedpoints[i].Point = preAllocated_resultingPoints[i];
                }
            }
        }

    }




}

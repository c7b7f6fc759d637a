using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using System.Threading.Tasks;
using IWAttributeArray = Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Core.IwAttribute>;
using IwPolyFaceArray = Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Polygon.IwPolyFace>;
using IwPolyEdgeArray = Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Polygon.IwPolyEdge>;
using IwPolyVertexArray = Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Polygon.IwPolyVertex>;
using IwVector3dArray = Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Core.IwVector3d>;

namespace Teltazo.SolidsSharp.Polygon
{
    public static partial class ExtensionMethodsForSubDModeling
    {
        /// <summary>
        /// This method quickly returns a vertex point depending upon whether
        /// the vertex was updated or not.  This method will return the vertex
        /// point of the vertex being passed in, or the point after being smoothed.
        /// This is useful while smoothing vertices as we smooth vertices without
        /// transforming the control mesh.
        /// <para>
        /// We perform the smoothing of the points to update, but the underlying control mesh
        /// wont be updated, until all smooth steps are performed, and then the control mesh.
        /// If the mesh wasn't smoothed then this method returns the actual vertex point.
        /// </para>
        /// <para>
        /// NOTE: This method is very high performance doesn't do any null or parameter checking
        /// as it's internal support code.  We caller is responsible for the parameters.
        /// </para>
        /// </summary>
        /// <param name="vertexToIndexMap">A map that maps a vertex to an index, that vertex.</param>
        /// <param name="vertexPoints">All of the smoothed point of this list of polyvertices.</param>
        /// <param name="vertex">The vertex to return the point on.</param>
        public static IwVector3d GetPointOfVertex(Dictionary<IwPolyVertex, int> vertexToIndexMap, IwVector3dArray vertexPoints, IwPolyVertex vertex)
        {
            // A vertex that is not in the map has not been smoothed, so its live point is
            // returned. No null checks are made, and a null map or vertex throws.
            IwVector3d result = vertex.Point;

            if (vertexToIndexMap.ContainsKey(vertex))
            {
                result = vertexPoints[vertexToIndexMap[vertex]];
            }

            return result;
        }

        /// <summary>
        /// Smooths a list of polyvertices for a subd object.
        /// </summary>
        /// <param name="controlMesh">The control mesh.</param>
        /// <param name="optionalMesh">The (optional) tesselated version of the control cage.
        /// If a tessellation of the control cage is passed as a paramter then if no suitable
        /// intersection can be found that is within the smoothing area defined.</param>
        /// <param name="verticesToSmooth">Vertices to fair (smooth), and optionally update (if it's safe to do so.)</param>
        /// <param name="smoothingPasses">The number of passes to smooth.</param>
        /// <param name="moveIncrement">The amount of movement each vertex has in a smoothing pass.</param>
        /// <param name="relaxByVertexEdgePermimeter">if <c>true</c>, fairing will be
        /// computed based off of the vertex and edge permiter (default is
        /// <c>false</c> using just the edges off the vertices).</param>
        /// <returns>The displacement of each smoothed vertex, keyed by its first polyedge.</returns>
        public static Dictionary<IwPolyEdge, IwVector3d> SmoothSubDVertices(
            this IwPolyBrep controlMesh,
            IwMesh optionalMesh,
            IEnumerable<IwPolyVertex> verticesToSmooth,
            int smoothingPasses,
            double moveIncrement,
            bool relaxByVertexEdgePermimeter)
        {
            var adjustment = new Dictionary<IwPolyEdge, IwVector3d>();

            HashSet<IwPolyEdge> tVertexEdges = new HashSet<IwPolyEdge>();

            FindTVertices(controlMesh, tVertexEdges);

            IwVector3dArray currentFairedPoints = new IwVector3dArray();
            IwVector3dArray previousFairedPoints = new IwVector3dArray();
            IwPolyVertexArray subdVertices = new IwPolyVertexArray();
            Dictionary<IwPolyVertex, int> vertexToIndexMap = new Dictionary<IwPolyVertex, int>();

            // A vertex listed twice in verticesToSmooth makes Dictionary.Add throw. Callers must
            // pass distinct vertices.
            foreach (IwPolyVertex vert in verticesToSmooth)
            {
                //To keep me out of trouble we're gonna just skip boundary vertices here.
                if (vert.IsLaminaVertex() == false)
                {
                    // The index recorded here is the vertex's slot in subdVertices and in both
                    // point arrays. The three arrays must stay the same length and order for
                    // GetPointOfVertex and the per-pass lookup to work.
                    vertexToIndexMap.Add(vert, subdVertices.Size);
                    subdVertices.Add(vert);
                    currentFairedPoints.Add(vert.Point);
                    previousFairedPoints.Add(vert.Point);

                }
            }

            int length = subdVertices.Size;

            if (length == 0)
            {
                // With nothing to smooth, the T-vertex search above has still run. An empty
                // dictionary is returned.
                return adjustment;
            }

            IwMesh tessellatedMesh = optionalMesh;

            if (tessellatedMesh != null)
            {
                //NOTE: This must be done here due to the SolidsSharp code being reenterent.
                //We want to ensure that we call this synchronously to get the 
                //mesh knows where it's supposed to go prior to iterating.  Then
                //when we iterate we can do it in parallel.
                tessellatedMesh.ClosestPoint(subdVertices[0].Point, tessellatedMesh.Tolerance, out bool intersects, out IwVector3d intersection);
            }

            for (int pass = 0; pass < smoothingPasses; pass++)
            {
                int count = Environment.ProcessorCount;
                // The chunk size is the vertex count divided by the core count, with a floor of 1
                // so a list shorter than the core count still yields ranges. For example, 10
                // vertices on 4 cores gives chunks of 2, so 5 ranges.
                var partitioner = Partitioner.Create(0, length, System.Math.Max(1, length / count));
                ParallelLoopResult result = Parallel.ForEach(partitioner, (range, loopState) =>
                {
                    // Handle the ranges that are being chucked down to each thread in the pool
                    // Using a nested loop  to iterate through elements in the assigned chunk
                    for (int i = range.Item1; i < range.Item2; i++)
                    {

                        IwPolyVertex vert = subdVertices[i];

                        IwVector3d point = currentFairedPoints[i];

                        // A constrained vertex is smoothed only if its constraint is to a
                        // reference. Any other constraint pins it in place for every pass.
                        if (vert.FindAttribute(325) is BrepConstraintAttribute constraint)
                        {
                            if (constraint.IsConstrainedToReference == false)
                            {
                                continue;
                            }
                        }

                        // Any tangency override pins the vertex, whatever the attribute's
                        // contents.
                        if (vert.FindAttribute(329) is BrepTangencyOverrideAttribute tOverride)
                        {
                            continue;
                        }

                        VertexSubDAttr creaseAttr = vert.GetSubDAttribute();

                        if (creaseAttr != null)
                        {
                            // If the strength of the crease is considered an edge, we do not need to smooth the edge
                            if (creaseAttr.IsCreaseAnEdge == true)
                            {
                                continue;
                            }
                        }

                        int edgeCount = vert.ComputeValence();

                        // Don't smooth these guys
                        if (edgeCount == 2)
                        {
                            continue;
                        }

                        int polyEdgeCount = 0;

                        // Both arrays are sized from the valence. The fan walk below must visit
                        // exactly edgeCount edges, or entries stay default and enter the average.
                        var arrayOfPointsJustTheEdges = new IwVector3d[edgeCount];
                        var arrayOfPointsIncludingFaceCenters = new IwVector3d[edgeCount * 2];

                        IwPolyEdge current = vert.FirstPolyEdge;

                        //This doesn't account for t-fittings exactly - it seems to read "the next smart edge" as being along the 
                        //edge of the face. But if you smooth from the other end, it gets it right.
                        if (tessellatedMesh != null)
                        {

                            //In a very FIFO way we're going to evaluate the following points.
                            //the mid point between this vertex, and the face center of
                            //the faces surrounding this vertex.  Then
                            //the mid point between this vertex and a mid point on 
                            //on an edge adjacent to this vertex;

                            for (int j = 0; j < edgeCount; j++)
                            {
                                IwPolyFace parent = current.PolyFace;
                                // The face center is the plain average of the face's control
                                // points.
                                IwVector3d faceCenter = IwGeom.Midpoint(parent.GetPoints()); //Out of the box, unpadded, control cage, face center.
                                IwVector3d endOfEdge;//Out of the box, unpadded, control cage, edge endpoint.

                                //Deal with t-vertices, if there is a t-vertex that counts as if there are two edges,
                                //unpadded, control cage, edge endpoint.
                                if (tVertexEdges.Contains(current))
                                {
                                    // For a T-vertex edge, the endpoint is the edge midpoint when
                                    // the two radial halves belong to different loops of the same
                                    // parent. Otherwise the endpoint is pushed a quarter of a
                                    // normal off the radial face's center, so the T counts as two
                                    // edges.
                                    var pair = current;
                                    var otherPair = current.Radial;

                                    // An edge whose radial is itself, or a radial in a different
                                    // loop of the same parent, is read from the radial side
                                    // instead.
                                    if ((otherPair.UniqueId == current.UniqueId) || (otherPair.IsFromSameParentAs(current.UniqueId) && otherPair.IsInDifferentParentLoopAs(current.UniqueId)))
                                    {
                                        pair = otherPair;
                                    }

                                    if (pair.UniqueId == current.UniqueId)
                                    {
                                        if (pair.IsFromSameParentAs(otherPair.UniqueId) && pair.IsInDifferentParentLoopAs(otherPair.UniqueId))
                                        {
                                            endOfEdge = IwGeom.Midpoint(pair.StartVertex.Point, pair.EndVertex.Point);
                                        }
                                        else
                                        {
                                            // The result is the midpoint between the start vertex
                                            // and a point 0.25 along the radial face's normal from
                                            // that face's center. The offset scale is fixed and
                                            // does not depend on model size.
                                            endOfEdge = IwGeom.Midpoint(pair.StartVertex.Point, pair.Radial.PolyFace.GetNormal() * 0.25 + IwGeom.Midpoint(pair.Radial.PolyFace.GetPoints()));
                                        }                                      
                                    }
                                    else
                                    {
                                        if (pair.IsFromSameParentAs(otherPair.UniqueId) == true && pair.IsInDifferentParentLoopAs(otherPair.UniqueId) == true)
                                        {
                                            endOfEdge = IwGeom.Midpoint(pair.StartVertex.Point, pair.EndVertex.Point);
                                        }
                                        else
                                        {
                                            endOfEdge = IwGeom.Midpoint(pair.StartVertex.Point, pair.Radial.PolyFace.GetNormal() * 0.25 + IwGeom.Midpoint(pair.Radial.PolyFace.GetPoints()));
                                        }
                                    }
                                }
                                //If there's not a t-vertex, next edge endpoint is control cage endpoint.
                                else
                                {
                                    // Without a T-vertex, the endpoint is the far end of the edge.
                                    endOfEdge = current.EndVertex.Point;

                                }

                                //If face center or the end of the edge are close to the point, this thing might be very close to the edge.
                                //Don't add them - we don't want to push the point into the edge. Seems to only cause issues when pushing
                                //toward edges fairly perpendicular to the surface in the tesselated control cage.


                                if (point.DistanceBetween(faceCenter) > 1e-12)
                                {
                                    // Slots alternate per edge: even index 2k holds the face
                                    // center of edge k, and odd index 2k+1 holds the midpoint
                                    // toward that edge's end. With valence 4, the array holds 8
                                    // points.
                                    arrayOfPointsIncludingFaceCenters[polyEdgeCount * 2] = faceCenter;
                                }
                                else
                                {
                                    // When the face center coincides with the vertex, the vertex's
                                    // own current faired point takes that slot. This keeps the
                                    // average from being pulled toward a degenerate target. The
                                    // lookup assumes current.StartVertex is in vertexToIndexMap,
                                    // so it throws for a vertex that was filtered out or not
                                    // passed in.
                                    arrayOfPointsIncludingFaceCenters[polyEdgeCount * 2] = currentFairedPoints[vertexToIndexMap[current.StartVertex]];
                                }


                                IwVector3d edgeCenter = IwGeom.Midpoint(point, endOfEdge);

                                arrayOfPointsJustTheEdges[polyEdgeCount] = endOfEdge;


                                if (point.DistanceBetween(endOfEdge) > 1e-12)
                                {
                                    arrayOfPointsIncludingFaceCenters[polyEdgeCount * 2 + 1] = edgeCenter;
                                }
                                else
                                {
                                    // This is the same fallback as for the face center, used when
                                    // the edge endpoint coincides with the vertex. The 1e-12
                                    // threshold is an absolute distance, so it is in model units.
                                    arrayOfPointsIncludingFaceCenters[polyEdgeCount * 2 + 1] = currentFairedPoints[vertexToIndexMap[current.StartVertex]];
                                }

                                //Step to next edge.
                                current = current.CWPolyEdge.Radial;
                                polyEdgeCount++;

                                // The loop already stops at edgeCount, so this break never changes
                                // the iteration count.
                                if (j >= edgeCount - 1)
                                {
                                    break;
                                }
                            }
                        }
                        else
                        {
                            for (int j = 0; j < edgeCount; j++)
                            {
                                // Without a mesh, only edge endpoints are gathered, and face
                                // centers are not needed.
                                arrayOfPointsJustTheEdges[polyEdgeCount] = current.EndVertex.Point;
                                current = current.CWPolyEdge.Radial;
                                polyEdgeCount++;
                                if (j >= edgeCount - 1)
                                {
                                    break;
                                }
                            }
                        }

                        // Fairing reads the point arrays filled by the walk above. The choice of
                        // edge-only or edge-plus-face-center input is made once per call and
                        // applies to every vertex and pass.
                        Func<IwVector3d> smoothingOperation = delegate ()
                      {
                          IwVector3d faireOutSoFar;

                          if (relaxByVertexEdgePermimeter)
                          {
                              faireOutSoFar = fairByVertexAndEdgePerimeter(arrayOfPointsIncludingFaceCenters, point);
                          } else
                          {
                              faireOutSoFar = fairByEdgePerimeter(arrayOfPointsJustTheEdges, point);
                          }
                          return faireOutSoFar;
                      };

                        //This method handles surface attraction if a preview mesh was passed as
                        // a paramter to constraint the smoothing to the surface.
                        IwVector3d closestPointOperation()
                        {
                            bool success;

                            IwVector3d closestPointOnMesh;

                            var fairedPoint = smoothingOperation();

                            // d is how far plain fairing would move the vertex this pass. It sets
                            // the scale for the check on how far the snapped point is allowed to
                            // be.
                            var d = currentFairedPoints[i].DistanceBetween(fairedPoint);

                            // The search radius is the mesh tolerance scaled by fAbs_Tolerance.
                            tessellatedMesh.ClosestPoint(fairedPoint, (tessellatedMesh.Tolerance * IwSSExec.fAbs_Tolerance), out success, out closestPointOnMesh);

                            var d2d = currentFairedPoints[i].DistanceBetween(closestPointOnMesh);

                            // If the closest point on the tessellation is more than
                            // AbsFairingRadiusFactor times the fairing move away, the surface hit
                            // is treated as too far and the unconstrained faired point is used.
                            // For example, with d = 0.2 and a factor of 3, a closest point 0.7
                            // away is rejected.
                            if (d2d > d * IwSSExec.AbsFairingRadiusFactor)
                            {
                                // The fairing delegate runs a second time here. It is pure over
                                // captured locals, so it returns the same value as fairedPoint.
                                return smoothingOperation(); // Do SmoothingPoint
                            }

                            // When no closest point is found, plain fairing is used.
                            if (!success)
                            {
                                return smoothingOperation(); // Do SmoothingPoint
                            }

                            return closestPointOnMesh; // Do ClosestPointOnMesh
                        }

                        if (tessellatedMesh != null)
                        {
                            // Each worker writes only its own index i of previousFairedPoints and
                            // reads currentFairedPoints. Reads therefore always see the previous
                            // pass, and the order in which vertices finish cannot change the
                            // result.
                            previousFairedPoints[i] = closestPointOperation();
                        }
                        else
                        {

                            previousFairedPoints[i] = smoothingOperation();

                        }

                    }

                });

                // Make values calculated from the previous pass equal the values of the current pass.
                currentFairedPoints.ReSet();

                // Swapping in the new points only after Parallel.ForEach returns keeps each pass a
                // Jacobi-style update: every vertex in a pass is faired against its neighbours'
                // positions from the pass before.
                int num = currentFairedPoints.Append(previousFairedPoints);

            }



            //Last step is to move the vertices using the displacement vector (for each of them).
            for (int i = 0; i < length; i++)
            {
                IwPolyVertex vert = subdVertices[i];
                // The displacement is measured from the unmoved vertex point. The control mesh
                // itself is never changed here, and the caller applies the returned vectors.
                IwVector3d moveVec = currentFairedPoints[i] - vert.Point;

                // The result is keyed by FirstPolyEdge. Two smoothed vertices with the same first
                // polyedge would make Add throw.
                adjustment.Add(vert.FirstPolyEdge, moveVec);

            }

            return adjustment;
        }

        /// <summary>
        /// FindTVertexEdgeOfFace returns the opposite edge of a TVertex if it
        /// been found.  But if this is not a tvertex on the face, then null is returned.
        /// </summary>
        /// <param name="face">The face being evaluated.</param>
        public static IwPolyEdge FindTVertexEdgeOfFace(this IwPolyFace face)
        {
            //Basic requirements, there must be more than 4 edges, and there must be more than 1 edge at a vertex.
            IwPolyEdgeArray tEdges = new IwPolyEdgeArray();
            IwPolyEdgeArray edges = new IwPolyEdgeArray();

            // Only five-sided faces are examined: a quad with one extra vertex on a side is the
            // T-face shape this looks for.
            if (face.GetNumberOfPolyEdges() == 5)
            {
                face.GetPolyEdges(edges);

                tEdges.ReSet();

                //T-Vertices require more work to locate.
                foreach (IwPolyEdge edge in edges)
                {
                    // A candidate is an edge whose start vertex has valence 3, as the T-vertex
                    // does.
                    if (edge.StartVertex.ComputeValence() == 3)
                    {
                        tEdges.Add(edge);
                    }
                }

                if (tEdges.Size == 0)
                {
                    return null;
                }

                IwVector3d normal;

                //The correct T-Face possesses a normal, which can be used to evaluate the TEdge more accurately,
                //however, this normal here doesn't need to be exact only good enough so we can calulcate the correct edge.
                normal = face.GetNormal(true);

                IwPolyEdge final = null;

                foreach (IwPolyEdge current in tEdges)
                {
                    double positiveAngle = current.CalculatePositiveCCWAngleDeg();

                    if (final == null)
                    {
                        final = current;
                    }
                    else
                    {
                        double finalAngle = final.CalculatePositiveCCWAngleDeg();

                        //Keep the edge whose angle is closest to a straight angle.
                        if (System.Math.Abs(positiveAngle - 180.0) < System.Math.Abs((finalAngle - 180.0)))
                        {
                            final = current;
                        }
                    }
                }

                return final;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// True if the edge starts at a T-vertex: its start vertex has valence 3, as in
        /// FindTVertexEdgeOfFace, and the corner of its face there is within
        /// angleToleranceDeg of a straight angle.
        /// </summary>
        /// <param name="edge">The edge whose start vertex is tested.</param>
        /// <param name="angleToleranceDeg">The allowed deviation from 180 degrees.</param>
        public static bool IsTVertexEdge(this IwPolyEdge edge, double angleToleranceDeg)
        {
            if (edge.StartVertex.ComputeValence() != 3)
            {
                return false;
            }

            return System.Math.Abs(edge.CalculatePositiveCCWAngleDeg() - 180.0) < angleToleranceDeg;
        }

        /// <summary>
        /// Finds the TVertices for a given SubD polygon brep.
        /// </summary>
        /// <param name="brep">The SubD object contorl mesh.</param>
        /// <param name="tVertexEdges">T-Vertices that have been found in the supplied
        /// mesh are added into this dictionary.</param>
        public static void FindTVertices(
            this IwPolyBrep brep,
            HashSet<IwPolyEdge> tVertexEdges)
        {
            // The set is cleared first, so the result reflects only this brep and the caller's set
            // is reused rather than merged.
            tVertexEdges.Clear();

            IwPolyFaceArray entities = brep.GetPolyFaces();

            //Did the polygonalized surface have any patches?
            int arrayV;

            if ((arrayV = entities.Size) == 0)
            {
                return;
            }

            int processorCount = Environment.ProcessorCount;

            // Faces are scanned in parallel, and each range is independent apart from the shared
            // set.
            Parallel.ForEach(Partitioner.Create(0, arrayV, System.Math.Max(1, arrayV / processorCount)), range =>
            {
                // Handle the ranges that are being chucked down to each thread in the pool
                // Using a nested loop  to iterate through elements in the assigned chunk
                for (int i = range.Item1; i < range.Item2; i++)
                {
                    IwPolyFace current = entities[i];

                    if (current.GetNumberOfPolyEdges() == 5)
                    {
                        IwPolyEdge mightBeTFitting = FindTVertexEdgeOfFace(current);

                        if (mightBeTFitting != null)
                        {
                            // HashSet is not thread-safe, so adds from the parallel ranges are
                            // serialised on the set itself. Both the T-edge and its radial go in,
                            // so either half-edge matches during smoothing.
                            lock (tVertexEdges)
                            {
                                tVertexEdges.Add(mightBeTFitting);
                                tVertexEdges.Add(mightBeTFitting.Radial);
                            }
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Gets BrepConstraint attributes to be added up the parent face as MultiSurfaceConstraint attributes.
        /// If a polygon had a face constraint, but then ported to it's control cage, the vertex had a MultiSurfaceConstraint attribute.
        /// So in order to allow retrieval again MultiSurfaceConstraint attributes are put on the faces surrounding.
        /// </summary>
        /// <param name="face">A polygon face in the control cage.</param>
        static MultiSurfacesConstraintAttribute getSurroundingMultiSurfaceContraintAttributes(IwPolyFace face)
        {
            MultiSurfacesConstraintAttribute result = null;
            IwPolyVertexArray verts = new IwPolyVertexArray();

            face.GetPolyVertices(verts);

            int size = verts.Size;

            //If no vertices surrounded this constraint - this is being called on at each vertex
            if (size == 0)
            {
                return result;
            }

            // The face qualifies only if every vertex carries the very same attribute instance as
            // the first. Equal but separate objects do not count.
            MultiSurfacesConstraintAttribute singleMultiSurfaceValue = verts[0].FindAttribute(328) as MultiSurfacesConstraintAttribute;

            //If it doesn't include a constraint we can just return, this was not a constraint face.
            if (singleMultiSurfaceValue == null)
            {
                return result;
            }

            //If any of the vertices don't include the same attribute return null.
            bool allVerticesThisAttribute = true;

            for (int numVerts = 1; numVerts < size; numVerts++)
            {
                // The comparison is by reference, and a vertex without the attribute gives null,
                // which fails the match.
                if ((verts[numVerts].FindAttribute(328) as MultiSurfacesConstraintAttribute) != singleMultiSurfaceValue)
                {
                    allVerticesThisAttribute = false;
                    break;
                }
            }

            if (allVerticesThisAttribute == true)
            {
                result = singleMultiSurfaceValue;
            }

            return result;

        }

        /// <summary>
        /// Copies the attributes (using IDs) from one IwPolyBrep to another.
        /// This is used inside the QMS class PolyBrepCallBack to copy attributes
        /// from a default brep to a symetric captured polybrep.
        /// <para>
        /// NOTE: The Two IwPolyBrep's must initially be completely equivalent.
        /// that is after a IDMapper setup.
        /// </para>
        /// </summary>
        /// <param name="original">The original polyBrep that holds the edge, face, and vertex IDs.</param>
        /// <param name="destination">The destination polyBrep, that requires neighbor checking.</param>
        /// <param name="subdivisionLevel">Level of subdivision.</param>
        public static void CopyAttributesUsingIDs(this IwPolyBrep original, IwPolyBrep destination, int subdivisionLevel)
        {
            // By adding IDMappers to initial polybrep using appendWithIDMappers() this function looks up
            // all of the new polybrep's IDs, and finds their old edge, vertex and face, which include the attributes.

            HashSet<IwPolyEdge> wasCrease = new HashSet<IwPolyEdge>();

            IwPolyEdgeArray resultEdges = new IwPolyEdgeArray();

            // All destination edges are visited, including those made by subdivision.
            destination.GetPolyEdges(resultEdges);

            long rEdgeSize = resultEdges.Size;

            IWAttributeArray attribs = new IWAttributeArray();

            for (int i = 0; i < rEdgeSize; i++)
            {
                //Get current edge.
                IwPolyEdge cEdge = resultEdges[i];

                //Get corrosponding edge in original.
                IwPolyEdge oEdge = original.IDMappersGetPolyEdge(cEdge.UniqueId);

                if (oEdge != null)
                {
                    //Symmetry check for edges, not sure if this happens.
                    if (oEdge.StartVertex.IsOnSymmetryZPlane == true)
                    {
                        if (oEdge.EndVertex.IsOnSymmetryZPlane == true)
                        {
                            cEdge.StartVertex.IsOnSymmetryZPlane = true;
                            cEdge.EndVertex.IsOnSymmetryZPlane = true;
                        }
                    }

                    if (oEdge.StartVertex.IsOnSymmetryXPlane == true)
                    {
                        if (oEdge.EndVertex.IsOnSymmetryXPlane == true)
                        {
                            cEdge.StartVertex.IsOnSymmetryXPlane = true;
                            cEdge.EndVertex.IsOnSymmetryXPlane = true;
                        }
                    }

                    if (oEdge.StartVertex.IsOnSymmetryYPlane == true)
                    {
                        if (oEdge.EndVertex.IsOnSymmetryYPlane == true)
                        {
                            cEdge.StartVertex.IsOnSymmetryYPlane = true;
                            cEdge.EndVertex.IsOnSymmetryYPlane = true;
                        }
                    }

                    //Copy all attributes to the appropriate, new, edges.
                    oEdge.GetAttributes(attribs);

                    foreach (IwAttribute attrib in attribs)
                    {
                        if (attrib is EdgeSubDAttr)
                        {
                            //Take any SubD creases and adjust the value once per interior edge.
                            EdgeSubDAttr strengthAttrCopy = (attrib as EdgeSubDAttr);

                            if (strengthAttrCopy.Style == EdgeSubDStyle.Crease)
                            {
                                // We can only subtract for interior edges.

                                IwAttribute copyAttrib = strengthAttrCopy.MakeCopy();

                                cEdge.AddAttribute(copyAttrib);

                                EdgeSubDAttr strengthAttrContouringCopy = copyAttrib as EdgeSubDAttr;

                                // Strengths below 100 drop by CreaseSubdivisionInterval per
                                // subdivision level, clamped at 0. For example, strength 50,
                                // interval 10 and level 2 give 30. Exactly 100 is a hard crease
                                // and never decays, and 0 stays 0.
                                if (strengthAttrContouringCopy.CreaseStrength < (double)100.0)
                                {
                                    if (strengthAttrContouringCopy.CreaseStrength > 0)
                                    {
                                        strengthAttrContouringCopy.CreaseStrength = System.Math.Max(0, strengthAttrContouringCopy.CreaseStrength - (IwSSExec.CreaseSubdivisionInterval * subdivisionLevel));
                                    }
                                }

                                // The source edges of hard creases are recorded so the vertex pass
                                // can count them. The lock is not needed on this single-threaded
                                // path but does no harm.
                                if (strengthAttrContouringCopy.CreaseStrength == (double)100.0)
                                {
                                    lock (wasCrease)
                                    {
                                        wasCrease.Add(oEdge);
                                    }
                                }
                            }
                        }
                        else if (attrib is BrepConstraintAttribute)
                        {
                            IwPolyVertex start = cEdge.StartVertex;

                            // The constraint is pushed onto an endpoint only when its UniqueId is
                            // 0, and only if it has no constraint yet. The edge itself always
                            // receives the attribute.
                            if (start.UniqueId == 0)
                            {
                                //NOTE:  This shouldn't be required since IwPolyVertex provide their own
                                // checking - but the internal framework isn't complete.
                                if (!(start.FindAttribute(325) is BrepConstraintAttribute))
                                {
                                    // don't want to add multiple constraint attributes
                                    start.AddAttribute(attrib);
                                }

                            }

                            IwPolyVertex end = cEdge.EndVertex;

                            if (end.UniqueId == 0)
                            {
                                //NOTE:  This shouldn't be required since IwPolyVertex provide their own
                                // checking - but the internal framework isn't complete.
                                if (!(end.FindAttribute(325) is BrepConstraintAttribute))
                                {
                                    // don't want to add multiple constraint attributes
                                    end.AddAttribute(attrib);
                                }
                            }

                            cEdge.AddAttribute(attrib);

                        }
                        else if (attrib is BrepTangencyOverrideAttribute)
                        {
                            IwPolyVertex start = cEdge.StartVertex;

                            if (start.UniqueId == 0)
                            {
                                //NOTE:  This shouldn't be required since IwPolyVertex provide their own
                                // checking - but the internal framework isn't complete.
                                if (!(start.FindAttribute(329) is BrepTangencyOverrideAttribute))
                                {
                                    // don't want to add multiple constraint attributes
                                    start.AddAttribute(attrib);
                                }

                            }

                            IwPolyVertex end = cEdge.EndVertex;

                            if (end.UniqueId == 0)
                            {
                                //NOTE:  This shouldn't be required since IwPolyVertex provide their own
                                // checking - but the internal framework isn't complete.
                                if (!(end.FindAttribute(329) is BrepTangencyOverrideAttribute))
                                {
                                    // don't want to add multiple constraint attributes
                                    end.AddAttribute(attrib);
                                }
                            }

                            cEdge.AddAttribute(attrib);
                        }
                        else
                        {
                            //Some attrib other than: EdgeSubDAttr, BrepConstraint, or BrepTangency.
                            //NOTE: That the attribute is guarunteed copyable outside of this method.
                            cEdge.AddAttribute(attrib);
                        }
                    }
                }
            }

            //The next step, after edges the following work, vertices, and faces.

            IwPolyVertexArray destinationVertices = new IwPolyVertexArray();

            destination.GetPolyVertices(destinationVertices);

            long rVertSize = destinationVertices.Size;

            IwPolyEdgeArray edgesInArray = new IwPolyEdgeArray();

            for (int i = 0; i < rVertSize; i++)
            {
                IwPolyVertex cVert = destinationVertices[i];

                //Get corrosponding vertex in original.
                IwPolyVertex oVert = original.IDMappersGetPolyVertex(cVert.UniqueId);

                if (oVert != null)
                {
                    if (oVert.IsOnSymmetryZPlane == true)
                    {
                        cVert.IsOnSymmetryZPlane = true;
                    }

                    if (oVert.IsOnSymmetryXPlane == true)
                    {
                        cVert.IsOnSymmetryXPlane = true;
                    }

                    if (oVert.IsOnSymmetryYPlane == true)
                    {
                        cVert.IsOnSymmetryYPlane = true;
                    }

                    // The array and attribute buffers are reused, and each Get call refills them.
                    oVert.GetStartingPolyEdges(edgesInArray);

                    int updateCount = 0;

                    int numStartingEdges = edgesInArray.Size;

                    var startingEdgeData = edgesInArray.DataArray;

                    for (int nCounter = 0; nCounter < numStartingEdges; nCounter++)
                    {
                        IwPolyEdge cEdge = startingEdgeData[nCounter];

                        // This counts the vertex's source starting edges that are hard creases.
                        // Three or more make the new vertex a corner below.
                        if (wasCrease.Contains(cEdge))
                        {
                            updateCount++;
                        }
                    }

                    //get The attributes of the current vertex.
                    oVert.GetAttributes(attribs);

                    int numAttribs = attribs.Size;

                    var attribData = attribs.DataArray;

                    for (int j = 0; j < numAttribs; j++)
                    {
                        IwAttribute attrib = attribData[j];

                        if (attrib is VertexSubDAttr v)
                        {
                            // The vertex crease attribute is copied and decays exactly like edge
                            // creases. Strength 100 is kept.
                            IwAttribute copyAttrib = v.MakeCopy();

                            cVert.AddAttribute(copyAttrib);

                            VertexSubDAttr subd = copyAttrib as VertexSubDAttr;

                            if (subd.CreaseStrength < (double)100.0)
                            {
                                if (subd.CreaseStrength > 0)
                                {
                                    subd.CreaseStrength = System.Math.Max(0, subd.CreaseStrength - (IwSSExec.CreaseSubdivisionInterval * subdivisionLevel));
                                }
                            }
                        }
                        else if (attrib is BrepConstraintAttribute)
                        {

                            // A constraint already on the vertex, for example one placed from an
                            // edge above, wins over the source vertex's own.
                            if (cVert.FindAttribute(325) is BrepConstraintAttribute)
                            {
                                //Stop - since we've got the symmetry ones we shouldn't add the alternatives.
                            }
                            else
                            {
                                cVert.AddAttribute(attrib);
                            }
                        }
                        else
                        {
                            cVert.AddAttribute(attrib);
                        }
                    }


                    // The flag is reset before it is derived, so a stale value on the destination
                    // vertex cannot survive. Either a hard vertex crease or three or more hard
                    // crease edges sets it.
                    cVert.IsSubDCorner = false;


                    // The test uses the source vertex, so decay of the copied strength does not
                    // affect this.
                    if (oVert.IsSubDCrease(out var creaseID) && creaseID == 100.0)
                    {
                        cVert.IsSubDCorner = true;
                    }

                    if (updateCount >= 3)
                    {
                        cVert.IsSubDCorner = true;
                    }
                }
            }


            IwPolyFaceArray subdPolyFaces = new IwPolyFaceArray();

            destination.GetPolyFaces(subdPolyFaces);

            long cFaceSize = subdPolyFaces.Size;

            IwPolyEdgeArray newFaceEdges = new IwPolyEdgeArray();

            for (int i = 0; i < cFaceSize; i++)
            {
                IwPolyFace newF = subdPolyFaces[i];

                //Get corrosponding face in original.
                IwPolyFace oldF = original.IDMappersGetPolyFace(newF.UniqueId);

                if (oldF != null)
                {
                    //Copy the material ID during the process.  This is a UserLong1 value we
                    //stash IDs inside.

                    //We require the control cage to hold this value since after the control cage
                    //is captured (modeled) we go through this process to reprocess a new control
                    //cage from the original control cage.
                    newF.UserLong1 = oldF.UserLong1;
                    newF.MaterialID = oldF.MaterialID;


                    //Copy all attributes to the appropriate, new, faces.
                    oldF.GetAttributes(attribs);

                    foreach (IwAttribute faceAttrib in attribs)
                    {
                        newF.AddAttribute(faceAttrib);

                        // A face constraint spreads to each face edge and each edge's start vertex
                        // that lack one. Going around the loop, start vertices cover every corner
                        // of the face.
                        if (faceAttrib is BrepConstraintAttribute)
                        {
                            //iterate all edges of this face, and apply the constraint if it doesnt have one
                            newF.GetPolyEdges(newFaceEdges);

                            foreach (IwPolyEdge currentEdge in newFaceEdges)
                            {
                                if (!(currentEdge.FindAttribute(325) is BrepConstraintAttribute))
                                {
                                    currentEdge.AddAttribute(faceAttrib);
                                }

                                IwPolyVertex currentVer = currentEdge.StartVertex;

                                if (!(currentVer.FindAttribute(325) is BrepConstraintAttribute))
                                {
                                    // don't want to add multiple constraint attributes
                                    currentVer.AddAttribute(faceAttrib);
                                }
                            }
                        }

                        if (faceAttrib is BrepTangencyOverrideAttribute)
                        {
                            //iterate all edges of this face, and apply the constraint if it doesnt have one
                            newF.GetPolyEdges(newFaceEdges);

                            foreach (IwPolyEdge currentEdge in newFaceEdges)
                            {
                                if (!(currentEdge.FindAttribute(329) is BrepTangencyOverrideAttribute))
                                {
                                    currentEdge.AddAttribute(faceAttrib);
                                }

                                IwPolyVertex currentVer = currentEdge.StartVertex;

                                if (!(currentVer.FindAttribute(329) is BrepTangencyOverrideAttribute))
                                {
                                    // don't want to add multiple constraint attributes
                                    currentVer.AddAttribute(faceAttrib);
                                }
                            }
                        }

                    }
                }
            }

            // COPY MULTI CONSTRAINT SURFACES

            //Multi constraint surface vertex attribute lookup.
            long rVertSizeVer = destinationVertices.Size;

            IwPolyFaceArray currentSurroundingFaces = new IwPolyFaceArray();
            IwPolyEdgeArray edgesSubD = new IwPolyEdgeArray();

            for (int i = 0; i < rVertSizeVer; i++)
            {
                IwPolyVertex polyVert = destinationVertices[i];

                // Vertices that already have a multi-surface constraint are left alone. The rest
                // get it from their source vertex, else from a source edge, else from a
                // surrounding face.
                if (!(polyVert.FindAttribute(328) is MultiSurfacesConstraintAttribute testMultiAttr))
                {
                    //Get the corrosponding vertex in a copy of the original control cage.
                    IwPolyVertex oldPolyVert = original.IDMappersGetPolyVertex(polyVert.UniqueId);

                    //If it exists - get the multisurface attribute
                    if (oldPolyVert != null)
                    {
                        MultiSurfacesConstraintAttribute multiSurfaceAttribute = oldPolyVert.FindAttribute(328) as MultiSurfacesConstraintAttribute;

                        if (multiSurfaceAttribute != null)
                        {
                            //Put it on the subdivided polygon's vertex.
                            polyVert.AddAttribute(multiSurfaceAttribute);
                        }
                    }
                    else
                    {
                        MultiSurfacesConstraintAttribute grabbedMultiSurfaceAttribute = null;

                        //No corrsponding vertex was in the original control cage,

                        //Get all polyedges surrounding this vertex.
                        polyVert.GetPolyEdges(edgesSubD);

                        int nCounterSubD;

                        //Iterate each polyedge, until we find one.
                        for (nCounterSubD = 0; nCounterSubD < edgesSubD.Size; nCounterSubD++)
                        {
                            //Get the polyedge in the original control cage corrseponding to the 
                            // current edge surrounding our polyvertex.
                            IwPolyEdge orgPolyEdge = original.IDMappersGetPolyEdge(edgesSubD[nCounterSubD].UniqueId);

                            // If the edge does not exist, skip it, and move forward with the others.
                            if (orgPolyEdge != null)
                            {
                                // Consider starting and/or ending polyvertices of the polyedge - we want
                                // to know if the polyvertex it exists on the edge(s) is constrained.
                                MultiSurfacesConstraintAttribute attStart = null, attEnd = null;

                                if (orgPolyEdge.StartVertex != null)
                                {
                                    attStart = orgPolyEdge.StartVertex.FindAttribute(328) as MultiSurfacesConstraintAttribute;
                                }

                                if (orgPolyEdge.EndVertex != null)
                                {
                                    attEnd = orgPolyEdge.EndVertex.FindAttribute(328) as MultiSurfacesConstraintAttribute;
                                }

                                //Both sides must have the same attribute.
                                if (attStart != null && attEnd != null)
                                {
                                    // An edge passes its attribute only when both endpoints share
                                    // the same instance. The first such edge wins.
                                    if (attStart == attEnd)
                                    {
                                        grabbedMultiSurfaceAttribute = attStart;
                                        break;
                                    }
                                }
                            }
                        }

                        //Here we look for polyfaces, if we don't find one already, we look for polyfaces at the
                        //polyvertex.

                        if (grabbedMultiSurfaceAttribute != null)
                        {
                            polyVert.AddAttribute(grabbedMultiSurfaceAttribute);
                        }
                        else
                        {
                            MultiSurfacesConstraintAttribute grabbedMultiSurfaceAttributeFace = null;

                            //Get all of the polyfaces at the vertex.
                            polyVert.GetPolyFaces(currentSurroundingFaces);

                            int nCounterSubDFace;

                            for (nCounterSubDFace = 0; nCounterSubDFace < currentSurroundingFaces.Size; nCounterSubDFace++)
                            {
                                //Get the original polyface to this face to qurey for the MSC Attribute.
                                IwPolyFace orgPolyFace = original.IDMappersGetPolyFace(currentSurroundingFaces[nCounterSubDFace].UniqueId);

                                if (orgPolyFace != null)
                                {
                                    // The face fallback takes the first surrounding source face
                                    // whose vertices all share one instance.
                                    MultiSurfacesConstraintAttribute msca = getSurroundingMultiSurfaceContraintAttributes(orgPolyFace);

                                    if (msca != null)
                                    {
                                        grabbedMultiSurfaceAttributeFace = msca;
                                        break;
                                    }
                                }
                            }

                            if (grabbedMultiSurfaceAttributeFace != null)
                            {
                                polyVert.AddAttribute(grabbedMultiSurfaceAttributeFace);
                            }
                        }
                    }
                }
            }
        }
        #region IsSubDPlanar

        /// <summary>
        /// Determines whether the specified planar face is to remain planar when smoothed.
        /// </summary>
        /// <param name="face">The face.</param>
        public static bool IsSubDPlanar(this IwPolyFace face)
        {
            var subDAttr = GetSubDAttribute(face);

            // A missing attribute means not planar.
            if (subDAttr != null)
            {
                // Only the Planar style counts, and a face without the attribute is not planar.
                return (subDAttr.Style == FaceSubDStyle.Planar);
            }

            return false;
        }

        #endregion

        #region IsConstrainedToReference

        /// <summary>
        /// Determines whether the specified face is contraint to a reference object.
        /// </summary>
        /// <param name="face">The face.</param>
        /// <returns><c>true</c> if constrained, <c>false</c> otherwise.</returns>
        public static bool IsConstrainedToReference(this IwPolyFace face)
        {
            var verts = new IwPolyVertexArray();

            face.GetPolyVertices(verts);

            foreach (var vert in verts)
            {
                if (vert.IsConstrainedToReference == false)
                {
                    return false;
                }
            }

            // A face with no vertices counts as constrained, because the loop never returns false.
            return true;
        }

        /// <summary>
        /// Determines whether the specified PolyEdge is contraint to a reference object.
        /// </summary>
        /// <param name="edge">The PolyEdge.</param>
        /// <returns><c>true</c> if constrained, <c>false</c> otherwise.</returns>
        public static bool IsConstrainedToReference(this IwPolyEdge edge)
        {
            // Both endpoints must be constrained.
            if (edge.StartVertex.IsConstrainedToReference == false ||
                edge.EndVertex.IsConstrainedToReference == false)
            {
                return false;
            }

            return true;
        }
        #endregion

        #region IsConstrainedToOpenMeshEdge

        /// <summary>
        /// Determines whether the specified face is constrained to an open mesh edge.
        /// </summary>
        /// <param name="face">The face.</param>
        /// <returns><c>true</c> if constrained, <c>false</c> otherwise.</returns>
        public static bool IsConstrainedToOpenMeshEdge(this IwPolyFace face)
        {
            var verts = new IwPolyVertexArray();

            face.GetPolyVertices(verts);

            foreach (var vert in verts)
            {
                if (vert.IsConstraintToOpenMeshEdge == false)
                {
                    return false;
                }
            }

            // As with the reference check, every vertex must carry the flag, and an empty face
            // returns true.
            return true;
        }

        /// <summary>
        /// Determines whether the specified PolyEdge is constrained to an open mesh edge.
        /// </summary>
        /// <param name="edge">The PolyEdge.</param>
        /// <returns><c>true</c> if constrained, <c>false</c> otherwise.</returns>
        public static bool IsConstrainedToOpenMeshEdge(this IwPolyEdge edge)
        {
            // Both endpoints must carry the open-edge flag.
            if (edge.StartVertex.IsConstraintToOpenMeshEdge == false ||
                edge.EndVertex.IsConstraintToOpenMeshEdge == false)
            {
                return false;
            }

            return true;

        }

        #endregion

        /// <summary>
        /// Draws the creases of a polybrep.
        /// </summary>
        /// <param name="brep">The brep.</param>
        public static void DrawCreases(this IwPolyBrep brep)
        {
            IwPolyFaceArray faces = new IwPolyFaceArray();
            IwPolyEdgeArray edges = new IwPolyEdgeArray();

            brep.GetPolyFaces(faces);

            brep.GetPolyEdges(edges);

            var wireEdges = new IwPolyEdgeArray();

            brep.GetWirePolyEdges(wireEdges);

            // Wire edges are appended, so they are drawn in this pass too, coloured by the lamina,
            // manifold and wire tests in that order.
            var num = edges.Append(wireEdges);

            foreach (var edge in edges)
            {
                if (edge.IsVisible)
                {
                    if (edge.IsLamina() == true)
                    {
                        // Colour key: red for lamina, orange for crease, black for a plain
                        // manifold edge, blue for wire, green for anything else.
                        Gfx.Red();
                    }
                    else if (edge.IsManifold() == true)
                    {
                        if (edge.IsSubDCrease(out double strength))
                        {
                            Gfx.Orange();
                        }
                        else
                        {
                            Gfx.Black();
                        }
                    }
                    else if (edge.IsWire() == true)
                    {
                        Gfx.Blue();
                    }
                    else
                    {
                        Gfx.Green();
                    }

                    edge.Draw(false);

                    var vert = edge.StartVertex;


                    // Only start vertices are drawn, so each vertex appears once per edge starting
                    // at it.
                    if (vert.IsConstrainedToReference == true)
                    {
                        Gfx.OrangeRed();
                    }
                    else if (vert.IsLaminaVertex() == true)
                    {
                        Gfx.Red();
                    }
                    else
                    {
                        Gfx.Black();
                    }

                    vert.Draw();
                }
            }

            // Draw wireframe overtop, in case it's part of a face or face edge
            brep.GetWirePolyEdges(edges);

            foreach (var edge in edges)
            {
                if (edge.IsVisible)
                {
                    Gfx.Blue();

                    edge.Draw(false);

                    edge.StartVertex.Draw();
                }
            }

            // This shows the drawing accumulated above.
            Gfx.Show(false);
        }

        #region SubD Creases

        /// <summary>
        /// Determines whether the specified edge is a SubD crease.
        /// </summary>
        /// <param name="edge">The edge.</param>
        /// <param name="creaseStrength">The crease strength.</param>
        /// <returns><c>true</c> if edge is marked as a crease, <c>false</c> otherwise.</returns>
        /// <exception cref="ArgumentNullException"></exception>
        public static bool IsSubDCrease(this IwPolyEdge edge, out double creaseStrength)
        {
            // Ensure valid edge
            //
            if (edge == null)
            {
                // The message text is passed as the parameter name of the exception.
                throw new ArgumentNullException($"{nameof(edge)} is null.");
            }

            // We need to consider creases to take in account symmetry constraints.  These constraints
            // dictate that an edge that's manifoldly border should be a 100% crease instead of 0% / 100%
            // IE. Symmetry works not by copying the EdgeSubDAttr because this is explicitly done
            // at the control cage, a design decision, we're simply moving the constraints.  If we don't
            // there's no notion of the constraint reaching across the split for the symmetry.

            bool manifold = edge.IsManifold();

            if (manifold)
            {
                // Check if the edge is constrained.
                //
                if (edge.FindAttribute(325) != null)
                {
                    // If either of the edges bordering this face are constrained to an edge - 
                    // make this a crease.

                    //Get the faces surrounding this edge.
                    var otherFace = edge.PolyFace;
                    var thisFace = edge.Radial.PolyFace;

                    var origAttr = otherFace.FindAttribute(325) as BrepConstraintAttribute;
                    var mirrorAttr = thisFace.FindAttribute(325) as BrepConstraintAttribute;

                    // Case where we have one normal face, and one constrained face, not an edge
                    // strictly, but this has to be a crease. (Orig face not constrained, but mirror face is)
                    if (origAttr == null && mirrorAttr != null)
                    {
                        creaseStrength = 100;
                        return true;
                    }

                    // Normal face and an edge constraint face.
                    // (Orig face is constrained but mirror face is not).
                    if (origAttr != null && mirrorAttr == null)
                    {
                        creaseStrength = 100;
                        return true;
                    }

                    // Both faces constrained, but to different surface faces.
                    if (origAttr != null && mirrorAttr != null)
                    {
                        // Two faces constrained to different surface faces report a crease of
                        // strength 0. The method returns true, but with no strength.
                        if (origAttr.SurfaceFaceID != mirrorAttr.SurfaceFaceID)
                        {
                            creaseStrength = 0;
                            return true;
                        }
                    }
                }
            }

            // Do the crease check like normal.
            //
            EdgeSubDAttr subdAttr = GetSubDAttribute(edge);

            // If current edge isn't found, use the other edge to transfer attrs since its just a copy
            if (subdAttr == null && manifold)
            {
                // When only the radial half-edge holds the crease attribute, it is moved onto this
                // edge. This query therefore can change the mesh, replacing any subd attribute
                // already here.
                subdAttr = GetSubDAttribute(edge.Radial);

                if (subdAttr != null)
                {
                    AddSubDAttribute(edge, subdAttr);

                    IwAssert.Message("Moved subd attr to current edge");
                }
            }

            // An attribute of a style other than Crease reports no crease, with strength 0.
            if (subdAttr == null || subdAttr.Style != EdgeSubDStyle.Crease)
            {
                creaseStrength = 0.0;

                return false;
            }

            creaseStrength = subdAttr.CreaseStrength;

            return true;
        }

        /// <summary>
        /// Determines whether the specified vertex is a SubD crease.
        /// </summary>
        /// <param name="vertex">The vertex.</param>
        /// <param name="creaseStrength">The crease strength.</param>
        /// <returns><c>true</c> if vertex is marked as a crease, <c>false</c> otherwise.</returns>
        /// <exception cref="ArgumentNullException"></exception>
        public static bool IsSubDCrease(this IwPolyVertex vertex, out double creaseStrength)
        {
            // Ensure valid arg
            //
            if (vertex == null)
            {
                throw new ArgumentNullException($"{nameof(vertex)} is null");
            }

            // If vertex has an attribute, and level is great than 0, it is considered a crease
            //
            VertexSubDAttr subdAttr = GetSubDAttribute(vertex);

            if (subdAttr == null)
            {
                creaseStrength = 0.0;

                return false;
            }

            creaseStrength = subdAttr.CreaseStrength;

            // A vertex attribute with strength 0 or below is present but not reported as a crease.
            if (creaseStrength > 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        ///  Sets the SubD strength.
        /// </summary>
        /// <param name="vertex">The vertex.</param>
        /// <param name="creaseStrength">The crease strength.</param>
        public static void SetSubDCrease(this IwPolyVertex vertex, double creaseStrength)
        {
            VertexSubDAttr subdAttr = GetSubDAttribute(vertex);

            // An existing attribute is updated in place, so other references to it see the new
            // strength.
            if (subdAttr != null)
            {
                subdAttr.CreaseStrength = creaseStrength;

                return;
            }

            subdAttr = new VertexSubDAttr();

            subdAttr.CreaseStrength = creaseStrength;

            AddSubDAttribute(vertex, subdAttr);
        }

        /// <summary>
        /// Makes the edge a SubD crease of the given strength.
        /// </summary>
        /// <param name="edge">The edge.</param>
        /// <param name="creaseStrength">The crease strength.</param>
        public static void SetSubDCrease(this IwPolyEdge edge, double creaseStrength)
        {
            EdgeSubDAttr subdAttr = GetSubDAttribute(edge);

            // As for vertices, an existing attribute is updated in place.
            if (subdAttr == null)
            {
                subdAttr = new EdgeSubDAttr();
                AddSubDAttribute(edge, subdAttr);
            }

            subdAttr.Style = EdgeSubDStyle.Crease;
            subdAttr.CreaseStrength = creaseStrength;
        }

        /// <summary>
        /// Determines if the vertex is a corner.
        /// </summary>
        /// <param name="vert">The vertex.</param>
        /// <param name="minCreaseStrength">The minimum crease strength.</param>
        /// <returns><c>true</c> if corner, <c>false</c> otherwise.</returns>
        public static bool IsSubDCorner(this IwPolyVertex vert, out double minCreaseStrength)
        {
            //NOTE: For some reason GetStartingPolyEdges doesn't include 4-way and mixed T-joints.

            var polyEdges = new IwPolyEdgeArray();
            // Only starting polyedges are counted.
            vert.GetStartingPolyEdges(polyEdges);

            var numCreaseEdges = 0;
            var numSurfaceEdges = 0;
            // The start value is a very large negative number, so the first Max takes any real
            // strength. A vertex with no creases and no attribute returns this value.
            minCreaseStrength = -1.7976931348623158e+307;

            foreach (var polyEdge in polyEdges)
            {
                if (IsSubDCrease(polyEdge, out var creaseStrength))
                {
                    numCreaseEdges++;
                    // Despite the name, this keeps the maximum strength seen.
                    minCreaseStrength = System.Math.Max(minCreaseStrength, creaseStrength);
                }
                else if (polyEdge.IsLamina())
                {
                    numSurfaceEdges++;
                }
            }

            var isCorner = false;
            var subdAttr = GetSubDAttribute(vert);

            if (subdAttr != null)
            {
                minCreaseStrength = System.Math.Max(minCreaseStrength, subdAttr.CreaseStrength);
                // Any vertex subd attribute makes a corner, even one with strength 0.
                isCorner = true;
            }

            // IF the number of crease edges is greater than 2, it can be from a symmetry condition.

            if (numCreaseEdges > 2)
            {
                // More than two crease edges meeting always make a corner.
                isCorner = true;
            }

            // One crease meeting a boundary makes a corner, unless the vertex lies on a symmetry
            // plane, where the crease continues in the mirror.
            if (numCreaseEdges == 1 && numSurfaceEdges > 0)
            {
                if (!vert.IsOnAnySymmetryPlane)
                {
                    isCorner = true;
                }

                // 1 creaseEdge with laminar or boundary edges implies a vertex in the corner of a SubD object
            }

            return isCorner;
        }

        /// <summary>
        /// Gets the SubD attribute.
        /// </summary>
        /// <param name="face">The face.</param>
        /// <returns>FaceSubDAttr, or <c>null</c> if face has no SubD attribute.</returns>
        /// <exception cref="ArgumentNullException"></exception>
        public static FaceSubDAttr GetSubDAttribute(this IwPolyFace face)
        {
            if (face == null)
            {
                throw new ArgumentNullException($"{nameof(face)} can not be null.");
            }

            // The cast returns null when the attribute found under this ID is of another type.
            return face.FindAttribute(323) as FaceSubDAttr;
        }

        /// <summary>
        /// Gets the SubD crease attribute.
        /// </summary>
        /// <param name="polyEdge">The Polyedge.</param>
        /// <returns>EdgeSubDAttr, or <c>null</c> if edge has no SubD attribute.</returns>
        /// <exception cref="ArgumentNullException"></exception>
        public static EdgeSubDAttr GetSubDAttribute(this IwPolyEdge polyEdge)
        {
            if (polyEdge == null)
            {
                throw new ArgumentNullException($"{nameof(polyEdge)} can not be null.");
            }

            return polyEdge.FindAttribute(324) as EdgeSubDAttr;
        }

        /// <summary>
        /// Gets the SubD crease attribute.
        /// </summary>
        /// <param name="polyVertex">The PolyVertex.</param>
        /// <returns>VertexSubDAttr, or <c>null</c> if edge has no SubD attribute.</returns>
        /// <exception cref="ArgumentNullException"></exception>
        public static VertexSubDAttr GetSubDAttribute(this IwPolyVertex polyVertex)
        {
            if (polyVertex == null)
            {
                throw new ArgumentNullException($"{nameof(polyVertex)} can not be null.");
            }

            return polyVertex.FindAttribute(327) as VertexSubDAttr;
        }

        /// <summary>
        /// Removes the SubD crease attribute.
        /// </summary>
        /// <param name="polyVertex">The PolyVertex.</param>
        public static void RemoveSubDAttribute(this IwPolyVertex polyVertex)
        {
            var attr = GetSubDAttribute(polyVertex);

            if (attr != null)
            {
                // This is a no-op when no attribute is present.
                polyVertex.RemoveAttribute(attr);
            }
        }

        /// <summary>
        /// Removes the SubD crease attribute.
        /// </summary>
        /// <param name="polyEdge">The Edge.</param>
        public static void RemoveSubDAttribute(this IwPolyEdge polyEdge)
        {
            var attr = GetSubDAttribute(polyEdge);

            if (attr != null)
            {
                polyEdge.RemoveAttribute(attr);
            }
        }

        /// <summary>
        /// Adds the specified SubD crease attribute.
        /// </summary>
        /// <param name="polyVertex">The PolyVertex.</param>
        /// <param name="attr">The attribute.</param>
        public static void AddSubDAttribute(this IwPolyVertex polyVertex, VertexSubDAttr attr)
        {
            // At most one subd attribute is kept per element, and the old one is removed first.
            RemoveSubDAttribute(polyVertex);

            polyVertex.AddAttribute(attr);
        }

        /// <summary>
        /// Adds the specified SubD crease attribute.
        /// </summary>
        /// <param name="polyEdge">The Edge.</param>
        /// <param name="attr">The attribute.</param>
        public static void AddSubDAttribute(this IwPolyEdge polyEdge, EdgeSubDAttr attr)
        {
            // Any existing edge subd attribute is replaced.
            RemoveSubDAttribute(polyEdge);

            polyEdge.AddAttribute(attr);
        }

        #endregion

        /// <summary>
        /// Fairing target from the ring of edge end points around a vertex: the centroid of the
        /// closed perimeter through them.
        /// </summary>
        private static IwVector3d fairByEdgePerimeter(IwVector3d[] perimeter, IwVector3d point)
        {
            return PerimeterCentroid(perimeter, point);
        }

        /// <summary>
        /// Fairing target from the ring of alternating edge and face points around a vertex: the
        /// centroid of the closed perimeter through them.
        /// </summary>
        private static IwVector3d fairByVertexAndEdgePerimeter(IwVector3d[] perimeter, IwVector3d point)
        {
            return PerimeterCentroid(perimeter, point);
        }

        // Centroid of the closed polygon's perimeter (segment midpoints weighted by segment
        // length); the given point when the perimeter has no length.
        private static IwVector3d PerimeterCentroid(IwVector3d[] perimeter, IwVector3d point)
        {
            IwVector3d sum = IwVector3d.Zero;
            double totalLength = 0.0;
            for (int k = 0; k < perimeter.Length; k++)
            {
                IwVector3d a = perimeter[k];
                IwVector3d b = perimeter[(k + 1) % perimeter.Length];
                double length = a.DistanceBetween(b);
                sum += (a + b) * (0.5 * length);
                totalLength += length;
            }
            return totalLength > 1e-12 ? sum / totalLength : point;
        }
    }
}

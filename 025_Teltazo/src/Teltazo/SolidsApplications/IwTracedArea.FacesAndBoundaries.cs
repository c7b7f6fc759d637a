/*
 * Partial class of a traced area, a set of mesh poly faces grouped into one patch, covering face
 * membership, boundary tracing, vertex smoothing, area shrinking and debug drawing. Faces join
 * through AddFace, AddFaces or AddFaceIntelligently, which keep FacesInArea and Exec.FaceToAreaMap
 * in step so that each face maps to at most one area. CreateBoundaryEdges or
 * CreateBoundaryEdgesOfBigFace then trace FacesInArea into the ordered BoundaryEdges list and set
 * TypeOfArea from how many sides were found. SmoothVerticesOnMesh and ReduceAreaWhenPossible read
 * BoundaryEdges, so a boundary build has to run before them.
 */
using AdvancedSorting;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Modeling;
using Teltazo.SolidsSharp.Polygon;
using System.Collections.Generic;
using System.Linq;

namespace Teltazo.SolidsApplications
{
    public partial class IwTracedArea : IwAObject
    {
        //! \brief
        //! Smooths the interior vertices of the area and drops them back onto the mesh surface.
        public void SmoothVerticesOnMesh(int smoothingPasses, double stepSize)
        {
            // Only interior vertices are moved; boundary vertices keep their positions and act as
            // the anchors for every smoothing step below.
            IwTArray<IwPolyVertex> verts = new IwTArray<IwPolyVertex>(GetInteriorVertices());
            // Collects each valence-3 interior vertex that has at least one pentagon among its
            // faces. Since edge.StartVertex is v itself, these vertices are held fixed in both
            // averaging passes.
            HashSet<IwPolyVertex> attractorVertsForLamina = new HashSet<IwPolyVertex>();
            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
            foreach (IwPolyVertex v in verts)
            {
                v.GetStartingPolyEdges(edges);
                if (edges.Size == 3)
                {
                    foreach (IwPolyEdge edge in edges)
                    {
                        if (edge.PolyFace.GetNumberOfPolyEdges() == 5)
                        {
                            attractorVertsForLamina.Add(edge.StartVertex);
                        }
                    }
                }
            }

            // Vertices collected here were already placed from the boundary and are skipped by the
            // main averaging pass.
            HashSet<IwPolyVertex> optimalCornerPointVertices = new HashSet<IwPolyVertex>();

            foreach (IwBoundaryEdge boundary in BoundaryEdges)
            {
                IwPolyEdge firstEdge = boundary.Edges.FirstElement;
                IwPolyEdge secondEdge = firstEdge.CCWPolyEdge;
                // A corner is left alone if any of the three vertices around it has valence 3.
                if (secondEdge.EndVertex.ComputeValence() == 3
                    || firstEdge.EndVertex.ComputeValence() == 3
                    || firstEdge.CWPolyEdge.StartVertex.ComputeValence() == 3)
                {
                    continue; // Getting some weird results by including these corner types
                }
                optimalCornerPointVertices.Add(secondEdge.EndVertex);
                // The corner point is only computed when the corner face is a quad, because
                // fourthEdge is reached by walking round that quad and across to its neighbour.
                if (firstEdge.PolyFace.GetNumberOfPolyEdges() == 4)
                {
                    IwPolyEdge fourthEdge = secondEdge.CCWPolyEdge.Radial;

                    if (fourthEdge == null)
                    {
                        IwAssert.Fails();
                        continue;
                    }
                    // The computed point can lie off the surface, so it is projected back onto the
                    // mesh along the vertex's averaged normal.
                    IwVector3d optimalCornerPoint = ComputeOptimalCornerPoint(secondEdge, fourthEdge);
                    IwVector3d normal = secondEdge.EndVertex.ComputeAverageNormal();
                    secondEdge.EndVertex.Point = Exec.DropPointWithNormal(optimalCornerPoint, normal);
                }
            }

            // Along each boundary, the first interior vertex beside each boundary vertex is spaced
            // at a distance that blends from the length of the rung before the side to the length
            // of the rung after it.
            foreach (IwBoundaryEdge boundary in BoundaryEdges)
            {
                int numberOfEdges = boundary.Edges.Size;
                double startSpan = boundary.Edges.FirstElement.CWPolyEdge.Length();
                double endSpan = boundary.Edges.LastElement.CCWPolyEdge.Length();
                // With five boundary edges, a start rung of 2 and an end rung of 4, the step is (4
                // - 2) / 5 = 0.4.
                double staticSpanStep = 1.0 / (1.0 * numberOfEdges) * (endSpan - startSpan);

                // i runs from 1 to Size - 3, so both ends of the side and the last two rungs are
                // not touched. A side with fewer than four edges is skipped entirely.
                for (int i = 1; i < boundary.Edges.Size - 2; i++)
                {
                    // The CCW neighbour of a boundary edge leaves the boundary and points into the
                    // area, so its end vertex is the first interior vertex on that rung.
                    IwPolyEdge edge = boundary.Edges[i].CCWPolyEdge;
                    if (edge.EndVertex.ComputeValence() != 4)
                    {
                        continue;
                    }
                    IwVector3d dir = ComputeEdgeOptimalDirection(edge);
                    // Continuing the example above, i = 1 gives 2.4 and i = 2 gives 2.8.
                    double variableSpanStep = startSpan + staticSpanStep * i;
                    // The new point is measured from the boundary vertex along the optimal
                    // direction and then dropped onto the surface.
                    IwVector3d newPoint = edge.StartPoint + variableSpanStep * dir;
                    IwVector3d normal = edge.EndVertex.ComputeAverageNormal();
                    edge.EndVertex.Point = Exec.DropPointWithNormal(newPoint, normal);
                    optimalCornerPointVertices.Add(edge.EndVertex);
                }
            }


            IwTArray<IwVector3d> nextPoints = new IwTArray<IwVector3d>();
            nextPoints.SetSize(verts.Size);

            // Normals are taken once, from the positions before smoothing, and the later passes
            // reuse them for every projection.
            IwTArray<IwVector3d> vertexNormals = IwVector3d.CreateArray();
            foreach (IwPolyVertex vert in verts)
            {
                IwVector3d normal = vert.ComputeAverageNormal();
                vertexNormals.Add(normal);
            }

            IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();

            // Each pass writes new positions into nextPoints and only applies them after the pass,
            // so every vertex averages against unchanged neighbours.
            for (int passIndex = 0; passIndex < 1; passIndex++)
            {
                for (int i = 0; i < verts.Size; i++)
                {
                    IwPolyVertex vertex = verts[i];
                    IwVector3d normal = vertexNormals[i];
                    // Lamina vertices lie on an open mesh edge and keep their current position.
                    if (vertex.IsLaminaVertex())
                    {
                        nextPoints[i] = vertex.Point;
                        continue;
                    }
                    
                    nextPoints[i] = vertex.Point;
                    {
                        // Vertices that were placed from the boundary, and the pentagon
                        // attractors, keep their current point in this pass.
                        if (optimalCornerPointVertices.Contains(vertex) || attractorVertsForLamina.Contains(vertex))
                        {
                            continue;
                        }

                       

                        vertex.GetStartingPolyEdges(polyEdges);



                        IwVector3d optimalPointFromFaces = IwVector3d.Zero;
                        IwVector3d endPointsSumForFaces = IwVector3d.Zero;


                        for (int j = 0; j < polyEdges.Size; j++)
                        {
                            IwPolyEdge edge = polyEdges[j];
                            endPointsSumForFaces += edge.EndPoint;

                            // For each spoke, the corner of the adjacent face is found by crossing
                            // the spoke (secondEdge) and then crossing the next edge of that face
                            // (thirdEdge). The optimal corner point of that pair is accumulated.
                            IwPolyEdge fourthEdge = edge.Radial.CCWPolyEdge;
                            IwPolyEdge secondEdge = edge.Radial;
                            IwPolyEdge thirdEdge = fourthEdge.Radial;
                            IwVector3d optimalCornerPoint = ComputeOptimalCornerPoint(secondEdge, thirdEdge);
                            optimalPointFromFaces += optimalCornerPoint;
                        }

                        // For a regular vertex, the target is the mean of two values: the average
                        // optimal corner point and the centroid of the neighbouring vertices.
                        IwVector3d averagePoint = (optimalPointFromFaces / polyEdges.Size + endPointsSumForFaces / polyEdges.Size) / 2;


                        int valence = polyEdges.Size;
                        // At valence 3 or 5 only the neighbour centroid is used, and the
                        // corner-point term is dropped.
                        if (valence == 3 || valence == 5)
                        {
                            averagePoint = endPointsSumForFaces / valence;
                        }


                        // Linear blend toward the target. A stepSize of 0.25 moves the vertex a
                        // quarter of the way, and 1 moves it all the way.
                        IwVector3d newPoint = vertex.Point * (1 - stepSize) + averagePoint * stepSize;
                        nextPoints[i] = Exec.DropPointWithNormal(newPoint, normal);
                    }
                }

                // we have to do this because we can mess up edge validity when modifying point one by one
                for (int i = 0; i < verts.Size; i++)
                {
                    verts[i].Point = nextPoints[i];
                }
            }

            IwTArray<IwPolyEdge> tempEdges = new IwTArray<IwPolyEdge>();

            // Each valence-4 vertex is checked for a skewed cross of spokes. This step moves
            // vertices in place one after another, and it does not consult the fixed sets.
            for (int i = 0; i < verts.Size; i++)
            {
                IwPolyVertex vertex = verts[i];
                if (vertex.ComputeValence() == 4)
                {
                    IwVector3d normal = vertex.ComputeAverageNormal();
                    vertex.GetStartingPolyEdges(tempEdges);
                    bool hasAngleThatIsBellow75 = false;
                    IwVector3d averageAngleDeviation = IwVector3d.Zero;
                    foreach(var tempEdge in tempEdges)
                    {
                        averageAngleDeviation += tempEdge.EndPoint;
                        // Spokes are measured around the freshly computed normal. Any angle
                        // outside the range 75 to 105 degrees, such as spokes at 60, 120, 90 and
                        // 90, marks the vertex for correction.
                        double angleBetween = tempEdge.CalculatePositiveCCWAngleDeg(normal);
                        if (angleBetween < 75.0 || angleBetween > 105.0)
                        {
                            hasAngleThatIsBellow75 = true;
                        }
                    }

                    if(hasAngleThatIsBellow75)
                    {
                        averageAngleDeviation /= tempEdges.Size;
                        // The vertex moves halfway toward its neighbour centroid and is projected
                        // with the normal stored before smoothing.
                        IwVector3d average = (vertex.Point + averageAngleDeviation) / 2;
                        vertex.Point = Exec.DropPointWithNormal(average, vertexNormals[i]);
                    }
                }
            }

            // In the last pass, every vertex whose valence is not 4 and which is not an attractor
            // jumps fully to its neighbour centroid. The results are buffered and then written
            // back together.
            for (int i = 0; i < verts.Size; i++)
            {
                IwPolyVertex vert = verts[i];
                nextPoints[i] = vert.Point;

                if (attractorVertsForLamina.Contains(vert))
                {
                    continue;
                }

                vert.GetStartingPolyEdges(polyEdges);
                if (polyEdges.Size != 4)
                {
                    IwVector3d endPointsSumForFaces = IwVector3d.Zero;

                    for (int j = 0; j < polyEdges.Size; j++)
                    {
                        IwPolyEdge edge = polyEdges[j];
                        endPointsSumForFaces += edge.EndPoint;
                    }

                    IwVector3d averagePoint = endPointsSumForFaces / polyEdges.Size;

                    nextPoints[i] = Exec.DropPointWithNormal(averagePoint, vertexNormals[i]);
                }
            }
            for (int i = 0; i < verts.Size; i++)
            {
                verts[i].Point = nextPoints[i];
            }
        }

        /// <summary>
        /// Same tracing as CreateBoundaryEdges, but corners are chosen by
        /// IsEdgeVertexACornerBigFace and the tracer runs in its big-face mode. A four-sided result
        /// is never refined into a natural or blending type.
        /// </summary>
        public IwStatus CreateBoundaryEdgesOfBigFace(int maxEdgesToFind = 10000)
        {
            // Boundary edges from any earlier trace are disposed and the list is emptied before
            // tracing again.
            if (BoundaryEdges != null && BoundaryEdges.Size > 0)
            {
                foreach (IwBoundaryEdge boundaryEdge in BoundaryEdges)
                {
                    boundaryEdge.Dispose();
                }
                BoundaryEdges.ReSet();
            }

            // obruci v startpointe me eji iteruju v traceru
            HashSet<IwPolyVertex> handledVertices = new HashSet<IwPolyVertex>();

            IwTArray<IwPolyEdge> edgesAround = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> facesit = new IwTArray<IwPolyEdge>();

            // The search stops at the first manifold edge whose start vertex, tested once per
            // vertex, is a corner between its CW edge and itself. If no corner is found, the list
            // stays empty and the area becomes Unknown.
            IwPolyEdge firstedge = null;
            foreach (IwPolyFace face in FacesInArea)
            {
                face.GetPolyEdges(facesit);
                foreach (IwPolyEdge ed in facesit)
                {
                    // jen brzo nekoho zajima junk -poly edge 

                    if (!ed.IsManifold())
                    {
                        continue;
                    }


                    IwPolyVertex startv = ed.StartVertex;
                    if (!handledVertices.Contains(startv))
                    {
                        handledVertices.Add(startv);
                        // ted treba udelat prunik - aby ted poly edge neni obrubova

                        if (IsEdgeVertexACornerBigFace(ed.CWPolyEdge, ed))
                        {
                            firstedge = ed;
                            break;
                        }
                    }
                }

                if (firstedge != null)
                {
                    break;
                }
            }

            // Each iteration traces one side from the current corner edge, and the tracer hands
            // back the edge that starts the next side.
            while (firstedge != null)
            {
                // When the starting edge already belongs to a traced boundary, the method returns
                // at once. Boundaries added so far stay in the list, and TypeOfArea is not
                // updated.
                IwPolyEdge other = GetBoundaryEdgeOfEdge(firstedge);
                if (other != null)
                {
                    return IwStatus.ALREADY_PROCESSED;
                }

                // maxEdgesToFind caps how many sides are traced, which limits the loop if the walk
                // never returns to its start.
                if (BoundaryEdges.Size >= maxEdgesToFind)
                {
                    break;
                }

                IwBoundaryEdge newBEdge = new IwBoundaryEdge(this);

                BoundaryEdges.Add(newBEdge);

                IwPolyEdge nextEdgeReturned;
                TraceSingleBoundary(newBEdge, firstedge, out nextEdgeReturned, true);

                // The loop is closed once the tracer comes back to the first edge of the first
                // side.
                if (nextEdgeReturned == BoundaryEdges.FirstElement.Edges.FirstElement)
                {
                    break;
                }

                firstedge = nextEdgeReturned;
            }

            // The area type comes only from the number of traced sides. For example, 6 sides gives
            // Unknown.
            if (BoundaryEdges.Size == 3)
            {
                TypeOfArea = AreaType.ThreeSided;
            }
            else if (BoundaryEdges.Size == 4)
            {
                TypeOfArea = AreaType.FourSided;
            }
            else if (BoundaryEdges.Size == 5)
            {
                TypeOfArea = AreaType.FiveSided;
            }
            else
            {
                TypeOfArea = AreaType.Unknown;
            }

            return IwStatus.SUCCESS;
        }

        //! \brief
        //! Generates boundary edges - the new edges for the 4-sided face
        //! For corner faces always creates 3-sided faces
        //! For two parallel sides combinations always creates four-sided face
        //! \param[in] maxEdgesToFind - this is used for debbuging purpose only for this fucntion to find
        //! \return IwStatus::ALREADY_PROCESSED if this area already had boundary edges generated, IwStatus::SUCCESS if new boundary edges were generated
        public IwStatus CreateBoundaryEdges(int maxEdgesToFind = 10000)
        {
            // Same reset as in the big-face variant. Disposing and emptying the list keeps stale
            // boundaries from being detected again by GetBoundaryEdgeOfEdge.
            if (BoundaryEdges != null && BoundaryEdges.Size > 0)
            {
                foreach (IwBoundaryEdge boundaryEdge in BoundaryEdges)
                {
                    boundaryEdge.Dispose();
                }
                BoundaryEdges.ReSet();
            }

            // obruci v startpointe me eji iteruju v traceru
            HashSet<IwPolyVertex> handledVertices = new HashSet<IwPolyVertex>();

            IwTArray<IwPolyEdge> edgesAround = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> facesit = new IwTArray<IwPolyEdge>();

            IwPolyEdge firstedge = null;
            foreach (IwPolyFace face in FacesInArea)
            {
                face.GetPolyEdges(facesit);
                foreach (IwPolyEdge ed in facesit)
                {
                    // jen brzo nekoho zajima junk -poly edge 

                    if (!ed.IsManifold())
                    {
                        continue;
                    }


                    IwPolyVertex startv = ed.StartVertex;
                    if (!handledVertices.Contains(startv))
                    {
                        handledVertices.Add(startv);
                        // ted treba udelat prunik - aby ted poly edge neni obrubova

                        if (IsEdgeVertexACorner(ed.CWPolyEdge, ed, false))
                        {
                            firstedge = ed;
                            break;
                        }
                    }
                }

                if (firstedge != null)
                {
                    break;
                }
            }

            while (firstedge != null)
            {
                IwPolyEdge other = GetBoundaryEdgeOfEdge(firstedge);
                if (other != null)
                {
                    return IwStatus.ALREADY_PROCESSED;
                }

                if (BoundaryEdges.Size >= maxEdgesToFind)
                {
                    break;
                }

                IwBoundaryEdge newBEdge = new IwBoundaryEdge(this);

                BoundaryEdges.Add(newBEdge);

                IwPolyEdge nextEdgeReturned;
                // The tracer runs with its big-face flag set to false.
                TraceSingleBoundary(newBEdge, firstedge, out nextEdgeReturned, false);

                if (nextEdgeReturned == BoundaryEdges.FirstElement.Edges.FirstElement)
                {
                    break;
                }

                firstedge = nextEdgeReturned;
            }

            // Sides of 3, 4 and 5 give the matching types. Any other count, including 0 when no
            // corner was found, gives Unknown.
            if (BoundaryEdges.Size == 3)
            {
                TypeOfArea = AreaType.ThreeSided;
            }
            else if (BoundaryEdges.Size == 4)
            {
                TypeOfArea = AreaType.FourSided;
                // A four-sided area made of a single face is refined further. A quad becomes
                // FourSidedNatural, and any other polygon whose boundary traced as four sides
                // becomes BlendingFace.
                if (FacesInArea.Count == 1)
                {
                    foreach (IwPolyFace face in FacesInArea)
                    {

                        int numPolyEdges = face.GetNumberOfPolyEdges();
                        if (numPolyEdges == 4)
                        {
                            this.TypeOfArea = AreaType.FourSidedNatural;
                        }
                        else
                        {
                            this.TypeOfArea = AreaType.BlendingFace;
                        }
                    }
                }
            }
            else if (BoundaryEdges.Size == 5)
            {
                TypeOfArea = AreaType.FiveSided;
            }
            else
            {
                TypeOfArea = AreaType.Unknown;
            }

            return IwStatus.SUCCESS;
        }

        /// <summary>
        /// When the face already belongs to another area, the whole of that area is merged into
        /// this one rather than only the face being moved. Adding a face this area already owns
        /// does nothing.
        /// </summary>
        public void AddFaceIntelligently(IwPolyFace face)
        {
            if (Exec.FaceToAreaMap.ContainsKey(face))
            {
                IwTracedArea other = Exec.FaceToAreaMap[face];
                if (other == this)
                {
                    return;
                }
                MergeWith(other);
            }
            else
            {
                AddFace(face);
            }
        }

        /// <summary>
        /// Returns false and changes nothing if any area, including this one, already owns the
        /// face. Otherwise the face is recorded both in FacesInArea and in the shared map.
        /// </summary>
        public bool AddFace(IwPolyFace face)
        {
            if (Exec.FaceToAreaMap.ContainsKey(face))
            {
                return false;
            }
            FacesInArea.Add(face);
            Exec.FaceToAreaMap.Add(face, this);
            return true;
        }

        /// <summary>
        /// Faces are added in order and the method stops at the first face that is already owned.
        /// Faces added before it stay added, and a face listed twice in the input also causes a
        /// false result.
        /// </summary>
        public bool AddFaces(IEnumerable<IwPolyFace> faces)
        {
            foreach(IwPolyFace face in faces)
            {
                if (Exec.FaceToAreaMap.ContainsKey(face))
                {
                    return false;
                }
                FacesInArea.Add(face);
                Exec.FaceToAreaMap.Add(face, this);
            }

            return true;
        }

        /// <summary>
        /// Removes the face from the shared map whichever area the entry points to, so callers pass
        /// only faces of this area.
        /// </summary>
        public void RemoveFace(IwPolyFace face)
        {
            Exec.FaceToAreaMap.Remove(face);
            FacesInArea.Remove(face);
        }

        /// <summary>
        /// Repeatedly peels off the strip of faces along one side while that strip is a clean row
        /// of quads with valence-4 corners on both its inner and outer edges.
        /// </summary>
        public void ReduceAreaWhenPossible()
        {
            bool ok = false;
            // The outer loop repeats after every successful peel, because the sides are retraced
            // and must be tested again.
            while(!ok)
            {
                ok = true;
                foreach (IwBoundaryEdge boundary in BoundaryEdges)
                {
                    bool pass = true;
                    foreach (IwPolyEdge edge in boundary.Edges)
                    {
                        int valenceStart = edge.StartVertex.ComputeValence();
                        int valenceEnd = edge.EndVertex.ComputeValence();
                        if(valenceStart != 4 || valenceEnd != 4)
                        {
                            pass = false;
                            break;
                        }
                        if(edge.PolyFace.GetNumberOfPolyEdges() != 4)
                        {
                            pass = false;
                            break;
                        }
                        // In a quad, two CCW steps reach the opposite edge, which becomes the new
                        // boundary once the strip is gone.
                        IwPolyEdge nextEdge = edge.CCWPolyEdge.CCWPolyEdge;
                        valenceStart = nextEdge.StartVertex.ComputeValence();
                        valenceEnd = nextEdge.EndVertex.ComputeValence();
                        if (valenceStart != 4 || valenceEnd != 4)
                        {
                            pass = false;
                            break;
                        }
                    }
                    // The first side that fails ends the whole reduction. Peeling also stops when
                    // the strip would take every remaining face, for example a single row of 5
                    // quads along a 5-edge side.
                    if(!pass || FacesInArea.Count <= boundary.Edges.Size)
                    {
                        break;
                    }

                    // Example: in a 5×5 quad patch with a 5-edge side, the 5 faces of that row are
                    // removed and 20 faces remain.
                    foreach (IwPolyEdge edge in boundary.Edges)
                    {
                        IwPolyFace face = edge.PolyFace;
                        RemoveFace(face);
                    }

                    // The sides are rebuilt from the smaller face set, and ok is cleared so the
                    // while loop checks again.
                    CreateBoundaryEdges();
                    ok = false;
                }
            }
        }

        //! \brief
        //! Draw function for debug purposes
        //! 0 draws the faces
        public void Draw(int type = 1)
        {
            // Type 6 draws the subset brep in blue, then marks in yellow the edges and start
            // vertices that have no entry in OrigToSubsetRel.
            if (type == 6)
            {
                if (SubsetBrep != null)
                {
                    Gfx.Blue();
                    IwTArray<IwPolyEdge> polyEdges = SubsetBrep.GetPolyEdges();
                    foreach (IwPolyEdge edge in polyEdges)
                    {
                        Gfx.DrawLine(edge.StartPoint, edge.EndPoint);
                    }

                    Gfx.Yellow();
                    foreach (IwPolyEdge edge in polyEdges)
                    {
                        if(OrigToSubsetRel.GetFirst(edge) == null)
                        { 
                            Gfx.DrawLine(edge.StartPoint, edge.EndPoint);
                        }
                        if (OrigToSubsetRel.GetFirst(edge.StartVertex) == null)
                        {
                            Gfx.DrawPoint(edge.StartPoint);
                        }
                    }
                }
            }
            else if(type == 5)
            {
                // Type 5 draws the subset edges and highlights its lamina (open) edges in cyan.
                if (SubsetBrep != null)
                {
                    foreach (IwPolyEdge edge in SubsetBrep.GetPolyEdges())
                    {
                        Gfx.DrawLine(edge.StartPoint, edge.EndPoint);
                    }

                    IwTArray<IwPolyEdge> laminaEdges = SubsetBrep.GetLaminaEdges();
                    Gfx.Cyan();
                    foreach (IwPolyEdge edge in laminaEdges)
                    {
                        edge.Draw();
                    }
                }
                // After the subset, the boundary view of type 4 is drawn on top.
                Draw(4);
            }

            else if (type == 0)
            {
                // drawing faces
                if (FacesInArea!= null)
                {
                    foreach (IwPolyFace face in FacesInArea)
                    {
                        face.Draw();
                    }
                }
            }
            else
            {
                // Every other type draws the boundary view. Types 3 and 4 leave out the faces.
                if (BoundaryEdges != null)
                {
                    if (FacesInArea != null && type != 3 && type != 4)
                    {
                        foreach (IwPolyFace face in FacesInArea)
                        {
                            face.Draw();
                        }
                    }

                    // !canConvert condition is bogus - there is separate condition for this which I do not want to change because it was planned ahead
                    if (!CanConvertToQuads && BoundaryEdges.Size > 3)
                    {
                        // Cyan lines join the middle start points of sides 0 and 2, and of sides 1
                        // and 3. Only the first four sides are used.
                        Gfx.Cyan();
                        // The middle index is half the edge count rounded down. For example, a
                        // side with 7 edges uses edge 3.
                        int indexA = BoundaryEdges[0].Edges.Size / 2;
                        int indexB = BoundaryEdges[1].Edges.Size / 2;
                        int indexC = BoundaryEdges[2].Edges.Size / 2;
                        int indexD = BoundaryEdges[3].Edges.Size / 2;
                        Gfx.DrawLine(BoundaryEdges[0].Edges[indexA].StartPoint, BoundaryEdges[2].Edges[indexC].StartPoint);
                        Gfx.DrawLine(BoundaryEdges[1].Edges[indexB].StartPoint, BoundaryEdges[3].Edges[indexD].StartPoint);
                    }


                    foreach (IwBoundaryEdge boundaryEdge in BoundaryEdges)
                    {
                        // Type 4 gives each side its own colour and uses the side's alternate draw
                        // mode.
                        if (type == 4)
                        {
                            Gfx.ChangeCurrentColor();
                            boundaryEdge.Draw(1);
                            continue;
                        }
                        if (!CanConvertToQuads)
                        {
                            Gfx.DarkGray();
                        }
                        else if (boundaryEdge.OppositeBoundaryEdge != null && boundaryEdge.NewEdgeCount != boundaryEdge.OppositeBoundaryEdge.NewEdgeCount)
                        {
                            Gfx.Black();
                        }
                        else
                        {
                            Gfx.ChangeCurrentColor();
                        }
                        boundaryEdge.Draw(0);

                    }
                }
            }
        }

        /// <summary>
        /// Picks a fresh colour, draws with the given type (the default 6 is the subset view), and
        /// shows the result.
        /// </summary>
        public void d(int typeToDraw = 6)
        {
            Gfx.ChangeCurrentColor();
            Draw(typeToDraw);
            Gfx.Show(false);
        }

        /// <summary>
        /// Draws only the part of the mesh inside the box that encloses every face of the area,
        /// then shows it.
        /// </summary>
        public void DrawMesh()
        {
            IwExtent3d boundingBox;
            boundingBox = new IwExtent3d();
            boundingBox.Init();
            foreach (IwPolyFace face in FacesInArea)
            {
                IwExtent3d faceBounding;
                faceBounding = new IwExtent3d();
                face.CalculateBoundingBox(ref faceBounding);
                // The union of the running box and this face's box is written back into the
                // running box.
                boundingBox.Union(faceBounding, ref boundingBox);
            }

            Exec.Mesh.DrawInside(boundingBox.Min, boundingBox.Max);
            Gfx.Show(false);
        }
    }
}

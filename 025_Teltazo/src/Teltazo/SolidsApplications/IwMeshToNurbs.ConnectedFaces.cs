namespace Teltazo.SolidsApplications
{
    using System;
    using System.Collections.Generic;
    using Teltazo.SolidsSharp.Core;
    using Teltazo.SolidsSharp.Polygon;

    /// <summary>CLASS IwMeshToNurbs
    /// This takes a polygon mesh and translates it into nurbs surfaces and edges
    /// </summary>
    public partial class IwMeshToNurbs : IwAObject
    {
        /// <summary>Returns the edge angles and the total angle in the order from first edge to last.
        /// Used in order to determine if the angles form a closed loop when the total angle equals 360.
        /// </summary>  
        public void GetConnectedSurfaceAngles(IwTArray<IwPolyEdge> connectedEdges, IwTArray<double> anglesInDeg, out double totalAngleDeg)
        {
            totalAngleDeg = 0.0;
            anglesInDeg.ReSet();
            anglesInDeg.Add(0.0);
            for (int i = 1; i < connectedEdges.Size; i++)
            {
                double angle = this.ComputeEdgesAngleIntoSurface(connectedEdges.GetElementAt(i - 1), connectedEdges.GetElementAt(i));
                anglesInDeg.Add(angle);
                totalAngleDeg += angle;
            }
        }

        /// <summary>Returns all the faces contiguous to the startFace across smooth edges
        /// in the connectedFaces list.
        /// </summary>  
        public void GetConnectedSmoothFaces(IwPolyFace startFace, IwTArray<IwPolyFace> connectedFaces)
        {
            Dictionary<IwPolyFace, IwPolyFace> usedFaces = new Dictionary<IwPolyFace, IwPolyFace>();
            connectedFaces.ReSet();
            // Now switch to stack lookup containing the faces that have yet to be traversed.
            IwTArray<IwPolyFace> faceStack = new IwTArray<IwPolyFace>();
            faceStack.Add(startFace);
            usedFaces.Add(startFace, startFace);
            connectedFaces.Add(startFace);
            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
            while (faceStack.Size > 0)
            {
                IwPolyFace face = faceStack.LastElement;
                faceStack.RemoveLast();
                face.GetPolyEdges(edges);
                foreach (IwPolyEdge edge in edges)
                {
                    if (edge.Attr().IsSmooth)
                    {
                        IwPolyEdge radial = edge.Radial;
                        if (radial != null)
                        {
                            IwPolyFace radialFace = radial.PolyFace;
                            if (!usedFaces.ContainsKey(radialFace))
                            {
                                usedFaces.Add(radialFace, radialFace);
                                connectedFaces.Add(radialFace);
                                faceStack.Add(radialFace);
                            }
                        }
                    }
                }
            }
        }//GetConnectedSmoothFaces

        /// <summary>Returns the all planar faces contiguous to the startFace in the connectedFaces list
        /// </summary>  
        public void GetConnectedPlanarFaces(IwPolyFace startFace, Dictionary<IwPolyFace, IwPolyFace> usedFaces, IwTArray<IwPolyFace> connectedFaces)
        {
            Dictionary<IwPolyFace, IwPolyFace> foundFaces = new Dictionary<IwPolyFace, IwPolyFace>();
            connectedFaces.ReSet();
            // Now switch to stack lookup containing the faces that have yet to be traversed.
            IwTArray<IwPolyFace> faceStack = new IwTArray<IwPolyFace>();
            faceStack.Add(startFace);
            foundFaces.Add(startFace, startFace);
            connectedFaces.Add(startFace);
            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
            while (faceStack.Size > 0)
            {
                IwPolyFace face = faceStack.LastElement;
                faceStack.RemoveLast();
                face.GetPolyEdges(edges);
                foreach (IwPolyEdge edge in edges)
                {
                    if (edge.Attr().isCoplanar)
                    {
                        IwPolyEdge radial = edge.Radial;
                        if (radial != null)
                        {
                            IwPolyFace radialFace = radial.PolyFace;
                            if (!foundFaces.ContainsKey(radialFace))
                            {
                                foundFaces.Add(radialFace, radialFace);
                                connectedFaces.Add(radialFace);
                                faceStack.Add(radialFace);
                            }
                        }
                    }
                }
            }
        }//GetConnectedPlanarFaces

        /// <summary>Returns true if the face has 4 boundary edges and
        /// each edge angle is within tolerance to 90 degrees
        /// </summary>  
        public bool IsRectangularQuad(IwPolyFace face)
        {
            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
            face.GetPolyEdges(edges);
            if (edges.Size != 4) { return false; }
            IwVector3d normal = face.GetNormal(true);
            foreach (IwPolyEdge edge in edges)
            {
                if (Math.Abs(edge.CalculatePositiveCCWAngleDeg(normal) - 90.0) > this.TangentEdgeAngleToleranceDeg)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>This non-recursive method takes in an start edge and finds
        /// 2 face rings of additional radial connected faces that meet a necessity to be connected
        /// rings. Often a 1 face ring will be exended. Then a final 2 face ring expantions can be attempted
        /// to yield a total of 5 boundary edges on a given side.
        /// </summary>  
        public void GetConnectedCylindricalFacesFromEdge(IwPolyEdge startEdge, Dictionary<IwPolyFace, IwPolyFace> usedFaces, Dictionary<IwPolyFace, IwPolyFace> foundFaces, IwTArray<IwPolyEdge> edgesCollected)
        {
            edgesCollected.ReSet();
            edgesCollected.Add(startEdge);
            bool exitFlag = false;
            while (!exitFlag)
            {
                IwPolyEdge firstEdge = edgesCollected.FirstElement;
                IwPolyEdge radial = firstEdge.Radial;
                if (radial == null) break;
                IwPolyFace radialFace = radial.PolyFace;
                if (radialFace == null) break;
                else if (foundFaces.ContainsKey(radialFace) || usedFaces.ContainsKey(radialFace))
                {
                    break;
                }
                else if (!IsRectangularQuad(radialFace))
                {
                    break;
                }
                else
                {
                    foundFaces.Add(radialFace, radialFace);
                    IwPolyEdge origEdge = radial.CCWPolyEdge.CCWPolyEdge;
                    edgesCollected.InsertAt(0, origEdge);
                }
            }// End While
            while (!exitFlag)
            {
                IwPolyEdge lastEdge = edgesCollected.LastElement.CCWPolyEdge.CCWPolyEdge;
                IwPolyEdge radial = lastEdge.Radial;
                if (radial == null) break;
                IwPolyFace radialFace = radial.PolyFace;
                if (radialFace == null) break;
                else if (foundFaces.ContainsKey(radialFace) || usedFaces.ContainsKey(radialFace))
                {
                    break;
                }
                else if (!IsRectangularQuad(radialFace))
                {
                    break;
                }
                else
                {
                    foundFaces.Add(radialFace, radialFace);
                    IwPolyEdge origEdge = radial;
                    edgesCollected.Add(origEdge);
                }
            } // end while
        }//GetConnectedCylindricalFaces

        /// <summary>This method takes in an already identified 4 sided rectangular quad and determines if
        /// additional rows of faces are present to justify a cylindrical type surface.
        /// </summary>  
        public void GetConnectedCylindricalFaces(IwPolyFace startFace, Dictionary<IwPolyFace, IwPolyFace> usedFaces, IwTArray<IwPolyFace> connectedFaces)
        {
            connectedFaces.ReSet();
            if (!IsRectangularQuad(startFace)) { return; }
            Dictionary<IwPolyFace, IwPolyFace> foundFaces = new Dictionary<IwPolyFace, IwPolyFace>();
            IwTArray<IwPolyFace> startFaceList = new IwTArray<IwPolyFace>();
            startFaceList.Add(startFace);
            foundFaces.Add(startFace, startFace);
            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
            startFace.GetPolyEdges(edges);
            IwTArray<IwPolyEdge> edgeList = new IwTArray<IwPolyEdge>();
            GetConnectedCylindricalFacesFromEdge(edges.GetElementAt(0), usedFaces, foundFaces, edgeList);
            if (edgeList.Size > 5)
            {
                foreach (IwPolyEdge edge in edgeList)
                {
                    IwPolyFace face = edge.PolyFace;
                    connectedFaces.Add(face);
                }
                return;
            }
            else
            {
                edgeList.ReSet();
                foundFaces.Clear();
                foundFaces.Add(startFace, startFace);
                GetConnectedCylindricalFacesFromEdge(edges.GetElementAt(1), usedFaces, foundFaces, edgeList);
                if (edgeList.Size > 5)
                {
                    foreach (IwPolyEdge edge in edgeList)
                    {
                        IwPolyFace face = edge.PolyFace;
                        connectedFaces.Add(face);
                    }
                    return;
                }
                else
                {
                    edgeList.ReSet();
                }
            }
        }

        public void GetFaceGroupVertices(IwTArray<IwPolyFace> faceGroup, IwTArray<IwPolyVertex> boundaryVertices, IwTArray<IwPolyVertex> interiorVertices)
        {
            boundaryVertices.ReSet();
            interiorVertices.ReSet();
            HashSet<IwPolyVertex> usedVerts = new HashSet<IwPolyVertex>();
            IwTArray<IwPolyVertex> treatedAsInteriorVerts = new IwTArray<IwPolyVertex>();
            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
            foreach (IwPolyFace face in faceGroup)
            {
                face.GetPolyEdges(edges);
                foreach (IwPolyEdge edge in edges)
                {
                    if (!edge.Attr().IsSmooth)
                    {
                        if (!usedVerts.Contains(edge.StartVertex))
                        {
                            bool insertWasNew = usedVerts.Add(edge.StartVertex);
                            boundaryVertices.Add(edge.StartVertex);
                        }
                        if (!usedVerts.Contains(edge.EndVertex))
                        {
                            bool insertWasNew = usedVerts.Add(edge.EndVertex);
                            boundaryVertices.Add(edge.EndVertex);
                        }
                    }
                }//foreach
            }//foreach
            foreach (IwPolyFace face in faceGroup)
            {
                face.GetPolyEdges(edges);
                foreach (IwPolyEdge edge in edges)
                {
                    if (!usedVerts.Contains(edge.StartVertex))
                    {
                        bool newInsert = usedVerts.Add(edge.StartVertex);
                        interiorVertices.Add(edge.StartVertex);
                    }
                }//foreach edge interior
            }//foreach face interior
        }// GetFaceGroupVertices

        /// <summary>This helper method takes in an array to be populated with
        /// all the face group boundary edges in a mapped dataset.
        /// </summary>  
        public void GetCompositeEdges(IwTArray<IwMTNCompositeEdge> compositeEdges)
        {
            compositeEdges.ReSet();
            IwTArray<IwMTNCompositeFace> compositeFaces = new IwTArray<IwMTNCompositeFace>();
            this.GetCompositeFaces(compositeFaces);
            foreach (IwMTNCompositeFace face in compositeFaces)
            {
                if (face.compositeEdges != null) // it should never be null.
                {
                    int rc = compositeEdges.Append(face.compositeEdges);
                }
            }//foreach face
        } // GetCompositeEdges

        /// <summary>This method takes in an empty array and will populate it with
        /// all the square composites
        /// </summary>  
        public void GetSquareCompositeEdges(IwTArray<IwMTNCompositeEdge> compositeEdges)
        {
            compositeEdges.ReSet();
            IwTArray<IwMTNCompositeFace> compositeFaces = new IwTArray<IwMTNCompositeFace>();
            this.GetCompositeFaces(compositeFaces);
            foreach (IwMTNCompositeFace face in compositeFaces)
            {
                if (face.compositeEdges != null) // it should never be null.
                {
                    foreach (IwMTNCompositeEdge edge in face.compositeEdges)
                    {
                        if (edge.IsPairedWithNeighbor())
                        {
                            if (edge.IsQuadExtendable())
                            {
                                compositeEdges.Add(edge);
                            }
                        } // if square
                    } // foreach edge check for square
                }
            } // foreach face
        } //GetSquareCompositeEdges

        /// <summary>Returns the composite to which this face belongs via. the coposite map
        /// </summary>  
        public IwMTNCompositeFace GetCompositeFaceOfFace(IwPolyFace face)
        {
            if (this.FaceToCompositeMap.ContainsKey(face))
            {
                return this.FaceToCompositeMap[face];
            }
            else
            {
                return null;
            }
        }// GetCompositeFaceOfFace

        /// <summary>Returns the composite faces in a newly created initialized array
        /// </summary>  
        public IwTArray<IwMTNCompositeFace> GetCompositeFaces()
        {
            IwTArray<IwMTNCompositeFace> compositeFaces = new IwTArray<IwMTNCompositeFace>();
            this.GetCompositeFaces(compositeFaces);
            return compositeFaces;
        }

        /// <summary>Returns the composite faces in an empty array passed in
        /// </summary>  
        public void GetCompositeFaces(IwTArray<IwMTNCompositeFace> compositeFaces)
        {
            compositeFaces.ReSet();
            HashSet<IwMTNCompositeFace> usedCompFaces = new HashSet<IwMTNCompositeFace>();
            IwTArray<IwPolyFace> faces = new IwTArray<IwPolyFace>();
            this.OrigMesh.GetPolyFaces(faces);
            foreach (IwPolyFace face in faces)
            {
                IwMTNCompositeFace compFace = this.GetCompositeFaceOfFace(face);
                if (compFace != null)
                {
                    if (!usedCompFaces.Contains(compFace))
                    {
                        compositeFaces.Add(compFace);
                        bool newInsert = usedCompFaces.Add(compFace);
                    }
                }
            }//foreback loop
        }// GetCompositeFaces 

        /// <summary>Returns the number of composite faces
        /// </summary>  
        public int GetCompositeFacesCount()
        {
            IwTArray<IwMTNCompositeFace> compositeFaces = new IwTArray<IwMTNCompositeFace>();
            this.GetCompositeFaces(compositeFaces);
            return compositeFaces.Size;
        }// GetCompositeFaceCount

        /// <summary> This routine tests the passed in edge to see if the edge ccw start valence is 4,
        /// and if the start vertex has 4 ccw edges and a cw start edge. That way this will return true
        /// if all the valence 4 edges are present. Itdoes not guarantee a valence 4 vertex.
        /// </summary>  
        public bool IsValence4VertexWithAllEdgesPresent(IwPolyEdge edgeOfVertex)
        {
            bool flag = false;
            if (edgeOfVertex.GetStartVertexValence() == 4)
            {
                IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
                IwPolyVertex vert = edgeOfVertex.StartVertex;
                vert.GetPolyEdges(edges);
                if (edges.Size == 8)  // 2 this vertex 4 ccw 2 cw for valence 4
                {
                    flag = true;
                    foreach (IwPolyEdge edge in edges)
                    {
                        if (!edge.IsManifold()) { flag = false; break; }
                    }
                }
            } // is v 4
            return flag;
        }// isValence4VertexWithAllEdgesPresent

        /// <summary>For the given edge this method will get the next available CCW extension edge
        /// forward from the edges endvertex.
        /// This call assumes all CCW Edges are defined.
        /// This call works if the mesh face groups have been determined. Then it will know the one
        /// ccw vertex in groups of fours and either look at only different valence4 faceEdges/radials or
        /// to the radial corner of the face group
        /// </summary>  
        public IwPolyEdge GetCCWExtension(IwPolyEdge origEdge)
        {
            bool flag = this.IsValence4VertexWithAllEdgesPresent(origEdge.CCWPolyEdge);  // does some validation
            IwVector3d origCCWVect = origEdge.CCWVector;
            IwTArray<IwPolyEdge> startingEdges = new IwTArray<IwPolyEdge>();
            origEdge.EndVertex.GetStartingPolyEdges(startingEdges);
            double minimumAngleDeg = 1.7976931348623158e+307;
            IwPolyEdge selectedEdge = null;
            foreach (IwPolyEdge curCheckEdge in startingEdges)
            {
                if (curCheckEdge.IsVisible)
                {
                    if (flag)
                    {
                        if (curCheckEdge == origEdge.CCWPolyEdge) { continue; } // exclude this edge
                        if (origEdge.Radial != null) // exclude ccw valence 4
                        {
                            if (origEdge.Radial.CWPolyEdge.Radial != null && curCheckEdge == origEdge.Radial.CWPolyEdge.Radial)
                            {
                                continue;
                            }
                        }
                    }
                    IwVector3d ccwStartingVect = curCheckEdge.CCWVector;
                    double computedAngleDeg = this.ComputeEdgesAngleRelativeToSurface(origEdge, curCheckEdge);
                    if (computedAngleDeg < minimumAngleDeg)
                    {
                        if (flag || computedAngleDeg < this.MaxQuadExtensionAngleDeg)
                        {
                            minimumAngleDeg = computedAngleDeg;
                            selectedEdge = curCheckEdge;
                        }
                    }
                } // endif visible
            }//for all starting edges from end node of this edge.

            return selectedEdge;
        }// GetCCWExtension

        /// <summary>For the given edge this method will get the next available CW extension edge
        /// backward from the edges start vertex.
        /// This call assumes all CCW Edges are defined.
        /// This call works if the mesh face groups have been determined. Then it will know the one
        /// ccw vertex in groups of fours and either look at only different valence4 faceEdges/radials or
        /// to the radial corner of the face group
        /// </summary>  
        public IwPolyEdge GetCWExtension(IwPolyEdge origEdge)
        {
            bool flag = this.IsValence4VertexWithAllEdgesPresent(origEdge);  // does some validation
            IwVector3d origCCWVect = origEdge.CCWVector;
            IwTArray<IwPolyEdge> sharingEdges = new IwTArray<IwPolyEdge>();
            origEdge.StartVertex.GetPolyEdges(sharingEdges);

            double minimumAngleDeg = 1.7976931348623158e+307;
            IwPolyEdge selectedExtension = null;
            foreach (IwPolyEdge curCheckEdge in sharingEdges)
            {
                if (curCheckEdge.IsVisible)
                {
                    if (curCheckEdge.StartVertex != origEdge.StartVertex)  // only goes to the CW street
                    {
                        if (flag)
                        {
                            if (curCheckEdge == origEdge.CWPolyEdge) { continue; }
                            if (origEdge.Radial != null)
                            {
                                if (origEdge.Radial.CCWPolyEdge.Radial != null && curCheckEdge == origEdge.Radial.CCWPolyEdge.Radial) { continue; }
                            }
                        }
                        IwVector3d ccwStartingVect = curCheckEdge.CCWVector;
                        double computedAngleDeg = this.ComputeEdgesAngleRelativeToSurface(curCheckEdge, origEdge);
                        if (computedAngleDeg < minimumAngleDeg)
                        {
                            if (flag || computedAngleDeg < this.MaxQuadExtensionAngleDeg)
                            {
                                minimumAngleDeg = computedAngleDeg;
                                selectedExtension = curCheckEdge;
                            }
                        }
                    }//only cw edges
                }//endif visible edge
            }// for all shared edges to vertex

            return selectedExtension;
        }// GetCWExtension

        /// <summary>Returns the edge that has the cw valence4 ccw valence4 neighbor as target for the
        /// seed edge  
        /// </summary> 
        public IwPolyEdge GetCWExtensionOnOrig(IwPolyEdge origEdge)
        {
            if (origEdge.StartVertex.Attr().valence != 4) return null;
            IwPolyEdge tmpEdge = origEdge.CWPolyEdge;
            int valenceCounter = 0;
            bool flag = false;
            while (!flag)
            {
                if (tmpEdge.IsVisible)
                {
                    valenceCounter++;
                    if (valenceCounter == 2)
                    {
                        return tmpEdge;
                    }
                }
                IwPolyEdge rad = tmpEdge.Radial;
                if (rad == origEdge) { return null; }
                if (rad == null) { return null; }
                tmpEdge = rad.CWPolyEdge;
                if (tmpEdge == origEdge) { return null; }
                if (tmpEdge == null) { return null; }
            } // endwhile false flag
            return null;  // code should not get here, just to make compiler happy
        }// GetCWExtensionOnOrig

        /// <summary>Returns the edge that has the ccw valence4 ccw valence4 neighbor as target for the
        /// seed edge  
        /// </summary> 
        public IwPolyEdge GetCCWExtensionOnOrig(IwPolyEdge origEdge)
        {
            if (origEdge.EndVertex.Attr().valence != 4) return null;
            IwPolyEdge tmpEdge = origEdge.CCWPolyEdge;
            int valenceCounter = 0;
            bool flag = false;
            while (!flag)
            {
                if (tmpEdge.IsVisible)
                {
                    valenceCounter++;
                    if (valenceCounter == 2)
                    {
                        return tmpEdge;
                    }
                }
                IwPolyEdge rad = tmpEdge.Radial;
                if (rad == origEdge) { return null; }
                if (rad == null) { return null; }
                tmpEdge = rad.CCWPolyEdge;
                if (tmpEdge == origEdge) { return null; }
                if (tmpEdge == null) { return null; }
            } // endwhile false flag
            return null;  // code should not get here, just to make compiler happy
        }// GetCCWExtensionOnOrig

        /// <summary>Find all the unique vertices in a group of faces.
        /// The cornerVertices are the vertices that will become brep vertices.
        /// The edgeVertices are the remaining vertices found first on the faces of the group.
        /// The interiorVertices are the vertices of the group that lie on none of its composite edges.
        /// The optExteriorVertices are the vertices of the expansion rings around the group; it can be null.
        /// The expansionRings give the number of face rings added around the group.
        /// </summary>  
        public void GetVerticesFromFaceGroup(IwTArray<IwPolyFace> faceGroup, int expansionRings, IwTArray<IwPolyVertex> cornerVertices, IwTArray<IwPolyVertex> edgeVertices, IwTArray<IwPolyVertex> interiorVertices, IwTArray<IwPolyVertex> optExteriorVertices)
        {
            cornerVertices.ReSet();
            edgeVertices.ReSet();
            interiorVertices.ReSet();
            if (optExteriorVertices != null)
            {
                optExteriorVertices.ReSet();
            }
            IwTArray<IwMTNCompositeEdge> wCompositeEdges = new IwTArray<IwMTNCompositeEdge>();
            IwTArray<IwPolyFace> expandedRing = new IwTArray<IwPolyFace>();
            if (expansionRings > 0)
            {
                FaceGroupRingExpansion(faceGroup, expansionRings, 70.0, 1.0, expandedRing);
            }

            IwTArray<IwPolyEdge> tmpArray = new IwTArray<IwPolyEdge>();

            // Get the corners and edges, edge vertices being defined as internal corner points
            // between two edges.

            int validMarkValueVert = this.OrigMesh.NewMark();
            foreach (IwPolyFace face in faceGroup)
            {
                face.GetPolyEdges(tmpArray);
                foreach (IwPolyEdge edge in tmpArray)
                {
                    IwPolyEdge tEdge = edge;
                    if (tEdge != null)
                    {
                        IwMTNCompositeEdge compEdge = tEdge.GetMTNCompositeEdge();
                        if (compEdge != null)
                        {
                            bool test = wCompositeEdges.AddUnique(compEdge);
                        }
                        IwPolyVertex vert = edge.StartVertex;
                        if (vert.IsMarked()) { continue; } // have seen this vertex already
                        vert.Mark();
                        if (WillBeBrepVertex(tEdge.StartVertex))
                        {
                            cornerVertices.Add(vert);
                        }
                        else
                        {
                            edgeVertices.Add(vert);
                        }
                    }
                }//foreach edge
            }// foreach face
            // Mark all of the composite boundary vertices.
            int oppositeMarkValue = this.OrigMesh.NewMark();
            tmpArray = new IwTArray<IwPolyEdge>();
            foreach (IwMTNCompositeEdge compEdge in wCompositeEdges)
            {
                compEdge.CopyEdgesChecked(tmpArray);
                foreach (IwPolyEdge edge in tmpArray)
                {
                    edge.StartVertex.Mark();
                    edge.EndVertex.Mark();
                }
            }
            // Get the interior points
            foreach (IwPolyFace face in faceGroup)
            {
                face.GetPolyEdges(tmpArray);
                foreach (IwPolyEdge edge in tmpArray)
                {
                    IwPolyVertex vert = edge.StartVertex;
                    if (vert.IsMarked()) { continue; }
                    vert.Mark();
                    interiorVertices.Add(vert);
                }
            }
            // Get the exterior points if this is wanted
            foreach (IwPolyFace face in expandedRing)
            {
                face.GetPolyEdges(tmpArray);
                foreach (IwPolyEdge edge in tmpArray)
                {
                    IwPolyVertex vert = edge.StartVertex;
                    if (vert.IsMarked()) { continue; }
                    vert.Mark();
                    if (optExteriorVertices != null)
                    {
                        optExteriorVertices.Add(vert);
                    }
                }
            }
        } //GetVerticesFromFaceGroup
    }//end IwMeshToNurbs public partial class
}//end Solids namespace

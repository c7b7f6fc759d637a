using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Mesh;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Teltazo.SolidsApplications
{
    /// <summary>
    /// The static Counter is shared by every area made in the process, so NodeNumber values are
    /// unique across all optimizers and are never reset between runs.
    /// </summary>
    [CLSCompliant(false)]
    /// <summary>
    /// this class holds a region of polygon faces together with its counter clockwise boundary edges
    /// </summary>
    public class IwFlowTransitionArea : IwAObject, IComparable
    {
        /// <summary>
        /// Incremented once by every constructor overload. The resulting NodeNumber only identifies
        /// an area and does not order areas in any other sense.
        /// </summary>
        public static int Counter = 0;
        private AreaType _typeOfArea;
        private IwQuadWrapOptimizer _optimizer;
        private HashSet<IwPolyFace> _facesInArea;
        private IwTArray<IwBoundaryEdge> _boundaryEdges;
        public IwFlowTransitionArea(IwQuadWrapOptimizer optimizer)
        {
            Counter++;
            base.NodeNumber = Counter;
            Optimizer = optimizer;
            CCWBoundaryEdges = new IwTArray<IwBoundaryEdge>();
            FacesInArea = new HashSet<IwPolyFace>();
            // Registration happens after the fields are set, so the optimizer never holds an area
            // whose face set or boundary array is null.
            bool status= Optimizer.TransitionAreas.Add(this);
        }
        public IwFlowTransitionArea(IwQuadWrapOptimizer optimizer, IwPolyFace startingFace)
        {
            Counter++;
            base.NodeNumber = Counter;
            Optimizer = optimizer;
            CCWBoundaryEdges = new IwTArray<IwBoundaryEdge>();
            FacesInArea = new HashSet<IwPolyFace>();
            // A fresh area cannot share its starting face with another area. AddFace returns false
            // when the face is already mapped, including to this area.
            if (!AddFace(startingFace))
            {
                IwAssert.Fails();
            }
            bool status = Optimizer.TransitionAreas.Add(this);
        }

        public IwFlowTransitionArea(IwQuadWrapOptimizer optimizer, IEnumerable<IwPolyFace> startingFaces)
        {
            Counter++;
            base.NodeNumber = Counter;
            Optimizer = optimizer;
            CCWBoundaryEdges = new IwTArray<IwBoundaryEdge>();
            FacesInArea = new HashSet<IwPolyFace>();
            HashSet<IwFlowTransitionArea> mergeSet = new HashSet<IwFlowTransitionArea>();
            foreach (IwPolyFace face in startingFaces)
            {
                // AddFace refuses any face that is already mapped. That face's owning area is
                // queued for merging instead, so the face ends up in this area through MergeWith.
                if (!AddFace(face))// merge with an existing area
                {
                    if (optimizer.FaceToAreaMap.ContainsKey(face))
                    {
                        IwFlowTransitionArea mergeArea = optimizer.FaceToAreaMap[face];
                        // A HashSet is used so an area that owns several of the starting faces is
                        // merged only once.
                        bool result = mergeSet.Add(mergeArea);
                    }
                    else
                    {
                        IwAssert.Fails();
                    }
                }
            }

            // The area is registered before the merges, so the optimizer's area set holds it while
            // the merged areas are removed from that set by their Dispose.
            bool status = Optimizer.TransitionAreas.Add(this);
            if (mergeSet.Count > 0)
            {
                foreach (IwFlowTransitionArea otherArea in mergeSet)
                {
                    // MergeWith disposes otherArea, which drops it from TransitionAreas and clears
                    // its face mappings before this area adopts the faces.
                    MergeWith(otherArea);
                }
            }
        }

        /// <summary>
        /// this function adds faces from a trace. This function is separate because a trace
        /// may cross into an already existing area. This area is not to be merged with any existing area
        /// yet though, it is simply to take the faces so that a boundary box is enabled
        /// </summary>
        /// <param name="startingFaces"></param>
        /// <param name="optimizer"></param>
        public IwFlowTransitionArea(IEnumerable<IwPolyFace> startingFaces, IwQuadWrapOptimizer optimizer)
        {
            Counter++;
            base.NodeNumber = Counter;
            Optimizer = optimizer;
            CCWBoundaryEdges = new IwTArray<IwBoundaryEdge>();
            FacesInArea = new HashSet<IwPolyFace>();
            HashSet<IwFlowTransitionArea> mergeSet = new HashSet<IwFlowTransitionArea>();
            foreach (IwPolyFace face in startingFaces)
            {
                // Trace areas record their faces in FaceToTraceAreaMap and TraceAreas only.
                // FaceToAreaMap and TransitionAreas are left untouched, so a trace can overlap
                // faces already owned by a transition area.
                bool result = FacesInArea.Add(face);
                Optimizer.FaceToTraceAreaMap.Add(face, this);
            }//if
            bool status = Optimizer.TraceAreas.Add(this);
        }//IwFlowTransitionArea

        public AreaType TypeOfArea
        {
            get
            {
                return _typeOfArea;
            }
            set
            {
                _typeOfArea = value;
            }
        }

        public IwQuadWrapOptimizer Optimizer
        {
            get
            {
                return _optimizer;
            }
            set
            {
                _optimizer = value;
            }
        }

        public HashSet<IwPolyFace> FacesInArea
        {
            get
            {
                return _facesInArea;
            }
            set
            {
                _facesInArea = value;
            }
        }

        public IwTArray<IwBoundaryEdge> CCWBoundaryEdges
        {
            get
            {
                return _boundaryEdges;
            }
            set
            {
                _boundaryEdges = value;
            }
        }

        /// <summary>
        /// this function checks all polyEdges on the boundary of the flow transition area, and sees if
        /// the CCW->CCW, and CCW->Radial juctions are mismatched
        /// </summary>
        /// <returns></returns>
        public bool IsValidForRepaving()
        {
            for (int i = 0; i < this.CCWBoundaryEdges.Size; i++)
            {
                IwBoundaryEdge currEdge = CCWBoundaryEdges[i];
                IwBoundaryEdge nextEdge = CCWBoundaryEdges.GetWithWrapAround(i + 1);
                IwPolyEdge currLast = currEdge.EdgesOfBoundary.LastElement;
                IwPolyEdge nextFirst = nextEdge.EdgesOfBoundary.FirstElement;
                // Consecutive boundary edges must chain: the last poly edge of one side must be
                // followed CCW by the first poly edge of the next side, wrapping from the last
                // side to the first. Any break in that chain makes the area invalid.
                if (currLast.CCWPolyEdge != nextFirst)
                {
                    return false;
                }//if
            }//for i
            // A three sided area made of exactly three quads is rejected. If any of the three
            // faces is not a quad, the area counts as valid.
            if (CCWBoundaryEdges.Size == 3)
            {
                if (FacesInArea.Count == 3)
                {
                    if (AreaType.ThreeSided == TypeOfArea)
                    {
                        bool allQuads = true;
                        foreach (var face in FacesInArea)
                        {
                            if (face.GetNumberOfPolyEdges() != 4)
                            {
                                allQuads = false;
                                return true;
                            }//if
                        }//foreach
                        if (allQuads)
                        {
                            return false; 
                        }//if
                    }//if
                }//if
            }//if
            // Areas that are not the three-sided, three-face case are valid once the boundary
            // chains.
            return true; //valid
        }//IsValidForRepaving

        /// <summary>
        /// this function returns the index  of the boundary edge
        /// </summary>
        /// <param name="be"></param>
        /// <returns></returns>
        public int FindBoundaryEdgeIndex(IwBoundaryEdge be)
        {
            // FindElement failing means the boundary edge belongs to another area. The assert
            // fires, and the out value set by FindElement is returned as is.
            int foundIndex;
            if (!CCWBoundaryEdges.FindElement(be, out foundIndex))
            {
                IwAssert.Fails();
            }//if
            return foundIndex;
        }//FindBoundaryEdgeIndex

        /// <summary>
        /// this function returns the interior vertices of the flow transition area
        /// </summary>
        /// <returns></returns>
        public IwTArray<IwPolyVertex> GetInteriorVertices()
        {
            IwTArray<IwPolyVertex> interiorVertices = new IwTArray<IwPolyVertex>();
            IwHashArray<IwPolyVertex> hashArray = new IwHashArray<IwPolyVertex>(interiorVertices, 20);
            HashSet<IwPolyVertex> boundaryVertices = new HashSet<IwPolyVertex>();
            // Only start vertices are collected. Because the sides chain end to start, each side's
            // end vertex is the next side's start vertex, so every boundary vertex is still
            // covered.
            foreach (IwBoundaryEdge be in CCWBoundaryEdges)
            {
                foreach(IwPolyEdge edge in be.EdgesOfBoundary)
                {
                    bool result = boundaryVertices.Add(edge.StartVertex);
                }//foreach
            }//foreach
            IwTArray<IwPolyEdge> tempArray = new IwTArray<IwPolyEdge>();
            foreach (IwPolyFace face in FacesInArea)
            {
                face.GetPolyEdges(tempArray);
                foreach (var item in tempArray)
                {
                    IwPolyVertex testVertex = item.StartVertex;
                    if (!boundaryVertices.Contains(testVertex))
                    {
                        // AddUnique keeps each interior vertex once, although a vertex appears in
                        // every face around it.
                        bool result = hashArray.AddUnique(testVertex);
                    }//if
                }//foreach
            }//foreach
            return interiorVertices;
        }//GetInteriorVertices
        
        /// <summary>
        /// this function returns the size of the largest boundary edge for this area
        /// </summary>
        /// <returns></returns>
        public int MaxBoundryEdgesSize()
        {
            // A disposed area has a null boundary array, and this method returns 0 for it.
            if (CCWBoundaryEdges == null)
            {
                return 0;
            }
            // With no boundary edges the result stays 0.
            int maxNumEdges = 0;
            foreach (IwBoundaryEdge be in CCWBoundaryEdges)
            {
                int size = be.EdgesOfBoundary.Size;
                if (size > maxNumEdges)
                {
                    maxNumEdges = size;
                }//if
            }//for each
            return maxNumEdges;
        }//MaxBoundryEdgesSize

        /// <summary>
        /// this function returns the size of the smallest boundary edge for this area
        /// </summary>
        /// <returns></returns>
        public int MinBoundaryEdgeSize()
        {
            if (CCWBoundaryEdges == null)
            {
                return 0;
            }
            // The large starting value is a sentinel. With an empty boundary array the method
            // returns 99999999, not 0.
            int minNumEdges = 99999999;
            foreach (IwBoundaryEdge be in CCWBoundaryEdges)
            {
                int size = be.EdgesOfBoundary.Size;
                if (size < minNumEdges)
                {
                    minNumEdges = size;
                }//if
            }//for each
            return minNumEdges;
        }//MinBoundaryEdgeSize


        /// <summary>
        /// this function finds which boundary edge the edge is on
        /// </summary>
        /// <param name="edge"></param>
        /// <returns></returns>
        public IwBoundaryEdge GetBoundaryEdgeOfEdge(IwPolyEdge edge)
        {
            // A disposed area has no boundary, so no edge can be found on it.
            if (CCWBoundaryEdges == null)
            {
                return null;
            }
            foreach (IwBoundaryEdge be in CCWBoundaryEdges)
            {
                foreach (IwPolyEdge pEdge in be.EdgesOfBoundary)
                {
                    if (pEdge == edge)
                    {
                        return be;
                    }//if
                }//for i
            }//for each
            return null;
        }//GetBoundaryEdgeOfEdge

        /// <summary>
        /// this function computes the area weighted sum of squared distances of the points to their best fit plane
        /// </summary>
        /// <param name="points"></param>
        /// <param name="areas"></param>
        /// <param name="faceNormals"></param>
        /// <param name="planePoint"></param>
        /// <param name="planeNormal"></param>
        /// <returns></returns>
        public static double CalculateMergeCostPlane(IwTArray<IwVector3d> points, IwTArray<double> areas,
            IwTArray<IwVector3d> faceNormals, out IwVector3d planePoint, out IwVector3d planeNormal)
        {
            double ret = 0;
            // The out parameters are assigned by BestFitPlane even when it fails, and the distance
            // sum below always uses them.
            bool bestFitStatus = IwGeometryUtilities.BestFitPlane(points, areas, out planeNormal, out planePoint);
            if (bestFitStatus)
            {
                IwVector3d sum = new IwVector3d(0, 0, 0);
                foreach (var item in faceNormals)
                {
                    sum += item;
                }//foreach
                // If the face normals cancel out, for example on a closed or folded patch, the
                // cost is double.MaxValue so this region ranks as the worst possible candidate.
                if (sum.LengthSquared() < IwTolerance.DefaultNormalTolSquared)
                {
                    return double.MaxValue;
                }//
                sum.Unitize();
                IwVector3d centroid = new IwVector3d(0, 0, 0);
                foreach (var item in points)
                {
                    centroid += item;
                }//foreach
                centroid /= points.Size;
            }//if bestFit

            // The cost is the sum of area times squared plane distance. Example: two points with
            // weights 2 and 3 at distances 0.5 and 1 give 2*0.25 + 3*1 = 3.5.
            for (int i = 0; i < points.Size; i++)
            {
                IwVector3d pt = points[i];
                double dist = planeNormal.Dot(pt - planePoint);
                ret += areas[i] * dist * dist;
            }//for i
            return ret;
        }//CalculateMergeCostPlane

        public double ComputeMergeCost()
        {

            HashSet<IwPolyFace> listOfFaces = FacesInArea;

            IwTArray<IwPolyVertex> vertArray = Optimizer.OrigPoly.GetPolyVerticesOfPolyFaces(listOfFaces);

            IwTArray<double> areas = new IwTArray<double>();
            areas.SetSize(vertArray.Size);
            IwTArray<IwVector3d> points = new IwTArray<IwVector3d>();
            points.SetSize(vertArray.Size);
            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
            // Each vertex is weighted by the summed area of the triangles formed at it by its
            // outgoing edges, so vertices in large faces pull the plane harder.
            for (int i = 0; i < vertArray.Size; i++)
            {
                IwPolyVertex pv = vertArray[i];
                pv.GetStartingPolyEdges(edges);
                double averageArea = 0;
                foreach (IwPolyEdge edge in edges)
                {
                    // Wire edges have no face, so no triangle is formed for them.
                    if (!edge.IsWire())
                    {
                        // The triangle spans the previous vertex of the face, this vertex and the
                        // edge's end vertex, which is the corner of the face at pv.
                        double area = IwGeometryUtilities.TriangleArea(edge.CWPolyEdge.StartPoint, pv.Point, edge.EndPoint);
                        averageArea += area;
                    }
                    //only do non-wire faces
                }//foreach
                areas[i] = averageArea;
                points[i] = pv.Point;
            }//foreach

            IwTArray<IwPolyFace> facesInArea = new IwTArray<IwPolyFace>(listOfFaces);
            IwTArray<IwVector3d> normals = new IwTArray<IwVector3d>();
            normals.SetSize(facesInArea.Size);
            for (int i = 0; i < facesInArea.Size; i++)
            {
                normals[i] = facesInArea[i].GetNormal();
            }//for i

            IwVector3d planeNormal;
            IwVector3d planePoint;
            double mergeCost = CalculateMergeCostPlane(points, areas, normals, out planePoint, out planeNormal);
            double aspectRatio = 1; //max aspect ratio / min aspect ratio
            // Only four sided areas are penalized for uneven sides. Other shapes keep aspectRatio
            // 1.
            if (CCWBoundaryEdges.Size == 4)
            {
                IwBoundaryEdge be0 = CCWBoundaryEdges[0];
                IwBoundaryEdge be1 = CCWBoundaryEdges[1];
                IwBoundaryEdge be2 = CCWBoundaryEdges[2];
                IwBoundaryEdge be3 = CCWBoundaryEdges[3];
                int maxSize = Math.Max(be0.EdgesOfBoundary.Size,
                    Math.Max(be1.EdgesOfBoundary.Size,
                    Math.Max(be2.EdgesOfBoundary.Size, be3.EdgesOfBoundary.Size)));
                int minSize = Math.Min(be0.EdgesOfBoundary.Size,
                    Math.Min(be1.EdgesOfBoundary.Size,
                    Math.Min(be2.EdgesOfBoundary.Size, be3.EdgesOfBoundary.Size)));
                // Example: sides of 2, 2, 4 and 4 poly edges give a ratio of 2, so the plane cost
                // is multiplied by 4. Each side built by FindCCWBoundaryEdges starts with one poly
                // edge, so minSize is at least 1 for such sides.
                aspectRatio = (1.0 * maxSize) / minSize;
            }//if
            // The ratio is squared so elongated quads are penalized quadratically.
            return mergeCost * aspectRatio * aspectRatio;
        }///ComputeMergeCost

        public int CompareTo(object otherFTA)
        {
            int thisCount = this.FacesInArea.Count;
            // Areas are ordered by face count only. An argument that is not an
            // IwFlowTransitionArea becomes null through the as cast, and reading FacesInArea then
            // throws.
            int otherCount = (otherFTA as IwFlowTransitionArea).FacesInArea.Count;
            return thisCount.CompareTo(otherCount);
        }//CompareTo

        /// <summary>
        /// virutal function that dereferences all faces in the area from FaceToFTA mapping.
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                if (disposing)
                {
                    // The area leaves the optimizer's set first, so it is not visited again while
                    // its faces are being unmapped.
                    bool status = Optimizer.TransitionAreas.Remove(this);
                    foreach (IwPolyFace face in FacesInArea)
                    {
                        if (Optimizer.FaceToAreaMap.ContainsKey(face))
                        {
                            // A face is unmapped only if it still points to this area. A face
                            // already handed to another area by a merge keeps its new owner.
                            if (Optimizer.FaceToAreaMap[face] == this)
                            {
                                bool result = Optimizer.FaceToAreaMap.Remove(face);
                            }//if
                        }//if
                    }//foreach
                    FacesInArea = null;
                    // The boundary edges are owned by this area and are disposed with it.
                    foreach (IwBoundaryEdge be in CCWBoundaryEdges)
                    {
                        be.Dispose();
                    }//foreach
                    CCWBoundaryEdges.Dispose();
                    CCWBoundaryEdges = null;
                }//if disposing
                IsDisposed = true;
            }//not disposed
        }//Dispose

        public void MergeWith(IwFlowTransitionArea ftaToMerge)
        {
            // The faces must be unmapped first, because AddFace refuses any face that is still
            // present in FaceToAreaMap.
            ftaToMerge.DisconnectFacesFromOptimizer();
            foreach (IwPolyFace face in ftaToMerge.FacesInArea)
            {
                bool result = AddFace(face);
            }//foreach
            // Clearing the set before Dispose means Dispose finds no faces to unmap. The faces now
            // mapped to this area are therefore left alone.
            ftaToMerge.FacesInArea.Clear();
            ftaToMerge.Dispose();
        }//MergeWith

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("NodeNumber {0},{1}, BoundaryEdges {2}, TotalFaces {3}",
            NodeNumber, TypeOfArea, CCWBoundaryEdges.Size, FacesInArea.Count);
            return sb.ToString();
        }//ToString
        /// <summary>
        /// this functions returns if this is an area that has four or three sided areas
        /// </summary>
        /// <returns>true if AreaType is of type 3sided,4sided...</returns>
        public bool IsFourSided()
        {
            // All three four sided kinds count here. FourSidedNatural is one quad face, and
            // FourSidedWithCorner has a non-valence-4 corner.
            if (AreaType.FourSided == this.TypeOfArea)
            {
                return true;
            }//if
            if (AreaType.FourSidedNatural == this.TypeOfArea)
            {
                return true;
            }//if
            if (AreaType.FourSidedWithCorner == this.TypeOfArea)
            {
                return true;
            }
            return false;
        }///IsFourSied

        
        /// <summary>
        /// this function takes all the vertices on the boundary and convers any valence 2 vertices that are
        /// collapsed into the new CCW edge. This allows flow transition areas to be continuous around the boundary.
        /// </summary>
        public void RemoveValence2VerticesFromBoundaries()
        {
            foreach (IwBoundaryEdge edgesOfBoundary in CCWBoundaryEdges)
            {
                bool noMoreChanges = false;
                while (!noMoreChanges)
                {
                    noMoreChanges = true;
                    // The loop starts at index 1 because the first poly edge's start vertex is the
                    // side's corner, which must stay.
                    for (int i = 1; i < edgesOfBoundary.EdgesOfBoundary.Size; i++)
                    {
                        IwPolyEdge edge = edgesOfBoundary.EdgesOfBoundary[i];
                        int valence = edge.StartVertex.ComputeValence();
                        if (2 == valence)
                        {
                            // Squeezing the edge removes its valence 2 start vertex. The edge is
                            // then dropped from the side as well, so the side matches the mesh
                            // again.
                            Optimizer.OrigPoly.SqueezeEdge(edge, edge.EndVertex, false, true);
                            edgesOfBoundary.EdgesOfBoundary.RemoveAt(i);
                            noMoreChanges = false;
                            // Removal shifts the indices, so the scan restarts from index 1 until
                            // a full pass finds no valence 2 vertex.
                            break;
                        }
                    }//for i
                }//while

            }//foreach
        }//RemoveValence2VerticesFromBoundaries

        /// <summary>
        /// this function removes the faces from the optmimizer's face to area
        /// mapping. To be used with caution
        /// </summary>
        public void DisconnectFacesFromOptimizer()
        {
            // Only the mapping is cleared. FacesInArea still holds the faces, so a caller can
            // re-add them elsewhere or reconnect them.
            foreach (IwPolyFace face in FacesInArea)
            {
                bool result = Optimizer.FaceToAreaMap.Remove(face);
            }//foreach - face
        }//DisconnectFacesFromOptimizer


        /// <summary>
        /// this function adds the faces back to the optmimizer's face to area
        /// mapping. To be used with caution
        /// </summary>
        public void ReconnectFacesToOptimizer()
        {
            foreach (IwPolyFace face in FacesInArea)
            {
                if (!Optimizer.FaceToAreaMap.ContainsKey(face))
                {
                    // A face already mapped, even to this same area, triggers the assert and is
                    // not remapped.
                    Optimizer.FaceToAreaMap.Add(face, this);
                }
                else
                {
                    IwAssert.Fails("Attempted to add face to FTA twice");
                }
            }//foreach - face.
        }//ReconnectFacesToOptimizer


        /// <summary>
        /// WARNING - THIS METHOD MAY CAUSE NON-MANIFOLD COLLAPSE - USE WITH CAUTION!!!!!
        /// this function will study all vertices of this flow transition areas,
        /// and determine if the concaveness around that vertex exceeds 225 degrees.
        /// If so, it will try to merge that tri face around the vertex into the concavesness
        /// to produce a higher quality transition.
        /// </summary>
        /// <param name="ftasMergedInto"></param>
        public void FillInConcaveAreasForTriangles(IwTArray<IwFlowTransitionArea> ftasMergedInto)
        {
            bool ftasDetected = false;
            HashSet<IwPolyVertex> vertices = new HashSet<IwPolyVertex>();
            IwTArray<IwPolyVertex> polyVertices = new IwTArray<IwPolyVertex>();
            IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();
            HashSet<IwPolyFace> analyzedFaces = new HashSet<IwPolyFace>();
            bool finishedAPass;
            do
            {
                vertices.Clear();
                finishedAPass = false;
                // The faces are copied because AddFace grows FacesInArea while the loop runs, and
                // enumerating a modified HashSet would throw.
                IwTArray<IwPolyFace> tempArray = new IwTArray<IwPolyFace>(FacesInArea);
                foreach (IwPolyFace face in tempArray)
                {   
                    // no need to check analyzed faces again
                    if (analyzedFaces.Contains(face))
                    {
                        // Faces whose every vertex was fully checked are skipped in later passes.
                        // This makes each pass cost only the faces touched by the last merge.
                        continue;
                    }//face already analyzeds
                    face.GetPolyVertices(polyVertices);
                    bool faceFullyScanned = true;
                    foreach (IwPolyVertex polyVertex in polyVertices)
                    {
                        IwPolyFace faceToMerge = null;
                        if (!vertices.Contains(polyVertex))
                        {
                            bool reuslt = vertices.Add(polyVertex);
                            polyVertex.GetStartingPolyEdges(polyEdges);
                            int currInArea = 0;
                            foreach (IwPolyEdge proposedMergingEdge in polyEdges)
                            {
                                IwPolyFace proposedMergingFace = proposedMergingEdge.PolyFace;
                                if (FacesInArea.Contains(proposedMergingFace))
                                {
                                    currInArea++;
                                }//if
                            }
                            // A vertex whose surrounding faces all lie in the area is interior and
                            // needs no filling.
                            if (currInArea != polyEdges.Size)
                            {
                                // A face with any boundary vertex is never marked analyzed, so it
                                // is checked again after each merge.
                                faceFullyScanned = false; //if the loop is broken due to a special case, do not mark this face is fully scanned
                                //special case code if the loop encompases more than 3 faces, its not a triangle, so no need to attempt to fix it
                                if (2 == currInArea)
                                {
                                    if (4 == polyEdges.Size)
                                    {
                                        continue;
                                    }//if
                                }
                                if (1 == currInArea)
                                {
                                        if (4 == polyEdges.Size)
                                        {
                                            continue;
                                        }//if
                                }
                                    //end special case
                                    double accumulatedAngles = 0;
                                    foreach (IwPolyEdge proposedMergingEdge in polyEdges)
                                    {
                                        IwPolyFace proposedMergingFace = proposedMergingEdge.PolyFace;
                                        if (FacesInArea.Contains(proposedMergingFace))
                                        {
                                            accumulatedAngles += proposedMergingEdge.CalculatePositiveCCWAngleDeg();
                                        }
                                        else
                                        {
                                            faceToMerge = proposedMergingFace;
                                        }//else
                                    }//foreach

                                    // code to back out a mergeing if a face doesn't belong in this area but is too close to it
                                    if (accumulatedAngles > 225 && faceToMerge != null)
                                    {
                                        if (Optimizer.FaceToAreaMap.ContainsKey(faceToMerge))
                                        {
                                            IwFlowTransitionArea faceFTA = Optimizer.FaceToAreaMap[faceToMerge]; // could parallelize this?
                                            // The whole owning area is absorbed, so its faces are
                                            // unmapped before AddFace can accept them.
                                            faceFTA.DisconnectFacesFromOptimizer();
                                            foreach (IwPolyFace removingFace in faceFTA.FacesInArea)
                                            {
                                                bool addResult = AddFace(removingFace);
                                            }//foreach since this area no longer owns these faces, but another owns them
                                            // The absorbed area is returned to the caller through
                                            // ftasMergedInto. It is not disposed here and still
                                            // holds its face set.
                                            ftasMergedInto.Add(faceFTA);
                                            // After any merge the vertex scan restarts, because
                                            // the face set and the angles around the vertex have
                                            // changed.
                                            finishedAPass = true;
                                            break;
                                        }
                                        else
                                        {
                                            // An unowned face is simply added.
                                            bool status = AddFace(faceToMerge);
                                            finishedAPass = true;
                                            break;//go back to the edges of the original FTA to finish
                                        }
                                    }//if condition
                                    if (ftasDetected)
                                    {
                                        break;
                                    }//escape
                                }//positiveAngles!=
                            }//foreach vertex
                            if (faceFullyScanned)
                            {
                                bool results = analyzedFaces.Add(face);
                            }
                            if (ftasDetected)
                        {
                            break;
                        }//if
                    }//each face
                }//for i
            } while (!ftasDetected && finishedAPass != false); //while this is looping caused by continous improvement and no need to backout??
        }//FillInConcaveAreas

        /// <summary>
        /// WARNING - THIS METHOD MAY CAUSE NON-MANIFOLD COLLAPSE - USE WITH CAUTION!!!!!
        /// this function will study all vertices of this flow transition areas,
        /// and determine if the concaveness around that vertex exceeds 225 degrees.
        /// If so, it will try to merge that single face around the vertex into the concavesness
        /// to produce a higher quality transition.
        /// </summary>
        /// <param name="ftasMergedInto"></param>
        public void FillInConcaveAreas(IwTArray<IwFlowTransitionArea> ftasMergedInto)
        {
            bool ftasDetected = false;
            HashSet<IwPolyVertex> vertices = new HashSet<IwPolyVertex>();
            IwTArray<IwPolyVertex> polyVertices = new IwTArray<IwPolyVertex>();
            IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();
            HashSet<IwPolyFace> analyzedFaces = new HashSet<IwPolyFace>();
            
            bool finishedAPass;
            do
            {
                
                vertices.Clear();
                finishedAPass = false;
                
                IwTArray<IwPolyFace> tempArray = new IwTArray<IwPolyFace>(FacesInArea);
                foreach (IwPolyFace face in tempArray)
                {
                    // no need to check analyzed faces again
                    if (analyzedFaces.Contains(face))
                    {
                        continue;
                    }//face already analyzeds
                    face.GetPolyVertices(polyVertices);
                    bool faceFullyScanned = true;
                    foreach (IwPolyVertex polyVertex in polyVertices)
                    {
                        IwPolyFace faceToMerge = null;
                        if (!vertices.Contains(polyVertex))
                        {
                            bool reuslt = vertices.Add(polyVertex);
                            polyVertex.GetStartingPolyEdges(polyEdges);
                            int currInArea = 0;
                            foreach (IwPolyEdge proposedMergingEdge in polyEdges)
                            {
                                IwPolyFace proposedMergingFace = proposedMergingEdge.PolyFace;
                                if (FacesInArea.Contains(proposedMergingFace))
                                {
                                    currInArea++;
                                }//if
                            }
                            if (currInArea != polyEdges.Size)
                            {
                                faceFullyScanned = false; //if the loop is broken due to a special case, do not mark this face is fully scanned
                                //special case code if the loop encompases more than 3 faces, its not a triangle, so no need to attempt to fix it
                                if (2 == currInArea)
                                {
                                    if (4 == polyEdges.Size)
                                    {
                                        continue;
                                    }//if
                                }
                                if (1 == currInArea)
                                {
                                        if (4 == polyEdges.Size)
                                        {
                                            continue;
                                        }//if
                                }
                                //end special case
                            double accumulatedAngles = 0;
                                foreach (IwPolyEdge proposedMergingEdge in polyEdges)
                                {
                                    IwPolyFace proposedMergingFace = proposedMergingEdge.PolyFace;
                                    if (FacesInArea.Contains(proposedMergingFace))
                                    {
                                        accumulatedAngles += proposedMergingEdge.CalculatePositiveCCWAngleDeg();
                                    }
                                    else
                                    {
                                        faceToMerge = proposedMergingFace;
                                    }//else
                                }//foreach

                                // code to back out a mergeing if a face doesn't belong in this area but is too close to it
                                if (accumulatedAngles > 225 && faceToMerge != null)
                                {
                                    if (Optimizer.FaceToAreaMap.ContainsKey(faceToMerge))
                                    {
                                        IwFlowTransitionArea faceFTA = Optimizer.FaceToAreaMap[faceToMerge]; // could parallelize this?
                                        // Unlike the triangle variant, only four sided
                                        // neighbouring areas are absorbed. Meeting any other kind
                                        // stops the whole fill.
                                        if (faceFTA.IsFourSided())
                                        {
                                            faceFTA.DisconnectFacesFromOptimizer();
                                            foreach (IwPolyFace removingFace in faceFTA.FacesInArea)
                                            {
                                                bool addResult = AddFace(removingFace);
                                            }//foreach since this area no longer owns these faces, but another owns them
                                            ftasMergedInto.Add(faceFTA);
                                            finishedAPass = true;
                                            break;
                                        }
                                        else
                                        {
                                            // Setting ftasDetected ends all loops, including the
                                            // do-while, so nothing further is merged.
                                            ftasDetected = true;
                                            break;
                                        }
                                    }
                                    else
                                    {
                                        bool status = AddFace(faceToMerge);
                                        finishedAPass = true;
                                        break;
                                    }
                                }//if condition

                                if (ftasDetected)
                                {
                                    break;
                                }//escape
                            }//positiveAngles!=
                        }//foreach vertex
                        if (faceFullyScanned)
                        {
                            bool results = analyzedFaces.Add(face);
                        }
                        if (ftasDetected)
                        {
                            break;
                        }//if
                    }//each face
                }//for i
            } while (!ftasDetected && finishedAPass != false); //while this is looping caused by continous improvement and no need to backout??
        }//FillInConcaveAreas

        /// <summary>
        /// This function determines whether the start vertex of the edge is a corner on the boundary of this area
        /// </summary>
        /// <returns></returns>
        public bool IsEdgeVertexACorner(IwPolyEdge prev, IwPolyEdge e)
        {
            // A non-manifold edge that follows a manifold one marks where the boundary enters an
            // open border, which is a corner.
            if (!e.IsManifold())
            {
                if (prev.IsManifold())
                {
                    return true;
                }//if
            }//if
            if (e.IsManifold())
            {
                // If the face across this edge is in the area, the edge is interior and its start
                // vertex is no corner.
                if (FacesInArea.Contains(e.Radial.PolyFace))
                {
                    return false;
                }//if
                // The same holds if the face across the previous edge of the face is in the area.
                if (e.CWPolyEdge.IsManifold())
                {
                    if (FacesInArea.Contains(e.CWPolyEdge.Radial.PolyFace))
                    {
                        return false;
                    }//if
                }//if
            }//if end manifold tests
            double angle = e.CalculatePositiveCCWAngleDeg();
            // At valence 3 a vertex can still be a corner up to 160 degrees, except that from 135
            // degrees on a face of more than four sides disqualifies it. Other valences stop being
            // corners at 135 degrees.
            if (e.StartVertex.ComputeValence() == 3)
            {
                if (angle >= 135)
                {
                    if (e.PolyFace.GetNumberOfPolyEdges() > 4)
                    {
                        return false;
                    }//if
                }//if
                if (angle > 160)
                {
                    return false;
                }//if
            }
            else
            {
                if (angle >= 135)
                {
                    return false;
                }//if
            }//else
            return true;
        } //IsEdgeVertexACorner
        
        /// <summary>
        /// this function works on the algorithm that when a vertex has a valence of 3 or greater,
        /// when it is concave, or convex, and each edge leaving these vertices is manifold this is a corner.
        /// If there is a situation where every edge is not manifold, then there is a mixed situation. If the
        /// edge CCW to this edge is not manifold, than this is a corner. The boundaries are CCW, so they are
        /// build such that CCW edges are on the boundary and interior edges are not necessarily.
        /// </summary>
        /// <param name="boundary"></param>
        /// <param name="nextCornerEdge"></param>
        public void TraceSingleBoundary(IwBoundaryEdge boundary, out IwPolyEdge nextCornerEdge)
        {
            nextCornerEdge = null;
            int prevCount = -1;
            // The outer loop ends when a corner is found or when a pass adds no edge to the side,
            // which prevents an endless loop.
            while (null == nextCornerEdge && prevCount != boundary.EdgesOfBoundary.Size)
            {
                prevCount = boundary.EdgesOfBoundary.Size;
                // polyEdge can't be null since a boundaryEdge always has an edge and edges always have a ccw
                IwPolyEdge lastEdgeInBoundary = boundary.EdgesOfBoundary.LastElement;
                IwPolyEdge currEdge = lastEdgeInBoundary.CCWPolyEdge;
                if (IsEdgeVertexACorner(lastEdgeInBoundary, currEdge))
                {
                    nextCornerEdge = currEdge;
                    return;
                }//if
                bool foundCorner = false;
                int timeOutCounter = 0;
                // The inner loop rotates around the next vertex through radial edges until it
                // leaves the area.
                while (true)
                {
                    // After 100 rotations the side is ended with no corner. FindCCWBoundaryEdges
                    // then stops tracing because the corner is null.
                    if (timeOutCounter > 100)
                    {
                        nextCornerEdge = null;
                        return;
                    }//if
                    timeOutCounter++;
                    // this if statement detects a non manifold
                    if (!currEdge.IsManifold() || !lastEdgeInBoundary.IsManifold())
                    {
                        IwVector3d projectedCurr = currEdge.CCWVector;
                        IwVector3d projectedPrev = lastEdgeInBoundary.CCWVector;
                        IwVector3d normalPoint = currEdge.StartVertex.ComputeAverageNormalNoRecompute(true);
                        IwGeometryUtilities.VectorProjectToPlane(projectedCurr, normalPoint, out projectedCurr);
                        IwGeometryUtilities.VectorProjectToPlane(projectedPrev, normalPoint, out projectedPrev);
                        if (projectedCurr.AngleBetweenInDegrees(projectedPrev) > 45)
                        {
                            nextCornerEdge = currEdge;
                            foundCorner = true;
                            break;
                        }//if
                        else
                        {
                            boundary.EdgesOfBoundary.Add(currEdge);
                            break;
                        }//else
                    }//if non-manifold edge
                    IwPolyEdge radialEdge = currEdge.Radial;
                    IwPolyFace polyFace = radialEdge.PolyFace;
                    //find radial edge, if that is different, this vertex is a corner, result, break this forloop
                    if (!FacesInArea.Contains(polyFace))
                    {
                        IwVector3d projectedCurr = currEdge.CCWVector;
                        IwVector3d projectedPrev = lastEdgeInBoundary.CCWVector;
                        IwVector3d normalPoint = currEdge.StartVertex.ComputeAverageNormalNoRecompute(true);
                        // If the cached normal is degenerate, the normal is recomputed, and as a
                        // last try a plain average is used.
                        if (normalPoint.LengthSquared() < IwTolerance.DefaultNormalTolSquared)
                        {
                            normalPoint = currEdge.StartVertex.ComputeAverageNormal(true); //try recomputing the vertex normal
                            if (normalPoint.LengthSquared() < IwTolerance.DefaultNormalTolSquared)
                            {
                                normalPoint = currEdge.StartVertex.ComputeAverageNormal(false); //just return the scalar average
                            }//if
                        }//

                        if (normalPoint.LengthSquared() < IwTolerance.DefaultNormalTolSquared)
                        {
                            //this would be very bad, this indicates that the vertex in question has mixed signs of normals
                            //meaning that the single-sided manifold portions are split into two camps, this is indicative 
                            //of a concaveness in a mixed situation where the min edge edge/vertex side is the true averge
                            //of the dice, and not the other side.
                            IwAssert.Fails();
                            break;
                        }//if
                        IwGeometryUtilities.VectorProjectToPlane(projectedCurr, normalPoint, out projectedCurr);
                        IwGeometryUtilities.VectorProjectToPlane(projectedPrev, normalPoint, out projectedPrev);
                        // Across manifold edges a turn of more than 60 degrees makes a corner. A
                        // vertex the optimizer already lists as a corner is always a corner, so
                        // neighbouring areas share their corners.
                        if (projectedCurr.AngleBetweenInDegrees(projectedPrev) > 60
                        || Optimizer.CornerVertices.Contains(currEdge.StartVertex))
                        {
                            nextCornerEdge = currEdge;
                            foundCorner = true;
                            break;
                        }//if
                        else
                        {
                            boundary.EdgesOfBoundary.Add(currEdge);
                            break;
                        }//else
                    }//if !contains

                    // The next edge out of the same vertex is taken in the neighbouring face.
                    currEdge = radialEdge.CCWPolyEdge;
                }//while
                if (foundCorner)
                {
                    break;
                }//if
            }//while for timeout
        }//TraceSingleBoundary

        
        /// <summary>
        /// this function checks that every edge of the area's faces whose radial face lies outside the area
        /// is part of one of the boundary edges of this flow transition area
        /// </summary>
        /// <returns></returns>
        public bool ValidateBoundaryEdges()
        {
            HashSet<IwPolyEdge> edgesOnBoundaryList = new HashSet<IwPolyEdge>();
            foreach (IwBoundaryEdge bE in CCWBoundaryEdges)
            {
                foreach (IwPolyEdge e in bE.EdgesOfBoundary)
                {
                    bool result = edgesOnBoundaryList.Add(e);
                }//foreach
            }//foreach
            IwTArray<IwPolyEdge> tmpArray = new IwTArray<IwPolyEdge>();
            foreach (IwPolyFace face in FacesInArea)
            {

                face.GetPolyEdges(tmpArray);
                foreach (IwPolyEdge polyEdge in tmpArray)
                {
                    if (polyEdge.IsManifold())
                    {
                        IwPolyFace radialFace = polyEdge.Radial.PolyFace;
                        if (!FacesInArea.Contains(radialFace))
                        {
                            if (!edgesOnBoundaryList.Contains(polyEdge))
                            {
                                IwAssert.Fails();
                                return false;
                            }//if
                        }//if
                    }//if
                }//for each
            }//for each
            return true;
        }//ValidateBoundaryEdges
        /// <summary>
        /// this function returns hte optimal edge when the start edge is not manifold
        /// </summary>
        /// <param name="edge"></param>
        /// <returns></returns>
        public IwVector3d ComputeUnpavedEdgeOptimalDirection(IwPolyEdge edge)
        {
            // The start edge's CCW vector is rotated by half its angle about the vertex normal,
            // which gives the bisector of the face corner.
            IwVector3d average = edge.StartVertex.ComputeAverageNormal(true);
            double angle = edge.CalculatePositiveCCWAngleDeg(average);
            IwVector3d ccw =  edge.CCWVector;
            IwAxis2Placement axis2Placement = new IwAxis2Placement(false);
            axis2Placement.RotateAboutAxisDegrees(angle / 2, average);
            IwVector3d rotatedCCW = axis2Placement.TransformVector(ccw);
            rotatedCCW.Unitize();
            // With no radial edge or a valence other than 3, the bisector is the answer.
            if ((edge.Radial == null) ||
                (edge.StartVertex.ComputeValence() != 3)
                )
            {
                return rotatedCCW;
            }//if
            if (edge.StartVertex.IsLaminaVertex())
            {
                return rotatedCCW;
            }//if
            bool doNotTransition;
            IwVector3d  nextCW, result;
            IwVector3d cwComplement = edge.CCWVector;
            double complementAngle = cwComplement.AngleBetweenInDegrees(edge.CWPolyEdge.CWVector);
            doNotTransition = false;
            // If the edge and the reversed previous edge form less than 135 degrees, the
            // neighbour's direction is used alone instead of being blended.
            if (complementAngle < 135)
            {
                doNotTransition = true;
            }//if
            nextCW = edge.Radial.CCWPolyEdge.CWVector;
            nextCW.Unitize();
            // Otherwise the direction is the unit average of the bisector and the neighbour's CW
            // direction.
            result = (nextCW + rotatedCCW) / 2;
            if (doNotTransition)
            {
                result = nextCW;
            }//if
            result.Unitize();
            return result;
        }
        /// <summary>
        /// this function ensures that the optimal direction of an edge is halfway between the start edge, and its radial
        /// </summary>
        /// <param name="edge"></param>
        /// <returns></returns>
        public IwVector3d ComputeEdgeOptimalDirection(IwPolyEdge edge)
        {
            IwVector3d average = edge.StartVertex.ComputeAverageNormal(true);
            // Without a radial edge or a usable normal, the edge's own direction is returned.
            if ((edge.Radial == null) || (average.LengthSquared() < IwTolerance.DefaultNormalTolSquared))
            {
                IwVector3d  res = edge.CCWVector;
                res.Unitize();
                return res;
            }//if
            double angle = edge.CalculatePositiveCCWAngleDeg(average);
            double angle2 = edge.Radial.CCWPolyEdge.CalculatePositiveCCWAngleDeg(average);
            // The edge is rotated to the mean of its angle and its radial's next-edge angle.
            // Example: 90 and 150 give a mean of 120, so it is rotated by 30 degrees, and the sign
            // flips into the rotation below.
            double rotateAngle = ((angle + angle2) / 2) - angle;
            IwAxis2Placement axis2Placement = new IwAxis2Placement(false);
            axis2Placement.RotateAboutAxisDegrees(-rotateAngle, average);
            IwVector3d rotatedCCW = axis2Placement.TransformVector(edge.CCWVector);
            rotatedCCW.Unitize();
            // At valence 4 the result is also averaged with the opposite side's direction, so the
            // line runs straight through the vertex.
            if (edge.StartVertex.ComputeValence() == 4)
            {
                IwPolyEdge otherSide = edge.CWPolyEdge.Radial;
                if (otherSide != null)
                {
                    IwVector3d ccwOfCW = otherSide.CWPolyEdge.CCWVector;
                    ccwOfCW.Unitize();
                    rotatedCCW += ccwOfCW;
                    rotatedCCW.Unitize();
                }//if
            }//if 
            return rotatedCCW;
        }//ComputeEdgeOptimalDirection

        /// <summary>
        /// this function computes the optimal corner point as the midpoint of the closest points of the two lines
        /// that start at the edges and run in their optimal directions
        /// </summary>
        /// <param name="sideEdge"></param>
        /// <param name="otherSide"></param>
        /// <returns></returns>
        public IwVector3d ComputeOptimalCornerPoint(IwPolyEdge sideEdge, IwPolyEdge otherSide)
        {
            IwVector3d dir1 = ComputeEdgeOptimalDirection(sideEdge);
            IwVector3d dir2 = ComputeEdgeOptimalDirection(otherSide);
            double s1, s2;
            // The returned status is not checked. When the lines are parallel, the s1 and s2 set
            // by the call are used as they are.
            bool status = IwGeometryUtilities.LineLineClosestPoint(sideEdge.StartPoint, dir1, 
                otherSide.StartPoint, dir2, out s1, out s2);
            // Example: closest points (0,0,0) and (2,0,0) give the corner (1,0,0).
            return ((sideEdge.StartPoint + s1 * dir1) + (otherSide.StartPoint + s2 * dir2)) / 2;//get midpoint of two points
        }//ComputteOptimalCornerPoint
        
       /// <summary>
        /// this algorithm is used to smooth the internal vertices on a boundary. It starts at corners
        /// and moves linearly along normals. After this, laplacian smoothing is employed. This algorithm is somewhat
        /// unzmooth because it is necessary to maintain perpendicularity for good subdivision.
        /// </summary>
        /// <param name="smoothingPasses"></param>
        public void SmoothVerticesOnMesh(int smoothingPasses, double stepSize)
        {
            IwTArray<IwPolyVertex> vertices = GetInteriorVertices();
            HashSet<IwPolyVertex> spotsTaken = new HashSet<IwPolyVertex>();
            
            IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();
            foreach (IwPolyVertex vertex in vertices)
            {
                vertex.GetStartingPolyEdges(polyEdges);
                // Valence 3 vertices that touch a pentagon pin that pentagon's vertices, and
                // pinned vertices are not moved by the Laplacian step.
                if (polyEdges.Size == 3)
                {
                    foreach (IwPolyEdge polyEdge in polyEdges)
                    {
                        if (polyEdge.PolyFace.GetNumberOfPolyEdges() == 5)
                        {
                            bool addSafely = spotsTaken.Add(polyEdge.StartVertex);
                        }//if
                    }//foreach
                }//if
            }//foreach
            HashSet<IwPolyVertex> cornerVertices = new HashSet<IwPolyVertex>();
            // let positions set the corners
            foreach (IwBoundaryEdge be in CCWBoundaryEdges)
            {
                IwPolyEdge cornerEdge = be.EdgesOfBoundary.FirstElement;
                IwPolyEdge currEdge = cornerEdge.CCWPolyEdge;
                // Only corners whose neighbouring vertices are not valence 3 are moved to the
                // optimal point. Valence 3 there means the corner is already split.
                if (currEdge.EndVertex.ComputeValence() != 3)
                {
                    if (cornerEdge.EndVertex.ComputeValence() != 3) //don't scale if the vertex is already cleaved
                    {
                        if (cornerEdge.CWPolyEdge.StartVertex.ComputeValence() != 3) //don't scale if the vertex is already cleaved
                        {
                            bool purpose = cornerVertices.Add(currEdge.EndVertex);
                            if (cornerEdge.PolyFace.GetNumberOfPolyEdges() == 4)
                            {
                                IwPolyEdge otherForCorner = currEdge.CCWPolyEdge.Radial;
                                if (otherForCorner == null)
                                {
                                    IwAssert.Fails();
                                }
                                else
                                {
                                    IwVector3d optimalPt = ComputeOptimalCornerPoint(currEdge, otherForCorner);
                                    IwVector3d avgNorm = currEdge.EndVertex.ComputeAverageNormal(true);
                                    // The optimal point is projected back onto the surface along
                                    // the vertex normal.
                                    currEdge.EndVertex.Point = Optimizer.DropPointWithNormal(optimalPt, avgNorm);
                                }//else
                    }//if 2
                        }//if 3
                    }//if 4
                }//if 5
            }//foreach corner edge
            //let the valence 5 vertices act as spacing for all valence 4 vertices
            foreach (IwBoundaryEdge be in CCWBoundaryEdges)
            {
                int origSize = be.EdgesOfBoundary.Size;
                double firstLength = be.EdgesOfBoundary.FirstElement.CWPolyEdge.Length();
                double lastLength = be.EdgesOfBoundary.LastElement.CCWPolyEdge.Length();
                // The step lengths ramp linearly from the first side's length to the last.
                // Example: 4 edges with lengths 1.0 and 2.0 give an increment of 0.25, so i=1
                // steps 1.25.
                double increment = (1.0 / (origSize * 1.0)) * (lastLength - firstLength);
                // The first edge and the last two are left out, so the corners and their
                // neighbours keep their places.
                for (int i = 1; i < be.EdgesOfBoundary.Size - 2; i++)
                {
                    IwPolyEdge edge = be.EdgesOfBoundary[i].CCWPolyEdge;
                    if ((edge.EndVertex.ComputeValence() == 4))
                    {
                        IwVector3d direction = ComputeEdgeOptimalDirection(edge);
                        double paceLength = firstLength + increment * i;
                        IwVector3d targetPoint = edge.StartPoint + paceLength * direction;
                        IwVector3d normalPoint = edge.EndVertex.ComputeAverageNormal(true);
                        edge.EndVertex.Point = Optimizer.DropPointWithNormal(targetPoint, normalPoint);
                        // Vertices placed here are treated as fixed by the smoothing below.
                        bool modified = cornerVertices.Add(edge.EndVertex);
                    }//if valence 4
                }//for i
            }//foreach edge in boundary
            IwTArray<IwVector3d> pts = new IwTArray<IwVector3d>();
            pts.SetSize(vertices.Size);
            IwTArray<IwVector3d> normals = IwVector3d.CreateArray();
            foreach(IwPolyVertex vertex in vertices)
            {
                IwVector3d normal = vertex.ComputeAverageNormal(true);
                normals.Add(normal);
            }//foreach
            //laplacian smoothing
            IwTArray<IwPolyEdge> incidentEdges = new IwTArray<IwPolyEdge>();

            for (int j = 0; j < 1; j++)
            {
                for (int i = 0; i < vertices.Size; i++)
                {
                    IwPolyVertex v = vertices[i];
                    IwVector3d normal = normals[i];
                    // pts[i] starts at the current point, so skipped vertices keep their position
                    // in the assignment phase.
                    pts[i] = v.Point;
                    if (v.IsLaminaVertex())
                    {
                        continue;
                    }//if
                    if (spotsTaken.Contains(v))
                    {
                        continue;
                    }//if
                    if (cornerVertices.Contains(v))
                    {
                        continue;
                    }//if
                    v.GetStartingPolyEdges(incidentEdges);
                    
                    //check to see if there is an odd-valence vertex, in which case this should be averaged along an axis
                    IwVector3d laplaceFont = IwVector3d.Zero;
                    IwVector3d laplaceBack = IwVector3d.Zero;
                    for (int k = 0; k < incidentEdges.Size; k++)
                    {
                        IwPolyEdge incidentEdge = incidentEdges[k];
                        laplaceFont += incidentEdge.EndPoint;
                        IwPolyEdge nextEdge = incidentEdge.Radial.CCWPolyEdge;
                        // Each neighbour also contributes the optimal corner point across the next
                        // face. This targets the diagonal vertex of the quad, not just the edge
                        // midpoint.
                        laplaceBack += ComputeOptimalCornerPoint(incidentEdge.Radial, nextEdge.Radial);
                    }//for k
                    // The move is a blend. Example: stepSize 0.25 keeps 75 percent of the old
                    // point and adds 25 percent of the target.
                    double proposedLength = 1.0 - stepSize;
                    IwVector3d averagedNormalPoint = ((laplaceFont / incidentEdges.Size) + (laplaceBack / incidentEdges.Size)) / 2;
                    // At odd valence the diagonal points do not pair up, so only the direct
                    // neighbours are averaged.
                    if ((incidentEdges.Size == 3) || 
                        (incidentEdges.Size == 5)
                       )
                    {
                        averagedNormalPoint = laplaceFont / incidentEdges.Size; 
                    }//if 3
                    IwVector3d newWhereWANTToBe = (v.Point * proposedLength) + (averagedNormalPoint) * stepSize;
                    pts[i] = Optimizer.DropPointWithNormal(newWhereWANTToBe, normal);
                }//for i good vert with length
                //now perform assignment phase
                for (int i = 0; i < vertices.Size; i++)
                {
                    vertices[i].Point = pts[i];
                }// for i

                IwTArray<IwPolyEdge> laplaceOnlyFourEdges = new IwTArray<IwPolyEdge>();
                //check vertices
                for (int i = 0; i < vertices.Size; i++)
                {
                    IwPolyVertex v = vertices[i];
                    if (v.ComputeValence() == 4)
                    {
                        IwVector3d average = v.ComputeAverageNormal(true);
                        v.GetStartingPolyEdges(laplaceOnlyFourEdges);
                        bool allRightAngles = false;
                        IwVector3d laplacePT = IwVector3d.Zero;
                        foreach (IwPolyEdge polyEdge in laplaceOnlyFourEdges)
                        {
                            laplacePT += polyEdge.EndPoint;
                            double angle = polyEdge.CalculatePositiveCCWAngleDeg(average);
                            // The flag is set when any angle lies outside 75 to 105 degrees. Such
                            // vertices are moved halfway to their neighbour average.
                            if (angle < 75 || angle > 105)
                            {
                                allRightAngles = true;
                            }//if
                        }//foreach
                        if (allRightAngles)
                        {
                            laplacePT /= laplaceOnlyFourEdges.Size;
                            IwVector3d originalPlusLaplace = (v.Point + laplacePT) / 2;
                            v.Point = Optimizer.DropPointWithNormal(originalPlusLaplace, normals[i]);
                        }//if
                    }//if 
                }//for i good vert with length
                for (int i = 0; i < vertices.Size; i++)
                {
                    IwPolyVertex v = vertices[i];
                    pts[i] = v.Point;
                    if (!spotsTaken.Contains(v))
                    {
                        v.GetStartingPolyEdges(laplaceOnlyFourEdges);
                        // Non-valence-4 vertices that are not pinned snap fully to their neighbour
                        // average.
                        if (laplaceOnlyFourEdges.Size != 4)
                        {
                            IwVector3d sum = IwVector3d.Zero;
                            foreach (IwPolyEdge polyEdge in laplaceOnlyFourEdges)
                            {
                                sum += polyEdge.EndPoint;
                            }//foreach
                            IwVector3d laplacePT = sum / laplaceOnlyFourEdges.Size;
                            pts[i] = Optimizer.DropPointWithNormal(laplacePT, normals[i]);
                        }//if
                    }//if not taken space
                }//for i
                //assignment phase
                for (int i = 0; i < vertices.Size; i++)
                {
                    vertices[i].Point = pts[i];
                }//for i
            }//for j
        }//SmoothVerticesOnMesh


        
        /// <summary>
        /// this function extends all 5-sided regions to include their next neighbors, this is a lazy implementation
        /// </summary>
        public void Extend5SidedToBoundary()
        {
            IwStatus status = FindCCWBoundaryEdges(10000);
            bool changed = false;
            // Here changed=false means another pass is needed. The loop repeats until a pass
            // splits nothing.
            while (!changed)
            {
                changed = true;
                foreach (IwPolyVertex pv in GetInteriorVertices())
                {
                    if (pv.ComputeValence() == 3)
                    {
                        //look for 5
                        IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
                        pv.GetStartingPolyEdges(edges);
                        foreach (IwPolyEdge e in edges)
                        {
                            if (e.PolyFace.GetNumberOfPolyEdges() == 5)
                            {
                                // The edge two steps CCW from a valence 3 vertex inside a pentagon
                                // is split at its midpoint. The new vertex is joined to the
                                // pentagon's vertex, and the face this creates is added to the
                                // area.
                                IwPolyEdge subject = e.CCWPolyEdge.CCWPolyEdge;
                                IwVector3d newPoint = (subject.StartPoint + subject.EndPoint)/2;
                                IwPolyEdge rEdge;
                                IwPolyVertex rVertex;
                                Optimizer.OrigPoly.MakeVertexSplitPolyEdge(subject, newPoint,
                                    out rEdge, out rVertex);
                                IwPolyEdge polyEdge;
                                IwPolyLoop polyLoop;
                                IwPolyFace polyFace;
                                subject.PolyFace.MakeManifoldEdge(e, subject.CCWPolyEdge, false,
                                    out polyEdge, out polyLoop, out polyFace, false);
                                bool status2 = AddFace(polyFace);
                                changed = false;
                                // The boundary is retraced after each split, and the scan restarts
                                // because the interior vertices have changed.
                                IwStatus status3 = FindCCWBoundaryEdges(10000);
                                break;
                            }//if - five sided face
                        }//for
                        if (!changed)
                        {
                            break;
                        }//if
                    }//if valence 3 vertex
                }//foreach vertex
            }//while !changed
        }//Extent5SidedToBoundary

        
        /// <summary>
        /// this algorithm finds the list of boundary edges (CCW). It traces them forward until a corner is met, and then proceeds from there. It may be
        /// prudent to call this functio from within an edge case; the resulting boundary edges are dependent on the behavior of the vertices involved
        /// </summary>
        /// <returns></returns>
        public IwStatus FindCCWBoundaryEdges(int maxEdgesToFind = 10000)
        {
            // Old sides are disposed and the array is reused, so callers keep the same array
            // instance.
            if (CCWBoundaryEdges != null)
            {
                if (CCWBoundaryEdges.Size > 0)
                {
                    foreach (IwBoundaryEdge be in CCWBoundaryEdges)
                    {
                        be.Dispose();
                    }//foreach
                    CCWBoundaryEdges.ReSet();
                }//if no boundary edges
            }//if not null - skipped
            //start somewhere along the boundary
            HashSet<IwPolyVertex> traceVertices = new HashSet<IwPolyVertex>();
            IwTArray<IwPolyEdge> piFaceEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();
            IwPolyEdge startingEdge = null;
            foreach (IwPolyFace iwFace in FacesInArea)
            {
                iwFace.GetPolyEdges(polyEdges);
                foreach (IwPolyEdge checkEdge in polyEdges)
                {
                    if (checkEdge.IsManifold())
                    {
                        IwPolyVertex startVertex = checkEdge.StartVertex;
                        if (!traceVertices.Contains(startVertex))
                        {
                            bool tmp = traceVertices.Add(startVertex);
                            // Tracing starts at the first corner found on a manifold edge. Each
                            // vertex is tested once.
                            if (IsEdgeVertexACorner(checkEdge.CWPolyEdge, checkEdge))
                            {
                                startingEdge = checkEdge;
                                break;
                            }//if
                        }//if - searched the vertex
                    }//if manifold
                }//foreach
                if (startingEdge != null)
                {
                    break;
                }//if
            }//foreach
            while (startingEdge != null)
            {
                // Meeting an edge already on a side means the trace looped without returning to
                // the first corner. The result is failure, and the sides found so far are kept.
                if (GetBoundaryEdgeOfEdge(startingEdge) != null)
                {
                    return (IwStatus)IwStatus.IW_FailureCodes.IW_FAILED;
                }//if already on a boundary
                if (CCWBoundaryEdges.Size >= maxEdgesToFind)
                {
                    break;
                }
                IwBoundaryEdge myEdge = new IwBoundaryEdge(this);
                myEdge.EdgesOfBoundary.Add(startingEdge);
                CCWBoundaryEdges.Add(myEdge);
                IwPolyEdge nextCorner;
                TraceSingleBoundary(myEdge, out nextCorner);
                // Tracing is complete when the next corner is the start of the first side.
                if (nextCorner == CCWBoundaryEdges.FirstElement.EdgesOfBoundary.FirstElement)
                {
                    break;
                }//if complete
                else
                {
                    startingEdge = nextCorner;
                }//found another; take it
                
            }//while

            // The type follows the side count. Anything other than 3, 4 or 5 sides is Unknown.
            if (CCWBoundaryEdges.Size == 3)
            {
                TypeOfArea = AreaType.ThreeSided;
            }//if
            else if (CCWBoundaryEdges.Size == 4)
            {
                TypeOfArea = AreaType.FourSided;
                // A single quad face is a natural four sided area.
                if (FacesInArea.Count == 1)
                {
                    foreach (IwPolyFace iwFace in FacesInArea)
                    {
                        if (iwFace.GetNumberOfPolyEdges() == 4)
                        {
                            TypeOfArea = AreaType.FourSidedNatural;
                        }//if
                    }// forach
                }//if
                foreach (IwBoundaryEdge be in CCWBoundaryEdges)
                {
                    IwPolyVertex corner = be.EdgesOfBoundary[0].StartVertex;
                    if (!corner.IsLaminaVertex())
                    {
                        // A non-lamina corner of valence other than 4 that is not a T vertex marks
                        // the area FourSidedWithCorner. It is also recorded as an optimizer
                        // corner, which later traces honour.
                        if (corner.ComputeValence() != 4)
                        {
                            if (!Optimizer.TVertices.Contains(corner))
                            {
                                TypeOfArea = AreaType.FourSidedWithCorner;
                                bool added = Optimizer.CornerVertices.Add(corner);
                            }//if
                        }//if
                    }//if
                }//foeach
            }//if
            else if (CCWBoundaryEdges.Size == 5)
            {
                TypeOfArea = AreaType.FiveSided;
            }//if
            else
            {
                TypeOfArea = AreaType.Unknown;
            }//else

            return (IwStatus)IwStatus.IW_FailureCodes.IW_SUCCESS;
        }//FindBoundaryEdges



        
        /// <summary>
        /// this function adds to the list of faces to set; the plus is that it clears out the neighbor's faces, and sets
        /// the state to "blank"
        /// </summary>
        /// <param name="face"></param>
        public void AddFaceIntelligently(IwPolyFace face)
        {
            if (Optimizer.FaceToAreaMap.ContainsKey(face))
            {
                IwFlowTransitionArea nbr = Optimizer.FaceToAreaMap[face];
                // If the face is already in this area, nothing is done. Otherwise its whole owning
                // area is merged, not just the face.
                if (nbr == this) // edge case if already viisted
                {
                    return;
                }//if
                this.MergeWith(nbr);
            }//if
            else
            {
                bool status = AddFace(face);
            }//else
        }//AddFaceIntelligently

        /// <summary>
        /// this function will add a face while updating the facestoPolyMapping as well
        /// </summary>
        /// <param name="face"></param>
        public bool AddFace(IwPolyFace face)
        {
            // The map is the single owner record. A face mapped to any area, including this one,
            // is refused.
            if (Optimizer.FaceToAreaMap.ContainsKey(face))
            {
                return false;
            }//if
            bool result = FacesInArea.Add(face);
            Optimizer.FaceToAreaMap.Add(face, this);
            return true;
        }//AddFace

        /// <summary>
        /// this function adds a collection of faces, updating each mapping word for word. If an insertion fails, this fails
        ///     (returns false)
        /// </summary>
        /// <param name="faces"></param>
        /// <returns></returns>
        public bool AddFaces(IEnumerable<IwPolyFace> faces)
        {
            foreach(IwPolyFace face in faces)
            {
                // A face already mapped stops the loop. Faces added before it stay in this area.
                if (Optimizer.FaceToAreaMap.ContainsKey(face))
                {
                    return false;
                }
                bool result = FacesInArea.Add(face);
                Optimizer.FaceToAreaMap.Add(face, this);
            }
            return true;
        }//Addfaces
        /// <summary>
        /// this function removes the face from the list of FacesInArea, and updates the face to area mapping 
        /// using FaceToAreaMap
        /// </summary>
        /// <param name="face"></param>
        public void RemoveFace(IwPolyFace face)
        {
            // Both the map entry and the set entry are removed, whichever area the map pointed to.
            bool val = Optimizer.FaceToAreaMap.Remove(face);
            bool cap = FacesInArea.Remove(face);
        }//removeFace




        /// <summary>
        /// this function tests if each boudnary edge has only faces on the interior corresponding to a valence4 vertex
        /// if so, it eliminates all these faces to produce a compact cluster so that 4-sided is possible 
        /// </summary>
        public void ReduceAreaWhenPossible()
        {
            bool changed = false;
            while (!changed)
            {
                changed = true;
                foreach (IwBoundaryEdge boundaryEdge in CCWBoundaryEdges)
                {
                    bool val4 = true;
                    foreach (IwPolyEdge boundaryPolyEdge in boundaryEdge.EdgesOfBoundary)
                    {
                        int ee = boundaryPolyEdge.StartVertex.ComputeValence();
                        int rr = boundaryPolyEdge.EndVertex.ComputeValence();
                        // A side can be peeled only if every poly edge joins two valence 4
                        // vertices on a quad whose opposite edge also joins valence 4 vertices.
                        // That makes it one regular strip.
                        if (ee == 4 && rr == 4)
                        {
                            if (boundaryPolyEdge.PolyFace.GetNumberOfPolyEdges() != 4)
                            {
                                val4 = false;
                                break;
                            }//if
                            IwPolyEdge radialCCW = boundaryPolyEdge.CCWPolyEdge.CCWPolyEdge;
                            ee = radialCCW.StartVertex.ComputeValence();
                            rr = radialCCW.EndVertex.ComputeValence();
                            if (ee != 4 || rr != 4)
                            {
                                val4 = false;
                                break;
                            }//if
                            continue;
                        }//if
                        val4 = false;
                        break;
                    }//foreach
                    // Peeling stops when the area would lose all its faces, that is when the face
                    // count is no more than the strip length.
                    if (!val4 || (FacesInArea.Count <= boundaryEdge.EdgesOfBoundary.Size))
                    {
                        break;
                    }//if
                    foreach (IwPolyEdge boundaryPolyEdge in boundaryEdge.EdgesOfBoundary)
                    {
                        IwPolyFace polyFace = boundaryPolyEdge.PolyFace;
                        RemoveFace(polyFace);
                    }//foreach
                    // The boundary is retraced after removing the strip.
                    IwStatus stat = FindCCWBoundaryEdges();
                    changed = false;
                }//foreach 
            }//while!change
        }//ReduceArea
        #region "drawing and displsying"
        /// <summary>
        /// this functions draws face in the transition area
        /// </summary>
        public void Draw(bool facesOnly=true)
        {
            if (FacesInArea != null)
            {
                foreach (IwPolyFace face in FacesInArea)
                {
                    face.Draw();
                }//foreach
            }//if
            if (facesOnly)
            {
                return;
            }//if
            if (CCWBoundaryEdges != null)
            {
                foreach (IwBoundaryEdge be in CCWBoundaryEdges)
                {
                    Gfx.ChangeCurrentColor();
                    be.DrawCurve();
                    foreach (var item in be.EdgesOfBoundary)
                    {
                        item.Draw();
                    }//foreach
                }//foreach
            }//if
        }//Draw
        public void DrawCyanOverlay()
        {
            Optimizer.OrigPoly.DrawEdges();
            Gfx.Cyan();
            Draw(false);
            Gfx.Show(false);
        }//DrawCyanOverlay
        public void DrawMesh()
        {
            IwExtent3d extent = new IwExtent3d();
            extent.Init();
            foreach (var face in FacesInArea)
            {
                IwExtent3d temp = new IwExtent3d();
                face.CalculateBoundingBox(ref temp);
                // Each face box is merged into the running extent, so the mesh is drawn only
                // inside the area's bounding box.
                temp.Union(extent, out extent);
            }//for each
            this.Optimizer.Mesh.DrawInside(extent.Min, extent.Max);
            Gfx.Show(false);
        }//drawMesh
        #endregion
    }//class IwFlowTransitionArea

}//namespace

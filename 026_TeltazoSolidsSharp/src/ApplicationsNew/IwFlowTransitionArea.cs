using System.Diagnostics;
using System.Text;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SolidsSharp.ApplicationsNew;

/// <summary>
/// A group of faces with its traced corner-bounded sides. While an area is live, each of its faces
/// maps back to it in the optimizer's FaceToAreaMap, and one face belongs to at most one area at a
/// time.
/// </summary>
internal class IwFlowTransitionArea : IwAObject, IComparable
{
    /// <summary>
    /// This is static and only ever increments, so NodeNumber is unique across every optimizer in
    /// the process and is not reset between runs.
    /// </summary>
    internal static int Counter = 0; //used to set the NodeNumber of each IwFlowTransitionArea
    internal AreaType TypeOfArea { get; set; }
    internal IwQuadWrapOptimizer Optimizer { get; set; }
    internal HashSet<IwPolyFace> FacesInArea { get; set; }
    internal IwTArray<IwBoundaryEdge> BoundaryEdges { get; set; }
    internal bool Frozen { get; set; } //used so the optimizer knows not to allow this area to grow any more

    /// <summary>
    /// This registers the area with the optimizer but adds no faces. Faces go in later through
    /// AddFace or MergeWith so that FaceToAreaMap stays in step.
    /// </summary>
    internal IwFlowTransitionArea(IwQuadWrapOptimizer optimizer)
    {
        Counter++;
        NodeNumber = Counter;
        Optimizer = optimizer;
        BoundaryEdges = new IwTArray<IwBoundaryEdge>();
        FacesInArea = new HashSet<IwPolyFace>();
        Optimizer.TransitionAreas.Add(this);
    }

    /// <summary>
    /// The starting face must not belong to any area yet. If it does, AddFace refuses it and the
    /// constructor asserts.
    /// </summary>
    internal IwFlowTransitionArea(IwQuadWrapOptimizer optimizer, IwPolyFace startingFace)
    {
        Counter++;
        NodeNumber = Counter;
        Optimizer = optimizer;
        BoundaryEdges = new IwTArray<IwBoundaryEdge>();
        FacesInArea = new HashSet<IwPolyFace>();
        if (!AddFace(startingFace)) Core.IwAssert.Fails();
        Optimizer.TransitionAreas.Add(this);
    }

    /// <summary>
    /// A face that is already owned does not stop construction. Its owning area is collected and
    /// merged in once this area is registered, so the new area absorbs every area that touched the
    /// starting faces.
    /// </summary>
    internal IwFlowTransitionArea(IwQuadWrapOptimizer optimizer, IEnumerable<IwPolyFace> startingFaces)
    {
        Counter++;
        NodeNumber = Counter;
        Optimizer = optimizer;
        BoundaryEdges = new IwTArray<IwBoundaryEdge>();
        FacesInArea = new HashSet<IwPolyFace>();
        var ftasToDispose = new HashSet<IwFlowTransitionArea>();
        foreach (var face in startingFaces)
        {
            if (!AddFace(face))
            {
                if (optimizer.FaceToAreaMap.ContainsKey(face))
                {
                    var fta = optimizer.FaceToAreaMap[face];
                    // The set drops duplicates, so an area owning several of the starting faces is
                    // merged and disposed only once.
                    ftasToDispose.Add(fta);
                }
                else
                    IwAssert.Fails();
            }
        }
        // This area is registered before the merges because MergeWith disposes the other areas,
        // and Dispose removes them from TransitionAreas.
        Optimizer.TransitionAreas.Add(this);
        if (ftasToDispose.Count > 0)
        {
            foreach (var fta in ftasToDispose)
            {
                MergeWith(fta);
            }
        }
    }

    /// <summary>
    /// This overload has its parameters in the reverse order and fills the separate trace maps
    /// (FaceToTraceAreaMap and TraceAreas), not FaceToAreaMap and TransitionAreas. Dictionary.Add
    /// throws if a face is already traced to another area.
    /// </summary>
    internal IwFlowTransitionArea(IEnumerable<IwPolyFace> startingFaces, IwQuadWrapOptimizer optimizer)
    {
        Counter++;
        NodeNumber = Counter;
        Optimizer = optimizer;
        BoundaryEdges = new IwTArray<IwBoundaryEdge>();
        FacesInArea = new HashSet<IwPolyFace>();
        foreach (var face in startingFaces)
        {
            FacesInArea.Add(face);
            Optimizer.FaceToTraceAreaMap.Add(face, this);
        }
        Optimizer.TraceAreas.Add(this);
    }

    /// <summary>
    /// An area can be repaved only if its sides form one closed CCW chain. The last edge of each
    /// side must be followed CCW by the first edge of the next side, wrapping from the last side
    /// back to the first.
    /// </summary>
    internal bool IsValidForRepaving()
    {
        for (var i = 0; i < BoundaryEdges.Size; i++)
        {
            var curBoundaryEdge = BoundaryEdges[i];
            var nextBoundaryEdge = BoundaryEdges.GetWithWrapAround(i + 1);
            var endEdgeOfCurBoundary = curBoundaryEdge.EdgesOfBoundary.LastElement;
            var startEdgeOfNextBoundary = nextBoundaryEdge.EdgesOfBoundary.FirstElement;
            if (endEdgeOfCurBoundary.CCWPolyEdge != startEdgeOfNextBoundary)
                return false;
        }
        
        //Special case where we have three-sided flow transition areas where there are only triangles in the area.
        if (BoundaryEdges.Size == 3 && FacesInArea.Count == 3 && TypeOfArea == AreaType.ThreeSided)
        {
            var repave = true;
            foreach (var polyFace in FacesInArea) //if there are only triangles, then we do not repave, because it creates an invalid situation
            {
                if (polyFace.GetNumberOfPolyEdges() != 4)
                {
                    repave = false;
                    return true;
                }
            }
            if (repave)
                return false;
        }
        return true;
    }

    /// <summary>
    /// The side is expected to belong to this area. If it does not, the method asserts and returns
    /// whatever index FindElement left in searchIndex.
    /// </summary>
    internal int FindBoundaryEdgeIndex(IwBoundaryEdge be)
    {
        if (!BoundaryEdges.FindElement(be, out var searchIndex))
            IwAssert.Fails();
        return searchIndex;
    }

    /// <summary>
    /// This returns the unique start vertices of the area's face edges, minus every start vertex of
    /// the traced sides. The result is only as current as the last boundary trace.
    /// </summary>
    internal IwTArray<IwPolyVertex> GetInteriorVertices() //this is the vertices inside the perimeter
    {
        var verticesInBoundary = new IwTArray<IwPolyVertex>();
        // The hash array writes into verticesInBoundary, so AddUnique keeps the result free of
        // duplicates, and the hash gives fast lookup.
        var iht = new IwHashArray<IwPolyVertex>(verticesInBoundary, 20);
        var boundaryVertices = new HashSet<IwPolyVertex>();
        foreach (var boundaryEdge in BoundaryEdges)
            foreach (var edge in boundaryEdge.EdgesOfBoundary)
                boundaryVertices.Add(edge.StartVertex);
        var startingPolyEdges = new IwTArray<IwPolyEdge>();
        foreach (var polyFace in FacesInArea)
        {
            polyFace.GetPolyEdges(startingPolyEdges);
            foreach (var edge in startingPolyEdges)
            {
                var vertex = edge.StartVertex;
                if (!boundaryVertices.Contains(vertex))
                    iht.AddUnique(vertex);
            }
        }
        return verticesInBoundary;
    }

    internal int MaxBoundryEdgesSize()
    {
        if (BoundaryEdges == null)
            return 0;
        var max = 0;
        foreach (var be in BoundaryEdges)
        {
            var size = be.EdgesOfBoundary.Size;
            if (size > max)
                max = size;
        }
        return max;
    }

    /// <summary>
    /// With no sides this returns the starting sentinel 99999999, not 0. Only a null BoundaryEdges
    /// returns 0.
    /// </summary>
    internal int MinBoundaryEdgeSize()
    {
        if (BoundaryEdges == null) return 0;
        var min = 99999999;
        foreach (var be in BoundaryEdges)
        {
            var size = be.EdgesOfBoundary.Size;
            if (size < min)
                min = size;
        }
        return min;
    }

    /// <summary>
    /// This is a linear scan over every edge of every side. It returns the first side holding the
    /// edge, or null when no side does.
    /// </summary>
    internal IwBoundaryEdge? GetBoundaryEdgeOfEdge(IwPolyEdge edge)
    {
        if (BoundaryEdges == null)
            return null;
        foreach (var be in BoundaryEdges)
        {
            foreach (var pe in be.EdgesOfBoundary)
            {
                if (pe == edge)
                    return be;
            }
        }
        return null;
    }

    //points are only the points on the boundary
    internal static double CalculateMergeCostPlane(IwTArray<IwVector3d> points, IwTArray<double> areas, IwTArray<IwVector3d> faceNormals, out IwVector3d planePoint, out IwVector3d planeNormal)
    {
        planePoint = IwVector3d.Zero;
        planeNormal = IwVector3d.Zero;
        // If the fit fails, the plane stays at the zero point and zero normal, every distance
        // comes out 0, and the cost is 0.
        var plane = IwGeometryUtilities.BestFitPlane(points, areas);
        if (plane != null)
        {
            planePoint = plane.Origin;
            planeNormal = plane.Axis;


            var sumNorm = new IwVector3d(0, 0, 0);
            foreach (var nrm in faceNormals)
            {
                sumNorm += nrm;
            }

            // When the face normals cancel out, for example a closed or folded-over set, the
            // near-maximum double makes sure this merge is never preferred.
            if (sumNorm.LengthSquared() < 1e-24)
                return 2.157231761834779e+307;
        }
        double totalError = 0;
        for (var i = 0; i < points.Size; i++)
        {
            var point = points[i];
            var distFromPlane = planeNormal.Dot(point - planePoint);
            totalError += areas[i] * distFromPlane * distFromPlane;
        }
        return totalError;
    }

    /// <summary>
    /// This scores the area by how far its original vertices lie from one plane, squared by the
    /// ratio of longest to shortest side when the area has four sides.
    /// </summary>
    internal double ComputeMergeCost() //you have the space right after a merge			
    {
        var originalPointsInArea = Optimizer.OrigPoly.GetPolyVerticesOfPolyFaces(FacesInArea);

        var areas = new IwTArray<double>();
        areas.SetSize(originalPointsInArea.Size);

        var points = new IwTArray<IwVector3d>();
        points.SetSize(originalPointsInArea.Size);

        var startEdges = new IwTArray<IwPolyEdge>();
        for (var i = 0; i < originalPointsInArea.Size; i++)
        {
            var vert = originalPointsInArea[i];
            // Each vertex is weighted by the sum of the triangle corners it forms with every
            // non-wire edge that starts at it, so vertices with more surrounding area pull the
            // plane harder.
            vert.GetStartingPolyEdges(startEdges);

            double totalCornerSum = 0;
            foreach (var pe in startEdges)
            {
                if (!pe.IsWire())
                {
                    var faceCorner = IwGeometryUtilities.TriangleArea(pe.CWPolyEdge.StartPoint, vert.Point, pe.EndPoint);
                    totalCornerSum += faceCorner;
                }
            }
            areas[i] = totalCornerSum;
            points[i] = vert.Point;
        }


        var facesArray = new IwTArray<IwPolyFace>(FacesInArea);
        var faceNormals = new IwTArray<IwVector3d>();
        faceNormals.SetSize(facesArray.Size);
        for (var i = 0; i < facesArray.Size; i++)
        {
            faceNormals[i] = facesArray[i].GetNormal();
        }


        var totalError = CalculateMergeCostPlane(points, areas, faceNormals, out var planePoint, out var planeNormal);

        //see if we have a four sided area whose diameters are not the same length
        var sideLengthPenalty = 1.0; //no penalty unless we have a four-sided area whose parallel sides have different lengths
        if (BoundaryEdges.Size == 4)
        {
            var be0 = BoundaryEdges[0];
            var be1 = BoundaryEdges[1];
            var be2 = BoundaryEdges[2];
            var be3 = BoundaryEdges[3];
            var maxLength = Math.Max(be0.EdgesOfBoundary.Size, Math.Max(be1.EdgesOfBoundary.Size, Math.Max(be2.EdgesOfBoundary.Size, be3.EdgesOfBoundary.Size)));
            var minLength = Math.Min(be0.EdgesOfBoundary.Size, Math.Min(be1.EdgesOfBoundary.Size, Math.Min(be2.EdgesOfBoundary.Size, be3.EdgesOfBoundary.Size)));
            // Side lengths are counted in edges. Sides of 6 and 3 edges give a ratio of 2, so the
            // error is multiplied by 4. A side with zero edges would divide by zero here.
            sideLengthPenalty = (double)maxLength / minLength;
        }

        return totalError * (sideLengthPenalty * sideLengthPenalty);
    }

    /// <summary>
    /// Areas order by face count, smallest first. The argument must be an IwFlowTransitionArea;
    /// anything else, including null, throws.
    /// </summary>
    public int CompareTo(object? otherFTA)
    {
        int thisCount = this.FacesInArea.Count;
        int thatCount = (otherFTA as IwFlowTransitionArea)!.FacesInArea.Count;
        return thisCount.CompareTo(thatCount);
    }

    protected override void Dispose(bool disposing)
    {
        if (!IsDisposed)
        {
            if (disposing)
            {
                Optimizer.TransitionAreas.Remove(this);
                foreach (var face in FacesInArea) //this could be done with lazy deleting but is faster doing this as we remove faces from the FTAs inside the FaceToAreaMap
                {
                    // A face is unmapped only if it still points at this area. This lets an area
                    // that has already taken over a face keep it.
                    if (Optimizer.FaceToAreaMap.ContainsKey(face) && Optimizer.FaceToAreaMap[face] == this)
                        Optimizer.FaceToAreaMap.Remove(face);
                }
                // After disposal, FacesInArea and BoundaryEdges are null, so no other member may
                // be called on this area.
                FacesInArea = null!;
                foreach (var boundaryEdge in BoundaryEdges)
                {
                    boundaryEdge.Dispose();
                }
                BoundaryEdges.Dispose();
                BoundaryEdges = null!;
            }
            IsDisposed = true;
        }
    }

#pragma warning disable CS8625
    /// <summary>
    /// The faces are unmapped first so that AddFace accepts them. The other area is then emptied
    /// and disposed, and it must not be used again.
    /// </summary>
    internal void MergeWith(IwFlowTransitionArea ftaToMerge)
    {
        ftaToMerge.DisconnectFacesFromOptimizer();
        foreach (var polyface in ftaToMerge.FacesInArea)
        {
            AddFace(polyface);
        }
        ftaToMerge.FacesInArea.Clear();
        ftaToMerge.Dispose(); //make sure to always call dispose
    }

    public override string ToString()
    {
        var sb = new StringBuilder();
        sb.AppendLine(this.NodeNumber.ToString() + ") " + "****Flow Area Type: " + this.TypeOfArea.ToString() + " Faces: " + this.FacesInArea.Count.ToString() + " ********************************************");
        if (BoundaryEdges.Size == 4)
        {
            var be1 = this.BoundaryEdges[0];
            var be2 = this.BoundaryEdges[1];
            var be3 = this.BoundaryEdges[2];
            var be4 = this.BoundaryEdges[3];
            sb.AppendLine("    " + be1.ToString());
            sb.AppendLine("    " + be2.ToString());
            sb.AppendLine("    " + be3.ToString());
            sb.AppendLine("    " + be4.ToString());
        }
        return sb.ToString();
    }

    internal bool IsFourSided()
    {
        if (TypeOfArea == AreaType.FourSided)
            return true;
        if (TypeOfArea == AreaType.FourSidedNatural)
            return true;
        if (TypeOfArea == AreaType.FourSidedWithCorner)
            return true;
        return false;
    }

    /// <summary>
    /// This squeezes out valence-2 vertices inside each side, never at its first edge. The side's
    /// edge list is patched by hand and is not traced again here.
    /// </summary>
    internal void RemoveValence2VerticesFromBoundaries()
    {
        foreach (var be in BoundaryEdges) //this should never happen with the fixed rule network we've implemented
        {
            var allGood = false;
            while (!allGood)
            {
                allGood = true;
                // The scan restarts after each squeeze because SqueezeEdge changes the topology
                // and RemoveAt shifts the later indices.
                for (var i = 1; i < be.EdgesOfBoundary.Size; i++)
                {
                    var pe = be.EdgesOfBoundary[i];
                    if (pe.StartVertex.ComputeValence() == 2)
                    {
                        Optimizer.OrigPoly.SqueezeEdge(pe, pe.EndVertex, false, true);

                        be.EdgesOfBoundary.RemoveAt(i); //we should create a new BoundaryEdge, because this one is messed up now (or just dispose it and make a new one)
                        allGood = false;
                        break;
                    }
                }
            }
        }
    }

    /// <summary>
    /// This collects every valence-2 vertex first, then squeezes each one through its current first
    /// edge, and finally traces the sides again because the squeezes change them.
    /// </summary>
    internal void RemoveValence2VerticesFromInside()
    {
        var iht = this.FacesInArea;
        var badVertices = new IwTArray<IwPolyVertex>();
        var startingPolyEdges = new IwTArray<IwPolyEdge>();
        foreach (var polyFace in iht)
        {
            polyFace.GetPolyEdges(startingPolyEdges);
            foreach (var edge in startingPolyEdges)
            {
                if (edge.StartVertex.ComputeValence() == 2)
                {
                    badVertices.AddUnique(edge.StartVertex);
                }
            }
        }
        if (badVertices.Size > 0)
        {
            foreach (var bv in badVertices)
            {
                var firstPolyEdge = bv.FirstPolyEdge; //remember, since we are squeezing, values here will change!
                Optimizer.OrigPoly.SqueezeEdge(firstPolyEdge, firstPolyEdge.EndVertex, false, true);
            }
            FindCCWBoundaryEdges();
        }
    }

    /// <summary>
    /// This unmaps the area's faces but leaves them in FacesInArea. Until they are mapped again,
    /// AddFace lets any other area take them.
    /// </summary>
    internal void DisconnectFacesFromOptimizer()
    {
        foreach (var face in FacesInArea) //no lazy deleting thanks to dupe smarts
            Optimizer.FaceToAreaMap.Remove(face);
    }

    /// <summary>
    /// This maps every face back to this area. A face that another area has taken in the meantime
    /// triggers the assert.
    /// </summary>
    internal void ReconnectFacesToOptimizer()
    {
        foreach (var face in FacesInArea) //no lazy deleting thanks to dupe smarts
        {
            if (!Optimizer.FaceToAreaMap.ContainsKey(face))
                Optimizer.FaceToAreaMap.Add(face, this);
            else
                IwAssert.Fails("ReconnectFacesToOptimizer");
        }
    }

    /// <summary>
    /// This grows the area across concave notches. At any border vertex whose inside angles sum
    /// past 225 degrees, the outside face is pulled in, along with its whole area if it has one.
    /// Unlike FillInConcaveAreas, any area may be absorbed here.
    /// </summary>
    internal void FillInConcaveAreasForTriangles(IwTArray<IwFlowTransitionArea> ftasMergedInto)
    {
        // Nothing in this method sets this flag, so the loop stops only when a full pass adds
        // nothing.
        bool found360Rule = false; //if there are no concave which can be filled in, we move onto the next fill-in rule
        var verticesProcessed = new HashSet<IwPolyVertex>();
        var vertices = new IwTArray<IwPolyVertex>();
        var startingEdges = new IwTArray<IwPolyEdge>();
        var facesProcessed = new HashSet<IwPolyFace>();
        bool keepGoing;
        do
        {
            verticesProcessed.Clear();
            keepGoing = false;
            // The faces are iterated over a copy because absorbing faces changes FacesInArea
            // during the loop.
            foreach (var curFace in new IwTArray<IwPolyFace>(FacesInArea)) //this is an iterator and we're changing FacesInArea...
            {
                if (!facesProcessed.Contains(curFace))
                {
                    curFace.GetPolyVertices(vertices);
                    bool fullFace = true;
                    foreach (var vertex in vertices)
                    {
                        IwPolyFace? outsFace = null;
                        if (!verticesProcessed.Contains(vertex))
                        {
                            verticesProcessed.Add(vertex);
                            vertex.GetStartingPolyEdges(startingEdges);
                            int adjacentFACES = 0;
                            foreach (var edge in startingEdges)
                            {
                                var face = edge.PolyFace;
                                if (FacesInArea.Contains(face))
                                    adjacentFACES++;
                            }
                            if (adjacentFACES != startingEdges.Size)
                            {
                                fullFace = false;
                                // A valence-4 vertex with one or two faces inside is taken as a
                                // straight side or a convex corner, not a notch, so it is skipped.
                                if (adjacentFACES == 2 && startingEdges.Size == 4 || adjacentFACES == 1 && startingEdges.Size == 4)
                                    continue;
                                double sum = 0;
                                foreach (var edge in startingEdges)
                                {
                                    var face = edge.PolyFace;
                                    if (FacesInArea.Contains(face))
                                    {
                                        sum += edge.CalculatePositiveCCWAngleDeg();
                                    }
                                    else
                                        outsFace = face;
                                }
                                // Only the last outside face found at the vertex is pulled in.
                                // After any growth the pass restarts with the vertex cache
                                // cleared.
                                if (sum > 225 && outsFace != null)
                                {
                                    if (Optimizer.FaceToAreaMap.ContainsKey(outsFace))
                                    {
                                        var areaToMergeWith = Optimizer.FaceToAreaMap[outsFace];
                                        areaToMergeWith.DisconnectFacesFromOptimizer();
                                        foreach (var polyface in areaToMergeWith.FacesInArea)
                                        {
                                            AddFace(polyface);
                                        }
                                        // Areas absorbed here are unmapped but not disposed, and
                                        // the caller gets them through ftasMergedInto.
                                        ftasMergedInto.Add(areaToMergeWith);
                                        keepGoing = true;
                                        break;
                                    }
                                    else
                                    {
                                        AddFace(outsFace);
                                        keepGoing = true;
                                        break;
                                    }
                                }
                                if(found360Rule) //as soon as we found a fill rule, we stop adding others
                                    break;
                            }
                        }
                    }
                    // A face whose vertices are all fully surrounded by this area can never expose
                    // a notch again, so it is skipped in later passes.
                    if (fullFace)
                        facesProcessed.Add(curFace);
                    if (found360Rule) //as soon as we found a fill rule, we stop adding others
                        break;
                }
            }
        } while (!found360Rule && keepGoing != false);
    }


    /// <summary>
    /// This follows the same notch rule as FillInConcaveAreasForTriangles, but a neighbouring area
    /// is absorbed only if it has four sides or a single face. Any other neighbour ends the whole
    /// fill.
    /// </summary>
    internal void FillInConcaveAreas(IwTArray<IwFlowTransitionArea> ftasMergedInto)
    {
        bool found360 = false; //if there are no concave which can be filled in, we move onto the next fill-in rule
        var verticesProcessed = new HashSet<IwPolyVertex>();
        var vertices = new IwTArray<IwPolyVertex>();
        var startingEdges = new IwTArray<IwPolyEdge>();
        var facesProcessed = new HashSet<IwPolyFace>();
        bool keepGoing = false;
        do
        {
            verticesProcessed.Clear();
            keepGoing = false;
            foreach (var curFace in new IwTArray<IwPolyFace>(FacesInArea)) //this is an iterator and we're changing FacesInArea...
            {
                if (!facesProcessed.Contains(curFace))
                {
                    curFace.GetPolyVertices(vertices); 
                    bool fullFace = true;
                    foreach (var vertex in vertices)
                    {
                        IwPolyFace? outsFace = null;
                        if (!verticesProcessed.Contains(vertex))
                        {
                            verticesProcessed.Add(vertex);
                            vertex.GetStartingPolyEdges(startingEdges);
                            int adjacentFACES = 0;
                            foreach (var edge in startingEdges)
                            {
                                var face = edge.PolyFace;
                                if (FacesInArea.Contains(face))
                                    adjacentFACES++;
                            }
                            if (adjacentFACES != startingEdges.Size)
                            {
                                fullFace = false;
                                if (adjacentFACES == 2 && startingEdges.Size == 4 || adjacentFACES == 1 && startingEdges.Size == 4)
                                    continue;
                                double sum = 0;
                                foreach (var edge in startingEdges)
                                {
                                    var face = edge.PolyFace;
                                    if (FacesInArea.Contains(face))
                                    {
                                        sum += edge.CalculatePositiveCCWAngleDeg();
                                    }
                                    else
                                        outsFace = face;
                                }
                                if (sum > 225 && outsFace != null)
                                {
                                    if (Optimizer.FaceToAreaMap.ContainsKey(outsFace))
                                    {
                                        var areaToMergeWith = Optimizer.FaceToAreaMap[outsFace];
                                        if (areaToMergeWith.IsFourSided() || areaToMergeWith.FacesInArea.Count == 1)
                                        {
                                            areaToMergeWith.DisconnectFacesFromOptimizer();
                                            foreach (var polyface in areaToMergeWith.FacesInArea)
                                            {
                                                AddFace(polyface);
                                            }
                                            ftasMergedInto.Add(areaToMergeWith);
                                            keepGoing = true;
                                            break;
                                        }
                                        else
                                        {
                                            // Meeting a neighbour that may not be absorbed stops
                                            // the method at once, including the outer loop.
                                            found360 = true;
                                            break;
                                        }
                                    }
                                    else
                                    {
                                        AddFace(outsFace);
                                        keepGoing = true;
                                        break;
                                    }
                                }
                                if (found360) //as soon as we find any 360 concave opportunities, stop
                                    break;
                            }
                        }
                    }
                    if (fullFace)
                        facesProcessed.Add(curFace);
                    if (found360) //as soon as we find any full face 360 concave opportunities, stop
                        break;
                }
            }
        } while (!found360 && keepGoing != false);
    }

    /// <summary>
    /// This decides whether the start vertex of e breaks the boundary into a new side. prev is not
    /// used.
    /// </summary>
    internal bool IsEdgeVertexACorner(IwPolyEdge prev, IwPolyEdge e)
    {
        //we need to check for that weird case where the edges are radial to one another, because a naive angle computation will say its a corner...
        //this this happens when a single vertex on a cube has all of its edges...
        if (e.IsManifold())
        {
            // A radial face that is back inside this area means the boundary has wrapped around
            // one vertex, as at a cube corner, so no side break is made here.
            if (FacesInArea.Contains(e.Radial.PolyFace)) //if we get around a manifold vertex into the same area, thats wierd...
                return false;

            if (e.CWPolyEdge.IsManifold()) //while composing the boundary edges, we sometimes circle back around on ourselves
            {
                if (FacesInArea.Contains(e.CWPolyEdge.Radial.PolyFace))
                    return false;
            }
        }


        //for non-radial edges, we run this I think...
        var angleIn = e.CalculatePositiveCCWAngleDeg();
        var valence = e.StartVertex.ComputeValence();
        // At valence 3 a wide angle is not a corner. This is 135 degrees or more when the face has
        // more than four edges, and over 160 degrees otherwise.
        if (valence == 3)
        {
            if (angleIn >= 135 && e.PolyFace.GetNumberOfPolyEdges() > 4) //if the two non-manifold edges are too close together, then we can't use this corner, but it can still be a wrap
                return false;
            if (angleIn > 160) //I made this change for really tight radii which need oddly-shaped wraps
                return false;
        }
        else if (valence == 4 && !e.StartVertex.IsLaminaVertex())
        {
            // An interior valence-4 vertex on the boundary is always taken as a corner, whatever
            // its angle.
            return true; //A VALENCE 4 VERTEX ON A BOUNDARY IS ALWAYS A CORNER
        }
        else if (angleIn >= 135)
            return false;


        return true;
    }

    /// <summary>
    /// This resets the side to start at firstPolyEdge and walks CCW along the area border, adding
    /// edges until a corner is reached. The corner edge is returned as the start of the next side,
    /// or null if the walk gets stuck.
    /// </summary>
    internal void TraceSingleBoundary(IwBoundaryEdge boundary, IwPolyEdge firstPolyEdge, out IwPolyEdge? nextCornerEdge)
    {
        //we need to find the previous boundary!!! and just stop if we've gone around on ourselves
        var previousBoundary = boundary.CCWBoundaryEdge();
        IwPolyVertex? firstPolyVertex = null;
        if (previousBoundary != null && previousBoundary.EdgesOfBoundary.Size > 0)
        {
            // Reaching the first vertex of the previous side means the walk has gone all the way
            // round the area, so tracing stops there.
            firstPolyVertex = previousBoundary.EdgesOfBoundary!.FirstElement.StartVertex;
        }
        int edgesRemoved = 0;
        if (boundary.EdgesOfBoundary.Size > 0)
            edgesRemoved = boundary.EdgesOfBoundary.Size;
        boundary.EdgesOfBoundary.ReSet();

        boundary.EdgesOfBoundary.Add(firstPolyEdge);
        nextCornerEdge = null;


        int loopMem = -1;
        // The walk also stops when an iteration adds no edge.
        while (nextCornerEdge == null && loopMem != boundary.EdgesOfBoundary.Size)
        {
            loopMem = boundary.EdgesOfBoundary.Size;
            var prev = boundary.EdgesOfBoundary.LastElement;
            var e = prev.CCWPolyEdge;

            if (e.StartVertex == firstPolyVertex)
            {
                nextCornerEdge = e; //we have a single loop around an area, return
                break;
            }
            if (IsEdgeVertexACorner(prev, e))
            {
                nextCornerEdge = e;
                break;
            }


            var doneWithThisLoop = false;
            int totalIter = 0;
            while (true)            //we can get around to the other side of a manifold edge
            {
                totalIter++;
                // This guard stops the walk from spinning forever around a vertex whose radial
                // faces all lie inside the area.
                if (totalIter > 100)
                {
                    nextCornerEdge = null;
                    return;
                }


                if (!e.IsManifold() && !prev.IsManifold())
                {
                    var prevCCW = e.CCWVector;
                    var prevCurrent = prev.CCWVector;
                    var prevNorm = e.StartVertex.ComputeAverageNormalNoRecompute();

                    IwGeometryUtilities.VectorProjectToPlane(prevCCW, prevNorm, out prevCCW);
                    IwGeometryUtilities.VectorProjectToPlane(prevCurrent, prevNorm, out prevCurrent);

                    var angle = prevCCW.AngleBetweenInDegrees(prevCurrent);
                    // A turn of more than 45 degrees in the vertex's tangent plane ends the side
                    // here.
                    if (angle > 45)
                    {
                        nextCornerEdge = e;
                        doneWithThisLoop = true;
                    }
                    else
                    {
                        boundary.EdgesOfBoundary.Add(e);
                    }
                }
                else
                {
                    var pr = e.Radial; //this can go right back into the same area!

                    if (pr == null)
                    {
                        // An edge with no radial is an open mesh border. It is added and the inner
                        // walk ends.
                        boundary.EdgesOfBoundary.Add(e);
                        break;
                        //*NOTE* THIS HAPPENS often on dirty models with holes in them. it would be better if we ran the island kill with very tight tolerances... 
                    }
                    var faceRadial = pr.PolyFace;

                    if (!FacesInArea.Contains(faceRadial))
                    {
                        var prevCCW = e.CCWVector;
                        var prevCurrent = prev.CCWVector;
                        var prevNorm = e.StartVertex.ComputeAverageNormalNoRecompute();
                        // The normal falls back through the stored normal, a recomputed one, and
                        // ComputeAverageNormal(false). If all three are degenerate, the method
                        // asserts.
                        if (prevNorm.LengthSquared() < 1e-24)
                        {
                            prevNorm = e.StartVertex.ComputeAverageNormal();
                            if (prevNorm.LengthSquared() < 1e-24)
                            {
                                prevNorm = e.StartVertex.ComputeAverageNormal(false);
                            }
                        }
                        if (prevNorm.LengthSquared() < 1e-24)
                        {
                            IwAssert.Fails();
                            break;
                        }
                        IwGeometryUtilities.VectorProjectToPlane(prevCCW, prevNorm, out prevCCW);
                        IwGeometryUtilities.VectorProjectToPlane(prevCurrent, prevNorm, out prevCurrent);

                        // On a manifold border only the optimizer's preset corner vertices split a
                        // side. The projected vectors are not used.
                        if (Optimizer.CornerVertices.Contains(e.StartVertex))
                        {
                            nextCornerEdge = e;
                            doneWithThisLoop = true;
                        }
                        else
                        {
                            boundary.EdgesOfBoundary.Add(e);
                        }
                    }
                    else
                    {

                        // The radial face is inside the area, so the walk rotates around the
                        // vertex to the next border candidate.
                        e = pr.CCWPolyEdge;
                        continue;
                    }
                }
                break; //we didn't wrap around onto another manifold edges, get out now
            }
            if (doneWithThisLoop)
            {
                break;
            }
        }
        // The assert fires if a trace ends with fewer edges than the side held before.
        if (edgesRemoved > boundary.EdgesOfBoundary.Size)
            IwAssert.Fails();
    }

    /// <summary>
    /// Every manifold edge whose radial face lies outside the area must be in some traced side. If
    /// one is not, the method asserts and returns false.
    /// </summary>
    internal bool ValidateBoundaryEdges()
    {
        var bes = new HashSet<IwPolyEdge>();
        foreach (var be in BoundaryEdges)
        {
            foreach (var pe in be.EdgesOfBoundary)
            {
                bes.Add(pe);
            }
        }
        var startingEdges = new IwTArray<IwPolyEdge>();
        foreach (var polyFace in FacesInArea)
        {
            polyFace.GetPolyEdges(startingEdges);
            foreach (var edge in startingEdges)
            {
                if (edge.IsManifold())
                {
                    var afa = edge.Radial.PolyFace;
                    if (!FacesInArea.Contains(afa))
                    {
                        if (!bes.Contains(edge))
                        {
                            IwAssert.Fails();
                            return false;
                        }
                    }
                }
            }
        }
        return true;
    }

    /// <summary>
    /// This returns a vector bisecting the face angle at the edge's start. At valence 3, away from
    /// a lamina vertex, it is blended with the outgoing edge on the radial side, or replaced by it
    /// when the corner is sharper than 135 degrees.
    /// </summary>
    internal IwVector3d ComputeUnpavedEdgeOptimalDirection(IwPolyEdge edge)
    {
        var currentNormal = edge.StartVertex.ComputeAverageNormal(); //compute the normal of the vertex
        var angle = edge.CalculatePositiveCCWAngleDeg(currentNormal); //find the angle at the vertex of the starting edge
        var currentDirection = edge.CCWVector;
        var axisP = new IwAxis2Placement(false);
        axisP.RotateAboutAxisDegrees(angle / 2, currentNormal);
        var ccwVectorHalf = axisP.TransformVector(currentDirection); //rotate by angle CCW to get the half-way vector 
        ccwVectorHalf.Unitize();

        if (edge.Radial == null || edge.StartVertex.ComputeValence() != 3) //I don't understand why we need to continue here...
        {
            return ccwVectorHalf;
        }


        if (edge.StartVertex.IsLaminaVertex()) //we need the else clause just in case there is a valence 3 vertex where faces right around it share the edges
        {
            return ccwVectorHalf;
        }

        var test = edge.CCWVector.AngleBetweenInDegrees(edge.CWPolyEdge.CWVector);
        bool curOnly = false;
        if (test < 135)
            curOnly = true; //valence 3 vertices can easily fall into the one-sided case...

        //The non radial case...volenct 3 will always only have two edges so they're pretty easy
        var radialOutCCW = edge.Radial.CCWPolyEdge;

        var vecRadialOut = radialOutCCW.CWVector;
        vecRadialOut.Unitize();
        var vecC = (vecRadialOut + ccwVectorHalf) / 2;
        if (curOnly)
            vecC = vecRadialOut;
        vecC.Unitize();
        return vecC;
    }

    /// <summary>
    /// This rotates the edge direction to bisect the two face angles on either side of the edge.
    /// For example, angles of 80 and 100 degrees give an offset of 90 − 80 = 10, so the direction
    /// turns back by 10 degrees. At valence 4 it is also averaged with the opposite flow edge.
    /// </summary>
    internal IwVector3d ComputeEdgeOptimalDirection(IwPolyEdge edge)
    {
        var currentNormal = edge.StartVertex.ComputeAverageNormal(); //compute the normal of the vertex
        // With no radial or no usable vertex normal, the method falls back to the edge's own unit
        // direction.
        if (edge.Radial == null || currentNormal.LengthSquared() < 1e-24) //many vertices are also manifold vertices, and for those cases, its just the CCW Vector on the edge we care about
        {
            var current = edge.CCWVector;
            current.Unitize();
            return current;
        }

        var angle = edge.CalculatePositiveCCWAngleDeg(currentNormal); //find the angle at the vertex of the starting edge
        var angle2 = edge.Radial.CCWPolyEdge.CalculatePositiveCCWAngleDeg(currentNormal); //we need to find the mid-angle between the two radial edges opposite this edge, so we get nice, even quads!

        var angleTotal = angle + angle2;
        var totalAngleOffset = angleTotal / 2 - angle; //total angle offset subtracting down to where we need to be
        var axisP = new IwAxis2Placement(false);
        axisP.RotateAboutAxisDegrees(-totalAngleOffset, currentNormal);
        var ccwVector = axisP.TransformVector(edge.CCWVector);
        ccwVector.Unitize();


        if (edge.StartVertex.ComputeValence() == 4)
        {
            var secondFlowEdge = edge.CWPolyEdge.Radial;
            if (secondFlowEdge != null)
            {
                var ccwVecSecond = secondFlowEdge.CWPolyEdge.CCWVector;
                ccwVecSecond.Unitize();
                ccwVector += ccwVecSecond;
                ccwVector.Unitize(); //get the average of these two vectors to have it bind correctly
            }
        }

        return ccwVector;
    }

    /// <summary>
    /// This returns the midpoint of the closest points between the two ideal flow lines. Lines that
    /// never cross still give a point.
    /// </summary>
    internal IwVector3d ComputeOptimalCornerPoint(IwPolyEdge sideEdge, IwPolyEdge otherSide)
    {
        var sideDirection = ComputeEdgeOptimalDirection(sideEdge);
        var otherSideDirection = ComputeEdgeOptimalDirection(otherSide);
        IwGeometryUtilities.LineLineClosestPoint(sideEdge.StartPoint, sideDirection, otherSide.StartPoint, otherSideDirection, out var sideParameter, out var otherSideParameter);
        var pointEstimate = sideEdge.StartPoint + sideParameter * sideDirection + otherSide.StartPoint + otherSideParameter * otherSideDirection;
        return pointEstimate / 2;
    }

    /// <summary>
    /// Corners are placed first, then the valence-4 points along each side, then interior vertices
    /// are relaxed. Moved points are projected back onto the surface along their normals.
    /// </summary>
    internal void SmoothVerticesOnMesh(int smoothingPasses = 10, double stepSize = 0.5)
    {
        var interior = GetInteriorVertices();
        var valence3Vertices = new HashSet<IwPolyVertex>();
        var startingEdges = new IwTArray<IwPolyEdge>();
        foreach (var iv in interior)
        {
            iv.GetStartingPolyEdges(startingEdges);
            // Interior valence-3 vertices that touch a pentagon are left out of smoothing.
            if (startingEdges.Size == 3)
            {
                foreach (var se in startingEdges)
                {
                    if (se.PolyFace.GetNumberOfPolyEdges() == 5)
                    {
                        valence3Vertices.Add(se.StartVertex);
                    }
                }
            }
        }

        var boundaryCornerNotPlacedChecked = new HashSet<IwPolyVertex>();
        foreach (var be in BoundaryEdges)
        {
            var curEdge = be.EdgesOfBoundary.FirstElement;
            var CCWedge = curEdge.CCWPolyEdge;
            // Only corners with no valence-3 neighbour are pinned. Corners on a quad are also
            // moved to the point where the two ideal flow lines meet.
            if (CCWedge.EndVertex.ComputeValence() != 3 && curEdge.EndVertex.ComputeValence() != 3 && curEdge.CWPolyEdge.StartVertex.ComputeValence() != 3)
            {
                boundaryCornerNotPlacedChecked.Add(CCWedge.EndVertex);
                //for valence 4 corners, we want to put them in a fixed location
                if (curEdge.PolyFace.GetNumberOfPolyEdges() == 4)
                {
                    var preEdge = CCWedge.CCWPolyEdge.Radial;
                    if (preEdge == null)
                    {
                        IwAssert.Fails();
                        continue;
                    }
                    var point = ComputeOptimalCornerPoint(CCWedge, preEdge);
                    var projectOnPointNormal = CCWedge.EndVertex.ComputeAverageNormal();
                    CCWedge.EndVertex.Point = Optimizer.DropPointWithNormal(point, projectOnPointNormal);
                }
            }
        }
        foreach (var be in BoundaryEdges) //I think we need to do quads after we do corners here...
        {
            var edgeCount = be.EdgesOfBoundary.Size;
            var startLen = be.EdgesOfBoundary.FirstElement.CWPolyEdge.Length();
            var endLen = be.EdgesOfBoundary.LastElement.CCWPolyEdge.Length();
            // Along each side the target edge lengths step linearly from the start length to the
            // end length. For example, 10 edges from 1.0 to 2.0 give a step of 0.1.
            var incrSize = (1.0 / (1.0 * edgeCount)) * (endLen - startLen);
            for (var j = 1; j < be.EdgesOfBoundary.Size - 2; j++)
            {
                var edgeToPlace = be.EdgesOfBoundary[j].CCWPolyEdge;
                if (edgeToPlace.EndVertex.ComputeValence() == 4) //only place valence 4 boundary edges
                {
                    var direction = ComputeEdgeOptimalDirection(edgeToPlace);
                    var lenScaled = startLen + incrSize * j;
                    var placedPoint = edgeToPlace.StartPoint + lenScaled * direction;

                    //Going to project the vertices back onto the mesh as move the quad layout vertices around
                    var probePoint = edgeToPlace.EndVertex.ComputeAverageNormal();
                    edgeToPlace.EndVertex.Point = Optimizer.DropPointWithNormal(placedPoint, probePoint);

                    boundaryCornerNotPlacedChecked.Add(edgeToPlace.EndVertex);
                }
            }
        }
        //we need to pre-compute all of these normals first!
        var oldNormals = new IwTArray<IwVector3d>();
        oldNormals.SetSize(interior.Size);
        var normalsOnOriginalPointsArray = IwVector3d.CreateArray();
        foreach (var ip in interior)
        {
            var prbCalcNormal = ip.ComputeAverageNormal();
            normalsOnOriginalPointsArray.Add(prbCalcNormal);
        }
        var edgesStartingFromVert = new IwTArray<IwPolyEdge>();
        for (var i = 0; i < 1; i++)
        {
            for (var j = 0; j < interior.Size; j++)
            {
                var ip = interior[j];
                // Any vertex that is not moved keeps its own point when the staged values are
                // written back.
                oldNormals[j] = ip.Point;
                if (!ip.IsLaminaVertex())
                {
                    if (!boundaryCornerNotPlacedChecked.Contains(ip))//haven't seen this panel or vertex yet...
                    {
                        if (!valence3Vertices.Contains(ip))//don't smooth vertices connected to other valence 3 vertices...
                        {
                            ip.GetStartingPolyEdges(edgesStartingFromVert);
                            var absoluteEndPoints = IwVector3d.Zero;
                            var pointsBetweenEndPoints = IwVector3d.Zero;
                            for (var k = 0; k < edgesStartingFromVert.Size; k++)
                            {
                                var edge = edgesStartingFromVert[k];
                                pointsBetweenEndPoints += edge.EndPoint;
                                // This assumes every interior edge has a radial. A border edge
                                // here would fail on the null.
                                var edgeInner = edge.Radial.CCWPolyEdge;
                                var edgeInnerRadial = edge.Radial;
                                var outerRadial = edgeInner.Radial;
                                var placedPoint = ComputeOptimalCornerPoint(edgeInnerRadial, outerRadial);
                                absoluteEndPoints += placedPoint;
                            }

                            //usually, we just want to move to the middle of the edges as an optimized vertex, but if we get into some nasty situation, we can have a strategy if we get a really bad vertex...
                            //in the strategy below, this is what we need to use
                            var avg = (absoluteEndPoints / (edgesStartingFromVert.Size) + pointsBetweenEndPoints / (edgesStartingFromVert.Size)) / 2;
                            var size = edgesStartingFromVert.Size;
                            // At valence 3 or 5 only the plain neighbour average is used, without
                            // the flow-line estimate.
                            if (size == 3 || size == 5)
                            {
                                avg = pointsBetweenEndPoints / size;
                            }
                            var finalP = ip.Point * (1 - stepSize) + avg * stepSize;
                            var projectOnPointNormal = normalsOnOriginalPointsArray[j];
                            oldNormals[j] = Optimizer.DropPointWithNormal(finalP, projectOnPointNormal);
                        }
                    }
                }
            }
            //update the points
            for (var j = 0; j < interior.Size; j++)
            {
                interior[j].Point = oldNormals[j];
            }
        }
        var edgesStartingFromPoint = new IwTArray<IwPolyEdge>();
        for (var j = 0; j < interior.Size; j++)
        {
            var check = interior[j];
            if (check.ComputeValence() == 4)
            {
                var nrm = check.ComputeAverageNormal();
                check.GetStartingPolyEdges(edgesStartingFromPoint);
                var needToMovepoint = false;
                var average = IwVector3d.Zero;
                foreach (var se in edgesStartingFromPoint)
                {
                    average += se.EndPoint;
                    var angle = se.CalculatePositiveCCWAngleDeg(nrm);
                    // A valence-4 vertex with any angle outside 75 to 105 degrees is pulled
                    // halfway to its neighbours' average.
                    if (angle < 75 || angle > 105)
                    {
                        needToMovepoint = true;
                    }
                }
                if (needToMovepoint)
                {
                    average /= edgesStartingFromPoint.Size;
                    var goToPoint = (check.Point + average) / 2;
                    check.Point = Optimizer.DropPointWithNormal(goToPoint, normalsOnOriginalPointsArray[j]);
                }
            }
        }
        for (var j = 0; j < interior.Size; j++)
        {
            var pvCalc = interior[j];
            oldNormals[j] = pvCalc.Point;//update the points
            if (!valence3Vertices.Contains(pvCalc))//don't deal with valence3 vertices for now...
            {
                pvCalc.GetStartingPolyEdges(edgesStartingFromVert);
                // Only vertices that are neither valence 4 nor on the valence-3 list are snapped
                // to their neighbours' average.
                if (edgesStartingFromVert.Size != 4)//again, valence 4 vertices should not change...
                {
                    var surroundingEndPoints = IwVector3d.Zero;
                    for (var k = 0; k < edgesStartingFromVert.Size; k++)
                    {
                        var edge = edgesStartingFromVert[k];
                        surroundingEndPoints += edge.EndPoint;
                    }
                    var average = surroundingEndPoints / (edgesStartingFromVert.Size);
                    oldNormals[j] = Optimizer.DropPointWithNormal(average, normalsOnOriginalPointsArray[j]);//project the vertex back to the original surface...
                }
            }
        }
        for (var j = 0; j < interior.Size; j++)
        {
            interior[j].Point = oldNormals[j];
        }
    }

    /// <summary>
    /// For each interior valence-3 vertex touching a pentagon, this splits the edge two steps CCW
    /// and adds a new edge to break the pentagon. The new face is added to the area and the sides
    /// are traced again, and the scan restarts after every change.
    /// </summary>
    internal void Extend5SidedToBoundary() //we need to find all the five sided panels, and force the next panel on a boundary, because we can have interior areas not surrounded by quads
    {
        FindCCWBoundaryEdges();

        bool doneFixingFives = false;
        while (!doneFixingFives)
        {
            doneFixingFives = true;
            var interiorVertices = GetInteriorVertices();
            foreach (var vertex in interiorVertices)
            {
                if (vertex.ComputeValence() == 3)
                {
                    var startingFacesList = new IwTArray<IwPolyEdge>();
                    vertex.GetStartingPolyEdges(startingFacesList);
                    foreach (var startingEdge in startingFacesList)
                    {
                        if (startingEdge.PolyFace.GetNumberOfPolyEdges() == 5)
                        {
                            var backwardsBackOne = startingEdge.CCWPolyEdge.CCWPolyEdge; //take the very next edge CCW
                            var pointToInsert = (backwardsBackOne.StartPoint + backwardsBackOne.EndPoint) / 2; //insert a point in the middle of the edge
                            Optimizer.OrigPoly.MakeVertexSplitPolyEdge(backwardsBackOne, pointToInsert, out _, out _); //insert a vertex splitting polyedge in the middle
                            backwardsBackOne.PolyFace.MakeManifoldEdge(startingEdge, backwardsBackOne.CCWPolyEdge, false, out _, out _, out var newPA, false); //make a profile wire edge with an edge-split polyedge (not subject to edge nav)
                            AddFace(newPA);
                            doneFixingFives = false;

                            //if we find one, go back into this function...regather all the "new" / split edges with this add....
                            //this is much simpler, because we only need to interate all the radials and not traverse the whole mesh...
                            FindCCWBoundaryEdges(); //do this in the function below to refresh the boundary edges because we've added an edge to a boundary 
                            break;
                        }
                    }
                    if (!doneFixingFives)
                    {
                        break;
                    }

                }
            }
        }
    }

    /// <summary>
    /// This traces each side again from its current first edge. It always reports success.
    /// </summary>
    internal Core.IwStatus UpdateCCWBoundaryEdges()
    {
        foreach (var be in BoundaryEdges)
        {
            var firstPolyEdge = be.EdgesOfBoundary.FirstElement;
            TraceSingleBoundary(be, firstPolyEdge, out _);
        }
        return Core.IwStatus.Success;
    }

    /// <summary>
    /// This reassigns the side's edges to its existing sub-edges in order. Each sub-edge runs up to
    /// the first edge of the next sub-edge, or up to the previous side's start vertex.
    /// </summary>
    internal Core.IwStatus UpdateSubEdgesOfFTA()
    {
        foreach (var be in BoundaryEdges)
        {
            var firstPolyVertex = be.CCWBoundaryEdge().EdgesOfBoundary.FirstElement.StartVertex;

            var indexOfEdge = 0;
            for (var j = 0; j < be.SubEdges.Size; j++)
            {
                IwPolyEdge? nextEdge = null;
                if (j + 1 < be.SubEdges.Size)
                    nextEdge = be.SubEdges[j + 1].PolyEdges[0];
                var sbe = be.SubEdges[j];
                sbe.PolyEdges.ReSet();
                while (true)
                {
                    if (indexOfEdge == be.EdgesOfBoundary.Size)
                        break;
                    var polyEdge = be.EdgesOfBoundary[indexOfEdge];
                    if (polyEdge == nextEdge || polyEdge.StartVertex == firstPolyVertex)
                        break;
                    sbe.PolyEdges.Add(polyEdge);
                    indexOfEdge++;
                }
            }
        }
        return Core.IwStatus.Success;
    }

    /// <summary>
    /// This rebuilds every side from scratch. It starts at the first corner found and traces side
    /// after side until it returns to the very first edge or reaches maxEdgesToFind, then sets the
    /// area type from the side count.
    /// </summary>
    internal Core.IwStatus FindCCWBoundaryEdges(int maxEdgesToFind = 10000)
    {
        if (BoundaryEdges != null && BoundaryEdges.Size > 0)
        {
            foreach (var be in BoundaryEdges)
                be.Dispose();
            BoundaryEdges.ReSet();
        }

        var iht = new HashSet<IwPolyVertex>();
        var loopEdges = new IwTArray<IwPolyEdge>();
        IwPolyEdge? sePoint = null;

        //I think this finds the starting vertex that's on the boundary
        foreach (var polyFace in FacesInArea)
        {
            polyFace.GetPolyEdges(loopEdges);
            foreach (var edge in loopEdges)
            {
                if (edge.IsManifold())
                {
                    var pvCheck = edge.StartVertex;
                    if (!iht.Contains(pvCheck))
                    {
                        iht.Add(pvCheck);
                        if (IsEdgeVertexACorner(edge.CWPolyEdge, edge))
                        {
                            sePoint = edge;
                            break;
                        }
                    }
                }
            }
            if (sePoint != null)
                break;
        }
        while (sePoint != null)
        {
            // Reaching an edge that is already in a side means the trace has looped without
            // closing back on its start, so an error is returned.
            if (GetBoundaryEdgeOfEdge(sePoint) != null)
                return Core.IwStatus.Error;

            if (this.BoundaryEdges.Size >= maxEdgesToFind)
            {
                break;
            }
            var be = new IwBoundaryEdge(this);
            this.BoundaryEdges.Add(be);
            TraceSingleBoundary(be, sePoint!, out sePoint);
            if (sePoint == BoundaryEdges.FirstElement.EdgesOfBoundary.FirstElement)
            {
                break;
            }
        }

        if (BoundaryEdges.Size == 3)
        {
            TypeOfArea = AreaType.ThreeSided;
        }
        else if (BoundaryEdges.Size == 4)
        {
            TypeOfArea = AreaType.FourSided;

            // A lone quad counts as a natural four-sided area.
            if (FacesInArea.Count == 1)
            {
                foreach (var polyFace in FacesInArea)
                {
                    if (polyFace.GetNumberOfPolyEdges() == 4)
                        TypeOfArea = AreaType.FourSidedNatural;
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

        return Core.IwStatus.Success;
    }

    /// <summary>
    /// This brings a face in, together with its whole current area if it has one. It does nothing
    /// if the face is already here.
    /// </summary>
    internal void AddFaceIntelligently(IwPolyFace face)
    {
        if (Optimizer.FaceToAreaMap.ContainsKey(face))
        {
            var areaToAdd = Optimizer.FaceToAreaMap[face];
            if (areaToAdd == this)
                return;
            MergeWith(areaToAdd);
        }
        else
            AddFace(face);
    }


    /// <summary>
    /// The face is refused if any area owns it, including this one, so callers can detect faces
    /// that are already owned.
    /// </summary>
    internal bool AddFace(IwPolyFace face)
    {
        if (Optimizer.FaceToAreaMap.ContainsKey(face))
        {
            return false;
        }

        FacesInArea.Add(face);

        Debug.Assert(!Optimizer.FaceToAreaMap.ContainsKey(face));
        Optimizer.FaceToAreaMap.Add(face, this);

        return true;
    }

    /// <summary>
    /// This stops at the first owned face. The faces added before it stay added, so a false result
    /// can leave the input partly applied.
    /// </summary>
    internal bool AddFaces(IEnumerable<IwPolyFace> faces)
    {
        foreach (var face in faces)
        {
            if (Optimizer.FaceToAreaMap.ContainsKey(face))
            {
                return false;
            }
            FacesInArea.Add(face);
            Debug.Assert(!Optimizer.FaceToAreaMap.ContainsKey(face));
            Optimizer.FaceToAreaMap.Add(face, this);
        }
        return true;
    }

    internal void RemoveFace(IwPolyFace face)
    {
        Optimizer.FaceToAreaMap.Remove(face);
        FacesInArea.Remove(face);
    }

    /// <summary>
    /// This repeatedly peels off the layer of quads along a side, whenever the side and the row
    /// behind it are all valence 4. After each peel the sides are traced again.
    /// </summary>
    internal void ReduceAreaWhenPossible()
    {
        var needToContinue = false;
        while (!needToContinue)
        {
            needToContinue = true;
            foreach (var be in BoundaryEdges) //this does NOT work for a 3-sided
            {
                var allValence4 = true;
                foreach (var pe in be.EdgesOfBoundary) //this does NOT work for a 3-sided
                {

                    var v1 = pe.StartVertex.ComputeValence();
                    var v2 = pe.EndVertex.ComputeValence();
                    if (v1 != 4 || v2 != 4)
                    {
                        allValence4 = false;
                        break;
                    }
                    var face = pe.PolyFace;
                    if (face.GetNumberOfPolyEdges() != 4)
                    {
                        allValence4 = false;
                        break;
                    }
                    //this is the precheck to see if we are going to fail, but let it get to where the rules fail
                    var pe2 = pe.CCWPolyEdge;
                    var pe3 = pe2.CCWPolyEdge;
                    v1 = pe3.StartVertex.ComputeValence();
                    v2 = pe3.EndVertex.ComputeValence();
                    if (v1 != 4 || v2 != 4)
                    {
                        allValence4 = false;
                        break;
                    }
                }
                if (!allValence4)
                    break;
                // A side is not peeled when the area has no more faces than the side has edges,
                // since that would leave it empty or broken.
                if (FacesInArea.Count <= be.EdgesOfBoundary.Size) //impossible case for only 1 quad around 12 edges
                    break;
                foreach (var pe in be.EdgesOfBoundary)
                {
                    var face1 = pe.PolyFace;
                    RemoveFace(face1);
                }
                FindCCWBoundaryEdges();
                needToContinue = false;
            }
        }
    }

    internal void Draw(int type = 1)
    {
        if (type == 0)
        {
            if (FacesInArea != null)
                foreach (var polyFace in FacesInArea)
                {
                    polyFace.Draw();
                }
            return;
        }
        if (BoundaryEdges != null)
            foreach (var be in BoundaryEdges)
            {
                Gfx.ChangeCurrentColor();
                be.DrawCurve();
                foreach (var pe in be.EdgesOfBoundary)
                    if (!pe.IsDisposed)
                        pe.Draw();
                foreach (var sbe in be.SubEdges)
                {
                    //draw each in a different color just for testing
                    Gfx.ChangeCurrentColor();
                    sbe.Draw();
                    if (type == 2)
                    {
                        //also draw the area on the other side of each subedge
                        var beAdj = Optimizer.GetAdjacentBoundaryEdge(sbe.PolyEdges.FirstElement);
                        beAdj?.OwningFTA.Draw();
                    }
                }
            }
    }

    internal void DrawAndShow() //used for debugging so I don't have to dig through a spagetti function
    {
        Optimizer.OrigPoly.DrawEdges();
        Gfx.Cyan();
        Draw();
        Gfx.Show(false);
    }

    internal void DrawMesh() //this uses the bounding box inside to get the area the faces will take then it zooms in on that.
    {
        var ext = new IwExtent3d();
        // Init leaves the box inverted, so the first Union sets it to the first face's box.
        ext.Init(); //this will make the box backwards with a min and max backwards
        foreach (var polyFace in FacesInArea)
        {
            var extFace = new IwExtent3d();
            polyFace.CalculateBoundingBox(ref extFace);
            ext.Union(extFace, ref ext);
        }

        Optimizer.Mesh.DrawInside(ext.Min, ext.Max);
        Gfx.Show(false);

    }


}

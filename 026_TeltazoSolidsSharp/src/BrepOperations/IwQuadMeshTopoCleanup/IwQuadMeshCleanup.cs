using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.BrepOperations.IwQuadMeshTopoCleanup
{
    /// <summary>
    /// Extension helpers on poly mesh vertices used by the loop cleanup code.
    /// </summary>
    static class MyExtensions
    {
        // Using a mark, this operator walks the topological neighborhood of a vertex breadth first, recording the
        // topological distance of each reached vertex.  If optDistances is given, it is cleared and filled with the
        // distance of each reached vertex; otherwise the search stops at the first vertex touching a lamina edge.
        internal static int GetTopologicalDistanceFromBoundary(this IwPolyVertex vertex, Dictionary<IwPolyVertex, int> optDistances = null)
        {
            // A new mark is taken on the whole brep so that marks left by earlier searches do not
            // hide vertices from this one.
            vertex.FirstPolyEdge.PolyBrep.NewMark();    // start fresh for the search
            if (optDistances != null)
                optDistances.Clear();

            // queue to search and data structures to hold temporaries
            Dictionary<IwPolyVertex, int> verticesToDistances = optDistances ?? new Dictionary<IwPolyVertex, int>();
            Queue<IwPolyVertex> topologicalSearchQueue = new Queue<IwPolyVertex>();
            IwTArray<IwPolyEdge> outEdges = new IwTArray<IwPolyEdge>();
            
            // queue the first vertex
            topologicalSearchQueue.Enqueue(vertex);
            // Vertices are marked when queued rather than when dequeued, so each vertex enters the
            // queue at most once and keeps the smallest breadth first distance.
            vertex.Mark();
            verticesToDistances[vertex] = 0;
            int minimumAge = 99999999, topoCounter = 3;
            while (topologicalSearchQueue.Count != 0)
            {                                              //     dequeue a vertex, get its attached edges
                // The counter starts at 3, so this test is already true on the first pass; the
                // method returns 3 before any vertex is dequeued and optDistances holds only the
                // start vertex at distance 0.
                topoCounter += 1;
                if (topoCounter > 3)
                {
                    minimumAge = 3;
                    return minimumAge;
                }
                IwPolyVertex curVertex = topologicalSearchQueue.Dequeue();
                // The distance of the vertex being expanded; its unmarked neighbors get this value
                // plus one.
                int topoCounterPlus1 = verticesToDistances[curVertex];
                curVertex.GetPolyEdges(outEdges);

                // determine if we are a boundary vertex yet
                bool foundLamina = false;
                foreach (IwPolyEdge edge in outEdges)
                    if (edge.IsLamina())
                        foundLamina = true;                
                // With optDistances given, lamina vertices do not stop the search, so every
                // reachable vertex receives a distance.
                if(foundLamina && optDistances == null)
                {   // we found the correct distance
                    minimumAge = topoCounterPlus1;
                    return minimumAge;
                }
                // queue up any unmarked vertices connected by these edges
                foreach (IwPolyEdge edge in outEdges)
                {
                    // Only EndVertex is followed, so a neighbor is reached only through edges
                    // whose end vertex differs from curVertex.
                    IwPolyVertex otherVertex = edge.EndVertex;
                    if (!otherVertex.IsMarked())
                    {
                        verticesToDistances[otherVertex] = topoCounterPlus1 + 1;
                        topologicalSearchQueue.Enqueue(otherVertex);
                        otherVertex.Mark();
                    }
                }
            }

            // assert to verify there is a correct value to return
            IwAssert.IsTrue(optDistances != null);
            return minimumAge;
            
        }
    }

    /// <summary>
    /// This class is one side of a boundary loop: a list of loop nodes.
    /// A side can potentially be cut in many places.
    /// </summary>
    class Side : IwTArray<LoopNode>
    {
        public BoundaryLoop Loop { get; private set; }
        public LoopNode StartCorner { get { return FirstElement; } }
        public int CutIndex { get; set; }
        
        public Side(BoundaryLoop loop)
        {
            Loop = loop;
            // A large sentinel meaning no cut; Draw tests against -1 instead, so a side built here
            // still draws in blue.
            CutIndex = 99999999;
        }
        
        // this takes a list and splits it at splitIdx and puts that element and everything after it in a new side
        internal void Split(int splitIdx, out Side newSide)
        {
            // mySelf holds the original list and newSide holds the rest
            newSide = new Side(Loop);
            for (int ii = splitIdx; ii < Size; ++ii)
                newSide.Add(GetAt(ii));
            // Removes the moved tail, Size - splitIdx elements starting at splitIdx, so each node
            // ends up in exactly one side.
            RemoveAt(splitIdx, Size - splitIdx);
        }
        public void Draw()
        {
            if (CutIndex != -1)
                Gfx.Blue();
            for (int ii = 0; ii < Size; ++ii)
            {
                // From the cut node on, the remaining nodes are drawn in red.
                if (CutIndex != -1 && ii == CutIndex)
                    Gfx.Red();
                GetAt(ii).Draw();                
            }            
        }
    }

    /// <summary>
    /// One node of a boundary loop: a polyedge of the source mesh, the matching edge in the loop
    /// mesh, and links to its neighbors and its side.
    /// </summary>
    class LoopNode
    {
        private IwPolyEdge m_loopMeshPolyEdge;

        public IwPolyEdge PolyEdge { get; set; }       
        public IwPolyVertex PolyVertex { get { return PolyEdge.StartVertex; } }
        /// <summary>
        /// Static, so it is shared by every node; each constructor call resets it to 0.5.
        /// </summary>
        private static double CornerMinOuterAngle { get; set; }
        public IwPolyEdge LoopMeshPolyEdge 
        { get { return m_loopMeshPolyEdge; }
            set 
            {   m_loopMeshPolyEdge = value;
                // Setting the loop mesh edge also caches its start vertex; the value must not be
                // null.
                LoopMeshPolyVertex = value.StartVertex; 
            }
        }
        public IwPolyVertex LoopMeshPolyVertex { get; set; }
        
        public LoopNode NextNode { get; set; }
        public LoopNode PrevNode { get; set; }
        public Side Side { get; set; }
        
        /// <summary>
        /// Requires Side to be set before any valence, age or angle query is made.
        /// </summary>
        public BoundaryLoop Loop { get { return Side.Loop; } }

        // collects the loop's attached polyedges outside the mesh, organized in CCW topo order
        //  given the standard orientation of edges in a topological loop
        public void GetOutsidePolyedges(IwTArray<IwPolyEdge> outsidePolyEdges)
        {
            outsidePolyEdges.ReSet();
            IwTArray<IwPolyEdge> ccwPolyEdges = new IwTArray<IwPolyEdge>(), cwPolyEdges = new IwTArray<IwPolyEdge>();
            try
            {
                IwPolyEdge curPolyEdge = PolyEdge;
                // Walks counterclockwise around the start vertex through radial edges until it
                // reaches the previous node's radial or an edge with no radial.
                while (curPolyEdge.Radial != null)
                {
                    curPolyEdge = curPolyEdge.Radial.CCWPolyEdge;
                    // Coming back to the node's own edge would mean the walk went all the way
                    // around without meeting the previous node.
                    IwAssert.IsTrue(curPolyEdge != PolyEdge);
                    if (curPolyEdge == PrevNode.PolyEdge.Radial)
                        break;
                    ccwPolyEdges.Add(curPolyEdge);
                }
                // Reaching an edge with no radial means the fan is open, so the rest is collected
                // from the previous node's edge going clockwise.
                if(curPolyEdge.Radial == null)
                {
                    curPolyEdge = PrevNode.PolyEdge;
                    while (curPolyEdge.Radial != null)
                    {
                        curPolyEdge = curPolyEdge.Radial.CWPolyEdge;
                        cwPolyEdges.Add(curPolyEdge);
                    }
                }
                // make a CCW polyedge array with only segments going backwards down the loop
                ccwPolyEdges.ReverseArray();
                // put them in order in the outsidePolyEdges array
                outsidePolyEdges.Append(cwPolyEdges);
                outsidePolyEdges.Append(ccwPolyEdges);
            }
            finally
            {
                // Temporary arrays are disposed even when an assert throws during the walk.
                ccwPolyEdges.Dispose();
                cwPolyEdges.Dispose();
            }
        }

        public int GetInsideValence(bool inResultMesh)
        {
            if (inResultMesh)
                return GetValence(true);
            // In the source mesh, the inside valence is the full valence minus the edges that fan
            // outside the loop.
            int sourceMeshValence = GetValence(false);
            IwTArray<IwPolyEdge> outsidePolyEdges = new IwTArray<IwPolyEdge>();
            GetOutsidePolyedges(outsidePolyEdges);
            int outsideValence = outsidePolyEdges.Size;
            // Example: valence 5 with 2 outside polyedges gives an inside valence of 3.
            return sourceMeshValence - outsideValence;
        }
        public int GetOutsideValence(bool inResultMesh)
        {
            return GetValence(inResultMesh) - GetInsideValence(inResultMesh);
        }
        public int GetValence(bool inResultMesh)
        {
            if (inResultMesh)
                return Loop.ResultMesh.GetValence(LoopMeshPolyEdge.StartVertex);
            return Loop.Cleaner.GetValence(PolyEdge.StartVertex);
        }

        // a defect is where the face doesn't have the desired valence
        public bool IsDefect(bool inResultMesh)
        {
            // Vertices with age 0 touch the boundary, so they only count as defects above valence
            // 3; all others must have exactly valence 4.
            if (Loop.Cleaner.GetDistanceFromBoundary(PolyVertex) == 0)
                return GetValence(inResultMesh) > 3;
            return (GetValence(inResultMesh) != 4);
        }
        public int GetDistanceFromBoundary(bool inResultMesh)
        {
            if (inResultMesh)
                return Loop.ResultMesh.GetAge(LoopMeshPolyEdge.StartVertex);
            return Loop.Cleaner.GetDistanceFromBoundary(PolyEdge.StartVertex);
        }

        // returns the angle of a node where 360 degrees (thus 4.0) is a corner, 180 degrees (2.0) a valence 3 node, and
        // 90 degrees a valence 4 node.  This is computed topologically, so any vertex with more than 1 polygon on one side has
        // slightly more than 90 degrees there.  This method is suitable for comparison via operators like IsCorner
        public double GetTopologicalOuterAngle(IwSurface surface = null, bool countOutsideFace = true)
        {
            // process the inside of the face
            double outerAngleUnits = -2.0;
            IwPolyEdge curEdge = PolyEdge, ccwInsidePolyEdge = null, cwInsidePolyEdge = null;

            // step 1: find the loop's the ccw and cw edges called "inside" (not on the cut face)
            // pick those edges topologically, not geometrically
            while((curEdge != PrevNode.PolyEdge.Radial) && (curEdge.Radial != null))
            {
                curEdge = curEdge.Radial.CCWPolyEdge;
                outerAngleUnits += 1.0;
                // Bails out of a runaway walk; callers see the large value as the angle.
                if (outerAngleUnits > 500)
                    return outerAngleUnits;
            }
            if (curEdge.Radial == null)
            {   // there isn't a Radial, so there's a cut face.  Look in the other ccwInsidePolyEdge
                ccwInsidePolyEdge = curEdge;
                curEdge = PrevNode.PolyEdge;
                while (curEdge.Radial != null)
                {
                    curEdge = curEdge.Radial.CWPolyEdge;
                    outerAngleUnits += 1.0;

                    // not sure why this is so high when in the lower loop of a double boundary loop situation it is 13 steps to get to the end and find polyedge 
                    if (outerAngleUnits > 20)
                        IwAssert.Fails();                    
                }
                cwInsidePolyEdge = curEdge;

                // compute the outer normal
                IwVector3d outerNormal = IwVector3d.UnitZ;
                bool isModifying3DAngle = false;
                // Always false, so the normal stays UnitZ and the angle is measured in the 2D
                // parameter plane.
                if (isModifying3DAngle)
                    outerNormal = PolyVertex.ComputeAverageNormal();
                IwVector3d ccwOutside = ccwInsidePolyEdge.CCWVector, cwOutside = -cwInsidePolyEdge.CCWVector;
                if (surface != null && isModifying3DAngle)
                {   // use the patch normal on the 2D polyedge and add that to the 3D angle
                    surface.EvaluateNormal(new IwVector2d(PolyVertex.Point), false, false, out IwVector3d p1, out outerNormal);
                    surface.EvaluatePoint(new IwVector2d(ccwInsidePolyEdge.EndPoint), out IwVector3d p2);
                    surface.EvaluatePoint(new IwVector2d(cwInsidePolyEdge.StartPoint), out IwVector3d p3);
                    ccwOutside = p2 - p1;
                    cwOutside = p3 - p1;
                }
                if(countOutsideFace)
                {   // compute the positive angle between the normal and append to the total count
                    double outsideFaceangle = outerNormal.CCWPositiveAngleBetweenInDegrees(cwOutside, ccwOutside);
                    // The outside angle is turned into units of 90 degrees; example: 180 degrees
                    // adds 2.0.
                    outerAngleUnits += (outsideFaceangle / 90.0);
                }
            }  
            return outerAngleUnits;
        }
        // note that this is all based on the current status of this object in the mesh.  With the ResultMesh variable, you can
        // retrieve this information in ResultMesh space.  NOTE: after modification, an object must be realoaded in order to
        // retarget the isCorner method.
        public bool IsCorner(IwSurface surface = null)
        { return GetTopologicalOuterAngle(surface) > CornerMinOuterAngle;  }

        public void Draw()
        {
            if (PolyEdge != null)
                PolyEdge.Draw();
        }
        public LoopNode(IwPolyEdge polyEdge)
        {
            IwAssert.NotNull(polyEdge);
            // data
            PolyEdge = polyEdge;
            CornerMinOuterAngle = 0.5;
        }
    }

    /// <summary>
    /// The trial blend mesh built from a boundary loop, with the vertex data needed to rate it
    /// against the original.
    /// </summary>
    class LoopMesh
    {
        public IwPolyBrep Mesh { get; private set; }
        public BoundaryLoop Loop { get; private set; }

        // stores information about the blend mesh: valences, topological distance to boundaries, so on
        // analogous to Loop.VertexInfoDictionary
        private VertexInformationDictionary m_vertexInfo = new VertexInformationDictionary();

        public LoopMesh(BoundaryLoop loop) 
        { Loop = loop;  } 


        // 1) create an empty loop mesh 2) create its face based on the loop information
        internal void MakeFace()
        {
            // Uses the tolerance of the loop's source mesh, so both meshes match on snapping.
            Mesh = new IwPolyBrep(Loop.Mesh.Tolerance);
            IwPolyRegion newRegion = new IwPolyRegion(Mesh);
            IwPolyShell newShell = new IwPolyShell(newRegion);
            Mesh.MakeEmptyPolyFace(Mesh.Tolerance, newRegion, newShell, out IwPolyFace newPolyFace);
            newPolyFace.StartEdgeLoop(out IwPolyLoop newPolyLoop);
            
            // add edges based on the loop
            IwVector3d dummy = new IwVector3d();
            // Passing the last real vertex to AddEdge lets each new edge start at the vertex where
            // the previous edge ended.
            IwPolyVertex lastRealVertex = null;
            for (int ii = 0; ii < Loop.Nodes.Size; ++ii)
            {
                LoopNode node = Loop.Nodes[ii];
                newPolyLoop.AddEdge(node.PolyEdge.Tolerance, node.PolyVertex.Point, node.PolyEdge.EndPoint, null, null, 
                    Mesh, out IwPolyEdge addedEdge, ref dummy, lastRealVertex, out lastRealVertex);
                // copy over the unique IDs: for the vertex makes the comparison easier: or lamina edge ensures that we know what
                // edge to snap agaisnt when filling in the cut face: (original vertex vs. generated in fillCutFace)
                addedEdge.StartVertex.UniqueId = node.PolyVertex.UniqueId;
                if (node.PolyEdge.IsLamina())
                    addedEdge.UniqueId = node.PolyEdge.UniqueId;
                // Also caches the loop mesh start vertex on the node.
                node.LoopMeshPolyEdge = addedEdge;     
            }
        }

        // returns true if the longest edge of this mesh is below 1.5 times the maximum 3D edge length, smoothing the
        // interior vertices once if needed
        internal bool SatisfiesDistanceTolerance()
        {
            // find the mesh's current max edge length
            IwQuadTessellator surface = Loop.Cleaner.QuadTessellator;
            // Measures the loop's ResultMesh rather than this object's Mesh.
            IwPolyBrep loopMesh  = Loop.ResultMesh.Mesh;
            IwTArray<IwPolyEdge> loopMeshPolyEdges = loopMesh.GetPolyEdges();
            double curMaxEdge = 0.0;
            foreach (IwPolyEdge edge in loopMeshPolyEdges)
            {
                double edgeLength = surface.Get3DLengthOf2DPolyEdge(edge);
                curMaxEdge = Math.Max(curMaxEdge, edgeLength);
            }
            // Is the max edge below the desired size?  If yes, nothing more to do
            if (curMaxEdge < surface.Maximum3DEdgeLength * 1.5)
                return true;

            // otherwise, smooth the interior vertices until convergence
            IwTArray<IwPolyVertex> loopMeshPolyVertices = loopMesh.GetPolyVertices(), interiorPolyVertices = new IwTArray<IwPolyVertex>();
            foreach (IwPolyVertex vertex in loopMeshPolyVertices)
                if(!vertex.IsLaminaVertex())
                    interiorPolyVertices.Add(vertex);
            // Only interior vertices move, so the loop boundary shared with the original mesh
            // stays fixed.
            surface.SmoothInteriorVertices(interiorPolyVertices, surface.Maximum3DEdgeLength / surface.SmoothingConvergenceRatio, null);

            // do the test again, return the result
            curMaxEdge = 0.0;
            foreach (IwPolyEdge edge in loopMeshPolyEdges)
            {
                double edgeLength = surface.Get3DLengthOf2DPolyEdge(edge);
                curMaxEdge = Math.Max(curMaxEdge, edgeLength);
            }            
            if (curMaxEdge < surface.Maximum3DEdgeLength * 1.5)
                return true;
            return false;
        }
        
        // returns true if there is an improvement in moving to the blend mesh: true if: 1) the blend mesh improves topological quality
        // and 2) distance to boundary conditions are satisfied
        internal bool ImprovesOriginalMesh()
        {
            int originalTopologicalQuality = Loop.GetOriginalMeshTopologicalQuality();
            // Vertex info must be refreshed before GetTopologicalQuality, which reads valences
            // from it.
            m_vertexInfo.ComputeMeshVerticesInfo(Mesh);
            int blendMeshTopologicalQuality = GetTopologicalQuality();
            // A blend mesh that only ties the original is rejected; the quality must strictly
            // drop.
            if (originalTopologicalQuality - blendMeshTopologicalQuality <= 0)
                return false;            
            if (!SatisfiesDistanceTolerance())
                return false;            
            return true;
            
        }
        
        // returns a value above 0 which indicates the distance from an ideal mesh
        internal int GetTopologicalQuality()
        {
            int result = 0;

            // step 1: compute the information for the polygons and the loop vertices
            IwTArray<IwPolyFace> polyFaces = Mesh.GetPolyFaces();
            foreach (IwPolyFace polyFace in polyFaces)
            {
                int numEdges = polyFace.GetNumberOfPolyEdges();
                // Penalties: 1 for a quad, 4 for a triangle or pentagon, 10 for six or more sides.
                if (numEdges == 3 || numEdges == 5)
                    result += 4;
                if (numEdges > 5)
                    result += 10;
                if (numEdges == 4)
                    result += 1;
            }
            foreach (LoopNode node in Loop.Nodes)
            {
                IwPolyVertex polyVertex = node.PolyVertex;
                // Combines the inside valence in the blend mesh with the outside valence from the
                // source mesh, which is the valence the vertex would have after the swap.
                int totalDesiredValence = node.GetInsideValence(true) + node.GetOutsideValence(false);
                // Example: a lamina vertex of total valence 5 adds 2; an interior one of valence 5
                // or 3 adds 1.
                if (polyVertex.IsLaminaVertex())
                    result += Math.Max(0, totalDesiredValence - 3);
                else
                    result += Math.Abs(4 - totalDesiredValence);
            }
            // step 2: compute the topological quality of the mesh vertices
            IwTArray<IwPolyVertex> polyVertices = Mesh.GetPolyVertices();
            foreach (IwPolyVertex vertex in polyVertices)
            {
                if (vertex.IsLaminaVertex())
                    result += Math.Abs(4 - GetValence(vertex));
            }
            return result;
        }

        internal int GetValence(IwPolyVertex v)
        { 
            // A null vertex is treated as valence 3.
            if (v == null)
                return 3;
            // Throws if the vertex was not in the mesh when ComputeMeshVerticesInfo last ran.
            return m_vertexInfo[v].Valence;
        }

        internal int GetAge(IwPolyVertex v) 
        { return m_vertexInfo[v].DistanceFromBoundary; }

        public void Draw()
        {
            IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();
            Mesh.GetPolyEdges(polyEdges);
            Gfx.White();
            foreach (IwPolyEdge edge in polyEdges)
                edge.Draw();
        }
        
    }
}

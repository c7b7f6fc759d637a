using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SolidsSharp.BrepOperations
{
    /// <summary>
    /// Shared state of the quad pavers (IwQuadTessellator, IwQuadTessHardSurface,
    /// IwQuadTessOnSculptedMesh): the poly brep being paved, the quads made so far with the pave
    /// level each was made in, vertex ages and ordinals, and the node classification that
    /// IwPavingBoundary asks for.
    /// </summary>
    public abstract partial class IwQuadTessellatorCommon : IwAObject
    {
        /// <summary>Quads made by paving, each with the pave level it was made in.</summary>
        protected Dictionary<IwPolyFace, int> quadAgeMap = new Dictionary<IwPolyFace, int>();

        /// <summary>Quads made by paving, in the order they were made.</summary>
        protected IwTArray<IwPolyFace> quadFaces = new IwTArray<IwPolyFace>();

        /// <summary>Order in which vertices were registered; a later vertex has a larger ordinal.</summary>
        protected Dictionary<IwPolyVertex, int> vertexOrdinal = new Dictionary<IwPolyVertex, int>();

        /// <summary>Boundary angle (radians) given with a vertex to AddVertex.</summary>
        protected Dictionary<IwPolyVertex, double> vertexAngles = new Dictionary<IwPolyVertex, double>();

        /// <summary>Cached 3D lengths of row and boundary edges.</summary>
        protected Dictionary<IwPolyEdge, double> boundaryEdgeLengthMap = new Dictionary<IwPolyEdge, double>();

        /// <summary>Edges of the face being filled; the fill routines reuse it as scratch.</summary>
        protected IwTArray<IwPolyEdge> boundaryEdges = new IwTArray<IwPolyEdge>();

        /// <summary>Sizes (wanted edge lengths) set at vertices while paving.</summary>
        protected Dictionary<IwPolyVertex, double> vertexSizes = new Dictionary<IwPolyVertex, double>();

        /// <summary>Row end edges made while paving the current row.</summary>
        protected IwTArray<IwPolyEdge> m_currentRowEdges = new IwTArray<IwPolyEdge>();

        private int m_iNextOrdinal;

        protected IwQuadTessellatorCommon(double maximumAngleDeg)
        {
            MaximumAngleDeg = maximumAngleDeg;
            RowEndTolDeg = 30.0;
            RowSideLowerTolDeg = 30.0;
            RowSideUpperTolDeg = 30.0;
            RowCornerLowerTolDeg = 30.0;
            RowCornerUpperTolDeg = 30.0;
            RowReversalTolDeg = 30.0;
        }

        public IwPolyBrep PolyBrep { get; set; }

        /// <summary>Largest turn in degrees allowed along a paved row; zero disables the limit.</summary>
        public double MaximumAngleDeg { get; set; }

        /// <summary>The ring being paved; boundary vertices are level 0.</summary>
        public int CurrentPaveLevel { get; set; }

        public bool AllowFiveSided { get; set; }
        public bool QuadOnly { get; set; }
        public bool EnableTopologicalCleanupOfMesh { get; set; }
        public int SmoothingVertexLevels { get; set; }
        public double SmoothingConvergenceRatio { get; set; }
        public int MaxBoundarySmoothIterations { get; set; }
        public bool InteriorSmoothingEnabled { get; set; }
        public bool BoundarySmoothingEnabled { get; set; }

        /// <summary>
        /// Widths of the node angle bands around 90 (row end), 180 (row side), 270 (row corner) and
        /// 360 (row reversal) degrees; angles between two bands are classified as ambiguous.
        /// </summary>
        public double RowEndTolDeg { get; set; }
        public double RowSideLowerTolDeg { get; set; }
        public double RowSideUpperTolDeg { get; set; }
        public double RowCornerLowerTolDeg { get; set; }
        public double RowCornerUpperTolDeg { get; set; }
        public double RowReversalTolDeg { get; set; }

        public abstract IwVector3d GetPoint(IwPolyVertex vertex);
        public abstract bool IsFaceFlippedAtEdge(IwPolyEdge edge);
        public abstract double ComputeDesiredLength(IwPolyVertex vertex, double? optInteriorAngle = null);
        public abstract double ComputeNodeAngle(IwPavingNode node);
        public abstract void SmoothInteriorVertices(IwTArray<IwPolyVertex> vertices, double convergeDistance, IwReferenceGeometryContainer referenceGeometry = null);
        public abstract void SmoothBoundaryNodes(IwTArray<IwPolyVertex> boundaryVertices, double convergeTolerance, IwReferenceGeometryContainer referenceGeometry = null);

        /// <summary>The node angle at the start vertex of the edge, as for a paving node on it.</summary>
        public double ComputeNodeAngle(IwPolyEdge edge)
        {
            return ComputeNodeAngle(new IwPavingNode(edge));
        }

        /// <summary>Records the end edge of a new row; the base only keeps it in m_currentRowEdges.</summary>
        public virtual void AddTopEdge(IwPolyEdge endEdge, IwPolyEdge belowEndEdge)
        {
            m_currentRowEdges.Add(endEdge);
        }

        /// <summary>Sets the node's angle and its class (IwPavingBoundary calls this for every node).</summary>
        public void SetNodeType(IwPavingNode node)
        {
            ClassifyNode(node);
        }

        /// <summary>
        /// Classifies the node by its angle. The bands are tested in rising order; between a side
        /// and a corner a node with three edges stays a side, and between a corner and a reversal a
        /// node with more than two edges stays a corner.
        /// </summary>
        internal virtual void ClassifyNode(IwPavingNode node)
        {
            node.AngleAtStartDeg = ComputeNodeAngle(node);
            double angle = node.AngleAtStartDeg;
            if (angle <= 90.0 + RowEndTolDeg)
                node.NodeClass = NodeClassification.RowEnd;
            else if (angle <= 180.0 - RowSideLowerTolDeg)
                node.NodeClass = NodeClassification.RowEndOrSide;
            else if (angle <= 180.0 + RowSideUpperTolDeg)
                node.NodeClass = NodeClassification.RowSide;
            else if (angle <= 270.0 - RowCornerLowerTolDeg)
                node.NodeClass = node.NumEdges == 3 ? NodeClassification.RowSide : NodeClassification.RowSideOrCorner;
            else if (angle <= 270.0 + RowCornerUpperTolDeg)
                node.NodeClass = NodeClassification.RowCorner;
            else if (angle < 360.0 - RowReversalTolDeg)
                node.NodeClass = node.NumEdges > 2 ? NodeClassification.RowCorner : NodeClassification.RowCornerOrReversal;
            else
                node.NodeClass = NodeClassification.RowReversal;
        }

        public virtual void Draw()
        {
            if (PolyBrep != null)
                PolyBrep.Draw();
        }

        public virtual void Draw(int flag)
        {
            Draw();
        }

        /// <summary>Records a paved quad at the current pave level.</summary>
        public void AddQuad(IwPolyFace face)
        {
            quadFaces.Add(face);
            quadAgeMap[face] = CurrentPaveLevel;
        }

        /// <summary>Forgets a paved quad; a null or unrecorded face is ignored.</summary>
        public void RemoveQuad(IwPolyFace face)
        {
            if (face == null)
                return;
            quadAgeMap.Remove(face);
            quadFaces.RemoveElement(face);
        }

        /// <summary>True if the face was made by paving.</summary>
        public bool IsFaceProcessedQuad(IwPolyFace face)
        {
            return face != null && quadAgeMap.ContainsKey(face);
        }

        public void AddVertex(IwPolyVertex vertex)
        {
            AddVertex(vertex, CurrentPaveLevel, null);
        }

        /// <summary>
        /// Gives the vertex its age, an ordinal if it has none, and records the boundary angle in
        /// radians when one is given.
        /// </summary>
        public void AddVertex(IwPolyVertex vertex, int age, double? optAngleRad = null)
        {
            vertex.SetAge(age);
            if (!vertexOrdinal.ContainsKey(vertex))
                UpdateVertexOrdinal(vertex);
            if (optAngleRad.HasValue)
                vertexAngles[vertex] = optAngleRad.Value;
        }

        /// <summary>Gives the vertex the next ordinal, replacing any it had.</summary>
        public void UpdateVertexOrdinal(IwPolyVertex vertex)
        {
            vertexOrdinal[vertex] = m_iNextOrdinal++;
        }

        /// <summary>Copies the age of source onto target.</summary>
        protected void SetAge(IwPolyVertex source, IwPolyVertex target)
        {
            target.SetAge(source.GetAge());
        }

        /// <summary>Forgets the cached length of the edge.</summary>
        public void ClearBoundaryEdgeLength(IwPolyEdge edge)
        {
            boundaryEdgeLengthMap.Remove(edge);
        }

        /// <summary>The 3D length of the edge, cached on first use.</summary>
        public double GetBoundaryEdgeLength(IwPolyEdge edge)
        {
            double length;
            if (!boundaryEdgeLengthMap.TryGetValue(edge, out length))
            {
                length = GetPoint(edge.StartVertex).DistanceBetween(GetPoint(edge.EndVertex));
                boundaryEdgeLengthMap[edge] = length;
            }
            return length;
        }

        /// <summary>The cached 3D length of the boundary edge starting at the vertex.</summary>
        public double GetBoundaryEdgeLength(IwPolyVertex vertex)
        {
            return GetBoundaryEdgeLength(GetBoundaryEdge(vertex));
        }

        /// <summary>Sets the cached 3D length of the boundary edge starting at the vertex.</summary>
        public void SetBoundaryEdgeLength(IwPolyVertex vertex, double length)
        {
            boundaryEdgeLengthMap[GetBoundaryEdge(vertex)] = length;
        }

        /// <summary>The lamina edge starting at the vertex, else the first edge starting there.</summary>
        protected IwPolyEdge GetBoundaryEdge(IwPolyVertex vertex)
        {
            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
            vertex.GetStartingPolyEdges(edges);
            foreach (IwPolyEdge edge in edges)
            {
                if (edge.IsLamina())
                    return edge;
            }
            return vertex.EdgeList;
        }

        /// <summary>The size set at the vertex; without one, its boundary edge length.</summary>
        public double GetVertexSize(IwPolyVertex vertex)
        {
            double size;
            return vertexSizes.TryGetValue(vertex, out size) ? size : GetBoundaryEdgeLength(vertex);
        }

        /// <summary>Sets the size (wanted edge length) at the vertex.</summary>
        public void SetVertexSize(IwPolyVertex vertex, double size)
        {
            vertexSizes[vertex] = size;
        }

        /// <summary>The paving boundary of the faces, built for the given pave level, with its rows.</summary>
        protected IwPavingBoundary BuildPaveBoundary(IwTArray<IwPolyFace> faces, int paveLevel)
        {
            IwPavingBoundary boundary = new IwPavingBoundary(this, PolyBrep, faces, paveLevel);
            boundary.BuildRows(faces);
            return boundary;
        }

        /// <summary>
        /// Splits the face with a new edge from startVertex to endVertex. Returns false when the
        /// edge cannot be made (checked as in a flat face when is2DPlanar, else as in a non-planar
        /// one) or when an edge already joins the two vertices (the split would leave a two-sided
        /// face); newFace is the face split off by the new edge.
        /// </summary>
        protected bool SplitFaceBetweenVertices(IwPolyFace face, IwPolyVertex startVertex, IwPolyVertex endVertex,
            out IwPolyEdge newEdge, out IwPolyFace newFace, bool is2DPlanar)
        {
            newEdge = null;
            newFace = null;
            IwPolyEdge startEdge;
            IwPolyEdge endEdge;
            startVertex.FindPolyEdgeBetween(endVertex, out IwPolyEdge edgeBetween);
            if (edgeBetween != null)
                return false;
            if (is2DPlanar ? !face.CanMakeManifoldEdge(startVertex, endVertex, out startEdge, out endEdge)
                : !face.CanMakeManifoldEdgeNonPlanar(startVertex, endVertex, out startEdge, out endEdge))
                return false;
            IwPolyLoop newLoop;
            face.MakeManifoldEdgeAdvanced(face.PolyBrep, startEdge, endEdge, is2DPlanar, true, true, out newEdge, out newLoop, out newFace, false);
            return newEdge != null;
        }

        /// <summary>Debug builds check the topology pointers of PolyBrep (ValidatePointers asserts on a fault).</summary>
        [System.Diagnostics.Conditional("DEBUG")]
        protected void checkPF()
        {
            if (PolyBrep != null)
                PolyBrep.ValidatePointers();
        }

        /// <summary>Debug builds check the topology pointers of the face's poly brep.</summary>
        [System.Diagnostics.Conditional("DEBUG")]
        protected void checkPF(IwPolyFace face)
        {
            if (face != null && face.PolyBrep != null)
                face.PolyBrep.ValidatePointers();
        }

        /// <summary>
        /// Strips the loops from every face with more than five edges that is not yet in
        /// quadAgeMap. The stripped loops are then rebuilt: loops of four edges or fewer become
        /// separate faces, and all larger loops go into one new face, which is returned. Faces of
        /// five edges or fewer are stamped with paveLevel. The method returns null when there are
        /// no faces, or when nothing was stripped.
        /// </summary>
        public IwPolyFace BuildSinglePaveFaceFromLargeLoops(int paveLevel)
        {
            IwTArray<IwPolyFace> polyFaces = PolyBrep.GetPolyFaces();

            if (polyFaces.Size == 0)
            {
                return null;
            }

            IwTArray<IwPolyLoop> loopsMoved = new IwTArray<IwPolyLoop>();
            IwTArray<double> loopCounts = new IwTArray<double>();
            IwTArray<IwPolyLoop> polyLoopsArray = new IwTArray<IwPolyLoop>();
            foreach (IwPolyFace polyFace in polyFaces)
            {
                if (!quadAgeMap.ContainsKey(polyFace))
                {
                    if (polyFace.GetNumberOfPolyEdges() > 5)
                    {
                        polyFace.GetPolyLoops(polyLoopsArray);

                        foreach (var polyLoop in polyLoopsArray)
                        {
                            int numE = polyLoop.GetNumberOfPolyEdges();

                            polyFace.Remove(polyLoop);

                            loopsMoved.Add(polyLoop);

                            loopCounts.Add(numE);
                        }

                        // A face left with no loops is deleted so that no empty face stays in the
                        // brep.
                        if (polyFace.GetNumberOfLoops() == 0)
                        {
                            PolyBrep.DeletePolyFace(polyFace, false, true, true);
                        }
                    }
                    else
                    {
                        quadAgeMap.Add(polyFace, paveLevel);
                    }
                }
            }

            if (loopsMoved.Size == 0)
            {
                return null;
            }

            // This sorts by edge count and then reverses, so the loops are handled from largest to
            // smallest. For example, counts 4, 9, 6 become 9, 6, 4.
            loopsMoved.BubbleSortAscending(loopCounts);
            loopsMoved.ReverseArray();

            IwPolyRegion existingRegion = null;
            IwPolyShell existingShell = null;

            IwTArray<IwPolyRegion> polyRegions = new IwTArray<IwPolyRegion>();
            PolyBrep.GetPolyRegions(polyRegions);
            if (polyRegions.Size > 0)
            {
                // New faces join the first region and shell, when they exist. Otherwise they are
                // built with null ones.
                existingRegion = polyRegions[0];
                IwTArray<IwPolyShell> polyShells = new IwTArray<IwPolyShell>();
                existingRegion.GetPolyShells(polyShells);
                if (polyShells.Size > 0)
                {
                    existingShell = polyShells[0];
                }
            }

            // The remaining face is made even when every moved loop turns out to have four edges
            // or fewer. In that case it is returned with no loops.
            IwPolyFace remainingFace = new IwPolyFace(PolyBrep.Tolerance, PolyBrep, existingRegion, existingShell);

            foreach (IwPolyLoop loopToAdd in loopsMoved)
            {
                if (loopToAdd.GetNumberOfPolyEdges() <= 4)
                {
                    IwPolyFace quadFace = new IwPolyFace(PolyBrep.Tolerance, PolyBrep, existingRegion, existingShell);

                    quadFace.PostInsert(loopToAdd);

                    quadAgeMap.Add(quadFace, paveLevel);
                }
                else
                {
                    remainingFace.PostInsert(loopToAdd);
                }
            }

            return remainingFace;
        }

        /// <summary>Number of edges at the vertex.</summary>
        public int GetValence(IwPolyVertex vertex)
        {
            return vertex.ComputeValence();
        }

        /// <summary>
        /// Resets every vertex age of PolyBrep to its distance in edges from the boundary: vertices
        /// on lamina edges are 0, their neighbours 1, and so on.
        /// </summary>
        public void UpdateAges()
        {
            IwTArray<IwPolyVertex> vertices = new IwTArray<IwPolyVertex>();
            PolyBrep.GetPolyVertices(vertices);
            Queue<IwPolyVertex> front = new Queue<IwPolyVertex>();
            HashSet<IwPolyVertex> done = new HashSet<IwPolyVertex>();
            foreach (IwPolyVertex vertex in vertices)
            {
                if (vertex.IsLaminaVertex())
                {
                    vertex.SetAge(0);
                    done.Add(vertex);
                    front.Enqueue(vertex);
                }
            }
            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
            while (front.Count > 0)
            {
                IwPolyVertex vertex = front.Dequeue();
                int age = vertex.GetAge() + 1;
                vertex.GetPolyEdges(edges);
                foreach (IwPolyEdge edge in edges)
                {
                    IwPolyVertex other = edge.StartVertex == vertex ? edge.EndVertex : edge.StartVertex;
                    if (done.Add(other))
                    {
                        other.SetAge(age);
                        front.Enqueue(other);
                    }
                }
            }
        }

        /// <summary>Makes the ages at the two ends of the edge differ by at most one, lowering the older end.</summary>
        public void UpdateAges(IwPolyEdge edge)
        {
            int startAge = edge.StartVertex.GetAge();
            int endAge = edge.EndVertex.GetAge();
            if (endAge > startAge + 1)
                edge.EndVertex.SetAge(startAge + 1);
            else if (startAge > endAge + 1)
                edge.StartVertex.SetAge(endAge + 1);
        }
    }
}

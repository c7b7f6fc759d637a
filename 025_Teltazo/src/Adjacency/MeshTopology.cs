/*
 * Holds a set of 3D points with one integer array per point in an adjacency graph, plus optional
 * per-point data. Three constructors cover different combinations of that data, and each asserts
 * that the arrays it receives match the point count. ToString totals the adjacency entries.
 * Dispose releases the points, the graph with its inner arrays, the weights and the per-point
 * normal lists; Normals, AverageNormalVectorAtPoints and CreaseVertices are not touched by it.
 */
namespace Adjacency {
    using global::Teltazo.SolidsSharp.Core;
    
    internal sealed partial class MeshTopology : IwAObject {
        private IwTArray<IwVector3d> points;
        private IwTArray<IwVector3d> normals;
        /// <summary>
        /// One inner int array per point, in the same order as points, which every constructor
        /// asserts by comparing sizes.
        /// </summary>
        private IwTArray<IwTArray<int>> adjacencyGraph;
        private IwTArray<double> pointWeights;
        private IwTArray<IwTArray<IwVector3d>> normalVectorsAtPoints;
        private IwTArray<IwVector3d> averageNormalVectorAtPoints;
        private IwTArray<int> creaseVertices;
        
        /// <summary>
        /// Weights and normal-vector lists may be null, in which case their size checks are
        /// skipped; Normals and CreaseVertices stay null with this constructor.
        /// </summary>
        internal MeshTopology(IwTArray<IwVector3d> points, IwTArray<IwTArray<int>> adjacencyGraph, IwTArray<double> pointWeights, IwTArray<IwTArray<IwVector3d>> normalVectorsAtPoints) {
            Teltazo.SolidsSharp.Core.IwAssert.IsTrue((points.Size == adjacencyGraph.Size));
            if ((pointWeights != null)) {
                Teltazo.SolidsSharp.Core.IwAssert.IsTrue((points.Size == pointWeights.Size));
            }
            if ((normalVectorsAtPoints != null)) {
                Teltazo.SolidsSharp.Core.IwAssert.IsTrue((points.Size == normalVectorsAtPoints.Size));
            }
            this.Points = points;
            this.AdjacencyGraph = adjacencyGraph;
            this.PointWeights = pointWeights;
            this.NormalVectorsAtPoints = normalVectorsAtPoints;
        }
        
        /// <summary>
        /// Normals may be null, and creaseVertices is stored without any size check, so it can hold
        /// any number of entries.
        /// </summary>
        internal MeshTopology(IwTArray<IwVector3d> points, IwTArray<IwTArray<int>> adjacencyGraph, IwTArray<IwVector3d> normals, IwTArray<int> creaseVertices) {
            Teltazo.SolidsSharp.Core.IwAssert.IsTrue((points.Size == adjacencyGraph.Size));
            if ((normals != null)) {
                Teltazo.SolidsSharp.Core.IwAssert.IsTrue((points.Size == normals.Size));
            }
            this.Points = points;
            this.AdjacencyGraph = adjacencyGraph;
            this.Normals = normals;
            this.CreaseVertices = creaseVertices;
        }
        
        /// <summary>
        /// atx is called only after Points and AdjacencyGraph are assigned, so it runs with both
        /// already in place.
        /// </summary>
        internal MeshTopology(IwTArray<IwVector3d> points, IwTArray<IwTArray<int>> adjacencyGraph) {
            Teltazo.SolidsSharp.Core.IwAssert.IsTrue((points.Size == adjacencyGraph.Size));
            this.Points = points;
            this.AdjacencyGraph = adjacencyGraph;
            this.atx();
        }
        
        internal IwTArray<IwVector3d> Points {
            get {
                return this.points;
            }
            set {
                this.points = value;
            }
        }
        
        internal IwTArray<IwVector3d> Normals {
            get {
                return this.normals;
            }
            set {
                this.normals = value;
            }
        }
        
        internal IwTArray<IwTArray<int>> AdjacencyGraph {
            get {
                return this.adjacencyGraph;
            }
            set {
                this.adjacencyGraph = value;
            }
        }
        
        internal IwTArray<double> PointWeights {
            get {
                return this.pointWeights;
            }
            set {
                this.pointWeights = value;
            }
        }
        
        internal IwTArray<IwTArray<IwVector3d>> NormalVectorsAtPoints {
            get {
                return this.normalVectorsAtPoints;
            }
            set {
                this.normalVectorsAtPoints = value;
            }
        }
        
        internal IwTArray<IwVector3d> AverageNormalVectorAtPoints {
            get {
                return this.averageNormalVectorAtPoints;
            }
            set {
                this.averageNormalVectorAtPoints = value;
            }
        }
        
        internal IwTArray<int> CreaseVertices {
            get {
                return this.creaseVertices;
            }
            set {
                this.creaseVertices = value;
            }
        }
        
        public override string ToString() {
            System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
            int edgeCount = 0;
            // The edge count is the sum of all inner array sizes; for example, inner sizes 2, 3
            // and 1 give 6. After Dispose the graph is null, and this loop would then throw.
            foreach (IwTArray<int> adjacentNodes in this.AdjacencyGraph) {
                edgeCount += adjacentNodes.Size;
            }
            // Passes the point count, the graph's entry count and the summed edge count as the
            // three format arguments.
            stringBuilder.AppendFormat(EmbeddedResourceLoader.gt(60), this.Points.Size, this.AdjacencyGraph.Size, edgeCount);
            return stringBuilder.ToString();
        }
        
        /// <summary>
        /// Each field is null-checked before disposal and then set to null, so a partly built
        /// object, or a second call, skips the fields that are already gone.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if ((this.IsDisposed == false)) {
                if (disposing) {
                    if ((this.Points != null)) {
                        this.Points.Dispose();
                        this.Points = null;
                    }
                    if ((this.AdjacencyGraph != null)) {
                        // The inner arrays are disposed first, while the outer array still
                        // references them; disposing only the outer array would leave them
                        // unreleased.
                        this.AdjacencyGraph.DisposeContents<IwTArray<int>>();
                        this.AdjacencyGraph.Dispose();
                        this.AdjacencyGraph = null;
                    }
                    if ((this.PointWeights != null)) {
                        this.PointWeights.Dispose();
                        this.PointWeights = null;
                    }
                    if ((this.NormalVectorsAtPoints != null)) {
                        // Same two-level disposal as the adjacency graph: the inner vector arrays
                        // first, then the outer one.
                        this.NormalVectorsAtPoints.DisposeContents<IwTArray<IwVector3d>>();
                        this.NormalVectorsAtPoints.Dispose();
                        this.NormalVectorsAtPoints = null;
                    }
                }
                this.IsDisposed = true;
            }
        }
    }
}

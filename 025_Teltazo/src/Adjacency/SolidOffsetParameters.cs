/*
 * Collects the inputs of one operation in a single object: a polygon brep, a mesh, three
 * distances, per-vertex normals, a maximum edge length, two vertex sets and two flags. Spatial
 * trees and an edge classification are attached later through properties. The object owns the edge
 * and face trees, whose setters dispose the tree they replace; every other member is a plain
 * reference that is stored or swapped without cleanup.
 */
namespace Adjacency {
    using System.Collections.Generic;
    using Teltazo.SolidsSharp.Core;
    using Teltazo.SolidsSharp.Mesh;
    using Teltazo.SolidsSharp.Polygon;
    
    internal sealed class SolidOffsetParameters {
        private IwPolyBrep poly;
        private IwTree<IwPolyEdge> edgeTree;
        private double clearenceDistance;
        private double shellDistance;
        private double collapseDistance;
        private IwTree<IwPolyFace> faceTree;
        private Dictionary<IwPolyEdge, StageKind> edgeClassification;
        private IwMesh mesh;
        private Dictionary<IwPolyVertex, IwVector3d> vertexNormals;
        private double maximumEdgeLength;
        private HashSet<IwPolyVertex> creaseVertexHash;
        private HashSet<IwPolyVertex> laminaVertexHash;
        private bool triangulate;
        private bool notClosedSolid;
        
        /// <summary>
        /// The distances arrive in the order shell, clearance, collapse, and are assigned in a
        /// different order, so callers must follow the parameter list. Nothing is validated: null
        /// collections and negative or zero distances are stored as given. EdgeTree, FaceTree,
        /// EdgeClassification and Triangulate are left at null or false.
        /// </summary>
        internal SolidOffsetParameters(IwPolyBrep poly, IwMesh mesh, double shellDist, double clearDist, double collapseDist, bool notClosedSolid, Dictionary<IwPolyVertex, IwVector3d> vertexNormals, double maximumEdgeLength, HashSet<IwPolyVertex> creaseVertexHash, HashSet<IwPolyVertex> laminarVertexHash) {
            this.NotClosedSolid = notClosedSolid;
            this.CollapseDistance = collapseDist;
            this.ClearenceDistance = clearDist;
            this.ShellDistance = shellDist;
            this.Mesh = mesh;
            this.Poly = poly;
            this.VertexNormals = vertexNormals;
            this.MaximumEdgeLength = maximumEdgeLength;
            this.CreaseVertexHash = creaseVertexHash;
            this.LaminaVertexHash = laminarVertexHash;
        }
        
        internal IwPolyBrep Poly {
            get {
                return this.poly;
            }
            set {
                this.poly = value;
            }
        }
        
        /// <summary>
        /// Holds the clearDist argument as given by the constructor, with no range check.
        /// </summary>
        internal double ClearenceDistance {
            get {
                return this.clearenceDistance;
            }
            set {
                this.clearenceDistance = value;
            }
        }
        
        internal double ShellDistance {
            get {
                return this.shellDistance;
            }
            set {
                this.shellDistance = value;
            }
        }
        
        internal double CollapseDistance {
            get {
                return this.collapseDistance;
            }
            set {
                this.collapseDistance = value;
            }
        }
        
        /// <summary>
        /// Setting a new tree first disposes the current one, so code that still holds the old tree
        /// must not use it afterwards; assigning null disposes the current tree and leaves none.
        /// </summary>
        internal IwTree<IwPolyEdge> EdgeTree {
            get {
                return this.edgeTree;
            }
            set {
                if ((this.edgeTree != null)) {
                    this.edgeTree.Dispose();
                }
                this.edgeTree = value;
            }
        }
        
        /// <summary>
        /// Follows the same replace-and-dispose rule as EdgeTree.
        /// </summary>
        internal IwTree<IwPolyFace> FaceTree {
            get {
                return this.faceTree;
            }
            set {
                if ((this.faceTree != null)) {
                    this.faceTree.Dispose();
                }
                this.faceTree = value;
            }
        }
        
        /// <summary>
        /// Maps each edge object to a StageKind; replacing the dictionary does not dispose or clear
        /// the previous one.
        /// </summary>
        internal Dictionary<IwPolyEdge, StageKind> EdgeClassification {
            get {
                return this.edgeClassification;
            }
            set {
                this.edgeClassification = value;
            }
        }
        
        internal IwMesh Mesh {
            get {
                return this.mesh;
            }
            set {
                this.mesh = value;
            }
        }
        
        /// <summary>
        /// Looks up normals by vertex key; a vertex with no entry has no normal here.
        /// </summary>
        internal Dictionary<IwPolyVertex, IwVector3d> VertexNormals {
            get {
                return this.vertexNormals;
            }
            set {
                this.vertexNormals = value;
            }
        }
        
        internal double MaximumEdgeLength {
            get {
                return this.maximumEdgeLength;
            }
            set {
                this.maximumEdgeLength = value;
            }
        }
        
        /// <summary>
        /// The crease and lamina sets are held by reference, so changes the caller makes to them
        /// later are visible through these properties.
        /// </summary>
        internal HashSet<IwPolyVertex> CreaseVertexHash {
            get {
                return this.creaseVertexHash;
            }
            set {
                this.creaseVertexHash = value;
            }
        }
        
        internal HashSet<IwPolyVertex> LaminaVertexHash {
            get {
                return this.laminaVertexHash;
            }
            set {
                this.laminaVertexHash = value;
            }
        }
        
        /// <summary>
        /// Not set by the constructor, so it reads false until it is assigned.
        /// </summary>
        internal bool Triangulate {
            get {
                return this.triangulate;
            }
            set {
                this.triangulate = value;
            }
        }
        
        internal bool NotClosedSolid {
            get {
                return this.notClosedSolid;
            }
            set {
                this.notClosedSolid = value;
            }
        }
    }
}

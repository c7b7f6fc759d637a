/*
 * Gathers the faces of a shell and walks their bounds to collect the distinct faces, edges,
 * vertices and loops, both for counts and for callers that build solids. Shell.ResolveReferences
 * must run after the faces' own references are resolved, because the walk reads Face.Bounds,
 * FaceBound.Bound and the edge endpoints. ManifoldSolidBrep points to one outer shell and forwards
 * its topology queries to that shell.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Teltazo.SolidsSharp.StepFileReader
{   
     internal class Shell : TopologicalRepresentationItem
    {
        internal List<Face> CfsFaces { get; set; } = new();
        private List<long> _cfsFaceIds = new List<long>();

        /// <summary>
        /// The entity type can be overridden for other shell kinds; CLOSED_SHELL is only the
        /// default.
        /// </summary>
        internal Shell(long id, string entityType = "CLOSED_SHELL") : base(id, entityType) { }

        /// <summary>
        /// The caller's sets are added to, never cleared, so calls over several shells merge and
        /// remove duplicates. A null includedFaces takes every face, otherwise only members of that
        /// set are taken.
        /// </summary>
        internal void CollectTopology(
            HashSet<Face> faces,
            HashSet<EdgeCurve> edges,
            HashSet<Vertex> vertices,
            IReadOnlySet<Face>? includedFaces = null)
        {
            if (CfsFaces == null) return;

            var loops = new HashSet<Loop>();
            foreach (var face in CfsFaces)
            {
                // Because && binds tighter than ||, a face is skipped when it is null, or when a
                // filter exists and excludes it.
                if (face == null || includedFaces != null && !includedFaces.Contains(face))
                    continue;
                faces.Add(face);
                CollectTopologyFromFace(face, edges, vertices, loops);
            }
            // Only loops of the included faces are checked, because the loop set is local to this
            // call. A vertex loop without a vertex or geometry throws instead of being passed on
            // silently.
            foreach (var vertexLoop in loops.OfType<VertexLoop>())
            {
                if (vertexLoop.LoopVertex?.VertexGeometry == null)
                {
                    throw new InvalidDataException(
                        $"VERTEX_LOOP #{vertexLoop.Id} has an unresolved vertex or vertex geometry.");
                }
            }
        }
        
        internal void SetReferences(List<long> cfsFaceIds)
        {
            _cfsFaceIds = cfsFaceIds;
        }
        
        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            // Rebuilt from the stored ids; ids that are missing, or that are not a Face, are
            // skipped.
            CfsFaces.Clear();
            foreach (var faceId in _cfsFaceIds)
            {
                if (entityMap.TryGetValue(faceId, out var entity) && entity is Face face)
                {
                    CfsFaces.Add(face);
                }
            }
        }

        /// <summary>
        /// Counts every face, including any filtered out in CollectTopology. ShellCount is fixed at
        /// 1 because only this shell is walked.
        /// </summary>
        internal BRepTopologyInfo GetTopologyInfo()
        {
            var info = new BRepTopologyInfo();
            var allFaces = new HashSet<Face>();
            var allEdges = new HashSet<EdgeCurve>();
            var allVertices = new HashSet<Vertex>();
            var allLoops = new HashSet<Loop>();

            foreach (var face in CfsFaces)
            {
                allFaces.Add(face);
                CollectTopologyFromFace(face, allEdges, allVertices, allLoops);
            }

            info.FaceCount = allFaces.Count;
            info.EdgeCount = allEdges.Count;
            info.VertexCount = allVertices.Count;
            info.LoopCount = allLoops.Count;
            info.ShellCount = 1; // This shell

            return info;
        }

        private void CollectTopologyFromFace(Face face, HashSet<EdgeCurve> edges, 
            HashSet<Vertex> vertices, HashSet<Loop> loops)
        {
            // A bound with a null Bound adds nothing. A loop that is neither a vertex loop nor an
            // edge loop adds only to the loop count.
            if (face?.Bounds == null) return;

            foreach (var bound in face.Bounds)
            {
                if (bound?.Bound != null)
                {
                    loops.Add(bound.Bound);

                    // A vertex loop adds its vertex but no edges.
                    if (bound.Bound is VertexLoop vertexLoop)
                    {
                        if (vertexLoop.LoopVertex != null)
                        {
                            vertices.Add(vertexLoop.LoopVertex);
                        }
                        continue;
                    }

                    if (bound.Bound is EdgeLoop edgeLoop)
                    {
                        // Each edge adds itself and both endpoint vertices. Sets keep a vertex
                        // shared by several edges only once, for example 8 on a cube.
                        foreach (var orientedEdge in edgeLoop.EdgeList)
                        {
                            if (orientedEdge?.EdgeElement != null)
                            {
                                var edgeCurve = orientedEdge.EdgeElement;
                                edges.Add(edgeCurve);

                                if (edgeCurve.EdgeStart != null)
                                    vertices.Add(edgeCurve.EdgeStart);
                                if (edgeCurve.EdgeEnd != null)
                                    vertices.Add(edgeCurve.EdgeEnd);
                            }
                        }
                    }
                }
            }
        }

        internal override string ToDisplayString()
        {
            // Recomputed on every call by walking all faces, so the cost grows with shell size.
            var topInfo = GetTopologyInfo();
            return $"#'{Id}' {EntityType} '{Name}' - {topInfo}";
        }
    }
    
    internal class ManifoldSolidBrep : TopologicalRepresentationItem
    {
        /// <summary>
        /// Raw shell id until ResolveReferences. A missing id, or one that is not a Shell, leaves
        /// Outer null.
        /// </summary>
        private int _outerId;
        
        internal bool Orientation { get; set; }
        internal Shell Outer { get; set; }

        internal ManifoldSolidBrep(long id) : base(id, "MANIFOLD_SOLID_BREP") { }

        internal void SetReferences(int outerId)
        {
            _outerId = outerId;
        }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            if (entityMap.TryGetValue(_outerId, out var entity) && entity is Shell outerShell)
            {
                Outer = outerShell;
            }
        }

        /// <summary>
        /// With no Outer shell, the counts stay at their default values.
        /// </summary>
        internal BRepTopologyInfo GetTopologyInfo()
        {
            var info = new BRepTopologyInfo();
            
            if (Outer != null)
            {
                var allFaces = new HashSet<Face>();
                var allEdges = new HashSet<EdgeCurve>();
                var allVertices = new HashSet<Vertex>();
                
                CollectTopologyFromShell(Outer, allFaces, allEdges, allVertices);
                
                info.FaceCount = allFaces.Count;
                info.EdgeCount = allEdges.Count;
                info.VertexCount = allVertices.Count;
                info.ShellCount = 1;
            }
            
            return info;
        }

        /// <summary>
        /// Passes the face filter on to the shell. A null shell adds nothing.
        /// </summary>
        internal void CollectTopologyFromShell(Shell shell, HashSet<Face> faces,
            HashSet<EdgeCurve> edges, HashSet<Vertex> vertices,
            IReadOnlySet<Face>? includedFaces = null)
        {
            shell?.CollectTopology(faces, edges, vertices, includedFaces);
        }
        
        internal override string ToDisplayString()
        {
            // Walks the whole shell on every call to get these counts.
            var topInfo = GetTopologyInfo();
            return $"#'{Id}' MANIFOLD_SOLID_BREP '{Name}' - Faces: {topInfo.FaceCount}, Edges: {topInfo.EdgeCount}, Vertices: {topInfo.VertexCount}";
        }
    }
}

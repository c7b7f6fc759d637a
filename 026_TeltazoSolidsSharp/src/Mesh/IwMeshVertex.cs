/*
 * Wraps one vertex of an IwMesh as a handle, a mesh plus a vertex index, with a one-based UniqueId
 * and value equality like IwMeshFace. Face lookups go through the mesh's edge topology, which
 * GetFaces builds on demand. GetNormal and GetAdjacentVertices both start from GetFaces.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Mesh
{
    [Serializable]
    public class IwMeshVertex
        : IIdentifiable
    {
        private IwMesh mesh;
        private int index;

        public IwMeshVertex(IwMesh mesh, int index)
        {
            this.mesh = mesh;
            this.index = index;
        }

        public int UniqueId
        {
            get { return index + 1; }
            set { index = value - 1; }
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            IwMeshVertex f = obj as IwMeshVertex;
            if (f == null)
            {
                return false;
            }

            return f.UniqueId == this.UniqueId;
        }

        public override int GetHashCode()
        {
            return this.mesh.GetHashCode() ^ (this.index);
        }

        public static bool operator ==(IwMeshVertex a, IwMeshVertex b)
        {
            if (object.ReferenceEquals(a, b))
            {
                return true;
            }

            if ((object)a == null || (object)b == null)
            {
                return false;
            }

            return a.Equals(b);
        }

        public static bool operator !=(IwMeshVertex a, IwMeshVertex b)
        {
            return !(a == b);
        }

        /// <summary>
        /// Setting this writes the new point into the mesh's VertexPoints at this vertex's index.
        /// </summary>
        public IwVector3d Point
        {
            get { return mesh.VertexPoints[index]; }
            set { mesh.VertexPoints[index] = value; }
        }

        /// <summary>
        /// Adds the unit normals of the faces returned by GetFaces without weighting, then unitizes
        /// the sum; if the sum is zero, the result stays zero.
        /// </summary>
        public IwVector3d GetNormal()
        {
            var result = Core.IwVector3d.Zero;
            var faces = new IwTArray<IwMeshFace>();
            this.GetFaces(faces);
            foreach (var face in faces)
            {
                result += mesh.ComputeFaceNormal(face.Index);
            }
            result.UnitizeIfNonZero();
            return result;
        }

        public void GetFaces(IwTArray<IwMeshFace> result)
        {
            mesh.CreateEdgeTopology();

            result.ReSet();

            var edges = new IwTArray<int>();
            // One face is taken from each edge the mesh reports for this vertex, through that
            // edge's faceIndex.
            mesh.GetEdgeIndicesOfVertexIndex(this.index, edges);
            foreach (var e in edges)
            {
                var edge = mesh.MeshEdges[e];
                result.Add(new IwMeshFace(mesh, edge.faceIndex));
            }
        }

        /// <summary>
        /// Returns the vertices that share a face with this one, not only an edge, excluding this
        /// vertex and without repeats.
        /// </summary>
        public void GetAdjacentVertices(IwTArray<IwMeshVertex> result)
        {
            result.ReSet();

            var visited = new HashSet<IwMeshVertex>();
            visited.Add(this);

            var vertices = new IwTArray<IwMeshVertex>();  // intermediate working memory allocation
            var faces = new IwTArray<IwMeshFace>();
            this.GetFaces(faces);
            foreach (var face in faces)
            {
                face.GetVertices(vertices);
                foreach (var vertex in vertices)
                {
                    if (!visited.Contains(vertex))
                    {
                        visited.Add(vertex);
                        result.Add(vertex);
                    }
                }
            }
        }
    }
}

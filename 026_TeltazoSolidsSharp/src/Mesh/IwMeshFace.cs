/*
 * Wraps one face of an IwMesh as a small handle, a mesh plus a face index, and builds
 * neighbourhood queries on it. Vertex-based adjacency goes from the face to its corner vertices
 * (GetVertices), then to the faces around each vertex (IwMeshVertex.GetFaces), with hash sets
 * removing repeats. GetSurroundingFaceRings instead walks the edge topology through
 * radialEdgeIndex. The handle stores no geometry and reads the mesh's arrays on every call.
 * Equality and hashing let handles be kept in a HashSet<IwMeshFace>.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Mesh
{
    [Serializable]
    public class IwMeshFace
        : IwAObject, IIdentifiable
    {
        private IwMesh mesh;
        private int index;

        public IwMeshFace(IwMesh mesh, int index)
        {
            this.mesh = mesh;
            this.index = index;
        }

        /// <summary>
        /// UniqueId is one-based: face index 0 has UniqueId 1, and setting it moves the handle to
        /// index value - 1.
        /// </summary>
        public int UniqueId
        {
            get { return index + 1; }
            set { index = value - 1; }
        }

        public int Index
        {
            get { return index; }
        }

        /// <summary>
        /// Equals compares only UniqueId, that is, the face index; the mesh reference is not
        /// compared here.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null) 
            { 
                return false; 
            }

            IwMeshFace f = obj as IwMeshFace;
            if (f == null)
            {
                return false;
            }

            return f.UniqueId == this.UniqueId;
        }

        public override int GetHashCode()
        {
            // The hash combines the mesh's hash with the index, so handles to the same face of one
            // mesh hash alike.
            return this.mesh.GetHashCode() ^ (this.index);
        }

        public static bool operator ==(IwMeshFace a, IwMeshFace b)
        {
            if (object.ReferenceEquals(a, b))
            {
                return true;
            }

            if ((object)a == null || (object)b == null)
            {
                return false;
            }

            if (a.index == b.index && object.ReferenceEquals(a.mesh, b.mesh))
            {
                return true;
            }

            return a.Equals(b);
        }

        public static bool operator !=(IwMeshFace a, IwMeshFace b)
        {
            return !(a == b);
        }

        /// <summary>
        /// Reads the face's corner slots from FaceVertexStarts and FaceVertexCounts and wraps each
        /// corner's vertex index in a new IwMeshVertex, in corner order.
        /// </summary>
        public void GetVertices(IwTArray<IwMeshVertex> result)
        {
            result.ReSet();

            int start = mesh.FaceVertexStarts[this.index];
            int count = mesh.FaceVertexCounts[this.index];
            int end = start + count;

            for (int i = start; i < end; i++)
            {
                result.Add(new IwMeshVertex(this.mesh, mesh.FaceVertexIndicies[i]));
            }
        }

        /// <summary>
        /// Collects the faces that share at least one vertex with this face, not only an edge,
        /// skipping this face and any index in usedFaces. The visited set stops a face reached
        /// through several shared vertices from being added twice. usedFaces is read but never
        /// changed.
        /// </summary>
        public void GetAdjacentFacesNotUsed(IwTArray<IwMeshFace> result, HashSet<int> usedFaces)
        {
            result.ReSet();

            var visited = new HashSet<int>();
            visited.Add(this.Index);

            var vertices = new IwTArray<IwMeshVertex>();
            this.GetVertices(vertices);

            var faces = new IwTArray<IwMeshFace>();
            foreach (var vertex in vertices)
            {
                vertex.GetFaces(faces);
                foreach (var face in faces)
                {
                    if (visited.Contains(face.Index))
                    { 
                        continue; 
                    }

                    if (usedFaces.Contains(face.Index))
                    {
                        continue;
                    }
                                        
                    visited.Add(face.Index);
                    result.Add(face);
                }
            }
        }

        public void GetAdjacentFaces(IwTArray<IwMeshFace> result)
        {
            result.ReSet();

            var visited = new HashSet<IwMeshFace>();
            visited.Add(this);

            var vertices = new IwTArray<IwMeshVertex>();
            this.GetVertices(vertices);

            var faces = new IwTArray<IwMeshFace>();
            foreach (var vertex in vertices)
            {
                vertex.GetFaces(faces);
                foreach (var face in faces)
                {
                    if (!visited.Contains(face))
                    {
                        visited.Add(face);
                        result.Add(face);
                    }
                }
            }
        }

        /// <summary>
        /// Returns one ring of vertex-sharing neighbours around the input faces, without the input
        /// faces themselves. When maxAngle &gt; 0, a neighbour is kept only if its normal is within
        /// maxAngle degrees of the normal of the seed face that reached it.
        /// </summary>
        public static IwTArray<IwMeshFace> GetSurroundingFaces(IwTArray<IwMeshFace> faces, double maxAngle = 0)
        {
            var result = new IwTArray<IwMeshFace>();
            var used = new HashSet<int>();
            foreach (var face in faces)
            {
                used.Add(face.Index);
            }

            var temp = new IwTArray<IwMeshFace>();
            foreach (var face in faces)
            {
                face.GetAdjacentFacesNotUsed(temp, used);
                if (temp.Size == 0)
                {
                    continue;
                }
                var faceNormal = Core.IwVector3d.Zero;
                if (maxAngle > 0)
                {
                    faceNormal = face.mesh.ComputeFaceNormal(face.Index);
                }

                foreach (var extraFace in temp)
                {
                    // The used set grows as faces are accepted, so a face next to several seeds is
                    // added once. A face rejected on angle for one seed can still be accepted
                    // through a later seed whose normal is close enough.
                    if (used.Contains(extraFace.Index))
                    {
                        continue;
                    }
                    if (maxAngle > 0)
                    {
                        var newFaceNormal = extraFace.mesh.ComputeFaceNormal(extraFace.Index);
                        if (faceNormal.AngleBetweenInDegrees(newFaceNormal) >= maxAngle)
                        {
                            continue;
                        }
                    }

                    used.Add(extraFace.Index);
                    result.Add(extraFace);
                }                
            }

            return result;
        }

        /// <summary>
        /// Grows a selection ring by ring across shared edges. Ring 0 is the input faces without
        /// repeats, and each later ring holds the faces across an edge from the previous ring that
        /// are not yet taken. Returns null for empty input and stops early once a ring adds
        /// nothing. All faces are read from faces[0].mesh. For example, numRings = 2 on one face
        /// returns that face, its edge neighbours, then their edge neighbours.
        /// </summary>
        public static IwTArray<IwMeshFace> GetSurroundingFaceRings(IwTArray<IwMeshFace> faces, int numRings)
        {
            if (faces.Size == 0)
            {
                return null;
            }
            var mesh = faces[0].mesh;
            // The edge topology must exist before MeshEdges and GetEdgeIndicesOfFaceIndex are read
            // below.
            mesh.CreateEdgeTopology();

            var usedFaces = new IwTArray<bool>();          
            usedFaces.SetSizeExact(mesh.NumberOfFaces);
            var used = usedFaces.DataArray;

            var newFaces = new IwTArray<int>();
            var result = new IwTArray<IwMeshFace>();
            foreach (var face in faces)
            {
                if (!used[face.Index])
                {
                    result.Add(face);
                    used[face.Index] = true;
                    newFaces.Add(face.Index);
                }
            }

            var tempNewFaces = new IwTArray<int>();
            var faceEdges = new IwTArray<int>();
            var edges = new IwTArray<int>();
            var allEdges = mesh.MeshEdges.DataArray;

            for (var ring = 0; ring < numRings; ++ring)
            {

                if (newFaces.Size == 0)
                {
                    break;
                }
                tempNewFaces.ReSet();

                var size = newFaces.Size;
                var data = newFaces.DataArray;

                for (var i = 0; i < size; ++i)
                {
                    var face = data[i];

                    edges.ReSet();
                    mesh.GetEdgeIndicesOfFaceIndex(face, faceEdges);
                    var numSurroundingFaceEdges = faceEdges.Size;
                    var surroundingFaceEdges = faceEdges.DataArray;

                    for (var j = 0; j < numSurroundingFaceEdges; ++j)
                    {
                        var edgeIndex = surroundingFaceEdges[j];
                        // radialEdgeIndex points to the matching edge on the face across this
                        // edge; -1 means there is no such face. The neighbour is that edge's
                        // faceIndex.
                        var nextFace = allEdges[edgeIndex].radialEdgeIndex;
                        if (nextFace != -1)
                        {
                            var newFace = allEdges[nextFace].faceIndex;
                            if (!used[newFace])
                            {
                                used[newFace] = true;
                                result.Add(new IwMeshFace(mesh, newFace));
                                tempNewFaces.Add(newFace);
                            }
                        }
                    }
                }

                // Only the faces first reached in this ring seed the next ring.
                newFaces.ReSet();
                newFaces.Append(tempNewFaces);
            }

            return result;
        }

        /// <summary>
        /// Returns the input faces that have at least one vertex-sharing neighbour outside the
        /// input set, which is the border of the selection. The inner loop stops at the first
        /// outside neighbour, so a face is added at most once for each time it appears in faces.
        /// </summary>
        public static IwTArray<IwMeshFace> GetOuterFaces(IwTArray<IwMeshFace> faces)
        {
            var result = new IwTArray<IwMeshFace>();

            var all = new HashSet<IwMeshFace>();
            foreach (var face in faces)
            {
                all.Add(face);
            }

            var faces2 = new IwTArray<IwMeshFace>();
            foreach (var face in faces)
            {
                face.GetAdjacentFaces(faces2);
                foreach (var face2 in faces2)
                {
                    if (!all.Contains(face2))
                    {
                        result.Add(face);
                        break;
                    }
                }
            }

            return result;
        }
    }
}

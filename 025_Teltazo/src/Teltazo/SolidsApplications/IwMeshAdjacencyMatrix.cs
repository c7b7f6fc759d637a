using System;
using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using System.Threading.Tasks;
using Adjacency;

namespace Teltazo.SolidsApplications
{
    /// <summary>
    /// This class defines a graph adjacency matrix for all points in the Solids mesh.
    /// </summary>
    /// <remarks>
    /// <para/>
    /// <b>Notes :</b>
    /// <para>
    /// An Adjacency matrix contains a list of all points in a 3D mesh and the points that connect with those points.
    /// This information is useful when we wich to understand the structure of a mesh in terms of adjacent points, 
    /// for example so we can find boundaries within a mesh we are unsure of.
    /// </para> 
    /// </remarks>
    public class IwMeshAdjacencyMatrix :
        IwAObject
    {
        // FIELDS

        IwMesh _Mesh;
        IwTArray<int> _StartAdjVerts;
        IwTArray<int> _NumAdjVerts;
        IwTArray<VertexLink> _AdjVertLinks;

        /// <summary>
        /// Public constructor/
        /// </summary>
        public IwMeshAdjacencyMatrix()
            : base()
        {
            // empty  
        }

        #region internal indexed properties

        internal IwMesh Mesh
        {
            get
            {
                return _Mesh;
            }
            set
            {
                _Mesh = value;
                return;
            }
        }

        internal IwTArray<int> StartAdjVerts
        {
            get
            {
                return _StartAdjVerts;
            }
            set
            {
                _StartAdjVerts = value;
            }
        }

        internal IwTArray<int> NumAdjVerts
        {
            get
            {
                return _NumAdjVerts;
            }
            set
            {
                _NumAdjVerts = value;
            }
        }

        internal IwTArray<VertexLink> AdjVertLinks
        {
            get
            {
                return _AdjVertLinks;
            }
            set
            {
                _AdjVertLinks = value;
            }
        }

        #endregion internal indexed properties

        #region Methods

        #region Internal internal

        /// <summary>
        /// This method finds whether any vertex lists itself among its neighbours.
        /// </summary>
        /// <returns></returns>
        internal bool ValidateSelfAdjacency()
        {
            IwTArray<int> AdjacentIndices = new IwTArray<int>();
            IwTArray<float> AdjacentVertexDistances = new IwTArray<float>();

            // Returns true at the first vertex whose own index is among its neighbours. With
            // zero vertices it returns false.
            for (int vertex = 0; vertex < _StartAdjVerts.Size; vertex++)
            {
                // Both buffers are reset and refilled on each call, so one pair of arrays is
                // reused for every vertex.
                GetAdjacentIndicesAndWeights((int)vertex, AdjacentIndices, AdjacentVertexDistances);

                if (AdjacentIndices.DoesContainElement((int)vertex) == true)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Draw the adjacency matrix using the direction vector :
        /// </summary>
        /// <example>
        /// IwMeshAdjacencyMatrix adj = new IwMeshAdjacencyMatrix();
        /// adj.Draw();
        /// </example>
        public void Draw()
        {
            int vertCount = _StartAdjVerts.Size;
            for (int v0 = 0; v0 < vertCount; v0++)
            {
                IwVector3d p0 = this.Mesh.VertexPoints[v0];

                int startAdjVert = this._StartAdjVerts[v0];
                int nAdjacentVerts = this._NumAdjVerts[v0];

                // The colour changes per vertex, so the edges leaving each vertex are drawn in
                // their own colour.
                Gfx.ChangeCurrentColor();

                for (int v = 0; v < nAdjacentVerts; v++)
                {
                    var adjacentVertLink = this._AdjVertLinks[startAdjVert + v];

                    IwVector3d p1 = this.Mesh.VertexPoints[adjacentVertLink.VertexIndex];

                    // Each undirected edge is drawn once, from its lower-index end only, so the
                    // link in the other direction is skipped.
                    if (adjacentVertLink.VertexIndex > v0)
                    {
                        Gfx.DrawLine(p0, p1);
                    }
                }

            }
            Gfx.Show(false);
            return;
        }
        /// <summary>
        /// Draw your own representation of adjacency using your vertex coordinates and the direction vector :
        /// </summary>
        /// <param name="pnts"></param>
        /// <example>
        /// IwMeshAdjacencyMatrix adj = new IwMeshAdjacencyMatrix();
        /// IwTArray<IwVector3d> verts=IwTArray<IwVector3d>();
        /// verts.Add( IwVector3d(0,0,0) );
        /// verts.Add( IwVector3d(10,0,0) );
        /// verts.Add( IwVector3d(10,10,0) );
        /// verts.Add( IwVector3d(0,10,0) );
        /// adj.Draw( verts );
        /// </example>
        public void Draw(IwTArray<IwVector3d> pnts)
        {
            int vertCount = _StartAdjVerts.Size;
            for (int v0 = 0; v0 < vertCount; v0++)
            {
                IwVector3d p0 = pnts[v0];

                int startAdjVert = this._StartAdjVerts[v0];
                int nAdjacentVerts = this._NumAdjVerts[v0];

                Gfx.ChangeCurrentColor();
                for (int v = 0; v < nAdjacentVerts; v++)
                {
                    // Unlike the overload that takes no points, this one draws every link, so an
                    // edge stored in both directions is drawn twice.
                    var adjacentVertLink = this._AdjVertLinks[startAdjVert + v];

                    // The points are indexed by vertex index, so pnts must hold at least as many
                    // entries as the mesh has vertices.
                    IwVector3d p1 = pnts[adjacentVertLink.VertexIndex];

                    Gfx.DrawLine(p0, p1);
                }

            }
            Gfx.Show(false);
            return;
        }

        #endregion Internal internal

        #region Internal

        /// <summary>
        /// Function used for commenting mostly but we could split the distance from the vertex in the _AdjVertLinks array instead of this method.
        /// </summary>
        /// <param name="adjacentIndices"></param>
        /// <param name="adjacentVertexDistances"></param>
        /// <param name="vertexIndex">The vertex whose adjacent indices and distances from vertex we're interested in</param>
        internal void GetAdjacentIndicesAndWeights(
            int vertexIndex,
            IwTArray<int> adjacentIndices,
            IwTArray<float> adjacentVertexDistances)
        {
            // The output arrays are cleared first, so callers get only this vertex's links, in
            // slot order.
            adjacentIndices.ReSet();
            adjacentVertexDistances.ReSet(); 
           
            int si = _StartAdjVerts[vertexIndex];
            // n is one past the vertex's last slot, e.g. start 2 with count 1 covers slot 2 only.
            int n = si + _NumAdjVerts[vertexIndex];
            for (int i = si; i < n; i++)
            {
                VertexLink adjVertLink = _AdjVertLinks[i];
                adjacentIndices.Add(adjVertLink.VertexIndex);
                adjacentVertexDistances.Add(adjVertLink.Weight);
            }
            return;
        }
        /// <summary>
        /// Function used for commenting mostly but we could split the distance from the vertex in the _AdjVertLinks array instead of this method.
        /// </summary>
        /// <param name="adjacentVertLinks">All the VertexLinks for the vectorIndex Passed in.</param>
        /// <param name="vertexIndex">The vertex whose adjacent indices and distances from vertex we're interested in</param>
        internal void GetAdjacentLinks(
            int vertexIndex,
            IwTArray<VertexLink> adjacentVertLinks)
        {
            adjacentVertLinks.ReSet();
            int si = _StartAdjVerts[vertexIndex];
            int n = si + _NumAdjVerts[vertexIndex];
            for (int i = si; i < n; i++)
            {
                VertexLink adjVertLink = _AdjVertLinks[i];
                adjacentVertLinks.Add(adjVertLink);
            }
            return;
        }

        /// <summary>
        /// Returns the first link from vertexIndex to adjVertIndex and its absolute slot in
        /// AdjVertLinks, which can be passed straight to SetLink.
        /// </summary>
        internal VertexLink FindLink(
            int vertexIndex,
            int adjVertIndex,
            out int adjVertLinkIndex)
        {
            int si = _StartAdjVerts[vertexIndex];
            int n = si + _NumAdjVerts[vertexIndex];
            for (int i = si; i < n; i++)
            {
                VertexLink adjVertLink = _AdjVertLinks[i];

                if (adjVertLink.VertexIndex == adjVertIndex)
                {
                    adjVertLinkIndex = i;
                    return adjVertLink;
                }
            }

            // When no link matches, it raises an invalid-argument error; the index -1 and slot 0
            // after it are reached only if that call returns.
            IwAssert.Throw(IwThrowExceptions.kInvalidArgument);
            adjVertLinkIndex = -1;
            return _AdjVertLinks[0];
        }

        /// <summary>
        /// The slot is replaced whole; the caller must keep each vertex's links within its own
        /// start/count range for the table to stay consistent.
        /// </summary>
        internal void SetLink(ref VertexLink adjVertLink, int adjVertLinkIndex)
        {

            if ((adjVertLinkIndex < 0) || (adjVertLinkIndex >= _AdjVertLinks.Size))
            {
                IwAssert.Throw(IwThrowExceptions.kInvalidArgument);

            }

            _AdjVertLinks[adjVertLinkIndex] = adjVertLink;

            return;
        }


        #endregion
        #region Dispose
        /// <summary>
        /// Implementation of Dispose(bool disposing). Dispose of any objects.
        /// </summary>
        /// <param name="disposing"></param>
        /// <remarks>For use only by the .Net Garbage Collector</remarks>
        protected override void Dispose(bool disposing)
        {
            // Disposing twice does nothing to the arrays, and they are disposed only when
            // disposing is true. The mesh is not disposed here because it is only referenced by
            // the matrix.
            if (IsDisposed == false)
            {
                if (disposing == true)
                {
                    if (_StartAdjVerts != null)
                    {
                        _StartAdjVerts.Dispose();
                        _StartAdjVerts = null;
                    }
                    if (_NumAdjVerts != null)
                    {
                        _NumAdjVerts.Dispose();
                        _NumAdjVerts = null;
                    }
                    if (_AdjVertLinks != null)
                    {
                        _AdjVertLinks.Dispose();
                        _AdjVertLinks = null;
                    }
                }
            }
            // The base class is called on every path so its own disposal state is handled.
            base.Dispose(disposing);
        }
        #endregion Dispose
        #endregion Methods

        #region

        /// <summary>
        /// A static constructor that creates a matrix of indices of all the vertices that are adjacent to 
        /// a vertex in parallel.
        /// </summary>
        /// <param name="mesh"></param>
        /// <returns></returns>
        internal static IwMeshAdjacencyMatrix CreateFromMesh(IwMesh mesh)
        {
            // Create the adjacency matrix :
            IwMeshAdjacencyMatrix adjacency = new IwMeshAdjacencyMatrix();
            adjacency.Mesh = mesh;

            adjacency.NumAdjVerts = new IwTArray<int>();
            adjacency.NumAdjVerts.SetSize(mesh.NumberOfVertices);

            adjacency.StartAdjVerts = new IwTArray<int>();
            adjacency.StartAdjVerts.SetSize(mesh.NumberOfVertices);

            int vertCount = mesh.NumberOfVertices;

            int processorCount = Environment.ProcessorCount;

            // Each worker gets a contiguous block of vertex indices of about vertCount /
            // ProcessorCount; both Max(1, ...) guards keep the range and chunk size non-zero, e.g.
            // 3 vertices on 8 cores gives chunk size 1.
            var range = System.Collections.Concurrent.Partitioner.Create(0, Math.Max(1, vertCount), Math.Max(1, vertCount / processorCount));

            // First pass counts links per vertex so that every vertex gets a fixed slot range
            // before any link is written. Each worker writes only the counts of its own vertices,
            // so no locking is needed.
            ParallelLoopResult result = System.Threading.Tasks.Parallel.ForEach
            (range, (x, state) =>
            {
                for (int v0 = x.Item1; v0 < x.Item2; v0++)
                {
                    int adjCount = 0;

                    foreach (var f in mesh.TriFaceIndexes)
                    {

                        if (!f.FaceIndices.DoesContainElement((int)v0))
                        {
                            continue;
                        }
                        // A vertex in the first corner of a face gets links to both other corners;
                        // a vertex in the second or third corner gets a link back to the first
                        // corner only. This count must match the fill pass exactly.
                        if (f.FaceIndices[0] == v0)
                        {
                            adjCount += 2;
                        }
                        else
                        {
                            adjCount++;
                        }
                    }

                    adjacency.NumAdjVerts[(int)v0] = adjCount;
                }
                return;
            }
                );

            // Exclusive prefix sum of the counts gives each vertex its first slot, e.g. counts
            // {2,1,3} give starts {0,2,3}. This runs serially because each entry depends on the
            // one before.
            adjacency.StartAdjVerts[0] = 0;
            for (int v0 = 1; v0 < vertCount; v0++)
            {
                adjacency.StartAdjVerts[v0] = adjacency.StartAdjVerts[v0 - 1] + adjacency.NumAdjVerts[v0 - 1];
            }
            // Total slots are the last start plus the last count, e.g. 3 + 3 = 6 for the example
            // above. This reads the last element, so the mesh is expected to have at least one
            // vertex.
            int totalSize = adjacency.StartAdjVerts.LastElement + adjacency.NumAdjVerts.LastElement;

            // Resize this array once before we start messing with it :
            adjacency.AdjVertLinks = new IwTArray<VertexLink>();
            // The links array is sized once so that parallel workers write into disjoint,
            // pre-existing slots and never grow the array concurrently.
            adjacency.AdjVertLinks.SetSizeExact(totalSize);

            // Fill the matrix :

            result = System.Threading.Tasks.Parallel.ForEach
           (range, (x, state) =>
            {
                for (int v0 = x.Item1; v0 < x.Item2; v0++)
            {
                int adjCount = 0;

                foreach (var f in mesh.TriFaceIndexes)
                {
                        IwVector3d p1 = mesh.VertexPoints[f.FaceIndices[0]];
                        IwVector3d p2 = mesh.VertexPoints[f.FaceIndices[1]];
                        IwVector3d p3 = mesh.VertexPoints[f.FaceIndices[2]];

                        // Only the corner matching v0 writes links, and a face without v0 writes
                        // nothing, so adjCount advances exactly as counted.
                        if (f.FaceIndices[0] == v0)
                        {
                            // Each weight is the float-cast distance between the two corner points
                            // of that edge.
                            adjacency.AdjVertLinks[adjacency.StartAdjVerts[v0] + adjCount] = new VertexLink(f.FaceIndices[1], (float)p1.DistanceTo(p2));
                            adjCount++;
                            adjacency.AdjVertLinks[adjacency.StartAdjVerts[v0] + adjCount] = new VertexLink(f.FaceIndices[2], (float)p1.DistanceTo(p3));
                            adjCount++;
                        }
                        else
                        {
                            if (f.FaceIndices[1] == v0)
                            {
                                adjacency.AdjVertLinks[adjacency.StartAdjVerts[v0] + adjCount] = new VertexLink(f.FaceIndices[0], (float)p2.DistanceTo(p1));
                                adjCount++;
                            }
                            else if (f.FaceIndices[2] == v0)
                            {
                                adjacency.AdjVertLinks[adjacency.StartAdjVerts[v0] + adjCount] = new VertexLink(f.FaceIndices[0], (float)p3.DistanceTo(p1));
                                adjCount++;
                            }
                        }
                    }
                    #region Assertion

                    // Checks that the fill pass wrote exactly the number of slots reserved in the
                    // counting pass for this vertex.
                    IwAssert.InternalAssert(adjCount == adjacency.NumAdjVerts[v0]);

                    #endregion Assertion
                }
            }
            
                );
            return adjacency;
        }

        #endregion
    }
}

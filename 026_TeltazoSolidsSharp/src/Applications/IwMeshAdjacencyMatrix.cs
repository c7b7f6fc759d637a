/*
 * Builds and queries a compressed vertex-to-vertex adjacency table for a mesh. Counts per vertex
 * live in NumAdjVerts, running offsets in StartAdjVerts and all links in one flat AdjVertLinks
 * array. Vertex v's links are the NumAdjVerts[v] entries starting at
 * AdjVertLinks[StartAdjVerts[v]], and every query method reads that slice. The factory fills the
 * table in two parallel passes with a sequential prefix sum between them. The first pass counts
 * neighbours and sets boundary flags, and the second writes a LinkVV for each neighbour into the
 * vertex's slice.
 */
using System;
using System.Collections.Concurrent;   // For Partitioner
using System.Threading.Tasks;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;

namespace Teltazo.SolidsSharp.Applications
{

    /// <summary>
    /// One link from a vertex to the neighbour vertId, with a float weight and two (rot,
    /// translate_u, translate_v) triples of shorts. Shift and SetShift select a triple by index.
    /// </summary>
    internal struct LinkVV
    {
        internal int vertId;
        internal short rot0, translate_u0, translate_v0;
        internal short rot1, translate_u1, translate_v1;
        internal float weight;

        /// <summary>
        /// Both constructors set the same rot and translate defaults; this one fixes the weight at
        /// 1.
        /// </summary>
        internal LinkVV(int vertexId)
        {
            vertId = vertexId;
            weight = 1.0f;

            rot0 = rot1 = 2;
            translate_u0 = translate_v0 = 7;
            translate_u1 = translate_v1 = 7;
        }

        internal LinkVV(int vertexId, float weightIn)
        {
            vertId = vertexId;
            weight = weightIn;

            rot0 = rot1 = 2;
            translate_u0 = translate_v0 = 7;
            translate_u1 = translate_v1 = 7;
        }

        public override string ToString()
        {
            var str = new System.Text.StringBuilder();
            str.AppendFormat("Link V={0}, weight={1}, ({2},{3},{4}) - ({5},{6},{7})",
             vertId, weight, rot0, translate_u0, translate_v0, rot1, translate_u1, translate_v1);

            return str.ToString();
        }

        internal IwIntVector2d Shift(int index)
        {
            // Index 0 selects the first pair; any other index selects the second.
            if (index == 0)
                return new IwIntVector2d(translate_u0, translate_v0);
            else
                return new IwIntVector2d(translate_u1, translate_v1);
        }

        internal void SetShift(int index, IwIntVector2d shift)
        {
            if (index == 0)
            {
                // The components are cast to short, so shift values must fit in the short range.
                translate_u0 = (short)shift.x;
                translate_v0 = (short)shift.y;
            }
            else
            {
                translate_u1 = (short)shift.x;
                translate_v1 = (short)shift.y;
            }
        }
    }

    internal class IwMeshAdjacencyMatrix : IwAObject
    {
        internal IwMesh Mesh { get; set; }

        /// <summary>
        /// StartAdjVerts[v] is the offset of vertex v's first link in AdjVertLinks, and
        /// NumAdjVerts[v] is its link count.
        /// </summary>
        internal IwTArray<int> StartAdjVerts { get; set; }
        internal IwTArray<int> NumAdjVerts { get; set; }
        internal IwTArray<LinkVV> AdjVertLinks { get; set; }

        /// <summary>
        /// True for vertices on an open fan (a mesh boundary); null for levels built without faces.
        /// </summary>
        internal IwTArray<bool> BoundaryFlags { get; set; }

        internal bool IsBoundaryIndex(int vertex)
        {
            // A matrix without flags reports every vertex as interior.
            return BoundaryFlags != null && BoundaryFlags[vertex];
        }

        internal int GetValencyForIndex(int vertex)
        {
            return NumAdjVerts[vertex];
        }

        /// <summary>
        /// The vertex linked at position k of the vertex's list, or -1 past its end.
        /// </summary>
        internal int GetIndexForNeighbor(int vertex, int k)
        {
            // k is expected to be non-negative; indices at or past the count return -1 instead of
            // reading the next vertex's links.
            return k < NumAdjVerts[vertex] ? AdjVertLinks[StartAdjVerts[vertex] + k].vertId : -1;
        }

        /// <summary>
        /// The first two linked vertices; int.MinValue marks a missing one.
        /// </summary>
        internal IwIntVector2d GetNeighborsOfIndex(int vertex)
        {
            // For example, a vertex whose only neighbour is 7 yields (7, int.MinValue).
            int n = NumAdjVerts[vertex], start = StartAdjVerts[vertex];
            return new IwIntVector2d(n > 0 ? AdjVertLinks[start].vertId : int.MinValue,
                                     n > 1 ? AdjVertLinks[start + 1].vertId : int.MinValue);
        }

        // Validate that all links have valid links back to an original vertex

        internal bool HasBadAdjacency()
        {
            // The scratch arrays are reused for every vertex, because GetLinksAndWeights clears
            // them before filling them.
            var linkedVerts = new IwTArray<int>();
            var weights = new IwTArray<float>();

            for (var i = 0; i < StartAdjVerts.Size; i++)
            {
                GetLinksAndWeights(i, linkedVerts, weights);
                // Returns true as soon as a vertex's own list contains itself, and false only
                // when no list does.
                if (linkedVerts.DoesContainElement(i))
                {
                    return true;
                }
            }

            return false;
        }

        internal void Draw()
        {
            for (var i = 0; i < StartAdjVerts.Size; i++)
            {
                // Vertex positions come from the mesh, indexed by the same vertex numbers as the
                // table.
                var ii = this.Mesh.VertexPoints[i];

                var currIndex = StartAdjVerts[i];
                var nL = NumAdjVerts[i];

                Gfx.ChangeCurrentColor();
                for (var j = 0; j < nL; j++)
                {
                    var link = AdjVertLinks[currIndex + j];

                    var iii = this.Mesh.VertexPoints[link.vertId];

                    // A line is drawn only toward a larger index, so a pair listed in both
                    // vertices' lists is drawn once.
                    if (link.vertId > i)
                    {
                        Gfx.DrawLine(ii, iii);
                    }
                }
            }

            Gfx.Show(false);
        }

        /// <summary>
        /// Same walk as Draw(), but positions come from pnts, which needs an entry for every vertex
        /// index; every listed link is drawn, so a pair in both lists is drawn twice.
        /// </summary>
        internal void Draw(IwTArray<IwVector3d> pnts)
        {
            for (var i = 0; i < StartAdjVerts.Size; i++)
            {
                var ii = pnts[i];

                var currIndex = StartAdjVerts[i];
                var nL = NumAdjVerts[i];

                Gfx.ChangeCurrentColor();
                for (var j = 0; j < nL; j++)
                {
                    var link = AdjVertLinks[currIndex + j];

                    var iii = pnts[link.vertId];

                    Gfx.DrawLine(ii, iii);
                }
            }

            Gfx.Show(false);
        }

        /// <summary>
        /// Both outputs are cleared first and then filled in stored order, so links[i] and
        /// weights[i] describe the same link.
        /// </summary>
        internal void GetLinksAndWeights(int vertex, IwTArray<int> links, IwTArray<float> weights)
        {
            links.ReSet();
            weights.ReSet();

            var currIndex = StartAdjVerts[vertex];
            var nL = currIndex + NumAdjVerts[vertex];

            for (var i = currIndex; i < nL; i++)
            {
                var link = AdjVertLinks[i];
                links.Add(link.vertId);
                weights.Add(link.weight);
            }
        }

        internal void GetVertexLinksVV(int vertex, IwTArray<LinkVV> links)
        {
            links.ReSet();

            var currIndex = StartAdjVerts[vertex];
            var nL = currIndex + NumAdjVerts[vertex];

            for (var i = currIndex; i < nL; i++)
            {
                var link = AdjVertLinks[i];
                links.Add(link);
            }
        }

        /// <summary>
        /// Searches vertex1's slice linearly for vertex2 and returns the link with its flat index
        /// in AdjVertLinks, which SetAdjacency accepts. If no link matches, it raises InvalidData;
        /// the lines after that give foundIndex -1 and the first stored link.
        /// </summary>
        internal LinkVV SearchAdjacency(int vertex1, int vertex2, out int foundIndex)
        {
            var currIndex = StartAdjVerts[vertex1];
            var nL = currIndex + NumAdjVerts[vertex1];

            for (var i = currIndex; i < nL; i++)
            {
                var link = AdjVertLinks[i];
                if (link.vertId == vertex2)
                {
                    foundIndex = i;
                    return link;
                }
            }

            IwAssert.Throw(IwThrowExceptions.InvalidData);
            foundIndex = -1;
            var invalidRetVal = AdjVertLinks[0];

            return invalidRetVal;
        }

        internal void SetAdjacency(ref LinkVV link, int foundIndex)
        {
            // foundIndex is a flat index into AdjVertLinks, as returned by SearchAdjacency.
            if (foundIndex < 0 || foundIndex > AdjVertLinks.Size)
            {
                IwAssert.Throw(IwThrowExceptions.InvalidData);
            }

            AdjVertLinks[foundIndex] = link;
        }

        protected override void Dispose(bool disposing)
        {
            // The three index arrays are disposed and cleared once; Mesh is not disposed here.
            if (!IsDisposed)
            {
                if (disposing)
                {
                    if (StartAdjVerts != null)
                    {
                        StartAdjVerts.Dispose();
                        StartAdjVerts = null;
                    }

                    if (NumAdjVerts != null)
                    {
                        NumAdjVerts.Dispose();
                        NumAdjVerts = null;
                    }

                    if (AdjVertLinks != null)
                    {
                        AdjVertLinks.Dispose();
                        AdjVertLinks = null;
                    }
                }
            }

            base.Dispose(disposing);
        }

        // This produces a matrix of connectivity on the vertices in the mesh.  

        internal static IwMeshAdjacencyMatrix CreateAdjacencyMatrixUniform(IwMesh mesh)
        {
            // The matrix keeps a reference to the mesh, and vertex i of the table is vertex index
            // i of the mesh.
            var adj = new IwMeshAdjacencyMatrix();

            adj.Mesh = mesh;

            adj.NumAdjVerts = new IwTArray<int>();
            adj.NumAdjVerts.SetSize(mesh.NumberOfVertices);

            adj.StartAdjVerts = new IwTArray<int>();
            adj.StartAdjVerts.SetSize(mesh.NumberOfVertices);

            adj.BoundaryFlags = new IwTArray<bool>();
            adj.BoundaryFlags.SetSize(mesh.NumberOfVertices);

            var numVertices = mesh.NumberOfVertices;

            // Step one, compute the number of connected vertices for each vertex

            var processorCount = Environment.ProcessorCount;
            // Splits [0, numVertices) into ranges of about numVertices / ProcessorCount; for
            // example, 1000 vertices on 8 processors gives ranges of 125. The Max(1, ...) keeps
            // the range size at least 1, as Partitioner.Create requires.
            var rangePartitioner = Partitioner.Create(0, Math.Max(1, numVertices), 
                                                      Math.Max(1, numVertices / processorCount));

            Parallel.ForEach(rangePartitioner, (range, loopState) =>
            {
                // Each range gets its own scratch arrays and writes only its own indices i, so the
                // parallel bodies share no writes.
                var (nStart, nEnd) = range;
                var adjVerts = new IwTArray<int>();
                var vertEdges = new IwTArray<int>();
                for (var i = nStart; i < nEnd; i++)
                {
                    mesh.GetAdjacentVertexIndices(i, adjVerts);
                    adj.NumAdjVerts[i] = adjVerts.Size;

                    // An open fan has one more neighbour than outgoing edges.
                    mesh.GetEdgeIndicesOfVertexIndex(i, vertEdges);
                    // For example, an interior vertex with 6 neighbours and 6 edges is not a
                    // boundary vertex, while one with 4 neighbours and 3 edges is.
                    adj.BoundaryFlags[i] = adjVerts.Size != vertEdges.Size;
                }
            });
            
            // Step two:  compute running totals of connected vertices - we'll need 
            //  that when we set up the actual adjacency matrix

            adj.StartAdjVerts[0] = 0;
            // Prefix sum over the counts, run sequentially after the first parallel pass has
            // finished; for example, counts [3, 5, 4] give starts [0, 3, 8].
            for (var i = 1; i < numVertices; i++)
            {
                adj.StartAdjVerts[i] = adj.StartAdjVerts[i - 1] + adj.NumAdjVerts[i - 1];
            }

            // The total is the last start plus the last count; in the example above, 8 + 4 = 12
            // links.
            var numAdjTotal = adj.StartAdjVerts.LastElement + adj.NumAdjVerts.LastElement;

            // Step three: Allocate all the links.

            adj.AdjVertLinks = new IwTArray<LinkVV>();
            adj.AdjVertLinks.SetSizeExact(numAdjTotal);

            // Step four: Actually find the adjacent vertices, this time storing away all the
            //  connections.

            Parallel.ForEach(rangePartitioner, (range, loopState) =>
            {
                var (nStart, nEnd) = range;
                var adjVerts = new IwTArray<int>();

                for (var i = nStart; i < nEnd; i++)
                {
                    // Neighbours are queried again instead of being stored in the first pass. The
                    // query must return the same count as before, or writes would spill into the
                    // next vertex's slice; with equal counts, each range writes only its own
                    // slices.
                    mesh.GetAdjacentVertexIndices(i, adjVerts);

                    var index = adj.StartAdjVerts[i];
                    for (var j = 0; j < adjVerts.Size; j++)
                    {
                        // Each link gets the default weight 1 and the default rot and translate
                        // values.
                        adj.AdjVertLinks[index++] = new LinkVV(adjVerts[j]);
                    }
                }
            });

            return adj;
        }
    }
}

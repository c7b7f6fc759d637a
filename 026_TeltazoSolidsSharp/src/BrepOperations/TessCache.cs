/*
 * Declares per-vertex valence records, each holding a vertex's valence and its distance from the
 * boundary, and a dictionary keyed by poly vertex that holds them.
 */
using System.Collections.Generic;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.BrepOperations
{
    sealed class VertexValenceMap : Dictionary<IwPolyVertex, VertexValence>
    {
    }

    /// <summary>
    /// Values are fixed at construction, because every setter is private.
    /// </summary>
    sealed class VertexValence
    {
        public VertexValence(IwPolyVertex vertex, int valence, int distanceFromBoundary)
        {
            Vertex = vertex;
            Valence = valence;
            DistanceFromBoundary = distanceFromBoundary;
        }

        public IwPolyVertex Vertex { get; private set; }

        public int Valence { get; private set; }

        public int DistanceFromBoundary { get; private set; }
    }

}

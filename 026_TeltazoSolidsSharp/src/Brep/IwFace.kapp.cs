namespace Teltazo.SolidsSharp.Brep
{

  using System.Collections.Generic;

  using Teltazo.SolidsSharp.Core;

  public partial class IwFace
  {
    /// <summary>
    /// Fills rAdjacentFaces (reset first) with the other faces next to this one, each once:
    /// with bIncludeVertexNeighbors the faces that share a vertex with it, else those that
    /// share an edge.
    /// </summary>
    public void GetAdjacentFaces(bool bIncludeVertexNeighbors, IwTArray<IwFace> rAdjacentFaces)
    {
      rAdjacentFaces.ReSet();
      HashSet<IwFace> found = new HashSet<IwFace> { this };
      IwTArray<IwFace> candidates = new IwTArray<IwFace>();
      if (bIncludeVertexNeighbors)
      {
        IwTArray<IwVertex> vertices = new IwTArray<IwVertex>();
        GetVertices(vertices);
        foreach (IwVertex vertex in vertices)
        {
          vertex.GetFaces(candidates);
          foreach (IwFace face in candidates)
          {
            if (found.Add(face))
              rAdjacentFaces.Add(face);
          }
        }
      }
      else
      {
        IwTArray<IwEdge> edges = new IwTArray<IwEdge>();
        GetEdges(edges);
        foreach (IwEdge edge in edges)
        {
          edge.GetFaces(candidates);
          foreach (IwFace face in candidates)
          {
            if (found.Add(face))
              rAdjacentFaces.Add(face);
          }
        }
      }
    }
  }
}

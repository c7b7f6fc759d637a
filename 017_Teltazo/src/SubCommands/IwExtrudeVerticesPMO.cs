using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands
{
  /// <summary>
  /// Extrudes new wire edges on the selected vertices. This requires that we make changes to the move vertices op's deformation and drag points.
  /// </summary>
  [Serializable, PersistedContractAttribute("psiw.subcommands.iwextrudeverticespmo", 1)]
  public class IwExtrudeVerticesPMO : IwMoveVerticesPMO
  {
    #region Class Data

    /// <summary>
    /// The previously selected vertices.
    /// </summary>
    [NonSerialized]
    protected IEnumerable<IwPolyVertex> m_verticesToExtrude;

    /// <summary>
    /// The newly extruded wire vertices.
    /// </summary>
    [NonSerialized]
    public IwTArray<IwPolyVertex> m_newVertices = new IwTArray<IwPolyVertex>();

    #endregion

    #region Construction

    /// <summary>
    /// Optimized for persistence support.
    /// </summary>
    public IwExtrudeVerticesPMO()
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="IwExtrudeVerticesPMO"/> class.
    /// </summary>
    /// <param name="verticesToExtrude">The vertices to extrude.</param>
    /// <param name="vertexMovements">The vertex movements.</param>
    public IwExtrudeVerticesPMO(IEnumerable<IwPolyVertex> verticesToExtrude, Dictionary<IwPolyEdge, IwVector3d> vertexMovements) : base(vertexMovements, false)
    {
      // The sequence is stored, not copied, so a lazy or caller-owned enumerable is enumerated
      // again on every execution.
      m_verticesToExtrude = verticesToExtrude;
    }
    #endregion

    #region Public Methods

    /// <summary>
    /// Executes the command.
    /// </summary>
    /// <param name="polyBrep">The poly brep.</param>
    protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
    {
      if (m_verticesToExtrude != null)
      {
        // sending in the info about the active move edges.
        m_newVertices.ReSet();
        Dictionary<IwPolyVertex, IwVector3d> newVertexMoveEdges = new Dictionary<IwPolyVertex, IwVector3d>();

        // Re-keys the edge movements by start vertex; for edges sharing a start vertex the first
        // entry is kept.
        foreach (var i in m_vertexMovements)
        {
          IwPolyVertex v = i.Key.StartVertex;
          if (!newVertexMoveEdges.ContainsKey(v))
            newVertexMoveEdges.Add(v, i.Value);
        }

        // so we need to create colinear wire edges on all the selected vertices.
        foreach (IwPolyVertex v in m_verticesToExtrude)
        {
          // Every vertex to extrude needs a movement entry, or the indexer throws.
          IwVector3d diff = newVertexMoveEdges[v];

          // The new vertex is placed at its final position, e.g. a point at (1,0,0) with movement
          // (0,2,0) lands at (1,2,0).
          IwVector3d p = v.Point + diff;
          MakeStandaloneVertex(polyBrep, p, out IwPolyVertex newVertex);
          MakeWireEdgeBetweenTwoVertices(polyBrep, v, newVertex, out IwPolyEdge newEdge);

          // The new edge is registered with the same movement so the base move drags it along with
          // the selection.
          m_vertexMovements[newEdge] = diff;
          m_newVertices.Add(newVertex);
        }
      }

      return IwModelerErrorCodes.Success;
    }
    #endregion
  }
}

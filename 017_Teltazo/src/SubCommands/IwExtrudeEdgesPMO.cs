/*
 * Extends the lamina edges among the selected edges and assigns each new vertex the movement of an
 * adjacent existing vertex. Where a selected wire edge has a lamina radial partner, that partner
 * is used instead. The edge-keyed movements are first turned into a per-vertex map. After the
 * extension, the new start and end vertices copy the movements from their clockwise and
 * counter-clockwise neighbour edges. The result then overwrites m_vertexMovements.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands
{
  /// <summary>
  /// Moves the vertices of cloned edges and any preceding lamina edges.
  /// </summary>
  [Serializable(), PersistedContractAttribute("psiw.subcommands.iwextrudeedgespmo", 1)]
  public class IwExtrudeEdgesPMO : IwMoveVerticesPMO
  {
    #region Class Data

    /// <summary>
    /// The previously selected edges.
    /// </summary>
    [NonSerialized]
    protected IwTArray<IwPolyEdge> m_edgesToClone;

    /// <summary>
    /// The newly clone wire edges.
    /// </summary>
    [NonSerialized]
    public IwTArray<IwPolyEdge> m_newEdges = new IwTArray<IwPolyEdge>();

    #endregion

    #region Construction

    /// <summary>
    /// Optimized for persistence support.
    /// </summary>
    public IwExtrudeEdgesPMO()
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="IwExtrudeEdgesPMO"/> class.
    /// </summary>
    /// <param name="edgesToClone">The edges to clone.</param>
    /// <param name="vertexMovements">The vertex movements.</param>
    public IwExtrudeEdgesPMO(IwTArray<IwPolyEdge> edgesToClone, Dictionary<IwPolyEdge, IwVector3d> vertexMovements) : base(vertexMovements, false)
    {
      // The field is left null only by the parameterless constructor, and that null makes
      // execution a no-op.
      m_edgesToClone = new IwTArray<IwPolyEdge>(edgesToClone);
    }
    #endregion

    #region Public Methods

    /// <summary>
    /// Executes the command.
    /// </summary>
    /// <param name="polyBrep">The poly brep.</param>
    protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
    {
      // A null edge list returns Success without touching the movement map.
      if (m_edgesToClone != null)
      {
        // Resets the output array so that each execution reports only its own new edges.
        m_newEdges.ReSet();
        Dictionary<IwPolyVertex, IwPolyVertex> clonedVertexMap = new Dictionary<IwPolyVertex, IwPolyVertex>();
        IwTArray<IwPolyEdge> laminaEdgesToExtend = new IwTArray<IwPolyEdge>();
        Dictionary<IwPolyEdge, IwVector3d> newVertexMoveEdges = new Dictionary<IwPolyEdge, IwVector3d>();
        Dictionary<IwPolyVertex, IwVector3d> movementMap = new Dictionary<IwPolyVertex, IwVector3d>();

        // Add throws on a repeated start vertex, so the supplied movements must key at most one
        // edge per vertex.
        foreach (var i in m_vertexMovements)
        {
          IwPolyVertex v = i.Key.StartVertex;
          movementMap.Add(v, i.Value);  
        }

        foreach (IwPolyEdge edgeToClone in m_edgesToClone)
        {
          IwPolyEdge wireEdgeToClone = edgeToClone;

          // The lamina radial partner replaces a wire edge. Other wire edges fail the lamina test
          // below and are ignored.
          if (edgeToClone.IsWire() && edgeToClone.Radial != null && edgeToClone.Radial.IsLamina())
          {
            wireEdgeToClone = edgeToClone.Radial;
          }

          if (wireEdgeToClone.IsLamina())
          {
            laminaEdgesToExtend.Add(wireEdgeToClone);
          }
        }

        foreach (var i in clonedVertexMap)
        {
          IwVector3d diff = movementMap[i.Key];
          newVertexMoveEdges.Add(i.Value.FirstPolyEdge, diff);
        }

        if (laminaEdgesToExtend.Size > 0)
        {
          IwTArray<IwPolyFace> faceImprintMatrix = new IwTArray<IwPolyFace>();

          // The new edges are read back from m_newEdges in the following loop, and
          // faceImprintMatrix is created empty for this call.
          ExtendAdjacentLaminaEdges(polyBrep, laminaEdgesToExtend, movementMap, faceImprintMatrix, m_newEdges);

          foreach (IwPolyEdge newEdge in m_newEdges)
          {
            // the edge coming out from our starting position.
            IwPolyVertex startVertex = newEdge.StartVertex;
            // A new start vertex copies the movement of the start vertex of the clockwise
            // neighbour edge. A neighbour without an entry makes the indexer throw
            // KeyNotFoundException.
            IwPolyVertex cwStartVertex = newEdge.CWPolyEdge.StartVertex;
            IwVector3d cwStartDiff = movementMap[cwStartVertex];

            // The first movement stored for a shared vertex wins, which avoids an exception from
            // Add.
            if (!newVertexMoveEdges.ContainsKey(startVertex.FirstPolyEdge))
              newVertexMoveEdges.Add(startVertex.FirstPolyEdge, cwStartDiff);

            IwPolyVertex endVertex = newEdge.EndVertex;
            // The end vertex follows the same rule through the counter-clockwise neighbour edge's
            // end vertex. For example, a neighbour offset of (2,0,0) is recorded for the new end
            // vertex.
            IwPolyVertex ccwEndVertex = newEdge.CCWPolyEdge.EndVertex;
            IwVector3d ccwEndDiff = movementMap[ccwEndVertex];

            if (!newVertexMoveEdges.ContainsKey(endVertex.FirstPolyEdge))
              newVertexMoveEdges.Add(endVertex.FirstPolyEdge, ccwEndDiff);
          }
        }

        // Overwrites the inherited movements completely with the rebuilt dictionary.
        m_vertexMovements = newVertexMoveEdges;
      }

      return IwModelerErrorCodes.Success;
    }
    #endregion
  }
}

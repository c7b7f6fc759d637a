using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands
{
  /// <summary>
  /// Clones the selected vertices as new standalone vertices offset by their vertex movements.
  /// </summary>
  [Serializable, PersistedContractAttribute("psiw.subcommands.iwcloneverticespmo", 1)]
  public class IwCloneVerticesPMO : IwMoveVerticesPMO
  {
    #region Class Data

    /// <summary>
    /// The previously selected vertices.
    /// </summary>
    [NonSerialized]
    protected IEnumerable<IwPolyVertex> m_verticesToClone;

    /// <summary>
    /// The newly cloned vertices.
    /// </summary>
    [NonSerialized]
    public IwTArray<IwPolyVertex> m_newVertices = new IwTArray<IwPolyVertex>();
    #endregion

    #region Construction

    /// <summary>
    /// Optimized for persistence support.
    /// </summary>
    public IwCloneVerticesPMO()
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="IwCloneVerticesPMO"/> class.
    /// </summary>
    /// <param name="verticesToClone">The vertices to clone.</param>
    /// <param name="vertexMovements">The vertex movements.</param>
    public IwCloneVerticesPMO(IEnumerable<IwPolyVertex> verticesToClone, Dictionary<IwPolyEdge, IwVector3d> vertexMovements) : base(vertexMovements, false)
    {
      // The sequence is stored, not copied, so a lazy or caller-owned enumerable is enumerated
      // again on every execution.
      m_verticesToClone = verticesToClone;
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// Executes the command.
    /// </summary>
    /// <param name="polyBrep">The poly brep.</param>
    protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
    {
      if (m_verticesToClone != null)
      {
        // sending in the info about the active move edges.
        m_newVertices.ReSet();
        Dictionary<IwPolyVertex, IwVector3d> newVertexMoveEdges = new Dictionary<IwPolyVertex, IwVector3d>();

        // Re-keys the edge movements by start vertex; two edges sharing a start vertex make Add
        // throw.
        foreach (var i in m_vertexMovements)
        {
          IwPolyVertex v = i.Key.StartVertex;
          newVertexMoveEdges.Add(v, i.Value);
        }

        foreach (IwPolyVertex v in m_verticesToClone)
        {
          // Every vertex to clone needs a movement entry, or the indexer throws.
          IwVector3d diff = newVertexMoveEdges[v];

          // The clone sits at the moved position, e.g. (1,0,0) with movement (0,2,0) gives
          // (1,2,0); the original vertex is left in place.
          IwVector3d p = v.Point + diff;
          MakeStandaloneVertex(polyBrep, p, out IwPolyVertex newVertex);
          m_newVertices.Add(newVertex);
        }
      }

      return IwModelerErrorCodes.Success;
    }
    #endregion
  }
}

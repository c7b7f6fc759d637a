using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands
{
  /// <summary>
  /// Smooths the vertices of the selected faces or vertices.
  /// </summary>
  [Serializable(), PersistedContractAttribute("psiw.subcommands.iwsmoothfacespmo", 1)]
  public class IwSmoothFacesPMO : IwPolyModelingOperation
  {
    #region Class Data

    /// <summary>
    /// The move vertices command to which we are delegating the move on the vertices.
    /// </summary>
    [PersistedFieldAttribute(1)]
    private IwMoveVerticesPMO m_moveVertices;

    /// <summary>
    /// The radius for the tangent continuity blending spline.
    /// </summary>
    [PersistedFieldAttribute(2)]
    public double radius;

    /// <summary>
    /// The strength of the smoothing operation [0-1]. 
    /// 0 equates to 0% of the computed smoothing offset, an assumption that assumes a very large change in the surface normal.
    /// 1 equates to 100% of the computed smoothing offset, an assumption that assume a narrow change in the surface normal.
    /// </summary>
    [PersistedFieldAttribute(3)]
    public double strength;

    /// <summary>
    /// The vertices previously selected to be smoothed.
    /// </summary>
    [NonSerialized]
    protected IwTArray<IwPolyVertex> m_verticesToSmooth;

    /// <summary>
    /// The face groups that have been with a filter for the vertices that should be smoothed.
    /// </summary>
    [NonSerialized]
    protected IwTGroups<IwPolyFace> m_faceGroups;

    /// <summary>
    /// The reference geometry container to apply to the command.
    /// </summary>
    [NonSerialized]
    protected IwReferenceGeometryContainer m_referenceGeometry;

    /// <summary>
    /// Any faces we've cached form a previous aggregated smooth face operation.
    /// </summary>
    [NonSerialized]
    public IwTArray<IwPolyFace> facesToSmooth;
    #endregion

    #region Construction

    /// <summary>
    /// Optimized for persistence support
    /// </summary>
    public IwSmoothFacesPMO()
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="IwSmoothFacesPMO"/> class.
    /// </summary>
    /// <param name="faceGroups">The face groups that have been with a filter for the vertices that should be smoothed.</param>
    /// <param name="referenceGeometry">The reference geometry nurbs surface to apply to the command.</param>
    public IwSmoothFacesPMO(IwTGroups<IwPolyFace> faceGroups, IwReferenceGeometryContainer referenceGeometry)
    {
      // The face groups are copied, so later changes by the caller do not alter the filter.
      m_referenceGeometry = referenceGeometry;
      m_faceGroups = new IwTGroups<IwPolyFace>(faceGroups);
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="IwSmoothFacesPMO"/> class.
    /// </summary>
    /// <param name="referenceGeometry">The reference geometry nurbs surface to apply to the command.</param>
    public IwSmoothFacesPMO(IwReferenceGeometryContainer referenceGeometry = null)
    {
      m_referenceGeometry = referenceGeometry;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="IwSmoothFacesPMO"/> class.
    /// </summary>
    /// <param name="vertices">The vertices to be smoothed.</param>
    /// <param name="referenceGeometry">The reference geometry nurbs surface to apply to the command.</param>
    public IwSmoothFacesPMO(IwTArray<IwPolyVertex> vertices, IwReferenceGeometryContainer referenceGeometry)
    {
      m_referenceGeometry = referenceGeometry;
      m_verticesToSmooth = new IwTArray<IwPolyVertex>(vertices);
    }
    #endregion

    #region Public Methods

    /// <summary>
    /// Executes the command.
    /// </summary>
    /// <param name="polyBrep">The poly brep to edit.</param>
    protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
    {
      if (facesToSmooth != null)
      {
        Dictionary<IwPolyVertex, IwVector3d> smoothedVertices = new Dictionary<IwPolyVertex, IwVector3d>();
        // Smooths the cached faces with 5 as the count argument and the current strength; an empty
        // array throws on index 0.
        smoothedVertices = facesToSmooth[0].GetFirstPolyEdge().PolyBrep.SmoothPolygons(facesToSmooth, 5, strength, m_referenceGeometry, true, false);

        if (m_moveVertices == null)
        {
          // Every other vertex gets a zero movement so the move command covers the whole brep.
          foreach (IwPolyVertex v in polyBrep.GetPolyVertices())
          {
            if (!smoothedVertices.ContainsKey(v))
            {
              smoothedVertices.Add(v, new IwVector3d(0,0,0));
            }
          }

          m_moveVertices = new IwMoveVerticesPMO(smoothedVertices, false);
        }
        else
        {
          // A repeat run first reverts the previous move, then adds the new offsets to the stored
          // ones so they accumulate.
          Undo(polyBrep);

          foreach (IwPolyVertex v in smoothedVertices.Keys)
          {
            if (m_moveVertices.m_vertexMovements.ContainsKey(v.FirstPolyEdge))
            {
              m_moveVertices.m_vertexMovements[v.FirstPolyEdge] += smoothedVertices[v];
            }
            else
            {
              m_moveVertices.m_vertexMovements.Add(v.FirstPolyEdge, smoothedVertices[v]);
            }
          }
        }

        // Execution ends here whenever faces are cached; the code below runs only when
        // facesToSmooth is null.
        m_moveVertices.ExecuteCommand(polyBrep);

        // we aren't actually writing this to the undo stream so let it go.
        return IwModelerErrorCodes.Success;
      }
      else
      {
        // i don't ever expect this to happen ...
        IwAssert.Message("Unexpected code hit.  I didn't know how to catch this so let JRD know.");
      }

      // Collects only vertices that can be smoothed; entries in this list are recorded for undo
      // and then moved.
      IwTArray<IwPolyVertex> vertices = new IwTArray<IwPolyVertex>();

      // finished a list of exactly the vertices we'll need to smooth. 
      if (m_verticesToSmooth != null)
      {
        IwTArray<IwPolyEdge> startingEdges = new IwTArray<IwPolyEdge>();
        IwTArray<IwPolyVertex> laminaVertices = new IwTArray<IwPolyVertex>();

        foreach (IwPolyVertex selectedVertex in m_verticesToSmooth)
        {
          if (selectedVertex.IsLaminaVertex())
          {
            // is the manifold topology ids are not deterministic between each command execution,
            // should we consider the passing of directional information here?
            selectedVertex.GetStartingPolyEdges(startingEdges);

            // we only smooth lamina vertices if they are part of an intersection.
            if (startingEdges.Size > 2)
            {
              // Collected lamina vertices are never added to the smoothing list.
              laminaVertices.Add(selectedVertex);
            }
          }
          // dump any vertices that cannot be smooth.
          else if (!selectedVertex.IsWireVertex() && !selectedVertex.IsStandaloneVertex())
          {
            vertices.Add(selectedVertex);
          }
        }
      }
      // apply the face filter and only smooth the faces there. This allows the user to animate the smoothing operation.
      else if (m_faceGroups != null)
      {
        IwTArray<IwPolyVertex> selectedVertices = new IwTArray<IwPolyVertex>();
        IwTArray<IwPolyFace> smoothFaces = new IwTArray<IwPolyFace>();
        IwTArray<IwPolyFace> adjacentFaces = new IwTArray<IwPolyFace>();

        for (int i = 0; i < m_faceGroups.Size; i++ )
        {
          m_faceGroups.GetObjectsInGroup(i, smoothFaces);

          // Faces are tracked per group, so a vertex counts as interior only against faces of its
          // own group.
          Dictionary<IwPolyFace, IwPolyFace> selectedFaces = new Dictionary<IwPolyFace, IwPolyFace>();
          Dictionary<IwPolyVertex, IwPolyVertex> visitedVertices = new Dictionary<IwPolyVertex, IwPolyVertex>();

          foreach (IwPolyFace face in smoothFaces)
          {
            selectedFaces.Add(face, face);
          }

          foreach (IwPolyFace face in smoothFaces)
          {
            face.GetPolyVertices(selectedVertices);

            foreach (IwPolyVertex vertex in selectedVertices)
            {
              // Each vertex is tested once per group; a vertex shared by two groups can be added
              // twice.
              if (!vertex.IsLaminaVertex() && !visitedVertices.ContainsKey(vertex) )
              {
                visitedVertices.Add(vertex, vertex);

                vertex.GetPolyFaces(adjacentFaces);

                bool allAdjacentFacesAreSelected = true;
                foreach (IwPolyFace adjacentFace in adjacentFaces)
                {
                  if (!selectedFaces.ContainsKey(adjacentFace))
                  {
                    allAdjacentFacesAreSelected = false;
                    break;
                  }
                }

                // Only vertices whose every adjacent face is in the group are smoothed, so the
                // group boundary stays fixed.
                if (allAdjacentFacesAreSelected)
                {
                  vertices.Add(vertex);
                }
              }
            }
          }
        }
      }
      // this should never happen!
      else
      {
        IwAssert.Fails();
      }

      // walk our vertices and put them on the undo stream.
      foreach (IwPolyVertex v in vertices)
      {
        // Original positions are saved by unique id before smoothing moves them.
        MoveVerticesUndoGet().Add(new KeyValuePair<int, IwVector3d>(v.UniqueId, v.Point));
      }

      // call our smooth operation.
      IwQuadTessellatorCommon qt = new IwQuadTessellator(1, 180.0);
      // The smoothing tolerance is 100 times the brep tolerance, e.g. 0.001 gives 0.1.
      qt.SmoothInteriorVertices(vertices, polyBrep.Tolerance * 100.0, m_referenceGeometry);

      return IwModelerErrorCodes.Success;
    }

    /// <summary>
    /// Undos the command.
    /// </summary>
    /// <param name="polyBrep">The poly brep.</param>
    public override IwModelerErrorCodes Undo(IwPolyBrep polyBrep)
    {
      // The path that records vertices directly has no move command; its moves are undone by the base.
      if (m_moveVertices == null)
        return base.Undo(polyBrep);
      m_moveVertices.Undo(polyBrep);

      return IwModelerErrorCodes.Success;
    }

    /// <summary>
    /// Updates the specified poly brep.
    /// </summary>
    /// <param name="polyBrep">The poly brep.</param>
    /// <returns></returns>
    public override IwModelerErrorCodes Update(IwPolyBrep polyBrep)
    {
      return IwModelerErrorCodes.Success;
    }
    #endregion
  }
}

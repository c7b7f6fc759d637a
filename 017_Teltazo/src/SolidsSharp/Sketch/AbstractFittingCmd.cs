/*
 * Shared base for sketch fitting commands. It walks chains of section poly edges and hides them
 * along with their radial partners. It then hides any vertex left with no visible starting edge,
 * and records each hidden edge's UniqueId in HiddenEdges. GetOrderedPointsAndHideEdges also turns
 * a chain into an ordered point list for curve fitting. UndoInternal reads HiddenEdges back
 * through the section poly's ID mapper to show those edges and their end vertices again.
 */
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SubCommands;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Curve;
using static Teltazo.SubCommands.CommandStack;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SolidsSharp.Sketch
{
  [PersistedContract("psiw.solidsharp.sketch.abstractfittingcmd", version: 1)]
  public class AbstractFittingCmd : AbstractPointCollectionSketchingCmd
  {
    #region persisted fields
    [field: PersistedField(1)] public bool CreateDimension { get; set; }
    /// <summary>
    /// Persisted ids of every edge this command hides; undo looks the edges up again by these ids
    /// rather than holding the edge objects.
    /// </summary>
    [PersistedField(2)] public IwTArray<int> HiddenEdges = new IwTArray<int>();
    #endregion

    #region constructors
    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="executive"></param>
    public AbstractFittingCmd(SketchExecutive executive) : base(executive)
    {
    }
    #endregion

    #region public methods
    /// <summary>
    /// Sums Length() over the edges in order; an empty array gives 0.
    /// </summary>
    public double FindTotalEdgesLength(IwTArray<IwPolyEdge> edges)
    {
      double totalLength = 0;
      foreach (var edge in edges)
      {
        totalLength += edge.Length();
      }
      return totalLength;
    }
    public void HideEdges(IwTArray<IwPolyEdge> orderedEdges)
    {
      // A set, so a vertex shared by two consecutive edges is checked only once in the second
      // loop.
      var orderedVertices = new HashSet<IwPolyVertex>();
      foreach (var edge in orderedEdges)
      {
        HiddenEdges.Add(edge.UniqueId);
        edge.IsVisible = false;
        if (edge.Radial != null)
        {
          edge.Radial.IsVisible = false;
        }
        orderedVertices.Add(edge.StartVertex);
        orderedVertices.Add(edge.EndVertex);
      }
      var tempEdgeArray = new IwTArray<IwPolyEdge>();
      // Runs only after every edge in the chain is hidden, so a vertex between two hidden edges
      // sees neither as visible.
      foreach (var vertex in orderedVertices)
      {
        vertex.GetStartingPolyEdges(tempEdgeArray);
        var hasActiveEdges = false;
        foreach (var tempEdge in tempEdgeArray)
        {
          if (tempEdge.IsVisible)
          {
            hasActiveEdges = true;
            break;
          }
        }
        // A vertex stays visible as long as any of its starting edges is still shown.
        if (!hasActiveEdges)
        {
          vertex.IsVisible = false;
        }
      }
    }
    public void GetOrderedPointsAndHideEdges(IwTArray<IwPolyEdge> orderedEdges, IwTArray<IwVector3d> points)
    {
      var orderedVertices = new HashSet<IwPolyVertex>();
      points.ReSet();
      // Seeds the list with the first edge's start; each edge then adds its end, so n edges give
      // n+1 points. For example, edges A→B, B→C, C→D give A, B, C, D, which traces the chain only
      // when the edges arrive in order.
      points.Add(orderedEdges.FirstElement.StartPoint);
      foreach (var edge in orderedEdges)
      {
        HiddenEdges.Add(edge.UniqueId);
        edge.IsVisible = false;
        if (edge.Radial != null)
        {
          edge.Radial.IsVisible = false;
        }
        orderedVertices.Add(edge.StartVertex);
        orderedVertices.Add(edge.EndVertex);
        points.Add(edge.EndPoint);
      }
      var tempEdgeArray = new IwTArray<IwPolyEdge>();
      foreach (var vertex in orderedVertices)
      {
        vertex.GetStartingPolyEdges(tempEdgeArray);
        var hasActiveEdges = false;
        foreach (var tempEdge in tempEdgeArray)
        {
          if (tempEdge.IsVisible)
          {
            hasActiveEdges = true;
            break;
          }
        }
        if (!hasActiveEdges)
        {
          vertex.IsVisible = false;
        }
      }
    }

    #endregion

    #region private and protected methods
    protected override GeomOperationTypes UndoInternal(StackChangeType change = StackChangeType.MoveBack)
    {
      base.UndoInternal(change);
      foreach (var edge in HiddenEdges)
      {
        // Ids that no longer resolve to an edge return null and are skipped.
        var polyEdge = SketchExec.Sketch.SectionPoly.IDMappersGetPolyEdge(edge);
        if (polyEdge != null)
        {
          polyEdge.IsVisible = true;
          // Both end vertices are shown again unconditionally, reversing the vertex hiding done
          // when the edge was hidden.
          polyEdge.StartVertex.IsVisible = true;
          polyEdge.EndVertex.IsVisible = true;
          if (polyEdge.Radial != null)
          {
            polyEdge.Radial.IsVisible = true;
          }
        }
      }
      return GeomOperationTypes.None;
    }
    #endregion
  }
}

/*
 * Trims sketch edges at a recorded pick point, using options for hard trimming, shared centers and
 * radii, and moving vertices onto edges. Trim points are given when the command is built and are
 * kept in a persisted array that Dispose releases. ExecuteInternal snapshots the sketch for undo,
 * reads only the first trim point, and trims either that edge or every edge of that vertex at the
 * point. UndoInternal restores the whole sketch from the snapshot.
 */
using System;
using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Sketch;
using Teltazo.SubCommands;

namespace Teltazo.SolidsSharp.Sketch
{
  [Serializable]
  [Teltazo.SolidsSharp.Core.Persistence.PersistedContract("psiw.solidsharp.sketch.trimcurvescmd", 1)]
  public class TrimCurvesCmd : AbstractCreateSketchDimensionCmd
  {
    public static string GetToolTip()
    {
      return "Trim edges by selecting edges sections to remove.";
    }

    public static string GetCommandName()
    {
      return "Trim";
    }

    public static string GetURI24Resource()
    {
      return "avares://PowerSurfacingStudio/Resources/Sketch/trim_edges_32.png";
    }

    public static string GetURI32Resource()
    {
      return "avares://PowerSurfacingStudio/Resources/Sketch/trim_edges_32.png";
    }

    [Param(Title = "Hard Trim Lines/Arcs/Circles", Default = true)]
    [DialogDefaultable]
    public bool PermanentTrim
    {
      get { return GetValue<Boolean>("PermanentTrim"); }
      set
      {
        // SetValue runs only when the value actually changes, so assigning the current value again
        // records nothing.
        if (PermanentTrim != value)
        {
          SetValue("PermanentTrim", value, true);
        }
      }
    }

    [Param(Title = "Shared Center/Radii", Default = true)]
    [DialogDefaultable]
    public bool SharedCentersRadii
    {
      get { return GetValue<Boolean>("SharedCentersRadii"); }
      set
      {
        if (SharedCentersRadii != value)
        {
          SetValue("SharedCentersRadii", value, true);
        }
      }
    }

    [Param(Title = "Vertices Onto Edge", Default = true)]
    [DialogDefaultable]
    public bool VerticesOntoEdge
    {
      get { return GetValue<Boolean>("VerticesOntoEdge"); }
      set
      {
        if (VerticesOntoEdge != value)
        {
          SetValue("VerticesOntoEdge", value, true);
        }
      }
    }

    [PersistedFieldAttribute(1)]
    private IwTArray<IwSketchVertexCreationInfo> m_trimmingPoints
      = new IwTArray<IwSketchVertexCreationInfo>();

    public TrimCurvesCmd(Teltazo.SubCommands.SketchExecutive executive)
      : base(executive)
    {
    }
    public TrimCurvesCmd(Teltazo.SubCommands.SketchExecutive executive,
        IwTArray<IwSketchVertexCreationInfo> trimPoints)
      : base(executive)
    {
      // The given points are added to the command's own array, which is what ExecuteInternal
      // reads.
      m_trimmingPoints.Append(trimPoints);
    }
    public override string GetTypeName()
    {
      return "Trim Edges";
    }
    public override Uri GetURI()
    {
      return new Uri("avares://PowerSurfacingStudio/Resources/Sketch/trim_edges_32.png");
    }

    public override void SetDimensionValue(double newFilletRadius) { }

    public override double GetDimensionValue()
    {
      return 0;
    }
    protected override void Dispose(bool disposing)
    {
      if (!IsDisposed)
      {
        if (disposing)
        {
          m_trimmingPoints.Dispose();
        }
        base.Dispose(disposing);
      }
    }

    protected override GeomCommandExecutionResult ExecuteInternal()
    {
      // The snapshot is taken before trimming, so undo brings back every edge that was trimmed.
      WriteSketchToUndoStream(SketchExec.Sketch);

      // Only the first trim point is acted on.
      var point = m_trimmingPoints[0];
      if (point.SubObjectType == TopologyType.Edge)
      {
        var edge = SketchExec.Sketch.GetEdgeFromGuid(point.SubObjectGuid);
        // The flag returned in hasConic is not used afterwards.
        SketchExec.Sketch.TrimEdge(edge, point.Point, PermanentTrim, VerticesOntoEdge, SharedCentersRadii, out bool hasConic);
      }
      else if (point.SubObjectType == TopologyType.Vertex)
      {
        var vertex = SketchExec.Sketch.GetVertexFromGuid(point.SubObjectGuid);
        // Every edge meeting the picked vertex is trimmed at the same point.
        foreach (var edge in vertex.Edges)
        {
          SketchExec.Sketch.TrimEdge(edge, point.Point, PermanentTrim, VerticesOntoEdge, SharedCentersRadii, out bool hasConic);
        }
      }
      else
      {
        // Trim points on any other kind of sub-object only trigger the assert and still return a
        // normal result.
        IwAssert.Fails();
      }
      return new GeomCommandExecutionResult(GeomOperationTypes.GraphicalChangeOnly | GeomOperationTypes.SelectionChange);
    }

    protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
    {
      UpdateSketchFromUndoStream(SketchExec.Sketch);
      return GeomOperationTypes.GraphicalChangeOnly | GeomOperationTypes.SelectionChange;
    }
  }
}

using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Media;
using Avalonia.Utilities;
using Teltazo.OpenGL;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SubCommands;
using static Teltazo.SubCommands.CommandStack;
using Teltazo.VPGATopLevelObjects;
using System.Drawing;
using System.ComponentModel;

namespace Teltazo.CommandModes
{
  public class VPGACurveDeformCmdMode : VPGASubDPointCollectionCmdMode
  {
    // Container for one run of connected original edges that was selected
    // The edges are used to create a NURBS and the vertices that make up the selected edges will be plugged in to the NURBS
    public class NurbsToVertexMap : IDisposable
    {
      public void Dispose()
      { 
        NurbToEdit?.Dispose();
        CurveParameters?.Dispose();
        VectorsToVertex?.Dispose();
        Vertices?.Dispose();
        NurbControlEdges.Dispose();
      }

      // This will contain one NURBS for each run of connected edges selected by the user
      public IwBSplineCurve NurbToEdit;
      public IwBSplineCurve UnClampedNurbToEdit;

      // Parameters on the NURBS that were used for calculating initial offset from curve to vertices
      public IwTArray<double> CurveParameters = new IwTArray<double>();

      // Vector offset from initial NURBS to vertex
      // These will be used to keep the vertices in the same original offset
      public IwTArray<IwVector3d> VectorsToVertex = new IwTArray<IwVector3d>();

      // These are the vertices that were selected by the user and will be moved around based on the new NURBS curve
      public IwTArray<IwPolyVertex> Vertices = new IwTArray<IwPolyVertex>();

      // These are the edges on the control net
      public IwTArray<IwPolyEdge> NurbControlEdges = new IwTArray<IwPolyEdge>();

      public bool IsPeriodic;
    }

    private IwTArray<NurbsToVertexMap> NurbsToVertexMaps = new IwTArray<NurbsToVertexMap>();
    public VPGASubDObject NurbControlSubD;

    private TransformGizmo XFormGizmo { get; set; }

    public VPGACurveDeformCmdMode() : base()
        { }

    public delegate void UpdateSubObjectTransformCallback(AbsGeometricObject node);

    public UpdateSubObjectTransformCallback UpdateSubObjectTransformEvent;

    public TransformSelectedCmd SentTransformCommand { get; set; }

    public override void Undo(out bool undoHandled)
    {
      undoHandled = true;
      // Undo acts on the control net only, and the gizmo is then moved back onto the restored
      // selection.
      NurbControlSubD.Undo();
      SnapGizmoPlacements();
    }

     public override IwStatus SendPointCollectionCommand()
     {
      CurveDeform.Send();
      return IwStatus.IW_SUCCESS;
    }

    public void RefreshSubdVertices(bool modifiedNurb)
    {
      Dictionary<int, IwVector3d> newVertices = new Dictionary<int, IwVector3d>();

      foreach (NurbsToVertexMap map in NurbsToVertexMaps)
      {
        if (modifiedNurb)
        {
          // we need to undo previous step because this process will keep stacking up new moves
          CurveDeform.PublicUndoInternal(StackChangeType.MoveBack);
          for (int i = 0; i < map.CurveParameters.Size; i++)
          {
            double curveParameter = map.CurveParameters[i];
            IwVector3d vector = map.VectorsToVertex[i];

            if (CurveDeform.SnapToCurve)
            {
              vector = IwVector3d.Zero;
            }

            // save off the current control points and the new position they should be moved to
            IwVector3d pointOnNurbs = IwVector3d.Zero;
            map.NurbToEdit.EvaluatePoint(curveParameter, out pointOnNurbs);
            // The shift is the target point (curve point plus the saved offset) minus where the
            // vertex is now; with snapping on, the offset is zero and the vertex lands on the
            // curve itself.
            IwVector3d shiftVector = pointOnNurbs + vector - map.Vertices[i].Point;

            // A vertex shared by two groups keeps only the shift from the last group that reaches
            // it, because a dictionary key can hold one value.
            if (newVertices.ContainsKey(map.Vertices[i].UniqueId))
            {
              newVertices.Remove(map.Vertices[i].UniqueId);
            }

            newVertices.Add(map.Vertices[i].UniqueId, shiftVector);
          }

          // The dictionary is rebuilt for each map but holds the entries of every map handled so
          // far, so the last Send covers all groups.
          CurveDeform.CurrentVertexMove = newVertices;

          CurveDeform.Send();
          SubDObject.Invalidate(ValidationTypes.AllGraphics);
        }
      }
    }

    public override void Render(Viewport viewport)
    {
      UpdateGraphicsForNurbsControlSubDs();

      // Handles rendering the NURBS subD control points
      NurbControlSubD?.Render(viewport);

      bool normalizeNurb = false;

      // Render the deformed NURBS curve
      double radius = Global.PlatformSettings.EdgeThicknessPixels;
      foreach (NurbsToVertexMap map in NurbsToVertexMaps)
      {
        // Get the control net coordinates and apply changes to the deformation NURBS
        IwVector3d controlPoint = IwVector3d.Zero;


        // we'll handle the control polygon for periodic x degree 3 nurbs
        if (map.UnClampedNurbToEdit!=null)
        {
          for (int controlIndex = 0; controlIndex < map.NurbControlEdges.Size; controlIndex++)
          {
            IwVector3d nurbControlPointNew = map.NurbControlEdges[controlIndex].StartPoint;
            double weight = 0.0;
            map.UnClampedNurbToEdit.GetControlPoint(IwControlPointFormType.EuclidianRational, controlIndex, ref controlPoint, out weight);

            // has the nurb control point moved?
            if (controlPoint.DistanceBetween(nurbControlPointNew) > 1e-6)
            {
              normalizeNurb = true;
              map.UnClampedNurbToEdit.SetControlPoint(IwControlPointFormType.EuclidianRational, controlIndex, nurbControlPointNew);

              // The unclamped periodic curve repeats its first three control points as its last
              // three; only the first copy is tracked by a control-net edge.
              if (controlIndex < 3)
              {
                int numControls = map.UnClampedNurbToEdit.NumberControlPoints;

                // For the first three control points, the matching point among the last three is
                // moved too, so the duplicated wrap-around points stay equal and the closed curve
                // stays smooth at its seam.
                map.UnClampedNurbToEdit.SetControlPoint(IwControlPointFormType.EuclidianRational, numControls - 3 + controlIndex, nurbControlPointNew);
              }
            }
          }

          // The clamped curve is rebuilt from the unclamped one on every render, so it always
          // reflects the latest edits; the old one is disposed first because it holds native
          // resources.
          map.NurbToEdit.Dispose();

          map.NurbToEdit = new IwBSplineCurve(map.UnClampedNurbToEdit);
          map.NurbToEdit.ClampCurve(IwCurveEnd.Both);
        }
        else
        {
          for (int controlIndex = 0; controlIndex < map.NurbControlEdges.Size; controlIndex++)
          {
            IwVector3d nurbControlPointNew = map.NurbControlEdges[controlIndex].StartPoint;
            double weight = 0.0;
            map.NurbToEdit.GetControlPoint(IwControlPointFormType.EuclidianRational, controlIndex, ref controlPoint, out weight);

            // has the nurb control point moved?
            if (controlPoint.DistanceBetween(nurbControlPointNew) > 1e-6)
            {
              normalizeNurb = true;
              map.NurbToEdit.SetControlPoint(IwControlPointFormType.EuclidianRational, controlIndex, nurbControlPointNew);
            }
          }

          // The control net of an open curve has one edge fewer than the curve has control points,
          // so the last control point is only reachable as the end point of the last edge.
          IwVector3d nurbControlPointNew2 = map.NurbControlEdges.LastElement.EndPoint;
          double weight2 = 0.0;
          // Index NurbControlEdges.Size is the last control point: with n edges there are n + 1
          // control points, indexed 0 to n.
          map.NurbToEdit.GetControlPoint(IwControlPointFormType.EuclidianRational, map.NurbControlEdges.Size, ref controlPoint, out weight2);

          // has the nurb control point moved?
          if (controlPoint.DistanceBetween(nurbControlPointNew2) > 1e-6)
          {
            normalizeNurb = true;
            map.NurbToEdit.SetControlPoint(IwControlPointFormType.EuclidianRational, map.NurbControlEdges.Size, nurbControlPointNew2);
          }
        }

        // Render the nurb to display the new curve
        IwTArray<IwVector3d> pointsForPolylines = new IwTArray<IwVector3d>();
        map.NurbToEdit.Tessellate(map.NurbToEdit.NaturalInterval, 0.0, 5.0, 4, null, pointsForPolylines);

        viewport.DrawScreenSpacePolyline(pointsForPolylines, radius * 2, ConvertColors.IwColorFromWMColor(Colors.Green));
      }

      // this will move the vertices according to the shape and position of the new curve
      RefreshSubdVertices(normalizeNurb);
    }

    public virtual void UpdateCurrentTransform(IwAxis2Placement deltaTransform, IwAxis2Placement scalingOrigin)
    {
      UpdateTransform(deltaTransform, scalingOrigin, NurbControlSubD.AbsExecutive.CurrentSelection.FirstObjectTransform);
      this.SetGizmoVisibility(true);
      SnapGizmoPlacements();
      UpdateGraphicsForNurbsControlSubDs();
      Global.RepaintAllViews();
    }

    public virtual bool IsOverGizmo()
    {
      bool overGizmo = false;
      if (XFormGizmo != null && XFormGizmo.IsAnythingInGizmoSelected())
      {
        overGizmo = true;
      }

      return overGizmo;
    }

    public override void MouseMove(object sender, IwMouseData mData)
    {
      PickingExecutive.Instance.PerformPickingAt(mData.X, mData.Y);

      // Repainting is held off while picking and selection change, and done once in the finally
      // block.
      GlobalCore.RepaintAllViewsDisabled = true;
      try
      {
        double zDepth = 1.0;
        // The blended depth is passed to the gizmo's hover test below.
        zDepth = 1.0 - IwMath.ComputeBlend(zDepth, 2, 1.0, 1.0);

        bool leftButtonDown = false;
        if (mData.LeftButton)
        {
          leftButtonDown = true;
        }

        // Handle gizmo OnMove if they are active
        if (!leftButtonDown || Global.OpenContext.GizmoObjContainer.GizmoUnderCursor)
        {
          Global.OpenContext.GizmoObjContainer.OnMove(mData.X, mData.Y, zDepth);
        }
        // Hovering over a gizmo ends the handler here; the finally block still re-enables and
        // triggers repainting.
        if (IsOverGizmo())
        {
          // no reason to hit test objects is we are over a gizmo
          return;
        }

        // Are there any selected subs?  If not, don't show the gizmo
        if (NurbControlSubD.SubDExec.GetSelectionCount() > 0)
        {
          this.SetGizmoVisibility(true);
          Global.OpenContext.GizmoObjContainer.OnMove(mData.X, mData.Y, 1.0);
          if (Global.OpenContext.GizmoObjContainer.GizmoUnderCursor)
          {
            return;
          }
        }
        else
        {
          this.SetGizmoVisibility(false);
        }

        Global.ClearSelectionHits();
        IwSubObjectFilterType pickType = IwSubObjectFilterType.Edge;

        NurbControlSubD.ClearSubObjectsUnderCursor(false, true);
        if (NurbControlSubD.Pick(mData.X, mData.Y, pickType))
        {
          SelectionHit hit = Global.GetLastHit();
          // Is this the object we hit?
          NurbControlSubD.SubObjectsUnderCursorHits.Add(hit);
        }

        NurbControlSubD.Invalidate(ValidationTypes.SubObjectSelection);
      }
      finally
      {
        GlobalCore.RepaintAllViewsDisabled = false;
        Global.RepaintAllViews();
      }
    }

    public override void MouseDown(object sender, IwMouseData mData)
    {
      Global.OpenContext.GizmoObjContainer.OnBegin(mData.X, mData.Y);
      Global.RepaintAllViews();
    }

    public override void MouseUp(object sender, IwMouseData mData)
    {
      // A right click accepts the command and ends the mode without changing the selection.
      if (mData.RightButton)
      {
        base.Accept();

        return;
      }

      if (Global.OpenContext.GizmoObjContainer.ActiveGizmo != null)
      {
        Global.OpenContext.GizmoObjContainer.OnEnd();
        EndTransform();
      }
      else
      {
        SelectAction selectfunction = SelectAction.ClearSelectionListFirst;

        // Shift is checked after Control, so pressing both inverts the selection.
        if (NativeMethods.IsKeyDown(WindowsKey.ControlKey))
        {
          selectfunction = SelectAction.AddToSelectionList;
        }

        if (NativeMethods.IsKeyDown(WindowsKey.ShiftKey))
        {
          selectfunction = SelectAction.ToggleSelection;
        }

        HashSet<IwPolyVertex> newlySelectedVtx = NurbControlSubD.GetSubObjectsUnderCursor<IwPolyVertex>();
        HashSet<IwPolyEdge> newlySelectedEdge = NurbControlSubD.GetSubObjectsUnderCursor<IwPolyEdge>();
        if (newlySelectedVtx == null && newlySelectedEdge == null)
        {
          NurbControlSubD.SubDExec.ClearSelection();

          NurbControlSubD.Invalidate(ValidationTypes.SubObjectSelection);
        }
        else
        {
          if (newlySelectedVtx != null)
          {
            foreach (IwPolyVertex ipv in newlySelectedVtx)
            {
              NurbControlSubD.SubDExec.SendSelectSubObject(ipv, selectfunction);
            }
          }

          if (newlySelectedEdge != null)
          {
            foreach (IwPolyEdge ipv in newlySelectedEdge)
            {
              NurbControlSubD.SubDExec.SendSelectSubObject(ipv, selectfunction);
            }
          }

          NurbControlSubD.ClearSubObjectsUnderCursor(false, true);

          NurbControlSubD.Invalidate(ValidationTypes.SubObjectSelection);
          SnapGizmoPlacements();
          Global.RepaintAllViews();
        }
      }
    }

    /// <summary>
    /// This is the function that intercepts the property changed event
    /// When a command parameter changes, this will be called
    /// 
    /// Use this to update the vertex positions that need to be moved
    /// </summary>
    /// <param name="sender">object sender</param>
    /// <param name="propChangeArg">PropertyChangedEventArgs of the property changed event</param>
    public void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
    {
      // A changed parameter, such as the number of control points, needs a new fit, so the control
      // net and the maps are built again from the current edge selection.
      CreateControlSubD();
      // move the vertices so that the mesh conforms to the new nurb shape
      RefreshSubdVertices(true);

      SubDObject.Invalidate(ValidationTypes.All);
      Global.RepaintAllViews();
    }

    public void CreateControlSubD()
    {
      // clean up the previous control subD.  We'll be making a new one
      NurbControlSubD?.Dispose();

      foreach (NurbsToVertexMap oldMap in NurbsToVertexMaps)
      {
        oldMap.Dispose();
      }
      NurbsToVertexMaps.ReSet();

      PolyEdgeSelection peSelection = (PolyEdgeSelection)SubDExec.CurrentSelection;

      IwTArray<IwPolyEdge> edgesToNurb = new IwTArray<IwPolyEdge>();
      peSelection.GetSelectedEdges(edgesToNurb);

      // GetSelectedEdges fills the array passed in, so an empty selection leaves it empty rather
      // than null.
      if (edgesToNurb == null)
      {
        return;
      }

      // Create a new SubD that will be used to display and manipulate
      // the NURBS control vertices
      IwPolyBrep controlSubD = new IwPolyBrep(1.0E-12);

      // Get a set of edges that are all connected together
      IwTGroups<IwPolyEdge> selectedGroups = IwPolyModelerFunctions.GetAdjacentEdgeGroups(edgesToNurb, IwPolyEdgeGroupingType.VertexAdjacencyByTypeGrouping);

      // nurbs used for the newly created edge control net
      IwTArray<IwBSplineCurve> newCurves = new IwTArray<IwBSplineCurve>();
      IwTArray<IwPolyEdge> controlNetEdges = new IwTArray<IwPolyEdge>();
      IwTArray<IwPolyVertex> edgeVertices = new IwTArray<IwPolyVertex>();
      IwTArray<IwVector3d> nurbVertices = new IwTArray<IwVector3d>();
  
      // use the edges and vertices in the group to create a NURBS that's made with the edge vertices as control points
      // This is a loop to support selecting more than one
      for (int i = 0; i < selectedGroups.Size; i++)
      {
        // Get the edges assoicated with the current edge group
        selectedGroups.GetObjectsInGroup(i, controlNetEdges);

        edgeVertices.ReSet();
        nurbVertices.ReSet();
        // Add the vertices to the array
        edgeVertices.Add(controlNetEdges.FirstElement.StartVertex);
        nurbVertices.Add(controlNetEdges.FirstElement.StartPoint);

        foreach (IwPolyEdge edge in controlNetEdges)
        {
          edgeVertices.Add(edge.EndVertex);
          nurbVertices.Add(edge.EndPoint);
        }

        int controlPoints = CurveDeform.ControlPoints;
        bool snapToCurve = CurveDeform.SnapToCurve;
        IwBSplineCurve nurbToEdit = null;
        IwBSplineCurve unClampedNurb = null;

        // if the edges don't form a closed loop, call the non periodic CreateApproximatingCurve
        if (edgeVertices.FirstElement != edgeVertices.LastElement)
        {
          // Fit of a degree-3 curve with the requested number of control points, using
          // chord-length parameters over the edge vertices.
          IwBSplineCurve.CreateApproximatingCurve(controlPoints, IwCurveParameterizationType.ChordLength, 3, 3, nurbVertices, null, null, null, out nurbToEdit);
        }
        else
        {
          // if the edges form a closed loop, call the periodic CreateApproximatingCurvePeriodic
          IwBSplineCurve.CreateApproximatingCurvePeriodic(controlPoints + 3, IwCurveParameterizationType.ChordLength, 3, 3, nurbVertices, out nurbToEdit);
          nurbToEdit.UnClampCurve(IwCurveEnd.Both);
          int numControlPoints = nurbToEdit.NumberControlPoints;

          // apply the first and last 2 points to the start and end to make t periodic
          IwVector3d pos0 = IwVector3d.Zero;
          IwVector3d pos1 = IwVector3d.Zero;
          IwVector3d pos2 = IwVector3d.Zero;
          IwVector3d pos3 = IwVector3d.Zero;
          IwVector3d pos4 = IwVector3d.Zero;
          IwVector3d pos5 = IwVector3d.Zero;

          double dummyWeight = 0.0;
          nurbToEdit.GetControlPoint(IwControlPointFormType.EuclidianRational, 0, ref pos0, out dummyWeight);
          nurbToEdit.GetControlPoint(IwControlPointFormType.EuclidianRational, 1, ref pos1, out dummyWeight);
          nurbToEdit.GetControlPoint(IwControlPointFormType.EuclidianRational, 2, ref pos2, out dummyWeight);
          nurbToEdit.GetControlPoint(IwControlPointFormType.EuclidianRational, numControlPoints - 1, ref pos3, out dummyWeight);
          nurbToEdit.GetControlPoint(IwControlPointFormType.EuclidianRational, numControlPoints - 2, ref pos4, out dummyWeight);
          nurbToEdit.GetControlPoint(IwControlPointFormType.EuclidianRational, numControlPoints - 3, ref pos5, out dummyWeight);

          // The first three control points are made equal to the last three in the same order
          // (index 0 with n-3, 1 with n-2, 2 with n-1), so the unclamped curve closes up. Point 1
          // takes the average of the two points it is paired with, and point 0 takes the value of
          // point n-3.
          pos0 = pos5;
          pos1 = (pos1 + pos4) / 2;

          nurbToEdit.SetControlPoint(IwControlPointFormType.EuclidianRational, 0, pos0, dummyWeight);
          nurbToEdit.SetControlPoint(IwControlPointFormType.EuclidianRational, 1, pos1, dummyWeight);
          nurbToEdit.SetControlPoint(IwControlPointFormType.EuclidianRational, 2, pos2, dummyWeight);
          nurbToEdit.SetControlPoint(IwControlPointFormType.EuclidianRational, numControlPoints - 1, pos2, dummyWeight);
          nurbToEdit.SetControlPoint(IwControlPointFormType.EuclidianRational, numControlPoints - 2, pos1, dummyWeight);
          nurbToEdit.SetControlPoint(IwControlPointFormType.EuclidianRational, numControlPoints - 3, pos0, dummyWeight);

          // A copy is kept unclamped for editing the periodic control points; the clamped curve is
          // used for evaluating and drawing.
          unClampedNurb = new IwBSplineCurve(nurbToEdit);
          nurbToEdit.ClampCurve(IwCurveEnd.Both);
        }

        NurbsToVertexMap map = new NurbsToVertexMap();
        NurbsToVertexMaps.Add(map);
        // save off the parameters, vectors and vertices that we refer to on edit changes
        foreach (IwPolyVertex vertex in edgeVertices)
        {
          IwVector3d coordinate = vertex.Point;

          // Get closest point on NURB to this vertex
          double paramOnNurb = nurbToEdit.ClosestPoint(coordinate);
          IwVector3d pointOnNurb = new IwVector3d(double.PositiveInfinity, double.PositiveInfinity, double.PositiveInfinity);
          nurbToEdit.EvaluatePoint(paramOnNurb, out pointOnNurb);

          map.CurveParameters.Add(paramOnNurb);

          // Get the vector from the nurb curve to the vertex since we want to keep this relation in the control net
          map.VectorsToVertex.Add(coordinate - pointOnNurb);
          map.Vertices.Add(vertex);
        }

        // Set up all the data structures that will be used to represent the control net
        IwPolyVertex cv0 = null;

        // If periodic/closed, iterate through control points, otherwise iterate through control edges
        if (unClampedNurb != null) // closed loop, thus we'll use the control net of the unclamped nurb 
        {
          IwPolyVertex cvLast = null;
          // Create the edges for the control net 
          for (int controlPointIndex = 1; controlPointIndex < unClampedNurb.NumberControlPoints - 3; controlPointIndex++)
          {
            IwVector3d startPoint = IwVector3d.Zero;
            IwVector3d endPoint = IwVector3d.Zero;

            double nurbCoordinateWeight = 0.0;
            unClampedNurb.GetControlPoint(IwControlPointFormType.EuclidianRational, controlPointIndex - 1, ref startPoint, out nurbCoordinateWeight);
            unClampedNurb.GetControlPoint(IwControlPointFormType.EuclidianRational, controlPointIndex, ref endPoint, out nurbCoordinateWeight);

            IwPolyEdge newEdge = null;
            IwPolyEdge extraEdge = null;
            controlSubD.CreateWireEdge(startPoint, endPoint, cv0, null, out newEdge, out extraEdge);

            map.NurbControlEdges.Add(newEdge);
            cv0 = newEdge.EndVertex;

            // The first start vertex is remembered so that the closing edge can join the chain
            // back to it.
            if (cvLast == null)
            {
              cvLast = newEdge.StartVertex;
            }
          }

          // Do the last edge here so that we wrap around (periodic/loop)
          IwPolyEdge newEdge0 = null;
          IwPolyEdge extraEdge0 = null;
          // The closing edge joins the end of the chain to its first vertex, so the control net is
          // a loop. It is added to NurbControlEdges after the others, so its start carries the last
          // distinct control point and the edge index stays equal to the control point index.
          controlSubD.CreateWireEdge(cv0.Point, cvLast.Point, cv0, cvLast, out newEdge0, out extraEdge0);
          map.NurbControlEdges.Add(newEdge0);
        }
        else
        {
          // Iterate through all of the control edges
          for (int controlPointIndex = 1; controlPointIndex < nurbToEdit.NumberControlPoints; controlPointIndex++)
          {
            IwVector3d startPoint = IwVector3d.Zero;
            IwVector3d endPoint = IwVector3d.Zero;

            double nurbCoordinateWeight = 0.0;
            nurbToEdit.GetControlPoint(IwControlPointFormType.EuclidianRational, controlPointIndex - 1, ref startPoint, out nurbCoordinateWeight);
            nurbToEdit.GetControlPoint(IwControlPointFormType.EuclidianRational, controlPointIndex, ref endPoint, out nurbCoordinateWeight);

            IwPolyEdge newEdge = null;
            IwPolyEdge extraEdge = null;
            controlSubD.CreateWireEdge(startPoint, endPoint, cv0, null, out newEdge, out extraEdge);

            map.NurbControlEdges.Add(newEdge);
            cv0 = newEdge.EndVertex;
          }
        }

        map.NurbToEdit = nurbToEdit;
        map.UnClampedNurbToEdit = unClampedNurb;
      }

      NurbControlSubD = new VPGASubDObject(this, controlSubD, null, true, true);

      // don't let the control object hide the rest of the objects in the editor
      NurbControlSubD.ZBufferEnabled = false;

      UpdateGraphicsForNurbsControlSubDs();
    }

    public CurveDeformCmd CurveDeform { get; set; }

    public override void BeginMode(CommandWithParameters workingCommand)
    {
      if (workingCommand == null)
      {
        CurveDeform = new CurveDeformCmd(SubDExec);
        CurveDeform.PropertyChanged += this.OnCommandPropChange;
        workingCommand = CurveDeform;
      }

      // The base mode is always given CurveDeform; a workingCommand passed in is not used.
      base.BeginMode(CurveDeform);

      CreateControlSubD();
      Global.RepaintAllViews();
    }

    public void UpdateGraphicsForNurbsControlSubDs()
    {
      if (NurbControlSubD == null)
      {
        return;
      }

      // don't let the control object hide the rest of the objects in the editor
      NurbControlSubD.ZBufferEnabled = false;
      // The cache is rebuilt before the colours and sizes are set, so the settings below apply to
      // the current meshes.
      NurbControlSubD.UpdateGraphicCache();

      foreach (AbsGraphicsCacheMesh amCache in NurbControlSubD.GraphicCache.MeshCaches)
      {
        ScreenSpaceEdgeGCM edgeGCMmesh = amCache as ScreenSpaceEdgeGCM;

        if (edgeGCMmesh != null)
        {
          edgeGCMmesh.Mesh.Subsets[0].Color = new ColorVector4f(Colors.LightGreen.R / 255.0f, Colors.LightGreen.G / 255.0f, Colors.LightGreen.B / 255.0f, Colors.LightGreen.A / 255.0f);

          edgeGCMmesh.Mesh.Subsets[0].ScreenSizeInPixels = (float)Global.PlatformSettings.EdgeThicknessPixels * 1.5f;
          edgeGCMmesh.Mesh.NoZBuffer = true;
          edgeGCMmesh.DisableZBuffer = true;
        }

        ScreenSpacePointGCM vertexGCMmesh = amCache as ScreenSpacePointGCM;

        if (vertexGCMmesh != null)
        {
          float screenSizeInPixels = (float)Global.PlatformSettings.VertexSizePixels * 1.2f;

          // Control point markers are never drawn smaller than 6 pixels, so they stay easy to
          // pick.
          if (screenSizeInPixels < 6)
          {
            screenSizeInPixels = 6;
          }

          vertexGCMmesh.BaseColor = System.Drawing.Color.Red.ToIwColor();

          vertexGCMmesh.Mesh.Subsets[0].Color = new ColorVector4f(System.Drawing.Color.Red.R / 255.0f, System.Drawing.Color.Red.G / 255.0f, System.Drawing.Color.Red.B / 255.0f, System.Drawing.Color.Red.A / 255.0f);
          vertexGCMmesh.Mesh.Subsets[0].ScreenSizeInPixels = screenSizeInPixels;
          vertexGCMmesh.DisableZBuffer = false;
          vertexGCMmesh.Mesh.NoZBuffer = true;
        }
      }

      NurbControlSubD.Validate(ValidationTypes.SubObjectSelection);
    }

    public override void RestartMode()
    {
      ShowGizmos();

      GlobalCore.UICallback.SetPropertyGridObject(CurveDeform);
    }

    public override void EndMode(bool cancelCommand = false)
    {
      base.EndMode(cancelCommand);
      DeleteGizmos();

      foreach (NurbsToVertexMap map in NurbsToVertexMaps)
      {
        map.Dispose();
      }
      NurbsToVertexMaps.ReSet();

      GlobalCore.UICallback.SetPropertyGridObject(NurbControlSubD);
    }

    public override string ToString()
    {
      return "Curve Deform Command Mode";
    }

    public void UpdateBasePointGizmo(object node, TransformGizmo gizmo, bool executeTrans)
    {
      if (NurbControlSubD.SubDExec.CurrentSelection == null)
      {
        return;
      }

      IwAxis2Placement deltaTransform = gizmo.DeltaLocalPlacement;
      IwAxis2Placement scalingOrigin = gizmo.LocalPlacement;

      UpdateCurrentTransform(deltaTransform, scalingOrigin);
    }

    //
    // Transform functions
    //
    public virtual void BeginTransform(ValidationTypes endModeValidation = ValidationTypes.All)
    {
      if (SentTransformCommand != null)
      {
        SentTransformCommand = null;
      }

      NurbControlSubD.BeginDynamicMode(endModeValidation);
    }

    public virtual void UpdateTransform(IwAxis2Placement deltaTransform,
      IwAxis2Placement totalOfDeltaTransforms, IwAxis2Placement instanceOrMirrorTransform)
    {
      if (NurbControlSubD.SubDExec.CurrentSelection == null)
      {
        return;
      }

      if (SentTransformCommand == null)
      {
        // First transform in a transform session, so create the command
        TransformSelectedCmd transCmd = new TransformSelectedCmd(NurbControlSubD.SubDExec);
        IwAxis2Placement initialTransform = new IwAxis2Placement(deltaTransform);

        // If deltaTransform is a scaling transform, we must instead set the
        // initial transformation to the total transform forms so we can scale from
        // the original position of the selection rather than the incremental position
        if (deltaTransform.IsScaling)
        {
          initialTransform = totalOfDeltaTransforms;
        }

        SentTransformCommand = transCmd;
        SentTransformCommand.NodeTransformWithScale = NurbControlSubD.NodePlacement;
        SentTransformCommand.InstanceOrMirrorTransform = NurbControlSubD.AbsExecutive.CurrentSelection.FirstObjectTransform;
        SentTransformCommand.Transform = initialTransform;

        // Adding the scaling parameters for initial transform if scaling.
        // Without this the command isn't configured to scale when
        // it's updated below.
        if (deltaTransform.IsScaling)
        {
          SentTransformCommand.Scale = deltaTransform.Scale;
        }

        // For softselection transforms
        SentTransformCommand.ConstrainedMove = false;
        SentTransformCommand.ScaleByGroups = false;
        SentTransformCommand.SoftSelectionEnabled = NurbControlSubD.AbsExecutive.SoftSelectionEnabled;
        SentTransformCommand.SoftSelectionRings = NurbControlSubD.AbsExecutive.SoftSelectionRings;

        transCmd.Send();

        if (NurbControlSubD != null)
        {
          NurbControlSubD.Invalidate(ValidationTypes.Geometry);
        }
      }
      else
      {
        // Later updates in the same drag undo the last dynamic step and apply the combined
        // transform again, so the result matches the whole drag rather than piling up steps.
        SentTransformCommand.PublicUndoInternal(StackChangeType.MoveBack);

        // To more accurately represent the current transform,
        // we have to combine the previous tranform with this one.
        IwAxis2Placement destination = new IwAxis2Placement();
        SentTransformCommand.Transform.TransformAxis2Placement(deltaTransform, ref destination);

        SentTransformCommand.InstanceOrMirrorTransform = NurbControlSubD.AbsExecutive.CurrentSelection.FirstObjectTransform;
        // For softselection transforms
        SentTransformCommand.SoftSelectionEnabled = NurbControlSubD.AbsExecutive.SoftSelectionEnabled;
        SentTransformCommand.SoftSelectionRings = NurbControlSubD.AbsExecutive.SoftSelectionRings;

        if (deltaTransform.IsScaling)
        {
          SentTransformCommand.Scale = destination.Scale;
          SentTransformCommand.HaveScale = true;
        }
        else
        {
          SentTransformCommand.HaveScale = false;
          SentTransformCommand.Transform = destination;
        }

        SentTransformCommand.NodeTransformWithScale = NurbControlSubD.NodePlacement;
        SentTransformCommand.ConstrainedMove = false;
        SentTransformCommand.ScaleByGroups = false;
        SentTransformCommand.UpdateCommandIfInvalid();

        if (NurbControlSubD != null)
        {
          NurbControlSubD.Invalidate(ValidationTypes.Geometry);
        }
      }

      if (UpdateSubObjectTransformEvent != null)
      {
        UpdateSubObjectTransformEvent(NurbControlSubD);
      }
    }

    public virtual void EndTransform()
    {
      if (SentTransformCommand != null)
      {
        NurbControlSubD?.EndDynamicMode();
      }

      SubDObject?.Invalidate(ValidationTypes.SubObjectSelection);
      // Clearing the command means the next drag starts a new transform command in
      // UpdateTransform.
      SentTransformCommand = null;
    }

    public override void SnapGizmoPlacements()
    {
      if (NurbControlSubD.SubDExec.CurrentSelection == null)
      {
        HideGizmos();
        return;
      }

      ShowGizmos();

      // Snap the gizmo to the transform of the current selection
      IwAxis2Placement transform = XFormGizmo.LocalPlacement;
      int oTransformCount = 0;
      IwVector3d testNormal = IwVector3d.Zero;
      transform = NurbControlSubD.SubDExec.CurrentSelection.GetSelectionTransform(NurbControlSubD.NodePlacement, out oTransformCount, out testNormal);

      // The gizmo takes the selection's origin but is kept aligned to the world X and Y axes.
      transform.XAxis = IwVector3d.UnitX;
      transform.YAxis = IwVector3d.UnitY;
      XFormGizmo.LocalPlacement = transform;
    }
  }
}

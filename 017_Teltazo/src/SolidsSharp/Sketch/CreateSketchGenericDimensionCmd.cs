/*
 * Implements a sketch command that builds a single dimension from the selected edge and vertex
 * IDs. It picks the constraint type from what was picked and, while the user is still placing it,
 * from where the cursor sits. During interactive placement UpdateInPlace trims the selection,
 * makes sure a dimension exists, and lets SetDimensionTypeBasedOnPosition switch between
 * horizontal, vertical, distance, length, angle and point-line types. ExecuteInternal runs
 * ExecuteDimensionInternal with property notifications suppressed; that method writes undo state,
 * picks the type and value from the geometry, then creates or relinks the dimension found by
 * DimensionID. The Distance property holds the shared value, and its setter writes through to the
 * linked dimension, while FinishedDynamicSketch decides whether execution keeps the dimension live
 * or finishes it.
 */
using System;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SubCommands;


namespace Teltazo.SolidsSharp.Sketch
{
  /// <summary>
  /// Persisted under a versioned contract; CalculateRadius is the only member here marked as a
  /// persisted field.
  /// </summary>
  [Serializable]
  [PersistedContract("psiw.solidsharp.sketch.createsketchgenericdimensioncmd", 1)]
  public class CreateSketchGenericDimensionCmd : AbstractCreateSketchDimensionCmd
  {
    /// <summary>
    /// Returns tool tip text.
    /// </summary>
    public new static string GetToolTip()
    {
      return "Constrain the dimensions of the entity relative to the distance between two things";
    }

    /// <summary>
    /// Behaves like Quick Dimension, displaying the most appropriate dimension type.
    /// </summary>
    public new static string GetCommandName()
    {
      return "Power Dimension";
    }

    /// <summary>
    /// Hides the base static; the 24 and 32 variants return the same image path.
    /// </summary>
    public new static string GetURI24Resource()
    {
      return @"avares://PowerSurfacingStudio/Resources/Sketch/Power_Dimension_32.png";
    }

    public new static string GetURI32Resource()
    {
      return @"avares://PowerSurfacingStudio/Resources/Sketch/Power_Dimension_32.png";
    }

    /// <summary>
    /// Builds the icon URI from the 24 resource string.
    /// </summary>
    public override Uri GetURI()
    {
      return new Uri(GetURI24Resource());
    }
    /// <summary>
    /// The type name shown for this command is its command name.
    /// </summary>
    public override string GetTypeName()
    {
      return GetCommandName();
    }

    /// <summary>
    /// When one vertex is paired with an arc or circle, this makes ExecuteDimensionInternal
    /// dimension the curve alone (radius or diameter) instead of the point-to-curve distance.
    /// </summary>
    [field: PersistedField(1)]
    public bool CalculateRadius { get; set; }

    /// <summary>
    /// The actual dimension of this dimension generally.
    /// </summary>
    [DistanceParam(DistanceUnits.Universal, Title = "Distance", Default = 100, Inc = 1)]
    [DialogDefaultable]
    public Distance Distance
    {
      // Read from the base value store under the key "Distance"; the setter writes the same key
      // through SetValue.
      get => GetValue<Distance>("Distance");
      set
      {
        // The setter needs the live dimension to push the value into; when DimensionID finds none,
        // only the stored value is updated.
        IwSketchDimension dim = SketchExec.Sketch.GetDimensionFromGuid(DimensionID);

        // The diagnostic scope opens only when a dimension exists and the BeginParameter hook is
        // set; otherwise t stays null and Complete is skipped.
        using (var t = dim == null ? null : SketchCommandDiagnostics.BeginParameter?.Invoke(this, nameof(Distance), value))
        {
          IwTArray<IwSketchEdge> edges = dim?.Edges;

          double newValue;

          // Outside ExecuteInternal, which turns notifications off, an angle dimension between two
          // distinct lines linked in the reverse of EdgeIDs order is relinked in EdgeIDs order
          // before the new value is applied.
          if (!DisablePropertyChangeNotification && dim != null && dim.ConstraintType == IwConstraintType.AngleDimension && edges != null && edges.Size == 2 && EdgeIDs.Size == 2 && edges[0].IsLine && edges[1].IsLine && EdgeIDs[0] != EdgeIDs[1] && edges[0].UniqueGUID == EdgeIDs[1] && edges[1].UniqueGUID == EdgeIDs[0])
          {
            //assume we swapped the two edges
            foreach (IwSketchEdge edge in edges)
            {
              dim.UnlinkObjects(edge);
            }

            foreach (Guid id in EdgeIDs)
            {
              dim.LinkToToOtherObject(SketchExec.Sketch.GetEdgeFromGuid(id));
            }
          }

          // Snapped and truncated first, so the dimension and the stored Distance hold the same
          // number.
          newValue = IwMath.SnapAndTruncate((value).DistanceInUnits);

          if (dim != null)
          {
            // Large changes ask to scale the sketch: current 10 and new 25 give ratio 2.5, which
            // prompts; 10 to 15 gives 1.5, which does not. A current value of zero gives an
            // infinite ratio (prompt), or NaN for a zero new value (no prompt).
            double ratio = newValue / dim.Value;
            if (ratio >= 2 || ratio <= .5)
            {
              PromptScaleSketch(ratio);
            }
            dim.Value = newValue;
          }


          SetValue(nameof(Distance), new Distance(newValue), true);

          // Invalidate the sketch, then close the diagnostic scope with a full geometry update.
          SketchExec.Invalidate(ValidationTypes.None);
          t?.Complete(GeomOperationTypes.None | GeomOperationTypes.None | GeomOperationTypes.ForceFullUpdate | GeomOperationTypes.Geometry);
        }
      }
    }

    /// <summary>
    /// Routes through the Distance setter, so snapping, the scale prompt and the write to the
    /// linked dimension all apply.
    /// </summary>
    public override void SetDimensionValue(double newValue)
    {
      Distance = new Distance(newValue);
    }

    /// <summary>
    /// Value in universal units, read back from Distance.
    /// </summary>
    public override double GetDimensionValue()
    {
      return Distance.InUniversal();
    }

    /// <summary>
    /// Not serialized. While false, UpdateInPlace keeps retyping from the cursor and execution
    /// leaves the dimension live; once true, execution finishes it through
    /// FinishExecuteInternalCreateDimension.
    /// </summary>
    [NonSerialized]
    public bool FinishedDynamicSketch = false;


    /// <summary>
    /// Passes no executive to the base.
    /// </summary>
    public CreateSketchGenericDimensionCmd() : base(null)
    { }

    /// <summary>
    /// An owner that isn't a SketchExecutive reaches the base as null because of the as cast.
    /// </summary>
    public CreateSketchGenericDimensionCmd(object owner) : base(owner as SketchExecutive)
    {

    }
    /// <summary>
    /// The order of the copied edge IDs is the order execution links them in and the order the
    /// Distance setter checks against.
    /// </summary>
    public CreateSketchGenericDimensionCmd(SketchExecutive executive, IwTArray<Guid> edges, IwTArray<Guid> verts, IwVector3d position) : base(executive)
    {
      EdgeIDs.Append(edges);
      VertIDs.Append(verts);
      Position = position;
    }

    /// <summary>
    /// Normalises the selection and, when DimensionID has no dimension, calls Send to get one. It
    /// then retypes and repositions that dimension from Position. Returns None for an empty
    /// selection or a lone vertex with no edge hit, and ForceFullUpdate otherwise.
    /// </summary>
    protected override GeomOperationTypes UpdateInPlace()
    {
      IwSketch sketch = SketchExec.Sketch;
      int edgeCount = EdgeIDs.Size;
      int vertCount = VertIDs.Size;

      if (edgeCount == 0 && vertCount == 0)
      {
        return GeomOperationTypes.None;
      }

      // Two points take priority: any picked edges are dropped so the result is a points distance.
      if ((vertCount == 2) && (edgeCount > 0))
      {
        EdgeIDs.ReSet();
        edgeCount = 0;
      }

      // A single vertex needs a partner edge; the last edge under the cursor is used, and without
      // one nothing is built yet.
      if (vertCount == 1 && edgeCount == 0)
      {
        if (LastSubObjectHit is IwSketchEdge lastEdgeHit)
        {
          EdgeIDs.Add(lastEdgeHit.UniqueGUID);
        }
        else
        {

          return GeomOperationTypes.None;
        }
      }

      IwSketchDimension dim = sketch.GetDimensionFromGuid(DimensionID);

      // Send is called and the lookup repeated; if it still finds nothing, the type and offset
      // steps are skipped.
      if (dim == null)
      {
        Send();
        dim = sketch.GetDimensionFromGuid(DimensionID);
      }

      if (dim != null)
      {
        // After the dynamic phase the type is fixed and only the offset follows the cursor.
        if (!FinishedDynamicSketch)
        {
          SetDimensionTypeBasedOnPosition(dim, Position);
        }
        dim.UpdateOffsetVector(Position);
      }

      return GeomOperationTypes.None | GeomOperationTypes.None | GeomOperationTypes.ForceFullUpdate;

    }

    /// <summary>
    /// Two lines give an angle or, within 0.1 degrees of parallel, a point-line distance; an edge
    /// with a vertex gives a point-line distance. Otherwise the two end points are boxed and the
    /// cursor's place picks horizontal, vertical, points distance or edge length. Types outside the
    /// six listed cases are left alone.
    /// </summary>
    public void SetDimensionTypeBasedOnPosition(IwSketchDimension dim, IwVector3d position)
    {
      // Links added by an earlier preview, such as an extra line or vertex, are removed from the
      // end until the dimension holds no more edges and vertices than the command's ID lists.
      while (EdgeIDs.Size < dim.Edges.Size)
      {
        IwSketchEdge edge = dim.Edges.LastElement;
        dim.UnlinkObjects(edge);
      }

      while (VertIDs.Size < dim.Vertices.Size)
      {
        IwSketchVertex vert = dim.Vertices.LastElement;
        dim.UnlinkObjects(vert);
      }

      // More than two picked objects have no position-based type.
      if (EdgeIDs.Size + VertIDs.Size > 2)
      {
        return;
      }

      IwConstraintType currentType = dim.ConstraintType;

      bool radial = false;
      {
        switch (currentType)
        {
          case IwConstraintType.AngleDimension:
          case IwConstraintType.EdgeLengthDimension:
          case IwConstraintType.PointLineDistanceDimension:
          case IwConstraintType.PointsDistanceDimension:
          case IwConstraintType.HorizontalDimension:
          case IwConstraintType.VerticalDimension:
            {
              IwVector3d pt1 = IwVector3d.Zero;
              IwVector3d pt2 = IwVector3d.Zero;

              if (dim.Edges.Size > 0)
              {
                // With two edges and no hit, the second edge acts as the hit edge so the two-line
                // tests below run.
                if (LastSubObjectHit == null && dim.Edges.Size == 2)
                {
                  LastSubObjectHit = dim.Edges[1];
                }
                // Only a line hit that differs from the first edge is compared with it.
                if (LastSubObjectHit is IwSketchLineEdge lastLine && LastSubObjectHit != dim.Edges.FirstElement)
                {
                  IwSketchLineEdge line1 = LastSubObjectHit as IwSketchLineEdge;
                  IwSketchLineEdge line2 = dim.Edges.FirstElement as IwSketchLineEdge;

                  IwVector3d dir1 = line1.EndPoint - line1.StartPoint;
                  IwVector3d dir2 = line2.EndPoint - line2.StartPoint;

                  bool parallel = false;
                  if (dir1.Dot(dir2) < 0)//flip the direction to get in the same direction
                  {
                    dir2 = -dir2;
                  }

                  // Directions within 0.1 degrees count as parallel; because of the flip,
                  // anti-parallel lines also qualify.
                  if (dir1.AngleBetweenInDegrees(dir2) < .1)
                  {
                    parallel = true;
                  }

                  if (parallel)
                  {
                    // Parallel lines become a point-line distance; the hit line is linked and the
                    // value re-read from the geometry only when the dimension holds one edge.
                    if (dim.Edges.Size > 0)
                    {
                      dim.ConstraintType = IwConstraintType.PointLineDistanceDimension;
                      if (dim.Edges.Size == 1)
                      {
                        dim.LinkToToOtherObject(line1);
                        dim.UpdateValueFromGeometry();
                      }
                    }

                    dim.UpdateOffsetVector(position);
                    return;
                  }
                  else
                  {
                    // Non-parallel lines become an angle dimension, linking the hit line when the
                    // dimension holds one edge.
                    if (dim.Edges.Size == 1)
                    {
                      dim.ConstraintType = IwConstraintType.AngleDimension;
                      dim.LinkToToOtherObject(LastSubObjectHit as IwSketchEdge);
                      dim.UpdateValueFromGeometry();
                    }
                    dim.UpdateOffsetVector(position);
                    return;
                  }

                }
                else
                {
                  // One edge with a vertex, either hit or already linked, gives a point-line
                  // distance; the vertex is linked only if none is.
                  if (dim.Edges.Size == 1 && (LastSubObjectHit is IwSketchVertex || dim.Vertices.Size == 1))
                  {
                    if (dim.Vertices.Size == 0)
                    {
                      dim.LinkToToOtherObject(LastSubObjectHit as IwSketchVertex);
                    }
                    dim.ConstraintType = IwConstraintType.PointLineDistanceDimension;
                    dim.UpdateOffsetVector(position);
                    return;
                  }
                  else
                  {
                    // Otherwise the edge is measured by its own start and end points.
                    pt1 = dim.Edges.FirstElement.StartPoint;
                    pt2 = dim.Edges.FirstElement.EndPoint;
                  }

                }
                // Reached only for a single edge measured by its own end points; this turns the
                // in-extent case into an edge length dimension rather than a points distance.
                radial = true;
              }
              else
              {
                // One vertex with an edge, linked or hit, gives a point-line distance; pt1 and pt2
                // stay at the origin for the steps below.
                if (dim.Vertices.Size == 1 && (dim.Edges.Size > 0 || LastSubObjectHit is IwSketchEdge))
                {
                  if (dim.Edges.Size == 0)
                  {
                    dim.LinkToToOtherObject(LastSubObjectHit as IwSketchEdge);
                  }
                  dim.ConstraintType = IwConstraintType.PointLineDistanceDimension;
                  dim.UpdateOffsetVector(position);
                }
                else
                {
                  // Two vertices are measured between the first and last; a lone vertex gives the
                  // same point twice.
                  pt1 = dim.Vertices.FirstElement.Point;
                  pt2 = dim.Vertices.LastElement.Point;
                }
              }
              // A box around the two points, grown by the relative factor 0.1. A cursor inside it
              // gives a direct distance; a cursor outside it gives a horizontal or vertical one.
              IwExtent3d extent = new IwExtent3d();
              extent.Init();

              extent.AddPoint3d(pt1);
              extent.AddPoint3d(pt2);

              extent.ExpandRelative(.1);
              IwVector3d dir = pt2 - pt1;


              
              double length = dir.Length();
              dir.Unitize();

              
              IwVector3d align = dir * IwVector3d.UnitZ;
              align.Unitize();

              IwGeometryUtilities.LineClosestPoint(pt1, dir, position, out double t);

              IwVector3d dirPosCloset = pt1 + t * dir;
              IwVector3d direction = position - dirPosCloset;

              // A cursor lying on the line gives a zero offset; a fixed diagonal keeps Unitize
              // from working on a zero vector.
              if (direction.Length() < 1e-12)
              {
                direction.x = 0.1;
                direction.y = 0.1;
              }

              double val2 = direction.Length();

              direction.Unitize();

              // align is flipped to point toward the cursor's side of the line.
              if (align.Dot(direction) < 0.0)
              {
                align = -align;
              }

              IwVector3d segMidpoint = (pt1 + pt2) / 2.0;
              IwVector3d dirPosCloset2 = position - segMidpoint;

              dirPosCloset2.Unitize();

              double outAngle = align.AngleBetweenInDegrees(dirPosCloset2);


              // With the 1e-12 tolerance, only the grown box itself counts as inside.
              if (!extent.ContainsPoint3d(position, 1e-12))
              {
                IwVector3d vec = position - segMidpoint;
             
                // Cursor mostly to the side of the midpoint, with end points at different heights,
                // gives a vertical dimension measuring the y difference. Example: points (0,0) and
                // (3,4) give 4. Equal heights fall through to the other branch.
                if (Math.Abs(vec.x) > Math.Abs(vec.y) && Math.Abs(pt1.y - pt2.y) > 1e-6)
                {
                  if (dim.ConstraintType != IwConstraintType.VerticalDimension)
                  {
                    dim.ConstraintType = IwConstraintType.VerticalDimension;
                    double dist = Math.Abs(pt1.y - pt2.y);

                    dim.Value = IwMath.SnapAndTruncate(dist);
                  }

                  dim.UpdateOffsetVector(position);
                  return;
                }

                else
                {
                  // Otherwise a horizontal dimension measures the x difference; with points (0,0)
                  // and (3,4) the value is 3. If both the x and y differences are tiny the type is
                  // left unchanged.
                  if (Math.Abs(pt1.x - pt2.x) > 1e-6)
                  {
                    if (dim.ConstraintType != IwConstraintType.HorizontalDimension)
                    {
                      dim.ConstraintType = IwConstraintType.HorizontalDimension;
                      double dist = Math.Abs(pt1.x - pt2.x);

                      dim.Value = IwMath.SnapAndTruncate(dist);
                    }

                    dim.UpdateOffsetVector(position);
                    return;
                  }
                }

              }
              else
              {
                // Inside the box, a lone edge measured by its end points becomes an edge length
                // and two points become a points distance; both use the straight distance, for
                // example 5 for (0,0) and (3,4).
                IwConstraintType type = IwConstraintType.PointsDistanceDimension;
                if(radial)
                {
                  type = IwConstraintType.EdgeLengthDimension;
                }

                // Value and offset change only when the type changes, so repeated moves inside the
                // box leave them as they are.
                if (dim.ConstraintType != type)
                {
                  dim.ConstraintType = type;

                  double distance = pt1.DistanceBetween(pt2);
                  dim.Value = IwMath.SnapAndTruncate(distance);

                  dim.UpdateOffsetVector(position);
                }
              }
            }
            break;
          default:
            break;
        }
      }
    }



    /// <summary>
    /// Notifications are off for the whole build, which also disables the Distance setter's
    /// edge-swap relink; the previous setting is restored in finally even when an exception leaves
    /// the method.
    /// </summary>
    protected override GeomCommandExecutionResult ExecuteInternal()
    {
      IwSketch sketch = SketchExec.Sketch;
      bool oldValue = DisablePropertyChangeNotification;
      DisablePropertyChangeNotification = true;
      try
      {
        return ExecuteDimensionInternal(sketch);
      }
      finally
      {
        DisablePropertyChangeNotification = oldValue;
      }
    }

    private GeomCommandExecutionResult ExecuteDimensionInternal(IwSketch sketch)
    {
      double dimValue;

      // The starting value is the current Distance; cases below that compute a measurement
      // overwrite dimValue, and the others keep it.
      var currentDistance = Distance;

      dimValue = currentDistance.DistanceInUnits;

      // Undo state is written before any link or constraint changes.
      WriteSketchToUndoStream(SketchExec.Sketch);

      // EdgeLengthDimension is the default when no branch below sets a type.
      IwConstraintType type = IwConstraintType.EdgeLengthDimension;

      IwTArray<IwSketchEdge> edges = new IwTArray<IwSketchEdge>();
      IwTArray<IwSketchVertex> verts = new IwTArray<IwSketchVertex>();

      if (VertIDs.Size > 0)
      {
        IwSketchVertex vert1 = sketch.GetVertexFromGuid(VertIDs[0]);
        // Two vertices give a points distance, ignoring any picked edge.
        if (VertIDs.Size == 2)
        {
          verts.Add(vert1);

          verts.Add(sketch.GetVertexFromGuid(VertIDs[1]));

          type = IwConstraintType.PointsDistanceDimension;
        }
        else if (EdgeIDs.Size > 0)
        {
          IwSketchEdge otherEdge = sketch.GetEdgeFromGuid(EdgeIDs[0]);
          if (otherEdge == null)
          {
            return new GeomCommandExecutionResult(GeomOperationTypes.Error | GeomOperationTypes.ForceFullUpdate);
          }

          // A vertex that is an end of the chosen edge is rejected with an error result.
          foreach (IwSketchVertex vert in otherEdge.Vertices)
          {
            if (vert == vert1)
            {
              return new GeomCommandExecutionResult(GeomOperationTypes.Error | GeomOperationTypes.ForceFullUpdate);
            }
          }

          // For arcs and circles, CalculateRadius measures the curve alone (radius for an arc,
          // diameter for a circle); otherwise the vertex-to-curve distance is linked.
          if (otherEdge.IsArc)
          {
            if (CalculateRadius)
            {
              type = IwConstraintType.RadialDimension;
              edges.Add(otherEdge);
            }
            else
            {
              type = IwConstraintType.PointCircleDistanceDimension;
              verts.Add(vert1);
              edges.Add(otherEdge);
            }
          }

          else if (otherEdge.IsCircle)
          {
            if (CalculateRadius)
            {
              type = IwConstraintType.DiameterDimension;
              edges.Add(otherEdge);
            }
            else
            {
              type = IwConstraintType.PointCircleDistanceDimension;
              verts.Add(vert1);
              edges.Add(otherEdge);
            }
          }
          else if (otherEdge.IsLine)
          {
            type = IwConstraintType.PointLineDistanceDimension;
            verts.Add(vert1);
            edges.Add(otherEdge);
          }
          else
          {
            return new GeomCommandExecutionResult(GeomOperationTypes.Error | GeomOperationTypes.ForceFullUpdate);
          }
        }
      }
      else if (EdgeIDs.Size == 1)
      {
        // One edge alone: a line gives its length, a circle its diameter, an arc its radius; any
        // other edge kind fails.
        IwSketchEdge edge = sketch.GetEdgeFromGuid(EdgeIDs[0]);
        if(edge == null)
        {
          return new GeomCommandExecutionResult(GeomOperationTypes.Error | GeomOperationTypes.ForceFullUpdate);
        }

        if (edge.IsLine)
        {
          type = IwConstraintType.EdgeLengthDimension;
          edges.Add(edge);

          IwVector3d p1p2 = (edge).EndPoint - (edge).StartPoint;

          // Goes through the Distance setter; dimValue itself is not updated here.
          SetDimensionValue(p1p2.Length());
        }
        else if (edge.IsCircle)
        {
          type = IwConstraintType.DiameterDimension;


          // Diameter is twice the radius, snapped: radius 2.5 gives 5.
          Distance = new Distance(IwMath.SnapAndTruncate((edge).Radius * 2));

          edges.Add(edge);


        }

        else if (edge.IsArc)
        {
          type = IwConstraintType.RadialDimension;


          Distance = new Distance(IwMath.SnapAndTruncate((edge).Radius));
          edges.Add(edge);
          if (edge is IwSketchArcEdge arc)
          {
            // Vertices[1] is taken as the arc centre and [0], [2] as its ends; the label sits 1.3
            // radii out along their mid direction. Centre (0,0) with ends (1,0) and (0,1) gives
            // mid (0.5,0.5) and Position about (0.92,0.92). Ends whose midpoint is the centre fall
            // back to the first end's direction.
            IwVector3d c = arc.Vertices[1].Point;
            IwVector3d p1 = arc.Vertices[0].Point;
            IwVector3d p2 = arc.Vertices[2].Point;
            IwVector3d mid = ((p1 + p2) / 2.0) - c;
            if (mid.Length() < 1e-12)
            {
              mid = p1 - c;
            }
            mid.Unitize();
            Position = c + mid * (arc.Radius * 1.3);
          }

        }
        else
        {
          return new GeomCommandExecutionResult(GeomOperationTypes.Error | GeomOperationTypes.ForceFullUpdate);
        }
      }
      else if (EdgeIDs.Size == 2)
      {
        IwSketchEdge edge1 = sketch.GetEdgeFromGuid(EdgeIDs[0]);
        IwSketchEdge edge2 = sketch.GetEdgeFromGuid(EdgeIDs[1]);


        if (edge1 == null || edge2 == null)
        {
          return new GeomCommandExecutionResult(GeomOperationTypes.Error | GeomOperationTypes.ForceFullUpdate);
        }

        if (edge1.IsLine && edge2.IsLine)
        {
          IwSketchLineEdge line1 = edge1 as IwSketchLineEdge;
          IwSketchLineEdge line2 = edge2 as IwSketchLineEdge;

          if (line1 == null || line2 == null)
          {
            return new GeomCommandExecutionResult(GeomOperationTypes.Error | GeomOperationTypes.ForceFullUpdate);
          }

          // Buffers receive the closest-point parameters; only the returned precision is used
          // below.
          double[] s = new double[4];
          double[] t1 = new double[4];
          double[] t2 = new double[4];

          IwGeometryUtilities.SegmentSegmentClosestPoint(line1.StartPoint, line1.EndPoint, line2.StartPoint, line2.EndPoint, 1e-6, out int precision, s, t1, t2);

          //the lines are too far apart or do not point towards each other enough, probably want to locate them again
          if (precision == 0)
          {
            return new GeomCommandExecutionResult(GeomOperationTypes.Error | GeomOperationTypes.ForceFullUpdate);
          }


          // reverseOrder decides which line is linked first in the angle case.
          double angle = IwConstraintOrDimensionAbstract.ComputeAngleFromLines(line1, line2, out bool reverseOrder);

          // An angle under 1e-6 counts as parallel. The value is then the distance from line2's
          // start to the infinite line through line1, and a Parallel constraint is built if the
          // lines don't already have one.
          if (angle < 1e-6)
          {
            type = IwConstraintType.PointLineDistanceDimension;

            IwVector3d dir = line1.EndPoint - line1.StartPoint;
            dir.Unitize();
            IwGeometryUtilities.LinePointDistance(line1.StartPoint, dir, line2.StartPoint, out double dist);

            dimValue = dist;

            edges.Add(edge1);
            edges.Add(edge2);
            if (!(line1.AreConstrainedParallel(line2)))
            {
              IwSketchConstraint newcon = new IwSketchConstraint(IwConstraintType.Parallel, sketch, line1, line2);
            }
          }
          else
          {
            if (reverseOrder)
            {
              edges.Add(edge2);
              edges.Add(edge1);
            }
            else
            {
              edges.Add(edge1);
              edges.Add(edge2);
            }
            type = IwConstraintType.AngleDimension;
            dimValue = angle;
          }
        }
        else if ((edge1.IsLine && edge2.IsCircle) || (edge2.IsLine && edge1.IsCircle))
        {
          // Line goes first and circle second in edges, whichever order they were picked.
          IwSketchLineEdge line1 = edge1 as IwSketchLineEdge;
          IwSketchCircleEdge circle = null;
          if (line1 == null)
          {
            line1 = edge2 as IwSketchLineEdge;
            circle = edge1 as IwSketchCircleEdge;
            edges.Add(edge2);
            edges.Add(edge1);
          }
          else
          {
            circle = edge2 as IwSketchCircleEdge;
            edges.Add(edge1);
            edges.Add(edge2);
          }

          IwVector3d center = circle.CenterOfCircleOrArc;
          IwVector3d dir = line1.EndPoint - line1.StartPoint;

          // The gap is centre distance minus radius, so 5 minus 2 gives 3; a line touching or
          // cutting the circle leaves no positive gap, and 1 is used.
          IwGeometryUtilities.LinePointDistance(line1.StartPoint, dir, center, out double dist);

          dist -= circle.Radius;

          if (dist > 0)
          {
            dimValue = dist;
          }
          else
          {
            dimValue = 1;
          }

          type = IwConstraintType.LineCircleDistanceDimension;


        }
        else if (edge1.IsCircle && edge2.IsCircle)
        {
          type = IwConstraintType.CirclesDistanceDimension;
          double centerDist = edge1.CenterOfCircleOrArc.DistanceBetween(edge2.CenterOfCircleOrArc);
          double sumOfRadii = edge1.RadiusOfCirOrArc + edge2.RadiusOfCirOrArc;
          double maxRadii = Math.Max(edge1.RadiusOfCirOrArc, edge2.RadiusOfCirOrArc);
          double minRadii = Math.Min(edge1.RadiusOfCirOrArc, edge2.RadiusOfCirOrArc);

          // Separate circles take the gap between rims, written through the Distance setter rather
          // than dimValue: centres 10 apart with radii 3 and 2 give 5.
          if (sumOfRadii < centerDist)
          {
            Distance = new Distance(centerDist - sumOfRadii);
          }
          else
          {


            // Overlapping or nested circles take the larger radius minus centre distance and the
            // smaller radius; radii 5 and 1 with centres 2 apart give 2, and non-positive results
            // fall back to 1.
            double dist = maxRadii - (centerDist + minRadii);

            if (dist > 0)
            {
              dimValue = dist;
            }
            else
            {
              dimValue = 1;
            }

          }
          edges.Add(edge1);
          edges.Add(edge2);
        }
        else
        {
          return new GeomCommandExecutionResult(GeomOperationTypes.Error | GeomOperationTypes.ForceFullUpdate);
        }
      }
      else
      {
        // No vertices with zero or more than two edges cannot be dimensioned.
        return new GeomCommandExecutionResult(GeomOperationTypes.Error | GeomOperationTypes.ForceFullUpdate);
      }

      // An existing dimension from DimensionID is reused: its type and value are replaced, all old
      // links are swapped for the new edges and vertices, and the offset follows Position.
      IwSketchDimension dim = sketch.GetDimensionFromGuid(DimensionID);
      if (dim == null)
      {
        dim = new IwSketchDimension(sketch, edges, verts, Position, type, dimValue);
      }
      else
      {
        dim.ConstraintType = type;
        dim.Value = dimValue;

        IwTArray<IwSketchEdge> oldEdges = dim.Edges;
        IwTArray<IwSketchVertex> oldVerts = dim.Vertices;


        foreach (IwSketchEdge Edg in oldEdges)
        {
          dim.UnlinkObjects(Edg);
        }

        foreach (IwSketchVertex Vrt in oldVerts)
        {
          dim.UnlinkObjects(Vrt);
        }

        foreach (IwSketchEdge Edg in edges)
        {
          dim.LinkToToOtherObject(Edg);


        }
        foreach (IwSketchVertex Vrt in verts)
        {
          dim.LinkToToOtherObject(Vrt);


        }

        dim.UpdateOffsetVector(Position);
      }

      // While dynamic, the ID is kept for later updates, and both the dimension and Distance are
      // set from GetDimensionValue, so the current Distance overrides dimValue here.
      if (!(FinishedDynamicSketch))
      {
        DimensionID = dim.UniqueGUID;

        double dimVal = GetDimensionValue();
        dim.Value = dimVal;
        Distance = new Distance(dimVal);

        return new GeomCommandExecutionResult(GeomOperationTypes.None | GeomOperationTypes.None | GeomOperationTypes.ForceFullUpdate | GeomOperationTypes.Geometry);
      }
      else
      {
        // Once dynamic placement is over, the dimension is handed to
        // FinishExecuteInternalCreateDimension.
        return FinishExecuteInternalCreateDimension(dim.UniqueGUID);
      }


    }

    /// <summary>
    /// Always true, so this command reports in-place updating as available in every state.
    /// </summary>
    protected override bool CanUpdateInPlace()
    {
      return true;
    }
  }
}

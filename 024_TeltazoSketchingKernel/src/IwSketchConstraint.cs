/*
 * Models a single constraint inside a sketch: it records the constrained edges and vertices, a
 * numeric value and a constraint type, and keeps a two-way link by adding itself to each entity's
 * SketchConstraints list. Every constructor registers the object with its sketch through
 * InsertSketchConstraint and, when the sketch has a ConstraintIdMapper, takes an ID from it; only
 * the copy constructor used across sketches keeps the source ID instead. GenerateGraphics turns
 * the current entity geometry into small display curves sized in multiples of pixelSize, and
 * CreateArrow supplies the arrowheads. RemoveVertex, RemoveEdge and Dispose undo the two-way links
 * and then ask the sketch to clean up. WriteToDB and ReadFromDB store entities as integer indices,
 * so the arrays passed to ReadFromDB must be ordered to match the UserIndex1 values that were
 * written.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using System;

using IwSketch = Teltazo.SolidsSharp.Sketch.IwSketch;

namespace Teltazo.SketchingKernel
{
  /// <summary>
  /// A constraint does not own its edges or vertices; it only references them, and each referenced
  /// entity references it back through SketchConstraints. It does own the display curves in
  /// m_curves.
  /// </summary>
  public class IwSketchConstraint : IwTopology, IIdentifiable
  {
    /// <summary>
    /// Numeric parameter of the constraint. The typed constructors take it from their value
    /// argument, which defaults to 0.0, and it is written to and read from the database.
    /// </summary>
    protected double m_value;
    /// <summary>
    /// Owning sketch. The constructors insert this constraint into it, and RemoveVertex, RemoveEdge
    /// and Dispose call its CleanupInvalidObjects.
    /// </summary>
    protected IwSketch m_sketchExec;
    /// <summary>
    /// Entries added by the constructors or by ReadFromDB are matched by this constraint appearing
    /// in the vertex's SketchConstraints list. The same vertex may appear more than once, which is
    /// why RemoveVertex loops.
    /// </summary>
    protected IwTArray<IwSketchVertex> m_verts = new IwTArray<IwSketchVertex>();
    /// <summary>
    /// Same pairing rule as m_verts, applied to the edge's SketchConstraints list.
    /// </summary>
    protected IwTArray<IwSketchEdge> m_edges = new IwTArray<IwSketchEdge>();
    /// <summary>
    /// Display geometry rebuilt by GenerateGraphics and CreateArrow. Its contents are disposed in
    /// Dispose(true).
    /// </summary>
    protected IwTArray<IwCurve> m_curves = new IwTArray<IwCurve>();
    protected IwTArray<IwVector3d> m_positions = new IwTArray<IwVector3d>();
    /// <summary>
    /// Set by the sketch's ConstraintIdMapper when one exists, copied from the source by the
    /// cross-sketch copy constructor, or read from the database. Otherwise it stays 0.
    /// </summary>
    protected int m_identifier;
    protected IwConstraintType m_type;
    /// <summary>
    /// True only when the single-edge constructor is used, or when the value is copied from a
    /// source constraint or read from the database.
    /// </summary>
    protected bool m_onlyOneThingConstrained;

    public double Value
    {
      get { return m_value; }
      set { m_value = value; }
    }

    /// <summary>
    /// Returns the live array. Adding or removing through it skips the SketchConstraints back-links
    /// that the constructors and the Remove methods maintain.
    /// </summary>
    public IwTArray<IwSketchVertex> Vertices
    {
      get { return m_verts; }
    }
    /// <summary>
    /// Live array, with the same caveat as Vertices.
    /// </summary>
    public IwTArray<IwSketchEdge> Edges
    {
      get { return m_edges; }
    }
    /// <summary>
    /// Live array of the curves built by GenerateGraphics.
    /// </summary>
    public IwTArray<IwCurve> Curves
    {
      get { return m_curves; }
    }
    public IwSketch SketchExecutive
    {
      get { return m_sketchExec; }
      set { m_sketchExec = value; }
    }
    /// <summary>
    /// The setter replaces the ID directly and does not go through the sketch's ConstraintIdMapper.
    /// </summary>
    public int UniqueId
    {
      get { return m_identifier; }
      set { m_identifier = value; }
    }
    public IwConstraintType ConstraintType { get { return m_type; } }
    public bool OnlyOneThingConstrained { get { return m_onlyOneThingConstrained; } }
    public IwVector3d PlacementOffset { get; set; }

    /// <summary>
    /// Bare constructor. The type stays at its default, and no edges or vertices are attached, so
    /// the caller has to fill Edges and Vertices itself.
    /// </summary>
    public IwSketchConstraint(IwSketch pExec)
    {
      m_sketchExec = pExec;
      m_value = 0.0;
      m_onlyOneThingConstrained = false;

      // The constraint is inserted into the sketch before any ID is assigned. Without a mapper,
      // m_identifier stays 0.
      pExec.InsertSketchConstraint(this);
      if (pExec.ConstraintIdMapper != null)
        pExec.ConstraintIdMapper.AssignID(this);
    }

    /// <summary>
    /// Copy constructor. Edges and vertices are copied. Within the same sketch the copied entities
    /// get this constraint added to their SketchConstraints; across sketches they do not.
    /// </summary>
    public IwSketchConstraint(IwSketch pExec, IwSketchConstraint crSource)
    {
      // Copies flags, UserIndex2, value, the single-entity flag, the type and the entity lists
      // from the source. m_curves is not copied, so the new constraint has no graphics until
      // GenerateGraphics runs.
      SketchExecutive = pExec;
      pExec.InsertSketchConstraint(this);

      SetAllFlags(crSource.GetAllFlags());
      UserIndex2 = crSource.UserIndex2;
      Value = crSource.Value;
      m_onlyOneThingConstrained = crSource.OnlyOneThingConstrained;
      m_type = crSource.ConstraintType;

      // The source's edge and vertex objects themselves are appended here; no new entities are
      // created in this constructor.
      Edges.Append(crSource.Edges);
      Vertices.Append(crSource.Vertices);

      // When copying within the same sketch, a fresh ID is taken so two constraints do not share
      // one, when the sketch has a mapper.
      if (crSource.SketchExecutive == SketchExecutive)
      {
        // The back-links are added only in this same-sketch branch. After a cross-sketch copy, the
        // shared entities do not list the new constraint.
        foreach (IwSketchEdge edge in Edges)
          edge.SketchConstraints.Add(this);
        foreach (IwSketchVertex vert in Vertices)
          vert.SketchConstraints.Add(this);
        if (SketchExecutive.ConstraintIdMapper != null)
          SketchExecutive.ConstraintIdMapper.AssignID(this);
        return;
      }

      // Cross-sketch copy: the mapper is not called, so the copy carries the source's ID.
      m_identifier = crSource.m_identifier;
    }

    // Single edge constraint.
    public IwSketchConstraint(IwConstraintType type, IwSketch sketch, IwSketchEdge edge, double value = 0.0)
    {
      m_value = value;
      m_sketchExec = sketch;
      m_type = type;
      m_onlyOneThingConstrained = true;

      // Registration and ID assignment happen before the edge is linked, so the edge is never left
      // pointing at an unregistered constraint.
      sketch.InsertSketchConstraint(this);
      if (sketch.ConstraintIdMapper != null)
        sketch.ConstraintIdMapper.AssignID(this);

      // The edge is added to this constraint and the constraint to the edge's list, which keeps
      // both sides in step.
      m_edges.Add(edge);
      edge.SketchConstraints.Add(this);
    }
    // Two edge constraint.
    public IwSketchConstraint(IwConstraintType type, IwSketch sketch, IwSketchEdge edge0, IwSketchEdge edge1, double value = 0.0)
    {
      m_value = value;
      m_sketchExec = sketch;
      m_type = type;
      m_onlyOneThingConstrained = false;

      sketch.InsertSketchConstraint(this);
      if (sketch.ConstraintIdMapper != null)
        sketch.ConstraintIdMapper.AssignID(this);

      m_edges.Add(edge0);
      m_edges.Add(edge1);
      edge0.SketchConstraints.Add(this);
      edge1.SketchConstraints.Add(this);
    }
    // Two vertex constraint.
    public IwSketchConstraint(IwConstraintType type, IwSketch sketch, IwSketchVertex vert0, IwSketchVertex vert1, double value = 0.0)
    {
      m_value = value;
      m_sketchExec = sketch;
      m_type = type;
      m_onlyOneThingConstrained = false;

      sketch.InsertSketchConstraint(this);
      if (sketch.ConstraintIdMapper != null)
        sketch.ConstraintIdMapper.AssignID(this);

      m_verts.Add(vert0);
      m_verts.Add(vert1);
      vert0.SketchConstraints.Add(this);
      vert1.SketchConstraints.Add(this);
    }
    // Vertex edge constraint.
    public IwSketchConstraint(IwConstraintType type, IwSketch sketch, IwSketchVertex vert, IwSketchEdge edge, double value = 0.0)
    {
      m_value = value;
      m_sketchExec = sketch;
      m_type = type;
      m_onlyOneThingConstrained = false;

      sketch.InsertSketchConstraint(this);
      if (sketch.ConstraintIdMapper != null)
        sketch.ConstraintIdMapper.AssignID(this);

      m_verts.Add(vert);
      m_edges.Add(edge);
      vert.SketchConstraints.Add(this);
      edge.SketchConstraints.Add(this);
    }

    /// <summary>
    /// Clears the caller's array first, then fills it with the current edges. The caller gets a
    /// separate list that stays stable while Edges itself changes, which is what Dispose relies on.
    /// </summary>
    public void GetSketchEdges(IwTArray<IwSketchEdge> rSketchEdges)
    {
      rSketchEdges.ReSet();
      rSketchEdges.Append(Edges);
    }

    /// <summary>
    /// Same snapshot pattern as GetSketchEdges, for vertices.
    /// </summary>
    public void GetSketchVertices(IwTArray<IwSketchVertex> rSketchVertices)
    {
      rSketchVertices.ReSet();
      rSketchVertices.Append(Vertices);
    }

    /// <summary>
    /// Same snapshot pattern, for the display curves.
    /// </summary>
    public void GetConstraintCurves(IwTArray<IwCurve> rCurves)
    {
      rCurves.ReSet();
      rCurves.Append(Curves);
    }

    /// <summary>
    /// Adds two short segments that meet at endPoint and form an arrowhead pointing from startPoint
    /// toward endPoint. The barbs start 8 pixels back along the shaft and sit 4 pixels to either
    /// side of it.
    /// </summary>
    protected void CreateArrow(IwVector3d startPoint, IwVector3d endPoint, double pixelSize)
    {
      // Example: with pixelSize 0.5, arrowSize is 4, so each barb starts 4 units behind the tip
      // and 2 units to the side.
      double arrowSize = 8.0 * pixelSize;

      IwVector3d dirVec = endPoint - startPoint;
      dirVec.Length();
      dirVec.Unitize();

      IwVector3d normalVec = new IwVector3d();
      IwVector3d startPointVector = startPoint - IwVector3d.Zero;
      // The position of startPoint crossed with the shaft direction gives a vector normal to both.
      // For points in the XY plane that normal lies along ±Z. If startPoint lies on the line
      // through the origin along the shaft, the result is zero.
      startPointVector.CrossProduct(dirVec, out normalVec);
      IwVector3d dirVec2 = new IwVector3d();
      // Crossing that normal with the shaft gives the sideways direction for the barbs. The length
      // check avoids unitizing a zero vector; in that case dirVec2 stays zero and both barbs
      // collapse onto the shaft.
      normalVec.CrossProduct(dirVec, out dirVec2);
      if (dirVec2.Length() > 1.0E-12)
        dirVec2.Unitize();

      IwVector3d movedPoint1 = 4.0 * pixelSize * dirVec2 + arrowSize * dirVec;
      IwVector3d movedPoint2 = 4.0 * pixelSize * dirVec2 - arrowSize * dirVec;

      IwBSplineCurve curve;
      // First barb runs from tip + 4px sideways − 8px along the shaft, to the tip.
      IwBSplineCurve.CreateLineSegment(3, endPoint + movedPoint2, endPoint, out curve);

      IwBSplineCurve curve2;
      // Second barb is the mirror image: it runs from tip − 4px sideways − 8px along the shaft, to
      // the tip.
      IwBSplineCurve.CreateLineSegment(3, endPoint - movedPoint1, endPoint, out curve2);

      Curves.Add(curve);
      Curves.Add(curve2);
    }
    
    /// <summary>
    /// Rebuilds Curves from the current positions of the constrained entities. All sizes scale with
    /// pixelSize, so each symbol keeps the same screen size at any zoom. Types without a case fall
    /// to default and leave Curves unchanged.
    /// </summary>
    public void GenerateGraphics(double pixelSize)
    {
      // The +Z axis is used as the sketch normal in the cross products below, so offsets and ticks
      // lie in the XY plane.
      IwVector3d placeDir = IwVector3d.UnitZ;
      IwConstraintType type = ConstraintType;

      switch (type)
      {
        default:
          break;
        case IwConstraintType.HorizontalConstraint:
        case IwConstraintType.VerticalConstraint:
          {
            Curves.ReSet();

            double size = 10.0 * pixelSize;

            IwVector3d center;
            IwVector3d dirVec;
            // An edge takes priority. Without one, the first two vertices are used, matching
            // IsValidConstraint, which accepts either exactly one edge or at least two vertices.
            if (Edges.Size > 0)
            {
              IwSketchEdge edge = Edges[0];
              center = (edge.StartPoint + edge.EndPoint) / 2.0;
              dirVec = edge.EndPoint - edge.StartPoint;
              dirVec.Unitize();
            }
            else
            {
              center = (Vertices[0].Point + Vertices[1].Point) / 2.0;
              dirVec = Vertices[1].Point - Vertices[0].Point;
              dirVec.Unitize();
            }

            // The symbol is a segment 20 pixels long, centered on the midpoint and aligned with
            // the direction. Example: with pixelSize 0.1, it spans 1 unit on each side of the
            // midpoint.
            IwVector3d startPoint = center + size * dirVec;
            IwVector3d endPoint = center - size * dirVec;

            IwBSplineCurve curve;
            IwBSplineCurve.CreateLineSegment(3, startPoint, endPoint, out curve);
            Curves.Add(curve);
            return;
          }
        // Three layouts are used: an arc edge, a three-point arc edge, or two line edges meeting
        // at their closest point. Each layout draws a dimension arc with arrowheads at both ends.
        case IwConstraintType.AngleConstraint:
          {
            Curves.ReSet();

            double size = 25.0 * pixelSize;

            IwSketchEdge edge1 = Edges.FirstElement;

            if (edge1.CurveType == IwSketchEdgeType.Arc)
            {
              // For this edge type, the arc center is taken from the edge's next-to-last sketch
              // vertex.
              IwVector3d center2 = edge1.SketchVertices.NextToLastElement.Point;
              IwVector3d startPoint = edge1.StartPoint;
              IwVector3d endPoint = edge1.EndPoint;

              IwVector3d dirVec = startPoint - center2;
              IwVector3d dirVec2 = endPoint - center2;
              dirVec.Unitize();
              dirVec2.Unitize();

              // When the radius exceeds 50 pixels, the dimension arc is drawn inside at radius −
              // 25px; otherwise it is drawn outside at radius + 25px. Example: with pixelSize 1,
              // radius 60 gives a dimension arc at 35, while radius 40 gives one at 65.
              if (center2.DistanceBetween(startPoint) > 2 * size)
              {
                IwVector3d newPoint = startPoint - dirVec * size;
                IwVector3d newPoint2 = endPoint - dirVec2 * size;

                IwBSplineCurve curve;
                IwBSplineCurve.CreateArcFromPoints(3, center2, newPoint, newPoint2, IwNurbCircleParam.independent, out curve);
                Curves.Add(curve);

                IwVector3d perpDir = new IwVector3d();
                IwVector3d startPointVector = newPoint - center2;
                // Crossing the radial vector with +Z gives the tangent to the dimension arc at
                // newPoint.
                startPointVector.CrossProduct(IwVector3d.UnitZ, out perpDir);

                IwVector3d perpDir2 = new IwVector3d();
                IwVector3d startPointVector2 = newPoint2 - center2;
                startPointVector2.CrossProduct(IwVector3d.UnitZ, out perpDir2);
                perpDir.Unitize();
                perpDir2.Unitize();

                double param;
                double param2;
                // The two tangent lines meet at arrowCenter. Each CreateArrow call then points
                // along a tangent toward one end of the dimension arc.
                IwGeometryUtilities.LineLineClosestPoint(newPoint, perpDir, newPoint2, perpDir2, out param, out param2);
                IwVector3d arrowCenter = newPoint + param * perpDir;

                CreateArrow(arrowCenter, newPoint, pixelSize);
                CreateArrow(arrowCenter, newPoint2, pixelSize);

                IwBSplineCurve curve2;
                // Leader segments join the real arc's endpoints to the ends of the dimension arc.
                IwBSplineCurve.CreateLineSegment(3, startPoint, newPoint, out curve2);
                Curves.Add(curve2);

                IwBSplineCurve curve3;
                IwBSplineCurve.CreateLineSegment(3, endPoint, newPoint2, out curve3);
                Curves.Add(curve3);
                return;
              }

              // Outside placement, used for arcs too small for the inside layout; the steps mirror
              // the branch above.
              IwVector3d newPoint3 = startPoint + dirVec * size;
              IwVector3d newPoint4 = endPoint + dirVec2 * size;

              IwBSplineCurve curve4;
              IwBSplineCurve.CreateArcFromPoints(3, center2, newPoint3, newPoint4, IwNurbCircleParam.independent, out curve4);
              Curves.Add(curve4);

              IwVector3d perpDir3 = new IwVector3d();
              IwVector3d startPointVector3 = newPoint3 - center2;
              startPointVector3.CrossProduct(IwVector3d.UnitZ, out perpDir3);
              IwVector3d perpDir4 = new IwVector3d();
              IwVector3d startPointVector4 = newPoint4 - center2;
              startPointVector4.CrossProduct(IwVector3d.UnitZ, out perpDir4);
              perpDir3.Unitize();
              perpDir4.Unitize();

              double param3;
              double param4;
              IwGeometryUtilities.LineLineClosestPoint(newPoint3, perpDir3, newPoint4, perpDir4, out param3, out param4);
              IwVector3d arrowCenter2 = newPoint3 + param3 * perpDir3;
              
              CreateArrow(arrowCenter2, newPoint3, pixelSize);
              CreateArrow(arrowCenter2, newPoint4, pixelSize);

              IwBSplineCurve curve5;
              IwBSplineCurve.CreateLineSegment(3, startPoint, newPoint3, out curve5);
              Curves.Add(curve5);

              IwBSplineCurve curve6;
              IwBSplineCurve.CreateLineSegment(3, endPoint, newPoint4, out curve6);
              Curves.Add(curve6);
            }
            else if (edge1.CurveType == IwSketchEdgeType.ThreePointArc)
            {
              IwVector3d startPoint = edge1.StartPoint;
              IwVector3d endPoint = edge1.EndPoint;
              // The arc's intermediate point is read from the next-to-last vertex, and the circle
              // center is computed from start, intermediate and end points.
              IwVector3d intPoint = edge1.SketchVertices.NextToLastElement.Point;

              bool isCollinear = false;
              IwVector3d center2 = new IwVector3d();
              IwGeometryUtilities.CircleCenterFrom3Points3D(startPoint, intPoint, endPoint, out isCollinear, out center2);

              IwVector3d dirVec = startPoint - center2;
              IwVector3d dirVec2 = endPoint - center2;
              dirVec.Unitize();
              dirVec2.Unitize();

              // The dimension arc has radius 25px about the computed center, independent of the
              // arc's own radius. No leader segments are drawn in this branch.
              IwVector3d newPoint = center2 + (dirVec * size);
              IwVector3d newPoint2 = center2 + (dirVec2 * size);

              IwBSplineCurve curve;
              IwBSplineCurve.CreateArcFromPoints(3, center2, newPoint, newPoint2, IwNurbCircleParam.independent, out curve);
              Curves.Add(curve);

              IwVector3d perpDir = new IwVector3d();
              IwVector3d startPointVector = newPoint - center2;
              startPointVector.CrossProduct(IwVector3d.UnitZ, out perpDir);

              IwVector3d perpDir2 = new IwVector3d();
              IwVector3d startPointVector2 = newPoint2 - center2;
              startPointVector2.CrossProduct(IwVector3d.UnitZ, out perpDir2);
              perpDir.Unitize();
              perpDir2.Unitize();

              double param;
              double param2;
              IwGeometryUtilities.LineLineClosestPoint(newPoint, perpDir, newPoint2, perpDir2, out param, out param2);
              IwVector3d arrowCenter = newPoint + param * perpDir;

              CreateArrow(arrowCenter, newPoint, pixelSize);
              CreateArrow(arrowCenter, newPoint2, pixelSize);
            }
            else
            {
              // Line-line case: the first and last edges are treated as infinite lines through
              // their endpoints.
              IwSketchEdge edge2 = Edges.LastElement;

              IwVector3d startPoint = edge1.StartPoint;
              IwVector3d endPoint = edge1.EndPoint;
              IwVector3d startPoint2 = edge2.StartPoint;
              IwVector3d endPoint2 = edge2.EndPoint;

              IwVector3d dirVec = startPoint - endPoint;
              IwVector3d dirVec2 = startPoint2 - endPoint2;
              // Each direction is unitized only when it has non-zero length, so a degenerate edge
              // keeps a zero direction.
              if (dirVec.Length() > 1.0E-12)
                dirVec.Unitize();
              if (dirVec2.Length() > 1.0E-12)
                dirVec2.Unitize();

              double param;
              double param2;
              // When no closest point can be found, nothing is drawn. Curves was already reset, so
              // it stays empty.
              if (!IwGeometryUtilities.LineLineClosestPoint(startPoint, dirVec, startPoint2, dirVec2, out param, out param2))
              {
                IwAssert.Fails();
                return;
              }

              // The vertex of the angle is the closest point on the first line.
              IwVector3d intPoint = startPoint + dirVec * param;

              IwVector3d adjustStartPoint;
              IwVector3d adjustEndPoint;
              // adjustStartPoint and adjustEndPoint become whichever endpoint of each edge lies
              // nearer that vertex. The leader segments below end there.
              if (endPoint.DistanceBetween(intPoint) < startPoint.DistanceBetween(intPoint))
                adjustStartPoint = endPoint;
              else
                adjustStartPoint = startPoint;
              if (endPoint2.DistanceBetween(intPoint) < startPoint2.DistanceBetween(intPoint))
                adjustEndPoint = endPoint2;
              else
                adjustEndPoint = startPoint2;

              // The dimension arc's sides point toward each edge's start point; when the start
              // point coincides with the vertex, they point toward the end point instead.
              IwVector3d arrowDir = startPoint - intPoint;
              if (arrowDir.Length() <= 1.0E-12)
                arrowDir = endPoint - intPoint;
              arrowDir.Unitize();

              IwVector3d arrowDir2 = startPoint2 - intPoint;
              if (arrowDir2.Length() <= 1.0E-12)
                arrowDir2 = endPoint2 - intPoint;
              arrowDir2.Unitize();

              // The dimension arc has radius 25px about the angle vertex.
              IwVector3d newPoint = intPoint + arrowDir * size;
              IwVector3d newPoint2 = intPoint + arrowDir2 * size;

              IwBSplineCurve curve;
              IwBSplineCurve.CreateArcFromPoints(3, intPoint, newPoint, newPoint2, IwNurbCircleParam.independent, out curve);
              Curves.Add(curve);

              IwVector3d perpDir = new IwVector3d();
              IwVector3d startPointVector = newPoint - intPoint;
              startPointVector.CrossProduct(IwVector3d.UnitZ, out perpDir);

              IwVector3d perpDir2 = new IwVector3d();
              IwVector3d startPointVector2 = newPoint2 - intPoint;
              startPointVector2.CrossProduct(IwVector3d.UnitZ, out perpDir2);
              perpDir.Unitize();
              perpDir2.Unitize();

              double param3;
              double param4;
              IwGeometryUtilities.LineLineClosestPoint(newPoint, perpDir, newPoint2, perpDir2, out param3, out param4);
              IwVector3d arrowCenter = newPoint + param3 * perpDir;

              CreateArrow(arrowCenter, newPoint, pixelSize);
              CreateArrow(arrowCenter, newPoint2, pixelSize);

              double param5 = 0.0;
              double param6 = 0.0;
              // A leader is added only when the arc's end lies off the first edge segment within
              // pixelSize tolerance. This extends the edge visually out to the dimension arc.
              if (!IwGeometryUtilities.IsPointOnSegment(startPoint, endPoint, newPoint, pixelSize, out param5, out param6))
              {
                IwBSplineCurve curve2;
                IwBSplineCurve.CreateLineSegment(3, newPoint, adjustStartPoint, out curve2);
                Curves.Add(curve2);
              }

              // Same test and leader for the second edge.
              if (!IwGeometryUtilities.IsPointOnSegment(startPoint2, endPoint2, newPoint2, pixelSize, out param6, out param5))
              {
                IwBSplineCurve curve3;
                IwBSplineCurve.CreateLineSegment(3, newPoint2, adjustEndPoint, out curve3);
                Curves.Add(curve3);
              }
            }
            return;
          }
        case IwConstraintType.PointsCoincident:
        case IwConstraintType.PointOn:
          {
            Curves.ReSet();

            // Draws a full circle of radius 10px around the first vertex, in a placement aligned
            // with X and Y.
            double size = 10.0 * pixelSize;

            IwVector3d position = Vertices.FirstElement.Point;
            IwAxis2Placement newPlace = new IwAxis2Placement();
            newPlace.SetCanonical(position, IwVector3d.UnitX, IwVector3d.UnitY);

            IwBSplineCurve curve = null;
            IwBSplineCurve.CreateCircleSegment(3, newPlace, size, 0.0, 360.0, IwNurbCircleParam.independent, ref curve);
            Curves.Add(curve);
            break;
          }
        case IwConstraintType.Length:
          {
            Curves.ReSet();

            // Draws a dimension line parallel to the first edge, offset 10px to the side given by
            // +Z crossed with the start-to-end direction. That side is 90° counterclockwise in the
            // XY plane.
            IwSketchEdge edge = Edges.FirstElement;

            IwVector3d startPoint = edge.StartPoint;
            IwVector3d endPoint = edge.EndPoint;
            IwVector3d dirVec = endPoint - startPoint;
            dirVec.Unitize();

            IwVector3d offsetDir = new IwVector3d();
            placeDir.CrossProduct(dirVec, out offsetDir);
            if (offsetDir.Length() > 1.0E-12)
              offsetDir.Unitize();
            IwVector3d offset = 10.0 * pixelSize * offsetDir;

            IwBSplineCurve curve;
            IwBSplineCurve.CreateLineSegment(3, startPoint + offset, endPoint + offset, out curve);
            Curves.Add(curve);
            // Arrowheads are drawn at both ends, pointing outward along the dimension line.
            CreateArrow(startPoint + offset, endPoint + offset, pixelSize);
            CreateArrow(endPoint + offset, startPoint + offset, pixelSize);

            // placePoint lies 20px off the edge's start, on the same side as the dimension line.
            IwVector3d placePoint = edge.StartPoint + 2 * offset;
            IwAxis2Placement currPlacement;
            currPlacement = SketchExecutive.m_sketchPlane;

            currPlacement.Origin = placePoint;

            break;
          }
        case IwConstraintType.Perpendicular:
          {
            Curves.ReSet();
            bool adjacent = false;
            IwVector3d commonVertex = new IwVector3d();
            // The edges count as adjacent when some vertex of the first edge lists the last edge
            // in its SketchEdges. The first such vertex becomes commonVertex.
            IwTArrayIterator<IwSketchVertex> edgeVertIter = new IwTArrayIterator<IwSketchVertex>(Edges.FirstElement.SketchVertices);

            while (edgeVertIter.MoveNext())
            {
              int index;
              if (edgeVertIter.Current.SketchEdges.FindElement(Edges.LastElement, out index))
              {
                adjacent = true;
                commonVertex = edgeVertIter.Current.Point;
                break;
              }
            }

            if (adjacent)
            {
              IwSketchEdge Edge1 = Edges.FirstElement;
              IwSketchEdge Edge2 = Edges.LastElement;
              double labelSize = 10.0 * pixelSize;
              IwVector3d dirVec = new IwVector3d();
              // Exact point equality decides which end of each edge is the shared one; the
              // direction then runs from the shared vertex toward the other end.
              bool test = Edge1.StartPoint.Equals(commonVertex);
              if (test == true)
                dirVec = Edge1.EndPoint - commonVertex;
              else
                dirVec = Edge1.StartPoint - commonVertex;

              IwVector3d dirVec2 = new IwVector3d();
              test = Edge2.StartPoint.Equals(commonVertex);
              if (test == true)
                dirVec2 = Edge2.EndPoint - commonVertex;
              else
                dirVec2 = Edge2.StartPoint - commonVertex;

              dirVec.Unitize();
              dirVec2.Unitize();
              // Right-angle mark: a square corner 10px along each edge. Example: with edges along
              // +X and +Y from the origin and pixelSize 1, the corner is at (10,10) and the
              // segments run to (10,0) and (0,10).
              IwVector3d perpVec = commonVertex + dirVec * labelSize + dirVec2 * labelSize;

              IwBSplineCurve curve;
              IwBSplineCurve.CreateLineSegment(3, perpVec, commonVertex + dirVec * labelSize, out curve);

              IwBSplineCurve curve2;
              IwBSplineCurve.CreateLineSegment(3, perpVec, commonVertex + dirVec2 * labelSize, out curve2);

              Curves.Add(curve);
              Curves.Add(curve2);
            }
            else
            {
              // Non-adjacent edges each get a perpendicular symbol at their midpoint: a 10px
              // segment along the edge plus a 10px tick along its normal.
              IwTArrayIterator<IwSketchEdge> edgeIter = new IwTArrayIterator<IwSketchEdge>(Edges);

              while (edgeIter.MoveNext())
              {
                IwVector3d startPoint = edgeIter.Current.StartPoint;
                IwVector3d dirVector = edgeIter.Current.EndPoint - startPoint;
                double scale = dirVector.Length();
                dirVector.Unitize();

                IwVector3d normalVector = new IwVector3d();
                placeDir.CrossProduct(dirVector, out normalVector);
                normalVector.Unitize();

                IwVector3d labelPoint = startPoint + (scale / 2.0) * dirVector;
                double labelSize = 5.0 * pixelSize;

                IwBSplineCurve curve;
                IwBSplineCurve.CreateLineSegment(3, labelPoint - labelSize * dirVector, labelPoint + labelSize * dirVector, out curve);

                IwBSplineCurve curve2;
                IwBSplineCurve.CreateLineSegment(3, labelPoint, labelPoint + 2 * labelSize * normalVector, out curve2);

                Curves.Add(curve);
                Curves.Add(curve2);
              }
            }
            break;
          }
        case IwConstraintType.Parallel:
          {
            // Each edge gets two 10px segments along it at its midpoint, one 2.5px to each side of
            // the edge.
            Curves.ReSet();
            IwTArrayIterator<IwSketchEdge> dEdgeIter = new IwTArrayIterator<IwSketchEdge>(Edges);

            while (dEdgeIter.MoveNext())
            {
              IwVector3d startPoint = dEdgeIter.Current.StartPoint;
              IwVector3d dirVector = dEdgeIter.Current.EndPoint - startPoint;
              double scale = dirVector.Length();
              dirVector.Unitize();

              IwVector3d normalVector = new IwVector3d();
              placeDir.CrossProduct(dirVector, out normalVector);
              normalVector.Unitize();

              IwVector3d labelPoint = startPoint + (scale / 2.0) * dirVector;
              double labelSize = 5.0 * pixelSize;

              IwBSplineCurve curve;
              IwBSplineCurve.CreateLineSegment(3, labelPoint - labelSize * dirVector - labelSize / 2.0 * normalVector, labelPoint + labelSize * dirVector - labelSize / 2.0 * normalVector, out curve);
              Curves.Add(curve);

              IwBSplineCurve curve2;
              IwBSplineCurve.CreateLineSegment(3, labelPoint - labelSize * dirVector + labelSize / 2.0 * normalVector, labelPoint + labelSize * dirVector + labelSize / 2.0 * normalVector, out curve2);
              Curves.Add(curve2);
            }
            break;
          }
        case IwConstraintType.Equal:
          {
            // Each edge gets one 10px tick across it at its midpoint, drawn along the in-plane
            // normal.
            Curves.ReSet();
            IwTArrayIterator<IwSketchEdge> eEdgeIter = new IwTArrayIterator<IwSketchEdge>(Edges);

            while (eEdgeIter.MoveNext())
            {
              IwVector3d startPoint = eEdgeIter.Current.StartPoint;
              IwVector3d dirVector = eEdgeIter.Current.EndPoint - startPoint;
              double scale = dirVector.Length();
              dirVector.Unitize();


              IwVector3d normalVector = new IwVector3d();
              placeDir.CrossProduct(dirVector, out normalVector);
              normalVector.Unitize();

              double labelSize = 5.0 * pixelSize;
              IwVector3d labelPoint = startPoint + (scale / 2.0) * dirVector;

              IwBSplineCurve curve;
              IwBSplineCurve.CreateLineSegment(3, labelPoint - labelSize * normalVector, labelPoint + labelSize * normalVector, out curve);
              Curves.Add(curve);
            }
            break;
          }
        case IwConstraintType.Tangent:
          {
            // Curves is reset only after a tangent point is found. If no intersection exists, or
            // the non-line edge is neither an arc nor a circle, the previous graphics stay.
            double size = 5.0 * pixelSize;
            IwSketchEdge edge;
            IwSketchEdge edge2;
            // edge is the line edge when the first edge is a line; otherwise the edges are
            // swapped, so edge2 is the curved one.
            if (Edges.FirstElement.CurveType == IwSketchEdgeType.Line)
            {
              edge = Edges.FirstElement;
              edge2 = Edges.LastElement;
            }
            else
            {
              edge = Edges.LastElement;
              edge2 = Edges.FirstElement;
            }

            IwVector3d edgeStartPoint = edge.StartPoint;
            IwVector3d edgeDir = edge.EndPoint - edgeStartPoint;
            edgeDir.Unitize();

            if (edge2.CurveType == IwSketchEdgeType.Arc)
            {
              // For an arc edge, the center is sketch vertex 1 and the radius is the distance from
              // it to the arc's start point.
              IwVector3d center = edge2.SketchVertices[1].Point;
              IwVector3d arcStartPoint = edge2.StartPoint;
              IwVector3d arcEndPoint = edge2.EndPoint;

              IwVector3d tanPoint;
              // A shared endpoint, matched by exact equality, is used directly as the tangent
              // point. Otherwise the infinite line is intersected with the arc's full circle at
              // pixelSize tolerance, and the first parameter is taken.
              if (arcStartPoint == edge.StartPoint || arcStartPoint == edge.EndPoint)
                tanPoint = arcStartPoint;
              else if (arcEndPoint == edge.StartPoint || arcEndPoint == edge.EndPoint)
                tanPoint = arcEndPoint;
              else
              {
                IwVector3d coPlanarAxis = IwVector3d.UnitZ;
                double coPlanarRadius = center.DistanceBetween(arcStartPoint);

                int intCount = 0;
                double[] intParameters = new double[2];
                IwGeometryUtilities.LineCoPlanarCircleIntersect(edgeStartPoint, edgeDir, center, coPlanarAxis, coPlanarRadius, pixelSize, out intCount, intParameters);
                if (intCount == 0)
                  return;

                tanPoint = edgeStartPoint + edgeDir * intParameters[0];
              }
              

              IwVector3d arrowDir = tanPoint - center;
              arrowDir.Unitize();

              Curves.ReSet();

              IwBSplineCurve curve;
              // The symbol is a cross at the tangent point: 10px along the line and 10px along the
              // radius.
              IwBSplineCurve.CreateLineSegment(3, tanPoint - size * edgeDir, tanPoint + size * edgeDir, out curve);

              IwBSplineCurve curve2;
              IwBSplineCurve.CreateLineSegment(3, tanPoint - size * arrowDir, tanPoint + size * arrowDir, out curve2);

              Curves.Add(curve);
              Curves.Add(curve2);
            }
            else if (edge2.CurveType == IwSketchEdgeType.Circle)
            {
              // For a circle edge, the center is sketch vertex 0 and the radius is the distance to
              // vertex 1.
              IwVector3d coPlanarCircleCenter = edge2.SketchVertices[0].Point;
              IwVector3d coPlanarCircleAxis = IwVector3d.UnitZ;
              double coPlanarCircleRadius = coPlanarCircleCenter.DistanceBetween(edge2.SketchVertices[1].Point);

              int intCount = 0;
              double[] pLineParams2 = new double[2];
              IwGeometryUtilities.LineCoPlanarCircleIntersect(edgeStartPoint, edgeDir, coPlanarCircleCenter, coPlanarCircleAxis, coPlanarCircleRadius, pixelSize, out intCount, pLineParams2);

              if (intCount <= 0)
                return;

              Curves.ReSet();

              IwVector3d tanPoint = edgeStartPoint + edgeDir * pLineParams2[0];
              IwVector3d arrowDir = tanPoint - coPlanarCircleCenter;
              arrowDir.Unitize();

              IwBSplineCurve curve;
              IwBSplineCurve.CreateLineSegment(3, tanPoint - size * edgeDir, tanPoint + size * edgeDir, out curve);

              IwBSplineCurve curve2;
              IwBSplineCurve.CreateLineSegment(3, tanPoint - size * arrowDir, tanPoint + size * arrowDir, out curve2);

              Curves.Add(curve);
              Curves.Add(curve2);
            }
            break;
          }
        case IwConstraintType.FixPoint:
          Curves.ReSet();

          // Draws a diamond whose corners lie 10px from the fixed point along +Y, −X, −Y and +X.
          IwVector3d cent = Vertices.FirstElement.Point;
          double length = 10.0 * pixelSize;

          IwVector3d pYPosLn = cent + length * IwVector3d.UnitY;
          IwVector3d pYNegLn = cent - length * IwVector3d.UnitY;
          IwVector3d pXNegLn = cent - length * IwVector3d.UnitX;
          IwVector3d pXPosLn = cent + length * IwVector3d.UnitX;

          IwBSplineCurve lineCurve1;
          IwBSplineCurve.CreateLineSegment(3, pYPosLn, pXNegLn, out lineCurve1);

          IwBSplineCurve lineCurve2;
          IwBSplineCurve.CreateLineSegment(3, pXNegLn, pYNegLn, out lineCurve2);

          IwBSplineCurve lineCurve3;
          IwBSplineCurve.CreateLineSegment(3, pYNegLn, pXPosLn, out lineCurve3);

          IwBSplineCurve lineCurve4;
          IwBSplineCurve.CreateLineSegment(3, pXPosLn, pYPosLn, out lineCurve4);

          Curves.Add(lineCurve1);
          Curves.Add(lineCurve2);
          Curves.Add(lineCurve3);
          Curves.Add(lineCurve4);
          break;
      }
    }

    /// <summary>
    /// Checks only that the edge and vertex counts fit the type, and also the curve type for a
    /// single-edge angle. Types without a case pass.
    /// </summary>
    public bool IsValidConstraint()
    {
      switch (ConstraintType)
      {
        case IwConstraintType.CirclesDistance:
        case IwConstraintType.Equal:
        case IwConstraintType.LineCircleDistance:
        case IwConstraintType.Parallel:
        case IwConstraintType.Perpendicular:
        case IwConstraintType.Tangent:
          {
            if (Edges.Size != 2)
              return false;
            break;
          }
        case IwConstraintType.Diameter:
        case IwConstraintType.Length:
          {
            if (Edges.Size < 1)
              return false;
            break;
          }
        case IwConstraintType.HorizontalConstraint:
        case IwConstraintType.VerticalConstraint:
          {
            // Valid when there are at least two vertices, or exactly one edge.
            if (Vertices.Size < 2 && Edges.Size != 1)
              return false;
            break;
          }
        case IwConstraintType.PointCircleDistance:
        case IwConstraintType.PointLineDistance:
        case IwConstraintType.PointOn:
          {
            if (Vertices.Size < 1 || Edges.Size < 1)
              return false;
            break;
          }
        case IwConstraintType.PointsCoincident:
        case IwConstraintType.PointsDistance:
          {
            if (Vertices.Size < 2)
              return false;
            break;
          }
        case IwConstraintType.AngleConstraint:
          {
            if (Edges.Size < 1)
              return false;
            // A single-edge angle must be on an Arc edge; two or more edges pass without a curve
            // type check.
            if (Edges.Size == 1 && Edges.FirstElement.CurveType != IwSketchEdgeType.Arc)
              return false;
            break;
          }
      }
      return true;
    }

    /// <summary>
    /// Removes every occurrence of the vertex. For each occurrence it also removes this constraint
    /// from the vertex through RemoveConstraint, and asserts when the back-link is missing. The
    /// sketch is then asked to clean up.
    /// </summary>
    public void RemoveVertex(IwSketchVertex pSketchVertex, bool disposing = false)
    {
      while (Vertices.FindElement(pSketchVertex, out int i))
      {
        Vertices.RemoveAt(i);
        if (pSketchVertex.SketchConstraints.FindElement(this, out i))
          pSketchVertex.RemoveConstraint(this);
        else
          IwAssert.Fails();
      }
      SketchExecutive.CleanupInvalidObjects();
    }
    
    /// <summary>
    /// Same as RemoveVertex for edges, except that the back-link is removed by index from the
    /// edge's SketchConstraints directly.
    /// </summary>
    public void RemoveEdge(IwSketchEdge pSketchEdge, bool disposing = false)
    {
      while (Edges.FindElement(pSketchEdge, out int i))
      {
        Edges.RemoveAt(i);
        if (pSketchEdge.SketchConstraints.FindElement(this, out i))
          pSketchEdge.SketchConstraints.RemoveAt(i);
        else
          IwAssert.Fails();
      }
      SketchExecutive.CleanupInvalidObjects();
    }

    protected override void Dispose(bool disposing)
    {
      // The IsDisposed guard makes repeated calls do nothing.
      if (!IsDisposed)
      {
        if (disposing)
        {
          // Snapshots are iterated because RemoveEdge and RemoveVertex remove entries from Edges
          // and Vertices while the loops run.
          IwTArray<IwSketchEdge> edges = new IwTArray<IwSketchEdge>();
          GetSketchEdges(edges);
          IwTArray<IwSketchVertex> verts = new IwTArray<IwSketchVertex>();
          GetSketchVertices(verts);

          foreach (IwSketchEdge edge in edges)
            RemoveEdge(edge, disposing);

          foreach (IwSketchVertex vert in verts)
            RemoveVertex(vert, disposing);
          // The display curves belong to this constraint, so their contents are disposed only on
          // the managed path.
          Curves.DisposeContents();
        }

        // The arrays are emptied and disposed whether or not disposing is true.
        Edges.ReSet();
        Vertices.ReSet();
        Curves.ReSet();
        m_positions.Dispose();
        Edges.Dispose();
        Vertices.Dispose();
        Curves.Dispose();

        base.Dispose(disposing);
        // The sketch cleanup runs after base disposal.
        SketchExecutive.CleanupInvalidObjects();
      }
    }

    /// <summary>
    /// Record layout: ID, value, single-entity flag, edge count followed by each edge's UserIndex1,
    /// vertex count followed by each vertex's UserIndex1, and the type as an int. ReadFromDB reads
    /// the fields back in exactly this order.
    /// </summary>
    public void WriteToDB(IwDatabaseIO rDB, int lDBVersionNumber)
    {
      rDB.WriteInt(UniqueId);
      rDB.WriteDouble(Value);

      rDB.WriteBoolean(OnlyOneThingConstrained);

      rDB.WriteInt(Edges.Size);
      foreach (IwSketchEdge edge in Edges)
        rDB.WriteInt(edge.UserIndex1);

      rDB.WriteInt(Vertices.Size);
      foreach (IwSketchVertex vertex in Vertices)
        rDB.WriteInt(vertex.UserIndex1);

      rDB.WriteInt((int)ConstraintType);
    }

    /// <summary>
    /// Appends to the existing lists without resetting them, and adds back-links for each entity
    /// resolved. It does not register with a sketch or call the ID mapper; the ID comes from the
    /// stream.
    /// </summary>
    public void ReadFromDB(int lDBVersionNumber, IwDatabaseIO rDB, IwTArray<IwSketchVertex> crSketchPoints, IwTArray<IwSketchEdge> crSketchCurves)
    {
      rDB.ReadInt(out m_identifier);
      rDB.ReadDouble(out m_value);
      rDB.ReadBoolean(out m_onlyOneThingConstrained);

      int edgecount;
      rDB.ReadInt(out edgecount);

      for (int i = 0; i < edgecount; ++i)
      {
        int index;
        rDB.ReadInt(out index);


        // Out-of-range indices are skipped but still consumed, so the stream stays aligned.
        // Example: edge count 3 with indices 0, 7, 1 against 5 curves links curves 0 and 1.
        if (index < 0 || index >= crSketchCurves.Size)
          continue;

        IwSketchEdge node = crSketchCurves[index];
        Edges.Add(node);
        node.SketchConstraints.Add(this);

      }

      int vertcount;
      rDB.ReadInt(out vertcount);
      for (int i = 0; i < vertcount; ++i)
      {
        int index;
        rDB.ReadInt(out index);

        if (index < 0 || index >= crSketchPoints.Size)
          continue;

        IwSketchVertex node = crSketchPoints[index];
        Vertices.Add(node);
        node.SketchConstraints.Add(this);
      }

      int cType;
      rDB.ReadInt(out cType);

      // The stored int is cast back to the enum without a range check.
      m_type = (IwConstraintType)cType;
    }

    /// <summary>
    /// Replaces each vertex and edge with the element at its UserIndex1 in the given arrays,
    /// keeping the original order. Entries whose UserIndex1 equals 99999999 are dropped. The
    /// SketchConstraints lists of the old and new entities are not changed here.
    /// </summary>
    public void MovePointers(IwTArray<IwSketchVertex> crSketchPoints, IwTArray<IwSketchEdge> crSketchCurves)
    {
      IwTArray<IwSketchVertex> tempVertices = new IwTArray<IwSketchVertex>(32);

      for (int i = 0; i < Vertices.Size; ++i)
      {
        int index = Vertices[i].UserIndex1;
        if (index != 99999999)
          tempVertices.Add(crSketchPoints[index]);
      }

      // The lists are rebuilt from temporaries, so the lookups above read UserIndex1 from the old
      // entities before they are replaced.
      Vertices.ReSet();
      Vertices.Append(tempVertices);

      IwTArray<IwSketchEdge> tempEdges = new IwTArray<IwSketchEdge>(32);

      for (int i = 0; i < Edges.Size; ++i)
      {
        int index = Edges[i].UserIndex1;
        if (index != 99999999)
          tempEdges.Add(crSketchCurves[index]);
      }

      Edges.ReSet();
      Edges.Append(tempEdges);
    }
  }
}

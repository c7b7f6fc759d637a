/*
 * Describes quadrilateral faces as two opposite edges, left and right, and builds them in a poly
 * brep. An edge descriptor holds two end points and, optionally, the id of an edge that already
 * exists. A face descriptor first makes both edges wires and orients them so they run against each
 * other, giving one loop. The operation then gets or builds both edges, joins their ends with
 * connecting edges where needed, and makes a face. Face builders can be flattened into parallel
 * arrays and rebuilt from them.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;



namespace Teltazo.VPGASubObjectCommands
{
  /// <summary>
  /// A feature that describes an edge composed of a wire that will be made
  /// by turning an edge into the edge and creating a wire (an edge and two vertices) then eventually creating a face.
  /// </summary>
  [Serializable()]
  public struct IwEdgeBuildDescriptor
  {
    /// <summary>
    /// Each end carries a point, a vertex id and an edge id; GetOrBuildEdge uses these ends only
    /// when ExistingEdge is zero.
    /// </summary>
    public IwVertexBuildDescriptor Start;
    public IwVertexBuildDescriptor End;
    public IwVector3d SpinePoint { get; set; }
    public double LengthBelow { get; set; }
    public double LengthAbove { get; set; }
    /// <summary>
    /// Zero means no existing edge; any other value is looked up with IDMappersGetPolyEdge.
    /// </summary>
    public int ExistingEdge { get; set; }

    /// <summary>
    /// A null edge clears the id and leaves the end points as they are; otherwise both ends are
    /// overwritten from the edge so points and vertex ids match it.
    /// </summary>
    public void SetExistingEdge(IwPolyEdge edge)
    {
      if (edge == null) { ExistingEdge = 0; return; }
      ExistingEdge = edge.UniqueId;
      if (edge != null)
      {
        Start.Point = edge.StartPoint;
        Start.Vertex = edge.StartVertex.UniqueId;
        End.Point = edge.EndPoint;
        End.Vertex = edge.EndVertex.UniqueId;
      }
    }

    /// <summary>
    /// Moves whichever end lies nearer to closestPoint. If Start is 1 away and End is 3 away, Start
    /// moves; on a tie End moves.
    /// </summary>
    public void SetClosestPoint(IwVector3d closestPoint, IwVector3d newPointValue)
    {
      double snapLength = Start.Point.DistanceBetween(closestPoint);
      double endSnapLength = End.Point.DistanceBetween(closestPoint);
      if (snapLength < endSnapLength)
        SetStartPoint(newPointValue);
      else
        SetEndPoint(newPointValue);
    }

    /// <summary>
    /// Copies Start, changes the copy's point and assigns it back; this works whether or not the
    /// descriptor type is a value type.
    /// </summary>
    public void SetStartPoint(IwVector3d newStartPoint)
    {
      IwVertexBuildDescriptor startCopy = Start;
      startCopy.Point = newStartPoint;
      Start = startCopy;
    }

    public void SetEndPoint(IwVector3d newEndPoint)
    {
      IwVertexBuildDescriptor endCopy = End;
      endCopy.Point = newEndPoint;
      End = endCopy;
    }

    /// <summary>
    /// Reverses the edge's direction, so Vector changes sign and MiddlePoint is unchanged.
    /// </summary>
    public void SwapStartEnd()
    {
      IwVertexBuildDescriptor tempStart = Start;
      Start = End;
      End = tempStart;
    }

    /// <summary>
    /// With an existing edge, direction is reversed by switching to its Radial edge, which must be
    /// a wire, and reloading the ends from it. Without one, the ends are simply swapped.
    /// </summary>
    public IwModelerErrorCodes FlipEdge(IwPolyBrep controlPoly)
    {
      if (ExistingEdge != 0)
      {
        IwPolyEdge edge = controlPoly.IDMappersGetPolyEdge(ExistingEdge);
        if (edge.Radial != null && edge.Radial.IsWire())
        {
          SetExistingEdge(edge.Radial);
        }
        else
          return IwModelerErrorCodes.UnknownError;
      }
      else
      {
        SwapStartEnd();
      }
      return IwModelerErrorCodes.Success;
    }

    /// <summary>
    /// Caches the new edge's id in ExistingEdge, so a later call returns the same edge instead of
    /// building another.
    /// </summary>
    public IwPolyEdge GetOrBuildEdge(IwPolyBrep polyBrep, IwPolyModelingOperation operation)
    {
      if (ExistingEdge != 0)
        return polyBrep.IDMappersGetPolyEdge(ExistingEdge);

      IwPolyVertex firstVertex = Start.GetOrBuildVertex(polyBrep, operation);
      IwPolyVertex secondVertex = End.GetOrBuildVertex(polyBrep, operation);
      IwPolyEdge resultEdge;
      operation.MakeWireEdgeBetweenTwoVertices(polyBrep, firstVertex, secondVertex,
                                               out resultEdge);
      ExistingEdge = resultEdge.UniqueId;
      return resultEdge;
    }

    /// <summary>
    /// Makes sure any existing edge is a wire. An id that no longer maps to an edge is cleared, so
    /// the edge will be built from the points. A non-wire edge is swapped for its Radial, and Start
    /// and End are swapped to match.
    /// </summary>
    public IwModelerErrorCodes SetExistingEdgeToWire(IwPolyBrep controlPoly)
    {
      if (ExistingEdge != 0)
      {
        IwPolyEdge polyEdge = controlPoly.IDMappersGetPolyEdge(ExistingEdge);
        if (polyEdge == null)
        {
          ExistingEdge = 0;
          return IwModelerErrorCodes.Success;
        }
        else
        {
          if (!polyEdge.IsWire())
          {
            ExistingEdge = 0;
            IwPolyEdge radialEdge = polyEdge.Radial;
            if (radialEdge != null)
            {
              ExistingEdge = radialEdge.UniqueId;
              polyEdge = radialEdge;
              SwapStartEnd();
            }
            else
              return IwModelerErrorCodes.UnknownError;
          }
          // Rejects the case where the Radial edge is not a wire either.
          if (! (ExistingEdge != 0 && polyEdge.IsWire()))
            return IwModelerErrorCodes.UnknownError;
        }
      }
      return IwModelerErrorCodes.Success;
    }

    /// <summary>
    /// Returns Vector or its negation, whichever points toward referenceVec. With Vector (1,0,0)
    /// and reference (-1,1,0) the dot is -1, so (-1,0,0) is returned.
    /// </summary>
    public IwVector3d GetClosestVector(IwVector3d referenceVec)
    {
      IwVector3d vec = Vector;
      if (vec.Dot(referenceVec) < 0.0)
        vec = -vec;
      return vec;
    }

    public IwVector3d Vector
    {
      get
      {
        return End.Point - Start.Point;
      }
    }

    public IwVector3d MiddlePoint
    {
      get
      {
        return (End.Point + Start.Point) / 2.0;
      }
    }

    public IwVector3d StartPoint
    {
      get
      {
        return Start.Point;
      }
    }

    public IwVector3d EndPoint
    {
      get
      {
        return End.Point;
      }
    }
  }


  /// <summary>
  /// A face given by two edges plus a reference normal; ValidFace records whether
  /// FixOrientationsAndValidate last succeeded.
  /// </summary>
  [Serializable()]
  public class IwFaceBuildDescriptor
  {
    public IwVector3d ReferenceSurfaceNormal { get; set; }
    /// <summary>
    /// left and right are struct fields, so methods called on them change this object's copies in
    /// place.
    /// </summary>
    public IwEdgeBuildDescriptor left;
    public IwEdgeBuildDescriptor right;
    public bool ValidFace { get; set; }
    /// <summary>
    /// The built face is not serialized and is not copied by CopyFrom.
    /// </summary>
    [NonSerialized()]
    private IwPolyFace m_newFace;

    public IwPolyFace NewFace
    {
      get { return m_newFace; }
      set { m_newFace = value; }
    }

    public IwFaceBuildDescriptor() { }
    public IwFaceBuildDescriptor(IwFaceBuildDescriptor source)
    {
      CopyFrom(source);
    }

    public void CopyFrom(IwFaceBuildDescriptor source)
    {
      // Struct assignment copies both edge descriptors, so changing the copy does not touch
      // source's left or right.
      left = source.left;
      right = source.right;
      ReferenceSurfaceNormal = source.ReferenceSurfaceNormal;
      ValidFace = source.ValidFace;
    }

    public void Reset()
    {
      left = new IwEdgeBuildDescriptor();
      right = new IwEdgeBuildDescriptor();
      ReferenceSurfaceNormal = new IwVector3d(0, 0, 0);
      ValidFace = false;
    }

    /// <summary>
    /// Clears every output array, then appends per face one normal, four values each for points,
    /// edges and vertices, and two values each for existing edges, spine points and lengths. Face
    /// 2, for example, fills points 8 to 11 and existing edges 4 and 5.
    /// </summary>
    public static void ConvertBuildersToArrays(IwTArray<IwFaceBuildDescriptor> faceBuilders, IwTArray<IwVector3d> refNormals,
        IwTArray<IwVector3d> points, IwTArray<int> edges, IwTArray<int> vertices, IwTArray<int> existingEdges, IwTArray<IwVector3d> spinePoints,
        IwTArray<double> lengthsAbove, IwTArray<double> lengthsBelow)
    {
      refNormals.ReSet();
      points.ReSet();
      edges.ReSet();
      vertices.ReSet();
      existingEdges?.ReSet();
      spinePoints.ReSet();
      lengthsAbove.ReSet();
      lengthsBelow.ReSet();
      foreach (var faceBuilder in faceBuilders)
      {
        refNormals.Add(faceBuilder.ReferenceSurfaceNormal);

        points.Add(faceBuilder.left.Start.Point);
        points.Add(faceBuilder.left.End.Point);
        points.Add(faceBuilder.right.Start.Point);
        points.Add(faceBuilder.right.End.Point);

        edges.Add(faceBuilder.left.Start.Edge);
        edges.Add(faceBuilder.left.End.Edge);
        edges.Add(faceBuilder.right.Start.Edge);
        edges.Add(faceBuilder.right.End.Edge);

        vertices.Add(faceBuilder.left.Start.Vertex);
        vertices.Add(faceBuilder.left.End.Vertex);
        vertices.Add(faceBuilder.right.Start.Vertex);
        vertices.Add(faceBuilder.right.End.Vertex);

        existingEdges.Add(faceBuilder.left.ExistingEdge);
        existingEdges.Add(faceBuilder.right.ExistingEdge);

        spinePoints.Add(faceBuilder.left.SpinePoint);
        spinePoints.Add(faceBuilder.right.SpinePoint);

        lengthsAbove.Add(faceBuilder.left.LengthAbove);
        lengthsAbove.Add(faceBuilder.right.LengthAbove);

        lengthsBelow.Add(faceBuilder.left.LengthBelow);
        lengthsBelow.Add(faceBuilder.right.LengthBelow);
      }
    }

    /// <summary>
    /// Inverse of ConvertBuildersToArrays: the arrays must follow its layout, with four entries per
    /// normal for points, edges and vertices and two for the rest.
    /// </summary>
    public static IwTArray<IwFaceBuildDescriptor> CreateBuildersFromArrays(IwVector3d[] refNormals, IwVector3d[] points, int[] edges, int[] vertices, int[] existingEdges, IwVector3d[] spinePoints, double[] lengthsAbove, double[] lengthsBelow)
    {
      IwAssert.IsTrue((refNormals.Length * 4) == points.Length);
      IwAssert.IsTrue((refNormals.Length * 4) == edges.Length);
      IwAssert.IsTrue((refNormals.Length * 4) == vertices.Length);
      IwAssert.IsTrue((refNormals.Length * 2) == spinePoints.Length);
      IwAssert.IsTrue((refNormals.Length * 2) == lengthsAbove.Length);
      IwAssert.IsTrue((refNormals.Length * 2) == lengthsBelow.Length);

      IwTArray<IwFaceBuildDescriptor> faceBuilders = new IwTArray<IwFaceBuildDescriptor>(refNormals.Length);

      for (int i = 0; i < refNormals.Length; i++)
      {
        IwFaceBuildDescriptor faceBuilder = new IwFaceBuildDescriptor();
        faceBuilder.ReferenceSurfaceNormal = refNormals[i];
        faceBuilder.left.Start.Point = points[i * 4];
        faceBuilder.left.End.Point = points[i * 4 + 1];
        faceBuilder.right.Start.Point = points[i * 4 + 2];
        faceBuilder.right.End.Point = points[i * 4 + 3];

        faceBuilder.left.Start.Edge = edges[i * 4];
        faceBuilder.left.End.Edge = edges[i * 4 + 1];
        faceBuilder.right.Start.Edge = edges[i * 4 + 2];
        faceBuilder.right.End.Edge = edges[i * 4 + 3];

        faceBuilder.left.Start.Vertex = vertices[i * 4];
        faceBuilder.left.End.Vertex = vertices[i * 4 + 1];
        faceBuilder.right.Start.Vertex = vertices[i * 4 + 2];
        faceBuilder.right.End.Vertex = vertices[i * 4 + 3];

        faceBuilder.left.ExistingEdge = existingEdges[i * 2];
        faceBuilder.right.ExistingEdge = existingEdges[i * 2 + 1];

        faceBuilder.left.SpinePoint = spinePoints[i * 2];
        faceBuilder.right.SpinePoint = spinePoints[i * 2 + 1];

        faceBuilder.left.LengthAbove = lengthsAbove[i * 2];
        faceBuilder.right.LengthAbove = lengthsAbove[i * 2 + 1];

        faceBuilder.left.LengthBelow = lengthsBelow[i * 2];
        faceBuilder.right.LengthBelow = lengthsBelow[i * 2 + 1];

        faceBuilders.Add(faceBuilder);
      }

      return faceBuilders;
    }

    /// <summary>
    /// Checks and orients in a fixed order, returning early with ValidFace false on any failure.
    /// Both edges become wires first, each edge is then turned to agree with the reference normal,
    /// and the two edges are made to run opposite ways.
    /// </summary>
    public void FixOrientationsAndValidate(IwPolyBrep controlPoly)
    {
      ValidFace = false;

      if (left.SetExistingEdgeToWire(controlPoly) != IwModelerErrorCodes.Success ||
        right.SetExistingEdgeToWire(controlPoly) != IwModelerErrorCodes.Success)
        return;

      IwVector3d leftVec = left.Vector;
      IwVector3d crossVec = this.right.MiddlePoint - this.left.EndPoint;

      // The product of the left edge and the vector from its end to the right edge's middle. A
      // squared length below 1e-24 is treated as degenerate, so no face is made.
      IwVector3d firstTestVector = leftVec * crossVec;

      if (firstTestVector.LengthSquared() < 1e-24)
        return;

      // A negative dot with the normal means the left edge winds the wrong way round the normal,
      // so it is reversed.
      if (firstTestVector.Dot(this.ReferenceSurfaceNormal) < 0.0)
      {
        if (left.FlipEdge(controlPoly) != IwModelerErrorCodes.Success)
          return;
      }

      IwVector3d rightVec = right.Vector;
      crossVec = left.MiddlePoint - right.EndPoint;
      // The same test for the right edge, measured toward the left edge's middle.
      IwVector3d secondTestVec = rightVec * crossVec;
      if (secondTestVec.LengthSquared() < 1e-24)
        return;

      if (secondTestVec.Dot(ReferenceSurfaceNormal) < 0.0)
      {
        if (right.FlipEdge(controlPoly) != IwModelerErrorCodes.Success)
          return;
      }

      // Both edges pointing the same way would not form a loop, so the right edge is reversed.
      if (this.left.Vector.Dot(right.Vector) > 0.0)
      {
        if (right.FlipEdge(controlPoly) != IwModelerErrorCodes.Success)
          return;
      }

      // These are the gaps left.Start to right.End and left.End to right.Start; pointing in
      // opposite directions makes the face invalid.
      IwVector3d distVec1 = left.StartPoint - right.EndPoint;
      IwVector3d distVec2 = left.EndPoint - right.StartPoint;
      if (distVec1.Dot(distVec2) < 0.0)
        return;

      ValidFace = true;
    }

    /// <summary>
    /// Draws the loop in order: left edge red, connectors green, right edge cyan.
    /// </summary>
    public void Draw()
    {
      Gfx.Red();
      Gfx.DrawLine(left.StartPoint, left.EndPoint);
      Gfx.Green();
      Gfx.DrawLine(left.EndPoint, right.StartPoint);
      Gfx.Cyan();
      Gfx.DrawLine(right.StartPoint, right.EndPoint);
      Gfx.Green();
      Gfx.DrawLine(right.EndPoint, left.StartPoint);
    }
  }

  [Serializable()]
  public class IwCreatePolyFacePMO : IwPolyModelingOperation
  {
    public IwTArray<IwFaceBuildDescriptor> FaceBuilders { get; set; }

    /// <summary>
    /// Copies each builder so later changes to the caller's builders do not reach this operation.
    /// </summary>
    public IwCreatePolyFacePMO(IwTArray<IwFaceBuildDescriptor> faceBuilders)
    {
      FaceBuilders = new IwTArray<IwFaceBuildDescriptor>();
      foreach (var builder in faceBuilders)
      {
        FaceBuilders.Add(new IwFaceBuildDescriptor(builder));
      }
    }

    /// <summary>
    /// Revalidates only when the builder is not already marked valid.
    /// </summary>
    public IwModelerErrorCodes BuildFace(IwPolyBrep polyBrep, IwFaceBuildDescriptor faceBuilder)
    {
      if (!faceBuilder.ValidFace)
      {
        faceBuilder.FixOrientationsAndValidate(polyBrep);
        if (!faceBuilder.ValidFace)
          return IwModelerErrorCodes.UnknownError;
      }
      IwPolyEdge edge, extraEdge, rightEdge, extraEdge2;
      edge = rightEdge = extraEdge = extraEdge2 = null;

      edge = faceBuilder.left.GetOrBuildEdge(polyBrep, this);
      rightEdge = faceBuilder.right.GetOrBuildEdge(polyBrep, this);

      // Where left and right edges do not share a vertex, an edge already joining them is reused,
      // and a wire edge is made only when none exists.
      if (edge.EndVertex != rightEdge.StartVertex)
      {
        edge.EndVertex.FindPolyEdgeBetween(rightEdge.StartVertex, ref extraEdge);
        if (extraEdge == null)
          MakeWireEdgeBetweenTwoVertices(polyBrep, edge.EndVertex, rightEdge.StartVertex, out extraEdge);
      }

      if (edge.StartVertex != rightEdge.EndVertex)
      {
        rightEdge.EndVertex.FindPolyEdgeBetween(edge.StartVertex, ref extraEdge2);
        if (extraEdge2 == null)
          MakeWireEdgeBetweenTwoVertices(
              polyBrep, rightEdge.EndVertex, edge.StartVertex, out extraEdge2);
      }

      // Edges are collected in loop order: left, connector, right, connector. A triangle results
      // when one pair of ends is shared, for example left.End equal to right.Start gives three
      // edges.
      IwTArray<IwPolyEdge> newEdges = new IwTArray<IwPolyEdge>();
      newEdges.Add(edge);
      if (extraEdge != null)
        newEdges.Add(extraEdge);
      newEdges.Add(rightEdge);
      if (extraEdge2 != null)
        newEdges.Add(extraEdge2);

      // Fewer than three edges cannot bound a face.
      if (newEdges.Size < 3)
        return IwModelerErrorCodes.UnknownError;

      IwPolyFace face;
      MakePolyFaceFromWireEdges(polyBrep, newEdges, out face);
      faceBuilder.NewFace = face;
      return IwModelerErrorCodes.Success;
    }

    /// <summary>
    /// Builds faces in order. When a builder has no left edge, the Radial of the previous face's
    /// right edge becomes its left edge, so neighbouring faces share that edge, and the builder is
    /// revalidated. Each builder is attempted whatever the previous result.
    /// </summary>
    protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
    {
      IwPolyEdge rightEdge = null;
      foreach (var faceBuilder in FaceBuilders)
      {
        if (faceBuilder.left.ExistingEdge == 0 && rightEdge != null)
        {
          faceBuilder.left.SetExistingEdge(rightEdge);
          faceBuilder.FixOrientationsAndValidate(polyBrep);
        }
        BuildFace(polyBrep, faceBuilder);
        if (faceBuilder.right.ExistingEdge != 0)
        {
          // After BuildFace the right edge id is set, whether existing or newly built.
          rightEdge = polyBrep.IDMappersGetPolyEdge(faceBuilder.right.ExistingEdge).Radial;
        }
        else
          rightEdge = null;
      }

      return IwModelerErrorCodes.Success;
    }

    public override IwModelerErrorCodes Update(IwPolyBrep polyBrep)
    {
      return IwModelerErrorCodes.Success;
    }

    /// <summary>
    /// Calls FixOrientationsAndValidate, which may flip edges and change ValidFace. Connectors are
    /// drawn only when the face validates.
    /// </summary>
    public void Draw(IwPolyBrep controlPoly)
    {
      foreach (var builder in FaceBuilders)
      {
        Gfx.Blue();
        Gfx.DrawLine(builder.left.StartPoint, builder.left.EndPoint);
        Gfx.DrawLine(builder.right.StartPoint, builder.right.EndPoint);
        builder.FixOrientationsAndValidate(controlPoly);
        if (builder.ValidFace)
        {
          Gfx.DrawLine(builder.left.EndPoint, builder.right.StartPoint);
          Gfx.DrawLine(builder.right.EndPoint, builder.left.StartPoint);
        }
      }

    }
  }
}

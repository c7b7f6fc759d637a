/*
 * Holds the bookkeeping records for chains of lamina edges over a poly mesh. A LaminaTopology
 * holds loops, each loop holds curves, and each curve lists LaminaEdge nodes that wrap
 * IwPolyEdges; LaminaVertex wraps an IwPolyVertex. Edges reach their vertex nodes and neighbouring
 * lamina edges through the lookup tables of the owning LaminaTopology. A vertex's classification
 * is kept in the owner's PointClassificationsOnPoly table, keyed by poly vertex, and not on the
 * vertex itself. Each class numbers its instances from its own static counter, which every
 * topology shares.
 */
using System.Text;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Polygon;

namespace Adjacency
{         
  #region Data lifetime Management            //{{{1

  /// <summary>
  /// Describes where a point lies: the entity it falls on, that entity's routing type, 2D
  /// parameters and distance, plus an optional link to a related classification.
  /// </summary>
  internal sealed class PointClassification
  {
    internal PointClassification()
    {
      this.Entity = null;
      this.EntityType = RoutingMode.None;
      this.Parameters = new IwVector2d(0, 0);
      this.Distance = 0;
      // A fresh classification starts as unresolved, with no entity, zero parameters and distance,
      // G1 crossing continuity and no linked edge classification.
      this.EdgeCrossingContinuity = IwContinuityType.G1;
      this.NearThisEdge = null;
    }

    internal RoutingMode EntityType { get; set; }
    internal IwTopology Entity { get; set; }
    internal IwVector2d Parameters { get; set; }
    internal double Distance { get; set; }
    internal IwContinuityType EdgeCrossingContinuity { get; set; }
    internal PointClassification NearThisEdge { get; set; }

  }


  internal sealed class LaminaLoop
  {
    /// <summary>
    /// Registers the new loop in tempTop.chains and seeds it with one empty curve, so Curves.Size
    /// is already 1 after construction; tempTop must not be null.
    /// </summary>
    internal LaminaLoop(LaminaTopology tempTop)
    {
      // Post-increment means the first loop ever created gets ID 0; the counter is static and is
      // never reset per topology.
      this.ID = nextLoopId++;
      this.LaminaTopology = tempTop;
      this.LaminaTopology.chains.Add(this);

      this.Curves = new IwTArray<LaminaCurve>();
      LaminaCurve curve1 = new LaminaCurve(this);
      this.Curves.Add(curve1);
    }

    internal int ID { get; set; }
    internal LaminaTopology LaminaTopology { get; set; }
    internal bool IsClosed { get; set; }
    internal IwTArray<LaminaCurve> Curves { get; set; }

    public override string ToString()
    {
      StringBuilder sb = new StringBuilder();
      // Produces text such as "3  Is closed=True  curves=1".
      StringBuilder sbCurves = sb.AppendFormat("{0}  Is closed={1}  curves={2}", ID, IsClosed, Curves.Size);
      return sb.ToString();
    }

    internal static int nextLoopId = 0;
  }


  internal sealed class LaminaCurve : IwAObject
  {
    internal LaminaCurve(LaminaLoop loop)
    {
      ID = nextCurveId++;
      Loop = loop;
      EdgeList = new IwTArray<LaminaEdge>();
    }

    internal int ID { get; set; }

    /// <summary>
    /// Resolved through Loop on every access, so Loop must be set before Model is used.
    /// </summary>
    internal LaminaTopology Model { get { return Loop.LaminaTopology; } }
    internal LaminaLoop Loop { get; set; }
    internal IwCurve CurveIn3D { get; set; }
    internal IwCurve CurveOnFace { get; set; }
    internal bool IsClosed { get; set; }
    internal IwTArray<LaminaEdge> EdgeList { get; set; }
    /// <summary>
    /// Releases the two owned curves and nulls them, so a second disposal skips them; the
    /// LaminaEdge entries in EdgeList are left untouched.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (disposing)
      {
        if (CurveIn3D != null)
        {
          CurveIn3D.Dispose();
          CurveIn3D = null;
        }
        if (CurveOnFace != null)
        {
          CurveOnFace.Dispose();
          CurveOnFace = null;
        }
      }
      base.Dispose(disposing);
    }

    public override string ToString()
    {
      StringBuilder sb = new StringBuilder();
      // After disposal only the ID is printed, since the curve data may no longer be meaningful.
      if (IsDisposed)
      {
        StringBuilder sbDisposed = sb.AppendFormat("{0}  Disposed", ID);
      }
      else
      {
        StringBuilder sbCurves = sb.AppendFormat("{0}  Is closed={1}  edges={2}", ID, IsClosed, EdgeList.Size);
      }
      return sb.ToString();
    }

    internal static int nextCurveId = 0;
  }

  internal sealed class LaminaEdge
  {
    internal LaminaEdge(IwPolyEdge edge)
    {
      ID = nextEdgeId++;
      PolyEdge = edge;
    }

    internal int ID { get; set; }
    internal IwPolyEdge PolyEdge { get; set; }
    internal LaminaCurve Curve { get; set; }

    internal LaminaTopology Model { get { return Curve.Loop.LaminaTopology; } }
    /// <summary>
    /// Both vertex lookups require Curve to be set and the poly vertex to be registered in
    /// Model.vertexNodes.
    /// </summary>
    internal LaminaVertex StartLaminaVertex { get { return Model.vertexNodes[PolyEdge.StartVertex]; } }
    internal LaminaVertex EndLaminaVertex { get { return Model.vertexNodes[PolyEdge.EndVertex]; } }
    internal IwVector3d StartPoint { get { return PolyEdge.StartPoint; } }
    internal IwVector3d EndPoint { get { return PolyEdge.EndPoint; } }
    /// <summary>
    /// Starts at the counter-clockwise neighbour of this poly edge. While that neighbour is not
    /// lamina, it crosses to its radial partner and steps counter-clockwise again, until a lamina
    /// edge turns up. Gives null when that lamina edge has no node in Model.edgeNodes, and asserts
    /// and gives null when a radial partner is missing or is a wire edge.
    /// </summary>
    internal LaminaEdge NextEdge
    {
      get
      {
        IwPolyEdge currEdge = PolyEdge.CCWPolyEdge;
        while (true)
        {
          if (currEdge.IsLamina())
          {
            if (!Model.edgeNodes.ContainsKey(currEdge))
              return null;

            return Model.edgeNodes[currEdge];
          }
          IwPolyEdge radialEdge = currEdge.Radial;
          if (radialEdge == null || radialEdge.IsWire())
          {
            IwAssert.Fails();
            break;
          }
          currEdge = radialEdge.CCWPolyEdge;
        }
        return null;
      }
    }


    /// <summary>
    /// Mirror of NextEdge that steps clockwise instead, with the same radial crossing and null
    /// results.
    /// </summary>
    internal LaminaEdge PreviousEdge
    {
      get
      {
        IwPolyEdge currEdge = PolyEdge.CWPolyEdge;
        while (true)
        {
          if (currEdge.IsLamina())
          {
            if (!Model.edgeNodes.ContainsKey(currEdge))
              return null;

            return Model.edgeNodes[currEdge];
          }
          IwPolyEdge radialEdge = currEdge.Radial;
          if (radialEdge == null || radialEdge.IsWire())
          {
            IwAssert.Fails();
            break;
          }
          currEdge = radialEdge.CWPolyEdge;
        }
        return null;
      }
    }
    

    internal static int nextEdgeId = 0;

    public override string ToString()
    {
      StringBuilder sb = new StringBuilder();
      // Either classification may be null for a vertex that has not been classified; such an end
      // prints as None with id -1.
      PointClassification tempStartVertexData_Start = this.StartLaminaVertex.Classification;
      PointClassification tempEndVertexData_Start = this.EndLaminaVertex.Classification;
      
      RoutingMode object1 = RoutingMode.None;
      RoutingMode object2 = RoutingMode.None;
      int object1UniqueId = -1;
      int object2UniqueId = -1;
      if (tempStartVertexData_Start != null)
      {
        object1 = tempStartVertexData_Start.EntityType;
        IIdentifiable uniqueObject = tempStartVertexData_Start.Entity as IIdentifiable;
        if (uniqueObject != null)
          object1UniqueId = uniqueObject.UniqueId;
      }

      if (tempEndVertexData_Start != null)
      {
        object2 = tempEndVertexData_Start.EntityType;
        IIdentifiable uniqueObject = tempEndVertexData_Start.Entity as IIdentifiable;
        if (uniqueObject != null)
          object2UniqueId = uniqueObject.UniqueId;
      }


      // Produces text such as "7 None:-1 : None:-1 : start - end", with the endpoint vectors in
      // their own string form.
      StringBuilder sbEdges = sb.AppendFormat("{0} {1}:{2} : {3}:{4} : {5} - {6}",
        ID,
        object1, object1UniqueId,
        object2, object2UniqueId,
        StartPoint, EndPoint);
      return sb.ToString();
    }
  }

  internal sealed class LaminaVertex
  {
    internal LaminaVertex(LaminaTopology tempTop, IwPolyVertex tVertex)
    {
      ID = nextVertexId++;
      LaminaTopology = tempTop;
      PolyVertex = tVertex;
    }
    internal static int nextVertexId = 0;

    internal int ID { get; set; }
    internal IwPolyVertex PolyVertex { get; set; }
    internal LaminaTopology LaminaTopology { get; set; }
    internal double CurveParameter { get; set; }



    /// <summary>
    /// Reads and writes the owner's shared table, so two LaminaVertex objects over the same
    /// IwPolyVertex see the same classification.
    /// </summary>
    internal PointClassification Classification
    {
      get
      {
        return LaminaTopology.Owner.PointClassificationsOnPoly[PolyVertex];
      }
      set
      {
        LaminaTopology.Owner.PointClassificationsOnPoly[PolyVertex] = value;
      }
    }

    public override string ToString()
    {
      StringBuilder sb = new StringBuilder();
      StringBuilder sbVertices = sb.AppendFormat("{0}  vertex:{1}  point)({2})", ID, PolyVertex.UniqueId, PolyVertex.Point);
      return sb.ToString();
    }
  }

  #endregion  // Data lifetime Management

}

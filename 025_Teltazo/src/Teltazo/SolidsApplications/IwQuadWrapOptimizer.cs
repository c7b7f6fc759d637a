/*
 * Finds the irregular regions ("flow transition areas") of a quad-dominant poly brep that lies on
 * a mesh, tears out their interior edges and repaves them with rows of quads, snapping every new
 * point back onto the mesh. The constructor records the T-vertex edges, pulls sharp four-edge
 * corners halfway toward their neighbours, derives QuadSize from the average edge length and
 * collects the well-shaped quads. FindFlowTransitionAreas, or its triangle variant, snaps vertices
 * onto the mesh and builds areas, each constructed with a reference to this optimizer. The later
 * passes read those areas back from TransitionAreas and FaceToAreaMap.
 * RepaveFlowTransitionAreasWhenPossible then sends each area to square, unequal four-sided, or
 * three- and five-sided paving, which recurse side by side and finish with star patterns. A
 * separate tracing path follows edge lines out of irregular vertices and floods the faces between
 * them into trace areas.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Orient;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Sorter;

namespace Teltazo.SolidsApplications
{
  /// <summary>
  /// Optimizes a quad wrapped poly brep by finding flow transition areas and repaving them on the mesh.
  /// </summary>
  [CLSCompliant(false)]
  public class IwQuadWrapOptimizer : IwAObject
  {
    /// <summary>
    /// Faces that passed IsNiceQuad when the constructor ran; nothing in this class refreshes the
    /// set after later edits to the poly.
    /// </summary>
    HashSet<IwPolyFace> m_niceQuads = new HashSet<IwPolyFace>();
    /// <summary>
    /// Every area the passes below work on; they iterate over snapshot copies because repaving can
    /// change this set.
    /// </summary>
    HashSet<IwFlowTransitionArea> m_transitionAreas = new HashSet<IwFlowTransitionArea>();
    HashSet<IwFlowTransitionArea> m_traceAreas = new HashSet<IwFlowTransitionArea>();
    /// <summary>
    /// Maps faces to the trace area that holds them; CreateTraceAreas skips any face found here.
    /// </summary>
    Dictionary<IwPolyFace, IwFlowTransitionArea> m_faceToTraceAreaMap = new Dictionary<IwPolyFace, IwFlowTransitionArea>();
    public IwBoundaryEdgeSorter SortedBoundaryEdges = new IwBoundaryEdgeSorter();
    /// <summary>
    /// Maps faces to their transition area; GetBoundaryEdge looks faces up here, and the
    /// area-building loops skip faces already mapped.
    /// </summary>
    Dictionary<IwPolyFace, IwFlowTransitionArea> m_faceToAreaMap = new Dictionary<IwPolyFace, IwFlowTransitionArea>();
    IwPolyBrep m_origPoly;
    IwMesh m_mesh;
    /// <summary>
    /// Both CanTraceForwards and CanTraceBackwards try these edges before any other way to continue
    /// a trace.
    /// </summary>
    HashSet<IwPolyEdge> m_tVertexEdges = new HashSet<IwPolyEdge>();
    HashSet<IwPolyVertex> m_tVertices = new HashSet<IwPolyVertex>();
    HashSet<IwPolyVertex> m_cornerVertices = new HashSet<IwPolyVertex>();
    HashSet<IwPolyFace> m_tVertexFaces = new HashSet<IwPolyFace>();
    /// <summary>
    /// Target quad edge length, set in the constructor to 1.1 times the average edge length of the
    /// original poly.
    /// </summary>
    double m_quadSize;
    /// <summary>
    /// With QuadSplitFactor 1.5, MaximumQuadEdgeLength is 1.65 times the average edge length; for
    /// an average of 2.0 that gives QuadSize 2.2 and a split limit of 3.3.
    /// </summary>
    readonly double m_quadSplitFactor = 1.5;

    /// <summary>
    /// Edge halves already on a trace line; GetFacesInTraceArea will not flood across them.
    /// </summary>
    HashSet<IwPolyEdge> m_tracedEdges = new HashSet<IwPolyEdge>();
    /// <summary>
    /// A trace that reaches any of these vertices stops, so lines from different irregular vertices
    /// end where they meet.
    /// </summary>
    HashSet<IwPolyVertex> m_tracedVertices = new HashSet<IwPolyVertex>();

    /// <summary>
    /// The steps run in a fixed order: T-vertex bookkeeping, corner detection, QuadSize, corner
    /// relaxation, and finally the nice-quad scan, which therefore sees the relaxed positions.
    /// </summary>
    public IwQuadWrapOptimizer(IwPolyBrep origPoly, IwMesh mesh, IwTArray<IwPolyEdge> tVertexEdges)
    {
      // For each T-vertex edge, its start vertex and the face that owns it are recorded as well.
      foreach (IwPolyEdge edge in tVertexEdges)
      {
        var e = TVertexEdges.Add(edge);
        var v = TVertices.Add(edge.StartVertex);
        var f = TVertexFaces.Add(edge.PolyFace);
      }


      OrigPoly = origPoly;
      Mesh = mesh;

      IwTArray<IwPolyFace> originalFaces = OrigPoly.GetPolyFaces();

      HashSet<IwPolyVertex> cornerVertices = new HashSet<IwPolyVertex>();

      var polyVertices = OrigPoly.GetPolyVertices();

      IwTArray<IwPolyEdge> cornerEdges = new IwTArray<IwPolyEdge>();

      // Called before the corner angle tests below, which read the edge geometry of the poly.
      OrigPoly.UpdateNormalsAndPoints();

      // A corner is a non-lamina vertex with exactly four outgoing edges where at least one corner
      // angle falls outside 80 to 100 degrees. Four right angles do not count, but a vertex with
      // one 70 degree angle does.
      foreach (IwPolyVertex vertex in polyVertices)
      {
        if (vertex.IsLaminaVertex()) { continue; }
        // cornerEdges is reused; each call fills it with the current vertex's outgoing edges.
        vertex.GetStartingPolyEdges(cornerEdges);
        if (cornerEdges.Size != 4) { continue; }


        foreach (IwPolyEdge edge in cornerEdges)
        {
          double ccwAngle = edge.CalculatePositiveCCWAngleDeg();

          if (ccwAngle < 80.0 || ccwAngle > 100.0)
          {
            // The start vertex of each outgoing edge is the vertex being tested, so the set gets
            // that vertex at most once.
            var c = cornerVertices.Add(edge.StartVertex);
          }
        }

      }

      IwTArray<IwPolyEdge> edges = origPoly.GetPolyEdges();

      double totalLength = 0.0;
      foreach (IwPolyEdge edge in edges)
      {

        totalLength += edge.Length();
      }

      // If the poly has no edges this is 0.0 / 0, which gives NaN, and QuadSize becomes NaN.
      double averageLength = totalLength / edges.Size;

      QuadSize = averageLength * 1.1;

      Dictionary<IwPolyVertex, IwVector3d> specialVertexToPoint = new Dictionary<IwPolyVertex, IwVector3d>();

      // Each corner moves halfway toward the centroid of its four neighbours. At the origin with
      // neighbours (1,0,0), (0,1,0), (-1,0,0) and (0,2,0), the centroid is (0,0.75,0) and the new
      // point is (0,0.375,0).
      foreach (IwPolyVertex vertex in cornerVertices)
      {
        vertex.GetStartingPolyEdges(cornerEdges);
        IwVector3d sum = IwVector3d.Zero;

        foreach (IwPolyEdge edge in cornerEdges)
        {
          sum += edge.EndPoint;

        }
        // The fixed divisor 4.0 holds because only vertices with exactly four outgoing edges were
        // added above.
        sum /= 4.0;
        IwVector3d average = (vertex.Point + sum) / 2.0;
        specialVertexToPoint.Add(vertex, average);
      }
      // Positions are computed in a first pass and written in a second, so each average uses the
      // unmoved positions of neighbouring corners.
      foreach (KeyValuePair<IwPolyVertex, IwVector3d> kvp in specialVertexToPoint)
      {
        kvp.Key.Point = kvp.Value;
      }

      // This test uses the looser 65 to 115 degree window of IsNiceQuad rather than the 80 to 100
      // degree corner window.
      foreach (var face in originalFaces)
      {

        if (IsNiceQuad(face))
        {
          var niceQuad = NiceQuads.Add(face);
        }
      }
    }

    public HashSet<IwPolyFace> NiceQuads
    {
      get { return m_niceQuads; }
      set { m_niceQuads = value; }
    }

    public HashSet<IwFlowTransitionArea> TransitionAreas
    {
      get { return m_transitionAreas; }
      set { m_transitionAreas = value; }
    }

    public HashSet<IwFlowTransitionArea> TraceAreas
    {
      get { return m_traceAreas; }
      set { m_traceAreas = value; }
    }


    public Dictionary<IwPolyFace, IwFlowTransitionArea> FaceToTraceAreaMap
    {
      get { return m_faceToTraceAreaMap; }
      set { m_faceToTraceAreaMap = value; }
    }

    public Dictionary<IwPolyFace, IwFlowTransitionArea> FaceToAreaMap
    {
      get { return m_faceToAreaMap; }
      set { m_faceToAreaMap = value; }
    }

    public IwPolyBrep OrigPoly
    {
      get { return m_origPoly; }
      set { m_origPoly = value; }
    }


    public IwMesh Mesh
    {
      get { return m_mesh; }
      set { m_mesh = value; }
    }


    public HashSet<IwPolyEdge> TVertexEdges
    {
      get { return m_tVertexEdges; }
      set { m_tVertexEdges = value; }
    }


    public HashSet<IwPolyVertex> TVertices
    {
      get { return m_tVertices; }
      set { m_tVertices = value; }
    }


    public HashSet<IwPolyVertex> CornerVertices
    {
      get { return m_cornerVertices; }
      set { m_cornerVertices = value; }
    }


    public HashSet<IwPolyFace> TVertexFaces
    {
      get { return m_tVertexFaces; }
      set { m_tVertexFaces = value; }
    }


    public double QuadSize
    {
      get { return m_quadSize; }
      set { m_quadSize = value; }
    }

    public double QuadSplitFactor
    {
      get { return m_quadSplitFactor; }
    }

    public HashSet<IwPolyEdge> TracedEdges
    {
      get { return m_tracedEdges; }
      set { m_tracedEdges = value; }
    }


    public HashSet<IwPolyVertex> TracedVertices
    {
      get { return m_tracedVertices; }
      set { m_tracedVertices = value; }
    }

    /// <summary>
    /// PaveOneBoundaryEdge compares new connecting edges against this value and splits those that
    /// are longer.
    /// </summary>
    public double MaximumQuadEdgeLength
    {
      get { return QuadSize * QuadSplitFactor; }
    }

    /// <summary>
    /// Adds the edge and also its radial edge to the traced edges.
    /// </summary>
    public void AddEdgeToTrace(IwPolyEdge edge)
    {
      // Both halves are added, so the edge counts as traced from whichever face a flood or trace
      // arrives at it.
      bool added = TracedEdges.Add(edge);

      if (edge.Radial != null)
      {
        added = TracedEdges.Add(edge.Radial);
      }
    }

    public void AddVertexToTrace(IwPolyVertex vertex)
    {
      bool added = TracedVertices.Add(vertex);
    }


    /// <summary>
    /// Looks for the closest mesh point within the mesh tolerance and returns the input unchanged
    /// when none is found, so callers always get a usable point.
    /// </summary>
    public IwVector3d DropPoint(IwVector3d pnt)
    {
      bool found;
      IwVector3d result;
      Mesh.ClosestPoint(pnt, Mesh.Tolerance, out found, out result);
      if (found)
      {
        return result;
      }
      else
      {
        return pnt;
      }
    }

    /// <summary>
    /// Drops the point on the mesh by firing a ray up and down along the given normal.
    /// If the normal is degenerate or the ray does not hit the mesh, this falls back to DropPoint().
    /// </summary>
    /// <param name="pnt">The point to drop on the mesh</param>
    /// <param name="normal">The direction of the ray fired through the point.</param>
    /// <returns></returns>
    public IwVector3d DropPointWithNormal(IwVector3d pnt, IwVector3d normal)
    {
      // The limit is on the squared length, so any normal shorter than 1e-12 counts as degenerate.
      if (normal.LengthSquared() < 1e-6 * 1e-6 * 1e-6 * 1e-6)
        return DropPoint(pnt);

      bool found;
      IwVector3d result;
      // The ray search reaches at most three times QuadSize along the normal in either direction;
      // a point farther from the mesh falls back to DropPoint.
      Mesh.RayFireUpDownOnMesh(pnt, normal, Mesh.Tolerance, 3.0 * QuadSize,
                                                     out found, out result);


      if (!found)
      {
        return DropPoint(pnt);
      }

      return result;
    }

    /// <summary>
    /// Unlike DropPoint there is no fallback to the input point: a miss only raises an assertion,
    /// and the normal of the closest mesh face comes back through the out parameter.
    /// </summary>
    public IwVector3d DropPointFindNormal(IwVector3d pnt, out IwVector3d normal)
    {
      bool found;
      IwVector3d result;
      double distance;
      int specialCase;

      Mesh.ClosestPointFindFaceNormal(pnt, Mesh.Tolerance, null, out found, out result, out distance, out specialCase, out normal);

      if (!found)
      {
        IwAssert.Fails("Problem Dropping Point On Mesh");

      }

      return result;

    }



    /// <summary>
    /// A face is nice only when it has exactly four edges and every corner angle lies between 65
    /// and 115 degrees; one corner at 120 degrees rejects it.
    /// </summary>
    public bool IsNiceQuad(IwPolyFace face)
    {
      IwTArray<IwPolyEdge> edges = face.GetPolyEdges();
      if (edges.Size != 4)
      {
        return false;
      }

      else
      {

        foreach (IwPolyEdge edge in edges)
        {
          double ccwAngle = edge.CalculatePositiveCCWAngleDeg();
          if (ccwAngle < 65.0 || ccwAngle > 115.0)
          {
            return false;
          }
        }

        return true;
      }
    }

    /// <summary>
    /// Returns the boundary edge on the far side of the edge, found through the radial half in the
    /// neighbouring face's area. It returns null for a non-manifold edge or when that neighbour
    /// belongs to no area.
    /// </summary>
    public IwBoundaryEdge GetAdjacentBoundaryEdge(IwPolyEdge edge)
    {

      //Get opposite edge
      if (!edge.IsManifold()) { return null; }

      return GetBoundaryEdge(edge.Radial);
    }

    /// <summary>
    /// Returns null when the edge has no face or its face is in no transition area; otherwise the
    /// owning area decides which of its boundary edges holds this edge.
    /// </summary>
    public IwBoundaryEdge GetBoundaryEdge(IwPolyEdge edge)
    {
      IwPolyFace face = edge.PolyFace;

      if (face == null) { return null; }

      if (!FaceToAreaMap.ContainsKey(face))
      {
        return null;
      }

      IwFlowTransitionArea area = FaceToAreaMap[face];

      return area.GetBoundaryEdgeOfEdge(edge);
    }


    /// <summary>
    /// This variant builds areas only around triangles. Every vertex is first pushed onto the mesh
    /// along its averaged normal, and the poly is refreshed before the faces are grouped.
    /// </summary>
    public void FindFlowTransiationAreasWithTriangles()
    {

      HiPerfTimer timer = new HiPerfTimer();
      timer.Start();
      HashSet<IwPolyFace> visitedFaces = new HashSet<IwPolyFace>();


      IwTArray<IwPolyVertex> vertices = OrigPoly.GetPolyVertices();

      foreach (IwPolyVertex v in vertices.GetSafeForwardEnumerator())
      {

        IwVector3d normal = v.ComputeAverageNormal(true);
        v.Point = DropPointWithNormal(v.Point, normal);
      }


      // The area building below measures the moved geometry, so the poly is refreshed after the
      // snapping loop.
      OrigPoly.UpdateNormalsAndPoints();

      IwTArray<IwPolyEdge> tempEdgesToTrace = new IwTArray<IwPolyEdge>();

      IwTArray<IwPolyFace> queue = new IwTArray<IwPolyFace>();

      HashSet<IwPolyFace> traceFaces = new HashSet<IwPolyFace>();

      IwTArray<IwPolyEdge> tempEdges = new IwTArray<IwPolyEdge>();

      IwTArray<IwPolyFace> tempPolyFaceArray = new IwTArray<IwPolyFace>();


      IwTArray<IwFlowTransitionArea> createdNeighbors = new IwTArray<IwFlowTransitionArea>();

      foreach (IwPolyFace face in OrigPoly.GetPolyFaces().GetSafeForwardEnumerator())
      {


        if (visitedFaces.Contains(face))
        {
          continue;
        }

        // A face already swallowed by an area built earlier in this loop is not used to start
        // another one.
        if (FaceToAreaMap.ContainsKey(face))
        {
          continue;
        }

        if (face.GetNumberOfPolyEdges() != 3)
        {
          continue;
        }

        //create triangle transition area
        face.GetAdjacentPolyFaces(true, 180.0, tempPolyFaceArray, null);
        // The triangle itself is added after its neighbours, so the new area holds the triangle
        // and its surrounding faces.
        tempPolyFaceArray.Add(face);

        IwFlowTransitionArea transitionArea = new IwFlowTransitionArea(this, tempPolyFaceArray);

        // Fill-in reports any areas it created in createdNeighbors, and each of those is disposed
        // straight away.
        transitionArea.FillInConcaveAreasForTriangles(createdNeighbors);
        foreach (IwFlowTransitionArea newArea in createdNeighbors)
        {
          newArea.Dispose();
        }

        IwStatus status = transitionArea.FindCCWBoundaryEdges(10000);
        var areatype = transitionArea.TypeOfArea;
      }

      // The set is copied because filling in areas can change TransitionAreas while it is being
      // walked. Changing a HashSet during foreach throws, and the Contains test skips areas
      // removed by an earlier iteration.
      IwTArray<IwFlowTransitionArea> tmpTransitionAreas = new IwTArray<IwFlowTransitionArea>(TransitionAreas);
      IwTArray<IwFlowTransitionArea> createdAreas = new IwTArray<IwFlowTransitionArea>();
      for (int i = 0; i < tmpTransitionAreas.Size; i++)
      {
        IwFlowTransitionArea area = tmpTransitionAreas[i];
        if (TransitionAreas.Contains(area))
        {
          area.FillInConcaveAreasForTriangles(createdAreas);
          foreach (IwFlowTransitionArea newArea in createdAreas)
          {
            newArea.Dispose();
          }

          IwStatus status = area.FindCCWBoundaryEdges(10000);
        }



      }

      // Repaving runs only after every area has its final face set and boundary edges.
      RepaveFlowTransitionAreasWhenPossible();

    }

    /// <summary>
    /// The main area search. It snaps vertices to the mesh, handles valence-3 vertices next to
    /// nearly flat pentagons, builds areas around other irregular vertices and non-quad faces,
    /// wraps each leftover quad as a natural four-sided area, and then repaves.
    /// </summary>
    public void FindFlowTransitionAreas()
    {

      HiPerfTimer timer = new HiPerfTimer();
      timer.Start();

      HashSet<IwPolyFace> visitedFaces = new HashSet<IwPolyFace>();


      IwTArray<IwPolyVertex> vertices = OrigPoly.GetPolyVertices();

      foreach (IwPolyVertex v in vertices.GetSafeForwardEnumerator())
      {

        IwVector3d normal = v.ComputeAverageNormal(true);
        v.Point = DropPointWithNormal(v.Point, normal);
      }

      // The poly is refreshed so that the valence and angle tests below see the snapped positions.
      OrigPoly.UpdateNormalsAndPoints();



      IwTArray<IwPolyEdge> tempEdgesToTrace = new IwTArray<IwPolyEdge>();

      IwTArray<IwPolyFace> queue = new IwTArray<IwPolyFace>();

      HashSet<IwPolyFace> traceFaces = new HashSet<IwPolyFace>();

      IwTArray<IwPolyEdge> tempEdges = new IwTArray<IwPolyEdge>();

      IwTArray<IwPolyFace> tempPolyFaceArray = new IwTArray<IwPolyFace>();

      tempEdges = new IwTArray<IwPolyEdge>();

      foreach (IwPolyVertex vertex in vertices.GetSafeForwardEnumerator())
      {
        int valence = vertex.ComputeValence();
        if (vertex.IsLaminaVertex()) { continue; }

        // At a valence-3 vertex, each adjacent pentagon is tested for being effectively a quad
        // with one straight-through corner.
        if (valence == 3)
        {

          vertex.GetPolyEdges(tempEdges);

          bool makeTraceArea = false;

          foreach (IwPolyEdge edge in tempEdges)
          {
            if (edge.PolyFace.GetNumberOfPolyEdges() == 5)
            {
              // Walking four steps counterclockwise from the edge reaches the other four corners
              // of the pentagon through their start vertices.
              IwPolyEdge e1 = edge.CCWPolyEdge;
              IwPolyEdge e2 = e1.CCWPolyEdge;
              IwPolyEdge e3 = e2.CCWPolyEdge;
              IwPolyEdge e4 = e3.CCWPolyEdge;

              bool valencesAllFour = true;

              if (e1.StartVertex.ComputeValence() != 4) { valencesAllFour = false; }
              if (e2.StartVertex.ComputeValence() != 4) { valencesAllFour = false; }
              if (e3.StartVertex.ComputeValence() != 4) { valencesAllFour = false; }
              if (e4.StartVertex.ComputeValence() != 4) { valencesAllFour = false; }

              if (valencesAllFour)
              {
                // These are the directions of this edge and of the edge just before it. An angle
                // under 30 degrees means they run nearly parallel, so the pentagon's corner at
                // this edge's start is almost flat.
                IwVector3d v1 = edge.CCWVector;
                IwVector3d v24 = edge.CWPolyEdge.CCWVector;

                double angle = v1.AngleBetweenInDegrees(v24);

                if (angle < 30.0)
                {
                  makeTraceArea = true;
                  // The pentagon is recorded, and the vertex is then skipped so no area is built
                  // around it here.
                  visitedFaces.Add(edge.PolyFace);
                }

              }
            }
          }

          if (makeTraceArea) { continue; }

        }

        // Valence-3 vertices without such a pentagon, and every other vertex whose valence is not
        // 4, get an area made of all faces around them.
        if (valence != 4)
        {
          vertex.GetPolyFaces(tempPolyFaceArray);

          IwFlowTransitionArea transitionArea = new IwFlowTransitionArea(this, tempPolyFaceArray);
        }
      }

      // Each recorded pentagon that no area has claimed becomes an area of its own, through the
      // single-face constructor.
      foreach (IwPolyFace traceFace in visitedFaces)
      {
        if (!FaceToAreaMap.ContainsKey(traceFace))
        {
          IwFlowTransitionArea traceArea = new IwFlowTransitionArea(this, traceFace);

        }
      }

      IwTArray<IwPolyFace> tempPolyFaceArray2 = new IwTArray<IwPolyFace>();
      IwTArray<IwFlowTransitionArea> createdNeighbors = new IwTArray<IwFlowTransitionArea>();

      foreach (IwPolyFace face in OrigPoly.GetPolyFaces().GetSafeForwardEnumerator())
      {


        if (visitedFaces.Contains(face))
        {
          continue;
        }

        if (FaceToAreaMap.ContainsKey(face))
        {
          continue;
        }

        // Any remaining face that is not a quad grows into an area with its neighbours and has its
        // concave gaps filled. A remaining quad becomes a one-face area tagged FourSidedNatural.
        if (face.GetNumberOfPolyEdges() != 4)
        {

          //create transition area
          face.GetAdjacentPolyFaces(true, 180.0, tempPolyFaceArray2, null);
          tempPolyFaceArray2.Add(face);

          IwFlowTransitionArea transitionArea = new IwFlowTransitionArea(this, tempPolyFaceArray2);

          transitionArea.FillInConcaveAreas(createdNeighbors);

          foreach (IwFlowTransitionArea newArea in createdNeighbors)
          {
            newArea.Dispose();
          }

          IwStatus status = transitionArea.FindCCWBoundaryEdges(10000);
        }
        else
        {
          // The shared array still holds faces from the previous iteration, so it is reset before
          // the single quad is added.
          tempPolyFaceArray2.ReSet();
          tempPolyFaceArray2.Add(face);
          IwFlowTransitionArea area = new IwFlowTransitionArea(this, tempPolyFaceArray2);
          area.TypeOfArea = AreaType.FourSidedNatural;
        }

      }

      // Snapshot copy, because filling in concave areas can add areas to TransitionAreas or remove
      // them; see the triangle variant above.
      IwTArray<IwFlowTransitionArea> TransitionAreas2 = new IwTArray<IwFlowTransitionArea>(TransitionAreas);
      IwTArray<IwFlowTransitionArea> createdAreas = new IwTArray<IwFlowTransitionArea>();
      for (int i = 0; i < TransitionAreas2.Size; i++)
      {
        IwFlowTransitionArea area = TransitionAreas2[i];
        if (TransitionAreas.Contains(area))
        {
          area.FillInConcaveAreas(createdAreas);

          foreach (IwFlowTransitionArea newArea in createdAreas)
          {
            newArea.Dispose();
          }

          IwStatus status = area.FindCCWBoundaryEdges(10000);
        }



      }

      RepaveFlowTransitionAreasWhenPossible();

      // Faces with six or more sides are handled only after repaving, because repaving can dispose
      // faces or reshape them.
      FillIn6SidedAndUp();

      timer.ShowAndReStart("Finished Finding All Flow Transition Areas");
    }

    /// <summary>
    /// Faces disposed by earlier repaving are skipped; each face that still has six or more edges
    /// is handed to CollapseTriangleCorners with the poly and the mesh.
    /// </summary>
    public void FillIn6SidedAndUp()
    {

      foreach (IwPolyFace face in OrigPoly.GetPolyFaces().GetSafeForwardEnumerator())
      {
        if (face.IsDisposed) { continue; }
        if (face.GetNumberOfPolyEdges() < 6) { continue; }

        IwQuadWrapCleanup.CollapseTriangleCorners(face, OrigPoly, Mesh);
      }

    }

    /// <summary>
    /// Each face not yet in a trace area starts a flood bounded by traced edges; the area is built
    /// from the flooded faces and then given its counterclockwise boundary edges.
    /// </summary>
    public void CreateTraceAreas()
    {

      foreach (IwPolyFace face in OrigPoly.GetPolyFaces().GetSafeForwardEnumerator())
      {
        if (FaceToTraceAreaMap.ContainsKey(face)) { continue; }

        IwFlowTransitionArea area = new IwFlowTransitionArea(GetFacesInTraceArea(face), this);
        IwStatus status = area.FindCCWBoundaryEdges(10000);
      }
    }

    /// <summary>
    /// A selection sort by face count, largest first. Counts [3, 7, 5] become [7, 3, 5] after the
    /// first pass and [7, 5, 3] after the second; because the test is a strict greater-than, the
    /// earliest of equal areas wins.
    /// </summary>
    public void SortTraceAreasBySize(IwTArray<IwFlowTransitionArea> traceAreas)
    {
      for (int i = 0; i < traceAreas.Size - 1; i++)
      {
        int biggest = 0;
        int index = -1;
        for (int j = i; j < traceAreas.Size; j++)
        {
          int num = traceAreas[j].FacesInArea.Count;
          if (num > biggest)
          {
            index = j;
            biggest = num;
          }
        }

        var temp = traceAreas[i];
        traceAreas[i] = traceAreas[index];
        traceAreas[index] = temp;
      }
    }


    /// <summary>
    /// Needs exactly four boundary edges. U is the larger edge count of sides 0 and 2, raised to
    /// the longest trace started from each edge of side 1. V is found the same way from sides 1 and
    /// 3, with traces started from side 0.
    /// </summary>
    public void ComputeUVSizeForFourSided(IwFlowTransitionArea fta, out int maxUSize, out int maxVSize)
    {
      IwBoundaryEdge bf1 = fta.CCWBoundaryEdges[0];
      IwBoundaryEdge bf2 = fta.CCWBoundaryEdges[1];
      IwBoundaryEdge bf3 = fta.CCWBoundaryEdges[2];
      IwBoundaryEdge bf4 = fta.CCWBoundaryEdges[3];

      IwTArray<IwPolyEdge> tempEdges = IwPolyEdge.CreateArray();

      int maxU = Math.Max(bf1.EdgesOfBoundary.Size, bf3.EdgesOfBoundary.Size);

      foreach (IwPolyEdge edge in bf2.EdgesOfBoundary)
      {
        // Each trace starts from the edge that follows the boundary edge inside its own face,
        // which leads away from the boundary into the area.
        IwPolyEdge edgeInTrace = edge.CCWPolyEdge;
        // tempEdges is reset inside the call, so its size after the call is the length of this
        // trace alone.
        TraceEdgeUntilHitBoundary(fta, edgeInTrace, tempEdges);
        maxU = Math.Max(maxU, tempEdges.Size);

      }

      int maxV = Math.Max(bf2.EdgesOfBoundary.Size, bf4.EdgesOfBoundary.Size);

      foreach (IwPolyEdge edge in bf1.EdgesOfBoundary)
      {
        IwPolyEdge edgeInTrace = edge.CCWPolyEdge;
        TraceEdgeUntilHitBoundary(fta, edgeInTrace, tempEdges);
        maxV = Math.Max(maxV, tempEdges.Size);
      }

      maxUSize = maxU;
      maxVSize = maxV;
    }

    /// <summary>
    /// Collects edges while they stay in faces of the area, stopping at the first edge whose face
    /// lies outside or when no continuation is found. Because CanGetNextTraceEdge refuses traced
    /// vertices, the result depends on the current TracedVertices.
    /// </summary>
    public void TraceEdgeUntilHitBoundary(IwFlowTransitionArea fta, IwPolyEdge startEdge, IwTArray<IwPolyEdge> edgesInTrace)
    {
      edgesInTrace.ReSet();

      IwPolyEdge edge = startEdge;

      while (true)
      {
        if (!fta.FacesInArea.Contains(edge.PolyFace))
        {
          break;
        }

        edgesInTrace.Add(edge);

        IwPolyEdge nextEdge;
        if (!CanGetNextTraceEdge(edge, out nextEdge))
        {
          break;
        }

        edge = nextEdge;
      }

    }



    /// <summary>
    /// The boundary edge must already have a curve from CreateCurveForBoundaryEdge. Points are
    /// spaced over the curve's whole natural interval with a tolerance of 100 times the poly
    /// tolerance.
    /// </summary>
    public IwTArray<IwVector3d> GetPointsAlongBoundaryEdge(IwBoundaryEdge be, int numPoints)
    {
      IwTArray<IwVector3d> pnts = new IwTArray<IwVector3d>();

      IwCurve curve = be.BoundaryCurve;
      IwExtent1d fullCurveDomain = curve.NaturalInterval;
      curve.EquallySpacedPoints(fullCurveDomain.Min, fullCurveDomain.Max, numPoints, OrigPoly.Tolerance * 100.0, pnts, null);

      return pnts;
    }


    /// <summary>
    /// Areas are sorted largest first and every boundary gets a curve before any sampling. Only
    /// four-sided areas are then sampled: sides 0 and 2 with the U count, sides 1 and 3 with the V
    /// count.
    /// </summary>
    public void RepaveTraceAreas()
    {
      IwTArray<IwFlowTransitionArea> theAreas = new IwTArray<IwFlowTransitionArea>(TraceAreas);

      SortTraceAreasBySize(theAreas);

      foreach (IwFlowTransitionArea area in theAreas)
      {
        CreateCurvesForFTABoundaries(area);
      }

      foreach (IwFlowTransitionArea area in theAreas)
      {
        if (area.CCWBoundaryEdges.Size != 4) { continue; }

        int numberOfUPatches;
        int numberOfVPatches;
        ComputeUVSizeForFourSided(area, out numberOfUPatches, out numberOfVPatches);

        IwTArray<IwVector3d> theAveragedPoints = new IwTArray<IwVector3d>();

        IwBoundaryEdge bf1 = area.CCWBoundaryEdges[0];
        IwBoundaryEdge bf2 = area.CCWBoundaryEdges[1];
        IwBoundaryEdge bf3 = area.CCWBoundaryEdges[2];
        IwBoundaryEdge bf4 = area.CCWBoundaryEdges[3];

        IwTArray<IwVector3d> pntsA = GetPointsAlongBoundaryEdge(bf1, numberOfUPatches);
        // The last point of each side is the first point of the next side, so dropping it keeps
        // each corner once in the combined ring.
        pntsA.RemoveLast();
        int retSize = theAveragedPoints.Append(pntsA);

        IwTArray<IwVector3d> pntsB = GetPointsAlongBoundaryEdge(bf2, numberOfVPatches);
        pntsB.RemoveLast();
        int retSize2 = theAveragedPoints.Append(pntsB);

        IwTArray<IwVector3d> pntsC = GetPointsAlongBoundaryEdge(bf3, numberOfUPatches);
        pntsC.RemoveLast();
        int retSize3 = theAveragedPoints.Append(pntsC);

        IwTArray<IwVector3d> pntsD = GetPointsAlongBoundaryEdge(bf4, numberOfVPatches);
        pntsD.RemoveLast();
        int retSize4 = theAveragedPoints.Append(pntsD);

        // The ring of points is drawn over the poly; no geometry is changed here.
        Gfx.Erase();
        OrigPoly.Draw();
        Gfx.Cyan();
        IwVector3d.DrawPointArray(theAveragedPoints);
        Gfx.Show(false);
      }
    }

    public void CreateCurvesForFTABoundaries(IwFlowTransitionArea fta)
    {
      foreach (IwBoundaryEdge boundaryEdge in fta.CCWBoundaryEdges)
      {
        CreateCurveForBoundaryEdge(boundaryEdge);
      }


    }

    /// <summary>
    /// Collects the start point of every edge plus the end point of the last one, so n edges give n
    /// + 1 points. It then interpolates a B-spline through them using piecewise chord-length
    /// parameters. The side must have at least one edge.
    /// </summary>
    public void CreateCurveForBoundaryEdge(IwBoundaryEdge boundaryEdge)
    {
      IwTArray<IwVector3d> points = new IwTArray<IwVector3d>();
      foreach (IwPolyEdge edge in boundaryEdge.EdgesOfBoundary)
      {
        points.Add(edge.StartPoint);
      }

      points.Add(boundaryEdge.EdgesOfBoundary.LastElement.EndPoint);

      IwBSplineCurve curve;
      IwBSplineCurve.CreateInterpolatingCurve(IwCurveParameterizationType.PiecewiseChordLength, 3, 3, points, new IwTArray<IwVector3d>(), null, false, out curve);

      boundaryEdge.BoundaryCurve = curve;
    }


    /// <summary>
    /// Note: Creates the returned array
    /// </summary>
    public IwTArray<IwPolyFace> GetFacesInTraceArea(IwPolyFace face)
    {
      IwTArray<IwPolyFace> theFaces = new IwTArray<IwPolyFace>();
      theFaces.Add(face);

      // The hash records every face reached, so no face is added to a frontier twice.
      IwHashArray<IwPolyFace> hash = new IwHashArray<IwPolyFace>(theFaces, 20);

      IwTArray<IwPolyFace> queue = IwPolyFace.CreateArray();

      IwTArray<IwPolyFace> temp = IwPolyFace.CreateArray();
      temp.Add(face);

      IwTArray<IwPolyFace> current = IwPolyFace.CreateArray();
      IwTArray<IwPolyEdge> tempEdgeArray = IwPolyEdge.CreateArray();

      // The breadth first search loop
      while (temp.Size > 0)
      {
        current.ReSet();

        // temp holds the current frontier and current collects the next one; the loop ends when a
        // level adds no new face.
        foreach (IwPolyFace f in temp)
        {
          f.GetPolyEdges(tempEdgeArray);

          foreach (IwPolyEdge edge in tempEdgeArray)
          {
            if (TracedEdges.Contains(edge)) { continue; }

            IwPolyEdge radial = edge.Radial;
            if (radial != null)
            {
              if (radial.PolyFace != null)
              {
                IwPolyFace otherFace = radial.PolyFace;

                if (!hash.Contains(otherFace))
                {
                  bool added = hash.AddUnique(otherFace);
                  current.Add(otherFace);
                }
              }
            }
          }
        }

        if (current.Size == 0)
        {
          break;
        }

        temp.ReSet();

        int retSize = temp.Append(current);
      }

      return theFaces;
    }

    /// <summary>
    /// Rebuilds the trace lines from scratch. First every interior vertex of valence 3 in a
    /// non-four-sided area sends a line along each outgoing edge; then interior vertices of valence
    /// above 4 do the same. The valence-3 lines are already in place when the second pass runs, so
    /// they can stop the later ones.
    /// </summary>
    public void TraceEdgesFrom3And5Valence()
    {

      IwTArray<IwPolyEdge> tempEdgesArray = IwPolyEdge.CreateArray();

      IwTArray<IwPolyEdge> tempEdges = IwPolyEdge.CreateArray();

      TracedEdges.Clear();
      TracedVertices.Clear();

      //Trace edges from 3 valence interior vertices.

      foreach (IwFlowTransitionArea area in TransitionAreas)
      {
        if (area.IsFourSided()) { continue; }

        foreach (IwPolyVertex vertex in area.GetInteriorVertices())
        {
          if (vertex.ComputeValence() != 3) { continue; }

          // The seed vertex is marked first, so lines that come back to it end there.
          AddVertexToTrace(vertex);

          vertex.GetStartingPolyEdges(tempEdges);

          foreach (IwPolyEdge edge in tempEdges)
          {
            if (TracedEdges.Contains(edge)) { continue; }

            tempEdgesArray.Add(edge);

            AddEdgeToTrace(edge);
          }
        }
      }

      // Each round extends every live line by one edge; a line dies when its end vertex is already
      // traced, has no straight continuation, or the continuation is already traced.
      while (tempEdgesArray.Size > 0)
      {
        IwTArray<IwPolyEdge> nextEdges = IwPolyEdge.CreateArray();

        foreach (IwPolyEdge edge in tempEdgesArray)
        {

          IwPolyVertex vertex = edge.EndVertex;

          if (TracedVertices.Contains(vertex)) { continue; }

          IwPolyEdge nextEdge;
          if (!CanGetNextTraceEdge(edge, out nextEdge))
          {
            continue;
          }

          if (TracedEdges.Contains(nextEdge)) { continue; }

          nextEdges.Add(nextEdge);

          AddEdgeToTrace(nextEdge);

          // The vertex is marked only after a continuation is accepted; a line meeting another
          // line's vertex stops on the check above.
          AddVertexToTrace(vertex);

        }

        tempEdgesArray.ReSet();
        int retSize = tempEdgesArray.Append(nextEdges);
      }

      // The first wavefront loop ends with the array empty; resetting here makes sure the second
      // pass starts with no edges.
      tempEdgesArray.ReSet();

      //Trace edges from interior vertices with a valence above 4.

      foreach (IwFlowTransitionArea area in TransitionAreas)
      {
        if (area.IsFourSided()) { continue; }

        foreach (IwPolyVertex vertex in area.GetInteriorVertices())
        {
          if (vertex.ComputeValence() <= 4) { continue; }

          AddVertexToTrace(vertex);

          vertex.GetStartingPolyEdges(tempEdges);

          foreach (IwPolyEdge edge in tempEdges)
          {
            if (TracedEdges.Contains(edge)) { continue; }

            tempEdgesArray.Add(edge);

            AddEdgeToTrace(edge);
          }
        }
      }

      while (tempEdgesArray.Size > 0)
      {
        IwTArray<IwPolyEdge> nextEdges = IwPolyEdge.CreateArray();

        foreach (IwPolyEdge edge in tempEdgesArray)
        {

          IwPolyVertex vertex = edge.EndVertex;

          if (TracedVertices.Contains(vertex)) { continue; }

          IwPolyEdge nextEdge;
          if (!CanGetNextTraceEdge(edge, out nextEdge))
          {
            continue;
          }

          if (TracedEdges.Contains(nextEdge)) { continue; }

          nextEdges.Add(nextEdge);

          AddEdgeToTrace(nextEdge);

          AddVertexToTrace(vertex);

        }

        tempEdgesArray.ReSet();
        int retSize = tempEdgesArray.Append(nextEdges);
      }
    }

    /// <summary>
    /// Picks the outgoing edge at currentEdge's end vertex whose direction, projected into the
    /// tangent plane of the vertex's averaged normal, deviates least from currentEdge's direction.
    /// It fails if the vertex is traced or the best deviation exceeds 45 degrees.
    /// </summary>
    public bool CanGetNextTraceEdge(IwPolyEdge currentEdge, out IwPolyEdge nextTraceEdge)
    {
      nextTraceEdge = null;

      IwPolyVertex vertex = currentEdge.EndVertex;

      var normal = vertex.ComputeAverageNormal(true);

      //ray can only travel once to given vertex. Handles the lamina duplicate edge situation
      if (TracedVertices.Contains(vertex))
      {
        return false;
      }

      IwTArray<IwPolyEdge> edges = IwPolyEdge.CreateArray();

      vertex.GetStartingPolyEdges(edges);

      // Both directions are flattened into the same tangent plane, so bending of the surface at
      // the vertex does not add to the angle.
      IwVector3d refVector = currentEdge.CCWVector;

      IwGeometryUtilities.VectorProjectToPlane(refVector, normal, out refVector);


      double minAngle = double.MaxValue;
      IwPolyEdge minEdge = null;
      foreach (IwPolyEdge edge in edges)
      {
        // Skips the reverse half of the edge just walked, which points straight back.
        if (edge.Radial == currentEdge) { continue; }

        IwVector3d vec = edge.CCWVector;
        IwGeometryUtilities.VectorProjectToPlane(vec, normal, out vec);

        double angle = refVector.AngleBetweenInDegrees(vec);

        if (angle < minAngle)
        {
          minAngle = angle;
          minEdge = edge;
        }
      }
      // At a regular valence-4 vertex the straight edge is near 0 degrees and the side edges near
      // 90, so the straight one is taken. If the best edge is 50 degrees off, the trace stops.
      if (minAngle > 45.0)
      {
        return false;
      }
      nextTraceEdge = minEdge;

      return true;
    }



    /// <summary>
    /// Type 0 draws traced edges in cyan and traced vertices in red. Type 1 draws trace areas, cyan
    /// when four-sided and black otherwise. Type 2 draws each boundary curve in the next colour.
    /// </summary>
    public void DrawTrace(int type = 0)
    {
      if (type == 0)
      {
        OrigPoly.Draw();
        Gfx.Cyan();
        foreach (IwPolyEdge edge in TracedEdges)
        {
          edge.Draw();
        }

        Gfx.Red();
        foreach (IwPolyVertex vertex in TracedVertices)
        {
          vertex.Draw();
        }
        Gfx.Show(false);
      }

      if (type == 1)
      {
        OrigPoly.Draw();
        foreach (IwFlowTransitionArea area in TraceAreas)
        {
          if (area.CCWBoundaryEdges.Size == 4)
          {
            Gfx.Cyan();
            area.Draw(false);
          }
          else
          {
            Gfx.Black();
            area.Draw(false);
          }
        }
      }

      if (type == 2)
      {
        foreach (IwFlowTransitionArea area in TraceAreas)
        {
          foreach(IwBoundaryEdge boundary in area.CCWBoundaryEdges) {
            Gfx.ChangeCurrentColor();
            boundary.DrawCurve();
          }
        }
      }


      Gfx.Show(false);
    }

    /// <summary>
    /// Areas with at least two faces that are four-sided get square paving when both pairs of
    /// opposite sides match, and unequal paving otherwise; sides 3, 2, 3, 2 go square and 3, 2, 4,
    /// 2 go unequal. Single-face areas are left alone.
    /// </summary>
    public void RepaveFlowTransitionArea(IwFlowTransitionArea fta)
    {
      if (fta.FacesInArea == null) { return; }

      if (fta.FacesInArea.Count >= 2)
      {

        if (fta.IsFourSided())
        {
          IwBoundaryEdge bf1 = fta.CCWBoundaryEdges.FirstElement;
          IwBoundaryEdge bf2 = fta.CCWBoundaryEdges[1];
          IwBoundaryEdge bf3 = fta.CCWBoundaryEdges[2];
          IwBoundaryEdge bf4 = fta.CCWBoundaryEdges[3];

          //The first case is equal on both pairs of opposite sides and no syncing is needed.
          if (bf1.EdgesOfBoundary.Size == bf3.EdgesOfBoundary.Size)
          {
            if (bf2.EdgesOfBoundary.Size == bf4.EdgesOfBoundary.Size)
            {
              RepaveSquareFourSided(fta);
            }
            else
            {
              RepaveUnequalFourSided(fta);
            }

          }
          else
          {
            RepaveUnequalFourSided(fta);
          }

          return;
        }
      }
      if (fta.FacesInArea.Count > 1)
      {

        // A multi-face area that is not four-sided grows before repaving. Non-quad faces across
        // its boundary are added, and so are all faces around boundary start vertices whose
        // valence is not 4; both additions happen only across manifold edges.
        if (!fta.IsFourSided())
        {
          IwTArray<IwPolyFace> tempPolyFaces = new IwTArray<IwPolyFace>();
          bool addedVertex = false;

          //Add the non quad faces across the boundary and the faces around irregular boundary vertices.
          foreach (IwBoundaryEdge be in fta.CCWBoundaryEdges)
          {
            foreach (IwPolyEdge edgeInBoundary in be.EdgesOfBoundary)
            {
              if (edgeInBoundary.IsManifold())
              {
                IwPolyEdge radial = edgeInBoundary.Radial;

                if (radial.PolyFace.GetNumberOfPolyEdges() != 4)
                {
                  fta.AddFaceIntelligently(radial.PolyFace);
                  addedVertex = true;
                }

                IwPolyVertex vertex = edgeInBoundary.StartVertex;
                if (vertex.ComputeValence() != 4)
                {
                  vertex.GetPolyFaces(tempPolyFaces);

                  foreach (IwPolyFace f in tempPolyFaces)
                  {
                    fta.AddFaceIntelligently(f);
                    addedVertex = true;
                  }
                }
              }
            }
          }

          // After the area has grown, concave gaps are filled and the boundary is rebuilt before
          // the validity check.
          if (addedVertex)
          {
            IwTArray<IwFlowTransitionArea> createdAreas = new IwTArray<IwFlowTransitionArea>();
            fta.FillInConcaveAreas(createdAreas);
            IwStatus status = fta.FindCCWBoundaryEdges(10000);
          }

          if (!fta.IsValidForRepaving()) { return; }

          // Only ThreeSided areas are repaved here; valid areas of any other type stay as they
          // are.
          if (fta.TypeOfArea == AreaType.ThreeSided)
          {
            Fixup3And5SidedArea(fta);
          }
        }

      }


    }

    /// <summary>
    /// Works on a snapshot, because repaving one area can change TransitionAreas.
    /// </summary>
    public void RepaveFlowTransitionAreasWhenPossible()
    {
      IwTArray<IwFlowTransitionArea> theAreas = new IwTArray<IwFlowTransitionArea>(TransitionAreas);

      for (int i = 0; i < theAreas.Size; i++)
      {
        IwFlowTransitionArea fta = theAreas[i];

        RepaveFlowTransitionArea(fta);

      }
    }

    /// <summary>
    /// Leaves two layouts untouched, because both already resolve the area. The first is one
    /// pentagon that is really a quad with a flat valence-3 corner, with only quads around it. The
    /// second is an area of pentagons only whose sides are 1, n, 1, 2n. Anything else has its
    /// opposite sides brought to equal counts and is then repaved as a square.
    /// </summary>
    public void RepaveUnequalFourSided(IwFlowTransitionArea fta)
    {

      if (fta.CCWBoundaryEdges.Size != 4)
      {
        IwAssert.Fails();
      }


      int numFiveSides = 0;
      bool hasOther = false;

      foreach (IwPolyFace face in fta.FacesInArea)
      {
        int num = face.GetNumberOfPolyEdges();

        if (num == 3)
        {
          hasOther = true;
        }


        if (num == 4)
        { }
        else if (num > 5)
        {
          hasOther = true;

        }
        else
        {
          // A qualifying pentagon has four valence-4 corners and one valence-3 corner whose angle
          // lies between 150 and 210 degrees, which makes it effectively a quad with a T-vertex.
          IwTArray<IwPolyEdge> edges = face.GetPolyEdges();

          int fourVals = 0;
          int halfVals = 0;

          foreach (IwPolyEdge edge in edges)
          {


            int val = edge.StartVertex.ComputeValence();

            if (val == 4)
            {
              fourVals += 1;

            }
            if (val == 3)
            {
              double angle = edge.CalculatePositiveCCWAngleDeg();
              if (angle < 150.0 || angle > 210.0)
              {

              }
              else
              {
                halfVals++;
              }
            }
          }

          if (halfVals == 1 && fourVals == 4)
          {
            numFiveSides++;
          }
          else
          {
            hasOther = true;
          }

        }
      }

      if ((numFiveSides == 1) && (!hasOther))
      {
        return;
      }

      int valence0 = fta.CCWBoundaryEdges[0].EdgesOfBoundary.Size;
      int valence1 = fta.CCWBoundaryEdges[1].EdgesOfBoundary.Size;
      int valence2 = fta.CCWBoundaryEdges[2].EdgesOfBoundary.Size;
      int valence3 = fta.CCWBoundaryEdges[3].EdgesOfBoundary.Size;

      bool possible5Sided = false;

      // Opposite single-edge sides with the other pair in an exact 2:1 ratio mark a possible
      // five-sided tiling; sides 1, 2, 1, 4 qualify, and 1, 2, 1, 3 do not.
      if (valence0 == 1)
      {

        if (valence2 == 1)
        {
          if (valence1 == 2 * valence3 || (valence1 * 2 == valence3))
          {
            possible5Sided = true;
          }
        }
      }

      if (valence1 == 1)
      {
        if (valence3 == 1)
        {
          if (valence0 == 2 * valence2 || (valence0 * 2 == valence2))
          {
            possible5Sided = true;
          }
        }
      }

      if (possible5Sided )
      {
        bool hasNon5 = false;
        foreach (IwPolyFace face in fta.FacesInArea)
        {
          if (face.GetNumberOfPolyEdges() != 5)
          {
            hasNon5 = true;
          }
        }

        if (!hasNon5)
        {
          return;
        }
      }

      // Both pairs of opposite sides are matched in count first, so square paving sees equal
      // opposite sides.
      SyncronizeBoundaryEdges(fta.CCWBoundaryEdges[0], fta.CCWBoundaryEdges[2]);
      SyncronizeBoundaryEdges(fta.CCWBoundaryEdges[1], fta.CCWBoundaryEdges[3]);

      RepaveSquareFourSided(fta);
    }

    /// <summary>
    /// Splits the longest edge of the shorter side until both sides have the same count. Sides of 5
    /// and 3 edges take two splits on the 3-edge side. The loops depend on each SplitLargestEdge
    /// call adding one edge to that side's list.
    /// </summary>
    public void SyncronizeBoundaryEdges(IwBoundaryEdge edge, IwBoundaryEdge oppositeEdge)
    {
      while (edge.EdgesOfBoundary.Size > oppositeEdge.EdgesOfBoundary.Size)
      {
        IwPolyVertex newV = oppositeEdge.SplitLargestEdge();

      }

      while (oppositeEdge.EdgesOfBoundary.Size > edge.EdgesOfBoundary.Size)
      {
        IwPolyVertex newV = edge.SplitLargestEdge();

      }
    }

    public void RepaveSquareFourSided(IwFlowTransitionArea fta)
    {
      // The area's own boundary edges must survive, since paving rebuilds inside them.
      HashSet<IwPolyEdge> cantRemove = new HashSet<IwPolyEdge>();

      foreach (IwBoundaryEdge be in fta.CCWBoundaryEdges)
      {
        foreach (IwPolyEdge edge in be.EdgesOfBoundary)
        {
          var added = cantRemove.Add(edge);
        }
      }

      HashSet<IwPolyEdge> mustRemove = new HashSet<IwPolyEdge>();

      IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();

      foreach (IwPolyFace face in fta.FacesInArea)
      {
        face.GetPolyEdges(edges);

        foreach (IwPolyEdge edge in edges)
        {
          if (cantRemove.Contains(edge))
          {
            continue;
          }

          // Only one half of each interior edge pair is collected, and edges with no radial are
          // skipped. A 2 by 2 block of quads gives four entries, one per interior edge.
          if (edge.Radial != null)
          {
            if (!mustRemove.Contains(edge.Radial))
            {
              var added = mustRemove.Add(edge);
            }
          }
        }
      }

      // The faces are detached from the optimizer before their edges are removed.
      fta.DisconnectFacesFromOptimizer();

      OrigPoly.RemoveEdges(mustRemove);

      // The face set is emptied so that RecursivePave4Sided can add the merged face and every face
      // it creates.
      fta.FacesInArea.Clear();


      RecursivePave4Sided(fta);

      IwStatus status = fta.FindCCWBoundaryEdges(10000);

      fta.SmoothVerticesOnMesh(10, 0.5);

    }

    /// <summary>
    /// Each call paves one side with a row of quads and recurses until the total edge count drops
    /// below 5, or all four sides have two edges, which ends in an eight-sided star. A side can be
    /// chosen only if neither neighbouring side has exactly two edges; among those the lowest
    /// ComputePaveQualityScore wins. Sides 3, 1, 3, 1 pave side 1 first, whose single edge scores
    /// 0.
    /// </summary>
    public void RecursivePave4Sided(IwFlowTransitionArea fta)
    {
      int maxV = 0;
      int minV = 99999999;

      int valence = 0;

      if (fta.CCWBoundaryEdges.Size == 0 || fta.CCWBoundaryEdges.FirstElement.EdgesOfBoundary.Size == 0)
      {
        return;
      }

      //Collect Info and Insert First Guaranteed Quad To Area
      IwPolyEdge startEdge = fta.CCWBoundaryEdges.FirstElement.EdgesOfBoundary.FirstElement;
      if (startEdge == null)
      {
        return;
      }
      // After edge removal the first boundary edge's face is the merged open face, so the area is
      // seeded with it.
      bool added = fta.AddFace(startEdge.PolyFace);


      foreach (IwBoundaryEdge be in fta.CCWBoundaryEdges)
      {
        int edgesInBoundary = be.EdgesOfBoundary.Size;

        valence += edgesInBoundary;
      }

      // Fewer than 5 boundary edges means nothing is left to pave; four sides of one edge each are
      // a single quad.
      if (valence < 5)
      {
        return;
      }

      IwTArray<double> paveScore = new IwTArray<double>();

      IwTArray<int> paveSlots = new IwTArray<int>();

      foreach (IwBoundaryEdge be in fta.CCWBoundaryEdges)
      {
        int amount = be.EdgesOfBoundary.Size;
        paveSlots.Add(amount);
        paveScore.Add(ComputePaveQualityScore(fta, fta.FindBoundaryEdgeIndex(be)));
        maxV = Math.Max(maxV, amount);
        minV = Math.Min(minV, amount);
      }

      if ((minV == 2) && (maxV == 2))
      {
        // Index 1 of side 0 is that side's second edge, which the eight-sided star starts from.
        MakeStarInEightSided(fta, fta.CCWBoundaryEdges[0].EdgesOfBoundary[1]);
        return;
      }

      int indexToPave = -1;
      double lowestScore = Double.MaxValue;

      for (int i = 0; i < paveSlots.Size; i++)
      {
        int prevNum = paveSlots.GetWithWrapAround(i - 1);
        int nextNum = paveSlots.GetWithWrapAround(i + 1);


        if (((prevNum != 2) && (nextNum != 2)))
        {
          if (paveScore[i] < lowestScore)
          {
            indexToPave = i;
            lowestScore = paveScore[i];
          }
        }
      }

      // When every side has a neighbour with exactly two edges, paving stops with the area as it
      // is.
      if (indexToPave == -1)
      {
        return;
      }
      PaveOneBoundaryEdge(fta, indexToPave);



      RecursivePave4Sided(fta);
    }

    /// <summary>
    /// Like the four-sided case, but the totals of 6 and 8 edges end in a six-sided or eight-sided
    /// star. Totals of 7 or 9 with no side over two edges are first split up to 10, so sides 2, 2,
    /// 1, 2, 2 become 2, 2, 2, 2, 2 and end in a ten-sided star.
    /// </summary>
    public void RecursivePave5Sided(IwFlowTransitionArea fta)
    {
      int maxV = 0;
      int minV = 99999999;
      int valence = 0;
      IwPolyEdge startEdge = null;
      //Collect Info and Insert First Guaranteed Quad To Area
      foreach (IwBoundaryEdge be in fta.CCWBoundaryEdges)
      {
        int edgesInBoundary = be.EdgesOfBoundary.Size;

        if (be.EdgesOfBoundary.Size != 0)
        {
          if (startEdge == null)
          {
            startEdge = be.EdgesOfBoundary.FirstElement;
          }
          IwPolyEdge randomEdge = be.EdgesOfBoundary.FirstElement;
          // A face is added only when the area is empty; in that case the first non-empty side's
          // face seeds it.
          if (fta.FacesInArea.Count == 0)
            if (edgesInBoundary > 0)
            {

              bool added = fta.AddFace(randomEdge.PolyFace);
            }
          valence += edgesInBoundary;
        }

      }

      if (valence < 6)
      {
        return;
      }

      if (valence == 6)
      {


        MakeStarInSixSided(fta, startEdge);

        return;
      }

      if (valence == 8)
      {

        MakeStarInEightSided(fta, startEdge);

        return;
      }

      if (valence < 10)
      {
        // The flag is set when some side has more than two edges, which stops the split-up-to-10
        // step.
        bool srew = false;
        foreach (IwBoundaryEdge be in fta.CCWBoundaryEdges)
        {
          if (be.EdgesOfBoundary.Size > 2)
          {
            srew = true;
          }
        }
        if (!srew)
        {

          foreach (IwBoundaryEdge be in fta.CCWBoundaryEdges)
          {
            if (be.EdgesOfBoundary.Size == 1)
            {
              SplitEdgeInBoundaryEdge(fta, be, 0);
              valence++;
            }

            if (valence == 10)
            {
              break;
            }
          }




        }


      }




      IwTArray<double> paveScore = new IwTArray<double>();

      IwTArray<int> paveSlots = new IwTArray<int>();

      foreach (IwBoundaryEdge be in fta.CCWBoundaryEdges)
      {
        int amount = be.EdgesOfBoundary.Size;
        paveSlots.Add(amount);
        paveScore.Add(ComputePaveQualityScore(fta, fta.FindBoundaryEdgeIndex(be)));
        maxV = Math.Max(maxV, amount);
        minV = Math.Min(minV, amount);
      }

      if ((minV == 2) && (maxV == 2))
      {
        MakeStarInTenSided(fta, fta.CCWBoundaryEdges[0].EdgesOfBoundary[1]);
        return;
      }

      int indexToPave = -1;
      double lowestScore = Double.MaxValue;

      for (int i = 0; i < paveSlots.Size; i++)
      {
        int prevNum = paveSlots.GetWithWrapAround(i - 1);
        int nextNum = paveSlots.GetWithWrapAround(i + 1);


        if (((prevNum != 2) && (nextNum != 2)))
        {
          if (paveScore[i] < lowestScore)
          {
            indexToPave = i;
            lowestScore = paveScore[i];
          }
        }
      }

      // When every side is blocked by a two-edge neighbour, a second pick allows sides that have a
      // neighbour with more than two edges. The two-edge neighbour before it, or else the one
      // after, is then split at its longer edge to unblock it; that neighbour must have all
      // adjacent faces four-sided.
      if (indexToPave == -1 && minV == 2)
      {


        lowestScore = Double.MaxValue;
        for (int i = 0; i < paveSlots.Size; i++)
        {
          if (paveScore[i] < lowestScore)
          {
            int prevNum = paveSlots.GetWithWrapAround(i - 1);
            int nextNum = paveSlots.GetWithWrapAround(i + 1);


            if ((prevNum > 2) || (nextNum > 2))
            {
              indexToPave = i;
              lowestScore = paveScore[i];
            }
          }

        }



        if (indexToPave != -1)
        {
          IwBoundaryEdge middle = fta.CCWBoundaryEdges[indexToPave];
          IwBoundaryEdge before = fta.CCWBoundaryEdges.GetWithWrapAround(indexToPave - 1);
          IwBoundaryEdge after = fta.CCWBoundaryEdges.GetWithWrapAround(indexToPave + 1);
          IwBoundaryEdge otherEdge = null;


          if (before.EdgesOfBoundary.Size == 2)
          {
            if (before.HasAllAdjacent4Sided())
            {
              otherEdge = before;
            }

          }
          if (otherEdge == null)
          {
            if (after.EdgesOfBoundary.Size == 2)
            {

              if (after.HasAllAdjacent4Sided())
              {
                otherEdge = after;
              }

            }
          }

          if (otherEdge != null)
          {
            IwPolyEdge edgeOther = otherEdge.EdgesOfBoundary.FirstElement;
            int whichEdge = 0;

            if (otherEdge.EdgesOfBoundary.LastElement.Length() > otherEdge.EdgesOfBoundary.FirstElement.Length())
            {
              whichEdge = 1;
            }

            SplitEdgeInBoundaryEdge(fta, otherEdge, whichEdge);

          }
          else
          {
            indexToPave = -1;
          }
        }

      }

      // The last resort scans the sides in order. A non-empty side replaces the current pick only
      // if it has fewer edges and a lower score; counts [3, 2, 4] with scores [5, 2, 1] pick side
      // 1.
      if (indexToPave == -1)
      {
        double secLowestScore = Double.MaxValue;
        int secIndexToPave = 99999999;
        int secBestIndex = -1;

        for (int i = 0; i < paveSlots.Size; i++)
        {
          if (paveSlots[i] < secIndexToPave)
          {
            if (paveSlots[i] > 0)
            {

              if (paveScore[i] < secLowestScore)
              {
                secIndexToPave = paveSlots[i];
                secLowestScore = paveScore[i];
                secBestIndex = i;
              }



            }

          }
        }

        indexToPave = secBestIndex;
      }





      if (indexToPave == -1)
      {
        IwAssert.Fails("PaveScoreProblem");
        return;
      }
      PaveOneBoundaryEdge(fta, indexToPave);



      RecursivePave5Sided(fta);
    }

    /// <summary>
    /// Same loop as the four-sided case, but a side is chosen only if it also has the smallest edge
    /// count. All sides with two edges end in a six-sided star. The fallback splits a two-edge
    /// neighbour without checking its adjacent faces, and asserts if neither neighbour has two
    /// edges. The first side must have at least one edge.
    /// </summary>
    public void RecursivePave3Sided(IwFlowTransitionArea fta)
    {
      int maxV = 0;
      int minV = 99999999;
      int valence = 0;
      //Collect Info and Insert First Guaranteed Quad To Area
      IwPolyEdge startEdge = fta.CCWBoundaryEdges.FirstElement.EdgesOfBoundary.FirstElement;
      bool added = fta.AddFace(startEdge.PolyFace);


      foreach (IwBoundaryEdge be in fta.CCWBoundaryEdges)
      {
        int edgesInBoundary = be.EdgesOfBoundary.Size;

        valence += edgesInBoundary;
      }

      if (valence < 6)
      {
        return;
      }
      IwTArray<double> paveScore = new IwTArray<double>();

      IwTArray<int> paveSlots = new IwTArray<int>();

      foreach (IwBoundaryEdge be in fta.CCWBoundaryEdges)
      {
        int amount = be.EdgesOfBoundary.Size;
        paveSlots.Add(amount);
        paveScore.Add(ComputePaveQualityScore(fta, fta.FindBoundaryEdgeIndex(be)));
        maxV = Math.Max(maxV, amount);
        minV = Math.Min(minV, amount);
      }

      if ((minV == 2) && (maxV == 2))
      {
        MakeStarInSixSided(fta, fta.CCWBoundaryEdges[0].EdgesOfBoundary[1]);

        return;
      }

      int indexToPave = -1;
      double lowestScore = Double.MaxValue;

      for (int i = 0; i < paveSlots.Size; i++)
      {
        int prevNum = paveSlots.GetWithWrapAround(i - 1);
        int nextNum = paveSlots.GetWithWrapAround(i + 1);


        if (((prevNum != 2) && (nextNum != 2)))
        {

          if (paveScore[i] < lowestScore )
          {
            if (paveSlots[i] == minV)
            {
              indexToPave = i;
              lowestScore = paveScore[i];
            }
            
          }

        }

      }

      if (indexToPave == -1 && minV == 2)
      {


        lowestScore = Double.MaxValue;
        for (int i = 0; i < paveSlots.Size; i++)
        {
          if (paveScore[i] < lowestScore)
          {
            int prevNum = paveSlots.GetWithWrapAround(i - 1);
            int nextNum = paveSlots.GetWithWrapAround(i + 1);


            if ((prevNum > 2) || (nextNum > 2))
            {
              indexToPave = i;
              lowestScore = paveScore[i];
            }
          }

        }



        if (indexToPave != -1)
        {
          IwBoundaryEdge middle = fta.CCWBoundaryEdges[indexToPave];
          IwBoundaryEdge before = fta.CCWBoundaryEdges.GetWithWrapAround(indexToPave - 1);
          IwBoundaryEdge after = fta.CCWBoundaryEdges.GetWithWrapAround(indexToPave + 1);
          IwBoundaryEdge otherEdge = null;


          if (before.EdgesOfBoundary.Size == 2)
          {

            otherEdge = before;
          }
          else if (after.EdgesOfBoundary.Size == 2)
          {

            otherEdge = after;
          }

          if (otherEdge != null)
          {
            IwPolyEdge edgeOther = otherEdge.EdgesOfBoundary.FirstElement;
            int whichEdge = 0;

            if (otherEdge.EdgesOfBoundary.LastElement.Length() > otherEdge.EdgesOfBoundary.FirstElement.Length())
            {
              whichEdge = 1;
            }

            SplitEdgeInBoundaryEdge(fta, otherEdge, whichEdge);

          }
          else
          {
            IwAssert.Fails();
          }
        }

      }



      PaveOneBoundaryEdge(fta, indexToPave);



      RecursivePave3Sided(fta);
    }

    /// <summary>
    /// Splits the chosen edge of the boundary side; SplitEdge also inserts the new half into that
    /// side's edge list.
    /// </summary>
    public void SplitEdgeInBoundaryEdge(IwFlowTransitionArea fta, IwBoundaryEdge be, int edgeIndex)
    {

      IwPolyEdge edgeToSplit = be.EdgesOfBoundary[edgeIndex];

      SplitEdge(edgeToSplit, fta, be);

    }

    /// <summary>
    /// Makes at most ten mesh steps from startPoint along the direction, aiming at the desired
    /// length, and returns the last point the stepper reached.
    /// </summary>
    public IwVector3d StepAlongMeshInDirection(IwVector3d startPoint, IwVector3d directionOfStep, double desiredLength)
    {
      double minAngle = Double.MaxValue;

      IwStepAlongMesh stepper = new IwStepAlongMesh(this.Mesh, startPoint, directionOfStep * desiredLength, minAngle, desiredLength, desiredLength / 3.0);

      for (int i = 0; i < 10; i++)
      {

        bool ret = stepper.MakeStep(0.20, null);

        if (stepper.m_doneStepping) { break; }
      }


      return stepper.m_steppedPoints.LastElement;
    }

    /// <summary>
    /// Computes the points of the new row of vertices when paving the given boundary edge.
    /// Returns null if the boundary edge is already paved.
    /// </summary>
    /// <param name="fta"></param>
    /// <param name="boundaryEdgeToPave"></param>
    /// <returns></returns>
    public IwTArray<IwVector3d> ComputeNewPavingPoints(IwFlowTransitionArea fta, int boundaryEdgeToPave)
    {
      IwTArray<IwVector3d> newPoints = new IwTArray<IwVector3d>();

      IwBoundaryEdge edge = fta.CCWBoundaryEdges[boundaryEdgeToPave];

      // A disposed end edge means the side was already paved, so no row is computed.
      if (edge.EdgesOfBoundary.FirstElement.IsDisposed || edge.EdgesOfBoundary.LastElement.IsDisposed)
      {
        return null;
      }

      IwPolyEdge firstEdge = edge.EdgesOfBoundary.FirstElement.CWPolyEdge;
      IwPolyEdge lastEdge = edge.EdgesOfBoundary.LastElement.CCWPolyEdge;

      newPoints.Add(firstEdge.StartPoint);

      double edgeLength1 = firstEdge.Length();

      double remainderLengthStep = lastEdge.Length() - edgeLength1;
      remainderLengthStep /= (edge.EdgesOfBoundary.Size);

      for (int i = 1; i < edge.EdgesOfBoundary.Size; i++)
      {
        IwPolyEdge edgeToSplit = edge.EdgesOfBoundary[i];

        IwVector3d directionOfStep = fta.ComputeUnpavedEdgeOptimalDirection(edgeToSplit);

        double totalLengthToTraceAlongPoly = edgeLength1 + (((double)i + 1.0) * remainderLengthStep);

        IwVector3d step = edgeToSplit.StartPoint + totalLengthToTraceAlongPoly * directionOfStep;

        IwVector3d closestNormal;
        // The normals at the start point and at the stepped point are compared, to spot a drop
        // that jumped to another part of the surface.
        IwVector3d startDaddy = this.DropPointFindNormal(edgeToSplit.StartPoint, out closestNormal);

        step = this.DropPointFindNormal(step, out var daddyNormal);

        double normalAngle = daddyNormal.AngleBetweenInDegrees(closestNormal);
        double daddyLength = step.DistanceBetween(edgeToSplit.StartPoint);

        //The 80% and 120% of the edge length is just a sanity check. The angle condition needs to stick for 45's and 90's orthogonal cases.
        if ((normalAngle > 45) || (daddyLength < totalLengthToTraceAlongPoly * 0.8) || (daddyLength > totalLengthToTraceAlongPoly * 1.2))
        {
          // When the drop bends the normal by more than 45 degrees or changes the distance by more
          // than 20 percent, the point is stepped along the mesh surface instead, toward the
          // dropped point.
          IwVector3d movementVector = step - edgeToSplit.StartPoint;

          if (movementVector.LengthSquared() > (1.0e-6 * 1.0e-6))
          {
            movementVector.Unitize();

            step = this.StepAlongMeshInDirection(edgeToSplit.StartPoint, movementVector, totalLengthToTraceAlongPoly);
          }

        }

        newPoints.Add(step);
      }



      newPoints.Add(lastEdge.EndPoint);

      return newPoints;
    }

    /// <summary>
    /// Lower is better. Empty or already paved sides score double.MaxValue, and single-edge sides
    /// score 0. Otherwise the score starts at the edge count and adds 2 times (ratio - 1) per edge,
    /// where ratio is edge length over QuadSize, inverted below 1; each earlier paving of the side
    /// adds 100. With QuadSize 2 and edges 1 and 3 the score is 2 + 2 + 1 = 5.
    /// </summary>
    public double ComputePaveQualityScore(IwFlowTransitionArea fta, int boundaryEdgeToPave)
    {


      IwBoundaryEdge boundaryEdge = fta.CCWBoundaryEdges[boundaryEdgeToPave];

      if (boundaryEdge.EdgesOfBoundary.Size == 0)
      {
        return double.MaxValue;
      }

      if (boundaryEdge.EdgesOfBoundary.Size == 1)
      {
        return 0.0;
      }

      IwTArray<IwVector3d> potentialMeshSnapPoints = ComputeNewPavingPoints(fta, boundaryEdgeToPave);

      if (potentialMeshSnapPoints == null)
      {
        return double.MaxValue;

      }

      double pavingQualityScore = (double)boundaryEdge.EdgesOfBoundary.Size;

      for (int i = 0; i < boundaryEdge.EdgesOfBoundary.Size; i++)
      {
        double length = boundaryEdge.EdgesOfBoundary[i].Length();

        IwVector3d point1 = potentialMeshSnapPoints[i];
        IwVector3d point2 = potentialMeshSnapPoints[i + 1];

        double dapperLength = point1.DistanceBetween(point2);

        double ratio = length / QuadSize;

        if (ratio < 1.0)
        {
          ratio = 1.0 / ratio;
        }

        pavingQualityScore += ((ratio - 1) * 2.0);
      }


      return pavingQualityScore + (100.0 * boundaryEdge.PavingLevel);
    }

    /// <summary>
    /// The sum of both end vertices' averaged normals, scaled to unit length. If they cancel, the
    /// result stays zero, and DropPointWithNormal then falls back to the closest mesh point.
    /// </summary>
    public IwVector3d ComputeEdgeMidpointNormal(IwPolyEdge edgeToSplit)
    {
      IwVector3d normal0 = edgeToSplit.StartVertex.ComputeAverageNormal(true);

      IwVector3d normal = edgeToSplit.EndVertex.ComputeAverageNormal(true);



      IwVector3d ret12 = normal + normal0;
      ret12.UnitizeIfNonZero();


      return ret12;
    }

    public void SplitEdge(IwPolyEdge edgeToSplit, IwFlowTransitionArea fta, IwBoundaryEdge be)
    {
      // The split point starts at the edge's parameter midpoint and is pushed onto the mesh along
      // the averaged normal.
      IwVector3d positionToInsert12 = edgeToSplit.Evaluate(0.5);

      positionToInsert12 = DropPointWithNormal(positionToInsert12, ComputeEdgeMidpointNormal(edgeToSplit));

      IwPolyEdge newPolyEdge12;
      IwPolyVertex newVert12;
      OrigPoly.MakeVertexSplitPolyEdge(edgeToSplit, positionToInsert12, out newPolyEdge12, out newVert12);

      int index;
      if (be != null)
      {
        if (be.EdgesOfBoundary.FindElement(edgeToSplit, out index))
        {
          // The new half goes right after the split edge, so the side's edge list stays in order
          // along the boundary.
          be.EdgesOfBoundary.InsertAt(index + 1, newPolyEdge12);
        }
      }

      IwPolyEdge radial12 = newPolyEdge12.Radial;
      if (radial12 != null)
      {
        // If the face across the new edge is in the area, that face gains a vertex. The third edge
        // counting from the new half is then split too, and its new vertex is joined to the edge
        // after the new half, so the face is cut in two and stays free of a five-sided face. The
        // extra face joins the area.
        if (fta.FacesInArea.Contains(radial12.PolyFace))
        {

          IwPolyEdge e22 = radial12.CCWPolyEdge;
          IwPolyEdge e33 = e22.CCWPolyEdge.CCWPolyEdge;

          IwVector3d positionToInsert123 = e33.Evaluate(0.5);
          positionToInsert123 = DropPointWithNormal(positionToInsert123, ComputeEdgeMidpointNormal(e33));

          IwPolyEdge newPolyEdge123;
          IwPolyFace newFace123;
          IwPolyVertex newVert123;
          OrigPoly.MakeVertexSplitPolyEdge(e33, positionToInsert123, out newPolyEdge123, out newVert123);

          IwPolyEdge edge1;
          IwPolyLoop ppp;
          e22.PolyFace.MakeManifoldEdge(e22, newPolyEdge123, false, out edge1, out ppp, out newFace123, false);
          bool fac2 = fta.AddFace(newFace123);



        }

      }
    }

    /// <summary>
    /// Replaces one side with a row of new quads set one step inward, and the edges along the new
    /// row become the side's list. Raising PavingLevel first makes ComputePaveQualityScore count
    /// this side as paved once more.
    /// </summary>
    public void PaveOneBoundaryEdge(IwFlowTransitionArea fta, int boundaryEdgeToPave)
    {
      IwBoundaryEdge boundaryEdge = fta.CCWBoundaryEdges[boundaryEdgeToPave];

      boundaryEdge.PavingLevel++;

      IwBoundaryEdge beBefore = fta.CCWBoundaryEdges.GetWithWrapAround(boundaryEdgeToPave - 1);
      IwBoundaryEdge beAfter = fta.CCWBoundaryEdges.GetWithWrapAround(boundaryEdgeToPave + 1);

      // The last edge of the previous side and the first edge of the next one become the outer
      // legs of the new row, so the neighbouring lists drop them. An empty neighbour passes the
      // removal to the side two places away.
      if (beBefore.EdgesOfBoundary.Size > 0)
      {
        beBefore.EdgesOfBoundary.RemoveLast();
      }
      else
      {
        beBefore = fta.CCWBoundaryEdges.GetWithWrapAround(boundaryEdgeToPave - 2);
        if (beBefore.EdgesOfBoundary.Size > 0)
        {
          beBefore.EdgesOfBoundary.RemoveLast();
        }
      }



      if (beAfter.EdgesOfBoundary.Size > 0)
      {
        beAfter.EdgesOfBoundary.RemoveFirst();
      }
      else
      {
        beAfter = fta.CCWBoundaryEdges.GetWithWrapAround(boundaryEdgeToPave + 2);
        if (beAfter.EdgesOfBoundary.Size > 0)
        {
          beAfter.EdgesOfBoundary.RemoveFirst();
        }
      }



      IwTArray<IwPolyEdge> rowOfGeneralQuads = new IwTArray<IwPolyEdge>();

      IwTArray<IwVector3d> newPoints = ComputeNewPavingPoints(fta, boundaryEdgeToPave);

      if (newPoints == null)
      {
        return;
      }

      // The first and last row points are existing vertices at the far ends of the flanking edges,
      // so only the interior points create new vertices.
      newPoints.RemoveFirst();
      newPoints.RemoveLast();

      IwPolyEdge triangle1, quad1;
      IwPolyFace newTriangleFace1;
      IwPolyLoop looo;
      bool fixOK;
      bool gotSplit;

      //The extra -1 is because the first and last edges of the boundary will get paved with the other quad.
      for (int i = 0; i < boundaryEdge.EdgesOfBoundary.Size - 1; i++)
      {
        IwPolyEdge edge = boundaryEdge.EdgesOfBoundary[i];

        IwVector3d pt = newPoints[i];

        IwPolyVertex newV;
        IwPolyEdge edgeToTriangleOnly;
        // A lone vertex is placed inside the face and linked to the next edge's end, and a
        // manifold edge then cuts one quad off the open face. The cut-off face is added to the
        // area.
        edge.PolyFace.MakeSingleVertexLoop(pt, edge.Tolerance, out newV, out edgeToTriangleOnly, out looo);
        edge.PolyFace.MakeEdgeToSingleVertexLoop(edge.CCWPolyEdge, newV, out triangle1);


        edge.PolyFace.MakeManifoldEdge(triangle1, edge.CWPolyEdge, false, out quad1, out looo, out newTriangleFace1, false);


        if (newTriangleFace1 != null)
        {
          fixOK = fta.AddFace(newTriangleFace1);
        }
        else
        {

          IwAssert.Fails();
        }

        gotSplit = false;

        // A connecting edge longer than MaximumQuadEdgeLength is split through its other half. The
        // extra row edge created by the split is recorded as well.
        if (quad1.Length() > MaximumQuadEdgeLength)
        {
          SplitEdge(quad1.Radial, fta, null);
          gotSplit = true;
        }


        // Two edges on from the boundary edge lies the new edge facing inward; its radial half is
        // the piece of the new inner boundary.
        rowOfGeneralQuads.Add(edge.CCWPolyEdge.CCWPolyEdge.Radial);

        if (gotSplit)
        {
          rowOfGeneralQuads.Add(edge.CCWPolyEdge.CCWPolyEdge.Radial.CCWPolyEdge);
        }
      }

      IwPolyEdge quad;
      IwPolyFace newTriangleFaceLast;

      IwPolyEdge lastBoundaryEdge = boundaryEdge.EdgesOfBoundary.LastElement;
      // The last boundary edge is closed by joining the vertex made in the previous step to the
      // far end of the flanking edge, with no new vertex needed.
      lastBoundaryEdge.PolyFace.MakeManifoldEdge(lastBoundaryEdge.CCWPolyEdge.CCWPolyEdge, lastBoundaryEdge.CWPolyEdge, false, out quad, out looo, out newTriangleFaceLast, false);
      bool fac = fta.AddFace(newTriangleFaceLast);


      gotSplit = false;

      if (quad.Length() > MaximumQuadEdgeLength)
      {
        SplitEdge(quad.Radial, fta, null);
        gotSplit = true;
      }
      rowOfGeneralQuads.Add(lastBoundaryEdge.CCWPolyEdge.CCWPolyEdge.Radial);

      if (gotSplit)
      {
        rowOfGeneralQuads.Add(lastBoundaryEdge.CCWPolyEdge.CCWPolyEdge.Radial.CCWPolyEdge);
      }

      // Five smoothing passes even out neighbouring row edges. When one is more than 20 percent
      // longer, the shared vertex moves halfway toward the point that would make both the average
      // length. With lengths 3 and 2 the target lies 2.5 along the first edge, at parameter 0.833.
      for (int k = 0; k < 5; k++)
      {
        for (int i = 1; i < rowOfGeneralQuads.Size; i++)
        {

          IwPolyEdge quad0 = rowOfGeneralQuads[i - 1];
          IwPolyEdge quad1xx = rowOfGeneralQuads[i];

          double length = quad0.Length();

          double length2 = quad1xx.Length();

          if (length > length2 * 1.2)
          {

            double alpha = ((length + length2) / 2.0) / length;

            IwVector3d mid1 = quad0.Evaluate(alpha);
            IwVector3d normal = quad1xx.StartVertex.ComputeAverageNormal(true);


            mid1 = DropPointWithNormal(mid1, normal);

            IwVector3d artificialSnap = (mid1 + quad1xx.StartPoint) / 2.0;

            artificialSnap = DropPointWithNormal(artificialSnap, normal);
            quad1xx.StartVertex.Point = artificialSnap;
          }



          if (length2 > length * 1.2)
          {
            double idealLength = (length + length2) / 2.0;

            double alpha = 1.0 - (idealLength / length2);

            IwVector3d mid1 = quad1xx.Evaluate(alpha);
            IwVector3d normal = quad1xx.StartVertex.ComputeAverageNormal(true);
            mid1 = DropPointWithNormal(mid1, normal);
            IwVector3d artificialSnap = (mid1 + quad1xx.StartPoint) / 2.0;
            artificialSnap = DropPointWithNormal(artificialSnap, normal);
            quad1xx.StartVertex.Point = artificialSnap;

          }
        }
      }
      // The paved side now follows the new row, so the next paving of this side starts one layer
      // further in.
      boundaryEdge.EdgesOfBoundary.ReSet();

      int succ = boundaryEdge.EdgesOfBoundary.Append(rowOfGeneralQuads);
    }

    /// <summary>
    /// Compares the two diagonals of a quad, corner 0 to 2 and corner 1 to 3. If one is less than
    /// half the other, the face is split along the shorter one; diagonals 1.0 and 3.0 split along
    /// the 1.0 diagonal. The face is assumed to have four edges.
    /// </summary>
    public void SplitSkinnyQuadFace(IwPolyFace face, IwFlowTransitionArea fta)
    {
      IwPolyEdge thisEdge = face.GetPolyEdges()[0];
      double first, second;

      first = thisEdge.StartPoint.DistanceBetween(thisEdge.CCWPolyEdge.EndPoint);
      second = thisEdge.CCWPolyEdge.StartPoint.DistanceBetween(thisEdge.CCWPolyEdge.CCWPolyEdge.EndPoint);

      IwPolyFace newFace;

      if (first < second / 2.0)
      {
        IwPolyEdge dappyEdge;
        IwPolyLoop xx123;
        thisEdge.PolyFace.MakeManifoldEdge(thisEdge, thisEdge.CCWPolyEdge.CCWPolyEdge, false, out dappyEdge, out xx123, out newFace, false);
        bool succ = fta.AddFace(newFace);

      }
      else if (second < first / 2.0)
      {
        IwPolyEdge dappyEdge;
        IwPolyLoop xx123;
        thisEdge.PolyFace.MakeManifoldEdge(thisEdge.CCWPolyEdge, thisEdge.CCWPolyEdge.CCWPolyEdge.CCWPolyEdge, false, out dappyEdge, out xx123, out newFace, false);

        bool succ = fta.AddFace(newFace);
      }
    }


    /// <summary>
    /// Fills an open face with eight boundary edges with four quads around a new centre vertex. The
    /// centre is placed at the mean of three alternate corners, dropped on the mesh. The first
    /// spoke joins middleOfSide1's start; each later cut joins the start of every second boundary
    /// edge to the centre, which is three edges back clockwise. Any failed cut asserts and leaves
    /// the remaining cuts undone.
    /// </summary>
    public void MakeStarInEightSided(IwFlowTransitionArea fta, IwPolyEdge middleOfSide1)
    {
      IwPolyEdge oppEdge = middleOfSide1.CCWPolyEdge.CCWPolyEdge;
      IwPolyEdge oppEdge2 = oppEdge.CCWPolyEdge.CCWPolyEdge;
      IwPolyEdge oppEdge3 = oppEdge2.CCWPolyEdge.CCWPolyEdge;
      IwPolyEdge oppEdge4 = oppEdge3.CCWPolyEdge.CCWPolyEdge;

      IwPolyFace face = middleOfSide1.PolyFace;

      IwVector3d origin = (middleOfSide1.StartPoint + oppEdge.StartPoint + oppEdge2.StartPoint) / 3.0;
      IwVector3d normal = middleOfSide1.StartVertex.ComputeAverageNormal(true) + oppEdge.StartVertex.ComputeAverageNormal(true) + oppEdge2.StartVertex.ComputeAverageNormal(true);
      normal.UnitizeIfNonZero();
      origin = DropPointWithNormal(origin, normal);


      IwPolyVertex vert;
      IwPolyEdge edge0;
      IwPolyFace face1, face2, face3;
      IwPolyLoop ppp;
      face.MakeSingleVertexLoop(origin, middleOfSide1.Tolerance, out vert, out edge0, out ppp);

      face.MakeEdgeToSingleVertexLoop(middleOfSide1, vert, out edge0);

      
      face.MakeManifoldEdge(oppEdge, oppEdge.CWPolyEdge.CWPolyEdge.CWPolyEdge, false, out edge0, out ppp, out face1, false);

      if (face1 != null)
      {
        bool succ = fta.AddFace(face1);
      }
      else
      {
        IwAssert.Fails();
        return;
      }
      oppEdge2.PolyFace.MakeManifoldEdge(oppEdge2, oppEdge2.CWPolyEdge.CWPolyEdge.CWPolyEdge, false, out edge0, out ppp, out face2, false);
      if (face2 != null)
      {
        bool succ = fta.AddFace(face2);
      }
      else
      {
        IwAssert.Fails();
        return;
      }
      oppEdge3.PolyFace.MakeManifoldEdge(oppEdge3, oppEdge3.CWPolyEdge.CWPolyEdge.CWPolyEdge, false, out edge0, out ppp, out face3, false);
      if (face3 != null)
      {
        bool succ = fta.AddFace(face3);
      }
      else
      {
        IwAssert.Fails();
        return;
      }

      // Quads that came out too narrow are split along their short diagonal.
      SplitSkinnyQuadFace(face, fta);
      SplitSkinnyQuadFace(face1, fta);
      SplitSkinnyQuadFace(face2, fta);
      SplitSkinnyQuadFace(face3, fta);



    }

    /// <summary>
    /// Same construction as the eight-sided star, with five spokes making five quads around the
    /// centre of a ten-edge face.
    /// </summary>
    public void MakeStarInTenSided(IwFlowTransitionArea fta, IwPolyEdge middleOfSide1)
    {
      IwPolyEdge oppEdge = middleOfSide1.CCWPolyEdge.CCWPolyEdge;
      IwPolyEdge oppEdge2 = oppEdge.CCWPolyEdge.CCWPolyEdge;
      IwPolyEdge oppEdge3 = oppEdge2.CCWPolyEdge.CCWPolyEdge;
      IwPolyEdge oppEdge4 = oppEdge3.CCWPolyEdge.CCWPolyEdge;

      IwPolyFace face = middleOfSide1.PolyFace;

      IwVector3d origin = (middleOfSide1.StartPoint + oppEdge.StartPoint + oppEdge2.StartPoint) / 3.0;
      IwVector3d normal = middleOfSide1.StartVertex.ComputeAverageNormal(true) + oppEdge.StartVertex.ComputeAverageNormal(true) + oppEdge2.StartVertex.ComputeAverageNormal(true);
      normal.UnitizeIfNonZero();
      origin = DropPointWithNormal(origin, normal);


      IwPolyVertex vert;
      IwPolyEdge edge0;
      IwPolyFace face1, face2, face3, face4;
      IwPolyLoop ppp;
      face.MakeSingleVertexLoop(origin, middleOfSide1.Tolerance, out vert, out edge0, out ppp);

      face.MakeEdgeToSingleVertexLoop(middleOfSide1, vert, out edge0);

      face.MakeManifoldEdge(oppEdge, oppEdge.CWPolyEdge.CWPolyEdge.CWPolyEdge, false, out edge0, out ppp, out face1, false);

      if (face1 != null)
      {
        bool succ = fta.AddFace(face1);
      }
      else
      {
        IwAssert.Fails();
        return;
      }
      oppEdge2.PolyFace.MakeManifoldEdge(oppEdge2, oppEdge2.CWPolyEdge.CWPolyEdge.CWPolyEdge, false, out edge0, out ppp, out face2, false);
      if (face2 != null)
      {
        bool succ = fta.AddFace(face2);
      }
      else
      {
        IwAssert.Fails();
        return;
      }
      oppEdge3.PolyFace.MakeManifoldEdge(oppEdge3, oppEdge3.CWPolyEdge.CWPolyEdge.CWPolyEdge, false, out edge0, out ppp, out face3, false);
      if (face3 != null)
      {
        bool succ = fta.AddFace(face3);
      }
      else
      {
        IwAssert.Fails();
        return;
      }
      oppEdge4.PolyFace.MakeManifoldEdge(oppEdge4, oppEdge4.CWPolyEdge.CWPolyEdge.CWPolyEdge, false, out edge0, out ppp, out face4, false);
      if (face4 != null)
      {

        bool succ = fta.AddFace(face4);
      }
      else
      {
        IwAssert.Fails();
        return;
      }

      SplitSkinnyQuadFace(face, fta);
      SplitSkinnyQuadFace(face1, fta);
      SplitSkinnyQuadFace(face2, fta);
      SplitSkinnyQuadFace(face3, fta);
      SplitSkinnyQuadFace(face4, fta);


    }



    /// <summary>
    /// Three-spoke version for a six-edge face, producing three quads. Here the centre is the plain
    /// average of three boundary start points, without a drop onto the mesh or a skinny-quad split.
    /// </summary>
    public void MakeStarInSixSided(IwFlowTransitionArea fta, IwPolyEdge middleOfSide1)
    {
      IwPolyEdge oppEdge = middleOfSide1.CCWPolyEdge.CCWPolyEdge;
      IwPolyEdge oppEdge2 = oppEdge.CCWPolyEdge.CCWPolyEdge;



      IwPolyFace face = middleOfSide1.PolyFace;

      IwVector3d origin = (middleOfSide1.StartPoint + oppEdge.StartPoint + oppEdge2.StartPoint) / 3.0;

      IwPolyVertex vert;
      IwPolyEdge edge0, edge1;
      IwPolyFace face1;
      IwPolyFace face2;
      IwPolyEdge edge2;
      IwPolyLoop ppp;
      face.MakeSingleVertexLoop(origin, middleOfSide1.Tolerance, out vert, out edge0, out ppp);

      face.MakeEdgeToSingleVertexLoop(middleOfSide1, vert, out edge0);

      face.MakeManifoldEdge(oppEdge, oppEdge.CWPolyEdge.CWPolyEdge.CWPolyEdge, false, out edge1, out ppp, out face1, false);

      if (face1 != null)
      {
        bool succ = fta.AddFace(face1);
      }
      else
      {
        IwAssert.Fails();
        return;
      }
      oppEdge2.PolyFace.MakeManifoldEdge(oppEdge2, oppEdge2.CWPolyEdge.CWPolyEdge.CWPolyEdge, false, out edge2, out ppp, out face2, false);
      if (face2 != null)
      {
        bool succ = fta.AddFace(face2);
      }
      else
      {
        IwAssert.Fails();
        return;
      }



    }

    /// <summary>
    /// Clears the area's interior the same way RepaveSquareFourSided does. It then drops valence-2
    /// vertices from the boundary lists and repaves three-sided areas with the three-sided routine
    /// and any other type with the five-sided one. Finally it extends the result to the boundary,
    /// rebuilds the boundary edges and smooths on the mesh.
    /// </summary>
    public void Fixup3And5SidedArea(IwFlowTransitionArea fta)
    {

      HashSet<IwPolyEdge> cantRemove = new HashSet<IwPolyEdge>();

      foreach (IwBoundaryEdge be in fta.CCWBoundaryEdges)
      {
        foreach (IwPolyEdge edge in be.EdgesOfBoundary)
        {
          var added = cantRemove.Add(edge);
        }
      }

      HashSet<IwPolyEdge> mustRemove = new HashSet<IwPolyEdge>();

      IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();

      foreach (IwPolyFace face in fta.FacesInArea)
      {
        face.GetPolyEdges(edges);

        foreach (IwPolyEdge edge in edges)
        {
          if (cantRemove.Contains(edge))
          {
            continue;
          }

          if (edge.Radial != null)
          {
            if (!mustRemove.Contains(edge.Radial))
            {
              var added = mustRemove.Add(edge);
            }
          }
        }
      }

      fta.DisconnectFacesFromOptimizer();

      OrigPoly.RemoveEdges(mustRemove);

      fta.RemoveValence2VerticesFromBoundaries();
      fta.FacesInArea.Clear();

      if (fta.TypeOfArea == AreaType.ThreeSided)
      {
        RecursivePave3Sided(fta);
      }
      else
      {
        RecursivePave5Sided(fta);
      }

      fta.Extend5SidedToBoundary();

      IwStatus status = fta.FindCCWBoundaryEdges(10000);


      fta.SmoothVerticesOnMesh(10, 0.5);
    }

    /// <summary>
    /// Tries to close a four-sided region from a bottom row, a column running up from it and part
    /// of the top row. It traces the left, right and full top sides and requires them to meet at
    /// both top corners. The output arrays are set only on success; on failure all three stay null.
    /// </summary>
    public bool CanTraceEdgesToCorner(
                                      IwTArray<IwPolyEdge> bottomSide,
                                      IwTArray<IwPolyEdge> topToBottomEdges,
                                      IwTArray<IwPolyEdge> partialTopSide,
                                      bool forceSidesToBeOnBoundary,
                                      out IwTArray<IwPolyEdge> leftSide,
                                      out IwTArray<IwPolyEdge> rightSide,
                                      out IwTArray<IwPolyEdge> topSide)
    {
      leftSide = rightSide = topSide = null;

      IwTArray<IwPolyEdge> reverseTraceAlongLeftSide = new IwTArray<IwPolyEdge>();
      IwTArray<IwPolyEdge> forwardTraceAlongRightSide = new IwTArray<IwPolyEdge>();
      IwTArray<IwPolyEdge> fullTraceAlongTopSideNotCounting1Edge = new IwTArray<IwPolyEdge>();
      fullTraceAlongTopSideNotCounting1Edge.Append(partialTopSide);

      bool doneFullTraceLeftSide = false;
      bool doneFullTraceRightSide = false;



      // When the column ends at the bottom's first corner, the column itself is the left side;
      // otherwise the left side starts at the edge before the bottom row and is traced backwards
      // to the column's length.
      if (bottomSide[0].CWPolyEdge == topToBottomEdges.LastElement)
      {
        reverseTraceAlongLeftSide.Append(topToBottomEdges);
        doneFullTraceLeftSide = true;
      }
      else
      {
        reverseTraceAlongLeftSide.Add(bottomSide[0].CWPolyEdge);

        bool canTraceReverse = CanTraceBackwards(topToBottomEdges.Size, reverseTraceAlongLeftSide);
      }

      // When the column ends at the bottom's last corner, the right side is the column's radial
      // halves in reverse order, and it fails if any half is missing. Otherwise it starts after
      // the bottom row and is traced forward.
      if (bottomSide.LastElement.EndVertex == topToBottomEdges.LastElement.EndVertex)
      {
        foreach (IwPolyEdge edge in topToBottomEdges)
        {
          IwPolyEdge toAdd = edge.Radial;
          if (toAdd == null)
          {
            return false;
          }

          forwardTraceAlongRightSide.Add(toAdd);
        }

        forwardTraceAlongRightSide.ReverseArray();
        doneFullTraceRightSide = true;
      }
      else
      {
        forwardTraceAlongRightSide.Add(bottomSide.LastElement.CCWPolyEdge);

        bool canTraceForward = CanTraceForwards(topToBottomEdges.Size, forwardTraceAlongRightSide);
      }

      int amountToTrace = bottomSide.Size - partialTopSide.Size;



      if (!doneFullTraceLeftSide)
      {
        int spot = -1;

        for (int i = 0; i < bottomSide.Size; i++)
        {
          // The column's top end is located along the bottom row. The top side is extended forward
          // by that many edges and backward by the remainder; bottom 6, partial top 2 and spot 3
          // leave 1 to trace backward.
          if (bottomSide[i].StartVertex == topToBottomEdges.LastElement.EndVertex)
          {
            spot = i;
            break;
          }
        }


        if (spot == -1)
        {
          spot = bottomSide.Size;
        }

        amountToTrace = bottomSide.Size - partialTopSide.Size - (spot);
        bool canTraceForward = CanTraceForwards(spot, fullTraceAlongTopSideNotCounting1Edge);
      }

      if (!doneFullTraceRightSide)
      {
        bool canTraceBackward = CanTraceBackwards(amountToTrace, fullTraceAlongTopSideNotCounting1Edge);
      }

      bool canIntersectAtCorner1 = CanIntersectTracesAtCorner(fullTraceAlongTopSideNotCounting1Edge, forwardTraceAlongRightSide);

      if (!canIntersectAtCorner1)
      {
        return false;
      }


      bool canIntersectAtCorner2 = CanIntersectTracesAtCorner(reverseTraceAlongLeftSide, fullTraceAlongTopSideNotCounting1Edge);

      if (!canIntersectAtCorner2)
      {
        return false;
      }

      // If the top side leaves the area boundaries, the left and right sides must then lie
      // entirely on boundary edges.
      if (forceSidesToBeOnBoundary)
      {
        bool onlyBoundaryGuaranteedToIntersectAtCorner = true;
        foreach (IwPolyEdge edge in fullTraceAlongTopSideNotCounting1Edge)
        {
          if (GetBoundaryEdge(edge) == null)
          {
            onlyBoundaryGuaranteedToIntersectAtCorner = false;
          }

        }

        if (!onlyBoundaryGuaranteedToIntersectAtCorner)
        {
          foreach (IwPolyEdge edge in reverseTraceAlongLeftSide)
          {
            if (GetBoundaryEdge(edge) == null)
            {
              return false;
            }

          }
          foreach (IwPolyEdge edge in forwardTraceAlongRightSide)
          {
            if (GetBoundaryEdge(edge) == null)
            {
              return false;
            }

          }
        }
      }

      rightSide = forwardTraceAlongRightSide;
      topSide = fullTraceAlongTopSideNotCounting1Edge;
      leftSide = reverseTraceAlongLeftSide;

      return true;
    }
    /// <summary>
    /// Succeeds at once if the top's first edge starts where the right side's last edge ends.
    /// Otherwise each of up to 20 rounds first tries to intersect, then grows the top back by one
    /// edge and the right side forward by one, failing when neither can grow.
    /// </summary>
    public bool CanIntersectTracesAtCorner(IwTArray<IwPolyEdge> topSide, IwTArray<IwPolyEdge> rightSide)
    {
      IwPolyEdge firstEdge = topSide[0];

      IwPolyEdge lastEdge = rightSide.LastElement;

      if (firstEdge.StartVertex == lastEdge.EndVertex)
      {
        return true;
      }

      for (int n = 0; n < 20; n++)
      {
        if (IntersectAndAdjustSides(topSide, rightSide))
        {
          return true;
        }

        // If we can still trace backwards or forwards, we failed to hit another edge
        // so we still need to try to hit the other point again.
        bool ableToTraceBackwards = CanTraceBackwards(topSide.Size + 1, topSide);
        bool ableToTraceForwards = CanTraceForwards(rightSide.Size + 1, rightSide);


        if (!ableToTraceBackwards && !ableToTraceForwards)
        {
          return false;
        }
      }

      return false;
    }

    /// <summary>
    /// Meat of the canTrace.. method.
    /// </summary>
    public bool IntersectAndAdjustSides(IwTArray<IwPolyEdge> topSide, IwTArray<IwPolyEdge> rightSide)
    {
      Dictionary<IwPolyVertex, int> hashVerticesTopSide = new Dictionary<IwPolyVertex, int>();

      for (int j = 0; j < topSide.Size; j++)
      {
        IwPolyEdge edgeToClassify = topSide[j];

        if (hashVerticesTopSide.ContainsKey(edgeToClassify.StartVertex))
        {
          return false;

        }

        hashVerticesTopSide.Add(edgeToClassify.StartVertex, j);

      }

      for (int i = 0; i < rightSide.Size; i++)
      {
        IwPolyEdge edgeToClassify = rightSide[i];

        if (hashVerticesTopSide.ContainsKey(edgeToClassify.EndVertex))
        {
          rightSide.SetSize(i + 1);
          int spot = hashVerticesTopSide[edgeToClassify.EndVertex];

          if (spot > 0)
          {

            topSide.RemoveAt(0, spot);
          }
          return true;
        }


      }

      return false;
    }

    /// <summary>
    /// Prepends edges until the trace holds numberToTrace. A T-vertex edge continues with its
    /// clockwise neighbour, and an irregular non-lamina start vertex needs an incoming edge within
    /// 30 degrees of the current direction. Otherwise the trace steps across the neighbouring face
    /// to the edge that, in a regular grid, ends at this start vertex in line with it.
    /// </summary>
    public bool CanTraceBackwards(int numberToTrace, IwTArray<IwPolyEdge> fullTrace)
    {
      while (fullTrace.Size < numberToTrace)
      {
        IwPolyEdge firstEdge = fullTrace.FirstElement;

        IwPolyEdge toInsert = null;

        if (TVertexEdges.Contains(firstEdge))
        {

          toInsert = firstEdge.CWPolyEdge;
        }
        else
        {
          IwPolyEdge backupEdge = null;

          if (!firstEdge.StartVertex.IsLaminaVertex())
          {
            if (firstEdge.StartVertex.ComputeValence() != 4)
            {
              //Look for an edge continuing in nearly the same direction.
              IwTArray<IwPolyEdge> potentialEdges = new IwTArray<IwPolyEdge>();
              firstEdge.StartVertex.GetStartingPolyEdges(potentialEdges);
              IwVector3d v1 = firstEdge.CCWVector;

              foreach (IwPolyEdge edge in potentialEdges)
              {
                if (edge != firstEdge)
                {
                  IwPolyEdge radial = edge.Radial;
                  if (radial != null)
                  {
                    IwVector3d v2 = radial.CCWVector;
                    double angle = v1.AngleBetweenInDegrees(v2);
                    if (angle < 30.0)
                    {
                      backupEdge = radial;
                      break;
                    }
                  }
                }
              }

              if (backupEdge == null)
              {
                return false;
              }
            }
          }



          if (backupEdge == null)
          {
            IwPolyEdge radialEdge = firstEdge.CWPolyEdge.Radial;

            if (radialEdge == null)
            {
              return false;
            }

            toInsert = radialEdge.CWPolyEdge;
          }
          else
          {
            toInsert = backupEdge;
          }



        }

        fullTrace.InsertAt(0, toInsert);
      }

      return true;
    }
    /// <summary>
    /// Mirror of CanTraceBackwards that appends at the end. It first follows a following edge
    /// listed in TVertexEdges, then at irregular vertices looks for an outgoing edge within 30
    /// degrees, and otherwise crosses the next face through the radial half to the straight
    /// continuation.
    /// </summary>
    public bool CanTraceForwards(int numberToTrace, IwTArray<IwPolyEdge> fullTrace)
    {
      while (fullTrace.Size < numberToTrace)
      {
        IwPolyEdge lastEdge = fullTrace.LastElement;

        IwPolyEdge toInsert = null;
        //Try to trace along the TVertex edge first
        if (TVertexEdges.Contains(lastEdge.CCWPolyEdge))
        {

          toInsert = lastEdge.CCWPolyEdge;
        }
        else
        {

          IwPolyEdge backupEdge = null;
          if (!lastEdge.EndVertex.IsLaminaVertex())
          {
            if (lastEdge.EndVertex.ComputeValence() != 4)
            {
              //Look for an edge continuing in nearly the same direction.
              IwTArray<IwPolyEdge> potentialEdges = new IwTArray<IwPolyEdge>();
              lastEdge.EndVertex.GetStartingPolyEdges(potentialEdges);
              IwVector3d v1 = lastEdge.CCWVector;

              foreach (IwPolyEdge edge in potentialEdges)
              {
                // The reverse half of the last edge is excluded, because it points straight back.
                if (edge != lastEdge.Radial)
                {
                  IwVector3d v2 = edge.CCWVector;
                  double angle = v1.AngleBetweenInDegrees(v2);
                  if (angle < 30.0)
                  {
                    backupEdge = edge;
                    break;
                  }


                }
              }

              if (backupEdge == null)
              {
                return false;
              }
            }
          }


          if (backupEdge == null)
          {
            IwPolyEdge radialEdge = lastEdge.CCWPolyEdge.Radial;

            if (radialEdge == null)
            {
              return false;
            }

            toInsert = radialEdge.CCWPolyEdge;
          }
          else
          {
            toInsert = backupEdge;
          }


        }

        fullTrace.Add(toInsert);
      }

      return true;
    }

    /// <summary>
    /// Seeds the result with the face that owns each listed side edge and floods across manifold
    /// edges that are not listed. Which side of a boundary counts as interior therefore depends on
    /// which half of each edge the sides hold.
    /// </summary>
    public HashSet<IwPolyFace> FindInteriorFacesOfBoundary(
                    IwTArray<IwPolyEdge> leftSide,
                    IwTArray<IwPolyEdge> bottomSide,
                    IwTArray<IwPolyEdge> rightSide,
                    IwTArray<IwPolyEdge> topSide)
    {
      HashSet<IwPolyFace> resultFaces = new HashSet<IwPolyFace>();

      IwTArray<IwPolyEdge> edgesOnBoundary = new IwTArray<IwPolyEdge>(leftSide);
      int retSize = edgesOnBoundary.Append(bottomSide);
      int retSize2 = edgesOnBoundary.Append(rightSide);
      int retSize3 = edgesOnBoundary.Append(topSide);

      HashSet<IwPolyEdge> hashEdgesOnBoundary = new HashSet<IwPolyEdge>();

      foreach (IwPolyEdge edge in edgesOnBoundary)
      {
        if (edge.PolyFace != null)
        {
          bool added = resultFaces.Add(edge.PolyFace);
        }


        bool added2 = hashEdgesOnBoundary.Add(edge);


      }

      IwTArray<IwPolyFace> queue = new IwTArray<IwPolyFace>();
      IwTArray<IwPolyFace> currentQueue = new IwTArray<IwPolyFace>(resultFaces);
      IwTArray<IwPolyEdge> tempEdges = new IwTArray<IwPolyEdge>();

      while (currentQueue.Size > 0)
      {
        foreach (IwPolyFace face in currentQueue)
        {
          face.GetPolyEdges(tempEdges);

          foreach (IwPolyEdge edge in tempEdges)
          {
            //Edges on the top, left, right or bottom side are not crossed.
            if (hashEdgesOnBoundary.Contains(edge)) { continue; }

            if (!edge.IsManifold()) { continue; }

            IwPolyFace otherFace = edge.Radial.PolyFace;

            if (resultFaces.Contains(otherFace)) { continue; }

            bool added = resultFaces.Add(otherFace);
            queue.Add(otherFace);


          }
        }
        if (queue.Size == 0) { break; }

        currentQueue.ReSet();

        int retSize4 = currentQueue.Append(queue);
        queue.ReSet();
      }

      return resultFaces;
    }

    /// <summary>
    /// Option 4 draws only the boundaries of FourSidedWithCorner areas in red, and option 2 colours
    /// area boundaries by type. Other options draw the areas themselves, coloured by side count and
    /// skipping natural quads. Option 1 also skips four-sided areas, and option 3 draws the area
    /// with boundaries added in yellow.
    /// </summary>
    public void Draw(int options = 0)
    {
      OrigPoly.Draw();

      if (options == 4)
      {
        foreach (IwFlowTransitionArea fta in TransitionAreas)
        {
          if (fta.TypeOfArea == AreaType.FourSidedWithCorner)
          {
            Gfx.Red();
            foreach (IwBoundaryEdge boundary in fta.CCWBoundaryEdges)
            {
              foreach (IwPolyEdge edge in boundary.EdgesOfBoundary)
              {
                edge.Draw();
              }
            }
          }
        }
        Gfx.Show(false);
        return;
      }

      if (options == 2)
      {


        foreach (IwFlowTransitionArea fta in TransitionAreas)
        {
          if (fta.TypeOfArea == AreaType.FourSidedNatural)
          {
            continue;
          }
          else if (fta.TypeOfArea == AreaType.ThreeSided)
          {
            Gfx.Blue();
          }
          else if (fta.TypeOfArea == AreaType.FiveSided)
          {
            Gfx.Yellow();
          }
          else if (fta.TypeOfArea == AreaType.FourSidedWithCorner)
          {
            Gfx.Red();
          }
          else
          {
            Gfx.Cyan();
          }

          foreach (IwBoundaryEdge boundary in fta.CCWBoundaryEdges)
          {
            foreach (IwPolyEdge edge in boundary.EdgesOfBoundary)
            {
              edge.Draw();
            }
          }
        }
        Gfx.Show(false);
        return;
      }

      foreach (IwFlowTransitionArea fta in TransitionAreas)
      {
        if (fta.TypeOfArea == AreaType.FourSidedNatural)
        {
          continue;
        }

        if (fta.CCWBoundaryEdges.Size == 4)
        {
          if (fta.TypeOfArea == AreaType.FourSidedNatural)
          {
            Gfx.Black();
          }
          else
          {
            Gfx.Blue();
          }

          if (options == 1)
          {
            continue;
          }
        }
        else if (fta.CCWBoundaryEdges.Size <= 3)
        {
          Gfx.Green();
        }
        else if (fta.CCWBoundaryEdges.Size > 4)
        {
          Gfx.Yellow();
        }

        if (options == 3)
        {
          fta.Draw(true);
          if (fta.TypeOfArea != AreaType.FourSidedNatural)
          {
            Gfx.Yellow();
            foreach (IwBoundaryEdge boundary in fta.CCWBoundaryEdges)
            {
              foreach (IwPolyEdge edge in boundary.EdgesOfBoundary)
              {
                edge.Draw();
              }
            }
          }
        }
        else
        {
          fta.Draw(false);
        }

      }


      Gfx.Show(false);
    }

  }


}

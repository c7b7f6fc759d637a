/*
 * Moves the vertices of a quad tessellation onto a sculpted mesh, refines quads by splitting or
 * collapsing edges, and estimates vertex normals from processed quads or the mesh.
 * MoveQuadVertexUsingBarycentric and IslandInObstructingMesh either collapse and reposition an
 * edge pair, subdivide an edge or pair when the straight chord stays close to the mesh, or fall
 * back to DoubleSplitAndDropEdge, whose new middle edges are placed by a circular walk over the
 * mesh. New geometry is projected by closest-point queries within twice Maximum3DEdgeLength, by
 * ray firing, or by DoubleMiddle as the last resort. New quads and vertices are registered through
 * AddQuad and AddVertex, and vertices take the larger age of the split edge's endpoints. The
 * normal helpers form a chain: AccumulateDistance, then ComputeAxialVertexNormal, then
 * ComputeAxialVertexSphereNormal, then ComputeAxialVertexFaceNormal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Mesh;

namespace Teltazo.SolidsSharp.BrepOperations
{
  /// <summary>
  /// Meshes a sculpted mesh.
  /// </summary>
  public partial class IwQuadTessOnSculptedMesh : IwQuadTessellatorCommon
  {
    /// <summary>
    /// Computes the minimum and maximum corner angles of a quad face.
    /// </summary>
    /// <param name="quadFace">The quad face.</param>
    /// <param name="minAngle">The min angle.</param>
    /// <param name="maxAngle">The max angle.</param>
    public void ComputeQuadMinMaxAngles(IwPolyFace quadFace, out double minAngle, out double maxAngle)
    {
      // The extent is reset here and then gets one value per corner, so Min and Max are read only
      // after the loop.
      IwExtent1d extentMinMaxAngle = new IwExtent1d();
      extentMinMaxAngle.Init();
      IwTArray<IwPolyEdge> polyEdges = quadFace.GetPolyEdges();
      // Appending the first edge closes the loop, so the pair (last, first) is measured too; a
      // four-edge face gives i = 1..4 and four corner angles.
      polyEdges.Add(polyEdges.FirstElement);
      for (int i = 1; i < polyEdges.Size; i++)
      {
        IwPolyEdge edge1 = polyEdges[i-1];
        IwPolyEdge edge2 = polyEdges[i];
        // The corner between consecutive edges is the angle between the earlier edge's CWVector
        // and the later edge's CCWVector, in degrees.
        double angle = edge1.CWVector.AngleBetweenInDegrees(edge2.CCWVector);
        extentMinMaxAngle.AddValue(angle);
      }
      minAngle = extentMinMaxAngle.Min;
      maxAngle = extentMinMaxAngle.Max;
    }

    /// <summary>
    /// Projects the edge vertices onto the mesh about the edge centroid.
    /// </summary>
    /// <param name="edge">The edge.</param>
    void DoubleMiddle(IwPolyEdge edge)
    {
      double avgLength;
      // Only the returned centroid is used below, as the reference point for projecting both
      // endpoints.
      IwVector3d edgeCentroid = ComputeAverage3DLength(edge, true, out avgLength);
      IwTArray<IwVector3d> points = new IwTArray<IwVector3d>();
      IwTArray<IwPolyVertex> vertices = new IwTArray<IwPolyVertex>();
      // Both endpoints go to Project3DPointsToMesh in one call with the same centroid; this is the
      // fallback when a ray drop or a circular walk fails.
      vertices.Add(edge.StartVertex);
      vertices.Add(edge.EndVertex);
      Project3DPointsToMesh(vertices, edgeCentroid);
    }

    /// <summary>
    /// Determines whether this instance [can drop point on mesh using closest point] the specified point.
    /// </summary>
    /// <param name="point">The point.</param>
    /// <param name="pointOnMesh">The point on mesh.</param>
    /// <param name="normalOnMesh">The normal on mesh.</param>
    /// <returns></returns>
    public bool CanDropPointOnMeshUsingClosestPoint(
      IwVector3d point, 
      out IwVector3d pointOnMesh, 
      out IwVector3d normalOnMesh)
    {
      // The search radius is twice the longest allowed edge, e.g. a maximum edge of 5 searches
      // within 10; points farther from the mesh fail and the out values come from the failed
      // query.
      double radius = Maximum3DEdgeLength * 2.0;
      if (Mesh.CanGetClosestPointOnMeshWithRadius(point, radius, 1e-12, out pointOnMesh, out normalOnMesh))
      {
        return true;
      }

      return false;
    }

    /// <summary>
    /// Drops the edge vertices to the mesh using the closest point.
    /// </summary>
    /// <param name="edge">The edge.</param>
    public void DropEdgeToMeshUsingClosestPoint(IwPolyEdge edge)
    {
      IwVector3d p, n;
      // Each endpoint is queried separately, so if one misses the mesh it stays where it was while
      // the other still moves.
      double radius = Maximum3DEdgeLength * 2.0;
      if (Mesh.CanGetClosestPointOnMeshWithRadius(edge.StartPoint, radius, 1e-12, out p, out n))
      {
        edge.StartVertex.Point = p;
      }
   
      if (Mesh.CanGetClosestPointOnMeshWithRadius(edge.EndPoint, radius, 1e-12, out p, out n))
      {
        edge.EndVertex.Point = p;
      }
   }
   
    /// <summary>
    /// Drops the edge vertices to the mesh along the normal.
    /// </summary>
    /// <param name="edge">The edge.</param>
    /// <param name="normal">The normal.</param>
    public void DropEdgeToMeshAlongNormal(IwPolyEdge edge, IwVector3d normal)
    {
      // The ray reach is 30 times the edge length, e.g. an edge of 0.2 fires up and down for 6
      // units along the normal, with the edge tolerance as the hit tolerance.
      double length = edge.Length();
      double t = edge.Tolerance;
      bool canFireUp1, canFireUp2;
      IwVector3d pUp1, pUp2;

      Mesh.RayFireUpDownOnMesh(edge.StartPoint, normal, t, length * 30.0, out canFireUp1, out pUp1);

      Mesh.RayFireUpDownOnMesh(edge.EndPoint, normal, t, length * 30.0, out canFireUp2, out pUp2);

      // The endpoints move only when both rays hit, so the edge is never left with one end
      // dropped; otherwise both ends are projected about the centroid.
      if (canFireUp1 && canFireUp2)
      {
        edge.StartVertex.Point = pUp1;
        edge.EndVertex.Point = pUp2;
      }
      else
      {
        DoubleMiddle(edge);
      }
    }

    /// <summary>
    /// Drops the middle edge to the mesh with a circular walk between the points.
    /// </summary>
    /// <param name="startPoint">The start point.</param>
    /// <param name="endPoint">The end point.</param>
    /// <param name="middleEdge">The middle edge.</param>
    /// <param name="normal">The normal.</param>
    public void DropMiddleEdgeToMeshWithCircularWalk(IwVector3d startPoint, IwVector3d endPoint, 
      IwPolyEdge middleEdge, IwVector3d normal)
    {
      IwTArray<IwVector3d> ribbonPoints = new IwTArray<IwVector3d>();
      
      // The walk runs over the mesh from startPoint to endPoint with the given normal, limited to
      // 2 × Maximum3DEdgeLength, and fills ribbonPoints with the path.
      bool canWalkContiguously = IwStepAlongMesh.CanCircularWalkBetweenPointsOnMeshWithNormal(
        Mesh, middleEdge.Tolerance, startPoint, endPoint, 
        10, 2.0 * Maximum3DEdgeLength, normal, ribbonPoints);

      // If there is no contiguous path, the middle edge is projected about its own centroid and
      // the ribbon is ignored.
      if (!canWalkContiguously)
      {
        IwAssert.Message( MyResources.GetString(48520));
        DoubleMiddle(middleEdge);
        return;
      }
      // This drops the point right after the start. Size has already shrunk by one when the next
      // line runs, so Size − 2 then drops the point right before the end of the shortened ribbon.
      ribbonPoints.RemoveAt(1);
      ribbonPoints.RemoveAt(ribbonPoints.Size - 2);

      // The new middle vertices sit at one and two thirds of the ribbon's arc length, which splits
      // the span into three near-equal pieces.
      IwVector3d newStart = ComputeInteriorPoint(1.0/3.0, ribbonPoints);
      // If the one-third point lies more than one maximum edge length straight-line from
      // startPoint, it is pulled back to one sixth. For example, a ribbon of length 9 with a
      // maximum edge of 2 moves the point from 3 to 1.5 along the ribbon.
      if(newStart.DistanceBetween(startPoint) > Maximum3DEdgeLength)
      {
        newStart = ComputeInteriorPoint(1.0 / 6.0, ribbonPoints);
      }
      // This mirrors the start case: two thirds, pulled to five sixths when it lies too far from
      // endPoint.
      IwVector3d newEnd = ComputeInteriorPoint(2.0/3.0, ribbonPoints);
      if (newEnd.DistanceBetween(endPoint) > Maximum3DEdgeLength)
      {
        newEnd = ComputeInteriorPoint(5.0 / 6.0, ribbonPoints);
      }
      middleEdge.StartVertex.Point = newStart;
      middleEdge.EndVertex.Point = newEnd;
     
    }

  
    /// <summary>
    /// Rounds the corner between edge and nextEdge. When edge's radial angle exceeds 145 and
    /// nextEdge exists, it builds a new corner vertex from two lines, collapses nextEdge, places
    /// the vertices, drops them and adjusts neighbouring quads by dihedrals. If the angle is 145 or
    /// less, nextEdge is null, or the collapse fails, it subdivides the pair when the chord fits
    /// the mesh, or else double-splits edge.
    /// </summary>
    private void MoveQuadVertexUsingBarycentric(IwPolyEdge edge, IwPolyEdge nextEdge)
    {
      double radialAngle = ComputeRadialAngle(edge.Radial);
      if (radialAngle > 145)
      {
        if (nextEdge != null)
        {
          // Unit directions of both edges; they define the two lines intersected below unless a
          // sharp-vertex rule replaces them.
          IwVector3d checkVector = nextEdge.CWVector;
          checkVector.Unitize();
          IwVector3d edgeVector = edge.CWVector;
          edgeVector.Unitize();

          IwVector3d edgeMidPoint = edge.Evaluate(0.5);
          IwVector3d nextEdgeMidPoint = nextEdge.Evaluate(0.5);
          IwVector3d vertex = edge.EndPoint;
          double nextEdgeRadialAngle = ComputeRadialAngle(nextEdge.Radial);
          bool vertexIsSharp = false;
          // Only this band (edge 200–225 degrees, next edge 180–225) tests for a sharp vertex;
          // outside it the raw edge directions are used.
          if (radialAngle > 200
            && radialAngle < 225
            && nextEdgeRadialAngle > 180
            && nextEdgeRadialAngle < 225)
          {
            IwVector3d thirdVector = IwVector3d.Zero;
            IwPolyEdge otherNextEdge = nextEdge.CCWPolyEdge.Radial;
            // The third edge is discarded when the start vertex of its CW neighbour has the same
            // age as edge's start vertex.
            if (otherNextEdge != null
              && otherNextEdge.CWPolyEdge.StartVertex.GetAge() == edge.StartVertex.GetAge())
            {
              otherNextEdge = null;
            }
            if (otherNextEdge != null)
            {
              // The vertex counts as sharp when the third edge lies in a different loop from
              // nextEdge.Radial; its CCW direction, unitized, then becomes the third vector.
              if (otherNextEdge.PolyLoop != nextEdge.Radial.PolyLoop)
              {
                vertexIsSharp = true;
                thirdVector = otherNextEdge.CWPolyEdge.CCWVector;
                thirdVector.Unitize();
              }
            }
            IwVector3d thirdOffset = IwVector3d.Zero;
            IwPolyEdge earEdgeA = edge.CWPolyEdge.Radial;
            if (earEdgeA != null)
            {
              thirdOffset = earEdgeA.CCWPolyEdge.CCWVector;
              thirdOffset.Unitize();
            }
            double edgeAngle = checkVector.AngleBetweenInDegrees(edgeVector);
            // These sums of unit vectors give averaged directions: checkOffset blends the ear
            // offset with the edge direction, and earVector blends the third vector with the check
            // direction.
            IwVector3d checkOffset = thirdOffset + edgeVector;
            IwVector3d earVector = thirdVector + checkVector;
            checkOffset.Unitize();
            earVector.Unitize();
            double earAngle = earVector.AngleBetweenInDegrees(checkOffset);
            double thirdAngle = 0.0;
            if (vertexIsSharp)
            {
              thirdAngle = thirdVector.AngleBetweenInDegrees(thirdOffset);
            }
            else
            {
              // 180 makes the first replacement test below fail for non-sharp vertices.
              thirdAngle = 180.0;
            }
            // For a sharp vertex, the third pair replaces the edge directions when it is under 90
            // degrees and within 45 of edgeAngle; for example, edgeAngle 70 and thirdAngle 60
            // differ by 10, so it is used. Otherwise the averaged pair is used when earAngle is
            // under 90 and within 30 of edgeAngle.
            if (vertexIsSharp && thirdAngle < 90
              && Math.Abs(thirdAngle - edgeAngle) < 45)
            {
              edgeVector = thirdOffset;
              checkVector = thirdVector;
            }
            else if (vertexIsSharp && earAngle < 90)
            {
              if (Math.Abs(earAngle - edgeAngle) < 30)
              {
                edgeVector = checkOffset;
                checkVector = earVector;
              }
            }
          }
          double parameter1, parameter2;
          // Closest points of the line from edge.StartPoint along edgeVector and the line from
          // nextEdge.EndPoint along checkVector. The directions are unit vectors, so parameter1
          // and parameter2 are distances along each line.
          bool success = IwGeometryUtilities.LineLineClosestPoint(edge.StartPoint, edgeVector,
            nextEdge.EndPoint, checkVector, out parameter1, out parameter2);
          vertex = edge.StartPoint + parameter1 * edgeVector;
          // The edge midpoint is taken halfway to the intersection, or at 0.66 when the edge is
          // over twice the average length; for example, parameter1 = 4 gives 2 or 2.64 from the
          // start.
          edgeMidPoint = edge.StartPoint + 0.5 * parameter1 * edgeVector;
          if (edge.Length() > 2 * Average3DEdgeLength)
          {
            edgeMidPoint = edge.StartPoint + 0.66 * parameter1 * edgeVector;
          }
          nextEdgeMidPoint = nextEdge.EndPoint + 0.5 * parameter2 * checkVector;
          // The corner is blended by radial angle. Below 180 it is the mean of the two midpoints;
          // from 180 to 220 on a non-sharp vertex it is weighted 2:1:1 toward the intersection;
          // otherwise it is the intersection itself.
          if (radialAngle < 180)
          {
            vertex = (edgeMidPoint + nextEdgeMidPoint) / 2.0;
          }
          else if (radialAngle < 220 && !vertexIsSharp)
          {
            vertex = (vertex + vertex + edgeMidPoint + nextEdgeMidPoint) / 4.0;
          }
          // If either midpoint lies more than a maximum edge length from nextEdge's CW neighbour
          // start, all three points revert to the original midpoints and edge end. This catches
          // intersections that run far out.
          double checkDistance = edgeMidPoint.DistanceBetween(nextEdge.CWPolyEdge.StartPoint);
          double checkDistance2 = nextEdgeMidPoint.DistanceBetween(nextEdge.CWPolyEdge.StartPoint);
          if (checkDistance > Maximum3DEdgeLength
            || checkDistance2 > Maximum3DEdgeLength)
          {
            edgeMidPoint = edge.Evaluate(0.5);
            nextEdgeMidPoint = nextEdge.Evaluate(0.5);
            vertex = edge.EndPoint;
          }

          // nextEdge's radial is read before DoubleCollapse and is used afterwards to place
          // nextEdgeMidPoint.
          IwPolyEdge edgeA = nextEdge.Radial;
          bool evalOk;
          DoubleCollapse(nextEdge, true, out evalOk);
          if (evalOk)
          {
            // The positions are assigned first and then snapped to the mesh by closest point, so a
            // point off the mesh only moves if it is within the search radius.
            nextEdge.StartVertex.Point = edgeMidPoint; 
            nextEdge.EndVertex.Point = vertex;
            edgeA.EndVertex.Point = nextEdgeMidPoint;
            DropEdgeToMeshUsingClosestPoint(nextEdge);
            DropEdgeToMeshUsingClosestPoint(edgeA);
            // These take the radials of the first, second and third CCW neighbours around edgeA's
            // loop; each neighbouring face that is not yet a processed quad gets a dihedral
            // adjustment.
            IwPolyEdge edge5 = edgeA.CCWPolyEdge.Radial;
            IwPolyEdge edge4 = edgeA.CCWPolyEdge.CCWPolyEdge.Radial;
            IwPolyEdge edge3 = edgeA.CCWPolyEdge.CCWPolyEdge.CCWPolyEdge.Radial;
            bool success4 = MoveQuadVertexUsingDihedrals(edgeA);
            IwPolyEdge edgeB= edge5.Radial;
            IwPolyFace face5 = edgeB.PolyFace;
            if (face5 != null)
            {
              if (!IsFaceProcessedQuad(face5))
              {
                bool success5 = MoveQuadVertexUsingDihedrals(edgeB);
              }
            }
            IwPolyEdge edgeC = edge4.Radial;
            IwPolyFace face4 = edgeC.PolyFace;
            if (face4 != null)
            {
              if (!IsFaceProcessedQuad(face4))
              {
                bool success5 = MoveQuadVertexUsingDihedrals(edgeC);
              }
            }
            IwPolyEdge edgeD = edge3.Radial;
            IwPolyFace face3 = edgeD.PolyFace;
            if (face3 != null)
            {
              if (!IsFaceProcessedQuad(face3))
              {
                bool success5 = MoveQuadVertexUsingDihedrals(edgeD);
              }
            }
            // Returning here keeps the subdivide and split path below from running after a
            // successful collapse.
            return;
          }

        }
      }
      //Not split
      
      HashSet<IwPolyEdge> badRadialEdges = new HashSet<IwPolyEdge>();
      // The chord tolerance is a tenth of the maximum edge, e.g. 0.3 for a maximum of 3; the pair
      // is subdivided directly only when the straight segment stays within it.
      double chordHeightTolerance = Maximum3DEdgeLength/10;
      if (nextEdge != null)
      {
        if (Mesh.DoesSegmentSatisfyChordHeight(edge.StartPoint, edge.EndPoint, chordHeightTolerance))
        {
          // New vertices inherit the larger endpoint age of the original edge.
          int edgeAge = Math.Max(edge.StartVertex.GetAge(), edge.EndVertex.GetAge());
          IwTArray<IwPolyFace> newQuada = new IwTArray<IwPolyFace>();
          IwPolyBrep.EdgePairSubdivide(edge, nextEdge, newQuada);
          foreach(IwPolyFace newQuad in newQuada)  
          {
            AddQuad(newQuad);
          }
          // The subdivided edges and the edges next to them are snapped to the mesh one by one;
          // the neighbours are visited only when edge's CCW neighbour has a radial.
          DropEdgeToMeshUsingClosestPoint(edge);
          DropEdgeToMeshUsingClosestPoint(nextEdge);
          if (edge.CCWPolyEdge.Radial != null)
          {
            IwPolyEdge edgeD = edge.CCWPolyEdge.Radial.CWPolyEdge;
            DropEdgeToMeshUsingClosestPoint(edgeD);
            IwPolyEdge edgeE = nextEdge.CCWPolyEdge.CWPolyEdge;
            if (edgeE != null)
            {
              DropEdgeToMeshUsingClosestPoint(edgeE);
            }
          }
          AddVertex(edge.EndVertex, edgeAge);
          AddVertex(nextEdge.EndVertex, edgeAge);
          return;
        }
      }
      // Any case not handled above ends in a double split that starts at recursion level 0.
      DoubleSplitAndDropEdge(edge, 0);
    }

    /// <summary>
    /// Double splits the edge and drops the new middle edges to the mesh.
    /// </summary>
    /// <param name="edge">The edge.</param>
    /// <param name="recursionLevels">The recursion levels.</param>
    public void DoubleSplitAndDropEdge(IwPolyEdge edge, int recursionLevels)
    {
      // The level is incremented before the test, so an input of 0 proceeds and an input of 2 or
      // more returns at once.
      recursionLevels++;
      if (recursionLevels >= 3)
      {
        return;
      }

      IwVector3d edgeNormal = edge.PolyFace.GetNormal();
      // The walk normal comes from the face normal and edge's CCW vector, and the same normal is
      // passed to every middle-edge drop below.
      IwVector3d normal = edge.CCWVector * edgeNormal * edge.CCWVector;

      IwTArray<IwPolyFace> newQuada = new IwTArray<IwPolyFace>();
      HashSet<IwPolyEdge> edges = new HashSet<IwPolyEdge>();
      bool added = edges.Add(edge);
      // The single edge is split by DoubleEdgeSubdivide, and every resulting quad is registered.
      IwPolyBrep.DoubleEdgeSubdivide(edges, newQuada, false);
      foreach(IwPolyFace quad in newQuada)
      {
        AddQuad(quad);
      }
      IwTArray<IwPolyEdge> newEdges = new IwTArray<IwPolyEdge>();
     
   
      // Without a radial on the CCW neighbour there are no new middle edges to find, so nothing is
      // registered or dropped.
      if (edge.CCWPolyEdge.Radial == null)
      {
        return;
      }

      // The new middle edge is reached across the CCW neighbour's radial; its endpoints take the
      // larger age of the original edge's endpoints.
      IwPolyEdge newEdge = edge.CCWPolyEdge.Radial.CCWPolyEdge;
      int age = Math.Max(edge.StartVertex.GetAge(), edge.EndVertex.GetAge());
      AddVertex(newEdge.StartVertex, age);
      AddVertex(newEdge.EndVertex, age);
      newEdges.Add(newEdge);
      // The opposite middle edge is two CCW steps along, then across its radial; it is added only
      // when that radial exists.
      IwPolyEdge opEdge = newEdge.CCWPolyEdge.CCWPolyEdge.Radial;
      if (opEdge != null)
      {
        newEdges.Add(opEdge);
      }
      foreach (IwPolyEdge splitEdge in newEdges)
      {
        // Each middle edge is walked between its CW neighbour's start and its CCW neighbour's end,
        // so its two vertices land at thirds of that path.
        DropMiddleEdgeToMeshWithCircularWalk(
          splitEdge.CWPolyEdge.StartPoint, splitEdge.CCWPolyEdge.EndPoint,
          splitEdge, normal);
       
      }
    }

    #region Island and paving helpers

    /// <summary>
    /// Refines one edge of a quad that runs into the mesh. Unless allowRadialCheck is set, it does
    /// nothing when the face across edge is also the face across either neighbour. It either
    /// collapses a fully sharp corner, double-splits when a neighbour also needs doubling, or
    /// subdivides the single edge when its chord fits the mesh.
    /// </summary>
    private void IslandInObstructingMesh(IwTArray<IwPolyFace> leftoverPolyFaces,
     IwPolyEdge edge, IwTArray<IwPolyFace> resultFaces, bool allowRadialCheck = false)
    {
      IwPolyFace ccwFace = null;
      if (edge.CCWPolyEdge.Radial != null)
      {
        ccwFace = edge.CCWPolyEdge.Radial.PolyFace;
      }
      IwPolyFace cwFace = null;
      if (edge.CWPolyEdge.Radial != null)
      {
        cwFace = edge.CWPolyEdge.Radial.PolyFace;
      }
      if (!allowRadialCheck)
      {
        if (edge.Radial.PolyFace == ccwFace
          || edge.Radial.PolyFace == cwFace)
        {
          return;
        }
      }
      // A null resultFaces is accepted: a local array then receives the new faces.
      if (resultFaces != null)
      {
        resultFaces.ReSet();
      }
      else
      {
        resultFaces = new IwTArray<IwPolyFace>();
      }
      double minAngle, maxAngle;
      ComputeQuadMinMaxAngles(edge.PolyFace, out minAngle, out maxAngle);
      HashSet<IwPolyEdge> edgesToDouble = new HashSet<IwPolyEdge>();
           
      // Sharp-vertex handling applies only when the quad's smallest corner is under 60 degrees.
      if (minAngle < 60.0 && !allowRadialCheck)
      {
        
        bool centroidAtVertex = IslandVertexCentroidIsSharp(edge);
        bool ccwSharp = IslandVertexCentroidIsSharp(edge.CCWPolyEdge);
        bool cwSharp = IslandVertexCentroidIsSharp(edge.CWPolyEdge);
        // A collapse is tried only when all three checked vertices are sharp; if it succeeds
        // nothing else is done, and if it fails edgesToDouble stays empty and the chord path below
        // runs.
        if (centroidAtVertex && ccwSharp && cwSharp)
        {
          bool evalOk;
          DoubleCollapse(edge, false, out evalOk);
          if (evalOk)
          {
            return;
          }
        }
        else
        {
          double checkAngle = ComputeRadialAngle(edge);
          double checkAngleNext = ComputeRadialAngle(edge.CCWPolyEdge);
          bool success = edgesToDouble.Add(edge);
          {
            // A neighbour and its radial join the set only when its radial angle is under 60, it
            // is manifold and its vertex is not sharp.
            if (checkAngle < 60)
            {
              IwPolyEdge oppEdge = edge.CWPolyEdge;
              if (oppEdge.IsManifold() && !cwSharp)
              {
                bool success2 = edgesToDouble.Add(oppEdge);
                bool success4 = edgesToDouble.Add(oppEdge.Radial);
              }
            }
            if (checkAngleNext < 60)
            {
              IwPolyEdge oppEdgeNext = edge.CCWPolyEdge;
              if (oppEdgeNext.IsManifold() && !ccwSharp)
              {
                bool success3 = edgesToDouble.Add(oppEdgeNext);
                bool success4 = edgesToDouble.Add(oppEdgeNext.Radial);
              }
            }

          }

        }
      }
      // More than one entry means at least one neighbour joined edge, so a double split is used
      // instead of a single subdivide.
      if (edgesToDouble.Count > 1)
      {
        DoubleSplitAndDropEdge(edge, 0);
      }
      else
      {
        double chordHeightTolerance = Maximum3DEdgeLength/10;
        if (Mesh.DoesSegmentSatisfyChordHeight(edge.StartPoint, edge.EndPoint, chordHeightTolerance))
        {
          HashSet<IwPolyEdge> edgesToDouble1 = new HashSet<IwPolyEdge>();
          bool success = edgesToDouble1.Add(edge);
          int edgeAge = Math.Max(edge.StartVertex.GetAge(), edge.EndVertex.GetAge());
          // The CCW neighbour is read before subdivision, and its CW neighbour's start vertex is
          // registered afterwards.
          IwPolyEdge nextEdge = edge.CCWPolyEdge;
          IwPolyBrep.DoubleEdgeSubdivide(edgesToDouble1, resultFaces, false);
          if (edge.CCWPolyEdge.Radial != null)
          {
            // The new middle edge is reached across the CCW neighbour's radial, and the opposite
            // one two steps further across its radial; both are snapped by closest point.
            IwPolyEdge edgeD = edge.CCWPolyEdge.Radial.CCWPolyEdge;
            DropEdgeToMeshUsingClosestPoint(edgeD);
            IwPolyEdge edgeE = edgeD.CCWPolyEdge.CCWPolyEdge.Radial;
            if (edgeE != null)
            {
              DropEdgeToMeshUsingClosestPoint(edgeE);
            }

          }

          AddVertex(edge.EndVertex, edgeAge);
          AddVertex(nextEdge.CWPolyEdge.StartVertex, edgeAge);

        }

      }
    }

    /// <summary>
    /// Sums the turning angle, in degrees, at each interior ribbon point. Segments with squared
    /// length of 1e-24 or less are skipped, and fewer than three points give 0. For example, (0,0),
    /// (1,0), (1,1), (0,1) turns 90 twice, giving 180.
    /// </summary>
    private double ComputeTotalAngle(IwTArray<IwVector3d> ribbon)
    {
      double totalAngle = 0;
      for (int i = 2; i < ribbon.Size; i++)
      {
        IwVector3d v1 = ribbon[i - 1] - ribbon[i-2];
        IwVector3d v2 = ribbon[i] - ribbon[i - 1];
      
        if (v1.LengthSquared() > 1e-24)
        {
          if (v2.LengthSquared() > 1e-24)
          {
            double angle = v1.AngleBetweenInDegrees(v2);
            totalAngle += angle;
          }
        }
      }
      return totalAngle;
    }

    /// <summary>
    /// Finds the point at fraction value of the polyline's arc length and snaps it to the mesh when
    /// the closest-point query hits. For example, points at 0, 4 and 10 on a line with value 0.6
    /// give a target of 6; the first segment reaches only 4, so the point lies 2 into the second
    /// segment, at 6.
    /// </summary>
    private IwVector3d ComputeInteriorPoint(double value, IwTArray<IwVector3d> pointArray)
    {
      double distance = 0;
      for (int i = 1; i < pointArray.Size; i++)
      {
        distance += pointArray[i - 1].DistanceBetween(pointArray[i]);
      }
      double checkDistance = value*distance;
      IwVector3d resultPoint = IwVector3d.Zero;
      double checkDistanceSoFar = 0;
      for (int i = 1; i < pointArray.Size; i++)
      {
        IwVector3d v = pointArray[i - 1];
        double distanceTo = v.DistanceBetween(pointArray[i]);
        // The first segment whose end reaches the target contains the point; the remainder is
        // measured along that segment's unit direction.
        if ((distanceTo + checkDistanceSoFar) >= checkDistance)
        {
          double extraDistance = checkDistance - checkDistanceSoFar;
          IwVector3d directionVector = pointArray[i] - pointArray[i - 1];
          directionVector.Unitize();
          resultPoint = pointArray[i - 1] + extraDistance * directionVector;
          break;

        }
        else
        {
          checkDistanceSoFar += distanceTo;
        }
      }
      bool hit;
      IwVector3d closestPoint;
      // If no segment was reached, for instance with fewer than two points, the zero vector is
      // what gets snapped here.
      Mesh.ClosestPoint(resultPoint, 1e-12, out hit, out closestPoint);
      if (hit)
      {
        return closestPoint;
      }
      return resultPoint;
    }



    /// <summary>
    /// Paves one row of the shape and then cleans up a face left with two or fewer edges. Two edges
    /// are squeezed, zero edges delete the face, and one edge deletes the face and sews the brep.
    /// Each of these clears shape.PolyFace and sets coin; a PaveRow failure is returned unchanged.
    /// </summary>
    private IwStatus IsPaveableState(IwPavingRow row, IwPavingShape shape, out bool coin,
      IwTArray<IwPolyFace> resultFaces)
    {
      coin = false;
      resultFaces.ReSet();
      var initialSize = quadFaces.Size;
      IwStatus success = PaveRow(shape, row, out coin);
      if (success != IwStatus.Success)
      {
        return success;
      }
      var newFaces = new IwTArray<IwPolyFace>();
      newFaces.Add(shape.PolyFace);
      if (shape.PolyFace.GetNumberOfPolyEdges() <= 2)
      {
        if (shape.PolyFace.GetNumberOfPolyEdges() == 2)
        {
          IwPolyEdge edge1;
          IwPolyEdge edge2;
          IwPolyEdge edge3;
          IwPolyEdge edge4;
          bool updated;
          PolyBrep.SqueezeFaceIfDegenerate(shape.PolyFace, PolyBrep.Tolerance, out updated,
            out edge1, out edge2, out edge3, out edge4);
          shape.PolyFace = null;
          coin = true;
        }
        else if (shape.PolyFace.GetNumberOfPolyEdges() == 0)
        {
          PolyBrep.DeletePolyFace(shape.PolyFace, false, true, true);
          shape.PolyFace = null;
          coin = true;
        }
        else
        {
          // The count is read before deletion because the sew afterwards depends on it.
          var edgeCount = shape.PolyFace.GetNumberOfPolyEdges();
          PolyBrep.DeletePolyFace(shape.PolyFace, false, true, true);
          shape.PolyFace = null;
          coin = true;
          if (edgeCount == 1)
          {
            int edgesSewn;
            int laminaRemaining;
            // After a one-edge face is removed, the brep is sewn at its own tolerance to close the
            // opening.
            PolyBrep.Sew(PolyBrep.Tolerance, true, true, true, out edgesSewn,
              out laminaRemaining, false, false, null, true);
          }
        }
      }
      return IwStatus.Success;
    }

    /// <summary>
    /// Paves rows chosen at CurrentPaveLevel until none remain. It stops early with
    /// hasRemainingWork set when a paving step consumed the face, and returns any failure status.
    /// didSomething is true on every path.
    /// </summary>
    private IwStatus IsPaveableState(IwPavingShape leftoverShape, out bool didSomething,
      out bool hasRemainingWork)
    {
      hasRemainingWork = false;
      didSomething = true;
      var localNewFaces = new IwTArray<IwPolyFace>();
      var row =
        leftoverShape.ChooseRowToPave(CurrentPaveLevel);
      while (row != null)
      {

        bool nowCoincide;
        IwStatus success = IsPaveableState(row, leftoverShape, out nowCoincide, localNewFaces);
        if (success != IwStatus.Success)
        {
          return success;
        }
        if (nowCoincide)
        {
          hasRemainingWork = true;
          return IwStatus.Success;
        }
        row = leftoverShape.ChooseRowToPave(CurrentPaveLevel);
      }
      return IwStatus.Success;
    }

 

    /// <summary>
    /// Computes the counter-clockwise angle from the check direction to the hit point about the vertex normal.
    /// </summary>
    /// <param name="edge">The edge.</param>
    /// <param name="checkDirection">The check direction.</param>
    /// <param name="hitPoint">The hit point.</param>
    /// <returns></returns>
    internal double AccumulateDistance(IwPolyEdge edge, IwVector3d checkDirection,
      IwVector3d hitPoint)
    {

      IwPolyEdge thisEdge = edge;
      IwPolyEdge nextEdge = edge.Radial;
      IwPolyEdge prevEdge = thisEdge.CWPolyEdge.Radial;
      IwVector3d normal = ComputeAxialVertexNormal(edge);
      IwVector3d checkDirectionN = checkDirection.ProjectToPlane(normal);
      IwVector3d hitPointN = hitPoint.ProjectToPlane(normal);
      if (normal.IsZeroVector() || checkDirectionN.IsZeroVector()
        || hitPointN.IsZeroVector())
      {
        IwAssert.Message(MyResources.GetString(47552));
        return 180;
      }
      return normal.CCWPositiveAngleBetweenInDegrees(checkDirectionN, hitPointN);
    }

    /// <summary>
    /// Computes the vertex normal from the edge and its counter-clockwise neighbour.
    /// </summary>
    /// <param name="edge">The edge.</param>
    /// <returns></returns>
    internal IwVector3d ComputeAxialVertexNormal(IwPolyEdge edge)
    {
      // Normals at edge's start and its CCW neighbour's start; each flag is true when no normal
      // was found there. If both are missing, it reports and throws; if one is missing, the other
      // is used.
      bool resolved1, resolved2;
      IwVector3d normal1 = ComputeAxialVertexSphereNormal(edge, out resolved1);
      IwVector3d normal2 = ComputeAxialVertexSphereNormal(edge.CCWPolyEdge, out resolved2);
      if (resolved1 && resolved2)
      {
        IwAssert.Message(MyResources.GetString(48696));
        IwAssert.Throw(IwThrowExceptions.ComputationError);
      }
      IwVector3d finalNormal = IwVector3d.Zero;
      if (resolved1)
      {
        finalNormal = normal2;
      }
      else if (resolved2)
      {
        finalNormal = normal1;
      }
      else
      {
        // When both exist they are summed and unitized, so two perpendicular unit normals give
        // their 45-degree bisector.
        finalNormal = normal1 + normal2;
      }
      finalNormal.Unitize();
      return finalNormal;
    }

    /// <summary>
    /// Computes the vertex normal from the processed quad faces around the start vertex.
    /// </summary>
    /// <param name="edge">The edge.</param>
    /// <param name="nullNormalBool1">if set to <c>true</c> no normal could be found.</param>
    /// <returns></returns>
    internal IwVector3d ComputeAxialVertexFaceNormal(IwPolyEdge edge,
      out bool nullNormalBool1)
    {

      // Averages normals over the edges that start at edge's start vertex and whose faces are
      // processed quads. Each contributes the product of its unit CCW vector and its CW
      // neighbour's unit CW vector, flipped to agree with the face normal; it contributes the face
      // normal itself when those vectors are degenerate.
      IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
      edge.StartVertex.GetStartingPolyEdges(edges);
      bool found = false;
      IwVector3d normal = IwVector3d.Zero;
      foreach (var e in edges)
      {
        if (IsFaceProcessedQuad(e.PolyFace))
        {
          var n = e.PolyFace.GetNormal(true);
          var cc = e.CCWVector;
          var cw = e.CWPolyEdge.CWVector;
          bool isCCW = false;
          if (cc.LengthSquared() > 1e-24)
          {
            if (cw.LengthSquared() > 1e-24)
            {

              {
                cc.Unitize();
                cw.Unitize();
                var tnormal = (cc) * cw;
                if (tnormal.LengthSquared() > 1e-24)
                {

                  {
                    tnormal.Unitize();
                    // Flipping keeps every contribution on the face-normal side, so opposite
                    // orientations do not cancel.
                    if (tnormal.Dot(n) < 0)
                    {
                      tnormal = -tnormal;
                    }
                    normal = normal + tnormal;
                    found = true;
                    isCCW = true;
                  }
                }
              }
            }
          }
          if (!isCCW)
          {
            if (n.LengthSquared() > 1e-24)
            {
              normal += n;
            }
          }
        }
      }
      // found is set only by the product branch, so if only face normals were added the result is
      // still reported as missing; a sum that cancels to near zero is also reported as missing.
      if (found)
      {
        if (normal.LengthSquared() < 1e-24)
        {
          nullNormalBool1 = true;

          return IwVector3d.Zero;
        }
        normal.Unitize();
        nullNormalBool1 = false;

        return normal;
      }
      nullNormalBool1 = true;

      return IwVector3d.Zero;
    }

    /// <summary>
    /// Computes the vertex normal, falling back to the mesh normal at the closest point.
    /// </summary>
    /// <param name="edge">The edge.</param>
    /// <param name="nullNormalBool1">if set to <c>true</c> no normal could be found.</param>
    /// <returns></returns>
    internal IwVector3d ComputeAxialVertexSphereNormal(IwPolyEdge edge,
      out bool nullNormalBool1)
    {
      // The face-based normal is preferred. Otherwise the mesh normal at the closest point to the
      // start is used, checked against the face normal at the CW neighbour when the edge two CW
      // steps back is manifold, and otherwise against the mesh normal a quarter of the way along
      // the edge.
      IwVector3d n = ComputeAxialVertexFaceNormal(edge, out nullNormalBool1);
      if (!nullNormalBool1)
      {
        return n;
      }
      nullNormalBool1 = false;
      IwVector3d normaln,
        pointp;
      if (CanDropPointOnMeshUsingClosestPoint(edge.StartPoint, out pointp, out normaln))
      {

        {
          bool check;
          if (edge.CWPolyEdge.CWPolyEdge.IsManifold())
          {
            IwVector3d norm = ComputeAxialVertexFaceNormal(edge.CWPolyEdge, out check);
            if (!check)
            {
              // The mesh normal is accepted when it lies within 30 degrees of the neighbouring
              // face normal.
              if (norm.AngleBetweenInDegrees(normaln) < 30)
              {
                return normaln;
              }
            }
          }
          var newPoint = edge.Evaluate(0.25);
          IwVector3d alsoNormal,
            alsoP;
          if (CanDropPointOnMeshUsingClosestPoint(newPoint, out alsoP, out alsoNormal))
          {

            {
              // If the quarter-point normal disagrees by 30 degrees or more, the quarter-point
              // normal is returned; if the quarter point misses the mesh, the start-point normal
              // is kept.
              if (alsoNormal.AngleBetweenInDegrees(normaln) < 30)
              {
                return normaln;
              }
            }
            return alsoNormal;
          }
          return normaln;
        }
      }

      // If the start cannot be dropped on the mesh, this reports a message and returns zero with
      // the flag set.
      IwAssert.Message(MyResources.GetString(48747));
      nullNormalBool1 = true;

      return IwVector3d.Zero;
    }



    #endregion
  }
}

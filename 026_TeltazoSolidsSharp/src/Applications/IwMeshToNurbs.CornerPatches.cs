/*
 * Fits small NURBS patches around mesh corner vertices and decides which mesh vertices become
 * B-rep vertices. Both CreateVertexCornerPatch overloads gather samples from the ring of faces at
 * a corner. When the valence is not 4, they also take up to two outer rings, reached through each
 * edge's radial partner. Every collected half-edge gives its start vertex as a point with a
 * normal, and IwSurfaceFitting fits a surface to them. A null or failed fit gives null.
 */
using Teltazo.SolidsSharp.Construction;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Applications
{
  public partial class IwMeshToNurbs : IwAObject
  {
    #region Members (private)
    #endregion
    #region Constructor(s), copy, and Dispose
    #endregion
    #region Evaluation
    #endregion
    #region Methods that may be static but can be dependent on global settings
    #endregion
    #region Methods (virtual)
    #endregion
    #region Methods (public)
    internal bool WillBeBrepVertex(IwPolyVertex vertex)
    {
      IwTArray<IwPolyEdge> cwEdges = new IwTArray<IwPolyEdge>();
      vertex.GetStartingPolyEdges(cwEdges);
      // Any vertex where more than two edges start, or where none start, is always a B-rep vertex.
      if (cwEdges.Size > 2)
        return true;
      if (cwEdges.Size == 0)
        return true;
      // With exactly two edges, any lamina edge among them keeps the vertex off the B-rep: one
      // lamina and one not, or both lamina, both return false.
      if ((cwEdges.Size == 2) && (cwEdges[0].IsLamina() != cwEdges[1].IsLamina()))
        return false;
      if ((cwEdges.Size == 2) && cwEdges[0].IsLamina() && cwEdges[1].IsLamina())
        return false;

      // Reached with one starting edge or with two non-lamina ones, and only the first edge and
      // its CW neighbor are measured. For example, with MaxEdgeAngleDeg at 30, an angle of 50
      // makes a B-rep vertex and 20 does not.
      double edgeAngle = ComputeEdgesAngleRelativeToSurface(cwEdges[0].CWPolyEdge, cwEdges[0]);
      if (edgeAngle > MaxEdgeAngleDeg)
        return true;
      return false;
    }

    /// <summary>
    /// Static variant: every edge counts as smooth when the rings grow, and normals come from the
    /// vertex average normal. Points are moved into a scaled frame for fitting, and the surface is
    /// mapped back afterwards.
    /// </summary>
    internal static IwSurface CreateVertexCornerPatch(IwPolyVertex cornerVertex, bool useCornerVertex)
    {
      IwTArray<IwPolyFace> connectedFaces = new IwTArray<IwPolyFace>();
      cornerVertex.GetPolyFaces(connectedFaces);
      IwTArray<IwPolyEdge> connectedEdges = new IwTArray<IwPolyEdge>();
      IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
      IwTArray<IwPolyFace> facesLevel1 = new IwTArray<IwPolyFace>();
      IwTArray<IwPolyFace> facesLevel2 = new IwTArray<IwPolyFace>();
      IwVector3d normal = new IwVector3d(0, 0, 0);

      int startVertexValence = cornerVertex.ComputeValence();
      foreach (IwPolyFace face in connectedFaces)
      {
        face.GetPolyEdges(connectedEdges);
        foreach (IwPolyEdge edge in connectedEdges)
        {
          // Half-edges starting at the corner are skipped, so the corner is sampled only if
          // useCornerVertex appends an edge below. A vertex that starts several collected
          // half-edges is sampled once per half-edge.
          if (edge.StartVertex == cornerVertex)
            continue;
          edges.AddUnique(edge);
          const bool isSmooth = true;
          // The face across the edge joins facesLevel1 unless it is already in the first ring; an
          // edge without a radial partner adds no neighbor.
          IwPolyEdge radialEdge = edge.Radial;
          if (radialEdge == null)
            continue;
          if (isSmooth)
          {
            IwPolyFace radialFace = radialEdge.PolyFace;

            if (connectedFaces.DoesContainElement(radialFace) == false)
              facesLevel1.AddUnique(radialFace);
          }
        }
      }

      // Corners of valence 4 use only the first ring. Any other valence adds two more rings, and
      // each ring excludes faces already in an inner one.
      if (startVertexValence < 4 || startVertexValence > 4)
      {
        foreach (IwPolyFace face in facesLevel1)
        {
          face.GetPolyEdges(connectedEdges);
          foreach (IwPolyEdge edge in connectedEdges)
          {
            if (edge.StartVertex == cornerVertex)
              continue;
            edges.AddUnique(edge);
            const bool isSmooth = true;
            IwPolyEdge radialEdge = edge.Radial;
            if (radialEdge == null)
              continue;
            if (isSmooth)
            {
              IwPolyFace radialFace = radialEdge.PolyFace;

              if ((connectedFaces.DoesContainElement(radialFace) == false) &&
                (facesLevel1.DoesContainElement(radialFace) == false))
                facesLevel2.AddUnique(radialFace);
            }
          }
        }

        // The outermost ring only contributes its edges and does not grow further.
        foreach (IwPolyFace face in facesLevel2)
        {
          face.GetPolyEdges(connectedEdges);
          foreach (IwPolyEdge edge in connectedEdges)
          {
            if (edge.StartVertex == cornerVertex)
              continue;
            edges.AddUnique(edge);
          }
        }
      }

      IwTArray<IwVector3d> points = new IwTArray<IwVector3d>();
      IwTArray<IwVector3d> vertexNormals = new IwTArray<IwVector3d>();

      if (useCornerVertex == true)
        edges.Add(cornerVertex.FirstPolyEdge);

      foreach (IwPolyEdge edge in edges)
      {
        points.Add(edge.StartVertex.Point);
        vertexNormals.Add(edge.StartVertex.ComputeAverageNormal(false));
      }

      IwExtent3d box = new IwExtent3d();
      box.Init();

      foreach (IwVector3d cpoint in points)
      {
        box.AddPoint3d(cpoint);
      }
      // Samples are scaled so the box diagonal becomes 100, then shifted so the box center lies at
      // the origin. For example, a diagonal of 2 with center (1,1,1) gives scaleFactor 50 and
      // position (50,50,50), and a point at (2,1,1) ends at (50,0,0).
      double maxLen = box.DiagonalVector.Length();
      double scaleFactor = 100 / maxLen;
      IwVector3d scaleVec = new IwVector3d(scaleFactor, scaleFactor, scaleFactor);
      IwVector3d scaleVecInv = new IwVector3d(1 / scaleFactor, 1 / scaleFactor, 1 / scaleFactor);

      IwVector3d position = box.Evaluate(0.5, 0.5, 0.5);
      position *= scaleFactor;



      IwAxis2Placement negMat = new IwAxis2Placement(-position);
      // posMat holds the unscaled box center, (1,1,1) in the example above. It is applied with the
      // inverse scale after fitting to return the surface to mesh coordinates.
      IwAxis2Placement posMat = new IwAxis2Placement(position / scaleFactor);
      IwAxis2Placement identMat = new IwAxis2Placement(new IwVector3d(0, 0, 0));
      IwVector3d scale1 = new IwVector3d(1, 1, 1);


      // Only the points are transformed; a uniform scale and shift leave normal directions
      // unchanged.
      for (int i = 0; i < points.Size; i++)
      {
        IwVector3d cpoint = points[i];
        cpoint.x *= scaleFactor;
        cpoint.y *= scaleFactor;
        cpoint.z *= scaleFactor;
        IwVector3d newpoint = negMat.TransformPoint(cpoint);
        points[i] = newpoint;

      }

      IwSurface result = null;

      double sTol = 0.001;
      bool fitFailed;
      result = IwSurfaceFitting.CreateFittedSurfaceFromPointsAndNormals(points, vertexNormals, 6, 0.1, sTol, 0.01, 1.0, true, true, out fitFailed);
      if (result == null)
      {
        return null;
      }
      // A surface flagged fitFailed is disposed before null is returned, since it is never handed
      // out.
      if (fitFailed)
      {
        result.Dispose();
        return null;
      }
      result.Transform(posMat, scaleVecInv);
      return result;
    }

    /// <summary>
    /// Instance variant starting from a half-edge at the corner. T-vertices get no patch, only
    /// smooth edges let the rings grow, and normals come from each edge's startVertexNormal.
    /// Samples are not rescaled, and the fit tolerance is ten times BrepGeometryTolerance.
    /// </summary>
    internal IwSurface CreateVertexCornerPatch(IwPolyEdge edgeAtCorner, bool useCornerVertex = false)
    {
        IwTArray<IwPolyFace> connectedFaces = new IwTArray<IwPolyFace>();
      IwPolyVertex cornerVertex = edgeAtCorner.StartVertex;
      if (cornerVertex.Attr().isTVertex)
        return null;

      cornerVertex.GetPolyFaces(connectedFaces);
      IwTArray<IwPolyEdge> connectedEdges = new IwTArray<IwPolyEdge>();
      IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
      IwTArray<IwPolyFace> facesLevel1 = new IwTArray<IwPolyFace>();
      IwTArray<IwPolyFace> facesLevel2 = new IwTArray<IwPolyFace>();
      IwVector3d normal = new IwVector3d(0, 0, 0);

      int startVertexValence = edgeAtCorner.GetStartVertexValence();
      foreach (IwPolyFace face in connectedFaces)
      {
        face.GetPolyEdges(connectedEdges);
        foreach (IwPolyEdge edge in connectedEdges)
        {
          if (edge.StartVertex == cornerVertex)
            continue;
          edges.AddUnique(edge);
          // normal sums the first-ring start normals and serves only as the reference direction
          // for the 45-degree filter below.
          bool isSmooth = edge.Attr().IsSmooth;
          normal += edge.Attr().startVertexNormal;
          IwPolyEdge radialEdge = edge.Radial;
          if (radialEdge == null)
            continue;
          // Only smooth edges lead to a neighboring face, so the rings stop at sharp edges.
          if (isSmooth)
          {
            IwPolyFace radialFace = radialEdge.PolyFace;

            if (connectedFaces.DoesContainElement(radialFace) == false)
              facesLevel1.AddUnique(radialFace);
          }
        }
      }

      if (startVertexValence < 4 || startVertexValence > 4)
      {
        foreach (IwPolyFace face in facesLevel1)
        {
          face.GetPolyEdges(connectedEdges);
          foreach (IwPolyEdge edge in connectedEdges)
          {
            if (edge.StartVertex == cornerVertex)
              continue;
            edges.AddUnique(edge);
            bool isSmooth = edge.Attr().IsSmooth;
            IwPolyEdge radialEdge = edge.Radial;
            if (radialEdge == null)
              continue;
            if (isSmooth)
            {
              IwPolyFace radialFace = radialEdge.PolyFace;

              if ((connectedFaces.DoesContainElement(radialFace) == false) &&
                (facesLevel1.DoesContainElement(radialFace) == false))
                facesLevel2.AddUnique(radialFace);
            }
          }
        }

        foreach (IwPolyFace face in facesLevel2)
        {
          face.GetPolyEdges(connectedEdges);
          foreach (IwPolyEdge edge in connectedEdges)
          {
            if (edge.StartVertex == cornerVertex)
              continue;
            edges.AddUnique(edge);
          }
        }
      }

      IwTArray<IwVector3d> points = new IwTArray<IwVector3d>();
      IwTArray<IwVector3d> vertexNormals = new IwTArray<IwVector3d>();

      if (useCornerVertex == true)
        edges.Add(edgeAtCorner);

      // Each sample is added and then removed again if its normal lies more than 45 degrees from
      // the summed normal: a normal at 60 degrees is dropped, one at 30 is kept.
      foreach (IwPolyEdge edge in edges)
      {
        points.Add(edge.StartVertex.Point);
        vertexNormals.Add(edge.Attr().startVertexNormal);
        IwVector3d vec = new IwVector3d(vertexNormals.LastElement);
        double ang = normal.AngleBetweenInDegrees(vec);
        if (ang > 45)
        {
          points.RemoveLast();
          vertexNormals.RemoveLast();
        }
      }

      IwSurface result = null;

      double sTol = BrepGeometryTolerance * 10;
      bool fitFailed;
      result = IwSurfaceFitting.CreateFittedSurfaceFromPointsAndNormals(points, vertexNormals, 6, 0.1, sTol, 0.01, 1.0, true, true, out fitFailed);
      if (result == null)
      {
        return null;
      }
      if (fitFailed)
      {
        result.Dispose();
        return null;
      }
      return result;
    }
    #endregion

  }
}

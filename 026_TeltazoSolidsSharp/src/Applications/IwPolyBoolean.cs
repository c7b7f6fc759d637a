/*
 * Computes a boolean of two polygonal breps one shell pair at a time, using the tolerances stored
 * by the constructor. DoBoolean splits both operands into shells and skips pairs whose bounding
 * boxes are disjoint. For each remaining pair, ShouldDoRegularBoolean looks for near-coincident
 * faces via CheckForNearCoincidentFaces. With none, an IwPolyMerge runs; otherwise an
 * IwPolyCoincidentMerge runs with the coincident tolerance. The faces left in the first operand's
 * shells are then moved into one new brep, which is returned.
 */
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Core;
using System.Collections.Generic;
using System.Text.Json;
using System.Runtime.CompilerServices;
using Teltazo.SolidsSharp.Performance;

namespace Teltazo.SolidsSharp.Applications
{
  internal class IwPolyBoolean 
  {
    #region Constructor(s)
    // ---------------------------------------------------------------
    internal IwPolyBoolean(IwPolyBrep brep1, IwPolyBrep brep2, double tolerance, double angTol = 20* IwMath.PI_OVER_180, double coincidentTol = 2)
    {
      m_brep1 = brep1;
      m_brep2 = brep2;
      m_tol = tolerance;
      m_angTol = angTol;
      m_coinTol = coincidentTol;
    }
    // ---------------------------------------------------------------

    #endregion

    private void SplitUpPolyBrep(IwPolyBrep brep, out IwTArray<IwPolyBrep> rShellBreps)
    {
      rShellBreps = new IwTArray<IwPolyBrep>();
      //Split the brep into pieces where each piece corresponds with shell
      IwPolyBrep.ExtractShellsFromBrep(brep, rShellBreps);
    }

    /// <summary>
    /// Returns the smaller of the distances from the box's min and max corners to the object. The
    /// distance to a face uses its plane, and the distance to an edge uses the line through it. An
    /// object that is neither a face nor an edge is handled as a vertex.
    /// </summary>
    private double FindShorterDistance(object obj, IwExtent3d bbox)
    {
      var bmin = bbox.Min;
      var bmax = bbox.Max;

      var face = obj as IwPolyFace;
      var edge = obj as IwPolyEdge;
      var pv   = obj as IwPolyVertex;

      if (face != null)
      {
        var normal = face.GetNormal();
        var facePt = face.GetPoint();

        // Project min/max onto plane
        var projMin = bmin.ProjectPointToPlane(facePt, normal);
        var projMax = bmax.ProjectPointToPlane(facePt, normal);

        // Each corner's distance to its own projection is that corner's distance to the face
        // plane.
        var distMin = (projMin - bmin).Length();
        var distMax = (projMax - bmax).Length();

        return (distMin < distMax) ? distMin : distMax;
      }
      else if (edge != null)
      {
        var lineDir   = edge.EndPoint - edge.StartPoint;
        var linePoint = edge.StartPoint;

        // t is measured along the start-to-end vector, so t = 0 is the start point and t = 1 is
        // the end point.
        IwGeometryUtilities.LineClosestPoint(linePoint, lineDir, bmin, out var t1);
        var ptMin = linePoint + lineDir * t1;
        var dist1 = (ptMin - bmin).Length();

        IwGeometryUtilities.LineClosestPoint(linePoint, lineDir, bmax, out var t2);
        var ptMax = linePoint + lineDir * t2;
        var dist2 = (ptMax - bmax).Length();

        return (dist1 < dist2) ? dist1 : dist2;
      }
      else
      {
        var dist1 = bmin.DistanceBetween(pv.Point);
        var dist2 = bmax.DistanceBetween(pv.Point);

        return (dist1 < dist2) ? dist1 : dist2;
      }
    }

    private bool ShouldDoRegularBoolean(IwPolyBrep b1, IwPolyBrep b2, double ratioTol = 0.15)
    {
      var b1pvertices = new IwTArray<IwPolyVertex>();
      b1.GetPolyVertices(b1pvertices);

      var b1Faces = new IwTArray<IwPolyFace>();
      b1.GetPolyFaces(b1Faces);

      var b2Faces = new IwTArray<IwPolyFace>();
      b2.GetPolyFaces(b2Faces);

      // Set up brep surface tree for fast vertex checks against other polyBrep.
      var objTree = ((IwBrepCache)IwCacheMgr.GetOrCreateObjectCache(IwObjectCacheType.Brep, b2)).SurfaceTree;
      var objectList = new IwTArray<IwAObject>();
      IwExtent3d bbox = new IwExtent3d();

      int count = 0;

      // Each box holds a single vertex, so min and max coincide and FindShorterDistance gives that
      // vertex's distance to each nearby object of b2.
      foreach (var pv in b1pvertices)
      {
        bbox.Init();
        bbox.AddPoint3d(pv.Point);

        // Find object close by using SurfaceTree to b2
        objTree.GetObjectsInBox(bbox, objectList);

        foreach (var obj in objectList)
        {
          var shorterDist = FindShorterDistance(obj, bbox);

          // With the default m_coinTol of 2, a vertex counts when some nearby object lies within 3
          // units of it.
          if(shorterDist < 1.5 * m_coinTol)
          {
            count++;
            // Stops at the first close object, so each vertex adds at most one to the count.
            break;
          }
        }
      }

      // The answer depends only on this map: any near-coincident face pair sends the shell pair to
      // the coincident merge instead.
      CheckForNearCoincidentFaces(b1, b2, out var nearCoincidentFaceMap, 2);

      if (nearCoincidentFaceMap.Count > 0)
        return false;

      return true;
    }

    internal void CheckForNearCoincidentFaces(IwPolyBrep b1, IwPolyBrep b2, out Dictionary<IwPolyFace, IwPolyFace> nearCoincidentFaceMap, double distTol = 2)
    {
      // Use the size of these shells edges to set the distance tolerance.
      var edges = new IwTArray<IwPolyEdge>();
      var edges2 = new IwTArray<IwPolyEdge>();
      b1.GetPolyEdges(edges);
      b2.GetPolyEdges(edges2);
      edges.Append(edges2);
      double avgLen = 0;

      // The tolerance becomes a ratio of the average edge length of both breps. For an average
      // edge length of 10, distTol ends up as 2.
      distTol = 0.2;

      foreach (var edge in edges)
      {
        avgLen += edge.Length();
      }
      // With no edges this is 0/0, giving NaN, and every later dist < distTol test is then false.
      avgLen /= edges.Size;
      distTol *= avgLen;

      nearCoincidentFaceMap = new Dictionary<IwPolyFace, IwPolyFace>();

      // Set up brep surface tree for fast face checks against other polyBrep.
      var objTree = ((IwBrepCache)IwCacheMgr.GetOrCreateObjectCache(IwObjectCacheType.Brep, b2)).SurfaceTree;
      var objectList = new IwTArray<IwAObject>();
      double minDist = 1.7976931348623158e+307;

      IwExtent3d bbox = new IwExtent3d();
      var b1Faces = new IwTArray<IwPolyFace>();
      b1.GetPolyFaces(b1Faces);

      // Only faces of b2 whose boxes overlap the current b1 face's box are tested against it.
      foreach (var face in b1Faces)
      {
        face.CalculateBoundingBox(ref bbox);
        objTree.GetObjectsInBox(bbox, objectList);

        foreach (var obj in objectList)
        {
          if (!(obj is IwPolyFace))
            continue;

          var otherFace = (IwPolyFace)obj;
          IwExtent3d otherBbox = new IwExtent3d();
          otherFace.CalculateBoundingBox(ref otherBbox);

          // Face positions are compared through the parametric middle of their bounding boxes, not
          // through the face geometry itself.
          var pt1 = bbox.Evaluate(0.5, 0.5, 0.5);
          var pt2 = otherBbox.Evaluate(0.5, 0.5, 0.5);

          var norm1 = face.GetNormal();
          var norm2 = otherFace.GetNormal();

          var dist = (pt1 - pt2).Length();

          if (dist < minDist)
          {
            minDist = dist;
          }

          // A pair matches when the centres are closer than distTol and the normals differ by less
          // than 20 degrees.
          if (dist < distTol && norm1.AngleBetweenInDegrees(norm2) < 20)
          {
            nearCoincidentFaceMap.Add(face, otherFace);
            // Each b1 face is mapped to the first b2 face that matches, so it appears at most once
            // as a key.
            break;
          }
        }
      }
    }

    internal IwPolyBrep DoBoolean(Teltazo.BrepOperations.Operation operation)
    {
      SplitUpPolyBrep(m_brep1, out var b1ShellBreps);
      SplitUpPolyBrep(m_brep2, out var b2ShellBreps);

      foreach(var brepShell1 in b1ShellBreps)
      {
        var bbox1 = new IwExtent3d();
        brepShell1.CalculateBoundingBox(ref bbox1);

        foreach(var brepShell2 in b2ShellBreps)
        {
          var bbox2 = new IwExtent3d();
          brepShell2.CalculateBoundingBox(ref bbox2);

          // Shells whose boxes do not overlap cannot interact, so the pair is skipped.
          if (bbox1.AreDisjoint(bbox2))
            continue;

          if(ShouldDoRegularBoolean(brepShell1, brepShell2))
          {
            // The regular merge uses a fixed 20 degree angle, not the angTol stored by the
            // constructor.
            var boolOp = new IwPolyMerge(brepShell1, brepShell2, m_tol, 20 * IwMath.PI_OVER_180);

            if (operation == Teltazo.BrepOperations.Operation.Diff)
              boolOp.ExecuteBoolean(IwPolyBooleanOperationType.Difference, out _, hasDisjointTouchingParts: true);
          }
          else
          {
            // Try a coincident boolean using the coincident tolerance.
            var twister = new Teltazo.BrepOperations.IwPolyCoincidentMerge(brepShell1, brepShell2, operation, m_coinTol);

            twister.ExecuteCoincidentBoolean();
          }
        }
      }

      var mergedBrep = new IwPolyBrep(1e-12);

      // Only the first operand's shells are gathered, so the result is whatever those shells hold
      // after the merges.
      foreach (var brepShell in b1ShellBreps)
      {
        var faces = new IwTArray<IwPolyFace>();
        brepShell.GetPolyFaces(faces);

        brepShell.MoveFaces(faces, mergedBrep);
      }

      return mergedBrep;
    }

    #region Private Variables
    // ---------------------------------------------------------------
    private IwPolyBrep? m_brep1;
    private IwPolyBrep? m_brep2;
    private double m_tol;
    private double m_angTol;
    private double m_coinTol; // tolerance multipler for near coincident faces.
    // ---------------------------------------------------------------
    #endregion
  }
}

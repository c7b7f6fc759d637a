/*
 * Runs a polygon boolean between two poly breps. DoBoolean splits each brep into shells and tests
 * every local/partner shell pair whose bounding boxes overlap. It sends each such pair either to
 * IwPolyMerge or to IwPolyCoincidentMerge, depending on the AreCoincident test. Then it gathers
 * the faces of the local shells into a new output brep. AreCoincident bases its answer on
 * CheckForNearCoincidentFaces, which pairs faces whose bounding-box centres lie close and whose
 * normals nearly agree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Core;
using Teltazo.BrepOperations;
using Teltazo.SolidsSharp.Performance;


namespace Teltazo.SolidsApplications
{
  /// <summary>
  /// polygon based boolean operation between two PolyBreps.
  /// </summary>
  public class IwPolyBoolean
  {

    #region private data
    private IwPolyBrep m_localPolyBrep;
    private IwPolyBrep m_partnerPolyBrep;
    private double m_tolerance;

    private double m_angTol;
    private double m_coincidentTol;
    #endregion //private data



    #region public methods

    /// <summary>
    /// The default angTol is 30 degrees in radians, about 0.5236. The default coincidentTol of 2.0
    /// makes the vertex proximity threshold in AreCoincident 3.0.
    /// </summary>
    public IwPolyBoolean(IwPolyBrep brep1, IwPolyBrep brep2, double tolerance, double angTol=30.0/180.0*Math.PI, double coincidentTol = 2.0)
    {
      m_localPolyBrep = brep1;
      m_partnerPolyBrep = brep2;
      m_tolerance = tolerance;
      m_angTol = angTol;
      m_coincidentTol = coincidentTol;
    }

   

    /// <summary>
    /// Wraps ExtractShellsFromBrep so callers always get a freshly allocated shell array.
    /// </summary>
    private void GetShellsFromBrep(IwPolyBrep brep, out IwTArray<IwPolyBrep> shells)
    {
      shells = new IwTArray<IwPolyBrep>();
      IwPolyBrep.ExtractShellsFromBrep(brep, shells);
    }

 /// <summary>
 /// Measures the box's min and max corners against a face plane, an edge line or a vertex point,
 /// and returns the smaller of the two distances.
 /// </summary>
 private double FindMinDist(Object obj, IwExtent3d box)
    {
      IwVector3d boxMin = box.Min;
      IwVector3d boxMax = box.Max;

      IwPolyFace polyFace = (IwPolyFace)(obj as IwPolyFace);
      IwPolyEdge polyEdge = (IwPolyEdge)(obj as IwPolyEdge);
      IwPolyVertex polyVert = (IwPolyVertex)(obj as IwPolyVertex);
      double len1, len2;
      IwVector3d pointInPlane;
      IwVector3d normal;
      IwVector3d d1, d2;
      IwVector3d vec1, vec2;
      if (polyFace != null)
      {
        normal = polyFace.GetNormal();
        pointInPlane = polyFace.GetPoint();
        // Projecting each corner onto the face's plane makes the length of corner-to-projection
        // that corner's distance from the plane.
        IwVector3d t1 = boxMin.ProjectPointToPlane(pointInPlane, normal);
        IwVector3d t2 = boxMax.ProjectPointToPlane(pointInPlane, normal);

        vec1 = t1 - boxMin;
        vec2 = t2 - boxMax;
        len1 = vec1.Length();
        len2 = vec2.Length();
        if (len1 > len2)
        {
          return len2;
        }
        else
        {
          return len1;
        }
      }
      if (polyEdge != null)
      {
        IwVector3d vec = polyEdge.EndPoint - polyEdge.StartPoint;
        IwVector3d startpoint = polyEdge.StartPoint;
        double t;
        // Each corner's distance is measured to the point at parameter t along the edge direction,
        // as returned by LineClosestPoint.
        IwGeometryUtilities.LineClosestPoint(startpoint, vec, boxMin, out t);
        d1 = startpoint + (vec * t) - boxMin;
        len1 = d1.Length();


        IwGeometryUtilities.LineClosestPoint(startpoint, vec, boxMax, out t);
        d2 = startpoint + (vec * t) - boxMax;
        len2 = d2.Length();

        if (len1 > len2)
        {
          return len2;
        }
        else
        {
          return len1;
        }

      }
      // Any object that is neither a face nor an edge is treated as a vertex.
      len1 = boxMin.DistanceBetween(polyVert.Point);
      len2 = boxMax.DistanceBetween(polyVert.Point);
      if (len1 > len2)
      {
        return len2;
      }
      else
      {
        return len1;
      }


    }
    private bool AreCoincident(IwPolyBrep b1, IwPolyBrep b2, double proximityTol=0.15)
    {
      IwTArray<IwPolyVertex> b1Vertices = new IwTArray<IwPolyVertex>();
      b1.GetPolyVertices(b1Vertices);

      IwTArray<IwPolyFace> b1Faces = new IwTArray<IwPolyFace>();
      b1.GetPolyFaces(b1Faces);

      IwTArray<IwPolyFace> b2Faces = new IwTArray<IwPolyFace>();
      b2.GetPolyFaces(b2Faces);

      IwTree<IwAObject> partnerTree = ((IwBrepCache)IwCacheMgr.GetOrCreateObjectCache(IwObjectCacheType.BrepCache, b2)).SurfaceTree;
      IwTArray<IwAObject> objects = new IwTArray<IwAObject>();
      IwExtent3d box = new IwExtent3d();

      
        int obCount = 0;
        foreach (IwPolyVertex point in b1Vertices)
        {
            // The box is reset to the single vertex point, so Min and Max coincide and FindMinDist
            // reduces to the vertex's distance from each candidate.
            box.Init();
            box.AddPoint3d(point.Point);
            partnerTree.GetObjectsInBox(box, objects);
            foreach (object obj in objects)
            {
                //get distance between objects and vertex
                if (FindMinDist(obj, box) < 1.5 * m_coincidentTol)
                {
                    obCount++;
                    break;
                }
            }
        }

      Dictionary<IwPolyFace, IwPolyFace> nearCoincidentFaceMap;
      CheckForNearCoincidentFaces(b1, b2, out nearCoincidentFaceMap);
      // The result rests only on the face test: any near-coincident face pair yields false, and
      // none yields true.
      if (nearCoincidentFaceMap.Count > 0 )
      {
        return false;
      }
      return true;
    }

    /// <summary>
    /// Pairs each face of b1 with the first face of b2 found by the surface tree whose bounding-box
    /// centre lies within the tolerance and whose normal is within 20 degrees.
    /// </summary>
    public void CheckForNearCoincidentFaces(IwPolyBrep b1, IwPolyBrep b2, out Dictionary<IwPolyFace, IwPolyFace> nearCoincidentFaceMap, double distTol = 2.0)
    {
      IwTArray<IwPolyEdge> polyEdges1 = new IwTArray<IwPolyEdge>();
      IwTArray<IwPolyEdge> polyEdges2 = new IwTArray<IwPolyEdge>();

      b1.GetPolyEdges(polyEdges1);
      b2.GetPolyEdges(polyEdges2);
      // Edges of both breps are pooled, so the average length below covers both.
      int size1 = polyEdges1.Append(polyEdges2);
      double avgLen = 0.0;
      // The passed distTol is replaced here, so the tolerance is always 0.2 times the average edge
      // length; an average of 10 gives 2.0.
      distTol = .2;
      foreach (IwPolyEdge edge in polyEdges1)
      {
        avgLen += edge.Length();
      }
      // With no edges at all this computes 0/0, giving NaN; no distance compares below NaN, so the
      // map stays empty.
      avgLen /= polyEdges1.Size;

      distTol *= avgLen;

      nearCoincidentFaceMap = new Dictionary<IwPolyFace, IwPolyFace>();

      IwTree<IwAObject> partnerTree = ((IwBrepCache)IwCacheMgr.GetOrCreateObjectCache(IwObjectCacheType.BrepCache, b2)).SurfaceTree;
      IwTArray<IwAObject> objects = new IwTArray<IwAObject>();
      double mindis = 1.7976931348623158e+307;
      IwExtent3d box = new IwExtent3d();
      IwTArray<IwPolyFace> b1Faces = new IwTArray<IwPolyFace>();
      b1.GetPolyFaces(b1Faces);
      foreach (IwPolyFace face1 in b1Faces)
      {
        face1.CalculateBoundingBox(ref box);
        partnerTree.GetObjectsInBox(box, objects);
        foreach (object obj in objects)
        {
          if (obj is IwPolyFace)
          {
            IwPolyFace face2 = (IwPolyFace)obj;
            IwExtent3d bx2 = new IwExtent3d();
            face2.CalculateBoundingBox(ref bx2);
            // Faces are compared by the centres of their bounding boxes, not by their geometry.
            IwVector3d center1 = box.Evaluate(0.5, 0.5, 0.5);
            IwVector3d center2 = bx2.Evaluate(0.5, 0.5, 0.5);
            IwVector3d norm1 = face1.GetNormal();
            IwVector3d norm2 = face2.GetNormal();
            double dist = (center1 - center2).Length();
            if (dist < mindis)
            {
              mindis = dist;
            }
            if (dist < distTol)
            {
              if (norm1.AngleBetweenInDegrees(norm2) < 20.0)
              {
                nearCoincidentFaceMap.Add(face1, face2);
                // Stops after the first match, so each b1 face appears at most once as a key.
                break;
              }
            }

          }

        }
      }

    }
    /// <summary>
    /// Every local shell is tested against every partner shell, so n local and m partner shells
    /// give up to n·m pair checks.
    /// </summary>
    public IwPolyBrep DoBoolean(Operation operation)
    {
      IwTArray<IwPolyBrep> localShells;
      GetShellsFromBrep(m_localPolyBrep, out localShells);
      IwTArray<IwPolyBrep> partnerShells;
      GetShellsFromBrep(m_partnerPolyBrep, out partnerShells);

      // Compute the intersections and merge the localPolyBrep
      IwPolyBrep modifedBrep = new IwPolyBrep(1e-12);
      foreach (IwPolyBrep lShell in localShells)
      {
        foreach (IwPolyBrep pShell in partnerShells)
        {
          IwExtent3d localBox = new IwExtent3d();
          lShell.CalculateBoundingBox(ref localBox);
          IwExtent3d partnerBox = new IwExtent3d();
          pShell.CalculateBoundingBox(ref partnerBox);

          // Pairs whose bounding boxes do not overlap are skipped entirely.
          if (!localBox.AreDisjoint(partnerBox))
          {
            // Check shell-to-shell for polyBrep coincidence
            if (AreCoincident(lShell, pShell, 0.15))
            {
              // Perform a difference operation on the local and partner polyBreps
              IwPolyMerge polyMerge = new IwPolyMerge(lShell, pShell, m_tolerance, 30.0 / 180.0 * Math.PI, false);
              // On this branch a boolean runs only for Diff, writing into modifedBrep; other
              // operations leave the pair unchanged here.
              if (operation == Operation.Diff)
              {
                polyMerge.ExecuteBoolean(IwPolyBooleanOperationType.Difference, ref modifedBrep, true);          
              }
            }
            else
            {
                // Pairs with near-coincident faces are handed to the coincident merge with the
                // requested operation and m_coincidentTol.
                IwPolyCoincidentMerge pcm = new IwPolyCoincidentMerge(lShell, pShell, operation, m_coincidentTol);
                IwPolyBrep outBrep = pcm.ExecuteCoincidentBoolean();

            }
          }
        }
      }

      // Populate the output with the resulting brep/shells
      IwPolyBrep outputBrep = new IwPolyBrep(1e-12);
      // The result is assembled from the local shells alone: each shell's faces are passed to
      // MoveFaces with outputBrep as the target.
      foreach (IwPolyBrep curLocalPolyBrep in localShells)
      {
        IwTArray<IwPolyFace> faces = new IwTArray<IwPolyFace>();
        curLocalPolyBrep.GetPolyFaces(faces);
        curLocalPolyBrep.MoveFaces(faces, outputBrep);
      }

      return outputBrep;
    }
    #endregion //public methods

  }

}

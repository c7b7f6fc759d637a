using System;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SubCommands
{
  // Cells are basically the 3D version of IwPolygon
  public class IwVoCell : IwAObject
  {
    /// <summary>
    /// Half spaces and edges that currently bound the cell. Recycled objects move to the free lists
    /// and are reused before new ones are allocated.
    /// </summary>
    protected IwTArray<IwVoHalfSpace> m_cellHalfSpaces = new IwTArray<IwVoHalfSpace>(); // Use to be IwTPointerList
    protected IwTArray<IwVoEdge> m_cellEdges = new IwTArray<IwVoEdge>();  // Use to be IwTPointerList
    protected IwExtent3d m_cellBox;

    // Only One of these is cached at a time.

    // Keeps unallocated half space objects
    protected IwTArray<IwVoHalfSpace> m_freeHalfSpaces = new IwTArray<IwVoHalfSpace>();    // Use to be IwTPointerList
    // Keeps unallocated Edge  objects
    protected IwTArray<IwVoEdge> m_freeEdges = new IwTArray<IwVoEdge>();  // Use to be IwTPointerList

    ////////////////////////////////////////////////////////////////////////////////
    // Constructors
    ////////////////////////////////////////////////////////////////////////////////
    public IwVoCell()
    {
      m_cellBox.Init();
    }

    ////////////////////////////////////////////////////////////////////////////////
    // Destructors
    ////////////////////////////////////////////////////////////////////////////////
    protected override void Dispose(bool disposing)
    {
      if (disposing)
      {
        // When the VoCell is deleted, its pending VoHalfSpace and VoEdge
        // objects are collected with the cached ones and disposed.

        m_freeHalfSpaces.Append(m_cellHalfSpaces);

        for (int i = 0; i < m_freeHalfSpaces.Size; i++)
        {
          m_freeHalfSpaces[i].Dispose();
          m_freeHalfSpaces[i] = null;
        }


        m_freeEdges.Append(m_cellEdges);

        for (int i = 0; i < m_freeEdges.Size; i++)
        {
          m_freeEdges[i].Dispose();
          m_freeEdges[i] = null;
        }             
      }
      base.Dispose(disposing);
    }

    /// <summary>
    /// A new edge on the line shared by two planes is trimmed by every current half space; newEdge
    /// is null when the trimming removes it entirely.
    /// </summary>
    public void AddVoEdge(IwVoHalfSpace pHalfSpace1,
                      IwVoHalfSpace pHalfSpace2,
                      IwVector3d startPoint, IwVector3d endPoint, out IwVoEdge newEdge)
    {
      newEdge = null;
      IwVoEdge pVoEdge = null;

      // Test, grab existing edge, or allocate a new one
      if (m_freeEdges.Size > 0)
      {
        // Get element and remove from list
        pVoEdge = m_freeEdges.LastElement;
        m_freeEdges.RemoveLast();
      }
      else
      {
        pVoEdge = new IwVoEdge();
      }

      pVoEdge.StartValues = startPoint;
      pVoEdge.m_end = endPoint;
      // Don't need this clear, but it shoudn't cost much
      pVoEdge.m_halfSpaces.ReSet();
      pVoEdge.m_halfSpaces.Add(pHalfSpace1);
      pVoEdge.m_halfSpaces.Add(pHalfSpace2);
      // The links are made in both directions before trimming, so a recycle during trimming can
      // unlink the edge from both planes.
      pHalfSpace1.m_edges.Add(pVoEdge);
      pHalfSpace2.m_edges.Add(pVoEdge);

      // Compute to trim lines
      for (int i = 0; i < m_cellHalfSpaces.Size; i++) // For each non-recycled half space
      {
        IwVoHalfSpace pHandSpace = m_cellHalfSpaces[i];
        // Trim The Vo Edge
        TrimEdgeWithHalfSpace(pVoEdge, pHandSpace, out pVoEdge);

        // A null result means the edge was recycled, so further trimming must stop.
        if (pVoEdge == null)
          break;
      }
      if (pVoEdge != null)
        m_cellEdges.Add(pVoEdge);

      newEdge = pVoEdge;
    }

    /// <summary>
    /// Adds the plane through midPoint that faces vectorToOutside, builds its edges against
    /// existing planes, and trims older edges by it. newHalfSpace stays null when the plane cuts
    /// away too little.
    /// </summary>
    public void AddVoHalfSpace(object pInsidePointer, object pOutsidePointer, IwVector3d midPoint,
      IwVector3d vectorToOutside, out IwVoHalfSpace newHalfSpace)
    {
      IwVoHalfSpace pVoHalfSpace = null;
      newHalfSpace = null;

      // Test, grab existing half space, or allocate a new one
      if (m_freeHalfSpaces.Size > 0)
      {
        pVoHalfSpace = m_freeHalfSpaces.LastElement;
        m_freeHalfSpaces.RemoveLast();
      }
      else
      {
        pVoHalfSpace = new IwVoHalfSpace();
      }

      pVoHalfSpace.m_planeOrigin = midPoint;
      pVoHalfSpace.m_planeNormal = vectorToOutside;
      // Precomputes D so that Normal·midPoint + D = 0.
      pVoHalfSpace.m_dD = -vectorToOutside.Dot(midPoint);
      pVoHalfSpace.m_insideNode = pInsidePointer;
      pVoHalfSpace.m_outsideNode = pOutsidePointer;
      pVoHalfSpace.m_edges.ReSet();

      // Compute new edges
      {
        IwTArray<IwVoEdge> newEdges = new IwTArray<IwVoEdge>();
        for (int i = 0; i < m_cellHalfSpaces.Size; i++) // For each non-recycled half space
        {
          IwVoHalfSpace pBisectSpace = m_cellHalfSpaces[i];
          // Find the a point through which the intersection of the two planes passes
          IwVector3d normalA = pVoHalfSpace.m_planeNormal;
          // The cross product gives the direction of the line where the two planes meet; a
          // near-zero length means the planes are parallel.
          normalA *= pBisectSpace.m_planeNormal;
          if (normalA.LengthSquared() < 1e-24)
          {
            continue; // No need to attempt to generate point as planes are coincident
          }
          else
          {
            normalA.Unitize();
          }
          // The point half way between the plane origins is used as the third plane origin, with
          // normalA as its normal, to fix one point on the line.
          IwVector3d guessPoint = (pVoHalfSpace.m_planeOrigin + pBisectSpace.m_planeOrigin) / 2.0;
          IwVector3d commonPoint = default(IwVector3d);
          try
          {
            bool intersectDidSucceed = IwGeometryUtilities.IntersectThreePlanes(pVoHalfSpace.m_planeOrigin, pVoHalfSpace.m_planeNormal,
              pBisectSpace.m_planeOrigin, pBisectSpace.m_planeNormal, guessPoint, normalA, out commonPoint);

            // Parallel planes will not intersect
            if (!intersectDidSucceed)
            {
              continue;
            }
          }
          catch
          {
            // Intersection failed.  Skip this pair and move on.
            continue;
          }

          double near = 0.0, far = 0.0;
          int intersect = 0;
          // Intersect this new VoHalfSpace's hyper-plane with the Cell to form 
          // two points along the axis defined by normalA
          m_cellBox.IntersectLine(commonPoint, normalA, out intersect, out near, out far);
          if (intersect != 0)
          {
            // Pretty tough to have near==far in this situation, but just in case...
            if (Math.Abs(far - near) >= 1e-12)
            {
              IwVector3d start = commonPoint + near * normalA;
              IwVector3d end = commonPoint + far * normalA;

              IwVoEdge pVoEdge;
              AddVoEdge(pVoHalfSpace, pBisectSpace, start, end, out pVoEdge);
              if (pVoEdge != null)
                newEdges.Add(pVoEdge);
            }
          }
        }
        // NOTE: This solution isn't the same as the method used by Alpha shapes
        // they basically use the box as the cell and compute distances to get the span
        // between 2 values on each axis.
        if (newEdges.Size < 3 && pOutsidePointer != null)
        {
          for (int i = 0; i < newEdges.Size; i++)
            RecycleVoEdge(newEdges[i]);
          return;
        }


        {
          IwTArray<IwVoEdge> activeEdges = new IwTArray<IwVoEdge>();
          // Trimming can recycle edges and remove them from m_cellEdges, so the loop runs over a
          // copy.
          activeEdges.Append(m_cellEdges);
          for (int e = 0; e < activeEdges.Size; e++)
          {
            IwVoEdge pEdge = activeEdges[e];
            TrimEdgeWithHalfSpace(pEdge, pVoHalfSpace, out pEdge);
          }
        }
      }

      m_cellHalfSpaces.Add(pVoHalfSpace);
      newHalfSpace = pVoHalfSpace;
    }

    // Must be called when brand new
    public void BuildInitialBox(IwExtent3d box, object pInsidePointer)
    {
      // Existing planes and edges are moved to the free lists for reuse before the six box faces
      // are added.
      m_cellBox = box;
      m_freeHalfSpaces.Append(m_cellHalfSpaces);
      m_cellHalfSpaces.ReSet();
      m_freeEdges.Append(m_cellEdges);
      m_cellEdges.ReSet();

      IwVoHalfSpace pNewSpace;
      // The three minimum faces pass through box.Min and the three maximum faces pass through
      // box.Max, each with an outward axis normal.
      AddVoHalfSpace(pInsidePointer, null, box.Min, new IwVector3d(0, 0, -1), out pNewSpace);	// -Z
      AddVoHalfSpace(pInsidePointer, null, box.Min, new IwVector3d(0, -1, 0), out pNewSpace);	// -Y
      AddVoHalfSpace(pInsidePointer, null, box.Min, new IwVector3d(-1, 0, 0), out pNewSpace);	// -X

      AddVoHalfSpace(pInsidePointer, null, box.Max, new IwVector3d(0, 0, 1), out pNewSpace);	// +Z
      AddVoHalfSpace(pInsidePointer, null, box.Max, new IwVector3d(0, 1, 0), out pNewSpace);	// +Y
      AddVoHalfSpace(pInsidePointer, null, box.Max, new IwVector3d(1, 0, 0), out pNewSpace);	// +X
    }

    /// <summary>
    /// Unlinks the edge from its planes. A plane left with no edges is recycled too, and the edge
    /// goes back to the free list only if it was still live.
    /// </summary>
    public void RecycleVoEdge(IwVoEdge edge)
    {
      int pos;
      for (int n = 0; n < edge.m_halfSpaces.Size; n++)
      {
        // Remove this edge from the neighboring VoHalfSpace object

        IwVoHalfSpace pNeighbor = edge.m_halfSpaces[n];
        // A missing back-link means the two-way edge and half-space links are inconsistent, so the
        // call throws.
        if (pNeighbor.m_edges.FindElement(edge, out pos))
        {
          pNeighbor.m_edges.RemoveAt(pos, 1);  // This may do some reduntant removals
          if (pNeighbor.m_edges.Size == 0)
            RecycleVoHalfSpace(pNeighbor);
        }
        else
        {
          // Somehow bookkeeping is broken
          IwAssert.Throw(IwThrowExceptions.ComputationError);
        }
      }
      edge.m_halfSpaces.ReSet();

      // Remove the edge from the cells list of edges and 
      // add to cache for re-use
      if (m_cellEdges.FindElement(edge, out pos))
      {
        m_cellEdges.RemoveAt(pos, 1);
        m_freeEdges.Add(edge);
      }
    }

    /// <summary>
    /// Unlinks every edge on the plane and recycles it. This may recurse back through
    /// RecycleVoEdge.
    /// </summary>
    public void RecycleVoHalfSpace(IwVoHalfSpace pHalfSpace)
    {
      int pos;
      for (int n = 0; n < pHalfSpace.m_edges.Size; n++)
      {
        // Remove this edge from the neighboring VoHalfSpace object

        IwVoEdge pNeighbor = pHalfSpace.m_edges[n];
        if (pNeighbor.m_halfSpaces.FindElement(pHalfSpace, out pos))
        {
          pNeighbor.m_halfSpaces.RemoveAt(pos, 1);
          RecycleVoEdge(pNeighbor);
        }
        else
        {
          // Somehow bookkeeping is broken
          IwAssert.Throw(IwThrowExceptions.ComputationError);
        }
      }
      pHalfSpace.m_edges.ReSet();

      // Remove the half space from the cell and add to
      // cache for re-use.
      if (m_cellHalfSpaces.FindElement(pHalfSpace, out pos))
      {
        m_cellHalfSpaces.RemoveAt(pos, 1);
        m_freeHalfSpaces.Add(pHalfSpace);
      }
    }

    /// <summary>
    /// Clips the edge to the inside of the plane. Output is the same edge, possibly shortened, or
    /// null if it was recycled. An edge that already lies on the plane is returned untouched.
    /// </summary>
    public void TrimEdgeWithHalfSpace(IwVoEdge edge, IwVoHalfSpace pHalfSpace,
      out IwVoEdge rpTrimmedEdge)
    {
      rpTrimmedEdge = null;
      int pos;

      // 1. Test for half space already on edge
      if (edge.m_halfSpaces.FindElement(pHalfSpace, out pos))
      {
        rpTrimmedEdge = edge;
        return;
      }

      // Find vector on edge an half space....math geek
      double da, db, t;
      // 3. Find location of edge points with respect to plane
      da = pHalfSpace.m_planeNormal.Dot(edge.StartValues) + pHalfSpace.m_dD;
      db = pHalfSpace.m_planeNormal.Dot(edge.m_end) + pHalfSpace.m_dD;

      // Ajust numbers near zero so they are exactly zero, and
      // the math returns accurately.
      if (Math.Abs(da) < 1e-12)
        da = 0.0;

      if (Math.Abs(db) < 1e-12)
        db = 0.0;

      // Store trimed if da and db both negative

      // 4. Determine trimming action
      if (da > 0 && db > 0) // Edge entirely outside of face, discard edge
      {
        RecycleVoEdge(edge);
      }
      else if (da < 0) // edge-StartValue inside, edge-end not
      {
        if (db < 0 || db == 0)
        {
          rpTrimmedEdge = edge;
        }
        else
        {
          // t is the fraction along start→end where the signed distance reaches zero. For example
          // da = -1 and db = 3 give t = 0.25.
          t = da / (da - db);
          edge.m_end = edge.StartValues + t * (edge.m_end - edge.StartValues);
          rpTrimmedEdge = edge;
        }
      }
      else if (da == 0) // edge-StartValue on face
      {
        if (db < 0 || db == 0)
        {
          rpTrimmedEdge = edge;
        }
        else
          RecycleVoEdge(edge);
      }
      else if (db == 0)
      {
        RecycleVoEdge(edge);
      }
      else // edge-StartValue outside, edge-end inside
      {
        t = da / (da - db);
        edge.StartValues = (edge.StartValues + t * (edge.m_end - edge.StartValues));
        rpTrimmedEdge = edge;
      }
    }

    /// <summary>
    /// Despite the name, this picks the nearest endpoint, taking only edges on at least one plane
    /// with an outside node. It throws if no such edge exists.
    /// </summary>
    public void FindMaximaFromPoint(IwVector3d centerPoint, out IwVector3d rMaxPoint)
    {
      // Used as a sentinel; if it is still unchanged after the loop, no edge qualified.
      double distSquared = 1.7976931348623158e+307;
      rMaxPoint = default(IwVector3d);

      for (int i = 0; i < m_cellEdges.Size; i++)
      {
        IwVoEdge edge = m_cellEdges[i];
        bool isValid = false;
        for (int j = 0; j < edge.m_halfSpaces.Size; j++)
        {
          if (edge.m_halfSpaces[j].m_outsideNode != null)
          {
            isValid = true;
            break;
          }
        }
        // Test for a real region of space non-owned by a point surface
        if (isValid)
        {
          double currDistSquared = centerPoint.DistanceBetweenSquared(edge.StartValues);
          if (currDistSquared < distSquared)
          {
            distSquared = currDistSquared;
            rMaxPoint = edge.StartValues;
          }
          currDistSquared = centerPoint.DistanceBetweenSquared(edge.m_end);
          
          if (currDistSquared < distSquared)
          {
            distSquared = currDistSquared;
            rMaxPoint = edge.m_end;
          }
        }
      }
      if (distSquared == 1.7976931348623158e+307)
      {
        IwAssert.Throw(IwThrowExceptions.ComputationError);
      }
    }

    public void FindIntersectingEdges(IwVector3d planeCenter, IwVector3d planeNormal,
      IwTArray<IwVoEdge> rEdgesIntersecting)
    {
      rEdgesIntersecting.ReSet();
      // Value of D in Ax + Bx + Cx + D = 0
      double D = -planeCenter.Dot(planeNormal);

      for (int i = 0; i < m_cellEdges.Size; i++)
      {
        IwVoEdge pEdge = m_cellEdges[i];
        double da = planeNormal.Dot(pEdge.StartValues) + D;
        double db = planeNormal.Dot(pEdge.m_end) + D;

        // Ignore coplanar edges, and edges on the plane
        if (Math.Abs(da) < 1e-12 || Math.Abs(db) < 1e-12)
          continue;

        // A negitive signed product indicates the two points lie on opposite sides
        // of the plane.
        if (da * db < 0)
          rEdgesIntersecting.Add(pEdge);
      }
    }

    public void Draw()
    {
      for (int i = 0; i < m_cellEdges.Size; i++)
      {
        IwVoEdge pEdge = m_cellEdges[i];
        IwVector3d start = pEdge.StartValues;
        IwVector3d end = pEdge.m_end;

        Gfx.DrawLine(start, end);
        // GfxDrawPoint: not needed since we aren't deleting all points
        // currently.
      }
    }

  }
}

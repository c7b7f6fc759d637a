/*
 * Holds either a line segment or a single point, together with a tolerance and the object it
 * stands for, and tests it against segments and rays. The grid class builds these for edges and
 * vertices and calls DoesIntersectRay while walking voxels, then uses m_singlePoint and
 * m_tolerance to choose between hits at nearly the same ray parameter.
 */
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Polygon
{
  public class IwSimple2DLineOrPoint
  {
    //-----  Member Functions....
    public IwSimple2DLineOrPoint(IwVector3d start, IwVector3d end, object relatedObject, double tolerance)
    {
      m_tolerance = tolerance;
      m_startPoint = start;
      m_endPoint = end;
      double length = start.DistanceBetween(end);
      m_singlePoint = false;
      // Segments shorter than 1e-12 are treated as points, so an edge whose two ends coincide
      // behaves like a vertex in every test below.
      if (length < 1e-12)
      {
        m_singlePoint = true;
      }
      m_relatedObject = relatedObject;
    }

    public IwSimple2DLineOrPoint(IwVector3d start, object relatedObject, double tolerance)
        : this(start, start, relatedObject, tolerance)
    {
      // Marks the object as a point even if the tolerance check above did not.
      m_singlePoint = true;
    }

    public void Draw()
    {
      if (m_singlePoint)
      {
        Gfx.Cyan();
        m_startPoint.Draw();
      }
      else
      {
        Gfx.Red();
        m_startPoint.Draw();
        Gfx.DrawLine(m_startPoint, m_endPoint);
      }
    }

    /// <summary>
    /// Tests whether this point or line touches the interior of the given segment.
    /// </summary>
    /// <param name="segStart"></param>
    /// <param name="segEnd"></param>
    /// <returns></returns>
    public bool DoesIntersectSegment(IwVector3d segStart, IwVector3d segEnd)
    {
      IwVector3d segVector = segEnd - segStart;
      if (m_singlePoint)
      {
        double distance;
        double parameter;
        IwGeometryUtilities.SegmentPointDistance(segStart, segEnd, m_startPoint, out distance, out parameter);
        if (distance > 1e-12)
          return false;
        // Only the open interior counts: a point lying at parameter 0 or 1 of the segment, such as
        // a shared endpoint, returns false.
        if (parameter < 1e-12 || parameter > 0.999999999999)
          return false;
        return true;
      }
      else
      {
        int result;
        double[] adParam = new double[4];
        IwGeometryUtilities.LineSegmentIntersect(segStart, segVector, m_startPoint, m_endPoint,
                                                 1e-12, out result, adParam);

        if (result == 0) // Lines don't intersect
          return false;

        if (result == 2) // Lines Coincident
        {
          IwTArray<IwVector3d> foundIntersections = new IwTArray<IwVector3d>();
          IwGeometryUtilities.SegmentSegmentIntersect(segStart, segEnd, m_startPoint, m_endPoint,
              1e-12, foundIntersections);
          // Overlapping collinear segments count as touching only when more than one intersection
          // point is reported, so meeting at a single shared end does not count.
          if (foundIntersections.Size > 1)
            return true;
          else
            return false;
        }

        if (result == 1) // Lines intersect, have to test for parameter on edge.
        {
          double cutParameter = adParam[0];
          // Both ends are excluded with the same 1e-12 margin as the point case above.
          if (cutParameter < 1e-12)
            return false;
          if (cutParameter > 0.999999999999)
            return false;
          return true;
        }

        return false;
      }
    }

    public bool DoesIntersectRay(IwVector3d rayStart, IwVector3d rayVector, out double rayParameterFound)
    {
      rayParameterFound = 0.0;
      if (m_singlePoint)
      {
        double xi;
        IwGeometryUtilities.LineClosestPoint(rayStart, rayVector, m_startPoint, out xi);
        // A negative parameter means the closest point lies behind the ray start.
        if (xi < 0.0)
          return false;
        IwVector3d lineClosest = rayStart + xi * rayVector;
        // Points are hit within m_tolerance, which is wider than the fixed 1e-12 used in the
        // segment tests.
        if (lineClosest.DistanceBetween(m_startPoint) > m_tolerance)
          return false;
        rayParameterFound = xi;
        return true;
      }

      int result;
      double[] adParam = new double[4];
      IwGeometryUtilities.LineSegmentIntersect(rayStart, rayVector, m_startPoint, m_endPoint, m_tolerance, out result, adParam);

      if (result == 0) // Line and segment don't intersect
        return false;

      // A ray running along the segment reports no hit on the segment itself.
      if (result == 2) // Line and Segment on top of each other
        return false;

      if (result == 1) // Line and Segment intersect
      {
        double cutParameter = adParam[0];
        if (cutParameter < 0.0)
          return false;
        // Measured in multiples of rayVector, the same scale RayFire2D compares across candidate
        // hits.
        rayParameterFound = cutParameter; // Not normalized.
        return true;
      }

      return false;
    }

    // Member Variables
    public IwVector3d m_startPoint;
    public IwVector3d m_endPoint;
    public object m_relatedObject; // Could be a point that is an IwPolyVertex or a line that is an IwPolyEdge
    public bool m_singlePoint;
    public double m_tolerance;
  }
}

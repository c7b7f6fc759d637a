/*
 * Turns a network of curve segments into polygon faces. Each transient point first becomes a
 * standalone vertex, and each segment then starts a walk that turns, at every point, onto the
 * adjacent segment with the smallest counterclockwise angle about rayVector. When a walk returns
 * to the first segment's ends, the walk becomes a face. Vertices that end up in no face are
 * deleted. Callers fill allPoints and allCurves before execution; only rayVector is persisted, and
 * Undo deletes the faces recorded in createdFaces.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Construction;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.SubCommands
{
  [Serializable]
  [PersistedContract("psiw.subcommands.iwfacegridpmo", 1)]

  public class IwFaceGridPMO : IwPolyModelingOperation
  {
    /// <summary>
    /// Axis about which turning angles are measured, so it decides which way the walks turn.
    /// </summary>
    [PersistedField(1)]
    public IwVector3d rayVector;
    /// <summary>
    /// Faces made by the latest execution; Undo deletes exactly these.
    /// </summary>
    [NonSerialized]
    IwTArray<IwPolyFace> createdFaces;

    /// <summary>
    /// Input network. Each point's adjCurveSegments lists the segments meeting it, and execution
    /// stores each point's new vertex in its vert field.
    /// </summary>
    [NonSerialized]
    public IwTArray<IwCurveSegment> allCurves;
    [NonSerialized]
    public IwTArray<IwTransientPoint> allPoints;

    public IwFaceGridPMO()
    {
      allCurves = new IwTArray<IwCurveSegment>();
      allPoints = new IwTArray<IwTransientPoint>();
      createdFaces = new IwTArray<IwPolyFace>();
    }
    protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
    {
      // Cleared so Undo only removes faces from this run.
      createdFaces.ReSet();
      foreach (IwTransientPoint pt in allPoints)
      {
        IwPolyVertex createdVert = null;
        // The vertex is stored on its point so segment ends can reach it later through
        // GetStartPoint().vert and GetEndPoint().vert.
        polyBrep.MakeStandalonePolyVertex(pt.point, 1e-12, out createdVert);
        createdVert.IsConstrainedToReference = true;
        pt.vert = createdVert;
      }
      // Collects every vertex placed into a face loop; the cleanup below keys off it.
      HashSet<IwPolyVertex> usedVerts = new HashSet<IwPolyVertex>();
      PropagateEdgesAndCreateFaces(polyBrep, ref usedVerts);
      foreach (IwTransientPoint newPt in allPoints)
      {
        IwPolyVertex vert = newPt.vert;
        // Vertices that joined no face are removed, so no isolated vertices are left in the brep.
        if (!usedVerts.Contains(vert))
          polyBrep.DeleteStandalonePolyVertex(vert);

      }
      return IwModelerErrorCodes.Success;
    }

    protected void PropagateEdgesAndCreateFaces(IwPolyBrep brep, ref HashSet<IwPolyVertex> usedVerts)
    {
      // Each segment is tried once as a starting edge, in list order.
      int count = allCurves.Size;
      for (int i = 0; i < count; i++)
      {
        IwCurveSegment curveSeg = allCurves[i];
        CreateFaceFromSegment(curveSeg, brep, ref usedVerts);
      }
    }


    public override IwModelerErrorCodes Update(IwPolyBrep polyBrep)
    {
      return IwModelerErrorCodes.Success;
    }

    /// <summary>
    /// Given a curve and a pt to explore deterimien which curve makes the smallest angle  out of the point passed in.
    /// </summary>
    protected IwCurveSegment FindSegmentWithLeastAngle(IwCurveSegment curve, IwTransientPoint ptToExplore, out IwTransientPoint newPtToExplore)
    {
      newPtToExplore = null;
      IwCurveSegment curveWithLeastAngle = null;
      
      IwTArray<IwCurveSegment> adjCurves = ptToExplore.adjCurveSegments;

      IwBSplineCurve cachedSegmentCurve = curve.bSCurve;
      // Large starting value, so the first valid angle always replaces it.
      double leastAngle = 1.7976931348623158e+307;
      IwVector3d firstNodeVector = new IwVector3d();
      // Points from ptToExplore back along the current segment; for a segment A to B explored at
      // B, this is A minus B.
      if (curve.GetEndPoint() == ptToExplore)
        firstNodeVector = curve.GetStartPoint().point - curve.GetEndPoint().point;
      else
        firstNodeVector = curve.GetEndPoint().point - curve.GetStartPoint().point;

      // A zero-length segment has no direction, so the walk stops here.
      if (firstNodeVector.Length() < 1e-12)
        return null;
      IwVector3d secondNodeVector = new IwVector3d();
      for (int i = 0; i < adjCurves.Size; i++)
      {
        IwCurveSegment segment = adjCurves[i];
        // Skips the incoming segment, matched by its shared curve object.
        if (segment.bSCurve == cachedSegmentCurve)
          continue;


        // Points away from ptToExplore along the candidate segment.
        if (segment.GetEndPoint() == ptToExplore)
          secondNodeVector = segment.GetStartPoint().point - segment.GetEndPoint().point;
        else
          secondNodeVector = segment.GetEndPoint().point - segment.GetStartPoint().point;
        if (secondNodeVector.Length() < 1e-12)
          continue;
        // The angle is measured counterclockwise about rayVector, so taking the least one makes
        // the tightest turn in a consistent sense. With candidates at 90 and 270 degrees, the
        // 90-degree one wins. Near-zero angles are skipped.
        double angle = rayVector.CCWPositiveAngleBetweenInDegrees(secondNodeVector, firstNodeVector);
        if (angle < 1e-12)
          continue;
        if (angle < leastAngle)
        {
          leastAngle = angle;
          curveWithLeastAngle = segment;
        }
      }
      // The next point is the far end of the chosen segment.
      if (curveWithLeastAngle != null)
      {
        if (curveWithLeastAngle.GetStartPoint() == ptToExplore)
          newPtToExplore = curveWithLeastAngle.GetEndPoint();
        else
          newPtToExplore = curveWithLeastAngle.GetStartPoint();
      }

      if (curveWithLeastAngle == null)
        return null;

      // A segment marked done ends the walk, even though newPtToExplore is already set.
      if (curveWithLeastAngle.isDone)
        return null;

      return curveWithLeastAngle;
    }

    protected IwPolyFace CreateFaceFromSegmentAndPoint(IwCurveSegment curve, IwTransientPoint ptToExplore,IwPolyBrep brep, ref HashSet<IwPolyVertex> usedVerts)
    {
      // startingPt is the other end of the first segment; together with ptToExplore it marks where
      // the loop closes.
      IwTransientPoint startingPt = null;
      if (curve.GetEndPoint() == ptToExplore)
        startingPt = curve.GetStartPoint();
      else
        startingPt = curve.GetEndPoint();

      IwTArray<IwCurveSegment> segmentArray = new IwTArray<IwCurveSegment>();
      segmentArray.Add(curve);
      IwCurveSegment currentSegment = curve;
      IwTransientPoint newPt = ptToExplore;
      int timesVisited = 0;
      // The body runs at most 51 times, so loops of more than about 52 segments yield no face.
      int maxTimesVisited = 50;
      do
      {
        timesVisited++;
        IwTransientPoint ptToExplorenext;
        IwCurveSegment closestCurve = FindSegmentWithLeastAngle(currentSegment, newPt, out ptToExplorenext);
        if (closestCurve == null)
          return null;
        newPt = ptToExplorenext;
        currentSegment = closestCurve;
        segmentArray.Add(closestCurve);
        // Needs at least three segments, then closes on any segment touching either end of the
        // first. For the walk AB, BC, CD, DA explored from B, DA touches A and closes a quad.
        if(segmentArray.Size > 2 &&( closestCurve.GetStartPoint() ==  ptToExplore 
          || closestCurve.GetEndPoint() == ptToExplore ||closestCurve.GetStartPoint() == startingPt
          || closestCurve.GetEndPoint() == startingPt ))
        {
          return CreateFaceFromSegmentArray(segmentArray, brep, ref usedVerts);
        }

      } while (timesVisited <= maxTimesVisited);

      return null;
    }
    /// <summary>
    /// Builds parallel vertex and point arrays with one entry per segment, so index i-1 is the
    /// previous segment's entry.
    /// </summary>
    protected IwPolyFace CreateFaceFromSegmentArray(IwTArray<IwCurveSegment> segmentArray, IwPolyBrep brep, ref HashSet<IwPolyVertex> usedVerts)
    {
      IwTArray<IwPolyVertex> polyVertexArray = new IwTArray<IwPolyVertex>();
      IwTArray<IwVector3d> loopPointArray = new IwTArray<IwVector3d>();
      int size = segmentArray.Size;
      for (int i = 0; i < size; i++)
      {
        IwCurveSegment currSeg = segmentArray[i];
        currSeg.timesVisited++;
        if (polyVertexArray.Size > 0)
        {
         // The current segment lacks the last added vertex. This happens when the walk left the
         // first segment from its start, so the junction shared with the previous segment is added
         // instead.
         if(currSeg.GetEndPoint().vert != polyVertexArray[i-1]  && currSeg.GetStartPoint().vert != polyVertexArray[i - 1])
          {
            //if the segment shared the point from the previous segment, attach the other one. 
            IwTransientPoint prevSegStartPt = segmentArray[i - 1].GetStartPoint();
            IwTransientPoint prevEndSegPt = segmentArray[i - 1].GetEndPoint();
            IwTransientPoint startPt = currSeg.GetStartPoint();
            IwTransientPoint endPt = currSeg.GetEndPoint();
            if(prevSegStartPt == startPt || prevSegStartPt == endPt )
            {
              if(!usedVerts.Contains(segmentArray[i-1].GetStartPoint().vert))
                usedVerts.Add(segmentArray[i - 1].GetStartPoint().vert);
              polyVertexArray.Add(prevSegStartPt.vert);
              loopPointArray.Add(prevSegStartPt.point);
              
            }
            else if(prevEndSegPt == startPt || prevEndSegPt == endPt)
            {
              polyVertexArray.Add(segmentArray[i - 1].GetEndPoint().vert);
              loopPointArray.Add(segmentArray[i - 1].GetEndPoint().point);
              if (!usedVerts.Contains(prevEndSegPt.vert))
                usedVerts.Add(prevEndSegPt.vert);
            }
          }
          else if(currSeg.GetEndPoint().vert == polyVertexArray[i-1])
          {
            polyVertexArray.Add(currSeg.GetStartPoint().vert);
            if (!usedVerts.Contains(segmentArray[i].GetStartPoint().vert))
              usedVerts.Add(segmentArray[i].GetStartPoint().vert);
            loopPointArray.Add(currSeg.GetStartPoint().point);
          }
          else
          {
            polyVertexArray.Add(currSeg.GetEndPoint().vert);
            if (!usedVerts.Contains(segmentArray[i].GetEndPoint().vert))
                usedVerts.Add(segmentArray[i].GetEndPoint().vert);
            loopPointArray.Add(currSeg.GetEndPoint().point);
          }
          
        }
        // The first segment seeds the loop with its end vertex.
        if(polyVertexArray.Size == 0)
        {
          if (!usedVerts.Contains(segmentArray[i].GetEndPoint().vert))
            usedVerts.Add(segmentArray[i].GetEndPoint().vert);
          polyVertexArray.Add(currSeg.GetEndPoint().vert);
          loopPointArray.Add(currSeg.GetEndPoint().point);
        }
      }

      IwTArray<IwPolyEdge> newEdges;
      // The face is flipped after creation, so its normal is the reverse of the walk order's.
      IwPolyFace face = brep.CreateFaceAndGlueEdges(loopPointArray, polyVertexArray, out newEdges);
      face.ReverseOrientation();
      return face;
    }

    /// <summary>
    /// Walks from the end point first and from the start point only if that fails. Returns true
    /// only when a face was made and recorded.
    /// </summary>
    protected bool CreateFaceFromSegment(IwCurveSegment curve, IwPolyBrep brep, ref HashSet<IwPolyVertex> usedVerts)
    {
      if(curve.isDone)
        return false;
      IwPolyFace face = CreateFaceFromSegmentAndPoint(curve, curve.GetEndPoint(), brep, ref usedVerts);
      if(face == null)
        face = CreateFaceFromSegmentAndPoint(curve, curve.GetStartPoint(), brep, ref usedVerts);

      if(face == null)
        return false;
      createdFaces.Add(face);

      return true;
    }


    /// <summary>
    /// Undoes the command by deleting the faces it created.
    /// </summary>
    /// <param name="polyBrep">The PolyBrep that was modified by the command.</param>
    /// <returns>Indicates success / failure in restoring the PolyBrep to its previous state.</returns>
    public override IwModelerErrorCodes Undo(IwPolyBrep polyBrep)
    {
      IwModelerErrorCodes error = IwModelerErrorCodes.Success;

      // Deletes only the recorded faces, not the vertices that execution created.
      foreach (IwPolyFace face in createdFaces)
      {
        polyBrep.DeletePolyFace(face, false, true, true);
      }

      return error;
    }
  }
}

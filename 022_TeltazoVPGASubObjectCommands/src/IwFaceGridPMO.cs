/*
 * Turns a network of transient points and curve segments into poly faces. Execution first makes
 * one standalone vertex for each point. Then, starting from each segment, it walks around a closed
 * loop by turning onto the neighbouring segment with the smallest counter-clockwise angle measured
 * about rayVector, and builds a face from the loop's ordered corners. Vertices that end up in no
 * face are deleted again. Each created face is kept in createdFaces so Undo can delete it.
 * allPoints and allCurves, including each point's adjacent segments, must be filled before
 * execution.
 */
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public class IwFaceGridPMO : IwPolyModelingOperation
    {

        /// <summary>
        /// Axis about which turn angles are measured when choosing the next segment of a loop; its
        /// direction decides which way counts as counter-clockwise.
        /// </summary>
        public IwVector3d rayVector;
        [NonSerialized]
        IwTArray<IwPolyFace> createdFaces;
        [NonSerialized]
        public IwTArray<IwCurveSegment>  allCurves;
        [NonSerialized]
        public IwTArray<IwTransientPoint> allPoints;
        /// <summary>
        /// Starts with empty arrays so callers can add points and segments directly.
        /// </summary>
        public IwFaceGridPMO()
        {
          allCurves = new IwTArray<IwCurveSegment>();
          allPoints = new IwTArray<IwTransientPoint>();
          createdFaces = new IwTArray<IwPolyFace>();
          
        }
        protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
        {
            // Reset so that Undo after a repeated execution deletes only the faces from this run.
            createdFaces.ReSet();

        
            // make the pv's
            foreach(IwTransientPoint tP in allPoints)
            {
                IwPolyVertex pV;
                // Each point gets its own vertex, made at a 1e-12 tolerance and constrained to the
                // reference; storing it on the point lets every face through that point reuse the
                // same vertex.
                polyBrep.MakeStandalonePolyVertex(tP.point, 1e-12, out pV);
                pV.IsConstrainedToReference = true;
                tP.vert = pV;
            }
            // Collects every vertex that is placed in a face; the loop below deletes all the
            // others, so points on no closed loop leave no stray vertices.
            HashSet<IwPolyVertex> usedVerts = new HashSet<IwPolyVertex>();
            PropagateEdgesAndCreateFaces(polyBrep, ref usedVerts);
            foreach (IwTransientPoint tP in allPoints)
            {
                IwPolyVertex pv = tP.vert;
                if (!usedVerts.Contains(pv))
                    polyBrep.DeleteStandalonePolyVertex(pv);
            }
            return IwModelerErrorCodes.Success;
        }
        /// <summary>
        /// Tries each segment in turn as the seed of one face; a segment that closes no loop from
        /// either end adds nothing.
        /// </summary>
        protected void PropagateEdgesAndCreateFaces(IwPolyBrep pBrep, ref HashSet<IwPolyVertex> usedVerts)
        {
            // go through all the segments and try to create a face from each segment
            int size = allCurves.Size;
            for (int i = 0; i < size; i++)
            {
                IwCurveSegment sC = allCurves[i];
                
                  CreateFaceFromSegment(sC, pBrep,ref usedVerts);
            }
        }

        /// <summary>
        /// Update does no work and reports success.
        /// </summary>
        public override IwModelerErrorCodes Update(IwPolyBrep polyBrep)
        {
        return IwModelerErrorCodes.Success;
        }

        /// <summary>
        /// Picks the segment leaving ptToExplore that makes the smallest counter-clockwise turn
        /// away from curve, and returns that segment's far endpoint through newPtToExplore. Both
        /// directions are vectors pointing away from ptToExplore. Returns null if curve has zero
        /// length, if no candidate qualifies, or if the winning segment is marked done.
        /// </summary>
        protected IwCurveSegment FindSegmentWithLeastAngle(IwCurveSegment curve, IwTransientPoint ptToExplore, out IwTransientPoint newPtToExplore)
        {
            newPtToExplore = null;
            IwCurveSegment minAngSegment = null;
            IwTArray<IwCurveSegment> ptAdjacent = ptToExplore.adjCurveSegments;
            IwBSplineCurve oldBs = curve.bSCurve;
            // Starts far above any degree value, so the first valid candidate always replaces it.
            double minAngle = 1.7976931348623158e+307;
            IwVector3d oldPV = new IwVector3d();
            IwVector3d newPV = new IwVector3d();
            // oldPV always points from ptToExplore toward the other end of curve, whichever end of
            // curve ptToExplore is.
            if (curve.GetEndPoint() == ptToExplore)
            {
                oldPV = curve.GetStartPoint().point - curve.GetEndPoint().point;
            }
            else
            {
                oldPV = curve.GetEndPoint().point - curve.GetStartPoint().point;
            }

            // A zero-length segment gives no direction to measure from, so the walk stops.
            if (oldPV.Length() < 1e-12)
            {
                return null;
            }

            for (int i = 0; i < ptAdjacent.Size; ++i)
            {
                
                IwCurveSegment possSegment = ptAdjacent[i];
                // Segments on the same B-spline as curve are skipped, so the walk never turns back
                // onto the curve it arrived along.
                if (possSegment.bSCurve == oldBs)
                {
                    continue;
                }

                if (possSegment.GetEndPoint() == ptToExplore)
                {
                    newPV = possSegment.GetStartPoint().point - possSegment.GetEndPoint().point;
                }
                else
                {
                    newPV = possSegment.GetEndPoint().point - possSegment.GetStartPoint().point;
                }
                if (newPV.Length() < 1e-12)
                {
                    continue;
                }
                // Example: if the candidates lie at 90 and 270 degrees from oldPV, the 90 degree
                // one wins. Choosing the tightest turn keeps the traced loop to the smallest cell
                // on that side.
                double angle = rayVector.CCWPositiveAngleBetweenInDegrees(newPV, oldPV);
                // A near-zero angle means the candidate runs along the incoming direction, so it
                // is ignored rather than taken as a zero turn.
                if (angle < 1e-12)
                {
                    continue;
                }
                if (angle < minAngle)
                {
                    minAngle = angle;
                    minAngSegment = possSegment;
                }
            }
            // The walk continues from the candidate's endpoint that is not ptToExplore.
            if (minAngSegment != null)
            {
                if(minAngSegment.GetStartPoint() == ptToExplore)
                {
                    newPtToExplore = minAngSegment.GetEndPoint();
                }
                else
                {
                    newPtToExplore = minAngSegment.GetStartPoint();
                }
            }
            if (minAngSegment == null)
            {
                return null;
            }
            // A done segment ends the search with null, even though newPtToExplore has already
            // been set.
            if(minAngSegment.isDone == true)
            {
                return null;
            }
            return minAngSegment;
        }

        /// <summary>
        /// Walks a loop that begins with curve and continues through ptToExplore, then builds a
        /// face from the collected segments. Returns null if any step finds no next segment, or if
        /// the loop has not closed after more than 50 steps.
        /// </summary>
        protected IwPolyFace CreateFaceFromSegmentAndPoint(IwCurveSegment curve, IwTransientPoint ptToExplore,IwPolyBrep pBrep, ref HashSet<IwPolyVertex> usedVerts)
        {
            // originalPoint is the end of curve opposite ptToExplore. The loop counts as closed
            // when a later segment reaches either end of curve.
            IwTransientPoint originalPoint = null;
            if (curve.GetEndPoint() == ptToExplore)
            {
                originalPoint = curve.GetStartPoint();
            }
            else
            {
                originalPoint = curve.GetEndPoint();
            }
            IwTArray<IwCurveSegment> faceFromSegment = new IwTArray<IwCurveSegment>();
            faceFromSegment.Add(curve);
            IwCurveSegment lastChosenSegment = curve;
            IwTransientPoint pointToExplore = ptToExplore;
            int numIts = 0;
            int maxNum = 50;
            while (true)
            {
                numIts++;
                IwTransientPoint newPtToExplore;
                IwCurveSegment nextSegment = FindSegmentWithLeastAngle(lastChosenSegment, pointToExplore, out newPtToExplore);
                if (nextSegment == null)
                {
                    return null;
                }

                pointToExplore =newPtToExplore;
                lastChosenSegment = nextSegment;
              
                faceFromSegment.Add(nextSegment);
                // At least three segments are needed, so the first step cannot count as closing.
                // Trace for a grid cell A-B-C-D with curve AB and ptToExplore B: BC is added (size
                // 2), then CD (size 3, touches neither A nor B), then DA (size 4, touches A),
                // which ends the walk with four segments.
                if (faceFromSegment.Size > 2 && (nextSegment.GetStartPoint() == ptToExplore ||
                    nextSegment.GetEndPoint() == ptToExplore||
                       nextSegment.GetStartPoint() == originalPoint ||
                    nextSegment.GetEndPoint() == originalPoint))
                {
                    break;
                }
                // Caps the walk so that a path which never returns to curve gives up with null
                // instead of looping forever.
                if(numIts > maxNum)
                {
                    return null;
                }
            }
            return CreateFaceFromSegmentArray(faceFromSegment, pBrep, ref usedVerts);
        }

        /// <summary>
        /// Turns an ordered loop of segments into matching vertex and position arrays, one corner
        /// per segment, then creates the face with glued edges and flips it. Each corner vertex is
        /// added to usedVerts, and each segment's timesVisited is increased by one.
        /// </summary>
        protected IwPolyFace CreateFaceFromSegmentArray(IwTArray<IwCurveSegment> segmentArray, IwPolyBrep pBrep,ref HashSet<IwPolyVertex> usedVerts)
        {
            IwTArray<IwPolyVertex> innerPolyVertArray = new IwTArray<IwPolyVertex>();
            IwTArray<IwVector3d> vectorArray = new IwTArray<IwVector3d>();
            int numSeg = segmentArray.Size;
            for (int i =0;i < numSeg ;i++)
            {
                IwCurveSegment cS = segmentArray[i];
                cS.timesVisited++;

                // Each later segment is checked against the corner added for the previous segment.
                // If the segment contains that corner, its other end becomes the next corner.
                // Otherwise the point it shares with the previous segment is used.
                if (innerPolyVertArray.Size > 0)
                {
                    // This happens when the previous corner is not on this segment, for example
                    // when the first segment's end was taken but the loop carries on from its
                    // start. The point shared by the two segments is added instead.
                    if (cS.GetEndPoint().vert != innerPolyVertArray[i - 1] &&
                        cS.GetStartPoint().vert != innerPolyVertArray[i - 1])
                    {
                        IwTransientPoint stA = segmentArray[i - 1].GetStartPoint();
                        IwTransientPoint edA = segmentArray[i - 1].GetEndPoint();
                        IwTransientPoint stC = cS.GetStartPoint();
                        IwTransientPoint edC = cS.GetEndPoint();
                        if (stA == stC || stA == edC)
                        {

                            if (usedVerts.Contains(segmentArray[i - 1].GetStartPoint().vert) == false)
                                usedVerts.Add(segmentArray[i - 1].GetStartPoint().vert);
                            innerPolyVertArray.Add(stA.vert);
                            vectorArray.Add(stA.point);
                        }
                        else if (edA == stC || edA == edC)
                        {
                            innerPolyVertArray.Add(segmentArray[i - 1].GetEndPoint().vert);
                            vectorArray.Add(segmentArray[i - 1].GetEndPoint().point);

                            if (usedVerts.Contains(edA.vert) == false)
                                usedVerts.Add(edA.vert);
                        }


                    }
                    else if (cS.GetEndPoint().vert == innerPolyVertArray[i - 1])
                    {
                        innerPolyVertArray.Add(cS.GetStartPoint().vert);
                        if (usedVerts.Contains(segmentArray[i].GetStartPoint().vert) == false)
                            usedVerts.Add(segmentArray[i].GetStartPoint().vert);
                        vectorArray.Add(cS.GetStartPoint().point);

                    }
                    else
                    {
                        // This segment starts at the previous corner, so its end is the next
                        // corner.
                        innerPolyVertArray.Add(cS.GetEndPoint().vert);
                        if (usedVerts.Contains(segmentArray[i].GetEndPoint().vert) == false)
                            usedVerts.Add(segmentArray[i].GetEndPoint().vert);
                        vectorArray.Add(cS.GetEndPoint().point);
                    }
                }
                // For the first segment only, its end vertex becomes the first corner.
                if (innerPolyVertArray.Size == 0)
                {
                    if (usedVerts.Contains(segmentArray[i].GetEndPoint().vert) == false)
                        usedVerts.Add(segmentArray[i].GetEndPoint().vert);
                    innerPolyVertArray.Add(cS.GetEndPoint().vert);
                    vectorArray.Add(cS.GetEndPoint().point);
                }
            }

            IwTArray<IwPolyEdge> nP;
            // Positions and vertices are passed in the same order, one entry per corner.
            IwPolyFace resultant = pBrep.CreateFaceAndGlueEdges(vectorArray, innerPolyVertArray,out nP);
            // Flips the new face so that its normal is opposite to the winding in which the loop
            // was traced.
            resultant.ReverseOrientation();
            return resultant;
        }
        /// <summary>
        /// Tries to close a loop through the end of curve first, then through its start. Returns
        /// true and records the face if either works, and false for a done segment or when neither
        /// direction closes.
        /// </summary>
        protected bool CreateFaceFromSegment(IwCurveSegment curve, IwPolyBrep pBrep, ref HashSet<IwPolyVertex> usedVerts)
        {
            if (curve.isDone == true)
            {
                return false;
            }
            IwPolyFace faceFormed = CreateFaceFromSegmentAndPoint(curve, curve.GetEndPoint(), pBrep, ref usedVerts);
            if (faceFormed == null)
            {
                faceFormed = CreateFaceFromSegmentAndPoint(curve, curve.GetStartPoint(), pBrep, ref usedVerts);
            }
            if (faceFormed == null)
            {
                return false;
            }

            createdFaces.Add(faceFormed);
            return true;
        }
        /// <summary>
        /// Deletes only the faces recorded by the last execution.
        /// </summary>
        public override IwModelerErrorCodes Undo(IwPolyBrep polyBrep)
        {
            foreach (IwPolyFace pF in createdFaces)
            {
                polyBrep.DeletePolyFace(pF);
            }
            return IwModelerErrorCodes.Success;
        }
    }
}

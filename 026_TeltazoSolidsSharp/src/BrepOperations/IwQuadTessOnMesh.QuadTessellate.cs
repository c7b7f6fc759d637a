/*
 * Splits a quad strip across one edge and drapes the new vertices onto the underlying mesh, with
 * helpers that pick split points by arc length, plus two splitters for pentagon and triangle
 * faces. The main method tries three cases in order. Around a sharp quad it snaps short
 * neighbouring edges together. A start edge that already meets the chord height on the mesh is
 * split once. Otherwise it walks a path over the mesh between the edge's end points and walks a
 * second path across the strip. It chooses 3, 5 or 7 equal arc-length divisions, moves the new
 * vertices onto both paths and then smooths them.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;
using A = Teltazo.SolidsSharp.Core.IwAssert;


namespace Teltazo.SolidsSharp.BrepOperations
{
    #region -                 class IwQuadTessOnMesh
    public partial class IwQuadTessOnMesh : IwQuadTessellator
    {
        #region -------------------- Private / Protected Methods  ---------

        /// <summary>
        /// Subdivides the quads starting at the StartEdge and moves the new vertices
        /// onto paths that are walked over the mesh.
        /// Short edges around a sharp quad are snapped together first, and an edge that
        /// already satisfies the chord height on the mesh is simply subdivided once.
        /// </summary>
        /// <param name="allQuadFaces"></param>
        /// <param name="startEdge"></param>
        /// <param name="facesToTest"></param>
        /// <param name="forceLoop"></param>
        private void QuadTessellateBetween2VerticesOnMesh(IwTArray<IwPolyFace> allQuadFaces, IwPolyEdge startEdge, IwTArray<IwPolyFace> facesToTest, bool forceLoop = false)
        {
            #region ----- Leave if CCW direction is radial ----------------
                 // Finds the faces across the CCW and CW neighbours of startEdge, or null at a
                 // boundary.
                 IwPolyFace radialCCWQuadFace = null;
            if (startEdge.CCWPolyEdge.Radial != null)
                radialCCWQuadFace = startEdge.CCWPolyEdge.Radial.PolyFace;

            IwPolyFace radialCWQuadFace = null;
            if (startEdge.CWPolyEdge.Radial != null)
                radialCWQuadFace = startEdge.CWPolyEdge.Radial.PolyFace;

            // Unless forced, stops when the face across startEdge is also the face across a side
            // edge, because the neighbour already wraps around this quad. startEdge.Radial must be
            // non-null here.
            if (!forceLoop)
                if (startEdge.Radial.PolyFace == radialCCWQuadFace || startEdge.Radial.PolyFace == radialCWQuadFace)
                    return;
            #endregion 

            #region -----------  Prepare facesToTest / allQuadFaces -----------
            // facesToTest is cleared or created so that each DoubleEdgeSubdivide call below fills
            // it from empty.
            if (facesToTest != null) 
                facesToTest.ReSet();
            else
                facesToTest = new IwTArray<IwPolyFace>();
            #endregion

            #region -------------- Squash quads that are less than 60 degrees ---------
            double quadMinAngle, quadMaxAngle;
            // The angles are in degrees; a minimum below 60 marks the quad as sharp and switches
            // on the snapping branch.
            ComputeQuadMinMaxAngles(startEdge.PolyFace, out quadMinAngle, out quadMaxAngle);

            // startEdge is always added first, so the set grows past one entry only when a short
            // side edge and its radial join it.
            HashSet<IwPolyEdge> edgesFromShortEdgesAroundThis = new HashSet<IwPolyEdge>();
            if (quadMinAngle < 60 && !forceLoop)
            {

                #region ----------------------- Do the simple case first -----------------------
                // When all three edges have tached radials and the quad's four vertices lie on a
                // line, nothing is split.
                bool startTached = HasTachedRadialPolyEdge(startEdge);
                bool ccwTached = HasTachedRadialPolyEdge(startEdge.CCWPolyEdge);
                bool cwTached = HasTachedRadialPolyEdge(startEdge.CWPolyEdge);
                if (startTached && ccwTached && cwTached)
                {
                    bool colinear;
                    AreFourVerticesOfQuadColinear(startEdge, out colinear);
                    if (colinear)
                        return;
                }
                else
                {
                    // Despite its name, cwAngle is measured at startEdge itself, while ccwAngle is
                    // measured at the CCW edge.
                    double cwAngle = ComputeEdgeAngle(startEdge);
                    double ccwAngle = ComputeEdgeAngle(startEdge.CCWPolyEdge);
                    bool allAdd = edgesFromShortEdgesAroundThis.Add(startEdge);
                    if (cwAngle < 60)
                    {
                        IwPolyEdge cw = startEdge.CWPolyEdge;
                        // The side edge must be manifold because its Radial is added as well. A
                        // null radial would put null into the set.
                        if (cw.IsManifold() && !cwTached)
                        {
                            bool startAdd = edgesFromShortEdgesAroundThis.Add(cw);
                            bool radialAdd = edgesFromShortEdgesAroundThis.Add(cw.Radial);
                        }
                    }
                    if (ccwAngle < 60)
                    {
                        IwPolyEdge ccw = startEdge.CCWPolyEdge;
                        if (ccw.IsManifold() && !ccwTached)
                        {
                            bool startAdd = edgesFromShortEdgesAroundThis.Add(ccw);
                            bool radialAdd = edgesFromShortEdgesAroundThis.Add(ccw.Radial);
                        }
                    }
                }
                #endregion 
            }
            #endregion

            #region --------------------- Handle Edges That Need Snapping ---------------------
            // At least one side edge joined startEdge, so all collected edges are split together
            // and no mesh walk is made.
            if (edgesFromShortEdgesAroundThis.Count > 1)
            {
                #region ------------------------ Main Line ----------------------

                IwPolyBrep.DoubleEdgeSubdivide(edgesFromShortEdgesAroundThis, facesToTest, false);

                #region ----- Figure out the length of the divisons ---------
                var segmentEdgesThatAlreadyExist = new IwTArray<IwPolyEdge>();
                // next is the matching edge in the face across startEdge's CCW edge, so it lies on
                // the new subdivision line.
                IwPolyEdge next = startEdge.CCWPolyEdge.Radial.CCWPolyEdge;
                // New vertices take the older-numbered age of the two end points of startEdge,
                // using the larger value.
                int age = Math.Max(startEdge.StartVertex.GetAge(), startEdge.EndVertex.GetAge());
                
                AddVertex(next.StartVertex, age, null);
                AddVertex(next.EndVertex, age, null);
                
                segmentEdgesThatAlreadyExist.Add(next);
                // Each CCW.CCW.Radial step crosses to the opposite edge of the next quad, so the
                // chain follows the new line for up to four edges and stops at a boundary.
                IwPolyEdge next2 = next.CCWPolyEdge.CCWPolyEdge.Radial;
                if (next2 != null)
                {
                    segmentEdgesThatAlreadyExist.Add(next2);
                    IwPolyEdge next3 = next2.CCWPolyEdge.CCWPolyEdge.Radial;
                    if (next3 != null)
                    {
                        segmentEdgesThatAlreadyExist.Add(next3);
                        IwPolyEdge next4 = next3.CCWPolyEdge.CCWPolyEdge.Radial;
                        if (next4 != null)
                            segmentEdgesThatAlreadyExist.Add(next4);
                    }
                }


                var verticesToEval = new IwTArray<IwPolyVertex>();
                foreach (var edge in segmentEdgesThatAlreadyExist)
                {
                    // next's vertices were already registered by AddVertex above, so only the
                    // later edges have their vertices refreshed and smoothed.
                    if(edge == next)
                        continue;

                    verticesToEval.Add(edge.StartVertex);
                    verticesToEval.Add(edge.EndVertex);
                    UpdateVertexOrdinal(edge.StartVertex);
                    UpdateVertexOrdinal(edge.EndVertex);
                }

                // One normal, taken from the last chained edge's face, is used to drop every edge
                // in the chain.
                var normal = segmentEdgesThatAlreadyExist.LastElement.PolyFace.GetNormal(true);
                foreach (var edge in segmentEdgesThatAlreadyExist)
                    DropEdgeToMeshAlongNormal(edge, normal);
                

                SmoothInteriorVertices(verticesToEval, MinBoundaryEdgeLength / SmoothingConvergenceRatio);

                #endregion 
                return;
                #endregion 
            }
            #endregion

            #region ------------------------ If the distance is short / straight, then this is simple ------
            // The chord tolerance is a tenth of the maximum edge length; for example, a maximum of
            // 5 gives 0.5.
            var cf = Maximum3DEdgeLength / 10;
            if (Mesh.DoesSegmentSatisfyChordHeight(startEdge.StartPoint, startEdge.EndPoint, cf))
            {
                HashSet<IwPolyEdge> edgesFromShortEdgesAroundThat = new HashSet<IwPolyEdge>();
                bool add = edgesFromShortEdgesAroundThat.Add(startEdge);
                int age = Math.Max(startEdge.StartVertex.GetAge(), startEdge.EndVertex.GetAge());
                IwPolyEdge nextStartOnOther = startEdge.CCWPolyEdge;
                // One subdivision is made and the new edges are only snapped to the closest mesh
                // points; no path is walked.
                IwPolyBrep.DoubleEdgeSubdivide(edgesFromShortEdgesAroundThat, facesToTest, false);
                
                // A null radial means startEdge's CCW side is on a boundary, so there is no far
                // edge to drop.
                if (startEdge.CCWPolyEdge.Radial != null)
                {
                    IwPolyEdge ccwRight = startEdge.CCWPolyEdge.Radial.CCWPolyEdge;
                    DropEdgeToMeshUsingClosestPoint(ccwRight);
                    IwPolyEdge ccwRight2 = ccwRight.CCWPolyEdge.CCWPolyEdge.Radial;
                    if (ccwRight2 != null)
                        DropEdgeToMeshUsingClosestPoint(ccwRight2);
                }
                // Registers the two vertices that the split inserted: the new end of startEdge and
                // the start of the piece before nextStartOnOther.
                AddVertex(startEdge.EndVertex, age, null);
                AddVertex(nextStartOnOther.CWPolyEdge.StartVertex, age, null);
                return;
            }
            #endregion
            
            var pathPoints = new IwTArray<IwVector3d>();

            bool origIsCurve = quadMinAngle < 60;

            double angleClassificationOfEdgeEndPointNormals;
            var normalOnEdge = GetAverageNormalAroundEdge(startEdge, origIsCurve, out angleClassificationOfEdgeEndPointNormals);
            // Walks over the mesh from start to end point, steered by the averaged normal. If the
            // walk fails, the method returns before any topology has changed.
            if (!Teltazo.SolidsSharp.Mesh.IwStepAlongMesh.CanCircularWalkBetweenPointsOnMeshWithNormal(Mesh, startEdge.Tolerance, startEdge.StartPoint, startEdge.EndPoint, 20, 10 * Maximum3DEdgeLength, normalOnEdge, pathPoints))
            {
                IwAssert.Message("IwQuadTessOnMesh edge unusable to drape over mesh.");
                return;
            }

            #region ------ Compute total walking distance ------

            // The total walking distance is the arc length of the walked path and is compared
            // below with the straight edge length.
            double totalWalkingDistance = 0;

            for (int i = 1; i < pathPoints.Size; i++)
            {
                totalWalkingDistance += pathPoints[i - 1].DistanceBetween(pathPoints[i]);
            }

            // The result is the summed turning angle of the path in degrees, not a length.
            var pathTotallyAngles = GetTotalLengthsTotalAngles(pathPoints);


            #endregion

            #region -------- Walk the other direction to gather anotherDirectionPts -------

            IwTArray<IwVector3d> anotherDirectionPts = new IwTArray<IwVector3d>();
            // A second walk runs across the strip, between the midpoints of the CW and CCW edges.
            // Vertices on the opposite side of the strip are placed on it.
            if (!Teltazo.SolidsSharp.Mesh.IwStepAlongMesh.CanCircularWalkBetweenPointsOnMeshWithNormal(Mesh, startEdge.Tolerance, startEdge.CWPolyEdge.Evaluate(.5), startEdge.CCWPolyEdge.Evaluate(.5), 10, 10 * Maximum3DEdgeLength, normalOnEdge, anotherDirectionPts))
            {
                IwAssert.Message("IwQuadTessOnMesh edge unusable to drape over mesh.");
                return;
            }

            // Drops the second point and then the second-to-last point, keeping both end points of
            // the cross path.
            anotherDirectionPts.RemoveAt(1);
            anotherDirectionPts.RemoveAt(anotherDirectionPts.Size - 2);
            #endregion

            // A straighter path gets fewer divisions; for example, 80 degrees of turning gives
            // 80/35 = 2, plus 1, so 3.
            int itter = (int)(pathTotallyAngles / 35) + 1;


            double startLength = startEdge.Length();
            // A path close to the edge length overrides the angle count: under 1.5 times the edge
            // length gives 3, and under 2 times gives 5.
            if (totalWalkingDistance < 1.5 * startLength)
            {
                itter = 3;
            }
            else if (totalWalkingDistance < 2 * startLength)
            {
                itter = 5;
            }

            // A path more than ten times the straight edge is rejected, and nothing is split.
            if (totalWalkingDistance > 10 * startEdge.Length())
            {
                IwAssert.Message("Length too different");
                return;
            }

            int subdiv;
            var fractions = new IwTArray<double>();

            // Sharp quads are always split in thirds.
            if (quadMinAngle < 60)
                itter = 3;

            // The fractions mark interior division points; subdiv is half their count because each
            // pass places one point from each end.
            if (itter <= 3)
            {
                subdiv = 1;
                fractions.Add(1.0 / 3);
                fractions.Add((2.0 / 3.0));
            }
            else if (itter <= 5)
            {
                fractions.Add(.2);
                fractions.Add(.4);
                fractions.Add(.6);
                fractions.Add(.8);
                subdiv = 2;
            }
            else
            {
                fractions.Add(1.0 / 7.0);
                fractions.Add(2.0 / 7.0);
                fractions.Add(3.0 / 7.0);
                fractions.Add(4.0 / 7.0);
                fractions.Add(5.0 / 7.0);
                fractions.Add(6.0 / 7.0);
                subdiv = 3;
            }

            // If the smallest distance will be less than the Minimum 3D Length set in the SolidOptions
            // class. This is not letting that happen. Then you may need to check whether
            // you have a different scale than 1 on the model, and have updated the Min / Max Length for the new scale.
            #region ------------------------------------------------------------
            //
            // Check if we will make an edge shorter than Minimum3DEdgeLength
            //
            if (itter > 5)
            {
                // A very large starting value for the minimum gap between neighbouring division
                // points on the path.
                var dist = 1.7976931348623158e+307;
                for (int i = 1; i < fractions.Size; i++)
                {
                    IwVector3d v = WhereWillIBe(fractions[i - 1], pathPoints);
                    IwVector3d v1 = WhereWillIBe(fractions[i], pathPoints);
                    var distanceBetween = v.DistanceBetween(v1);
                    if (distanceBetween < dist)
                        dist = distanceBetween;
                }
                // If seven divisions would make an edge shorter than Minimum3DEdgeLength, the
                // method falls back to five and the check below runs again.
                if (dist < Minimum3DEdgeLength)
                {
                    itter = 5;
                    fractions.ReSet();
                    fractions.Add(.2);
                    fractions.Add(.4);
                    fractions.Add(.6);
                    fractions.Add(.8);
                    subdiv = 2;
                }
            }

            if (itter == 5)
            {
                var dist = 1.7976931348623158e+307;
                for (int i = 1; i < fractions.Size; i++)
                {
                    IwVector3d v = WhereWillIBe(fractions[i - 1], pathPoints);
                    IwVector3d v1 = WhereWillIBe(fractions[i], pathPoints);
                    var distanceBetween = v.DistanceBetween(v1);
                    if (distanceBetween < dist)
                        dist = distanceBetween;
                }
                // Too short with five divisions, so the method falls back to thirds.
                if (dist < Minimum3DEdgeLength)
                {
                    itter = 3;
                    fractions.ReSet();
                    fractions.Add(1.0 / 3);
                    fractions.Add((2.0 / 3.0));
                    subdiv = 1;
                }
            }


            if (itter == 3)
            {
                var dist = 1.7976931348623158e+307;
                for (int i = 1; i < fractions.Size; i++)
                {
                    IwVector3d v = WhereWillIBe(fractions[i - 1], pathPoints);
                    IwVector3d v1 = WhereWillIBe(fractions[i], pathPoints);
                    var distanceBetween = v.DistanceBetween(v1);
                    if (distanceBetween < dist)
                        dist = distanceBetween;
                }
                if (dist < Minimum3DEdgeLength)
                {
                    // Even thirds would be too short, so the edge is left unsplit.
                    return;
                }
            }
            #endregion

            IwPolyEdge workingOnEdge = startEdge;
            var newXYVertices = new IwTArray<IwPolyVertex>();
            
            // Each pass splits the current middle edge, then moves its two new vertices to the
            // outermost fractions still left. For sevenths: pass 1 uses 1/7 and 6/7, pass 2 uses
            // 2/7 and 5/7, and pass 3 uses 3/7 and 4/7.
            for (int i = 0; i < subdiv; i++)
            {
                IwPolyEdge nextStartOnOther = workingOnEdge.CCWPolyEdge;

                HashSet<IwPolyEdge> edgesFirst = new HashSet<IwPolyEdge>();
                bool add = edgesFirst.Add(workingOnEdge);

                IwPolyBrep.DoubleEdgeSubdivide(edgesFirst, facesToTest, false);

                // nextx is the matching edge in the neighbouring quad. nextx2 is one quad further
                // across; its vertices are collected for smoothing.
                IwPolyEdge nextx = workingOnEdge.CCWPolyEdge.Radial.CCWPolyEdge;
                IwPolyEdge nextx2 = nextx.CCWPolyEdge.CCWPolyEdge.Radial;

                newXYVertices.Add(nextx2.StartVertex);
                newXYVertices.Add(nextx2.EndVertex);

                // The vertex on startEdge's line goes onto pathPoints, and its partner on the CCW
                // side goes onto the cross path, at the same fraction.
                workingOnEdge.EndVertex.Point = WhereWillIBe(fractions.FirstElement, pathPoints);
                workingOnEdge.CCWPolyEdge.EndVertex.Point = WhereWillIBe(fractions.FirstElement, anotherDirectionPts);
                fractions.RemoveFirst();

                // The same placement is done at the other end using the last remaining fraction.
                // It must run after RemoveFirst so that the two ends never use the same value.
                nextStartOnOther.CWPolyEdge.StartVertex.Point = WhereWillIBe(fractions.LastElement, pathPoints);
                nextStartOnOther.CWPolyEdge.CWPolyEdge.StartVertex.Point = WhereWillIBe(fractions.LastElement, anotherDirectionPts);
                fractions.RemoveLast();

                AddVertex(workingOnEdge.EndVertex, workingOnEdge.StartVertex.GetAge(), null);
                AddVertex(nextStartOnOther.CWPolyEdge.StartVertex, workingOnEdge.StartVertex.GetAge(), null);
                UpdateVertexOrdinal(nextx.StartVertex);
                UpdateVertexOrdinal(nextx.EndVertex);
                
                // Advances to the middle piece left by this split, which the next pass subdivides
                // again.
                workingOnEdge = workingOnEdge.CCWPolyEdge.Radial.CCWPolyEdge;
            }

            if (newXYVertices.Size > 0)
            {
                // Smooths the collected far-side vertices once every pass has moved its points.
                SmoothInteriorVertices(newXYVertices, MinBoundaryEdgeLength / SmoothingConvergenceRatio);
            }
        }
        
        /// <summary>
        /// Sums the angle in degrees between each pair of consecutive path segments. For a path
        /// that turns 90 degrees twice, the result is 180.
        /// </summary>
        private double GetTotalLengthsTotalAngles(IwTArray<IwVector3d> pathPoints)
        {
            double returnAngleInDegrees = 0;

            for (int i = 2; i < pathPoints.Size; i++)
            {
                IwVector3d first = pathPoints[i - 1] - pathPoints[i - 2];
                IwVector3d second = pathPoints[i] - pathPoints[i - 1];
                // Segments with length up to 1e-12 (squared length 1e-24) have no usable direction
                // and are skipped.
                if (first.LengthSquared() <= (1E-24) || second.LengthSquared() <= (1E-24))
                    continue;

                var angleInDegrees = first.AngleBetweenInDegrees(second);
                returnAngleInDegrees += angleInDegrees;
            }
            return returnAngleInDegrees;
        }

        /// <summary>
        /// Returns the point at a fraction of the path's arc length, snapped onto the mesh when
        /// possible. Example: segment lengths 3 and 1, fraction 0.5 → target 2 → 2 units along the
        /// first segment.
        /// </summary>
        private IwVector3d WhereWillIBe(double fraction, IwTArray<IwVector3d> pathPoints)
        {

            double length = 0;

            for (int i = 1; i < pathPoints.Size; i++)
            {
                length += pathPoints[i-1].DistanceBetween(pathPoints[i]);
            }

            double distanceIWant = fraction * length;

            IwVector3d whereIWillBe = IwVector3d.Zero;
            double distTraveled = 0;
            for (int i = 1; i < pathPoints.Size; i++)
            {
                var dist = pathPoints[i - 1].DistanceBetween(pathPoints[i]);
                // The first segment whose end reaches the target distance holds the point. The
                // position is interpolated inside that segment.
                if (dist + distTraveled >= distanceIWant)
                {
                    var remaining = distanceIWant - distTraveled;
                    var unit = pathPoints[i] - pathPoints[i - 1];
                    unit.Unitize();
                    whereIWillBe = pathPoints[i - 1] + remaining*unit;
                    break;
                }
                distTraveled += dist;
            }

            bool b;
            IwVector3d meshPoint;
            // Projects the point onto the mesh; if no closest point is found, the unprojected
            // point (or the zero vector for a path with fewer than two points) is returned.
            Mesh.ClosestPoint(whereIWillBe, 1.0e-12, out b, out meshPoint);
            if (b)
                return meshPoint;
            return whereIWillBe;
        }

        /// <summary>
        /// Splits a face with one new edge between the start vertices of a paired
        /// startEdges[i]/endEdges[i]. It returns false when no pair works or the split fails.
        /// </summary>
        private bool QuadTessellatePentagon(IwTArray<IwPolyEdge> startEdges, IwTArray<IwPolyEdge> endEdges)
        {
            #region ---------------------- Find two closest ---------
            IwTArray<IwPolyEdge> allVertEdges = new IwTArray<IwPolyEdge>();
            double maximum = 0;
            IwPolyEdge q = null;
            IwPolyEdge r = null;
            int sumEdgeCountNear = 1000;
            // startEdges and endEdges are indexed together, so endEdges must have at least as many
            // entries.
            for (int i = 0; i < startEdges.Size; i++)
            {
                IwPolyEdge partA = startEdges[i];
                partA.StartVertex.GetStartingPolyEdges(allVertEdges);
                int counta = allVertEdges.Size;
                IwPolyEdge endB = endEdges[i];
                // Pairs where one edge directly follows the other are skipped, because their start
                // vertices are already joined by an existing edge.
                if (partA.CCWPolyEdge == endB)
                    continue;
                if (endB.CCWPolyEdge == partA)
                    continue;
                endB.StartVertex.GetStartingPolyEdges(allVertEdges);
                int countb = allVertEdges.Size;
                // The sum is built from the array sizes after each vertex query. A lower sum means
                // fewer edges meet at the two vertices.
                int sum = counta + countb;
                var distance = partA
                    .StartPoint
                    .DistanceBetween(endB.StartPoint);
                IwPolyEdge manifoldEdge1, manifoldEdge2;
                // Only pairs that can form a manifold edge inside the face are considered.
                if (!partA.PolyFace.CanMakeManifoldEdge(partA.StartVertex, endB.StartVertex, out manifoldEdge1, out manifoldEdge2))
                    continue;
                // Both branches take the pair whenever its sum beats the best so far. The distance
                // is only recorded, so the lowest sum wins, with the earliest such pair kept on
                // ties.
                if (distance > maximum && sum < sumEdgeCountNear)
                {
                    sumEdgeCountNear = sum;
                    maximum = distance;
                    q = partA;
                    r = endB;
                }
                else if (sum < sumEdgeCountNear)
                {
                    sumEdgeCountNear = sum;
                    maximum = distance;
                    q = partA;
                    r = endB;
                }
            }
            // Every pair was skipped, or none had a sum below 1000.
            if (q == null)
                return false;
            #endregion

            IwPolyEdge firstEdge = q;
            IwPolyEdge lastEdge = r;

            IwPolyFace face = firstEdge.PolyFace;
            IwPolyEdge newPolyEdge;
            IwPolyFace newPolyFace;
            // Both faces left by the split are recorded as quads.
            var returnValue = SplitFaceBetweenVertices(firstEdge.PolyFace, firstEdge.StartVertex, lastEdge.StartVertex, out newPolyEdge, out newPolyFace, false);
            if (!returnValue)
                return false;
            AddQuad(newPolyFace);
            AddQuad(face);

            return true;

        }


        /// <summary>
        /// Adds a vertex at the centroid of the three edges' start points and joins it to each of
        /// them, giving three faces that are recorded as quads.
        /// </summary>
        private bool QuadTessellateTriangleWithPoint(IwPolyEdge e1, IwPolyEdge e2, IwPolyEdge e3)
        {
            
            // The centroid is the plain average of the three start points.
            IwVector3d center = (e1.StartPoint + e2.StartPoint + e3.StartPoint) / 3;
            IwPolyVertex newV;
            IwPolyEdge newE;
            IwPolyLoop newL;
            IwPolyFace pf1, pf2;
            
            IwPolyFace pf0 = e1.PolyFace;
            // Places the centre as a lone vertex loop inside e1's face and then ties it to e1's
            // start vertex. The later edges in e2's and e3's faces need this connected vertex.
            pf0.MakeSingleVertexLoop(center, e1.Tolerance, out newV, out newE, out newL);
            pf0.MakeEdgeToSingleVertexLoop(e1.StartVertex, newV, true, out newE);
            
            // The edges from e2's and e3's start vertices split the face further. pf1 and pf2 are
            // the faces these splits create.
            e1.PolyBrep.MakeEdgeInFace(e2.PolyFace, e2.StartVertex, newV, e2.Tolerance, out newE, out newL, out pf1, false, false);
            e3.PolyBrep.MakeEdgeInFace(e3.PolyFace, e3.StartVertex, newV, e3.Tolerance, out newE, out newL, out pf2, false, false);
            
            AddQuad(pf0);
            AddQuad(pf1);
            AddQuad(pf2);
            // The centre vertex is registered at the current pave level rather than at the age of
            // the triangle's corners.
            AddVertex(newV, CurrentPaveLevel, null);
            return true;

        }
        #endregion
    }
    #endregion
}

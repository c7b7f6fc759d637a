/*
 * Supplies the geometric helpers a quad paver uses while it grows quads over a triangle mesh:
 * edge-length tests, normal estimates at edges and vertices, moving edges back onto the mesh, and
 * local subdivisions that turn a front around sharp corners. Normals come first from quads already
 * processed and fall back to closest-point queries on this.Mesh, and edge normals feed the turning
 * angle that PreventingAreaInside measures. ComputeEdgePairInflection and CheckEdgeLengths change
 * topology through CreateThreeQuadsAlongEdge or IwPolyBrep subdivision. They then move the new
 * vertices onto the mesh and register them with AddVertex, using the larger age of the original
 * edge's two endpoints. PaveRows keeps asking the shape for a row at CurrentPaveLevel and paves
 * it, until no row is left or a row collapses the shape's face.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SolidsSharp.BrepOperations
{
    public partial class IwQuadTessHardSurface : IwQuadTessellatorCommon
    {
        /// <summary>
        /// Returns true when the endpoints are closer than Minimum3DEdgeLength, so true marks an
        /// edge too short to keep; a distance exactly equal to the minimum returns false.
        /// </summary>
        private bool IsCoplanarDefinedEdgeWithMinLength(IwVector3d p1, IwVector3d p2)
        {
            if (p1.DistanceBetween(p2) < Minimum3DEdgeLength)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Accepts edges up to and including Maximum3DEdgeLength; only a strictly longer edge
        /// fails.
        /// </summary>
        private bool CheckValid3DEdgeLength(IwPolyEdge pe)
        {
            if (pe.Length() > this.Maximum3DEdgeLength)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Searches 35 directions around the edge axis for the one whose ray from the edge midpoint
        /// hits the mesh soonest, with disfavoured directions scored at three times their distance.
        /// d receives that weighted distance; if no ray hits, d stays at the huge start value and
        /// the zero vector is returned.
        /// </summary>
        private IwVector3d ComputeSurfaceNormal(IwPolyEdge pe, bool useQuadOnly, out double d)
        {

            IwVector3d normal = IwVector3d.Zero;
            IwVector3d radialNormal = IwVector3d.Zero;

            if (pe.PolyFace.GetNumberOfPolyEdges() == 4)
            {
                normal = pe.PolyFace.GetNormal(true);
                // The * operator is the cross product here, so radialNormal lies in the face
                // plane, perpendicular to the edge direction.
                radialNormal = normal * pe.CCWVector;

            }
            else
            {
                if (pe.Radial != null)
                {
                    if (pe.Radial.PolyFace.GetNumberOfPolyEdges() == 4)
                    {
                        normal = pe.Radial.PolyFace.GetNormal(true);
                        radialNormal = normal * pe.Radial.CCWVector;

                    }
                }
            }

            // The candidate directions are the in-plane unit vector unity rotated about the
            // unitized edge direction a, so every candidate is perpendicular to the edge.
            IwVector3d centerp = pe.Evaluate(0.5);
            IwVector3d a = pe.CCWVector;
            a.Unitize();
            IwVector3d unitx, unity, unitz;
            a.MakeUnitOrthoVectors(null, out unitx, out unity, out unitz);

            IwVector3d x = unity;

            IwVector3d ret = IwVector3d.Zero;
            // Starts just below double.MaxValue so that the first weighted hit always replaces it.
            double closestDist = 1.7976931348623158e+307;
            int numAngles = 36;

            IwVector3d vectorToTestNormal;
            // Runs from the midpoint of the edge two CCW steps ahead, which in a quad is the
            // opposite edge, to this edge's midpoint, giving the direction across the face.
            vectorToTestNormal = centerp - pe.CCWPolyEdge.CCWPolyEdge.Evaluate(0.5);

            // Starting at icnt = 1 tests angles 10, 20, ... 350 degrees; the unrotated direction
            // at 0 degrees is never tried.
            for (int icnt = 1; icnt < numAngles; icnt++)
            {
                double angle = 360.0 * icnt / numAngles;

                IwAxis2Placement rotPlace = new IwAxis2Placement(false);
                rotPlace.RotateAboutAxisDegrees(angle, a);
                IwVector3d newNormal = rotPlace.TransformVector(x);
                newNormal.Unitize();

                double minAngle1 = 33.0;

                double weight = 1.0;
                // In quad-only mode, a direction is penalised when it is more than 15 degrees off
                // perpendicular to the across-face vector, for example at 60 degrees it gets
                // weight 3.
                if (useQuadOnly)
                {
                    // prefer angles close to 90 degrees
                    double ang = vectorToTestNormal.AngleBetweenInDegrees(newNormal);
                    if ((ang < 75.0) || (ang > 105.0))
                    {
                        weight = 3.0;
                    }
                }
                else
                {
                    // The weighting against the reference quad applies only when a quad normal was
                    // found.
                    if (normal.LengthSquared() > 1e-24)
                    {

                        double ang = 0;

                        // Directions within 80 degrees of the in-plane vector radialNormal are
                        // penalised, which favours directions away from that side of the edge.
                        if (newNormal.AngleBetweenInDegrees(radialNormal) < 80.0)
                        {
                            weight = 3.0;
                        }

                        // For unit vectors the dot product is below 1 in all but the parallel
                        // case, and then the angle is measured against the reversed candidate; a
                        // result above 33 degrees triples the weight.
                        if (newNormal.Dot(normal) < 1.0)
                        {
                            IwVector3d negPlaneNormal = -newNormal;
                            ang = normal.AngleBetweenInDegrees(negPlaneNormal);
                        }
                        else
                        {
                            ang = normal.AngleBetweenInDegrees(newNormal);
                        }

                        if (ang > minAngle1)
                        {
                            weight = 3.0;
                        }
                    }
                }

                bool rayRet;
                IwVector3d pointOnMesh;
                IwVector3d pointOnMeshNormal;
                int faceId;
                // The ray has unlimited length, so a hit anywhere on the mesh counts.
                this.Mesh.RayFireOnMesh(centerp, newNormal, 1.7976931348623158e+307, 1e-12, out rayRet, out pointOnMesh, out pointOnMeshNormal, out faceId);
                if (rayRet)
                {
                    // Example: a penalised hit at 2 scores 6 and loses to a preferred hit at 5,
                    // which scores 5.
                    double d1 = weight * pointOnMesh.DistanceBetween(centerp);
                    if (d1 < closestDist)
                    {
                        closestDist = d1;
                        ret = newNormal;
                    }
                }
            }

            d = closestDist;
            return ret;
        }

        /// <summary>
        /// Reports the smallest and largest corner angle of a face, each measured in degrees
        /// between one edge's CW vector and the next edge's CCW vector.
        /// </summary>
        public void ComputeQuadMinMaxAngles(IwPolyFace quadFace, out double minAngle, out double maxAngle)
        {
            IwExtent1d ext = new IwExtent1d();
            ext.Init();

            IwTArray<IwPolyEdge> pea = quadFace.GetPolyEdges();
            // Appending the first edge again makes the loop also compare the last edge with the
            // first, so a quad yields four corner angles.
            pea.Add(pea.FirstElement);
            for (int i = 1; i < pea.Size; i++)
            {
                IwPolyEdge pe1 = pea[i - 1];
                IwPolyEdge pe2 = pea[i];
                double ang;
                ang = pe1.CWVector.AngleBetweenInDegrees(pe2.CCWVector);
                ext.AddValue(ang);
            }
            minAngle = ext.Min;
            maxAngle = ext.Max;
        }

        /// <summary>
        /// Picks a direction with the quad-only search in ComputeSurfaceNormal and hands both
        /// endpoints of the edge to MoveVerticesToProject along it; the hit distance is not used.
        /// </summary>
        private void DropEdgeToMeshAlongSurfaceNormal(IwPolyEdge pe)
        {
            double d;
            IwVector3d normal = ComputeSurfaceNormal(pe, true, out d);
            IwTArray<IwPolyVertex> vertexAndNormal = new IwTArray<IwPolyVertex>();
            vertexAndNormal.Add(pe.StartVertex);
            vertexAndNormal.Add(pe.EndVertex);

            MoveVerticesToProject(vertexAndNormal, normal);
        }

        /// <summary>
        /// The closest-point search is limited to a radius of twice Maximum3DEdgeLength; outside it
        /// the method returns false.
        /// </summary>
        public bool CanDropPointOnMeshUsingClosestPoint(IwVector3d point, out IwVector3d pointOnMesh, out IwVector3d normalOnMesh)
        {
            if (this.Mesh.CanGetClosestPointOnMeshWithRadius(point, Maximum3DEdgeLength * 2.0, 1e-12, out pointOnMesh, out normalOnMesh))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Moves each endpoint to its closest mesh point within twice Maximum3DEdgeLength; an
        /// endpoint with no mesh point in range keeps its position, independently of the other.
        /// </summary>
        public void DropEdgeToMeshUsingClosestPoint(IwPolyEdge edge)
        {
            IwVector3d pointOnMesh, normalOnMesh;
            if (this.Mesh.CanGetClosestPointOnMeshWithRadius(edge.StartPoint, Maximum3DEdgeLength * 2.0, 1e-12, out pointOnMesh, out normalOnMesh))
            {
                edge.StartVertex.Point = pointOnMesh;
            }
            if (this.Mesh.CanGetClosestPointOnMeshWithRadius(edge.EndPoint, Maximum3DEdgeLength * 2.0, 1e-12, out pointOnMesh, out normalOnMesh))
            {
                edge.EndVertex.Point = pointOnMesh;
            }
        }

        /// <summary>
        /// Walks over the mesh between the two endpoints under the given normal and places the
        /// endpoints at one third and two thirds of the walked path's length.
        /// </summary>
        public void DropEdgeToMeshAlongNormal(IwPolyEdge edge, IwVector3d normal)
        {
            IwTArray<IwVector3d> walkPoints = new IwTArray<IwVector3d>();
            // If the walk fails, the edge is instead moved along a direction from
            // ComputeSurfaceNormal.
            if (!IwStepAlongMesh.CanCircularWalkBetweenPointsOnMeshWithNormal(this.Mesh, edge.Tolerance, edge.StartPoint, edge.EndPoint, 10, 2.0 * Maximum3DEdgeLength, normal, walkPoints))
            {
                IwAssert.Message("");
                DropEdgeToMeshAlongSurfaceNormal(edge);
                return;
            }
            // Drops the second point and the second-to-last point before the path is measured, so
            // the thirds are taken along the reduced polyline.
            walkPoints.RemoveAt(1);
            walkPoints.RemoveAt(walkPoints.Size - 2);
            // Each placed point is snapped to the mesh by GetLargeCenterPointUsingPercent, or kept
            // on the polyline when the mesh query fails.
            edge.StartVertex.Point = GetLargeCenterPointUsingPercent(1.0 / 3.0, walkPoints);
            edge.EndVertex.Point = GetLargeCenterPointUsingPercent(2.0 / 3.0, walkPoints);
        }

        /// <summary>
        /// Turns a front at the corner between edge1 and edge2: when the angle at edge1's radial is
        /// over 145 degrees it tries to insert three quads along edge2 and places their vertices
        /// from tangent lines. Otherwise, or if that insertion does not happen, it splits the edge
        /// pair, provided edge1 is close enough to the mesh.
        /// </summary>
        private void ComputeEdgePairInflection(IwPolyEdge edge1, IwPolyEdge edge2)
        {
            double edge1Angle = ComputeAngleForRadialEdge(edge1.Radial);

            if (edge1Angle > 145.0)
            {

                // The starting tangents are the unitized CW vectors of the two edges.
                IwVector3d tan2 = edge2.CWVector;
                tan2.Unitize();
                IwVector3d tan1 = edge1.CWVector;
                tan1.Unitize();

                IwVector3d centerp1 = edge1.Evaluate(0.5);
                IwVector3d centerp2 = edge2.Evaluate(0.5);

                IwVector3d centerp1a = edge1.EndPoint;
                double edge2Angle = ComputeAngleForRadialEdge(edge2.Radial);
                bool altTan1 = false;

                // Alternative tangents are only looked for when edge1's angle is between 200 and
                // 225 degrees and edge2's is between 180 and 225 degrees, both exclusive.
                if ((edge1Angle > 200.0 && edge1Angle < 225.0)
                    && edge2Angle > 180.0 && edge2Angle < 225.0)
                {
                    IwVector3d altTan = IwVector3d.Zero;

                    IwPolyEdge altEdge = edge2.CCWPolyEdge.Radial;
                    // An alternative edge whose CW neighbour starts at a vertex of the same age as
                    // edge1's start vertex is discarded.
                    if (altEdge != null && altEdge.CWPolyEdge.StartVertex.GetAge() == edge1.StartVertex.GetAge())
                    {
                        altEdge = null;
                    }

                    // altTan1 becomes true only when an alternative edge survives and lies in a
                    // different loop from edge2's radial.
                    if (altEdge != null)
                    {
                        // if altEdge does not share a poly loop with the radial of edge2
                        if (altEdge.PolyLoop != edge2.Radial.PolyLoop)
                        {
                            altTan1 = true;
                            altTan = altEdge.CWPolyEdge.CCWVector;
                            altTan.Unitize();
                        }
                    }

                    IwVector3d altTMod = IwVector3d.Zero;
                    // altTMod comes from the face across edge1's CW neighbour and stays zero when
                    // that neighbour has no radial.
                    IwPolyEdge altTM = edge1.CWPolyEdge.Radial;
                    if (altTM != null)
                    {
                        altTMod = altTM.CCWPolyEdge.CCWVector;
                        altTMod.Unitize();
                    }
                    double tanAngle = tan2.AngleBetweenInDegrees(tan1);
                    // tanVec and alttanVec are the normalized sums, in effect the bisectors, of
                    // each original tangent with its alternative.
                    IwVector3d tanVec = altTMod + tan1;
                    IwVector3d alttanVec = altTan + tan2;
                    tanVec.Unitize();
                    alttanVec.Unitize();

                    double altTanAngle = alttanVec.AngleBetweenInDegrees(tanVec);
                    double modangle = 0;
                    // With no alternative tangent, modangle is set to 180 so that the first
                    // replacement test below cannot pass.
                    if (altTan1)
                    {
                        modangle = altTan.AngleBetweenInDegrees(altTMod);
                    }
                    else
                    {
                        modangle = 180.0;
                    }

                    bool usedModTangents = false;
                    // The alternative tangents replace the originals outright when they make an
                    // acute angle within 45 degrees of the original angle; for example, tanAngle
                    // 70 and modangle 50 differ by 20 and are used.
                    if (altTan1 && modangle < 90)
                    {
                        if (System.Math.Abs(modangle - tanAngle) < 45.0)
                        {
                            tan1 = altTMod;
                            tan2 = altTan;
                            usedModTangents = true;
                        }
                    }

                    // Failing that, the bisected tangents are used when their angle is acute and
                    // within 30 degrees of the original tangent angle.
                    if (!usedModTangents && altTan1 && altTanAngle < 90)
                    {
                        if (System.Math.Abs(altTanAngle - tanAngle) < 30.0)
                        {
                            tan1 = tanVec;
                            tan2 = alttanVec;
                        }
                    }

                }

                // m and n are the parameters along the two tangent lines, from edge1's start and
                // edge2's end, at their closest approach.
                bool retProjLine = IwGeometryUtilities.LineLineClosestPoint(edge1.StartPoint, tan1, edge2.EndPoint, tan2, out double m, out double n);

                // centerp1a is the closest point on edge1's tangent line; centerp1 is halfway to
                // it, or 66 percent of the way when edge1 is longer than twice
                // Average3DEdgeLength.
                centerp1a = edge1.StartPoint + m * tan1;
                centerp1 = edge1.StartPoint + 0.5 * m * tan1;

                if (edge1.Length() > 2.0 * Average3DEdgeLength)
                {
                    centerp1 = edge1.StartPoint + 0.66 * m * tan1;
                }

                centerp2 = edge2.EndPoint + 0.5 * n * tan2;

                // Below 180 degrees the corner vertex is the average of the two edge points; below
                // 220 degrees with no alternative tangent it is weighted two to one toward the
                // line point, e.g. (4,0,0), (2,0,0), (0,2,0) give (2.5,0.5,0).
                if (edge1Angle < 180.0)
                {
                    centerp1a = (centerp1 + centerp2) / 2.0;
                }
                else if (edge1Angle < 220 && !altTan1)
                {
                    centerp1a = (centerp1a + centerp1a + centerp1 + centerp2) / 4.0;
                }

                double tanEdge1Centerp1CW = centerp1.DistanceBetween(edge2.CWPolyEdge.StartPoint);
                double tanEdge2Centerp2CW = centerp2.DistanceBetween(edge2.CWPolyEdge.StartPoint);
                // If either new point lands farther than Maximum3DEdgeLength from the start of
                // edge2's CW neighbour, all three revert to the edge midpoints and edge1's end
                // point.
                if (tanEdge1Centerp1CW > Maximum3DEdgeLength || tanEdge2Centerp2CW > Maximum3DEdgeLength)
                {
                    centerp1 = edge1.Evaluate(0.5);
                    centerp2 = edge2.Evaluate(0.5);
                    centerp1a = edge1.EndPoint;
                }

                // edge2.Radial is read before CreateThreeQuadsAlongEdge changes the topology, so
                // innerEdge keeps referring to the edge that existed before the insertion.
                IwPolyEdge innerEdge = edge2.Radial;

                bool information;
                CreateThreeQuadsAlongEdge(edge2, true, out information);

                // information reports whether the three quads were created; only then are the
                // computed points applied and the method returns.
                if (information)
                {
                    edge2.StartVertex.Point = centerp1;
                    edge2.EndVertex.Point = centerp1a;
                    innerEdge.EndVertex.Point = centerp2;

                    // spin1 to spin3 are the radials of the three edges that follow innerEdge in
                    // CCW order around its face.
                    IwPolyEdge spin1 = innerEdge.CCWPolyEdge.Radial;
                    IwPolyEdge spin2 = innerEdge.CCWPolyEdge.CCWPolyEdge.Radial;
                    IwPolyEdge spin3 = innerEdge.CCWPolyEdge.CCWPolyEdge.CCWPolyEdge.Radial;

                    // Each neighbouring face across those edges that is not yet a processed quad
                    // also goes through Is3rdEdgeBestRhomboidSpacing.
                    bool use90 = Is3rdEdgeBestRhomboidSpacing(innerEdge);
                    IwPolyEdge spin1Iem = spin1.Radial;
                    IwPolyFace spin1PF = spin1Iem.PolyFace;
                    if (spin1PF != null)
                    {
                        if (!IsFaceProcessedQuad(spin1PF))
                        {
                            bool didComputeViable = Is3rdEdgeBestRhomboidSpacing(spin1Iem);
                        }
                    }

                    IwPolyEdge spin2Iem = spin2.Radial;
                    IwPolyFace spin2PF = spin2Iem.PolyFace;
                    if (spin2PF != null)
                    {
                        if (!IsFaceProcessedQuad(spin2PF))
                        {
                            bool didComputeViable = Is3rdEdgeBestRhomboidSpacing(spin2Iem);
                        }
                    }

                    IwPolyEdge spin3Iem = spin3.Radial;
                    IwPolyFace spin3PF = spin3Iem.PolyFace;
                    if (spin3PF != null)
                    {
                        if (!IsFaceProcessedQuad(spin3PF))
                        {
                            bool didComputeViable = Is3rdEdgeBestRhomboidSpacing(spin3Iem);
                        }
                    }

                    return;
                }
            }

            // The chord-height tolerance is one tenth of the maximum edge length, e.g. 0.5 for a
            // maximum of 5.
            double testval = (Maximum3DEdgeLength / 10.0);

            if (this.Mesh.DoesSegmentSatisfyChordHeight(edge1.StartPoint, edge1.EndPoint, testval))
            {

                // The age is taken before subdivision and is given to the vertices added below.
                int age = Math.Max(edge1.StartVertex.GetAge(), edge1.EndVertex.GetAge());

                IwTArray<IwPolyFace> pfa = new IwTArray<IwPolyFace>();
                // EdgePairSubdivide collects the faces it creates in pfa, and each of them is
                // registered as a quad.
                IwPolyBrep.EdgePairSubdivide(edge1, edge2, pfa);

                foreach (IwPolyFace pf in pfa)
                {
                    AddQuad(pf);
                }

                // After subdivision, edge1, edge2 and the edges across their CCW neighbours are
                // moved to their closest mesh points.
                this.DropEdgeToMeshUsingClosestPoint(edge1);
                this.DropEdgeToMeshUsingClosestPoint(edge2);

                if (edge1.CCWPolyEdge.Radial != null)
                {
                    IwPolyEdge pe1 = edge1.CCWPolyEdge.Radial.CWPolyEdge;
                    this.DropEdgeToMeshUsingClosestPoint(pe1);

                    IwPolyEdge pe1a = edge2.CCWPolyEdge.CWPolyEdge;
                    if (pe1a != null)
                    {
                        this.DropEdgeToMeshUsingClosestPoint(pe1a);
                    }

                }
                AddVertex(edge1.EndVertex, age);
                AddVertex(edge2.EndVertex, age);
                return;
            }
            // Reached only when neither the three-quad insertion nor the chord-height test
            // succeeded.
            IwAssert.Fails();
        }

        /// <summary>
        /// Splits edge1, and sometimes its CW or CCW neighbours with their radials, with
        /// DoubleEdgeSubdivide, then moves the resulting row of edges onto the mesh; facesIn is not
        /// read here.
        /// </summary>
        private void CheckEdgeLengths(IwTArray<IwPolyFace> facesIn, IwPolyEdge edge1, IwTArray<IwPolyFace> newFaces, bool checkedUndesirable = false)
        {
            // cwnFace is the face across edge1's CCW neighbour and ccnFace the face across its CW
            // neighbour; either stays null on a boundary.
            IwPolyFace cwnFace = null;
            IwPolyEdge ccwPolyEdgeRadial = edge1.CCWPolyEdge.Radial;
            if (ccwPolyEdgeRadial != null)
                cwnFace = ccwPolyEdgeRadial.PolyFace;
            IwPolyFace ccnFace = null;
            IwPolyEdge cwPolyEdgeRadial = edge1.CWPolyEdge.Radial;
            if (cwPolyEdgeRadial != null)
                ccnFace = cwPolyEdgeRadial.PolyFace;

            // Unless checkedUndesirable is set, nothing is done when the face across edge1 is also
            // the face across one of its neighbours.
            if (!checkedUndesirable)
            {
                if (edge1.Radial.PolyFace == cwnFace || edge1.Radial.PolyFace == ccnFace)
                    return;
            }

            // A caller-supplied list is emptied and reused; when null is passed, a local list
            // collects the faces, so the caller receives none.
            if (newFaces != null)
            {
                newFaces.ReSet();
            }
            else
                newFaces = new IwTArray<IwPolyFace>();

            double minAngleOfFace;
            double maxAngleOfFace;
            ComputeQuadMinMaxAngles(edge1.PolyFace, out minAngleOfFace, out maxAngleOfFace);
            // The corner-angle route applies only when edge1's face has a corner under 60 degrees
            // and checkedUndesirable is false.
            bool doThis1 = (minAngleOfFace < 60.0) && !checkedUndesirable;

            HashSet<IwPolyEdge> edge1Hash;
            edge1Hash = new HashSet<IwPolyEdge>();

            if (doThis1)
            {
                bool rescan1 = PreventingAreaInside(edge1);
                bool rescan4 = PreventingAreaInside(edge1.CCWPolyEdge);
                bool rescan5 = PreventingAreaInside(edge1.CWPolyEdge);

                // When all three edges report true, three quads are inserted along edge1; if that
                // does not happen, edge1Hash stays empty and the chord-height split below runs
                // instead.
                if (rescan1 && rescan4 && rescan5)
                {
                    bool didCheck;
                    CreateThreeQuadsAlongEdge(edge1, false, out didCheck);
                    if (didCheck)
                        return;
                }
                else
                {
                    double angle1 = ComputeAngleForRadialEdge(edge1);
                    double angle2 = ComputeAngleForRadialEdge(edge1.CCWPolyEdge);

                    edge1Hash.Add(edge1);
                    // A neighbour and its radial join the split only when the angle at that end is
                    // under 60 degrees, the neighbour is manifold, and its own
                    // PreventingAreaInside result was false.
                    if (angle1 < 60.0)
                    {
                        IwPolyEdge pe1 = edge1.CWPolyEdge;
                        if ((pe1.IsManifold()) && (!rescan5))
                        {
                            edge1Hash.Add(pe1);
                            edge1Hash.Add(pe1.Radial);
                        }
                    }
                    if (angle2 < 60.0)
                    {
                        IwPolyEdge pe1 = edge1.CCWPolyEdge;
                        if ((pe1.IsManifold() && (!rescan4)))
                        {
                            edge1Hash.Add(pe1);
                            edge1Hash.Add(pe1.Radial);
                        }
                    }
                }

            }


            // A count above one means at least one neighbour pair joined edge1, so a multi-edge
            // split is made instead of the single-edge split.
            if (edge1Hash.Count > 1)
            {
                IwPolyBrep.DoubleEdgeSubdivide(edge1Hash, newFaces, false);
                IwTArray<IwPolyEdge> pea2 = new IwTArray<IwPolyEdge>();
                // The row starts at the CCW edge of the face across edge1's CCW neighbour, and
                // each step moves two CCW edges over and across the radial, collecting up to four
                // edges.
                IwPolyEdge ccwEdge = edge1.CCWPolyEdge.Radial.CCWPolyEdge;
                int age = Math.Max(edge1.StartVertex.GetAge(), edge1.EndVertex.GetAge());

                AddVertex(ccwEdge.StartVertex, age);
                AddVertex(ccwEdge.EndVertex, age);

                pea2.Add(ccwEdge);
                IwPolyEdge pe;
                pe = ccwEdge.CCWPolyEdge.CCWPolyEdge.Radial;
                if (pe != null)
                {
                    pea2.Add(pe);
                    IwPolyEdge pe2;
                    pe2 = pe.CCWPolyEdge.CCWPolyEdge.Radial;
                    if (pe2 != null)
                    {
                        pea2.Add(pe2);
                        IwPolyEdge pe3a;
                        pe3a = pe2.CCWPolyEdge.CCWPolyEdge.Radial;
                        if (pe3a != null)
                        {
                            pea2.Add(pe3a);
                        }

                    }
                }

                // A single normal, taken from the face of the last collected edge, is used to walk
                // every collected edge back onto the mesh.
                IwVector3d normal = pea2.LastElement.PolyFace.GetNormal(true);
                foreach (IwPolyEdge pe1 in pea2)
                {
                    this.DropEdgeToMeshAlongNormal(pe1, normal);

                }
                return;
            }

            // Without a neighbour to split, edge1 alone is divided, but only if its chord stays
            // within one tenth of Maximum3DEdgeLength of the mesh.
            double testval1 = (Maximum3DEdgeLength / 10.0);
            if (this.Mesh.DoesSegmentSatisfyChordHeight(edge1.StartPoint, edge1.EndPoint, testval1))
            {

                HashSet<IwPolyEdge> pe_toSubdivide1 = new HashSet<IwPolyEdge>();
                bool didAdd = pe_toSubdivide1.Add(edge1);
                int age = Math.Max(edge1.StartVertex.GetAge(), edge1.EndVertex.GetAge());
                // edge1's CCW neighbour is read before the split so that the new vertex can later
                // be reached through e0.CWPolyEdge.
                IwPolyEdge e0 = edge1.CCWPolyEdge;
                IwPolyBrep.DoubleEdgeSubdivide(pe_toSubdivide1, newFaces, false);

                // The edge across edge1's CCW neighbour and the edge two steps further on, across
                // its radial, are moved to their closest mesh points.
                if (edge1.CCWPolyEdge.Radial != null)
                {
                    IwPolyEdge pe1 = edge1.CCWPolyEdge.Radial.CCWPolyEdge;
                    this.DropEdgeToMeshUsingClosestPoint(pe1);
                    IwPolyEdge pe3a = pe1.CCWPolyEdge.CCWPolyEdge.Radial;
                    if (pe3a != null)
                    {
                        this.DropEdgeToMeshUsingClosestPoint(pe3a);
                    }

                }
                AddVertex(edge1.EndVertex, age);
                AddVertex(e0.CWPolyEdge.StartVertex, age);
                return;
            }



            // Reached only when no split applied, including a failed chord-height test.
            IwAssert.Fails();


        }

        /// <summary>
        /// Sums the turning angles between consecutive segments of a polyline, in degrees from
        /// AngleBetweenInDegrees; for example (0,0,0), (1,0,0), (1,1,0), (0,1,0) sums to 180.
        /// </summary>
        private double ComputeRadianAngle(IwTArray<IwVector3d> a)
        {
            double angleSum = 0.0;
            // With fewer than three points there is no turn, and 0 is returned.
            for (int i = 2; i < a.Size; i++)
            {
                IwVector3d b = a[i - 1] - a[i - 2];
                IwVector3d c = a[i] - a[i - 1];
                // A zero-length segment contributes no angle, so repeated points do not disturb
                // the sum.
                if (b.LengthSquared() > 1e-24)
                {
                    if (c.LengthSquared() > 1e-24)
                    {
                        double ang = b.AngleBetweenInDegrees(c);
                        angleSum += ang;
                    }
                }
            }
            return angleSum;
        }

        /// <summary>
        /// Finds the point at the given fraction of the polyline's total length and returns its
        /// closest mesh point, or the polyline point itself when the mesh query finds nothing.
        /// </summary>
        private IwVector3d GetLargeCenterPointUsingPercent(double percent, IwTArray<IwVector3d> pts)
        {
            double lengthSum = 0.0;
            for (int i = 1; i < pts.Size; i++)
            {
                lengthSum += pts[i - 1].DistanceBetween(pts[i]);
            }

            double searchDist = percent * lengthSum;
            IwVector3d searchDir = IwVector3d.Zero;
            double searchDist1 = 0.0;

            // Example: points (0,0,0), (2,0,0), (2,2,0) have length 4; a fraction of 1/3 asks for
            // 1.333, which lies in the first segment and gives (1.333,0,0).
            for (int i = 1; i < pts.Size; i++)
            {
                double len1 = pts[i - 1].DistanceBetween(pts[i]);
                if ((len1 + searchDist1) >= searchDist)
                {
                    // useDist is the remaining distance into the segment where the target is
                    // reached; searchDir is reused to hold the resulting point.
                    double useDist = searchDist - searchDist1;
                    searchDir = pts[i] - pts[i - 1];
                    searchDir.Unitize();
                    searchDir = pts[i - 1] + useDist * searchDir;
                    break;
                }
                else
                {
                    searchDist1 += len1;
                }
            }

            // If no segment reaches the target, for example with fewer than two points, the search
            // starts from the zero vector.
            bool didHit;
            IwVector3d closest;
            this.Mesh.ClosestPoint(searchDir, 1e-12, out didHit, out closest);

            if (didHit)
                return closest;
            else
                return searchDir;
        }

        /// <summary>
        /// Paves one row through PaveFront, then handles a shape face left with two or fewer edges;
        /// didCheck is true whenever the face was removed, and otherwise keeps PaveFront's value.
        /// </summary>
        private void PaveRow(IwPavingRow row, IwPavingShape shape, out bool didCheck, IwTArray<IwPolyFace> newFaceHolder)
        {
            didCheck = false;
            newFaceHolder.ReSet();

            this.PaveFront(shape, row, out didCheck);

            // Faces with more than two edges are left as they are, and the method ends without
            // further work.
            if (shape.PolyFace.GetNumberOfPolyEdges() <= 2)
            {
                // A two-edge face is squeezed away as degenerate, while a face with no edges is
                // deleted; in both cases shape.PolyFace is cleared.
                if (shape.PolyFace.GetNumberOfPolyEdges() == 2)
                {
                    bool flgdid;
                    IwPolyEdge squeezed1, squeezed2, squeezed3, squeezed4;
                    PolyBrep.SqueezeFaceIfDegenerate(shape.PolyFace, PolyBrep.Tolerance, out flgdid, out squeezed1, out squeezed2, out squeezed3, out squeezed4);
                    shape.PolyFace = null;
                    didCheck = true;
                    return;
                }
                else if (shape.PolyFace.GetNumberOfPolyEdges() == 0)
                {
                    PolyBrep.DeletePolyFace(shape.PolyFace, false, true, true);
                    shape.PolyFace = null;
                    didCheck = true;
                    return;
                }
                else
                {
                    // The edge count is read before deletion because the face is gone afterwards;
                    // a single-edge face also triggers a sew of the whole PolyBrep at its
                    // tolerance.
                    int numEdges = shape.PolyFace.GetNumberOfPolyEdges();
                    PolyBrep.DeletePolyFace(shape.PolyFace, false, true, true);
                    shape.PolyFace = null;
                    didCheck = true;

                    if (numEdges == 1)
                    {
                        int numVertices;
                        int numFaces;
                        PolyBrep.Sew(PolyBrep.Tolerance, true, true, true, out numVertices, out numFaces, false, false, null, true);
                    }
                }
                return;
            }
        }

        /// <summary>
        /// Paves rows of the shape at CurrentPaveLevel until the shape offers no more rows or a row
        /// reports that the face was removed; paved is true on every exit.
        /// </summary>
        private void PaveRows(IwPavingShape shape, out bool paved, out bool didCheck)
        {
            didCheck = false;
            paved = true;
            IwTArray<IwPolyFace> newFaces = new IwTArray<IwPolyFace>();

            IwPavingRow row = shape.ChooseRowToPave(CurrentPaveLevel);
            while (row != null)
            {
                bool rowDidCheck;
                PaveRow(row, shape, out rowDidCheck, newFaces);
                // Stops at once after a removal, since the shape's PolyFace was cleared and no
                // further row can be paved from it.
                if (rowDidCheck)
                {
                    didCheck = true;
                    return;
                }
                row = shape.ChooseRowToPave(CurrentPaveLevel);
            }
        }

        /// <summary>
        /// Measures, in degrees about the edge normal, the counterclockwise angle from tan1 to tan2
        /// after both are projected onto the plane perpendicular to that normal.
        /// </summary>
        internal double PreventingAreaInside(IwPolyEdge edge, IwVector3d tan1, IwVector3d tan2)
        {
            IwVector3d normal = ComputeEdgeNormal(edge);
            IwVector3d projected1 = tan1.ProjectToPlane(normal);
            IwVector3d projected2 = tan2.ProjectToPlane(normal);
            // A zero normal or a tangent parallel to the normal cannot give an angle, so 180 is
            // returned.
            if (normal.IsZeroVector() || projected1.IsZeroVector() || projected2.IsZeroVector())
            {
                IwAssert.Message("");
                return 180.0;
            }
            return normal.CCWPositiveAngleBetweenInDegrees(projected1, projected2);
        }

        /// <summary>
        /// Averages the vertex normals at the edge's start and at the start of its CCW neighbour,
        /// that is the other end of the edge; if one fails the other is used alone, and if both
        /// fail a ComputationError is thrown.
        /// </summary>
        internal IwVector3d ComputeEdgeNormal(IwPolyEdge edge)
        {
            bool startFailed, endFailed;
            IwVector3d startNormal = ComputeVertexNormal(edge, out startFailed);
            IwVector3d endNormal = ComputeVertexNormal(edge.CCWPolyEdge, out endFailed);
            if (startFailed && endFailed)
            {
                IwAssert.Message("");
                IwAssert.Throw(IwThrowExceptions.ComputationError);
            }

            IwVector3d normal = IwVector3d.Zero;
            if (startFailed)
            {
                normal = endNormal;
            }
            else if (endFailed)
            {
                normal = startNormal;
            }
            else
            {
                // Example: (0,0,1) and (0,1,0) sum to (0,1,1), which unitizes to about
                // (0,0.707,0.707).
                normal = startNormal + endNormal;
            }
            normal.Unitize();
            return normal;
        }

        /// <summary>
        /// Estimates the normal at the edge's start vertex from every processed quad that uses it,
        /// taking the cross product of the two edges at that corner, turned to agree with the face
        /// normal.
        /// </summary>
        internal IwVector3d ComputeVertexNormalFromProcessedQuads(IwPolyEdge edge, out bool failed)
        {
            IwTArray<IwPolyEdge> startingEdges = new IwTArray<IwPolyEdge>();
            edge.StartVertex.GetStartingPolyEdges(startingEdges);
            bool found = false;
            IwVector3d normalSum = IwVector3d.Zero;

            foreach (IwPolyEdge pe in startingEdges)
            {
                if (IsFaceProcessedQuad(pe.PolyFace))
                {
                    IwVector3d faceNormal = pe.PolyFace.GetNormal(true);
                    IwVector3d ccwVec = pe.CCWVector;
                    IwVector3d cwVec = pe.CWPolyEdge.CWVector;
                    bool usedCross = false;
                    if (ccwVec.LengthSquared() > 1e-24)
                    {
                        if (cwVec.LengthSquared() > 1e-24)
                        {
                            ccwVec.Unitize();
                            cwVec.Unitize();
                            // The cross product of the outgoing CCW vector and the previous edge's
                            // CW vector is perpendicular to the quad at that corner.
                            IwVector3d cross = ccwVec * cwVec;
                            if (cross.LengthSquared() > 1e-24)
                            {
                                cross.Unitize();
                                // The flip makes every corner normal lie on the face-normal side,
                                // so corners from quads of opposite winding add up instead of
                                // cancelling.
                                if (cross.Dot(faceNormal) < 0.0)
                                {
                                    cross = -cross;
                                }
                                normalSum += cross;
                                found = true;
                                usedCross = true;
                            }
                        }
                    }
                    // A corner whose edges are too short or parallel adds the face normal instead,
                    // but only a cross-product corner sets found, so face normals alone still
                    // report failure.
                    if (!usedCross)
                    {
                        if (faceNormal.LengthSquared() > 1e-24)
                        {
                            normalSum += faceNormal;
                        }
                    }
                }
            }

            if (found)
            {
                normalSum.Unitize();
                failed = false;
                return normalSum;
            }
            failed = true;
            return IwVector3d.Zero;
        }

        /// <summary>
        /// Prefers the normal from processed quads; otherwise it uses the mesh normal at the
        /// closest point to the edge's start, checked against the previous edge or the quarter
        /// point; if the start has no mesh point in range, it reports failure and returns zero.
        /// </summary>
        internal IwVector3d ComputeVertexNormal(IwPolyEdge edge, out bool failed)
        {
            IwVector3d quadNormal = ComputeVertexNormalFromProcessedQuads(edge, out failed);
            if (!failed)
            {
                return quadNormal;
            }

            // failed is reset because the mesh fallback below may still succeed.
            failed = false;
            IwVector3d meshNormal, meshPoint;
            if (CanDropPointOnMeshUsingClosestPoint(edge.StartPoint, out meshPoint, out meshNormal))
            {
                // When the edge two CW steps back is manifold and the previous edge's vertex has a
                // quad normal within 30 degrees of the mesh normal, the mesh normal is accepted.
                if (edge.CWPolyEdge.CWPolyEdge.IsManifold())
                {
                    bool previousFailed;
                    IwVector3d previousNormal = ComputeVertexNormalFromProcessedQuads(edge.CWPolyEdge, out previousFailed);
                    if (!previousFailed)
                    {
                        if (previousNormal.AngleBetweenInDegrees(meshNormal) < 30.0)
                        {
                            return meshNormal;
                        }
                    }
                }

                // The point a quarter of the way along the edge gives a second sample: if its mesh
                // normal is within 30 degrees, the start normal is kept, and otherwise the quarter
                // normal is returned.
                IwVector3d quarterPoint = edge.Evaluate(0.25);
                IwVector3d quarterPointOnMesh, quarterNormal;
                if (CanDropPointOnMeshUsingClosestPoint(quarterPoint, out quarterPointOnMesh, out quarterNormal))
                {
                    if (quarterNormal.AngleBetweenInDegrees(meshNormal) < 30.0)
                    {
                        return meshNormal;
                    }
                    return quarterNormal;
                }
                return meshNormal;
            }

            IwAssert.Message("");
            failed = true;
            return IwVector3d.Zero;
        }
    }
}

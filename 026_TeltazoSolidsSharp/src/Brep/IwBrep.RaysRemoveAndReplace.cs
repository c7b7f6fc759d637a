using System;
using System.Runtime.Serialization;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Performance;
using System.Collections.Generic;

namespace Teltazo.SolidsSharp.Brep {
    public partial class IwBrep : IwTopology, ISerializable {

        /// <summary>
        /// This finds where a ray starting at a given point, and traveling in a
        /// given direction intersects the boundary of this body.
        /// The direction and point are given in world coordinates.
        /// </summary>
        /// <param name="crRayPoint">An initial point to test against the boundaries of this body.</param>
        /// <param name="cpOptRayVector">The direction of the ray. If a direction is
        /// given, the results are limited to only intersection of the ray and
        /// the surface along the ray. Some parameters are ignored if a direction is
        /// given. Lack of a ray direction means compute intersection of all
        /// rays passing through the point and intersecting the body, if any.</param>
        /// <param name="dRayTolerance">This is the tolerance to be used in computing
        /// the intersections. If much larger than the surface tolerance, it is
        /// possible to introduce errors. Should tolerance damage the results of
        /// the answer, a calculation is performed that tests the result for
        /// reasonableness.</param>
        /// <param name="dRayStepoffValue">This is the stepoff value to use in evaluating
        /// the intersection. It can greatly impact performance. Initial value
        /// should be the approximate distance from the given point to the nearest
        /// body. Performance may be improved by stepping off with a number
        /// sligthly less than the distance from one intersection to the next.</param>
        /// <param name="rSolutions">Solutions array into which result should be written.</param>
        public void RayIntersection(IwVector3d crRayPoint, Nullable<IwVector3d> cpOptRayVector,
                                    double dRayTolerance, double dRayStepoffValue,
                                    IwSolutionArray rSolutions) {
            // Results are appended, so any solutions left from an earlier call must be cleared
            // before solving.
            rSolutions.ReSet();

            //---------------------------------------------------------
            // Handle the optional ray direction
            //---------------------------------------------------------
            IwVector3d vRayAdjustedPoint = crRayPoint;
            // Borrowed from a recycle pool; the finally block below hands it back even when the
            // solver throws.
            IwSolutionArray pSolverResults;

            // Initialize the operation parameters to that of a point.
            IwSolverOperationType eOperation = IwSolverOperationType.Intersect;
            // Body tolerance, used later to pull ray-fire hit distances back toward the start
            // point.
            double dBrepTol = Tolerance;
            double dStepoff = 0.0;
            // Left null when there is no direction, so the solver treats the point as the centre
            // of every ray through it.
            IwVector3d[] pRayDirections = null;

            if (cpOptRayVector != null) {
                // The presence of a direction alters the results of the
                // operations quite dramatically. The name changes from
                // "Intersect" to "Ray Fire".
                eOperation = IwSolverOperationType.RayFire;
                // With a direction, the start point is advanced along the ray by the stepoff. For
                // example, start (0,0,0), direction (1,0,0) and stepoff 2.5 give a solver start of
                // (2.5,0,0).
                dStepoff = dRayStepoffValue;
                vRayAdjustedPoint =
                    (IwVector3d) (crRayPoint + (dStepoff * cpOptRayVector));
                // The solver takes an array of directions; ray firing passes exactly one.
                pRayDirections = new IwVector3d[1];
                pRayDirections[0] = cpOptRayVector.Value;
            }

            // Raw solver output lands in this pooled array; only the converted face hits go into
            // rSolutions.
            pSolverResults = IwSolutionArray.RecycleSolution();
            try {
                // Solve the point ray-fire operation
                IwTopologySolver.BrepPointSolve(this, vRayAdjustedPoint, eOperation,
                                              IwSolutionRequestedType.All,
                                              dRayTolerance, 1.7976931348623158e+307,
                                              pRayDirections, pSolverResults);

                // Convert to a uvn-hit point data format, ignoring all other
                // data that the solver gave us. Some of the results returned will
                // be vertices and edges, since the solutions in those instances
                // may only be partially manifold.
                for (int l = 0; l < pSolverResults.Size; l++) {
                    // Only face hits are turned into results here; edge and vertex hits are
                    // handled by the fallback below, and only when no face hit was found.
                    IwSolution pSolution = pSolverResults[l];
                    IwFace pFace = pSolution.m_apObjects[0] as IwFace;
                    if (pFace != null) {
                        // For a face hit, the first two solver variables are the uv position on
                        // the face surface.
                        IwVector2d uvPt = new IwVector2d(pSolution.m_vStart[0],
                                                         pSolution.m_vStart[1]);
                        IwSurface pSurface = pFace.Surface;
                        IwVector3d normal;
                        // The surface normal is flipped for faces whose shell lies outside the
                        // infinite region, so that every reported normal follows the same
                        // body-relative direction.
                        pSurface.EvaluateNormal(uvPt, true, true, out normal);
                        if (pFace.UpwardFaceuse.Shell.Region != InfiniteRegion) {
                            normal = -normal;
                        }
                        // Output layout per hit: variables 0-1 hold uv and 2-4 hold the normal
                        // xyz, giving five variables in all.
                        IwSolution solution = new IwSolution();
                        solution.m_apObjects[0] = pFace;
                        solution.m_eSolutionType = IwSolutionType.SingleValue;
                        solution.m_lNumObjects = 1;
                        solution.m_lNumVariables = 5;
                        // The hit distance is reduced by twice the body tolerance. With a
                        // tolerance of 0.001, a hit at 10.0 is reported at 9.998. Without a
                        // direction no distance is set.
                        if (cpOptRayVector != null) {
                            solution.m_vStart.m_dSolutionValue =
                                        pSolution.m_vStart.m_dSolutionValue
                                        - 2.0 * dBrepTol;
                        }
                        solution.m_vStart[0] = uvPt.x;
                        solution.m_vStart[1] = uvPt.y;
                        solution.m_vStart[2] = normal.x;
                        solution.m_vStart[3] = normal.y;
                        solution.m_vStart[4] = normal.z;
                        rSolutions.Add(solution);
                    }
                }

                // If we did not compute any FHits, there may have been EHits or VHits.
                // Convert these to FHits
                if (rSolutions.Size == 0) {
                    // Fallback path: each edge or vertex hit is projected onto an adjacent face so
                    // the caller always receives face hits.
                    if (pSolverResults.Size != 0) {
                        // Loop around all the results from calling BrepPointSolve
                        for (int l = 0; l < pSolverResults.Size; l++) {
                            IwSolution pSolution = pSolverResults[l];
                            object pObject = pSolution.m_apObjects[0];
                            IwEdge pEdge = pObject as IwEdge;
                            IwFace pFace = null;
                            // Starts at (0,0) and stays there if no usable edgeuse or vertexuse
                            // supplies a uv point.
                            IwVector2d uvPt = new IwVector2d();

                            // The object is an edge
                            if (pEdge != null) {
                                // Get edgeuses.
                                IwTArray<IwEdgeuse> pEdgeuses = new IwTArray<IwEdgeuse>(16);
                                // Gathers the edgeuses so one can be found that belongs to a face
                                // loop; the first such use decides which face is reported.
                                pEdge.GetEdgeuses(pEdgeuses);
                                for (int i = 0; i < pEdgeuses.Size; i++) {
                                    IwEdgeuse pEdgeuse = pEdgeuses[i];
                                    // Find a loopuse that's not a bridge edge
                                    if (pEdgeuse.IsLoopEdgeuse()) {
                                        IwExtent1d e1Domain = pEdge.Interval;
                                        // Maps the edge parameter to 0..1 over the edge interval.
                                        // For an interval of [2,6], a parameter of 3 gives 0.25. A
                                        // zero-length interval would divide by zero.
                                        double normalizedParam = (pSolution.m_vStart[0] - e1Domain.Min) / (e1Domain.Max - e1Domain.Min);
                                        IwVector3d normal;
                                        // The x and y of the evaluated vector are taken as the uv
                                        // point on the edgeuse's face.
                                        pEdgeuse.NormalizedEvaluate(normalizedParam, true, out normal);
                                        uvPt.x = normal.x;
                                        uvPt.y = normal.y;
                                        pFace = pEdgeuse.Face;
                                        break;
                                    }
                                }
                            }

                            // If it's a vertex, get uv from face's surface
                            IwVertex pVertex = pObject as IwVertex;
                            // For a vertex hit, the first vertexuse that has a face supplies the
                            // face and its uv point.
                            if (pVertex != null) {
                                IwTArray<IwVertexuse> pOut = new IwTArray<IwVertexuse>(16);
                                pVertex.GetVertexuses(pOut);
                                for (int i = 0; i < pOut.Size; ++i) {
                                    IwVertexuse pVertUse = pOut[i];
                                    IwFaceuse pFaceUse = pVertUse.Faceuse;
                                    if (pFaceUse != null) {
                                        pFace = pFaceUse.Face;
                                        if (pFace != null) {
                                            IwSurface pSurface;
                                            // The uv point is computed against a copy of the face
                                            // surface rather than the surface the face holds.
                                            pFace.Surface.Copy(out pSurface);
                                            pVertUse.ComputeUVPoint(ref uvPt, pSurface);
                                            break;
                                        }
                                    }
                                }
                            }
                            // Clamps into the face domain so the normal is never evaluated outside
                            // the valid uv range. If no edgeuse or vertexuse yielded a face, pFace
                            // is still null here and the hit is skipped.
                            if (pFace == null) {
                                continue;
                            }
                            uvPt = pFace.UVDomain.ClampPoint2d(uvPt);
                            IwSurface surface = pFace.Surface;
                            IwVector3d normal1 = new IwVector3d();
                            surface.EvaluateNormal(uvPt, true, true, out normal1);

                            // Same orientation rule as for direct face hits, keeping normals from
                            // both paths consistent.
                            if (pFace.UpwardFaceuse.Shell.Region != InfiniteRegion) {
                                normal1 = -normal1;
                            }

                            IwSolution solution = new IwSolution();
                            solution.m_apObjects[0] = pFace;
                            solution.m_eSolutionType = IwSolutionType.SingleValue;
                            solution.m_lNumObjects = 1;
                            solution.m_lNumVariables = 5;
                            // Same tolerance pull-back as for direct face hits, applied only when
                            // a ray direction was given.
                            if (cpOptRayVector != null) {
                                solution.m_vStart.m_dSolutionValue = pSolution.m_vStart.m_dSolutionValue
                                    - 2.0 * dBrepTol;
                            }
                            solution.m_vStart[0] = uvPt.x;
                            solution.m_vStart[1] = uvPt.y;
                            solution.m_vStart[2] = normal1.x;
                            solution.m_vStart[3] = normal1.y;
                            solution.m_vStart[4] = normal1.z;

                            rSolutions.Add(solution);
                        }
                    }
                }
            }
            finally {
                // Returns the pooled array whether or not solving or conversion threw.
                IwSolutionArray.RecycleSolution(pSolverResults);
            }
        }


        /// <summary>
        /// This checks to see if a given ray from a point in space will intersect
        /// the boundary of this body. This method is rather expensive of time,
        /// and should only be used with small geometries. It is often faster
        /// to simply run ray-fire and count the number of intersections.
        /// </summary>
        /// <param name="crRayStartPoint">The point from which the ray emanates</param>
        /// <param name="crRayVector">A normalized direction giving the direction in
        /// which the ray travels outward from its source.</param>
        /// <param name="rbHitSomething">Set to true upon return if the ray hit
        /// a boundary of this body, else set to false.</param>
        public void RayHitTest(IwVector3d crRayStartPoint, IwVector3d crRayVector, out bool rbHitSomething) {
            // Stays false unless the solver reports at least one hit.
            rbHitSomething = false;

            // Both the direction array and the solution array are pooled and are returned in the
            // finally block.
            IwVector3d[] pRayDirection = IwVector3d.GetLittleVector3dArray();
            IwSolutionArray pSolutions = IwSolutionArray.RecycleSolution();
            try {
                pRayDirection[0] = crRayVector;
                // The direction is unitized here, so the caller's vector does not need to be unit
                // length.
                pRayDirection[0].Unitize();
                // Only a single solution is requested, since a yes-or-no answer needs just one
                // hit.
                IwTopologySolver.BrepPointSolve(this, crRayStartPoint,
                                                IwSolverOperationType.RayFire,
                                                IwSolutionRequestedType.Single,
                                                Tolerance,
                                                1.7976931348623158e+307,
                                                pRayDirection, pSolutions);
                if (pSolutions.Size != 0) {
                    rbHitSomething = true;
                }
            }
            finally {
                IwVector3d.RecycleLittleVector3dArray(pRayDirection);
                IwSolutionArray.RecycleSolution(pSolutions);
            }
        }


        /// <summary>
        /// The input is an array of one or more adjacent faces in the same
        /// region and shell. The faces have been modified by some sort of blending operation.
        /// NOTE : If one face has blend edges that stretch beyond the edges of its
        /// adjacent faces, the results are undefined.
        /// </summary>
        /// <param name="groupOfAdjacent">Adjacent faces. Must all be in same region
        /// and shell.</param>
        public void RecreateFacesWithBlend(IwTArray<IwFace> groupOfAdjacent) {
            // This method asserts failure as soon as it is entered; the remaining steps only walk
            // the first face's loop edgeuses.
            IwAssert.Fails();
            if (groupOfAdjacent.Size == 0) {
                return;
            }
            IwFace face = groupOfAdjacent.FirstElement;
            IwTArray<IwEdgeuse> modifiedEdgeCollection = new IwTArray<IwEdgeuse>();
            IwTArray<IwEdgeuse> edgeuses = new IwTArray<IwEdgeuse>();
            IwTArray<IwLoopuse> loops = new IwTArray<IwLoopuse>();
            face.GetUpwardLoopuses(loops);
            foreach (IwLoopuse loopUse in loops) {
                loopUse.GetEdgeuses(edgeuses);
                foreach (IwEdgeuse edgeUse in edgeuses) {
                    IwEdgeuse radial = edgeUse.Radial;
                }
            }
        }


        /// <summary>
        /// This function deletes a group of faces. It is unlike using the single
        /// face delete, in that it deletes surrounding edges and vertices when
        /// the edges and vertices are not connected to anything else.
        /// </summary>
        /// <param name="crFaces">An array of faces to delete from the body</param>
        /// <param name="skipTraversal">If true do not automatically perform topological
        /// traversal to maintain the topology integrity of a body. This option
        /// may leave a body in an inconsistent state.</param>
        /// <param name="removeTopologicalVertices">If true, edges may automatically be
        /// removed as necessary to maintain body coherency.</param>
        public void DeleteFacesAndSurroundingWireEdgesVertices(IwTArray<IwFace> crFaces,
                                            bool skipTraversal = false,
                                            bool removeTopologicalVertices = true) {
            // These are scratch arrays refilled for each face. The surrounding arrays below
            // accumulate each distinct edge and vertex across all the faces.
            IwTArray<IwVertex> pFaceVertices = new IwTArray<IwVertex>(64);
            IwTArray<IwVertex> pSurroundingVertices = new IwTArray<IwVertex>(640);
            IwTArray<IwEdge> pFaceEdges = new IwTArray<IwEdge>(64);
            IwTArray<IwEdge> pSurroundingEdges = new IwTArray<IwEdge>(640);
            // Shared set for edges and vertices, so each edge or vertex is recorded once even when
            // several of the given faces share it.
            HashSet<IwTopology> pFoundObjects = new HashSet<IwTopology>();

            // Find all the edges and vertices this body
            for (int i = 0; i < crFaces.Size; i++) {
                IwFace pFace = crFaces[i];
                pFace.GetEdges(pFaceEdges);
                for (int j = 0; j < pFaceEdges.Size; j++) {
                    IwEdge pEdge = pFaceEdges[j];
                    if (!pFoundObjects.Contains(pEdge)) {
                        bool bUnused = pFoundObjects.Add(pEdge);
                        pSurroundingEdges.Add(pEdge);
                    }
                }

                pFace.GetVertices(pFaceVertices);
                for (int j = 0; j < pFaceVertices.Size; j++) {
                    IwVertex pVertex = pFaceVertices[j];
                    if (!pFoundObjects.Contains(pVertex)) {
                        bool bUnused = pFoundObjects.Add(pVertex);
                        bool bRetVal = pSurroundingVertices.AddUnique(pVertex);
                    }
                }
            }

            // Delete all the faces
            for (int i = 0; i < crFaces.Size; i++) {
                IwFace pFace = crFaces[i];
                // Faces go first. Their edges and vertices are gathered beforehand, because they
                // can no longer be reached from a face once it is deleted.
                DeleteFaceAdvanced(pFace, skipTraversal);
            }

            // Delete the edges
            for (int i = 0; i < pSurroundingEdges.Size; i++) {
                IwEdge pEdge = pSurroundingEdges[i];
                // Only edges left with no face use are deleted; edges still bounding surviving
                // faces are kept.
                if (pEdge.IsWire()) {
                    DeleteEdge(pEdge, skipTraversal);
                }
            }

            // Delete the vertices
            for (int i = 0; i < pSurroundingVertices.Size; i++) {
                IwVertex pVertex = pSurroundingVertices[i];
                // Vertices left directly on a shell, no longer attached to any edge structure, are
                // deleted outright.
                if (pVertex.IsShellVertex()) {
                    DeleteVertex(pVertex, false);
                }
                else if (removeTopologicalVertices) {
                    // Lamina vertices that are only topological are merged away, keeping the first
                    // edge returned by the vertex.
                    if (pVertex.IsLaminaVertex()) {
                        if (pVertex.IsTopologicalVertex()) {
                            IwTArray<IwEdge> pEdges = pVertex.GetEdges();
                            DeleteTopologicalVertex(pVertex, pEdges[0]);
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Remove holes that are not between adjacent faces of this solid body.
        /// </summary>
        /// <param name="lHoleType">Flag to specify which holes to remove.
        /// 0 : Remove open holes
        /// 1 : Remove close holes
        /// </param>
        public void RemoveHoles(int lHoleType) {
            // Editing is switched on for the duration and restored afterward, even on an
            // exception.
            bool bEditingSave = EditingEnabled;
            EditingEnabled = true;
            try {
                IwTArray<IwShell> pShells = new IwTArray<IwShell>();
                // Only shells of the infinite region are searched for holes.
                InfiniteRegion.GetShells(pShells);

                IwTArray<IwLoop> pLoopsToDelete = new IwTArray<IwLoop>();
                IwTArray<IwFace> pFacesToDelete = new IwTArray<IwFace>();

                IwTArray<IwLoop> pLoops = new IwTArray<IwLoop>();
                for (int j = 0; j < pShells.Size; j++) {
                    IwTArray<IwFace> pFaces = new IwTArray<IwFace>();
                    pShells[j].GetFaces(pFaces);

                    // Face count of the whole shell. A hole boundary is confirmed when the faces
                    // reachable across it are fewer than this.
                    int lOrigNumFaces = pFaces.Size;
                    for (int i = 0; i < pFaces.Size; i++) {
                        IwFace pFace = pFaces[i];
                        if (pFace != null) {
                            pFace.GetLoops(pLoops);
                            if (pLoops.Size != 1) {
                                // Loop 0 is skipped; only the further loops on a face are
                                // candidate holes.
                                for (int l = 1; l < pLoops.Size; l++) {
                                    IwLoop pLoop = pLoops[l];
                                    IwLoopuse pLoopUse1, pLoopUse2;
                                    pLoop.GetLoopuses(out pLoopUse1, out pLoopUse2);
                                    // A vertex-only loop has no edges to probe, so it is never
                                    // treated as a hole.
                                    if (!pLoopUse1.IsVertexLoopuse()) {
                                        IwTArray<IwEdgeuse> pEdgeuses = new IwTArray<IwEdgeuse>();
                                        pLoopUse1.GetEdgeuses(pEdgeuses);

                                        IwEdgeuse pUse1 = pEdgeuses[0];
                                        IwExtent1d e1d = pUse1.Edge.Interval;
                                        // The first edgeuse is probed at the midpoint of its edge
                                        // interval.
                                        double lParam = e1d.Evaluate(0.5);
                                        IwVector3d pos10, pos20, cross1, cross2, normal10, normal20;
                                        pos10 = pos20 = cross1 = cross2 = normal10 = normal20 = new IwVector3d();

                                        pUse1.EvaluateBinormal(lParam, true, out pos10, out cross1);
                                        pUse1.Radial.EvaluateBinormal(lParam, true, out pos20, out cross2, out normal20, out normal10);

                                        double dAngleBetwNorm1Norm2;
                                        // The angle between this side's binormal and the radial
                                        // side's normal classifies the hole. Greater than 90
                                        // degrees is kept only when removing open holes (type 0);
                                        // less than 90 is kept only when removing closed holes
                                        // (type 1). Exactly 90 degrees passes for either type.
                                        cross1.AngleBetweenInRadians(normal10, out dAngleBetwNorm1Norm2);
                                        if (dAngleBetwNorm1Norm2 > Math.PI / 2.0) {
                                            if (lHoleType == 1) {
                                                continue;
                                            }
                                        }
                                        else if (dAngleBetwNorm1Norm2 < Math.PI / 2.0) {
                                            if (lHoleType == 0) {
                                                continue;
                                            }
                                        }
                                        // The loop's edges are marked so the traversal below stays
                                        // behind this loop and collects only the faces across it.
                                        int lMarkValue = NewMark();
                                        for (int z = 0; z < pEdgeuses.Size; z++) {
                                            pEdgeuses[z].Edge.Mark();
                                        }

                                        // Faces across the hole loop are reached through the
                                        // radial edgeuse.
                                        IwFace pAdjFace = pUse1.Radial.Faceuse.Face;

                                        if (pAdjFace == pFace) {
                                            IwAssert.Message(A.ac.ij(4943));
                                        }

                                        IwTopologyTraverser pTraverser = new IwTopologyTraverser();
                                        IwTArray<IwFace> pAdjFaces = new IwTArray<IwFace>();
                                        pTraverser.CollectFaces(pAdjFace, pAdjFaces);

                                        // Only create the deleted faces IF there is really a hole
                                        if (pAdjFaces.Size != lOrigNumFaces) {
                                            pLoopsToDelete.Add(pLoop);
                                            int appendedFaceCount = pFacesToDelete.Append(pAdjFaces);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }


                // Delete faces
                IwTArray<IwEdge> pEdgesToDelete = new IwTArray<IwEdge>();
                IwTArray<IwVertexuse> pVertexUses = new IwTArray<IwVertexuse>(16);
                for (int i = 0; i < pFacesToDelete.Size; i++) {
                    IwFace pFace = pFacesToDelete[i];
                    // Edges are collected before the face is deleted so any that become wire
                    // afterward can be removed.
                    pFace.GetEdges(pEdgesToDelete);

                    // Traversal is skipped during the batch; loops are still removed afterward.
                    bool bSkipTraversal = true;
                    DeleteFaceAdvanced(pFace, bSkipTraversal);

                    for (int j = 0; j < pEdgesToDelete.Size; j++) {
                        IwEdge pEdge = pEdgesToDelete[j];
                        if (pEdge.IsWire()) {
                            DeleteWireEdgeSimple(pEdge);
                        }
                    }
                }

                // Delete loops
                for (int i = 0; i < pLoopsToDelete.Size; i++) {
                    IwLoop pLoop = pLoopsToDelete[i];
                    IwLoopuse pLoopUse1, pLoopUse2;
                    // The loopuses are fetched before the loop is detached, because both must be
                    // disposed along with it.
                    pLoop.GetLoopuses(out pLoopUse1, out pLoopUse2);
                    IwTArray<IwEdge> pEdges = new IwTArray<IwEdge>();
                    pLoop.GetEdges(pEdges);

                    for (int k = 0; k < pEdges.Size; k++) {
                        IwEdge pEdge = pEdges[k];
                        DeleteWireEdgeSimple(pEdge);
                    }

                    // Remove the loop
                    pLoop.Face.RemoveLoop(pLoop);
                    pLoopUse1.Dispose();
                    pLoopUse2.Dispose();
                    pLoop.Dispose();
                }

                int lKey = NewMark();
            }
            finally {
                EditingEnabled = bEditingSave;
            }

            return;
        }


        /// <summary>
        /// This function remove all those edges that interfere with global/body-wide topology of this object
        /// Also removes non-topological vertices between two topological entities. 
        /// </summary>
        /// <param name="removeSeamEdges">Should edges between faces that have the same surface be removed? (No by default.)</param>
        public void RemoveTopologicalEdgesAndVertices(bool removeSeamEdges = false) {
            IwTArray<IwEdge> pEdges = new IwTArray<IwEdge>(64);
            IwTArray<IwVertex> pPotentialVerticesToDelete = new IwTArray<IwVertex>(64);

            // Delete edges
            if (removeSeamEdges) {
                // With seam removal on, every edge, including wire edges, is offered for deletion.
                GetEdges(pEdges);
                for (int i = 0; i < pEdges.Size; ++i) {
                    IwEdge pEdge = pEdges[i];
                    DeleteEdgeIfTopological(pEdge, removeSeamEdges,
                                            out bool bUnusedDeleted,
                                            pPotentialVerticesToDelete);
                }
            }
            else {
                GetEdges(pEdges);
                for (int i = 0; i < pEdges.Size; ++i) {
                    IwEdge pEdge = pEdges[i];
                    // Without seam removal, wire edges are never considered.
                    if (!pEdge.IsWire()) { // skip wire edges
                        DeleteEdgeIfTopological(pEdge, removeSeamEdges,
                                                out bool bUnusedDeleted,
                                                pPotentialVerticesToDelete);
                    }
                }
            }

            // Delete any potentially leftover vertices.

            IwTArray<IwVertex> pVertices = new IwTArray<IwVertex>();
            GetVertices(pVertices);

            for (int i = 0; i < pVertices.Size; ++i) {
                IwVertex pVertex = pVertices[i];
                // The edge array is reused here for each vertex's edges, so the edge list gathered
                // above is no longer available.
                pVertex.GetEdges(pEdges);
                if (pEdges.Size == 0) {
                    // An isolated vertex is deleted. Its edge count is still zero, so the two-edge
                    // branch below does not run for it.
                    DeleteVertex(pVertex, false);
                }
                if (pEdges.Size == 2) {
                    IwTArray<IwVertexuse> pVertexUses = new IwTArray<IwVertexuse>();
                    pVertex.GetVertexuses(pVertexUses);

                    IwEdge pEdge1 = pEdges[0];
                    IwEdge pEdge2 = pEdges[1];

                    IwCurve pCrv1 = pEdge1.Curve;
                    IwCurve pCrv2 = pEdge2.Curve;

                    IwVector3d dir = new IwVector3d();
                    IwVector3d pt = new IwVector3d();
                    // Merging is only tried when both edges are lines within a thousandth of their
                    // tolerance, when they share one curve, or when the vertex is topological.
                    if ((pCrv1.IsLine(5, pEdge1.Tolerance / 1000.0, out pt, out dir) &&
                         pCrv2.IsLine(5, pEdge2.Tolerance / 1000.0, out pt, out dir)) ||
                        pCrv1 == pCrv2 || pVertex.IsTopologicalVertex()) {

                        // Two vertexuses with lamina edges, or four with manifold edges, mean the
                        // vertex joins just two edge runs in a consistent way.
                        if ((pVertexUses.Size == 2 && pEdge1.IsLamina() && pEdge2.IsLamina()) ||
                            (pVertexUses.Size == 4 && pEdge1.IsManifold() && pEdge2.IsManifold())) {

                            // Handle the straightforward case that both are not topological.
                            if (pEdge1 != pEdge2) {
                                // However if these are topological the check with more consideration
                                if (pVertex.IsTopologicalVertex()) {
                                    // The edge with the longest length.
                                    IwEdge pEdgeToKeep = pEdge1;
                                    // Compute lengths of the edge.
                                    double l1 = pEdge1.Curve.ApproximateLength(pEdge1.Interval, 5);
                                    // Length estimates are used to pick which edge survives the
                                    // merge.
                                    double l2 = pEdge2.Curve.ApproximateLength(pEdge2.Interval, 5);

                                    // Lengths within 1% of l1 count as equal. For l1 = 10, any l2
                                    // between 9.9 and 10.1 ties. On a tie, the edge whose interval
                                    // midpoint is larger is kept; otherwise the longer edge is
                                    // kept.
                                    if (System.Math.Abs(l1 - l2) < (0.01 * l1)) {
                                        // If they are equal then pick the one with the smaller parameter value.
                                        if (pEdge1.Interval.Evaluate(0.5) < pEdge2.Interval.Evaluate(0.5)) {
                                            pEdgeToKeep = pEdge2;
                                        }
                                    }
                                    else if (l2 < l1) {
                                        pEdgeToKeep = pEdge2;
                                    }

                                    // Now merge the vertices.
                                    try {
                                        // A failed merge is swallowed so the remaining vertices
                                        // are still processed.
                                        DeleteTopologicalVertex(pVertex, pEdgeToKeep);
                                    }
                                    catch { }
                                }
                            }
                        }
                    }
                }
            }

            // Now loop around all the edges and make sure its curve has an owner.
            GetEdges(pEdges);
            // After deletions and merges, any edge curve left without an owner is assigned to its
            // edge.
            foreach (IwEdge pEdge in pEdges) {
                IwCurve pCrv = pEdge.Curve;
                if (pCrv.Owner == null) {
                    pCrv.SetOwner(pEdge);
                }
            }
        }


        /// <summary>
        /// This replaces OffsetSurface instance by evaluatable surface approximation. It prevents restoring
        /// of modified bodies back to state before offset surface creation.
        /// Note : Call this once you are done with all edit operations you wish to perform, just before
        /// the operations of tessellation and rendering.
        /// </summary>
        /// <param name="dApproximationTol">Aproximation tolerance to be used in evaluation.</param>
        public void ReplaceImplicitOffsets(double dApproximationTol) {
            // Make sure all the primitive surfaces are truly primitve
            ShrinkGeometry();
            // Get the faces of the solid
            IwTArray<IwFace> pFaces = new IwTArray<IwFace>();
            // Offset faces and their explicit replacements are gathered first, and the faces are
            // modified only in the second loop.
            GetFaces(pFaces);
            IwTArray<IwFace> pFacesOfOffsetSurfaces = new IwTArray<IwFace>();
            IwTArray<IwSurface> pExplicitSurfaces = new IwTArray<IwSurface>();

            // Gather all the faces and the approximated surfaces.
            for (int i = 0; i < pFaces.Size; ++i) {
                IwFace pFace = pFaces[i];
                IwOffsetSurface pOffsetSurface = pFace.Surface as IwOffsetSurface;
                if (pOffsetSurface != null) {
                    IwBSplineSurface pCreatedSurface = null;
                    // Builds a B-spline approximation of the offset surface within the given
                    // tolerance.
                    pOffsetSurface.CreateExplicitOffset(dApproximationTol, out pCreatedSurface);
                    pFacesOfOffsetSurfaces.Add(pFace);
                    pExplicitSurfaces.Add(pCreatedSurface);
                }
            }

            // Replace the approximated surfaces for faces. We do it in a seperate loop to avoid modifying
            // the array being iterated over.
            for (int i = 0; i < pFacesOfOffsetSurfaces.Size; ++i) {
                IwSurface pExplicitSurface = pExplicitSurfaces[i];
                IwFace pFace = pFacesOfOffsetSurfaces[i];

                // Edit notifications bracket both the domain change and the surface swap.
                pFace.Notify(IwNotifyOperation.PreEditNotification, null, null);
                IwExtent2d uvDomain = pExplicitSurface.NaturalUVDomain;
                // The face domain is set to the new surface's natural domain before the swap.
                pFace.UVDomain = uvDomain;
                // Orientation flipping is turned off, so the approximation keeps the offset
                // surface's orientation.
                ReplaceSurface(pFace, pExplicitSurface, true, null, false, true, true);
                pFace.Notify(IwNotifyOperation.PostEditNotification, null, null);
            }
        }


        /// <summary>
        /// This function allows you to swap the surface on a given face.
        /// The legacy surface is destroyed if bAddToDeleteSurfaceList is true.
        /// This can be much faster than ReplaceSurface since
        /// it does not require checking for the coherency of the face orientations.
        /// </summary>
        /// <param name="pFace">The face to have its surface attached changed.</param>
        /// <param name="pNewSurface">The new surface.</param>
        /// <param name="bAddToDeleteSurfaceList">Whether the old surface should be added
        /// to the list of surfaces to be deleted upon deletion of this body.
        /// If true, IwBSplineSurface::BuildUVCurve would not work perfectly unless
        /// BuildUVCurve called after the ReplaceSurface function call.</param>
        /// <param name="pOptFacesModified">If not NULL, this pointer is returned with all the
        /// faces whose surfaces have been replaced.</param>
        /// <param name="bKeepOldUVCurves">This sets the "boolean" argument to IwFace::DestroySurface.</param>
        /// <param name="bOptCreateTrimCurves">Re-compute new trimming curves for
        /// this face that corresponds to its edges, if the pOptNewUVDom is NULL and if bOptCreateTrimCurves is set to eTrue.</param>
        /// <param name="bNoFlipping">This is default false. Set to true if you wish the result of
        /// ReplaceSurface to always have the given old and new surfaces to have same orientation.</param>
        public void ReplaceSurface(IwFace pFace, IwSurface pNewSurface,
                    bool bAddToDeleteSurfaceList,
                    IwTArray<IwFace> pOptFacesModified,
                    bool bKeepOldUVCurves, bool bOptCreateTrimCurves, bool bNoFlipping) {

            // Get faces
            IwTArray<IwFace> pFacesToModify = new IwTArray<IwFace>(32);

            // Ensure that the given array, if there, is ready to take added pointers
            if (pOptFacesModified != null) {
                // The caller's array is cleared so it ends up holding only the faces changed by
                // this call.
                pOptFacesModified.ReSet();
            }

            // Compare orientations of the original and new surfaces w.r.t. body's orientation
            IwTArray<IwEdge> pEdges = new IwTArray<IwEdge>(32);
            pFace.GetEdges(pEdges);

            // If there are edges
            if (!bNoFlipping) {
                // The orientation check needs an edge. A face without edges is never flipped.
                if (pEdges.Size > 0) {
                    IwEdge pEdge = pEdges[0];

                    // Get edgeuse
                    IwEdgeuse pEdgeUse = pEdge.GetEdgeuseOfFace(pFace);

                    // From edgeuse, evaluate position and cross at mid-point
                    IwVector3d pos = new IwVector3d(), cross1 = new IwVector3d(),
                               normal = new IwVector3d(), normal2 = new IwVector3d();
                    IwVector2d uv = new IwVector2d();

                    // Evaluates at the midpoint of the first edgeuse to get a 3D point and the uv
                    // on the old surface.
                    pEdgeUse.EvaluateBinormal(0.5, false, out pos, out cross1,
                                              out normal2, out normal2, out uv);

                    // Evaluate normal on surface for originating edge face NormalU x NormalV
                    pFace.Surface.EvaluateNormal(uv, true, true, out normal);

                    // Find closest point on surface to pos
                    IwSolutionArray pSolutions = new IwSolutionArray(4);
                    // Finds the point on the new surface nearest the edge point, within the edge
                    // tolerance.
                    pNewSurface.GlobalPointSolve(pNewSurface.NaturalUVDomain,
                                                 IwSolverOperationType.Minimize,
                                                 pos, pEdge.Tolerance,
                                                 null,
                                                 IwSolutionRequestedType.Single,
                                                 pSolutions);
                    if (pSolutions.Size > 0) {
                        // Evaluate normal at solution point on new surface
                        IwSolution pSolution = pSolutions[0];
                        IwVector2d ptOnNewSurface = new IwVector2d(pSolution.m_vStart[0],
                                                                   pSolution.m_vStart[1]);
                        IwVector3d pNormalU;
                        pNewSurface.EvaluateNormal(ptOnNewSurface, true, true, out pNormalU);

                        // Now compare normals R and S to determine if new surface is backwards
                        // Reverse the face that's modified by this method.
                        if ((pNormalU.Dot(normal)) < 0.0) {
                            pFace.FlipFaceOrientation();
                        }
                    }
                }
            }


            // Get the mapped UV domain
            IwExtent2d uvDomain = pNewSurface.NaturalUVDomain;

            // Notified before the old surface is replaced.
            pFace.Notify(IwNotifyOperation.PreEditNotification, null, null);
            
            IwSurface pOldSurface = pFace.Surface;
            // The new surface is attached to the face that owns the old surface, which may not be
            // pFace itself.
            IwFace surfaceOwner = pOldSurface.SurfaceOwner as IwFace;
            pNewSurface.SetOwner(surfaceOwner);
            
            // Set the surface pointer
            surfaceOwner.Surface = pNewSurface;
            surfaceOwner.UVDomain = uvDomain;

            // Set everything off as needed!
            if (pFace is IwCFace) {
                ((IwCFace)pFace).GetFaces(pFacesToModify);
                // Loop through each face
                for (int i = 0; i < pFacesToModify.Size; i++) {
                    // Every face making up the composite takes the shared new surface and its
                    // domain.
                    IwFace pSubFace = pFacesToModify[i];

                    // Destroying current surface
                    if (!bKeepOldUVCurves) {
                        pSubFace.RemoveParameterSpaceCurves();
                    }

                    pSubFace.UVDomain = uvDomain;
                    pSubFace.Surface = pNewSurface;
                }

                if (pOptFacesModified != null) {
                     pOptFacesModified.Append(pFacesToModify);
                }
            }
            else { // No composites, just face
                // Destroying current surface
                if (!bKeepOldUVCurves) {
                    surfaceOwner.RemoveParameterSpaceCurves();
                }

                if (pOptFacesModified != null) {
                    pOptFacesModified.Add(pFace);
                }
            }

            // The old surface is either queued on the body's deleted-surface list or disposed
            // immediately. After this point it must not be used.
            if (bAddToDeleteSurfaceList) {
                AddDeletedSurface(pOldSurface);
            }
            else {
                pOldSurface.Dispose();
            }

            // Create other edges trimming curves than those maintained by the original surface.
            if (bOptCreateTrimCurves) {
                // Trim curves are rebuilt against the new surface; the outputs are ignored.
                double lUnused;
                surfaceOwner.CreateTrimCurves(true, null, null, out lUnused,
                                            out lUnused, out lUnused, out lUnused, out lUnused, out lUnused);
            }
        }


        //==================================================================
        //===   Auxiliary non-API methods
        //==================================================================

        /// <summary>
        /// This sets the pointer to the array which may contain IwCurves associated with
        /// edges that are deleted. The node does not take ownership of this pointer.
        /// </summary>
        /// <param name="pArray">An array of curves to be deleted along with the deleting of a given node.</param>
        public void SetDeletedCurvesArray(IwTArray<IwCurve> pArray) {
            // The array is only referenced, not copied.
            m_pDeletedCurves = pArray;
        }


        /// <summary>
        /// This specifies whether composite surfaces should have
        /// the single surface associated with IwCObject objects and IwCFaces.
        /// This is meant for use by the read/write and assembly routines.
        /// </summary>
        /// <param name="bMakeComposites">If true make composites during read, assembly, and tessellation, else do not.</param>
        public void SetMakeComposites(bool bMakeComposites) {
            MakeComposites = bMakeComposites;
        }


        /// <summary>
        /// Sets the pointer to the infinite region.
        /// </summary>
        /// <param name="pNewInfiniteRegion">The region to set as the new infinite region.</param>
        public void SetInfiniteRegion(IwRegion pNewInfiniteRegion) {
            m_pInfiniteRegion = pNewInfiniteRegion;
        }


        /// <summary>
        /// This sets the deform points of all the vertex, edge and surface control points of this body.
        /// This is useful for skinning/shape changes.
        /// </summary>
        /// <param name="crDeformPoints">Array of points to be set as vertex, edge and surface control points.</param>
        public void SetDeformPoints(IwTArray<IwVector3d> crDeformPoints) {
            // Get the vertices array
            IwTArray<IwVertex> pVertices = new IwTArray<IwVertex>(64);
            // Deform points are consumed in a fixed order: vertices, then curve control points,
            // then surface control points. The array must be laid out in that same order.
            GetVertices(pVertices);

            int ptNo = 0;
            for (int i = 0; i < pVertices.Size; ++i) {
                // An assertion guards against running out of points at every step.
                if (ptNo >= crDeformPoints.Size) {
                    IwAssert.Fails();
                }

                pVertices[i].Point = crDeformPoints[ptNo++];
            }

            //--------------------------------------------------------------
            // For all curves
            //--------------------------------------------------------------
            // explicit curve types:
            // IwBSplineCurve
            // IwCircularArc
            // IwConic
            // IwEllipticArc
            // IwFit3dCurve
            // IwHermiteCurve
            // IwLine

            IwTArray<IwCurve> pCurves = new IwTArray<IwCurve>(256);

            IwTArray<IwSurface> pSurfaces = new IwTArray<IwSurface>(256);

            IwTArray<IwVector3d> pPolygons = new IwTArray<IwVector3d>(256);
            IwTArray<double> pWeights = new IwTArray<double>(256);

            GetCurves(pCurves);

            // Assume all these curves are NURBS for now
            for (int i = 0; i < pCurves.Size; i++) {
                // Verify that this is in fact a NURBS
                IwBSplineCurve pNurbs = (IwBSplineCurve) pCurves[i];
                IwAssert.NotNull(pNurbs);

                //--------------------------------------------------------------
                // Get all the control points
                //--------------------------------------------------------------
                for (int j = 0; j < pNurbs.NumberControlPoints; j++) {
                    IwVector3d vPoint = new IwVector3d();
                    double weight;
                    // The form matches the curve's rationality, so the existing weight is read and
                    // written back unchanged.
                    IwControlPointFormType eForm = IwControlPointFormType.EuclidianRational;
                    if (!pNurbs.IsRational) {
                        eForm = IwControlPointFormType.NonRational;
                    }
                    pNurbs.GetControlPoint(eForm, j, ref vPoint,
                                        out weight);

                    if (ptNo >= crDeformPoints.Size) {
                        IwAssert.Fails();
                    }
                    pNurbs.SetControlPoint(eForm, j, crDeformPoints[ptNo++],
                                        weight);
                }
            }

            //--------------------------------------------------------------
            // For all surfaces
            //--------------------------------------------------------------
            GetSurfaces(pSurfaces);

            // Assume all surfaces are NURBS surfaces now
            for (int i = 0; i < pSurfaces.Size; i++) {
                // This is a hard cast as well, so any surface that is not a B-spline throws.
                IwBSplineSurface pNurbsSrf = (IwBSplineSurface) pSurfaces[i];
                IwAssert.NotNull(pNurbsSrf);

                //--------------------------------------------------------------
                // Get all the control points
                //--------------------------------------------------------------
                for (int j = 0; j < pNurbsSrf.GetNumberControlPoints(IwSrfParamType.UDirection); j++) {
                    // Control points run in u-major order, with v varying fastest within each u.
                    for (int k = 0; k < pNurbsSrf.GetNumberControlPoints(IwSrfParamType.VDirection); k++) {
                        IwVector3d pPoint = new IwVector3d();
                        double weight;
                        IwControlPointFormType eForm = IwControlPointFormType.EuclidianRational;
                        if (!pNurbsSrf.IsRational()) {
                            eForm = IwControlPointFormType.NonRational;
                        }
                        pNurbsSrf.GetControlPoint(eForm, j, k, out pPoint, out weight);

                        if (ptNo >= crDeformPoints.Size) {
                            IwAssert.Fails();
                        }
                        pNurbsSrf.SetControlPoint(eForm, j, k, crDeformPoints[ptNo++], weight);
                    }
                }
            }

            // Every supplied point must have been used; surplus points are reported as a failure.
            if (ptNo != crDeformPoints.Size) {
                IwAssert.Fails();
            }
        }
    }
}

/*
 * Rebinds a subdivision control mesh to a replacement constraint brep, with undo and redo.
 * ExecuteInternal first re-adds any constraints parked by the last undo. While the executive still
 * holds the current brep, it records where each curve- or surface-constrained vertex lies and
 * computes new positions for vertices under multi-surface constraints or offset retention. It then
 * saves a copy of the current brep and passes NewConstraintBrep to the UI callback. After that it
 * re-targets the constraints, strips invalid constraint and override attributes through remove
 * PMOs, and moves vertices, logging each move in VertexMoves. UndoInternal reverses these steps in
 * the opposite direction, and parks invalid top-level constraints for the next execute to restore.
 */
#region

using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.CrossSection;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Performance;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands.Resources;

#endregion

namespace Teltazo.VPGASubObjectCommands
{
    /// <summary>
    /// Serializable: fields without NonSerialized, including the saved brep, the remove PMOs and
    /// VertexMoves, take part in serialization, while the replacement brep does not.
    /// </summary>
    [Serializable]
    public class ConstraintBrepEditCmd : SubDCommand
    {
     
        /// <summary>
        /// Copy of the executive's brep, taken in ExecuteInternal before the callback receives the
        /// new brep; null when there was none. Undo passes a new IwBrep built from it to the
        /// callback, and Dispose releases it.
        /// </summary>
        private IwBrep m_savedConstraintBrep = null;

        /// <summary>
        /// Brep installed by ExecuteInternal, reached through NewConstraintBrep; the finally block
        /// in ExecuteInternal nulls it only when execute does not reach its end.
        /// </summary>
        [NonSerialized] 
        private IwBrep m_newConstraintBrep = null;

        /// <summary>
        /// When true, vertices carrying neither a brep constraint nor a multi-surface constraint
        /// keep their relative distance to the nearest constraint face as that face's surface is
        /// replaced.
        /// </summary>
        public bool RetainOffset { get; set; }
        /// <summary>
        /// Weights each RetainOffset move by 1 - d/maxDist, where d is the vertex's drop distance
        /// to the brep. With distances 2 and 8, maxDist is 8 and the weights are 0.75 and 0, so the
        /// nearer vertex moves most and the farthest stays put.
        /// </summary>
        public bool FallOff { get; set; }

        // for undo, we may need to restore deleted attributes
        IwRemoveFacesAttributePMO RemoveFaceAttrubutePMO { get; set; }
        /// <summary>
        /// Each remove PMO is set only when execute actually removes attributes of its kind; undo
        /// calls its Undo, disposes it and nulls it.
        /// </summary>
        IwRemoveEdgesAttributePMO RemoveEdgeAttributePMO { get; set; }
        IwRemoveVerticesAttributePMO RemoveVertexAttributePMO { get; set; } 

        // for undo, we may need to restore deleted overrides
        IwRemoveFacesAttributePMO RemoveFaceOverrideAttributePMO { get; set; }
        IwRemoveEdgesAttributePMO RemoveEdgeOverrideAttributePMO { get; set; }
        IwRemoveVerticesAttributePMO RemoveVertexOverrideAttributePMO { get; set; }

        /// <summary>
        /// Invalid top-level constraints that have a non-null TagString, removed from the control
        /// mesh during execute and re-added by undo.
        /// </summary>
        IwTArray<BrepConstraintAttribute> RemovedTopLevelAttributes { get; set; }
        /// <summary>
        /// Invalid constraints whose only user is a poly brep, removed during undo; the next
        /// execute adds them back to the control mesh before doing anything else.
        /// </summary>
        IwTArray<BrepConstraintAttribute> TopLevelRemovedDuringExecute { get; set; }

        /// <summary>
        /// Displacement (new point minus old point) per vertex UniqueId applied during execute;
        /// moves of 1e-12 or less are not recorded. Undo subtracts each entry and nulls the
        /// dictionary, and execute recreates it when null.
        /// </summary>
        Dictionary <int, IwVector3d> VertexMoves { get; set; }

        public ConstraintBrepEditCmd(SubDExecutive executive)
            : base(executive) { }

        /// <summary>
        /// Only the saved brep copy is released here; the replacement brep is not disposed by this
        /// class. The disposed flag makes repeated calls skip the release.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    if (m_savedConstraintBrep != null)
                        m_savedConstraintBrep.Dispose();
                }
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// The copy shares the executive but starts with default RetainOffset and FallOff, no
        /// replacement brep and no recorded undo state.
        /// </summary>
        public override AbstractSubObjectCommand Copy()
        {
            return new ConstraintBrepEditCmd(SubDExec);
        }

        /// <summary>
        /// Points every brep constraint on the control mesh at the executive's current brep. When
        /// there is no brep, it removes each of those constraints from the mesh and disposes it. It
        /// then calls PrepareBrepConstraints with the possibly null brep. Execute calls it before
        /// and after the brep switch, and undo calls it once at the end.
        /// </summary>
        protected void UpdateConstraintTargets()
        {
            IwTArray<BrepConstraintAttribute> brepConstraints = SubDExec.GetAllBrepConstraints();
            foreach (BrepConstraintAttribute constraint in brepConstraints)
            {
                // Targets are assigned before the null check, so a constraint removed below has
                // already been pointed at the null brep.
                constraint.ConstraintTarget = SubDExec.ConstraintBrep;
            }

            if (SubDExec.ConstraintBrep == null)
            {
                foreach (BrepConstraintAttribute constraint in brepConstraints)
                {
                    SubDExec.ControlMesh.RemoveAttribute(constraint);
                    constraint.Dispose();
                }
            }

            MultiSurfacesConstraintAttribute.PrepareBrepConstraints(SubDExec.ControlMesh, SubDExec.ConstraintBrep);
        }

        /// <summary>
        /// Drops the point onto the brep and takes the first solution; returns false when there is
        /// none. A vertex or edge hit is replaced by its first adjacent face, so callers can look
        /// up the face's surface and UniqueId. The out distance is the solution's start value, and
        /// the caller supplies a solution array that it reuses.
        /// </summary>
        private bool CanDropPointToBrep(IwBrep brep, IwVector3d point, out double distance, out IwFace faceFound, IwSolutionArray solutions)
        {
            distance = 0;
            faceFound = null;

            // Solves against the brep's own tolerance, with a very large numeric bound passed
            // alongside it.
            IwTopologySolver.BrepPointSolve(brep, point, IwSolverOperationType.Drop, IwSolutionRequestedType.First, brep.Tolerance, 1.7976931348623158e+307, null, solutions);
            if (solutions.Size == 0)
                return false;

            IwSolution soln = solutions[0];
            IwVertex vertexFound = soln.m_apObjects[0] as IwVertex;
            IwEdge edgeFound = soln.m_apObjects[0] as IwEdge;
            IwFace face = soln.m_apObjects[0] as IwFace;

            // If the vertex or edge has no adjacent faces, face keeps the result of the IwFace
            // cast, so faceFound may be null even when true is returned.
            if (vertexFound != null)
            {
                IwTArray<IwFace> faceArray = new IwTArray<IwFace>();
                vertexFound.GetFaces(faceArray);
                if (faceArray.Size > 0) 
                    face = faceArray[0];
            }

            if (edgeFound != null)
            {
                IwTArray<IwFace> faceArray = new IwTArray<IwFace>();
                edgeFound.GetFaces(faceArray);
                if (faceArray.Size > 0) 
                    face = faceArray[0];
            }

            faceFound = face;
            distance = soln.m_vStart.m_dSolutionValue;
            return true;
        }

        /// <summary>
        /// Clears vertToNewPntMap and fills it with target points for unconstrained vertices
        /// (offset retention) and for multi-surface constrained vertices (placement updaters).
        /// rbMultiSurfaceConstraint becomes true only when an offset move on a mapped face or an
        /// updater contributed a point. The method returns IW_SUCCESS on every path.
        /// </summary>
        private IwStatus GetUpdatePointsForMulitSurfaceConstraintVertices(IwTArray<IwPolyVertex> vertices,
            Dictionary<int, IwSurface> oldSurfaceIDToUpdateSurfaceMap, Dictionary<IwPolyVertex, IwVector3d> vertToNewPntMap, out bool rbMultiSurfaceConstraint)
        {
            rbMultiSurfaceConstraint = false;
            int nSize = vertices.Size;
            vertToNewPntMap.Clear();

            // Collects the surfaces of the executive's current brep for each face ID that has a
            // replacement surface; the placement updater creators below receive these as the old
            // surfaces.
            IwTArray<IwSurface> updateSrfs = new IwTArray<IwSurface>();
            foreach (KeyValuePair<int, IwSurface> kvp in oldSurfaceIDToUpdateSurfaceMap)
            {
                IwFace face = SubDExec.ConstraintBrep.GetFaceFromID(kvp.Key);
                if (face != null)
                {
                    updateSrfs.Add(face.Surface);
                }
                else
                {
                    IwAssert.Fails();
                }
            }

            // One bucket per multi-surface constraint type. Each bucket's brep is the
            // ConstraintTarget of the first vertex placed in it.
            IwTArray<IwPolyVertex> pointVertices = new IwTArray<IwPolyVertex>();
            IwTArray<IwPolyVertex> oneSurfVertices = new IwTArray<IwPolyVertex>();
            IwTArray<IwPolyVertex> paraPlaneVertices = new IwTArray<IwPolyVertex>();
            IwBrep oneSurfPBrep = null, twoSurfPbrep = null, paraPlanePBrep = null;
            IwSolutionArray soln = new IwSolutionArray(5);
            IwTArray<IwFace> newSrfs = new IwTArray<IwFace>();
            IwTArray<double> falloff = new IwTArray<double>();

            // falloff-- normalize deltas to 0.0-1.0
            if (FallOff)
            {
                double maxDist = 0;
                for (int i = 0; i < nSize; i++)
                {
                    IwPolyVertex polyVert = vertices[i];
                    double distance;
                    IwFace closestFace;
                    if (CanDropPointToBrep(SubDExec.ConstraintBrep, polyVert.Point, out distance, out closestFace, soln))
                    {
                        maxDist = System.Math.Max(maxDist, distance);
                        falloff.Add(distance);
                    }
                    else
                    {
                        falloff.Add(0);
                    }
                }

                // reverse so 0-1 is faded from original position 100% to constrained position 0%...
                for (int i = 0; i < falloff.Size; i++)
                {
                    // Example: distance 3 with maxDist 12 gives a weight of 1 - 0.25 = 0.75.
                    falloff[i] = 1 - (falloff[i]/maxDist);
                }
            }

            IwVector3d vVertPnt = new IwVector3d();
            for (int i = 0; i < nSize; i++)
            {
                // Vertices carrying a BrepConstraintAttribute are skipped here because
                // ExecuteInternal reprojects them itself.
                IwPolyVertex polyVert = vertices[i];
                // See if this is a constraint
                if (polyVert.FindAttribute(BrepConstraintAttribute.ClassType) is BrepConstraintAttribute) continue;

                MultiSurfacesConstraintAttribute attrib = polyVert.FindAttribute(MultiSurfacesConstraintAttribute.ClassType) as MultiSurfacesConstraintAttribute;
                if (attrib == null)
                {
                    // Offset retention applies only to vertices without a multi-surface attribute,
                    // and only when the executive has a brep.
                    if (RetainOffset)
                    {
                        IwBrep constraintBrep = SubDExec.ConstraintBrep;
                        if (constraintBrep != null)
                        {
                            double distance;
                            IwFace closestFace;
                            if (CanDropPointToBrep(constraintBrep, polyVert.Point, out distance, out closestFace, soln))
                            {
                                if (closestFace != null)
                                {
                                    IwSurface srf = closestFace.Surface;
                                    // Only faces present in the old-to-new map move the vertex; a
                                    // hit on an unmapped face leaves the vertex out of the map.
                                    if (oldSurfaceIDToUpdateSurfaceMap.ContainsKey(closestFace.UniqueId))
                                    {
                                        IwSurface newSrf = oldSurfaceIDToUpdateSurfaceMap[closestFace.UniqueId];
                                        // Computes the point that sits at the same relative
                                        // distance from newSrf as polyVert.Point sat from srf.
                                        IwPlacementUpdater.GetRelativeDistancePointFromNewSurface(polyVert.Point, srf, newSrf, false, ref vVertPnt);
                                        rbMultiSurfaceConstraint = true;

                                        // Blends the move toward the target, point + weight *
                                        // (target - point), so a weight of 0 keeps the original
                                        // position.
                                        if (FallOff)
                                        {
                                            IwVector3d delta = vVertPnt - polyVert.Point;
                                            delta *= falloff[i];
                                            vVertPnt = polyVert.Point + delta;
                                        }
                                        vertToNewPntMap.Add(polyVert, vVertPnt);
                                    }
                                }
                            }
                            else
                            {
                                // A vertex that cannot be dropped maps to its own position; this
                                // gives a zero difference in execute, so no move is recorded for
                                // it. It does not set the multi-surface flag.
                                vertToNewPntMap.Add(polyVert, polyVert.Point);
                            }
                        }
                    }
                }
                else
                {
                    // Vertices are sorted by constraint type; a type matched by none of the cases
                    // leaves the vertex in no bucket and gives it no updater of its own here.
                    switch (attrib.MultiSrfConstraintType)
                    {
                        case MultiSurfacesConstraintType.eCheckPointToOneSurf:
                            oneSurfVertices.Add(polyVert);
                            if (oneSurfPBrep == null)
                                oneSurfPBrep = attrib.ConstraintTarget;
                            break;
                        case MultiSurfacesConstraintType.eCheckPointToTwoSurfaces:
                            pointVertices.Add(polyVert);
                            if (twoSurfPbrep == null)
                                twoSurfPbrep = attrib.ConstraintTarget;
                            break;
                        case MultiSurfacesConstraintType.eCheckPointAndMoveIfOnParallelPlanes:
                            paraPlaneVertices.Add(polyVert);
                            if (paraPlanePBrep == null)
                                paraPlanePBrep = attrib.ConstraintTarget;
                            break;
                        default:
                            break;

                    }
                } 
            }

           // Updaters already attached to the vertices are gathered first, and the three creators
           // then add updaters for each bucket into vertToUpdaterMap, using the old surfaces and
           // the bucket's brep.
           Dictionary<IwPolyVertex, IwPlacementUpdater> vertToUpdaterMap = new Dictionary<IwPolyVertex,IwPlacementUpdater>();
           IwTArray<IwPlacementUpdater> exitUpdaters =new IwTArray<IwPlacementUpdater>();
           IwPlacementUpdater.GetExistUpdatersFromVertexUpdaterMap(vertices, vertToUpdaterMap, exitUpdaters);
           IwPlacementUpdater.CreateOneSurfaceUpdatersForVertices(oneSurfVertices, updateSrfs, exitUpdaters, oneSurfPBrep, vertToUpdaterMap);
           IwPlacementUpdater.CreateTwoSurfacesUpdatersForVertices(pointVertices, updateSrfs, exitUpdaters, twoSurfPbrep, vertToUpdaterMap);
           IwPlacementUpdater.CreateParallelPlanesUpdatersForVertices(paraPlaneVertices, updateSrfs, exitUpdaters, paraPlanePBrep, vertToUpdaterMap);

           IwVector3d pnt = new IwVector3d();
           // Every vertex with a non-null updater gets its updated point evaluated against the
           // face-ID-to-new-surface map.
           for (int i = 0; i < nSize; i++)
           {
               IwPolyVertex vert = vertices[i];
               if (vertToUpdaterMap.ContainsKey(vert) && vertToUpdaterMap[vert] != null)
               {
                   vertToUpdaterMap[vert].GetUpdatedPoint(oldSurfaceIDToUpdateSurfaceMap, vert.Point, ref pnt);
                   vertToNewPntMap.Add(vert, pnt);
                   rbMultiSurfaceConstraint = true;
               }

           }

           return IwStatus.IW_SUCCESS;
        }

        /// <summary>
        /// Order matters. Parked constraints are re-added first. Current positions on curves and
        /// surfaces are recorded while the old brep is still active. The brep is then switched and
        /// the targets updated. Invalid attributes are removed, and constrained vertices are
        /// reprojected before the multi-surface moves are applied.
        /// </summary>
        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            // Undo leaves VertexMoves null, so a redo starts from a fresh record.
            if (VertexMoves == null)
            {
                VertexMoves = new Dictionary<int, IwVector3d>();
            }

            IwTArray<IwPolyVertex> vertices = SubDExec.ControlMesh.GetPolyVertices();

            Dictionary<IwPolyVertex, IwVector2d> vertToUVMap = new Dictionary<IwPolyVertex, IwVector2d>();
            Dictionary<IwPolyVertex, int> vertToSrfMap = new Dictionary<IwPolyVertex, int>();
            Dictionary<IwPolyVertex, double> vertToParMap = new Dictionary<IwPolyVertex, double>();
            Dictionary<IwPolyVertex, IwVector3d> firstVectorMap = new Dictionary<IwPolyVertex, IwVector3d>();
            bool executeSucceeded = false;

            try
            {
               
                // Restores constraints that the preceding undo removed from their poly brep owner,
                // so that this execute sees the same attributes as the first one did.
                if (TopLevelRemovedDuringExecute != null)
                {
                    foreach (BrepConstraintAttribute ca in TopLevelRemovedDuringExecute)
                    {
                        SubDExec.ControlMesh.AddAttribute(ca);
                    }

                    TopLevelRemovedDuringExecute.Dispose();
                    TopLevelRemovedDuringExecute = null;
                }

                IwSolutionArray solnArray = new IwSolutionArray(5);
                UpdateConstraintTargets();

               Dictionary<IwPolyVertex, IwVector3d> vertUpdatePnts = null;
                // Builds the map from face UniqueId to the new brep's surface for each face whose
                // ID also exists in NewConstraintBrep. Each distinct surface is handled once, so a
                // surface shared by several faces is mapped only under the first face's ID.
                if(SubDExec.ConstraintBrep != null)
                {
                    vertUpdatePnts = new Dictionary<IwPolyVertex, IwVector3d>();
                Dictionary<int, IwSurface> oldSurfaceIdToUpdateSrfMap = new Dictionary<int, IwSurface>();
                IwTArray<IwFace> brepFaces = new IwTArray<IwFace>();
                SubDExec.ConstraintBrep.GetFaces(brepFaces);
                HashSet<IwSurface> currentSurfaces = new HashSet<IwSurface>();
                foreach (IwFace face in brepFaces)
                {
                    IwSurface currentSrf = face.Surface;
                    if (currentSurfaces.Contains(currentSrf))
                        continue;
                    currentSurfaces.Add(currentSrf);
                    int faceID = face.UniqueId;
                    if (NewConstraintBrep != null)
                    {
                        IwFace newFace = NewConstraintBrep.GetFaceFromID(faceID);
                        if (newFace != null)
                        {
                            oldSurfaceIdToUpdateSrfMap.Add(faceID, newFace.Surface);
                        }
                    }
                }

                bool bMultiSurfaceConstraint;
                GetUpdatePointsForMulitSurfaceConstraintVertices(vertices, oldSurfaceIdToUpdateSrfMap,
                    vertUpdatePnts, out bMultiSurfaceConstraint);

                // Without any multi-surface or offset contribution, the dictionary is dropped, so
                // the later move pass is skipped.
                if (!bMultiSurfaceConstraint)
                    vertUpdatePnts = null;
                }

                // Before the brep switch, records where each curve- or surface-constrained vertex
                // lies on the current geometry: a curve parameter with its tangent, or a UV with
                // its face ID. Point constraints (PointVertexID set) need nothing recorded.
                foreach (IwPolyVertex vertex in vertices)
                {
                    BrepConstraintAttribute constraint = vertex.FindAttribute(BrepConstraintAttribute.ClassType) as BrepConstraintAttribute;

                    // The drop tolerance defaults to 1e-12 and is replaced by the new brep's
                    // tolerance when one is set.
                    double tol = 1e-12;
                    if (NewConstraintBrep != null)
                        tol = NewConstraintBrep.Tolerance;

                    if (constraint != null)
                    {
                        constraint.ConstraintTarget = SubDExec.ConstraintBrep;
                    }

                    if (constraint != null && constraint.IsValid(true) && constraint.PointVertexID == 0)
                    {
                        if (constraint.CurveEdgeID != 0)
                        {
                            IwCurve curve = constraint.CurveConstraint;
                            if (curve != null)
                            {

                                IwExtent1d ext = constraint.CurveInterval;
                                // Drops the vertex onto the curve within the constraint's
                                // interval; the first solution's parameter and its tangent are
                                // kept for the reprojection pass.
                                curve.GlobalPointSolve(ext, IwSolverOperationType.Drop,
                                    vertex.Point, tol, null, new IwVector3d(0, 0, 0), IwSolutionRequestedType.First,
                                    solnArray);


                                if (solnArray.Size > 0)
                                {
                                    IwSolution soln = solnArray[0];

                                    double par = soln.m_vStart[0];
                                    vertToParMap.Add(vertex, par);
                                    IwVector3d pnt = new IwVector3d(), tangent = new IwVector3d();
                                    curve.Evaluate1st(par, true, ref pnt, ref tangent);
                                    firstVectorMap.Add(vertex, tangent);
                                }
                               
                            }
                        }

                        else if (constraint.SurfaceFaceID != 0)
                        {
                            IwSurface surface = null;
                            IwVector3d closestPnt = new IwVector3d();
                            IwVector2d UV = new IwVector2d();
                            // On a successful projection, the constraint's SurfaceFaceID is
                            // rewritten to the ID of the face actually hit; an owner face with an
                            // ID below 1 calls IwAssert.Fails and sets the ID to 0.
                            if (constraint.CanProjectPointToGetUV(vertex.Point, null,
                                ref closestPnt, ref surface, ref UV))
                            {
                                vertToUVMap.Add(vertex, UV);
                                IwFace face = surface.SurfaceOwner as IwFace;
                                if (face.UniqueId < 1)
                                {
                                    IwAssert.Fails();
                                    constraint.SurfaceFaceID = 0;
                                }
                                else
                                    constraint.SurfaceFaceID = face.UniqueId;
                                vertToSrfMap.Add(vertex, face.UniqueId);
                            }
                            else
                            {
                                IwAssert.Fails();
                            }

                        }
                    }
                }

                // The saved copy is taken from the executive's brep before the callback receives
                // the new one, so undo can hand the old brep back.
                m_savedConstraintBrep = null;
                if (SubDExec.ConstraintBrep != null)
                    m_savedConstraintBrep = new IwBrep(SubDExec.ConstraintBrep);

                // The callback receives a new IwBrep built from NewConstraintBrep, while this
                // command keeps its own reference for a redo.
                if (NewConstraintBrep == null)
                {
                    GlobalFramework.UICallback.SetConstraintBrepCB(null);
                }
                else 
                {
                    GlobalFramework.UICallback.SetConstraintBrepCB(new IwBrep(NewConstraintBrep));
                }
                
                // Runs again after the callback so that constraint targets follow the brep the
                // executive now holds.
                UpdateConstraintTargets();


                // Invalid top-level constraints with a TagString are taken off the mesh and kept
                // in RemovedTopLevelAttributes for undo.
                IwTArray<BrepConstraintAttribute> constraints = SubDExec.GetAllBrepConstraints();
                foreach (BrepConstraintAttribute constraint in constraints)
                {
                    if (!constraint.IsValid(true) && constraint.TagString != null)
                    {
                        if (RemovedTopLevelAttributes == null)
                            RemovedTopLevelAttributes = new IwTArray<BrepConstraintAttribute>();
                        RemovedTopLevelAttributes.Add(constraint);
                        SubDExec.ControlMesh.RemoveAttribute(constraint);
                    }
                }

                // See if any faces have lost their constraint and therefore need to be removed from the loss list
                IwTArray<IwPolyFace> faces = SubDExec.ControlMesh.GetPolyFaces();
                IwTArray<IwPolyFace> faceArray = new IwTArray<IwPolyFace>();
                IwTArray<IwPolyFace> faceArrayOverride = new IwTArray<IwPolyFace>();

                // A face with an invalid constraint is queued for removal. A face with only a
                // tangency override loses it unless one of its edges still has a valid constraint.
                foreach (IwPolyFace face in faces)
                {
                    BrepConstraintAttribute attrib = face.FindAttribute(BrepConstraintAttribute.ClassType) as BrepConstraintAttribute;
                    BrepTangencyOverrideAttribute oattrib = face.FindAttribute(BrepTangencyOverrideAttribute.ClassType) as BrepTangencyOverrideAttribute;
                    if (attrib != null && !attrib.IsValid(true))
                    {
                        faceArray.Add(face);
                    }
                    else if (attrib == null && oattrib != null)
                    {
                        bool bKeepOverride = false;
                        foreach (IwPolyEdge polyEdge in face.GetPolyEdges())
                        {
                            BrepConstraintAttribute edgeAttrib = polyEdge.FindAttribute(BrepConstraintAttribute.ClassType) as BrepConstraintAttribute;
                            if(edgeAttrib != null && edgeAttrib.IsValid(true))
                                bKeepOverride = true;
                        }
                        if(!bKeepOverride)
                            faceArrayOverride.Add(face);
                    }

                }

                // Overrides are removed only when at least one face constraint is removed; in that
                // case the override list also gets the faces whose constraint was removed. When no
                // face constraint is invalid, override-only faces keep their overrides.
                if (faceArray.Size > 0)
                {
                    RemoveFaceAttrubutePMO = new IwRemoveFacesAttributePMO(faceArray, BrepConstraintAttribute.ClassType);
                    RemoveFaceAttrubutePMO.ExecuteCommand(SubDExec.ControlMesh);

                    faceArrayOverride.Append(faceArray);
                    RemoveFaceOverrideAttributePMO = new IwRemoveFacesAttributePMO(faceArrayOverride, BrepTangencyOverrideAttribute.ClassType);
                    RemoveFaceOverrideAttributePMO.ExecuteCommand(SubDExec.ControlMesh);
                }

                // See if any edges have lost their constraint and therefore need to be removed from the loss list
                IwTArray<IwPolyEdge> edges = SubDExec.ControlMesh.GetPolyEdges();
                IwTArray<IwPolyEdge> edgeArray = new IwTArray<IwPolyEdge>();
                IwTArray<IwPolyEdge> edgeArrayOverride = new IwTArray<IwPolyEdge>();

                // Same rule as for faces, except that an override-only edge is queued without
                // checking its neighbours.
                foreach (IwPolyEdge edge in edges)
                {
                    BrepConstraintAttribute attrib = edge.FindAttribute(BrepConstraintAttribute.ClassType) as BrepConstraintAttribute;
                    BrepTangencyOverrideAttribute oattrib = edge.FindAttribute(BrepTangencyOverrideAttribute.ClassType) as BrepTangencyOverrideAttribute;
                    if (attrib != null && !attrib.IsValid(true))
                    {
                        edgeArray.Add(edge);
                    }
                    else if (attrib == null && oattrib != null)
                    {
                        edgeArrayOverride.Add(edge);
                    }

                }

                if (edgeArray.Size > 0)
                {
                    RemoveEdgeAttributePMO = new IwRemoveEdgesAttributePMO(edgeArray, BrepConstraintAttribute.ClassType);
                    RemoveEdgeAttributePMO.ExecuteCommand(SubDExec.ControlMesh);

                    edgeArrayOverride.Append(edgeArray);
                    RemoveEdgeOverrideAttributePMO = new IwRemoveEdgesAttributePMO(edgeArrayOverride, BrepTangencyOverrideAttribute.ClassType);
                    RemoveEdgeOverrideAttributePMO.ExecuteCommand(SubDExec.ControlMesh);
                }

                // and finally the vertices
                IwTArray<IwPolyVertex> polyVertices = SubDExec.ControlMesh.GetPolyVertices();
                IwTArray<IwPolyVertex> vertexArray = new IwTArray<IwPolyVertex>();
                // Final pass: a vertex with an invalid constraint is queued for attribute removal,
                // and a vertex with a valid constraint is moved onto its point, curve or surface
                // target.
                foreach (IwPolyVertex vertex in polyVertices)
                {
                    BrepConstraintAttribute constraint = vertex.FindAttribute(BrepConstraintAttribute.ClassType) as BrepConstraintAttribute;
                    if (constraint != null)
                    {
                        if (!constraint.IsValid(true))
                        {
                            vertexArray.Add(vertex);
                        }
                        else
                        {
                            IwVector3d newPoint = vertex.Point;
                            if (constraint.PointVertexID != 0)
                            {
                                newPoint = constraint.GetPointConstraint(newPoint);
                            }
                            else if (constraint.CurveEdgeID != 0)
                            {
                                // For a vertex with a recorded parameter, the code evaluates both
                                // the point at that parameter and the closest point on the curve.
                                // It keeps whichever tangent is closer in angle to the recorded
                                // tangent. Example: a recorded tangent at 5 degrees to the first
                                // and 40 degrees to the second keeps the point at the recorded
                                // parameter.
                                IwCurve curve = constraint.CurveConstraint;
                                if (vertToParMap.ContainsKey(vertex))
                                {
                                    double par = vertToParMap[vertex];
                                    IwVector3d tangent1 = new IwVector3d();
                                    curve.Evaluate1st(par, true, ref newPoint, ref tangent1);

                                    double closePar = curve.ClosestPoint(vertex.Point);
                                    IwVector3d pnt = new IwVector3d(), tangent2 = new IwVector3d();
                                    curve.Evaluate1st(closePar, true, ref pnt, ref tangent2);

                                    IwVector3d vect = firstVectorMap[vertex];
                                    double angle = vect.AngleBetweenInDegrees(tangent1);
                                    if (vect.AngleBetweenInDegrees(tangent2) < angle)
                                    {
                                        newPoint = pnt;
                                    }

                                }
                                else
                                {

                                    // With no recorded parameter, the vertex simply snaps to the
                                    // closest point on the curve.
                                    double closePar = curve.ClosestPoint(vertex.Point);
                                    IwVector3d pnt = new IwVector3d(), tangent2 = new IwVector3d();
                                    curve.Evaluate1st(closePar, true, ref pnt, ref tangent2);
                                    newPoint = pnt;
                                }

                            }
                            else if (constraint.SurfaceFaceID != 0)
                            {
                                IwVector2d UV = new IwVector2d();
                                IwSurface surface = null;
                                IwVector3d closePoint = new IwVector3d();
                                // If the projection fails, newPoint keeps the vertex's own
                                // position and no move results.
                                if (constraint.CanProjectPointToGetUV(newPoint, null, ref closePoint, ref surface, ref UV))
                                {
                                    newPoint = closePoint;
                                }
                            }
                            else
                            {
                                // A valid constraint with none of the three IDs set calls
                                // IwAssert.Fails and leaves the vertex in place.
                                IwAssert.Fails();
                            }
                            // Only moves longer than 1e-12 are applied and logged, so undo
                            // subtracts exactly what was added.
                            IwVector3d diff = newPoint - vertex.Point;
                            if (diff.Length() > 1e-12)
                            {
                                VertexMoves.Add(vertex.UniqueId, diff);
                                vertex.Point = newPoint;
                            }

                        }
                    }

                }
                // Applies the multi-surface and offset positions. A vertex already moved by its
                // constraint calls IwAssert.Fails and is skipped, so VertexMoves keeps a single
                // entry per vertex.
                if (vertUpdatePnts != null)
                {
                    for (int i = 0; i < polyVertices.Size; i++)
                    {
                        IwPolyVertex vertex = polyVertices[i];
                        if (vertUpdatePnts.ContainsKey(vertex))
                        {
                            IwVector3d updatedPnt = vertUpdatePnts[vertex];
                            IwVector3d diff = updatedPnt - vertex.Point;
                            if (VertexMoves.ContainsKey(vertex.UniqueId))
                            {
                                IwAssert.Fails();
                                continue;
                            }
                            if (diff.Length() > 1e-12)
                            {
                                VertexMoves.Add(vertex.UniqueId, diff);
                                vertex.Point = updatedPnt;
                            }

                        }
                    }
                }

                // Vertex removals run after the moves; the constraint and the tangency override
                // are removed from the same vertices.
                if (vertexArray.Size > 0)
                {
                    RemoveVertexAttributePMO = new IwRemoveVerticesAttributePMO(vertexArray, BrepConstraintAttribute.ClassType);
                    RemoveVertexAttributePMO.ExecuteCommand(SubDExec.ControlMesh);

                    RemoveVertexOverrideAttributePMO = new IwRemoveVerticesAttributePMO(vertexArray, BrepTangencyOverrideAttribute.ClassType);
                    RemoveVertexOverrideAttributePMO.ExecuteCommand(SubDExec.ControlMesh);
                }
                // Without a brep, UpdateConstraintTargets has already removed every brep
                // constraint, so any that remains on a vertex calls IwAssert.Fails.
                if (SubDExec.ConstraintBrep == null)
                {
                    foreach (IwPolyVertex vertex in polyVertices)
                    {
                        if (vertex.FindAttribute(BrepConstraintAttribute.ClassType) is BrepConstraintAttribute)
                        {
                            IwAssert.Fails();
                        }
                    }
                }
                // Resets the tweaker and invalidates display and user data so that the moved
                // vertices and changed attributes are rebuilt.
                SubDExec.BrepConstraintTweakerReset();
                SubDExec.Invalidate(ValidationTypes.eDisplayData);
                SubDExec.Invalidate(ValidationTypes.eUserData);
                executeSucceeded = true;

            }

            finally
                {
                // The new body is cleared only if execution throws. A successful execute keeps it,
                // so a redo after undo applies the same body again.
                if (!executeSucceeded)
                    m_newConstraintBrep = null;
            }

            return new GeomCommandExecutionResult(GeomOperationTypes.ForceFullUpdate);
        }

        /// <summary>
        /// Hands the saved brep back through the callback, undoes the remove PMOs, and re-adds the
        /// removed top-level constraints. It then subtracts the logged moves, re-targets the
        /// constraints, and finally parks any constraint still invalid under the restored brep.
        /// </summary>
        protected override GeomOperationTypes UndoInternal(
            CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            // A new IwBrep is built from the saved copy, so the command still holds
            // m_savedConstraintBrep afterward.
            if (m_savedConstraintBrep == null)
            {
                GlobalFramework.UICallback.SetConstraintBrepCB(null);
            }
            else
            {
                GlobalFramework.UICallback.SetConstraintBrepCB(new IwBrep(m_savedConstraintBrep));
            }

            // because each one can be rebuilt in a dependency graph, we need to selectively delete only those we did at execute
            // time (and restore them)....every set to N call can potentially wack rebuild faces, etc


            // successive executes/undos are rebuilding brepconstraint for faces but not removing them (ie, layering...0)
            if (RemoveVertexAttributePMO != null)
            {
                // Constraint PMOs are undone in the order vertex, edge, face, and the override
                // PMOs follow in the same order. Nulling each one keeps a later undo from
                // replaying it after an execute that removed nothing of that kind.
                RemoveVertexAttributePMO.Undo(SubDExec.ControlMesh);
                RemoveVertexAttributePMO.Dispose();
                RemoveVertexAttributePMO = null;
            }

            if (RemoveEdgeAttributePMO != null)
            {
                RemoveEdgeAttributePMO.Undo(SubDExec.ControlMesh);
                RemoveEdgeAttributePMO.Dispose();
                RemoveEdgeAttributePMO = null;
            }

            if (RemoveFaceAttrubutePMO != null)
            {
                RemoveFaceAttrubutePMO.Undo(SubDExec.ControlMesh);
                RemoveFaceAttrubutePMO.Dispose();
                RemoveFaceAttrubutePMO = null;
            }


            // same for overrides, but their mapping differs
            if (RemoveVertexOverrideAttributePMO != null)
            {
                RemoveVertexOverrideAttributePMO.Undo(SubDExec.ControlMesh);
                RemoveVertexOverrideAttributePMO.Dispose();
                RemoveVertexOverrideAttributePMO = null;
            }

            if (RemoveEdgeOverrideAttributePMO != null)
            {
                RemoveEdgeOverrideAttributePMO.Undo(SubDExec.ControlMesh);
                RemoveEdgeOverrideAttributePMO.Dispose();
                RemoveEdgeOverrideAttributePMO = null;
            }

            if (RemoveFaceOverrideAttributePMO != null)
            {
                RemoveFaceOverrideAttributePMO.Undo(SubDExec.ControlMesh);
                RemoveFaceOverrideAttributePMO.Dispose();
                RemoveFaceOverrideAttributePMO = null;
            }



            // If we deleted any toplevel constraint attributes, restore them
            if (RemovedTopLevelAttributes != null)
            {
                foreach (BrepConstraintAttribute attrib in RemovedTopLevelAttributes)
                {
                    SubDExec.ControlMesh.AddAttribute(attrib);
                }
                RemovedTopLevelAttributes.Dispose();
                RemovedTopLevelAttributes = null;
            }



            // Vertices are found again by UniqueId, and those no longer on the mesh are skipped.
            // Subtracting the logged difference restores the position the vertex had before
            // execute.
            if (VertexMoves != null)
            {
                foreach (KeyValuePair<int, IwVector3d> kvp in VertexMoves)
                {
                    IwPolyVertex vertex = SubDExec.ControlMesh.IDMappersGetPolyVertex(kvp.Key);
                    if (vertex != null)
                    {
                        vertex.Point = vertex.Point - kvp.Value;
                    }
                }
                VertexMoves = null;
            }

            // Re-targets every constraint at the brep that the executive now holds.
            UpdateConstraintTargets();


            // Now check the complement -- if any constraint attributes don't have targets, they were 
            // constrained at execute time...?
            IwTArray<BrepConstraintAttribute> constraints = SubDExec.GetAllBrepConstraints();
            // Invalid constraints used only by a poly brep are removed and listed in
            // TopLevelRemovedDuringExecute, which the next execute re-adds first; any other user
            // set calls IwAssert.Fails.
            foreach (BrepConstraintAttribute constraint in constraints)
            {
                if (!constraint.IsValid(true))
                {
                    IwTArray<IwAObject> attribUsers = new IwTArray<IwAObject>();
                    constraint.GetUsers(attribUsers);
                    if (attribUsers.Size == 1 && attribUsers[0] is IwPolyBrep)
                    {
                        if (TopLevelRemovedDuringExecute == null)
                            TopLevelRemovedDuringExecute = new IwTArray<BrepConstraintAttribute>();

                        TopLevelRemovedDuringExecute.Add(constraint);
                        attribUsers[0].RemoveAttribute(constraint); // Assumes attribute can *only* be owned by a mesh
                    }
                    else
                    {
                        IwAssert.Fails();
                    }
                }
                
            }
            // Same reset and invalidation as at the end of execute.
            SubDExec.BrepConstraintTweakerReset();
            SubDExec.Invalidate(ValidationTypes.eDisplayData);
            SubDExec.Invalidate(ValidationTypes.eUserData);

            // Undo reports all operation types, while execute returns ForceFullUpdate.
            return GeomOperationTypes.All;

        }

        public override string GetName()
        {
            return Resources.Strings.CommandLabels.ConstraintBrepEdit;
        }



        /// <summary>
        /// Set this before execute; null makes execute pass null to the callback. Execute reads it
        /// for the surface map, the drop tolerance and the callback, and after a successful execute
        /// the value stays for a redo.
        /// </summary>
        public IwBrep NewConstraintBrep
        {
            get { return m_newConstraintBrep; }
            set { m_newConstraintBrep = value; }
        }
    }
}

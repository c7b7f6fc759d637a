/*
 * Fills lamina loops of the control mesh with faces, then reshapes the fill into a quad layout.
 * The fill PMO always runs first. When the reference geometry is a mesh, ForceIgnoreMesh is off
 * and the loops total more than four edges, the fill faces and their neighbours are replaced by a
 * quad-paved patch fitted to that mesh. Otherwise each fill face is copied to a temporary brep,
 * requadized against a surface built from the rings around it, and copied back. The fill command,
 * and on the paved path the delete command, are kept for UndoInternal, and GetNewFaces reports
 * whichever faces the last run produced.
 */
using System;
using Teltazo.VPGAGraphManager;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Tolerance;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Pmo.PolyModeler;
using Teltazo.SolidsSharp.Pmo.Base;
using Teltazo.SolidsSharp.Pmo.Topology;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Geo;
using System.Collections.Generic;
using Teltazo.SolidsApplications;


namespace Teltazo.VPGASubObjectCommands
{

    [Serializable]
    public class TopoQuadFillLaminaLoopsCmd : SubDCommand
    {
        /// <summary>
        /// Set only on the paved path; it records the removal of the fill faces and their
        /// neighbours.
        /// </summary>
        IwDeleteTopologyPMO m_deleteTopoCMD;
        /// <summary>
        /// Set on every execution; the non-paved path rewrites its MakeFacesUndoGet list.
        /// </summary>
        IwFillLaminaLoopsPMO m_fillLaminaLoopsCMD;

        /// <summary>
        /// Number of paving rings, passed unchanged to IwQuadPaving.QuadFillFacesWithPaving.
        /// </summary>
        [Param(Title = "NumberRings", Default = 10000, Inc = 1), DialogDefaultable]
        public int NumberRings { get { return this.GetValue<int>();} set { this.SetValue(value); } }
        /// <summary>
        /// Faces copied into the control mesh from the paved patch; this is filled only on the
        /// paved path.
        /// </summary>
        [NonSerialized] private IwTArray<IwPolyFace> m_newFaces;

        /// <summary>
        /// When true, the non-paved path runs FixTriangulation on each requadized temporary brep.
        /// </summary>
        public bool Triangulate;

        /// <summary>
        /// When true, the paved path is skipped even if reference mesh geometry exists.
        /// </summary>
        public bool ForceIgnoreMesh;

        public TopoQuadFillLaminaLoopsCmd(SubDExecutive executive) : base(executive)
        {
        }
        protected override void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                #region code
                if (disposing) 
                {
                    if (m_fillLaminaLoopsCMD != null)
                        m_fillLaminaLoopsCMD.Dispose();
                }
                base.Dispose(disposing);
                #endregion
            }
        }
        public override AbstractSubObjectCommand Copy()
        {
            return new TopoFaceFillLaminaLoopsCmd(this.SubDExec);
        }
        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            IwTArray<IwPolyEdge> edgesToAddFaces;
            // An edge selection supplies the edges surrounding it; other selection types supply
            // their own edges.
            if (this.SubDExec.CurrentSelection is PolyEdgeSelection)
                edgesToAddFaces = this.SubDExec.CurrentSelection.GetEdgesSurroundingSelection();
            else
                edgesToAddFaces = this.SubDExec.CurrentSelection.GetPolyEdges();
            IwTArray<IwPolyEdge> edgesFilled = new IwTArray<IwPolyEdge>();

            // Foreach edge tarque (cycle)
            // Find Eseq, and find the size of the loop 
            int numEdgesToFill = 0;
            foreach (var edge in edgesToAddFaces)
            {
                if (!edge.IsLamina())
                    continue;

                // AddUnique keeps an edge that appears twice in the input from being passed twice
                // to the fill.
                edgesFilled.AddUnique(edge);

                IwTArray<IwPolyEdge> laminaEdges = new IwTArray<IwPolyEdge>();
                this.SubDExec.ControlMesh.GetLaminaEdges(laminaEdges);

                IwTArray<IwPolyEdge> foundLaminaLoop = new IwTArray<IwPolyEdge>();

                // The loop through each lamina edge is found in the mesh's full lamina edge list,
                // and loop sizes are summed into numEdgesToFill, which picks the path below.
                IwPolyBrep.FindLaminaLoop(laminaEdges, edge, foundLaminaLoop, true);

                // Every loop must have a multiple of four edges; a 6-edge loop hits the
                // ASSERTION_FAILED check.
                THROW(foundLaminaLoop.Size % 4 != 0, IW_SP_ERROR.ASSERTION_FAILED);

                numEdgesToFill += foundLaminaLoop.Size;
            }

            // The fill runs before either path, so both paths reshape faces that already exist in
            // the control mesh.
            m_fillLaminaLoopsCMD = new IwFillLaminaLoopsPMO(edgesFilled, false);
            m_fillLaminaLoopsCMD.ExecuteCommand(this.SubDExec.ControlMesh);

            GeomCommandExecutionResult result = new GeomCommandExecutionResult(GeomOperationTypes.ForceFullUpdate);

            // The paved path needs reference geometry that is a mesh container; any other
            // reference type, or none, gives null here.
            IwMeshClassReferenceGeometryContainer srcMesh = this.SubDExec.ReferenceGeometry as IwMeshClassReferenceGeometryContainer;

            // The old SmartFillDialog checked for number of edges being greater than four always performwd smart fill.
            if (!ForceIgnoreMesh && srcMesh != null && numEdgesToFill > 4)
            {
                // This is the paved path. For example, one 4-edge loop gives numEdgesToFill 4 and
                // takes the else branch, while two 4-edge loops give 8 and are paved.
                PolyFaceSelection selection = new PolyFaceSelection(this.SubDExec);
                IwMesh sourceMesh = srcMesh.Mesh;

                IwTArray<IwPolyEdge> edgesOnLaminaLoop = new IwTArray<IwPolyEdge>();
                this.SubDExec.ControlMesh.GetLaminaEdges(edgesOnLaminaLoop);

                HashSet<IwPolyEdge> allEdges = new HashSet<IwPolyEdge>();

                IwTArray<IwPolyFace> fillFaces = m_fillLaminaLoopsCMD.newFaces;
                IwTArray<IwPolyFace> facesToDelete = new IwTArray<IwPolyFace>();

                double averageLength = 0.0;
                int numEdges = 0;
                IwTArray<double> edgeLengths = new IwTArray<double>();

                // Every edge of every fill face adds its length to the average, so an edge shared
                // by two fill faces is counted twice.
                foreach (var f in fillFaces) 
                {
                    IwTArray<IwPolyEdge> faceEdges = f.GetPolyEdges();
                    foreach (var e in faceEdges)
                    {
                        allEdges.Add(e);
                        double edgeLength = e.Length();
                        edgeLengths.Add(edgeLength);
                        averageLength += edgeLength;
                    }
                    numEdges += faceEdges.Size;

                    // Dilate the boundary to find the faces we need to delete, to fix the surface from the iges
                    IwTArray<IwPolyFace> facesToDel = new IwTArray<IwPolyFace>();
                    f.GetAdjacentPolyFaces(true, 0, facesToDel);
                    // The fill face is queued for deletion along with its neighbours, and
                    // AddUnique keeps a neighbour shared by two fill faces from being listed
                    // twice.
                    facesToDelete.AddUnique(f);
                    foreach (var f2 in facesToDel) {
                        facesToDelete.AddUnique(f2);
                    }
                }

                // With no fill faces there are no edges, and the result is returned before the
                // division below.
                if (numEdges == 0) 
                    return result;

                averageLength /= numEdges;

                // The threshold starts at 110% of the average edge length and grows by 10% per
                // pass until fewer than a tenth of the lengths exceed it; with 25 lengths the
                // limit is 2.5, so three long edges force another pass and two do not.
                double thresholdDirt = averageLength * 1.1;

                bool goodToGo = false;
                while (!goodToGo) 
                {
                    goodToGo = true;
                    int numOverThreshold = 0;
                    foreach (double d in edgeLengths) {
                        if (d > thresholdDirt){
                            numOverThreshold++;
                        }
                    }

                    if (1.0 * numOverThreshold >= edgeLengths.Size / 10.0) {
                        thresholdDirt *= 1.1;
                        goodToGo = false;
                    }
                }

                bool anyFaceFailed = false;
                bool anyLoopFailed = false;
                IwPolyBrep topoPatchAsBrep = null;
                IwTArray<IwPolyFace> newFaces = null;
                // Paving builds the patch as a separate brep in topoPatchAsBrep from the fill
                // faces and the reference mesh, and reports failure through the two flags.
                IwQuadPaving.QuadFillFacesWithPaving(this.SubDExec.ControlMesh, sourceMesh, NumberRings, 2.0, fillFaces, false, true, 
                                        ref anyFaceFailed, ref anyLoopFailed, 
                                        ref topoPatchAsBrep, ref newFaces, false);

                // On failure the fill is undone and an Error result is returned, and
                // m_deleteTopoCMD stays null.
                if (anyFaceFailed || anyLoopFailed) {
                    GlobalFramework.UICallback.DisplayMessage (
                        "Smart Fill Failed",
                        "Unknown failure in Smart Fill.  Try cleaning up boundary by removing some faces and try again.");
                    m_fillLaminaLoopsCMD.Undo(this.SubDExec.ControlMesh);
                    return new GeomCommandExecutionResult(GeomOperationTypes.Error);
                }

                // The fill faces and their neighbours go through the delete command, which is
                // recorded for undo, and then through DeletePolyFaces.
                m_deleteTopoCMD = new IwDeleteTopologyPMO(facesToDelete);
                m_deleteTopoCMD.ExecuteCommand(this.SubDExec.ControlMesh);

                this.SubDExec.ControlMesh.DeletePolyFaces(facesToDelete, false, true, true);

                // facesToDelete now holds the patch faces; these become the keys of topofaceMapper
                // after the copy, which is why the lookup loop below iterates this list.
                topoPatchAsBrep.GetPolyFaces(facesToDelete); // Reuse vars

                    Dictionary<object, object> topofaceMapper = new Dictionary<object, object>();
                    // Copying the patch fills topofaceMapper with patch faces mapped to their new
                    // mesh copies.
                    this.SubDExec.ControlMesh.CopyFacesFrom(topoPatchAsBrep, facesToDelete, true, true, null, topofaceMapper, true, false);

                        // Sew then runs on the whole control mesh with borders preserved, and the
                        // new topology is given IDs.
                        this.SubDExec.ControlMesh.Sew(tolerance: this.SubDExec.ControlMesh.Tolerance, mergeCorners: true, removeExcessFaces: false, removeExcessEdges: false, out int nEdgesSewn, out int nMissingEdges, 
                                                    deleteExcessDimensionless: false, recordGeometricAttributes: false, postTransformTolerance: default(double?), preserveBorders: true);

                        this.SubDExec.ControlMesh.IDMappersAssignIDsToNewTopology();

                // m_newFaces is rebuilt on each paved execution, and it is what GetNewFaces
                // returns on this path.
                m_newFaces = new IwTArray<IwPolyFace>();

                foreach (IwPolyFace f in facesToDelete)
                {
                    // Patch faces without a mapped copy are skipped.
                    IwPolyFace patchFace = topofaceMapper[f] as IwPolyFace;
                    if (patchFace != null)
                    {
                        m_newFaces.Add(patchFace);
                        selection.Add(patchFace);
                    }
                }

                // Set constraints off verts in the new faces
                IwTArray<IwPolyVertex> vertsToMakeConstrained = new IwTArray<IwPolyVertex>();
                // Every vertex of every copied face is constrained to the reference geometry; the
                // vertex buffer is refilled for each face.
                foreach (IwPolyFace f in m_newFaces)
                {
                    f.GetPolyVertices(vertsToMakeConstrained);
                    foreach (IwPolyVertex v in vertsToMakeConstrained)
                        v.IsConstrainedToReference = true;
                }

                // The patch brep is only needed for the copy and is disposed once the mesh holds
                // its faces.
                topoPatchAsBrep.Dispose();
                result.NewSelection = selection;
            }
            else // No mesh present, if the boundary is fine, simply resample the edges
            {
                // The fill's undo list is cleared here and refilled below with the IDs of the
                // requadized faces that replace the fill faces.
                m_fillLaminaLoopsCMD.MakeFacesUndoGet.Clear();

                if (m_fillLaminaLoopsCMD.newFaces.Size > 0)
                {
                    PolyFaceSelection selection = new PolyFaceSelection(this.SubDExec);

                    foreach (IwPolyFace newFace in m_fillLaminaLoopsCMD.newFaces)
                    {
                        // The Radial partners of this face's edges are saved before the face is
                        // replaced, so attributes can be carried over afterwards.
                        IwTArray<IwPolyEdge> localEdges = newFace.GetPolyEdges();
                        IwTArray<IwPolyEdge> radialEdges = new IwTArray<IwPolyEdge>();
                        for (int eIndex = 0; eIndex < localEdges.Size; eIndex++)
                        {
                            IwPolyEdge edge = localEdges[eIndex];
                            if (edge.Radial != null)
                                radialEdges.Add(edge.Radial);
                        }

                        IwTArray<IwPolyFace> newFacesToRefit = new IwTArray<IwPolyFace>();
                        newFacesToRefit.Add(newFace);

                        // Copy out the original face
                        using (IwPolyBrep selectedFacesAsBrep = new IwPolyBrep(SubDExec.ControlMesh.Tolerance))
                        {
                            Dictionary<object, object> faceMapper = new Dictionary<object, object>();
                            Dictionary<object, object> edgeMapper = new Dictionary<object, object>();

                            // Requadizing runs on this temporary copy, and the control mesh is
                            // changed only after a result exists.
                            selectedFacesAsBrep.CopyFacesFrom(SubDExec.ControlMesh, newFacesToRefit, false, true, faceMapper, edgeMapper, false, false);

                            IwTArray<IwPolyFace> selectedCopiedFaces = selectedFacesAsBrep.GetPolyFaces();

                            // Make a reference surface
                            IwSurface srcSurface = IwPolyBrep.CreateReferenceSurfaceFromRingsAroundFaces(newFacesToRefit, 0);

                            // Check the validity of the surface, as it may have been collapsed if the 
                            // original face was a crescent or coned shape.
                            if (srcSurface != null)
                            {
                                // Undo is disabled because the temporary brep is disposed after
                                // its faces are copied back.
                                using (IwRequadizePMO requadizePMO = new IwRequadizePMO(selectedCopiedFaces, srcSurface))
                                {
                                    requadizePMO.UndoDisabled = true;
                                    requadizePMO.ExecuteCommand(selectedFacesAsBrep);

                                    int nFlipped = 0;
                                    if (Triangulate)
                                        selectedFacesAsBrep.FixTriangulation(ref nFlipped);

                                    // Check for errors with the requadize command.
                                    if (requadizePMO.m_resultingFaces == null)
                                        return result;

                                    // A null m_resultingFaces returns result at once, with no
                                    // selection set and the remaining fill faces untouched;
                                    // otherwise the original face's material ID is passed on to
                                    // its replacements.
                                    int matID = newFace.MaterialID;

                                    // The original fill face is deleted only after requadizing has
                                    // produced faces.
                                    SubDExec.ControlMesh.DeletePolyFace(newFace, false, true, true);

                                    Dictionary<object, object> faceMapper2 = new Dictionary<object, object>();
                                    Dictionary<object, object> edgeMapper2 = new Dictionary<object, object>();
                                    selectedFacesAsBrep.IDMappersClear();

                                    foreach (IwPolyFace face in requadizePMO.m_resultingFaces)
                                        face.MaterialID = matID;

                                        IwTArray<IwPolyFace> resultingFaces = selectedFacesAsBrep.GetPolyFaces();

                                        // All faces of the temporary brep are copied back, then
                                        // the mesh is sewn and the new topology is given IDs.
                                        SubDExec.ControlMesh.CopyFacesFrom(selectedFacesAsBrep, resultingFaces, false, true, faceMapper2, edgeMapper2, false, false);

                                        SubDExec.ControlMesh.Sew(tolerance: SubDExec.ControlMesh.Tolerance, mergeCorners: true, removeExcessFaces: false, removeExcessEdges: false, out int nMissingEdges, out int nEdgesSewn, 
                                                                deleteExcessDimensionless: false, recordGeometricAttributes: false, postTransformTolerance: default(double?), preserveBorders: true);  // Work-around here

                                        SubDExec.ControlMesh.IDMappersAssignIDsToNewTopology();

                                        // Each copied face's mesh counterpart is selected, and its
                                        // UniqueId is recorded in the fill command's undo list.
                                        foreach (IwPolyFace f in resultingFaces)
                                        {
                                            IwPolyFace patchFace = edgeMapper2[f] as IwPolyFace;
                                            selection.Add(patchFace);
                                            m_fillLaminaLoopsCMD.MakeFacesUndoGet.Add(patchFace.UniqueId);
                                        }
                                }
                            }
                        }

                        // After sewing, each saved edge's current Radial receives the
                        // SavedCommandAttribute LocalIdx attribute when the saved edge has one.
                        foreach (IwPolyEdge edge in radialEdges)
                        {
                            IwPolyEdge radial = edge.Radial;
                            if (radial != null)
                            {
                                IwAttribute atty = edge.FindAttribute(Attribute.SavedCommandAttribute.LocalIdx);
                                if (atty != null)
                                    radial.AddAttribute(atty);
                            }
                        }
                    }
                    result.NewSelection = selection;
                }
            }


            return result;
        }

        /// <summary>
        /// After a smart fill the paved patch faces are returned; otherwise the fill command's
        /// faces are returned.
        /// </summary>
        public IwTArray<IwPolyFace> GetNewFaces()
        {
            // Before execution an empty array is returned, not null.
            if (m_fillLaminaLoopsCMD == null && m_deleteTopoCMD == null)
            {
                return new IwTArray<IwPolyFace>();
            }

            // Without a paved result, the fill's own faces are reported.
            if (m_fillLaminaLoopsCMD != null && (m_deleteTopoCMD == null || m_newFaces == null))
            {
                return new IwTArray<IwPolyFace>(m_fillLaminaLoopsCMD.newFaces);
            }

            if (m_deleteTopoCMD != null) // Should be synced with other if branch.
            {
                IwTArray<IwPolyFace> returnResults = new IwTArray<IwPolyFace>();
                returnResults.Append(m_newFaces);
                return returnResults;
            }

            return null;
        }

        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            // The delete is undone before the fill, the reverse of the order in which they ran on
            // the paved path.
            if (m_deleteTopoCMD != null)
                m_deleteTopoCMD.Undo(this.SubDExec.ControlMesh);
            if (m_fillLaminaLoopsCMD != null)
                m_fillLaminaLoopsCMD.Undo(this.SubDExec.ControlMesh);

            return GeomOperationTypes.All;
        }
        public override string GetName()
        {
            return VPGASubObjectCommands.Resources.Strings.CommandLabels.QuadFill;
        }
    }
}

/*
 * Removes snapped-to constraint attributes from part or all of the control mesh, doing each
 * removal through its own PMO so it can be undone. When RemoveAllConstriants is set, every face,
 * edge and vertex is a candidate; otherwise only the current selection is. If the executive has a
 * constraint brep, brep constraint and tangency override attributes are removed in three steps.
 * Faces go first, then edges not still held by a constrained neighbor face, then vertices not tied
 * to a constrained edge on the same object. Multi-surface constraint attributes are removed from
 * candidate vertices whether or not a constraint brep exists, and UndoInternal and Dispose act
 * only on the PMOs that were created.
 */
using System;

using Teltazo.SolidsSharp.Attribute;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands.Resources;

namespace Teltazo.VPGASubObjectCommands
{
    /// <summary>
    /// removes all snapped-to constraints associated with the selected faces, edges and vertices
    /// </summary>
    [Serializable]
    public class TopoRemoveBrepConstraints : SubDCommand
    {
        /// <summary>
        /// When true, the whole control mesh is processed; when false, only the current selection.
        /// Copy carries this flag over.
        /// </summary>
        public bool RemoveAllConstriants { get; set; }

        //----------------------------------------------------------------------------------------
        private IwRemoveFacesAttributePMO m_removeFacesAttributePMO;
        private IwRemoveEdgesAttributePMO m_removeEdgesAttributePMO;
        private IwRemoveVerticesAttributePMO m_removeVerticesAttributePMO;

        /// <summary>
        /// The Override fields mirror the three above for the tangency override attribute. All six
        /// stay null unless their branch in ExecuteInternal runs, which is why Dispose and
        /// UndoInternal check each one.
        /// </summary>
        private IwRemoveFacesAttributePMO m_removeFacesOverrideAttributePMO;
        private IwRemoveEdgesAttributePMO m_removeEdgesOverrideAttributePMO;
        private IwRemoveVerticesAttributePMO m_removeVerticesOverrideAttributePMO;

        //----------------------------------------------------------------------------------------
        private IwRemoveVerticesAttributePMO m_removeMultiSurfaceVerticesConstraintPMO;

        //----------------------------------------------------------------------------------------
        public TopoRemoveBrepConstraints(SubDExecutive executive)
            : base(executive)
        {
        }

        //----------------------------------------------------------------------------------------
        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    if (m_removeFacesAttributePMO != null) { m_removeFacesAttributePMO.Dispose(); }

                    if (m_removeEdgesAttributePMO != null) { m_removeEdgesAttributePMO.Dispose(); }

                    if (m_removeVerticesAttributePMO != null) { m_removeVerticesAttributePMO.Dispose(); }

                    if (m_removeFacesOverrideAttributePMO != null) { m_removeFacesOverrideAttributePMO.Dispose(); }

                    if (m_removeEdgesOverrideAttributePMO != null) { m_removeEdgesOverrideAttributePMO.Dispose(); }

                    if (m_removeVerticesOverrideAttributePMO != null) { m_removeVerticesOverrideAttributePMO.Dispose(); }

                    if (m_removeMultiSurfaceVerticesConstraintPMO != null) { m_removeMultiSurfaceVerticesConstraintPMO.Dispose(); }
                }

                base.Dispose(disposing);
            }
        }

        //----------------------------------------------------------------------------------------
        public override AbstractSubObjectCommand Copy()
        {
            // Copies the flag but no PMOs, so the copy does its own removals when executed.
            return new TopoRemoveBrepConstraints(SubDExec) { RemoveAllConstriants = RemoveAllConstriants };
        }

        //----------------------------------------------------------------------------------------
        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            // The brep constraint tweak table is reset before any attribute is removed.
            SubDExec.BrepConstraintTweakerReset();
            SubDExec.Invalidate(ValidationTypes.ValidationTypeObjectDisplay);
            SubDExec.Invalidate(ValidationTypes.ValidationTypeRenderDisplay);

            IwTArray<IwPolyVertex> vertices = null;

            // This vertex list feeds only the multi-surface pass at the end; the brep pass below
            // gathers its own arrays.
            if (RemoveAllConstriants)
            {
                vertices = SubDExec.ControlMesh.GetPolyVertices();
            }
            else
            {
                vertices = SubDExec.CurrentSelection.GetPolyVertices();
            }
            #region old code to remove constraints on faces and edges

            // Brep constraint and tangency override removal happens only when the executive has a
            // constraint brep. Without one, only the multi-surface pass runs.
            if (SubDExec.ConstraintBrep != null)
            {
                IwTArray<IwPolyFace> selPolyFaces = new IwTArray<IwPolyFace>();
                IwTArray<IwPolyEdge> selPolyEdges = new IwTArray<IwPolyEdge>();
                IwTArray<IwPolyVertex> vertsOfSelectedEntities = new IwTArray<IwPolyVertex>();

                bool haveSubEntities = false;
                // In remove-all mode, every face, edge and vertex of the mesh is a candidate. The
                // work goes ahead if any of the three arrays is non-empty.
                if (RemoveAllConstriants)
                {
                    SubDExec.ControlMesh.GetPolyFaces(selPolyFaces);
                    SubDExec.ControlMesh.GetPolyEdges(selPolyEdges);
                    SubDExec.ControlMesh.GetPolyVertices(vertsOfSelectedEntities);

                    if (selPolyFaces.Size > 0 || selPolyEdges.Size > 0 ||
                        vertsOfSelectedEntities.Size > 0)
                    {
                        haveSubEntities = true;
                    }
                }
                else
                {
                    // Otherwise the helper fills the three arrays from the selection, and its
                    // return value decides whether there is anything to do.
                    haveSubEntities = TopoConstrainToFace.GetFacesEdgesVerticesFromCurrentSelection(
                    SubDExec.CurrentSelection, selPolyFaces, selPolyEdges, vertsOfSelectedEntities);
                }

                if (haveSubEntities)
                {
                    // Faces are cleared first, and this order matters. The edge filter below
                    // checks neighbor faces for a constraint attribute, so a face cleared here no
                    // longer holds its edges.
                    if (selPolyFaces.Size > 0)
                    {
                        m_removeFacesAttributePMO = new IwRemoveFacesAttributePMO(selPolyFaces,
                            IwConstraintAttributes.iw_brepConstraints_attribType);
                        m_removeFacesAttributePMO.ExecuteCommand(SubDExec.ControlMesh);
                        m_removeFacesOverrideAttributePMO = new IwRemoveFacesAttributePMO(selPolyFaces,
                            IwConstraintAttributes.iw_brepTangencyOverride_attribType);
                        m_removeFacesOverrideAttributePMO.ExecuteCommand(SubDExec.ControlMesh);
                    }

                    // Every edge touching a candidate vertex joins the edge candidates, with
                    // AddUnique keeping each edge once. Clearing a vertex can therefore also clear
                    // the edges around it.
                    if (vertsOfSelectedEntities.Size > 0)
                    {
                        IwTArray<IwPolyEdge> tmpPolyEdges = new IwTArray<IwPolyEdge>();

                        foreach (IwPolyVertex iwPolyVertex in vertsOfSelectedEntities)
                        {
                            iwPolyVertex.GetPolyEdges(tmpPolyEdges);
                            foreach (IwPolyEdge edge in tmpPolyEdges)
                            {
                                selPolyEdges.AddUnique(edge);
                            }
                        }
                    }

                    // need to determine if the edge is really constrained
                    if (selPolyEdges.Size > 0)
                    {
                        IwTArray<IwPolyEdge> cleanedEdges = new IwTArray<IwPolyEdge>();

                        // An edge survives only if it has a brep constraint or tangency override
                        // attribute and no adjacent face still carries a brep constraint
                        // attribute. Example: a constrained manifold edge whose first face was
                        // cleared above, but whose other face is unselected and still constrained,
                        // is dropped and keeps its attribute. Edges that are neither manifold nor
                        // lamina are not face-checked.
                        foreach (IwPolyEdge pe in selPolyEdges)
                        {
                            bool goodEdge = true;
                            BrepConstraintAttribute pBrepAttrib = pe.FindAttribute(IwConstraintAttributes.iw_brepConstraints_attribType)
                                as BrepConstraintAttribute;
                            BrepTangencyOverrideAttribute pBrepTangencyAttrib =
                                pe.FindAttribute(IwConstraintAttributes.iw_brepTangencyOverride_attribType)
                                    as BrepTangencyOverrideAttribute;
                            if (pBrepAttrib != null || pBrepTangencyAttrib != null)
                            {
                                if (pe.IsManifold())
                                {
                                    // Both faces of a manifold edge are checked: the edge's own
                                    // face and the face of its radial partner.
                                    IwPolyFace pf = pe.Radial.PolyFace;
                                    if (pe.PolyFace.FindAttribute(IwConstraintAttributes.iw_brepConstraints_attribType)
                                        != null)
                                    {
                                        goodEdge = false;
                                    }
                                    if (pf.FindAttribute(IwConstraintAttributes.iw_brepConstraints_attribType)
                                        != null)
                                    {
                                        goodEdge = false;
                                    }
                                }
                                else if (pe.IsLamina())
                                {
                                    // A lamina edge has only its own face to check.
                                    if (
                                        pe.PolyFace.FindAttribute(IwConstraintAttributes.iw_brepConstraints_attribType) != null)
                                    {
                                        goodEdge = false;
                                    }
                                }

                                if (goodEdge)
                                {
                                    cleanedEdges.Add(pe);
                                }
                            }
                        }

                        // once we have the pruned result, reset the array of polyedgs
                        selPolyEdges.ReSet();
                        // The candidate array is emptied and refilled with the survivors. The two
                        // PMOs below are created even if no edge survived.
                        selPolyEdges.Append(cleanedEdges);

                        m_removeEdgesAttributePMO = new IwRemoveEdgesAttributePMO(selPolyEdges,
                            IwConstraintAttributes.iw_brepConstraints_attribType);
                        m_removeEdgesAttributePMO.ExecuteCommand(SubDExec.ControlMesh);

                        m_removeEdgesOverrideAttributePMO = new IwRemoveEdgesAttributePMO(selPolyEdges,
                            IwConstraintAttributes.iw_brepTangencyOverride_attribType);
                        m_removeEdgesOverrideAttributePMO.ExecuteCommand(SubDExec.ControlMesh);
                    }

                    // need to verify that the vertex is constrained to something
                    if (vertsOfSelectedEntities.Size > 0)
                    {
                        IwTArray<IwPolyEdge> tmpPolyEdges = new IwTArray<IwPolyEdge>();
                        IwTArray<IwPolyVertex> cleanedVertices = new IwTArray<IwPolyVertex>();

                        foreach (IwPolyVertex iwPolyVertex in vertsOfSelectedEntities)
                        {
                            // Only vertices carrying a brep constraint attribute are considered,
                            // so a vertex with just a tangency override attribute keeps it.
                            BrepConstraintAttribute pBrepAttrib = iwPolyVertex.FindAttribute(
                                IwConstraintAttributes.iw_brepConstraints_attribType) as BrepConstraintAttribute;
                            if (pBrepAttrib != null)
                            {
                                iwPolyVertex.GetPolyEdges(tmpPolyEdges);
                                bool snapped = false;
                                // A vertex stays constrained if any incident edge still has a brep
                                // constraint attribute on the same object. Edges were cleared just
                                // above, so only edges that kept their attribute count here.
                                foreach (IwPolyEdge e in tmpPolyEdges)
                                {
                                    BrepConstraintAttribute pEdgeAttrib = e.FindAttribute(
                                        IwConstraintAttributes.iw_brepConstraints_attribType) as BrepConstraintAttribute;
                                    if (pEdgeAttrib != null &&
                                        pEdgeAttrib.ConstrainedToTheSameObject(pBrepAttrib))
                                    {
                                        snapped = true;
                                    }
                                }
                                // Only vertices that are not snapped to such an edge join the
                                // removal list.
                                if (!snapped)
                                {
                                    cleanedVertices.Add(iwPolyVertex);
                                }
                            }
                        }

                        // once we have the pruned result, reset the array of poly verts
                        vertsOfSelectedEntities.ReSet();
                        // Replaced by the pruned list, as with the edges. Both attribute removals
                        // below use it.
                        vertsOfSelectedEntities.Append(cleanedVertices);

                        m_removeVerticesAttributePMO = new IwRemoveVerticesAttributePMO(vertsOfSelectedEntities,
                            IwConstraintAttributes.iw_brepConstraints_attribType);
                        m_removeVerticesAttributePMO.ExecuteCommand(SubDExec.ControlMesh);

                        m_removeVerticesOverrideAttributePMO = new IwRemoveVerticesAttributePMO(vertsOfSelectedEntities,
                            IwConstraintAttributes.iw_brepTangencyOverride_attribType);
                        m_removeVerticesOverrideAttributePMO.ExecuteCommand(SubDExec.ControlMesh);
                    }
                }
            }
            #endregion

            // The multi-surface pass scans the list chosen at the top, either all mesh vertices or
            // the selected ones. It runs regardless of the constraint brep.
            int nSelVerts = vertices.Size;
            IwTArray<IwPolyVertex> multiVerts = new IwTArray<IwPolyVertex>();
            for (int i = 0; i < nSelVerts; i++)
            {
                IwPolyVertex vert = vertices[i];
                MultiSurfacesConstraintAttribute pMultiSurfaceAttrib = vert.FindAttribute(
                IwConstraintAttributes.iw_multiSurfaceConstraints_attribType)
                    as MultiSurfacesConstraintAttribute;
                if ((pMultiSurfaceAttrib != null))
                {
                    multiVerts.Add(vert);
                }
            }

            // This PMO is always created, even when no vertex has the attribute, so it is present
            // after every execute.
            m_removeMultiSurfaceVerticesConstraintPMO = new IwRemoveVerticesAttributePMO(multiVerts,
                IwConstraintAttributes.iw_multiSurfaceConstraints_attribType);
            m_removeMultiSurfaceVerticesConstraintPMO.ExecuteCommand(SubDExec.ControlMesh);

            return (new GeomCommandExecutionResult(GeomOperationTypes.ForceFullUpdate));
        }

        //----------------------------------------------------------------------------------------
        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            // Each recorded removal is undone on the control mesh. PMOs left null because their
            // branch never ran are skipped.
            if (m_removeFacesAttributePMO != null)
            {
                m_removeFacesAttributePMO.Undo(SubDExec.ControlMesh);
            }

            if (m_removeEdgesAttributePMO != null)
            {
                m_removeEdgesAttributePMO.Undo(SubDExec.ControlMesh);
            }

            if (m_removeVerticesAttributePMO != null)
            {
                m_removeVerticesAttributePMO.Undo(SubDExec.ControlMesh);
            }

            if (m_removeFacesOverrideAttributePMO != null)
            {
                m_removeFacesOverrideAttributePMO.Undo(SubDExec.ControlMesh);
            }

            if (m_removeEdgesOverrideAttributePMO != null)
            {
                m_removeEdgesOverrideAttributePMO.Undo(SubDExec.ControlMesh);
            }

            if (m_removeVerticesOverrideAttributePMO != null)
            {
                m_removeVerticesOverrideAttributePMO.Undo(SubDExec.ControlMesh);
            }
            if (m_removeMultiSurfaceVerticesConstraintPMO != null)
            {
                m_removeMultiSurfaceVerticesConstraintPMO.Undo(SubDExec.ControlMesh);
            }

            return GeomOperationTypes.All;
        }

        //----------------------------------------------------------------------------------------
        /// <summary>
        /// this name is displayed in the multi-frame edit recipe
        /// </summary>
        public override string GetName()
        {
            return Resources.Strings.CommandLabels.RemoveConstraints;
        }
    }

    // TopoRemoveBrepConstraints
}

/*
 * Strips Brep-constraint attributes, their tangency-override attributes and multi-surface
 * constraint attributes from control-mesh faces, edges and vertices. It works on the whole mesh
 * when RemoveAllConstriants is set, and on the current selection otherwise. Each removal runs
 * through its own PMO object, kept in a persisted field so that UndoInternal can later restore
 * exactly what it removed. ExecuteInternal first resets the Brep constraint tweaker. It then
 * removes face, edge and vertex attributes, but only when a constraint Brep exists. After that it
 * removes multi-surface constraints and disposes the constraint Brep object.
 */
using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;
using System;

namespace Teltazo.SubCommands;

/// <summary>
/// Removes Constraint from all selected vertices.
/// </summary>
[PersistedContract("psiw.subcommands.toporemovebrepconstraints", 1)]
[Serializable]
public class TopoRemoveBrepConstraints : SubDCommand {
    /// <summary>
    /// Remove the faces attribute.
    /// </summary>
    [PersistedField(1)]
    IwRemoveFacesAttributePMO m_removeFacesAttributePMO;

    /// <summary>
    /// Remove the edges attribute
    /// </summary>
    [PersistedField(2)]
    IwRemoveEdgesAttributePMO m_removeEdgesAttributePMO;

    /// <summary>
    /// Remove the vertices attribute.
    /// </summary>
    [PersistedField(3)]
    IwRemoveVerticesAttributePMO m_removeVerticesAttributePMO;

    /// <summary>
    /// Remove the removeFacesOverrideAttributePMO attribute.
    /// </summary>
    [PersistedField(4)]
    IwRemoveFacesAttributePMO m_removeFacesOverrideAttributePMO;

    /// <summary>
    /// Remove the m_removeEdgesOverrideAttributePMO attribute.
    /// </summary>
    [PersistedField(5)]
    IwRemoveEdgesAttributePMO m_removeEdgesOverrideAttributePMO;

    /// <summary>
    /// Remove the m_removeVerticesOverrideAttributePMO attribute.
    /// </summary>
    [PersistedField(6)]
    IwRemoveVerticesAttributePMO m_removeVerticesOverrideAttributePMO;

    /// <summary>
    /// Remove the m_removeMultiSurfaceVerticesConstraintPMO attribute.
    /// </summary>
    [PersistedField(7)]
    IwRemoveVerticesAttributePMO m_removeMultiSurfaceVerticesConstraintPMO;

    /// <summary>
    /// Gets or sets a value indicating whether [remove all constriants].
    /// </summary>
    /// <value><c>true</c> if [remove all constriants]; otherwise, <c>false</c>.</value>
    [field: PersistedField(8)]
    public bool RemoveAllConstriants { get; set; } = false;

    /// <summary>
    /// Initializes a new instance of the <see cref="TopoRemoveBrepConstraints"/> class.
    /// </summary>
    /// <param name="executive">The executive.</param>
    public TopoRemoveBrepConstraints(SubDExecutive executive) : base(executive) {
    }

    /// <summary>
    /// Releases the unmanaged resources used by this instance and optionally releases the managed resources.
    /// </summary>
    /// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
    protected override void Dispose(bool disposing) {
        // The IsDisposed guard makes repeated calls harmless, and the PMOs are released only on
        // the managed path; each uses ?. because a PMO exists only if its branch in
        // ExecuteInternal ran.
        if (!IsDisposed) {
            if (disposing) {
                m_removeFacesAttributePMO?.Dispose();
                m_removeEdgesAttributePMO?.Dispose();
                m_removeVerticesAttributePMO?.Dispose();
                m_removeFacesOverrideAttributePMO?.Dispose();
                m_removeEdgesOverrideAttributePMO?.Dispose();
                m_removeVerticesOverrideAttributePMO?.Dispose();
                m_removeMultiSurfaceVerticesConstraintPMO?.Dispose();
            }

            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Execution Internal
    /// </summary>
    /// <returns>GeomCommandExecutionResult.</returns>
    protected override GeomCommandExecutionResult ExecuteInternal() {
        // The tweaker is reset before any attribute is removed; UndoInternal replays only the
        // stored PMOs and does not call anything to restore this tweaker.
        SubDExec.BrepConstraintTweakerReset();

        SubDExec.Invalidate(ValidationTypes.Geometry);
        SubDExec.Invalidate(ValidationTypes.Geometry);

        // These vertices feed only the multi-surface step further down, which runs whether or not
        // a constraint Brep exists.
        IwTArray<IwPolyVertex> selectedVertices = null;
        if (RemoveAllConstriants) {
            selectedVertices = SubDExec.ControlMesh.GetPolyVertices();
        } else {
            selectedVertices = SubDExec.CurrentSelection.GetPolyVertices();
        }

        // unconstrain the vertices
        if (SubDExec.ConstraintBrep != null) {
            // The face, edge and vertex lists are filled either from the whole mesh or from the
            // selection; they are used only inside this constraint-Brep branch.
            IwTArray<IwPolyFace> facesToUnTweak = new IwTArray<IwPolyFace>();
            IwTArray<IwPolyEdge> edgesToUnTweak = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyVertex> vertsToUnTweak = new IwTArray<IwPolyVertex>();
            bool hasAttr = false;
            if (RemoveAllConstriants) {

                // In remove-all mode every face, edge and vertex is listed, so hasAttr is true for
                // any non-empty mesh whether or not any element actually carries an attribute.
                SubDExec.ControlMesh.GetPolyFaces(facesToUnTweak);
                SubDExec.ControlMesh.GetPolyEdges(edgesToUnTweak);
                SubDExec.ControlMesh.GetPolyVertices(vertsToUnTweak);

                if (facesToUnTweak.Size > 0 || edgesToUnTweak.Size > 0 || vertsToUnTweak.Size > 0) {
                    hasAttr = true;
                }

            } else {

                // In selection mode the helper fills the three lists from CurrentSelection, and
                // its return value alone decides whether any removal runs.
                hasAttr = TopoConstrainToFace.GetFaceedgesVerticesFromCurrentSelection(SubDExec.CurrentSelection, facesToUnTweak, edgesToUnTweak, vertsToUnTweak);
            }

            if (hasAttr) {

                // Once any face is listed, the edges and vertices gathered above are discarded and
                // rebuilt from constrained faces only; for example, one constrained quad yields
                // its 4 edges, up to 4 radial partners, and 4 start vertices.
                if (facesToUnTweak.Size > 0) {
                    edgesToUnTweak.ReSet();
                    vertsToUnTweak.ReSet();

                    // because it's hard to clear attr on verts/edges associated with an attributed face, do them first
                    foreach (IwPolyFace face in facesToUnTweak) {
                        // Faces without a BrepConstraintAttribute add no edges or vertices, but
                        // they stay in facesToUnTweak for the face removals below.
                        if (face.FindAttribute(BrepConstraintAttribute.BrepConstraintAttributeID) is BrepConstraintAttribute) {
                            foreach (IwPolyEdge edge in face.GetPolyEdges()) {
                                IwAttribute brepAttr = edge.FindAttribute(BrepConstraintAttribute.BrepConstraintAttributeID);
                                edgesToUnTweak.Add(edge);
                                if (edge.Radial != null) {
                                    edgesToUnTweak.Add(edge.Radial);
                                }
                                IwPolyVertex vertex = edge.StartVertex;
                                brepAttr = vertex.FindAttribute(BrepConstraintAttribute.BrepConstraintAttributeID);
                                vertsToUnTweak.Add(vertex);
                            }
                        }
                    }// end foreach Face
                    // The constraint removal and the override removal both use the same face list,
                    // so override attributes are cleared only on faces that are in that list.
                    m_removeFacesAttributePMO = new IwRemoveFacesAttributePMO(facesToUnTweak, BrepConstraintAttribute.BrepConstraintAttributeID);
                    m_removeFacesAttributePMO.ExecuteCommand(SubDExec.ControlMesh);


                    m_removeFacesOverrideAttributePMO = new IwRemoveFacesAttributePMO(facesToUnTweak, BrepTangencyOverrideAttribute.BrepTangencyOverrideAttributeID);
                    m_removeFacesOverrideAttributePMO.ExecuteCommand(SubDExec.ControlMesh);

                }

                // This block runs on the rebuilt list when faces were present, and on the list
                // gathered directly when no face was listed.
                if (edgesToUnTweak.Size > 0) {
                    m_removeEdgesAttributePMO = new IwRemoveEdgesAttributePMO(edgesToUnTweak, BrepConstraintAttribute.BrepConstraintAttributeID);
                    m_removeEdgesAttributePMO.ExecuteCommand(SubDExec.ControlMesh);


                    m_removeEdgesOverrideAttributePMO = new IwRemoveEdgesAttributePMO(edgesToUnTweak, BrepTangencyOverrideAttribute.BrepTangencyOverrideAttributeID);
                    m_removeEdgesOverrideAttributePMO.ExecuteCommand(SubDExec.ControlMesh);


                }

                // Vertices get both removals, each through its own PMO, so that UndoInternal can
                // restore each attribute kind separately.
                if (vertsToUnTweak.Size > 0) {
                    m_removeVerticesAttributePMO = new IwRemoveVerticesAttributePMO(vertsToUnTweak, BrepConstraintAttribute.BrepConstraintAttributeID);
                    m_removeVerticesAttributePMO.ExecuteCommand(SubDExec.ControlMesh);


                    m_removeVerticesOverrideAttributePMO = new IwRemoveVerticesAttributePMO(vertsToUnTweak, BrepTangencyOverrideAttribute.BrepTangencyOverrideAttributeID);
                    m_removeVerticesOverrideAttributePMO.ExecuteCommand(SubDExec.ControlMesh);

                }
            }// has attribute

        }// end if breo to constrain

        // This step ignores ConstraintBrep and keeps only the vertices that carry a
        // MultiSurfacesConstraintAttribute.
        int sizeOfselectedVertices = selectedVertices.Size;
        // multi surface constraints
        IwTArray<IwPolyVertex> multiSurfaceVertsToUnTweak = new IwTArray<IwPolyVertex>();
        for (int index = 0; index < sizeOfselectedVertices; index++) {
            IwPolyVertex vertex = selectedVertices[index];
            if (vertex.FindAttribute(MultiSurfacesConstraintAttribute.SubdMultiFacesConstraintId) is MultiSurfacesConstraintAttribute) {
                multiSurfaceVertsToUnTweak.Add(vertex);
            }
        }
        // This PMO is created even when no vertex qualifies, so after Execute its field is
        // non-null in every run.
        m_removeMultiSurfaceVerticesConstraintPMO = new IwRemoveVerticesAttributePMO(multiSurfaceVertsToUnTweak, MultiSurfacesConstraintAttribute.SubdMultiFacesConstraintId);
        m_removeMultiSurfaceVerticesConstraintPMO.ExecuteCommand(SubDExec.ControlMesh);


        // The constraint Brep object is disposed only after all attribute removals have run; the
        // ?. skips the call when no such object is returned.
        SubDExec.GetConstraintBrepObject()?.Dispose();

        return new GeomCommandExecutionResult(GeomOperationTypes.Geometry | GeomOperationTypes.Topology | GeomOperationTypes.Geometry | GeomOperationTypes.Geometry | GeomOperationTypes.Geometry);
    }

    /// <summary>
    /// Undoes this instance.
    /// </summary>
    /// <param name="change">The change.</param>
    /// <returns>GeomOperationTypes.</returns>
    protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack) {
        // Each stored PMO restores what it removed, and a null field means that branch never ran.
        // The order is constraint attributes on faces, edges and vertices, then the overrides,
        // then multi-surface constraints.
        m_removeFacesAttributePMO?.Undo(SubDExec.ControlMesh);
        m_removeEdgesAttributePMO?.Undo(SubDExec.ControlMesh);
        m_removeVerticesAttributePMO?.Undo(SubDExec.ControlMesh);

        m_removeFacesOverrideAttributePMO?.Undo(SubDExec.ControlMesh);
        m_removeEdgesOverrideAttributePMO?.Undo(SubDExec.ControlMesh);
        m_removeVerticesOverrideAttributePMO?.Undo(SubDExec.ControlMesh);
        m_removeMultiSurfaceVerticesConstraintPMO?.Undo(SubDExec.ControlMesh);

        return GeomOperationTypes.Geometry | GeomOperationTypes.Topology | GeomOperationTypes.Geometry | GeomOperationTypes.Geometry;
    }

    /// <summary>
    /// Gets the name.
    /// </summary>
    /// <returns>The name.</returns>
    public override string GetName() {
        return "Unconstrain";
    }
}

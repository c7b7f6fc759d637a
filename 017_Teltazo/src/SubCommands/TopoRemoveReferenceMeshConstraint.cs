using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;
using System;
using System.Collections.Generic;

namespace Teltazo.SubCommands;

/// <summary>
/// Removes Reference Mesh Constraint all selected vertices.
/// </summary>
/// <seealso cref="TopoSetReferenceMeshConstraint"/>
[PersistedContract("psiw.subcommands.toporemovereferencemeshconstraint", 1)]
[Serializable]
public class TopoRemoveReferenceMeshConstraint : SubDCommand {
    /// <summary>
    /// Removes reference constraint
    /// </summary>
    [PersistedField(1)]
    IwUnConstrainFromReferenceMeshPMO m_removeReferenceConstraintCMD;

    /// <summary>
    /// Initializes a new instance of the <see cref="TopoRemoveReferenceMeshConstraint"/> class.
    /// </summary>
    /// <param name="executive">The executive.</param>
    public TopoRemoveReferenceMeshConstraint(SubDExecutive executive) : base(executive) {
    }

    /// <summary>
    /// Releases the unmanaged resources used by this instance and optionally releases the managed resources.
    /// </summary>
    /// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
    protected override void Dispose(bool disposing) {
        if (!IsDisposed) {
            if (disposing) {
                m_removeReferenceConstraintCMD?.Dispose();
            }

            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Execution Internal
    /// </summary>
    /// <returns>GeomCommandExecutionResult.</returns>
    protected override GeomCommandExecutionResult ExecuteInternal() {
        SubDExec.Invalidate(ValidationTypes.Geometry);
        // The second call also includes ControlMesh, so the first call is a duplicate of it.
        SubDExec.Invalidate(ValidationTypes.Geometry | ValidationTypes.MeshGraphics | ValidationTypes.MeshGraphics | ValidationTypes.Shader | ValidationTypes.MeshGraphics);

        IwTArray<IwPolyVertex> selectedVertices = SubDExec.CurrentSelection.GetPolyVertices();
        if (SubDExec.RefMeshConstraintTweaker != null) {

            // Sets remove duplicates, since neighbouring selected vertices share faces and edges.
            HashSet<IwPolyFace> faceSet = new HashSet<IwPolyFace>();
            HashSet<IwPolyEdge> edgeSet = new HashSet<IwPolyEdge>();

            IwTArray<IwPolyFace> faces = new IwTArray<IwPolyFace>();
            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();

            IwTArray<IIdentifiable> allTweaks = new IwTArray<IIdentifiable>();

            // get the tehtures, Verts, edges and faces in the set.
            foreach (IwPolyVertex vert in selectedVertices) {
                allTweaks.Add(vert);
                // faces and edges are reused for each vertex; whether these calls clear or append
                // is up to GetPolyFaces and GetPolyEdges.
                vert.GetPolyFaces(faces);

                foreach (IwPolyFace face in faces) {
                    faceSet.Add(face);
                }

                vert.GetPolyEdges(edges);
                foreach (IwPolyEdge edge in edges) {
                    edgeSet.Add(edge);
                }
            }

            foreach (IwPolyFace face in faceSet) {
                allTweaks.Add(face);
            }

            foreach (IwPolyEdge edge in edgeSet) {
                allTweaks.Add(edge);
            }

            // Edits go into a copy; the live table is swapped only through the undoable command
            // below.
            IwSubdivisionTweaker tweakTableClone = new IwSubdivisionTweakerVersion2(SubDExec.RefMeshConstraintTweaker);
            tweakTableClone.ClearTweaksOfObjects(allTweaks);
            // A change in count means some tweaks were cleared; when the count is equal, no table
            // edit is made and none is recorded for undo.
            if (tweakTableClone.Count != SubDExec.RefMeshConstraintTweaker.Count) {
                // there is a lot going on here, do a special undo command
                if (m_refMeshTweakTableUndo != null) {
                    // A second run while an earlier table undo is still held is treated as an
                    // assertion failure.
                    IwAssert.Fails();
                }

                m_refMeshTweakTableUndo = new RefMeshTweakTableEditCmd(SubDExec);
                m_refMeshTweakTableUndo.NewRefMeshTweakTable = tweakTableClone;
                m_refMeshTweakTableUndo.PublicExecuteInternal();
            }

        }// end removing tweaks

        // remove the constraint from the vertices
        m_removeReferenceConstraintCMD = new IwUnConstrainFromReferenceMeshPMO(selectedVertices);
        m_removeReferenceConstraintCMD.ExecuteCommand(SubDExec.ControlMesh);

        return new GeomCommandExecutionResult(GeomOperationTypes.GraphicalChangeOnly);
    }

    /// <summary>
    /// Undoes this instance.
    /// </summary>
    /// <param name="change">The change.</param>
    /// <returns>GeomOperationTypes.</returns>
    protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack) {
        // The vertex constraint is restored first, then the earlier tweak table; the table command
        // is dropped so a later redo can make a new one.
        m_removeReferenceConstraintCMD.Undo(SubDExec.ControlMesh);

        if (m_refMeshTweakTableUndo != null) {
            m_refMeshTweakTableUndo.Undo(CommandStack.StackChangeType.MoveBack);
            m_refMeshTweakTableUndo.Dispose();
            m_refMeshTweakTableUndo = null;
        }

        return GeomOperationTypes.GraphicalChangeOnly;
    }

    /// <summary>
    /// Gets the name.
    /// </summary>
    /// <returns>The name.</returns>
    public override string GetName() {
        return "Unconstrain";
    }
}

/*
 * Removes the reference mesh constraint from the selected vertices. When a reference-mesh tweak
 * table exists, it also clears that table's tweaks on those vertices and on every face and edge
 * touching them. The table change goes through a separate RefMeshTweakTableEditCmd held in
 * m_refMeshTweakTableUndo, while the constraint removal goes through an unconstrain PMO.
 * UndoInternal reverses the PMO first and then the table edit, and both directions report only a
 * graphical change.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands.Resources;

namespace Teltazo.VPGASubObjectCommands
{
    /// <summary>
    /// removes reference mesh constraints from the selected vertices
    /// </summary>
    [Serializable]
    public class TopoRemoveReferenceMeshConstraint : SubDCommand
    {
        /// <summary>
        /// Set by every ExecuteInternal. UndoInternal calls Undo on it without a null check.
        /// </summary>
        private IwUnConstrainFromReferenceMeshPMO m_removeReferenceConstraintCMD;

        public TopoRemoveReferenceMeshConstraint(SubDExecutive executive) 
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
                    if (m_removeReferenceConstraintCMD != null) { m_removeReferenceConstraintCMD.Dispose(); }
                }

                base.Dispose(disposing);
            }
        }
        
        //----------------------------------------------------------------------------------------
        public override AbstractSubObjectCommand Copy()
        {
            return new TopoRemoveReferenceMeshConstraint(SubDExec);
        }

        //----------------------------------------------------------------------------------------
        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            #region from old code, but we use different node notification flags
            SubDExec.Invalidate(ValidationTypes.ValidationTypeObjectDisplay);
            // Object display is invalidated first, then again together with selection, local and
            // render display.
            SubDExec.Invalidate(ValidationTypes.ValidationTypeObjectDisplay |
                ValidationTypes.ValidationTypeSelection |
                ValidationTypes.ValidationTypeLocalDisplay |
                ValidationTypes.ValidationTypeRenderDisplay);
            #endregion

            // Only the selected vertices are processed, both for the tweak reset and for the
            // constraint removal.
            IwTArray<IwPolyVertex> vertices = SubDExec.CurrentSelection.GetPolyVertices();

            #region from old code, we can not reset the LOD tweaker, need to reset to avoid accidents
            // the reference mesh tweaker is intertwine with the 
            //    Reference Mesh Constraint and the Level Of Detail Constraint
            // We need to reset to it to how it was before we messed things up
            // create the reset undo in here since the constraint and tweaker undo 
            // use different schemes. 
            if (SubDExec.RefMeshConstraintTweaker != null)
            {
                // The hash sets keep each face or edge once when several selected vertices share
                // it.
                HashSet<IwPolyFace> affectedPolyFaces = new HashSet<IwPolyFace>();
                HashSet<IwPolyEdge> affectedPolyEdges = new HashSet<IwPolyEdge>();

                IwTArray<IwPolyFace> faceArray = new IwTArray<IwPolyFace>();
                IwTArray<IwPolyEdge> edgeArray = new IwTArray<IwPolyEdge>();
                IwTArray<IIdentifiable> entitiesToReset = new IwTArray<IIdentifiable>();

                // Look at faces, edges, vertices and their neighbors (all are cleaned up)
                // and remove them from the map
                foreach (IwPolyVertex pVertex in vertices)
                {
                    // Example: one selected vertex with four incident faces and four incident
                    // edges gives nine entities to reset.
                    entitiesToReset.Add(pVertex);
                    pVertex.GetPolyFaces(faceArray);
                    foreach (IwPolyFace face in faceArray)
                    {
                        affectedPolyFaces.Add(face);
                    }
                    pVertex.GetPolyEdges(edgeArray);
                    foreach (IwPolyEdge edge in edgeArray)
                    {
                        affectedPolyEdges.Add(edge);
                    }
                }
                foreach (IwPolyFace face in affectedPolyFaces)
                {
                    entitiesToReset.Add(face);
                }
                foreach (IwPolyEdge edge in affectedPolyEdges)
                {
                    entitiesToReset.Add(edge);
                }

                // The executive's table is copied and the copy is cleared. The original stays
                // untouched unless the edit command below is executed.
                IwSubdivisionTweaker refMeshTweaker = new IwSubdivisionTweakerVersion2(SubDExec.RefMeshConstraintTweaker);
                refMeshTweaker.ClearTweaksOfObjects(entitiesToReset);

                // only make an undo if we needed to change it
                if (refMeshTweaker.Count != SubDExec.RefMeshConstraintTweaker.Count)
                {
                    // The assert fires if an edit command is already held here; UndoInternal
                    // clears the field after each undo.
                    if (m_refMeshTweakTableUndo != null)
                    {
                        IwAssert.Fails();
                    }
                    // The cleared copy becomes the new table through the edit command, which is
                    // kept so undo can restore the previous table. If the count is unchanged, no
                    // command is made.
                    m_refMeshTweakTableUndo = new RefMeshTweakTableEditCmd(SubDExec);
                    m_refMeshTweakTableUndo.NewRefMeshTweakTable = refMeshTweaker;
                    m_refMeshTweakTableUndo.PublicExecuteInternal();
                }
            }
            #endregion

            // The constraint removal runs after the table edit, on the same selected vertices.
            m_removeReferenceConstraintCMD = new IwUnConstrainFromReferenceMeshPMO(vertices);
            m_removeReferenceConstraintCMD.ExecuteCommand(SubDExec.ControlMesh);

            return (new GeomCommandExecutionResult(GeomOperationTypes.GraphicalChangeOnly));
        }

        //----------------------------------------------------------------------------------------
        protected override GeomOperationTypes UndoInternal(
            CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            // The PMO is undone first, then the tweak table edit.
            m_removeReferenceConstraintCMD.Undo(SubDExec.ControlMesh);

            if (m_refMeshTweakTableUndo != null)
            {
                // fire off the undo, clear it and then set it to null
                m_refMeshTweakTableUndo.Undo(CommandStack.StackChangeType.MoveBack);
                // Disposed and set to null so a later execute can build a fresh edit command
                // without tripping the assert.
                m_refMeshTweakTableUndo.Dispose();
                m_refMeshTweakTableUndo = null;
            }

            return GeomOperationTypes.GraphicalChangeOnly;
        }

        //----------------------------------------------------------------------------------------
        /// <summary>
        /// this name is displayed in the multi-frame edit recipe
        /// </summary>
        public override string GetName()
        {
            return Resources.Strings.CommandLabels.RemoveReferenceConstraint;
        }
    }
}

/*
 * Deletes the selected faces, edges, vertices or constraints from whichever model the executive
 * holds (subdivision control mesh, NURBS brep, sketch or polygon mesh) and can undo the deletion.
 * ExecuteInternal picks a branch by the runtime type of AbsExec.CurrentSelection, then builds the
 * matching delete operation and runs it. It keeps that operation in a field together with the
 * selected IDs. UndoInternal calls Undo on every operation field that was set and re-adds the
 * saved IDs to the selection. On the subdivision path it also puts back the tweak tables copied
 * before deletion. Dispose releases all of these held objects, and OnSerializing first converts
 * saved tweak tables to the Version2 form.
 */
#region

using System;
using System.Runtime.Serialization;
using Teltazo.BrepModeler;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands.Properties;

#endregion

namespace Teltazo.VPGASubObjectCommands
{
    /// <summary>
    /// Subobject command that deletes topology from a model
    /// </summary>
    [Serializable]
    public class TopoDeleteCmd : AbstractSubObjectCommand
    {
        /// <summary>
        /// Command that deletes subdivision topology
        /// </summary>
        private IwDeleteTopologyPMO m_deleteModCmd;

        /// <summary>
        /// Command that deletes nurbs topology
        /// </summary>
        private IwDeleteTopologyNMO m_deleteNurbsCmd;

        /// <summary>
        /// Command that deletes sketch topology
        /// </summary>
        private IwDeleteTopologySKO m_deleteSketchCmd;

        /// <summary>
        /// IDs of the selection at execute time; undo adds them back to the current selection so
        /// the restored elements are selected again. Only the subdivision and mesh undo paths read
        /// it.
        /// </summary>
        private IwTArray<int> selectedIds;

        /// <summary>
        /// Delete operation for the polygon mesh path; it is set only when the selection is a
        /// MeshFaceSelection.
        /// </summary>
        private IwDeleteTopologyMO m_deleteMeshCmd;

        /// <summary>
        /// Copy of the subdivision executive's level-of-detail tweak table, taken before deletion,
        /// or null when that table was missing or empty; undo hands it back to the executive.
        /// </summary>
        private IwSubdivisionTweaker m_savedLODTweakTable;

        /// <summary>
        /// Copy of the brep constraint tweak table, kept and restored under the same rules as the
        /// level-of-detail copy.
        /// </summary>
        private IwSubdivisionTweaker m_savedBrepTweakTable;

        /// <summary>
        /// Copy of the reference mesh constraint tweak table, kept and restored under the same
        /// rules as the other two copies.
        /// </summary>
        private IwSubdivisionTweaker m_savedRefMeshTweakTable;

        #region Ctor/Dtor

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="executive">executive associated with the command</param>
        public TopoDeleteCmd(AbstractExecutive executive) : base(executive)
        {
            
        }

        /// <summary>
        /// Dispose
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // The disposed guard makes a second Dispose call do nothing, so the held operations
            // and arrays are released once.
            if (!disposed)
            {
                // Managed objects are released only when called with disposing true; every field
                // is null-checked because each branch of ExecuteInternal sets only some of them.
                if (disposing)
                {
                    if (m_deleteModCmd != null)
                    {
                        m_deleteModCmd.Dispose();
                    }

                    if (m_deleteNurbsCmd != null)
                    {
                        m_deleteNurbsCmd.Dispose();
                    }

                    if (m_deleteSketchCmd != null)
                    {
                        m_deleteSketchCmd.Dispose();
                    }

                    if (m_deleteMeshCmd != null)
                    {
                        m_deleteMeshCmd.Dispose();
                    }

                    if (selectedIds != null)
                    {
                        selectedIds.Dispose();
                    }

                    if (m_savedLODTweakTable != null)
                    {
                        m_savedLODTweakTable.Dispose();
                    }

                    if (m_savedBrepTweakTable != null)
                    {
                        m_savedBrepTweakTable.Dispose();
                    }

                    if (m_savedRefMeshTweakTable != null)
                    {
                        m_savedRefMeshTweakTable.Dispose();
                    }
                }
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Runs before the command is serialized: any saved tweak table that is not already an
        /// IwSubdivisionTweakerVersion2 is replaced by a Version2 one built from it, so the
        /// serialized fields hold only that type or null.
        /// </summary>
        [OnSerializing]
        private void OnSerializing(StreamingContext sc)
        {
            if (m_savedLODTweakTable != null && !(m_savedLODTweakTable is IwSubdivisionTweakerVersion2))
            {
                var saveTable = new IwSubdivisionTweakerVersion2(m_savedLODTweakTable);
                // The old table is disposed only after the constructor above has read it.
                m_savedLODTweakTable.Dispose();
                m_savedLODTweakTable = saveTable;
            }

            if (m_savedBrepTweakTable != null && !(m_savedBrepTweakTable is IwSubdivisionTweakerVersion2))
            {
                var saveTable = new IwSubdivisionTweakerVersion2(m_savedBrepTweakTable);
                m_savedBrepTweakTable.Dispose();
                m_savedBrepTweakTable = saveTable;
            }

            if (m_savedRefMeshTweakTable != null && !(m_savedRefMeshTweakTable is IwSubdivisionTweakerVersion2))
            {
                var saveTable = new IwSubdivisionTweakerVersion2(m_savedRefMeshTweakTable);
                m_savedRefMeshTweakTable.Dispose();
                m_savedRefMeshTweakTable = saveTable;
            }
        }

        #endregion

        #region Public Methods (2)

        /// <summary>
        /// Copies this instance
        /// </summary>
        /// <returns>copied instance</returns>
        public override AbstractSubObjectCommand Copy()
        {
            // The copy receives only the executive; selected IDs, saved tweak tables and delete
            // operations are not carried over.
            return new TopoDeleteCmd(AbsExec);
        }

        #endregion

        #region Merges

        /// <summary> 
        /// This method contains the actual command implementation. Trigger commands can
        /// call any method which will result in notification of the trigger command.
        /// </summary>        
        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            // Every branch returns this same IncrementalMeshUpdate result; branches that rebuild
            // the selection set NewSelection on it.
            var result = new GeomCommandExecutionResult(GeomOperationTypes.IncrementalMeshUpdate);
            // Both validation kinds are invalidated before any branch runs, so this also happens
            // when no selection type matches and nothing is deleted.
            AbsExec.Invalidate(ValidationTypes.StructureData);
            AbsExec.Invalidate(ValidationTypes.Geometry);

            // True when at least one of the three subdivision tweak tables had entries and was
            // copied; the face and edge branches then clear the tweaks of the elements they are
            // about to delete.
            var saveSavedData = false;
            if (SubDExec != null)
            {
                // A table is copied only when it exists and has at least one entry. Otherwise the
                // field is set to null, which also drops a table kept from an earlier run, so undo
                // leaves the executive's table alone.
                if (SubDExec.LevelOfDetailTweaker != null && SubDExec.LevelOfDetailTweaker.Count > 0)
                {
                    m_savedLODTweakTable = new IwSubdivisionTweakerVersion2(SubDExec.LevelOfDetailTweaker);
                    saveSavedData = true;
                }
                else
                {
                    m_savedLODTweakTable = null;
                }

                if (SubDExec.BrepConstraintTweaker != null && SubDExec.BrepConstraintTweaker.Count > 0)
                {
                    m_savedBrepTweakTable = new IwSubdivisionTweakerVersion2(SubDExec.BrepConstraintTweaker);
                    saveSavedData = true;
                }
                else
                {
                    m_savedBrepTweakTable = null;
                }

                if (SubDExec.RefMeshConstraintTweaker != null && SubDExec.RefMeshConstraintTweaker.Count > 0)
                {
                    m_savedRefMeshTweakTable = new IwSubdivisionTweakerVersion2(SubDExec.RefMeshConstraintTweaker);
                    saveSavedData = true;
                }
                else
                {
                    m_savedRefMeshTweakTable = null;
                }
            }
            // The branches below are tried in order; the first selection type that matches does
            // the work and returns, and the rest are skipped.
            var selection = AbsExec.CurrentSelection as PolyFaceSelection;
            if (selection != null)
            {
                // Subdivision branches need SubDExec; when it is null, IwAssert.Fails is called
                // before the control mesh is used.
                if (SubDExec == null)
                {
                    IwAssert.Fails();
                }

                IwTArray<IwPolyFace> selectedObjects = selection.GetSelectedFaces();
                if (saveSavedData)
                {
                    // Tweaks tied to the selected faces are cleared while those faces still exist,
                    // before the delete operation removes them.
                    SubDExec.ClearTweaksOfObjects(selectedObjects);
                }

                selectedIds = selection.GetSelectedIds();

                // The operation is kept in m_deleteModCmd so UndoInternal can call Undo on the
                // same control mesh.
                m_deleteModCmd = new IwDeleteTopologyPMO(selectedObjects);
                m_deleteModCmd.ExecuteCommand(SubDExec.ControlMesh);

                // A new PolyFaceSelection on the executive replaces the old selection, whose faces
                // have been deleted.
                result.NewSelection = new PolyFaceSelection(SubDExec);

                return result;
            }
            var edgeSelection = AbsExec.CurrentSelection as PolyEdgeSelection;
            if (edgeSelection != null)
            {
                if (SubDExec == null)
                {
                    IwAssert.Fails();
                }

                IwTArray<IwPolyEdge> selectedObjects = edgeSelection.GetSelectedEdges(false);

                if (saveSavedData)
                {
                    SubDExec.ClearTweaksOfObjects(selectedObjects);
                }

                selectedIds = edgeSelection.GetSelectedIds();

                m_deleteModCmd = new IwDeleteTopologyPMO(selectedObjects);
                m_deleteModCmd.ExecuteCommand(SubDExec.ControlMesh);

                result.NewSelection = new PolyEdgeSelection(SubDExec);

                return result;
            }
            var vertexSelection = AbsExec.CurrentSelection as PolyVertexSelection;
            if (vertexSelection != null)
            {
                if (SubDExec == null)
                {
                    IwAssert.Fails();
                }

                // Vertices are deleted by deleting every face that uses them: each vertex's faces
                // are gathered, and that face list goes to the same face delete operation used
                // above.
                IwTArray<IwPolyVertex> selectedVerts = vertexSelection.GetSelectedVertices();
                selectedIds = vertexSelection.GetSelectedIds();
                var selectedFacesToDelete = new IwTArray<IwPolyFace>();
                // The hash array wraps selectedFacesToDelete, the array later handed to the delete
                // operation. Adding through AddUnique lists a face shared by several selected
                // vertices only once. For example, the two vertices at the ends of one edge both
                // report the two faces beside that edge, yet each face is added once.
                var faceCatchHashArray = new IwHashArray<IwPolyFace>(selectedFacesToDelete, 20);
                var tempFaceArray = new IwTArray<IwPolyFace>();
                foreach (IwPolyVertex vert in selectedVerts)
                {
                    // tempFaceArray is reused for every vertex and refilled by GetPolyFaces on
                    // each pass.
                    vert.GetPolyFaces(tempFaceArray);
                    foreach (IwPolyFace face in tempFaceArray)
                    {
                        faceCatchHashArray.AddUnique(face);
                    }
                }

                m_deleteModCmd = new IwDeleteTopologyPMO(selectedFacesToDelete);
                m_deleteModCmd.ExecuteCommand(SubDExec.ControlMesh);

                result.NewSelection = new PolyVertexSelection(SubDExec);
                return result;
            }

            var nurbsSelection = AbsExec.CurrentSelection as FaceSelection;
            if (nurbsSelection != null)
            {
                if (BrepExec == null)
                {
                    IwAssert.Fails();
                }

                // NURBS branches run the delete on BrepExec.Brep and clear the existing selection
                // instead of setting NewSelection.
                IwTArray<IwFace> selectedFaces = nurbsSelection.GetPolyFaces();
                selectedIds = nurbsSelection.GetSelectedIds();

                m_deleteNurbsCmd = new IwDeleteTopologyNMO(selectedFaces);
                m_deleteNurbsCmd.ExecuteCommand(BrepExec.Brep);                
                nurbsSelection.Clear();
                return result;
            }

            var nurbsEdgeSelection = AbsExec.CurrentSelection as EdgeSelection;
            if (nurbsEdgeSelection != null)
            {
                if (BrepExec == null)
                {
                    IwAssert.Fails();
                }

                IwTArray<IwEdge> selectedEdges = nurbsEdgeSelection.GetSelectedEdges();
                selectedIds = nurbsEdgeSelection.GetSelectedIds();

                m_deleteNurbsCmd = new IwDeleteTopologyNMO(selectedEdges);
                m_deleteNurbsCmd.ExecuteCommand(BrepExec.Brep);
                nurbsEdgeSelection.Clear();
                return result;
            }

            // The sketch branches share m_deleteSketchCmd; edges, vertices and constraints are
            // each passed as their own typed array.
            var sketchEdgeSelection = AbsExec.CurrentSelection as SketchEdgeSelection;
            if (sketchEdgeSelection != null)
            {
                if (SketchExec == null)
                {
                    IwAssert.Fails();
                }

                IwTArray<IwSketchEdge> selectedObjects = sketchEdgeSelection.GetSelectedEdges();
                selectedIds = sketchEdgeSelection.GetSelectedIds();

                m_deleteSketchCmd = new IwDeleteTopologySKO(selectedObjects);
                m_deleteSketchCmd.ExecuteCommand(SketchExec.Sketch);
                sketchEdgeSelection.Clear();
                return result;
            }

            var sketchVertexSelection = AbsExec.CurrentSelection as SketchVertexSelection;
            if (sketchVertexSelection != null)
            {
                if (SketchExec == null)
                {
                    IwAssert.Fails();
                }

                IwTArray<IwSketchVertex> selectedObjects = sketchVertexSelection.GetSelectedVertices();
                selectedIds = sketchVertexSelection.GetSelectedIds();

                m_deleteSketchCmd = new IwDeleteTopologySKO(selectedObjects);
                m_deleteSketchCmd.ExecuteCommand(SketchExec.Sketch);
                sketchVertexSelection.Clear();
                return result;
            }

            var sketchConstraintSelection = AbsExec.CurrentSelection as SketchConstraintSelection;
            if (sketchConstraintSelection != null)
            {
                if (SketchExec == null)
                {
                    IwAssert.Fails();
                }

                IwTArray<IwSketchConstraint> selectedObjects = sketchConstraintSelection.GetSelectedConstraints();
                selectedIds = sketchConstraintSelection.GetSelectedIds();

                m_deleteSketchCmd = new IwDeleteTopologySKO(selectedObjects);
                m_deleteSketchCmd.ExecuteCommand(SketchExec.Sketch);
                sketchConstraintSelection.Clear();
                return result;
            }

            var meshSelection = AbsExec.CurrentSelection as MeshFaceSelection;
            if (meshSelection != null)
            {
                if (MeshExec == null)
                {
                    IwAssert.Fails();
                }

                IwTArray<int> selectedIndicies = meshSelection.GetSelectedIds();
                // selectedIds is held as a separate array built from the indices, apart from the
                // array given to the delete operation.
                selectedIds = new IwTArray<int>(selectedIndicies);

                m_deleteMeshCmd = new IwDeleteTopologyMO(selectedIndicies); 
                m_deleteMeshCmd.ExecuteCommand(MeshExec.Mesh);
                result.NewSelection = new MeshFaceSelection(MeshExec);
                return result;
            }

            // No known selection type matched, so the result is returned with nothing deleted,
            // although the invalidation above has already happened.
            return result;
        }

        /// <summary>
        /// This method contains the actual undo command implementation. 
        /// </summary>        
        protected override GeomOperationTypes UndoInternal(
            CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            // Each undo block runs only when its executive exists and ExecuteInternal set its
            // delete operation, so only the path that actually ran is reversed.
            if (SubDExec != null && m_deleteModCmd != null)
            {
                m_deleteModCmd.Undo(SubDExec.ControlMesh);
                // The saved IDs are added to the current selection after the faces are restored,
                // which reselects the deleted elements.
                selectedIds.SetDataSize(selectedIds.Size);
                AbsExec.CurrentSelection.AddIDArray(selectedIds.DataArray);
                // Restored tables are handed to the executive and the fields set to null, so this
                // command no longer holds them and its Dispose does not release tables the
                // executive now uses.
                if (m_savedBrepTweakTable != null)
                {
                    SubDExec.BrepConstraintTweaker = m_savedBrepTweakTable;
                    m_savedBrepTweakTable = null;
                }
                if (m_savedLODTweakTable != null)
                {
                    SubDExec.LevelOfDetailTweaker = m_savedLODTweakTable;
                    m_savedLODTweakTable = null;
                }
                if (m_savedRefMeshTweakTable != null)
                {
                    SubDExec.RefMeshConstraintTweaker = m_savedRefMeshTweakTable;
                    m_savedRefMeshTweakTable = null;
                }
            }
            if (BrepExec != null && m_deleteNurbsCmd != null)
            {
                IwBrep brep;
                // Undo returns the restored brep through the out parameter, and that brep replaces
                // the executive's model.
                m_deleteNurbsCmd.Undo(out brep);
                BrepExec.Brep = brep;
            }
            if (SketchExec != null && m_deleteSketchCmd != null)
            {
                m_deleteSketchCmd.Undo(SketchExec.Sketch);
            }
            if (MeshExec != null && m_deleteMeshCmd != null)
            {
                m_deleteMeshCmd.Undo(MeshExec.Mesh);
                selectedIds.SetDataSize(selectedIds.Size);
                // The saved IDs came from a MeshFaceSelection, so the current selection is
                // replaced by one when it is null or of another type, before the IDs are added.
                if (AbsExec.CurrentSelection == null || !(AbsExec.CurrentSelection is MeshFaceSelection))
                {
                    AbsExec.CurrentSelection = new MeshFaceSelection(MeshExec);
                }
                AbsExec.CurrentSelection.AddIDArray(selectedIds.DataArray);
            }
            // All is returned whichever path was undone, including when none was.
            return GeomOperationTypes.All;
        }

        /// <summary>
        /// Gets the name of the command
        /// </summary>
        /// <returns>name of command</returns>
        public override string GetName()
        {
            return Resources.Strings.CommandLabels.Delete;
        }

        #endregion
    }
}

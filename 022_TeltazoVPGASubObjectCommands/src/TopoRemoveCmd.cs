/*
 * Removes selected topology from a subdivision control mesh or a NURBS brep and can undo the
 * removal. ExecuteInternal checks the subdivision executive first, handling edge, vertex and face
 * selections, and then the brep executive for edge and face selections; the first match runs its
 * remove operation and returns. Face and edge selections on the control mesh both go through
 * RemoveEdges, which then removes the qualifying end vertices of the removed edges. Operations and
 * selected IDs are kept in fields so UndoInternal can reverse the change and reselect the recorded
 * IDs.
 */
#region

using System;
using Teltazo.BrepModeler;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands.Properties;

#endregion

namespace Teltazo.VPGASubObjectCommands
{
    /// <summary>
    /// Subobject command that removes topology from a model
    /// </summary>
    [Serializable]
    public class TopoRemoveCmd : AbstractSubObjectCommand
    {
        /// <summary>
        /// PolyMod command used to Remove Faces
        /// </summary>
        private IwRemoveFacesPMO m_removeFacesPMO;

        /// <summary>
        /// PolyMod command used to Remove Edges
        /// </summary>
        private IwRemoveEdgesPMO m_removeEdgesPMO;

        /// <summary>
        /// PolyMod command used to remove vertices
        /// </summary>
        private IwRemoveVerticesPMO m_removeVertsPMO;

        /// <summary>
        /// IDs of the subdivision selection at execute time, re-added to the selection on undo; the
        /// brep paths do not record them.
        /// </summary>
        private IwTArray<int> selectedIds;

        /// <summary>
        /// Remove operation for the brep paths, shared by edge and face selections.
        /// </summary>
        private IwRemoveTopologyNMO m_removeNurbTopo;

        #region Ctor/Dtor

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="executive">executive associated with the command</param>
        public TopoRemoveCmd(AbstractExecutive executive) : base(executive)
        {
            
        }

        /// <summary>
        /// Dispose
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // The disposed guard releases the operations and the ID array only once; each field is
            // null-checked because a run sets only some of them.
            if (!disposed)
            {
                if (disposing)
                {
                    if (m_removeFacesPMO != null)
                    {
                        m_removeFacesPMO.Dispose();
                    }

                    if (m_removeEdgesPMO != null)
                    {
                        m_removeEdgesPMO.Dispose();
                    }

                    if (m_removeVertsPMO != null)
                    {
                        m_removeVertsPMO.Dispose();
                    }

                    if (m_removeNurbTopo != null)
                    {
                        m_removeNurbTopo.Dispose();
                    }

                    if (selectedIds != null)
                    {
                        selectedIds.Dispose();
                    }
                }
                base.Dispose(disposing);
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
            // The copy gets only the executive; no recorded operation or ID is carried over.
            return new TopoRemoveCmd(AbsExec);
        }

        /// <summary>
        /// Takes the selected edges and removes topology on edges.
        /// </summary>
        /// <param name="controlMesh">control mesh to modify</param>
        /// <param name="selectedEdges">edges to remove</param>
        protected void RemoveEdges(IwPolyBrep controlMesh,IwTArray<IwPolyEdge> selectedEdges)
        {
            // Collects each distinct end vertex of the selected edges before the edge removal
            // runs; for example, two edges sharing one vertex give three entries, not four.
            var tempVertArray = new IwTArray<IwPolyVertex>();
            foreach (var edge in selectedEdges)
            {
                // On the pass with i = 0 the start vertex is taken, and on the pass with i = 1 the
                // end vertex.
                for (int i = 0; i < 2; ++i)
                {
                    IwPolyVertex vert = edge.StartVertex;
                    if (i == 1)
                    {
                        vert = edge.EndVertex;
                    }

                    if (!tempVertArray.DoesContainElement(vert))
                    {
                        tempVertArray.Add(vert);
                    }
                }
            }

            // The edge removal is kept in m_removeEdgesPMO so UndoInternal can reverse it on the
            // control mesh.
            m_removeEdgesPMO = new IwRemoveEdgesPMO(selectedEdges, true);
            m_removeEdgesPMO.ExecuteCommand(controlMesh);

            //we remove any vertices for the edges that are no longer geometrically meaningful.
            var postVerts = new IwTArray<IwPolyVertex>();
            // Only vertices that still have a ListOwner after the edge removal and that
            // IsTopologicalVertex accepts are passed to the vertex removal.
            foreach (var vert in tempVertArray)
            {
                if (vert.ListOwner != null && vert.IsTopologicalVertex())
                {
                    postVerts.Add(vert);
                }
            }

            m_removeVertsPMO = new IwRemoveVerticesPMO(postVerts);
            m_removeVertsPMO.ExecuteCommand(controlMesh);
            m_removeVertsPMO = null;           

        }

        #endregion

        #region Merges

        /// <summary> 
        /// This method contains the actual command implementation. Trigger commands can
        /// call any method which will result in notification of the trigger command.
        /// </summary>        
        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            // Invalidation is done only through the subdivision executive; the brep paths do not
            // invalidate here.
            if (SubDExec != null)
            {
                SubDExec.Invalidate(ValidationTypes.StructureData);
                SubDExec.Invalidate(ValidationTypes.Geometry);
            }

            // ForceFullUpdate is the result for every path that removes something.
            var result = new GeomCommandExecutionResult(GeomOperationTypes.ForceFullUpdate);
            if (SubDExec != null)
            {
                IwPolyBrep controlMesh = SubDExec.ControlMesh;
                var edgeSelection = AbsExec.CurrentSelection as PolyEdgeSelection;
                if (edgeSelection != null)
                {
                    selectedIds = edgeSelection.GetSelectedIds();
                    var selectedEdges = edgeSelection.GetSelectedEdges(false);
                    RemoveEdges(controlMesh, selectedEdges);
                    var selection = new PolyEdgeSelection(SubDExec);
                    result.NewSelection = selection;
                    return result;
                }
                var vertexSelection = AbsExec.CurrentSelection as PolyVertexSelection;
                if (vertexSelection != null)
                {
                    selectedIds = vertexSelection.GetSelectedIds();

                    var selectedVertices = vertexSelection.GetSelectedVertices();

                    m_removeVertsPMO = new IwRemoveVerticesPMO(selectedVertices);
                    m_removeVertsPMO.ExecuteCommand(controlMesh);
                    var selection = new PolyVertexSelection(SubDExec);
                    result.NewSelection = selection;
                    return result;
                }

                var faceSelection = AbsExec.CurrentSelection as PolyFaceSelection;
                if (faceSelection != null)
                {
                    selectedIds = faceSelection.GetSelectedIds();

                    // A face selection is handled by removing the edges shared by the selected
                    // faces, through the same RemoveEdges cleanup used for an edge selection.
                    var selectedEdges = faceSelection.GetEdgesBetweenSelectedFaces();

                    RemoveEdges(controlMesh, selectedEdges);
                    var selection = new PolyFaceSelection(SubDExec);
                    result.NewSelection = selection;

                    return result;
                }
                
                // No subdivision selection type matched: NoChange is returned when no faces are
                // adjacent to the selection; otherwise control falls through to the brep checks.
                if (SubDExec.CurrentSelection.GetFacesAdjacentToSelection().Size == 0)
                {
                    return GeomCommandExecutionResult.NoChange;
                }  
            }

            // Brep paths run IwRemoveTopologyNMO on BrepExec.Brep and replace the selection with a
            // new one of the same kind bound to the executive.
            if (BrepExec != null)
            {
                IwBrep nurbsModel = BrepExec.Brep;
                var edgeSelection = AbsExec.CurrentSelection as EdgeSelection;
                if (edgeSelection != null)
                {
                    var selectedEdges = edgeSelection.GetSelectedEdges();

                    m_removeNurbTopo = new IwRemoveTopologyNMO(selectedEdges);
                    m_removeNurbTopo.ExecuteCommand(nurbsModel);

                    var selection = new EdgeSelection(BrepExec);
                    result.NewSelection = selection;

                    return result;
                }
                var faceSelection = AbsExec.CurrentSelection as FaceSelection;
                if (faceSelection != null)
                {
                    var selectedFaces = faceSelection.GetPolyFaces();

                    m_removeNurbTopo = new IwRemoveTopologyNMO(selectedFaces);
                    m_removeNurbTopo.ExecuteCommand(nurbsModel);
                    var selection = new FaceSelection(BrepExec);
                    result.NewSelection = selection;

                    return result;
                }
            }            
            return result;
        }

        /// <summary>
        /// This method contains the actual undo command implementation. 
        /// </summary>        
        protected override GeomOperationTypes UndoInternal(
            CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            // Each operation that is still set is undone on the control mesh, the recorded IDs are
            // added back to the selection, and the field is cleared so a repeated undo does not
            // apply it twice.
            if (m_removeVertsPMO != null)
            {
                m_removeVertsPMO.Undo(SubDExec.ControlMesh);
                selectedIds.SetDataSize(selectedIds.Size);
                AbsExec.CurrentSelection.AddIDArray(selectedIds.DataArray);
                m_removeVertsPMO = null;
            }
            if (m_removeFacesPMO != null)
            {
                m_removeFacesPMO.Undo(SubDExec.ControlMesh);
                selectedIds.SetDataSize(selectedIds.Size);
                AbsExec.CurrentSelection.AddIDArray(selectedIds.DataArray);
                m_removeFacesPMO = null;
            }
            if (m_removeEdgesPMO != null)
            {
                
                m_removeEdgesPMO.Undo(SubDExec.ControlMesh);
                selectedIds.SetDataSize(selectedIds.Size);
                AbsExec.CurrentSelection.AddIDArray(selectedIds.DataArray);
                m_removeEdgesPMO = null;
            }

            if (m_removeNurbTopo != null)
            {
                IwBrep nurb;
                // The restored brep comes back through the out parameter and replaces the
                // executive's model.
                m_removeNurbTopo.Undo(out nurb);

                BrepExec.Brep = nurb;

                m_removeNurbTopo = null;
            }
            // All is returned regardless of which operation was undone.
            return GeomOperationTypes.All;
        }

        /// <summary>
        /// Gets the name of the command
        /// </summary>
        /// <returns>name of command</returns>
        public override string GetName()
        {
            return Resources.Strings.CommandLabels.Erase;
        }

        #endregion
    }
}

/*
 * Erases selected topology from a subdivision control mesh or a NURBS brep, choosing the path by
 * the type of the current selection. For SubD edge selections, and for face selections through the
 * edges between the selected faces, RemoveEdges removes the edges and then the endpoint vertices
 * that the IsTopologicalVertex test picks out. SubD vertex selections are removed directly. Brep
 * edge or face selections go to an IwRemoveTopologyNMO. The operation objects and the selected ids
 * are kept so UndoInternal can reverse each change and restore the SubD selection.
 */
using System;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;
using IwBrep = Teltazo.SolidsSharp.Brep.IwBrep;

namespace Teltazo.SubCommands
{
    [Serializable]
    [PersistedContract("psiw.subcommands.toporemovecmd", 1)]
    public class TopoRemoveCmd : AbstractSubObjectCommand
    {
        //
        // Data required for Undo.
        //
        [PersistedField(1)]
        private IwRemoveFacesPMO? m_removeFacesPMO = null;
        [PersistedField(2)]
        private IwRemoveEdgesPMO? m_removeEdgesPMO = null;
        [PersistedField(3)]
        private IwRemoveVerticesPMO? m_removeVertsPMO = null;
        /// <summary>
        /// Ids of the selection at execute time; UndoInternal adds them back to the current
        /// selection after reversing a SubD operation.
        /// </summary>
        [PersistedField(4)]
        private IwTArray<int>? selectedIds = null;       // Used for Nurbs as well as SubD

        /// <summary>
        /// Brep operation; its Undo hands back the brep that replaces BrepExec.Brep.
        /// </summary>
        [PersistedField(5)]
        private IwRemoveTopologyNMO? m_removeNurbTopo = null;

        public TopoRemoveCmd(AbstractExecutive executive) : base(executive)
        {
        }

        public static string GetCommandName()
        {
            return "Erase";
        }

        public static string GetToolTip()
        {
            return "Removes selected edges and any isolated vertices but maintains the underlying surface. [SubD command: requires selected vertices, edges or faces.]";
        }

        public static Uri GetURI24Resource()
        {
            return new Uri("avares://PowerSurfacingStudio/Resources/SubD/S_Erase_32.png");
        }

        public static Uri GetURI32Resource()
        {
            return new Uri("avares://PowerSurfacingStudio/Resources/SubD/S_Erase_32.png");
        }

        /// <summary>
        /// Every held operation and the id array are released only on the disposing path, and the
        /// IsDisposed guard makes a second call do nothing.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                if (disposing)
                {
                    if (m_removeFacesPMO != null) m_removeFacesPMO.Dispose();
                    if (m_removeEdgesPMO != null) m_removeEdgesPMO.Dispose();
                    if (m_removeVertsPMO != null) m_removeVertsPMO.Dispose();
                    if (m_removeNurbTopo != null) m_removeNurbTopo.Dispose();
                    if (selectedIds != null) selectedIds.Dispose();
                }

                base.Dispose(disposing);
            }
        }

        protected void RemoveEdges(IwPolyBrep controlMesh, IwTArray<IwPolyEdge> selectedEdges)
        {
            // Endpoints are gathered before the edges are removed, each vertex only once. Example:
            // edges A-B and B-C give A, B, C.
            IwTArray<IwPolyVertex> safeKeepers = new IwTArray<IwPolyVertex>();
            foreach (IwPolyEdge edge in selectedEdges)
                for (int i = 0; i < 2; i++)
                {
                    IwPolyVertex vertex = edge.StartVertex;
                    if (i == 1)
                        vertex = edge.EndVertex;
                    if (safeKeepers.DoesContainElement(vertex) == false)
                        safeKeepers.Add(vertex);
                }

            m_removeEdgesPMO = new IwRemoveEdgesPMO(selectedEdges, true);
            m_removeEdgesPMO.ExecuteCommand(controlMesh);


            // After edge removal, endpoints that still have a ListOwner and pass
            // IsTopologicalVertex are removed as well.
            IwTArray<IwPolyVertex> vertsToDelete = new IwTArray<IwPolyVertex>();
            foreach (IwPolyVertex vertex in safeKeepers)
                if (vertex.ListOwner != null && vertex.IsTopologicalVertex() == true)
                    vertsToDelete.Add(vertex);

            m_removeVertsPMO = new IwRemoveVerticesPMO(vertsToDelete);
            m_removeVertsPMO.ExecuteCommand(controlMesh);
            // The vertex operation is not kept, so UndoInternal reverses this path through
            // m_removeEdgesPMO alone.
            m_removeVertsPMO = null;
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            // This command requires a valid segmentation, so if an invalid segmentation is present, clean it up now.
            SubDExec?.Invalidate(ValidationTypes.None);

            // This command causes the control mesh to need a cage facet refit prior to tessellation.
            SubDExec?.Invalidate(ValidationTypes.MeshGraphics);

            // Starts as a topology change; each matching branch attaches a fresh, empty selection
            // of the same kind before returning.
            var geomCommandExecutionResult = new GeomCommandExecutionResult(GeomOperationTypes.Topology);
            if (SubDExec != null)
            {
                IwPolyBrep controlMesh = SubDExec.ControlMesh;

                if (AbsExec.CurrentSelection is PolyEdgeSelection polyEdgeSelection)
                {
                    selectedIds = polyEdgeSelection.GetSelectedIds();
                    IwTArray<IwPolyEdge> selectedEdges = polyEdgeSelection.GetSelectedEdges(false);
                    RemoveEdges(controlMesh, selectedEdges);
                    var edgeSelection = new PolyEdgeSelection(SubDExec);
                    geomCommandExecutionResult.NewSelection = edgeSelection;
                    return geomCommandExecutionResult;
                }

                if (AbsExec.CurrentSelection is PolyVertexSelection polyVertexSelection)
                {
                    selectedIds = polyVertexSelection.GetSelectedIds();
                    IwTArray<IwPolyVertex> selectedVertices = polyVertexSelection.GetSelectedVertices();

                    m_removeVertsPMO = new IwRemoveVerticesPMO(selectedVertices);
                    m_removeVertsPMO.ExecuteCommand(controlMesh);

                    var vertexSelection = new PolyVertexSelection(SubDExec);
                    geomCommandExecutionResult.NewSelection = vertexSelection;
                    return geomCommandExecutionResult;
                }

                if (AbsExec.CurrentSelection is PolyFaceSelection polyFaceSelection)
                {
                    selectedIds = polyFaceSelection.GetSelectedIds();
                    // Only the edges shared by selected faces are passed on, while the face ids
                    // are saved for undo.
                    IwTArray<IwPolyEdge> edgesBetweenSelectedFaces = polyFaceSelection.GetEdgesBetweenSelectedFaces();
                    RemoveEdges(controlMesh, edgesBetweenSelectedFaces);

                    var newSelection = new PolyFaceSelection(SubDExec);
                    geomCommandExecutionResult.NewSelection = newSelection;
                    return geomCommandExecutionResult;
                }
                else
                {
                    // For any other SubD selection with no adjacent faces, the call ends with
                    // NoChange; otherwise control falls through to the brep checks.
                    IwTArray<IwPolyFace> adjacent =
                        SubDExec.CurrentSelection.GetFacesAdjacentToSelection();

                    if (adjacent.Size == 0)
                        return GeomCommandExecutionResult.NoChange;
                }
            }

            if (BrepExec != null)
            {
                IwBrep brep = BrepExec.Brep;

                EdgeSelection? edgeSelection = (AbsExec.CurrentSelection as EdgeSelection);
                if (edgeSelection != null)
                {
                    IwTArray<IwEdge> selectedEdges = edgeSelection.GetSelectedEdges();
                    m_removeNurbTopo = new IwRemoveTopologyNMO(selectedEdges);
                    m_removeNurbTopo.ExecuteCommand(brep);
                    var newSelection = new EdgeSelection(BrepExec);
                    geomCommandExecutionResult.NewSelection = newSelection;
                    return geomCommandExecutionResult;
                }

                FaceSelection? faceSelection = (AbsExec.CurrentSelection as FaceSelection);
                if (faceSelection != null)
                {
                    IwTArray<IwFace> selectedFaces = faceSelection.GetSelectedFaces();
                    m_removeNurbTopo = new IwRemoveTopologyNMO(selectedFaces);
                    m_removeNurbTopo.ExecuteCommand(brep);
                    var newSelection = new FaceSelection(BrepExec);
                    geomCommandExecutionResult.NewSelection = newSelection;
                    return geomCommandExecutionResult;
                }
            }

            // Reached when no selection type matched; it still reports a topology change.
            return geomCommandExecutionResult;
        }

        /// <summary>
        /// Each kept operation is reversed in turn, vertices, then faces, then edges, then brep,
        /// and cleared so it is not reversed twice.
        /// </summary>
        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            if (m_removeVertsPMO != null)
            {
                m_removeVertsPMO.Undo(SubDExec.ControlMesh);
                // The id array is resized to its element count so DataArray holds exactly the
                // saved ids.
                selectedIds!.SetDataSize(selectedIds.Size);  // Trim data array to be exactly the correct size.
                AbsExec.CurrentSelection.AddIDArray(selectedIds.DataArray);
                m_removeVertsPMO = null;
            }

            if (m_removeFacesPMO != null)
            {
                m_removeFacesPMO.Undo(SubDExec.ControlMesh);
                selectedIds!.SetDataSize(selectedIds.Size);  // Trim data array to be exactly the correct size.
                AbsExec.CurrentSelection.AddIDArray(selectedIds.DataArray);
                m_removeFacesPMO = null;
            }

            if (m_removeEdgesPMO != null)
            {
                m_removeEdgesPMO.Undo(SubDExec.ControlMesh);
                selectedIds!.SetDataSize(selectedIds.Size);  // Trim data array to be exactly the correct size.
                AbsExec.CurrentSelection.AddIDArray(selectedIds.DataArray);
                m_removeEdgesPMO = null;
            }

            if (m_removeNurbTopo != null)
            {
                // The operation hands back the earlier brep through the out parameter, and it
                // replaces the executive's current brep.
                m_removeNurbTopo.Undo(out var brep);
                BrepExec.Brep = brep;
                m_removeNurbTopo = null;
            }

            return GeomOperationTypes.Topology;
        }

        public override string GetTypeName() => GetCommandName();

        public override Uri GetURI() => GetURI32Resource();

        public override string GetName() => "Erase";
    }
}

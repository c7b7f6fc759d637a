/*
 * Four undoable editing commands act on subdivision control meshes, NURBS breps, polygon meshes
 * and sketches: delete selected topology, insert a poly brep, detach selected faces into a new
 * object, and smooth selected faces. Each command reads the executive and its current selection in
 * ExecuteInternal. It builds lower-level operation objects, runs them on the target geometry and
 * keeps them in fields. UndoInternal later calls Undo on those same stored operations, so execute
 * must run before undo, and the fields must stay in place between the two calls. Dispose releases
 * the stored operations, and the PersistedField numbers name the fields kept in the persisted form
 * of each command.
 */
using System;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Sketch;
using Teltazo.SolidsSharp.Surface;
using CommandStack = Teltazo.SubCommands.CommandStack;

namespace Teltazo.SubCommands
{
    /// <summary>
    /// Deletes what the current selection holds, and the runtime type of that selection picks the
    /// branch: SubD faces, edges or vertices, brep faces or edges, mesh faces, or sketch edges,
    /// vertices, faces, constraints, dimensions or primitives. One execute sets at most one of the
    /// four operation fields, and undo finds it by testing which one is non-null.
    /// </summary>
    [PersistedContract("psiw.subcommands.topodeletecmd", 1)]
    [Serializable]
    public class TopoDeleteCmd : AbstractSubObjectCommand
    {
        /// <summary>
        /// The static name, tooltip and icon lookups need no instance; GetTypeName and GetURI
        /// further down forward to them, so the instance and static answers agree.
        /// </summary>
        public static string GetCommandName()
        {
            return "Delete";
        }


        public static string GetToolTip()
        {
            return "Deletes the selected topology (edges, vertices, or faces). [SubD command: requires selected vertices, edges or faces.]";
        }


        /// <summary>
        /// The 24 and 32 lookups return the same image address.
        /// </summary>
        public static Uri GetURI24Resource()
        {
            return new Uri("avares://PowerSurfacingStudio/Resources/delete_32.png");
        }


        public static Uri GetURI32Resource()
        {
            return new Uri("avares://PowerSurfacingStudio/Resources/delete_32.png");
        }

        #region Constructors



        /// <summary>
        /// The constructor only hands the executive to the base; every other field is set later by
        /// ExecuteInternal.
        /// </summary>
        public TopoDeleteCmd(AbstractExecutive executive) : base(executive)
        { }
        #endregion

        #region Public Members

        /// <summary>
        /// Releases the stored operations, the selected ids and the saved tweak tables. Fields
        /// still null, such as those of branches never taken, are skipped. The IsDisposed guard
        /// makes a second call do nothing, so the base is disposed only once.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!(IsDisposed))
            {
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
        #endregion

        #region Protected Members

        /// <summary>
        /// Tests the selection types in a fixed order, runs one delete on the geometry that owns
        /// the first match and returns at once. The tweak tables are saved before any test so undo
        /// can put them back. The result always carries GeomOperationTypes.All, even when nothing
        /// matched and nothing was deleted.
        /// </summary>
        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            GeomCommandExecutionResult executionResult = new GeomCommandExecutionResult(GeomOperationTypes.All);

            // Becomes true when any of the three tweak tables exists with at least one entry. For
            // example, a level-of-detail table with 3 entries and two empty constraint tables save
            // only the level-of-detail table and set this to true.
            bool tweaked = false;
            if (SubDExec != null)
            {
                //save constraint tweak table and clear it in order to delete the constraint tweaks
                if (SubDExec.LevelOfDetailTweaker != null && SubDExec.LevelOfDetailTweaker.Count > 0)
                {
                    // A separate table object is built from the executive's current table and kept
                    // for undo.
                    m_savedLODTweakTable = new IwSubdivisionTweakerVersion2(SubDExec.LevelOfDetailTweaker);
                    tweaked = true;
                }
                else
                {
                    // Null here tells undo to leave this table alone.
                    m_savedLODTweakTable = null;
                }

                if (SubDExec.BrepConstraintTweaker != null && SubDExec.BrepConstraintTweaker.Count > 0)
                {
                    m_savedBrepTweakTable = new IwSubdivisionTweakerVersion2(SubDExec.BrepConstraintTweaker);
                    tweaked = true;
                }
                else
                {
                    m_savedBrepTweakTable = null;
                }

                if (SubDExec.RefMeshConstraintTweaker != null && SubDExec.RefMeshConstraintTweaker.Count > 0)
                {
                    m_savedRefMeshTweakTable = new IwSubdivisionTweakerVersion2(SubDExec.RefMeshConstraintTweaker);
                    tweaked = true;
                }
                else
                {
                    m_savedRefMeshTweakTable = null;
                }
            }

            // Each as-cast works as a type test: a selection of another type gives null, and
            // control falls through to the next test.
            PolyFaceSelection polyFaceSelection = (AbsExec.CurrentSelection as PolyFaceSelection);
            if (polyFaceSelection != null)
            {
                if (SubDExec == null)
                {
                    IwAssert.Fails();
                }
                IwTArray<IwPolyFace> selectedFaces = polyFaceSelection.GetSelectedFaces();

                // Tweaks of the faces are cleared only when a table was saved, so undo always has
                // a saved table to restore what was cleared.
                if (tweaked)
                {
                    SubDExec.ClearTweaksOfObjects(selectedFaces);
                }

                // The ids are kept so undo can select the same items again.
                selectedIds = polyFaceSelection.GetSelectedIds();
                m_deleteModCmd = new IwDeleteTopologyPMO(selectedFaces);
                m_deleteModCmd.ExecuteCommand(SubDExec.ControlMesh);
                // A new selection on the SubD executive is returned as the selection to use after
                // the delete.
                executionResult.NewSelection = new PolyFaceSelection(SubDExec);
                return (executionResult);
            }
            else
            {
                // The SubD edge branch follows the same steps as the face branch, on edges, and
                // ends with a new PolyEdgeSelection.
                PolyEdgeSelection polyEdgeSelection = (AbsExec.CurrentSelection as PolyEdgeSelection);
                if (polyEdgeSelection != null)
                {
                    if (SubDExec == null)
                    {
                        IwAssert.Fails();
                    }
                    IwTArray<IwPolyEdge> selectedEdges = polyEdgeSelection.GetSelectedEdges(false);

                    if (tweaked)
                    {
                        SubDExec.ClearTweaksOfObjects(selectedEdges);
                    }

                    selectedIds = polyEdgeSelection.GetSelectedIds();
                    m_deleteModCmd = new IwDeleteTopologyPMO(selectedEdges);
                    m_deleteModCmd.ExecuteCommand(SubDExec.ControlMesh);
                    executionResult.NewSelection = new PolyEdgeSelection(SubDExec);
                    return (executionResult);

                }
                else
                {
                    // Vertices take another path: they are not passed to ClearTweaksOfObjects, and
                    // the faces around each vertex are gathered first.
                    PolyVertexSelection polyVertexSelection = (AbsExec.CurrentSelection as PolyVertexSelection);
                    if (polyVertexSelection != null)
                    {
                        IwTArray<IwPolyVertex> danglingVertices = new IwTArray<IwPolyVertex>();
                        if (SubDExec == null)
                        {
                            IwAssert.Fails();
                        }
                        IwTArray<IwPolyVertex> selectedVertices = polyVertexSelection.GetSelectedVertices();
                        selectedIds = polyVertexSelection.GetSelectedIds();

                        IwTArray<IwPolyFace> dummyFaceArray = new IwTArray<IwPolyFace>();
                        IwHashArray<IwPolyFace> facesToDelete = new IwHashArray<IwPolyFace>(dummyFaceArray, 20);

                        IwTArray<IwPolyFace> faces = new IwTArray<IwPolyFace>();
                        // The faces array is reused for each vertex. A vertex counts as dangling
                        // when faces has size 0 after GetPolyFaces fills it. AddUnique keeps a
                        // face shared by two selected vertices from being listed twice.
                        foreach (IwPolyVertex v in selectedVertices)
                        {
                            v.GetPolyFaces(faces);
                            if (faces.Size == 0)
                            {
                                danglingVertices.Add(v);
                            }
                            foreach (IwPolyFace facesf in faces)
                            {
                                facesToDelete.AddUnique(facesf);
                            }
                        }
                        // If any selected vertex is dangling, only the dangling vertices are
                        // deleted in this run and vertices with faces stay. For example, three
                        // selected vertices, one of them without faces, delete only that one.
                        if (danglingVertices.Size > 0)
                        {
                            m_deleteModCmd = new IwDeleteTopologyPMO(danglingVertices);
                            m_deleteModCmd.ExecuteCommand(SubDExec.ControlMesh);
                            executionResult.NewSelection = new PolyVertexSelection(SubDExec);
                            return (executionResult);
                        }
                        else
                        {
                            // Otherwise the delete is built from dummyFaceArray, the array given
                            // to facesToDelete when it was created.
                            m_deleteModCmd = new IwDeleteTopologyPMO(dummyFaceArray);
                            m_deleteModCmd.ExecuteCommand(SubDExec.ControlMesh);
                            executionResult.NewSelection = new PolyVertexSelection(SubDExec);
                            return (executionResult);
                        }
                    }
                    else
                    {
                        // In the brep branches the NURBS delete runs on BrepExec.Brep and the
                        // selection is cleared in place. NewSelection is left unset here, unlike
                        // the SubD branches.
                        FaceSelection fselection = (AbsExec.CurrentSelection as FaceSelection);
                        if (fselection != null)
                        {
                            if (BrepExec == null)
                            {
                                IwAssert.Fails();
                            }
                            IwTArray<IwFace> selectedFaces = fselection.GetSelectedFaces();
                            selectedIds = fselection.GetSelectedIds();
                            m_deleteNurbsCmd = new IwDeleteTopologyNMO(selectedFaces);
                            m_deleteNurbsCmd.ExecuteCommand(BrepExec.Brep);
                            fselection.Clear();
                            return (executionResult);

                        }
                        else
                        {
                            EdgeSelection eselection = (AbsExec.CurrentSelection as EdgeSelection);
                            if (eselection != null)
                            {
                                if (BrepExec == null)
                                {
                                    IwAssert.Fails();
                                }
                                IwTArray<IwEdge> selectedEdges = eselection.GetSelectedEdges();
                                selectedIds = eselection.GetSelectedIds();
                                m_deleteNurbsCmd = new IwDeleteTopologyNMO(selectedEdges);
                                m_deleteNurbsCmd.ExecuteCommand(BrepExec.Brep);
                                eselection.Clear();
                                return (executionResult);
                            }
                            else
                            {
                                // This test is on the executive type, not on the selection. A
                                // MeshExecutive whose selection is not a MeshFaceSelection reaches
                                // the final return with nothing deleted, and the sketch tests are
                                // then never tried.
                                MeshExecutive mesh = (AbsExec as MeshExecutive);
                                if (mesh != null)
                                {
                                    MeshFaceSelection meshSelection =
                                        (mesh.CurrentSelection as MeshFaceSelection);
                                    if (meshSelection != null)
                                    {
                                        if (MeshExec == null)
                                        {
                                            IwAssert.Fails();
                                        }

                                        IwTArray<int> selectedFaces = meshSelection.GetSelectedIds();
                                        // selectedIds gets its own IwTArray built from the face
                                        // ids before they go to the mesh delete.
                                        selectedIds = new IwTArray<int>(selectedFaces);

                                        m_deleteMeshCmd = new IwDeleteTopologyMO(selectedFaces);
                                        m_deleteMeshCmd.ExecuteCommand(MeshExec.Mesh);
                                        executionResult.NewSelection = new MeshFaceSelection(MeshExec);
                                        return executionResult;

                                    }
                                }
                                else
                                {

                                    // Each sketch branch records ids for undo, runs one sketch
                                    // delete on sexec.Sketch and clears its selection in place.
                                    SketchExecutive sexec = (AbsExec as SketchExecutive);
                                    if (sexec != null)
                                    {
                                        // Edge, vertex and face deletes remove selection tags by
                                        // GUID from this command two levels up.
                                        CommandWithParameters parno = sexec.Parent.Parent;

                                        SketchEdgeSelection selectionEdges = (sexec.CurrentSelection as SketchEdgeSelection);
                                        if (selectionEdges != null)
                                        {
                                            if (sexec == null)
                                            {
                                                IwAssert.Fails();
                                            }
                                            IwTArray<IwSketchEdge> selectedEdges = selectionEdges.GetSelectedEdges();
                                            // The GUIDs are read from the edges before the delete
                                            // runs.
                                            IwTArray<Guid> selectedGuids = new IwTArray<Guid>();
                                            foreach (IwSketchEdge edge in selectedEdges)
                                            {
                                                selectedGuids.Add(edge.UniqueGUID);
                                            }

                                            selectedIds = selectionEdges.GetSelectedIds();
                                            m_deleteSketchCmd = new IwDeleteTopologySKO(selectedEdges);
                                            m_deleteSketchCmd.ExecuteCommand(sexec.Sketch);
                                            selectionEdges.Clear();

                                            // Tags of the deleted edges are removed only after the
                                            // sketch delete has run.
                                            parno.RemoveSelTagsOfGuids(selectedGuids);

                                            return executionResult;

                                        }
                                        else
                                        {
                                            SketchVertexSelection selectionVertices = (sexec.CurrentSelection as SketchVertexSelection);
                                            if (selectionVertices != null)
                                            {
                                                if (sexec == null)
                                                {
                                                    IwAssert.Fails();
                                                }
                                                IwTArray<IwSketchVertex> selectedVertices = selectionVertices.GetSelectedVertices();
                                                IwTArray<Guid> selectedGuids = new IwTArray<Guid>();
                                                foreach (var vertex in selectedVertices)
                                                {
                                                    selectedGuids.Add(vertex.UniqueGUID);
                                                }

                                                selectedIds = selectionVertices.GetSelectedIds();
                                                m_deleteSketchCmd = new IwDeleteTopologySKO(selectedVertices);
                                                m_deleteSketchCmd.ExecuteCommand(sexec.Sketch);
                                                selectionVertices.Clear();
                                                parno.RemoveSelTagsOfGuids(selectedGuids);

                                                return executionResult;

                                            }
                                            else
                                            {
                                                SketchFaceSelection selectionFaces = (sexec.CurrentSelection as SketchFaceSelection);
                                                if (selectionFaces != null)
                                                {
                                                    if (sexec == null)
                                                    {
                                                        IwAssert.Fails();
                                                    }
                                                    IwTArray<IwSketchFace> selectedFaces = selectionFaces.GetSelectedFaces();

                                                    IwTArray<Guid> selectedGuids = new IwTArray<Guid>();
                                                    foreach (IwSketchFace face in selectedFaces)
                                                    {
                                                        selectedGuids.Add(face.UniqueGUID);
                                                    }


                                                    selectedIds = selectionFaces.GetSelectedIds();
                                                    m_deleteSketchCmd = new IwDeleteTopologySKO(selectedFaces);
                                                    m_deleteSketchCmd.ExecuteCommand(sexec.Sketch);
                                                    selectionFaces.Clear();
                                                    parno.RemoveSelTagsOfGuids(selectedGuids);
                                                    return executionResult;
                                                }
                                                else
                                                {
                                                    // Constraint, dimension and primitive deletes remove
                                                    // no selection tags from parno.
                                                    SketchConstraintSelection selectionConstraints = (sexec.CurrentSelection as SketchConstraintSelection);
                                                    if (selectionConstraints != null)
                                                    {
                                                        if (sexec == null)
                                                        {
                                                            IwAssert.Fails();
                                                        }
                                                        IwTArray<IwSketchConstraint> selectedConstraints = selectionConstraints.GetSelectedConstraints();
                                                        selectedIds = selectionConstraints.GetSelectedIds();
                                                        m_deleteSketchCmd = new IwDeleteTopologySKO(selectedConstraints);
                                                        m_deleteSketchCmd.ExecuteCommand(sexec.Sketch);
                                                        selectionConstraints.Clear();
                                                        return executionResult;
                                                    }
                                                    else
                                                    {
                                                        SketchDimensionSelection selectionDimensions = (sexec.CurrentSelection as SketchDimensionSelection);
                                                        if (selectionDimensions != null)
                                                        {
                                                            if (sexec == null)
                                                            {
                                                                IwAssert.Fails();
                                                            }
                                                            IwTArray<IwSketchDimension> selectedDimensions = selectionDimensions.GetSelectedDimensions();
                                                            selectedIds = selectionDimensions.GetSelectedIds();
                                                            m_deleteSketchCmd = new IwDeleteTopologySKO(selectedDimensions);
                                                            m_deleteSketchCmd.ExecuteCommand(sexec.Sketch);
                                                            selectionDimensions.Clear();
                                                            return executionResult;
                                                        }
                                                        else
                                                        {
                                                            SketchPrimitiveSelection selectionPrimitives = (sexec.CurrentSelection as SketchPrimitiveSelection);
                                                            if (selectionPrimitives != null)
                                                            {
                                                                if (sexec == null)
                                                                {
                                                                    IwAssert.Fails();
                                                                }
                                                                IwTArray<IwSketchPrimitive> selectedPrimitives = selectionPrimitives.GetSelectedPrimitives();
                                                                selectedIds = selectionPrimitives.GetSelectedIds();
                                                                m_deleteSketchCmd = new IwDeleteTopologySKO(selectedPrimitives);
                                                                m_deleteSketchCmd.ExecuteCommand(sexec.Sketch);
                                                                selectionPrimitives.Clear();
                                                                return executionResult;
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Reached when no selection type matched, or when a MeshExecutive held another kind of
            // selection. No operation field is set in that case.
            return executionResult;
        }

        /// <summary>
        /// Undo checks the executives in a fixed order: SubD, then brep, then mesh, then sketch. It
        /// undoes only the first one that has a recorded command.
        /// </summary>
        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            // The mesh delete is undone before the ids are added back to the selection, so the ids
            // refer to restored items.
            if (SubDExec != null && m_deleteModCmd != null)
            {
                m_deleteModCmd.Undo(SubDExec.ControlMesh);

                this.selectedIds.SetDataSize(this.selectedIds.Size);
                AbsExec.CurrentSelection.AddIDArray(this.selectedIds.DataArray);
                if (m_savedBrepTweakTable != null)
                {
                    // Each saved table replaces the executive's table and the field is then set to
                    // null, so a later undo of the same command does not assign it again.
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
                // Every branch returns the same Topology and Geometry flags, whatever was undone.
                return (GeomOperationTypes.Topology | GeomOperationTypes.Geometry | GeomOperationTypes.Geometry | GeomOperationTypes.Geometry);
            }
            else if (BrepExec != null && m_deleteNurbsCmd != null)
            {
                // The NURBS undo hands back a brep through the out parameter, and that brep
                // replaces the executive's brep.
                IwBrep undonebrep;
                m_deleteNurbsCmd.Undo(out undonebrep);
                BrepExec.Brep = undonebrep;
                return (GeomOperationTypes.Topology | GeomOperationTypes.Geometry | GeomOperationTypes.Geometry | GeomOperationTypes.Geometry);
            }
            else if (MeshExec != null && m_deleteMeshCmd != null)
            {
                // The mesh operation gives the mesh back from the snapshot it took before the delete.
                m_deleteMeshCmd.Undo(MeshExec.Mesh);
                return (GeomOperationTypes.Topology | GeomOperationTypes.Geometry | GeomOperationTypes.Geometry | GeomOperationTypes.Geometry);
            }
            else
            {
                // The sketch undo is reached only when none of the other three executives had a
                // stored command.
                SketchExecutive sexec = (AbsExec as SketchExecutive);
                if (sexec != null && m_deleteSketchCmd != null)
                {
                    m_deleteSketchCmd.Undo(sexec.Sketch);
                    // The deleted items are selected again, as for a SubD, so a redo deletes them again.
                    this.selectedIds.SetDataSize(this.selectedIds.Size);
                    AbsExec.CurrentSelection.AddIDArray(this.selectedIds.DataArray);
                    return (GeomOperationTypes.Topology | GeomOperationTypes.Geometry | GeomOperationTypes.Geometry | GeomOperationTypes.Geometry);
                }
            }
            // Also reached when no command was stored, for example after an execute that matched
            // no selection.
            return (GeomOperationTypes.Topology | GeomOperationTypes.Geometry | GeomOperationTypes.Geometry | GeomOperationTypes.Geometry);
        }
        #endregion

        #region Private References

        /// <summary>
        /// Numbers 1 to 8 identify these fields in the persisted contract of this command.
        /// </summary>
        [PersistedField(1)]
        private IwDeleteTopologyPMO m_deleteModCmd;
        [PersistedField(2)]
        private IwDeleteTopologyNMO m_deleteNurbsCmd;
        [PersistedField(3)]
        private IwDeleteTopologySKO m_deleteSketchCmd;
        /// <summary>
        /// Holds the ids of the items that were selected. Undo adds them back to the current
        /// selection in the SubD and sketch cases.
        /// </summary>
        [PersistedField(4)]
        private IwTArray<int> selectedIds;
        [PersistedField(5)]
        private IwDeleteTopologyMO m_deleteMeshCmd;
        /// <summary>
        /// The three saved tweak tables are null when a table was missing or empty at execute time,
        /// or after undo has put them back.
        /// </summary>
        [PersistedField(6)]
        private IwSubdivisionTweaker m_savedLODTweakTable;
        [PersistedField(7)]
        private IwSubdivisionTweaker m_savedBrepTweakTable;
        [PersistedField(8)]
        private IwSubdivisionTweaker m_savedRefMeshTweakTable;
        #endregion


        #region Undo Redo
        /// <summary>
        /// Forwards to the static name.
        /// </summary>
        public override string GetTypeName()
        {
            return GetCommandName();
        }


        public override Uri GetURI()
        {
            return GetURI32Resource();
        }


        public override string GetName()
        {
            return "Delete";
        }
        #endregion

    }

    /// <summary>
    /// Adds the faces of a given poly brep into the SubD control mesh, then runs a topology delete
    /// on that brep's faces in the same control mesh.
    /// </summary>
    [PersistedContract("psiw.subcommands.topoinsertcmd", 1)]
    [Serializable]
    public class TopoInsertCmd : AbstractSubObjectCommand
    {
        /// <summary>
        /// The 24 and 32 icon lookups of this command return the same address.
        /// </summary>
        public static string GetCommandName()
        {
            return "Insert Object";
        }


        public static string GetToolTip()
        {
            return "Inserts an object into the current object.";
        }


        public static Uri GetURI24Resource()
        {
            return new Uri("avares://PowerSurfacingStudio/Resources/SubD/insert_32.png");
        }


        public static Uri GetURI32Resource()
        {
            return new Uri("avares://PowerSurfacingStudio/Resources/SubD/insert_32.png");
        }


        #region Constructors

        /// <summary>
        /// Leaves m_polyBrepToBeInserted null; the two-argument form is the one that gives execute
        /// a brep to insert.
        /// </summary>
        public TopoInsertCmd(AbstractExecutive executive) : base(executive)
        { }


        /// <summary>
        /// The command takes ownership of the passed brep, because Dispose disposes it.
        /// </summary>
        public TopoInsertCmd(AbstractExecutive executive, IwPolyBrep polyBrepToBeInserted)
            : base(executive)
        {
            m_polyBrepToBeInserted = polyBrepToBeInserted;
        }
        #endregion

        #region Methods

        /// <summary>
        /// Disposes the insert and delete operations and the brep given to the constructor, so no
        /// caller may use that brep once this command is disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!(IsDisposed))
            {
                if (disposing)
                {
                    if (m_insertModCmd != null)
                    {
                        m_insertModCmd.Dispose();
                    }
                    if (m_polyBrepToBeInserted != null)
                    {
                        m_polyBrepToBeInserted.Dispose();
                    }
                    if (m_deleteModCmd != null)
                    {
                        m_deleteModCmd.Dispose();
                    }
                }

                base.Dispose(disposing);
            }
        }
        #endregion

        #region Protected Members

        /// <summary>
        /// The order matters: the insert runs first, then the face selection is cleared, then the
        /// delete runs on the faces that GetPolyFaces returns for the inserted brep.
        /// </summary>
        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            SubDExec.Invalidate(ValidationTypes.None);
            SubDExec.Invalidate(ValidationTypes.None);

            GeomCommandExecutionResult executionResult = new GeomCommandExecutionResult(GeomOperationTypes.All);
            PolyFaceSelection polyFaceSelection = (AbsExec.CurrentSelection as PolyFaceSelection);
            IwTArray<IwPolyFace> selectedFaces = new IwTArray<IwPolyFace>();
            if (polyFaceSelection != null)
            {
                if (SubDExec == null)
                {
                    IwAssert.Fails();
                }
                selectedFaces = polyFaceSelection.GetSelectedFaces();
            }

            // Both operations run on this.SubDExec.ControlMesh and are kept for undo.
            m_insertModCmd = new IwInsertFacesPMO(m_polyBrepToBeInserted);
            m_insertModCmd.ExecuteCommand(this.SubDExec.ControlMesh);

            if (polyFaceSelection != null)
            {
                polyFaceSelection.Clear();
            }

            m_deleteModCmd = new IwDeleteTopologyPMO(m_polyBrepToBeInserted.GetPolyFaces());
            m_deleteModCmd.ExecuteCommand(this.SubDExec.ControlMesh);

            return executionResult;
        }

        /// <summary>
        /// The delete is undone first, then the insert.
        /// </summary>
        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            // Steps run in reverse order: the delete is undone before the insert. Each step is
            // skipped when its operation was never created. Without a SubD executive nothing is
            // undone, but the flags are still returned.
            if (SubDExec != null)
            {
                if (m_deleteModCmd != null)
                {
                    m_deleteModCmd.Undo(SubDExec.ControlMesh);
                }
                if (m_insertModCmd != null)
                {
                    m_insertModCmd.Undo(SubDExec.ControlMesh);
                }
            }
            return (GeomOperationTypes.Topology | GeomOperationTypes.Geometry | GeomOperationTypes.Geometry | GeomOperationTypes.Geometry);
        }

        #endregion


        #region Private References

        /// <summary>
        /// These fields are marked NonSerialized and carry no PersistedField number, so standard
        /// serialization skips them.
        /// </summary>
        [NonSerialized]
        private IwInsertFacesPMO m_insertModCmd;
        [NonSerialized]
        private IwPolyBrep m_polyBrepToBeInserted;
        [NonSerialized]
        private IwDeleteTopologyPMO m_deleteModCmd;

        #endregion


        #region Undo Redo
        public override string GetTypeName()
        {
            return GetCommandName();
        }


        public override Uri GetURI()
        {
            return GetURI32Resource();
        }


        public override string GetName()
        {
            return "Insert Object";
        }
        #endregion

    }

    /// <summary>
    /// Copies the selected SubD faces into a new brep, reported through NewObjectsCreated, and
    /// removes them from the control mesh only when DeleteFaces is true.
    /// </summary>
    [PersistedContract("psiw.subcommands.topoextractcmd", 1)]
    [Serializable]
    public class TopoExtractCmd : AbstractSubObjectCommand
    {
        /// <summary>
        /// Persisted under number 4, after the three command fields. When set, execute deletes the
        /// copied faces from the control mesh.
        /// </summary>
        [field: PersistedField(4)]
        public bool DeleteFaces { get; set; }


        /// <summary>
        /// GetCommandName and GetName both return Detach for this extract command.
        /// </summary>
        public static string GetCommandName()
        {
            return "Detach";
        }


        public static string GetToolTip()
        {
            return "Extracts the selected faces from the object and puts them into a new object.";
        }


        public static Uri GetURI24Resource()
        {
            return new Uri("avares://PowerSurfacingStudio/Resources/SubD/S_Extract_32.png");
        }


        public static Uri GetURI32Resource()
        {
            return new Uri("avares://PowerSurfacingStudio/Resources/SubD/S_Extract_32.png");
        }


        #region Constructors

        public TopoExtractCmd(AbstractExecutive executive) : base(executive)
        { }
        #endregion

        #region Methods

        /// <summary>
        /// Each stored operation is disposed at most once, because the IsDisposed guard stops a
        /// second pass.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!(IsDisposed))
            {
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
                    if (m_extractModCmd != null)
                    {
                        m_extractModCmd.Dispose();
                    }
                }

                base.Dispose(disposing);
            }
        }


        /// <summary>
        /// Without a PolyFaceSelection no operation runs, and the result is returned with
        /// GeomOperationTypes.All.
        /// </summary>
        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            SubDExec.Invalidate(ValidationTypes.None);
            SubDExec.Invalidate(ValidationTypes.None);

            GeomCommandExecutionResult executionResult = new GeomCommandExecutionResult(GeomOperationTypes.All);

            PolyFaceSelection polyFaceSelection = (AbsExec.CurrentSelection as PolyFaceSelection);
            if (polyFaceSelection != null)
            {
                if (SubDExec == null)
                {
                    IwAssert.Fails();
                }
                // The same selectedFaces array feeds both the extract and the delete, so the
                // delete removes the faces that were copied.
                IwTArray<IwPolyFace> selectedFaces = polyFaceSelection.GetSelectedFaces();
                m_extractModCmd = new IwExtractFacesPMO(selectedFaces);
                m_extractModCmd.ExecuteCommand(SubDExec.ControlMesh);
                // NewCopyBrep is read after ExecuteCommand, once the extract has run.
                executionResult.NewObjectsCreated.Add(m_extractModCmd.NewCopyBrep);

                if (DeleteFaces)
                {
                    m_deleteModCmd = new IwDeleteTopologyPMO(selectedFaces);
                    m_deleteModCmd.ExecuteCommand(SubDExec.ControlMesh);
                }

                // The selection is cleared whether or not the faces were deleted.
                polyFaceSelection.Clear();

                return (executionResult);
            }
            else
            {
                return executionResult;
            }


        }

        /// <summary>
        /// Undo acts only on the delete commands, so it gives back the faces deleted with
        /// DeleteFaces; the extracted copy is not removed here.
        /// </summary>
        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            // Both checks run, not one or the other. When DeleteFaces was false, m_deleteModCmd is
            // null, and undo leaves the control mesh unchanged.
            if (SubDExec != null)
            {
                if (m_deleteModCmd != null)
                {
                    m_deleteModCmd.Undo(SubDExec.ControlMesh);
                }
            }
            if (BrepExec != null)
            {
                if (m_deleteNurbsCmd != null)
                {
                    IwBrep undonebrep;
                    m_deleteNurbsCmd.Undo(out undonebrep);
                    BrepExec.Brep = undonebrep;
                }
            }
            return (GeomOperationTypes.Topology | GeomOperationTypes.Geometry | GeomOperationTypes.Geometry | GeomOperationTypes.Geometry);
        }

        #endregion


        #region Private References

        /// <summary>
        /// Numbers 1 to 3 are the operation fields. The extract operation is kept so Dispose can
        /// release it, since undo does not call it.
        /// </summary>
        [PersistedField(1)]
        private IwDeleteTopologyPMO m_deleteModCmd;
        [PersistedField(2)]
        private IwDeleteTopologyNMO m_deleteNurbsCmd;
        [PersistedField(3)]
        private IwExtractFacesPMO m_extractModCmd;
        #endregion


        #region Undo Redo
        public override string GetTypeName()
        {
            return GetCommandName();
        }


        public override Uri GetURI()
        {
            return GetURI32Resource();
        }


        public override string GetName()
        {
            return "Detach";
        }
        #endregion

    }

    /// <summary>
    /// Smooths the selected SubD faces group by group, passing reference geometry to the operation
    /// only when the executive is constrained. It works on a SubDExecutive and expects a
    /// PolyFaceSelection.
    /// </summary>
    [PersistedContract("psiw.subcommands.toposmoothcmd", 1)]
    [Serializable]
    public class TopoSmoothCmd : SubDCommand
    {
        #region Constructors
        /// <summary>
        /// Unlike the other three commands, this constructor takes a SubDExecutive directly.
        /// </summary>
        public TopoSmoothCmd(SubDExecutive executive)
            : base(executive)
        { }
        #endregion

        #region Methods

        protected override void Dispose(bool disposing)
        {
            if (!(IsDisposed))
            {
                if (disposing)
                {
                    if (m_smoothCMD != null)
                    {
                        m_smoothCMD.Dispose();
                    }
                }

                base.Dispose(disposing);
            }
        }
        #endregion

        #region Protected Members

        /// <summary>
        /// Faces are split by EdgeGrouping into groups joined along edges, so two separate patches
        /// become two groups.
        /// </summary>
        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            this.SubDExec.Invalidate(ValidationTypes.None);
            this.SubDExec.Invalidate(ValidationTypes.None);

            PolyFaceSelection polyFaceSelection = (SubDExec.CurrentSelection as PolyFaceSelection);
            IwAssert.NotNull(polyFaceSelection);

            IwTArray<IwPolyFace> selectedFaces = polyFaceSelection.GetSelectedFaces();
            IwTGroups<IwPolyFace> faceGroups = new IwTGroups<IwPolyFace>();
            IwPolyModelerFunctions.GetAdjacentFaceGroups(selectedFaces, IwPolyFaceGroupingType.EdgeGrouping, faceGroups);

            IwReferenceGeometryContainer refGeoContainer = SubDExec.ReferenceGeometry;
            // When the executive has no reference geometry, a container is built from a surface
            // created from the selection, with a distance tolerance of 1e-6.
            if (refGeoContainer == null)
            {
                // Create based on selected faces.
                IwSurface referenceSurface = SubDExec.CreateReferenceSurfaceFromSelection(0);
                if (referenceSurface != null)
                {
                    double distanceTolerance = 1.0e-6;
                    refGeoContainer = new IwSurfaceReferenceGeometryContainer(referenceSurface, distanceTolerance);
                }
            }
            // Returns NoChange when neither the executive nor the selection yields reference
            // geometry. This also happens for an unconstrained smooth, which would pass null
            // anyway.
            if (refGeoContainer == null)
            {
                return (GeomCommandExecutionResult.NoChange);
            }

            // The container is passed only when the executive is constrained to reference geometry
            // or has a constraint brep. With neither set, the container found above goes unused.
            if (this.SubDExec.IsConstrainedToReferenceGeometry || this.SubDExec.ConstraintBrep != null)
            {
                m_smoothCMD = new IwSmoothFacesPMO(faceGroups, refGeoContainer);
            }
            else
            {
                m_smoothCMD = new IwSmoothFacesPMO(faceGroups, null);
            }

            m_smoothCMD.ExecuteCommand(this.SubDExec.ControlMesh);
            // The returned flags add SelectionChange to Topology and Geometry.
            return (new GeomCommandExecutionResult(GeomOperationTypes.Topology | GeomOperationTypes.Geometry | GeomOperationTypes.Geometry | GeomOperationTypes.Geometry | GeomOperationTypes.SelectionChange));
        }

        /// <summary>
        /// Undo needs m_smoothCMD from an execute that ran to the end; the NoChange return leaves
        /// it unset.
        /// </summary>
        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            m_smoothCMD.Undo(SubDExec.ControlMesh);
            return (GeomOperationTypes.Topology | GeomOperationTypes.Geometry | GeomOperationTypes.Geometry | GeomOperationTypes.Geometry);
        }

        #endregion

        #region Undo Redo
        public override string GetName()
        {
            return "Smooth";
        }
        #endregion


        #region Private References

        /// <summary>
        /// The smooth operation, persisted under number 1, is the only state that undo uses.
        /// </summary>
        [PersistedField(1)]
        private IwSmoothFacesPMO m_smoothCMD;
        #endregion

    }
}

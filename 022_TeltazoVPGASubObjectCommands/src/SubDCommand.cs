/*
 * Runs a Sub-D command and checks its result, and manages undo of tweak-table edits for Sub-D
 * commands. Execute creates change loggers on the current control mesh and runs ExecuteInternal.
 * It then validates the resulting mesh, switches the UI sub-object type and records an embedded
 * selection command. It repairs unique IDs if needed, and deletes the loggers when the control
 * mesh is still the same object. SetupTweakUndo runs tweak-table edit commands and keeps them in
 * three fields; UndoTweakTableEdits reverts and releases them, and Dispose releases any still
 * held. WriteScriptStart and WriteScriptEnd emit script text that restores display state, builds
 * the command, sends it and forces a full update.
 */
using System;
using System.Linq;
using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Geometry;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.System;
using Teltazo.VPGAGraphManager;

namespace Teltazo.VPGASubObjectCommands
    {
    /// <summary>
    /// A command that does modifications to a Sub-D object
    /// </summary>
    [Serializable]
    [System.CLSCompliant(true)]
    public abstract class SubDCommand : AbstractSubObjectCommand
        {
        /// <summary>
        /// Tells us if the command was smart constrained by the user.
        /// </summary>
        protected bool smartConstrain;

        /// <summary>
        /// Tweak-table edit commands created by SetupTweakUndo, one per tweak table (brep
        /// constraint, level of detail, reference mesh). Null means no edit is pending for that
        /// table. UndoTweakTableEdits or Dispose releases them.
        /// </summary>
        protected BrepTweakTableEditCmd m_brepTweakTableUndo;
        protected LevelOfDetailEditCmd m_lodTweakTableUndo;
        protected RefMeshTweakTableEditCmd m_refMeshTweakTableUndo;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="executive">The executive to apply the command too</param>
        public SubDCommand(AbstractExecutive executive)
            : base(executive)
            {
            }

        /// <summary>
        /// Replaces the base Execute without calling it. It adds mesh validation, unique-ID repair
        /// and logger handling. Unlike the base version, it does not copy
        /// CmdResult.NewObjectsCreated into NewObjects.
        /// </summary>
        internal override GeomOperationTypes Execute()
            {
            GeomOperationTypes subDResult;
            IwPolyBrep oldCM = null;

            // When the executive is not a SubDExecutive, oldCM stays null and the logger cleanup
            // at the end is skipped.
            if (SubDExec != null)
                {
                oldCM = SubDExec.ControlMesh;
                // Loggers are created before ExecuteInternal runs, so changes made while it
                // executes go to this mesh's loggers. They are deleted at the end only if the mesh
                // was not replaced.
                oldCM.CreateLoggers();
                }

            GeomCommandExecutionResult CmdResult;
            try
                {
                CmdResult = ExecuteInternal();

                // Check to make sure that everything still works out fine at the end
                if ((CmdResult.OperationTypes != GeomOperationTypes.None) &&
                    (CmdResult.OperationTypes != GeomOperationTypes.SelectionChange) &&
                    (CmdResult.OperationTypes != GeomOperationTypes.GraphicalChangeOnly) &&
                    (GlobalFramework.UICallback.IsSubDCheckingAfterCommandsEnabled()))
                    {
                    // The validity check runs only for results that change geometry (anything but
                    // None, SelectionChange or GraphicalChangeOnly) and only when the UI enables
                    // Sub-D checking.
                    AbstractTopologySelection illegalSelection;
                    // An invalid result is not rolled back. An error is shown, and any offending
                    // elements replace NewSelection, so the embedded selection command below
                    // selects them.
                    if (!AbsExec.IsValidExecuteResult(out illegalSelection))
                        {
                        GlobalFramework.UICallback.DisplayError("Command Resulted in invalid Sub-D.");
                        if (illegalSelection != null)
                            CmdResult.NewSelection = illegalSelection;
                        }
                    }
                }
            catch (IwException exc)
                {
                // An IwException from ExecuteInternal or from the validity check ends execution
                // with None. Other exception types propagate to the caller.
                System.Diagnostics.Debug.WriteLine(exc.Message);
                return GeomOperationTypes.None;
                }

            // The three type tests are independent. A selection that is none of face, edge or
            // vertex still gets a selection command, but the UI sub-object type is left unchanged.
            if (CmdResult.NewSelection != null)
                {
                if (CmdResult.NewSelection is PolyFaceSelection)
                    GlobalFramework.UICallback.SetSubObjectSelectionType(SubObjectType.Face);

                if (CmdResult.NewSelection is PolyEdgeSelection)
                    GlobalFramework.UICallback.SetSubObjectSelectionType(SubObjectType.Edge);

                if (CmdResult.NewSelection is PolyVertexSelection)
                    GlobalFramework.UICallback.SetSubObjectSelectionType(SubObjectType.Vertex);

                // Built with SubDExec rather than AbsExec as in the base class, so for a non-Sub-D
                // executive the selection command receives null.
                m_embeddedSelectionCommand = new SelectionCmd(this.SubDExec, CmdResult.NewSelection);
                m_embeddedSelectionCommand.Execute();
                }

            subDResult = CmdResult.OperationTypes;

            if (SubDExec != null && SubDExec.ControlMesh != null)
                {
                // This will fix topological cheats introduced by users (via UI, scripting, or whatever), by our
                // command creation functions. It should NOT be neccesary in any other case.
                if (!SubDExec.ControlMesh.HasValidUniqueIDS())
                    {
                    // Broken unique IDs are cleared and regenerated. The command's own operation
                    // types are then replaced by ForceFullUpdate so the whole view refreshes.
                    GlobalFramework.UICallback.DisplayMessage("Invalid UniqueID created by this command.  Attempting to fix the problem.",
                       "Invalid UniqueID created by this command. Attempting to fix the issue.");
                    SubDExec.ControlMesh.IDMappersClear();
                    SubDExec.ControlMesh.IDMappersGenerateUniqueIDs();
                    subDResult = GeomOperationTypes.ForceFullUpdate;
                    }
            
                if (oldCM != null)
                    {
                    // If ExecuteInternal swapped in a new control mesh, this returns early and
                    // leaves the old mesh's loggers in place.
                    if(SubDExec.ControlMesh != oldCM)
                        {
                        //Actually, this will not cause and issue for us just not delete it's loggers
                        return subDResult;
                        }
                    oldCM.DeleteLoggers();
                    }
                }

            return subDResult;
            }

        /// <summary>
        /// Disposes and nulls the three tweak-table commands first. The base Dispose then releases
        /// the embedded selection command and the object arrays, and the disposed flag keeps this
        /// to a single pass.
        /// </summary>
        protected override void Dispose(bool disposing)
            {
            if(!disposed)
                {
                if(disposing)
                    {
                    if (m_brepTweakTableUndo != null)
                        {
                        m_brepTweakTableUndo.Dispose();
                        m_brepTweakTableUndo = null;
                        }
                    if (m_lodTweakTableUndo != null)
                        {
                        m_lodTweakTableUndo.Dispose();
                        m_lodTweakTableUndo = null;
                        }
                    if (m_refMeshTweakTableUndo != null)
                        {
                        m_refMeshTweakTableUndo.Dispose();
                        m_refMeshTweakTableUndo = null;
                        }
                    }
                base.Dispose(disposing);
                }
            }

        /// <summary>
        /// Display state is written before the command so a replayed script runs at the same
        /// subdivision level, display mode and hide flags. For example, level 2, ControlMesh mode
        /// and HideFaces false produce "subd.SubdivisionLevel = 2;  subd.DisplayMode =
        /// DisplayMode.ControlMesh; subd.HideFaces = false; ...". Any display type other than
        /// ControlMesh or SubDCage is written as SubDMesh.
        /// </summary>
        public override void WriteScriptStart(ScriptBuilder sb)
            {
            sb.AppendLine("VPGASubDObject subd =  Global.CurrentEditingObject as VPGASubDObject;");
            if (this.DisplayStateDuringCommand != null)
                {
                string displayMode = null;
                if (this.DisplayStateDuringCommand.DisplayType == InternalDisplayMode.ControlMesh)
                    {
                    displayMode = " subd.DisplayMode = DisplayMode.ControlMesh;";
                    }
                else if (this.DisplayStateDuringCommand.DisplayType == InternalDisplayMode.SubDCage)
                    {
                    displayMode = " subd.DisplayMode = DisplayMode.SubDCage;";
                    }
                else
                    {
                    displayMode = " subd.DisplayMode = DisplayMode.SubDMesh;";
                    }

                sb.AppendFormat("subd.SubdivisionLevel = {0}; {1} subd.HideFaces = {2}; subd.HideEdges = {3}; subd.HideVertices = {4};",
                                this.DisplayStateDuringCommand.SubdivisionLevel,
                                displayMode,
                                this.DisplayStateDuringCommand.HideFaces.ToString().ToLower(),
                                this.DisplayStateDuringCommand.HideEdges.ToString().ToLower(),
                                this.DisplayStateDuringCommand.HideVertices.ToString().ToLower());
                }
            // The script variables subd and newCommand are named here and used by
            // WriteCommandParametersToScript and WriteScriptEnd. No absGeom variable is declared,
            // unlike in the base WriteScriptStart.
            sb.AppendFormat("{0} newCommand = new {1}(subd.SubDExec);", this.GetType(), this.GetType());
            WriteCommandParametersToScript(sb);
            }

        /// <summary>
        /// Uses the subd variable declared by this class's WriteScriptStart instead of declaring it
        /// again, so the two overrides must be used together.
        /// </summary>
        public override void WriteScriptEnd(ScriptBuilder sb)
            {
            sb.AppendLine("newCommand.Send();");
            sb.AppendLine("subd.SubDModelViewManager.MeshModificationTypesSinceLastUpdate |= GeomOperationTypes.ForceFullUpdate;");
            sb.AppendLine("subd.Invalidate(ValidationTypes.All);");
            }

        /// <summary>
        /// Taken as a pre-step in some sub-classes, it's important that we can repeat the results of commands
        /// on tweaked objects, so we clear the tweaks before executing something that would make the tweaks illegal.  This is done
        /// in several places, so worth factoring to send to a function.
        /// </summary>
        /// <param name="optObjectsToClearTweaks">Selection if objects to clear tweak tables based on.  Pass in null if we want to clear everything.</param>
        protected void SetupTweakUndo<TYPE>(IwTArray<TYPE> optObjectsToClearTweaks)
            where TYPE : IIdentifiable
            {
            /* clear the tweaks on our objects */
            if (optObjectsToClearTweaks != null)
                {
                // Requires SubDExec to be non-null. For each non-empty tweaker, a copy is made and
                // the given objects' tweaks are cleared from it. An edit command installing the
                // copy is created only if the count changed; for example, 5 brep tweaks with 2
                // cleared leaves 3, so a command is stored.
                IwTArray<IIdentifiable> objects = new IwTArray<IIdentifiable>();
                // Copies the typed items into an IIdentifiable array, the form
                // ClearTweaksOfObjects is given.
                objects.Append(optObjectsToClearTweaks);

                IwSubdivisionTweaker tweaker;
                if (SubDExec.BrepConstraintTweaker != null && SubDExec.BrepConstraintTweaker.Count > 0)
                    {
                    tweaker = new IwSubdivisionTweakerVersion2(SubDExec.BrepConstraintTweaker);
                    tweaker.ClearTweaksOfObjects(objects);
                    if (tweaker.Count != SubDExec.BrepConstraintTweaker.Count)
                        {
                        // A command left from an earlier call that was never undone trips the
                        // assert.
                        if (m_brepTweakTableUndo != null)
                            {
                            IwAssert.Fails();
                            }

                        m_brepTweakTableUndo = new BrepTweakTableEditCmd(SubDExec);
                        m_brepTweakTableUndo.NewBrepTweakTable = tweaker;
                        m_brepTweakTableUndo.PublicExecuteInternal();
                        }
                    }
                if (SubDExec.LevelOfDetailTweaker != null && SubDExec.LevelOfDetailTweaker.Count > 0)
                    {
                    tweaker = new IwSubdivisionTweakerVersion2(SubDExec.LevelOfDetailTweaker);
                    tweaker.ClearTweaksOfObjects(objects);
                    if (tweaker.Count != SubDExec.LevelOfDetailTweaker.Count)
                        {
                        if (m_lodTweakTableUndo != null)
                            {
                            IwAssert.Fails();
                            }

                        m_lodTweakTableUndo = new LevelOfDetailEditCmd(SubDExec);
                        m_lodTweakTableUndo.NewLODTweakTable = tweaker;
                        m_lodTweakTableUndo.PublicExecuteInternal();
                        }
                    }

                if (SubDExec.RefMeshConstraintTweaker != null && SubDExec.RefMeshConstraintTweaker.Count > 0)
                    {
                    tweaker = new IwSubdivisionTweakerVersion2(SubDExec.RefMeshConstraintTweaker);
                    tweaker.ClearTweaksOfObjects(objects);
                    if (tweaker.Count != SubDExec.RefMeshConstraintTweaker.Count)
                        {
                        if (m_refMeshTweakTableUndo != null)
                            {
                            IwAssert.Fails();
                            }

                        m_refMeshTweakTableUndo = new RefMeshTweakTableEditCmd(SubDExec);
                        m_refMeshTweakTableUndo.NewRefMeshTweakTable = tweaker;
                        m_refMeshTweakTableUndo.PublicExecuteInternal();
                        }
                    }
                }
            else
                {
                // With no selection, all three fields are always assigned. A non-empty tweaker
                // gets a command installing a new copy of it, so UndoTweakTableEdits later reverts
                // every table.
                IwSubdivisionTweaker tweaker;
                if (SubDExec.BrepConstraintTweaker != null && SubDExec.BrepConstraintTweaker.Count > 0)
                    {
                    tweaker = new IwSubdivisionTweakerVersion2(SubDExec.BrepConstraintTweaker);

                    m_brepTweakTableUndo = new BrepTweakTableEditCmd(SubDExec);
                    m_brepTweakTableUndo.NewBrepTweakTable = tweaker;
                    m_brepTweakTableUndo.PublicExecuteInternal();
                    }
                else
                    {
                    // An empty or missing tweaker still gets an edit command, one with a null
                    // table, so this branch sets the field too.
                    m_brepTweakTableUndo = new BrepTweakTableEditCmd(SubDExec);
                    m_brepTweakTableUndo.NewBrepTweakTable = null;
                    m_brepTweakTableUndo.PublicExecuteInternal();
                    }

                if (SubDExec.LevelOfDetailTweaker != null && SubDExec.LevelOfDetailTweaker.Count > 0)
                    {
                    tweaker = new IwSubdivisionTweakerVersion2(SubDExec.LevelOfDetailTweaker);
                    m_lodTweakTableUndo = new LevelOfDetailEditCmd(SubDExec);
                    m_lodTweakTableUndo.NewLODTweakTable = tweaker;
                    m_lodTweakTableUndo.PublicExecuteInternal();
                    }
                else
                    {
                    m_lodTweakTableUndo = new LevelOfDetailEditCmd(SubDExec);
                    m_lodTweakTableUndo.NewLODTweakTable = null;
                    m_lodTweakTableUndo.PublicExecuteInternal();
                    }

                if (SubDExec.RefMeshConstraintTweaker != null && SubDExec.RefMeshConstraintTweaker.Count > 0)
                    {
                    tweaker = new IwSubdivisionTweakerVersion2(SubDExec.RefMeshConstraintTweaker);
                    m_refMeshTweakTableUndo = new RefMeshTweakTableEditCmd(SubDExec);
                    m_refMeshTweakTableUndo.NewRefMeshTweakTable = tweaker;
                    m_refMeshTweakTableUndo.PublicExecuteInternal();
                    }
                else
                    {
                    m_refMeshTweakTableUndo = new RefMeshTweakTableEditCmd(SubDExec);
                    m_refMeshTweakTableUndo.NewRefMeshTweakTable = null;
                    m_refMeshTweakTableUndo.PublicExecuteInternal();
                    }
                }
            }
            /// <summary>
            /// Undo any brep table edits
            /// </summary>
            protected void UndoTweakTableEdits()
            {
            // Each pending edit is undone with MoveBack, disposed and nulled, so a later
            // SetupTweakUndo finds its field empty and Dispose does not release it again. The
            // order is reference mesh, then brep, then level of detail.
            if (m_refMeshTweakTableUndo != null)
                {
                m_refMeshTweakTableUndo.Undo(CommandStack.StackChangeType.MoveBack);
                m_refMeshTweakTableUndo.Dispose();
                m_refMeshTweakTableUndo = null;
                }
            if (m_brepTweakTableUndo != null)
                {
                m_brepTweakTableUndo.Undo(CommandStack.StackChangeType.MoveBack);
                m_brepTweakTableUndo.Dispose();
                m_brepTweakTableUndo = null;
                }
            if (m_lodTweakTableUndo != null)
                {
                m_lodTweakTableUndo.Undo(CommandStack.StackChangeType.MoveBack);
                m_lodTweakTableUndo.Dispose();
                m_lodTweakTableUndo = null;
                }

            }
        }
    }

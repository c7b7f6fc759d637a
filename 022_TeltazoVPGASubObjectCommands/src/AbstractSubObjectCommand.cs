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
    /// Base class for all sub-object commands.  This class should not be inherited from directly,
    /// instead, inherit from either @BrepCommand or @SubDCommand depending on which geometry format the command is for.
    /// These commands are created by the UI/Tool dialog and passed to the associated executive via the @AbstractExecutive.Send
    /// or @AbstractExecutive.SendAndExecute methods.
    /// </summary>
    [Serializable]
    [System.CLSCompliant(true)]
    public abstract class AbstractSubObjectCommand : BaseObject, IIdentifiable
        { 
        /// <summary>
        /// Null is allowed here; AbsExec then falls back to the executive of the object currently
        /// being edited, so the command can be built before an executive is known.
        /// </summary>
        AbstractExecutive m_absExec;

        public IwCamera CameraDuringCommandExecution;
        public DisplayState DisplayStateDuringCommand;
        protected SelectionCmd m_embeddedSelectionCommand;

        /// <summary>
        /// Abstract Copy function.  All sub-object commands will need to clone themselves from this function.
        /// </summary>
        /// <returns>Clone of the current command</returns>
        public abstract AbstractSubObjectCommand Copy();

        /// <summary>
        /// Abstract Execute function.  See remark.
        /// </summary>
        /// <remarks>
        /// Since the @AbstractSubObjectCmd class derives from @Node, it does have a protected virtual function called Execute.  Since 
        /// this class inherits from Node, we can not change the prototype of the base-class function.  This function is basically
        /// the internal version of the execute function.  Implementers of this function are not required to send events to the executive, that
        /// is handled by the @Execute function.
        /// </remarks>
        /// <returns>true - command executed successfully, false - command failed to execute</returns>
        protected abstract GeomCommandExecutionResult ExecuteInternal();

        /// <summary>
        /// Abstract Undo function. See remark.
        /// </summary>
        /// <remarks>
        /// Since the @AbstractSubObjectCmd class derives from @Node, it does have a protected virtual function called Undo.  Since 
        /// this class inherits from Node, we can not change the prototype of the base-class function.  This function is basically
        /// the internal version of the undo function.  Implementers of this function are not required to send events to the executive, that
        /// is handled by the @Undo function.
        /// </remarks>
        /// <param name="change">Parameter to designate a MoveBack or ClearForward undo. See @CommandStack</param>
        /// <returns>true - command was undone, false - command was unable to undo itself</returns>
        protected abstract GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack);

        /// <summary>
        /// Constructor - Sets the @AbstractSubObjectCmd.Executive that this command is for.  All commands must be associated with an executive.
        /// </summary>
        /// <param name="executive">Executive to associate with command</param>
        public AbstractSubObjectCommand(AbstractExecutive executive)
            : base()
            {
            m_absExec = executive;
            }

        /// <summary>
        /// Get/Set the associated executive that this command is for.  This may be NULL during non-editing mode.
        /// </summary>
        public AbstractExecutive AbsExec
            {
            // The fallback is read on every access, so a command with no stored executive follows
            // whichever object is being edited at the time, not the one active when it was
            // created.
            get
                {
                if(m_absExec == null)
                    return GlobalFramework.UICallback.GetEditingObjectExecutive();

                return m_absExec;
                }
            set { m_absExec = value; }
            }

        /// <summary>
        /// Gets the associated executive as a SubDExecutive.  This will be NULL if the underlying executive is NOT an VPGASubDExecutive
        /// (EX: VPGABrepExecutive)
        /// </summary>
        public SubDExecutive SubDExec { get { return (AbsExec as SubDExecutive); } }

        public BrepExecutive BrepExec { get { return (AbsExec as BrepExecutive); } }

        public SketchExecutive SketchExec { get { return (AbsExec as SketchExecutive); } }

        public MeshExecutive MeshExec { get { return (AbsExec as MeshExecutive); } }

        public ImagePlaneExecutive ImagePlaneExec {get{ return (AbsExec as ImagePlaneExecutive);} }

        /// <summary>
        /// Tells us if any new objects were created by this command during execution
        /// </summary>
        public IwTArray<object> NewObjects { get; set; }

        /// <summary>
        ///  Tells us if any new graphical, display-only objects were created during execution
        /// </summary>
        public IwTArray<object> NewGraphicalObjects { get; set; }
        /// <summary>
        /// Null until Execute has produced a selection; undo of that selection is tied to this
        /// command's undo.
        /// </summary>
        public AbstractTopologySelection EmbeddedSelection
            {
            get 
                {
                // Commands whose execution produced no new selection have no embedded selection
                // command, so callers must handle null.
                if (m_embeddedSelectionCommand == null) 
                    return null; 
                else
                    return m_embeddedSelectionCommand.Selection;
                }
            }

        /// <summary>
        /// Dispose operation to dispose of all local resources.
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
            {
            // Guarded by the disposed flag so a second Dispose call does not dispose the owned
            // arrays or the selection command twice.
            if (!disposed)
                {
                if (disposing)
                    {
                    if (m_embeddedSelectionCommand != null)
                        m_embeddedSelectionCommand.Dispose();

                    if (NewGraphicalObjects != null)
                        NewGraphicalObjects.Dispose();
                   
                    if (NewObjects != null)
                        NewObjects.Dispose();

                    // Only the camera reference is dropped; DisplayStateDuringCommand is kept, and
                    // the scripting code in SubDCommand still reads it.
                    CameraDuringCommandExecution = null;
                    }
                base.Dispose(disposing);
                }
            }

        /// <summary>
        /// After creating the command, we need to tell the command to execute and pass to the undo stack if successful.  This
        /// method does that for you.  Once a command is send to the underlying executive, it's memory is managed by the executive.  This
        /// function will be successful ONLY if the @AbstractSubObjectCmd.CommandState is VALID.
        /// </summary>
        /// <returns></returns>
        public GeomOperationTypes Send()
            {
            // With no explicit or fallback executive there is nothing to send to, so the command
            // is never executed and None is reported.
            if (AbsExec == null)
                return GeomOperationTypes.None;

            // The autoback save runs before execution, so the saved file reflects the state before
            // this command changes it.
            GlobalFramework.UICallback.AutobackSaveIfNeeded();

            // After this call the executive manages the command, per the summary above; NewObjects
            // is read afterwards because Execute fills it in during this call.
            var res = AbsExec.SendAndExecute(this);

            // Graphical objects are built only when execution actually created objects; an empty
            // or null list leaves NewGraphicalObjects unchanged.
            if ((NewObjects != null) && (NewObjects.Size > 0))
                NewGraphicalObjects = GlobalLibrary.GlobalCallback.CreateGraphicalObjects(NewObjects);

            return res;
            }

        /// <summary>
        /// Public version of ExecuteInternal, this is primarily added for test harnesses.
        /// </summary>
        public GeomCommandExecutionResult PublicExecuteInternal()
            {
            return ExecuteInternal();
            }

        /// <summary>
        /// Tells us the if the command can merge with the previous command.
        /// </summary>
        /// <returns>True if it can be merged false if it can't.</returns>
        public virtual bool CanMergeWithPreviousCommand(AbstractSubObjectCommand previousCmd)
            {
            // Returning false by default means commands are never merged unless a subclass
            // overrides this together with MergePreviousCommandIntoThisCommand.
            return false;
            }

        /// <summary>
        /// Name of the action that this command is perform for display purposes
        /// For example: CreateVertices, Extrude, and so forth)
        /// </summary>
        /// <returns>Name of the action that this command is perform</returns>
        public virtual string GetName()
            {
            // Defaults to the fully qualified type name, so subclasses should override it to show
            // a readable action name.
            return this.GetType().ToString();
            }

        /// <summary>
        /// Merges the passed in previous command into the command that the function is being called on
        /// by getting the right data from the previous into this command.  Will
        /// only be called if the MergedWithPreviousCommand is true, if called 
        /// outside of that, the results are undefined.
        /// </summary>
        /// <param name="previousCmd">Command to merge into this command</param>
        public virtual void MergePreviousCommandIntoThisCommand(AbstractSubObjectCommand previousCmd)
            {
            //It's an error for this function to be called unless overriden
            IwAssert.Fails();
            }

        /// <summary>
        /// Implementation of the @Node.Execute function
        /// </summary>
        /// <returns>true - command executed successfully, false - command failed to execute</returns>
        internal virtual GeomOperationTypes Execute()
            {
            // Only assigned inside the try; the catch returns early, so the final return never
            // reads it unassigned.
            GeomCommandExecutionResult CmdResult;

            
            try
                {
                CmdResult = ExecuteInternal();

                if (CmdResult.NewSelection != null)
                    {
                    // The selection is wrapped in its own command so Undo can restore the previous
                    // selection together with the geometry.
                    m_embeddedSelectionCommand = new SelectionCmd(this.AbsExec, CmdResult.NewSelection);
                    m_embeddedSelectionCommand.Execute();
                    }

                // The created objects are copied into a new array, so NewObjects does not share
                // storage with the execution result.
                if ((CmdResult.NewObjectsCreated != null) && (CmdResult.NewObjectsCreated.Size > 0))
                    NewObjects = new IwTArray<object>(CmdResult.NewObjectsCreated);
                }
            catch (IwException exc)
                {
                // A library exception is written to debug output only and reported as None, so
                // Send's caller sees a no-op rather than an exception.
                System.Diagnostics.Debug.WriteLine(exc.Message);
                return GeomOperationTypes.None;
                }

            return CmdResult.OperationTypes;
            }

        /// <summary>
        /// Implementation of the @Node.Undo function
        /// </summary>
        /// <param name="change">Parameter to designate a MoveBack or ClearForward undo. See @CommandStack</param>
        /// <returns>true - command was undone, false - command was unable to undo itself</returns>
        internal GeomOperationTypes Undo(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
            {
            // Geometry is undone before the embedded selection, the reverse of Execute, which ran
            // the geometry first and then applied the selection.
            var undoRes = UndoInternal(change);

            // The selection command is undone through UndoInternal directly, so no executive
            // events are sent for it here.
            if (m_embeddedSelectionCommand != null)
                m_embeddedSelectionCommand.UndoInternal(change);

            return undoRes;
            }


        /// <summary>
        /// Public version of UndoInternal.  Needed for test harnesses.
        /// </summary>
        /// <param name="change">StackChangeType to use in Undo.  Defaulted to MoveBack.</param>
        /// <returns>The change type undone.</returns>
        public GeomOperationTypes PublicUndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
            {
            return UndoInternal(change);
            }


        /// <summary>
        /// Property to tell undo/redo whether or not it should reorder the commands when doing it's 8 step undo limit
        /// </summary>
        public virtual bool IsGeometricOnly
            {
            get { return false; }
            }

        /// <summary>
        /// Our undo/redo manager can record script files.  This function allows the undo manger
        /// to collect the Script of the command that is generated.  
        /// </summary>
        /// <param name="sb">String builder to record the command output too</param>
        public virtual void WriteScript(ScriptBuilder sb)
            {
            // Subclasses can override the start or the end on its own; SubDCommand replaces both
            // to declare a subd variable instead of absGeom.
            WriteScriptStart(sb);
            WriteScriptEnd(sb); 
            }

        public virtual void WriteScriptStart(ScriptBuilder sb)
            {
            sb.AppendLine("AbstractGeomObject absGeom =  Global.CurrentEditingObject as AbstractGeomObject;");
            // The same type name appears twice in the generated script, as the declared type and
            // as the constructor, so the script compiles against the concrete command class.
            sb.AppendFormat("{0} newCommand = new {1}(absGeom.AbsExecutive);", this.GetType(), this.GetType());
            WriteCommandParametersToScript(sb);
            }

        public virtual void WriteScriptEnd(ScriptBuilder sb)
            {
            sb.AppendLine("newCommand.Send();");
            // The generated script forces a full rebuild of subdivision objects, because a
            // replayed command has no incremental change record.
            sb.AppendLine("VPGASubDObject subd = absGeom as VPGASubDObject;");

            sb.AppendLine("if (subd != null) {");
            sb.AddIndent();
            sb.AppendLine("subd.SubDModelViewManager.MeshModificationTypesSinceLastUpdate |= GeomOperationTypes.ForceFullUpdate;");
            sb.AppendLine("subd.Invalidate(ValidationTypes.All);");
            sb.RemoveIndent();
            sb.AppendLine("}");
            }

        /// <summary>
        /// This is a handy function that allows the command to record all of it's parmeters that it has as
        /// community resource parameters.  
        /// </summary>
        /// <param name="sb">String builder to record the command output too</param>
        public void WriteCommandParametersToScript(ScriptBuilder sb)
            {
            // GetAllParameters fills paramNames in step with the returned list, so index i names
            // parameter i.
            IwTArray<string> paramNames = new IwTArray<string>();
            IwTArray<Parameter> parameters = GetAllParameters(paramNames);

            for(int i = 0; i < parameters.Size; i++)
                {
                Parameter parm = parameters[i];
                string name = paramNames[i];

                // Ints are formatted with the current culture; doubles are written with the
                // invariant culture so the script reads back as the same C# literal.
                if( parm.Value is int)
                    {
                    sb.AppendFormat("newCommand.{0} = {1};", name, (int)parm.Value);
                    continue;
                    }
                if( parm.Value is double)
                    {
                    sb.AppendFormat("newCommand.{0} = {1};", name, ((double)parm.Value).ToString("R", System.Globalization.CultureInfo.InvariantCulture));
                    continue;
                    }
                if(parm.Value is bool )
                    {
                    sb.AppendFormat("newCommand.{0} = {1};", name, ((bool)parm.Value).ToString().ToLowerInvariant());
                    continue;
                    }
                if(parm.Value is Distance)
                    {
                    Distance d = (Distance)parm.Value;
                    sb.AppendFormat("newCommand.{0} = {1};", name, d.WriteScriptString());
                    continue;
                    }
                if (parm.Value is Angle)
                    {
                    Angle a = (Angle)parm.Value;
                    sb.AppendFormat("newCommand.{0} = {1};", name, a.WriteScriptString());
                    continue;
                    }
                // This matches any enum-typed parameter value.
                if( parm.Value is Enum)
                    {
                    string enumName = parm.Value.GetType().ToString();
                    sb.AppendFormat("newCommand.{0} = {1}.{2};", name, enumName, parm.Value);
                    continue;
                    }
                // Any parameter type not handled above throws, so every scripted command must
                // expose only int, double, bool, Distance, Angle or enum parameters.
                IwAssert.Throw(IwThrowExceptions.NOT_IMPLEMENTED);
                }
            }
        }
    }

using System;
using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Core;
using core = Teltazo.SolidsSharp.Core;

using static Teltazo.SubCommands.CommandStack;

namespace Teltazo.SubCommands {
  /// <summary>
  /// Abstract Command for Sub objects.
  /// </summary>
  [Serializable]
  [core.Persistence.PersistedContract("psiw.subcommands.abstractsubobjectcommand", 1)]
  [CLSCompliant(true)]
  public abstract class AbstractSubObjectCommand : core.CommandWithParameters
  {
    /// <summary>
    /// Not persisted, so a command read back from a save has no executive of its own and AbsExec
    /// falls back to the one currently being edited.
    /// </summary>
    [NonSerialized]
    private AbstractExecutive m_absExec;


    [core.Persistence.PersistedField(1)]
    public Teltazo.SolidsSharp.Brep.IwCamera CameraDuringCommandExecution;
    [core.Persistence.PersistedField(2)]
    public DisplayState DisplayStateDuringCommand;
    [NonSerialized]
    public core.IwTArray<object> NewObjects;
    [NonSerialized]
    public core.IwTArray<object> NewGraphicalObjects;

    [core.Persistence.PersistedField(3)]
    protected SelectionCmd m_embeddedSelectionCommand;

    /// <summary>
    /// Performs the actual work of the command.
    /// </summary>
    /// <returns></returns>
    protected abstract core.GeomCommandExecutionResult ExecuteInternal();

    /// <summary>
    /// Reverts the actual work of the command.
    /// </summary>
    /// <param name="change"></param>
    /// <returns></returns>
    protected abstract core.GeomOperationTypes UndoInternal(StackChangeType change = StackChangeType.MoveBack);

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="executive"></param>
    public AbstractSubObjectCommand(AbstractExecutive executive) : base(null, 0)
    {
      this.m_absExec = executive;
    }

    /// <summary>
    /// Returns the executive given at construction, or, when none was given, the executive of the
    /// object the UI is editing now, which may be null or not an AbstractExecutive.
    /// </summary>
    public AbstractExecutive AbsExec
    {
      get
      {
        if (this.m_absExec != null)
          return this.m_absExec;
        return core.GlobalCore.UICallback.GetEditingObjectExecutive() as AbstractExecutive;
      }
      set
      {
        this.m_absExec = value;
      }
    }

    /// <summary>
    /// The typed accessors below are null when the executive is of another kind, so at most one of
    /// SubD, Brep, Mesh or ImagePlane is non-null for a given command.
    /// </summary>
    public SubDExecutive SubDExec
    {
      get
      {
        return this.AbsExec as SubDExecutive;
      }
    }

    public BrepExecutive BrepExec
    {
      get
      {
        return this.AbsExec as BrepExecutive;
      }
    }

    public MeshExecutive MeshExec
    {
      get
      {
        return this.AbsExec as MeshExecutive;
      }
    }

    public ImagePlaneExecutive ImagePlaneExec
    {
      get
      {
        return this.AbsExec as ImagePlaneExecutive;
      }
    }

    /// <summary>
    /// Copy.
    /// </summary>
    /// <returns></returns>
    public virtual AbstractSubObjectCommand Copy()
    {
      core.IwAssert.Fails();
      return null;
    }

    /// <summary>
    ///  Returns true if this command class has a back pointer constructor.
    /// </summary>
    /// <returns></returns>
    public override bool HasBackPointerConstructor()
    {
      return true;
    }

    /// <summary>
    /// Read an IwSubDCommand from a db.  Used during Save/Load.
    /// </summary>
    /// <param name="exec"></param>
    /// <param name="db"></param>
    /// <param name="relationIndicesDictionary"></param>
    /// <param name="attributeIndexArray"></param>
    /// <returns></returns>
    public static AbstractSubObjectCommand ReadCommandFromDB(AbstractExecutive exec, core.IwDatabaseIO db, object relationIndicesDictionary, core.IwTArray<core.IwAttribute> attributeIndexArray)
    {
      // The cast gives null if the stored object is not a sub-object command, and then ReadFromDB
      // throws a NullReferenceException.
      AbstractSubObjectCommand result = core.IwAObject.CreateFromDB(db) as AbstractSubObjectCommand;
      result.ReadFromDB(db, exec, relationIndicesDictionary, attributeIndexArray);

      return result;
    }

    /// <summary>
    /// Returns true if this command modifies geometry.
    /// </summary>
    /// <returns></returns>
    public virtual bool ThisCommandModifiesGeometry()
    {
      return true;
    }

    /// <summary>
    /// IDispose - Dispose managed resources.
    /// </summary>
    /// <param name="disposing"></param>
    protected override void Dispose(bool disposing)
    {
      if (!this.IsDisposed)
      {
        if (disposing)
        {
          this.EmbeddedSelectionCommand?.Dispose();
          this.NewGraphicalObjects?.Dispose();
          this.NewObjects?.Dispose();
          this.CameraDuringCommandExecution = null;
        }
        base.Dispose(disposing);
      }
    }

    /// <summary>
    /// Send command through command queue
    /// </summary>
    public core.GeomOperationTypes Send()
    {
      // With no executive there is nothing to send to, so this returns no operation types and does
      // nothing.
      if (this.AbsExec == null)
        return 0;
      // Diagnostics are recorded only for SubD and mesh executives.
      bool flag = this.AbsExec is SubDExecutive || this.AbsExec is MeshExecutive;
      SketchCommandDiagnostics.IOperation op = flag ? SketchCommandDiagnostics.Begin(this, "Send", CommandStack.StackChangeType.Update) : null;
      try
      {
        // The autosave runs before the command changes anything, so a backup holds the state from
        // before this edit.
        core.GlobalCore.UICallback.AutobackSaveIfNeeded();
        core.GeomOperationTypes result = this.AbsExec.SendAndExecute(this);
        // Graphical objects are built only after execution has filled NewObjects, and only when at
        // least one object was created.
        if (this.NewObjects != null && this.NewObjects.Size > 0)
          this.NewGraphicalObjects = core.GlobalLibrary.GlobalCallback.CreateGraphicalObjects(this.NewObjects);
        if (op != null)
          op.Complete(result);
        return result;
      }
      finally
      {
        op?.Dispose();
      }
    }
    public core.GeomCommandExecutionResult PublicExecuteInternal()
    {
      // When diagnostics are hooked up, ExecuteInternal runs wrapped by them; otherwise it runs
      // directly with the same result.
      if (SketchCommandDiagnostics.BeginOperation != null)
        return SketchCommandDiagnostics.Execute(this, new Func<core.GeomCommandExecutionResult>(this.ExecuteInternal));
      return this.ExecuteInternal();
    }

    /// <summary>
    /// Returns false by default, so commands do not merge unless a subclass overrides both this and
    /// MergePreviousCommandIntoThisCommand.
    /// </summary>
    public virtual bool CanMergeWithPreviousCommand(AbstractSubObjectCommand previousCmd)
    {
      return false;
    }

    public virtual string GetName()
    {
      return this.GetType().ToString();
    }

    //If you make this return true you need to override 
    //MergePreviousCommandIntoThisCommand and CanMergeWithPreviousCommand to do something intelligent...
    public virtual void MergePreviousCommandIntoThisCommand(AbstractSubObjectCommand previousCmd)
    {
      core.IwAssert.Fails();
    }

    /// <summary>
    /// Executes the command and returns the associated geometry operation types
    /// </summary>
    internal virtual core.GeomOperationTypes Execute()
    {
      // On an IwException the command reports no operation types, and no selection or new objects
      // are stored.
      core.GeomCommandExecutionResult result;

      try
      {
        result = this.ExecuteInternal();

        // CMD SELECTION - Get the Executive's CurrentSelection and create a
        // command out of it (we'll use this on redos...)
        if (result.NewSelection != null)
        {
          // The selection is kept as an embedded command so that redo can restore it.
          this.EmbeddedSelectionCommand = new SelectionCmd( AbsExec, result.NewSelection as AbstractTopologySelection );
          this.EmbeddedSelectionCommand.Execute();
        }

        if (result.NewObjectsCreated != null && result.NewObjectsCreated.Size > 0)
        {
          this.NewObjects = new core.IwTArray<object>( result.NewObjectsCreated );
        }
      }
      catch (core.IwException exc)
      {
        return 0;
      }

      return result.OperationTypes;
    }
    

    /// <summary>
    /// Un-Executes the command and returns the associated geometry operation types
    /// </summary>
    internal core.GeomOperationTypes Undo(StackChangeType change = StackChangeType.MoveBack )
    {
      // The command's own changes are reverted first, and only then the selection it set.
      core.GeomOperationTypes result = this.UndoInternal(change);

      if (this.EmbeddedSelectionCommand != null)
        this.EmbeddedSelectionCommand.UndoInternal(change);

      return result;
    }

    public core.GeomOperationTypes PublicUndoInternal(StackChangeType change = StackChangeType.MoveBack)
    {
      if (SketchCommandDiagnostics.BeginOperation != null)
        return SketchCommandDiagnostics.Undo(this, change, () => this.UndoInternal( change ));
      return this.UndoInternal(change);
    }


    /// <summary>
    /// Is Geometric Only?
    /// </summary>
    public virtual bool IsGeometricOnly
    {
      get
      {
        return false;
      }
    }

    public  SelectionCmd EmbeddedSelectionCommand
    {
      get
      {
        return this.m_embeddedSelectionCommand;
      }
      set
      {
        this.m_embeddedSelectionCommand = value;
      }
    }

    #region Script Handling
    /// <summary>
    /// WriteScript  -write out a script that replicates this command.
    /// </summary>
    /// <param name="sb"></param>
    public virtual void WriteScript(ScriptBuilder sb)
    {
      this.WriteScriptStart(sb);
      this.WriteScriptEnd(sb);
    }

    /// <summary>
    /// WriteScriptStart
    /// </summary>
    /// <param name="sb"></param>
    public virtual void WriteScriptStart(ScriptBuilder sb)
    {
      sb.AppendLine("AbstractGeomObject absGeom =  Global.CurrentEditingObject as AbstractGeomObject;");
      // Both placeholders take the runtime type, so the script builds the concrete subclass and
      // not this abstract class.
      sb.AppendFormat("{0} newCommand = new {1}(absGeom.AbsExecutive);", this.GetType(), this.GetType());
      this.WriteCommandParametersToScript(sb);
    }

    /// <summary>
    /// WriteScriptEnd
    /// </summary>
    /// <param name="sb"></param>
    public virtual void WriteScriptEnd(ScriptBuilder sb)
    {
      // The generated script forces a full SubD update and invalidation, because a replayed
      // command may not flag exactly what it changed.
      sb.AppendLine("newCommand.Send();");
      sb.AppendLine("VPGASubDObject subd = absGeom as VPGASubDObject;");
      sb.AppendLine("if (subd != null) {");
      sb.AddIndent();
      sb.AppendLine("subd.SubDModelViewManager.MeshModificationTypesSinceLastUpdate |= GeomOperationTypes.ForceFullUpdate;");
      sb.AppendLine("subd.Invalidate(ValidationTypes.All);");
      sb.RemoveIndent();
      sb.AppendLine("}");
    }
    /// <summary>
    /// WriteCommandParametersToScript
    /// </summary>
    /// <param name="sb"></param>
    public void WriteCommandParametersToScript(ScriptBuilder sb)
    {
      // GetAllParameters fills nameArray in step with the returned array, so nameArray[i] names
      // parameterArray[i].
      core.IwTArray<string> nameArray = new core.IwTArray<string>();
      core.IwTArray<core.Parameter> parameterArray = this.GetAllParameters(nameArray);

      for (int i = 0; i < parameterArray.Size; i++)
      {
        core.Parameter param = parameterArray[i];

        string paramName = nameArray[i];

        if (param.Value is int)
        {
          sb.AppendFormat("newCommand.{0} = {1};", paramName, ((int)param.Value));
          continue;
        }

        else if (param.Value is double)
        {
          // A double is formatted with the invariant culture, so the script always uses a decimal
          // point.
          sb.AppendFormat("newCommand.{0} = {1};", paramName, ((double)param.Value).ToString("R", System.Globalization.CultureInfo.InvariantCulture));
          continue;
        }

        else if (param.Value is bool)
        {
          sb.AppendFormat("newCommand.{0} = {1};", paramName, ((bool)param.Value).ToString().ToLowerInvariant());
          continue;
        }

        else if (param.Value is core.Distance)
        {
          // Distance, Angle and Percent values are skipped, so replay uses the constructor
          // defaults for them.
          continue;
        }

        else if (param.Value is core.Angle)
        {
          continue;
        }

        else if (param.Value is core.Percent)
        {
          continue;
        }

        else if (param.Value.GetType().BaseType.ToString() == "System.Enum")
        {
          string parmType = param.Value.GetType().ToString();
          sb.AppendFormat("newCommand.{0} = {1}.{2};", paramName, parmType, param.Value);
          continue;
        }

        else
          core.IwAssert.Throw(core.IwThrowExceptions.InvalidData);
      }
    }
    #endregion
  }
}

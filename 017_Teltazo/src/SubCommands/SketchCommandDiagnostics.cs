/*
 * Optional hooks that wrap sub-object command work in diagnostic operations. The static delegates
 * stay null unless they are set from outside. Begin returns null when BeginOperation is null, when
 * the command's executive is not a sketch, SubD or mesh executive, or when the command does not
 * modify geometry. In that case Execute, Undo and Update just run their work. Otherwise the
 * operation gets Complete with the result and is then disposed by the using block.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SubCommands;

namespace Teltazo.SubCommands
{
  public static class SketchCommandDiagnostics
  {
    public interface IOperation : IDisposable
    {
      void Complete(GeomOperationTypes result);
    }

    public static Func<AbstractSubObjectCommand, string, CommandStack.StackChangeType, IOperation> BeginOperation { get; set; }
    public static Func<string, Func<bool>, bool> AnswerQuestion { get; set; }
    public static Func<AbstractSubObjectCommand, string, object, IOperation> BeginParameter { get; set; }

    /// <summary>
    /// With no hook set, the question is answered by calling ask directly; otherwise the hook
    /// receives both the key and the ask callback.
    /// </summary>
    public static bool Ask(string key, Func<bool> ask)
    {
      if (AnswerQuestion != null)
      {
        return AnswerQuestion(key, ask);
      }
      return ask();
    }

    public static IOperation Begin(AbstractSubObjectCommand command, string action, CommandStack.StackChangeType change = CommandStack.StackChangeType.Update)
    {
      bool enabled = BeginOperation != null && (command.AbsExec is SketchExecutive || command.AbsExec is SubDExecutive || command.AbsExec is MeshExecutive);
      if (!enabled || !command.ThisCommandModifiesGeometry())
      {
        return null;
      }
      return BeginOperation(command, action, change);
    }

    public static GeomCommandExecutionResult Execute(AbstractSubObjectCommand command, Func<GeomCommandExecutionResult> execute)
    {
      // A using block accepts a null operation. Complete runs only when Begin returned an
      // operation and execute returned without throwing, while Dispose runs in either case.
      using (var operation = Begin(command, "Preview"))
      {
        var result = execute();
        if (operation != null)
        {
          operation.Complete(result.OperationTypes);
        }
        return result;
      }
    }

    public static GeomOperationTypes Undo(AbstractSubObjectCommand command, CommandStack.StackChangeType change, Func<GeomOperationTypes> undo)
    {
      using (var operation = Begin(command, "Undo", change))
      {
        var result = undo();
        if (operation != null)
        {
          operation.Complete(result);
        }
        return result;
      }
    }

    public static void Update(AbstractSubObjectCommand command, Action update)
    {
      using (var operation = Begin(command, "Update"))
      {
        update();
        if (operation != null)
        {
          operation.Complete(GeomOperationTypes.Topology | GeomOperationTypes.Geometry | GeomOperationTypes.Geometry | GeomOperationTypes.SelectionChange);
        }
      }
    }
  }
}

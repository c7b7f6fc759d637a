/*
 * Keeps an ordered list of sub-object commands and a cursor node that marks the last applied
 * command, so undo and redo move that cursor. Nodes before and at the cursor are applied and nodes
 * after it can be redone. PushCommand first drops the redo tail, may merge trailing commands, then
 * appends and moves the cursor. RollTo and UndoAll call Execute or Undo on the commands they pass
 * and then move the cursor. Most changes end with Validate, and adding or moving raises
 * ListChanged through NotifyListChange. WriteCommandStackToDB and ReadCommandStackFromDB stream
 * the list together with the cursor's index.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;

#endregion // Using Directives

namespace Teltazo.SubCommands
{
[Serializable]
[PersistedContract("psiw.subcommands.commandstack", 1)]
public class CommandStack : GraphNode {
  // Public properties
  [field: PersistedField(1)]
  public AbstractExecutive    Executive { get; set; }
  [field: PersistedField(2)]
  public LinkedList<AbstractSubObjectCommand>  Commands {get; private set;}

  /// <summary>
  /// The cursor node is not serialized; after loading, the CurrentCommandNode getter rebuilds it
  /// from m_currentCommandSaved or falls back to the last node.
  /// </summary>
  [NonSerialized]
  private LinkedListNode<AbstractSubObjectCommand> m_currentCommandNode;
  [NonSerialized]
  private bool                                     m_justDeserialized;
  [PersistedField(3)]
  private AbstractSubObjectCommand                 m_currentCommandSaved;

  public LinkedListNode<AbstractSubObjectCommand>  CurrentCommandNode
  {
    get 
    {
      // Recovery runs only while the flag is set and no node is known: it searches Commands for
      // the saved command, and if the list is empty or nothing was saved it uses Commands.Last,
      // which can be null.
      if (m_justDeserialized && (m_currentCommandNode == null)) {
        // Means we didn't have currentcommandnode because this was streamed in and it wasn't deserialized
        if (Commands != null && Commands.Last != null && m_currentCommandSaved != null)
          m_currentCommandNode = Commands.Find(m_currentCommandSaved);
        else if (Commands != null)
          m_currentCommandNode = Commands.Last;
      }
      // The flag is cleared on every read, so the recovery above is tried at most once after the
      // flag is set.
      m_justDeserialized = false;
      return m_currentCommandNode; 
    }
    set { m_currentCommandNode = value; }
  }


  // Continuously validates the command stack to make sure everything is as it should be
  // This is purely for debug purposes.
  public void Validate() {
    // Any disposed command left in the list triggers an assertion failure; it does not throw or
    // remove the command.
    foreach (AbstractSubObjectCommand command in this.Commands) {
      if (command.IsDisposed) {
        IwAssert.Fails();
      }
    }
  }

  // Serialization functions for streaming the command stack.
  public void WriteCommandStackToDB(IwDatabaseIO db) {
    // The stream layout is a position marker, the cursor index, the command count, each command,
    // and a closing marker. ReadCommandStackFromDB checks both markers and reads the fields in the
    // same order.
    db.SavePosition();
    bool badstate = false;
    int curcomindex = -1;
    IwTArray<AbstractSubObjectCommand> topcommands = new IwTArray<AbstractSubObjectCommand>();
    foreach (AbstractSubObjectCommand command in this.Commands) {
      if (command.IsDisposed) {
        badstate = true;
      }
      if (this.m_currentCommandNode != null) {
        if (m_currentCommandNode.Value == command) {
          // The index is the count of commands added before the match. If the cursor sits on the
          // third of five commands, curcomindex becomes 2. It stays -1 when there is no cursor.
          curcomindex = topcommands.Size;
        }
      }
      topcommands.Add(command);
    }

    if (badstate) {
      // If any command is disposed, only a zero index and a zero count are written, so reading
      // back gives an empty stack and none of the commands are streamed.
      db.WriteInt(0); // error
      db.WriteInt(0); // error
    } else {
      db.WriteInt(curcomindex);
      db.WriteInt(topcommands.Size);
      foreach (AbstractSubObjectCommand command in topcommands) {
        IwAObject.WriteObjectToDB(command, db);
      }
    }
    db.SavePosition();
  }

  // Serialization functions for streaming the command stack.
  public static CommandStack ReadCommandStackFromDB(AbstractExecutive exec, IwDatabaseIO db) 
  {
    db.ValidatePosition();
    CommandStack stack = new CommandStack(exec);
    // An index of -1, or any index outside 0..size-1, leaves the loaded stack with no current
    // node.
    db.ReadInt(out int curcomnum);
    db.ReadInt(out int size);
    Dictionary<IwDataBaseObject, IwTArray<IwRelationIndexStruct>> relationsToUpdateList = new Dictionary<IwDataBaseObject, IwTArray<IwRelationIndexStruct>>();
    IwTArray<IwAttribute> recoveredList = new IwTArray<IwAttribute>();
    IwTArray<AbstractSubObjectCommand> removedTopLevel = new IwTArray<AbstractSubObjectCommand>();
    LinkedList<AbstractSubObjectCommand> list = new LinkedList<AbstractSubObjectCommand>();
    for (int i = 0; i < size; ++i) {
      // Every streamed object must be an AbstractSubObjectCommand, because a null result from the
      // cast fails on the next line.
      AbstractSubObjectCommand command = IwAObject.ReadObjectFromDB(db) as AbstractSubObjectCommand;
      command.AbsExec = exec;
      removedTopLevel.Add(command);
      list.AddLast(command);
      if (curcomnum == i) {
        stack.m_currentCommandNode = list.Last;
      }
    }
    stack.Commands = list;
    db.ValidatePosition();
    return stack;
  }

  // Destructor
  protected override void Dispose(bool disposing) {
    if (!IsDisposed) {
      if (disposing) {
        // Disposing clears the list and also disposes every command in it, so the stack owns its
        // commands.
        Clear(true);
      }
      base.Dispose(disposing);
    }
  }

  public AbstractSubObjectCommand CurrentCommand {
    get {
      if (this.CurrentCommandNode != null) {
        return this.CurrentCommandNode.Value;
      }
      return null;
    }
  }

  public AbstractSubObjectCommand LastCommand {
    get {
      if (Commands == null) return null;
      if (Commands.Last == null) return null;
      if (Commands.Last.Value == null) return null;
      return Commands.Last.Value;
    }
  }
  public AbstractSubObjectCommand NextToLastCommand {
    get {
      if (Commands == null) return null;
      if (Commands.Last == null) return null;
      var last = Commands.Last;
      if (last.Previous == null) return null;
      return last.Previous.Value;
    }
  }

  public CommandStack(AbstractExecutive executive) : base(null) {
    Executive = executive;
    Commands = new LinkedList<AbstractSubObjectCommand>();
  }

  public CommandStack(AbstractExecutive executive, LinkedList<AbstractSubObjectCommand> commands) : base(null) {
    Executive = executive;
    Commands = commands;
  }

  public bool HasCommandsToUndo() {
    // Undo is possible whenever a cursor exists, because the cursor command itself is the next one
    // to undo.
    if (this.CurrentCommand == null) return false;
    return true;
  }

  public void RemoveRange(AbstractSubObjectCommand firstCommand, AbstractSubObjectCommand lastCommand) {
    // Find the last command to remove, while simultaneously asking if we're removing the current command, and then roll back
    LinkedListNode<AbstractSubObjectCommand> undoLocation = Commands.Find(firstCommand);
    LinkedListNode<AbstractSubObjectCommand> curNode = undoLocation;
    LinkedListNode<AbstractSubObjectCommand> nextNode = curNode;
    bool isCurrentCommandDestroyed = false;
    do {
      curNode = nextNode;
      nextNode = curNode.Next;
      if (CurrentCommandNode == curNode) isCurrentCommandDestroyed = true;
    } while (!isCurrentCommandDestroyed && curNode.Value != lastCommand && nextNode != null);
    if (isCurrentCommandDestroyed) {
      // If the cursor is inside the range, the stack is undone back to the command just before the
      // range, or fully undone when the range starts at the head. This happens first so that no
      // removed command stays applied.
      RollTo(undoLocation.Previous == null ? null: undoLocation.Previous.Value);
    }
    // Do the actual removal now
    curNode = nextNode = undoLocation;
    // Removal is inclusive of lastCommand. If lastCommand is not found after firstCommand,
    // everything from firstCommand to the end is removed.
    do {
      curNode = nextNode;
      nextNode = curNode.Next;
      Commands.Remove(curNode);
    } while (curNode.Value != lastCommand && nextNode != null);
    Validate();
  }

  public void Clear(bool shouldDisposeCommands = false) {
    LinkedListNode<AbstractSubObjectCommand> curNode;
    // Commands are unlinked one at a time so that each can be disposed and its node value nulled
    // when requested; an empty list returns before the cursor is reset.
    LinkedListNode<AbstractSubObjectCommand> nextNode = Commands.First;
    if (nextNode == null) return;
    do
    {
      curNode = nextNode;
      nextNode = curNode.Next;
      Commands.Remove(curNode);
      if (shouldDisposeCommands) {
        curNode.Value.Dispose();
        curNode.Value = null;
      }
    } while (nextNode != null);
    Commands.Clear();
    // Update the current command node.
    this.CurrentCommandNode = null;
    Validate();
  }

  /// <summary>
  /// Undo all the commands in the stack from the current command.
  /// </summary>
  public void UndoAll() {
    // Undo runs from the cursor back to the first command, newest first, so each command is undone
    // after the commands that came after it.
    for (LinkedListNode<AbstractSubObjectCommand> node = this.CurrentCommandNode; node != null; node = node.Previous) {
      node.Value.Undo(StackChangeType.MoveBack);
    }
    this.CurrentCommandNode = null;
    Validate();
  }

  /// <summary>
  /// Roll to (inclusive) the provided command.
  /// </summary>
  public void RollTo(AbstractSubObjectCommand command) {
    // Check to see if we're trying to rollto a null command.
    if (command == null) {
      // A null target means rolling back to before the first command.
      UndoAll();
      return;
    }

    // Check if command is the same as the current.
    if (this.CurrentCommandNode != null) {
      if (command == this.CurrentCommandNode.Value) {
        return;
      }
    }

    LinkedListNode<AbstractSubObjectCommand> node = null;
    // Start at the current command pointer.
    if (this.CurrentCommandNode != null) {
      // The forward search starts just after the cursor, or at the head when nothing is applied,
      // so only commands not yet applied are considered.
      node = this.CurrentCommandNode.Next;
    } else {
      node = this.Commands.First;
    }

    // Rolling Forward Search
    LinkedListNode<AbstractSubObjectCommand> start = node;
    while (node != null && node.Value != command) {
      node = node.Next;
    }

    if (node != null) {
      // Found command going forward.
      node = start;
      // Execution runs from the first unapplied command through the target, inclusive. With cursor
      // on B in A,B,C,D and target D, C and then D are executed.
      LinkedListNode<AbstractSubObjectCommand> next = node;
      do {
        node = next;
        node.Value.Execute();
        next = node.Next;
      } while (node.Value != command);
      this.CurrentCommandNode = node;
      return;
    }

    // Rolling Backwards Search
    node = this.CurrentCommandNode;
    while (node != null && node.Value != command) {
      node = node.Previous;
    }

    if (node != null) {
      // Found command going backward.
      node = this.CurrentCommandNode;
      while (node.Value != command) {
        node.Value.Undo(CommandStack.StackChangeType.MoveBack);
        node = node.Previous;
      }
      this.CurrentCommandNode = node;
      return;
    }
    // A target that is in neither direction leaves the stack and cursor unchanged.
    Validate();
  }

  internal void AddLast(AbstractSubObjectCommand command) {
    IwAssert.Message("Command Stack AddLast " + command.ToString());
    this.Commands.AddLast(command);
    NotifyListChange(StackChangeType.Add);
    Validate();
  }

  public void RemoveAllRedoCommands() {
    // With no cursor, every command counts as redo, so the whole list is cleared; these commands
    // are not disposed, unlike the trailing ones removed below.
    if (this.CurrentCommandNode == null) {
      Commands.Clear();
      Validate();
      return;
    }
    if (this.Commands.Count > 0) {
      // Remove all Trailing commands.
      while (Commands.Count > 0 && Commands.Last != this.CurrentCommandNode) {
        AbstractSubObjectCommand command = this.Commands.Last();
        this.Commands.RemoveLast();
        if (command != null) {
          command.Dispose();
        }
      }
    }
    Validate();
  }

  public void RemoveLast() {
    this.Commands.RemoveLast();
    Validate();
  }

  internal void PushCommand(AbstractSubObjectCommand command) {
    this.RemoveAllRedoCommands();
    // After the redo tail is dropped, the cursor, if any, is the last node, so the new command
    // always goes to the end.
    if (this.Commands.Count == 0 || this.CurrentCommandNode == null) {
      // Add the command first
      this.Commands.AddLast(command);
      this.CurrentCommandNode = this.Commands.Last;
    } else {
      if (this.Commands.Count > 0) {
        // Attempt to merge a command with the existing commands before pushing it to the stack.
        if (command == this.LastCommand) {
          return;
        }
        if (this.LastCommand == null) {
          IwAssert.Message("PushCommand: Last Command is NULL");
        }
        // Merging of the existing tail happens only when the new command cannot merge with the
        // last one. The last command then absorbs each earlier command it can merge with. For
        // A,B,C where C can merge with B, C takes in B and the list becomes A,C; C is then tested
        // against A.
        if (!command.CanMergeWithPreviousCommand(this.LastCommand)) {
          AbstractSubObjectCommand cmd = this.LastCommand;
          if (NextToLastCommand == null) {
            IwAssert.Message("PushCommand: Next to Last Command is NULL");
          }
          while (this.NextToLastCommand != null && cmd.CanMergeWithPreviousCommand(this.NextToLastCommand)) {
            this.Commands.RemoveLast();
            cmd.MergePreviousCommandIntoThisCommand(this.LastCommand);
            this.Commands.RemoveLast();
            this.Commands.AddLast(cmd);
          }
        }
      }
      this.Commands.AddLast(command);
      this.CurrentCommandNode = this.Commands.Last;
    }
    this.NotifyListChange(StackChangeType.Add);
    Validate();
  }

  [PersistedEnum("psiw.subcommands.commandstack.stackchangetype")]
  public enum StackChangeType {
    MoveBack              = 0,
    MoveForward           = 1,
    Add                   = 2,
    Remove                = 3,
    Update                = 4
  }

  public AbstractSubObjectCommand MoveOneBack(StackChangeType change = StackChangeType.MoveBack) {
    AbstractSubObjectCommand command = this.CurrentCommand;

    if (CurrentCommand != null) {
      // With any change other than MoveBack, the cursor stays put and no notification is raised,
      // but the current command is still returned.
      if (change == StackChangeType.MoveBack) {
        this.CurrentCommandNode = this.CurrentCommandNode.Previous; 
        NotifyListChange(change);
      }
    }
    Validate();
    return command;
  }

  public AbstractSubObjectCommand MoveOneForward(StackChangeType change = StackChangeType.MoveForward) {
    if (this.Commands.Count == 0) {
      return null;
    }
    // With no cursor, the first command becomes current whatever the change type, and the change
    // is notified.
    if (this.CurrentCommandNode == null) {
      this.CurrentCommandNode = this.Commands.First;
    } else {
      if (change == StackChangeType.MoveForward) {
        // Already at the last command there is nothing to redo, so null is returned without a
        // notification.
        if (this.CurrentCommandNode.Next == null) {
          return null;
        }
        this.CurrentCommandNode = this.CurrentCommandNode.Next;
      }
    }
    NotifyListChange(change);
    Validate();
    return this.CurrentCommand;
  }

  public AbstractTopologySelection FindPreviousSelection(StackChangeType change) {
    if (this.CurrentCommandNode == null) {
      return null;
    }
    AbstractTopologySelection selection = null;
    LinkedListNode<AbstractSubObjectCommand> node = this.CurrentCommandNode;
    // For Update the search skips the current command and starts at the one before it.
    if (change == StackChangeType.Update) {
      node = node.Previous;
    }
    int i = 0;
    while (node != null) {
      i += 1;
      // The search gives up after checking 100 commands and returns null.
      if (i > 100) {
        selection = null;
        break;
      }
      // A SelectionCmd ends the search even when its Selection is null; only embedded selection
      // commands with a null selection let the search go on to earlier commands.
      if (node.Value is SelectionCmd) {
        selection = (node.Value as SelectionCmd).Selection;
        break;
      }
      SelectionCmd selCmd = node.Value.EmbeddedSelectionCommand;
      if (selCmd != null) {
        AbstractTopologySelection sel = selCmd.Selection;
        if (sel != null) {
          selection = sel;
          break;
        }
      }
      node = node.Previous;    
    }
    if (selection == null) return null;
    // A copy is returned so that callers cannot change the selection held by the command.
    return selection.Copy();
  }


  /// <summary>
  /// The event is excluded from serialization, so handlers must be attached again after loading.
  /// </summary>
  [field:NonSerialized]
  public event Action<StackChangeType> ListChanged;
  public void NotifyListChange(StackChangeType changeType) {
    if (ListChanged != null) {
      ListChanged(changeType);
    }
  }
}


} // Namespace Teltazo.SubCommands

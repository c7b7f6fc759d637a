namespace Teltazo.VPGASubObjectCommands { 
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

using Teltazo.SolidsSharp.Core;
using Teltazo.VPGAGraphManager;

using GlobalLibrary;

/// <summary>
/// An undo/redo history held as a linked list. CurrentCommandNode is the last applied command, and
/// null means no command is applied. Nodes after it are redo entries.
/// </summary>
[Serializable()]
public class CommandStack : VPGAGraphManager.Node
{
    public enum StackChangeType
    {
        MoveBack = 0,
        MoveForward,
        Add,
        Remove,
        Update
    };

    #region Properties

    [NonSerialized()]
    LinkedListNode<AbstractSubObjectCommand> m_currentCommandNode;
    public AbstractExecutive Executive { get; private set; }
    public LinkedList<AbstractSubObjectCommand> Commands { get; private set; }
    public LinkedListNode<AbstractSubObjectCommand> CurrentCommandNode
    {
        get
        {
            // The node reference is not serialized. After loading, the node is looked up once from
            // the saved command value, or the last node is used when no value was saved.
            if (m_justDeserialized && m_currentCommandNode == null)
            {
                if (Commands != null && Commands.Last != null && m_currentCommandSaved != null)
                {
                    m_currentCommandNode = Commands.Find(m_currentCommandSaved);
                }
                else if (Commands != null)
                {
                    m_currentCommandNode = Commands.Last;
                }
            }
            // The flag is cleared on every read, so the lookup happens only on the first read
            // after deserialization.
            m_justDeserialized = false;
            return m_currentCommandNode;

        }
        set
        {
            m_currentCommandNode = value;
        }
    }
    
    [NonSerialized]
    bool m_justDeserialized;

    [OnDeserializing]
    void OnDeserializingInit(StreamingContext sc)
    {
        m_currentCommandSaved = null;
        m_justDeserialized = true;
    }

    AbstractSubObjectCommand m_currentCommandSaved;
    /// <summary>
    /// Before saving, the current command value is stored, since a list node cannot be serialized
    /// directly.
    /// </summary>
    [OnSerializing]
    void OnSerializingInit(StreamingContext sc)
    {
        if (m_currentCommandNode != null)
        {
            m_currentCommandSaved = m_currentCommandNode.Value;
        }
        else
        {
            m_currentCommandSaved = null;
        }
        // The flag is cleared here, so reads after saving keep the live current node.
        m_justDeserialized = false;

        // clean the command stack
        LinkedList<AbstractSubObjectCommand> newCommands = new LinkedList<AbstractSubObjectCommand>();

        LinkedListNode<AbstractSubObjectCommand> node = Commands.Last;
        int deleteCoundCount = 0;
        // Walks back from the end, keeping commands until 50 TopoDeleteCmd commands have been
        // kept. Example: if the 50th delete counted from the end sits 120 commands from the end,
        // those 120 are kept.
        while(deleteCoundCount < 50 && node != null)
        {
            if (node.Value is TopoDeleteCmd)
            {
                deleteCoundCount++;
            }

            newCommands.AddFirst(node.Value);

            node = node.Previous;
        }

        // The list is trimmed only when the delete limit was reached. The saved current command
        // may then lie outside the kept list, and Find returns null for it.
        if (deleteCoundCount > 49)
        {
            Commands = null;
            Commands = newCommands;
            m_currentCommandNode = m_currentCommandNode != null ? Commands.Find(m_currentCommandNode.Value) : null;
        }

    }

    /// <summary>
    /// Disposing the stack also disposes every command it holds.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (!this.disposed)
        {
            if (disposing)
            {
                Clear(true);
            }
            base.Dispose(disposing);
        }
    }

    public AbstractSubObjectCommand CurrentCommand
    {
        get
        {
            if (CurrentCommandNode != null)
            {
                return CurrentCommandNode.Value;
            }

            return null;
        }
    }

    public AbstractSubObjectCommand LastCommand
    {
        get
        {
            if (Commands == null || Commands.Last == null)
            {
                return null;
            }

            if (Commands.Last.Value == null)
            {
                return null;
            }

            return Commands.Last.Value;
        }
    }

    /// <summary>
    /// Returns the value of the second-to-last node. The result is null when fewer than two
    /// commands exist.
    /// </summary>
    public AbstractSubObjectCommand NextToLastCommand
    {
        get
        {
            if (Commands == null || Commands.Last == null)
            {
                return null;
            }

            LinkedListNode<AbstractSubObjectCommand> nextToLastNode = Commands.Last;
            if (nextToLastNode.Previous == null)
            {
                return null;
            }

            if (nextToLastNode.Previous.Value == null)
            {
                return null;
            }

            return nextToLastNode.Previous.Value;
        }
    }

    #endregion Properties

    #region Constructors

    public CommandStack(AbstractExecutive executive)
    {
        Executive = executive;
        Commands = new LinkedList<AbstractSubObjectCommand>();
    }

    public CommandStack(AbstractExecutive executive, LinkedList<AbstractSubObjectCommand> commands)
    {
        Executive = executive;
        Commands = commands;
    }

    ///<summary>
    ///Duplicates all of the data, but some parameters link to other nodes that are 
    ///outside the class domain
    /// so a dictionary must be passed that assigns the parameter to another parameter
    ///that has outside links to match the links of the original parameters
    ///</summary>
    public CommandStack(
        CommandStack other,
        Dictionary<Parameter, Parameter> externalParameters = null)
    {
        //copy the executive, for a single SubDExecutive this will refer to the same
        //object, in the sketcher executive this will refer to a different object
        Executive = other.Executive;

        //create a new Commands link list
        Commands = new LinkedList<AbstractSubObjectCommand>();

        //create a dictionary from the old parameters to the new parameters
        Dictionary<Parameter, Parameter> copyToOriginalDict =
            new Dictionary<Parameter,Parameter>();

        // Despite the names, copyToOriginalDict maps each original parameter to its copy, and
        // originalToCopyDict maps each copy back to its original.
        Dictionary<Parameter, Parameter> originalToCopyDict =
            new Dictionary<Parameter, Parameter>();

        //add the original commands to this stack
        foreach (AbstractSubObjectCommand originalCommand in other.Commands)
        {
            //copy each of the commands
            AbstractSubObjectCommand newCommand =
                originalCommand.Copy();

            //store new and old parameters in a dictionary
            IwTArray<Parameter> originalParams = originalCommand.GetAllParameters();
            // The pairing assumes a copied command returns its parameters in the same order and
            // number as the original.
            IwTArray<Parameter> copiedParams = newCommand.GetAllParameters();

            //store all the original to new and new to original parameters
            for (int i = 0; i < originalParams.Size; i++)
            {
                copyToOriginalDict.Add(originalParams[i], copiedParams[i]);

                originalToCopyDict.Add(copiedParams[i], originalParams[i]);
            }

            //add the command to the command list
            Commands.AddLast(newCommand);
        }

        //link all of the new commands with appropraite evaluators mapping from the old commands
        foreach (AbstractSubObjectCommand command in other.Commands)
        {
            IwTArray<Parameter> parameters =
                command.GetAllParameters();

            foreach (Parameter parameter in parameters)
            {
                // Parameters with no inputs need no re-linking.
                if (parameter.Inputs.Size == 0)
                {
                    continue;
                }

                //get the current parameter copy
                Parameter currCopyParam = copyToOriginalDict[parameter];

                IwTArray<Parameter> parameterInputList =
                    new IwTArray<Parameter>();

                // The inputs are copied first so that the original parameter's list is not
                // modified by the substitutions below.
                parameterInputList.Copy(parameter.Inputs);

                //convert the inputs to new versions
                for (int i = 0; i < parameterInputList.Size; i++)
                {
                    Parameter originalInputParameter =
                        parameterInputList[i];

                    if (copyToOriginalDict.ContainsKey(originalInputParameter))
                    {
                        //if the copy parameter dictionary
                        //contains the old input, then replace the input parameter
                        //with its copy
                        parameterInputList[i] =
                            copyToOriginalDict[originalInputParameter];
                    }
                    else if(externalParameters != null && externalParameters.ContainsKey(originalInputParameter))
                    {
                        //if the external parameters dictionary contains the parameter
                        //then replace the input with the external parameter
                        parameterInputList[i] =
                            externalParameters[originalInputParameter];
                    }
                    else
                    {
                        // An input found neither in this stack nor in externalParameters cannot be
                        // mapped, and the copy is reported as failed.
                        IwAssert.Fails(
                        "A command stack copy attempt failed because " +
                        "a parameter of a command it contains" +          
                        "has an input parameter that " +                  
                        "does not lie in the stack.");                    
                    }
                }

                //assign the copy of parameter inputs to the new copy of the parameter
                IEvaluator<Object> copyEvaluator = 
                    parameter.Evaluator.Copy();

                // Each copied parameter gets its own copy of the evaluator, together with inputs
                // remapped to the new stack.
                currCopyParam.AddInputs(copyEvaluator, parameterInputList);
            }
        }
    }

    #endregion Constructors

    #region Public Functions

    /// <summary>
    /// Remove all commands INCLUDING the first and last command.
    /// </summary>
    public void RemoveRange(AbstractSubObjectCommand firstCommand, AbstractSubObjectCommand lastCommand)
    {
        // If firstCommand is absent, Find returns null and the loop below dereferences it.
        LinkedListNode<AbstractSubObjectCommand> startNode = Commands.Find(firstCommand);
        LinkedListNode<AbstractSubObjectCommand> currentNode = startNode;
        LinkedListNode<AbstractSubObjectCommand> nextNode = currentNode;
        bool bFlowControlCurrentNodeCheck = false;
        
        // The first pass only checks whether the current node lies in the range. If it does, the
        // stack is first rolled back to the command before the range, so that no removed command
        // stays applied.
        do
        {
            currentNode = nextNode;
            nextNode = currentNode.Next;
            if (CurrentCommandNode == currentNode)
            {
                bFlowControlCurrentNodeCheck = true;
            }
        } while (!bFlowControlCurrentNodeCheck && currentNode.Value != lastCommand && nextNode != null);
        if(bFlowControlCurrentNodeCheck)
        {
            RollTo(startNode.Previous != null ? startNode.Previous.Value : null);
        }

        // The second pass removes nodes from startNode up to and including lastCommand, or to the
        // end of the list if lastCommand is not reached.
        nextNode = startNode;
        do
        {
            currentNode = nextNode;
            nextNode = currentNode.Next;
            Commands.Remove(currentNode);
        } while (currentNode.Value != lastCommand && nextNode != null);

    }

    /// <summary>
    /// Removes every node. With disposal enabled, each command is disposed and its node value set
    /// to null, so detached nodes hold no live command.
    /// </summary>
    public void Clear(bool shouldDisposeCommands = false)
    {
        LinkedListNode<AbstractSubObjectCommand> currentNode, nextNode;
        if ((nextNode = Commands.First) == null)
        {
            return;
        }
        do
        {
            currentNode = nextNode;
            nextNode = currentNode.Next;
            Commands.Remove(currentNode);
            if(shouldDisposeCommands)
            {
                //replace the value with null so the functions cannot use it
                currentNode.Value.Dispose();
                currentNode.Value = null;
            }
        } while (nextNode != null);
        Commands.Clear();

        CurrentCommandNode = null;
    }
    /// <summary>
    /// Reverses the stack to its initial condition.
    /// NOTE: In case there are undo failures it could not end up being the initial condition.
    /// </summary>
    public void UndoAll()
    {
        // Walks backward from the current node, undoing each command. A failed undo leaves the
        // mesh short of its initial state, but the position is still reset to null.
        LinkedListNode<AbstractSubObjectCommand> stackNode = CurrentCommandNode;

        while (stackNode != null)
        {
            // Undo each
            stackNode.Value.Undo(StackChangeType.MoveBack);
            // Move one back
            stackNode = stackNode.Previous;
        }

        // currentCommandNode is now positioned at null
        CurrentCommandNode = null;
    }
    /// <summary>
    /// Reloads the initial state and then re-executes every command in order. If the load fails,
    /// the stack is left unchanged.
    /// </summary>
    public void Rebuild()
    {
        bool bFlowControlSuccess = false;
        Executive.LoadInitialStateForRebuild(out bFlowControlSuccess);
        if(!bFlowControlSuccess)
        {
            GlobalCallback.DisplayError("Unable to Load Initial State for Rebuild");
            return;
        }
        // First order of business: Reposition us to the end of the command stack
        CurrentCommandNode = null;

        bool reachedEndOfStack = false;
        while(!reachedEndOfStack)
        {
            AbstractSubObjectCommand commandInStack = MoveOneForward(CommandStack.StackChangeType.MoveForward);

            if(commandInStack == null)
            {
                // We are at the end of the stack, and we are done!
                break;
            }

            // Execute the command
            commandInStack.Execute();
        }
    }
    /// <summary>
    /// A null target means rolling back to before the first command.
    /// </summary>
    public void RollTo(AbstractSubObjectCommand command)
    {
        // if we want to roll all the way back to the beginning
        if (command == null)
        {
            UndoAll();
            return;
        }

        // We are already where we want to roll
        if (CurrentCommandNode != null && command == CurrentCommandNode.Value)
        {
            return;
        }

        // Find out if it is in front of us
        LinkedListNode<AbstractSubObjectCommand> searchNode = CurrentCommandNode != null ? CurrentCommandNode.Next : Commands.First;
        // Searches forward from the node after the current one. If the current node is null, the
        // search starts at the first command.
        while (searchNode != null && searchNode.Value != command)
        {
            searchNode = searchNode.Next;
        }

        if (searchNode != null)
        {
            // Reset in preparation for execution loop
            searchNode = CurrentCommandNode != null ? CurrentCommandNode.Next : Commands.First;
            // It is in front of us
            LinkedListNode<AbstractSubObjectCommand> currentNode = searchNode;
            // Executes each command up to and including the target, then makes the target current.
            do
            {
                searchNode = currentNode;
                searchNode.Value.Execute();
                currentNode = searchNode.Next;
            } while (searchNode.Value != command);

            CurrentCommandNode = searchNode;
            return;
        }

        // Find out if it is behind us
        searchNode = CurrentCommandNode;
        // Searches backward, including the current node, which was already ruled out as the target
        // above.
        while (searchNode != null && searchNode.Value != command)
        {
            searchNode = searchNode.Previous;
        }

        if (searchNode != null)
        {
            // Reset in preparation for execution loop
            searchNode = CurrentCommandNode;
            LinkedListNode<AbstractSubObjectCommand> nextNode = searchNode.Previous;
            // It is behind us
            while (searchNode.Value != command)
            {
                searchNode.Value.Undo(StackChangeType.MoveBack);
                searchNode = nextNode;

                // If we have a node before us, use it as the next node
                if (nextNode != null)
                {
                    nextNode = nextNode.Previous;
                }
            }

            CurrentCommandNode = searchNode;
            return;
        }
    }

    /// <summary>
    /// Appends without moving the current node or trimming redo entries, unlike PushCommand.
    /// </summary>
    internal void AddLast(AbstractSubObjectCommand command)
    {
        Commands.AddLast(command);
        NotifyListChange(StackChangeType.Add);
    }

    public void RemoveAllRedoCommands()
    {
        // With nothing applied, every command counts as redo. They are cleared here without being
        // disposed.
        if (CurrentCommandNode == null)
        {
            Commands.Clear();
            return;
        }

        if (Commands.Count > 0)
        {
            // Removes and disposes every command after the current node.
            while (Commands.Count > 0 && Commands.Last != CurrentCommandNode)
            {
                AbstractSubObjectCommand lastValue = Commands.Last();
                Commands.RemoveLast();

                if (lastValue != null)
                {
                    lastValue.Dispose();
                }
            }
        }
    }

    public void RemoveLast()
    {
        Commands.RemoveLast();
    }
    
    /// <summary>
    /// Put a command in the stack. Setting it automatically as the current.
    /// </summary>
    /// <param name="command"></param>
    internal void PushCommand(AbstractSubObjectCommand command)
    {
        // A new command discards the redo history first, so it always becomes the last and current
        // node.
        RemoveAllRedoCommands();
        
        if (Commands.Count == 0 || CurrentCommandNode == null)
        {
            // Add the command
            Commands.AddLast(command);
            CurrentCommandNode = Commands.Last;
        }
        else
        { 
            // Condense the last command if possible
            if (Commands.Count > 0)
            {
                // Prevent this function from being called twice in a row with
                // the same command, that currently would happen with Combine
                if (command == LastCommand)
                {
                    return;
                }

                AbstractSubObjectCommand lastCommand = LastCommand;

                // Merge to make slim command stack
                // CASE WE CAN MERGE: PLACE THE LAST Command IN THE COMMAND PRIOR TO IT,
                // REDUCING THE LENGTH OF THE COMMAND STACK
                if (!command.CanMergeWithPreviousCommand(lastCommand))
                {
                    if (NextToLastCommand != null)
                    {
                        while (lastCommand.CanMergeWithPreviousCommand(NextToLastCommand))
                        {
                            // Takes the last command off, merges the new last command into it,
                            // removes that one as well, and appends the merged command back. Each
                            // pass shortens the list by one.
                            Commands.RemoveLast();
                            lastCommand.MergePreviousCommandIntoThisCommand(LastCommand);
                            Commands.RemoveLast();
                            Commands.AddLast(lastCommand);

                            // Kill the loop with prejudice.  Not the best thing to do,
                            // and is a sign that NextToLast and lastCommand are not
                            // GUARANTEED to be decreasing in the link list size!
                            if (null == NextToLastCommand)
                            {
                                break;
                            }
                        }
                    }
                }
            }

            Commands.AddLast(command);
            CurrentCommandNode = Commands.Last;
        }

        NotifyListChange(StackChangeType.Add);
    }
    /// <summary>
    /// This is used for example in remove:
    /// When we wanna remove some operation from the stack we can simply go one
    /// back in the stack in case where the command node is at the end
    /// </summary>
    public AbstractSubObjectCommand MoveOneBack(StackChangeType change =
        StackChangeType.MoveBack)
    {
        
        // The command that was current is returned, even though the position moves back by one.
        AbstractSubObjectCommand currentCommand = CurrentCommand;

        // Do not open an undo operation when we will not change anything
        if (CurrentCommand != null && change == StackChangeType.MoveBack)
        {
            CurrentCommandNode = CurrentCommandNode.Previous;

            // Notify the go back list change
            NotifyListChange(change);
        }

        return currentCommand;
    }

    /// <summary>
    /// This is used for example in remove:
    /// When we wanna remove some operation from the stack we can simply
    /// go forward or one back in the stack( in the case we are at the end of the stack
    /// already)
    /// </summary>
    public AbstractSubObjectCommand MoveOneForward(StackChangeType change =
        StackChangeType.MoveForward)
    {
        // Do not open a redo operation when we will not change anything
        if (Commands.Count == 0)
        {
            return null;
        }

        // Set us to the beginning of the list
        if (CurrentCommandNode == null)
        {
            CurrentCommandNode = Commands.First;
        }
        else if (change == StackChangeType.MoveForward)
        {
            if (CurrentCommandNode.Next == null)
            {
                return null;
            }

            CurrentCommandNode = CurrentCommandNode.Next;
        }

        // Notify the go forward list change
        NotifyListChange(change);

        return CurrentCommand;
    }

    /// <summary>
    /// Finds the nearest selection at or before the current command. For Update, the current
    /// command itself is skipped.
    /// </summary>
    public AbstractTopologySelection FindPreviousSelection(StackChangeType change)
    {
        if (CurrentCommandNode == null)
        {
            return null;
        }

        AbstractTopologySelection selectionCommand = null;
        LinkedListNode<AbstractSubObjectCommand> commandBeforeCurrent = 
            CurrentCommandNode;

        if (change == StackChangeType.Update)
        {
            commandBeforeCurrent = commandBeforeCurrent.Previous;
        }

        while (commandBeforeCurrent != null)
        {
            //perform selection replacement 
            if (commandBeforeCurrent.Value is SelectionCmd)
            {
                selectionCommand = ((SelectionCmd)(commandBeforeCurrent.Value)).Selection;
                break;
            }

            AbstractTopologySelection embedded = commandBeforeCurrent.Value.EmbeddedSelection;
            if (embedded != null)
            {
                selectionCommand = embedded;
                break;
            }

            commandBeforeCurrent = commandBeforeCurrent.Previous;
        }

        if (selectionCommand == null)
        {
            return null;
        }

        // A copy is returned so that callers cannot change the selection stored in the history.
        return selectionCommand.Copy();
    }
    #endregion Public Functions

    #region Events

    /// <summary>
    /// Listeners are not serialized, so they must subscribe again after loading.
    /// </summary>
    [field: NonSerialized()]
    public event Action<StackChangeType> ListChanged;
    public void NotifyListChange(StackChangeType changeType)
    {
        if (ListChanged != null)
        {
            ListChanged(changeType);
        }
    }

    #endregion Events
}
}

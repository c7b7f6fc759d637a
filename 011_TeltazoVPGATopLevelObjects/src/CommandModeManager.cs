/*
 * Keeps one geometric object's stack of sub-object command modes, using the instances registered
 * with GlobalCore.UICallback rather than creating them. A push pauses or ends the current top,
 * trims the stack to make room, and begins the new mode. It then rolls the mode back on a start
 * error, announces it through CommandModeActivated, or ends it at once if it is one-and-done. Pops
 * and clears call EndMode on each mode they remove.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using Teltazo.SolidsSharp.Core;
using Teltazo.SubCommands;

namespace Teltazo.VPGATopLevelObjects
{
	public class CommandModeManager : GraphNode
	{
		bool cancelCommand = false;

		[field: NonSerialized]
		public event Action<AbstractSubObjectCommandMode> CommandModeActivated;

		public System.Collections.Generic.Stack<AbstractSubObjectCommandMode> CommandModeStack { get; private set; }
		public AbsGeometricObject AbsGeomObject { get; private set; }

		public AbstractExecutive Executive
		{
			get { return AbsGeomObject.AbsExecutive; }
		}

		public bool CancelCommand
		{
			get { return cancelCommand; }
			set { cancelCommand = value; }
		}


		public CommandModeManager ( AbsGeometricObject geomObject )
			: base(null)
		{
			AbsGeomObject = geomObject;
			CommandModeStack = new System.Collections.Generic.Stack<AbstractSubObjectCommandMode>();
		}

		protected override void Dispose(bool disposing)
		{
			if (!IsDisposed)
			{
				if (disposing)
				{
					foreach (AbstractSubObjectCommandMode cmdMode in CommandModeStack)
					{
						cmdMode.Dispose();
					}
				}

				base.Dispose(disposing);
			}
		}

		void NotifyCommandModeActivated(AbstractSubObjectCommandMode commandMode)
		{
			if (CommandModeActivated != null)
			{
				CommandModeActivated(commandMode);
			}
		}

		void PushCommandMode(System.Type commandModeType, CommandWithParameters workingCommand = null)
		{
          AbstractSubObjectCommandMode commandMode = GlobalCore.UICallback.FindCommandMode(commandModeType) as AbstractSubObjectCommandMode;
			// An unregistered type throws ArgumentException before the stack is touched.
			if (commandMode == null)
			{
				throw new ArgumentException("Unregistered type supplied. First call RegisterPlatformCommandMode with an instance of this type.", nameof(commandModeType));
			}

			if (CommandModeStack != null && CommandModeStack.Count > 0)
			{
				AbstractSubObjectCommandMode currentCommandMode = CommandModeStack.Peek();
				// A repeated selection mode is ended with EndMode(false) instead of paused, so it
				// is not stacked on itself.
				if (commandMode.GetType() == currentCommandMode.GetType() && currentCommandMode is VPGASubObjectSelectionCmdMode)
				{
					// Reselect currect mode, pop it, then proceed with commandMode being pushed
                   PopCommandMode(false);
				}
				else
				{
					currentCommandMode.PauseMode();
				}
			}
			// Only one sub-mode may stay below the new one: pop the current top first
			if (CommandModeStack.Count > 1)
			{
				// Example: with [selection, A] stacked, pushing B pauses A, finds a count of 2,
				// ends A, and leaves [selection, B].
				IwAssert.IsTrue(CommandModeStack.Count == 2);
				PopCommandMode(false);
			}
			CommandModeStack.Push(commandMode);
			commandMode.BeginMode(workingCommand);
			// On a start failure the flag is reset for reuse, the mode is removed, the executive's
			// command stack is stepped back and its last entry dropped, and the exposed mode
			// restarts without an activation event.
			if(commandMode.ErrorStartingMode)
			{
				commandMode.ErrorStartingMode = false;
				//remove it from the manager but not from the Executive list
				CommandModeStack.Pop();
				Executive.CommandStack.MoveOneBack(CommandStack.StackChangeType.Add);
				Executive.CommandStack.RemoveLast();
				if(CurrentCommandMode != null)
				{
					CurrentCommandMode.RestartMode();
				}
				return;
			}
			NotifyCommandModeActivated(commandMode);

			// A one-and-done mode is begun and announced, then ended at once, so it never stays on
			// the stack.
			if (commandMode.IsOneAndDoneCommand())
			{
				PopCommandMode(false);
			}
		}

		public void PushCommandMode<TCommandMode>()
			where TCommandMode : AbstractTopAndBottomLevelCommandMode
		{
			PushCommandMode(typeof(TCommandMode));
		}

		public void PushCommandModeType(System.Type commandModeType, CommandWithParameters workingCommand=null)
		{
			PushCommandMode(commandModeType, workingCommand: workingCommand);
		}




		/// <summary>
		/// An empty stack is a no-op; otherwise the top mode ends and icons are flagged for
		/// refresh.
		/// </summary>
		public void PopCommandMode(bool cancelCommand)
		{
			if (CommandModeStack.Count > 0)
			{
				CommandModeStack.Pop().EndMode( cancelCommand );
				AbstractExecutive.IconsNeedUpdate = true;
			}
		}

		public void ClearCommandStack()
		{
			while (CommandModeStack.Count > 0)
			{
				CommandModeStack.Pop().EndMode( false );
			}
		}

		public AbstractSubObjectCommandMode CurrentCommandMode
		{
			get
			{
				if (CommandModeStack.Count > 0)
				{
					return CommandModeStack.Peek();
				}
				return null;
			}
		}

		public AbstractSubObjectCommandMode PreviousCommandMode
		{
			get
			{
				// Requires a non-empty stack, since Stack.Pop throws InvalidOperationException;
				// the top is removed briefly to read the one below, or null if there is none.
				AbstractSubObjectCommandMode topCommand = CommandModeStack.Pop();
				AbstractSubObjectCommandMode previousCommand = null;
				if (CommandModeStack.Count > 0)
				{
					previousCommand = CommandModeStack.Peek();
				}

				CommandModeStack.Push(topCommand);

				return previousCommand;
			}
		}

		public int StackCount
		{
			get
			{
				return CommandModeStack.Count;
			}
		}
	}
}

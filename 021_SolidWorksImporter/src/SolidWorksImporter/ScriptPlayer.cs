/*
 * Shows the current subdivision object's command stack as a list and moves the model through it.
 * Picking a row undoes or redoes commands until the stack stands at that row. The step, jump and
 * play controls all just set cmdList.SelectedIndex, and its SelectedIndexChanged handler calls
 * ChangeIndex to do the undo/redo and the repaint. Playback runs on a BackgroundWorker that pushes
 * each step through cmdList.Invoke when needed and sleeps between steps. m_insideChange is raised
 * around the form's own moves so that Undo/Redo events it causes on the stack are not echoed back,
 * while outside Undo/Redo events only move the highlight one row.
 */
namespace SolidWorksImporter
{
	using Teltazo.VPGASubObjectCommands;
	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Drawing;
	using System.Linq;
	using System.Text;
	using System.Threading;
	using System.Windows.Forms;
	using Cyborg3D;
	using Cyborg3D.Pmp;
	using Teltazo.VPGATopLevelObjects;
	using Teltazo.VPGAGraphManager;
	using Teltazo.VPGASubObjectCommands.Resources.Strings;

	public class ScriptPlayer : FloatingWindow
	{
		/// <summary>
		/// The worker loop runs while this is true; the play buttons toggle it, InternalPlay clears
		/// it at either end of the list, and worker completion clears it.
		/// </summary>
		bool m_isPlaying;
		/// <summary>
		/// Pause between playback steps, set from playSpeed_Scroll.
		/// </summary>
		TimeSpan m_stepDuration = TimeSpan.FromMilliseconds(1000);
		/// <summary>
		/// Rows moved per step, taken from stepSpeed; held at 1 while an outside undo or redo is
		/// mirrored.
		/// </summary>
		int m_fastStepCount = 1;
		BackgroundWorker m_worker;
		/// <summary>
		/// Blocks re-entry into the step handlers while one of them is setting SelectedIndex.
		/// </summary>
		bool m_stepping;
		bool m_playingForward = true;
		/// <summary>
		/// When false, ChangeIndex only moves and repaints the highlight and skips undo/redo,
		/// display state and mesh updates, because the stack has already moved.
		/// </summary>
		bool m_undoRedoOnListChange = true;
		/// <summary>
		/// List row that matches the stack's current position; ChangeIndex measures each move from
		/// it.
		/// </summary>
		int m_lastCmdIndex;
		/// <summary>
		/// When true, commands whose type name is SelectionCmd get no row, and m_noSelMapping
		/// translates positions.
		/// </summary>
		bool m_hideSelectionCmds;
		/// <summary>
		/// Key is the position among non-selection commands counting from 0; value is that
		/// command's position in the full stack.
		/// </summary>
		Dictionary<int, int> m_noSelMapping = new Dictionary<int, int>();
		/// <summary>
		/// Mesh snapshot taken by ResetForm or saveBtn and rolled back to by restoreBtn_Click; null
		/// until one of them runs.
		/// </summary>
		private ChunkedMemoryStream m_meshState = null;
		/// <summary>
		/// True while the form itself is changing the selection or playing, so
		/// CommandStack_ListChanged ignores Undo and Redo events then.
		/// </summary>
		private bool m_insideChange;

		private IContainer components = null;
		private Button playPauseBtn;
		private Button fastStpBackBtn;
		private Button gotoStartBtn;
		private Button gotoEndBtn;
		private Button fastStpForwardBtn;
		private Button saveBtn;
		private Button restoreBtn;
		private Button stepForwardBtn;
		private Button stepBackBtn;
		private TrackBar playSpeed;
		private TrackBar stepSpeed;
		private Label label1;
		private Label label2;
		private ListBox cmdList;
		private CheckBox viewMode;
		private Button playBackward;

		/// <summary>
		/// Set true by Init when there is no SubD object or Init throws; OneTimeInit then skips
		/// owner-draw and text setup.
		/// </summary>
		public bool ForceNewWindow { get; set; }

		/// <summary>
		/// Null when the object being edited is not a VPGASubDObject.
		/// </summary>
		private VPGASubDObject SubD
		{
			get { return Global.CurrentEditingObject as VPGASubDObject; }
		}

		/// <summary>
		/// Reads through SubD with no null test; Init and the hide/close handlers test SubD first.
		/// </summary>
		private CommandStack CommandStack
		{
			get { return SubD.SubDExec.CommandStack; }
		}

		public ScriptPlayer()
			: base(null)
		{
			this.InitializeComponent();
			OneTimeInit();
		}

		public ScriptPlayer(int left, int top)
			: base(null, left, top)
		{
			this.InitializeComponent();
			OneTimeInit();
		}

		/// <summary>
		/// Checking viewMode here raises viewMode_CheckedChanged, which turns on
		/// DocViewHandler.BlockCommandUpdates. The fixed 16-pixel row height is what
		/// PopulateCommandStackDisplay uses to work out the scroll position.
		/// </summary>
		private void OneTimeInit()
		{
			ForceNewWindow = false;
			Init();
			viewMode.Checked = true;
			this.VisibleChanged += new EventHandler(ScriptPlayer_VisibleChanged);
			if (!ForceNewWindow)
			{
				this.cmdList.DrawMode = DrawMode.OwnerDrawFixed;
				this.cmdList.ItemHeight = 16;
				SetText();
			}
		}

		/// <summary>
		/// Rebuilds the list, takes a fresh mesh snapshot and re-applies the view-mode blocking.
		/// </summary>
		public void ResetForm()
		{
			AbstractExecutive.IconsNeedUpdate = true;
			this.Init(true);
			DocViewHandler.BlockCommandUpdates = this.viewMode.Checked;
		}

		/// <summary>
		/// During construction the window is not yet shown, so the SelectedIndex set by
		/// PopulateCommandStackDisplay does no undo or redo. The edit-object state is saved before
		/// the stream is made from it. Removing the handler before adding it keeps a single
		/// subscription when Init runs again from ResetForm.
		/// </summary>
		private void Init(bool createStream = false)
		{
			try
			{
				if (this.SubD == null)
				{
					ForceNewWindow = true;
					return;
				}

				PopulateCommandStackDisplay();
				if (createStream)
				{
					SubdivisionEditor.Addin.ContextDocMgr.ActivePartContext.SaveEditObjectState();
					m_meshState = SubdivisionEditor.Addin.ContextDocMgr.ActivePartContext.MakeStreamFromEditObjectState();
				}

				CommandStack.ListChanged -= CommandStack_ListChanged;
				CommandStack.ListChanged += CommandStack_ListChanged;
			}
			catch (Exception)
			{
				ForceNewWindow = true;
			}
		}

		private void SetText()
		{
			this.Text = CommandStrings.ScriptPlayer_Lbl_CmdStackPlayer;
			this.saveBtn.Text = CommandStrings.ScriptPlayer_Lbl_SaveMesh;
			this.restoreBtn.Text = CommandStrings.ScriptPlayer_Lbl_RestoreMesh;
			this.viewMode.Text = CommandStrings.ScriptPlayer_Lbl_ViewMode;

			IwToolTip toolTip = new IwToolTip();
			toolTip.SetToolTip(this.gotoStartBtn, CommandStrings.ScriptPlayer_Tip_GotoStart);
			toolTip.SetToolTip(this.gotoEndBtn, CommandStrings.ScriptPlayer_Tip_GotoEnd);
			toolTip.SetToolTip(this.stepBackBtn, CommandStrings.ScriptPlayer_Tip_StepBack);
			toolTip.SetToolTip(this.stepForwardBtn, CommandStrings.ScriptPlayer_Tip_StepForward);
			toolTip.SetToolTip(this.fastStpBackBtn, CommandStrings.ScriptPlayer_Tip_FastStepBack);
			toolTip.SetToolTip(this.fastStpForwardBtn, CommandStrings.ScriptPlayer_Tip_FastStepForward);
			toolTip.SetToolTip(this.playPauseBtn, CommandStrings.ScriptPlayer_Tip_PlayPause);
			toolTip.SetToolTip(this.playSpeed, CommandStrings.ScriptPlayer_Tip_PlaySpeed);
			toolTip.SetToolTip(this.stepSpeed, CommandStrings.ScriptPlayer_Tip_StepCount);
			toolTip.SetToolTip(this.saveBtn, CommandStrings.ScriptPlayer_Tip_SaveMesh);
			toolTip.SetToolTip(this.restoreBtn, CommandStrings.ScriptPlayer_Tip_RestoreMesh);
			toolTip.SetToolTip(this.cmdList, CommandStrings.ScriptPlayer_Tip_Stack);
			toolTip.SetToolTip(this.viewMode, CommandStrings.ScriptPlayer_Tip_ViewMode);
			toolTip.SetToolTip(this.playBackward, CommandStrings.ScriptPlayer_Tip_PlayBackwards);
			toolTip.SetToolTip(this.label1, CommandStrings.ScriptPlayer_Lbl_PlaySpeed);
			toolTip.SetToolTip(this.label2, CommandStrings.ScriptPlayer_Lbl_StepCount);
		}

		/// <summary>
		/// Detaches from the stack and releases command updates. In view mode it jumps to the last
		/// row so every command is redone before editing resumes.
		/// </summary>
		private void ScriptPlayer_FormClosing(object sender, FormClosingEventArgs e)
		{
			AbstractExecutive.IconsNeedUpdate = true;
			if (this.SubD != null)
				CommandStack.ListChanged -= CommandStack_ListChanged;
			DocViewHandler.BlockCommandUpdates = false;
			if (this.viewMode.Checked)
				gotoEndBtn_Click(null, null);
		}

		/// <summary>
		/// Runs the same teardown as closing whenever the window is hidden.
		/// </summary>
		private void ScriptPlayer_VisibleChanged(object sender, EventArgs e)
		{
			if (!this.Visible)
			{
				AbstractExecutive.IconsNeedUpdate = true;
				if (this.SubD != null)
					CommandStack.ListChanged -= CommandStack_ListChanged;
				DocViewHandler.BlockCommandUpdates = false;
				if (this.viewMode.Checked)
					gotoEndBtn_Click(null, null);
			}
		}

		/// <summary>
		/// Clear and Reset rebuild the list. An outside Undo or Redo moves the selection exactly
		/// one row with replay turned off, and the finally block restores the slider's step count
		/// even if the step throws.
		/// </summary>
		private void CommandStack_ListChanged(CommandStack.StackChangeType changeType)
		{
			if (changeType == CommandStack.StackChangeType.Clear || changeType == CommandStack.StackChangeType.Reset )
			{
				PopulateCommandStackDisplay();
				return;
			}
			if (!m_insideChange)
			{
				if (changeType == CommandStack.StackChangeType.Undo)
				{
					try
					{
						m_undoRedoOnListChange = false;
						m_fastStepCount = 1;
						stepBackBtn_Click(null, null);
					}
					finally
					{
						m_undoRedoOnListChange = true;
						m_fastStepCount = stepSpeed.Value;
					}
				}
				else if (changeType == CommandStack.StackChangeType.Redo)
				{
					try
					{
						m_undoRedoOnListChange = false;
						m_fastStepCount = 1;
						stepForwardBtn_Click(null, null);
					}
					finally
					{
						m_undoRedoOnListChange = true;
						m_fastStepCount = stepSpeed.Value;
					}
				}
			}
		}

		/// <summary>
		/// Each press flips m_isPlaying, so a second press of either play button stops playback.
		/// </summary>
		private void playPauseBtn_Click(object sender, EventArgs e)
		{
			m_isPlaying = !m_isPlaying;
			m_playingForward = true;

			LaunchWorker();
		}

		private void playBackward_Click(object sender, EventArgs e)
		{
			m_isPlaying = !m_isPlaying;
			m_playingForward = false;

			LaunchWorker();
		}

		/// <summary>
		/// A new worker starts only when none is busy. Pausing and resuming while the old worker
		/// sleeps lets the old loop continue, and it re-reads m_playingForward on each pass, so
		/// direction changes take effect.
		/// </summary>
		private void LaunchWorker()
		{
			if (m_isPlaying && (m_worker == null || !m_worker.IsBusy))
			{
				m_worker = new BackgroundWorker();
				m_worker.DoWork += PlayCommands;
				m_worker.RunWorkerCompleted += m_worker_RunWorkerCompleted;
				m_worker.WorkerSupportsCancellation = true;
				m_worker.RunWorkerAsync(m_playingForward);
			}
		}

		/// <summary>
		/// Also covers the loop's early return when the stack has no current node.
		/// </summary>
		private void m_worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			m_isPlaying = false;
		}

		/// <summary>
		/// Transform gizmos are hidden for the whole run and restored in finally. Invoke is
		/// synchronous, so each InternalPlay step finishes before the node checks. Playback stops
		/// when there is no current node, and it skips the sleep when no next command follows.
		/// </summary>
		private void PlayCommands(object sender, DoWorkEventArgs e)
		{
			bool displayTransform = GizmoCommandMode.DisplayTransformGizmos;
			bool playForward = (bool)e.Argument;
			try
			{
				m_insideChange = true;
				GizmoCommandMode.DisplayTransformGizmos = false;
				while (m_isPlaying)
				{
					playForward = m_playingForward;
					if (cmdList.InvokeRequired)
						cmdList.Invoke(new Action(() => InternalPlay(playForward))); // Synchronous call.
					else
						InternalPlay(playForward);

					if (this.CommandStack.CurrentCommandNode == null)
						return;

					if (this.CommandStack.CurrentCommandNode.Next != null)
						System.Threading.Thread.Sleep(m_stepDuration);
				}
			}
			finally
			{
				GizmoCommandMode.DisplayTransformGizmos = displayTransform;
				m_insideChange = false;
			}
		}

		/// <summary>
		/// Moves by m_fastStepCount and stops at the end of the list. Example: 10 rows, row 8
		/// selected, count 3 gives Min(9, 11) = 9, so m_isPlaying turns false.
		/// </summary>
		private void InternalPlay(bool playForward)
		{
			if (playForward)
			{
				fastStpForwardBtn_Click(null, null);
				m_isPlaying = cmdList.SelectedIndex != cmdList.Items.Count - 1;
			}
			else
			{
				fastStpBackBtn_Click(null, null);
				m_isPlaying = cmdList.SelectedIndex != 0;
			}
			this.cmdList.Refresh();
		}

		private void stepBackBtn_Click(object sender, EventArgs e)
		{
			fastStpBackBtn_Click(null, null);
		}

		/// <summary>
		/// Clamps at row 0: row 2 with count 5 goes to 0. Setting SelectedIndex runs
		/// cmdList_SelectedIndexChanged and ChangeIndex before this returns.
		/// </summary>
		private void fastStpBackBtn_Click(object sender, EventArgs e)
		{
			try
			{
				m_insideChange = true;
				if (!m_stepping)
				{
					try
					{
						m_stepping = true;
						cmdList.SelectedIndex = Math.Max(0, cmdList.SelectedIndex - m_fastStepCount);
					}
					finally
					{
						m_stepping = false;
					}
				}
			}
			finally
			{
				m_insideChange = false;
			}
		}

		/// <summary>
		/// Row 0 is the initial state, so this undoes every command.
		/// </summary>
		private void gotoStartBtn_Click(object sender, EventArgs e)
		{
			try
			{
				m_insideChange = true;
				cmdList.SelectedIndex = 0;
			}
			finally
			{
				m_insideChange = false;
			}
		}

		private void stepForwardBtn_Click(object sender, EventArgs e)
		{
			fastStpForwardBtn_Click(null, null);
		}

		/// <summary>
		/// Clamps at the last row, mirroring fastStpBackBtn_Click.
		/// </summary>
		private void fastStpForwardBtn_Click(object sender, EventArgs e)
		{
			try
			{
				m_insideChange = true;
				if (!m_stepping)
				{
					try
					{
						m_stepping = true;
						cmdList.SelectedIndex = Math.Min(cmdList.Items.Count - 1, cmdList.SelectedIndex + m_fastStepCount);
					}
					finally
					{
						m_stepping = false;
					}
				}
			}
			finally
			{
				m_insideChange = false;
			}
		}

		/// <summary>
		/// The last row redoes every command.
		/// </summary>
		private void gotoEndBtn_Click(object sender, EventArgs e)
		{
			try
			{
				m_insideChange = true;
				cmdList.SelectedIndex = cmdList.Items.Count - 1;
			}
			finally
			{
				m_insideChange = false;
			}
		}

		/// <summary>
		/// Overwrites any earlier snapshot. Unlike Init, it does not call SaveEditObjectState
		/// first.
		/// </summary>
		private void saveBtn_Click(object sender, EventArgs e)
		{
			m_meshState = SubdivisionEditor.Addin.ContextDocMgr.ActivePartContext.MakeStreamFromEditObjectState();
		}

		/// <summary>
		/// After the rollback, CommandStack is read again from Global.CurrentEditingObject, so the
		/// handler is attached once to the stack of the object present now. The list is then
		/// rebuilt and the mesh fully invalidated.
		/// </summary>
		private void restoreBtn_Click(object sender, EventArgs e)
		{
			if (m_meshState != null)
			{
				SubdivisionEditor.Addin.ContextDocMgr.ActivePartContext.RollbackEditObjectToPreviousState(m_meshState);
				var subD = Global.CurrentEditingObject as  VPGASubDObject;
				if (subD != null)
				{
					subD.Edit(0);
					CommandStack.ListChanged -= CommandStack_ListChanged;
					CommandStack.ListChanged += CommandStack_ListChanged;
					SubdivisionEditor.Addin.SubDEditor.SetCurrentSubD(subD);
				}
				PopulateCommandStackDisplay();
				SubD.Invalidate(ValidationTypes.Mesh | ValidationTypes.Orientation);
				SubD.UpdateMeshes();
				GlobalFramework.UICallback.RepaintMainWindow();
			}
			else
				GlobalFramework.UICallback.DisplayError("Unable to restore to original state!");
		}

		/// <summary>
		/// The trackbar's default range is 0 to 10: value 0 gives 2000 ms, 1 gives 1800 ms, and 10
		/// gives 0, which is floored to 50 ms.
		/// </summary>
		private void playSpeed_Scroll(object sender, EventArgs e)
		{
			m_stepDuration = TimeSpan.FromMilliseconds(Math.Max(2000 - playSpeed.Value * 200, 50));
		}

		/// <summary>
		/// stepSpeed has a minimum of 1, so a step always moves at least one row.
		/// </summary>
		private void stepSpeed_Scroll(object sender, EventArgs e)
		{
			m_fastStepCount = stepSpeed.Value;
		}

		/// <summary>
		/// Row 0 is "Initial State" and commands start at row 1, numbered with zero-padding sized
		/// to the count: 120 commands gives format "000" and rows such as "007)  Name". If no
		/// command equals CurrentCommand, the selection stays at row 0.
		/// </summary>
		private void PopulateCommandStackDisplay()
		{
			cmdList.Items.Clear();

			cmdList.Items.Add("Initial State");
			m_noSelMapping.Clear();
			// build the no-selection mapping
			if (m_hideSelectionCmds)
			{
				int noSelIndex = -1;
				int selIndex = -1;
				foreach (AbstractSubObjectCommand cmd in this.CommandStack.Commands)
				{
					selIndex++;
					if (cmd.GetType().Name != "SelectionCmd")
					{
						noSelIndex++;
						m_noSelMapping.Add(noSelIndex, selIndex);
					}
				}
			}
			
			int digits = 1;
			int stackCount = m_hideSelectionCmds ? m_noSelMapping.Count : this.CommandStack.Commands.Count;
			digits = stackCount.ToString().Length;
			StringBuilder stackFormat = new StringBuilder();
			for (int idx = 0; idx < digits; ++idx)
				stackFormat.Append("0");
			int listIndex = 1;
			int selectedIndex = 0;
			foreach (AbstractSubObjectCommand command in this.CommandStack.Commands)
			{
				if (command == this.CommandStack.CurrentCommand)
					selectedIndex = listIndex;
				if (!m_hideSelectionCmds || command.GetType().Name!="SelectionCmd")
					cmdList.Items.Add((listIndex++).ToString(stackFormat.ToString()) + ")  " + GetCommandName(command));
			}
			if (m_hideSelectionCmds)
				m_lastCmdIndex = m_noSelMapping[selectedIndex];
			else
				m_lastCmdIndex = selectedIndex;
			cmdList.SelectedIndex = m_lastCmdIndex;
			// With a 192-pixel client area, 12 rows fit; selected row 20 gives TopIndex 9, so row
			// 20 is the last visible row.
			int fitItems = cmdList.ClientSize.Height / cmdList.ItemHeight;
			cmdList.TopIndex = Math.Max(selectedIndex - fitItems + 1, 0);
		}

		private String GetCommandName(AbstractSubObjectCommand command)
		{
			return command.GetName();
		}

		/// <summary>
		/// Rows above the selection draw black, the selected row white, and later rows, not yet
		/// applied, gray. With no selection, m_lastCmdIndex sets the gray cut-off.
		/// </summary>
		private void cmdList_DrawItem(object sender, DrawItemEventArgs e)
		{
			if (e.Index >= 0)
			{
				e.DrawBackground();
				Brush brush = Brushes.Black;
				int selectedIndex = cmdList.SelectedIndex;
				if (selectedIndex < 0)
					selectedIndex = m_lastCmdIndex;
				else if (e.Index == selectedIndex)
					brush = Brushes.White;

				if (e.Index > selectedIndex)
					brush = Brushes.Gray;
				e.Graphics.DrawString(cmdList.Items[e.Index].ToString(), e.Font, brush, e.Bounds, StringFormat.GenericDefault);
				e.DrawFocusRectangle();
			}
		}

		/// <summary>
		/// With tryToUseNextCommand, the display state comes from the command after the current
		/// one, and nothing is done if there is no current command. Otherwise the current command
		/// is used, falling back to LastCommand. Each SubD property is assigned only when it
		/// differs.
		/// </summary>
		void SetCommandDisplayState(bool tryToUseNextCommand = true)
		{
			AbstractSubObjectCommand command = CommandStack.CurrentCommand;
			if (command == null)
			{
				if (!tryToUseNextCommand)
					command = CommandStack.LastCommand;

				if (command == null)
					return;
			}
			DisplayState state = command.DisplayStateDuringCommand;
			if (tryToUseNextCommand)
			{
				LinkedListNode<AbstractSubObjectCommand> commandNode = CommandStack.CurrentCommandNode;
				if (commandNode != null && commandNode.Next != null && commandNode.Next.Value != null)
					state = commandNode.Next.Value.DisplayStateDuringCommand;
			}
			if (state != null &&( state != null) )
			{
				DisplayMode mode = state.DisplayType;
				if (mode != this.SubD.DisplayMode)
					this.SubD.DisplayMode = mode;
				if (state.HideEdges != this.SubD.HideEdges)
					this.SubD.HideEdges= state.HideEdges;
				if (state.HideFaces != this.SubD.HideFaces)
					this.SubD.HideFaces = state.HideFaces;
				if (state.HideVertices != this.SubD.HideVertices)
					this.SubD.HideVertices = state.HideVertices;
				if (state.SubdivisionLevel != this.SubD.SubdivisionLevel)
					this.SubD.SubdivisionLevel = state.SubdivisionLevel;
			}
		}

		/// <summary>
		/// The IsShown check keeps selection changes made before the window appears from undoing or
		/// redoing.
		/// </summary>
		private void cmdList_SelectedIndexChanged(object sender, EventArgs e)
		{
			if (this.IsShown)
			{
				try
				{
					m_insideChange = true;
					ChangeIndex(cmdList.SelectedIndex);
				}
				finally
				{
					m_insideChange = false;
				}
			}
		}

		/// <summary>
		/// The row difference gives the number of Undo or Redo calls: moving from row 5 to row 2
		/// calls Undo 3 times and repaints rows 2 to 5. m_lastCmdIndex is clamped first in case the
		/// list shrank. A full mesh invalidate is skipped only for single forward steps during
		/// playback, unless the command is Mirror.
		/// </summary>
		void ChangeIndex(int newIndex)
		{
			if (m_lastCmdIndex == newIndex)
				return;

			int actualNewIndex = newIndex;
			int actualOldIndex = m_lastCmdIndex;
			if (m_hideSelectionCmds)
			{
				actualNewIndex = m_noSelMapping[newIndex];
				actualOldIndex = m_noSelMapping[m_lastCmdIndex];
			}
			
			int maxIndex = cmdList.Items.Count - 1;
			if (m_lastCmdIndex > maxIndex)
				m_lastCmdIndex = maxIndex;

			// Leaves any active command mode before the stack is moved.
			this.SubD.CommandModeManager.PopCommandMode(false);
			if (actualOldIndex > actualNewIndex)
			{
				for (int idx = newIndex; idx <= m_lastCmdIndex; ++idx)
					cmdList.Invalidate(cmdList.GetItemRectangle(idx));
				if (m_undoRedoOnListChange)
				{
					for (int index = actualNewIndex; index < actualOldIndex; ++index)
						this.SubD.SubDExec.Undo(CommandStack.StackChangeType.Undo);
				}
			}
			else
			{
				for (int idx = m_lastCmdIndex; idx <= newIndex; ++idx)
					cmdList.Invalidate(cmdList.GetItemRectangle(idx));
				if (m_undoRedoOnListChange)
				{
					for (int index = actualOldIndex; index < actualNewIndex; ++index)
						this.SubD.SubDExec.Redo(CommandStack.StackChangeType.Redo);
				}
			}

			// Outside playback, the page selection is refreshed when the stack has no current
			// command or stands on a poly-edge creation.
			if (!m_isPlaying)
			{
				if (this.CommandStack.CurrentCommand == null
					|| this.CommandStack.CurrentCommand.GetType() == typeof(CreatePolyEdgeCmd))
				{
					(Global.OpenContext.UserPage as EditSubdPMPage).SetSelection();
				}
			}
			if (m_undoRedoOnListChange)
			{
				SetCommandDisplayState(m_lastCmdIndex < actualNewIndex);
				bool fullInvalidate = false;
				if (m_fastStepCount > 1 || !m_isPlaying || !m_playingForward)
					fullInvalidate = true;
				else if (CommandStack.CurrentCommand != null && CommandStack.CurrentCommand.GetName() == CommandStrings.UISubDMod_Lbl_Mirror)
					fullInvalidate = true;
				if (fullInvalidate)
					SubD.Invalidate(ValidationTypes.Mesh | ValidationTypes.Orientation);
				SubD.UpdateMeshes();
				GlobalFramework.UICallback.RepaintMainWindow();
			}
			m_lastCmdIndex = newIndex;
		}

		/// <summary>
		/// Rebuilding recomputes m_noSelMapping and the selected row.
		/// </summary>
		private void hideSelCheck_CheckedChanged(object sender, EventArgs e)
		{
			PopulateCommandStackDisplay();
		}

		/// <summary>
		/// Blocks command updates in the document view while viewing-only mode is on.
		/// </summary>
		private void viewMode_CheckedChanged(object sender, EventArgs e)
		{
			DocViewHandler.BlockCommandUpdates = this.viewMode.Checked;
			AbstractExecutive.IconsNeedUpdate = true;
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
				components.Dispose();
			base.Dispose(disposing);
		}

		/// <summary>
		/// The two fast-step buttons and the save button are created hidden, and the fast-step ones
		/// disabled. The step and play buttons reach the fast-step handlers through their own click
		/// handlers.
		/// </summary>
		private void InitializeComponent()
		{
			ComponentResourceManager resources = new ComponentResourceManager(typeof(ScriptPlayer));
			this.fastStpBackBtn = new Button();
			this.fastStpForwardBtn = new Button();
			this.saveBtn = new Button();
			this.restoreBtn = new Button();
			this.playSpeed = new TrackBar();
			this.stepSpeed = new TrackBar();
			this.cmdList = new ListBox();
			this.viewMode = new CheckBox();
			this.playBackward = new Button();
			this.label2 = new Label();
			this.label1 = new Label();
			this.stepBackBtn = new Button();
			this.stepForwardBtn = new Button();
			this.gotoEndBtn = new Button();
			this.gotoStartBtn = new Button();
			this.playPauseBtn = new Button();
			((ISupportInitialize)(this.playSpeed)).BeginInit();
			((ISupportInitialize)(this.stepSpeed)).BeginInit();
			this.SuspendLayout();
			this.Font = SwUtilities.GetDialogFont();
			// 
			// fastStpBackBtn
			// 
			this.fastStpBackBtn.Enabled = false;
			this.fastStpBackBtn.FlatStyle = FlatStyle.Flat;
			this.fastStpBackBtn.Font = this.Font;
			this.fastStpBackBtn.Location = new Point(347, 210);
			this.fastStpBackBtn.Name = "fastStpBackBtn";
			this.fastStpBackBtn.Size = new Size(38, 23);
			this.fastStpBackBtn.TabIndex = 1;
			this.fastStpBackBtn.Text = "<<";
			this.fastStpBackBtn.UseVisualStyleBackColor = true;
			this.fastStpBackBtn.Visible = false;
			this.fastStpBackBtn.Click += new EventHandler(this.fastStpBackBtn_Click);
			// 
			// fastStpForwardBtn
			// 
			this.fastStpForwardBtn.Enabled = false;
			this.fastStpForwardBtn.FlatStyle = FlatStyle.Flat;
			this.fastStpForwardBtn.Font = this.Font;
			this.fastStpForwardBtn.Location = new Point(347, 146);
			this.fastStpForwardBtn.Name = "fastStpForwardBtn";
			this.fastStpForwardBtn.Size = new Size(38, 23);
			this.fastStpForwardBtn.TabIndex = 4;
			this.fastStpForwardBtn.Text = ">>";
			this.fastStpForwardBtn.UseVisualStyleBackColor = true;
			this.fastStpForwardBtn.Visible = false;
			this.fastStpForwardBtn.Click += new EventHandler(this.fastStpForwardBtn_Click);
			// 
			// saveBtn
			// 
			this.saveBtn.Font = this.Font;
			this.saveBtn.Location = new Point(318, 227);
			this.saveBtn.Name = "saveBtn";
			this.saveBtn.Size = new Size(114, 23);
			this.saveBtn.TabIndex = 5;
			this.saveBtn.Text = "Save Mesh State";
			this.saveBtn.UseVisualStyleBackColor = true;
			this.saveBtn.Visible = false;
			this.saveBtn.Click += new EventHandler(this.saveBtn_Click);
			// 
			// restoreBtn
			// 
			this.restoreBtn.Font = this.Font;
			this.restoreBtn.Location = new Point(10, 43);
			this.restoreBtn.Name = "restoreBtn";
			this.restoreBtn.Size = new Size(205, 23);
			this.restoreBtn.TabIndex = 6;
			this.restoreBtn.Text = "Reload Mesh State";
			this.restoreBtn.UseVisualStyleBackColor = true;
			this.restoreBtn.Click += new EventHandler(this.restoreBtn_Click);
			// 
			// playSpeed
			// 
			this.playSpeed.Font = this.Font;
			this.playSpeed.LargeChange = 1;
			this.playSpeed.Location = new Point(37, 82);
			this.playSpeed.Name = "playSpeed";
			this.playSpeed.Size = new Size(178, 45);
			this.playSpeed.TabIndex = 9;
			this.playSpeed.TickStyle = TickStyle.Both;
			this.playSpeed.Value = 1;
			this.playSpeed.Scroll += new EventHandler(this.playSpeed_Scroll);
			// 
			// stepSpeed
			// 
			this.stepSpeed.Font = this.Font;
			this.stepSpeed.LargeChange = 1;
			this.stepSpeed.Location = new Point(37, 142);
			this.stepSpeed.Minimum = 1;
			this.stepSpeed.Name = "stepSpeed";
			this.stepSpeed.Size = new Size(178, 45);
			this.stepSpeed.TabIndex = 10;
			this.stepSpeed.TickStyle = TickStyle.Both;
			this.stepSpeed.Value = 1;
			this.stepSpeed.Scroll += new EventHandler(this.stepSpeed_Scroll);
			// 
			// cmdList
			// 
			this.cmdList.Font = this.Font;
			this.cmdList.FormattingEnabled = true;
			this.cmdList.Location = new Point(222, 13);
			this.cmdList.Name = "cmdList";
			this.cmdList.Size = new Size(201, 199);
			this.cmdList.TabIndex = 13;
			this.cmdList.DrawItem += new DrawItemEventHandler(this.cmdList_DrawItem);
			this.cmdList.SelectedIndexChanged += new EventHandler(this.cmdList_SelectedIndexChanged);
			// 
			// viewMode
			// 
			this.viewMode.Font = this.Font;
			this.viewMode.AutoSize = true;
			this.viewMode.Location = new Point(10, 16);
			this.viewMode.Name = "viewMode";
			this.viewMode.Size = new Size(117, 17);
			this.viewMode.TabIndex = 17;
			this.viewMode.Text = "Viewing Only Mode";
			this.viewMode.UseVisualStyleBackColor = true;
			this.viewMode.CheckedChanged += new EventHandler(this.viewMode_CheckedChanged);
			// 
			// playBackward
			// 
			this.playBackward.FlatStyle = FlatStyle.Flat;
			this.playBackward.Font = this.Font;
			this.playBackward.BackgroundImage = (Image)resources.GetObject("playBackward.Image");
			this.playBackward.BackgroundImageLayout = ImageLayout.Zoom;
			this.playBackward.BackColor = Color.Transparent;
			this.playBackward.Location = new Point(64, 193);
			this.playBackward.Margin = new Padding(0);
			this.playBackward.Name = "playBackward";
			this.playBackward.Size = new Size(47, 23);
			this.playBackward.TabIndex = 18;
			this.playBackward.UseVisualStyleBackColor = true;
			this.playBackward.Click += new EventHandler(this.playBackward_Click);
			// 
			// label2
			// 
			this.label2.Font = this.Font;
			this.label2.BackgroundImage = (Image)resources.GetObject("label2.Image");
			this.label2.BackgroundImageLayout = ImageLayout.Zoom;
			this.label2.BackColor = Color.Transparent;
			this.label2.Location = new Point(7, 146);
			this.label2.Name = "label2";
			this.label2.Size = new Size(33, 27);
			this.label2.TabIndex = 12;
			// 
			// label1
			// 
			this.label1.Font = this.Font;
			this.label1.BackgroundImage = (Image)resources.GetObject("label1.Image");
			this.label1.BackgroundImageLayout = ImageLayout.Zoom;
			this.label1.BackColor = Color.Transparent;
			this.label1.Location = new Point(7, 91);
			this.label1.Name = "label1";
			this.label1.Size = new Size(33, 27);
			this.label1.TabIndex = 11;
			// 
			// stepBackBtn
			// 
			this.stepBackBtn.FlatStyle = FlatStyle.Flat;
			this.stepBackBtn.Font = this.Font;
			this.stepBackBtn.BackgroundImage = (Image)resources.GetObject("stepBackBtn.Image");
			this.stepBackBtn.BackgroundImageLayout = ImageLayout.Zoom;
			this.stepBackBtn.BackColor = Color.Transparent;
			this.stepBackBtn.Location = new Point(37, 193);
			this.stepBackBtn.Name = "stepBackBtn";
			this.stepBackBtn.Size = new Size(27, 23);
			this.stepBackBtn.TabIndex = 8;
			this.stepBackBtn.UseVisualStyleBackColor = true;
			this.stepBackBtn.Click += new EventHandler(this.stepBackBtn_Click);
			// 
			// stepForwardBtn
			// 
			this.stepForwardBtn.FlatStyle = FlatStyle.Flat;
			this.stepForwardBtn.Font = this.Font;
			this.stepForwardBtn.BackgroundImage = (Image)resources.GetObject("stepForwardBtn.Image");
			this.stepForwardBtn.BackgroundImageLayout = ImageLayout.Zoom;
			this.stepForwardBtn.BackColor = Color.Transparent;
			this.stepForwardBtn.Location = new Point(161, 193);
			this.stepForwardBtn.Name = "stepForwardBtn";
			this.stepForwardBtn.Size = new Size(27, 23);
			this.stepForwardBtn.TabIndex = 7;
			this.stepForwardBtn.UseVisualStyleBackColor = true;
			this.stepForwardBtn.Click += new EventHandler(this.stepForwardBtn_Click);
			// 
			// gotoEndBtn
			// 
			this.gotoEndBtn.FlatStyle = FlatStyle.Flat;
			this.gotoEndBtn.Font = this.Font;
			this.gotoEndBtn.BackgroundImage = (Image)resources.GetObject("gotoEndBtn.Image");
			this.gotoEndBtn.BackgroundImageLayout = ImageLayout.Zoom;
			this.gotoEndBtn.BackColor = Color.Transparent;
			this.gotoEndBtn.Location = new Point(188, 193);
			this.gotoEndBtn.Name = "gotoEndBtn";
			this.gotoEndBtn.Size = new Size(27, 23);
			this.gotoEndBtn.TabIndex = 3;
			this.gotoEndBtn.UseVisualStyleBackColor = true;
			this.gotoEndBtn.Click += new EventHandler(this.gotoEndBtn_Click);
			// 
			// gotoStartBtn
			// 
			this.gotoStartBtn.FlatStyle = FlatStyle.Flat;
			this.gotoStartBtn.Font = this.Font;
			this.gotoStartBtn.BackgroundImage = (Image)resources.GetObject("gotoStartBtn.Image");
			this.gotoStartBtn.BackgroundImageLayout = ImageLayout.Zoom;
			this.gotoStartBtn.BackColor = Color.Transparent;
			this.gotoStartBtn.Location = new Point(10, 193);
			this.gotoStartBtn.Name = "gotoStartBtn";
			this.gotoStartBtn.Size = new Size(27, 23);
			this.gotoStartBtn.TabIndex = 2;
			this.gotoStartBtn.UseVisualStyleBackColor = true;
			this.gotoStartBtn.Click += new EventHandler(this.gotoStartBtn_Click);
			// 
			// playPauseBtn
			// 
			this.playPauseBtn.FlatStyle = FlatStyle.Flat;
			this.playPauseBtn.Font = this.Font;
			this.playPauseBtn.BackgroundImage = (Image)resources.GetObject("playPauseBtn.Image");
			this.playPauseBtn.BackgroundImageLayout = ImageLayout.Zoom;
			this.playPauseBtn.BackColor = Color.Transparent;
			this.playPauseBtn.Location = new Point(114, 193);
			this.playPauseBtn.Name = "playPauseBtn";
			this.playPauseBtn.Size = new Size(47, 23);
			this.playPauseBtn.TabIndex = 0;
			this.playPauseBtn.UseVisualStyleBackColor = true;
			this.playPauseBtn.Click += new EventHandler(this.playPauseBtn_Click);
			// 
			// ScriptPlayer
			// 
			this.AutoScaleDimensions = new SizeF(6F, 13F);
			this.AutoScaleMode = AutoScaleMode.Font;
			this.ClientSize = new Size(460, 315);
			this.Size = new Size(460, 315);
			this.Controls.Add(this.playBackward);
			this.Controls.Add(this.viewMode);
			this.Controls.Add(this.cmdList);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.stepSpeed);
			this.Controls.Add(this.playSpeed);
			this.Controls.Add(this.stepBackBtn);
			this.Controls.Add(this.stepForwardBtn);
			this.Controls.Add(this.restoreBtn);
			this.Controls.Add(this.saveBtn);
			this.Controls.Add(this.fastStpForwardBtn);
			this.Controls.Add(this.gotoEndBtn);
			this.Controls.Add(this.gotoStartBtn);
			this.Controls.Add(this.fastStpBackBtn);
			this.Controls.Add(this.playPauseBtn);
			this.Name = "ScriptPlayer";
			this.ShowIcon = false;
			this.Text = "Command Stack Player";
			this.TopMost = true;
			((ISupportInitialize)(this.playSpeed)).EndInit();
			((ISupportInitialize)(this.stepSpeed)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}

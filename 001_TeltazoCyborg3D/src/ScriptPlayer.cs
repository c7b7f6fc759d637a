/*
 * A floating, always-on-top window that lists the undo stack of the SubD object being edited and
 * lets the user move through it by undoing and redoing commands. PopulateCommandStackDisplay fills
 * the list with an "Initial State" row and one numbered row per command. Selecting a row runs
 * ChangeIndex, which undoes or redoes the difference and then refreshes the mesh and its display
 * state. The step buttons, a BackgroundWorker playback loop and the stack's own ListChanged event
 * all move that selection. The shared flags m_insideChange, m_stepping and m_undoRedoOnListChange
 * keep these paths from re-entering each other.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Text;
using System.Drawing;
using System.Collections.Generic;

using System.ComponentModel;
using Teltazo.VPGASubObjectCommands;
using Teltazo.WPFCommon;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGASubObjectCommands.Resources.Strings;
using Teltazo.VPGAGraphManager;
using System.Threading;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.Cyborg3D
{
    public class ScriptPlayer : FloatingWindow
    {
        /// <summary>
        /// Invalidation mask passed to SubD.Invalidate whenever the mesh must be rebuilt after
        /// moving through the stack or reloading it.
        /// </summary>
        private const ValidationTypes SubDInvalidationFlags = (ValidationTypes)0x7FFDF;

        /// <summary>
        /// Set by the two play buttons and read by the worker loop. InternalPlay clears it at
        /// either end of the list, and worker completion clears it too. ChangeIndex also reads it
        /// when choosing whether to invalidate geometry.
        /// </summary>
        private bool m_isPlaying = false;
        /// <summary>
        /// A fresh worker is created each time playback starts, and the field then refers to it.
        /// </summary>
        private BackgroundWorker m_worker = null;
        /// <summary>
        /// Pause between playback steps. playSpeed_Scroll replaces it; until the slider is first
        /// moved the 1000 ms default applies.
        /// </summary>
        private TimeSpan m_stepDuration = TimeSpan.FromMilliseconds(1000);
        /// <summary>
        /// Number of Undo or Redo calls made per button press on the undo/redo branch. It comes
        /// from stepSpeed, whose minimum is 1.
        /// </summary>
        private int m_fastStepCount = 1;
        private bool m_playingForward = true;
        /// <summary>
        /// When false, ChangeIndex only repaints the list rows and applies no undo or redo, because
        /// the stack has already changed by itself.
        /// </summary>
        private bool m_undoRedoOnListChange = true;
        /// <summary>
        /// m_stepping blocks a nested selection move while one is in progress. m_insideChange is
        /// true while this window changes the stack itself, so the resulting ListChanged
        /// notifications are ignored.
        /// </summary>
        bool m_stepping = false, m_insideChange = false;
        /// <summary>
        /// Copy of the control mesh taken before a command was first undone from a step-back
        /// button, keyed by that command. Entries are only added here; later undos of the same
        /// command keep the first copy.
        /// </summary>
        private Dictionary<AbstractSubObjectCommand, IwPolyBrep> savedPolyBrep = new Dictionary<AbstractSubObjectCommand, IwPolyBrep>();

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

        [DllImport("user32.dll")]
        public static extern int SetParent(int child, int parent);

        #region Constructor

        /// <summary>
        /// Places the window at the position supplied by the UI callback, then builds the controls
        /// and runs the shared setup.
        /// </summary>
        public ScriptPlayer()
        {
            this.Left = (int)GlobalFramework.UICallback.NewWindowLeft();
            this.Top = (int)GlobalFramework.UICallback.NewWindowTop();

            InitializeComponent();

            OneTimeInit();
        }

        /// <summary>
        /// The base constructor takes the explicit position; the rest matches the default
        /// constructor.
        /// </summary>
        public ScriptPlayer(int left, int top) : base(left, top)
        {
            InitializeComponent();

            OneTimeInit();
        }

        /// <summary>
        /// Init may set ForceNewWindow to true when there is no SubD or reading the stack fails.
        /// Owner drawing and localized text are applied only when it stays false, so the reset to
        /// false must come before Init.
        /// </summary>
        private void OneTimeInit()
        {
            if (Global.PlatformSettings.ApplicationColorTheme == UIColorThemeType.Dark)
                BackColor = Color.Gainsboro;
            else
                BackColor = Color.WhiteSmoke;

            ForceNewWindow = false;

            Init();

            // always in viewing mode
            viewMode.Checked = true;

            // Removing the handler before adding it keeps it attached exactly once.
            FormClosing -= ScriptPlayer_FormClosing;
            FormClosing += ScriptPlayer_FormClosing;

            VisibleChanged += ScriptPlayer_VisibleChanged;

            if (!ForceNewWindow)
            {
                // Owner drawing hands row painting to cmdList_DrawItem, which colours rows by
                // their position relative to the selection.
                cmdList.DrawMode = DrawMode.OwnerDrawFixed;
                cmdList.ItemHeight = 16;

                SetText();
            }
        }

        public bool ForceNewWindow { get; set; }

        /// <summary>
        /// Null whenever the current editing object is not a VPGASubDObject.
        /// </summary>
        private VPGASubDObject SubD
        {
            get { return Global.CurrentEditingObject as VPGASubDObject; }
        }

        /// <summary>
        /// Dereferences SubD without a check, so it is valid only while SubD is non-null. Init
        /// relies on its null test and its catch for this.
        /// </summary>
        private CommandStack CommandStack
        {
            get { return SubD.SubDExec.CommandStack; }
        }

        protected override void OnDeactivate(EventArgs e)
        {
            base.OnDeactivate(e);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            GlobalUI.SubDHistoryWindow = null;
        }

        protected override void OnClosed(EventArgs e)
        {
            GlobalUI.SubDHistoryWindow = null;
            base.OnClosed(e);
        }

        #endregion

        /// <summary>
        /// Marks toolbar icons for refresh and re-reads the stack, which also re-attaches the
        /// ListChanged handler.
        /// </summary>
        public void ResetForm()
        {
            AbstractExecutive.IconsNeedUpdate = true;

            Init();
        }

        #region Event Handlers

        /// <summary>
        /// On success the list is rebuilt and the ListChanged handler is attached once. If there is
        /// no SubD, or any step throws, only ForceNewWindow is set to true.
        /// </summary>
        private void Init()
        {
            try
            {
                if (SubD == null) { ForceNewWindow = true; return; }

                PopulateCommandStackDisplay();

                CommandStack.ListChanged -= CommandStack_ListChanged;
                CommandStack.ListChanged += CommandStack_ListChanged;
            }
            catch (Exception)
            {
                ForceNewWindow = true;
            }
        }

        /// <summary>
        /// Every tooltip shares one ToolTip instance. The two image-only labels get their
        /// descriptions as tooltips.
        /// </summary>
        private void SetText()
        {
            Text = CommandStrings.ScriptPlayer_Lbl_CmdStackPlayer;
            saveBtn.Text = CommandStrings.ScriptPlayer_Lbl_SaveMesh;
            restoreBtn.Text = CommandStrings.ScriptPlayer_Lbl_RestoreMesh;
            viewMode.Text = CommandStrings.ScriptPlayer_Lbl_ViewMode;

            ToolTip tt = new ToolTip();
            tt.SetToolTip(gotoStartBtn, CommandStrings.ScriptPlayer_Tip_GotoStart);
            tt.SetToolTip(gotoEndBtn, CommandStrings.ScriptPlayer_Tip_GotoEnd);
            tt.SetToolTip(stepBackBtn, CommandStrings.ScriptPlayer_Tip_StepBack);
            tt.SetToolTip(stepForwardBtn, CommandStrings.ScriptPlayer_Tip_StepForward);
            tt.SetToolTip(fastStpBackBtn, CommandStrings.ScriptPlayer_Tip_FastStepBack);
            tt.SetToolTip(fastStpForwardBtn, CommandStrings.ScriptPlayer_Tip_FastStepForward);
            tt.SetToolTip(playPauseBtn, CommandStrings.ScriptPlayer_Tip_PlayPause);
            tt.SetToolTip(playSpeed, CommandStrings.ScriptPlayer_Tip_PlaySpeed);
            tt.SetToolTip(stepSpeed, CommandStrings.ScriptPlayer_Tip_StepCount);
            tt.SetToolTip(saveBtn, CommandStrings.ScriptPlayer_Tip_SaveMesh);
            tt.SetToolTip(restoreBtn, CommandStrings.ScriptPlayer_Tip_RestoreMesh);
            tt.SetToolTip(cmdList, CommandStrings.ScriptPlayer_Tip_Stack);
            tt.SetToolTip(viewMode, CommandStrings.ScriptPlayer_Tip_ViewMode);
            tt.SetToolTip(playBackward, CommandStrings.ScriptPlayer_Tip_PlayBackwards);
            tt.SetToolTip(label1, CommandStrings.ScriptPlayer_Lbl_PlaySpeed);
            tt.SetToolTip(label2, CommandStrings.ScriptPlayer_Lbl_StepCount);
        }

        /// <summary>
        /// Detaches from the stack, and in viewing mode redoes up to the end of the list before the
        /// window closes. OneTimeInit always checks viewMode.
        /// </summary>
        private void ScriptPlayer_FormClosing(object sender, FormClosingEventArgs e)
        {
            AbstractExecutive.IconsNeedUpdate = true;

            if (SubD != null)
                CommandStack.ListChanged -= CommandStack_ListChanged;

            if (viewMode.Checked)
            {
                // gotoEndBtn_Click ignores its arguments, so nulls are passed.
                gotoEndBtn_Click(null, null);
            }

            GlobalUI.SubDHistoryWindow = null;
        }

        /// <summary>
        /// Hiding the window does the same cleanup as closing it, except that
        /// GlobalUI.SubDHistoryWindow is left in place.
        /// </summary>
        private void ScriptPlayer_VisibleChanged(object sender, EventArgs e)
        {
            if (!Visible)
            {
                AbstractExecutive.IconsNeedUpdate = true;

                if (SubD != null)
                    CommandStack.ListChanged -= CommandStack_ListChanged;

                if (viewMode.Checked)
                    gotoEndBtn_Click(null, null);
            }
        }

        /// <summary>
        /// CREATED and CLEARED rebuild the whole list. UNDID and REDID coming from outside this
        /// window move the selection one row, calling the step handlers with a null sender so they
        /// take the selection branch. Notifications arriving while m_insideChange is set come from
        /// this window's own changes and are skipped.
        /// </summary>
        private void CommandStack_ListChanged(CommandStack.StackChangeType changeType)
        {
            if (changeType == CommandStack.StackChangeType.CREATED
                || changeType == CommandStack.StackChangeType.CLEARED)
            {
                PopulateCommandStackDisplay();
            }
            else
            {
                if (!m_insideChange)
                {
                    if (changeType == CommandStack.StackChangeType.UNDID)
                    {
                        try
                        {
                            // With this flag off, the resulting selection change only repaints
                            // rows. The undo has already happened, and repeating it would move the
                            // model twice.
                            m_undoRedoOnListChange = false;
                            stepBackBtn_Click(null, null);
                        }
                        finally
                        {
                            m_undoRedoOnListChange = true;
                        }
                    }
                    else if (changeType == CommandStack.StackChangeType.REDID)
                    {
                        try
                        {
                            m_undoRedoOnListChange = false;
                            stepForwardBtn_Click(null, null);
                        }
                        finally
                        {
                            m_undoRedoOnListChange = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Toggles playback. A click while playing in either direction stops the loop after its
        /// current step. Both buttons share m_isPlaying, so the backward button also stops forward
        /// play.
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
        /// Starts a worker only when the toggle has just turned playback on, passing the direction
        /// as the work argument.
        /// </summary>
        private void LaunchWorker()
        {
            if (m_isPlaying)
            {
                m_worker = new BackgroundWorker();
                m_worker.DoWork += PlayCommands;
                m_worker.RunWorkerCompleted += m_worker_RunWorkerCompleted;
                m_worker.WorkerSupportsCancellation = true;
                m_worker.RunWorkerAsync(m_playingForward);
            }
        }

        /// <summary>
        /// Runs however the loop ended, including the early return or an exception, so the next
        /// play click starts again.
        /// </summary>
        private void m_worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            m_isPlaying = false;
        }

        /// <summary>
        /// Runs on the worker thread. Each pass runs InternalPlay synchronously on the UI thread
        /// through Invoke, then sleeps m_stepDuration. m_insideChange stays true for the whole
        /// loop, and gizmo visibility is restored in the finally block.
        /// </summary>
        private void PlayCommands(object sender, DoWorkEventArgs e)
        {
            bool origGizVis = GizmoCommandMode.DisplayTransformGizmos;

            bool playForward = (bool)e.Argument;

            try
            {
                m_insideChange = true;
                // hide transform gizmo when playing
                GizmoCommandMode.DisplayTransformGizmos = false;
                while (m_isPlaying)
                {
                    if (cmdList.InvokeRequired)
                        cmdList.Invoke(new Action(() => InternalPlay(playForward)));
                    else
                        InternalPlay(playForward);

                    // A null current node ends playback at once.
                    if (SubD.SubDExec.CommandStack.CurrentCommandNode == null) return;
                    // No sleep after reaching the last node, so the loop exits without a final
                    // delay.
                    if (SubD.SubDExec.CommandStack.CurrentCommandNode.Next != null)
                        Thread.Sleep(m_stepDuration);
                }
            }
            finally
            {
                GizmoCommandMode.DisplayTransformGizmos = origGizVis;

                m_insideChange = false;
            }
        }

        /// <summary>
        /// Passes this as the sender, so the fast-step handlers take their undo/redo branch for
        /// m_fastStepCount steps. Playback stops when the selection reaches the last row (forward)
        /// or row 0 (backward).
        /// </summary>
        private void InternalPlay(bool playForward)
        {
            if (playForward)
            {
                fastStpForwardBtn_Click(this, null);
                m_isPlaying = (cmdList.SelectedIndex != (cmdList.Items.Count - 1));
            }
            else
            {
                fastStpBackBtn_Click(this, null);
                m_isPlaying = (cmdList.SelectedIndex != 0);
            }

            cmdList.Refresh();
        }

        /// <summary>
        /// A real button click has a non-null sender and undoes. A call from
        /// CommandStack_ListChanged passes null and only moves the selection.
        /// </summary>
        private void stepBackBtn_Click(object sender, EventArgs e)
        {
            fastStpBackBtn_Click(sender, e);
        }

        /// <summary>
        /// Two modes, chosen by sender. With a non-null sender, each of m_fastStepCount steps
        /// stores a mesh copy for the current command and then calls Undo. With a null sender, the
        /// selection moves back one row and no undo is applied.
        /// </summary>
        private void fastStpBackBtn_Click(object sender, EventArgs e)
        {
            try
            {
                if (sender != null)
                {
                    // save the current mesh before undoing a command
                    for (int i = 0; i < m_fastStepCount; i++)
                    {
                        AbstractGeomObject geomObj = Global.CurrentEditingObject;
                        AbstractSubObjectCommand cmd = geomObj.AbsExecutive.CommandStack.CurrentCommand;
                        VPGASubDObject subD = geomObj as VPGASubDObject;
                        if (subD != null && cmd != null)
                        {
                            // A copy is needed because the live control mesh changes on Undo.
                            IwPolyBrep oldMesh = subD.SubDExec.ControlMesh.CopyWithStream();
                            if (!savedPolyBrep.ContainsKey(cmd))
                                savedPolyBrep.Add(cmd, oldMesh);
                        }
                        geomObj.Undo();
                    }
                    PopulateCommandStackDisplay();
                    Global.RepaintAllViews();
                }
                else
                {
                    m_insideChange = true;
                    if (!m_stepping)
                    {
                        try
                        {
                            m_stepping = true;
                            // Clamped at row 0. With row 0 or -1 selected, Math.Max gives 0.
                            cmdList.SelectedIndex = Math.Max(0, cmdList.SelectedIndex - 1);
                        }
                        finally { m_stepping = false; }
                    }
                }
            }
            finally { m_insideChange = false; }
        }

        /// <summary>
        /// Undoes once per row above row 0, so with row 3 selected, three Undo calls reach "Initial
        /// State". A mesh copy is stored for each command first, as in fastStpBackBtn_Click.
        /// </summary>
        private void gotoStartBtn_Click(object sender, EventArgs e)
        {
            try
            {
                m_insideChange = true;
                // The row index equals the number of applied commands when selection commands are
                // not hidden.
                for (int i = cmdList.SelectedIndex; i > 0; i--)
                {
                    AbstractGeomObject geomObj = Global.CurrentEditingObject;
                    AbstractSubObjectCommand cmd = geomObj.AbsExecutive.CommandStack.CurrentCommand;
                    VPGASubDObject subD = geomObj as VPGASubDObject;
                    if (subD != null)
                    {
                        IwPolyBrep oldMesh = new IwPolyBrep(subD.SubDExec.ControlMesh, false, false);
                        if (!savedPolyBrep.ContainsKey(cmd))
                            savedPolyBrep.Add(cmd, oldMesh);
                    }
                    geomObj.Undo();
                }
                PopulateCommandStackDisplay();
                Global.RepaintAllViews();
            }
            finally { m_insideChange = false; }
        }

        /// <summary>
        /// Same sender rule as stepBackBtn_Click, in the redo direction.
        /// </summary>
        private void stepForwardBtn_Click(object sender, EventArgs e)
        {
            fastStpForwardBtn_Click(sender, e);
        }

        /// <summary>
        /// Checks face, edge and vertex counts in that order and shows a message box at the first
        /// mismatch. It then matches each vertex of poly1 to poly2 by UniqueId and accepts it
        /// within that vertex's tolerance. Vertices with no id match are located by a point solve.
        /// Nothing is returned; message boxes are the only output.
        /// </summary>
        private void TestSameGeometryAndTopology(IwPolyBrep poly1, IwPolyBrep poly2)
        {
            // face count
            var faces1 = poly1.GetPolyFaces();
            var faces2 = poly2.GetPolyFaces();
            if (faces1.Size != faces2.Size)
            {
                MessageBox.Show("Face count mismatch");
                return;
            }
            // edge count
            var edges1 = poly1.GetPolyEdges();
            var edges2 = poly2.GetPolyEdges();
            if (edges1.Size != edges2.Size)
            {
                MessageBox.Show("Edge count mismatch");
                return;
            }
            // vertex count and geometry
            var verts1 = poly1.GetPolyVertices();
            var verts2 = poly2.GetPolyVertices();
            if (verts1.Size != verts2.Size)
            {
                MessageBox.Show("Vertex count mismatch");
                return;
            }
            // One solution array, sized 4, is reused for every vertex solve.
            var resultB = new IwSolutionArray(4);
            foreach (IwPolyVertex v in verts1)
            {
                // find the equiv vertex in mesh2
                IwPolyVertex vEquiv = poly2.IDMappersGetPolyVertex(v.UniqueId);
                if (vEquiv != null)
                {
                    // Counts as a match when the mapped vertex lies within the first vertex's own
                    // tolerance.
                    if (vEquiv.Point.DistanceBetween(v.Point) <= v.Tolerance)
                        continue;
                }
                else
                {
                    // Intersects the point with poly2 at poly2's tolerance and asks for the hit
                    // objects, the first of which is tested as a vertex.
                    IwPolySolver.PolyBrepPointSolve(poly2, v.Point,
                                                    IwSolverOperationType.iwsoINTERSECT,
                                                    IwSolutionRequestedType.iwsrtOBJECT, poly2.Tolerance, 0,
                                                    null, resultB);
                    if (resultB.Size > 0)
                    {
                        var result = resultB[0];
                        IwPolyVertex oVert = result.m_apObjects[0] as IwPolyVertex;
                        if (oVert != null)
                        {
                            double d = oVert.Point.DistanceBetween(v.Point);
                            double tol = v.Tolerance;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// With a non-null sender, it calls Redo m_fastStepCount times. After each Redo the current
        /// command is the one just redone, and its mesh is compared with the copy saved when it was
        /// undone, if there is one. With a null sender, the selection moves forward one row.
        /// </summary>
        private void fastStpForwardBtn_Click(object sender, EventArgs e)
        {
            try
            {
                if (sender != null)
                {
                    // compare the redone mesh with the one saved before the command was undone
                    for (int i = 0; i < m_fastStepCount; i++)
                    {
                        AbstractGeomObject geomObj = Global.CurrentEditingObject;
                        geomObj.Redo();
                        AbstractSubObjectCommand cmd = geomObj.AbsExecutive.CommandStack.CurrentCommand;
                        VPGASubDObject subD = geomObj as VPGASubDObject;
                        if (subD != null)
                        {
                            if (savedPolyBrep.ContainsKey(cmd))
                            {
                                var oldMesh = savedPolyBrep[cmd];
                                var newMesh = subD.SubDExec.ControlMesh;
                                TestSameGeometryAndTopology(oldMesh, newMesh);
                            }
                        }
                    }
                    PopulateCommandStackDisplay();
                    Global.RepaintAllViews();
                }
                else
                {
                    m_insideChange = true;
                    if (!m_stepping)
                    {
                        try
                        {
                            m_stepping = true;
                            // Clamped at the last row. With 5 rows and row 4 selected, Math.Min(4,
                            // 5) keeps 4.
                            cmdList.SelectedIndex = Math.Min(cmdList.Items.Count - 1, cmdList.SelectedIndex + 1);
                        }
                        finally { m_stepping = false; }
                    }
                }
            }
            finally { m_insideChange = false; }
        }

        /// <summary>
        /// The Redo count is the row total minus the selected row. For 6 rows with row 2 selected,
        /// Redo is called 4 times. Each redone command is checked against its saved mesh.
        /// </summary>
        private void gotoEndBtn_Click(object sender, EventArgs e)
        {
            try
            {
                m_insideChange = true;
                for (int i = cmdList.Items.Count - cmdList.SelectedIndex; i > 0; i--)
                {
                    AbstractGeomObject geomObj = Global.CurrentEditingObject;
                    // The early return skips the list rebuild, but the finally block still clears
                    // m_insideChange.
                    if (geomObj == null) return;
                    geomObj.Redo();
                    AbstractSubObjectCommand cmd = geomObj.AbsExecutive.CommandStack.CurrentCommand;
                    VPGASubDObject subD = geomObj as VPGASubDObject;
                    if (subD != null && cmd != null)
                    {
                        if (savedPolyBrep.ContainsKey(cmd))
                        {
                            var oldMesh = savedPolyBrep[cmd];
                            var newMesh = subD.SubDExec.ControlMesh;
                            TestSameGeometryAndTopology(oldMesh, newMesh);
                        }
                    }
                }
                PopulateCommandStackDisplay();
                Global.RepaintAllViews();
            }
            finally { m_insideChange = false; }
        }

        private void saveBtn_Click(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Re-edits the current SubD and makes it the editing object again. It re-attaches
        /// ListChanged to the stack read through CommandStack. It then rebuilds the list,
        /// invalidates and rebuilds the meshes, and repaints.
        /// </summary>
        private void restoreBtn_Click(object sender, EventArgs e)
        {
            VPGASubDObject subD = Global.CurrentEditingObject as VPGASubDObject;
            if (subD != null)
            {
                // need to re-edit the SubD in order to restore it
                subD.Edit(default(EditOptionsFlags));
                CommandStack.ListChanged -= CommandStack_ListChanged;
                CommandStack.ListChanged += CommandStack_ListChanged;

                GlobalFramework.UICallback.SetEditingObject(subD, false);
            }

            // SubD reads Global.CurrentEditingObject afresh, so this checks the object after
            // SetEditingObject.
            if (SubD == null) return;

            PopulateCommandStackDisplay();
            SubD.Invalidate(SubDInvalidationFlags);
            SubD.UpdateMeshes();

            GlobalFramework.UICallback.RepaintMainWindow();
        }

        /// <summary>
        /// Milliseconds are 2000 minus 200 per slider step, floored at 50. A value of 1 gives 1800
        /// ms, and 10 gives 0, which is raised to 50.
        /// </summary>
        private void playSpeed_Scroll(object sender, EventArgs e)
        {
            m_stepDuration = TimeSpan.FromMilliseconds(Math.Max(2000 - playSpeed.Value * 200, 50));
        }

        /// <summary>
        /// The slider's minimum of 1 keeps at least one undo or redo per press.
        /// </summary>
        private void stepSpeed_Scroll(object sender, EventArgs e)
        {
            m_fastStepCount = stepSpeed.Value;
        }

        #endregion

        #region Support

        /// <summary>
        /// Rows are numbered from 1 and zero-padded to the digit count of the command total; with
        /// 12 commands the first row reads "01)  " plus its name. m_lastCmdIndex is set before
        /// SelectedIndex, so the SelectedIndexChanged that follows reaches ChangeIndex with no
        /// difference and applies no undo or redo.
        /// </summary>
        private void PopulateCommandStackDisplay()
        {
            // NOTE: this can be a costly process if there are large numbers of commands in the stack

            cmdList.Items.Clear();

            cmdList.Items.Add("Initial State");
            m_noSelMapping.Clear();

            if (m_hideSelectionCmds)
            {
                // removes all selection commands from the display

                int j = -1, i = -1;
                foreach (var cmd in CommandStack.Commands)
                {
                    i++;
                    // Selection commands are recognised by the runtime type name "SelectionCmd".
                    if (cmd.GetType().Name == "SelectionCmd") continue;
                    j++;
                    m_noSelMapping.Add(j, i);
                }
            }

            int stackIndex = 1;
            // Digit count of the largest row number, which sets the zero-padding width.
            int iWidth = m_hideSelectionCmds ? m_noSelMapping.Count.ToString().Length : CommandStack.Commands.Count.ToString().Length;

            StringBuilder strFormat = new StringBuilder();
            for (int i = 0; i < iWidth; i++) strFormat.Append("0");

            int selected = 0;
            foreach (var cmd in CommandStack.Commands)
            {
                // Row of the current command. It stays 0, "Initial State", when no command is
                // current.
                if (cmd == CommandStack.CurrentCommand) selected = stackIndex;
                if (m_hideSelectionCmds && cmd.GetType().Name == "SelectionCmd") continue;

                cmdList.Items.Add(stackIndex++.ToString(strFormat.ToString()) + ")  " + GetCommandName(cmd));
            }

            // In hidden mode the row is translated through m_noSelMapping.
            if (m_hideSelectionCmds)
                m_lastCmdIndex = m_noSelMapping[selected];
            else
                m_lastCmdIndex = selected;

            cmdList.SelectedIndex = m_lastCmdIndex;

            // Scrolls so the selected row is the last one visible. With 12 visible rows and row 20
            // selected, TopIndex becomes 9.
            int itemsPerView = cmdList.ClientSize.Height / cmdList.ItemHeight;
            cmdList.TopIndex = Math.Max(selected - itemsPerView + 1, 0);
        }

        private string GetCommandName(AbstractSubObjectCommand command)
        {
            return command.GetName();
        }

        #endregion

        #region Drawing

        /// <summary>
        /// The selected row is drawn red, rows after it grey as not applied, and earlier rows
        /// black. With no selection, m_lastCmdIndex sets the grey cut-off.
        /// </summary>
        private void cmdList_DrawItem(object sender, DrawItemEventArgs e)
        {
            if (e.Index < 0) return;

            // redraw
            e.DrawBackground();

            Brush brush = Brushes.Black;

            int selIndex = cmdList.SelectedIndex;
            if (selIndex < 0)
                selIndex = m_lastCmdIndex;
            else if (e.Index == selIndex)
                brush = Brushes.Red;

            if (e.Index > selIndex)
                brush = Brushes.Gray;

            // draw the text
            e.Graphics.DrawString(cmdList.Items[e.Index].ToString(), e.Font, brush, e.Bounds, StringFormat.GenericDefault);

            e.DrawFocusRectangle();
        }

        /// <summary>
        /// Copies display mode, edge, face and vertex hiding, and subdivision level from a
        /// command's display state onto the SubD, assigning only the values that differ. With no
        /// current command, LastCommand is used only when not moving forward.
        /// </summary>
        private void SetCommandDisplayState(bool tryToUseNextCommand = true)
        {
            AbstractSubObjectCommand cmd = CommandStack.CurrentCommand;
            if (cmd == null) {

                if (!tryToUseNextCommand)
                    cmd = CommandStack.LastCommand;

                if (cmd == null)
                    return;
            }

            DisplayState disp_state = cmd.DisplayStateDuringCommand;

            // if we are going forward, ask the next command if it cares what the display state is
            if (tryToUseNextCommand)
            {
                var cmdNode = CommandStack.CurrentCommandNode;
                if (cmdNode != null
                    && cmdNode.Next != null
                    && cmdNode.Next.Value != null)
                {
                    // When moving forward, the next command's preferred display state replaces the
                    // current one.
                    disp_state = cmdNode.Next.Value.DisplayStateDuringCommand;
                }
            }

            if (disp_state != null)
            {
                var disp_mode = disp_state.DisplayType;
                if (disp_mode != SubD.DisplayMode)
                    SubD.DisplayMode = disp_mode;

                if (disp_state.HideEdges != SubD.HideEdges)
                    SubD.HideEdges = disp_state.HideEdges;

                if (disp_state.HideFaces != SubD.HideFaces)
                    SubD.HideFaces = disp_state.HideFaces;

                if (disp_state.HideVertices != SubD.HideVertices)
                    SubD.HideVertices = disp_state.HideVertices;

                if (disp_state.SubdivisionLevel != SubD.SubdivisionLevel)
                    SubD.SubdivisionLevel = disp_state.SubdivisionLevel;
            }
        }


        /// <summary>
        /// Row currently applied, counted in list rows.
        /// </summary>
        int m_lastCmdIndex;
        /// <summary>
        /// When true, selection commands are left out of the list, and m_noSelMapping translates
        /// visible rows to stack positions.
        /// </summary>
        bool m_hideSelectionCmds = false;
        /// <summary>
        /// Maps each visible command index to its position in CommandStack.Commands.
        /// </summary>
        private Dictionary<int, int> m_noSelMapping = new Dictionary<int, int>();

        /// <summary>
        /// Selection changes are ignored until the form has been shown.
        /// </summary>
        private void cmdList_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (IsShown)
            {
                try
                {
                    m_insideChange = true;
                    ChangeIndex(cmdList.SelectedIndex);
                }
                finally { m_insideChange = false; }
            }
        }

        // Index is 0 based
        // undo commands until we are at the new index - 1
        private void ChangeIndex(int newIndex)
        {
            // An unchanged row means nothing to do. This is what makes the SelectedIndex set by
            // PopulateCommandStackDisplay harmless.
            if (m_lastCmdIndex == newIndex)
                return;

            // Row positions, translated to stack positions when selection commands are hidden.
            int actualNewIndex = newIndex;
            int actualOldIndex = m_lastCmdIndex;

            if (m_hideSelectionCmds)
            {
                actualNewIndex = m_noSelMapping[newIndex];
                actualOldIndex = m_noSelMapping[m_lastCmdIndex];
            }

            // Keeps m_lastCmdIndex inside the list after it has shrunk.
            int maxIndex = cmdList.Items.Count - 1;
            if (m_lastCmdIndex > maxIndex) m_lastCmdIndex = maxIndex;

            // Leaves any active command mode before the stack is changed.
            Global.CommandModeController.PopCommandMode(false, false);

            // moving backward
            if (actualOldIndex > actualNewIndex)
            {
                // Repaints every row between the two selections so their colours follow the new
                // position.
                for (int i = newIndex; i <= m_lastCmdIndex; i++)
                    cmdList.Invalidate(cmdList.GetItemRectangle(i));

                if (m_undoRedoOnListChange)
                {
                    // One Undo per row crossed; going from 5 to 2 calls Undo 3 times. The stack's
                    // notifications are ignored because m_insideChange is set.
                    for (int i = actualNewIndex; i < actualOldIndex; i++)
                        SubD.SubDExec.Undo(CommandStack.StackChangeType.UNDID);
                }
            }
            else
            {
                // Repaints the rows crossed when moving forward.
                for (int i = m_lastCmdIndex; i <= newIndex; i++)
                    cmdList.Invalidate(cmdList.GetItemRectangle(i));

                if (m_undoRedoOnListChange)
                {
                    // One Redo per row crossed; going from 2 to 5 calls Redo 3 times.
                    for (int i = actualOldIndex; i < actualNewIndex; i++)
                        SubD.SubDExec.Redo(CommandStack.StackChangeType.REDID);
                }
            }

            if (m_undoRedoOnListChange)
            {
                // The argument is true when moving forward, so the next command's display state is
                // preferred.
                SetCommandDisplayState(m_lastCmdIndex < actualNewIndex);

                // only update geometry if not an SKQ record
                if (m_fastStepCount > 1 || !m_isPlaying || !m_playingForward)
                    SubD.Invalidate(SubDInvalidationFlags);
                else if (CommandStack.CurrentCommand != null &&
                         CommandStack.CurrentCommand.GetName() == CommandLabels.Mirror)
                    SubD.Invalidate(SubDInvalidationFlags);

                // Meshes are rebuilt on every applied change, whether or not they were
                // invalidated.
                SubD.UpdateMeshes();

                GlobalFramework.UICallback.RepaintMainWindow();
            }
            // Recorded last, so the row comparisons above use the previous row.
            m_lastCmdIndex = newIndex;
        }

        #endregion

        /// <summary>
        /// Rebuilds the list so a change to m_hideSelectionCmds takes effect.
        /// </summary>
        private void hideSelCheck_CheckedChanged(object sender, EventArgs e)
        {
            PopulateCommandStackDisplay();
        }

        /// <summary>
        /// Only marks the toolbar icons for refresh.
        /// </summary>
        private void viewMode_CheckedChanged(object sender, EventArgs e)
        {
            AbstractExecutive.IconsNeedUpdate = true;
        }

        #region Windows Form Designer generated code

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The fast-step and save buttons are created hidden and disabled; the visible image
        /// buttons are the single-step, go-to and play controls. playSpeed keeps the TrackBar's
        /// default range, and stepSpeed's minimum is 1.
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
            this.Font = new Font("Microsoft Sans Serif", 8F);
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
            this.playBackward.BackgroundImage = ((Image)(resources.GetObject("playBackward.Image")));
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
            this.label2.BackgroundImage = ((Image)(resources.GetObject("label2.Image")));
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
            this.label1.BackgroundImage = ((Image)(resources.GetObject("label1.Image")));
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
            this.stepBackBtn.BackgroundImage = ((Image)(resources.GetObject("stepBackBtn.Image")));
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
            this.stepForwardBtn.BackgroundImage = ((Image)(resources.GetObject("stepForwardBtn.Image")));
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
            this.gotoEndBtn.BackgroundImage = ((Image)(resources.GetObject("gotoEndBtn.Image")));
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
            this.gotoStartBtn.BackgroundImage = ((Image)(resources.GetObject("gotoStartBtn.Image")));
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
            this.playPauseBtn.BackgroundImage = ((Image)(resources.GetObject("playPauseBtn.Image")));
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
            this.ClientSize = new Size(432, 224);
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

        #endregion
    }
}

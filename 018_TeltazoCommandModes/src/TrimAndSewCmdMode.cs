/*
 * Runs an interactive trim-and-sew step on brep objects. The user picks brep-bearing objects in
 * the viewport, and each one becomes both a tracked ID and a named input of a BrepTrimAndSewCmd.
 * The constructor either builds a new command for the stock objects' part or resumes editing an
 * existing one. Picking adds inputs, while RemoveCommand and ClearAllCommand take them away; both
 * restore the objects' display state and rebuild the two dialog lists. EndMode wraps EndModeCore
 * in a journal mutation, which restores every input and then cancels, disposes, or sends and
 * accepts the command.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Diagnostics;

namespace Teltazo.CommandModes
{
    /// <summary>
    /// Links the viewport picking, the dialog lists and the life cycle of one BrepTrimAndSewCmd.
    /// </summary>
    public class TrimAndSewCmdMode : ObjectSelectionCommandMode
    {
        /// <summary>
        /// Holds the row index into ObjectList, where -1 means no row is selected.
        /// </summary>
        public int m_selectedObject;
        private bool m_trimOnly = false;

        private RemoveCommand m_removeObject;
        private ClearAllCommand m_clearAll;

        public ObservableCollection<string> ObjectList { get; set; }

        /// <summary>
        /// Setting it raises change notification and repaints every view.
        /// </summary>
        public int SelectedObject
        {
            get => m_selectedObject;
            set
            {
                m_selectedObject = value;
                NotifyPropertyChanged(nameof(SelectedObject));
                Global.RepaintAllViews();
            }
        }

        public ObservableCollection<string> ResultObjectList { get; set; }

        public bool TrimOnly
        {
            get => m_trimOnly;
            set
            {
                m_trimOnly = value;
                NotifyPropertyChanged(nameof(TrimOnly));
            }
        }

        /// <summary>
        /// Stored in the base CurrentCommand; the getter gives null if that command is not a
        /// BrepTrimAndSewCmd.
        /// </summary>
        public BrepTrimAndSewCmd BrepTrimAndSew
        {
            get { return CurrentCommand as BrepTrimAndSewCmd; }
            set { CurrentCommand = value; }
        }

        /// <summary>
        /// Execution is allowed once at least one trimmed object ID is tracked.
        /// </summary>
        public override bool CanExecuteCommand()
        {
            if (BrepTrimAndSew.TrimmedObjectsIds.Size > 0)
                return true;

            return false;
        }

        #region Commands

        /// <summary>
        /// Created on first access and reused afterwards.
        /// </summary>
        public RemoveCommand RemoveObject
        {
            get
            {
                m_removeObject ??= new RemoveCommand(this);

                return m_removeObject;
            }
        }

        public ClearAllCommand ClearAll
        {
            get
            {
                m_clearAll ??= new ClearAllCommand(this);

                return m_clearAll;
            }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// A null optExistingCutterCommand starts a new command; otherwise the given command is
        /// reopened for editing.
        /// </summary>
        public TrimAndSewCmdMode(IEnumerable<AbsGeometricObject> stockObjects, 
            BrepTrimAndSewCmd optExistingCutterCommand)
            : base(false, null)
        {
            // Starting at -1 keeps RemoveCommand disabled until a row is chosen.
            m_selectedObject = -1;
            BrepTrimAndSew = optExistingCutterCommand;

            ObjectList = new ObservableCollection<string>();
            ResultObjectList = new ObservableCollection<string>();

            if (BrepTrimAndSew is null)
            {
                // The part is taken from the first stock object's parent command. If there are no
                // stock objects, or the parent is not an AbstractTopLevelCommand, it falls back to
                // the active part.
                var parentCommand = (stockObjects.FirstOrDefault()?.Parent as AbstractTopLevelCommand);
                PartHistoryContainer activePart = parentCommand?.OwningPart ?? Global.OpenContext.ActivePart;

                BrepTrimAndSew = new BrepTrimAndSewCmd(activePart, stockObjects);
            }
            else
                BrepTrimAndSew.StartEditing();

            PreviewCommand = false;

            SetInputObjectsSelection(false);
            SetOutputObjectsSelection(false);

            UpdateDialogListBoxes();
        }

        /// <summary>
        /// Rebuilds both lists from scratch. IDs that the graphic container no longer resolves are
        /// skipped, so ObjectList can have fewer rows than TrimmedObjectsIds.
        /// </summary>
        public void UpdateDialogListBoxes()
        {
            ObjectList.Clear();
            ResultObjectList.Clear();         

            for (int i = 0; i < BrepTrimAndSew.TrimmedObjectsIds.Size; i++)
            {
                Guid trimmedId = BrepTrimAndSew.TrimmedObjectsIds[i];

                AbsGeometricObject trimmedObject = Global.OpenContext.GraphicObjContainer.GetNodeFromId(trimmedId);

                if (trimmedObject is not null)
                    ObjectList.Add(trimmedObject.ToString());
            }

            var resulBrepObject = BrepTrimAndSew.ResultingPartBrep;
            
            // A missing result, or one with zero faces, shows a single placeholder row and no
            // statistics.
            if (resulBrepObject is null || resulBrepObject.Brep.GetFaces().Size == 0)
            {
                ResultObjectList.Add("Not Yet Created");
                return;
            }

            IwBrep brep = resulBrepObject.Brep;

            IwTArray<IwEdge> openEdges = new IwTArray<IwEdge>();   
                  
            // Lamina edges are edges used by only one face, so they are reported as open edges.
            brep.GetLaminaEdges(openEdges);

            ResultObjectList.Add("Brep Created with:");
            
            // One builder is cleared and reused for each statistic. For example, a result with 2
            // lamina edges, 12 edges and 6 faces lists "2 Open Edges", "12 Total Edges" and "6
            // Total Faces".
            System.Text.StringBuilder text = new System.Text.StringBuilder();

            text.AppendFormat("{0} Open Edges", openEdges.Size);

            ResultObjectList.Add(text.ToString());

            IwTArray<IwEdge> totalEdges = brep.GetEdges();

            text.Clear();

            text.AppendFormat("{0} Total Edges", totalEdges.Size);

            ResultObjectList.Add(text.ToString());

            IwTArray<IwFace> totalFaces = brep.GetFaces();

            text.Clear();

            text.AppendFormat("{0} Total Faces", totalFaces.Size);

            ResultObjectList.Add(text.ToString());

            // The last row depends only on whether the brep is a manifold solid.
            if (brep.IsManifoldSolid())
                ResultObjectList.Add("Brep is a closed solid");
            else
                ResultObjectList.Add("Brep is not a closed solid");
        }

        #endregion

        #region Override

        /// <summary>
        /// Pausing only emits an assertion message and keeps all state as it is.
        /// </summary>
        public override void PauseMode()
        {
            IwAssert.Message("Pause Mode");
        }

        /// <summary>
        /// Turns preview off, shows this mode in the property grid and refreshes the lists.
        /// </summary>
        public override void BeginMode()
        {
            PreviewCommand = false;

            if (BrepTrimAndSew is null)
                IwAssert.Fails();
  
            GlobalCore.UICallback.SetPropertyGridObject(this);

            UpdateDialogListBoxes();

            Global.RepaintAllViews();

        }

        /// <summary>
        /// Send recomputes the result before preview is enabled, and the lists are refreshed so
        /// their statistics match that new result.
        /// </summary>
        public override void PreviewCommandOn()
        {
            BrepTrimAndSew.Send();

            BrepTrimAndSew.SetPreview(true);

            UpdateDialogListBoxes();

            Global.RepaintAllViews();
        }

        public override void PreviewCommandOff()
        {
            BrepTrimAndSew.SetPreview(false);
        }

        /// <summary>
        /// The mutation is completed only after EndModeCore returns normally. The using declaration
        /// still disposes it if an exception is thrown, and a null mutation is skipped.
        /// </summary>
        public override void EndMode(bool cancelCommand = false)
        {
            using var mutation = DiagnosticTopLevelJournal.BeginEndEditing(BrepTrimAndSew, cancelCommand);
            EndModeCore(cancelCommand);
            mutation?.Complete(null);
        }

        private void EndModeCore(bool cancelCommand)
        {
            GlobalCore.UICallback.SetPropertyGridObject(null);

            // Every input is restored to visible, selectable and opaque before the outcome is
            // decided, so cancel and accept leave the same display state.
            foreach (AbsGeometricObject inputObj in BrepTrimAndSew.GetInputGeometryObjects())
            {
                inputObj.IsNodeVisible = true;
                inputObj.IsNodeSelectable = true;

                inputObj.UseTransparency = false;
                inputObj.Transparency = 0.0;
            }

            // Cancelling an edit rolls the existing command back and forward again, while a new
            // command is disposed. The early return skips the final repaint.
            if (cancelCommand)
            {
                if (BrepTrimAndSew.AreEditingExistingCommand)
                {
                    BrepTrimAndSew.CancelEditing();
                    BrepTrimAndSew.RollForward();
                }
                else
                {
                    BrepTrimAndSew.Dispose();
                }

                return;
            }
            else
            {
                // With preview on, PreviewCommandOn has already sent the command, so Send runs
                // here only when preview is off.
                if (!PreviewCommand)
                {
                    BrepTrimAndSew.Send();

                    VPGABrepObject resultObj = BrepTrimAndSew.ResultingGraphicObject as VPGABrepObject;

                    // Send gave no result object, or one with no brep, so nothing is accepted. An
                    // edited command is rolled back to its earlier state, and a new one is disposed.
                    if (resultObj is null || resultObj.Brep is null)
                    {
                        if (BrepTrimAndSew.AreEditingExistingCommand)
                        {
                            BrepTrimAndSew.CancelEditing();
                            BrepTrimAndSew.RollForward();
                        }
                        else
                        {
                            BrepTrimAndSew.Dispose();
                        }

                        return;
                    }
                }

                // Mesh invalidation is pushed forward before the edit is accepted.
                BrepTrimAndSew.NotifyForward(Notification.InvalidateMesh);
                BrepTrimAndSew.AcceptEditing();
            }

            Global.RepaintAllViews();
        }

        /// <summary>
        /// Adds at most one brep object per click, namely the closest hit among the eligible
        /// candidates.
        /// </summary>
        public override void MouseDownInternal(int x, int y, bool rightClick)
        {
            if (Global.OpenContext is null)
                return;

            // Clears earlier hits so the closest-hit lookup sees only this click.
            Global.ClearSelectionHits();

            IwTArray<AbsGeometricObject> totalObjects = Global.OpenContext.GraphicObjContainer.GetVisibleGeomObjectsInTree(false);
  
            bool somethingHasBeenPicked = false;

            IwTArray<AbsGeometricObject> alreadyID = BrepTrimAndSew.GetInputGeometryObjects();

            foreach (AbsGeometricObject obj in totalObjects)
            {
                // Only objects with a brep definition, not already inputs and still selectable,
                // are tested with Pick.
                if (AssemblyTransforms.BrepDefinition(obj)?.Brep is not null)
                {
                    bool alreadyInList = alreadyID.FindElement(obj, out _);

                    if (!alreadyInList && obj.IsNodeSelectable && obj.Pick(x, y, obj))
                        somethingHasBeenPicked = true;
                }
            }

            if (somethingHasBeenPicked)
            {
                var hitNode = Global.GetClosestSelectionHit().hitNode;

                if (hitNode is not null)
                {
                    // A picked object is made unselectable so it cannot be picked twice, and it is
                    // shown semi-transparent.
                    hitNode.IsNodeSelectable = false;
                    hitNode.Transparency = 50;
                    hitNode.UseTransparency = true;

                    Global.OpenContext.ObjectExec.CurrentObjectSelection.AddObject(hitNode);

                    // The ID and the named input are added together; RemoveCommand and
                    // ClearAllCommand remove both.
                    BrepTrimAndSew.TrimmedObjectsIds.Add(hitNode.UniqueGUID);
                    BrepTrimAndSew.AddNamedInput(hitNode, "ConsumedObject");

                    UpdateDialogListBoxes();

                    // Turning preview off and on again reruns Send so the preview includes the new
                    // input.
                    if (PreviewCommand)
                    {
                        PreviewCommandOff();
                        PreviewCommandOn();
                    }
                }
            }

            Global.RepaintAllViews();
            GlobalCore.UICallback.RepaintMainWindow();
        }
        #endregion

        public override string ToString()
        {
            return "Cutter Command Mode";
        }
        /// <summary>
        /// Removes the input that matches the selected dialog row.
        /// </summary>
        public class RemoveCommand : ICommand
        {
            private TrimAndSewCmdMode m_cmdMode;

            public RemoveCommand(TrimAndSewCmdMode command)
            {
                m_cmdMode = command;
            }

            /// <summary>
            /// Valid only for an index inside ObjectList. With 3 rows, 0 to 2 give true, while -1
            /// or 3 give false.
            /// </summary>
            public bool CanExecute(object parameter)
            {
                if (m_cmdMode.SelectedObject > -1 && m_cmdMode.SelectedObject < m_cmdMode.ObjectList.Count)
                    return true;

                return false;
            }

            public void Execute(object parameter)
            {
                // The dialog row index is used directly as an index into the command's input
                // geometry, so both must keep the same order.
                AbsGeometricObject inputObj = m_cmdMode.BrepTrimAndSew.GetInputGeometryObjects()[m_cmdMode.SelectedObject];

                inputObj.IsNodeVisible = true;
                inputObj.IsNodeSelectable = true;

                inputObj.UseTransparency = false;
                inputObj.Transparency = 0.0;

                m_cmdMode.BrepTrimAndSew.RemoveInput(inputObj);

                m_cmdMode.BrepTrimAndSew.TrimmedObjectsIds.RemoveElement(inputObj.UniqueGUID);
                // After removal the selection is set to 1. When a single row remains, index 1 is
                // out of range, so CanExecute returns false.
                m_cmdMode.SelectedObject = 1;
                m_cmdMode.UpdateDialogListBoxes();

                Global.OpenContext.ObjectExec.RemoveObject(inputObj);

                inputObj.Invalidate(ValidationTypes.None);

                Global.RepaintAllViews();
            }

            /// <summary>
            /// WPF asks again for CanExecute whenever CommandManager raises RequerySuggested.
            /// </summary>
            public event EventHandler CanExecuteChanged
            {
                add { CommandManager.RequerySuggested += value; }
                remove { CommandManager.RequerySuggested -= value; }
            }
        }

        /// <summary>
        /// Removes every input and restores each one's display state.
        /// </summary>
        public class ClearAllCommand : ICommand
        {
            private TrimAndSewCmdMode m_cmdMode;

            public ClearAllCommand(TrimAndSewCmdMode command)
            {
                m_cmdMode = command;
            }

            /// <summary>
            /// Enabled when the dialog lists at least one object.
            /// </summary>
            public bool CanExecute(object parameter)
            {
                if (m_cmdMode.ObjectList.Count < 1)
                    return false;
                return (true);
            }

            public void Execute(object parameter)
            {
                IwTArray<AbsGeometricObject> geomObjList = m_cmdMode.BrepTrimAndSew.GetInputGeometryObjects();

                for (int i = 0; i < geomObjList.Size; i++)
                {
                    AbsGeometricObject inputObj = geomObjList[i];

                    inputObj.IsNodeVisible = true;
                    inputObj.IsNodeSelectable = true;

                    inputObj.UseTransparency = false;
                    inputObj.Transparency = 0.0;

                    m_cmdMode.BrepTrimAndSew.RemoveInput(inputObj);

                    m_cmdMode.BrepTrimAndSew.TrimmedObjectsIds.RemoveElement(inputObj.UniqueGUID);

                    Global.OpenContext.ObjectExec.RemoveObject(inputObj);

                    inputObj.Invalidate(ValidationTypes.None);

                }

                // The selection index and the lists are reset only once, after the loop.
                m_cmdMode.SelectedObject = 1;
                m_cmdMode.UpdateDialogListBoxes();

                Global.RepaintAllViews();
            }

            public event EventHandler CanExecuteChanged
            {
                add { CommandManager.RequerySuggested += value; }
                remove { CommandManager.RequerySuggested -= value; }
            }
        }
    }
}

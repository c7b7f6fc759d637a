/*
 * Builds and previews an align command that moves, and can scale, a set of align objects so that a
 * chosen point of their combined bounding box meets a chosen point of the reference objects' box.
 * Each alignment or match-size property setter calls UpdateCommand. UpdateCommand puts the align
 * objects back at their stored original placements, measures both boxes, and writes Scale and
 * XMove/YMove/ZMove into the command. It sends the command at once while preview is on. Align
 * objects are added by clicking in the view or through AddAlignObjects, and EndMode either commits
 * the command or undoes it.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGAGraphics;
using Teltazo.VPGASubObjectCommands.Interface;
using System.Collections.ObjectModel;

namespace Teltazo.VPGATopLevelObjects
{
    public class AlignObjectsCmdMode
       : ObjectSelectionCommandMode
    {
        /// <summary>
        /// Display names for the dialog, rebuilt from the command's id lists by UpdateDialogBox;
        /// ids that no longer resolve to a node are left out.
        /// </summary>
        public ObservableCollection<string> ReferenceObjectList { get; set; }
        public ObservableCollection<string> AlignObjectList { get; set; }

        /// <summary>
        /// Per-axis choice of which point of the reference box is the target, read back through the
        /// Ref*Alignment properties.
        /// </summary>
        private AlignmentPositionType m_refXAlignment;
        private AlignmentPositionType m_refYAlignment;
        private AlignmentPositionType m_refZAlignment;

        /// <summary>
        /// Per-axis choice of which point of the align objects' box is moved onto the reference
        /// point.
        /// </summary>
        private AlignmentPositionType m_objXAlignment;
        private AlignmentPositionType m_objYAlignment;
        private AlignmentPositionType m_objZAlignment;

        /// <summary>
        /// Selects whether a uniform scale is taken from one axis ratio of the two boxes; see
        /// ComputeScaleFromMatchSize.
        /// </summary>
        private MatchSizeType m_matchSize;

        public AlignmentPositionType RefXAlignment
        {
            get
            {
                return m_refXAlignment;
            }
            set
            {
                m_refXAlignment = value;
                // Each setter recomputes the command immediately, so the preview follows every
                // dialog change.
                UpdateCommand();
            }
        }
        public AlignmentPositionType RefYAlignment
        {
            get
            {
                return m_refYAlignment;
            }
            set
            {
                m_refYAlignment = value;
                UpdateCommand();
            }
        }
        public AlignmentPositionType RefZAlignment
        {
            get
            {
                return m_refZAlignment;
            }
            set
            {
                m_refZAlignment = value;
                UpdateCommand();
            }
        }
        public AlignmentPositionType ObjXAlignment
        {
            get
            {
                return m_objXAlignment;
            }
            set
            {
                m_objXAlignment = value;
                UpdateCommand();
            }
        }
        public AlignmentPositionType ObjYAlignment
        {
            get
            {
                return m_objYAlignment;
            }
            set
            {
                m_objYAlignment = value;
                UpdateCommand();
            }
        }
        public AlignmentPositionType ObjZAlignment
        {
            get
            {
                return m_objZAlignment;
            }
            set
            {
                m_objZAlignment = value;
                UpdateCommand();
            }
        }
        public MatchSizeType MatchSize
        {
            get
            {
                return m_matchSize;
            }
            set
            {
                m_matchSize = value;
                UpdateCommand();
            }
        }

        /// <summary>
        /// Either starts editing a command passed in or builds a new one from the reference
        /// objects. It then turns preview on and builds the dialog lists. Because UpdateDialogBox
        /// ends in UpdateCommand, the command already has its move values before the user changes
        /// anything.
        /// </summary>
        public AlignObjectsCmdMode(IwTArray<GraphicObject> referenceObjects, AlignObjectsCmd optExistingAlignCommand)
            : base(false, null)
        {
            this.CurrentCommand = optExistingAlignCommand;

            ReferenceObjectList = new ObservableCollection<string>();
            AlignObjectList = new ObservableCollection<string>();

            if (this.CurrentCommand == null)
            {
                this.CurrentCommand = new AlignObjectsCmd(referenceObjects);
            }
            else
            {
                this.CurrentCommand.StartEditing();
            }

            PreviewCommand = true;
            this.SetInputObjectsSelection(false);
            this.SetOutputObjectsSelection(false);

            // Any property-changed notification raised by this mode also recomputes the command.
            this.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(OnCommandPropChange);
            UpdateDialogBox();
        }

        public override void Render(Viewport viewport)
        {
            base.Render(viewport);
        }

        /// <summary>
        /// Clears and refills both name lists from ReferenceObjectIds and AlignObjectIds, then
        /// recomputes the command so preview and lists stay in step after objects are added.
        /// </summary>
        private void UpdateDialogBox()
        {
            // this kind of list doesn't particularly need to be
            // built EVERY TIME, but since it changes a lot as the user 
            // selects new things in the view, it might as well be

            ReferenceObjectList.Clear();
            AlignObjectList.Clear();

            for (int i = 0; i < CurrentCommand.ReferenceObjectIds.Size; i++)
            {
                int objNameId = CurrentCommand.ReferenceObjectIds[i];
                GraphicNode nodeOfInterest = Global.OpenContext.GraphicObjContainer.GetNodeFromId(objNameId);

                if (nodeOfInterest != null)
                {
                    ReferenceObjectList.Add(nodeOfInterest.ToString());
                }
            }

            for (int i = 0; i < CurrentCommand.AlignObjectIds.Size; i++)
            {
                int objNameId = CurrentCommand.AlignObjectIds[i];
                GraphicNode nodeOfInterest = Global.OpenContext.GraphicObjContainer.GetNodeFromId(objNameId);

                if (nodeOfInterest != null)
                {
                    AlignObjectList.Add(nodeOfInterest.ToString());
                }
            }

            UpdateCommand();
        }


        /// <summary>
        /// Maps an alignment choice to the box parameter on one axis: Minimum 0, Center 0.5,
        /// Maximum 1. Any other enum value falls through with 0, the same as Minimum.
        /// </summary>
        public double ComputeParameterFromAlignmentPositionType(AlignmentPositionType alignment)
        {
            double rv = 0;           
            switch (alignment)
            {
                case AlignmentPositionType.Center: rv = 0.5;    break;
                case AlignmentPositionType.Minimum: rv = 0.0;   break;
                case AlignmentPositionType.Maximum: rv = 1.0;   break;               
            }

            return rv;
        }

        /// <summary>
        /// Returns the ratio of the reference extent to the align extent on the matched axis, taken
        /// from the two boxes' diagonal vectors. For example, with MatchX, a reference box 10 wide
        /// and an align box 4 wide give 2.5. MatchNone, or a matched align extent of 1e-12 or less,
        /// leaves the scale at 1, which avoids dividing by zero.
        /// </summary>
        public double ComputeScaleFromMatchSize(IwExtent3d refBBox, IwExtent3d alignBBox, MatchSizeType match)
        {
            IwVector3d refDiag = refBBox.DiagonalVector;
            IwVector3d alignDiag = alignBBox.DiagonalVector;
            double scale = 1.0;
            switch (match)
            {
                case MatchSizeType.MatchNone: scale = 1.0; break;
                case MatchSizeType.MatchX:
                    if (alignDiag.x > 1e-12)
                        scale = refDiag.x / alignDiag.x; break;
                case MatchSizeType.MatchY:
                    if (alignDiag.y > 1e-12)
                        scale = refDiag.y / alignDiag.y; break;
                case MatchSizeType.MatchZ:
                    if (alignDiag.z > 1e-12)
                        scale = refDiag.z / alignDiag.z; break;
            }

            return scale;
        }


        /// <summary>
        /// Turns the three per-axis choices into parameters and passes them to the box's Evaluate
        /// to get the point used for alignment.
        /// </summary>
        public IwVector3d ComputePointFromBox(IwExtent3d bbox,
                                      AlignmentPositionType xAlign, AlignmentPositionType yAlign, AlignmentPositionType zAlign)
        {
            IwVector3d alignType = new IwVector3d(ComputeParameterFromAlignmentPositionType(xAlign),
                                                  ComputeParameterFromAlignmentPositionType(yAlign),
                                                  ComputeParameterFromAlignmentPositionType(zAlign));
            return bbox.Evaluate(alignType.x, alignType.y, alignType.z);
        }

        public void UpdateCommand()
        {
            //First- Reset all the objects to the position before the align command
            //     Scale and Rotation has not been applied at this point
            IwExtent3d alignBBox = new IwExtent3d();
            // Both boxes start from Init and grow by Union with the world-space box of every node
            // that still resolves.
            alignBBox.Init();
            for (int i = 0; i < CurrentCommand.AlignObjectIds.Size; i++)
            {
                int objID = CurrentCommand.AlignObjectIds[i];
                GraphicNode nod = Global.OpenContext.GraphicObjContainer.GetNodeFromId(objID);
                if (nod == null)
                    continue;
                // Restoring the original placement before measuring means every recompute works
                // from the pre-align position rather than from an already moved preview.
                // originalPlacements is indexed by the same i as AlignObjectIds, so both lists
                // must always be appended together.
                nod.NodePlacement = CurrentCommand.originalPlacements[i];
                alignBBox.Union(nod.WorldSpaceBoundingBox, ref alignBBox);
            }

            IwExtent3d refBBox = new IwExtent3d();
            refBBox.Init();
            for (int i = 0; i < CurrentCommand.ReferenceObjectIds.Size; i++)
            {
                int objID = CurrentCommand.ReferenceObjectIds[i];
                GraphicNode nod = Global.OpenContext.GraphicObjContainer.GetNodeFromId(objID);
                if (nod == null)
                    continue;
                refBBox.Union(nod.WorldSpaceBoundingBox, ref refBBox);
            }

            // The scale is taken from boxes measured at the original placements.
            CurrentCommand.Scale = ComputeScaleFromMatchSize(refBBox, alignBBox, MatchSize);

            IwVector3d refAlignPnt = ComputePointFromBox(refBBox, RefXAlignment, RefYAlignment, RefZAlignment);
            IwVector3d objAlignPnt = ComputePointFromBox(alignBBox, ObjXAlignment, ObjYAlignment, ObjZAlignment);
            // The move is the reference point minus the align point on each axis. For example, a
            // reference point x of 10 and an align point x of 3 give XMove 7.
            CurrentCommand.XMove = (refAlignPnt.x - objAlignPnt.x);
            CurrentCommand.YMove = (refAlignPnt.y - objAlignPnt.y);
            CurrentCommand.ZMove = (refAlignPnt.z - objAlignPnt.z);

            // Without preview the command is only filled in here; EndMode sends it when the mode
            // is accepted.
            if (PreviewCommand)
                CurrentCommand.Send();

            Global.RepaintAllViews();
        }

        public void OnCommandPropChange(object sender, System.ComponentModel.PropertyChangedEventArgs propChangeArg)
        {
            UpdateCommand();            
        }

        /// <summary>
        /// On cancel, an edited existing command is reverted with CancelEditing and rolled forward
        /// again. A new command is rolled back, its inputs are reselected, and it is disposed. On
        /// accept, the command is sent if it was never previewed, notified downstream, accepted,
        /// and history is rolled to its end before the inputs are reselected.
        /// </summary>
        public override void EndMode(bool cancelCommand = false)
        {
            Teltazo.VPGASubObjectCommands.GlobalFramework.UICallback.SetPropertyGridObject(null);

            if (cancelCommand)
            {
                // Editing an existing command must not dispose it, because it stays in history
                // with its previous values.
                if (CurrentCommand.AreEditingExistingCommand)
                {
                    this.CurrentCommand.CancelEditing();
                    this.CurrentCommand.RollForward();
                }
                else
                {
                    this.CurrentCommand.RollBack();

                    //now reselect all of the input objects
                    Global.OpenContext.ObjectExec.ClearSelection();
                    foreach (GraphicObject graphicObj in this.CurrentCommand.Inputs)
                    {
                        Global.OpenContext.ObjectExec.Select(graphicObj, SelectAction.AddToSelectionList);
                    }

                    this.CurrentCommand.Dispose();
                }
            }
            else
            {
                if (PreviewCommand == false)
                    this.CurrentCommand.Send();

                this.CurrentCommand.NotifyForward(Teltazo.VPGAGraphManager.Notification.ProbablyInvalid);
                this.CurrentCommand.AcceptEditing();

                //roll forward to the end of the history list
                Global.OpenContext.HistoryContainer.RollForwardToEnd();

                // Re-select the input objects.
                SetInputObjectsSelection(true);

                Global.RepaintAllViews();
            }
        }
        
        public bool MouseButtonHeld { get; set; }

        /// <summary>
        /// Typed view of the base class's AbstractCurrentCommand; the getter yields null if that
        /// command is not an AlignObjectsCmd.
        /// </summary>
        public AlignObjectsCmd CurrentCommand
        {
            get { return this.AbstractCurrentCommand as AlignObjectsCmd; }
            set { this.AbstractCurrentCommand = value; }
        }

        /// <summary>
        /// Each object is made unselectable, so MouseDownInternal cannot pick it again. Its id,
        /// current placement and input entry are then appended in the same order UpdateCommand
        /// relies on.
        /// </summary>
        public void AddAlignObjects(IwTArray<GraphicObject> alignObjects)
        {
            foreach (GraphicObject gObj in alignObjects)
            {
                gObj.IsSelectable = false;
                this.CurrentCommand.AlignObjectIds.Add(gObj.UniqueId);
                this.CurrentCommand.originalPlacements.Add(gObj.NodePlacement);                                
                this.CurrentCommand.AddInput(gObj);
            }

            UpdateDialogBox();
        }

        /// <summary>
        /// Picks only objects that are not already command inputs and are still selectable. The
        /// closest hit is added as a new align object in the same way as AddAlignObjects.
        /// </summary>
        public override void MouseDownInternal(int x, int y, bool rightClick)
        {
            if (null == Global.OpenContext)
                return;

            Global.ClearSelectionHits();

            IwTArray<GraphicObject> objs = Global.OpenContext.GraphicObjContainer.GetAllObjects();

            // Figure out if we picked something
            bool pickedSomething = false;
            IwTArray<GraphicObject> inGr = CurrentCommand.GetInputGraphicObjects();
            foreach (GraphicObject p_go in objs)
            {
                int p_index;
                if (inGr.FindElement(p_go, out p_index) == false)
                    if (p_go.IsSelectable)
                        if (p_go.Pick(x, y, p_go))
                            pickedSomething = true;
            }

            if (pickedSomething)
            {
                GraphicObject objecttoAlignWith = Global.GetClosestSelectionHit().hitNode;
                objecttoAlignWith.IsSelectable = false;

                this.CurrentCommand.AlignObjectIds.Add(objecttoAlignWith.UniqueId);
                this.CurrentCommand.originalPlacements.Add(objecttoAlignWith.NodePlacement);                
                CurrentCommand.AddInput(objecttoAlignWith);

                UpdateDialogBox();

                // When preview is active, it is switched off and on again after the new input has
                // been added.
                if (PreviewCommand)
                {
                    PreviewCommandOff();
                    PreviewCommandOn();
                }

            }
            Global.RepaintAllViews();
            Teltazo.VPGASubObjectCommands.GlobalFramework.UICallback.RepaintMainWindow();
        }
    }
}

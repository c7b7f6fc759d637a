/*
 * Selection editing and dragged transforms for sub-objects of the edited object, run through the
 * executive of the current command-mode manager. Every selection edit follows one pattern. It
 * starts from a copy of the current selection when one exists and its type matches
 * CurrentSelectionType, and otherwise from a new empty selection of that type. It then applies the
 * change and passes the result to SendSelection, which sends a SelectionCmd, refreshes soft
 * selection and updates the ribbon status. A drag runs as BeginTransform, then repeated
 * UpdateTransform calls, then EndTransform. The first non-identity update builds and sends one
 * command, and later updates fold their deltas into that same command through
 * SentTransformCommand.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SubCommands;
using System.ComponentModel;
using Teltazo.SolidsSharp.Core.Internal;

namespace Teltazo.VPGATopLevelObjects
{
    [Serializable]
    public abstract class SelectionCommandMode : AbstractSubObjectCommandMode
    {
        /// <summary>
        /// Copied onto the transform command's ConstrainedMove on every send and update.
        /// </summary>
        protected bool m_constrainedMove;

        protected bool m_connectedConstrainedSelection;

        /// <summary>
        /// Copied onto the transform command's ScaleByGroups on every send and update.
        /// </summary>
        protected bool m_scaleByGroups;

        /// <summary>
        /// Raised at the end of every UpdateTransform that has a selection, with the current
        /// geometric object, after the command has been sent or updated.
        /// </summary>
        public delegate void UpdateSubObjectTransformCallback(AbsGeometricObject node);
        public UpdateSubObjectTransformCallback UpdateSubObjectTransformEvent;


        /// <summary>
        /// Null when no object is being edited. The filter, type and options properties below
        /// dereference it without a check, so they need an edited object; the soft-selection
        /// properties return defaults instead.
        /// </summary>
        public AbstractExecutive Executive
        {
            get
            {
                if (CmdModeManager == null)
                {
                    return null;
                }
                return CmdModeManager.Executive;
            }
        }

        public TopologyType ActiveSelectionFilter
        {
            get
            {
                return Executive.ActiveSelectionFilter;
            }
            set
            {
                Executive.ActiveSelectionFilter = value;
            }
        }

        public TopologyType CurrentSelectionType
        {
            get
            {
                return Executive.CurrentSelectionType;
            }
            set
            {
                Executive.CurrentSelectionType = value;
            }
        }

        public SubObjectOptions ActiveFilterOptions
        {
            get
            {
                return Executive.ActiveFilterOptions;
            }
            set
            {
                Executive.ActiveFilterOptions = value;
            }
        }

        /// <summary>
        /// The setter does nothing when there is no executive or the value is unchanged. On a
        /// change it either applies soft selection to the current selection or clears it,
        /// invalidates geometry, matches the ring gizmo's visibility to the new state and repaints
        /// every view.
        /// </summary>
        [Category("Soft Selection")]
        [Description("Enable Soft Selection")]
        [DisplayName("Soft Selection")]
        public bool SoftSelectionEnabled
        {
            get
            {
                if (Executive == null) return false;
                return Executive.SoftSelectionEnabled;
            }
            set
            {
                if (Executive == null) return;

                if (Executive.SoftSelectionEnabled != value)
                {
                    Executive.SoftSelectionEnabled = value;
                    if(Executive != null)
                    {
                        Executive.SoftSelectionEnabled = value;
                        // Soft selection is applied only when it is enabled and the ring count is
                        // above 0. Turning it on while the rings are 0 goes through the clearing
                        // branch instead.
                        if (Executive.SoftSelectionEnabled && SoftSelectionRings > 0)
                        {
                            Executive.SetSoftSelectionOnCurrentSelection(Executive.SoftSelectionEnabled, SoftSelectionRings);
                            GeomObject.HideVertices = false;
                        }
                        else
                        {
                            Executive.ClearSoftSelection();
                            Executive.SetSoftSelectionOnCurrentSelection(Executive.SoftSelectionEnabled, Executive.SoftSelectionRings);

                            if(Executive.CurrentSelection != null && Executive.CurrentSelection is AbstractMeshSelection)
                            {
                                // Mesh selections also need all graphics invalidated, because
                                // soft-selection display changes more than geometry.
                                Global.CurrentEditingObject.Invalidate(ValidationTypes.AllGraphics);
                            }
                        }

                        Global.CurrentEditingObject.Invalidate(ValidationTypes.Geometry);
                    }


                    // Only the sub-object selection mode owns the ring-expansion gizmo, and it is
                    // visible exactly while soft selection is on.
                    if (this is VPGASubObjectSelectionCmdMode)
                    {
                        var visibleSoftSelSubmode = this as VPGASubObjectSelectionCmdMode;
                        if (visibleSoftSelSubmode.RingExpandSoftSelGizmo != null)
                        {
                            if (Executive.SoftSelectionEnabled)
                                visibleSoftSelSubmode.RingExpandSoftSelGizmo.IsNodeVisible = true;
                            else
                                visibleSoftSelSubmode.RingExpandSoftSelGizmo.IsNodeVisible = false;
                        }
                    }

                    Global.RepaintAllViews();
                }
            }
        }

        /// <summary>
        /// The setter skips all work when the value is unchanged. A ring count of 0 or less clears
        /// soft selection even while it is enabled: with soft selection on, going from 2 rings to 0
        /// clears the soft weights.
        /// </summary>
        [Category("Soft Selection")]
        [Description("Set the Expansion Factor for Soft Selection")]
        [DisplayName("Ring Expansion")]
        public double SoftSelectionRings
        {
            get
            {
                if (Executive == null) return 0;
                return Executive.SoftSelectionRings;
            }
            set
            {
                if (Executive != null)
                {
                    if(Executive.SoftSelectionRings != value)
                    {
                        Executive.SoftSelectionRings = value;

                        if (Executive.SoftSelectionEnabled && Executive.SoftSelectionRings > 0)
                        {
                            Executive.SetSoftSelectionOnCurrentSelection(Executive.SoftSelectionEnabled, Executive.SoftSelectionRings);
                            Global.CurrentEditingObject.HideVertices = false;
                            Global.CurrentEditingObject.Invalidate(ValidationTypes.Geometry);
                        }
                        else
                        {
                            Executive.ClearSoftSelection();
                            if (Executive.CurrentSelection != null && Executive.CurrentSelection is AbstractMeshSelection)
                            {
                                Global.CurrentEditingObject.Invalidate(ValidationTypes.AllGraphics);
                            }
                        }
                        Global.RepaintAllViews();
                    }
                }
                // The change notification fires even when there is no executive or the value did
                // not change.
                NotifyPropertyChanged("SoftSelectionRings");
            }
        }

        public TransformSelectedCmd SentTransformCommand { get; set; }

        /// <summary>
        /// Clearing SentTransformCommand makes the next UpdateTransform build a new command instead
        /// of extending the one from the previous drag.
        /// </summary>
        public virtual void BeginTransform(ValidationTypes endModeValidation = 
                ValidationTypes.Geometry | ValidationTypes.None | 
                ValidationTypes.None | ValidationTypes.None)
        {
            if (SentTransformCommand != null)
            {
                SentTransformCommand = null;
            }

            GeomObject.BeginDynamicMode(endModeValidation);
        }

        public virtual bool AreFacesSelected()
        {
            return false;
        }

        public virtual bool OnlyLaminaEdgesSelected()
        {
            return false;
        }


        /// <summary>
        /// Called for each step of a drag. deltaTransform is the latest step and
        /// totalOfDeltaTransforms is the accumulated one. Nothing happens without a current
        /// selection.
        /// </summary>
        public virtual void UpdateTransform(IwAxis2Placement deltaTransform, IwAxis2Placement totalOfDeltaTransforms, IwAxis2Placement instanceOrMirrorTransform)
        {
            if (GeomObject.AbsExecutive.CurrentSelection == null)
                return;

            if (SentTransformCommand == null)
            {
                // An identity delta on the first step sends nothing, so a click with no motion
                // records no command.
                if(deltaTransform.IsIdentity)
                    return;

                // Add is still tested before copy below. For a face or edge selection this step
                // therefore goes through an add branch, and the copy flag simply stays set.
                if (OnlyLaminaEdgesSelected() && AddGeometryOption)
                {
                    CopyGeometryOption = true;
                }

                // The branches are tried in order. Add with faces extrudes. Add with edges, copy
                // with faces and copy with edges each clone. Any other case sends a plain
                // transform command.
                if (this.AddGeometryOption && CurrentSelectionType == TopologyType.Face)
                {
                    ExtrudeSelectedCmd extrudeSelCommand = new ExtrudeSelectedCmd(Executive);

                    IwAxis2Placement extTransform = new IwAxis2Placement(deltaTransform);
                    IwVector3d scaleFactor = extTransform.Scale;

                    // A scaled delta is rebuilt to scale about the accumulated transform's origin:
                    // move by minus the pivot, apply only the delta's scale, then move back. With
                    // the pivot at (1,0,0) and scale 2, the point (2,0,0) goes to (1,0,0), then
                    // (2,0,0), then (3,0,0).
                    if (scaleFactor.x != 1 || scaleFactor.y != 1 || scaleFactor.z != 1)
                    {
                        IwVector3d scalePivotPoint = totalOfDeltaTransforms.Origin;
                        IwAxis2Placement negPivotPoint = new IwAxis2Placement(-scalePivotPoint);
                        IwAxis2Placement scaleDeltaOnly = new IwAxis2Placement(IwVector3d.Zero);
                        scaleDeltaOnly.Scale = deltaTransform.Scale;

                        IwAxis2Placement posPivotPoint = new IwAxis2Placement(scalePivotPoint);

                        IwAxis2Placement tempScaleTransform = negPivotPoint.TransformAxis2PlacementWithScale(scaleDeltaOnly);
                        extTransform = tempScaleTransform.TransformAxis2Placement(posPivotPoint);

                        // Marks the extrude command as carrying a scale, which the placement alone
                        // does not signal.
                        extrudeSelCommand.HaveScale = true;

                    }

                    SentTransformCommand = extrudeSelCommand;
                    SentTransformCommand.Transform = extTransform;
                    SentTransformCommand.InstanceOrMirrorTransform = instanceOrMirrorTransform;
                    SentTransformCommand.NodeTransformWithScale = GeomObject.NodePlacement;
                    extrudeSelCommand.Send();

                    if (GeomObject != null)
                        GeomObject.Invalidate(ValidationTypes.Geometry);
                }
                else if (this.AddGeometryOption && CurrentSelectionType == TopologyType.Edge)
                {
                    CloneSelectedCmd cloneSelCommand = new CloneSelectedCmd(Executive);

                    IwAxis2Placement cloneTransform = new IwAxis2Placement(deltaTransform);

                    // A clone command is recorded only when its transform is not the identity;
                    // otherwise SentTransformCommand stays null and the next step tries again.
                    if (!cloneTransform.IsIdentity)
                    {
                        SentTransformCommand = cloneSelCommand;
                        SentTransformCommand.Transform = cloneTransform;
                        SentTransformCommand.InstanceOrMirrorTransform = instanceOrMirrorTransform;
                        SentTransformCommand.NodeTransformWithScale = GeomObject.NodePlacement;
                        cloneSelCommand.Send();

                        if (GeomObject != null)
                            GeomObject.Invalidate(ValidationTypes.Geometry);
                    }
                }
                else if (this.CopyGeometryOption && CurrentSelectionType == TopologyType.Face)
                {
                    CloneSelectedCmd cloneSelCommand = new CloneSelectedCmd(Executive);

                    IwAxis2Placement cloneTransform = new IwAxis2Placement(deltaTransform);

                    if (!cloneTransform.IsIdentity)
                    {
                        SentTransformCommand = cloneSelCommand;
                        SentTransformCommand.Transform = cloneTransform;
                        SentTransformCommand.InstanceOrMirrorTransform = instanceOrMirrorTransform;
                        SentTransformCommand.NodeTransformWithScale = GeomObject.NodePlacement;
                        cloneSelCommand.Send();

                        if (GeomObject != null)
                            GeomObject.Invalidate(ValidationTypes.Geometry);
                    }
                }
                else if (this.CopyGeometryOption && CurrentSelectionType == TopologyType.Edge)
                {
                    CloneSelectedCmd cloneSelCommand = new CloneSelectedCmd(Executive);

                    IwAxis2Placement cloneTransform = new IwAxis2Placement(deltaTransform);

                    if (!cloneTransform.IsIdentity)
                    {
                        SentTransformCommand = cloneSelCommand;
                        SentTransformCommand.Transform = cloneTransform;
                        SentTransformCommand.InstanceOrMirrorTransform = instanceOrMirrorTransform;
                        SentTransformCommand.NodeTransformWithScale = GeomObject.NodePlacement;
                        cloneSelCommand.Send();

                        if (GeomObject != null)
                            GeomObject.Invalidate(ValidationTypes.Geometry);
                    }
                }
                else
                {

                    TransformSelectedCmd transformSelCmd = new TransformSelectedCmd(Executive);

                    IwAxis2Placement transformXform = new IwAxis2Placement(deltaTransform);

                    // For a scaling delta, the plain command gets the whole accumulated transform
                    // rather than the step, and the step's scale is stored separately.
                    if (deltaTransform.IsScaling)
                    {
                        transformXform = totalOfDeltaTransforms;
                    }

                    SentTransformCommand = transformSelCmd;
                    SentTransformCommand.NodeTransformWithScale = GeomObject.NodePlacement;
                    SentTransformCommand.InstanceOrMirrorTransform = instanceOrMirrorTransform;

                    SentTransformCommand.Transform = transformXform;
                    
                    if (deltaTransform.IsScaling)
                    {
                        SentTransformCommand.Scale = deltaTransform.Scale;
                    }
                    

                    SentTransformCommand.ConstrainedMove = m_constrainedMove;
                    SentTransformCommand.ScaleByGroups = m_scaleByGroups;
                    // Each send takes a snapshot of the soft-selection state from the geometric
                    // object's executive.
                    SentTransformCommand.SoftSelectionEnabled = GeomObject.AbsExecutive.SoftSelectionEnabled;
                    SentTransformCommand.SoftSelectionRings = GeomObject.AbsExecutive.SoftSelectionRings;
                    transformSelCmd.Send();

                    
                    if (GeomObject != null)
                        GeomObject.Invalidate(ValidationTypes.Geometry);
                }
            }
            else
            {
                // we are using post transforms now - easier to keep track of
                // the individual transforms
                IwAxis2Placement newTransform = new IwAxis2Placement(false);
                // The existing transform is composed with this step into newTransform, but the
                // result is stored only in the non-scaling branch.
                SentTransformCommand.Transform.TransformAxis2Placement(deltaTransform, ref newTransform);
                SentTransformCommand.InstanceOrMirrorTransform = instanceOrMirrorTransform;
                SentTransformCommand.SoftSelectionEnabled = GeomObject.AbsExecutive.SoftSelectionEnabled;
                SentTransformCommand.SoftSelectionRings = GeomObject.AbsExecutive.SoftSelectionRings;

                // For a scaling step the stored placement is kept and only its scale is replaced
                // with this step's scale, so the scale is not composed across steps.
                if (deltaTransform.IsScaling)
                {
                    SentTransformCommand.Scale = deltaTransform.Scale;
                    SentTransformCommand.HaveScale = true;
                    IwAxis2Placement temp4 = SentTransformCommand.Transform;
                    temp4.Scale = deltaTransform.Scale; // if this is not here sphere, dimension radii will not work
                    SentTransformCommand.Transform = temp4;
                }
                else
                {
                    SentTransformCommand.HaveScale = false;
                    SentTransformCommand.Transform = newTransform;
                }

                SentTransformCommand.NodeTransformWithScale = GeomObject.NodePlacement;
                SentTransformCommand.ConstrainedMove = m_constrainedMove;
                SentTransformCommand.ScaleByGroups = m_scaleByGroups;
                // The command that was already sent is re-evaluated in place rather than sent
                // again, so one drag produces a single command.
                SentTransformCommand.UpdateCommandIfInvalid();
                
                if (GeomObject != null)
                    GeomObject.Invalidate(ValidationTypes.Geometry);
            }

            if(UpdateSubObjectTransformEvent != null)
            {
                UpdateSubObjectTransformEvent(GeomObject);
            }
        }

        /// <summary>
        /// Only dynamic mode ends here. SentTransformCommand stays set until the next
        /// BeginTransform clears it.
        /// </summary>
        public virtual void EndTransform()
        {
            if (GeomObject != null)
            {
                GeomObject.EndDynamicMode();
            }
        }

        protected SelectionCommandMode()
        {
        }

        /// <summary>
        /// The text comes from the executive's selection count: 3 gives " 3 Unknown Sub-Objects
        /// Selected", with a leading space, and 0 gives "No Sub-Objects Selected".
        /// </summary>
        public virtual void UpdateRibbonStatusForSelection()
        {
            int number = Executive.GetSelectionCount();

            AbstractSubObjectCommandMode submode = Global.GetSelectionCmdMode();


            if (number > 0)
            {
                System.Text.StringBuilder tmpString = new System.Text.StringBuilder();
                tmpString.AppendFormat(" {0} Unknown Sub-Objects Selected", number);
                GlobalCore.UICallback.SetRibbonWindowStatus(tmpString.ToString());
            }
            else
                GlobalCore.UICallback.SetRibbonWindowStatus("No Sub-Objects Selected");
        }

        /// <summary>
        /// Mesh graphics are invalidated before the selection command is sent. Soft selection is
        /// recomputed from this mode's settings only when the sent selection has it on, a ring
        /// count above 0 and at least one vertex. Otherwise it is cleared, as for the empty
        /// selection that ClearSelection sends.
        /// </summary>
        public void SendSelection(AbstractTopologySelection selection)
        {
            Global.CurrentEditingObject.Invalidate(ValidationTypes.MeshGraphics);
            SelectionCmd cmd = new SelectionCmd(Executive, selection);
            cmd.Send();
            if (selection.SoftSelectionEnabled && selection.SoftSelectionRings > 0 && selection.GetNumberOfVertices() > 0)
            {
                Executive.ClearSoftSelection();
                Executive.SetSoftSelectionOnCurrentSelection(this.SoftSelectionEnabled, this.SoftSelectionRings);
                if (selection is AbstractMeshSelection)
                {
                    Global.CurrentEditingObject.Invalidate(ValidationTypes.AllGraphics);
                    Global.RepaintAllViews();
                }
            }
            else
            {
                Executive.ClearSoftSelection();
            }
            UpdateRibbonStatusForSelection();
        }

        /// <summary>
        /// Changing the selection type discards the old selection, because the copy is made only
        /// when the type matches CurrentSelectionType.
        /// </summary>
        public void ToggleSelection(int ordinal)
        {
            AbstractTopologySelection sel;
            if (Executive.CurrentSelection == null ||
                    Executive.CurrentSelection.SelectionType != CurrentSelectionType)
            {
                sel = AbstractTopologySelection.CreateSelection(Executive, CurrentSelectionType);
            }
            else
            {
                sel = Executive.CurrentSelection.Copy();
            }
            sel.ToggleIndex(ordinal);
            SendSelection(sel);
        }

        /// <summary>
        /// With toggleOffOnly, only indices that are already selected flip. Starting from {1,2}
        /// with ordinals {2,3}, off-only gives {1}, while a normal toggle gives {1,3}.
        /// </summary>
        public void ToggleSelection(IEnumerable<int> ordinals, bool toggleOffOnly = false)
        {
            AbstractTopologySelection sel;
            if (Executive.CurrentSelection == null ||
                    Executive.CurrentSelection.SelectionType != CurrentSelectionType)
            {
                sel = AbstractTopologySelection.CreateSelection(Executive, CurrentSelectionType);
            }
            else
            {
                sel = Executive.CurrentSelection.Copy();
            }
            foreach (int i in ordinals)
            {
                if (toggleOffOnly)
                {
                    if (sel.IsSelected(i))
                    {
                        sel.ToggleIndex(i);
                    }
                }
                else
                {
                    sel.ToggleIndex(i);
                }
            }
            SendSelection(sel);
        }

        /// <summary>
        /// SelectAll always starts from a new selection of the current type, so any earlier
        /// selection of another type is dropped.
        /// </summary>
        public void SelectAll()
        {
            AbstractTopologySelection sel = AbstractTopologySelection.CreateSelection(Executive, CurrentSelectionType);
            sel.SelectAll();
            SendSelection(sel);
        }

        /// <summary>
        /// Inverts either the matching current selection or a new empty one.
        /// </summary>
        protected void SelectInvert()
        {
            AbstractTopologySelection sel;
            if (Executive.CurrentSelection == null ||
                    Executive.CurrentSelection.SelectionType != CurrentSelectionType)
            {
                sel = AbstractTopologySelection.CreateSelection(Executive, CurrentSelectionType);
            }
            else
            {
                sel = Executive.CurrentSelection.Copy();
            }
            sel.Invert();
            SendSelection(sel);
        }

        /// <summary>
        /// Replaces the whole selection with this single index.
        /// </summary>
        protected void SelectOnly(int ordinal)
        {
            AbstractTopologySelection sel = AbstractTopologySelection.CreateSelection(Executive, CurrentSelectionType);
            sel.Add(ordinal);
            SendSelection(sel);
        }

        /// <summary>
        /// Sends an empty selection of the current type, and sends nothing if none could be
        /// created.
        /// </summary>
        public virtual void ClearSelection()
        {
            AbstractTopologySelection sel = AbstractTopologySelection.CreateSelection(Executive, CurrentSelectionType);
            if (sel != null)
                SendSelection(sel);
        }

        /// <summary>
        /// Returns false instead of throwing when nothing is being edited.
        /// </summary>
        public bool IsAnythingSelected()
        {
            if (Executive != null && Executive.GetSelectionCount() > 0)
                return true;
            else
                return false;
        }

        public void AddToSelection(int ordinal)
        {
            AbstractTopologySelection sel;
            if (Executive.CurrentSelection == null ||
                    Executive.CurrentSelection.SelectionType != CurrentSelectionType)
            {
                sel = AbstractTopologySelection.CreateSelection(Executive, CurrentSelectionType);
            }
            else
            {
                sel = Executive.CurrentSelection.Copy();
            }
            sel.Add(ordinal);
            SendSelection(sel);
        }

        /// <summary>
        /// Unlike the single-index overload, this one replaces the selection by default; the
        /// current selection is kept only when useCurrentSelection is true. The same placement goes
        /// with each index.
        /// </summary>
        public void AddToSelection(IEnumerable<int> ordinals,
                bool useCurrentSelection = false, IwAxis2Placement? placement = null)
        {
            AbstractTopologySelection sel;
            if (Executive.CurrentSelection == null ||
                    Executive.CurrentSelection.SelectionType != CurrentSelectionType ||
                    useCurrentSelection == false)
            {
                sel = AbstractTopologySelection.CreateSelection(Executive, CurrentSelectionType);
            }
            else
            {
                sel = Executive.CurrentSelection.Copy();
            }
            foreach (int i in ordinals)
            {
                sel.Add(i, placement);
            }
            SendSelection(sel);
        }

        public void RemoveFromSelection(int ordinal)
        {
            AbstractTopologySelection sel;
            if (Executive.CurrentSelection == null ||
                    Executive.CurrentSelection.SelectionType != CurrentSelectionType)
            {
                sel = AbstractTopologySelection.CreateSelection(Executive, CurrentSelectionType);
            }
            else
            {
                sel = Executive.CurrentSelection.Copy();
            }
            sel.Remove(ordinal);
            SendSelection(sel);
        }

        public void RemoveFromSelection(IEnumerable<int> ordinals)
        {
            AbstractTopologySelection sel;
            if (Executive.CurrentSelection == null ||
                    Executive.CurrentSelection.SelectionType != CurrentSelectionType)
            {
                sel = AbstractTopologySelection.CreateSelection(Executive, CurrentSelectionType);
            }
            else
            {
                sel = Executive.CurrentSelection.Copy();
            }
            foreach (int i in ordinals)
            {
                sel.Remove(i);
            }
            SendSelection(sel);
        }

        /// <summary>
        /// This appends to a matching current selection by default; bClearOldSelection set to true
        /// replaces it.
        /// </summary>
        public void SelectList(IEnumerable<int> indices, bool bClearOldSelection = false)
        {
            AbstractTopologySelection sel;
            if (Executive.CurrentSelection == null ||
                    Executive.CurrentSelection.SelectionType != CurrentSelectionType ||
                    bClearOldSelection == true)
            {
                sel = AbstractTopologySelection.CreateSelection(Executive, CurrentSelectionType);
            }
            else
            {
                sel = Executive.CurrentSelection.Copy();
            }
            foreach (int i in indices)
            {
                sel.Add(i);
            }
            SendSelection(sel);
        }

        public void DeselectList(IEnumerable<int> indices)
        {
            AbstractTopologySelection sel;
            if (Executive.CurrentSelection == null ||
                    Executive.CurrentSelection.SelectionType != CurrentSelectionType)
            {
                sel = AbstractTopologySelection.CreateSelection(Executive, CurrentSelectionType);
            }
            else
            {
                sel = Executive.CurrentSelection.Copy();
            }
            foreach (int i in indices)
            {
                sel.Remove(i);
            }
            SendSelection(sel);
        }

        /// <summary>
        /// Each index flips by checking IsSelected, so duplicates flip twice: from {1}, the list
        /// {2,2} adds 2 and then removes it, leaving {1}.
        /// </summary>
        public void ToggleList(IwTArray<int> indices)
        {
            AbstractTopologySelection sel;
            if (Executive.CurrentSelection == null ||
                    Executive.CurrentSelection.SelectionType != CurrentSelectionType)
            {
                sel = AbstractTopologySelection.CreateSelection(Executive, CurrentSelectionType);
            }
            else
            {
                sel = Executive.CurrentSelection.Copy();
            }
            foreach (int i in indices)
            {
                if (sel.IsSelected(i))
                {
                    sel.Remove(i);
                }
                else
                {
                    sel.Add(i);
                }
            }
            SendSelection(sel);
        }

        /// <summary>
        /// Keeps command focus locked for every selection mode, as the base default already does.
        /// </summary>
        public override bool HasCommandFocusLocked()
        {
            return true;
        }
    }
}

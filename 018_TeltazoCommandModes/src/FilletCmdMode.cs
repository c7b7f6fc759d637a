/*
 * Runs the interactive fillet editing session for one solid. The mode groups picked edges into
 * fillet groups and keeps the dialog, the list boxes and a radius gizmo in step with the group
 * that is active. Two paths carry data. UpdateFilletDialog copies the active group into the
 * bindable properties, and UpdateFilletSetFromDialog writes those properties back into the group.
 * A set of boolean guard flags stops each path from starting the other again. BeginMode must run
 * before the mouse, render and preview methods are used, and EndMode either commits or discards
 * the fillet command and shows again the objects that BeginMode hid.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Windows.Input;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Diagnostics;
using Teltazo.SolidsSharp.Fillet;
using System.Text.RegularExpressions;

namespace Teltazo.CommandModes
{
    //-- This command mode manages the fillet group editing and display
    public class FilletCmdMode : ExternalSelectionCmdMode
    {
        IwTArray<RadiusGizmo> radiiGizmos = new IwTArray<RadiusGizmo>();
        /// <summary>
        /// Index of the selected variable-radius slot in the active group, where -1 means none is
        /// selected. The gizmo callback and the add and delete methods write this field directly,
        /// without going through SelectedVariableRadius. Code that indexes arrays with it should
        /// read CurrentVariableRadius, which checks the range first.
        /// </summary>
        public int m_selectedVariableRadius = -1;

        /// <summary>
        /// These three fields hold the group, target and display-circle indices of the circle
        /// nearest the mouse ray, as found by UpdateFilletSetCurves. They are reset to -1 before
        /// each search, and they stay at -1 when no circle exists.
        /// </summary>
        private int closestFilletSet;
        private int closestTarget;
        private int closestRadii;

        //--All Gizmos Created in CreateGizmos
        bool gizmosInit = false;

        //--GUI Data Grid Bindings
        public IwTArray<CFilletGroup> FilletGroups
        {
            // Reads through BrepFilletCommand on every access, so it throws if CurrentCommand is
            // not a BrepFilletCmd.
            get { return BrepFilletCommand.FilletGroups; }
        }

        /// <summary>
        /// Filled by BeginMode with two fixed entries followed by the names of the solid's
        /// selection sets.
        /// </summary>
        public List<string> MegaSelectionItems { get; set; }

        public int MegaSelection { get; set; }

        public ObservableCollection<string> FilletGroupsList { get; set; }
        /// <summary>
        /// Returns null when the current command is not a fillet command, so bound controls must
        /// accept a missing list.
        /// </summary>
        public ObservableCollection<string> FilletSelectionList
        {
            get
            {
                if (BrepFilletCommand != null)
                {
                    return BrepFilletCommand.CommandSelectionList;
                }
                return null;
            }
        }

        /// <summary>
        /// Set to true when the gizmo callback changes the radius during a drag. PreviewCommandOn
        /// clears it, and DoneChangeFilletRadiusGizmo uses it to decide whether the preview needs
        /// to be recomputed.
        /// </summary>
        bool m_invalidFillet = false;
        /// <summary>
        /// A single radius gizmo is moved between display circles by SnapFilletRadiusGizmo. It
        /// stays null until CreateGizmos runs.
        /// </summary>
        private RadiusGizmo ChangeFilletRadiusGizmo { get; set; }
        //-- The CreateGizmos() in AbstractTopAndBottomLevelCommandMode is overided here
        public override void CreateGizmos()
        {
            // Setting this first lets SetSelectedGizmoValue know the gizmo exists before it reads
            // radiusSelected.
            gizmosInit = true;

            // UpdateChangeFilletRadiusGizmo runs while the gizmo is being dragged, and
            // DoneChangeFilletRadiusGizmo runs when the drag ends.
            ChangeFilletRadiusGizmo = new RadiusGizmo("ChangeMajorRadius", Global.OpenContext.GizmoObjContainer, null, this, UpdateChangeFilletRadiusGizmo);
            ChangeFilletRadiusGizmo.GizmoOnEndEvent += new VPGATopLevelObjects.Gizmo.GizmoOnEndCallback(DoneChangeFilletRadiusGizmo);

            // Places the new gizmo on the circle currently flagged with HasGizmo, if one is
            // flagged.
            SnapGizmoPlacements();
        }

        public void DoneChangeFilletRadiusGizmo(VPGATopLevelObjects.Gizmo gizmo)
        {
            // The fillet is computed again only once, at the end of the drag, and only when
            // preview is on and the drag actually changed the radius.
            if (PreviewCommand)
            {
                if (m_invalidFillet)
                {
                    PreviewCommandOn();
                }
            }
        }

        public void UpdateChangeFilletRadiusGizmo(object node, RadiusGizmo gizmo)
        {
            // Marks the preview as out of date, so the end of the drag recomputes it.
            m_invalidFillet = true;

            // Rounds the dragged radius to the displayed decimal places. For example, with 3
            // places, 0.12349 becomes 123.49, then rounds to 123, giving 0.123. Math.Round uses
            // round-half-to-even by default.
            double radius = ChangeFilletRadiusGizmo.Radius;
            int places = Global.OpenContext.DecimalPlacesToDisplay;
            radius = radius * Math.Pow(10, places);
            radius = Math.Round(radius);
            radius = radius / Math.Pow(10, places);

            // The active group is saved so it can be put back if no circle carries the gizmo.
            int saveActive = ActiveFilletGroup;
            for (int j = 0; j < FilletGroups.Size; j++)
            {
                CFilletGroup filletSet = FilletGroups[j];
                for (int i = 0; i < filletSet.Targets.Size; i++)
                {
                    CFilletTarget target = filletSet.Targets[i];
                    // Finds the first target circle flagged with HasGizmo, which is the circle the
                    // gizmo sits on, and applies the radius to that circle's group.
                    for (int r = 0; r < target.HasGizmo.Size; r++)
                    {
                        if (target.HasGizmo[r])
                        {
                            // Maps the gizmo's circle to its slot in the group's Radii array
                            // through the target's VariableRadiusIndex.
                            m_selectedVariableRadius = target.VariableRadiusIndex[r];
                            if (ActiveFilletGroup != j)
                            {
                                ActiveFilletGroup = j;
                            }
                            // Only variable-radius groups store a separate radius per slot. For
                            // other shapes, the Radius setter below rebuilds both end radii
                            // through UpdateFilletSetFromDialog.
                            if (filletSet.SolverType == FilletShapeType.VariableRadius)
                            {
                                filletSet.Radii[m_selectedVariableRadius] = radius;
                            }
                            // Both refresh paths are suppressed while Radius is assigned, so the
                            // setter does not rebuild the list boxes or reload the dialog halfway
                            // through. The list boxes are refreshed once after the flags are
                            // cleared.
                            UpdatingFilletDialogListBoxesDisabled = true;

                            UpdatingFilletDialogDisabled = true;
                            // Assigning an equal radius would have no effect anyway, because the
                            // setter ignores values that do not change.
                            if (Radius.DistanceInUnits != radius)
                            {
                                Radius = new Distance(DistanceUnits.Inches, radius);
                            }
                            UpdatingFilletDialogListBoxesDisabled = false;
                            UpdatingFilletDialogDisabled = false;

                            // Returns after handling the first flagged circle, so at most one
                            // circle per call receives the radius.
                            UpdateFilletDialogListBoxes();
                            return;

                        }
                    }
                }
            }

            // Reached only when no target has a gizmo flag.
            ActiveFilletGroup = saveActive;
        }

        /// <summary>
        /// Uses the new sub-selection capability to show the currently selected
        /// topolgoy set.
        /// </summary>
        public void UpdateBrepSelectionFromCurrentFilletSet()
        {
            // Restores the stored sub-selection of the active group onto the original solid, so
            // the highlighted edges match the group shown in the dialog.
            AbsGeometricObject origBrep = BrepFilletCommand.OriginalBrepOperand;

            if (origBrep == null)
            {
                IwAssert.Fails();
            }

            // An active index outside the group array is reset to 0, so the lookup below starts
            // from a valid group.
            if ((BrepFilletCommand.ActiveFilletGroup < 0) || (BrepFilletCommand.ActiveFilletGroup >= FilletGroups.Size))
            {
                BrepFilletCommand.ActiveFilletGroup = 0;
            }

            // The selection groups are a separate array from the fillet groups, so a group with no
            // stored selection leaves the solid's selection unchanged.
            if (BrepFilletCommand.ActiveFilletGroup < BrepFilletCommand.ExternalSelection.SelectionGroups.Size)
            {
                IwSelectionGroup selGroup = BrepFilletCommand.ExternalSelection.SelectionGroups[BrepFilletCommand.ActiveFilletGroup];
                BrepOperandTools.RestoreSelection(origBrep, selGroup);
                BrepFilletCommand.OriginalBrepOperand.Invalidate(ValidationTypes.Geometry | ValidationTypes.AllGraphics | ValidationTypes.Geometry);
                Global.RepaintAllViews();
            }
        }

        /// <summary>
        /// The only gizmo this mode places is the radius gizmo.
        /// </summary>
        public override void SnapGizmoPlacements()
        {
            SnapFilletRadiusGizmo();
        }
        /// <summary>
        /// Moves the radius gizmo onto the first display circle flagged with HasGizmo and shows it
        /// as a full circle. If no circle is flagged, the gizmo keeps its previous placement and
        /// visibility.
        /// </summary>
        public void SnapFilletRadiusGizmo()
        {
            //--If not Show filleted radius gizmo again
            for (int j = 0; j < FilletGroups.Size; j++)
            {
                CFilletGroup filletSet = FilletGroups[j];
                for (int i = 0; i < filletSet.Targets.Size; i++)
                {
                    CFilletTarget target = filletSet.Targets[i];
                    for (int r = 0; r < target.HasGizmo.Size; r++)
                    {
                        if (target.HasGizmo[r])
                        {
                            IwCircle currCircle = target.DisplayCurves[r];
                            IwAxis2Placement outPlacement = new IwAxis2Placement();
                            double radius = 0;
                            // GetCanonical returns the circle's axis placement and radius, which
                            // become the gizmo's frame and its starting radius.
                            currCircle.GetCanonical(ref outPlacement, out radius);
                            ChangeFilletRadiusGizmo.NodePlacement = outPlacement;
                            ChangeFilletRadiusGizmo.Radius = radius;
                            // A 0 to 360 degree sweep draws the gizmo around the whole circle.
                            ChangeFilletRadiusGizmo.StartAngleDeg = 0;
                            ChangeFilletRadiusGizmo.EndAngleDeg = 360;
                            ChangeFilletRadiusGizmo.IsNodeVisible = true;
                            return;
                        }
                    }
                }
            }
        }

        //--The SetSelectedGizmoValue() in ExternalSelectionCmdMode is overided here
        public override void SetSelectedGizmoValue(double value)
        {
            // Typed values reach the fillet only when the gizmo exists and its radius handle is
            // selected. Otherwise the value is ignored.
            if (gizmosInit)
            {
                if (ChangeFilletRadiusGizmo.radiusSelected)
                {
                    // The value is taken as inches. Any change flows through the Radius setter
                    // into the active group.
                    Radius = new Distance(DistanceUnits.Inches, value);
                }
            }
        }

        /// <summary>
        /// The active group index is stored on the fillet command, and the dialog, list boxes and
        /// solid selection all follow it.
        /// </summary>
        public int ActiveFilletGroup
        {
            get { return BrepFilletCommand.ActiveFilletGroup; }
            set
            {
                // The flag blocks reentry. The dialog refresh below rewrites the group list box,
                // and that could otherwise set this property again and start a loop.
                if (SelectedFilletGroupUpdatingDisabled == false)
                {
                    SelectedFilletGroupUpdatingDisabled = true;
                    try
                    {
                        // The setter does not compare with the current value, so assigning the
                        // same index still reloads the dialog and restores the selection.
                        BrepFilletCommand.ActiveFilletGroup = value;
                        // The order matters. The index must be stored on the command before the
                        // dialog reads the group, and the solid's selection is restored last, from
                        // the new group.
                        UpdateFilletDialog();
                        NotifyPropertyChanged("ActiveFilletGroup");
                        UpdateBrepSelectionFromCurrentFilletSet();
                    }
                    finally
                    {
                        SelectedFilletGroupUpdatingDisabled = false;
                    }
                }
            }
        }
        //--These disable read dependency between controls so no infinite loops and invalidating
        public bool SelectedFilletGroupUpdatingDisabled = false;
        public bool SelectedVariableUpdatingDisabled = false;
        //--This int selects the current variable radii within the active fillet group
        public int SelectedVariableRadius
        {
            get { return m_selectedVariableRadius; }
            // Changes to the selection are ignored while list boxes are being rebuilt, and also
            // when the value is unchanged.
            set
            {
                if (SelectedVariableUpdatingDisabled == false)
                {
                    SelectedVariableUpdatingDisabled = true;
                    try
                    {
                        if (m_selectedVariableRadius != value)
                        {
                            m_selectedVariableRadius = value;
                            UpdateFilletDialog();
                            // Loads the newly selected slot's radius and parameter into the dialog
                            // without writing them back into the group.
                            UpdateRadiusParameter();
                            NotifyPropertyChanged("SelectedVariableRadius");
                        }
                    }
                    finally
                    {
                        SelectedVariableUpdatingDisabled = false;
                    }
                }
            }
        }

        /// <summary>
        /// Requires ActiveFilletGroup to index an existing group. For example, with three radii, a
        /// selection of -1 or 5 reads as 0, while 2 is returned as it is.
        /// </summary>
        public int CurrentVariableRadius //--This is sometimes SelectedVariable but not always - selected is from the gui so it can be out of range - this checks range
        {
            get
            {
                int size = FilletGroups[ActiveFilletGroup].Radii.Size;
                if ((m_selectedVariableRadius >= 0) && (m_selectedVariableRadius < size))
                {
                    return m_selectedVariableRadius;
                }

                return 0;
            }
        }

        public ObservableCollection<string> VariableRadiusList { get; set; }

        //--The radius increment of the Change Radius gigmo
        double m_radiusIncrement = 0.1d;
        /// <summary>
        /// The step applied per mouse-wheel notch. The Radius setter picks this step from the size
        /// of the radius.
        /// </summary>
        public double RadiusIncrement
        {
            get { return m_radiusIncrement; }
            set { m_radiusIncrement = value; }
        }
        Distance m_radius = DistanceExtensions.Inches(.1);
        /// <summary>
        /// The dialog radius. Changing it writes into the active group, refreshes the list boxes
        /// and may recompute the preview.
        /// </summary>
        public Distance Radius
        {
            get { return m_radius; }
            set
            {
                //--Check Bounds here
                if (value.InUniversal() < 0)
                {
                    // Negative radii are clamped to zero before the comparison below.
                    value = 0.0.Inches();
                }


                // Setting an equal value has no effect, so no refresh runs.
                if (m_radius.InUniversal() != value.InUniversal())
                {
                    m_radius = value;

                    //--Set Unviersal Increment
                    if (m_radius.InUniversal() < .1)
                    {
                        // The step is chosen by the size of the radius. For example, 0.05 gets
                        // 0.001, 0.5 gets 0.01, 5 gets 0.1, 50 gets 1 and 500 gets 10. A radius of
                        // 1000 or more keeps whatever step it had before.
                        RadiusIncrement = .001;
                    }
                    else if (m_radius.InUniversal() < 1)
                    {
                        RadiusIncrement = .01;
                    }
                    else if (m_radius.InUniversal() < 10)
                    {
                        RadiusIncrement = .1;
                    }
                    else if (m_radius.InUniversal() < 100)
                    {
                        RadiusIncrement = 1;
                    }
                    else if (m_radius.InUniversal() < 1000)
                    {
                        RadiusIncrement = 10;
                    }

                    //--Some one as typed in a new value
                    UpdateFilletSetFromDialog();
                    // The list boxes are refreshed after the write-back, so they show the updated
                    // radii.
                    UpdateFilletDialogListBoxes();
                    NotifyPropertyChanged("Radius");
                }
            }
        }

        double m_blendScale = 1.0;
        /// <summary>
        /// Clamped to the range 0 to 3. For example, 4.2 is stored as 3. Only a change in the value
        /// is written to the group.
        /// </summary>
        public double BlendScale
        {
            get { return m_blendScale; }

            set
            {
                double newBlendValue = value;
                if (newBlendValue < 0)
                {
                    newBlendValue = 0;
                }

                if (newBlendValue > 3.0)
                {
                    newBlendValue = 3.0;
                }

                if (m_blendScale != newBlendValue)
                {
                    m_blendScale = newBlendValue;
                    UpdateFilletSetFromDialog();
                    NotifyPropertyChanged("BlendScale");
                }
            }
        }

        FilletCrossSectionType m_crossSectionType;
        /// <summary>
        /// A change is written to the active group right away, and the preview is recomputed if
        /// preview is on.
        /// </summary>
        public FilletCrossSectionType CrossSectionType
        {
            get { return m_crossSectionType; }

            set
            {
                if (m_crossSectionType != value)
                {
                    m_crossSectionType = value;
                    UpdateFilletSetFromDialog();
                    NotifyPropertyChanged("CrossSectionType");
                }
            }
        }

        FilletShapeType m_shapeType;
        /// <summary>
        /// Changing the shape also refreshes the list boxes, because leaving variable radius
        /// replaces the group's radii with two equal end values.
        /// </summary>
        public FilletShapeType ShapeType
        {
            get { return m_shapeType; }

            set
            {
                if (m_shapeType != value)
                {
                    m_shapeType = value;
                    UpdateFilletSetFromDialog();
                    UpdateFilletDialogListBoxes();
                    NotifyPropertyChanged("ShapeType");
                    Global.RepaintAllViews();
                }
            }
        }

        double m_newParameter = 0.0;
        /// <summary>
        /// Clamped to the range 0 to 100, the same span as the two end parameters that
        /// UpdateFilletSetFromDialog writes. For example, -5 becomes 0.
        /// </summary>
        public double NewParameter
        {
            get { return m_newParameter; }

            set
            {
                double newParamaterValue = value;

                if (newParamaterValue < 0)
                {
                    newParamaterValue = 0;
                }

                if (newParamaterValue > 100)
                {
                    newParamaterValue = 100;
                }

                if (m_newParameter != newParamaterValue)
                {
                    m_newParameter = newParamaterValue;
                    UpdateFilletSetFromDialog();
                    NotifyPropertyChanged("NewParameter");
                }
            }
        }

        bool m_activeFillet = true;
        /// <summary>
        /// Turns the active group on or off in the fillet command. The views are repainted so the
        /// change shows at once.
        /// </summary>
        public bool ActiveFillet
        {
            get { return m_activeFillet; }

            set
            {
                if (m_activeFillet != value)
                {
                    m_activeFillet = value;
                    UpdateFilletSetFromDialog();
                    NotifyPropertyChanged("ActiveFillet");
                    Global.RepaintAllViews();
                }
            }
        }
        
        FilletLawBlending m_radiiBlendingType;
        /// <summary>
        /// The law-blending choice for the group's radii is written straight into the active group.
        /// </summary>
        public FilletLawBlending RadiiBlendingType
        {
            get { return m_radiiBlendingType; }
            set
            {
                if (m_radiiBlendingType != value)
                {
                    m_radiiBlendingType = value;
                    UpdateFilletSetFromDialog();
                    NotifyPropertyChanged("RadiiBlendingType");
                }
            }

        }

        /// <summary>
        /// Returns null whenever CurrentCommand is some other command type, and most members assume
        /// it is not null.
        /// </summary>
        public BrepFilletCmd BrepFilletCommand
        {
            get { return CurrentCommand as BrepFilletCmd; }
            set { CurrentCommand = value; }
        }

        //--Add Fillet Group Command here    
        public override bool CanExecuteCommand()
        {
            // The command can run only when at least one group holds at least one target edge. A
            // null group array also returns false.
            bool rv = false;
            if (FilletGroups == null)
            {
                return false;
            }
            foreach (CFilletGroup group in FilletGroups)
            {
                if (group.Targets.Size > 0)
                {
                    rv = true;
                }
            }
            return rv;
        }


        AddFilletGroupCommand m_addGroup;
        /// <summary>
        /// Created once, then cached, so bindings always see the same command instance.
        /// </summary>
        public AddFilletGroupCommand AddGroup
        {
            get
            {
                if (m_addGroup == null)
                {
                    m_addGroup = new AddFilletGroupCommand(this);
                }
                return m_addGroup;
            }
        }

        /// <summary>
        /// A bindable command. CanExecute requires a non-negative active group, a non-empty
        /// selection list, and an active index not greater than that list's count.
        /// </summary>
        public class RemoveCommandFillet : ICommand
        {

            FilletCmdMode m_cmdMode;
            public RemoveCommandFillet(FilletCmdMode command)
            {
                m_cmdMode = command;
            }

            #region ICommand Members

            public bool CanExecute(object parameter)
            {
                if (m_cmdMode.BrepFilletCommand.ActiveFilletGroup < 0)
                {
                    return false;
                }

                if (m_cmdMode.FilletSelectionList.Count < 1)
                {
                    return false;
                }

                if (m_cmdMode.BrepFilletCommand.ActiveFilletGroup > m_cmdMode.FilletSelectionList.Count)
                {
                    return false;
                }

                return true;
            }

            /// <summary>
            /// Hooking into RequerySuggested makes WPF re-evaluate CanExecute whenever input or
            /// focus changes.
            /// </summary>
            public event EventHandler CanExecuteChanged
            {
                add { CommandManager.RequerySuggested += value; }
                remove { CommandManager.RequerySuggested -= value; }
            }

            public void Execute(object parameter)
            {
                Global.RepaintAllViews();
            }

            #endregion
        }

        /// <summary>
        /// A bindable command that adds a new fillet group copied from the active one. It can
        /// always execute.
        /// </summary>
        public class AddFilletGroupCommand : ICommand
        {
            FilletCmdMode m_filCmdMode;
            public AddFilletGroupCommand(FilletCmdMode command)
            {
                m_filCmdMode = command;
            }

            #region ICommand Members

            public bool CanExecute(object parameter)
            {
                return true;
            }

            public event EventHandler CanExecuteChanged
            {
                add { CommandManager.RequerySuggested += value; }
                remove { CommandManager.RequerySuggested -= value; }
            }

            /// <summary>
            /// NewFilletSet also activates the new group and clears the sub-selection, so the next
            /// picks fill the new group.
            /// </summary>
            public void Execute(object parameter)
            {
                m_filCmdMode.NewFilletSet();
                Global.RepaintAllViews();
            }

            #endregion
        }

        DeleteFilletGroupCommand m_deleteGroup;
        public DeleteFilletGroupCommand DeleteGroup
        {
            get
            {
                if (m_deleteGroup == null)
                {
                    m_deleteGroup = new DeleteFilletGroupCommand(this);
                }
                return m_deleteGroup;
            }
        }

        /// <summary>
        /// A bindable command that removes the active group. It is enabled only when the active
        /// index falls inside the displayed group list.
        /// </summary>
        public class DeleteFilletGroupCommand : ICommand
        {
            FilletCmdMode m_filCmdMode;
            public DeleteFilletGroupCommand(FilletCmdMode command)
            {
                m_filCmdMode = command;
            }

            #region ICommand Members

            public bool CanExecute(object parameter)
            {
                if ((m_filCmdMode.ActiveFilletGroup < m_filCmdMode.FilletGroupsList.Count) && (m_filCmdMode.ActiveFilletGroup >= 0))
                {
                    return true;
                }
                return false;
            }

            public event EventHandler CanExecuteChanged
            {
                add { CommandManager.RequerySuggested += value; }
                remove { CommandManager.RequerySuggested -= value; }
            }

            public void Execute(object parameter)
            {
                if (m_filCmdMode.FilletGroupsList.Count >= 0)
                {
                    //--Also remove from Fillet GUI list Data Binding
                    if (m_filCmdMode.ActiveFilletGroup < m_filCmdMode.FilletGroupsList.Count)
                    {
                        // One group is always kept. Deleting the last group empties its targets
                        // instead of removing it, so the active index stays valid.
                        if (m_filCmdMode.FilletGroups.Size == 1)
                        {
                            //--If it is the last one remove all instead
                            m_filCmdMode.FilletGroups[0].Targets.ReSet();
                        }
                        else
                        {
                            //--Remove from data bindind list
                            m_filCmdMode.FilletGroups.RemoveAt(m_filCmdMode.ActiveFilletGroup);
                        }
                    }
                }

                // Reloads the dialog and list boxes so the removed group disappears from them.
                m_filCmdMode.UpdateFilletDialog();
                Global.RepaintAllViews();
            }



            #endregion
        }

        AddVRCommand m_addVR;
        public AddVRCommand AddVR
        {
            get
            {
                if (m_addVR == null)
                {
                    m_addVR = new AddVRCommand(this);
                }
                return m_addVR;
            }
        }

        /// <summary>
        /// A bindable command that adds a radius slot at the dialog's parameter, or overwrites the
        /// radius of an existing slot.
        /// </summary>
        public class AddVRCommand : ICommand
        {
            FilletCmdMode m_filCmdMode;
            public AddVRCommand(FilletCmdMode command)
            {
                m_filCmdMode = command;
            }

            #region ICommand Members

            public bool CanExecute(object parameter)
            {
                return true;
            }

            public event EventHandler CanExecuteChanged
            {
                add { CommandManager.RequerySuggested += value; }
                remove { CommandManager.RequerySuggested -= value; }
            }

            public void Execute(object parameter)
            {
                // List box refreshes are suppressed while the slot is added, then run once
                // afterwards. Clearing the flag in a finally block keeps later refreshes working
                // even if the add throws.
                m_filCmdMode.UpdatingFilletDialogListBoxesDisabled = true;
                try
                {
                    m_filCmdMode.AddVariableRadius();
                }
                finally
                {
                    m_filCmdMode.UpdatingFilletDialogListBoxesDisabled = false;
                }
                m_filCmdMode.UpdateFilletDialogListBoxes();
                Global.RepaintAllViews();
            }

            #endregion
        }

        UpdateVRCommand m_updateVR;
        public UpdateVRCommand UpdateVR
        {
            get
            {
                if (m_updateVR == null)
                {
                    m_updateVR = new UpdateVRCommand(this);
                }
                return m_updateVR;
            }
        }

        /// <summary>
        /// A bindable command that writes the dialog's radius and parameter into the selected slot.
        /// </summary>
        public class UpdateVRCommand : ICommand
        {
            FilletCmdMode m_filCmdMode;
            public UpdateVRCommand(FilletCmdMode command)
            {
                m_filCmdMode = command;
            }

            #region ICommand Members

            public bool CanExecute(object parameter)
            {
                return true;
            }

            public event EventHandler CanExecuteChanged
            {
                add { CommandManager.RequerySuggested += value; }
                remove { CommandManager.RequerySuggested -= value; }
            }

            public void Execute(object parameter)
            {
                m_filCmdMode.UpdateVariableRadius();
                m_filCmdMode.UpdateFilletDialogListBoxes();
                Global.RepaintAllViews();
            }

            #endregion
        }

        DeleteVRCommand m_deleteVR;
        public DeleteVRCommand DeleteVR
        {
            get
            {
                if (m_deleteVR == null)
                {
                    m_deleteVR = new DeleteVRCommand(this);
                }
                return m_deleteVR;
            }
        }

        /// <summary>
        /// A bindable command that deletes the selected radius slot.
        /// </summary>
        public class DeleteVRCommand : ICommand
        {
            FilletCmdMode m_filCmdMode;
            public DeleteVRCommand(FilletCmdMode command)
            {
                m_filCmdMode = command;
            }

            #region ICommand Members

            public bool CanExecute(object parameter)
            {
                CFilletGroup filletSet = m_filCmdMode.GetCurrentFilletSet();
                if (filletSet != null)
                {
                    // Only interior slots can be deleted, so the first and last radii always
                    // remain. For example, with four radii, only slots 1 and 2 qualify.
                    if ((m_filCmdMode.CurrentVariableRadius > 0) && (m_filCmdMode.CurrentVariableRadius < filletSet.Radii.Size - 1))
                    {
                        return true;
                    }
                }

                return false;
            }

            public event EventHandler CanExecuteChanged
            {
                add { CommandManager.RequerySuggested += value; }
                remove { CommandManager.RequerySuggested -= value; }
            }

            public void Execute(object parameter)
            {
                m_filCmdMode.DeleteVariableRadius();
                m_filCmdMode.UpdateFilletDialogListBoxes();
                Global.RepaintAllViews();
            }

            #endregion
        }

        FlipVRCommand m_flipVR;
        public FlipVRCommand FlipVR
        {
            get
            {
                if (m_flipVR == null)
                {
                    m_flipVR = new FlipVRCommand(this);
                }
                return m_flipVR;
            }
        }

        /// <summary>
        /// A bindable command that reverses the order of the active group's radii. It is enabled
        /// whenever an active group exists.
        /// </summary>
        public class FlipVRCommand : ICommand
        {
            FilletCmdMode m_filCmdMode;
            public FlipVRCommand(FilletCmdMode command)
            {
                m_filCmdMode = command;
            }

            #region ICommand Members

            public bool CanExecute(object parameter)
            {
                if (m_filCmdMode.GetCurrentFilletSet() != null)
                {
                    return true;
                }
                return false;
            }

            public event EventHandler CanExecuteChanged
            {
                add { CommandManager.RequerySuggested += value; }
                remove { CommandManager.RequerySuggested -= value; }
            }

            public void Execute(object parameter)
            {
                m_filCmdMode.FlipVariableRadius();
                m_filCmdMode.UpdateFilletDialogListBoxes();
                Global.RepaintAllViews();
            }

            #endregion
        }

        #region FilletSetCVRMaintenence

        /// <summary>
        /// Either resumes editing an existing fillet command or builds a new one from the selected
        /// command's part and geometry.
        /// </summary>
        public FilletCmdMode(AbstractTopLevelCommand commandSelected, BrepFilletCmd optExistingFilletCommand)
            : base(null)
        {
            BrepFilletCommand = optExistingFilletCommand;

            if (BrepFilletCommand == null)
            {
                // The selected command is required only when no existing fillet command is given.
                ArgumentNullException.ThrowIfNull(commandSelected);
                BrepFilletCommand = new BrepFilletCmd(commandSelected.OwningPart,
                                                      commandSelected.GeometryObject);
            }
            else
            {
                // An existing command is put into editing state, so EndModeCore can later cancel
                // or accept the edits.
                BrepFilletCommand.StartEditing();
            }
            // The session starts with the preview off, and the bound lists are created empty.
            // BeginMode and UpdateFilletDialog fill them later.
            PreviewCommand = false;
            FilletGroupsList = new ObservableCollection<string>();
            VariableRadiusList = new ObservableCollection<string>();
        }

        /// <summary>
        /// Reverses only the radii, while the parameters stay in place. For example, radii [1, 2,
        /// 3] at parameters [0, 40, 100] become [3, 2, 1] at the same parameters.
        /// </summary>
        public void FlipVariableRadius()
        {
            CFilletGroup filletSet = GetCurrentFilletSet();

            if (filletSet != null)
            {
                filletSet.Radii.ReverseArray();
            }
        }

        /// <summary>
        /// Removes the radius and the parameter at the same index, so the two arrays stay the same
        /// length.
        /// </summary>
        public void DeleteVariableRadius()
        {
            CFilletGroup filletSet = GetCurrentFilletSet();

            if (filletSet != null)
            {
                if ((CurrentVariableRadius >= 0) && (CurrentVariableRadius < filletSet.Radii.Size))
                {
                    filletSet.Radii.RemoveAt(CurrentVariableRadius, 1);
                    filletSet.Parameters.RemoveAt(CurrentVariableRadius, 1);
                    // The selection is cleared because the removed index no longer names a slot,
                    // and CurrentVariableRadius then reads as 0.
                    m_selectedVariableRadius = -1;
                }
            }
        }

        /// <summary>
        /// Writes the dialog radius into the selected slot.
        /// </summary>
        public void UpdateVariableRadius()
        {
            Distance radius = Radius;
            double parameter = NewParameter;

            CFilletGroup filletSet = GetCurrentFilletSet();

            if (filletSet != null)
            {
                if ((CurrentVariableRadius >= 0) && (CurrentVariableRadius < filletSet.Radii.Size))
                {
                    filletSet.Radii[CurrentVariableRadius] = radius.InUniversal();
                    // The parameter is changed only for interior slots, so the end slots keep
                    // their parameters.
                    if (CurrentVariableRadius > 0 && CurrentVariableRadius < filletSet.Parameters.Size - 1)
                    {
                        filletSet.Parameters[CurrentVariableRadius] = NewParameter;
                    }
                }
            }
        }


        /// <summary>
        /// Inserts a radius at the dialog's parameter, keeping Parameters sorted in ascending
        /// order. If the parameter matches an existing one, only that slot's radius changes.
        /// </summary>
        public void AddVariableRadius()
        {
            Distance radius = Radius;
            double parameter = NewParameter;

            CFilletGroup filletSet = GetCurrentFilletSet();

            if (filletSet != null)
            {
                for (int i = 0; i < filletSet.Parameters.Size; i++)
                {
                    // Parameters closer than 1e-12 count as equal, so adding at an existing
                    // parameter overwrites that slot instead of duplicating it.
                    if (Math.Abs(parameter - filletSet.Parameters[i]) < 1e-12)
                    {
                        filletSet.Radii[i] = radius.InUniversal();
                        m_selectedVariableRadius = i;
                        return;
                    }
                    else if (parameter < filletSet.Parameters[i])
                    {
                        // Inserts before the first larger parameter. For example, parameters [0,
                        // 50, 100] with 30 become [0, 30, 50, 100], and slot 1 is selected. A
                        // parameter above every entry adds nothing.
                        filletSet.Radii.InsertAt(i, radius.InUniversal());
                        filletSet.Parameters.InsertAt(i, parameter);
                        m_selectedVariableRadius = i;
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Returns null when there are no groups or when the active index is past the end of the
        /// array.
        /// </summary>
        public CFilletGroup GetCurrentFilletSet()
        {
            if (FilletGroups == null)
            {
                return null;
            }

            if ((FilletGroups.Size > 0) && (ActiveFilletGroup < FilletGroups.Size))
            {
                return FilletGroups[ActiveFilletGroup];
            }

            return null;
        }

        /// <summary>
        /// Loads the selected slot into the dialog fields.
        /// </summary>
        public void UpdateRadiusParameter()
        {
            CFilletGroup filletSet = GetCurrentFilletSet();
            if (filletSet != null)
            {
                if ((CurrentVariableRadius >= 0) && (CurrentVariableRadius < filletSet.Radii.Size))
                {
                    // The backing fields are written directly, bypassing the setters. The setters
                    // would write back into the group, and for shapes other than variable radius
                    // that write-back rebuilds the radii.
                    m_radius = DistanceExtensions.Inches(filletSet.Radii[CurrentVariableRadius]);
                    m_newParameter = filletSet.Parameters[CurrentVariableRadius];
                    NotifyPropertyChanged("Radius");
                    NotifyPropertyChanged("NewParameter");
                }
            }
        }
        //-- Update the current fillet from the dialog settings
        private bool UpdateFilletSetFromDialogDisabled = false;
        /// <summary>
        /// Copies every dialog setting into the active group. For shapes other than variable
        /// radius, it replaces the radii with two equal values at parameters 0 and 100. For
        /// example, a radius of 0.25 gives radii [0.25, 0.25] at parameters [0, 100].
        /// </summary>
        public void UpdateFilletSetFromDialog()
        {
            if (UpdateFilletSetFromDialogDisabled == false)
            {
                bool saveVal = UpdateFilletSetFromDialogDisabled;
                try
                {
                    UpdateFilletSetFromDialogDisabled = true;
                    if ((ActiveFilletGroup >= 0) && (ActiveFilletGroup < FilletGroups.Size))
                    {
                        CFilletGroup filletSet = FilletGroups[ActiveFilletGroup];
                        filletSet.Active = ActiveFillet;
                        filletSet.BlendScale = BlendScale;
                        filletSet.CrossSectionType = CrossSectionType;
                        filletSet.SolverType = ShapeType;
                        filletSet.LawBlendingType = RadiiBlendingType;

                        // A variable-radius group keeps its per-slot radii. Every other shape is
                        // reduced to one constant radius at both ends.
                        if (ShapeType != FilletShapeType.VariableRadius)
                        {
                            filletSet.Radii.ReSet();
                            filletSet.Parameters.ReSet();
                            filletSet.Radii.Add(Radius.InUniversal());
                            filletSet.Parameters.Add(0.0);
                            filletSet.Radii.Add(Radius.InUniversal());
                            filletSet.Parameters.Add(100);
                        }
                    }
                }
                finally
                {
                    UpdateFilletSetFromDialogDisabled = saveVal;
                }
                //--Update onscreen fillet immediately  
                if (PreviewCommand == true && !this.IsAnyGizmoSelected())
                {
                    // While a gizmo is selected, the expensive recompute is skipped, and the end
                    // of the drag runs it instead.
                    PreviewCommandOn();
                }
            }
            // The repaint also runs when the write-back was suppressed.
            Global.RepaintAllViews();
        }

        /// <summary>
        /// Appends a group that copies the active group's settings but has no targets, gives it a
        /// matching empty selection group, and makes it active.
        /// </summary>
        public void NewFilletSet()
        {
            try
            {
                UpdatingFilletDialogDisabled = true;
                if ((ActiveFilletGroup >= 0) && (ActiveFilletGroup < FilletGroups.Size))
                {
                    CFilletGroup oldCFilletGroup = FilletGroups[ActiveFilletGroup];
                    // The copy constructor carries over the radius and shape settings. The copied
                    // targets are disposed and cleared next, so the new group starts empty.
                    CFilletGroup newCFilletGroup = new CFilletGroup(oldCFilletGroup);

                    {
                        newCFilletGroup.Targets.DisposeContents();
                        newCFilletGroup.Targets.ReSet();
                        FilletGroups.Add(newCFilletGroup);
                        // Keeps the selection groups in step with the fillet groups by index,
                        // which UpdateBrepSelectionFromCurrentFilletSet and MouseUp rely on.
                        BrepFilletCommand.ExternalSelection.SelectionGroups.Add(new IwSelectionGroup(BrepFilletCommand.OriginalBrepOperand.UniqueGUID));
                        // Activates the last group. The setter's dialog reload is suppressed here
                        // and done once below.
                        ActiveFilletGroup = FilletGroups.Size - 1;
                    }
                }
                else
                {
                    IwAssert.Fails();
                }
            }
            //--This dialog list box update has to happen, set it back to false so we can do it
            finally
            {
                UpdatingFilletDialogDisabled = false;
            }

            UpdateFilletDialog();
            // Clears the sub-selection so the edges of the previous group are not carried into the
            // new one.
            BrepFilletCommand.OriginalBrepOperand.AbsExecutive.ClearSelection();
            Global.RepaintAllViews();
        }

        /// <summary>
        /// Reentrancy guards for UpdateFilletDialog and UpdateFilletDialogListBoxes, which call
        /// each other through the property setters.
        /// </summary>
        private bool UpdatingFilletDialogDisabled = false;
        private bool UpdatingFilletDialogListBoxesDisabled = false;
        /// <summary>
        /// Rewrites the group list and the radius list so they match the fillet data, and marks the
        /// active group and the selected slot with a leading arrow.
        /// </summary>
        public void UpdateFilletDialogListBoxes()
        {
            if (UpdatingFilletDialogListBoxesDisabled == false)
            {
                try
                {
                    bool saveDisableVal = SelectedFilletGroupUpdatingDisabled;
                    // Rewriting the group list can change the list box's selected index. The flag
                    // stops that change from switching the active group.
                    SelectedFilletGroupUpdatingDisabled = true;
                    try
                    {
                        int originalSize = FilletGroupsList.Count;
                        // Extra entries are removed from the front until the counts match. The
                        // loop below then overwrites every remaining entry, so which end is
                        // trimmed does not matter.
                        while (FilletGroupsList.Count > FilletGroups.Size)
                        {
                            FilletGroupsList.RemoveAt(0);
                        }

                        for (int i = 0; i < FilletGroups.Size; i++)
                        {
                            CFilletGroup currentFillet = FilletGroups[i];
                            string newStr = currentFillet.ToListBoxString();
                            // For example, with group 1 active, the second entry reads "-> "
                            // followed by that group's list text.
                            if (ActiveFilletGroup == i)
                            {
                                newStr = "-> " + currentFillet.ToListBoxString();
                            }
                            // Only strings that changed are replaced, so the entries the control
                            // shows and selects are not reset without need.
                            if (i < originalSize)
                            {
                                if (FilletGroupsList[i] != newStr)
                                {
                                    FilletGroupsList[i] = newStr;
                                }
                            }
                            else
                            {
                                FilletGroupsList.Add(newStr);
                            }
                        }
                    }
                    finally
                    {
                        SelectedFilletGroupUpdatingDisabled = saveDisableVal;
                    }
                    //--The change of active index here will update the remaining list boxes
                    //--Also Update selected Variable Radii
                    CFilletGroup currAgg = GetCurrentFilletSet();
                    if (currAgg != null)
                    {
                        // The selected slot is read once, before rebuilding, because the rewrite
                        // could otherwise change the selection through the bound setter.
                        int saveSelected = CurrentVariableRadius;
                        bool saveVarVal = SelectedVariableUpdatingDisabled;
                        SelectedVariableUpdatingDisabled = true;
                        try
                        {
                            while (VariableRadiusList.Count > currAgg.Radii.Size)
                            {
                                VariableRadiusList.RemoveAt(0);
                            }
                            int originalVarCount = VariableRadiusList.Count;
                            for (int r = 0; r < currAgg.Radii.Size; r++)
                            {
                                StringBuilder infoStr = new StringBuilder();
                                if (saveSelected == r)
                                {
                                    infoStr.AppendFormat("-> ");
                                }
                                // For example, radii [0.1, 0.2] at parameters [0, 100] with slot 1
                                // selected give "R = 0.1,  T = 0" and "-> R = 0.2,  T = 100".
                                infoStr.AppendFormat("R = {0},  T = {1}", currAgg.Radii[r], currAgg.Parameters[r]);
                                if (r < originalVarCount)
                                {
                                    VariableRadiusList[r] = infoStr.ToString();
                                }
                                else
                                {
                                    VariableRadiusList.Add(infoStr.ToString());
                                }
                            }
                        }
                        finally
                        {
                            SelectedVariableUpdatingDisabled = saveVarVal;
                        }
                    }
                }
                finally
                {
                    UpdatingFilletDialogListBoxesDisabled = false;
                }
            }
        }

        /// <summary>
        /// Changes the settings of the dialog base don the current fillet
        /// </summary>
        public void UpdateFilletDialog()
        {
            // Pushes the active group's settings into the dialog properties.
            if (UpdatingFilletDialogDisabled == false)
            {
                UpdatingFilletDialogDisabled = true;
                // Blocking the write-back stops the property setters below from copying
                // half-loaded dialog values into the group, for example a Radius set before
                // ShapeType is loaded.
                UpdateFilletSetFromDialogDisabled = true;
                try
                {
                    if (FilletGroupsList != null)
                    {
                        // The list boxes are rebuilt first, so the marker on the active group is
                        // current before the values are loaded.
                        UpdateFilletDialogListBoxes();
                                                
                        CFilletGroup filletSet = GetCurrentFilletSet();
                        if (filletSet != null)
                        {
                            // The dialog shows the first slot's radius and parameter. The setters
                            // still refresh the list boxes and repaint, but they do not write
                            // back.
                            Radius = DistanceExtensions.Inches(filletSet.Radii[0]);
                            NewParameter = filletSet.Parameters[0];
                            BlendScale = filletSet.BlendScale;
                            ActiveFillet = filletSet.Active;
                            ShapeType = filletSet.SolverType;
                            CrossSectionType = filletSet.CrossSectionType;
                            RadiiBlendingType = filletSet.LawBlendingType;
                        }
                    }
                }
                finally
                {
                    UpdatingFilletDialogDisabled = false;
                    UpdateFilletSetFromDialogDisabled = false;
                }
            }
        }

        //--This function recalculates the fillet display curves
        //--from the targets currently selected
        public void UpdateFilletSetCurves()
        {
            // Rebuilds the display circles of every group, colours the active group's circles, and
            // flags the circle nearest the mouse ray as the gizmo's circle. Render calls it on
            // every frame.
            AbsGeometricObject origBrep = BrepFilletCommand.OriginalBrepOperand;

            if (origBrep == null)
            {
                IwAssert.Fails();
            }

            //--Attempt to construct the Filets in the first place
            foreach (CFilletGroup set in FilletGroups)
            {
                if (set != null)
                {
                    // The circles are generated from the original solid's geometry and each
                    // group's targets.
                    IwFilletInterface.CreateCirclesForFilletSet(BrepFilletCommand.OriginalBrepGeometry, set);
                }
            }

            //--Reset the target colors and then we will change the current fillet
            CFilletGroup currentFillet = GetCurrentFilletSet();
            if (currentFillet != null)
            {
                foreach (CFilletTarget target in currentFillet.Targets)
                {
                    for (int c = 0; c < target.Colors.Size; c++)
                    {
                        // Every circle of the active group gets the colour vector (255, 0, 255),
                        // which marks the group being edited.
                        target.Colors[c] = new IwVector3d(255, 0, 255);
                    }
                }
            }

            //--Update the current fillet for pick
            IwVector3d rayOrigin = default;
            IwVector3d rayDirection = default;
            // Builds a ray through the last mouse position, in the node space of the original
            // solid, so it can be compared with the circle points.
            Global.ActiveViewport.CreateNodeSpaceRay((int)LastMouseMove.x, (int)LastMouseMove.y, origBrep, out rayOrigin, out rayDirection);

            // The starting distance is larger than any real sample distance, so the first sampled
            // point becomes the first candidate.
            double closestDist = 1.7976931348623158e+307;
            closestFilletSet = -1;
            closestTarget = -1;
            closestRadii = -1;

            IwVector3d pt = new IwVector3d();
            for (int j = 0; j < FilletGroups.Size; j++)
            {
                CFilletGroup filletSet = FilletGroups[j];
                for (int i = 0; i < filletSet.Targets.Size; i++)
                {
                    CFilletTarget target = filletSet.Targets[i];
                    for (int c = 0; c < target.DisplayCurves.Size; c++)
                    {
                        IwCircle currCircle = target.DisplayCurves[c];
                        //pick roughly at 10 points
                        IwExtent1d dom = currCircle.NaturalInterval;
                        for (int p = 0; p < 10; p++)
                        {
                            // Samples the circle at fractions 0.0, 0.1 and so on up to 0.9, passed
                            // through the domain's Evaluate, which gives ten points per circle.
                            double parameter = (p * 1.0) / 10.0;
                            currCircle.EvaluatePoint(dom.Evaluate(parameter), out pt);
                            double unusedParameter;
                            // The line parameter returned here gives the foot of the perpendicular
                            // from the point onto the ray's line, origin plus t times direction.
                            IwGeometryUtilities.LineClosestPoint(rayOrigin, rayDirection, pt, out unusedParameter);
                            IwVector3d closestPomt = rayOrigin + unusedParameter * rayDirection;

                            // The point's distance to the ray decides which circle is nearest.
                            // Ties keep the circle found first.
                            double dist = pt.DistanceBetween(closestPomt);
                            if (dist < closestDist)
                            {
                                closestDist = dist;
                                closestFilletSet = j;
                                closestTarget = i;
                                closestRadii = c;
                            }
                        }
                    }
                }
            }

            if ((closestFilletSet >= 0) && (closestTarget >= 0) && (closestRadii >= 0))
            {
                // Only the nearest circle is flagged here. SnapFilletRadiusGizmo later places the
                // gizmo on the first flagged circle it finds.
                FilletGroups[closestFilletSet].Targets[closestTarget].HasGizmo[closestRadii] = true;
            }
        }


        /// <summary>
        /// Draws only in the active viewport. It shows the help text, rebuilds the circles, draws
        /// every circle without a gizmo as a polyline, then draws the gizmo and its value.
        /// </summary>
        public override void Render(Viewport viewport)
        {
            if (viewport == Global.ActiveViewport)
            {
                if (Global.PlatformSettings.DisplayCommandModeName == true)
                {
                    // Text lines start 5 pixels from the top. The increment is applied before each
                    // line is drawn, so the first line sits at y 23.
                    int locY = 5;
                    int inc = 18;

                    Viewport.DrawStringOnScreen("Select All: Ctrl-A", 5, locY += inc, Global.PlatformSettings.TextColor, 16, OpenGL.ViewportFontStyle.Regular);
                    Viewport.DrawStringOnScreen("Select Invert: Ctrl-I", 5, locY += inc, Global.PlatformSettings.TextColor, 16, OpenGL.ViewportFontStyle.Regular);
                    Viewport.DrawStringOnScreen("Modify Radius: Mouse Wheel", 5, locY += inc, Global.PlatformSettings.TextColor, 16, OpenGL.ViewportFontStyle.Regular);
                    Viewport.DrawStringOnScreen("Toggle Viewing: Space or MMB", 5, locY += inc, Global.PlatformSettings.TextColor, 16, OpenGL.ViewportFontStyle.Regular);
                    Viewport.DrawStringOnScreen("Quick Viewing: Hold Alt Key", 5, locY += inc, Global.PlatformSettings.TextColor, 16, OpenGL.ViewportFontStyle.Regular);
                }

                CFilletGroup currentFilletSet = GetCurrentFilletSet();

                // Recomputing every frame keeps the gizmo flag following the mouse as it moves.
                UpdateFilletSetCurves();

                //--nowe tessellate the remaining radii display curves for each set
                foreach (CFilletGroup fs in FilletGroups)
                {
                    if (fs != null)
                    {
                        //--The polyline we will construct
                        IwTArray<IwVector3d> tessellatedPoints = new IwTArray<IwVector3d>();

                        for (int i = 0; i < fs.Targets.Size; i++)
                        {
                            CFilletTarget target = fs.Targets[i];
                            for (int r = 0; r < target.DisplayCurves.Size; r++)
                            {
                                // The circle carrying the gizmo is skipped, because the gizmo
                                // draws it instead.
                                if (target.HasGizmo[r] == false)
                                {
                                    IwCircle circle = target.DisplayCurves[r];
                                    // One point array is reused for the whole group and handed to
                                    // each Tessellate call in turn.
                                    circle.Tessellate(circle.NaturalInterval, 0, 5, 10, null, tessellatedPoints);
                                    
                                    IwColor color = IwColor.FromIwVector3d( target.Colors[r] );


                                    Viewport.AddPolyLineTemporary(tessellatedPoints, 2.0, color.ToSystemDrawing());
                                }
                            }
                        }
                    }
                }

                // The gizmo is placed after the curves are rebuilt, so it sits on the circle
                // flagged this frame.
                SnapGizmoPlacements();
                string strValue = "";
                if ((ChangeFilletRadiusGizmo != null) && (ChangeFilletRadiusGizmo.IsNodeVisible))
                {
                    ChangeFilletRadiusGizmo.Draw();
                    // The radius text and keyboard entry are drawn only while the radius handle is
                    // selected.
                    if (ChangeFilletRadiusGizmo.radiusSelected)
                    {
                        strValue = "Radius: " + Radius;
                    }
                    //--Draw strValue preceeding the keyboard strValue
                    if (strValue.Length > 0)
                    {
                        Viewport.DrawCmdValueAndKeyboard(strValue, KeyboardInput, LastMouseMove);
                    }
                }
            }
        }




        /// <summary>
        /// Objects hidden by BeginMode, which EndModeCore makes visible again.
        /// </summary>
        IwTArray<GraphNode> hiddenObjects = new IwTArray<GraphNode>();

        /// <summary>
        /// The solid's HideEdges value before the mode forced edges to show.
        /// </summary>
        bool saveHideEdges = false;

        /// <summary>
        /// Visibility of the history after this command, captured in BeginMode and restored in
        /// EndMode.
        /// </summary>
        BrepHistoryVisibility laterVisibility;
        public override void PauseMode()
        {
            // Pausing only logs a message and leaves all session state as it is.
            IwAssert.Message("Pause Mode");
        }
        /// <summary>
        /// Sets up the session. It hides unrelated objects, shows the solid's edges for picking,
        /// builds the selection choices and the gizmo, and then loads the active group into the
        /// dialog.
        /// </summary>
        public override void BeginMode()
        {
            GlobalCore.UICallback.SetGraphicsToolbarWindowCommands(true, true);
            //--Get Times the comamnd Occurs in the feature tree
            laterVisibility = new BrepHistoryVisibility(BrepFilletCommand);

            // Turns off the commands below this one in the stack while editing.
            BrepFilletCommand.TurnOffBelowMeInCommandStack(true);

            if (BrepFilletCommand == null)
            {
                IwAssert.Fails();
            }

            // The parent of the original solid is made visible so the solid can be seen and
            // picked.
            BrepFilletCommand.OriginalBrepOperand.Parent.IsNodeVisible = true;

            //--Disable updates so we don't have to do this with every update we make
            BrepFilletCommand.SetPreview(PreviewCommand); 
            // Automatic updates of the command are turned off during editing. EndModeCore turns
            // them back on only when the fillet is accepted.
            BrepFilletCommand.DisableCommandUpdateMethod = true; 

            hiddenObjects.ReSet();

            // Collects the original operand, the resulting solid and all of their ancestors, so
            // neither chain gets hidden.
            HashSet<GraphNode> directLineage = new HashSet<GraphNode>();
            GraphNode itr = BrepFilletCommand.OriginalBrepOperand;
            while(itr != null)
            {
                directLineage.Add(itr);
                itr = itr.Parent;
            }
            itr = BrepFilletCommand.ResultingPartBrep;
            while(itr != null)
            {
                directLineage.Add(itr);
                itr = itr.Parent;
            }

            IwTArray<GraphNode> objs = Global.OpenContext.GraphicObjContainer.GetAllObjects();
            foreach(GraphNode node in objs)
            {
                // Hides every other visible object except history containers, and records each one
                // so EndModeCore can show it again.
                if(!directLineage.Contains(node) && node.IsNodeVisible && !(node is PartHistoryContainer))
                {
                    hiddenObjects.Add(node);
                    node.IsNodeVisible = false;
                }
            }

            AbsGeometricObject origBrep = BrepFilletCommand.OriginalBrepOperand;

            if (origBrep == null)
            {
                IwAssert.Fails();
            }

            // Edges must be drawn so they can be picked. The previous setting is restored in
            // EndModeCore.
            saveHideEdges = origBrep.HideEdges;
            origBrep.HideEdges = false;

            //--Make a list of lauout selection strings
            MegaSelectionItems = new List<string>();
            // The first two choices are fixed. The solid's named selection sets follow them in
            // their stored order.
            MegaSelectionItems.Add("Manual Selection");
            MegaSelectionItems.Add("All Crease Edges");

            foreach (AbstractTopologySelection item in origBrep.AbsExecutive.SelectionSets)
            {
                MegaSelectionItems.Add(item.Name);
            }


            // The fillet result is shown only when preview is on.
            BrepFilletCommand.ResultingPartBrep.IsNodeVisible = PreviewCommand;


            // With the write-back blocked, creating the gizmo, activating the group and syncing
            // from the external selection cannot push default dialog values into the groups.
            UpdateFilletSetFromDialogDisabled = true;
            CreateGizmos();

            HideGizmos();
            // Assigning the current index still runs the setter's dialog reload and selection
            // restore, because the setter has no equality check.
            ActiveFilletGroup = BrepFilletCommand.ActiveFilletGroup;
            // Rebuilds the groups' targets from the stored external selections.
            BrepFilletCommand.UpdateAllFilletSetsFromExternalSelection();

            UpdateBrepSelectionFromCurrentFilletSet();

            UpdateFilletSetFromDialogDisabled = false;
            // Loads the active group's settings into the dialog now that the groups are up to
            // date.
            UpdateFilletDialog();

            // Clears the object-level selection so that only the solid's sub-selection stays
            // active.
            Global.OpenContext.ObjectExec.ClearSelection();

            // The property grid shows this mode's bindable properties.
            GlobalCore.UICallback.SetPropertyGridObject(this);
            GlobalCore.UICallback.RefreshObjectViewer();
            Global.RepaintAllViews();
        }


        public override void PreviewCommandOn()
        {
            if (BrepFilletCommand != null)
            {
                BrepFilletCommand.PublicExecuteInternal();
                BrepFilletCommand.SetPreview(true);
                GlobalCore.UICallback.RefreshObjectViewer();
                Global.RepaintAllViews();
                m_invalidFillet = false;
            }
        }

        public override void PreviewCommandOff()
        {
            if (BrepFilletCommand != null)
            {
                BrepFilletCommand.SetPreview(false);
                GlobalCore.UICallback.RefreshObjectViewer();
                Global.RepaintAllViews();
            }
        }

        /// <summary>
        /// Wraps the end of the session in a diagnostic scope. The scope is completed only if
        /// EndModeCore returns without throwing, and the history visibility is restored either way.
        /// </summary>
        public override void EndMode(bool cancelCommand = false)
        {
            using (DiagnosticSessionRecorder.Mutation diagScope =
                DiagnosticTopLevelJournal.BeginEndEditing(BrepFilletCommand, cancelCommand))
            {
                try
                {
                    EndModeCore(cancelCommand);
                }
                finally
                {
                    laterVisibility?.Restore();
                }
                diagScope?.Complete();
            }
        }

        /// <summary>
        /// Undoes BeginMode's display changes, then cancels or commits the fillet command depending
        /// on cancelCommand and on whether the command was new.
        /// </summary>
        void EndModeCore(bool cancelCommand)
        {
            GlobalCore.UICallback.SetGraphicsToolbarWindowCommands(false, false);
            GlobalCore.UICallback.SetPropertyGridObject(null);

            //--Turn the Visibility back on
            foreach (GraphNode node in hiddenObjects)
            {
                // Shows again every object that BeginMode hid.
                node.IsNodeVisible = true;
            }

            DeleteGizmos();

            AbsGeometricObject origBrep = BrepFilletCommand.OriginalBrepOperand;

            if (origBrep == null)
            {
                IwAssert.Fails();
            }

            // Puts back the solid's edge setting and leaves it selectable with no sub-selection.
            origBrep.HideEdges = saveHideEdges;

            origBrep.AbsExecutive.ClearSelection();
            origBrep.IsNodeSelectable = true;

            if (cancelCommand)
            {
                if (BrepFilletCommand.AreEditingExistingCommand)
                {
                    // An existing command is rolled back to its saved state, run again and rolled
                    // forward, so the model returns to its pre-edit result.
                    BrepFilletCommand.CancelEditing();
                    BrepFilletCommand.PublicExecuteInternal();
                    BrepFilletCommand.SetPreview(true);
                    BrepFilletCommand.RollForward();
                }
                else
                {
                    // A new command is dropped. The commands below are turned on again and the
                    // original solid is reselected before the command is disposed.
                    BrepFilletCommand.SetPreview(false);

                    BrepFilletCommand.TurnOnBelowMeInCommandStack();

                    Global.OpenContext.ObjectExec.Select(BrepFilletCommand.OriginalBrepOperand, SelectAction.AddToSelectionList);
                    BrepFilletCommand.Dispose();
                }
            }
            else
            {
                //--We need to update the command      
                GeomCommandExecutionResult result = BrepFilletCommand.PublicExecuteInternal();
                bool triangleMeshValid = BrepFilletCommand.AreEditingExistingCommand;
                var AbsGeometricObject = BrepFilletCommand.ResultingPartBrep;
                // If the fillet produced no solid or failed, the command is discarded on accept,
                // exactly as for a cancelled new command.
                if(AbsGeometricObject.Brep == null || result.OperationTypes == GeomOperationTypes.Error)
                {
                    BrepFilletCommand.SetPreview(false);
                    BrepFilletCommand.TurnOnBelowMeInCommandStack();
                    BrepFilletCommand.Dispose();
                    GlobalCore.UICallback.RefreshObjectViewer();
                    return;
                }

				// Gives the new solid's topology unique IDs and tells later commands that all of
				// their input has changed before the edit is accepted.
				AbsGeometricObject.Brep.IDMappersGenerateUniqueIDs();
				BrepFilletCommand.NotifyForward(Notification.InvalidateAll);
                BrepFilletCommand.AcceptEditing();
                BrepFilletCommand.SetPreview(true);

                BrepFilletCommand.TurnOnBelowMeInCommandStack();

                GlobalCore.UICallback.RefreshObjectViewer();

                // Automatic updates are turned back on only on this successful path.
                BrepFilletCommand.DisableCommandUpdateMethod = false;
                Global.RepaintAllViews();
            }
        }

        #region Mouse and Keyboard Handling

        /// <summary>
        /// A click that does not end a gizmo drag picks faces and edges on the solid. The edges of
        /// the selection replace the active group's targets, and the group's stored external
        /// selection is updated to match. A right click accepts the session.
        /// </summary>
        public override void MouseUp(object sender, IwMouseData mData)
        {
            try
            {
                SetSelectionFilters();

                // Releasing the mouse over a gizmo ends its drag, and no picking takes place.
                if (IsAnyGizmoSelected())
                {
                    Global.OpenContext.GizmoObjContainer.OnEnd();
                }
                else
                {
                    // Picking happens only on a left click over the original solid.
                    if ((mData.LeftButton == true) && (Global.ObjectUnderMouse == BrepFilletCommand.OriginalBrepOperand))
                    {
                        //--Make sure we did not have a key on fillet
                        bool toUpdate = false;

                        Global.ObjectUnderMouse.Invalidate(ValidationTypes.GraphicAttributes);

                        HashSet<IwFace> faces = BrepFilletCommand.OriginalBrepOperand.GetSubObjectsUnderCursor<IwFace>();
                        HashSet<IwEdge> edges = BrepFilletCommand.OriginalBrepOperand.GetSubObjectsUnderCursor<IwEdge>();
                        HashSet<IwVertex> verts = BrepFilletCommand.OriginalBrepOperand.GetSubObjectsUnderCursor<IwVertex>();

                        if (faces != null)
                        {
                            foreach (IwFace face in faces)
                            {
                                // With the toggle option, each item under the cursor is added to
                                // or removed from the selection. Without it, the selection is
                                // cleared and replaced.
                                if (ToggleSelectionOption)
                                {
                                    BrepFilletCommand.OriginalBrepOperand.AbsExecutive.SelectSubObject(face, SelectAction.ToggleSelection);
                                }
                                else
                                {
                                    BrepFilletCommand.OriginalBrepOperand.AbsExecutive.SelectSubObject(face, SelectAction.ClearSelectionListFirst);
                                }
                            }
                        }

                        if (edges != null)
                        {
                            foreach (IwEdge edge in edges)
                            {
                                if (ToggleSelectionOption)
                                {
                                    BrepFilletCommand.OriginalBrepOperand.AbsExecutive.SelectSubObject(edge, SelectAction.ToggleSelection);
                                }
                                else
                                {
                                    BrepFilletCommand.OriginalBrepOperand.AbsExecutive.SelectSubObject(edge, SelectAction.ClearSelectionListFirst);
                                }
                            }
                        }

                        // The count is treated as zero when no selection object exists.
                        int selectionCount = (BrepFilletCommand.OriginalBrepOperand.AbsExecutive.CurrentSelection != null) ? BrepFilletCommand.OriginalBrepOperand.AbsExecutive.GetSelectionCount() : 0;
                        CFilletGroup currentFilletSet = GetCurrentFilletSet();
                        int selectedSetIndex = ActiveFilletGroup;

                        // With no active group, the method returns here and skips the gizmo snap
                        // and the repaint below.
                        if (currentFilletSet == null)
                        {
                            return;
                        }

                        if (selectionCount > 0)
                        {
                            // Selected faces count through their edges, so the group's targets are
                            // always built from edges.
                            IwTArray<IwEdge> edgesToAdd = (BrepFilletCommand.OriginalBrepOperand.AbsExecutive.CurrentSelection as AbstractBrepSelection).GetEdgesOfSelection();

                            //--Reset
                            currentFilletSet.Targets.DisposeContents();
                            currentFilletSet.Targets.ReSet();

                            foreach (IwEdge edge in edgesToAdd)
                            {
                                // Each edge is added to the active group as an edge string
                                // anchored at its start vertex.
                                IwFilletInterface.AddEdgeStringNew(BrepFilletCommand.OriginalBrepGeometry, edge.UniqueId, FilletGroups, ActiveFilletGroup, edge.StartVertex.Point);
                            }
                            toUpdate = true;
                        }
                        else
                        {
                            // An empty selection leaves the active group with no targets.
                            currentFilletSet.Targets.DisposeContents();
                            currentFilletSet.Targets.ReSet();
                        }

                        if (toUpdate)
                        {
                            int saveActiveSet = BrepFilletCommand.ActiveFilletGroup;
                            // The picked edges are read before the external selection is made
                            // active, which selects the list's earlier edges on the solid in their
                            // place; it is made active again once they are in the list, so the
                            // solid shows them for the next pick. The saved group index is restored
                            // afterwards, because later steps depend on ActiveFilletGroup.
                            IwSelectionGroup selGroup = BrepOperandTools.CreateSelectionGroup(BrepFilletCommand.OriginalBrepOperand, false);
                            BrepFilletCommand.SetActiveExternalSelection(0, false);
                            ExternalSelectionsList selectionList = CurrentCommand.GetActiveExternalSelection();

                            if (selectionList != null)
                            {
                                // For example, with two stored groups and the group at index 2
                                // active, the new selection group is appended at index 2. With
                                // three or more stored groups, index 2 is replaced in place.
                                if ((selectionList.SelectionGroups.Size - 1) < selectedSetIndex)
                                {
                                    selectionList.SelectionGroups.Add(selGroup);
                                }
                                else
                                {
                                    // The old tags are dropped and the new ones copied in. The
                                    // temporary group is then disposed, because only its tags are
                                    // kept.
                                    selectionList.SelectionGroups[selectedSetIndex].RemoveValidSelectionTags();
                                    selectionList.SelectionGroups[selectedSetIndex].AppendTags(selGroup);
                                    selGroup.Dispose();
                                }
                                BrepFilletCommand.SetActiveExternalSelection(0, false);
                                CurrentCommand.UpdateAllCommandSelectionLists();
                                CurrentCommand.Invalidate(ValidationTypes.AllGraphics | ValidationTypes.Geometry | ValidationTypes.Geometry | ValidationTypes.GraphicAttributes);
                                BrepFilletCommand.ActiveFilletGroup = saveActiveSet;
                                UpdateFilletDialog();
                            }
                        }
                    }

                    // A right click accepts the edits and leaves this mode.
                    if (mData.RightButton == true)
                    {
                        AcceptAndPopCommandMode();
                    }
                }

                SnapGizmoPlacements(); //We need to update the location of the gizmo
                // Mesh attributes are refreshed after every click so the highlight follows the new
                // selection.
                BrepFilletCommand.OriginalBrepOperand.SetAllMeshesAttributes(true);

                Global.RepaintAllViews();
            }
            catch
            {
                // Any failure while picking is logged, so it does not escape the mouse handler.
                IwAssert.Message("PickingTriangle Exception");
            }
        }

        /// <summary>
        /// Updates hover feedback. It picks under the cursor, limits the pick to the kind of
        /// sub-object already selected, and widens a hovered edge to its whole tangent chain.
        /// </summary>
        public override void MouseMoveXY(int screenX, int screenY, bool leftButtonPressed)
        {
            if (Global.OpenContext == null)
            {
                return;
            }

            // Clears the previous hits before picking again.
            VPGATopLevelObjects.Global.ClearSelectionHits();
            if (VPGATopLevelObjects.Global.ObjectUnderMouse != null)
            {
                Global.ObjectUnderMouse.Invalidate(ValidationTypes.GraphicAttributes);
            }

            VPGATopLevelObjects.Global.ClearSelectionHits();
            VPGATopLevelObjects.PickingExecutive.Instance.PerformPickingAt(screenX, screenY);

            // When faces are selected, only faces can be picked, and when edges are selected, only
            // edges. With no selection, any sub-object type can be picked.
            IwSubObjectFilterType filterRequest = IwSubObjectFilterType.AllSubObjectTypes;
            AbstractTopologySelection currSelection = BrepFilletCommand.OriginalBrepOperand.AbsExecutive.CurrentSelection;
            if ((currSelection != null) && (currSelection.GetSelectionCount() > 0))
            {
                if (currSelection is FaceSelection)
                {
                    filterRequest = IwSubObjectFilterType.Face;
                }
                else if (currSelection is EdgeSelection)
                {
                    filterRequest = IwSubObjectFilterType.Edge;
                }
            }

            bool flag = false;
            bool toinv = false;
            if (BrepFilletCommand.OriginalBrepOperand.Pick(screenX, screenY, filterRequest))
            {
                flag = true;
            }

            // With nothing under the cursor, the hover state is cleared and the default cursor is
            // shown again.
            if (flag == false)
            {
                if (Global.ObjectUnderMouse != null)
                {
                    Global.ObjectUnderMouse.Invalidate(ValidationTypes.GraphicAttributes);
                    GraphNode saveNode = Global.ObjectUnderMouse;
                    Global.HitUnderMouse = null;
                    Global.LastHitUnderMouse = null;
                    toinv = true;
                }

                GlobalCore.UICallback.SetDefaultCursor();
                toinv = true;
            }
            else
            {
                // The closest hit becomes the hover target. The previous object is redrawn if the
                // hovered object changed.
                SelectionHit hitUnder = VPGATopLevelObjects.Global.GetClosestSelectionHit();

                if ((Global.ObjectUnderMouse != null) && (Global.ObjectUnderMouse != hitUnder.hitNode))
                {
                    Global.ObjectUnderMouse.Invalidate(ValidationTypes.GraphicAttributes);

                    Global.LastHitUnderMouse = Global.HitUnderMouse;
                    Global.HitUnderMouse = null;
                    toinv = true;
                }

                if (hitUnder.hitNode != null)
                {
                    if ((Global.ObjectUnderMouse != Global.LastObjectUnderMouse))
                    {
                        Global.LastHitUnderMouse = Global.HitUnderMouse;
                    }
                    Global.HitUnderMouse = hitUnder;
                    Global.ObjectUnderMouse.SubObjectsUnderCursor.Clear();
                    hitUnder.hitSubObject = hitUnder.GetHitSubObject();

                    // A hovered edge is replaced by its tangent-continuous edge string, so the
                    // highlight shows everything that a click would fillet.
                    if (hitUnder.GetHitSubObject() is IwEdge edgeToSel)
                    {
                        IwTArray<IwEdge> edgesString = new IwTArray<IwEdge>();
                        IwTArray<IwOrientationType> orientationArray = new IwTArray<IwOrientationType>();
                        IwTArray<double> anchorLengths = new IwTArray<double>();
                        double maxDistFromCorner = 0;
                        IwFilletInterface.FindTangentEdgeString(BrepFilletCommand.OriginalBrepGeometry,
                                                                edgeToSel.UniqueId,
                                                                edgesString,
                                                                orientationArray,
                                                                anchorLengths,
                                                                out maxDistFromCorner);
                        Global.ObjectUnderMouse.SubObjectsUnderCursor.Clear();
                        foreach (var tangEdge in edgesString)
                        {
                            Global.ObjectUnderMouse.SubObjectsUnderCursor.Add(tangEdge);
                        }
                    }

                    toinv = true;
                    Global.ObjectUnderMouse.Invalidate(ValidationTypes.GraphicAttributes);
                }
            }

            // Repaints only when the hover state changed.
            if (toinv)
            {
                Global.RepaintAllViews();
            }
        }

        /// <summary>
        /// Each wheel notch moves the radius by one RadiusIncrement, starting from the radius
        /// snapped to the nearest multiple of that increment.
        /// </summary>
        public override void MouseWheel(object sender, IwMouseData mData)
        {
            int x, y;
            x = mData.X;
            y = mData.Y;
            int delta = mData.Delta;

            // A negative delta steps down. Zero or positive steps up.
            double dir = 1;
            if (delta < 0)
            {
                dir = -1;
            }

            // Snaps the current radius to the nearest multiple of RadiusIncrement before stepping
            // one increment up or down. Example: radius 0.237 with increment 0.01 gives (int)(23.7
            // + 0.5) = 24, so 0.24, then one wheel notch up gives 0.25. Half a step is added to
            // the count, so the snap rounds to the nearest multiple.
            double radiusCount = ((int)((Radius.InUniversal() / RadiusIncrement) + 0.5)) * RadiusIncrement;
            double newCount = (radiusCount) + (dir * RadiusIncrement);
            Distance dis = new Distance(newCount);

            // Assigning through the setter clamps a negative result to zero and writes the radius
            // into the active group.
            Radius = dis;
        }
        #endregion
        #endregion

        /// <summary>
        /// A fixed label for this command mode.
        /// </summary>
        public override string ToString()
        {
            return "Brep Filleting Command Mode";
        }
    }
}

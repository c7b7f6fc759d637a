/*
 * Keeps a floating window's number boxes and toggles in step with the transform gizmo of the
 * current selection command mode, in both directions. When the gizmo changes, UpdateCallback runs
 * UpdatePlacement, which copies the gizmo's origin, axis moves, last scale and locked angle into
 * the boxes. When the user edits a box, the matching handler turns the new value into a delta
 * placement or an axis rotation, gives it to the gizmo, and asks the selection mode to apply it,
 * re-snap and repaint. m_insideValChanged keeps the two directions from feeding each other, and
 * m_disableUpdate mutes the handlers while InitControls fills the controls. A translation,
 * rotation or scale edit clears the state of the other two, so only one kind of transform builds
 * up at a time.
 */
using System;
using System.Data;
using System.Windows.Forms;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGAGraphManager;
using SolidWorks.Interop.sldworks;
using Teltazo.VPGASubObjectCommands;
using Teltazo.SolidsSharp.Core;
using VPGASubObjectCommands = Teltazo.VPGASubObjectCommands;

namespace SolidWorksImporter
{
    public partial class UIAdvancedTriad : FloatingWindow
    {

        /// <summary>
        /// True while one direction of the sync is running. UpdatePlacement, SetPlacement,
        /// rotation_ValueChanged and scale_ValueChanged save it, skip their gizmo work if it is
        /// already true, and restore the saved value in finally. This stops a box value written
        /// from the gizmo from moving the gizmo again. SetPlacement and rotation_ValueChanged reset
        /// the other boxes before they set it, so those resets can run the other handler in full.
        /// </summary>
        private bool m_insideValChanged = false;
        /// <summary>
        /// The rotation box value that the last rotation was measured from; rotation_ValueChanged
        /// applies only the difference. Example: it holds 30 and the user types 45, so the gizmo
        /// turns by 15 and this becomes 45. Translating, scaling and ResetNumberBoxes set it back
        /// to 0.
        /// </summary>
        private double m_origRot = 0.0;
        /// <summary>
        /// Per-axis scale the gizmo reported at the previous UpdatePlacement. An axis whose current
        /// scale differs from this is taken as the one being scaled, and its X/Y/Z scale toggle is
        /// checked.
        /// </summary>
        private IwVector3d m_lastScale = new IwVector3d(1, 1, 1);
        /// <summary>
        /// True while InitControls or ResetStepValue writes control values, so
        /// stepControl_ValueChanged and rotationLockCheck_CheckedChanged ignore those writes.
        /// ResetStepValue sets it to false on exit, whatever it held on entry.
        /// </summary>
        private bool m_InitControls = false;
        /// <summary>
        /// Set for the whole body of InitControls. Each handler that tests it returns at once, so
        /// filling the controls does not move the gizmo.
        /// </summary>
        private bool m_disableUpdate = false;
        /// <summary>
        /// True when the translation boxes show and take the gizmo origin in document units. False
        /// when they take a move relative to the current position; in that case each box goes back
        /// to 0 after an edit. Set from absRelCheck.
        /// </summary>
        private bool m_useAbsoluteTrans = true;
        /// <summary>
        /// Static, so every instance of this window shares it and the snap on/off choice outlives a
        /// single window. It also decides whether the snap angle box is enabled.
        /// </summary>
        public static bool UsingRotationLock = true;
        /// <summary>
        /// Snap angle put back when rotation snap is switched on again. When snap is switched off,
        /// it holds the box value saved at that moment.
        /// </summary>
        private double m_lastRotSnap = 45;
        /// <summary>
        /// Last accepted positive step, in the step box's units. It is copied into the Increment of
        /// the three translation boxes.
        /// </summary>
        private double m_stepValue = 1.0;
        /// <summary>
        /// IwAxisType (as int) of the previous translation edit, or -1 when there was none or
        /// another kind of edit came after it. When the next edit uses the same axis, oneTimeExec
        /// is passed to UpdateTransformGizmo as false.
        /// </summary>
        private int m_transAxis = -1;
        /// <summary>
        /// Same rule as m_transAxis, for the rotation axis.
        /// </summary>
        private int m_rotAxis = -1;
        /// <summary>
        /// Bit mask of the scale axes used by the previous scale edit: 1 for X, 2 for Y, 4 for Z,
        /// or -1 when none. Example: X and Z checked gives 5; a repeat with the same mask passes
        /// false to UpdateTransformGizmo.
        /// </summary>
        private int m_scaleAxis = -1;

        /// <summary>
        /// Constructor
        /// </summary>
        public UIAdvancedTriad(CheckBox linkedUIToggle)
            : base(linkedUIToggle)
        {
            // Only builds and wires the designer controls. Their values come from the gizmo in
            // InitControls, which runs from InitializeOnShow.
            InitializeComponent();
        }

        /// <summary>
        /// Initialize the window.
        /// </summary>
        public UIAdvancedTriad(CheckBox linkedUIToggle, int left, int top)
            : base(linkedUIToggle,left,top)
        {
            InitializeComponent();
        }


        /// <summary>
        /// Called before the window is shown.
        /// </summary>
        public override void InitializeOnShow()
        {
           
            // InitControls reads TransGizmo and subscribes to it without a null check, so a
            // selection command mode must exist when the window is shown.
            InitControls();
            
        }

        /// <summary>
        /// Looks up the selection command mode on each access instead of caching it, so it follows
        /// whichever mode is current and gives null when there is none. Every caller except
        /// InitControls checks for null.
        /// </summary>
        private TransformGizmo TransGizmo
        {
            get
            {
                VPGASubObjectSelectionCmdMode selectionCmdMode = Global.GetSelectionCmdMode();
                if (selectionCmdMode != null)
                {
                    return selectionCmdMode.XFormGizmo;
                }
                else
                    return null;
            }
        }

        /// <summary>
        /// Same lookup as TransGizmo without going on to the gizmo; can be null, and not every
        /// caller checks.
        /// </summary>
        private VPGASubObjectSelectionCmdMode SelectionMode
        {
            get
            {
                return Global.GetSelectionCmdMode();
            }
        }
        /// <summary>
        /// Initialize all the controls in the dialog.
        /// </summary>
        private void InitControls()
        {

            // Set before any control value is assigned, because each assignment raises a
            // ValueChanged or CheckedChanged handler that would otherwise push the value back into
            // the gizmo. The finally clears it even if a step throws.
            m_disableUpdate = true;

            try
            {

                m_InitControls = true;

                // Sets the pivot radio buttons from the selection mode's lock state before their
                // texts are filled in.
                LoadRotationCombo();

                pivotGroup.Text = VPGASubObjectCommands.Resources.Strings.CommandStrings.UIAdvTriad_TriadPlacement;
                updateButton.Text = VPGASubObjectCommands.Resources.Strings.CommandStrings.UIAdvTriad_MoveStatTriadSel;
                tempRadio.Text = VPGASubObjectCommands.Resources.Strings.CommandStrings.UIAdvTriad_StatChangePos;
                dynamicRadio.Text = VPGASubObjectCommands.Resources.Strings.CommandStrings.UIAdvTriad_Dynamic;
                staticRadio.Text = VPGASubObjectCommands.Resources.Strings.CommandStrings.UIAdvTriad_StatMoveObj;

                //rotation snap

                if (UsingRotationLock)
                {
                    // The snap check is ticked only when the remembered angle is above 1e-12. With
                    // a remembered 0, the box stays enabled but the check stays off.
                    rotationLockNB.Value = (decimal)m_lastRotSnap;
                    rotationLockCheck.Checked = (m_lastRotSnap > 1e-12);
                }
                else
                {
                    // Snap off: both the box and the check show it, and the box is disabled below.
                    rotationLockNB.Value = 0.0M;
                    rotationLockCheck.Checked = false;
                }
                rotationLockNB.Enabled = UsingRotationLock;

                SetText();

                //move translation values
                if (m_useAbsoluteTrans)
                {
                    // In absolute mode the boxes start at the gizmo origin converted to document
                    // units; in relative mode they start at 0.
                    IwAxis2Placement placement = TransGizmo.LocalPlacement;

                    xTrans.Value = (decimal)SwUtilities.IwToSwUnitValConvert(placement.Origin.x);
                    yTrans.Value = (decimal)SwUtilities.IwToSwUnitValConvert(placement.Origin.y);
                    zTrans.Value = (decimal)SwUtilities.IwToSwUnitValConvert(placement.Origin.z);


                }
                else
                {
                    xTrans.Value = 0;
                    yTrans.Value = 0;
                    zTrans.Value = 0;
                }
                // The rotation box starts at 0 with a step of 1; the designer sets its unit type
                // to angle.
                rotation.Value = 0.0M;
                rotation.Increment = 1;

                // Z is the starting axis for both rotation and scale.
                zRot.Checked = true;

                //move scaling values
                zScale.Checked = true;

                // Passing true keeps the translation boxes' current Increment and copies it into
                // the step box and m_stepValue, rather than working it out again from the
                // document's units.
                ResetStepValue(true);

                // These box options stay off by default. UpdatePlacement and the value handlers
                // turn AllowAutoFocus on only for the box tied to the active gizmo handle, and
                // turn it off again in their finally blocks.
                xTrans.ForceUpdateOnLostFocus = false;
                yTrans.ForceUpdateOnLostFocus = false;
                zTrans.ForceUpdateOnLostFocus = false;
                rotation.ForceUpdateOnLostFocus = false;
                scale.ForceUpdateOnLostFocus = false;

                rotation.AllowAutoFocus = false;
                scale.AllowAutoFocus = false;
                xTrans.AllowAutoFocus = false;
                yTrans.AllowAutoFocus = false;
                zTrans.AllowAutoFocus = false;

                Text = VPGASubObjectCommands.Resources.Strings.CommandStrings.UIAdvTriad_Header;

                m_InitControls = false;

                absRelCheck.Checked = true;

                // OnFormClosing removes this handler; a delegate built from the same method on the
                // same instance compares equal, so -= removes the one added here.
                TransGizmo.UpdateTransformGizmoEvent += new TransformGizmo.UpdateTransformGizmoCallback(UpdateCallback);

            }
            finally
            {
                m_disableUpdate = false;
            }


            // Runs after m_disableUpdate is cleared, so the boxes show the gizmo's current state.
            UpdatePlacement();

        }

        /// <summary>
        /// callback from transform gizmo when it is modified
        /// </summary>
        public void UpdateCallback(IwObjectInWorld node, TransformGizmo gizmo, Boolean executeTransformOneTime)
        {
            // The arguments are not used; UpdatePlacement reads everything again through
            // TransGizmo.
            UpdatePlacement();
        }

        /// <summary>
        /// Update the control values from the gizmo placement
        /// </summary>
        public void UpdatePlacement()
        {

            // The same guard opens several handlers: return unless an object is being edited, it
            // has an executive and a selection, and the selection holds at least one item.
            AbstractGeomObject currObj = Global.CurrentEditingObject;
            if (currObj != null)
            {
                if (currObj.AbsExecutive != null)
                {
                    if (currObj.AbsExecutive.CurrentSelection != null)
                    {
                        if (currObj.AbsExecutive.CurrentSelection.GetSelectionCount() == 0)
                            return;
                    }
                    else return;

                }
                else
                    return;
            }
            else
                return;




            // The saved value is put back in finally, so a nested call leaves the flag as the
            // outer call had it.
            bool oldInside = m_insideValChanged;
            try
            {


                TransformGizmo trnGiz = TransGizmo;


                // If a box handler is already driving the gizmo, this echo from the gizmo is
                // skipped, so the box being edited is not overwritten halfway through.
                if (!m_insideValChanged && trnGiz != null)
                {
                    m_insideValChanged = true;
                    IwAxis2Placement localPlacement = trnGiz.LocalPlacement;

                    //update translation values
                    if (m_useAbsoluteTrans)
                    {
                        // Absolute mode: a handle that moves along X (the X axis, the XY plane or
                        // the ZX plane) marks the X box, and likewise for Y and Z. All three boxes
                        // still get the full origin.
                        if (trnGiz.xTransformSelected || trnGiz.xyTransformSelected || trnGiz.zxTransformSelected)
                        {
                            xTrans.AllowAutoFocus = true;
                        }

                        if (trnGiz.yTransformSelected || trnGiz.xyTransformSelected || trnGiz.yzTransformSelected)
                        {
                            yTrans.AllowAutoFocus = true;
                        }

                        if (trnGiz.zTransformSelected || trnGiz.zxTransformSelected || trnGiz.yzTransformSelected)
                        {
                            zTrans.AllowAutoFocus = true;
                        }

                        
                        xTrans.Value = (decimal)SwUtilities.IwToSwUnitValConvert(localPlacement.Origin.x);
                        yTrans.Value = (decimal)SwUtilities.IwToSwUnitValConvert(localPlacement.Origin.y);
                        zTrans.Value = (decimal)SwUtilities.IwToSwUnitValConvert(localPlacement.Origin.z);
                    }
                    else
                    {
                        // Relative mode: while any move handle is active, all three boxes are
                        // zeroed first. A single-axis handle then writes the converted
                        // totalAxisMove into its own box, and a plane handle writes all three
                        // components of totalDualAxisMove. Example: dragging the Y handle leaves X
                        // and Z at 0 and Y at the move. With no move handle active, the boxes keep
                        // their values.
                        if (trnGiz.xTransformSelected || trnGiz.yTransformSelected || trnGiz.zTransformSelected ||
                            trnGiz.xyTransformSelected || trnGiz.yzTransformSelected || trnGiz.zxTransformSelected)
                        {
                            xTrans.Value = 0;
                            yTrans.Value = 0;
                            zTrans.Value = 0;
                        }


                        if (trnGiz.xTransformSelected)
                        {
                            xTrans.AllowAutoFocus = true;
                            xTrans.Value = (decimal)SwUtilities.IwToSwUnitValConvert(trnGiz.totalAxisMove);

                        }

                        if (trnGiz.yTransformSelected)
                        {
                            yTrans.AllowAutoFocus = true;
                            yTrans.Value = (decimal)SwUtilities.IwToSwUnitValConvert(trnGiz.totalAxisMove);

                        }

                        if (trnGiz.zTransformSelected)
                        {
                            zTrans.AllowAutoFocus = true;
                            zTrans.Value = (decimal)SwUtilities.IwToSwUnitValConvert(trnGiz.totalAxisMove);
                        }

                        if (trnGiz.xyTransformSelected || trnGiz.yzTransformSelected || trnGiz.zxTransformSelected)
                        {
                            xTrans.Value = (decimal)SwUtilities.IwToSwUnitValConvert(trnGiz.totalDualAxisMove.x);
                            yTrans.Value = (decimal)SwUtilities.IwToSwUnitValConvert(trnGiz.totalDualAxisMove.y);
                            zTrans.Value = (decimal)SwUtilities.IwToSwUnitValConvert(trnGiz.totalDualAxisMove.z);
                        }
                    }
                    //update scaling values

                    if (trnGiz.xScaleSelected || trnGiz.yScaleSelected || trnGiz.zScaleSelected ||
                    trnGiz.xyzScaleSelected || trnGiz.xyScaleSelected || trnGiz.yzScaleSelected || trnGiz.zxScaleSelected)
                    {
                        scale.AllowAutoFocus = true;
                    }
                    


                    // An axis counts as scaled when its component differs from m_lastScale by
                    // IwMath.AreSame. When none differ, the previous toggles are kept and the
                    // scale box gets no focus. Example: last (1,1,1) and now (1,1.5,1) checks only
                    // Y, and the box shows 1.5.
                    IwVector3d currScale = trnGiz.GetLastScale();

                    //XYZ
                    bool lastXSelected = xScale.Checked;
                    bool lastYSelected = yScale.Checked;
                    bool lastZSelected = zScale.Checked;

                    bool xSel = (!IwMath.AreSame(m_lastScale.x, currScale.x));
                    bool ySel = (!IwMath.AreSame(m_lastScale.y, currScale.y));
                    bool zSel = (!IwMath.AreSame(m_lastScale.z, currScale.z));
                    if (!xSel && !zSel && !ySel)
                    {
                        xSel = lastXSelected;
                        ySel = lastYSelected;
                        zSel = lastZSelected;
                        scale.AllowAutoFocus = false;
                    }

                    // Changing a toggle here raises its CheckedChanged handler, which calls
                    // ResetNumberBoxes(false) because m_disableUpdate is false. That call resets
                    // m_lastScale and the gizmo's last scale.
                    xScale.Checked = xSel;
                    yScale.Checked = ySel;
                    zScale.Checked = zSel;
                    
                    // Assigned after the toggles are set, so the (1,1,1) written by a toggle
                    // handler does not stick.
                    m_lastScale = currScale;
                       


                    // The box shows the first checked axis in X, Y, Z order, or Z when none is
                    // checked. A value below 1e-6 is shown as 1; for example, (0,1,1) with X
                    // checked shows 1.
                    double scaleVal;

                    if (xScale.Checked)
                    {
                        scaleVal = currScale.x;

                    }
                    else if (yScale.Checked)
                    {
                        scaleVal = currScale.y;
                    }
                    else
                    {
                        scaleVal = currScale.z;
                    }
                    //ISOLATE BUG WHERE GIZMO ON FLOOR AND SCALING CAUSES SCREW UPS
                    if (scaleVal < 1e-6)
                        scaleVal = 1;

                    
                    scale.Value = (decimal)scaleVal;

                    //rotation
                    if (trnGiz.xRotateSelected || trnGiz.yRotateSelected || trnGiz.zRotateSelected)
                    {
                        rotation.AllowAutoFocus = true;
                    }


                    // Rotation uses the same keep-the-previous rule, but reads the gizmo's rotate
                    // flags directly instead of comparing values. Setting these toggles runs their
                    // handlers, which uncheck the other axes and call ResetNumberBoxes(false).
                    bool lastXRotate = xRot.Checked;
                    bool lastYRotate = yRot.Checked;
                    bool lastZRotate = zRot.Checked;

                    bool xRotSel = trnGiz.xRotateSelected;
                    bool yRotSel = trnGiz.yRotateSelected;
                    bool zRotSel = trnGiz.zRotateSelected;

                    if (!xRotSel && !yRotSel && !zRotSel)
                    {
                        
                        xRotSel = lastXRotate;
                        yRotSel = lastYRotate;
                        zRotSel = lastZRotate;

                        rotation.AllowAutoFocus = false;

                    }

                    xRot.Checked = xRotSel;
                    yRot.Checked = yRotSel;
                    zRot.Checked = zRotSel;

                    // The box shows the gizmo's accumulated locked angle, not the delta of one
                    // step. rotation_ValueChanged skips this echo, so the angle it measures the
                    // next typed value from is taken here.
                    m_origRot = trnGiz.lockedTotalAngle;
                    rotation.Value = (decimal)trnGiz.lockedTotalAngle;
                }
            }
            finally
            {
                // Also turns AllowAutoFocus off on every box, even when a gizmo read threw partway
                // through.
                m_insideValChanged = oldInside;

                xTrans.AllowAutoFocus = false;
                yTrans.AllowAutoFocus = false;
                zTrans.AllowAutoFocus = false;

                rotation.AllowAutoFocus = false;
                scale.AllowAutoFocus = false;
            }
        }

        /// <summary>
        /// callback for dialog closing
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Unsubscribes from the gizmo reachable through the current selection mode, if there
            // is one.
            TransformGizmo trnGiz = TransGizmo;
            if (trnGiz != null)
                trnGiz.UpdateTransformGizmoEvent -= new TransformGizmo.UpdateTransformGizmoCallback(UpdateCallback);
            base.OnFormClosing(e);
        }

        #region ValueChanged

        /// <summary>
        /// Step Control has changed.
        /// </summary>
        private void stepControl_ValueChanged(object sender, EventArgs e)
        {
            // Step changes made by code are ignored here through m_disableUpdate or
            // m_InitControls.
            if (m_disableUpdate)
                return;

            if (!m_InitControls)
            {
                try
                {
                    // The value is parsed from the decimal's string. A positive value that differs
                    // from the current step becomes the new step and the Increment of the three
                    // translation boxes; an equal value does nothing. Zero or below, a failed
                    // parse or any exception puts back the document default through
                    // ResetStepValue. Example: 0.5 makes the translation boxes step by 0.5, and 0
                    // resets.
                    double val;
                    //If Parsing worked.
                    if (double.TryParse(stepControl.Value.ToString(), out val))
                    {
                        if (val != m_stepValue && val > 0)
                        {

                            m_stepValue = val;
                            xTrans.Increment = stepControl.Value;
                            yTrans.Increment = stepControl.Value;
                            zTrans.Increment = stepControl.Value;
                        }
                        else if (val <= 0)
                        {
                            //Doesn't work, and need to reset
                            ResetStepValue();
                        }
                    }
                    else
                    {
                        ResetStepValue();
                    }
                }
                catch (Exception)
                {

                    ResetStepValue();
                }
            }
        }

        /// <summary>
        /// Resets the step value to the granularity of the active document's units.
        /// Also, resets the increments of the translation (x,y,z) to the step value. Also, sets the Step Value Box.
        /// </summary>
        private void ResetStepValue(bool fromInit = false)
        {
            // Set first, so writing stepControl.Value below does not run the handler's step logic
            // again.
            m_InitControls = true;

            stepControl.AllowAutoFocus = true;
            stepControl.ForceUpdateOnLostFocus = false;
           

            // The default step is one of two double preferences from the application, times the
            // conversion factor of the active document's first user unit. Metric units use
            // preference 4 and the rest use preference 5. This needs an active document.
            ModelDoc2 model = SubdivisionEditor.Addin.ActiveModDoc;
            UserUnit uu = model.GetUserUnit(0);
            var userUnitType = uu.UnitType;
            double conversionFac = uu.GetConversionFactor();
            double linGran = SubdivisionEditor.Addin.SwApp.GetUserPreferenceDoubleValue(5);
            double inchesGran = SubdivisionEditor.Addin.SwApp.GetUserPreferenceDoubleValue(4);
            decimal granValue = new decimal(1.0);
            if (uu.IsMetric())
            {
                granValue = new decimal(inchesGran * conversionFac);
            }
            else
            {
                granValue = new decimal(linGran * conversionFac);
            }

            // During init the translation boxes keep their current Increment, and that value is
            // shown as the step. Otherwise the computed value is given to all three boxes.
            if (!fromInit)
            {
                xTrans.Increment = granValue;
                yTrans.Increment = granValue;
                zTrans.Increment = granValue;
            }
            else
            {
                granValue = xTrans.Increment;
            }

            // Value, Text and the inner box's ForceNextSetValue all get the same number, so the
            // shown text matches the stored value.
            m_stepValue = (double)granValue;
            stepControl.Value = granValue;
            stepControl.Text = granValue.ToString();
            stepControl.TextBox.ForceNextSetValue(granValue);
            stepControl.AllowAutoFocus = false;
            m_InitControls = false;
        }

        /// <summary>
        /// The X translation value has changed.
        /// </summary>
        private void xTrans_ValueChanged(object sender, EventArgs e)
        {
            if (m_disableUpdate)
                return;

            AbstractGeomObject currObj = Global.CurrentEditingObject;
            if (currObj != null)
            {
                if (currObj.AbsExecutive != null)
                {
                    if (currObj.AbsExecutive.CurrentSelection != null)
                    {
                        if (currObj.AbsExecutive.CurrentSelection.GetSelectionCount() == 0)
                            return;
                    }
                    else return;

                }
                else
                    return;
            }
            else
                return;

            // AllowAutoFocus is on only while SetPlacement runs. In relative mode the box is then
            // set back to "0", so each typed value is a new offset from the moved position; the
            // text is selected ready for the next entry. Example: relative mode, type 5, the gizmo
            // moves 5 along its local X axis, and the box shows 0 again.
            try
            {
                xTrans.AllowAutoFocus = true;

                SetPlacement(IwAxisType.eXAxis);
            }
            finally
            {
                if (!m_useAbsoluteTrans)
                {
                    xTrans.Text = "0";
                    xTrans.TextBox.ForceNextSetValue(0);
                }
                
                xTrans.TextBox.Select(0, xTrans.Text.Length);

                xTrans.AllowAutoFocus = false;
            }
        }


        /// <summary>
        /// The Y translation value has changed.
        /// </summary>
        private void yTrans_ValueChanged(object sender, EventArgs e)
        {
            // Same flow as xTrans_ValueChanged, for the Y axis.
            if (m_disableUpdate)
                return;

            AbstractGeomObject currObj = Global.CurrentEditingObject;
            if (currObj != null)
            {
                if (currObj.AbsExecutive != null)
                {
                    if (currObj.AbsExecutive.CurrentSelection != null)
                    {
                        if (currObj.AbsExecutive.CurrentSelection == null || currObj.AbsExecutive.CurrentSelection.GetSelectionCount() == 0)
                            return;
                    }
                    else return;

                }
                else
                    return;
            }
            else
                return;

            try
            {
                yTrans.AllowAutoFocus = true;

                SetPlacement(IwAxisType.eYAxis);
            }
            finally
            {
                if (!m_useAbsoluteTrans)
                {
                    yTrans.Text = "0";
                    yTrans.TextBox.ForceNextSetValue(0);
                }
                yTrans.TextBox.Select(0, yTrans.Text.Length);

                yTrans.AllowAutoFocus = false;
            }

        }

        /// <summary>
        /// The Z translation value has changed.
        /// </summary>
        private void zTrans_ValueChanged(object sender, EventArgs e)
        {
            // Same flow as xTrans_ValueChanged, for the Z axis.
            if (m_disableUpdate)
                return;

            AbstractGeomObject currObj = Global.CurrentEditingObject;
            if (currObj != null)
            {
                if (currObj.AbsExecutive != null)
                {
                    if (currObj.AbsExecutive.CurrentSelection != null)
                    {
                        if (currObj.AbsExecutive.CurrentSelection == null || currObj.AbsExecutive.CurrentSelection.GetSelectionCount() == 0)
                            return;
                    }
                    else return;

                }
                else
                    return;
            }
            else
                return;

            try
            {
                zTrans.AllowAutoFocus = true;

                SetPlacement(IwAxisType.eZAxis);
            }
            finally
            {
                if (!m_useAbsoluteTrans)
                {
                    zTrans.Text = "0";
                    zTrans.TextBox.ForceNextSetValue(0);
                }
                zTrans.TextBox.Select(0, zTrans.Text.Length);

                zTrans.AllowAutoFocus = false;
            }

        }

        /// <summary>
        /// The rotation value has changed.
        /// </summary>
        private void rotation_ValueChanged(object sender, EventArgs e)
        {
            if (m_disableUpdate)
                return;

            AbstractGeomObject currObj = Global.CurrentEditingObject;
            if (currObj != null)
            {
                if (currObj.AbsExecutive != null)
                {
                    if (currObj.AbsExecutive.CurrentSelection != null)
                    {
                        if (currObj.AbsExecutive.CurrentSelection == null || currObj.AbsExecutive.CurrentSelection.GetSelectionCount() == 0)
                            return;
                    }
                    else return;

                }
                else
                    return;
            }
            else
                return;

            // A rotation edit clears the translation and scale axis memory. The scale box is set
            // back to 1 and the gizmo's last scale is reset. m_insideValChanged is not set yet, so
            // if the scale box changes, scale_ValueChanged runs in full here.
            m_transAxis = -1;
            m_scaleAxis = -1;

            //need to reset scale to 1 if rotating. Or else scaling will continue after rotating.
            scale.Value = 1;
            TransGizmo?.ResetLastScale();


            rotation.AllowAutoFocus = true;

           
            bool oldInside = m_insideValChanged;


            //rot speed up
            bool oneTimeExec = true;
            try
            {
                if (!m_insideValChanged && TransGizmo != null)
                {


                    m_insideValChanged = true;
                    double val;

                    if (double.TryParse(rotation.Value.ToString(), out val))
                    {



                        // Only the change since the last applied angle is sent to the gizmo, and
                        // the base moves to the new value. UpdatePlacement sets the base to the
                        // gizmo's locked total angle whenever it writes the box.
                        double deltaRot = val - m_origRot;

                        m_origRot = val;


                        IwAxis2Placement locPlacement = TransGizmo.LocalPlacement;

                        IwVector3d axis;
                        // The axis is the gizmo's local X or Y axis when that toggle is checked,
                        // otherwise Z, including when no toggle is checked. Rotating about the
                        // same axis as last time passes oneTimeExec as false.
                        if (xRot.Checked)
                        {
                            if (m_rotAxis == (int)IwAxisType.eXAxis)
                                oneTimeExec = false;
                            m_rotAxis = (int)IwAxisType.eXAxis;
                            axis = locPlacement.XAxis;
                        }
                        else if (yRot.Checked)
                        {
                            if (m_rotAxis == (int)IwAxisType.eYAxis)
                                oneTimeExec = false;
                            m_rotAxis = (int)IwAxisType.eYAxis;
                            axis = locPlacement.YAxis;
                        }
                        else
                        {
                            if (m_rotAxis == (int)IwAxisType.eZAxis)
                                oneTimeExec = false;
                            m_rotAxis = (int)IwAxisType.eZAxis;
                            axis = locPlacement.ZAxis;
                        }
                        // The rotation goes through the gizmo origin. After it, the selection mode
                        // applies the gizmo to the selection and re-snaps the gizmo placement
                        // before the repaint.
                        TransGizmo.RotateAboutAxis(deltaRot, locPlacement.Origin, axis);

                        VPGASubObjectSelectionCmdMode selMode = Global.GetSelectionCmdMode();
                        if (selMode != null)
                        {
                            selMode.UpdateTransformGizmo(TransGizmo.DisplayNode, TransGizmo, oneTimeExec);
                            selMode.SnapGizmoPlacementToSelection(false, false);
                            SwUICallback.RefreshStatusBarText();
                            
                            //here need to make sure the mesh is transformed before anything is done to the mesh itself
                            if(currObj is VPGAMeshObject)
                            {
                                selMode.ForceMeshTransform();
                            }

                            GlobalFramework.UICallback.RepaintMainWindow();
                        }
                    }
                }
            }
            finally
            {

                // Puts back the flag and selects all the text, so the user can type the next angle
                // over it.
                m_insideValChanged = oldInside;
                rotation.TextBox.Select(0, rotation.Text.Length);
                rotation.AllowAutoFocus = false;
            }

        }

        /// <summary>
        /// Disables/Enables all of the controls in the window.
        /// </summary>
        public void UpdateControlState(bool enable = true)
        {



            // Turns every input control on or off together, and shows the wait cursor while they
            // are off.
            rotation.Enabled = enable;
            scale.Enabled = enable;
            xRot.Enabled = enable;
            yRot.Enabled = enable;
            zRot.Enabled = enable;
            xScale.Enabled = enable;
            yScale.Enabled = enable;
            zScale.Enabled = enable;
            xTrans.Enabled = enable;
            yTrans.Enabled = enable;
            zTrans.Enabled = enable;
            stepControl.Enabled = enable;
            rotationLockNB.Enabled = enable;
            staticRadio.Enabled = enable;
            dynamicRadio.Enabled = enable;
            tempRadio.Enabled = enable;
            rotationLockCheck.Enabled = enable;
            absRelCheck.Enabled = enable;
            natGizmoCheck.Enabled = enable;
            updateButton.Enabled = enable;

            if (enable)
            {
                Cursor.Current = Cursors.Default;
            }
            else
            {
                Cursor.Current = Cursors.WaitCursor;
            }
        }

        /// <summary>
        /// Turns the three translation boxes into a delta move of the gizmo along the local axis
        /// given, then has the selection mode apply it. It is called only from the translation
        /// handlers, after they turn on AllowAutoFocus for their box.
        /// </summary>
        private void SetPlacement(IwAxisType axis)
        {

            AbstractGeomObject currObj = Global.CurrentEditingObject;
            if (currObj != null)
            {
                if (currObj.AbsExecutive != null)
                {
                    if (currObj.AbsExecutive.CurrentSelection != null)
                    {
                        if (currObj.AbsExecutive.CurrentSelection == null || currObj.AbsExecutive.CurrentSelection.GetSelectionCount() == 0)
                            return;
                    }
                    else return;

                }
                else
                    return;
            }
            else
                return;

            // A translation clears the rotation and scale state: scale box 1, rotation box 0,
            // angle base 0, and the gizmo's last scale and locked angle reset. Writing those boxes
            // can run their handlers before m_insideValChanged is set below.
            m_rotAxis = -1;
            m_scaleAxis = -1;

            //need to reset scale and rotation when translating.
            scale.Value = 1;
            rotation.Value = 0;
            m_origRot = 0;

            TransGizmo?.ResetLastScale();
            if (TransGizmo != null)
                TransGizmo.lockedTotalAngle = 0;



            bool oldInside = m_insideValChanged;

            //trans speed up
            bool oneTimeExec = true;

            try
            {
                if (!m_insideValChanged && TransGizmo != null)
                {
                    m_insideValChanged = true;

                    double xWSval;
                    double yWSval;
                    double zWSval;

                    //If parsing worked.
                    if (double.TryParse(xTrans.Value.ToString(), out xWSval))
                    {
                        if (double.TryParse(yTrans.Value.ToString(), out yWSval))
                        {
                            if (double.TryParse(zTrans.Value.ToString(), out zWSval))
                            {

                                // Moving along the same axis as the previous translation passes
                                // oneTimeExec as false.
                                if (m_transAxis == (int)axis)
                                    oneTimeExec = false;
                                m_transAxis = (int)axis;

                                IwVector3d moveVec;
                                IwAxis2Placement locPlacement;
                                // The move direction is the gizmo's own local axis, not the world
                                // axis.
                                if (axis == IwAxisType.eXAxis)
                                {
                                    locPlacement = TransGizmo.LocalPlacement;
                                    moveVec = locPlacement.XAxis;
                                }
                                else if (axis == IwAxisType.eYAxis)
                                {
                                    locPlacement = TransGizmo.LocalPlacement;
                                    moveVec = locPlacement.YAxis;
                                }
                                else
                                {
                                    locPlacement = TransGizmo.LocalPlacement;
                                    moveVec = locPlacement.ZAxis;
                                }


                                IwVector3d theNewMove;

                                
                                // Absolute mode: the delta is the typed point, converted to
                                // internal units, minus the current origin. The full difference is
                                // applied even when only one box was edited. Example: origin
                                // (0,0,0) and boxes giving (1,2,0) moves by (1,2,0).
                                if (m_useAbsoluteTrans)
                                {
                                    theNewMove = new IwVector3d(SwUtilities.SwToIwUnitValConvert(xWSval), SwUtilities.SwToIwUnitValConvert(yWSval), SwUtilities.SwToIwUnitValConvert(zWSval)) - TransGizmo.LocalPlacement.Origin;
                                }
                                else   //relative translation
                                {
                                    
                                    // Relative mode: the size of the move is the absolute
                                    // converted value of the edited box, along the local axis, and
                                    // the sign comes from the typed value; anything below 1e-12
                                    // counts as negative. Example: typed -3 moves 3 units
                                    // backwards along the axis, and typed 4 moves 4 forwards.
                                    // Typed 0 gives a zero-length move.
                                    int signDir = 1;
                                    IwVector3d tranVec = new IwVector3d(0,0,0);
                                    if (axis == IwAxisType.eXAxis)
                                    {
                                        tranVec.x = SwUtilities.SwToIwUnitValConvert(xWSval);
                                        signDir = (xWSval < 1e-12) ? -1 : 1;
                                    }
                                    else if (axis == IwAxisType.eYAxis)
                                    {
                                        tranVec.y = SwUtilities.SwToIwUnitValConvert(yWSval);
                                        signDir = (yWSval < 1e-12) ? -1 : 1;
                                    }
                                    else
                                    {
                                        tranVec.z = SwUtilities.SwToIwUnitValConvert(zWSval);
                                        signDir = (zWSval < 1e-12) ? -1 : 1;
                                    }
                                    theNewMove = tranVec.Length() * moveVec * (double)signDir;
                                }

                                if (currObj != null)
                                {
                                    // The delta is handed to the gizmo, then the selection mode
                                    // applies the gizmo to the selection and re-snaps it.
                                    IwAxis2Placement deltaPlacement = new IwAxis2Placement(theNewMove);
                                    TransGizmo.SetDeltaPlacement(deltaPlacement);                                    

                                    VPGASubObjectSelectionCmdMode selMode = Global.GetSelectionCmdMode();
                                    if (selMode != null)
                                    {
                                        selMode.UpdateTransformGizmo(TransGizmo.DisplayNode, TransGizmo, oneTimeExec);
                                        selMode.SnapGizmoPlacementToSelection(false, false);
                                    }

                                    //here need to make sure the mesh is transformed before anything is done to the mesh itself
                                    if (currObj is VPGAMeshObject)
                                    {
                                        selMode.ForceMeshTransform();
                                    }

                                    GlobalFramework.UICallback.RepaintMainWindow();
                                    SwUICallback.RefreshStatusBarText();

                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                m_insideValChanged = oldInside;
            }
        }

        /// <summary>
        /// The scale value has changed.
        /// </summary>
        private void scale_ValueChanged(object sender, EventArgs e)
        {
            if (m_disableUpdate)
                return;

            AbstractGeomObject currObj = Global.CurrentEditingObject;
            if (currObj != null)
            {
                if (currObj.AbsExecutive != null)
                {
                    if (currObj.AbsExecutive.CurrentSelection != null)
                    {
                        if (currObj.AbsExecutive.CurrentSelection == null || currObj.AbsExecutive.CurrentSelection.GetSelectionCount() == 0)
                            return;
                    }
                    else return;

                }
                else
                    return;
            }
            else
                return;

            // A scale edit clears the rotation and translation axis memory and zeroes the rotation
            // box, the angle base and the gizmo's locked angle. These resets come before the
            // m_insideValChanged test, so they also run when UpdatePlacement writes the scale box.
            m_rotAxis = -1;
            m_transAxis = -1;

            //need to reset rotation to 0 if scaling. Or else rotation will continue after scaling.
            rotation.Value = 0;
            m_origRot = 0;

            if (TransGizmo != null)
                TransGizmo.lockedTotalAngle = 0;

            bool oldInside = m_insideValChanged;

            bool onesTimeExec = true;

            try
            {
                if (!m_insideValChanged && TransGizmo != null)
                {
                    m_insideValChanged = true;

                    // Starts from (1,1,1); each checked axis is multiplied by the box value and
                    // adds its bit to the mask. Example: 2 with X and Z checked gives (2,1,2) and
                    // mask 5. With nothing checked, or when parsing fails, a (1,1,1) scale is
                    // still applied.
                    IwVector3d scaleVec = new IwVector3d(1,1,1);

                    double val;

                    if (double.TryParse(scale.Value.ToString(), out val))
                    {
                        double scaleVal = val;
                        int axisInd = 0;
                        if (xScale.Checked)
                        {
                            scaleVec.x *= scaleVal;
                            axisInd |= 1;
                        }
                        if (yScale.Checked)
                        {
                            scaleVec.y *= scaleVal;
                            axisInd |= 2;
                        }
                        if (zScale.Checked)
                        {
                            scaleVec.z *= scaleVal;
                            axisInd |= 4;
                        }
                        if (m_scaleAxis == axisInd)
                            onesTimeExec = false;
                        m_scaleAxis = axisInd;
                        
                    }

                    if (currObj != null)
                    {

                        // The scale vector goes into a delta placement, ForceScaling is called on
                        // it, and it is then handed to the gizmo like a translation delta.
                        IwAxis2Placement deltaPlacement = new IwAxis2Placement(false);

                        deltaPlacement.Scale = scaleVec;
                        deltaPlacement.ForceScaling();
                        TransGizmo.SetDeltaPlacement(deltaPlacement);
                        
                        VPGASubObjectSelectionCmdMode selMode = Global.GetSelectionCmdMode();
                        if (selMode != null)
                        {
                            selMode.UpdateTransformGizmo(TransGizmo.DisplayNode, TransGizmo, onesTimeExec);
                            selMode.SnapGizmoPlacementToSelection(false, false);
                        }
                        currObj.Invalidate((ValidationTypes)130579);
                        SwUICallback.RefreshStatusBarText();
                        GlobalFramework.UICallback.RepaintMainWindow();
                    

                    }
                    
                                      
                }
            }
            finally
            {
                m_insideValChanged = oldInside;
            }

        }
        #endregion


        /// <summary>
        /// Fills the labels and tooltips from the command string resources. A new IwToolTip is
        /// created on each call, and InitControls calls this every time the window is shown.
        /// </summary>
        private void SetText()
        {
            
            rotLbl.Text = VPGASubObjectCommands.Resources.Strings.CommandStrings.UITriad_Rotation_Lbl;
            scaleLbl.Text = VPGASubObjectCommands.Resources.Strings.CommandStrings.UITriad_Scale_Lbl;
            label1.Text = VPGASubObjectCommands.Resources.Strings.CommandStrings.UITriad_Translation;
            absRelCheck.Text = VPGASubObjectCommands.Resources.Strings.CommandStrings.UITriad_Absolute_Lbl;
            rotationLockCheck.Text = VPGASubObjectCommands.Resources.Strings.CommandStrings.UIAdvTriad_RotSnap;
            natGizmoCheck.Text = VPGASubObjectCommands.Resources.Strings.CommandStrings.UITriad_Natural_Lbl;
            IwToolTip toolTip = new IwToolTip();
            toolTip.SetToolTip(xTrans, VPGASubObjectCommands.Resources.Strings.CommandStrings.UITriad_MoveX_Tip);
            toolTip.SetToolTip(yTrans, VPGASubObjectCommands.Resources.Strings.CommandStrings.UITriad_MoveY_Tip);
            toolTip.SetToolTip(zTrans, VPGASubObjectCommands.Resources.Strings.CommandStrings.UITriad_MoveZ_Tip);
            toolTip.SetToolTip(rotation, VPGASubObjectCommands.Resources.Strings.CommandStrings.UITriad_Rotation_Tip);
            toolTip.SetToolTip(rotLbl, VPGASubObjectCommands.Resources.Strings.CommandStrings.UITriad_Rotation_Tip);
            toolTip.SetToolTip(xRot, VPGASubObjectCommands.Resources.Strings.CommandStrings.UITriad_Rotation_Tip);
            toolTip.SetToolTip(yRot, VPGASubObjectCommands.Resources.Strings.CommandStrings.UITriad_Rotation_Tip);
            toolTip.SetToolTip(zRot, VPGASubObjectCommands.Resources.Strings.CommandStrings.UITriad_Rotation_Tip);
            toolTip.SetToolTip(scale, VPGASubObjectCommands.Resources.Strings.CommandStrings.UITriad_Scale_Tip);
            toolTip.SetToolTip(scaleLbl, VPGASubObjectCommands.Resources.Strings.CommandStrings.UITriad_Scale_Tip);
            toolTip.SetToolTip(xScale, VPGASubObjectCommands.Resources.Strings.CommandStrings.UITriad_Scale_Tip);
            toolTip.SetToolTip(yScale, VPGASubObjectCommands.Resources.Strings.CommandStrings.UITriad_Scale_Tip);
            toolTip.SetToolTip(zScale, VPGASubObjectCommands.Resources.Strings.CommandStrings.UITriad_Scale_Tip);
            toolTip.SetToolTip(absRelCheck, VPGASubObjectCommands.Resources.Strings.CommandStrings.UITriad_Absolute_Tip);
            toolTip.SetToolTip(rotationLockCheck, VPGASubObjectCommands.Resources.Strings.CommandStrings.UITriad_RotationCheck);
            toolTip.SetToolTip(rotationLockNB, VPGASubObjectCommands.Resources.Strings.CommandStrings.UITriad_RotationDeg);
            toolTip.SetToolTip(natGizmoCheck, VPGASubObjectCommands.Resources.Strings.CommandStrings.UITriad_Natural_Tip);
            toolTip.SetToolTip(stepLabel, VPGASubObjectCommands.Resources.Strings.CommandStrings.UITriad_Step_Tip);
            toolTip.SetToolTip(stepControl, VPGASubObjectCommands.Resources.Strings.CommandStrings.UITriad_Step_Tip);
            
        }


        /// <summary>
        /// The snap angle goes straight to the selection mode's RotationLockDivide. The result of
        /// TryParse is ignored, so a failed parse sends 0, and any exception is swallowed.
        /// </summary>
        private void rotationLockNB_ValueChanged(object sender, EventArgs e)
        {
            if (m_disableUpdate)
                return;

            try
            {
                if (SelectionMode != null)
                {
                    double val;
                    double.TryParse(rotationLockNB.Value.ToString(), out val);
                    SelectionMode.RotationLockDivide = val;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// If the translation step is relative, reset the boxes.
        /// </summary>
        public void ResetIfRelative()
          {


            // Zeroes the translation boxes only in relative mode, and always tells the selection
            // mode to reset its mouse-held state.
            if (!m_useAbsoluteTrans)
            {
                xTrans.Value = 0;
                yTrans.Value = 0;
                zTrans.Value = 0;
            }

            VPGASubObjectSelectionCmdMode selMode = Global.GetSelectionCmdMode();
            if (selMode != null)
            {
                selMode.ResetMouseHeld();
            }
            
          }

        /// <summary>
        /// Resets the numberboxes
        /// </summary>
        public void ResetNumberBoxes(bool resetTranslation = true)
        {
            //translation
            if (resetTranslation)
            {
                // Puts all transform state back to rest: scale 1, rotation 0, angle base, last
                // scale, the gizmo's last scale and locked angle, and the three axis memories.
                // After this the next edit of any kind counts as new. The axis toggles pass false
                // so the translation boxes keep their values.
                xTrans.Value = 0;
                yTrans.Value = 0;
                zTrans.Value = 0;
            }

            scale.Value = 1;
            rotation.Value = 0;

            
            m_lastScale = new IwVector3d(1, 1, 1);
            m_origRot = 0;

            TransformGizmo trnGiz = TransGizmo;

            if (trnGiz != null)
            {
                trnGiz.ResetLastScale();
                trnGiz.lockedTotalAngle = 0;
            }

            m_transAxis = -1;
            m_rotAxis = -1;
            m_scaleAxis = -1;
        }

        /// <summary>
        /// tempRadio follows UnlockGizmo and the other two follow LockToggle. The radio handlers do
        /// not test m_disableUpdate, so these writes run them and they write the lock state back
        /// and re-snap.
        /// </summary>
        private void LoadRotationCombo()
        {
            if (SelectionMode != null)
            {
                tempRadio.Checked = SelectionMode.UnlockGizmo;
                dynamicRadio.Checked = SelectionMode.LockToggle == GizmoLockToggle.LOCK_DYNAMIC;
                staticRadio.Checked = SelectionMode.LockToggle == GizmoLockToggle.LOCK_STATIC;
            }
        }

        /// <summary>
        /// Hides the origin and sets ButtonFlag only around the two snap calls, clearing it
        /// afterwards. SelectionMode is used without a null check.
        /// </summary>
        private void updateButton_Click(object sender, EventArgs e)
        {
            SelectionMode.SetOriginVisibility(false);
            SelectionMode.ButtonFlag = true;
            SelectionMode.SnapStaticGizmoToSelection();
            SelectionMode.SnapGizmoPlacementToSelection(false, false);
            SelectionMode.ButtonFlag = false;
            GlobalFramework.UICallback.RepaintMainWindow();
        }

        private void dynamicRadio_CheckedChanged(object sender, EventArgs e)
        {
            // Only the button being checked acts; the one being unchecked in the same group does
            // nothing.
            RadioButton but = (sender as RadioButton);
            if (but != null && but.Checked)
            {
                SelectionMode.LockToggle = GizmoLockToggle.LOCK_DYNAMIC;
                SelectionMode.SnapGizmoPlacementToSelection(false, false);
                GlobalFramework.UICallback.RepaintMainWindow();
            }
        }

        private void staticRadio_CheckedChanged(object sender, EventArgs e)
        {
            RadioButton but = (sender as RadioButton);
            if (but != null && but.Checked)
            {
                SelectionMode.LockToggle = GizmoLockToggle.LOCK_STATIC;
                SelectionMode.SnapGizmoPlacementToSelection(false, false);
                GlobalFramework.UICallback.RepaintMainWindow();
            }
        }

        private void tempRadio_CheckedChanged(object sender, EventArgs e)
        {
            // Acts on both check and uncheck: origin visibility follows the button. On check, the
            // lock mode becomes temporary and the gizmo jumps to GizmoLockPosition before the
            // snap.
            RadioButton but = (sender as RadioButton);
            if (but != null)
            {
                SelectionMode.SetOriginVisibility(but.Checked);

                if (but.Checked)
                {
                    SelectionMode.LockToggle = GizmoLockToggle.LOCK_TEMP;
                    SelectionMode.XFormGizmo.LocalPlacement = SelectionMode.GizmoLockPosition;
                    SelectionMode.SnapGizmoPlacementToSelection(false, false);
                    GlobalFramework.UICallback.RepaintMainWindow();
                }
            }

        }

        /// <summary>
        /// Any change to a scale toggle, on or off, resets everything but the translation boxes.
        /// More than one scale axis can be checked at once.
        /// </summary>
        private void zScale_CheckedChanged(object sender, EventArgs e)
        {
            if (m_disableUpdate)
                return;
            ResetNumberBoxes(false);
        }

        private void yScale_CheckedChanged_1(object sender, EventArgs e)
        {
            if (m_disableUpdate)
                return;
            ResetNumberBoxes(false);
        }

        private void xScale_CheckedChanged(object sender, EventArgs e)
        {
            if (m_disableUpdate)
                return;
            ResetNumberBoxes(false);
        }

        private void zRot_CheckedChanged(object sender, EventArgs e)
        {
            if (m_disableUpdate)
                return;

            // The rotation toggles act like radio buttons: checking one unchecks the others, and
            // each uncheck runs that toggle's handler too. Example: X checked, click Z; X's
            // handler resets the boxes, then Z's resets them again. Unchecking the only checked
            // toggle leaves none, and rotation then uses Z.
            if (zRot.Checked)
            {
                xRot.Checked = false;
                yRot.Checked = false;
            }
            ResetNumberBoxes(false);
        }

        private void yRot_CheckedChanged(object sender, EventArgs e)
        {
            if (m_disableUpdate)
                return;

            if (yRot.Checked)
            {
                xRot.Checked = false;
                zRot.Checked = false;
            }
            ResetNumberBoxes(false);
        }

        private void xRot_CheckedChanged(object sender, EventArgs e)
        {
            if (m_disableUpdate)
                return;

            if (xRot.Checked)
            {

                yRot.Checked = false;
                zRot.Checked = false;
            }

            ResetNumberBoxes(false);
        }

        private void rotationLockCheck_CheckedChanged(object sender, EventArgs e)
        {
            if (m_disableUpdate)
                return;

            // Ignored while code fills the controls.
            if (this.m_InitControls)
                return;

            // Writes the shared static flag, so other instances of this window see the change as
            // well.
            UsingRotationLock = rotationLockCheck.Checked;

            rotationLockNB.Enabled = UsingRotationLock;

            // On: the remembered angle goes back into the box and into RotationLockDivide. Off:
            // the current box value is remembered, then the box and the divide are set to 0.
            // Example: box 30, uncheck saves 30 and shows 0; check again shows 30.
            if (UsingRotationLock)
            {
                rotationLockNB.Value = (decimal)m_lastRotSnap;
                if (SelectionMode != null)
                    SelectionMode.RotationLockDivide = m_lastRotSnap;
            }
            else
            {
                double val;
                double.TryParse(rotationLockNB.Value.ToString(), out val);
                m_lastRotSnap = val;
                rotationLockNB.Value = 0;
                SelectionMode.RotationLockDivide = 0;
            }

        }

        private void absRelCheck_CheckedChanged(object sender, EventArgs e)
        {
            if (m_disableUpdate)
                return;

            // Switching to relative mode zeroes the boxes. UpdatePlacement then fills them again
            // from the gizmo under the new mode.
            m_useAbsoluteTrans = absRelCheck.Checked;

            if (!m_useAbsoluteTrans)
            {
                xTrans.Value = 0;
                yTrans.Value = 0;
                zTrans.Value = 0;
            }

            UpdatePlacement();

        }

        private void natGizmoCheck_CheckedChanged(object sender, EventArgs e)
        {
            if (SelectionMode != null)
            {
                // Only passed on to the selection mode; nothing changes here if there is no
                // selection mode.
                SelectionMode.UseNaturalGizmoOrientation = natGizmoCheck.Checked;
            }
        }
        

    }
}

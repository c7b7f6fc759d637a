using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands.Resources.Strings;
using Teltazo.VPGASubObjectCommands.GlobalFramework;

namespace SolidWorksImporter
{
    public class UITriadPlacement : SwUserControl
    {
        static public bool UsingRotationLock = true;// this is checked true as the initial setting for the program.

        public UITriadPlacement()
        {
            InitializeComponent();

            this.BackColor = SubdivisionEditor.Addin.backColor;

            //this sets up the rotationSnap for the control.
            if (UsingRotationLock)
            {
                rotationLockNB.Value = (decimal)m_lastRotSnap;
                rotationLockCheck.Checked = m_lastRotSnap > 1e-12;
            }
            else
            {
                rotationLockNB.Value = 0;
                rotationLockCheck.Checked = false;
            }
            rotationLockNB.Enabled = UsingRotationLock;

            SetText();

            rotation.Value = 0;
            zRot.Checked = true;
            zScale.Checked = true;
            xTrans.Value = 0;
            yTrans.Value = 0;
            zTrans.Value = 0;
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
        }

     
        
        private void SetText()
        {
            //defines text used in all controls.
            rotLbl.Text = CommandStrings.UITriad_Rotation_Lbl;
            scaleLbl.Text = CommandStrings.UITriad_Scale_Lbl;
            label1.Text = CommandStrings.UITriad_Translation;
            absRelCheck.Text = CommandStrings.UITriad_Absolute_Lbl;
            rotationLockCheck.Text = CommandStrings.UIAdvTriad_RotSnap;
            natGizmoCheck.Text = CommandStrings.UITriad_Natural_Lbl;

            //defines tooltips for mouse-over cursors over controls.
            IwToolTip tip = new IwToolTip();

            tip.SetToolTip(xTrans, CommandStrings.UITriad_MoveX_Tip);
            tip.SetToolTip(yTrans, CommandStrings.UITriad_MoveY_Tip);
            tip.SetToolTip(zTrans, CommandStrings.UITriad_MoveZ_Tip);

            tip.SetToolTip(rotation, CommandStrings.UITriad_Rotation_Tip);
            tip.SetToolTip(rotLbl, CommandStrings.UITriad_Rotation_Tip);
            tip.SetToolTip(xRot, CommandStrings.UITriad_Rotation_Tip);
            tip.SetToolTip(yRot, CommandStrings.UITriad_Rotation_Tip);
            tip.SetToolTip(zRot, CommandStrings.UITriad_Rotation_Tip);

            tip.SetToolTip(scale, CommandStrings.UITriad_Scale_Tip);
            tip.SetToolTip(scaleLbl, CommandStrings.UITriad_Scale_Tip);
            tip.SetToolTip(xScale, CommandStrings.UITriad_Scale_Tip);
            tip.SetToolTip(yScale, CommandStrings.UITriad_Scale_Tip);
            tip.SetToolTip(zScale, CommandStrings.UITriad_Scale_Tip);

            tip.SetToolTip(absRelCheck, CommandStrings.UITriad_Absolute_Tip);
            tip.SetToolTip(rotationLockCheck, CommandStrings.UITriad_RotationCheck);
            tip.SetToolTip(rotationLockNB, CommandStrings.UITriad_RotationDeg);

            tip.SetToolTip(natGizmoCheck, CommandStrings.UITriad_Natural_Tip);
         
        }

        private IwVector3d m_lastScale = new IwVector3d(1, 1, 1);
        private Double m_lastRotSnap = 45; // rotation of 45 degrees looks good, and allows for full control.
        private Boolean m_insideValChanged = false;
        
        // Axis locks.
        private int m_transAxis = -1;
        private int m_rotAxis = -1;
        private int m_scaleAxis = -1;

        private double m_origRot = 0;
  
        private Boolean m_useAbsoluteTrans = false;

        #region UserInterface

        private TransformGizmo TransGizmo
        {
            get
            {
                VPGASubObjectSelectionCmdMode currentMode = Global.GetSelectionCmdMode();
                return ((currentMode != null) ? currentMode.XFormGizmo : null);
            }
        }

        private VPGASubObjectSelectionCmdMode SelectionMode
        {
            get { return Global.GetSelectionCmdMode(); }
        }

        /// <summary>
        /// Event handler for the X translation number box. Sets the new X coordinate of the node, and all associated children.
        /// </summary>
        private void xTrans_ValueChanged(object sender, EventArgs e)
        {
            VPGASubDObject subd = Global.CurrentEditingObject as VPGASubDObject;
            if (subd != null && subd.AbsExecutive != null && subd.AbsExecutive.CurrentSelection != null)
            {
                if (subd.AbsExecutive.CurrentSelection.GetSelectionCount() == 0)
                    return;
            }
            else
                return;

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
                    xTrans.TextBox.ForceNextSetValue(0.0m);
                }
                xTrans.TextBox.Select(0, xTrans.Text.Length);
                xTrans.AllowAutoFocus = false;
            }
        }

        /// <summary>
        /// Event handler for the Y translation number box. Sets the new Y coordinate of the node, and all associated children.
        /// </summary>
        private void yTrans_ValueChanged(object sender, EventArgs e)
        {
            VPGASubDObject subd = Global.CurrentEditingObject as VPGASubDObject;
            if (subd != null && subd.AbsExecutive != null && subd.AbsExecutive.CurrentSelection != null)
            {
                if (subd.AbsExecutive.CurrentSelection == null || subd.AbsExecutive.CurrentSelection.GetSelectionCount() == 0)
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
                    yTrans.TextBox.ForceNextSetValue(0.0m);
                }
                yTrans.TextBox.Select(0, yTrans.Text.Length);
                yTrans.AllowAutoFocus = false;
            }
        }

        /// <summary>
        /// Event handler for the Z translation number box. Sets the new Z coordinate of the node, and all associated children.
        /// </summary>
        private void zTrans_ValueChanged(object sender, EventArgs e)
        {
            VPGASubDObject subd = Global.CurrentEditingObject as VPGASubDObject;
            if (subd != null && subd.AbsExecutive != null && subd.AbsExecutive.CurrentSelection != null)
            {
                if (subd.AbsExecutive.CurrentSelection == null || subd.AbsExecutive.CurrentSelection.GetSelectionCount() == 0)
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
                    zTrans.TextBox.ForceNextSetValue(0.0m);
                }
                zTrans.TextBox.Select(0, zTrans.Text.Length);
                zTrans.AllowAutoFocus = false;
            }
        }

        /// <summary>
        /// Event handler for the rotation number box. Rotates the items about a specified vector. Uses a constraint axis.
        /// </summary>
        private void rotation_ValueChanged(object sender, EventArgs e)
        {
            VPGASubDObject subd = Global.CurrentEditingObject as VPGASubDObject;
            if (subd != null && subd.AbsExecutive != null && subd.AbsExecutive.CurrentSelection != null)
            {
                if (subd.AbsExecutive.CurrentSelection == null || subd.AbsExecutive.CurrentSelection.GetSelectionCount() == 0)
                    return;
            }
            else
                return;

            // Allowing translation at the same time as rotation.
            m_transAxis = -1;
            // Reset the scale.
            m_scaleAxis = -1;
            scale.Value = 1;
            TransGizmo?.ResetLastScale();

            rotation.AllowAutoFocus = true;

            bool previousInsideChanged = m_insideValChanged;
            bool sameAxis = true;
            try
            {
                if (!m_insideValChanged && TransGizmo != null)
                {
                    m_insideValChanged = true;

                    double angle;
                    if (double.TryParse(rotation.Value.ToString(), out angle))
                    {
                        double deltaRot = angle - m_origRot;
                        m_origRot = angle;

                        // Gets the local placement so we rotate in the local coordinate space.
                        // Non-uniform scaling causes normals to stay in the original orientation instead of the rotated axes,
                        // so we'll need to use the local coordinate functions.
                        IwAxis2Placement local = TransGizmo.LocalPlacement;

                        // Choose our box and rotate about that axis.
                        IwVector3d axis;
                        if (xRot.Checked)
                        {
                            if (m_rotAxis == 0)
                                sameAxis = false;
                            m_rotAxis = 0;
                            axis = local.XAxis;
                        }
                        else if (yRot.Checked)
                        {
                            if (m_rotAxis == 1)
                                sameAxis = false;
                            m_rotAxis = 1;
                            axis = local.YAxis;
                        }
                        else
                        {
                            if (m_rotAxis == 2)
                                sameAxis = false;
                            m_rotAxis = 2;
                            axis = local.ZAxis;
                        }

                        TransGizmo.RotateAboutAxis(deltaRot, local.Origin, axis);

                        // Snaps the gizmo to the selection, because currently the pivot point can get offset by a unit. It shouldn't but it does.
                        VPGASubObjectSelectionCmdMode currmode = Global.GetSelectionCmdMode();
                        if (currmode != null)
                        {
                            currmode.UpdateTransformGizmo(TransGizmo.DisplayNode, TransGizmo, sameAxis);
                            currmode.SnapGizmoPlacementToSelection();
                            SwUICallback.RefreshStatusBarText();
                            UICallback.RepaintMainWindow();
                        }
                    }
                }
            }
            finally
            {
                m_insideValChanged = previousInsideChanged;

                // Make sure text is selected afterwards so that accidental double key presses in the number box
                // don't clobber the whole value.
                rotation.TextBox.Select(0, rotation.Text.Length);
                rotation.AllowAutoFocus = false;
            }
        }

        /// <summary>
        /// Event handler for the scale number box. Scales the selection about an axis. Uses a constraint axis. Scales in a local fashion.
        /// </summary>
        private void scale_ValueChanged(object sender, EventArgs e)
        {
            VPGASubDObject subd = Global.CurrentEditingObject as VPGASubDObject;
            if (subd != null && subd.AbsExecutive != null && subd.AbsExecutive.CurrentSelection != null)
            {
                if (subd.AbsExecutive.CurrentSelection == null || subd.AbsExecutive.CurrentSelection.GetSelectionCount() == 0)
                    return;
            }
            else
                return;

            // Allowing rotation and scaling at the same time.
            m_rotAxis = -1;
            // Allowing translation at the same time as rotation.
            m_transAxis = -1;
            // Reset the rotation.
            m_origRot = 0.0;
            rotation.Value = 0;
            if (TransGizmo != null)
                TransGizmo.lockedTotalAngle = 0.0;

            bool previousInsideChanged = m_insideValChanged;
            bool sameAxis = true;
            try
            {
                if (!m_insideValChanged && TransGizmo != null)
                {
                    m_insideValChanged = true;

                    IwVector3d newScale = new IwVector3d(1.0, 1.0, 1.0);
                    double localScale;
                    if (double.TryParse(scale.Value.ToString(), out localScale))
                    {
                        double scaleVal = localScale;

                        int temp = 0;
                        if (xScale.Checked)
                        {
                            newScale.x *= scaleVal;
                            temp |= 1;
                        }

                        if (yScale.Checked)
                        {
                            newScale.y *= scaleVal;
                            temp |= 2;
                        }

                        if (zScale.Checked)
                        {
                            newScale.z *= scaleVal;
                            temp |= 4;
                        }

                        if (m_scaleAxis == temp)
                            sameAxis = false;
                        m_scaleAxis = temp;
                    }

                    if (subd != null)
                    {
                        IwAxis2Placement axis = new IwAxis2Placement(false);
                        axis.Scale = newScale;
                        axis.ForceScaling();
                        TransGizmo.SetDeltaPlacement(axis);
                        subd.Invalidate(ValidationTypes.DisplaySubgraphTags |
                                        ValidationTypes.DisplayTags |
                                        ValidationTypes.BoundingBoxTags |
                                        ValidationTypes.CachedComputations);

                        VPGASubObjectSelectionCmdMode currmode = Global.GetSelectionCmdMode();
                        if (currmode != null)
                        {
                            currmode.UpdateTransformGizmo(TransGizmo.DisplayNode, TransGizmo, sameAxis);
                            currmode.SnapGizmoPlacementToSelection();
                        }
                        SwUICallback.RefreshStatusBarText();
                        UICallback.RepaintMainWindow();
                    }
                }
            }
            finally
            {
                m_insideValChanged = previousInsideChanged;
            }
        }

        /// <summary>
        /// This updates the numberbox numbers when the gizmo is clicked around, and moved or interacted with.
        /// </summary>
        public void UpdatePlacement()
        {
            VPGASubDObject subd = Global.CurrentEditingObject as VPGASubDObject;
            if (subd != null && subd.AbsExecutive != null && subd.AbsExecutive.CurrentSelection != null)
            {
                if (subd.AbsExecutive.CurrentSelection.GetSelectionCount() == 0)
                    return;
            }
            else
                return;

            bool previousInsideChanged = m_insideValChanged;

            try
            {
                TransformGizmo gizmo = TransGizmo;
                if (!m_insideValChanged && gizmo != null)
                {
                    m_insideValChanged = true;

                    IwAxis2Placement localPlacement = gizmo.LocalPlacement;
                    // Set the number boxes for Translation.
                    if (m_useAbsoluteTrans)
                    {
                        if (gizmo.xTransformSelected || gizmo.xyTransformSelected || gizmo.zxTransformSelected)
                            xTrans.AllowAutoFocus = true;
                        if (gizmo.yTransformSelected || gizmo.xyTransformSelected || gizmo.yzTransformSelected)
                            yTrans.AllowAutoFocus = true;
                        if (gizmo.zTransformSelected || gizmo.zxTransformSelected || gizmo.yzTransformSelected)
                            zTrans.AllowAutoFocus = true;

                        xTrans.Value = (decimal)(SwUtilities.IwToSwUnitValConvert(localPlacement.Origin.x));
                        yTrans.Value = (decimal)(SwUtilities.IwToSwUnitValConvert(localPlacement.Origin.y));
                        zTrans.Value = (decimal)(SwUtilities.IwToSwUnitValConvert(localPlacement.Origin.z));
                    }
                    else // Relative, no axis locks on the triad.
                    {
                        if (gizmo.xTransformSelected || gizmo.yTransformSelected || gizmo.zTransformSelected ||
                            gizmo.xyTransformSelected || gizmo.yzTransformSelected || gizmo.zxTransformSelected)
                        {
                            xTrans.Value = 0;
                            yTrans.Value = 0;
                            zTrans.Value = 0;
                        }
                        if (gizmo.xTransformSelected)
                        {
                            xTrans.AllowAutoFocus = true;
                            xTrans.Value = (decimal)(SwUtilities.IwToSwUnitValConvert(gizmo.totalAxisMove));
                        }
                        if (gizmo.yTransformSelected)
                        {
                            yTrans.AllowAutoFocus = true;
                            yTrans.Value = (decimal)(SwUtilities.IwToSwUnitValConvert(gizmo.totalAxisMove));
                        }
                        if (gizmo.zTransformSelected)
                        {
                            zTrans.AllowAutoFocus = true;
                            zTrans.Value = (decimal)(SwUtilities.IwToSwUnitValConvert(gizmo.totalAxisMove));
                        }

                        if (gizmo.xyTransformSelected || gizmo.yzTransformSelected || gizmo.zxTransformSelected)
                        {
                            xTrans.Value = (decimal)(SwUtilities.IwToSwUnitValConvert(gizmo.totalDualAxisMove.x));
                            yTrans.Value = (decimal)(SwUtilities.IwToSwUnitValConvert(gizmo.totalDualAxisMove.y));
                            zTrans.Value = (decimal)(SwUtilities.IwToSwUnitValConvert(gizmo.totalDualAxisMove.z));
                        }
                    }

                    // Set the number box for Scale.
                    if (gizmo.xScaleSelected || gizmo.yScaleSelected || gizmo.zScaleSelected ||
                        gizmo.xyzScaleSelected || gizmo.xyScaleSelected || gizmo.yzScaleSelected || gizmo.zxScaleSelected)
                    {
                        scale.AllowAutoFocus = true;
                    }
                    IwVector3d newScale = gizmo.GetLastScale();
                    bool xScaling = xScale.Checked;
                    bool yScaling = yScale.Checked;
                    bool zScaling = zScale.Checked;
                    bool xScaleChanged = !IwMath.AreSame(m_lastScale.x, newScale.x);
                    bool yScaleChanged = !IwMath.AreSame(m_lastScale.y, newScale.y);
                    bool zScaleChanged = !IwMath.AreSame(m_lastScale.z, newScale.z);
                    if (!xScaleChanged && !zScaleChanged && !yScaleChanged)
                    {   // If no scaling changed, default back to the  previous scale.

                        xScaleChanged = xScaling;
                        yScaleChanged = yScaling;
                        zScaleChanged = zScaling;
                        scale.AllowAutoFocus = false;
                    }
                    xScale.Checked = xScaleChanged;
                    yScale.Checked = yScaleChanged;
                    zScale.Checked = zScaleChanged;
                    m_lastScale = newScale;

                    double scaleValue;
                    if (xScale.Checked)
                        scaleValue = newScale.x;
                    else if (yScale.Checked)
                        scaleValue = newScale.y;
                    else
                        scaleValue = newScale.z;

                    if (scaleValue < 1e-06)
                        scaleValue = 1;

                    scale.Value = (decimal)scaleValue;

                    // Rotation fun.
                    if (gizmo.xRotateSelected || gizmo.yRotateSelected || gizmo.zRotateSelected)
                    {
                        rotation.AllowAutoFocus = true;
                    }
                    bool xRotate = xRot.Checked;
                    bool yRotate = yRot.Checked;
                    bool zRotate = zRot.Checked;

                    // Select the rotated axis and show the rotational value.
                    bool xRotateChanged = gizmo.xRotateSelected;
                    bool yRotateChanged = gizmo.yRotateSelected;
                    bool zRotateChanged = gizmo.zRotateSelected;
                    if (!xRotateChanged && !yRotateChanged && !zRotateChanged)
                    {
                        xRotateChanged = xRotate;
                        yRotateChanged = yRotate;
                        zRotateChanged = zRotate;
                        rotation.AllowAutoFocus = false;
                    }
                    xRot.Checked = xRotateChanged;
                    yRot.Checked = yRotateChanged;
                    zRot.Checked = zRotateChanged;

                    m_origRot = gizmo.lockedTotalAngle;
                    rotation.Value = (decimal)(gizmo.lockedTotalAngle);
                }
            }
            finally
            {
                // Reset numberboxes.
                m_insideValChanged = previousInsideChanged;
                xTrans.AllowAutoFocus = false;
                yTrans.AllowAutoFocus = false;
                zTrans.AllowAutoFocus = false;
                rotation.AllowAutoFocus = false;
                scale.AllowAutoFocus = false;
            }
        }

        /// <summary>
        /// This method allows for translation, it is also used as the Postive/Negative direction switch.
        /// </summary>
        private void SetPlacement(IwAxisType axis)
        {
            VPGASubDObject subd = Global.CurrentEditingObject as VPGASubDObject;
            if (subd != null && subd.AbsExecutive != null && subd.AbsExecutive.CurrentSelection != null)
            {
                if (subd.AbsExecutive.CurrentSelection == null || subd.AbsExecutive.CurrentSelection.GetSelectionCount() == 0)
                    return;
            }
            else
                return;

            // Setting up our axis locks, for future control statements.
            m_rotAxis = -1;
            m_scaleAxis = -1;

            // Resetting scale and rotation, when we use the translation.
            m_origRot = 0;
            scale.Value = 1;
            rotation.Value = 0;
            if (TransGizmo != null)
            {
                TransGizmo.ResetLastScale();
                TransGizmo.lockedTotalAngle = 0;
            }

            bool previousInsideChanged = m_insideValChanged;
            bool sameAxis = true;
            try
            {
                if (!m_insideValChanged && TransGizmo != null)
                {
                    m_insideValChanged = true;

                    double inputx, inputy, inputz;
                    if (double.TryParse(xTrans.Value.ToString(), out inputx))
                    {
                        if (double.TryParse(yTrans.Value.ToString(), out inputy))
                        {
                            if (double.TryParse(zTrans.Value.ToString(), out inputz))
                            {
                                // Select our axis.
                                if (m_transAxis == (int)axis)
                                    sameAxis = false;
                                m_transAxis = (int)axis;

                                // Chooses the translation axis.
                                IwVector3d translationAxis;
                                IwAxis2Placement matrix;
                                if (axis == IwAxisType.eXAxis)
                                {
                                    matrix = TransGizmo.LocalPlacement;
                                    translationAxis = matrix.XAxis;
                                }
                                else if (axis == IwAxisType.eYAxis)
                                {
                                    matrix = TransGizmo.LocalPlacement;
                                    translationAxis = matrix.YAxis;
                                }
                                else
                                {
                                    matrix = TransGizmo.LocalPlacement;
                                    translationAxis = matrix.ZAxis;
                                }

                                // Calculates the amount to translate.
                                IwVector3d place;
                                if (m_useAbsoluteTrans)
                                {
                                    place = new IwVector3d(SwUtilities.SwToIwUnitValConvert(inputx),
                                                           SwUtilities.SwToIwUnitValConvert(inputy),
                                                           SwUtilities.SwToIwUnitValConvert(inputz))
                                                            - TransGizmo.LocalPlacement.Origin;
                                }
                                else
                                {
                                    int negativeHit = 1;
                                    IwVector3d dist = new IwVector3d(0.0, 0.0, 0.0);
                                    // Case the axis and negate the value if needed.
                                    if (axis == IwAxisType.eXAxis)
                                    {
                                        dist.x = SwUtilities.SwToIwUnitValConvert(inputx);
                                        negativeHit = inputx < 1e-12 ? -1 : 1;
                                    }
                                    else if (axis == IwAxisType.eYAxis)
                                    {
                                        dist.y = SwUtilities.SwToIwUnitValConvert(inputy);
                                        negativeHit = inputy < 1e-12 ? -1 : 1;
                                    }
                                    else
                                    {
                                        dist.z = SwUtilities.SwToIwUnitValConvert(inputz);
                                        negativeHit = inputz < 1e-12 ? -1 : 1;
                                    }

                                    place = dist.Length() * translationAxis * negativeHit;
                                }

                                if (subd != null)
                                {
                                    IwAxis2Placement axisVal = new IwAxis2Placement(place);
                                    TransGizmo.SetDeltaPlacement(axisVal);
                                    subd.Invalidate(ValidationTypes.DisplaySubgraphTags |
                                                    ValidationTypes.DisplayTags |
                                                    ValidationTypes.BoundingBoxTags |
                                                    ValidationTypes.CachedComputations);

                                    // Snaps the gizmo back to the selection center.
                                    VPGASubObjectSelectionCmdMode currmode = Global.GetSelectionCmdMode();
                                    if (currmode != null)
                                    {
                                        currmode.UpdateTransformGizmo(TransGizmo.DisplayNode, TransGizmo, sameAxis);
                                        currmode.SnapGizmoPlacementToSelection();
                                    }

                                    UICallback.RepaintMainWindow();
                                    SwUICallback.RefreshStatusBarText();
                                }
                            }
                        }
                    }
                }            
            }
            finally
            {
                m_insideValChanged = previousInsideChanged;
            }
        }
        #endregion

        #region CheckBoxEvents
        /// <summary>
        /// Event handler for the Z rotation checkbox. Takes the other checkboxes and makes sure they are off.
        /// </summary>
        private void zRot_CheckedChanged(object sender, EventArgs e)
        {
            if (zRot.Checked)
            {
                xRot.Checked = false;
                yRot.Checked = false;
            }

            ResetNumberBoxes(false);
        }

        /// <summary>
        /// Event handler for the Y rotation checkbox. Takes the other checkboxes and makes sure they are off.
        /// </summary>
        private void yRot_CheckedChanged(object sender, EventArgs e)
        {
            if (yRot.Checked)
            {
                xRot.Checked = false;
                zRot.Checked = false;
            }

            ResetNumberBoxes(false);
        }

        /// <summary>
        /// Event handler for the X rotation checkbox. Takes the other checkboxes and makes sure they are off.
        /// </summary>
        private void xRot_CheckedChanged(object sender, EventArgs e)
        {
            if (xRot.Checked)
            {
                yRot.Checked = false;
                zRot.Checked = false;
            }

            ResetNumberBoxes(false);
        }

        /// <summary>
        /// Event handler for the X scaling checkbox. Resets the scale and rotation number boxes.
        /// </summary>
        private void xScale_CheckedChanged(object sender, EventArgs e)
        {
            ResetNumberBoxes(false);
        }

        /// <summary>
        /// Event handler for the Y scaling checkbox. Resets the scale and rotation number boxes.
        /// </summary>
        private void yScale_CheckedChanged(object sender, EventArgs e)
        {
            ResetNumberBoxes(false);
        }

        /// <summary>
        /// Event handler for the Z scaling checkbox. Resets the scale and rotation number boxes.
        /// </summary>
        private void zScale_CheckedChanged(object sender, EventArgs e)
        {
            ResetNumberBoxes(false);
        }

        /// <summary>
        /// Event handler for the checkbox that decides whether to use absolute or relative positioning.
        /// </summary>
        private void checkBox1_CheckedChanged(object sender, EventArgs e)
        {
            m_useAbsoluteTrans = absRelCheck.Checked;

            if (!m_useAbsoluteTrans)
            {
                xTrans.Value = 0;
                yTrans.Value = 0;
                zTrans.Value = 0;
            }
            UpdatePlacement();
        }
        #endregion

        #region Reset
        /// <summary>
        /// Zeros out all of the number boxes for the transforming tools.
        /// </summary>
        public void ResetNumberBoxes(bool resetTranslation = true)
        {
            if(resetTranslation)
            {
                xTrans.Value = 0;
                yTrans.Value = 0;
                zTrans.Value = 0;
            }

            m_origRot = 0.0;
            scale.Value = 1;
            rotation.Value = 0;

            m_lastScale = new IwVector3d(1.0, 1.0, 1.0);

            if (TransGizmo != null)
            {
                TransGizmo.ResetLastScale();
                TransGizmo.lockedTotalAngle = 0.0;
            }
            m_transAxis = -1;
            m_rotAxis = -1;
            m_scaleAxis = -1;
        }

        /// <summary>
        /// When using relative positioning, if the user hits enter in the number box, this is called.
        /// It resets the translation numbers to 0, while leaving the original translation alone.
        /// </summary>
        public void ResetIfRelative()
        {
            if(!m_useAbsoluteTrans)
            {
                xTrans.Value = 0;
                yTrans.Value = 0;
                zTrans.Value = 0;
            }

            VPGASubObjectSelectionCmdMode mode = Global.GetSelectionCmdMode();

            if (mode != null)
                mode.ResetMouseHeld();
        }
        #endregion

        #region Rotation Lock and Natural Orientation
        private void rotationLockNB_ValueChanged(object sender, EventArgs e)
        {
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
            {            }
        }

        private void rotationLockCheck_CheckedChanged(object sender, EventArgs e)
        {
            UsingRotationLock = rotationLockCheck.Checked;
            rotationLockNB.Enabled = UsingRotationLock;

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
            }
            
        }

        private void natGizmoCheck_CheckedChanged(object sender, EventArgs e)
        {
            if (SelectionMode != null)
                SelectionMode.UseNaturalGizmoOrientation = natGizmoCheck.Checked;
        }
        #endregion
        #region InitializeComponent

        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.xTrans = new ParsedNumberBox();
            this.yTrans = new ParsedNumberBox();
            this.zTrans = new ParsedNumberBox();
            this.rotation = new ParsedNumberBox();
            this.scale = new ParsedNumberBox();
            this.xScale = new System.Windows.Forms.CheckBox();
            this.yScale = new System.Windows.Forms.CheckBox();
            this.zScale = new System.Windows.Forms.CheckBox();
            this.zRot = new System.Windows.Forms.CheckBox();
            this.yRot = new System.Windows.Forms.CheckBox();
            this.xRot = new System.Windows.Forms.CheckBox();
            this.label1 = new System.Windows.Forms.Label();
            this.xLbl = new System.Windows.Forms.Label();
            this.yLbl = new System.Windows.Forms.Label();
            this.zLbl = new System.Windows.Forms.Label();
            this.rotLbl = new System.Windows.Forms.Label();
            this.scaleLbl = new System.Windows.Forms.Label();
            this.absRelCheck = new System.Windows.Forms.CheckBox();
            this.rotationLockCheck = new System.Windows.Forms.CheckBox();
            this.rotationLockNB = new ParsedNumberBox();
            this.natGizmoCheck = new System.Windows.Forms.CheckBox();
            ((System.ComponentModel.ISupportInitialize)(this.xTrans)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.yTrans)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.zTrans)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.rotation)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.scale)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.rotationLockNB)).BeginInit();
            this.SuspendLayout();

            //
            // A font from the appliction main properties file.
            //
            this.Font = SwUtilities.GetDialogFont();

            // 
            // rotation
            // 
            this.rotation.TypeOfUnits = UnitsTextBox.UnitType.Angle;
            // 
            // scale
            // 
            this.scale.TypeOfUnits = UnitsTextBox.UnitType.Unitless;
            // 
            // rotationLockNB
            // 
            this.rotationLockNB.TypeOfUnits = UnitsTextBox.UnitType.Angle;
            this.rotationLockNB.HasSlider = true;
            this.rotationLockNB.AllowAutoFocus = false;
            // 
            // xTrans
            // 
            this.xTrans.DecimalPlaces = 3;
            this.xTrans.Location = new System.Drawing.Point(36, 46);
            this.xTrans.Maximum = new decimal(new int[] {
            1000000,
            0,
            0,
            0});
            this.xTrans.Minimum = new decimal(new int[] {
            1000000,
            0,
            0,
            -2147483648});
            this.xTrans.Name = "xTrans";
            this.xTrans.Size = new System.Drawing.Size(130, 20);
            this.xTrans.TabIndex = 0;
            this.xTrans.ValueChanged += new System.EventHandler(this.xTrans_ValueChanged);
            // 
            // yTrans
            // 
            this.yTrans.DecimalPlaces = 3;
            this.yTrans.Location = new System.Drawing.Point(36, 72);
            this.yTrans.Maximum = new decimal(new int[] {
            1000000,
            0,
            0,
            0});
            this.yTrans.Minimum = new decimal(new int[] {
            1000000,
            0,
            0,
            -2147483648});
            this.yTrans.Name = "yTrans";
            this.yTrans.Size = new System.Drawing.Size(130, 20);
            this.yTrans.TabIndex = 1;
            this.yTrans.ValueChanged += new System.EventHandler(this.yTrans_ValueChanged);
            // 
            // zTrans
            // 
            this.zTrans.DecimalPlaces = 3;
            this.zTrans.Location = new System.Drawing.Point(36, 98);
            this.zTrans.Maximum = new decimal(new int[] {
            1000000,
            0,
            0,
            0});
            this.zTrans.Minimum = new decimal(new int[] {
            1000000,
            0,
            0,
            -2147483648});
            this.zTrans.Name = "zTrans";
            this.zTrans.Size = new System.Drawing.Size(130, 20);
            this.zTrans.TabIndex = 2;
            this.zTrans.ValueChanged += new System.EventHandler(this.zTrans_ValueChanged);
            // 
            // rotation
            // 
            this.rotation.DecimalPlaces = 3;
            this.rotation.Location = new System.Drawing.Point(7, 140);
            this.rotation.Maximum = new decimal(new int[] {
            1000000,
            0,
            0,
            0});
            this.rotation.Minimum = new decimal(new int[] {
            1000000,
            0,
            0,
            -2147483648});
            this.rotation.Name = "rotation";
            this.rotation.Size = new System.Drawing.Size(80, 20);
            this.rotation.TabIndex = 3;
            this.rotation.ValueChanged += new System.EventHandler(this.rotation_ValueChanged);
            // 
            // scale
            // 
            this.scale.DecimalPlaces = 3;
            this.scale.Increment = new decimal(new int[] {
            1,
            0,
            0,
            131072});
            this.scale.Location = new System.Drawing.Point(7, 229);
            this.scale.Maximum = new decimal(new int[] {
            100000,
            0,
            0,
            0});
            this.scale.Name = "scale";
            this.scale.Size = new System.Drawing.Size(80, 20);
            this.scale.TabIndex = 4;
            this.scale.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.scale.ValueChanged += new System.EventHandler(this.scale_ValueChanged);
            // 
            // xScale
            // 
            this.xScale.Appearance = System.Windows.Forms.Appearance.Button;
            this.xScale.AutoSize = true;
            this.xScale.Location = new System.Drawing.Point(94, 226);
            this.xScale.Name = "xScale";
            this.xScale.Size = new System.Drawing.Size(24, 23);
            this.xScale.TabIndex = 5;
            this.xScale.Text = "X";
            this.xScale.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.xScale.UseVisualStyleBackColor = true;
            this.xScale.CheckedChanged += new System.EventHandler(this.xScale_CheckedChanged);
            // 
            // yScale
            // 
            this.yScale.Appearance = System.Windows.Forms.Appearance.Button;
            this.yScale.AutoSize = true;
            this.yScale.Location = new System.Drawing.Point(118, 226);
            this.yScale.Name = "yScale";
            this.yScale.Size = new System.Drawing.Size(24, 23);
            this.yScale.TabIndex = 6;
            this.yScale.Text = "Y";
            this.yScale.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.yScale.UseVisualStyleBackColor = true;
            this.yScale.CheckedChanged += new System.EventHandler(this.yScale_CheckedChanged);
            // 
            // zScale
            // 
            this.zScale.Appearance = System.Windows.Forms.Appearance.Button;
            this.zScale.AutoSize = true;
            this.zScale.Location = new System.Drawing.Point(142, 226);
            this.zScale.Name = "zScale";
            this.zScale.Size = new System.Drawing.Size(24, 23);
            this.zScale.TabIndex = 7;
            this.zScale.Text = "Z";
            this.zScale.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.zScale.UseVisualStyleBackColor = true;
            this.zScale.CheckedChanged += new System.EventHandler(this.zScale_CheckedChanged);
            // 
            // zRot
            // 
            this.zRot.Appearance = System.Windows.Forms.Appearance.Button;
            this.zRot.AutoSize = true;
            this.zRot.Location = new System.Drawing.Point(142, 137);
            this.zRot.Name = "zRot";
            this.zRot.Size = new System.Drawing.Size(24, 23);
            this.zRot.TabIndex = 10;
            this.zRot.Text = "Z";
            this.zRot.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.zRot.UseVisualStyleBackColor = true;
            this.zRot.CheckedChanged += new System.EventHandler(this.zRot_CheckedChanged);
            // 
            // yRot
            // 
            this.yRot.Appearance = System.Windows.Forms.Appearance.Button;
            this.yRot.AutoSize = true;
            this.yRot.Location = new System.Drawing.Point(118, 137);
            this.yRot.Name = "yRot";
            this.yRot.Size = new System.Drawing.Size(24, 23);
            this.yRot.TabIndex = 9;
            this.yRot.Text = "Y";
            this.yRot.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.yRot.UseVisualStyleBackColor = true;
            this.yRot.CheckedChanged += new System.EventHandler(this.yRot_CheckedChanged);
            // 
            // xRot
            // 
            this.xRot.Appearance = System.Windows.Forms.Appearance.Button;
            this.xRot.AutoSize = true;
            this.xRot.Location = new System.Drawing.Point(94, 137);
            this.xRot.Name = "xRot";
            this.xRot.Size = new System.Drawing.Size(24, 23);
            this.xRot.TabIndex = 8;
            this.xRot.Text = "X";
            this.xRot.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.xRot.UseVisualStyleBackColor = true;
            this.xRot.CheckedChanged += new System.EventHandler(this.xRot_CheckedChanged);
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(4, 24);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(111, 11);
            this.label1.TabIndex = 11;
            this.label1.Text = "Translation";
            // 
            // xLbl
            // 
            this.xLbl.AutoSize = true;
            this.xLbl.Location = new System.Drawing.Point(12, 48);
            this.xLbl.Name = "xLbl";
            this.xLbl.Size = new System.Drawing.Size(14, 13);
            this.xLbl.TabIndex = 12;
            this.xLbl.Text = "X";
            // 
            // yLbl
            // 
            this.yLbl.AutoSize = true;
            this.yLbl.Location = new System.Drawing.Point(12, 74);
            this.yLbl.Name = "yLbl";
            this.yLbl.Size = new System.Drawing.Size(14, 13);
            this.yLbl.TabIndex = 13;
            this.yLbl.Text = "Y";
            // 
            // zLbl
            // 
            this.zLbl.AutoSize = true;
            this.zLbl.Location = new System.Drawing.Point(12, 100);
            this.zLbl.Name = "zLbl";
            this.zLbl.Size = new System.Drawing.Size(14, 13);
            this.zLbl.TabIndex = 14;
            this.zLbl.Text = "Z";
            // 
            // rotLbl
            // 
            this.rotLbl.Location = new System.Drawing.Point(4, 123);
            this.rotLbl.Name = "rotLbl";
            this.rotLbl.Size = new System.Drawing.Size(47, 11);
            this.rotLbl.TabIndex = 15;
            this.rotLbl.Text = "Rotation";
            // 
            // scaleLbl
            // 
            this.scaleLbl.Location = new System.Drawing.Point(3, 215);
            this.scaleLbl.Name = "scaleLbl";
            this.scaleLbl.Size = new System.Drawing.Size(34, 11);
            this.scaleLbl.TabIndex = 16;
            this.scaleLbl.Text = "Scale";
            // 
            // absRelCheck
            // 
            this.absRelCheck.AutoSize = true;
            this.absRelCheck.Location = new System.Drawing.Point(95, 23);
            this.absRelCheck.Name = "absRelCheck";
            this.absRelCheck.Size = new System.Drawing.Size(67, 17);
            this.absRelCheck.TabIndex = 17;
            this.absRelCheck.Text = "Absolute";
            this.absRelCheck.UseVisualStyleBackColor = true;
            this.absRelCheck.CheckedChanged += new System.EventHandler(this.checkBox1_CheckedChanged);
            // 
            // rotationLockCheck
            // 
            this.rotationLockCheck.Location = new System.Drawing.Point(7, 167);
            this.rotationLockCheck.Margin = new System.Windows.Forms.Padding(4);
            this.rotationLockCheck.Name = "rotationLockCheck";
            this.rotationLockCheck.Size = new System.Drawing.Size(160, 17);
            this.rotationLockCheck.TabIndex = 19;
            this.rotationLockCheck.Text = "rotSnap";
            this.rotationLockCheck.UseVisualStyleBackColor = true;
            this.rotationLockCheck.CheckedChanged += new System.EventHandler(this.rotationLockCheck_CheckedChanged);
            // 
            // rotationLockNB
            // 
            this.rotationLockNB.DecimalPlaces = 2;
            this.rotationLockNB.Location = new System.Drawing.Point(36, 185);
            this.rotationLockNB.Margin = new System.Windows.Forms.Padding(4);
            this.rotationLockNB.Maximum = new decimal(new int[] {
            360,
            0,
            0,
            0});
            this.rotationLockNB.Name = "rotationLockNB";
            this.rotationLockNB.Size = new System.Drawing.Size(130, 20);
            this.rotationLockNB.TabIndex = 18;
            this.rotationLockNB.ValueChanged += new System.EventHandler(this.rotationLockNB_ValueChanged);
            // 
            // natGizmoCheck
            // 
            this.natGizmoCheck.Location = new System.Drawing.Point(7, 4);
            this.natGizmoCheck.Name = "natGizmoCheck";
            this.natGizmoCheck.Size = new System.Drawing.Size(159, 17);
            this.natGizmoCheck.TabIndex = 20;
            this.natGizmoCheck.Text = "Natural Orientation";
            this.natGizmoCheck.UseVisualStyleBackColor = true;
            this.natGizmoCheck.CheckedChanged += new System.EventHandler(this.natGizmoCheck_CheckedChanged);
            // 
            // UITriadPlacement
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.natGizmoCheck);
            this.Controls.Add(this.rotationLockCheck);
            this.Controls.Add(this.rotationLockNB);
            this.Controls.Add(this.scale);
            this.Controls.Add(this.rotation);
            this.Controls.Add(this.xTrans);
            this.Controls.Add(this.absRelCheck);
            this.Controls.Add(this.scaleLbl);
            this.Controls.Add(this.rotLbl);
            this.Controls.Add(this.zLbl);
            this.Controls.Add(this.yLbl);
            this.Controls.Add(this.xLbl);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.zRot);
            this.Controls.Add(this.yRot);
            this.Controls.Add(this.xRot);
            this.Controls.Add(this.zScale);
            this.Controls.Add(this.yScale);
            this.Controls.Add(this.xScale);
            this.Controls.Add(this.zTrans);
            this.Controls.Add(this.yTrans);
            this.Name = "UITriadPlacement";
            this.Size = new System.Drawing.Size(173, 255);
            ((System.ComponentModel.ISupportInitialize)(this.xTrans)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.yTrans)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.zTrans)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.rotation)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.scale)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.rotationLockNB)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
        #endregion

        private ParsedNumberBox xTrans;
        private ParsedNumberBox yTrans;
        private ParsedNumberBox zTrans;
        private ParsedNumberBox rotation;
        private ParsedNumberBox scale;
        private CheckBox xScale;
        private CheckBox yScale;
        private CheckBox zScale;
        private CheckBox zRot;
        private CheckBox yRot;
        private CheckBox xRot;
        private Label label1;
        private Label xLbl;
        private Label yLbl;
        private Label zLbl;
        private Label rotLbl;
        private Label scaleLbl;
        private CheckBox absRelCheck;
        private CheckBox rotationLockCheck;
        private ParsedNumberBox rotationLockNB;
        private CheckBox natGizmoCheck;
      
    }
}

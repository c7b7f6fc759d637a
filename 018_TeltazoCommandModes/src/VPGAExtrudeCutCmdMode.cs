/*
 * Drives an interactive extrude-cut from a sketch. The constructor reuses a given ExtrudeCutCmd or
 * creates one on the part chosen for geometry creation. BeginMode subscribes to property changes,
 * points the extrusion along -Z, and shows or hides parameters and the preview according to the
 * cutting option. Each step of a top-gizmo drag updates the cut depth from how far the gizmo moved
 * along its Z axis, and SnapGizmoPlacements then puts the gizmo back at the selection or sketch
 * center, offset by that depth. The depth, flip option, gizmo and preview are shown only for blind
 * cuts.
 */
using System.ComponentModel;
using Avalonia.Input;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.CommandModes
{
    public class VPGAExtrudeCutCmdMode : BrepSketchBasedCmdModes
    {
        /// <summary>
        /// This is the gizmo placement from the previous drag step. Each step measures movement
        /// from it and then replaces it.
        /// </summary>
        IwAxis2Placement LastTransformExtrude { get; set; }
        ExtrudeGizmo ExtrudeTopGizmo { get; set; }

        public ExtrudeCutCmd ExtrudeCutCommand
        {
            get { return CurrentCommand as ExtrudeCutCmd; }
            set { CurrentCommand = value; }
        }

        public override void KeyDownTopLevel(object sender, KeyEventArgs e)
        {
            // F flips the side of this mode's extrude-cut command.
            ExtrudeCutCmd t = CurrentCommand as ExtrudeCutCmd;
            e.Handled = false;

            // F sets Handled and other keys leave it false, but the base handler runs in both
            // cases.
            if (e.Key == Key.F)
            {
                t.FlipSide = !t.FlipSide;
                e.Handled = true;
            }

            base.KeyDownTopLevel(sender, e);
        }

        /// <summary>
        /// The optional existing command is passed to the base. sketchObject is used only when a
        /// new command has to be created.
        /// </summary>
        public VPGAExtrudeCutCmdMode(VPGASketchObject sketchObject, ExtrudeCutCmd optExistingExtrudeCutCommand)
            : base(optExistingExtrudeCutCommand)
        {
            if (optExistingExtrudeCutCommand != null)
            {
                CurrentCommand = optExistingExtrudeCutCommand;
            }
            else
            {
                // The part for the new cut is looked up from the owning part of the sketch's
                // container command.
                GraphNode so = Global.OpenContext.GetPartForGeometryCreation(
                                                  sketchObject.ContainerCmd.OwningPart);

                CurrentCommand = new ExtrudeCutCmd(so, sketchObject);
            }
        }

        public override void BeginTransformEvent(Gizmo gizmo, int x, int y)
        {
            // Recording the placement when a drag on the top gizmo begins gives the first step its
            // reference point.
            if (gizmo == ExtrudeTopGizmo)
                LastTransformExtrude = gizmo.LocalPlacement;

            base.BeginTransformEvent(gizmo, x, y);
        }

        /// <summary>
        /// On the first call of a drag (MouseButtonHeld false), only the placement is recorded and
        /// the button is marked as held. On later calls, dist comes from LineClosestPoint for the
        /// new origin against the line through the previous origin along the gizmo's Z axis, and a
        /// new depth is built from the current depth and dist.
        /// </summary>
        public double UpdateExtrudeGizmo(object node, ExtrudeGizmo gizmo)
        {
            InTransformEvent = true;
            if (MouseButtonHeld == false)
            {
                LastTransformExtrude = gizmo.LocalPlacement;
                MouseButtonHeld = true;
            }
            else
            {
                var v1 = LastTransformExtrude.Origin;
                var v3 = gizmo.LocalPlacement.ZAxis;

                var v2 = gizmo.LocalPlacement.Origin;

                double dist;
                IwGeometryUtilities.LineClosestPoint(v1, v3, v2, out dist);

                // The reference is replaced after measuring, so the next step measures only the
                // movement since this one.
                LastTransformExtrude = gizmo.LocalPlacement;
                ExtrudeCutCommand.CutDepth = new Distance(ExtrudeCutCommand.CutDepth, dist);
            }
            SnapGizmoPlacements();
            // The depth is returned in model units.
            return ExtrudeCutCommand.CutDepth.DistanceInUnits;
        }

        public override void Render(Viewport viewport)
        {
            // With no preview yet there is nothing to show or hide.
            if (ExtrudeCutCommand.TemporaryBrepObject != null &&
                ExtrudeCutCommand.CuttingOption != IwExtrudeCutOption.BlindCut)
                ExtrudeCutCommand.TemporaryBrepObject.IsNodeVisible = false;
            else if (ExtrudeCutCommand.TemporaryBrepObject != null)
                ExtrudeCutCommand.TemporaryBrepObject.IsNodeVisible = true;

            base.Render(viewport);
            // The help string is drawn only in the active viewport, when help display is turned
            // on.
            if (Global.PlatformSettings.DisplayCommandModeHelp &&
                 (viewport == Global.ActiveViewport))
            {
                string s1 = "Right Click to Accept";
                Viewport.DrawHelpStringsOnScreen(new string[] { s1 }, 5, 30, Global.PlatformSettings.TextColor);
            }

            string s = "";

            // The depth readout appears only while the gizmo's Z handle is selected. When s stays
            // empty, the value-and-keyboard overlay is skipped.
            if (ExtrudeTopGizmo != null &&
                ExtrudeTopGizmo.zTransformSelected == true)
            {
                double db = ExtrudeCutCommand.CutDepth.DistanceInUnits;
                s = "Top Distance: " + db.ToString() + Global.OpenContext.ModelUnitsAbreviation;
            }

            if (s.Length > 0)
                Viewport.DrawCmdValueAndKeyboard(s, KeyboardInput, LastMouseMove);
        }

        public override void SetSelectedGizmoValue(double value)
        {
            if (ExtrudeTopGizmo.zTransformSelected == true)
            {
                // A typed value is always read as millimeters, whatever the model units are.
                ExtrudeCutCommand.CutDepth = new Distance(DistanceUnits.Millimeters,
                    value);
            }
            // The forced update runs even when the Z handle is not selected and the depth was left
            // unchanged.
            UpdateMyCommandByForce();
        }

        /// <summary>
        /// PostCreationOperation is always hidden. CutDepth and FlipSide are shown only for blind
        /// cuts.
        /// </summary>
        public void UpdateUI()
        {
            GlobalCore.UICallback.HideNamedParameter(ExtrudeCutCommand, "PostCreationOperation");
            if (ExtrudeCutCommand.CuttingOption == IwExtrudeCutOption.BlindCut)
            {
                GlobalCore.UICallback.ShowNamedParameter(ExtrudeCutCommand, "CutDepth");
                GlobalCore.UICallback.ShowNamedParameter(ExtrudeCutCommand, "FlipSide");
            }
            else
            {
                GlobalCore.UICallback.HideNamedParameter(ExtrudeCutCommand, "CutDepth");
                GlobalCore.UICallback.HideNamedParameter(ExtrudeCutCommand, "FlipSide");
            }
        }

        /// <summary>
        /// The base property-change handling runs first. Parameter visibility is refreshed only
        /// when the change is to CuttingOption.
        /// </summary>
        public void MyOnPropertyChange(object sender, PropertyChangedEventArgs propChangeArg)
        {
            OnPropertyChange(sender, propChangeArg);

            if (propChangeArg.PropertyName == "CuttingOption")
                UpdateUI();
        }

        public override void BeginMode()
        {
            // Repaints are suppressed during setup. The finally block turns them back on and
            // repaints once, even if setup throws.
            GlobalCore.RepaintAllViewsDisabled = true;
            try
            {
                this.CurrentCommand.PropertyChanged += MyOnPropertyChange;

                // SnapGizmoPlacements offsets the gizmo along this direction, reversed when
                // FlipSide is set.
                ExtrudeCutCommand.ExtrudeDirection = new IwVector3d(0, 0, -1);

                base.BeginMode();

                // Non-blind cuts hide the preview here, and Render repeats the same check on every
                // frame.
                if (ExtrudeCutCommand.TemporaryBrepObject != null &&
                    ExtrudeCutCommand.CuttingOption != IwExtrudeCutOption.BlindCut)
                    ExtrudeCutCommand.TemporaryBrepObject.IsNodeVisible = false;

                UpdateUI();
            }
            finally
            {
                GlobalCore.RepaintAllViewsDisabled = false;
                Global.RepaintAllViews();
            }
        }


        public override void EndMode(bool cancelCommand)
        {
            // The handler added in BeginMode is removed so the command no longer drives this mode
            // after it ends.
            ExtrudeCutCommand.PropertyChanged -= MyOnPropertyChange;
            base.EndMode(cancelCommand);
        }

        /// <summary>
        /// This only reveals hidden gizmos of this mode, and only for blind cuts. It never hides a
        /// gizmo.
        /// </summary>
        public override void ShowGizmos()
        {
            foreach (Gizmo gz in Global.OpenContext.GizmoObjContainer.GetGizmosOfCommandMode(this))
            {
                if (gz.IsNodeVisible == false &&
                    ExtrudeCutCommand.CuttingOption == IwExtrudeCutOption.BlindCut)
                    gz.IsNodeVisible = true;
            }
        }

        /// <summary>
        /// Example: with center (0,0,0), direction (0,0,-1) and depth 5, no flip gives origin
        /// (0,0,-5) with the sketch Y axis passed negated. With FlipSide set, the origin is (0,0,5)
        /// and Y is passed unchanged.
        /// </summary>
        public override void SnapGizmoPlacements()
        {
            if (ExtrudeTopGizmo == null)
                return;

            IwVector3d center = IwVector3d.Zero;

            // The center comes from the current sketch selection when it is non-empty, and
            // otherwise from the whole sketch.
            if (SketchObj.SketchExec.CurrentSelection != null &&
                SketchObj.SketchExec.CurrentSelection.GetSelectionCount() > 0)
            {
                var p1 = new IwAxis2Placement();
                p1.UniformScale = false;
                int size = -1;
                IwVector3d extents = IwVector3d.Zero;

                center = SketchObj.SketchExec.CurrentSelection.GetSelectionCenter(
                                                                  p1, out size, out extents);
            }
            else
            {
                IwVector3d normal, origin;
                SketchObj.SketchExec.Sketch.CalculateCenterAndNormalInSketchSpace(out origin, out normal);
                center = origin;
            }

            IwVector3d zDir;
            double xDot = 1;
            zDir = ExtrudeCutCommand.ExtrudeDirection;

            if (ExtrudeCutCommand != null &&
                ExtrudeCutCommand.FlipSide == true)
            {
                xDot = 1;
                zDir = -zDir;
            }
            else
                xDot = -1;

            IwAxis2Placement p = new IwAxis2Placement(
                center + zDir * ExtrudeCutCommand.CutDepth.DistanceInUnits, SketchPlacement.XAxis, xDot * SketchPlacement.YAxis);

            // The placement is built in sketch space and then transformed by the sketch node's
            // placement.
            ExtrudeTopGizmo.LocalPlacement = p.TransformAxis2Placement(SketchObj.NodePlacement);

            if (ExtrudeCutCommand.CuttingOption == IwExtrudeCutOption.BlindCut)
            {
                ExtrudeTopGizmo.IsNodeVisible = true;
            }
            else
            {
                ExtrudeTopGizmo.IsNodeVisible = false;
            }
        }
    }
}

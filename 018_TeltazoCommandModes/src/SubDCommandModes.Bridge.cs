/*
 * Drives the bridge command with three gizmos: a mouse-wheel gizmo for the section count and two
 * extrude gizmos for the start and end weights. CreateGizmos builds them when at least two items
 * are selected. SetSelectedGizmoValue writes a typed value into whichever gizmo is selected,
 * re-runs the command and re-places the gizmos. The wheel gizmo sits at the midpoint between the
 * two bridged face centres and is oriented from the bridge direction. Render shows the value being
 * edited once gizmosInit is set, and EndMode clears both mode flags.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;
using System;
using System.ComponentModel;
using System.Linq;
using static Teltazo.VPGATopLevelObjects.VPGACommandModeDistributor;

namespace Teltazo.CommandModes
{
    ////////////////////////////////////////////////////////////////////////////////////////////////

    public partial class SubDCommandModes
    {
        public partial class VPGABridgeCmdMode : VPGAEditableSubDCommandCmdMode<TopoBridgeCmd>
        {
            /// <summary>
            /// EndMode resets both flags to false, so they last for a single run of the mode.
            /// </summary>
            public bool ExtendedBridgeMode;
            public bool LinearBridge;
            /// <summary>
            /// This is set only after all three gizmos exist, and Render checks it before reading
            /// any gizmo state.
            /// </summary>
            private bool gizmosInit;
            public double lastLineParam;

            public VPGABridgeCmdMode() { }

            private MouseWheelGizmo NumSegmentsGizmo { get; set; }
            private ExtrudeGizmo StartWeightGizmo { get; set; }
            private ExtrudeGizmo EndWeightGizmo { get; set; }
            private IwAxis2Placement LastTransform { get; set; }

            public override string ToString() { return "Bridge"; }

            public override void EndMode(bool cancelCommand = false)
            {
                LinearBridge = false;
                ExtendedBridgeMode = false;
                base.EndMode(cancelCommand);
            }

            /// <summary>
            /// With no selection, or fewer than two selected items, the mode is marked as failed to
            /// start and no gizmos are created.
            /// </summary>
            public override void CreateGizmos()
            {
                if (SubDExec.CurrentSelection == null || SubDExec.CurrentSelection.GetSelectionCount() < 2)
                {
                    ErrorStartingMode = true;
                    return;
                }

                NumSegmentsGizmo = new MouseWheelGizmo("ExtrudeSections", Global.OpenContext.GizmoObjContainer, GeomObject,
                                                       this, 20, UpdateWheelGizmo, false);
                StartWeightGizmo = new ExtrudeGizmo("StartWeight", Global.OpenContext.GizmoObjContainer, GeomObject,
                                                    this, UpdateStartWeightGizmo);
                EndWeightGizmo = new ExtrudeGizmo("EndWeight", Global.OpenContext.GizmoObjContainer, GeomObject,
                                                  this, UpdateEndWeightGizmo);

                StartWeightGizmo.GizmoUnits = UICallbackClass.UnitType.None;
                EndWeightGizmo.GizmoUnits = UICallbackClass.UnitType.None;

                // With a single segment there is nothing between the ends to weight, so both
                // weight gizmos are hidden.
                if (WorkingCommand.NumberSegments == 1)
                {
                    StartWeightGizmo.IsNodeVisible = false;
                    EndWeightGizmo.IsNodeVisible = false;
                }

                SnapGizmoPlacements();
                gizmosInit = true;
            }

            /// <summary>
            /// The section count is truncated and clamped to at least 1, so 3.9 gives 3 and 0.7
            /// gives 1; the wheel is then set to the stored count. Weights take the value
            /// unchanged. Graphics are then invalidated, the command is re-run and the gizmos are
            /// re-placed.
            /// </summary>
            public override void SetSelectedGizmoValue(double val)
            {
                if (NumSegmentsGizmo.wheelSelected)
                {
                    WorkingCommand.NumberSegments = Math.Max(1, (int)val);
                    NumSegmentsGizmo.SetValue(WorkingCommand.NumberSegments);
                }

                if (StartWeightGizmo.zTransformSelected)
                {
                    WorkingCommand.StartWeight = val;
                }

                if (EndWeightGizmo.zTransformSelected)
                {
                    WorkingCommand.EndWeight = val;
                }

                GeomObject.Invalidate(ValidationTypes.MeshGraphics | ValidationTypes.NormalsGraphics | ValidationTypes.MeshGraphics
                                                                   | ValidationTypes.MeshGraphics | ValidationTypes.SilhouetteCurvesGraphics
                                                                   | ValidationTypes.MeshGraphics);
                UpdateCommandIfInvalid();

                SnapGizmoPlacements();
            }

            /// <summary>
            /// Re-places the gizmos when gizmos are enabled and resets lastLineParam to 0 after a
            /// weight drag. It then ends the gizmo container's interaction and clears
            /// MouseButtonHeld.
            /// </summary>
            public override void MouseUp(object sender, IwMouseData mData)
            {
                if (Global.PlatformSettings.CommandGizmoEnabled)
                    SnapGizmoPlacements();

                if (StartWeightGizmo != null && EndWeightGizmo != null)
                {
                    if (StartWeightGizmo.zTransformSelected || EndWeightGizmo.zTransformSelected)
                    {
                        lastLineParam = 0;
                    }
                }

                Global.OpenContext.GizmoObjContainer.OnEnd();
                MouseButtonHeld = false;
            }

            public override void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
            {
                base.OnCommandPropChange(sender, propChangeArg);

                // Keeps the wheel gizmo's shown value matched to NumberSegments after any property
                // change, once the gizmo exists.
                if (NumSegmentsGizmo != null)
                {
                    NumSegmentsGizmo.EditValue = WorkingCommand.NumberSegments;
                }
            }

            public override void Render(Viewport viewport)
            {
                base.Render(viewport);

                // Render help strings on screen if target view is the active viewport ...

                if (Global.PlatformSettings.DisplayCommandModeHelp)
                {
                    if (viewport == Global.ActiveViewport)
                    {
                        Viewport.DrawHelpStringsOnScreen(new string[] { "Right Click to Accept" },
                                                         5, 30, Global.PlatformSettings.TextColor);
                    }
                }

                string valueText = "";
                // Gizmo state is read only after gizmosInit, because the gizmos are null until
                // CreateGizmos completes. Weights are shown near the cursor without units; only
                // the section count uses the on-screen value line.
                if (gizmosInit)
                {
                    if (NumSegmentsGizmo.wheelSelected)
                    {
                        valueText = "# Sections: " + WorkingCommand.NumberSegments.ToString();
                    }

                    if (StartWeightGizmo.zTransformSelected)
                    {
                        GlobalCore.UICallback.ShowInInfoDisplayNearCursor(WorkingCommand.StartWeight, UICallbackClass.UnitType.None);
                    }

                    if (EndWeightGizmo.zTransformSelected)
                    {
                        GlobalCore.UICallback.ShowInInfoDisplayNearCursor(WorkingCommand.EndWeight, UICallbackClass.UnitType.None);
                    }

                    if (valueText.Length > 0)
                    {
                        Viewport.DrawCmdValueAndKeyboard(valueText, KeyboardInput, LastMouseMove);
                    }
                }
            }

            public override void SnapGizmoPlacements()
            {
                SnapSectionNumGizmoToSelection();
                SnapStartWeightGizmoToSelection();
                SnapEndWeightGizmoToSelection();
            }

            /// <summary>
            /// Places the wheel gizmo at the midpoint of FaceCenter1 and FaceCenter2 and skips when
            /// both are zero. With centres (0,0,0) and (4,0,0), the centre is (2,0,0) and the
            /// direction is (1,0,0). Its cross product with X is zero, so Y is used, giving side
            /// (0,0,1) and up = side × direction = (0,1,0).
            /// </summary>
            public void SnapSectionNumGizmoToSelection()
            {
                if (WorkingCommand.FaceCenter1 == IwVector3d.Zero && WorkingCommand.FaceCenter2 == IwVector3d.Zero)
                {
                    return;
                }

                IwVector3d center, direction, side = default, crossTest = default, up = default;
                if (SubDExec.CurrentSelection != null)
                {
                    center = WorkingCommand.FaceCenter1 + WorkingCommand.FaceCenter2;
                    center /= 2.0;

                    direction = WorkingCommand.FaceCenter2 - WorkingCommand.FaceCenter1;
                    direction.Unitize();

                    // Avoid a degenerate side vector when the bridge runs along the X axis
                    direction.CrossProduct(IwVector3d.UnitX, out crossTest);
                    // A cross-product length at or below 1e-6 means the direction is nearly
                    // parallel to X, which would give a near-zero side vector.
                    if (crossTest.Length() > 1e-6)
                    {
                        direction.CrossProduct(IwVector3d.UnitX, out side);
                    }
                    else
                    {
                        direction.CrossProduct(IwVector3d.UnitY, out side);
                    }

                    side.Unitize();
                    side.CrossProduct(direction, out up);

                    var placementAtCenter = new IwAxis2Placement(center, up, side);
                    // The placement is built in object space, then transformed by the object's
                    // NodePlacement before it is assigned.
                    NumSegmentsGizmo.LocalPlacement = placementAtCenter.TransformAxis2Placement(GeomObject.NodePlacement);
                    NumSegmentsGizmo.OffsetAlongZAxisRelativeToGizmoSize = 0;
                }
            }
        }
    }

    ////////////////////////////////////////////////////////////////////////////////////////////////
}

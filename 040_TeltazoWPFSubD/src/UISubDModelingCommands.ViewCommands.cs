/*
 * Defines the ribbon commands for subdivision smoothing, level-of-detail baking, edge drawing,
 * shader display modes and viewport navigation, along with the handlers that run them. Each
 * RibbonCommand is a static property that builds its command on first read and then keeps
 * returning that same instance. Each command is built from a registered name, the Ribbon owner
 * type, a localized label, two pack URIs for icons and a localized tooltip. The modeling handlers
 * act on the current subdivision object and return early when there is none; they either push a
 * command mode onto its manager or send an operation to its executor, then repaint every view. The
 * view handlers touch only Global.ActiveViewport: they set a predefined orientation, zoom, frame
 * the selection, or rotate by a fixed step of 10 in either direction.
 */
using Teltazo.VPGAGraphManager;
using Teltazo.VPGATopLevelObjects;
using System.Windows.Input;
using System.Windows;
using Teltazo.CoreSubD;
using Teltazo.VPGASubDCmdModes;
using Teltazo.WPFCommon;
using Teltazo.VPGASubObjectCommands;
using ActiproSoftware.Windows.Controls.Ribbon.Input;
using ActiproSoftware.Windows.Controls.Ribbon;

namespace Teltazo.WPFSubD
{
    public partial class UISubDModelingCommands
    {

#region smooth
        /// <summary>
        /// Command for the smoothing tool. The label and tooltip are read from the
        /// VPGASubObjectCommands resource string classes rather than written here, so changing the
        /// text means editing those resources.
        /// </summary>
        public static RibbonCommand SubDSmoothCommand
        {
            get
            {
                // The field is null only until the first read; every later read returns the same
                // object, so any binding made against this property refers to the instance that
                // later reads see. The first pack URI is the 32-pixel image and the second the
                // 24-pixel one, both resources of the Cyborg3D assembly.
                if (subDSmoothCommand == null)
                    subDSmoothCommand = new RibbonCommand("SubDSmoothCommand", typeof(Ribbon), Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.SubDSmooth, "pack://application:,,,/Cyborg3D;component/Resources/S_RelaxPaint_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_RelaxPaint_24.png", Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Tip_SubDSmooth);
                return subDSmoothCommand;
            }
        }

        /// <summary>
        /// Smoothing handler: with no active subdivision object it returns without touching any
        /// view.
        /// </summary>
        public static void SubDSmooth(object sender, ExecutedRoutedEventArgs e)
        {
            if (SubdObject == null)
                return;

            // Only the mode type is passed; no instance is built here, and the object's
            // CommandModeManager is left to produce and run the mode.
            SubdObject.CommandModeManager.PushCommandMode<VPGASubDSmoothCmdMode>();
            // Repaints after the push so every view reflects the new mode at once.
            Global.RepaintAllViews();
        }
#endregion


        /// <summary>
        /// Both icon slots receive the same 24-pixel LOD image, so large and small ribbon layouts
        /// show identical art for this command.
        /// </summary>
        public static RibbonCommand BakeTweakToLevelOfDetailCommand
        {
            get
            {
                if (bakeTweakToLevelOfDetailCommand == null)
                    bakeTweakToLevelOfDetailCommand = new RibbonCommand("BakeTweakToLevelOfDetailCommand", typeof(Ribbon), Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.BakeTweakToLevelOfDetail, "pack://application:,,,/Cyborg3D;component/Resources/LOD_clear_all_24.png", "pack://application:,,,/Cyborg3D;component/Resources/LOD_clear_all_24.png", Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Tip_BakeTweakToLevelOfDetail);
                return bakeTweakToLevelOfDetailCommand;
            }
        }

        /// <summary>
        /// Bakes the current tweak into the level of detail of the active subdivision object, then
        /// refreshes it. Returns early when there is no such object.
        /// </summary>
        public static void BakeTweakToLevelOfDetail(object sender, ExecutedRoutedEventArgs e)
        {
            if (UISubDModelingCommands.SubdObject == null)
                return;

            // The repaint-disabled flag is raised only for the length of the send, so the bake
            // runs without intermediate redraws of half-updated data.
            Global.RepaintAllViewsDisabled = true;
            try
            {
                // A BakeTweakToLOD is built around the object's SubDExec and sent at once; the
                // instance is not kept after Send.
                new BakeTweakToLOD(SubdObject.SubDExec).Send();
            }
            finally
            {
                // Cleared in finally so a throwing Send cannot leave repainting disabled for the
                // rest of the session. The exception still propagates, which skips the invalidate
                // and repaint below.
                Global.RepaintAllViewsDisabled = false;
            }

            // Marks every validation type stale with ValidationTypes.ALL. Doing this before
            // RepaintAllViews lets the repaint work from the baked state rather than data computed
            // before it.
            SubdObject.Invalidate(ValidationTypes.ALL);
            // Called only after the flag is cleared; inside the try it would run while repainting
            // is marked disabled.
            Global.RepaintAllViews();
        }

        /// <summary>
        /// Sets up the current editing object for drawing edges and then enters the edge-drawing
        /// mode. Unlike the other handlers, it reads Global.CurrentEditingObject instead of
        /// SubdObject.
        /// </summary>
        public static void DrawEdges(object sender, ExecutedRoutedEventArgs e)
        {
            // The explicit cast throws InvalidCastException if the current object is another type.
            // A null current object casts to null and is caught by the check below.
            VPGASubDObject subDObject = (VPGASubDObject)Global.CurrentEditingObject;
            if (subDObject == null)
                return;
            // Forces shaded display whatever mode the object had, then passes the
            // DisplayControlMesh label to the UI callback before the remaining object flags are
            // set.
            subDObject.DisplayMode = VPGATopLevelObjects.DisplayMode.Shaded;
            GlobalFramework.UICallback.ConnectDuplicateUI(VPGASubObjectCommands.Resources.Strings.CommandLabels.DisplayControlMesh);
            // Highlighting is switched off and edges are left unhidden, so existing edges show
            // while new ones are drawn.
            subDObject.HighlightSubDMesh = false;
            subDObject.HideEdges = false;
            // A new IwSnappingParameters with the Smart constraint replaces whatever snapping
            // settings the object held, so earlier snapping choices do not carry into edge
            // drawing.
            subDObject.SnappingParameters = new IwSnappingParameters(IwSnappingConstraintType.Smart);
            // Only the active viewport gets wireframe turned on; other viewports keep their
            // settings.
            Global.ActiveViewport.DisplayWireframe = true;

            // The draw-edges mode is pushed last, after display, snapping and wireframe are set,
            // so those settings are already in place when the mode becomes active.
            if (subDObject != null)
                subDObject.CommandModeManager.PushCommandMode<VPGADrawPolyEdgesCmdMode>();
        }

        #region DrawEdgesOnCommand
        /// <summary>
        /// Its tooltip comes from the DrawEdgesOnRefGeom string, not from a key named after the
        /// property.
        /// </summary>
        public static RibbonCommand DrawEdgesOnCommand
        {
            get
            {
                if (drawEdgesOnCommand == null)
                    drawEdgesOnCommand = new RibbonCommand("DrawEdgesOnCommand", typeof(Ribbon),  Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.DrawEdgesOn, "pack://application:,,,/Cyborg3D;component/Resources/S_DrawEdgesOn_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_DrawEdgesOn_24.png", Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDMod_Tip_DrawEdgesOnRefGeom);
                return drawEdgesOnCommand;
            }
            
        }
        #endregion
        #region ShaderDisplaySubDDefaultCommand
        /// <summary>
        /// The registered name is "ShaderDisplaySubdDefaultCommand", with lower-case d and a
        /// Command suffix, so a search by property name will not find the registration string.
        /// </summary>
        public static RibbonCommand ShaderDisplaySubDDefaultCmd
        {
            get
            {
                if (shaderDisplaySubDDefaultCmd == null)
                    shaderDisplaySubDDefaultCmd = new RibbonCommand("ShaderDisplaySubdDefaultCommand", typeof(Ribbon), Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.ShaderDisplayDefault, "pack://application:,,,/Cyborg3D;component/Resources/S_SubDMode_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_SubDMode_24.png", Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.Tip_DefaultDisplay);
                return shaderDisplaySubDDefaultCmd;
            }
           
        }
        #endregion
        #region ShaderDisplaySubDZebraCommand
        /// <summary>
        /// The 24-pixel zebra image fills both icon slots. Like the default shader command, its
        /// registered name spells Subd in lower case.
        /// </summary>
        public static RibbonCommand ShaderDisplaySubDZebraCmd
        {
            get
            {
            if (shaderDisplaySubDZebraCmd == null)
                    shaderDisplaySubDZebraCmd = new RibbonCommand("ShaderDisplaySubdZebraCommand", typeof(Ribbon), Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.ShaderDisplayZebra, "pack://application:,,,/Cyborg3D;component/Resources/Toggle_Zebra_Display_24.png", "pack://application:,,,/Cyborg3D;component/Resources/Toggle_Zebra_Display_24.png", Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.Tip_ZebraDisplay);
                return shaderDisplaySubDZebraCmd;
            }
           
        }
        #endregion
        #region ShaderDisplaySubDDraftAngleCommand
        /// <summary>
        /// Uses the distance-display 32-pixel image for both slots, the same file the distance
        /// command uses as its large icon. The registered name matches the property name exactly.
        /// </summary>
        public static RibbonCommand ShaderDisplaySubDDraftAngleCmd
        {
            get
            {
                if (shaderDisplaySubDDraftAngleCmd == null)
                    shaderDisplaySubDDraftAngleCmd = new RibbonCommand("ShaderDisplaySubDDraftAngleCmd", typeof(Ribbon), Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.ShaderDisplayDraftAngle, "pack://application:,,,/Cyborg3D;component/Resources/S_DistanceDisplay_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_DistanceDisplay_32.png", Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.Tip_DraftAngleDisplay);
                return shaderDisplaySubDDraftAngleCmd;
            }

        }
        #endregion
        #region ShaderDisplaySubDCurvatureCommand
        /// <summary>
        /// Registered as "ShaderDisplaySubdCurvatureCommand", and the 24-pixel curvature image
        /// fills both icon slots.
        /// </summary>
        public static RibbonCommand ShaderDisplaySubDCurvatureCmd
        {
            get
            {
                if (shaderDisplaySubDCurvatureCmd == null)
                    shaderDisplaySubDCurvatureCmd = new RibbonCommand("ShaderDisplaySubdCurvatureCommand", typeof(Ribbon), Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.ShaderDisplayCurvature, "pack://application:,,,/Cyborg3D;component/Resources/S_Curvature_24.png", "pack://application:,,,/Cyborg3D;component/Resources/S_Curvature_24.png", Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.Tip_CuvatureDisplay);
                return shaderDisplaySubDCurvatureCmd;
            }
           
        }
        #endregion

        #region ShaderDisplaySubDDistanceCommand
        /// <summary>
        /// Shares S_DistanceDisplay_32.png with the draft-angle command, so replacing that resource
        /// changes both buttons.
        /// </summary>
        public static RibbonCommand ShaderDisplaySubDDistanceCmd
        {
            get
            {
                if (shaderDisplaySubDDistanceCmd == null)
                    shaderDisplaySubDDistanceCmd = new RibbonCommand("ShaderDisplaySubdDistanceCommand", typeof(Ribbon), Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.ShaderDisplayDistance, "pack://application:,,,/Cyborg3D;component/Resources/S_DistanceDisplay_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_DistanceDisplay_24.png", Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDApp_Tip_DistanceDisplay);
                return shaderDisplaySubDDistanceCmd;
            }
          
        }
        #endregion
        #region ShaderDisplayPhongCommand
        /// <summary>
        /// Unlike the shader commands above, its tooltip key belongs to the UISubDApp_Tip family
        /// rather than the Tip_ family.
        /// </summary>
        public static RibbonCommand ShaderDisplayPhongCmd
        {
            get
            {
                if (shaderDisplayPhongCmd == null)
                    shaderDisplayPhongCmd = new RibbonCommand("ShaderDisplayPhongCommand", typeof(Ribbon), Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.ShaderDisplayPhong, "pack://application:,,,/Cyborg3D;component/Resources/PhongShader_32.png", "pack://application:,,,/Cyborg3D;component/Resources/PhongShader_24.png", Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDApp_Tip_PhongDisplay);
                return shaderDisplayPhongCmd;
            }
        }

        #endregion


        #region ShaderDisplayHDRICmd
        /// <summary>
        /// The HDRI shader command follows the same lazy pattern, with separate 32- and 24-pixel
        /// HDRI images.
        /// </summary>
        public static RibbonCommand ShaderDisplayHDRICmd
        {
            get
            {
                if (shaderDisplayHDRICmd == null)
                    shaderDisplayHDRICmd = new RibbonCommand("ShaderDisplayHDRICommand", typeof(Ribbon), Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.ShaderDisplayHDRI, "pack://application:,,,/Cyborg3D;component/Resources/HDRIShader_32.png", "pack://application:,,,/Cyborg3D;component/Resources/HDRIShader_24.png", Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDApp_Tip_HDRIDisplay);
                return shaderDisplayHDRICmd;
            }

        }

        #endregion

        #region ZoomAllRibbonCmd
        /// <summary>
        /// Its registered name matches the property name, while the view commands below drop the
        /// Ribbon and Cmd parts from theirs.
        /// </summary>
        public static RibbonCommand ZoomAllRibbonCmd
        {
            get
            {
                if (zoomAllRibbonCmd == null)
                    zoomAllRibbonCmd = new RibbonCommand("ZoomAllRibbonCmd", typeof(Ribbon), Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.ZoomAll, "pack://application:,,,/Cyborg3D;component/Resources/S_ZoomAll_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_ZoomAll_24.png", Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDApp_Tip_ZoomAll);
                return zoomAllRibbonCmd;
            }
            
        }
       #endregion

        #region FrontViewRibbonCmdCommand
        /// <summary>
        /// Registered as "FrontViewCommand". The private frontViewCmd_Execute handler in this file
        /// sets the Front predefined view.
        /// </summary>
        public static RibbonCommand FrontViewRibbonCmd
        {
            get
            {
                if (frontViewRibbonCmd == null)
                    frontViewRibbonCmd = new RibbonCommand("FrontViewCommand", typeof(Ribbon), Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.FrontView, "pack://application:,,,/Cyborg3D;component/Resources/S_ViewFront_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_ViewFront_24.png", Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDApp_Tip_Front);
                return frontViewRibbonCmd;
            }
            
        }
        #endregion
        #region TopViewRibbonCmdCommand
        /// <summary>
        /// Registered as "TopViewCommand"; topViewCmd_Execute sets the Top predefined view.
        /// </summary>
        public static RibbonCommand TopViewRibbonCmd
        {
            get
            {
                if (topViewRibbonCmd == null)
                    topViewRibbonCmd = new RibbonCommand("TopViewCommand", typeof(Ribbon), Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.TopView, "pack://application:,,,/Cyborg3D;component/Resources/S_ViewTop_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_ViewTop_24.png", Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDApp_Tip_Top);
                return topViewRibbonCmd;
            }
            
        }
        #endregion
        #region RightViewRibbonCmdCommand
        /// <summary>
        /// Registered as "RightViewCommand"; rightViewCmd_Execute sets the Right predefined view.
        /// </summary>
        public static RibbonCommand RightViewRibbonCmd
        {
            get
            {
                if (rightViewRibbonCmd == null)
                    rightViewRibbonCmd = new RibbonCommand("RightViewCommand", typeof(Ribbon), Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.RightView, "pack://application:,,,/Cyborg3D;component/Resources/S_ViewRight_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_ViewRight_24.png", Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDApp_Tip_Right);
                return rightViewRibbonCmd;
            }
            
        }
        #endregion
        #region LeftViewRibbonCmdCommand
        /// <summary>
        /// Registered as "LeftViewCommand"; leftViewCmd_Execute sets the Left predefined view.
        /// </summary>
        public static RibbonCommand LeftViewRibbonCmd
        {
            get
            {
                if (leftViewRibbonCmd == null)
                    leftViewRibbonCmd = new RibbonCommand("LeftViewCommand", typeof(Ribbon), Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.LeftView, "pack://application:,,,/Cyborg3D;component/Resources/S_ViewLeft_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_ViewLeft_24.png", Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDApp_Tip_Left);
                return leftViewRibbonCmd;
            }
            
        }
        #endregion

        #region BottomViewRibbonCmdCommand
        /// <summary>
        /// Registered as "BottomViewCommand"; bottomViewCmd_Execute sets the Bottom predefined
        /// view.
        /// </summary>
        public static RibbonCommand BottomViewRibbonCmd
        {
            get
            {
                if (bottomViewRibbonCmd == null)
                    bottomViewRibbonCmd = new RibbonCommand("BottomViewCommand", typeof(Ribbon), Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.BottomView, "pack://application:,,,/Cyborg3D;component/Resources/S_ViewBottom_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_ViewBottom_24.png", Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDApp_Tip_Bottom);
                return bottomViewRibbonCmd;
            }
           
        }
        #endregion
        #region BackViewRibbonCmdCommand
        /// <summary>
        /// Registered as "BackViewCommand"; backViewCmd_Execute sets the Back predefined view.
        /// </summary>
        public static RibbonCommand BackViewRibbonCmd
        {
            get
            {
                if (backViewRibbonCmd == null)
                    backViewRibbonCmd = new RibbonCommand("BackViewCommand", typeof(Ribbon), Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.BackView, "pack://application:,,,/Cyborg3D;component/Resources/S_ViewBack_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_ViewBack_24.png", Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDApp_Tip_Back);
                return backViewRibbonCmd;
            }
           
        }
        #endregion
        #region IsoViewRibbonCmdCommand
        /// <summary>
        /// Registered as "IsoViewCommand", with the IsometricView label; isoViewCmd_Execute sets
        /// PredefinedViews.Isometric.
        /// </summary>
        public static RibbonCommand IsoViewRibbonCmd
        {
            get
            {
                if (isoViewRibbonCmd == null)
                    isoViewRibbonCmd = new RibbonCommand("IsoViewCommand", typeof(Ribbon), Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.IsometricView, "pack://application:,,,/Cyborg3D;component/Resources/S_ViewIso_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_ViewIso_24.png", Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDApp_Tip_Isometric);
                return isoViewRibbonCmd;
            }
            
        }
        #endregion


        //********************** EXECUTES *************************
        #region EXECUTES for default views

        private static void frontViewCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            // Acts on whichever viewport is active at the time of the call; other viewports keep
            // their orientation.
            Global.ActiveViewport.SetPredefinedView(PredefinedViews.Front);
        }

        /// <summary>
        /// Same single-call pattern as the front view, with PredefinedViews.Top.
        /// </summary>
        private static void topViewCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            Global.ActiveViewport.SetPredefinedView(PredefinedViews.Top);
        }
        /// <summary>
        /// Same single-call pattern, with PredefinedViews.Right.
        /// </summary>
        private static void rightViewCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            Global.ActiveViewport.SetPredefinedView(PredefinedViews.Right);
        }

        /// <summary>
        /// Same single-call pattern, with PredefinedViews.Bottom.
        /// </summary>
        private static void bottomViewCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            Global.ActiveViewport.SetPredefinedView(PredefinedViews.Bottom);
        }

        /// <summary>
        /// Same single-call pattern, with PredefinedViews.Back.
        /// </summary>
        private static void backViewCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            Global.ActiveViewport.SetPredefinedView(PredefinedViews.Back);
        }

        /// <summary>
        /// Same single-call pattern, with PredefinedViews.Left.
        /// </summary>
        private static void leftViewCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            Global.ActiveViewport.SetPredefinedView(PredefinedViews.Left);
        }

        /// <summary>
        /// Same single-call pattern, with PredefinedViews.Isometric.
        /// </summary>
        private static void isoViewCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            Global.ActiveViewport.SetPredefinedView(PredefinedViews.Isometric);
        }
        #endregion EXECUTES for default views

        /// <summary>
        /// Clears the context menu before changing the view, as the zoom-selected and
        /// view-to-selected handlers also do. It then calls Zoom with false as the first argument.
        /// </summary>
        private static void zoomAllRibbonCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            GlobalFramework.UICallback.ClearContextMenu(false);
            Global.ActiveViewport.Zoom(false, false);
        }

        /// <summary>
        /// Differs from the zoom-all handler only in passing true as the first Zoom argument; the
        /// second stays false.
        /// </summary>
        private static void zoomSelectedRibbonCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            GlobalFramework.UICallback.ClearContextMenu(false);
            Global.ActiveViewport.Zoom(true, false);
        }

        /// <summary>
        /// Uses ViewToSelected on the active viewport instead of Zoom, after the same context-menu
        /// clear.
        /// </summary>
        private static void viewToSelectedRibbonCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            GlobalFramework.UICallback.ClearContextMenu(false);
            Global.ActiveViewport.ViewToSelected();
        }

        #region ZRotate10ViewRibbonCommand

        /// <summary>
        /// Command for the clockwise Z rotation. Its handler below passes a step of +10, and the
        /// Neg10 command passes -10.
        /// </summary>
        public static RibbonCommand ZRotate10ViewRibbonCmd
        {
            get
            {
                if (zRotate10ViewRibbonCmd == null)
                    zRotate10ViewRibbonCmd = new RibbonCommand("ZRotate10ViewRibbonCmd", typeof(Ribbon), Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.ViewRotateCW, "pack://application:,,,/Cyborg3D;component/Resources/S_ViewOrbitClockwise_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_ViewOrbitClockwise_24.png", Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDApp_Tip_ViewRotateCW);
                return zRotate10ViewRibbonCmd;
            }
            
        }
        /// <summary>
        /// Rotates the active viewport about Z by +10, with false as the second argument, as every
        /// rotate handler here passes.
        /// </summary>
        public static void ZRotate10ViewRibbonCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            Global.ActiveViewport.RotateAboutZ(10, false);
        }
        #endregion
        #region ZRotateNeg10ViewRibbonCommand

        /// <summary>
        /// The 32-pixel counter-clockwise image fills both icon slots of this command.
        /// </summary>
        public static RibbonCommand ZRotateNeg10ViewRibbonCmd
        {
            get
            {
                if (zRotateNeg10ViewRibbonCmd == null)
                    zRotateNeg10ViewRibbonCmd = new RibbonCommand("ZRotateNeg10ViewRibbonCmd", typeof(Ribbon), Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.ViewRotateCCW, "pack://application:,,,/Cyborg3D;component/Resources/S_ViewOrbitCounterClockwise_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_ViewOrbitCounterClockwise_32.png", Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDApp_Tip_ViewRotateCCW);
                return zRotateNeg10ViewRibbonCmd;
            }
            
        }
        /// <summary>
        /// Mirror of the +10 handler: the same RotateAboutZ call with the step negated to -10.
        /// </summary>
        public static void ZRotateNeg10ViewRibbonCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            Global.ActiveViewport.RotateAboutZ(-10, false);
        }
        #endregion
        #region HorizRotate10ViewRibbonCommand

        /// <summary>
        /// Uses the ViewRotateLeft label; its handler passes +10 to RotateHorizontal.
        /// </summary>
        public static RibbonCommand HorizRotate10ViewRibbonCmd
        {
            get
            {
                if (horizRotate10ViewRibbonCmd == null)
                    horizRotate10ViewRibbonCmd = new RibbonCommand("HorizRotate10ViewRibbonCmd", typeof(Ribbon), Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.ViewRotateLeft, "pack://application:,,,/Cyborg3D;component/Resources/S_ViewOrbitLeft_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_ViewOrbitLeft_24.png", Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDApp_Tip_ViewRotateLeft);
                return horizRotate10ViewRibbonCmd;
            }
           
        }
        /// <summary>
        /// Horizontal rotation by +10 on the active viewport; the Neg10 counterpart passes -10.
        /// </summary>
        public static void HorizRotate10ViewRibbonCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            Global.ActiveViewport.RotateHorizontal(10, false);
        }
        #endregion
        #region HorizRotateNeg10ViewRibbonCommand

        /// <summary>
        /// Uses the ViewRotateRight label, and its handler passes -10 to RotateHorizontal.
        /// </summary>
        public static RibbonCommand HorizRotateNeg10ViewRibbonCmd
        {
            get
            {
                if (horizRotateNeg10ViewRibbonCmd == null)
                    horizRotateNeg10ViewRibbonCmd = new RibbonCommand("HorizRotateNeg10ViewRibbonCmd", typeof(Ribbon), Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.ViewRotateRight, "pack://application:,,,/Cyborg3D;component/Resources/S_ViewOrbitRight_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_ViewOrbitRight_24.png", Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDApp_Tip_ViewRotateRight);
                return horizRotateNeg10ViewRibbonCmd;
            }
            
        }
        /// <summary>
        /// The same RotateHorizontal call as the +10 handler, with the step negated.
        /// </summary>
        public static void HorizRotateNeg10ViewRibbonCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            Global.ActiveViewport.RotateHorizontal(-10, false);
        }
        #endregion

        #region VertRotate10ViewRibbonCommand
        /// <summary>
        /// Uses the ViewRotateUp label; its handler passes +10 to RotateVertical.
        /// </summary>
        public static RibbonCommand VertRotate10ViewRibbonCmd
        {
            get
            {
                if (vertRotate10ViewRibbonCmd == null)
                    vertRotate10ViewRibbonCmd = new RibbonCommand("VertRotate10ViewRibbonCmd", typeof(Ribbon), Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.ViewRotateUp, "pack://application:,,,/Cyborg3D;component/Resources/S_ViewOrbitUp_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_ViewOrbitUp_24.png", Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDApp_Tip_ViewRotateUp);
                return vertRotate10ViewRibbonCmd;
            }
            
        }
        /// <summary>
        /// Vertical rotation by +10 on the active viewport.
        /// </summary>
        public static void VertRotate10ViewRibbonCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            Global.ActiveViewport.RotateVertical(10, false);
        }
        #endregion
        #region VertRotateNeg10ViewRibbonCommand
        /// <summary>
        /// Uses the ViewRotateDown label; its handler passes -10 to RotateVertical.
        /// </summary>
        public static RibbonCommand VertRotateNeg10ViewRibbonCmd
        {
            get
            {
                if (vertRotateNeg10ViewRibbonCmd == null)
                    vertRotateNeg10ViewRibbonCmd = new RibbonCommand("VertRotateNeg10ViewRibbonCmd",  typeof(Ribbon),Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.ViewRotateDown, "pack://application:,,,/Cyborg3D;component/Resources/S_ViewOrbitDown_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_ViewOrbitDown_24.png", Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDApp_Tip_ViewRotateDown);
                return vertRotateNeg10ViewRibbonCmd;
            }
            
        }
        /// <summary>
        /// The same RotateVertical call as the +10 handler, with the step negated.
        /// </summary>
        public static void VertRotateNeg10ViewRibbonCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            Global.ActiveViewport.RotateVertical(-10, false);
        }
        #endregion

        #region ZoomSelectedRibbonCommand
        /// <summary>
        /// Command for zooming to the selection; zoomSelectedRibbonCmd_Execute above calls Zoom
        /// with true as the first argument.
        /// </summary>
        public static RibbonCommand ZoomSelectedRibbonCmd
        {
            get
            {
                if (zoomSelectedRibbonCmd == null)
                    zoomSelectedRibbonCmd = new RibbonCommand("ZoomSelectedRibbonCmd", typeof(Ribbon), Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.ZoomSelected, "pack://application:,,,/Cyborg3D;component/Resources/S_ZoomSelected_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_ZoomSelected_24.png", Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDApp_Tip_ZoomSel);
                return zoomSelectedRibbonCmd;
            }
           
        }
        #endregion
        #region ViewToSelectedRibbonCommand
        /// <summary>
        /// Uses the UISubDApp_Tip_ZoomSel tooltip key, the same key the zoom-selected command uses,
        /// so editing that string changes both tooltips.
        /// </summary>
        public static RibbonCommand ViewToSelectedRibbonCmd
        {
            get
            {
                if (viewToSelectedRibbonCmd == null)
                    viewToSelectedRibbonCmd = new RibbonCommand("ViewToSelectedRibbonCmd", typeof(Ribbon),Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.ViewToSelected, "pack://application:,,,/Cyborg3D;component/Resources/S_ViewToSelected_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_ViewToSelected_24.png", Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDApp_Tip_ZoomSel);
                return viewToSelectedRibbonCmd;
            }
           
        }
        #endregion
    }
}

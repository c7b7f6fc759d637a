/*
 * ComponentCreation registers six SubD drawing and primitive command modes and turns volume
 * clipper and SubD container commands into top-level modes, while UIComponentCreation builds the
 * creation ribbon tab. CreateTab wires each Brep, SubD, sketch, plane and reverse engineering
 * button to a shared static command. It stores the tab in a static field, which
 * RefreshLicenseVisibility later reads to show or hide licence-dependent controls.
 * InitializeCommandBindings adds three groups of bindings and tags each group with its own
 * subsystem flags.
 */
using Teltazo.CommandModes;
using Teltazo.VPGATopLevelObjects;
using ActiproSoftware.UI.Avalonia.Controls.Bars;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using System;


namespace Teltazo.AvaloniaUI
{
    public class ComponentCreation : AbstractComponent
    {
        #region Public methods

        public ComponentCreation()
        {
            // Registration happens in the constructor, so each new ComponentCreation registers its
            // six modes.
            CreateCommandModes();

            UIComponents.Add(new UIComponentCreation());
        }
        //--------------------------------------

        public override AbstractTopLevelCommandMode CreateTLCommandMode(
            SolidsSharp.Core.GraphNode cmd)
        {
            //Check the command first
            CreateVolumeClipperCmd tlCmd = cmd as CreateVolumeClipperCmd;

            // The volume clipper command is checked first through an as-cast, and its mode is
            // built from the command and true.
            if (tlCmd != null)
            {
                return new VolumeClipperCommandMode(tlCmd, true);
            }

            if (cmd is SubDContainerCmd)
            {
                // ResultingGraphicObject is cast with as, so sdObj is null when the result is not
                // a VPGASubDObject, and that null goes on to the distributor and the edit object.
                VPGASubDObject sdObj = (cmd as SubDContainerCmd).ResultingGraphicObject as VPGASubDObject;

                VPGACommandModeDistributor distrib =
                    new VPGACommandModeDistributor(sdObj);

                // Besides returning the distributor, this makes sdObj the edit object of the open
                // context's container, so the call changes shared global state.
                Global.OpenContext.GraphicObjContainer.EditObject = sdObj;

                return distrib;
            }

            // Any other command gets no mode.
            return null;
        }//##### end CreateTLCommandMode
        //-------------------------------------

        public void CreateCommandModes()
        {
            // Six modes are registered: one for each SubD primitive shape plus the poly-edge
            // drawing mode.
            RegisterCommandMode(new VPGASubDRectanglePrimitiveCmdMode());
            RegisterCommandMode(new VPGASubDBoxPrimitiveCmdMode());
            RegisterCommandMode(new VPGASubDCylinderPrimitiveCmdMode());
            RegisterCommandMode(new VPGASubDTorusPrimitiveCmdMode());
            RegisterCommandMode(new VPGASubDConePrimitiveCmdMode());
            RegisterCommandMode(new VPGADrawPolyEdgesCmdMode());
        }//##### end CreateCommandModes

        #endregion Public methods

    }//***** end ComponentCreation class

    public class UIComponentCreation : AbstractUIComponent
    {
        ////----------- Fields ---------------
        public static WPFTabObjectCreation CreationTab;

        #region Public methods

        public UIComponentCreation()
        {
        }//##### end UIComponentCreation constructor

        // ------------------------------------
        
        // this method is used to initialize common properties
        // of button event with command.
        private void InitButton(
            BarButton button,
            UiCommand command,
            VariantSize varSize)
        {
            // Each button set up here is enabled, with its screen tip header, description and
            // footer taken from the command; large buttons also get an empty label.
            button.IsEnabled = true;
            button.VariantSize = varSize;
            button.ScreenTipDescription = command.ScreenTipDescription;
            button.ScreenTipHeader = command.ScreenTipHeader;
            button.ScreenTipFooter = command.ScreenTipFooter;

            if (varSize == VariantSize.Large)
                button.Label = "";

        }//##### end InitButton
        //-----------------------------

        //-------------------------------------
        //------------------------------
        
         void contextMenu_subdLevelSpinner_SourceUpdated(object sender, EventArgs e)
        {
          // Every update from the spinner repaints all views.
          Global.RepaintAllViews();
        }//##### end contextMenu_subdLevelSpinner_SourceUpdated
        //------------------------------

        public override BarMenuFlyout LoadContextMenu(object obj)
        {
            // No context menu is returned for any object.
            return null;
        }//##### end LoadContextMenu
        //-----------------------------------

        public override RibbonTabItem CreateTab()
        {
            //********************
            // The wpf user interface is loaded.
            CreationTab = new WPFTabObjectCreation();

            //Creation Bindings
            {
                // The Brep solid and sketch-based feature buttons all take their commands from
                // UIBrepModelingCommands.
                CreationTab.BrepBoxButton.Command = UIBrepModelingCommands.CreateBoxCommand;
                CreationTab.BrepCylinderButton.Command = UIBrepModelingCommands.CreateCylinderCommand;
                CreationTab.BrepConeButton.Command = UIBrepModelingCommands.CreateConeCommand;
                CreationTab.BrepSphereButton.Command = UIBrepModelingCommands.CreateSphereCommand;
                CreationTab.BrepTorusButton.Command = UIBrepModelingCommands.CreateTorusCommand;
                CreationTab.BrepExtrudeButton.Command = UIBrepModelingCommands.ExtrudeSketchCommand;
                CreationTab.BrepRevolveButton.Command = UIBrepModelingCommands.RevolveSketchCommand;
                CreationTab.BrepLoftButton.Command = UIBrepModelingCommands.LoftCurvesCommand;
                CreationTab.BrepExtrudeCutButton.Command = UIBrepModelingCommands.ExtrudeCutCommand;

                // The remaining buttons mix command sources: SubD primitives, primitive tools,
                // sketching, part history and reverse engineering.
                CreationTab.BoxButton.Command = UISubDPrimitiveCommands.SubDBoxCommand;
                CreationTab.RectangleButton.Command = UISubDPrimitiveCommands.SubDRectangleCommand;
                CreationTab.CylinderButton.Command = UISubDPrimitiveCommands.SubDCylinderCommand;
                CreationTab.TorusButton.Command = UISubDPrimitiveCommands.SubDTorusCommand;
                CreationTab.ConeButton.Command = UISubDPrimitiveCommands.SubDConeCommand;
                CreationTab.NewDrawSubDButton.Command = UISubDPrimitiveCommands.NewDrawSubDCommand;
                CreationTab.CreateImagePlaneButton.Command = UIPrimitiveCommands.CreateImagePlanesCommand;
                CreationTab.CreateConstructionPlaneButton.Command = UIBrepModelingCommands.CreateConstructionPlaneCommand;
                CreationTab.NewSketchButton.Command = UISketchingCommands.NewSketchCommand;
                CreationTab.ExtractBrepCurvesButton.Command = UIPrimitiveCommands.ExtractBrepCurvesCommand;
                CreationTab.CreateNewPartButton.Command = UIPartHistoryCommands.CreateNewPartCommand;
                CreationTab.VolumeClippersButton.Command = UIPrimitiveCommands.VolumeClippersCommand;

                CreationTab.CreateConstructionLineButton.Command = UIBrepModelingCommands.CreateConstructionLineCommand;                        

                //RE
                CreationTab.NewSubDUsingReferenceButton.Command = UIREPrimitiveCommands.NewSubDUsingReferenceCommand;
                CreationTab.AddRefMeshToSubDButton.Command = UIREPrimitiveCommands.AddRefMeshToSubDCommand;
                CreationTab.DetachRefMeshFromSubDButton.Command = UIREPrimitiveCommands.DetachRefMeshFromSubDCommand;

                // Runs after the reverse engineering buttons are wired, when CreationTab already
                // points to the new tab.
                UIComponentRevEng.RefreshLicenseVisibility();
            }

            return CreationTab;
        }//##### end CreateTab
        //-------------------------

        // Applies the licence-dependent visibility of the reverse engineering
        // group and the loft button.
        internal static void RefreshLicenseVisibility(bool reverseEngineeringVisible)
        {
            // Before CreateTab has assigned CreationTab there is nothing to update, so the call
            // returns without effect.
            if (CreationTab == null)
            {
                return;
            }

            CreationTab.RevEngCreation.IsVisible = reverseEngineeringVisible;

            // A missing PlatformSettings counts as not licensed, so in that case the loft button
            // stays visible.
            bool productLicensed = Global.PlatformSettings != null &&
                Global.PlatformSettings.IsProductLicensed(PlatformSettings.StandaloneProductBitFlags.SubDOnly);
            // The loft button shows only when the SubDOnly product flag is not licensed. For
            // example, with reverseEngineeringVisible false and SubDOnly licensed, both the
            // reverse engineering group and the loft button are hidden.
            CreationTab.BrepLoftButton.IsVisible = !productLicensed;
        }//##### end RefreshLicenseVisibility

        public override void SetEditingObject(object editObject)
        {
        }//##### end SetEditingObject
        //------------------------

        public override void InitializeCommandBindings(
           CommandBindingCollection commandBindings,
           bool initWPFUI)
        {
           // Each group below starts from a fresh count, so every RegisterAddedBindings call is
           // given the position where its own step's bindings begin. For example, with 20 bindings
           // beforehand, the volume clipper binding lands at position 20 and the next snapshot is
           // 21.
           int initCnt = commandBindings.Count;

              // The volume clipper binding pairs the command with its open handler and its
              // can-execute check, and is tagged with Creation only.
              commandBindings.Add(new CommandBinding(
               UIPrimitiveCommands.VolumeClippersCommand,
               UIPrimitiveCommands.OpenVolumeClippers,
               UIPrimitiveCommands.CanExecuteVolumeClippers));

           CommandSubsystemCatalog.RegisterAddedBindings(
               commandBindings,
               initCnt,
               CommandSubsystem.Creation);

           initCnt = commandBindings.Count;
           // SubD primitive bindings are tagged Creation and SubD, the same flags the conversion
           // component uses for this helper.
           UISubDPrimitiveCommands.InitializeCommandBindings(commandBindings);
           CommandSubsystemCatalog.RegisterAddedBindings(
               commandBindings,
               initCnt,
               CommandSubsystem.Creation | CommandSubsystem.SubD);

           initCnt = commandBindings.Count;
           // Reverse engineering bindings get Creation together with SubDReverseEngineering
           // instead of SubD.
           UIREPrimitiveCommands.InitializeCommandBindings(commandBindings);
           CommandSubsystemCatalog.RegisterAddedBindings(
               commandBindings,
               initCnt,
               CommandSubsystem.Creation | CommandSubsystem.SubDReverseEngineering);

        }//##### end InitializeCommandBindings

        #endregion Public methods

     }//***** end UIComponentCreation class

}//***** end namespace Teltazo.AvaloniaUI

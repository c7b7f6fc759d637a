/*
 * ComponentConversion registers no command modes and returns no top-level mode, so its work is
 * adding UIComponentConversion. That UI class builds the conversion ribbon tab, wiring its SubD,
 * mesh and Brep conversion buttons to shared static commands. It also registers the SubD primitive
 * command bindings under the Creation and SubD subsystems. The tab instance is kept in a static
 * field, so static code can reach it once CreateTab has run, and each later call replaces it.
 */
using Teltazo.CommandModes;
using Teltazo.VPGATopLevelObjects;
using ActiproSoftware.UI.Avalonia.Controls.Bars;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using System;

namespace Teltazo.AvaloniaUI
{
    public class ComponentConversion : AbstractComponent
    {
        #region Public methods

        public ComponentConversion()
        {
            CreateCommandModes();

            UIComponents.Add(new UIComponentConversion());
        }
        //--------------------------------------

        public override AbstractTopLevelCommandMode CreateTLCommandMode(
            SolidsSharp.Core.GraphNode cmd)
        {
            return null;
        }//##### end CreateTLCommandMode
        //-------------------------------------

        public void CreateCommandModes()
        {
          
        }//##### end CreateCommandModes

        #endregion Public methods

    }//***** end ComponentConversion class

    public class UIComponentConversion : AbstractUIComponent
    {
        ////----------- Fields ---------------
        public static WPFTabObjectConversion ConversionTab;

        #region Public methods

        public UIComponentConversion()
        {
        }//##### end UIComponentConversion constructor

        // ------------------------------------
        
        // this method is used to initialize common properties
        // of button event with command.
        private void InitButton(
            BarButton button,
            UiCommand command,
            VariantSize varSize)
        {
            // Every button set up here is enabled and takes its screen tip header, description and
            // footer from the command.
            button.IsEnabled = true;
            button.VariantSize = varSize;
            button.ScreenTipDescription = command.ScreenTipDescription;
            button.ScreenTipHeader = command.ScreenTipHeader;
            button.ScreenTipFooter = command.ScreenTipFooter;

            // Large buttons get an empty label, while other sizes keep whatever label they had.
            if (varSize == VariantSize.Large)
                button.Label = "";

        }//##### end InitButton
        //-----------------------------

        //-------------------------------------
        //------------------------------
        
         void contextMenu_subdLevelSpinner_SourceUpdated(object sender, EventArgs e)
        {
          // Every update from the spinner repaints all views, whatever changed.
          Global.RepaintAllViews();
        }//##### end contextMenu_subdLevelSpinner_SourceUpdated
        //------------------------------

        public override BarMenuFlyout LoadContextMenu(object obj)
        {
            // No context menu is offered for any object.
            return null;
        }//##### end LoadContextMenu
        //-----------------------------------

        public override RibbonTabItem CreateTab()
        {
            //********************
            // The wpf user interface is loaded.
            ConversionTab = new WPFTabObjectConversion();

            //Creation Bindings
            {
                    ConversionTab.SubDToMeshButton.Command = UIObjectLevelCommands.SubDToMeshCommand;
                    ConversionTab.MeshToSubDButton.Command = UIObjectLevelCommands.MeshToSubDCommand;

            }

              // The Brep conversion buttons take their commands from UIBrepModelingCommands rather
              // than the object-level set used above.
              ConversionTab.BrepToMeshButton.Command = UIBrepModelingCommands.BrepToMeshCommand;
              ConversionTab.BrepToSubDButton.Command = UIBrepModelingCommands.BrepToSubDCommand;

            return ConversionTab;
        }//##### end CreateTab
        //-------------------------

        public override void SetEditingObject(object editObject)
        {
        }//##### end SetEditingObject
        //------------------------

        public override void InitializeCommandBindings(
           CommandBindingCollection commandBindings,
           bool initWPFUI)
        {
      
           // The count from before the helper runs is passed to RegisterAddedBindings to mark
           // where the SubD primitive bindings begin. For example, with 12 bindings beforehand and
           // 5 added, it receives 12 and the new ones occupy positions 12 to 16.
           int finalCntC = commandBindings.Count;
           UISubDPrimitiveCommands.InitializeCommandBindings(commandBindings);
           CommandSubsystemCatalog.RegisterAddedBindings(
               commandBindings,
               finalCntC,
               CommandSubsystem.Creation | CommandSubsystem.SubD);
        }//##### end InitializeCommandBindings

        #endregion Public methods

     }//***** end UIComponentConversion class

}//***** end namespace Teltazo.AvaloniaUI

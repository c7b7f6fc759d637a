/*
 * Supplies the ribbon side of SubD creation. CreateTab builds the SubD creation tab, keeps it in a
 * static field and wires each button to a primitive command. InitializeComponent registers those
 * commands' bindings and, only when a WPF UI is requested, maps each primitive creation command
 * type to its WPF group. This component offers no context menu and ignores the editing object.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Data;
using System.Windows.Controls;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.VPGATopLevelObjects;
using Teltazo.WPFCommon;
using Teltazo.WPFSubD;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGASubObjectCommands.GlobalFramework;
using Teltazo.VPGASubObjectCommands;

using ActiproSoftware.Windows.Controls.Ribbon.Controls;
using ActiproSoftware.Windows.Controls.Ribbon.Controls.Primitives;

namespace Teltazo.WPFTopLevel
{
    public class UIComponentSubDCreation : AbstractUIComponent
    {
        public UIComponentSubDCreation()
        {
        }

        /// <summary>
        /// Static and set on every CreateTab call, so it holds the most recent tab and stays null
        /// until a tab is created.
        /// </summary>
        public static WPFTabSubDCreation SubDCreTab;

        /// <summary>
        /// If the dock site is not a DockSite, the `as` cast leaves CommandTarget null.
        /// </summary>
        private void InitButton(ActiproSoftware.Windows.Controls.Ribbon.Controls.Button button, ActiproSoftware.Windows.Controls.Ribbon.Input.RibbonCommand command, VariantSize varSize)
        {
            button.IsEnabled = true;
            button.VariantSize = varSize;
            button.CommandTarget = UICallback.GetDockSite() as ActiproSoftware.Windows.Controls.Docking.DockSite;
            button.ToolTip = command.ScreenTipDescription;
            button.ScreenTipHeader = command.ScreenTipHeader;
            button.ScreenTipFooter = command.ScreenTipFooter;
            // Small buttons clear their label and use a 24x24 image, so only the icon shows; other
            // sizes keep their label.
            if (varSize == VariantSize.Small)
            {
                button.Label = "";
                button.ImageSourceSmallSize = new Size(24, 24);
            }
        }

        /// <summary>
        /// Repaints every view once a binding pushes the spinner's value back to its source, so the
        /// new level shows at once.
        /// </summary>
        private void contextMenu_subdLevelSpinner_SourceUpdated(object sender, DataTransferEventArgs e)
        {
            Global.RepaintAllViews();
        }

        /// <summary>
        /// Returns null for any object, so no context menu comes from this component.
        /// </summary>
        public override ActiproSoftware.Windows.Controls.Ribbon.Controls.ContextMenu LoadContextMenu(object obj)
        {
            return null;
        }

        public override ActiproSoftware.Windows.Controls.Ribbon.Controls.Tab CreateTab()
        {
            // Stores the new tab in the static field before its buttons are wired, then returns
            // that same instance.
            SubDCreTab = new WPFTabSubDCreation();

            SubDCreTab.BoxButton.Command = UISubDPrimitiveCommands.SubDBoxCommand;
            SubDCreTab.BoxOnButton.Command = UISubDPrimitiveCommands.SubDBoxOnCommand;
            SubDCreTab.BoxAroundButton.Command = UISubDPrimitiveCommands.SubDBoxAroundCommand;

            SubDCreTab.RectangleButton.Command = UISubDPrimitiveCommands.SubDRectangleCommand;

            SubDCreTab.CylinderButton.Command = UISubDPrimitiveCommands.SubDCylinderCommand;

            SubDCreTab.TorusButton.Command = UISubDPrimitiveCommands.SubDTorusCommand;

            SubDCreTab.ConeButton.Command = UISubDPrimitiveCommands.SubDConeCommand;

            SubDCreTab.NewDrawSubDButton.Command = UISubDPrimitiveCommands.NewDrawSubDCommand;

            return SubDCreTab;
        }

        public override void SetEditingObject(object editObject)
        {
        }

        /// <summary>
        /// Bindings are registered before the early return, so the commands are bound even without
        /// a WPF UI; the command-type-to-group map is filled only when the UI is built.
        /// </summary>
        public override void InitializeComponent(CommandBindingCollection commandBindings, bool initWPFUI)
        {
            UISubDPrimitiveCommands.InitializeComponent(commandBindings);

            if (!initWPFUI)
                return;

            WpfGroup boxGrp = new WpfCreateBoxGroup();
            WpfGroup rectGrp = new WpfCreateRectangleGroup();
            WpfGroup coneGrp = new WpfCreateConeGroup();
            WpfGroup cylinderGrp = new WpfCreateCylinderGroup();
            WpfGroup torusGrp = new WpfCreateTorusGroup();

            CommandTypeToWpfGroupMap.Add(typeof(CreateBoxCmd), boxGrp);
            CommandTypeToWpfGroupMap.Add(typeof(CreateRectangleCmd), rectGrp);
            CommandTypeToWpfGroupMap.Add(typeof(CreateConeCmd), coneGrp);
            CommandTypeToWpfGroupMap.Add(typeof(CreateCylinderCmd), cylinderGrp);
            CommandTypeToWpfGroupMap.Add(typeof(CreateTorusCmd), torusGrp);
        }
    }
}

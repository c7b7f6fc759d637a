/*
 * Saves or resets the parameters of the AbstractTopLevelCommandMode in the DataContext through
 * GlobalFramework, and repaints all views after a reset; one handler drops a button's context menu
 * below that button.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Markup;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.WPFCommon
{
    public partial class AbstractTopDialogBar : System.Windows.Controls.UserControl
    {
        public AbstractTopDialogBar()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Writes the default table both before and after the command stores its own parameters as
        /// defaults.
        /// </summary>
        private void Save_Defaults_Button(object sender, RoutedEventArgs e)
        {
            AbstractTopLevelCommandMode cmd = DataContext as AbstractTopLevelCommandMode;

            GlobalFramework.SaveAllParametersInDefaultTable(cmd);
            cmd.SaveParametersAsDefault();
            GlobalFramework.SaveAllParametersInDefaultTable(cmd);
        }

        /// <summary>
        /// Anchors the clicked button's context menu under the button and opens it.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            (sender as System.Windows.Controls.Button).ContextMenu.IsEnabled = true;
            (sender as System.Windows.Controls.Button).ContextMenu.PlacementTarget = sender as System.Windows.Controls.Button;
            (sender as System.Windows.Controls.Button).ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            (sender as System.Windows.Controls.Button).ContextMenu.IsOpen = true;
        }

        private void Reset_Defaults_Button(object sender, RoutedEventArgs e)
        {
            AbstractTopLevelCommandMode cmd = DataContext as AbstractTopLevelCommandMode;
            GlobalFramework.ResetParameters(cmd);
            Teltazo.VPGATopLevelObjects.Global.RepaintAllViews();
        }

        /// <summary>
        /// Does the same reset as Reset_Defaults_Button, and also removes all command dialog
        /// defaults through the UI callback before repainting.
        /// </summary>
        private void Reset_All_Defaults_Button(object sender, RoutedEventArgs e)
        {
            AbstractTopLevelCommandMode cmd = DataContext as AbstractTopLevelCommandMode;
            GlobalFramework.ResetParameters(cmd);
            GlobalFramework.UICallback.RemoveAllCommandDialogDefaults();
            Teltazo.VPGATopLevelObjects.Global.RepaintAllViews();

        }
    }
}

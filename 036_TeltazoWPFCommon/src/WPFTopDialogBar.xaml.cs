using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGASubObjectCommands;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Teltazo.VPGAGraphManager;

namespace Teltazo.WPFCommon
{
    /// <summary>
    /// Interaction logic for WpfTopDialogBar.xaml
    /// </summary>
    public partial class WpfTopDialogBar : UserControl
    {
        public WpfTopDialogBar()
        {
            InitializeComponent();
        }
        public void Accept_Click(object sender, RoutedEventArgs e)
        {
            Global.CommandModeController.PopCommandMode(false, false);
            // Repaint after leaving command mode so every view shows the accepted result.
            Global.RepaintAllViews();
        }

        public virtual void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Differs from Accept only in the second argument passed to PopCommandMode.
            Global.CommandModeController.PopCommandMode(false, true);
            if (Global.CurrentEditingObject != null)
            {
                // Only the cancel path discards redo history, and only when an object is being
                // edited, so a cancelled command cannot be redone afterwards.
                Global.CurrentEditingObject.AbsExecutive.CommandStack.RemoveAllRedoCommands();
            }
            Global.RepaintAllViews();
        }

        /// <summary>
        /// Save and cache all the parameters of the current edited command, 
        /// as well as the predecessor commands from the current edited object, 
        /// in the "default table".
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Save_Defaults_Button(object sender, RoutedEventArgs e)
        {
            // The bar's DataContext is taken as the command being edited. The 'as' cast yields
            // null for any other DataContext.
            GlobalFramework.SaveAllParametersInDefaultTable(DataContext as InteractiveCommand);
        }

        /// <summary>
        /// Need to display the popup context menu because our current version
        /// of Actipro 15.3.1 does not support context menus hooked up to
        /// ribbon buttons.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            (sender as Button).ContextMenu.IsEnabled = true;
            (sender as Button).ContextMenu.PlacementTarget = sender as Button;
            (sender as Button).ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            (sender as Button).ContextMenu.IsOpen = true;
        }

        /// <summary>
        /// Make the parameters of the current edited command as well as
        /// its predecessors the original "factory" default values.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Reset_Defaults_Button(object sender, RoutedEventArgs e)
        {
            InteractiveCommand command = DataContext as InteractiveCommand;
            GlobalFramework.ResetParameters(command);
            // Invalidation runs after the parameters are reset and before the command updates, so
            // the update works from the reset values.
            if (Global.CurrentEditingObject != null)
                Global.CurrentEditingObject.Invalidate((ValidationTypes)524255);
            command.Update();
            Global.RepaintAllViews();
        }

        /// <summary>
        /// Same as Reset_Defaults_Button, but in addition, empties out
        /// the "cached" defaults stored in the global "default table" so that 
        /// the next time the user uses the command they will see 
        /// the factory-reset original default values.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Reset_All_Defaults_Button(object sender, RoutedEventArgs e)
        {
            InteractiveCommand command = DataContext as InteractiveCommand;
            GlobalFramework.ResetParameters(command);
            // Runs after this command is reset, and also clears the stored defaults of every
            // command dialog.
            GlobalFramework.UICallback.RemoveAllCommandDialogDefaults();
            if (Global.CurrentEditingObject != null)
                Global.CurrentEditingObject.Invalidate((ValidationTypes)524255);
            command.Update();

            Global.RepaintAllViews();
        }
    }
}

/*
 * A base control for command-mode panels. Accept and Cancel both leave the current mode through
 * Global.CommandModeController and then call Global.RepaintAllViews. Subclasses may override these
 * handlers and the two defaults handlers, which are empty here.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;
using Avalonia.Rendering;
using Avalonia.Input.Raw;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Controls.Converters;
using Avalonia.Data;
using Teltazo.VPGATopLevelObjects;


namespace Teltazo.AvaloniaUI
{
    public class WpfGroup : UserControl
    {
        public WpfGroup()
        {

        }

        #region Accept_Click
        public virtual void Accept_Click(object sender, RoutedEventArgs e)
        {
            // Accept and Cancel differ here only in the second argument, false in this method and
            // true in Cancel_Click.
            Global.CommandModeController.PopCommandMode(false, false);
            Global.RepaintAllViews();
        }
        #endregion
        #region Cancel_Click
        public virtual void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Global.CommandModeController.PopCommandMode(false, true);
            if (Global.CurrentEditingObject != null)
            {
                // Only on cancel, and only when an object is being edited, are the redo commands
                // on that object's command stack removed.
                Global.CurrentEditingObject.AbsExecutive.CommandStack.RemoveAllRedoCommands();
            }
            Global.RepaintAllViews();
        }
        #endregion
        #region ResetDefaults_Click
        /// <summary>
        /// Empty in this class; it does nothing unless a subclass overrides it.
        /// </summary>
        public virtual void ResetDefaults_Click(object sender, RoutedEventArgs e)
        {
        }
        #endregion
        #region SetDefaults_Click
        public virtual void SetDefaults_Click(object sender, RoutedEventArgs e)
        {
        }
        #endregion
    }
}

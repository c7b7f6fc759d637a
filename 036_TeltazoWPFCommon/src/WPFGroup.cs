/*
 * Base user control for dialog panels. It paints itself with the platform's dialog background
 * color and supplies handlers for Accept, Cancel and default buttons. Accept and Cancel both pop
 * the current command mode from the global controller and then repaint all views; the two default
 * handlers do nothing here and are meant to be overridden.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using METopObjects = Teltazo.VPGATopLevelObjects;

namespace Teltazo.WPFCommon
{
    public class WpfGroup : UserControl
    {
        public WpfGroup()
        {
            // The setting is a color string parsed by BrushConverter, such as a color name or hex
            // value, and the global settings must exist when the control is built.
            Background = (Brush)new BrushConverter().ConvertFrom(METopObjects.Global.PlatformSettings.
                                                             BackgroundColorOfDialogs);
        }

        public virtual void Accept_Click(Object sender, RoutedEventArgs e)
        {
            METopObjects.Global.CommandModeController.PopCommandMode(false);
            METopObjects.Global.RepaintAllViews();
        }

        public virtual void Cancel_Click(Object sender, RoutedEventArgs e)
        {
            // Unlike Accept, this marks the function as canceled, and it then clears the redo
            // history of the current editing object's command stack.
            METopObjects.Global.CommandModeController.PopCommandMode(false, canceledFunction: true);

            if (METopObjects.Global.CurrentEditingObject != null)
            {
                METopObjects.Global.CurrentEditingObject.AbsExecutive.CommandStack.RemoveAllRedoCommands();
            }

	        // Views are repainted last, after both the mode and the command stack have changed.
	        METopObjects.Global.RepaintAllViews();
        }

        public virtual void ResetDefaults_Click(Object sender, RoutedEventArgs e)
        { }

        public virtual void SetDefaults_Click(Object sender, RoutedEventArgs e)
        { }

    }
}

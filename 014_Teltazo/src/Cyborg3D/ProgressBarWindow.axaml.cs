/*
 * Shows a window, owned by the main window, with a progress bar set halfway.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.Cyborg3D
{
    public partial class ProgressBarWindow : Teltazo.AvaloniaUI.ApplicationWindow
    {
        public ProgressBarWindow()
        {
            // The "as" cast leaves Owner null when the returned object is not a Window.
            this.Owner = GlobalCore.UICallback.GetMainWindow() as Window;
            // Must run before progressBar1 is used below.
            this.InitializeComponent();
            this.progressBar1.Value = 0.50;
        }
    }
}

/*
 * Reports a failed operation in a dialog. Callers use the static Show, which builds the window,
 * puts the error text and extra details into its controls, and opens it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Teltazo.AvaloniaUI;
using ActiproSoftware.UI.Avalonia.Controls;
using System.Collections.Concurrent;

namespace Teltazo.Cyborg3D
{
    public partial class ErrorWindow : ApplicationWindow
    {

        /// <summary>
        /// Private, so every instance comes from Show.
        /// </summary>
        private ErrorWindow(string error, string extraInfo)
        {
            InitializeComponent();
            label1.Content = "An operation has failed: " + error;
            ErrorMessage.Text = extraInfo;
        }

        public static void Show(string error, string extraInfo)
        {
            new ErrorWindow(error, extraInfo).ShowDialog();
        }

     

    }
}

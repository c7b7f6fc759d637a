using Avalonia.Interactivity;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.AvaloniaUI
{
    /// <summary>
    /// Clears the top-level history, the sub-object undo history and the autobackups, each as
    /// its box is ticked (all are ticked when it opens).
    /// </summary>
    public partial class WpfClearHistoryWindow : ApplicationWindow
    {
        public WpfClearHistoryWindow()
        {
            InitializeComponent();

            Left = GlobalCore.UICallback.NewWindowLeft();
            Top = GlobalCore.UICallback.NewWindowTop();

            // Start with all checkboxes checked.
            ClearSubObjectCheck.IsChecked = true;
            ClearTopLevelCheck.IsChecked = true;
            ClearAutobackCheck.IsChecked = true;
        }

        void OK_Click(object? sender, RoutedEventArgs e)
        {
            if (ClearTopLevelCheck.IsChecked == true)
            {
                foreach (PartHistoryContainer part in Global.OpenContext.GraphicObjContainer.GetChildrenRecursive<PartHistoryContainer>())
                {
                    foreach (AbstractTopLevelCommand cmd in part.GetOrderedCommands())
                    {
                        // Parts and their rollback markers frame the history, and a Sub-D lives in
                        // its container (its edit starts there); they are no steps of it.
                        if (cmd.IsDisposed || cmd is PartHistoryContainer || cmd is RollbackCommand || cmd is SubDContainerCmd)
                            continue;

                        // The command's results move up into its part, which draws them, so the
                        // objects stay when the command goes.
                        foreach (AbsGeometricObject result in cmd.GetResultingGeometryObjects())
                        {
                            cmd.RemoveChild(result);
                            part.InsertChildBefore(result, cmd);
                        }
                        cmd.Dispose();
                    }
                }
            }

            if (ClearSubObjectCheck.IsChecked == true)
            {
                foreach (AbsGeometricObject absobj in Global.OpenContext.GraphicObjContainer.GetChildrenRecursive<AbsGeometricObject>())
                {
                    // Discard all subobject history.
                    absobj.AbsExecutive?.CommandStack?.Clear(true);
                }
            }

            if (ClearAutobackCheck.IsChecked == true)
            {
                // Called directly instead of going through the command interface to be
                // independent of the button being pressed.
                GlobalCore.UICallback.AutobackClearAll();
            }

            // Refresh only after all removals, so the viewer doesn't show disposed commands or
            // objects.
            GlobalCore.UICallback.RefreshObjectViewer();

            Global.RepaintAllViews();

            Close();
        }

        private void OnClosing(object? sender, Avalonia.Controls.WindowClosingEventArgs e)
        {
            Global.RepaintAllViews();
        }

        void Cancel_Click(object? sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}

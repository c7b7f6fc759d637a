using Teltazo.VPGASubObjectCommands.GlobalFramework;
using Teltazo.VPGATopLevelObjects;
using System.Windows;

namespace Teltazo.WPFTopLevel
{
    /// <summary>
    /// Interaction logic for WPFClearHistoryWindow.xaml
    /// </summary>
    public partial class WpfClearHistoryWindow : Window
    {
        /// <summary>
		/// Initializes a new instance of the <see cref="WpfClearHistoryWindow"/> class.
		/// </summary>
        public WpfClearHistoryWindow()
        {
            InitializeComponent();

            Left = UICallback.NewWindowLeft();
            Top = UICallback.NewWindowTop();

            // Start with all checkboxes checked.
            ClearSubObjectCheck.IsChecked = true;
            ClearTopLevelCheck.IsChecked = true;
            ClearAutobackCheck.IsChecked = true;
        }

        void OK_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is set in the constructor and the boxes are not three-state, so Value
            // never sees null.
            if (ClearTopLevelCheck.IsChecked.Value)
            {
                var hist = Global.OpenContext.HistoryContainer;
                var commands = hist.GetAllCommands();

                foreach (AbstractTopLevelCommand cmd in commands)
                {
                    // Disconnect the inputs and outputs so the highlighting and enabling state
                    // of the remaining commands is updated. 
                    foreach (GraphicObject outobj in cmd.GetOutputGraphicObjects())
                    {
                        // Suppressed objects stay connected here. They are disposed only when
                        // sub-object clearing is also checked.
                        if (!outobj.IsSuppressed)
                            cmd.RemoveOutput(outobj);
                    }

                    foreach (GraphicObject inobj in cmd.GetInputGraphicObjects())
                    {
                        if (!inobj.IsSuppressed)
                            cmd.RemoveInput(inobj);
                    }
                }

                // The command list is disposable and is released before the history is read again.
                commands.Dispose();

                // Make sure we actually get all the commands we need to delete.
                commands = hist.GetAllCommands();

                // Each pass re-reads the history, because disposing a command changes what
                // GetAllCommands returns. The loop ends only when disposing a command removes it
                // from the history container.
                while (commands.Size > 0)
                {
                    commands[0].Dispose();
                    commands.Dispose();
                    commands = hist.GetAllCommands();
                }
            }

            if (ClearSubObjectCheck.IsChecked.Value)
            {
                // Use GetAllObjects to find only the objects on the top level.
                foreach (GraphicObject gro in Global.OpenContext.GraphicObjContainer.GetAllObjects())
                {
                    // Suppressed objects are disposed even when top-level history is kept.
                    if (gro.IsSuppressed)
                    {
                        // Delete suppressed objects, like previous top level inputs.

                        gro.Dispose();
                    }
                    else
                    {
                        var absobj = gro as AbstractGeomObject;

                        if (absobj != null &&
                            absobj.AbsExecutive != null &&
                            absobj.AbsExecutive.CommandStack != null)
                        {
                            // Discard all subobject history. 
                            absobj.AbsExecutive.CommandStack.Clear(true);
                        }
                    }
                }
            }

            if (ClearAutobackCheck.IsChecked.Value)
            {
                // Called directly instead of going throught the command interface to be
                // independent of the button being pressed. 
                UICallback.AutobackClearAll();
            }

            // Refresh only after all removals, so the viewers don't show disposed commands or
            // objects.
            UICallback.RefreshObjectAndHistoryViewer();

            Global.RepaintAllViews();

            Close();
        }

        private void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Repaints on every close, including Cancel, so OK repaints twice.
            Global.RepaintAllViews();
        }

        void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}

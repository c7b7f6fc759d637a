/*
 * WPF dialog that sets how the transform gizmo is locked (dynamic, static or temporary) and
 * whether the origin is shown, writing each choice into the selection command mode from Global.
 * Each handler changes that mode, re-snaps the gizmo placement and then repaints all views so the
 * change appears at once. The constructor applies the platform's dialog background colour, binds
 * the window to the selection mode and positions it; closing the window clears the framework's
 * reference to it.
 */
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGATopLevelObjects;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;


namespace Teltazo.WPFTopLevel
{
    /// <summary>
    /// Interaction logic for WPFAdvancedTriadWindow.xaml
    /// </summary>
    public partial class WpfAdvancedTriadWindow
    {
        public WpfAdvancedTriadWindow()
        {
            var converter = new System.Windows.Media.BrushConverter();
            Background = (Brush)converter.ConvertFrom(Global.PlatformSettings.BackgroundColorOfDialogs);

            // The data context is assigned before InitializeComponent, so XAML bindings resolve
            // against the selection mode as soon as they are created.
            DataContext = SelectionMode;           
            InitializeComponent();
            Left = GlobalFramework.UICallback.NewWindowLeft();
            Top = GlobalFramework.UICallback.NewWindowTop();
        }

        /// <summary>
        /// Fetched again from Global on every access rather than stored in a field.
        /// </summary>
        private VPGASubObjectSelectionCmdMode SelectionMode => Global.GetSelectionCmdMode();

        private void OnRadioChecked(object sender, System.Windows.RoutedEventArgs e)
        {
            // The origin is shown only when the checked radio button is named "tempRadio"; any
            // other name hides it.
            SelectionMode.SetOriginVisibility(((System.Windows.Controls.RadioButton)sender).Name == "tempRadio");
            SelectionMode.SnapGizmoPlacementToSelection(false, false);
            Global.RepaintAllViews();


        }

        private void OnDynamicRadioChecked(object sender, System.Windows.RoutedEventArgs e)
        {
            SelectionMode.SetOriginVisibility(false);
            SelectionMode.LockToggle = GizmoLockToggle.kDynamic;
            SelectionMode.SnapGizmoPlacementToSelection(false, false);
            Global.RepaintAllViews();
        }

        private void OnStaticRadioChecked(object sender, System.Windows.RoutedEventArgs e)
        {
            SelectionMode.SetOriginVisibility(false);
            SelectionMode.LockToggle = GizmoLockToggle.kStatic;
            SelectionMode.SnapGizmoPlacementToSelection(false, false);
            Global.RepaintAllViews();            
        }

        private void OnTempRadioChecked(object sender, System.Windows.RoutedEventArgs e)
        {
            SelectionMode.SetOriginVisibility(true);
            SelectionMode.LockToggle = GizmoLockToggle.kTemporary;
            // Temporary mode first moves the gizmo to the stored lock position, and only then
            // snaps it.
            SelectionMode.XFormGizmo.LocalPlacement = SelectionMode.GizmoLockPosition;
            SelectionMode.SnapGizmoPlacementToSelection(false, false);
            Global.RepaintAllViews();    
        }

        private void OnUpdateButtonClick(object sender, RoutedEventArgs e)
        {
            SelectionMode.SetOriginVisibility(false);
            // ButtonFlag is true only while the two snap calls run, then is reset to false.
            SelectionMode.ButtonFlag = true;
            SelectionMode.SnapStaticGizmoToSelection();
            SelectionMode.SnapGizmoPlacementToSelection(false, false);
            SelectionMode.ButtonFlag = false;
            Global.RepaintAllViews();
        }
             
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Releases the framework's reference to this window as it closes.
            GlobalFramework.UICallback.AdvancedTriadWindow = null;
        }
    }
}

/*
 * Lets the user view and change the default display colors for sketch constraints, edges,
 * vertices, meshes, Brep and SubD objects, with each color shown as a Border's background. The
 * constructor places the window through UICallback and fills each swatch from the shared
 * Global.PlatformSettings. Each picker handler then updates its swatch and the matching property
 * on that shared object. Button_Click swaps in a newly constructed settings object and repaints
 * all views, while the other two handlers open the UI customization window and the license dialog.
 */
using ActiproSoftware.Windows.Controls.Ribbon.Controls;
using Teltazo.LicenseInterfaceCyborg;
using Teltazo.VPGASubObjectCommands.GlobalFramework;
using Teltazo.VPGATopLevelObjects;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Controls.Primitives;

namespace Teltazo.WPFTopLevel
{
    /// <summary>
    /// Interaction logic for WpfApplicationSettingsWindow.xaml
    /// </summary>
    public partial class WpfApplicationSettingsWindow : Window
    {
        public WpfApplicationSettingsWindow()
        {
            InitializeComponent();
            // Left and Top come from UICallback, not from WPF startup placement, so this window
            // opens where UICallback places new windows.
            Left = UICallback.NewWindowLeft();
            Top = UICallback.NewWindowTop();
            InitBackgroundColor(SketchConstraintColorBorder, Global.PlatformSettings.SketchConstraintDefaultColor);
            InitBackgroundColor(SketchLineColorBorder, Global.PlatformSettings.SketchEdgeDefaultColor);
            InitBackgroundColor(SketchVertColorBorder, Global.PlatformSettings.SketchVertexDefaultColor);
            InitBackgroundColor(MeshColorBorder, Global.PlatformSettings.MeshDefaultColor);
            InitBackgroundColor(BrepColorBorder, Global.PlatformSettings.BrepDefaultColor);
            InitBackgroundColor(SubDColorBorder, Global.PlatformSettings.SubDDefaultColor);
        }

        private void InitBackgroundColor(Border b, IwColor c)
        {
            // Copies the setting once, converted by ToSystemMedia, into a new brush.
            b.Background = new SolidColorBrush(c.ToSystemMedia());
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Clears the UI layout before the settings object is replaced.
            UICallback.CleanUILayout();
            Global.PlatformSettings = new PlatformSettings();
            // DataContext is reassigned so the window's bindings target the new object and not the
            // discarded one.
            DataContext = Global.PlatformSettings;
            // The self-assignment runs the ApplicationColorTheme setter on the new object with its
            // own value.
            Global.PlatformSettings.ApplicationColorTheme = Global.PlatformSettings.ApplicationColorTheme;
            // Repaints so every view redraws with the replaced settings.
            Global.RepaintAllViews();
        }

        private void CustomizeUI_Click(object sender, RoutedEventArgs e)
        {
            // Owner ties the customize window to this one, and because Show is modeless, both
            // windows stay usable.
            CustomizeUIWindow frmCust = new CustomizeUIWindow
            {
                Owner = this
            };
            frmCust.Show();
        }

        private void ShowLicense_Click(object sender, RoutedEventArgs e)
        {
            // ShowDialog blocks this window until the shared license form closes.
            TopLevelLicenseForm.Instance.ShowDialog();
        }

        private void SketchLineColorPicker_ItemClick(object sender, ActiproSoftware.Windows.ObjectItemRoutedEventArgs e)
        {
            // The selected brush becomes the swatch background, and its Color goes into the
            // setting, so the swatch and the setting match after each pick.
            var b = SketchLineColorPicker.SelectedItem as SolidColorBrush;
            SketchLineColorBorder.Background = b;
            Global.PlatformSettings.SketchEdgeDefaultColor = b.Color;
        }

        private void SketchVertColorPicker_ItemClick(object sender, ActiproSoftware.Windows.ObjectItemRoutedEventArgs e)
        {
            var b = SketchVertColorPicker.SelectedItem as SolidColorBrush;
            SketchVertColorBorder.Background = b;
            Global.PlatformSettings.SketchVertexDefaultColor = b.Color;
        }

        private void MeshColorPicker_ItemClick(object sender, ActiproSoftware.Windows.ObjectItemRoutedEventArgs e)
        {
            var b = MeshColorPicker.SelectedItem as SolidColorBrush;
            MeshColorBorder.Background = b;
            Global.PlatformSettings.MeshDefaultColor = b.Color;
        }

        private void BrepColorPicker_ItemClick(object sender, ActiproSoftware.Windows.ObjectItemRoutedEventArgs e)
        {
            var b = BrepColorPicker.SelectedItem as SolidColorBrush;
            BrepColorBorder.Background = b;
            Global.PlatformSettings.BrepDefaultColor = b.Color;
        }

        private void SubDColorPicker_ItemClick(object sender, ActiproSoftware.Windows.ObjectItemRoutedEventArgs e)
        {
            var b = SubDColorPicker.SelectedItem as SolidColorBrush;
            SubDColorBorder.Background = b;
            Global.PlatformSettings.SubDDefaultColor = b.Color;
        }

        private void SketchConstraintColorPicker_ItemClick(object sender, ActiproSoftware.Windows.ObjectItemRoutedEventArgs e)
        {
            var b = SketchConstraintColorPicker.SelectedItem as SolidColorBrush;
            SketchConstraintColorBorder.Background = b;
            Global.PlatformSettings.SketchConstraintDefaultColor = b.Color;
        }
    }
}

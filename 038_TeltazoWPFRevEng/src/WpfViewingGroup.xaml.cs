/*
 * Code-behind for a WPF viewing panel whose callers show or hide its RevEngButtons, SubDButtons
 * and Transparency controls. Checking the transparency or push-back option reveals its number box,
 * and unchecking hides it. Push-back changes also repaint all views and the main window.
 */
namespace Teltazo.WPFRevEng
{
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Media.Media3D;

    using Teltazo.VPGATopLevelObjects;
    using Teltazo.VPGASubObjectCommands;
    using Teltazo.WPFCommon;

	/// <summary>
	/// Interaction logic for WpfViewingGroup.xaml
    /// </summary>
    public partial class WpfViewingGroup : WpfGroup
	{
        public WpfViewingGroup()
        {
            // Builds the controls declared in the XAML; every setter and handler below uses those
            // named elements, so this must run first.
            this.InitializeComponent();
        }

        public void SetREButtonsVisibility(Visibility vis)
        {
            RevEngButtons.Visibility = vis;
        }
        public void SetSubDButtonsVisibility(Visibility vis)
        {
            SubDButtons.Visibility = vis;
        }
		public void SetTransparencyVisibility( Visibility vis )
		{
            Transparency.Visibility = vis;        

		}
        private void Trans_Checked(object sender, RoutedEventArgs e)
        {
            TransparencyNumberBox.Visibility = Visibility.Visible;
        }

        private void Trans_Unchecked(object sender, RoutedEventArgs e)
        {

            // Hidden, unlike Collapsed, keeps the box's layout space, so neighbouring controls do
            // not shift.
            TransparencyNumberBox.Visibility = Visibility.Hidden;
        }


        private void PushBack_Checked(object sender, RoutedEventArgs e)
        {
            PushBackNumberBox.Visibility = Visibility.Visible;
            // Repaints all views first, then the main window.
            Global.RepaintAllViews();
            GlobalFramework.UICallback.RepaintMainWindow();
        }

        private void PushBack_Unchecked(object sender, RoutedEventArgs e)
        {

            PushBackNumberBox.Visibility = Visibility.Hidden;
            Global.RepaintAllViews();
            GlobalFramework.UICallback.RepaintMainWindow();

        }

    }
}

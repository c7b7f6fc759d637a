/*
 * A WPF dialog for loading up to six reference images, each placed as a plane through the origin
 * along its own pair of axis vectors, and for showing the current image scale. The constructor
 * closes any earlier dialog and stores itself in a static field, which OnClosing clears. Each
 * side's button asks for a .jpg or .png file through the shared picker. It then creates the plane
 * with the current two-sided setting, repaints and zooms, disables itself and refreshes the scale
 * label. Resetting the scale stores zero, which the label shows as using the build volume.
 */
using System;
using System.ComponentModel;
using System.Windows;
using Microsoft.Win32;
using System.Text;

using Teltazo.VPGATopLevelObjects; 
using Teltazo.VPGASubObjectCommands.GlobalFramework;

using Teltazo.WPFCommon;

using Teltazo.SolidsSharp.Core;
   
namespace Teltazo.WPFTopLevel
{
    /// <summary>
    /// Interaction logic for CreateImagePlanes.xaml
    /// </summary>
        public partial class CreateImagePlanes : Window
        {
            /// <summary>
            /// Static so a new dialog can find and close the one opened before it; null once
            /// OnClosing has run.
            /// </summary>
            public static CreateImagePlanes CurrentDialog;
            /// <summary>
            /// Follows the two-sided checkbox through its Checked and Unchecked handlers and is
            /// passed to each plane created afterwards; starts false.
            /// </summary>
            bool createTwoSidedImages = false;
            public CreateImagePlanes()
            {
                // The field is set to this only after the old dialog is closed, because OnClosing
                // sets it to null.
                if (CurrentDialog != null)
                    CurrentDialog.Close();

                CurrentDialog = this;
                InitializeComponent();
                // Places the dialog 20 units to the right of the main window's left edge.
                Left = UICallback.MainWindowLeft() + 20;
                Top = UICallback.NewWindowTop();
                // Runs after InitializeComponent because the ImageScale label must exist before
                // its content is set.
                RefreshImageScale();
            }

            void OnClosing(object sender, CancelEventArgs e)
            {
                CurrentDialog = null;
            }

            //everyone calls this when they want to select an image
            string FindImageFileDialog(string title)
            {
                // Stays null when the user cancels, and null is also returned on an exception, so
                // callers treat null as nothing chosen.
                string filename = null;
                OpenFileDialog dlg = null;
                dlg = new OpenFileDialog();
                try
                {
                    dlg.Title = title;
		            dlg.Multiselect = false;
		            dlg.ReadOnlyChecked = false;
		            dlg.DefaultExt = "*.jpg";
		            dlg.Filter = "Bitmap Files |*.jpg; *.png";
		            // Show open file dialog box
		            if( dlg.ShowDialog()==true)
		            {
			            filename =  dlg.FileName;
		            }
                }
                catch (Exception e)
                {
                    MessageBox.Show(e.Message, "Error: Image File Not Found");
                    return null;
                }

                return filename;
            }

            public void RefreshImageScale()
            {
                if (Global.OpenContext.ImageScale == 0)
                {
                    ImageScale.Content = "Image Scale: Use Build Volume";
                }
                else
                {
                    StringBuilder sb = new StringBuilder();

                    double pixelsPerUnit;

                    // ImageScale is the inverse of pixels per unit, so 0.02 becomes 1/0.02 = 50,
                    // rounded to 50, and F5 prints it as 50.00000.
                    pixelsPerUnit = 1/Global.OpenContext.ImageScale;
                    pixelsPerUnit = Math.Round(pixelsPerUnit);

                    sb.AppendFormat("Image Scale: {0:F5} pixels per {1}", pixelsPerUnit, Global.OpenContext.ModelUnitsAbreviation);
                    ImageScale.Content = sb.ToString();
                    this.Refresh();
                }
            }
	
		    #region CreateImagePlanes.xaml Events

		    private void doneButton_Click(object sender, RoutedEventArgs e)
		    { 
			    this.Close(); 
		    }
		    private void bottomButton_Click(object sender, RoutedEventArgs e)
		    {
			    string filename = FindImageFileDialog("Select Bottom Image Plane Bitmap");
			    if(filename == null)
				    return;
			  
			    // Bottom plane uses UnitX and UnitY. The other buttons differ only in this vector
			    // pair: front X and -Z, left -Y and -Z, right Y and -Z, back -X and -Z, top X and
			    // -Y.
			    UIPrimitiveCommands.MakeSingleImagePlane(filename, IwVector3d.Zero, IwVector3d.UnitX, IwVector3d.UnitY, createTwoSidedImages);
			
			    Global.RepaintAllViews();
			    Global.ActiveViewport.Zoom(false , false); 
   			
			    // Disabled so this side can be loaded only once in this dialog; a cancelled pick
			    // returns earlier and leaves the button enabled.
			    BottomButton.IsEnabled = false;

                // Refreshed after each plane so the label shows whatever scale the context now
                // holds.
                RefreshImageScale();
		    }
		    private void frontButton_click(object sender, RoutedEventArgs e)
		    {
			    string filename = FindImageFileDialog("Select Front Image Plane Bitmap");
			    if(filename == null)
				    return;
                			  
			    UIPrimitiveCommands.MakeSingleImagePlane(filename, IwVector3d.Zero, IwVector3d.UnitX, -IwVector3d.UnitZ, createTwoSidedImages);

			    Global.ActiveViewport.Zoom(false , false); 
			    Global.RepaintAllViews();
   			
			    FrontButton.IsEnabled = false;

                RefreshImageScale();
		    }
            private void leftButtom_Click(object sender, RoutedEventArgs e)
            {
			    string filename = FindImageFileDialog("Select Left Side Image Plane Bitmap");
			    if(filename == null)
				    return;
        			
			    UIPrimitiveCommands.MakeSingleImagePlane(filename, IwVector3d.Zero, -IwVector3d.UnitY, -IwVector3d.UnitZ, createTwoSidedImages);

			    Global.RepaintAllViews();
			    Global.ActiveViewport.Zoom(false , false); 
			    LeftButton.IsEnabled = false;

                RefreshImageScale();
            }
            private void rightImage_Click(object sender, RoutedEventArgs e)
            {
			    string filename = FindImageFileDialog("Select Right Side Image Plane Bitmap");
			    if(filename == null)
				    return;
			  
			    UIPrimitiveCommands.MakeSingleImagePlane(filename, IwVector3d.Zero, IwVector3d.UnitY, -IwVector3d.UnitZ, createTwoSidedImages);

			    Global.RepaintAllViews();
			    Global.ActiveViewport.Zoom(false , false); 
   			
			    RightButton.IsEnabled = false;

                RefreshImageScale();
            }
            private void backButton_Click(object sender, RoutedEventArgs e)
            {
			    string filename = FindImageFileDialog("Select Back Image Plane Bitmap");
			    if(filename == null)
				    return;
			  
			    UIPrimitiveCommands.MakeSingleImagePlane(filename, IwVector3d.Zero, -IwVector3d.UnitX, -IwVector3d.UnitZ, createTwoSidedImages);

			    Global.RepaintAllViews();
			    Global.ActiveViewport.Zoom(false , false); 
			    BackButton.IsEnabled = false;

                RefreshImageScale();
            }
            private void topButton_Click(object sender, RoutedEventArgs e)
            {
			    string filename = FindImageFileDialog("Select Top Image Plane Bitmap");
			    if(filename == null)
				    return;
			  
			    UIPrimitiveCommands.MakeSingleImagePlane(filename, IwVector3d.Zero, IwVector3d.UnitX, -IwVector3d.UnitY, createTwoSidedImages);

			    Global.RepaintAllViews();
			    Global.ActiveViewport.Zoom(false , false); 
			    TopButton.IsEnabled = false;

                RefreshImageScale();
            }

            private void resetScale_Click(object sender, RoutedEventArgs e)
            {
                // Zero is the value RefreshImageScale shows as using the build volume.
                Global.OpenContext.ImageScale = 0;
                RefreshImageScale();
            }

            private void twoSidedImages_Checked(object sender, RoutedEventArgs e)
            {
                // Only planes created after this point are affected; existing planes keep their
                // setting.
                createTwoSidedImages = true;
            }

            private void twoSidedImages_Unchecked(object sender, RoutedEventArgs e)
            {
                createTwoSidedImages = false;
            }

		    #endregion
        }
}

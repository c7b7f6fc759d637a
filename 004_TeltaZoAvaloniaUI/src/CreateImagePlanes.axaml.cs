/*
 * A dialog that builds orthographic image planes from picked bitmap files, one per face of a box.
 * Each of the six face buttons calls CreatePlane with its plane type, title and button.
 * CreatePlane checks the X, Y and Z sizes, asks for a file, and builds the plane at the origin. It
 * then picks a shader style and repaints and zooms the view. A static CurrentDialog keeps one open
 * instance, and a two-sided flag, set by a check box, is read each time a plane is built.
 */
using Avalonia.Controls;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using System;
using System.ComponentModel;

namespace Teltazo.AvaloniaUI;

/// <summary>
/// Dialog for creating orthographic image planes from images.
/// </summary>
public partial class CreateImagePlanes : ApplicationWindow
{
    /// <summary>
    /// Starts false and only changes through the check box handlers, so it applies to planes
    /// created after the box is toggled.
    /// </summary>
    private bool createTwoSidedImages;
    /// <summary>
    /// Shared across instances: the constructor closes any instance already held here, and
    /// OnClosing clears it.
    /// </summary>
    public static CreateImagePlanes CurrentDialog = null;

    public CreateImagePlanes()
    {
        // Any instance already open is closed before this one takes its place, so the field refers
        // only to the newest dialog.
        if (CurrentDialog != null)
            CurrentDialog.Close();
        CurrentDialog = this;

        this.InitializeComponent();
        this.Left = GlobalCore.UICallback.NewWindowLeft();
        this.Top = GlobalCore.UICallback.NewWindowTop();
        // Sizes typed into the boxes are taken in the open model's units, which this label shows.
        this.SizeUnitsLabel.Text = "Size (" + Global.OpenContext.ModelUnitsAbreviation + ")";

    }

    private void OnClosing(object sender, WindowClosingEventArgs e)
    {
        CurrentDialog = null;
    }

    /// <summary>
    /// Returns the chosen path, or null when the user cancels or the dialog throws; CreatePlane
    /// treats null as "stop".
    /// </summary>
    private String FindImageFileDialog(string title)
    {
        OpenFileDialog dialog = new OpenFileDialog();

        try
        {
            dialog.Title = title;
            dialog.Multiselect = false;
            dialog.ReadOnlyChecked = false;
            dialog.DefaultExt = "*.jpg";
            dialog.Filter = "Bitmap Files |*.jpg; *.png";
            bool? ok = dialog.ShowDialog(null);
            // ShowDialog yields a nullable bool, and only an explicit true returns the file name;
            // false or null give null.
            return ok == true ? dialog.FileName : null;
        }
        catch (Exception emsg)
        {
            MessageBox.Show(emsg.Message, "Error: Image File Not Found");
            return null;
        }
    }

    /// <summary>
    /// Each size must be present, finite and above zero. For example X=10, Y=0, Z=5 fails, shows
    /// the message, leaves size as Zero and returns false.
    /// </summary>
    private bool TryGetSize(out IwVector3d size)
    {
        size = IwVector3d.Zero;

        double? x = this.XSizeBox.Value;
        double? y = this.YSizeBox.Value;
        double? z = this.ZSizeBox.Value;
        if (!x.HasValue || !y.HasValue || !z.HasValue
            || !double.IsFinite(x.Value) || !double.IsFinite(y.Value) || !double.IsFinite(z.Value)
            || x.Value <= 0.0 || y.Value <= 0.0 || z.Value <= 0.0)
        {
            MessageBox.Show("Enter X, Y and Z sizes greater than zero.", "Invalid Image Plane Size");
            return false;
        }

        size = new IwVector3d(x.Value, y.Value, z.Value);
        return true;
    }

    private void CreatePlane(ImagePlaneType planeType, String title, Button button)
    {
        // Sizes are checked before the file dialog opens, so the user is never asked for a file
        // while the sizes are invalid.
        if (!TryGetSize(out IwVector3d size))
            return;

        String projectionFileName = FindImageFileDialog(title);
        if (projectionFileName == null)
            return; // The user cancelled the dialog.

        using IwTArray<AbsGeometricObject> sceneObjects = WpfGraphicsToolbarWindow.GetSceneObjectsToShade();
        // The current style is read from the first shaded scene object, and an empty scene falls
        // back to OrenNayerMaterials.
        ShaderDisplayStyle currentStyle = sceneObjects.Size > 0 ? sceneObjects[0].ShaderDisplay : ShaderDisplayStyle.OrenNayerMaterials;

        VPGAImagePlaneObject planeObj;
        try
        {
            // Only IO and access errors are caught and reported here; any other exception from
            // plane creation propagates to the caller.
            planeObj = UIPrimitiveCommands.MakeSingleImagePlane(
                projectionFileName, IwVector3d.Zero, size, planeType, createTwoSidedImages);
        }
        catch (Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException)
        {
            MessageBox.Show(this, ex.Message, "Cannot Create Image Plane", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // The confirmation box appears only if ChooseImagePlaneShader calls the lambda, which
        // depends on the current style.
        ShaderDisplayStyle displayStyle = ChooseImagePlaneShader(
            currentStyle,
            () => MessageBox.Show(this,
                "The viewport is using Oren-Nayar, which does not display image textures.\n\nSwitch the viewport to Textured Oren-Nayar to see the image plane?",
                "Image Plane Display", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes) == MessageBoxResult.Yes);
        planeObj.ShaderDisplay = displayStyle;
        planeObj.Invalidate(ValidationTypes.None);
        // The scene-wide shader changes only when the chosen style differs from the one already in
        // use.
        if (displayStyle != currentStyle)
            WpfGraphicsToolbarWindow.SetSceneShaderDisplay(displayStyle);
        Global.RepaintAllViews();
        Global.ActiveViewport.Zoom(false, false);
        // Disabling the button only after success means each face can be created once per dialog,
        // while a cancel or a failure leaves the button usable.
        button.IsEnabled = false;
    }

    // Chooses the shader style for a newly created image plane. Oren-Nayar and Half-Tone do not
    // display image textures at all, so for those the user may opt in to Textured Oren-Nayar.
    internal static ShaderDisplayStyle ChooseImagePlaneShader(
        ShaderDisplayStyle currentStyle, Func<bool> confirm)
    {
        // The && short-circuits, so confirm runs only for these two styles. For example, with
        // Default and a Yes answer the result is OrenNayerMaterials, which differs from the
        // current style and so changes the scene.
        if ((currentStyle == ShaderDisplayStyle.OrenNayerMaterials || currentStyle == ShaderDisplayStyle.Default)
            && confirm())
        {
            return ShaderDisplayStyle.OrenNayerMaterials;
        }

        return currentStyle;
    }

    private void doneButton_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        this.Close();
    }

    private void bottomButton_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        this.CreatePlane(ImagePlaneType.BottomPlane, "Select Bottom Image Plane Bitmap", BottomButton);
    }

    private void frontButton_click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        this.CreatePlane(ImagePlaneType.FrontPlane, "Select Front Image Plane Bitmap", FrontButton);
    }

    private void leftButtom_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        this.CreatePlane(ImagePlaneType.LeftPlane, "Select Left Side Image Plane Bitmap", LeftButton);
    }

    private void rightImage_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        this.CreatePlane(ImagePlaneType.RightPlane, "Select Right Side Image Plane Bitmap", RightButton);
    }

    private void backButton_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        this.CreatePlane(ImagePlaneType.BackPlane, "Select Back Image Plane Bitmap", BackButton);
    }

    private void topButton_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        this.CreatePlane(ImagePlaneType.TopPlane, "Select Top Image Plane Bitmap", TopButton);
    }

    private void twoSidedImages_Checked(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Affects planes made after this point only; planes already built keep the value they were
        // created with.
        this.createTwoSidedImages = true;
    }

    private void twoSidedImages_Unchecked(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        this.createTwoSidedImages = false;
    }
}

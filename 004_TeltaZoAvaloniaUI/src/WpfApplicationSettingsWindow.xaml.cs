/*
 * Forwards routed Avalonia events to the settings window's own click and color-picker handlers.
 * Each AvaloniaEvent wrapper passes its sender and the same RoutedEventArgs object straight
 * through to one handler, so setting Handled there still affects routing. The fields declared here
 * hold per-window state shared by every part of the partial class: viewport effect settings, a
 * platform context, a dispatcher timer and three boolean flags.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Microsoft.Win32;
using Teltazo.OpenGL;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.AvaloniaUI;

public partial class WpfApplicationSettingsWindow : ApplicationWindow
{
    /// <summary>
    /// Not readonly, so any member of the partial class may replace this reference; it stays null
    /// until assigned.
    /// </summary>
    ViewportEffectsSettings m_observedViewportEffects;
    PlatformContext m_viewportAmbientOcclusionContext;
    /// <summary>
    /// Readonly, so it can only be assigned in a constructor or field initializer; the reference
    /// never changes afterwards, though the timer itself can still be started and stopped.
    /// </summary>
    readonly DispatcherTimer m_viewportEffectsStatusTimer;
    /// <summary>
    /// Like the two flags below, C# initializes this field to false, so it reads false until some
    /// member sets it.
    /// </summary>
    bool m_updatingRecordingMode;
    bool m_updatingTunnelControls;
    bool m_tunnelActionPending;

    private void AvaloniaEvent1(
        object sender,
        Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The wrapper adds no logic; any exception from the handler propagates back into
        // Avalonia's event routing unchanged.
        ShowLicense_Click(sender,e);
    }

    private void AvaloniaEvent2(
        object sender,
        Avalonia.Interactivity.RoutedEventArgs e)
    {
        // This wrapper and the next two forward to handlers for the texture bitmap library and its
        // directory list, passing the unchanged routed arguments.
        BrowseTextureBitmapLibrary_Click(sender, e);
    }

    private void AvaloniaEvent3(
        object sender,
        Avalonia.Interactivity.RoutedEventArgs e)
    {
        AddTextureBitmapDirectory_Click(sender, e);
    }

    private void AvaloniaEvent4(
        object sender,
        Avalonia.Interactivity.RoutedEventArgs e)
    {
        RemoveTextureBitmapDirectory_Click(sender, e);
    }

    private void AvaloniaEvent5(
        object sender,
        Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Paired with the next wrapper, so choosing a materials directory and resetting it to the
        // default go through separate handlers.
        ChooseMaterialsDirectory_Click(sender, e);
    }

    private void AvaloniaEvent6(
        object sender,
        Avalonia.Interactivity.RoutedEventArgs e)
    {
        UseDefaultMaterialsDirectory_Click(sender, e);
    }

    private void AvaloniaEvent7(
        object sender,
        Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The MDL materials directory has its own choose and reset pair, separate from the plain
        // materials pair above.
        ChooseMdlMaterialsDirectory_Click(sender, e);
    }

    private void AvaloniaEvent8(
        object sender,
        Avalonia.Interactivity.RoutedEventArgs e)
    {
        UseDefaultMdlMaterialsDirectory_Click(sender, e);
    }

    private void AvaloniaEvent9(
        object sender,
        Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Paired with the clear wrapper below for the render files directory, in the same way as
        // the material directory pairs.
        ChooseRenderFilesDirectory_Click(sender, e);
    }

    private void AvaloniaEvent10(
        object sender,
        Avalonia.Interactivity.RoutedEventArgs e)
    {
        ClearRenderFilesDirectory_Click(sender, e);
    }

    /// <summary>
    /// This is the only wrapper whose sender is declared nullable, so nullable analysis raises no
    /// warning here if a null sender arrives.
    /// </summary>
    private void AvaloniaEvent11(
        object? sender,
        Avalonia.Interactivity.RoutedEventArgs e)
    {
        SketchLineColorPicker_ItemClick(sender, e);
    }

    private void AvaloniaEvent12(
        object sender,
        Avalonia.Interactivity.RoutedEventArgs e)
    {
        // From here through the hover highlight wrapper, each color picker has its own one-line
        // wrapper, so rewiring one picker leaves the others untouched.
        SketchVertColorPicker_ItemClick(sender, e);
    }

    private void AvaloniaEvent13(
        object sender,
        Avalonia.Interactivity.RoutedEventArgs e)
    {
        SketchConstrainedLineColorPicker_ItemClick(sender, e);
    }

    private void AvaloniaEvent14(
        object sender,
        Avalonia.Interactivity.RoutedEventArgs e)
    {
        SketchConstrainedVertColorPicker_ItemClick(sender, e);
    }

    private void AvaloniaEvent15(
        object sender,
        Avalonia.Interactivity.RoutedEventArgs e)
    {
        SketchConstraintColorPicker_ItemClick(sender, e);
    }

    private void AvaloniaEvent16(
        object sender,
        Avalonia.Interactivity.RoutedEventArgs e)
    {
        SketchDimensionColorPicker_ItemClick(sender, e);
    }

    private void AvaloniaEvent17(
        object sender,
        Avalonia.Interactivity.RoutedEventArgs e)
    {
        SketchReferenceDimensionColorPicker_ItemClick(sender, e);
    }

    private void AvaloniaEvent18(
        object sender,
        Avalonia.Interactivity.RoutedEventArgs e)
    {
        SketchFaceColorPicker_ItemClick(sender, e);
    }

    private void AvaloniaEvent19(
        object sender,
        Avalonia.Interactivity.RoutedEventArgs e)
    {
        SketchSectionEdgeColorPicker_ItemClick(sender, e);
    }

    private void AvaloniaEvent20(
        object sender,
        Avalonia.Interactivity.RoutedEventArgs e)
    {
        SketchSectionVertColorPicker_ItemClick(sender, e);
    }

    private void AvaloniaEvent21(
        object sender,
        Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The viewport shadow and background gradient pickers follow the sketch pickers and use
        // the same one-to-one forwarding pattern.
        ViewportShadowColorPicker_ItemClick(sender, e);
    }

    private void AvaloniaEvent22(
        object sender,
        Avalonia.Interactivity.RoutedEventArgs e)
    {
        BackgroundTopColorPicker_ItemClick(sender, e);
    }

    private void AvaloniaEvent23(
        object sender,
        Avalonia.Interactivity.RoutedEventArgs e)
    {
        BackgroundBottomColorPicker_ItemClick(sender, e);
    }

    private void AvaloniaEvent24(
        object sender,
        Avalonia.Interactivity.RoutedEventArgs e)
    {
        SectionColorPicker_ItemClick(sender, e);
    }

    private void AvaloniaEvent25(
        object sender,
        Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Brep, mesh and SubD objects each get a front and a back-face picker, every one wired
        // through its own wrapper.
        BrepColorPicker_ItemClick(sender, e);
    }

    private void AvaloniaEvent26(
        object sender,
        Avalonia.Interactivity.RoutedEventArgs e)
    {
        BrepBackFaceColorPicker_ItemClick(sender, e);
    }

    private void AvaloniaEvent27(
        object sender,
        Avalonia.Interactivity.RoutedEventArgs e)
    {
        BrepCrossHatchColorPicker_ItemClick(sender, e);
    }

    private void AvaloniaEvent28(
        object sender,
        Avalonia.Interactivity.RoutedEventArgs e)
    {
        MeshColorPicker_ItemClick(sender, e);
    }

    private void AvaloniaEvent29(
        object sender,
        Avalonia.Interactivity.RoutedEventArgs e)
    {
        MeshBackFaceColorPicker_ItemClick(sender, e);
    }

    private void AvaloniaEvent30(
        object sender,
        Avalonia.Interactivity.RoutedEventArgs e)
    {
        SubDColorPicker_ItemClick(sender, e);
    }

    private void AvaloniaEvent31(
        object sender,
        Avalonia.Interactivity.RoutedEventArgs e)
    {
        SubDBackFaceColorPicker_ItemClick(sender, e);
    }

    private void AvaloniaEvent32(
        object sender,
        Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The last four color wrappers cover hover and highlight colors, again one handler per
        // picker.
        HoverColorPicker_ItemClick(sender, e);
    }

    private void AvaloniaEvent33(
        object sender,
        Avalonia.Interactivity.RoutedEventArgs e)
    {
        ObjectHilightColorPicker_ItemClick(sender, e);
    }

    private void AvaloniaEvent34(
        object sender,
        Avalonia.Interactivity.RoutedEventArgs e)
    {
        SubObjectHilightColorPicker_ItemClick(sender, e);
    }

    private void AvaloniaEvent35(
        object sender,
        Avalonia.Interactivity.RoutedEventArgs e)
    {
        HoverHilightColorPicker_ItemClick(sender, e);
    }

    private void AvaloniaEvent36(
        object sender,
        Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The generically named Button_Click handler is reached only through this last wrapper;
        // renaming it means updating this call as well.
        Button_Click(sender, e);
    }
}

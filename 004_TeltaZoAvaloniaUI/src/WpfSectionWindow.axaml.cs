/*
 * Shows section-view settings for the open context's graphic container, which becomes the window's
 * data context. The reset button restores default section options, and closing the window clears
 * the UI callback's section options window reference.
 */
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Teltazo.AvaloniaUI;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.AvaloniaUI;

public partial class WpfSectionWindow : ApplicationWindow
{
    public WpfSectionWindow()
    {
        // Bindings in the loaded markup resolve against the graphic container assigned here.
        DataContext = GraphicContainer;

        InitializeComponent();

        Left = GlobalCore.UICallback.NewWindowLeft();
        Top = GlobalCore.UICallback.NewWindowTop();
    }

    /// <summary>
    /// The null-forgiving access throws NullReferenceException when no context is open.
    /// </summary>
    private GraphicObjContainer GraphicContainer => Global.OpenContext!.GraphicObjContainer;

    /// <summary>
    /// Defaults: one section along Z, with cutaway and cap shown and no flip or X-ray.
    /// </summary>
    private void OnResetButtonClick(object? sender, RoutedEventArgs e)
    {
        GraphicContainer.SectionShowCutaway = true;
        GraphicContainer.SectionShowCap = true;
        GraphicContainer.SectionFlipCutaway = false;
        GraphicContainer.SectionNumberOfSections = 1;
        GraphicContainer.SectionXRayMode = false;
        GraphicContainer.SectionXAxis = false;
        GraphicContainer.SectionYAxis = false;
        GraphicContainer.SectionZAxis = true;
    }

    private void Window_Closing(object? sender, WindowClosingEventArgs e)
    {
        GlobalCore.UICallback.SectionOptionsWindow = null;
    }
}

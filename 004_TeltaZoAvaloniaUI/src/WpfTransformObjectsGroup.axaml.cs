/*
 * Declares a WpfGroup subclass whose constructor builds its content from the paired AXAML markup
 * and adds no other behaviour.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml.Converters;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.AvaloniaUI;

public partial class WpfTransformObjectsGroup : WpfGroup
{
    public WpfTransformObjectsGroup()
    {
        // Loads the AXAML markup, so controls declared there exist only after this call returns.
        InitializeComponent();
    }
}

/*
 * Provides a dockable, closable tool window titled Animations whose only content is an
 * AnimationViewerPanel created along with the window.
 */
using System;
using ActiproSoftware.UI.Avalonia.Controls.Docking;
using Avalonia;
using Teltazo.PelsaVia.Animation;
namespace Teltazo.Cyborg3D.Animation;

public sealed class AnimationViewer : ToolWindow
{
    /// <summary>
    /// Avalonia picks a control's theme by its style key, so this subclass reports ToolWindow and
    /// gets the stock tool window styling.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(ToolWindow);
    internal AnimationViewerPanel Browser { get; } = new();

    public AnimationViewer(DockSite dockSite) : base(dockSite, null, null, null, null)
    {
        Name = "animationViewer";
        Title = "Animations";
        CanClose = true;
        CanBecomeDocument = false;
        ContainerDockedSize = new Size(442.5, 960);
        ContainerMinSize = new Size(260, 300);
        Content = Browser;
    }
}

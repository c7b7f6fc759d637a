using System;

namespace Teltazo.AvaloniaUI;

/// <summary>
/// A render result window opened on a progressive preview while the render still runs: it shows
/// the latest preview image, offers Stop Rendering (which keeps that preview), and becomes an
/// ordinary result window once the final image arrives (UpdateImage, then SetRenderingComplete
/// unlocks the post-process panel).
/// </summary>
public class WpfRenderProgressWindow : WpfRenderResultWindow
{
    public WpfRenderProgressWindow(string previewImagePath, string renderer, Action? stopRendering)
        : base(previewImagePath, renderer)
    {
        SetStopRenderingAction(stopRendering);
    }
}

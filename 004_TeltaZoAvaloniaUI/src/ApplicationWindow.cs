/*
 * Gives an Avalonia window position, size, owner and dialog-result members, and passes Avalonia's
 * position, size, window-state and closing notifications to overridable hooks for subclasses. It
 * remembers the last bounds seen in the normal state, and on close it clears the window's command
 * bindings so commands stop routing to it.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;

namespace Teltazo.AvaloniaUI;

public partial class ApplicationWindow : Window
{
    private bool? _dialogResult;
    private Rect restoreBounds;
    public Rect RestoreBounds => restoreBounds;
    /// <summary>
    /// Updates only in the normal state with a nonzero size, so minimizing or maximizing leaves the
    /// last normal placement in RestoreBounds.
    /// </summary>
    private void UpdateRestoreBounds()
    {
        if (WindowState == WindowState.Normal && Bounds.Width > 0 && Bounds.Height > 0)
        {
            restoreBounds = new(Position.X, Position.Y, Bounds.Width, Bounds.Height);
        }
    }
    public CommandBindingCollection CommandBindings => this.GetCommandBindings();
    public static Window GetWindow(Visual visual) => TopLevel.GetTopLevel(visual) as Window;
    public ApplicationWindow()
    {
        PositionChanged += (_, _) => { UpdateRestoreBounds(); OnLocationChanged(EventArgs.Empty); };
        SizeChanged += (_, args) => { UpdateRestoreBounds(); OnRenderSizeChanged(args); };
        PropertyChanged += (_, args) =>
        {
            if (args.Property == Avalonia.Controls.Window.WindowStateProperty)
            {
                OnStateChanged(EventArgs.Empty);
            }
        };
    }
    public double Left { get => Position.X; set => Position = new((int)Math.Round(value), Position.Y); }
    public double Top { get => Position.Y; set => Position = new(Position.X, (int)Math.Round(value)); }
    public double ActualWidth => Bounds.Width;
    public double ActualHeight => Bounds.Height;
    public Dispatcher Dispatcher => Dispatcher.UIThread;
    public Window ModalOwner { get; set; }
    /// <summary>
    /// Prefers the owner Avalonia assigned when the window was shown, else falls back to
    /// ModalOwner, which is also what setting this property writes.
    /// </summary>
    public Window Owner { get => base.Owner as Window ?? ModalOwner; set => ModalOwner = value; }
    public bool? DialogResult
    {
        get => _dialogResult;
        // Assigning while visible closes the window with that value as its dialog result; while
        // hidden the value is only stored.
        set { _dialogResult = value; if (IsVisible) Close(value); }
    }
    public void Show()
    {
        if (ModalOwner?.IsVisible == true) base.Show(ModalOwner);
        else base.Show();
    }
    protected override void OnClosed(EventArgs args)
    {
        CommandBindings.Dispose();
        base.OnClosed(args);
    }
    public new bool? ShowDialog() => VPGATopLevelObjects.AvaloniaDialogs
        .RunModal(() => ShowDialog<bool?>(ModalOwner ?? VPGATopLevelObjects.AvaloniaDialogs.Owner));
    protected override void OnClosing(WindowClosingEventArgs args)
    {
        // Runs the subclass hook first, so a Cancel it sets is already in place when the base
        // class raises Closing.
        OnClosing(args);
        base.OnClosing(args);
    }
    protected virtual void OnClosing(CancelEventArgs args) { }
    protected virtual void OnLocationChanged(EventArgs args) { }
    protected virtual void OnStateChanged(EventArgs args) { }
    protected virtual void OnRenderSizeChanged(SizeChangedEventArgs args) { }
}

using System.Text.Json;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;

namespace Teltazo.AvaloniaUI.Diagnostics;

/// <summary>
/// Supplies explicit input to a diagnostic workflow host.
/// </summary>
public interface IUiWorkflowInput
{
    /// <summary>
    /// Dispatches one input request to the specified target.
    /// </summary>
    /// <param name="window">The top-level window containing the target.</param>
    /// <param name="target">The target control.</param>
    /// <param name="step">The requested input action.</param>
    void Dispatch(
        Window window,
        Control target,
        UiWorkflowStep step);

    /// <summary>
    /// Waits until pending input has been handled by the presentation dispatcher.
    /// </summary>
    /// <param name="cancellation">The cancellation token for the workflow.</param>
    System.Threading.Tasks.Task SettleAsync(
        System.Threading.CancellationToken cancellation);
}

/*
 * Asynchronously re-detects the available render engines for the settings window. A non-null
 * CancellationTokenSource field doubles as the in-progress flag, so overlapping refreshes are
 * ignored. While discovery runs the refresh button is disabled and a status line is shown. The
 * result or error is applied only if the window is still open and the run was not cancelled. The
 * run that still owns the field then clears it and restores the button.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using Teltazo.Imaging;

namespace Teltazo.AvaloniaUI;

public partial class WpfBlenderRenderSettingsWindow : ApplicationWindow
{
    private async Task RefreshRenderEnginesAsync()
    {
        // A refresh already in flight makes later calls return immediately instead of starting a
        // second discovery.
        if (renderEngineDiscoveryCancellation is not null)
            return;

        renderEngineDiscoveryCancellation = new CancellationTokenSource();
        // A local copy lets the finally block tell whether this run still owns the shared field.
        var cancellationTokenSource = renderEngineDiscoveryCancellation;
        RefreshRenderEnginesButton.IsEnabled = false;
        RenderEngineStatusText.Text = includeHeadless
            ? "Cycles Render Engine and LuxCore Render Engine are available without Blender. Checking installed Blender engines..."
            : "Checking Blender for available render engines...";

        try
        {
            var discovery = await BlenderHeadlessRenderer.DiscoverRenderEnginesAsync(cancellationTokenSource.Token);

            // Results that arrive after the window closed or the run was cancelled are dropped
            // without touching the UI.
            if (closed || cancellationTokenSource.IsCancellationRequested)
                return;

            ApplyDiscoveredRenderEngines(discovery);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            if (closed)
                return;

            ApplyRenderEngineDiscoveryFailure(ex);
        }
        finally
        {
            // Clearing and disposing only when the field still holds this run's source means a
            // source that other code has already replaced is left alone.
            if (ReferenceEquals(renderEngineDiscoveryCancellation, cancellationTokenSource))
            {
                renderEngineDiscoveryCancellation = null;
                cancellationTokenSource.Dispose();

                // Controls are restored only while the window is loaded, so a closed window is not
                // updated.
                if (IsLoaded)
                {
                    RefreshRenderEnginesButton.IsEnabled = true;
                    UpdateRenderEngineAvailability();
                }
            }
        }
    }
}

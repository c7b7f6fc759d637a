/*
 * Runs periodic license refreshes and stops the service. StartMonitoring creates a one-second
 * timer from the injected clock that calls Poll. Poll reads the current snapshot, which can
 * invalidate an expired one. When a valid license that was not imported from a file has passed its
 * refresh interval, Poll starts a refresh on the thread pool, and no more than one refresh runs at
 * a time. ShutdownAsync runs Dispose once and waits for it with a timeout. Dispose stops the
 * timer, releases any floating seat, and then marks the service stopped.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Teltazo.LicenseInterfaceCryptolens;

public sealed partial class LicenseService
{
    public void StartMonitoring()
    {
        lock (operations)
        {
            if (disposed)
                return;
            // The ??= keeps a single timer across repeated calls. After Dispose the timer is null,
            // and the disposed check stops it from being created again.
            monitor ??= clock.CreateTimer(
                _ => Poll(),
                null,
                TimeSpan.FromSeconds(1),
                TimeSpan.FromSeconds(1));
        }
    }

    internal void Poll()
    {
        var current = ReadCurrent();
        bool shouldRefresh;
        lock (state)
        {
            shouldRefresh = current.IsValid && !manualImport &&
                            clock.GetElapsedTime(acceptedAt) >= refreshAfter;
        }
        // CompareExchange lets only the first tick start a refresh; ticks that arrive while the
        // flag is 1 are skipped. The finally block resets the flag even when RefreshLicense
        // throws.
        if (shouldRefresh &&
            Interlocked.CompareExchange(ref refreshing, 1, 0) == 0)
        {
            _ = Task.Run(() =>
            {
                try { RefreshLicense(); }
                finally { Interlocked.Exchange(ref refreshing, 0); }
            });
        }
    }

    public async Task<bool> ShutdownAsync(TimeSpan timeout)
    {
        if (timeout <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(timeout));

        Task shutdown;
        // The task is cached, so concurrent and repeated calls share one Dispose run. A timeout
        // only returns false, and the Dispose run keeps going in the background.
        lock (shutdownSync)
            shutdown = shutdownTask ??= Task.Run(Dispose);
        try
        {
            await shutdown.WaitAsync(timeout).ConfigureAwait(false);
            return true;
        }
        catch (TimeoutException)
        {
            return false;
        }
    }

    public void Dispose()
    {
        lock (operations)
        {
            if (disposed)
                return;
            monitor?.Dispose();
            monitor = null;
            // LastError is cleared so that the saved diagnostic holds only what
            // ReleaseNetworkLicense reports.
            LastError = "";
            ReleaseNetworkLicense();
            // Shutdown diagnostics should remain available if the host dumps
            // the service after disposal; the licensing state still stops.
            var diagnostic = LastError;
            disposed = true;
            // Fail overwrites LastError and notifies listeners if the license was valid, so the
            // saved release message is put back afterwards.
            Fail("The licensing service has stopped.");
            LastError = diagnostic;
        }
    }
}

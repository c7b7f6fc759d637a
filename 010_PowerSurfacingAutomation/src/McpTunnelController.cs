/*
 * Supervises one tunnel client process per controller. The public actions (save settings, toggle
 * the AI Connection bridge, start/restart, stop) and a five-second background timer all take the
 * same one-slot semaphore and then run a shared tick. When supervision is desired, enabled and
 * configured, the tick takes an exclusive lock file named from the tunnel ID and starts a runtime;
 * on later ticks it probes that runtime's health. A failure tears the runtime down and then either
 * schedules a retry with exponential backoff or clears the desire to run, depending on
 * auto-reconnect and whether the user stopped it by hand.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace PowerSurfacing.Automation;

/// <summary>Watches tunnel health and enforces user reconnect preference.</summary>
public sealed class McpTunnelController : IDisposable
{
    private readonly McpTunnelConfigurationStore store;
    /// <summary>
    /// Factory that builds a runtime from settings; the constructor wraps the injected two-argument
    /// factory so it always receives this controller's store.
    /// </summary>
    private readonly Func<McpTunnelSettings, ITunnelRuntime> start;
    private readonly Func<DateTimeOffset> clock;
    /// <summary>
    /// Every mutation of the fields below happens while holding this one-slot gate, so the timer
    /// tick and UI actions never interleave.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Cancelled by Dispose to end the monitor loop and any in-flight health probe.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private readonly Task monitor;
    /// <summary>
    /// Starts unconfigured, so if loading fails in the constructor IsConfigured stays false and the
    /// tick does nothing.
    /// </summary>
    private McpTunnelSettings settings = new("", false, "");
    private ITunnelRuntime? runtime;
    /// <summary>
    /// Handle on the per-tunnel lock file; it is held exactly as long as a runtime exists and is
    /// released by StopRuntime.
    /// </summary>
    private FileStream? ownership;
    private string status = "Stopped";
    private bool bridgeEnabled;
    /// <summary>
    /// Whether the tick should keep a runtime running; cleared when supervision is disabled,
    /// stopped, or a failure should not be retried.
    /// </summary>
    private bool desired;
    /// <summary>
    /// Set only by StopAsync and cleared only by StartOrRestartAsync; while set, neither saving
    /// settings, enabling the bridge nor a failure re-arms automatic reconnect.
    /// </summary>
    private bool manuallyStopped;
    private bool disposed;
    /// <summary>
    /// Backoff exponent used by Failed; reset only after a full minute of continuous health or an
    /// explicit restart or credential change.
    /// </summary>
    private int failures;
    /// <summary>
    /// Earliest time the tick may start a new runtime; default means the next tick starts
    /// immediately.
    /// </summary>
    private DateTimeOffset nextAttempt;
    private DateTimeOffset lastHealthy;
    /// <summary>
    /// Start of the current unbroken connected streak, or default while not connected.
    /// </summary>
    private DateTimeOffset connectedSince;

    /// <summary>The launcher's single live MCP controller, when one is running.</summary>
    public static McpTunnelController? Current { get; set; }

    /// <summary>The business settings saved in the launcher profile.</summary>
    public McpTunnelSettings Settings => Volatile.Read(ref settings);

    /// <summary>A secret-free status line for the Configure Power Surfacing UI.</summary>
    public string Status => Volatile.Read(ref status);

    /// <summary>Whether this launcher instance currently owns a tunnel process.</summary>
    public bool IsRunning => Volatile.Read(ref runtime) is not null;

    /// <summary>Whether the UI should expose the recovery action even while reconnecting.</summary>
    public bool CanStop => !Volatile.Read(ref disposed)
        && (Volatile.Read(ref desired) || IsRunning);

    /// <summary>Secret-free reason the Start/Restart action cannot run.</summary>
    public string StartUnavailableReason
        => Volatile.Read(ref disposed) ? "Tunnel launcher is closing."
            : Settings.IsConfigured
                ? Volatile.Read(ref bridgeEnabled) ? "" : "Enable AI Connection before starting the tunnel."
                : "Save a tunnel ID and runtime API key on this computer before starting.";

    /// <summary>Whether the deterministic recovery action can start or restart the tunnel.</summary>
    public bool CanStart => StartUnavailableReason.Length == 0;

    /// <summary>Creates the controller and imports any previous launcher setup once.</summary>
    public McpTunnelController(string appDirectory, int instance)
        : this(
            new McpTunnelConfigurationStore(),
            (store, settings) => new TunnelClientRuntime(appDirectory, instance, store, settings))
    {
    }

    /// <summary>
    /// Injection point: monitor false lets callers drive TickAsync by hand, and clock replaces
    /// UtcNow for timing-dependent tests.
    /// </summary>
    internal McpTunnelController(
        McpTunnelConfigurationStore store,
        Func<McpTunnelConfigurationStore, McpTunnelSettings, ITunnelRuntime> start,
        Func<DateTimeOffset>? clock = null,
        bool monitor = true,
        bool importPrevious = true)
    {
        this.store = store;
        this.start = settings => start(store, settings);
        this.clock = clock ?? (() => DateTimeOffset.UtcNow);
        try
        {
            settings = importPrevious ? store.ImportPreviousSetup() : store.Load();
            status = settings.IsConfigured
                ? "Stopped — click Start/Restart Tunnel to connect."
                : "Not configured — enter your private tunnel setup below.";
        }
        catch
        {
            status = "Tunnel setup could not be read. Save the tunnel ID and runtime API key again.";
        }
        // Started last so the background loop only sees fully initialized state.
        this.monitor = monitor ? Task.Run(MonitorAsync) : Task.CompletedTask;
    }

    /// <summary>Stores the tunnel settings and applies the reconnect preference.</summary>
    public async Task SaveSettingsAsync(string tunnelId, string key, bool autoReconnect)
    {
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            McpTunnelSettings value = store.Save(tunnelId, key, autoReconnect, settings);
            // Only a new tunnel ID or credential counts as a change; flipping auto-reconnect alone
            // leaves a running runtime untouched.
            bool changed = value.TunnelId != settings.TunnelId || value.ProtectedApiKey != settings.ProtectedApiKey;
            settings = value;
            if (changed)
            {
                // The old runtime was started with the previous credentials, so it is dropped and
                // its backoff history discarded.
                StopRuntime();
                desired = false;
                failures = 0;
            }

            // Auto-reconnect re-arms supervision unless the user paused it with Stop; resetting
            // nextAttempt makes the tick below start at once.
            if (autoReconnect && !manuallyStopped)
            {
                desired = true;
                nextAttempt = default;
            }
            else if (runtime is null)
            {
                // Turning auto-reconnect off leaves an already running runtime alive and still
                // desired; only an idle controller stops wanting one.
                desired = false;
            }

            // A running runtime keeps its health status instead of being overwritten with the
            // saved message.
            status = runtime is null ? "Stopped — tunnel setup saved." : status;
            // Ticking here applies the new state now rather than up to five seconds later.
            await TickLockedAsync().ConfigureAwait(false);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>Starts or stops tunnel supervision with the Power Surfacing AI Connection checkbox.</summary>
    public async Task SetBridgeEnabledAsync(bool enabled)
    {
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Unlike the other actions this returns quietly after disposal, so a late checkbox
            // change during shutdown does not throw.
            if (disposed)
            {
                return;
            }

            // Comparing with the previous value means re-sending the same enabled state does not
            // reset nextAttempt or the status.
            bool previous = bridgeEnabled;
            bridgeEnabled = enabled;
            if (!enabled)
            {
                StopRuntime();
                desired = false;
                status = "Disabled — enable AI Connection first.";
            }
            else if (!previous && settings.AutoReconnect && !manuallyStopped)
            {
                desired = true;
                nextAttempt = default;
            }
            else if (!previous)
            {
                status = settings.IsConfigured
                    ? "Stopped — click Start/Restart Tunnel to connect."
                    : "Not configured — enter your private tunnel setup below.";
            }

            await TickLockedAsync().ConfigureAwait(false);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>Explicitly stops any old runtime and immediately starts a new tunnel process.</summary>
    public async Task StartOrRestartAsync()
    {
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (!bridgeEnabled)
            {
                throw new InvalidOperationException("Enable AI Connection before starting the tunnel.");
            }

            if (!settings.IsConfigured)
            {
                throw new InvalidOperationException("Save the tunnel ID and runtime API key first.");
            }

            // The old runtime and its lock file are released before the tick re-acquires the lock
            // for the same tunnel.
            StopRuntime();
            // An explicit start clears the manual pause, so auto-reconnect resumes after later
            // failures.
            manuallyStopped = false;
            desired = true;
            failures = 0;
            nextAttempt = default;
            await TickLockedAsync().ConfigureAwait(false);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>Explicitly stops the tunnel process and pauses automatic reconnect.</summary>
    public async Task StopAsync()
    {
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            desired = false;
            manuallyStopped = true;
            StopRuntime();
            status = "Stopped — automatic reconnect is paused until Start/Restart or the next application session.";
        }
        finally
        {
            gate.Release();
        }
    }

    private async Task MonitorAsync()
    {
        try
        {
            using PeriodicTimer timer = new(TimeSpan.FromSeconds(5));
            // Cancellation either ends the wait or throws OperationCanceledException; only the
            // latter, caused by lifetime, is swallowed, so any other exception faults this task
            // and Dispose rethrows it when it waits.
            while (await timer.WaitForNextTickAsync(lifetime.Token).ConfigureAwait(false))
            {
                await TickAsync().ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
        }
    }

    internal async Task TickAsync()
    {
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            await TickLockedAsync().ConfigureAwait(false);
        }
        finally
        {
            gate.Release();
        }
    }

    private async Task TickLockedAsync()
    {
        // Nothing is started or probed unless all four conditions hold; an existing runtime is
        // simply left as is.
        if (disposed || !bridgeEnabled || !desired || !settings.IsConfigured)
        {
            return;
        }

        DateTimeOffset now = clock();
        if (runtime is not null)
        {
            try
            {
                if (runtime.HasExited)
                {
                    Failed(now, "Stopped — the tunnel client exited.");
                    return;
                }

                // If Dispose cancels lifetime during the probe, the exception lands in the catch
                // below, which stops the runtime.
                McpTunnelHealth health = await runtime.ProbeAsync(lifetime.Token).ConfigureAwait(false);
                status = health.Message;
                if (health.Connected)
                {
                    lastHealthy = now;
                    // Keeps the original streak start across consecutive healthy probes.
                    connectedSince = connectedSince == default ? now : connectedSince;
                    // Example: healthy from 0:00 with probes every five seconds, failures resets
                    // at the 1:00 probe, so brief flapping keeps the backoff growing.
                    if (now - connectedSince >= TimeSpan.FromMinutes(1))
                    {
                        failures = 0;
                    }
                }
                else
                {
                    connectedSince = default;
                    // A disconnected probe only counts as a failure with auto-reconnect on and two
                    // minutes without health; otherwise the runtime keeps running and just shows
                    // the probe message.
                    if (settings.AutoReconnect && now - lastHealthy >= TimeSpan.FromMinutes(2))
                    {
                        Failed(now, "Disconnected — the tunnel is not responding.");
                    }
                }
            }
            catch
            {
                Failed(now, "Disconnected — unable to check the tunnel client.");
            }

            return;
        }

        if (now < nextAttempt)
        {
            // Example: 12.3 seconds remaining is shown as "Reconnecting in 13 seconds."
            status = "Reconnecting in " + Math.Ceiling((nextAttempt - now).TotalSeconds) + " seconds.";
            return;
        }

        try
        {
            Directory.CreateDirectory(store.DirectoryPath);
            // The hex SHA-256 of the UTF-8 tunnel ID gives a fixed 64-character file name, so
            // every controller for the same tunnel contends for the same lock file.
            string id = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(settings.TunnelId)));
            string lockPath = Path.Combine(store.DirectoryPath, id + ".lock");
            try
            {
                // FileShare.None makes a second open of the same file fail with IOException while
                // this handle is held.
                ownership = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException)
            {
                Failed(now, "This tunnel is already controlled by another Power Surfacing instance.");
                return;
            }

            // If the factory throws, the outer catch calls Failed, whose StopRuntime also releases
            // the lock just taken.
            runtime = start(settings);
            // Counting the start as healthy gives a new runtime two minutes before a
            // non-responding probe counts as a failure.
            lastHealthy = now;
            connectedSince = default;
            status = "Connecting — waiting for a successful OpenAI tunnel poll.";
        }
        catch (PlatformNotSupportedException)
        {
            Failed(now, "The bundled tunnel launcher is available on Windows only.");
            // These errors won't clear on retry, so supervision stops even if Failed scheduled a
            // retry; the tick's guard then skips it.
            desired = false;
        }
        catch (FileNotFoundException)
        {
            Failed(now, "Tunnel launcher files are missing. Repair or reinstall Power Surfacing.");
            desired = false;
        }
        catch
        {
            Failed(now, "Unable to start the tunnel. Check the saved setup and security software.");
        }
    }

    private void Failed(DateTimeOffset now, string message)
    {
        StopRuntime();
        status = message;
        if (settings.AutoReconnect && !manuallyStopped)
        {
            // failures++ uses the old value: counts 0 to 4 give 5, 10, 20, 40 and 80 seconds, and
            // from 5 on 160 is capped to 120.
            nextAttempt = now.AddSeconds(Math.Min(120, 5 * Math.Pow(2, Math.Min(failures++, 5))));
            status += " Automatic reconnect will retry.";
        }
        else
        {
            desired = false;
            status += " Use Start/Restart Tunnel to retry.";
        }
    }

    private void StopRuntime()
    {
        try
        {
            // The finally clears the fields and releases the lock file even if disposing the
            // runtime throws.
            runtime?.Dispose();
        }
        finally
        {
            runtime = null;
            ownership?.Dispose();
            ownership = null;
        }
    }

    /// <summary>Stops supervision and terminates the visible tunnel process when the launcher closes.</summary>
    public void Dispose()
    {
        // Cheap early exit; the second check under the gate handles two Dispose calls racing.
        if (disposed)
        {
            return;
        }

        // Cancelling before taking the gate ends a probe or timer wait promptly so the gate is
        // freed.
        lifetime.Cancel();
        gate.Wait();
        try
        {
            if (disposed)
            {
                return;
            }

            disposed = true;
            desired = false;
            StopRuntime();
            if (ReferenceEquals(Current, this))
            {
                Current = null;
            }
        }
        finally
        {
            gate.Release();
        }

        // Waited outside the gate because the monitor's TickAsync needs the gate, so waiting
        // inside would deadlock.
        monitor.GetAwaiter().GetResult();
        lifetime.Dispose();
    }
}

/// <summary>Static MCP Tunnel settings. Auto reconnect controls restart behavior after drops.</summary>
public sealed record McpTunnelSettings(
    string TunnelId = "",
    bool AutoReconnect = false,
    string ProtectedApiKey = "")
{
    /// <summary>True only after the tunnel ID and the protected credential are present.</summary>
    public bool IsConfigured => !string.IsNullOrEmpty(TunnelId) && !string.IsNullOrEmpty(ProtectedApiKey);
}

/// <summary>Tunnel health result shown in the UI.</summary>
public sealed record McpTunnelHealth(bool Connected, string Message)
{
    /// <summary>Consumes one Prometheus metrics response and validates the recent successful-poll timestamp.</summary>
    public static McpTunnelHealth Evaluate(bool live, bool ready, string metrics, DateTimeOffset now)
    {
        if (!live || !ready)
        {
            return new(false, "Connecting — waiting for the tunnel client to become ready.");
        }

        // Only the first matching metric line decides; a malformed or stale value breaks out to
        // the disconnected result.
        foreach (string raw in metrics.Split('\n'))
        {
            string line = raw.Trim();
            // The trailing space or brace matches the metric with or without labels but not longer
            // names sharing this prefix.
            if (line.StartsWith("commands_poll_last_successful_timestamp_seconds ", StringComparison.Ordinal)
                || line.StartsWith("commands_poll_last_successful_timestamp_seconds{", StringComparison.Ordinal))
            {
                // The value is taken as the last space-separated token of the line.
                int index = line.LastIndexOf(' ');
                if (index < 0
                    || !double.TryParse(line[(index + 1)..], NumberStyles.Float, CultureInfo.InvariantCulture, out double value)
                    || !double.IsFinite(value))
                {
                    break;
                }

                // Age in seconds: with now at 1060 s and value 1000, age is 60 and counts as
                // connected; values up to 30 s in the future are also accepted.
                double age = now.ToUnixTimeMilliseconds() / 1000.0 - value;
                if (value > 0 && age >= -30 && age <= 90)
                {
                    return new(true, "Connected — OpenAI tunnel polling is active.");
                }

                break;
            }
        }

        return new(false, "Disconnected — no recent successful OpenAI tunnel poll. Check internet access and the tunnel credentials.");
    }
}

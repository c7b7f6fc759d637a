/*
 * Merges repaint requests into one background worker, which waits a short delay (16 ms by default)
 * and repaints once the readiness check passes. Request, Acknowledge, the worker and StopAsync
 * share the pending, running and stopping flags under one lock. A failure in the worker stops the
 * scheduler for good and is passed to the failure callback.
 */
namespace Teltazo.OpenGL;

internal sealed class ViewportDeferredRepaint : IDisposable
{
private readonly Func<bool> _isReady;
private readonly Action _repaint;
private readonly Action<Exception> _failed;
private readonly Func<CancellationToken, Task> _delay;
private readonly object _sync = new();
private readonly CancellationTokenSource _stop = new();
private bool _pending;
private bool _running;
private bool _stopping;
private Task _worker = Task.CompletedTask;

internal ViewportDeferredRepaint(
Func<bool> isReady,
Action repaint,
Action<Exception> failed,
Func<CancellationToken, Task>? delay = null)
{
_isReady = isReady;
_repaint = repaint;
_failed = failed;
_delay = delay ?? (token => Task.Delay(
16,
token));
}

internal bool Request()
{
lock (_sync)
{
// A pending request or a stopped scheduler returns false, so repeated calls before the next
// repaint collapse into one.
if (_stopping || _pending)
{
return false;
}

_pending = true;
if (_running)
{
return true;
}

_running = true;
_worker = Task.Run(RunAsync);
return true;
}
}

internal void Acknowledge()
{
lock (_sync)
{
_pending = false;
}
}

private async Task RunAsync()
{
try
{
while (true)
{
await _delay(_stop.Token).ConfigureAwait(false);
lock (_sync)
{
if (_stopping || !_pending)
{
_running = false;
return;
}
}

// While the check fails, the request stays pending and the loop waits another delay.
if (!_isReady())
{
continue;
}

lock (_sync)
{
if (_stopping || !_pending)
{
continue;
}

// Pending is cleared before repainting, so a Request made during the repaint schedules another
// pass.
_pending = false;
}

_repaint();
}
}
catch (OperationCanceledException) when (_stop.IsCancellationRequested)
{
lock (_sync)
{
_running = false;
}
}
catch (Exception ex)
{
lock (_sync)
{
_running = false;
_pending = false;
_stopping = true;
}
_failed(ex);
}
}

internal Task StopAsync()
{
Task worker;
lock (_sync)
{
// Stopping is set before cancelling, so a worker waking from its delay exits instead of looping.
_stopping = true;
_pending = false;
worker = _worker;
}

_stop.Cancel();
return worker;
}

public void Dispose()
{
StopAsync().GetAwaiter().GetResult();
_stop.Dispose();
}
}

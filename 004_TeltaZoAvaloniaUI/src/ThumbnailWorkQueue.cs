using System;
using System.Threading;
using System.Threading.Tasks;

namespace Teltazo.AvaloniaUI;

/// <summary>
/// Runs thumbnail decodes off the UI thread, two at a time, so a folder of large images neither
/// blocks the browser nor floods the thread pool.
/// </summary>
internal static class ThumbnailWorkQueue
{
    private static readonly SemaphoreSlim slots = new(2, 2);

    internal static async Task<T> LoadAsync<T>(Func<T> load)
    {
        ArgumentNullException.ThrowIfNull(load);
        await slots.WaitAsync().ConfigureAwait(false);
        try
        {
            return await Task.Run(load).ConfigureAwait(false);
        }
        finally
        {
            slots.Release();
        }
    }
}

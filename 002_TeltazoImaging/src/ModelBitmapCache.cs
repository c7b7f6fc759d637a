using System;
using System.Collections.Generic;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using SkiaSharp;

namespace Teltazo.Imaging;

/// <summary>
/// Holds one bitmap per model, keyed by reference, and disposes it when the model
/// is disposed, the entry is invalidated or the cache is disposed.
/// </summary>
public sealed class ModelBitmapCache<TModel> : IDisposable
    where TModel : IwAObject
{
    /// <summary>
    /// gate protects the dictionary and the disposed flag; each Entry has its own lock, so a slow
    /// create() does not block other models.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Keys use reference identity, so models whose Equals says they are equal still get separate
    /// bitmaps.
    /// </summary>
    private readonly Dictionary<TModel, Entry> entries = new(ReferenceEqualityComparer.Instance);
    private bool disposed;

    /// <summary>
    /// Returns the model bitmap, creating and taking ownership of it on first use.
    /// </summary>
    public SKBitmap GetOrCreate(TModel model, Func<SKBitmap> create)
    {
        ArgumentNullException.ThrowIfNull(create);
        Entry entry = GetEntry(model);
        lock (entry.Gate)
        {
            // The entry may have been disposed after GetEntry returned, when the model was
            // disposed or invalidated in between.
            ObjectDisposedException.ThrowIf(entry.Disposed || model.IsDisposed, model);
            // create() runs under the entry lock, so only one bitmap is built per entry. Its
            // result may be null, and the cache then owns whatever it returns.
            return entry.Bitmap ??= create();
        }
    }

    /// <summary>
    /// Copies the model bitmap into caller-owned independent BGRA storage.
    /// Disposing the copy does not affect the cached bitmap.
    /// </summary>
    public SKBitmap? AcquireCopy(TModel model, Func<SKBitmap> create)
    {
        ArgumentNullException.ThrowIfNull(create);
        Entry entry = GetEntry(model);
        lock (entry.Gate)
        {
            ObjectDisposedException.ThrowIf(entry.Disposed || model.IsDisposed, model);
            entry.Bitmap ??= create();
            // The copy is independent storage; the caller must dispose it.
            return entry.Bitmap is null
                ? null
                : ViewportBitmapCodec.CopyBgra(entry.Bitmap);
        }
    }

    /// <summary>
    /// Returns the cached bitmap without transferring ownership.
    /// The cache remains responsible for lifetime.
    /// </summary>
    public SKBitmap? Get(TModel model)
    {
        if (model is null || model.IsDisposed)
            return null;
        Entry entry;
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (!entries.TryGetValue(model, out entry!))
                return null;
        }
        // The entry is read outside gate, so it may already be invalidated; a disposed entry reads
        // as a miss.
        lock (entry.Gate)
            return entry.Disposed ? null : entry.Bitmap;
    }

    /// <summary>
    /// Replaces or clears the model bitmap. Replacement disposes the previous instance.
    /// </summary>
    public void Set(TModel model, SKBitmap? image)
    {
        if (image is null)
        {
            Invalidate(model);
            return;
        }
        Entry entry = GetEntry(model);
        lock (entry.Gate)
        {
            ObjectDisposedException.ThrowIf(entry.Disposed || model.IsDisposed, model);
            // Setting the same instance again must not dispose it.
            if (ReferenceEquals(entry.Bitmap, image))
                return;
            // The old bitmap is disposed even if callers still hold it from Get.
            entry.Bitmap?.Dispose();
            entry.Bitmap = image;
        }
    }

    /// <summary>
    /// Removes the model's entry and disposes its bitmap.
    /// </summary>
    public void Invalidate(TModel? model)
    {
        if (model is null)
            return;
        Entry? stale;
        lock (gate)
        {
            if (!entries.Remove(model, out stale))
                return;
            // Unsubscribing while holding gate keeps the handler in step with the dictionary; the
            // bitmap is disposed outside gate.
            model.Disposed -= OnModelDisposed;
        }
        stale.Dispose();
    }

    private Entry GetEntry(TModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            ObjectDisposedException.ThrowIf(model.IsDisposed, model);
            if (entries.TryGetValue(model, out Entry? entry))
                return entry;

            entry = new Entry();
            entries.Add(model, entry);
            // Subscribes before re-checking IsDisposed, so disposal that races with this call
            // either fires the handler or is caught below.
            model.Disposed += OnModelDisposed;
            if (model.IsDisposed)
            {
                entries.Remove(model);
                model.Disposed -= OnModelDisposed;
                throw new ObjectDisposedException(model.GetType().Name);
            }
            return entry;
        }
    }

    private void OnModelDisposed(object? sender, EventArgs args)
    {
        // The cast assumes sender is the model that was subscribed.
        Invalidate((TModel)sender!);
    }

    /// <summary>
    /// Disposes the cache and every bitmap it owns. Copies returned by
    /// AcquireCopy remain owned by their callers.
    /// </summary>
    public void Dispose()
    {
        Entry[] owned;
        lock (gate)
        {
            if (disposed)
                return;
            disposed = true;
            // Entries are disposed after the lock is released so disposing bitmaps does not hold
            // gate.
            owned = entries.Values.ToArray();
            foreach (TModel model in entries.Keys)
                model.Disposed -= OnModelDisposed;
            entries.Clear();
        }
        foreach (Entry entry in owned) entry.Dispose();
    }

    private sealed class Entry : IDisposable
    {
        internal readonly object Gate = new();
        internal SKBitmap? Bitmap;
        internal bool Disposed;

        /// <summary>
        /// Idempotent; a second Dispose does nothing.
        /// </summary>
        public void Dispose()
        {
            lock (Gate)
            {
                if (Disposed)
                    return;
                Disposed = true;
                Bitmap?.Dispose();
                Bitmap = null;
            }
        }
    }
}

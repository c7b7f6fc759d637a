/*
 * Tracks one background job's status, progress, message, result and image path, with every mutable
 * field read and written under one lock so callers on other threads see consistent values.
 * Progress updates it while running, Cancel signals its token, Finish records the outcome, and
 * Snapshot copies everything at once.
 */
using System;
using System.Threading;

namespace Teltazo.AvaloniaUI;

internal sealed class McpJob
{
	private readonly object sync = new();
	private string state = "queued";
	private string message = "Queued";
	private string imagePath;
	private int progress;
	private object result;
	private DateTime? finishedUtc;
	internal readonly string Id = Guid.NewGuid().ToString("D");
	internal readonly string Kind;
	internal readonly Guid DocumentId;
	internal readonly CancellationTokenSource Cancellation = new();
	internal readonly DateTime StartedUtc = DateTime.UtcNow;

	internal McpJob(string kind, Guid documentId)
	{
		Kind = kind;
		DocumentId = documentId;
	}

	/// <summary>
	/// Active turns false as soon as Finish stamps finishedUtc, whatever the status.
	/// </summary>
	internal bool Active { get { lock (sync) return !finishedUtc.HasValue; } }

	/// <summary>
	/// The image path is only exposed for the exact status "completed"; any other outcome yields
	/// null.
	/// </summary>
	internal string ImagePath { get { lock (sync) return state == "completed" ? imagePath : null; } }

	internal void Progress(int percent, string text)
	{
		lock (sync)
		{
			// Once finished, late progress reports are ignored so they cannot overwrite the
			// outcome.
			if (finishedUtc.HasValue) return;
			state = Cancellation.IsCancellationRequested ? "cancelling" : "running";
			// Capped at 99 so only Finish with "completed" reports 100; for example 150 becomes 99
			// and -5 becomes 0.
			progress = Math.Clamp(percent, 0, 99);
			message = text?.Length > 2000 ? text[..2000] : text;
		}
	}

	internal void Finish(string status, string text, object data = null, string image = null)
	{
		lock (sync)
		{
			state = status;
			message = text;
			result = data;
			imagePath = image;
			if (status == "completed") progress = 100;
			finishedUtc = DateTime.UtcNow;
		}
	}

	internal void Cancel()
	{
		lock (sync)
		{
			if (finishedUtc.HasValue) return;
			state = "cancelling";
			message = "Cancellation requested";
			// Cancellation only signals the token; the job stays Active until Finish is called.
			Cancellation.Cancel();
		}
	}

	internal object Snapshot()
	{
		lock (sync) return new { Id, Kind, DocumentId, state, progress, message, StartedUtc, FinishedUtc = finishedUtc, result, imagePath };
	}
}

/*
 * Carries one remote animation progress report: stage, current frame of the total, frame percent,
 * detail text, and optional Cycles concurrency and batch progress.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;
using System.Threading.Channels;
using System.Text.Json;
using Teltazo.Imaging;
using Microsoft.Win32;

namespace Teltazo.AvaloniaUI;

internal sealed record RemoteAnimationProgress(
    RemoteAnimationProgressStage Stage,
    int CurrentFrame,
    int FrameCount,
    int FramePercent,
    string Detail,
    string? CyclesConcurrency = null,
    RemoteBatchProgress? Batch = null);

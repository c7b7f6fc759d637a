/*
 * Keeps a camera container editable with selection, visibility, save, delete and snapshot-based
 * undo and redo. Each change first captures the whole camera list into an immutable record, pushes
 * it on the undo stack and clears redo. Undo and Redo pop a snapshot, push the current state onto
 * the opposite stack, then make the container match the snapshot. Create or Edit sets which
 * camera, if any, a later Save overwrites. Changes end in NotifyChanged, which syncs the host
 * selection, raises Changed and repaints.
 */
using System.IO;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Animation;
using Teltazo.PelsaVia.Animation;

namespace Teltazo.Cyborg3D.Animation;

internal sealed class SceneCameraLibrary
{
    /// <summary>
    /// Records compare by value, so Save can tell whether an apply changed anything by comparing
    /// the CameraState arrays of two snapshots.
    /// </summary>
    private sealed record State(CameraState[] Cameras, Guid? Selected);

    private sealed record CameraState(
        Guid Id,
        Guid SampleId,
        string Name,
        IwCameraPose View,
        bool Visible,
        CameraLockSettings Locks);

    private readonly Stack<State> undo = [];
    private readonly Stack<State> redo = [];
    private Guid? selectedId;
    /// <summary>
    /// Null makes Save create a new camera; Edit sets it to the camera that Save should overwrite.
    /// </summary>
    private Guid? editingId;

    internal event Action? Changed;

    internal CameraContainer Container { get; }

    internal SceneCamera? Selected
        => Container.Cameras.FirstOrDefault(c => c.UniqueGUID == selectedId);

    internal bool CanUndo => undo.Count > 0;
    internal bool CanRedo => redo.Count > 0;

    internal SceneCameraLibrary(CameraContainer container)
        => Container = container;

    private void NotifyChanged()
    {
        var context = Global.OpenContext;
        // Only replaces the host selection when a camera is selected here and the host does not
        // already select it.
        if (context?.ObjectExec is { } executive && Selected is { } selected && !executive.IsObjectSelected(selected))
        {
            executive.SelectCallbackAddObject(selected, Teltazo.SolidsSharp.Core.SelectAction.ClearSelectionListFirst);
        }

        Changed?.Invoke();
        Global.RepaintAllViews();
    }

    internal void Select(SceneCamera? camera)
    {
        selectedId = camera?.UniqueGUID;
        NotifyChanged();
    }

    internal void Create(CameraDefinition definition)
    {
        if (definition.Active)
        {
            return;
        }

        // Cleared so the next Save creates a new camera instead of overwriting the one last
        // edited.
        editingId = null;
        definition.Start();
    }

    internal void Edit(CameraDefinition definition)
    {
        if (definition.Active || Selected is not { } camera)
        {
            return;
        }

        editingId = camera.UniqueGUID;
        definition.StartFrom(camera.View, camera.Name, camera.LockSettings);
    }

    private State Capture()
        => new(
            [.. Container.Cameras.Select(c =>
                new CameraState(
                    c.UniqueGUID,
                    c.GetChildren().OfType<IwCameraKeyframe>().Single().UniqueGUID,
                    c.Name,
                    c.View,
                    c.IsNodeVisible,
                    c.LockSettings))],
            selectedId);

    internal void SetVisible(SceneCamera? camera, bool visible)
    {
        // Disposed cameras, cameras of another container and unchanged visibility return early, so
        // no empty undo step is pushed.
        if (camera is not { IsDisposed: false } || camera.Parent != Container ||
            camera.IsNodeVisible == visible)
        {
            return;
        }

        undo.Push(Capture());
        redo.Clear();
        camera.IsNodeVisible = visible;
        Container.MarkModified();
        NotifyChanged();
        Global.RepaintAllViews();
    }

    internal void Save(IwCameraPose pose, string name, CameraLockSettings locks)
    {
        var target = Container.Cameras.FirstOrDefault(c => c.UniqueGUID == editingId);
        // The edited camera is gone, for example after a Delete or Undo during the edit, so
        // overwriting it is impossible.
        if (editingId.HasValue && target is null)
        {
            throw new InvalidDataException("The camera was removed while being edited. Cancel and create a new camera.");
        }

        var before = Capture();
        target = Container.Save(pose, name, target, locks);
        selectedId = target.UniqueGUID;
        editingId = null;
        var after = Capture();
        // An apply that leaves the camera unchanged records nothing.
        if (!before.Cameras.AsSpan().SequenceEqual(after.Cameras.AsSpan()))
        {
            undo.Push(before);
            redo.Clear();
        }

        NotifyChanged();
    }

    internal void Delete()
    {
        if (Selected is not { } camera)
        {
            return;
        }

        undo.Push(Capture());
        redo.Clear();
        // The camera leaves the host selection before it is disposed.
        Global.OpenContext?.ObjectExec?.SelectCallbackRemoveObject(camera);
        camera.Dispose();
        selectedId = null;
        Container.MarkModified();
        NotifyChanged();
    }

    private void Restore(Stack<State> from, Stack<State> to)
    {
        if (from.Count == 0)
        {
            return;
        }

        var state = from.Pop();
        // Undo after Delete pops the snapshot taken before the delete, pushes the snapshot without
        // the camera onto redo, and recreates the camera below.
        to.Push(Capture());
        // ToArray takes the list before any Dispose, so the container is not enumerated while
        // cameras are removed.
        foreach (var camera in Container.Cameras.Where(c => state.Cameras.All(s => s.Id != c.UniqueGUID)).ToArray())
        {
            camera.Dispose();
        }

        foreach (var saved in state.Cameras)
        {
            var camera = Container.Cameras.FirstOrDefault(c => c.UniqueGUID == saved.Id);
            if (camera is null)
            {
                // The saved id is reused so later snapshots and the selected id still match this
                // camera.
                camera = new SceneCamera { UniqueGUID = saved.Id };
                Container.AddChild(camera);
                _ = new IwCameraKeyframe(camera) { Id = saved.SampleId, View = saved.View };
            }

            camera.Name = saved.Name;
            camera.View = saved.View;
            camera.IsNodeVisible = saved.Visible;
            camera.LockSettings = saved.Locks;
        }

        selectedId = state.Selected;
        Container.MarkModified();
        NotifyChanged();
    }

    internal void Undo() => Restore(undo, redo);
    internal void Redo() => Restore(redo, undo);

    /// <summary>
    /// Captures the selected camera as a camera composition with a unique name.
    /// Returns null when no camera is selected.
    /// </summary>
    internal IwCameraComposition? CopyTo(AnimationEditor editor)
    {
        if (Selected is not { } camera)
        {
            return null;
        }

        var name = camera.Name;
        // The suffix is always added to the original name: with "Top" and "Top (2)" taken, case
        // ignored, it tries "Top (2)" and then "Top (3)".
        for (var suffix = 2; editor.Sequence.CameraCompositions.Any(
                 c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)); suffix++)
        {
            name = $"{camera.Name} ({suffix})";
        }

        return editor.CaptureComposition(
            camera.View, CompositionCaptureKind.Save, name, camera);
    }
}

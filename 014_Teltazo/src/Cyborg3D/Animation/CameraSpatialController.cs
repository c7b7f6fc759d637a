/*
 * Keeps one sketch-point edit mode for the camera path in step with two sources: the editor's
 * request to edit camera points, and a CameraDefinition that opens the mode while it is active and
 * inspecting. At most one mode is open at a time, and its Ended event clears the editor flag and
 * turns off the inspection that fed it. The syncing flag stops a change from one side from being
 * answered again by the other, and Dispose sets it while tearing down.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Animation;
using System;
using Teltazo.PelsaVia.Animation;
using Teltazo.SolidsSharp.Brep;

namespace Teltazo.Cyborg3D.Animation;

internal sealed class CameraSpatialController : IDisposable
{
    private readonly AnimationEditor editor;
    private readonly PlatformContext context;
    /// <summary>
    /// Null when no edit mode is open; only OpenMode sets it and only ModeEnded clears it.
    /// </summary>
    private CameraSketchEditMode? mode;
    /// <summary>
    /// True while DefinitionChanged or Dispose runs, so ModeEnded and EditorChanged skip their own
    /// reactions to the close those methods trigger.
    /// </summary>
    private bool syncing;
    private bool disposed;

    internal CameraDefinition Definition { get; }

    internal CameraSpatialController(AnimationEditor editor, PlatformContext context,
        Func<IwCamera?> read, Action<IwCamera> apply,
        Action<IwCameraPose, string, CameraLockSettings>? saveCamera = null)
    {
        this.editor = editor;
        this.context = context;
        Definition = new CameraDefinition(editor, read, apply, saveCamera);
        Definition.Changed += DefinitionChanged;
        editor.EditCameraPointsRequested += EditPath;
        editor.Changed += EditorChanged;
    }

    private void EditPath()
    {
        // A second request while editing toggles the mode off.
        if (editor.EditingCameraPoints) { CloseMode(); return; }
        if (context == null || context != Global.OpenContext ||
            !editor.DisplayCameraGraphics || editor.Sequence.CameraKeys.Count == 0) return;
        // Path editing cancels any camera definition in progress, and if the editor does not end
        // up inspecting the path, no mode opens.
        Definition.Cancel();
        editor.InspectCameraPath(true);
        if (!editor.InspectingCameraPath) return;
        OpenMode(null);
        editor.SetStatus("Select a camera eye or target sketch point, then drag its transform gizmo. The timeline selects its keyframe. Undo restores a whole drag.");
    }

    private void OpenMode(CameraDefinition? definition)
    {
        // Guards against pushing a second mode onto the command stack.
        if (mode != null) return;
        mode = new CameraSketchEditMode(editor, context, definition);
        editor.EditingCameraPoints = true;
        mode.Ended += ModeEnded;
        Global.CommandModeController.PushCommandMode(mode);
        editor.Notify();
    }

    private void ModeEnded()
    {
        mode = null;
        editor.EditingCameraPoints = false;
        // Only a close that does not come from a sync turns off the inspection that fed the mode:
        // the definition's if it is active, otherwise the editor's path inspection.
        if (!syncing)
        {
            if (Definition.Active) Definition.Inspect(false);
            else editor.InspectCameraPath(false);
        }
        editor.Notify();
    }

    private void CloseMode() => mode?.Close();

    private void DefinitionChanged()
    {
        if (syncing || disposed) return;
        syncing = true;
        try
        {
            if (Definition.Active && Definition.Inspecting) OpenMode(Definition);
            else CloseMode();
        }
        finally { syncing = false; }
    }

    private void EditorChanged()
    {
        // Only a path-edit mode (no active definition) is closed here, once path inspection,
        // camera track selection or camera graphics go off.
        if (disposed || syncing || mode == null || Definition.Active) return;
        if (!editor.InspectingCameraPath || !editor.CameraTrackSelected ||
            !editor.DisplayCameraGraphics) CloseMode();
    }

    internal void Stop() { Definition.Cancel(); CloseMode(); }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        // Keeps ModeEnded from resetting inspection while CloseMode runs below, and the handlers
        // are removed first so no event reaches a half-disposed controller.
        syncing = true;
        editor.EditCameraPointsRequested -= EditPath;
        editor.Changed -= EditorChanged;
        Definition.Changed -= DefinitionChanged;
        CloseMode();
        Definition.Dispose();
        syncing = false;
    }
}

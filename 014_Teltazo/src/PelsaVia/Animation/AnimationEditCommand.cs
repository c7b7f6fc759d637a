/*
 * Base for animation edits that can be undone: subclasses supply the execute and undo bodies
 * behind Execute and Undo. CanEdit requires a live editor node with no active edit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Teltazo.VPGATopLevelObjects.Animation;
using Teltazo.Cyborg3D.Animation;
namespace Teltazo.PelsaVia.Animation;
internal abstract class AnimationEditCommand
{
    protected abstract void ExecuteInternal();
    protected abstract void UndoInternal();
    protected AnimationEditCommand(AnimationEditor editor) { Editor = editor; }
    internal AnimationEditor Editor { get; }
    internal static bool CanEdit(AnimationEditor editor) =>
        editor is not null && !editor.Node.IsDisposed && !editor.HasActiveEdit;
    internal void Execute() => ExecuteInternal();
    internal void Undo() => UndoInternal();
    /// <summary>
    /// Indexes every channel keyframe on every track, plus camera composition keys, by Id;
    /// ToDictionary throws if two share an Id.
    /// </summary>
    protected Dictionary<Guid,IwAnimationKeyframe> ResolveKeys() => Editor.Sequence.Tracks.SelectMany(t => t.Channels)
        .SelectMany(c => c.Keyframes).Concat(Editor.Sequence.CameraCompositions.SelectMany(c => c.Keys)).ToDictionary(k=>k.Id);
}

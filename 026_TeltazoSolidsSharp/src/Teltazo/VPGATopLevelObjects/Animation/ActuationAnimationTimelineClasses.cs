/*
 * Defines two persisted tree nodes for animation tracks: a collapsed node that carries no fields
 * of its own, and a mirrored-playback settings node holding an enabled flag and an offset. The
 * settings node's Validate checks its own data and child structure first, then hands each
 * return-timing child to that child's own Validate.
 */
using System;
using System.IO;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.VPGATopLevelObjects.Animation;

[Serializable]
[PersistedContract("psiw.animation-track-disabled", 1)]
public sealed class IwAnimationTrackDisabled : GraphNode
{
    public IwAnimationTrackDisabled() : this(null) { }
    public IwAnimationTrackDisabled(GraphNode parent) : base(parent)
    {
        Name = "Track disabled";
        IsCollapsedInTree = true;
    }
}

[Serializable]
[PersistedContract("psiw.animation-track-mirror-settings", 1)]
public sealed class IwAnimationTrackMirrorSettings : GraphNode
{
    [PersistedField(1, "false")] private bool enabled;
    [PersistedField(2, "0")] private double offset;
    public IwAnimationTrackMirrorSettings() : this(null) { }
    public IwAnimationTrackMirrorSettings(GraphNode parent) : base(parent)
    { Name = "Mirrored playback settings"; IsCollapsedInTree = true; }
    public bool Enabled { get => enabled; set => enabled = value; }
    public double Offset { get => offset; set => offset = value; }

    internal void Validate()
    {
        // Throws if any child is not a return-timing node, if there is more than one child, or if
        // offset is NaN, infinite, negative or above 24*60*60, so zero children passes and at most
        // one is allowed.
        if (GetChildren().Any(child => child is not IwAnimationMirrorReturnTiming) || GetChildren().Size > 1
            || !double.IsFinite(offset) || offset < 0 || offset > 24 * 60 * 60)
            throw new InvalidDataException("Invalid mirrored playback settings.");
        // Runs only after the structural checks, so at most one timing child is validated here.
        foreach (IwAnimationMirrorReturnTiming timing in GetChildren().OfType<IwAnimationMirrorReturnTiming>())
            timing.Validate();
    }
}

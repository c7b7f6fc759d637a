/*
 * Graph node that persists whether the animation timeline is open, so the container can keep that
 * flag as one of its children.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.VPGATopLevelObjects;

[Serializable]
[PersistedContract("psiw.vpgatoplevelobjects.animationworkspacestate", 1)]
public sealed class AnimationWorkspaceState : GraphNode
{
    [field: PersistedField(1)]
    public bool IsTimelineOpen { get; set; }

    public AnimationWorkspaceState() : this(null) { }

    public AnimationWorkspaceState(GraphNode parent) : base(parent)
    {
        Name = "Animation workspace";
    }
}

using System;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.VPGATopLevelObjects.Animation;

/// <summary>
/// Flags: values combine bitwise, e.g. Tracks | Keyframes is 5; None is 0 and matches nothing.
/// </summary>
[Flags]
[PersistedEnum("psiw.vpgatoplevelobjects.animation.animationselectionfilter")]
public enum AnimationSelectionFilter
{
    None      = 0,
    Tracks    = 1 << 0,
    Channels  = 1 << 1,
    Keyframes = 1 << 2,
    Segments  = 1 << 3,
    All       = Tracks | Channels | Keyframes | Segments,
    /// <summary>Picks scene objects instead of animation nodes, so no animation kind passes.</summary>
    Scene     = None,
    KeyframesAndSegments = Keyframes | Segments,
    /// <summary>Path handles of spatial keyframes; they are not nodes the selection holds, so
    /// no filter takes this bit.</summary>
    Handle    = 1 << 4
}

namespace Teltazo.VPGATopLevelObjects;
/// <summary>
/// Off is 0, so hidden edges are off by default.
/// </summary>
[PersistedEnum("psiw.vpgatoplevelobjects.renderhiddenedgemode")]
public enum RenderHiddenEdgeMode {
   Off,
   OnTop,
   TransparentOverlay
}

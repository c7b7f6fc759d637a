/*
 * View transform choices for rendering; Agx is the zero default.
 */
namespace Teltazo.VPGATopLevelObjects;

[PersistedEnum("psiw.vpgatoplevelobjects.blenderviewtransform")]
public enum BlenderViewTransform {
   Agx,
   KhronosPbrNeutral,
   Aces20,
   Aces13
}

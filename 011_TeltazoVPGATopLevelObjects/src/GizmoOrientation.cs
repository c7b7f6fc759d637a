/*
 * Frame the gizmo aligns to: geometry, world, screen, or locked; ToGeometry is zero.
 */
namespace Teltazo.VPGATopLevelObjects;

[PersistedEnum("psiw.vpgatoplevelobjects.gizmoorientation")]
public enum GizmoOrientation {
   ToGeometry,
   World,
   Screen,
   Locked
}

/*
 * Three gizmo lock states, each with a Description; ManipStaticGizmo's description spells its name
 * out as ManipulateStaticGizmo.
 */
namespace Teltazo.VPGATopLevelObjects;

using System.ComponentModel;

[PersistedEnum("psiw.vpgatoplevelobjects.gizmolocktoggle")]
public enum GizmoLockToggle {
   [Description("DynamicGizmo")]
   DynamicGizmo,
   [Description("StaticGizmo")]
   StaticGizmo,
   [Description("ManipulateStaticGizmo")]
   ManipStaticGizmo
}

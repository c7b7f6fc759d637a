/*
 * Gizmo drawn as wireframe or as polygons; Wireframe is the zero default.
 */
namespace Teltazo.VPGATopLevelObjects;

using System;

[PersistedEnum("psiw.vpgatoplevelobjects.gizmodisplaytype")]
[Serializable]
public enum GizmoDisplayType {
   Wireframe,
   Polygons,
}

namespace Teltazo.VPGATopLevelObjects;

/// <summary>
/// LastGizmoMove is 0 and is the default constraint type.
/// </summary>
[PersistedEnum("psiw.vpgatoplevelobjects.quickmoveconstrainttype")]
public enum QuickMoveConstraintType {
   LastGizmoMove,
   ClosestWorldPlane,
   Screen,
   ImpliedSurface,
   WorldXAxis,
   WorldYAxis,
   WorldZAxis,
   WorldXYPlane,
   WorldYZPlane,
   WorldZXPlane
}

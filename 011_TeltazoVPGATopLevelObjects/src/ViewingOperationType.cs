/*
 * View operations: arc-ball rotation, panning, or rotation in the screen plane.
 */
namespace Teltazo.VPGATopLevelObjects;

using System;

[PersistedEnum("psiw.vpgatoplevelobjects.viewingoperationtype")]
[Serializable]
public enum ViewingOperationType {
   ArcBallRotation,
   Panning,
   ScreenRotation,
}

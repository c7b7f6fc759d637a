/*
 * Whether construction plane snapping takes points, lines or both; SnapToPointsOnly is zero.
 */
namespace Teltazo.VPGATopLevelObjects;

using System;

[PersistedEnum("psiw.vpgatoplevelobjects.constructionplanesnaptype")]
[Serializable]
public enum ConstructionPlaneSnapType {
   SnapToPointsOnly,
   SnapToPointsAndLines,
   SnapToLinesOnly
}

/*
 * Offset choices: reset, user-defined, object center, or combinations of per-axis minimum, maximum
 * and center; ResetToDefault is zero.
 */
namespace Teltazo.VPGATopLevelObjects;

[PersistedEnum("psiw.vpgatoplevelobjects.objectoffsettype")]
public enum ObjectOffsetType {
   ResetToDefault,
   UserDefined,
   ObjectCenter,
   MinimumXYZ,
   MinimumYZMaxumumX,
   MinimumXZMaximumY,
   MinimumZMaximumXY,
   MinimumXYMaximumZ,
   MinimumYMaximumXZ,
   MaximumXYZ,
   MinimumXMaximumYZ,
   MinimumYCenterXZ,
   MinimumXCenterYZ,
   MinimumZCenterXY,
   MaximumYCenterYZ,
   MaximumXCenterYZ,
   MaximumZCenterXY
}

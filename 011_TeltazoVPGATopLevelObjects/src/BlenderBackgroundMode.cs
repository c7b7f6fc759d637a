/*
 * Background source kinds for a render; Hdri is the zero default.
 */
namespace Teltazo.VPGATopLevelObjects;

[PersistedEnum("psiw.vpgatoplevelobjects.blenderbackgroundmode")]
public enum BlenderBackgroundMode {
   Hdri,
   Image,
   SolidColor,
   VerticalGradient,
   Transparent
}

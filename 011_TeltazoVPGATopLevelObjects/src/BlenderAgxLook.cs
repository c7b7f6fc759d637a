/*
 * Look options from None through rising contrast levels; None is the zero default.
 */
namespace Teltazo.VPGATopLevelObjects;
[PersistedEnum("psiw.vpgatoplevelobjects.blenderagxlook")]
public enum BlenderAgxLook {
   None,
   VeryLowContrast,
   LowContrast,
   MediumLowContrast,
   MediumHighContrast,
   HighContrast,
   VeryHighContrast
}

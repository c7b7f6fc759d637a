/*
 * Tessellation accuracy levels, Undefined (0) then VeryLow through VeryHigh in rising order.
 */
namespace Teltazo.VPGATopLevelObjects;


[PersistedEnum("psiw.vpgatoplevelobjects.tessellationaccuracytype")]
public enum TessellationAccuracyType {
   Undefined,
   VeryLow,
   Low,
   Medium,
   High,
   VeryHigh
}

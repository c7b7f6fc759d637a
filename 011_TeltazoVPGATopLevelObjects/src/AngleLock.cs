/*
 * Lists the angle lock choices, each labelled with a Description text.
 */
namespace Teltazo.VPGATopLevelObjects;

using Teltazo.SolidsSharp.Brep;
using System.ComponentModel;

[PersistedEnum("psiw.vpgatoplevelobjects.anglelock")]
[TypeConverter(typeof(EnumTypeConverter))]
public enum AngleLock {
   /// <summary>
   /// Every90Deg is declared first, so default(AngleLock) is Every90Deg rather than None.
   /// </summary>
   [Description("90 Degree")]
   Every90Deg,
   [Description("None")]
   None,
   [Description("45 Degree")]
   Every45Deg,
   [Description("30 Degree")]
   Every30Deg,
   [Description("15 Degree")]
   Every15Deg,
   [Description("10 Degree")]
   Every10Deg,
   [Description("5 Degree")]
   Every5Deg,
   [Description("1 Degree")]
   Every1Deg
}

/*
 * Length units, each carrying a Description attribute with a display label, with a type converter
 * attached to the whole enum; labels match the names except Microinches, shown as Micro Inches,
 * and NoUnitsSpecified, shown as No Units Specified.
 */
using System.ComponentModel;
using Teltazo.SolidsSharp.Brep;

namespace Teltazo.SolidsSharp.Core;

[PersistedEnum("psiw.solidsharp.core.iwunits")]
[TypeConverter(typeof(EnumTypeConverter))]
public enum IwUnits
{
    /// <summary>
    /// Inches is zero and so the default value; members are not sorted by size, and
    /// NoUnitsSpecified sits between Microinches and Nanometers.
    /// </summary>
    [Description("Inches")] Inches,

    [Description("Millimeters")] Millimeters,

    [Description("Feet")] Feet,

    [Description("Miles")] Miles,

    [Description("Meters")] Meters,

    [Description("Kilometers")] Kilometers,

    [Description("Megameters")] Megameters,

    [Description("Mils")] Mils,

    [Description("Microns")] Microns,

    [Description("Centimeters")] Centimeters,

    [Description("Micro Inches")] Microinches,

    [Description("No Units Specified")] NoUnitsSpecified,

    [Description("Nanometers")] Nanometers,

    [Description("Angstroms")] Angstroms
}

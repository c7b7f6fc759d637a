/*
 * Holds the STEP unit, unit-relationship and measure-with-unit entities as objects that are filled
 * in two passes. First, SetReferences (or SetAsterisk) stores raw entity ids and any literal
 * values. Then ResolveReferences, given a map from id to every parsed entity, swaps those ids for
 * object references. A lookup that finds nothing, or finds the wrong type where a type is checked,
 * leaves the target property as it was, so on a first pass it stays null. Plain unit classes hold
 * no ids, so their resolution step does nothing. ToDisplayString builds a one-line text summary of
 * each entity.
 */
using System.Collections.Generic;

namespace Teltazo.SolidsSharp.StepFileReader
{
    /// <summary>
    /// Represents a CONVERSION_BASED_UNIT entity
    /// </summary>
    internal class ConversionBasedUnit : StepEntity
    {
        /// <summary>
        /// Reference to the measure_with_unit entity
        /// </summary>
        internal StepEntity? ConversionFactor { get; set; }

        /// <summary>
        /// Raw id of the conversion factor entity; it stays 0 until SetReferences runs, and
        /// resolution treats 0 or a negative value as no reference.
        /// </summary>
        private int _conversionFactorId;

        internal ConversionBasedUnit(long id) : base(id, "CONVERSION_BASED_UNIT") 
        {
        }

        /// <summary>
        /// Only records the id; ConversionFactor stays null until ResolveReferences runs with a map
        /// that contains this id.
        /// </summary>
        internal void SetReferences(int conversionFactorId)
        {
            _conversionFactorId = conversionFactorId;
        }

        /// <summary>
        /// Any entity type is accepted, because there is no type check. For example, id 12 with #12
        /// in the map sets ConversionFactor to #12 whatever its class. A missing id or a
        /// non-positive id leaves the property unchanged.
        /// </summary>
        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            if (_conversionFactorId > 0 && entityMap.TryGetValue(_conversionFactorId, out var conversionFactor))
            {
                ConversionFactor = conversionFactor;
            }
        }

        internal override string ToDisplayString()
        {
            // Shows only Id and Name; the resolved conversion factor is not part of the text.
            return $"#'{Id}' CONVERSION_BASED_UNIT '{Name}'";
        }
    }

    /// <summary>
    /// Represents a LENGTH_UNIT entity
    /// </summary>
    internal class LengthUnit : StepEntity
    {
        internal LengthUnit(long id) : base(id, "LENGTH_UNIT") { }

        /// <summary>
        /// Empty because this unit stores no entity ids. The same is true of the other plain unit
        /// classes below, and their display strings are fixed type names with no Id or Name, except
        /// SiUnit.
        /// </summary>
        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap) { }

        internal override string ToDisplayString()
        {
            return "LENGTH_UNIT";
        }
    }

    /// <summary>
    /// Represents a PLANE_ANGLE_UNIT entity
    /// </summary>
    internal class PlaneAngleUnit : StepEntity
    {
        internal PlaneAngleUnit(long id) : base(id, "PLANE_ANGLE_UNIT") { }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap) { }

        internal override string ToDisplayString()
        {
            return "PLANE_ANGLE_UNIT";
        }
    }

    /// <summary>
    /// Represents an SI_UNIT entity
    /// </summary>
    internal class SiUnit : StepEntity
    {
        /// <summary>
        /// Defaults to empty and is stored as given, with no check against known prefixes.
        /// </summary>
        internal string Prefix { get; set; } = "";

        internal SiUnit(long id) : base(id, "SI_UNIT") { }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap) { }

        internal override string ToDisplayString()
        {
            // Joins the parts with single spaces, so Prefix "MILLI" and Name "METRE" give "SI_UNIT
            // MILLI METRE". An empty Prefix leaves two spaces between "SI_UNIT" and the name.
            return "SI_UNIT " + Prefix + " " + Name;
        }
    }

    /// <summary>
    /// Represents a SOLID_ANGLE_UNIT entity
    /// </summary>
    internal class SolidAngleUnit : StepEntity
    {
        internal SolidAngleUnit(long id) : base(id, "SOLID_ANGLE_UNIT") { }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap) { }

        internal override string ToDisplayString()
        {
            return "SOLID_ANGLE_UNIT";
        }
    }

    /// <summary>
    /// Represents an AREA_UNIT entity
    /// </summary>
    internal class AreaUnit : StepEntity
    {
        internal AreaUnit(long id) : base(id, "AREA_UNIT") { }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap) { }

        internal override string ToDisplayString()
        {
            return "AREA_UNIT";
        }
    }

    /// <summary>
    /// Represents a VOLUME_UNIT entity
    /// </summary>
    internal class VolumeUnit : StepEntity
    {
        internal VolumeUnit(long id) : base(id, "VOLUME_UNIT") { }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap) { }

        internal override string ToDisplayString()
        {
            return "VOLUME_UNIT";
        }
    }

    /// <summary>
    /// Represents a MASS_UNIT entity
    /// </summary>
    internal class MassUnit : StepEntity
    {
        internal MassUnit(long id) : base(id, "MASS_UNIT") { }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap) { }

        internal override string ToDisplayString()
        {
            return "MASS_UNIT";
        }
    }

    /// <summary>
    /// Represents a TIME_UNIT entity
    /// </summary>
    internal class TimeUnit : StepEntity
    {
        internal TimeUnit(long id) : base(id, "TIME_UNIT") { }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap) { }

        internal override string ToDisplayString()
        {
            return "TIME_UNIT";
        }
    }

    /// <summary>
    /// Represents a RATIO_UNIT entity
    /// </summary>
    internal class RatioUnit : StepEntity
    {
        internal RatioUnit(long id) : base(id, "RATIO_UNIT") { }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap) { }

        internal override string ToDisplayString()
        {
            return "RATIO_UNIT";
        }
    }

    /// <summary>
    /// Represents a NAMED_UNIT entity
    /// </summary>
    internal class NamedUnit : StepEntity
    {
        /// <summary>
        /// Reference to the dimensional_exponents entity
        /// </summary>
        internal StepEntity? Dimensions { get; set; }

        /// <summary>
        /// Gets or sets if this uses an asterisk placeholder rather than a reference
        /// </summary>
        internal bool UsesAsterisk { get; set; }

        /// <summary>
        /// Raw id of the dimensional exponents entity. It is 0 by default and -1 after SetAsterisk,
        /// and the positive-only test in ResolveReferences skips both values.
        /// </summary>
        private int _dimensionsId;

        internal NamedUnit(long id) : base(id, "NAMED_UNIT") 
        {
        }

        internal void SetReferences(int dimensionsId)
        {
            _dimensionsId = dimensionsId;
        }

        /// <summary>
        /// Forces the id to -1, so a later ResolveReferences leaves Dimensions null even if
        /// SetReferences was called before. Calling SetReferences afterwards replaces the id, but
        /// UsesAsterisk stays true.
        /// </summary>
        internal void SetAsterisk()
        {
            UsesAsterisk = true;
            _dimensionsId = -1;
        }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            // Accepts whatever entity the id maps to, with no type check on the dimensions entity.
            if (_dimensionsId > 0 && entityMap.TryGetValue(_dimensionsId, out var dimensions))
            {
                Dimensions = dimensions;
            }
        }

        internal override string ToDisplayString()
        {
            return $"NAMED_UNIT";
        }
    }

    /// <summary>
    /// Represents a REPRESENTATION_RELATIONSHIP entity
    /// </summary>
    internal class RepresentationRelationship : StepEntity
    {
        /// <summary>
        /// Protected so that relationship subtypes built through the entityType constructor
        /// parameter can use the raw ids. ToDisplayString prints these ids directly.
        /// </summary>
        protected int _rep1Id;
        protected int _rep2Id;

        /// <summary>
        /// Reference to the first shape representation
        /// </summary>
        internal ShapeRepresentation? Rep1 { get; set; }

        /// <summary>
        /// Reference to the second shape representation
        /// </summary>
        internal ShapeRepresentation? Rep2 { get; set; }

        internal string Description { get; set; } = "";

        /// <summary>
        /// The optional entityType lets derived relationship kinds reuse this storage and
        /// resolution under their own type name.
        /// </summary>
        internal RepresentationRelationship(long id, string entityType = "REPRESENTATION_RELATIONSHIP") : base(id, entityType) { }

        internal void SetReferences(int rep1Id, int rep2Id)
        {
            _rep1Id = rep1Id;
            _rep2Id = rep2Id;
        }

        /// <summary>
        /// Each side resolves on its own. A non-positive id, a missing id or a target that is not a
        /// ShapeRepresentation leaves that side unchanged, so Rep1 can be set while Rep2 stays
        /// null.
        /// </summary>
        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            // Resolve Rep1
            if (_rep1Id > 0 && entityMap.TryGetValue(_rep1Id, out var rep1) && rep1 is ShapeRepresentation sr1)
            {
                Rep1 = sr1;
            }

            // Resolve Rep2
            if (_rep2Id > 0 && entityMap.TryGetValue(_rep2Id, out var rep2) && rep2 is ShapeRepresentation sr2)
            {
                Rep2 = sr2;
            }
        }

        internal override string ToDisplayString()
        {
            // Prints the raw ids rather than the resolved objects, so the text is the same before
            // and after resolution. For example, ids 5 and 9 give "... ShapeReps #'5' #'9'"
            // followed by two spaces and the Description.
            return $"#'{Id}' REPRESENTATION_RELATIONSHIP '{Name}' - ShapeReps #'{_rep1Id}' #'{_rep2Id}'  {Description}";
        }

    }

    /// <summary>
    /// Represents a LENGTH_MEASURE_WITH_UNIT entity
    /// </summary>
    internal class LengthMeasureWithUnit : StepEntity
    {
        /// <summary>
        /// The measure value component
        /// </summary>
        internal double ValueComponent { get; set; }

        /// <summary>
        /// Reference to the unit component (CONVERSION_BASED_UNIT or UNCERTAINTY_MEASURE_WITH_UNIT)
        /// </summary>
        internal StepEntity? UnitComponent { get; set; }

        /// <summary>
        /// -1 means no unit. Unlike the positive-only checks above, 0 and other negative values
        /// still go to the map lookup.
        /// </summary>
        private int _unitComponentRef = -1;

        internal LengthMeasureWithUnit(long id) : base(id, "LENGTH_MEASURE_WITH_UNIT") { }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            // Checks the key and then indexes it, and accepts any entity type. For example, a ref
            // of 7 with #7 in the map sets UnitComponent to #7.
            if (_unitComponentRef != -1 && entityMap.ContainsKey(_unitComponentRef))
            {
                UnitComponent = entityMap[_unitComponentRef];
            }
        }

        internal override string ToDisplayString()
        {
            return $"LENGTH_MEASURE_WITH_UNIT: {ValueComponent}";
        }

        /// <summary>
        /// The numeric value is usable at once; only the unit waits for ResolveReferences.
        /// </summary>
        internal void SetReferences(double valueComponent, int unitComponentRef)
        {
            ValueComponent = valueComponent;
            _unitComponentRef = unitComponentRef;
        }
    }

    /// <summary>
    /// Represents a PLANE_ANGLE_MEASURE_WITH_UNIT entity
    /// </summary>
    internal class PlaneAngleMeasureWithUnit : StepEntity
    {
        /// <summary>
        /// The angle measure value component
        /// </summary>
        internal double ValueComponent { get; set; }

        /// <summary>
        /// Reference to the unit component (typically wrapped in CONVERSION_BASED_UNIT)
        /// </summary>
        internal StepEntity? UnitComponent { get; set; }

        /// <summary>
        /// Same -1 sentinel as the length measure; resolution takes any entity type, with no check
        /// that it is an angle unit.
        /// </summary>
        private int _unitComponentRef = -1;

        internal PlaneAngleMeasureWithUnit(long id) : base(id, "PLANE_ANGLE_MEASURE_WITH_UNIT") { }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            if (_unitComponentRef != -1 && entityMap.ContainsKey(_unitComponentRef))
            {
                UnitComponent = entityMap[_unitComponentRef];
            }
        }

        internal override string ToDisplayString()
        {
            return $"PLANE_ANGLE_MEASURE_WITH_UNIT: {ValueComponent}";
        }

        internal void SetReferences(double valueComponent, int unitComponentRef)
        {
            ValueComponent = valueComponent;
            _unitComponentRef = unitComponentRef;
        }
    }

    /// <summary>
    /// Represents a UNCERTAINTY_MEASURE_WITH_UNIT entity
    /// </summary>
    internal class UncertaintyMeasureWithUnit : StepEntity
    {
        /// <summary>
        /// The measure value component
        /// </summary>
        internal double ValueComponent { get; set; }

        /// <summary>
        /// Reference to the unit component
        /// </summary>
        internal StepEntity? UnitComponent { get; set; }

        /// <summary>
        /// The uncertainty type (e.g., "distance_accuracy_value")
        /// </summary>
        internal string UncertaintyType { get; set; } = "";

        /// <summary>
        /// Description of the measure
        /// </summary>
        internal string Description { get; set; } = "";

        /// <summary>
        /// Same -1 sentinel and untyped resolution as the other measure classes.
        /// </summary>
        private int _unitComponentRef = -1;

        internal UncertaintyMeasureWithUnit(long id) : base(id, "UNCERTAINTY_MEASURE_WITH_UNIT") { }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            if (_unitComponentRef != -1 && entityMap.ContainsKey(_unitComponentRef))
            {
                UnitComponent = entityMap[_unitComponentRef];
            }
        }

        internal override string ToDisplayString()
        {
            // An empty UncertaintyType shows as "()" after the value.
            return $"UNCERTAINTY_MEASURE_WITH_UNIT: {ValueComponent} ({UncertaintyType})";
        }


        /// <summary>
        /// Sets only the value and the unit id; UncertaintyType and Description are set through
        /// their own properties.
        /// </summary>
        internal void SetReferences(double valueComponent, int unitComponentRef)
        {
            ValueComponent = valueComponent;
            _unitComponentRef = unitComponentRef;
        }
    }

    /// <summary>
    /// Represents an AREA_MEASURE_WITH_UNIT entity
    /// </summary>
    internal class AreaMeasureWithUnit : StepEntity
    {
        internal double ValueComponent { get; set; }
        internal StepEntity? UnitComponent { get; set; }

        /// <summary>
        /// Uses the same sentinel and resolution pattern as LengthMeasureWithUnit.
        /// </summary>
        private int _unitComponentRef = -1;

        internal AreaMeasureWithUnit(long id) : base(id, "AREA_MEASURE_WITH_UNIT") { }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            if (_unitComponentRef != -1 && entityMap.ContainsKey(_unitComponentRef))
            {
                UnitComponent = entityMap[_unitComponentRef];
            }
        }

        internal override string ToDisplayString()
        {
            return $"AREA_MEASURE_WITH_UNIT: {ValueComponent}";
        }

        internal void SetReferences(double valueComponent, int unitComponentRef)
        {
            ValueComponent = valueComponent;
            _unitComponentRef = unitComponentRef;
        }
    }

    /// <summary>
    /// Represents a VOLUME_MEASURE_WITH_UNIT entity
    /// </summary>
    internal class VolumeMeasureWithUnit : StepEntity
    {
        internal double ValueComponent { get; set; }
        internal StepEntity? UnitComponent { get; set; }

        /// <summary>
        /// Uses the same sentinel and resolution pattern as LengthMeasureWithUnit.
        /// </summary>
        private int _unitComponentRef = -1;

        internal VolumeMeasureWithUnit(long id) : base(id, "VOLUME_MEASURE_WITH_UNIT") { }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            if (_unitComponentRef != -1 && entityMap.ContainsKey(_unitComponentRef))
            {
                UnitComponent = entityMap[_unitComponentRef];
            }
        }

        internal override string ToDisplayString()
        {
            return $"VOLUME_MEASURE_WITH_UNIT: {ValueComponent}";
        }

        internal void SetReferences(double valueComponent, int unitComponentRef)
        {
            ValueComponent = valueComponent;
            _unitComponentRef = unitComponentRef;
        }
    }

    /// <summary>
    /// Represents a MASS_MEASURE_WITH_UNIT entity
    /// </summary>
    internal class MassMeasureWithUnit : StepEntity
    {
        internal double ValueComponent { get; set; }
        internal StepEntity? UnitComponent { get; set; }

        /// <summary>
        /// Uses the same sentinel and resolution pattern as LengthMeasureWithUnit.
        /// </summary>
        private int _unitComponentRef = -1;

        internal MassMeasureWithUnit(long id) : base(id, "MASS_MEASURE_WITH_UNIT") { }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            if (_unitComponentRef != -1 && entityMap.ContainsKey(_unitComponentRef))
            {
                UnitComponent = entityMap[_unitComponentRef];
            }
        }

        internal override string ToDisplayString()
        {
            return $"MASS_MEASURE_WITH_UNIT: {ValueComponent}";
        }

        internal void SetReferences(double valueComponent, int unitComponentRef)
        {
            ValueComponent = valueComponent;
            _unitComponentRef = unitComponentRef;
        }
    }

    /// <summary>
    /// Represents a DIMENSIONAL_EXPONENTS entity
    /// </summary>
    internal class DimensionalExponents : StepEntity
    {
        /// <summary>
        /// The exponents are doubles set directly on the properties, and this entity holds no
        /// references.
        /// </summary>
        internal double LengthExponent { get; set; }
        internal double MassExponent { get; set; }
        internal double TimeExponent { get; set; }
        internal double ElectricCurrentExponent { get; set; }
        internal double ThermodynamicTemperatureExponent { get; set; }
        internal double AmountOfSubstanceExponent { get; set; }
        internal double LuminousIntensityExponent { get; set; }

        internal DimensionalExponents(long id) : base(id, "DIMENSIONAL_EXPONENTS") { }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap) { }

        internal override string ToDisplayString()
        {
            // Shows only the length, mass and time exponents. For example, 1, 0 and 0 give
            // "DIMENSIONAL_EXPONENTS: L1 M0 T0".
            return $"DIMENSIONAL_EXPONENTS: L{LengthExponent} M{MassExponent} T{TimeExponent}";
        }
    }
}

/*
 * Pairs a unit entity of any type with an exponent; the unit is looked up from its raw ID during
 * ResolveReferences.
 */
namespace Teltazo.SolidsSharp.StepFileReader
{
    /// <summary>
    /// Represents a single element within a DERIVED_UNIT STEP Entity.
    /// </summary>
    internal class DerivedUnitElement : StepEntity
    {
        internal StepEntity? Unit { get; set; }
        internal double Exponent { get; set; } = 0.0;

        private int _unitId;

        internal DerivedUnitElement(long id) : base(id, "DERIVED_UNIT_ELEMENT") { }

        internal void SetReferences(int unitId)
        {
            _unitId = unitId;
        }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            if (entityMap.TryGetValue(_unitId, out StepEntity? unitEntity))
                Unit = unitEntity;
        }

        internal override string ToDisplayString()
        {
            // Prints the stored raw unit ID rather than the resolved Unit, so it works before
            // resolution: unit 12 with exponent -2 reads Unit#12 ^ -2.
            return $"DERIVED_UNIT_ELEMENT - Unit#{_unitId} ^ {Exponent}";
        }
    }
}

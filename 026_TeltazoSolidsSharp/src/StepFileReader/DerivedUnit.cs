/*
 * Collects the derived unit elements of one unit. SetReferences records their IDs, and
 * ResolveReferences rebuilds the element list from the entity map.
 */
namespace Teltazo.SolidsSharp.StepFileReader
{
    /// <summary>
    /// Represents a DERIVED_UNIT STEP Entity composed of one or more derived unit elements.
    /// </summary>
    internal class DerivedUnit : StepEntity
    {
        internal List<DerivedUnitElement> Elements { get; set; } = [];

        private List<long> _elementIds = [];

        internal DerivedUnit(long id) : base(id, "DERIVED_UNIT") { }

        internal void SetReferences(List<long> elementIds)
        {
            _elementIds = elementIds;
        }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            Elements.Clear();
            foreach (long elementIdToResolve in _elementIds)
            {
                // Only DerivedUnitElement objects are kept. Missing IDs and other entity types are
                // dropped, so three IDs with one wrong type give two elements.
                if (entityMap.TryGetValue(elementIdToResolve, out StepEntity? elementReference) &&
                    elementReference is DerivedUnitElement element)
                    Elements.Add(element);
            }
        }

        internal override string ToDisplayString()
        {
            return $"DERIVED_UNIT with {Elements.Count} elements";
        }
    }
}

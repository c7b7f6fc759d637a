/*
 * Holds STEP context entities. The unit and uncertainty contexts keep id lists given through
 * SetReferences and turn them into entity lists when ResolveReferences runs, skipping ids not in
 * the map. RepresentationContext holds only two strings and has nothing to resolve.
 */
namespace Teltazo.SolidsSharp.StepFileReader
{
    // Context for global unit assigned entities
    internal class GlobalUnitAssignedContext : StepEntity
    {
        /// <summary>
        /// Stays empty until ResolveReferences fills it from the stored ids.
        /// </summary>
        internal List<StepEntity> Units { get; set; } = new List<StepEntity>();
        private List<long> _unitIds = new List<long>();

        internal GlobalUnitAssignedContext(long id) : base(id, "GLOBAL_UNIT_ASSIGNED_CONTEXT")
        {
        }

        internal void SetReferences(List<long> unitIds)
        {
            // Keeps the caller's list rather than a copy.
            _unitIds = unitIds;
        }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            // Cleared before refilling so calling resolution again gives no duplicates.
            Units.Clear();
            foreach (var unitId in _unitIds)
            {
                // Unknown ids are skipped; ids 5 and 9 with only 5 in the map give one unit, shown
                // as "with 1 units".
                if (entityMap.TryGetValue(unitId, out var unit))
                {
                    Units.Add(unit);
                }
            }
        }

        internal override string ToDisplayString()
        {
            return $"GLOBAL_UNIT_ASSIGNED_CONTEXT with {Units.Count} units";
        }
    }

    // Context for uncertainty information
    internal class GlobalUncertaintyAssignedContext : StepEntity
    {
        internal List<StepEntity> Uncertainties { get; set; } = new List<StepEntity>();
        private List<long> _uncertaintyIds = new List<long>();

        internal GlobalUncertaintyAssignedContext(long id) : base(id, "GLOBAL_UNCERTAINTY_ASSIGNED_CONTEXT")
        {
        }

        internal void SetReferences(List<long> uncertaintyIds)
        {
            _uncertaintyIds = uncertaintyIds;
        }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            // Same clear-and-refill pattern as the unit context, so unmatched ids are skipped and
            // repeats do not duplicate.
            Uncertainties.Clear();
            foreach (var uncertaintyId in _uncertaintyIds)
            {
                if (entityMap.TryGetValue(uncertaintyId, out var uncertainty))
                {
                    Uncertainties.Add(uncertainty);
                }
            }
        }

        internal override string ToDisplayString()
        {
            return $"GLOBAL_UNCERTAINTY_ASSIGNED_CONTEXT with {Uncertainties.Count} uncertainties";
        }
    }

    // Basic representation context marker
    internal class RepresentationContext : StepEntity
    {
        internal string ContextIdentifier { get; set; }
        internal string ContextType { get; set; }

        internal RepresentationContext(long id) : base(id, "REPRESENTATION_CONTEXT")
        {
        }

        /// <summary>
        /// Nothing to look up, since this entity only stores text fields.
        /// </summary>
        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            // No direct references to resolve
        }

        internal override string ToDisplayString()
        {
            // Unset strings print as empty quotes, because null interpolates as an empty string.
            return $"REPRESENTATION_CONTEXT '{ContextIdentifier}' / '{ContextType}'";
        }
    }
}

/*
 * Models STEP entities that keep parsed data plus numeric reference ids, and later turn those ids
 * into entity objects. A ComplexEntity resolves by handing the map to each of its SubEntity parts
 * in turn. Each part first resolves its own Entity if one is set, then rebuilds its References
 * list from its stored ids. GenericStepEntity keeps raw Data text and does the same id lookup
 * directly. SetReferenceIds must be called before ResolveReferences for any references to appear,
 * and ids absent from the map are skipped silently.
 */
namespace Teltazo.SolidsSharp.StepFileReader
{
    internal class ComplexEntity : StepEntity
    {
        internal List<SubEntity> SubEntities { get; set; } = new List<SubEntity>();
        internal string RawLine { get; set; }

        internal ComplexEntity(long id) : base(id, "COMPLEX_ENTITY")
        {
        }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            foreach (var sub in SubEntities)
            {
                sub.ResolveReferences(entityMap);
            }
        }

        internal override string ToDisplayString()
        {
            // Joins the type names in list order, so parts "A" and "B" display as "with 2 types: A
            // + B".
            var types = string.Join(" + ", SubEntities.Select(s => s.EntityType));
            return $"#'{Id}' COMPLEX_ENTITY with {SubEntities.Count} types: {types}";
        }

        // Get the primary representation entity (the last one in the complex entity)
        internal SubEntity? GetPrimarySubEntity()
        {
            // Returns null when the list is empty, so callers must check before use.
            return SubEntities.LastOrDefault();
        }

        // Check if this complex entity contains a specific type
        internal bool HasType(string entityType)
        {
            // Matching ignores case, so "axis2_placement_3d" matches a part typed
            // "AXIS2_PLACEMENT_3D".
            return SubEntities.Any(s => s.EntityType.Equals(entityType, StringComparison.OrdinalIgnoreCase));
        }
    }

    internal class SubEntity
    {
        internal string EntityType { get; set; }
        internal List<string> Parameters { get; set; } = new List<string>();
        private List<long> _referenceIds = new List<long>();
        internal List<StepEntity> References { get; set; } = new List<StepEntity>();
        internal StepEntity Entity { get; set; } // Resolved entity if applicable

        internal SubEntity(string entityType)
        {
            EntityType = entityType;
        }

        internal void SetReferenceIds(List<long> referenceIds)
        {
            // Stores the caller's list itself, so later changes to that list affect the next
            // resolution.
            _referenceIds = referenceIds;
        }

        internal void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            if (Entity != null)
            {
                Entity.ResolveReferences(entityMap);
            }
            
            // Clearing first keeps repeated resolution from adding the same entities twice.
            References.Clear();
            foreach (var refId in _referenceIds)
            {
                // Ids not found are dropped, so References can be shorter than the id list, though
                // it keeps the id order.
                if (entityMap.TryGetValue(refId, out var refEntity))
                {
                    References.Add(refEntity);
                }
            }
        }
    }

    internal class GenericStepEntity : StepEntity
    {
        internal string Data { get; set; }
        private List<long> _referenceIds = new List<long>();
        internal List<StepEntity> References { get; set; } = new List<StepEntity>();
        internal string RawLine { get; set; }

        internal GenericStepEntity(long id, string entityType) : base(id, entityType)
        {
        }

        internal void SetReferenceIds(List<long> referenceIds)
        {
            _referenceIds = referenceIds;
        }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            // Same rebuild as in SubEntity: clear, then add each id found in the map, skipping the
            // rest.
            References.Clear();
            foreach (var refId in _referenceIds)
            {
                if (entityMap.TryGetValue(refId, out var refEntity))
                {
                    References.Add(refEntity);
                }
            }
        }

        internal override string ToDisplayString()
        {
            return $"{EntityType}: {Data} (refs: {References.Count})";
        }
    }
}

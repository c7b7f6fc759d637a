/*
 * Holds a security classification's purpose and its level. The level starts as a raw ID from
 * SetReferences and becomes a SecurityClassificationLevel in ResolveReferences.
 */
namespace Teltazo.SolidsSharp.StepFileReader
{
    /// <summary>
    /// Represents a SECURITY_CLASSIFICATION STEP Entity.
    /// </summary>
    internal class SecurityClassification : StepEntity
    {
        internal string Purpose { get; set; } = "";
        internal SecurityClassificationLevel? SecurityLevel { get; set; }

        private int _securityLevelId;

        internal SecurityClassification(long id) : base(id, "SECURITY_CLASSIFICATION") { }

        internal void SetReferences(int securityLevelId)
        {
            _securityLevelId = securityLevelId;
        }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            if (entityMap.TryGetValue(_securityLevelId, out StepEntity? referenceEntity) &&
                referenceEntity is SecurityClassificationLevel securityLevel)
                SecurityLevel = securityLevel;
        }

        internal override string ToDisplayString()
        {
            // Shows the level by its Name in brackets, or Unknown Level if the ID did not resolve
            // to a SecurityClassificationLevel.
            return $"SECURITY_CLASSIFICATION '{Id}' '{Name}' - {Purpose} [{SecurityLevel?.Name ?? "Unknown Level"}]";
        }
    }
}

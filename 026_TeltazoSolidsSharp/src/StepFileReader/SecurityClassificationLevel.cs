/*
 * A classification level entity that carries only its inherited ID and name and references nothing
 * else.
 */
namespace Teltazo.SolidsSharp.StepFileReader
{
    /// <summary>
    /// Represents a SECURITY_CLASSIFICATION_LEVEL STEP Entity.
    /// </summary>
    internal class SecurityClassificationLevel : StepEntity
    {
        internal SecurityClassificationLevel(long id) : base(id, "SECURITY_CLASSIFICATION_LEVEL") { }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            // No references to resolve
        }

        internal override string ToDisplayString()
        {
            return $"SECURITY_CLASSIFICATION_LEVEL '{Id}' '{Name}'";
        }
    }
}

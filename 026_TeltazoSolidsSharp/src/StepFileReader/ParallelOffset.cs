namespace Teltazo.SolidsSharp.StepFileReader;

/// <summary>
/// Parallel offset with no links to resolve; only its id and name are shown.
/// </summary>
internal class ParallelOffset(long id) : StepEntity(id, "PARALLEL_OFFSET")
{
    internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
    {
        // Basic implementation - no references to resolve for base PARALLEL_OFFSET
    }

    internal override string ToDisplayString()
    {
        return $"#'{Id}' PARALLEL_OFFSET '{Name}'";
    }
}

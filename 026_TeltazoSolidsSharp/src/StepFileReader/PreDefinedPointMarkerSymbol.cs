/*
 * A marker symbol that point styles refer to. It references no other entity, so resolution does
 * nothing and only the id and name are displayed.
 */
namespace Teltazo.SolidsSharp.StepFileReader;

internal class PreDefinedPointMarkerSymbol(long id) : StepEntity(id, "PRE_DEFINED_POINT_MARKER_SYMBOL")
{
    internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
    {
        // No references to resolve for PRE_DEFINED_POINT_MARKER_SYMBOL
    }

    internal override string ToDisplayString()
    {
        return $"PRE_DEFINED_POINT_MARKER_SYMBOL '{Id}' '{Name}'";
    }
}

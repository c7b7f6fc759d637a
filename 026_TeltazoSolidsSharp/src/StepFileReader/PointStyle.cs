/*
 * Describes how points are drawn: a marker symbol, a size and an RGB colour. SetReferences stores
 * the marker and colour as ids, and ResolveReferences resolves them from the entity map.
 */
namespace Teltazo.SolidsSharp.StepFileReader;

internal class PointStyle(long id) : StepEntity(id, "POINT_STYLE")
{
    private int _markerId;
    private int _colourId;

    internal PreDefinedPointMarkerSymbol Marker { get; set; } = null!;
    /// <summary>
    /// Size is not set by either SetReferences or ResolveReferences in this class.
    /// </summary>
    internal double Size { get; set; }
    internal ColourRgb Colour { get; set; } = null!;

    internal void SetReferences(int markerId, int colourId)
    {
        _markerId = markerId;
        _colourId = colourId;
    }

    internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
    {
        // The marker and the colour are each resolved only when found and of the expected type;
        // otherwise the property is left as it was.
        if (entityMap.TryGetValue(_markerId, out StepEntity? marker))
        {
            if (marker is PreDefinedPointMarkerSymbol preDefinedMarker)
            {
                Marker = preDefinedMarker;
            }
        }

        if (entityMap.TryGetValue(_colourId, out StepEntity? colour))
        {
            if (colour is ColourRgb colourRgb)
            {
                Colour = colourRgb;
            }
        }
    }

    internal override string ToDisplayString()
    {
        // Uses "Unknown Marker" while Marker is null.
        return $"#'{Id}' POINT_STYLE '{Name}' - {Marker?.Name ?? "Unknown Marker"} size {Size}";
    }
}

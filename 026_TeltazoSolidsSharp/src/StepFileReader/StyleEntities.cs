/*
 * Describes STEP presentation styles as entities that point at each other by id: styled items,
 * style assignments, surface style usage and side styles, fill area styles and fill colours. Every
 * class follows the same two steps. SetReferences records a name where there is one plus the raw
 * ids, with -1 or an empty list meaning none. ResolveReferences, run once the entity map is
 * complete, swaps the ids for the entities found there. Links are typed only as StepEntity, so any
 * entity kind is accepted. FillAreaStyleColour is the one class that inspects what it received,
 * reporting its colour as RGB channels, a hex string or a predefined name.
 */
namespace Teltazo.SolidsSharp.StepFileReader;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Represents a STYLED_ITEM entity - assigns visual styles to geometric items
/// </summary>
internal class StyledItem : StepEntity
{
    internal StepEntity? Item { get; set; }
    internal List<StepEntity> Styles { get; set; } = new();
    /// <summary>
    /// -1 marks "no item", so the lookup is skipped; SetReferences overwrites it with the parsed
    /// id.
    /// </summary>
    private int _itemRef = -1;
    private List<long> _styleRefs = new();

    internal StyledItem(long id) : base(id, "STYLED_ITEM")
    {
    }

    internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
    {
        if (_itemRef != -1 && entityMap.ContainsKey(_itemRef))
        {
            Item = entityMap[_itemRef];
        }

        // Styles is rebuilt as a new list on every resolve, in reference order, with unknown ids
        // left out; a missing id raises no error.
        Styles = _styleRefs
            .Where(id => entityMap.ContainsKey(id))
            .Select(id => entityMap[id])
            .ToList();
    }

    internal override string ToDisplayString()
    {
        return $"#'{Id}' STYLED_ITEM '{Name}' with {Styles.Count} styles";
    }

    /// <summary>
    /// name is optional and defaults to empty. A null styleRefs is replaced by an empty list so
    /// ResolveReferences always has something to iterate.
    /// </summary>
    internal void SetReferences(int itemRef, List<long> styleRefs, string name = "")
    {
        _itemRef = itemRef;
        _styleRefs = styleRefs ?? new List<long>();
        Name = name;
    }
}

/// <summary>
/// Represents a PRESENTATION_STYLE_ASSIGNMENT entity - assigns styles to geometric items
/// </summary>
internal class PresentationStyleAssignment : StepEntity
{
    internal List<StepEntity> Styles { get; set; } = new();
    private List<long> _styleRefs = new();

    internal PresentationStyleAssignment(long id) : base(id, "PRESENTATION_STYLE_ASSIGNMENT")
    {
    }

    internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
    {
        // Same rebuild as in StyledItem; a style id that appears twice contributes its entity
        // twice.
        Styles = _styleRefs
            .Where(id => entityMap.ContainsKey(id))
            .Select(id => entityMap[id])
            .ToList();
    }

    internal override string ToDisplayString()
    {
        return $"PRESENTATION_STYLE_ASSIGNMENT with {Styles.Count} styles";
    }

    internal void SetReferences(List<long> styleRefs)
    {
        _styleRefs = styleRefs ?? new List<long>();
    }
}

/// <summary>
/// Represents a SURFACE_STYLE_USAGE entity - defines how a surface should be rendered
/// </summary>
internal class SurfaceStyleUsage : StepEntity
{
    internal StepEntity? Style { get; set; }
    internal string Side { get; set; } = "";
    private int _styleRef = -1;

    internal SurfaceStyleUsage(long id) : base(id, "SURFACE_STYLE_USAGE")
    {
    }

    internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
    {
        if (_styleRef != -1 && entityMap.ContainsKey(_styleRef))
        {
            Style = entityMap[_styleRef];
        }
    }

    internal override string ToDisplayString()
    {
        return $"SURFACE_STYLE_USAGE side: {Side}";
    }

    /// <summary>
    /// side is stored as the text given, with no check against a set of allowed values.
    /// </summary>
    internal void SetReferences(string side, int styleRef)
    {
        Side = side;
        _styleRef = styleRef;
    }
}

/// <summary>
/// Represents a SURFACE_SIDE_STYLE entity
/// </summary>
internal class SurfaceSideStyle : StepEntity
{
    internal List<StepEntity> Styles { get; set; } = new();
    private List<long> _styleRefs = new();

    internal SurfaceSideStyle(long id) : base(id, "SURFACE_SIDE_STYLE")
    {
    }

    internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
    {
        Styles = _styleRefs
            .Where(id => entityMap.ContainsKey(id))
            .Select(id => entityMap[id])
            .ToList();
    }

    internal override string ToDisplayString()
    {
        return $"#'{Id}' SURFACE_SIDE_STYLE '{Name}' with {Styles.Count} styles";
    }

    internal void SetReferences(string name, List<long> styleRefs)
    {
        Name = name;
        _styleRefs = styleRefs ?? new List<long>();
    }
}

/// <summary>
/// Represents a SURFACE_STYLE_FILL_AREA entity
/// </summary>
internal class SurfaceStyleFillArea : StepEntity
{
    internal StepEntity? FillArea { get; set; }
    private int _fillAreaRef = -1;

    internal SurfaceStyleFillArea(long id) : base(id, "SURFACE_STYLE_FILL_AREA")
    {
    }

    internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
    {
        if (_fillAreaRef != -1 && entityMap.ContainsKey(_fillAreaRef))
        {
            FillArea = entityMap[_fillAreaRef];
        }
    }

    internal override string ToDisplayString()
    {
        return "SURFACE_STYLE_FILL_AREA";
    }

    internal void SetReferences(int fillAreaRef)
    {
        _fillAreaRef = fillAreaRef;
    }
}

/// <summary>
/// Represents a FILL_AREA_STYLE entity
/// </summary>
internal class FillAreaStyle : StepEntity
{
    internal List<StepEntity> FillStyles { get; set; } = new();
    private List<long> _fillStyleRefs = new();

    internal FillAreaStyle(long id) : base(id, "FILL_AREA_STYLE")
    {
    }

    internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
    {
        FillStyles = _fillStyleRefs
            .Where(id => entityMap.ContainsKey(id))
            .Select(id => entityMap[id])
            .ToList();
    }

    internal override string ToDisplayString()
    {
        return $"#'{Id}' FILL_AREA_STYLE '{Name}' with {FillStyles.Count} styles";
    }

    internal void SetReferences(string name, List<long> fillStyleRefs)
    {
        Name = name;
        _fillStyleRefs = fillStyleRefs ?? new List<long>();
    }
}

/// <summary>
/// Represents a FILL_AREA_STYLE_COLOUR entity
/// </summary>
internal class FillAreaStyleColour : StepEntity
{
    internal StepEntity? FillColour { get; set; }
    private int _fillColourRef = -1;

    internal FillAreaStyleColour(long id) : base(id, "FILL_AREA_STYLE_COLOUR")
    {
    }

    internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
    {
        if (_fillColourRef != -1 && entityMap.ContainsKey(_fillColourRef))
        {
            FillColour = entityMap[_fillColourRef];
        }
    }

    internal override string ToDisplayString()
    {
        // Appends the colour summary from GetColorInfo, so an unresolved colour shows [no color].
        var colorInfo = GetColorInfo();
        return $"#'{Id}' FILL_AREA_STYLE_COLOUR '{Name}' {colorInfo}";
    }

    /// <summary>
    /// Gets color information as a readable string
    /// </summary>
    internal string GetColorInfo()
    {
        if (FillColour == null)
            return "[no color]";

        // The pattern arms are tried in order. An RGB colour prints its three channels to three
        // decimals, a predefined colour prints its name, and any other resolved entity prints only
        // its EntityType.
        return FillColour switch
        {
            ColourRgb rgb => $"RGB({rgb.Red:F3}, {rgb.Green:F3}, {rgb.Blue:F3})",
            DraughtingPreDefinedColour predef => $"Predefined({predef.Name})",
            _ => $"Color({FillColour.EntityType})"
        };
    }

    /// <summary>
    /// Gets RGB values if the colour is an RGB colour, null otherwise
    /// </summary>
    internal (double Red, double Green, double Blue)? GetRgbValues()
    {
        // Returns a nullable tuple so callers can tell a non-RGB or unresolved colour (null) apart
        // from black (0, 0, 0).
        return FillColour is ColourRgb rgb ? (rgb.Red, rgb.Green, rgb.Blue) : null;
    }

    /// <summary>
    /// Gets the predefined colour name if this is a predefined colour
    /// </summary>
    internal string? GetPredefinedColorName()
    {
        return FillColour is DraughtingPreDefinedColour predef ? predef.Name : null;
    }

    /// <summary>
    /// Checks if this colour matches specific RGB values (with tolerance)
    /// </summary>
    internal bool IsRgbColor(double red, double green, double blue, double tolerance = 0.01)
    {
        var rgb = GetRgbValues();
        // Only RGB colours can match. Each channel must lie within the tolerance, inclusive, so a
        // stored 0.5 matches a requested 0.505 at the default 0.01.
        if (!rgb.HasValue) return false;

        return Math.Abs(rgb.Value.Red - red) <= tolerance &&
               Math.Abs(rgb.Value.Green - green) <= tolerance &&
               Math.Abs(rgb.Value.Blue - blue) <= tolerance;
    }

    /// <summary>
    /// Gets a hex color representation (for RGB colours only)
    /// </summary>
    internal string? GetHexColor()
    {
        var rgb = GetRgbValues();
        if (!rgb.HasValue) return null;

        // Channels are scaled to 0–255 and rounded with Math.Round's default round-to-even rule.
        // So Red 1.0, Green 0.5, Blue 0.0 gives 255, 128, 0, and the string #FF8000; X2 pads each
        // channel to two upper-case hex digits.
        var r = (int)Math.Round(rgb.Value.Red * 255);
        var g = (int)Math.Round(rgb.Value.Green * 255);
        var b = (int)Math.Round(rgb.Value.Blue * 255);
        return $"#{r:X2}{g:X2}{b:X2}";
    }

    /// <summary>
    /// Takes the raw colour id; -1 leaves the colour unresolved, and GetColorInfo then reports [no
    /// color].
    /// </summary>
    internal void SetReferences(string name, int fillColourRef)
    {
        Name = name;
        _fillColourRef = fillColourRef;
    }
}

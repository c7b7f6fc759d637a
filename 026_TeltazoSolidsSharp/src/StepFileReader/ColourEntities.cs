namespace Teltazo.SolidsSharp.StepFileReader;

using System;
using System.Collections.Generic;

/// <summary>
/// Represents a COLOUR_RGB entity - defines RGB color values
/// </summary>
internal class ColourRgb : StepEntity
{
    internal double Red { get; set; }
    internal double Green { get; set; }
    internal double Blue { get; set; }

    internal ColourRgb(long id) : base(id, "COLOUR_RGB")
    {
    }

    internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
    {
        // No references to resolve - contains only primitive values
    }

    internal override string ToDisplayString()
    {
        var hexColor = GetHexColor();
        var brightness = GetBrightness();
        return $"#'{Id}' COLOUR_RGB '{Name}' RGB({Red:F3}, {Green:F3}, {Blue:F3}) {hexColor} (brightness: {brightness:F2})";
    }

    /// <summary>
    /// Gets a hex color representation (0-255 per channel)
    /// </summary>
    internal string GetHexColor()
    {
        // Clamping guards against channels set directly through the property setters, which bypass
        // SetValues; e.g. 1.2 gives FF, not an out-of-range value.
        var r = (int)Math.Round(Math.Clamp(Red, 0.0, 1.0) * 255);
        var g = (int)Math.Round(Math.Clamp(Green, 0.0, 1.0) * 255);
        var b = (int)Math.Round(Math.Clamp(Blue, 0.0, 1.0) * 255);
        return $"#{r:X2}{g:X2}{b:X2}";
    }

    /// <summary>
    /// Calculates the brightness of the colour (0.0 = black, 1.0 = white)
    /// </summary>
    internal double GetBrightness()
    {
        // Using perceived brightness (luma) weights
        return 0.299 * Red + 0.587 * Green + 0.114 * Blue;
    }

    /// <summary>
    /// Checks if the colour is considered "dark" (brightness < 0.5)
    /// </summary>
    internal bool IsDark()
    {
        return GetBrightness() < 0.5;
    }

    /// <summary>
    /// Checks if the colour is considered "light" (brightness >= 0.5)
    /// </summary>
    internal bool IsLight()
    {
        return GetBrightness() >= 0.5;
    }

    /// <summary>
    /// Gets a descriptive color name based on RGB values
    /// </summary>
    internal string GetColorDescription()
    {
        // Basic color classification
        if (Math.Abs(Red - Green) < 0.1 && Math.Abs(Green - Blue) < 0.1)
        {
            // Grayscale
            var brightness = GetBrightness();
            return brightness switch
            {
                < 0.1 => "Black",
                < 0.3 => "Dark Gray",
                < 0.7 => "Gray",
                < 0.9 => "Light Gray",
                _ => "White"
            };
        }
        else if (Red > Green && Red > Blue)
        {
            return Green > Blue ? "Red-Orange" : "Red-Purple";
        }
        else if (Green > Red && Green > Blue)
        {
            return Red > Blue ? "Yellow-Green" : "Blue-Green";
        }
        else if (Blue > Red && Blue > Green)
        {
            // Blue-dominant colours with red not above green share the "Blue-Green" label with the
            // green branch.
            return Red > Green ? "Blue-Purple" : "Blue-Green";
        }
        else
        {
            return "Mixed Color";
        }
    }

    /// <summary>
    /// Tests if this colour approximately matches another colour
    /// </summary>
    internal bool MatchesColor(ColourRgb other, double tolerance = 0.01)
    {
        // Null is treated as no match rather than an error.
        if (other == null) return false;

        return Math.Abs(Red - other.Red) <= tolerance &&
               Math.Abs(Green - other.Green) <= tolerance &&
               Math.Abs(Blue - other.Blue) <= tolerance;
    }

    /// <summary>
    /// Tests if this colour matches specific RGB values
    /// </summary>
    internal bool MatchesRgb(double red, double green, double blue, double tolerance = 0.01)
    {
        return Math.Abs(Red - red) <= tolerance &&
               Math.Abs(Green - green) <= tolerance &&
               Math.Abs(Blue - blue) <= tolerance;
    }

    internal void SetValues(string name, double red, double green, double blue)
    {
        Name = name;
        // Channels are clamped to 0..1, so out-of-range input like 1.5 is stored as 1.0 and -0.2
        // as 0.
        Red = Math.Clamp(red, 0.0, 1.0);
        Green = Math.Clamp(green, 0.0, 1.0);
        Blue = Math.Clamp(blue, 0.0, 1.0);
    }
}

/// <summary>
/// Represents a DRAUGHTING_PRE_DEFINED_COLOUR entity - predefined color names
/// </summary>
internal class DraughtingPreDefinedColour : StepEntity
{
    internal DraughtingPreDefinedColour(long id) : base(id, "DRAUGHTING_PRE_DEFINED_COLOUR")
    {
    }

    internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
    {
        // No references to resolve - contains only name
    }

    internal override string ToDisplayString()
    {
        return $"#'{Id}' DRAUGHTING_PRE_DEFINED_COLOUR '{Name}'";
    }
}

/// <summary>
/// Represents a DRAUGHTING_PRE_DEFINED_CURVE_FONT entity - predefined curve font names
/// </summary>
internal class DraughtingPreDefinedCurveFont : StepEntity
{
    internal DraughtingPreDefinedCurveFont(long id) : base(id, "DRAUGHTING_PRE_DEFINED_CURVE_FONT")
    {
    }

    internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
    {
        // No references to resolve - contains only name
    }

    internal override string ToDisplayString()
    {
        return $"#'{Id}' DRAUGHTING_PRE_DEFINED_CURVE_FONT '{Name}'";
    }
}

/// <summary>
/// Represents a CURVE_STYLE entity - defines curve styling properties
/// </summary>
internal class CurveStyle : StepEntity
{
    internal StepEntity? CurveFont { get; set; }
    internal StepEntity? CurveWidth { get; set; }
    internal StepEntity? CurveColour { get; set; }

    private int _curveFontRef = -1;
    private int _curveWidthRef = -1;
    private int _curveColourRef = -1;

    internal CurveStyle(long id) : base(id, "CURVE_STYLE")
    {
    }

    /// <summary>
    /// Each of the three references resolves independently; -1 or an unknown id leaves that
    /// property null.
    /// </summary>
    internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
    {
        if (_curveFontRef != -1 && entityMap.ContainsKey(_curveFontRef))
        {
            CurveFont = entityMap[_curveFontRef];
        }

        if (_curveWidthRef != -1 && entityMap.ContainsKey(_curveWidthRef))
        {
            CurveWidth = entityMap[_curveWidthRef];
        }

        if (_curveColourRef != -1 && entityMap.ContainsKey(_curveColourRef))
        {
            CurveColour = entityMap[_curveColourRef];
        }
    }

    internal override string ToDisplayString()
    {
        return $"#'{Id}' CURVE_STYLE '{Name}'";
    }

    /// <summary>
    /// Width may reference any record; it is kept as a StepEntity without a type check.
    /// </summary>
    internal void SetReferences(string name, int curveFontRef, int curveWidthRef, int curveColourRef)
    {
        Name = name;
        _curveFontRef = curveFontRef;
        _curveWidthRef = curveWidthRef;
        _curveColourRef = curveColourRef;
    }
}

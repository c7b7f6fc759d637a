/*
 * Holds the lighting and transparency values of STEP surface styles as plain numbers, plus one
 * entity that groups such property entities by id. The reflectance classes form an inheritance
 * chain: ambient, then ambient with diffuse, then ambient with diffuse, specular and shininess.
 * Each derived constructor calls its base with the id and then overwrites EntityType, so the
 * constructor that runs last decides the type name. Only SurfaceStyleRenderingWithProperties holds
 * references; the other classes have nothing to resolve.
 */
namespace Teltazo.SolidsSharp.StepFileReader;

using System.Collections.Generic;

/// <summary>
/// Represents a SURFACE_STYLE_REFLECTANCE_AMBIENT entity - defines ambient reflectance properties
/// </summary>
internal class SurfaceStyleReflectanceAmbient : StepEntity
{
    internal double Ambient { get; set; }

    internal SurfaceStyleReflectanceAmbient(long id) : base(id, "SURFACE_STYLE_REFLECTANCE_AMBIENT")
    {
    }

    internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
    {
        // No references to resolve - contains only primitive values
    }

    internal override string ToDisplayString()
    {
        return $"#'{Id}' SURFACE_STYLE_REFLECTANCE_AMBIENT '{Name}' (ambient={Ambient:F3})";
    }
}

/// <summary>
/// Represents a SURFACE_STYLE_REFLECTANCE_AMBIENT_DIFFUSE entity - defines ambient and diffuse reflectance properties
/// </summary>
internal class SurfaceStyleReflectanceAmbientDiffuse : SurfaceStyleReflectanceAmbient
{
    internal double Diffuse { get; set; }

    internal SurfaceStyleReflectanceAmbientDiffuse(long id) : base(id)
    {
        // Runs after the base constructor has set SURFACE_STYLE_REFLECTANCE_AMBIENT and replaces
        // it; the empty ResolveReferences is inherited.
        EntityType = "SURFACE_STYLE_REFLECTANCE_AMBIENT_DIFFUSE";
    }

    internal override string ToDisplayString()
    {
        return $"#'{Id}' SURFACE_STYLE_REFLECTANCE_AMBIENT_DIFFUSE '{Name}' " +
               $"(ambient={Ambient:F3}, diffuse={Diffuse:F3})";
    }
}

/// <summary>
/// Represents a SURFACE_STYLE_REFLECTANCE_AMBIENT_DIFFUSE_SPECULAR entity - defines ambient, diffuse, and specular reflectance properties
/// </summary>
internal class SurfaceStyleReflectanceAmbientDiffuseSpecular : SurfaceStyleReflectanceAmbientDiffuse
{
    internal double Specular { get; set; }
    internal double Shininess { get; set; }

    internal SurfaceStyleReflectanceAmbientDiffuseSpecular(long id) : base(id)
    {
        // For this class the type name is written three times down the chain (ambient, then
        // ambient-diffuse, then this one). This value is the one left in place because this
        // constructor body runs last.
        EntityType = "SURFACE_STYLE_REFLECTANCE_AMBIENT_DIFFUSE_SPECULAR";
    }

    internal override string ToDisplayString()
    {
        return $"#'{Id}' SURFACE_STYLE_REFLECTANCE_AMBIENT_DIFFUSE_SPECULAR '{Name}' " +
               $"(ambient={Ambient:F3}, diffuse={Diffuse:F3}, specular={Specular:F3}, shininess={Shininess:F3})";
    }
}

/// <summary>
/// Represents a SURFACE_STYLE_TRANSPARENT entity - defines transparency properties
/// </summary>
internal class SurfaceStyleTransparent : StepEntity
{
    internal double Transparency { get; set; }

    internal SurfaceStyleTransparent(long id) : base(id, "SURFACE_STYLE_TRANSPARENT")
    {
    }

    internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
    {
        // No references to resolve - contains only primitive values
    }

    internal override string ToDisplayString()
    {
        return $"#'{Id}' SURFACE_STYLE_TRANSPARENT '{Name}' (transparency={Transparency:F3})";
    }
}

/// <summary>
/// Represents a SURFACE_STYLE_RENDERING_WITH_PROPERTIES entity
/// </summary>
internal class SurfaceStyleRenderingWithProperties : StepEntity
{
    internal List<StepEntity> Properties { get; set; } = new();
    private List<long> _propertyIds = new();

    internal SurfaceStyleRenderingWithProperties(long id) : base(id, "SURFACE_STYLE_RENDERING_WITH_PROPERTIES")
    {
    }

    internal void SetReferences(List<long> propertyIds)
    {
        // A null list becomes empty so the loop in ResolveReferences never meets null.
        _propertyIds = propertyIds ?? new List<long>();
    }

    internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
    {
        // Clears and refills the same list, so a second resolve does not double the entries;
        // unknown ids are skipped and duplicates are kept.
        Properties.Clear();
        foreach (var propertyId in _propertyIds)
        {
            if (entityMap.TryGetValue(propertyId, out var property))
            {
                Properties.Add(property);
            }
        }
    }

    internal override string ToDisplayString()
    {
        return $"#'{Id}' SURFACE_STYLE_RENDERING_WITH_PROPERTIES '{Name}' with {Properties.Count} properties";
    }
}

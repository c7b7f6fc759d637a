using Teltazo.AvaloniaUI;
using Teltazo.SolidsSharp.Core;
using Xunit;

namespace Teltazo.Tests.Rendering;

/// <summary>
/// Library material variants applied through 004's preset classes and the kernel's material
/// presets change the definition the way the variant names.
/// </summary>
public sealed class MaterialPresetTests
{
    [Fact]
    public void PowderCoatVariantMakesAPaintOfTheNamedGlossAndKeepsItsColour()
    {
        var definition = new IwMaterialDefinition("Signal Red", new IwVector3d(0.8, 0.1, 0.1));

        Assert.True(PowderCoatingPresets.TryResolveVariant("Powder:Smooth/Matte", out var coating, out var gloss));
        PowderCoatingPresets.Apply(definition, coating, includeTexture: true);
        PowderCoatingPresets.ApplyGloss(definition, gloss!);

        Assert.Equal(IwMaterialType.Paint, definition.MaterialType);
        Assert.Same(gloss, PowderCoatingPresets.MatchGloss(definition));
        Assert.Equal(gloss!.Roughness, definition.RoughnessFactor);
        Assert.Equal(new IwVector3d(0.8, 0.1, 0.1), definition.DiffuseColor);
        // A textured powder carries its sheen in its texture, so it takes no gloss level.
        Assert.False(PowderCoatingPresets.TryResolveVariant("Powder:Wrinkle/Matte", out _, out _));
    }

    [Fact]
    public void FullCopperOxidationTurnsTheMetalIntoRoughGreenPatina()
    {
        var definition = new IwMaterialDefinition("Copper");
        IwMaterialPresets.Apply(definition, IwMaterialType.Metal);

        IwMaterialPresets.ApplyCopperOxidation(definition, 1.5);

        Assert.Equal(1.0, definition.CopperOxidation);
        Assert.True(definition.DiffuseColor!.Value.y > definition.DiffuseColor.Value.x);
        Assert.True(definition.MetallicFactor < 0.5 && definition.RoughnessFactor > 0.5);
        Assert.Null(definition.BaseColorFactor);
    }
}

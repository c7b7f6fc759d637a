/*
 * Reads and writes the settings of a material definition for an editor. Getters mostly go through
 * IwMaterialEvaluator.Resolve, so they report effective values, while setters write the authored
 * members of the definition. Opacity and base color share the RGBA BaseColorFactor, so each setter
 * keeps the other's current resolved part. HasAuthoredValue and Capture turn a setting key into a
 * public field or property by reflection, and a Snapshot captured before an edit can later write
 * the earlier authored values back.
 */
using Teltazo.SolidsSharp.Core;

namespace Teltazo.AvaloniaUI;

/// <summary>
/// Pairs a description with undo and redo delegates for one material edit.
/// </summary>
public sealed class MaterialEditAction
{
    /// <summary>
    /// Undo and redo must be non-null, but the description is not checked.
    /// </summary>
    public MaterialEditAction(string description, Action undo, Action redo)
    {
        Description = description;
        Undo = undo ?? throw new ArgumentNullException(nameof(undo));
        Redo = redo ?? throw new ArgumentNullException(nameof(redo));
    }

    public string Description { get; }
    public Action Undo { get; }
    public Action Redo { get; }
}

internal static class MaterialEditorValues
{
    /// <summary>
    /// Infers a type from a definition stored as Color. A null definition counts as Color, and any
    /// other stored type is returned unchanged.
    /// </summary>
    internal static IwMaterialType GetMaterialType(IwMaterialDefinition? definition)
    {
        if (definition is null)
        {
            return IwMaterialType.Color;
        }

        if (definition.MaterialType != IwMaterialType.Color)
        {
            return definition.MaterialType;
        }

        // Example: a Color definition with no MetallicFactor and IlluminationModel 3 reads as
        // Metal, but with MetallicFactor 0.5 it falls through to the car paint check.
        if (definition.MetallicFactor is null && definition.IlluminationModel == 3)
        {
            return IwMaterialType.Metal;
        }

        if (definition.TransmissionFactor is null &&
            definition.IlluminationModel is 4 or 6 or 7 or 9)
        {
            return IwMaterialType.CarPaint;
        }

        return definition.MaterialType;
    }

    internal static void SynchronizeShadingModel(
        IwMaterialDefinition definition,
        IwMaterialType materialType)
    {
        ArgumentNullException.ThrowIfNull(definition);
        // Writing 7 for CarPaint lands in the 4/6/7/9 set above, so without a TransmissionFactor a
        // Color definition reads back as CarPaint. Any other type gets 2, which matches neither
        // inference.
        definition.IlluminationModel =
            materialType is IwMaterialType.CarPaint
                ? 7
                : 2;
    }

    internal static IwVector3d? GetBaseColor(
        IwMaterialDefinition? definition)
    {
        // Keeps only the x, y and z parts of the resolved base color.
        var value = IwMaterialEvaluator.Resolve(definition).BaseColor;
        return new IwVector3d(value.x, value.y, value.z);
    }

    internal static void SetBaseColor(
        IwMaterialDefinition definition,
        IwVector3d? color)
    {
        ArgumentNullException.ThrowIfNull(definition);
        // Clearing BaseColorFactor also drops any authored opacity, because opacity is its alpha.
        if (color is null)
        {
            definition.BaseColorFactor = null;
            return;
        }

        // Keeps the current resolved opacity as alpha, so changing the color does not change the
        // transparency.
        var opacity = IwMaterialEvaluator.Resolve(definition).Opacity;
        definition.BaseColorFactor = new IwVector4d(
            color.Value.x,
            color.Value.y,
            color.Value.z,
            opacity);
    }

    internal static double? GetOpacity(IwMaterialDefinition? definition)
    {
        return IwMaterialEvaluator.Resolve(definition).Opacity;
    }

    internal static void SetOpacity(
        IwMaterialDefinition definition,
        double? opacity)
    {
        ArgumentNullException.ThrowIfNull(definition);
        var color = IwMaterialEvaluator.Resolve(definition).BaseColor;
        // A null opacity writes alpha 1 instead of clearing the factor, e.g. a resolved color (r,
        // g, b) becomes (r, g, b, 1).
        definition.BaseColorFactor = new IwVector4d(
            color.x,
            color.y,
            color.z,
            opacity ?? 1d);
    }

    internal static double? GetRoughness(IwMaterialDefinition? definition)
    {
        return IwMaterialEvaluator.Resolve(definition).Roughness;
    }

    internal static double? GetMetallic(IwMaterialDefinition? definition)
    {
        return IwMaterialEvaluator.Resolve(definition).Metallic;
    }

    internal static IwVector3d? GetEmission(IwMaterialDefinition? definition)
    {
        return IwMaterialEvaluator.Resolve(definition).EmissiveFactor;
    }

    internal static IwVector3d? GetSpecularColor(
        IwMaterialDefinition? definition)
    {
        // Reads authored members directly, not through the evaluator, and prefers
        // SpecularColorFactor over SpecularColor.
        return definition?.SpecularColorFactor ?? definition?.SpecularColor;
    }

    internal static bool HasAuthoredValue(
        IwMaterialDefinition? definition,
        string key)
    {
        if (definition is null)
        {
            return false;
        }

        // An unknown key throws here. Because "Opacity" maps to BaseColorFactor, any authored base
        // color counts as authored opacity.
        var member = GetAuthoredMember(key);
        return member is System.Reflection.FieldInfo field
            ? field.GetValue(definition) is not null
            : ((System.Reflection.PropertyInfo)member).GetValue(definition) is not null;
    }

    internal static Snapshot Capture(
        IwMaterialDefinition definition,
        string key)
    {
        ArgumentNullException.ThrowIfNull(definition);
        // Each of these three keys captures the same nine members, so restoring the snapshot also
        // resets colors, roughness, metallic and index of refraction.
        if (key is "CopperOxidation" or "BrassPatina" or "SteelRust")
        {
            var copper = definition.CopperOxidation;
            var brass = definition.BrassPatina;
            var rust = definition.SteelRust;
            var diffuse = definition.DiffuseColor;
            var back = definition.BackFaceColor;
            var baseColor = definition.BaseColorFactor;
            var roughness = definition.RoughnessFactor;
            var metallic = definition.MetallicFactor;
            var ior = definition.IndexOfRefraction;
            return new Snapshot(() =>
            {
                definition.CopperOxidation = copper;
                definition.BrassPatina = brass;
                definition.SteelRust = rust;
                definition.DiffuseColor = diffuse;
                definition.BackFaceColor = back;
                definition.BaseColorFactor = baseColor;
                definition.RoughnessFactor = roughness;
                definition.MetallicFactor = metallic;
                definition.IndexOfRefraction = ior;
            });
        }

        var member = GetAuthoredMember(key);
        if (member is System.Reflection.FieldInfo field)
        {
            // The value is read now, and the closure writes it back each time Restore runs.
            var authoredValue = field.GetValue(definition);
            return new Snapshot(() => field.SetValue(definition, authoredValue));
        }

        var property = (System.Reflection.PropertyInfo)member;
        var authoredPropertyValue = property.GetValue(definition);
        return new Snapshot(() => property.SetValue(definition, authoredPropertyValue));
    }

    private static System.Reflection.MemberInfo GetAuthoredMember(string key)
    {
        // Null, empty or whitespace keys throw before any lookup.
        ArgumentException.ThrowIfNullOrWhiteSpace(key);

        // The Opacity setting is authored through the alpha component of
        // the RGBA BaseColorFactor.
        var memberName = key switch
        {
            "Opacity" => nameof(IwMaterialDefinition.BaseColorFactor),
            "PlasticTransmission" => nameof(IwMaterialDefinition.TransmissionFactor),
            "PlasticHazeAppearance" => nameof(IwMaterialDefinition.RoughnessFactor),
            _ => key
        };

        var type = typeof(IwMaterialDefinition);
        // A field wins over a property of the same name; readonly and const fields are skipped
        // because they cannot be set.
        var field = type.GetField(
            memberName,
            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
        if (field is not null &&
            !field.IsInitOnly &&
            !field.IsLiteral)
        {
            return field;
        }

        var property = type.GetProperty(
            memberName,
            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
        // A property needs public get and set and no indexer parameters, so both reading and
        // restoring work.
        if (property is not null &&
            property.GetMethod?.IsPublic == true &&
            property.SetMethod?.IsPublic == true &&
            property.GetIndexParameters().Length == 0)
        {
            return property;
        }

        throw new ArgumentException(
            "The material setting must name a writable public field or property.",
            nameof(key));
    }

    /// <summary>
    /// Holds the restore delegate, which can run more than once and writes the same captured values
    /// every time.
    /// </summary>
    internal sealed class Snapshot
    {
        private readonly Action _restore;

        internal Snapshot(Action restore)
        {
            _restore = restore;
        }

        internal void Restore()
        {
            _restore();
        }
    }
}

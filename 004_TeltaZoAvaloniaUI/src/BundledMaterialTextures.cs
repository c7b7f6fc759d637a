using System;
using System.Collections.Generic;
using System.IO;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.AvaloniaUI;

/// <summary>
/// Surface textures that ship with the application (powder-coat and rubber surface maps), kept in
/// PowerSurfaceExtraFiles/MaterialTextures. Materials refer to them by file name, so a material
/// saved on another machine finds this installation's copy again.
/// </summary>
internal static class BundledMaterialTextures
{
    internal static string Directory => Path.Combine(AppContext.BaseDirectory, "PowerSurfaceExtraFiles", "MaterialTextures");

    /// <summary>The bundled file of this name, or null when this installation lacks it.</summary>
    internal static string? Find(string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName))
            return null;
        string path = Path.Combine(Directory, Path.GetFileName(fileName));
        return File.Exists(path) ? path : null;
    }

    /// <summary>
    /// Puts the bundled map of this name into the slot; false, leaving the slot alone, when the
    /// file is missing or unreadable.
    /// </summary>
    internal static bool Assign(IwMaterialDefinition definition, IwMaterialTextureSlot slot, string fileName)
    {
        string? path = Find(fileName);
        if (path == null)
            return false;
        IwTextureMap texture = new(path);
        if (!texture.IsValid)
        {
            texture.Dispose();
            return false;
        }
        definition.SetTexture(slot, texture);
        return true;
    }

    /// <summary>Clears the slot when it holds the bundled map of this name.</summary>
    internal static void Remove(IwMaterialDefinition definition, IwMaterialTextureSlot slot, string fileName)
    {
        IwTextureMap? texture = definition.GetTexture(slot);
        if (texture != null && string.Equals(Path.GetFileName(texture.FileName ?? ""), fileName, StringComparison.OrdinalIgnoreCase))
            definition.SetTexture(slot, null);
    }

    /// <summary>
    /// Re-points every slot whose map names one of the given bundled files but whose path does
    /// not exist here at this installation's copy.
    /// </summary>
    internal static void Restore(IwMaterialDefinition definition, IEnumerable<string> bundledFileNames)
    {
        ArgumentNullException.ThrowIfNull(definition);
        HashSet<string> names = new(bundledFileNames, StringComparer.OrdinalIgnoreCase);
        foreach (IwMaterialTextureSlot slot in IwMaterialDefinition.AllTextureSlots)
        {
            IwTextureMap? texture;
            try
            {
                texture = definition.GetTexture(slot);
            }
            catch (ArgumentOutOfRangeException)
            {
                // Flake slots have no texture field.
                continue;
            }
            string? fileName = texture?.FileName;
            if (string.IsNullOrWhiteSpace(fileName) || File.Exists(fileName) || !names.Contains(Path.GetFileName(fileName)))
                continue;
            Assign(definition, slot, Path.GetFileName(fileName));
        }
    }
}

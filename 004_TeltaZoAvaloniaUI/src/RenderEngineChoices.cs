/*
 * Builds the list of engines shown in render dialogs and turns engine ids into labels for results.
 * Combine filters and deduplicates the engines reported by Blender and gives Cycles and LuxCore
 * fixed display names. It can also put two headless engines at the front. Fallback runs the same
 * path with no reported engines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.AvaloniaUI;

/// <summary>Normalizes Blender choices shown by render dialogs and result presentation.</summary>
internal static class RenderEngineChoices
{
    /// <summary>
    /// Matching uses the trimmed, upper-cased id, so " cycles " gives "Cycles Blender". Unknown ids
    /// keep their trimmed casing, so "octane" becomes "octane Blender". Null, empty or
    /// whitespace-only ids give "Render".
    /// </summary>
    public static string ResultLabel(string engineId)
        => engineId?.Trim().ToUpperInvariant() switch
        {
            "CYCLES_DIRECT" => "Cycles Render Engine",
            "CYCLES" => "Cycles Blender",
            "LUXCORE_HEADLESS" => "LuxCore Render Engine",
            "LUXCORE" => "LuxCore Blender",
            "BLENDER_EEVEE" => "EEVEE Blender",
            "BLENDER_EEVEE_NEXT" => "EEVEE Next Blender",
            "BLENDER_WORKBENCH" => "Workbench Blender",
            null or "" => "Render",
            _ => engineId.Trim() + " Blender"
        };

    public static IReadOnlyList<BlenderRenderEngineInfo> Combine(IEnumerable<BlenderRenderEngineInfo>? blenderEngines, bool includeHeadless = true)
    {
        // Drops null entries, blank ids, LuxCore headless and KeyShot ids, and any reported
        // CYCLES_DIRECT, so the headless entries can only come from the insertion below.
        var engines = (blenderEngines ?? [])
            .Where(engine => engine is not null && !string.IsNullOrWhiteSpace(engine.Id) && !BlenderRenderSettings.IsLuxCoreHeadlessEngine(engine.Id) && !BlenderRenderSettings.IsKeyShotEngine(engine.Id) && !string.Equals(engine.Id, "CYCLES_DIRECT", StringComparison.OrdinalIgnoreCase))
            .GroupBy(engine => engine.Id, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .Select(engine => new BlenderRenderEngineInfo
            {
                Id = engine.Id,
                DisplayName = string.Equals(engine.Id, "CYCLES", StringComparison.OrdinalIgnoreCase) ? "Cycles Blender" :
                    string.Equals(engine.Id, "LUXCORE", StringComparison.OrdinalIgnoreCase) ? "LuxCore (Blender)" : string.IsNullOrWhiteSpace(engine.DisplayName) ? engine.Id : engine.DisplayName
            })
            .ToList();
        if (includeHeadless)
        {
            // Inserting at indexes 0 and 1 puts Cycles Render Engine first and LuxCore Render
            // Engine second, so Fallback(true) returns exactly these two.
            engines.Insert(0, new BlenderRenderEngineInfo { Id = "CYCLES_DIRECT", DisplayName = ResultLabel("CYCLES_DIRECT") });
            engines.Insert(1, new BlenderRenderEngineInfo { Id = "LUXCORE_HEADLESS", DisplayName = ResultLabel("LUXCORE_HEADLESS") });
        }
        return engines;
    }

    public static IReadOnlyList<BlenderRenderEngineInfo> Fallback(bool includeHeadless = true) => Combine([], includeHeadless);
}

/*
 * Accumulates unsupported-feature names per material and reports them grouped. Add files each
 * material under every feature it lists, and Summaries yields one line per feature in ordinal key
 * order. Sets make repeated adds of the same pair harmless.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;

namespace Teltazo.VPGATopLevelObjects;

/// <summary>Groups repeated Blender export limitations by material feature.</summary>
internal sealed class LuxCoreMaterialWarnings
{
    private readonly Dictionary<string, HashSet<string>> materialsByFeature =
        new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);

    /// <summary>
    /// An empty feature sequence records nothing, so a material with no limitations never appears.
    /// </summary>
    internal void Add(string material, IEnumerable<string> features)
    {
        foreach (string feature in features)
        {
            if (!materialsByFeature.TryGetValue(feature, out HashSet<string>? materials))
                materialsByFeature.Add(feature, materials = new HashSet<string>(StringComparer.Ordinal));
            materials.Add(material);
        }
    }

    internal IEnumerable<string> Summaries()
    {
        foreach (KeyValuePair<string, HashSet<string>> feature in materialsByFeature.OrderBy(item => item.Key,
                     StringComparer.Ordinal))
        {
            // The example is whichever material the set enumerates first; HashSet does not tie
            // that to insertion order.
            yield return $"LuxCore export: Blender parity limitation: {feature.Key} " +
                         $"({feature.Value.Count} material subset(s); example '{feature.Value.First()}').";
        }
    }
}

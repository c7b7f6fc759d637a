/*
 * Finds materials with no outputs, leaving out null entries and any material whose parent is named
 * "Basic". It removes each of them from its graph and then disposes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Teltazo.SolidsSharp.Core
{
    public static class MaterialUsage
    {
        public static IReadOnlyList<IwMaterial> FindUnusedMaterials(IEnumerable<IwMaterial> materials)
        {
            if (materials == null)
                throw new ArgumentNullException(nameof(materials));

            // A material with no Parent passes the "Basic" test. ToArray runs the filter once,
            // before any removal starts.
            return materials
                .Where(material => material != null && material.Parent?.Name != "Basic" && material.GetOutputs().Size == 0)
                .ToArray();
        }

        public static int RemoveUnusedMaterials(IEnumerable<IwMaterial> materials)
        {
            IReadOnlyList<IwMaterial> unusedMaterials = FindUnusedMaterials(materials);

            foreach (IwMaterial material in unusedMaterials)
            {
                // The material is detached from the graph before it is disposed.
                material.RemoveFromGraph();
                material.Dispose();
            }

            return unusedMaterials.Count;
        }
    }
}

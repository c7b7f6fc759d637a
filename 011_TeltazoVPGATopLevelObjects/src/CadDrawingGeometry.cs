/*
 * Holds the result of importing a CAD drawing: one sketch per layer, with the number of source
 * entities behind it, plus counts and type names of entities left unconverted and optional unit
 * details. Both types are read-only after construction.
 */
using System.Collections.Generic;
using Teltazo.SolidsSharp.Sketch;

namespace Teltazo.VPGATopLevelObjects
{
    /// <summary>
    /// CAD drawing layer geometry as a standard sketch.
    /// </summary>
    public sealed class CadDrawingLayerGeometry
    {
        /// <summary>
        /// Being internal, only code in this assembly can create these; arguments are stored
        /// without validation.
        /// </summary>
        internal CadDrawingLayerGeometry(string name, IwSketch sketch, int sourceEntityCount)
        {
            Name = name;
            Sketch = sketch;
            SourceEntityCount = sourceEntityCount;
        }

        public string Name { get; }

        public IwSketch Sketch { get; }

        public int SourceEntityCount { get; }
    }

    /// <summary>
    /// CAD drawing import result containing sketch-based geometry by layer.
    /// </summary>
    public sealed class CadDrawingImportResult
    {
        /// <summary>
        /// The lists are kept by reference, not copied, so changes the caller makes to them later
        /// show through here.
        /// </summary>
        internal CadDrawingImportResult(
            IReadOnlyList<CadDrawingLayerGeometry> layers,
            int unsupportedEntityCount,
            IReadOnlyList<string> unsupportedEntityTypes,
            string? sourceUnitName,
            double? metersPerDrawingUnit)
        {
            Layers = layers;
            UnsupportedEntityCount = unsupportedEntityCount;
            UnsupportedEntityTypes = unsupportedEntityTypes;
            SourceUnitName = sourceUnitName;
            MetersPerDrawingUnit = metersPerDrawingUnit;
        }

        public IReadOnlyList<CadDrawingLayerGeometry> Layers { get; }

        public int UnsupportedEntityCount { get; }

        public IReadOnlyList<string> UnsupportedEntityTypes { get; }

        public string? SourceUnitName { get; }

        /// <summary>
        /// Nullable, so an unknown scale can be stated as null.
        /// </summary>
        public double? MetersPerDrawingUnit { get; }
    }
}

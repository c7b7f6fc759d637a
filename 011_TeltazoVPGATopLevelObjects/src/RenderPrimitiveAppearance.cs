/*
 * Holds an optional colour and material-type override for generated primitive meshes. It resolves
 * the colour that is drawn and builds an owned material from it. Colour channels are clamped to 0
 * to 1, non-finite values become 0, and an undefined material type falls back to Plastic.
 */
using System;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.VPGATopLevelObjects
{
    /// <summary>
    /// Explicit, bounded display override for generated primitive meshes. The default
    /// preserves an element's display colour.
    /// </summary>
    public sealed class RenderPrimitiveAppearance
    {
        public bool UseDisplayColor { get; set; } = true;
        public double Red { get; set; }
        public double Green { get; set; }
        public double Blue { get; set; }
        public IwMaterialType MaterialType { get; set; }

        public RenderPrimitiveAppearance ValidatedCopy()
        {
            // The copy sanitises every field, so later readers need no further range checks.
            return new RenderPrimitiveAppearance
            {
                UseDisplayColor = UseDisplayColor,
                Red = Channel(Red),
                Green = Channel(Green),
                Blue = Channel(Blue),
                MaterialType = Enum.IsDefined(typeof(IwMaterialType), MaterialType) ? MaterialType : IwMaterialType.Plastic
            };
        }

        private static double Channel(double value)
        {
            if (!double.IsFinite(value))
            {
                return 0;
            }
            return Math.Clamp(value, 0, 1);
        }

        internal IwColor ResolveColor(IwColor displayColor)
        {
            if (!UseDisplayColor)
            {
                // Each channel is scaled to a byte with Math.Round, which rounds half to even, so
                // 0.5 becomes 127.5 and then 128.
                return new IwColor(255, (byte)Math.Round(Channel(Red) * 255), (byte)Math.Round(Channel(Green) * 255), (byte)Math.Round(Channel(Blue) * 255));
            }
            return displayColor;
        }

        internal IwMaterialDefinition CreateMaterial(IwColor displayColor)
        {
            IwColor color = ResolveColor(displayColor);
            var material = new IwMaterialDefinition
            {
                BaseColorFactor = new IwVector4d(color.R / 255d, color.G / 255d, color.B / 255d, 1),
                RoughnessFactor = 0.5,
                MetallicFactor = 0
            };
            // Plastic keeps the plain base colour with roughness 0.5; every other type applies the
            // glossy preset on top of it.
            IwMaterialType type = Enum.IsDefined(typeof(IwMaterialType), MaterialType) ? MaterialType : IwMaterialType.Plastic;
            if (type != IwMaterialType.Plastic)
            {
                try { IwMaterialPresets.Apply(material, type, IwMaterialFinish.Glossy); }
                catch { material.Dispose(); throw; }
            }
            return material;
        }
    }
}

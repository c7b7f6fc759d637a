/*
 * A persisted graph node holding every setting that places a texture from source space onto output
 * coordinates: projection, coordinate space, wrap modes, UV set, a 3D transform, 2D scale, offset,
 * rotation, tile size, up axis and triplanar blend. The constructors give it a fixed name, can
 * attach it to a material instance, or copy another mapping through CopyValuesFrom.
 */
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SolidsSharp.Core
{
    /// <summary>
    /// Source-to-output texture placement information.
    /// </summary>
    [Serializable]
    [PersistedContract("psiw.solidsharp.core.texturemapping", 1)]
    public sealed class TextureMapping : GraphNode
    {
        [field: PersistedField(1)]
        public TextureProjection Projection { get; set; }

        [field: PersistedField(2)]
        public TextureCoordinateSpace CoordinateSpace { get; set; }

        /// <summary>
        /// WrapU and WrapV are plain fields, so the persistence attribute sits on them directly
        /// rather than on a backing field.
        /// </summary>
        [PersistedField(3)]
        public TextureWrapMode WrapU;

        [PersistedField(4)]
        public TextureWrapMode WrapV;

        [field: PersistedField(5)]
        public int UvSet { get; set; } = 0;

        [field: PersistedField(6)]
        public IwAxis2Placement MappingTransform { get; set; } = IwAxis2Placement.Identity;

        [field: PersistedField(7)]
        public IwVector2d Scale { get; set; } = IwVector2d.One;

        [field: PersistedField(8)]
        public IwVector2d Offset { get; set; } = IwVector2d.Zero;

        [field: PersistedField(9)]
        public double RotationDegrees { get; set; } = 0.0d;

        [field: PersistedField(10)]
        public IwVector2d TileSize { get; set; } = IwVector2d.One;

        [field: PersistedField(11)]
        public SignedMappingAxis UpAxis { get; set; }

        [field: PersistedField(12)]
        public double TriplanarBlend { get; set; } = 1.0d;

        public TextureMapping() 
            : base(null)
        {
            Name = "Texture Mapping";
        }

        /// <summary>
        /// Registers itself as the material instance's TextureMapping during construction.
        /// </summary>
        public TextureMapping(IwMaterialInstance materialInstance)
            : base(null)
        {
            Name = "Texture Mapping";
            materialInstance.TextureMapping = this;
        }

        public TextureMapping(TextureMapping other)
            : base(null)
        {
            Name = other.Name;
            CopyValuesFrom(other);
        }

        /// <summary>
        /// Copies all twelve persisted values but not Name, which the copy constructor sets
        /// separately; a null source throws ArgumentNullException.
        /// </summary>
        public void CopyValuesFrom(TextureMapping other)
        {
            ArgumentNullException.ThrowIfNull(other);

            Projection = other.Projection;
            CoordinateSpace = other.CoordinateSpace;
            UvSet = other.UvSet;
            MappingTransform = other.MappingTransform;
            Scale = other.Scale;
            Offset = other.Offset;
            RotationDegrees = other.RotationDegrees;
            TileSize = other.TileSize;
            UpAxis = other.UpAxis;
            TriplanarBlend = other.TriplanarBlend;
            WrapU = other.WrapU;
            WrapV = other.WrapV;
        }

        public override string GetTypeName()
        {
            return ("Texture Mapping");
        }

        /// <summary>
        /// Returns the same fixed resource URI for every instance.
        /// </summary>
        public override Uri GetURI()
        {
            return new Uri("avares://PowerSurfacingStudio/Resources/Brep/Box_24.png");
        }
    }
}

using System;
using System.Text;

namespace Teltazo.SolidsSharp.Core
	{
	/// <summary>
	/// A material definition written out as a "newmtl" block with the "illum" line always present.
	/// Unset optional colours, factors and textures are left out.
	/// </summary>
	[Serializable]
	[PersistedContract("psiw.solidsharp.core.iwmaterialdefinition", 1)]
	public partial class IwMaterialDefinition : IwAObject
		{
		[PersistedField(1)]
		public string MaterialName;
		[PersistedField(2)]
		public IwVector3d? AmbientColor;
		[PersistedField(3)]
		public IwVector3d? DiffuseColor;
		[PersistedField(4)]
		public IwVector3d? SpecularColor;
		[PersistedField(5)]
		public IwVector3d? EmissiveColor;
		[PersistedField(6)]
		public IwVector3d? TransmissionFilter;
		//0	 Color on and Ambient off
		// 1	 Color on and Ambient on
		// 2	 Highlight on
		// 3	 Reflection on and Ray trace on
		// 4	 Transparency: Glass on, Reflection: Ray trace on
		// 5	 Reflection: Fresnel on and Ray trace on
		// 6	 Transparency: Refraction on
		// Reflection: Fresnel off and Ray trace on
		// 7	 Transparency: Refraction on, Reflection: Fresnel on and Ray trace on
		// 8	 Reflection on and Ray trace off
		// 9	 Transparency: Glass on, Reflection: Ray trace off
		// 10	 Casts shadows onto invisible surfaces
		[PersistedField(7)]
		public int IlluminationModel;
		[PersistedField(8)]
		public double? TransparencyFactor;  // As in one is 100 percent
		[PersistedField(9)]
		public double? SpecularExponent;    // Power to which to raise the specular component of light. 
		[PersistedField(10)]
		public double? Sharpness;// 60 Value which sharpens the reflect on map, the larger the number the sharper the reflection. Range of 0 to 1000 with a default of 60.
		[PersistedField(11)]
		public double? IndexOfRefraction;  //0.1 1 2.5 Optical density, the value at which light bend as it enters the surface.  
		[PersistedField(12)]
		public IwTextureMap AmbientTexture;
		[PersistedField(13)]
		public IwTextureMap DiffuseTexture;
		[PersistedField(14)]
		public IwTextureMap SpecularTexture;
		[PersistedField(15)]
		public IwTextureMap SpecularExponentTexture;
		[PersistedField(16)]
		public IwTextureMap AlphaTexture;
		[PersistedField(17)]
		public IwTextureMap StencilDecalTexture;
		[PersistedField(18)]
		public IwTextureMap DisplacementTexture;
		[PersistedField(19)]
		public IwTextureMap BumpTexture;
		/// <summary>
		/// Normal map.  Not standard as of this version of obj (version 2.0)
		/// </summary>
		[PersistedField(20)]
		public IwTextureMap NormalMap;
		/// <summary>
		/// Kind of material (Color is the default, 0).
		/// </summary>
		[PersistedField(21)]
		public IwMaterialType MaterialType;
		/// <summary>
		/// PBR roughness, 0 (mirror) to 1; null when not set.
		/// </summary>
		[PersistedField(22)]
		public double? RoughnessFactor;
		// PBR values (glTF-style) beside the MTL ones; null means not set.
		[PersistedField(23)]
		public IwVector4d? BaseColorFactor;
		[PersistedField(24)]
		public IwVector3d? BackFaceColor;
		[PersistedField(25)]
		public double? MetallicFactor;
		[PersistedField(26)]
		public IwTextureMap RoughnessTexture;
		[PersistedField(27)]
		public IwTextureMap Metalness;
		[PersistedField(28)]
		public IwTextureMap EmissiveTexture;
		[PersistedField(29)]
		public IwVector3d? EmissiveFactor;
		[PersistedField(30)]
		public double? EmissiveStrength;
		[PersistedField(31)]
		public double? NormalScale;
		[PersistedField(32)]
		public double? AmbientOcclusionStrength;
		[PersistedField(33)]
		public IwGltfAlphaMode AlphaMode;
		[PersistedField(34)]
		public double? AlphaCutoff;
		[PersistedField(35)]
		public double? DisplacementDistance;
		[PersistedField(36)]
		public IwMaterialFinish MaterialFinish;
		[PersistedField(37)]
		public double? CopperOxidation;
		[PersistedField(38)]
		public double? BrassPatina;
		[PersistedField(39)]
		public double? SteelRust;
		[PersistedField(40)]
		public double? SpecularFactor;
		[PersistedField(41)]
		public IwVector3d? SpecularColorFactor;
		[PersistedField(42)]
		public double? SpecularTint;
		[PersistedField(43)]
		public double? DiffuseSaturation;
		[PersistedField(44)]
		public double? ClearcoatFactor;
		[PersistedField(45)]
		public IwVector3d? ClearcoatColor;
		[PersistedField(46)]
		public double? ClearcoatThickness;
		[PersistedField(47)]
		public double? ClearcoatRoughnessFactor;
		[PersistedField(48)]
		public double? CarPaintFlakeSize;
		[PersistedField(49)]
		public double? CarPaintFlakeDensity;
		[PersistedField(50)]
		public double? CarPaintFlakeStrength;
		[PersistedField(51)]
		public IwVector3d? CarPaintFlakeColor;
		[PersistedField(52)]
		public double? CarPaintMetalCoverage;
		[PersistedField(53)]
		public double? CarPaintMetalRoughness;
		[PersistedField(54)]
		public double? TransmissionFactor;
		[PersistedField(55)]
		public double? TransmissionRoughness;
		[PersistedField(56)]
		public double? ExteriorIndexOfRefraction;
		[PersistedField(57)]
		public IwVector3d? ExteriorTransmissionColor;
		[PersistedField(58)]
		public bool? MultipleScattering;
		[PersistedField(59)]
		public double? SubsurfaceFactor;
		[PersistedField(60)]
		public IwVector3d? SubsurfaceColor;
		[PersistedField(61)]
		public double? ScatteringAnisotropy;
		[PersistedField(62)]
		public double? SheenFactor;
		[PersistedField(63)]
		public double? SheenTint;
		[PersistedField(64)]
		public double? ThinFilmExtinction;
		[PersistedField(65)]
		public double? VolumeThicknessFactor;
		[PersistedField(66)]
		public double? VolumeAttenuationDistance;
		[PersistedField(67)]
		public IwVector3d? VolumeAttenuationColor;
		[PersistedField(68)]
		public bool Unlit;
		/// <summary>
		/// Used for rendering only when DoubleSidedExplicitlyAuthored is set.
		/// </summary>
		[PersistedField(69)]
		public bool DoubleSided;
		[PersistedField(70)]
		public bool DoubleSidedExplicitlyAuthored;

		/// <summary>
		/// Raised by NotifyChanged, once at the end of a DeferChangeNotifications block.
		/// </summary>
		[field: NonSerialized]
		public event EventHandler Changed;
		[NonSerialized]
		private int m_lDeferDepth;
		[NonSerialized]
		private bool m_bChangePending;

		/// <summary>
		/// Sets DoubleSided and marks it as authored.
		/// </summary>
		public void SetDoubleSided(bool bDoubleSided)
			{
			DoubleSided = bDoubleSided;
			DoubleSidedExplicitlyAuthored = true;
			}

		/// <summary>
		/// An unauthored material renders both sides.
		/// </summary>
		public bool ResolveDoubleSidedForRendering()
			{
			return DoubleSidedExplicitlyAuthored ? DoubleSided : true;
			}

		public void NotifyChanged()
			{
			AdvanceRevision();
			if (m_lDeferDepth > 0)
				{
				m_bChangePending = true;
				return;
				}
			Changed?.Invoke(this, EventArgs.Empty);
			}

		/// <summary>
		/// Holds back Changed until the returned object is disposed (nested blocks end with the
		/// outermost); it is raised then if NotifyChanged was called inside.
		/// </summary>
		public IDisposable DeferChangeNotifications()
			{
			m_lDeferDepth++;
			return new ChangeDeferral(this);
			}

		private sealed class ChangeDeferral : IDisposable
			{
			private IwMaterialDefinition m_pDefinition;

			public ChangeDeferral(IwMaterialDefinition pDefinition)
				{
				m_pDefinition = pDefinition;
				}

			public void Dispose()
				{
				IwMaterialDefinition pDefinition = m_pDefinition;
				if (pDefinition == null)
					return;
				m_pDefinition = null;
				if (--pDefinition.m_lDeferDepth == 0 && pDefinition.m_bChangePending)
					{
					pDefinition.m_bChangePending = false;
					pDefinition.NotifyChanged();
					}
				}
			}

		public IwMaterialDefinition(string materialName, IwVector3d diffuseColor) : this(materialName)
			{
			this.DiffuseColor = diffuseColor;
			}

		/// <summary>
		/// Copy constructor
		/// </summary>
		/// <param name="orig">Material to copy</param>
		public IwMaterialDefinition(IwMaterialDefinition orig)
			{
			this.MaterialName = orig.MaterialName;
			this.AmbientColor = orig.AmbientColor;
			this.DiffuseColor = orig.DiffuseColor;
			this.SpecularColor = orig.SpecularColor;
			this.EmissiveColor = orig.EmissiveColor;
			this.TransmissionFilter = orig.TransmissionFilter;
			this.IlluminationModel = orig.IlluminationModel;
			this.TransparencyFactor = orig.TransparencyFactor;
			this.SpecularExponent = orig.SpecularExponent;
			this.Sharpness = orig.Sharpness;
			this.IndexOfRefraction = orig.IndexOfRefraction;
			this.MaterialType = orig.MaterialType;
			this.RoughnessFactor = orig.RoughnessFactor;
			this.MaterialName = orig.MaterialName;
			// The PBR values are copied too; like the MTL ones, textures are not.
			this.BaseColorFactor = orig.BaseColorFactor;
			this.BackFaceColor = orig.BackFaceColor;
			this.MetallicFactor = orig.MetallicFactor;
			this.EmissiveFactor = orig.EmissiveFactor;
			this.EmissiveStrength = orig.EmissiveStrength;
			this.NormalScale = orig.NormalScale;
			this.AmbientOcclusionStrength = orig.AmbientOcclusionStrength;
			this.AlphaMode = orig.AlphaMode;
			this.AlphaCutoff = orig.AlphaCutoff;
			this.DisplacementDistance = orig.DisplacementDistance;
			this.MaterialFinish = orig.MaterialFinish;
			this.CopperOxidation = orig.CopperOxidation;
			this.BrassPatina = orig.BrassPatina;
			this.SteelRust = orig.SteelRust;
			this.SpecularFactor = orig.SpecularFactor;
			this.SpecularColorFactor = orig.SpecularColorFactor;
			this.SpecularTint = orig.SpecularTint;
			this.DiffuseSaturation = orig.DiffuseSaturation;
			this.ClearcoatFactor = orig.ClearcoatFactor;
			this.ClearcoatColor = orig.ClearcoatColor;
			this.ClearcoatThickness = orig.ClearcoatThickness;
			this.ClearcoatRoughnessFactor = orig.ClearcoatRoughnessFactor;
			this.CarPaintFlakeSize = orig.CarPaintFlakeSize;
			this.CarPaintFlakeDensity = orig.CarPaintFlakeDensity;
			this.CarPaintFlakeStrength = orig.CarPaintFlakeStrength;
			this.CarPaintFlakeColor = orig.CarPaintFlakeColor;
			this.CarPaintMetalCoverage = orig.CarPaintMetalCoverage;
			this.CarPaintMetalRoughness = orig.CarPaintMetalRoughness;
			this.TransmissionFactor = orig.TransmissionFactor;
			this.TransmissionRoughness = orig.TransmissionRoughness;
			this.ExteriorIndexOfRefraction = orig.ExteriorIndexOfRefraction;
			this.ExteriorTransmissionColor = orig.ExteriorTransmissionColor;
			this.MultipleScattering = orig.MultipleScattering;
			this.SubsurfaceFactor = orig.SubsurfaceFactor;
			this.SubsurfaceColor = orig.SubsurfaceColor;
			this.ScatteringAnisotropy = orig.ScatteringAnisotropy;
			this.SheenFactor = orig.SheenFactor;
			this.SheenTint = orig.SheenTint;
			this.ThinFilmExtinction = orig.ThinFilmExtinction;
			this.VolumeThicknessFactor = orig.VolumeThicknessFactor;
			this.VolumeAttenuationDistance = orig.VolumeAttenuationDistance;
			this.VolumeAttenuationColor = orig.VolumeAttenuationColor;
			this.Unlit = orig.Unlit;
			this.DoubleSided = orig.DoubleSided;
			this.DoubleSidedExplicitlyAuthored = orig.DoubleSidedExplicitlyAuthored;
			CopyExtendedValues(orig);
			this.AmbientTexture = null;
			this.DiffuseTexture = null;
			this.SpecularTexture = null;
			this.SpecularExponentTexture = null;
			this.AlphaTexture = null;
			this.StencilDecalTexture = null;
			this.DisplacementTexture = null;
			this.BumpTexture = null;
			}

        /// <summary>
        /// This layer is used by graphics mainly.
        /// </summary>
        /// <param name="materialName"></param>
        public IwMaterialDefinition(string materialName)
            {
            MaterialName = null;
            AmbientColor = null;
            DiffuseColor = null;
            SpecularColor = null;
            EmissiveColor = null;
            TransmissionFilter = null;
            IlluminationModel = 2;
            TransparencyFactor = null;
            SpecularExponent = null;
            Sharpness = null;
            IndexOfRefraction = null;
            AmbientTexture = null;
            DiffuseTexture = null;
            SpecularTexture = null;
            SpecularExponentTexture = null;
            AlphaTexture = null;
            StencilDecalTexture = null;
            DisplacementTexture = null;
            BumpTexture = null;
            MaterialName = materialName;
			}

		public override string ToString()
			{
			StringBuilder tempString = new StringBuilder();
			// Colours go through the IwVector3d ToString, so the text after each key depends on
			// that format.
			tempString.AppendFormat("newmtl {0} \r\n", MaterialName);
			tempString.AppendFormat("illum {0} \r\n", IlluminationModel);
			if (AmbientColor.HasValue)
				tempString.AppendFormat("Ka {0} \r\n", AmbientColor.Value);
			if (DiffuseColor.HasValue)
				tempString.AppendFormat("Kd {0} \r\n", DiffuseColor.Value);
			if (SpecularColor.HasValue)
				tempString.AppendFormat("Ks {0} \r\n", SpecularColor.Value);
			if (EmissiveColor.HasValue)
				tempString.AppendFormat("Ke {0} \r\n", EmissiveColor.Value);
			if (TransmissionFilter.HasValue)
				tempString.AppendFormat("Tf {0} \r\n", TransmissionFilter.Value);
			if (TransparencyFactor.HasValue)
				tempString.AppendFormat("d {0} \r\n", TransparencyFactor.Value);
			if (SpecularExponent.HasValue)
				tempString.AppendFormat("Ns {0} \r\n", SpecularExponent.Value);
			// Sharpness is written under its own "sharpness" key.
			if (Sharpness.HasValue)
				tempString.AppendFormat("sharpness {0} \r\n", Sharpness.Value);
			if (IndexOfRefraction.HasValue)
				tempString.AppendFormat("Ni {0} \r\n", IndexOfRefraction.Value);
			if (AmbientTexture != null)
				tempString.AppendFormat("map_Ka {0} \r\n", AmbientTexture);
			if (DiffuseTexture != null)
				tempString.AppendFormat("map_Kd {0} \r\n", DiffuseTexture);
			if (SpecularTexture != null)
				tempString.AppendFormat("map_Ks {0} \r\n", SpecularTexture);
			if (SpecularExponentTexture != null)
				tempString.AppendFormat("map_Ns {0} \r\n", SpecularExponentTexture);
			if (AlphaTexture != null)
				tempString.AppendFormat("map_d {0} \r\n", AlphaTexture);
			if (StencilDecalTexture != null)
				tempString.AppendFormat("decal {0} \r\n", StencilDecalTexture);
			if (DisplacementTexture != null)
				tempString.AppendFormat("disp {0} \r\n", DisplacementTexture);
			// The bump texture is written under the "bump" key.
			if (BumpTexture != null)
				tempString.AppendFormat("bump {0} \r\n", BumpTexture);
			return tempString.ToString();
			}
		}
	}

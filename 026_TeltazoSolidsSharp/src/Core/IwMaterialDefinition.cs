using System;
using System.Text;

namespace Teltazo.SolidsSharp.Core
	{
	/// <summary>
	/// A material definition written out as a "newmtl" block with the "illum" line always present.
	/// Unset optional colours, factors and textures are left out.
	/// </summary>
	[Serializable]
	public partial class IwMaterialDefinition : IwAObject
		{
		public string MaterialName;
		public IwVector3d? AmbientColor;
		public IwVector3d? DiffuseColor;
		public IwVector3d? SpecularColor;
		public IwVector3d? EmissiveColor;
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
		public int IlluminationModel;
		public double? TransparencyFactor;  // As in one is 100 percent
		public double? SpecularExponent;    // Power to which to raise the specular component of light. 
		public double? Sharpness;// 60 Value which sharpens the reflect on map, the larger the number the sharper the reflection. Range of 0 to 1000 with a default of 60.
		public double? IndexOfRefraction;  //0.1 1 2.5 Optical density, the value at which light bend as it enters the surface.  
		public IwTextureMap AmbientTexture;
		public IwTextureMap DiffuseTexture;
		public IwTextureMap SpecularTexture;
		public IwTextureMap SpecularExponentTexture;
		public IwTextureMap AlphaTexture;
		public IwTextureMap StencilDecalTexture;
		public IwTextureMap DisplacementTexture;
		public IwTextureMap BumpTexture;
		/// <summary>
		/// Normal map.  Not standard as of this version of obj (version 2.0)
		/// </summary>
		public IwTextureMap NormalMap;
		/// <summary>
		/// Kind of material (Color is the default, 0).
		/// </summary>
		public IwMaterialType MaterialType;
		/// <summary>
		/// PBR roughness, 0 (mirror) to 1; null when not set.
		/// </summary>
		public double? RoughnessFactor;
		// PBR values (glTF-style) beside the MTL ones; null means not set.
		public IwVector4d? BaseColorFactor;
		public IwVector3d? BackFaceColor;
		public double? MetallicFactor;
		public IwTextureMap RoughnessTexture;
		public IwTextureMap Metalness;
		public IwTextureMap EmissiveTexture;
		public IwVector3d? EmissiveFactor;
		public double? EmissiveStrength;
		public double? NormalScale;
		public double? AmbientOcclusionStrength;
		public IwGltfAlphaMode AlphaMode;
		public double? AlphaCutoff;
		public double? DisplacementDistance;
		public IwMaterialFinish MaterialFinish;
		public double? CopperOxidation;
		public double? BrassPatina;
		public double? SteelRust;
		public double? SpecularFactor;
		public IwVector3d? SpecularColorFactor;
		public double? SpecularTint;
		public double? DiffuseSaturation;
		public double? ClearcoatFactor;
		public IwVector3d? ClearcoatColor;
		public double? ClearcoatThickness;
		public double? ClearcoatRoughnessFactor;
		public double? CarPaintFlakeSize;
		public double? CarPaintFlakeDensity;
		public double? CarPaintFlakeStrength;
		public IwVector3d? CarPaintFlakeColor;
		public double? CarPaintMetalCoverage;
		public double? CarPaintMetalRoughness;
		public double? TransmissionFactor;
		public double? TransmissionRoughness;
		public double? ExteriorIndexOfRefraction;
		public IwVector3d? ExteriorTransmissionColor;
		public bool? MultipleScattering;
		public double? SubsurfaceFactor;
		public IwVector3d? SubsurfaceColor;
		public double? ScatteringAnisotropy;
		public double? SheenFactor;
		public double? SheenTint;
		public double? ThinFilmExtinction;
		public double? VolumeThicknessFactor;
		public double? VolumeAttenuationDistance;
		public IwVector3d? VolumeAttenuationColor;
		public bool Unlit;
		/// <summary>
		/// Used for rendering only when DoubleSidedExplicitlyAuthored is set.
		/// </summary>
		public bool DoubleSided;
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
			// Sharpness is written under the "Kd" key, the same key as the diffuse colour.
			if (Sharpness.HasValue)
				tempString.AppendFormat("Kd {0} \r\n", Sharpness.Value);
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
			// The bump texture is written under the "d" key, the same key as the transparency
			// factor.
			if (BumpTexture != null)
				tempString.AppendFormat("d {0} \r\n", BumpTexture);
			return tempString.ToString();
			}
		}
	}

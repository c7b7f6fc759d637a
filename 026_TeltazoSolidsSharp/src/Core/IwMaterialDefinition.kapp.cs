using System;

namespace Teltazo.SolidsSharp.Core
	{
	public partial class IwMaterialDefinition
		{
		// Further PBR values (glTF extension style); null means not set, like the ones above.
		[PersistedField(71)]
		public double? AmbientMultiplier;
		[PersistedField(72)]
		public double? Dispersion;
		[PersistedField(73)]
		public double? ClearcoatNormalScale;
		[PersistedField(74)]
		public IwVector3d? SheenColorFactor;
		[PersistedField(75)]
		public double? SheenRoughnessFactor;
		[PersistedField(76)]
		public double? IridescenceFactor;
		[PersistedField(77)]
		public double? IridescenceIndexOfRefraction;
		/// <summary>
		/// Thin-film thickness range in nanometres.
		/// </summary>
		[PersistedField(78)]
		public double? IridescenceThicknessMinimum;
		[PersistedField(79)]
		public double? IridescenceThicknessMaximum;
		[PersistedField(80)]
		public double? AnisotropyStrength;
		/// <summary>
		/// Rotation of the anisotropy direction in radians.
		/// </summary>
		[PersistedField(81)]
		public double? AnisotropyRotation;
		/// <summary>
		/// The normal maps store green pointing down (DirectX convention).
		/// </summary>
		[PersistedField(82)]
		public bool NormalMapGreenChannelInverted;
		[PersistedField(83)]
		public IwTextureMap AmbientOcclusionTexture;
		[PersistedField(84)]
		public IwTextureMap ClearcoatTexture;
		[PersistedField(85)]
		public IwTextureMap ClearcoatRoughnessTexture;
		[PersistedField(86)]
		public IwTextureMap ClearcoatNormalTexture;
		[PersistedField(87)]
		public IwTextureMap SpecularFactorTexture;
		[PersistedField(88)]
		public IwTextureMap TransmissionTexture;
		[PersistedField(89)]
		public IwTextureMap VolumeThicknessTexture;
		[PersistedField(90)]
		public IwTextureMap SheenColorTexture;
		[PersistedField(91)]
		public IwTextureMap SheenRoughnessTexture;
		[PersistedField(92)]
		public IwTextureMap IridescenceTexture;
		[PersistedField(93)]
		public IwTextureMap IridescenceThicknessTexture;
		[PersistedField(94)]
		public IwTextureMap AnisotropyTexture;
		// The car paint flake maps. Not stored in the document: a field added to it needs a default
		// for the documents saved before, and a texture map has none.
		[PersistedIgnore]
		public IwTextureMap FlakeVisibilityTexture;
		[PersistedIgnore]
		public IwTextureMap FlakeFacingTexture;
		[PersistedIgnore]
		public IwTextureMap FlakeSizeTexture;
		[PersistedIgnore]
		public IwTextureMap FlakeColorTexture;

		/// <summary>
		/// The opacity map is the MTL "map_d" (dissolve) texture.
		/// </summary>
		public IwTextureMap OpacityTexture { get { return AlphaTexture; } set { AlphaTexture = value; } }

		/// <summary>
		/// The specular colour map is the MTL "map_Ks" texture.
		/// </summary>
		public IwTextureMap SpecularColorTexture { get { return SpecularTexture; } set { SpecularTexture = value; } }

		/// <summary>
		/// Advanced by every NotifyChanged, so consumers can tell an edited definition from the one
		/// they last applied. Not stored.
		/// </summary>
		[field: NonSerialized]
		public long Revision { get; private set; }

		/// <summary>
		/// UTC time of the last NotifyChanged; it always strictly increases. Not stored.
		/// </summary>
		[field: NonSerialized]
		public DateTime LastEditedUtc { get; private set; } = DateTime.MinValue;

		public static readonly IwMaterialTextureSlot[] AllTextureSlots = (IwMaterialTextureSlot[])Enum.GetValues(typeof(IwMaterialTextureSlot));

		public IwMaterialDefinition() : this((string)null)
			{
			}

		/// <summary>
		/// A material with the given front (diffuse) and back face colours.
		/// </summary>
		public IwMaterialDefinition(string materialName, IwColor diffuseColor, IwColor backFaceColor) : this(materialName, diffuseColor.ToVector3d())
			{
			BackFaceColor = backFaceColor.ToVector3d();
			}

		/// <summary>
		/// The values used for rendering (see IwMaterialEvaluator).
		/// </summary>
		public IwResolvedMaterialValues ResolveValues()
			{
			return IwMaterialEvaluator.Resolve(this);
			}

		public IwTextureMap GetTexture(IwMaterialTextureSlot eSlot)
			{
			return TextureOfSlot(eSlot);
			}

		public void SetTexture(IwMaterialTextureSlot eSlot, IwTextureMap pTexture)
			{
			TextureOfSlot(eSlot) = pTexture;
			}

		private ref IwTextureMap TextureOfSlot(IwMaterialTextureSlot eSlot)
			{
			switch (eSlot)
				{
				case IwMaterialTextureSlot.Diffuse: return ref DiffuseTexture;
				case IwMaterialTextureSlot.Metalness: return ref Metalness;
				case IwMaterialTextureSlot.Opacity: return ref AlphaTexture;
				case IwMaterialTextureSlot.Displacement: return ref DisplacementTexture;
				case IwMaterialTextureSlot.Bump: return ref BumpTexture;
				case IwMaterialTextureSlot.NormalMap: return ref NormalMap;
				case IwMaterialTextureSlot.Roughness: return ref RoughnessTexture;
				case IwMaterialTextureSlot.AmbientOcclusion: return ref AmbientOcclusionTexture;
				case IwMaterialTextureSlot.Emissive: return ref EmissiveTexture;
				case IwMaterialTextureSlot.Clearcoat: return ref ClearcoatTexture;
				case IwMaterialTextureSlot.ClearcoatRoughness: return ref ClearcoatRoughnessTexture;
				case IwMaterialTextureSlot.ClearcoatNormal: return ref ClearcoatNormalTexture;
				case IwMaterialTextureSlot.SpecularFactor: return ref SpecularFactorTexture;
				case IwMaterialTextureSlot.SpecularColor: return ref SpecularTexture;
				case IwMaterialTextureSlot.Transmission: return ref TransmissionTexture;
				case IwMaterialTextureSlot.VolumeThickness: return ref VolumeThicknessTexture;
				case IwMaterialTextureSlot.SheenColor: return ref SheenColorTexture;
				case IwMaterialTextureSlot.SheenRoughness: return ref SheenRoughnessTexture;
				case IwMaterialTextureSlot.Iridescence: return ref IridescenceTexture;
				case IwMaterialTextureSlot.IridescenceThickness: return ref IridescenceThicknessTexture;
				case IwMaterialTextureSlot.Anisotropy: return ref AnisotropyTexture;
				case IwMaterialTextureSlot.FlakeVisibility: return ref FlakeVisibilityTexture;
				case IwMaterialTextureSlot.FlakeFacing: return ref FlakeFacingTexture;
				case IwMaterialTextureSlot.FlakeSize: return ref FlakeSizeTexture;
				case IwMaterialTextureSlot.FlakeColor: return ref FlakeColorTexture;
				default: throw new ArgumentOutOfRangeException(nameof(eSlot));
				}
			}

		/// <summary>
		/// Whether MaterialType is one of the given type numbers.
		/// </summary>
		public bool IsOneOf(params int[] aMaterialTypes)
			{
			return aMaterialTypes != null && Array.IndexOf(aMaterialTypes, (int)MaterialType) >= 0;
			}

		/// <summary>
		/// Loads the maps of a PBR texture folder (base colour, normal, roughness, metallic, AO,
		/// height, emission, opacity) into their slots by the folder's naming convention. Slots the
		/// folder has no map for keep their texture. Returns false, changing nothing, when the
		/// folder holds no recognised map.
		/// </summary>
		public bool LoadPbrTextureSet(string sDirectory)
			{
			if (string.IsNullOrWhiteSpace(sDirectory) || !System.IO.Directory.Exists(sDirectory))
				return false;
			PBRTextures.PBRTexture pMaterial = new PBRTextures.PBRTextureLoader().LoadMaterial(sDirectory);
			(PBRTextures.TextureMap pMap, IwMaterialTextureSlot eSlot)[] aMaps =
				{
				(pMaterial.BaseColor, IwMaterialTextureSlot.Diffuse),
				(pMaterial.Normal, IwMaterialTextureSlot.NormalMap),
				(pMaterial.Roughness, IwMaterialTextureSlot.Roughness),
				(pMaterial.Metallic, IwMaterialTextureSlot.Metalness),
				(pMaterial.AmbientOcclusion, IwMaterialTextureSlot.AmbientOcclusion),
				(pMaterial.Height, IwMaterialTextureSlot.Displacement),
				(pMaterial.Emissive, IwMaterialTextureSlot.Emissive),
				(pMaterial.Opacity, IwMaterialTextureSlot.Opacity)
				};
			bool bLoaded = false;
			using (DeferChangeNotifications())
				{
				foreach ((PBRTextures.TextureMap pMap, IwMaterialTextureSlot eSlot) in aMaps)
					{
					if (pMap == null || !pMap.Exists)
						continue;
					IwTextureMap pTexture = new IwTextureMap(pMap.FilePath);
					if (!pTexture.IsValid)
						{
						pTexture.Dispose();
						continue;
						}
					SetTexture(eSlot, pTexture);
					bLoaded = true;
					}
				if (bLoaded)
					{
					// The maps carry the surface now, so the base colour and metal factors stop
					// tinting them.
					if (pMaterial.BaseColor != null)
						BaseColorFactor = new IwVector4d(1.0, 1.0, 1.0, 1.0);
					if (pMaterial.Roughness != null)
						RoughnessFactor = 1.0;
					if (pMaterial.Metallic != null)
						MetallicFactor = 1.0;
					NotifyChanged();
					}
				}
			return bLoaded;
			}

		/// <summary>
		/// Copy-constructor part for the values above; like the others, textures are not copied.
		/// </summary>
		private void CopyExtendedValues(IwMaterialDefinition orig)
			{
			AmbientMultiplier = orig.AmbientMultiplier;
			Dispersion = orig.Dispersion;
			ClearcoatNormalScale = orig.ClearcoatNormalScale;
			SheenColorFactor = orig.SheenColorFactor;
			SheenRoughnessFactor = orig.SheenRoughnessFactor;
			IridescenceFactor = orig.IridescenceFactor;
			IridescenceIndexOfRefraction = orig.IridescenceIndexOfRefraction;
			IridescenceThicknessMinimum = orig.IridescenceThicknessMinimum;
			IridescenceThicknessMaximum = orig.IridescenceThicknessMaximum;
			AnisotropyStrength = orig.AnisotropyStrength;
			AnisotropyRotation = orig.AnisotropyRotation;
			NormalMapGreenChannelInverted = orig.NormalMapGreenChannelInverted;
			}

		private void AdvanceRevision()
			{
			Revision++;
			long lPrevious = LastEditedUtc.Ticks;
			long lNow = DateTime.UtcNow.Ticks;
			LastEditedUtc = new DateTime(lNow > lPrevious ? lNow : lPrevious + 1L, DateTimeKind.Utc);
			}
		}
	}

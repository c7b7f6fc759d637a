namespace Teltazo.VPGATopLevelObjects;

using System;

/// <summary>
/// Enumerates the different shader display styles supported by this device
/// </summary>
[PersistedEnum("psiw.vpgatoplevelobjects.shaderdisplaystyle")]
[Serializable]
public enum ShaderDisplayStyle {
   /// <summary>
   /// Default is 0. Cavity and VertexNormalLines are last, so keeping them leaves the numbers of
   /// the other styles unchanged.
   /// </summary>
   Default,
   Zebra,
   Curvature,
   Distance,
   DraftAngle,
   Phong,
   HDRI,
   Occlusion,
   TransparentOcclusion,
   OrenNayerOcclusionShader,
   OrenNayerMaterials,
   Clay,
   Chrome,
   Normal,
   Cavity, // Unused
   VertexNormalLines, // Removed
}

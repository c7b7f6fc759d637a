namespace Teltazo.VPGATopLevelObjects;

/// <summary>
/// Product is 0 and is the default capture preset.
/// </summary>
[PersistedEnum("psiw.vpgatoplevelobjects.rendercapturepreset")]
public enum RenderCapturePreset {
   Product,
   Production,
   Basic,
   PngImage
}

namespace Teltazo.VPGATopLevelObjects;

/// <summary>
/// Decides whether the viewport draws the HDRI environment behind the model.
/// </summary>
public static class ViewportBackgroundPolicy
{
	/// <summary>
	/// True when the render settings show the HDRI in the viewport with an HDRI backdrop (not an
	/// ambient-occlusion-only render) and the document of the container has an environment image.
	/// </summary>
	public static bool UseHdri(BlenderRenderSettings settings, GraphicObjContainer container) =>
		settings is { ViewportHdriBackground: true, BackgroundMode: BlenderBackgroundMode.Hdri, AmbientOcclusionOnly: false }
		&& (container?.Parent as PlatformContext)?.HDRIImage != null;
}

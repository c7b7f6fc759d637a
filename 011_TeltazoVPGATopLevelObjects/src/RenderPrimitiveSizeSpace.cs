namespace Teltazo.VPGATopLevelObjects;

/// <summary>
/// Identifies how render primitive width and marker size values are interpreted.
/// </summary>
/// <remarks>
/// Screen-space values default to device-independent pixels (DIPs), and are multiplied by the
/// active viewport's deviceless viewing scale.
///
/// Model-space values are distances in the current model coordinate system; their screen size
/// changes as the viewing scale changes.
/// </remarks>
[PersistedEnum("psiw.vpgatoplevelobjects.renderprimitivesizespace")]
public enum RenderPrimitiveSizeSpace {
   /// <summary>
   /// Model is 0, so a default size space is model units rather than DIPs. For example, a screen
   /// width of 2 DIPs at a viewing scale of 1.5 becomes 3.
   /// </summary>
   Model,
   Screen
}

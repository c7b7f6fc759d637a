namespace Teltazo.VPGATopLevelObjects;

/// <summary>
/// Buffer view targets defined by the glTF 2.0 specification.
/// </summary>
public static class GltfBufferViewTarget {
   /// <summary>
   /// These equal the GL buffer target codes that glTF stores in bufferView.target: 34962 for
   /// vertex data, 34963 for indices.
   /// </summary>
   public const int ArrayBuffer = 34962;
   public const int ElementArrayBuffer = 34963;
}

/// <summary>
/// Accessor component types defined by the glTF 2.0 specification.
/// </summary>
public static class GltfComponentType {
   /// <summary>
   /// These are the GL component type codes that glTF writes in accessor.componentType. They must
   /// not be renumbered.
   /// </summary>
   public const int Float = 5126;
   public const int UnsignedShort = 5123;
   public const int UnsignedInt = 5125;
}

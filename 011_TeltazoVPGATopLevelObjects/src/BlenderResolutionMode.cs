namespace Teltazo.VPGATopLevelObjects;
/// <summary>
/// The trailing comments record each member's implicit value. Keep them in step if members move.
/// </summary>
[PersistedEnum("psiw.vpgatoplevelobjects.blenderresolutionmode")]
public enum BlenderResolutionMode {
   ViewportQuarter,   //0
   ViewportThird,   //1
   ViewportHalf,   //2
   Viewport,   //3
   Viewport2x,   //4
   Viewport3x,   //5
   Viewport4x,   //6

   Hd720,   //7
   FullHd1080,   //8
   Qhd1440,   //9
   UltraHd4K,   //10
   Dci4K,   //11
   UltraHd8K,   //12

   /// <summary>
   /// Custom is 13 and comes after every preset, so presets can be added only by shifting Custom.
   /// </summary>
   Custom   //13
}

/// <summary>
/// The names the viewport size settings give the two kinds of mode: the viewport's own resolution
/// and a fixed size.
/// </summary>
public static class BlenderResolutionModeNames
{
   extension(BlenderResolutionMode)
   {
      public static BlenderResolutionMode ViewResolution => BlenderResolutionMode.Viewport;
      public static BlenderResolutionMode FixedResolution => BlenderResolutionMode.Custom;
   }
}

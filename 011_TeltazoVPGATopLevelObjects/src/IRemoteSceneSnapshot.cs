using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Brep;

namespace Teltazo.VPGATopLevelObjects;

/// <summary>
/// Writes source assets required by access-controlled animation viewers.
/// </summary>
public interface IRemoteSceneSnapshot {
   /// <summary>
   /// Writes source assets through the viewers render-frame vocabulary.
   /// </summary>
   /// <param name="directory">Destination package directory.</param>
   /// <param name="token">Export cancellation controller.</param>
   void WriteRemoteScene(string directory, CancellationToken token);

   /// <summary>
   /// Writes a canonical model model packaging frame on the
   /// viewer target.
   /// </summary>
   /// <param name="directory">Destination package directory.</param>
   /// <param name="angleDegrees">Rotation angle in degrees.</param>
   /// <param name="axis">Named packaging axis.</param>
   void WriteRemoteFrame(string directory,
                         double angleDegrees = 0,
                         string axis = "Z");

   /// <summary>
   /// Writes a frame using the given camera, frame size, and object animation state.
   /// </summary>
   /// <param name="directory">Destination package directory.</param>
   /// <param name="camera">Camera used for the frame.</param>
   /// <param name="width">Integer width value.</param>
   /// <param name="height">Integer height value.</param>
   /// <param name="animationDeltas">Resolved object rigid deltas.</param>
   /// <param name="animationOpacities">Resolved object opacities.</param>
   void WriteRemoteFrame(string directory, IwCamera camera, int width, int height,
                         IReadOnlyDictionary<Guid, IwAxis2Placement> animationDeltas,
                         IReadOnlyDictionary<Guid, double> animationOpacities = null);
}

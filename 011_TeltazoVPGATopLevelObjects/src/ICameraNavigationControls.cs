using Teltazo.VPGATopLevelObjects.Animation;

namespace Teltazo.VPGATopLevelObjects;

/// <summary>
/// Controls pose-aware camera navigation adjustments.
/// </summary>
public interface ICameraNavigationControls {
   /// <summary>
   /// Gets the world direction preserved while heights remain locked.
   /// </summary>
   IwCameraVector? UpLock { get; }

   /// <summary>
   /// Gets a value indicating whether camera heights remain locked above the active pose.
   /// </summary>
   bool LockHeight { get; }

   /// <summary>
   /// Gets a value indicating whether the camera target remains centered during distance changes.
   /// </summary>
   bool LockDistance { get; }

   /// <summary>
   /// Replaces the preserved world up direction while height lock is active.
   /// </summary>
   /// <param name="up">The preserved world up direction.</param>
   void SetUpLock(IwCameraVector? up);

   /// <summary>
   /// Enables or disables height lock.
   /// </summary>
   /// <param name="enabled">A value indicating whether height lock is enabled.</param>
   void SetHeightLock(bool enabled);

   /// <summary>
   /// Enables or disables distance lock.
   /// </summary>
   /// <param name="enabled">A value indicating whether distance lock is enabled.</param>
   void SetDistanceLock(bool enabled);
}

/*
 * Connects a 3D mouse, through the Navigation3D library, to the camera of the application's active
 * viewport. The library reads and moves the camera through the INavigation3D1 getters and setters.
 * Each of those runs on the Avalonia UI thread through InvokeOnUi, which throws NoDataException
 * once the handler is disposed, the owner is gone or the application is shutting down. Motion and
 * transaction events track whether a camera gesture is running, and the gesture's end notifies the
 * viewport and schedules a single repaint. Device buttons map to fit, preset views and rolls.
 * TryCreate builds instances and returns null when construction throws.
 */
using System;
using TDx.SpaceMouse.Navigation3D;

using Teltazo.AvaloniaUI;
using Teltazo.OpenGL;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using Matrix = TDx.SpaceMouse.Navigation3D.Matrix;

namespace Teltazo.Cyborg3D;

/// <summary>
/// Power Surfacing Studio camera adapter for 3Dconnexion SpaceMouse.
/// </summary>
public sealed class TDMouseHandler : IDisposable, INavigation3D1
{
	/// <summary>
	/// Profile name handed to Open3DMouse when the device connection is opened.
	/// </summary>
	private const string ProfileName = "PowerSurfacingStudio";
	/// <summary>
	/// Lower bound applied to every target distance this class sets, so the camera never gets a
	/// zero or negative distance.
	/// </summary>
	private const double MinimumCameraDistance = 1e-11;

	private Avalonia.Controls.Window owner;
	private Navigation3D navigation3D;
	/// <summary>
	/// Pivot reported by the library through SetPointerPosition and SetPivotPosition;
	/// GetPivotPosition answers from the camera's look-at point instead.
	/// </summary>
	private Point pivotPosition;
	/// <summary>
	/// Hit-test eye, direction, aperture and selection-only flag, each stored as the library
	/// supplies it.
	/// </summary>
	private Point hitLookFrom;
	private Vector hitLookDirection;
	private double hitLookAperture;
	private bool hitSelectionOnly;
	/// <summary>
	/// True from a motion or transaction start until FinishCameraGesture consumes it, so each
	/// gesture notifies the viewport once.
	/// </summary>
	private bool cameraGestureActive;
	/// <summary>
	/// Coalesces repaint requests: while true, a render-priority repaint is already posted and
	/// further requests are dropped.
	/// </summary>
	private bool repaintPending;
	/// <summary>
	/// Makes Dispose idempotent and stops handlers and UI calls from running after teardown.
	/// </summary>
	private bool disposed;

	/// <summary>
	/// Builds and opens the navigation session for the owner window. The handlers are attached
	/// before Open3DMouse, so events raised once the device is open find them in place. RowVectors
	/// matches the row layout used by CreateCameraFrame and SetCameraMatrix: axes in the first
	/// three rows, position in the fourth. Focus starts from the window's current activation state,
	/// and the Activated and Deactivated handlers keep it in step afterwards. If any step throws,
	/// Dispose detaches whatever was attached before the exception is rethrown.
	/// </summary>
	private TDMouseHandler(Avalonia.Controls.Window owner)
	{
		this.owner = owner ?? throw new ArgumentNullException(nameof(owner));

		try
		{
			navigation3D = new Navigation3D(this, false)
			{
				RowVectors = true,
				FrameTiming = Navigation3D.TimingSource.SpaceMouse,
			};

			navigation3D.MotionChanged += NavigationMotionChanged;
			navigation3D.TransactionChanged += NavigationTransactionChanged;
			navigation3D.KeyDown += NavigationKeyDown;
			navigation3D.SettingsChanged += NavigationSettingsChanged;
			owner.Activated += OwnerActivated;
			owner.Deactivated += OwnerDeactivated;

			navigation3D.Open3DMouse(ProfileName);
			navigation3D.Focus = owner.IsActive;
			navigation3D.Active = true;
		}
		catch
		{
			Dispose();
			throw;
		}
	}

	/// <summary>
	/// Swallows any construction exception and returns null, so callers can run without a 3D mouse.
	/// </summary>
	public static TDMouseHandler? TryCreate(Avalonia.Controls.Window owner)
	{
		TDMouseHandler? handler = null;
		try
		{
			handler = new TDMouseHandler(owner);
			return handler;
		}
		catch (Exception)
		{
			handler?.Dispose();
			return null;
		}
	}

	/// <summary>
	/// Runs only once. It clears the gesture and repaint flags, detaches every handler, then
	/// deactivates and closes the device, ignoring any exception from that step. Nulling owner
	/// makes later InvokeOnUi calls throw NoDataException and makes ScheduleRepaint do nothing.
	/// </summary>
	public void Dispose()
	{
		if (disposed)
			return;

		disposed = true;
		cameraGestureActive = false;
		repaintPending = false;

		if (owner != null)
		{
			owner.Activated -= OwnerActivated;
			owner.Deactivated -= OwnerDeactivated;
		}

		if (navigation3D != null)
		{
			navigation3D.MotionChanged -= NavigationMotionChanged;
			navigation3D.TransactionChanged -= NavigationTransactionChanged;
			navigation3D.KeyDown -= NavigationKeyDown;
			navigation3D.SettingsChanged -= NavigationSettingsChanged;

			try
			{
				navigation3D.Active = false;
				navigation3D.Close();
			}
			catch (Exception)
			{
				// Native device shutdown can race with window shutdown.
			}

			navigation3D = null;
		}

		owner = null;
		GC.SuppressFinalize(this);
	}

	private void OwnerActivated(object? sender, EventArgs eventArgs)
	{
		SetNavigationFocus(true);
	}

	private void OwnerDeactivated(object? sender, EventArgs eventArgs)
	{
		SetNavigationFocus(false);
	}

	/// <summary>
	/// Focus tells the device session whether this window should receive motion. It is ignored
	/// after disposal.
	/// </summary>
	private void SetNavigationFocus(bool hasFocus)
	{
		if (disposed || navigation3D == null)
			return;

		try
		{
			navigation3D.Focus = hasFocus;
		}
		catch (Exception)
		{
			// The owner may have closed between the event and this call.
		}
	}

	/// <summary>
	/// A navigating event marks the gesture active and signals viewport activity; any other motion
	/// event ends the gesture.
	/// </summary>
	private void NavigationMotionChanged(object? sender, MotionEventArgs? eventArgs)
	{
		if (disposed || eventArgs == null)
			return;

		if (eventArgs.IsNavigating)
		{
			cameraGestureActive = true;
			Graphics.NotifyViewportEffectsActivity();
		}
		else
		{
			FinishCameraGesture();
		}
	}

	/// <summary>
	/// A single event may carry both begin and end, so both checks run, begin first.
	/// </summary>
	private void NavigationTransactionChanged(object? sender, TransactionEventArgs? eventArgs)
	{
		if (disposed || eventArgs == null)
			return;

		if (eventArgs.IsBegin)
			cameraGestureActive = true;
		if (eventArgs.IsEnd)
			FinishCameraGesture();
	}

	private void NavigationSettingsChanged(object? sender, EventArgs eventArgs)
	{
		ScheduleRepaint();
	}

	/// <summary>
	/// Key commands run on the UI thread. Handled reports whether the key was recognised, and every
	/// exception is swallowed inside this handler.
	/// </summary>
	private void NavigationKeyDown(object? sender, TDx.SpaceMouse.Navigation3D.KeyEventArgs? eventArgs)
	{
		if (disposed || eventArgs == null)
			return;

		try
		{
			eventArgs.Handled = InvokeOnUi(() => ExecuteNavigationKey(eventArgs.Key));
		}
		catch (Exception)
		{
			// SpaceMouse command actions must not crash the native device path.
		}
	}

	/// <summary>
	/// Maps device keys to viewport commands and returns false when no viewport is active or the
	/// key is unmapped. Fit zooms to all objects, not just the selection. Free1 and Free2 share the
	/// roll actions, turning by 10.0 and -10.0 about the view axis.
	/// </summary>
	private static bool ExecuteNavigationKey(Key key)
	{
		Viewport? viewport = Global.ActiveViewport;
		if (viewport == null)
			return false;

		Graphics.NotifyViewportEffectsActivity();

		switch (key)
		{
			case Key.Fit:
				viewport.Zoom(selectedOnly: false);
				return true;

			case Key.TopView:
				viewport.SetPredefinedView(PredefinedViews.Top);
				return true;

			case Key.BottomView:
				viewport.SetPredefinedView(PredefinedViews.Bottom);
				return true;

			case Key.LeftView:
				viewport.SetPredefinedView(PredefinedViews.Left);
				return true;

			case Key.RightView:
				viewport.SetPredefinedView(PredefinedViews.Right);
				return true;

			case Key.FrontView:
				viewport.SetPredefinedView(PredefinedViews.Front);
				return true;

			case Key.BackView:
				viewport.SetPredefinedView(PredefinedViews.Back);
				return true;

			case Key.RollCW:
			case Key.Free1:
				viewport.RotateAboutZ(10.0, false);
				return true;

			case Key.RollCCW:
			case Key.Free2:
				viewport.RotateAboutZ(-10.0, false);
				return true;

			case Key.Isometric:
			case Key.FrontRightTopIso:
				viewport.SetPredefinedView(PredefinedViews.Iso);
				return true;

			default:
				return false;
		}
	}

	/// <summary>
	/// Only the first end signal of a gesture has an effect: it calls ChangedCamera on the UI
	/// thread and requests a repaint.
	/// </summary>
	private void FinishCameraGesture()
	{
		if (!cameraGestureActive)
			return;

		cameraGestureActive = false;
		InvokeOnUi(() => Global.ActiveViewport?.ChangedCamera());
		ScheduleRepaint();
	}

	/// <summary>
	/// Identity means the library works directly in world coordinates.
	/// </summary>
	public Matrix GetCoordinateSystem()
	{
		return Matrix.Identity;
	}

	/// <summary>
	/// Builds the front preset from the effective up direction with a zero origin, so the returned
	/// frame has no translation.
	/// </summary>
	public Matrix GetFrontView()
	{
		return InvokeOnUi(() =>
		{
			IwAxis2Placement orientation = StandardViewOrientation.Create(
				PredefinedViews.Front,
				IwVector3d.Zero,
				Global.EffectiveUpDirection);
			return CreateCameraFrame(orientation, IwVector3d.Zero);
		});
	}

	/// <summary>
	/// Returns the camera axes as rows and the eye point as the fourth row.
	/// </summary>
	public Matrix GetCameraMatrix()
	{
		return InvokeOnUi(() =>
		{
			Camera camera = GetCamera();
			return CreateCameraFrame(camera.CameraPlacement, camera.EyePoint);
		});
	}

	/// <summary>
	/// Reads the three axis rows and the eye row, rejecting non-finite or zero axes, and unitizes
	/// the axes. It keeps the camera's current target distance. Example: eye (0,0,10), third row
	/// (0,0,1) and distance 10 give look-at (0,0,0). The placement is then rebuilt at that point
	/// with the given X and Y axes.
	/// </summary>
	public void SetCameraMatrix(Matrix matrix)
	{
		if (!IsFinite(matrix))
			throw new ArgumentException("The SpaceMouse camera matrix is invalid.", nameof(matrix));

		InvokeOnUi(() =>
		{
			Camera camera = GetCamera();
			IwVector3d xAxis = new IwVector3d(matrix.M11, matrix.M12, matrix.M13);
			IwVector3d yAxis = new IwVector3d(matrix.M21, matrix.M22, matrix.M23);
			IwVector3d viewDirection = new IwVector3d(matrix.M31, matrix.M32, matrix.M33);
			IwVector3d eyePoint = new IwVector3d(matrix.M41, matrix.M42, matrix.M43);

			if (xAxis.IsZeroVector() || yAxis.IsZeroVector() || viewDirection.IsZeroVector())
				throw new ArgumentException("The SpaceMouse camera basis is invalid.", nameof(matrix));

			xAxis.Unitize();
			yAxis.Unitize();
			viewDirection.Unitize();

			// VPGATopLevelObjects camera placements point from the target back
			// to the eye; Navigation3D supplies a forward view direction.
			double distance = Math.Max(MinimumCameraDistance, camera.GetTargetDistance());
			IwVector3d lookAtPoint = eyePoint - distance * viewDirection;

			IwAxis2Placement placement = new IwAxis2Placement();
			placement.SetCanonical(lookAtPoint, xAxis, yAxis);
			camera.CameraPlacement = placement;
			camera.SetTargetDistance(distance);
			camera.UpdateNavigation(false);
			Graphics.NotifyViewportEffectsActivity();
			ScheduleRepaint();
		});
	}

	/// <summary>
	/// The box's X and Y are the values from GetWidthAndHeight, mirrored about zero; Z spans the
	/// near and far clip distances.
	/// </summary>
	public Box GetViewExtents()
	{
		return InvokeOnUi(() =>
		{
			Camera camera = GetCamera();
			camera.GetWidthAndHeight(out double width, out double height);
			return new Box(-width, -height, camera.GetNearClip(), width, height, camera.GetFarClip());
		});
	}

	/// <summary>
	/// Fits the requested extents by changing only the target distance. An aspect ratio above 1
	/// makes the Y half-extent decide, otherwise X. Example: Y from -3 to 3, aspect 1.5, view angle
	/// 60 degrees: 3 / tan(30°) ≈ 5.196. A degenerate extent or angle leaves the camera unchanged.
	/// </summary>
	public void SetViewExtents(Box extents)
	{
		InvokeOnUi(() =>
		{
			Camera camera = GetCamera();

			double absoluteX = Math.Abs(extents.Max.X - extents.Min.X) / 2.0;
			double absoluteY = Math.Abs(extents.Max.Y - extents.Min.Y) / 2.0;
			bool heightLimited = camera.CameraDefinition.AspectRatio > 1.0;
			double relevantExtent = heightLimited ? absoluteY : absoluteX;

			double fovY = IwMath.DegreesToRadians(camera.ViewAngle);
			double tangent = Math.Tan(fovY / 2.0);
			if (relevantExtent <= 1e-12 || tangent <= 1e-12)
				return;

			double distance = Math.Max(MinimumCameraDistance, relevantExtent / tangent);
			camera.SetTargetDistance(distance);
			camera.UpdateNavigation(true);
			ScheduleRepaint();
		});
	}

	/// <summary>
	/// Converts the stored vertical angle to the horizontal angle in radians. Example: 60 degrees
	/// at aspect 1.5 gives 2·atan(0.577·1.5) ≈ 81.8 degrees. The aspect is floored at 1e-12.
	/// </summary>
	public double GetViewFOV()
	{
		return InvokeOnUi(() =>
		{
			Camera camera = GetCamera();
			double vertical = IwMath.DegreesToRadians(camera.ViewAngle);
			double aspect = Math.Max(1e-12, camera.CameraDefinition.AspectRatio);
			return 2.0 * Math.Atan(Math.Tan(vertical / 2.0) * aspect);
		});
	}

	/// <summary>
	/// Inverse of GetViewFOV: divides the half-angle tangent by the aspect, then stores the result
	/// in degrees as ViewAngle. The input must lie strictly between 0 and π radians.
	/// </summary>
	public void SetViewFOV(double horizontalFov)
	{
		if (!double.IsFinite(horizontalFov) || horizontalFov <= 0.0 || horizontalFov >= Math.PI)
			throw new ArgumentOutOfRangeException(nameof(horizontalFov));

		InvokeOnUi(() =>
		{
			Camera camera = GetCamera();
			double aspect = Math.Max(1e-12, camera.CameraDefinition.AspectRatio);
			double vertical = 2.0 * Math.Atan(Math.Tan(horizontalFov / 2.0) / aspect);
			camera.ViewAngle = IwMath.RadiansToDegrees(vertical);
			ScheduleRepaint();
		});
	}

	/// <summary>
	/// Half-height is |near|·tan(half view angle). Example: near 1 and 60 degrees give 0.577, and
	/// aspect 1.5 gives half-width 0.866.
	/// </summary>
	public Frustum GetViewFrustum()
	{
		return InvokeOnUi(() =>
		{
			Camera camera = GetCamera();
			double near = camera.GetNearClip();
			double far = camera.GetFarClip();
			double height = Math.Abs(near) * Math.Tan(IwMath.DegreesToRadians(camera.ViewAngle) / 2.0);
			double width = height * camera.CameraDefinition.AspectRatio;
			return new Frustum(-width, width, -height, height, near, far);
		});
	}

	/// <summary>
	/// Only the frustum's vertical span and near distance are used. Example: top 0.5, bottom -0.5
	/// and near 1 give 2·atan(0.5) ≈ 53.13 degrees. Results outside (0, π) are ignored.
	/// </summary>
	public void SetViewFrustum(Frustum frustum)
	{
		if (!double.IsFinite(frustum.Near) || Math.Abs(frustum.Near) <= 1e-12)
			throw new ArgumentException("The SpaceMouse view frustum is invalid.", nameof(frustum));

		InvokeOnUi(() =>
		{
			Camera camera = GetCamera();
			double halfHeight = Math.Abs(frustum.Top - frustum.Bottom) / 2.0;
			double verticalFov = 2.0 * Math.Atan(halfHeight / Math.Abs(frustum.Near));
			if (verticalFov > 0.0 && verticalFov < Math.PI)
			{
				camera.ViewAngle = IwMath.RadiansToDegrees(verticalFov);
				ScheduleRepaint();
			}
		});
	}

	public bool IsViewPerspective()
	{
		return InvokeOnUi(() => GetCamera().IsPerspectiveProjection);
	}

	public Point GetCameraTarget()
	{
		return InvokeOnUi(() => ToNavPoint(GetCamera().LookAtPoint));
	}

	/// <summary>
	/// Keeps the current axes and re-centres the placement on the target. The target distance is
	/// set to the old eye-to-target distance, and a target on the eye is rejected.
	/// </summary>
	public void SetCameraTarget(Point target)
	{
		InvokeOnUi(() =>
		{
			Camera camera = GetCamera();
			IwVector3d targetPoint = ToIwVector(target);
			IwVector3d delta = camera.EyePoint - targetPoint;
			double distance = delta.Length();
			if (distance <= 1e-12)
				throw new ArgumentException("The camera target cannot equal the eye point.", nameof(target));

			IwAxis2Placement current = camera.CameraPlacement;
			IwAxis2Placement placement = new IwAxis2Placement();
			placement.SetCanonical(targetPoint, current.XAxis, current.YAxis);
			camera.CameraPlacement = placement;
			camera.SetTargetDistance(Math.Max(MinimumCameraDistance, distance));
			camera.UpdateNavigation(false);
			ScheduleRepaint();
		});
	}

	public Plane GetViewConstructionPlane()
	{
		return InvokeOnUi(CreateWorldGroundPlane);
	}

	/// <summary>
	/// The remaining queries report the camera's look-at point for the pointer, pivot and look-at.
	/// Nothing here moves model geometry.
	/// </summary>
	public bool IsViewRotatable()
	{
		return true;
	}

	public void SetPointerPosition(Point position)
	{
		pivotPosition = position;
	}

	public Point GetPointerPosition()
	{
		return InvokeOnUi(() => ToNavPoint(GetCamera().LookAtPoint));
	}

	public Box GetModelExtents()
	{
		return InvokeOnUi(() => ToNavBox(GetVisibleModelBounds()));
	}

	public Box GetSelectionExtents()
	{
		return InvokeOnUi(() => ToNavBox(GetSelectedObjectBounds()));
	}

	public bool IsSelectionEmpty()
	{
		return InvokeOnUi(() =>
		{
			ObjectExecutive? objectExec = Global.OpenContext?.ObjectExec;
			return objectExec == null || objectExec.GetSelectedGeometryObjects().Size == 0;
		});
	}

	/// <summary>
	/// Selection transforms are refused, because this handler only moves the camera.
	/// </summary>
	public void SetSelectionTransform(Matrix matrix)
	{
		throw new InvalidOperationException("SpaceMouse navigation does not transform model geometry.");
	}

	public Matrix GetSelectionTransform()
	{
		throw new NoDataException("Selection transforms are not exposed for navigation.");
	}

	public Point GetPivotPosition()
	{
		return InvokeOnUi(() => ToNavPoint(GetCamera().LookAtPoint));
	}

	public void SetPivotPosition(Point position)
	{
		pivotPosition = position;
	}

	public void SetPivotVisible(bool visible)
	{
	}

	public bool IsUserPivot()
	{
		return false;
	}

	/// <summary>
	/// Falls back to 1.0 when no model is open.
	/// </summary>
	public double GetUnitsToMeters()
	{
		return InvokeOnUi(() => Global.OpenContext == null
			? 1.0
			: Global.GetUnitInMeters(Global.OpenContext.ModelUnits));
	}

	public Plane GetFloorPlane()
	{
		return InvokeOnUi(CreateWorldGroundPlane);
	}

	public double GetViewFocusDistance()
	{
		return InvokeOnUi(() => GetCamera().GetTargetDistance());
	}

	public Point GetLookAt()
	{
		return InvokeOnUi(() => ToNavPoint(GetCamera().LookAtPoint));
	}

	/// <summary>
	/// The hit-test setters only record the values the library supplies.
	/// </summary>
	public void SetLookFrom(Point eye)
	{
		hitLookFrom = eye;
	}

	public void SetLookDirection(Vector direction)
	{
		hitLookDirection = direction;
	}

	public void SetLookAperture(double aperture)
	{
		hitLookAperture = aperture;
	}

	public void SetSelectionOnly(bool onlySelection)
	{
		hitSelectionOnly = onlySelection;
	}

	/// <summary>
	/// Packs the axes into rows and the position into the fourth row, with 0,0,0,1 in the last
	/// column, to match RowVectors.
	/// </summary>
	private static Matrix CreateCameraFrame(IwAxis2Placement placement, IwVector3d position)
	{
		IwVector3d x = placement.XAxis;
		IwVector3d y = placement.YAxis;
		IwVector3d z = placement.ZAxis;

		return new Matrix(
			x.x, x.y, x.z, 0.0,
			y.x, y.y, y.z, 0.0,
			z.x, z.y, z.z, 0.0,
			position.x, position.y, position.z, 1.0);
	}

	private static bool IsFinite(Matrix matrix)
	{
		return double.IsFinite(matrix.M11) && double.IsFinite(matrix.M12) && double.IsFinite(matrix.M13) && double.IsFinite(matrix.M14)
			&& double.IsFinite(matrix.M21) && double.IsFinite(matrix.M22) && double.IsFinite(matrix.M23) && double.IsFinite(matrix.M24)
			&& double.IsFinite(matrix.M31) && double.IsFinite(matrix.M32) && double.IsFinite(matrix.M33) && double.IsFinite(matrix.M34)
			&& double.IsFinite(matrix.M41) && double.IsFinite(matrix.M42) && double.IsFinite(matrix.M43) && double.IsFinite(matrix.M44);
	}

	private static Point ToNavPoint(IwVector3d point)
	{
		return new Point(point.x, point.y, point.z);
	}

	private static IwVector3d ToIwVector(Point point)
	{
		return new IwVector3d(point.X, point.Y, point.Z);
	}

	/// <summary>
	/// Throws NoDataException for invalid or empty extents, so the library gets no box rather than
	/// a meaningless one.
	/// </summary>
	private static Box ToNavBox(IwExtent3d extent)
	{
		if (!extent.IsValid() || extent.IsEmpty)
			throw new NoDataException("No valid geometry bounds are available.");

		return new Box(
			extent.Min.x, extent.Min.y, extent.Min.z,
			extent.Max.x, extent.Max.y, extent.Max.z);
	}

	/// <summary>
	/// Unions the bounds of visible geometry and of any visible reference geometry. Throws when no
	/// model is open or nothing contributes.
	/// </summary>
	private static IwExtent3d GetVisibleModelBounds()
	{
		IwExtent3d bounds = new IwExtent3d(true);
		bool hasBounds = false;
		GraphicObjContainer? container = Global.OpenContext?.GraphicObjContainer;
		if (container == null)
			throw new NoDataException("No model is open.");

		foreach (AbsGeometricObject? candidate in container.GetVisibleGeomObjectsInTree(false))
		{
			if (candidate is not AbsGeometricObject geometry || !geometry.IsNodeVisible)
				continue;

			AddBounds(ref bounds, geometry.WorldSpaceBoundingBox, ref hasBounds);
			if (geometry.ReferenceGeometry?.IsNodeVisible == true)
				AddBounds(ref bounds, geometry.ReferenceGeometry.WorldSpaceBoundingBox, ref hasBounds);
		}

		if (!hasBounds)
			throw new NoDataException("The model has no visible geometry.");
		return bounds;
	}

	private static IwExtent3d GetSelectedObjectBounds()
	{
		IwExtent3d bounds = new IwExtent3d(true);
		bool hasBounds = false;
		ObjectExecutive? objectExec = Global.OpenContext?.ObjectExec;
		if (objectExec == null)
			throw new NoDataException("No model selection is available.");

		foreach (AbsGeometricObject selectedObject in objectExec.GetSelectedGeometryObjects())
			AddBounds(ref bounds, selectedObject.WorldSpaceBoundingBox, ref hasBounds);

		if (!hasBounds)
			throw new NoDataException("No selected geometry bounds are available.");
		return bounds;
	}

	/// <summary>
	/// Skips invalid, empty or enormous extents (diagonal over 1e19). The first accepted extent is
	/// copied in, so the initial value never takes part in a union.
	/// </summary>
	private static void AddBounds(ref IwExtent3d bounds, IwExtent3d candidate, ref bool hasBounds)
	{
		if (!candidate.IsValid() || candidate.IsEmpty || candidate.DiagonalVector.Length() > 1e19)
			return;

		if (!hasBounds)
		{
			bounds = candidate;
			hasBounds = true;
		}
		else
		{
			bounds.Union(candidate, ref bounds);
		}
	}

	/// <summary>
	/// Plane through the origin whose normal is the effective world up direction; used for both the
	/// construction and floor planes.
	/// </summary>
	private static Plane CreateWorldGroundPlane()
	{
		IwVector3d normal = WorldUpAxisUtility.GetDirectionVector(Global.EffectiveUpDirection);
		var navigationNormal = new Vector(normal.x, normal.y, normal.z);

		return new Plane(ref navigationNormal, 0.0);
	}

	private static Camera GetCamera()
	{
		Camera? camera = Global.ActiveViewport?.Camera;
		if (camera == null)
			throw new NoDataException("No active Power Surfacing viewport is available.");
		return camera;
	}

	/// <summary>
	/// Runs the operation inline when already on the UI thread; otherwise blocks the calling thread
	/// until the dispatcher has run it.
	/// </summary>
	private T InvokeOnUi<T>(Func<T> operation)
	{
		if (disposed || owner == null || ApplicationLifecycle.IsShuttingDown)
			throw new NoDataException("The Power Surfacing window is unavailable.");

		if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
			return operation();

		return Avalonia.Threading.Dispatcher.UIThread.Invoke(operation);
	}

	private void InvokeOnUi(Action operation)
	{
		InvokeOnUi(() =>
		{
			operation();
			return true;
		});
	}

	/// <summary>
	/// The flag is cleared inside the callback before repainting, so a request made during the
	/// repaint schedules another one.
	/// </summary>
	private void ScheduleRepaint()
	{
		if (disposed || repaintPending || owner == null || ApplicationLifecycle.IsShuttingDown)
			return;

		repaintPending = true;
		Avalonia.Threading.Dispatcher.UIThread.Post(() =>
		{
			repaintPending = false;
			if (!disposed)
				Global.RepaintAllViews();
		}, Avalonia.Threading.DispatcherPriority.Render);
	}
}

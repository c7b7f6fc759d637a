// Stand-in for the 3Dconnexion SpaceMouse SDK (TDx.SpaceMouse.Navigation3D), which NuGet doesn't serve
// here. It declares only the types and members that 014's TDMouseHandler uses, written from that caller.
// No 3Dconnexion driver is reached: Open3DMouse always reports that no device is available, so the
// handler's TryCreate returns null and the program runs without a 3D mouse.
using System;

namespace TDx.SpaceMouse.Navigation3D
{
	/// <summary>The connection to the 3D mouse driver for one application profile.</summary>
	public class Navigation3D
	{
		public enum TimingSource
		{
			Application,
			SpaceMouse,
		}

		private readonly INavigation3D client;

		public Navigation3D(INavigation3D client, bool multiThreaded)
		{
			this.client = client ?? throw new ArgumentNullException(nameof(client));
		}

		public bool RowVectors { get; set; }
		public TimingSource FrameTiming { get; set; }
		public bool Focus { get; set; }
		public bool Active { get; set; }

		public event EventHandler<MotionEventArgs> MotionChanged;
		public event EventHandler<TransactionEventArgs> TransactionChanged;
		public event EventHandler<KeyEventArgs> KeyDown;
		public event EventHandler<EventArgs> SettingsChanged;

		/// <summary>Opens the device for the named profile; there is no driver here, so it always fails.</summary>
		public void Open3DMouse(string profileName)
		{
			throw new InvalidOperationException("No 3Dconnexion driver or SpaceMouse device is available.");
		}

		public void Close()
		{
			Active = false;
		}
	}

	/// <summary>What the driver asks of the application: the camera, the view and the model.</summary>
	public interface INavigation3D
	{
		Matrix GetCoordinateSystem();
		Matrix GetFrontView();
		Matrix GetCameraMatrix();
		void SetCameraMatrix(Matrix matrix);
		Box GetViewExtents();
		void SetViewExtents(Box extents);
		double GetViewFOV();
		void SetViewFOV(double fov);
		Frustum GetViewFrustum();
		void SetViewFrustum(Frustum frustum);
		bool IsViewPerspective();
		Point GetCameraTarget();
		void SetCameraTarget(Point target);
		Plane GetViewConstructionPlane();
		bool IsViewRotatable();
		void SetPointerPosition(Point position);
		Point GetPointerPosition();
		Box GetModelExtents();
		Box GetSelectionExtents();
		bool IsSelectionEmpty();
		void SetSelectionTransform(Matrix matrix);
		Matrix GetSelectionTransform();
		Point GetPivotPosition();
		void SetPivotPosition(Point position);
		void SetPivotVisible(bool visible);
		bool IsUserPivot();
		double GetUnitsToMeters();
		Plane GetFloorPlane();
		double GetViewFocusDistance();
		Point GetLookAt();
		void SetLookFrom(Point eye);
		void SetLookDirection(Vector direction);
		void SetLookAperture(double aperture);
		void SetSelectionOnly(bool onlySelection);
	}

	/// <summary>The version of the client interface that the handler implements.</summary>
	public interface INavigation3D1 : INavigation3D
	{
	}

	/// <summary>Thrown by the client when it has no value to give the driver.</summary>
	public class NoDataException : Exception
	{
		public NoDataException(string message) : base(message)
		{
		}
	}

	public class MotionEventArgs : EventArgs
	{
		public MotionEventArgs(bool isNavigating)
		{
			IsNavigating = isNavigating;
		}

		public bool IsNavigating { get; }
	}

	public class TransactionEventArgs : EventArgs
	{
		public TransactionEventArgs(bool isBegin)
		{
			IsBegin = isBegin;
		}

		public bool IsBegin { get; }
		public bool IsEnd => !IsBegin;
	}

	public class KeyEventArgs : EventArgs
	{
		public KeyEventArgs(Key key)
		{
			Key = key;
		}

		public Key Key { get; }
		public bool Handled { get; set; }
	}

	/// <summary>The device buttons and driver commands that the handler maps to viewport commands.</summary>
	public enum Key
	{
		None,
		Fit,
		TopView,
		BottomView,
		LeftView,
		RightView,
		FrontView,
		BackView,
		RollCW,
		RollCCW,
		Isometric,
		FrontRightTopIso,
		Free1,
		Free2,
	}
}

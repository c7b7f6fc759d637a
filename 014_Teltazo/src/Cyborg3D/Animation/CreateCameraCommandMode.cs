/*
 * Runs the interactive session that creates a new scene camera or edits an existing one through a
 * CameraDefinition. BeginMode has the camera library create or edit the definition, then installs
 * a CreateCameraCommand as the property-grid parameters. While the definition is inspecting, a
 * CameraSketchEditMode runs and mouse, gizmo, undo, pause and restart calls go to it. Accept, a
 * right-click or a non-cancelled EndMode validate and save the draft; CreateAnother saves and
 * keeps going, and after that finishing only calls Definition.Finish.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Teltazo.AvaloniaUI;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Animation;
using Teltazo.PelsaVia.Animation;
using Teltazo.SolidsSharp.Brep;

namespace Teltazo.Cyborg3D.Animation
{
	sealed class CreateCameraCommandMode : AbstractTopLevelInteractiveCommandMode
	{
		readonly AnimationEditor editor;
		readonly PlatformContext context;
		readonly SceneCameraLibrary library;
		CameraSketchEditMode? points;
		/// <summary>
		/// Set by EndMode; after it, validation fails and later EndMode calls return at once.
		/// </summary>
		bool ended;
		/// <summary>
		/// True once CreateAnother has saved a camera; from then on finishing calls Finish instead
		/// of Accept, and CanExecuteCommand skips the name check.
		/// </summary>
		bool createdCamera;

		internal CameraDefinition Definition { get; }
		internal CreateCameraCommand? Parameters { get; private set; }
		internal SceneCamera? EditingCamera { get; private set; }
		internal CameraSketchEditMode? Points => points;
		internal event Action? Ended;

		internal CreateCameraCommandMode(AnimationEditor editor, PlatformContext context, SceneCameraLibrary library, Func<IwCamera> read, Action<IwCamera> apply, SceneCamera? camera = null) : base(null)
		{
			this.editor = editor; this.context = context; this.library = library; EditingCamera = camera;
			Definition = new(editor, read, apply, library.Save);
		}

		public override void BeginMode()
		{
			if (EditingCamera is null) library.Create(Definition); else { library.Select(EditingCamera); library.Edit(Definition); }
			// If the library did not activate the definition, the mode cancels before building any
			// parameters.
			if (!Definition.Active) { this.CancelAndPopCommandMode(); return; }
			Parameters = new(Definition, editor, EditingCamera is not null);
			if (EditingCamera is null) Parameters.CameraName = library.Container.CameraName(null);
			CurrentCommand = Parameters;
			Definition.Changed += UpdatePoints;
			editor.SetStatus("Orbit or zoom, then Accept to save the camera.");
			GlobalCore.UICallback.SetGraphicsToolbarWindowCommands(true, true);
			ShowParameters();
		}

		public override bool DoesCommandModifyExistingObjects() => EditingCamera is not null;

		public override bool CanExecuteCommand() => ValidateDraft(!createdCamera);

		/// <summary>
		/// Returns false silently when the mode has ended, the draft is inactive or the context is
		/// no longer the open one; checks that throw InvalidDataException show their message in the
		/// status line instead.
		/// </summary>
		bool ValidateDraft(bool validateName = true)
		{
			if (ended || !Definition.Active || context.IsDisposed || context != Global.OpenContext) return false;
			try
			{
				if (EditingCamera?.IsDisposed is true) throw new InvalidDataException("The selected camera was removed. Cancel this edit.");
				if (validateName) library.Container.CameraName(Parameters!.CameraName, EditingCamera);
				Definition.Pose.Validate(); return true;
			}
			catch (InvalidDataException e) { editor.SetStatus(e.Message); return false; }
		}

		public override void AcceptAndPopCommandMode()
		{
			if (!CanExecuteCommand()) return;
			// A failed Accept returns here and leaves the mode open.
			if (createdCamera) Definition.Finish();
			else if (!Definition.Accept(Parameters!.CameraName, keepCreating: false)) return;
			base.AcceptAndPopCommandMode();
		}

		void CreateAnother()
		{
			if (!ValidateDraft() || !Definition.Accept(Parameters!.CameraName, keepCreating: true)) return;
			createdCamera = true;
			EditingCamera = null;
			Parameters!.Editing = false;
			Parameters.CameraName = library.Container.CameraName(null);
			editor.SetStatus("Camera saved. Move to the next view and choose Create Camera again, or Accept to finish.");
			ShowParameters();
		}

		void ShowParameters()
		{
			GlobalCore.UICallback.SetPropertyGridObject(this);
			// The Create Another button is added only for new cameras whose parameters render as a
			// WpfGroup over a StackPanel; it goes just above the Name control, or at the end if
			// that control is not found.
			if (Parameters?.AttachedUIComponent is not WpfGroup { Content: StackPanel panel } || Parameters.Editing) return;
			Button button = AnimationToolsPanel.Button(UIAnimationCommands.CreateAnotherCamera, CreateAnother);
			button.Name = "CreateSceneCamera";
			button.Margin = new(6, 3);
			var nameControl = panel.Children.OfType<Control>().FirstOrDefault(child => child.Name == nameof(CreateCameraCommand.CameraName));
			panel.Children.Insert(nameControl is null ? panel.Children.Count : panel.Children.IndexOf(nameControl), button);
		}

		void UpdatePoints()
		{
			if (!ended && Definition.Active && Definition.Inspecting)
			{
				// The sketch sub-mode is created once and is ended and dropped as soon as
				// inspection stops, the draft deactivates or the mode ends.
				if (points is null) { points = new(editor, context, Definition); points.BeginMode(); }
			}
			else { points?.EndMode(); points = null; }
		}

		public override void MouseDown(object sender, IwMouseData data) => points?.MouseDown(sender, data);
		public override void MouseMove(object sender, IwMouseData data) => points?.MouseMove(sender, data);
		/// <summary>
		/// The right-click accept happens only after the sketch sub-mode has seen the release.
		/// </summary>
		public override void MouseUp(object sender, IwMouseData data)
		{ points?.MouseUp(sender, data); if (data.RightButton) AcceptAndPopCommandMode(); }
		public override void SetSelectedGizmoValue(double value) => points?.SetSelectedGizmoValue(value);
		/// <summary>
		/// Reported as handled unless the sketch sub-mode is running, in which case that sub-mode
		/// decides.
		/// </summary>
		public override void Undo(out bool handled)
		{ handled = true; if (points is not null) points.Undo(out handled); }

		[UICommand(UICommandType.Method, "Delete Operation", "Delete", key: Key.Delete, description: "Finish the camera command before deleting scene objects")]
		public new void DeleteObjectsOrSubObjects()
		{
			// Swallow VPGA's default Delete during draft editing.
		}

		public override void PauseMode() => points?.PauseMode();
		/// <summary>
		/// Once ended, a restart only pops this mode if it is still current; otherwise it restarts
		/// the sketch and shows the grid again.
		/// </summary>
		public override void RestartMode()
		{ if (ended) { if (Global.CommandModeController.CurrentCommandMode == this) Global.CommandModeController.PopCommandMode(false, false); } else { points?.RestartMode(); ShowParameters(); } }

		public override void EndMode(bool cancelCommand = false)
		{
			if (ended) return;
			// The commit runs before ended is set, because CanExecuteCommand returns false once
			// ended is true.
			if (!cancelCommand && Definition.Active && CanExecuteCommand())
			{
				if (createdCamera) Definition.Finish();
				else Definition.Accept(Parameters!.CameraName, keepCreating: false);
			}
			ended = true;
			// Unsubscribed before the definition is disposed, so UpdatePoints cannot start a
			// sketch during teardown.
			Definition.Changed -= UpdatePoints;
			points?.EndMode(cancelCommand); points = null;
			Definition.Dispose();
			Parameters?.Dispose(); CurrentCommand = null;
			GlobalCore.UICallback.SetGraphicsToolbarWindowCommands(false, false);
			GlobalCore.UICallback.SetPropertyGridObject(null); GlobalCore.UICallback.RefreshObjectViewer();
			Ended?.Invoke(); Global.RepaintAllViews();
		}

		internal void Close()
		{
			if (Global.CommandModeController.CurrentCommandMode == this) CancelAndPopCommandMode();
			else EndMode(true);
		}
	}
}

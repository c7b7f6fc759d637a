/*
 * Keeps a property-grid parameter set and a CameraDefinition in step in both directions. Grid
 * edits raise PropertyChanged, and ParameterChanged turns them into calls on the definition after
 * converting Distance values to relative units. definition.Changed runs Refresh, which copies the
 * pose and locks back into the properties, while editor.Changed only updates the status label.
 * Both paths share the synchronizing flag, so values written during Refresh are not sent back to
 * the definition. Executing the command changes nothing; the owning mode commits the camera
 * through the definition.
 */
using Teltazo.AvaloniaUI;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Animation;
using System.ComponentModel;
using Teltazo.PelsaVia.Animation;

namespace Teltazo.Cyborg3D.Animation
{
	sealed class CreateCameraCommand : AbstractTopLevelCommand
	{
		readonly CameraDefinition definition;
		readonly AnimationEditor editor;
		/// <summary>
		/// True while Refresh is writing properties; ParameterChanged, RefreshStatus and nested
		/// Refresh calls return at once while it is set, which breaks the
		/// grid-to-definition-to-grid loop.
		/// </summary>
		bool synchronizing;

		public new static string GetCommandName() => "Create Cameras";
		public new static string GetToolTip() => "Define and save independent scene cameras.";
		public new static string GetURI24Resource() => "avares://PowerSurfacingStudio/Resources/Animation/CreateCamera_24.png";
		public new static string GetURI32Resource() => "avares://PowerSurfacingStudio/Resources/Animation/CreateCamera_32.png";

		internal bool Editing { get; set; }

		internal CreateCameraCommand(CameraDefinition definition, AnimationEditor editor, bool editing) : base(null)
		{
			this.definition = definition;
			this.editor = editor;
			Editing = editing;
			// The name is seeded before PropertyChanged is subscribed, so it never reaches
			// ParameterChanged; a null DraftName becomes an empty string.
			SetValue(nameof(CameraName), definition.DraftName ?? "");
			PropertyChanged += ParameterChanged;
			definition.Changed += Refresh;
			editor.Changed += RefreshStatus;
			// Fills the grid from the definition; it leaves the defaults if the definition has no
			// pose yet.
			Refresh();
		}

		public override string GetTypeName() => Editing ? EditCameraAnimationCmd.GetCommandName() : GetCommandName();
		public override Uri GetURI() => new(GetURI32Resource());
		/// <summary>
		/// Reports no change, because the camera is saved by the mode through the definition and
		/// not by executing this command.
		/// </summary>
		protected override GeomCommandExecutionResult ExecuteInternal() => GeomCommandExecutionResult.NoChange;

		/// <summary>
		/// A null name is stored as an empty string. ParameterChanged never forwards the name; the
		/// mode reads it when the camera is accepted.
		/// </summary>
		[Param(Title = "Name", Default = "", ToolTip = "A unique name in the scene's Cameras list.")]
		public string CameraName { get => GetValue<string>(nameof(CameraName)); set => SetValue(nameof(CameraName), value ?? ""); }

		[Param(Title = "Lock distance", Default = true, ToolTip = "Orbit the eye around the fixed target. Zoom sets a new distance.")]
		public bool LockDistance { get => GetValue<bool>(nameof(LockDistance)); set => SetValue(nameof(LockDistance), value); }

		/// <summary>
		/// Shown in relative units; ParameterChanged converts the value to relative before
		/// SetDistance, so the definition always gets relative numbers.
		/// </summary>
		[DistanceParam(DistanceUnits.Relative, Title = "Distance", Default = 10, Min = 0.000001, Max = 1.0e15, Inc = 1, ToolTip = "Move the target along the sight line, keeping the eye in place.")]
		public Distance TargetDistance { get => GetValue<Distance>(nameof(TargetDistance)); set => SetValue(nameof(TargetDistance), value); }

		[Param(Title = "Lock up axis", Default = CameraUpAxis.Free)]
		public CameraUpAxis UpAxis { get => GetValue<CameraUpAxis>(nameof(UpAxis)); set => SetValue(nameof(UpAxis), value); }

		[Param(Title = "Keep eye height", Default = false, ToolTip = "Maintain height along the selected up axis (Y when free).")]
		public bool KeepHeight { get => GetValue<bool>(nameof(KeepHeight)); set => SetValue(nameof(KeepHeight), value); }

		[DistanceParam(DistanceUnits.Relative, Title = "Eye height", Default = 0, Min = -1.0e15, Max = 1.0e15, Inc = 1)]
		public Distance EyeHeight { get => GetValue<Distance>(nameof(EyeHeight)); set => SetValue(nameof(EyeHeight), value); }

		[Param(Title = "Edit points in 3D", Default = false, ToolTip = "Show and move the camera eye and target using the transform gizmo.")]
		public bool EditPoints { get => GetValue<bool>(nameof(EditPoints)); set => SetValue(nameof(EditPoints), value); }

		[Param(Title = "Status", Default = "", ControlFlags = ParameterControlTypes.LabelOnly)]
		public string Message { get => GetValue<string>(nameof(Message)); set => SetValue(nameof(Message), value ?? ""); }

		[Param(Title = "Eye position", Default = false, ControlFlags = ParameterControlTypes.NameOfUIGrouping)]
		public bool EyeGroup { get => GetValue<bool>(nameof(EyeGroup)); set => SetValue(nameof(EyeGroup), value); }

		[DistanceParam(DistanceUnits.Relative, Title = "X", Default = 0, Min = -1.0e15, Max = 1.0e15, Inc = 1)]
		public Distance EyeX { get => GetValue<Distance>(nameof(EyeX)); set => SetValue(nameof(EyeX), value); }

		[DistanceParam(DistanceUnits.Relative, Title = "Y", Default = 0, Min = -1.0e15, Max = 1.0e15, Inc = 1)]
		public Distance EyeY { get => GetValue<Distance>(nameof(EyeY)); set => SetValue(nameof(EyeY), value); }

		[DistanceParam(DistanceUnits.Relative, Title = "Z", Default = 0, Min = -1.0e15, Max = 1.0e15, Inc = 1)]
		public Distance EyeZ { get => GetValue<Distance>(nameof(EyeZ)); set => SetValue(nameof(EyeZ), value); }

		[Param(Title = "Target position", Default = false, ControlFlags = ParameterControlTypes.NameOfUIGrouping)]
		public bool TargetGroup { get => GetValue<bool>(nameof(TargetGroup)); set => SetValue(nameof(TargetGroup), value); }

		[DistanceParam(DistanceUnits.Relative, Title = "X", Default = 0, Min = -1.0e15, Max = 1.0e15, Inc = 1)]
		public Distance TargetX { get => GetValue<Distance>(nameof(TargetX)); set => SetValue(nameof(TargetX), value); }

		[DistanceParam(DistanceUnits.Relative, Title = "Y", Default = 0, Min = -1.0e15, Max = 1.0e15, Inc = 1)]
		public Distance TargetY { get => GetValue<Distance>(nameof(TargetY)); set => SetValue(nameof(TargetY), value); }

		[DistanceParam(DistanceUnits.Relative, Title = "Z", Default = 0, Min = -1.0e15, Max = 1.0e15, Inc = 1)]
		public Distance TargetZ { get => GetValue<Distance>(nameof(TargetZ)); set => SetValue(nameof(TargetZ), value); }

		/// <summary>
		/// Maps an up-axis choice to a unit vector, or to null for Free or any unlisted value,
		/// meaning no up lock. Refresh uses the same mapping in reverse.
		/// </summary>
		static IwCameraVector? Axis(CameraUpAxis axis) => axis switch
		{
			CameraUpAxis.PositiveX => new(1, 0, 0),
			CameraUpAxis.NegativeX => new(-1, 0, 0),
			CameraUpAxis.PositiveY => new(0, 1, 0),
			CameraUpAxis.NegativeY => new(0, -1, 0),
			CameraUpAxis.PositiveZ => new(0, 0, 1),
			CameraUpAxis.NegativeZ => new(0, 0, -1),
			_ => null
		};

		/// <summary>
		/// Applies one grid edit to the definition, then refreshes the grid from it so any value
		/// the definition adjusts is shown back.
		/// </summary>
		void ParameterChanged(object? sender, PropertyChangedEventArgs e)
		{
			if (synchronizing || !definition.Active) return;
			switch (e.PropertyName)
			{
				case nameof(LockDistance): definition.LockDistance = LockDistance; break;
				case nameof(TargetDistance): definition.SetDistance(TargetDistance.ConvertTo(DistanceUnits.Relative)); break;
				case nameof(UpAxis): definition.SetUpLock(Axis(UpAxis)); break;
				case nameof(KeepHeight): definition.SetHeightLock(KeepHeight); break;
				case nameof(EyeHeight): definition.SetHeight(EyeHeight.ConvertTo(DistanceUnits.Relative)); break;
				case nameof(EditPoints): definition.Inspect(EditPoints); break;
				// Any single coordinate edit moves the whole eye, built from all three current
				// values: changing EyeY to 5 while X is 1 and Z is 2 sends (1, 5, 2). The true
				// argument selects the eye and false the target.
				case nameof(EyeX):
				case nameof(EyeY):
				case nameof(EyeZ): definition.MovePoint(true, new(EyeX.ConvertTo(DistanceUnits.Relative), EyeY.ConvertTo(DistanceUnits.Relative), EyeZ.ConvertTo(DistanceUnits.Relative))); break;
				case nameof(TargetX):
				case nameof(TargetY):
				case nameof(TargetZ): definition.MovePoint(false, new(TargetX.ConvertTo(DistanceUnits.Relative), TargetY.ConvertTo(DistanceUnits.Relative), TargetZ.ConvertTo(DistanceUnits.Relative))); break;
				// Name, status and grouping entries hold no definition state, so they skip the
				// Refresh.
				default: return;
			}
			Refresh();
		}

		/// <summary>
		/// Writes only when the text differs, which avoids a needless change notification; a null
		/// status becomes empty.
		/// </summary>
		void RefreshStatus() { if (!synchronizing && Message != editor.Status) SetValue(nameof(Message), editor.Status ?? ""); }

		void Refresh()
		{
			if (synchronizing || definition.Pose is not { } pose) return;
			// Set before the setters run so the PropertyChanged they raise is ignored by
			// ParameterChanged; finally clears it even if a setter throws.
			synchronizing = true;
			try
			{
				LockDistance = definition.LockDistance;
				TargetDistance = new(DistanceUnits.Relative, pose.TargetDistance);
				// Reverse of Axis: takes the first enum value whose vector equals the current
				// lock. A null lock matches the first value Axis maps to null, as Free does; if
				// nothing matches, the enum's default value is used.
				UpAxis = Enum.GetValues<CameraUpAxis>().FirstOrDefault(a => Axis(a) == definition.UpLock);
				KeepHeight = definition.LockHeight;
				EyeHeight = new(DistanceUnits.Relative, definition.Height);
				EditPoints = definition.Inspecting;
				EyeX = new(DistanceUnits.Relative, pose.Eye.X);
				EyeY = new(DistanceUnits.Relative, pose.Eye.Y);
				EyeZ = new(DistanceUnits.Relative, pose.Eye.Z);
				TargetX = new(DistanceUnits.Relative, pose.LookAt.X);
				TargetY = new(DistanceUnits.Relative, pose.LookAt.Y);
				TargetZ = new(DistanceUnits.Relative, pose.LookAt.Z);
				Message = editor.Status;
			}
			finally { synchronizing = false; }
		}

		/// <summary>
		/// Detaches all three handlers so the definition and editor stop calling into a disposed
		/// command; the IsDisposed check keeps a second Dispose from repeating this.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && !IsDisposed)
			{
				PropertyChanged -= ParameterChanged;
				definition.Changed -= Refresh;
				editor.Changed -= RefreshStatus;
			}
			base.Dispose(disposing);
		}
	}
}

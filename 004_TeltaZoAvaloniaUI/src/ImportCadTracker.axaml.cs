/*
 * Runs STEP file imports and shows their progress in a window. The static worker method
 * bw_DoImportWork parses each file, picks length units and assembly options, converts the
 * geometry, adopts the chosen units in the document, then calls do_CreateCyborgGeometry to create
 * document objects, attach them to the import command and tessellate them. StartTranslation, a
 * blocking modal run, and TranslateForAutomationAsync, an awaitable run, each save the UI state,
 * disable the owner, repaints and UI actions, run the worker, and restore everything afterwards.
 * Static worker code reaches this window through GlobalCore.UICallback.TrackerWindow and polls the
 * static m_canceledTranslation flag. Warnings and errors gathered during the run are reported once
 * it ends. ReplayStepImport repeats an import from recorded decisions without a tracker window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Teltazo.Imaging;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.StepFileReader;
using Path = System.IO.Path;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Diagnostics;
using System.Globalization;
using System.Threading;
using System.ComponentModel;
using System.Threading.Tasks;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Curve;
using System.Collections.Concurrent;


namespace Teltazo.AvaloniaUI
{
	public partial class ImportCadTracker : ApplicationWindow
	{
		/// <summary>
		/// Ticks once a second to refresh the elapsed times in the active-jobs list;
		/// StartTranslation starts it only while its dialog is up.
		/// </summary>
		private DispatcherTimer? activityTimer;
		const double StepMaterialRoughnessFactor = 1.0;
		/// <summary>
		/// Width passed to ShowImportFailureReport when the report holds per-file STEP warnings.
		/// </summary>
		internal const double StepFailureDialogWidth = 1040;
		/// <summary>
		/// True from just before the worker starts until its completion handler runs; a second
		/// start is rejected while set, and OnClosing turns a close into a cancellation while set.
		/// </summary>
		private bool translationRunning;
		private bool translationSucceeded;
		/// <summary>
		/// The worker's exception, or one thrown by the completion handler; it is reported after
		/// the run.
		/// </summary>
		private Exception translationError;
		/// <summary>
		/// Non-null only during TranslateForAutomationAsync; while set, bw_DoImportWork uses these
		/// options instead of showing the units dialog.
		/// </summary>
		private StepImportOptions automatedOptions;
		/// <summary>
		/// Static and volatile because it is set from the UI thread or a cancellation-token
		/// callback and read from the worker and Parallel.ForEach threads. Each start resets it.
		/// </summary>
		volatile static bool m_canceledTranslation;

		/// <summary>
		/// Refreshes once right away, so the summary text is filled before the first tick.
		/// </summary>
		void InitializeActiveJobs()
		{
			activityTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
			activityTimer.Tick += (_, _) => RefreshActiveJobs();
			RefreshActiveJobs();
		}

		/// <summary>
		/// Reconciles the list with an ActiveJobs snapshot. Rows whose entry is gone are removed,
		/// new entries get a row inserted at their position in the snapshot, and every row's
		/// elapsed text is updated. Rows are keyed by entry Id, so existing controls are reused
		/// between ticks.
		/// </summary>
		internal void RefreshActiveJobs()
		{
			var entries = ActiveJobs.Snapshot();
			// Every entry not in the Creating phase is counted as tessellating, e.g. 3 entries
			// with 1 creating gives "Creating: 1 Tessellating: 2 Active: 3".
			var creating = entries.Count(entry => entry.Phase == ImportJobPhase.Creating);
			activeJobsSummary.Text = $"Creating: {creating}    Tessellating: {entries.Length - creating}    Active: {entries.Length}";
			activeJobsEmptyText.IsVisible = entries.Length == 0;
			var ids = entries.Select(entry => entry.Id).ToHashSet();
			// Copied to an array so activityRows can be changed while the stale ids are walked.
			foreach (var id in activityRows.Keys.Where(id => !ids.Contains(id)).ToArray())
			{
				activeJobsList.Items.Remove(activityRows[id].Row);
				activityRows.Remove(id);
			}
			var index = 0;
			foreach (var entry in entries)
			{
				if (!activityRows.TryGetValue(entry.Id, out var row))
				{
					var grid = new Grid { RowDefinitions = new("Auto,Auto"), Margin = new Thickness(2, 4) };
					// Entries with no object number (0 or less) show a dash.
					var number = new TextBlock { Text = entry.ObjectNumber > 0 ? entry.ObjectNumber.ToString() : "—", HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center, FontWeight = Avalonia.Media.FontWeight.SemiBold };
					var elapsed = new TextBlock { HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center, FontSize = 12 };
					Grid.SetRow(elapsed, 1);
					grid.Children.Add(number);
					grid.Children.Add(elapsed);
					// A STEP entity reference is added to the tooltip only when the entry has a
					// positive entity id.
					var stepReference = entry.StepEntityId > 0 ? $" (STEP #{entry.StepEntityId})" : "";
					ToolTip.SetTip(grid, $"{entry.Phase}: {entry.ObjectName}{stepReference}\r\n{entry.FileName}");
					row = (grid, elapsed);
					activityRows.Add(entry.Id, row);
					activeJobsList.Items.Insert(index, row.Row);
				}
				var duration = entry.Elapsed;
				// Hours come from TotalHours, so runs past a day keep counting, e.g. 26 h 5 min 3
				// s shows "26:05:03".
				row.Elapsed.Text = $"{(int)duration.TotalHours:00}:{duration.Minutes:00}:{duration.Seconds:00}";
				index++;
			}
		}
		/// <summary>
		/// Begin on this tracker returns a disposable entry that each stage holds in a using block,
		/// so the entry ends when that stage does. Worker and parallel threads share it.
		/// </summary>
		internal ImportJobActivity ActiveJobs { get; } = new();
		private readonly Dictionary<long, (Grid Row, TextBlock Elapsed)> activityRows = [];
		/// <summary>
		/// One text block per file from RecordStepImportResult; cleared at each start and shown in
		/// the failure report.
		/// </summary>
		private readonly List<string> translationWarnings = [];

		/// <summary>
		/// Routes this event to the same cancellation as the Cancel button.
		/// </summary>
		private void AvaloniaEvent1(object sender, RoutedEventArgs e)
		{
			Cancel_Click(sender, e);

		}

		/// <summary>
		/// Reruns the import with the unit and hierarchy choices stored in the diagnostic journal,
		/// so no dialog is shown. TrackerWindow is set to null so the static code sees no tracker
		/// window, and its tracker-dependent steps such as activity entries are skipped. The
		/// finally block restores the previous window even if the run throws.
		/// </summary>
		internal static void ReplayStepImport(ImportObjectsCmd command, DiagnosticImportJournal.StepOptions[] options)
		{
			using var worker = new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };
			var previousTracker = GlobalCore.UICallback.TrackerWindow;
			GlobalCore.UICallback.TrackerWindow = null;
			try
			{
				m_canceledTranslation = false;
				worker.DoWork += (_, _) =>
				{
					foreach (var file in command.FileNames)
					{
						// A file with no recorded decision stops the replay. SingleOrDefault also
						// throws if two entries match the same file, ignoring case.
						var recorded = options.SingleOrDefault(o => string.Equals(o.File, file, StringComparison.OrdinalIgnoreCase))
							?? throw new InvalidDataException($"STEP units/assembly import decision was not recorded: {file}");
						StepImportSelection selection = null;
						command.StepSelections?.TryGetValue(file, out selection);
						// Parsed data stored with a face or part selection is reused; otherwise
						// the file is parsed again.
						var data = selection?.Data ?? new StepFileParser().ParseStepFile(file, false);
						var result = new FileTranslationResult();
						// No part callback is passed, so conversion opens no Creating activity
						// entries.
						data.CreateSolidsSharpGeometry(result, worker, Path.GetFileName(file), selection?.Ordinals, null, selection?.Faces);
						// The recorded units are adopted before do_CreateCyborgGeometry, which
						// reads the document's model units to compute each body's scale.
						AdoptStepDocumentUnits(recorded.Units);
						using var commandInputs = new IwTArray<string>();
						commandInputs.Add(file);
						// A one-file job carrying the command, so created objects are attached to
						// that command's outputs.
						var job = new FileTransInfo(commandInputs) { m_importCmd = command, LongName = file, ShortName = Path.GetFileName(file), TranslationResults = [], m_brepsNeedCleanup = command.BrepsNeedCleanup };
						job.TranslationResults.Add(result);
						do_CreateCyborgGeometry(job, worker, data.GetBrepSources().ToDictionary(source => source.Brep), recorded.KeepAssemblyHierarchy);
					}
				};
				GlobalCore.UICallback.RunJobWithProgress(worker, null, "Replay STEP import", false);
			}
			finally
			{
				GlobalCore.UICallback.TrackerWindow = previousTracker;
			}
		}

		/// <summary>
		/// Awaitable import for automation, with no modal dialog. It registers this window as
		/// TrackerWindow so bw_DoImportWork finds the job and the automated options, and it maps
		/// the token onto the static cancel flag. Progress goes only to the callback. Returns
		/// success, cancellation, the innermost error message and the collected warnings.
		/// </summary>
		internal async Task<(bool Succeeded, bool Canceled, string Error, string[] Warnings)> TranslateForAutomationAsync(
			FileTransInfo info,
			StepImportOptions options,
			Action<int, string> progress,
			CancellationToken cancellation)
		{
			if (translationRunning) throw new InvalidOperationException("An import is already running.");
			// An already canceled token throws before any shared state is changed.
			cancellation.ThrowIfCancellationRequested();
			var owner = Owner;
			var controller = Global.CommandModeController;
			var previousWindow = GlobalCore.UICallback.TrackerWindow;
			// With no owner the UI is treated as enabled, so the restore in the finally block
			// leaves it enabled.
			var uiEnabled = owner?.IsEnabled ?? true;
			var uiActionsDisabled = controller.UIActionsTurnedOff;
			var repaintDisabled = GlobalCore.RepaintAllViewsDisabled;
			automatedOptions = options ?? throw new ArgumentNullException(nameof(options));
			translationSucceeded = false;
			translationError = null;
			translationWarnings.Clear();
			m_canceledTranslation = false;
			JobDone = false;
			AddJob(info);
			info.MyStatus = TranslationJobStatus.Translating;
			GlobalCore.UICallback.TrackerWindow = this;
			controller.UIActionsTurnedOff = true;
			GlobalCore.RepaintAllViewsDisabled = true;
			if (owner != null) owner.IsEnabled = false;
			using var repaintSuppression = Global.SuspendRepainting();
			// Disposed when the method exits, so a later cancel of this token cannot affect the
			// next import.
			using var registration = cancellation.Register(() => m_canceledTranslation = true);
			using var worker = new BackgroundWorker { WorkerReportsProgress = true };
			// Continuations run asynchronously, so the code after the await does not run inline
			// inside the worker's completion handler.
			var completed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
			worker.DoWork += bw_DoImportWork;
			worker.ProgressChanged += (_, e) => progress?.Invoke(e.ProgressPercentage, e.UserState?.ToString());
			worker.RunWorkerCompleted += (sender, e) =>
			{
				// TrySetResult sits in finally so the await is released even if the completion
				// handler throws.
				try { bw_RunWorkerCompleted(sender, e); }
				finally { completed.TrySetResult(true); }
			};
			try
			{
				translationRunning = true;
				worker.RunWorkerAsync();
				await completed.Task;
				// Canceled reflects the static flag, which either the token or the window can set.
				// Error is null when no exception occurred.
				return (translationSucceeded, m_canceledTranslation, translationError?.GetBaseException().Message, translationWarnings.ToArray());
			}
			finally
			{
				// Restores state in reverse of setup. Clearing StepSelections keeps pre-parsed
				// selections from being reused by a later import.
				translationRunning = false;
				JobDone = true;
				automatedOptions = null;
				(info.m_importCmd as ImportObjectsCmd)?.StepSelections?.Clear();
				GlobalCore.UICallback.TrackerWindow = previousWindow;
				controller.UIActionsTurnedOff = uiActionsDisabled;
				GlobalCore.RepaintAllViewsDisabled = repaintDisabled;
				if (owner != null) owner.IsEnabled = uiEnabled;
			}
		}

		public FileTransInfo Job { get; set; }
		public bool ShowWireframeOnlyOn { get; set; }
		/// <summary>
		/// Static: false while an import runs and true once it has finished or failed.
		/// </summary>
		public static bool JobDone { get; set; }

		/// <summary>
		/// The window is owned by the main window and placed at the next window position given by
		/// the UI callback.
		/// </summary>
		public ImportCadTracker()
		{
			m_canceledTranslation = false;
			InitializeComponent();
			InitializeActiveJobs();
			Owner = GlobalCore.UICallback.GetMainWindow() as Window;
			Left = GlobalCore.UICallback.NewWindowLeft();
			Top = GlobalCore.UICallback.NewWindowTop();
		}

		public void AddJob(FileTransInfo input)
		{
			Job = input;
			_ = input.inputFiles[0];

			fileLabel.Content = input.ShortName;
			// The log list gets an array copy of TransLog, so later log changes show only when
			// ItemsSource is assigned again.
			logListBox.ItemsSource = input.TransLog.ToArray();
		}

		/// <summary>
		/// This method, importButton_Click and ProcessPendingJobs all run the standard import work
		/// on the current Job.
		/// </summary>
		public void BeginTranslation()
		{
			StartTranslation(Job, bw_DoImportWork);
		}

		private void importButton_Click(object sender, RoutedEventArgs e)
		{
			StartTranslation(Job, bw_DoImportWork);
		}

		/// <summary>
		/// Blocking modal import. It saves and changes the owner, repaint and UI-action state,
		/// shows this window as a dialog, and starts the worker. The worker's completion handler
		/// closes the window, which ends the dialog. It then restores the state, refreshes the
		/// views and reports errors or warnings. Any custom DoWork handler must find its job
		/// through TrackerWindow, as bw_DoImportWork does.
		/// </summary>
		internal void StartTranslation(FileTransInfo info, DoWorkEventHandler importWork)
		{
			if (translationRunning) throw new InvalidOperationException("An import is already running.");
			// Falls back to the application-wide dialog owner when this window has none.
			var owner = Owner ?? AvaloniaDialogs.Owner;
			bool prev_uiEnabled = owner.IsEnabled;
			var controller = Global.CommandModeController;
			bool previousUIActionsTurnedOff = controller.UIActionsTurnedOff;
			var repaintsDisabled = GlobalCore.RepaintAllViewsDisabled;
			translationSucceeded = false;
			translationError = null;
			translationWarnings.Clear();
			m_canceledTranslation = false;
			JobDone = false;
			Job = info;
			info.MyStatus = TranslationJobStatus.Translating;
			controller.UIActionsTurnedOff = true;
			GlobalCore.RepaintAllViewsDisabled = true;
			owner.IsEnabled = false;
			using (Global.SuspendRepainting())
			{
				try
				{
					using BackgroundWorker bw = new();
					bw.DoWork += importWork;
					bw.ProgressChanged += new ProgressChangedEventHandler(bw_ProgressChanged);
					bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_RunWorkerCompleted);
					bw.WorkerReportsProgress = true;
					Teltazo.VPGATopLevelObjects.AvaloniaDialogs.RunModal(async () =>
					{
						// The dialog is shown before the worker starts, so the window exists when
						// the first progress report arrives.
						var dialog = ShowDialog<bool?>(owner);
						// Set before the worker starts, so a close request during the run becomes
						// a cancellation.
						translationRunning = true;
						activityTimer.Start();
						try { bw.RunWorkerAsync(); }
						catch { translationRunning = false; Close(); throw; }
						await dialog;
						return true;
					});
				}
				finally
				{
					// A last refresh after stopping the timer makes the list reflect jobs that
					// ended during the run.
					activityTimer.Stop();
					RefreshActiveJobs();
					JobDone = true;
					(info.m_importCmd as ImportObjectsCmd)?.StepSelections?.Clear();
					controller.UIActionsTurnedOff = previousUIActionsTurnedOff;
					GlobalCore.RepaintAllViewsDisabled = repaintsDisabled;
					owner.IsEnabled = prev_uiEnabled;
				}
			}

			GlobalCore.UICallback.RefreshObjectViewer();
			// Switches to the isometric view only after a successful import.
			if (translationSucceeded)
				Global.ActiveViewport?.SetPredefinedView(PredefinedViews.Iso);
			Global.RepaintAllViews();
			var failures = new List<string>();
			// The error and the warnings are joined with blank lines. If any warnings exist, the
			// whole report goes to the wide failure dialog; an error alone goes to DisplayError.
			if (translationError != null) failures.Add("Error importing file: " + translationError.Message);
			if (translationWarnings.Count > 0)
				failures.Add("STEP solid import failures:\r\n\r\n" + string.Join("\r\n\r\n", translationWarnings));
			if (failures.Count > 0)
			{
				var report = string.Join("\r\n\r\n", failures);
				if (translationWarnings.Count > 0)
					ShowImportFailureReport(report, StepFailureDialogWidth);
				else
					GlobalCore.UICallback.DisplayError(report);
			}
		}

		protected virtual void ShowImportFailureReport(string report, double width)
		{
			// Virtual so the way the report is shown can be replaced; falls back to TryOwner when
			// this window has no owner.
			MessageBox.Show(Owner ?? AvaloniaDialogs.TryOwner, report, "STEP import failures", MessageBoxButton.OK, MessageBoxImage.Error, width: width);
		}

		internal static bool HasTranslatedGeometry(FileTranslationResult result)
			=> result.Breps.Size > 0 || result.Assemblies.Size > 0 || result.Curves.Size > 0 || result.Surfaces.Size > 0 || result.PolyBreps.Size > 0;

		/// <summary>
		/// Adds a warning block when there are import or tessellation warnings or when nothing was
		/// imported. importedGeometry overrides the detection; bw_DoImportWork passes
		/// do_CreateCyborgGeometry's result, or null when it did not run. For example, "a.stp" with
		/// no geometry and no warnings gives "a.stp: No solids imported.", while geometry with two
		/// warnings gives "a.stp:" followed by both warnings, separated by blank lines.
		/// </summary>
		internal bool RecordStepImportResult(string fileName, FileTranslationResult result, bool? importedGeometry = null)
		{
			var imported = importedGeometry ?? HasTranslatedGeometry(result);
			var warnings = result.ImportWarnings.Concat(result.TessellationWarnings).ToArray();
			if (warnings.Length > 0 || !imported)
			{
				var prefix = fileName + (imported ? ":" : ": No solids imported.");
				translationWarnings.Add(prefix + (warnings.Length > 0 ? "\r\n\r\n" + string.Join("\r\n\r\n", warnings) : ""));
			}
			return imported;
		}

		/// <summary>
		/// While an import runs, a close request becomes a cancellation and the window stays open;
		/// bw_RunWorkerCompleted later closes it after clearing translationRunning.
		/// </summary>
		protected override void OnClosing(CancelEventArgs args)
		{
			if (translationRunning)
			{
				RequestCancellation();
				args.Cancel = true;
			}
			base.OnClosing(args);
		}

		public void ProcessPendingJobs()
		{
			StartTranslation(Job, bw_DoImportWork);
		}

		/// <summary>
		/// Static handler that finds the window through TrackerWindow and returns quietly if none
		/// is registered. A report of 0 marks the job as failed and 100 marks it as succeeded;
		/// cancellation also reports 100, so the final success check in bw_RunWorkerCompleted also
		/// looks at the cancel flag.
		/// </summary>
		static void bw_ProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			if (GlobalCore.UICallback.TrackerWindow is not ImportCadTracker te) return;
			var job = te.Job;
			if (job == null) return;

			te.fileLabel.Content = job.ShortName;

			if (e.ProgressPercentage == 0) job.MyStatus = TranslationJobStatus.Error;
			else if (e.ProgressPercentage == 100) job.MyStatus = TranslationJobStatus.Success;

			te.myProgressBar.Value = e.ProgressPercentage;
			te.myProgressBar.Refresh();
			te.Refresh();

			job.Percentage = e.ProgressPercentage;
			job.TransLog.Add(e.UserState.ToString() + " " + e.ProgressPercentage.ToString() + "%");
			// Only the newest 17 log lines are kept.
			while (job.TransLog.Count > 17)
			{
				job.TransLog.RemoveAt(0);
			}

			var items = job.TransLog.ToArray();
			te.logListBox.ItemsSource = items;
			if (items.Length > 0)
			{
				// Selects and scrolls to the newest line so the latest step stays visible.
				te.logListBox.SelectedIndex = items.Length - 1;
				te.logListBox.ScrollIntoView(items.Length - 1);
			}
		}

		/// <summary>
		/// Exchange sort by face count, highest first, that swaps both arrays together so ebos[i]
		/// still matches numFaces[i]. For example, face counts [3,9,5] become [9,3,5] and then
		/// [9,5,3]. The tessellation loop then takes the bodies with the most faces first.
		/// </summary>
		static void SortEbosArray(IwTArray<VPGABrepObject> ebos, IwTArray<int> numFaces)
		{
			for (int i = 0; i < ebos.Size - 1; i++)
			{
				for (int j = i + 1; j < ebos.Size; j++)
				{
					if (numFaces[j] > numFaces[i])
					{
						int tmpFace = numFaces[i];
						numFaces[i] = numFaces[j];
						numFaces[j] = tmpFace;

						VPGABrepObject tmpEbo = ebos[i];
						ebos[i] = ebos[j];
						ebos[j] = tmpEbo;
					}
				}
			}
		}

		static void TransformImportedObjects(IwTArray<VPGABrepObject> breps, IwTArray<VPGAReferenceObject> references, IwAxis2Placement transform)
		{
			// Each placement is combined with the transform, scale included, rather than replaced
			// by it.
			foreach (var brepObject in breps) brepObject.NodePlacement = brepObject.NodePlacement.TransformAxis2PlacementWithScale(transform);
			foreach (var reference in references) reference.NodePlacement = reference.NodePlacement.TransformAxis2PlacementWithScale(transform);
		}

		/// <summary>
		/// Applies the command's Y-up and move-to-floor choices to the imported bodies and
		/// references. The rotation runs first, so the floor is found on the rotated positions.
		/// </summary>
		static void ApplyStepImportOptions(ImportObjectsCmd importCmd, IwTArray<VPGABrepObject> breps, IwTArray<VPGAReferenceObject> references)
		{
			if (importCmd == null)
			{
				return;
			}

			if (importCmd.MakeYAxisUp)
			{
				var orientation = new IwAxis2Placement(false);
				// The rotation is 90 degrees about the X axis through the origin.
				orientation.RotateAboutAxisAtPointDegrees(90.0, IwVector3d.Zero, IwVector3d.UnitX);
				TransformImportedObjects(breps, references, orientation);
			}

			// Nothing is moved when move-to-floor is off or there is no object to measure.
			if (!importCmd.MoveToFloor || (breps.Size == 0 && references.Size == 0))
			{
				return;
			}

			IwExtent3d boundingBox = new IwExtent3d();
			// Starts from an empty extent so the first union takes the first object's box.
			boundingBox.Init();
			foreach (var brepObject in breps)
			{
				boundingBox.Union(brepObject.WorldSpaceBoundingBox, ref boundingBox);
			}
			foreach (var reference in references)
			{
				boundingBox.Union(reference.WorldSpaceBoundingBox, ref boundingBox);
			}

			// The translation moves the bottom center of the combined box, measured along the
			// import up direction, to the origin.
			var center = WorldUpAxisUtility.GetBottomCenter(boundingBox, importCmd.EffectiveImportUpDirection);
			var translation = new IwAxis2Placement(false);
			translation.SetCanonical(-center, IwVector3d.UnitX, IwVector3d.UnitY);
			TransformImportedObjects(breps, references, translation);
		}

		/// <summary>
		/// Ratio of the two units' lengths in meters. For example, millimeters into meters gives
		/// 0.001 / 1 = 0.001. If either unit is unspecified the scale is 1.0.
		/// </summary>
		static double GetStepUnitScale(IwUnits sourceUnits, IwUnits modelUnits)
		{
			if (sourceUnits == IwUnits.NoUnitsSpecified || modelUnits == IwUnits.NoUnitsSpecified)
			{
				Console.WriteLine($"[STEP import] Units: {sourceUnits} -> {modelUnits}; no conversion because units are unspecified.");
				return 1.0;
			}
			var scale = IwMath.LengthInMeters(sourceUnits) / IwMath.LengthInMeters(modelUnits);
			Console.WriteLine(FormattableString.Invariant($"[STEP import] Units: {sourceUnits} -> {modelUnits}; scale={scale:G12}"));
			return scale;
		}

		/// <summary>
		/// Switches the document to the given units while keeping existing geometry the same
		/// physical size. A document in meters adopting millimeters gets a scale of 1 / 0.001 =
		/// 1000 on every placement and on the build volume. If any step throws, placements, build
		/// volume and units are put back before the exception is rethrown.
		/// </summary>
		static void AdoptStepDocumentUnits(IwUnits units)
		{
			var context = Global.OpenContext;
			if (context.ModelUnits == units) return;
			var scale = GetStepUnitScale(context.ModelUnits, units);
			var uniformScale = new IwAxis2Placement(false);
			uniformScale.Scale = new IwVector3d(scale, scale, scale);
			var objects = context.GraphicObjContainer.GetChildrenRecursive<AbsGeometricObject>().ToHashSet();
			// Iterates over a copy because reference geometry is added to the set in the loop; the
			// set stops an object from being scaled twice.
			foreach (var graphicObject in objects.ToArray())
			{
				if (graphicObject.ReferenceGeometry is AbsGeometricObject reference) objects.Add(reference);
			}
			var original = objects.Select(obj => (obj, obj.NodePlacement)).ToArray();
			var previousUnits = context.ModelUnits;
			var originalVolume = context.BuildVolume;
			try
			{
				foreach (var (graphicObject, placement) in original)
				{
					graphicObject.NodePlacement = placement.TransformAxis2PlacementWithScale(uniformScale);
					graphicObject.Invalidate(ValidationTypes.Geometry);
				}
				context.BuildVolume = new IwExtent3d(originalVolume.Min * scale, originalVolume.Max * scale);
				context.ModelUnits = units;
				context.IsContextModified = true;
			}
			catch
			{
				foreach (var (graphicObject, placement) in original) graphicObject.NodePlacement = placement;
				context.BuildVolume = originalVolume;
				context.ModelUnits = previousUnits;
				throw;
			}
		}


		private static bool do_CreateCyborgGeometry(FileTransInfo jobInfo, BackgroundWorker worker, IReadOnlyDictionary<IwBrep, StepBrepSource> brepSources, bool keepAssemblyHierarchy)
		{
			// Numbers formatted or parsed on this worker thread follow en-US conventions whatever
			// the user's locale.
			Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");

			GlobalCore.UICallback.GetMainWindow();

			worker.ReportProgress(75, "[Creating Cyborg3D Geometry]");
			Thread.Sleep(10);

			// Null during ReplayStepImport, in which case no activity entries are opened.
			var tracker = GlobalCore.UICallback.TrackerWindow as ImportCadTracker;
			var importCmd = jobInfo.m_importCmd as Teltazo.VPGATopLevelObjects.ImportObjectsCmd;
			bool gammaCorrect = false;
			if (importCmd != null)
			{
				gammaCorrect = importCmd.GammaCorrectColors;
			}
			var modelUnits = Global.OpenContext.ModelUnits;
			List<string> valErrors = null;
			// Accumulates over all translation results and becomes the return value.
			bool importedIntoMainWindow = false;
			for (int i = 0; i < jobInfo.TranslationResults.Size; i++)
			{
				var tr = jobInfo.TranslationResults[i];
				try
				{
					var acssBrepsSize = tr.Breps;
					IwTArray<IwCurve> acssCurvesSize = tr.Curves;
					IwTArray<IwAssemblyInstance> acssAssembliesSize = tr.Assemblies;
					// Display settings shared by every body created here: 15-degree angle
					// tolerance and a 0.01 percent chord height.
					DisplayParameters displayParameters = new DisplayParameters();
					displayParameters.m_angleTolDeg = 15.0;
					displayParameters.m_chordHeightPercent = 0.01;
					displayParameters.m_curveChordHeight = System.Convert.ToDouble(0.0);

					IwTArray<VPGABrepObject> ebos = new IwTArray<VPGABrepObject>();
					IwTArray<VPGAReferenceObject> refObjs = new IwTArray<VPGAReferenceObject>();
					IwTArray<int> ebosNumFaces = new IwTArray<int>();
					IwTArray<IwFace> iwTFaces = new IwTArray<IwFace>();

					try
					{
						ObjectViewer ov = GlobalCore.UICallback.ObjectViewerWindow as ObjectViewer;
						// Object-viewer updates are paused while objects are created; the finally
						// block below turns them back on.
						if (ov != null) ov.UpdatingDisabled = true;
						// Results with assemblies are built by traversing each assembly; otherwise
						// each loose brep becomes one body.
						if (acssAssembliesSize.Size > 0)
						{
							for (int asmCount = 0; asmCount < acssAssembliesSize.Size; asmCount++)
							{
								IwTArray<VPGABrepObject> newEbos = new IwTArray<VPGABrepObject>();
								IwTArray<VPGAReferenceObject> newRefs = new IwTArray<VPGAReferenceObject>();

								IwAssemblyInstance asmInst = acssAssembliesSize[asmCount];
								asmInst.ValidateAssembly(ref valErrors);
								foreach (var err in valErrors) System.Console.WriteLine("[STEP import] Assembly validation error: " + err);
								string asmName = asmInst.GetName();
								using var job = tracker?.ActiveJobs.Begin(ImportJobPhase.Creating, jobInfo.ShortName, asmName ?? "Unnamed assembly", 0, 0);

								// Traversal creates the brep objects and reference objects, scaled
								// from the assembly's own units into the model units.
								AssemblyTraversal at = new AssemblyTraversal(asmInst, displayParameters, gammaCorrect, 1);
								var stepUnitScale = GetStepUnitScale(asmInst.GetAssembly().Units, modelUnits);
								at.Traverse(ref newEbos, ref newRefs, stepUnitScale, keepAssemblyHierarchy);
								int totalProcessed = 0;
								for (int i2 = 0; i2 < newEbos.Size; i2++)
								{
									VPGABrepObject el = newEbos[i2];
									// Imported bodies hide their vertices and have brep editing
									// turned off.
									el.HideVertices = true;
									el.Brep.EditingEnabled = false;
								}

								if (newRefs.Size > 0 || newEbos.Size > 0)
								{
									IwTArray<VPGABrepObject> cbs = new(), els = new();
									foreach (var eBo in newEbos)
									{
										if (eBo.Brep.IsManifoldSolid()) els.Add(eBo);
										else if (cbs.Size > 0)
										{
											newEbos.ReSet();
											newEbos.Append(els);
											newEbos.Add(cbs[0]);
											cbs.RemoveFirst();
											var container = newEbos.LastElement.Brep;
											foreach (var nonSolid in cbs)
											{
												var merged = new IwBrep(nonSolid.Brep);
												container.MergeBrep(merged, IwMergeOperationType.CombineOnly, 0, false);
											}
											foreach (var b in cbs)
												Global.OpenContext.GraphicObjContainer.RemoveChild(b);
											foreach (var b in cbs) b.Dispose();
											cbs.Dispose();
										}
									}
									int ebosSize = newEbos.Size;
									var cts = new CancellationTokenSource();
									var coreCount = Environment.ProcessorCount;
									if (!Global.PlatformSettings.ParallelProcessingOn) coreCount = 1;
									try
									{
										// Splits the bodies into ranges of about ebosSize /
										// coreCount, with a minimum size of 1. For example, 10
										// bodies on 4 cores gives ranges of 2, and 3 bodies on 8
										// cores gives ranges of 1. With parallel processing off,
										// one range covers everything.
										if (ebosSize > 0) Parallel.ForEach(Partitioner.Create(0, ebosSize, Math.Max(1, ebosSize / coreCount)), (range, loopState) =>
										{
											for (int i = range.Item1, iEnd = range.Item2; i < iEnd; i++)
											{
												if (CanceledTranslation)
												{
													cts.Cancel();
												}

												VPGABrepObject el = newEbos[i];

												int faces = el.Brep.GetFaces().Size;

												// Each body and its face count are added under one
												// lock, so the two arrays stay index-aligned for
												// SortEbosArray.
												lock (ebos)
												{
													ebos.Add(el);
													ebosNumFaces.Add(faces);
												}

												if (worker != null)
												{
													lock (Global.OpenContext)
													{
														totalProcessed++;
													}
												}
											}
										});
									}
									catch (OperationCanceledException opc)
									{
										System.Console.WriteLine(opc.Message);
									}

									for (int i1 = 0; i1 < newRefs.Size; i1++)
									{
										VPGAReferenceObject referenceObject = newRefs[i1];
										referenceObject.HideVertices = true;

										refObjs.Add(referenceObject);
									}

									// If canceled, this assembly's newly created objects are
									// disposed and the method returns false.
									if (CanceledTranslation)
									{
										for (int i2 = 0; i2 < newRefs.Size; i2++)
										{
											newRefs[i2].Dispose();
										}
										for (int i2 = 0; i2 < newEbos.Size; i2++)
										{
											newEbos[i2].Dispose();
										}
										worker.ReportProgress(100, "[Canceled]");
										Thread.Sleep(100);
										return false;
									}
								}
							}
						}
						else
						{
							// Loose bodies go into a new part named after the file without its
							// extension, made the active part; bw_RunWorkerCompleted later
							// consolidates rollbacks into the active part.
							Teltazo.VPGATopLevelObjects.PartHistoryContainer part = new(Global.OpenContext.GraphicObjContainer) { Name = Path.GetFileNameWithoutExtension(jobInfo.LongName) };
							Global.OpenContext.ActivePart = part;
							for (int j = 0; j < acssBrepsSize.Size; j++)
							{
								IwBrep brep = acssBrepsSize[j];
								brepSources.TryGetValue(brep, out var source);
								// Bodies without a recorded source are shown as "Body n" with
								// ordinal n and entity id 0.
								using var job = tracker?.ActiveJobs.Begin(ImportJobPhase.Creating, jobInfo.ShortName, source?.DisplayName ?? "Body " + (j + 1), source?.Ordinal ?? j + 1, source?.EntityId ?? 0);
								brep.EditingEnabled = false;
								// A vector attribute stored under id 100, when present, is turned
								// into a color override via normalized conversion.
								var brepColorAttr = (IwVector3dAttribute)brep.FindAttribute(100);
								IwColor? importedColorOverride = null;
								if (brepColorAttr != null)
								{
									IwVector3d brepColorVec = brepColorAttr.GetValue();
									importedColorOverride = IwColor.FromIwVector3dNormalized(brepColorVec);
								}
								VPGABrepObject el = Global.OpenContext.AddBrep(brep, displayParameters, importedColorOverride, gammaCorrect, 1);
								// Per-body units come first, with the result's units as fallback.
								// A scale of exactly 1.0 leaves the placement untouched; otherwise
								// the placement becomes a pure scale, e.g. 0.001 for millimeters
								// into meters.
								var sourceUnits = source?.Units ?? tr.Units;
								var stepUnitScale = GetStepUnitScale(sourceUnits, modelUnits);
								if (stepUnitScale != 1.0)
								{
									IwAxis2Placement scale = default;
									IwMatrix.GetScaleMatrix(new IwVector3d(stepUnitScale, stepUnitScale, stepUnitScale)).GetPlacementWithScale(ref scale);
									el.NodePlacement = scale;
								}

								el.HideVertices = true;
								ebos.Add(el);

								// Fills the reused face array, so its size is this body's face
								// count, kept in step with ebos.
								brep.GetFaces(iwTFaces);
								int iwTFaces_size = iwTFaces.Size;

								ebosNumFaces.Add(iwTFaces_size);

							}
							if (acssCurvesSize.Size > 0)
							{
								// All loose curves become wire edges of one brep named "WireBrep".
								// It is added to the document but not to ebos, so it is neither
								// attached to the command nor tessellated below, though it still
								// counts as imported.
								var wireBrep = new IwBrep();
								for (int brepCurve = 0; brepCurve < acssCurvesSize.Size; brepCurve++)
								{
									IwCurve crv = acssCurvesSize[brepCurve];
									wireBrep.CreateWireEdgeFromCurve(crv, crv.NaturalInterval, out IwEdge _);
								}
								wireBrep.EditingEnabled = false;
								var res1 = Global.OpenContext.AddBrep(wireBrep, displayParameters);
								res1.HideVertices = true;
								res1.Name = "WireBrep";
							}
						}
					}
					finally
					{
						ObjectViewer ov = GlobalCore.UICallback.ObjectViewerWindow as ObjectViewer;
						if (ov != null)
						{
							ov.UpdatingDisabled = false;
							// When there is no worker, the viewer is also told its container
							// changed.
							if (worker == null) ov.ContainerChanged(true);
						}
					}

					// If canceled, every object created for this result is disposed, "[Canceled]"
					// is reported and false is returned.
					if (CanceledTranslation)
					{
						for (int i2 = 0; i2 < refObjs.Size; i2++)
						{
							refObjs[i2].Dispose();
						}
						for (int i2 = 0; i2 < ebos.Size; i2++)
						{
							ebos[i2].Dispose();
						}
						worker.ReportProgress(100, "[Canceled]");
						Thread.Sleep(100);
						return false;
					}

					// Runs before objects are attached and tessellated, so both see the final
					// placements.
					ApplyStepImportOptions(importCmd, ebos, refObjs);

					// link to importCmd command
					var objectSources = ebos.ToDictionary(brepObject => brepObject, brepObject => brepSources.TryGetValue(brepObject.Brep, out var source) ? source : null);
					// Bodies are matched to the command's existing outputs by index. An index past
					// the existing outputs adds a new output. An existing brep output is kept: it
					// receives a copy of the new brep and takes over its source entry, and the new
					// object is disposed. Any other existing output is disposed and replaced.
					IwTArray<AbsGeometricObject> outputs = importCmd.GetResultingGeometryObjects();
					for (int ii = 0; ii < ebos.Size; ii++)
					{
						var ebo = ebos[ii];
						if (ii >= outputs.Size)
						{
							importCmd.AddOutput(ebo);
						}
						else
						{
							if (ebo != null && outputs[ii] is VPGABrepObject)
							{
								if (outputs[ii] is VPGABrepObject mainOutputBrep)
								{
									var ebo2 = ebo;
									mainOutputBrep.Brep = new IwBrep(ebo2.Brep);
									objectSources[mainOutputBrep] = objectSources[ebo];
									ebo.Dispose();
									ebos[ii] = mainOutputBrep;
								}
							}
							else
							{
								outputs[ii].Dispose();
								importCmd.AddOutput(ebo);
							}
						}
					}

					for (int ii = 0; ii < refObjs.Size; ii++)
					{
						var refObj = refObjs[ii];
						importCmd.AddOutput(refObj);
					}

					// Sorted after output matching, because matching can swap objects in ebos.
					SortEbosArray(ebos, ebosNumFaces);

					// Caps tessellation threads at the available count, or 1 when parallel
					// processing is off; the cap is released when this result is done.
					using var tessellationWork = IwParallelWorkBudget.Limit(Global.PlatformSettings.ParallelProcessingOn ? IwParallelWorkBudget.AvailableThreads : 1);
					IwTArray<VPGABrepObject> finished = new IwTArray<VPGABrepObject>();
					var tessellationWarnings = new ConcurrentDictionary<VPGABrepObject, List<string>>();
					var failedBodies = new ConcurrentDictionary<VPGABrepObject, bool>();
					try
					{
						// Tessellates each body, collecting warnings per body and marking bodies
						// that fail. Progress runs from 77 to 99 percent, e.g. 5 of 10 bodies done
						// gives 77 + 22 × 0.5 = 88. The lock keeps the count and the reports in
						// order.
						IwParallelWorkBudget.For(ebos.Size, index =>
						{
							var ebo = ebos[index];
							var source = objectSources[ebo];
							using var tessellationJob = tracker?.ActiveJobs.Begin(ImportJobPhase.Tessellating, jobInfo.ShortName, ebo.Name, source?.Ordinal > 0 ? source.Ordinal : ebo.NodeNumber, source?.EntityId ?? 0);
							var warnings = tessellationWarnings.GetOrAdd(ebo, _ => []);
							if (!StepImportFailureReport.TessellateBrep(ebo, objectSources[ebo], warnings))
							{
								failedBodies.TryAdd(ebo, true);
							}
							lock (finished)
							{
								finished.Add(ebo);
								var progress = (int)(77 + (22 * ((1.0 * finished.Size) / ebos.Size)));
								var action = failedBodies.ContainsKey(ebo) ? "Skipped display for " : "Tessellated ";
								var ordinal = source?.Ordinal > 0 ? source.Ordinal : ebo.NodeNumber;
								var reference = $"object #{ordinal}: {ebo.Name}";
								if (source?.EntityId > 0) reference += $" (STEP #{source.EntityId})";
								worker.ReportProgress(progress, "[" + action + reference + "] " + jobInfo.ShortName);
								Thread.Sleep(10);
							}
						});
					}
					finally
					{
						// Runs even if tessellation throws. Warnings are merged in source-ordinal
						// order, with bodies that have no ordinal last by node number, and failed
						// bodies are removed from the lists and from the command.
						foreach (var warning in tessellationWarnings.OrderBy(pair => objectSources[pair.Key]?.Ordinal ?? int.MaxValue).ThenBy(pair => pair.Key.NodeNumber)) tr.TessellationWarnings.AddRange(warning.Value);
						StepImportFailureReport.RemoveFailedObjects(ebos, refObjs, failedBodies.Keys, importCmd);
					}
					if (CanceledTranslation)
					{
						for (int i2 = 0; i2 < refObjs.Size; i2++)
						{
							refObjs[i2].Dispose();
						}
						for (int i2 = 0; i2 < ebos.Size; i2++)
						{
							ebos[i2].Dispose();
						}
						worker.ReportProgress(100, "[Canceled]");
						Thread.Sleep(100);
						return false;
					}

					// References are tessellated one at a time. A recoverable failure becomes a
					// warning, and the reference is removed from the command and disposed; rf--
					// keeps the next reference from being skipped after RemoveAt.
					for (int rf = 0; rf < refObjs.Size; rf++)
					{
						if (CanceledTranslation) return false;
						VPGAReferenceObject rfo = refObjs[rf];
						StepBrepSource source = null;
						if (rfo.ObjectBeingReferenced is VPGABrepObject referencedBrepObject) objectSources.TryGetValue(referencedBrepObject, out source);
						using var tessellationJob = tracker?.ActiveJobs.Begin(ImportJobPhase.Tessellating, jobInfo.ShortName, rfo.Name, source?.Ordinal > 0 ? source.Ordinal : rfo.NodeNumber, source?.EntityId ?? 0);
						try
						{
							rfo.UpdateMeshesInternal();
							BrepTessellationRecovery.UpdateGraphicCacheOrThrow(rfo);
						}
						catch (Exception ex) when (BrepTessellationRecovery.IsRecoverable(ex))
						{
							StepBrepSource reportedSource = null;
							if (rfo.ObjectBeingReferenced is VPGABrepObject reportedBrepObject) objectSources.TryGetValue(reportedBrepObject, out reportedSource);
							tr.TessellationWarnings.Add(StepImportFailureReport.FormatTessellationFailure(reportedSource, rfo.Name, ex));
							importCmd.RemoveOutput(rfo);
							refObjs.RemoveAt(rf--);
							rfo.Dispose();
						}
					}
					// The result counts as imported if bodies, references or curves remain.
					importedIntoMainWindow |= ebos.Size > 0 || refObjs.Size > 0 || acssCurvesSize.Size > 0;
				}
				catch (Exception exception)
				{
					// Any failure is wrapped with the file name, which also ends the remaining
					// results.
					throw new InvalidOperationException("Unable to create geometry for " + jobInfo.ShortName, exception);
				}
			}
			return importedIntoMainWindow;
		}

		/// <summary>
		/// Processes each input file in turn: reuse or parse the STEP data, choose options, record
		/// them in the journal, convert, adopt units, create geometry. Cancellation is checked
		/// between stages and sets e.Cancel. An exception stops the loop and reaches
		/// bw_RunWorkerCompleted as e.Error.
		/// </summary>
		private static void bw_DoImportWork(object sender, DoWorkEventArgs e)
		{
			Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
			BackgroundWorker worker = sender as BackgroundWorker;
			var tracker = GlobalCore.UICallback.TrackerWindow as ImportCadTracker;
			FileTransInfo info = tracker.Job;
			bool importedIntoMainWindow = false;

			for (int filesProcessed = 0; filesProcessed < info.inputFiles.Size; filesProcessed++)
			{
				if (CanceledTranslation)
				{
					e.Cancel = true;
					return;
				}
				var fileName = info.inputFiles[filesProcessed];
				info.ShortName = Path.GetFileName(fileName);
				info.LongName = fileName;
				// The job id is the file's index in the input list.
				info.Id = filesProcessed;

				worker.ReportProgress(1, "[Reading File] " + info.ShortName);
				FileTranslationResult tr = null;
				bool? importedGeometry = null;
				try
				{
					StepImportSelection selection = null;
					(info.m_importCmd as ImportObjectsCmd)?.StepSelections?.TryGetValue(Path.GetFullPath(fileName), out selection);
					var stepData = selection?.Data ?? new StepFileParser().ParseStepFile(fileName, false);
					if (CanceledTranslation)
					{
						e.Cancel = true;
						return;
					}

					var fileUnits = stepData.GetLengthUnits();
					var modelUnits = Global.OpenContext.ModelUnits;
					StepImportOptions selectedOptions;
					// Option sources, in priority order: automation options, then document units
					// for a face selection, then a modal units dialog.
					if (tracker.automatedOptions != null)
					{
						selectedOptions = tracker.automatedOptions;
						if (selectedOptions.UseFileUnits)
						{
							// Takes the distinct specified units, which must number exactly one.
							// For example, {mm, mm, unspecified} gives mm, while {mm, inch} or no
							// specified unit throws.
							var imported = fileUnits.Where(unit => unit != IwUnits.NoUnitsSpecified).Distinct().ToArray();
							if (imported.Length != 1) throw new InvalidDataException("Choose explicit modelUnits: this STEP file has no single unambiguous length unit.");
							selectedOptions = selectedOptions with { Units = imported[0] };
						}
					}
					else if (selection?.Faces.Count > 0)
					{
						selectedOptions = new StepImportOptions(modelUnits, true);
						worker.ReportProgress(4, "[Face selection: using document units (" + modelUnits + ")] " + info.ShortName);
					}
					else
					{
						worker.ReportProgress(4, "[Waiting for import options] " + info.ShortName);
						// The dialog must run on the UI thread, so the worker blocks until it
						// closes. A cancel before it opens, or any result other than true, gives
						// null, which cancels the import.
						selectedOptions = tracker.Dispatcher.InvokeAsync(() =>
						{
							if (CanceledTranslation) return null;
							var dialog = new StepImportUnitsWindow(fileName, fileUnits, modelUnits) { Owner = tracker };
							return dialog.ShowDialog().GetValueOrDefault() ? dialog.SelectedOptions : null;
						}).GetAwaiter().GetResult();
					}
					if (selectedOptions == null || CanceledTranslation)
					{
						e.Cancel = true;
						return;
					}
					// Recorded so ReplayStepImport can repeat the same choice without asking.
					DiagnosticImportJournal.SelectedStepOptions(info.m_importCmd as ImportObjectsCmd, fileName, selectedOptions.Units, selectedOptions.KeepAssemblyHierarchy);

					worker.ReportProgress(5, "[Starting Conversion] " + info.ShortName);
					Thread.Sleep(100);

					tr = new FileTranslationResult();
					// The callback opens a Creating activity entry for each part the converter
					// reports.
					stepData.CreateSolidsSharpGeometry(tr, worker, info.ShortName, selection?.Ordinals, part => tracker.ActiveJobs.Begin(ImportJobPhase.Creating, info.ShortName, part.DisplayName, part.Ordinal, part.EntityId), selection?.Faces);
					if (CanceledTranslation)
					{
						e.Cancel = true;
						return;
					}
					// A file without geometry is marked failed and the loop moves on; the finally
					// block still records "No solids imported" for it.
					if (!HasTranslatedGeometry(tr))
					{
						info.MyStatus = TranslationJobStatus.Error;
						worker.ReportProgress(75, "[No solids imported] " + info.ShortName);
						continue;
					}
					// Unit adoption changes document objects, so it runs on the UI thread while
					// the worker waits. Skipped files never change the document units.
					tracker.Dispatcher.InvokeAsync(() => AdoptStepDocumentUnits(selectedOptions.Units)).GetAwaiter().GetResult();
					worker.ReportProgress(75, "[Done Translation] " + info.ShortName);

					if (info != null)
					{
						info.MyStatus = TranslationJobStatus.Success;
						info.TranslationResults ??= new IwTArray<FileTranslationResult>();
						info.TranslationResults.Add(tr);
						var brepSources = stepData.GetBrepSources().ToDictionary(source => source.Brep);
						importedGeometry = do_CreateCyborgGeometry(info, worker, brepSources, selectedOptions.KeepAssemblyHierarchy);
						// Cleared so the next file's geometry step sees only that file's result.
						info.TranslationResults.ReSet();
						if (CanceledTranslation)
						{
							e.Cancel = true;
							return;
						}
						importedIntoMainWindow |= importedGeometry.Value;
					}
					Thread.Sleep(100);
				}
				catch (Exception exception)
				{
					info.MyStatus = TranslationJobStatus.Error;
					throw new InvalidOperationException("Unable to import " + info.ShortName + ": " + exception.Message, exception);
				}
				finally
				{
					// Warnings are recorded even after a cancel or an exception, as long as
					// conversion had started.
					if (tr != null) tracker.RecordStepImportResult(fileName, tr, importedGeometry);
					(info.m_importCmd as ImportObjectsCmd)?.StepSelections?.Remove(Path.GetFullPath(fileName));
				}
			}
			// The final status is success if at least one file imported geometry.
			info.MyStatus = importedIntoMainWindow ? TranslationJobStatus.Success : TranslationJobStatus.Error;
		}

		/// <summary>
		/// If the status contains '[', the two characters after its first character are read as a
		/// number; if they parse, they are removed. For example, "[42Reading]" gives 42 and
		/// "[Reading]".
		/// </summary>
		static void ExtractPercent(ref string status, out int total)
		{
			total = 0;
			if (status.Contains('['))
			{
				var ch = status.ElementAt(1) + "" + status.ElementAt(2);
				if (Int32.TryParse(ch, out total))
				{
					status = status.Remove(1, 2);
				}
			}
		}

		/// <summary>
		/// Sets the outcome and closes the window. Success requires no cancel flag, no e.Cancelled,
		/// no error and a successful job status. A failure while consolidating turns the run into
		/// an error. translationRunning is cleared before Close, so OnClosing lets the window
		/// close.
		/// </summary>
		private void bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			try
			{
				translationError = e.Error;
				translationSucceeded = !ImportCadTracker.m_canceledTranslation && !e.Cancelled
					&& e.Error == null && Job.MyStatus == TranslationJobStatus.Success;
				if (translationSucceeded)
				{
					// Rollbacks are consolidated into the active part, or with no part when legacy
					// import history is in use.
					Global.OpenContext.GraphicObjContainer.ConsolidateRollbacksAtEnd(AssemblyTraversal.UsesLegacyImportHistory ? null : Global.OpenContext.ActivePart);
					if (GlobalCore.UICallback.MaterialViewerWindow is MaterialViewer materialViewer) materialViewer.ResetContainer();
				}
			}
			catch (Exception exception)
			{
				translationSucceeded = false;
				translationError = exception;
			}
			finally
			{
				translationRunning = false;
				JobDone = true;
				Close();
			}
		}


		/// <summary>
		/// Read-only view of the flag that the static worker and geometry code poll.
		/// </summary>
		public static bool CanceledTranslation
		{
			get { return m_canceledTranslation; }
		}
		private void Cancel_Click(object sender, RoutedEventArgs e)
		{
			RequestCancellation();
		}

		/// <summary>
		/// Only sets the flag. Work stops at the next check, and the button is disabled so the
		/// request is not repeated.
		/// </summary>
		private void RequestCancellation()
		{
			m_canceledTranslation = true;
			cancelTranslationButton.IsEnabled = false;
			cancelTranslationButton.Content = "Canceling…";
		}



		private void WireframeOnlyCheckBox_Click(object sender, RoutedEventArgs e)
		{
			ShowWireframeOnlyOn = !ShowWireframeOnlyOn;
		}

	}

}

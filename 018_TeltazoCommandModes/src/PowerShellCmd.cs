/*
 * Implements the "Power Shell" modelling command, which hollows a solid Brep from the faces the
 * user picked, or thickens it. Parameters are stored by name through GetValue/SetValue, and
 * changing one while preview is on re-runs the command. ExecuteInternal finds the picked faces
 * through the selection tags. DoShelling copies those faces into their own Brep, writes it and the
 * body to temporary files, and runs the file-based shell on a BackgroundWorker behind a progress
 * dialog. It then reads the result file back. The result is subtracted from a copy of the original
 * body, or with Thicken it replaces the body.
 */
using Avalonia.Controls;

using Teltazo.SolidsSharp.Applications;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;
using System.ComponentModel;

namespace Teltazo.CommandModes
{
   [Serializable]
   [PersistedContract("psiw.commandmodes.powershellcmd", 1)]
   public class PowerShellCmd : AbstractTopLevelBrepCommand
   {
      public PowerShellCmd(PartHistoryContainer parent)
          : base(parent)
      {
      }

      /// <summary>
      /// Sets up the command for one Brep object. ExternalSelection must be created and given its
      /// group before UpdateAllCommandSelectionLists runs, so the update sees that selection.
      /// </summary>
      public PowerShellCmd(PartHistoryContainer parent, AbsGeometricObject brepObj)
          : base(parent)
      {
         BrepOperandTools.InitializeResult(this, brepObj, true);
         ExternalSelection = new ExternalSelectionsList();
         ExternalSelection.SelectionGroups.Add(BrepOperandTools.CreateSelectionGroup(brepObj, true));
         UpdateAllCommandSelectionLists();
      }

      #region Static support methods
      /// <summary>
      /// Text and icon lookups are static so they can be read without building a command; GetURI
      /// uses the 24-pixel icon.
      /// </summary>
      public static string GetToolTip()
      {
         return "Shell the Brep using the Power Shell which handles all difficult cases";
      }

      public static string GetCommandName()
      {
         return "Power Shell";
      }
      public static string GetURI24Resource()
      {
         return "avares://PowerSurfacingStudio/Resources/Brep/Power_Shell_24.png";
      }
      public static string GetURI32Resource()
      {
         return "avares://PowerSurfacingStudio/Resources/Brep/Power_Shell_32.png";
      }

#nullable enable annotations
      public override Uri? GetURI()
      {
         return new Uri(GetURI24Resource());
      }
#nullable restore
      #endregion

      #region Pointer Based Properties on Authored Type

      public override string GetTypeName()
      {
         return GetCommandName();
      }

      /// <summary>
      /// The field: target puts the persistence attribute on the compiler-made backing field, so
      /// this flag is saved directly rather than through GetValue/SetValue, and it is kept out of
      /// the dialog.
      /// </summary>
      [SolidsSharp.Core.Param(Title = "SelectionList0", Default = false,
          ControlFlags = ParameterControlTypes.NotInUserInterface)]
      [DialogDefaultable]
      [field: PersistedField(1)]
      public bool SelectionList0
      {
         get;
         set;
      }


      /// <summary>
      /// Every parameter below reads and writes through a string key that must match the property
      /// name exactly; a mismatched key silently reads or writes a different value.
      /// </summary>
      [DistanceParam(DistanceUnits.Relative, Title = "ShellDistance", Default=1.0, Inc = 1.0)]
      [DialogDefaultable]
      public Distance ShellDistance
      {
         get
         { return GetValue<Distance>("ShellDistance"); }
         set
         { SetValue("ShellDistance", value); }
      }

      /// <summary>
      /// Only passed through as a percent value, to the saved inputs and to the background job's
      /// quad size.
      /// </summary>
      [PercentParam(Title = "Quad ScreenSizeInPixels", Default = 1.0, Min = .125, Max = 8, Inc = 0.25)]
      [DialogDefaultable]
      public Percent QuadSizePercentage
      {
         get
         { return GetValue<Percent>("QuadSizePercentage"); }
         set
         { SetValue("QuadSizePercentage", value); }
      }
      /// <summary>
      /// Scales the clearance the job receives: the absolute shell distance times this percent over
      /// 100.
      /// </summary>
      [PercentParam(Title = "Clearence", Default = 40.0, Min = 1, Max = 200, Inc = 5)]
      [DialogDefaultable]
      public Percent ClearencePercentage
      {
         get
         { return GetValue<Percent>("ClearencePercentage"); }
         set
         { SetValue("ClearencePercentage", value); }
      }

      [Param(Title = "Shell Outward", Default = false)]
      [DialogDefaultable]
      public bool ShellOutward
      {
         get
         { return GetValue<bool>("ShellOutward"); }
         set
         { SetValue("ShellOutward", value); }
      }
      [Param(Title = "Thicken", Default = false)]
      [DialogDefaultable]
      public bool Thicken
      {
         get
         { return GetValue<bool>("Thicken"); }
         set
         { SetValue("Thicken", value); }
      }
      [Param(Title = "Cut Original", Default = true)]
      [DialogDefaultable]
      public bool AddCombine
      {
         get
         { return GetValue<bool>("AddCombine"); }
         set
         { SetValue("AddCombine", value); }
      }
      [Param(Title = "Ignore Shell Faces", Default = false)]
      [DialogDefaultable]
      public bool IgnoreShellFaces
      {
         get
         { return GetValue<bool>("IgnoreShellFaces"); }
         set
         { SetValue("IgnoreShellFaces", value); }
      }
      /// <summary>
      /// The setter changes the value only when it differs, so setting the same value again does
      /// not call PreviewCommandOn or PreviewCommandOff a second time. The new value is stored
      /// before the getter is read back to choose which one to call.
      /// </summary>
      [Param(Title = "Preview Command", Default = false)]
      [DialogDefaultable]
      public override bool PreviewCommand
      {
         get
         {
            return GetValue<bool>("PreviewCommand");
         }
         set
         {

            // Handle Preview On
            if (PreviewCommand != value)
            {
               SetValue("PreviewCommand", value);
               if (PreviewCommand)
               {
                  PreviewCommandOn();
               }
               else
               {
                  PreviewCommandOff();
               }
            }
         }
      }
      /// <summary>
      /// Shown only as a label; its setter, like PreviewCommand, writes only on a change.
      /// </summary>
      [Param(Title = "Brep Shell Result", Default = false,
         ControlFlags = ParameterControlTypes.LabelOnly)]
      [DialogDefaultable]
      public bool ResultAccuracy
      {
         get
         { return GetValue<bool>("ResultAccuracy"); }
         set
         {  
            if (ResultAccuracy != value)
            {
               SetValue("ResultAccuracy", value);
            }
         }
      }
      [DistanceParam(DistanceUnits.Relative, Title = "Minimum Distance", Default = 0.00)]
      [DialogDefaultable]
      public Distance MinimumDistance
      {
         get
         { return GetValue<Distance>("MinimumDistance"); }
         set
         { SetValue("MinimumDistance", value); }
      }
      [DistanceParam(DistanceUnits.Relative, Title = "Average Distance", Default = 0.00)]
      [DialogDefaultable]
      public Distance AverageDistance
      {
         get
         { return GetValue<Distance>("AverageDistance"); }
         set
         { SetValue("AverageDistance", value); }
      }
      [DistanceParam(DistanceUnits.Relative, Title = "Maximum Distance", Default = 0.00)]
      [DialogDefaultable]
      public Distance MaximumDistance
      {
         get
         { return GetValue<Distance>("MaximumDistance"); }
         set
         { SetValue("MaximumDistance", value); }
      }
      /// <summary>
      /// Held only in memory; its backing field is marked NonSerialized.
      /// </summary>
      public object EditingFeature
      {
         get { return m_editingFeature; }
         set
         {
            m_editingFeature = value;
         }
      }

      [NonSerialized]
      object m_editingFeature;

      [NonSerialized]
      IwBrep? m_facesBrep;

      /// <summary>
      /// The setter takes ownership: any Brep held before is disposed before the new one is stored.
      /// Callers must not keep using the old object, and storing the same instance again disposes
      /// it.
      /// </summary>
      public IwBrep? FacesBrep
      {
         get { return m_facesBrep; }
         set
         {
            // Free resources from existing
            if (m_facesBrep != null)
            {
               m_facesBrep.Dispose();
            }
            m_facesBrep = value;
         }
      }

      [NonSerialized]
      IwBrep? m_bodyBrep;

      /// <summary>
      /// Same ownership rule as FacesBrep: the previous Brep is disposed on replacement.
      /// </summary>
      public IwBrep? BodyBrep
      {
         get { return m_bodyBrep; }
         set
         {
            // Free resources from existing
            if (m_bodyBrep != null)
            {
               m_bodyBrep.Dispose();
            }
            m_bodyBrep = value;
         }
      }

      /// <summary>
      /// Snapshot of the inputs from the last saved run, persisted as field 2 so HaveSameInputs can
      /// compare against it after a reload.
      /// </summary>
      [field: PersistedField(2)]
      LastShellRunResults LastRunResults { get; set; }

      #endregion // Pointer Based Properties on Authored Type

      #region Virtuals and Overrides

      /// <summary>
      /// One selection list, and its name is what the UI shows for the picked faces.
      /// </summary>
      public override IwTArray<string> GetSelectionListNames()
      {
         IwTArray<string> names = [
            "Faces To Shell"
         ];

         return names;
      }

      /// <summary>
      /// Limits imports to real Brep objects and, within them, to faces only.
      /// </summary>
      public override IwTArray<Type> GetObjectTypesToImport(out IwTArray<IwSubObjectFilterType> subObjectFilterTypes)
      {
         IwTArray<Type> types = [typeof(VPGARealBrepObject)];
         // Initialize the subObjectFilterTypes
         subObjectFilterTypes = [IwSubObjectFilterType.Face];

         return types;
      }

      /// <summary>
      /// With preview on, every property change re-executes the command and refreshes the preview.
      /// The repaint at the end runs in both cases, so views also update when preview is off.
      /// </summary>
      public override void OnPropertyChange(object sender, PropertyChangedEventArgs e)
      {
         if (PreviewCommand)
         {
            // Still Thinking next should be called
            PublicExecuteInternal();

            SetPreview(true);
            Global.RepaintAllViews();
         }
         // Force Repaint to see the change in mode
         Global.RepaintAllViews();
      }

      /// <summary>
      /// Base disposal runs only once; a second call does nothing.
      /// </summary>
      protected override void Dispose(bool disposing)
      {
         if (!IsDisposed)
         {
            base.Dispose(disposing);
         }
      }
      /// <summary>
      /// Builds a throwaway snapshot of the current inputs, disposed at scope end, and compares it
      /// with the saved one. The distance is converted to universal units, so equal lengths typed
      /// in different units compare as equal. With nothing saved yet, it returns false.
      /// </summary>
      public bool HaveSameInputs()
      {
         if (LastRunResults == null)
         {
            return false;
         }
         using LastShellRunResults currentInputs = new(
            BodyBrep, FacesBrep,
            ShellDistance.InUniversal(),
            ClearencePercentage.PercentValue,
            QuadSizePercentage.PercentValue,
            ShellOutward,
            Thicken,
            IgnoreShellFaces);

         if (LastRunResults.AreSame(currentInputs))
         {
            return true;
         }
         return false;
      }

      /// <summary>
      /// Replaces the saved snapshot, disposing the previous one first.
      /// </summary>
      public void SaveInputs()
      {
         if (LastRunResults != null)
         {
            LastRunResults.Dispose();
         }
         LastRunResults = new LastShellRunResults(
            BodyBrep, FacesBrep,
            ShellDistance.InUniversal(),
            ClearencePercentage.PercentValue,
            QuadSizePercentage.PercentValue,
            ShellOutward,
            Thicken,
            IgnoreShellFaces);
      }
      /// <summary>
      /// Plain fields carried to the worker through DoWorkEventArgs.Argument; it derives from
      /// BackgroundWorker but is only read as data here.
      /// </summary>
      public class PowerShellArguments : BackgroundWorker
      {
         public string originalBrep;
         public string shellFaces;
         public string resultBrep;
         public double shellDistance;
         public double quadSizePercentage;
         public int shrinkWrapLevel;
         public double clearenceDistance;
         public bool thicken;
         public bool followBoundary;
         public double creaseAngle;
         public PowerShellArguments()
         {
         }
      };

      /// <summary>
      /// Runs on the worker thread. It reports progress through a printer bound to the worker, and
      /// the file-based shell reads both input files and writes the result file whose path it was
      /// given.
      /// </summary>
      private static void bw_DoCreateShellBrep(object? sender, DoWorkEventArgs e)
      {
         // Get the BackGroundWorker object that raised this event
         PowerShellArguments? args = e.Argument as PowerShellArguments;
         BackgroundWorker? worker = sender as BackgroundWorker;

         IwProgressPrinter progressPrinter = new(worker);
         progressPrinter.SetCurrentOuterTask("Create Shell Brep", 0.0, 100.0);
         progressPrinter.SetCurrentTask("Initializing", 2, 85);

         worker.ReportProgress(2, "Initializing");

         FileBasedCommands.PowerShellBrepWithFiles(progressPrinter, "Full",
            args.originalBrep, args.shellFaces, args.resultBrep,
            args.shellDistance, args.clearenceDistance, args.creaseAngle,
            args.quadSizePercentage, args.shrinkWrapLevel, args.thicken, args.followBoundary);
      }

      /// <summary>
      /// Returns null when there is no input Brep or no face picked, or when the job left no result
      /// file; otherwise the caller owns the returned Brep.
      /// </summary>
      public IwBrep? DoShelling(IwTArray<IwFace> facesToShell)
      {
         VPGARealBrepObject? brepObj = GetSingleInputObjectOfType<VPGARealBrepObject>();
         if (brepObj == null)
         {
            IwAssert.Fails();
            return null;
         }
         IwBrep brep = brepObj.Brep;

         IwBrep? facesInBrep = null;
         if (facesToShell.Size > 0)
         {
            // The face copy gets the body's tolerance, so both files the job reads use the same
            // tolerance.
            facesInBrep = new();
            facesInBrep.SetTolerance(brep.Tolerance, false);

            // compress true causes overwrite of Brep -- do not use - unless needed
            brep.CopyFaces(facesToShell, facesInBrep, null);
         }
         else
         {
            // No face picked: nothing is shelled.
            return null;
         }

         // Inward shelling is encoded as a negative distance. Example: distance 2 inward gives -2,
         // and with 40% clearance the clearance is |-2 * 40 / 100| = 0.8.
         double shellDistance = ShellDistance.DistanceInUnits;
         if (ShellOutward == false)
         {
            shellDistance = -shellDistance;
         }

         // For future quality levels
         int shrink = 0;
         double clearence = Math.Abs(shellDistance * ClearencePercentage.PercentValue / 100);

         string tempFilePath = GlobalCore.UICallback.GetTemporaryFilePath();
         string brepFilePath = tempFilePath + @"PowerShellBrep" + ".IwBrep";
         string facesFilePath = tempFilePath + @"PowerShellBrepFaces" + ".IwBrep";
         string resultFilePath = tempFilePath + @"PowerShellResultBrep" + ".IwBrep";

         // Old files are removed first so that the File.Exists check after the job cannot pick up
         // a result left by an earlier run.
         if (File.Exists(brepFilePath))
         {
            File.Delete(brepFilePath);
         }
         if (File.Exists(facesFilePath))
         {
            File.Delete(facesFilePath);
         }
         if (File.Exists(resultFilePath))
         {
            File.Delete(resultFilePath);
         }

         brep.WriteToFile(brepFilePath, IwFileType.BinaryFileType, true);
         facesInBrep.WriteToFile(facesFilePath, IwFileType.BinaryFileType, true);

         // Break out for background processing

         PowerShellArguments args = new();
         args.originalBrep = brepFilePath;
         args.shellFaces = facesFilePath;
         args.resultBrep = resultFilePath;
         args.shellDistance = shellDistance;
         args.quadSizePercentage = QuadSizePercentage.PercentValue;
         args.shrinkWrapLevel = shrink;
         args.clearenceDistance = clearence;
         // Both thicken and followBoundary take the Thicken setting; shrinkWrapLevel is always 0
         // and creaseAngle keeps its default.
         args.thicken = Thicken;
         args.followBoundary = Thicken;

         // Setup Hourglass, place before Progress bar initialize
         Global.CommandModeController.UIActionsTurnedOff = true;

         // A fresh worker is made per run, and DoWork is attached before the job starts.
         BackgroundWorker bw = new();

         // Assign method to do the work
         bw.DoWork += new DoWorkEventHandler(bw_DoCreateShellBrep);

         // The UI actions flag is set before this call and cleared after it, bracketing the job
         // run.
         GlobalCore.UICallback.RunJobWithProgress(bw, args, "Power Shell Brep Operation", false);

         // Turn Off Hourglass
         Global.CommandModeController.UIActionsTurnedOff = false;

         // The shell comes back only through the result file written by the background job; a
         // job that failed wrote none, and nothing is shelled.
         if (!File.Exists(resultFilePath))
         {
            return null;
         }
         IwBrep shellBrep = new();
         shellBrep.ReadFromFile(resultFilePath, IwFileType.BinaryFileType, false);
         return shellBrep;
      }

      /// <summary>
      /// The result is Error when the validity check passes, when no shell comes back, or when the
      /// original or resulting object is missing. Otherwise it is Topology.
      /// </summary>
      protected override GeomCommandExecutionResult ExecuteInternal()
      {
         if (IsValid(ValidationTypes.Geometry))
         {
            return new GeomCommandExecutionResult(
                  GeomOperationTypes.Error);
         }

         IwBrep brep = GetSingleInputObjectOfType<VPGARealBrepObject>().Brep;

         IwTArray<IwFace> facesToShell = new();

         // Each selection tag is resolved against the current input Brep. Tags with no matching
         // face are skipped, so a stale selection shrinks the face list rather than failing.
         foreach (IwSelectionGroup group in ExternalSelection.SelectionGroups)
         {
            foreach (IwSelectionTag tag in group.SelectionTags)
            {
               IwFace? f = brep.FindFaceMatchingSelectionTag(tag);
               if (f != null)
               {
                  facesToShell.Add(f);
               }
            }
         }

        
         // Break out actual shelling operation 
         IwBrep? results = DoShelling(facesToShell);
         if (results == null)
         {
            return new GeomCommandExecutionResult(
                  GeomOperationTypes.Error);
         }

         VPGABrepObject resultingObject = ResultingPartBrep;
         VPGABrepObject originalbrepObj = OriginalBrepObject;
         if (resultingObject == null || originalbrepObj == null)
         {
            IwAssert.Fails();
            return new GeomCommandExecutionResult(
               GeomOperationTypes.Error);
         }

         // Prepare for ManifoldBoolean operation
         IwBrep brepForCut = new(originalbrepObj.Brep);
         brepForCut.IDMappersGenerateUniqueIDs();

         try
         {
            results.IDMappersGenerateUniqueIDs();
            // Make obsolete feature and geom operation invisible
            OriginalBrepObject.IsNodeVisible = false;
            // Without Thicken, the job's result (the inside, offset by the shell distance) is cut
            // from a copy of the original. With Thicken, the offset result replaces the body
            // outright.
            if (Thicken == false)
            {
               // Join Shell to reduced original Brep

               // Using Angle of 20 last version at 35.  Test merge use it make sure seam faces traveled properly
               double radians = 20.0 * Math.PI / 180.0;

               IwMerge boolenForShell = new(brepForCut, results, brepForCut.Tolerance, radians);

               // Cut the shell Brep from the non-shelled Brep

               boolenForShell.ManifoldBoolean(
                  IwBooleanOperationType.Difference, out IwBrep resultBrep);

               // Make visible resulting Brep
               resultingObject.BrepExec.Brep = resultBrep;

            }
            else
            {
               // Not doing joins, remove original brep
               // From testing Thicken indents last level to shrinkwrap the Brep
               resultingObject.BrepExec.Brep = results;
            }
            
            resultingObject.IsNodeVisible = true;

            // Validation since this first validation is complete after Preview Stream update
            // otherwise a 2nd execute is the initial state of the Preview
            resultingObject.Validate(ValidationTypes.Geometry);
            resultingObject.Invalidate(ValidationTypes.Geometry
               | ValidationTypes.AllGraphics | ValidationTypes.None);
         
         } catch
         {
            // Exception thrown from brep presumed cleaned up
            brepForCut.Dispose();
         }

         return new GeomCommandExecutionResult(
            GeomOperationTypes.Topology);
      }
      #endregion // virtuals

      #region Serialization APIs
      #endregion Serialization APIs
   }
}

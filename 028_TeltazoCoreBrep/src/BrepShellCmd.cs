using System;
using System.IO;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Text;

using Teltazo.OpenGL;
using Teltazo.VPGAGraphicModels;
using Teltazo.VPGAGraphicModels.Command.Providers;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGAGraphManager.Validation;
using Teltazo.VPGAViews;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Global;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGASubObjectCommands.GlobalFramework;
using Teltazo.VPGASubObjectCommands.JigSystem;
using Teltazo.VPGASubObjectCommands.Resources;
using Teltazo.SolidsSharp.BaseGeometry;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Fillet;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.CoreBrep
{
	/// <summary>
	/// Causes the selected faces of the brep to become hollow.
	/// </summary>
	[Serializable]
	public class BrepShellCmd : AbstractTopLevelBrepCommand
	{
		/// <summary>
		/// The only backing field that is serialized; the NonSerialized fields below are null again
		/// after deserialization and must be rebuilt before use.
		/// </summary>
		private byte[] m_featurePid;

		[NonSerialized]
		private object m_editingFeature;

		[NonSerialized]
		private IwBrep m_facesBrep;

		[NonSerialized]
		private IwBrep m_bodyBrep;

        [DistanceParam(DistanceUnits.Millimeters, Title = "ShellDistance", Default = 1.0, Inc = 1.0)]
        [DialogDefaultable]
        public Distance ShellDistance
        {
            get { return GetValue<Distance>("ShellDistance"); }
            set { SetValue("ShellDistance", value); }
        }

        [Param(Title = "ClearencePercentage", Default = 40, Min = 1, Max = 200, Inc = 5)]
        [DialogDefaultable]
        public double ClearencePercentage
        {
            get { return GetValue<Double>("ClearencePercentage"); }
            set { SetValue("ClearencePercentage", value); }
        }

        [Param(Title = "QuadSizePercentage", Default = 1, Min = 0.125, Max = 8.0, Inc = 0.25)]
        [DialogDefaultable]
        public double QuadSizePercentage
        {
            get { return GetValue<Double>("QuadSizePercentage"); }
            set { SetValue("QuadSizePercentage", value); }
        }

        [Param(Title = "ShellOutward", Default = false)]
        [DialogDefaultable]
        public bool ShellOutward
        {
            get { return GetValue<Boolean>("ShellOutward"); }
            set { SetValue("ShellOutward", value); }
        }

        [Param(Title = "Thicken", Default = false)]
        [DialogDefaultable]
        public bool Thicken
        {
            get { return GetValue<Boolean>("Thicken"); }
            set { SetValue("Thicken", value); }
        }

        [Param(Title = "AddCombine", Default = true)]
        [DialogDefaultable]
        public bool AddCombine
        {
            get { return GetValue<Boolean>("AddCombine"); }
            set { SetValue("AddCombine", value); }
        }

        [Param(Title = "IgnoreShellFaces", Default = false)]
        [DialogDefaultable]
        public bool IgnoreShellFaces
        {
            get { return GetValue<Boolean>("IgnoreShellFaces"); }
            set { SetValue("IgnoreShellFaces", value); }
        }

        [DistanceParam(DistanceUnits.Millimeters, Title = "MinimumDistance", Default = 0.0)]
        [DialogDefaultable]
        public Distance MinimumDistance
        {
            get { return GetValue<Distance>("MinimumDistance"); }
            set { SetValue("MinimumDistance", value); }
        }

        [DistanceParam(DistanceUnits.Millimeters, Title = "AverageDistance", Default = 0.0)]
        [DialogDefaultable]
        public Distance AverageDistance
        {
            get { return GetValue<Distance>("AverageDistance"); }
            set { SetValue("AverageDistance", value); }
        }

        [DistanceParam(DistanceUnits.Millimeters, Title = "MaximumDistance", Default = 0.0)]
        [DialogDefaultable]
        public Distance MaximumDistance
        {
            get { return GetValue<Distance>("MaximumDistance"); }
            set { SetValue("MaximumDistance", value); }
        }

		public byte[] FeaturePid
		{
			get { return m_featurePid; }
			set { m_featurePid = value; }
		}

		public object EditingFeature
		{
			get { return m_editingFeature; }
			set { m_editingFeature = value; }
		}

		//
		// In the case we are trying to create a shell with open edges, the faces that we select
		// can sometimes form an invalid brep that causes the shell api to crash.  So we create
		// a new created brep with the proper faces for shelling.
		// 
		public IwBrep FacesBrep
		{
			get { return m_facesBrep; }
			set
			{
				// The previous brep is disposed before it is replaced, so this command owns
				// whatever is assigned here and callers must not keep using the old instance.
				if (m_facesBrep != null)
					m_facesBrep.Dispose();
				m_facesBrep = value;
			}
		}

		public IwBrep BodyBrep
		{
			get { return m_bodyBrep; }
			set
			{
				if (m_bodyBrep != null)
					m_bodyBrep.Dispose();
				m_bodyBrep = value;
			}
		}

		//
		// This array contains all the faces that the user selected when they
		// originally ran the shell command.
		//
		public IwTArray<int> ShellFaces { get; set; }

		// A list of the persistent IDs used by the Shell command.
		public IwTArray<string> PersistentIDS { get; set; } = new IwTArray<string>();

        private LastShellRunResults LastRunResults {get; set;}

        public BrepShellCmd(VPGABrepObject originalObject) : base(originalObject)
		{
			ResultingGraphicObject.IsVisible = false;
			OriginalGraphicObject.IsVisible = true;
			ShellFaces = new IwTArray<int>();
            this.PropertyChanged += new PropertyChangedEventHandler(OnPropertyChange);
		}

		protected override void Dispose(bool disposing)
		{
			if (!disposed)
			{
				base.Dispose(disposing);
			}
		}

        public override Uri GetURI()
        {
            return new Uri("pack://application:,,,/Cyborg3D;component/Resources/S_Fillet_24.png");
        }

        public override void StartEditing()
        {
            base.StartEditing();
        }

		public override void CancelEditing()
		{
			if (AreEditingExistingCommand)
			{
				base.CancelEditing();
			}
		}

		public override void AcceptEditing()
		{
			if (AreEditingExistingCommand)
			{
				base.AcceptEditing();
			}
		}

        /// <summary>
        /// Determine if the inputs to the last shell command are the same as the inputs are now.
        /// If so we can avoid recomputing the shell.
        /// </summary>
        /// <returns></returns>
        public bool HaveSameInputs()
        {
            // With no earlier run on record, the shell must always be recomputed.
            if (LastRunResults == null)
                return false;

            // This snapshot exists only for the comparison and is disposed when the using block
            // ends. The distance is taken in universal units, so a change of display units alone
            // is not seen as a new input.
            using (LastShellRunResults currentInput = new LastShellRunResults(BodyBrep, FacesBrep, ShellDistance.InUniversal(),
                ClearencePercentage, QuadSizePercentage, ShellOutward, Thicken, IgnoreShellFaces))
            {
                if (LastRunResults.AreSame(currentInput))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Once the shell has completed we need to hold onto the inputs and outputs.
        /// So we can compare if the inputs are the same next time.
        /// </summary>
        public void SaveInputs()
        {
            // Only one snapshot is kept, so the earlier one is disposed before it is replaced.
            if(LastRunResults != null)
                LastRunResults.Dispose();
            LastRunResults = new LastShellRunResults(BodyBrep, FacesBrep, ShellDistance.InUniversal(), 
                ClearencePercentage, QuadSizePercentage, ShellOutward, Thicken, IgnoreShellFaces);
        }

        /// <summary>
        /// Spawn off the shelling api via an interprocess call.   We communicate with the shelling api via
        /// writing and reading iw files.
        /// </summary>
        /// <returns></returns>
        public IwBrep DoShelling()
		{
			VPGABrepObject resultingBrep = ResultingGraphicObject as VPGABrepObject;
			if (resultingBrep == null)
			{
				IwAssert.Fails();
				return null;
			}
			resultingBrep.IsVisible = false;

			//get the brep from the resulting object
			IwBrep brep = resultingBrep.Brep;

			//create the arguments used by the shelling api
			StringBuilder args = new StringBuilder();
			// These fixed paths are how the two processes exchange data: this side writes the
			// inputs and later reads the quad file that the external tool writes to the same path.
			string filename  =  "C:/Temp/ShellOriginalBrep.IwBrep";
			string facesFile =  "C:/Temp/ShellFaces.IwBrep";
			string meshFile  =  "C:/Temp/ShellMeshOffset.IwPoly";
			string quadFile  =  "C:/Temp/ShellQuadWrap.IwPoly";
			string outputFace =  null;



			// The full original brep is always written and passed with -i, whether or not faces
			// were picked.
			args.AppendFormat("-t Full -i {0} ", filename);
			brep.WriteToFile(filename, IwFileType.IW_BINARY_FILE_FORMAT, true);

			//create a brep of the faces that we are shelling if the user only picked some faces to shell.
			// The shelling api doesn't do very well if the faces don't end up creating a closed brep.
			IwBrep selectedFacesBrep = null;
			// An empty ShellFaces means the whole brep is shelled and no -f file is passed.
			// Otherwise only the picked faces, looked up by ID, are copied into a separate brep.
			if (ShellFaces.Size > 0)
			{
				selectedFacesBrep = new IwBrep();
				selectedFacesBrep.SetTolerance(brep.Tolerance);

				IwTArray<IwFace> faces = new IwTArray<IwFace>();
				foreach (int faceID in ShellFaces)
				{
					IwFace shellFace = resultingBrep.Brep.GetFaceFromID(faceID);
					faces.Add(shellFace);
				}
				brep.CopyFaces(faces, selectedFacesBrep);

				selectedFacesBrep.WriteToFile(facesFile, IwFileType.IW_BINARY_FILE_FORMAT, true);
				args.AppendFormat("-f {0} ", facesFile);
			}
			if (meshFile != null)
				args.AppendFormat("-m {0} ", meshFile);
			if (quadFile != null)
				args.AppendFormat("-w {0} ", quadFile);
			if (outputFace != null)
				args.AppendFormat("-o {0} ", outputFace);

			// Inward shelling is sent as a negative distance. For example, 2 mm with ShellOutward
			// false is sent as -2.
			double shellDistance = ShellDistance.DistanceInUnits;
			if (!ShellOutward)
			{
				shellDistance = -shellDistance;
			}
			int numOfSelectedFaces = 0;
			// The clearance carries the same sign as the distance. For example, -2 * 40 / 100 =
			// -0.8.
			double clear = shellDistance * ClearencePercentage / 100;

			args.AppendFormat("-d {0} ", shellDistance);
			args.AppendFormat("-c {0} ", clear);
			args.AppendFormat("-q {0} ", QuadSizePercentage);
			// The tool is always sent a count of 0 here, whether or not faces were selected.
			args.AppendFormat("-s {0} ", numOfSelectedFaces);

			// The executable is expected in a ShellingAPI folder beside this assembly. If it is
			// missing, the user is told and nothing is run.
			string processFile = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\ShellingAPI\ShellingAPI.exe";
			ProcessStartInfo startInfo;
			if (File.Exists(processFile))
			{
				startInfo = new ProcessStartInfo(processFile ?? "", args.ToString());
			}
			else
			{
				UICallback.DisplayMessage("Error Shelling", "Error finding ShellingAPI.exe.  Please contact support.");
				return null;
			}

			Process proc = new Process();

			// UseShellExecute must be false for RedirectStandardOutput to be allowed.
			startInfo.UseShellExecute = false;
			startInfo.RedirectStandardOutput = true;
			startInfo.CreateNoWindow = true;
			startInfo.ErrorDialog = true;
			proc.StartInfo = startInfo;
			proc.Start();

			StreamReader myOutput = proc.StandardOutput;
			string myoutput = "";
			// Reading until ReadLine returns null blocks until the tool closes its output, so the
			// quad file is read only after the tool has finished with it.
			while (myoutput != null)
			{
				myoutput = myOutput.ReadLine();
			}

			//after the shelling process is complete, we should have a written file which contains the quad wrapped poly
			IwPolyBrep shell = IwPolyBrep.ReadFromFile(quadFile, IwFileType.IW_BINARY_FILE_FORMAT);

			// A null read means the tool produced no quad wrap, and no SubD object is created.
			if (shell != null)
			{
				// The object is built against the open container and left hidden.
				VPGASubDObject powerShell = new VPGASubDObject(Global.OpenContext.GraphicObjContainer, shell);
				powerShell.ObjectColor = Global.PlatformSettings.SubDDefaultColor;
				powerShell.IsVisible = false;
				powerShell.Name = "Power Shell";
				powerShell.Invalidate(Invalidations.NotAModelSpaceChange);
			}

			if (LastRunResults != null)
			{
				LastRunResults.Dispose();
				LastRunResults = null;
			}
			return null;
		}

		/// <summary>
		/// Create the shell operation to be executed.
		/// </summary>
		/// <returns></returns>
		protected override GeomCommandExecutionResult ExecuteInternal()
		{
			VPGABrepObject resultBrep = ResultingGraphicObject as VPGABrepObject;
			VPGABrepObject originalBrep = OriginalGraphicObject as VPGABrepObject;
			// This is only an assert; execution carries on past it.
			if (resultBrep == null || originalBrep == null)
			{
				IwAssert.Fails();
			}

			IwFilletErrorInfo errData = new IwFilletErrorInfo();
			IwBrep blendedBrep = originalBrep.Brep;
			IwBrep resultBlendedBrep = new IwBrep(originalBrep.Brep);
			resultBlendedBrep.IDMappersGenerateUniqueIDs();
			try
			{
				resultBlendedBrep.IDMappersGenerateUniqueIDs();

				if (errData.m_lErrorCode == 0)
				{
					//make sure we always hide our original brep
					OriginalGraphicObject.IsVisible = false;

					// In this branch the shelling result is not used, and no merge into the
					// resulting object happens.
					if (IwgfxInterface.GetUsingSolidworks())
					{
						//run the shelling process
						//If SolidWorks is active use the shelling api.
						//This has been done because the shelling api and OCE libraries cause conflicts in Solid Works.
						//As a result inline interprocess calling has been setup as way of avoiding this.
						DoShelling();
					}
					else
					{
						//run the shelling process
						IwBrep result = DoShelling();

						if (result == null)
						{
							return new GeomCommandExecutionResult(GeomOperationTypes.OPERATION_INVALID);
						}

						// We used to just set the graphical brep to the result of the shell.  But
						// that causes problems with later attachments.  The shell process
						// frees up brep entities associated with the blend. For example:
						// closing edges on an open brep.  Froyo needcollates the attachments by 
						// graph path, which in this case is the Brep3Node.   So when it goes to execute
						// an attachment after shelling, it can't find the brep node because
						// the brep we originally started with was merged with 
						// the result of the shelling.  So the shelling results don't have the same
						// brep3 path as the original brep.
						//
						// What we do instead is keep the original graphical brep now.   And merge the 
						// results of the shelling into it so we are back to only one brep node.
						VPGABrepObject resultBrepObj = ResultingGraphicObject as VPGABrepObject;
						if (resultBrepObj == null)
						{
							IwAssert.Fails();
						}
						IwBrep newResult = new IwBrep(result);
						// To display the new result we need a graphical brep.  We don't put it
						// in the object container so that it doesn't get saved as a standalone brep
						// that doesn't make that much sense. 
						new VPGABrepObject(Global.OpenContext.GraphicObjContainer, newResult).IsVisible = false;
						// The angle was taken from the Merge::ApplyInternal()
						double blendingAngle = 20 * Math.PI / 180.0;
						IwBrep mergeResult;
						new IwMerge(resultBlendedBrep, result, resultBlendedBrep.Tolerance, blendingAngle).ManifoldBoolean(IwBooleanOperationType.AddCombine, out mergeResult);
						resultBrepObj.BrepExec.Brep = mergeResult; // merge result consumes inputs
						ResultingGraphicObject.IsVisible = true;
					}
				}
			}
			catch
			{
				// On an exception the working brep is released and the operation is reported
				// as invalid.
				resultBlendedBrep.Dispose();
				return new GeomCommandExecutionResult(GeomOperationTypes.OPERATION_INVALID);
			}

			Validate(Invalidations.Recompute);

			return new GeomCommandExecutionResult(GeomOperationTypes.OPERATION_VALID, GeomCommandExecutionResult.NoMessage);
		}


		/// <summary>
		/// This and any other method/property that begins with ToString are used by the reflection code to get information about commands.
		/// </summary>
		public override string ToString()
		{
			return this.GetName();
		}

		/// <summary>
		/// This and any other method/property that begin with GetName are used by the reflection code to get information about commands.
		/// </summary>
		public override string GetName()
		{
			return Strings.CommandLabels.BrepShell;
		}
	}
}

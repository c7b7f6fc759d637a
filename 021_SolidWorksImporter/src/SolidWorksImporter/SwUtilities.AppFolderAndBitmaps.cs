/*
 * Static helpers that connect the SolidWorks add-in to the geometry library. They find the
 * per-user SolidWorks settings folder from the running build, place a new SolidWorks camera to
 * match a scene camera, and map SolidWorks length units to library units. They also wrap an
 * assembly component as a placed scene object and turn WPF pack resources into WinForms bitmaps.
 * The two bitmap helpers chain: a BitmapSource becomes its string form, which is resolved as a
 * pack URI and re-encoded as PNG.
 */
using SolidWorks.Interop.sldworks;
using System;
using System.Linq;
using SolidWorks.Interop.swconst;
using System.Drawing.Imaging;
using System.Drawing;
using System.Windows;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Base;
using Teltazo.SolidsSharp.Graphics;
using System.IO;
using System.Windows.Media.Imaging;
using Teltazo.VPGABrepCmdModes;
using Teltazo.VPGAGraph;
using Teltazo.VPGAGraphManager;

namespace SolidWorksImporter
{
	public static partial class SwUtilities
	{
		private static bool m_needToResetRollback = false;
		public static string previousEndFeatureName = null;

		/// <summary>
		/// Appends a year folder under the roaming application-data SolidWorks folder by testing
		/// the build version string for years from newest to oldest. For example, a version
		/// containing "2018" gives ...\SolidWorks\SolidWorks 2018\. A version matching none of 2012
		/// to 2020 gives an empty string, so callers must check for that before building a path.
		/// </summary>
		public static string GetSWAppFolder()
		{
			string swpath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\SolidWorks\\";
			string version;
			string month;
			string day;
			// Only the version output is read; month and day are ignored.
			SubdivisionEditor.Addin.SwApp.GetBuildNumbers2(out version, out month, out day);
			if (version.Contains("2020"))
				return swpath + "SolidWorks 2020\\";
			else if (version.Contains("2019"))
				return swpath + "SolidWorks 2019\\";
			else if (version.Contains("2018"))
				return swpath + "SolidWorks 2018\\";
			else if (version.Contains("2017"))
				return swpath + "SolidWorks 2017\\";
			else if (version.Contains("2016"))
				return swpath + "SolidWorks 2016\\";
			else if (version.Contains("2015"))
				return swpath + "SolidWorks 2015\\";
			else if (version.Contains("2014"))
				return swpath + "SolidWorks 2014\\";
			else if (version.Contains("2013"))
				return swpath + "SolidWorks 2013\\";
			else if (version.Contains("2012"))
				return swpath + "SolidWorks 2012\\";
			return "";
		}

		public static void SetSceneCamera(IwCamera sceneCamera)
		{
			ModelDoc2 modelDoc = SubdivisionEditor.Addin.ActiveModDoc;
			// With no active document or no math utility the method returns and no camera is
			// inserted.
			if (modelDoc == default(ModelDoc2))
				return;
			MathUtility math = SubdivisionEditor.Addin.SwApp.GetMathUtility() as MathUtility;
			if (math == default(MathUtility))
				return;
			// The scene camera's origin is its look-at point and its eye sits TargetDistance along
			// the placement's Z axis, so the camera is put at the eye and targets the origin.
			Camera camera = modelDoc.Extension.InsertCamera();
			// Cartesian positioning makes SetPositionCartesian take world coordinates directly.
			camera.PositionType = (int)swCameraPositionTypes_e.swCameraPosition_Cartesian;
			double[] origin = new double[] { sceneCamera.Origin.x, sceneCamera.Origin.y, sceneCamera.Origin.z };
			// For example, origin (1,0,0), TargetDistance 5 and Z axis (0,0,1) put the eye at
			// (1,0,5) looking back at (1,0,0).
			IwVector3d eye = sceneCamera.Origin + sceneCamera.TargetDistance * sceneCamera.CameraPlacement.ZAxis;
			camera.SetPositionCartesian(eye.x, eye.y, eye.z);
			MathPoint point = math.CreatePoint(origin);
			camera.TargetPointPosition = point;
		}
		#region Sw Unit Conversions
		/// <summary>
		/// Feet-and-inches maps to plain inches, and any unit not listed falls back to meters.
		/// </summary>
		public static IwUnits SwToIwUnits(swLengthUnit_e swUnits)
		{
			IwUnits iwUnits;
			switch (swUnits)
			{
				case swLengthUnit_e.swANGSTROM:
					iwUnits = IwUnits.angstrom;
					break;
				case swLengthUnit_e.swCM:
					iwUnits = IwUnits.centimers;
					break;
				case swLengthUnit_e.swFEET:
					iwUnits = IwUnits.feet;
					break;
				case swLengthUnit_e.swFEETINCHES:
					iwUnits = IwUnits.inches;
					break;
				case swLengthUnit_e.swINCHES:
					iwUnits = IwUnits.inches;
					break;
				case swLengthUnit_e.swMETER:
					iwUnits = IwUnits.meters;
					break;
				case swLengthUnit_e.swMICRON:
					iwUnits = IwUnits.micron;
					break;
				case swLengthUnit_e.swMIL:
					iwUnits = IwUnits.mil;
					break;
				case swLengthUnit_e.swMM:
					iwUnits = IwUnits.millimeters;
					break;
				case swLengthUnit_e.swNANOMETER:
					iwUnits = IwUnits.nanometer;
					break;
				case swLengthUnit_e.swUIN:
					iwUnits = IwUnits.microInches;
					break;
				default:
					iwUnits = IwUnits.meters;
					break;
			}
			return iwUnits;
		}
		#endregion
		#region Rollback
		/// <summary>
		/// Wraps an assembly Component2 as a scene object whose placement is read once, in the
		/// constructor. Later moves of the component are not picked up.
		/// </summary>
		public class IwComponent : IwObjectInWorld
		{
			private Component2 m_swComponent;
			public IwComponent (Node owner, Component2 component) : base(owner)
			{
				m_swComponent = component;
				ExtractTransform();
			}

			public Component2 GetComponent()
			{
				return m_swComponent;
			}
			/// <summary>
			/// Reads the rotation's first two rows as the X and Y axes and entries 9 to 11 as the
			/// origin. The scale entry is ignored. With no component or no transform, NodePlacement
			/// is left as the base class set it.
			/// </summary>
			private void ExtractTransform()
			{
				IwVector3d org = new IwVector3d(0.0, 0.0, 0.0);
				IwVector3d xAxis = new IwVector3d(1.0, 0.0, 0.0);
				IwVector3d yAxis = new IwVector3d(0.0, 1.0, 0.0);
				if (m_swComponent != default(Component2))
				{
					MathTransform xForm = m_swComponent.Transform2;
					if (xForm != default(MathTransform))
					{
						double[] transformData = xForm.ArrayData;
						xAxis.x = transformData[0];
						xAxis.y = transformData[1];
						xAxis.z = transformData[2];
						yAxis.x = transformData[3];
						yAxis.y = transformData[4];
						yAxis.z = transformData[5];
						org.x = transformData[9];
						org.y = transformData[10];
						org.z = transformData[11];
						NodePlacement = new IwAxis2Placement(org, xAxis, yAxis);
					}
				}
			}

		}

		#endregion
		#region Import / Export
		#region Material
		#endregion
		#region Surface
		private static int swFaceID = 100000;
		#endregion
		#region Mesh
		#endregion
		#region nurbs
		#endregion
		#endregion
		#region common utilities
		public static bool s_alreadyDisabled = false;
		#endregion
		#region utilities
		public static bool s_wasPerspective = false;
		public static bool s_wasRealView = false;
		public static string s_origBackgroundImage = null;
		public static string s_origBackgroundMap = null;
		public static swDisplayMode_e s_oldDisplaymode = swDisplayMode_e.swDisplayModeUNKNOWN;
		#endregion

		/// <summary>
		/// Resolves the string as a pack resource, re-encodes it as PNG into a memory stream and
		/// loads a Bitmap from that stream.
		/// </summary>
		public static Bitmap ToWinFormsBitmapFromString(string bmpString)
		{
			using (MemoryStream outStream = new MemoryStream())
			{
				PngBitmapEncoder encoder = new PngBitmapEncoder();
				string uriString;
				if (bmpString.Contains("pack://"))
					uriString = bmpString;
				else
					uriString = "pack://application:,,," + bmpString;
				var bitmap = Application.GetResourceStream(new Uri(uriString)).Stream;
				encoder.Frames.Add(BitmapFrame.Create(bitmap));
				encoder.Save(outStream);
				using (var bmp = new Bitmap(outStream))
				{

					// A GDI+ Bitmap built from a stream needs that stream to stay open. Copying it
					// lets the returned image outlive the memory stream disposed here.
					return new Bitmap(bmp);
				}
			}
		}
		/// <summary>
		/// Works only when the source's ToString yields a resource path or pack URI, since that
		/// string is what gets resolved.
		/// </summary>
		public static Bitmap ToWinFormsBitmapFromBitmapSource(System.Windows.Media.Imaging.BitmapSource bmpSource)
		{
			return ToWinFormsBitmapFromString(bmpSource.ToString());
		}

	}

}

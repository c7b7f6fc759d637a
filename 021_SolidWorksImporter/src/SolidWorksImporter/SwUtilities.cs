/*
 * Converts lengths between the internal metre-based values and the active model's length units,
 * maps unit enums to indexes and labels, and wraps operations on the active part or assembly
 * document. Most methods read the current document through Addin.ActiveModDoc or the part and
 * assembly getters, so their result depends on which document is active when they are called.
 * Hiding a body records its persistent reference in Global.OpenContext.HiddenBodies, the shared
 * list of what has been hidden. Subdivision lookups must switch the active context with
 * ContextDocMgr.SetActiveContextFromPid before they scan Global.OpenContext.GraphicObjContainer.
 * The rollback helper stores the previous end feature name and a reset flag in shared fields of
 * the class.
 */
using System;
using SW = SolidWorks.Interop.sldworks;
using SWC = SolidWorks.Interop.swconst;
using System.Linq;
using System.Runtime.CompilerServices;
using TeltazoATSPrims;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGAGraphics;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGASubObjectCommands;
using SubdivisionEditor;
using Teltazo.SolidsSharp.RectMode;
using Teltazo.LicenseInterface;
using SolidsSharp.VPGAGraphManager;

namespace SolidWorksImporter
{
	public static partial class SwUtilities
	{
		public static int s_origSceneBackground;
		public static int s_origSceneBackgroundColor;
		/// <summary>
		/// Creates the font once, on the first call, and hands back that same shared instance on
		/// every later call.
		/// </summary>
		public static System.Drawing.Font GetDialogFont()
		{
			if (FontSingleton.m_dialogFont == null)
				FontSingleton.m_dialogFont = new System.Drawing.Font("Microsoft Sans Serif", 8F);
			return FontSingleton.m_dialogFont;
		}

		public static void ZoomToFit()
		{
            // Repaints the main window before zooming. When an assembly document is available it
            // is zoomed in place of the part.
            GlobalFramework.UICallback.RepaintMainWindow();
			SW.ModelDoc2 swModel = GetPartModDoc();
			SW.ModelDoc2 swAssmbly = GetAssemModDoc();
			if (swAssmbly != null)
			{
				swModel = swAssmbly;
			}
			swModel.ViewZoomtofit2();

		}
	
		//*****************************************************************************************
		public static double IwToSwUnitValConvert(double value, SWC.swLengthUnit_e swUnit, int sigFigs)
		{
			// Multiplies a metre value by the number of target units per metre, then rounds to
			// sigFigs decimal places, because Math.Round counts digits after the point and not
			// significant figures. For example, 0.0254 m in swINCHES gives 0.0254 × 39.3701 =
			// 1.00000054, which rounds to 1.0 at 2 places. Any unit not listed gives 0.
			double result = 0.0;
			switch (swUnit)
			{
				case SWC.swLengthUnit_e.swMM:
					result = System.Math.Round(value * 1000.0 , sigFigs);
					break;
				case SWC.swLengthUnit_e.swCM:
					result = System.Math.Round(value * 100.0, sigFigs);
					break;
				case SWC.swLengthUnit_e.swMETER:
					result = System.Math.Round(value , sigFigs);
					break;
				case SWC.swLengthUnit_e.swINCHES:
					result = System.Math.Round(value * 39.3701, sigFigs);
					break;
				case SWC.swLengthUnit_e.swFEET:
					result = System.Math.Round(value * 3.28084, sigFigs);
					break;
				case SWC.swLengthUnit_e.swFEETINCHES:
					// Converts to inches and divides by 12, so the result is total feet as a
					// fraction and is not rounded; for example, 1 m gives 39.3701 in, which is
					// about 3.2808 ft.
					double feetInches = value * 39.3701;
					double feetInchesFeet = feetInches / 12.0;
					double feetInchesFeetRemain = feetInches % 12.0;
					result = feetInchesFeet;
					break;
				case SWC.swLengthUnit_e.swANGSTROM:
					result = System.Math.Round(value * 10000000000, sigFigs);
					break;
				case SWC.swLengthUnit_e.swNANOMETER:
					result = System.Math.Round(value * 1000000000, sigFigs);
					break;
				case SWC.swLengthUnit_e.swMICRON:
					result = System.Math.Round(value * 1000000, sigFigs);
					break;
				case SWC.swLengthUnit_e.swMIL:
					result = System.Math.Round(value * 39370.07874015748, sigFigs);
					break;
				// Micro-inches are scaled by the number of micro-inches per metre.
				case SWC.swLengthUnit_e.swUIN:
					result = System.Math.Round(value * 39370078.74015748, sigFigs);
					break;
				default:
					result = 0.0;
					break;
			}
			return (IwMath.CleanUpNoise(result));
		}


		//*****************************************************************************************
		public static double SwToIwUnitValConvert(double value, SWC.swLengthUnit_e swUnit, int sigFigs)
		{
			// Divides by the same per-metre factors that IwToSwUnitValConvert multiplies by. For
			// example, 25.4 in swMM gives 25.4 / 1000 = 0.0254 m. Any unit not listed gives 0.
			double result = 0.0;
			switch (swUnit)
			{
				case SWC.swLengthUnit_e.swMM:
					result = System.Math.Round(value / 1000.0, sigFigs);
					break;
				case SWC.swLengthUnit_e.swCM:
					result = System.Math.Round(value / 100.0, sigFigs);
					break;
				case SWC.swLengthUnit_e.swMETER:
					result = System.Math.Round(value, sigFigs);
					break;
				case SWC.swLengthUnit_e.swINCHES:
					result = System.Math.Round(value / 39.3701, sigFigs);
					break;
				case SWC.swLengthUnit_e.swFEET:
					result = System.Math.Round(value / 3.28084, sigFigs);
					break;
				case SWC.swLengthUnit_e.swFEETINCHES:
					// Treats the value as feet, multiplies by 12 to get inches, then divides by
					// inches per metre, with no rounding; 1 ft gives 12 / 39.3701 ≈ 0.3048 m.
					result = ((value * 12.0) / 39.3701);
					break;
				case SWC.swLengthUnit_e.swANGSTROM:
					result = System.Math.Round(value / 10000000000, sigFigs);
					break;
				case SWC.swLengthUnit_e.swNANOMETER:
					result = System.Math.Round(value / 1000000000, sigFigs);
					break;
				case SWC.swLengthUnit_e.swMICRON:
					result = System.Math.Round(value / 1000000, sigFigs);
					break;
				case SWC.swLengthUnit_e.swMIL:
					result = System.Math.Round(value / 39370.07874015748, sigFigs);
					break;
				case SWC.swLengthUnit_e.swUIN:
					result = System.Math.Round(value / 39370078.74015748, sigFigs);
					break;
				default:
					result = 0.0;
					break;
			}
			return (IwMath.CleanUpNoise(result));
		}

		//*****************************************************************************************
		public static double SwToIwUnitValConvert(double value)
		{
			SWC.swLengthUnit_e swUnit;
			int sigFigs;
			// it is assumed that we want 15 significant decimal
			// Each unit has its own decimal place value. But, in order to be consistant, we need to calculate the number with 15 significant figure deciamls.
			// Otherwise, we only have 2 significant decimals for meters.  That is way too small a percision unless we change the tolerance values.
			CheckUnits(out swUnit, out sigFigs);
			// 15 is the largest digit count Math.Round accepts; a higher value would throw
			// ArgumentOutOfRangeException.
			sigFigs = 15;
			return (SwToIwUnitValConvert(value, swUnit, sigFigs));
		}

		//*****************************************************************************************
		public static double IwToSwUnitValConvert( double value)
		{
			// Uses the active document's length unit but discards its decimal setting and rounds
			// to 15 places, in the same way as the SwToIwUnitValConvert overload.
			SWC.swLengthUnit_e swUnit;
			int sigFigs;

			CheckUnits(out swUnit, out sigFigs);
			sigFigs = 15;
			return (IwToSwUnitValConvert(value, swUnit, sigFigs));

		}

		//*****************************************************************************************
		public static int GetUnitIndex(SWC.swLengthUnit_e swUnit)
		{
			// Gives each unit a fixed position from 0 to 10. Any unit not listed falls back to 3,
			// the same index as inches.
			switch (swUnit)
			{
				case SWC.swLengthUnit_e.swMM:
					return 0;
				case SWC.swLengthUnit_e.swCM:
					return 1;
				case SWC.swLengthUnit_e.swMETER:
					return 2;
				case SWC.swLengthUnit_e.swINCHES:
					return 3;
				case SWC.swLengthUnit_e.swFEET:
					return 4;
				case SWC.swLengthUnit_e.swFEETINCHES:
					return 5;
				case SWC.swLengthUnit_e.swANGSTROM:
					return 6;
				case SWC.swLengthUnit_e.swNANOMETER:
					return 7;
				case SWC.swLengthUnit_e.swMICRON:
					return 8;
				case SWC.swLengthUnit_e.swMIL:
					return 9;
				case SWC.swLengthUnit_e.swUIN:
					return 10;
				default:
					return 3;
			}

		}
		//*****************************************************************************************
		public static string GetUnitName(SWC.swLengthUnit_e swUnit)
		{
			// Feet and feet-inches share "ft", and any unit not listed gives an empty string. The
			// angstrom name is lowercase here.
			switch (swUnit)
			{
				case SWC.swLengthUnit_e.swMM:
					return ("mm");
				case SWC.swLengthUnit_e.swCM:
					return ("cm");
				case SWC.swLengthUnit_e.swMETER:
					return ("m");
				case SWC.swLengthUnit_e.swINCHES:
					return ("in");
				case SWC.swLengthUnit_e.swFEET:
				case SWC.swLengthUnit_e.swFEETINCHES:
					return ("ft");
				case SWC.swLengthUnit_e.swANGSTROM:
					return ("a");
				case SWC.swLengthUnit_e.swNANOMETER:
					return ("nm");
				case SWC.swLengthUnit_e.swMICRON:
					return ("um");
				case SWC.swLengthUnit_e.swMIL:
					return ("mil");
				case SWC.swLengthUnit_e.swUIN:
					return ("uin");
				default:
					return ("");
			}

		}

		//*****************************************************************************************
		public static string GetUnitLabel(SWC.swLengthUnit_e swUnit)
		{
			// Matches GetUnitName for every unit except angstrom, which is an uppercase "A" here.
			switch (swUnit)
			{
				case SWC.swLengthUnit_e.swMM:
					return ("mm");
				case SWC.swLengthUnit_e.swCM:
					return ("cm");
				case SWC.swLengthUnit_e.swMETER:
					return ("m");
				case SWC.swLengthUnit_e.swINCHES:
					return ("in");
				case SWC.swLengthUnit_e.swFEET:
				case SWC.swLengthUnit_e.swFEETINCHES:
					return ("ft");
				case SWC.swLengthUnit_e.swANGSTROM:
					return ("A");
				case SWC.swLengthUnit_e.swNANOMETER:
					return ("nm");
				case SWC.swLengthUnit_e.swMICRON:
					return ("um");
				case SWC.swLengthUnit_e.swMIL:
					return ("mil");
				case SWC.swLengthUnit_e.swUIN:
					return ("uin");
				default:
					return ("");
			}

		}
		//*****************************************************************************************
		public static void CheckUnits( out SWC.swLengthUnit_e units, out int sigFigs)
		{
			// Convenience overload for callers that do not need unitSize.
			int unit;
			CheckUnits(out units, out sigFigs, out unit);
		}

		//*****************************************************************************************
		public static void CheckUnits( out SWC.swLengthUnit_e units, out int sigFigs, out int unitSize)
		{
			// Metres with 2 decimal places are the defaults when there is no active document or
			// GetUnits returns null. In the returned array, index 0 holds the length unit and
			// index 3 the number of decimal places.
			units = SWC.swLengthUnit_e.swMETER;
			sigFigs = 2;
			SW.ModelDoc2 swModDoc = Addin.ActiveModDoc;
			
			if (swModDoc != null)
			{
				short[] s = swModDoc.GetUnits();
				if( s != null )
				{
					units = (SWC.swLengthUnit_e)( (short)s[0] );
					sigFigs = (int)s[3];
				}
			}

			// unitSize starts at 1 and is replaced only for angstrom (100000), nanometre (10000),
			// micron (1000), mm (100), cm (10) and inches (10). Metres, feet, feet-inches, mil and
			// micro-inch keep 1.
			unitSize = 1;
			if (units == SWC.swLengthUnit_e.swANGSTROM)
			{
				unitSize = 100000;
			}

			if (units == SWC.swLengthUnit_e.swNANOMETER)
			{
				unitSize = 10000;
			}

			if (units == SWC.swLengthUnit_e.swMICRON)
			{
				unitSize = 1000;
			}


			if (units == SWC.swLengthUnit_e.swMM)
			{
				unitSize = 100;
			}


			if (units == SWC.swLengthUnit_e.swCM)
			{
				unitSize = 10;
			}


			if (units == SWC.swLengthUnit_e.swINCHES)
			{
				unitSize = 10;
			}
		}

		//*****************************************************************************************
		public static string IwToSwUnitConvert(double value, SWC.swLengthUnit_e swUnit, int sigFigs)
		{
			// Appends the short label straight after the number, with no space, so 0.0254 with
			// swINCHES and 2 places gives "1in". The number is formatted with the current culture.
			return( (IwToSwUnitValConvert(value, swUnit, sigFigs)).ToString() + GetUnitLabel(swUnit));
		}

		//*****************************************************************************************
		public static int GetFeatureManagerWidth()
		{
			return ((int)Addin.ActiveModDoc.GetFeatureManagerWidth());
		}

		//*****************************************************************************************
		public static void HideSWFeatures()
		{
			// Hides all top-level bodies in one call, then walks every feature and hides each
			// feature's own body. Each hidden body's persistent reference goes into HiddenBodies,
			// and a body whose reference is already in the list is neither hidden nor added again.
			SW.ModelDoc2 swModel = Addin.ActiveModDoc;
			if (swModel == null)
			{
				return;
			}
			
			// Hide top level bodies
			SW.FeatureManager featManager = swModel.FeatureManager as SW.FeatureManager;
			featManager.HideBodies();

			// Hide individual features
			var fArr = featManager.GetFeatures(true);
			if (fArr != null)
			{
				for (int i = 0; i < fArr.Length; i++)
				{
					SW.Feature f = fArr[i] as SW.Feature;
					if (f != null)
					{
						SW.Body2 body = f.GetBody();
						if (body != null)
						{
							byte[] bodyPid = swModel.Extension.GetPersistReference3(body) as byte[];
							if (bodyPid != null && !Global.OpenContext.HiddenBodies.Contains(bodyPid))
							{
								body.HideBody(true);
								Global.OpenContext.HiddenBodies.Add(bodyPid);
							}
						}
					}
				}
			}


		}

		//*****************************************************************************************
		static void ShowSWFeatures()
		{
			// Shows top-level bodies again through the feature manager. The HiddenBodies list is
			// left unchanged.
			SW.ModelDoc2 swModel = Addin.ActiveModDoc;
			if (swModel == null)
			{
				return;
			}

			// Show top level bodies
			SW.FeatureManager featManager = swModel.FeatureManager as SW.FeatureManager;
			featManager.ShowBodies();
		}


		//*****************************************************************************************
		public static SW.Feature GetFeatureOfSubD(VPGASubDObject subd)
		{
			// First resolves the stored persistent reference as a feature. If it resolves to a
			// body instead, the body's first feature is used. Returns null when the object has no
			// reference.
			if (subd.FeaturePid != null)
			{
				SW.ModelDoc2 swModDoc = Addin.ActiveModDoc;
                int errReason;
                Object featAsObj = swModDoc.Extension.GetObjectByPersistReference3(subd.FeaturePid, out errReason);
				SW.Feature feat = featAsObj as SW.Feature;
				if (feat == null)
				{

					SW.Body2 swBodies = swModDoc.Extension.GetObjectByPersistReference3(subd.FeaturePid, out errReason) as SW.Body2;
					if (swBodies != null)
					{
						feat = ((Object[])(swBodies.GetFeatures()))[0] as SW.Feature;
					}
				}
				return feat;
			}
			return null;
		}

		//*****************************************************************************************
		public static void HideSelectedBody()
		{

			// Takes the selected body without its component and hides it, then records its
			// persistent reference in HiddenBodies.
			SW.ModelDoc2 swModDoc = Addin.ActiveModDoc;
			SW.Component2 obj;
			SW.Body2 body2 = GetSelectedBody(false, out obj);
			if (swModDoc != null && body2 != null)
			{
				byte[] bodyPid = swModDoc.Extension.GetPersistReference3(body2) as byte[];

				body2.HideBody(true);
				Global.OpenContext.HiddenBodies.Add(bodyPid);
			}
		}

		//*****************************************************************************************
		public static void SuppressSelectedSketch()
		{
			SW.ModelDoc2 swModDoc = Addin.ActiveModDoc;
			if (swModDoc != null)
			{
				// Selection indexes start at 1, so numSelected is the most recently selected item.
				// A mark of -1 matches items with any mark.
				SW.SelectionMgr swSelManager = swModDoc.SelectionManager as SW.SelectionMgr;

				int numSelected = swSelManager.GetSelectedObjectCount2(-1);
				if (numSelected > 0)
				{
					object obj = swSelManager.GetSelectedObject6(numSelected, -1 /*mark each*/);
					if (obj != null)
					{
						SWC.swSelectType_e type = (SWC.swSelectType_e)swSelManager.GetSelectedObjectType3(numSelected, -1);
						object sketch = null;
						// Finds the sketch that owns the selection, whether the user picked the
						// sketch itself, one of its segments or one of its points; any other
						// selection type leaves sketch null.
						switch (type)
						{
							case SWC.swSelectType_e.swSelSKETCHES:
								sketch = obj;
								break;
							case SWC.swSelectType_e.swSelSKETCHSEGS:
							case SWC.swSelectType_e.swSelEXTSKETCHSEGS:
								sketch = ((SW.SketchSegment)obj).GetSketch();
								break;
							case SWC.swSelectType_e.swSelSKETCHPOINTS:
							case SWC.swSelectType_e.swSelEXTSKETCHPOINTS:
								sketch = ((SW.SketchPoint)obj).GetSketch();
								break;
						}
						if (sketch != null && !(obj is SW.Feature))
						{
							return;
						}
					}
				}
			}
		}

		//*****************************************************************************************
		public static VPGASubDObject GetSubDOfFeature(SW.Feature feature)
		{

			// Requires an open part document. Inside an assembly, the edited feature is mapped to
			// its part feature, the context is switched to that feature's reference, and the
			// children with the same reference are searched. If nothing matches, control falls
			// through to the part lookup below.
			SW.ModelDoc2 swPartModDoc = GetPartModDoc();
			if (swPartModDoc == null)
			{
                IwAssert.Fails();
                return null;
			}
			SW.ModelDoc2 swAssmblyDoc = GetAssemModDoc();
			if (swAssmblyDoc != null)
			{
				SW.Feature featOfAssembly = GetFeatureFromAssemblyEditFeature(feature, swPartModDoc);
				if (featOfAssembly == null)
				{
                    IwAssert.Fails();
                    return null;
				}
                byte[] compPid = swPartModDoc.Extension.GetPersistReference3(featOfAssembly) as byte[];

                if (!SubdivisionEditor.Addin.ContextDocMgr.SetActiveContextFromPid(swPartModDoc, compPid, null))
                    return null;
				for (int i = 0; i < Global.OpenContext.GraphicObjContainer.Children.Count; i++)
				{
					VPGASubDObject subd = Global.OpenContext.GraphicObjContainer.Children[i] as VPGASubDObject;
					if (subd != null && DoesSubDPidMatchThisOne(compPid, subd))
						return subd;
				}
			}
			// swPartModDoc is never null here, so this part lookup runs directly for a part and
			// also after an assembly search that found no match.
			if (swPartModDoc != null)
			{
				//SubFeatures cannot be directly accessed from a model document, so do this check.
				SW.Feature subFeature = GetFeatureFromAssemblyEditFeature(feature, swPartModDoc);
				if (subFeature == null)
				{
                    IwAssert.Fails();
                    return null;
				}
				byte[] pid = swPartModDoc.Extension.GetPersistReference3(feature) as byte[];

                string featName = feature.Name;

                // Switching the context, keyed by the feature's reference and name, fills
                // GraphicObjContainer with that context's children; if the switch fails there is
                // nothing to search.
                if (!SubdivisionEditor.Addin.ContextDocMgr.SetActiveContextFromPid(swPartModDoc, pid, featName))
					return null;
				// Keeps the last subdivision child seen. For example, with children A (reference
				// X) and B (reference Y) and a search for Z, nothing matches, so B is given
				// reference Z and returned, and later lookups for Z then match B directly.
				VPGASubDObject singleSub = null;
				for (int i = 0; i < Global.OpenContext.GraphicObjContainer.Children.Count; i++)
				{
					VPGASubDObject subd = Global.OpenContext.GraphicObjContainer.Children[i] as VPGASubDObject;
					if (subd != null)
						singleSub = subd;
					if (subd != null && DoesSubDPidMatchThisOne(pid, subd))
						return subd;
				}
				if (singleSub != null)
				{
					singleSub.FeaturePid = pid;
					return singleSub;
				}
            }
			return null;
		}


		//*****************************************************************************************
		public static VPGASubDObject RemoveSubDOfFeature(SW.Feature feature)
		{
			// Calls GetSubDOfFeature only for its side effect of activating the feature's context,
			// then clears that context. The return value is always null.
			GetSubDOfFeature(feature);
			SubdivisionEditor.Addin.ContextDocMgr.ActivePartContext.ClearCurrentContext();
			return null;
		}

		//*****************************************************************************************
		public static bool DoesSubDPidMatchThisOne(byte[] pid, VPGASubDObject obj)
		{

			// IsSamePersistentID returns 1 when both references name the same object. The result
			// is false when no part document is open.
			SW.ModelDoc2 swPartModDoc = GetPartModDoc();
			if (swPartModDoc != null)
			{

				if (swPartModDoc.Extension.IsSamePersistentID(pid, obj.FeaturePid) == 1/*true*/)
				{
					return true;
				}
			}
			return false;
		}

		//*****************************************************************************************
		public static IwTArray<SW.Body2> GetBodiesOfFeature(SW.Feature feature)
		{
			// Keeps a part body when any of its features is the given feature, either as the same
			// object or by the same name. A body is added once for each matching feature, so it
			// can appear more than once.
			IwTArray<SW.Body2> allBodies = GetBodiesOfPart();
			IwTArray<SW.Body2> matchBodies = new IwTArray<SW.Body2>();
			string featureName = feature.Name;
			foreach (SW.Body2 body2 in allBodies)
			{
				object[] features = body2.GetFeatures() as object[];
				if (features.Length == 0)
				{
					continue;
				}
				for (int j = 0; j < features.Length; ++j)
				{
					SW.Feature theFeature = features[j] as SW.Feature;
					string otherFeatureName = theFeature.Name;
					if (theFeature == feature || featureName == otherFeatureName)
					{
						matchBodies.Add(body2);
					}
				}
			}
			return matchBodies;
		}

		//*****************************************************************************************
		public static IwTArray<SW.Body2> GetBodiesOfPart()
		{
			// Asks for every body type, with visible-only set to false, so hidden bodies are
			// included. The result is empty when no part document is open or the part has no
			// bodies.
			IwTArray<SW.Body2> bodies = new IwTArray<SW.Body2>();
			SW.PartDoc swPartDoc = GetPartModDoc() as SW.PartDoc;
            if (swPartDoc != null)
            {
                object res = swPartDoc.GetBodies2((int)SWC.swBodyType_e.swAllBodies, false);
                object[] swBodies = res as object[];
                if (swBodies != null)
                {
                    for (int i = 0; i < swBodies.Length; ++i)
                    {
                        bodies.Add(swBodies[i] as SW.Body2);
                    }
                }
            }
			return bodies;
		}

		//*****************************************************************************************
		public static SW.Body2 RollBackGetBody (SW.Feature editFeature = null)
		{
			// The body's first feature is replaced by editFeature whenever one is passed, so the
			// result is editFeature's own body. It fails an assertion and returns null when the
			// body has no features.
			var body2 = editFeature.GetBody();
			var features = body2.GetFeatures();
			if(features != null && features.Length > 0)
			{
				var feature = features[0] as SW.Feature;
				if (editFeature != null)
					feature = editFeature;
				if (feature != null)
				{
					var featureName = feature.Name;
					return (feature.GetBody() as SW.Body2);
				}
			}
			IwAssert.Fails();
			return null;
		}

		//*****************************************************************************************
		public static void RollBackToAfter(string featureName)
		{
			SW.ModelDoc2 swPartModDoc = GetPartModDoc();
			if (swPartModDoc != null)
			{
				// FeatureByPositionReverse(0) is the last feature in the tree. The loop steps back
				// past rolled-back features to the last active one. For example, with F1 to F4 and
				// only F4 rolled back, it stops at F3.
				SW.Feature feature = swPartModDoc.FeatureByPositionReverse(0);
				int i = 1;
				while (feature.IsRolledBack())
				{
					feature = swPartModDoc.FeatureByPositionReverse(i++);
				}
				// Saves the current end of the active tree so the rollback bar can be restored
				// later.
				previousEndFeatureName = feature.Name;
				SW.AssemblyDoc swAssmblyDoc = GetActiveAssembly();
				if (swAssmblyDoc != null)
				{
					// When an assembly is active, the rollback is done in the assembly's feature
					// manager and not the part's.
					swPartModDoc = swAssmblyDoc as SW.ModelDoc2;
				}
				SW.FeatureManager swFeatManager = swPartModDoc.FeatureManager as SW.FeatureManager;
				if (swFeatManager != null)
				{
					// Moves the rollback bar to just before featureName and keeps the returned
					// flag in m_needToResetRollback, to tell whether a reset is needed later.
					m_needToResetRollback = swFeatManager.EditRollback((int)SWC.swMoveRollbackBarTo_e.swMoveRollbackBarToBeforeFeature, featureName);
				}
			}

		}

	}

}

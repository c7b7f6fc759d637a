/*
 * Thickens a Brep by offsetting it into a shell and, when Thicken is set, merging a copy of the
 * original back in to close a solid. The two-argument constructor creates the result object and a
 * selection group for the input object. Any parameter change marks geometry invalid and, while
 * preview is on, reruns execution at once. ExecuteInternal copies the input Brep, unifies face
 * normals if it is not a manifold solid, and calls DoThicken for the offset shell. It then joins
 * that shell to the original and installs it as the visible result while hiding the input.
 */
using System;
using System.ComponentModel;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.CommandModes
{
	[Serializable]
	[SolidsSharp.Core.Persistence.PersistedContract("psiw.commandmodes.brepthickencmd", 1)]
	public class BrepThickenCmd : AbstractTopLevelBrepCommand
	{
		/// <summary>
		/// Leaves the result object and selection list unset, unlike the two-argument overload.
		/// </summary>
		public BrepThickenCmd(PartHistoryContainer parent)
			: base(parent)
		{
		}

		public BrepThickenCmd(PartHistoryContainer parent, AbsGeometricObject brepObj)
			: base(parent)
		{
			// Sets up the result for brepObj first; ExecuteInternal later returns an error if
			// ResultingPartBrep or OriginalBrepObject is null.
			BrepOperandTools.InitializeResult(this, brepObj, true);
			ExternalSelection = new ExternalSelectionsList();
			ExternalSelection.SelectionGroups.Add(BrepOperandTools.CreateSelectionGroup(brepObj, true));
			// Refreshes the command's selection lists so the new group shows under the single list
			// name from GetSelectionListNames.
			UpdateAllCommandSelectionLists();
		}

		#region Fields

		/// <summary>
		/// Runtime-only state excluded from serialization, like the two Brep fields below.
		/// </summary>
		[NonSerialized]
		object m_editingFeature;
		[NonSerialized]
		IwBrep m_facesBrep;
		[NonSerialized]
		IwBrep m_bodyBrep;

		#endregion

		#region Command Properties

		public static string GetToolTip()
		{
			return "Thicken an open shell Brep to make a solid of a given thickness";
		}
		public static string GetCommandName()
		{
			return "Brep Thicken";
		}
		public static string GetURI24Resource()
		{
			return @"avares://PowerSurfacingStudio/Resources/Brep/Thicken_24.png";
		}
		public static string GetURI32Resource()
		{
			return @"avares://PowerSurfacingStudio/Resources/Brep/Thicken_32.png";
		}

		#endregion

		#region Command Parameters

		/// <summary>
		/// Hidden flag and the only member here marked with PersistedField; the other parameters
		/// are stored through GetValue and SetValue.
		/// </summary>
		[Param(Title = "SelectionList0", Default = false, ControlFlags = ParameterControlTypes.NotInUserInterface)]
		[DialogDefaultable]
		[field: SolidsSharp.Core.Persistence.PersistedField(1)]
		public bool SelectionList0 { get; set; } = false;

		/// <summary>
		/// Offset amount read through DistanceInUnits; DoThicken picks its sign from
		/// ReverseDirection, and ExecuteInternal uses its absolute value for the lamina-connect
		/// tolerance.
		/// </summary>
		[DistanceParam(DistanceUnits.Inches, Title = "Thicken Distance", Default = 1.0, Inc = 1.0)]
		[DialogDefaultable]
		public Distance ThickenDistance
		{
			get => GetValue<Distance>("ThickenDistance");
			set => SetValue("ThickenDistance", value, true);
		}

		/// <summary>
		/// When false the distance is negated before offsetting, so with the default the offset is
		/// negative: 1.0 becomes -1.0.
		/// </summary>
		[Param(Title = "Reverse Direction", Default = false)]
		[DialogDefaultable]
		public bool ReverseDirection
		{
			get => GetValue<bool>("ReverseDirection");
			set => SetValue("ReverseDirection", value, true);
		}

		[Param(Title = "Extend Surfaces", Default = false)]
		[DialogDefaultable]
		public bool ExtendSurfaces
		{
			get => GetValue<bool>("ExtendSurfaces");
			set => SetValue("ExtendSurfaces", value, true);
		}

		/// <summary>
		/// When true, ExecuteInternal merges a copy of the original Brep into the offset shell and
		/// connects their open edges; when false the result is the offset shell alone.
		/// </summary>
		[Param(Title = "Thicken Into Solid", Default = true)]
		[DialogDefaultable]
		public bool Thicken
		{
			get => GetValue<bool>("Thicken");
			set => SetValue("Thicken", value, true);
		}

		[Param(Title = "Preview Command", Default = false)]
		[DialogDefaultable]
		public override bool PreviewCommand
		{
			get { return GetValue<bool>("PreviewCommand"); }
			set
			{
				// Acts only on a real change, so assigning the same value does not rerun
				// PreviewCommandOn or PreviewCommandOff.
				if (PreviewCommand != value)
				{
					// Stored first so that the PreviewCommand read on the next line already sees
					// the new value.
					SetValue("PreviewCommand", value, true);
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

		public object EditingFeature { get => m_editingFeature; set => m_editingFeature = value; }

		/// <summary>
		/// The setter disposes the Brep it replaces, so the property owns whatever is assigned and
		/// the old Brep must not be used after reassignment.
		/// </summary>
		public IwBrep FacesBrep
		{
			get => m_facesBrep;
			set
			{
				if (m_facesBrep != null)
					m_facesBrep.Dispose();
				m_facesBrep = value;
			}
		}

		/// <summary>
		/// Same ownership rule as FacesBrep: the previous Brep is disposed on each assignment.
		/// </summary>
		public IwBrep BodyBrep
		{
			get => m_bodyBrep;
			set
			{
				if (m_bodyBrep != null)
					m_bodyBrep.Dispose();
				m_bodyBrep = value;
			}
		}
		#endregion
		public override IwTArray<string> GetSelectionListNames()
		{
			return new IwTArray<string>() { "Faces To Shell" };
		}
		/// <summary>
		/// Accepts only VPGARealBrepObject inputs and restricts picks on them to faces.
		/// </summary>
		public override IwTArray<Type> GetObjectTypesToImport(out IwTArray<IwSubObjectFilterType> subObjectFilterTypes)
		{
			IwTArray<Type> testTypes = new IwTArray<Type>();
			testTypes.Add(typeof(VPGARealBrepObject));
			subObjectFilterTypes = new IwTArray<IwSubObjectFilterType>();
			subObjectFilterTypes.Add(IwSubObjectFilterType.Face);
			return testTypes;
		}
		#region Command Parameter Execution Method
		/// <summary>
		/// Every parameter change invalidates geometry; with preview on it re-executes and shows
		/// the preview, and views are repainted either way.
		/// </summary>
		public override void OnPropertyChange(object sender, PropertyChangedEventArgs e)
		{
			Invalidate(SolidsSharp.Core.ValidationTypes.Geometry);
			if (PreviewCommand)
			{
				PublicExecuteInternal();
				SetPreview(true);
			}
			Global.RepaintAllViews();
		}

		#endregion
		/// <summary>
		/// Guards against running base disposal a second time.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (!IsDisposed)
				base.Dispose(disposing);
		}

		public override Uri GetURI()
		{
			return new Uri(GetURI24Resource());
		}
		/// <summary>
		/// Offsets copyBrep by the signed thickness and returns the new shell, or null when there
		/// is no single VPGARealBrepObject input or ShellBrep throws.
		/// </summary>
		public IwBrep DoThicken(IwBrep copyBrep)
		{
			VPGARealBrepObject pDOPart = GetSingleInputObjectOfType<VPGARealBrepObject>();
			if (pDOPart == null)
			{
				IwAssert.Fails();
				return null;
			}
			IwBrep pPlanarBrep = pDOPart.Brep;
			double dThicken = ThickenDistance.DistanceInUnits;
			if (ReverseDirection == false)
				dThicken = -dThicken;
			IwTArray<IwFace> arrFaceOrigins = new IwTArray<IwFace>();
			try
			{
				IwBrep pShellBrep;
				// Uses copyBrep's own tolerance; any exception from ShellBrep is swallowed and
				// reported as a null return.
				IwOffsetExecutive.ShellBrep(copyBrep, dThicken, ExtendSurfaces, true, false, false, arrFaceOrigins, copyBrep.Tolerance, out pShellBrep);
				return pShellBrep;
			}
			catch { }
			return null;
		}
		#region ExecuteInternal Method
		protected override GeomCommandExecutionResult ExecuteInternal()
		{
			if (IsValid(SolidsSharp.Core.ValidationTypes.Geometry))
			{
				return new GeomCommandExecutionResult(GeomOperationTypes.Error | GeomOperationTypes.ForceFullUpdate);
			}

			VPGARealBrepObject pDOPart = GetSingleInputObjectOfType<VPGARealBrepObject>();
			IwBrep pOriginalBrep = pDOPart.Brep;
			// Works on a copy so normal unification and offsetting leave the input object's Brep
			// untouched.
			IwBrep pWorkingBrep = new IwBrep(pOriginalBrep);
			IwTArray<IwFace> arrFaces = pWorkingBrep.GetFaces();
			// Faces of an open or non-manifold Brep may be oriented inconsistently; UnifyNormals,
			// starting from the first face, aligns them before the offset.
			if (!pWorkingBrep.IsManifoldSolid())
			{
				IwSew pSew = new IwSew(new IwSewCallBack(), pWorkingBrep.Tolerance, false, false);
				IwTArray<IwFace> arrBadFaces = new IwTArray<IwFace>();
				pSew.UnifyNormals(pWorkingBrep, arrFaces.FirstElement, 10, arrBadFaces);
			}

			IwBrep pResultBrep = DoThicken(pWorkingBrep);
			if (pResultBrep == null)
				return new GeomCommandExecutionResult(GeomOperationTypes.Error | GeomOperationTypes.ForceFullUpdate);
			VPGARealBrepObject pResultingPartBrep = ResultingPartBrep;
			VPGARealBrepObject pOrigBrepPart = OriginalBrepObject as VPGARealBrepObject;
			if (pResultingPartBrep == null || pOrigBrepPart == null)
			{
				IwAssert.Fails();
				return new GeomCommandExecutionResult(GeomOperationTypes.Error | GeomOperationTypes.ForceFullUpdate);
			}
			try
			{
				if (Thicken)
				{
					// A fresh copy is merged so pOriginalBrep itself is not absorbed into the
					// result.
					IwBrep pDupBrep = new IwBrep(pOriginalBrep);
					pResultBrep.MergeBrep(pDupBrep, IwMergeOperationType.CombineOnly, 0, true);
					// The tolerance is eight times the distance's magnitude, so a thickness of 1.0
					// or -1.0 gives 8.0.
					pResultBrep.ConnectLaminaEdges(Math.Abs(ThickenDistance.DistanceInUnits) * 8.0);
					pResultBrep.RemoveTopologicalEdgesAndVertices(false);
				}

				// Gives the result's topology new unique IDs before it is installed.
				pResultBrep.IDMappersGenerateUniqueIDs();
				// Hides the input so only the thickened result is displayed.
				OriginalBrepObject.IsNodeVisible = false;

				// Installs the new Brep, then validates it and invalidates all and mesh graphics
				// so the display is rebuilt.
				pResultingPartBrep.BrepExec.Brep = pResultBrep;
				pResultingPartBrep.IsNodeVisible = true;
				pResultingPartBrep.Validate(SolidsSharp.Core.ValidationTypes.None);
				pResultingPartBrep.Invalidate(ValidationTypes.AllGraphics | ValidationTypes.None);
				pResultingPartBrep.Invalidate(ValidationTypes.MeshGraphics);
			}
			catch
			{
				// Any exception during merging or installing becomes an error result.
				return new GeomCommandExecutionResult(GeomOperationTypes.Error | GeomOperationTypes.ForceFullUpdate);
			}
			return new GeomCommandExecutionResult(GeomOperationTypes.None |
				GeomOperationTypes.None |
				GeomOperationTypes.None |
				GeomOperationTypes.None);
		}
		#endregion
		public override string GetTypeName()
		{
			return @"Brep Thicken";
		}
	}
}

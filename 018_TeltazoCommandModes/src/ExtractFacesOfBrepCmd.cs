/*
 * Copies the selected faces of a Brep into a new Brep that becomes the command's result, leaving
 * the source unchanged. The constructor sets up a hidden result and a selection group for the
 * source. ExecuteInternal resolves the group's selection tags to faces on the original and copies
 * them out. UpdateCommandIfInvalid reruns execution only while geometry is invalid and refreshes
 * the result's mesh graphics.
 */
using System;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Brep;

namespace Teltazo.CommandModes
{
	[Serializable]
	[SolidsSharp.Core.Persistence.PersistedContract("psiw.commandmodes.extractfacesofbrepcmd", 1)]
	public class ExtractFacesOfBrepCmd : AbstractTopLevelBrepCommand
	{
		#region Command Parameters

		[Param(Title = "SelectionList0", Default = false, ControlFlags = ParameterControlTypes.NotInUserInterface)]
		[DialogDefaultable]
		[field: SolidsSharp.Core.Persistence.PersistedField(1)]
		public bool SelectionList0 { get; set; } = false;

		#endregion

		public static string GetToolTip()
		{
			return "Extract the selected faces of a Brep into a new Brep";
		}
		public static string GetCommandName()
		{
			return "Extract Faces";
		}
		public static string GetURI24Resource()
		{
			return @"avares://PowerSurfacingStudio/Resources/Brep/Extract_Faces_24.png";
		}
		public static string GetURI32Resource()
		{
			return @"avares://PowerSurfacingStudio/Resources/Brep/Extract_Faces_32.png";
		}
		public override Uri GetURI()
		{
			return new Uri(GetURI24Resource());
		}
		public override string GetTypeName()
		{
			return GetCommandName();
		}

		public override IwTArray<string> GetSelectionListNames()
		{
			return new IwTArray<string>() { "Faces To Extract" };
		}
		#region Constructors
		public ExtractFacesOfBrepCmd(PartHistoryContainer parent)
			: base(parent)
		{
		}
		public ExtractFacesOfBrepCmd(PartHistoryContainer parent, VPGARealBrepObject part)
			: this(parent, (AbsGeometricObject)part)
		{
		}
		public ExtractFacesOfBrepCmd(PartHistoryContainer parent, AbsGeometricObject part)
			: base(parent)
		{
			BrepOperandTools.InitializeResult(this, part, false);
			ResultingPartBrep.IsVisible = false;
			// Keeps a selection list the base may already hold and creates one only when it is
			// missing; unlike the delete command, the selection lists are not refreshed here.
			if (ExternalSelection == null)
				ExternalSelection = new ExternalSelectionsList();
			ExternalSelection.SelectionGroups.Add(BrepOperandTools.CreateSelectionGroup(part, true));
		}
		#endregion

		#region Execution Methods
		protected override GeomCommandExecutionResult ExecuteInternal()
		{
			AbsGeometricObject pOriginalBrepOperand = OriginalBrepOperand;
			IwBrep pOriginalBrep = OriginalBrepGeometry;
			if (pOriginalBrepOperand == null || pOriginalBrep == null)
			{
				return new GeomCommandExecutionResult(GeomOperationTypes.Error | GeomOperationTypes.ForceFullUpdate);
			}

			// Starts from an empty Brep given the source tolerance, so the copied faces share it.
			IwBrep pResultBrep = new IwBrep();
			pResultBrep.SetTolerance(pOriginalBrep.Tolerance, false);
			pResultBrep.IDMappersGenerateUsingExistingUniqueIDs();

			IwTArray<IwFace> arrFaces = new IwTArray<IwFace>();
			// Only groups for this operand's GUID count, and tags that match no face on the
			// original are skipped.
			foreach (IwSelectionGroup IWSELGROUP in ExternalSelection.SelectionGroups)
			{
				if (IWSELGROUP.TopLevelObjectUniqueGUID != pOriginalBrepOperand.UniqueGUID)
					continue;
				foreach (IwSelectionTag IWTAG in IWSELGROUP.SelectionTags)
				{
					IwFace pFace = pOriginalBrep.FindFaceMatchingSelectionTag(IWTAG);
					if (pFace != null)
						arrFaces.Add(pFace);
				}
			}
			pOriginalBrep.CopyFaces(arrFaces, pResultBrep, null);
			// Generates new unique IDs once the faces are in, replacing the mapping set up from
			// existing IDs before the copy.
			pResultBrep.IDMappersGenerateUniqueIDs();

			ResultingPartBrep.CopyBooleanAppearanceFrom(pOriginalBrepOperand);
			ResultingPartBrep.LocalTransformMatrix = pOriginalBrepOperand.LocalTransformMatrix;
			ResultingPartBrep.SetBrepPreservingMaterials(pResultBrep);
			return new GeomCommandExecutionResult(GeomOperationTypes.None |
				GeomOperationTypes.None |
				GeomOperationTypes.None |
				GeomOperationTypes.None);
		}

		/// <summary>
		/// Reruns execution only while geometry is invalid and updates are not disabled, then marks
		/// geometry valid even if BrepExec was null.
		/// </summary>
		public override void UpdateCommandIfInvalid()
		{
			if (IsValid(ValidationTypes.Geometry) == false)
			{
				if (DisableCommandUpdateMethod)
					return;
				if (ResultingPartBrep.BrepExec != null)
				{
					PublicExecuteInternal();
					ResultingPartBrep.Invalidate(ValidationTypes.MeshGraphics);
					ResultingPartBrep.Validate(ValidationTypes.None);
					ResultingPartBrep.Invalidate(ValidationTypes.MeshGraphics);
					ResultingPartBrep.IsValid(ValidationTypes.MeshGraphics);
					ResultingPartBrep.UpdateGraphicCache();
				}
				Validate(ValidationTypes.Geometry);
			}
		}
		#endregion

		/// <summary>
		/// Accepts three object types, each with a Face entry in the filter list, so picks on any
		/// of them are restricted to faces.
		/// </summary>
		public override IwTArray<Type> GetObjectTypesToImport(out IwTArray<IwSubObjectFilterType> subObjectFilterTypes)
		{
			IwTArray<Type> testTypes = new IwTArray<Type>();
			testTypes.Add(typeof(VPGARealBrepObject));
			testTypes.Add(typeof(VPGABrepObject));
			testTypes.Add(typeof(VPGAReferenceObject));
			subObjectFilterTypes = new IwTArray<IwSubObjectFilterType>();
			subObjectFilterTypes.Add(IwSubObjectFilterType.Face);
			subObjectFilterTypes.Add(IwSubObjectFilterType.Face);
			subObjectFilterTypes.Add(IwSubObjectFilterType.Face);
			return testTypes;
		}
	}
}

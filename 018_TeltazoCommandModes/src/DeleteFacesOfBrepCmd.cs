/*
 * Deletes the user-selected faces from a copy of a Brep and shows the rest as the command's
 * result, leaving the input Brep unchanged. Faces come from selection tags grouped under the
 * operand's GUID. ExecuteInternal resolves those tags on the original, maps the faces by UniqueId
 * onto a working copy and deletes them there. After each run it records the source face ID of
 * every face in the preview, which AddFacesToDelete uses to map faces picked on the preview back
 * to the original. Selection edits rebuild the group, invalidate geometry and re-execute through
 * RefreshSelectionPreview and UpdateCommandIfInvalid.
 */
using System;
using System.Collections.Generic;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Brep;

namespace Teltazo.CommandModes
{
	[Serializable]
	[SolidsSharp.Core.Persistence.PersistedContract("psiw.commandmodes.deletefacesofbrepcmd", 1)]
	public class DeleteFacesOfBrepCmd : AbstractTopLevelBrepCommand
	{
		#region Command Parameters

		[Param(Title = "SelectionList0", Default = false, ControlFlags = ParameterControlTypes.NotInUserInterface)]
		[DialogDefaultable]
		[field: SolidsSharp.Core.Persistence.PersistedField(1)]
		public bool SelectionList0 { get; set; } = false;

		#endregion

		/// <summary>
		/// Maps each face of the last preview Brep to the UniqueId it shares with the original;
		/// null until ExecuteInternal has run, and not serialized.
		/// </summary>
		[NonSerialized]
		Dictionary<IwFace, int> previewSourceFaceIds;

		public static string GetToolTip()
		{
			return "Delete the selected faces of a Brep";
		}
		public static string GetCommandName()
		{
			return "Delete Faces";
		}
		public static string GetURI24Resource()
		{
			return @"avares://PowerSurfacingStudio/Resources/Brep/DeleteFaceRed_24.png";
		}
		public static string GetURI32Resource()
		{
			return @"avares://PowerSurfacingStudio/Resources/Brep/DeleteFaceRed_32.png";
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
			return new IwTArray<string>() { "Faces To Delete" };
		}
		#region Constructors
		public DeleteFacesOfBrepCmd(PartHistoryContainer parent)
			: base(parent)
		{
		}
		/// <summary>
		/// The cast routes the call to the AbsGeometricObject overload rather than back to this
		/// one.
		/// </summary>
		public DeleteFacesOfBrepCmd(PartHistoryContainer parent, VPGARealBrepObject part)
			: this(parent, (AbsGeometricObject)part)
		{
		}
		public DeleteFacesOfBrepCmd(PartHistoryContainer parent, AbsGeometricObject part)
			: base(parent)
		{
			BrepOperandTools.InitializeResult(this, part, true);
			// The result starts hidden; RefreshSelectionPreview turns preview on later.
			ResultingPartBrep.IsVisible = false;
			ExternalSelection = new ExternalSelectionsList();
			ExternalSelection.SelectionGroups.Add(BrepOperandTools.CreateSelectionGroup(part, true));
			UpdateAllCommandSelectionLists();
		}
		#endregion

		#region Direct API Selection Methods
		/// <summary>
		/// Rebuilds the selection as the union of faces already selected and preview faces mapped
		/// back to the original; the HashSet drops duplicates, so a face selected both ways is
		/// stored once.
		/// </summary>
		public void AddFacesToDelete(IEnumerable<IwFace> previewFaces)
		{
			AbsGeometricObject pOriginalBrepOperand = OriginalBrepOperand;
			IwBrep pOriginalBrep = OriginalBrepGeometry;
			HashSet<IwFace> faceSet = new HashSet<IwFace>();

			foreach (IwSelectionGroup IWSELGROUP in ExternalSelection.SelectionGroups)
			{
				if (IWSELGROUP.TopLevelObjectUniqueGUID != pOriginalBrepOperand.UniqueGUID)
					continue;
				foreach (IwSelectionTag IWTAG in IWSELGROUP.SelectionTags)
				{
					IwFace pFace = pOriginalBrep.FindFaceMatchingSelectionTag(IWTAG);
					if (pFace != null)
						faceSet.Add(pFace);
				}
			}

			// A preview face is skipped when no execution has built the map yet or when the face
			// is not in it, such as one from an earlier preview.
			foreach (IwFace pPreviewFace in previewFaces)
			{
				if (previewSourceFaceIds == null)
					continue;
				if (previewSourceFaceIds.TryGetValue(pPreviewFace, out int sourceFaceId) == false)
					continue;
				IwFace pFace = pOriginalBrep.GetFaceFromID(sourceFaceId);
				if (pFace != null)
					faceSet.Add(pFace);
			}

			// Clears every group, including any for other objects, then adds a single group; if no
			// faces were found the selection stays empty.
			ExternalSelection.Clear();
			if (faceSet.Count > 0)
			{
				IwSelectionGroup pSelectionGroup = new IwSelectionGroup(pOriginalBrepOperand.UniqueGUID);
				IwTArray<IwFace> arrFaces = new IwTArray<IwFace>();
				foreach (IwFace pFace in faceSet)
					arrFaces.Add(pFace);
				pOriginalBrep.AddFacesToSelectionGroup(pSelectionGroup, arrFaces, null);
				ExternalSelection.SelectionGroups.Add(pSelectionGroup);
			}

			RefreshSelectionPreview();
		}

		/// <summary>
		/// Clears cursor highlights and hits and refreshes the lists, then invalidates geometry so
		/// UpdateCommandIfInvalid re-executes before the preview is shown and views repaint.
		/// </summary>
		public void RefreshSelectionPreview()
		{
			ResultingPartBrep.ClearSubObjectsUnderCursor(false, true);
			Global.ClearSelectionHits();
			Global.LastHitUnderMouse = null;
			UpdateAllCommandSelectionLists();
			Invalidate(ValidationTypes.Geometry);
			UpdateCommandIfInvalid();
			SetPreview(true);
			Global.RepaintAllViews();
		}
		#endregion

		#region Overridden Selection List Methods
		/// <summary>
		/// Each removal override calls base first, then refreshes so the preview matches the
		/// reduced selection.
		/// </summary>
		public override void SelectionRemove(int listIndex, int selectionIndex)
		{
			base.SelectionRemove(listIndex, selectionIndex);
			RefreshSelectionPreview();
		}

		public override void SelectionRemoveAll(int listIndex)
		{
			base.SelectionRemoveAll(listIndex);
			RefreshSelectionPreview();
		}

		public override void SelectionRemoveInvalid(int listIndex)
		{
			base.SelectionRemoveInvalid(listIndex);
			RefreshSelectionPreview();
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

			// The copy gets editing enabled and IDs set from existing unique IDs before the lookup
			// by UniqueId below.
			IwBrep pWorkingBrep = new IwBrep(pOriginalBrep);
			pWorkingBrep.EditingEnabled = true;
			pWorkingBrep.IDMappersGenerateUsingExistingUniqueIDs();
			IwTArray<IwFace> arrFaces = new IwTArray<IwFace>();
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
			// Replaces each original face with the working copy's face of the same UniqueId, so
			// deletion acts only on the copy; original face 42 becomes the copy's face 42.
			for (int i = 0; i < arrFaces.Size; ++i)
			{
				IwFace pFace = arrFaces[i];
				IwFace pWorkingFace = pWorkingBrep.GetFaceFromID(pFace.UniqueId);
				arrFaces[i] = pWorkingFace;
			}
			pWorkingBrep.DeleteFacesAndSurroundingWireEdgesVertices(arrFaces, false, true);
			// Rebuilt on every run, so the map always describes the current preview Brep.
			previewSourceFaceIds = new Dictionary<IwFace, int>();
			foreach (IwFace pFace in pWorkingBrep.GetFaces())
				previewSourceFaceIds.Add(pFace, pFace.UniqueId);

			// The result takes the operand's appearance and transform so it draws in the same
			// place.
			ResultingPartBrep.CopyBooleanAppearanceFrom(pOriginalBrepOperand);
			ResultingPartBrep.LocalTransformMatrix = pOriginalBrepOperand.LocalTransformMatrix;
			ResultingPartBrep.SetBrepPreservingMaterials(pWorkingBrep);
			return new GeomCommandExecutionResult(GeomOperationTypes.None |
				GeomOperationTypes.None |
				GeomOperationTypes.None |
				GeomOperationTypes.None);
		}

		/// <summary>
		/// Re-executes only when geometry is invalid and updates are not disabled. When disabled it
		/// returns without validating, so a later call tries again. Geometry is marked valid even
		/// when BrepExec is null and nothing ran.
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
		/// Accepts only VPGARealBrepObject inputs and restricts picks to faces.
		/// </summary>
		public override IwTArray<Type> GetObjectTypesToImport(out IwTArray<IwSubObjectFilterType> subObjectFilterTypes)
		{
			IwTArray<Type> testTypes = new IwTArray<Type>();
			testTypes.Add(typeof(VPGARealBrepObject));
			subObjectFilterTypes = new IwTArray<IwSubObjectFilterType>();
			subObjectFilterTypes.Add(IwSubObjectFilterType.Face);
			return testTypes;
		}
	}
}

/*
 * Defines a persisted Brep command that fillets or chamfers edges of an original Brep into a
 * separate result Brep. Fillet groups are kept in step with the external selection groups by
 * index, and each one is rebuilt into edge targets taken at curve midpoints. ExecuteInternal
 * copies the original Brep, rounds its edges using all groups, and installs the copy only when the
 * fillet call reports no error. StartEditing, CancelEditing and AcceptEditing form a snapshot
 * cycle over the groups. UpdateCommandIfInvalid recomputes on demand, updates downstream commands,
 * and is held off while a command mode sets DisableCommandUpdateMethod.
 */
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Fillet;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.CommandModes {
	[PersistedContract("psiw.commandmodes.brepfilletcmd", 1)]
	[Serializable]
	public partial class BrepFilletCmd : AbstractTopLevelBrepCommand {

		/// <summary>
		/// Persisted field numbers 1, 2 and 3 identify the groups, ActiveFilletGroup and the saved
		/// copies respectively.
		/// </summary>
		[PersistedField(1)]
		private IwTArray<CFilletGroup>? m_filletGroups = null;
		/// <summary>
		/// Deep copies made by StartEditing; CancelEditing moves them back into FilletGroups and
		/// AcceptEditing disposes them.
		/// </summary>
		[PersistedField(3)]
		private IwTArray<CFilletGroup>? m_savedFilletSets = null;

		public static string GetToolTip() {
			return "Fillet or chamfer the edges of a Brep";
		}
		public static string GetCommandName(){
			return  "Fillet";
		}

		public static string GetURI24Resource() {
			return "avares://PowerSurfacingStudio/Resources/Brep/Fillet_24.png";
		}

		public static string GetURI32Resource() {
			return "avares://PowerSurfacingStudio/Resources/Brep/Fillet_32.png";
		}

		public override Uri GetURI() {
			return new Uri(GetURI24Resource());
		}

		public override string GetTypeName(){
			return GetCommandName();
		}

		public IwTArray<CFilletGroup>? FilletGroups {
			get { return m_filletGroups; }
			set { m_filletGroups = value;}
		}
		[field: PersistedField(2)]
		public int ActiveFilletGroup {  get; set;}

		public BrepFilletCmd(PartHistoryContainer parent, VPGABrepObject originalObject) : this(parent, (AbsGeometricObject) originalObject) {}

		/// <summary>
		/// Group contents are disposed before the arrays are reset, so the groups are released
		/// rather than just dropped from the array.
		/// </summary>
		protected override void Dispose(bool disposing) {
			if( !IsDisposed )
			{
				if (disposing) {
					if (FilletGroups is not null) {
						FilletGroups.DisposeContents();
						FilletGroups.ReSet();
						FilletGroups = null;
					}
					if (m_savedFilletSets is not null) {
						m_savedFilletSets.DisposeContents();
						m_savedFilletSets.ReSet();
						m_savedFilletSets.Dispose();
					}
				}
				base.Dispose( disposing );
			}
		}

		/// <summary>
		/// The command node is always made visible, and exactly one of the original operand and the
		/// result is visible and selectable, depending on previewOn.
		/// </summary>
		public override void SetPreview(bool previewOn ){

			IsNodeVisible = true;

			if(previewOn) {
				ResultingPartBrep!.IsNodeVisible = true;
				ResultingPartBrep.IsNodeSelectable = true;
				OriginalBrepOperand!.IsNodeVisible = false;
				OriginalBrepOperand.IsNodeSelectable = false;
			}
			else {
				OriginalBrepOperand!.IsNodeVisible = true;
				OriginalBrepOperand.IsNodeSelectable = true;
				ResultingPartBrep!.IsNodeVisible = false;
				ResultingPartBrep.IsNodeSelectable = false;
			}
		}

		/// <summary>
		/// These three overrides only forward to the base implementation.
		/// </summary>
		public override void Invalidate( ValidationTypes flagsToInvalidate) {
			base.Invalidate( flagsToInvalidate);
		}

		public override void Validate( ValidationTypes flagsToValidate) {
			base.Validate( flagsToValidate);
		}

		public override bool IsValid( ValidationTypes flagsToTest) {
			return base.IsValid( flagsToTest);
		}

		public override void Evaluate() {
			UpdateCommandIfInvalid();
		}

		/// <summary>
		/// After an entry is removed, the fillet targets are rebuilt so they match the remaining
		/// selection.
		/// </summary>
		public override void SelectionRemove( int listIndex, int selectionIndex) {
			base.SelectionRemove( listIndex, selectionIndex);
			UpdateAllFilletSetsFromExternalSelection();
			Global.RepaintAllViews();
		}

		public override void UpdateCommandIfInvalid() {
			if (!IsValid(ValidationTypes.CommandUpdated)) {
				// Returning here leaves CommandUpdated invalid, so a later call once the flag is
				// cleared still recomputes.
				if (DisableCommandUpdateMethod) {
					return;
				}
				// Without a BrepExec on the result, the recompute is skipped but downstream
				// commands are still updated and the flag is still validated.
				if (ResultingPartBrep!.BrepExec is not null) {
					UpdateAllFilletSetsFromExternalSelection();
					PublicExecuteInternal();

					ResultingPartBrep.Invalidate(ValidationTypes.ResultRepresentation | ValidationTypes.ResultModified | ValidationTypes.ViewRepresentation | ValidationTypes.ColorUpdated);
					ResultingPartBrep.InvalidateForward(ValidationTypes.ResultRepresentation | ValidationTypes.ResultModified | ValidationTypes.ViewRepresentation | ValidationTypes.ColorUpdated);
					ResultingPartBrep.Validate(ValidationTypes.CommandUpdated);
					ResultingPartBrep.Invalidate(ValidationTypes.GeometricBounds);
					ResultingPartBrep.IsValid(ValidationTypes.GeometricBounds);
					
					ResultingPartBrep.UpdateGraphicCache();
				}
				foreach (GraphNode child in GetChildren()) {
					// Every output of each child is cast to CommandWithParameters and asked to
					// update in turn.
					foreach (GraphNode parent in child.GetOutputs()) {
						((CommandWithParameters)parent).UpdateCommandIfInvalid();
					}
				}
				Validate(ValidationTypes.CommandUpdated);
			}
		}

		/// <summary>
		/// Matches selection groups and fillet groups by position and rewrites each group's targets
		/// from the Brep elements picked in its selection group.
		/// </summary>
		public void UpdateAllFilletSetsFromExternalSelection() {
			ExternalSelectionsList? extSelections = ExternalSelection;
			if (extSelections == null) return;

			// With 3 selection groups and 2 fillet groups, indices 0 and 1 are synced and the
			// while loop below drops the third selection group; with 2 and 3, group 2's targets
			// are disposed and cleared by the next loop.
			int minSelGroups = Math.Min(extSelections.SelectionGroups.Size, FilletGroups!.Size);

			for (int i = 0; i < minSelGroups; i++)
			{
				IwSelectionGroup ss = extSelections.SelectionGroups[i];
				CFilletGroup fSetToSync = (CFilletGroup) FilletGroups[i];

				// Selection groups that refer to a different object leave the matching fillet
				// group unchanged.
				if (ss.TopLevelObjectUniqueGUID != OriginalBrepOperand!.UniqueGUID) continue;

				IwTArray<Tuple<IwFace, IwSelectionTag>>? faces = OriginalBrepGeometry!.GetFacesInSelectionGroup(ss);
				IwTArray<Tuple<IwEdge, IwSelectionTag>>? edges = OriginalBrepGeometry.GetEdgesInSelectionGroup(ss);
				// When only faces are picked, every edge of each face becomes a target; an edge
				// shared by two picked faces is added once per face.
				if (faces is not null && edges is null) {
					edges = new IwTArray<Tuple<IwEdge, IwSelectionTag>>();
					foreach (var t in faces) {
						foreach (IwEdge edge in t.Item1.GetEdges()){
							edges.Add(new Tuple<IwEdge, IwSelectionTag>(edge, null));
						}
					}
				}

				fSetToSync.Targets.Clear();
				// Each edge target is located at parameter 0.5 on the edge, with same orientation
				// and a law running from 0.0 to 1.0.
				if (edges is not null) {
					foreach (var it in edges){
						it.Item1.EvaluatePoint(0.5, out IwVector3d midPoint);
						CFilletTarget ft = new CFilletTarget();
						ft.m_objectType = FilletObjectType.EDGE;
						ft.m_edgeOrFaceID = it.Item1.UniqueId;
						ft.m_vertexID = 0;
						ft.m_selectionPoint = midPoint;
						ft.m_eEdgeOrientationInString = IwOrientationType.iwSAME;
						ft.m_startLaw = 0.0;
						ft.m_endLaw = 1.0;
						fSetToSync.Targets.Add(ft);
					}
				}
				else if (faces is not null) {
					foreach (var ft in faces) {
						CFilletTarget fft = new CFilletTarget();
						fft.m_objectType = FilletObjectType.FACE;
						fft.m_edgeOrFaceID = ft.Item1.UniqueId;
						fft.m_vertexID = 0;
						ft.Item1.Surface.EvaluatePoint(ft.Item1.UVDomain.Evaluate(0.5, 0.5), out IwVector3d midPoint);
						fft.m_selectionPoint = midPoint;
						fft.m_eEdgeOrientationInString = IwOrientationType.iwSAME;
						fft.m_startLaw = 0.0;
						fft.m_endLaw = 1.0;
						fSetToSync.Targets.Add(fft);
					}
				}
			}

			// Fillet groups past the number of selection groups are emptied but kept.
			for (int i = extSelections.SelectionGroups.Size; i < FilletGroups.Size; i++){
				CFilletGroup fSetToSync = (CFilletGroup)FilletGroups[i];
				foreach (CFilletTarget ftDel in fSetToSync.Targets) {
					ftDel.Dispose();
				}
				fSetToSync.Targets.Clear();
			}

			while (extSelections.SelectionGroups.Size > FilletGroups.Size){
				extSelections.SelectionGroups.LastElement.Dispose();
				extSelections.SelectionGroups.RemoveLast();
			}

			UpdateAllCommandSelectionLists();
		}

		public override void StartEditing() {
			// Copies are built with the CFilletGroup copy constructor, so later edits to
			// FilletGroups do not change them.
			m_savedFilletSets = new IwTArray<CFilletGroup>();
			foreach (CFilletGroup fset in FilletGroups!) {
				m_savedFilletSets.Add(new CFilletGroup(fset));
			}
			base.StartEditing();
		}

		public override void CancelEditing() {
			// Nothing happens for a command that is not being edited; otherwise the current groups
			// are disposed and replaced by the saved copies.
			if(AreEditingExistingCommand) {
				FilletGroups!.DisposeContents();
				FilletGroups.ReSet();
				FilletGroups.Append(m_savedFilletSets!);
				// The saved array is only reset, since its groups now belong to FilletGroups.
				m_savedFilletSets!.ReSet();
				base.CancelEditing();
			}
		}

		public override void AcceptEditing() {
			if (AreEditingExistingCommand) { 
				// Accepting discards the saved copies, which are no longer needed.
				m_savedFilletSets!.DisposeContents();
				m_savedFilletSets.ReSet();
				base.AcceptEditing();
			}
		}

		public override IwTArray<string> GetSelectionListNames() {
			return ["Selections"];
		}

		protected override GeomCommandExecutionResult ExecuteInternal()
		{
			IwAssert.Message("BrepFilletCommand = ExecuteInternal");
			
			VPGARealBrepObject? resultObject = ResultingPartBrep;
			AbsGeometricObject? inputObject = OriginalBrepOperand;

			if (resultObject is null || OriginalBrepGeometry is null) {
				return new GeomCommandExecutionResult(GeomOperationTypes.Failed);
			}

			UpdateAllFilletSetsFromExternalSelection();

			IwFilletErrorInfo errorInfo = new IwFilletErrorInfo();
			// Filleting a copy leaves OriginalBrepGeometry untouched; the copy starts out with the
			// existing unique IDs and gets fresh ones after rounding.
			var newBrep = new IwBrep(OriginalBrepGeometry);
			newBrep.EditingEnabled = true;
			newBrep.IDMappersGenerateUsingExistingUniqueIDs();
			try {
				if(FilletGroups!.Size > 0) {
					// The first group is tagged with this command's GUID before the fillet call.
					FilletGroups.FirstElement.TopLevelCommandGuid = UniqueGUID;
				}
				// The range 0 to FilletGroups.Size passes every group to the fillet call.
				IwFilletInterface.RoundBrepEdges(
					newBrep,
					false, false,
					FilletGroups!,
					0, FilletGroups!.Size,
					1, false, false,
					errorInfo
				);
				newBrep.IDMappersGenerateUniqueIDs();
				// Only an error code of 0 installs the copy, with the input's appearance and
				// transform, and hides the input; any other code disposes the copy and returns
				// Failed.
				if (errorInfo.m_errorCode == 0 ){
					resultObject.CopyBooleanAppearanceFrom(inputObject!);
					resultObject.LocalTransformMatrix = inputObject!.LocalTransformMatrix;
					resultObject.SetBrepPreservingMaterials(newBrep);
					inputObject.IsNodeVisible = false;
					return new GeomCommandExecutionResult(GeomOperationTypes.Modify);
				}
			}
			catch {
				// The copy is disposed before the exception propagates.
				newBrep.Dispose();
				throw;
			}
			newBrep.Dispose();
			return new GeomCommandExecutionResult(GeomOperationTypes.Failed);
		}
	}
}

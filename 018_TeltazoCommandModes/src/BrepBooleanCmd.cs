/*
 * Combines breps with volumetric boolean operations driven by a persisted list of groups: group 0
 * names the base operand, and each later group names tool bodies plus the operation that applies
 * them. ExecuteInternal takes a world-space copy of the base and merges each tool into it in group
 * order with IwMerge.ManifoldBoolean. It then writes the final brep into the output object and
 * hides the original operand. SetOutputObjectType must have created a brep output before execution
 * runs. StartEditing keeps a snapshot of the groups, which CancelEditing restores and
 * AcceptEditing drops.
 */
using Avalonia;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.VPGATopLevelObjects;
using System.Transactions;

namespace Teltazo.CommandModes
{
	[Serializable]
	[PersistedContract("psiw.commandmodes.brepbooleancmd", 1)]
	public partial class BrepBooleanCmd : AbstractTopLevelBrepCommand
	{
		static public string GetToolTip() { return "Perform Volumetric Boolean Operations to Combine Breps"; }
		static public string GetCommandName() { return "Boolean"; }

		static public string GetURI24Resource() { return "avares://PowerSurfacingStudio/Resources/Brep/Boolean2_24.png"; }
		static public string GetURI32Resource() { return "avares://PowerSurfacingStudio/Resources/Brep/Boolean2_32.png"; }

		public override Uri GetURI() { return new Uri(GetURI24Resource()); }
		public override string GetTypeName() { return GetCommandName(); }

		/// <summary>
		/// Not serialized, and null means no caching. When set, it maps operand ids to brep copies
		/// so repeated runs skip the world-space fetch. Breps are copied both when stored and when
		/// read, so the cache never shares a brep with a merge.
		/// </summary>
		[NonSerialized]
		public Dictionary<Guid, IwBrep>? BrepCache;

		#region Persisted Fields
		/// <summary>
		/// Group 0's first id is the base operand, and groups from index 1 on hold the tools.
		/// </summary>
		[field: PersistedField(1)]
		public CBooleanHistory BooleanHistory { get; set; }

		/// <summary>
		/// Filled by StartEditing and put back by CancelEditing when an existing command's edit is
		/// abandoned.
		/// </summary>
		[PersistedField(2)]
		private CBooleanHistory? m_savedBooleanHistory;
		#endregion

		#region Constructor/Destructor
		public BrepBooleanCmd(PartHistoryContainer parent) : base(parent) { }

		/// <summary>
		/// Group 0 holds the original object as the base and group 1 starts empty for the operators
		/// the user adds, so a new command already has the two groups Execute needs.
		/// </summary>
		public BrepBooleanCmd(PartHistoryContainer parent, AbsGeometricObject originalObject) : base(parent, originalObject as VPGABrepObject)
		{
			BooleanHistory = new CBooleanHistory();
			CBooleanGroup group = new CBooleanGroup();
			group.m_operatorsUniqueIDs.Add(originalObject.UniqueGUID);
			group.m_booleanOperation = IwBooleanOperationType.Union;
			group.m_booleanMode = BooleanModeType.Standard;
			BooleanHistory.Groups.Add(group);
			CBooleanGroup group2 = new CBooleanGroup();
			group2.m_booleanOperation = IwBooleanOperationType.Union;
			group2.m_booleanMode = BooleanModeType.Standard;
			BooleanHistory.Groups.Add(group2);
		}
		#endregion

		/**
		 * Returns the first geometry entity that has the uniqueID of the original operand.
		 * */
		public AbsGeometricObject? OriginalOperand
		{
			get
			{
				// The null-conditional check covers a history that Dispose has cleared, as well as
				// an empty group 0, so the getter returns null instead of throwing.
				if (!((BooleanHistory?.Groups.Size > 0) && (BooleanHistory.Groups[0].m_operatorsUniqueIDs.Size > 0))) return null;

				// Returns null when the base id is not among the current inputs.
				return GetInputGeometryObjects().FirstOrDefault(input => input.UniqueGUID == BooleanHistory.Groups[0].m_operatorsUniqueIDs[0]);
			}
		}

		#region api
		protected override void Dispose(bool disposing)
		{
			if (IsDisposed == false)
			{
				if (disposing)
				{
					BooleanHistory = null!;
					m_savedBooleanHistory = null;
				}

				base.Dispose(disposing);
			}
		}

		public override void StartEditing()
		{
			// Taken before base editing starts so CancelEditing has the pre-edit groups to
			// restore.
			m_savedBooleanHistory = new CBooleanHistory(BooleanHistory);
			base.StartEditing();
		}

		public override void CancelEditing()
		{
			// For a command that is not already being edited, nothing is restored and the base
			// cancel is not called from here.
			if (AreEditingExistingCommand == true)
			{
				BooleanHistory = m_savedBooleanHistory;
				m_savedBooleanHistory = null;

				base.CancelEditing();
			}
		}

		public override void AcceptEditing()
		{
			if (AreEditingExistingCommand == true)
			{
				m_savedBooleanHistory = null;

				base.AcceptEditing();
			}
		}

		public override void UpdateNode()
		{
			// While dynamic mode is active, the base node update is skipped.
			if (Global.DynamicModeActive == false)
			{
				base.UpdateNode();
			}
		}

		public override void Evaluate()
		{
			// Recomputes only when the geometry is invalid, then marks it valid, so later calls do
			// nothing until something invalidates it again.
			if (IsValid(ValidationTypes.Geometry) == false)
			{
				PublicExecuteInternal();
				Validate(ValidationTypes.Geometry);
			}
		}

		public void SetOutputObjectType(OperationGeometryType operationType)
		{
			var inputGeom = GetInputGeometryObjects();

			// Creates an output only when no brep result exists yet. The new output starts as a
			// copy of the first input's brep, or empty if that input is not a brep, and stays
			// hidden until ExecuteInternal shows it.
			if (ResultingGraphicObject is not VPGABrepObject)
			{
				ResultingGraphicObject?.Dispose();

				IwBrep brep = new IwBrep();

				if (inputGeom[0] is VPGABrepObject)
				{
					brep.Dispose();
					brep = new IwBrep((inputGeom[0] as VPGABrepObject)!.Brep);
				}

				VPGABrepObject brepObj = new VPGABrepObject(Global.OpenContext.GraphicObjContainer, brep);
				brepObj.IsNodeVisible = false;
				AddOutput(brepObj);

				// Attributes from the first input are copied after the object is registered as an
				// output.
				GetInputGeometryObjects()[0].CopyAttributesTo(brepObj);
			}
		}

		protected override GeomCommandExecutionResult ExecuteInternal()
		{
			// Both the base group and at least one tool group must exist, though the tool group
			// may be empty. Group 0 must hold an id, because it is indexed without a check.
			if (BooleanHistory.Groups.Size < 2) return new GeomCommandExecutionResult(GeomOperationTypes.None | GeomOperationTypes.Error);

			CBooleanGroup firstGroup = BooleanHistory.Groups[0];
			IIdentifiableContainer? workingOperand = null;

			if (BrepCache != null && BrepCache.ContainsKey(firstGroup.m_operatorsUniqueIDs[0]))
			{
				workingOperand = new IwBrep(BrepCache[firstGroup.m_operatorsUniqueIDs[0]]);
			}
			else
			{

				workingOperand = GlobalLibrary.GlobalCallback.GetWorldSpaceGeometryCopyFromUniqueID(firstGroup.m_operatorsUniqueIDs[0]);

				if (BrepCache != null && workingOperand is IwBrep)
				{
					BrepCache.Add(firstGroup.m_operatorsUniqueIDs[0], new IwBrep(workingOperand as IwBrep));
				}
			}

			if (workingOperand == null) return new GeomCommandExecutionResult(GeomOperationTypes.None | GeomOperationTypes.Error);

			// If the fetched base is not an IwBrep, the as-cast yields null here.
			IwBrep workingBrep = (workingOperand as IwBrep)!;

			// Tools are applied one at a time to the running result. With groups [base], [A, B:
			// op1] and [C: op2], the result is ((base op1 A) op1 B) op2 C, so the order of groups
			// and ids matters.
			for (int groupIndex = 1; groupIndex < BooleanHistory.Groups.Size; groupIndex++)
			{
				var group = BooleanHistory.Groups[groupIndex];

				for (int opIndex = 0; opIndex < group.m_operatorsUniqueIDs.Size; opIndex++)
				{
					IwBrep? toolBody = null;

					if (BrepCache != null && BrepCache.ContainsKey(group.m_operatorsUniqueIDs[opIndex]))
					{
						toolBody = new IwBrep(BrepCache[group.m_operatorsUniqueIDs[opIndex]]);
					}
					else
					{
						toolBody = GlobalLibrary.GlobalCallback.GetWorldSpaceGeometryCopyFromUniqueID(group.m_operatorsUniqueIDs[opIndex]);

						// A single tool that cannot be fetched aborts the whole command with an
						// error result.
						if (toolBody == null) return new GeomCommandExecutionResult(GeomOperationTypes.None | GeomOperationTypes.Error);

						if (BrepCache != null && workingOperand is IwBrep)
						{
							BrepCache.Add(group.m_operatorsUniqueIDs[opIndex], new IwBrep(toolBody));
						}
					}

					// Faces, edges and vertices of the tool get MaterialID 0 before the merge, so
					// result topology taken from a tool does not carry the tool's own material
					// ids.
					foreach (var face in toolBody.GetFaces())
					{
						face.MaterialID = 0;
					}

					foreach (var edge in toolBody.GetEdges())
					{
						edge.MaterialID = 0;
					}

					foreach (var vertex in toolBody.GetVertices())
					{
						vertex.MaterialID = 0;
					}

					// The chord tolerance follows the current working brep, so it can change after
					// each merge. The angle tolerance is fixed at 10 degrees.
					double chordTol = workingBrep.Tolerance;
					double angleTol = IwMath.DegreesToRadians(10);

					IwMerge merge = new IwMerge(workingBrep, toolBody, chordTol, angleTol);

					// The out parameter replaces workingBrep with the merged body, which becomes
					// the input for the next tool.
					merge.ManifoldBoolean(group.m_booleanOperation, out workingBrep);

					HiPerfTimer t = new HiPerfTimer();
					t.Start();

					// The merge is disposed on a background task, so the timer only measures the
					// time taken to queue it.
					Task.Run(() =>
					{
						merge.Dispose();
					});

					t.ShowAndReStart("Dispose Time in foreground");
				}
			}

			VPGABrepObject? resultObj = ResultingGraphicObject as VPGABrepObject;

			// This asserts when SetOutputObjectType has not created a brep output.
			if (resultObj == null)
				IwAssert.Fails();

			workingBrep.IDMappersGenerateUniqueIDs();
			resultObj!.CopyBooleanAppearanceFrom(OriginalOperand);
			resultObj.SetBrepPreservingMaterials(workingBrep);
			// All operands were fetched as world-space copies, so the result gets an identity
			// transform.
			resultObj.SetWorldTransformMatrix(AssemblyTransforms.Identity);
			resultObj.Invalidate((ValidationTypes)1310227);

			// The result replaces the original visually: the base operand is hidden and the output
			// is shown.
			if (OriginalOperand != null)
			{
				OriginalOperand.IsNodeVisible = false;
			}

			if (ResultingGraphicObject != null)
			{
				ResultingGraphicObject.IsNodeVisible = true;
			}

			return new GeomCommandExecutionResult(GeomOperationTypes.None | GeomOperationTypes.Error);
		}
		#endregion
	}
}

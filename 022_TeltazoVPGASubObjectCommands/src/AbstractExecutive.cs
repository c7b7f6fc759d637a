/*
 * Holds the editing state shared by the executives that edit sub-objects of a scene node: the
 * current topology selection, saved selection sets, symmetry and soft-selection settings,
 * reference and constraint geometry, and an undo stack of commands. Selection changes go through
 * CurrentSelection, which queues the affected ids in IdsToUpdate and then raises the selection
 * events. Commands enter through SendAndExecute, which pushes each one onto CommandStack before
 * running it. Undo and Redo then walk that stack to reverse or rerun commands. These command paths
 * report geometry changes through MeshModified, and subclasses supply the top-level object and the
 * id container that selections refer to.
 */
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;
using Teltazo.VPGAGraphManager;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Teltazo.VPGASubObjectCommands
{
	[Serializable]
	public abstract class AbstractExecutive : IwObjectInWorld
	{
		/// <summary>
		/// Set to true on every selection change and shared by all executives; no code here sets it
		/// back to false.
		/// </summary>
		public static bool IconsNeedUpdate;

		[NonSerialized]
		protected CommandStack m_temporaryComandStack;

		/// <summary>
		/// The live selection; replace it through CurrentSelection so that ids get queued for
		/// redraw and the events fire.
		/// </summary>
		private AbstractTopologySelection m_currentSelection;
		/// <summary>
		/// Named selections kept beside the live one; SelectionSets creates the list on first use
		/// and ClearSelectionSets disposes each entry.
		/// </summary>
		private IwTArray<AbstractTopologySelection> m_selectionSets;

		/// <summary>
		/// Ids whose display needs refreshing. It is not serialized, so it is null after loading
		/// and IdsToUpdate recreates it on first use.
		/// </summary>
		[NonSerialized]
		private HashSet<int> m_idsToUpdate;

		protected SnappingTypes m_referenceGeometrySnapType;
		protected bool m_isConstrainedToReferenceGeometry;
		protected IwSoftSelect m_softSel;
		protected IwMeshSoftSelect m_meshSoftSel;

		/// <summary>
		/// Not serialized, so events are never suspended right after loading.
		/// </summary>
		[NonSerialized]
		private bool m_eventsSuspended;

		public abstract IwAObject GetTopLevelObject();

		public abstract IIdentifiableContainer IdObjectContainer
		{
			get;
		}

		public CommandStack CommandStack
		{
			get;
			set;
		}

		public HashSet<int> IdsToUpdate
		{
			get
			{
				if (m_idsToUpdate == null)
					m_idsToUpdate = new HashSet<int>();
				return m_idsToUpdate;
			}
			set
			{
				m_idsToUpdate = value;
			}
		}

		public override void Invalidate(ValidationTypes flagsToInvalidate)
		{
			base.Invalidate(flagsToInvalidate);
		}

		/// <summary>
		/// Adds each id with a null second argument and queues it for redraw. The selection setter
		/// is bypassed, so no selection events are raised. CurrentSelection must be non-null.
		/// </summary>
		public void AddToSelection(IwTArray<int> idsToAdd)
		{
			foreach (int id in idsToAdd)
			{
				CurrentSelection.Add(id, null);
				IdsToUpdate.Add(id);
			}
		}

		/// <summary>
		/// Every listed id is queued for redraw, whatever Remove does with it; like AddToSelection,
		/// this raises no selection events.
		/// </summary>
		public void RemoveFromSelection(IwTArray<int> idsToRemove)
		{
			foreach (int id in idsToRemove)
			{
				CurrentSelection.Remove(id);
				IdsToUpdate.Add(id);
			}
		}

		/// <summary>
		/// Queues the ids of both the outgoing and the incoming selection, so ids that leave and
		/// ids that join are both redrawn; an id found in both is stored once by the set.
		/// </summary>
		private void InvalidateSelection(AbstractTopologySelection oldSelection, AbstractTopologySelection newSelection)
		{
			if (oldSelection != null)
			{
				foreach (int id in oldSelection.GetSelectedIds())
					IdsToUpdate.Add(id);
			}
			if (newSelection != null)
			{
				foreach (int id in newSelection.GetSelectedIds())
					IdsToUpdate.Add(id);
			}
		}

		public AbstractTopologySelection CurrentSelection
		{
			get
			{
				return m_currentSelection;
			}
			set
			{
				// Returns early only when the old and new values are both null; assigning the same
				// non-null selection again still queues its ids and raises the change events.
				if (m_currentSelection == value && m_currentSelection == null)
					return;

				InvalidateSelection(m_currentSelection, value);
				m_currentSelection = value;
				OnSelectionChanged();
			}
		}

		public int GetSelectionCount()
		{
			if (CurrentSelection == null)
				return 0;

			return CurrentSelection.GetSelectionCount();
		}

		public IwTArray<AbstractTopologySelection> SelectionSets
		{
			get
			{
				if (m_selectionSets == null)
					m_selectionSets = new IwTArray<AbstractTopologySelection>();
				return m_selectionSets;
			}
			set
			{
				m_selectionSets = value;
			}
		}

		public void ClearSelectionSets()
		{
			// Checks the field rather than the property so that a list is not created just to be
			// cleared; each set is disposed before the list is reset.
			if (m_selectionSets == null)
				return;

			foreach (AbstractTopologySelection selectionSet in SelectionSets)
				selectionSet.Dispose();

			SelectionSets.ReSet();
		}

		public AbstractExecutive(Node owner) : base(owner)
		{
		}

		public bool SoftSelectionEnabled { get; set; }

		public float SoftSelectionRings { get; set; }

		public IwAxis2Placement ConstructionPlane { get; set; }

		public IwAxis2Placement SymmetryPlane { get; set; }

		public IwSymmetryType SymmetryType { get; set; }

		public bool SymmetryForAllBodies { get; set; }

		public bool UsingSymmetry
		{
			get
			{
				// Any symmetry type other than the enum's zero value counts as active.
				return SymmetryType != default(IwSymmetryType);
			}
		}

		public bool BothSidesOfSymmetryAreVisible { get; set; }

		public double SymmetryRotationalAngle { get; set; }

		public double NumberSymmetryRotations { get; set; }

		public Dictionary<int, int> RotationalVertexRelations { get; set; }

		public SymmetryDescription GetSymmetryDescription()
		{
			// The int cast truncates the rotation count, so 3.9 becomes 3.
			return new SymmetryDescription
			{
				SymmetryPlane = SymmetryPlane,
				SymmetryType = SymmetryType,
				SymmetryForAllBodies = SymmetryForAllBodies,
				AllPartsOfSymmetryAreVisible = BothSidesOfSymmetryAreVisible,
				SymmetryRotationalAngle = SymmetryRotationalAngle,
				NumberSymmetryRotations = (int)NumberSymmetryRotations,
				RotationalVertexRelations = RotationalVertexRelations
			};
		}

		public bool HasAnySelection
		{
			get
			{
				return CurrentSelection != null && CurrentSelection.GetSelectionCount() > 0;
			}
		}

		public IwUniqueIdMapper<AbstractSubObjectCommand> CommandIDMapper { get; set; }

		public IwTArray<IwSurface> ConstructionSurfaces { get; private set; }

		public IwTArray<IwCurve> ConstructionCurves { get; private set; }

		public IwReferenceGeometryContainer ReferenceGeometry { get; set; }

		public SnappingTypes ReferenceGeometrySnapType
		{
			get
			{
				return m_referenceGeometrySnapType;
			}
			set
			{
				m_referenceGeometrySnapType = value;
			}
		}

		public bool IsConstrainedToReferenceGeometry
		{
			get
			{
				return m_isConstrainedToReferenceGeometry;
			}
			set
			{
				m_isConstrainedToReferenceGeometry = value;
			}
		}

		public IwBrep ConstraintBrep { get; private set; }

		public void SetConstraintBrep(IwBrep newConstraintBrep)
		{
			ConstraintBrep = newConstraintBrep;
		}

		public void PrepareConstraints()
		{
			BrepConstraintAttribute.PrepareBrepConstraints(GetTopLevelObject(), ConstraintBrep, false);
		}

		/// <summary>
		/// Collects the BrepConstraintAttribute entries attached to the top-level object and, as a
		/// side effect, points each one at the current ConstraintBrep. It needs a non-null
		/// top-level object.
		/// </summary>
		public IwTArray<BrepConstraintAttribute> GetAllBrepConstraints()
		{
			IwAObject topLevelObject = GetTopLevelObject();
			IwTArray<BrepConstraintAttribute> constraints = new IwTArray<BrepConstraintAttribute>();
			IwTArray<IwAttribute> attributes = new IwTArray<IwAttribute>();
			topLevelObject.GetAttributes(attributes);

			foreach (IwAttribute attribute in attributes)
			{
				BrepConstraintAttribute constraint = attribute as BrepConstraintAttribute;
				if (constraint != null)
				{
					constraint.ConstraintTarget = ConstraintBrep;
					constraints.Add(constraint);
				}
			}

			return constraints;
		}

		/// <summary>
		/// Disposes the old stack and starts an empty one bound to this executive, which discards
		/// all undo and redo history; CommandStack must already be set.
		/// </summary>
		public void ClearCommandStack()
		{
			this.CommandStack.Dispose();
			this.CommandStack = new CommandStack(this);
		}

		/// <summary>
		/// Duplicates are found by reference among the attributes already on the top-level object;
		/// a repeat raises an assertion message and is not added a second time.
		/// </summary>
		public void AddConstraint(BrepConstraintAttribute constraint)
		{
			IwAObject topLevelObject = GetTopLevelObject();
			IwTArray<IwAttribute> attributes = new IwTArray<IwAttribute>();
			topLevelObject.GetAttributes(attributes);

			foreach (IwAttribute attribute in attributes)
			{
				if (constraint == attribute)
				{
					IwAssert.Message("Constraint Already in List");
					return;
				}
			}

			topLevelObject.AddAttribute(constraint);
		}

		public IwSoftSelect SoftSel
		{
			get
			{
				return m_softSel;
			}
			set
			{
				m_softSel = value;
			}
		}

		public IwMeshSoftSelect MeshSoftSel
		{
			get
			{
				return m_meshSoftSel;
			}
			set
			{
				m_meshSoftSel = value;
			}
		}

		public IwCamera ActiveViewportCamera { get; set; }

		/// <summary>
		/// Runs before the stored fields are read, so these two defaults remain only when the
		/// stream holds no values for them.
		/// </summary>
		[OnDeserializing]
		private void OnDeserializingInit(StreamingContext sc)
		{
			IsConstrainedToReferenceGeometry = false;
			ReferenceGeometrySnapType = SnappingTypes.ClosestPointSnap;
		}

		/// <summary>
		/// Releases the selection, the command id mapper, the construction curves and surfaces, the
		/// reference geometry and the constraint brep, clearing each reference; the base cleanup
		/// runs last.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (!this.disposed)
			{
				if (disposing)
				{
					if (m_currentSelection != null)
					{
						m_currentSelection.Dispose();
						m_currentSelection = null;
					}
					if (CommandIDMapper != null)
					{
						CommandIDMapper.Dispose();
						CommandIDMapper = null;
					}
					if (ConstructionCurves != null)
					{
						ConstructionCurves.DisposeContents();
						ConstructionCurves.Dispose();
						ConstructionCurves = null;
					}
					if (ConstructionSurfaces != null)
					{
						ConstructionSurfaces.DisposeContents();
						ConstructionSurfaces.Dispose();
						ConstructionSurfaces = null;
					}
					if (ReferenceGeometry != null)
					{
						ReferenceGeometry.Dispose();
						ReferenceGeometry = null;
					}
					if (ConstraintBrep != null)
					{
						ConstraintBrep.Dispose();
						ConstraintBrep = null;
					}
				}
				base.Dispose(disposing);
			}
		}

		internal void RebuildAndThrow()
		{
		}

		/// <summary>
		/// Records the active camera and display state on the command, pushes it onto the stack and
		/// then executes it. Because the push comes first, a command that returns Error is still on
		/// the stack. On Error it calls RebuildAndThrow and returns without raising MeshModified;
		/// otherwise the result goes to OnMeshModified.
		/// </summary>
		internal GeomOperationTypes SendAndExecute(AbstractSubObjectCommand cmd)
		{
			cmd.CameraDuringCommandExecution = GlobalLibrary.GlobalCallback.GetCopyOfActiveViewportCamera();
			cmd.DisplayStateDuringCommand = GlobalLibrary.GlobalCallback.GetDisplayStateOfActiveObject();
			this.CommandStack.PushCommand(cmd);

			GeomOperationTypes result = cmd.Execute();
			if (result == GeomOperationTypes.Error)
			{
				RebuildAndThrow();
				return result;
			}

			OnMeshModified(result);
			return result;
		}

		public virtual void LoadInitialStateForRebuild(out bool successful)
		{
			successful = false;
		}

		public virtual void SaveInitialStateForRebuild(out bool successful)
		{
			successful = false;
		}

		/// <summary>
		/// MoveOneBack yields the command to reverse, or null when there is nothing to undo, and
		/// then nothing happens. Unlike SendAndExecute, the result reaches OnMeshModified even
		/// after an Error.
		/// </summary>
		public void Undo(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
		{
			AbstractSubObjectCommand command = this.CommandStack.MoveOneBack(change);
			if (command != null)
			{
				GeomOperationTypes result = command.Undo(change);
				if (result == GeomOperationTypes.Error)
					RebuildAndThrow();

				OnMeshModified(result);
			}
		}

		public virtual bool IsValidExecuteResult(out AbstractTopologySelection selectionForProblem)
		{
			selectionForProblem = null;
			return true;
		}

		/// <summary>
		/// Redo calls the command's Execute again; there is no separate redo step.
		/// </summary>
		public void Redo(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveForward)
		{
			AbstractSubObjectCommand command = this.CommandStack.MoveOneForward(change);
			if (command != null)
			{
				GeomOperationTypes result = command.Execute();
				if (result == GeomOperationTypes.Error)
					RebuildAndThrow();

				OnMeshModified(result);
			}
		}

		/// <summary>
		/// The field-targeted NonSerialized attribute keeps subscribers out of the saved data.
		/// </summary>
		[field: NonSerialized]
		public event Action SelectionChanged;

		/// <summary>
		/// Raised for selection changes on any executive; because it is static, handlers stay
		/// attached until they are removed.
		/// </summary>
		public static event Action StaticSelectionChanged;

		public bool EventsSuspended
		{
			get
			{
				return m_eventsSuspended;
			}
			set
			{
				m_eventsSuspended = value;
			}
		}

		[field: NonSerialized]
		public event Action<GeomOperationTypes> MeshModified;

		/// <summary>
		/// Moves keyboard focus to the ribbon, then raises the instance event and the static event
		/// unless events are suspended; IconsNeedUpdate is set even while they are suspended.
		/// </summary>
		protected virtual void OnSelectionChanged()
		{
			GlobalFramework.UICallback.FocusKeyboardOnRibbonWindow();

			if (SelectionChanged != null && !EventsSuspended)
				SelectionChanged();

			if (StaticSelectionChanged != null && !EventsSuspended)
				StaticSelectionChanged();

			IconsNeedUpdate = true;
		}

		/// <summary>
		/// A zero operation type means nothing changed, so no event is raised.
		/// </summary>
		public void OnMeshModified(GeomOperationTypes operationTypes)
		{
			if (MeshModified != null && operationTypes != 0)
				MeshModified(operationTypes);
		}

		public virtual IwSurface CreateReferenceSurfaceFromSelection(int numberRings)
		{
			IwAssert.Message("Not Implemented");
			return null;
		}

		/// <summary>
		/// For poly selections, a new IwSoftSelect replaces the old one whenever soft selection is
		/// enabled, while mesh selections reuse an existing IwMeshSoftSelect. In both cases the
		/// expansion factor is updated, weights are computed only when soft selection is enabled,
		/// and a SelectionCmd is sent so the change goes through the command path. Any other
		/// selection type is left unchanged.
		/// </summary>
		public void SetSoftSelectionOnCurrentSelection(bool softSelectionEnabled, float softSelectionRings)
		{
			if (CurrentSelection == null)
				return;

			AbstractPolySelection polySelection = CurrentSelection as AbstractPolySelection;
			if (polySelection != null)
			{
				polySelection.SoftSelectionEnabled = softSelectionEnabled;
				polySelection.SoftSelectionRings = softSelectionRings;

				if (softSelectionEnabled || SoftSel == null)
					SoftSel = new IwSoftSelect();

				SoftSel.ExpansionFactor = softSelectionRings;

				if (softSelectionEnabled)
					CurrentSelection.ComputeVertexWeights(SoftSel);

				SelectionCmd polySelectionCmd = new SelectionCmd(this, CurrentSelection);
				polySelectionCmd.Send();
				return;
			}

			AbstractMeshSelection meshSelection = CurrentSelection as AbstractMeshSelection;
			if (meshSelection != null)
			{
				meshSelection.SoftSelectionEnabled = softSelectionEnabled;
				meshSelection.SoftSelectionRings = softSelectionRings;

				if (MeshSoftSel == null)
					MeshSoftSel = new IwMeshSoftSelect();

				MeshSoftSel.ExpansionFactor = softSelectionRings;

				if (softSelectionEnabled)
					CurrentSelection.ComputeVertexWeights(MeshSoftSel);

				SelectionCmd meshSelectionCmd = new SelectionCmd(this, CurrentSelection);
				meshSelectionCmd.Send();
			}
		}

		public void ClearSoftSelection()
		{
			if (CurrentSelection != null)
				CurrentSelection.ClearVertexWeights();
		}

		public virtual void ClearSelection()
		{
			if (CurrentSelection != null)
				CurrentSelection.Clear();
		}
	}
}

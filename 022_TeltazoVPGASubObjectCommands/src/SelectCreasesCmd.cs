using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;

using Teltazo.VPGASubObjectCommands.Resources;

using Teltazo.VPGAGraphManager;
using System;

namespace Teltazo.VPGASubObjectCommands {


	/// <summary>
	/// Select the edges of a group of faces based on its creases
	/// </summary>
	[Serializable]
	public class SelectCreasesCmd : InteractiveCommand {

		#region Members

		#endregion

		#region Properties

		/// <summary>
		/// The minimum number of edges to consider a crease
		/// </summary>
		[Param(Title = "MinEdgesInCrease", Default = 3, Min = 1, Inc = 1)]
		[DialogDefaultable()]
		public int MinEdgesInCrease {
			get { return GetValue<int>("MinEdgesInCrease"); }
			set { SetValue("MinEdgesInCrease", value); }
		}


		/// <summary>
		/// The minimum angle in order to consider an edge a crease
		/// </summary>
		[AngleParam(AngleUnits.Degrees, Title = "CreaseAngle", Default = 30.0, Min = -360.0, Max = 360.0, Inc = 5.0)]
		[DialogDefaultable()]
		public Angle CreaseAngle {
			get { return GetValue<Angle>("CreaseAngle"); }
			set { SetValue("CreaseAngle", value); }
		}


		#endregion

		#region Constructor

		/// <summary>
		/// Constructor
		/// </summary>
		public SelectCreasesCmd(SubDExecutive executive)
			: base(executive) {
		}

		#endregion

		#region Methods

		/// <summary>
		/// Executes the primary portion of the command.
		/// </summary>
		protected override GeomCommandExecutionResult ExecuteInternal() {
			IwPolyBrep bsurface = SubDExec.ControlMesh;

			// Both an edge and its radial are recorded so each manifold edge pair is tested and
			// collected only once.
			var edgeSet = new System.Collections.Generic.HashSet<IwPolyEdge>();
			var edges = new IwTArray<IwPolyEdge>();

			foreach (IwPolyEdge edge in bsurface.GetPolyEdges()) {
				if (edge.IsManifold() && !edgeSet.Contains(edge)) {
					// Strictly greater, so an edge exactly at the crease angle is not counted.
					if (edge.GetRadialAngleInDegrees() > CreaseAngle.InDegrees()) {
						edgeSet.Add(edge);
						edgeSet.Add(edge.Radial);
						edges.Add(edge);
					}
				}
			}


			//host the "crease" groups
			var edgeGroups = new IwTGroups<IwPolyEdge>();
			//group the edges into "crease" groups
			IwPolyModelerFunctions.GroupEdgesIfConnected(edges, edgeGroups);


			var newIds = new IwTArray<int>();
			var objectsInGroup = new IwTArray<IwPolyEdge>();
			for (int i = 0; i < edgeGroups.Size; i++) {
				edgeGroups.GetObjectsInGroup(i, objectsInGroup);
				// Groups shorter than MinEdgesInCrease are dropped, e.g. with the default 3 a
				// crease of two edges is not selected.
				if (objectsInGroup.Size >= MinEdgesInCrease) {
					foreach (IwPolyEdge edge in objectsInGroup) {
						newIds.Add(edge.UniqueId);
					}
				}
			}

			// When nothing qualifies the current selection is left unchanged, though a selection
			// change is still reported.
			if (newIds.Size > 0) {
				var newselection = new PolyEdgeSelection(SubDExec, 0);
				// The array is trimmed to its exact size because its raw data array is handed over
				// whole.
				newIds.SetSizeExact(newIds.Size);
				newselection.AddIDArray(newIds.DataArray);
				SubDExec.CurrentSelection = newselection;
			}


			return new GeomCommandExecutionResult(GeomOperationTypes.SelectionChange);
		}


		/// <summary>
		/// Undoes the command.
		/// </summary>
		protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack) {
			//To remain consistent with AbstractSelectionCommand, do not use
			//OnUndoChange() here.  Instead use the same underlying code.
			AbsExec.EventsSuspended = true;
			AbstractTopologySelection newSelection = AbsExec.CommandStack.FindPreviousSelection(change);
			AbsExec.CurrentSelection = newSelection;
			if (AbsExec.CurrentSelection != null) {
				AbsExec.SoftSelectionRings = AbsExec.CurrentSelection.SoftSelectionRings;
				AbsExec.SoftSelectionEnabled = AbsExec.CurrentSelection.SoftSelectionEnabled;
				if (AbsExec.CurrentSelection.SoftSelectionEnabled == true) {
					if (AbsExec.SoftSel == null)
						AbsExec.SoftSel = new IwSoftSelect();
					AbsExec.SoftSel.ExpansionFactor = AbsExec.CurrentSelection.SoftSelectionRings;
					// Vertex weights are recomputed because the soft selection ring count may
					// differ from the one in use before undo.
					AbsExec.CurrentSelection.ComputeVertexWeights(AbsExec.SoftSel);
				}
			}

			AbsExec.EventsSuspended = false;
			return GeomOperationTypes.SelectionChange;
		}


		/// <summary>
		/// Copy
		/// </summary>
		/// <returns></returns>
		public override AbstractSubObjectCommand Copy() {
			SelectCreasesCmd copy = new SelectCreasesCmd(SubDExec);
			copy.MinEdgesInCrease = MinEdgesInCrease;
			copy.CreaseAngle = CreaseAngle;
			return copy;
		}

		/// <summary>
		/// Name
		/// </summary>
		/// <returns></returns>
		public override string GetName() {
			return Resources.Strings.CommandLabels.SelectCreases;
		}
		#endregion
	}
}

/*
 * Thickens the selected faces of the control mesh, or every face when no faces are selected, as an
 * undoable interactive command. ExecuteInternal groups the faces into edge-connected groups and
 * describes how vertices should move. IwPolyModelerFunctions computes a move vector per edge, and
 * the groups and vectors go to an IwThickenPMO that changes the mesh. Afterwards a level-of-detail
 * or reference-mesh tweaker adjusts to the copied faces, new vertices are snapped to the reference
 * or symmetry plane, and normals are refreshed. UndoInternal reverses the thicken and then the
 * tweak-table edits recorded by SetupTweakUndo.
 */
using System;
using System.Collections.Generic;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands.Resources.Strings;
using DisplayStrings = Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels;

namespace Teltazo.VPGASubObjectCommands
{
	[System.Serializable]
	public class FaceThickenCmd : InteractiveCommand
	{
		/// <summary>
		/// Edge-connected face groups from the latest execution. They feed IwThickenPMO and are
		/// disposed with the command.
		/// </summary>
		[NonSerialized] protected IwTGroups<IwPolyFace> m_faceGroups;
		/// <summary>
		/// Replaced by each execution and used by UndoInternal, so undo requires an earlier
		/// execution.
		/// </summary>
		protected IwThickenPMO m_thicken;
		protected IwMoveVerticesPMO m_moveVerticesCMD;


		[DistanceParam(as_units_type: DistanceUnits.StaticDistanceUnits, Title = "Thicken Distance", Default = 5.0, Inc = 1.0)]
		[DialogDefaultable]
		public Distance ThickenDistance
		{
			get { return GetValue<Distance>("ThickenDistance"); }
			set { SetValue("ThickenDistance", value); }
		}


		[Param(Title = "Magnitude Type", Default = IwMagnitudeType.Default)]
		public IwMagnitudeType MagnitudeType
		{
			get { return GetValue<IwMagnitudeType>("MagnitudeType"); }
			set { SetValue("MagnitudeType", value); }
		}

		/// <summary>
		/// Starts at a marker value meaning not yet set. The first execution replaces it with the
		/// average edge move length. Later executions of the same instance take ThickenDistance in
		/// universal units instead. Copy does not carry it over.
		/// </summary>
		[NonSerialized]
		public double InitialThickenDistance = -1.7976931348623158e+307;


		public FaceThickenCmd(SubDExecutive executive) : base(executive)
		{
		}

		protected override void Dispose(bool disposing)
		{
			if (!disposed)
			{
				if (disposing)
				{
					if (m_faceGroups != null)
					{
						m_faceGroups.Dispose();
					}
					if (m_thicken != null)
					{
						m_thicken.Dispose();
					}
				}
				base.Dispose(disposing);
			}
		}

		public override AbstractSubObjectCommand Copy()
		{
			return new FaceThickenCmd(SubDExec)
			       	{
			       		ThickenDistance = ThickenDistance,
			       		MagnitudeType = MagnitudeType
			       	};
		}

		protected override GeomCommandExecutionResult ExecuteInternal()
		{

			IwPolyBrep workingPolyBrep = SubDExec.ControlMesh;
			// Records tweak-table state so UndoInternal can restore it through UndoTweakTableEdits
			// after the thicken is reversed.
			SetupTweakUndo<IwPolyFace>();
			SubDExec.PrepareConstraints();

			IwTArray<IwPolyFace> initialSelectedFaces = null;
			PolyFaceSelection faceSelection = SubDExec.CurrentSelection as PolyFaceSelection;
			// A selection of another type, or an empty face selection, falls back to all faces of
			// the control mesh.
			if (faceSelection != null && faceSelection.GetSelectionCount() > 0)
			{
				initialSelectedFaces = faceSelection.GetSelectedFaces();
			}
			else
			{
				initialSelectedFaces = (workingPolyBrep as IwPolyBrep).GetPolyFaces();
			}

			IwTArray<IwPolyFace> extrudeFaceGroup = new IwTArray<IwPolyFace>();
			m_faceGroups = new IwTGroups<IwPolyFace>();
			IwPolyModelerFunctions.GetAdjacentFaceGroups(initialSelectedFaces, IwPolyFaceGroupingType.EdgeGrouping, m_faceGroups);


			IwVertexMovementDescription moveDescription = new IwVertexMovementDescription(IwMovementType.Thicken);

			IwExtent3d bbox = new IwExtent3d();
			workingPolyBrep.CalculateBoundingBox(out bbox);
			// One twentieth of the bounding-box diagonal, whose 1% serves below as the fallback
			// move distance. For example, a diagonal of 100 gives 5 here and 0.05 as the fallback.
			double maxBoxLength = (bbox.DiagonalVector).Length();
			maxBoxLength /= 20.0;

			Dictionary<Polygon.IwPolyEdge, SolidsSharp.Core.IwVector3d> edgeChangedDirectionLengths = new Dictionary<IwPolyEdge, IwVector3d>();
			moveDescription.NormalType = IwNormalComputationType.EachVertexAllFaces;
			moveDescription.MagnitudeType = this.MagnitudeType;

			bool needsPull = false;
			// If any chosen face carries a BrepConstraintAttribute, vertices move along the
			// reference surface normal rather than the averaged face normals.
			foreach (IwPolyFace pf in initialSelectedFaces)
			{
				var brepAttr = pf.FindAttribute(IwPolyAttribute.PolyAttributeType.WR_PF_BREPCONSTRAINT);
				if (brepAttr is BrepConstraintAttribute)
				{
					needsPull = true;
				}
			}
			if (needsPull)
			{
				moveDescription.NormalType = IwNormalComputationType.ReferenceSurfaceNormal;
			}

			// Uses the distance in display units, while the initial distance further down uses
			// universal units.
			moveDescription.FirstMovementDistance = this.ThickenDistance.DistanceInUnits;
			if (this.MagnitudeType == IwMagnitudeType.AlongVertexNormal)
			{
				moveDescription.FirstMovementDistance = this.ThickenDistance.DistanceInUnits;
			}
			// Copied before the near-zero fallback, so a zero distance replaces only the first
			// movement distance.
			moveDescription.OptionalSecondMovementDistance = moveDescription.FirstMovementDistance;
			moveDescription.EdgeLengthProportionalInsetAngle = false;
			if (System.Math.Abs(moveDescription.FirstMovementDistance) < 0.000001)
			{
				moveDescription.FirstMovementDistance = maxBoxLength * 0.01;
			}


			// set all vertices to move equally
			IwPolyModelerFunctions.ComputeFaceGroupsVertexMoves(m_faceGroups, moveDescription, edgeChangedDirectionLengths, SubDExec);


			IwTArray<IwPolyEdge> allEdgesToSelect = new IwTArray<IwPolyEdge>();


			foreach (KeyValuePair<Polygon.IwPolyEdge, SolidsSharp.Core.IwVector3d> pair in edgeChangedDirectionLengths)
			{
				var newPoint = pair.Key.StartPoint + pair.Value;
				double dist = ((pair.Value).Length());
				double closestParam = 0;
				IwPoint3d closestPoint;
				workingPolyBrep.ClosestPoint(newPoint, dist * 1.5, out closestParam, out closestPoint);
			}

			// When no edge moves were computed there is nothing to thicken: the mesh is left
			// unchanged and the result reports no update.
			if (edgeChangedDirectionLengths.Count == 0)
			{
				return new GeomCommandExecutionResult(GeomOperationTypes.None);
			}

			// A negative distance makes the thicken a pull. Only the sign of the display-unit
			// value is tested.
			bool isPull = false;
			if (this.ThickenDistance.DistanceInUnits < 0.0)
				isPull = true;

			if (this.InitialThickenDistance == -1.7976931348623158e+307)
			{
				double initialq = 0;
				// Averages the move vector lengths; for example, edges moving 2 and 4 units give
				// 3.
				foreach (KeyValuePair<Polygon.IwPolyEdge, SolidsSharp.Core.IwVector3d> pair in edgeChangedDirectionLengths)
				{
					initialq += pair.Value.Length();
				}
				initialq /= edgeChangedDirectionLengths.Count;
				this.InitialThickenDistance = initialq;
			}
			else
			{
				this.InitialThickenDistance = this.ThickenDistance.InUniversal();
			}


			// Snapshot of the vertices before the thicken, so the vertices it creates can be found
			// afterwards.
			HashSet<IwPolyVertex> oldVerts = new HashSet<IwPolyVertex>();
			foreach (IwPolyVertex pv in workingPolyBrep.GetPolyVertices())
			{
				oldVerts.Add(pv);
			}

			m_thicken = new IwThickenPMO(m_faceGroups, edgeChangedDirectionLengths, isPull, this.InitialThickenDistance);
			m_thicken.ExecuteCommand(workingPolyBrep);

			// Hands the copied faces to the level-of-detail tweaker, then disposes the operation's
			// split and copied element lists and sets them to null.
			if (m_thicken.CopiedFaces != null && SubDExec.LevelOfDetailTweaker != null)
			{
				SubDExec.LevelOfDetailTweaker.UpdateForOperation(SubDExec.ControlMesh, m_thicken.CopiedFaces, isPull);
				if (m_thicken.SplitVertices != null)
				{
					m_thicken.SplitVertices.Dispose();
					m_thicken.SplitVertices = null;
				}
				if (m_thicken.SplitEdges != null)
				{
					m_thicken.SplitEdges.Dispose();
					m_thicken.SplitEdges = null;
				}
				if (m_thicken.CopiedVertices != null)
				{
					m_thicken.CopiedVertices.Dispose();
					m_thicken.CopiedVertices = null;
				}
				if (m_thicken.CopiedEdges != null)
				{
					m_thicken.CopiedEdges.Dispose();
					m_thicken.CopiedEdges = null;
				}
				if (m_thicken.CopiedFaces != null)
				{
					m_thicken.CopiedFaces.Dispose();
					m_thicken.CopiedFaces = null;
				}
			}

			// Runs only when the block above did not, because that block sets CopiedFaces to null.
			if (m_thicken.CopiedFaces != null && SubDExec.RefMeshConstraintTweaker != null)
			{
				SubDExec.RefMeshConstraintTweaker.UpdateForOperation(SubDExec.ControlMesh, m_thicken.CopiedFaces, isPull);
				if (m_thicken.SplitVertices != null)
				{
					m_thicken.SplitVertices.Dispose();
					m_thicken.SplitVertices = null;
				}
				if (m_thicken.SplitEdges != null)
				{
					m_thicken.SplitEdges.Dispose();
					m_thicken.SplitEdges = null;
				}
				if (m_thicken.CopiedVertices != null)
				{
					m_thicken.CopiedVertices.Dispose();
					m_thicken.CopiedVertices = null;
				}
				if (m_thicken.CopiedEdges != null)
				{
					m_thicken.CopiedEdges.Dispose();
					m_thicken.CopiedEdges = null;
				}
				if (m_thicken.CopiedFaces != null)
				{
					m_thicken.CopiedFaces.Dispose();
					m_thicken.CopiedFaces = null;
				}
			}

			Dictionary<IwPolyVertex, IwVector3d> unplacedVertices = new Dictionary<IwPolyVertex, IwVector3d>();
			foreach (IwPolyVertex pv in workingPolyBrep.GetPolyVertices())
			{
				if (!oldVerts.Contains(pv))
				{
					// New vertices are snapped with a zero offset vector before normals are
					// recomputed.
					unplacedVertices.Add(pv, IwVector3d.Zero);
				}
			}
			this.SubDExec.SnapVerticesToReferenceOrSymmetryPlane(unplacedVertices);
			this.SubDExec.ControlMesh.UpdateNormalInformation();

			base.SubDExec.Invalidate(ValidationTypes.Recompute);
			base.SubDExec.Invalidate(ValidationTypes.Draw);
			GeomCommandExecutionResult ret = new GeomCommandExecutionResult(GeomOperationTypes.All);
			var vertexSelection = new PolyVertexSelection(SubDExec);
			foreach (IwPolyEdge pe in allEdgesToSelect)
			{
				vertexSelection.Add(pe.StartVertex.UniqueId);
			}
			ret.NewSelection = vertexSelection;
			return ret;
		}

		protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
		{
			// Order matters here: the mesh change is reversed first, then the tweak-table edits
			// recorded at execution.
			m_thicken.Undo(SubDExec.ControlMesh);
			UndoTweakTableEdits();

			return GeomOperationTypes.All;
		}

		public override string GetName()
		{
			return CommandLabels.Thicken;
		}
	}
}

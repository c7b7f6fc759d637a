/*
 * Applies a tangency override to the current selection: a BrepTangencyOverrideAttribute goes on
 * the selected faces plus the edges between them, or on the selected edges plus their vertices.
 * Afterwards the selection's vertices are snapped through TopoConstrainToFace. The constructor
 * fills the four properties from attributes already on the selection. ExecuteInternal records each
 * change as a PMO, which UndoInternal reverses. UpdateInPlace edits the attached attributes
 * directly and, for face selections only, redoes the snap.
 */
using System;

using Teltazo.VPGASubObjectCommands.Resources;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGAGraphManager;

namespace Teltazo.VPGASubObjectCommands {
	/// <summary>
	/// OverrideContraintCmd
	/// </summary>
	[Serializable]
	public class OverrideConstraintCmd : InteractiveCommand {
		#region Members

		/// <summary>
		/// Operations recorded by the last ExecuteInternal call. UndoInternal reverses whichever
		/// are non-null and then clears them.
		/// </summary>
		protected IwSetFacesAttributePMO m_setFacesAttribute;
		protected IwSetEdgesAttributePMO m_setEdgesAttribute;
		protected IwSetVerticesAttributePMO m_setVerticesAttribute;
		protected IwMoveVerticesPMO m_moveVertsPMO;

		#endregion

		#region Properties

		/// <summary>
		/// Rotation angle of the constraint
		/// </summary>
		[AngleParam(AngleUnits.Degrees, Title = "Rotation angle", Default = 0.0, Min = -360.0, Max = 360.0, Inc = 3.0)]
		[DialogDefaultable()]
		public Angle RotationAngle {
			get { return GetValue<Angle>("RotationAngle"); }
			set { SetValue("RotationAngle", value); }
		}

		/// <summary>
		/// Tangency strength
		/// </summary>
		[Param(Title = "Tangency Strength", Min = 0.01, Max = 100.00, Default = 1.0, Inc = 0.05)]
		[DialogDefaultable()]
		public double TangencyStrength {
			get { return GetValue<double>("TangencyStrength"); }
			set { SetValue("TangencyStrength", value); }
		}

		/// <summary>
		/// Tangency constraint type
		/// </summary>
		[Param(Title = "Tangency Type", Default = OneOffConstraintType.InPlane)]
		[DialogDefaultable()]
		public OneOffConstraintType TangencyType {
			get { return GetValue<OneOffConstraintType>("TangencyType"); }
			set { SetValue("TangencyType", value); }
		}


		/// <summary>
		/// Constraint offset
		/// </summary>
		[DistanceParam(DistanceUnits.Millimeters, Title = "Constraint Offset", Default = 0.0, Inc = 1.0)]
		[DialogDefaultable()]
		public Distance ConstraintOffset {
			get { return GetValue<Distance>("ConstraintOffset"); }
			set { SetValue("ConstraintOffset", value); }
		}

		#endregion

		#region Constructor

		/// <summary>
		/// OverrideConstraintCmd
		/// </summary>
		/// <param name="executive">Subd Executive</param>
		public OverrideConstraintCmd(SubDExecutive executive)
			: base(executive) {
			// Seeds the properties from the first selection kind that matches. Each element
			// carrying the attribute overwrites all four properties in turn, so with matching
			// types the last such element's values remain.
			OneOffConstraintType type = OneOffConstraintType.None;
			bool firstValue = true;

			var faceSel = SubDExec.CurrentSelection as PolyFaceSelection;
			if (faceSel != null) {
				foreach (IwPolyFace face in faceSel.GetSelectedFaces()) {
					var faceAttribute = face.FindAttribute(329) as BrepTangencyOverrideAttribute;
					if (faceAttribute != null) {
						RotationAngle = new Angle(AngleUnits.Degrees, faceAttribute.RotationAngle);
						TangencyStrength = faceAttribute.TangencyStrength;
						TangencyType = faceAttribute.TypeOfOneOffConstraint;
						ConstraintOffset = new Distance(faceAttribute.ConstraintOffset);

						// Example: attributes of type InPlane, InPlane, then a different type. The
						// first sets type to InPlane, the second matches, and the third differs,
						// so TangencyType becomes Curvature and the loop stops.
						if (firstValue == true) {
							type = TangencyType;
							firstValue = false;
						} else if (type != TangencyType) {
							//Set the Tangency Type to Curvature to indicate that there are a mix of types
							TangencyType = OneOffConstraintType.Curvature;
							// Stopping here leaves the angle, strength and offset as read from the
							// element that broke the match.
							break;
						}
					}
				}

				// A face selection returns here, so the edge branch below runs only when the
				// selection is not a PolyFaceSelection.
				return;
			}

			var edgeSel = SubDExec.CurrentSelection as PolyEdgeSelection;
			if (edgeSel != null) {
				foreach (IwPolyEdge edge in edgeSel.GetSelectedEdges(false)) {
					var edgeAttribute = edge.FindAttribute(329) as BrepTangencyOverrideAttribute;
					if (edgeAttribute != null) {
						RotationAngle = new Angle(AngleUnits.Degrees, edgeAttribute.RotationAngle);
						TangencyStrength = edgeAttribute.TangencyStrength;
						TangencyType = edgeAttribute.TypeOfOneOffConstraint;
						ConstraintOffset = new Distance(edgeAttribute.ConstraintOffset);

						if (firstValue == true) {
							type = TangencyType;
							firstValue = false;
						} else if (type != TangencyType) {
							//Set the Tangency Type to Curvature to indicate that there are a mix of types
							TangencyType = OneOffConstraintType.Curvature;
							break;
						}
					}
				}

				return;
			}
		}


		#endregion

		#region Methods

		/// <summary>
		/// Releases the attribute operations
		/// </summary>
		protected override void Dispose(bool disposing) {
			// Only the face and edge attribute operations are disposed here.
			if (!this.disposed) {
				if (m_setEdgesAttribute != null) {
					m_setEdgesAttribute.Dispose();
				}

				if (m_setFacesAttribute != null) {
					m_setFacesAttribute.Dispose();
				}

				base.Dispose(disposing);
			}
		}

		/// <summary>
		/// Copy
		/// </summary>
		/// <returns></returns>
		public override AbstractSubObjectCommand Copy() {
			// The new command's constructor first seeds the properties from the current selection,
			// and the copied values then overwrite them.
			OverrideConstraintCmd copy = new OverrideConstraintCmd(this.SubDExec);
			copy.RotationAngle = this.RotationAngle;
			copy.TangencyStrength = TangencyStrength;
			copy.TangencyType = TangencyType;
			copy.ConstraintOffset = ConstraintOffset;

			return copy;
		}

		/// <summary>
		/// Override constraint
		/// </summary>
		/// <returns></returns>
		protected override GeomCommandExecutionResult ExecuteInternal() {
			//if we have changed just the types then this needs an update, so just do a full update
			if (TangencyType == OneOffConstraintType.Curvature) {
				// With TangencyType at Curvature, no attribute is set and no vertices are snapped;
				// only a Geometry result is reported.
				return new GeomCommandExecutionResult(GeomOperationTypes.Geometry);
			}

			IwPolyBrep bsurface = SubDExec.ControlMesh;
			var edgeSel = SubDExec.CurrentSelection as PolyEdgeSelection;
			var faceSel = SubDExec.CurrentSelection as PolyFaceSelection;

			if (edgeSel != null) {
				var edges = edgeSel.GetSelectedEdges(false);
				var vertices = edgeSel.GetPolyVertices();

				var attribute = new BrepTangencyOverrideAttribute(TangencyType, RotationAngle.AngleInUnits, TangencyStrength, ConstraintOffset.DistanceInUnits);
				// Clearing the face operation keeps UndoInternal and Dispose from acting on a face
				// operation left by an earlier run.
				m_setFacesAttribute = null;

				m_setEdgesAttribute = new IwSetEdgesAttributePMO(edges, attribute, false);
				m_setEdgesAttribute.ExecuteCommand(this.SubDExec.ControlMesh);

				// Vertices of the selected edges receive the same attribute instance as the edges.
				m_setVerticesAttribute = new IwSetVerticesAttributePMO(vertices, attribute, false);
				m_setVerticesAttribute.ExecuteCommand(this.SubDExec.ControlMesh);
			}

			if (faceSel != null) {
				var faces = faceSel.GetSelectedFaces();
				// Edges shared by selected faces receive the attribute as well, so a later
				// edge-based lookup also finds the override.
				var edges = faceSel.GetEdgesBetweenSelectedFaces();
				var attribute = new BrepTangencyOverrideAttribute(TangencyType, RotationAngle.AngleInUnits, TangencyStrength, ConstraintOffset.DistanceInUnits);

				m_setFacesAttribute = new IwSetFacesAttributePMO(faces, attribute);
				m_setFacesAttribute.ExecuteCommand(this.SubDExec.ControlMesh);

				m_setEdgesAttribute = new IwSetEdgesAttributePMO(edges, attribute, false);
				m_setEdgesAttribute.ExecuteCommand(this.SubDExec.ControlMesh);
			}

			IwMoveVerticesPMO temporaryMoveOperation;
			// The returned move operation is stored so that UndoInternal and UpdateInPlace can
			// reverse the snap.
			TopoConstrainToFace.SnapVerticesToReference(SubDExec.CurrentSelection.GetPolyVertices(), SubDExec, out temporaryMoveOperation);
			m_moveVertsPMO = temporaryMoveOperation;

			return new GeomCommandExecutionResult(GeomOperationTypes.Geometry);
		}

		/// <summary>
		/// CanUpdateInPlace
		/// </summary>
		/// <returns></returns>
		protected override bool CanUpdateInPlace() {
			// This always returns true. UpdateInPlace then works only on elements that already
			// carry the attribute.
			return true;
		}

		/// <summary>
		/// UpdateInPlace
		/// </summary>
		/// <returns></returns>
		protected override GeomOperationTypes UpdateInPlace() {
			var edgeSel = SubDExec.CurrentSelection as PolyEdgeSelection;
			if (edgeSel != null) {
				var edges = edgeSel.GetSelectedEdges(false);
				foreach (IwPolyEdge edge in edges) {
					// An element without the attribute (none is attached for Curvature) is skipped.
					var edgeAttribute = edge.FindAttribute(329) as BrepTangencyOverrideAttribute;
					if (edgeAttribute == null) {
						continue;
					}
					edgeAttribute.TangencyStrength = this.TangencyStrength;
					edgeAttribute.TypeOfOneOffConstraint = this.TangencyType;
					edgeAttribute.RotationAngle = this.RotationAngle.AngleInUnits;
					edgeAttribute.ConstraintOffset = this.ConstraintOffset.DistanceInUnits;
				}

				// Vertex attributes are updated as well, because ExecuteInternal attached the
				// attribute to the edges' vertices.
				var vertices = edgeSel.GetPolyVertices();
				foreach (IwPolyVertex vertex in vertices) {
					var vertexAttribute = vertex.FindAttribute(329) as BrepTangencyOverrideAttribute;
					if (vertexAttribute == null) {
						continue;
					}
					vertexAttribute.TangencyStrength = this.TangencyStrength;
					vertexAttribute.TypeOfOneOffConstraint = this.TangencyType;
					vertexAttribute.RotationAngle = this.RotationAngle.AngleInUnits;
					vertexAttribute.ConstraintOffset = this.ConstraintOffset.DistanceInUnits;
				}
			}

			var faceSel = SubDExec.CurrentSelection as PolyFaceSelection;
			if (faceSel != null) {
				var faces = faceSel.GetSelectedFaces();
				foreach (IwPolyFace face in faces) {
					var faceAttribute = face.FindAttribute(329) as BrepTangencyOverrideAttribute;
					if (faceAttribute == null) {
						continue;
					}
					faceAttribute.TangencyStrength = this.TangencyStrength;
					faceAttribute.TypeOfOneOffConstraint = this.TangencyType;
					faceAttribute.RotationAngle = this.RotationAngle.AngleInUnits;
					faceAttribute.ConstraintOffset = this.ConstraintOffset.DistanceInUnits;
				}

				// The previous snap is undone first, so the new snap starts from the unsnapped
				// positions and the moves do not stack.
				if (m_moveVertsPMO != null) {
					m_moveVertsPMO.Undo(this.SubDExec.ControlMesh);
					m_moveVertsPMO.Dispose();
				}

				IwMoveVerticesPMO temporaryMoveOperation;
				TopoConstrainToFace.SnapVerticesToReference(SubDExec.CurrentSelection.GetPolyVertices(), SubDExec, out temporaryMoveOperation);
				m_moveVertsPMO = temporaryMoveOperation;
			}

			// The attributes are edited in place, yet a full update is still requested so the
			// changed constraints are evaluated again.
			return GeomOperationTypes.ForceFullUpdate;
		}

		/// <summary>
		/// UndoInternal
		/// </summary>
		/// <param name="change">Change type</param>
		protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack) {
			// Each operation is reversed and then set to null, so a repeated undo finds nothing
			// left to reverse.
			if (m_setFacesAttribute != null) {
				m_setFacesAttribute.Undo(this.SubDExec.ControlMesh);
				m_setFacesAttribute = null;
			}
			if (m_setEdgesAttribute != null) {
				m_setEdgesAttribute.Undo(this.SubDExec.ControlMesh);
				m_setEdgesAttribute = null;
			}
			if (m_setVerticesAttribute != null) {
				m_setVerticesAttribute.Undo(this.SubDExec.ControlMesh);
				m_setVerticesAttribute = null;
			}

			// The vertex snap is reversed last, after all attribute changes have been undone.
			if (m_moveVertsPMO != null) {
				m_moveVertsPMO.Undo(this.SubDExec.ControlMesh);
				m_moveVertsPMO = null;
			}

			return GeomOperationTypes.All;
		}

		/// <summary>
		/// Returns the Name of the command.
		/// </summary>
		/// <returns>Name of the command</returns>
		public override string GetName() {
			return Resources.Strings.CommandLabels.OverrideTangency;
		}
		#endregion

	}
}

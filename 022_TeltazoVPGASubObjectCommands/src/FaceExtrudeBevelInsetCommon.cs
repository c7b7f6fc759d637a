using System;
using System.Collections.Generic;
using System.ComponentModel;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGAGraphManager;


namespace Teltazo.VPGASubObjectCommands {
	/// <summary>
	/// Common base for face extrude, bevel and inset commands
	/// </summary>
	[Serializable]
	public abstract class FaceExtrudeBevelInsetCommon : InteractiveCommand {
		#region Members

		/// <summary>
		/// Group table used to group the faces when doing an extrudeMove as one group instead of moving each face independently
		/// </summary>
		[NonSerialized]
		protected IwTGroups<IwPolyFace> m_faceGroups;

		/// <summary>
		/// The type of movement to use when extruding/insetting
		/// </summary>
		protected IwMovementType m_movementType;

		/// <summary>
		/// Initial Extrudedistance of the polygon operation;
		/// </summary>
		[NonSerialized]
		public double InitialExtrudeDistance = -1.7976931348623158e+307;

		/// <summary>
		/// Holder for a collection of split/movement/bridges
		/// </summary>
		protected IwTArray<IwSplitMoveBridgePMO> m_smbOperations = new IwTArray<IwSplitMoveBridgePMO>();

		/// <summary>
		/// Holds data for operations which create new edges
		/// </summary>
		protected IwTArray<IwCreatePolyEdgePMO> m_edgeOperations = new IwTArray<IwCreatePolyEdgePMO>();

		/// <summary>
		/// Holds data for operations which need to remove edges
		/// </summary>
		protected IwTArray<IwRemoveEdgesPMO> m_removeOperations = new IwTArray<IwRemoveEdgesPMO>();

		#endregion

		#region Properties

		/// <summary>
		/// If true this command has determined to do a full update from execute is always needed
		/// </summary>
		protected bool ChangePreventsUpdateInPlace { get; set; }

		/// <summary>
		/// Distance to extrude polygon 
		/// </summary>
		public virtual Distance ExtrudeDistance {
			get { return new Distance(DistanceUnits.Millimeters, 100); }
			set { return; }
		}

		/// <summary>
		/// Distance to bevel the face
		/// </summary>
		public virtual Distance BevelDistance {
			get { return new Distance(DistanceUnits.Millimeters, 0); }
			set { return; }
		}

		/// <summary>
		/// Type of magnitude each face uses to move
		/// </summary>
		public virtual IwMagnitudeType MagnitudeType {
			get { return IwMagnitudeType.AreaWeighted; }
			set { return; }
		}

		/// <summary>
		/// Number of Sections
		/// </summary>
		public virtual int NumberSections {
			get { return 1; }
			set { return; }
		}

		/// <summary>
		/// Rotation angle of each face
		/// </summary>
		public virtual Angle RotationAngle {
			get { return new Angle(AngleUnits.Degrees, 0); }
			set { return; }
		}

		/// <summary>
		/// The amount to scale each face during a section
		/// </summary>
		public virtual double ScaleFactor {
			get { return 1.0; }
			set { return; }
		}

		/// <summary>
		/// Type used to shift and snap the entire polygon group based on the initial backplane
		/// </summary>
		public virtual IwPolyFaceGroupingType GroupingType {
			get { return IwPolyFaceGroupingType.EdgeGrouping; }
			set { return; }
		}

		/// <summary>
		/// The method to use for computing the normal direciton used to offset a face when extruding
		/// </summary>
		public virtual IwNormalComputationType NormalComputationType {
			get { return IwNormalComputationType.AreaWeighted; }
			set { return; }
		}

		#endregion

		#region Methods

		/// <summary>
		/// constructor
		/// </summary>
		/// <param name="executive">in: Hosting executive object.</param>
		public FaceExtrudeBevelInsetCommon(SubDExecutive executive)
			: base(executive) {
			PropertyChanged += OnPropertyChange;
		}

		/// <summary>
		/// OnPropertyChange
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void OnPropertyChange(object sender, PropertyChangedEventArgs e) {
			// These properties change topology or grouping, which a vertex move alone cannot
			// reproduce, so the next update must re-execute.
			if (e.PropertyName.Equals("GroupingType") || e.PropertyName.Equals("NormalComputationType") || e.PropertyName.Equals("NumberSections")) {
				ChangePreventsUpdateInPlace = true;
			}
		}

		/// <summary>
		/// Releases the face groups and the stored operations
		/// </summary>
		protected override void Dispose(bool disposing) {
			if (!disposed) {
				if (disposing) {
					if (m_faceGroups != null)
						m_faceGroups.Dispose();

					m_smbOperations.DisposeContents<IwSplitMoveBridgePMO>();
					m_smbOperations.Dispose();

					m_edgeOperations.DisposeContents<IwCreatePolyEdgePMO>();
					m_edgeOperations.Dispose();

					m_removeOperations.DisposeContents<IwRemoveEdgesPMO>();
					m_removeOperations.Dispose();
				}
				base.Dispose(disposing);
			}
		}

		/// <summary>
		/// Executes the primary portion of the command.
		/// </summary>
		protected override GeomCommandExecutionResult ExecuteInternal() {
			// Reset on each full execute; only property changes made after it block updating in
			// place.
			ChangePreventsUpdateInPlace = false;

			var bsurface = SubDExec.ControlMesh;
			var selection = SubDExec.CurrentSelection as PolyFaceSelection;
			IwAssert.NotNull(selection);
			var faces = selection.GetSelectedFaces();
			var vertices = selection.GetPolyVertices();

			m_faceGroups = new IwTGroups<IwPolyFace>();

			// Clamping to one section avoids dividing by zero or a negative count below.
			if (NumberSections < 1) {
				NumberSections = 1;
			}

			// Per-section amounts: for example 30 mm in 3 sections gives 10 mm per section, and
			// rotation is split the same way.
			var extrudeDistanceInNativeUnits = ExtrudeDistance.InUniversal() / NumberSections;
			var rotationAngleInNativeUnits = RotationAngle.AngleInUnits / NumberSections;
			var beveldistanceInNativeUnits = BevelDistance.InUniversal() / NumberSections;
			// When both extrude and bevel are effectively zero, the extrude falls back to the
			// bounding box diagonal divided by 200, e.g. a 400 mm diagonal gives 2 mm.
			if (Math.Abs(extrudeDistanceInNativeUnits) < 1.0e-24 && beveldistanceInNativeUnits < 1.0e-24) {
				//initial extrude value - default to 0.5% of the bounding box
				extrudeDistanceInNativeUnits = bsurface.CalculateBoundingBox().DiagonalVector.Length()/200.0;
			}

			// The tweak table is captured before the extrude so the level-of-detail data can be
			// remapped onto the split vertices and edges afterwards.
			IwSubdivisionTweaker levelOfDetailFixup = null;
			if (SubDExec.LevelOfDetailTweaker != null) {
				levelOfDetailFixup = SubDExec.LevelOfDetailTweaker.CreateTweakTableInAbsoluteSpace(bsurface);
			}

			double extrudeDistance = 0.0;
			var result = IwPolyModelingOperation.ExecuteInsetExtrudeBevel(bsurface, SubDExec, faces, GroupingType, m_movementType, NumberSections, extrudeDistanceInNativeUnits, beveldistanceInNativeUnits,
													 rotationAngleInNativeUnits, ScaleFactor, NormalComputationType, MagnitudeType, m_smbOperations, m_faceGroups, out extrudeDistance);

			foreach (IwSplitMoveBridgePMO smb in m_smbOperations) {
				if (SubDExec.LevelOfDetailTweaker != null) {
					SubDExec.LevelOfDetailTweaker.UpdateForExtrude(SubDExec.ControlMesh, levelOfDetailFixup, smb.SplitVertices, smb.SplitEdges);

					// The split lists are only needed for the tweak update and are released right
					// after, so they are not kept alive with the operation.
					if (smb.SplitVertices != null) {
						smb.SplitVertices.Dispose();
						smb.SplitVertices = null;
					}
					if (smb.SplitEdges != null) {
						smb.SplitEdges.Dispose();
						smb.SplitEdges = null;
					}
				}
			}

			// The sentinel marks the first execute, which records the distance actually used by
			// the operation; later executes take the property value instead.
			if (InitialExtrudeDistance == -1.7976931348623158e+307) {
				InitialExtrudeDistance = extrudeDistance;
			} else {
				InitialExtrudeDistance = ExtrudeDistance.InUniversal();
			}

			double fakeDimension = 0.0;
			// Only non-crease grouping squares off subdivision corners, which adds edge operations
			// that later block in-place updates.
			if (this.GroupingType == IwPolyFaceGroupingType.NonCreaseGrouping) {
				var verticesToRound = new IwTArray<IwPolyVertex>();
				foreach (IwPolyVertex vertex in vertices) {
					if (vertex.IsSubDCorner(ref fakeDimension) == true) {
						verticesToRound.Add(vertex);
					}
				}

				result = IwPolyModelingOperation.ExecuteSquareOffCorners(bsurface, verticesToRound, 0.0, m_edgeOperations, m_removeOperations);
			}

			//invalidate the bounds so the representation can update them again
			SubDExec.Invalidate(ValidationTypes.EvaluateRepresentation |
					   ValidationTypes.PolyVertexArray |
					   ValidationTypes.PolyVertexArrayNeedsRebuild |
					   ValidationTypes.TopologyGeometrySet);

			//must recompute the hard bounding box
			SubDExec.Invalidate(ValidationTypes.BoundingBox);

			return result;
		}

		/// <summary>
		/// Undoes the command.
		/// </summary>
		protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack) {
			//Undo the remove operations if needed
			for (int i = m_removeOperations.Size - 1; i >= 0; i--) {
				m_removeOperations[i].Undo(SubDExec.ControlMesh);
			}
			m_removeOperations.ReSet();

			//Undo the edge operations if needed
			for (int i = m_edgeOperations.Size - 1; i >= 0; i--) {
				m_edgeOperations[i].Undo(SubDExec.ControlMesh);
			}
			m_edgeOperations.ReSet();

			//Undo the smb operations
			for (int i = m_smbOperations.Size - 1; i >= 0; i--) {
				m_smbOperations[i].Undo(SubDExec.ControlMesh);
			}
			m_smbOperations.ReSet();

			// Tweak table edits are undone after the topology is restored, so the table matches
			// the original mesh again.
			UndoTweakTableEdits();

			return GeomOperationTypes.All;
		}

		/// <summary>
		/// Checks to see if the command can update in place, if so it returns true and 
		/// UpdateInPlace() will be called, if not then it returns false and the command
		/// stack will get dirty
		/// </summary>
		/// <returns></returns>
		protected override bool CanUpdateInPlace() {
			//will not update in place if any of the following is true
			//1) more than one section since that involes another split/replicate
			//2) a change that requires a full update
			//3) an edge operations have been performed( squaring crease)
			if (NumberSections >= 2 || ChangePreventsUpdateInPlace || m_edgeOperations.Size > 0) {
				return false;
			}
			return true;
		}

		/// <summary>
		/// UpdateInPlace
		/// </summary>
		/// <returns></returns>
		protected override GeomOperationTypes UpdateInPlace() {
			var vertexMovements = new Dictionary<IwPolyEdge, IwVector3d>();
			var movementDescription = new IwVertexMovementDescription(m_movementType);

			if (NumberSections < 1) {
				NumberSections = 1;
			}

			InitialExtrudeDistance = ExtrudeDistance.InUniversal();

			var extrudeDistanceInUniversalUnits = ExtrudeDistance.InUniversal() / NumberSections;
			var rotationAngleInUniversalUnits = RotationAngle.AngleInUnits / NumberSections;
			// The scale is divided by the section count like the distances, e.g. 1.0 in 1 section
			// stays 1.0.
			var scaleFactorInUnits = ScaleFactor / NumberSections;

			if (GroupingType == IwPolyFaceGroupingType.MirrorCrossing) {
				movementDescription.SymmetryCrossing = true;
			}

			movementDescription.MagnitudeType = MagnitudeType;
			movementDescription.NormalType = NormalComputationType;
			movementDescription.FirstMovementDistance = extrudeDistanceInUniversalUnits;
			movementDescription.OptionalSecondMovementDistance = BevelDistance.InUniversal() / NumberSections;
			movementDescription.EdgeLengthProportionalInsetAngle = false;
			movementDescription.RotationAngle = rotationAngleInUniversalUnits;
			movementDescription.Scale = scaleFactorInUnits;

			//first remove the old extrusion move to get rid of any possilbe snaps then do the new move
			if (m_smbOperations.Size > 0) {
				// Undoing the old movement first clears any snaps it applied, so the new move
				// starts from the unextruded positions.
				m_smbOperations[0].UndoVertexMovement(SubDExec.ControlMesh);
				IwPolyModelerFunctions.ComputeFaceGroupsVertexMoves(m_faceGroups, movementDescription, vertexMovements, null);
				m_smbOperations[0].m_vertexMovements = vertexMovements;
				m_smbOperations[0].MoveVertices(m_smbOperations[0].m_vertexMovements, null, false);
			}

			// Snapping uses the freshly computed movements, and normals are updated after it so
			// they match the final positions.
			SubDExec.SnapVerticesToReferenceOrSymmetryPlane(vertexMovements);
			SubDExec.ControlMesh.UpdateNormalInformation();

			SubDExec.Invalidate(ValidationTypes.EvaluateRepresentation |
					   ValidationTypes.PolyVertexArray |
					   ValidationTypes.PolyVertexArrayNeedsRebuild |
					   ValidationTypes.TopologyGeometrySet |
					   ValidationTypes.BoundingBox);

			return GeomOperationTypes.All;
		}

		#endregion
	}
}

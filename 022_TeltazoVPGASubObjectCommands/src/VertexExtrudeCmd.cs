/*
 * Extrudes each selected SubD vertex by slicing the faces around it and moving the new vertices.
 * For every non-wire edge that starts at a selected vertex, split points are computed on that edge
 * and on its clockwise neighbor, which gives a cut in that edge's face near the vertex. Offsets
 * from a single face-group movement are then picked per vertex, and one slice-and-move operation
 * applies the cuts and the moves together. Height, width percentage, magnitude type and normal
 * computation are stored through registered templates. Each executed operation is kept so that
 * undo reverses them newest first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGAGraphManager;

namespace  Teltazo.VPGASubObjectCommands
{
	/// <summary>
	/// Vertex extrude command
	/// </summary>
	[Serializable]
	public class VertexExtrudeCmd : InteractiveCommand
	{
		protected IwMovementType m_movementType;

		/// <summary>
		/// Height parameter. ExecuteInternal uses one fifth of it, in universal units, as the first
		/// movement distance.
		/// </summary>
		[ParamAttribute(Title = "Extrude Distance")]
		public static readonly ParameterTemplate<Distance> ExtrudeHeightDistanceTemplate =
		  ParameterTemplate.Register("ExtrudeHeightDistance", typeof(VertexExtrudeCmd),
		  100.Inches(),
		  default(Distance), default(Distance), default(Distance));

		[DialogDefaultable]
		public Distance ExtrudeHeightDistance
		{
			get { return GetValue<Distance>(ExtrudeHeightDistanceTemplate); }
			set { SetValue(ExtrudeHeightDistanceTemplate, value); }
		}

		/// <summary>
		/// Width is a percentage. ExecuteInternal divides it by 100, so a value of 20 gives a
		/// magnitude of 0.2.
		/// </summary>
		[ParamAttribute(Title = "Extrude Width")]
		public static readonly ParameterTemplate<double> ExtrudeWidthParameterTemplate =
		  ParameterTemplate.Register("ExtrudeWidthParameter", typeof(VertexExtrudeCmd),
		  20d, 5d, 95d, 1d);

		[DialogDefaultable]
		public double ExtrudeWidthParameter
		{
			get { return GetValue<double>(ExtrudeWidthParameterTemplate); }
			set { SetValue(ExtrudeWidthParameterTemplate, value); }
		}

		/// <summary>
		/// When this is UniformPerDirection, ExecuteInternal swaps it for a Uniform magnitude
		/// derived from edge lengths when computing split points. The movement description still
		/// keeps UniformPerDirection.
		/// </summary>
		public static readonly ParameterTemplate<IwMagnitudeType> ExtrudeVertexTypeTemplate =
		  ParameterTemplate.Register( "ExtrudeVertexType", typeof( VertexExtrudeCmd ),
		  IwMagnitudeType.UniformPerDirection, IwMagnitudeType.NonUniformPerDirection, IwMagnitudeType.NonUniformPerDirection,
		  IwMagnitudeType.NonUniformPerDirection );

		[DialogDefaultable]
		public IwMagnitudeType ExtrudeVertexType
		{
            get { return GetValue<IwMagnitudeType>(ExtrudeVertexTypeTemplate); }
			set { SetValue(ExtrudeVertexTypeTemplate, value); }
		}

		/// <summary>
		/// Hidden parameter to control how the normal is computed
		/// </summary>
		public static readonly ParameterTemplate<IwNormalComputationType> NormalComputationTypeTemplate
		  = ParameterTemplate.Register( "NormalComputationType", typeof( VertexExtrudeCmd ),
                IwNormalComputationType.EachVertexSelFaces, IwNormalComputationType.AreaWeighted, IwNormalComputationType.AreaWeighted,
                IwNormalComputationType.AreaWeighted );

		[DialogDefaultable]
		public IwNormalComputationType NormalComputationType
		{
			get { return GetValue<IwNormalComputationType>(NormalComputationTypeTemplate); }
			set { SetValue(NormalComputationTypeTemplate, value); }
		}

		#region publicFunctions

		/// <summary>
		/// Local Command class for extruding the selected vertices.
		/// </summary>
		public VertexExtrudeCmd( SubDExecutive executive ) : base( executive )
		{
			// Any property change marks the command as unable to update in place. ExecuteInternal
			// clears the mark at its start.
			PropertyChanged += OnPropertyChange;
		}

		#endregion

		#region in place update

		#region extrusions support methods

		private bool ChangePreventsUpdateInPlace{ get; set; }

		#endregion

		#endregion
		#region privateData

		/// <summary>
		/// Slice-and-move operations in execution order, owned by this command. Dispose releases
		/// their contents, and UndoInternal empties the list.
		/// </summary>
		private readonly IwTArray<IwSliceFacesWithLinesAndMovePMO> m_smbOperations =
			new IwTArray<IwSliceFacesWithLinesAndMovePMO>();

		#endregion

		#region protected methods
		protected override void Dispose( bool disposing )
		{
			if ( !disposed )
			{
				if ( disposing && ( m_smbOperations != null) )
				{
					m_smbOperations.DisposeContents();
					m_smbOperations.Dispose();
				}
				base.Dispose( disposing );
			}
		}

		/// <summary>
		/// Method to monitor changes to in progress extrude value
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void OnPropertyChange( object sender, PropertyChangedEventArgs e )
		{
			ChangePreventsUpdateInPlace = true;
		}

		public override AbstractSubObjectCommand Copy()
		{
			// The copy takes the four parameters but none of the executed operations.
			return new VertexExtrudeCmd( SubDExec )
			{
				ExtrudeHeightDistance = ExtrudeHeightDistance,
				ExtrudeWidthParameter = ExtrudeWidthParameter,
				ExtrudeVertexType= ExtrudeVertexType,
				NormalComputationType = NormalComputationType
			};
		}
		#endregion
		#region internal operations

        protected override GeomCommandExecutionResult ExecuteInternal()
		{
			ChangePreventsUpdateInPlace = false;
			IwPolyBrep controlMesh = SubDExec.ControlMesh;
			IwTArray<IwPolyVertex> selectedVertices  = null;
			// The current selection must be a vertex selection; the assert catches any other kind.
			PolyVertexSelection polyVertexSel = SubDExec.CurrentSelection as PolyVertexSelection;
			IwAssert.NotNull( polyVertexSel );
			selectedVertices = polyVertexSel.GetSelectedVertices();
			// Vertices to selected, and PolyEdges to start lines

			var selectedFaces = new IwTArray<IwPolyFace>();
			var vertexPointsToSliceFacesAt = new IwTArray<IwVector3d>();
			var vertexPointsToMoveToAfterSplit = new IwTArray<IwVector3d>();
			var vertexEdgesCreatedBySplitInFaces = new IwTArray<int>();
			var edgesToMove = new IwTArray<IwPolyEdge>();

            IwMagnitudeType magnitudeType = ExtrudeVertexType;
			// Converts the percentage to a fraction: 20 becomes 0.2.
			double magnitude = ExtrudeWidthParameter / 100.0;
            if ( ExtrudeVertexType == IwMagnitudeType.UniformPerDirection )
			{
				double totalOfEdgeLengths = 0.0;
				var edgesProcessedAlready = new IwTArray<IwPolyEdge>();
				for ( int i = 0; i < selectedVertices.Size; i++ )
				{
					// Gathers every edge touching any selected vertex. AddUnique keeps shared
					// edges from being counted twice in the length sum.
					selectedVertices[i].GetPolyEdges( edgesToMove );
					for ( int e = 0; e < edgesToMove.Size; e++ )
					{
						edgesProcessedAlready.AddUnique( edgesToMove[e] );
					}
				}

				for ( int i = 0; i < edgesProcessedAlready.Size; i++ )
				{
					totalOfEdgeLengths += edgesProcessedAlready[i].Length();
				}
				// Takes the average edge length, halves it, and scales it by the width percentage.
				// Example: four distinct edges of length 2 sum to 8, so 8 / (4 * 2) = 1, and with
				// width 20 the magnitude is 1 * 20 / 100 = 0.2 in mesh units.
				totalOfEdgeLengths = totalOfEdgeLengths / (edgesProcessedAlready.Size * 2.0);
				totalOfEdgeLengths = (totalOfEdgeLengths * ExtrudeWidthParameter) / 100.0;

				magnitudeType = IwMagnitudeType.Uniform;
				magnitude = totalOfEdgeLengths;
			}
			for ( int i = 0; i < selectedVertices.Size; i++ )
			{
				IwPolyVertex selectedVertex = selectedVertices[i];
				selectedVertex.GetStartingPolyEdges( edgesToMove );
				for ( int j = 0; j < edgesToMove.Size; j++ )
				{
					IwPolyEdge polyEdgeOnPolyFaceToSplit = edgesToMove[j];
					// Wire edges have no face to slice, so they are skipped.
					if( polyEdgeOnPolyFaceToSplit.IsWire() )
						continue;

					IwPolyEdge neighbor = polyEdgeOnPolyFaceToSplit.CWPolyEdge;
					double weightingNeighbor = 100.0;
					double weightingEdge     = 100.0;
					int foundAlready = 0;
					// An edge whose two ends are both selected gets weighting 50 instead of 100.
					// The same test is applied to the clockwise neighbor.
					if ( selectedVertices.FindElement( polyEdgeOnPolyFaceToSplit.StartVertex, out foundAlready ) )
					{
						if ( selectedVertices.FindElement( polyEdgeOnPolyFaceToSplit.EndVertex, out foundAlready ) )
						{
							weightingEdge = 50.0;
						}
					}
					if ( selectedVertices.FindElement( neighbor.StartVertex, out foundAlready ) )
					{
						if ( selectedVertices.FindElement( neighbor.EndVertex, out foundAlready ) )
						{
							weightingNeighbor = 50.0;
						}
					}
					IwVector3d pointOnNeighborEdge;
					IwVector3d pointOnPolyEdge;
					// The final boolean is false for the edge and true for its neighbor. The
					// neighbor point becomes where the face is sliced, and the edge point becomes
					// where the new vertex is moved after the split.
					IwPolyModelerFunctions.ComputeSplitPointOnEdge(polyEdgeOnPolyFaceToSplit, magnitudeType, magnitude,
                      weightingEdge, false, out pointOnPolyEdge );
					IwPolyModelerFunctions.ComputeSplitPointOnEdge(neighbor, magnitudeType, magnitude, weightingNeighbor, 
                      true, out pointOnNeighborEdge );
					IwPolyFace sliceFace = polyEdgeOnPolyFaceToSplit.PolyFace;
					// A face is added once per starting edge, so it can appear several times. The
					// four parallel arrays stay index-aligned, and each entry gets the value 1 in
					// the count array.
					selectedFaces.Add( sliceFace );
					vertexPointsToSliceFacesAt.Add( pointOnNeighborEdge );
					vertexPointsToMoveToAfterSplit.Add( pointOnPolyEdge );
					vertexEdgesCreatedBySplitInFaces.Add( 1 );
				}
			}

			var movementDescription = new IwVertexMovementDescription( m_movementType );
			movementDescription.NormalType = NormalComputationType;
            // Example: a height of 10 universal units gives a first movement distance of 2.
            movementDescription.FirstMovementDistance = ExtrudeHeightDistance.InUniversal() * 0.2; 

			// Second: Set up normal and vector movement for extrude operation
			if ( ExtrudeVertexType == IwMagnitudeType.UniformPerDirection )
			{
				movementDescription.MagnitudeType = IwMagnitudeType.UniformPerDirection;
			}

			var verticesToMove = new Dictionary<IwPolyEdge, IwVector3d>();

			// First: Setup full movement description for command with start positions for PMO
			var movementFaces = new IwTArray<IwPolyFace>();
			for ( int i = 0; i < selectedFaces.Size; i++ )
			{
				// Duplicates are dropped here so each face joins the single movement group only
				// once.
				movementFaces.AddUnique( selectedFaces[i] );
			}
			var movementGroup = new IwTGroups<IwPolyFace>();
			movementGroup.NewGroup();
			for ( int i = 0; i < movementFaces.Size; i++ )
			{
				movementGroup.AddObjectToCurrentGroup( movementFaces[i] );
			}
			IwPolyModelerFunctions.ComputeFaceGroupsVertexMoves( movementGroup, movementDescription,
               verticesToMove, null );

			var theVerticesToMove = new Dictionary<IwPolyEdge, IwVector3d>();
			// Keeps one entry per selected vertex: the first key edge, in dictionary enumeration
			// order, whose start vertex is that vertex. A vertex with no such edge trips the
			// assert.
			for ( int i = 0; i < selectedVertices.Size; i++ )
			{
				IwPolyVertex selectedVertex = selectedVertices[i];
				bool foundIt = false;
				// Get pointer to one of selectedVertices polyEdges.
				foreach ( IwPolyEdge polyEdge in verticesToMove.Keys )
				{
					if ( polyEdge.StartVertex == selectedVertex )
					{
						theVerticesToMove.Add( polyEdge, verticesToMove[polyEdge] );
						foundIt = true;
						break;
					}
				}
				if ( !foundIt )
					IwAssert.Fails();
			}

			var slicePMO = new IwSliceFacesWithLinesAndMovePMO( selectedFaces,
				vertexEdgesCreatedBySplitInFaces, vertexPointsToSliceFacesAt,
				vertexPointsToMoveToAfterSplit, theVerticesToMove, markFacesThatWereSplitAsModified:false );
			slicePMO.ExecuteCommand( SubDExec.ControlMesh  );
			// The operation is stored after it runs so UndoInternal can reverse it and Dispose can
			// release it.
			m_smbOperations.Add( slicePMO );

			// The selection list is not emptied so the vertices can still be moved.

			return new GeomCommandExecutionResult(GeomOperationTypes.All);

        }

        protected override GeomOperationTypes UpdateInPlace()
		{
			return GeomOperationTypes.All;
		}

		protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
		{
			// Walks the list backwards so later operations are reversed before the ones they were
			// built on.
			for ( int i = m_smbOperations.Size - 1; i >= 0; i-- )
			{
				m_smbOperations[i].Undo( SubDExec.ControlMesh );
			}
			// cleanup strips and other command level maintained datastructures
			m_smbOperations.ReSet();

			return GeomOperationTypes.All;
		}

		#region in place update

		/// <summary>
		/// Reports that this command cannot update in place, whatever ChangePreventsUpdateInPlace
		/// holds.
		/// </summary>
		protected override bool CanUpdateInPlace()
		{
			return false;
		}

		#endregion

		#endregion
	}
}

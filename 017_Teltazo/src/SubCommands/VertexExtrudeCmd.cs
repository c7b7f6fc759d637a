/*
 * Interactive SubD command that extrudes the selected vertices. For each non-wire edge starting at
 * a selected vertex, it computes a split point on that edge and on its CW edge, and records the
 * face, the two corner points and a division count of 1. These per-corner arrays stay aligned by
 * index. All touched faces form one group, for which IwPolyModelerFunctions computes per-edge
 * movement vectors. Each selected vertex keeps the vector of an edge that starts at it. A single
 * IwSliceFacesWithLinesAndMovePMO gets the cut lines and moves, runs it, and is stored in
 * m_smbOperations, which undo replays in reverse.
 */
using static Teltazo.SubCommands.CommandStack;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Teltazo.SubCommands
{
	[PersistedContract("psiw.subcommands.vertexextrudecmd", 1), Serializable]
	public class VertexExtrudeCmd : InteractiveSubDCommand
	{
		public VertexExtrudeCmd(SubDExecutive executive)
			:
			base(executive)
		{
			// Any property change on this command sets ChangePreventsUpdateInPlace;
			// ExecuteInternal clears it again at the start.
			PropertyChanged += OnPropertyChange;
		}

		protected override void Dispose(bool disposing)
		{
			if (!IsDisposed)
			{

				if (disposing)
				{
					// The stored operations are disposed before the array that holds them.
					if (m_smbOperations != null)
					{
						m_smbOperations.DisposeContents();
						m_smbOperations.Dispose();
					}
				}

				base.Dispose(disposing);
			}
		}

		[field: PersistedField(4)]
		private bool ChangePreventsUpdateInPlace
		{
			get;
			set;
		}

		private void OnPropertyChange(object sender, PropertyChangedEventArgs e)
		{
			ChangePreventsUpdateInPlace = true;
		}

		protected override GeomCommandExecutionResult ExecuteInternal()
		{
			ChangePreventsUpdateInPlace = false;
			IwPolyBrep polyBrep = SubDExec.ControlMesh;
			IwTArray<IwPolyVertex> selVertices = null;
			PolyVertexSelection pvs = SubDExec.CurrentSelection as PolyVertexSelection;
			// The current selection must be a vertex selection; otherwise the cast gives null and
			// the assertion fires.
			IwAssert.NotNull(pvs);
			selVertices = pvs.GetSelectedVertices();

			IwTArray<IwPolyFace> inputFaces = new IwTArray<IwPolyFace>();
			IwTArray<IwVector3d> cornerPoints1 = new IwTArray<IwVector3d>();
			IwTArray<IwVector3d> cornerPoints2 = new IwTArray<IwVector3d>();
			IwTArray<int> divisionCount = new IwTArray<int>();	// Division count on the lines

			IwTArray<IwPolyEdge> startingPolyEdges = new IwTArray<IwPolyEdge>();

			IwMagnitudeType type = ExtrudeVertexType;
			// Converts the percent to a fraction, so 30 becomes 0.3; Relative mode replaces this
			// value with an absolute width below.
			double value = ExtrudeWidthParameter.PercentValue / 100.0;			//0 .. 1
			IwVertexMovementDescription vertexMovementDescription;
			Dictionary<IwPolyEdge, IwVector3d> edgeMovementVectors;
			IwTArray<IwPolyFace> actualfaces;
			IwTGroups<IwPolyFace> facegroups;
			Dictionary<IwPolyEdge, IwVector3d> relativeEdgeMovementVectors;
			IwSliceFacesWithLinesAndMovePMO sliceFacesWithLinesAndMovePMO;


			// Relative mode turns the width percent into an absolute distance based on the edges
			// touching the selection, then passes Absolute to the split computation.
			if (ExtrudeVertexType == IwMagnitudeType.Relative)
			{
				//CALCULATE AVERAGE LENGTH OF ALL THE EDGES;
				double averageLength = 0;
				IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();
				for (int index = 0; index < selVertices.Size; index++)
				{
					// startingPolyEdges is reused as scratch here, and AddUnique counts an edge
					// shared by two selected vertices only once.
					selVertices[index].GetPolyEdges(startingPolyEdges);
					for (int index2 = 0; index2 < startingPolyEdges.Size; index2++)
					{
						polyEdges.AddUnique(startingPolyEdges[index2]);
					}
				}


				for (int index = 0; index < polyEdges.Size; index++)
				{
					averageLength += polyEdges[index].Length();
				}

				// The sum is divided by twice the count, which is half the mean length, then
				// scaled by the percent; edges of 2, 4 and 6 give 12 / 6 = 2, and at 30% the width
				// is 0.6.
				averageLength = averageLength / (polyEdges.Size * 2);
				averageLength = averageLength * ExtrudeWidthParameter.PercentValue / 100;

				type = IwMagnitudeType.Absolute;
				value = averageLength;
			}
			
			for (int index = 0; index < selVertices.Size; index++)
			{
				selVertices[index].GetStartingPolyEdges(startingPolyEdges);
				for (int index2 = 0; index2 < startingPolyEdges.Size; ++index2)
				{
					IwPolyEdge polyEdge = startingPolyEdges[index2];

					// Wire edges are skipped, so only edges that have a face produce a cut.
					if (!polyEdge.IsWire())
					{
						IwPolyEdge CWpolyEdge = polyEdge.CWPolyEdge;
						double percent1 = 100.0;
						double percent2 = 100.0;
						int foundIndex = 0;

						// Find if the edge or its CW edge are on the input list
						if (selVertices.FindElement(polyEdge.StartVertex, out foundIndex))
						{
							// When both ends of an edge are selected, 50 instead of 100 goes to
							// ComputeSplitPointOnEdge for that edge; the CW edge is checked the
							// same way into percent2.
							if (selVertices.FindElement(polyEdge.EndVertex, out foundIndex))
							{
								percent1 = 50.0;
							}
						}
						if (selVertices.FindElement(CWpolyEdge.StartVertex, out foundIndex))
						{
							if (selVertices.FindElement(CWpolyEdge.EndVertex, out foundIndex))
							{
								percent2 = 50.0;
							}
						}
						IwPolyFace polyFace = polyEdge.PolyFace;
						IwVector3d polyEdgePoint, CWpolyEdgePoint;
						IwPolyModelerFunctions.ComputeSplitPointOnEdge(polyEdge, type, value, percent1, false, out polyEdgePoint);
						IwPolyModelerFunctions.ComputeSplitPointOnEdge(CWpolyEdge, type, value, percent2, true, out CWpolyEdgePoint);
						// One entry goes into each of the four arrays per processed edge, which
						// keeps face, CW corner point, edge corner point and division count
						// aligned by index.
						inputFaces.Add(polyFace);
						cornerPoints1.Add(CWpolyEdgePoint);
						cornerPoints2.Add(polyEdgePoint);
						divisionCount.Add(1);
					}
				}
			}

			vertexMovementDescription = new IwVertexMovementDescription(m_movementType);
			vertexMovementDescription.NormalType = NormalComputationType;
			// The first movement distance is a fifth of the Distance parameter in universal units,
			// so the default 30 gives 6.
			vertexMovementDescription.FirstMovementDistance = ExtrudeHeightDistance.InUniversal() * 0.2;
			// Only Relative mode sets the magnitude type here; otherwise the description keeps
			// whatever its constructor set.
			if (ExtrudeVertexType == IwMagnitudeType.Relative)
			{
				vertexMovementDescription.MagnitudeType = IwMagnitudeType.Relative;
			}
			edgeMovementVectors = new Dictionary<IwPolyEdge, IwVector3d>();
			actualfaces = new IwTArray<IwPolyFace>();
			// A face can appear once per cut corner in inputFaces, so AddUnique reduces the list
			// to distinct faces before they form the single group.
			for (int i = 0; i < inputFaces.Size; i++)
			{
				actualfaces.AddUnique(inputFaces[i]);
			}
			facegroups = new IwTGroups<IwPolyFace>();
			facegroups.NewGroup();
			for (int i = 0; i < actualfaces.Size; i++)
			{
				facegroups.AddObjectToCurrentGroup(actualfaces[i]);
			}
			IwPolyModelerFunctions.ComputeFaceGroupsVertexMoves(facegroups, vertexMovementDescription, edgeMovementVectors, null);
			relativeEdgeMovementVectors = new Dictionary<IwPolyEdge, IwVector3d>();
			// For each selected vertex, the first computed vector whose edge starts at that vertex
			// is kept, and a vertex with no such vector makes the assertion fail.
			for (int i=0; i < selVertices.Size; i++)
			{
				IwPolyVertex selVertex = selVertices[i];
				bool found = false;

				foreach(var pair in edgeMovementVectors)
				{
					if (pair.Key.StartVertex == selVertex)
					{
						relativeEdgeMovementVectors.Add(pair.Key, pair.Value);
						found = true;
						break;
					}
				}
				if (!found) IwAssert.Fails();
			}

			// The operation is executed on the control mesh and then stored, so UndoInternal can
			// reverse it.
			sliceFacesWithLinesAndMovePMO = new IwSliceFacesWithLinesAndMovePMO(inputFaces, divisionCount, cornerPoints1, cornerPoints2, relativeEdgeMovementVectors, false);
			sliceFacesWithLinesAndMovePMO.ExecuteCommand(polyBrep);
			m_smbOperations.Add(sliceFacesWithLinesAndMovePMO);

			return new GeomCommandExecutionResult(GeomOperationTypes.Topology | GeomOperationTypes.SubD | GeomOperationTypes.ControlAndSubD);
		}

		protected override GeomOperationTypes UpdateInPlace()
		{
			return GeomOperationTypes.Topology | GeomOperationTypes.ControlAndSubD | GeomOperationTypes.SubD;
		}

		protected override GeomOperationTypes UndoInternal(StackChangeType change = StackChangeType.MoveBack)
		{
			// Operations are undone newest first, and ReSet then empties the list so the next
			// execute starts with no stored operations.
			for (int i = m_smbOperations.Size - 1; i >= 0; --i)
			{
				m_smbOperations[i].Undo(SubDExec.ControlMesh);
			}
			m_smbOperations.ReSet();
			return GeomOperationTypes.Topology | GeomOperationTypes.SubD | GeomOperationTypes.ControlAndSubD;
		}

		protected override bool CanUpdateInPlace()
		{
			// Always false, so the in-place update path is never taken.
			return false;
		}

		[DistanceParam(DistanceUnits.Universal, Title = "Distance", Default = 30.0, Min = 0.0, Inc = 1.0), DialogDefaultable]
		public Distance ExtrudeHeightDistance
		{
			get
			{
				return GetValue<Distance>("ExtrudeHeightDistance");
			}
			set
			{
				SetValue("ExtrudeHeightDistance", value);
			}
		}

		[PercentParam(Title = "Relative Width", Default = 30.0, Min = 1.0, Max = 95.0, Inc = 1.0), DialogDefaultable]
		public Percent ExtrudeWidthParameter
		{
			get
			{
				return GetValue<Percent>("ExtrudeWidthParameter");
			}
			set
			{
				SetValue("ExtrudeWidthParameter", value);
			}
		}

		/// <summary>
		/// Unlike the dialog parameters, this is a plain persisted property with a default of
		/// Relative, not stored through SetValue.
		/// </summary>
		[field: PersistedField(1)]
		public IwMagnitudeType ExtrudeVertexType
		{
			get;
			set;
		} = IwMagnitudeType.Relative;

		[Param(Title = "Vertex Normal Computation:", Default = IwNormalComputationType.AreaWeighted), DialogDefaultable]
		public IwNormalComputationType NormalComputationType
		{
			get
			{
				return GetValue<IwNormalComputationType>("NormalComputationType");
			}
			set
			{
				SetValue("NormalComputationType", value);
			}
		}

		[PersistedField(3)]
		protected IwMovementType m_movementType;

		public override string GetTypeName()
		{
			return "Hinge Faces";
		}

		public override Uri GetURI()
		{
			return new Uri("avares://PowerSurfacingStudio/Resources/SubD/S_Hinge_24.png");
		}

		/// <summary>
		/// The operations executed by ExecuteInternal, persisted so undo can replay them after the
		/// command is reloaded.
		/// </summary>
		[PersistedField(2)] private IwTArray<IwUndoableOperation> m_smbOperations = new IwTArray<IwUndoableOperation>();

	}
}

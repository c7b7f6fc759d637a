using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGAGraphManager;

namespace Teltazo.VPGASubObjectCommands
{
#pragma warning disable 1591
    [Serializable]
    //***********************************************************************
	/// <summary>
	/// Command to extrude individual edges selected
	/// </summary>
	public class EdgeExtrudeCmd : InteractiveCommand
	{
		/// <summary>
		/// The extruding height distance template
		/// </summary>
		[ParamAttribute(Title="Extrude Distance")]
		static public readonly ParameterTemplate<Distance> ExtrudeHeightDistanceTemplate =
			ParameterTemplate.Register<Distance>("ExtrudeHeightDistance", typeof(EdgeExtrudeCmd),
			new Distance(0.0));

		[DialogDefaultable]
		public Distance ExtrudeHeightDistance
		{
			get { return GetValue< Distance>(ExtrudeHeightDistanceTemplate); }
			set { SetValue(ExtrudeHeightDistanceTemplate, value); }
		}

		/// <summary>
		/// The extruding width template
		/// </summary>
		[ParamAttribute(Title = "Extrude Width")]
		static public readonly ParameterTemplate<double> ExtrudeWidthParameterTemplate =
			ParameterTemplate.Register<double>("ExtrudeWidthParameter", typeof(EdgeExtrudeCmd),
            5.0, 0.01, 99.0, 1.0);

		[DialogDefaultable]
		public double ExtrudeWidthParameter
		{
			get { return GetValue<double>(ExtrudeWidthParameterTemplate); }
			set { SetValue(ExtrudeWidthParameterTemplate, value); }
		}

        static public readonly ParameterTemplate<IwMagnitudeType> ExtrudeEdgeTypeTemplate =
            ParameterTemplate.Register<IwMagnitudeType>("ExtrudeEdgeType", typeof(EdgeExtrudeCmd),
            IwMagnitudeType.EdgeLengthProportional, IwMagnitudeType.Absolute, IwMagnitudeType.Absolute,
            IwMagnitudeType.Absolute);

		[DialogDefaultable]
		public IwMagnitudeType ExtrudeEdgeType
        {
            get { return GetValue<IwMagnitudeType>(ExtrudeEdgeTypeTemplate); }
            set { SetValue(ExtrudeEdgeTypeTemplate, value); }
        }

        static public readonly ParameterTemplate<IwNormalComputationType> NormalComputationTypeTemplate =
            ParameterTemplate.Register<IwNormalComputationType>("NormalComputationType", typeof(EdgeExtrudeCmd),
			IwNormalComputationType.EachVertexSelFaces, IwNormalComputationType.AreaWeighted,
			IwNormalComputationType.AreaWeighted, IwNormalComputationType.AreaWeighted);

		[DialogDefaultable]
		public IwNormalComputationType NormalComputationType
		{
			get { return GetValue<IwNormalComputationType>(NormalComputationTypeTemplate); }
			set { SetValue(NormalComputationTypeTemplate, value); }
		}

		protected IwMovementType m_movementType;
		IwTArray<IwMoveVerticesPMO> m_smbOperations = new IwTArray<IwMoveVerticesPMO>();
        //---------------------------------------------------------------------
        /// <summary>
        /// Initializes a new instance of the EdgeExtrudeCmd class
        /// </summary>
        /// <param name="executive">Subd Executive that owns the Control Mesh </param>
        public EdgeExtrudeCmd(SubDExecutive executive)
            : base(executive)
		{
            this.PropertyChanged += new PropertyChangedEventHandler(OnPropertyChange);
            
        }

        //---------------------------------------------------------------------
        /// <summary>
        /// Marks that a changed parameter prevents updating in place.
        /// </summary>
        private void OnPropertyChange(object sender, PropertyChangedEventArgs e)
        {
            // Any property change blocks in-place updating until the next ExecuteInternal resets
            // the flag.
            ChangePreventsUpdateInPlace = true;
        }
        //---------------------------------------------------------------------
        private Boolean ChangePreventsUpdateInPlace { get; set; }

        //---------------------------------------------------------------------
        /// <summary>
        /// Creates a copy of this.
        /// </summary>
        /// <returns>The created copy</returns>
        public override AbstractSubObjectCommand Copy()
		{
            return new EdgeExtrudeCmd(SubDExec)
            {
                ExtrudeHeightDistance = this.ExtrudeHeightDistance,
                ExtrudeWidthParameter = this.ExtrudeWidthParameter,
                ExtrudeEdgeType = this.ExtrudeEdgeType,
                NormalComputationType = this.NormalComputationType
            };
        }

		//---------------------------------------------------------------------
        /// <summary>
        /// Releases unmanaged and - optionally - managed resources
        /// </summary>
        /// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
        protected override void Dispose(bool disposing)
		{
			if (disposed == false)
			{
				if (disposing)
				{
					// The operation list owns the operations it holds, so its contents are
					// disposed before the list itself.
					if (m_smbOperations != null)
					{
						m_smbOperations.DisposeContents();
						m_smbOperations.Dispose();
					}
				}
				base.Dispose(disposing);
			}
		}

		//---------------------------------------------------------------------
		/// <summary>
		/// Executes this command
		/// </summary>	
		protected override GeomCommandExecutionResult ExecuteInternal()
		{
			// Precondition: the current selection must be a PolyEdgeSelection. Its edges and their
			// radials drive every lookup below.
			IwTArray<IwPolyEdge> selEdges = null;
			ChangePreventsUpdateInPlace = false;     

			IwPolyBrep polyBrep = SubDExec.ControlMesh;

			PolyEdgeSelection peSelection = SubDExec.CurrentSelection as PolyEdgeSelection;
			IwAssert.NotNull(peSelection);
			selEdges = peSelection.GetSelectedEdges();
			IwTArray<IwPolyVertex> origSelVerts = peSelection.GetPolyVertices();

			// Tweak undo data is saved before the mesh changes, so UndoInternal can restore it
			// after undoing the operations.
			SetupTweakUndo(selEdges);		// save off information for tweaking edit

			// setup structure array
			IwTGroups<IwPolyEdge> peContigArrays = new IwTGroups<IwPolyEdge>();

			// group together those  edges which are connected
			IwPolyModelerFunctions.GroupEdgesIfConnected(selEdges, peContigArrays);

			// build edge group structure to put duplicate edges in order
			IwTArray<IwPolyVertex> selVertices = new IwTArray<IwPolyVertex>();
			IwTArray<IwPolyEdge> peGroup = new IwTArray<IwPolyEdge>();
			IwTArray<IwPolyEdge> peStartingPolyEdges = new IwTArray<IwPolyEdge>();
			IwTArray<IwPolyEdge> allPEList = new IwTArray<IwPolyEdge>();

			//store all unique vertices in the selection list
			IwTArray<IwPolyVertex> peListVerticesAll = new IwTArray<IwPolyVertex>();
			IwTArray<IwPolyFace> selFaces = new IwTArray<IwPolyFace>();
			for (int i = 0; i < selEdges.Size; i++)
			{
				// AddUnique keeps a vertex shared by several selected edges listed only once. The
				// split multipliers later test membership in this list.
				peListVerticesAll.AddUnique(selEdges[i].StartVertex);
				peListVerticesAll.AddUnique(selEdges[i].EndVertex);
				allPEList.Add(selEdges[i]);
				// The radial half-edges are stored too, so a lookup works no matter which side's
				// half-edge is met at a vertex.
				allPEList.Add(selEdges[i].Radial);
				// get set of faces surrounding these selected vertices
				IwTArray<IwPolyFace> faces = new IwTArray<IwPolyFace>();
				selEdges[i].StartVertex.GetPolyFaces(faces);
				for (int j = 0; j < faces.Size; j++)
				{
					selFaces.AddUnique(faces[j]);
				}
                selEdges[i].EndVertex.GetPolyFaces(faces);
                for (int j = 0; j < faces.Size; j++)
                {
                    selFaces.AddUnique(faces[j]);
                }
            }
			// here we compute the proper minimum edge length for the input edge length parameterized
			// forms of extrusion magnitude. Note this is the same for each vertex in the model
			double minimimLength = 1.7976931348623158e+307;
            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
			foreach (IwPolyVertex vertex in peListVerticesAll)
			{
				vertex.GetStartingPolyEdges(edges);
				foreach (IwPolyEdge edge in edges)
				{
					if (!allPEList.DoesContainElement(edge))
					{
						if (edge.Length() < minimimLength)
						{
							minimimLength = edge.Length();
						}
					}
				}
			}
			// now here we compute the face group moves due to computing the normals of the faces which
			// surround the set of selected edges
			IwVertexMovementDescription vertexMoveDescription = new IwVertexMovementDescription(this.m_movementType);
			vertexMoveDescription.NormalType = this.NormalComputationType;
			vertexMoveDescription.FirstMovementDistance = ExtrudeHeightDistance.InUniversal();
			vertexMoveDescription.MagnitudeType = ExtrudeEdgeType;
			Dictionary<IwPolyEdge, IwVector3d> vertexMovesPELookup = new Dictionary<IwPolyEdge, IwVector3d>();

			IwTGroups<IwPolyFace> peFaceGroups = new IwTGroups<IwPolyFace>();
			peFaceGroups.NewGroup();
			for (int j = 0; j < selFaces.Size; j++)
			{
				peFaceGroups.AddObjectToCurrentGroup(selFaces[j]);
			}

			IwPolyModelerFunctions.ComputeFaceGroupsVertexMoves(peFaceGroups, vertexMoveDescription,
				vertexMovesPELookup);
			// here we compute ALL of the union face moves
			IwMagnitudeType ptype = ExtrudeEdgeType;
            // With edge-length-proportional extrusion, the sideways split points use the inverse
            // proportional form. The height moves keep the type as set.
            if(ptype == IwMagnitudeType.EdgeLengthProportional)
            { 
                ptype = IwMagnitudeType.EdgeLengthProportionalInverse; 
            }
			// The width is a percentage of the shortest unselected edge leaving any selected
			// vertex. With a width of 5.0 and a shortest edge of 2.0, the width used is 0.1. If
			// every edge at those vertices is selected, the minimum keeps its large starting
			// value.
			double extrudeWidthUsed = ((double)ExtrudeWidthParameter / 100.0) * minimimLength;
			Dictionary<IwPolyEdge, IwVector3d> vertexCornerPointLookup =
				new Dictionary<IwPolyEdge, IwVector3d>();

			// A corner point is recorded only for a half-edge where both it and its clockwise
			// neighbour are selected. Each key is added once, so a duplicate half-edge here would
			// throw from Dictionary.Add.
			for (int j = 0; j < peListVerticesAll.Size; j++)
			{
				IwPolyVertex pv = peListVerticesAll[j];
				pv.GetStartingPolyEdges(peStartingPolyEdges);
				for (int k = 0; k < peStartingPolyEdges.Size; k++)
				{
					IwPolyEdge pe = peStartingPolyEdges[k];
					// do not want to allow a wire edge here
					if (!pe.IsWire())
					{
						IwPolyEdge pedge_cw = pe.CWPolyEdge;
						int tmp;
						// for the general case where we have edges in order, what do we do about the
						// filter of the last edge of a tuple of edges which have edge's CWEdge = null
						// and the next edge in the edge order has radial = null so it fails same group test?
						if (allPEList.FindElement(pe, out tmp) && allPEList.FindElement(pedge_cw, out tmp))
						{
							IwVector3d origAverageVertex;
							// compute vertex point vertexCornerPoint_
							IwPolyModelerFunctions.ComputeVertexCornerPointOnFace(pe.PolyFace, pv, ptype,
									 extrudeWidthUsed, out origAverageVertex);
							vertexCornerPointLookup.Add(pe, origAverageVertex);
						}
					}
				}
			}

			IwTArray<IwPolyFace> polyFaces = new IwTArray<IwPolyFace>();
			IwTArray<IwVector3d> cornerVertexPoints = new IwTArray<IwVector3d>();		// corner vertices
			IwTArray<IwVector3d> cornerVertex2Points = new IwTArray<IwVector3d>();		// starting center vertices
            IwTArray<int> faceGroupsCounts = new IwTArray<int>();

			// for each group of connected selected vertices
			for (int i = 0; i < peContigArrays.Size; i++)
			{
				//construct the IwTArray<IwPolyEdge> peGroup.
				peContigArrays.GetObjectsInGroup(i, peGroup);
				selVertices.ReSet();
				// allPEList is rebuilt for each connected group. From here on, the filter tests
				// only see edges in the current group.
				allPEList.ReSet();
				for (int k = 0; k < peGroup.Size; k++)
				{
					allPEList.Add(peGroup[k]);
					allPEList.Add(peGroup[k].Radial);
					selVertices.AddUnique(peGroup[k].StartVertex);
					selVertices.AddUnique(peGroup[k].EndVertex);
				}

				for (int j = 0; j < selVertices.Size; j++)
				{
					IwPolyVertex pv = selVertices[j];
					pv.GetStartingPolyEdges(peStartingPolyEdges);
					for (int k = 0; k < peStartingPolyEdges.Size; k++)
					{
						IwPolyEdge pe = peStartingPolyEdges[k];
						// do not want to allow a wire edge here
						if (!pe.IsWire())
						{
							IwPolyEdge pedge_cw = pe.CWPolyEdge;
							bool filter_flag = false;
							bool cw_filter_flag = false;
							
                            int tmp;
							if (allPEList.FindElement(pe, out tmp))
							{
								filter_flag = true;
							}
							if (allPEList.FindElement(pedge_cw, out tmp))
							{
								cw_filter_flag = true;
							}
                            // Neither half-edge touching the vertex on this face is selected. Both
                            // neighbouring edges are split. The first split point goes into
                            // cornerVertex2Points and the clockwise one into cornerVertexPoints.
                            if (!filter_flag && !cw_filter_flag)
							{
								//two cases here:
								//case 1: working with a pair of ccw cw edges
								//i.e. neither of the edges is selected, so we
								//have a pair of edges radial to each other with
								//a selected vertex on the non-incident endpoints.

								double end_multiplier = 100.0;
								double cw_end_multiplier = 100.0;

								// check for boundary check of either vertex
								// being a boundary vertex, i.e. vertex has wire edge or only 3 connections
                                if (peListVerticesAll.FindElement(pe.EndVertex, out tmp))
                                {
                                    // If the far end of the edge is also a selected vertex, the
                                    // split uses 50 instead of 100. The two cuts coming from
                                    // either end then stay on their own halves of the edge.
                                    end_multiplier = 50.0;
                                }
                                if (peListVerticesAll.FindElement(pedge_cw.StartVertex, out tmp))
                                {
                                    cw_end_multiplier = 50.0;
                                }

								IwVector3d origAverageVertex;
								IwVector3d averageVertex;

								// get and save split points for edges
								IwPolyModelerFunctions.ComputeSplitPointOnEdge(pe, ptype,
									extrudeWidthUsed, end_multiplier, false, out origAverageVertex);
								IwPolyModelerFunctions.ComputeSplitPointOnEdge(pedge_cw, ptype,
									extrudeWidthUsed, cw_end_multiplier, true, out averageVertex);
								polyFaces.Add(pe.PolyFace);
								// here, 'vertexPoint' is really the 'averageVertex' or cw vertex point
								// and 'vertex2Point' is really the ORIG proper vertex point
								cornerVertexPoints.Add(averageVertex);
								cornerVertex2Points.Add(origAverageVertex);

							}
							else if (filter_flag && cw_filter_flag)
							{
								// Both half-edges are selected, so the corner point must have been
								// recorded in the earlier pass over all vertices.
								if (!vertexCornerPointLookup.ContainsKey(pe))
								{
									IwAssert.Fails();
								}
								//case 2: both edges are members of the selection!
								//we can't do anything but compute the vertex
								//points, but we need to check radial edge just to
								//be sure it hasn't already been visited!
								IwVector3d origAverageVertex = vertexCornerPointLookup[pe];		// ORIG proper vertex
								IwPolyEdge pe_ccw = pe.CCWPolyEdge;
								// The counter-clockwise neighbour's corner is added only when it
								// was recorded too. So this face can gain one or two entries for
								// this vertex.
								if (vertexCornerPointLookup.ContainsKey(pe_ccw))
								{
									IwVector3d averageVertex = vertexCornerPointLookup[pe_ccw];	// cw vertex
									polyFaces.Add(pe.PolyFace);
									cornerVertexPoints.Add(averageVertex);
									cornerVertex2Points.Add(origAverageVertex);
								}
								polyFaces.Add(pe.PolyFace);
								cornerVertexPoints.Add(origAverageVertex);
								cornerVertex2Points.Add(pv.Point);
							}
							else
							{
								//NOT both edges are selected, so just setup the
								//averageVertex for the unselected attached edge
								//i.e. one of the edges is selected, and one is not.
								IwPolyFace poly_face = pe.PolyFace;
								// Only one of the two half-edges is selected. The selected side
								// reuses its recorded corner when one exists. Otherwise it falls
								// back to a split on the neighbouring edge.
								if (filter_flag)
								{
									IwPolyEdge pe_ccw = pe.CCWPolyEdge;
									IwVector3d averageVertex;
									if (vertexCornerPointLookup.ContainsKey(pe_ccw))
									{
										averageVertex = vertexCornerPointLookup[pe_ccw];
									}
									else
									{
										double pe_end_mult = 100.0;
										if (peListVerticesAll.FindElement(pe_ccw.EndVertex, out tmp))
										{
											pe_end_mult = 50.0;
										}
										IwPolyModelerFunctions.ComputeSplitPointOnEdge(pe_ccw, ptype,
											extrudeWidthUsed, pe_end_mult,
											false, out averageVertex);
									}

									double cw_end_mult = 100.0;
									if (peListVerticesAll.FindElement(pedge_cw.StartVertex, out tmp))
									{
										cw_end_mult = 50.0;
									}
									IwVector3d origAverageVertex2;
									IwPolyModelerFunctions.ComputeSplitPointOnEdge(
										pedge_cw, ptype, extrudeWidthUsed,
										cw_end_mult, true, out origAverageVertex2);

									cornerVertexPoints.Add(averageVertex);
									cornerVertex2Points.Add(origAverageVertex2);
								}
								else
								{
									IwPolyEdge pe_cw = pedge_cw.CWPolyEdge;
									IwVector3d origAverageVertex;
									if (vertexCornerPointLookup.ContainsKey(pedge_cw))
									{
										origAverageVertex = vertexCornerPointLookup[pedge_cw];
									}
									else
									{
										double pe_end_mult = 100.0;
										if (peListVerticesAll.FindElement(pe_cw.StartVertex, out tmp))
										{
											pe_end_mult = 50.0;
										}
										IwPolyModelerFunctions.ComputeSplitPointOnEdge(pe_cw, ptype,
											extrudeWidthUsed, pe_end_mult,
											true, out origAverageVertex);
									}
									double full_edge_mult = 100.0;
									if (peListVerticesAll.FindElement(pe.EndVertex, out tmp))
									{
										full_edge_mult = 50.0;
									}
									IwVector3d origAverageVertex2;
									IwPolyModelerFunctions.ComputeSplitPointOnEdge(pe, ptype,
											extrudeWidthUsed, full_edge_mult,
											false, out origAverageVertex2);
									cornerVertexPoints.Add(origAverageVertex2);
									cornerVertex2Points.Add(origAverageVertex);
								}
                                // Every entry made in this branch adds one face, keeping
                                // polyFaces, cornerVertexPoints and cornerVertex2Points the same
                                // length.
                                polyFaces.Add(poly_face);
                            }
						}
					}
				}
			}

            //here we want to test if we can remove faces with complete holes in
            //the interior due to them getting two cuts, one from each face adjacent
            //to an original edge!

            IwTArray<IwPolyFace> newPolys = new IwTArray<IwPolyFace>();
            IwTArray<IwVector3d> newPoints = new IwTArray<IwVector3d>();
            IwTArray<IwVector3d> newPoints2 = new IwTArray<IwVector3d>();

            #region tests for remove sold faces HERE
            // Each selected face can be listed several times, once per corner cut. This pass
            // merges the entries for a face, keeps only cut pairs that differ by more than 1e-12
            // squared distance, and counts them. Entries already merged are set to null so later
            // passes skip them.
            for (int i = 0; i < polyFaces.Size; i++)
            {
                IwPolyFace cachedFace = polyFaces[i];
                if (cachedFace != null)
                {
                    newPolys.Add(cachedFace);
                    newPoints.Add(cornerVertexPoints[i]);
                    newPoints2.Add(cornerVertex2Points[i]);
                    polyFaces[i] = null;
                    int countCachedPoly = 1;
                    for(int j = i+1; j < polyFaces.Size; j++)
                    {
                        IwPolyFace chk = polyFaces[j];
                        if(chk != null)
                        {
                            if(chk == cachedFace)
                            {
                                polyFaces[j] = null;
                                double distSqrd = cornerVertexPoints[j].DistanceBetweenSquared(newPoints[newPoints.Size-1]);
                                double distSqrd2 = cornerVertex2Points[j].DistanceBetweenSquared(newPoints2[newPoints2.Size - 1]);
                                if ((distSqrd > 1e-12) || (distSqrd2 > 1e-12))
                                {
                                    countCachedPoly++;
                                    newPoints.Add(cornerVertexPoints[j]);
                                    newPoints2.Add(cornerVertex2Points[j]);
                                }
                            }
                        }
                    }
                    cachedFace.GetPolyEdges(peGroup);
                    // A face with two distinct cuts per edge (for example 8 cuts on a quad) is cut
                    // from every side. It gets an inset instead of a slice, and its entries are
                    // dropped from the slice lists.
                    if((peGroup.Size*2) == countCachedPoly)
                    {
                        //extra checking HERE COULD BE FULLY INSET QUAD!!!
                        IwTArray<IwPolyFace> cachedFaces = new IwTArray<IwPolyFace>();
                        cachedFaces.Add(cachedFace);
                        IwTGroups<IwPolyFace> faceGroups = new IwTGroups<IwPolyFace>();
                        IwPolyModelerFunctions.GetAdjacentFaceGroups(cachedFaces, IwPolyFaceGroupingType.EdgeGrouping,
                            faceGroups);

                        Dictionary<IwPolyEdge, IwVector3d> vertexMoves = new Dictionary<IwPolyEdge, IwVector3d>();

                        IwVertexMovementDescription moveDesc = new IwVertexMovementDescription(IwMovementType.Inset);

                        moveDesc.FirstMovementDistance = 0.0;
                        moveDesc.EdgeLengthProportionalInsetAngle = false;
                        moveDesc.MagnitudeType = this.ExtrudeEdgeType;
                        // The inset scale is the complement of the width percentage. The default
                        // width of 5.0 gives a scale of 0.95.
                        moveDesc.Scale = 1.0 - (ExtrudeWidthParameter / 100.0);

                        IwPolyModelerFunctions.ComputeFaceGroupsVertexMoves(faceGroups, moveDesc, vertexMoves);

                        IwSplitMoveBridgePMO pmo2 = new IwSplitMoveBridgePMO(faceGroups, vertexMoves, false);
                        pmo2.ExecuteCommand(polyBrep);
                        m_smbOperations.Add(pmo2);

                        // The face was appended last, and its countCachedPoly points start at the
                        // same index in both point lists. The face and its points are removed
                        // together so the three lists stay aligned for the slice operation.
                        int coutnt = newPoints.Size - countCachedPoly;
                        newPolys.RemoveLast();
                        newPoints.RemoveAt(coutnt, countCachedPoly);
                        newPoints2.RemoveAt(coutnt, countCachedPoly);
                    }
                    else
                    {
                        // faceGroupsCounts gets one entry per face kept in newPolys. It tells the
                        // slice operation how many point pairs in newPoints and newPoints2 belong
                        // to that face.
                        faceGroupsCounts.Add(countCachedPoly);
                    }
                }
            }

            #endregion

            //Here we are going to make a dictionary of the slice points
            //key is PE to go with passed vertex
            Dictionary<IwPolyEdge, IwVector3d> sliceMoves = new Dictionary<IwPolyEdge, IwVector3d>();
            for (int i = 0; i < peListVerticesAll.Size; i++)
            {
                IwPolyVertex testpv = peListVerticesAll[i];
                // For each selected vertex, the first movement keyed by a half-edge starting there
                // is used. Dictionary order decides which one that is, and later matches for the
                // same vertex are skipped.
                foreach (IwPolyEdge testpe in vertexMovesPELookup.Keys)
                {
                    if (testpe.StartVertex == testpv)
                    {
                        sliceMoves.Add(testpe, vertexMovesPELookup[testpe]);
                        break;
                    }
                }
            }

            // newPoints2 holds the original-side points and newPoints the clockwise-side points,
            // as filled in the loops above.
            IwSliceFacesWithLinesAndMovePMO pmo = new IwSliceFacesWithLinesAndMovePMO(newPolys,
                faceGroupsCounts, newPoints2, newPoints, sliceMoves, false);
            pmo.ExecuteCommand(polyBrep);
			
            m_smbOperations.Add(pmo);
		  
            SubDExec.Invalidate(ValidationTypes.DisplayNotification);
            SubDExec.Invalidate(ValidationTypes.Display);
			
            return new GeomCommandExecutionResult(GeomOperationTypes.All);
		}

		//---------------------------------------------------------------------
		/// <summary>
		/// Undo this command
		/// </summary>
		/// <param name="change">Undo or redo change</param>
		/// <returns>The geom operation types to which this command will apply </returns>
		protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
		{
			// The operations are undone in reverse order of execution, since each was applied to
			// the mesh left by the one before.
			for (int i = m_smbOperations.Size - 1; i >= 0; i--)
			{
				m_smbOperations[i].Undo(SubDExec.ControlMesh);
			}
			// The undone operations are cleared, so running the command again does not undo them a
			// second time.
			m_smbOperations.ReSet();
			UndoTweakTableEdits();
            return GeomOperationTypes.All;
		}

        // Update in place

        //---------------------------------------------------------------------
        /// <summary>
        /// Updates the settings
        /// </summary>
        /// <returns>The operation type to which the update applies</returns>
        protected override GeomOperationTypes UpdateInPlace()
        {
            return GeomOperationTypes.All;
        }

        protected override Boolean CanUpdateInPlace()
        {
            if (ChangePreventsUpdateInPlace)
            { return false; }
            else
            { return true; }
        }

        //---------------------------------------------------------------------
        /// <summary>
        /// Get the name of this command
        /// </summary>
        /// <returns>the name of this command</returns>
        public override string GetName()
		{
			return Resources.Strings.CommandLabels.Extrude;
		}
	}
    //****************************************************
    // Chamfer Command
    //****************************************************

    [Serializable]
    public class EdgeChamferCmd : EdgeExtrudeCmd
    {

        private IwRemoveEdgesPMO m_removeEdgesPMO;

        private IwRemoveVerticesPMO m_removeVertsPMO;

        //---------------------------------------------------------------------
        public EdgeChamferCmd(SubDExecutive executive)
            : base(executive)
        {
        }

        //---------------------------------------------------------------------
        /// <summary>
        /// Get the name of this command
        /// </summary>
        /// <returns>the name of this command</returns>
        public override string GetName()
        {
            return Resources.Strings.CommandLabels.EdgeChamfer;
        }

        //---------------------------------------------------------------------
        /// <summary>
        /// Undo this command
        /// </summary>
        /// <param name="change">Undo or redo change</param>
        /// <returns>The geom operation types to which this command will apply </returns>
        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            // The edge removal is undone before the base undo, reversing the order it was applied
            // in after the extrude.
            if(m_removeEdgesPMO != null)
                m_removeEdgesPMO.Undo(SubDExec.ControlMesh);
            return base.UndoInternal(change);
        }

        //---------------------------------------------------------------------
        /// <summary>
        /// Executes this command
        /// </summary>	
        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            PolyEdgeSelection edgeSel = SubDExec.CurrentSelection as PolyEdgeSelection;
            IwAssert.NotNull(edgeSel);
            // The selected vertices are read before the base extrude runs, because the base
            // command changes the mesh.
            IwTArray<IwPolyVertex> activeSelectedVertices = edgeSel.GetPolyVertices();

            base.ExecuteInternal();

            IwPolyBrep polyBrep = SubDExec.ControlMesh;
            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
            HashSet<IwPolyVertex> hashMe = new HashSet<IwPolyVertex>();
            foreach (IwPolyVertex vert in activeSelectedVertices)
            {
                hashMe.Add(vert);
            }

            IwTArray<IwPolyEdge> edges2 = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> used = new IwTArray<IwPolyEdge>();
            foreach (IwPolyVertex vert in activeSelectedVertices)
            {
                vert.GetStartingPolyEdges(edges);
                foreach (IwPolyEdge edge in edges)
                {
                    int tmp;
                    // Edges joining two selected vertices are gathered once per radial pair, then
                    // removed as a group.
                    if(activeSelectedVertices.FindElement(edge.EndVertex, out tmp))
                    {
                        if (!used.FindElement(edge, out tmp) && !used.FindElement(edge.Radial, out tmp))
                        {
                            used.Add(edge);
                        }
                    }
                }
            }
            m_removeEdgesPMO = new IwRemoveEdgesPMO(used, true);
            m_removeEdgesPMO.ExecuteCommand(polyBrep);

            IwTArray<IwPolyVertex> fullOnes = new IwTArray<IwPolyVertex>();
            IwTArray<IwPolyVertex> halfOnes = new IwTArray<IwPolyVertex>();

            foreach (IwPolyVertex vert in activeSelectedVertices)
            {
                vert.GetStartingPolyEdges(edges2);
                // After the edges are removed, a vertex with at most two outgoing edges is removed
                // outright. A vertex with more gets its edges made manifold and removed one by
                // one.
                if(edges2.Size > 2)
                {
                    halfOnes.Add(vert);
                }
                else
                {
                    fullOnes.Add(vert);
                }
            }
            if(fullOnes.Size > 0)
            {
                m_removeVertsPMO = new IwRemoveVerticesPMO(fullOnes);
                m_removeVertsPMO.ExecuteCommand(polyBrep);
                // The vertex removal is disposed right away and the field is cleared. So
                // UndoInternal only undoes the edge removal.
                m_removeVertsPMO.Dispose();
                m_removeVertsPMO = null;
            }
          

            foreach (IwPolyVertex vert in halfOnes)
            {
                vert.GetStartingPolyEdges(edges);
                foreach(IwPolyEdge edge in edges)
                {
                    IwPolyEdge ccw;
                    IwPolyLoop outer;
                    IwPolyFace pf;
                    edge.PolyFace.MakeManifoldEdge(edge.CCWPolyEdge, edge.CWPolyEdge, false,
                        out ccw, out outer, out pf);
                }
                vert.GetStartingPolyEdges(edges);
                IwRemoveEdgesPMO second = new IwRemoveEdgesPMO(edges, true);
                second.ExecuteCommand(polyBrep);
            }

            SubDExec.Invalidate(ValidationTypes.DisplayNotification);
            SubDExec.Invalidate(ValidationTypes.Display);
            // The chamfer changes the mesh topology, so it asks for a forced full update instead
            // of All.
            return new GeomCommandExecutionResult(GeomOperationTypes.ForceFullUpdate);
        }
    }
#pragma warning restore 1591
}

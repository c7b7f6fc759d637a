#region Usings
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;
using System;
using System.Linq;
using System.Collections.Generic;
#endregion // Usings


namespace Teltazo.SolidsSharp.BrepOperations
{
    /// <summary>
    /// Provides an implementation of <see cref="IwQuadTessellator"/> that uses <see cref="IwMesh"/>
    /// objects to get closest points on meshed surfaces.
    /// </summary>
    /// <remarks>
    /// This is the native SolidsSharp quad tessellator.
    /// </remarks>
	public partial class IwQuadTessOnMesh : IwQuadTessellator
	{
		#region Methods

		/// <summary>
		/// Method that trims a boundary node (dart) that is between two consecutive convex corner Nodes.
		/// </summary>
		/// <param name="boundaryNode">The boundary node to trim.</param>
		/// <param name="otherBoundaryNode">The next node on the boundary after the <i>boundaryNode</i>.</param>
		/// <param name="scratchEdges">An array of scratch, non-boundary polygon edges used for trimming.</param>
		/// <param name="couldNotTrim">Outputs true if trimming could not be done.</param>
		private void TrimBoundaryNodeBetweenTwoConvexCorners(IwPavingNode boundaryNode, IwPavingNode otherBoundaryNode, IwTArray<IwPolyEdge> scratchEdges, out bool couldNotTrim)
		{
			couldNotTrim = false;

			//define two vectors, c1 using the boundaryNode's PolyEdge or document Edge, and c2 using its CWPolyEdge or document
			//Edge. The vectors point into the two polygon adjacent to the boundaryNode's PolyEdge.
			IwPolyEdge boundaryEdge = boundaryNode.PolyEdge; //edge we are adding the new edge to
			IwPolyEdge otherBoundaryEdge = otherBoundaryNode.PolyEdge;
			IwPolyEdge boundaryNodeCW = boundaryNode.PolyEdge.CWPolyEdge;  //edge the new edge will cut into

			//we know the vEnd of edges
			IwVector3d pBEStart = boundaryEdge.StartPoint;
			IwVector3d pBCWStart = boundaryNodeCW.StartPoint;
			IwVector3d pOBEEnd = boundaryEdge.EndPoint;
			IwVector3d pOBECCWEnd = boundaryEdge.CCWPolyEdge.EndPoint;

			IwVector3d boundaryToInteriorVec = GetInteriorNormal(boundaryNode, 0.5);
			IwVector3d cutEndPoint = pBEStart + boundaryToInteriorVec;

			//we need end of other boundary node's vector
			IwVector3d otherBoundaryvec = GetInteriorNormal(otherBoundaryNode, 0.5);
			IwVector3d otherBoundaryEdgeEnd = pOBEEnd + otherBoundaryvec;

			//prevent extending the new vectors too far towards the middle
			double boundaryToInteriorVecLength = boundaryToInteriorVec.Length();
			double otherBoundaryvecLength = otherBoundaryvec.Length();
			const double maximumPullBackRatio = 1.2;
			// Clamp each inward vector to at most 1.2 times the other's length so one side cannot
			// reach much deeper into the face. For example, lengths 3 and 1 make the first vector
			// 1.2 long.
			if (boundaryToInteriorVecLength > (otherBoundaryvecLength * maximumPullBackRatio))
			{
				boundaryToInteriorVec.Unitize();
				boundaryToInteriorVec = boundaryToInteriorVec * otherBoundaryvecLength * maximumPullBackRatio;
				cutEndPoint = pBEStart + boundaryToInteriorVec;
			}
			if (otherBoundaryvecLength > (boundaryToInteriorVecLength * maximumPullBackRatio))
			{
				otherBoundaryvec.Unitize();
				otherBoundaryvec = otherBoundaryvec * boundaryToInteriorVecLength * maximumPullBackRatio;
				otherBoundaryEdgeEnd = pOBEEnd + otherBoundaryvec;
			}

			//adjust the CvEnd so that the two directions point in roughly towards each other
			if (boundaryToInteriorVec.Dot(otherBoundaryvec) < 0)
			{
				cutEndPoint = pBEStart + otherBoundaryvec;
				boundaryToInteriorVec = otherBoundaryvec;
				// The borrowed direction can place the point far from the boundary edge's start,
				// so it is pulled back within three maximum edge lengths.
				CanGetClosestPointOnMeshWithRadius(cutEndPoint, Maximum3DEdgeLength * 3.0,  boundaryEdge.Tolerance, out cutEndPoint);
			}

			//reasons for adjustment: parallel vectors (cutEndPoint IS other end point - old case), our 
			//new computed other end point is too close
			double dist = cutEndPoint.DistanceBetween(otherBoundaryEdgeEnd);
			double distPrev = boundaryEdge.Length();
			// If the two new interior points lie closer together than a third of the boundary
			// edge, both are pulled halfway back. For example, a boundary edge of length 3
			// triggers this when the points are less than 1 apart.
			if (dist < (distPrev / 3.0))
			{
				cutEndPoint = pBEStart + 0.5 * boundaryToInteriorVec;
				otherBoundaryEdgeEnd = pOBEEnd + 0.5 * otherBoundaryvec;
			}

			// if the segments are not parallel, they should not be close! if yes extend one so that things sort out right
			const double testLength = 0.2;
			// The intersection tolerance is 0.2 of the shorter inward vector. For example, lengths
			// 2 and 5 give a tolerance of 0.4.
			double tempLength = Math.Min(boundaryToInteriorVec.Length(), otherBoundaryvec.Length()) * testLength;
			var intPairs = new IwTArray<IwVector3d>(2);
			IwGeometryUtilities.SegmentSegmentIntersect(pBEStart, cutEndPoint, pOBEEnd, otherBoundaryEdgeEnd, tempLength, intPairs);

			// A single intersection means the two new segments cross. Swapping their far ends
			// uncrosses them, so the new quad is not twisted.
			if (intPairs.Size == 1)
			{
				//flip the direction so the segments diverge from intersection point
				var tempdir = cutEndPoint;
				cutEndPoint = otherBoundaryEdgeEnd;
				otherBoundaryEdgeEnd = tempdir;
			}

			//To avoid unexpected errors I need pCutStart pointing in edge's direction and pCutEnd pointing at edges end-OPPOSITE directions.
			//To make sure we have dart-pushed polygons. Double-checking the connections to top, bottom, left right and other injection points
			if (PointOnLine(cutEndPoint, boundaryEdge.StartPoint, scratchEdges))
			{
				//the StartPoint of edge already exists in pavingGraph.
				couldNotTrim = true;
				return;
			}

			if (PointOnLine(cutEndPoint, otherBoundaryEdgeEnd, scratchEdges))
			{
				//the other end of new edge is already in pavingGraph
				couldNotTrim = true;
				return;
			}

			if (PointOnLine(otherBoundaryEdgeEnd, boundaryEdge.CCWPolyEdge.StartPoint, scratchEdges))
			{
				//the OtherEnd of Boundary edge already exists in pavingGraph
				couldNotTrim = true;
				return;
			}

			//set up the endpoints of the edge to sever
			IwPolyVertex polyVertex1;
			IwPolyEdge temporaryPolyEdge;
			IwPolyLoop temporaryPolyLoop;

			//make a new edge starting at pCutStart.  Add it to 
			//the graph data structure's scratch edges so that Retract() can check distances from it.

			boundaryEdge.PolyFace.MakeSingleVertexLoop(cutEndPoint,  boundaryEdge.Tolerance, out polyVertex1, out temporaryPolyEdge, out temporaryPolyLoop);
			IwPolyEdge newBoundaryToInteriorEdge;
			SetupCuttingEdge(polyVertex1, boundaryEdge, out newBoundaryToInteriorEdge);

            // Scratch edges are kept so that later PointOnLine and retract checks see the cuts
            // made so far.
            scratchEdges.Add(newBoundaryToInteriorEdge);
            AddVertex(polyVertex1, this.CurrentPaveLevel, null); //Non-accurate position of the Vertex
            boundaryNode.ConnectingPolyEdge = newBoundaryToInteriorEdge; //this is temporary polyedge

			//make a new edge starting from the pCutEnd
			//set up the endpoints of the edge to sever
			IwPolyVertex polyVertex2;
			boundaryEdge.PolyFace.MakeSingleVertexLoop(otherBoundaryEdgeEnd, boundaryEdge.Tolerance, out polyVertex2, out temporaryPolyEdge, out temporaryPolyLoop);

			IwPolyEdge newOtherInteriorEdge;
			// The second cutting edge hangs off the edge counter-clockwise of the boundary edge,
			// which is where the other boundary node's edge starts.
			SetupCuttingEdge(polyVertex2, boundaryEdge.CCWPolyEdge, out newOtherInteriorEdge);

            scratchEdges.Add(newOtherInteriorEdge);
			otherBoundaryNode.ConnectingPolyEdge = newOtherInteriorEdge;

			IwPolyEdge newCuttingEdge;
			IwPolyFace leftQuad;
			// A false result means the face could not be split between the two new vertices. This
			// is treated as a computation error and not as a soft failure reported through
			// couldNotTrim.
			if (SplitFaceBetweenVertices(boundaryEdge.PolyFace, polyVertex1, polyVertex2, out newCuttingEdge, out leftQuad, false) == false)
			{
				IwAssert.Throw(IwThrowExceptions.ComputationError);
			}

			if (newCuttingEdge != null) //could be null if it attempted to cut a "big" non-4-sided polygon
				scratchEdges.Add(newCuttingEdge);
			// The cutting edge is two-sided. Its radial is taken when needed so that the top edge
			// recorded belongs to the face left over, not to the new quad.
			if (newCuttingEdge.PolyFace == leftQuad) //switch edges if needed
				newCuttingEdge = newCuttingEdge.Radial;

            AddVertex(polyVertex2, this.CurrentPaveLevel, null); //Non-accurate position of the Vertex
			AddTopEdge(newCuttingEdge, boundaryEdge);
			AddQuad(leftQuad);
		}

        /// <summary>
        /// Use <see cref="IwQuadTessellator.AddQuad"/> when adding a quad face.
        /// </summary>
        /// <param name="endEdge"></param>
        /// <param name="belowEndEdge"></param>
		public override void AddTopEdge(IwPolyEdge endEdge, IwPolyEdge belowEndEdge)
		{
			//add this polyedge to the current row collector so we can check stopping conditions
			m_currentRowEdges.Add(endEdge);

		    //the new top edge should have the same lengths as the below edge
			double below3DLength;

			// The below edge's 3D length is computed once and cached. Later lookups of the same
			// edge reuse the cached value.
			if (!boundaryEdgeLengthMap.ContainsKey(belowEndEdge))
			{
                double value = Get3DLengthOf2DPolyEdge(belowEndEdge);
				boundaryEdgeLengthMap.Add(belowEndEdge, value);
			}

			below3DLength = boundaryEdgeLengthMap[belowEndEdge];

			//we take advantage of the rad-edge data structure arrangement by ensuring the below length is the same
			//for the top edge
			boundaryEdgeLengthMap[endEdge] = below3DLength;

			//check and update the vertex ordinal numbers
			IwPolyVertex vertex1 = endEdge.StartVertex;
            IwPolyVertex vertex2 = endEdge.EndVertex;
			
			// Ordinals must be up to date before the split check, because SplitRadialEdge reads
			// them to age the new vertex.
			UpdateVertexOrdinal(vertex1);
			UpdateVertexOrdinal(vertex2);

            CheckAndSplitEdgeIfNeeded(endEdge);
		}

		/// <summary>
		/// Checks the <paramref name="edge"/> and, if needed, will split it into two by adding a new vertex.
		/// </summary>
		/// <param name="edge">The edge to check against.</param>
		public void CheckAndSplitEdgeIfNeeded(IwPolyEdge edge)
		{
			if (edge.Radial != null)
			{
				//if the edge is radial (2-sided) and is a convex corner to neighboring quads
				// then we need to add a new vertex on the radial edge
				if (EdgeIsAConcaveCornerToQuadNeighbors(edge) == false)
				{
					// Only the face on this side is passed. The split is made on the radial edge,
					// so the neighbouring quad gains the extra vertex.
					var facearray = new IwTArray<IwPolyFace>();
					var activequadarray = new IwTArray<IwPolyFace>();
					facearray.Add(edge.PolyFace);
					SplitRadialEdge(facearray, edge.Radial, activequadarray, true);
					return;
				}
			}
		}

		/// <summary>
		/// Method used in Dart trimming on boundary nodes (filling a convex spot on a quad face). This method sets up <see cref="IwPolyVertex"/> and <see cref="IwPolyEdge"/> for a cut.
		/// </summary>
		/// <param name="polyVertex1">Newly created vertex.</param>
		/// <param name="boundaryToSplit"><see cref="IwPolyEdge"/> that will be used to make the first cut.</param>
		/// <param name="cuttingEdge">The edge that will make the cut from the new polyVertex.</param>
		private void SetupCuttingEdge(IwPolyVertex polyVertex1, IwPolyEdge boundaryToSplit, out IwPolyEdge cuttingEdge)
		{
			//the original link was already set up so we don't need to set it now
			//set a marker/attribute that we are using as a scratch edge
		    IwPolyEdge linkedEdge = polyVertex1.FirstPolyEdge;
			// The loop is captured before the edge is removed, because it is disposed once the
			// edges have moved to the boundary loop.
			IwPolyLoop polyLoop = linkedEdge.PolyLoop;

			//remove the old edge from the structure
			polyLoop.Remove(linkedEdge);

			//we need a new PolyEdge to insert back into the structure, since there is no "split" function available
			cuttingEdge = IwPolyEdge.Recycle(linkedEdge.Tolerance);

			//re-attach it as attached to PolyVertex1 (be sure it is not attached to the edge vEnd but the start)
			//make sure we don't happend to already have an edge attached
			boundaryToSplit.StartVertex.AddPolyEdge(cuttingEdge);

			//attach the new edge as radial to the old edge
			cuttingEdge.m_pNextRadialE = linkedEdge;
			cuttingEdge.m_pLastRadialE = linkedEdge;
			linkedEdge.m_pNextRadialE = cuttingEdge;
			linkedEdge.m_pLastRadialE = cuttingEdge;

			//re-attach the polyVertex1 in the poly loop using the boundary edge
			IwPolyEdge toSplitCW = boundaryToSplit.CWPolyEdge;
			IwPolyLoop polyLoop2 = toSplitCW.PolyLoop;
			//add the newly added polyVertex1 to the PolyLoop of the toSplit
			//Especially here when two edges starts with same positions, which one is the first one, 
			//in the middle or the last one in the loopy.
			polyLoop2.InsertAfter(cuttingEdge, toSplitCW);
			polyLoop2.InsertAfter(linkedEdge, cuttingEdge);
			polyLoop.Dispose();
			//at this point we have two polyEdges between polyVertex1 and the boundaryToSplit CWPolyEdge
			//neither polyEdge is association with an edge or doc edge
			//we will use the polyEdge that is associated with the higher structural edge
			//we need to work out which connecting polyEdge to use.  If the CW face is
			//a higher face, then this first connecting one below should be kept in
			//the hash array.  If the CCW poly is the higher one, then the next
			//one.  
			//in this case, no action required, when cutting happen, we will handle it
		}

		/// <summary>
		/// Method used in Dart trimming on interior nodes (filling a convex spot on a quad face). This method sets up <see cref="IwPolyVertex"/> and <see cref="IwPavingNode"/> for a cut.
		/// </summary>
        /// <param name="node">The vertex to make the cut at.</param>
		/// <param name="length"></param>
        /// <param name="minimum3DEdgeLength1"></param>
		/// <param name="scratchEdges">An array of scratch, non-boundary polygon edges used for trimming.</param>
		/// <param name="couldNotTrim">Outputs true if a trimming is not possible.</param>
        private void TrimInteriorScratchNode(IwPavingNode  node, double length, double minimum3DEdgeLength1, IwTArray<IwPolyEdge> scratchEdges, out bool couldNotTrim)
		{			
			couldNotTrim = false;

			IwPolyFace quadBoundaryFace;
			// The cast keeps the ratio at 0.666…; integer division 2/3 would give 0.
			IwStatus trimDidWork = TrimInteriorNode(node, (double)2 / 3, false, out quadBoundaryFace, scratchEdges, out couldNotTrim);

			//if we have trimmed the node off, we are done, we are reporting via couldNotTrim=false
			if (couldNotTrim == true)
				return;

            //call the mine one. It will handle the rest.
            if (CalculateInteriorTrimAndCut(node, length, minimum3DEdgeLength1, scratchEdges, out couldNotTrim) == IwStatus.Error)
                couldNotTrim = true;            
		}

        private IwStatus CalculateInteriorTrimAndCut(IwPavingNode node, double length, double minimum3DEdgeLength1,
            IwTArray<IwPolyEdge> scratchEdges, out bool couldNotTrim)
        {
            couldNotTrim = false; //default value
            IwPolyEdge edge = node.PolyEdge;
            IwPolyEdge edgeCW = node.PolyEdge.CWPolyEdge;
            IwVector3d pNodeEdgePoint = edge.StartPoint; 
            IwVector3d pCwEdgePoint = edgeCW.StartPoint;
            IwVector3d pNodeEdgeEnd = edge.EndPoint;

            //define the point we will put the split at
            IwVector3d originalVector = GetInteriorNormal(node, length);
            IwVector3d cutPoint = pNodeEdgePoint + originalVector;
            //check for bad values here!
            double shortLength = originalVector.Length();
            // Cuts shorter than the minimum edge length are refused, because they would create
            // degenerate edges.
            if (shortLength < Minimum3DEdgeLength)
            {
                couldNotTrim = true;
                return IwStatus.Error;
            }
            // The cut must also reach a quarter of the surrounding four-side length. For example,
            // a surrounding length of 8 requires a cut of at least 2.
            double conditionLength = GetSurroundingEdge4SideLength(node.PolyEdge.StartVertex)/4;
            if (shortLength < conditionLength) //has to take arclength into an account and CW edge-length
            {
                couldNotTrim = true;
                return IwStatus.Error;
            }

            //Figure out Cw polyedge's new connecting point pCwEdgeInteriorPoint.
            IwVector3d originalCwVector = GetInteriorNormal(node, minimum3DEdgeLength1);
            IwVector3d cwCutPoint = pNodeEdgePoint + originalCwVector;

            //check for bad values here!
            if (originalCwVector.Length() < Minimum3DEdgeLength)
            {
                couldNotTrim = true;
                return IwStatus.Error;
            }
            // When the clockwise cut is too short, it restarts from the clockwise edge's start
            // with half the main vector. It fails if that point cannot be retracted.
            if (originalCwVector.Length() < conditionLength)
            {
                cwCutPoint = node.PolyEdge.CWPolyEdge.StartPoint + 0.5 * originalVector;
                if (!CanGetClosestPointOnMeshWithRadius(cwCutPoint, Maximum3DEdgeLength, 1e-12, out cwCutPoint))
                {
                    couldNotTrim = true;
                    return IwStatus.Error;
                }
                    
            }

            if (edge.CWPolyEdge != null)
            {
                if (edge.CWPolyEdge.CWPolyEdge != null)
                {
                    IwPolyEdge cw = edge.CWPolyEdge;
                    IwPolyEdge cwcw = cw.CWPolyEdge;
                    IwVector3d faceNormal = GetFaceNormal(edge);
                    //Making sure pCwEdgePoint is in between our main vector
                    IwVector3d cCcw = cw.CCWVector;
                    IwVector3d cCw = cwcw.CWVector;
                    // The cross products with the face normal bound the wedge at the clockwise
                    // corner. A cut point outside it would make the new quad fold over.
                    IwVector3d sideCone = faceNormal*cCcw;
                    IwVector3d sideCone2 = faceNormal*cCw*-1;

                    if (!(cwCutPoint - cw.StartPoint).IsInsideSector(cCcw, sideCone, cCw))
                    {
                        couldNotTrim = true;
                        return IwStatus.Error;
                    }
                }
            }
            // Inspections for broken cutting edges
            // Can't trim if cut point is on a lined-up edge

            if (PointOnLine(cutPoint, edge.StartPoint, scratchEdges))
            {
                couldNotTrim = true;
                return IwStatus.Error;
            }

            if (PointOnLine(cutPoint, cwCutPoint, scratchEdges))
            {
                couldNotTrim = true;
                return IwStatus.Error;
            }

            if (PointOnLine(cwCutPoint, edgeCW.StartPoint, scratchEdges))
            {
                couldNotTrim = true;
                return IwStatus.Error;
            }

            //Can't trim if both edges on cw face are lined up
            if (!PointsCannotbeSegment(cutPoint, edge.StartPoint))
            {
                couldNotTrim = true;
                return IwStatus.Error;
            }
          
            // ------------ trim for the interior points -----------------:
            //for split segment at a vertex

            //take current vEnd split the adjacent polyedge at its vEnd.
            //We need a PolyEdge that should be connected to QUAD regardless. Therefore, we first need to single vertex loop at the cut point
            IwPolyVertex polyOtherVertex;
            IwPolyEdge oldPolyEdge;
            IwPolyLoop newPolyLoop;
            IwPolyEdge newCwPolyEdge;

            // Vertex creation begins only after every rejection test above has passed, so an Error
            // return leaves the structure unchanged.
            edge.PolyFace.MakeSingleVertexLoop(cutPoint, edge.Tolerance, out polyOtherVertex, out oldPolyEdge, out newPolyLoop);

            //setup the pseudo splitting, therefore the other side of the polyEdge doesn't exist
            //yet, we are here going through all inspections or fixes on the other document Edge

            //change Start polyVertex vEnd to attach to the cutting edge
            SetupCuttingEdge(polyOtherVertex, edge, out newCwPolyEdge);

            scratchEdges.Add(newCwPolyEdge);
            AddVertex(polyOtherVertex, CurrentPaveLevel, null); //Non-accurate position of the Vertex
            node.ConnectingPolyEdge = newCwPolyEdge;

            //if there is no double value, Otherwise, skip here, we already have it.
            //handle the cut on the other new PolyEdge vEnd, which also singles off the v_end
            //including fixing vEnd that came into the cut edge and singles off another side that.
            IwPolyVertex polyVertex2;

            edge.PolyFace.MakeSingleVertexLoop(cwCutPoint, edge.Tolerance, out polyVertex2, out oldPolyEdge, out newPolyLoop);
            IwPolyEdge polyEdge2;
            // The second vertex is attached at the edge counter-clockwise of the first cutting
            // edge, chaining the two cuts along the new quad's side.
            SetupCuttingEdge(polyVertex2, newCwPolyEdge.CCWPolyEdge, out polyEdge2);
            scratchEdges.Add(polyEdge2);

            IwPolyEdge newCuttingEdge;
            IwPolyFace leftQuad;
            if (
                SplitFaceBetweenVertices(edge.PolyFace, edgeCW.StartVertex, polyVertex2, out newCuttingEdge, out leftQuad,
                    false) == false)
            {
                IwAssert.Throw(IwThrowExceptions.ComputationError);
            }

            scratchEdges.Add(newCuttingEdge);

            AddVertex(polyVertex2, CurrentPaveLevel, null); //Non-accurate position of the Vertex
            //Figure out which edge needs to be put there.
            AddTopEdge(polyEdge2, node.PolyEdge);
            AddTopEdge(newCuttingEdge, node.PolyEdge); //add this one too
            AddQuad(leftQuad);
            return IwStatus.Success;
        }

        /// <summary>
        /// Returns true if a PolyFace is queued to be quadrilateral.
        /// </summary>
        /// <param name="polyFace">Face to be checked.</param>
        /// <returns>True if polyFace is queued to be quadrilateral.</returns>
        private bool FaceIsQueuedToBeQuad(IwPolyFace polyFace)
		{
            // While quad ages are being recorded, only membership in that map counts and the edge
            // count is ignored. Otherwise any four-edged face qualifies.
            if (quadAgeMap != null)
                if (quadAgeMap.Count > 0)
				    {
					    return quadAgeMap.ContainsKey(polyFace); //has the face been annotated as to when it was made
				    }
                
            return polyFace.GetNumberOfPolyEdges() == 4;
		}

		/// <summary>
		/// Method getting a bool result on <paramref name="currentRow"/> and <paramref name="rowQuadAgeMap"/> to check if row is finished.
		/// </summary>
		/// <param name="currentRow">Row edges that we are checking.</param>
		/// <param name="rowQuadAgeMap">Mapping quad ages for row vertices.</param>
		/// <param name="rowFinished">Outputs true if the row is finished.</param>
        private void IsCurrentRowFinished(IwPavingRow currentRow, IwTArray<IwPavingNode> rowQuadAgeMap, out bool rowFinished)
		{
			rowFinished = false;

			// An empty previous row has nothing to finish.
			if (currentRow.PreviousRow.Size == 0)
				return;

			//remove the last vertex on the row because we will add it again when hits the pavedge scrath array
			currentRow.PreviousRow.RemoveLast();

			//if the last is a corner, we have an empty row, and need to remove it.
			//we can safely do this because if we have non-4-sided polygons.
			//we don't want to get rid of the row, so add a vertex back
			if (currentRow == currentRow.PreviousRow)
			{
				rowQuadAgeMap.RemoveLast();
			}

			//check if it is the transition row and needs to be done complete as one pass
			if (currentRow.PreviousRow.Size == 0)
			{
				//remove the transition row
				currentRow.PreviousRow.PreviousRow.NextRow = currentRow;
				currentRow.PreviousRow = currentRow.PreviousRow.PreviousRow;
				//make sure the row stays intact if it is itself a transition row
                return;                
			}

			//non transition row is finished, and we finished.
			rowFinished = true;
			return;
		}

		private void DelayFiveSidedPolyFace(IwPolyFace polyFace)
		{
			// When five-sided faces are allowed, the face is kept as it is.
			if (AllowFiveSided)
				return;

			var pePA = polyFace.GetPolyEdges();  //Gets all of the polyedges of the face.

			// This method requires exactly five edges.
			IwAssert.IsTrue(pePA.Size == 5);

			//cut first by longest edge to help reduce cascading five-sided by more flexible cut
			//there should always be a pair of edges that allow this cut
			//we could split the longest edge, but choose to instead cut by it	

			//find the longest edge 
			IwPolyEdge longest = null;
			double maxLength = 0.0;

			foreach (IwPolyEdge pe in pePA)
			{
				double edgeLength = Get3DLengthOf2DPolyEdge(pe);
				if (edgeLength > maxLength)
				{
					maxLength = edgeLength;
					longest = pe;
				}
			}

			IwPolyEdge newEdge;

			//find out if longest is a concave corner with a surrounding angle that is obtuse.  If yes, do the
			//other cut.
			double t1, t2, t5;
			bool t3, t4;
			// The corner angles t1 and t2 are measured against the +Z normal, so they assume the
			// face lies roughly in the XY plane. The third output is discarded.
			t3 = longest.CCWPolyEdge.IsConvexCorner(new IwVector3d(0.0, 0.0, 1.0), out t1, out t5);
			t4 = longest.CWPolyEdge.IsConvexCorner(new IwVector3d(0.0, 0.0, 1.0), out t2, out t5);

			// The smaller corner angle decides the split. Either the cut spans the longest edge
			// and its counter-clockwise neighbour, or it reaches one edge further.
			if (t1 < t2)
			{
				bool couldNotCutFace;
                CutFaceAtVertices(longest, longest.PolyFace, longest.StartVertex,
					longest.CCWPolyEdge.EndVertex, out newEdge, out couldNotCutFace);

				AddQuad(polyFace);

			}
			else
			{
				bool couldNotCutFace;
                CutFaceAtVertices(longest, longest.PolyFace, longest.StartVertex,
					longest.CCWPolyEdge.CCWPolyEdge.EndVertex,
					out newEdge, out couldNotCutFace);

				AddQuad(polyFace);
			}
		}

		private int GetOrdinalVertex(IwPolyVertex vertex)
		{
			if (vertexOrdinal.ContainsKey(vertex))
				return vertexOrdinal[vertex];

			// Vertices with no ordinal yet get one on demand, so this lookup never misses.
			UpdateVertexOrdinal(vertex);
			return vertexOrdinal[vertex];
		}

		private void SetNewVertexAgeandOrdinal(IwPolyVertex toSetVertex, IwPolyVertex otherVertex)
		{
            otherVertex.SetAge(toSetVertex.GetAge());

			// toSetVertex must already have an ordinal, or the indexer throws.
			int ordinal = vertexOrdinal[toSetVertex];

            // An existing entry is replaced, so adding the same vertex twice does not throw.
            if (vertexOrdinal.ContainsKey(otherVertex))
                vertexOrdinal.Remove(otherVertex); //somehow we are sometimes adding vertices twice

			vertexOrdinal.Add(otherVertex, ordinal);
		}

		private void SmoothInteriorVertex(IwPolyVertex vertex, IwTArray<IwPolyEdge> cannotSharpenEdges, IwReferenceGeometryContainer referenceGeometry = null)
		{
			// incidentEdges is the caller's array. It is overwritten on every call, so its
			// contents do not outlast this method.
			IwTArray<IwPolyEdge> incidentEdges = cannotSharpenEdges;
			vertex.GetStartingPolyEdges(incidentEdges);
			// Vertices of valence 2 or 4 are already regular and are not moved.
			if ((incidentEdges.Size == 2) || (incidentEdges.Size == 4))
				//edge or cross-shape
				return;

			var netPoint = new IwVector3d(0.0, 0.0, 0.0);
			foreach (IwPolyEdge polyEdge in incidentEdges)
			{
                netPoint += GetPoint(polyEdge.EndVertex);
			}

			IwVector3d laplacianPoint = netPoint / incidentEdges.Size;
			bool ccw = true;
			int validEdgeCt = 0;
			var ccwPoint = new IwVector3d(0.0, 0.0, 0.0);
			var ccwPoint2 = new IwVector3d(0.0, 0.0, 0.0);
			IwPolyEdge neighbourPolyEdge = null;			
			double trimPointDist = 0.0;
			// Near the largest double, so the first edge always becomes the minimum.
			double edgeLenMin = 1.7976931348623158e+307;

			foreach (IwPolyEdge polyEdge in incidentEdges)
			{
                    double len = polyEdge.Length();
				if (len < edgeLenMin)
					edgeLenMin = len;
				// count all edges that are in faces with exactly 4 edges  and are completed faces
				IwPolyFace neighbourPolyFace = polyEdge.PolyFace;
				if (neighbourPolyFace != null)
				    if (FaceIsQueuedToBeQuad(neighbourPolyFace))
				    {
				        // One queued face without exactly four edges turns off the
				        // counter-clockwise estimate, and the plain neighbour average is used
				        // instead.
				        if (neighbourPolyFace.GetNumberOfPolyEdges() != 4)
				            ccw = false;
				        //count edges radial to the current edge that are quad faces;
				        //if in the middle of a apave we want these ccw edges as 
				        //a guide, and we want to store the greatest edge length
				        if (polyEdge.Radial != null)
				        {
				            if (polyEdge.Radial.PolyFace != null)
				            {
				                if (FaceIsQueuedToBeQuad(polyEdge.Radial.PolyFace))
				                {
				                    if (HasATopologyVertex(polyEdge.EndVertex))
				                    {
				                        neighbourPolyEdge = polyEdge;
				                        trimPointDist = GetSurroundingEdge4SideLength(polyEdge.EndVertex);
				                    }
				                }
				            }
				        }
                            
                        
				        validEdgeCt++;

                        //we always add the CWPoly EdgeIG and subtract the next two cw since go ccw around the valence vertex
				        IwPolyEdge ccwEdge = polyEdge.CCWPolyEdge;

				        // For each quad this adds the two side neighbours and subtracts the
				        // opposite corner, a parallelogram estimate of where the vertex should
				        // sit.
				        ccwPoint += GetPoint(ccwEdge.StartVertex);
						ccwPoint2 += ccwEdge.StartPoint;

				        IwPolyEdge cCwEdge = ccwEdge.CCWPolyEdge;

				        ccwPoint -= GetPoint(cCwEdge.StartVertex);
				        ccwPoint2 -= cCwEdge.StartPoint;

				        IwPolyEdge ccCwEdge = cCwEdge.CCWPolyEdge;

				        //in this case we add back the point from two edges ccw since we don't want the eCWntering edge to influence it
				        //the two edges we are subtracting are in the same area, so adding back 2 times the point seems to equalize the error
				        ccwPoint += GetPoint(ccCwEdge.StartVertex);
						ccwPoint2 += ccCwEdge.StartPoint;
				    }
			}
                
            //if we don't find at least 1 edge, we are done
			if (validEdgeCt == 0)
			{
				return;
			}

			// The parallelogram sum is averaged over the quads that contributed, not over all
			// incident edges.
			if (ccw)
				laplacianPoint = ccwPoint / validEdgeCt;

            
			IwVector3d errorBetweenPoints = laplacianPoint - GetPoint(vertex);
						
			// With exactly two quads and a neighbour edge ending at a topology vertex, the vertex
			// slides along that edge instead of taking the free average.
			if ((validEdgeCt == 2) && (neighbourPolyEdge != null))
			{
				//Searching edge to move along	
				IwPolyVertex otherVertex = neighbourPolyEdge.GetOtherVertex(vertex);
				IwVector3d pJ = GetPoint(otherVertex);

				IwVector3d pI = GetPoint(vertex);
				//check to see if laplacian point moves edge too far shorter or longer, and sure both vertices
				//are moved
				double dist = pJ.DistanceBetween(laplacianPoint);
				double cornerDist = trimPointDist;
				// Without a corner length, the scale factor is 1, so the new point is the
				// Laplacian point itself.
				if (cornerDist == 0.0)
				    cornerDist = dist;

				IwVector3d odlPoint = otherVertex.Point;
				//prevent pure parallel motion     
				IwVector3d newErr = pI;
				if (!(errorBetweenPoints + pI - pJ).IsZeroVector())
				    newErr = new IwVector3d(pJ + (laplacianPoint - pJ)*(cornerDist/dist));

				IwVector3d delta = newErr - pI;
				IwVector3d finalPoint = pI + delta;
				// The sliding case searches the mesh without a distance limit, while the average
				// case uses a 1e-12 limit. If no mesh point is found, the unprojected point is
				// kept.
				this.Mesh.ClosestPoint(finalPoint, 1.7976931348623158e+307, out bool getPoint, out IwVector3d closestPointOnMesh);
				if(getPoint)
				    finalPoint = closestPointOnMesh;
				vertex.Point = finalPoint;
			}
			else
			{
				this.Mesh.ClosestPoint(laplacianPoint, 1e-12, out bool getPoint, out IwVector3d closestPointOnMesh);
			    if (getPoint)
			        laplacianPoint = closestPointOnMesh;
				vertex.Point = laplacianPoint;
			}
		}

        /// <summary>
        /// Smooths the interior nodes of a graph done in our algorithm.
        /// </summary>
        /// <remarks>
        /// Implementation uses planar depth vertex smoothing on the mesh
        /// </remarks>
        /// <param name="vertices">Vertices that are kept out of the smoothing.</param>
        /// <param name="convergeDistance"></param>
        /// <param name="referenceGeometry"></param>
        public override void SmoothInteriorVertices(IwTArray<IwPolyVertex> vertices,
            double convergeDistance, IwReferenceGeometryContainer referenceGeometry = null)
		{

            if (InteriorSmoothingEnabled == false)
				return;

			//create a Hashset of all the interior Nodes.
			HashSet<IwPolyVertex> interiorVertices = new HashSet<IwPolyVertex>();

			var verts = new HashSet<IwPolyVertex>();
			foreach (IwPolyVertex vValue in vertices)
			{
				// The set drops duplicate entries in the excluded list.
				verts.Add(vValue); //forces only 1 instance to exist
			}

			foreach (IwPolyVertex vert in PolyBrep.GetPolyVertices())
			{
				if (!verts.Contains(vert))
					interiorVertices.Add(vert);
			} 
			// Two identical passes are run. Each uses depth 4 and 4 over the same interior set.
			this.Mesh.PlanarDepthVertexSmoothing(PolyBrep, 4,4, interiorVertices, 1);
		    this.Mesh.PlanarDepthVertexSmoothing(PolyBrep, 4, 4, interiorVertices, 1);
		}

		/// <summary>
		/// Find n levels of interior vertices, starting from a set of boundary curve vertices.
		/// </summary>
		/// <param name="boundaryVertices">Array of boundary vertices, order does not matter.</param>
		/// <param name="levelCt">Graph depth to traversals to perform in search.</param>
		/// <param name="interiorVertexArray">Output interior vertex array.</param>
		/// <param name="boundaryVerticesArray">Output boundary vertex array.</param>
		private void GetIteriorVertices(IwTArray<IwPolyVertex> boundaryVertices, int levelCt, IwTArray<IwPolyVertex> interiorVertexArray, IwTArray<IwPolyVertex> boundaryVerticesArray)
		{
			// With no seeds, the output arrays keep their previous contents, because the resets
			// below are skipped.
			if (boundaryVertices.Size == 0)
				return;

			interiorVertexArray.ReSet();
			boundaryVerticesArray.ReSet();

			//we need a persistent hash array across vertex increment
			var hashArrInt = new IwHashArray<IwPolyVertex>(interiorVertexArray,20);
			var hashArrBnd = new IwHashArray<IwPolyVertex>(boundaryVerticesArray,20);

			var currentVertexArray = new IwTArray<IwPolyVertex>();
			var newVertexArray = new IwTArray<IwPolyVertex>();
			var newHashArray = new IwHashArray<IwPolyVertex>(newVertexArray, 20);

			//holds the polyedges
			var scratchArr = new IwTArray<IwPolyEdge>();
			var scrEdg = new IwTArray<IwPolyEdge>();

			IwPolyVertex nextV = boundaryVertices[0];
			//temporarily hash the boundary vertices
			int ix = newVertexArray.Append(boundaryVertices);

			for (int ii = 0; ii < levelCt; ii++)
			{
				currentVertexArray.ReSet();

				//NOTE:  iterate CurrentVertexArray but change NewVertexArray
				int num = currentVertexArray.Append(newVertexArray);
				newVertexArray.ReSet();
				//we will insert at both ends to build the interior nodes

				foreach (IwPolyVertex curV in currentVertexArray)
				{
						//vertices without an age are skipped
						if (curV.GetAge() == 0)
							continue;

						//walk around the continent.  We are looking for vertices only attached to quad faces
						curV.GetStartingPolyEdges(scrEdg);
						bool hasNonQuad = false;
						foreach (IwPolyEdge ccwPolyEdge in scrEdg)
						{
							//NOTE:  allows for a non 4-sided face to the boundary to be blend-smoothed
							// from both sides when a level is greater than 1, then the behaviour can break down
							IwPolyFace poFace = ccwPolyEdge.PolyFace;
							poFace.GetPolyEdges(scratchArr);
							// Any face with more than four edges around the vertex puts it in the
							// boundary set, even when its other faces are quads.
							if (scratchArr.Size > 4)
								hasNonQuad = true;

							IwPolyVertex neighbor = ccwPolyEdge.EndVertex;
							if (neighbor.GetAge() != 0)
							{
							
							// Only aged neighbours go on to the next level. The hash array keeps
							// each one once per level.
							bool inserted = newHashArray.AddUnique(neighbor);
							}
						}
						if (hasNonQuad)
						{
							bool inserted = hashArrBnd.AddUnique(curV);
						}
						else
						{
							bool inserted = hashArrInt.AddUnique(curV);
						}
					
				}
			}
		}

        public override void SmoothBoundaryNodes(IwTArray<IwPolyVertex> boundaryVertices, double convergeTolerance,
        IwReferenceGeometryContainer referenceGeometry = null)
        {
            if (BoundarySmoothingEnabled == false)
                return;

			//Slightly more complicated smoothing: try to ease the nodes along the boundaries, treating
			//the boundary visitor's vertices and the interior nodes as one group
			var cannotSharpenEdges = new IwTArray<IwPolyEdge>();

			bool converged = false;
			int ct = 0;

			while (!converged)
			{
				ct++;
				// The iteration cap ends the loop even when the points have not converged.
				if (ct > MaxBoundarySmoothIterations)
					break;

				converged = true;
				double maxDelta = 0.0;

				foreach (IwPolyVertex boundaryVertex in boundaryVertices) 
				{
					//call it with our cannotB array
					IwVector3d originalPoint = boundaryVertex.Point;
					SmoothInteriorVertex(boundaryVertex, cannotSharpenEdges, referenceGeometry);

					double delta = originalPoint.DistanceBetween(boundaryVertex.Point);
					if (delta > maxDelta)
						maxDelta = delta;
				}

				// One pass counts as converged only when no vertex moved further than the
				// tolerance.
				if (maxDelta > convergeTolerance)
					converged = false;
			}
		}

		private void SmoothActiveEdges(IwTArray<IwPolyVertex> vertices, int levelCt, bool forceRepave)
		{
			var ourVertexArray = new IwTArray<IwPolyVertex>();
			var boundaryVertexArray = new IwTArray<IwPolyVertex>();

			GetIteriorVertices(vertices, levelCt, ourVertexArray, boundaryVertexArray);

			// always want to get the interior nodes from the graph
			if (ourVertexArray.Size > 0)
			{
				// The convergence distance scales with the shortest boundary edge. For example,
				// 2.0 with a ratio of 10 gives 0.2.
				SmoothInteriorVertices(ourVertexArray, MinBoundaryEdgeLength / SmoothingConvergenceRatio, null);
				SmoothInteriorVertices(ourVertexArray, MinBoundaryEdgeLength / SmoothingConvergenceRatio, null);
			}
		}

		private void SmoothActiveEdges(IwTArray<IwPolyEdge> edgesOnBoundary)
		{
			if (edgesOnBoundary.Size == 0)
				return;

			// We need to know the set of all vertices currently on the boundary
			// Get all the start vertices of the boundary edges
			var startVertices = new IwTArray<IwPolyVertex>();

			foreach (IwPolyEdge edge in edgesOnBoundary)
			{
				// Each start vertex is added once per edge. A closed boundary therefore lists
				// every vertex exactly once.
				startVertices.Add(edge.StartVertex);
			}

			//we assume a level 1 boundary smooth.  This is the right thing for when our boundary vertex 
			//size is 4, which is the main reason for having this additional function.
			SmoothActiveEdges(startVertices, SmoothingVertexLevels, false);
		}
			
		private void SplitRadialEdge(IwPolyEdge edgeToSplit, IwVector3d pain, out IwPolyVertex newVertex, out IwPolyEdge newEdge)
		{
            var startVertex = edgeToSplit.StartVertex; 
			var endVertex = edgeToSplit.EndVertex;
			
			//get the ordinal value of the end points- we will use this
			//to assign an age to the vertex that we add
			if (GetOrdinalVertex(endVertex) > GetOrdinalVertex(startVertex))
				startVertex = endVertex;

			//create the new point along the path
			//call IwPolyFace.MakeVertexSplitPolyEdge, let's handle surface.
			IwPolyFace ourFace = edgeToSplit.PolyFace;
			ourFace.MakeVertexSplitPolyEdge(edgeToSplit, pain, out newEdge, out newVertex);

			//update the new vertex cache
			SetNewVertexAgeandOrdinal(startVertex, newVertex);

			//the new vertex takes the greater age of the two end points
			newVertex.SetAge(Math.Max(edgeToSplit.StartVertex.GetAge(), endVertex.GetAge()));

			//check here, there is a problem with the splitting since we are adding "two" new edges
			// we are currently fooling the origin-destination test when we query the Poly Edge age in repaving
			if (newVertex.GetAge() == 0) //unitialized, nonsensical vertex age
				newVertex.SetAge(1);//somewhats nonsensical... fool dest-origin vertices
		}
		#endregion // Methods
	}
}

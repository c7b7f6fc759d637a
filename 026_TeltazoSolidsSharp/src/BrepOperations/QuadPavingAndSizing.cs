/*
 * Organises the boundary edges of polygon faces into rows for quad paving, and gives target edge
 * sizes for the quad tessellator. The IwPavingBoundary constructor makes one IwPavingNode for each
 * loop edge whose start vertex age is below the requested pave level. It stores these nodes in
 * edgeLinks, keyed by edge, and asks the tessellator to set each node's type. BuildRows then makes
 * one IwPavingShape per face, cuts each loop into circularly linked rows at RowEnd nodes, and
 * classifies every row. ChooseRowToPave picks and marks the next unpaved row of a shape,
 * preferring outer rows whose vertices have the lowest age. IwSizingFunctions computes a size at a
 * vertex, either from boundary edge lengths or from surface curvature.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;
using System;
using System.Collections.Generic;
using System.Text;
namespace Teltazo.SolidsSharp.BrepOperations
{
    /// <summary>
    /// Paving state for one face: its loop edges cut into rows, with back links to the face and to
    /// the owning boundary.
    /// </summary>
    public class IwPavingShape : IwAObject
    {
        private IwPavingBoundary m_pavingBoundary;
        private ShapeClassification m_shapeClass;
        private IwPolyFace m_polyFace;

        /// <summary>
        /// Rows built by BuildRows from the face's first loop; rows from one walk of a loop are
        /// also linked into a ring through NextRow and PreviousRow.
        /// </summary>
        public IwTArray<IwPavingRow> outerRows = new IwTArray<IwPavingRow>();
        /// <summary>
        /// Rows built from every later loop of the face, in the order GetPolyLoops returns the
        /// loops.
        /// </summary>
        public IwTArray<IwPavingRow> innerRows = new IwTArray<IwPavingRow>();

        /// <summary>
        /// Both row arrays start empty; BuildRows fills them after the shape is constructed.
        /// </summary>
        public IwPavingShape(IwPolyFace polyFace, IwPavingBoundary pavBoundary)
        {
            this.PolyFace = polyFace;
            this.PavingBoundary = pavBoundary;
        }
        public IwPavingBoundary PavingBoundary
        {
            get { return m_pavingBoundary; }
            set { m_pavingBoundary = value; }
        }
        public ShapeClassification ShapeClass
        {
            get { return m_shapeClass; }
            set { m_shapeClass = value; }
        }
        public IwPolyFace PolyFace
        {
            get { return m_polyFace; }
            set { m_polyFace = value; }
        }
        /// <summary>
        /// Writes a header with the row counts and classification, then a size line and the row's
        /// own text for each outer row, then the same for each inner row.
        /// </summary>
        public override string ToString()
        {
            StringBuilder b = new StringBuilder();
            b.AppendFormat("shape: outerRows.Size={0} innerRows.Size={1} shapeClassification={2} \n", outerRows.Size, innerRows.Size, ShapeClass);
            foreach (IwPavingRow outR in outerRows)
            {
                b.AppendFormat("   outerRow: size={0}\n", outR.Size);
                b.Append(outR.ToString());
            }
            foreach (IwPavingRow inR in innerRows)
            {
                b.AppendFormat("   innerRow: size={0}\n", inR.Size);
                b.Append(inR.ToString());
            }
            return b.ToString();

        }


        #region Overhead

        /// <summary>
        /// Releases the rows before calling the base class: each row array's contents are disposed,
        /// then the array itself, and the field is set to null, so the shape cannot be used for
        /// choosing or counting afterwards. The body only runs while IsDisposed is false.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                if (disposing == true)
                {
                    // Dispose of managed resources.
                    PolyFace = null;

                    outerRows.DisposeContents<IwPavingRow>();
                    outerRows.Dispose();
                    outerRows = null;

                    innerRows.DisposeContents<IwPavingRow>();
                    innerRows.Dispose();
                    innerRows = null;

                    PavingBoundary = null;
                }
                // Call base class implemetation.
                base.Dispose(disposing);
            }
        }

        #endregion

        /// <summary>
        /// Picks the next row to pave, marks it IsPaved and returns it. Returns null when no
        /// unpaved row has a vertex age below currentPaveLevel. Rows are first ranked by the age of
        /// the start vertex of their second node, and the lowest age wins; inner rows are
        /// considered only when no outer row qualifies. Example: with currentPaveLevel 2 and
        /// unpaved outer rows whose second nodes start at ages 1 and 0, the age 0 row is chosen. A
        /// row whose nodes all have age 2 or more is not chosen.
        /// </summary>
        public IwPavingRow ChooseRowToPave(int currentPaveLevel)
        {
            IwPavingRow goodOptionToChoose = null;
            IwPavingRow bestOptionToChoose = null;
            //
            // mark 1 - outer rows
            //
            // we need to choose rows from the outside of the finished area to the interior
            // (that the same rule for both outer and inner rows, so in all cases we have to take the shortest)
            //
            int minVertexAge = 99999999;
            for (int i = 0; i < outerRows.Size; i++)
            {
                IwPavingRow curOuterRow = outerRows[i];

                // erase any dead nodes caught in this row
                for (int j = 0; j < curOuterRow.Size; j++)
                {
                    if ((curOuterRow[j].PolyEdge == null) || curOuterRow[j].PolyEdge.IsDisposed)
                    {
                        curOuterRow.RemoveAt(j--);
                    }
                    else if (curOuterRow[j].PolyEdge.StartVertex == null)
                    {
                        curOuterRow.RemoveAt(j--);
                    }
                }

                // erase rows of zero or 1 - these are not supposed to exist but it may be due to the way they are made, and not worth changing just to cope with them
                if (curOuterRow.Size >= 2)
                {
                    // at the start of a row, the age belongs to the last node
                    IwPolyVertex startVertex = curOuterRow[0].PolyEdge.StartVertex;
                    if (curOuterRow.Size > 1) startVertex = curOuterRow[1].PolyEdge.StartVertex;
                    // The strict less-than keeps the first row found when ages are equal, so among
                    // rows of the same age the lowest index wins.
                    int curRowAge = startVertex.GetAge();
                    // Paved rows are skipped, and a row qualifies only while its age is below
                    // currentPaveLevel.
                    if (curOuterRow.IsPaved == false && curRowAge < minVertexAge)
                    {
                        if (curRowAge < currentPaveLevel)
                        {
                            if (curOuterRow.Size < 1)
                            {
                                goodOptionToChoose = curOuterRow;
                            }
                            else
                            {
                                minVertexAge = curRowAge;
                                bestOptionToChoose = curOuterRow;
                            }
                        }
                    }
                }
            }
            //
            // mark 2 - inner rows
            //
            // mute point for these, the same thing applies, but only if there are no outer rows left to do
            // 
            if (bestOptionToChoose == null)
            {
                // Same cleanup and ranking as the outer pass, now over inner rows. It is reached
                // only when no outer row of this shape qualified.
                for (int i = 0; i < innerRows.Size; i++)
                {
                    IwPavingRow curInnerRow = innerRows[i];

                    // erase any dead nodes caught in this row                    
                    for (int j = 0; j < curInnerRow.Size; j++)
                    {
                        if ((curInnerRow[j].PolyEdge == null) || curInnerRow[j].PolyEdge.IsDisposed)
                        {
                            curInnerRow.RemoveAt(j--);
                        }
                        else if (curInnerRow[j].PolyEdge.StartVertex == null)
                        {
                            curInnerRow.RemoveAt(j--);
                        }
                    }

                    // erase rows of zero or 1 - these are not supposed to exist but it may be due to the way they are made, and not worth changing just to cope with them
                    if (curInnerRow.Size >= 2)
                    {
                        IwPolyVertex startVertex = curInnerRow[0].PolyEdge.StartVertex;
                        if (curInnerRow.Size > 1) startVertex = curInnerRow[1].PolyEdge.StartVertex;
                        if (curInnerRow.IsPaved == false)
                        {
                            if (startVertex.GetAge() < minVertexAge)
                            {
                                if (startVertex.GetAge() < currentPaveLevel)
                                {
                                    if (curInnerRow.Size < 1)
                                    {
                                        goodOptionToChoose = curInnerRow;
                                    }
                                    else
                                    {
                                        minVertexAge = startVertex.GetAge();
                                        bestOptionToChoose = curInnerRow;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            //
            // mark 3 - if there is no best option to choose, there is a specific type of shape that need to be handled (Type2-Two-shape), which otherwise has a best in one of the shapes
            // if that is the case, it is forced by taking the good option instead of the best option
            // - if there is no best option in one shape because all rows are paved, it is possible that all rows in the other shape are still unpaved
            // because the classification is done incrementaly
            //
            //
            if (bestOptionToChoose == null) // move good option into best option class
            {
                bestOptionToChoose = goodOptionToChoose;
            }
            //
            // mark 4 - in the case of Two-shapes, by now, we may have a row to re-paved which has already reached a certain level,
            // so we can now look anywhere for anything unpaved (in the Two-shape there will be an entire shape whose rows are paved at a higher level)
            //
            if (bestOptionToChoose == null)
            {
                // Fallback pass that checks every node of an unpaved row, not just the second. A
                // row qualifies when any of its nodes has a start vertex age below
                // currentPaveLevel, and the row holding the youngest such node wins. Dead nodes
                // were already removed from every row earlier in this call, since reaching here
                // means both earlier passes ran.
                for (int i = 0; i < outerRows.Size; i++)
                {
                    if (false == outerRows[i].IsPaved)
                    {
                        foreach (IwPavingNode curNode in outerRows[i])
                        {
                            // Example: for an unpaved row whose nodes start at ages 3, 1 and 2
                            // with currentPaveLevel 2, the row is chosen through its age 1 node
                            // and minVertexAge becomes 1.
                            int curRowMinAge = curNode.PolyEdge.StartVertex.GetAge();
                            if (curRowMinAge < minVertexAge)
                            {
                                if (curRowMinAge < currentPaveLevel)
                                {
                                    if (outerRows[i].Size == 0)
                                    {
                                        goodOptionToChoose = outerRows[i];
                                    }
                                    else
                                    {
                                        minVertexAge = curRowMinAge;
                                        bestOptionToChoose = outerRows[i];
                                    }
                                }
                            }
                        }
                    }
                }
                //
                if (bestOptionToChoose == null)
                {
                    // Inner rows are searched here only when no outer row had a node young enough.
                    for (int i = 0; i < innerRows.Size; i++)
                    {
                        if (false == innerRows[i].IsPaved)
                        {
                            foreach (IwPavingNode curNode in innerRows[i])
                            {
                                int curRowMinAge = curNode.PolyEdge.StartVertex.GetAge();
                                if (curRowMinAge < minVertexAge)
                                {
                                    if (curRowMinAge < currentPaveLevel)
                                    {
                                        if (innerRows[i].Size == 0)
                                        {
                                            goodOptionToChoose = innerRows[i];
                                        }
                                        else
                                        {
                                            minVertexAge = curRowMinAge;
                                            bestOptionToChoose = innerRows[i];
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                if (bestOptionToChoose == null) // move good option into best option class
                {
                    bestOptionToChoose = goodOptionToChoose;
                }
            }
            //
            if (bestOptionToChoose != null)
            {
                // Marking the row here makes repeated calls hand out each row once; nothing in
                // this class clears IsPaved again.
                bestOptionToChoose.IsPaved = true;
            }
            return bestOptionToChoose;
        }
        /// <summary>
        /// Counts the nodes over all outer and inner rows. Because ChooseRowToPave drops dead
        /// nodes, the count can fall between calls.
        /// </summary>
        public int NumNodes()
        {
            int size = 0;
            for (int i = 0; i < outerRows.Size; i++)
            {
                size += outerRows[i].Size;
            }
            for (int i = 0; i < innerRows.Size; i++)
            {
                size += innerRows[i].Size;
            }
            return size;
        }
        /// <summary>
        /// Draws each row in 2D, calling Gfx.ChangeCurrentColor before each one, so consecutive
        /// rows are drawn after a colour change.
        /// </summary>
        public void Draw()
        {
            foreach (IwPavingRow curOuterRow in outerRows)
            {
                Gfx.ChangeCurrentColor();
                curOuterRow.Draw();
            }
            foreach (IwPavingRow curInnerRow in innerRows)
            {
                Gfx.ChangeCurrentColor();
                curInnerRow.Draw();
            }
        }
        /// <summary>
        /// Same as Draw, but passes the surface to each row's Draw3D.
        /// </summary>
        public void Draw3D(IwSurface surface)
        {
            foreach (IwPavingRow curOuterRow in outerRows)
            {
                Gfx.ChangeCurrentColor();
                curOuterRow.Draw3D(surface);
            }
            foreach (IwPavingRow curInnerRow in innerRows)
            {
                Gfx.ChangeCurrentColor();
                curInnerRow.Draw3D(surface);
            }
        }
    }
    /// <summary>
    /// Owns the paving nodes for a set of faces and the shapes built from them. edgeLinks holds one
    /// node per qualifying edge, and faceLinks maps each face to its shape.
    /// </summary>
    public class IwPavingBoundary : IwAObject
    {
        private IwPolyBrep m_polyBrep;
        public IwTArray<IwPavingShape> shapes = new IwTArray<IwPavingShape>();

        /// <summary>
        /// Every node lookup goes through this map. An edge without an entry is treated as outside
        /// the pave, which is why GetCCWNode and GetCWNode can return null.
        /// </summary>
        public Dictionary<IwPolyEdge, IwPavingNode> edgeLinks = new Dictionary<IwPolyEdge, IwPavingNode>();
        public Dictionary<IwPolyFace, IwPavingShape> faceLinks = new Dictionary<IwPolyFace, IwPavingShape>();

        /// <summary>
        /// Creates nodes only. For each face, every loop edge whose start vertex age is below
        /// paveLevelToBuild gets one node, flagged exterior when it lies on the face's first loop,
        /// with NumEdges set to the number of edges starting at that vertex. An edge met again, for
        /// example through a second face, keeps its first node and flags. Example: with
        /// paveLevelToBuild 1, only edges leaving age 0 vertices get nodes.
        /// </summary>
        public IwPavingBoundary(IwQuadTessellatorCommon quadTess, IwPolyBrep paveBrep, IwTArray<IwPolyFace> paveFaces, int paveLevelToBuild)
        {
            this.PolyBrep = paveBrep;
            IwTArray<IwPolyFace> facesToPave = new IwTArray<IwPolyFace>();
            IwTArray<IwPolyLoop> tempPolyLoops = new IwTArray<IwPolyLoop>();
            IwTArray<IwPolyEdge> tempPolyEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> tempAllEdgesFromVertex = new IwTArray<IwPolyEdge>();
            foreach (IwPolyFace curFace in paveFaces)
            {
                curFace.GetPolyEdges(tempPolyEdges);
                int numEdgesInPave = tempPolyEdges.Size;
                curFace.GetPolyLoops(tempPolyLoops);
                bool isFirstLoop = true;
                foreach (IwPolyLoop iterLoop in tempPolyLoops)
                {
                    iterLoop.GetPolyEdges(tempPolyEdges);
                    foreach (IwPolyEdge iterEdge in tempPolyEdges)
                    {
                        if (iterEdge.StartVertex.GetAge() < paveLevelToBuild)
                        {
                            // we store everything? ok, otherwise use an IwSet
                            if (false == edgeLinks.ContainsKey(iterEdge))
                            {

                                IwPavingNode tempNode = new IwPavingNode(iterEdge);
                                edgeLinks.Add(iterEdge, tempNode);

                                // tempAllEdgesFromVertex is refilled for each new node, and only
                                // its size is kept.
                                iterEdge.StartVertex.GetStartingPolyEdges(tempAllEdgesFromVertex);

                                tempNode.NumEdges = tempAllEdgesFromVertex.Size;
                                tempNode.PolyEdge = iterEdge;
                                if (isFirstLoop == true)
                                {
                                    tempNode.ExteriorBoundary = true;
                                }
                                else
                                {
                                    tempNode.ExteriorBoundary = false;
                                }
                                // The node is handed to the tessellator only after its edge, edge
                                // count and boundary flag are set.
                                quadTess.SetNodeType(tempNode);
                            }
                        }
                    }
                    // Only the first loop returned by GetPolyLoops counts as the exterior
                    // boundary.
                    isFirstLoop = false;
                }
            }
        }

        public IwPolyBrep PolyBrep
        {
            get { return m_polyBrep; }
            set { m_polyBrep = value; }
        }

        #region Overhead

        /// <summary>
        /// Disposes each shape through DisposeContents and then the shape array, and drops the brep
        /// and both maps. This method does not dispose the nodes held in edgeLinks itself.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                if (disposing == true)
                {
                    // Dispose of managed resources.
                    shapes.DisposeContents<IwPavingShape>();
                    shapes.Dispose();
                    shapes = null;
                    PolyBrep = null;
                    edgeLinks = null;
                    faceLinks = null;
                }
                // Call base class implemetation.
                base.Dispose(disposing);
            }
        }

        #endregion

        /// <summary>
        /// Returns the node on the edge that follows this node's edge counter-clockwise. Returns
        /// null when that edge has no node, for example when its start vertex age was at or above
        /// the constructor's pave level. BuildRows walks rows with this method.
        /// </summary>
        public IwPavingNode GetCCWNode(IwPavingNode node)
        {
            IwAssert.NotNull(node.PolyEdge);
            IwPolyEdge ccwEdge = node.PolyEdge.CCWPolyEdge;
            IwAssert.NotNull(ccwEdge);
            return GetNodeOfPolyEdge(ccwEdge);
        }
        /// <summary>
        /// Clockwise counterpart of GetCCWNode, also returning null for an edge outside the pave.
        /// </summary>
        public IwPavingNode GetCWNode(IwPavingNode node)
        {
            IwAssert.NotNull(node.PolyEdge);
            IwPolyEdge cwEdge = node.PolyEdge.CWPolyEdge;
            IwAssert.NotNull(cwEdge);
            return GetNodeOfPolyEdge(cwEdge);
        }
        public void Draw()
        {
            foreach (IwPavingShape shape in shapes)
            {
                shape.Draw();
            }
        }
        public void Draw3D(IwSurface surface)
        {
            foreach (IwPavingShape shape in shapes)
            {
                shape.Draw3D(surface);
            }
        }
        /// <summary>
        /// Returns null instead of throwing for an edge that has no node.
        /// </summary>
        public IwPavingNode GetNodeOfPolyEdge(IwPolyEdge polyEdge)
        {
            if (edgeLinks.ContainsKey(polyEdge))
            {
                return edgeLinks[polyEdge];
            }
            return null;
        }
        /// <summary>
        /// Sorts rowsArray in place by the AngleAtStartDeg of each row's first node, ascending,
        /// using an O(n²) exchange sort. Equal angles may change order, and every row must hold at
        /// least one node. Example: first-node angles 90, 30, 60 become 30, 90, 60 after the first
        /// outer step and 30, 60, 90 after the second.
        /// </summary>
        public void SortRowsByAngle(IwTArray<IwPavingRow> rowsArray)
        {
            for (int i = 0; i < rowsArray.Size - 1; i++)
            {
                for (int j = i + 1; j < rowsArray.Size; j++)
                {
                    if (rowsArray[j][0].AngleAtStartDeg < rowsArray[i][0].AngleAtStartDeg)
                    {
                        IwPavingRow temp = rowsArray[j];
                        rowsArray[j] = rowsArray[i];
                        rowsArray[i] = temp;
                    }
                }
            }
        }
        //
        // 1. clasify all rows in all shapes
        //
        private void BuildAndClassifyShapeRows()
        {
            foreach (IwPavingShape shape in shapes)
            {
                foreach (IwPavingRow curRow in shape.outerRows)
                {
                    curRow.Classify();
                }
                foreach (IwPavingRow curRow in shape.innerRows)
                {
                    curRow.Classify();
                }
            }
        }
        /// <summary>
        /// Turns the constructor's nodes into rows: one shape per face, and for each loop, rows
        /// made by walking counter-clockwise from a chosen start node and starting a new row at
        /// each RowEnd node. A loop is searched again after each walk until no start node is found,
        /// so a loop broken by edges without nodes gets several row rings. Passing the same face
        /// twice throws from faceLinks.Add.
        /// </summary>
        public void BuildRows(IwTArray<IwPolyFace> facesToPave)
        {
            IwTArray<IwPolyLoop> tempPolyLoops = new IwTArray<IwPolyLoop>();
            IwTArray<IwPolyEdge> tempPolyEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPavingRow> rowsToClassify = new IwTArray<IwPavingRow>();
            IwTArray<IwPavingRow> classifiedTypeOneRowsOLD = new IwTArray<IwPavingRow>();
            IwTArray<IwPavingRow> outerBoundaryArray = new IwTArray<IwPavingRow>();
            IwTArray<IwPavingRow> innerBoundaryArray = new IwTArray<IwPavingRow>();

            // Start-node search order: RowEnd first, then the mixed and side classes, with
            // RowCorner last. Within one class, the node with the smallest AngleAtStartDeg wins.
            NodeClassification[] nodeClassesToCheck = { NodeClassification.RowEnd, NodeClassification.RowEndOrSide, NodeClassification.RowSideOrCorner, NodeClassification.RowSide, NodeClassification.RowCorner };
            foreach (IwPolyFace curFace in facesToPave)
            {
                IwPavingShape curShape = new IwPavingShape(curFace, this);
                shapes.Add(curShape);
                faceLinks.Add(curFace, curShape);

                curFace.GetPolyLoops(tempPolyLoops);
                for (int i = 0; i < tempPolyLoops.Size; i++)
                {
                    IwPolyLoop iterLoop = tempPolyLoops[i];
                    bool boundaryEnough = false;
                    // Each pass builds one ring of rows and then searches the loop again; the loop
                    // only ends through the break when no start node is left.
                    while (boundaryEnough == false)
                    {
                        boundaryEnough = true;
                        iterLoop.GetPolyEdges(tempPolyEdges);
                        IwPavingNode foundValidStartNode = null;
                        // look for a starting Node down the ordered NodeClassification array
                        for (int j = 0; j < nodeClassesToCheck.Length; j++)
                        {
                            foreach (IwPolyEdge iterPolyEdge in tempPolyEdges)
                            {
                                IwPavingNode nodeToStartFrom = GetNodeOfPolyEdge(iterPolyEdge);
                                if (nodeToStartFrom != null)
                                {
                                    if (nodeToStartFrom.IsInRow == false)
                                    {
                                        if (nodeToStartFrom.NodeClass == nodeClassesToCheck[j])
                                        {
                                            if (foundValidStartNode == null)
                                            {
                                                foundValidStartNode = nodeToStartFrom;
                                            }
                                            else if (nodeToStartFrom.AngleAtStartDeg < foundValidStartNode.AngleAtStartDeg)
                                            {
                                                foundValidStartNode = nodeToStartFrom;
                                            }
                                        }
                                        // break out if close to a polyFace change, rows tend to take this opportunity to connect nicely
                                        if (iterPolyEdge.CWPolyEdge.StartVertex.GetAge() > iterPolyEdge.StartVertex.GetAge())
                                        {
                                            // This age check applies to any node not yet in a row,
                                            // whatever its class, and takes that node at once over
                                            // any angle-based choice. The break only leaves the
                                            // edge loop; the class loop then stops because a node
                                            // was found. Example: if the clockwise neighbour
                                            // starts at age 2 and this edge at age 1, this node is
                                            // used.
                                            foundValidStartNode = nodeToStartFrom;
                                            break;
                                        }
                                    }
                                }
                            }
                            if (foundValidStartNode != null)
                                break;
                        }
                        if (foundValidStartNode == null)
                        {
                            break;
                        }

                        boundaryEnough = false;

                        IwPavingNode walkerNode = foundValidStartNode;
                        IwPavingRow curRow = new IwPavingRow();
                        // A lone row links to itself, so the ring stays closed as new rows are
                        // spliced in after it.
                        curRow.NextRow = curRow;
                        curRow.PreviousRow = curRow;
                        if (i == 0)
                        {
                            curShape.outerRows.Add(curRow);
                        }
                        else
                        {
                            curShape.innerRows.Add(curRow);
                        }
                        curRow.AddToRow(walkerNode);
                        while (true)
                        {
                            // The walk stops at the first edge without a node or on returning to
                            // the start node.
                            walkerNode = GetCCWNode(walkerNode);
                            if (walkerNode == null)
                                break;
                            if (walkerNode == foundValidStartNode)
                                break;
                            if (walkerNode.NodeClass == NodeClassification.RowEnd)
                            {
                                // A RowEnd node closes the current row and becomes the first node
                                // of a new row, spliced into the ring right after curRow. Example:
                                // walking A B C D E with D a RowEnd gives rows A B C and D E, each
                                // the other's NextRow.
                                IwPavingRow nextRow = new IwPavingRow();

                                // plug in inbetween rows, could handle better                        
                                IwPavingRow tempNextRow = curRow.NextRow;
                                curRow.NextRow = nextRow;
                                nextRow.PreviousRow = curRow;
                                nextRow.NextRow = tempNextRow;
                                tempNextRow.PreviousRow = nextRow;
                                // plug in inbetween rows, could handle better
                                curRow = nextRow;

                                if (i == 0)
                                {
                                    curShape.outerRows.Add(curRow);
                                }
                                else
                                {
                                    curShape.innerRows.Add(curRow);
                                }
                            }
                            curRow.AddToRow(walkerNode);
                        }
                    }// end while GOODENOUGH
                } // end for each Loop                        
            } // end for each Face
            // Classification waits until every face's rows exist.
            BuildAndClassifyShapeRows();
        }
        /// <summary>
        /// Text of the shape count followed by each shape's own text.
        /// </summary>
        public override string ToString()
        {
            StringBuilder b = new StringBuilder();
            b.AppendFormat("b.size={0}\n", shapes.Size);
            foreach (IwPavingShape curShape in shapes)
            {
                b.Append(curShape.ToString());
            }
            return b.ToString();
        }
    }

    /// <summary>
    /// Two ways to get a target quad edge length at a vertex: from boundary edge lengths and from
    /// surface curvature.
    /// </summary>
    public static class IwSizingFunctions
    {
        /// <summary>
        /// For an age 0 vertex, averages the lengths of its edges as given by tess.GetEdgeVector.
        /// For any other vertex, interpolates the sizes of all age 0 vertices of the brep by
        /// inverse squared distance, so nearer boundary vertices dominate.
        /// </summary>
        public static double QuadBoundarySizing(IwQuadTessellator tess, IwPolyVertex v)
        {

            double quadSizeFromBoundary = 0.0;
            IwTArray<IwPolyEdge> tempPolyEdges = new IwTArray<IwPolyEdge>(8);
            if (v.GetAge() == 0)
            {
                v.GetPolyEdges(tempPolyEdges);
                IwAssert.IsTrue(tempPolyEdges.Size >= 2);
                // An edge is removed while its Radial is still in the list. For two edges that are
                // each other's Radial, the first is dropped and the second is kept, because its
                // partner is already gone. The i-- revisits the slot after each removal.
                for (int i = 0; i < tempPolyEdges.Size; i++)
                {
                    IwPolyEdge curEdge = tempPolyEdges[i];
                    if (curEdge.Radial != null)
                    {
                        if (tempPolyEdges.DoesContainElement(curEdge.Radial))
                        {
                            tempPolyEdges.RemoveAt(i--);
                        }
                    }
                }
                // one special case, is when the starting surface has an "apex" vertex, a degenerate point, which may have two identical edges bounding it
                if (tempPolyEdges.Size == 0)
                {
                    IwAssert.Fails();
                }
                else
                {
                    // Example: remaining edges of lengths 2 and 4 give a size of 3.
                    foreach (IwPolyEdge curEdge in tempPolyEdges)
                    {
                        IwVector3d tempVector = tess.GetEdgeVector(curEdge);
                        quadSizeFromBoundary += tempVector.Length();
                    }
                    quadSizeFromBoundary = (quadSizeFromBoundary / tempPolyEdges.Size);
                }
            }
            else
            {
                double numerator = 0.0;
                double denomenator = 0.0;
                // Every vertex of the brep is scanned on each call, so the cost grows with the
                // brep size.
                IwTArray<IwPolyVertex> tempPolyVerts = new IwTArray<IwPolyVertex>();
                v.EdgeList.PolyBrep.GetPolyVertices(tempPolyVerts);
                foreach (IwPolyVertex curVertex in tempPolyVerts)
                {
                    if (curVertex.GetAge() == 0)
                    {
                        double individualSize;
                        double inverseOfdistance;
                        IwVector3d curVertPoint = tess.GetPoint(curVertex);
                        // Weights use the squared distance, so halving the distance makes the
                        // weight four times larger.
                        individualSize = curVertPoint.DistanceBetweenSquared(tess.GetPoint(v));
                        // A vertex sitting on a boundary vertex takes that vertex's size directly,
                        // which also keeps 1/d² from blowing up.
                        if (individualSize < 1e-24)
                        {
                            return tess.GetVertexSize(curVertex);
                        }
                        // Example: boundary vertices at distances 1 and 2 with sizes 1 and 4 get
                        // weights 1 and 0.25, giving (1·1 + 0.25·4) / 1.25 = 1.6.
                        inverseOfdistance = 1.0 / individualSize;
                        numerator += (inverseOfdistance * tess.GetVertexSize(curVertex));
                        denomenator += (inverseOfdistance);
                    }
                }
                // These asserts require at least one age 0 vertex at a usable distance before
                // dividing.
                IwAssert.IsTrue(double.IsInfinity(denomenator) == false);
                IwAssert.IsTrue(denomenator > 1e-12);
                quadSizeFromBoundary = numerator / denomenator;
            }
            return quadSizeFromBoundary;
        }

        /// <summary>
        /// Private and static, so every call to CurvatureSizing overwrites it with the same 20
        /// degrees in radians.
        /// </summary>
        private static double AngleTolerance { get; set; }

        /// <summary>
        /// Sizes by curvature, using the principal curvature κ of larger magnitude at the vertex,
        /// capped at tess.MaxBoundaryEdgeLength. The vertex Point is used as the uv parameter for
        /// the surface evaluation. Example: κ = 0.1 gives 2 / 0.1 × sin 10° ≈ 3.47. κ = 0 gives an
        /// infinite length, so the cap is returned.
        /// </summary>
        public static double CurvatureSizing( IwQuadTessellator tess, IwPolyVertex v,double? optInteriorAngle = null )
        {
            var surface = tess.Surface;
            var maxBoundaryEdgeLength = tess.MaxBoundaryEdgeLength;
            IwAssert.IsTrue( surface != null );
            IwVector2d uv = new IwVector2d(v.Point);
            double dummy;
            IwVector3d uDummy, vDummy;
            IwVector3d k1Direction, k2Direction;
            double k1, k2;

            surface.EvaluateGeometric( uv, false, false, out dummy, out dummy, out k1, out k2, out uDummy, out vDummy, out k1Direction, out k2Direction );
            IwVector3d dir;
#region set "dir" as the peak curvature
            dir = default( IwVector3d );
            double kappa = 0.0;
            // Set the direction and curvature value to point to the "peak" curvature.
            if( Math.Abs( k1 ) >= Math.Abs( k2 ) )
            {
                dir = k1Direction;
                kappa = k1;
            } else
            {
                dir = k2Direction;
                kappa = k2;
            }
#endregion
            AngleTolerance = IwMath.DegreesToRadians( 20 );
            //
            double tempA = 2.0 / Math.Abs( kappa ) * Math.Sin( AngleTolerance / 2.0 );
            double result = Math.Min( tempA, maxBoundaryEdgeLength );
            IwAssert.IsTrue( double.IsNaN( result ) == false );
            return result;
        }
    }
}

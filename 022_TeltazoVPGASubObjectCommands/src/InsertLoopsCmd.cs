/*
 * Inserts new edge loops across a strip of faces between selected polygon-mesh edges.
 * ExecuteInternal pairs each selected edge with another selected edge of the same face. It places
 * NumberSegments points along each of the two edges using the pinch and slide settings, then feeds
 * all faces and point pairs to one slice-and-move operation that cuts the faces along lines
 * between them. The new edges become the returned selection, and when reference geometry, symmetry
 * or a constraint brep is active, their vertices are snapped. Each operation object is kept so
 * UndoInternal can reverse them in the opposite order before undoing the tweak table edits.
 */
using System;
using System.Collections.Generic;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands.Resources.Strings;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public class InsertLoopsCmd : InteractiveCommand
    {
        /// <summary>
        /// Slice operation from the latest execution; it is also appended to m_smbOperations, which
        /// UndoInternal walks.
        /// </summary>
        private IwSliceFacesWithLinesAndMovePMO m_cfwl;
        /// <summary>
        /// Set only when snapping runs after an insertion; UndoInternal undoes it before the
        /// slices.
        /// </summary>
        private IwMoveVerticesPMO m_snapVerts;

        public static readonly ParameterTemplate<bool> CosmeticEdgeTemplate =
            ParameterTemplate.Register<bool>("CosmeticEdge", typeof(InsertLoopsCmd), false, false, false, false);

        public static readonly ParameterTemplate<double> ConnectParameterStartTemplate =
          ParameterTemplate.Register<double>("ConnectParameterStart", typeof(InsertLoopsCmd), 0.5, 0.0, 1.0, 0.0);

        public static readonly ParameterTemplate<double> ConnectParameterEndTemplate =
          ParameterTemplate.Register<double>("ConnectParameterEnd", typeof(InsertLoopsCmd), 0.5, 0.0, 0.0, 0.0);

        [ParamAttribute(Title = "Number of Segments")]
        public static readonly ParameterTemplate<int> NumberSegmentsTemplate =
          ParameterTemplate.Register<int>("NumberSegments", typeof(InsertLoopsCmd), 1, 1, 0, 1);

        [ParamAttribute(Title = "Slide Parameter")]
        public static readonly ParameterTemplate<int> SlideParameterTemplate =
          ParameterTemplate.Register<int>("SlideParameter", typeof(InsertLoopsCmd), 0, -100, 100, 1);

        [ParamAttribute(Title = "Pinch Parameter")]
        public static readonly ParameterTemplate<int> PinchParameterTemplate =
          ParameterTemplate.Register<int>("PinchParameter", typeof(InsertLoopsCmd), 0, -100, 100, 0);

        public IwVector3d EdgesCenterPt { get; set; }
        public IwVector3d EdgesNormal { get; set; }

        public bool CosmeticEdge
        {
            get { return GetValue<bool>(CosmeticEdgeTemplate); }
            set { SetValue(CosmeticEdgeTemplate, value); }
        }

        [DialogDefaultable]
        public double ConnectParameterStart
        {
            get { return (double)GetValue(ConnectParameterStartTemplate); }
            set { SetValue(ConnectParameterStartTemplate, value); }
        }

        [DialogDefaultable]
        public double ConnectParameterEnd
        {
            get { return (double)GetValue(ConnectParameterEndTemplate); }
            set { SetValue(ConnectParameterEndTemplate, value); }
        }

        [DialogDefaultable]
        public int NumberSegments
        {
            get { return GetValue<int>(NumberSegmentsTemplate); }
            set
            {
                // Values below 1 are stored as 1, so 0 and -3 both become 1; ExecuteInternal
                // divides the span by NumberSegments + 1 and loops once per segment.
                if (value >= 1)
                {
                    SetValue(NumberSegmentsTemplate, value);
                }
                else
                {
                    SetValue(NumberSegmentsTemplate, 1);
                }
            }
        }

        /// <summary>
        /// Read as a percentage: ExecuteInternal subtracts SlideParameter/200 from the first
        /// parameter on the start edge and adds it to the first parameter on the matched edge.
        /// </summary>
        [DialogDefaultable]
        public int SlideParameter
        {
            get { return GetValue<int>(SlideParameterTemplate); }
            set { SetValue(SlideParameterTemplate, value); }
        }

        /// <summary>
        /// Also a percentage, applied only when NumberSegments is not 1: it widens the 0..1 span by
        /// PinchParameter/100 at each end before the span is split into segments.
        /// </summary>
        [DialogDefaultable]
        public int PinchParameter
        {
            get { return GetValue<int>(PinchParameterTemplate); }
            set { SetValue(PinchParameterTemplate, value); }
        }

        private bool ChangePreventsUpdateInPlace { get; set; }
        private IwTArray<IwSliceFacesWithLinesAndMovePMO> m_smbOperations = new IwTArray<IwSliceFacesWithLinesAndMovePMO>();
        private int previousNumberSegments = 1;
        

        public InsertLoopsCmd(SubDExecutive executive)
            : base(executive)
        {
            smartConstrain = true;
            PropertyChanged += OnPropertyChange;
        }

        void OnPropertyChange(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Any property change sets this flag; ExecuteInternal clears it at its start.
            ChangePreventsUpdateInPlace = true;
        }

        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                // The held operation objects, including every slice operation kept for undo, are
                // disposed only on explicit disposal.
                if (disposing)
                {
                    if (m_cfwl != null)
                    {
                        m_cfwl.Dispose();
                    }
                    if (m_smbOperations != null)
                    {
                        m_smbOperations.DisposeContents();
                        m_smbOperations.Dispose();
                    }
                    if (m_snapVerts != null)
                    {
                        m_snapVerts.Dispose();
                    }
                }
                base.Dispose(disposing);
            }
        }

        public override AbstractSubObjectCommand Copy()
        {
            return new InsertLoopsCmd(SubDExec)
            {
                CosmeticEdge = this.CosmeticEdge,
                ConnectParameterEnd = this.ConnectParameterEnd,
                ConnectParameterStart = this.ConnectParameterStart,
                NumberSegments = this.NumberSegments,
                PinchParameter = this.PinchParameter,
                SlideParameter = this.SlideParameter
            };
        }

        public override string GetName()
        {
            return CommandLabels.InsertLoops;
        }

        /// <summary>
        /// Clamps one entry into the open range (0, 1), so edge evaluation never lands exactly on
        /// an endpoint: -0.05 becomes 0.0001, and 1.2 becomes 0.9999.
        /// </summary>
        private void CheckParameterBoundaries(IwTArray <double> parameters, int index)
        {
            //mass welding tweaks that were causing div by 0 errors
            if (parameters[index] <= 0.0)
            {
                parameters[index] = .0001;
            }

            if (parameters[index] >= 1.0)
            {
                parameters[index] = .9999;
            }
        }

        /// <summary>
        /// Pulls every parameter outside the middle band back toward the centre: values below 0.4
        /// gain offset and values above 0.6 lose it, while values from 0.4 to 0.6 are untouched.
        /// Example with an offset of 0.1: -0.1 becomes 0.0, 1.1 becomes 1.0, and 0.5 stays.
        /// </summary>
        private void OffsetParameters(IwTArray<double> parameters, double offset)
        {
            for (int p = 0; p < parameters.Size; ++p)
            {
                if (parameters[p] < .4)
                {
                    parameters[p] += offset;
                }
                else if (parameters[p] > 0.6)
                {
                    parameters[p] -= offset;
                }
            }
        }

        /// <summary>
        /// Returns the magnitude of the worst overshoot past 0 or 1. For start and for end, it
        /// keeps the under amount (a negative parameter) if its magnitude beats the over amount
        /// (parameter minus 1), otherwise the over amount. It then returns the absolute value of
        /// whichever of the two is larger. Example: a start under of -0.1 and an end over of 0.05
        /// give 0.1; all zeros give 0.
        /// </summary>
        private double GetLargestOffsetAmount(
              double largestStartOverAmount
            , double largestStartUnderAmount
            , double largestEndOverAmount
            , double largestEndUnderAmount
            )
        {
            double maxOffset = 0.0;

            if (largestStartOverAmount != 0.0 || largestStartUnderAmount != 0.0 ||
                largestEndOverAmount != 0.0 || largestEndUnderAmount != 0.0)
            {
                Double maxStartVal = 0.0;
                if (Math.Abs(largestStartUnderAmount) > largestStartOverAmount)
                {
                    maxStartVal = largestStartUnderAmount;
                }
                else
                {
                    maxStartVal = largestStartOverAmount;
                }

                Double maxEndVal = 0.0;
                if (Math.Abs(largestEndUnderAmount) > largestEndOverAmount)
                {
                    maxEndVal = largestEndUnderAmount;
                }
                else
                {
                    maxEndVal = largestEndOverAmount;
                }

                if (Math.Abs(maxStartVal) > Math.Abs(maxEndVal))
                {
                    maxOffset = maxStartVal;
                }
                else
                {
                    maxOffset = maxEndVal;
                }
            }
            return Math.Abs(maxOffset);
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            // Reset before rebuilding, so only changes made after this execution set it again.
            ChangePreventsUpdateInPlace = false;
            IwPolyBrep brep = SubDExec.ControlMesh;
            //get the brep
            PolyEdgeSelection selection = SubDExec.CurrentSelection as PolyEdgeSelection;
            IwAssert.NotNull(selection);
            //got through the selected edges to get the neighborhood edges
            IwTArray<IwPolyEdge> selectedEdges = selection.GetSelectedEdges(false);
            IwTArray<IwPolyEdge> allEdgesOfFaceLoop = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> edgeLoop = new IwTArray<IwPolyEdge>();
            allEdgesOfFaceLoop = selectedEdges;
            // The loop view is used only for the centre point and normal computed inside the
            // pairing loop.
            edgeLoop = selection.GetSelectedEdges(true);
            // Called before the pairing loop nulls any entries of selectedEdges.
            SetupTweakUndo(selectedEdges);
            IwTArray<IwPolyFace> polyFaces = new IwTArray<IwPolyFace>();
            IwTArray<IwVector3d> fromPts = new IwTArray<IwVector3d>();
            IwTArray<IwVector3d> toPts = new IwTArray<IwVector3d>();
            IwTArray<int> nSegmentsPerFc = new IwTArray<int>();
            IwTArray<IwPolyEdge> adjacentPolyEdges = new IwTArray<IwPolyEdge>();

            IwVector3d edgeDirection = new IwVector3d(0, 0, 0);      //direction for determining the "flow" of the loop

            for (int i = 0; i < allEdgesOfFaceLoop.Size; ++i)
            {
                IwPolyEdge polyEdge = null;
                IwPolyEdge matchPolyEdge = null;
                bool isMatchFound = false;

                polyEdge = allEdgesOfFaceLoop[i];
                if (polyEdge != null)
                {
                    //used incase we have to find the direction reliant on the first edge, e.g. direction doesn't change
                    if (i == 0)
                    {
                        // Set only when the first entry is non-null; each later edge is compared
                        // against it to decide whether its parameter lists are swapped.
                        edgeDirection = polyEdge.EndPoint - polyEdge.StartPoint;
                    }

                    IwPolyFace face = polyEdge.PolyFace;

                    if (face != null)
                    {
                        face.GetPolyEdges(adjacentPolyEdges);

                        foreach (IwPolyEdge adjacentEdge in adjacentPolyEdges)
                        {
                            // The first other edge of this face that is also selected becomes the
                            // partner. Its entry is nulled so it is not later processed as a start
                            // edge of its own, which stops a face being added twice.
                            if (adjacentEdge != polyEdge &&
                                allEdgesOfFaceLoop.DoesContainElement(adjacentEdge))
                            {
                                matchPolyEdge = adjacentEdge;
                                isMatchFound = true;
                                int index;
                                if (!allEdgesOfFaceLoop.FindElement(adjacentEdge, out index))
                                {
                                    break;
                                }
                                allEdgesOfFaceLoop[index] = null;
                                break;
                            }
                        }
                        //calculate this center point for the selected edges
                        IwVector3d sum = new IwVector3d(0, 0, 0);
                        for (int e = 0; e < edgeLoop.Size; ++e)
                        {
                            IwVector3d curCenter = new IwVector3d(0, 0, 0); ;
                            if (edgeLoop[e] != null)
                            {
                                curCenter = (edgeLoop[e].StartPoint + edgeLoop[e].EndPoint);
                                curCenter /= 2.0;
                                sum += curCenter;
                            }
                        }
                        // The centre is the mean of the loop edges' midpoints, recomputed for each
                        // edge with the same result; null entries add nothing but still count in
                        // the divisor.
                        EdgesCenterPt = sum;
                        EdgesCenterPt /= edgeLoop.Size;
                        //find the normal for the selected edges
                        IwVector3d edgeNrm = new IwVector3d(0, 0, 0);
                        for (int ed = 0; ed < edgeLoop.Size; ++ed)
                        {
                            IwVector3d edgesNorm = new IwVector3d(0, 0, 0);
                            if (edgeLoop[ed] != null)
                            {
                                edgesNorm = (edgeLoop[ed].EndPoint - edgeLoop[ed].StartPoint);
                                // A direction is flipped when it points against the running sum,
                                // so opposed edges reinforce rather than cancel; the first
                                // non-null edge is added as it is because the sum starts at zero.
                                if (edgeNrm.Dot(edgesNorm) < 0)
                                {
                                    edgesNorm = -edgesNorm;
                                }
                                edgeNrm += (edgesNorm);
                            }
                        }
                        edgeNrm.Unitize();
                        EdgesNormal = edgeNrm;
                        if (isMatchFound)
                        {
                            IwCurve matchingPolyEdgeCurve;
                            IwCurve polyEdgeCurve;

                            double connectParamA, connectParamB;
                            double connectParamStart = 1.0,
                                         connectParamEnd = 0.0;

                            // Pinch applies only to multi-segment inserts. Example: PinchParameter
                            // 20 with 2 segments makes the span run from -0.2 to 1.2.
                            if (NumberSegments != 1)
                            {
                                connectParamStart += (PinchParameter / 100.0);
                                connectParamEnd -= (PinchParameter / 100.0);
                            }

                            // Splits the span into NumberSegments + 1 equal gaps. Example: with no
                            // pinch or slide and 2 segments, segmentLength is 1/3, so A starts at
                            // 1/3 and B at 2/3.
                            double segmentLength = (connectParamStart - connectParamEnd) / (NumberSegments + 1);

                            // A and B are walked from opposite ends; with 1 segment, no pinch and
                            // SlideParameter 40, they are 0.3 and 0.7.
                            connectParamA = (segmentLength - (SlideParameter / 100.0 / 2.0) + connectParamEnd);
                            connectParamB = (connectParamStart - segmentLength + (SlideParameter / 100.0 / 2.0));

                            IwTArray<double> startParams = new IwTArray<double>();
                            IwTArray<double> endParams = new IwTArray<double>();

                            double largestStartOverAmount = 0.0;
                            double largestStartUnderAmount = 0.0;
                            double largestEndOverAmount = 0.0;
                            double largestEndUnderAmount = 0.0;

                            for (int numSegs = 0; numSegs < this.NumberSegments; ++numSegs)
                            {
                                // When this edge points against the first edge's direction, the
                                // start and end lists receive B and A instead of A and B.
                                if ((polyEdge.EndPoint - polyEdge.StartPoint).Dot(edgeDirection) < 0.0)
                                {
                                    startParams.Add(connectParamB);
                                    endParams.Add(connectParamA);
                                }
                                else
                                {
                                    startParams.Add(connectParamA);
                                    endParams.Add(connectParamB);
                                }

                                //keep track of the largest ammount to the max/min values
                                if (connectParamA < 0.0 && connectParamA < largestStartUnderAmount)
                                {
                                    largestStartUnderAmount = connectParamA;
                                }
                                if (connectParamA > 1.0 && (connectParamA - 1.0) > largestStartOverAmount)
                                {
                                    largestStartOverAmount = connectParamA - 1.0;
                                }

                                if (connectParamB < 0.0 && connectParamB < largestEndUnderAmount)
                                {
                                    largestEndUnderAmount = connectParamB;
                                }

                                if (connectParamB > 1.0 && (connectParamB - 1.0) > largestEndOverAmount)
                                {
                                    largestEndOverAmount = connectParamB - 1.0;
                                }

                                // Advances to the next cut: A moves forward and B backward by one
                                // gap, so with 2 segments and no pinch or slide, A goes 1/3, 2/3
                                // and B goes 2/3, 1/3.
                                connectParamA += segmentLength;
                                connectParamB -= segmentLength;
                            }

                            double maxOffset = 0.0;
                            maxOffset = GetLargestOffsetAmount(largestStartOverAmount, largestStartUnderAmount, largestEndOverAmount, largestEndUnderAmount);
                            // When any point overshot, every parameter outside 0.4..0.6 on both
                            // edges is pulled inward by the same worst overshoot, so the worst one
                            // lands on 0 or 1 before clamping.
                            if (maxOffset != 0.0)
                            {
                                OffsetParameters(startParams, maxOffset);
                                OffsetParameters(endParams, maxOffset);
                            }

                            for (int numSegs = 0; numSegs < this.NumberSegments; ++numSegs)
                            {
                                //mass welding tweaks that were causing div by 0 errors
                                //this was moved from the execute kernel to here to find the largest miss area
                                CheckParameterBoundaries(startParams, numSegs);
                                CheckParameterBoundaries(endParams, numSegs);

                                IwVector3d polyPoint = new IwVector3d();
                                // Each cut point on this edge is paired with the cut at the same
                                // index on the partner edge, so fromPts and toPts hold
                                // NumberSegments entries per face, in face order.
                                polyEdge.EvaluatePoint(startParams[numSegs], ref polyPoint);
                                IwVector3d mpolyPoint = new IwVector3d();
                                matchPolyEdge.EvaluatePoint(endParams[numSegs], ref mpolyPoint);
                                fromPts.Add(polyPoint);
                                toPts.Add(mpolyPoint);
                            }
                            // One count and one face are added per paired edge, matching the block
                            // of points just added.
                            nSegmentsPerFc.Add(this.NumberSegments);
                            polyFaces.Add(polyEdge.PolyFace);
                        }
                    }
                }
            }

            Dictionary<IwPolyEdge, IwVector3d> edgeMovements = new Dictionary<IwPolyEdge, IwVector3d>();

            bool asCosmeticEdge = CosmeticEdge;
            // Multi-segment inserts are never cosmetic, whatever CosmeticEdge holds.
            if (this.NumberSegments > 1)
            {
                asCosmeticEdge = false;
            }

            //edit the model
            previousNumberSegments = this.NumberSegments;
            // edgeMovements is passed empty. Each execution creates a new slice operation and
            // appends it, so the undo list grows with each run until UndoInternal resets it.
            m_cfwl = new IwSliceFacesWithLinesAndMovePMO(polyFaces, nSegmentsPerFc, fromPts, toPts, edgeMovements, asCosmeticEdge);
            m_cfwl.ExecuteCommand(brep);
            m_smbOperations.Add(m_cfwl);

            // Refreshes the brep's ID mappers before the new edges' UniqueIds are read into the
            // selection.
            brep.IDMappersUpdate();
            IwTArray<IwPolyEdge> newEdges = m_cfwl.NewEdges;
            GeomCommandExecutionResult retVal =
              new GeomCommandExecutionResult(GeomOperationTypes.ForceFullUpdate);

            PolyEdgeSelection newEdgeSelections = new PolyEdgeSelection(SubDExec);
            foreach (IwPolyEdge edge in newEdges)
            {
                newEdgeSelections.Add(edge.UniqueId);
            }
            retVal.NewSelection = newEdgeSelections;


            // Snapping runs only when reference geometry, symmetry or a constraint brep is active;
            // otherwise m_snapVerts is not reassigned.
            if (SubDExec.IsConstrainedToReferenceGeometry || SubDExec.SymmetryType != IwSymmetryType.None || SubDExec.ConstraintBrep != null)
            {
                IwTArray<IwPolyVertex> vertices = retVal.NewSelection.GetPolyVertices();
                Dictionary<IwPolyEdge, IwVector3d> edgeMovementsDict = new Dictionary<IwPolyEdge, IwVector3d>();
                for (int vert = 0; vert < vertices.Size; ++vert)
                {
                    // Each new vertex gets a zero movement keyed by its EdgeList; Add throws if
                    // two vertices share that key.
                    edgeMovementsDict.Add(vertices[vert].EdgeList, new IwVector3d(0, 0, 0));
                }

                m_snapVerts = new IwMoveVerticesPMO(edgeMovementsDict, false);
                m_snapVerts.ExecuteCommand(SubDExec.ControlMesh);

                // The same zero-movement map is then passed to the executive's snapping routine.
                this.SubDExec.SnapVerticesToReferenceOrSymmetryPlane(edgeMovementsDict);
            }

            return retVal;
        }

        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            // Undo runs in the reverse order of execution: snapping first, then the slices from
            // last to first, then the tweak table edits recorded by SetupTweakUndo.
            if (m_snapVerts != null)
            {
                m_snapVerts.Undo(SubDExec.ControlMesh);
            }
            for (int i = m_smbOperations.Size - 1; i > -1; --i)
            {
                m_smbOperations[i].Undo(SubDExec.ControlMesh);
            }
            // Clearing the list keeps a later undo from reversing these slices twice.
            m_smbOperations.ReSet();

            UndoTweakTableEdits();

            return GeomOperationTypes.ForceFullUpdate;
        }

        /// <summary>
        /// Always false, so updating in place is never offered for this command.
        /// </summary>
        protected override bool CanUpdateInPlace()
        {
            return false;
        }

    }
}

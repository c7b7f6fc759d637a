/*
 * Inserts one or more edge loops across faces that lie between pairs of selected edges of the SubD
 * control mesh, then selects the new edges. ExecuteInternal pairs each selected edge with another
 * selected edge of the same face and works out per-segment parameters on both edges from the
 * Segments, Slide and Pinch settings. It pulls overshooting parameters back, clamps them into
 * (0,1), and passes all resulting point pairs to one slicing operation. When constraints or
 * symmetry are active, the new vertices are snapped. The applied operations stay in fields so
 * UndoInternal can reverse them last-first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands;

[PersistedContract("psiw.subcommands.insertloopscmd", 1)]
[Serializable]
public class InsertLoopsCmd : InteractiveSubDCommand
{
    [field: PersistedField(3)]
    public double ConnectParameterStart { get; set; } = 0.5;

    [field: PersistedField(4)]
    public double ConnectParameterEnd { get; set; } = 0.5;

    /// <summary>
    /// The slicing operation built by ExecuteInternal; it is also appended to m_smbOperations,
    /// which is the list UndoInternal walks.
    /// </summary>
    [PersistedField(5)]
    private IwSliceFacesWithLinesAndMovePMO? m_cfwl = null;

    /// <summary>
    /// A zero-offset vertex move, created only when reference, symmetry or brep constraints are
    /// active; UndoInternal undoes it first whenever it is present.
    /// </summary>
    [PersistedField(9)]
    private IwMoveVerticesPMO? m_snapVerts;

    /// <summary>
    /// Set by ExecuteInternal to the sum of midpoints of the non-null selected edges divided by the
    /// selection array's Size. It is recomputed for every start edge, so the last pass wins.
    /// </summary>
    [field: PersistedField(1)]
    public IwVector3d EdgesCenterPt { get; set; }

    /// <summary>
    /// The unit sum of the selected edge directions, each flipped to agree with the running sum, so
    /// that edges pointing opposite ways reinforce rather than cancel.
    /// </summary>
    [field: PersistedField(2)]
    public IwVector3d EdgesNormal { get; set; }

    /// <summary>
    /// ExecuteInternal passes this setting to the slicing operation only when NumberSegments is 1
    /// or less; with more segments it is forced to false.
    /// </summary>
    [Param(
        Title = "Cosmetic Edge",
        Default = false,
        ToolTip = "If true we attempt to insert edges without changing shape of subdivided object")]
    [DialogDefaultable]
    public bool CosmeticEdge
    {
        get => GetValue<bool>("CosmeticEdge");
        set => SetValue("CosmeticEdge", value);
    }

    /// <summary>
    /// Set to true by any PropertyChanged event and cleared at the start of each ExecuteInternal.
    /// </summary>
    [field: PersistedField(6)]
    private bool ChangePreventsUpdateInPlace { get; set; } = false;

    /// <summary>
    /// Records the NumberSegments value used by the last ExecuteInternal.
    /// </summary>
    [PersistedField(7)]
    private int previousNumberSegments = 1;

    /// <summary>
    /// The number of loops inserted per edge pair; consecutive parameters are spaced by (scalePinch
    /// - scaleSlide) / (NumberSegments + 1).
    /// </summary>
    [Param(Title = "Segments", Default = 1, Inc = 1)]
    [DialogDefaultable]
    public int NumberSegments
    {
        get => GetValue<int>("NumberSegments");
        set => SetValue("NumberSegments", value);
    }

    /// <summary>
    /// Every operation applied to the control mesh is appended here; UndoInternal undoes them
    /// last-first and then empties the list.
    /// </summary>
    [PersistedField(8)]
    private IwTArray<IwUndoableOperation> m_smbOperations = new();

    /// <summary>
    /// ExecuteInternal divides this by 201, subtracts it from the start-edge parameter and adds it
    /// to the end-edge parameter. The full range of ±100 therefore shifts each parameter by about
    /// 0.4975.
    /// </summary>
    [Param(Title = "Slide", Default = 0, Min = -100, Max = 100, Inc = 1)]
    [DialogDefaultable]
    public int SlideParameter
    {
        get => GetValue<int>("SlideParameter");
        set => SetValue("SlideParameter", value);
    }

    /// <summary>
    /// Ignored when NumberSegments is 1. Otherwise scalePinch becomes 1 + Pinch/100 and scaleSlide
    /// becomes -Pinch/100, so positive values spread the loops outward and negative values gather
    /// them toward the middle (at -50 the spacing is 0 and every loop sits at 0.5).
    /// </summary>
    [Param(Title = "Pinch", Default = 0, Min = -100, Max = 100, Inc = 1)]
    [DialogDefaultable]
    public int PinchParameter
    {
        get => GetValue<int>("PinchParameter");
        set => SetValue("PinchParameter", value);
    }

    public override string GetTypeName()
    {
        return "Insert Loops";
    }

    public override Uri GetURI()
    {
        return new Uri(@"avares://PowerSurfacingStudio/Resources/SubD/S_InsertLoops_24.png");
    }

    public InsertLoopsCmd(SubDExecutive executive)
        : base(executive)
    {
        smartConstrain = true;
        // Hooking PropertyChanged means any settings edit marks ChangePreventsUpdateInPlace.
        PropertyChanged += OnPropertyChange;
    }

    private void OnPropertyChange(object? sender, PropertyChangedEventArgs e)
    {
        ChangePreventsUpdateInPlace = true;
    }

    /// <summary>
    /// Owned operations are released only on explicit disposal; the IsDisposed guard keeps
    /// base.Dispose from running twice.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (!IsDisposed)
        {
            if (disposing)
            {
                if (m_cfwl is not null)
                {
                    m_cfwl.Dispose();
                }

                if (m_smbOperations is not null)
                {
                    m_smbOperations.DisposeContents();
                    m_smbOperations.Dispose();
                }

                if (m_snapVerts is not null)
                {
                    m_snapVerts.Dispose();
                }
            }

            base.Dispose(disposing);
        }
    }

    public override string GetName()
    {
        return "Insert Loops";
    }

    /// <summary>
    /// Forces one entry into the open interval (0,1): values at or below 0 become 0.0001 and values
    /// at or above 1 become 0.9999. For example, 1.0 becomes 0.9999 while 0.5 is left as is, so
    /// EvaluatePoint never receives 0, 1 or anything beyond them.
    /// </summary>
    void CheckParameterBoundaries(IwTArray<double> parameters, int index)
    {
        if (parameters[index] <= 0)
        {
            parameters[index] = 0.0001;
        }

        if (parameters[index] >= 1)
        {
            parameters[index] = 0.9999;
        }
    }

    /// <summary>
    /// Pulls outer values toward the middle by one shared amount. Entries below 0.4 are raised and
    /// entries above 0.6 are lowered by offset, while 0.4 through 0.6 stay put; with offset 0.25,
    /// -0.25 becomes 0, 1.25 becomes 1.0 and 0.5 is unchanged.
    /// </summary>
    void OffsetParameters(IwTArray<double> parameters, double offset)
    {
        for (int index = 0; index < parameters.Size; index++)
        {
            if (parameters[index] < 0.4)
            {
                parameters[index] += offset;
            }
            else if (parameters[index] > 0.6)
            {
                parameters[index] -= offset;
            }
        }
    }

    /// <summary>
    /// Returns the magnitude of the worst overshoot past either end of the range. Under amounts are
    /// zero or negative and over amounts zero or positive. For each edge the larger magnitude is
    /// kept (the over amount on a tie), then the larger of the two edges; start under -0.3, start
    /// over 0.1 and end over 0.2 give 0.3, and all zeros give 0.
    /// </summary>
    double GetLargestOffsetAmount(double largestStartOverAmount, double largestStartUnderAmount, double largestEndOverAmount, double largestEndUnderAmount)
    {
        double offsetAmount = 0;

        if (largestStartOverAmount != 0 || largestStartUnderAmount != 0 || largestEndOverAmount != 0 ||
            largestEndUnderAmount != 0)
        {
            //check the start values to see which is greater
            double largestStartOffsetValue = 0;
            if (System.Math.Abs(largestStartUnderAmount) > largestStartOverAmount)
            {
                largestStartOffsetValue = largestStartUnderAmount;
            }
            else
            {
                largestStartOffsetValue = largestStartOverAmount;
            }

            //check the end values to see which is greater
            double largestEndOffsetValue = 0;
            if (System.Math.Abs(largestEndUnderAmount) > largestEndOverAmount)
            {
                largestEndOffsetValue = largestEndUnderAmount;
            }
            else
            {
                largestEndOffsetValue = largestEndOverAmount;
            }

            //now we take whichever of these is larger in magnitude
            if (System.Math.Abs(largestStartOffsetValue) > System.Math.Abs(largestEndOffsetValue))
            {
                offsetAmount = largestStartOffsetValue;
            }
            else
            {
                offsetAmount = largestEndOffsetValue;
            }
        }

        return System.Math.Abs(offsetAmount);
    }

    protected override GeomCommandExecutionResult ExecuteInternal()
    {
        // Cleared before any work, so only property edits made after this run set it again.
        ChangePreventsUpdateInPlace = false;
        IwPolyBrep controlMesh = SubDExec.ControlMesh;
        PolyEdgeSelection? currentSel = SubDExec.CurrentSelection as PolyEdgeSelection;
        IwAssert.NotNull(currentSel!);
        IwTArray<IwPolyEdge> selectedStartEdges = currentSel!.GetSelectedEdges();
        IwTArray<IwPolyEdge> selectedEndEdges = new IwTArray<IwPolyEdge>();

        IwTArray<IwPolyEdge> otherHalf = new IwTArray<IwPolyEdge>();
        // selectedEndEdges refers to the same array as selectedStartEdges, so entries nulled while
        // pairing also drop out of the center and normal sums below.
        selectedEndEdges = selectedStartEdges; //edges you use as centers of insert loops
        otherHalf = currentSel!.GetSelectedEdges(true); //other edges of first selection, not used
        // Called with the selection before the mesh is modified; UndoInternal ends with the
        // matching UndoTweakTableEdits.
        SetupTweakUndo(selectedStartEdges);

        IwTArray<IwPolyFace> faces = new IwTArray<IwPolyFace>();
        IwTArray<IwVector3d> startPoints = new IwTArray<IwVector3d>();
        IwTArray<IwVector3d> endPoints = new IwTArray<IwVector3d>();
        IwTArray<int> numSegments = new IwTArray<int>();
        IwTArray<IwPolyEdge> anchorsToYouArray = new IwTArray<IwPolyEdge>();
        // Takes the direction of the first selected edge, which becomes the reference for
        // orienting every pair's parameters.
        IwVector3d currentVector = new IwVector3d(0, 0, 0);
        for (int index = 0; index < selectedStartEdges.Size; index++)
        {
            IwPolyEdge? sampleEdgeStart = null, sampleEdgeEnd = null;
            bool alreadyAdded = false;
            sampleEdgeStart = selectedStartEdges[index];
            if (sampleEdgeStart is not null)
            {
                if (index == 0)
                {
                    currentVector = sampleEdgeStart.EndPoint - sampleEdgeStart.StartPoint;
                }

                var faceAtEdge = sampleEdgeStart.PolyFace;
                if (faceAtEdge is not null)
                {
                    // Searches the other edges of this edge's face for one that is also selected.
                    // The first such edge becomes the end of the pair, and its array slot is set
                    // to null so it is not processed again as a start edge. Edges whose face holds
                    // no other selected edge produce no segments.
                    faceAtEdge.GetPolyEdges(anchorsToYouArray);
                    foreach (var anchoryToYou in anchorsToYouArray)
                    {
                        if (anchoryToYou != sampleEdgeStart)
                        {
                            if (selectedStartEdges.DoesContainElement(anchoryToYou))
                            {
                                sampleEdgeEnd = anchoryToYou;
                                alreadyAdded = true;
                                if (selectedStartEdges.FindElement(anchoryToYou, out int foundIndex))
                                {
                                    selectedStartEdges[foundIndex] = null;
                                }

                                break;
                            }
                        }
                    }

                    IwVector3d pivotPoint = new IwVector3d(0, 0, 0);
                    for (int tempIndex = 0; tempIndex < selectedEndEdges.Size; tempIndex++)
                    {
                        IwVector3d averagePoint = new IwVector3d(0, 0, 0);
                        if (selectedEndEdges[tempIndex] is not null)
                        {
                            averagePoint = selectedEndEdges[tempIndex].StartPoint + selectedEndEdges[tempIndex].EndPoint;
                            averagePoint /= 2;
                            pivotPoint = pivotPoint + averagePoint;
                        }
                    }

                    //here i'm trying to deterimine the direction of the edges selected wuth cntrlselect, if one of the edges is not directed correctly, then it throws everything off to a wrong direction. so, in the case
                    //that it throws everything to the othr direction, we use this offsetAmount to reorient the edges via simple vector math, we move the edges all back in line.
                    EdgesCenterPt = pivotPoint;
                    EdgesCenterPt /= selectedEndEdges.Size;

                    IwVector3d edgesNormal = new IwVector3d(0, 0, 0);
                    // The first edge is added as is, because its dot product with the zero vector
                    // is 0, not negative. Each later edge is flipped when it points against the
                    // sum so far.
                    for (int tempIndex = 0; tempIndex < selectedEndEdges.Size; tempIndex++)
                    {
                        IwVector3d tempVector = new IwVector3d(0, 0, 0);

                        if (selectedEndEdges[tempIndex] is not null)
                        {
                            tempVector = selectedEndEdges[tempIndex].EndPoint - selectedEndEdges[tempIndex].StartPoint;
                            if (edgesNormal.Dot(tempVector) < 0)
                            {

                                tempVector = -tempVector;
                            }

                            edgesNormal = edgesNormal + tempVector;
                        }
                    }

                    edgesNormal.Unitize();
                    EdgesNormal = edgesNormal;

                    // Only paired edges produce points. Before overshoot correction,
                    // firstParameter + secondParameter stays equal to 1 for every segment, since
                    // both start from a sum of scalePinch + scaleSlide = 1 and move by offset in
                    // opposite directions.
                    if (alreadyAdded)
                    {
                        // we get our scale factor
                        double scalePinch = 1;
                        double scaleSlide = 0;
                        if (NumberSegments != 1)
                        {
                            scalePinch = scalePinch + (PinchParameter / 100.0);
                            scaleSlide = scaleSlide - (PinchParameter / 100.0);
                        }


                        // With Pinch 0 and Slide 0, one segment gives offset 0.5 and both
                        // parameters 0.5. Three segments give offset 0.25 and the pairs
                        // (0.25,0.75), (0.5,0.5), (0.75,0.25). With Slide 100 and one segment,
                        // first is 0.5 - 0.4975 = 0.0025 and second is 0.9975.
                        var offset = ((scalePinch - scaleSlide) / (NumberSegments + 1));
                        var firstParameter = offset - (SlideParameter / 201.0) + scaleSlide;
                        var secondParameter = scalePinch - offset + (SlideParameter / 201.0);

                        var initialFirstValues = new IwTArray<double>();
                        var initialSecondValues = new IwTArray<double>();

                        var largestStartOverAmount = 0.0;
                        var largestStartUnderAmount = 0.0;
                        var largestEndOverAmount = 0.0;
                        var largestEndUnderAmount = 0.0;

                        //here we initialize values and check for the bad bounary errors
                        for (int tempIndex = 0; tempIndex < NumberSegments; tempIndex++)
                        {
                            // When this start edge runs against the first selected edge's
                            // direction, the pair is stored swapped, so parameters are measured
                            // consistently relative to currentVector.
                            if (((sampleEdgeStart.EndPoint - sampleEdgeStart.StartPoint).Dot(currentVector)) < 0)
                            {
                                initialFirstValues.Add(secondParameter);
                                initialSecondValues.Add(firstParameter);
                            }
                            else
                            {
                                initialFirstValues.Add(firstParameter);
                                initialSecondValues.Add(secondParameter);
                            }

                            //now keep track of the largest amounts

                            //first the beginning of the segments
                            if (firstParameter < 0)
                            {
                                if (firstParameter < largestStartUnderAmount)
                                {
                                    largestStartUnderAmount = firstParameter;
                                }
                            }

                            if (firstParameter > 1)
                            {
                                if (firstParameter - 1 > largestStartOverAmount)
                                {
                                    largestStartOverAmount = firstParameter - 1;
                                }
                            }

                            //now the end of the segments
                            if (secondParameter < 0)
                            {
                                if (secondParameter < largestEndUnderAmount)
                                {
                                    largestEndUnderAmount = secondParameter;
                                }
                            }

                            if (secondParameter > 1)
                            {
                                if (secondParameter - 1 > largestEndOverAmount)
                                {
                                    largestEndOverAmount = secondParameter - 1;
                                }
                            }

                            firstParameter += offset;
                            secondParameter = secondParameter - offset;
                        }

                        //now calculate the offset amount
                        var offsetAmount = 0.0;

                        // Three segments with Pinch 100 give scalePinch 2, scaleSlide -1, offset
                        // 0.75 and the pairs (-0.25,1.25), (0.5,0.5), (1.25,-0.25). Every under
                        // and over amount is 0.25, so offsetAmount is 0.25 and OffsetParameters
                        // turns -0.25 into 0 and 1.25 into 1.0.
                        offsetAmount = GetLargestOffsetAmount(largestStartOverAmount, largestStartUnderAmount, largestEndOverAmount, largestEndUnderAmount);

                        if (offsetAmount != 0)
                        {
                            //for the parameters that are both on the left and both on the right we must pan the difference to the left or right until we fix the problem
                            OffsetParameters(initialFirstValues, offsetAmount);
                            OffsetParameters(initialSecondValues, offsetAmount);
                        }

                        // Clamping then moves such 0 and 1.0 values to 0.0001 and 0.9999. Start
                        // points come from the start edge and end points from its paired edge,
                        // added in step so that startPoints[i] and endPoints[i] form one segment.
                        for (int tempIndex = 0; tempIndex < NumberSegments; tempIndex++)
                        {
                            CheckParameterBoundaries(initialFirstValues, tempIndex);
                            CheckParameterBoundaries(initialSecondValues, tempIndex);


                            IwVector3d temp1 = new IwVector3d();
                            IwVector3d temp2 = new IwVector3d();
                            sampleEdgeStart.EvaluatePoint(initialFirstValues[tempIndex], out temp1);
                            sampleEdgeEnd!.EvaluatePoint(initialSecondValues[tempIndex], out temp2);

                            startPoints.Add(temp1);
                            endPoints.Add(temp2);
                        }

                        // numSegments and faces get one entry per pair, matching the
                        // NumberSegments point pairs just appended for that pair.
                        numSegments.Add(NumberSegments);
                        faces.Add(sampleEdgeStart.PolyFace);
                    }
                }
            }
        }

        // An empty dictionary is passed as the previous parameter values.
        var previousParamVals = new Dictionary<IwPolyEdge, IwVector3d>();
        var newCosmeticEdge = CosmeticEdge;
        if (NumberSegments > 1)
        {
            newCosmeticEdge = false;
        }

        previousNumberSegments = NumberSegments;
        // One slicing operation applies every pair's segments in a single call and is recorded in
        // m_smbOperations for undo.
        m_cfwl = new(faces, numSegments, startPoints, endPoints, previousParamVals, newCosmeticEdge);
        m_cfwl.ExecuteCommand(controlMesh);
        m_smbOperations.Add(m_cfwl);

        // ID mappers are refreshed after the topology change and before the new edges' UniqueId
        // values are read into the selection.
        controlMesh.IDMappersUpdate();
        var edges = m_cfwl.NewEdges;

        GeomCommandExecutionResult result = new GeomCommandExecutionResult(GeomOperationTypes.Geometry |
                                                                           GeomOperationTypes.Topology |
                                                                           GeomOperationTypes.Topology |
                                                                           GeomOperationTypes.None);

        var sel = new PolyEdgeSelection(SubDExec);
        foreach (var edge in edges)
        {
            sel.Add(edge.UniqueId);
        }

        result.NewSelection = sel;

        //here we snap the correct vertices only if we have some kind of constraint
        if (SubDExec.IsConstrainedToReferenceGeometry || SubDExec.SymmetryType != IwSymmetryType.NoSymmetry ||
            SubDExec.ConstraintBrep is not null)
        {
            IwTArray<IwPolyVertex> tempVertices = (result.NewSelection as AbstractTopologySelection)!.GetPolyVertices();
            Dictionary<IwPolyEdge, IwVector3d> offsets = new Dictionary<IwPolyEdge, IwVector3d>();
            for (int i = 0; i < tempVertices.Size; i++)
            {
                offsets.Add(tempVertices[i].EdgeList, new IwVector3d(0, 0, 0));
            }

            m_snapVerts = new IwMoveVerticesPMO(offsets, false);
            m_snapVerts.ExecuteCommand(SubDExec.ControlMesh);
            SubDExec.SnapVerticesToReferenceOrSymmetryPlane(offsets);
        }

        return result;
    }

    /// <summary>
    /// Reverses ExecuteInternal in the opposite order: the snap move first, then the recorded
    /// operations from last to first, then the tweak table. The list is emptied afterwards, so the
    /// next ExecuteInternal appends to a fresh list.
    /// </summary>
    protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
    {
        if (m_snapVerts is not null)
        {
            m_snapVerts!.Undo(SubDExec.ControlMesh);
        }

        for (int tempIndex = m_smbOperations.Size - 1; tempIndex >= 0; tempIndex--)
        {
            m_smbOperations[tempIndex].Undo(SubDExec.ControlMesh);
        }

        m_smbOperations.ReSet();

        UndoTweakTableEdits();
        return GeomOperationTypes.Topology | GeomOperationTypes.Topology | GeomOperationTypes.Geometry |
               GeomOperationTypes.None;
    }

    /// <summary>
    /// Always false, so the command is never updated in place whatever ChangePreventsUpdateInPlace
    /// holds.
    /// </summary>
    protected override bool CanUpdateInPlace()
    {
        return false;
    }
}

/*
 * Turns keyboard, mouse and gizmo input into edits of the sketch being edited, while it is in
 * sub-object selection. A typed letter becomes a constraint or dimension command for the current
 * selection, and typed numbers or expressions drive dimensions, point-on constraints or radii.
 * Render draws control polygons and a preview label near the cursor, using the same letter rules
 * so the label matches what SendKeyboardString would send. Dragging a pressed dimension, vertex or
 * edge more than 10 pixels starts a "quick move". UpdateTransform creates one
 * TransformSelectedSketchCmd on its first call and updates it on later calls, snapping a lone
 * vertex. EndTransform turns the final snap into a constraint and re-places the gizmo.
 */
namespace Teltazo.VPGATopLevelObjects;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Sketch;
using Teltazo.SubCommands;
using System;
using System.Collections.Generic;

/// <summary>
/// Sketch variant of the sub-object selection mode. Most overrides add sketch behaviour and then
/// defer to the base, or replace the base entirely while a quick move is active.
/// </summary>
public class VPGASketchSubObjectSelectionCmdMode : VPGASubObjectSelectionCmdMode
{
    /// <summary>
    /// These three statics are written by SnapGizmoPlacementToSelection through
    /// GetSelectionTransform's out parameters and read when sizing the gizmo. Being static, every
    /// instance of the mode shares them. A call with updateOnlyOrientation reuses the values left
    /// by the previous call.
    /// </summary>
    static int selectionDimensionality = 3;
    static IwVector3d dimensionVector = new IwVector3d(1, 1, 1);
    static IwAxis2Placement selXform;
    private IwVector3d mouseDownPointInSketchSpace = IwVector3d.Zero;
    /// <summary>
    /// Set to the first delta on the first UpdateTransform call and summed on later calls. Added to
    /// the dragged vertex's original world position, it gives where that vertex should be now,
    /// before snapping.
    /// </summary>
    public IwVector3d deltaDuringSingleVertexMove = IwVector3d.Zero;

    public VPGASketchSubObjectSelectionCmdMode() : base()
    {
    }

    /// <summary>
    /// Created in CreateGizmos. SetGizmoVisibility and SnapGizmoPlacementIntoScreen use it
    /// directly, so CreateGizmos must run before either of them.
    /// </summary>
    public TransformGizmo XFormSketchGizmo { get; set; }

    /// <summary>
    /// Evaluates typed text against the sketch's local equation table and the part's global
    /// parameter table. It first adds the sketch dimensions as variables and rebinds this
    /// dimension's variable to the typed expression. That lets SetupReferenceConstraints detect a
    /// dependency loop, such as typing an expression that refers back to this dimension. Only then
    /// is the text evaluated. The finally block removes every variable this call recorded, whether
    /// it returns success, returns an error or throws.
    /// </summary>
    public static IwParameterStatus ConvertStringToDoubleValueForConOrDim(IwConstraintOrDimensionAbstract dimension, string keyboardString, out double resultDouble)
    {
        // NaN is the result on every failure path, so a caller that ignores the status never
        // receives a plausible-looking number.
        resultDouble = double.NaN;

        // An empty string fails at once, before any equation table is touched or changed.
        if (keyboardString == "")
        {
            return IwParameterStatus.UnknownError;
        }

        // Collects each variable name added during the call, so that the finally block can remove
        // exactly those names and no others.
        IwTArray<string> addedEquationTableVariables = new IwTArray<string>();

        IwEquationTable localEquationTable = null;

        try
        {
            // The sketch comes from whatever object the UI reports as being edited, not from the
            // dimension passed in. The 'as' cast gives null for any object that is not a
            // VPGASketchObject.
            VPGASketchObject editObj = GlobalCore.UICallback.GetEditingObject() as VPGASketchObject;

            if (editObj != null)
            {
                localEquationTable = editObj.Sketch.EquationTable;
            }

            IwEquationTable globalEquationTable = null;

            if (Global.OpenContext != null)
            {
                globalEquationTable = Global.OpenContext.PartParameterTable;
            }

            // Puts the sketch's dimensions into the local table and appends their names to the
            // cleanup list, so expressions can refer to other dimensions by name.
            editObj.Sketch.AddDimensionToEquationTable(localEquationTable, addedEquationTableVariables);

            string variableName = dimension.IDName;

            // If the dimension already has a variable, that variable is removed and re-added with
            // the typed text as its expression. Its name is then queued for cleanup. AddUnique
            // keeps the name from appearing twice if the earlier step already recorded it.
            if (localEquationTable.DoesVairableExist(variableName))
            {
                localEquationTable.RemoveVariable(variableName);

                if (localEquationTable.AddOrSetVariable(variableName, dimension.Value, keyboardString, null) != IwParameterStatus.Success)
                {
                    return IwParameterStatus.UnknownError;
                }

                addedEquationTableVariables.AddUnique(dimension.IDName);
            }

            // This status is passed back unchanged, so callers can tell CircularDependency apart
            // from other failures and show the dependency message.
            IwParameterStatus localStatus = localEquationTable.SetupReferenceConstraints();

            if (localStatus != IwParameterStatus.Success)
            {
                return localStatus;
            }

            // Evaluation searches both tables. Any token status other than ValidTokenString is
            // reported as UnknownError. For example, "10" evaluates to 10, and an expression
            // naming another dimension uses that dimension's value from the local table.
            if (IwEquationEvaluator.EvaluateStringWithParameterTables(
                globalEquationTable,
                localEquationTable,
                keyboardString,
                out double dimensionValue) != TokenStringStatus.ValidTokenString)
            {
                return IwParameterStatus.UnknownError;
            }
            else
            {
                resultDouble = dimensionValue;
            }
        }
        finally
        {
            // Runs after the return value is fixed, so the result still reflects the temporary
            // variables while the table is left without them.
            foreach (string s in addedEquationTableVariables)
            {
                localEquationTable.RemoveVariable(s);
            }
        }

        return IwParameterStatus.Success;
    }

    private bool IsAlphabeticCharacter(char ch)
    {
        return System.Text.RegularExpressions.Regex.IsMatch(ch.ToString(), "[a-z]", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// The pattern is not anchored, so this is true when the string contains at least one ASCII
    /// letter anywhere: "a1" and "1a" both match. Callers check Length == 1 first, so for them it
    /// means "the single character is a letter".
    /// </summary>
    private bool IsAlphabeticString(string test)
    {
        return System.Text.RegularExpressions.Regex.IsMatch(test.ToString(), "[a-z]", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Invalidates everything and repaints, then re-places the gizmo on the changed selection. The
    /// second repaint shows the gizmo at its new position. It is called after every command that
    /// SendKeyboardString sends.
    /// </summary>
    public void RefreshAfterCommand()
    {
        GeomObject.Invalidate(ValidationTypes.All);

        Global.RepaintAllViews();
        SnapGizmoPlacementToSelection();
        Global.RepaintAllViews();
    }

    /// <summary>
    /// Routes text by constraint class. An operational dimension always gets a distance edit. A
    /// standard dimension gets a distance or angle edit according to its kind. Any other class, or
    /// a null dimension, returns IW_SUCCESS without changing anything, so success does not prove an
    /// edit happened.
    /// </summary>
    public static IwStatus SendStringToDimension(
        VPGASketchObject sketchObject,
        IwSketchDimension dim,
        string keyboardString)
    {
        SketchExecutive ex = sketchObject.SketchExec;

        if (dim != null && dim.ConstraintClass == IwConstraintClass.OperationalConstraint)
        {
            IwParameterStatus result = ConvertStringToDoubleValueForConOrDim(dim, keyboardString, out double distance);

            if (result != IwParameterStatus.Success)
            {
                // The circular-dependency case only adds a message. Both branches return Error,
                // and no command is sent.
                if (result == IwParameterStatus.CircularDependency)
                {
                    GlobalCore.UICallback.DisplayError("Invalid Circular Dependency - Aborting Dimension Edit Operation");
                    return IwStatus.Error;
                }

                return IwStatus.Error;
            }

            // EquationString keeps the typed text so the dimension stays tied to its expression.
            // Distance carries the number it evaluated to now.
            new EditSketchDistanceDimensionCmd(ex, dim.UniqueGUID)
            {
                EquationString = keyboardString,
                Distance = new Distance(distance)
            }.Send();

            // The solve status is not checked in this branch, unlike in the standard branch below.
            VPGASketchObject.SolveAllParametersAndUpdateDimensions();
            return IwStatus.IW_SUCCESS;
        }

        if (dim != null && dim.ConstraintClass == IwConstraintClass.StandardConstraint)
        {
            IwParameterStatus result = ConvertStringToDoubleValueForConOrDim(dim, keyboardString,  out double dimensionValue);

            if (result != IwParameterStatus.Success)
            {
                if (result == IwParameterStatus.CircularDependency)
                {
                    GlobalCore.UICallback.DisplayError("Invalid Circular Dependency - Aborting Dimension Edit Operation");
                    return IwStatus.Error;
                }

                return IwStatus.Error;
            }

            // Distance dimensions take the value as a length. Angle dimensions take it in degrees,
            // so typing "45" sends a 45 degree angle.
            if (dim.IsDistanceDimension() && dim.ConstraintClass == IwConstraintClass.StandardConstraint)
            {
                new EditSketchDistanceDimensionCmd(ex, dim.UniqueGUID)
                {
                    EquationString = keyboardString,
                    Distance = new Distance(dimensionValue)
                }.Send();
            }
            else if (dim.IsAngleDimension() && dim.ConstraintClass == IwConstraintClass.StandardConstraint)
            {
                new EditSketchAngleDimensionCmd(ex, dim.UniqueGUID)
                {
                    EquationString = keyboardString,
                    AngleDegree = new Angle(AngleUnits.Degrees, dimensionValue)
                }.Send();
            }
            else
            {
                // A standard dimension that is neither a distance nor an angle is refused, with a
                // message, and no command is sent.
                GlobalCore.UICallback.DisplayError("Unable to Edit Dimension  - Aborting Dimension Edit Operation");
                return IwStatus.Error;
            }

            // Two solve passes follow: the parameter and dimension solve, then the sketch
            // constraint solver. A failure in either only asserts, and the method still returns
            // IW_SUCCESS.
            if (VPGASketchObject.SolveAllParametersAndUpdateDimensions() != IwParameterStatus.Success)
            {
                IwAssert.Fails("Fails to Solve All Parameters and Update Dimensions");
            }

            if (GlobalLibrary.GlobalCallback.SketchLoadConstraintsAndSolve(ex.Sketch) != SolverResultFlag.Ok)
            {
                IwAssert.Fails("Fails to Solve All Parameters and Update Dimensions");
            }

            GlobalCore.UICallback.RefreshObjectViewer();

            return IwStatus.IW_SUCCESS;
        }

        return IwStatus.IW_SUCCESS;
    }

    /// <summary>
    /// Tries a fixed sequence of interpretations. A letter first becomes a constraint on the
    /// selected edges, then a constraint or dimension on the selected vertices. Next the text can
    /// drive one of two selected dimensions, a single dimension, or a point-on constraint. Two
    /// selected lines get a new distance or angle dimension, and circles or arcs get a radius. Each
    /// matching step returns, except the single-dimension step, which always falls through to the
    /// later ones.
    /// </summary>
    public override IwStatus SendKeyboardString(string keyboardString)
    {
        if (keyboardString.Length == 1 && IsAlphabeticString(keyboardString))
        {
            // Lowercased so that 'P' and 'p' choose the same command.
            string command = keyboardString.ToLower();

            IwTArray<IwSketchEdge> se = SketchExec.GetSelectedSketchEdges();
            IwTArray<IwSketchVertex> sv = SketchExec.GetSelectedSketchVertices();

            // Counts edge kinds once, so each shortcut below can compare them with sz. For
            // example, a line and an arc give sz 2, allLinesArcsCircles 2 and allLines 1.
            if (se != null)
            {
                int allLines = 0;
                int sz = se.Size;
                int allLinesArcsCircles = 0;
                foreach (IwSketchEdge e in se)
                {
                    if (e.IsLineOrCircleOrArc)
                    {
                        ++allLinesArcsCircles;
                    }

                    if (e.IsLine)
                    {
                        ++allLines;
                    }
                }

                // Parallel requires every selected edge to be a line, with no limit on how many. A
                // non-null but empty array also passes, because 0 equals 0.
                if (command[0] == 'p' && allLines == sz)
                {
                    new CreateSketchParallelConstraintCmd(SketchExec).Send();
                    RefreshAfterCommand();
                    return IwStatus.IW_SUCCESS;
                }

                // Equal is sent with no check on edge kind or count.
                if (command[0] == 'e')
                {
                    new CreateSketchEqualConstraintCmd(SketchExec).Send();
                    RefreshAfterCommand();
                    return IwStatus.IW_SUCCESS;
                }

                // Perpendicular and, below, twin lines need exactly two edges, and both must be
                // lines.
                if (command[0] == 'd' && allLines == sz && allLines == 2)
                {
                    new CreateSketchPerpendicularConstraintCmd(SketchExec).Send();
                    RefreshAfterCommand();
                    return IwStatus.IW_SUCCESS;
                }

                // With edges selected, 'h' and 'v' give horizontal or vertical constraints. The
                // same letters with exactly two vertices give dimensions instead, but only if this
                // edge test did not already return.
                if (command[0] == 'h' && allLines == sz)
                {
                    new CreateSketchHorizontalConstraintCmd(SketchExec).Send();
                    RefreshAfterCommand();
                    return IwStatus.IW_SUCCESS;
                }

                if (command[0] == 'v' && allLines == sz)
                {
                    new CreateSketchVerticalConstraintCmd(SketchExec).Send();
                    RefreshAfterCommand();
                    return IwStatus.IW_SUCCESS;
                }

                if (command[0] == 'w' && allLines == sz && allLines == 2)
                {
                    new CreateTwinLinesConstraintCmd(SketchExec).Send();
                    RefreshAfterCommand();
                    return IwStatus.IW_SUCCESS;
                }

                // Tangent needs exactly two line, circle or arc edges that are not both lines. A
                // line and an arc pass (1 != 2), while two lines fail (2 == 2).
                if (command[0] == 't' && allLinesArcsCircles == sz && sz == 2 && allLines != 2)
                {
                    new CreateSketchTangentConstraintCmd(SketchExec).Send();
                    RefreshAfterCommand();
                    return IwStatus.IW_SUCCESS;
                }
            }

            // Vertex shortcuts are reached only when no edge shortcut has returned.
            if (sv != null)
            {
                int sz = sv.Size;

                // The new horizontal dimension starts at the current absolute x gap between the
                // two vertices. Vertices at (1,2) and (4,6) give 3. The vertical case below would
                // give |6 - 2| = 4.
                if (command[0] == 'h' && sz == 2)
                {
                    CreateSketchHorizontalDimensionCmd horizontalCmd = new CreateSketchHorizontalDimensionCmd(SketchExec);
                    horizontalCmd.VertIDs.Clear();
                    horizontalCmd.VertIDs.Add(sv[0].UniqueGUID);
                    horizontalCmd.VertIDs.Add(sv[1].UniqueGUID);
                    horizontalCmd.Distance = new Distance(Math.Abs((sv[1].Point - sv[0].Point).x));
                    horizontalCmd.Send();
                    RefreshAfterCommand();
                    return IwStatus.IW_SUCCESS;
                }

                if (command[0] == 'v' && sz == 2)
                {
                    CreateSketchVerticalDimensionCmd verticalCmd = new CreateSketchVerticalDimensionCmd(SketchExec);
                    verticalCmd.VertIDs.Clear();
                    verticalCmd.VertIDs.Add(sv[0].UniqueGUID);
                    verticalCmd.VertIDs.Add(sv[1].UniqueGUID);
                    verticalCmd.Distance = new Distance(Math.Abs((sv[1].Point - sv[0].Point).y));
                    verticalCmd.Send();
                    RefreshAfterCommand();
                    return IwStatus.IW_SUCCESS;
                }

                // Any non-empty vertex selection sends the same tangent command as the two-edge
                // case.
                if (command[0] == 't' && sz > 0)
                {
                    new CreateSketchTangentConstraintCmd(SketchExec).Send();
                    RefreshAfterCommand();
                    return IwStatus.IW_SUCCESS;
                }
            }
        }

        // Two dimensions are selected. The one whose UniqueId equals FirstObjectSelected is
        // treated as the reference, and the typed text is applied to the other. Render pre-fills
        // KeyboardInput with the reference's IDName, so the default input is an expression naming
        // the first-selected dimension.
        IwTArray<IwSketchDimension> dims = SketchExec.GetDimensionsFromSelection();

        if (dims != null && dims.Size == 2 && SketchExec.CurrentSelection.FirstObjectSelected > 0)
        {
            int selId = SketchExec.CurrentSelection.FirstObjectSelected;
            SketchExec.Sketch.GetDimensionFromID(selId);

            // Starts with the second array entry and swaps to the first when the second is the
            // first-selected one, so otherDim is always the dimension not picked first.
            IwSketchDimension otherDim = dims[1];

            if (otherDim.UniqueId == selId)
            {
                otherDim = dims[0];
            }

            IwParameterStatus result = ConvertStringToDoubleValueForConOrDim(otherDim, keyboardString, out double dimensionValue);

            if (result != IwParameterStatus.Success)
            {
                if (result == IwParameterStatus.CircularDependency)
                {
                    GlobalCore.UICallback.DisplayError("Invalid Circular Dependency - Aborting Dimension Edit Operation");
                    return IwStatus.Error;
                }

                return IwStatus.Error;
            }

            if (dims[1].IsDistanceDimension() && dims[1].ConstraintClass == IwConstraintClass.StandardConstraint)
            {
                new EditSketchDistanceDimensionCmd(SketchExec, otherDim.UniqueGUID)
                {
                    EquationString = keyboardString,
                    Distance = new Distance(dimensionValue)
                }.Send();
            }
            else if (dims[1].IsAngleDimension() && dims[1].ConstraintClass == IwConstraintClass.StandardConstraint)
            {
                new EditSketchAngleDimensionCmd(SketchExec, otherDim.UniqueGUID)
                {
                    EquationString = keyboardString,
                    AngleDegree = new Angle(AngleUnits.Degrees, dimensionValue)
                }.Send();
            }
            else
            {
                GlobalCore.UICallback.DisplayError("Unable to Edit Dimension  - Aborting Dimension Edit Operation");
                return IwStatus.Error;
            }

            RefreshAfterCommand();
            return IwStatus.IW_SUCCESS;
        }

        // The result of SendStringToDimension is ignored, and RefreshAfterCommand runs even when
        // no single dimension is selected. Execution then carries on to the constraint and edge
        // checks.
        IwSketchDimension dim = SketchExec.GetSingleDimensionFromSelection();
        SendStringToDimension(SketchObject, dim, keyboardString);
        RefreshAfterCommand();

        // A selected point-on constraint takes the evaluated number through SetValue. The
        // constraint itself is passed as the owner of the equation variable.
        IwSketchConstraint cons = SketchExec.GetSingleConstraintFromSelection();

        if (cons != null && (cons.ConstraintType == IwConstraintType.PointOn || cons.ConstraintType == IwConstraintType.PointOn))
        {
            IwParameterStatus consResult = ConvertStringToDoubleValueForConOrDim(cons, keyboardString, out double consValue);

            if (consResult != IwParameterStatus.Success)
            {
                if (consResult == IwParameterStatus.CircularDependency)
                {
                    GlobalCore.UICallback.DisplayError("Invalid Circular Dependency - Aborting Constraint Edit Operation");
                    return IwStatus.Error;
                }

                return IwStatus.Error;
            }

            EditSketchPointOnConstraintCmd pointOnCmd = new EditSketchPointOnConstraintCmd(SketchExec, cons.UniqueGUID);
            pointOnCmd.SetValue(consValue);
            pointOnCmd.Send();
            RefreshAfterCommand();
            return IwStatus.IW_SUCCESS;
        }

        // Exactly two selected lines lead to a new dimension. The label position is the average of
        // their midpoints: midpoints (0,0) and (4,2) place it at (2,1).
        IwTArray<IwSketchEdge> selEdges = SketchExec.GetSelectedSketchEdges();

        if (selEdges != null && selEdges.Size == 2)
        {
            IwSketchEdge edge1 = selEdges[0];
            IwSketchEdge edge2 = selEdges[1];

            IwSketchLineEdge line1 = edge1 as IwSketchLineEdge;
            IwSketchLineEdge line2 = edge2 as IwSketchLineEdge;

            if (line1 != null && line2 != null)
            {
                IwVector3d location = (line1.MidPoint() + line2.MidPoint()) / 2;

                double angle = line1.AngleBetween(line2);

                // This uses ConvertStringToDoubleValue, which takes no dimension, because the
                // dimension being created does not exist yet.
                IwParameterStatus valueResult = ConvertStringToDoubleValue(keyboardString, out double value);

                if (valueResult != IwParameterStatus.Success)
                {
                    if (valueResult == IwParameterStatus.CircularDependency)
                    {
                        GlobalCore.UICallback.DisplayError("Invalid Circular Dependency - Aborting Constraint Edit Operation");
                        return IwStatus.Error;
                    }

                    return IwStatus.Error;
                }

                // An angle whose magnitude is under 1e-6 counts as parallel. The lines then get a
                // distance dimension measured from line1 to line2's start vertex. Otherwise an
                // angle dimension is made with the typed value.
                if (Math.Abs(angle) < 1e-6)
                {
                    IwTArray<Guid> edgeIds = new IwTArray<Guid>();
                    edgeIds.Add(edge1.UniqueGUID);

                    IwTArray<Guid> vertexIds = new IwTArray<Guid>();
                    vertexIds.Add(line2.StartVertex.UniqueGUID);

                    new CreateSketchGenericDimensionCmd(SketchExec, edgeIds, vertexIds, location)
                    {
                        Distance = new Distance(value)
                    }.Send();

                    RefreshAfterCommand();
                    return IwStatus.IW_SUCCESS;
                }

                CreateSketchAngleDimensionCmd angleCmd = new CreateSketchAngleDimensionCmd(SketchExec, line1.UniqueGUID, line2.UniqueGUID, value);
                angleCmd.Position = location;
                angleCmd.Send();
                RefreshAfterCommand();
                return IwStatus.IW_SUCCESS;
            }
        }

        // Reached for one or more selected edges. GetAllEqualEdges widens the selection to its
        // equal-constrained group, and the radius path runs only if every edge in that group is a
        // circle or an arc.
        if (selEdges != null && selEdges.Size >= 1)
        {
            IwTArray<IwSketchEdge> equalEdges = SketchExec.Sketch.GetAllEqualEdges(selEdges);

            if (equalEdges != null)
            {
                bool allCirclesOrArcs = true;

                foreach (IwSketchEdge e in equalEdges)
                {
                    if (!e.IsCircleOrArc)
                    {
                        allCirclesOrArcs = false;
                        break;
                    }
                }

                if (allCirclesOrArcs)
                {
                    IwParameterStatus radiusResult = ConvertStringToDoubleValue(keyboardString, out double radiusValue);

                    if (radiusResult != IwParameterStatus.Success)
                    {
                        if (radiusResult == IwParameterStatus.CircularDependency)
                        {
                            GlobalCore.UICallback.DisplayError("Invalid Circular Dependency - Aborting Constraint Edit Operation");
                            return IwStatus.Error;
                        }

                        return IwStatus.Error;
                    }

                    // Gathers both radial and diameter dimensions from the group. Every one after
                    // the first is disposed, so at most one dimension remains to be edited.
                    IwTArray<IwSketchDimension> radiusDims = new IwTArray<IwSketchDimension>();

                    foreach (IwSketchEdge e in equalEdges)
                    {
                        foreach (IwSketchDimension d in e.Dimensions)
                        {
                            if (d.ConstraintType == IwConstraintType.RadialDimension)
                            {
                                radiusDims.Add(d);
                            }

                            if (d.ConstraintType == IwConstraintType.DiameterDimension)
                            {
                                radiusDims.Add(d);
                            }
                        }
                    }

                    for (int i = 1; i < radiusDims.Size; i++)
                    {
                        radiusDims[i].Dispose();
                    }

                    IwSketchEdge firstEdge = equalEdges[0];

                    // With several edges selected, the equal command is built first. The selection
                    // is then replaced by the whole equal group before the command is sent, so the
                    // send sees the group as the current selection.
                    if (selEdges.Size > 1)
                    {
                        CreateSketchEqualConstraintCmd equalCmd = new CreateSketchEqualConstraintCmd(SketchExec);
                        SketchExec.ClearSelection();

                        foreach (IwSketchEdge e in equalEdges)
                        {
                            SketchExec.SelectSubObject(e, SelectAction.AddToSelectionList);
                        }

                        equalCmd.Send();
                    }

                    // The surviving dimension is made a standard, driving constraint and given the
                    // typed expression and its value.
                    if (radiusDims.Size > 0)
                    {
                        IwSketchDimension keptDim = radiusDims.FirstElement;
                        EditSketchDistanceDimensionCmd editCmd = new EditSketchDistanceDimensionCmd(SketchExec, keptDim.UniqueGUID);
                        keptDim.ConstraintClass = IwConstraintClass.StandardConstraint;
                        editCmd.EquationString = keyboardString;
                        editCmd.Distance = new Distance(radiusValue);
                        editCmd.Send();
                    }
                    else
                    {
                        // With no radius dimension present, one is created. A point at normalized
                        // parameter 0.125 along the first edge, with the first vertex as centre,
                        // sets the direction of the label. A full circle always uses the diagonal
                        // (1,1,0), unitized.
                        IwVector3d curvePoint = default;
                        firstEdge.Curve.EvaluatePointNormalized(0.125, out curvePoint);

                        IwVector3d center = IwVector3d.Zero;

                        if (firstEdge.IsCircleOrArc)
                        {
                            center = firstEdge.Vertices[0].Point;
                        }
                        else
                        {
                            center = firstEdge.Vertices[1].Point;
                        }

                        IwVector3d direction = curvePoint - center;

                        if (firstEdge.IsCircle)
                        {
                            direction = new IwVector3d(1, 1, 0);
                        }

                        direction.Unitize();

                        IwAxis2Placement sketchPlane = SketchExec.Sketch.SketchPlane;
                        sketchPlane.TransformPoint(curvePoint);

                        // The label sits 1.25 times the radius from the centre. A radius of 8
                        // gives an offset of 10, so the position is centre + 10 * direction.
                        double offset = radiusValue + radiusValue / 4.0;
                        IwVector3d position = center + offset * direction;

                        IwTArray<Guid> edgeIds = new IwTArray<Guid>();
                        edgeIds.Add(firstEdge.UniqueGUID);

                        CreateSketchGenericDimensionCmd dimCmd = new CreateSketchGenericDimensionCmd(SketchExec, edgeIds, new IwTArray<Guid>(), position);
                        dimCmd.Send();
                        dimCmd.Distance = new Distance(radiusValue);

                        // After the send, any reference-class dimension left in the command's
                        // embedded selection is disposed, so only driving dimensions remain.
                        if (dimCmd.EmbeddedSelectionCommand != null)
                        {
                            foreach (IwSketchDimension d in (dimCmd.EmbeddedSelectionCommand.Selection as SketchDimensionSelection).GetSelectedDimensions())
                            {
                                if (d.ConstraintClass == IwConstraintClass.ReferenceConstraint)
                                {
                                    d.Dispose();
                                }
                            }
                        }
                    }

                    RefreshAfterCommand();
                }
            }
        }

        return IwStatus.IW_SUCCESS;
    }

    /// <summary>
    /// Draws two lines next to the last mouse position: the description 45 units up and "New = "
    /// plus the typed text 25 units up. While anything is typed, the font grows from 14 to 18 and
    /// the colour becomes opaque black, so active input stands out.
    /// </summary>
    public void DrawKeyboardNearCursor(string originalValue, string valueName)
    {
        int fontsize = 14;
        IwColor fontColor = Global.PlatformSettings.TextColor;

        if (KeyboardInput != null && KeyboardInput.Length > 0)
        {
            fontsize = 18;

            fontColor.A = 255;
            fontColor.R = 0;
            fontColor.G = 0;
            fontColor.B = 0;
        }

        DrawTextNearCursor(originalValue + valueName, LastMouseX, LastMouseY, 20, 45, fontsize, fontColor);
        DrawTextNearCursor("New = " + KeyboardInput, LastMouseX, LastMouseY, 20, 25, fontsize, fontColor);
    }

    /// <summary>
    /// Draws the base overlay, then the red control polygons of selected edges and of edges around
    /// selected vertices, then one preview label. A typed letter that matches a shortcut shows the
    /// shortcut's name. Otherwise the label describes selected dimensions, a point-on constraint, a
    /// line pair, or circles and arcs.
    /// </summary>
    public override void Render(Viewport viewport)
    {
        base.Render(viewport);

        IwTArray<IwSketchEdge> selEdges = SketchExec.GetSelectedSketchEdges();

        if (selEdges != null)
        {
            foreach (IwSketchEdge e in selEdges)
            {
                if (e.HasControlEdgesToDraw())
                {
                    IwTArray<IwVector3d> pts = new IwTArray<IwVector3d>();
                    foreach (IwSketchVertex v in e.Vertices)
                    {
                        pts.Add(v.Point);
                    }

                    IwAxis2Placement sketchPlane = SketchExec.Sketch.SketchPlane;
                    // Vertex points are in sketch coordinates. Mapping them through the sketch
                    // plane places the temporary polyline in world space.
                    for (int i = 0; i < pts.Size; ++i)
                    {
                        pts[i] = sketchPlane.TransformPoint(pts[i]);
                    }

                    Viewport.AddTemporaryGeometry(pts, 2.0, System.Drawing.Color.Red, false);
                }

                if (e is IwSketchBezierEdge)
                {
                    foreach (IwSketchVertex v in e.Vertices)
                    {
                        foreach (IwSketchEdge ve in v.Edges)
                        {
                            if (ve.EdgeType == IwSketchEdgeType.ControlNurbs)
                            {
                                IwTArray<IwSketchVertex> ev = ve.Vertices;

                                // Index 0 is the hub of each ControlNurbs edge. A red line goes
                                // from it to each visible vertex after it.
                                for (int i = 1; i < ev.Size; ++i)
                                {
                                    if (ev[i].IsVisible)
                                    {
                                        Viewport.AddLineTemporary(ev[0].Point, ev[i].Point, 2, System.Drawing.Color.Red);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        IwTArray<IwSketchVertex> selVerts = SketchExec.GetSelectedSketchVertices();
        if (selVerts != null)
        {
            // A HashSet keeps an edge from being drawn twice when two selected vertices share it.
            HashSet<IwSketchEdge> edgesToDrawHighlit = new HashSet<IwSketchEdge>();
            foreach (IwSketchVertex v in selVerts)
            {
                foreach (IwSketchEdge ve in v.Edges)
                {
                    if (ve.HasControlEdgesToDraw())
                    {
                        edgesToDrawHighlit.Add(ve);
                    }
                    else if (ve is IwSketchBezierEdge || ve is IwSketchPointEdge)
                    {
                        // This loop walks the selected vertex's own edges to find ControlNurbs
                        // edges, not the edges of the Bezier or point edge ve.
                        foreach (IwSketchEdge ev in v.Edges)
                        {
                            if (ev.EdgeType == IwSketchEdgeType.ControlNurbs)
                            {
                                IwTArray<IwSketchVertex> evv = ev.Vertices;

                                for (int i = 1; i < evv.Size; ++i)
                                {
                                    if (evv[i].IsVisible)
                                    {
                                        Viewport.AddLineTemporary(evv[0].Point, evv[i].Point, 2, System.Drawing.Color.Red);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            foreach (IwSketchEdge e in edgesToDrawHighlit)
            {
                IwTArray<IwVector3d> pts = new IwTArray<IwVector3d>();
                foreach (IwSketchVertex v in e.Vertices)
                {
                    pts.Add(v.Point);
                }

                IwAxis2Placement sketchPlane = SketchExec.Sketch.SketchPlane;
                for (int i = 0; i < pts.Size; ++i)
                {
                    pts[i] = sketchPlane.TransformPoint(pts[i]);
                }

                Viewport.AddTemporaryGeometry(pts, 2.0, System.Drawing.Color.Red, false);
            }
        }

        // Set whenever a shortcut label is drawn, so dimension and measurement labels are skipped.
        // Several shortcut labels can draw at once, for example 'h' with all-line edges plus two
        // selected vertices.
        bool didConstrained = false;

        if (KeyboardInput != null && KeyboardInput.Length == 1 && IsAlphabeticString(KeyboardInput))
        {
            string command = KeyboardInput.ToLower();

            IwTArray<IwSketchEdge> se = SketchExec.GetSelectedSketchEdges();
            IwTArray<IwSketchVertex> sv = SketchExec.GetSelectedSketchVertices();

            if (se != null)
            {
                int allLines = 0;
                int sz = se.Size;
                int allLinesArcsCircles = 0;
                foreach (IwSketchEdge e in se)
                {
                    if (e.IsLineOrCircleOrArc)
                    {
                        ++allLinesArcsCircles;
                    }

                    if (e.IsLine)
                    {
                        ++allLines;
                    }
                }

                // Each condition mirrors the matching branch in SendKeyboardString, so the label
                // previews the command a key press would send.
                if (command[0] == 'p' && allLines == sz)
                {
                    DrawKeyboardNearCursor("Parallel", "");
                    didConstrained = true;
                }

                if (command[0] == 'e')
                {
                    DrawKeyboardNearCursor("Equal", "");
                    didConstrained = true;
                }

                if (command[0] == 'd' && allLines == sz && allLines == 2)
                {
                    DrawKeyboardNearCursor("Perpendicular", "");
                    didConstrained = true;
                }

                if (command[0] == 'h' && allLines == sz)
                {
                    DrawKeyboardNearCursor("Horizontal Constraint", "");
                    didConstrained = true;
                }

                if (command[0] == 'v' && allLines == sz)
                {
                    DrawKeyboardNearCursor("Vertical Constraint", "");
                    didConstrained = true;
                }

                if (command[0] == 'w' && allLines == sz && allLines == 2)
                {
                    DrawKeyboardNearCursor("Twin LinePrimitives", "");
                    didConstrained = true;
                }

                if (command[0] == 'c')
                {
                    DrawKeyboardNearCursor("Co-linear", "");
                    didConstrained = true;
                }

                if (command[0] == 't' && allLinesArcsCircles == sz && sz == 2 && allLines != 2)
                {
                    DrawKeyboardNearCursor("Tangent Curves", "");
                    didConstrained = true;
                }
            }

            if (sv != null)
            {
                int sz = sv.Size;

                if (command[0] == 'h' && sz == 2)
                {
                    DrawKeyboardNearCursor("Horizontal Dimension", "");
                    didConstrained = true;
                }

                if (command[0] == 'v' && sz == 2)
                {
                    DrawKeyboardNearCursor("Vertical Dimension", "");
                    didConstrained = true;
                }

                if (command[0] == 't' && sz > 0)
                {
                    DrawKeyboardNearCursor("Tangent Vertices", "");
                    didConstrained = true;
                }
            }
        }

        if (didConstrained == false)
        {
            IwTArray<IwSketchDimension> dims = SketchExec.GetDimensionsFromSelection();

            // When the first-selected dimension is in the second slot, the array is reversed. fDim
            // is then always the first-selected dimension and sDim is the one the typed text will
            // drive.
            if (dims != null && dims.Size == 2 && SketchExec.CurrentSelection.FirstObjectSelected > 0)
            {
                int selId = SketchExec.CurrentSelection.FirstObjectSelected;

                if (selId <= 0)
                {
                    return;
                }

                if (dims[1].UniqueId == selId)
                {
                    dims.ReverseArray();
                }

                IwSketchDimension fDim = dims[0];
                IwSketchDimension sDim = dims[1];

                string sDimType = null;
                string sDimIDName = null;
                double sDimValue = 0;
                sDim.GetDisplayNameAndType(out sDimType, out sDimIDName, out sDimValue);

                string s2 = null;

                // Concatenating a null equation still produces text, so the null check afterwards
                // replaces it with an empty suffix.
                s2 = " F(x)= " + sDim.Equation;

                if (sDim.Equation == null)
                {
                    s2 = "";
                }

                // Pre-fills the input with the reference dimension's name when the input is
                // shorter than that name. With IDName "D1", empty input becomes "D1", while "D1*2"
                // is kept. WasTwoDimSelected records the pre-fill so it can be cleared once two
                // dimensions are no longer selected.
                if (KeyboardInput == null || KeyboardInput.Length < fDim.IDName.Length)
                {
                    KeyboardInput = fDim.IDName;
                }

                DrawKeyboardNearCursor("\"" + sDim.IDName + "\" " + sDimType + "= " + sDimValue.ToString(), s2);

                WasTwoDimSelected = true;
                return;
            }
            else
            {
                // Clears the pre-filled text exactly once when the selection leaves the
                // two-dimension state. Text typed in other states is left alone.
                if (WasTwoDimSelected)
                {
                    WasTwoDimSelected = false;
                    KeyboardInput = "";
                }
            }

            // A single dimension shows its quoted IDName, its type, its current value and, if it
            // has an equation, " F(x)= " followed by that equation.
            IwSketchDimension d = SketchExec.GetSingleDimensionFromSelection();
            if (d != null)
            {
                string sDimType = null;
                string sDimIDName = null;
                double sDimValue = 0;
                d.GetDisplayNameAndType(out sDimType, out sDimIDName, out sDimValue);

                string s2 = null;

                s2 = " F(x)= " + d.Equation;

                if (d.Equation == null)
                {
                    s2 = "";
                }

                DrawKeyboardNearCursor("\"" + d.IDName + "\" " + sDimType + "= " + sDimValue.ToString(), s2);
                return;
            }

            IwSketchConstraint cons = SketchExec.GetSingleConstraintFromSelection();

            if (cons != null && cons.ConstraintType == IwConstraintType.PointOn)
            {
                string sDimType = null;
                string sDimIDName = null;
                double sDimValue = 0;
                cons.GetDisplayNameAndType(out sDimType, out sDimIDName, out sDimValue);

                DrawKeyboardNearCursor(sDimType + " " + sDimValue.ToString(), sDimIDName + " :");
            }

            // Uses the same 1e-6 parallel test as SendKeyboardString. Parallel lines show the
            // distance from line2's start point to its closest point on line1, and other pairs
            // show AngleBetween's value.
            if (selEdges != null && selEdges.Size == 2)
            {
                IwSketchEdge edge1 = selEdges[0];
                IwSketchEdge edge2 = selEdges[1];

                IwSketchLineEdge line1 = edge1 as IwSketchLineEdge;
                IwSketchLineEdge line2 = edge2 as IwSketchLineEdge;

                if (line1 != null && line2 != null)
                {
                    double angle = line1.AngleBetween(line2);

                    if (Math.Abs(angle) < 1e-6)
                    {
                        IwVector3d other = default;
                        line1.ClosestPoint(line2.StartPoint, out other, false);

                        double dist = other.DistanceBetween(line2.StartPoint);

                        DrawKeyboardNearCursor("Dist= " +  dist.ToString(), "");
                    }
                    else
                    {
                        DrawKeyboardNearCursor("Angle = " + angle.ToString(), "");
                    }
                }
            }

            if (selEdges != null)
            {
                bool allCircles = true;
                bool allArcs = true;
                foreach (IwSketchEdge e in selEdges)
                {
                    if (e.IsArc == false)
                    {
                        allArcs = false;
                    }

                    if (e.IsCircle == false)
                    {
                        allCircles = false;
                    }
                }

                if (allCircles)
                {
                    // min starts very large and max at zero, so the first edge's diameter sets
                    // both. After SnapAndTruncate, equal values show once and different values
                    // show as a range: radii 5 and 7 give "10 - 14" when snapping leaves them
                    // unchanged.
                    double min = 1.7976931348623158e+307;
                    double max = 0;
                    for (int i = 0; i < selEdges.Size; i++)
                    {
                        double diam = selEdges[i].Radius * 2.0;

                        min = Math.Min(min, diam);
                        max = Math.Max(max, diam);
                    }

                    min = IwMath.SnapAndTruncate(min);
                    max = IwMath.SnapAndTruncate(max);

                    string n = "";

                    if (min == max)
                    {
                        n = min.ToString();
                    }
                    else
                    {
                        n = min.ToString() + " - " + max.ToString();
                    }

                    DrawKeyboardNearCursor("Circle Diameter = " + n, "");
                }

                // Arcs follow the same min/max scheme, but show the radius itself rather than
                // doubling it.
                if (allArcs)
                {
                    double min = 1.7976931348623158e+307;
                    double max = 0;
                    for (int i = 0; i < selEdges.Size; i++)
                    {
                        double diam = selEdges[i].Radius;

                        min = Math.Min(min, diam);
                        max = Math.Max(max, diam);
                    }

                    min = IwMath.SnapAndTruncate(min);
                    max = IwMath.SnapAndTruncate(max);

                    string n = "";

                    if (min == max)
                    {
                        n = min.ToString();
                    }
                    else
                    {
                        n = min.ToString() + " - " + max.ToString();
                    }

                    DrawKeyboardNearCursor("Arc Radius = " + n, "");

                }
            }
        }

    }

    /// <summary>
    /// Releasing the button during a quick move ends the transform, clears hover and selection, and
    /// hides the transform and soft-selection gizmos. Otherwise the base handles the release. The
    /// pressed target is cleared on every release.
    /// </summary>
    public override void MouseUp(object sender, IwMouseData mData)
    {
        quickMoveTargetAtMouseDown = null;

        if (InQuickMoveMode)
        {
            EndTransform();
            InQuickMoveMode = false;
            GeomObject.ClearSubObjectsUnderCursor(false, true);

            ClearSelection();
            if (XFormSketchGizmo != null)
            {
                XFormSketchGizmo.IsNodeVisible = false;
            }

            if (SoftSelectionEnabled)
            {
                RingExpandSoftSelGizmo.IsNodeVisible = false;
            }
        }
        else
        {
            base.MouseUp(sender, mData);
        }
    }

    /// <summary>
    /// The target is cleared before the base press handling. AddMoreSubObjectsUnderCursor sets it
    /// again when it is called with mouseDown true.
    /// </summary>
    public override void MouseDown(object sender, IwMouseData mData)
    {
        quickMoveTargetAtMouseDown = null;
        base.MouseDown(sender, mData);
    }

    /// <summary>
    /// The sub-object under the cursor at press time. A quick move starts only while the drag is
    /// still over exactly this one object.
    /// </summary>
    IIdentifiable quickMoveTargetAtMouseDown = null;

    /// <summary>
    /// Set while a vertex-alignment snap is positioning a vertex, so SnapGizmoPlacementToSelection
    /// leaves the gizmo where it is. It is reset at the start of each vertex snap pass and in
    /// EndTransform.
    /// </summary>
    bool SnappingGizmoToSelectionOff = false;


    /// <summary>
    /// With the left button held, moving more than 10 pixels from the press point, outside dynamic
    /// mode, starts a quick move on the pressed object. A press at (100,100) followed by a move to
    /// (108,106) is exactly 10 away and does not start. A move to (111,100) does.
    /// </summary>
    public override void MouseMoveXY(int x, int y, bool leftButtonPressed)
    {
        if (leftButtonPressed)
        {
            IwVector2d nextPointFromMouse = new IwVector2d(x, y);

            if (nextPointFromMouse.DistanceBetween(this.MouseDownPt) > 10 && SketchObject.InDynamicMode == false)
            {
                if (InQuickMoveMode == false && quickMoveTargetAtMouseDown != null && SketchObject.SubObjectsUnderCursor.Size == 1 && SketchObject.SubObjectsUnderCursor[0] == quickMoveTargetAtMouseDown)
                {
                    // A dimension is only selected; no transform begins. Its quick move is the
                    // offset dragging in the next block.
                    if (quickMoveTargetAtMouseDown is IwSketchDimension dim)
                    {
                        SketchObject.ClearSubObjectsUnderCursor(false, true);

                        SketchObject.SketchExec.SelectSubObject(dim, SelectAction.ClearSelectionListFirst);
                        InQuickMoveMode = true;
                    }

                    // Vertices and edges begin a transform and become the sole selection. Later
                    // dragging then goes through UpdateTransform.
                    if (quickMoveTargetAtMouseDown is IwSketchVertex v)
                    {
                        BeginTransform(ValidationTypes.None);
                        SketchObject.ClearSubObjectsUnderCursor(false, true);
                        SketchObject.SketchExec.SelectSubObject(v, SelectAction.ClearSelectionListFirst);
                        InQuickMoveMode = true;
                    }

                    if (quickMoveTargetAtMouseDown is IwSketchEdge e)
                    {
                        BeginTransform(ValidationTypes.None);
                        SketchObject.ClearSubObjectsUnderCursor(false, true);
                        SketchObject.SketchExec.SelectSubObject(e, SelectAction.ClearSelectionListFirst);
                        InQuickMoveMode = true;
                    }
                }

                // A dimension in quick move follows the mouse. A ray through the pixel is
                // intersected with the sketch plane and dropped into plane coordinates to update
                // the offset. No intersection, or a parallel ray, returns before
                // LastMouseDragPoint and the base handler are updated.
                IwSketchDimension selDim = InQuickMoveMode ? quickMoveTargetAtMouseDown as IwSketchDimension : null;

                if (selDim != null)
                {
                    Global.ActiveViewport.CreateWorldSpaceRay64(x, y, out IwVector3d rayStart, out IwVector3d rayDir);
                    IwAxis2Placement plc = SketchObject.Sketch.SketchPlane;
                    
                    if (IwGeometryUtilities.LinePlaneIntersect(rayStart, rayDir, plc.Origin, plc.ZAxis, out double distOnDir, out bool parallel) == false)
                    {
                        return;
                    }

                    if (parallel)
                    {
                        return;
                    }

                    IwVector3d planeIntersect = rayStart + distOnDir * rayDir;
                    IwVector2d localMouse = IwGeometryUtilities.PlaneDropPoint(plc, planeIntersect);

                    selDim.UpdateOffsetVector(localMouse);

                    SketchObject.Validate(ValidationTypes.None);
                    SketchObject.Invalidate(ValidationTypes.Geometry);
                }
            }

            // In dynamic mode, a single selected vertex or edge moves by the difference between
            // the current and previous drag points on the sketch plane. That difference is sent as
            // a translation-only placement with an identity scaling origin.
            if (SketchObject.InDynamicMode)
            {
                if (InQuickMoveMode)
                {
                    IwSketchVertex v = SketchObject.SketchExec.GetSingleVertexFromSelection();

                    if (v != null)
                    {
                        if (!CanGet3DPointOnSketchPlaneOfPixel(x, y, out IwVector3d currentPointInSketch))
                        {
                            return;
                        }

                        if (!CanGet3DPointOnSketchPlaneOfPixel((int)LastMouseDragPoint.x, (int)LastMouseDragPoint.y, out IwVector3d lastPointInSketchSpace))
                        {
                            return;
                        }

                        IwVector3d t = currentPointInSketch - lastPointInSketchSpace;
                        IwAxis2Placement pl = new IwAxis2Placement(t);

                        IwAxis2Placement a2p3 = IwAxis2Placement.Identity;

                        UpdateCurrentTransform(pl, a2p3);
                    }

                    IwSketchEdge e = SketchObject.SketchExec.GetSingleEdgeFromSelection();

                    if (e != null)
                    {
                        if (!CanGet3DPointOnSketchPlaneOfPixel(x, y, out IwVector3d currentPointInSketch))
                        {
                            return;
                        }

                        if (!CanGet3DPointOnSketchPlaneOfPixel((int)LastMouseDragPoint.x, (int)LastMouseDragPoint.y, out IwVector3d lastPointInSketchSpace))
                        {
                            return;
                        }

                        IwVector3d t = currentPointInSketch - lastPointInSketchSpace;
                        IwAxis2Placement pl = new IwAxis2Placement(t);

                        IwAxis2Placement a2p3 = IwAxis2Placement.Identity;

                        UpdateCurrentTransform(pl, a2p3);
                    }
                }
            }

            // Stored at the end, so each move's delta is measured from the previous move rather
            // than from the press.
            LastMouseDragPoint = nextPointFromMouse;
        }

        // Base move handling is suppressed while a quick move is active.
        if (InQuickMoveMode == false)
        {
            base.MouseMoveXY(x, y, leftButtonPressed);
        }
    }

    /// <summary>
    /// Casts a ray through the pixel and intersects it with the plane through the sketch origin,
    /// normal to its Z axis. The result is in world space. It returns false, leaving a zero point,
    /// when there is no intersection or the ray is parallel to the plane.
    /// </summary>
    public bool CanGet3DPointOnSketchPlaneOfPixel(int x, int y, out IwVector3d pointOnSketchPlane)
    {
        pointOnSketchPlane = IwVector3d.Zero;

        Global.ActiveViewport.CreateWorldSpaceRay64(x, y, out IwVector3d rayStart, out IwVector3d dir);

        IwAxis2Placement plq = SketchObject.Sketch.SketchPlane;
        if (IwGeometryUtilities.LinePlaneIntersect(rayStart, dir, plq.Origin, plq.ZAxis, out double t, out bool parallel) == false)
        {
            return false;
        }

        if (parallel)
        {
            return false;
        }

        pointOnSketchPlane = rayStart + t * dir;
        return true;
    }

    /// <summary>
    /// Static, so it is shared by every instance. It marks that Render pre-filled KeyboardInput
    /// with a dimension name.
    /// </summary>
    static bool WasTwoDimSelected = false;

    /// <summary>
    /// Double-clicking with exactly one sub-object selected opens that sub-object's editor.
    /// Otherwise the base handles it.
    /// </summary>
    public override void MouseDoubleClick(object sender, IwMouseData mData)
    {
        IwSketchSubObject seleObj = SketchObject.SketchExec.GetSingleSubObjectFromSelection();
        if (seleObj != null)
        {
            GlobalCore.UICallback.EditSubObject(seleObj);
        }
        else
        {
            base.MouseDoubleClick(sender, mData);
        }
    }

    /// <summary>
    /// Depth-first collection of every edge reachable through shared start or end vertices.
    /// InvisibleReferenced neighbours are skipped, though the starting edge is always added. The
    /// Contains check stops cycles, so a closed rectangle adds each of its four edges once.
    /// Recursion depth grows with the length of the chain.
    /// </summary>
    public void GetConnectedSketchEdges(IwSketchEdge edge, HashSet<IwSketchEdge> edges)
    {
        if (edges.Contains(edge))
        {
            return;
        }

        edges.Add(edge);
        IwSketchVertex startVert = edge.StartVertex;
        IwSketchVertex endVert = edge.EndVertex;

        if (startVert != null)
        {
            IwTArray<IwSketchEdge> startVertEdges = startVert.Edges;

            if (startVertEdges != null)
            {
                foreach (IwSketchEdge e in startVertEdges)
                {
                    if (e != edge && e.Classification != IwSketchEdgeClassification.InvisibleReferenced)
                    {
                        GetConnectedSketchEdges(e, edges);
                    }
                }
            }
        }

        // An edge whose end vertex is its start vertex, such as a closed loop, has that vertex's
        // edges scanned only once.
        if (endVert != startVert && endVert != null)
        {
            IwTArray<IwSketchEdge> endVertEdges = endVert.Edges;

            if (endVertEdges != null)
            {
                foreach (IwSketchEdge e in endVertEdges)
                {
                    if (e != edge && e.Classification != IwSketchEdgeClassification.InvisibleReferenced)
                    {
                        GetConnectedSketchEdges(e, edges);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Remembers the object under the cursor at press time. With the edge filter and loop or ring
    /// choice, the hovered set becomes every connected edge. A section polyline edge instead
    /// becomes its connected chain, line or arc, chosen by ActiveFilterOptions, with each edge's
    /// Radial added beside it.
    /// </summary>
    public override void AddMoreSubObjectsUnderCursor(IIdentifiable idObj, SelectionHit hit, TopologyType selectionFilter, bool chooseLoopOrRing, bool facesWereSelected, bool mouseDown, double adjustmentFactor)
    {
        if (mouseDown)
        {
            quickMoveTargetAtMouseDown = idObj;
        }

        if (ActiveSelectionFilter == TopologyType.Edge)
        {
            if (chooseLoopOrRing)
            {
                if (idObj is IwSketchEdge se)
                {
                    HashSet<IwSketchEdge> edges = new HashSet<IwSketchEdge>();
                    GetConnectedSketchEdges(se, edges);

                    IwTArray<IIdentifiable> ei = new IwTArray<IIdentifiable>();
                    foreach (IwSketchEdge e in edges)
                    {
                        ei.Add(e);
                    }

                    SketchObject.SetSubObjectsUnderCursor(ei);
                }
            }
        }

        if (ActiveSelectionFilter == TopologyType.Object || ActiveSelectionFilter == TopologyType.Edge)
        {
            if (idObj is IwPolyEdge)
            {
                IwExtent3d ext = SketchObject.Sketch.BoundingBox;
                IwVector3d diag = ext.DiagonalVector;
                double diagLength = diag.Length();

                ext = SketchObject.Sketch.SectionPoly.CalculateBoundingBox();
                diag = ext.DiagonalVector;

                double len2 = diag.Length();
                // The tolerance is the larger of the sketch and section diagonals, divided by 300
                // and scaled by the sensitivity percentage. A 600 diagonal at sensitivity 50 gives
                // 600 / 300 * 50 / 100 = 1.
                double sectionTolerance = Math.Max(diagLength, len2) / 300.0 * Global.PlatformSettings.SketchSectionCurveSensitivity / 100.0;

                IwPolyEdge idObjEdge = idObj as IwPolyEdge;

                if (idObjEdge == null)
                {
                    return;
                }

                if (ActiveFilterOptions == SubObjectOptions.SelectPlane)
                {
                    IwTArray<IwPolyEdge> langent = SketchObject.Sketch.FindSectionConnectedEdges(idObjEdge);
                    IwTArray<IIdentifiable> d = new IwTArray<IIdentifiable>();

                    foreach (IwPolyEdge p in langent)
                    {
                        d.Add(p);
                        d.Add(p.Radial);
                    }

                    SketchObject.SetSubObjectsUnderCursor(d);
                }

                if (ActiveFilterOptions == SubObjectOptions.SelectLine)
                {
                    IwTArray<IwPolyEdge> line = SketchObject.Sketch.FindSectionLineOfEdge(idObjEdge, sectionTolerance, null, out double _);
                    IwTArray<IIdentifiable> d = new IwTArray<IIdentifiable>();

                    foreach (IwPolyEdge p in line)
                    {
                        d.Add(p);
                        d.Add(p.Radial);
                    }

                    SketchObject.SetSubObjectsUnderCursor(d);
                }
                if (ActiveFilterOptions == SubObjectOptions.SelectCircularArc)
                {
                    IwTArray<IwPolyEdge> arc = SketchObject.Sketch.FindSectionArcOfEdge(idObjEdge, sectionTolerance, null, out double radius);
                    IwTArray<IIdentifiable> d = new IwTArray<IIdentifiable>();

                    foreach (IwPolyEdge p in arc)
                    {
                        d.Add(p);
                        d.Add(p.Radial);
                    }

                    SketchObject.SetSubObjectsUnderCursor(d);
                }

                if (ActiveFilterOptions == SubObjectOptions.None)
                {
                    double l1 ;
                    IwTArray<IwPolyEdge> line = SketchObject.Sketch.FindSectionLineOfEdge(idObjEdge, sectionTolerance, null, out l1);

                    double l2;
                    IwTArray<IwPolyEdge> arc = SketchObject.Sketch.FindSectionArcOfEdge(idObjEdge, sectionTolerance, null, out l2);

                    bool arcWasFurthest = false;
                    
                    if (arc.Size > line.Size*2)
                    {
                        arcWasFurthest = true;
                    }
                    else if (line.Size > 2 * arc.Size)
                    {
                        arcWasFurthest = false;
                    }
                    else
                    {
                        arcWasFurthest = l2 < l1;
                    }

                    if (arcWasFurthest)
                    {
                        IwTArray<IIdentifiable> d = new IwTArray<IIdentifiable>();

                        foreach (IwPolyEdge p in arc)
                        {
                            d.Add(p);
                            d.Add(p.Radial);
                        }

                        SketchObject.SetSubObjectsUnderCursor(d);
                    }
                    else
                    {
                        IwTArray<IIdentifiable> d = new IwTArray<IIdentifiable>();

                        foreach (IwPolyEdge p in line)
                        {
                            d.Add(p);
                            d.Add(p.Radial);
                        }

                        SketchObject.SetSubObjectsUnderCursor(d);
                    }
                }
            }
        }

    }

    /// <summary>
    /// While editing, the sketch is drawn with transparency off and a value of 25. After the base
    /// starts the mode, the selection filter is forced to whole objects.
    /// </summary>
    public override void BeginMode(CommandWithParameters workingCommand)
    {
        quickMoveTargetAtMouseDown = null;
        SketchObject.UseTransparency = false;
        SketchObject.Transparency = 25;
        base.BeginMode(workingCommand);
        ActiveSelectionFilter = TopologyType.Object;
        GlobalCore.UICallback.UpdateSubObjectSelectionWindowStatus();
    }

    /// <summary>
    /// Restores transparency on with a value of 75 and invalidates the graphics cache so the sketch
    /// redraws with that look.
    /// </summary>
    public override void EndMode(bool cancelCommand = false)
    {
        quickMoveTargetAtMouseDown = null;
        SketchObject.UseTransparency = true;
        SketchObject.Transparency = 75;
        SketchObject.Invalidate(ValidationTypes.BrepGraphicsCache);
        base.EndMode(false);
    }

    public override void UpdateCurrentTransform(IwAxis2Placement deltaTransform, IwAxis2Placement scalingOrigin)
    {
        base.UpdateCurrentTransform(deltaTransform, scalingOrigin);
    }

    /// <summary>
    /// Set by UpdateTransform and consumed by EndTransform, which invalidates the sketch only when
    /// a transform actually ran.
    /// </summary>
    private bool CalledUpdateTransform { get; set; }

    /// <summary>
    /// The first call, with no SentTransformCommand, builds, fills and sends a
    /// TransformSelectedSketchCmd. Later calls compose each delta into that same command's stored
    /// transform. After each evaluation, redundant constraints trigger a restore from the dynamic
    /// undo stream and end the transform. The event at the end fires on every call.
    /// </summary>
    public override void UpdateTransform(IwAxis2Placement deltaTransform, IwAxis2Placement totalOfDeltaTransforms, IwAxis2Placement instanceOrMirrorTransform)
    {
        CalledUpdateTransform = true;

        if (SentTransformCommand == null)
        {
            // Moving only lamina edges while adding geometry switches to copying.
            if (OnlyLaminaEdgesSelected() == true && AddGeometryOption == true)
            {
                CopyGeometryOption = true;
            }

            // Adding geometry with a vertex selection sends no command at all, and
            // SentTransformCommand stays null.
            if (!AddGeometryOption || CurrentSelectionType != TopologyType.Vertex)
            {
                // Generate base command
                deltaDuringSingleVertexMove = deltaTransform.Origin;
                var sketchXfCommand = new TransformSelectedSketchCmd(Executive);
                var firstUpdateMoveAndScale = new IwAxis2Placement(deltaTransform);
                // For a scaling delta, the first command uses the running total and also carries
                // the delta's scale.
                if (deltaTransform.IsScaling)
                {
                    firstUpdateMoveAndScale = totalOfDeltaTransforms;
                }

                SentTransformCommand = sketchXfCommand;

                SentTransformCommand.NodeTransformWithScale = GeomObject.NodePlacement;
                SentTransformCommand.InstanceOrMirrorTransform = GeomObject.AbsExecutive.CurrentSelection.FirstObjectTransform;
                SentTransformCommand.Transform = firstUpdateMoveAndScale;
                if (deltaTransform.IsScaling)
                {
                    SentTransformCommand.Scale = deltaTransform.Scale;
                }

                SentTransformCommand.ConstrainedMove = m_constrainedMove;
                SentTransformCommand.ScaleByGroups = m_scaleByGroups;
                SentTransformCommand.SoftSelectionEnabled = GeomObject.AbsExecutive.SoftSelectionEnabled;
                SentTransformCommand.SoftSelectionRings = GeomObject.AbsExecutive.SoftSelectionRings;

                sketchXfCommand.Send();

                // Invalidating and evaluating re-solves the sketch, which is what sets
                // ConstraintsRedundant for the check below.
                SketchObject.Invalidate(ValidationTypes.None); // Invalidate all for sketch commands
                SketchObject.SketchExec.Invalidate(ValidationTypes.Incremental);
                SketchObject.Evaluate();

                if (SketchObject.Sketch.ConstraintsRedundant == true)
                {
                    GlobalCore.UICallback.DisplayMessage(/* title*/"Restore from Previous", "Dynamic Edit Failed - Restoring to Original");

                    sketchXfCommand.RestoreFromDynamicUndoStream();

                    EndTransform();
                }
            }
        }
        else
        {
            // Keeps a running sum for vertex snapping: deltas (1,0,0) and then (0,2,0) give
            // (1,2,0).
            deltaDuringSingleVertexMove += deltaTransform.Origin;

            var sketchXfCommand = SentTransformCommand as TransformSelectedSketchCmd;

            // tOld receives the stored transform composed with this delta. A scaling delta
            // replaces it with the running total and sets HaveScale.
            IwAxis2Placement tOld = new IwAxis2Placement(false);
            var twithNoChanges = SentTransformCommand.Transform;
            twithNoChanges.TransformAxis2Placement(deltaTransform, ref tOld);

            SentTransformCommand.InstanceOrMirrorTransform = GeomObject.AbsExecutive.CurrentSelection.FirstObjectTransform;
            SentTransformCommand.SoftSelectionEnabled = GeomObject.AbsExecutive.SoftSelectionEnabled;
            SentTransformCommand.SoftSelectionRings = GeomObject.AbsExecutive.SoftSelectionRings;

            if (deltaTransform.IsScaling == true)
            {
                tOld = totalOfDeltaTransforms;

                SentTransformCommand.Scale = deltaTransform.Scale;
                SentTransformCommand.HaveScale = true;
            }
            else
            {
                SentTransformCommand.HaveScale = false;
            }

            {
                // With exactly one vertex selected, its original sketch position comes from the
                // first move-undo entry, which must belong to that vertex, or an assert fires.
                // That position goes into world space through NodePlacement, gets the running
                // delta added, and returns to sketch space through the inverse.
                IwTArray<IwSketchVertex> sel = SketchExec.GetSelectedSketchVertices();
                if (sel != null && sel.Size == 1)
                {
                    IwSketchVertex selVertex = sel.FirstElement;
                    var KVP = sketchXfCommand.SketchMoveOperation.MoveVerticesUndo.FirstElement;

                    if (KVP.Key != selVertex.UniqueGUID)
                    {
                        IwAssert.Fails();
                    }

                    IwTArray<IwSketchEdge> Edges = selVertex.Edges;

                    // Get transform matrix
                    IwAxis2Placement transformMatrix = GeomObject.NodePlacement;

                    // Transform up or down
                    IwVector3d wsMoveVertex = transformMatrix.TransformPoint(KVP.Value);
                    IwVector3d wsCurrentMoveVertex = wsMoveVertex + deltaDuringSingleVertexMove;

                    transformMatrix = GeomObject.NodePlacement;

                    var invMatrix = transformMatrix.Invert();
                    IwVector3d nextLocation = invMatrix.TransformPoint(wsCurrentMoveVertex);

                    bool snapOn = false;
                    SnappedOnToInMove = false;
                    // The snap radius is the world size of one pixel times the picking tolerance
                    // in pixels. For example, 0.02 * 5 = 0.1.
                    double onePixel = GlobalCore.UICallback.GetOnePixelSizeInGetOnePixelSizeInWorldSpace(wsMoveVertex);
                    double inclusionDist = onePixel * Global.PlatformSettings.PickingToleranceInPixels;

                    // The vertex and its edges are hidden during the snap search so that the
                    // vertex cannot snap to itself or to its own edges. They are shown again
                    // straight after.
                    selVertex.IsVisible = false;

                    foreach (IwSketchEdge Edge in Edges)
                    {
                        Edge.IsVisible = false;
                    }

                    IwSketchVertex nextVertexToSnap = null;
                    IwSketchEdge nextEdgeToSnap = null;
                    IwVector3d nextEdgePointToSnap = default;
                    double uOnEdge = 0;
                    SketchObject.Sketch.SnapPointToEdgeOrVertex(nextLocation, inclusionDist, out nextVertexToSnap, out nextEdgeToSnap, out nextEdgePointToSnap, out uOnEdge);

                    selVertex.IsVisible = true;

                    foreach (IwSketchEdge Edge in Edges)
                    {
                        Edge.IsVisible = true;
                    }

                    SnappingGizmoToSelectionOff = false;
                    // Priority is vertex snap, then edge snap, then alignment. The first two move
                    // the vertex to the snap's point output: tOld's origin becomes that point
                    // minus the original position, turned into a world vector by NodePlacement.
                    if (SketchObject.VertexSnapping && nextVertexToSnap != null)
                    {
                        SketchObject.SetSubObjectUnderCursor(nextVertexToSnap, null, TopologyType.Vertex);
                        nextLocation = nextEdgePointToSnap;

                        IwVector3d worldSpaceMoveDelta = nextLocation - KVP.Value;
                        IwVector3d finalMove = transformMatrix.TransformVector(worldSpaceMoveDelta);

                        tOld.Origin = finalMove;
                        snapOn = true;
                        SnappedOnToInMove = true;
                    }

                    if (!snapOn && SketchObject.EdgeSnapping && nextEdgeToSnap != null)
                    {
                        SketchObject.SetSubObjectUnderCursor(nextEdgeToSnap, null, TopologyType.Edge);
                        nextLocation = nextEdgePointToSnap;

                        IwVector3d worldSpaceMoveDelta = nextLocation - KVP.Value;
                        IwVector3d finalMove = transformMatrix.TransformVector(worldSpaceMoveDelta);

                        tOld.Origin = finalMove;
                        snapOn = true;
                        SnappedOnToInMove = true;
                    }

                    // An alignment snap moves the vertex the same way, but holds the gizmo still
                    // instead of setting SnappedOnToInMove.
                    if (!snapOn && SketchObject.ViewportVertexAlignmentSnapping)
                    {
                        if (SketchObject.VertexAlignmentSnap(ref nextLocation, selVertex, null))
                        {
                            SnappingGizmoToSelectionOff = true;
                            IwVector3d worldSpaceMoveDelta = nextLocation - KVP.Value;
                            IwVector3d finalMove = transformMatrix.TransformVector(worldSpaceMoveDelta);

                            tOld.Origin = finalMove;
                        }
                        else
                        {
                            SnappingGizmoToSelectionOff = false;
                        }
                    }
                }
            }

            SentTransformCommand.NodeTransformWithScale = GeomObject.NodePlacement;
            SentTransformCommand.Transform = tOld;
            SentTransformCommand.ConstrainedMove = m_constrainedMove;
            SentTransformCommand.ScaleByGroups = m_scaleByGroups;

            // Transform, constraint and scale settings are written back before
            // UpdateCommandIfInvalid re-applies the command.
            SentTransformCommand.UpdateCommandIfInvalid();

            if (GeomObject != null)
            {
                GeomObject.Invalidate(ValidationTypes.None); // Invalidate all for sketch commands
            }

            SketchExec.Invalidate(ValidationTypes.Incremental);
            SketchObject.Invalidate(ValidationTypes.None); // Invalidate all for sketch commands
            SketchObject.Evaluate();

            // Redundant constraints roll back to the original state when an undo stream exists.
            // The selection and the redundancy flag are then cleared, and the sketch is re-solved;
            // an assert fires if it is still redundant. The transform ends and the gizmos hide
            // whether or not a rollback happened.
            if (SketchObject.Sketch.ConstraintsRedundant == true)
            {
                if (sketchXfCommand.HasDynamicUndoStream() == true)
                {
                    GlobalCore.UICallback.DisplayMessage(/* title*/"Restore from Previous", "Dynamic Edit Failed - Restoring to Original");

                    sketchXfCommand.RestoreFromDynamicUndoStream();

                    SketchObject.SketchExec.ClearSelection();

                    SketchObject.Sketch.ConstraintsRedundant = false;

                    SketchExec.Invalidate(ValidationTypes.Incremental);
                    SketchObject.Invalidate(ValidationTypes.None); // Invalidate all for sketch commands
                    SketchObject.Evaluate();

                    if (SketchObject.Sketch.ConstraintsRedundant == true)
                    {
                        IwAssert.Fails();
                    }
                }

                EndTransform();
                HideGizmos();
            }
        }

        if (UpdateSubObjectTransformEvent != null)
        {
            UpdateSubObjectTransformEvent.Invoke(GeomObject);
        }
    }

    public override void UpdateRibbonStatusForSelection()
    {
        string numberText = Executive.GetStatusString();

        GlobalCore.UICallback.SetRibbonWindowStatus(numberText);
    }

    /// <summary>
    /// The base gizmos are always hidden. Each later rule overrides the earlier ones, in order:
    /// add-geometry forces the gizmo visible; then makeVisible applies, but Ctrl or Shift hides it;
    /// a gizmo under the cursor restores makeVisible; and any face selection or a dimension
    /// selection hides it.
    /// </summary>
    public override void SetGizmoVisibility(bool makeVisible)
    {
        base.SetGizmoVisibility(false);

        // A 2D sketch outside add-geometry mode suppresses the Planar2dXY components; otherwise no
        // component is suppressed.
        if (SketchExec.Sketch.Is3DSketch == false && AddGeometryOption == false)
        {
            XFormSketchGizmo.ComponentSuppressionFlags = TransformGizmo.SuppressSubGizmoFlags.Planar2dXY;
        }
        else
        {
            XFormSketchGizmo.ComponentSuppressionFlags = TransformGizmo.SuppressSubGizmoFlags.None;
        }

        if (AddGeometryOption)
        {
            XFormSketchGizmo.IsNodeVisible = true;
            return;
        }

        if (Executive == null)
        {
            XFormSketchGizmo.IsNodeVisible = false;
        }

        SketchFaceSelection es = Executive.CurrentSelection as SketchFaceSelection;
        int count = 0;

        if (es != null)
        {
            count = es.GetSelectionCount();
        }

        if (XFormSketchGizmo != null)
        {
            if (makeVisible == false)
            {
                XFormSketchGizmo.IsNodeVisible = false;
            }
            else
            {
                if (CtrlHeld || ShiftHeld)
                {
                    XFormSketchGizmo.IsNodeVisible = false;
                }
                else
                {
                    XFormSketchGizmo.IsNodeVisible = true;
                }
            }

            if (Global.OpenContext.GizmoObjContainer.GizmoUnderCursor == true)
            {
                XFormSketchGizmo.IsNodeVisible = makeVisible;
            }

            if (count > 0)
            {
                XFormSketchGizmo.IsNodeVisible = false;
            }
        }

        if (SketchExec.CurrentSketchSelection as SketchDimensionSelection!=null)
        {
            XFormSketchGizmo.IsNodeVisible = false;
        }
    }

    /// <summary>
    /// Creates a hidden brush circle and the transform gizmo, which reports through
    /// UpdateTransformGizmo. It resets the lock state: the locked position becomes the object's
    /// placement, and the previous mode becomes dynamic.
    /// </summary>
    public override void CreateGizmos()
    {
        BrushCircle = new CircleGizmo("SubObjectPaintGizmo", Global.OpenContext.GizmoObjContainer, Global.CurrentEditingObject, this);
        BrushCircle.IsNodeVisible = false;

        XFormSketchGizmo = new TransformGizmo("SketchMoveGizmo", Global.OpenContext.GizmoObjContainer, Global.CurrentEditingObject, this, UpdateTransformGizmo);
        if (SketchExec.Sketch.Is3DSketch == false)
        {
            XFormSketchGizmo.ComponentSuppressionFlags = TransformGizmo.SuppressSubGizmoFlags.Planar2dXY;
        }
        else
        {
            XFormSketchGizmo.ComponentSuppressionFlags = TransformGizmo.SuppressSubGizmoFlags.None;
        }
        RotationLockDivide = 1.0;
        GizmoLockPosition = GeomObject.NodePlacement;
        PrevLockToggle = GizmoLockToggle.DynamicGizmo;
        ButtonFlag = false;
    }

    /// <summary>
    /// Places the gizmo on the current selection. With no selection it hides the gizmo. Otherwise
    /// it computes the selection transform, unless only the orientation is updated, and starts from
    /// that origin with the sketch node's axes. It then applies the lock mode and the orientation
    /// choice, writes the placements, sets the dimensionality and pulls the gizmo back on screen.
    /// </summary>
    public override void SnapGizmoPlacementToSelection(bool forceScreen = false, bool updateOnlyOrientation = false)
    {
        if (SnappingGizmoToSelectionOff)
        {
            return;
        }

        if (Executive != null && Executive.GetSelectionCount() == 0 && XFormSketchGizmo != null)
        {
            SetGizmoVisibility(false);
            return;
        }
        else if (Executive != null && Executive.GetSelectionCount() > 0 && XFormSketchGizmo != null)
        {
            SetGizmoVisibility(true);

            if (!updateOnlyOrientation)
            {
                Executive.CurrentSelection.BoundingBoxIsComputed = false;
                selXform = Executive.CurrentSelection.GetSelectionTransform(GeomObject.NodePlacement, out selectionDimensionality, out dimensionVector);
            }

            IwAxis2Placement gizmoTransform = new IwAxis2Placement(true);
            gizmoTransform.Scale = new IwVector3d(1, 1, 1);

            IwAxis2Placement np = (GlobalCore.UICallback.GetEditingObject() as VPGASketchObject).NodePlacement;

            var textTransform = new IwAxis2Placement(selXform.Origin, np.XAxis, np.YAxis);

            // A dynamic gizmo follows the selection. A static one stays at GizmoLockPosition.
            // Coming from the manipulated-static mode, it adopts the gizmo's current placement
            // unless ButtonFlag is set, which is then cleared. A locked origin shorter than 1e-12
            // counts as unset and takes the current placement.
            if (LockToggle == GizmoLockToggle.DynamicGizmo)
            {
                PrevLockToggle = GizmoLockToggle.DynamicGizmo;
            }
            else if (LockToggle == GizmoLockToggle.StaticGizmo)
            {
                if (PrevLockToggle != GizmoLockToggle.DynamicGizmo)
                {
                    if (PrevLockToggle == GizmoLockToggle.StaticGizmo)
                    {
                        textTransform = GizmoLockPosition;
                    }
                    else if (PrevLockToggle == GizmoLockToggle.ManipStaticGizmo)
                    {
                        if (ButtonFlag == false)
                        {
                            textTransform = XFormSketchGizmo.LocalPlacement;
                            GizmoLockPosition = XFormSketchGizmo.LocalPlacement;
                        }
                        else
                        {
                            textTransform = GizmoLockPosition;
                            ButtonFlag = false;
                        }
                    }
                }

                if (GizmoLockPosition.Origin.Length() < 1e-12)
                {
                    GizmoLockPosition = textTransform;
                }

                textTransform = GizmoLockPosition;
                PrevLockToggle = GizmoLockToggle.StaticGizmo;
            }
            else if (LockToggle == GizmoLockToggle.ManipStaticGizmo)
            {
                // Manipulated-static follows the same carry-over rules, but does not overwrite
                // GizmoLockPosition at the end.
                if (PrevLockToggle != GizmoLockToggle.DynamicGizmo)
                {
                    if (PrevLockToggle == GizmoLockToggle.StaticGizmo)
                    {
                        textTransform = GizmoLockPosition;
                    }
                    else if (PrevLockToggle == GizmoLockToggle.ManipStaticGizmo)
                    {
                        if (ButtonFlag == false)
                        {
                            textTransform = XFormSketchGizmo.LocalPlacement;
                            GizmoLockPosition = XFormSketchGizmo.LocalPlacement;
                        }
                        else
                        {
                            textTransform = GizmoLockPosition;
                            ButtonFlag = false;
                        }
                    }
                }

                PrevLockToggle = GizmoLockToggle.ManipStaticGizmo;
            }

            int x = 0;
            int y = 0;
            Global.ActiveViewport.CreateWorldSpaceRay64(x, y, out IwVector3d rStart, out IwVector3d rDir);

            // Locked and World orientations apply only without forceScreen. Screen uses a
            // non-short-circuit '|', so forceScreen always reaches this last branch. World uses
            // global axes for 3D sketches and the sketch node's axes for 2D ones.
            if (Orientation == GizmoOrientation.Locked && !forceScreen)
            {
                textTransform.SetCanonical(textTransform.Origin, LockedGizmoOrientation.XAxis, LockedGizmoOrientation.YAxis);
            }
            else if (Orientation == GizmoOrientation.World && !forceScreen)
            {
                if (SketchExec.Sketch.Is3DSketch)
                {
                    textTransform.SetCanonical(textTransform.Origin, IwVector3d.UnitX, IwVector3d.UnitY);
                } 
                else
                {
                    textTransform.SetCanonical(textTransform.Origin, np.XAxis, np.YAxis);
                }
            }
            else if (Orientation == GizmoOrientation.Screen | forceScreen)
            {
                // The screen axes come from a placement built at pixel (0,0).
                IwAxis2Placement plc = Global.ActiveViewport.CreateScreenSpacePlacement(x, y);
                textTransform.SetCanonical(textTransform.Origin, plc.XAxis, plc.YAxis);
            }

            XFormSketchGizmo.NodePlacement = gizmoTransform;
            XFormSketchGizmo.LocalPlacement = textTransform.TransformAxis2Placement(gizmoTransform.Invert());
            XFormSketchGizmo.DeltaLocalPlacement = new IwAxis2Placement(false);
            XFormSketchGizmo.Invalidate(ValidationTypes.None);
            XFormSketchGizmo.SetComponentVisibility(false, true);

            // Either static lock shows a full three-dimensional gizmo. Dynamic mode uses the
            // dimensionality found for the selection.
            if (LockToggle == GizmoLockToggle.StaticGizmo || LockToggle == GizmoLockToggle.ManipStaticGizmo)
            {
                XFormSketchGizmo.SetDimension(3, dimensionVector);
            }
            else
            {
                XFormSketchGizmo.SetDimension(selectionDimensionality, dimensionVector);
            }

            SnapGizmoPlacementIntoScreen();
        }
    }

    /// <summary>
    /// Projects the gizmo origin to the screen. Within 40 pixels of any viewport edge, it is moved
    /// to the view-plane point under the viewport centre and flagged as off screen. In an 800 by
    /// 600 view, an origin at x = 30 moves to the world point under (400,300).
    /// </summary>
    public override void SnapGizmoPlacementIntoScreen()
    {
        XFormGizmoOffScreen = false;

        IwVector3d newOrigin = Global.ActiveViewport.ProjectWorldToScreen(IwVector3d.Zero, XFormSketchGizmo.WorldTransformMatrix);
        int boundary = 40;

        if (newOrigin.x < boundary || newOrigin.x > Global.ActiveViewport.Width - boundary || newOrigin.y < boundary || newOrigin.y > Global.ActiveViewport.Height - boundary)
        {
            XFormGizmoOffScreen = true;
            var newWorldLocation = Global.ActiveViewport.GetViewPlaneWorldPoint((int)(Global.ActiveViewport.Width / 2.0), (int)(Global.ActiveViewport.Height / 2.0));

            IwAxis2Placement tempGiz = XFormSketchGizmo.LocalPlacement;
            tempGiz.Origin = newWorldLocation;
            XFormSketchGizmo.LocalPlacement = tempGiz;
            XFormSketchGizmo.Invalidate(ValidationTypes.None);
        }
    }

    /// <summary>
    /// Both this and IsOverGizmo consult only the transform gizmo's selection state.
    /// </summary>
    public override bool IsAnyGizmoSelected()
    {
        bool anyGizmoSelected = false;
        if (XFormSketchGizmo != null && XFormSketchGizmo.IsAnythingInGizmoSelected())
        {
            anyGizmoSelected = true;
        }

        return anyGizmoSelected;
    }

    /// <summary>
    /// For a single selected vertex, it snaps again at the vertex's final point. Vertex snapping
    /// creates a coincident constraint with the found vertex; otherwise edge snapping adds a
    /// point-on constraint, unless the vertex already has one. It then re-enables gizmo snapping,
    /// re-places the gizmo, ends the base transform and, after a real transform, invalidates the
    /// sketch.
    /// </summary>
    public override void EndTransform()
    {
        IwTArray<IwSketchVertex> sel = SketchExec.GetSelectedSketchVertices();
        if (sel != null && sel.Size == 1)
        {
            IwSketchVertex selVertex = sel.FirstElement;

            IwTArray<IwSketchEdge> Edges = selVertex.Edges;

            SnappedOnToInMove = false;
            double onePixel = GlobalCore.UICallback.GetOnePixelSizeInGetOnePixelSizeInWorldSpace(selVertex.Point);
            double inclusionDist = onePixel * Global.PlatformSettings.PickingToleranceInPixels;

            selVertex.IsVisible = false;

            foreach (IwSketchEdge Edge in Edges)
            {
                Edge.IsVisible = false;
            }

            IwSketchVertex nextVertexToSnap = null;
            IwSketchEdge nextEdgeToSnap = null;
            IwVector3d nextPointToSnap = default;
            double uOnEdge = 0;
            SketchObject.Sketch.SnapPointToEdgeOrVertex(selVertex.Point, inclusionDist, out nextVertexToSnap, out nextEdgeToSnap, out nextPointToSnap, out uOnEdge);

            selVertex.IsVisible = true;

            foreach (IwSketchEdge Edge in Edges)
            {
                Edge.IsVisible = true;
            }

            if (SketchObject.VertexSnapping && nextVertexToSnap != null)
            {
                new IwSketchConstraint(IwConstraintType.PointsCoincident, SketchObject.Sketch, selVertex, nextVertexToSnap);
            }
            else if (SketchObject.EdgeSnapping && nextEdgeToSnap != null)
            {
                IwTArray<IwSketchConstraint> getCons = selVertex.Constraints;
                bool pointOnFound = false;

                foreach (IwSketchConstraint c in getCons)
                {
                    if (c.ConstraintType == IwConstraintType.PointOn || c.ConstraintType == IwConstraintType.PointOn)
                    {
                        pointOnFound = true;
                    }
                }

                // Any existing point-on constraint on the vertex stops a second one from being
                // added. Both branches create the same point-on constraint.
                if (pointOnFound == false)
                {
                    if (nextEdgeToSnap is IwSketchLineEdge)
                    {
                        new IwSketchConstraint(IwConstraintType.PointOn, SketchObject.Sketch, selVertex, nextEdgeToSnap, -1.0, false);
                    }
                    else
                    {
                        new IwSketchConstraint(IwConstraintType.PointOn, SketchObject.Sketch, selVertex, nextEdgeToSnap, -1.0, false);
                    }
                }
            }
        }

        // Cleared before re-placing, so an alignment snap during the drag cannot keep the gizmo
        // frozen afterwards.
        SnappingGizmoToSelectionOff = false;
        SnapGizmoPlacementToSelection();
        base.EndTransform();
        if (CalledUpdateTransform)
        {
            CalledUpdateTransform = false;

            // A dimension selection returns before invalidating, leaving the sketch as the base
            // transform left it.
            if (SketchExec.CurrentSelection as SketchDimensionSelection!=null)
            {
                return;
            }

            SketchExec.Invalidate(ValidationTypes.Incremental);
            SketchObject.Invalidate(ValidationTypes.None); // Invalidate all for sketch commands
        }
    }

    public override bool IsOverGizmo()
    {
        bool overGiz = false;
        if (XFormSketchGizmo != null && XFormSketchGizmo.IsAnythingInGizmoSelected())
        {
            overGiz = true;
        }

        return overGiz;
    }

    /// <summary>
    /// Left empty, so the base behaviour of forcing the transform onto the object does not happen
    /// for sketches.
    /// </summary>
    public override void ForceTransformToObject()
    {
    }

    /// <summary>
    /// Help text for the mode. The empty strings act as spacer lines between groups.
    /// </summary>
    public override string[] GetCommandModeHelp()
    {
        return new string[]
        {
            "",
            "Left Click: Selection",
            "Add To Selection: Hold Ctrl",
            "Toggle Selection: Hold Shift",
            "Select All: Ctrl-A",
            "Select Invert: Ctrl-I",
            "",
            "Right Click: Context Menu",
        };
    }

    /// <summary>
    /// The display name reported for this mode.
    /// </summary>
    public override string ToString()
    {
        return string.Format("Sketch Editing");
    }
}

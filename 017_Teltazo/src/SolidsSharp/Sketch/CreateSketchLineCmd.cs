/*
 * Creates a line edge between two vertices described by StartInfo and EndInfo, reusing vertices
 * that already exist. It can also add a length dimension with its text offset from the line, and a
 * horizontal or vertical constraint. It selects the new edge without solving the sketch. Because
 * it cannot update in place, each selection change undoes it and runs it again. Its undo disposes
 * only the edge and vertices it created.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SubCommands;

namespace Teltazo.SolidsSharp.Sketch
{
    [Serializable, PersistedContract("psiw.solidsharp.sketch.createsketchlinecmd", version: 1)]
    public class CreateSketchLineCmd : AbstractPointCollectionSketchingCmd
    {
        /// <summary>
        /// StartInfo and EndInfo are set by the list constructor only when it gets exactly two
        /// infos; otherwise they keep their defaults.
        /// </summary>
        [PersistedField(1)]
        public IwSketchVertexCreationInfo StartInfo;
        [PersistedField(2)]
        public IwSketchVertexCreationInfo EndInfo;
        [PersistedField(3)]
        public bool m_createLengthDimension = false;

        public static string GetToolTip()
        {
            return "Create a Line with two endpoints";
        }

        public static string GetCommandName()
        {
            return "Line";
        }

        /// <see cref="AbstractTypeCommand.GetURI"/>
        /// 
        public static string GetURI24Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Sketch/draw_line_32.png";
        }

        /// <see cref="AbstractTypeCommand.GetURI"/>
        /// 
        public static string GetURI32Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Sketch/draw_line_32.png";
        }

        /// <summary>
        /// True if either this command's flag or the executive's auto-dimension setting is on.
        /// Setting it to false therefore cannot override the executive's setting.
        /// </summary>
        public bool CreateLengthDimension
        {
            get
            {
                return m_createLengthDimension || SketchExec.LengthAutoDimension;
            }

            set
            {
                m_createLengthDimension = value;
            }
        }

        /// <summary>
        /// Read from the executive on every call, so a change to that setting affects the next
        /// execution.
        /// </summary>
        public bool CreateHorizontalVerticalConstraint
        {
            get
            {
                return SketchExec.HorVertAutoConstrain;
            }
        }

        /// <summary>
        /// As with the dimension distances, the setter snaps and truncates the value before storing
        /// it under "LineLength".
        /// </summary>
        [DistanceParam(DistanceUnits.Inches, Title = "Line Length", Default = 100.0, Inc = 1.0), DialogDefaultable]
        public Distance LineLength
        {
            get
            {
                return GetValue<Distance>("LineLength");
            }

            set
            {
                Distance snapvalue = new Distance(IwMath.SnapAndTruncate(value.DistanceInUnits));
                SetValue("LineLength", snapvalue, true);
            }
        }

        public CreateSketchLineCmd(SketchExecutive executive)
            : base(executive)
        {
        }

        public CreateSketchLineCmd(SketchExecutive executive, IwTArray<IwSketchVertexCreationInfo> infos) :
            base(executive)
        {
            if (infos != null && infos.Size == 2)
            {
                StartInfo = infos[0];
                EndInfo = infos[1];
            }
        }

        public override string GetTypeName()
        {
            return GetCommandName();
        }

        /// <summary>
        /// Get the Uri of this type
        /// </summary>
        /// <see cref="AbstractTypeCommand.GetNamespaceName"/>
        /// 
        public override Uri GetURI()
        {
            return new Uri(GetURI24Resource());
        }

        /// <summary>
        /// Returning false means every refresh undoes this command and runs it again.
        /// </summary>
        override protected bool CanUpdateInPlace()
        {
            return false;
        }

        /// <see cref="AbstractGeomCommand.ExecuteInternal"/>
        /// 
        override protected GeomCommandExecutionResult ExecuteInternal()
        {
            IwSketch sketch = SketchExec.Sketch;

            // Vertices that have to be created are recorded in NewVertexIDs; recording the edge in
            // NewEdgeIDs as well lets undo remove all new geometry.
            IwSketchVertex startVert = GetOrCreateSketchVertex(sketch, StartInfo);
            IwSketchVertex endVert = GetOrCreateSketchVertex(sketch, EndInfo);

            IwSketchEdge newEdge = new IwSketchLineEdge(sketch, startVert, endVert, IwSketchEdgeClassification.StandardCurve);

            NewEdgeIDs.Add(newEdge.UniqueGUID);

            if (CreateLengthDimension)
            {
                double pixelSizeInWorldSpace = GlobalCore.UICallback.GetOnePixelSizeInGetOnePixelSizeInWorldSpace(startVert.Point);
                double dimensionvalue = StartInfo.Point.DistanceBetween(EndInfo.Point);
                // An almost-whole length is rounded to four decimals: 9.999999999999998 differs
                // from 10 by about 2e-15, which is below 1e-12 times the length, so it becomes 10.
                // A value such as 3.5 fails the closeness test and stays unchanged.
                double rounded = Math.Round(dimensionvalue);
                if (rounded != dimensionvalue && Math.Abs(dimensionvalue - rounded) < dimensionvalue * 1e-12)
                {
                    dimensionvalue = Math.Round(dimensionvalue * 10000) / 10000;
                }
                // The text is placed 40 pixels from the line's midpoint, along the unitized
                // product of the edge direction and UnitZ; a line from (0,0) to (10,0) has its
                // midpoint at (5,0,0).
                double offset = pixelSizeInWorldSpace * 40;

                IwVector3d mid = (StartInfo.Point + EndInfo.Point) / 2.0;
                IwVector3d offsetDir = (EndInfo.Point - StartInfo.Point) * IwVector3d.UnitZ;
                offsetDir.Unitize();
                IwVector3d textPosition = mid + offset * offsetDir;

                IwSketchDimension newDim = new IwSketchDimension(IwConstraintType.EdgeLengthDimension, sketch, newEdge, dimensionvalue, textPosition);
            }

            if (CreateHorizontalVerticalConstraint)
            {
                // At most one constraint is added, and only if the span along the other axis is
                // over 10. For example, (0,0) to (5,0) gets no horizontal constraint, while (0,0)
                // to (20,0) does.
                if (Math.Abs(StartInfo.Point.y - EndInfo.Point.y) < 1e-12 && Math.Abs(StartInfo.Point.x - EndInfo.Point.x) > 10.0)
                {
                    IwSketchConstraint newCons = new IwSketchConstraint(IwConstraintType.HorizontalConstraint, sketch, newEdge);
                }
                if (Math.Abs(StartInfo.Point.x - EndInfo.Point.x) < 1e-12 && Math.Abs(StartInfo.Point.y - EndInfo.Point.y) > 10.0)
                {
                    IwSketchConstraint newVertCons = new IwSketchConstraint(IwConstraintType.VerticalConstraint, sketch, newEdge);
                }
            }

            // Unlike the Finish helpers, this path builds the selection directly without calling
            // the solver.
            GeomCommandExecutionResult retVal = new GeomCommandExecutionResult(GeomOperationTypes.All);

            AbstractSketchSelection newSelection;
            newSelection = AbstractSketchSelection.CreateSelection(SketchExec, newEdge);
            retVal.NewSelection = newSelection;

            return retVal;
        }
    }
}

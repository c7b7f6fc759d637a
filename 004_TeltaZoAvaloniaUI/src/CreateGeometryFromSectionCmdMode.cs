/*
 * Turns the section edges picked on mouse release into one fitted sketch edge. It reads the
 * selected section edges, asks the sketch for both an arc fit and a line fit, and keeps the
 * candidate with the smaller reported point distance. An arc that sweeps more than 350 degrees is
 * created as a full circle. The chosen fit is sent as a command, and a distance dimension is
 * attached for circles and lines. Arcs and lines then get tangency tested at both end vertices,
 * and the selection is cleared. BeginMode limits picking to edges before the base mode starts.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Sketch;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;
using System;
using System.Linq;

namespace Teltazo.AvaloniaUI
{
    public class CreateGeometryFromSectionCmdMode : VPGASketchSubObjectSelectionCmdMode
    {
        //-----------------------------------------------------------------------------
        #region Constructor

        public CreateGeometryFromSectionCmdMode()
        {
        }
        #endregion

        #region Private Methods

        public override void MouseUp(object sender, IwMouseData mData)
        {
            base.MouseUp(sender, mData);
            // Code for creating geometry from selected section edges

            IwTArray<IwPolyEdge> section = this.SketchObject.SketchExec.GetSelectedSectionEdges();
            // A null or empty selection gives nothing to fit, so the selection is cleared and the
            // mode waits for the next release.
            if (section == null || section.Size == 0)
            {
                this.SketchExec.ClearSelection();
                return;
            }
            IwSketch sketch = this.SketchExec.Sketch;
            // Arcs are capped at the bounding-box diagonal of the whole section polygon divided by
            // 1.4. For example, a 10 by 10 box (diagonal about 14.14) allows radii up to about
            // 10.1.
            IwExtent3d extent = sketch.SectionPoly.CalculateBoundingBox();
            var distLength = (extent.DiagonalVector.Length() /1.4);

            IwVector3d arcCenter = default, arcRadiusPoint = default;
            double arcRadius = 0, arcAngle = 0, arcPointDist = 0;
            // The arc fit and the line fit below get the same IwVector3d.Zero and IwVector3d.UnitZ
            // arguments. arcPointDist is the value compared against lineFitDist, and arcAngle is
            // the sweep tested at the circle check.
            var arcStatus = sketch.CreateArcFromSectionEdges(section,
            IwVector3d.Zero, IwVector3d.UnitZ,
            out arcCenter, out arcRadius, out arcRadiusPoint, out arcAngle, out arcPointDist);
            // An oversized radius counts as a failed arc, and the distance is pushed near double's
            // maximum so the arc also loses any comparison with the line.
            if (arcRadius > distLength)
            {
                arcPointDist = 1.7976931348623158e+307;
                arcStatus = IwStatus.Error;
            }
            IwVector3d lineStartPoint = default, lineEndPoint = default;
            double lineFitDist = 0;
            // The line fit is always attempted so both candidates can be compared even when the
            // arc already failed.
            var lineStatus = sketch.CreateLineFromSectionEdges(section, IwVector3d.Zero, IwVector3d.UnitZ,
                out lineStartPoint, out lineEndPoint, out lineFitDist);
            // Determine the best fit

            if (arcStatus == IwStatus.Error && lineStatus == IwStatus.Error)
            {
                // When both fits fail, the method returns with the selection left as it is and
                // nothing created.
                return; // Neither an arc nor a line could be fitted.

            }

            // Arc best fit if it is closer or no line exists
            if (arcPointDist < lineFitDist || lineStatus == IwStatus.Error)
            {
                // Math.Abs lets either sweep direction qualify: 355 or -352 degrees makes a
                // circle, while 340 makes an arc.
                if (Math.Abs(arcAngle) > 350)
                {
                    var cmd = new CreateFitCircleCmd(this.SketchExec);
                    cmd.Send();
                    // Constrain the fitted edge
                    var datumEdge = this.SketchExec.GetSingleEdgeFromSelection();
                    new IwSketchConstraint(IwConstraintType.PointsDistanceDimension, sketch, datumEdge);
                }
                else
                {
                    var cmd = new CreateFitArcCmd(this.SketchObject.SketchExec);
                    cmd.Send();
                    this.SketchExec.GetSingleEdgeFromSelection();
                }
            }
            else
            {
                // The line is chosen when it succeeded and its distance is not larger than the
                // arc's, so a tie goes to the line.
                var cmd = new CreateFitLineCmd(this.SketchObject.SketchExec);
                cmd.Send();
                // Constrain the fitted edge
                var datumEdge = this.SketchExec.GetSingleEdgeFromSelection();
                new IwSketchConstraint(IwConstraintType.PointsDistanceDimension, sketch, datumEdge);
            }

            // Add tangency at the ends of the generated edge unless it is a circle
            var generatedEdge = this.SketchExec.GetSingleEdgeFromSelection();
            // Only circles skip the end-vertex tangency test.
            if (!generatedEdge.IsCircle)
            {
                sketch.TestAndAddTangencyToVertex(generatedEdge.StartVertex);
                sketch.TestAndAddTangencyToVertex(generatedEdge.EndVertex);
            }
            this.SketchExec.ClearSelection();
        }

        #endregion
        //-----------------------------------------------------------------------------
        #region Abstract Method Implementation

        public override void EndMode(bool cancelCommand = false)
        {
        }

        #endregion
        
        //-----------------------------------------------------------------------------
        #region Method overrides

        public override void BeginMode(CommandWithParameters workingCommand)
        {
            // The filter is set before base.BeginMode so the mode starts with edge-only picking.
            ActiveSelectionFilter = TopologyType.Edge;
            ActiveFilterOptions = SubObjectOptions.None;
            base.BeginMode(workingCommand);
            // The mode itself becomes the property grid object.
            GlobalCore.UICallback.SetPropertyGridObject(this);
            GlobalCore.UICallback.UpdateSubObjectSelectionWindowStatus();
        }
        #endregion
    }
}

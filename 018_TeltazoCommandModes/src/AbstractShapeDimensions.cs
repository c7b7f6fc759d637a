/*
 * Draws a distance dimension for one parameter of a command. The constructor reads that
 * parameter's Distance from the parent command and formats it as text. SetPosition supplies a
 * display plane and two points in that plane, and Draw renders the line pairs built by
 * GetGraphicLines. Leader overshoot and arrowhead sizes are measured in screen pixels, so they
 * keep the same on-screen size at any zoom.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.CommandModes
{
    public class AbstractDimension : AbsGeometricObject
    {

        public string ParameterName { get; set; }
        public string DimensionText { get; set; } = string.Empty;

        public IwAxis2Placement DisplayPlane { get; set; }

        public AbstractDimension(AbstractTopLevelCommand parent, string parameterName) : base(parent)
        {
            ParameterName = parameterName;
        }
        public void Set3DPosition(IwAxis2Placement displayPlane)
        {
            DisplayPlane = displayPlane;
        }

    }
    public class DistanceDimension : AbstractDimension
    {
        public IwVector2d StartPoint { get; set; }
        public IwVector2d EndPoint { get; set; }

        public double BaselineLength { get; set; }

        public DistanceDimension(AbstractTopLevelCommand parent, string parameterName) : base(parent, parameterName)
        {
            ParameterName = parameterName;

            Name = parameterName + " Dimension";

            // The parent must hold a Distance under exactly this parameter name. The text is
            // captured once here, and nothing in this class refreshes it if the value later
            // changes.
            Distance params1Distance = parent.GetValue<Distance>(parameterName);
            double parameterDistance = params1Distance.DistanceInUnits;


            // The format "0.###" keeps at most three decimals and drops trailing zeros, so 12.3456
            // shows as 12.346 and 50.0 shows as 50.
            DimensionText = parameterDistance.ToString("0.###");


        }
        /// <summary>
        /// GetGraphicLines reads DisplayPlane, StartPoint and EndPoint, so this must be called
        /// before Draw.
        /// </summary>
        public void SetPosition(IwAxis2Placement displayPlane, IwVector2d startPointInPlane, IwVector2d endPointInPlane)
        {
            DisplayPlane = displayPlane;
            StartPoint = startPointInPlane;
            EndPoint = endPointInPlane;
        }

        public override void Draw()
        {
            IwTArray<IwVector3d> points = GetGraphicLines();

            // The list holds consecutive start/end pairs, so stepping by two draws one segment per
            // pair; the 12 points from GetGraphicLines give 6 segments.
            for (int i = 0; i < points.Size; i = i + 2)

            {


                SolidsSharp.Core.Gfx.DrawLine(points[i], points[i + 1]);
            }

            Gfx.Show(false);
        }

        public IwTArray<IwVector3d> GetGraphicLines()
        {
            IwTArray<IwVector3d> linePoints = new IwTArray<IwVector3d>();

            IwVector3d startPoint3d = DisplayPlane.EvaluatePoint2d(StartPoint);
            IwVector3d endPoint3d = DisplayPlane.EvaluatePoint2d(EndPoint);

            // This is the world length of one screen pixel at the midpoint of the measured span,
            // and the leader and arrow sizes below are multiples of it.
            double Pixel = SolidsSharp.Core.GlobalCore.UICallback.GetOnePixelSizeInGetOnePixelSizeInWorldSpace((startPoint3d + endPoint3d) / 2);


            IwVector3d direction = endPoint3d - startPoint3d;
            direction.Unitize();

            // Multiplying the plane normal by the measured direction gives the offset direction
            // used for the dimension line, the leaders and the arrow width.
            IwVector3d perDirection = DisplayPlane.ZAxis * direction;
            perDirection.Unitize();

            IwVector3d startPoint2 = startPoint3d + BaselineLength * perDirection;
            IwVector3d endPoint2 = endPoint3d + BaselineLength * perDirection;

            double SclareLength = 1;

            // Leaders must overshoot the dimension line on the side it was offset to. With
            // BaselineLength -5 and Pixel 0.2, the dimension line sits at -5 along perDirection
            // and the leaders end at -7.
            if (BaselineLength < 0)
            {
                SclareLength = -1;

            }

            IwVector3d startLeadStart = startPoint2 + SclareLength * Pixel * 10 * perDirection;
            IwVector3d endLeadStart = endPoint2 + SclareLength * Pixel * 10 * perDirection;

            linePoints.Add(startPoint3d);
            linePoints.Add(startLeadStart);  //start leader

            linePoints.Add(endPoint3d);
            linePoints.Add(endLeadStart);        //end leader

            linePoints.Add(startPoint2);
            linePoints.Add(endPoint2);          //dimension line

            //make an arrow
            linePoints.Add(startPoint2);
            // The arrowhead is drawn at the start end only: two points 10 pixels along the line
            // and 3 pixels to either side, each joined back to startPoint2, with the last pair
            // closing its back edge.
            IwVector3d arrowTopPoint = startPoint2 + perDirection * Pixel * 3 + direction * Pixel * 10;
            linePoints.Add(arrowTopPoint);

            linePoints.Add(startPoint2);
            IwVector3d arrowBottomPoint = startPoint2 - perDirection * Pixel * 3 + direction * Pixel * 10;
            linePoints.Add(arrowBottomPoint);
            linePoints.Add(arrowTopPoint);
            linePoints.Add(arrowBottomPoint);

            return linePoints;

        }





    }
}

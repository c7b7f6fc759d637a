/*
 * Plain record for a fitted line or arc, and the constructor chosen sets CurveType. An arc keeps
 * its center in Point and its axis in Axis, while a line keeps its start in Point and its vector
 * in Axis. Neither constructor sets Radius2 or StartDirection.
 */
namespace Teltazo.SolidsSharp.Core;

public class ImplicitCurve
{
	public ImplicitCurveType CurveType { get; set; }
	public IwVector3d Point { get; set; }
	public IwVector3d Axis { get; set; }
	public double Radius { get; set; }
	public double Radius2 { get; set; }
	public IwVector3d StartDirection { get; set; }
	public double MaxDeviation { get; set; }
	public double AverageDeviation { get; set; }

    public ImplicitCurve(IwVector3d point, IwVector3d axis, double radius, double maxDeviation, double averageDeviation)
	{
		this.CurveType = ImplicitCurveType.Arc;
		this.Point = point;
		this.Axis = axis;
		this.Radius = radius;
		this.MaxDeviation = maxDeviation;
		this.AverageDeviation = averageDeviation;
	}

	public ImplicitCurve(IwVector3d startPoint, IwVector3d vector, double maxDeviation, double averageDeviation)
	{
		this.CurveType = ImplicitCurveType.Line;
		this.Point = startPoint;
		this.Axis = vector;
		this.MaxDeviation = maxDeviation;
		this.AverageDeviation = averageDeviation;
	}

    /// <summary>
    /// Only Line and Arc have a text form; any other CurveType yields the fixed unknown message.
    /// </summary>
    public override string ToString()
    {
        if (this.CurveType == ImplicitCurveType.Line)
        {
            return "Implicit Line = Start: " + this.Point.ToString() + " Vector: " + this.Axis.ToString() + " Ave. Dev.: " + this.AverageDeviation.ToString();
        }
        if (this.CurveType == ImplicitCurveType.Arc)
        {
            return "Implicit Arc = Radius: " + this.Radius.ToString() + " Origin: " + this.Point.ToString() + " Vector: " + this.Axis.ToString() + " Ave. Dev.: " + this.AverageDeviation.ToString();
        }
        return "Unknown Implicit Curve";
    }
}

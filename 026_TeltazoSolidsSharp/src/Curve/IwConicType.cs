/*
 * Kinds of conic curve; Ellipse is 0, the default value.
 */
namespace Teltazo.SolidsSharp.Curve
{
	public enum IwConicType
	{
		Ellipse,
		Hyperbola,
		Parabola,
		Line
	}

}

namespace Teltazo.SolidsSharp.Core;

public static partial class GlobalCore
{
    /// <summary>
    /// Distance below which two points count as the same (the kernel's default tolerance).
    /// </summary>
    public static double GeometricTolerance => IwTolerance.IwDefaultTolerance;
}

/*
 * Delegate types returning R from zero to four arguments, and R is always the last type parameter.
 */
namespace Teltazo.SolidsSharp.Sorting
{
    public delegate R Fun<R>();

    public delegate R Fun<A1, R>(A1 x1);

    public delegate R Fun<A1, A2, R>(A1 x1, A2 x2);

    public delegate R Fun<A1, A2, A3, R>(A1 x1, A2 x2, A3 x3);

    public delegate R Fun<A1, A2, A3, A4, R>(A1 x1, A2 x2, A3 x3, A4 x4);
}

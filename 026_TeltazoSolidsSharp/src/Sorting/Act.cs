/*
 * Delegate types for void callbacks taking zero to four arguments, shaped like System.Action.
 */
namespace Teltazo.SolidsSharp.Sorting
{
    public delegate void Act();
    public delegate void Act<A1>(A1 x1);
    public delegate void Act<A1, A2>(A1 x1, A2 x2);
    public delegate void Act<A1, A2, A3>(A1 x1, A2 x2, A3 x3);
    public delegate void Act<A1, A2, A3, A4>(A1 x1, A2 x2, A3 x3, A4 x4);
}

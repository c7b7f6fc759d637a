/*
 * Wraps a single integer in an internal, settable Value property for reference-style passing.
 */
namespace Teltazo.SolidsApplications
{
    internal class IwPointIndex
    {
        internal int Value { get; set; }

        internal IwPointIndex(int val)
        {
            Value = val;
        }
    }
}

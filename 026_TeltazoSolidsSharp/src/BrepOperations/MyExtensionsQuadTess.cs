using System.Runtime.CompilerServices;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SolidsSharp.BrepOperations
{
    /// <summary>
    /// The paving age of a poly vertex for the quad tessellators: 0 on the boundary, then the
    /// pave level (ring) in which the vertex was made. A vertex never given an age has age 0.
    /// </summary>
    public static class MyExtensionsQuadTess
    {
        // Held weakly, so a vertex that is disposed and dropped takes its age with it.
        private static readonly ConditionalWeakTable<IwPolyVertex, StrongBox<int>> s_ages = new ConditionalWeakTable<IwPolyVertex, StrongBox<int>>();

        public static int GetAge(this IwPolyVertex vertex)
        {
            return s_ages.TryGetValue(vertex, out StrongBox<int> age) ? age.Value : 0;
        }

        public static void SetAge(this IwPolyVertex vertex, int age)
        {
            s_ages.GetValue(vertex, v => new StrongBox<int>()).Value = age;
        }

        /// <summary>True when the value lies between the two bounds, ends included.</summary>
        public static bool IsBetween(this double value, double bound1, double bound2)
        {
            return Teltazo.SolidsSharp.Core.IwMath.IsBetween(value, bound1, bound2);
        }
    }
}

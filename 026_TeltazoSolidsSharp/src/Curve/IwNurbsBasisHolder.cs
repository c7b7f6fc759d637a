using Teltazo.SolidsSharp.Core;
using System;
using System.Runtime.CompilerServices;

namespace Teltazo.SolidsSharp.Curve
{
    /// <summary>
    /// Holds a NURBS basis together with an additional knot array.
    /// </summary>
    internal sealed class IwNurbsBasisHolder
    {
        internal IwNurbsBasis m_basis;
        private Double[] m_newKnots;

        internal IwNurbsBasisHolder(Int32 pd, Double[] pu, Double[] pwuKnots)
        {
            m_basis.Degree = pd;
            m_basis.KnotVector = pu;
            NewKnots = new Double[ pu.Length - pd];
            NewKnots = pwuKnots;
        }

        internal Double[] NewKnots
        {
            get
            {
                return m_newKnots;
            }
            set
            {
                m_newKnots = value;
            }
        }

        /// <summary>
        /// Sets or gets the B-spline degree of the basis.
        /// </summary>
        internal Int32 Degree
        {
            get
            {
                return m_basis.Degree;
            }
            set
            {
                m_basis.Degree = value;
            }
        }

        /// <summary>
        /// Gets or sets the knot vector.
        /// </summary>
        internal Double[] KnotVector
        {
            get
            {
                return m_basis.KnotVector;
            }
            set
            {
                m_basis.KnotVector = value;
            }
        }

        /// <summary>
        /// Gets the number of knots in the knot vector, including multiple knots.
        /// </summary>
        internal Int32 NumberKnots => m_basis.NumberKnots;
    }

    internal static class IwP
    {
        [ThreadStatic]
        internal static Double[] sm_knots;

        [ThreadStatic]
        internal static Double[][] sm_basis;

        [ThreadStatic]
        internal static Int32 sm_degree;

        static Double EPS = 0.0001;

        [ThreadStatic]
        internal static Int32[][][] sm_indices = null;
    }

}

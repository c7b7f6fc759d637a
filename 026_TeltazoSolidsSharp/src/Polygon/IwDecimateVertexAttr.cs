/*
 * Per-vertex decimation data: a vertex class, a distance used for ordering, a maximum face error
 * and an average plane normal. CompareTo sorts attributes by vertex distance ascending. The
 * element properties expose the fields as one integer and five doubles.
 */
using System;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Polygon
{
    internal class IwDecimateVertexAttr : IwAttribute, IComparable
    {
        internal int m_sortIndex = 0;

        internal IwPolyVertexClass m_eVertClass;
        /// <summary>
        /// Starts at a huge negative value, so an attribute whose distance was never set sorts
        /// before ordinary distances.
        /// </summary>
        internal double m_vertexDistance = -1.7976931348623158e+307;
        internal double m_maxFaceError;
        internal IwVector3d m_averagePlaneNormal = IwVector3d.Zero;

        internal IwDecimateVertexAttr(int lAttributeID, IwAttributeBehaviorType eBehavior = IwAttributeBehaviorType.Copy)
            : base(lAttributeID, eBehavior)
        {
        }

        /// <summary>
        /// The argument must be an IwDecimateVertexAttr; the cast throws on any other type, and a
        /// null argument fails when its distance is read.
        /// </summary>
        public int CompareTo(object otherDecimateVertexAttr)
        {
            IwDecimateVertexAttr otherAttr = (IwDecimateVertexAttr)otherDecimateVertexAttr;
            return GetVertexDistance().CompareTo(otherAttr.GetVertexDistance());
        }

        public override int NumberOfLongElements => 1;
        public override int NumberOfDoubleElements => 5;
        public override int NumberOfCharacterElements => 0;

        /// <summary>
        /// Each read builds a new array; changing it does not change the fields.
        /// </summary>
        public override int[] LongElementsAddress => new int[] {
            (int)m_eVertClass
        };

        /// <summary>
        /// Order is fixed: distance, max face error, then the normal's x, y and z, matching
        /// NumberOfDoubleElements of 5.
        /// </summary>
        public override double[] DoubleElementsAddress => new double[] {
            m_vertexDistance,
            m_maxFaceError,
            m_averagePlaneNormal.x,
            m_averagePlaneNormal.y,
            m_averagePlaneNormal.z
        };

        internal double GetVertexDistance()
        {
            return m_vertexDistance;
        }
    }
}

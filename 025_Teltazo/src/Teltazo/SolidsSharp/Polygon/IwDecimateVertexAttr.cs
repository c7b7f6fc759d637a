/*
 * Stores the per-vertex data used when decimating a polygon mesh: a vertex class, a distance used
 * as the sort key, a maximum face error and an average plane normal. CompareTo orders vertices by
 * that distance. The element-count properties and address arrays expose the fields as one integer
 * and five doubles, so each count must match the length of its array.
 */
using System;

namespace Teltazo.SolidsSharp.Polygon
{
    public class IwDecimateVertexAttr : Core.IwAttribute, System.IComparable
    {
        public int m_lSortIndex;

        public IwPolyVertexClass m_eVertClass;

        /// <summary>
        /// The default is a very large negative value, so vertices whose distance was never set
        /// sort before any real distance.
        /// </summary>
        public double m_dVertexDistance = -1.7976931348623158e+307;

        public Core.IwVector3d m_vAveragePlaneNormal = Core.IwVector3d.Zero;        
        
        public double m_dMaxFaceError;
        
        public IwDecimateVertexAttr(int lAttributeID, Core.IwAttributeBehaviorType eBehavior = Core.IwAttributeBehaviorType.Copied)
            : base(lAttributeID, eBehavior)
        {
        }
       
        /// <summary>
        /// Ascending by vertex distance, for example -1.0 before 0.5. Any other argument type
        /// throws on the cast.
        /// </summary>
        public int CompareTo(Object otherDecimateVertexAttr)
        {
            IwDecimateVertexAttr ipha = (IwDecimateVertexAttr)otherDecimateVertexAttr;
            double val = GetVertexDistance();
            return val.CompareTo(ipha.GetVertexDistance());
        }

        public override int NumberOfLongElements
        {
            get
            {
                return 1;
            }
        }

        public override int NumberOfDoubleElements
        {
            get
            {
                return 5;
            }
        }

        public override int NumberOfCharacterElements
        {
            get
            {
                return 0;
            }
        }

        public override int[] LongElementsAddress
        {
            get
            {
                // The enum is stored as its integer value, and it is the single long element
                // counted above.
                return new int[] { (int)m_eVertClass };
            }
        }

        public override double[] DoubleElementsAddress
        {
            get
            {
                // The order is distance, maximum face error, then normal x, y and z, which gives
                // the five doubles counted above.
                double[] retArray = { m_dVertexDistance, m_dMaxFaceError, 0, 0, 0 };
                retArray[2] = m_vAveragePlaneNormal.x;
                retArray[3] = m_vAveragePlaneNormal.y;
                retArray[4] = m_vAveragePlaneNormal.z;
                return retArray;
            }
        }

        public double GetVertexDistance()
        {
            return m_dVertexDistance;
        }

    };



}

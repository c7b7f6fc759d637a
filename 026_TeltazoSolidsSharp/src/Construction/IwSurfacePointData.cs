/*
 * Holds one surface sample: its position, both first partial derivatives, the mixed derivative,
 * its UV and whether the mixed derivative was filled. Direction helpers map UDirection to DU and
 * every other value to DV. GetNormal normalizes DU*DV. The two side methods use a plane through
 * the sample point whose normal is the selected direction's component perpendicular to the other
 * derivative.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Construction
{
    public struct IwSurfacePointData
    {
        public IwVector3d m_vP;
        public IwVector3d m_vDU;
        public IwVector3d m_vDV;
        public IwVector3d m_vDUV;
        public IwVector2d m_vUV;
        /// <summary>
        /// Tells readers whether m_vDUV holds a computed value.
        /// </summary>
        public bool m_twistComputed;


        public IwVector3d GetVectorInDirection(IwSrfParamType direction)
        {
            if(direction == IwSrfParamType.UDirection)
            {
                return m_vDU;
            }
            else
            {
                return m_vDV;
            }
        }

        public IwVector3d GetVectorInOtherDirection(IwSrfParamType direction)
        {
            if(direction == IwSrfParamType.UDirection)
            {
                return m_vDV;
            }
            else
            {
                return m_vDU;
            }
        }

        public void SetVectorInDirection(IwSrfParamType direction,IwVector3d vectorToSet)
        {
            if (direction == IwSrfParamType.UDirection)
            {
                m_vDU = vectorToSet;
            }
            else
            {
                m_vDV = vectorToSet;
            }
        }

        public IwVector3d GetNormal()
        {
            IwVector3d normal = m_vDU * m_vDV;
            normal.Unitize();
            return normal;
        }

        public void Draw()
        {
            m_vP.Draw();
            m_vDU.Draw(m_vP);
            m_vDV.Draw(m_vP);
        }

        public double DistanceOfVectorToSurfaceSide(IwVector3d vectorToTest, IwSrfParamType direction)
        {
            IwVector3d otherDir = GetVectorInOtherDirection(direction);
            IwVector3d thisDir = GetVectorInDirection(direction);
            // With DU=(1,0,0), DV=(0,1,0) and U direction, this gives (1,0,0), so a test vector
            // (2,5,3) lies at distance 2.
            IwVector3d planeNormal = otherDir * thisDir * otherDir;
            planeNormal.Unitize();
            IwVector3d testPoint = m_vP + vectorToTest;
            double distance;
            IwGeometryUtilities.PlanePointDistance(m_vP, planeNormal, testPoint, out distance);
            
            return distance;
        }

        public IwVector3d SetDistanceOfVectorToSurfaceSide(IwVector3d startVector, double distToSide, IwSrfParamType direction)
        {
            IwVector3d otherDir = GetVectorInOtherDirection(direction);
            IwVector3d thisDir = GetVectorInDirection(direction);
            IwVector3d planeNormal = otherDir * thisDir * otherDir;
            planeNormal.Unitize();
            // The target plane is moved distToSide along the plane normal from the sample point.
            IwVector3d testPoint = m_vP + distToSide * planeNormal;
            double tValue;
            bool onSurface;

            if (IwGeometryUtilities.LinePlaneIntersect(m_vP, startVector, testPoint, planeNormal, out tValue, out onSurface) == false)
            {
                IwAssert.Fails();
            }

            // A negative line parameter, or one beyond four times distToSide, is rejected and
            // startVector is scaled by distToSide instead.
            if (tValue < 0.0 || tValue > distToSide * 4.0 )
            {
                return startVector * distToSide;
            }


            // For example, startVector (0.5,0,1) with target plane x=2 meets it at t=4, giving
            // (2,0,4).
            return startVector * tValue;
        }

    }
}

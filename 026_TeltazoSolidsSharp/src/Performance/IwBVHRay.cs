/*
 * Carries one ray for bounding-volume tests: its origin, its direction, a precomputed
 * componentwise inverse and per-axis sign flags, plus the hit results it collects. The constructor
 * derives the inverse and the signs once, marks the ray as unhit, and counts it in a static total.
 */
using System;
using Teltazo.SolidsSharp.Mesh;

using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Performance
{
    public class IwBVHRay
    {

        public IwVector3d Origin;
        public IwVector3d Vector;
        public IwVector3d InvVector; // componentwise inverse of the ray vector
        public int PosNegX; // if ray vector is not positive, this is 1, else is 0
        public int PosNegY; // if ray vector is not positive, this is 1, else is 0
        public int PosNegZ; // if ray vector is not positive, this is 1, else is 0

        public static int TotalRays = 0;

        private bool m_bHitSomething;
        public bool HitSomething { get { return m_bHitSomething; } set { m_bHitSomething = value; } }

        private double m_closestHit;
        public double ClosestHitParameter { get { return m_closestHit; } set { m_closestHit = value; } }

        IwVector3d m_BarycentricCoordinate;
        public IwVector3d BarycentricCoordinate { get { return m_BarycentricCoordinate; } set { m_BarycentricCoordinate = value; } }

        IwVector3d m_RenderedColor;
        public IwVector3d RenderedColor { get { return m_RenderedColor; } set { m_RenderedColor = value; } }


        public IwBVHRay(IwVector3d rayOrigin, IwVector3d rayVector)
        {
            TotalRays++;
            this.Origin = rayOrigin;
            this.Vector = rayVector;
            // A zero component gives an infinite inverse rather than an exception, so (2, 0, -4)
            // gives (0.5, +infinity, -0.25).
            this.InvVector = new IwVector3d(1.0/rayVector.x, 1.0/rayVector.y, 1.0/rayVector.z);
            // Zero counts as not positive, so (2, 0, -4) yields the flags 0, 1 and 1.
            PosNegX = rayVector.x > 0.0 ? 0 : 1;
            PosNegY = rayVector.y > 0.0 ? 0 : 1;
            PosNegZ = rayVector.z > 0.0 ? 0 : 1;

            this.HitSomething = false;
            // Starts very large so that a later hit parameter will normally compare smaller.
            this.ClosestHitParameter = 1.7976931348623158e+307; // did not hit

        }

        public void Draw()
        {
            Gfx.Red();
            Origin.Draw();
        
            // The segment is as long as the vector, which is not normalized here.
            IwVector3d endvec = Origin + Vector;
            Gfx.DrawLine(Origin, endvec);
            Gfx.Yellow();
            endvec.Draw();
        }

        public override string ToString()
        {
            return String.Format("Origin: {0}, Vector: {1}, HitSomething {2}, HitParameter {3}", Origin, Vector, HitSomething,ClosestHitParameter);
        }
    }
}

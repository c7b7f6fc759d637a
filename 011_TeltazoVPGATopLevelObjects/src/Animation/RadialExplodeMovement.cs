/*
 * Rotates a movement vector by the rotation that turns the leader direction into the member
 * direction, so each member moves the way the leader does relative to its own direction.
 */
using Teltazo.SolidsSharp.Core;

namespace Teltazo.VPGATopLevelObjects.Animation
{
    /// <summary>Rotates a leader's movement from the leader's direction into a member's direction.</summary>
    public static class RadialExplodeMovement
    {
        static double Dot(IwVector3d a, IwVector3d b) => a.x*b.x+a.y*b.y+a.z*b.z;
        static IwVector3d Cross(IwVector3d a, IwVector3d b) => new(a.y*b.z-a.z*b.y,a.z*b.x-a.x*b.z,a.x*b.y-a.y*b.x);
        public static IwVector3d Rotate(IwVector3d movement,IwVector3d leaderDirection,IwVector3d memberDirection)
        {
            var leaderLength=Math.Sqrt(Dot(leaderDirection,leaderDirection));
            var memberLength=Math.Sqrt(Dot(memberDirection,memberDirection));
            // A direction shorter than 1e-12 yields no movement.
            if(leaderLength<1e-12||memberLength<1e-12)return IwVector3d.Zero;
            var l=leaderDirection*(1/leaderLength);
            var m=memberDirection*(1/memberLength);
            var cos=Math.Clamp(Dot(l,m),-1.0,1.0);
            if(cos>1-1e-12)return movement;
            // For opposite directions it makes a half turn about an axis perpendicular to the
            // leader.
            if(cos < -1+1e-12) {
                var axis=Cross(l,Math.Abs(l.x)<.8?new(1,0,0):new IwVector3d(0,1,0));
                axis*=1/Math.Sqrt(Dot(axis,axis));
                return axis*(2*Dot(axis,movement))-movement;
            }
            // Applies Rodrigues' formula with helper = l×m, where 1/(1+cos) equals (1−cos)/sin².
            // For example, leader (1,0,0) and member (0,1,0) turn movement (1,0,0) into (0,1,0).
            var helper=Cross(l,m); return movement+Cross(helper,movement)+Cross(helper,Cross(helper,movement))*(1/(1+cos));
        }
    }
}

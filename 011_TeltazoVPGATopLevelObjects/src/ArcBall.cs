/*
 * Turns mouse drags in the active viewport into a trackball rotation, a pan vector or a tracked
 * zoom position. Screen points are mapped onto the camera's view plane and then onto a unit sphere
 * whose radius is 0.95 of the smaller half-extent of the window on that plane, so SetWindow must
 * run before any rotation drag. OnBegin resets the state and records the start point. OnMove then
 * updates the rotation quaternion, the pan points or only the last pointer position, depending on
 * its flags, and OnEnd stops the drag. Spin replays the previous rotation scaled by elapsed time.
 */
using Teltazo.SolidsSharp.Core;
using System;
using System.Linq;
using System.Drawing;

namespace Teltazo.VPGATopLevelObjects
{
    [Serializable]
    public class ArcBall
    {
        /// <summary>
        /// Refreshed only when RotationMatrix is read.
        /// </summary>
        private Matrix rotation;

        private Matrix translation;

        private Matrix translationDelta;

        private int width;

        private int height;

        private IwVector2d center;

        private float m_radius;

        private bool isDynamic = true;

        /// <summary>
        /// Fraction of the view-plane radius used as the ball radius, which keeps the sphere inside
        /// the window edge.
        /// </summary>
        private double dArcBallSize = 0.95;

        private Quaternion downQuat;

        private Quaternion nowQuat;

        /// <summary>
        /// Holds the nowQuat from before the latest rotate move; Spin builds its rotation from it.
        /// </summary>
        private Quaternion lastQuat;

        private bool isDragging;

        /// <summary>
        /// Updated by OnBegin and by rotate and zoom moves, but not by pan moves.
        /// </summary>
        System.Drawing.Point m_lastMousePosition;

        System.Drawing.Point m_startingMousePoint;

        /// <summary>
        /// Sphere point for rotation drags, but pan moves overwrite it with a world point.
        /// </summary>
        private IwVector3d downPt;

        private IwVector3d currentPt;

        bool m_spinning;

        /// <summary>Last mouse position processed by OnMove.</summary>
        public System.Drawing.Point LastMousePosition => m_lastMousePosition;
        /// <summary>
        /// Reading this property also stores the result in the rotation field.
        /// </summary>
        public Matrix RotationMatrix => rotation = Matrix.RotationQuaternion(nowQuat);

        public Matrix TranslationMatrix => translation;

        public Matrix TranslationDeltaMatrix => translationDelta;

        public bool IsBeingDragged => isDragging;

        public Quaternion CurrentQuaternion { get { return nowQuat; } set { nowQuat = value; } }

        public bool Spinning { get { return m_spinning; } set { m_spinning = value; } }

        public bool IsDynamic { get { return isDynamic; } }

        public IwVector2d XYDeltaRotation { get; set; } = new IwVector2d(0, 0);

        /// <summary>
        /// Points from the current pan point back to the point under the last recorded pointer
        /// position.
        /// </summary>
        public IwVector3d PanVector => downPt - currentPt;

        public ArcBall()
        {
            // Reset leaves lastQuat untouched, so Spin after Reset still uses the last rotate
            // move.
            Reset();

            downPt = IwVector3d.Zero;
            currentPt = IwVector3d.Zero;
        }

        public static string QuaternionToString(Quaternion quaternion)
        {
            IwVector3d v = quaternion.Axis;

            // The identity quaternion has a zero axis, so the axis is only unitized when its
            // length is not negligible.
            if (v.LengthSquared() > 1e-24)
                v.Unitize();
            double angle = quaternion.Angle;

            return string.Format(
                "Quat Axis = {0},{1},{2}  Angle = {3}",
                v.x, v.y, v.z, angle
            );
        }

        public void Spin(double elapsedTime)
        {
            // Angle is scaled by 8 and by elapsed time: a last angle of 0.1 with elapsedTime 0.5
            // gives 0.4 about the same axis.
            double angle = lastQuat.Angle;
            angle *= 8.0f;
            angle *= elapsedTime;

            IwVector3d v = lastQuat.Axis;

            v.Unitize();

            nowQuat = Quaternion.RotationAxis(v, angle);
        }

        public void Reset()
        {
            downQuat = Quaternion.Identity;
            nowQuat = Quaternion.Identity;
            rotation = Matrix.Identity;
            translation = Matrix.Identity;
            translationDelta = Matrix.Identity;
            isDragging = false;
            m_radius = 1.0f;
        }

        /// <summary>
        /// Return the window coordinates for the given
        /// point on the viewPlane.
        /// </summary>
        /// <param name="viewPlanePoint"></param>
        /// <returns></returns>
        public System.Drawing.Point ViewPlaneToScreen(System.Drawing.Point viewPlanePoint)
        {
            // Builds a world point from the camera's X and Y axes, projects it with an identity
            // model matrix and truncates the result to whole pixels.
            IwAxis2Placement cp = Global.ActiveViewport.CameraPlacement;
            IwVector3d worldPoint = cp.Origin + (cp.XAxis * viewPlanePoint.X) + (cp.YAxis * viewPlanePoint.Y);
            IwMatrix m = new IwMatrix();
            m.MakeIdentity();

            Viewport vp = Global.ActiveViewport;
            worldPoint = worldPoint.Project(
                vp.Height,
                vp.Width,
                m,
                vp.Camera.GetViewTransform64(),
                vp.Camera.GetProjectionTransform64(),
                vp.Camera.IsPerspectiveProjection
                 );

            return new System.Drawing.Point((int)worldPoint.x, (int)worldPoint.y);
        }

        /// <summary>
        /// Convert the window coordinates to a point on the view plane.
        /// </summary>
        /// <param name="screenPointX"></param>
        /// <param name="screenPointY"></param>
        /// <returns></returns>
        public IwVector3d ScreenToViewPlane(int screenPointX, int screenPointY)
        {
            // Use the active viewport's world point on the view plane for the
            // given window position.
            IwVector3d viewPlanePoint = Global.ActiveViewport.GetViewPlaneWorldPoint(
                screenPointX,
                screenPointY);

            IwAxis2Placement a = Global.ActiveViewport.CameraPlacement;
            IwVector3d b = new IwVector3d();
            b.z = 0.0f;

            // Expresses the world point in camera-plane coordinates relative to the camera origin;
            // z is always 0.
            IwVector3d vDelta = viewPlanePoint - a.Origin;
            b.x = vDelta.Dot(a.XAxis);
            b.y = vDelta.Dot(a.YAxis);
            return b;
        }

        public double ViewPlaneRadius()
        {
            // Uses the size stored by SetWindow; with a zero size all three points coincide, the
            // radius is 0 and the assertion fails.
            IwVector3d middleCenter = ScreenToViewPlane(width / 2, height / 2);
            IwVector3d middleBottom = ScreenToViewPlane(width / 2, height);
            IwVector3d rightCenter = ScreenToViewPlane(width, height / 2);

            IwVector3d middleBottomDelta = middleBottom - middleCenter;
            IwVector3d rightCenterDelta = rightCenter - middleCenter;

            double radius = Math.Min(middleBottomDelta.Length(), rightCenterDelta.Length());
            IwAssert.IsTrue(radius != 0.0, "radius != 0.0");
            return radius;
        }

        public double Radius()
        {
            return ViewPlaneRadius() * dArcBallSize;
        }

        public IwVector3d ScreenToVector(double screenPointX, double screenPointY, out double magnitude)
        {
            IwVector3d viewPlanePoint = ScreenToViewPlane((int)screenPointX, (int)screenPointY);

            double r = ViewPlaneRadius();

            // Example: with r * dArcBallSize = 2, point (1,0) gives x = 0.5 and magnitude 0.25, so
            // z = sqrt(0.75) ≈ 0.866 and the returned magnitude is 0.5.
            double x = viewPlanePoint.x / (r * dArcBallSize);
            double y = viewPlanePoint.y / (r * dArcBallSize);
            IwAssert.IsTrue(!double.IsInfinity(x), "!double.IsInfinity(x)");

            double z = 0.0f;
            magnitude = x * x + y * y;

            // Point (4,0) with the same radius gives magnitude 4, so x is scaled by 0.5 to 1 and z
            // stays 0, putting the point on the sphere's rim.
            if (magnitude > 1.0f)
            {
                // outside ball
                double scale = 1.0f / IwMath.Sqrt(magnitude);
                x *= scale;
                y *= scale;
            }
            else
            {
                z = (float)IwMath.Sqrt(1.0 - magnitude);
            }

            // The returned magnitude is the distance before the point was pulled onto the rim, so
            // values above 1 tell the caller the press was outside the ball.
            magnitude = (float)Math.Sqrt(magnitude);

            return new IwVector3d(x, y, z);
        }

        public void SetWindow(int width, int height, float radius)
        {
            this.width = width;
            this.height = height;
            this.m_radius = radius;

            // Uses float division, so an odd width such as 801 gives a center x of 400.5.
            center = new IwVector2d(width / 2.0f, height / 2.0f);
        }

        public void SetWindow(int width, int height)
        {
            SetWindow(width, height, 2.0f);
        }

        public void GetWindow(out float viewportWidth, out float viewportHeight, out float viewportRadius)
        {
            viewportWidth = width;
            viewportHeight = height;
            viewportRadius = m_radius;
            return;
        }

        /// <summary>
        /// Given two points to vectors, return a quaternion that represents
        /// rotating the vector "from" into the vector "to".
        /// </summary>
        /// <param name="from"></param>
        /// <param name="toVector"></param>
        /// <returns></returns>
        public static Quaternion QuaternionFromPointsOnArcBall(IwVector3d from, IwVector3d toVector)
        {
            // The dot product becomes the scalar part and from * toVector supplies the vector
            // part; the result is not normalized here.
            double s = from.Dot(toVector);
            IwVector3d v = from * toVector;

            return new Quaternion(v.x, v.y, v.z, s);
        }

        public void OnBegin(int x, int y, out double magnitude)
        {
            // Clears every quaternion and matrix so that each drag starts from identity.
            downQuat = Quaternion.Identity;
            nowQuat = Quaternion.Identity;
            lastQuat = Quaternion.Identity;
            rotation = Matrix.Identity;
            translation = Matrix.Identity;
            translationDelta = Matrix.Identity;
            isDragging = true;
            downQuat = nowQuat;

            // downPt stays fixed for the whole rotation drag, so each rotate move yields the total
            // rotation since the press, not a step.
            downPt = ScreenToVector(x, y, out magnitude);
            m_lastMousePosition.X = x;
            m_lastMousePosition.Y = y;
            m_startingMousePoint.X = x;
            m_startingMousePoint.Y = y;
        }

        /// <summary>
        /// Return the last mouse location
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        public void GetLastMousePosition(out int x, out int y)
        {
            x = m_lastMousePosition.X;
            y = m_lastMousePosition.Y;
        }

        /// <summary>
        /// Return the starting mouse location (the place where we last
        /// pressed the mouse button).
        /// </summary>
        public void GetStartingMousePosition(out int x, out int y)
        {
            x = m_startingMousePoint.X;
            y = m_startingMousePoint.Y;
        }

        public void OnMove(int x, int y, double t, bool panning, bool zooming)
        {
            if (panning)
            {
                if (isDragging)
                {
                    // Pan moves re-read both world points but leave the last pointer position
                    // alone, so PanVector spans from that recorded position to the current
                    // pointer.
                    currentPt = Global.ActiveViewport.GetViewPlaneWorldPoint(
                        x,
                        y);
                    downPt = Global.ActiveViewport.GetViewPlaneWorldPoint(
                        m_lastMousePosition.X,
                        m_lastMousePosition.Y);
                }

                return;
            }
            else if (zooming)
            {
                // Zoom moves only track the pointer, so a later rotate step measures from the last
                // zoom position.
                if (isDragging)
                {
                    m_lastMousePosition.X = x;
                    m_lastMousePosition.Y = y;
                }

                return;
            }

            if (isDragging)
            {
                double curMag;
                currentPt = ScreenToVector(x, y, out curMag);

                /*The down mouse position is treated as the vector v0  in equation 2.1.
                 * The current mouse position is treated as vector v1 in equation 2.1.
                 * The result is treated as nowQuat
                 */
                Quaternion deltaQuat = QuaternionFromPointsOnArcBall(downPt, currentPt);

                IwAssert.IsTrue((double.IsNaN(deltaQuat.X)) == false);

                // Keeps the previous rotation for Spin before nowQuat is replaced.
                lastQuat = nowQuat;
                nowQuat = deltaQuat;

                IwAxis2Placement a = Global.ActiveViewport.CameraPlacement;

                // Present 2D pointer locations as IwVector3d (z = 0) so a single
                // subtraction path can be used.
                IwVector2d last = new IwVector2d(m_lastMousePosition.X, m_lastMousePosition.Y);
                // Example: a 50-pixel move right in a viewport whose smaller side is 500 gives
                // delta.x = 0.1, which becomes -36 degrees in XYDeltaRotation.
                IwVector3d delta = (IwVector3d)new IwVector2d(x, y) - (IwVector3d)last;
                double minDimension = Math.Min(Global.ActiveViewport.Height, Global.ActiveViewport.Width);

                // Dampen the rotation speed by dividing by the minimum viewport dimension
                delta /= minDimension;

                // Map per-pixel deltas into degrees: 360 degrees per full viewport traversal
                IwVector2d dampenedDelta = new IwVector2d(
                    -delta.x * 360.0,
                    -delta.y * 360.0);

                XYDeltaRotation = dampenedDelta;

                m_lastMousePosition.X = x;
                m_lastMousePosition.Y = y;
            }
        }

        public void OnEnd()
        {
            // Only the flag is cleared; the quaternions and pan points remain, so RotationMatrix
            // and PanVector still reflect the last drag.
            isDragging = false;
        }

    }
}

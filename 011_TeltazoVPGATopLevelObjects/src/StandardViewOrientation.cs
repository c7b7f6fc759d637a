using Teltazo.SolidsSharp.Core;

namespace Teltazo.VPGATopLevelObjects
{
    /// <summary>
    /// A static class used for providing standard view directions.
    /// </summary>
    public static class StandardViewOrientation
    {
        /// <summary>
        /// Generates an IwAxis2Placement for a standard (Top, Bottom, Left,
        /// Right, Front, Back) given a target.
        /// </summary>
        /// <param name="view">A PredefinedViews value that describes the
        /// view direction. </param>
        /// <param name="center">The point object that marks the new target
        /// to look at.</param>
        /// <param name="upAxis">The world up axis the placement is converted to.</param>
        public static IwAxis2Placement Create( PredefinedViews view, IwVector3d center, WorldUpAxis upAxis )
        {
            // The views are first built in a Z-up frame with X and Y axes at the origin, then
            // converted to the requested up axis below.
            IwAxis2Placement temp1 = new IwAxis2Placement();
            switch (view)
            {
                // An unlisted view value leaves temp1 as a default-constructed placement.
                case PredefinedViews.Bottom:
                    temp1.SetCanonical(IwVector3d.Zero,
                        new IwVector3d(-1.0, 0.0, 0.0),
                        new IwVector3d(0.0, 1.0, 0.0));
                    break;

                case PredefinedViews.Back:
                    temp1.SetCanonical(IwVector3d.Zero,
                        new IwVector3d(-1.0, 0.0, 0.0),
                        new IwVector3d(0.0, 0.0, 1.0));
                    break;

                case PredefinedViews.Top:
                    temp1.SetCanonical(IwVector3d.Zero,
                        new IwVector3d(1.0, 0.0, 0.0),
                        new IwVector3d(0.0, 1.0, 0.0));
                    break;

                case PredefinedViews.Iso:
                    // default view.
                    temp1.SetCanonical(IwVector3d.Zero,
                        new IwVector3d(1.0, 0.0, 0.0),
                        new IwVector3d(0.0, 0.0, 1.0));
                    
                    // These rotations are applied in order about fixed axes; changing the order or
                    // the angles gives a different isometric direction.
                    temp1.RotateAboutAxisDegrees(180.0, new IwVector3d(0.0, 0.0, 1.0));
                    temp1.RotateAboutAxisDegrees(30.0, new IwVector3d(1.0, 0.0, 0.0));
                    temp1.RotateAboutAxisDegrees(-150.0, new IwVector3d(0.0, 0.0, 1.0));
                    break;

                case PredefinedViews.Left:
                    temp1.SetCanonical(IwVector3d.Zero,
                       new IwVector3d(0.0, -1.0, 0.0),
                       new IwVector3d(0.0, 0.0, 1.0));
                    break;

                case PredefinedViews.Right:
                    temp1.SetCanonical(IwVector3d.Zero,
                       new IwVector3d(0.0, 1.0, 0.0),
                       new IwVector3d(0.0, 0.0, 1.0));
                    break;

                case PredefinedViews.Front:
                    temp1.SetCanonical(IwVector3d.Zero,
                       new IwVector3d(1.0, 0.0, 0.0),
                       new IwVector3d(0.0, 0.0, 1.0));
                    break;
            }
            // The axes are converted before the placement is built at center, so only directions
            // are remapped and the target point is used as given.
            IwAxis2Placement temp = new IwAxis2Placement();
            temp.SetCanonical( center,
                RenderCoordinateSystem.FromZUp(temp1.XAxis, upAxis),
                RenderCoordinateSystem.FromZUp(temp1.YAxis, upAxis));
            return temp;
        }
    }
}

/*
 * Moves and resizes the plane that is face 1 of a brep, then refreshes the image plane through
 * UpdateImagePlane. The first run copies the untouched plane into originalPlane, and Undo copies
 * its canonical frame, extent and radii back. Update undoes and then re-executes, so every Update
 * starts from that first saved state rather than building on the last result.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Surface;
using Teltazo.VpgaGraphLibrary.InteractiveCommands;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Performance;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public class IwMoveFaceIPO : IwImagePlaneOperation
    {
        /// <summary>
        /// These fields are not serialized, so a deserialized instance holds default values for the
        /// movement, the scale and the saved plane.
        /// </summary>
        [NonSerialized]
        public IwAxis2Placement m_movement;

        [NonSerialized]
        public IwVector3d m_scale;

        [NonSerialized]
        IwBSPlane originalPlane;

        public IwMoveFaceIPO(IwAxis2Placement movement, IwVector3d scale)
        {
            m_movement = movement;
            m_scale = scale;
        }

        protected override IwModelerErrorCodes ExecuteCommandInternal(IwBrep brep)
        {
            IwBSPlane plane = brep.GetFaceFromID(1).Surface as IwBSPlane;
            if (null == originalPlane)
            {
                plane.Copy(out IwSurface surface);
                originalPlane = surface as IwBSPlane;
            }
            // A scale component of exactly 1.0 leaves the plane size alone. Each other component
            // multiplies the radius of whichever canonical axis lies mostly along that world axis
            // (component magnitude above 0.5), checking the X axis first.
            if (m_scale.x != 1.0 || m_scale.y != 1.0 || m_scale.z != 1.0)
            {
                IwAxis2Placement axis2Placement;
                IwExtent2d extent;
                IwVector2d radii;
                plane.GetCanonical(out axis2Placement, out extent, out radii);

                IwVector3d xAxis = axis2Placement.XAxis;
                IwVector3d yAxis = axis2Placement.YAxis;

                // For a plane with X axis (1,0,0) and Y axis (0,0,1), scale (2,1,3) doubles
                // radii.x and triples radii.y; a component along the plane's normal matches
                // neither axis and changes nothing.
                if (m_scale.x != 1.0)
                {
                    if (Math.Abs(xAxis.x) > 0.5)
                    {
                        radii.x *= m_scale.x;
                    }
                    else if (Math.Abs(yAxis.x) > 0.5)
                    {
                        radii.y *= m_scale.x;
                    }
                }

                if (m_scale.y != 1.0)
                {
                    if (Math.Abs(xAxis.y) > 0.5)
                    {
                        radii.x *= m_scale.y;
                    }
                    else if (Math.Abs(yAxis.y) > 0.5)
                    {
                        radii.y *= m_scale.y;
                    }
                }

                if (m_scale.z != 1.0)
                {
                    if (Math.Abs(xAxis.z) > 0.5)
                    {
                        radii.x *= m_scale.z;
                    }
                    else if (Math.Abs(yAxis.z) > 0.5)
                    {
                        radii.y *= m_scale.z;
                    }
                }

                plane.SetCanonical(axis2Placement, extent, radii);
            }

            // Resizing runs first, against the axes of the plane before it moves, and the movement
            // is applied afterward.
            plane.Transform(m_movement);
            UpdateImagePlane(brep);

            return IwModelerErrorCodes.Success;
        }

        public override IwModelerErrorCodes Update(IwBrep brep)
        {
            // Restores the saved plane and re-runs the full operation, so repeated Update calls
            // apply the current movement and scale once.
            Undo(brep);
            ExecuteCommandInternal(brep);
            return IwModelerErrorCodes.Success;
        }

        public override IwModelerErrorCodes Undo(IwBrep brep)
        {
            IwBSPlane plane = brep.GetFaceFromID(1).Surface as IwBSPlane;

            // Before any execution there is no saved plane, so the face is left as it is, but the
            // image plane is still refreshed.
            if (null != originalPlane)
            {
                originalPlane.GetCanonical(out IwAxis2Placement axis2Placement, out IwExtent2d extent, out IwVector2d radii);
                plane.SetCanonical(axis2Placement, extent, radii);
            }
            UpdateImagePlane(brep);

            return IwModelerErrorCodes.Success;
        }
    }
}

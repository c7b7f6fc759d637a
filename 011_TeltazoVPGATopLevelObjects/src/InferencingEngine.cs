/*
 * Snaps a position along a ray onto nearby planes. AddInferenceObject copies each planar face of a
 * brep into a list, placed and scaled by its node. InferenceRay intersects the ray with every
 * stored plane and picks the hit closest to the ray's current point, if it lies within the
 * tolerance. Clear disposes the stored planes and empties the list, so objects must be added again
 * before a later query can find anything.
 */
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;


namespace Teltazo.VPGATopLevelObjects
{
    public class InferencingEngine
    {
        #region data members
        /// <summary>
        /// When false, InferenceRay returns false at once and leaves the parameter as passed in.
        /// </summary>
        private bool inferencingOn;
        #endregion // data members

        #region properties

        /// <summary>
        /// Largest distance between the current point and a plane hit that still counts as a snap;
        /// the test is strict, so a hit at exactly this distance is rejected.
        /// </summary>
        private double inferencingTolerance = 8.0;
        public double InferencingTolerance
        {
            get { return inferencingTolerance; }

            set { inferencingTolerance = value; }


        }

        public bool InferencingOn
        {
            get { return inferencingOn; }
            set
            {
                inferencingOn = value;
            }
        }

        /// <summary>
        /// Holds the plane copies made in AddInferenceObject; Clear disposes them.
        /// </summary>
        private IwTArray<IwSurface> inferenceSurfaces = new();

        #endregion // properties

        #region construction



        #endregion // construction

        #region operations

        /// <summary>
        /// Returns true with the parameter of the nearest qualifying plane hit, otherwise false
        /// with inferencedParameter equal to currentParameter. Example: a ray at the origin with
        /// direction (1,0,0), current parameter 10, and a plane x = 12 give a hit at parameter 12.
        /// Its distance of 2 is under the default tolerance of 8, so 12 is returned.
        /// </summary>
        public bool InferenceRay(IwVector3d rayPoint, IwVector3d rayDirection, double currentParameter, out double inferencedParameter)
        {
            inferencedParameter = currentParameter;
            if (!inferencingOn)
            {
                return false;
            }
            inferencedParameter = currentParameter;
            // Starts above any real distance, so the first hit within tolerance always replaces
            // it.
            double minimumdistance = 1.7976931348623158e+307;
            double nearestParameter = 0.0;
            IwVector3d intersectPoint = rayPoint + currentParameter * rayDirection;

            foreach (IwSurface surface in this.inferenceSurfaces)
            {
                IwBSPlane? plane = surface as IwBSPlane;
                if (plane != null)
                {
                    IwAxis2Placement pl = plane.Position;
                    double parameter;
                    bool parallel;
                    if (IwGeometryUtilities.LinePlaneIntersect(rayPoint, rayDirection, pl.Origin, pl.ZAxis, out parameter, out parallel))
                    {
                        // A parallel ray has no single crossing point, so that plane is skipped.
                        if (!parallel)
                        {
                            IwVector3d keypoint = rayPoint + parameter * rayDirection;
                            double d_b = keypoint.DistanceBetween(intersectPoint);
                            if (d_b < inferencingTolerance && d_b < minimumdistance)
                            {
                                minimumdistance = d_b;
                                nearestParameter = parameter;

                            }


                        }


                    }


                }


            }

            // True only when at least one hit passed the tolerance test above.
            if (minimumdistance < inferencingTolerance)
            {
                inferencedParameter = nearestParameter;
                return true;
            }

            return false;

        }

        #endregion // operations

        #region get/set
        public void Clear()
        {
            // DisposeContents runs before ReSet, while the list still holds the plane copies.
            inferenceSurfaces.DisposeContents();
            inferenceSurfaces.ReSet();

        }

        public void AddInferenceObject(VPGABrepObject brepObject)
        {
            //sketching surfaces come from geometry copy of xforming surface withe nodes combined transform 

            IwBrep? br = brepObject.Brep;
            // A node without a brep adds no planes.
            if (br == null)
            {
                return;
            }
            IwTArray<IwFace> faces = new IwTArray<IwFace>();
            br.GetFaces(faces);
            IwAxis2Placement tmpplacement = brepObject.NodePlacement;
            IwVector3d scaled = brepObject.NodeScale;



            foreach (IwFace face in faces)
            {
                // Each planar face gets its own plane copy, moved and scaled into place, so the
                // source brep is left unchanged; faces on other surfaces are skipped.
                IwBSPlane? facePlane = face.Surface as IwBSPlane;
                if (facePlane == null)
                {
                    continue;
                }
                IwBSPlane plane = new IwBSPlane(facePlane);
                // The copy takes on the node's placement and scale, so hits are measured where the
                // object sits.
                plane.Transform(tmpplacement, scaled);

                this.inferenceSurfaces.Add(plane);
            }

        }

        #endregion // get/set


    }


}

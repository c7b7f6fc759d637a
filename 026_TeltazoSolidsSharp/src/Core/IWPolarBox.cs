using System;
using System.Linq;

using IV = Teltazo.SolidsSharp.Core.IwVector3d;
using SV = Teltazo.SolidsSharp.Core.IwVector2d;
using Range = Teltazo.SolidsSharp.Core.IwExtent2d;

namespace Teltazo.SolidsSharp.Core
{
    #region Description
    /*
        IwPolarBox provides a way to specify a recti-linear region in spherical coordinates.
    This can be thought of as the space bounded by two longitude lines and two latitude lines.
    The latitude lines are in planes defined by one basis vector and the cross of that vector
    with a coordinate vector. The longitude lines are defined similarly with the two basis vectors reversed.
    
    A polar box covers at most 90 degrees around its base vector in each direction; adding a vector
    farther away makes the box unbounded. A polar box starts from a single vector, and its parameter
    space is built up as further vectors are added.
    
    Adding a vector
    EvaluateNormalized
    Intersection test with another polar box, disjoint and cross product returning a new polar box.
 */
    #endregion

    [Serializable]
    public struct IwPolarBox
    {
        //  Constructors/destructors and reinitializers
        public IwPolarBox(IwVector3d crVector) 
        {
            // Constructing from a vector skips the Uninitialized state, so a box built this way is
            // usable straight away. Only Basis0 is unitized; Basis1 and Basis2 keep the raw vector
            // until a second direction is added.
            m_ePolarBoxState = IwPolarBoxState.SinglePoint;                               // Polar box state is set to SinglePoint.
            IwAssert.IsTrue(crVector.LengthSquared() > 1e-24);                             // always add Assert to find situations in which an algorithm stops working
            m_aBasis0 = crVector;                                                         // Set BasisVector0 to crVector.
            m_aBasis0.Unitize();                                                          // Unitize BasisVector0
            m_aBasis1 = crVector;                                                         // Set BasisVector1 to crVector.
            m_aBasis2 = crVector;                                                         // Set BasisVector2 to crVector.
            m_vDomain = new Range();                                                      // Create a new range and init it.
            m_vDomain.Init();
        }

        /// <summary>
        /// Resets the box so the next AddVector3d starts over as a single point. Cross and Union
        /// reset their result boxes by setting the state field directly instead.
        /// </summary>
        public void Initialize()
        {
            m_ePolarBoxState = IwPolarBoxState.Uninitialized;                                       // Put the entity back into uninitialized state.
            m_vDomain.Init();                                                                       // Initialize the range.
            m_aBasis0.Set(0, 0, 0);                                                                 // Set all the members to 0 which corresponds to an uninitalized state.
            m_aBasis1.Set(0, 0, 0);
            m_aBasis2.Set(0, 0, 0);
        }

        //  Accessors
        public Range Domain { get { return m_vDomain; } }

        public IwPolarBoxState PolarBoxStateType { get { return m_ePolarBoxState; } }

        /// <summary>
        /// Maps a direction to (alpha, beta), its angles about Basis1 and Basis2 measured from
        /// Basis0. This is valid only for CircularArc and RegionOfSphere; any other state asserts
        /// and yields (0, 0).
        /// </summary>
        public SV ComputePolarCoord(IV crVector)
        {
            IwAssert.IsTrue(crVector.LengthSquared() > 1e-24);                             // always add Assert to find situations in which an algorithm stops working
            if (m_ePolarBoxState == IwPolarBoxState.CircularArc || m_ePolarBoxState == IwPolarBoxState.RegionOfSphere)
            {
                double alpha = 0, beta = 0;

                //  calculation of alpha
                IV CrossVec = m_aBasis1 * crVector * m_aBasis1;                     // create a cross vector orthogonal to the Basis1
                // A vector parallel to Basis1 has no projection, so its alpha is taken as 0 rather
                // than unitizing a zero vector.
                if (CrossVec.LengthSquared() < 1e-24)                               // if cross vector is 0 -> alpha is also 0
                    alpha = 0;

                else                                                                // calculate the cossine and arc cossine
                {
                    CrossVec.Unitize();
                    double dCos = CrossVec.Dot(m_aBasis0);
                    // Rounding can push a dot product of unit vectors just past 1 or -1, and the
                    // arc cosine would then be undefined.
                    if (dCos > 1) dCos = 1; if (dCos < -1) dCos = -1;               // clamp the value between -1 and 1
                    alpha = IwMath.ArcCosine(dCos);                                 // arc cosine -> alpha value

                    IV eq = m_aBasis0 * CrossVec;                                   // eq : cross product between base vector0 and the normalized cross vector
                    // The arc cosine only gives 0 to pi, so the sign comes from which side of
                    // Basis0 the projection lies on about Basis1.
                    if (eq.Dot(m_aBasis1) < 0)                                      // if it points away from Basis1, alpha is set to negative 
                        alpha = -alpha;
                }

                //  calculation of beta
                IV CrossVec2 = m_aBasis2 * crVector * m_aBasis2;                    // same calculation as for alpha, but in Basis2

                // The same zero-projection guard as for alpha, here for a vector parallel to
                // Basis2.
                if (CrossVec2.LengthSquared() < 1e-24)                              // by default beta is 0
                    beta = 0;

                else                                                                // claculate beta!
                {
                    CrossVec2.Unitize();
                    double dCos2 = CrossVec2.Dot(m_aBasis0);
                    if (dCos2 > 1) dCos2 = 1; if (dCos2 < -1) dCos2 = -1;           // clamp to -1 and 1
                    beta = IwMath.ArcCosine(dCos2);
                    IV eq2 = m_aBasis0 * CrossVec2;
                    if (eq2.Dot(m_aBasis2) < 0)
                        beta = -beta;
                }

                return new SV(alpha, beta);
            }
            IwAssert.Message("Polar Box is not of type that supports polar coordinates.");
            return new SV(0, 0);
        }

        /// <summary>
        /// Tests against the cone axis with its Basis0 component removed. A cone axis parallel to
        /// Basis0 is counted as overlapping.
        /// </summary>
        public bool IsPerpendicularDisjointWithCone(IwVector3d crConeVec, double dConeAngleInRadians)
        {
            // Set up some initialization.
            if (m_ePolarBoxState == IwPolarBoxState.Unbounded)
                return false;                                                       // A polar box with unbounded state is never disjoint.

            IV ConeAxisPerpendicularToBasis0 = m_aBasis0 * crConeVec * m_aBasis0;   // Remove all components on Basis0, so the entire span to cover is perpendicular to Basis0.
            if (ConeAxisPerpendicularToBasis0.LengthSquared() < 1e-24)              // If the cone axis and the Basis0 are parallel, then they intersect somewhere over the entire query cone.
                return false;

            // Call existing routine to handle the remaining cases.
            return IsDisjointWithCone(ConeAxisPerpendicularToBasis0, dConeAngleInRadians);
        }

        /// <summary>
        /// Returns true only when the cone certainly misses the box. Unbounded boxes and failed
        /// angle computations give false, so errors always lean towards overlap.
        /// </summary>
        public bool IsDisjointWithCone(IwVector3d crConeVec, double dConeAngleInRadians)
        {
         
            if (m_ePolarBoxState == IwPolarBoxState.Unbounded)
                return false;                                                           // By definition, an unbounded polar box has to intersect the cone.

            double dDir = m_aBasis0.Dot(crConeVec);                                     // Put vector in the same hemisphere with m_aBasis0
            IV ConeAxis = crConeVec;
            
            // Directions are treated as lines, so the axis is flipped into the hemisphere of
            // Basis0 before its coordinates are taken.
            if (dDir < 0)                                                               // flip the cone vector to be in positive direction
                ConeAxis = -ConeAxis;                                                  

            if (m_ePolarBoxState == IwPolarBoxState.SinglePoint)
            {                                                                           // single point polar box management

                double dAngleBetween;
                try
                {
                    ConeAxis.AngleBetweenInRadians(m_aBasis0, out dAngleBetween);       // get the angular constraint between the cone axis adn Basis0, the single point of this polar box
                }
                catch
                {
                    // If the angle cannot be computed, the cone is assumed to touch the point.
                    return false;                                                       // Query a cone that is too small, assume it hits a single point polar box.
                }
                // Angles are folded into 0 to pi/2, so a vector and its opposite count as the same
                // direction.
                if (dAngleBetween > Math.PI / 2.0)
                {
                    dAngleBetween = Math.PI - dAngleBetween;
                }
                if (dAngleBetween > dConeAngleInRadians)                                // if above the threshold -> ok
                    return true;                                                        // The single point is disjoint.

                return false;                                                           // The single point is on the boundary or inside the cone.
            }
            SV Coord = ComputePolarCoord(ConeAxis);                                     // if not single point, get the polar coordinates of the cone axis
                                
            // Growing the domain by the cone half-angle on both axes turns the cone test into a
            // point-in-rectangle test. For example, with a half-angle of 0.1, the domain
            // [0,0.3]x[0,0] becomes [-0.1,0.4]x[-0.1,0.1].
            Range AugmentedDomain = m_vDomain;                                          // and enlarge the domain to include the entire cone range.
            AugmentedDomain.ExpandAbsolute(dConeAngleInRadians, dConeAngleInRadians);

            if (!AugmentedDomain.ContainsPoint2d(Coord, 1e-12))                         // if enlarged domain includes Coord, it is not disjoint!
                return true;
            return false;
        }

        /// <summary>
        /// The result is conservative: true means proven disjoint, and false means they may
        /// overlap. Directions are treated as lines, so opposite directions count as equal.
        /// </summary>
        public bool AreDisjoint(IwPolarBox crOther)
        {
            // Set up some initialization.
            if (m_ePolarBoxState == IwPolarBoxState.Uninitialized || crOther.m_ePolarBoxState == IwPolarBoxState.Uninitialized)
            {                                                                                       // polar box state cannot be uninitialized
                IwAssert.Message("Polar Boxes cannot be uninitialized.");
                return false;                                                                       // Unitialized polar boxes are never disjoint.
            }
            if (m_ePolarBoxState == IwPolarBoxState.Unbounded || crOther.m_ePolarBoxState == IwPolarBoxState.Unbounded)
                return false;                                                                       // A polar box with unbounded state is never disjoint.
            if (m_ePolarBoxState == IwPolarBoxState.SinglePoint && crOther.m_ePolarBoxState == IwPolarBoxState.SinglePoint)
            {                                                                                       // single point polar boxes are disjoint when basis0 are different
                // Two single points overlap only when their directions are parallel or
                // anti-parallel within a tolerance of about 0.08 degrees.
                if (Math.Abs(m_aBasis0.Dot(crOther.m_aBasis0)) > 0.999999)                          // It is possible that a single point polar box will act
                    return false;                                                                   // slightly differently than a non-unbounded polar box.
                return true;
            }

            // Handle Disjointness due to angular distance between the polar box central vector choices.
            double dCosBetween = m_aBasis0.Dot(crOther.m_aBasis0);                                  // cosine value between the two basis0s
            if (dCosBetween > 1)
                dCosBetween = 1;
            else if (dCosBetween < -1)
                dCosBetween = -1;

            double dAngleBetween = IwMath.ArcCosine(dCosBetween);                                   // value of the angle difference between the basis0

            // Folds the angle between the bases into 0 to pi/2, matching the line-like treatment
            // used elsewhere.
            if (dCosBetween < 0)
                dAngleBetween = Math.PI - dAngleBetween;                                            // this is because the vector of opposite direction is merely got using dCosBetween value,
                                                                                                    // and it needs to return the actual angle value.
            double dSpan1 = 0.0;
            double dSpan2 = 0.0;

            if (m_ePolarBoxState != IwPolarBoxState.SinglePoint)
            {
                SV vDiagonal = m_vDomain.DiagonalVector;                                            // DiagonalVector = 2D vector from Min to Max of a domain.
                dSpan1 = vDiagonal.Length();                                                        // length of this diagonal
            }
            if (crOther.m_ePolarBoxState != IwPolarBoxState.SinglePoint)
            {                                                                                       // Otherwise, it is a SinglePoint.
                dSpan2 = crOther.m_vDomain.DiagonalVector.Length();
            }
            // The diagonal length bounds how far a box reaches from Basis0. If the bases are
            // farther apart than both reaches together, the boxes cannot meet.
            if (dAngleBetween > dSpan1 + dSpan2 + 1e-06)                                            // when the angle between both base vectors > sum of lengths of the diagonals
                return true;

            // For the sake of efficiency, early out if the base vectors are close.
            const double dMinAngle = Math.PI / 16;                                                  // approx 11 degrees
            // Close bases are reported as overlapping without the corner tests below. This can
            // miss a real disjointness, but it never falsely claims one.
            if (dAngleBetween < dMinAngle)
                return false;                                                                       // return it not disjoint

            double SignFilpFactor = 1;                                                              // filp across themidpoint to make them in the same hempishere
            IV m1Normal = this.EvaluateNormalized(0.5, 0.5);                                        // evaluates at parametric center
            IV m2Normal = crOther.EvaluateNormalized(0.5, 0.5);                                     // evaluates at parametric center

            // When the box centres lie in opposite hemispheres, the other box's corners are
            // negated so both sides are measured in the same hemisphere.
            if (m1Normal.Dot(m2Normal) < 0)                                                         // if dot is negative, it denotes next quadrant, which needs to be in the same hemisphere
                SignFilpFactor = -1;


            // Self evaluation, Use vectors from box 2 to evaluate m1.
            if (m_ePolarBoxState != IwPolarBoxState.SinglePoint)                                    // do if not single point.
            {                                                                                       // idea : m1.CreatePolarCoords(m2.VectorList)
                IV[] temp = new IV[4];
                int lNumVectors;
                crOther.GetVectors(out lNumVectors, temp);                                          // Get a copy of vectors 2 on B1
                IwAssert.IsTrue(lNumVectors > 0);

                // The first corner seeds the bounds but is not tested for containment; the loop
                // tests only corners 1 onwards.
                SV Coord = ComputePolarCoord(temp[0] * SignFilpFactor);                             // Calculate the coordinate by computing the first vector

                Range m2BoundsOnm1 = new Range(Coord);                                              // make a domain of m1 to store it

                for (int i = 1; i < lNumVectors; ++i)                                               // Generate the coord for the rest
                {
                    Coord = ComputePolarCoord(temp[i] * SignFilpFactor);

                    if (m_vDomain.ContainsPoint2d(Coord))                                           // by testing if polar box 1 encompasses any of the coord points
                        return false;                                                               // Then somewhere they overlap and they are not disjoint!

                    m2BoundsOnm1.AddPoint2d(Coord);                                                 // Update the existing coord
                }

                // The small padding keeps corners that sit exactly on an edge from being counted
                // as disjoint.
                m2BoundsOnm1.ExpandAbsolute(1e-06, 1e-06);

                if (m2BoundsOnm1.AreDisjoint(m_vDomain))                                            // if the coords are disjoint, then the polar boxes are disjoint
                    return true;
            }

            // Other box's evaluation, Use vectors from box 1 to evaluate for box 2. refer to the comments above!
            if (crOther.m_ePolarBoxState != IwPolarBoxState.SinglePoint)
            {
                IV[] temp1 = new IV[4];
                int lNumVectors1;
                GetVectors(out lNumVectors1, temp1);
                IwAssert.IsTrue(lNumVectors1 > 0);

                SV Coord1 = crOther.ComputePolarCoord(temp1[0] * SignFilpFactor);

                Range m1BoundsOnm2 = new Range(Coord1);
                for (int i = 1; i < lNumVectors1; ++i)
                {
                    Coord1 = crOther.ComputePolarCoord(temp1[i] * SignFilpFactor);

                    if (crOther.m_vDomain.ContainsPoint2d(Coord1))
                        return false;

                    m1BoundsOnm2.AddPoint2d(Coord1);
                }

                m1BoundsOnm2.ExpandAbsolute(1e-06, 1e-06);

                if (m1BoundsOnm2.AreDisjoint(crOther.m_vDomain))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Bounds the cross products of every pair of directions from the two boxes. An
        /// uninitialized or unbounded input makes the result Unbounded, and the result is rebuilt
        /// from scratch on every call.
        /// </summary>
        public void Cross(IwPolarBox crOther, ref IwPolarBox rCrossBox)
        {
            // Set up some initialization.
            if (m_ePolarBoxState == IwPolarBoxState.Uninitialized || crOther.m_ePolarBoxState == IwPolarBoxState.Uninitialized)
            {
                rCrossBox.m_ePolarBoxState = IwPolarBoxState.Unbounded;
                return;
            }
            if (m_ePolarBoxState == IwPolarBoxState.Unbounded || crOther.m_ePolarBoxState == IwPolarBoxState.Unbounded)
            {
                rCrossBox.m_ePolarBoxState = IwPolarBoxState.Unbounded;
                return;
            }
            rCrossBox.m_ePolarBoxState = IwPolarBoxState.Uninitialized;                                 // uninitialize the cross box = reuse it : because they are refference variables.

            // The cross of the two base vectors becomes the result's Basis0. When the bases are
            // parallel, this step is skipped and the first nonzero pairwise cross seeds the box
            // instead.
            IV Cross = m_aBasis0 * crOther.m_aBasis0;                                                    // the cross defines plane of intersection where crossbox is defined.     
            if (Cross.LengthSquared() > 1e-24)                                                           // if the cross value isnt too small, we include this intersection crossbox.
            {
                rCrossBox.AddVector3d(Cross);                                                            // IMPORTANT : add the cross box and initialize the member variables
                if (m_ePolarBoxState == IwPolarBoxState.SinglePoint && crOther.m_ePolarBoxState == IwPolarBoxState.SinglePoint)
                    return;                                                                              // if both are single points, the single cross vector is the result

                // The frame is set directly rather than through AddVector3d, because Basis1 must
                // be this box's Basis0 so the result arcs about it.
                rCrossBox.m_aBasis1 = m_aBasis0;
                rCrossBox.m_aBasis2 = m_aBasis0 * rCrossBox.m_aBasis0;

                rCrossBox.m_ePolarBoxState = IwPolarBoxState.CircularArc;                                // cross product --> creates more tight bound
                rCrossBox.m_vDomain = new Range(new SV(0, 0));
            }

            //  Cross product all vectors.
            IV[] crossList = new IV[4];
            IV[] othersList = new IV[4];                                                                // a soft expectation that they usually are rectangular

            int i1;
            GetVectors(out i1, crossList);
            int i2;
            crOther.GetVectors(out i2, othersList);

            for (int i = 0; i < i1; ++i)
            {
                for (int j = 0; j < i2; ++j)
                {
                    IV result = crossList[i] * othersList[j];

                    // Near-zero cross products from parallel pairs carry no direction and would
                    // trip AddVector3d's zero-vector assert.
                    if (result.LengthSquared() > 1e-24)
                    {
                        rCrossBox.AddVector3d(result);
                    }
                }
            }
        }

        /// <summary>
        /// Maps normalized parameters in 0 to 1 over the domain back to a unit direction: first a
        /// rotation by alpha towards Basis2, then by -beta towards Basis1. A single point ignores
        /// the parameters.
        /// </summary>
        public IV EvaluateNormalized(double dAlpha, double dBeta)
        {
            IwAssert.IsTrue(m_ePolarBoxState == IwPolarBoxState.CircularArc || m_ePolarBoxState == IwPolarBoxState.RegionOfSphere || m_ePolarBoxState == IwPolarBoxState.SinglePoint);
            if (m_ePolarBoxState == IwPolarBoxState.SinglePoint)                                        // in the case of single point polar box state, return Basis0 since there is no domain!
            {
                return m_aBasis0;
            }
            SV Coord = m_vDomain.Evaluate(dAlpha, dBeta);                                               // evaluate the domain	
            IV Temp = m_aBasis0;

            // Skipping the rotation at near-zero angles returns Basis0 exactly, with no rounding
            // noise.
            if (Math.Abs(Coord.x) > 1e-12)
            {
                Temp = Math.Cos(Coord.x) * m_aBasis0 + Math.Sin(Coord.x) * m_aBasis2;
            }
            IV Result = Temp;

            if (Math.Abs(Coord.y) > 1e-12)
            {
                Result = Math.Cos(-Coord.y) * Temp + Math.Sin(-Coord.y) * m_aBasis1;
            }
            return Result;
        }

        /// <summary>
        /// Grows the box to contain a direction. The state moves from Uninitialized to SinglePoint
        /// to CircularArc to RegionOfSphere, and ends at Unbounded once a point lies more than 90
        /// degrees out or opposite the base.
        /// </summary>
        public void AddVector3d(IwVector3d crVectorToAdd)
        {
            IwAssert.NotZeroVector(crVectorToAdd);
            if (m_ePolarBoxState == IwPolarBoxState.Uninitialized)                                               // if it is uninitialized,
            {
                m_ePolarBoxState = IwPolarBoxState.SinglePoint;                                             // Polar box state is changed to a SinglePoint
                m_vDomain = new Range(new SV(0, 0));                                                        // Domain is changed to (0,0)
                m_aBasis0 = crVectorToAdd;
                m_aBasis0.Unitize();                                                                        // Base Vector is normalized 
                return;
            }
            if (m_ePolarBoxState == IwPolarBoxState.SinglePoint)                                            // if it is SinglePoint,
            {
                IV vCross = crVectorToAdd * m_aBasis0;                                                       // the cross value between old base vector and new base vector
                // A vector parallel to Basis0 leaves the box unchanged. An anti-parallel one,
                // meaning a dot product below 1e-12, makes it Unbounded.
                if (vCross.Length() < 1e-12)                                                                 // when it is small
                {
                    if (m_aBasis0.Dot(crVectorToAdd) < 1e-12)                                                // and the new vector points the opposite way,
                    {
                        m_ePolarBoxState = IwPolarBoxState.Unbounded;                                       // the box is set to be unbounded.
                        return;
                    }
                }
                else                                                                                        // when the cross value is bigger 
                {
                    vCross.Unitize();
                    m_aBasis1 = vCross;
                    // Basis2 is placed in the plane of Basis0 and the new vector, so that vector
                    // gets beta 0 and the box starts as an arc.
                    m_aBasis2 = vCross * m_aBasis0;
                    m_aBasis2.Unitize();

                    m_ePolarBoxState = IwPolarBoxState.CircularArc;                                         // either circular arc or region of sphere.
                    m_vDomain = new Range(new SV(0, 0));

                    SV Coord = ComputePolarCoord(crVectorToAdd);                                            // and get the new valid coordinate using computePolarCoord
                    m_vDomain.AddPoint2d(Coord);                                                            // add it to the domain

                    return;
                }
                return;
            }
            if (m_ePolarBoxState == IwPolarBoxState.CircularArc || m_ePolarBoxState == IwPolarBoxState.RegionOfSphere)
            {
                SV Coord = ComputePolarCoord(crVectorToAdd);

                // A beta above 1e-6 takes the point off the arc's great circle, so the box becomes
                // two-dimensional.
                if (Math.Abs(Coord.y) > 1e-06)                                                             // if the new point leaves the plane of the arc,
                {
                    m_ePolarBoxState = IwPolarBoxState.RegionOfSphere;                                      // then the polar box becomes a region of sphere.
                }
                double dHalfPi = IwMath.DegreesToRadians(90.0);

                // Beyond 90 degrees, the angle coordinates no longer describe a convex region, so
                // the box gives up and becomes Unbounded.
                if (Math.Abs(Coord.x) > dHalfPi)                                                            // Add point is more than 90 degrees away
                {
                    m_ePolarBoxState = IwPolarBoxState.Unbounded;                                           // then it is unbounded
                    return;
                }
                else if (Math.Abs(Coord.y) > dHalfPi)                                                       // same with above
                {
                    m_ePolarBoxState = IwPolarBoxState.Unbounded;
                    return;
                }
                m_vDomain.AddPoint2d(Coord);
                return;
            }
            if (m_ePolarBoxState != IwPolarBoxState.Unbounded)
            {
                IwAssert.Fails();
            }
        }

        /// <summary>
        /// The caller's array must hold at least 4 entries. The corners come out in order around
        /// the domain: 1 for a point, 2 for an arc end to end, 4 for a region. Unbounded or
        /// uninitialized boxes assert.
        /// </summary>
        public void GetVectors(out int rlNumVectors, IwVector3d[] sVectors)
        {
            //  Check whether in bad state.
            if ((m_ePolarBoxState == IwPolarBoxState.Uninitialized) || m_ePolarBoxState == IwPolarBoxState.Unbounded)
            {
                IwAssert.Fails();
            }

            //  Output sVectors based on polar box state.
            if (m_ePolarBoxState == IwPolarBoxState.SinglePoint)
            {
                rlNumVectors = 1;
                sVectors[0] = m_aBasis0;
                return;
            }

            if (m_ePolarBoxState == IwPolarBoxState.CircularArc)
            {
                rlNumVectors = 2;
                sVectors[0] = EvaluateNormalized(0, 0);
                sVectors[1] = EvaluateNormalized(1, 1);
                return;
            }

            //  Otherwise, it's a RegionOfSphere.
            rlNumVectors = 4;
            sVectors[0] = EvaluateNormalized(0, 0);
            sVectors[1] = EvaluateNormalized(1, 0);
            sVectors[2] = EvaluateNormalized(1, 1);
            sVectors[3] = EvaluateNormalized(0, 1);
        }

        /// <summary>
        /// True when some direction in the box may be perpendicular to the test vector. This holds
        /// if any corner is within 1e-4 of perpendicular, or if corners fall on both sides of the
        /// perpendicular plane. Unbounded or uninitialized boxes always report true.
        /// </summary>
        public bool HasPerpendicularToVector(IwVector3d crVectorToTest)
        {
            IV[] sVectors = new IV[4];

            if ((m_ePolarBoxState == IwPolarBoxState.Uninitialized) || m_ePolarBoxState == IwPolarBoxState.Unbounded)
            {
                return true;
            }

            int rlNumVectors;
            GetVectors(out rlNumVectors, sVectors);

            int iToBeginWith = 0;
            if (rlNumVectors == 1)
            {
                // A single point gets a looser 1e-3 tolerance than the corners of larger boxes.
                if ((Math.Abs(sVectors[0].Dot(crVectorToTest))) < 1e-3)
                    return true;
            }

            for (int i = 0; i < rlNumVectors; ++i)
            {
                if (Math.Abs(sVectors[i].Dot(crVectorToTest)) < 1e-4)           // Check if it's too close to a perpendicular.
                {
                    return true;                                                // The candidate vector is diodulously close to a perpendicular.
                }

                if (sVectors[i].Dot(crVectorToTest) > 1e-4)                     // Check whether we got the same result across the vectors in the list.
                {
                    if (iToBeginWith < 0)
                        return true;

                    if (iToBeginWith == 0)
                        iToBeginWith = 1;
                }

                if (sVectors[i].Dot(crVectorToTest) < -1e-4)
                {
                    if (iToBeginWith > 0)
                        return true;

                    if (iToBeginWith == 0)
                        iToBeginWith = -1;
                }
            }

            return false;
        }

        /// <summary>
        /// The result is built around the sum of both base vectors, which points midway between
        /// them. It then grows by every corner of both boxes and becomes Unbounded if any corner
        /// lies over 90 degrees away.
        /// </summary>
        public void Union(IwPolarBox crOther, ref IwPolarBox crResult)
        {
            if (m_ePolarBoxState == IwPolarBoxState.Unbounded || crOther.m_ePolarBoxState == IwPolarBoxState.Unbounded)
            {
                crResult.m_ePolarBoxState = IwPolarBoxState.Unbounded;
                return;
            }
            // Create a combined_X_vector.
            IV combined_X_Vector = m_aBasis0 + crOther.m_aBasis0;
            // Opposite base vectors sum to zero, which leaves no middle direction, so the union is
            // Unbounded.
            if (combined_X_Vector.LengthSquared() < 1e-24)
            {
                crResult.m_ePolarBoxState = IwPolarBoxState.Unbounded;
                return;
            }

            // Now generate a basis on that vector.
            crResult.m_ePolarBoxState = IwPolarBoxState.Uninitialized;
            crResult.AddVector3d(combined_X_Vector);

            IV[] Vecs = new IV[4];
            int numVecs;
            GetVectors(out numVecs, Vecs);
            for (int i = 0; i < numVecs; ++i)
            {
                crResult.AddVector3d(Vecs[i]);
            }

            crOther.GetVectors(out numVecs, Vecs);
            for (int i = 0; i < numVecs; ++i)
            {
                crResult.AddVector3d(Vecs[i]);
            }
        }

        /// <summary>
        /// Compares boxes by the diagonal length of their domains. An unbounded box beats any
        /// bounded one, and any box other than a single point beats a single point. Ties, and two
        /// unbounded boxes, return false.
        /// </summary>
        public bool HasLargerSpan(IwPolarBox crOther)
        {
            if (m_ePolarBoxState == IwPolarBoxState.Uninitialized || crOther.m_ePolarBoxState == IwPolarBoxState.Uninitialized)
            {
                IwAssert.Message("Unitialized polar box never has a larger span.");
                return false;
            }
            if (m_ePolarBoxState == IwPolarBoxState.Unbounded && crOther.m_ePolarBoxState == IwPolarBoxState.Unbounded)
            {
                return false;                                                                       // Sadly, the comparison by span is ambiguous.
            }
            if (m_ePolarBoxState == IwPolarBoxState.Unbounded)
            {
                return true;
            }
            if (crOther.m_ePolarBoxState == IwPolarBoxState.Unbounded)
            {
                return false;
            }
            if (m_ePolarBoxState == IwPolarBoxState.SinglePoint && crOther.m_ePolarBoxState == IwPolarBoxState.SinglePoint)
            {
                return false;
            }
            if (crOther.m_ePolarBoxState == IwPolarBoxState.SinglePoint)
            {
                return true;                                                                        // This polar box is bigger since the other is a single point.
            }

            double dSpan1 = 0.0;
            double dSpan2 = 0.0;

            if (m_ePolarBoxState != IwPolarBoxState.SinglePoint)
            {
                SV vDiagonal = m_vDomain.DiagonalVector;
                dSpan1 = vDiagonal.Length();
            }
            if (crOther.m_ePolarBoxState != IwPolarBoxState.SinglePoint)
            {
                dSpan2 = crOther.m_vDomain.DiagonalVector.Length();
            }

            if (dSpan1 > dSpan2)                                                                    // if definition of this polar box is bigger, then return true!
                return true;
            return false;
        }

        /// <summary>
        /// Draws the four domain edges as unit vectors offset by the centre, with 20 segments per
        /// edge. The vertex list is not cleared between edges, so each polyline also includes the
        /// edges drawn before it.
        /// </summary>
        public void Draw(IwVector3d crCenter)
        {
            if ((m_ePolarBoxState == IwPolarBoxState.Uninitialized) || m_ePolarBoxState == IwPolarBoxState.Unbounded)
                return;

            const int miNumSegments = 20;
            int iVertex;

            IwTArray<IwVector3d> sVerticies = new IwTArray<IwVector3d>(miNumSegments + 5);
            for (iVertex = 0; iVertex <= miNumSegments; ++iVertex)                          // trace the first edge of the domain
            {
                double aEval = (1.0 * iVertex) / miNumSegments;
                IwVector3d vWorking = EvaluateNormalized(aEval, 0);
                if (iVertex == 0)
                {
                    vWorking.Draw(crCenter);
                }
                sVerticies.Add(vWorking + crCenter);                                        // vertices are placed relative to the center
            }
            Gfx.DrawPolyLine(sVerticies);                                                   // draw the edges traced so far

            for (iVertex = 0; iVertex <= miNumSegments; ++iVertex)                          
            {
                double bEval = (1.0 * iVertex) / miNumSegments;
                IwVector3d vWorking = EvaluateNormalized(1, bEval);
                if (iVertex == 0)
                {
                    vWorking.Draw(crCenter);
                }
                sVerticies.Add(vWorking + crCenter);
            }
            Gfx.DrawPolyLine(sVerticies);

            for (iVertex = 0; iVertex <= miNumSegments; ++iVertex)
            {
                double aEval = 1.0 - (1.0 * iVertex) / miNumSegments;
                IwVector3d vWorking = EvaluateNormalized(aEval, 1);
                if (iVertex == 0)
                {
                    vWorking.Draw(crCenter);
                }
                sVerticies.Add(vWorking + crCenter);
            }
            Gfx.DrawPolyLine(sVerticies);

            for (iVertex = 0; iVertex <= miNumSegments; ++iVertex)
            {
                double bEval = 1.0 - (1.0 * iVertex) / miNumSegments;
                IwVector3d vWorking = EvaluateNormalized(0, bEval);
                if (iVertex == 0)
                {
                    vWorking.Draw(crCenter);
                }
                sVerticies.Add(vWorking + crCenter);
            }
            Gfx.DrawPolyLine(sVerticies);
        }

        //  Data Acess
        Range m_vDomain;
        IwPolarBoxState m_ePolarBoxState;
        //  Basis
        IV m_aBasis0;
        IV m_aBasis1;
        IV m_aBasis2;
    }
}

using System;
using System.Linq;
using System.Text;
using System.Xml.Serialization;





namespace Teltazo.SolidsSharp.Core
{
    /// <summary>
    /// Represent an extent in 3 dimensions. This extent can be rotated.
    /// </summary>
    [Serializable]
    public struct IwExtent3d
    {
        /// <summary>
        /// The min vec
        /// </summary>
        private IwVector3d m_vMin;
        /// <summary>
        /// The max vec
        /// </summary>
        private IwVector3d m_vMax;

        /// <summary>
        /// Initializes a new instance of the <see cref="IwExtent3d" /> struct.
        /// </summary>
        /// <param name="min">The minimum.</param>
        /// <param name="max">The maximum.</param>
        public IwExtent3d(IwVector3d min, IwVector3d max)
        {
            // The caller must pass min <= max on every axis. Nothing is swapped or corrected, and
            // only the assertion checks this.
            m_vMin = min;
            m_vMax = max;
          
            IwAssert.IsTrue(IsValid());
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="IwExtent3d" /> struct.
        /// </summary>
        /// <param name="startPoint">The start point.</param>
        public IwExtent3d(IwVector3d startPoint)
        {
            // This is a degenerate box holding a single point. It is valid and not empty, so later
            // AddPoint3d calls grow it from there.
            m_vMin = startPoint;
            m_vMax = startPoint;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="IwExtent3d" /> struct.
        /// </summary>
        /// <param name="original">The original.</param>
        public IwExtent3d(IwExtent3d original)
        {
            m_vMin = original.m_vMin;
            m_vMax = original.m_vMax;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="IwExtent3d" /> struct.
        /// </summary>
        /// <param name="bMakeEmpty">if set to <c>true</c> [b make empty].</param>
        public IwExtent3d(bool bMakeEmpty)
        {
            // With false, the box is a zero-sized point at the origin, not the empty extent. Use
            // true before accumulating points.
            m_vMin = new IwVector3d();
            m_vMax = new IwVector3d();

            if(bMakeEmpty)
            {
                Init();
            }
        }

        /// <summary>
        /// The shared empty extent
        /// </summary>
        private static IwExtent3d s_empty = new IwExtent3d(true);
        
        /// <summary>
        /// Gets the minimum.
        /// </summary>
        /// <value>
        /// The minimum.
        /// </value>
        public IwVector3d Min { get { return m_vMin; } }

        /// <summary>
        /// Gets the maximum.
        /// </summary>
        /// <value>
        /// The maximum.
        /// </value>
        public IwVector3d Max { get { return m_vMax; } }

        /// <summary>
        /// Gets an empty extent.
        /// </summary>
        /// <value>
        /// The empty.
        /// </value>
        public static IwExtent3d Empty
        {
            get
            {
                
                // The struct is returned by value, so a caller changing the result never alters
                // the shared instance.
                return s_empty;
            }

            
        }


        /// <summary>
        /// Gets a value indicating whether this instance is empty.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is empty; otherwise, <c>false</c>.
        /// </value>
        public bool IsEmpty
        {
            get
            {
                // This matches the sentinel values that Init writes.
                if(Min.x == 1.7976931348623158e+307 && Min.y == 1.7976931348623158e+307 && Max.x == -1.7976931348623158e+307 && Max.y == -1.7976931348623158e+307)
                    return true;
                else
                    return false;
            } 

        }


        /// <summary>
        /// Mark this extent as empty.
        /// </summary>
        public void Init()
        {
            // Min is set far above max, so the extent is inverted and IsValid is false. The first
            // AddPoint3d or AddExtent3d then replaces both bounds.
            m_vMin.x = m_vMin.y = m_vMin.z = 1.7976931348623158e+307;
            m_vMax.x = m_vMax.y = m_vMax.z = -1.7976931348623158e+307;
        }

        /// <summary>
        /// Surfaces the area.
        /// </summary>
        /// <returns>surface area in squared units</returns>
        public double SurfaceArea()
        {
            // Each face pair contributes twice its area. For a 1 x 2 x 3 box this is 2*2 + 2*6 +
            // 2*3 = 22.
            var diagonalVector = DiagonalVector;
            return 2 * diagonalVector.x * diagonalVector.y + 2 * diagonalVector.y * diagonalVector.z + 2 * diagonalVector.x * diagonalVector.z;
        }

        /// <summary>
        /// Update extent. Add a 3d point to the Extent
        /// </summary>
        /// <param name="rPoint">The r point.</param>
        public void AddPoint3d(IwVector3d rPoint)
        {
            // Each axis is updated on its own. On an extent emptied by Init, the first point sets
            // min and max to that point.
            if (rPoint.x < m_vMin.x) m_vMin.x = rPoint.x;
            if (rPoint.y < m_vMin.y) m_vMin.y = rPoint.y;
            if (rPoint.z < m_vMin.z) m_vMin.z = rPoint.z;

            if (rPoint.x > m_vMax.x) m_vMax.x = rPoint.x;
            if (rPoint.y > m_vMax.y) m_vMax.y = rPoint.y;
            if (rPoint.z > m_vMax.z) m_vMax.z = rPoint.z;

        }


        /// <summary>
        /// Determines whether this instance is valid.
        /// </summary>
        /// <returns></returns>
        public bool IsValid()
        {
            // An empty extent fails this test, and so does any inverted axis. Zero-thickness axes
            // pass.
            if (m_vMin.x <= m_vMax.x && m_vMin.y <= m_vMax.y && m_vMin.z <= m_vMax.z)
                return true;
            return false;
        }


        /// <summary>
        /// Determines whether the specified r point contains the point.
        /// </summary>
        /// <param name="rPoint">The r point.</param>
        /// <param name="d3dTolerance">extend the extent by the tolerance</param>
        /// <returns></returns>
        public Boolean ContainsPoint3d(IwVector3d rPoint, Double d3dTolerance)
        {
            bool bContains = true;

            // A positive tolerance grows the box on every side and a negative one shrinks it.
            // Points exactly on the boundary count as inside.
            if (rPoint.x + d3dTolerance < m_vMin.x)
                bContains = false;
            else if (rPoint.y + d3dTolerance < m_vMin.y)
                bContains = false;
            else if (rPoint.z + d3dTolerance < m_vMin.z)
                bContains = false;

            if (rPoint.x - d3dTolerance > m_vMax.x)
                bContains = false;
            else if (rPoint.y - d3dTolerance > m_vMax.y)
                bContains = false;
            else if (rPoint.z - d3dTolerance > m_vMax.z)
                bContains = false;


            return bContains;
        }

        /// <summary>
        /// Return all eight possible 3d points
        /// </summary>
        /// <param name="corners">The corners.</param>
        public void ComputeEightCorners(IwVector3d[] corners)
        {
            // The array must hold at least 8 entries. Corner i,j,k goes to index 4i + 2j + k, so
            // index 0 is Min and index 7 is Max.
            IwVector3d point;
            int computedCorners = 0;
            for (int i = 0; i < 2; i++)
            {
                var normalizedX = i * 1.0;
                for (int j = 0; j < 2; j++)
                {
                    var normalizedY = j * 1.0;
                    for (int k = 0; k < 2; k++)
                    {
                        var normalizedZ = k * 1.0;
                        point = Evaluate(normalizedX, normalizedY, normalizedZ);
                        corners[computedCorners++] = point;
                    }
                }
            }
        }


        /// <summary>
        /// Determines whether the specified <see cref="object" />, is equal to this instance.
        /// </summary>
        /// <param name="obj">The object to compare with the current object.</param>
        /// <returns>
        ///   <c>true</c> if the specified <see cref="Object" /> is equal to this instance; otherwise, <c>false</c>.
        /// </returns>
		public override bool Equals(Object obj)
        {
            if(obj == null)
            {
                return false;
            }

            if(!(obj is IwExtent3d))
            {
                return false;
            }

            var other = (IwExtent3d)obj;
            if(Min.Equals(other.Min))
            {
                if(Max.Equals(other.Max))
                {
                    return true;
                }
            }

            return false;
        }


        /// <summary>
        /// Returns a hash code for this instance.
        /// </summary>
        /// <returns>
        /// A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table. 
        /// </returns>
		public override int GetHashCode()
        {
            // Equal extents have equal component hashes and so equal sums, which keeps this
            // consistent with Equals.
            return m_vMin.GetHashCode() + m_vMax.GetHashCode();
        }


        /// <summary>
        /// Sets the minimum maximum. Does nothing when min/max are inconsistent
        /// </summary>
        /// <param name="rMin">The r minimum.</param>
        /// <param name="rMax">The r maximum.</param>
        public void SetMinMax(IwVector3d rMin, IwVector3d rMax)
        {

            // If any axis is inverted, this extent is left unchanged.
            if (rMin.x > rMax.x || rMin.y > rMax.y || rMin.z > rMax.z)
            {
                IwAssert.IsTrue(false);
                return;
            }

            m_vMin = rMin;
            m_vMax = rMax;
        }
        /// <summary>
        /// Determines whether the extents are disjoint when the other one is expanded.
        /// </summary>
        /// <param name="other">The other.</param>
        /// <param name="expansion">The expansion.</param>
        /// <returns></returns>
        public bool AreDisjointBy(ref IwExtent3d other, double expansion)
        {

            bool notDisjoint = false;

            // This returns true when the boxes are separated on some axis by more than the
            // expansion. Touching or overlapping within the expansion returns false.
            if (m_vMin.x > other.m_vMax.x + expansion)
                notDisjoint = true;
            else if (m_vMin.y > other.m_vMax.y + expansion)
                notDisjoint = true;
            else if (m_vMin.z > other.m_vMax.z + expansion)
                notDisjoint = true;

            else if (m_vMax.x < other.m_vMin.x - expansion)
                notDisjoint = true;
            else if (m_vMax.y < other.m_vMin.y - expansion)
                notDisjoint = true;
            else if (m_vMax.z < other.m_vMin.z - expansion)
                notDisjoint = true;


            return notDisjoint;
        }

        /// <summary>
        /// Determines whether the extents are disjoint.
        /// </summary>
        /// <param name="crOther">The cr other.</param>
        /// <returns></returns>
        public bool AreDisjoint(IwExtent3d crOther)
        {
            bool notDisjoint = false;

            // This returns true when the boxes are separated on some axis. Boxes that share only a
            // face, edge or corner return false.
            if (m_vMin.x > crOther.m_vMax.x)
                notDisjoint = true;
            else if (m_vMin.y > crOther.m_vMax.y)
                notDisjoint = true;
            else if (m_vMin.z > crOther.m_vMax.z)
                notDisjoint = true;

            else if (m_vMax.x < crOther.m_vMin.x)
                notDisjoint = true;
            else if (m_vMax.y < crOther.m_vMin.y)
                notDisjoint = true;
            else if (m_vMax.z < crOther.m_vMin.z)
                notDisjoint = true;

            return notDisjoint;


        }

        /// <summary>
        /// Extent is inside other
        /// </summary>
        /// <param name="crOther">The cr other.</param>
        /// <returns></returns>
        public bool IsContainedBy(IwExtent3d crOther)
        {
            bool isInside = true;

            // Shared boundaries count as contained, so an extent is contained by itself.
            if (m_vMin.x < crOther.m_vMin.x)
                isInside = false;
            else if (m_vMin.y < crOther.m_vMin.y)
                isInside = false;
            else if (m_vMin.z < crOther.m_vMin.z)
                isInside = false;

            if (m_vMax.x > crOther.m_vMax.x)
                isInside = false;
            else if (m_vMax.y > crOther.m_vMax.y)
                isInside = false;
            else if (m_vMax.z > crOther.m_vMax.z)
                isInside = false;


            return isInside;
        }
        /// <summary>
        /// Interpolate uniformly in all directions and return a 3D point.
        /// </summary>
        /// <param name="dNormalizedX">The d normalized x.</param>
        /// <param name="dNormalizedY">The d normalized y.</param>
        /// <param name="dNormalizedZ">The d normalized z.</param>
        /// <returns></returns>
        /// <remarks>With no arguments it gives the center of the box.</remarks>
        public IwVector3d Evaluate(double dNormalizedX = 0.5, double dNormalizedY = 0.5, double dNormalizedZ = 0.5)
        {
            IwVector3d rPoint;
            // A value of 0 gives min and 1 gives max on each axis. Values outside 0..1 extrapolate
            // beyond the box.
            rPoint.x = m_vMin.x + dNormalizedX * (m_vMax.x - m_vMin.x);
            rPoint.y = m_vMin.y + dNormalizedY * (m_vMax.y - m_vMin.y);
            rPoint.z = m_vMin.z + dNormalizedZ * (m_vMax.z - m_vMin.z);
            return rPoint;
        }
        /// <summary>
        /// Return the center point of the bounding box
        /// </summary>
        /// <returns></returns>
        public IwVector3d Center()
        {
            IwVector3d rCenter;
            rCenter.x = (m_vMax.x + m_vMin.x) / 2.0;
            rCenter.y = (m_vMax.y + m_vMin.y) / 2.0;
            rCenter.z = (m_vMax.z + m_vMin.z) / 2.0;
            return rCenter;
        }
        /// <summary>
        /// ReCenters the bounding box.
        /// </summary>
        /// <param name="centerBox">The center box.</param>
        /// <returns></returns>
        public IwExtent3d ReCenterBoundingBox(IwExtent3d centerBox)
        {
            // The center of centerBox stays fixed. Each axis of this extent grows until it is
            // symmetric about that center, and the larger of the two distances wins. For x in [0,
            // 10] with center 2: |0-2| = 2 and |10-2| = 8, so the point x = 2-8 = -6 is added,
            // giving [-6, 10], which is centered on 2.
            IwVector3d centerPointToBbox = centerBox.Evaluate(0.5, 0.5, 0.5);
            double minX = this.Min.x, maxX = this.Max.x;
            double minY = this.Min.y, maxY = this.Max.y;
            double minZ = this.Min.z, maxZ = this.Max.z;
            double centerPointX = centerPointToBbox.x;
            double centerPointY = centerPointToBbox.y;
            double centerPointZ = centerPointToBbox.z;
            double distToAdd;
            
            // This holds the center point. Only the axis being handled is moved in each step, so
            // each AddPoint3d changes one coordinate and leaves the others inside the box.
            IwVector3d bbox = centerBox.Evaluate(0.5, 0.5, 0.5);
            if (Math.Abs(minX - centerPointX) > Math.Abs(maxX - centerPointX))
            {
                distToAdd = Math.Abs(minX - centerPointX);
                bbox.x = centerPointX + distToAdd;
                AddPoint3d(bbox);
            }
            else
            {
                distToAdd = Math.Abs(maxX - centerPointX);
                bbox.x = centerPointX - distToAdd;
                AddPoint3d(bbox);
            }
            
            if (Math.Abs(minY - centerPointY) > Math.Abs(maxY - centerPointY))
            {
                distToAdd = Math.Abs(minY - centerPointY);
                bbox.y = centerPointY + distToAdd;
                AddPoint3d(bbox);
            }
            else
            {
                distToAdd = Math.Abs(maxY - centerPointY);
                bbox.y = centerPointY - distToAdd;
                AddPoint3d(bbox);
            }
            
            if (Math.Abs(minZ - centerPointZ) > Math.Abs(maxZ - centerPointZ))
            {
                distToAdd = Math.Abs(minZ - centerPointZ);
                bbox.z = centerPointZ + (distToAdd);
                AddPoint3d(bbox);
            }
            else
            {
                distToAdd = Math.Abs(maxZ - centerPointZ);
                bbox.z = centerPointZ - distToAdd;
                AddPoint3d(bbox);
            }
           
            // This extent is changed in place. Because this is a struct, the caller also gets a
            // separate copy of the result.
            return this;

        }
        /// <summary>
        /// Invert the specified cr3 d point.
        /// </summary>
        /// <param name="cr3DPoint"></param>
        /// <returns></returns>
        public IwVector3d Invert(IwVector3d cr3DPoint)
        {
            // This is the inverse of Evaluate and maps the box to the unit cube. A zero-width axis
            // divides by zero and gives infinity or NaN for that coordinate.
            var rPoint = new IwVector3d(cr3DPoint - m_vMin);
            var extentVector = new IwVector3d(m_vMax - m_vMin);

            rPoint.x /= extentVector.x;
            rPoint.y /= extentVector.y;
            rPoint.z /= extentVector.z;

            // The assertion fires for any point outside the box, but the unclamped value is still
            // returned.
            if (rPoint.x < 0.0 || rPoint.x > 1.0 ||
                 rPoint.y < 0.0 || rPoint.y > 1.0 ||
                 rPoint.z < 0.0 || rPoint.z > 1.0)
            {
                IwAssert.Fails();
            }
            return rPoint;
        }
        /// <summary>
        /// Update the extent using the other one.
        /// </summary>
        /// <param name="crOther"></param>
        public void AddExtent3d(IwExtent3d crOther)
        {
            // Each axis takes the lower min and the higher max. Adding an empty extent leaves this
            // one unchanged.
            if (crOther.m_vMin.x < m_vMin.x)
                m_vMin.x = crOther.m_vMin.x;
            if (crOther.m_vMin.y < m_vMin.y)
                m_vMin.y = crOther.m_vMin.y;
            if (crOther.m_vMin.z < m_vMin.z)
                m_vMin.z = crOther.m_vMin.z;
            if (crOther.m_vMax.x > m_vMax.x)
                m_vMax.x = crOther.m_vMax.x;
            if (crOther.m_vMax.y > m_vMax.y)
                m_vMax.y = crOther.m_vMax.y;
            if (crOther.m_vMax.z > m_vMax.z)
                m_vMax.z = crOther.m_vMax.z;
        }
        /// <summary>
        /// Stores the union of this extent and 'extent' in the extent pointed to be 'result'
        /// </summary>
        /// <param name="crOther"></param>
        /// <param name="rResult"></param>
        public void Union(IwExtent3d crOther, ref IwExtent3d rResult)
        {
            // rResult may alias neither operand safely only if copies are taken. Both are passed
            // by value, so writing rResult does not disturb the inputs.
            rResult.m_vMin.x = Math.Min(m_vMin.x, crOther.m_vMin.x);
            rResult.m_vMax.x = Math.Max(m_vMax.x, crOther.m_vMax.x);
            rResult.m_vMin.y = Math.Min(m_vMin.y, crOther.m_vMin.y);
            rResult.m_vMax.y = Math.Max(m_vMax.y, crOther.m_vMax.y);
            rResult.m_vMin.z = Math.Min(m_vMin.z, crOther.m_vMin.z);
            rResult.m_vMax.z = Math.Max(m_vMax.z, crOther.m_vMax.z);
        }
        /// <summary>
        /// Maximum distance between two extents
        /// </summary>
        /// <param name="crOther"></param>
        /// <returns></returns>
        public Double MaximumDistanceSquared(IwExtent3d crOther)
        {
            IwExtent3d bigExtent = new IwExtent3d();
            Union(crOther, ref bigExtent);
            // This is the squared diagonal of the union. For x in [0, 1] and [3, 4], with zero
            // size on y and z, the result is (4-0)^2 = 16.
            return (bigExtent.m_vMax - bigExtent.m_vMin).LengthSquared();
        }
        /// <summary>
        /// Calculate the necessary translation vector for each axis
        /// </summary>
        /// <param name="crOther"></param>
        /// <returns></returns>
        public Double MinimumDistanceSquared(IwExtent3d crOther)
        {

            IwVector3d translate;
            translate.x = translate.y = translate.z = 0.0;
            // Overlapping axes contribute zero, and separated axes contribute their gap. For x in
            // [0, 1] and [3, 4], the gap is 2 and the result is 4.
            if (m_vMin.x > crOther.m_vMax.x)
                translate.x += m_vMin.x - crOther.m_vMax.x;
            if (m_vMax.x < crOther.m_vMin.x)
                translate.x += crOther.m_vMin.x - m_vMax.x;
            if (m_vMin.y > crOther.m_vMax.y)
                translate.y += m_vMin.y - crOther.m_vMax.y;
            if (m_vMax.y < crOther.m_vMin.y)
                translate.y += crOther.m_vMin.y - m_vMax.y;
            if (m_vMin.z > crOther.m_vMax.z)
                translate.z += m_vMin.z - crOther.m_vMax.z;
            if (m_vMax.z < crOther.m_vMin.z)
                translate.z += crOther.m_vMin.z - m_vMax.z;

            return translate.x * translate.x + translate.y * translate.y + translate.z * translate.z;
        }



        /// <summary>
        /// Calculate the required translation vector for each axis
        /// </summary>
        /// <param name="crOther"></param>
        /// <returns></returns>
        public Double MinimumDistanceSquared(IwVector3d crOther)
        {
            IwVector3d translate;
            translate.x = translate.y = translate.z = 0.0;
            // A point inside the box gives 0. Otherwise the result is the squared distance to the
            // nearest face, edge or corner.
            if (m_vMin.x > crOther.x)
                translate.x += m_vMin.x - crOther.x;
            if (m_vMax.x < crOther.x)
                translate.x += crOther.x - m_vMax.x;
            if (m_vMin.y > crOther.y)
                translate.y += m_vMin.y - crOther.y;
            if (m_vMax.y < crOther.y)
                translate.y += crOther.y - m_vMax.y;
            if (m_vMin.z > crOther.z)
                translate.z += m_vMin.z - crOther.z;
            if (m_vMax.z < crOther.z)
                translate.z += crOther.z - m_vMax.z;

            return translate.x * translate.x + translate.y * translate.y + translate.z * translate.z;
        }

        /// <summary>
        /// Maxes the distance.
        /// </summary>
        /// <param name="crOther">The cr other.</param>
        /// <returns></returns>
        public Double MaximumDistance(IwExtent3d crOther)
        {
            return IwMath.Sqrt(MaximumDistanceSquared(crOther));
        }

        /// <summary>
        /// Mins the distance.
        /// </summary>
        /// <param name="crOther">The cr other.</param>
        /// <returns></returns>
        public Double MinimumDistance(IwExtent3d crOther)
        {
            return IwMath.Sqrt(MinimumDistanceSquared(crOther));
        }


        /// <summary>
        /// The overlap of the two boxes, not valid (<see cref="IsValid"/>) when they are disjoint.
        /// </summary>
        public IwExtent3d IntersectedWith(IwExtent3d crOther)
        {
            IwExtent3d result = new IwExtent3d();
            result.m_vMin.x = Math.Max(m_vMin.x, crOther.m_vMin.x);
            result.m_vMax.x = Math.Min(m_vMax.x, crOther.m_vMax.x);
            result.m_vMin.y = Math.Max(m_vMin.y, crOther.m_vMin.y);
            result.m_vMax.y = Math.Min(m_vMax.y, crOther.m_vMax.y);
            result.m_vMin.z = Math.Max(m_vMin.z, crOther.m_vMin.z);
            result.m_vMax.z = Math.Min(m_vMax.z, crOther.m_vMax.z);
            return result;
        }

        /// <summary>
        /// Intersect the specified cr other.
        /// </summary>
        /// <param name="crOther">The cr other.</param>
        /// <returns></returns>
        public IwExtent3d Intersect(IwExtent3d crOther)
        {
            // The boxes must overlap or touch. Boxes that only touch produce an extent of zero
            // thickness on that axis.
            IwAssert.IsTrue(!AreDisjoint(crOther));
            IwExtent3d result = new IwExtent3d();

            result.m_vMin.x = Math.Max(m_vMin.x, crOther.m_vMin.x);
            result.m_vMax.x = Math.Min(m_vMax.x, crOther.m_vMax.x);
            result.m_vMin.y = Math.Max(m_vMin.y, crOther.m_vMin.y);
            result.m_vMax.y = Math.Min(m_vMax.y, crOther.m_vMax.y);
            result.m_vMin.z = Math.Max(m_vMin.z, crOther.m_vMin.z);
            result.m_vMax.z = Math.Min(m_vMax.z, crOther.m_vMax.z);
            return result;
        }
        /// <summary>
        /// Intersect the specified cr other.
        /// </summary>
        /// <param name="crOther">The cr other.</param>
        /// <param name="rResult">The r result.</param>
        public void Intersect(IwExtent3d crOther, ref IwExtent3d rResult)
        {
            // The inputs are copies, so rResult may be one of the extents that was passed in.
            IwAssert.IsTrue(!AreDisjoint(crOther));
            rResult.m_vMin.x = Math.Max(m_vMin.x, crOther.m_vMin.x);
            rResult.m_vMax.x = Math.Min(m_vMax.x, crOther.m_vMax.x);
            rResult.m_vMin.y = Math.Max(m_vMin.y, crOther.m_vMin.y);
            rResult.m_vMax.y = Math.Min(m_vMax.y, crOther.m_vMax.y);
            rResult.m_vMin.z = Math.Max(m_vMin.z, crOther.m_vMin.z);
            rResult.m_vMax.z = Math.Min(m_vMax.z, crOther.m_vMax.z);
        }

        /// <summary>
        /// Expand using the amount specified.
        /// </summary>
        /// <param name="dExpansion">The d expansion.</param>
        public void ExpandAbsolute(double dExpansion)
        {

            // A negative expansion shrinks the box and can invert it if it exceeds half of the
            // smallest width.
            m_vMin.x -= dExpansion;
            m_vMin.y -= dExpansion;
            m_vMin.z -= dExpansion;

            m_vMax.x += dExpansion;
            m_vMax.y += dExpansion;
            m_vMax.z += dExpansion;
        }



        /// <summary>
        /// Gets the diagonal vector.
        /// </summary>
        /// <returns></returns>
        public IwVector3d DiagonalVector
        {

            get
            {

                var vector = new IwVector3d(m_vMax.x - m_vMin.x, m_vMax.y - m_vMin.y, m_vMax.z - m_vMin.z);
                return vector;
            }
        }

        /// <summary>
        /// Expand the specified d expansion factor.
        /// </summary>
        /// <param name="dExpansionFactor">The d expansion factor.</param>
        public void ExpandRelative(double dExpansionFactor)
        {

            var vectorsDiagonal = DiagonalVector;
            // The expansion is measured against the diagonal length, not against each axis. For a
            // 3 x 4 x 0 box the diagonal is 5, so a factor of 0.1 pushes every face out by 0.5.
            var totalLength = vectorsDiagonal.Length();
            var dExpansion = totalLength * dExpansionFactor;
            ExpandAbsolute(dExpansion);
        }


        /// <summary>
        /// Computes the bounding sphere.
        /// </summary>
        /// <param name="rSphereCenter">The r sphere center.</param>
        /// <param name="rdSphereRadius">The rd sphere radius.</param>
        public void ComputeSphereBound(out IwVector3d rSphereCenter, out double rdSphereRadius)
        {

            // The sphere goes through all eight corners. For a cube of side 2 the radius is
            // sqrt(3).
            IwVector3d diagonalVector = 0.5 * (m_vMax - m_vMin);
            rdSphereRadius = diagonalVector.Length();
            rSphereCenter = m_vMin + diagonalVector;

        }

        /// <summary>
        /// Computes the cone bound to the other extent.
        /// </summary>
        /// <param name="crOther">The cr other.</param>
        /// <param name="rConeVector">The r cone vector.</param>
        /// <param name="rdConeAngleInRadians">The cone half angle in radians.</param>
        public void ComputeConeBoundTo(IwExtent3d crOther, out IwVector3d rConeVector, out double rdConeAngleInRadians)
        {

            // The other extent is grown by half of this extent's diagonal on each side. A sphere
            // around it then bounds every point that the center of this extent can reach toward
            // any point of the other.
            IwExtent3d extent = crOther;
            IwVector3d center = DiagonalVector / 2.0;

            // inflate the other extent to cover the this extent
            extent.m_vMin = extent.m_vMin - center;
            extent.m_vMax = extent.m_vMax + center;

            IwVector3d sphereCenter = new IwVector3d();
            double sphereRadius;
            extent.ComputeSphereBound(out sphereCenter, out sphereRadius);

            //  The only case that the length is zero is when the two extents are
            //  exactly the same.  This yields a sphere with a center exactly at the
            //  center of the extent.  So we can just use any direction.
            IwVector3d coneVector = Center();

            // This is the vector from the center of this extent to the center of the bounding
            // sphere. Its length and the sphere radius decide the cone's half angle.
            IwVector3d vdiff = sphereCenter - coneVector;
            var length = vdiff.Length();
            // The tolerances scale with the magnitude of the coordinates, so the comparisons stay
            // relative for large models.
            var tolerance = 1.0 + sphereCenter.MaxDimension;
            // When the center of this extent lies inside the sphere, no cone narrower than a full
            // sphere can hold it, so the half angle becomes pi.
            if (length < sphereRadius + 1e-12 * tolerance)
            {
                if (vdiff.LengthSquared() > 1e-12 * tolerance)
                {
                    // unitizing this vector might result in a zero-length vector if
                    // precision could not get within this extent.
                    rConeVector = vdiff;
                    rConeVector.Unitize();

                }
                else
                {
                    // even the sphere and the extent center are within roundoff
                    // precision of each other; we could use just about any direction.
                    rConeVector = new IwVector3d(0.0, 0.0, 1.0);

                }
                rdConeAngleInRadians = Math.PI;
                return;
            }


            // the includeAngle derived here is the included half angle.
            rdConeAngleInRadians = IwMath.ArcSine(sphereRadius / length);
            rConeVector = vdiff;
            rConeVector.Unitize();

        }

        /// <summary>
        /// Transforms the specified place.
        /// </summary>
        /// <param name="place">The place.</param>
        /// <param name="scale">The scale.</param>
        /// <returns></returns>
        public IwExtent3d Transform(IwAxis2Placement place, IwVector3d scale)
        {
            // Init is needed so the first transformed corner sets the bounds, instead of a box at
            // the origin.
            IwExtent3d transformedBox = new IwExtent3d();
            transformedBox.Init();

            for (int nSlabIndex = 0; nSlabIndex < 2; nSlabIndex++)
            {
                for (int nStripIndex = 0; nStripIndex < 2; nStripIndex++)
                {
                    for (int nVertexIndex = 0; nVertexIndex < 2; nVertexIndex++)
                    {
                        // The integer indices select the eight corners. Scaling is applied to the
                        // local coordinates before placement.
                        IwVector3d localCorner = Evaluate(nSlabIndex, nStripIndex, nVertexIndex);
                        localCorner.x *= scale.x;
                        localCorner.y *= scale.y;
                        localCorner.z *= scale.z;
                        IwVector3d globalCorner = place.TransformPoint(localCorner);
                        // The result is the axis-aligned box of the transformed corners. After a
                        // rotation it can be larger than the rotated box itself.
                        transformedBox.AddPoint3d(globalCorner);
                    }
                }
            }


            return transformedBox;
        }
        /// <summary>
        /// Determines whether [does intersect cone] [the specified cone start].
        /// </summary>
        /// <param name="coneStart">The cone start.</param>
        /// <param name="coneEnd">The cone end.</param>
        /// <param name="radiusStart">The radius start.</param>
        /// <param name="radiusEnd">The radius end.</param>
        /// <param name="sine90MinusTheta">The sine90 minus theta.</param>
        /// <param name="enclosesBBox">if set to <c>true</c> [encloses b box].</param>
        /// <returns>
        ///   <c>true</c> if [does intersect cone] [the specified cone start]; otherwise, <c>false</c>.
        /// </returns>
        public bool DoesIntersectCone(IwVector3d coneStart, IwVector3d coneEnd, double radiusStart, double radiusEnd,
                                double sine90MinusTheta, out bool enclosesBBox)
        {
            // This stays false unless the tight branch proves that the bounding sphere is inside
            // the cone.
            enclosesBBox = false;

            IwVector3d sphereCenter  = new IwVector3d();
            double sphereRadius ;

            // The box is tested through its bounding sphere. Results are therefore conservative:
            // false means no intersection, and true only means one is possible.
            ComputeSphereBound(out sphereCenter, out sphereRadius );

            double parameter, distance;

            IwGeometryUtilities.SegmentPointDistance( coneStart, coneEnd, sphereCenter, out distance, out parameter );

            // The cone radius is interpolated linearly along the axis at the parameter of the
            // point closest to the sphere center.
            double coneRadiusAtPoint = radiusStart + parameter * (radiusEnd - radiusStart);


            double sphereToConeDistance;
            // When the sphere and the cone radius together are well short of the distance, the
            // sphere may be far outside. The gap is then scaled by sine90MinusTheta to measure it
            // perpendicular to the slanted cone wall.
            if( coneRadiusAtPoint + sphereRadius < (distance*1.5) )
            {
                // sphere is definitely over inflated, let the finer grain check prove otherwise
                sphereToConeDistance = distance - coneRadiusAtPoint;
                if( sine90MinusTheta * sphereToConeDistance > (sphereRadius) )
                    return false;
                else
                    return true;
            }
            else
            {
                // radii are fairly tight so see if the sphere lies fully inside the cone
                sphereToConeDistance = coneRadiusAtPoint - distance; // note may result in negative values
                // A negative value here means the sphere center is outside the cone radius, so
                // enclosesBBox cannot become true.
                double extraDistance = sine90MinusTheta * sphereToConeDistance;
                if( sphereRadius < extraDistance  )
                {
                    enclosesBBox = true;
                    return true;
                }
                else
                {
                    return true;
                }
            }
        }


        /// <summary>
        /// Intersects the line.
        /// </summary>
        /// <param name="crLinePoint">The cr line point.</param>
        /// <param name="crLineVector">The cr line vector.</param>
        /// <param name="rlNumFound">The rl num found.</param>
        /// <param name="rdTEnter">The rd t enter.</param>
        /// <param name="rdTExit">The rd t exit.</param>
        public void IntersectLine(IwVector3d crLinePoint, IwVector3d crLineVector, out int rlNumFound, out double rdTEnter, out double rdTExit)
        {
            rlNumFound = 0;
            rdTEnter = 0;
            rdTExit = 0;

            IwVector3d tmin;
            IwVector3d tmax;

            // The direction must not be near zero. Every t that is returned is in units of
            // crLineVector, not of length.
            IwAssert.IsTrue(crLineVector.LengthSquared() >= 1e-24);

            // check each dimension for validity
            //
            if (crLineVector.x > 1e-12)
            {
                tmin.x = (m_vMin.x - crLinePoint.x) / crLineVector.x;
                tmax.x = (m_vMax.x - crLinePoint.x) / crLineVector.x;
            }
            else if (crLineVector.x < -1e-12)
            {
                tmax.x = (m_vMin.x - crLinePoint.x) / crLineVector.x;
                tmin.x = (m_vMax.x - crLinePoint.x) / crLineVector.x;
            }
            else
            {
                // A component near zero means the line is parallel to this slab, so the interval
                // on this axis is unbounded. Whether the line lies inside the slab at all is
                // settled by the midpoint test below.
                tmin.x = -1.7976931348623158e+307;
                tmax.x = 1.7976931348623158e+307;
            }


            if (crLineVector.y > 1e-12)
            {
                tmin.y = (m_vMin.y - crLinePoint.y) / crLineVector.y;
                tmax.y = (m_vMax.y - crLinePoint.y) / crLineVector.y;
            }
            else if (crLineVector.y < -1e-12)
            {
                tmax.y = (m_vMin.y - crLinePoint.y) / crLineVector.y;
                tmin.y = (m_vMax.y - crLinePoint.y) / crLineVector.y;
            }
            else
            {
                tmin.y = -1.7976931348623158e+307;
                tmax.y = 1.7976931348623158e+307;
            }


            if (crLineVector.z > 1e-12)
            {
                tmin.z = (m_vMin.z - crLinePoint.z) / crLineVector.z;
                tmax.z = (m_vMax.z - crLinePoint.z) / crLineVector.z;
            }
            else if (crLineVector.z < -1e-12)
            {
                tmax.z = (m_vMin.z - crLinePoint.z) / crLineVector.z;
                tmin.z = (m_vMax.z - crLinePoint.z) / crLineVector.z;
            }
            else
            {
                tmin.z = -1.7976931348623158e+307;
                tmax.z = 1.7976931348623158e+307;
            }

            // The line is inside the box only where it is inside all three slabs. The entry is the
            // latest slab entry and the exit is the earliest slab exit.
            double tEnter = Math.Max(tmin.z, Math.Max(tmin.x, tmin.y));
            double tExit = Math.Min(tmax.z, Math.Min(tmax.x, tmax.y));

            // pick a point just in the middle of the clipped interval and see if it is inside the extent
            //
            IwVector3d vtest = crLinePoint + ((tEnter + tExit) / 2) * crLineVector;
            double dTolerance = 1e-12 * (1.0 + vtest.MaxDimension);
            bool test = ContainsPoint3d(vtest, dTolerance);

            // Possibilities:
            // 1) the interval is still does not lie within the extent
            // 2) the entire line is clipped away by the block
            // 3) the line intersects the extent exactly once at its corners to just give a single point
            // 4) the line intersects the block in the expected way yielding 2 intersections

            if (!test)
            {
                rlNumFound = 0;
                return;
            }

            // An interval shorter than 1e-12 in t is reported as a single touching point, such as
            // a corner or an edge graze.
            if (Math.Abs(tEnter - tExit) < 1e-12)
            {
                rlNumFound = 1;
                rdTEnter = tEnter;
                rdTExit = tExit;
            }
            else if (tEnter < tExit)
            {
                rlNumFound = 2;
                rdTEnter = tEnter;
                rdTExit = tExit;
            }
            else
            {
                rlNumFound = 0;
            }
        }


        /// <summary>
        /// Subdivides the largest direction.
        /// </summary>
        /// <param name="rMinExtent">The r minimum extent.</param>
        /// <param name="rMaxExtent">The r maximum extent.</param>
        /// <param name="subdivideDirection">The subdivide direction.</param>
        public void SubdivideLargestDirection(
            out IwExtent3d rMinExtent,
            out IwExtent3d rMaxExtent,
            out IwAxisType subdivideDirection)
        {

	        // the extent has been subdivided in such a way that the min extent
	        // contains the half of the box where the coordinate is at its min value
	        // and the max extent contains the remaining space of the original box.

	        // divide at the middle of the largest direction.

	        rMinExtent = this;
	        rMaxExtent = this;        

            // The x axis wins ties with y and z. A y and z tie goes to z.
            IwVector3d diagonalVector = DiagonalVector; // Assuming usually that the extents are small in some of their dimensions, it's probably faster to just qualify these 3 conditional statements for each subsequent one, rather than to copy and evaluate Length() in a Max() function for all 3 dims each time
            double fractionValue;
            if (diagonalVector.x >= diagonalVector.y && diagonalVector.x >= diagonalVector.z) 
	        {
                // The split is at the midpoint, so both halves share that plane and together cover
                // the original box exactly.
                fractionValue = (m_vMin.x + m_vMax.x) / 2.0;

                rMinExtent.m_vMax.x = fractionValue;
                rMaxExtent.m_vMin.x = fractionValue;
                subdivideDirection = IwAxisType.XAxis;
                
	        } 
            else if (diagonalVector.y > diagonalVector.z) 
	        {
                fractionValue = (m_vMin.y + m_vMax.y) / 2.0;
                rMinExtent.m_vMax.y = fractionValue;
                rMaxExtent.m_vMin.y = fractionValue;
                subdivideDirection = IwAxisType.YAxis;

	        } 
            else 
	        {
		        //z largest
                fractionValue = (m_vMin.z + m_vMax.z) / 2.0;
		
		        rMinExtent.m_vMax.z = fractionValue;
		        rMaxExtent.m_vMin.z = fractionValue;
		        subdivideDirection = IwAxisType.ZAxis;
	        }
        }


        /// <summary>
        /// Returns a System.String that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String" /> that represents this instance.
        /// </returns>
		public override string ToString()
        {
            var valueString = new StringBuilder();
            valueString.Append(Core.Resources.sResourceManager.GetString("bracket_left"));
            valueString.Append(m_vMin.ToString()); 
            valueString.Append(Core.Resources.sResourceManager.GetString("comma"));
            valueString.Append(m_vMax.ToString());
            return valueString.ToString();
        }

        /// <summary>
        /// Shortcut to Draw() followed by showing the drawing.
        /// </summary>
        public void DrawAndShow()
        {
            this.Draw();

            // This draws the wireframe and then shows the drawing straight away.
            Gfx.Show(false);
        }

        /// <summary>
        /// Draw the wireframe using the current draw context.
        /// </summary>
        public void Draw()
        {
            // These are the twelve edges: four on the bottom face, four on the top face, and four
            // verticals.
            Gfx.DrawLine(Evaluate(0.0, 0.0, 0.0), Evaluate(1.0, 0.0, 0.0));
            Gfx.DrawLine(Evaluate(1.0, 0.0, 0.0), Evaluate(1.0, 1.0, 0.0));
            Gfx.DrawLine(Evaluate(1.0, 1.0, 0.0), Evaluate(0.0, 1.0, 0.0));
            Gfx.DrawLine(Evaluate(0.0, 1.0, 0.0), Evaluate(0.0, 0.0, 0.0));
            Gfx.DrawLine(Evaluate(0.0, 0.0, 1.0), Evaluate(1.0, 0.0, 1.0));
            Gfx.DrawLine(Evaluate(1.0, 0.0, 1.0), Evaluate(1.0, 1.0, 1.0));
            Gfx.DrawLine(Evaluate(1.0, 1.0, 1.0), Evaluate(0.0, 1.0, 1.0));
            Gfx.DrawLine(Evaluate(0.0, 1.0, 1.0), Evaluate(0.0, 0.0, 1.0));
            Gfx.DrawLine(Evaluate(0.0, 0.0, 1.0), Evaluate(0.0, 0.0, 0.0));
            Gfx.DrawLine(Evaluate(1.0, 0.0, 1.0), Evaluate(1.0, 0.0, 0.0));
            Gfx.DrawLine(Evaluate(1.0, 1.0, 1.0), Evaluate(1.0, 1.0, 0.0));
            Gfx.DrawLine(Evaluate(0.0, 1.0, 1.0), Evaluate(0.0, 1.0, 0.0));
        }


        /// <summary>
        /// Draws only both ends of an edge, each covering the given fraction of it.
        /// </summary>
        /// <param name="start">The edge start.</param>
        /// <param name="end">The edge end.</param>
        /// <param name="fraction">The fraction of the edge drawn at each end.</param>
        private void DrawEdgeEnds(IwVector3d start, IwVector3d end, double fraction)
        {
            IwVector3d edge = end - start;
            // With fraction 0.1, the middle 80% of each edge is left undrawn.
            Gfx.DrawLine(start, start + fraction * edge);
            Gfx.DrawLine(start + (1.0 - fraction) * edge, end);

        }


        /// <summary>
        /// Draws the outline.
        /// </summary>
        public void DrawOutline()
        {
            // The min corner is marked as a point so the origin of the box stays visible among the
            // edge stubs.
            Gfx.DrawPoint(Evaluate(0.0, 0.0, 0.0));
            const double percentOfClipping = 0.1;
            DrawEdgeEnds(Evaluate(0.0, 0.0, 0.0), Evaluate(1.0, 0.0, 0.0), percentOfClipping);
            DrawEdgeEnds(Evaluate(1.0, 0.0, 0.0), Evaluate(1.0, 1.0, 0.0), percentOfClipping);
            DrawEdgeEnds(Evaluate(1.0, 1.0, 0.0), Evaluate(0.0, 1.0, 0.0), percentOfClipping);
            DrawEdgeEnds(Evaluate(0.0, 1.0, 0.0), Evaluate(0.0, 0.0, 0.0), percentOfClipping);
            DrawEdgeEnds(Evaluate(0.0, 0.0, 1.0), Evaluate(1.0, 0.0, 1.0), percentOfClipping);
            DrawEdgeEnds(Evaluate(1.0, 0.0, 1.0), Evaluate(1.0, 1.0, 1.0), percentOfClipping);
            DrawEdgeEnds(Evaluate(1.0, 1.0, 1.0), Evaluate(0.0, 1.0, 1.0), percentOfClipping);
            DrawEdgeEnds(Evaluate(0.0, 1.0, 1.0), Evaluate(0.0, 0.0, 1.0), percentOfClipping);
            DrawEdgeEnds(Evaluate(0.0, 0.0, 1.0), Evaluate(0.0, 0.0, 0.0), percentOfClipping);
            DrawEdgeEnds(Evaluate(1.0, 0.0, 1.0), Evaluate(1.0, 0.0, 0.0), percentOfClipping);
            DrawEdgeEnds(Evaluate(1.0, 1.0, 1.0), Evaluate(1.0, 1.0, 0.0), percentOfClipping);
            DrawEdgeEnds(Evaluate(0.0, 1.0, 1.0), Evaluate(0.0, 1.0, 0.0), percentOfClipping);

        }



        /// <summary>
        /// Snaps the and truncate.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="truncation">The truncation.</param>
        /// <returns></returns>
        public static double SnapAndTruncate(double value, double truncation)
        {
            var mod = truncation;

            // This truncates toward zero, so negative values move up and positive values move
            // down. For example, 1.23456789 with 1e-7 gives 1.2345678.
            return Math.Truncate(value / mod) * mod;

        }

    
    /// <summary>
    /// Draws the dimensions.
    /// </summary>
    /// <param name="viewVector">The view vector.</param>
    /// <param name="upVector">The up vector.</param>
    /// <param name="unitsAbrev">The units abrev.</param>
    public void DrawDimensions(IwVector3d viewVector, IwVector3d upVector, String unitsAbrev)
    {
        // Determine a 'sideVector' as the cross product of the viewvector with the upvector
        IwVector3d sideVector = upVector * viewVector;

        sideVector.Unitize();
        upVector.Unitize();
        viewVector.Unitize();

        // Get the largest extent dimension for purposes of scaling
        double maxDimensionValue = this.DiagonalVector.MaxDimension;

        // Create a text coordinate based on the lower left coordinate of the extents
        IwAxis2Placement minTextPlacement = new IwAxis2Placement(m_vMin, sideVector, upVector);

        // Snap and truncate the vectors to show dimension values
        IwVector3d minVector = m_vMin;
        IwVector3d maxVector = m_vMax;
        // Values are cut to 1e-7 before formatting so that roundoff does not show in the labels.
        minVector.x = SnapAndTruncate(minVector.x, 1e-07);
        minVector.y = SnapAndTruncate(minVector.y, 1e-07);
        minVector.z = SnapAndTruncate(minVector.z, 1e-07);
        maxVector.x = SnapAndTruncate(maxVector.x, 1e-07);
        maxVector.y = SnapAndTruncate(maxVector.y, 1e-07);
        maxVector.z = SnapAndTruncate(maxVector.z, 1e-07);

        // Build a string
        StringBuilder sb = new StringBuilder();
        sb.AppendFormat(Core.Resources.sResourceManager.GetString("AboutPoint"), minVector.x, minVector.y, minVector.z, unitsAbrev);
        
        // draw the min text
        Gfx.DrawString(sb.ToString(), minTextPlacement, maxDimensionValue / 30);
        sb.Clear();

        sb.AppendFormat(Core.Resources.sResourceManager.GetString("AboutPoint"), maxVector.x, maxVector.y, maxVector.z, unitsAbrev);
        IwAxis2Placement maxTextPlacement = new IwAxis2Placement(m_vMax, sideVector, upVector);
        Gfx.DrawString(sb.ToString(), maxTextPlacement, maxDimensionValue / 30);

        // Build new strings
        IwVector3d delta = this.DiagonalVector;
        delta.x = SnapAndTruncate(delta.x, 1e-07);
        delta.y = SnapAndTruncate(delta.y, 1e-07);
        delta.z = SnapAndTruncate(delta.z, 1e-07);

        sb.Clear();
        sb.AppendFormat(Core.Resources.sResourceManager.GetString("DimensionX"), delta.x, unitsAbrev);
        IwAxis2Placement xDimPlacement = new IwAxis2Placement(Evaluate(0.5, 0.0, 0.0), sideVector, upVector);
        // A label is skipped when the view looks almost straight along its axis, because the
        // dimension along that axis would then be seen edge-on.
        if(Math.Abs(viewVector.x) < 0.9)
        {
            Gfx.DrawString(sb.ToString(), xDimPlacement, maxDimensionValue / 40);
        }

        sb.Clear();
        sb.AppendFormat(Core.Resources.sResourceManager.GetString("DimensionY"), delta.y, unitsAbrev);
        IwAxis2Placement yDimPlacement = new IwAxis2Placement(Evaluate(0.0, 0.5, 0.0), sideVector, upVector);
        if(Math.Abs(viewVector.y) < 0.9)
        {
            Gfx.DrawString(sb.ToString(), yDimPlacement, maxDimensionValue / 40);
        }

        sb.Clear();
        sb.AppendFormat(Core.Resources.sResourceManager.GetString("DimensionZ"), delta.z, unitsAbrev);
        IwAxis2Placement zDimPlacement = new IwAxis2Placement(Evaluate(0.0, 0.0, 0.5), sideVector, upVector);
        if(Math.Abs(viewVector.z) < 0.9)
        {
            Gfx.DrawString(sb.ToString(), zDimPlacement, maxDimensionValue / 40);
        }
    }
}
}

/*
 * Represents a double-precision 3D point or direction as a mutable value type. It provides
 * conversions from 2D, float and homogeneous 4D forms, arithmetic operators, exact and tolerant
 * equality, angle and projection helpers, coordinate-frame builders and debug drawing through Gfx.
 * The operator * between two vectors is the cross product; component-wise products go through
 * Multiply. A chain such as n * s * n evaluates as (n × s) × n, which the plane projection and
 * counterclockwise angle methods use to strip the component along n. Because the type is a struct,
 * operators and Unitized work on copies, while Unitize, Set, Transform and the indexer setter
 * change the instance in place. Static helpers keep per-thread pools of small arrays that callers
 * take with a Get method and hand back with the matching Recycle method.
 */
using A;
using System;
using System.Collections.Generic;

namespace Teltazo.SolidsSharp.Core
{
    [Serializable]
    public partial struct IwVector3d
    {

        /// <summary>
        /// Public fields, so callers read and write coordinates directly; the indexer maps 0, 1, 2
        /// to them.
        /// </summary>
        public double x;
        public double y;
        public double z;


        public IwVector3d(double x, double y, double z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        /// <summary>
        /// A point in the XY plane: z is 0, as for the IwVector2d form.
        /// </summary>
        public IwVector3d(double x, double y) : this(x, y, 0.0)
        {
        }

        /// <summary>
        /// Drops to the XY plane with z = 0, the same result as the implicit conversion from
        /// IwVector2d.
        /// </summary>
        public IwVector3d(IwVector2d s2DVec)
        {
            x = s2DVec.x;
            y = s2DVec.y;
            z = 0.0;
        }

        public IwVector3d(IwVector3d s3DVec)
        {
            x = s3DVec.x;
            y = s3DVec.y;
            z = s3DVec.z;
        }

        public IwVector3d(IwVector3f floatVec)
        {
            x = floatVec.x;
            y = floatVec.y;
            z = floatVec.z;
        }

        #region Static ---------------------------------------------------

        /// <summary>
        /// Zero and the Unit properties return these by value, so a caller that changes its copy
        /// cannot alter the shared values.
        /// </summary>
        private static IwVector3d zeroVector = new IwVector3d(0.0, 0.0, 0.0);
        private static IwVector3d unitX = new IwVector3d(1.0, 0.0, 0.0);
        private static IwVector3d unitY = new IwVector3d(0.0, 1.0, 0.0);
        private static IwVector3d unitZ = new IwVector3d(0.0, 0.0, 1.0);

        /// <summary>
        /// One recycle bin per thread. The getter creates it on first use on each thread, because a
        /// thread-static field starts out null on every thread.
        /// </summary>
        [ThreadStatic]
        static IwTArrayRecycleBin<IwVector3d> recycleBin;
        public static IwTArrayRecycleBin<IwVector3d> Bin {
            get {
                if (recycleBin == null) {
                    recycleBin = new IwTArrayRecycleBin<IwVector3d>();
                }
                return recycleBin;
            }
        }


        public static IwVector3d Zero { get { return zeroVector; } }
        public static IwVector3d UnitX { get { return unitX; } }
        public static IwVector3d UnitY { get { return unitY; } }
        public static IwVector3d UnitZ { get { return unitZ; } }

        /// <summary>
        /// Per-thread stack of spare 1D arrays. Whichever Get or Recycle call runs first on a
        /// thread creates it lazily, and it holds at most littleArrayStackMax entries.
        /// </summary>
        [ThreadStatic]
        private static IwTArray<IwVector3d[]> littleArrayStack;

        private static int littleArrayStackMax = 50;
        /// <summary>
        /// Pops a recycled array, or returns a new 4-element array when the stack is empty. A
        /// popped array keeps whatever length and contents it had when recycled, and nothing clears
        /// it, so callers must not assume a length of 4 or zeroed entries.
        /// </summary>
        public static IwVector3d[] GetLittleVector3dArray()
        {
            if (littleArrayStack == null) {
                littleArrayStack = new IwTArray<IwVector3d[]>(littleArrayStackMax);
            }
            if (littleArrayStack.Size == 0) {
                return new IwVector3d[4];
            }
            IwVector3d[] arrayFromStack;
            bool b = littleArrayStack.Pop(out arrayFromStack);
            return arrayFromStack;
        }
        /// <summary>
        /// Pushes the array for reuse while fewer than 50 are held; once the stack is full, the
        /// array is not kept and IwAssert.Message reports it. A caller should stop using an array
        /// after handing it back, since a later Get on the same thread can return it.
        /// </summary>
        public static void RecycleLittleVector3dArray(IwVector3d[] pVecArray)
        {
            if (littleArrayStack == null) {
                littleArrayStack = new IwTArray<IwVector3d[]>(littleArrayStackMax);
            }

            if (littleArrayStack.Size < littleArrayStackMax) {
                littleArrayStack.Push(pVecArray);
                return;
            }
            IwAssert.Message(ac.ij(30498));
        }

        [ThreadStatic]
        static IwTArray<IwVector3d[,]> twoDArrayStack;
        private static int twoDArrayStackMax = 50;
        /// <summary>
        /// Same pooling as GetLittleVector3dArray for 2D arrays; an empty stack yields a new 4 by 4
        /// array, and reused arrays keep their old size and contents.
        /// </summary>
        public static IwVector3d[,] Get2dVector3dArray()
        {
            if (twoDArrayStack == null) {
                twoDArrayStack = new IwTArray<IwVector3d[,]>(twoDArrayStackMax);
            }
            if (twoDArrayStack.Size == 0) {
                return new IwVector3d[4, 4];
            }
            IwVector3d[,] arrayFromStack;
            bool b = twoDArrayStack.Pop(out arrayFromStack);
            return arrayFromStack;
        }
        /// <summary>
        /// Same capacity rule as RecycleLittleVector3dArray, applied to the 2D pool.
        /// </summary>
        public static void Recycle2dVector3dArray(IwVector3d[,] p2dVecArray)
        {
            if (twoDArrayStack == null) {
                twoDArrayStack = new IwTArray<IwVector3d[,]>(twoDArrayStackMax);
            }

            if (twoDArrayStack.Size < twoDArrayStackMax) {
                twoDArrayStack.Push(p2dVecArray);
                return;
            }
            IwAssert.Message(ac.ij(30498));
        }

        #endregion Static -------------------------------------------------


        /// <summary>
        /// True when any coordinate is NaN or positive or negative infinity. It is the non-throwing
        /// counterpart of Validate, which asserts the same conditions one coordinate at a time.
        /// </summary>
        public bool IsInvalidPoint()
        {
            if (double.IsInfinity(x) || double.IsNaN(x)) return true;
            if (double.IsInfinity(y) || double.IsNaN(y)) return true;
            if (double.IsInfinity(z) || double.IsNaN(z)) return true;
            return false;
        }
        public void Validate()
        {
            IwAssert.IsTrue(!double.IsInfinity(x) && !double.IsNaN(x));
            IwAssert.IsTrue(!double.IsInfinity(y) && !double.IsNaN(y));
            IwAssert.IsTrue(!double.IsInfinity(z) && !double.IsNaN(z));
        }
        /// <summary>
        /// Maps 0, 1, 2 to x, y, z, so loops such as SnapToOrthogonalPlanes and FromString can
        /// address coordinates by position. Any other index calls IwAssert.Fails; the getter then
        /// yields 0 and the setter changes nothing.
        /// </summary>
        public double this[Int32 index]
        {
            get {
                if (index == 0) {
                    return x;
                }
                else if (index == 1) {
                    return y;
                }
                else if (index == 2) {
                    return z;
                }

                IwAssert.Fails();
                return 0.0;
            }
            set {
                if (index == 0) {
                    x = value;
                }
                else if (index == 1) {
                    y = value;
                }
                else if (index == 2) {
                    z = value;
                }
                else {
                    IwAssert.Fails();
                }
            }
        }

        #region Override Cast Operators ------------------------------------------

        public static implicit operator IwVector3d(IwVector2d vec2D)
        {
            return new IwVector3d(vec2D.x, vec2D.y, 0.0);
        }
        /// <summary>
        /// Appends w = 1, the homogeneous form of this point, so the conversion from IwVector4d
        /// gives the same point back.
        /// </summary>
        public IwVector4d CreateVector4d()
        {
            return new IwVector4d(x, y, z, 1.0);
        }
        public static implicit operator IwVector3d(IwVector3f floatVec)
        {
            return new IwVector3d(floatVec.x, floatVec.y, floatVec.z);
        }
        /// <summary>
        /// Converts from homogeneous coordinates by dividing x, y and z by w, so (2, 4, 6, 2)
        /// becomes (1, 2, 3). A w equal to double.MinValue skips the division, and a z equal to
        /// double.MaxValue yields z = 0 in either branch.
        /// </summary>
        public static implicit operator IwVector3d(IwVector4d from)
        {
            IwVector3d vec;
            vec = new IwVector3d();
            if (from.w != double.MinValue) {
                vec.x = from.x / from.w;
                vec.y = from.y / from.w;
                if (from.z != double.MaxValue) {
                    vec.z = from.z / from.w;
                }
                else {
                    vec.z = 0.0;
                }
            }
            else {
                vec.x = from.x;
                vec.y = from.y;
                if (from.z != double.MaxValue) {
                    vec.z = from.z;
                }
                else {
                    vec.z = 0.0;
                }
            }
            return vec;
        }

        #endregion Override Cast Operators ---------------------------------------


        public static IwTArray<IwVector3d> CreateArray()
        {
            return new IwTArray<IwVector3d>();
        }

        #region IEquatable Members

        /// <summary>
        /// Only a boxed IwVector3d can be equal; the comparison is then the exact one done by
        /// Equals(IwVector3d).
        /// </summary>
        public override bool Equals(Object obj)
        {
            if (obj == null) return false;

            if ((obj is IwVector3d) == false) {
                return false;
            }

            IwVector3d rVec = (IwVector3d)obj;
            return ((this.Equals(rVec)));
        }

        /// <summary>
        /// Tolerant comparison against separate coordinates, unlike the exact Equals overloads and
        /// ==. The tolerance grows with this vector's largest absolute coordinate. For (1000, 0, 0)
        /// it is 1.0E-12 × 1001 ≈ 1.0E-9, so (1000 + 5.0E-10, 0, 0) counts as equal.
        /// </summary>
        public bool Equals(System.Double xin, System.Double yin, System.Double zin)
        {
            double tol = 1.0E-12 * (1.0 + MaxDimension);
            if (Math.Abs(x - xin) > tol) {
                return false;
            }
            if (Math.Abs(y - yin) > tol) {
                return false;
            }
            if (Math.Abs(z - zin) > tol) {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Exact component comparison with no tolerance, as used by == and !=; vectors that differ
        /// only by rounding are unequal.
        /// </summary>
        public bool Equals(IwVector3d other)
        {
            if (this.x != other.x) {
                return false;
            }
            if (this.y != other.y) {
                return false;
            }
            if (this.z != other.z) {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Sums the coordinates, so exactly equal vectors hash alike as Equals requires. Distinct
        /// vectors with the same sum, such as (1, 2, 0) and (0, 0, 3), share a hash.
        /// </summary>
        public override int GetHashCode()
        {
            return (this.x + this.y + this.z).GetHashCode();
        }

        #endregion IEquatable Members


        #region IwVector3d GLOBAL VECTOR FUNCTIONS

        /// <summary>
        /// True when this vector and endVec both point along the line from startPnt to endPnt, in
        /// either direction. Each must satisfy 1 − |cos θ| &lt; 1.0E-6, which allows about 0.08
        /// degrees. Both are unitized as copies, so they must be nonzero.
        /// </summary>
        public bool IsColinearWith(IwVector3d endVec, IwVector3d startPnt, IwVector3d endPnt)
        {
            IwVector3d lnrVec = endPnt - startPnt;
            // Coincident points define no direction, so any vectors count as colinear with them.
            if (lnrVec.IsZeroVector()) {
                return true;// degenerate 
            }
            lnrVec.Unitize();

            IwVector3d uStartVec = this;
            uStartVec.Unitize();
            IwVector3d uEndVec = endVec;
            uEndVec.Unitize();
            if (1.0 - Math.Abs(lnrVec.Dot(uStartVec)) < 0.000001) {
                if (1.0 - Math.Abs(lnrVec.Dot(uEndVec)) < 0.000001) {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Tests the unsigned angle against the tolerance near 0 and near 180 degrees, so opposite
        /// vectors also count as parallel. A vector with squared length of 1.0E-24 or less gives
        /// false, and any exception from the angle computation is caught and turned into false.
        /// </summary>
        public bool IsParallelTo(IwVector3d other, double dAngleTolDeg)
        {
            try {
                if (LengthSquared() > 1.0E-24) {
                    if (other.LengthSquared() > 1.0E-24) {
                        double dVal = AngleBetweenInDegrees(other);
                        if (Math.Abs(dVal) < dAngleTolDeg || Math.Abs(dVal - 180.0) < dAngleTolDeg) {
                            return true;
                        }
                    }
                }
            }
            catch {
                return false;
            }
            return false;
        }
        /// <summary>
        /// Same guards as IsParallelTo, with the angle required to be within the tolerance of 90
        /// degrees; with a 1 degree tolerance, angles strictly between 89 and 91 pass.
        /// </summary>
        public bool IsPerpendicularTo(IwVector3d other, double dAngleTolDeg)
        {
            try {
                if (LengthSquared() > 1.0E-24) {
                    if (other.LengthSquared() > 1.0E-24) {
                        double dVal = AngleBetweenInDegrees(other);
                        if (Math.Abs(dVal - 90.0) < dAngleTolDeg) {
                            return true;
                        }
                    }
                }
            }
            catch {
                return false;
            }
            return false;
        }
        /// <summary>
        /// Tests whether this vector lies inside the counterclockwise sector from crTangentVector1
        /// to crTangentVector2, about the normal crTangentVector1 × crBinormalVector1. When
        /// crTangentVector2 leans far out of that normal's plane, the normal is rebuilt from the
        /// two tangents and the test vector and binormal are projected into the new plane. Angles
        /// come from CCWAngleBetweenInDegrees about the chosen normal, and vectors on or near the
        /// bounding rays go through the boundary tests at the end.
        /// </summary>
        public bool IsInsideSector(IwVector3d crTangentVector1, IwVector3d crBinormalVector1, IwVector3d crTangentVector2)
        {
            #region Setup working vectors
            if (crTangentVector1.LengthSquared() < 1.0E-12) {
                crTangentVector1.Unitize();
            }
            if (crTangentVector2.LengthSquared() < 1.0E-12) {
                crTangentVector2.Unitize();
            }
            if (crBinormalVector1.LengthSquared() < 1.0E-12) {
                crBinormalVector1.Unitize();
            }
            IwVector3d vec = this;
            if (vec.LengthSquared() > 1.0E-12) {
                vec.Unitize();
            }

            // set up normal of Vectors 1-2

            IwVector3d vec3 = crTangentVector1 * crBinormalVector1;
            if (vec3.LengthSquared() < 1.0E-24) {
                crTangentVector1.Unitize();
                crBinormalVector1.Unitize();
                vec3 = crTangentVector1 * 100.0 * (crBinormalVector1 * 100.0);
            }
            IwVector3d binormVec1 = crBinormalVector1;
            #endregion


            // The dot of the normal with crTangentVector2 is compared against cos 80°, about
            // 0.174; a larger magnitude sends the test into the branch that rebuilds the normal
            // from the two tangents.
            double dot = Math.Abs(vec3.Dot(crTangentVector2));
            if (dot > Math.Cos(IwMath.DegreesToRadians(80))) {
                // calculate normal between tangent vectors
                IwVector3d norm230 = crTangentVector1 * crTangentVector2;
                // Flips the tangent-pair normal when it points against the original one, so
                // counterclockwise keeps the same sense in the rebuilt plane.
                if (norm230.Dot(vec3) < 0.0) {
                    vec3 = -1 * norm230;
                }
                else {
                    vec3 = norm230;
                }
                if (vec3.LengthSquared() > 1.0E-12) {
                    vec3.Unitize();
                }

                double validBinormalLength = binormVec1.Length();
                IwVector3d projBinormVec1 = binormVec1.ProjectToPlane(vec3);
                // make sure projected normal is no tiny
                double length = projBinormVec1.Length();
                // If the binormal projected into the new plane shrinks to 1 percent of its
                // original length or less, it cannot orient the sector. The answer then falls back
                // to whether this vector has a positive dot with the binormal.
                if (length <= validBinormalLength / 100.0) {
                    if (binormVec1.Dot(vec) > 0.0) {
                        return true;
                    }
                    else {
                        return false;
                    }
                }

                vec = vec.ProjectToPlane(vec3);
                if (vec.LengthSquared() > 1.0E-12) {
                    vec.Unitize();
                }

                binormVec1 = binormVec1.ProjectToPlane(vec3);
                if (binormVec1.LengthSquared() > 1.0E-12) {
                    binormVec1.Unitize();
                }

            }

            vec3.Unitize();
            double dAngle1;
            // dAngle1 is the signed sector angle from tangent 1 to tangent 2, and dClimbAngle is
            // the signed angle from tangent 1 to this vector, both between −180 and 180. An Error
            // from either call, as when a vector is parallel to the normal, gives false.
            if (vec3.CCWAngleBetweenInDegrees(crTangentVector1, crTangentVector2, out dAngle1) != IwStatus.Success) {
                return false;
            }
            double dClimbAngle;
            if (vec3.CCWAngleBetweenInDegrees(crTangentVector1, vec, out dClimbAngle) != IwStatus.Success) {
                return false;
            }
            // CCW sector angle should not be zero
            if (Math.Abs(dAngle1) < 1.0E-06) {
                return false;
            }
            // A vector on the start ray, or at the sector's end angle, to within 1.0E-12 degrees
            // is outside the sector.
            if (Math.Abs(dClimbAngle) < 1.0E-12) {
                return false;
            }
            if (Math.Abs(dClimbAngle - dAngle1) < 1.0E-12) {
                return false;
            }
            // make sure all values are positive
            if (dAngle1 < 1.0E-06) {
                // Only a negative sector angle reaches here, since near-zero ones were rejected
                // above: −90 becomes 270, a sector that sweeps three quarters of the way round.
                dAngle1 = 360.0 + dAngle1;
            }

            // For a vector within 1.0E-6 degrees of the start ray, the difference from the unit
            // start tangent must not point against the binormal. Vectors just beside the start ray
            // on the side opposite the binormal are therefore rejected.
            if (Math.Abs(dClimbAngle) < 1.0E-06) {
                IwVector3d vec2 = vec;
                IwVector3d vec4 = crTangentVector1;
                vec4.Unitize();
                IwVector3d newVec = vec2 - vec4;
                IwVector3d vec5 = binormVec1;
                vec5.Unitize();
                double dStartTest = newVec.Dot(vec5);
                if (dStartTest < -1.0E-12) {
                    return false;
                }
            }

            // The same test at the end ray, using crTangentVector2 × normal as the direction the
            // difference must not oppose.
            if (Math.Abs(dClimbAngle - dAngle1) < 1.0E-06) {
                IwVector3d vec6 = vec;
                IwVector3d vec7 = crTangentVector2;
                vec7.Unitize();
                IwVector3d newVec = vec6 - vec7;
                IwVector3d vec8 = crTangentVector2 * vec3;
                vec8.Unitize();
                double dEndTest = newVec.Dot(vec8);
                if (dEndTest < -1.0E-12) {
                    return false;
                }
            }

            // Brings the climb angle into 0 to 360, as was done for the sector angle. The vector
            // is inside when it climbs less than the sector sweeps: for a sector of 270, a climb
            // of −30 becomes 330 and is outside, while 100 is inside.
            if (dClimbAngle < 0.0) {
                dClimbAngle = 360.0 + dClimbAngle;
            }
            if ((dClimbAngle < dAngle1)) {
                return true;
            }

            return false;
        }
        /// <summary>
        /// Squared length below 1.0E-24, meaning length below 1.0E-12; Unitize and UnitizeIfNonZero
        /// use the same threshold to refuse scaling.
        /// </summary>
        public bool IsZeroVector()
        {
            Boolean bIsZero = false;
            if (((x * x) + (y * y) + (z * z)) < 1.0E-24) {
                bIsZero = true;
            }
            return bIsZero;
        }
        /// <summary>
        /// Uses IwMath.AreSame on the length, so that method's tolerance applies rather than the
        /// one Unitize uses.
        /// </summary>
        public bool IsUnitizedVector()
        {
            Boolean bIsUnitized = false;
            if (IwMath.AreSame(Length(), 1.0)) {
                bIsUnitized = true;
            }
            return bIsUnitized;
        }

        public double LengthSquared()
        {
            return (x * x + y * y + z * z);
        }
        public double Length()
        {
            return IwMath.Sqrt(x * x + y * y + z * z);
        }

        /// <summary>
        /// Largest absolute coordinate. Equals(x, y, z) scales its tolerance by it, and operator /
        /// rescales by it before dividing by tiny numbers.
        /// </summary>
        public double MaxDimension {
            get {
                return Math.Max(Math.Max(Math.Abs(x), Math.Abs(y)), Math.Abs(z));
            }
        }
        public IwAxisType GetMaxDimensionAxis()
        {
            IwAxisType retAxis;
            if (x >= y && x >= z) {
                retAxis = IwAxisType.XAxis;
            }
            else if (y >= z) {
                retAxis = IwAxisType.YAxis;
            }
            else {
                retAxis = IwAxisType.ZAxis;
            }
            return retAxis;
        }

        /// <summary>
        /// The projection of this vector onto the world axis it is closest to: the coordinate of
        /// largest magnitude is kept with its sign and the other two are set to 0. Ties go to X,
        /// then Y.
        /// </summary>
        public IwVector3d ProjectVectorToClosestAxis()
        {
            double ax = Math.Abs(x), ay = Math.Abs(y), az = Math.Abs(z);
            if (ax >= ay && ax >= az) {
                return new IwVector3d(x, 0.0, 0.0);
            }
            if (ay >= az) {
                return new IwVector3d(0.0, y, 0.0);
            }
            return new IwVector3d(0.0, 0.0, z);
        }

        /// <summary>
        /// This vector with each coordinate set to 0 whose coordinate plane (x = 0, y = 0, z = 0)
        /// the vector lies within the angle (degrees) of, keeping its length. A vector that would
        /// become zero is returned unchanged.
        /// </summary>
        public IwVector3d SnapToOrthogonalPlanes(double dAngleDegrees)
        {
            double dLength = Length();
            if (dLength == 0.0) {
                return this;
            }
            // A coordinate's magnitude divided by the length is the sine of the angle between the
            // vector and that coordinate's plane. Example: (10, 0.1, 0) with 1 degree gives a
            // limit of about 0.1745, so y is zeroed and (10, 0, 0) is rescaled to the original
            // length of about 10.0005.
            double dLimit = dLength * Math.Sin(IwMath.DegreesToRadians(dAngleDegrees));
            IwVector3d snapped = this;
            for (int i = 0; i < 3; i++) {
                if (Math.Abs(snapped[i]) < dLimit) {
                    snapped[i] = 0.0;
                }
            }
            if (snapped.LengthSquared() == 0.0) {
                return this;
            }
            return snapped * (dLength / snapped.Length());
        }

        /// <summary>
        /// Like Unitize but silent on near-zero vectors, which are left unchanged, so it suits
        /// callers that may hold a zero vector.
        /// </summary>
        public void UnitizeIfNonZero()
        {
            double dSq = x * x + y * y + z * z;
            if (dSq > 1.0E-24) {
                double dSqrt = Math.Sqrt(dSq);
                x = x / dSqrt;
                y = y / dSqrt;
                z = z / dSqrt;
            }
        }
        /// <summary>
        /// Near-zero vectors trigger IwAssert.Fails and are left as they are, so the result is not
        /// unit length in that case. The methods here that unitize copies of their inputs inherit
        /// this behaviour.
        /// </summary>
        public void Unitize()
        {
            double dSq = x * x + y * y + z * z;
            if (dSq < 1.0E-24) {
                IwAssert.Fails();
                return;
            }
            // Skips the square root when the squared length already equals 1 to within 1.0E-24.
            if (Math.Abs(dSq - 1.0) < 1.0E-24) {
                return;
            }

            double dSqrt = IwMath.Sqrt(dSq);
            x = x / dSqrt;
            y = y / dSqrt;
            z = z / dSqrt;
        }
        public double Dot(IwVector3d other)
        {
            return (x * other.x + y * other.y + z * other.z);
        }
        /// <summary>
        /// Passing by ref avoids copying the struct argument; the result is identical to Dot.
        /// </summary>
        public double DotFaster(ref IwVector3d other)
        {
            return (x * other.x + y * other.y + z * other.z);
        }
        public double DistanceBetween(IwVector3d other)
        {
            double dx = x - other.x;
            double dy = y - other.y;
            double dz = z - other.z;
            return IwMath.Sqrt(dx * dx + dy * dy + dz * dz);
        }
        public double DistanceBetweenSquared(IwVector3d other)
        {
            double dx = x - other.x;
            double dy = y - other.y;
            double dz = z - other.z;
            return (dx * dx + dy * dy + dz * dz);
        }
        /// <summary>
        /// Unitizes copies, so neither input changes, and both inputs must be nonzero.
        /// </summary>
        public double AngleBetweenInRadians(IwVector3d other)
        {
            IwVector3d thisVec = this;
            IwVector3d otherVec = other;
            thisVec.Unitize();
            otherVec.Unitize();
            double dAcos = thisVec.DotFaster(ref otherVec);
            // Rounding can push the dot of two unit vectors slightly past ±1; clamping keeps the
            // ArcCosine argument within −1 to 1.
            if (dAcos > 1.0)
                dAcos = 1.0;
            if (dAcos < -1.0)
                dAcos = -1.0;
            return (IwMath.ArcCosine(dAcos));
        }
        /// <summary>
        /// Expects both vectors to be unit length already. Nothing is unitized here, so for other
        /// lengths the dot is not a cosine and the result is not the angle between them.
        /// </summary>
        public double AngleBetweenInDegreesUnitizedVectors(IwVector3d other)
        {
            double dAcos = DotFaster(ref other);

            if (dAcos > 1.0) {
                dAcos = 1.0;
            }
            if (dAcos < -1.0) {
                dAcos = -1.0;
            }
            return IwMath.RadiansToDegrees(IwMath.ArcCosine(dAcos));
        }
        public void AngleBetweenInRadians(IwVector3d other, out double acos)
        {
            acos = AngleBetweenInRadians(other);
        }
        /// <summary>
        /// Unlike AngleBetweenInRadians, dot values within 1.0E-12 of ±1 snap to exactly ±1, so
        /// nearly parallel or opposite vectors report exactly 0 or 180 degrees.
        /// </summary>
        public double AngleBetweenInDegrees(IwVector3d other)
        {
            IwVector3d thisunit = this;
            IwVector3d otherunit = other;
            thisunit.Unitize();
            otherunit.Unitize();
            double dAcos = thisunit.Dot(otherunit);
            if (dAcos > 0.999999999999) {
                dAcos = 1.0;
            }
            if (dAcos < -0.999999999999) {
                dAcos = -1.0;
            }
            return (IwMath.RadiansToDegrees(IwMath.ArcCosine(dAcos)));
        }
        /// <summary>
        /// Component-wise division. It throws IwException if any divisor component is below 1.0E-12
        /// in magnitude, even when the matching numerator is zero.
        /// </summary>
        public IwVector3d Divide(IwVector3d other)
        {
            if (Math.Abs(other.x) < 1.0E-12 || Math.Abs(other.y) < 1.0E-12 || Math.Abs(other.z) < 1.0E-12) {
                throw new IwException(ac.ij(30545));
            }

            return new IwVector3d(x / other.x, y / other.y, z / other.z);
        }
        /// <summary>
        /// Component-wise product: (1, 2, 3) and (4, 5, 6) give (4, 10, 18). The * operator between
        /// two vectors is the cross product instead.
        /// </summary>
        public IwVector3d Multiply(IwVector3d other)
        {
            return new IwVector3d(x * other.x, y * other.y, z * other.z);
        }

        /// <summary>
        /// The out forms of subtraction, addition, copy and cross product write straight into the
        /// caller's variable instead of returning a new value.
        /// </summary>
        public void Subtract(IwVector3d other, out IwVector3d result)
        {
            result.x = x - other.x;
            result.y = y - other.y;
            result.z = z - other.z;
        }
        public void Add(IwVector3d other, out IwVector3d result)
        {
            result.x = x + other.x;
            result.y = y + other.y;
            result.z = z + other.z;
        }

        public void Copy(out IwVector3d result)
        {
            result.x = x;
            result.y = y;
            result.z = z;
        }

        public void CrossProduct(IwVector3d other, out IwVector3d result)
        {
            result.x = y * other.z - z * other.y;
            result.y = z * other.x - x * other.z;
            result.z = x * other.y - y * other.x;

        }
        /// <summary>
        /// Normal of the triangle this, nextCCW, nextNextCCW, computed as (next − this) × (nextNext
        /// − this). Its length is twice the triangle's area, and it points toward a viewer who sees
        /// the points counterclockwise; for (0,0,0), (1,0,0), (0,1,0) it is (0, 0, 1).
        /// </summary>
        public IwVector3d CrossProductFromCCWPoints(IwVector3d nextCCW, IwVector3d nextNextCCW)
        {
            IwVector3d nextP1 = nextCCW - this;
            IwVector3d nextp2 = nextNextCCW - this;

            IwVector3d result = nextP1 * nextp2;
            return result;
        }
        /// <summary>
        /// Builds a right-handed orthonormal frame with Z along this vector and X along the part of
        /// the reference perpendicular to it. If the reference is parallel to Z, global X is tried,
        /// then global Y.
        /// </summary>
        public void MakeUnitOrthoVectorsFromZ(IwVector3d crXReference, out IwVector3d rXAxis, out IwVector3d rYAxis, out IwVector3d rZAxis)
        {
            rZAxis = this;
            rZAxis.Unitize();
            rYAxis = rZAxis * crXReference;
            if (rYAxis.LengthSquared() < 1.0E-24) {
                rYAxis = rZAxis * UnitX;
            }
            if (rYAxis.LengthSquared() < 1.0E-24) {
                rYAxis = rZAxis * UnitY;
            }
            rYAxis.Unitize();
            rXAxis = rYAxis * rZAxis;
            rXAxis.Unitize();
        }

        /// <summary>
        /// A unit vector in this direction; this vector is left as it is.
        /// </summary>
        public IwVector3d Unitized()
        {
            IwVector3d result = this;
            result.Unitize();
            return result;
        }

        /// <summary>
        /// The distance between the two points.
        /// </summary>
        public static double Distance(IwVector3d crFirst, IwVector3d crSecond)
        {
            return crFirst.DistanceBetween(crSecond);
        }

        /// <summary>
        /// The cross product first x second.
        /// </summary>
        public static IwVector3d Cross(IwVector3d crFirst, IwVector3d crSecond)
        {
            return crFirst * crSecond;
        }

        /// <summary>
        /// The angle in degrees (0 to 180) between the vectors; 0 when either is shorter than the
        /// tolerance.
        /// </summary>
        public static double AngleBetweenVectors(IwVector3d crFirst, IwVector3d crSecond, double dTolerance)
        {
            if (crFirst.Length() < dTolerance || crSecond.Length() < dTolerance) {
                return 0.0;
            }
            return crFirst.AngleBetweenInDegrees(crSecond);
        }

        /// <summary>
        /// Scales the coordinates by those of the scale vector.
        /// </summary>
        public void Transform(IwVector3d crScale)
        {
            x *= crScale.x;
            y *= crScale.y;
            z *= crScale.z;
        }

        /// <summary>
        /// Maps this point by the placement (<see cref="IwAxis2Placement.TransformPoint(IwVector3d)"/>).
        /// </summary>
        public void Transform(IwAxis2Placement crPlacement)
        {
            this = crPlacement.TransformPoint(this);
        }

        /// <summary>
        /// Turns this vector by the placement's axes, without its origin (<see cref="IwAxis2Placement.TransformVector(IwVector3d)"/>).
        /// </summary>
        public void Rotate(IwAxis2Placement crPlacement)
        {
            this = crPlacement.TransformVector(this);
        }

        /// <summary>
        /// Builds a right-handed orthonormal frame with X along this vector, Z = X × reference and
        /// Y = Z × X, which puts Y along the reference's part perpendicular to X. A missing or
        /// parallel reference falls back to global Y, then global Z. If both give a zero cross
        /// product, IwException is thrown.
        /// </summary>
        public void MakeUnitOrthoVectors(IwVector3d? pYReference, out IwVector3d rXAxis, out IwVector3d rYAxis, out IwVector3d rZAxis)
        {
            // build coord system, x axis first, the one that is in our hands
            rXAxis = this;
            rXAxis.Unitize();

            if (pYReference.HasValue) {
                rZAxis = rXAxis * pYReference.Value;
                Double length = rZAxis.LengthSquared();
                if (!rZAxis.IsZeroVector()) {
                    rZAxis.Unitize();
                    rYAxis = rZAxis * rXAxis;
                    rYAxis.Unitize();
                    return;
                }
            }

            // No yReference 
            // try global Y as yReference
            IwVector3d globalY = new IwVector3d(0.0, 1.0, 0.0); // global Y as yReference
            rZAxis = rXAxis * globalY;

            if (rZAxis.IsZeroVector()) {
                // still zero means our orig x is colinear with global Y
                // try global Z as yReference
                globalY = new IwVector3d(0.0, 0.0, 1.0); // global Z as yReference
                rZAxis = rXAxis * globalY;
                if (rZAxis.LengthSquared() < 1.0E-24) {
                    throw new IwException(ac.ij(30630));
                }
            }
            rZAxis.Unitize();
            rYAxis = rZAxis * rXAxis;
            rYAxis.Unitize();

            return;

        }

        /// <summary>
        /// Removes the component along the normal, treating it as a plane through the origin; the
        /// normal must be unit length or ProjectPointToPlane throws.
        /// </summary>
        public IwVector3d ProjectToPlane(IwVector3d crPlaneNormal)
        {
            return ProjectPointToPlane(new IwVector3d(0.0, 0.0, 0.0), crPlaneNormal);
        }
        /// <summary>
        /// Returns the direction of the in-plane projection with length |v| / sin θ, where θ is the
        /// angle between the normal and this vector. Example: (1, 0, 1) with normal (0, 0, 1) has θ
        /// = 45 degrees and projection (1, 0, 0). The length is √2 / sin 45° = 2, giving (2, 0, 0).
        /// </summary>
        public IwVector3d ProjectionWithPurpendicularLength(IwVector3d crPlaneNormal)
        {
            IwVector3d projection = ProjectToPlane(crPlaneNormal);

            double ang = crPlaneNormal.AngleBetweenInRadians(this);
            double tempOut = IwMath.DegreesToRadians(90.0) - ang;
            double purpendicularProjection = Length() / Math.Cos(tempOut);

            projection.Unitize();
            projection *= purpendicularProjection;

            return projection;
        }
        /// <summary>
        /// Slides this point along directionOfProjection until it meets the plane through the
        /// origin with the given normal. The distance comes from the line parameter returned by
        /// IwGeometryUtilities.LinePlaneIntersect.
        /// </summary>
        public IwVector3d ParallelProjectionToPlane(IwVector3d crPlaneNormal, IwVector3d directionOfProjection)
        {
            IwVector3d compVec = new IwVector3d(0.0, 0.0, 0.0);
            double time;
            bool lineOnPlane;
            if (!IwGeometryUtilities.LinePlaneIntersect(this, directionOfProjection, compVec, crPlaneNormal, out time, out lineOnPlane)) {
                IwAssert.Fails();
            }
            return this + time * directionOfProjection;
        }
        /// <summary>
        /// Reflects across the plane through the origin with this normal: the in-plane part is kept
        /// and the normal part reversed. Mirroring (1, 2, 3) with normal (0, 0, 1) gives (1, 2,
        /// −3).
        /// </summary>
        public IwVector3d MirrorVector(IwVector3d mirrorPlaneVector)
        {
            IwVector3d tempMirrorPlaneVector = mirrorPlaneVector;
            tempMirrorPlaneVector.Unitize();
            IwVector3d projVec = ProjectToPlane(tempMirrorPlaneVector);
            IwVector3d PerpendicularVec = projVec - this;
            return projVec + PerpendicularVec;
        }
        public IwVector3d ProjectPointToPlane(IwVector3d crPlanePoint, IwVector3d crPlaneNormal)
        {
            // The normal must be unit length to within 1.0E-12; otherwise IwException is thrown.
            if (Math.Abs(crPlaneNormal.Length() - 1.0) > 1.0E-12) {
                throw new IwException(ac.ij(30699));
            }

            IwVector3d diff = this - crPlanePoint;
            // (N × d) × N equals d − N(N·d) for unit N, the part of d lying in the plane. If it is
            // zero, the point sits on the normal line through crPlanePoint, which is then the
            // projection. Otherwise the in-plane part is rebuilt as its unit direction times the
            // component of d along it.
            IwVector3d norm = crPlaneNormal * diff * crPlaneNormal;
            if (norm.IsZeroVector()) {
                return crPlanePoint;
            }

            norm.Unitize();
            return crPlanePoint + norm * diff.Dot(norm);
        }
        /// <summary>
        /// Derivative of this vector's unit direction, given that cr1stDerivOf is the derivative of
        /// this vector. The formula is (v′|v| − v(v·v′)/|v|) / |v|², which equals v′/|v| −
        /// v(v·v′)/|v|³. Throws when this vector's squared length is below 1.0E-24.
        /// </summary>
        public IwVector3d UnitizedDerivative(IwVector3d cr1stDerivOf)
        {
            double len = Dot(this);// tight unitization
            double lenSqrt = IwMath.Sqrt(len);
            if (len < 1.0E-24) {
                throw new IwException(ac.ij(30816));
            }

            double dot = Dot(cr1stDerivOf);
            return (cr1stDerivOf * lenSqrt - this * (dot / lenSqrt)) / len;
        }
        /// <summary>
        /// Product rule for the cross product, (a × b)′ = a′ × b + a × b′, with a this vector, b
        /// otherVector and a′, b′ the given derivatives, written out component by component.
        /// </summary>
        public IwVector3d DerivativeOfCrossProduct(IwVector3d otherVector, IwVector3d thisPrime, IwVector3d otherPrime)
        {
            IwVector3d correct;
            IwVector3d tmp1 = this;
            IwVector3d tmp2 = otherVector;
            IwVector3d tmp3 = thisPrime;
            IwVector3d tmp4 = otherPrime;
            correct.x = (tmp3.y * tmp2.z + tmp1.y * tmp4.z) - (tmp3.z * tmp2.y + tmp1.z * tmp4.y);
            correct.y = (tmp3.z * tmp2.x + tmp1.z * tmp4.x) - (tmp3.x * tmp2.z + tmp1.x * tmp4.z);
            correct.z = (tmp3.x * tmp2.y + tmp1.x * tmp4.y) - (tmp3.y * tmp2.x + tmp1.y * tmp4.x);
            return correct;
        }
        /// <summary>
        /// Wrapper that asserts on failure; in that case the result is the 0 that the out overload
        /// sets first.
        /// </summary>
        public double CCWAngleBetweenInDegrees(IwVector3d startVector, IwVector3d endVector)
        {
            double retAngle;
            if (CCWAngleBetweenInDegrees(startVector, endVector, out retAngle) != IwStatus.Success) {
                IwAssert.Fails();
            }
            return retAngle;
        }

        /// <summary>
        /// Signed angle from startVector to endVector, measured about this vector as axis. Both
        /// vectors are first reduced to their parts perpendicular to the axis, and the unsigned
        /// angle between those parts is negated when a × b points against the axis. With axis (0,
        /// 0, 1), start (1, 0, 0) and end (0, 1, 0) give 90, while end (0, −1, 0) gives −90.
        /// </summary>
        public IwStatus CCWAngleBetweenInDegrees(IwVector3d startVector, IwVector3d endVector, out double angleInDegrees)
        {
            angleInDegrees = 0.0;

            // (n × s) × n equals s(n·n) − n(n·s), the part of s perpendicular to n scaled by |n|².
            // It vanishes when s is parallel to the axis or the axis is zero, and that case
            // returns Error.
            IwVector3d a = this * startVector * this;
            if (a.LengthSquared() < 1.0E-24) {
                return IwStatus.Error;
            }
            IwVector3d b = this * endVector * this;
            if (b.LengthSquared() < 1.0E-24) {
                return IwStatus.Error;
            }
            double angle = a.AngleBetweenInDegrees(b);
            IwVector3d lnrCrossVec = a * b;
            double dot = lnrCrossVec.Dot(this);
            if (dot < 0.0) {
                angle = -angle;
            }
            angleInDegrees = angle;
            return IwStatus.Success;
        }

        /// <summary>
        /// Same signed angle mapped into 0 to 360, so −90 becomes 270. When either vector is
        /// parallel to the axis, it reports through IwAssert.Message and returns the plain unsigned
        /// angle between the original vectors.
        /// </summary>
        public double CCWPositiveAngleBetweenInDegrees(IwVector3d startVector, IwVector3d endVector)
        {
            IwVector3d a = this * startVector * this;
            if (a.LengthSquared() < 1.0E-24) {
                double ab = startVector.AngleBetweenInDegrees(endVector);
                IwAssert.Message(ac.ij(30931));
                return ab;
            }

            IwVector3d b = this * endVector * this;
            if (b.LengthSquared() < 1.0E-24) {
                double ab = startVector.AngleBetweenInDegrees(endVector);
                IwAssert.Message(ac.ij(30931));
                return ab;
            }
            double angle = a.AngleBetweenInDegrees(b);
            IwVector3d lnrCrossVec = a * b;
            double dot = lnrCrossVec.Dot(this);
            if (dot < 0.0) {
                angle = -angle;
            }
            if (angle < 0.0) {
                angle = 360.0 + angle;
            }

            return angle;
        }
        public void CCWAngleBetweenInRadians(IwVector3d startVector, IwVector3d endVector,
                                             out double angleRadians)
        {
            angleRadians = CCWAngleBetweenInRadians(startVector, endVector);
        }

        /// <summary>
        /// Radian form of the signed counterclockwise angle, from −π to π. It throws IwException
        /// where the degree form returns Error, and CCWAngleBetweenInRadiansIsValid returns false
        /// instead.
        /// </summary>
        public double CCWAngleBetweenInRadians(IwVector3d startVector, IwVector3d endVector)
        {
            IwVector3d n = this;
            IwVector3d a = n * startVector * n;
            if (a.LengthSquared() < 1.0E-24) {
                throw new IwException(ac.ij(31095));
            }

            IwVector3d b = n * endVector * n;
            if (b.LengthSquared() < 1.0E-24) {
                throw new IwException(ac.ij(31095));
            }

            double angle = a.AngleBetweenInRadians(b);
            IwVector3d lnrCrossVec = a * b;
            double dot = lnrCrossVec.Dot(n);
            if (dot < 0.0) {
                angle = -angle;
            }
            return angle;
        }
        public bool CCWAngleBetweenInRadiansIsValid(IwVector3d startVector, IwVector3d endVector,
                                                    out double angleRadians)
        {
            angleRadians = 0.0;
            IwVector3d n = this;
            IwVector3d a = n * startVector * n;
            if (a.LengthSquared() < 1.0E-24) {
                return false;
            }

            IwVector3d b = n * endVector * n;
            if (b.LengthSquared() < 1.0E-24) {
                return false;
            }

            double angle = a.AngleBetweenInRadians(b);
            IwVector3d lnrCrossVec = a * b;
            double dot = lnrCrossVec.Dot(n);
            if (dot < 0.0) {
                angle = -angle;
            }
            angleRadians = angle;
            return true;
        }

        public void Set(Double dX, Double dY, Double dZ)
        {
            x = dX;
            y = dY;
            z = dZ;
        }

        /// <summary>
        /// Solves x·s + y·t = z for this vector together with the same form for otherEquation,
        /// setting solutionValue1 = s and solutionValue2 = t. Example: this (1, 1, 3) and other (1,
        /// −1, 1) encode s + t = 3 and s − t = 1, giving s = 2 and t = 1. Returns false when the
        /// system is singular or neither equation has a usable x coefficient.
        /// </summary>
        public bool SolveTwoLinearEquations(IwVector3d otherEquation, out double solutionValue1, out double solutionValue2)
        {
            solutionValue1 = 0.0;
            solutionValue2 = 0.0;
            double dDen1 = otherEquation.y * this.x - otherEquation.x * this.y;
            if (Math.Abs(dDen1) < 1.0E-24) {
                return false;
            }
            // Computes t by Cramer's rule as (a1·c2 − a2·c1) / (a1·b2 − a2·b1), where a, b, c are
            // the x, y, z of each equation; in the example this is (1 − 3) / (−1 − 1) = 1.
            double dK = (otherEquation.z * this.x - otherEquation.x * this.z) / dDen1;
            double den2 = System.Math.Abs(this.x);
            // s is back-substituted from this equation when its x coefficient is large enough
            // relative to t. Otherwise it comes from otherEquation, provided that equation's x
            // coefficient exceeds 1.0E-12.
            if (den2 > 1.0E-12 * System.Math.Max(1.0E-12, System.Math.Abs(dK))) {
                solutionValue1 = (this.z - this.y * dK) / this.x;
                solutionValue2 = dK;
                return true;
            }
            den2 = System.Math.Abs(otherEquation.x);
            if (den2 > 1.0E-12) {
                solutionValue1 = (otherEquation.z - otherEquation.y * dK) / otherEquation.x;
                solutionValue2 = dK;
                return true;
            }
            return false;
        }


        public void Swap(ref IwVector3d otherVector)
        {
            IwVector3d tempVec = new IwVector3d(x, y, z);
            this = otherVector;
            otherVector = tempVec;
        }

        #endregion IwVector3d GLOBAL VECTOR FUNCTIONS

        #region IO and Misc---------------------------------------------

        public override string ToString()
        {
            return String.Format(ac.ij(30417), x, y, z);
        }
        public void Dump()
        {
            Console.WriteLine(ToString());
        }

        /// <summary>
        /// Splits on single spaces and skips tokens that do not parse, including the empty ones
        /// left by repeated spaces, then takes the first three numbers: "p 1  2 3 4" yields (1, 2,
        /// 3). Parsing follows Double.TryParse's current-culture rules. With fewer than three
        /// numbers it returns false, but the coordinates already read stay written.
        /// </summary>
        public bool FromString(string vecString)
        {
            char[] delimiters = new char[] { ' ' };
            string[] values = vecString.Split(delimiters);
            int valueIndex = 0;
            for (int i = 0; i < values.Length; i++) {
                double d;
                if (Double.TryParse(values[i], out d)) {
                    this[valueIndex++] = d;
                    if (valueIndex == 3) {
                        break;
                    }
                }
            }
            if (valueIndex != 3) {
                // something went wrong
                return false;
            }
            return true;
        }


        #endregion IO and Misc------------------------------------------

        #region Operators -----------------------------------------------

        /// <summary>
        /// The operators change their by-value parameter copies and return them, so the caller's
        /// operands are untouched.
        /// </summary>
        public static IwVector3d operator +(IwVector3d v1, IwVector3d v2)
        {
            v1.x += v2.x;
            v1.y += v2.y;
            v1.z += v2.z;
            return v1;
        }
        public static IwVector3d operator -(IwVector3d v1, IwVector3d v2)
        {
            v1.x -= v2.x;
            v1.y -= v2.y;
            v1.z -= v2.z;
            return v1;
        }
        public static IwVector3d operator -(IwVector3d v)
        {
            v.x = -v.x;
            v.y = -v.y;
            v.z = -v.z;
            return v;
        }

        /// <summary>
        /// Cross product a × b, not a component-wise product; the temporaries keep a's old
        /// coordinates until all three are computed. Chains associate left to right, so n * s * n
        /// is (n × s) × n.
        /// </summary>
        public static IwVector3d operator *(IwVector3d a, IwVector3d b)
        {
            double tmpX = a.y * b.z - a.z * b.y;
            double tmpY = a.z * b.x - a.x * b.z;
            double tmpZ = a.x * b.y - a.y * b.x;
            a.x = tmpX;
            a.y = tmpY;
            a.z = tmpZ;
            return a;
        }
        public static IwVector3d operator *(IwVector3d v1, double d)
        {
            v1.x *= d;
            v1.y *= d;
            v1.z *= d;
            return v1;
        }
        public static IwVector3d operator *(double d, IwVector3d v1)
        {
            v1.x *= d;
            v1.y *= d;
            v1.z *= d;
            return v1;
        }

        /// <summary>
        /// A divisor below 1.0E-12 in magnitude is handled by first scaling the vector and divisor
        /// by the largest coordinate, which gives the same quotient: (4, 0, 0) / 1.0E-13 becomes
        /// (1, 0, 0) / 2.5E-14 = (4.0E13, 0, 0). A vector whose largest coordinate is below 1.0E-24
        /// is returned as is. DivideByZeroException is thrown when the scaled divisor is below
        /// 1.0E-24, which includes zero.
        /// </summary>
        public static IwVector3d operator /(IwVector3d v1, double d)
        {
            if (Math.Abs(d) < 1.0E-12) {
                double biggest = v1.MaxDimension;
                if (biggest < 1.0E-24) {
                    return v1;
                }
                double tempD = d / biggest;
                if (Math.Abs(tempD) < 1.0E-24) {
                    throw new DivideByZeroException(ac.ij(30340));
                }
                v1.x = v1.x / biggest;
                v1.y = v1.y / biggest;
                v1.z = v1.z / biggest;
                d = tempD;
            }
            v1.x /= d;
            v1.y /= d;
            v1.z /= d;
            return v1;
        }

        /// <summary>
        /// Exact equality with no tolerance; Equals(x, y, z) gives a tolerant test.
        /// </summary>
        public static bool operator ==(IwVector3d vec1, IwVector3d vec2)
        {
            return vec1.Equals(vec2);
        }
        public static bool operator !=(IwVector3d vec1, IwVector3d vec2)
        {
            return (!(vec1.Equals(vec2)));
        }
        /// <summary>
        /// Compares only x, y and z and ignores the 4D vector's w, so (1, 2, 3) equals (1, 2, 3,
        /// 5).
        /// </summary>
        public bool Equals(IwVector4d other)
        {
            if (this.x != other.x) {
                return false;
            }
            if (this.y != other.y) {
                return false;
            }
            if (this.z != other.z) {
                return false;
            }
            return true;
        }

        #endregion Operators ---------------------------------------------

        #region Drawing -----------------------------------------------

        /// <summary>
        /// Draws this point and then calls Gfx.Show(false). Draw alone leaves showing to the
        /// caller, which lets DrawPointArray draw many points and show once.
        /// </summary>
        public void DrawAndShow()
        {
            this.Draw();
            Gfx.Show(false);
        }

        public void Draw()
        {
            Gfx.DrawPoint(this);
        }

        public static void DrawPointArray(IEnumerable<IwVector3d> points)
        {
            foreach (IwVector3d pPoint in points) {
                pPoint.Draw();
            }
            Gfx.Show(false);
        }
        /// <summary>
        /// Same as DrawPointArray, after switching Gfx to cyan.
        /// </summary>
        public static void dPointArray(IEnumerable<IwVector3d> points)
        {
            Gfx.Cyan();
            foreach (IwVector3d pPoint in points) {
                pPoint.Draw();
            }
            Gfx.Show(false);
        }
        /// <summary>
        /// Centers the view on this point with the given radius before drawing it; Gfx.Show is not
        /// called.
        /// </summary>
        public void DrawZoom(double radius)
        {
            Gfx.HighPrecisionCenter(true, this, radius);
            Draw();
        }

        /// <summary>
        /// Draws each vector from the point with the same index, so points needs at least as many
        /// entries as vectors.
        /// </summary>
        public static void DrawVectorArray(IwTArray<IwVector3d> vectors, IwTArray<IwVector3d> points)
        {
            for (int i = 0; i < vectors.Size; i++) {
                IwVector3d vec = vectors[i];
                vec.Draw(points[i]);
            }
            Gfx.Show(false);
        }
        public void DrawAndShow(IwVector3d basePoint)
        {
            Draw(basePoint);
            Gfx.Show(false);
        }

        /// <summary>
        /// Draws the base point and a segment from it to base + this, picturing this vector as a
        /// direction anchored at the point.
        /// </summary>
        public void Draw(IwVector3d sBasePoint)
        {
            Gfx.DrawPoint(sBasePoint);
            Gfx.DrawLine(sBasePoint, sBasePoint + this);
        }

        #endregion Drawing -----------------------------------------------

    }
}

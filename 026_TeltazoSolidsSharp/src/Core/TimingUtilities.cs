/*
 * Provides timing, call-counting, flat-array indexing and small numeric value types used elsewhere
 * in the solids code. HiPerfTimer reads a monotonic tick counter through Stopwatch and turns tick
 * differences into seconds. IwDebugCounter counts calls per name in a shared static dictionary,
 * and IwStackCounter prints a name-to-count dictionary sorted by count. Quaternion and the 4×4
 * Matrix use the row-vector convention, with translation in row 4; TransformCoordinateHomogeneous
 * multiplies a point on the left, and Multiply composes with the left matrix applied first. The
 * float vector structs convert to and from the double vector types and delegate drawing to Gfx.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace Teltazo.SolidsSharp.Core
{
	// <summary>
    ///  A high performance timer accurate to microseconds
    /// </summary>
    public class HiPerfTimer {
        /// <summary>
        /// The starting time
        /// </summary>
        private long StartTime;
		/// <summary>
		/// The ending time
		/// </summary>
        private long StopTime;
		/// <summary>
        /// The clock frequency of the timer
		/// </summary>
        private long ClockFrequency;
		
		/// <summary>
		/// Reads the counter frequency once per instance into ClockFrequency, which Duration
		/// divides by. The first instance created also overwrites the static timeOfFirstTimer with
		/// the current time.
		/// </summary>
		public HiPerfTimer() {
            if(firstTime) {
                firstTime = false;
                timeOfFirstTimer = DateTime.Now;
            }
			StartTime = 0;
			StopTime = 0;
			ClockFrequency = 0;
			// The frequency helper copies Stopwatch.Frequency and returns true.
			if ( !QueryPerformanceFrequency(out ClockFrequency)) {
                throw new IwException();
            }
			
		}

		/// <summary>
		/// Win32 query for the number of GUI objects held by a process; PrintGDIResources passes
		/// flag 0 for GDI objects and 1 for USER objects. Being a User32 import, it resolves only
		/// on Windows.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("User32", CharSet=CharSet.Auto)]
		private static extern int GetGuiResources(IntPtr hProcess, int uiFlags);
        /// <summary>
        /// Set to false by the first constructor call so that timeOfFirstTimer is written by one
        /// instance only.
        /// </summary>
        static bool firstTime = true;
        /// <summary>
        /// The initializer fixes a time when the type is initialised; the first constructor call
        /// then replaces it.
        /// </summary>
        static DateTime timeOfFirstTimer = DateTime.Now;
		// The high-resolution counter through Stopwatch, which reads QueryPerformanceCounter on Windows
		// and the monotonic clock elsewhere (Kernel32 is not there).
		private static bool QueryPerformanceCounter(out long perfcount) { perfcount = Stopwatch.GetTimestamp(); return true; }
		/// <summary>
		/// Reports ticks per second of the same counter, so dividing a tick difference by it yields
		/// seconds.
		/// </summary>
		private static bool QueryPerformanceFrequency(out long perffreq) { perffreq = Stopwatch.Frequency; return true; }
        
        /// <summary>
        /// Reads both GUI counts for the current process and sends one formatted line through
        /// IwAssert.Message. The Process object is disposed by the using block.
        /// </summary>
        public static void PrintGDIResources(string displayString) {
			using (Process p = System.Diagnostics.Process.GetCurrentProcess()) {
				int gdiResorces = GetGuiResources(p.Handle, 0);
				int gdiUserResources = GetGuiResources(p.Handle, 1);
                StringBuilder mm = new StringBuilder();
                mm.AppendFormat("{0}: GDI Resources = {1} User Resources= {2}", displayString, gdiResorces, gdiUserResources);
                IwAssert.Message(mm.ToString());
			}
        }
		/// <summary>
		/// Records the current tick count; Duration and TimeSinceStart measure from this value, so
		/// Start must run before either.
		/// </summary>
		public void Start() { QueryPerformanceCounter(out StartTime); }
		/// <summary>
        /// Stops the timer
		/// </summary>
		public void Stop() { QueryPerformanceCounter(out StopTime); } 

		/// <summary>
		/// Returns raw counter ticks since Start, not seconds; divide by the frequency to convert,
		/// as Duration does.
		/// </summary>
		public double TimeSinceStart() {
			long now;
			QueryPerformanceCounter(out now);
			return now - StartTime;
		}
		/// <summary>
		/// Returns the duration of the timer (in seconds)
        /// </summary>
        public double Duration { get { return (double)(StopTime - StartTime) / ClockFrequency; } }
		
        /// <summary>
        /// Stops, reads the elapsed seconds, then restarts at once, so the next interval begins
        /// where this one ended.
        /// </summary>
        public void ShowAndReStart(string timerDescription) {
            Stop();
            double duration = Duration;
            Start();
        }

    }


    /// <summary>
    /// Prints a name-to-count dictionary in descending count order; the constructor only sets its
    /// out value to zero.
    /// </summary>
    public class IwStackCounter {

        public IwStackCounter(out int currentCount) {
            currentCount = 0;
        }
        /// <summary>
        /// Shared by all callers through the static field; it is a different dictionary from
        /// IwDebugCounter.counters.
        /// </summary>
        public static Dictionary<string, int> counters = new Dictionary<string, int>();
        /// <summary>
        /// Builds two parallel arrays kept in descending count order by insertion, then prints one
        /// "count name" line per entry.
        /// </summary>
        public static void PrintStackCounts() {
            IwTArray<string> methodNames = new IwTArray<string>();
            IwTArray<int> methodCounts = new IwTArray<int>();
            Console.WriteLine("--method call counts (sorted)--");
            // Enumerates a copy, so entries added to the live dictionary while printing do not
            // affect this pass.
            Dictionary<string, int> copyCounters = new Dictionary<string, int>(counters);
            foreach (KeyValuePair<string, int> namedCounter in copyCounters) {
                int countOfMethodCalls = namedCounter.Value;
                int insertIndex = -1;
                // Finds the first stored count strictly smaller than the new one. With stored
                // counts 5 and 3, a new 4 stops at index 1, giving 5, 4, 3; an equal count goes
                // after existing ties.
                for (int i = 0; i < methodCounts.Size; i++) {
                    if (countOfMethodCalls > methodCounts[i]) {
                        insertIndex = i;
                        break;
                    }
                }
                string methodName = namedCounter.Key;
                // No smaller count was found, so this entry is the smallest so far and goes at the
                // end.
                if (insertIndex == -1) {
                    methodNames.Add(methodName);
                    methodCounts.Add(countOfMethodCalls);
                } else {
                    // Both arrays are inserted at the same index to keep each name aligned with
                    // its count.
                    methodNames.InsertAt(insertIndex, methodName);
                    methodCounts.InsertAt(insertIndex, countOfMethodCalls);
                }
            }
            for (int i = 0; i < methodNames.Size; i++) {
                Console.WriteLine(methodCounts[i] + " " + methodNames[i]);
            }
        }
    }
    /// <summary>
    /// Counts calls per name across all threads in a static dictionary, returning the count for
    /// this call through the out parameter.
    /// </summary>
    public class IwDebugCounter {

        /// <summary>
        /// A name seen for the first time starts at 1, so the first call returns 1 and leaves 2
        /// stored; the second call returns 2 and leaves 3.
        /// </summary>
        public IwDebugCounter(string methodName, out int currentCount) {
            // The lock covers the check, the read and the increment together, so two threads
            // cannot both see the name as missing or receive the same count.
            lock(counters) {
                if(!counters.ContainsKey(methodName)) {
                   counters.Add(methodName, 1);
                }
                currentCount = counters[methodName];
                counters[methodName]++;
            }
        }
        public static Dictionary<string, int> counters = new Dictionary<string, int>();
    }

    #region integer Least point dimensinoal arrays
    /// <summary>
    /// Maps 2-, 3- or 4-dimensional indices to one offset in a flat array, row-major, with the last
    /// index varying fastest. No bounds are checked.
    /// </summary>
    public struct IwArrayIndexer
    {
        /// <summary>
        /// Records which constructor was used: 2, 3 or 4. The default struct value leaves it and
        /// all strides at 0.
        /// </summary>
        public int m_lDimension;
        int m_lDimension1;
        int m_lDimension2;
        int m_lDimension3;
        int m_lDimension4;
        /// <summary>
        /// Number of elements one step of the second-to-last index skips, equal to the innermost
        /// dimension length.
        /// </summary>
        public int m_lStride1;
        public int m_lStride2;
        public int m_lStride3;

        /// <summary>
        /// Arguments run from outermost to innermost. For 3 rows of 5, pass (3, 5); the stride is
        /// 5, and element [2, 4] maps to 2*5+4 = 14.
        /// </summary>
        public IwArrayIndexer(int lDimension2, int lDimension1)
        {
            m_lDimension = 2;
            m_lDimension1 = lDimension1;
            m_lDimension2 = lDimension2;
            m_lDimension3 = 0;
            m_lDimension4 = 0;
            m_lStride1 = m_lDimension1;
            m_lStride2 = 0;
            m_lStride3 = 0;
        }

        /// <summary>
        /// For dimensions (4, 3, 2) the strides are 2 and 6, so [1, 2, 1] maps to 1*6 + 2*2 + 1 =
        /// 11.
        /// </summary>
        public IwArrayIndexer(int lDimension3, int lDimension2, int lDimension1)
        {
            m_lDimension = 3;
            m_lDimension1 = lDimension1;
            m_lDimension2 = lDimension2;
            m_lDimension3 = lDimension3;
            m_lDimension4 = 0;
            m_lStride1 = m_lDimension1;
            m_lStride2 = m_lDimension1 * m_lDimension2;
            m_lStride3 = 0;
        }

        /// <summary>
        /// Stride3 is the product of the three inner dimensions, the size of one block of the
        /// outermost index.
        /// </summary>
        public IwArrayIndexer(int lDimension4, int lDimension3, int lDimension2, int lDimension1)
        {
            m_lDimension = 4;
            m_lDimension1 = lDimension1;
            m_lDimension2 = lDimension2;
            m_lDimension3 = lDimension3;
            m_lDimension4 = lDimension4;
            m_lStride1 = m_lDimension1;
            m_lStride2 = m_lDimension1 * m_lDimension2;
            m_lStride3 = m_lDimension1 * m_lDimension2 * m_lDimension3;
        }


        /// <summary>
        /// Uses only Stride1, so it matches the two-dimensional constructor.
        /// </summary>
        public int this[int index1, int index2]
        {
            get
            {
                return index1 * m_lStride1 + index2;
            }
        }

        /// <summary>
        /// Needs Stride2, which only the three- and four-dimensional constructors set.
        /// </summary>
        public int this[int index1, int index2, int index3]
        {
            get
            {
                return index1 * m_lStride2 + index2 * m_lStride1 + index3;
            }
        }

        /// <summary>
        /// Needs Stride3, which only the four-dimensional constructor sets; on a smaller indexer
        /// the first index contributes nothing.
        /// </summary>
        public int this[int index1, int index2, int index3, int index4]
        {
            get
            {
                return index1 * m_lStride3 + index2 * m_lStride2 + index3 * m_lStride1 + index4;
            }
        }

    }
    #endregion

    #region vector and matrix classes

    /// <summary>
    /// Quaternion with vector part X, Y, Z and scalar part W.
    /// </summary>
    [System.Serializable()]
    public struct Quaternion
    {
        public double X;
        public double Y;
        public double Z;
        public double W;

        public Quaternion(double x, double y, double z, double w)
        {
            this.X = x;
            this.Y = y;
            this.Z = z;
            this.W = w;
        }

        /// <summary>
        /// Inverts this quaternion.
        /// </summary>
        public void Invert()
        {
            // Conjugate divided by the squared norm, so a unit quaternion becomes its conjugate.
            // An all-zero quaternion gives an infinite reciprocal and NaN components.
            double normSquared = (((this.X * this.X) + (this.Y * this.Y)) + (this.Z * this.Z)) + (this.W * this.W);
            double invNormSquared = 1.0 / normSquared;
            this.X = -this.X * invNormSquared;
            this.Y = -this.Y * invNormSquared;
            this.Z = -this.Z * invNormSquared;
            this.W *= invNormSquared;
        }

        /// <summary>
        /// Scales this quaternion so that W is one.
        /// </summary>
        public void Normalize()
        {
            // Divides by W rather than by the length, so the result has W = 1 and is not unit
            // length in general. W = 0 yields infinities or NaN.
            this.X /= this.W;
            this.Y /= this.W;
            this.Z /= this.W;
            this.W = 1;
        }

        /// <summary>
        /// Builds a rotation of angleRad radians about axis using half-angle terms. For angle π
        /// about the Z axis this gives (0, 0, 1, 0). The axis is unitized first, so its length does
        /// not matter unless it is zero.
        /// </summary>
        public static Quaternion RotationAxis(IwVector3d axis, double angleRad)
        {
            axis.Unitize();
            double angleRadOver2 = angleRad * 0.5;

            double sinVal = Math.Sin(angleRad * 0.5);
            double cosVal = Math.Cos(angleRadOver2);
            return new Quaternion(axis.x * sinVal, axis.y * sinVal, axis.z * sinVal, cosVal);
        }

        public static Quaternion Identity
        {
            get { return new Quaternion(0, 0, 0, 1); }
        }

        /// <summary>
        /// Converts to angle and axis, builds a placement rotated by that angle in degrees, and
        /// lets it transform the vector. Reading Angle and Axis may rescale this quaternion when W
        /// exceeds 1.
        /// </summary>
        public IwVector3d TransformVector(IwVector3d vectorToTransform)
        {
            double angle = this.Angle;
            IwVector3d axis = this.Axis;
            IwAxis2Placement mat = new IwAxis2Placement(false);
            mat.RotateAboutAxisDegrees(IwMath.RadiansToDegrees(angle), axis);
            return mat.TransformVector(vectorToTransform);
        }

        /// <summary>
        /// Returns 2·acos(W) in radians: W = 1 gives 0 and W = 0 gives π.
        /// </summary>
        public double Angle {
            get {
                IwVector3d axis = IwVector3d.Zero;
                // A W above 1 is outside the domain of Acos, so the quaternion is first divided by
                // W, making W exactly 1 and the angle 0. This changes the stored fields.
                if (W > 1.0)
                {
                    X /= W;
                    Y /= W;
                    Z /= W;
                    W = 1;
                }
                return (2d * Math.Acos(W));
            }
        }
        /// <summary>
        /// Recovers the rotation axis by dividing the vector part by sin(half angle). For a
        /// rotation of π/2 about Z, W ≈ 0.7071 and Z ≈ 0.7071, so the axis is (0, 0, 1).
        /// </summary>
        public IwVector3d Axis
        {
            get
            {
                IwVector3d axis = IwVector3d.Zero;
                if (W > 1.0)
                {
                    X /= W;
                    Y /= W;
                    Z /= W;
                    W = 1;
                }
                // The scale is computed after W is rescaled, so it stays within the domain of Sqrt.
                double scale = Math.Sqrt(1 - W * W);
                double tmpAng = Math.Acos(W);
                const double Epsilon = 0.00001;
                // Near a zero rotation the sine is almost 0, so the vector part is returned
                // unscaled instead of dividing by a tiny number.
                if (scale < Epsilon)
                {
                    axis.x = X;
                    axis.y = Y;
                    axis.z = Z;
                }
                else
                {
                    axis.x = X / scale;
                    axis.y = Y / scale;
                    axis.z = Z / scale;
                }
                return axis;
            }
        }
    }

    /// <summary>
    /// 4×4 matrix stored row by row in fields M11 to M44. Points are treated as row vectors, and
    /// translation sits in M41 to M43.
    /// </summary>
    [System.SerializableAttribute()]
    public struct Matrix
    {
        /// <summary>
        /// Value at row 1 column 1 of the matrix.
        /// </summary>
        public double M11;
        /// <summary>
        /// Value at row 1 column 2 of the matrix.
        /// </summary>
        public double M12;
        /// <summary>
        /// Value at row 1 column 3 of the matrix.
        /// </summary>
        public double M13;
        /// <summary>
        /// Value at row 1 column 4 of the matrix.
        /// </summary>
        public double M14;
        /// <summary>
        /// Value at row 2 column 1 of the matrix.
        /// </summary>
        public double M21;
        /// <summary>
        /// Value at row 2 column 2 of the matrix.
        /// </summary>
        public double M22;
        /// <summary>
        /// Value at row 2 column 3 of the matrix.
        /// </summary>
        public double M23;
        /// <summary>
        /// Value at row 2 column 4 of the matrix.
        /// </summary>
        public double M24;
        /// <summary>
        /// Value at row 3 column 1 of the matrix.
        /// </summary>
        public double M31;
        /// <summary>
        /// Value at row 3 column 2 of the matrix.
        /// </summary>
        public double M32;
        /// <summary>
        /// Value at row 3 column 3 of the matrix.
        /// </summary>
        public double M33;
        /// <summary>
        /// Value at row 3 column 4 of the matrix.
        /// </summary>
        public double M34;
        /// <summary>
        /// Value at row 4 column 1 of the matrix.
        /// </summary>
        public double M41;
        /// <summary>
        /// Value at row 4 column 2 of the matrix.
        /// </summary>
        public double M42;
        /// <summary>
        /// Value at row 4 column 3 of the matrix.
        /// </summary>
        public double M43;
        /// <summary>
        /// Value at row 4 column 4 of the matrix.
        /// </summary>
        public double M44;

        /// <summary>
        /// Initializes a new instance of the Matrix structure.
        /// </summary>
        /// <param name="mat">IwMatrix Object.</param>
        public Matrix(IwMatrix mat)
        {
            // The first IwMatrix index is taken as the row, the same layout CreateIwMatrix writes,
            // so the two convert back and forth entry for entry.
            M11 = mat[0][0];
            M12 = mat[0][1];
            M13 = mat[0][2];
            M14 = mat[0][3];
            M21 = mat[1][0];
            M22 = mat[1][1];
            M23 = mat[1][2];
            M24 = mat[1][3];
            M31 = mat[2][0];
            M32 = mat[2][1];
            M33 = mat[2][2];
            M34 = mat[2][3];
            M41 = mat[3][0];
            M42 = mat[3][1];
            M43 = mat[3][2];
            M44 = mat[3][3];
        }
        /// <summary>
        /// Initializes a new instance of the Matrix structure.
        /// </summary>
        /// <param name="mat">16-element array that contains the initial values for the new instance.</param>
        public Matrix(double[] mat)
        {
            // Reads the array row by row, the same order ToArray writes, so an array from ToArray
            // round-trips.
            M11 = mat[0];
            M12 = mat[1];
            M13 = mat[2];
            M14 = mat[3];
            M21 = mat[4];
            M22 = mat[5];
            M23 = mat[6];
            M24 = mat[7];
            M31 = mat[8];
            M32 = mat[9];
            M33 = mat[10];
            M34 = mat[11];
            M41 = mat[12];
            M42 = mat[13];
            M43 = mat[14];
            M44 = mat[15];
        }


        /// <summary>
            /// Gets an identity matrix.
        /// </summary>
        public static Matrix Identity
        {
            // Fields not listed, M41 to M43, keep the struct default of 0.
            get { return new Matrix { M44 = 1, M33 = 1, M22 = 1, M11 = 1, M14 = 0, M13 = 0, M12 = 0, M24 = 0, M23 = 0, M21 = 0, M34 = 0, M32 = 0, M31 = 0 }; }
        }

        /// <summary>
        /// Outputs the matrix.
        /// </summary>
        /// <returns>Matrix as a formatted deimal value string.</returns>
        public override string ToString()
        {
            // One matrix row per line, each value with three decimals.
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.AppendFormat("{0:F3} {1:F3}  {2:F3}  {3:F3}", M11, M12, M13, M14);
            sb.AppendLine();

            sb.AppendFormat("{0:F3} {1:F3}  {2:F3}  {3:F3}", M21, M22, M23, M24);
            sb.AppendLine();

            sb.AppendFormat("{0:F3} {1:F3}  {2:F3}  {3:F3}", M31, M32, M33, M34);
            sb.AppendLine();

            sb.AppendFormat("{0:F3} {1:F3}  {2:F3}  {3:F3}", M41, M42, M43, M44);
            sb.AppendLine();
            return sb.ToString();
        }


        /// <summary>
        /// Rotation matrix for the row-vector convention. The entries form a pure rotation only for
        /// a unit quaternion; the identity quaternion (0, 0, 0, 1) gives the identity matrix.
        /// </summary>
        public static Matrix RotationQuaternion(Quaternion quaternion)
        {
            Matrix result;
            result = new Matrix();

            var xx = quaternion.X * quaternion.X;
            var yy = quaternion.Y * quaternion.Y;
            var zz = quaternion.Z * quaternion.Z;
            var xy = quaternion.X * quaternion.Y;
            var zw = quaternion.Z * quaternion.W;
            var zx = quaternion.Z * quaternion.X;
            var yw = quaternion.Y * quaternion.W;
            var yz = quaternion.Y * quaternion.Z;
            var xw = quaternion.X * quaternion.W;

            result.M11 = 1.0 - (2.0 * (yy + zz));
            result.M12 = 2.0 * (xy + zw);
            result.M13 = 2.0 * (zx - yw);
            result.M14 = 0.0;
            result.M21 = 2.0 * (xy - zw);
            result.M22 = 1.0 - (2.0 * (zz + xx));
            result.M23 = 2.0 * (yz + xw);
            result.M24 = 0.0;
            result.M31 = 2.0 * (zx + yw);
            result.M32 = 2.0 * (yz - xw);
            result.M33 = 1.0 - (2.0 * (yy + xx));
            result.M34 = 0f;
            result.M41 = 0f;
            result.M42 = 0f;
            result.M43 = 0f;
            result.M44 = 1.0;
            return result;
        }

        /// <summary>
        /// Ignores this instance and returns a new translation matrix with the offset in row 4,
        /// which a row vector with w = 1 picks up. Every field is assigned because the local is
        /// never initialised with new.
        /// </summary>
        public Matrix Translation(double x, double y, double z)
        {
            Matrix result;

            result.M11 = 1.0;
            result.M12 = 0.0;
            result.M13 = 0.0;
            result.M14 = 0.0;
            result.M21 = 0.0;
            result.M22 = 1.0;
            result.M23 = 0.0;
            result.M24 = 0.0;
            result.M31 = 0.0;
            result.M32 = 0.0;
            result.M33 = 1.0;
            result.M34 = 0.0;
            result.M41 = x;
            result.M42 = y;
            result.M43 = z;
            result.M44 = 1;

            return result;
        }

        /// <summary>
        /// Multiplies two matrixes.
        /// </summary>
        /// <param name="right">Matrix to multiply by.</param>
        /// <returns>Result of the Multiplication by right matrix.</returns>
        public Matrix Multiply(Matrix right)
        {
            Matrix left = this;
            return new Matrix
            {
                M11 = left.M11 * right.M11 + left.M12 * right.M21 + left.M13 * right.M31 + left.M14 * right.M41,
            	M12 = left.M11 * right.M12 + left.M12 * right.M22 + left.M13 * right.M32 + left.M14 * right.M42,
            	M13 = left.M11 * right.M13 + left.M12 * right.M23 + left.M13 * right.M33 + left.M14 * right.M43,
            	M14 = left.M11 * right.M14 + left.M12 * right.M24 + left.M13 * right.M34 + left.M14 * right.M44,

            	M21 = left.M21 * right.M11 + left.M22 * right.M21 + left.M23 * right.M31 + left.M24 * right.M41,
            	M22 = left.M21 * right.M12 + left.M22 * right.M22 + left.M23 * right.M32 + left.M24 * right.M42,
            	M23 = left.M21 * right.M13 + left.M22 * right.M23 + left.M23 * right.M33 + left.M24 * right.M43,
            	M24 = left.M21 * right.M14 + left.M22 * right.M24 + left.M23 * right.M34 + left.M24 * right.M44,

            	M31 = left.M31 * right.M11 + left.M32 * right.M21 + left.M33 * right.M31 + left.M34 * right.M41,
            	M32 = left.M31 * right.M12 + left.M32 * right.M22 + left.M33 * right.M32 + left.M34 * right.M42,
            	M33 = left.M31 * right.M13 + left.M32 * right.M23 + left.M33 * right.M33 + left.M34 * right.M43,
            	M34 = left.M31 * right.M14 + left.M32 * right.M24 + left.M33 * right.M34 + left.M34 * right.M44,

            	M41 = left.M41 * right.M11 + left.M42 * right.M21 + left.M43 * right.M31 + left.M44 * right.M41,
            	M42 = left.M41 * right.M12 + left.M42 * right.M22 + left.M43 * right.M32 + left.M44 * right.M42,
            	M43 = left.M41 * right.M13 + left.M42 * right.M23 + left.M43 * right.M33 + left.M44 * right.M43,
            	M44 = left.M41 * right.M14 + left.M42 * right.M24 + left.M43 * right.M34 + left.M44 * right.M44
            };
        }

        /// <summary>
        /// Inverts the matrix.
        /// </summary>
        /// <returns>Inverted matrix.</returns>
        public Matrix Invert()
        {
            // Copies into an IwMatrix, inverts that in place and copies the result back, so the
            // inversion itself is done entirely by IwMatrix.Invert.
            IwMatrix myIwMat = CreateIwMatrix();
            bool ivnertmat = myIwMat.Invert();

            Matrix resultMat = new Matrix(myIwMat);

            return resultMat;
        }

        /// <summary>
        /// Row i of the IwMatrix receives fields M(i+1)1 to M(i+1)4.
        /// </summary>
        public IwMatrix CreateIwMatrix()
        {
            IwMatrix myMatrix = new IwMatrix(4, 4);
            myMatrix[0][0] = M11;
            myMatrix[0][1] = M12;
            myMatrix[0][2] = M13;
            myMatrix[0][3] = M14;
            myMatrix[1][0] = M21;
            myMatrix[1][1] = M22;
            myMatrix[1][2] = M23;
            myMatrix[1][3] = M24;
            myMatrix[2][0] = M31;
            myMatrix[2][1] = M32;
            myMatrix[2][2] = M33;
            myMatrix[2][3] = M34;
            myMatrix[3][0] = M41;
            myMatrix[3][1] = M42;
            myMatrix[3][2] = M43;
            myMatrix[3][3] = M44;
            return myMatrix;
        }
  
        /// <summary>
        /// Transform a coordinate by this matrix. The coordinate is treated as a 4D homogenous coordinate.
        /// </summary>
        /// <param name="coord">Coordinate To Transform.</param>
        /// <returns>4D Homogenous transformed coordinate.</returns>
        public IwVector4d TransformCoordinateHomogeneous(IwVector3d coord)
        {
        	// Computes the point (x, y, z, 1) times the matrix. The w slot holds the reciprocal of
        	// the resulting w, so callers multiply x, y and z by it to project.
        	IwVector4d t;
        	t.x = (coord.x * this.M11) + (coord.y * this.M21) + (coord.z * this.M31) + this.M41;
            t.y = (coord.x * this.M12) + (coord.y * this.M22) + (coord.z * this.M32) + this.M42;
            t.z = (coord.x * this.M13) + (coord.y * this.M23) + (coord.z * this.M33) + this.M43;
            // Under PerspectiveFovRH the resulting w is −z, so a point with z = 0 gives an
            // infinite reciprocal.
            t.w = 1.0 / ((coord.x * this.M14) + (coord.y * this.M24) + (coord.z * this.M34) + this.M44);
            return t;
        }

        /// <summary>
        /// Creates a Right handed Perspective projection matrix.
        /// </summary>
        /// <param name="fov">Field of View of the Frustum.</param>
        /// <param name="aspect">Aspect Ratio of the Frustum.</param>
        /// <param name="znear">Near Clipping Plane distance.</param>
        /// <param name="zfar">Far Clipping Plane distance.</param>
        /// <returns>From Right-handed perspective view matrix.</returns>
        public static Matrix PerspectiveFovRH(double fov, double aspect, double znear, double zfar)
        {
            // fov is in radians, since Math.Tan is used. For fov = π/2 the cotangent is 1, and
            // with aspect 2, M11 becomes 0.5.
            Matrix output = Matrix.Identity;
            // This uses the cotangent of half the field of view. M11 divides it by aspect.
            double cot = 1.0 / Math.Tan(fov / 2.0);

            double sx = cot / aspect;

            output.M11 = sx;
            output.M22 = cot;
            // These two entries send view depth −znear to 0 and −zfar to 1 after the divide by w.
            // Equal znear and zfar divide by zero.
            output.M33 = zfar / (znear - zfar);
            output.M43 = (znear * zfar) / (znear - zfar);
            // Copies −z into w, which gives the perspective divide.
            output.M34 = -1.0;
            output.M44 = 0.0;

            return output;
        }

        /// <summary>
        /// Creates a Orthogonal Right handed projection matrix.
        /// </summary>
        /// <param name="width">Width of the Frustum.</param>
        /// <param name="height">Height of the Frustum.</param>
        /// <param name="znear">Near Clipping Plane distance.</param>
        /// <param name="zfar">Far Clipping Plane distance.</param>
        /// <returns>Right-handed orthogonal view matrix.</returns>
        public static Matrix OrthoRH(double width, double height, double znear, double zfar)
        {
            // Maps x in [−width/2, width/2] and y in [−height/2, height/2] to [−1, 1], and depth
            // −znear to 0 and −zfar to 1. w stays 1 from Identity.
            Matrix output = Matrix.Identity;

            output.M11 = 2.0 / width;
            output.M22 = 2.0 / height;
            output.M33 = 1.0 / (znear - zfar);
            output.M43 = znear / (znear - zfar);

            return output;
        }

        /// <summary>
        /// Creates a Right handed Lookat matrix with the given 3 vectors
        /// </summary>
        /// <param name="cameraPosition">Position of the Viewers eye.</param>
        /// <param name="cameraTarget">Position where the Viewer should look at.</param>
        /// <param name="cameraUp">The up vector of the viewer.</param>
        /// <returns>RH view matrix.</returns>
        public static Matrix LookAtRH(IwVector3d cameraPosition, IwVector3d cameraTarget, IwVector3d cameraUp)
        {
            Matrix output = Matrix.Identity;
            // When eye and target nearly coincide, the view direction cannot be unitized. All
            // three inputs, including the caller's up vector, are then replaced by a default
            // camera at (0, 0, 1) looking at the origin with Y up.
            if (cameraPosition.DistanceBetween(cameraTarget) < 0.000000000001) //Position and tagert too close input camera vector will cause function cameraDir to crash. In this case we set defaut vector below.
            {
                cameraPosition = new IwVector3d(0, 0, 1);
                cameraTarget = new IwVector3d(0, 0, 0);
                cameraUp = new IwVector3d(0, 1, 0);
            }
            // The z axis points from the target back toward the eye, so the camera looks down its
            // negative z.
            IwVector3d zAxis = cameraPosition - cameraTarget;
            zAxis.Unitize();

            IwVector3d xAxis = cameraUp * zAxis;
            xAxis.Unitize();

            IwVector3d yAxis = zAxis * xAxis;
            yAxis.Unitize();

            // The camera axes go into the columns of the upper 3×3, which rotates world directions
            // into camera coordinates for row vectors.
            output.M11 = xAxis.x;
            output.M12 = yAxis.x;
            output.M13 = zAxis.x;
            output.M14 = 0;

            output.M21 = xAxis.y;
            output.M22 = yAxis.y;
            output.M23 = zAxis.y;
            output.M24 = 0;

            output.M31 = xAxis.z;
            output.M32 = yAxis.z;
            output.M33 = zAxis.z;
            output.M34 = 0;

            // Row 4 holds minus each axis dotted with the eye position, so the eye itself maps to
            // the origin.
            output.M41 = -xAxis.Dot(cameraPosition);
            output.M42 = -yAxis.Dot(cameraPosition);
            output.M43 = -zAxis.Dot(cameraPosition);
            output.M44 = 1.0d;

            return output;
        }

        /// <summary>
        /// Row-major order, matching the double[] constructor.
        /// </summary>
        public double[] ToArray() {
            return new double[16] { M11, M12, M13, M14, M21, M22, M23, M24, M31, M32, M33, M34, M41, M42, M43, M44 };
        }
    }
    #endregion

    #region IwVector3f  floating point vector class
    /// <summary>
    /// Single-precision 3D vector that converts to and from IwVector3d.
    /// </summary>
    [System.Serializable()]
    public struct IwVector3f
    {

        #region public members
       
        public float x;

        public float y;

        public float z;
     
        #endregion

        #region constructors

        public IwVector3f(float xVal, float yVAl, float zVAl) {
            x = xVal;
            y = yVAl;
            z = zVAl;
        }

        public IwVector3f(IwVector3d doubleVec)
        {
            x = (float)doubleVec.x;
            y = (float)doubleVec.y;
            z = (float)doubleVec.z;
        }

        #endregion

        #region Operators

        /// <summary>
        /// v1 is a by-value copy, so changing it returns a new sum without touching the caller's
        /// vector.
        /// </summary>
        public static IwVector3f operator+(IwVector3f v1, IwVector3f v2)
        {
            v1.x = v1.x + v2.x;
            v1.y = v1.y + v2.y;
            v1.z = v1.z + v2.z;

            return v1;
        }

        public static IwVector3f operator-(IwVector3f v1, IwVector3f v2)
        {
            v1.x = v1.x - v2.x;
            v1.y = v1.y - v2.y;
            v1.z = v1.z - v2.z;

            return v1;
        }
        /// <summary>
        /// Largest absolute component; (1, −4, 2) gives 4.
        /// </summary>
        public double MaxDimension
        {
            get {return     Math.Max (Math.Max(Math.Abs(x), Math.Abs(y)), Math.Abs(z));
            }
        }

        /// <summary>
        /// Implicit even though each component is narrowed to float and loses precision; the
        /// reverse conversion is explicit.
        /// </summary>
        public static implicit operator IwVector3f(IwVector3d doubleVec)
        {
            return new IwVector3f(doubleVec);
        }
        // Define explicit conversions.
        public static explicit operator IwVector3d(IwVector3f singleVec)
        {
            return new IwVector3d(singleVec.x, singleVec.y, singleVec.z);
        }
        #endregion

        #region public methods

        public IwVector3d GetVector3d()
        {
            return new IwVector3d(x, y, z);
        }

        /// <summary>
        /// Divisors whose magnitude is below 1e-12 throw instead of producing infinities.
        /// </summary>
        public static IwVector3f operator /(IwVector3f v1, float d)
        {
            if (Math.Abs(d) < 1e-12) {
                throw new DivideByZeroException("vector/scalar");
            }
            v1.x = v1.x / d;
            v1.y = v1.y / d;
            v1.z = v1.z / d;
            return v1;
        }

        /// <summary>
        /// Component-wise product, with the other vector narrowed to float first.
        /// </summary>
        public IwVector3f Multiply(IwVector3d other) {
            return new IwVector3f(this.x * (float)other.x, this.y * (float)other.y, this.z * (float)other.z);
        }

        public double DistanceBetween(IwVector3f other)
        {
            // Each difference is taken in float and then widened, so the precision is limited to
            // float.
            double dx = this.x - other.x;
            double dy = this.y - other.y;
            double dz = this.z - other.z;
            return (double)IwMath.Sqrt((dx * dx) + (dy * dy) + (dz * dz));
        }

        /// <summary>
        /// Resizes the target to exactly the source count before writing into its backing array,
        /// and converts each element to float.
        /// </summary>
        public static void ConvertArrayFromDouble(IwTArray<IwVector3d> doubleVecs, IwTArray<IwVector3f> floatVecs) {
            int size = doubleVecs.Size;
            floatVecs.SetSizeExact(size);
            IwVector3d[] doubleData = doubleVecs.DataArray;
            IwVector3f[] floatData = floatVecs.DataArray;
            for(int i = 0; i < size; i++) {
                floatData[i] = new IwVector3f(doubleData[i]);
            }
        }

        public override string ToString()
        {
            return string.Format("[{0}, {1}, {2}''", x, y, z);
        }

        /// <summary>
        /// Widens to double and draws through Gfx.
        /// </summary>
        public void Draw() {
            Gfx.DrawPoint(this.GetVector3d());
        }
        public static void DrawPointArray(IEnumerable<IwVector3f> points) {
            foreach(IwVector3f pointToDraw in points) {
                pointToDraw.Draw();
            }
        }
        #endregion        

    }

    #endregion

    #region IwVector4f floating point 4d vector
    /// <summary>
    /// Single-precision homogeneous 4D vector.
    /// </summary>
    [System.Serializable()]
    public struct IwVector4f
    {

        #region public members

        public float x;
        public float y;
        public float z;
        public float w;
            
        #endregion

        #region constructors
    
        public IwVector4f(float xVal, float yVAl, float zVAl, float wVal) {
            x = xVal;
            y = yVAl;
            z = zVAl;
            w = wVal;
        }

        public IwVector4f(IwVector4d doubleVec) {
            x = (float)                 doubleVec.x;
            y = (float)                 doubleVec.y;
            z = (float)                 doubleVec.z;
            w = (float)                 doubleVec.w;
        }
        /// <summary>
        /// Treats a 3D point as homogeneous with w = 1.
        /// </summary>
        public IwVector4f(IwVector3f orig) {
            x = orig.x;
            y = orig.y;
            z = orig.z;
            w = 1.0f;
        }

        #endregion

        #region public methods

        public IwVector3d GetVector3d() {
            return new IwVector3d(x, y, z);
        }

        public override string ToString() {
            return string.Format("[{0}, {1}, {2}, {3}]", x, y, z, w);
        }

        public void Draw() {
            Gfx.DrawPoint(this.GetVector3d());
        }
        #endregion        


        /// <summary>
        /// Components are compared exactly, with no tolerance.
        /// </summary>
        public static bool operator ==(IwVector4f vec1, IwVector4f vec2)
        {
            return vec1.Equals(vec2);
        }
        public static bool operator !=(IwVector4f vec1, IwVector4f vec2) {
            return !vec1.Equals(vec2);
        }
        public bool Equals(IwVector4f other) {
            if(x != other.x) { return false; }
            if(y != other.y) { return false; }
            if(z != other.z) { return false; }
            if(w != other.w) { return false; }
            return true;
        }
        /// <summary>
        /// Hashes the component sum, so equal vectors hash alike; vectors with the same sum, such
        /// as permutations, collide.
        /// </summary>
        public override int GetHashCode() {
            return ((double)(x + y + z + w)).GetHashCode();
        }
        #region "Linear Algebra"

        /// <summary>
        /// The products and sum are computed in float and only the result is widened to double.
        /// </summary>
        public double LengthSquared() {
            return x * x + y * y + z * z + w * w;
        }

        public double Length() {
            return IwMath.Sqrt(LengthSquared());
        }

        public double DistanceBetween(IwVector4f other) {
            double dx = this.x - other.x;
            double dy = this.y - other.y;
            double dz = this.z - other.z;
            double dw = this.w - other.w;
            return (double)IwMath.Sqrt((dx * dx) + (dy * dy) + (dz * dz) + (dw * dw));
        }
        /// <summary>
        /// Avoids the square root when only comparing distances.
        /// </summary>
        public double DistanceBetweenSquared(IwVector4f other) {
            double dx = this.x - other.x;
            double dy = this.y - other.y;
            double dz = this.z - other.z;
            double dw = this.w - other.w;
            return (dx * dx) + (dy * dy) + (dz * dz) + (dw * dw);
        }
        #endregion

        #region operators

        public static IwVector4f operator +(IwVector4f v1, IwVector4f v2) {
            v1.x = v1.x + v2.x;
            v1.y = v1.y + v2.y;
            v1.z = v1.z + v2.z;
            v1.w = v1.w + v2.w;
            return v1;
        }

        public static IwVector4f operator -(IwVector4f v1, IwVector4f v2) {
            v1.x = v1.x - v2.x;
            v1.y = v1.y - v2.y;
            v1.z = v1.z - v2.z;
            v1.w = v1.w - v2.w;

            return v1;
        }

        /// <summary>
        /// Negates all four components, w included.
        /// </summary>
        public static IwVector4f operator -(IwVector4f v) {
            v.x = -v.x;
            v.y = -v.y;
            v.z = -v.z;
            v.w = -v.w;
            return v;
        }

        public static IwVector4f operator *(IwVector4f v1, float d) {
            v1.x = v1.x * d;
            v1.y = v1.y * d;
            v1.z = v1.z * d;
            v1.w = v1.w * d;
            return v1;
        }

        public static IwVector4f operator *(float d, IwVector4f v1) {
            v1.x = v1.x * d;
            v1.y = v1.y * d;
            v1.z = v1.z * d;
            v1.w = v1.w * d;
            return v1;
        }

        /// <summary>
        /// Like the 3D version, divisors below 1e-12 in magnitude throw.
        /// </summary>
        public static IwVector4f operator /(IwVector4f v1, float d) {
            if (Math.Abs(d) < 1e-12) {
                throw new DivideByZeroException("vector/scalar");
            }
            v1.x = v1.x / d;
            v1.y = v1.y / d;
            v1.z = v1.z / d;
            v1.w = v1.w / d;
            return v1;
        }
        #endregion

        /// <summary>
        /// Projects to 3D by dividing by w, so (2, 4, 6, 2) gives (1, 2, 3). When w is exactly 0,
        /// x, y and z are returned unchanged.
        /// </summary>
        public IwVector3f HomMap() {
            if(w != 0f) {
                return new IwVector3f(x / w, y / w, z / w);
            } else {
                return new IwVector3f(x, y, z);
            }
        }
        /// <summary>
        /// Sets the colour to cyan, draws the projected point, then calls Gfx.Show(false).
        /// </summary>
        public void DrawAndShow() {
            Gfx.Cyan();
            this.HomMap().Draw();
            Gfx.Show(false);
        }

        /// <summary>
        /// Boxed values of other types, and null, are unequal; a matching value is unboxed and
        /// compared exactly through ==.
        /// </summary>
        public override bool Equals(object obj) {
            if(obj == null) { return false; }
            if(!(obj is IwVector4f)) { return false; }
            return ((IwVector4f)obj == this);
        }

        /// <summary>
        /// Divides x, y and z by w but keeps w, and unlike HomMap it does not special-case w = 0.
        /// </summary>
        public IwVector4f GetEuclidianRationalPoint() {
            return new IwVector4f {
                x = x / w,
                y = y / w,
                z = z / w,
                w = w
            };
        }
    }

    #endregion


    #region IwVector2f floting point 2d vector class
    /// <summary>
    /// Single-precision 2D vector that converts to and from IwVector2d.
    /// </summary>
    [System.Serializable()]
    public struct IwVector2f
    {

        #region public members

        public float x;
        public float y;
    
        #endregion

        #region constructors

        public IwVector2f(IwVector2d doubleVec) {
            x = (float)doubleVec.x;
            y = (float)doubleVec.y;
        }


        public IwVector2f(float x, float y) {
            this.x = x;
            this.y = y;
        }

        #endregion
        /// <summary>
        /// Same resize-then-fill pattern as the 3D float conversion.
        /// </summary>
        public static void ConvertArrayFromDouble(IwTArray<IwVector2d> doubleVecs, IwTArray<IwVector2f> floatVecs) {
            int size = doubleVecs.Size;
            floatVecs.SetSizeExact(size);
            IwVector2d[] doubleData = doubleVecs.DataArray;
            IwVector2f[] floatData = floatVecs.DataArray;
            for (int i = 0; i < size; i++) {
                floatData[i] = new IwVector2f(doubleData[i]);
            }
        }

        public static implicit operator IwVector2f(IwVector2d doubleVec) {
            return new IwVector2f(doubleVec);
        }
        // Define explicit conversions.
        public static explicit operator IwVector2d(IwVector2f singleVec) {
            return new IwVector2d(singleVec.x, singleVec.y);
        }

        public override string ToString() {
            return string.Format("[{0}, {1}", x, y);
        }

    }

    #endregion


    /// <summary>
    /// Holds two double vectors together as one value.
    /// </summary>
    public struct IwVector3dPair 
    {     
        public IwVector3d vector1;
        public IwVector3d vector2;

        public IwVector3dPair(IwVector3d vec1, IwVector3d vec2){
            vector1 = vec1;
            vector2 = vec2;
        }
    }
}

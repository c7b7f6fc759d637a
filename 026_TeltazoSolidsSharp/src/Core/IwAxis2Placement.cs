using System;

namespace Teltazo.SolidsSharp.Core
{
	/// <summary>
	/// A frame: an origin, three unit axes (right-handed when built from SetCanonical) and a
	/// per-axis scale. TransformPoint and TransformVector map local coordinates to the world with
	/// the origin and axes only; the *WithScale members apply the scale first, in local
	/// coordinates. As a 4x4 matrix (GetIwMatrix) it acts on row vectors.
	/// </summary>
	[Serializable]
	public struct IwAxis2Placement
	{
		private IwVector3d m_vOrigin;
		private IwVector3d m_vXAxis;
		private IwVector3d m_vYAxis;
		private IwVector3d m_vZAxis;
		private IwVector3d m_vScale;
		private bool m_bUniformScale;

		/// <summary>
		/// The identity frame with scale 1.
		/// </summary>
		public IwAxis2Placement()
		{
			m_vOrigin = IwVector3d.Zero;
			m_vXAxis = IwVector3d.UnitX;
			m_vYAxis = IwVector3d.UnitY;
			m_vZAxis = IwVector3d.UnitZ;
			m_vScale = new IwVector3d(1.0, 1.0, 1.0);
			m_bUniformScale = true;
		}

		/// <summary>
		/// The identity frame with scale 1 (either value of the flag).
		/// </summary>
		public IwAxis2Placement(bool bIninitializeCanonical) : this()
		{
		}

		/// <summary>
		/// The translation to the origin.
		/// </summary>
		public IwAxis2Placement(IwVector3d crOrigin) : this()
		{
			m_vOrigin = crOrigin;
		}

		/// <summary>
		/// A frame at the origin with the given Z axis and some X axis perpendicular to it.
		/// </summary>
		public IwAxis2Placement(IwVector3d crOrigin, IwVector3d crZAxis) : this()
		{
			m_vOrigin = crOrigin;
			crZAxis.MakeUnitOrthoVectors(null, out IwVector3d zAxis, out IwVector3d xAxis, out IwVector3d yAxis);
			m_vXAxis = xAxis;
			m_vYAxis = yAxis;
			m_vZAxis = zAxis;
		}

		/// <summary>
		/// A frame from an origin, an X direction and a direction in the XY plane, as
		/// <see cref="SetCanonical"/>.
		/// </summary>
		public IwAxis2Placement(IwVector3d crOrigin, IwVector3d crXAxis, IwVector3d crYAxis) : this()
		{
			SetCanonical(crOrigin, crXAxis, crYAxis);
		}

		/// <summary>
		/// Like the three-vector form, with a scale.
		/// </summary>
		public IwAxis2Placement(IwVector3d crOrigin, IwVector3d crXAxis, IwVector3d crYAxis, IwVector3d crScale) : this(crOrigin, crXAxis, crYAxis)
		{
			Scale = crScale;
		}

		public IwAxis2Placement(IwAxis2Placement original)
		{
			this = original;
		}

		/// <summary>
		/// The frame with exactly these axes (not made orthonormal).
		/// </summary>
		internal IwAxis2Placement(IwVector3d crOrigin, IwVector3d crXAxis, IwVector3d crYAxis, IwVector3d crZAxis, bool bAxesAsGiven) : this()
		{
			m_vOrigin = crOrigin;
			m_vXAxis = crXAxis;
			m_vYAxis = crYAxis;
			m_vZAxis = crZAxis;
		}

		/// <summary>
		/// The identity frame.
		/// </summary>
		public static IwAxis2Placement Identity
		{
			get { return new IwAxis2Placement(); }
		}

		public IwVector3d Origin
		{
			get { return m_vOrigin; }
			set { m_vOrigin = value; }
		}

		public IwVector3d XAxis
		{
			get { return m_vXAxis; }
			set { m_vXAxis = value; }
		}

		public IwVector3d YAxis
		{
			get { return m_vYAxis; }
			set { m_vYAxis = value; }
		}

		public IwVector3d ZAxis
		{
			get { return m_vZAxis; }
		}

		/// <summary>
		/// The scale along the local x, y and z axes.
		/// </summary>
		public IwVector3d Scale
		{
			get { return m_vScale; }
			set
			{
				m_vScale = value;
				m_bUniformScale = value.x == value.y && value.y == value.z;
			}
		}

		/// <summary>
		/// True when the scale is the same on all three axes.
		/// </summary>
		public bool UniformScale
		{
			get { return m_bUniformScale; }
			set { m_bUniformScale = value; }
		}

		/// <summary>
		/// True when the scale differs from 1 on some axis.
		/// </summary>
		public bool IsScaling
		{
			get { return Math.Abs(m_vScale.x - 1.0) > 1e-12 || Math.Abs(m_vScale.y - 1.0) > 1e-12 || Math.Abs(m_vScale.z - 1.0) > 1e-12; }
		}

		/// <summary>
		/// True for the identity frame with scale 1 (within 1e-12).
		/// </summary>
		public bool IsIdentity
		{
			get
			{
				return m_vOrigin.LengthSquared() <= 1e-24 && (m_vXAxis - IwVector3d.UnitX).LengthSquared() <= 1e-24
					&& (m_vYAxis - IwVector3d.UnitY).LengthSquared() <= 1e-24 && (m_vZAxis - IwVector3d.UnitZ).LengthSquared() <= 1e-24
					&& !IsScaling;
			}
		}

		/// <summary>
		/// True when the frame with its scale turns space inside out (left-handed axes, or an odd
		/// number of negative scale factors).
		/// </summary>
		public bool IsMirror
		{
			get
			{
				double handedness = (m_vXAxis * m_vYAxis).Dot(m_vZAxis);
				return handedness * m_vScale.x * m_vScale.y * m_vScale.z < 0.0;
			}
		}

		/// <summary>
		/// Sets the origin, X along the first direction and Y in the plane of both, made into a
		/// right-handed orthonormal frame (Z = X x Y). The scale is kept.
		/// </summary>
		public void SetCanonical(IwVector3d crOrigin, IwVector3d crXAxis, IwVector3d crYAxis)
		{
			m_vOrigin = crOrigin;
			crXAxis.MakeUnitOrthoVectors(crYAxis, out m_vXAxis, out m_vYAxis, out m_vZAxis);
		}

		/// <summary>
		/// Sets the frame as STEP's axis2_placement_3d does: origin, Z axis and a reference
		/// direction that gives X.
		/// </summary>
		public void SetSTEPCanonical(IwVector3d crOrigin, IwVector3d crZAxis, IwVector3d crXReference)
		{
			m_vOrigin = crOrigin;
			crZAxis.MakeUnitOrthoVectors(crXReference, out IwVector3d zAxis, out IwVector3d xAxis, out IwVector3d yAxis);
			m_vXAxis = xAxis;
			m_vYAxis = yAxis;
			m_vZAxis = zAxis;
		}

		public void GetCanonical(out IwVector3d rOrigin, out IwVector3d rXAxis, out IwVector3d rYAxis)
		{
			rOrigin = m_vOrigin;
			rXAxis = m_vXAxis;
			rYAxis = m_vYAxis;
		}

		/// <summary>
		/// Origin + x X + y Y + z Z (the scale is not applied).
		/// </summary>
		public IwVector3d TransformPoint(IwVector3d crPoint)
		{
			return m_vOrigin + TransformVector(crPoint);
		}

		public void TransformPoint(IwVector3d crPoint, out IwVector3d rResult)
		{
			rResult = TransformPoint(crPoint);
		}

		/// <summary>
		/// x X + y Y + z Z (no origin, no scale).
		/// </summary>
		public IwVector3d TransformVector(IwVector3d crVector)
		{
			return new IwVector3d(
				crVector.x * m_vXAxis.x + crVector.y * m_vYAxis.x + crVector.z * m_vZAxis.x,
				crVector.x * m_vXAxis.y + crVector.y * m_vYAxis.y + crVector.z * m_vZAxis.y,
				crVector.x * m_vXAxis.z + crVector.y * m_vYAxis.z + crVector.z * m_vZAxis.z);
		}

		public void TransformVector(IwVector3d crVector, out IwVector3d rResult)
		{
			rResult = TransformVector(crVector);
		}

		/// <summary>
		/// Same as <see cref="TransformPoint(IwVector3d)"/>.
		/// </summary>
		public IwVector3d EvaluatePoint3d(IwVector3d crLocalPoint)
		{
			return TransformPoint(crLocalPoint);
		}

		/// <summary>
		/// The world point of a point (u, v) of the XY plane.
		/// </summary>
		public IwVector3d EvaluatePoint2d(IwVector2d crPoint)
		{
			return TransformPoint(new IwVector3d(crPoint.x, crPoint.y, 0.0));
		}

		/// <summary>
		/// The local coordinates of a world point (the inverse of TransformPoint for orthonormal
		/// axes).
		/// </summary>
		public IwVector3d InvertPoint3d(IwVector3d crPoint)
		{
			IwVector3d d = crPoint - m_vOrigin;
			return new IwVector3d(d.Dot(m_vXAxis), d.Dot(m_vYAxis), d.Dot(m_vZAxis));
		}

		/// <summary>
		/// The local x and y of a world point.
		/// </summary>
		public IwVector2d InvertPoint2d(IwVector3d crPoint)
		{
			IwVector3d d = crPoint - m_vOrigin;
			return new IwVector2d(d.Dot(m_vXAxis), d.Dot(m_vYAxis));
		}

		/// <summary>
		/// The inverse frame: maps world coordinates to local ones. The scale becomes its
		/// reciprocal (exact for a uniform scale).
		/// </summary>
		public IwAxis2Placement Invert()
		{
			IwAxis2Placement result = new IwAxis2Placement(
				new IwVector3d(),
				new IwVector3d(m_vXAxis.x, m_vYAxis.x, m_vZAxis.x),
				new IwVector3d(m_vXAxis.y, m_vYAxis.y, m_vZAxis.y),
				new IwVector3d(m_vXAxis.z, m_vYAxis.z, m_vZAxis.z), true);
			result.m_vOrigin = -result.TransformVector(m_vOrigin);
			result.Scale = new IwVector3d(Reciprocal(m_vScale.x), Reciprocal(m_vScale.y), Reciprocal(m_vScale.z));
			return result;
		}

		/// <summary>
		/// Writes the inverse frame into the result.
		/// </summary>
		public void Invert(ref IwAxis2Placement rResult)
		{
			rResult = Invert();
		}

		private static double Reciprocal(double dValue)
		{
			return dValue == 0.0 ? 0.0 : 1.0 / dValue;
		}

		/// <summary>
		/// This frame carried by the other transform: the result maps p to
		/// other.TransformPoint(this.TransformPoint(p)). The scale of this frame is kept.
		/// </summary>
		public IwAxis2Placement TransformAxis2Placement(IwAxis2Placement crTransform)
		{
			IwAxis2Placement result = new IwAxis2Placement(
				crTransform.TransformPoint(m_vOrigin),
				crTransform.TransformVector(m_vXAxis),
				crTransform.TransformVector(m_vYAxis),
				crTransform.TransformVector(m_vZAxis), true);
			result.m_vScale = m_vScale;
			result.m_bUniformScale = m_bUniformScale;
			return result;
		}

		/// <summary>
		/// Writes <see cref="TransformAxis2Placement(IwAxis2Placement)"/> into the result.
		/// </summary>
		public void TransformAxis2Placement(IwAxis2Placement crTransform, ref IwAxis2Placement rResult)
		{
			rResult = TransformAxis2Placement(crTransform);
		}

		/// <summary>
		/// Like TransformAxis2Placement with both scales applied: the result maps p with scale to
		/// the other's scaled map of this one's scaled map of p. The new axes are the directions
		/// of the composed axis images and the new scale their lengths (exact when the axes stay
		/// perpendicular, as with uniform scales).
		/// </summary>
		public IwAxis2Placement TransformAxis2PlacementWithScale(IwAxis2Placement crTransform)
		{
			IwVector3d origin = crTransform.TransformPointWithScale(m_vOrigin);
			IwVector3d[] localAxes = { m_vXAxis, m_vYAxis, m_vZAxis };
			IwVector3d[] axes = new IwVector3d[3];
			IwVector3d scale = new IwVector3d();
			for (int i = 0; i < 3; i++)
			{
				IwVector3d image = crTransform.TransformVectorWithScale(localAxes[i]);
				double length = image.Length();
				scale[i] = length * m_vScale[i];
				if (length > 0.0)
					image = image / length;
				axes[i] = image;
			}
			IwAxis2Placement result = new IwAxis2Placement(origin, axes[0], axes[1], axes[2], true);
			result.Scale = scale;
			return result;
		}

		/// <summary>
		/// Origin + axes applied to the point scaled per axis.
		/// </summary>
		internal IwVector3d TransformPointWithScale(IwVector3d crPoint)
		{
			return m_vOrigin + TransformVectorWithScale(crPoint);
		}

		/// <summary>
		/// The axes applied to the vector scaled per axis.
		/// </summary>
		internal IwVector3d TransformVectorWithScale(IwVector3d crVector)
		{
			return TransformVector(new IwVector3d(crVector.x * m_vScale.x, crVector.y * m_vScale.y, crVector.z * m_vScale.z));
		}

		/// <summary>
		/// Moves the origin by the vector.
		/// </summary>
		public void Translate(IwVector3d crVector)
		{
			m_vOrigin = m_vOrigin + crVector;
		}

		/// <summary>
		/// Turns the frame (origin and axes) counterclockwise by the angle about the axis through
		/// the world origin.
		/// </summary>
		public void RotateAboutAxisDegrees(double dAngleDegrees, IwVector3d crAxis)
		{
			RotateAboutAxisAtPointDegrees(dAngleDegrees, IwVector3d.Zero, crAxis);
		}

		/// <summary>
		/// Turns the frame (origin and axes) counterclockwise by the angle about the axis through
		/// the point (right-hand rule).
		/// </summary>
		public void RotateAboutAxisAtPointDegrees(double dAngleDegrees, IwVector3d crPoint, IwVector3d crAxis)
		{
			IwVector3d axis = crAxis;
			axis.Unitize();
			IwMath.ComputeCosAndSin(dAngleDegrees, out double cosine, out double sine);
			m_vOrigin = crPoint + Rotate(m_vOrigin - crPoint, axis, cosine, sine);
			m_vXAxis = Rotate(m_vXAxis, axis, cosine, sine);
			m_vYAxis = Rotate(m_vYAxis, axis, cosine, sine);
			m_vZAxis = Rotate(m_vZAxis, axis, cosine, sine);
		}

		/// <summary>
		/// Rodrigues' rotation of a vector about a unit axis.
		/// </summary>
		private static IwVector3d Rotate(IwVector3d v, IwVector3d axis, double cosine, double sine)
		{
			return v * cosine + (axis * v) * sine + axis * (axis.Dot(v) * (1.0 - cosine));
		}

		/// <summary>
		/// The reflection of the point in the XY plane of the frame (through the origin, normal
		/// Z).
		/// </summary>
		public IwVector3d MirrorPoint(IwVector3d crPoint)
		{
			return crPoint - m_vZAxis * (2.0 * (crPoint - m_vOrigin).Dot(m_vZAxis));
		}

		/// <summary>
		/// The reflection of the vector in the XY plane of the frame.
		/// </summary>
		public IwVector3d MirrorVector(IwVector3d crVector)
		{
			return crVector - m_vZAxis * (2.0 * crVector.Dot(m_vZAxis));
		}

		/// <summary>
		/// Angles (radians) about X, then Y, then Z whose rotations, applied in that order, give
		/// the axes.
		/// </summary>
		public void DecomposeToAngles(out double rdAngleX, out double rdAngleY, out double rdAngleZ)
		{
			rdAngleY = IwMath.ArcSine(-m_vXAxis.z);
			rdAngleX = Math.Atan2(m_vYAxis.z, m_vZAxis.z);
			rdAngleZ = Math.Atan2(m_vXAxis.y, m_vXAxis.x);
		}

		/// <summary>
		/// The 4x4 row-vector transform: rows 0..2 the axes, row 3 the origin.
		/// </summary>
		public IwMatrix GetIwMatrix()
		{
			return BuildMatrix(new IwVector3d(1.0, 1.0, 1.0));
		}

		/// <summary>
		/// The 4x4 row-vector transform with rows 0..2 the axes times their scale.
		/// </summary>
		public IwMatrix GetIwMatrixWithScale()
		{
			return BuildMatrix(m_vScale);
		}

		private IwMatrix BuildMatrix(IwVector3d scale)
		{
			IwMatrix matrix = new IwMatrix(4, 4);
			IwVector3d[] rows = { m_vXAxis * scale.x, m_vYAxis * scale.y, m_vZAxis * scale.z, m_vOrigin };
			for (int i = 0; i < 4; i++)
				for (int j = 0; j < 3; j++)
					matrix[i, j] = rows[i][j];
			matrix[3, 3] = 1.0;
			return matrix;
		}

		/// <summary>
		/// This frame with its Z axis, then its X axis, snapped onto the coordinate planes they lie
		/// within the angle (degrees) of (<see cref="IwVector3d.SnapToOrthogonalPlanes"/>), X made
		/// perpendicular to Z again and Y = Z x X. The origin and scale are kept.
		/// </summary>
		public IwAxis2Placement SnapToOrthogonalPlanes(double dAngleDegrees)
		{
			IwVector3d vZAxis = m_vZAxis.SnapToOrthogonalPlanes(dAngleDegrees);
			vZAxis.UnitizeIfNonZero();
			IwVector3d vXAxis = m_vXAxis.SnapToOrthogonalPlanes(dAngleDegrees);
			vXAxis = vXAxis - vXAxis.Dot(vZAxis) * vZAxis;
			if (vXAxis.LengthSquared() < 1e-24)
				return this;
			vXAxis.Unitize();
			IwAxis2Placement result = new IwAxis2Placement(m_vOrigin, vXAxis, vZAxis * vXAxis, vZAxis, true);
			result.m_vScale = m_vScale;
			result.m_bUniformScale = m_bUniformScale;
			return result;
		}

		/// <summary>
		/// This frame (an offset) carried by the motion that takes the original placement to the
		/// moved one, so it keeps its place relative to the moved placement.
		/// </summary>
		public IwAxis2Placement AdjustKinematic(IwAxis2Placement crOriginal, IwAxis2Placement crMoved)
		{
			return TransformAxis2Placement(crOriginal.Invert()).TransformAxis2Placement(crMoved);
		}

		/// <summary>
		/// Draws the three axes from the origin with the given length: X red, Y green, Z blue.
		/// </summary>
		public void Draw(int lAxisLength)
		{
			Gfx.Red();
			Gfx.DrawLine(m_vOrigin, m_vOrigin + lAxisLength * m_vXAxis);
			Gfx.Green();
			Gfx.DrawLine(m_vOrigin, m_vOrigin + lAxisLength * m_vYAxis);
			Gfx.Blue();
			Gfx.DrawLine(m_vOrigin, m_vOrigin + lAxisLength * m_vZAxis);
		}

		/// <summary>
		/// Same origin, axes and scale within 1e-12.
		/// </summary>
		public bool Equals(IwAxis2Placement other)
		{
			return (m_vOrigin - other.m_vOrigin).LengthSquared() <= 1e-24 && (m_vXAxis - other.m_vXAxis).LengthSquared() <= 1e-24
				&& (m_vYAxis - other.m_vYAxis).LengthSquared() <= 1e-24 && (m_vZAxis - other.m_vZAxis).LengthSquared() <= 1e-24
				&& (m_vScale - other.m_vScale).LengthSquared() <= 1e-24;
		}

		public override bool Equals(object obj)
		{
			return obj is IwAxis2Placement other && Equals(other);
		}

		public override int GetHashCode()
		{
			return m_vOrigin.GetHashCode();
		}

		public override string ToString()
		{
			return "Origin " + m_vOrigin + " X " + m_vXAxis + " Y " + m_vYAxis + " Z " + m_vZAxis + " Scale " + m_vScale;
		}
	}
}

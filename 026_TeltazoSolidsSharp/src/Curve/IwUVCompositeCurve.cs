using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Surface;
using System;

namespace Teltazo.SolidsSharp.Curve
{
	/// <summary>
	/// A UV curve on a surface made of IwUVComponentCurve pieces joined end to end, such as a
	/// trimming loop or a trim curve split at the seams of a periodic surface. Component k runs
	/// over the parameters [k, k + 1] of the composite. Orientation tells an outer loop
	/// (SameOrientation, counter-clockwise in UV) from an inner one.
	/// </summary>
	[Serializable]
	public class IwUVCompositeCurve : IwCurve
	{
		private IwSurface m_pSurface;
		private IwTArray<IwUVComponentCurve> m_aComponents = new IwTArray<IwUVComponentCurve>();
		private IwOrientationType m_eOrientation = IwOrientationType.UnknownOrientation;

		public IwUVCompositeCurve(IwSurface pSurface)
			: base(2)
		{
			m_pSurface = pSurface;
		}

		/// <summary>
		/// A copy with its own components, so splitting or inserting changes only the copy.
		/// </summary>
		public IwUVCompositeCurve(IwUVCompositeCurve crSource)
			: base(crSource)
		{
			m_pSurface = crSource.m_pSurface;
			m_eOrientation = crSource.m_eOrientation;
			foreach (IwUVComponentCurve component in crSource.m_aComponents)
			{
				AddUVComponent(component);
			}
		}

		public override void Copy(out IwCurve rpNewCurve)
		{
			rpNewCurve = new IwUVCompositeCurve(this);
		}

		public IwSurface Surface => m_pSurface;

		public IwTArray<IwUVComponentCurve> Components => m_aComponents;

		public int NumComponents => m_aComponents.Size;

		public IwOrientationType Orientation => m_eOrientation;

		/// <summary>
		/// True when every component lies on a side of the domain, i.e. the curve runs along a
		/// seam.
		/// </summary>
		public bool IsSeam
		{
			get
			{
				if (m_aComponents.Size == 0)
				{
					return false;
				}
				foreach (IwUVComponentCurve component in m_aComponents)
				{
					if (component.LiesOnBoundary == null)
					{
						return false;
					}
				}
				return true;
			}
		}

		public override IwExtent1d NaturalInterval => new IwExtent1d(0.0, Math.Max(m_aComponents.Size, 1));

		/// <summary>
		/// Appends the part crInterval of pCurve, shifted by lUOffset and lVOffset periods of the
		/// surface domain and traversed against its direction for OppositeOrientation.
		/// </summary>
		public void AddUVComponent(IwCurve pCurve, IwExtent1d crInterval, IwSrfParamType? eLiesOnBoundary, int lUOffset, int lVOffset,
			IwOrientationType eOrientation, double dTolerance, object pAuxData)
		{
			InsertUVComponent(m_aComponents.Size, pCurve, crInterval, eLiesOnBoundary, lUOffset, lVOffset, eOrientation, dTolerance, pAuxData);
		}

		/// <summary>
		/// Appends a copy of a component of another composite.
		/// </summary>
		public void AddUVComponent(IwUVComponentCurve crComponent)
		{
			IwUVComponentCurve component = new IwUVComponentCurve(crComponent);
			component.Index = m_aComponents.Size;
			m_aComponents.Add(component);
		}

		public void InsertUVComponent(int lIndex, IwCurve pCurve, IwExtent1d crInterval, IwSrfParamType? eLiesOnBoundary, int lUOffset, int lVOffset,
			IwOrientationType eOrientation, double dTolerance, object pAuxData)
		{
			IwVector3d shift = new IwVector3d(0.0, 0.0, 0.0);
			if ((lUOffset != 0 || lVOffset != 0) && m_pSurface != null)
			{
				IwPeriodicUVDomain domain = m_pSurface.PeriodicUVDomain;
				shift = new IwVector3d(lUOffset * domain.UPeriod, lVOffset * domain.VPeriod, 0.0);
			}
			m_aComponents.InsertAt(lIndex, new IwUVComponentCurve(pCurve, crInterval, eLiesOnBoundary, lUOffset, lVOffset, eOrientation, dTolerance, pAuxData, shift));
			for (int i = lIndex; i < m_aComponents.Size; i++)
			{
				m_aComponents[i].Index = i;
			}
		}

		public override void Evaluate(double dParameter, int lNumDerivatives, bool bFromLeft, IwVector3d[] aPointAndDerivatives)
		{
			int last = m_aComponents.Size - 1;
			double t = Math.Min(Math.Max(dParameter, 0.0), last + 1.0);
			int k = (int)Math.Floor(t);
			if (k > 0 && bFromLeft && t == k)
			{
				k--;
			}
			k = Math.Min(k, last);
			m_aComponents[k].Evaluate(t - k, lNumDerivatives, bFromLeft, aPointAndDerivatives);
		}

		public override void EvaluatePoint(double dParameter, out IwVector3d rPoint)
		{
			IwVector3d[] a = new IwVector3d[1];
			Evaluate(dParameter, 0, true, a);
			rPoint = a[0];
		}

		/// <summary>
		/// Sets the orientation from the sign of the area the loop encloses in UV: positive
		/// (counter-clockwise) gives SameOrientation, otherwise OppositeOrientation.
		/// </summary>
		public void ComputeLoopOrientation()
		{
			double area = 0.0;
			IwExtent1d interval = NaturalInterval;
			int samples = 16 * Math.Max(m_aComponents.Size, 1);
			EvaluatePoint(interval.Min, out IwVector3d previous);
			for (int i = 1; i <= samples; i++)
			{
				EvaluatePoint(interval.Evaluate((double)i / samples), out IwVector3d point);
				area += previous.x * point.y - point.x * previous.y;
				previous = point;
			}
			m_eOrientation = area > 0.0 ? IwOrientationType.SameOrientation : IwOrientationType.OppositeOrientation;
		}

		public void ComputeLoopOrientation(IwOrientationType eOrientation)
		{
			m_eOrientation = eOrientation;
		}

		/// <summary>
		/// For a curve that runs along a seam, adds to rCurves its image on the other side of the
		/// seam, one period away (toward the inside of the domain).
		/// </summary>
		public void GetBothSidesIfSeam(IwTArray<IwCurve> rCurves)
		{
			if (!IsSeam || m_pSurface == null)
			{
				return;
			}
			IwPeriodicUVDomain domain = m_pSurface.PeriodicUVDomain;
			IwUVCompositeCurve other = new IwUVCompositeCurve(m_pSurface);
			other.m_eOrientation = m_eOrientation;
			EvaluatePoint(NaturalInterval.Evaluate(0.5), out IwVector3d middle);
			foreach (IwUVComponentCurve component in m_aComponents)
			{
				bool inU = component.LiesOnBoundary == IwSrfParamType.UDirection;
				double value = inU ? middle.x : middle.y, min = inU ? domain.Min.x : domain.Min.y, max = inU ? domain.Max.x : domain.Max.y;
				int step = Math.Abs(value - min) <= Math.Abs(value - max) ? 1 : -1;
				other.AddUVComponent(component.Curve, component.CurveInterval, component.LiesOnBoundary, component.UOffset + (inU ? step : 0),
					component.VOffset + (inU ? 0 : step), component.Orientation, component.Tolerance, component.AuxData);
			}
			rCurves.Add(other);
		}

		/// <summary>
		/// The trimming loop of a loopuse: one component per edgeuse, along its UV trim curve in
		/// the edgeuse's direction, tagged for the tessellator with the edgeuse (TessAux).
		/// </summary>
		public static IwUVCompositeCurve MakeFromLoopuse(IwLoopuse pLoopuse)
		{
			IwUVCompositeCurve composite = new IwUVCompositeCurve(pLoopuse.Faceuse.Face.Surface);
			foreach (IwEdgeuse edgeuse in pLoopuse.GetEdgeuses())
			{
				IwCurve uvCurve = edgeuse.UVTrimCurve;
				if (uvCurve == null)
				{
					continue;
				}
				IwExtent1d interval = uvCurve.NaturalInterval;
				composite.AddUVComponent(uvCurve, interval, null, 0, 0, edgeuse.Orientation, edgeuse.Edge.Tolerance, new TessAux(edgeuse, interval));
			}
			composite.ComputeLoopOrientation();
			return composite;
		}

		/// <summary>
		/// Splits the loop into pieces at the component joints that lie on a side of the
		/// surface domain (within the component tolerance), so every piece starts and ends on a
		/// side; a loop that touches no side is kept whole.
		/// </summary>
		public void SplitAtBoundariesAndSingularities(IwTArray<IwUVCompositeCurve> rPieces)
		{
			rPieces.ReSet();
			int count = m_aComponents.Size;
			IwExtent2d domain = m_pSurface.NaturalUVDomain;
			int first = -1;
			bool[] onSide = new bool[count];
			for (int i = 0; i < count; i++)
			{
				m_aComponents[i].GetEnds(out IwVector3d start, out IwVector3d _);
				double tolerance = Math.Max(m_aComponents[i].Tolerance, 1.0E-12);
				onSide[i] = Math.Abs(start.x - domain.Min.x) <= tolerance || Math.Abs(start.x - domain.Max.x) <= tolerance ||
					Math.Abs(start.y - domain.Min.y) <= tolerance || Math.Abs(start.y - domain.Max.y) <= tolerance;
				if (onSide[i] && first < 0)
				{
					first = i;
				}
			}
			if (first < 0)
			{
				rPieces.Add(this);
				return;
			}
			IwUVCompositeCurve piece = null;
			for (int n = 0; n < count; n++)
			{
				int i = (first + n) % count;
				if (onSide[i] || piece == null)
				{
					piece = new IwUVCompositeCurve(m_pSurface);
					piece.m_eOrientation = m_eOrientation;
					rPieces.Add(piece);
				}
				piece.AddUVComponent(m_aComponents[i]);
			}
		}
	}
}

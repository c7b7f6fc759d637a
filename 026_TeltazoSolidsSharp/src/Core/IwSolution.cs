using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Text;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.SolidsSharp.Core
{
	/// <summary>
	/// The parameter values of one end of a solution, held in place so that a default
	/// IwSolution already has room for them.
	/// </summary>
	[InlineArray(IwSolutionEnd.IW_MAX_SOLUTION_VARIABLES)]
	public struct IwSolutionValueBuffer
	{
		private double m_dElement0;
	}

	/// <summary>
	/// The objects (or tree nodes) a solution refers to, held in place.
	/// </summary>
	[InlineArray(IwSolution.IW_MAX_SOLUTION_OBJECTS)]
	public struct IwSolutionObjectBuffer
	{
		private object m_pElement0;

		/// <summary>
		/// Drops every reference, so that a pooled solution keeps no model object alive.
		/// </summary>
		public void ClearPointers()
		{
			((Span<object>)this).Clear();
		}

		/// <summary>
		/// A copy of the references as a plain array.
		/// </summary>
		public static implicit operator object[](IwSolutionObjectBuffer crBuffer)
		{
			return ((ReadOnlySpan<object>)crBuffer).ToArray();
		}
	}

	/// <summary>
	/// One end of a solution: the parameter values of the solved variables and the solution
	/// value (a distance, an angle, ... depending on the operation) at those values.
	/// It is a value: assigning it copies the values.
	/// </summary>
	public struct IwSolutionEnd
	{
		/// <summary>
		/// The most variables a solution carries (surface/surface/surface problems use 9).
		/// </summary>
		public const int IW_MAX_SOLUTION_VARIABLES = 10;

		/// <summary>
		/// The value of the solved function at this end.
		/// </summary>
		public double m_dSolutionValue;

		/// <summary>
		/// The variable values.
		/// </summary>
		public IwSolutionValueBuffer m_adValues;

		public double this[int lIndex]
		{
			readonly get { return m_adValues[lIndex]; }
			set { m_adValues[lIndex] = value; }
		}

		public double SolutionValue
		{
			readonly get { return m_dSolutionValue; }
			set { m_dSolutionValue = value; }
		}

		/// <summary>
		/// The first variable (a u parameter when the solution lies on a surface).
		/// </summary>
		public double x
		{
			readonly get { return m_adValues[0]; }
			set { m_adValues[0] = value; }
		}

		/// <summary>
		/// The second variable (a v parameter when the solution lies on a surface).
		/// </summary>
		public double y
		{
			readonly get { return m_adValues[1]; }
			set { m_adValues[1] = value; }
		}

		public readonly double GetDouble(int lIndex)
		{
			return m_adValues[lIndex];
		}

		/// <summary>
		/// The first lNumVariables values and the solution value as text.
		/// </summary>
		public readonly string ToString(int lNumVariables)
		{
			StringBuilder sb = new StringBuilder();
			sb.Append('(');
			for (int i = 0; i < lNumVariables; i++)
			{
				if (i > 0)
				{
					sb.Append(", ");
				}
				sb.Append(m_adValues[i].ToString("R"));
			}
			sb.Append(") value ");
			sb.Append(m_dSolutionValue.ToString("R"));
			return sb.ToString();
		}
	}

	/// <summary>
	/// A solution tuple found by a solver: a single point of the solved variables
	/// (SingleValue), a range of them from m_vStart to m_vEnd (RangeOfValues) or only the
	/// tree nodes where one may lie (NodesOnly), together with the objects it lies on.
	/// It is a value, like the solution ends it holds: assigning it copies the data.
	/// </summary>
	public struct IwSolution
	{
		/// <summary>
		/// The most objects (and tree nodes) one solution refers to.
		/// </summary>
		public const int IW_MAX_SOLUTION_OBJECTS = 4;

		/// <summary>
		/// The start of the solution; the only end of a single value.
		/// </summary>
		public IwSolutionEnd m_vStart;

		/// <summary>
		/// The end of a range of values.
		/// </summary>
		public IwSolutionEnd m_vEnd;

		public IwSolutionType m_eSolutionType;

		/// <summary>
		/// How many entries of m_vStart (and m_vEnd) are used.
		/// </summary>
		public int m_lNumVariables;

		/// <summary>
		/// The objects the solution lies on, in the order of the solved variables.
		/// </summary>
		public IwSolutionObjectBuffer m_apObjects;

		/// <summary>
		/// The tree nodes (or node indices) the solution was found in.
		/// </summary>
		public IwSolutionObjectBuffer m_apNodes;

		/// <summary>
		/// How many entries of m_apObjects are used.
		/// </summary>
		public int m_lNumObjects;

		#region Properties

		[UnscopedRef]
		public ref IwSolutionEnd StartValues
		{
			get { return ref m_vStart; }
		}

		[UnscopedRef]
		public ref IwSolutionEnd EndValues
		{
			get { return ref m_vEnd; }
		}

		[UnscopedRef]
		public ref IwSolutionObjectBuffer Objects
		{
			get { return ref m_apObjects; }
		}

		public int NumVariables
		{
			readonly get { return m_lNumVariables; }
			set { m_lNumVariables = value; }
		}

		public IwSolutionType SolutionType
		{
			readonly get { return m_eSolutionType; }
			set { m_eSolutionType = value; }
		}

		public int NumObjects
		{
			readonly get { return m_lNumObjects; }
			set { m_lNumObjects = value; }
		}

		#endregion

		#region Methods

		/// <summary>
		/// Makes this solution a copy of crOther.
		/// </summary>
		public void CopyDataFrom(IwSolution crOther)
		{
			this = crOther;
		}

		/**
			@brief Classifies one end of another solution against this range of values.

			The end (the start of crOther when bStart is true, else its end) is projected onto
			the segment from m_vStart to m_vEnd in the space of the solved variables, with a
			tolerance of 1e-6 relative to the size of the values.
			Returns 0 when it lies within the range, -1 just before its start and 1 just after
			its end (within the tolerance), -2 further before the start, 2 further after the end,
			and 3 when it lies off the line of the range.
		*/
		public readonly int ClassifySolutionEnd(IwSolution crOther, bool bStart)
		{
			IwSolutionEnd sPoint = bStart ? crOther.m_vStart : crOther.m_vEnd;
			int lNumVariables = m_lNumVariables;

			double dDirSq = 0.0, dDot = 0.0, dMaxAbs = 0.0;
			for (int i = 0; i < lNumVariables; i++)
			{
				double dDir = m_vEnd[i] - m_vStart[i];
				dDirSq += dDir * dDir;
				dDot += (sPoint[i] - m_vStart[i]) * dDir;
				dMaxAbs = Math.Max(dMaxAbs, Math.Max(Math.Abs(m_vStart[i]), Math.Abs(m_vEnd[i])));
			}
			double dTolerance = (1.0 + dMaxAbs) * 1.0e-6;

			if (dDirSq <= dTolerance * dTolerance)
			{
				// A range of no length: the end either lies on it or not.
				double dDistSq = 0.0;
				for (int i = 0; i < lNumVariables; i++)
				{
					double d = sPoint[i] - m_vStart[i];
					dDistSq += d * d;
				}
				return dDistSq <= dTolerance * dTolerance ? 0 : 3;
			}

			double dT = dDot / dDirSq;
			double dOffSq = 0.0;
			for (int i = 0; i < lNumVariables; i++)
			{
				double d = sPoint[i] - (m_vStart[i] + dT * (m_vEnd[i] - m_vStart[i]));
				dOffSq += d * d;
			}
			if (dOffSq > dTolerance * dTolerance)
			{
				return 3;
			}

			double dLength = Math.Sqrt(dDirSq);
			double dDelta = dTolerance / dLength;
			if (dT < 0.0)
			{
				return dT >= -dDelta ? -1 : -2;
			}
			if (dT > 1.0)
			{
				return dT <= 1.0 + dDelta ? 1 : 2;
			}
			return 0;
		}

		/// <summary>
		/// The 3D point of the start of the solution on its first object: a vertex, an edge
		/// (curve parameter in m_vStart[0]), a face (uv in m_vStart[0..1]), a curve or a surface.
		/// </summary>
		public readonly IwVector3d EvaluateStart()
		{
			IwVector3d sPoint = new IwVector3d();
			object pObject = m_apObjects[0];
			if (pObject is IwVertex pVertex)
			{
				sPoint = pVertex.Point;
			}
			else if (pObject is IwEdge pEdge)
			{
				pEdge.Curve.EvaluatePoint(m_vStart[0], out sPoint);
			}
			else if (pObject is IwFace pFace)
			{
				pFace.Surface.EvaluatePoint(new IwVector2d(m_vStart[0], m_vStart[1]), out sPoint);
			}
			else if (pObject is IwCurve pCurve)
			{
				pCurve.EvaluatePoint(m_vStart[0], out sPoint);
			}
			else if (pObject is Surface.IwSurface pSurface)
			{
				pSurface.EvaluatePoint(new IwVector2d(m_vStart[0], m_vStart[1]), out sPoint);
			}
			else
			{
				IwAssert.Fails();
			}
			return sPoint;
		}

		/// <summary>
		/// The point classification (vertex, edge with its parameter, face with its uv) of the
		/// start of the solution on its first object.
		/// </summary>
		public readonly IwPointClass GetPointClassOfStart()
		{
			IwPointClass sPointClass = new IwPointClass();
			sPointClass.LoadFromIntersection(m_apObjects[0], m_vStart, 0);
			return sPointClass;
		}

		public override readonly string ToString()
		{
			StringBuilder sb = new StringBuilder();
			sb.Append(m_eSolutionType);
			sb.Append(" start ");
			sb.Append(m_vStart.ToString(m_lNumVariables));
			if (m_eSolutionType == IwSolutionType.RangeOfValues)
			{
				sb.Append(" end ");
				sb.Append(m_vEnd.ToString(m_lNumVariables));
			}
			for (int i = 0; i < m_lNumObjects && i < IW_MAX_SOLUTION_OBJECTS; i++)
			{
				sb.Append(" object ");
				sb.Append(m_apObjects[i]?.GetType().Name ?? "null");
			}
			return sb.ToString();
		}

		/// <summary>
		/// Writes the solution to standard out.
		/// </summary>
		public readonly void Dump()
		{
			Console.WriteLine(ToString());
		}

		#endregion
	}
}

using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.BrepOperations
{
	/// <summary>
	/// One piece of an <see cref="IwLineSegClass"/>: a parameter interval of the line with the
	/// classes of its start, middle and end.
	/// </summary>
	public class IwLineSegInterval
	{
		/// <summary>
		/// The line parameters of the piece.
		/// </summary>
		public IwExtent1d m_vInterval;

		public IwPolyPointClass m_vStart;

		public IwPolyPointClass m_vMid;

		public IwPolyPointClass m_vEnd;

		/// <summary>
		/// A piece over the interval whose three points are not yet classified.
		/// </summary>
		public IwLineSegInterval(IwExtent1d crInterval)
		{
			m_vInterval = crInterval;
			m_vStart = new IwPolyPointClass();
			m_vMid = new IwPolyPointClass();
			m_vEnd = new IwPolyPointClass();
		}

		public IwExtent1d Interval
		{
			get { return m_vInterval; }
		}

		public IwPolyPointClass StartPointClass
		{
			get { return m_vStart; }
		}

		public IwPolyPointClass MiddlePointClass
		{
			get { return m_vMid; }
		}

		public IwPolyPointClass EndPointClass
		{
			get { return m_vEnd; }
		}

		/// <summary>
		/// Takes the interval and the three point classes of the other piece.
		/// </summary>
		public void CopyFrom(IwLineSegInterval crOther)
		{
			m_vInterval = crOther.m_vInterval;
			m_vStart = crOther.m_vStart;
			m_vMid = crOther.m_vMid;
			m_vEnd = crOther.m_vEnd;
		}
	}
}

using System;

namespace Teltazo.SolidsSharp.Performance
{
	/// <summary>
	/// Base of the caches that IwCacheMgr keeps per curve, surface, face or brep. A cache that is
	/// checked out is in use: when its object drops it meanwhile, the disposal waits for the
	/// last check-in.
	/// </summary>
	public class IwCacheObj : IDisposable
	{
		internal int m_lCheckOutCount;
		internal bool m_bDropped;

		public bool IsDisposed { get; protected set; }

		/// <summary>
		/// True while at least one CheckOutCache has not been matched by a CheckInCache.
		/// </summary>
		public bool IsCheckedOut
		{
			get { return m_lCheckOutCount > 0; }
		}

		protected virtual void Dispose(bool disposing)
		{
			IsDisposed = true;
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}

/*
 * Hands out rising integer ids starting at 1, keeping only the next id to give. GiveNewId throws
 * IwTooManyObjectsException once the counter reaches int.MaxValue. The other methods reset or
 * lower the counter so that later ids follow the highest one in use.
 */
using System;
namespace Teltazo.SolidsSharp.Core
{
	[Serializable]
	internal sealed class IdPool
	{
		private int m_iNextNewId = 1;
		public int NextNewId
		{
			get
			{
				return this.m_iNextNewId;
			}
			set
			{
				this.m_iNextNewId = value;
			}
		}
		private IdPool()
		{
		}
		internal IdPool(IdPool rSource)
		{
			this.NextNewId = rSource.NextNewId;
		}
		internal static IdPool MakePool()
		{
			return new IdPool();
		}
		internal int GiveNewId()
		{
			bool exhausted = false;
			int result = 0;
			if (this.NextNewId == 2147483647)
			{
				exhausted = true;
			}
			else
			{
				result = this.NextNewId;
				int nextNewId = this.NextNewId;
				this.NextNewId = nextNewId + 1;
			}
			if (exhausted)
			{
				throw new IwTooManyObjectsException();
			}
			return result;
		}
		internal void SetIdAvailable(int uId)
		{
			this.NextNewId = uId + 1;
		}
		internal int GetHighestUsedId()
		{
			return this.NextNewId - 1;
		}
		/// <summary>
		/// Walks the counter down past empty array slots and stops at 1. For example, with
		/// NextNewId 5, slots 4 and 3 null and slot 2 set, NextNewId ends at 3.
		/// </summary>
		internal void CheckHighestUsedId<T>(int uHighestId, IwTArray<T> pArray) where T : class
		{
			while (this.NextNewId > 1)
			{
				if (pArray[this.NextNewId - 1] != null)
				{
					break;
				}
				this.NextNewId--;
			}
		}
	}
}

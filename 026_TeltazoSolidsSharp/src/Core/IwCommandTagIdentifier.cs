/*
 * Pairs a command's unique id with an ordinal index; both can be set after construction.
 */
using System;
namespace Teltazo.SolidsSharp.Core
{
	[Serializable]
	public class IwCommandTagIdentifier
	{
		public int UniqueIDOfCommand
		{
			get;
			set;
		}
		public int OrdinalIndex
		{
			get;
			set;
		}
		public IwCommandTagIdentifier(int uniqueIdOfCommand, int ordinalIndex)
		{
			this.UniqueIDOfCommand = uniqueIdOfCommand;
			this.OrdinalIndex = ordinalIndex;
		}
	}
}

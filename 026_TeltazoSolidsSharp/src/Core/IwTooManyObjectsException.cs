/*
 * Signals that IdPool has no ids left to hand out.
 */
namespace Teltazo.SolidsSharp.Core
{
	internal sealed class IwTooManyObjectsException : IwException
	{
		public IwTooManyObjectsException()
		{
		}
	}
}

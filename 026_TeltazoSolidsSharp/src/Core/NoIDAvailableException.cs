/*
 * Internal exception type that adds no data to IwException.
 */
namespace Teltazo.SolidsSharp.Core;

internal class NoIDAvailableException : IwException
{
    public NoIDAvailableException()
    {
    }
}

/*
 * Declares two calls: build a parameter target from a top-level command container, then send that
 * target.
 */
namespace Teltazo.AIBridge
{
    using Teltazo.SolidsSharp.Core;
    using Teltazo.VPGATopLevelObjects;

    public interface ISubDPrimitiveAdapter
    {
        CommandWithParameters CreateParameterTarget(AbstractTopLevelCommand container);

        void Send(CommandWithParameters parameterTarget);
    }
}

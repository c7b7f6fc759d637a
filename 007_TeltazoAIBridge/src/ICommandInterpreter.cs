/*
 * Declares one cancellable async call that maps an interpretation request to a command intent.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Teltazo.AIBridge
{
    public interface ICommandInterpreter
    {
        Task<AiCommandIntent> InterpretAsync(AiCommandInterpretationRequest request, CancellationToken cancellationToken = default);
    }
}

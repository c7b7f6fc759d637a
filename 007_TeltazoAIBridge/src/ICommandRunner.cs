using System.Collections.Generic;

namespace Teltazo.AIBridge
{
    /// <summary>
    /// Runs a command by id with optional parameters and options.
    /// </summary>
    public interface ICommandRunner
    {
        /// <summary>
        /// Both parameters and options may be null; callers read Success and Message on the result
        /// instead of catching exceptions.
        /// </summary>
        CommandExecutionResult Run(
            string commandId,
            IDictionary<string, object> parameters = null,
            RunCommandOptions options = null);
    }
}

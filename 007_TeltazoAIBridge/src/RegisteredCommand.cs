/*
 * Binds a CommandDescriptor to its CLR command type and a factory that builds a
 * CommandWithParameters from a PartHistoryContainer. The constructor throws ArgumentNullException
 * if any of these three is null.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.AIBridge
{
    public sealed class RegisteredCommand
    {
        public RegisteredCommand(CommandDescriptor descriptor, Type commandType, Func<PartHistoryContainer, CommandWithParameters> factory)
        {
            Descriptor = descriptor ?? throw new ArgumentNullException(nameof(descriptor));
            CommandType = commandType ?? throw new ArgumentNullException(nameof(commandType));
            Factory = factory ?? throw new ArgumentNullException(nameof(factory));
        }

        public CommandDescriptor Descriptor { get; }

        public Type CommandType { get; }

        public Func<PartHistoryContainer, CommandWithParameters> Factory { get; }

        /// <summary>
        /// SubDAdapter and DefaultResultName are optional and init-only, so they stay null unless
        /// set in an object initializer.
        /// </summary>
        public ISubDPrimitiveAdapter SubDAdapter { get; init; }

        public string DefaultResultName { get; init; }
    }
}

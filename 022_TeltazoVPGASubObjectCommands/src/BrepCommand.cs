using System;

namespace Teltazo.VPGASubObjectCommands
    {
    /// <summary>
    /// A command that does Brep modifications to a Brep
    /// </summary>
    [Serializable]
    [System.CLSCompliant(true)]
    public abstract class BrepCommand : AbstractSubObjectCommand
        {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="executive">The executive to apply the command too</param>
        public BrepCommand(AbstractExecutive executive)
            : base(executive)
            {
            }
        }
    }

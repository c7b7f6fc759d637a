using System;

namespace Teltazo.VPGASubObjectCommands {
    /// <summary>
    /// The command needs a SubObjectFilterType to specify ...
    /// </summary>
    [Flags]
    public enum IwSubObjectFilterType {
        /// <summary>
        /// Single bits, so filters combine with bitwise OR.
        /// </summary>
        None = 0x0,
        Vertex = 0x1,
        Edge = 0x2,
        Face = 0x4,
        Constraint = 0x8,
        /// <summary>
        /// 0xF is Vertex, Edge, Face and Constraint together; AllForced adds its own bit to All, so it
        /// can be told apart from All.
        /// </summary>
        All = 0xF, // All standard filter
        AllForced = 0x1F
    }
}

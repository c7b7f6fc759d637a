/*
 * Declares two SolidWorks event-handler delegates that are marked for type equivalence, so these
 * embedded copies match the full interop assembly.
 */
namespace SolidWorks.Interop.sldworks
{
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;

    /// <summary>
    /// Receives the pointer position and the raw WParam, and returns an int to the event source.
    /// </summary>
    [TypeIdentifier("83A33D31-27C5-11CE-BFD4-00400513BB57", "SolidWorks.Interop.sldworks.DMouseEvents_MouseMBtnDownNotifyEventHandler")]
    public delegate int DMouseEvents_MouseMBtnDownNotifyEventHandler(int X, int Y, int WParam);

    /// <summary>
    /// Takes no arguments and returns an int to the event source.
    /// </summary>
    [TypeIdentifier("83A33D31-27C5-11CE-BFD4-00400513BB57", "SolidWorks.Interop.sldworks.DPartDocEvents_FileReloadNotifyEventHandler")]
    public delegate int DPartDocEvents_FileReloadNotifyEventHandler();
}

/*
 * Parameterless view-event callback whose int result is returned to the COM source.
 */
namespace SolidWorks.Interop.sldworks {

[System.Runtime.InteropServices.TypeIdentifier("83A33D31-27C5-11CE-BFD4-00400513BB57","SolidWorks.Interop.sldworks.DModelViewEvents_BufferSwapNotifyEventHandler")]
public delegate int DModelViewEvents_BufferSwapNotifyEventHandler();

}

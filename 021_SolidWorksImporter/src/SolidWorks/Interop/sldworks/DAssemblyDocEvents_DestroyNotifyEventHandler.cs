/*
 * Parameterless COM event callback that only returns an int to the event source.
 */
namespace SolidWorks.Interop.sldworks {

[System.Runtime.InteropServices.TypeIdentifier("83A33D31-27C5-11CE-BFD4-00400513BB57","SolidWorks.Interop.sldworks.DAssemblyDocEvents_DestroyNotifyEventHandler")]
public delegate int DAssemblyDocEvents_DestroyNotifyEventHandler();

}

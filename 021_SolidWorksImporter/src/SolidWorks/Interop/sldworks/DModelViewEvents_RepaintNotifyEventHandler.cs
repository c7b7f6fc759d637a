/*
 * View-event callback given one int paint-type argument, returning an int to the COM source.
 */
namespace SolidWorks.Interop.sldworks {

[System.Runtime.InteropServices.TypeIdentifier("83A33D31-27C5-11CE-BFD4-00400513BB57","SolidWorks.Interop.sldworks.DModelViewEvents_RepaintNotifyEventHandler")]
public delegate int DModelViewEvents_RepaintNotifyEventHandler(int paintType);

}

/*
 * COM event callback taking a document marshaled as IDispatch plus an int type code, and returning
 * an int to the event source.
 */
namespace SolidWorks.Interop.sldworks {

[System.Runtime.InteropServices.TypeIdentifier("83A33D31-27C5-11CE-BFD4-00400513BB57","SolidWorks.Interop.sldworks.DAssemblyDocEvents_BeginInContextEditNotifyEventHandler")]
public delegate int DAssemblyDocEvents_BeginInContextEditNotifyEventHandler([global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.IDispatch)] object docBeingEdited, int DocType);

}

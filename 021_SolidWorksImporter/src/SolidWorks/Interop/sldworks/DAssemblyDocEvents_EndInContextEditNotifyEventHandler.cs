/*
 * COM event callback with the same shape as the begin-edit delegate: the edited document as
 * IDispatch and an int type, with an int result.
 */
namespace SolidWorks.Interop.sldworks {

[System.Runtime.InteropServices.TypeIdentifier("83A33D31-27C5-11CE-BFD4-00400513BB57","SolidWorks.Interop.sldworks.DAssemblyDocEvents_EndInContextEditNotifyEventHandler")]
public delegate int DAssemblyDocEvents_EndInContextEditNotifyEventHandler([global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.IDispatch)] object docBeingEdited, int DocType);

}

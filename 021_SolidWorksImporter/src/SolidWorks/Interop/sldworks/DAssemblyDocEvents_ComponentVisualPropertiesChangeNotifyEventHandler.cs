/*
 * COM event callback with one IDispatch-marshaled component argument; the TypeIdentifier GUID and
 * name tie it to the matching COM interop type.
 */
namespace SolidWorks.Interop.sldworks {

[System.Runtime.InteropServices.TypeIdentifier("83A33D31-27C5-11CE-BFD4-00400513BB57","SolidWorks.Interop.sldworks.DAssemblyDocEvents_ComponentVisualPropertiesChangeNotifyEventHandler")]
public delegate int DAssemblyDocEvents_ComponentVisualPropertiesChangeNotifyEventHandler([global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.IDispatch)] object Component);

}

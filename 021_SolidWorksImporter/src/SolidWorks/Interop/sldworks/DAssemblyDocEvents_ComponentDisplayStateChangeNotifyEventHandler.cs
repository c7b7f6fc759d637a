/*
 * COM event callback receiving one component argument marshaled as an IDispatch object; the int it
 * returns goes back to the event source.
 */
namespace SolidWorks.Interop.sldworks {

[System.Runtime.InteropServices.TypeIdentifier("83A33D31-27C5-11CE-BFD4-00400513BB57","SolidWorks.Interop.sldworks.DAssemblyDocEvents_ComponentDisplayStateChangeNotifyEventHandler")]
public delegate int DAssemblyDocEvents_ComponentDisplayStateChangeNotifyEventHandler([global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.IDispatch)] object Component);

}

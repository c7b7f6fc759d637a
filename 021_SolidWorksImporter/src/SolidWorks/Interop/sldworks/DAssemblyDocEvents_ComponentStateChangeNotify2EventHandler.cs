/*
 * COM event callback receiving a component as IDispatch, its name as a BSTR string, and two short
 * state values, old then new; it returns an int.
 */
namespace SolidWorks.Interop.sldworks {

[System.Runtime.InteropServices.TypeIdentifier("83A33D31-27C5-11CE-BFD4-00400513BB57","SolidWorks.Interop.sldworks.DAssemblyDocEvents_ComponentStateChangeNotify2EventHandler")]
public delegate int DAssemblyDocEvents_ComponentStateChangeNotify2EventHandler([global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.IDispatch)] object componentModel, [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.BStr)] string CompName, short oldCompState, short newCompState);

}

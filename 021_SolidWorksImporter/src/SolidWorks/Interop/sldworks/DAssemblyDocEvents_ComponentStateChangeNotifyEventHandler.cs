/*
 * COM event callback receiving a component as IDispatch plus its old and new state as shorts, in
 * that order, and returning an int.
 */
namespace SolidWorks.Interop.sldworks {

[System.Runtime.InteropServices.TypeIdentifier("83A33D31-27C5-11CE-BFD4-00400513BB57","SolidWorks.Interop.sldworks.DAssemblyDocEvents_ComponentStateChangeNotifyEventHandler")]
public delegate int DAssemblyDocEvents_ComponentStateChangeNotifyEventHandler([global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.IDispatch)] object componentModel, short oldCompState, short newCompState);

}

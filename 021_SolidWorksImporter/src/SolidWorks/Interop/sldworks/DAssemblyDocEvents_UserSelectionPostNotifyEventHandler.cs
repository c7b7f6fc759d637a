/*
 * Parameterless COM event callback whose whole contract is the int it returns.
 */
namespace SolidWorks.Interop.sldworks {

[System.Runtime.InteropServices.TypeIdentifier("83A33D31-27C5-11CE-BFD4-00400513BB57","SolidWorks.Interop.sldworks.DAssemblyDocEvents_UserSelectionPostNotifyEventHandler")]
public delegate int DAssemblyDocEvents_UserSelectionPostNotifyEventHandler();

}

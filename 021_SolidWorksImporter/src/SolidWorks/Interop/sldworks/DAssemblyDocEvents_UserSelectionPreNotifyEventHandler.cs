/*
 * COM event callback given a single int selection-type value and returning an int.
 */
namespace SolidWorks.Interop.sldworks {

[System.Runtime.InteropServices.TypeIdentifier("83A33D31-27C5-11CE-BFD4-00400513BB57","SolidWorks.Interop.sldworks.DAssemblyDocEvents_UserSelectionPreNotifyEventHandler")]
public delegate int DAssemblyDocEvents_UserSelectionPreNotifyEventHandler(int SelType);

}

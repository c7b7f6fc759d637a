/*
 * Mouse callback taking X and Y coordinates plus a WParam value, all ints, and returning an int.
 */
namespace SolidWorks.Interop.sldworks {

[System.Runtime.InteropServices.TypeIdentifier("83A33D31-27C5-11CE-BFD4-00400513BB57","SolidWorks.Interop.sldworks.DMouseEvents_MouseLBtnDblClkNotifyEventHandler")]
public delegate int DMouseEvents_MouseLBtnDblClkNotifyEventHandler(int X, int Y, int WParam);

}

/*
 * Mouse callback with X, Y and WParam int arguments, returning an int to the source.
 */
namespace SolidWorks.Interop.sldworks {

[System.Runtime.InteropServices.TypeIdentifier("83A33D31-27C5-11CE-BFD4-00400513BB57","SolidWorks.Interop.sldworks.DMouseEvents_MouseRBtnDownNotifyEventHandler")]
public delegate int DMouseEvents_MouseRBtnDownNotifyEventHandler(int X, int Y, int WParam);

}

/*
 * Mouse callback with the shared X, Y, WParam int signature, returning an int to the source.
 */
namespace SolidWorks.Interop.sldworks {

[System.Runtime.InteropServices.TypeIdentifier("83A33D31-27C5-11CE-BFD4-00400513BB57","SolidWorks.Interop.sldworks.DMouseEvents_MouseLBtnDownNotifyEventHandler")]
public delegate int DMouseEvents_MouseLBtnDownNotifyEventHandler(int X, int Y, int WParam);

}

/*
 * Parameterless view-event callback; the TypeIdentifier attribute matches it to the interop type
 * by GUID and full name.
 */
namespace SolidWorks.Interop.sldworks {

[System.Runtime.InteropServices.TypeIdentifier("83A33D31-27C5-11CE-BFD4-00400513BB57","SolidWorks.Interop.sldworks.DModelViewEvents_DisplayModeChangePostNotifyEventHandler")]
public delegate int DModelViewEvents_DisplayModeChangePostNotifyEventHandler();

}

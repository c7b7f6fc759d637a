/*
 * Pass-through hooks that change nothing: the name comes back unchanged, docking windows are not
 * skipped, and the selection-UI and user-interface hooks are empty.
 */
using System;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.ThirdPartySample
{
    public class ThirdPartyUITakeover
    {
        #region Third Party UI takeover

        public static void UpdateSelectionUI(object editPanelObj)
        {
        }

        public static string SetApplicationName(string oldName)
        {
            return oldName; // Take over accepted
        }

        public static void StartApplication(out System.Boolean skipDockingWindows)
        {
            skipDockingWindows = false;
        }

        public static void LoadUserInterface()
        {
        }
        #endregion
    }
}

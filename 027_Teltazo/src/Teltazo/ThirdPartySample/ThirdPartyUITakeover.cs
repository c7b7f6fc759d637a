using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Ink;
using System.Windows.Media.Media3D;
using System.Windows.Media.Animation;
using System.Windows.Resources;
using Teltazo.VPGASubObjectCommands;
using ActiproSoftware.Windows.Controls.Ribbon.Input;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGASubObjectCommands.Units;
using Teltazo.WPFSubD;
using Teltazo.WPFCommon;

namespace Teltazo.ThirdPartySample
{
    /// <summary>
    /// These are static hooks. Each one leaves the application default in place: the name is
    /// returned unchanged, docking windows are not skipped, and the other hooks do nothing.
    /// </summary>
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

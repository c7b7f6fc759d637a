/*
 * Wraps a CopyObjectCmd for the dialog, either a new one built from the given objects or an
 * existing one reopened for editing. CopyList shows the name of each object being copied. Preview
 * starts off, so the copy is normally sent only once, when the mode ends with accept.
 */
using System;
using System.Collections.ObjectModel;
using System.Text;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using Avalonia.Input;

namespace Teltazo.CommandModes
{
    public class CopyObjectCmdMode : AbstractTopLevelCommandMode
    {
        public ObservableCollection<string> CopyList { get; set; }
        public CopyObjectCmd CopyObject
        {
            get => CurrentCommand as CopyObjectCmd;
            set => CurrentCommand = value;
        }

        public override bool CanExecuteCommand()
        {
            return true;
        }

        /// <summary>
        /// Passing null for optExistingCopyObjectCommand creates a new command from originals.
        /// Otherwise the given command is put into editing and originals is ignored.
        /// </summary>
        public CopyObjectCmdMode(IwTArray<AbsGeometricObject> originals, CopyObjectCmd optExistingCopyObjectCommand)
            : base((CommandWithParameters)null)
        {
            PreviewCommand = false;
            CopyObject = optExistingCopyObjectCommand;
            CopyList = new ObservableCollection<string>();

            if (CopyObject == null)
            {
                CopyObject = new CopyObjectCmd(Global.OpenContext.GraphicObjContainer, originals);
            }
            else
            {
                CopyObject.StartEditing();
            }

            UpdateDialogListBoxes();
        }


        /// <summary>
        /// Rebuilds CopyList from CopyIds. An id with no matching node gives null, and reading its
        /// Name then throws.
        /// </summary>
        public void UpdateDialogListBoxes()
        {
            CopyList.Clear();
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < CopyObject.CopyIds.Size; ++i)
            {
                Guid guid = CopyObject.CopyIds[i];
                var graphnode = Global.OpenContext.GraphicObjContainer.GetNodeFromId(guid);
                CopyList.Add(graphnode.Name);
            }
        }

        public override void Render(Viewport viewport)
        {

            if (viewport == Global.ActiveViewport)
            {
                string name = Global.PlatformSettings.DisplayCommandModeName;
            }
        }

        public override void BeginMode()
        {
            // Preview is turned off again on every begin, so accepting always sends the command
            // from EndMode unless preview is enabled later.
            PreviewCommand = false;
            if (CopyObject == null)
            {
                IwAssert.Fails();
            }
            UpdateDialogListBoxes();

            GlobalCore.UICallback.SetPropertyGridObject(this);
            Global.RepaintAllViews();
        }

        /// <summary>
        /// Sending the command both executes it and shows the result, so this serves as the
        /// preview.
        /// </summary>
        public void PreviewBrepBooleanOn()
        {
            CopyObject.Send();
            Global.RepaintAllViews();
        }

        public void PreviewBrepBooleanOff()
        {
            CopyObject.SetPreview(false);
        }


        public override void EndMode(bool cancelCommand = false)
        {
            GlobalCore.UICallback.SetPropertyGridObject(null);

            if (cancelCommand)
            {
                // Cancelling an edit restores the previously accepted copy, and RollForward makes
                // its inputs visible again. A cancelled new command is simply disposed.
                if (CopyObject.AreEditingExistingCommand)
                {
                    CopyObject.CancelEditing();
                    CopyObject.RollForward();
                }
                else
                {
                    CopyObject.Dispose();
                }
            }
            else
            {
                // The command is sent only if preview has not already sent it; the notification
                // comes before the edit is accepted.
                if (!PreviewCommand)
                {
                    CopyObject.Send();
                }
                CopyObject.NotifyForward();
                CopyObject.AcceptEditing();
            }

            Global.RepaintAllViews();
        }

        public override string ToString()
        {
            return ("Copy Command Mode");
        }

    }
}

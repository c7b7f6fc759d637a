using System.Collections.ObjectModel;
using Avalonia.Controls;
using Teltazo.SolidsSharp.Core;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.CommandModes
{
    /// <summary>
    /// Mode for a skin deformation command. It only begins with an existing SkinDeformerCmd and
    /// runs it when preview is turned on.
    /// </summary>
    public class SkinDeformCmdMode : AbstractTopLevelCommandMode
    {
        public SkinDeformCmdMode(AbstractTopLevelCommand geomObj, SkinDeformerCmd optExistingCommand)
            : base(geomObj)
        {
            SkinDeformer = optExistingCommand;
            if (SkinDeformer != null) // Then editing existing command
            {
                SkinDeformer.StartEditing();
            }

            // Preview starts off, so nothing is executed until PreviewCommandOn is called.
            PreviewCommand = false;

            ClustersList = new ObservableCollection<string>();
        }

        public ObservableCollection<string> ClustersList { get; set; }

        public SkinDeformerCmd SkinDeformer
        {
            get { return CurrentCommand as SkinDeformerCmd; }
            set { CurrentCommand = value; }
        }

        public void UpdateFilletDialogListBoxes()
        {
        }

        public override void Render(Viewport viewport)
        {
        }

        #region IAppMode Members

        public override void PauseMode()
        {
            IwAssert.Message("Pause Mode");
        }

        public override void BeginMode()
        {
            if (SkinDeformer == null)
                IwAssert.Fails();
        }

        //These are the two methods that turn on and turn off command preview. When the command preview is on the "Preview" parameter 
        //is set to true in the command which changes how the command executes and the results are displayed.
        public override void PreviewCommandOn()
        {
            //Set the Command preview flag on (true) and execute the command(s).
            if (SkinDeformer != null)
            {
                // Executes first and only then marks the command as previewed.
                SkinDeformer.PublicExecuteInternal();
                SkinDeformer.SetPreview(true);
                Global.RepaintAllViews();
            }
        }
        public override void PreviewCommandOff()
        {
            //Set the Command preview flag off.
            if (SkinDeformer != null)
            {
                SkinDeformer.SetPreview(false);
            }
        }

        public override void EndMode(bool cancelCommand = false)
        {
        }

        #endregion

        public override string ToString()
        {
            return "Skin Deformation Command Mode";
        }
    }
}

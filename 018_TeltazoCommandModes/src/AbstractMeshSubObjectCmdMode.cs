/*
 * A generic base for command modes that edit mesh sub-objects. It holds a command of type CMDTYPE
 * as CurrentCommand and swaps it when BeginMode receives a non-null command. OnCommandPropChange
 * routes property-change notifications to SendMeshCommand, whose base version only calls
 * IwAssert.Fails, so subclasses are expected to override it.
 */
using Avalonia.Media.TextFormatting;
using Avalonia.Platform;
using Teltazo.SolidsSharp.Core;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;
using static Teltazo.VPGATopLevelObjects.Global;
using System.ComponentModel;

namespace Teltazo.CommandModes
{
    public abstract class AbstractMeshSubObjectCmdMode<CMDTYPE> : AbstractSubObjectCommandMode where CMDTYPE : AbstractSubObjectCommand
    {
        #region Constructor
        //-------------------------------------------------------------------
        // Constructor
        //-------------------------------------------------------------------
        public AbstractMeshSubObjectCmdMode(CMDTYPE command )
        {
            CurrentCommand = command;
        }
        #endregion
        public override void PauseMode()
        {
            IwAssert.Message("Pause Mode");
        }

        public override void BeginMode(CommandWithParameters cmd)
        {
            base.BeginMode(cmd);

            if (cmd != null)
                CurrentCommand = cmd as CMDTYPE;
        }

        public override void EndMode(bool cancelCommand = false)
        {
        }

        public virtual void SendMeshCommand()
        {
            IwAssert.Fails();
        }

        public void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
        {
            SendMeshCommand();
        }

    }
}

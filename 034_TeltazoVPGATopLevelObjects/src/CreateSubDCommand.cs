/*
 * Wraps an existing SubD object as a named top-level command and registers that object as the
 * command's output. The command also supplies an icon URI for display.
 */
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands;
using System;

namespace Teltazo.VPGATopLevelObjects
{
    [Serializable]
    public abstract class AbstractTopLevelSubDCommand : AbstractTopLevelCommand
    {
        public AbstractTopLevelSubDCommand(VPGASubDObject subDObject)
        {
        }
    }

    [Serializable]
    public class CreateSubDCommand : AbstractTopLevelSubDCommand
    {
        public Uri commandImage;

        public CreateSubDCommand(VPGASubDObject subDObject, string name, Uri uri)
            : base(subDObject)
        {
            Name = name;
            commandImage = uri;
            AddOutput(subDObject);
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            // Nothing is built here, since the SubD object already exists and was registered as
            // output in the constructor; execution only reports a CREATE_SUBD result.
            return new GeomCommandExecutionResult(GeomOperationTypes.CREATE_SUBD);
        }

        public override string GetName()
        {
            return Name;
        }

        public override string ToString()
        {
            return GetName();
        }

        public override Uri GetURI()
        {
            // A null image URI falls back to a fixed pack resource icon.
            if (commandImage == null)
                return new Uri("pack://application:,,,/Cyborg3D;component/Resources/box_16.png");
            return commandImage;
        }
    }
}

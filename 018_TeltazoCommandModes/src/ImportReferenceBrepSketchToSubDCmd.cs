using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.CommandModes
{
    /// <summary>
    /// This command is a link between the SubD object and the user data that is located only in the SubD Container.
    /// </summary>
    /// <remarks>
    /// This command exists to link up with the SubD container user data, such as references and procedural commands
    /// The executeinternal method passes the information to the parent.
    /// 
    /// New Sub-D technology:
    /// Basically this enables the user to import sketches and breps into an existing SubD object for use as Reference
    /// edges or a Reference Body.
    /// </remarks>
    [PersistedContract("psiw.commandmodes.importreferencebrepsketchtosubdcmd", 1)]
    [Serializable]
    public class ImportReferenceBrepSketchToSubDCmd : AbstractTopLevelCommand
    {
        #region Properties

        /// <summary>
        /// The command has one selection list; its title is given by GetSelectionListNames.
        /// </summary>
        [Param(Title = "SelectionList0",
          Default = false,
          ControlFlags = ParameterControlTypes.SelectionList0)]
        [field: PersistedField(1)]
        [DialogDefaultable]
        public bool SelectionList0 { get; set; }

        #endregion Properties

        #region Command TypeName

        public static string GetCommandName()
        {
            return "Import Brep/Sketch";
        }

        public static string GetToolTip()
        {
            return "Import Entire Brep or Sketch Into This Sub-D as Reference Geometry";
        }

        public static Uri GetURI24Resource()
        {
            return new Uri("avares://PowerSurfacingStudio/Resources/SubD/Import_Reference_Body_32.png");
        }

        public static Uri GetURI32Resource()
        {
            return new Uri("avares://PowerSurfacingStudio/Resources/SubD/Import_Reference_Body_32.png");
        }

        public override string GetTypeName()
        {
            return CommandModes.ImportReferenceBrepSketchToSubDCmd.GetCommandName();
        }

        public override Uri GetURI()
        {
            return CommandModes.ImportReferenceBrepSketchToSubDCmd.GetURI32Resource();
        }

        #endregion Command TypeName

        #region Selection Lists

        public override IwTArray<string> GetSelectionListNames()
        {
            return new IwTArray<string>
        {
          "Imported Breps/Sketches"
        };
        }


        #endregion Selection Lists

        #region Constructors

        public ImportReferenceBrepSketchToSubDCmd(VPGASubDObject parent)
          : base(parent)
        {
            ExternalSelection = new ExternalSelectionsList();
        }

        public override void UpdateCommandIfInvalid()
        {
            PublicExecuteInternal();
        }

        /// <summary>
        /// Copies this command's external selection into the parent container's second selection
        /// list and rebuilds the container. Parent.Parent must be a SubDContainerCmd, because the
        /// result of the cast is used without a null check.
        /// </summary>
        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            SubDContainerCmd newGraphObjs = Parent.Parent as SubDContainerCmd;
            newGraphObjs.Invalidate(ValidationTypes.All);

            // The previous list is disposed before it is replaced; the container gets its own
            // copy, not this command's list.
            newGraphObjs.ExternalSelection2?.Dispose();
            newGraphObjs.ExternalSelection2 = new ExternalSelectionsList(ExternalSelection);

            // Marks the SubD geometry as changed so the container update rebuilds it.
            newGraphObjs.SubDObject.SubDExec.GeometryModifiedDuringEdit = true;
            newGraphObjs.UpdateCommandIfInvalid();

            return new GeomCommandExecutionResult(GeomOperationTypes.None | GeomOperationTypes.GraphicalChangeOnly |
              GeomOperationTypes.None |
              GeomOperationTypes.None);
        }

        /// <summary>
        /// Both brep and sketch objects are imported whole; the filter list holds one entry per
        /// type, in the same order.
        /// </summary>
        public override IwTArray<Type> GetObjectTypesToImport(out IwTArray<IwSubObjectFilterType> subObjectFilterTypes)
        {
            IwTArray<Type> importTypes = new IwTArray<Type>();
            importTypes.Add(typeof(VPGARealBrepObject));
            importTypes.Add(typeof(VPGASketchObject));
            subObjectFilterTypes = new IwTArray<IwSubObjectFilterType>();
            IwSubObjectFilterType filtertype = IwSubObjectFilterType.None;
            subObjectFilterTypes.Add(filtertype);
            subObjectFilterTypes.Add(filtertype);
            return importTypes;
        }

        #endregion Constructors
    }
}

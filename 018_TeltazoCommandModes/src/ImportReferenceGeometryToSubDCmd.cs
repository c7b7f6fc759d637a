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
    [PersistedContract("psiw.commandmodes.importreferencegeometrytosubdcmd", 1)]
    [Serializable]
    public class ImportReferenceGeometryToSubDCmd : AbstractTopLevelCommand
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
            return "Import Geometry";
        }

        public static string GetToolTip()
        {
            return "Import External Reference Geometry Into This Sub-D";
        }

        public static Uri GetURI24Resource()
        {
            return new Uri("avares://PowerSurfacingStudio/Resources/SubD/Import_Geometry_24.png");
        }

        public static Uri GetURI32Resource()
        {
            return new Uri("avares://PowerSurfacingStudio/Resources/SubD/Import_Geometry_32.png");
        }

        public override string GetTypeName()
        {
            return CommandModes.ImportReferenceGeometryToSubDCmd.GetCommandName();
        }

        public override Uri GetURI()
        {
            return CommandModes.ImportReferenceGeometryToSubDCmd.GetURI32Resource();
        }

        #endregion Command TypeName

        #region Selection Lists

        public override IwTArray<string> GetSelectionListNames()
        {
            return new IwTArray<string>
        {
          "Imported Geometry"
        };
        }


        #endregion Selection Lists

        #region Constructors

        public ImportReferenceGeometryToSubDCmd(VPGASubDObject parent)
          : base(parent)
        {
            ExternalSelection = new ExternalSelectionsList();
        }

        public override void UpdateCommandIfInvalid()
        {
            PublicExecuteInternal();
        }

        /// <summary>
        /// Replaces both of the parent container's external selection lists with copies of this
        /// command's two lists and rebuilds it. Parent.Parent must be a SubDContainerCmd.
        /// </summary>
        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            SubDContainerCmd newGraphObjs = Parent.Parent as SubDContainerCmd;
            newGraphObjs.Invalidate(ValidationTypes.All);

            // Each old list is disposed before its replacement is assigned, so the container never
            // keeps a list that is shared with this command.
            newGraphObjs.ExternalSelection?.Dispose();
            newGraphObjs.ExternalSelection = new ExternalSelectionsList(ExternalSelection);
            newGraphObjs.ExternalSelection2?.Dispose();
            newGraphObjs.ExternalSelection2 = new ExternalSelectionsList(ExternalSelection2);

            // Marks the SubD geometry as changed so the container update rebuilds it.
            newGraphObjs.SubDObject.SubDExec.GeometryModifiedDuringEdit = true;
            newGraphObjs.UpdateCommandIfInvalid();

            return new GeomCommandExecutionResult(GeomOperationTypes.None | GeomOperationTypes.GraphicalChangeOnly |
              GeomOperationTypes.None |
              GeomOperationTypes.None);
        }

        public override IwTArray<Type> GetObjectTypesToImport(out IwTArray<IwSubObjectFilterType> subObjectFilterTypes)
        {
            IwTArray<Type> importTypes = new IwTArray<Type>();
            importTypes.Add(typeof(VPGARealBrepObject));
            importTypes.Add(typeof(VPGASketchObject));
            subObjectFilterTypes = new IwTArray<IwSubObjectFilterType>();
            // Unlike the whole-object import, edges, faces and vertices of breps and sketches can
            // be picked; there is one filter per import type, in the same order.
            IwSubObjectFilterType filtertype = IwSubObjectFilterType.Edge | IwSubObjectFilterType.Face | IwSubObjectFilterType.Vertex;
            subObjectFilterTypes.Add(filtertype);
            subObjectFilterTypes.Add(filtertype);
            return importTypes;
        }

        #endregion Constructors
    }
}

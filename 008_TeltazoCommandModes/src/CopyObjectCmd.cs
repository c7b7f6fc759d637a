/*
 * Records the ids of the objects to copy; when executed, it adds a copy of each one as an output
 * of the command. The ids are persisted, so a saved command can be executed again later.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using System;
using Teltazo.VPGATopLevelObjects;


namespace Teltazo.CommandModes
{
    /// <summary>
    /// The contract name and version identify the persisted form, and CopyIds is stored as
    /// persisted field 1.
    /// </summary>
    [PersistedContractAttribute("psiw.commandmodes.copyobjectcmd", 1)]
    [Serializable]
    public class CopyObjectCmd : AbstractTopLevelCommand
    {

        public override string ToString()
        {
            return GetTypeName();
        }

        [PersistedFieldAttribute(1)]
        public IwTArray<Guid> CopyIds = new IwTArray<Guid>();

        /// <summary>
        /// This constructor leaves CopyIds as the empty array from its initializer, and executing
        /// with no ids fails.
        /// </summary>
        public CopyObjectCmd(GraphNode parent)
            : base(parent)
        {
        }

        /// <summary>
        /// One id is stored for each original object, in the order they are given.
        /// </summary>
        public CopyObjectCmd(GraphNode parent, IwTArray<AbsGeometricObject> originalObjects)
            : base(parent, originalObjects)
        {
            CopyIds = new IwTArray<Guid>();
            foreach (AbsGeometricObject node in originalObjects)
            {
                CopyIds.Add(node.UniqueGUID);
            }
            this.PropertyChanged += OnPropertyChange;
        }

        /// <summary>
        /// The IsDisposed check makes a second Dispose do nothing; the id array is only released on
        /// an explicit dispose.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                if (disposing)
                {
                    CopyIds.Dispose();
                }
                base.Dispose(disposing);
            }

        }


        public static string GetCommandName()
        {
            return ("Copy");
        }
        public static string GetToolTip()
        {
            return ("Copy Objects");
        }
        public static string GetURI24Resource()
        {
            return ("avares://PowerSurfacingStudio/Resources/clone_24.png");
        }
        public static string GetURI32Resource()
        {
            return ("avares://PowerSurfacingStudio/Resources/clone_32.png");
        }

        public override Uri GetURI()
        {
            return new Uri(GetURI24Resource());
        }
        /// <summary>
        /// After the base roll-forward, every input object is made visible again.
        /// </summary>
        public override void RollForward()
        {
            base.RollForward();
            foreach (AbsGeometricObject body in GetInputGeometryObjects())
            {
                body.IsNodeVisible = true;
            }
        }
        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            // With no ids, the command reports both a failed execution and an invalid condition
            // rather than producing an empty output.
            if (CopyIds.Size == 0)
            {
                return new GeomCommandExecutionResult(GeomOperationTypes.execution_failed | GeomOperationTypes.condition_invalid);
            }

            IwTArray<AbsGeometricObject> inputs = new IwTArray<AbsGeometricObject>();

            foreach (Guid guid in CopyIds)
            {
                // Each id is looked up and its node copied. The null check only covers Copy
                // returning null: a missing id throws on the Copy call, and a copy that is not an
                // AbsGeometricObject fails the cast.
                AbsGeometricObject node = (AbsGeometricObject)Global.OpenContext.GraphicObjContainer.GetNodeFromId(guid).Copy();
                if (node != null)
                {
                    AddOutput(node);
                }
            }


            // The command is validated as abstract and as having a non-empty output before success
            // is reported.
            Validate(ValidationTypes.IsAbstractCommand | ValidationTypes.DoesNotHaveEmptyOutput);
            return new GeomCommandExecutionResult(GeomOperationTypes.execution_successful | GeomOperationTypes.condition_valid);
        }

        public override string GetTypeName()
        {
            return ("Copy");
        }



    }



}

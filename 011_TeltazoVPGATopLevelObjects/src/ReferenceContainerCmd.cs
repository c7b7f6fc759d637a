using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Core;
using System;

namespace Teltazo.VPGATopLevelObjects
{
    /// <summary>
    /// Persisted contract version 1; the name must stay stable so saved files keep loading.
    /// </summary>
    [Serializable, PersistedContract("psiw.vpgatoplevelobjects.referencecontainercmd", 1)]
    public class ReferenceContainerCmd : AbstractTopLevelCommand
    {
        #region Constructor/Destructor
        /// <summary>
        /// Create a reference container command.
        /// </summary>
        /// <param name="parent">This is the parent container of the command object.</param>
        public ReferenceContainerCmd(GraphNode parent)
            : base(parent)
        {
        }
        #endregion

        #region Data Member Access
        /// <summary>
        /// This is the reference object that is maintained by the command.
        /// </summary>
        public VPGAReferenceObject ReferenceObject => GeometryObject as VPGAReferenceObject;
        #endregion

        #region GraphNode implementation
        /// <summary>
        /// A sub command's type and display name are a little more complex,
        /// so they are overriden.
        /// </summary>
        /// <returns>The name of this sub command.</returns>
        public override String GetTypeName()
        {
            // A fixed display type name that does not depend on the contained object.
            return "Reference";
        }
        #endregion
    }
}

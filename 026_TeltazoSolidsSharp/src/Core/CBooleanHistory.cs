using System;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SolidsSharp.Core
{
    /// <summary>
    /// Extra information that allows booleans to be performed before or after fillets and chamfers.
    /// This class keeps track of groups of boolean operations, which are by default consecutive.
    /// This class is kept in the model and is passed to the boolean operations, which can then modify
    /// it. This class is also serialized.
    /// </summary>
    [Serializable]
    [PersistedContract("psiw.solidsharp.core.cbooleanhistory", 1)]
    public class CBooleanHistory : IwAObject
    {
        /// <summary>
        /// Holds the result of the Boolean operations; i.e. -1, 0, or 1.
        /// This is used to set the isActive flag to cut/cross objects that result from the operations.
        /// There is one per group.
        /// </summary>
        [field: PersistedField(1)]
        public IwTArray<int> Results { get; set; }

        /// <summary>
        /// A list of groups, which hold information required to update fillets and chamfers after 
        /// a boolean operation in the group is performed.
        /// </summary>
        [field: PersistedField(2)]
        public IwTArray<CBooleanGroup> Groups { get; set; }

        //---------------------------------------------------------------
        public CBooleanHistory()
        {
            // Both arrays start empty, never null, so callers can add groups without checking.
            Results = new IwTArray<int>();
            Groups = new IwTArray<CBooleanGroup>();
        }

        /// <summary>
        /// Copy constructor: Results gets its own array of values and every group is copied through
        /// CBooleanGroup's copy constructor, so disposing either history leaves the other intact.
        /// </summary>
        public CBooleanHistory(CBooleanHistory orig)
        {
            Results = new IwTArray<int>();
            Groups = new IwTArray<CBooleanGroup>();
            // Null is tolerated because the public setters allow it; the copy still ends up with
            // empty arrays.
            if (orig.Results != null)
            {
                foreach (int res in orig.Results)
                {
                    Results.Add(res);
                }
            }
            if (orig.Groups != null)
            {
                foreach (CBooleanGroup group in orig.Groups)
                {
                    Groups.Add(new CBooleanGroup(group));
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                if (disposing)
                {
                    // The array is disposed and its int values need no further cleanup.
                    if (Results != null)
                    {
                        Results.Dispose();
                    }
                    if (Groups != null)
                    {
                        // The history owns its groups: each group is disposed before the array
                        // itself, so a group must not be stored in two histories.
                        Groups.DisposeContents<CBooleanGroup>();
                        Groups.Dispose();
                    }
                }
                base.Dispose(disposing);
            }
        }
    }
}

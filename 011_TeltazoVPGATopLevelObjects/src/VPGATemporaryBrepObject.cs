/*
 * Defines a B-rep object with visibility tied to its node visibility. One constructor gives it a
 * unique "Temporary Brep " name outside a database operation. The other builds it around a given
 * IwBrep and makes it unselectable.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Brep;

namespace Teltazo.VPGATopLevelObjects
{
    [Serializable]
    [PersistedContract("psiw.vpgatoplevelobjects.vpgatemporarybrepobject", 1)]
    public class VPGATemporaryBrepObject : VPGABrepObject
    {
        #region constructors that call SetBaseProperties and set single layer fields

        // New constructor
        public VPGATemporaryBrepObject(GraphNode parent) : base(parent)
        {
            // Skipped inside a database operation, so the generated name is only assigned outside
            // one.
            if (!GlobalCore.InsideDBOperation)
            {
                Name = Global.OpenContext.GetUniqueName("Temporary Brep ");
            }
        }

        // Used for creating temporary objects
        public VPGATemporaryBrepObject(GraphNode owner, IwBrep brep) : base(owner, brep)
        {
            // This constructor assigns no generated name and turns off selection, so the object
            // cannot be picked in the view.
            IsNodeSelectable = false;
        }


        public override string ToString()
        {
            return "VPGATemporaryBrepObject " + Name;
        }
        #endregion

        #region subclass overrides

        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                base.Dispose(disposing);
            }
        }


        /// <summary>
        /// Maps IsVisible directly onto IsNodeVisible; the setter writes only when the value
        /// changes, so repeating the same value has no effect.
        /// </summary>
        public override bool IsVisible
        {
            get
            {
                return IsNodeVisible;
            }

            set
            {
                if (IsNodeVisible != value)
                {
                    IsNodeVisible = value;
                }
            }
        }
        #endregion
    }
}

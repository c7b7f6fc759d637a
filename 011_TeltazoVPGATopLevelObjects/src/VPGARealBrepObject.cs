/*
 * Defines a B-rep object whose visibility is its node visibility. Outside a database operation it
 * is named after a unique "Real Brep" name followed by the parent's name.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Brep;

namespace Teltazo.VPGATopLevelObjects
{
    [Serializable]
    [PersistedContract("psiw.vpgatoplevelobjects.vpgarealbrepobject", 1)]
    public class VPGARealBrepObject : VPGABrepObject
    {

        #region constructors that call SetBaseProperties and set single layer fields

        // New constructor
        public VPGARealBrepObject(GraphNode parent) : base(parent)
        {
            // Naming is skipped inside a database operation; elsewhere parent.Name is read, so a
            // non-null parent is needed.
            if (!GlobalCore.InsideDBOperation)
            {
                Name = Global.OpenContext.GetUniqueName("Real Brep");
                // For example, a unique name "Real Brep2" under a parent named "Part" becomes
                // "Real Brep2 of Part".
                Name += " of " + parent.Name;
            }
        }

        public override string ToString()
        {
            return "VPGARealBrepObject " + Name;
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
        /// changes.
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

/*
 * Defines a B-rep object whose visibility is simply its node visibility. Outside a database
 * operation the constructor gives it a unique name built from the "Graphical Brep " prefix.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Brep;

namespace Teltazo.VPGATopLevelObjects
{
    [Serializable]
    [PersistedContract("psiw.vpgatoplevelobjects.vpgagraphicalbrepobject", 1)]
    public class VPGAGraphicalBrepObject : VPGABrepObject
    {
        #region constructors that call SetBaseProperties and set single layer fields

        // New constructor
        public VPGAGraphicalBrepObject(GraphNode parent) : base(parent)
        {
            // The unique name is only generated outside a database operation, so any name the
            // object already has is not overwritten there.
            if (!GlobalCore.InsideDBOperation)
            {
                Name = Global.OpenContext.GetUniqueName("Graphical Brep ");
            }
        }

        public override string ToString()
        {
            return "VPGAGraphicalBrepObject " + Name;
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
        /// Maps IsVisible directly onto IsNodeVisible; the setter only writes when the value
        /// actually changes, so setting the same value twice does nothing.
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

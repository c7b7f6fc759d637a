/*
 * Keeps two lists of surfaces and a list of intersection results, all created together with the
 * table. Disposing the table releases both surface arrays and each stored results object, which in
 * turn frees the curves it holds.
 */
using System.Collections.Generic;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.BrepOperations
{
    public class IwIntersectionTable : IwAObject
    {
        #region Member variables

        /// <summary>
        /// These fields are set at construction, so Dispose calls them with no null checks.
        /// </summary>
        public IwTArray<IwSurface> m_vBrepSurfaces = new IwTArray<IwSurface>();
        public IwTArray<IwSurface> m_vOtherSurfaces = new IwTArray<IwSurface>();
        public IwTArray<IwIntersectionResults> m_vResults = new IwTArray<IwIntersectionResults>();

        #endregion

        #region Constructor and destructor

        public IwIntersectionTable()
        {
        }

        protected override void Dispose(bool disposing)
        {
            if (base.IsDisposed == false)
            {
                if (disposing)
                {
                    m_vBrepSurfaces.Dispose();


                    m_vOtherSurfaces.Dispose();


                    // Each results entry is disposed one by one, releasing its own arrays and
                    // curves.
                    using (IEnumerator<IwIntersectionResults> enumerator = this.m_vResults.GetEnumerator())
                    {
                        while (enumerator.MoveNext())
                        {
                            enumerator.Current.Dispose();
                        }
                    }
                }
            }
            base.Dispose(disposing);
        }

        #endregion
    }
}

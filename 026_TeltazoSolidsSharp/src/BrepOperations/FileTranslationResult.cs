/*
 * Collects everything one file import yields: the units, warning text from reading and from
 * tessellation, and separate arrays of curves, surfaces, boolean-tree integers, assembly
 * instances, B-reps and poly B-reps. Disposing the result disposes all six geometry arrays, while
 * the two warning lists hold plain strings and are left alone.
 */
using System.Collections.Generic;
using System.Linq;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;


namespace Teltazo.SolidsSharp.BrepOperations
{
    public class FileTranslationResult : IwAObject
    {
        protected override void Dispose(bool disposing)
        {
            // The IsDisposed check keeps a second Dispose call from disposing the arrays again.
            // The arrays are released only when disposing is true, and the base class always
            // finishes the teardown last.
            if (!IsDisposed)
            {
                if (disposing)
                {
                    Breps.Dispose();
                    Assemblies.Dispose();
                    Surfaces.Dispose();
                    Curves.Dispose();
                    BooleanTrees.Dispose();
                    PolyBreps.Dispose();
                }

                base.Dispose(disposing);
            }
        }


        #region Auto-Properties

        /// <summary>
        /// Gets and sets the units.
        /// </summary>
        public IwUnits Units { get; set; } = IwUnits.NoUnitsSpecified;

        /// <summary>
        /// Get a list of warnings from reading the file.
        /// </summary>
        public List<string> ImportWarnings { get; } = new List<string>();

        /// <summary>
        /// Get a list of warnings from tessellation of the file geometry.
        /// </summary>
        public List<string> TessellationWarnings { get; } = new List<string>();

        public IwTArray<IwCurve> Curves { get; set; } = new();

        public IwTArray<IwSurface> Surfaces { get; set; } = new();

        public IwTArray<int> BooleanTrees { get; set;} = new ();

        public IwTArray<IwAssemblyInstance> Assemblies { get; set; } = new ();

        public IwTArray<IwBrep> Breps { get; set; } = new ();

        public IwTArray<IwPolyBrep> PolyBreps { get; set; } = new ();

        #endregion

    }
}

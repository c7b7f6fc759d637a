/*
 * Wraps a poly brep in a builder that callers get only through GetBuilder. Its methods create an
 * empty shell inside a given region or an empty loop on a given face by calling those types'
 * constructors directly.
 */
namespace Teltazo.SolidsSharp.Polygon
{
    public class IwPolyBrepLowLevelBuilder
            {
            #region Constructors

            /// <summary>
            /// Private, so GetBuilder is the only way to get an instance.
            /// </summary>
            private IwPolyBrepLowLevelBuilder(IwPolyBrep pBrep)
            {
                m_pBrep = pBrep;
            }

            #endregion Constructors

            #region Data

            IwPolyBrep m_pBrep;

            #endregion Data


            public static IwPolyBrepLowLevelBuilder GetBuilder(IwPolyBrep pBrep)
            {
                return new IwPolyBrepLowLevelBuilder(pBrep);
            }

            /// <summary>
            /// Constructs an empty polyshell in the given region.
            /// </summary> 
            public IwPolyShell MakeEmptyShell(IwPolyRegion pRegion)
            {
                IwPolyShell pShell = new IwPolyShell(pRegion);
                return pShell;
            }

            public IwPolyLoop MakeEmptyLoop(IwPolyFace pFace)
            {
                IwPolyLoop pLoop = new IwPolyLoop(pFace);
                return pLoop;
            }
        }

    }

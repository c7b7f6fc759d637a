/*
 * Finds solutions between two surfaces by pairing every face built on the first surface with every
 * face built on the second. For each pair it first reads the topology solver's best answer so far
 * as a bound. In projected operations it takes the silhouette curves of the first face and hands
 * each one to a curve-face local solver. Otherwise it runs a global surface solve over both faces'
 * UV domains and feeds each result back to the shared topology solver in sorted order.
 */
namespace Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;

// Mono top/local solver class that handles the local solve between two faces.
internal class IwTLSFaceFace(
    IwTopologySolver rTopologySolver,
    bool swapOrder) : IwTopoLocalSolver(rTopologySolver, swapOrder) {
    internal override void SolveIt(IwAObject pObj1, IwAObject pObj2) {
        IwAssert.IsTrue(pObj1 != null && pObj2 != null, "pObj1 != null && pObj2 != null");
        IwAssert.IsTrue(pObj1 is IwSurface, "pObj1 is IwSurface");
        IwAssert.IsTrue(pObj2 is IwSurface, "pObj2 is IwSurface");
        IwAssert.IsTrue(m_swapOrder == false, "m_swapOrder == false");

        var surf1 = (IwSurface)pObj1;
        var surf2 = (IwSurface)pObj2;

        // 16 is only the starting capacity; GetBestAnswerSoFar fills these with every face found
        // on each surface.
        var aFaces1 = new IwTArray<IwFace>(16);
        var aFaces2 = new IwTArray<IwFace>(16);
        IwBrep.GetFacesOfSurface(surf1, aFaces1);
        IwBrep.GetFacesOfSurface(surf2, aFaces2);

        for (var i=0; i < aFaces1.Size; i++) {
            var pFace1 = aFaces1[i];
            for (var j=0; j < aFaces2.Size; j++) {
                var pFace2 = aFaces2[j];
                // Each face's brep must have editing disabled before solving; otherwise the
                // assertion fails.
                if (pFace1.Brep.EditingEnabled != false) {
                    IwAssert.Fails();
                }
                if (pFace2.Brep.EditingEnabled != false) {
                    IwAssert.Fails();
                }
                // Starts from a very large bound, which GetBestAnswerSoFar replaces through its
                // out parameter so no worse answer is searched for.
                var maxSolutionValue = 1.7976931348623158e+307;
                m_topologySolver.GetBestAnswerSoFar(maxSolutionValue, out maxSolutionValue);
                var mult = 1.0;
                // Signed operations flip the sign when the operand order is swapped, e.g. a value
                // of 2.5 becomes -2.5; the bound is flipped the same way.
                if (m_swapOrder && (m_topologySolver.m_eOperationCategory == IwOperationCategory.OperationSigned)) {
                    mult = -1.0 * mult;
                }
                maxSolutionValue *= mult;
                if (m_topologySolver.m_bProjectedOperation) {
                    var aSilCurves = new IwTArray<IwCurve>();
                    var aTrimCurves = new IwTArray<IwCurve>();
                    // Silhouettes depend only on pFace1; each silhouette curve is paired with the
                    // trim curve at the same index.
                    IwTopologySolver.my_get_face_silhouettes(pFace1, m_topologySolver.m_cpOptVectors, m_topologySolver.m_d3dTolerance, aSilCurves, aTrimCurves);
                    for (var k=0; k < aSilCurves.Size; k++) {
                        var pCurve = aSilCurves[k];
                        var aTLSTool = new IwTLSCurveFace(m_topologySolver, m_swapOrder);
                        aTLSTool.m_curve = pCurve;
                        aTLSTool.m_curveFace = pFace1;
                        aTLSTool.m_curveEdge = null;
                        aTLSTool.m_interval = pCurve.NaturalInterval;
                        aTLSTool.m_surfaceCurve = aTrimCurves[k];
                        // surf2 is passed as both objects, so the curve-face solver works against
                        // the second surface only.
                        aTLSTool.SolveIt(surf2, surf2);
                    }
                    // Skips the direct surface-surface solve for this face pair.
                    continue;
                } else {
                    var outSolutions = IwSolutionArray.RecycleSolution();
                    try {
                        surf1.GlobalSurfaceSolve(pFace1.UVDomain, surf2, pFace2.UVDomain,
                            m_topologySolver.m_eSolverOperation, m_topologySolver.m_d3dTolerance, maxSolutionValue,
                            m_topologySolver.m_cpOptVectors, m_topologySolver.m_eSolutionRequested, outSolutions);
                        for (var k=0; k<outSolutions.Size; k++) {
                            var pSoln = outSolutions[k];
                            // Rewrites each solution to refer to the two faces rather than the
                            // underlying surfaces, with four variables.
                            pSoln.Objects[0] = pFace1;
                            pSoln.Objects[1] = pFace2;
                            pSoln.NumObjects = 2;
                            pSoln.NumVariables = 4;
                            pSoln.StartValues.SolutionValue = mult * pSoln.StartValues.SolutionValue;
                            if (pSoln.SolutionType == IwSolutionType.RangeOfValues) {
                                // Only range solutions carry an end value that needs the same sign
                                // change.
                                pSoln.EndValues.SolutionValue = mult * pSoln.EndValues.SolutionValue;
                            }
                            m_topologySolver.AddSortedSolution(pSoln, IwSortKeyType.BySolutionValue);
                        }
                    } finally {
                        // Returns the borrowed array to the pool even if the solve throws.
                        IwSolutionArray.RecycleSolution(outSolutions);
                    }
                }
            }
        }
    }
}

/*
 * Sets up a fillet solve that finds UV points on two offset surfaces where three things hold: the
 * chord between the points is as long as the difference of the two fillet radii, the chord lies in
 * the plane of the two base normals, and the chord makes the tower angle with the first surface's
 * oriented unit normal. LoadInitialValues picks the second surface, seeds its UV from the edge
 * curve or a point projection, and appends its two parameters, bounds and periodicity flags to the
 * solver arrays. LoadJacobian then evaluates the three residuals, and their Jacobian rows when a
 * matrix is given. LoadJacobian switches the offsets of m_pSurfaces between zero and the signed
 * radius, and leaves them at the signed radius.
 */
namespace Teltazo.SolidsSharp.Fillet
{ using Teltazo.SolidsSharp.Core; using Teltazo.SolidsSharp.Surface; using Teltazo.SolidsSharp.Curve; using Teltazo.SolidsSharp.Brep; using Teltazo.SolidsSharp.BrepOperations; using System;
/// <summary>
/// Blend between two offset surfaces whose chord meets the first surface's oriented normal at the
/// tower angle m_dTowerAngle, in radians as passed to Math.Cos and Math.Sin.
/// </summary>
public class IwEiffelTowerFS : IwConstantRadiusAssistedFS
{private double m_dTowerAngle;
/// <summary>
/// Everything except the tower angle goes to the base class; the angle is read both by the third
/// residual and by the shifts that seed the initial guess.
/// </summary>
public IwEiffelTowerFS(double dApproximationTol, double dAngleTolerance, double dTangencyTolerance, double dFilletRadius1, double dFilletRadius2, double dTowerAngle, IwEdgeuse pEdgeuse) : base(dApproximationTol, dAngleTolerance, dTangencyTolerance, dFilletRadius1, dFilletRadius2, pEdgeuse)
{m_dTowerAngle= dTowerAngle;}
public override void GetName(string pcMyName){pcMyName = A.ac.ij(2571);}
public override void LoadJacobian(ref int rlNumEquations, ref int rlNumParameters, int lRailIndex, IwSurface rpSurface1, ref int rlSurf1Offset, IwSurface rpSurface2, ref int rlSurf2Offset, IwTArray<double> crX, IwTArray<double> rF, IwMatrix pOptJacobian, out bool rbFoundAnswer)
{IwOffsetSurface ika; IwOffsetSurface ikb; IwOffsetSurface ika1; IwOffsetSurface ikb1;
rbFoundAnswer = false;
m_pSurfaces[0].SetOffsetDistance(m_dFilletRadii[0] * m_dOrientations[0]);
m_pSurfaces[1].SetOffsetDistance(m_dFilletRadii[1] * m_dOrientations[1]);
// A surface gets a fresh pair of parameter slots unless a rail surface shares its base surface, in
// which case that surface's slots are reused and the two parameters are given back. Example: with
// rlNumParameters 4, rail 0 and rpSurface1 sharing the base at rlSurf1Offset 0, surface 1 uses
// slots 0 and 1 and the count stays at 4.
int lSurf1Offset;lSurf1Offset = rlNumParameters;
rlNumParameters = rlNumParameters + 2; if((lRailIndex == 0))
{ if((rpSurface1 != null))
{ ika=(IwOffsetSurface)rpSurface1; if((ika.BaseSurface == m_pSurfaces[0]
.BaseSurface))
{lSurf1Offset = rlSurf1Offset;
rlNumParameters = rlNumParameters - 2;}}}
if((lRailIndex == 1))
{ if((rpSurface2 != null))
{ ikb=(IwOffsetSurface)rpSurface2; if((ikb.BaseSurface == m_pSurfaces[0]
.BaseSurface))
{lSurf1Offset = rlSurf2Offset;
rlNumParameters = rlNumParameters - 2;}}}
IwVector3d P; IwVector3d Pu; IwVector3d Pv; IwVector3d Puu; IwVector3d Puv; IwVector3d Pvv;
IwVector2d uv1 = new IwVector2d(crX[lSurf1Offset], crX[lSurf1Offset+1]);
// Offset zero makes the normals and their derivatives those of the base surface; a cast above
// throws if a rail surface is not an IwOffsetSurface.
m_pSurfaces[0].SetOffsetDistance(0);m_pSurfaces[0].Evaluate2ndDerivatives(uv1, true, true, out P, out Pu, out Pv, out Puu, out Puv, out Pvv);
int lSurf2Offset1;
lSurf2Offset1 = rlNumParameters;
rlNumParameters = rlNumParameters + 2; if((lRailIndex == 1))
{ if((rpSurface1 != null))
{ ika1=(IwOffsetSurface)rpSurface1; if((ika1.BaseSurface == m_pSurfaces[1]
.BaseSurface))
{lSurf2Offset1 = rlSurf1Offset;
rlNumParameters = rlNumParameters - 2;}}}
if((lRailIndex == 0))
{ if((rpSurface2 != null))
{ ikb1=(IwOffsetSurface)rpSurface2; if((ikb1.BaseSurface == m_pSurfaces[1]
.BaseSurface))
{lSurf2Offset1 = rlSurf2Offset;
rlNumParameters = rlNumParameters - 2;}}}
IwVector2d uv21 = new IwVector2d(crX[lSurf2Offset1], crX[lSurf2Offset1+1]);
IwVector3d P1; IwVector3d P2u; IwVector3d P2v; IwVector3d P2uu; IwVector3d P2uv; IwVector3d P2vv;
m_pSurfaces[1].SetOffsetDistance(0);m_pSurfaces[1].Evaluate2ndDerivatives(uv21, true, true, out P1, out P2u, out P2v, out P2uu, out P2uv, out P2vv);
double lu;double lv;
lu = Pu.LengthSquared();
lv = Pv.LengthSquared();
double l2u;
l2u = P2u.LengthSquared();
double l2v;
// A squared partial length below 1e-24 means a length below 1e-12, where the cross-product normal
// degenerates, so the assertion fires.
l2v = P2v.LengthSquared(); if((lu<1e-24 || lv < 1e-24 || l2u<1e-24 || l2v < 1e-24))
{IwAssert.Fails();}
// The product of two vectors is used here as the cross product, so norm and norm2 are unnormalized
// base normals.
IwVector3d norm;IwVector3d norm2;norm = Pu * Pv;
norm2 = P2u * P2v;
IwVector3d norm_u;IwVector3d norm_v;IwVector3d norm2_u;IwVector3d norm2_v;norm_u = Pu.DerivativeOfCrossProduct(Pv,Puv,Puu);
norm_v = Pu.DerivativeOfCrossProduct(Pv,Puu,Pvv);
norm2_u = P2u.DerivativeOfCrossProduct(P2v,P2uv,P2uu);
norm2_v = P2u.DerivativeOfCrossProduct(P2v,P2uu,P2vv);
IwVector3d cosang;IwVector3d cosang_u;IwVector3d cosang_v;IwVector3d cosang2_u;IwVector3d cosang2_v;
// cosang is perpendicular to both normals, so its dot product with the chord is zero exactly when
// the chord lies in the plane of the two normals.
cosang = norm * norm2;
cosang_u = norm_u * norm2;
cosang_v = norm_v * norm2;
cosang2_u = norm * norm2_u;
cosang2_v = norm * norm2_v;
IwVector3d cos1; IwVector3d cos1_v;
cos1 = m_dOrientations[0] * norm.UnitizedDerivative(norm_u);
cos1_v = m_dOrientations[0] * norm.UnitizedDerivative(norm_v);
IwVector3d u = m_dOrientations[0] * norm;
u.Unitize();
// Re-evaluating with the offsets restored overwrites P, Pu and Pv with offset-surface values; the
// chord and its derivatives must use these, while the normals above stay those of the base
// surfaces.
m_pSurfaces[0].SetOffsetDistance( m_dFilletRadii[0] * m_dOrientations[0]);m_pSurfaces[0].Evaluate1stDerivatives(uv1, true, true, out P, out Pu, out Pv);
m_pSurfaces[1].SetOffsetDistance(m_dFilletRadii[1] * m_dOrientations[1]);m_pSurfaces[1].Evaluate1stDerivatives(uv21, true, true, out P1, out P2u, out P2v);
IwVector3d uvw = P - P1;
IwVector3d uvw_u = uvw.UnitizedDerivative(Pu);
IwVector3d uvw_v = uvw.UnitizedDerivative(Pv);
IwVector3d uvw2_u = uvw.UnitizedDerivative(-P2u);
IwVector3d uvw2_v = uvw.UnitizedDerivative(-P2v);
IwVector3d uvwz = uvw;
uvwz.Unitize();
double rdif = m_dFilletRadii[0] - m_dFilletRadii[1];
// Rows rlNumEquations through rlNumEquations+2 match the residual order below.
if((pOptJacobian != null))
{
int nume = rlNumEquations;
// Because the chord is P - P1, surface 2's columns carry the minus sign.
pOptJacobian[nume,lSurf1Offset] =  2 * uvw.Dot(Pu);
pOptJacobian[nume,lSurf1Offset+1] =  2 * uvw.Dot(Pv);
pOptJacobian[nume,lSurf2Offset1] = -2 * uvw.Dot(P2u);
pOptJacobian[nume,lSurf2Offset1+1] = -2 * uvw.Dot(P2v);
nume++;
// Product rule on cosang·chord: the derivative of the cross product dotted with the chord, plus
// cosang dotted with the derivative of the chord.
pOptJacobian[nume,lSurf1Offset] =  cosang_u.Dot(uvw) + cosang.Dot(Pu);
pOptJacobian[nume,lSurf1Offset+1] = cosang_v.Dot(uvw) + cosang.Dot(Pv);
pOptJacobian[nume,lSurf2Offset1] = cosang2_u.Dot(uvw) - cosang.Dot(P2u);
pOptJacobian[nume,lSurf2Offset1+1] = cosang2_v.Dot(uvw) - cosang.Dot(P2v);
nume++;
// Surface 2 moves only the chord, not u, so its entries have no normal-derivative term.
pOptJacobian[nume,lSurf1Offset] = cos1.Dot(uvwz) + u.Dot(uvw_u);
pOptJacobian[nume,lSurf1Offset+1] = cos1_v.Dot(uvwz) + u.Dot(uvw_v);
pOptJacobian[nume,lSurf2Offset1] = u.Dot(uvw2_u);
pOptJacobian[nume,lSurf2Offset1+1] = u.Dot(uvw2_v);}
int t=rlNumEquations;
// Example: radii 5 and 2 make rdif 3, so this residual vanishes when the chord length is 3.
rF[rlNumEquations++] = uvw.Dot(uvw) - rdif * rdif;
rF[rlNumEquations++] = cosang.Dot(uvw);
// Zero when the angle between u and the chord equals m_dTowerAngle.
rF[rlNumEquations++] = u.Dot(uvwz) - System.Math.Cos(m_dTowerAngle);
// The tolerance grows with coordinate size; if P's largest dimension is 100, tol is 101 times
// ConversionTol.
double tol = ConversionTol * (1 + P.MaxDimension);
if((System.Math.Abs(rF[t]) < tol))
{ if((System.Math.Abs(rF[t+1])< tol))
{ if((System.Math.Abs(rF[t+2])<tol))
{rbFoundAnswer = true;}}}
}
public override void LoadInitialValues(int rlNumVariables, int lRailIndex, IwSurface crSurface1, int lSurface1Index, ref IwSurface rpSurface2, ref int rlSurface2Index, IwExtentNd rIntervals, IwTArray<bool> rPeriodicities, IwTArray<double> rGuessT)
{
// When a second surface was already supplied, nothing is seeded or appended.
if((rpSurface2 != null))
{ return;}
// Rail 0 pairs with surface 1, and rail 1 pairs with surface 0.
int sindex = 1 - lRailIndex;
rpSurface2 = m_pSurfaces[sindex];
IwVector2d guess1 = new IwVector2d(rGuessT[lSurface1Index], rGuessT[lSurface1Index+1]);
IwVector2d guess2;
guess2 = default(IwVector2d);
IwVector3d EdgePoint =new IwVector3d();
crSurface1.EvaluatePoint(guess1, out EdgePoint);
IwSurface rs =((IwOffsetSurface) crSurface1).BaseSurface;
IwSurface os = ((IwOffsetSurface) rpSurface2).BaseSurface;
IwExtent2d ext1 = crSurface1.NaturalUVDomain;
IwExtent2d ext2 = rpSurface2.NaturalUVDomain;
IwSolutionArray solarry = new IwSolutionArray(16);
IwCurve icurve = null;
double dstart = 0;
if((m_pEdgeuses[sindex] != null && m_pEdgeuses[sindex].UVTrimCurve != null))
{
icurve = m_pEdgeuses[sindex].Edge.Curve;
IwExtent1d iext1 = m_pEdgeuses[sindex].Edge.Interval;
 // Finds the nearest point on the other edge's 3D curve; anything other than exactly one solution
 // fires the assertion.
 icurve.GlobalPointSolve(iext1, IwSolverOperationType.Minimize, EdgePoint, m_dApproximationTol, null,null ,  IwSolutionRequestedType.Single, solarry);
if((solarry.Size != 1))
{IwAssert.Fails();}
IwSolution solution = solarry[0];
dstart = solution.m_vStart[0];
// On a closed curve, the parameter is replaced by a DropPoint result along the inward vector when
// that succeeds.
if(icurve.IsClosed(iext1))
{
IwVector3d CPoint; IwVector3d CInwardVect;
CPoint = default(IwVector3d);
icurve.EvaluatePoint(dstart, out CPoint);
CInwardVect = default(IwVector3d);
crSurface1.ComputeInwardVector(guess1, out CInwardVect);
bool bsuccess;
double GridFuncValue;
 double test;
icurve.DropPoint(iext1, CPoint, CInwardVect, m_dApproximationTol, null, out bsuccess, out test, out GridFuncValue);
 if((bsuccess))
{dstart=test;}}
IwCurve cu = m_pEdgeuses[sindex].UVTrimCurve;
IwVector3d point3d;
point3d = default(IwVector3d);
// The trim curve is evaluated at the 3D curve's parameter, and its x and y are taken as the UV
// guess.
cu.EvaluatePoint(dstart, out point3d);
guess2.x = point3d.x;
guess2.y = point3d.y;
IwSolution pSolution;
pSolution = default(IwSolution);
bool success;
rpSurface2.LocalPointSolve(ext2, IwSolverOperationType.Minimize, EdgePoint, guess2,out success, ref pSolution);
 // The local solve is kept only below the sum of the absolute radii; with radii 5 and -2 that
 // limit is 7, otherwise the trim-curve UV stays.
 if((success && pSolution.m_vStart.m_dSolutionValue <
(System.Math.Abs(m_dFilletRadii[0]) + System.Math.Abs(m_dFilletRadii[1]))))
{
guess2.x = pSolution.m_vStart[0];
guess2.y = pSolution.m_vStart[1];}}
else
{
// Without a trim curve, the guess comes from projecting onto the whole base surface.
os.GlobalPointSolve(os.NaturalUVDomain,IwSolverOperationType.Minimize,
EdgePoint,1e-24, null,
IwSolutionRequestedType.Single, solarry);
 if((solarry.Size != 1))
{IwAssert.Fails();}
IwSolution iSL; IwSolution iSL3;
iSL=solarry[0];
guess2.x = iSL.m_vStart[0];
iSL3=solarry[0];
guess2.y = iSL3.m_vStart[1];}
IwVector3d s_norm;IwVector3d critn;s_norm = default(IwVector3d);critn = default(IwVector3d);
rs.EvaluateNormal(guess1, true, true, out s_norm);
os.EvaluateNormal(guess2, true, true, out critn);
s_norm.Unitize();
critn.Unitize();
IwVector3d Cpoint;IwVector3d Ctangent;Cpoint = default(IwVector3d);Ctangent = default(IwVector3d);
 // The plane for GuessPointOnPlaneSolve passes through Cpoint; Ctangent is the curve tangent, or
 // else the cross product of the two unit normals.
 if((icurve != null))
{
IwVector3d[] derivs = new IwVector3d[2];
icurve.Evaluate(dstart, 1, true, derivs);
Cpoint = derivs[0];
Ctangent = derivs[1];}
else
{
Cpoint = EdgePoint;
Ctangent = s_norm * critn;}
IwVector2d EPts1;IwVector2d EPts2;EPts1 = default(IwVector2d);EPts2 = default(IwVector2d);
EPts1.x = rIntervals[lSurface1Index].Min;
EPts1.y = rIntervals[lSurface1Index+1].Min;
EPts2.x = rIntervals[lSurface1Index].Max;
EPts2.y = rIntervals[lSurface1Index+1].Max;
ext1.SetMinMax(EPts1,EPts2);
// Example: ext2 of [0,1]x[0,2] with factor 0.1 gives a diagonal of (0.1,0.2), and ext2 grows to
// [-0.1,1.1]x[-0.2,2.2].
IwVector2d diag = ext2.DiagonalVector;
diag = m_dSurfaceExtensionFactor * diag;
EPts1.x = ext2.Min.x - diag.x;
EPts1.y = ext2.Min.y - diag.y;
EPts2.x = ext2.Max.x + diag.x;
EPts2.y = ext2.Max.y + diag.y;
ext2.SetMinMax(EPts1,EPts2);
double wdiff =m_dFilletRadii[0]-m_dFilletRadii[1];
bool bsol = false;
double fctr = 1.2;
IwTsectPnt cresults = new IwTsectPnt();
// The surface passed first to GuessPointOnPlaneSolve owns row 0 of cresults.
if(lRailIndex == 0)
{GuessPointOnPlaneSolve(Cpoint,Ctangent,ext1,ext2,guess1,
guess2,bsol,cresults);
 if((!bsol))
{IwAssert.Fails();}
guess1.x = cresults.m_vUVCurvePV[0, 0].x;
guess1.y = cresults.m_vUVCurvePV[0, 0].y;
guess2.x = cresults.m_vUVCurvePV[1, 0].x;
guess2.y = cresults.m_vUVCurvePV[1, 0].y;
// The guesses are shifted along the normals by the radius difference, split by sin and cos of m_dTowerAngle,
// to sit near the tower configuration.
IwVector3d direc = m_dOrientations[1] * fctr * wdiff * System.Math.Sin(m_dTowerAngle) * critn;
IwVector2d wdiff2d;
IwStatus status1 = rs.DropVector(guess1, true, true,
direc, out wdiff2d);
// Example: wdiff 3, angle π/2 and m_dOrientations[1] of 1 push guess1 by the UV image of 3.6 along
// critn, while guess2 moves zero because cos is 0.
guess1 += wdiff2d;
direc = -m_dOrientations[0] * wdiff * System.Math.Cos(m_dTowerAngle) * s_norm;
IwVector2d fctr2d;
IwStatus status2 = os.DropVector(guess2, true, true,
direc, out fctr2d);
guess2 += fctr2d;}
else
{
// This branch mirrors rail 0 with the surfaces swapped, so row 1 is guess1, and s_norm and critn
// trade roles.
GuessPointOnPlaneSolve(Cpoint,Ctangent,ext2,ext1,guess2,
guess1,bsol,cresults);
 if((!bsol))
{IwAssert.Fails();}
guess1.x = cresults.m_vUVCurvePV[1, 0].x;
guess1.y = cresults.m_vUVCurvePV[1, 0].y;
guess2.x = cresults.m_vUVCurvePV[0, 0].x;
guess2.y = cresults.m_vUVCurvePV[0, 0].y;
IwVector3d direc = m_dOrientations[1] * fctr * wdiff * System.Math.Sin(m_dTowerAngle) * s_norm;
IwVector2d wdiff2d;
IwStatus status1 = os.DropVector(guess2, true, true,
direc, out wdiff2d);
guess2 += wdiff2d;
direc = -m_dOrientations[0] * wdiff * System.Math.Cos(m_dTowerAngle) * critn;
IwVector2d fctr2d;
IwStatus status2 = rs.DropVector(guess1, true, true,
direc, out fctr2d);
guess1 += fctr2d;}
// Surface 2's bounds go at the current end of rGuessT, using the extended ext2, and are marked
// non-periodic.
rIntervals[rGuessT.Size] = new IwExtent1d(ext2.Min.x,ext2.Max.x);
rIntervals[rGuessT.Size + 1] = new IwExtent1d(ext2.Min.y,ext2.Max.y);
rPeriodicities.Add(false);
rPeriodicities.Add(false);
// The index is taken before the two Adds so that it points at guess2's first coordinate.
rlSurface2Index = rGuessT.Size;
rGuessT[lSurface1Index] = guess1.x;
rGuessT[lSurface1Index + 1] = guess1.y;
rGuessT.Add(guess2.x);
rGuessT.Add(guess2.y);}
}}

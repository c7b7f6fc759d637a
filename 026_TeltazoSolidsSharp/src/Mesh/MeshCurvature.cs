/*
 * Estimates principal curvatures and their directions at every mesh vertex. It fits an algebraic
 * sphere, plane or undetermined quadric to the points and normals of nearby vertices using moving
 * least squares. Per-vertex radii are computed first; a breadth-first search then collects each
 * vertex's weighted neighborhood into NeighborhoodData. Fit turns the weighted sums into field
 * coefficients and caches the sums in FitResult. mlsGradient reads those sums and caches its own
 * derivative terms, which mlsHessian then reads. For this reason Fit, gradient and Hessian must
 * run in that order on the same FitResult and neighborhood, and each parallel worker keeps its own
 * copies.
 */
using Teltazo.SolidsSharp.Core;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Teltazo.SolidsSharp.Mesh;

public class MeshCurvature
{
    /// <summary>
    /// Mean length over all mesh edges, set by the constructor. Multiplied by ProjectionAccuracy it
    /// gives the convergence distance in Project; for example, 0.5 × 0.0001 = 5e-5, or 2.5e-9 when
    /// squared.
    /// </summary>
    public double AverageEdgeLength {get;set;}

    /// <summary>
    /// Per-vertex radius filled by ComputeVertexRadii. The neighborhood search and
    /// requestSecondDerivatives index it, so it must be filled before either runs.
    /// </summary>
    public IwTArray<double> VertexRadii {get;set;}

    public IwMesh Mesh {get;set;}

    /// <summary>
    /// Upper bound on fit-and-project passes in Project; reaching it reports TOO_MANY_ITERATIONS.
    /// </summary>
    public int MaxProjections {get;set;} = 15;
    public double ProjectionAccuracy {get;set;} = 0.0001;
    /// <summary>
    /// Scales the quadratic coefficient uQuad in Fit and in its derivatives. At zero, uQuad becomes
    /// exactly 0 and Fit always reports a plane.
    /// </summary>
    public double SphericalParameter {get;set;} = 1;
    /// <summary>
    /// In Project, chooses whether the returned normal comes from mlsGradient (true) or from the
    /// fitted field's own normal (false).
    /// </summary>
    public bool GradientDerivativeAccurate {get;set;} = true;
    /// <summary>
    /// Neighbor count passed to ComputeVertexRadii when ComputeCurvatures runs.
    /// </summary>
    public int NumSurroundingVertices {get;set;} = 20;
    /// <summary>
    /// When true, the neighborhood search also stores weight derivatives and weight gradients.
    /// mlsGradient and mlsHessian index those arrays in step with NeighborVertices.
    /// </summary>
    public bool ComputeDerivatives {get;set;} = true;

    /// <summary>
    /// Multiplies each vertex radius, both for the neighborhood cutoff and for the support of the
    /// weight function.
    /// </summary>
    public double FilterRadiusScale {get;set;} = 2;

    public MeshCurvature(IwMesh mesh)
    {
        Mesh = mesh;
        // Edge topology must exist before MeshEdges is read.
        Mesh.CreateEdgeTopology();
        var edges = Mesh.MeshEdges;
        double totalLength = 0;
        foreach (var e in edges)
        {
            e.GetStartEnd(Mesh, out var s, out var end);
            double length = s.DistanceBetween(end);
            totalLength += length;
        }

        // With no edges this is 0/0, which gives NaN, and every later projection tolerance derived
        // from it is NaN too.
        AverageEdgeLength = totalLength/edges.Size;
    }

    public void ComputeCurvatures(out IwTArray<double> minCurvature, out IwTArray<double> maxCurvature, out IwTArray<IwVector3d> minCurvatureDir, out IwTArray<IwVector3d> maxCurvatureDir)
    {
        // Each worker writes only the indices in its own range, so these shared arrays are filled
        // without locking.
        IwTArray<double> minCurvatureTmp = new IwTArray<double>(Mesh.VertexPoints.Size, Mesh.VertexPoints.Size);
        IwTArray<double> maxCurvatureTmp = new IwTArray<double>(Mesh.VertexPoints.Size, Mesh.VertexPoints.Size);

        IwTArray<IwVector3d> minCurvatureDirTmp = new IwTArray<IwVector3d>(Mesh.VertexPoints.Size, Mesh.VertexPoints.Size);
        IwTArray<IwVector3d> maxCurvatureDirTmp = new IwTArray<IwVector3d>(Mesh.VertexPoints.Size, Mesh.VertexPoints.Size);

        // Radii must exist before any neighborhood is gathered.
        ComputeVertexRadii(NumSurroundingVertices);

        int numVertices = Mesh.VertexPoints.Size;
        int processorCount = Environment.ProcessorCount;

        // Create range partitioner with appropriate chunk size
        var rangePartitioner = Partitioner.Create(0, numVertices, Math.Max(1, numVertices/ processorCount));

        // The chunk size is vertices divided by processors, floored at 1; for example, 1000
        // vertices on 8 processors gives ranges of 125. Parallel.ForEach returns only after every
        // range is done.
        Parallel.ForEach(rangePartitioner, range =>
        {
            // Scratch objects are created per range and reused for each vertex in it, so no two
            // threads share a FitResult or neighborhood.
            NeighborhoodData data = new NeighborhoodData();
            FitResult fr = new FitResult();
            IwMatrix hess = new IwMatrix(3, 3);

            for (int iVertex = range.Item1, VCount = range.Item2; iVertex < VCount; iVertex++)
            {
                // Results are zeroed first, so a vertex skipped by any failed step below reports
                // zero curvature and zero directions.
                minCurvatureTmp[iVertex] = 0;
                maxCurvatureTmp[iVertex] = 0;
                minCurvatureDirTmp[iVertex] = IwVector3d.Zero;
                maxCurvatureDirTmp[iVertex] = IwVector3d.Zero;

                // The neighborhood includes the vertex itself. If fewer than 4 vertices are found,
                // the search radius is widened to 2, 4 and then 10 times the base. With 3 or
                // fewer, Fit falls back to the plane of the first vertex's normal.
                GetNeighborhoodUsingVertexRadiiAndScale(iVertex, data, 1.0);

                if (data.NeighborVertices.Size < 4)
                {
                    GetNeighborhoodUsingVertexRadiiAndScale(iVertex, data, 2.0);
                }
                if (data.NeighborVertices.Size < 4)
                {
                    GetNeighborhoodUsingVertexRadiiAndScale(iVertex, data, 4.0);
                }

                if (data.NeighborVertices.Size < 4)
                {
                    GetNeighborhoodUsingVertexRadiiAndScale(iVertex, data, 10.0);
                }

                // Gradient and Hessian are evaluated at the original vertex position. Project
                // leaves fr fitted and cached for exactly this point, so the cache checks in
                // gradient and hessian pass without refitting.
                var projPoint = Mesh.VertexPoints[iVertex];
                IwVector3d? normal = Mesh.NormalVectors[iVertex];
                // The normal is non-null, so Project also replaces it; only the fit left in fr and
                // the error mask are used afterwards.
                Project(iVertex, data, ref normal, fr, out ProjectionErrors errorMask);

                if (errorMask != 0)
                {
                    IwAssert.Fails();
                    continue;
                }

                // A gradient shorter than 1e-8 gives no usable surface normal, so the vertex is
                // skipped.
                IwVector3d grad = gradient(projPoint, data, fr, out bool derr);

                if (derr ||( grad.Length() < 1e-8))
                {
                    IwAssert.Fails();
                    continue;
                }

                hessian(projPoint, data, fr, hess, out int errorHessian);

                if (errorHessian != 0)
                {
                    IwAssert.Fails();
                    continue;
                }

                // K1 and K2 with their directions are stored as the minimum and maximum outputs,
                // in that order.
                WeingartenMap weingarten = new WeingartenMap(grad, hess);

                minCurvatureDirTmp[iVertex] = weingarten.K1Dir();
                maxCurvatureDirTmp[iVertex] = weingarten.K2Dir();

                minCurvatureTmp[iVertex] = weingarten.K1();
                maxCurvatureTmp[iVertex] = weingarten.K2();
            }

        });

        minCurvature = minCurvatureTmp;
        maxCurvature = maxCurvatureTmp;
        minCurvatureDir = minCurvatureDirTmp;
        maxCurvatureDir = maxCurvatureDirTmp;
    }

    /// <summary>
    /// Refits only when the cache is unset or the position differs exactly; gradient and hessian
    /// use a 1e-12 distance tolerance instead. Fit fails only on an empty neighborhood, which is
    /// reported here as TOO_MANY_ITERATIONS.
    /// </summary>
    public double ApproximateMeanCurvature(IwVector3d position, NeighborhoodData neighborhoodData, FitResult fitResult, out ProjectionErrors errorMask)
    {
        if (!(fitResult.mCachedQueryPointIsOk && fitResult.mCachedQueryPoint == position))
        {
            // recompute if the point has changed
            if (!Fit(position, neighborhoodData, ref fitResult))
            {
                errorMask = ProjectionErrors.TOO_MANY_ITERATIONS;
                return 0;
            }
        }

        if (fitResult.mStatus == FitStatus.ASS_SPHERE)
        {
            // The sign follows uQuad. For example, uQuad = 0.5 and mRadius = 2 give +0.5, and a
            // negative uQuad with the same radius gives −0.5.
            double signedCurvature = ((fitResult.uQuad > 0) ? 1 : (-1)) / fitResult.mRadius;
            errorMask = ProjectionErrors.OK;
            return signedCurvature;
        }
        else
        {
            // plane or undetermined - both principal curvatures are zero
            errorMask = ProjectionErrors.OK;
            return 0.0;
        }
    }

    /// <summary>
    /// Repeats fit and projection until the projected point moves no more than AverageEdgeLength ×
    /// ProjectionAccuracy between passes, or until MaxProjections passes have run. Each pass fits
    /// at the original vertex position, which also sets fr's cached query point.
    /// </summary>
    public IwVector3d Project(int vertex, NeighborhoodData data, ref IwVector3d? optNormal, FitResult fr, out ProjectionErrors errorMask)
    {
        fr.ReSet();

        errorMask = ProjectionErrors.OK;

        var origInput = Mesh.VertexPoints[vertex];
        IwVector3d y = origInput;
        IwVector3d normal, lastProjectedPoint;
        double diff = 0;
        // Squared so it can be compared directly with DistanceBetweenSquared below.
        double squaredDifference = AverageEdgeLength * ProjectionAccuracy;
        squaredDifference *= squaredDifference;
        int projections = 0;

        do
        {
            // fit neighborhood manifold
            if (!Fit(origInput, data, ref fr))
            {
                errorMask = ProjectionErrors.TOO_MANY_ITERATIONS;
                // On failure the point from the last completed pass is returned, or the
                // unprojected vertex if none completed.
                return y;
            }

            // get first point of new candidate q_1
            lastProjectedPoint = y;

            // project according to manifold type
            if (fr.mStatus == FitStatus.ASS_SPHERE)
            {
                // Sphere case: y is the point on the sphere closest to the vertex along the ray
                // from the center. The normal is then the field gradient uLinear + 2·uQuad·y
                // evaluated at y.
                normal = origInput - fr.mCenter;
                normal.Unitize();
                y = fr.mCenter + normal * fr.mRadius;
                normal = fr.uLinear + y * (2.0 * fr.uQuad);
                normal.Unitize();
            }
            else if (fr.mStatus == FitStatus.ASS_PLANE)
            {
                // Plane case: y = x − n(n·x + c), which is the orthogonal projection onto the
                // plane when uLinear has unit length.
                normal = fr.uLinear;
                y = origInput - fr.uLinear * (origInput.Dot(fr.uLinear) + fr.uConstant);
            }
            else
            {
                /* Local mlsProjection approximation for undetermined manifolds.
                   The gradient of the point set's distance function at the query point approximates the transition of the normal vector.
                   The result of the first descent is passed as initial guess for a Newton method.
                */
                // signed distance from x
                IwVector3d zero /* (0,0,0) */, newtonPoint1;
                double h;
                // The field is uConstant + uLinear·x + uQuad·|x|². The first step moves along the
                // unit gradient by −f(x)·min(1/|∇f|, 1). For example, f = 0.2 and |∇f| = 0.5 give
                // min(2, 1) = 1, so the step is −0.2.
                normal = fr.uLinear + origInput * (2.0 * fr.uQuad);
                h = 1.0 / normal.Length();
                normal *= h;
                h = (-(fr.uConstant + fr.uLinear.Dot(origInput) + fr.uQuad * origInput.LengthSquared())) *
                             Math.Min(h, 1.0);
                // descent of distance function
                newtonPoint1 = origInput + normal * h;
                zero = IwVector3d.Zero;
                // ensure the newton point reaches the function's root
                for (int newtonStep = 0; newtonStep < 2; newtonStep++)
                {
                    // The gradient at the Newton point only rescales the step length; the step
                    // direction stays the initial unit normal.
                    zero = fr.uLinear + newtonPoint1 * 2.0 * fr.uQuad;
                    h = 1.0 / zero.Length();
                    h = (-(fr.uConstant + fr.uLinear.Dot(newtonPoint1) + fr.uQuad * newtonPoint1.LengthSquared())) *
                                Math.Min(h, 1.0);
                    newtonPoint1 += normal * h;
                }
                // projection of original point
                y = newtonPoint1;
                normal = fr.uLinear + y * 2.0 * fr.uQuad;
                normal.Unitize();
            }

            // Squared distance between consecutive projections, compared with the squared
            // tolerance.
            diff = lastProjectedPoint.DistanceBetweenSquared(y);

            // The negated test also stops the loop when diff is NaN.
            if (!(diff > squaredDifference)) break;
        }
        while (++projections < MaxProjections);

        if (optNormal != null)
        {
            if (GradientDerivativeAccurate)
            {
                IwVector3d actualNormal;
                // Evaluated at the projected point y, but using sums and weight gradients gathered
                // for the original vertex position.
                mlsGradient(y, data, fr, out actualNormal);
                actualNormal.Unitize();
                optNormal = actualNormal;
            }
            else
            {
                optNormal = normal;
            }
        }

        // Only a loop that never broke leaves projections equal to MaxProjections, because break
        // skips the increment.
        if (projections >= MaxProjections)
        {
            errorMask = ProjectionErrors.TOO_MANY_ITERATIONS;
        }
        return y;
    }

    /// <summary>
    /// Refits only if fr has no cached point or the cached one lies more than 1e-12 from x. If the
    /// refit fails, it returns zero and sets the flag.
    /// </summary>
    public IwVector3d gradient(IwVector3d x, NeighborhoodData data, FitResult fr, out bool errorFromGradient)
    {
        errorFromGradient = false;
        if (!fr.mCachedQueryPointIsOk || (fr.mCachedQueryPoint.DistanceBetween(x) > 1e-12))
        {
            if (!Fit(x, data, ref fr))
            {
                errorFromGradient = true;
                return IwVector3d.Zero;
            }
        }
        IwVector3d grad;
        mlsGradient(x, data, fr, out grad);
        return grad;
    }

    public void hessian(IwVector3d x, NeighborhoodData data, FitResult fr, IwMatrix hessianMatrix, out int errorMask)
    {
        errorMask = 0;
        // If the refit fails, errorMask becomes 1 but the Hessian is still computed from whatever
        // fr holds, so callers must check errorMask.
        if (!fr.mCachedQueryPointIsOk || (fr.mCachedQueryPoint.DistanceBetween(x) > 1e-12))
        {
            // recompute cache data  if the point has changed
            if (!Fit(x, data, ref fr))
            {
                errorMask = 1;
            }
        }

        mlsHessian(x, data, fr, hessianMatrix);
    }

    /// <summary>
    /// Fills second weight derivatives for the current neighbors, growing the cache with 10 spare
    /// slots. With R·scale = 2, radius is 0.25²; at squared distance 1, aux = 0.75, so the value is
    /// 4·0.0625·12·0.5625 = 1.6875.
    /// </summary>
    void requestSecondDerivatives(NeighborhoodData data, FitResult fr)
    {
        int size = data.NeighborVertices.Size;
        if (size > data.CachedWeightSecondDerivatives.Size)
        {
            data.CachedWeightSecondDerivatives.SetSize(size + 10);
        }
        for (int i = 0; i < size; ++i)
        {
            int vertexIdx = data.NeighborVertices[i];
            double radius = 1.0 / (VertexRadii[vertexIdx] * FilterRadiusScale);
            radius *= radius;
            double aux = radius * data.NeighborDistancesSquared[i];
            aux = 1.0 - aux;
            // Clamping keeps vertices beyond the support radius at zero instead of a spurious
            // positive value from aux².
            if (aux < 0.0) aux = 0.0;
            data.CachedWeightSecondDerivatives[i] = 4.0 * radius * radius * (12.0 * aux * aux);
        }
    }

    /// <summary>
    /// Differentiates each gradient component j with respect to coordinate i by applying the
    /// product and quotient rules again. It first calls requestSecondDerivatives and mlsGradient,
    /// because it reads the per-axis caches that mlsGradient writes into fr. Fit's cached sums must
    /// also be current. It always returns true.
    /// </summary>
    private bool mlsHessian(IwVector3d x, NeighborhoodData data, FitResult fr, IwMatrix hessian)
    {
        requestSecondDerivatives(data, fr);
        IwVector3d gradient;
        // funzt nur auf neighbor vertices...
        mlsGradient(x, data, fr, out gradient);

        // get needed values
        int n = data.NeighborVertices.Size;

        IwVector3d temp1 = fr.mCachedSumP;
        IwVector3d temp2 = fr.mCachedSumN;
        double temp3 = fr.mCachedSumDotPN;
        double temp4 = fr.mCachedSumDotPP;
        double temp5 = fr.mCachedSumW;

        // a is ΣwN·P − (ΣwP·ΣwN)/Σw and b is ΣwP·P − |ΣwP|²/Σw; in Fit, uQuad =
        // 0.5·SphericalParameter·a/b.
        double factor = 1.0 / temp5;
        double a = temp3 - factor * temp1.Dot(temp2);
        double b = temp4 - factor * temp1.Dot(temp1);

        for (int i = 0; i < 3; i++)
        {
            IwVector3d tmp1 = fr.mCachedGradSumP[i];
            IwVector3d tmp2 = fr.mCachedGradSumN[i];
            double tmp3 = fr.mCachedGradSumDotPP[i];
            double tmp4 = fr.mCachedGradSumW[i];
            double tmp5 = fr.mCachedGradUConstant[i];
            IwVector3d tmp6 = fr.mCachedGradULinear[i];
            double tmp7 = fr.mCachedGradUQuad[i];
            double tmp8 = fr.mCachedGradNume[i];
            double tmp9 = fr.mCachedGradDeno[i];
            for (int j = 0; j < 3; j++)
            {
                IwVector3d sp = IwVector3d.Zero;
                IwVector3d sn = IwVector3d.Zero;
                double sdotpp = 0.0;
                double sdotpn = 0.0;
                double sw = 0.0;
                for (int k = 0; k < n; k++)
                {
                    int idx = data.NeighborVertices[k];
                    IwVector3d pointsk = Mesh.VertexPoints[idx];
                    IwVector3d normalsk = Mesh.NormalVectors[idx];
                    // Second derivative of the weight: the (x_i − p_i)(x_j − p_j) term plus the
                    // first derivative on the diagonal only.
                    double weightk = (x[i] - pointsk[i]) * (x[j] - pointsk[j]) * data.CachedWeightSecondDerivatives[k];
                    if (j == i)
                        weightk += data.CachedWeightDerivatives[k];
                    sw += weightk;
                    sp += pointsk * weightk;
                    sn += normalsk * weightk;
                    sdotpn += weightk * normalsk.Dot(pointsk);
                    sdotpp += weightk * pointsk.Dot(pointsk);
                }

                // nabla and delta are the mixed second derivatives of a and b; tmp10 below
                // combines them by the quotient rule into the second derivative of uQuad.
                double nabla = sdotpn - factor * factor * factor * factor * (
                    -2.0 * temp5 * fr.mCachedGradSumW[j]
                    * (temp5 * (tmp1.Dot(temp2) + temp1.Dot(tmp2)) - tmp4 * temp1.Dot(temp2))
                    + temp5 * temp5 * (
                        fr.mCachedGradSumW[j] * (tmp1.Dot(temp2) + temp1.Dot(tmp2))
                        + temp5 * (sp.Dot(temp2) + temp1.Dot(sn) + fr.mCachedGradSumP[j].Dot(tmp2) + tmp1.Dot(fr.mCachedGradSumN[j]))
                        - sw * temp1.Dot(temp2) - tmp4 * (fr.mCachedGradSumP[j].Dot(temp2) + temp1.Dot(fr.mCachedGradSumN[j]))
                    )
                );

                double delta = sdotpp - factor * factor * factor * factor * (
                    -2.0 * temp5 * fr.mCachedGradSumW[j] * (2.0 * temp5 * tmp1.Dot(temp1) - tmp4 * temp1.Dot(temp1))
                    + temp5 * temp5 * (
                        2.0 * fr.mCachedGradSumW[j] * tmp1.Dot(temp1)
                        + 2.0 * temp5 * (fr.mCachedGradSumP[j].Dot(tmp1) + sp.Dot(temp1))
                        - sw * temp1.Dot(temp1) - tmp4 * (2.0 * fr.mCachedGradSumP[j].Dot(temp1))
                    )
                );
                double bb = b * b;

                double tmp10 = SphericalParameter * 0.5 * (
                    bb * (nabla * b + fr.mCachedGradDeno[j] * tmp8 - delta * a - tmp9 * fr.mCachedGradNume[j]) - 2.0 * b * fr.mCachedGradDeno[j] * (b * tmp8 - tmp9 * a)
                ) / (bb * bb);

                // tmp11 and ngUConst are the second derivatives of uLinear and uConstant,
                // following the same formulas as the first derivatives in mlsGradient.
                IwVector3d tmp11 = (
                    -tmp6 * fr.mCachedGradSumW[j] + (sn - (tmp1 * fr.mCachedGradUQuad[j] + sp * fr.uQuad + temp1 * tmp10 + fr.mCachedGradSumP[j] * tmp7) * 2.0) - fr.uLinear * sw
                    - fr.mCachedGradULinear[j] * tmp4) * factor;

                double ngUConst = (
                    -tmp5 * fr.mCachedGradSumW[j] -
                    (tmp6.Dot(fr.mCachedGradSumP[j]) + tmp11.Dot(temp1) + tmp10 * temp4 + tmp7 * fr.mCachedGradSumDotPP[j] + fr.uLinear.Dot(sp) + fr.mCachedGradULinear[j].Dot(tmp1) + tmp3 * fr.mCachedGradUQuad[j] + sdotpp * fr.uQuad + sw * fr.uConstant + tmp4 * fr.mCachedGradUConstant[j])
                    ) * factor;

                hessian[j, i] = tmp6[j] + 2.0 * tmp7 * x[j] + ngUConst + tmp11.Dot(x) + tmp10 * x.Dot(x) + fr.mCachedGradULinear[j][i] + ((j == i) ? (2.0 * fr.uQuad) : 0.0) +
                    2.0 * x[i] * fr.mCachedGradUQuad[j];
            }
        }
        return true;
    }

    /// <summary>
    /// For each axis i, builds weighted sums using weight gradient component i. It then applies the
    /// quotient rule to uQuad = 0.5·φ·a/b, uLinear = (ΣwN − 2·uQuad·ΣwP)/Σw and uConstant =
    /// −(uLinear·ΣwP + uQuad·ΣwPP)/Σw. It always returns true.
    /// </summary>
    public bool mlsGradient(IwVector3d x, NeighborhoodData data, FitResult fr, out IwVector3d grad)
    {
        IwVector3d result = IwVector3d.Zero;
        // get needed values
        int n = data.NeighborVertices.Size;

        IwVector3d temp1 = fr.mCachedSumP;
        IwVector3d temp2 = fr.mCachedSumN;
        double temp3 = fr.mCachedSumDotPN;
        double temp4 = fr.mCachedSumDotPP;
        double temp5 = fr.mCachedSumW;

        double factor = 1.0 / temp5;
        double a = temp3 - factor * temp1.Dot(temp2);
        double b = temp4 - factor * temp1.Dot(temp1);

        for (int i = 0; i < 3; i++)
        {
            IwVector3d sp = IwVector3d.Zero;
            IwVector3d sn = IwVector3d.Zero;
            double sdotpp = 0.0;
            double sdotpn = 0.0;
            double sw = 0.0;

            for (int j = 0; j < n; j++)
            {
                int idx = data.NeighborVertices[j];
                var pointj = Mesh.VertexPoints[idx];
                var normalj = Mesh.NormalVectors[idx];
                double weightj = data.CachedWeightGradients[j][i];
                sw += weightj;
                sp += pointj * weightj;
                sn += normalj * weightj;
                sdotpn += weightj * normalj.Dot(pointj);
                sdotpp += weightj * pointj.LengthSquared();
            }

            fr.mCachedGradSumP[i] = sp;
            fr.mCachedGradSumN[i] = sn;
            fr.mCachedGradSumDotPN[i] = sdotpn;
            fr.mCachedGradSumDotPP[i] = sdotpp;
            fr.mCachedGradSumW[i] = sw;

            double nabla = sdotpn - factor * factor * (temp5 * (sp.Dot(temp2) + temp1.Dot(sn)) - sw * temp1.Dot(temp2));
            double delta = sdotpp - factor * factor * (2.0 * temp5 * sp.Dot(temp1) - sw * temp1.Dot(temp1));

            // tmp is ∂uQuad/∂x_i, from (b·∂a − a·∂b)/b².
            double tmp = SphericalParameter * 0.5 * (b * nabla - delta * a) / (b * b);
            IwVector3d tmp2 = (sn - (sp * fr.uQuad + temp1 * tmp) * 2.0 - fr.uLinear * sw) * factor;
            double tmp3 = -factor * (tmp2.Dot(temp1) + tmp * temp4 + fr.uLinear.Dot(sp) + fr.uQuad * sdotpp + sw * fr.uConstant);

            // Component i of the gradient of uConstant + uLinear·x + uQuad·|x|² when all three
            // coefficients vary with x: the coefficient derivatives come first, followed by the
            // direct terms uLinear_i + 2·x_i·uQuad.
            result[i] = tmp3 + tmp2.Dot(x) + tmp * x.LengthSquared() + fr.uLinear[i] + 2.0 * x[i] * fr.uQuad;
            // Cached per axis for mlsHessian, which reads these instead of recomputing them.
            fr.mCachedGradDeno[i] = delta;
            fr.mCachedGradNume[i] = nabla;
            fr.mCachedGradUConstant[i] = tmp3;
            fr.mCachedGradULinear[i] = tmp2;
            fr.mCachedGradUQuad[i] = tmp;
        }
        grad = result;
        return true;
    }

    public bool Fit(IwVector3d queryPnt, NeighborhoodData data, ref FitResult result)
    {
        int actualSize = data.NeighborVertices.Size;

        // Fit fails only here, when the neighborhood is empty.
        if (actualSize == 0)
        {
            result.mCachedQueryPointIsOk = false;
            return false;
        }

        if (actualSize <= 3)
        {
            // With 3 or fewer neighbors, the plane passes through the first neighbor, which is the
            // query vertex itself, with its mesh normal. The cached sums and query point are left
            // untouched.
            int index = data.NeighborVertices.FirstElement;
            var pnt = Mesh.VertexPoints[index];
            result.uLinear = Mesh.NormalVectors[index];
            result.uConstant = -pnt.Dot(result.uLinear);
            result.uQuad = 0.0;
            result.mStatus = FitStatus.ASS_PLANE;
            return true;
        }

        // linear fitting
        IwVector3d sumP = IwVector3d.Zero;
        IwVector3d sumN = IwVector3d.Zero;
        double sumW = 0.0, sumDotPN = 0.0, sumDotPP = 0.0;

        // Weighted sums of positions, normals, normal·position and position·position; they are
        // cached below for the derivative code.
        for (int i = 0; i < actualSize; ++i)
        {
            int idx = data.NeighborVertices[i];
            var point = Mesh.VertexPoints[idx];
            var normal = Mesh.NormalVectors[idx];
            double weight = data.CachedWeights[i];

            sumP += point * weight;
            sumN += normal * weight;
            sumDotPN += weight * normal.Dot(point);
            sumDotPP += weight * point.Dot(point);
            sumW += weight;
        }

        double factor = 1.0 / sumW;
        double b = sumDotPP - factor * sumP.Dot(sumP);
        double tmp = SphericalParameter * 0.5 * (sumDotPN - factor * sumP.Dot(sumN)) / b;

        result.uLinear = (sumN - sumP * 2.0 * tmp) * factor;
        result.uConstant = -factor * (result.uLinear.Dot(sumP) + sumDotPP * tmp);
        result.uQuad = tmp;

        // The sphere center is −uLinear/(2·uQuad) and the radius is √(|center|² −
        // uConstant/uQuad). For example, uQuad = 0.5, uLinear = (−1,0,0) and uConstant = 0 give
        // center (1,0,0) and radius 1.
        if (Math.Abs(result.uQuad) > 1e-7)
        {
            result.mStatus = FitStatus.ASS_SPHERE;
            var factorSphere = 1.0 / result.uQuad;
            result.mCenter = result.uLinear * (-0.5 * factorSphere);
            result.mRadius = Math.Sqrt(result.mCenter.LengthSquared() - factorSphere * result.uConstant);
        }
        else if (result.uQuad == 0)
        {
            result.mStatus = FitStatus.ASS_PLANE;
            double length = result.uLinear.Length();
            // Normalizes to a unit normal so that Project's plane formula is an orthogonal
            // projection; near-zero normals are left unscaled.
            if (length > 1e-12)
            {
                var factorPlane = 1.0 / length;
                result.uLinear *= factorPlane;
                result.uConstant *= factorPlane;
            }
        }
        else
        {
            result.mStatus = FitStatus.ASS_INDETERMINED;
            var factorIndeterminate = 1.0 / (result.uLinear.LengthSquared() - 4.0 * result.uConstant * result.uQuad);
            result.uConstant *= factorIndeterminate;
            result.uLinear *= factorIndeterminate;
            result.uQuad *= factorIndeterminate;
        }

        result.mCachedSumP = sumP;
        result.mCachedSumN = sumN;
        result.mCachedSumW = sumW;
        result.mCachedSumDotPP = sumDotPP;
        result.mCachedSumDotPN = sumDotPN;
        result.mCachedQueryPointIsOk = true;
        result.mCachedQueryPoint = queryPnt;
        result.mCachedQueryPointIsOk = true;
        return true;
    }

    public IwVector3d Project(int vertex)
    {
        int index = 0;
        var oldPos = Mesh.VertexPoints[vertex];
        var oldNormal = Mesh.NormalVectors[vertex];
        double diff = 0;
        double maxSquaredDiff = AverageEdgeLength * ProjectionAccuracy;
        maxSquaredDiff *= maxSquaredDiff;

        while((diff > maxSquaredDiff) && (index++ < MaxProjections))
        {
        }

        return IwVector3d.Zero;
    }

    public void ComputeVertexRadii(int numVertices)
    {
        HiPerfTimer hiPerfTimer = new HiPerfTimer();
        hiPerfTimer.Start();

        int numMeshVertices = Mesh.VertexPoints.Size;
        VertexRadii = new IwTArray<double>(numMeshVertices, numMeshVertices);
        int processorCount = Environment.ProcessorCount;

        // Create range partitioner with appropriate chunk size
        var rangePartitioner = Partitioner.Create(0, numMeshVertices, Math.Max(1, numMeshVertices / processorCount));

        _ = Parallel.ForEach(rangePartitioner, range =>
        {
            int start = range.Item1;
            int count = range.Item2;
            // Scratch arrays are created per range so that threads do not share them.
            IwTArray<int> tmpIndrArray = new IwTArray<int>(numVertices * 2);
            IwTArray<double> tmpDistArray = new IwTArray<double>(numVertices * 2);

            // Item2 is the exclusive end of the range, not a count.
            for (int iVert = start; iVert < count; ++iVert)
            {
                Mesh.GetNumberOfAdjacentVertices(iVert, numVertices - 1, tmpIndrArray, tmpDistArray);
                // The radius is twice the square root of the last value returned, divided by
                // numVertices. For example, 5 with 20 neighbors gives 2·√0.25 = 1.
                double radius = 2.0 * Math.Sqrt(tmpDistArray.LastElement / numVertices);
                VertexRadii[iVert] = radius;
            }
        });

        hiPerfTimer.ShowAndReStart("ComputeVertexRadii " + numVertices);
    }

    // Locate neighborhood of a given vertex on the mesh using vertex radii and given neighborhood size
    public void GetNeighborhoodUsingVertexRadiiAndScale(int vertexIndex, NeighborhoodData data, double searchRadiusScale)
    {
        // All five lists are cleared together, because every later reader indexes them in parallel
        // with NeighborVertices.
        data.NeighborVertices.ReSet();
        data.NeighborDistancesSquared.ReSet();
        data.CachedWeights.ReSet();
        data.CachedWeightDerivatives.ReSet();
        data.CachedWeightGradients.ReSet();

        IwVector3d[] meshVertices = Mesh.VertexPoints.DataArray;
        IwVector3d vert = meshVertices[vertexIndex];

        HashSet<int> markedVertices = new HashSet<int>();

        // Start BFS
        IwTArray<int> frontVertices = new IwTArray<int>();
        IwTArray<int> allFrontVertices = new IwTArray<int>(400);
        IwTArray<int> newFrontVertices = new IwTArray<int>(400);
        IwTArray<int> neighbourhoodVertices = new IwTArray<int>();

        newFrontVertices.Add(vertexIndex);
        markedVertices.Add(vertexIndex);
        // The start vertex comes first, with weight 1 and zero derivatives; Fit's few-neighbor
        // fallback relies on that order.
        data.NeighborVertices.Add(vertexIndex);
        data.NeighborDistancesSquared.Add(0.0);
        data.CachedWeights.Add(1.0);

        if (ComputeDerivatives)
        {
            data.CachedWeightDerivatives.Add(0.0);
            data.CachedWeightGradients.Add(new IwVector3d(0.0, 0.0, 0.0));
        }

        while (true)
        {
            allFrontVertices.ReSet();

            foreach (int current in newFrontVertices)
            {
                Mesh.GetAdjacentVertexIndices(current, neighbourhoodVertices);

                foreach (int neighbor in neighbourhoodVertices)
                {
                    if (!markedVertices.Contains(neighbor))
                    {

                        // just store squares for now
                        double r2 = VertexRadii[neighbor] * FilterRadiusScale * searchRadiusScale;
                        double r2squared = r2 * r2;
                        double negRadiusSquaredInv = 1.0 / r2; // this is not negative, despite its name
                        negRadiusSquaredInv *= negRadiusSquaredInv;
                        IwVector3d point = meshVertices[neighbor];
                        double distanceSquared = vert.DistanceBetweenSquared(point);

                        if (distanceSquared <= r2squared)
                        {
                            markedVertices.Add(neighbor);
                            allFrontVertices.Add(neighbor);

                            data.NeighborVertices.Add(neighbor);
                            data.NeighborDistancesSquared.Add(distanceSquared);
                            // Weight is (1 − d²/r²)⁴. For example, d² = 1 and r = 2 give 0.75⁴ ≈
                            // 0.316.
                            double w = 1.0 - distanceSquared * negRadiusSquaredInv;
                            if (w < 0.0) w = 0.0;
                            double w2 = w;
                            double w4 = w * w * (w * w);
                            data.CachedWeights.Add(w4);

                            if (ComputeDerivatives)
                            {
                                // The weight derivative with respect to d² is −8·w³/r². Multiplied
                                // by (start − neighbor), it gives the gradient stored for
                                // mlsGradient.
                                double derivW = -2.0 * negRadiusSquaredInv * (4.0 * w2 * w2 * w2);
                                data.CachedWeightDerivatives.Add(derivW);
                                IwVector3d vecW = (vert - point) * derivW;
                                data.CachedWeightGradients.Add(vecW);
                            }
                        }
                    } // if(it not found)
                } // iterate over all vertices in front
            } // iterate over all new front vertices

            if (allFrontVertices.Size == 0)
            {
                break;
            }

            // The vertices accepted this round become the next round's front.
            newFrontVertices.ReSet();
            newFrontVertices.Append(allFrontVertices);
        } // end while
    }
}

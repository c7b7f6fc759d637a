using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Construction;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Polygon;
using static Teltazo.SolidsSharp.Core.IwModelerErrorCodes;


namespace Teltazo.SubCommands
{
    /// <summary>
    /// Lofts a body through the given curves and tags the new side, top and bottom faces with the
    /// body's first tag GUID so later steps can find them.
    /// </summary>
    [Serializable]
    [PersistedValueContract("psiw.subcommands.iwloftcurvesnmo", 1)]
    public class IwLoftCurvesNMO : IwNurbsModelerOperation
    {
        IwTArray<IwCurve> curves;
        bool capExtrudeEnds;
        int degreeOfLoft;
        public IwLoftCurvesNMO(IwTArray<IwCurve> curvesToLoft, int degree, bool capEnds)
        {
            curves = curvesToLoft;
            capExtrudeEnds = capEnds;
            degreeOfLoft = degree;
        }

        /// <summary>
        /// Works on copies of the curves, so the stored input stays unchanged and the step can run
        /// again.
        /// </summary>
        protected override IwModelerErrorCodes ExecuteCommandInternal(IwBrep brep)
        {
            Guid guid = Guid.Empty;
            // Without a tag attribute 106 on the body the GUID stays empty and no faces are
            // tagged.
            if (brep.FindAttribute(106) is IwTagAttribute tag)
            {
                guid = tag.FirstGUID;
            }
            IwPrimitiveCreation primitiveCreation = new IwPrimitiveCreation(brep.InfiniteRegion);
            IwTArray<IwCurve> iwCurves = new IwTArray<IwCurve>(curves.Size);
            IwCurve curveCopy = default;
            foreach (IwCurve curveOriginal in curves)
            {
                // The copy is passed by ref and added each pass, so the array holds one entry per
                // input curve.
                curveOriginal.Copy(out curveCopy);
                iwCurves.Add(curveCopy);
            }
            // The skin takes the curves profile by profile, with the number of curves in each. A
            // profile is a set of curves joined at their ends, in any order and direction (the
            // edges of a sketch loop); a single closed or unjoined curve is a profile of its own.
            bool Touch(IwCurve first, IwCurve second)
            {
                first.GetEnds(out IwVector3d a0, out IwVector3d a1);
                second.GetEnds(out IwVector3d b0, out IwVector3d b1);
                double tol = brep.Tolerance;
                return a0.DistanceBetween(b0) <= tol || a0.DistanceBetween(b1) <= tol ||
                    a1.DistanceBetween(b0) <= tol || a1.DistanceBetween(b1) <= tol;
            }
            IwTArray<int> iwDegrees = new IwTArray<int>();
            IwTArray<IwCurve> unplaced = iwCurves;
            iwCurves = new IwTArray<IwCurve>(unplaced.Size);
            while (unplaced.Size > 0)
            {
                int profileStart = iwCurves.Size;
                iwCurves.Add(unplaced[0]);
                unplaced.RemoveAt(0);
                for (int i = profileStart; i < iwCurves.Size; i++)
                {
                    for (int j = unplaced.Size - 1; j >= 0; j--)
                    {
                        if (Touch(iwCurves[i], unplaced[j]))
                        {
                            iwCurves.Add(unplaced[j]);
                            unplaced.RemoveAt(j);
                        }
                    }
                }
                iwDegrees.Add(iwCurves.Size - profileStart);
            }

            // The skin lofts each profile the way it runs from where it starts. A closed profile
            // of several curves would run the way its first curve happens to run and start where
            // the planar face made of it starts its loop, so it is joined here into one curve: its
            // curves head to tail, round the same way as the profile next to it (the previous one,
            // or the next for the first) and from its corner nearest that profile's start. A
            // profile of one curve is lofted as it is.
            IwTArray<IwTArray<IwCurve>> chains = new IwTArray<IwTArray<IwCurve>>();
            IwTArray<IwTArray<bool>> senses = new IwTArray<IwTArray<bool>>();
            for (int p = 0, first = 0; p < iwDegrees.Size; first += iwDegrees[p++])
            {
                IwTArray<IwCurve> chain = new IwTArray<IwCurve>();
                IwTArray<bool> sense = new IwTArray<bool>();
                IwTArray<IwCurve> rest = new IwTArray<IwCurve>();
                for (int i = first + 1; i < first + iwDegrees[p]; i++)
                    rest.Add(iwCurves[i]);
                chain.Add(iwCurves[first]);
                sense.Add(true);
                chain[0].GetEnds(out IwVector3d chainStart, out IwVector3d end);
                for (int j = 0; j < rest.Size; j++)
                {
                    rest[j].GetEnds(out IwVector3d s0, out IwVector3d s1);
                    if (s0.DistanceBetween(end) <= brep.Tolerance || s1.DistanceBetween(end) <= brep.Tolerance)
                    {
                        chain.Add(rest[j]);
                        sense.Add(s0.DistanceBetween(end) <= brep.Tolerance);
                        end = sense[sense.Size - 1] ? s1 : s0;
                        rest.RemoveAt(j);
                        j = -1;
                    }
                }
                bool closed = end.DistanceBetween(chainStart) <= brep.Tolerance;
                chains.Add(rest.Size == 0 && (chain.Size == 1 || closed) ? chain : null);
                senses.Add(sense);
            }
            // Points along a profile from its start, 8 to a curve.
            IwTArray<IwVector3d> Samples(int p)
            {
                IwTArray<IwVector3d> points = new IwTArray<IwVector3d>();
                for (int i = 0; i < chains[p].Size; i++)
                {
                    IwExtent1d interval = chains[p][i].NaturalInterval;
                    for (int k = 0; k < 8; k++)
                    {
                        chains[p][i].EvaluatePoint(interval.Evaluate(senses[p][i] ? k / 8.0 : 1.0 - k / 8.0), out IwVector3d point);
                        points.Add(point);
                    }
                }
                return points;
            }
            // Twice the area the points enclose, along the normal about which they go anticlockwise.
            IwVector3d Turn(IwTArray<IwVector3d> points)
            {
                IwVector3d turn = new IwVector3d(0, 0, 0);
                for (int k = 0; k < points.Size; k++)
                    turn += points[k] * points[(k + 1) % points.Size];
                return turn;
            }
            IwTArray<IwCurve> profiles = new IwTArray<IwCurve>();
            IwTArray<int> profileCounts = new IwTArray<int>();
            for (int p = 0, first = 0; p < iwDegrees.Size; first += iwDegrees[p++])
            {
                int neighbour = p == 0 ? 1 : p - 1;
                if (iwDegrees[p] == 1 || iwDegrees.Size < 2 || chains[p] == null || chains[neighbour] == null)
                {
                    for (int i = first; i < first + iwDegrees[p]; i++)
                        profiles.Add(iwCurves[i]);
                    profileCounts.Add(iwDegrees[p]);
                    continue;
                }
                IwTArray<IwVector3d> neighbourPoints = Samples(neighbour);
                if (Turn(Samples(p)).Dot(Turn(neighbourPoints)) < 0.0)
                {
                    chains[p].ReverseArray();
                    senses[p].ReverseArray();
                    for (int i = 0; i < senses[p].Size; i++)
                        senses[p][i] = !senses[p][i];
                }
                IwTArray<IwVector3d> points = Samples(p);
                int nearest = 0;
                for (int i = 1; i < chains[p].Size; i++)
                {
                    if (points[8 * i].DistanceBetween(neighbourPoints[0]) < points[8 * nearest].DistanceBetween(neighbourPoints[0]))
                        nearest = i;
                }
                chains[p].RotateArray(nearest);
                senses[p].RotateArray(nearest);
                for (int i = 0; i < chains[p].Size; i++)
                    chains[p][i].EditParameterization(new IwExtent1d(0.0, 1.0));
                new IwCompositeCurve(3, chains[p], true, senses[p], null).MakeCompositeNurb(out IwBSplineCurve profile);
                profiles.Add(profile);
                profileCounts.Add(1);
            }
            iwCurves = profiles;
            iwDegrees = profileCounts;

            // The loft degree is capped at profile count minus one; with 3 profiles and
            // degreeOfLoft 5 the degree is 2.
            int degree = Math.Min(degreeOfLoft, iwDegrees.Size - 1);
            IwTArray<IwFace> noFace = new IwTArray<IwFace>();
            IwTArray<IwFace> topFace = new IwTArray<IwFace>();
            IwTArray<IwFace> bottomFace = new IwTArray<IwFace>();
            // Fewer than two profiles cannot be lofted; this check also stops a degree of zero or
            // less from reaching the skin call.
            if (iwDegrees.Size < 2)
            {
                return IwModelerErrorCodes.UnknownError;
            }
            // The three face arrays are filled by the call: side faces, top cap and bottom cap,
            // and the caps stay empty when capping is off.
            primitiveCreation.CreateSkinPrimitive(iwDegrees, iwCurves, brep.Tolerance, degree, capExtrudeEnds, noFace, topFace, bottomFace);

            if (guid != Guid.Empty)
            {
                //add attributes to all new face sets
                for (int i = 0; i < noFace.Size; i++)
                {
                    IwFace face = noFace[i];
                    // Side faces are tagged with kind 13, top caps 11 and bottom caps 15, each
                    // numbered from 1 in output order.
                    IwTagAttribute tagNoCaps = new IwTagAttribute(13, guid, i + 1);
                    face.AddAttribute(tagNoCaps);
                }
                for (int i = 0; i < topFace.Size; i++)
                {
                    IwFace face = topFace[i];
                    IwTagAttribute tagTopCap = new IwTagAttribute(11, guid, i + 1);
                    face.AddAttribute(tagTopCap);
                }
                for (int i = 0; i < bottomFace.Size; i++)
                {
                    IwFace face = bottomFace[i];
                    IwTagAttribute tagBottomCap = new IwTagAttribute(15, guid, i + 1);
                    face.AddAttribute(tagBottomCap);
                }
            }
            return IwModelerErrorCodes.Success;
        }

        /// <summary>
        /// Nothing is recomputed on update; the step always reports success.
        /// </summary>
        public override IwModelerErrorCodes Update(IwBrep brep)
        {
            return IwModelerErrorCodes.Success;
        }
    }
}

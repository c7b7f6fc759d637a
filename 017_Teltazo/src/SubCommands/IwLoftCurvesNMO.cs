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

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
            // Every curve gets degree 1, one entry per curve, so the degree array and curve array
            // stay the same length.
            IwTArray<int> iwDegrees = new IwTArray<int>();
            foreach (IwCurve curve in iwCurves)
            {
                iwDegrees.Add(1);
            }



            // The loft degree is capped at curve count minus one; with 3 curves and degreeOfLoft 5
            // the degree is 2.
            int degree = Math.Min(degreeOfLoft, iwCurves.Size - 1);
            IwTArray<IwFace> noFace = new IwTArray<IwFace>();
            IwTArray<IwFace> topFace = new IwTArray<IwFace>();
            IwTArray<IwFace> bottomFace = new IwTArray<IwFace>();
            // Fewer than two curves cannot be lofted; this check also stops a degree of zero or
            // less from reaching the skin call.
            if (iwCurves.Size < 2)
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

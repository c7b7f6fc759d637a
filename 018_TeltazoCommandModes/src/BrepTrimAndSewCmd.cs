/*
 * Builds one Brep by trimming and sewing existing objects together. The constructor records each
 * object's GUID and adds the object as a consumed input. ExecuteInternal looks up each GUID in the
 * open context, copies its Brep, passes the copies to IwBrep.TrimAndSewBreps and installs the
 * outcome in ResultingPartBrep. A failed copy, an empty input list, a null result or an exception
 * each produce an Error result, and afterwards every copy except the result is disposed.
 */
using System;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.CommandModes
{
    [Serializable]
    [PersistedContract("psiw.commandmodes.breptrimandsewcmd", 1)]
    public class BrepTrimAndSewCmd : AbstractTopLevelBrepCommand
    {
        public static string GetToolTip()
        {
            return "Trim and Sew Breps together into a single Brep";
        }

        public static string GetCommandName()
        {
            return "Trim and Sew";
        }

        public static string GetURI24Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Brep/S_TrimNSew_24.png";
        }

        public static string GetURI32Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Brep/S_TrimNSew_32.png";
        }

        public override Uri GetURI()
        {
            return new Uri(GetURI24Resource());
        }

        public override string GetTypeName()
        {
            // Return the name of this type.
            return GetCommandName();
        }

        /// <summary>
        /// Input GUIDs in the order given, persisted and looked up in
        /// Global.OpenContext.GraphicObjContainer at every execution.
        /// </summary>
        [PersistedField(1)]
        public IwTArray<Guid> TrimmedObjectsIds = new IwTArray<Guid>();
        
        public BrepTrimAndSewCmd(PartHistoryContainer parent)
            : base(parent)
        {
        }

        /// <summary>
        /// Each object is listed by id and consumed, as objects picked later in the mode are. The
        /// command's result object, which its execution fills, is made here.
        /// </summary>
        public BrepTrimAndSewCmd(PartHistoryContainer parent, IEnumerable<AbsGeometricObject> objects)
            : this(parent)
        {
            new VPGARealBrepObject(this);
            foreach (AbsGeometricObject obj in objects)
            {
                TrimmedObjectsIds.Add(obj.UniqueGUID);
                AddNamedInput(obj, "ConsumedObject");
            }
        }

        /// <summary>
        /// The GUID array is disposed here, then base disposal runs, once, guarded by IsDisposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                if (disposing)
                {
                    TrimmedObjectsIds.Dispose();
                }
                base.Dispose(disposing);
            }
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            // The using block disposes the array itself, and the finally block below disposes the
            // Breps it holds.
            using (IwTArray<IwBrep> inputBreps = new IwTArray<IwBrep>())
            {
                IwBrep result = null;

                try
                {
                    foreach (Guid subtractorGuid in TrimmedObjectsIds)
                    {
                        // Each input is copied, so the geometry of the consumed objects is not
                        // edited. If any copy comes back null the command reports Error, and the
                        // finally block disposes the copies made so far.
                        var CopyToUse = Global.OpenContext.GraphicObjContainer.GetNodeFromId(subtractorGuid);
                        IwBrep subtractorBrepCopy = AssemblyTransforms.CopyBrep(CopyToUse, null);
                        if (subtractorBrepCopy == null)
                        {
                            return new GeomCommandExecutionResult(GeomOperationTypes.Error);
                        }

                        inputBreps.Add(subtractorBrepCopy);
                    }

                    // No GUIDs means no inputs, which is reported as Error rather than as an empty
                    // result.
                    if (inputBreps.Size == 0)
                    {
                        return new GeomCommandExecutionResult(GeomOperationTypes.Error);
                    }

                    result = IwBrep.TrimAndSewBreps(inputBreps);

                    if (result == null)
                    {
                        return new GeomCommandExecutionResult(GeomOperationTypes.Error);
                    }

                    // The result takes OriginalBrepOperand's appearance and an identity world
                    // transform, and is then made visible.
                    ResultingPartBrep.CopyBooleanAppearanceFrom(OriginalBrepOperand);
                    ResultingPartBrep.SetBrepPreservingMaterials(result);
                    ResultingPartBrep.SetWorldTransformMatrix(AssemblyTransforms.Identity);
                        
                    ResultingPartBrep.IsNodeVisible = true;

                    return new GeomCommandExecutionResult(
                        GeomOperationTypes.None | GeomOperationTypes.All);
                }
                catch (Exception ex)
                {
                    // Exceptions are not rethrown. Instead, the result's Brep is cleared and Error
                    // is returned.
                    ResultingPartBrep.BrepExec.Brep = null;
                    return new GeomCommandExecutionResult(GeomOperationTypes.Error);
                }
                finally
                {
                    foreach (var brep in inputBreps)
                    {
                        // The result is skipped in case TrimAndSewBreps returned one of its
                        // inputs, because ResultingPartBrep now holds that Brep.
                        if (brep == result) continue;
                        
                        if (!brep.IsDisposed)
                        {
                            brep.Dispose();
                        }
                    }
                }
            }
        }
    }
}

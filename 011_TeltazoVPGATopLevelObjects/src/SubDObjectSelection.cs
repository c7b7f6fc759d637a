/*
 * Provides a SubD-only selection whose object set is fixed by Create when it is built, and reports
 * or sets display mode and subdivision type across that set. Its SubDObjects list is separate from
 * the lazily built GraphicObjects set it inherits.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SubCommands;
using System.Linq;
using Teltazo.VPGATopLevelObjects.Diagnostics;

namespace Teltazo.VPGATopLevelObjects
{
    public class SubDObjectSelection : GraphicObjectSelection
    {
        public int Count { get { return SubDObjects.Size; } }

        /// <summary>
        /// Returns an empty selection when there is no object executive. Otherwise it takes the
        /// SubD selection and appends the edit object when that is a SubD.
        /// </summary>
        public static SubDObjectSelection Create()
        {
            IwTArray<VPGASubDObject> subds = null;
            if (Global.OpenContext.ObjectExec == null)
            {
                subds = new IwTArray<VPGASubDObject>();
            }
            else
            {
                subds = Global.OpenContext.ObjectExec.GetSingleTypeSelection<VPGASubDObject>(false);
                if (Global.OpenContext.GraphicObjContainer.EditObject is VPGASubDObject editObj)
                {
                    subds.Add(editObj);
                }
            }
            return new SubDObjectSelection(subds);
        }

        /// <summary>
        /// This constructor leaves SubDObjects unset; Create is the method that fills it.
        /// </summary>
        public SubDObjectSelection()
        {
        }

        private SubDObjectSelection(IwTArray<VPGASubDObject> subds)
        {
            SubDObjects = subds;
        }

        IwTArray<VPGASubDObject> SubDObjects { get; set; }

        /// <summary>
        /// Uses the same rule as GetCommonValue inline: null when the set is empty or modes differ.
        /// For example, two SubDs in one mode give that mode.
        /// </summary>
        public SubDDisplayMode? DisplayMode
        {
            get
            {
                SubDDisplayMode? mode = null;
                if (SubDObjects.Size > 0)
                {
                    mode = SubDObjects.First().DisplayMode;
                    foreach (VPGASubDObject subd in SubDObjects)
                    {
                        if (subd.DisplayMode != mode)
                        {
                            mode = null;
                            break;
                        }
                    }
                }
                return mode;
            }
        }

        public IwSubdivisionSurfaceType? SubdivisionType
        {
            get
            {
                return GetCommonValue(SubDObjects, subDObject => subDObject.SubdivisionType);
            }
            // A null value changes no object, but all views are still repainted.
            set
            {
                SetValues(SubDObjects, value,
                    (subDObject, val) => subDObject.SubdivisionType = val);
                Global.RepaintAllViews();
            }
        }
    }
}

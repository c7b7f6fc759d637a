using System;
using System.Linq;

using Teltazo.SolidsSharp.Core;
using System.Windows.Forms;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.VPGAWindows;
using Teltazo.VPGASubObjectCommands;
using Teltazo.SolidsSharp.Core.Geometry;
using Teltazo.VPGAGraphManager;

namespace SolidWorksImporter
{
    /// <summary>
    /// Houses all the odds and ends for perimitive control creation.
    /// </summary>
    public class UIPrimitiveBase : SwUserControl
    {
        protected swLengthUnit_e m_units;
        protected int m_sigFigs;
        protected ViewportResizer m_resizer;
        protected bool m_inInit;
        protected VPGASubDObject m_subD;

        // Generic Controls for creationg
        protected bool m_midPlane;
        protected bool m_isRotated;
        protected double m_rotationAngle;
        protected IwAxis2Placement m_lastSelectedPlane;

        /// <summary>
        /// Convert from Doc Units to SW Units
        /// </summary>
        /// <param name="val">Value to Convert</param>
        /// <returns></returns>
        protected double ConvertToSW(double val) 
        {
            // Converts a value in the document's units (m_units) to the units used by the geometry
            // commands.
            return SwUtilities.SwToIwUnitValConvert(val, m_units, 15);
        }

        /// <summary>
        /// Get the Length from a numberbox
        /// </summary>
        /// <param name="numberBox">numberbox in question</param>
        /// <returns></returns>
        protected Distance GetLength(NumericUpDown numberBox) 
        {
            // Any exception falls back to a length of 1.0. A failed parse does not reach that
            // fallback: TryParse leaves dLength at 0, so the result is a zero length.
            try
            {
                double dLength;
                double.TryParse(numberBox.Value.ToString(), out dLength);
                return ConvertToSW(dLength).Universal();
            }
            catch (Exception) { }
            return new Distance(1.0);
        }

        /// <summary>
        /// Get the Integer from a NumberBox (Stupid Conversions)
        /// </summary>
        /// <param name="numberBox"></param>
        /// <returns></returns>
        protected int GetIntegerFromNumberBox(NumericUpDown numberBox)
        {
            // A decimal with a fractional part, such as "4.5", fails int.TryParse and returns 0
            // rather than the fallback of 1.
            try
            {
                int i;
                int.TryParse(numberBox.Value.ToString(), out i);
                return i;
            }
            catch (Exception) { }
            return 1;
        }

        /// <summary>
        /// Unlike the ParsedNumberBox overload, this applies no unit conversion, so the value is
        /// taken as already in universal units.
        /// </summary>
        protected Distance GetDoubleFromNumberBox(NumericUpDown numberBox)
        {
            return ((double)numberBox.Value).Universal();
        }


        /***** ParsedNumberBox Update *****/

        /// <summary>
        /// Convert the Value from ParsedNumberBox
        /// </summary>
        protected Distance GetLength(ParsedNumberBox numberBox)
        {
            return ConvertToSW((double)numberBox.Value).Universal();
        }

        /// <summary>
        /// It's already an integer, but we have to cast it.
        /// </summary>
        protected int GetIntegerFromNumberBox(ParsedNumberBox numberBox)
        {
            // The explicit cast truncates toward zero, so 3.9 becomes 3.
            return (int)numberBox.Value;
        }

        /// <summary>
        /// Converts the value to a distance
        /// </summary>
        protected Distance GetDoubleFromNumberBox(ParsedNumberBox numberBox) 
        {
            // This is the same conversion as GetLength(ParsedNumberBox); radii and height pass
            // through it.
            return ConvertToSW((double)numberBox.Value).Universal();
        }

        /// <summary>
        /// Update the primitive.
        /// </summary>
        protected void UpdatePrimitive(bool updateZoom=true) 
        {
            // Setting control values in code raises ValueChanged. This guard stops those events
            // from rebuilding the mesh while the command is only partly configured.
            if (m_inInit)
            {
                return;
            }

            // With no subdivision object or executor there is nothing to rebuild or measure, so
            // the call does nothing.
            if ((m_subD == null) || (m_subD.SubDExec == null))
            {
                return;
            }

            PartDoc partDoc = SwUtilities.GetPartModDoc() as PartDoc;
            // The placement is refreshed on every update, so the primitive follows the part's
            // component transform in an assembly.
            m_subD.NodePlacement = SwUtilities.GetPartComponentTransform(partDoc);

            // Derived classes push their placement and parameters here. This must happen before
            // invalidation and the bounding-box pass, or those would see the old mesh.
            UpdateInternal();

            // Recalc it...
            m_subD.Invalidate(ValidationTypes.VALID_ALL);    // Mark it's dirty
            IwExtent3d box = new IwExtent3d();
            // The box is computed from the control mesh after UpdateInternal, so it reflects the
            // new dimensions.
            m_subD.SubDExec.ControlMesh.CalculateBoundingBox(ref box);

            // Priming,dirtying for rendering.
            m_subD.LocalBoundingBox = box;
            // An empty box would give the resizer no extent to fit, so zooming is skipped.
            if (updateZoom && (!box.IsEmpty))
            {
                // Force a zoom update.
                m_resizer.UpdateView(box);
            }

            // Invalidate, and redraw...
            SubdivisionEditor.Addin.SubDEditor.Redraw();
            SubdivisionEditor.Addin.SubDEditor.Redraw();
        }

        /// <summary>
        /// This is the function in all derived classes to update themselves
        /// prior to calling UpdatePrimitive.
        /// </summary>
        protected virtual void UpdateInternal() {}

        /// <summary>
        /// The Code to show top plane, top selected, it doesn't matter.
        /// </summary>
        public void ShowInitialSWPlane() 
        {
            // An existing plane selection is left as it is; only an empty selection gets a
            // default.
            bool planeSelected = SwUtilities.HasPlaneSelected();
            if(planeSelected)
                return;

            // No plane selected... Have to find it manually, and select it.
            ModelDoc2 modDoc = SubdivisionEditor.Addin.ActiveModDoc;
            if (modDoc != null)
            {
                // In an assembly the plane is looked up on the part's component. In a standalone
                // part, the feature tree is searched instead.
                AssemblyDoc asmDoc = SwUtilities.GetActiveAssembly();
                PartDoc partDoc = SwUtilities.GetPartModDoc() as PartDoc;
                if (asmDoc != null)
                {
                    Component2 comp = SwUtilities.GetComponentFromPartDoc(partDoc, asmDoc);
                    if (comp != null)
                        {
                            // Only the names "Top Plane" and "Top" are tried. If both are absent,
                            // nothing is selected.
                            Feature featTopPlane = comp.FeatureByName("Top Plane");
                            if (featTopPlane != null)
                            {
                                featTopPlane.Select2(false, -1);
                                return;
                            }
                            // Alt lang version
                            featTopPlane = comp.FeatureByName("Top");
                            if (featTopPlane != null)
                            {
                                featTopPlane.Select2(false, -1);
                                return;
                            }
                        }
                }
                else    // Part Selection
                {
                    FeatureManager featMgr = modDoc.FeatureManager;
                    object[] myfeatures = featMgr.GetFeatures(true);
                    // The count is taken separately from the array and used as the loop bound.
                    int count = featMgr.GetFeatureCount(true);
                    for (int index = 0; index < count; index++)
                    {
                        Feature myFeat = myfeatures[index] as Feature;
                        string myDesc = myFeat.Description;
                        string myName = myFeat.GetTypeName2();

                        // Only reference planes are considered. The first one whose description
                        // matches either name is selected and the loop ends.
                        if (myName == "RefPlane")
                        {
                            if (myDesc == "Top Plane" || myDesc == "Top")
                            {
                                myFeat.Select2(false, -1);
                                return;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Called when the selection may have changed. The base class ignores it.
        /// </summary>
        public virtual void SetPlane()
        {
        }

        public virtual void SetSketch()
        {
        }

        public virtual void SampleSurface(int count)
        {
        }
    }
}

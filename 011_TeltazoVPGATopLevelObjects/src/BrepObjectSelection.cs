/*
 * Lets one settings dialog read and change tessellation and display settings across many selected
 * brep objects at once. Create gathers the selected breps with their descendants, unions their
 * world-space boxes into WorldSpaceBox and counts polygons from their face caches. Each nullable
 * property reads a shared value through GetCommonValue and writes through SetValues with a
 * per-object lambda, and most setters then call UpdateAndRepaint, which redraws every view and
 * recounts polygons. Batch operations such as the accuracy presets and the default resets raise
 * DisableUpdateAndRepaint while they assign several properties, then repaint once. PropertyChanged
 * reports TotalPolygons and the tessellation values to subscribers.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Performance;

namespace Teltazo.VPGATopLevelObjects {
    // Used anywhere multiple breps are selected, e.g. Change Properties, Transform, etc.
    public class BrepObjectSelection : AbstractObjectSelection, INotifyPropertyChanged {
        #region Members
        /// <summary>
        /// While true, UpdateAndRepaint does nothing, so a batch of property assignments costs one
        /// redraw and one recount instead of one per property.
        /// </summary>
        private bool DisableUpdateAndRepaint = false;
        private IwTArray<VPGABrepObject> BrepObjects { get; set; }
        private int m_totalPolygons = 0;
        /// <summary>
        /// Remembers the last preset chosen through TessellationAccuracy; it starts at Low and is
        /// not read back from the breps, so it can disagree with their actual tolerances.
        /// </summary>
        public TessellationAccuracyType m_accuracy = TessellationAccuracyType.Low;
        #endregion

        #region Properties
        public int Size { get { return BrepObjects.Size; } }
        public IwExtent3d WorldSpaceBox { get; set; }       // set in constructor
        /// <summary>
        /// Sums, over every brep and every non-null face cache, the number of entries in that
        /// cache's vertex-count array; a face with no cache contributes nothing.
        /// </summary>
        public void UpdatePolygonCount() {
            m_totalPolygons = 0;
            foreach (VPGABrepObject objVPGABrepObject in BrepObjects) {
                foreach (IwFaceGraphicsCacheAttribute faceGraphicsCacheAttribute in objVPGABrepObject.BrepGraphicsCacheContainer.m_faceCaches) {
                    if (faceGraphicsCacheAttribute == null)
                        continue;
                    m_totalPolygons += faceGraphicsCacheAttribute.m_vertexCounts.Size;
                }
            }
            // The name is passed explicitly because CallerMemberName would otherwise supply
            // "UpdatePolygonCount".
            NotifyPropertyChanged("TotalPolygons");
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Builds an instance with no brep array assigned; a selection over the current breps comes
        /// from Create.
        /// </summary>
        public BrepObjectSelection() {
        }

        public static BrepObjectSelection Create()
        {
            return new BrepObjectSelection(GetSelectedBrepObjectsIncludingDescendants());
        }

        /// <summary>
        /// WorldSpaceBox becomes the reference size for MaxEdgeLengthPercent and for the small-edge
        /// warning in MaxEdgeLengthAbsolute.
        /// </summary>
        private BrepObjectSelection(IwTArray<VPGABrepObject> breps) {
            BrepObjects = breps;
            IwExtent3d localbb = new IwExtent3d();
            // The box is initialized before the loop so each Union grows it from a known starting
            // state; with no breps it stays in that state.
            localbb.Init();
            foreach (VPGABrepObject objVPGABrepObject in breps) {
                localbb.Union(objVPGABrepObject.WorldSpaceBoundingBox, ref localbb);
            }
            WorldSpaceBox = localbb;
            // Counting here makes TotalPolygons valid right after construction, before any setting
            // changes.
            UpdatePolygonCount();
        }
        /// <summary>
        /// Stores the current value of eight settings under fixed keys and then saves them all
        /// once; ResetToDefaults reads the same keys, so a key renamed here must be renamed there
        /// too.
        /// </summary>
        public void SetCurrentValuesAsDefault() {
            GlobalCore.AddCommandDialogDefault("VPGABrepObject.AngleToleranceDeg", AngleToleranceDeg);
            GlobalCore.AddCommandDialogDefault("VPGABrepObject.ChordHeightPercent", ChordHeightPercent);
            GlobalCore.AddCommandDialogDefault("VPGABrepObject.MaxEdgeLengthAbsolute", MaxEdgeLengthAbsolute);
            GlobalCore.AddCommandDialogDefault("VPGABrepObject.TessellationPerformance", TessellationPerformance);
            GlobalCore.AddCommandDialogDefault("VPGABrepObject.PolygonCreationType", PolygonCreationType);
            GlobalCore.AddCommandDialogDefault("VPGABrepObject.BrepDisplayType", BrepDisplayType);
            GlobalCore.AddCommandDialogDefault("VPGABrepObject.ViewBasedTessellationChordHeightToleranceScale", ViewBasedTessellationChordHeightToleranceScale);
            GlobalCore.AddCommandDialogDefault("VPGABrepObject.MicroFilletSize", MicroFilletSize);
            GlobalCore.SaveCommandDialogDefaults();
        }
        public void ResetToDefaults() {
            // Suppresses the eight per-property repaints so that only the single UpdateAndRepaint
            // after the finally block runs.
            DisableUpdateAndRepaint = true;
            try
            {
                // A stored null unboxes to a null value and is passed on to the setter, so the
                // settings after it are still reset.
                AngleToleranceDeg = (double?)GlobalCore.GetCommandDialogDefaultValue("VPGABrepObject.AngleToleranceDeg");
                ChordHeightPercent = (double?)GlobalCore.GetCommandDialogDefaultValue("VPGABrepObject.ChordHeightPercent");
                // Goes through the MaxEdgeLengthAbsolute setter, so a stored value below half a
                // percent of the selection's size can raise the warning dialog during a reset.
                MaxEdgeLengthAbsolute = (double?)GlobalCore.GetCommandDialogDefaultValue("VPGABrepObject.MaxEdgeLengthAbsolute");
                TessellationPerformance = (IwTessPerformanceType?)GlobalCore.GetCommandDialogDefaultValue("VPGABrepObject.TessellationPerformance");
                PolygonCreationType = (IwPolygonCreationType?)GlobalCore.GetCommandDialogDefaultValue("VPGABrepObject.PolygonCreationType");
                BrepDisplayType = (SurfaceDisplayType?)GlobalCore.GetCommandDialogDefaultValue("VPGABrepObject.BrepDisplayType");
                ViewBasedTessellationChordHeightToleranceScale = (double?)GlobalCore.GetCommandDialogDefaultValue("VPGABrepObject.ViewBasedTessellationChordHeightToleranceScale");
                MicroFilletSize = (double?)GlobalCore.GetCommandDialogDefaultValue("VPGABrepObject.MicroFilletSize");
            }
            catch { }   // probably nothing selected
            finally
            {
                // Cleared in finally so that the repaint after it still happens even when a lookup
                // or cast threw and the catch swallowed it, leaving the later settings unassigned.
                DisableUpdateAndRepaint = false;
            }
            UpdateAndRepaint();
        }
        /// <summary>
        /// Assigns six fixed values; ViewBasedTessellationChordHeightToleranceScale and
        /// MicroFilletSize are left as they are.
        /// </summary>
        public void SetOriginalDefaults()
        {
            DisableUpdateAndRepaint = true;
            try
            {
                AngleToleranceDeg = 15;
                ChordHeightPercent = 0;
                // Zero gives a ratio of exactly 0, so the small-edge warning in the setter is
                // skipped.
                MaxEdgeLengthAbsolute = 0;
                TessellationPerformance = IwTessPerformanceType.Normal;
                PolygonCreationType = IwPolygonCreationType.QuadsIfPossible;
                BrepDisplayType = SurfaceDisplayType.None;
            }
            finally
            {
                // There is no catch here, so if a setter throws, the flag is still cleared but the
                // exception propagates and the repaint below is skipped.
                DisableUpdateAndRepaint = false;
            }
            UpdateAndRepaint();
        }
        private void UpdateAndRepaint()
        {
            if (DisableUpdateAndRepaint)
                return;
            // The wait cursor is restored to the arrow in finally, so a failing repaint or recount
            // does not leave the viewport stuck on the wait cursor.
            GlobalCore.UICallback.SetActiveViewportCursor(Cursors.Wait);
            try
            {
                Global.RepaintAllViews();
                // The recount runs after the redraw, so it reads the face caches as they stand
                // once the views have been redrawn.
                UpdatePolygonCount();
            }
            finally
            {
                GlobalCore.UICallback.SetActiveViewportCursor(Cursors.Arrow);
            }
        }
        #endregion

        #region Angle Tolerance

        public double? AngleToleranceDeg {
            get { return GetCommonValue<double, VPGABrepObject>(BrepObjects, (VPGABrepObject brepObject) => brepObject.AngleToleranceDeg); }
            set {
                bool somethingChanged = false;
                // The lambda writes only to objects whose value differs and records that any did,
                // so assigning the value already held raises no notification and no repaint.
                SetValues<double, VPGABrepObject>(BrepObjects, value, (VPGABrepObject brepObject, double val) => { if (val != brepObject.AngleToleranceDeg) { brepObject.AngleToleranceDeg = val; somethingChanged = true; }; });
                if (somethingChanged)
                {
                    NotifyPropertyChanged("AngleToleranceDeg");
                    UpdateAndRepaint();
                }
            }
        }

        /// <summary>
        /// Keeps the event's backing delegate, and with it the subscribers, out of serialization.
        /// </summary>
        [field: System.NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged( [CallerMemberName]string propertyName = "") {
            if (PropertyChanged != null) {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion


        #region Polygon Tessellation

        public int TotalPolygons { get { return m_totalPolygons; } }
        public TessellationAccuracyType TessellationAccuracy {
            get { return m_accuracy; }
            // The flag stays raised while the preset's three properties are assigned, so their
            // setters skip their own repaints and only the call in finally redraws.
            set {
                DisableUpdateAndRepaint = true;
                try
                {
                    if (m_accuracy == value)
                        return;
                    m_accuracy = value;
                    // Each preset tightens angle and chord height together, e.g. Medium gives 10
                    // degrees and 0.5 percent, while VeryHigh gives 2.5 degrees and 0.1 percent; a
                    // value outside these five changes only m_accuracy.
                    if (m_accuracy == TessellationAccuracyType.VeryLow)
                    {
                        AngleToleranceDeg = 20;
                        ChordHeightPercent = 4d;
                        // Zero percent becomes an absolute length of 0, which passes through the
                        // setter without the small-edge warning.
                        MaxEdgeLengthPercent = 0;
                    }
                    else if (m_accuracy == TessellationAccuracyType.Low)
                    {
                        AngleToleranceDeg = 15;
                        ChordHeightPercent = 2.0;
                        MaxEdgeLengthPercent = 0;
                    }
                    else if (m_accuracy == TessellationAccuracyType.Medium)
                    {
                        AngleToleranceDeg = 10;
                        ChordHeightPercent = 0.5d;
                        MaxEdgeLengthPercent = 0;
                    }
                    else if (m_accuracy == TessellationAccuracyType.High)
                    {
                        AngleToleranceDeg = 5;
                        ChordHeightPercent = 0.2d;
                        MaxEdgeLengthPercent = 0;
                    }
                    else if (m_accuracy == TessellationAccuracyType.VeryHigh)
                    {
                        AngleToleranceDeg = 2.5d;
                        ChordHeightPercent = 0.1d;
                        MaxEdgeLengthPercent = 0;
                    }
                }
                finally
                {
                    DisableUpdateAndRepaint = false;
                    UpdateAndRepaint();
                }
            }
        }

        /// <summary>
        /// Write-only; converts a percentage of the selection's world-box diagonal into an absolute
        /// length, e.g. a diagonal of 200 and a value of 1 give 2.
        /// </summary>
        public double MaxEdgeLengthPercent {
            set {
                MaxEdgeLengthAbsolute = value * WorldSpaceBox.DiagonalVector.Length() / 100;
                NotifyPropertyChanged("MaxEdgeLengthPercent");
            }
        }

        public double? ChordHeightPercent {
            get { return GetCommonValue<double, VPGABrepObject>(BrepObjects, (VPGABrepObject brepObject) => brepObject.ChordHeightPercent); }
            set {
                // A null value is ignored, so no per-object chord height is changed.
                if (value == null)
                    return;
                double? chordHeightPercent = value;
                bool somethingChanged = false;
                SetValues<double, VPGABrepObject>(BrepObjects, chordHeightPercent, (VPGABrepObject brepObject, double val) => { if (brepObject.ChordHeightPercent != val) { somethingChanged = true; brepObject.ChordHeightPercent = val; } });
                if (somethingChanged)
                {
                    NotifyPropertyChanged("ChordHeightPercent");
                    UpdateAndRepaint();
                }
            }
        }
        public double? MaxEdgeLengthAbsolute {
            get { return GetCommonValue<double, VPGABrepObject>(BrepObjects, (VPGABrepObject brepObject) => brepObject.MaxEdgeLengthAbsolute); }
            set {
                if (value != null)
                {
                    // The length is expressed as a percentage of the diagonal, e.g. 0.5 on a
                    // diagonal of 200 gives 0.25, which is below 0.5 and triggers the warning; 0
                    // and null skip it.
                    double ratio = value.Value * 100 / WorldSpaceBox.DiagonalVector.Length();
                    if (ratio < 0.5 && ratio > 0.0)
                    {
                        StringBuilder localstrb = new StringBuilder();
                        double extentsize = WorldSpaceBox.DiagonalVector.Length();
                        // Only the extent shown in the message is snapped and truncated; the ratio
                        // above uses the unrounded diagonal.
                        extentsize = IwMath.SnapAndTruncate(extentsize);
                        localstrb.AppendFormat("The Maximum Edge Length {0} {1} is less than 1/2 percent of the size {2} {3}.", value.Value, Global.OpenContext.ModelUnitsAbreviation, extentsize, Global.OpenContext.ModelUnitsAbreviation);
                        localstrb.AppendLine();
                        localstrb.AppendFormat("This is very small and could produce a large number of polygons.");
                        localstrb.AppendLine();
                        localstrb.AppendFormat("One percent of the size is {0} {1}.", extentsize / 100, Global.OpenContext.ModelUnitsAbreviation);
                        localstrb.AppendLine();
                        localstrb.AppendFormat("Do you want to continue and use this very small value?");
                        // Answering no leaves every brep unchanged and skips notification and
                        // repaint.
                        if (!GlobalCore.UICallback.DisplayQuestionMessage("Warning", localstrb.ToString()))
                            return;
                    }
                }

                bool somethingChanged = false;
                SetValues<double, VPGABrepObject>(BrepObjects, value, (VPGABrepObject brepObject, double val) => { if (brepObject.MaxEdgeLengthAbsolute != val) { somethingChanged = true; brepObject.MaxEdgeLengthAbsolute = val; }; });
                if (somethingChanged)
                {
                    NotifyPropertyChanged("MaxEdgeLengthAbsolute");
                    UpdateAndRepaint();
                }
            }
        }
        public bool? TrianglePreviewOn {
            // The UI shows triangles as on when HideTriangles is off, so both the getter and the
            // setter invert the stored flag.
            get { return GetCommonValue<bool, VPGABrepObject>(BrepObjects, (VPGABrepObject brepObject) => !brepObject.HideTriangles); }
            set { SetValues<bool, VPGABrepObject>(BrepObjects, value, (VPGABrepObject brepObject, bool val) => { brepObject.HideTriangles = !val; }); UpdateAndRepaint(); }
        }

        public bool? ViewBasedTessellationOn {
            get { return GetCommonValue<bool, VPGABrepObject>(BrepObjects, (VPGABrepObject brepObject) => brepObject.UsingViewBasedTessellation); }
            // Like the other setters below, this one writes every object and always repaints, with
            // no change check and no PropertyChanged notification.
            set { SetValues<bool, VPGABrepObject>(BrepObjects, value, (VPGABrepObject brepObject, bool val) => { brepObject.UsingViewBasedTessellation = val; }); UpdateAndRepaint(); }
        }

        public double? ViewBasedTessellationChordHeightToleranceScale {
            get { return GetCommonValue<double, VPGABrepObject>(BrepObjects, (VPGABrepObject brepObject) => brepObject.ViewBasedTessellationChordHeightToleranceScale); }
            set { SetValues<double, VPGABrepObject>(BrepObjects, value, (VPGABrepObject brepObject, double val) => { brepObject.ViewBasedTessellationChordHeightToleranceScale = val; }); UpdateAndRepaint(); }
        }

        public bool? CreateMicroFillets {
            get { return GetCommonValue<bool, VPGABrepObject>(BrepObjects, (VPGABrepObject brepObject) => brepObject.CreateMicroFillets); }
            set { SetValues<bool, VPGABrepObject>(BrepObjects, value, (VPGABrepObject brepObject, bool val) => { brepObject.CreateMicroFillets = val; }); UpdateAndRepaint(); }
        }
        public double? MicroFilletSize {
            get { return GetCommonValue<double, VPGABrepObject>(BrepObjects, (VPGABrepObject brepObject) => brepObject.MicroFilletSize); }
            set { SetValues<double, VPGABrepObject>(BrepObjects, value, (VPGABrepObject brepObject, double val) => { brepObject.MicroFilletSize = val; }); UpdateAndRepaint(); }
        }
        public bool? PolygonPreviewOn {
            get { return GetCommonValue<bool, VPGABrepObject>(BrepObjects, (VPGABrepObject brepObject) => brepObject.PolygonPreviewOn); }
            set { SetValues<bool, VPGABrepObject>(BrepObjects, value, (VPGABrepObject brepObject, bool val) => { brepObject.PolygonPreviewOn = val; }); UpdateAndRepaint(); }
        }
        public bool? DrawBrepCurves {
            get { return GetCommonValue<bool, VPGABrepObject>(BrepObjects, (VPGABrepObject brepObject) => brepObject.DrawBrepCurves); }
            set { SetValues<bool, VPGABrepObject>(BrepObjects, value, (VPGABrepObject brepObject, bool val) => { brepObject.DrawBrepCurves = val; }); UpdateAndRepaint(); }
        }
        public IwTessPerformanceType? TessellationPerformance {
            get { return GetCommonValue<IwTessPerformanceType, VPGABrepObject>(BrepObjects, (VPGABrepObject brepObject) => brepObject.TessellationPerformance); }
            set { SetValues<IwTessPerformanceType, VPGABrepObject>(BrepObjects, value, (VPGABrepObject brepObject, IwTessPerformanceType val) => { brepObject.TessellationPerformance = val; }); UpdateAndRepaint(); }
        }
        public IwPolygonCreationType? PolygonCreationType {
            get { return GetCommonValue<IwPolygonCreationType, VPGABrepObject>(BrepObjects, (VPGABrepObject brepObject) => brepObject.PolygonCreationType); }
            set { SetValues<IwPolygonCreationType, VPGABrepObject>(BrepObjects, value, (VPGABrepObject brepObject, IwPolygonCreationType val) => { brepObject.PolygonCreationType = val; }); UpdateAndRepaint(); }
        }
        public SurfaceDisplayType? BrepDisplayType {
            get { return GetCommonValue<SurfaceDisplayType, VPGABrepObject>(BrepObjects, (VPGABrepObject brepObject) => brepObject.BrepDisplayType); }
            set { SetValues<SurfaceDisplayType, VPGABrepObject>(BrepObjects, value, (VPGABrepObject brepObject, SurfaceDisplayType val) => { brepObject.BrepDisplayType = val;  }); UpdateAndRepaint(); }
        }
        #endregion
    }
}

/*
 * A dialog that lets the user pick the length unit for an import and shows the model's X, Y and Z
 * extents beside the same extents converted into that unit. The constructor reads the document's
 * unit from the model document, preselects the matching list entry and fills both sets of size
 * labels. The Load handler then refreshes them from totalBBox, and every unit change writes the
 * chosen unit into the shared FBX and OBJ options and recomputes the converted sizes. Ok and
 * Cancel only set continueImport before closing, so the caller reads that field once the dialog
 * has closed.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Teltazo.SolidsSharp.Core;

namespace SolidWorksImporter
{
    public partial class UIImportOptions : FloatingWindow
    {
        public int selectedIndex;
        public bool continueImport;
        /// <summary>
        /// Public so the caller can supply the extents shown on Load; the constructor only
        /// initializes it.
        /// </summary>
        public IwExtent3d totalBBox;

        private SolidWorks.Interop.swconst.swLengthUnit_e documentUnits;
        private SolidWorks.Interop.sldworks.ModelDoc2 m_modDoc;
        /// <summary>
        /// Cache for the boundingBox property, which fills it on first use.
        /// </summary>
        private IwExtent3d m_boundingBox;
        public UIImportOptions(CheckBox linkedUIToggle, SolidWorks.Interop.sldworks.ModelDoc2 modDoc)
            : base(linkedUIToggle)
        {
            this.m_modDoc = modDoc;
            this.InitializeComponent();
            this.CenterToParent();

            totalBBox = new IwExtent3d();
            totalBBox.Init();

            continueImport = false;
            var docUnits = this.m_modDoc.GetUnits();
            // Only the first entry of the returned units array is used, taken as the length unit.
            documentUnits = (SolidWorks.Interop.swconst.swLengthUnit_e)docUnits[0];

            swUnitsLabel.Text = SwUtilities.GetUnitName(documentUnits);
            // The list index and the unit enum are treated as interchangeable elsewhere, so the
            // list's item order decides which unit each entry means.
            comboBox1.SelectedIndex = SwUtilities.GetUnitIndex(documentUnits);

            xLengthModelSizeLabel.Text = (this.boundingBox.Max.x - this.boundingBox.Min.x).ToString();
            yLengthModelSizeLabel.Text = (this.boundingBox.Max.y - this.boundingBox.Min.y).ToString();
            zLengthModelSizeLabel.Text = (this.boundingBox.Max.z - this.boundingBox.Min.z).ToString();
            ChangeScreenSizeLabels();
        }

        private Teltazo.VPGATopLevelObjects.VPGASubDObject subd
        {
            get
            {
                // An explicit cast, so it throws if the object being edited is not a subdivision
                // object.
                return (Teltazo.VPGATopLevelObjects.VPGASubDObject)Teltazo.VPGATopLevelObjects.Global.CurrentEditingObject;
            }
        }

        private IwExtent3d boundingBox
        {
            get
            {
                // The control mesh bounds are computed only while the cached extent is empty, and
                // are then reused on later reads.
                if (this.m_boundingBox.IsEmpty)
                {
                    this.m_boundingBox = new IwExtent3d();
                    this.m_boundingBox.Init();
                    subd.SubDExec.ControlMesh.CalculateBoundingBox(ref this.m_boundingBox);
                }
                return this.m_boundingBox;
            }
        }

        private double TruncateToSignificantDigits(double d, int digits)
        {

            if (d == 0)
                return 0;

            // Builds a power of ten so that dividing by it leaves the wanted digits before the
            // decimal point; for example 123.4567891 with 6 digits gives floor(2.09)+1-6 = -3, so
            // scale 0.001, truncation gives 123456, and the result is 123.456.
            double scale = Math.Pow(10, Math.Floor(Math.Log10(Math.Abs(d))) + 1 - digits);
            // Math.Truncate rounds toward zero, so negative inputs shrink in magnitude as positive
            // ones do.
            return scale * Math.Truncate(d / scale);
        }

        private void ChangeScreenSizeLabels()
        {

            double swMaxX = this.boundingBox.Max.x;
            double swMinX = this.boundingBox.Min.x;
            double swMaxY = this.boundingBox.Max.y;
            double swMinY = this.boundingBox.Min.y;
            double swMaxZ = this.boundingBox.Max.z;
            double swMinZ = this.boundingBox.Min.z;

            IwVector3d boxMax;
            IwVector3d boxMin;

            // Ratio of the value of 1 expressed in the document unit to the value of 1 in the
            // selected unit; it is 1 when both units match.
            double multVal = SwUtilities.IwToSwUnitValConvert(1, documentUnits, 15) /
                SwUtilities.IwToSwUnitValConvert(1, (SolidWorks.Interop.swconst.swLengthUnit_e)comboBox1.SelectedIndex, 15);


            // A uniform scale on the diagonal with 1 in the last slot, so both corners scale by
            // multVal and the extents scale by the same factor.
            IwMatrix scaleMatrix = new IwMatrix(4, 4);

            scaleMatrix[0, 0] = multVal;
            scaleMatrix[1, 1] = multVal;
            scaleMatrix[2, 2] = multVal;
            scaleMatrix[3, 3] = 1.0;
            boxMax = scaleMatrix.MultiplyVector3By4x4(totalBBox.Max);
            boxMin = scaleMatrix.MultiplyVector3By4x4(totalBBox.Min);

            xLengthScreenSizeLabel.Text = TruncateToSignificantDigits((boxMax.x - boxMin.x),6).ToString();
            yLengthScreenSizeLabel.Text = TruncateToSignificantDigits((boxMax.y - boxMin.y),6).ToString();
            zLengthScreenSizeLabel.Text = TruncateToSignificantDigits((boxMax.z - boxMin.z),6).ToString();
        }

        private void comboBox1_SelectedIndexChanged(object sender, EventArgs e)
        {
            selectedIndex = comboBox1.SelectedIndex;
            // The chosen unit is stored for both the FBX and OBJ paths, and the same is done on
            // Load so the options match the preselected unit even if it is never changed.
            GlobalOptionsWindow.s_options.FbxUnits = (SolidWorks.Interop.swconst.swLengthUnit_e)comboBox1.SelectedIndex;
            GlobalOptionsWindow.s_options.ObjUnits = (SolidWorks.Interop.swconst.swLengthUnit_e)comboBox1.SelectedIndex;
            ChangeScreenSizeLabels();
        }

        private void comboBox2_SelectedIndexChanged(object sender, EventArgs e)
        {

        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
        }

        private void okButton_Click(object sender, EventArgs e)
        {
            // Set before Close so the caller sees it as soon as the modal call returns.
            continueImport = true;
            this.Close();
        }

        private void cancelButton_Click(object sender, EventArgs e)
        {
            continueImport = false;
            this.Close();
        }

        private void importOpbionGroupBox_SizeChanged(object sender, EventArgs e)
        {
            int test = this.Size.Height;
        }

        private void UIImportOptions_Load(object sender, EventArgs e)
        {
            selectedIndex = comboBox1.SelectedIndex;
            GlobalOptionsWindow.s_options.FbxUnits = (SolidWorks.Interop.swconst.swLengthUnit_e)comboBox1.SelectedIndex;
            GlobalOptionsWindow.s_options.ObjUnits = (SolidWorks.Interop.swconst.swLengthUnit_e)comboBox1.SelectedIndex;

            double xMax = this.totalBBox.Max.x;
            double xMin = this.totalBBox.Min.x;

            double yMax = this.totalBBox.Max.y;
            double yMin = this.totalBBox.Min.y;

            double zMax = this.totalBBox.Max.z;
            double zMin = this.totalBBox.Min.z;

            // Runs after the constructor, so these totalBBox lengths replace the model-size text
            // set there from the mesh bounds.
            xLengthModelSizeLabel.Text = this.TruncateToSignificantDigits(xMax - xMin, 6).ToString();
            yLengthModelSizeLabel.Text =  this.TruncateToSignificantDigits(yMax - yMin, 6).ToString();
            zLengthModelSizeLabel.Text =  this.TruncateToSignificantDigits(zMax - zMin, 6).ToString();
            ChangeScreenSizeLabels();
        }

        private void swUnitsLabel_Click(object sender, EventArgs e)
        {

        }
    }
}

/*
 * Floating tool window that shows and edits the coordinates of the currently selected subdivision
 * vertices, one row each for X, Y and Z. UpdateSelection is the central entry point: it stores the
 * selection, converts internal coordinates to the document's length unit, fills the range labels
 * and number boxes, and returns a status string that depends on whether zero, one, two or more
 * vertices are selected. Editing a box or pressing its Apply button goes through MoveVertices,
 * which sends one move command that places every selected vertex on the typed coordinate for that
 * single axis. The m_updating flag separates value changes made by code from value changes made by
 * the user, and the selection array is shared between the display path and the move path.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGASubObjectCommands.Resources.Strings;
using SolidWorks.Interop.swconst;
using Teltazo.VPGATopLevelObjects;

namespace SolidWorksImporter
{
    public class UIVertexEditor : FloatingWindow
    {
        /// <summary>
        /// Length unit read by SwUtilities.CheckUnits. It is read again on every UpdateSelection
        /// call, so a change of document units shows up at the next selection update.
        /// </summary>
        swLengthUnit_e m_units;
        /// <summary>
        /// Vertex count from the last UpdateSelection call. The window title is rebuilt only when
        /// this count changes, and the count is stored even when updateControls is false.
        /// </summary>
        int m_vertCount;
        /// <summary>
        /// Array from the last UpdateSelection call. MoveVertices iterates it and the ValueChanged
        /// handlers pass it back in to refresh the display. It stays null until the first update.
        /// </summary>
        IwTArray<IwPolyVertex> m_selection;

        /// <summary>
        /// Set when the matching box gains focus and cleared by the first click on it, so that
        /// first click selects the whole text instead of only placing the caret.
        /// </summary>
        bool m_selectX = false;
        bool m_selectY = false;
        bool m_selectZ = false;

        /// <summary>
        /// Set while the boxes are filled from the selection, so those value changes are not applied.
        /// </summary>
        bool m_updating = false;

        /// <summary>
        /// Decimal places used for display and unit conversion. The designer's value of 5 is
        /// replaced because CheckUnits overwrites this field in the constructor and on every
        /// selection update.
        /// </summary>
        int m_sigFigs = 4;
        /// <summary>
        /// Decimal places shown while a box has focus, and the precision used when MoveVertices
        /// converts a typed value back to internal units.
        /// </summary>
        int m_editFigs = 4;

        /// <summary>
        /// InitializeComponent has to run before SetInitValues because that method touches the
        /// controls it creates, and CheckUnits has to run before it so DecimalPlaces gets the unit
        /// precision.
        /// </summary>
        public UIVertexEditor(CheckBox linkedUIToggle)
            : base(linkedUIToggle)
        {
            InitializeComponent();
            SwUtilities.CheckUnits(out m_units, out m_sigFigs);
            SetInitValues();
        }

        /// <summary>
        /// Same setup as the other constructor, with the window placed at the given screen
        /// position.
        /// </summary>
        public UIVertexEditor(CheckBox linkedUIToggle, int left, int top)
            : base(linkedUIToggle, left, top)
        {
            InitializeComponent();
            SwUtilities.CheckUnits(out m_units, out m_sigFigs);
            SetInitValues();
        }

        /// <summary>
        /// Sets the display precision on the three boxes, gives tooltips to the labels, boxes and
        /// Apply buttons, and turns off the two ParsedNumberBox focus options on all three boxes.
        /// </summary>
        private void SetInitValues()
        {
            nbXVal.DecimalPlaces = m_sigFigs;
            nbYVal.DecimalPlaces = m_sigFigs;
            nbZVal.DecimalPlaces = m_sigFigs;

            IwToolTip tooltip = new IwToolTip();
            tooltip.SetToolTip(lblX, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIVertEdit_XRange);
            tooltip.SetToolTip(lblY, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIVertEdit_YRange);
            tooltip.SetToolTip(lblZ, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIVertEdit_ZRange);

            tooltip.SetToolTip(nbXVal, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIVertEdit_XVal);
            tooltip.SetToolTip(nbYVal, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIVertEdit_YVal);
            tooltip.SetToolTip(nbZVal, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIVertEdit_ZVal);

            tooltip.SetToolTip(applyX, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIVertEdit_XApply);
            tooltip.SetToolTip(applyY, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIVertEdit_YApply);
            tooltip.SetToolTip(applyZ, Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIVertEdit_ZApply);

            nbXVal.AllowAutoFocus = false;
            nbYVal.AllowAutoFocus = false;
            nbZVal.AllowAutoFocus = false;

            nbXVal.ForceUpdateOnLostFocus = false;
            nbYVal.ForceUpdateOnLostFocus = false;
            nbZVal.ForceUpdateOnLostFocus = false;
        }

        /// <summary>
        /// Refresh used after an edit: it redraws the controls but keeps the current spin
        /// increments, so a move does not change the step size.
        /// </summary>
        private void UpdateSelection(IwTArray<IwPolyVertex> selectedVertices)
        {
            UpdateSelection(selectedVertices, false, true);
        }

        /// <summary>
        /// Returns a status line and, when updateControls is true, also updates the title, labels
        /// and boxes; updateIncrement additionally resets the spin steps. Zero vertices gives a
        /// status of two spaces and clears everything to zero. One vertex shows its exact
        /// coordinates. Two or more vertices show per-axis min/max ranges and fill a box only when
        /// all vertices share that coordinate.
        /// </summary>
        public string UpdateSelection(IwTArray<IwPolyVertex> selectedVertices, bool updateIncrement = true, bool updateControls = true)
        {
            m_selection = selectedVertices;

            if (m_vertCount != selectedVertices.Size)
            {
                m_vertCount = selectedVertices.Size;

                if (updateControls)
                {
                    if (m_vertCount == 1)
                        Text = CommandStrings.UIVertEdit_1VertSel;
                    else
                        Text = " " + m_vertCount + CommandStrings.UIVertEdit_VertsSel;
                    Text += CommandStrings.UIVertEdit_SelVertEditor;
                }
            }
            SwUtilities.CheckUnits(out m_units, out m_sigFigs);

            string status = "";

            // With an empty selection the labels show the converted zero and the boxes are reset
            // to 0.
            if (m_vertCount == 0)
            {
                status = "  ";

                if (updateControls)
                {
                    string zero = SwUtilities.IwToSwUnitConvert(0, m_units, m_sigFigs).ToString();
                    string x = zero;
                    string y = zero;
                    lblX.Text = "[ " + zero + " ]";
                    lblY.Text = "[ " + x + " ]";
                    lblZ.Text = "[ " + y + " ]";
                    nbXVal.Text = "0.0";
                    nbYVal.Text = "0.0";
                    nbZVal.Text = "0.0";
                    nbXVal.Value = 0;
                    nbYVal.Value = 0;
                    nbZVal.Value = 0;
                }
            }
            else if (m_vertCount != 1)
            {
                // Each extent is initialised empty and then widened by AddValue with every
                // vertex's coordinate, which gives the per-axis min and max of the selection.
                IwExtent1d xRng = new IwExtent1d();
                xRng.Init();
                IwExtent1d yRng = new IwExtent1d();
                yRng.Init();
                IwExtent1d zRng = new IwExtent1d();
                zRng.Init();

                for (int i = 0; i < m_vertCount; i++)
                {
                    IwPolyVertex v = selectedVertices[i];

                    xRng.AddValue(v.Point.x);
                    yRng.AddValue(v.Point.y);
                    zRng.AddValue(v.Point.z);
                }

                // The converted maxima serve two uses: as the spin increment basis, and as the
                // value shown when all vertices share that coordinate.
                double xMax = SwUtilities.IwToSwUnitValConvert(xRng.Max, m_units, m_sigFigs);
                double yMax = SwUtilities.IwToSwUnitValConvert(yRng.Max, m_units, m_sigFigs);
                double zMax = SwUtilities.IwToSwUnitValConvert(zRng.Max, m_units, m_sigFigs);

                // Numeric pairs in the order xMin, xMax, yMin, yMax, zMin, zMax. They are used
                // only for the status line of three or more vertices.
                double[] mmValues = new double[6];
                ConvertRange(xRng, out mmValues[0], out mmValues[1]);
                ConvertRange(yRng, out mmValues[2], out mmValues[3]);
                ConvertRange(zRng, out mmValues[4], out mmValues[5]);

                // For example, converted ranges X 1..3, Y 0..0 and Z 2..5 give the status "    X[1
                // - 3]  Y[0 - 0]  Z[2 - 5];".
                if (m_vertCount > 2)
                {
                    System.Text.StringBuilder sb = new System.Text.StringBuilder();

                    sb.Append("  ");

                    for (int i = 0; i < 6; i += 2)
                    {
                        if (i == 0)
                            sb.Append("  X");
                        else if (i == 2)
                            sb.Append("  Y");
                        else if (i == 4)
                            sb.Append("  Z");

                        sb.Append("[");
                        sb.Append(mmValues[i]);
                        sb.Append(" - ");
                        sb.Append(mmValues[i + 1]);
                        sb.Append("]");
                    }
                    sb.Append(";");
                    status = sb.ToString();
                }

                // With two vertices the status gives the distance between their stored points,
                // plus a "Precise" distance and absolute per-axis deltas taken from their
                // limit-surface points. For example, limit points (1,2,3) and (4,0,3) give deltas
                // 3, 2, 0 and a distance of about 3.606 before unit conversion.
                if (m_vertCount == 2)
                {
                    IwVector3d pt0 = IwSSExec.EvaluatePointOnLimit(selectedVertices[0]);
                    IwVector3d pt1 = IwSSExec.EvaluatePointOnLimit(selectedVertices[1]);
                    IwVector3d pt = pt1 - pt0;
                    pt.x = Math.Abs(pt.x);
                    pt.y = Math.Abs(pt.y);
                    pt.z = Math.Abs(pt.z);

                    string xD = SwUtilities.IwToSwUnitConvert(pt.x, m_units, m_sigFigs).ToString();
                    string yD = SwUtilities.IwToSwUnitConvert(pt.y, m_units, m_sigFigs).ToString();
                    string zD = SwUtilities.IwToSwUnitConvert(pt.z, m_units, m_sigFigs).ToString();

                    var dist = pt0.DistanceBetween(pt1);

                    var lengthString = SwUtilities.IwToSwUnitConvert(selectedVertices[0].Point.DistanceBetween(selectedVertices[1].Point), m_units, m_sigFigs);
                    var floatingLength = SwUtilities.IwToSwUnitConvert(dist, m_units, m_sigFigs);

                    status += " Distance = " + lengthString + " Precise = " + floatingLength + " X,Y,Z Delta = " + xD + ", " + yD + ", " + zD;
                }

                // Two vertices also reach this block, so their boxes follow the same
                // shared-coordinate rule as larger selections.
                if (updateControls)
                {
                    if (updateIncrement)
                    {
                        SetIncrement(this.nbXVal, xMax);
                        SetIncrement(this.nbYVal, yMax);
                        SetIncrement(this.nbZVal, zMax);
                    }

                    // The same ranges as strings, so UpdateCoordinateText can pad them into
                    // aligned label text.
                    string[] strRng = new string[6];
                    ConvertRange(xRng, out strRng[0], out strRng[1]);
                    ConvertRange(yRng, out strRng[2], out strRng[3]);
                    ConvertRange(zRng, out strRng[4], out strRng[5]);
                    string xR;
                    string yR;
                    string zR;
                    UpdateCoordinateText(strRng, out xR, out yR, out zR);

                    lblX.Text = xR;
                    lblY.Text = yR;
                    lblZ.Text = zR;

                    //Show the shared coordinate if the selected extent range is empty
                    m_updating = true;
                    // The test uses the unconverted extent with a tolerance of 1e-12. When every
                    // vertex has the same coordinate the box shows it; otherwise the text is
                    // emptied, which also makes the Apply handler skip that axis.
                    if (Math.Abs(xRng.Max - xRng.Min) <= 1e-12)
                        nbXVal.Value = (decimal)xMax;
                    else
                        nbXVal.Text = "";

                    if (Math.Abs(yRng.Max - yRng.Min) <= 1e-12)
                        nbYVal.Value = (decimal)yMax;
                    else
                        nbYVal.Text = "";

                    if (Math.Abs(zRng.Max - zRng.Min) <= 1e-12)
                        nbZVal.Value = (decimal)zMax;
                    else
                        nbZVal.Text = "";
                    m_updating = false;

                }
            }
            else
            {
                // For one vertex, the status shows both its stored point and its point evaluated
                // on the limit surface, while the labels and boxes use only the stored point.
                IwVector3d pnt = selectedVertices[0].Point;
                IwVector3d pntLimit = IwSSExec.EvaluatePointOnLimit(selectedVertices[0]);

                double xInLimit = SwUtilities.IwToSwUnitValConvert(pntLimit.x, m_units, m_sigFigs);
                double yInLimit = SwUtilities.IwToSwUnitValConvert(pntLimit.y, m_units, m_sigFigs);
                double zInLimit = SwUtilities.IwToSwUnitValConvert(pntLimit.z, m_units, m_sigFigs);

                double x = SwUtilities.IwToSwUnitValConvert(pnt.x, m_units, m_sigFigs);
                double y = SwUtilities.IwToSwUnitValConvert(pnt.y, m_units, m_sigFigs);
                double z = SwUtilities.IwToSwUnitValConvert(pnt.z, m_units, m_sigFigs);

                status = " " + BuildStatusString(x, y, z) + "  Precise: " + BuildStatusString(xInLimit, yInLimit, zInLimit);

                if (updateControls)
                {
                    string xR = SwUtilities.IwToSwUnitConvert(pnt.x, m_units, m_sigFigs).ToString();
                    string yR = SwUtilities.IwToSwUnitConvert(pnt.y, m_units, m_sigFigs).ToString();
                    string zR = SwUtilities.IwToSwUnitConvert(pnt.z, m_units, m_sigFigs).ToString();

                    lblX.Text = "[ " + xR + " ]";
                    lblY.Text = "[ " + yR + " ]";
                    lblZ.Text = "[ " + zR + " ]";

                    // The guard keeps these programmatic assignments from firing ValueChanged,
                    // which would move the vertex to the value it already has and then call
                    // UpdateSelection again.
                    m_updating = true;
                    nbXVal.Value = Convert.ToDecimal(x);
                    nbYVal.Value = Convert.ToDecimal(y);
                    nbZVal.Value = Convert.ToDecimal(z);
                    m_updating = false;

                    if (updateIncrement)
                    {
                        SetIncrement(this.nbXVal, x);
                        SetIncrement(this.nbYVal, y);
                        SetIncrement(this.nbZVal, z);
                    }
                }
            }

            return status;
        }

        /// <summary>
        /// Builds a status line through the shared editor window instance rather than this object,
        /// with increments and controls left untouched. That instance's stored selection and count
        /// are still replaced.
        /// </summary>
        public string GetStatusString(IwTArray<IwPolyVertex> selectedVertices)
        {
            return SubdivisionEditor.Addin.SubDEditor.VertexEditorWindow.UpdateSelection(selectedVertices, false, false);
        }

        /// <summary>
        /// Formats three already-converted strings as "    Coordinate (x, y, z)".
        /// </summary>
        private string BuildStatusString(string x, string y, string z)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append("    Coordinate (");
            sb.Append(x);
            sb.Append(", ");
            sb.Append(y);
            sb.Append(", ");
            sb.Append(z);
            sb.Append(")");

            return sb.ToString();
        }

        private string BuildStatusStringLength(string length)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append("    Distance Between Points = ");
            sb.Append(length);
            return sb.ToString();
        }

        /// <summary>
        /// Formats numeric coordinates as "(x, y, z)"; for example 1.5, 2 and 0 give "(1.5, 2, 0)".
        /// </summary>
        private string BuildStatusString(double x, double y, double z)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append("(");
            sb.Append(x);
            sb.Append(", ");
            sb.Append(y);
            sb.Append(", ");
            sb.Append(z);
            sb.Append(")");

            return sb.ToString();
        }

        /// <summary>
        /// The spin step is one tenth of the coordinate's magnitude, with a floor of 0.01. For
        /// example, 250 gives 25, -40 gives 4, and 0.05 gives 0.01.
        /// </summary>
        private void SetIncrement(ParsedNumberBox numberBox, double val)
        {
            val = Math.Abs(val);
            numberBox.Increment = (decimal)Math.Max(val * 0.1, .01);    //  1 / 10th of the value, minimum is 1 / 100th
        }

        /// <summary>
        /// String form of a converted range, used to build label text.
        /// </summary>
        private void ConvertRange(IwExtent1d range, out string min, out string max)
        {
            min = SwUtilities.IwToSwUnitConvert(range.Min, m_units, m_sigFigs).ToString();
            max = SwUtilities.IwToSwUnitConvert(range.Max, m_units, m_sigFigs).ToString();
        }

        /// <summary>
        /// Numeric form of a converted range, used to build the status text.
        /// </summary>
        private void ConvertRange(IwExtent1d range, out double min, out double max)
        {
            min = SwUtilities.IwToSwUnitValConvert(range.Min, m_units, m_sigFigs);
            max = SwUtilities.IwToSwUnitValConvert(range.Max, m_units, m_sigFigs);
        }

        /// <summary>
        /// Expects six strings in min/max order per axis. Each minimum is padded on the right and
        /// each maximum on the left to a common width, so the "to" lines up across the X, Y and Z
        /// labels.
        /// </summary>
        private void UpdateCoordinateText(string[] ranges, out string x, out string y, out string z)
        {
            x = "";
            y = "";
            z = "";

            int maxLength = 0;
            for (int i = 0; i < ranges.Length; i++)
            {
                if (ranges[i].Length > maxLength)
                    maxLength = ranges[i].Length;
            }
            // The width is one more than the longest string. For example, with "1.5" and "10" as
            // the longest strings the width is 4, and X 1.5..10 becomes "[ 1.5  to   10 ]".
            maxLength++;

            for (int i = 0; i < 6; i += 2)
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();

                sb.Append("[ ");
                sb.Append(ranges[i]);
                for (int x1 = ranges[i].Length; x1 < maxLength; x1++)
                    sb.Append(" ");
                sb.Append(" to ");
                for (int x1 = ranges[i + 1].Length; x1 < maxLength; x1++)
                    sb.Append(" ");
                sb.Append(ranges[i + 1]);
                sb.Append(" ]");

                if (i == 0)
                    x = sb.ToString();
                else if (i == 2)
                    y = sb.ToString();
                else
                    z = sb.ToString();
            }
        }

        /// <summary>
        /// While the X box has focus, pressing Enter clicks applyX and the box shows m_editFigs
        /// decimal places.
        /// </summary>
        private void nbXVal_Enter(object sender, EventArgs e)
        {
            m_selectX = true;
            AcceptButton = applyX;
            nbXVal.DecimalPlaces = m_editFigs;
        }

        /// <summary>
        /// Leaving the box removes the accept button and restores the display precision.
        /// </summary>
        private void nbXVal_Leave(object sender, EventArgs e)
        {
            m_selectX = false;
            AcceptButton = null;
            nbXVal.DecimalPlaces = m_sigFigs;
        }

        /// <summary>
        /// Also selects the current value text as the box gains focus.
        /// </summary>
        private void nbYVal_Enter(object sender, EventArgs e)
        {
            m_selectY = true;
            AcceptButton = applyY;
            nbYVal.DecimalPlaces = m_editFigs;
            nbYVal.TextBox.Select(0, nbYVal.Value.ToString().Length);
        }

        private void nbYVal_Leave(object sender, EventArgs e)
        {
            m_selectY = false;
            AcceptButton = null;
            nbYVal.DecimalPlaces = m_sigFigs;
        }

        private void nbZVal_Enter(object sender, EventArgs e)
        {
            m_selectZ = true;
            AcceptButton = applyZ;
            nbZVal.DecimalPlaces = m_editFigs;
            nbZVal.TextBox.Select(0, nbZVal.Value.ToString().Length);
        }

        private void nbZVal_Leave(object sender, EventArgs e)
        {
            m_selectZ = false;
            AcceptButton = null;
            nbZVal.DecimalPlaces = m_sigFigs;
        }

        /// <summary>
        /// An empty text means the selection has no shared X, so nothing is moved. The value is
        /// read from Value rather than Text, and any exception from parsing or moving is swallowed.
        /// </summary>
        private void applyX_Click(object sender, EventArgs e)
        {
            try
            {
                if (nbXVal.Text.Length > 0)
                {
                    double x;
                    double.TryParse(nbXVal.Value.ToString(), out x);

                    MoveVertices(x, IwAxisType.eAxisTypeX);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Same flow as the X handler, for the Y axis.
        /// </summary>
        private void applyY_Click(object sender, EventArgs e)
        {
            try
            {
                if (nbYVal.Text.Length > 0)
                {
                    double y;
                    double.TryParse(nbYVal.Value.ToString(), out y);

                    MoveVertices(y, IwAxisType.eAxisTypeY);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Same flow as the X handler, for the Z axis.
        /// </summary>
        private void applyZ_Click(object sender, EventArgs e)
        {
            try
            {
                if (nbZVal.Text.Length > 0)
                {
                    double z;
                    double.TryParse(nbZVal.Value.ToString(), out z);
                    MoveVertices(z, IwAxisType.eAxisTypeZ);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The typed value is an absolute target on one axis. Each vertex gets a delta equal to the
        /// target minus its current coordinate on that axis, keyed by UniqueId; for example, target
        /// x 5 and vertex x 2 give the delta (3,0,0). Nothing happens unless the current editing
        /// object is a VPGASubDObject with a SubDExec.
        /// </summary>
        private void MoveVertices(double location, IwAxisType axis)
        {
            // Converts from document units back to internal units, using the editing precision
            // rather than the display precision.
            location = SwUtilities.SwToIwUnitValConvert(location, m_units, m_editFigs);

            VPGASubDObject obj = Global.CurrentEditingObject as VPGASubDObject;
            if (obj != null)
            {
                SubDExecutive subDExec = obj.SubDExec;

                if (subDExec != null)
                {
                    Dictionary<int, IwVector3d> moveData = new Dictionary<int, IwVector3d>();
                    for (int i = 0; i < m_selection.Size; i++)
                    {
                        IwPolyVertex vert = m_selection[i];

                        IwVector3d translationDelta;
                        if (axis == IwAxisType.eAxisTypeX)
                            translationDelta = new IwVector3d(location - vert.Point.x, 0, 0);
                        else if (axis == IwAxisType.eAxisTypeY)
                            translationDelta = new IwVector3d(0, location - vert.Point.y, 0);
                        else
                            translationDelta = new IwVector3d(0, 0, location - vert.Point.z);

                        // Dictionary.Add throws on a repeated id, and the exception propagates to
                        // the Apply handler's catch.
                        moveData.Add(vert.UniqueId, translationDelta);
                    }

                    // All vertex moves go out as a single command.
                    TopoMoveVerticesCmd cmd = new TopoMoveVerticesCmd(subDExec, moveData);
                    cmd.Send();

                    // The gizmo is re-snapped only when the active command mode is the sub-object
                    // selection mode; otherwise the cast yields null and the call is skipped.
                    var mode = ((AbstractGeomObject)obj).CommandModeManager.CurrentCommandMode as VPGASubObjectSelectionCmdMode;
                    mode?.SnapGizmoPlacementToSelection(false, false);
                    SubdivisionEditor.Addin.SubDEditor.Redraw();
                }
            }
        }

        /// <summary>
        /// Only the first click after the box gains focus selects all of its text; later clicks
        /// behave normally.
        /// </summary>
        private void nbXVal_Click(object sender, EventArgs e)
        {
            if (m_selectX)
            {
                m_selectX = false;
                nbXVal.TextBox.Select(0, nbXVal.Text.Length);
            }
        }

        private void nbYVal_Click(object sender, EventArgs e)
        {
            if (m_selectY)
            {
                m_selectY = false;
                nbYVal.TextBox.Select(0, nbYVal.Text.Length);
            }
        }

        private void nbZVal_Click(object sender, EventArgs e)
        {
            if (m_selectZ)
            {
                m_selectZ = false;
                nbZVal.TextBox.Select(0, nbZVal.Text.Length);
            }
        }

        /// <summary>
        /// Values set by code are ignored through m_updating. A user change moves the vertices at
        /// once and then refreshes the display while keeping the spin increments.
        /// </summary>
        private void nbXVal_ValueChanged(object sender, EventArgs e)
        {
            if (m_updating)
                return;
            applyX_Click(null, null);
            UpdateSelection(m_selection);
        }

        private void nbYVal_ValueChanged(object sender, EventArgs e)
        {
            if (m_updating)
                return;
            applyY_Click(null, null);
            UpdateSelection(m_selection);
        }

        private void nbZVal_ValueChanged(object sender, EventArgs e)
        {
            if (m_updating)
                return;
            applyZ_Click(null, null);
            UpdateSelection(m_selection);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.label8 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.applyZ = new System.Windows.Forms.Button();
            this.lblZ = new System.Windows.Forms.Label();
            this.label6 = new System.Windows.Forms.Label();
            this.nbZVal = new ParsedNumberBox();
            this.applyX = new System.Windows.Forms.Button();
            this.lblX = new System.Windows.Forms.Label();
            this.label10 = new System.Windows.Forms.Label();
            this.nbXVal = new ParsedNumberBox();
            this.applyY = new System.Windows.Forms.Button();
            this.lblY = new System.Windows.Forms.Label();
            this.label7 = new System.Windows.Forms.Label();
            this.nbYVal = new ParsedNumberBox();
            ((System.ComponentModel.ISupportInitialize)(this.nbZVal)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.nbXVal)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.nbYVal)).BeginInit();
            this.SuspendLayout();
            // 
            // label8
            // 
            this.Font = SwUtilities.GetDialogFont();

            int nbLineOffset = 20;
            int yLineOffset = 50;
            int zLineOffset = yLineOffset + yLineOffset - 20;

            this.label8.AutoSize = true;
            this.label8.Location = new System.Drawing.Point(277, 9);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(153, 13);
            this.label8.TabIndex = 10;
            this.label8.Text = Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIVertEdit_SetCoordEachVert;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(13, 9);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(94, 13);
            this.label1.TabIndex = 14;
            this.label1.Text = Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIVertEdit_CoordRange;
            // 
            // applyZ
            // 
            this.applyZ.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.applyZ.Location = new System.Drawing.Point(422, 13 + zLineOffset);
            this.applyZ.Name = "applyZ";
            this.applyZ.Size = new System.Drawing.Size(59, 23);
            this.applyZ.TabIndex = 5;
            this.applyZ.Text = Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.Apply;
            this.applyZ.UseVisualStyleBackColor = true;
            this.applyZ.Click += new System.EventHandler(this.applyZ_Click);
            // 
            // lblZ
            // 
            this.lblZ.AutoSize = true;
            this.lblZ.Font = new System.Drawing.Font("Consolas", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblZ.Location = new System.Drawing.Point(33, 21 + zLineOffset);
            this.lblZ.Name = "lblZ";
            this.lblZ.Size = new System.Drawing.Size(37, 13);
            this.lblZ.TabIndex = 13;
            this.lblZ.Text = "[ 0 ]";
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label6.Location = new System.Drawing.Point(10, 21 + zLineOffset);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(17, 13);
            this.label6.TabIndex = 12;
            this.label6.Text = "Z:";
            // 
            // nbZVal
            // 
            this.nbZVal.Increment = new decimal(new int[] {
            1,
            0,
            0,
            196608});
            this.nbZVal.Location = new System.Drawing.Point(272, 15 + zLineOffset);
            this.nbZVal.Maximum = new decimal(new int[] {
            1000000,
            0,
            0,
            0});
            this.nbZVal.Minimum = new decimal(new int[] {
            1000000,
            0,
            0,
            -2147483648});
            this.nbZVal.Name = "nbZVal";
            this.nbZVal.Size = new System.Drawing.Size(144, 21);
            this.nbZVal.TabIndex = 4;
            this.nbZVal.ValueChanged += new System.EventHandler(this.nbZVal_ValueChanged);
            this.nbZVal.Click += new System.EventHandler(this.nbZVal_Click);
            this.nbZVal.Enter += new System.EventHandler(this.nbZVal_Enter);
            this.nbZVal.Leave += new System.EventHandler(this.nbZVal_Leave);
            this.nbZVal.DecimalPlaces = 5;
            // 
            // applyX
            // 
            this.applyX.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.applyX.Location = new System.Drawing.Point(422, 15 + nbLineOffset);
            this.applyX.Name = "applyX";
            this.applyX.Size = new System.Drawing.Size(59, 23);
            this.applyX.TabIndex = 1;
            this.applyX.Text = Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.Apply;
            this.applyX.UseVisualStyleBackColor = true;
            this.applyX.Click += new System.EventHandler(this.applyX_Click);
            // 
            // lblX
            // 
            this.lblX.AutoSize = true;
            this.lblX.Font = new System.Drawing.Font("Consolas", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblX.Location = new System.Drawing.Point(33, 18 + nbLineOffset);
            this.lblX.Name = "lblX";
            this.lblX.Size = new System.Drawing.Size(37, 13);
            this.lblX.TabIndex = 11;
            this.lblX.Text = "[ 0 ]";
            // 
            // label10
            // 
            this.label10.AutoSize = true;
            this.label10.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label10.Location = new System.Drawing.Point(10, 18 + nbLineOffset);
            this.label10.Name = "label10";
            this.label10.Size = new System.Drawing.Size(17, 13);
            this.label10.TabIndex = 10;
            this.label10.Text = "X:";
            // 
            // nbXVal
            // 
            this.nbXVal.Increment = new decimal(new int[] {
            1,
            0,
            0,
            196608});
            this.nbXVal.Location = new System.Drawing.Point(272, 15 + nbLineOffset);
            this.nbXVal.Maximum = new decimal(new int[] {
            1000000,
            0,
            0,
            0});
            this.nbXVal.Minimum = new decimal(new int[] {
            1000000,
            0,
            0,
            -2147483648});
            this.nbXVal.Name = "nbXVal";
            this.nbXVal.Size = new System.Drawing.Size(144, 21);
            this.nbXVal.TabIndex = 0;
            this.nbXVal.ValueChanged += new System.EventHandler(this.nbXVal_ValueChanged);
            this.nbXVal.Click += new System.EventHandler(this.nbXVal_Click);
            this.nbXVal.Enter += new System.EventHandler(this.nbXVal_Enter);
            this.nbXVal.Leave += new System.EventHandler(this.nbXVal_Leave);
            this.nbXVal.DecimalPlaces = 5;
            // 
            // applyY
            // 
            this.applyY.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.applyY.Location = new System.Drawing.Point(422, 15 + yLineOffset);
            this.applyY.Name = "applyY";
            this.applyY.Size = new System.Drawing.Size(59, 23);
            this.applyY.TabIndex = 3;
            this.applyY.Text = Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.Apply;
            this.applyY.UseVisualStyleBackColor = true;
            this.applyY.Click += new System.EventHandler(this.applyY_Click);
            // 
            // lblY
            // 
            this.lblY.AutoSize = true;
            this.lblY.Font = new System.Drawing.Font("Consolas", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblY.Location = new System.Drawing.Point(33, 18 + yLineOffset);
            this.lblY.Name = "lblY";
            this.lblY.Size = new System.Drawing.Size(37, 13);
            this.lblY.TabIndex = 12;
            this.lblY.Text = "[ 0 ]";
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label7.Location = new System.Drawing.Point(10, 18 + yLineOffset);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(17, 13);
            this.label7.TabIndex = 11;
            this.label7.Text = "Y:";
            // 
            // nbYVal
            // 
            this.nbYVal.Increment = new decimal(new int[] {
            1,
            0,
            0,
            196608});
            this.nbYVal.Location = new System.Drawing.Point(272, 15 + yLineOffset);
            this.nbYVal.Maximum = new decimal(new int[] {
            1000000,
            0,
            0,
            0});
            this.nbYVal.Minimum = new decimal(new int[] {
            1000000,
            0,
            0,
            -2147483648});
            this.nbYVal.Name = "nbYVal";
            this.nbYVal.Size = new System.Drawing.Size(144, 21);
            this.nbYVal.TabIndex = 2;
            this.nbYVal.ValueChanged += new System.EventHandler(this.nbYVal_ValueChanged);
            this.nbYVal.Click += new System.EventHandler(this.nbYVal_Click);
            this.nbYVal.Enter += new System.EventHandler(this.nbYVal_Enter);
            this.nbYVal.Leave += new System.EventHandler(this.nbYVal_Leave);
            this.nbYVal.DecimalPlaces = 5;
            // 
            // UIVertexEditor
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(525, 220);
            this.Size = new System.Drawing.Size(525, 220);
            this.Controls.Add(this.applyZ);
            this.Controls.Add(this.lblZ);
            this.Controls.Add(this.label6);
            this.Controls.Add(this.nbZVal);
            this.Controls.Add(this.applyX);
            this.Controls.Add(this.lblX);
            this.Controls.Add(this.label10);
            this.Controls.Add(this.nbXVal);
            this.Controls.Add(this.applyY);
            this.Controls.Add(this.lblY);
            this.Controls.Add(this.label7);
            this.Controls.Add(this.nbYVal);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.label8);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.KeyPreview = true;
            this.Name = "UIVertexEditor";
            this.ShowIcon = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIVertEdit_0VertsSel;
            this.TopMost = true;
            ((System.ComponentModel.ISupportInitialize)(this.nbZVal)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.nbXVal)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.nbYVal)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.Label label8;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button applyZ;
        private System.Windows.Forms.Label lblZ;
        private System.Windows.Forms.Label label6;
        private ParsedNumberBox nbZVal;
        private System.Windows.Forms.Button applyX;
        private System.Windows.Forms.Label lblX;
        private System.Windows.Forms.Label label10;
        private ParsedNumberBox nbXVal;
        private System.Windows.Forms.Button applyY;
        private System.Windows.Forms.Label lblY;
        private System.Windows.Forms.Label label7;
        private ParsedNumberBox nbYVal;
        private System.ComponentModel.IContainer components;

        #endregion
    }
}

/*
 * A settings panel for the subdivision editor's display. Each control's change handler sends its
 * value to the IwgfxInterface renderer, sometimes also to Global.PlatformSettings, and then asks
 * SubdivisionEditor.Addin.SubDEditor to redraw. It covers transparency, zebra stripes on the
 * edited object's shaded meshes, stripe count and direction, light position and ambient light
 * level. The handlers keep no state of their own, so the controls' values are the only record of
 * the choices.
 */
using System;
using System.Windows.Forms;

using SolidWorksTools;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorksImporter.Resources;
using Teltazo.OpenGL;
using SubdivisionEditor;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SolidsSharp.Core;

namespace SolidWorksImporter
{
    public partial class UIShaderSettings : SwUserControl
    {
        public static IwColor CoolMaterialColor = new IwColor(255, 220, 240, 250);
        public static IwColor WarmMaterialColor = new IwColor(255, 238, 232, 170);

        public UIShaderSettings()
        {
            InitializeComponent();
            // Set after InitializeComponent so the add-in's background colour replaces whatever
            // the designer resources applied.
            this.BackColor = SubdivisionEditor.Addin.backColor;
        }

        private void transCheck_CheckedChanged(object sender, EventArgs e)
        {
            bool checkd = transCheck.Checked;
            transVal.Enabled = checkd;
            // Transparency is switched on or off together with the enabled state of the value box.
            // When it is on, the current value is sent at once, because transVal only reports
            // changes.
            IwgfxInterface.EnableTransparency(checkd, false);
            if (checkd)
            {
                float t= 1.0f;
                if (float.TryParse(transVal.Value.ToString(), out t))
                {
                    // transVal runs from 0 to 0.95 in steps of 0.05, with 0.20 preset. The
                    // renderer receives one minus that value, so 0.20 becomes 0.8, and 1.0 is sent
                    // if parsing fails.
                    IwgfxInterface.SetTransparency(1.0f-t);
                }
                else
                {
                    IwgfxInterface.SetTransparency(1.0f);
                }
            }
            SubdivisionEditor.Addin.SubDEditor.Redraw();
        }

        private void transVal_ValueChanged(object sender, EventArgs e)
        {
            float t = 1.0f;
            // Sends the same value as the check box handler, and does so whether or not
            // transparency is currently on.
            if (float.TryParse(transVal.Value.ToString(), out t))
            {
                IwgfxInterface.SetTransparency(1.0f - t);
            }
            else
            {
                IwgfxInterface.SetTransparency(1.0f);
            }
            SubdivisionEditor.Addin.SubDEditor.Redraw();
        }

        private void zebraEnable_CheckedChanged(object sender, EventArgs e)
        {

            bool checkd = zebraEnable.Checked;


            // Only acts when the object being edited is a VPGASubDObject that has a graphics
            // cache. Otherwise the meshes are left alone and no redraw happens, but the stripe
            // controls below still follow the check box.
            VPGASubDObject subd = (Global.CurrentEditingObject as VPGASubDObject);
            if (subd != null && subd.GraphicCache != null)
            {
                foreach (AbsGraphicsCacheMesh aCache in subd.GraphicCache.MeshCaches)
                {
                    // Only shaded OpenGL cache meshes switch between the zebra and shaded effects;
                    // other cache types keep their material.
                    OglShadedGraphicsCacheMesh shadedCache = aCache as OglShadedGraphicsCacheMesh;
                    if (shadedCache != null)
                    {
                        if (checkd)
                        {
                            shadedCache.Mesh.SetAllToMaterial(BuiltInEffects.OGL_ZEBRA_EFFECT);
                        }
                        else
                        {
                            shadedCache.Mesh.SetAllToMaterial(BuiltInEffects.OGL_SHADED_EFFECT);
                        }
                    }
                }
                SubdivisionEditor.Addin.SubDEditor.Redraw();
            }
            label1.Enabled = checkd; numericUpDown1.Enabled = checkd;
            vertRdo.Enabled = checkd; horizRdo.Enabled = checkd;


        }

        private void numericUpDown1_ValueChanged(object sender, EventArgs e)
        {
            int t = 10;
            // numericUpDown1 has no decimals and a minimum of 1, with 10 preset, so its text
            // parses as a whole number. The count is stored in the platform settings and then sent
            // to the renderer.
            if (int.TryParse(numericUpDown1.Value.ToString(), out t))
            {
                Global.PlatformSettings.ZebraStripeCount = t;
                IwgfxInterface.UpdateZebraLineCount(t);
                SubdivisionEditor.Addin.SubDEditor.Redraw();
            }
        }

        private void vertRdo_CheckedChanged(object sender, EventArgs e)
        {
            // Both radio handlers act only when their button becomes checked. Each unchecks the
            // other, stores the direction and sends 0 for vertRdo or 1 for horizRdo.
            if (vertRdo.Checked)
            {
                Global.PlatformSettings.ZebraVerticalStripes = true;
                horizRdo.Checked = false;
                IwgfxInterface.UpdateZebraOrientation(0);
                SubdivisionEditor.Addin.SubDEditor.Redraw();
            }
        }

        private void horizRdo_CheckedChanged(object sender, EventArgs e)
        {
            if (horizRdo.Checked)
            {
                Global.PlatformSettings.ZebraVerticalStripes = false;
                vertRdo.Checked = false;
                IwgfxInterface.UpdateZebraOrientation(1);
                SubdivisionEditor.Addin.SubDEditor.Redraw();
            }
        }

        private void comboBox1_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Index 1 puts the light at (0, 1, 1) and index 2 at (0, -1, 1). Any other index,
            // including -1 for no selection, puts it at (0, 0, 1).
            if (comboBox1.SelectedIndex == 1)
            {
                IwgfxInterface.SetLightPosition(new IwVector3d(0, 1, 1));
            }
            else if (comboBox1.SelectedIndex == 2)
            {
                IwgfxInterface.SetLightPosition(new IwVector3d(0, -1, 1));
            }
            else
            {
                IwgfxInterface.SetLightPosition(new IwVector3d(0, 0, 1));
            }
            SubdivisionEditor.Addin.SubDEditor.Redraw();
        }

        private void trackBar1_Scroll(object sender, EventArgs e)
        {
            double val;
            // The track bar runs from 0 to 20. Dividing by 100 gives a grey ambient level from 0
            // to 0.2, so a value of 10 becomes (0.1, 0.1, 0.1).
            if (double.TryParse(trackBar1.Value.ToString(), out val))
            {
                val = val/100.0;
                IwgfxInterface.SetAmbientLight(new IwVector3d(val, val, val));
                SubdivisionEditor.Addin.SubDEditor.Redraw();
            }
        }
    }

}

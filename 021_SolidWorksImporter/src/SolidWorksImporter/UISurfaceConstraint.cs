/*
 * Hosts the surface constraint panel for the subdivision object being edited and keeps its brep
 * constraint attributes in step with the host's reference entities. The constructor records the
 * IDs of preselected entities. ClearCurrentConstraints hands those IDs to the constraint update
 * and then empties the list. Removing a constraint by its persistent tag deletes the matching
 * faces and wire edges from the constraint brep, disposes the removed attributes, drops
 * constraints left invalid and invalidates the constraint geometry.
 */
using System;
using System.Linq;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;
using Teltazo.VPGAGraphics;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGAMeshCmdModes;
using Teltazo.VPGASubDCmdModes;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGABrepCmdModes;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGASubObjectCommands.Resources.Strings;
using Teltazo.WPFCommon;

namespace SolidWorksImporter
{
  public class UISurfaceConstraint : SwUserControl
  {
    /// <summary>
    /// Persistent ID strings of the preselected reference entities, filled through an out parameter
    /// in the constructor and consulted by RemoveInvalidConstraints when keepPreSelection is true.
    /// </summary>
    private IwTArray<string> m_preSelection;

    private IContainer components = null;

    public UISurfaceConstraint()
    {
      this.InitializeComponent();
      this.InitUI();

      SwUtilities.PreSelectSWReferenceEntities(out m_preSelection);
    }

    private void InitUI()
    {
    }

    /// <summary>
    /// The IDs are passed on even when the list is null; only the Clear call is guarded.
    /// </summary>
    public void ClearCurrentConstraints()
    {
      SwUtilities.UpdateBrepConstraintsFromIDs(m_preSelection);

      if (m_preSelection != null)
      {
        m_preSelection.Clear();
      }
    }

    /// <summary>
    /// The flag reporting whether constraint geometry changed is not used here.
    /// </summary>
    public void AcceptBrepChanges()
    {
      bool hasConstraintGeometryChanged;
      SwUtilities.UpdateSurfaceConstraints(Global.CurrentEditingObject as VPGASubDObject, out hasConstraintGeometryChanged);
    }

    /// <summary>
    /// Every attribute whose tag equals persistentId is handled, so several constraints can be
    /// removed in one call.
    /// </summary>
    private void RemoveConstraintSurfaceUsingSWString(string persistentId)
    {
      VPGASubDObject subd = Global.CurrentEditingObject as VPGASubDObject;
      IwBrep localConstrBrep = subd.SubDExec.ConstraintBrep;

      localConstrBrep.EditingEnabled = true;

      IwTArray<BrepConstraintAttribute> removedConstrs = new IwTArray<BrepConstraintAttribute>();
      bool changed = false;
      if (subd != null && localConstrBrep != null)
      {
        var attribs = subd.SubDExec.GetAllBrepConstraints();

        int constraintsCount = attribs.Size;
        for (int i = 0; i < attribs.Size; i++)
        {
          BrepConstraintAttribute attrib = attribs[i];
          if (attrib.TagString == persistentId)
          {
            removedConstrs.Add(attrib);
            if (attrib.SurfaceFaceID > 0)
            {

              IwFace face = subd.SubDExec.ConstraintBrep.GetFaceFromID(attrib.SurfaceFaceID);
              if (face != null)
              {
                IwTArray<IwFace> faces = new IwTArray<IwFace>();
                faces.Add(face);

                IwSurface surface = face.Surface;
                // When the surface belongs to a composite face, that face's member faces are added
                // so the whole composite is deleted together.
                if (surface.SurfaceOwner is IwCFace)
                {
                  (surface.SurfaceOwner as IwCFace).GetFaces(faces);
                }

                localConstrBrep.DeleteFacesAndSurroundingWireEdgesVertices(faces, false, true);
                // Regenerates the brep's ID mappers after the deletion, before later attributes in
                // the loop look up faces and edges by ID.
                subd.SubDExec.ConstraintBrep.IDMappersGenerateUsingExistingUniqueIDs();
                changed = true;
              }
              else
                IwAssert.Fails();
            }

            if (attrib.WireEdgeIdsInConstraintBrep != null)
            {
              var ids = attrib.WireEdgeIdsInConstraintBrep;
              foreach (var id in ids)
              {
                IwEdge wire = subd.SubDExec.ConstraintBrep.GetEdgeFromID(id);
                // Skips IDs whose edge no longer exists or is no longer a wire.
                if (wire != null && wire.IsWire())
                {
                  subd.SubDExec.ConstraintBrep.DeleteWireEdgeSimple(wire);
                  changed = true;
                }
              }
            }
          }
        }

        // Removed attributes are disposed only when something was actually deleted from the brep.
        if (changed)
        {
          if (removedConstrs.Size > 0)
          {
            for (int i = 0; i < removedConstrs.Size; i++)
            {
              removedConstrs[i].Dispose();
            }
          }

          // Passes false so invalid constraints are dropped even if they are preselected.
          RemoveInvalidConstraints(false);
          int remainingSize = subd.SubDExec.GetAllBrepConstraints().Size;
          VPGABrepObject geom = subd.ConstraintGeometry;
          // Invalidates everything except CPU requests and cached data, then also the solid edge
          // rendering.
          geom.Invalidate(ValidationTypes.ALL & ~ValidationTypes.CPU_REQUEST & ~ValidationTypes.CACHED_DATA);
          geom.Invalidate(ValidationTypes.RENDERING_SOLID_EDGE);
        }
      }
    }

    /// <summary>
    /// removes the invalid constraints
    /// 
    /// if called with keepPreSelection==true, the preSelected constraints will not been 
    /// removed even if invalid. this is important for the "add constraints" to avoid 
    /// massive removal of constraints
    /// 
    /// if called with keepPreSelection==false - the default - all constraint-attributes 
    /// will be checked for validity and removed if invalid - even if the constraint is 
    /// in the preSelection
    /// </summary>
    private void RemoveInvalidConstraints(bool keepPreSelection = false)
    {
      VPGASubDObject subd = Global.CurrentEditingObject as VPGASubDObject;

      bool changed = false;
      foreach (BrepConstraintAttribute attrib in subd.SubDExec.GetAllBrepConstraints())
      {
        // Only attributes tied to an edge, vertex or face ID above zero are checked; the rest are
        // left untouched.
        if (attrib.CurveEdgeID > 0 ||
            attrib.PointVertexID > 0 ||
            attrib.SurfaceFaceID > 0)
        {
          if (!attrib.IsValid(false))
          {
            // An invalid attribute survives only when keepPreSelection is true, it has a tag, and
            // that tag is in m_preSelection; otherwise it is removed.
            if (!(keepPreSelection && attrib.TagString != null && m_preSelection.Contains(attrib.TagString)))
            {
              subd.SubDExec.ControlMesh.RemoveAttribute(attrib);
              changed = true;
            }
          }
        }
      }

      if (changed)
      {
        subd.Invalidate(ValidationTypes.ALL & ~ValidationTypes.CPU_REQUEST & ~ValidationTypes.CACHED_DATA);
      }
    }

    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
      // control settings
      this.Font = SwUtilities.GetDialogFont();

      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.Name = "UISurfaceConstraint";
      this.ResumeLayout(false);
      this.PerformLayout();
    }
  }
}

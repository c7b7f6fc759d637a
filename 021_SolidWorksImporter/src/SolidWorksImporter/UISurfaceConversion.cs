/*
 * Converts the B-spline faces that SolidWorks reports into polygonal SubD control meshes, and
 * gives the user per-face conversion options. SampleSurface fetches face data into m_surfData, a
 * dictionary keyed by face id. It copies the panel's current options into entries flagged
 * m_updateUI, selects the last entry and calls UpdatePrimitive. UpdateInternal replaces the SubD
 * control mesh with an empty IwPolyBrep, builds any missing base surfaces and turns each surface
 * into a quad mesh made from its control-point grid. It can first approximate the surface or
 * insert knots near its boundaries, then copies every face into the control mesh and can sew the
 * result. The checkbox and count handlers write into the entry at m_selectedIndex and trigger a
 * rebuild. Code that sets controls itself raises m_blockUpdate so those handlers neither write
 * back nor rebuild.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGASubObjectCommands.Resources.Strings;
using Polygon = Teltazo.SolidsSharp.Polygon;
using Surface = Teltazo.SolidsSharp.Surface;

namespace SolidWorksImporter
{
   /// <summary>
   /// Panel state is split between the option fields mirrored from the controls and the per-face
   /// SurfaceData entries; m_selectedIndex is an enumeration position in m_surfData, not a
   /// dictionary key.
   /// </summary>
   public class UISurfaceConversion : UIPrimitiveBase
   {
      public UISurfaceConversion(VPGASubDObject subD)
      {
         m_subD = subD;

         // Must run before InitControls, which reads and writes the controls that the designer
         // code creates here.
         InitializeComponent();

         this.BackColor = SubdivisionEditor.Addin.backColor;    // SD7007

         InitControls();
         SetToolTips();
      }

      #region Member Methods

      /// <summary>
      /// Does nothing when no SubD object was given, leaving the controls at their designer
      /// defaults and m_surfData null.
      /// </summary>
      private void InitControls()
      {
         if (m_subD != null)
         {
            m_addBoundaryKnots = false;
            m_approximateSurface = false;
            m_flipNormals = false;
            m_hasInitCounts = false;

            // The designer checks this box, so this starts true unless the designer settings
            // change.
            m_showBodyOnEdit = showBodyCheck.Checked;

            // A NumericUpDown starts at 0, so this assignment raises ValueChanged and runs
            // cpUNumberBox_ValueChanged; m_surfData is still null here, so SetDataFromUI stores
            // nothing.
            cpUNumberBox.Value = 4;
            cpUNumberBox.Minimum = 4;
            cpUNumberBox.Maximum = 1000;

            cpVNumberBox.Value = 4;
            cpVNumberBox.Minimum = 4;
            cpVNumberBox.Maximum = 1000;

            // Hides the count boxes because approximation starts off.
            SetApproxVisibilityOptions(m_approximateSurface);

            m_resizer = new ViewportResizer();

            // Fetches the face data and triggers the first build, so the control mesh is populated
            // as soon as the panel opens.
            SampleSurface();

            if (!GlobalOptionsWindow.SwBodyVisibleByDefault)
            {
               SwUtilities.HideSWFeatures();
            }
         }
      }

      private void SetToolTips()
      {
         // Each label shares its number box's tooltip string, so hovering either one shows the
         // same hint.
         IwToolTip myToolTip = new IwToolTip();
         myToolTip.SetToolTip(cpUNumberBox, CommandStrings.UISurf_ApproxCPU);
         myToolTip.SetToolTip(cpULabel, CommandStrings.UISurf_ApproxCPU);
         myToolTip.SetToolTip(cpVNumberBox, CommandStrings.UISurf_ApproxCPV);
         myToolTip.SetToolTip(cpVLabel, CommandStrings.UISurf_ApproxCPV);
         myToolTip.SetToolTip(boundaryKnotsCheck,
            CommandStrings.UISurf_BoundaryKnots);
         myToolTip.SetToolTip(approxCheck, CommandStrings.UISurf_Approx);
         myToolTip.SetToolTip(flipNormalsCheck,
            CommandStrings.UISurf_FlipNormals);
         myToolTip.SetToolTip(sewCheck, CommandStrings.UISurf_Sew);
         myToolTip.SetToolTip(showBodyCheck, CommandStrings.UISurf_ShowBody);    //SD7027
      }

      // To be called by ui updates to sync the ctrl point counts
      private void SetCountsInUI()
      {
         // Runs on the first call, and afterwards only while approximation is on; otherwise the
         // boxes keep whatever the user or SetUIFromData last put in them.
         if (m_approximateSurface || !m_hasInitCounts)
         {
            // Defaults used when there is no surface data yet.
            int UOrder = 4;
            int VOrder = 4;

            if (m_surfData != null && m_surfData.Count > 0)
            {
               // Reads the selected entry, whose counts MakeSubDsFromIwSurfaces may have raised or
               // computed during the build just finished.
               UOrder = m_surfData.ElementAt(m_selectedIndex).Value.m_UApprox;
               VOrder = m_surfData.ElementAt(m_selectedIndex).Value.m_VApprox;
            }

           
            // Keeps the value at or above the box minimum, so a stored count of 3 shows as 4.
            // Setting Value raises ValueChanged, which writes the counts back into the selected
            // entry and marks it for re-approximation.
            cpUNumberBox.Value = Math.Max(UOrder, cpUNumberBox.Minimum);
            cpVNumberBox.Value = Math.Max(VOrder, cpVNumberBox.Minimum);

            m_hasInitCounts = true;
         }
      }

      /// <summary>
      /// Approximation count boxes follow m_approximateSurface rather than the enable argument, so
      /// they stay hidden while approximation is off.
      /// </summary>
      private void EnableUI(bool enable = true)
      {
         boundaryKnotsCheck.Enabled = enable;
         approxCheck.Enabled = enable;
         showBodyCheck.Enabled = enable;
         SetApproxVisibilityOptions(m_approximateSurface);
         flipNormalsCheck.Enabled = enable;

         // Sewing only makes sense with two or more surfaces; in every other case the box is
         // cleared and disabled.
         if (enable && m_surfData != null && m_surfData.Count > 1)
         {
            sewCheck.Enabled = true;
         }
         else
         {
            // Blocking stops sewCheck_CheckedChanged from rebuilding, but its handler still sets
            // m_sewResult to false.
            m_blockUpdate = true;
            sewCheck.Checked = false;
            sewCheck.Enabled = false;
            m_blockUpdate = false;
         }

         // Ties the sketch page's accept check mark to whether there is anything to convert.
         SubdivisionEditor.Addin.SketchPage.SetGreenCheck(enable);    //SD7027
      }

      /// <summary>
      /// Enabled and Visible move together, so a hidden count box can never be edited.
      /// </summary>
      private void SetApproxVisibilityOptions(bool visible = true)
      {
         cpUNumberBox.Enabled = visible;
         cpVNumberBox.Enabled = visible;
         cpUNumberBox.Visible = visible;
         cpVNumberBox.Visible = visible;
         cpULabel.Visible = visible;
         cpVLabel.Visible = visible;
      }

      /// <summary>
      /// Rebuilds the whole control mesh from scratch on every update; the new brep uses a 1e-6
      /// tolerance, which the later sew also uses.
      /// </summary>
      protected override void UpdateInternal()
      {
         IwPolyBrep control;
         control = new IwPolyBrep(1e-6);

         if (m_subD.SubDExec.ControlMesh != null)
         {
            // The old mesh is disposed before it is replaced, so nothing may keep a reference to
            // it across updates.
            m_subD.SubDExec.ControlMesh.Dispose();
            m_subD.SubDExec.ControlMesh = null;
         }

         // After the block above the mesh is always null here, so the new empty brep is always
         // installed and then filled in place.
         if (m_subD.SubDExec.ControlMesh == null)
         {
            // IDs are set up before any faces are copied into the brep.
            control.IDMappersGenerateUniqueIDs();

            m_subD.SubDExec.ControlMesh = control;
         }

         // Builds or refreshes base surfaces; with no data this resets the panel instead.
         CreateIwSurfacesFromSwSurfaceData();

         if (m_surfData != null)
         {
            // Fills the brep already installed on SubDExec, so the control mesh receives the faces
            // without another assignment.
            CreateSingleBrepFromSurfaces(control);
         }

         // Runs after the build because the build can change an entry's approximation counts.
         SetCountsInUI();
      }

      /// <summary>
      /// The index is a position in the dictionary's enumeration order; it is translated to the key
      /// before the entry is loaded into the controls.
      /// </summary>
      public void SetSelectedIndex(int index)
      {
         m_selectedIndex = index;

         int key = m_surfData.ElementAt(m_selectedIndex).Key;

         SetUIFromData(m_surfData[key]);
      }

      /// <summary>
      /// Skipped while m_blockUpdate is set, so loading an entry into the controls cannot overwrite
      /// that same entry. The flag forces the next build to re-approximate instead of reusing the
      /// cached approximation surface.
      /// </summary>
      private void SetDataFromUI(bool setUpdateApproxSurface = false)
      {
         if (!m_blockUpdate && m_surfData != null && m_surfData.Count > 0)
         {
            m_surfData.ElementAt(m_selectedIndex).Value.m_addBoundaryKnots = m_addBoundaryKnots;
            m_surfData.ElementAt(m_selectedIndex).Value.m_approx = m_approximateSurface;
            m_surfData.ElementAt(m_selectedIndex).Value.m_flipNormals = m_flipNormals;
            m_surfData.ElementAt(m_selectedIndex).Value.m_UApprox = approxUCount;
            m_surfData.ElementAt(m_selectedIndex).Value.m_VApprox = approxVCount;
            if (setUpdateApproxSurface)
            {
               m_surfData.ElementAt(m_selectedIndex).Value.m_updateApproxSurface = true;
            }

         }
      }

      /// <summary>
      /// Same copy as SetDataFromUI but for an explicit position, and it never sets
      /// m_updateApproxSurface.
      /// </summary>
      private void SetDataFromUIAtIndex(int index)
      {
         if (!m_blockUpdate && m_surfData != null && m_surfData.Count > 0)
         {
            m_surfData.ElementAt(index).Value.m_addBoundaryKnots = m_addBoundaryKnots;
            m_surfData.ElementAt(index).Value.m_approx = m_approximateSurface;
            m_surfData.ElementAt(index).Value.m_flipNormals = m_flipNormals;
            m_surfData.ElementAt(index).Value.m_UApprox = approxUCount;
            m_surfData.ElementAt(index).Value.m_VApprox = approxVCount;
         }
      }

      /// <summary>
      /// While blocked, the change handlers still update the option fields, so those fields end up
      /// matching the loaded entry. They do not write back or rebuild.
      /// </summary>
      private void SetUIFromData(SurfaceData data)
      {
         m_blockUpdate = true;

         // A forced approximation, set by MakeSubDsFromIwSurfaces for surfaces with interior knots
         // or weights, locks the approximation checkbox.
         if (data.m_forceApprox)
         {
            approxCheck.Enabled = false;
         }
         else
         {
            approxCheck.Enabled = true;
         }

         approxCheck.Checked = data.m_approx;

         boundaryKnotsCheck.Enabled = true;
         boundaryKnotsCheck.Checked = data.m_addBoundaryKnots;

         flipNormalsCheck.Enabled = true;
         flipNormalsCheck.Checked = data.m_flipNormals;

         // Assigned directly because ValueChanged fires only when the box value actually differs,
         // which would leave these fields stale.
         approxUCount = data.m_UApprox;
         approxVCount = data.m_VApprox;

         cpUNumberBox.Value = data.m_UApprox;
         cpVNumberBox.Value = data.m_VApprox;

         SetApproxVisibilityOptions(data.m_approx);

         m_blockUpdate = false;
      }

      /// <summary>
      /// Used when there is no surface data; clears every option under the block and then disables
      /// the panel and the sketch page's accept mark.
      /// </summary>
      private void ResetUI()
      {
         m_blockUpdate = true;

         approxCheck.Checked = false;
         boundaryKnotsCheck.Checked = false;
         flipNormalsCheck.Checked = false;

         sewCheck.Checked = false;

         approxUCount = 4;
         approxVCount = 4;

         cpUNumberBox.Value = 4;
         cpVNumberBox.Value = 4;

         EnableUI(false);

         m_blockUpdate = false;
      }

      /// <summary>
      /// Fetches the face data by ref, so the dictionary instance may be replaced. Entries marked
      /// m_updateUI take the panel's current options, and the last entry becomes the selected one.
      /// </summary>
      public override void SampleSurface(int count = 1)
      {
         SwUtilities.GetSWSurfaceDataForSampleSurface(ref m_surfData, true);

         for (int index = 0; index < m_surfData.Count; index++)
         {
            if (m_surfData.ElementAt(index).Value.m_updateUI)
            {
               SetDataFromUIAtIndex(index);
            }
         }

         if (m_surfData.Count > 0)
         {
            m_selectedIndex = m_surfData.Count - 1;
         }

         UpdatePrimitive(false);
      }

      private void CreateIwSurfacesFromSwSurfaceData()
      {
         // With no faces, the panel is reset and no surfaces are built; the later mesh build then
         // loops over nothing.
         if (m_surfData == null || m_surfData.Count == 0)
         {
            ResetUI();
            return;
         }

         EnableUI(true);

         for (int index = 0; index < m_surfData.Count; index++)
         {
            SurfaceData myBrep = m_surfData.ElementAt(index).Value;

            // A base surface is rebuilt only when it is missing or its entry asks for a refresh,
            // so unchanged faces keep their existing surface across updates.
            if (myBrep.m_baseSurface == null || myBrep.m_updateBaseSurface)
            {
               Surface.IwBSplineSurface tempSurf = null;

               try
               {
                  // Builds a rational non-uniform B-spline from the stored orders, control point
                  // grid, weights, multiplicities, distinct knots and parameter domain.
                  IwBSplineSurface.CreateCanonical(myBrep.m_UOrder, myBrep.m_VOrder,
                     myBrep.m_ptGrid, IwBSplineSurfaceForm.RationalNonUniform,
                     myBrep.m_UMults, myBrep.m_VMults, myBrep.m_UKnots, myBrep.m_VKnots,
                     IwKnotType.Normalized, myBrep.m_weightGrid,
                     myBrep.m_UVSurfDomain, ref tempSurf);
               }
               catch
               {
                  // A face whose surface cannot be created keeps its previous base surface, and
                  // the loop moves on to the next face.
                  continue;
               }

               // The entry is looked up again through m_swFaceID, which this code treats as the
               // entry's dictionary key.
               m_surfData[myBrep.m_swFaceID].SetBaseSurf(tempSurf);
            }
         }
      }

      private void CreateSingleBrepFromSurfaces(IwPolyBrep myTotalBrep)
      {
         // Produces one brep per surface that converted without an exception; failed surfaces are
         // simply absent.
         IwTArray<IwPolyBrep> surfBReps = MakeSubDsFromIwSurfaces();

         foreach (IwPolyBrep myBrep in surfBReps)
         {
            // Copies every face into the control mesh, so the per-surface breps are only temporary
            // sources.
            myTotalBrep.CopyFacesFrom(myBrep, null, true,
               true, null, null, false, false);
         }

         // Sewing joins the separate surface meshes at the control mesh tolerance; it is only
         // possible when the sew box was enabled, which needs more than one surface.
         if (m_sewResult)
         {
            int edges = 0;
            int vertices = 0;

            double sewTol = myTotalBrep.Tolerance;

            myTotalBrep.Sew(sewTol, true, false, false, ref edges,
               ref vertices, false, false, null, false);
         }
      }

      /// <summary>
      /// Each surface goes through trimming, optional approximation, optional boundary-knot
      /// insertion, control-grid extraction and quad creation. Any exception drops only that
      /// surface. The true* locals are overwritten by GetCanonical on every iteration.
      /// </summary>
      private IwTArray<IwPolyBrep> MakeSubDsFromIwSurfaces()
      {
         IwTArray<IwPolyBrep> BrepArray = new IwTArray<IwPolyBrep>();

         int trueUOrder = 0;
         int trueVOrder = 0;
         IwBSplineSurfaceForm trueForm = default(IwBSplineSurfaceForm);
         IwKnotType trueKnotType = default(IwKnotType);

         for (int index = 0; index < m_surfData.Count; index++)          // loop through surfaces loaded
         {
            try
            {
               SurfaceData mySurfData = m_surfData.ElementAt(index).Value;

               IwPolyBrep tempBrep = new IwPolyBrep(1e-6);

               // Works on a copy, so trimming, knot insertion and approximation never change the
               // stored base surface.
               IwBSplineSurface baseSurf =
                  new IwBSplineSurface(mySurfData.m_baseSurface);

               baseSurf.TrimWithDomain(mySurfData.m_UVFaceDomain);

               // Starting
               IwPolyShell pShell = null;

               bool UPeriodicBase = false;
               bool VPeriodicBase = false;

               // Periodicity is measured on the trimmed base before any approximation; it later
               // sets the minimum approximation count and decides where knots are skipped or the
               // grid is shortened.
               UPeriodicBase =
                  baseSurf.IsPeriodic(mySurfData.m_UVFaceDomain, IwSrfParamType.UParam);

               VPeriodicBase =
                  baseSurf.IsPeriodic(mySurfData.m_UVFaceDomain, IwSrfParamType.VParam);

               // Maximum interior knot multiplicity in each direction; a value above 1 sends a
               // non-approximated surface into the forced approximation branch below.
               int UDegree = baseSurf.GetMaxInternalKnotMulitplicity(IwSrfParamType.UParam);
               int VDegree = baseSurf.GetMaxInternalKnotMulitplicity(IwSrfParamType.VParam);

               // Approximation
               if (mySurfData.m_approx)
               {
                  try
                  {
                     // Reuses the cached approximation unless a count box change flagged the
                     // entry, which avoids recomputing it on every update.
                     if (!mySurfData.m_updateApproxSurface &&
                        mySurfData.m_approxSurface != null)
                     {
                        baseSurf.Dispose();
                        baseSurf = null;

                        baseSurf = new IwBSplineSurface(mySurfData.m_approxSurface);
                     }
                     else
                     {
                        // Don't want to create a u or v count of one
                        int minCount = 6;
                        // A periodic direction gets at least 6 points, so a requested count of 4
                        // becomes 6, and the entry keeps the raised value.
                        if (UPeriodicBase && mySurfData.m_UApprox < minCount)
                        {
                           mySurfData.m_UApprox = minCount;
                           this.UCount = minCount;
                        }
                        if (VPeriodicBase && mySurfData.m_VApprox < minCount)
                        {
                           mySurfData.m_VApprox = minCount;
                           this.VCount = minCount;
                        }

                        IwBSplineSurface approxSurf = null;
                        // The approximation replaces the working surface and is cached on the
                        // entry for reuse on later builds.
                        baseSurf.ApproximateSurface(
                           ref approxSurf,
                           mySurfData.m_UApprox, mySurfData.m_VApprox);

                        baseSurf = approxSurf;

                        m_surfData[mySurfData.m_swFaceID].SetApproxSurf(approxSurf);
                     }
                  }
                  catch (Exception)
                  {
                     // A failed approximation skips this surface entirely, so it contributes no
                     // faces.
                     continue;
                  }
               }
               // Need to approximate the internal knots as we can't create the canon with interior knots
               else if (UDegree > 1 || VDegree > 1 || baseSurf.IsRational())
               {
                  // Picks counts from the approximate parameter size: the longer side gets 15 and
                  // the shorter side gets a truncated proportional count, raised to 8 if below 5.
                  // For a 10 by 2 size, V is (int)3.0 = 3, so 8 is used; for 10 by 6, V is 9.
                  IwVector2d UVSize = default(IwVector2d);
                  baseSurf.ApproximateUVSize(ref UVSize);

                  int calcUCount = 0;
                  int calcVCount = 0;

                  if (UVSize.x > UVSize.y)
                  {
                     calcUCount = 15;
                     calcVCount = (int)(15.0 * UVSize.y / UVSize.x);

                     if (calcVCount < 5)
                     {
                        calcVCount = 8;
                     }
                  }
                  else
                  {
                     calcVCount = 15;
                     calcUCount = (int)(15.0 * UVSize.x / UVSize.y);

                     if (calcUCount < 5)
                     {
                        calcUCount = 8;
                     }
                  }

                  // Marks the entry as force-approximated, so later builds take the approximation
                  // branch with these counts and the approximation checkbox is disabled when the
                  // entry is loaded.
                  m_surfData[mySurfData.m_swFaceID].m_approx = true;
                  m_surfData[mySurfData.m_swFaceID].m_forceApprox = true;
                  m_surfData[mySurfData.m_swFaceID].m_UApprox = calcUCount;
                  m_surfData[mySurfData.m_swFaceID].m_VApprox = calcVCount;

                  int count = m_surfData.Count;

                  // Only the last entry, the one SampleSurface selects, refreshes the controls.
                  if (index == count - 1)
                  {
                     SetUIFromData(m_surfData[mySurfData.m_swFaceID]);
                  }

                  try
                  {
                     IwBSplineSurface approxSurf = null;
                     baseSurf.ApproximateSurface(
                        ref approxSurf,
                        calcUCount, calcVCount);

                     baseSurf = approxSurf;

                     m_surfData[mySurfData.m_swFaceID].SetApproxSurf(approxSurf);
                  }
                  catch (Exception)
                  {

                     continue;
                  }
               }

               // Periodicity of the surface actually converted, which may differ from the base
               // after approximation.
               bool UPeriodic = baseSurf.NurbPointer.m_uBasis.IsPeriodic;
               bool VPeriodic = baseSurf.NurbPointer.m_vBasis.IsPeriodic;

               // We can't make a SubD that is periodic in two directions, if it is
               // already periodic it isn't closed according to SW
               if (UPeriodic && VPeriodic)
               {
                  UPeriodicBase = VPeriodicBase = false;
               }

               // Set up to make subd full periodic if base or approx asked or is
               // already
               bool periodicCheck = false;
               // An already periodic basis marks the mesh as periodic directly; otherwise, when
               // the trimmed base was periodic, UnClampSurfaceIfPeriodic decides through the ref
               // flag.
               if (UPeriodic || VPeriodic)
               {
                  periodicCheck = true;
               }
               else if (UPeriodicBase || VPeriodicBase)
               {
                  baseSurf.UnClampSurfaceIfPeriodic(ref periodicCheck);
               }

               // Adding boundary knots
               if (mySurfData.m_addBoundaryKnots)
               {
                  // Knots are inserted only in directions that are neither periodic on the base
                  // nor on the converted surface.
                  IwTArray<int> UMults = new IwTArray<int>();
                  IwTArray<int> VMults = new IwTArray<int>();

                  IwTArray<double> Uknots = new IwTArray<double>();
                  IwTArray<double> Vknots = new IwTArray<double>();

                  // This will break up the canonical grid into sub surf of multiples
                  // of 3 in each direction
                  if (!UPeriodicBase && !UPeriodic)
                  {
                     baseSurf.GetKnots(IwSrfParamType.UParam,
                        Uknots, UMults);

                     IwTArray<double> newKnots = new IwTArray<double>();
                     // With more than two distinct knots, two knots go into the first span and two
                     // into the last. For distinct knots 0, 0.5, 1 this adds 0.125, 0.25, 0.875
                     // and 0.75.
                     if (UMults.Size > 2)
                     {
                        // Add the knots with a mult of 3 in eaich directions, if Periodic
                        // then this mult doubles so mult of 6
                        double knotDist = (Uknots[1] - Uknots[0]);

                        newKnots.Add(Uknots[0] + 0.25 * knotDist);
                        newKnots.Add(Uknots[0] + 0.5 * knotDist);

                        int lastIndex = Uknots.Size - 1;
                        knotDist = (Uknots[lastIndex] - Uknots[lastIndex - 1]);

                        newKnots.Add(Uknots[lastIndex] - 0.25 * knotDist);
                        newKnots.Add(Uknots[lastIndex] - 0.5 * knotDist);
                     }
                     else
                     {
                        // Add the knots with a mult of 6 in eaich directions for the
                        // U direction
                        double knotDist = (Uknots[1] - Uknots[0]);

                        // With a single span, for example knots 0 and 1, four knots go in at
                        // 0.125, 0.25, 0.75 and 0.875.
                        newKnots.Add(Uknots[0] + 0.125 * knotDist);
                        newKnots.Add(Uknots[0] + 0.25 * knotDist);

                        newKnots.Add(Uknots[0] + 0.75 * knotDist);
                        newKnots.Add(Uknots[0] + 0.875 * knotDist);
                     }

                     baseSurf.InsertKnots(IwSrfParamType.UParam,
                           newKnots);
                  }

                  // Same insertion as for U, applied to the V knots.
                  if (!VPeriodicBase && !VPeriodic)
                  {
                     baseSurf.GetKnots(IwSrfParamType.VParam,
                        Vknots, VMults);

                     IwTArray<double> newKnots = new IwTArray<double>();
                     if (VMults.Size > 2)
                     {
                        // Add the knots with a mult of 3 in eaich directions, if Periodic
                        // then this mult doubles so mult of 6
                        double knotDist = (Vknots[1] - Vknots[0]);

                        newKnots.Add(Vknots[0] + 0.25 * knotDist);
                        newKnots.Add(Vknots[0] + 0.5 * knotDist);

                        int lastIndex = Vknots.Size - 1;
                        knotDist = (Vknots[lastIndex] - Vknots[lastIndex - 1]);

                        newKnots.Add(Vknots[lastIndex] - 0.25 * knotDist);
                        newKnots.Add(Vknots[lastIndex] - 0.5 * knotDist);
                     }
                     else
                     {
                        // Add the knots with a mult of 6 in eaich directions for the
                        // V direction
                        double knotDist = (Vknots[1] - Vknots[0]);

                        newKnots.Add(Vknots[0] + 0.125 * knotDist);
                        newKnots.Add(Vknots[0] + 0.25 * knotDist);

                        newKnots.Add(Vknots[0] + 0.75 * knotDist);
                        newKnots.Add(Vknots[0] + 0.875 * knotDist);
                     }

                     baseSurf.InsertKnots(IwSrfParamType.VParam,
                           newKnots);
                  }
               }

               // The Sub D thats created will never have a control point that doesn't
               // exist in the canonical
               IwTArray<IwVector3d> ptGrid = new IwTArray<IwVector3d>();

               IwTArray<int> UMults2 = new IwTArray<int>();
               IwTArray<int> VMults2 = new IwTArray<int>();

               IwTArray<double> UKnotArray = new IwTArray<double>();
               IwTArray<double> VKnotArray = new IwTArray<double>();

               IwTArray<double> weightArray = new IwTArray<double>();

               // Reads back the final order, control points, weights, multiplicities and distinct
               // knots after every change above. The orders written here size the control grid.
               baseSurf.GetCanonical(
                  ref trueUOrder, ref trueVOrder, ptGrid,
                  ref trueForm,
                  UMults2, VMults2, UKnotArray, VKnotArray, ref trueKnotType, weightArray);

               int sCount = 0;
               int tCount = 0;

               IwTArray<double> curUKnots = new IwTArray<double>();
               IwTArray<double> curVKnots = new IwTArray<double>();

               // Store the knots spacing grid for the cp grid created for sw
               for (int UMultCount = 0; UMultCount < UMults2.Size; UMultCount++)
               {
                  int mult = UMults2[UMultCount];

                  // Store knots in with mult for cp grid
                  for (int UCount = 0; UCount < mult; UCount++)
                  {
                     curUKnots.Add(UKnotArray[UMultCount]);
                  }

                  sCount += mult;
               }

               for (int VMultCount = 0; VMultCount < VMults2.Size; VMultCount++)
               {
                  int mult = VMults2[VMultCount];

                  for (int VCount = 0; VCount < mult; VCount++)
                  {
                     curVKnots.Add(VKnotArray[VMultCount]);
                  }

                  tCount += mult;
               }

               double topParam2 = 1.0;

               // Average spacing between distinct knots. The expanded knots are scaled so this
               // spacing becomes 1; for distinct knots 0, 0.5, 1, distU is 0.5 and the scaled
               // values are 0, 1, 2.
               double distU = (UKnotArray.LastElement - UKnotArray.FirstElement) /
                  (UKnotArray.Size - 1);
               double distV = (VKnotArray.LastElement - VKnotArray.FirstElement) /
                  (VKnotArray.Size - 1);

               double UScale = topParam2 / distU;
               double VScale = topParam2 / distV;

               for (int arraycount = 0; arraycount < curUKnots.Size; arraycount++)
               {
                  curUKnots[arraycount] *= UScale;
               }
               for (int arraycount = 0; arraycount < curVKnots.Size; arraycount++)
               {
                  curVKnots[arraycount] *= VScale;
               }

               // GetCanonical gives the degree, so grid size is the expanded knot count less
               // degree + 1. For example, nine expanded knots at degree 3 give 5 columns.
               sCount -= trueUOrder + 1;
               tCount -= trueVOrder + 1;

               // A periodic direction drops another order - 1 columns or rows. At degree 3, nine
               // expanded knots give 9 - 4 = 5, and then 5 - 2 = 3.
               if (periodicCheck)
               {
                  if (UPeriodicBase || UPeriodic)
                  {
                     sCount -= trueUOrder - 1;
                  }

                  if (VPeriodicBase || VPeriodic)
                  {
                     tCount -= trueVOrder - 1;
                  }
               }

               // Holds the vertex made for each control point, so quads can find their neighbours
               // by grid position.
               IwPolyVertex[,] vertGrid = new IwPolyVertex[sCount, tCount];

               int verticesMade = 0;

               // Columns are the outer loop, so a quad is made when its upper-right corner is
               // reached and its other three corners already exist; a 3 by 3 grid gives 4 quads.
               for (int columnCount = 0; columnCount < sCount; columnCount++)
               {
                  for (int rowCount = 0; rowCount < tCount; rowCount++)
                  {
                     IwVector3d cp = default(IwVector3d);
                     double weight = 0.0;

                     // Reads the control point at this grid position in rational grid form; the
                     // returned weight is not used.
                     baseSurf.GetControlPoint(
                        IwControlPointFormType.RationalGridForm,
                        columnCount, rowCount,
                        ref cp, ref weight);

                     IwPolyVertex newVertex = null;

                     tempBrep.MakeStandalonePolyVertex(
                        cp, 1e-12, ref newVertex);

                     vertGrid[columnCount, rowCount] = newVertex;

                     verticesMade++;

                     if (columnCount > 0 && rowCount > 0)
                     {
                        int edgeCount = 0;

                        TryToMakePoly(vertGrid, tempBrep,
                           pShell, columnCount, rowCount,
                           out edgeCount, curUKnots, curVKnots);
                     }
                  }
               }

               int edges = 0;
               int vertices = 0;

               double sewTol = tempBrep.Tolerance;

               // Sews this surface's quads at the brep's own tolerance after all of them have been
               // created.
               tempBrep.Sew(sewTol, true, false, false, ref edges,
                  ref vertices, false, false, null, false);

               IwTArray<IwPolyFace> faceArray = new IwTArray<IwPolyFace>();

               tempBrep.GetPolyFaces(faceArray);

               // Reverses the orientation of every face of this surface when the entry asks for
               // flipped normals.
               if (mySurfData.m_flipNormals)
               {
                  foreach (IwPolyFace face in faceArray)
                  {
                     face.ReverseOrientation();
                  }
               }

               // Reached only if every step above succeeded, so the returned array has one brep
               // per converted surface.
               BrepArray.Add(tempBrep);
            }
            catch (Exception)
            {
            }
         }

         return BrepArray;
      }

      /// <summary>
      /// Returns false for the first two columns, and for columns at or past optUKnots.Size -
      /// UOrder, when the first U knot is negative; rows are checked the same way against the V
      /// knots. With 10 U knots and UOrder 4, columns 0, 1 and 6 onward are rejected.
      /// </summary>
      public bool IsControlPointNeeded(int columnIndex, int rowIndex,
         IwTArray<double> optUKnots, IwTArray<double> optVKnots, int UOrder,
         int VOrder)
      {
         if (((optUKnots[0] < 0) && ((columnIndex <= 1) ||
            (columnIndex >= (optUKnots.Size - UOrder)))) ||
            ((optVKnots[0] < 0) && ((rowIndex <= 1) ||
            (rowIndex >= (optVKnots.Size - VOrder)))))
         {
            return false;
         }

         return true;
      }

      /// <summary>
      /// Builds the quad whose corners are the current grid position and its left, lower-left and
      /// lower neighbours. Both indices must be at least 1. Returns true only when a face was found
      /// among the created edges.
      /// </summary>
      public bool TryToMakePoly(IwPolyVertex[,] vertGrid, IwPolyBrep myBrep,
         IwPolyShell pShell, int columnIndex, int rowIndex, out int edgeCount,
         IwTArray<double> optUKnots = null, IwTArray<double> optVKnots = null)
      {
         edgeCount = 0;

         // Make a poly if we can
         if ((vertGrid[columnIndex, rowIndex] != null) &&
            (vertGrid[columnIndex - 1, rowIndex] != null) &&
            (vertGrid[columnIndex - 1, rowIndex - 1] != null) &&
            (vertGrid[columnIndex, rowIndex - 1] != null))
         {
            IwPolyFace pFace = null;

            {
               IwTArray<IwPolyVertex> boundingVerts = new IwTArray<IwPolyVertex>();

               boundingVerts.Add(vertGrid[columnIndex, rowIndex]);
               boundingVerts.Add(vertGrid[columnIndex - 1, rowIndex]);
               boundingVerts.Add(vertGrid[columnIndex - 1, rowIndex - 1]);
               boundingVerts.Add(vertGrid[columnIndex, rowIndex - 1]);

               IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();

               myBrep.CreateNGonFromVertices(pShell, boundingVerts, ref edges);

               // The new face is taken from the first created edge that reports one.
               foreach (IwPolyEdge edge in edges)
               {
                  pFace = edge.PolyFace;
                  if (pFace != null)
                  {
                     break;
                  }
               }

               if (pFace != null)
               {
                  // The knot lookups use the index plus 2, so each knot array needs at least
                  // columnIndex + 3 or rowIndex + 3 entries.
                  if (optUKnots != null && optVKnots != null)
                  {
                     IwTArray<IwPolyEdge> polyEdges = pFace.GetPolyEdges();
                     int count = 0;

                     if (polyEdges.Size == 4)
                     {
                        // Every one of the four edges is counted whether or not it matches a side,
                        // so edgeCount ends at 4 for a four-sided face.
                        while (count < 4)
                        {
                           IwPolyEdge curEdge = polyEdges[count];

                           if ((curEdge.StartPoint == vertGrid[columnIndex, rowIndex].Point ||
                              curEdge.StartPoint == vertGrid[columnIndex - 1, rowIndex].Point) &&
                              (curEdge.EndPoint == vertGrid[columnIndex, rowIndex].Point ||
                              curEdge.EndPoint == vertGrid[columnIndex - 1, rowIndex].Point))
                           {
                              Math.Abs(optUKnots[columnIndex + 2] -
                                 optUKnots[(columnIndex - 1) + 2]);
                           }
                           else if ((curEdge.StartPoint == vertGrid[columnIndex - 1, rowIndex].Point ||
                              curEdge.StartPoint == vertGrid[columnIndex - 1, rowIndex - 1].Point) &&
                              (curEdge.EndPoint == vertGrid[columnIndex - 1, rowIndex].Point ||
                              curEdge.EndPoint == vertGrid[columnIndex - 1, rowIndex - 1].Point))
                           {
                              Math.Abs(optVKnots[rowIndex + 2] -
                                 optVKnots[(rowIndex - 1) + 2]);
                           }
                           else if ((curEdge.StartPoint == vertGrid[columnIndex - 1, rowIndex - 1].Point ||
                              curEdge.StartPoint == vertGrid[columnIndex, rowIndex - 1].Point) &&
                              (curEdge.EndPoint == vertGrid[columnIndex - 1, rowIndex - 1].Point ||
                              curEdge.EndPoint == vertGrid[columnIndex, rowIndex - 1].Point))
                           {
                              Math.Abs(optUKnots[(columnIndex - 1) + 2] -
                                 optUKnots[columnIndex + 2]);
                           }
                           else if ((curEdge.StartPoint == vertGrid[columnIndex, rowIndex - 1].Point ||
                              curEdge.StartPoint == vertGrid[columnIndex, rowIndex].Point) &&
                              (curEdge.EndPoint == vertGrid[columnIndex, rowIndex - 1].Point ||
                              curEdge.EndPoint == vertGrid[columnIndex, rowIndex].Point))
                           {
                              Math.Abs(optVKnots[(rowIndex - 1) + 2] -
                                 optVKnots[rowIndex + 2]);
                           }

                           count++;
                           edgeCount++;
                        }
                     }
                  }

                  return true;
               }
            }
         }

         return false;
      }


      private void DumpSurface()
      {
      }

      /// <summary>
      /// The field is set before SetDataFromUI so the selected entry receives the new value; while
      /// blocked, only the field changes.
      /// </summary>
      private void boundaryKnotsCheck_CheckedChanged(object sender, EventArgs e)
      {
         CheckBox cb = sender as CheckBox;

         if (cb != null)
         {
            this.m_addBoundaryKnots = cb.Checked;

            SetDataFromUI();

            if (!m_blockUpdate)
            {
               UpdatePrimitive();
            }
         }
      }

      private void approxCheck_CheckedChanged(object sender, EventArgs e)
      {
         CheckBox cb = sender as CheckBox;

         if (cb != null)
         {
            this.m_approximateSurface = cb.Checked;

            // Shows or hides the count boxes at once, before any rebuild.
            SetApproxVisibilityOptions(cb.Checked);

            SetDataFromUI();

            if (!m_blockUpdate)
            {
               UpdatePrimitive();
            }
         }
      }

      private void cpUNumberBox_ValueChanged(object sender, EventArgs e)
      {
         NumericUpDown nbr = sender as NumericUpDown;

         if (nbr != null)
         {
            this.approxUCount = (int)nbr.Value;

            // Passing true marks the entry for re-approximation, so the next build does not reuse
            // the cached approximation surface.
            SetDataFromUI(true);

            if (!m_blockUpdate)
            {
               UpdatePrimitive();
            }
         }
      }

      private void cpVNumberBox_ValueChanged(object sender, EventArgs e)
      {
         NumericUpDown nbr = sender as NumericUpDown;

         if (nbr != null)
         {
            this.approxVCount = (int)nbr.Value;

            // Same as the U box: the entry is marked for re-approximation with the new count.
            SetDataFromUI(true);

            if (!m_blockUpdate)
            {
               UpdatePrimitive();
            }
         }
      }

      private void flipNormalsCheck_CheckedChanged(object sender, EventArgs e)
      {
         CheckBox cb = sender as CheckBox;

         if (cb != null)
         {
            m_flipNormals = cb.Checked;

            SetDataFromUI();

            if (!m_blockUpdate)
            {
               UpdatePrimitive();
            }
         }
      }

      private void sewCheck_CheckedChanged(object sender, EventArgs e)
      {
         CheckBox cb = sender as CheckBox;

         if (cb != null)
         {
            // Sewing is a single panel-wide setting and is not stored in any entry.
            m_sewResult = cb.Checked;

            if (!m_blockUpdate)
            {
               UpdatePrimitive();
            }
         }
      }

      private void showBodyCheck_CheckedChanged(object sender, EventArgs e)
      {
         CheckBox cb = sender as CheckBox;

         if (cb != null)
         {
            m_showBodyOnEdit = cb.Checked;

            // Only forwards the choice to the sketch page; no rebuild is needed because the mesh
            // does not change.
            SubdivisionEditor.Addin.SketchPage.SetBodyShowOnGreenCheck(m_showBodyOnEdit);
         }
      }

      #endregion

      #region Member Fields

      private int UCount;
      private int VCount;

      /// <summary>
      /// Last values of the count boxes, copied into entries by SetDataFromUI and
      /// SetDataFromUIAtIndex.
      /// </summary>
      private int approxUCount;
      private int approxVCount;

      /// <summary>
      /// Current option values from the checkboxes; they are mirrored into the selected entry and
      /// reloaded from it by SetUIFromData.
      /// </summary>
      private bool m_addBoundaryKnots = false;
      private bool m_approximateSurface = false;
      private bool m_flipNormals = false;
      private bool m_showBodyOnEdit = true;     //SD7027

      private bool m_sewResult = false;

      /// <summary>
      /// Set around code that changes controls itself, so the change handlers skip writing back to
      /// the data and skip rebuilding.
      /// </summary>
      private bool m_blockUpdate = false;

      /// <summary>
      /// Lets SetCountsInUI fill the count boxes once even when approximation is off.
      /// </summary>
      private bool m_hasInitCounts = false;

      /// <summary>
      /// Null until SampleSurface runs. Positions from ElementAt follow the dictionary's
      /// enumeration order, which m_selectedIndex relies on.
      /// </summary>
      private Dictionary<int, SurfaceData> m_surfData = null;

      private int m_selectedIndex = 0;

      #endregion

      #region Designer Code

      /// <summary>
      /// Clean up any resources being used.
      /// </summary>
      /// <param name="disposing">true if managed resources should be disposed;
      /// otherwise, false.</param>
      protected override void Dispose(bool disposing)
      {
         if (disposing && (components != null))
         {
            components.Dispose();
         }
         base.Dispose(disposing);
      }

      private IContainer components;
      private System.Windows.Forms.CheckBox boundaryKnotsCheck;
      private System.Windows.Forms.CheckBox approxCheck;
      private System.Windows.Forms.Label cpULabel;
      private System.Windows.Forms.Label cpVLabel;
      private System.Windows.Forms.NumericUpDown cpUNumberBox;
      private System.Windows.Forms.NumericUpDown cpVNumberBox;
      private System.Windows.Forms.CheckBox flipNormalsCheck;
      private System.Windows.Forms.CheckBox sewCheck;
      private CheckBox showBodyCheck;

      /// <summary>
      /// This method is required for Windows Forms designer support.
      /// Do not change the contents of this method with the code editor.
      /// </summary>
      private void InitializeComponent()
      {
         this.boundaryKnotsCheck = new System.Windows.Forms.CheckBox();
         this.approxCheck = new System.Windows.Forms.CheckBox();
         this.cpULabel = new System.Windows.Forms.Label();
         this.cpVLabel = new System.Windows.Forms.Label();
         this.cpUNumberBox = new System.Windows.Forms.NumericUpDown();
         this.cpVNumberBox = new System.Windows.Forms.NumericUpDown();
         this.flipNormalsCheck = new System.Windows.Forms.CheckBox();
         this.sewCheck = new System.Windows.Forms.CheckBox();
         this.showBodyCheck = new System.Windows.Forms.CheckBox();
         ((System.ComponentModel.ISupportInitialize)(this.cpUNumberBox)).BeginInit();
         ((System.ComponentModel.ISupportInitialize)(this.cpVNumberBox)).BeginInit();
         this.SuspendLayout();
         // 
         // boundaryKnotsCheck
         // 
         this.boundaryKnotsCheck.AutoSize = true;
         this.boundaryKnotsCheck.Location = new System.Drawing.Point(4, 48);
         this.boundaryKnotsCheck.Name = "boundaryKnotsCheck";
         this.boundaryKnotsCheck.Size = new System.Drawing.Size(125, 17);
         this.boundaryKnotsCheck.TabIndex = 6;
         this.boundaryKnotsCheck.Text = "Add Boundary Points";
         this.boundaryKnotsCheck.UseVisualStyleBackColor = true;
         this.boundaryKnotsCheck.CheckedChanged += new System.EventHandler(this.boundaryKnotsCheck_CheckedChanged);
         // 
         // approxCheck
         // 
         this.approxCheck.AutoSize = true;
         this.approxCheck.Location = new System.Drawing.Point(4, 93);
         this.approxCheck.Name = "approxCheck";
         this.approxCheck.Size = new System.Drawing.Size(126, 17);
         this.approxCheck.TabIndex = 9;
         this.approxCheck.Text = "Create Approximation";
         this.approxCheck.UseVisualStyleBackColor = true;
         this.approxCheck.CheckedChanged += new System.EventHandler(this.approxCheck_CheckedChanged);
         // 
         // cpULabel
         // 
         this.cpULabel.AutoSize = true;
         this.cpULabel.Location = new System.Drawing.Point(4, 119);
         this.cpULabel.Name = "cpULabel";
         this.cpULabel.Size = new System.Drawing.Size(46, 13);
         this.cpULabel.TabIndex = 10;
         this.cpULabel.Text = "CP in U:";
         // 
         // cpVLabel
         // 
         this.cpVLabel.AutoSize = true;
         this.cpVLabel.Location = new System.Drawing.Point(4, 142);
         this.cpVLabel.Name = "cpVLabel";
         this.cpVLabel.Size = new System.Drawing.Size(45, 13);
         this.cpVLabel.TabIndex = 11;
         this.cpVLabel.Text = "CP in V:";
         // 
         // cpUNumberBox
         // 
         this.cpUNumberBox.Enabled = false;
         this.cpUNumberBox.Location = new System.Drawing.Point(56, 116);
         this.cpUNumberBox.Name = "cpUNumberBox";
         this.cpUNumberBox.Size = new System.Drawing.Size(71, 20);
         this.cpUNumberBox.TabIndex = 12;
         this.cpUNumberBox.ValueChanged += new System.EventHandler(this.cpUNumberBox_ValueChanged);
         // 
         // cpVNumberBox
         // 
         this.cpVNumberBox.Enabled = false;
         this.cpVNumberBox.Location = new System.Drawing.Point(56, 138);
         this.cpVNumberBox.Name = "cpVNumberBox";
         this.cpVNumberBox.Size = new System.Drawing.Size(71, 20);
         this.cpVNumberBox.TabIndex = 13;
         this.cpVNumberBox.ValueChanged += new System.EventHandler(this.cpVNumberBox_ValueChanged);
         // 
         // flipNormalsCheck
         // 
         this.flipNormalsCheck.AutoSize = true;
         this.flipNormalsCheck.Location = new System.Drawing.Point(4, 70);
         this.flipNormalsCheck.Name = "flipNormalsCheck";
         this.flipNormalsCheck.Size = new System.Drawing.Size(113, 17);
         this.flipNormalsCheck.TabIndex = 15;
         this.flipNormalsCheck.Text = "Flip SubD Normals";
         this.flipNormalsCheck.UseVisualStyleBackColor = true;
         this.flipNormalsCheck.CheckedChanged += new System.EventHandler(this.flipNormalsCheck_CheckedChanged);
         // 
         // sewCheck
         // 
         this.sewCheck.AutoSize = true;
         this.sewCheck.Location = new System.Drawing.Point(4, 25);
         this.sewCheck.Name = "sewCheck";
         this.sewCheck.Size = new System.Drawing.Size(82, 17);
         this.sewCheck.TabIndex = 16;
         this.sewCheck.Text = "Sew SubDs";
         this.sewCheck.UseVisualStyleBackColor = true;
         this.sewCheck.CheckedChanged += new System.EventHandler(this.sewCheck_CheckedChanged);
         // 
         // showBodyCheck
         // 
         this.showBodyCheck.AutoSize = true;
         this.showBodyCheck.Checked = true;
         this.showBodyCheck.CheckState = System.Windows.Forms.CheckState.Checked;
         this.showBodyCheck.Location = new System.Drawing.Point(4, 3);
         this.showBodyCheck.Name = "showBodyCheck";
         this.showBodyCheck.Size = new System.Drawing.Size(113, 17);
         this.showBodyCheck.TabIndex = 17;
         this.showBodyCheck.Text = "Show Body On Convert";
         this.showBodyCheck.UseVisualStyleBackColor = true;
         this.showBodyCheck.CheckedChanged += new System.EventHandler(this.showBodyCheck_CheckedChanged);
         // 
         // UISurfaceConversion
         // 
         this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
         this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
         this.Controls.Add(this.showBodyCheck);
         this.Controls.Add(this.sewCheck);
         this.Controls.Add(this.flipNormalsCheck);
         this.Controls.Add(this.cpVNumberBox);
         this.Controls.Add(this.cpUNumberBox);
         this.Controls.Add(this.cpVLabel);
         this.Controls.Add(this.cpULabel);
         this.Controls.Add(this.approxCheck);
         this.Controls.Add(this.boundaryKnotsCheck);
         this.Name = "UISurfaceConversion";
         this.Size = new System.Drawing.Size(200, 350);
         ((System.ComponentModel.ISupportInitialize)(this.cpUNumberBox)).EndInit();
         ((System.ComponentModel.ISupportInitialize)(this.cpVNumberBox)).EndInit();
         this.ResumeLayout(false);
         this.PerformLayout();

      }

      #endregion

   }
}

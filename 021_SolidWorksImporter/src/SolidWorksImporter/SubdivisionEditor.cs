using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using SolidWorks.Interop.sldworks;
using System.Collections;

using Teltazo.SolidsSharp.Core;
using Teltazo.OpenGL;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGAGraphManager;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Curve;
using Teltazo.CoreSubD;
using Teltazo.SolidsApplications;
using Teltazo.SolidsSharp.Sketch;
using Teltazo.SolidsSharp.Construction;
using Teltazo.SolidsSharp.Geom;
using Teltazo.SolidsSharp.FileIO;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Performance;
using Teltazo.CoreMesh;
using Teltazo.SolidsSharp.Visualization;
using System.Drawing;
using Teltazo.SolidsSharp.Core.License;

using SolidWorks.Interop.swcommands;
using SolidWorks.Interop.swconst;
using Cyborg3D;
using System.Runtime.InteropServices;



#if SWInterfaceType_All
using SolidsApplications;
using SwMouse;
using WpfMouse = SwMouse;
#elif !SWInterfaceType_None
using Teltazo.SolidsApplications;
using SwMouse;
using ActiproSoftware.Windows.Input;
using ActiproSoftware.Windows.Input.Native;
using WpfMouse = SwMouse;
#endif

using VpaCommands;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGAMeshCmdModes;
using ActiproSoftware.Products.Docking;
using static Teltazo.VPGATopLevelObjects.NodeSuppressionFeature;

namespace SolidWorksImporter
{
    /// <summary>
    /// This class implements the subd editing capabilities inside the live SolidWorks
    /// Session.
    /// </summary>
    public class SubdivisionEditor
    {
        public static IwTArray<SwAddin> m_addins = new IwTArray<SwAddin>();
        public Dictionary<FloatingWindow, Point> FloatingWindowToLocationMap;
        public static SwAddin Addin
        {
            get
            {
                if (m_addins.Size > 0)
                    return m_addins.LastElement;
                return null;
            }
            set
            {
                if (value != null)
                {
                    if (m_addins.Size > 0)
                        if (m_addins.LastElement == value)
                            return;
                    m_addins.Add(value);
                }
            }
        }

        private static UIVertexEditor m_vertEditor = null;
        public UIVertexEditor VertexEditorWindow
        {
            get
            {
                if (m_vertEditor == null)
                    m_vertEditor = new UIVertexEditor(null);
                else
                    if (m_vertEditor.IsDisposed)
                    {
                        int left = m_vertEditor.Left, top = m_vertEditor.Top;
                        m_vertEditor = new UIVertexEditor(null, left, top);
                    }
                return m_vertEditor;
            }
        }

        private static CurvatureAnalysis m_curvatureAnalysis = null;
        public CurvatureAnalysis CurvatureAnalysisGroup
        {
            get
            {
                if (m_curvatureAnalysis == null || m_curvatureAnalysis.IsDisposed)
                {
                    m_curvatureAnalysis = new CurvatureAnalysis(null);
                    m_curvatureAnalysis.Enabled = true;
                }
                return m_curvatureAnalysis;
            }
        }

        private static DraftAnalysis m_draftAnalysis = null;
        public DraftAnalysis DraftAnalysisGroup
        {
            get
            {
                if (m_draftAnalysis == null || m_draftAnalysis.IsDisposed)
                {
                    m_draftAnalysis = new DraftAnalysis(null);
                    m_draftAnalysis.Enabled = true;
                }
                return m_draftAnalysis;
            }
        }

        protected static DistanceAnalysis m_distanceAnalysis = null;
        public DistanceAnalysis DistanceAnalysisGroup
        {
            get
            {
                if (m_distanceAnalysis == null || m_distanceAnalysis.IsDisposed)
                {
                    m_distanceAnalysis = new DistanceAnalysis(null);
                    m_distanceAnalysis.Enabled = true;
                }
                return m_distanceAnalysis;
            }
        }

        private static UIBoundarySelection m_boundarySelection = null;
        public UIBoundarySelection BoundaryUIGroup
        {
            get
            {
                if (m_boundarySelection == null)
                    m_boundarySelection = new UIBoundarySelection(null);
                return m_boundarySelection;
            }
        }

        private static UIAdvancedTriad m_advTriad = null;
        public UIAdvancedTriad AdvancedTriadWindow
        {
            get
            {
                if (m_advTriad == null)
                    m_advTriad = new UIAdvancedTriad(null);
                else
                    if (m_advTriad.IsDisposed)
                    {
                        int left = m_advTriad.Left, top = m_advTriad.Top;
                        m_advTriad = new UIAdvancedTriad(null, left, top);
                    }

                return m_advTriad;
            }
        }

        private static UISectionGroup m_sectionGroup = null;
        public UISectionGroup SectionWindow
        {
            get
            {
                if (m_sectionGroup == null)
                    m_sectionGroup = new UISectionGroup(null);
                else
                    if (m_sectionGroup.IsDisposed)
                    {
                        int left = m_sectionGroup.Left, top = m_sectionGroup.Top;
                        m_sectionGroup = new UISectionGroup(null, left, top);
                    }
                return m_sectionGroup;
            }
        }

        private static SelectionOptionsWindow m_advSelWin = null;
        public SelectionOptionsWindow AdvancedSelectionWindow
        {
            get
            {
                if (m_advSelWin == null)
                    m_advSelWin = new SelectionOptionsWindow(null);
                else
                    if (m_advSelWin.IsDisposed)
                    {
                        int left = m_advSelWin.Left, top = m_advSelWin.Top;
                        m_advSelWin = new SelectionOptionsWindow(null, left, top);
                    }
                return m_advSelWin;
            }
        }

        private static ScriptPlayer m_commandStackPlayer = null;
        public ScriptPlayer CommandStackPlayer
        {
            get
            {
                if (m_commandStackPlayer == null || m_commandStackPlayer.ForceNewWindow)
                    m_commandStackPlayer = new ScriptPlayer();
                else
                    if (m_commandStackPlayer.IsDisposed)
                    {
                        int left = m_commandStackPlayer.Left, top = m_commandStackPlayer.Top;
                        m_commandStackPlayer = new ScriptPlayer(left, top);
                    }
                return m_commandStackPlayer;
            }

        }

        private static UISelectionSetManager m_selectionSetManager = null;
        public UISelectionSetManager SelectionSetManager
        {
            get
            {
                if (m_selectionSetManager == null)
                    m_selectionSetManager = new UISelectionSetManager(null);
                else
                    if (m_selectionSetManager.IsDisposed)
                    {
                        int left = m_selectionSetManager.Left, right = m_selectionSetManager.Right;
                        m_selectionSetManager = new UISelectionSetManager(null, left, right);
                    }
                return m_selectionSetManager;
            }
        }
        /// <summary>
        /// The sub d checker window.
        /// </summary>
        protected static SubDCheckerWindow m_subDChecker = null;
        /// <summary>
        /// Gets the window of subd checker.
        /// </summary>
        /// <value>SubDChecker</value>
        public SubDCheckerWindow SubDChecker
        {
            get
            {
                if (m_subDChecker == null)
                    m_subDChecker = new SubDCheckerWindow(null, 0, 0);
                else
                    if (m_subDChecker.IsDisposed)
                    {
                        int left = m_subDChecker.Left, right = m_subDChecker.Right;
                        m_subDChecker = new SubDCheckerWindow(null, left, right);
                    }
                return m_subDChecker;
            }
        }

        public bool BlockRightClick;

        public bool IsEditingMode
        {
            get
            {
                if (Global.OpenContext == null)
                    return false;
                if (SwAddin.EditingPart != null)
                    return true;
                return false;
            }
        }

        //Dictionary for storing commands for leveraging
        public Dictionary<string, int> CmdDictionary = new Dictionary<string, int>();

        /// <summary>
        /// The constructor for the subdivision editor object. Needs a solidworks
        /// object to communicate to 
        /// </summary>
        /// <param name="swApp"></param>
        public SubdivisionEditor(ISldWorks swApp, SwAddin addin)
        {
            if (swApp != null)
            {
                SubdivisionEditor.Addin = addin;
            }

            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.DisplayControlMesh, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.DisplaySubDMesh, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.DisplaySubDCage, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.SelectAny, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.EdgeLoopSelection, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.VertexSelection, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.SelectAll, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.EdgeRingSelection, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.EdgeSelection, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.InvertSelection, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.FaceRingSelection, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.FaceSelection, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.Undo, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.Redo, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.Erase, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.Delete, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.Extrude, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.Thicken, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.Bevel, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.Inset, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.FaceHinge, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.FlipSelectedFaces, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.FlipAllFaces, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.InsertLoops, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.QuickSlice, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.FaceCut, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.InsertEdges, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.MergeVertices, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.Flatten, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.FlattenX, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.FlattenY, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.FlattenZ, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.AlignX, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.AlignY, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.AlignZ, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.AlignLinear, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.AlignParallel, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.AlignEqualLength, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.AlignPerpendicular, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.SetLength, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.SetAngle, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.AlignCoplanar, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.SubDSelected, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.SubDAll, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.QuickConnect, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.Bridge, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.FaceFill, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.QuadFill, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.Extend, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.FilletCommand, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.MakeQuad, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.MakeTriangular, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.SmoothEdge, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.HardEdge, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.ClearSurfaceBoundary, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.ClearAllSurfaceBoundaries, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.SurfaceBoundary, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.Mirror, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.ToggleMirror, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.UnifyMirror, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.OnMirror, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.OffMirror, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.RemoveMirror, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.EditMirrorPlane, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.Bend, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.Twist, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.Taper, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.Hide, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.Unhide, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.SnapGeomToPlane, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.CollapseCommandStack, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.CreateEdges, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.DrawEdges, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.PaintFaces, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.FaceGrid, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.WrapAround, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.GlueEdgeGroups, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.AddToMesh, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.SubDSmooth, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.SnapToReferenceGeometry, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.AddReferenceConstraint, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.RemoveReferenceConstraint, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.SubDSmartFill, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.SubDTopoCleanup, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.SubDSpinEdge, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.NewPolyFromReference, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.NewPolyWithReference, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.FaceGroupWithAngle, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.CreateBoundingBox, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.CurveSelected, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.AddInterpolation, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.UpdateShrinkWrap, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.PreviewSelectedInterpolation, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.ConstrainSelectedGeometry, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.AddSurfaceConstraint, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.AddPlaneConstraint, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.UpdateSurfaceConstraint, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.LevelOfDetailOne, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.LevelOfDetailTwo, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.LevelOfDetailThree, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.LevelOfDetailFour, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.LevelOfDetailRemoveAll, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.LevelOfDetailRemoveFromSelected, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.LevelOfDetailClearCurrentLevel, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.LevelOfDetailOff, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.ClearReferenceSurfaces, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.RemoveAllConstraints, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.ConstrainToFace, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.ConstrainToVertex, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.ConstrainToEdge, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.RemoveBrepConstraints, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.RemoveConstraints, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.ToggleReferenceSurfaceVisibility, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.BakeTweakToLevelOfDetail, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.Unsew, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.SewSelected, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.OverrideTangency, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.AlignToXAxis, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.AlignToYAxis, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.AlignToZAxis, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.AlignToNegXAxis, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.AlignToNegYAxis, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.AlignToNegZAxis, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.MoveToOrigin, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.ClusterFaces, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.OrientToPlane, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.CenterSelectionOnPlane, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.FaceClusterSelection, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.HideMeshFaces, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.SnapMeshGeomToPlane, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.FlipAllMeshFaces, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.FlipSelectedMeshFaces, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.RebuildMeshNormals, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.RelaxSelected, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.EdgeChamfer, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.NormalPush, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.DrawEdgesOn, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.QuadWrap, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.MeshOffset, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.MeshSmooth, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.SelectElement, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.ExpandSelection, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.ContractSelection, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.RetainRatio, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.RetainOffset, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.SpacialConstraint, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.BrepTweakRemoveAll, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.IsolateOpenEdges, 0);
            CmdDictionary.Add(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.IsolateSelfIntersections, 0);

            FloatingWindowToLocationMap = new Dictionary<FloatingWindow, Point>();

            if (GlobalLibrary.GlobalCallback == null)
            {
                GlobalLibrary.GlobalCallback = new GlobalCallbackClassImplementation();
            }

            if (Global.OpenContextContainer == null)
            {
                Global.OpenContextContainer = new PlatformContextContainer("SolidWorks Platform");
                Teltazo.SolidsSharp.Brep.IwBrepData.DirectAttributeReaderEvent = PlatformContext.DirectAttributeReader;

                SwUICallback UI_CB = new SwUICallback(this);
                GlobalFramework.UICallback = UI_CB;

                UI_CB.InitializeCommandBindings();

                Global.PlatformSettings.DisplayCommandModeHelp = false;
                Global.PlatformSettings.DisplayCommandModeName = false;
                Global.PlatformSettings.DisplayViewingHelp = false;


            }

            ApplyGlobalOptions();
        }

        private void ApplyGlobalOptions()
        {
            var config = Addin.OptionsWindow;

            if (GlobalOptionsWindow.ShowBackEdgesInTransparency)
            {
                IwgfxInterface.EnableBackEdges();
            }
            else
            {
                IwgfxInterface.DisableBackEdges();
            }

            if (GlobalOptionsWindow.DisableShaders)
            {
                IwgfxInterface.ForceFixedFunction(true);
            }

            config.SaveConfig();
        }

        /// <summary>
        /// this class handles the paging for rendering.
        /// </summary>
        /// <param name="drawGizmo"></param>
        /// <returns></returns>
        public int OnRender(bool drawGizmo)
        {
            if (Addin.SubDEditor == null)
                return 0;

            if (Global.CommandModeController == null)
                return 0;



            //this try loop and the boolean are hacks to 
            //get render working for ajdusting SolidWorks MT
            if (m_graphicsInitialized)
            {
                try
                {
                    InternalRender(drawGizmo);

                }
                catch
                {
                    IwAssert.Message("Render Crash");
                }
            }

            if (!m_graphicsInitialized)
            {
                //This needs to run before we start rendering
                m_graphicsInitialized = IwgfxInterface.Initialize();
                this.Redraw();
                return 0;
            }
            return 0;
        }

        private bool m_graphicsInitialized = false;
        public bool DrawEverySubD = false;
        public bool DrawEveryBrep = false;
        public bool BruteForceUI = false;

        /// <summary>
        /// the core rendering method.
        /// </summary>
        /// <param name="drawGizmo"></param>
        private void InternalRender(bool drawGizmo)
        {
            if (Global.RepaintAllViewsDisabled)
            {
                return;
            }

            if (GetTopLevelSubD() == null)
                return;

            if (GetTopLevelSubD().SubDExec == null)
                return;

            VPGASubDObject subd = GetTopLevelSubD();
            bool enableHDR = false;

            if (subd != null)
            {
                if (subd.ShaderDisplay == ShaderDisplayStyle.PropCategory01_StandardLit)
                    enableHDR = true;
            }



            if (enableHDR)
            {
                IwgfxInterface.AddTexturesFromHDRI(Global.OpenContext.HDRIImage, false, false);
            }

            if (enableHDR)
            {
                IwgfxInterface.SetupTextures();
            }



            if (IwgfxInterface.OnRender(40000, 6, enableHDR))
            {
                IwExtent3d modelDocBounds = new IwExtent3d(true);
                bool worked = SwUtilities.GetModelDocBoundingBox(out modelDocBounds);

                UpdateCamera();

                IwAxis2Placement camPlacement = Global.ActiveViewport.Camera.CameraPlacement;
                IwMatrix cameraMtrx = camPlacement.GetIwMatrix();
                cameraMtrx.Invert();

                if (Global.CommandModeController.CurrentCommandMode != null)
                    Global.CommandModeController.CurrentCommandMode.Render(Global.OpenContext.ViewportContainer.ActiveViewport);

                IwExtent3d worldBounds = new IwExtent3d(true);
                IwExtent3d activeBounds = new IwExtent3d(true);
                activeBounds.Init();
                bool updateViewBounds = false;

                if (DrawEveryBrep)
                {
                    //this is experimental!
                    ArrayList brepObjs = Global.OpenContext.GraphicObjContainer.Children;
                    for (int i = 0; i < brepObjs.Count; i++)
                    {
                        VPGABrepObject bo = brepObjs[i] as VPGABrepObject;
                        if (bo != null)
                        {
                            bo.UpdateGraphicCache();
                            bo.Render(Global.ActiveViewport);
                        }
                    }
                    try
                    {
                        IwgfxInterface.EndRender();
                    }
                    catch
                    {
                        //try to see crash dump.
                        Console.WriteLine("Crash here");
                    }
                    IwgfxInterface.ClearAllStatic();

                    return;
                }

                if (subd != null)
                {
                    if (Global.ShowReferenceGeometryInSolidworks)
                    {
                        subd.ShowReferenceGeometryOutsideOfEditMode = true;
                    }
                }

                try
                {

                    VPGASubDObject editSubD = GetCurrentSubDEditOfRefMesh();
                    IwAxis2Placement nodePlacement = subd.NodePlacement;
                    AbstractGeomObject absObj = Global.CurrentEditingObject;

                    bool centerBoundsByUpdate = false;

                    try
                    {
                        if (absObj != null)
                        {
                            AbstractCommandMode cmd = absObj.CommandModeManager.CurrentCommandMode;


                            //try to handle the bounding box when we are in select/constraint mode and we have a selection

                            if (cmd != null)
                                if (cmd.HasRotationCenterPoint())
                                {
                                    worldBounds.AddPoint3d(cmd.GetRotationCenterPoint());
                                    centerBoundsByUpdate = true;
                                }

                            if (!centerBoundsByUpdate)
                            {
                                if (absObj is VPGASubDObject || absObj is VPGAMeshObject)
                                {
                                    if (absObj.AbsExecutive.CurrentSelection != null)
                                    {
                                        if (absObj.AbsExecutive.CurrentSelection.GetSelectionCount() > 0)
                                        {
                                            IwVector3d cen = new IwVector3d(0, 0, 0);
                                            int numPoints = 0;
                                            IwVector3d meanNormal = new IwVector3d(0, 0, 0);
                                            cen = absObj.AbsExecutive.CurrentSelection.GetSelectionCenterEfficient(subd.NodePlacement, ref numPoints, ref meanNormal);
                                            worldBounds.AddPoint3d(cen);
                                            centerBoundsByUpdate = true;
                                            absObj.UseRotationCenter = true;
                                            absObj.RotationCenter = cen;
                                        }
                                    }

                                }
                            }

                            //cache our selection rotation point so we stop calculating the selection while
                            //we are spinning around it.
                            if (!centerBoundsByUpdate)
                            {
                                if (absObj.UseRotationCenter)
                                {
                                    centerBoundsByUpdate = true;
                                    worldBounds.AddPoint3d(absObj.RotationCenter);
                                }
                            }
                        }

                        if (updateViewBounds = RenderSubD(subd) || updateViewBounds)
                        {
                            if (subd.ReferenceGeometry != null)
                            {
                                if (!subd.HideReferenceGeometry)
                                {
                                    VPGAMeshObject subDRefMesh = subd.ReferenceGeometry as VPGAMeshObject;
                                    if (subDRefMesh != null)
                                    {
                                        if (subDRefMesh.IsVisible)
                                        {
                                            if (subDRefMesh.Mesh != null)
                                            {
                                                if (!centerBoundsByUpdate)
                                                {
                                                    if (subDRefMesh.Mesh.NumberOfVertices > 0)
                                                    {
                                                        IwExtent3d subDRefBounds = subDRefMesh.Mesh.GetOrCalculateBoundingBox(false, false);
                                                        subDRefBounds.ExpandRelative(.01);
                                                        activeBounds.Union(subDRefBounds, ref activeBounds);
                                                    }
                                                }
                                            }

                                        }
                                    }
                                }
                            }

                            if (absObj is VPGAMeshObject)
                            {
                                VPGAMeshObject subDMesh = absObj as VPGAMeshObject;

                                if (subDMesh != null)
                                {
                                    if (subDMesh.IsVisible)
                                    {
                                        if (subDMesh.Mesh != null)
                                        {
                                            if (!centerBoundsByUpdate)
                                            {
                                                if (subDMesh.Mesh.NumberOfVertices > 0)
                                                {
                                                    IwExtent3d subDRefBounds = subDMesh.Mesh.GetOrCalculateBoundingBox(false, false);
                                                    subDRefBounds.ExpandRelative(.01);
                                                    activeBounds.Union(subDRefBounds, ref activeBounds);
                                                }
                                            }
                                        }

                                    }
                                }

                            }


                            if (absObj is VPGASubDObject)
                            {
                                if (!centerBoundsByUpdate)
                                {
                                    if (subd.SubDExec.ControlMesh.GetNumberPolyFaces() > 0)
                                    {
                                        worldBounds = subd.LocalBoundingBox;
                                        worldBounds = worldBounds.Transform(subd.NodePlacement, subd.NodeScale);
                                    }
                                }
                            }
                            activeBounds.Union(worldBounds, ref activeBounds);

                        }

                        if (editSubD != null)
                        {
                            if (updateViewBounds = RenderSubD(editSubD) || updateViewBounds)
                            {
                                if (!centerBoundsByUpdate)
                                {
                                    editSubD.SubDExec.ControlMesh.CalculateBoundingBox(ref worldBounds);
                                    worldBounds = worldBounds.Transform(editSubD.NodePlacement, editSubD.NodeScale);
                                }
                                activeBounds.Union(worldBounds, ref activeBounds);
                            }
                        }
                    }
                    finally
                    {
                        subd.ShowReferenceGeometryOutsideOfEditMode = false;
                    }

                    if (DrawEverySubD)
                    {
                        ArrayList subDs = Global.OpenContext.GraphicObjContainer.Children;
                        for (int i = 0; i < subDs.Count; i++)
                        {
                            subd = subDs[i] as VPGASubDObject;
                            if (subd != null && subd != GetTopLevelSubD())
                            {
                                subd.SetTransparency(.4);
                                if (updateViewBounds = RenderSubD(subd) || updateViewBounds)
                                {
                                    if (subd.ReferenceGeometry != null)
                                    {
                                        VPGAMeshObject subDRefMesh = subd.ReferenceGeometry as VPGAMeshObject;

                                        if (subDRefMesh != null)
                                        {
                                            if (subDRefMesh.IsVisible && subDRefMesh.Mesh.NumberOfVertices > 0)
                                            {
                                                IwExtent3d subDRefBounds = subDRefMesh.Mesh.GetOrCalculateBoundingBox(false, false);
                                                subDRefBounds = subDRefBounds.Transform(subd.NodePlacement, subd.NodeScale);
                                                subDRefBounds.ExpandRelative(.01);
                                                activeBounds.Union(subDRefBounds, ref activeBounds);
                                            }
                                        }
                                    }

                                    subd.SubDExec.ControlMesh.CalculateBoundingBox(ref worldBounds);
                                    worldBounds = worldBounds.Transform(subd.NodePlacement, subd.NodeScale);
                                    activeBounds.Union(worldBounds, ref activeBounds);
                                }
                            }
                        }
                    }
                    else
                    {
                        if (updateViewBounds)
                        {
                            if (worked)
                            {
                                activeBounds = modelDocBounds.ReCenterBoundingBox(activeBounds);
                            }
                            else
                            {
                                IwExtent3d subDRefBounds = new IwExtent3d(true);
                                if (absObj is VPGASubDObject && subd.ReferenceGeometry != null && !subd.HideReferenceGeometry)
                                {
                                    VPGAMeshObject subDRefMesh = subd.ReferenceGeometry as VPGAMeshObject;

                                    if (subDRefMesh != null)
                                    {
                                        if (subDRefMesh.IsVisible && subDRefMesh.Mesh.NumberOfVertices > 0)
                                        {
                                            subDRefBounds = subDRefMesh.Mesh.GetOrCalculateBoundingBox(false, false);
                                            subDRefBounds = subDRefBounds.Transform(subd.NodePlacement, subd.NodeScale);
                                            subDRefBounds.ExpandRelative(.01);
                                            activeBounds = subDRefBounds.ReCenterBoundingBox(activeBounds);
                                        }
                                    }
                                }
                                else if (absObj is VPGAMeshObject)
                                {
                                    var subDMesh = absObj as VPGAMeshObject;

                                    if (subDMesh != null)
                                    {
                                        if (subDMesh.IsVisible)
                                        {
                                            if (!centerBoundsByUpdate)
                                            {
                                                if (subDMesh.Mesh.NumberOfVertices > 0)
                                                {
                                                    subDRefBounds = subDMesh.Mesh.GetOrCalculateBoundingBox(false, false);
                                                    subDRefBounds.ExpandRelative(.01);
                                                    activeBounds.Union(subDRefBounds, ref activeBounds);
                                                }
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    subDRefBounds = subd.LocalBoundingBox;
                                    subDRefBounds = subDRefBounds.Transform(subd.NodePlacement, subd.NodeScale);
                                    subDRefBounds.ExpandRelative(.01);
                                    activeBounds = subDRefBounds.ReCenterBoundingBox(activeBounds);
                                }
                            }

                            SwUtilities.SetVisibleBounds(activeBounds);

                            if (drawGizmo)
                                Global.OpenContext.GizmoObjContainer.Render(Global.ActiveViewport);

                        }
                    }

                }
                finally
                {
                    try
                    {
                        IwgfxInterface.EndRender();
                    }
                    catch
                    {
                        //try to see crash dump.
                        Console.WriteLine("Crash here");
                    }
                    IwgfxInterface.ClearAllStatic();
                }

            }
        }

        private void UpdateSubDGraphics(VPGASubDObject subd)
        {
            if (subd != null)
            {
                if (subd.SubDExec != null)
                {
                    if (subd.SubDExec.ControlMesh != null)
                    {
                        if (subd.IsVisible || (subd.ReferenceGeometry != null && subd.ReferenceGeometry.IsVisible))
                        {
                            if (subd.SubDExec.ControlMesh.GetNumberPolyFaces() > 0)
                            {
                                subd.UpdateGraphicCache();
                            }
                        }
                    }
                }
            }
        }

        private bool RenderSubD(VPGASubDObject subd)
        {
            if (subd != null)
            {
                if (subd.SubDExec != null)
                {
                    if (subd.SubDExec.ControlMesh != null)
                    {
                        if (subd.IsVisible || (subd.ReferenceGeometry != null && subd.ReferenceGeometry.IsVisible))
                        {
                            if (subd.SubDExec.ControlMesh.GetNumberPolyFaces() > 0)
                            {
                                subd.UpdateGraphicCache();
                            }
                            subd.Render(Global.ActiveViewport);
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        int _numRedraws = 0;


        public bool EnableGraphicsUpdate = true;

        /// <summary>
        /// method that asks SolidWorks to update the view. Causes a re-render of the SolidWorks
        /// session.
        ///
        /// The method uses a GraphicsRedraw call (non RMB) because it resulted in no flickering and a much better user experience.
        /// </summary>
        public void Redraw()
        {
            //don't call redraw in redraw!
            if (Global.InsideRepaintAllViews)
                return;

            //manage crashes by restricting redraws happening at the same time.
            if (_numRedraws > 0) return;
            //safely increment via operating system call
            Interlocked.Increment(ref _numRedraws);

            try
            {
                var doc = Addin.ActiveModDoc;
                if (doc != null)
                {
                    var activeView = doc.ActiveView as ModelView;
                    var view = doc.IGetFirstModelView();
                    while (view != null)
                    {
                        view.EnableGraphicsUpdate = EnableGraphicsUpdate;
                        if (EnableGraphicsUpdate)
                        {
                            if (activeView == null || activeView != view)
                            {
                                try
                                {
                                    view.GraphicsRedraw(null);
                                }
                                catch (Exception) { }
                            }
                        }
                        view = view.GetNext() as ModelView;
                    }
                    if (activeView != null)
                    {
                        activeView.GraphicsRedraw(null);
                    }
                }


            }
            catch
            {
            }
            finally
            {
                Interlocked.Decrement(ref _numRedraws);
            }
        }



        private void ClearSelection()
        {
            VPGASubObjectSelectionCmdMode cmd = Global.GetSelectionCmdMode();
            if (cmd != null)
            {
                cmd.ClearSelection();
                cmd.SetGizmoVisibility(false);

                VPGASubDObject subd = Global.CurrentEditingObject as VPGASubDObject;
                if (subd != null)
                {
                    subd.SetAllMeshesAttributes(true);
                }
                Redraw();

            }
        }



        private void UpdateCamera()
        {
            var mdoc2 = SwUtilities.GetAssemModDoc();
            var mdoc = SwUtilities.GetPartModDoc();
            if (mdoc2 != null) mdoc = mdoc2;
            bool stopUpdate = Addin.SubDEditor.EnableGraphicsUpdate;
            Addin.SubDEditor.EnableGraphicsUpdate = false;
            try
            {
                var camDef = mdoc.Extension.GetCameraDefinition();
                var camUpVec = camDef.GetUpVector() as MathVector;
                var camViewVec = camDef.GetViewVector() as MathVector;
                var camTarget = camDef.TargetPointPosition as MathPoint;
                var camPos = new IwVector3d(camTarget.ArrayData[0], camTarget.ArrayData[1], camTarget.ArrayData[2]);
                var up = new IwVector3d(camUpVec.ArrayData[0], camUpVec.ArrayData[1], camUpVec.ArrayData[2]);
                var perpendicularVec = new IwVector3d(camViewVec.ArrayData[0], camViewVec.ArrayData[1], camViewVec.ArrayData[2]);
                var trueUp = new IwVector3d();
                up.CrossProduct(-perpendicularVec, ref trueUp);
                IwAxis2Placement camPlacement = new IwAxis2Placement(camPos, trueUp, up);

                IwCamera iwCam = new IwCamera();
                iwCam.TargetDistance = camDef.GetPointOfInterestDistance() * camDef.AspectRatio;
                iwCam.ViewAngleDeg = IwMath.RadiansToDegrees(camDef.FieldOfViewAngle);

                int viewportWidth = IwgfxInterface.GetViewportWidth();
                int viewportHeight = IwgfxInterface.GetViewportHeight();

                if (Global.ActiveViewport != null)
                {
                    Global.ActiveViewport.Width = viewportWidth;
                    Global.ActiveViewport.Height = viewportHeight;
                    Global.ActiveViewport.Camera.SetCameraDefinition(iwCam);
                    Global.ActiveViewport.Camera.SetWindow(viewportWidth, viewportHeight);
                    Global.ActiveViewport.Camera.CameraPlacement = camPlacement;
                }
            }
            finally
            {
                Addin.SubDEditor.EnableGraphicsUpdate = stopUpdate;
            }
        }


        public void InvalidateAllGraphicObjects()
        {
            for (int i = 0; i < Global.OpenContextContainer.Children.Count; i++)
            {
                var ctx = Global.OpenContextContainer.Children[i] as PlatformContext;
                for (int j = 0; j < ctx.GraphicObjContainer.Children.Count; j++)
                {
                    var subD = ctx.GraphicObjContainer.Children[j] as VPGASubDObject;

                    if (subD != null)
                    {
                        subD.Invalidate(ValidationTypes.Render);
                    }
                }
            }
        }

        public void EditGraphicObject(GraphicObject graphObj)
        {
            if (graphObj is VPGASubDObject)
            {
                EditSubDObject(graphObj as VPGASubDObject, true);
            }
        }

        public VPGASubDObject GetCurrentSubDEditOfRefMesh()
        {
            if (Global.OpenContext == null)
                return null;

            var currentSubD = Global.CurrentEditingObject as VPGASubDObject;

            if (currentSubD != null)
            {
                if (currentSubD.IsEditOfReferenceMesh)
                    return currentSubD;
            }

            return null;
        }

        public VPGASubDObject GetTopLevelSubD()
        {
            if (Global.OpenContext == null)
                return null;

            var currentSubD = Global.CurrentEditingObject as VPGASubDObject;

            if (currentSubD != null && !currentSubD.IsEditOfReferenceMesh)
            {
                return currentSubD;
            }

            foreach (GraphicObject graphicObj in Global.OpenContext.GraphicObjContainer.GetAllObjects())
            {
                if (graphicObj is VPGASubDObject)
                {
                    var subD = graphicObj as VPGASubDObject;
                    if (subD != null && !subD.IsEditOfReferenceMesh)
                        return subD;
                }
            }

            return null;
        }

        public VPGASubDObject GetCurrentSubD()
        {
            if (Global.OpenContext == null)
                return null;

            var currentSubD = Global.CurrentEditingObject as VPGASubDObject;

            if (currentSubD != null && !currentSubD.IsEditOfReferenceMesh)
            {
                return currentSubD;
            }

            return null;
        }

        public void SetEditObjectAfterContextSwitch()
        {
            GlobalFramework.UICallback.ClearContextMenu(true);

            if (Global.OpenContext != null && Global.CurrentEditingObject != null)
            {
                var currentSubD = GetCurrentSubD();
                if (currentSubD != null)
                    m_currentPID = currentSubD.FeaturePid;
            }
        }

        private byte[] m_currentPID = null;

        public byte[] m_currentBodyPID = null;

        public void EditSubDObject(VPGASubDObject subD, bool setSWUndo = true)
        {
            subD.ShowSections = false;
            subD.SectionShowCutaway = false;

            subD.WasEdited = true;
            subD.UseRotationCenter = false;

            ClearSelection();
            Global.OpenContext.ObjectExec.ClearSelection();
            Global.OpenContext.GraphicObjContainer.EditObject = subD;

            if (subD.ConstraintGeometry != null)
            {
                var brepConstraintGeom = subD.ConstraintGeometry;
                if (brepConstraintGeom != null)
                {
                    subD.SubDExec.SetConstraintBrep(brepConstraintGeom.Brep);
                }
            }

            var obj = Global.CurrentEditingObject;

            obj.Edit(EditOptionsFlags.None);

            if (Global.GetSelectionCmdMode() != null)
            {
                Global.GetSelectionCmdMode().CurrentSubObjectOptions = SubObjectOptions.None;
                DocViewHandler.AcceptKeyInput = true;
            }

            if (obj.ReferenceGeometry != null)
            {
                VPGAMeshObject subDRefMesh = subD.ReferenceGeometry as VPGAMeshObject;
                if (subDRefMesh != null)
                {
                    subDRefMesh.UseRotationCenter = false;
                }
            }

            if (obj.ReferenceGeometry != null)
            {
                var numVertices = subD.SubDExec.ControlMesh.GetPolyVertices().Size;
            }

            if (!GlobalOptionsWindow.SwBodyVisibleByDefault)
                SwUtilities.HideSWFeatures();

            if (DrawEverySubD)
            {
                var subDs = Global.OpenContext.GraphicObjContainer.Children;
                for (int i = 0; i < subDs.Count; i++)
                {
                    var G_subd = subDs[i] as VPGASubDObject;

                }
            }
            var page = Global.OpenContext.UserPage as EditSubdPMPage;
            if (page != null)
            {
                if (page.viewing != null)
                {
                    if (page.viewing.transCheck.Enabled)
                    {
                        if (DrawEverySubD && Global.OpenContext.GraphicObjContainer.Children.Count > 1)
                        {
                            IwgfxInterface.DisableBackEdges();
                            page.viewing.transCheck.Checked = false;
                            GetCurrentSubD().SetTransparency(1);
                        }
                        else
                        {
                            page.viewing.SetTransparency();
                        }
                    }
                }
            }

            Global.OpenContext.IsEditingMode = true;
            Global.OpenContext.CurrentEditObjectID = subD.UniqueId;

            if (setSWUndo)
                SwUtilities.SetSWUndoObject();

        }

        public void SetRetopoPanelVisibility(bool show)
        {
            if ((Global.OpenContext.UserPage as EditSubdPMPage).retopo != null)
                (Global.OpenContext.UserPage as EditSubdPMPage).retopo.Init();
            (Global.OpenContext.UserPage as EditSubdPMPage).retopoGroup.Visible = show;
        }

        public void UpdateRetopoPanel()
        {
            if ((Global.OpenContext.UserPage as EditSubdPMPage).retopo != null)
                (Global.OpenContext.UserPage as EditSubdPMPage).retopo.Init();
        }

        public void SetCurrentSubD(VPGASubDObject subD)
        {
            if (Addin.SubDEditor.BoundaryUIGroup != null)
            {
                Addin.SubDEditor.BoundaryUIGroup.ManageSelectionChangedCallback(subD);
            }
        }

        private static bool s_isInPreEditing = false;
        public static bool IsInPreEditing
        {
            get { return s_isInPreEditing; }
            set { s_isInPreEditing = value; }
        }

        public enum EnableEditingResult
        {
            Success = 0,
            NullBody = 1,
            Failed = 2,
            UnableToMatchSubd = 3,
        }
        public EnableEditingResult EnableEditing(bool loadWithoutPID = true, VPGASubDObject subD = null,
            bool fullEditingMode = true, bool shouldSaveStream = true, object baseFeat = null, bool licenseCheck = true, bool blockAttachment = false)
        {
            Global.RepaintAllViewsDisabled = false;

            if (licenseCheck)
            {
                if (!Addin.CheckLicense())
                    return EnableEditingResult.Failed;
            }

            bool success2 = false;
            EnableEditingResult retVal = EnableEditingInternal(loadWithoutPID, subD, fullEditingMode, baseFeat);
            success2 = (retVal == EnableEditingResult.Success);

            if (fullEditingMode)
            {
                if (success2 || (Global.OpenContext != null && Global.OpenContext.IsEditingMode))
                {
                    //Attach Events
                    if (blockAttachment)
                    {
                        Addin.AttachEventsToCurrentDocument(false, false, false);
                    }
                    else
                    {
                        Addin.AttachEventsToCurrentDocument(true, true, true);
                    }
                    SwUtilities.DisableSwGraphics();

                    SwUtilities.SetIwColorsFromSwSettings();

                    GlobalFramework.UICallback.ClearContextMenu(true);

                    if (shouldSaveStream)
                    {
                        var subd = Global.CurrentEditingObject as VPGASubDObject;
                        if (subd != null)
                            subd.WasEdited = false;
                        if (subd != null)
                            subd.WasEdited = true;

                    }

                    if (blockAttachment == false)
                    {
                        if (Global.OpenContext.UserPage == null)
                            Global.OpenContext.UserPage = new EditSubdPMPage();

                        var editPage = Global.OpenContext.UserPage as EditSubdPMPage;
                        if (editPage != null)
                        {
                            editPage.CreatePropertyManagerPage();
                            editPage.SetSelectionTabVisibility();
                            editPage.Show();
                            return retVal;
                        }

                    }
                    else
                    {
                        return retVal;
                    }

                    Redraw();
                    return retVal;
                }
            }

            if (!success2)
            {
                SwUtilities.RollForward();
                SwUtilities.SafeSetBlockingState(false);
            }

            return retVal;

        }

        /// <summary>
        /// This is the internal method that is used to enable subdivision editing. It analyzes the current selection of the user
        /// to figure out if we are editing an existing subdivision object or if we are trying build a new Subdivision object atop
        /// selected geometry.
        /// </summary>
        /// <param name="loadWithoutPID">By default we try to load the subdivision command engine with the PID given, setting this to true will cause us to allow subdivision engine without a PID</param>
        /// <param name="existingSubD">the reference to the existing subdivision object/command engine, if we have one and we want to enable editing on it.</param>
        /// <param name="setSWUndo">Whether a SolidWorks undo object is set when editing an existing subdivision object</param>
        /// <returns></returns>

        private EnableEditingResult EnableEditingInternal(bool loadWithoutPID, VPGASubDObject existingSubD, bool setSWUndo = true, object baseFeat = null)
        {
            try
            {

                var activeModDoc = Addin.ActiveModDoc;
                var activeModal = SwUtilities.GetAssemModDoc();

                bool isPartActive = SwUtilities.IsPartDoc(activeModDoc);
                var origModDoc = Addin.SavedActiveDoc;
                bool isPartOrig = SwUtilities.IsPartDoc(origModDoc);
                bool isAssemOrig = SwUtilities.IsAssemblyDoc(origModDoc);

                SwAddin.EditingPart = SwUtilities.GetPartModDoc() as PartDoc;
                m_currentBodyPID = null;

                if (activeModDoc != null)
                {

                    if (existingSubD != null)
                    {
                        if (activeModal != null)
                        {
                            var subDMin = new IwVector3d(0, 0, 0);
                            var subDMax = new IwVector3d(1, 0, 0);
                            var subDMax2 = new IwVector3d(0, 1, 0);

                            var assembly = activeModal as AssemblyDoc;
                            var activePart = activeModDoc as PartDoc;

                            if (assembly != null && activePart != null)
                            {
                                bool worked = false;
                                var placement = SwUtilities.GetPartTransformFromAssembly(assembly, activePart, out worked);

                                if (worked)
                                {
                                    existingSubD.NodePlacement = (placement);
                                }
                            }
                        }

                        SwUtilities.SafeSetBlockingState(true);
                        EditSubDObject(existingSubD, setSWUndo);

                        return EnableEditingResult.Success;
                    }
                    else
                    {

                        // Analyze the selection set
                        //first lets get a feature ID from the selection set, if one exists. We are trying to work
                        //with surface features only, can't be a general shape tool.
                        Feature selFeat = baseFeat as Feature;

                        Feature iPwrFeat = null;
                        string selFeatName = null;

                        if (selFeat != null)
                        {
                            selFeatName = selFeat.Name;
                        }

                        bool needsUpdate = false;

                        if (selFeat != null)
                        {
                            bool isPartFeature = true;
                            var featureTypeName = selFeat.GetTypeName2();
                            if (featureTypeName == "RefSurface" || featureTypeName == "BaseBody")
                            {
                                isPartFeature = false;
                                // we don't need to rollback, sw ignores this feature.
                            }

                            if (isAssemOrig)
                            {
                                iPwrFeat = SwUtilities.GetFeatureFromAssemblyEditFeature(selFeat, activeModDoc);
                                if (iPwrFeat == null)
                                    return EnableEditingResult.Failed;
                                var modalDoc = SwUtilities.GetPartModDoc();
                                m_currentPID = modalDoc.Extension.GetPersistReference3(iPwrFeat) as byte[];
                                selFeatName = iPwrFeat.Name;
                            }
                            else
                            {
                                m_currentPID = activeModDoc.Extension.GetPersistReference3(selFeat) as byte[];
                                selFeatName = selFeat.Name;
                            }

                            if (m_currentPID != null)
                            {
                                bool contextSet = Addin.ContextDocMgr.SetActiveContextFromPid(SwUtilities.GetPartModDoc(), m_currentPID, null);

                                if (featureTypeName == "RefSurface" || featureTypeName == "BaseBody")
                                {
                                    Body2 body = SwUtilities.RollBackGetBody(selFeat);
                                    if (body != null)
                                    {
                                        m_currentBodyPID = activeModDoc.Extension.GetPersistReference3(body) as byte[];
                                        if (m_currentBodyPID != null && !contextSet)
                                        {
                                            contextSet = Addin.ContextDocMgr.SetActiveContextFromPid(SwUtilities.GetPartModDoc(), m_currentBodyPID, null);
                                        }
                                    }
                                }

                                if (!contextSet)
                                {
                                    contextSet = Addin.ContextDocMgr.SetActiveContextFromPid(SwUtilities.GetPartModDoc(), m_currentPID, selFeatName);
                                    if (!contextSet)
                                    {
                                        SwAddin.EditingPart = null;
                                        return EnableEditingResult.Failed;
                                    }
                                }

                                if (Global.OpenContext.UserPage == null)
                                    Global.OpenContext.UserPage = new EditSubdPMPage();
                            }

                            SwUtilities.SafeSetBlockingState(true);

                            //get the name of the feature. We are going to try to find a match, and if we are successful,
                            //edit the object, otherwise we are going to make a new subdivision object.

                            string baseFeatName = selFeat.Name;

                            //find the attached subdivision object
                            IwVector3d featNodeFrameMinPt;
                            IwVector3d featNodeFrameMaxPt;
                            IwVector3d featNodeFrameMaxPt2;

                            SwUtilities.CalculateFeatureNodePlacement(selFeat, out featNodeFrameMinPt, out featNodeFrameMaxPt, out featNodeFrameMaxPt2);

                            VPGASubDObject subDGraphObj = null;
                            VPGASubDObject subDGraphObjWrongName = null;

                            for (int i = 0; i < Global.OpenContext.GraphicObjContainer.Children.Count; i++)
                            {
                                var graphObj = Global.OpenContext.GraphicObjContainer.Children[i] as VPGASubDObject;

                                if (graphObj != null && SwUtilities.DoesSubDPidMatchThisOne(m_currentPID, graphObj))
                                {
                                    if (graphObj.Name != null && baseFeatName != null)
                                    {
                                        if (graphObj.Name != baseFeatName)
                                        {
                                            subDGraphObjWrongName = graphObj;
                                            continue;
                                        }
                                    }

                                    if (subDGraphObj != null)
                                    {
                                        subDGraphObj = graphObj;
                                    }

                                    if (!graphObj.IsVisible)
                                        graphObj.IsVisible = true;

                                    graphObj.NodePlacement = new IwAxis2Placement(featNodeFrameMaxPt2, featNodeFrameMinPt, featNodeFrameMaxPt);

                                    //update non powershelled editing objects.
                                    if (!isPartFeature)
                                        graphObj.SubDExec.FeatureType = SolidworksFeatureType.External;

                                    if (!needsUpdate)
                                    {
                                        needsUpdate = true;
                                        SwUtilities.RollBack(selFeat.Name);
                                        bool hadChanges = false;
                                        SwUtilities.UpdateSurfaceConstraints(graphObj, out hadChanges);
                                    }

                                    EditSubDObject(graphObj);

                                    return EnableEditingResult.Success;
                                }
                            }

                            if (subDGraphObj == null && subDGraphObjWrongName == null)
                            {
                                for (int i = 0; i < Global.OpenContext.GraphicObjContainer.Children.Count; i++)
                                {
                                    var graphObj = Global.OpenContext.GraphicObjContainer.Children[i] as VPGASubDObject;
                                    if (graphObj != null)
                                    {
                                        subDGraphObj = graphObj;
                                    }
                                }
                            }

                            bool subDGraphObjHasDifferentName = false;

                            if (subDGraphObj == null)
                            {
                                subDGraphObj = subDGraphObjWrongName;
                                subDGraphObjHasDifferentName = true;
                            }

                            if (subDGraphObj != null)
                            {
                                if (subDGraphObjHasDifferentName)
                                {
                                    subDGraphObjWrongName.Name = baseFeatName;
                                }

                                subDGraphObj.NodePlacement = new IwAxis2Placement(featNodeFrameMaxPt2, featNodeFrameMinPt, featNodeFrameMaxPt);

                                //update non powershelled editing objects.
                                if (!isPartFeature)
                                    subDGraphObj.SubDExec.FeatureType = SolidworksFeatureType.External;

                                if (!needsUpdate)
                                {
                                    needsUpdate = true;
                                    SwUtilities.RollBack(selFeat.Name);
                                    bool hadChanges = false;
                                    SwUtilities.UpdateSurfaceConstraints(subDGraphObj, out hadChanges);
                                }

                                EditSubDObject(subDGraphObj);

                                return EnableEditingResult.Success;
                            }
                        }



                        if (loadWithoutPID && (Global.OpenContext != null && Global.OpenContext.GraphicObjContainer != null) && Global.OpenContext.GraphicObjContainer.Children != null)
                        {
                            for (int i = 0; i < Global.OpenContext.GraphicObjContainer.Children.Count; i++)
                            {
                                var graphObj = Global.OpenContext.GraphicObjContainer.Children[i] as VPGASubDObject;

                                if (graphObj != null && graphObj.FeaturePid == null)
                                {
                                    if (!needsUpdate)
                                    {
                                        needsUpdate = true;
                                        if (selFeat != null)
                                        {
                                            SwUtilities.RollBack(selFeat.Name);
                                        }
                                        bool hadChanges = false;
                                        SwUtilities.UpdateSurfaceConstraints(graphObj, out hadChanges);
                                    }

                                    EditSubDObject(graphObj);

                                    return EnableEditingResult.Success;
                                }
                            }
                        }

                        return EnableEditingResult.UnableToMatchSubd;
                    }
                }
                else
                {
                    if (Global.OpenContext != null)
                    {
                        if (Global.OpenContext.UserPage == null)
                            Global.OpenContext.UserPage = new EditSubdPMPage();

                        (Global.OpenContext.UserPage as EditSubdPMPage).OnClose();
                        (Global.OpenContext.UserPage as EditSubdPMPage).UpdateUI(false);
                    }
                }
            }
            catch (Exception)
            {
                return EnableEditingResult.Failed;
            }


            Addin.SubDEditor.Redraw();

            if (Global.OpenContext == null || !Global.OpenContext.IsEditingMode)
                SwAddin.EditingPart = null;

            return (Global.OpenContext != null && Global.OpenContext.IsEditingMode) ? EnableEditingResult.Success : EnableEditingResult.Failed;

        }

        /// <summary>
        /// Call this method to exit the subdivision editing mode. It is not strictly required, but is a good idea to do this
        /// after you are done, then the subd editor will plant back in the tree as opposed to being stuck as editing an external
        /// body.
        /// </summary>
        public void DisableEditing(bool isCancel = false)
        {
            Addin.AttachEventsToCurrentDocument(false, false, false);

            Global.RepaintAllViewsDisabled = true;
            try
            {
                SwAddin.EditingPart = null;

                if (Global.OpenContext != null)
                {
                    var subd = GetCurrentSubD();
                    Feature editingFeature = null;
                    if (subd != null)
                    {
                        editingFeature = SwUtilities.GetFeatureOfSubD(subd);
                    }

                    if (Global.CommandModeController.CurrentCommandMode is VPGACommandModeDistributor)
                    {
                        Global.CommandModeController.PopCommandMode(true, false);
                    }

                    DocViewHandler.BlockCommandUpdates = false;

                    GlobalFramework.UICallback.ClearContextMenu(false);

                    var modDoc = Addin.ActiveModDoc;

#pragma warning disable 219
                    bool isPartFeature = SwUtilities.IsPartDoc(modDoc);
                    bool isAssemFeature = SwUtilities.IsAssemblyDoc(modDoc);
                    if (modDoc != null)
                    {
                        //Fix for full tree recompute
                        modDoc.SetSaveFlag();

                        modDoc.Extension.RemoveVisibleBox();

                        var modalDoc = SwUtilities.GetAssemModDoc();
                        if (modalDoc == null)
                            modDoc.Extension.ActiveCommandTab = "Features";
                        else
                            modalDoc.Extension.ActiveCommandTab = "Features";

                        SwUtilities.SafeSetBlockingState(false);
                    }
                    SwUtilities.EnableSwGraphics();

                    Global.OpenContext.IsEditingMode = false;
                    Global.OpenContext.CurrentEditObjectID = -1;

                    bool prevSwap = SwAddin.SkipRenenerateShelling;
                    try
                    {
                        if (editingFeature != null && !isCancel)
                        {
                            if (editingFeature.GetTypeName2() == "MacroFeature")
                            {

                                var defObj = editingFeature.GetDefinition();

                                if (isAssemFeature)
                                {
                                    Component2 cmp = SwUtilities.GetActiveAssembly().GetEditTargetComponent();
                                    editingFeature.ModifyDefinition(defObj, modDoc, cmp);
                                }
                                else
                                {
                                    editingFeature.ModifyDefinition(defObj, modDoc, null);
                                }
                            }
                        }

                        if (isCancel)
                        {
                            Addin.ContextDocMgr.ActivePartContext.RollbackEditObjectToPreviousState();
                            SwAddin.SkipRenenerateShelling = true;
                        }
                        var subd2 = Global.CurrentEditingObject as VPGASubDObject;
                        if (subd2 != null)
                            subd2.EditingFeature = null;
                        Global.ClearEditObject();
                        Global.OpenContext = null;
                    }
                    finally
                    {
                        SwAddin.SkipRenenerateShelling = prevSwap;
                    }


                    Redraw();

                    IwgfxInterface.ClearAllStatic();
                }
            }
            finally
            {
                Addin.SavedActiveDoc = null;
                Global.RepaintAllViewsDisabled = false;
            }

        }

        /// <summary>
        /// User Interface call, requests the deletion of the current selection
        /// </summary>
        public void DeleteCommand()
        {
            Addin.ExecuteCommand(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels.Delete);
        }

        /// <summary>
        /// User interface call, requests an undo of the active subdivision object.
        /// Currently undo is Subdivision global. This could be changed without
        /// too much work if this is the desire.
        /// </summary>
        /// <param name="blockOnSelectionMode"></param>
        public void UndoCommand(bool blockOnSelectionMode = false)
        {
            if (blockOnSelectionMode)
            {
                if (Global.CommandModeController.CurrentCommandMode is VPGACommandModeDistributor)
                {
                    var cur = Global.CommandModeController.CurrentCommandMode as VPGACommandModeDistributor;

                    if (cur != null)
                    {
                        if (cur.CommandModeMgr != null)
                        {
                            if (cur.CommandModeMgr.CommandModeStack.Count == 1)
                            {
                                var firstCmd = cur.CommandModeMgr.CommandModeStack.ElementAt(0);
                                if (firstCmd.GetType() == typeof(VPGASubObjectSelectionCmdMode))
                                {
                                    return;
                                }
                            }
                        }
                    }
                }
            }

            Addin.ExecuteCommand("Undo");
        }

        /// <summary>
        /// User interface call, requests that current available undo state be re-applied
        /// </summary>
        public void RedoCommand()
        {
            Addin.ExecuteCommand("Redo");
        }

        /// <summary>
        /// Command to "push" a subd back into the mesh that it came from originally. This will conform the sub-d cage/limit
        /// meshes to any changes in the original mesh. Essentially it means we have a subd mesh that is edited live, but
        /// is corresponds to a reference mesh, we are doing our editing of the subd cage, and when we are done we want to push
        /// our edits back into the reference so that constraints evaluate nicely.
        /// </summary>
        public void PushSubDBackIntoReferenceMesh()
        {
            var editSubD = GetCurrentSubDEditOfRefMesh();
            var topLevelMesh = GetTopLevelSubD();

            if (topLevelMesh != null)
            {
                topLevelMesh.HideReferenceGeometry = false;

                var refMesh = topLevelMesh.ReferenceGeometry as VPGAMeshObject;

                if (editSubD != null && refMesh != null)
                {
                    int num0;
                    editSubD.SubDExec.ControlMesh.FixNonQuadsWithTriangulation(out num0);

                    var subDMesh = editSubD.SubDExec.ControlMesh.CreateMeshStructureFromPolyBrep(false, false);
                    var refOriginalMesh = refMesh.Mesh;
                    var refSize1 = refOriginalMesh.FaceVertexCounts.Size;
                    refOriginalMesh.MergeMesh(subDMesh, true);
                    var refSize2 = refOriginalMesh.FaceVertexCounts.Size;

                    Addin.CloseLowLevelSubdEditOpenMeshEdit(editSubD, refMesh);

                    var selFaces = AbstractMeshSelection.CreateSelection(refMesh.meshExecutive, TopologyType.Face) as MeshFaceSelection;

                    for (int i = refSize1 + 1; i <= refSize2; i++)
                    {
                        selFaces.Add(i);
                    }
                    refMesh.meshExecutive.CurrentSelection = selFaces;

                    refMesh.Invalidate( ValidationTypes.Mesh
                                       | ValidationTypes.Normals
                                       | ValidationTypes.Chordal
                                       | ValidationTypes.Actions
                                       | ValidationTypes.Face
                                       | ValidationTypes.Geometry
                                       | ValidationTypes.Construction
                                       | ValidationTypes.RepaintCompositeTrianglesManager
                                       | ValidationTypes.Color
                                       | ValidationTypes.EdgeType);

                    editSubD.Dispose();
                }
            }
        }

        /// <summary>
        /// Undoes the edit of reference mesh (without pushing the mesh back into the reference mesh).
        /// </summary>
        public void UndoEditOfReferenceMesh()
        {
            var editSubD = GetCurrentSubDEditOfRefMesh();
            var topLevelMesh = GetTopLevelSubD();

            if (topLevelMesh != null && editSubD != null)
            {
                topLevelMesh.HideReferenceGeometry = false;

                var refMesh = topLevelMesh.ReferenceGeometry as VPGAMeshObject;

                if (refMesh != null)
                {
                    refMesh.meshExecutive.Undo();
                    refMesh.meshExecutive.OnMeshModified(GeomOperationTypes.Modified | GeomOperationTypes.BlockSubD);

                    refMesh.Invalidate(ValidationTypes.Mesh
                                           | ValidationTypes.Normals
                                           | ValidationTypes.Chordal
                                           | ValidationTypes.Actions
                                           | ValidationTypes.Face
                                           | ValidationTypes.Geometry
                                           | ValidationTypes.Construction
                                           | ValidationTypes.RepaintCompositeTrianglesManager
                                           | ValidationTypes.Color
                                           | ValidationTypes.EdgeType);

                    Addin.CloseLowLevelSubdEditOpenMeshEdit(editSubD, refMesh);
                    editSubD.Dispose();
                }
            }
        }

        /// <summary>
        /// This method gets called to some times try and clear whatever current mode we are in.
        /// This normally puts us back into "BestSelect" mode. If it returns false, it is because we are in
        /// BestSelect mode and could not do anything.
        /// </summary>
        /// <returns>true if we killed anything, false otherwise</returns>
        public bool EndCurrentCommand(bool isRightClick = false)
        {
            var cmdDist = Global.CommandModeController.CurrentCommandMode as VPGACommandModeDistributor;

            if (cmdDist != null)
            {
                if (cmdDist.CommandModeMgr != null)
                {
                    if (cmdDist.CommandModeMgr.CommandModeStack.Count > 1)
                    {
                        var curCmd = cmdDist.CommandModeMgr.CommandModeStack.ElementAt(0);

                        if (isRightClick)
                        {
                            if (curCmd.GetType() == typeof(VPGACreatePolyEdgesCmdMode) ||
                                curCmd.GetType() == typeof(VPGADrawPolyEdgesCmdMode))
                            {
                                if (Global.OpenContext.IsEditingMode)
                                {
                                    if (!SwUtilities.IsSWMouseModeSet())
                                        BlockRightClick = true;
                                }
                            }
                            else
                            {
                                cmdDist.RemoveCurrentMode(false);
                            }
                        }
                        else
                        {
                            cmdDist.RemoveCurrentMode(false);
                        }

                        Redraw();
                        return true;
                    }
                }
            }
            // unwind commands if we are in the case of the reference geometry constraint cases.
            if (DocumentEventHandler.SelectionFilter == CmdSelectionFilter.PlanesForCenterSelection ||
                DocumentEventHandler.SelectionFilter == CmdSelectionFilter.PlanesForOrient ||
                DocumentEventHandler.SelectionFilter == CmdSelectionFilter.PlanesForSnappingRefMeshGeometry)
            {
                (Global.OpenContext.UserPage as EditSubdPMPage).ClearPageMessage(false);
                DocumentEventHandler.SelectionFilter = CmdSelectionFilter.None;
                AbstractExecutive.IconsNeedUpdate = true;
                Addin.SubDEditor.BlockRightClick = false;

                DocViewHandler.BlockCommandUpdates = false;
            }


            AbstractExecutive.IconsNeedUpdate = true;

            return false;
        }

        public bool AddPostProcessFeatures(VPGASubDObject subd)
        {
            if (subd == null)
                return false;

            Global.RepaintAllViewsDisabled = true;
            try
            {
                if (Global.OpenContext != null)
                {
                    var mdoc = SwUtilities.GetPartModDoc();
                    mdoc.ClearSelection2(true);

                    var ext = mdoc.Extension;

                    Feature swFeat;
                    Feature swFeat2;

                    var pid = subd.FeaturePid;
                    int id = 0;
                    swFeat = mdoc.Extension.GetObjectByPersistReference3(pid, out id) as Feature;
                    swFeat2 = mdoc.Extension.GetObjectByPersistReference3(pid, out id) as Feature;

                    if (swFeat == null)
                    {
                        //we didn't find it in the part, lets look in the assembly.
                        var assem = SwUtilities.GetAssemModDoc();
                        if (assem != null)
                        {
                            swFeat = assem.Extension.GetObjectByPersistReference3(pid, out id) as Feature;
                        }

                        if (swFeat == null)
                        {
                            swFeat = SwUtilities.GetPartModDoc().Extension.GetObjectByPersistReference3(pid, out id) as Feature;
                        }
                    }

                    if (swFeat == null)
                        return false;

                    IwExtent3d subDCageBbox = new IwExtent3d();
                    subd.SubDExec.ControlMesh.CalculateBoundingBox(ref subDCageBbox);

                    subd.SelectionOff();
                    Global.OpenContext.GraphicObjContainer.EditObject = null;
                    Global.OpenContext.GizmoObjContainer.Clear();
                    SwUICallback.SuppressSelection = false;

                    var testBrep = subd.ConvertedBrep;
                    var testBrep2 = subd.SubDExec.ConstraintBrep;

                    IwTArray<Body2> bodiesInFeature = new IwTArray<Body2>();
                    IwTArray<string> ids = new IwTArray<string>();

                    var macroData = swFeat.GetDefinition() as MacroFeatureData;

                    if (macroData.GetParameterCount() == 1)
                    {
                        var shellCommand = SwAddin.GetShellCommand();

                        mdoc.FeatureManager.EditRollback((int)swMoveRollbackBarTo_e.swMoveRollbackBarToPreviousPosition, swFeat.Name);
                        var bodies = SwUtilities.GetBodiesOfFeature(swFeat);
                        var nextFeat = swFeat.GetNextFeature() as Feature;

                        bool skipCombine = false;
                        if (nextFeat != null)
                        {
                            if (nextFeat.GetTypeName2() == "CombineBodies")
                                skipCombine = true;
                        }

                        if (shellCommand.AddCombine)
                        {
                            //mate up the input body with the created body, and grab everything else
                            //some sort of match algorithm.
                            IwTArray<string> persistentIds = shellCommand.PersistentIDS;
                            Body2 masterBody = null;
                            foreach (var inputIDS in persistentIds)
                            {
                                var inputFace = (SwUtilities.GetObjectFromString(inputIDS)) as Face2;

                                if (inputFace != null)
                                {
                                    var curBody = inputFace.GetBody() as Body2;
                                    if (curBody != null)
                                    {
                                        masterBody = curBody;
                                        break;
                                    }
                                }
                            }

                            SelectionMgr selMgr = mdoc.SelectionManager;
                            SelectData selectData = selMgr.CreateSelectData();

                            Feature existingCombineFeature = null;
                            if (skipCombine)
                                existingCombineFeature = nextFeat;

                            if (masterBody != null)
                            {
                                if (existingCombineFeature == null)
                                {
                                    mdoc.ClearSelection2(true);
                                    selectData.Mark = 1;
                                    masterBody.Select2(true, selectData);
                                    selectData.Mark = 2;
                                    foreach (var bodyS in bodies)
                                        bodyS.Select2(true, selectData);
                                    mdoc.ClearSelection2(true);
                                    mdoc.Extension.SelectByID2(masterBody.Name, "SOLIDBODY", 0, 0, 0, false, 1, null, 0);
                                    foreach (var bodyS in bodies)
                                        mdoc.Extension.SelectByID2(bodyS.Name, "SOLIDBODY", 0, 0, 0, true, 2, null, 0); //combine

                                    existingCombineFeature = mdoc.FeatureManager.InsertCombineFeature((int)swBodyOperationType_e.SWBODYCUT, null, null);
                                    if (existingCombineFeature != null)
                                    {
                                        existingCombineFeature.Name = SwUtilities.GetNextAvailableName(swNameType_e.swFeatureName, swFeat.Name + "-Combine");
                                        var combData = existingCombineFeature.GetDefinition() as CombineBodiesFeatureData;
                                        existingCombineFeature.ModifyDefinition(combData, mdoc, null);
                                    }
                                }
                                else
                                {
                                    var combData = existingCombineFeature.GetDefinition() as CombineBodiesFeatureData;

                                    //Insert/Remove shelled out body from the combines (so it gets put back together) this is something
                                    //we can optimize in the future to make this more efficient.
                                    mdoc.ClearSelection2(true);
                                    selectData.Mark = 0;
                                    masterBody.Select2(true, selectData);
                                    selectData.Mark = 0;
                                    foreach (var bodyS in bodies)
                                        bodyS.Select2(true, selectData);
                                    mdoc.ClearSelection2(true);
                                    mdoc.Extension.SelectByID2(masterBody.Name, "SOLIDBODY", 0, 0, 0, false, 1, null, 0);
                                    foreach (var bodyS in bodies)
                                        mdoc.Extension.SelectByID2(bodyS.Name, "SOLIDBODY", 0, 0, 0, true, 2, null, 0); //add back

                                    //accomodate solidworks errors.
                                    combData.ReleaseSelectionAccess();
                                    existingCombineFeature.ModifyDefinition(combData, mdoc, null);
                                }

                                if (existingCombineFeature != null)
                                {
                                    mdoc.FeatureManager.EditRollback((int)swMoveRollbackBarTo_e.swMoveRollbackBarToPreviousPosition, existingCombineFeature.Name);
                                }
                            }
                        }
                    }
                }
                return true;
            }
            finally
            {
                Global.RepaintAllViewsDisabled = false;
            }

        }

        /// <summary>
        /// User interface convert to CAD method.
        /// </summary>
        /// <param name="subd"></param>
        /// <param name="inRegen"></param>
        /// <returns></returns>
        public bool ConvertCommand(VPGASubDObject subd, bool inRegen, bool skipReferenceUpdate = false)
        {
            if (subd == null)
                return false;

            Global.RepaintAllViewsDisabled = true;
            try
            {
                this.ClearSelection();

                bool success = true;

                if (subd != null)
                {
                    if (GlobalOptionsWindow.DisablePwrFeatureUpdating && inRegen)
                    {
                        skipReferenceUpdate = true;
                    }

                    if (!ConvertSubd(subd, skipReferenceUpdate))
                    {
                        success = false;
                        return false;
                    }
                }

                if (success)
                {
                    //go back into the body rather than back to whatever state we are in.
                    if (Global.OpenContext != null)
                    {
                        SwUICallback.SuppressSelection = true;

                        Global.OpenContext.ObjectExec.ClearSelection();

                        var cmdDist = Global.CommandModeController.CurrentCommandMode as VPGACommandModeDistributor;

                        if (cmdDist != null)
                        {
                            if (cmdDist.CommandModeMgr != null)
                            {
                                (Global.OpenContext.UserPage as EditSubdPMPage).SuppressShow = true;

                                while (cmdDist.CommandModeMgr.CommandModeStack.Count > 1)
                                {
                                    cmdDist.RemoveCurrentMode(false);
                                }

                                (Global.OpenContext.UserPage as EditSubdPMPage).SuppressShow = false;
                            }
                        }

                        var mdoc = SwUtilities.GetPartModDoc();
                        mdoc.ClearSelection2(true);

                        var ext = mdoc.Extension;

                        Feature swFeat;
                        Body2 swBody = null;

                        var pid = subd.FeaturePid;
                        int id = 0;
                        swFeat = mdoc.Extension.GetObjectByPersistReference3(pid, out id) as Feature;
                        swBody = mdoc.Extension.GetObjectByPersistReference3(pid, out id) as Body2;

                        bool isRefFeatOrBody = false;
                        if (swFeat != null)
                        {
                            var fName = swFeat.GetTypeName2();
                            if (fName == "BaseBody" || fName == "RefSurface")
                            {
                                isRefFeatOrBody = true;
                            }
                        }


                        //try to find body/refsurf if we didn't find it first.
                        if (m_currentBodyPID != null || isRefFeatOrBody)
                        {
                            if (swFeat == null && m_currentPID != null)
                            {
                                swFeat = mdoc.Extension.GetObjectByPersistReference3(m_currentPID, out id) as Feature;
                            }

                            if (m_currentBodyPID != null)
                            {
                                swBody = mdoc.Extension.GetObjectByPersistReference3(m_currentBodyPID, out id) as Body2;
                            }

                            m_currentBodyPID = null;
                            if (swBody != null && swFeat == null)
                            {
                                //leave this here to avoid crash, can be error prone but along time ago we ran into an issue
                                //without this that resulted in a crash.
                                swFeat = swBody.GetFeatures()[0] as Feature;
                            }

                            if (swFeat != null)
                            {
                                //maintain the body map on the swFeat
                                swFeat.SetBody2(subd.ConvertedSWBodies[0], true);

                                if (subd.FeaturePid == null)
                                {
                                    if (subd.FeaturePid == null)
                                    {
                                        subd.FeaturePid = mdoc.Extension.GetPersistReference3(swFeat) as byte[];
                                    }
                                }

                                return true;
                            }
                        }

                        if (swFeat == null)
                        {
                            if (SwUtilities.GetAssemModDoc() != null)
                            {
                                //we didn't find it in the part, lets look in the assembly.
                                swFeat = SwUtilities.GetAssemModDoc().Extension.GetObjectByPersistReference3(pid, out id) as Feature;
                            }

                            if (swFeat == null)
                            {
                                swFeat = SwUtilities.GetPartModDoc().Extension.GetObjectByPersistReference3(pid, out id) as Feature;
                            }
                        }

                        IwExtent3d subDCageBbox = new IwExtent3d();
                        subd.SubDExec.ControlMesh.CalculateBoundingBox(ref subDCageBbox);

                        subd.SelectionOff();
                        Global.OpenContext.GraphicObjContainer.EditObject = null;
                        Global.OpenContext.GizmoObjContainer.Clear();
                        SwUICallback.SuppressSelection = false;

                        var testBrep = subd.ConvertedBrep;
                        var testBrep2 = subd.SubDExec.ConstraintBrep;

                        bool doSplinePostProcess = false;
                        if (subd.PostProcess == ConversionPostProcess.PostProcessingSplines)
                        {
                            doSplinePostProcess = true;
                        }

                        if (inRegen)
                            doSplinePostProcess = false;

                        if (doSplinePostProcess && testBrep2 != null)
                        {
                            var worked = SwUtilities.GetSolidworksFaces(subd, testBrep);

                            var edges = testBrep.GetEdges();

                            var infoCurves = new IwTArray<IwCurve>();
                            var infoLocations = new IwTArray<int>();
                            var bboxLocal = new IwExtent3d();
                            testBrep.CalculateBoundingBox(ref bboxLocal, true);
                            double tolerance = bboxLocal.DiagonalVector.Length() * 1e-6;

                            foreach (var edge in edges)
                            {
                                bool isS_inf = false;

                                if (edge.IsManifold())
                                {
                                    var edgeU = edge.PrimaryEdgeuse;
                                    var edgeUR = edgeU.Radial;

                                    var f1 = edgeU.Face;
                                    var f2 = edgeUR.Face;

                                    if (worked.Contains(f1) && !worked.Contains(f2))
                                        isS_inf = true;
                                    if (worked.Contains(f2) && !worked.Contains(f1))
                                        isS_inf = true;
                                }
                                else if (edge.IsLamina())
                                {
                                    var f1 = edge.PrimaryEdgeuse.Face;
                                    if (!worked.Contains(f1))
                                        isS_inf = true;
                                }

                                if (isS_inf)
                                {
                                    var canSketchOnIt = true;

                                    for (int i = 0; i <= 10; i++)
                                    {
                                        var param = 1.0 * i / 10.0;
                                        var elocation = new IwVector3d();
                                        edge.EvaluatePoint(param, ref elocation);

                                        var solutions = new IwSolutionArray(6);

                                        testBrep2.EditingEnabled = false;
                                        IwTopologySolver.BrepPointSolve(testBrep2, elocation, IwSolverOperationType.BoundedClosest, IwSolutionRequestedType.All, testBrep2.Tolerance, 1.7976931348623158E+307, null, solutions);
                                        testBrep2.EditingEnabled = true;

                                        if (solutions.Size > 0 && solutions[0].m_vStart.m_dSolutionValue > tolerance * 1000)
                                        {
                                            canSketchOnIt = false;
                                            break;
                                        }
                                    }

                                    if (canSketchOnIt)
                                    {
                                        IwCurve curvToAdd = null;
                                        edge.Curve.Copy(ref curvToAdd);
                                        var face = edge.PrimaryEdgeuse.Face;
                                        var interval = edge.Interval;
                                        curvToAdd.Trim(ref interval);
                                        infoCurves.Add(curvToAdd);
                                        int minId = SwUtilities.GetMinIDOfFace(subd, face);
                                        infoLocations.Add(minId);
                                    }
                                }
                            }

                            for (int ind1 = 0; ind1 < infoCurves.Size - 1; ind1++)
                            {
                                var bestId = infoLocations[ind1];
                                var index = ind1;

                                for (int ind2 = ind1 + 1; ind2 < infoCurves.Size; ind2++)
                                {
                                    if (infoLocations[ind2] < bestId)
                                    {
                                        bestId = infoLocations[ind2];
                                        index = ind2;
                                    }
                                }

                                {
                                    var tId = infoLocations[index];
                                    infoLocations[index] = infoLocations[ind1];
                                    infoLocations[ind1] = tId;

                                    var tCurv = infoCurves[index];
                                    infoCurves[index] = infoCurves[ind1];
                                    infoCurves[ind1] = tCurv;
                                }
                            }

                            if (swFeat != null)
                            {
                                Feature featBeforeNext = null;

                                var vv1 = swFeat.GetFirstSubFeature() as Feature;

                                //dragging of sketches this way can cause problems with our backward referencing agents
                                // this prevents dragging of 3 dimensional sketches between power features because we can't make reliable events for it
                                if (vv1 != null)
                                {
                                    if (vv1.GetTypeName2() == "3DProfileFeature")
                                    {
                                        featBeforeNext = vv1;
                                    }
                                }

                                var sk = IwToSwConverter.CreateSketchSplines(swFeat, featBeforeNext, infoCurves);
                                if (sk != null)
                                {
                                    if (featBeforeNext == null)
                                        swFeat.MakeSubFeature(sk as Feature);
                                }
                            }
                        }

                        IwTArray<Body2> bodiesInFeature = new IwTArray<Body2>();
                        IwTArray<string> ids = new IwTArray<string>();
                        Feature iFeature = null;

                        bool doSheetPostProcess = false;
                        if (subd.PostProcess == ConversionPostProcess.PostProcessingSheets)
                        {
                            doSheetPostProcess = true;
                        }

                        IwTArray<Body2> newBodies = null;

                        if (inRegen)
                            doSheetPostProcess = false;

                        if (doSheetPostProcess)
                        {
                            SwAddin.SkipReferenceUpdate = true;
                            try
                            {
                                mdoc.FeatureManager.EditRollback((int)swMoveRollbackBarTo_e.swMoveRollbackBarToPreviousPosition,
                                    swFeat.Name);
                            }
                            finally
                            {
                                SwAddin.SkipReferenceUpdate = false;
                            }

                            //Before we let go of our references, lets make a copy of our IDs.
                            //currently we do this too get our constraints in the same order, but this needs
                            //to be changed by pulling the event updates into the graphical subds.
                            IwTArray<string> constraintIDS = new IwTArray<string>();

                            DeleteFaceFeatureData dataDel = null;

                            HashSet<Body2> bodiesInImport = new HashSet<Body2>();

                            var constraints = SwUtilities.GetTagStringReferenceIds(subd);
                            Feature IFeature = null;

                            if (swFeat != null)
                            {
                                //if the first feature after our body feature is a deleteFace feature our job is to erase it.

                                IFeature = swFeat.GetNextFeature() as Feature;

                                if (IFeature != null)
                                {
                                    var featTypeName = IFeature.GetTypeName2();
                                    var featName = IFeature.Name;
                                    if (featTypeName == "DelFace")
                                    {
                                        var ss = IFeature.IsSuppressed();
                                        var featDataDel = IFeature.GetDefinition() as DeleteFaceFeatureData;

                                        if (featDataDel != null)
                                        {
                                            featDataDel.AccessSelections(mdoc, null);
                                            int deletedFacesCount = featDataDel.GetDeletedFacesCount();
                                            object deletedFaces = featDataDel.GetDeletedFaces();
                                            if (deletedFaces != null)
                                            {
                                                var faces = deletedFaces as object[];
                                                for (int i = 0; i < deletedFacesCount; i++)
                                                {
                                                    var face = faces[i] as Face;
                                                    var testBbody = face.GetBody() as Body2;

                                                    if (face != null)
                                                    {
                                                        var tName = SwUtilities.GetStringFromID(((byte[])ext.GetPersistReference3(face)));
                                                        constraintIDS.Add(tName);
                                                    }
                                                }
                                            }
                                            featDataDel.ReleaseSelectionAccess();
                                            featDataDel = null;
                                        }
                                    }
                                }
                            }

                            IwTArray<bool> hadConstraints = new IwTArray<bool>();

                            bool hadAtLeastOneConstraint = false;
                            bool didConstraintDelete = false;

                            IwTArray<object> resolvedConstraints = new IwTArray<object>();
                            int foundIndex = 0;


                            foreach (var sId in constraints)
                            {
                                var o = SwUtilities.GetObjectFromString(sId);
                                resolvedConstraints.Add(o);
                            }

                            //prepass for reference geometry
                            if (constraints.Size != constraintIDS.Size && constraintIDS.Size > 0)
                            {
                                //delete all apparently non matching ids and delete constraints + associations

                                IwTArray<object> toDelete = new IwTArray<object>();


                                foreach (var id2 in constraints)
                                {
                                    var o = SwUtilities.GetObjectFromString(id2);
                                    var deleteId = constraintIDS.Contains(id2);

                                    hadConstraints.Add(deleteId);

                                    if (o != null)
                                    {
                                        if (deleteId)
                                            hadAtLeastOneConstraint = true;

                                        var testFace = o as Face2;

                                        bool needsDelete = false;
                                        if (testFace != null)
                                        {
                                            var originalBody = testFace.GetBody() as Body2;
                                            var originalModFaces = originalBody.GetFaces() as object[];

                                            for (int i = 0; i < originalModFaces.Length; i++)
                                            {
                                                if (!resolvedConstraints.FindElement(originalModFaces[i], ref foundIndex))
                                                {
                                                    needsDelete = true;
                                                }
                                            }
                                        }


                                        if (needsDelete)
                                        {
                                            ids.Add(id2);
                                            toDelete.Add(o);
                                        }
                                    }
                                    else
                                    {
                                        IwAssert.Message("Power Surfacing Import Reference Error: Failed to find imported surface.");
                                    }

                                }


                                if (toDelete.Size > 0 && hadAtLeastOneConstraint)
                                {
                                    SelectionMgr selMgr = mdoc.SelectionManager;
                                    var selectData = selMgr.CreateSelectData();
                                    selMgr.AddSelectionListObject(IFeature, selectData);
                                    didConstraintDelete = ext.DeleteSelection2((int)swDeleteSelectionOptions_e.swDelete_Children);
                                }
                            }


                            IwTArray<int> faceIds = new IwTArray<int>();
                            IwTArray<int> featIds = new IwTArray<int>();

                            if ((constraints.Size > 0 && constraintIDS.Size == 0) || didConstraintDelete)
                            {
                                //select them for deletion. Do this in two steps. The first is for bodies, which may or may not be surfaces
                                bool cutASurface = false;
                                mdoc.ClearSelection2(true);
                                foreach (var id2 in constraints)
                                {
                                    var o = SwUtilities.GetObjectFromString(id2);
                                    if (o != null)
                                    {
                                        SelectionMgr selMgr = mdoc.SelectionManager;

                                        var testFace = o as Face2;
                                        if (testFace != null)
                                        {
                                            var testb = testFace.GetBody() as Body2;
                                            bool hasDifferences = false;
                                            var originalModFaces = testb.GetFaces() as object[];

                                            for (int i = 0; i < originalModFaces.Length; i++)
                                            {
                                                if (!resolvedConstraints.FindElement(originalModFaces[i], ref foundIndex))
                                                {
                                                    hasDifferences = true;
                                                }
                                            }

                                            if (!hasDifferences)
                                            {
                                                bodiesInFeature.AddUnique(testb);
                                            }
                                            else
                                            {
                                                ids.Add(id2);

                                                var featId = testFace.GetFeatureId();
                                                var faceId = testFace.GetFaceId();

                                                faceIds.Add(faceId);
                                                featIds.Add(featId);

                                                var selCount = selMgr.GetSelectedObjectCount2(-1);
                                                selMgr.AddSelectionListObject(o, null);
                                                var selCount2 = selMgr.GetSelectedObjectCount2(-1);

                                                if (selCount == selCount2)
                                                {
                                                    IwAssert.Message("Unable to select face for deletion");
                                                }
                                                cutASurface = true;

                                            }

                                        }
                                    }
                                    else
                                    {
                                        IwAssert.Message("Power Surfacing Import Reference Error: Failed to find imported surface.");
                                    }
                                }
                                var mgrPart = mdoc.FeatureManager;
                                if (cutASurface)
                                {
                                    if (ext.InsertDeleteFace(0))
                                    {
                                        var newFeat = ext.GetLastFeatureAdded() as Feature;
                                        newFeat.Name = SwUtilities.GetNextAvailableName(swNameType_e.swFeatureName, swFeat.Name + "-DelRefFace");
                                        iFeature = newFeat;
                                        if (SwUtilities.previousEndFeatureName == swFeat.Name || SwUtilities.previousEndFeatureName == null)
                                        {
                                            SwUtilities.previousEndFeatureName = iFeature.Name;
                                        }
                                    }
                                }
                            }
                            //roll back badly created surfaces.

                            mdoc.FeatureManager.EditRollback((int)swMoveRollbackBarTo_e.swMoveRollbackBarToPreviousPosition, swFeat.Name);

                            var delNext = swFeat.GetNextFeature() as Feature;
                            if (delNext != null && delNext.GetTypeName2() == "DelFace")
                            {
                                iFeature = delNext;
                                mdoc.FeatureManager.EditRollback((int)swMoveRollbackBarTo_e.swMoveRollbackBarToPreviousPosition, iFeature.Name);
                                newBodies = SwUtilities.GetBodiesOfFeature(iFeature);
                            }

                            bool doBrepPostProcess = false;
                            if (subd.PostProcess == ConversionPostProcess.PostProcessingSheets)
                            {
                                doBrepPostProcess = true;
                            }

                            if (inRegen)
                                doBrepPostProcess = false;

                            if (doBrepPostProcess)
                            {
                                IwTArray<Body2> bodiesSelect = new IwTArray<Body2>();

                                var bodies1 = SwUtilities.GetBodiesOfFeature(swFeat);
                                bodiesSelect.Append(bodies1);

                                if (iFeature != null)
                                {
                                    if (newBodies.Size > 0)
                                    {
                                        bodiesSelect.Append(newBodies);
                                    }
                                }

                                mdoc.ClearSelection2(true);
                                SelectionMgr selMgr = mdoc.SelectionManager;
                                SelectData selectData = selMgr.CreateSelectData();

                                double tol = (subDCageBbox.DiagonalVector.Length()) * .001;
                                double thickenDist = .1;
                                Feature sheetFeatureToCombine = null;

                                //the sketch will always indicate the creation of sew feature
                                Feature nextF = swFeat.GetNextFeature() as Feature;
                                if (nextF != null && nextF.GetTypeName2() == "DelFace")
                                {
                                    nextF = nextF.GetNextFeature() as Feature;
                                }

                                if (nextF != null && nextF.GetTypeName2() == "SewRefSurface")
                                {
                                    sheetFeatureToCombine = nextF;
                                }

                                if (sheetFeatureToCombine == null)
                                {
                                    foreach (var b in bodiesSelect)
                                    {
                                        selectData.Mark = 1;
                                        b.Select2(true, selectData);
                                    }

                                    //if we are doing a surface, make some surface, otherwise a solid.

                                    sheetFeatureToCombine = mdoc.FeatureManager.InsertSewRefSurface(false, true, false, Math.Max(1e-4, tol), thickenDist);

                                    if (sheetFeatureToCombine != null)
                                    {
                                        sheetFeatureToCombine.Name = SwUtilities.GetNextAvailableName(swNameType_e.swFeatureName, swFeat.Name + "-Knit");

                                        var sewRsurfFeatureData = sheetFeatureToCombine.GetDefinition() as SurfaceKnitFeatureData;
                                        var made = sewRsurfFeatureData.UseTryToFormSolid;
                                        sewRsurfFeatureData.UseTryToFormSolid = true;
                                        sheetFeatureToCombine.ModifyDefinition(sewRsurfFeatureData, mdoc, null);
                                    }
                                }
                                else
                                {
                                    var sewRsurfFeatureData = sheetFeatureToCombine.GetDefinition() as SurfaceKnitFeatureData;
                                    sewRsurfFeatureData.AccessSelections(mdoc, null);
                                    foreach (var b in bodiesSelect)
                                    {
                                        selectData.Mark = 1;
                                        b.Select2(true, selectData);
                                    }

                                    sewRsurfFeatureData.UseTryToFormSolid = true;
                                    sheetFeatureToCombine.ModifyDefinition(sewRsurfFeatureData, mdoc, null);

                                }

                                if (sheetFeatureToCombine != null)
                                {
                                    mdoc.FeatureManager.EditRollback((int)swMoveRollbackBarTo_e.swMoveRollbackBarToPreviousPosition, sheetFeatureToCombine.Name);

                                    if (SwUtilities.previousEndFeatureName == swFeat.Name ||
                                        (iFeature != null && SwUtilities.previousEndFeatureName == iFeature.Name) ||
                                        SwUtilities.previousEndFeatureName == null)
                                    {
                                        SwUtilities.previousEndFeatureName = sheetFeatureToCombine.Name;
                                    }
                                }
                            }
                        }
                    }

                    return true;
                }


                return true;
            }
            finally
            {
                Global.RepaintAllViewsDisabled = false;
            }
        }

        public Feature ConvertShellCommand(VPGASubDObject subd, bool inRegen, bool doingShelling, bool doingThicken)
        {
            if (subd == null)
                return null;

            Global.RepaintAllViewsDisabled = true;
            try
            {
                bool success = true;

                if (subd != null)
                {
                    if (!ConvertShellSubd(subd, doingShelling, doingThicken))
                    {
                        success = false;
                        return null;
                    }
                }

                if (success)
                {
                    //go back into the body rather than back to whatever state we are in.
                    if (Global.OpenContext != null)
                    {
                        SwUICallback.SuppressSelection = true;

                        var mdoc = SwUtilities.GetPartModDoc();
                        var ext = mdoc.Extension;

                        var pid = subd.FeaturePid;
                        int id = 0;
                        Feature swFeat = mdoc.Extension.GetObjectByPersistReference3(pid, out id) as Feature;
                        if (swFeat == null)
                        {
                            if (SwUtilities.GetAssemModDoc() != null)
                            {
                                //we didn't find it in the part, lets look in the assembly.
                                swFeat = SwUtilities.GetAssemModDoc().Extension.GetObjectByPersistReference3(pid, out id) as Feature;
                            }

                            if (swFeat == null)
                            {
                                swFeat = SwUtilities.GetPartModDoc().Extension.GetObjectByPersistReference3(pid, out id) as Feature;
                            }
                        }

                        return swFeat;
                    }
                }
                return null;
            }
            finally
            {
                Global.RepaintAllViewsDisabled = false;
            }
        }

        public bool ConvertSubdToBrep(VPGASubDObject subD)
        {
            bool successValue = true;
            try
            {
                //Convert our SubD into a brep that can then be brought into SW.
                if (subD.ConvertedBrep == null || (subD.WasEdited && !subD.UpdatingBodyFrozen))
                {
                    //clear out any stale, previously converted bodies
                    foreach (Body2 body2 in subD.ConvertedSWBodies)
                    {
                        Marshal.FinalReleaseComObject(body2);
                    }
                    subD.ConvertedSWBodies.ReSet();

                    //Ensure we have a brep object. Do this by passing our 
                    //subd into the conversion dialog and have it create a brep. This brep will be held in
                    //the subd/limitsurface object.
                    var convertDialog = new ConvertToCADProgress(Addin);

                    //Set the properties we want on our form.
                    convertDialog.fileName = subD.FileName;
                    convertDialog.SubD = subD;

                    convertDialog.ShowDialogAsSWChild();

                    if (convertDialog.ConvertedBrep != null)
                    {
                        // Before analysis, operate on any seam faces and split them before offsetting
                        // this will allow us to flip normals correctly without getting ambiguous planes.
                        foreach (var face in convertDialog.ConvertedBrep.GetFaces())
                        {
                            IwSurface srf = face.Surface;
                            
                            // extract out periodicity in each direction
                            bool bIsUPeriodic = srf.IsPeriodic(face.UVDomain, IwSrfParamType.IwSrfParamTypeU, null);
                            bool bIsVPeriodic = srf.IsPeriodic(face.UVDomain, IwSrfParamType.IwSrfParamTypeV, null);

                            // we need to split this face if it is both periodic in both directions.
                            if (bIsUPeriodic & bIsVPeriodic)
                            {
                                // split at seam if needed.
                                var theFaces = new IwTArray<IwFace>();
                                var result = IwTrimmingTools.SplitAtSeams(face.Tolerance, face, theFaces, true);
                            }
                        }

                        subD.ConvertedBrep= convertDialog.ConvertedBrep;
                        subD.WasEdited = false;                       
                    }
                    else
                    {
                        Addin.iSwApp.SendMsgToUser2("Failed to convert \"Scene Subd\" \n", (int)swMessageBoxIcon_e.swMbWarning, (int)swMessageBoxBtn_e.swMbOk);
                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                successValue = false;
                Addin.iSwApp.SendMsgToUser2("Failed to convert \"Scene Subd\" \n" + e.Message, (int)swMessageBoxIcon_e.swMbWarning, (int)swMessageBoxBtn_e.swMbOk);
            }

            return successValue;
        }

        /// <summary>
        /// Our core function for creating the breps that are required by SolidWorks without causing regen of SW
        /// </summary>
        /// <param name="subD"></param>
        public bool ConvertSubd(VPGASubDObject subD, bool skipReferenceUpdate)
        {
            var prevValue = Global.RepaintAllViewsDisabled;
            Global.RepaintAllViewsDisabled = true;

            try
            {
                var successValue = false;

                //Allow us to suppress constraints in dragging mode, if needed
                if (subD == SwAddin.SkipUpdateRefOnThisSubD)
                {
                    skipReferenceUpdate = true;
                }

                var constraintsWork = true;
                //Do some constraint stuff.
                if (!skipReferenceUpdate)
                {
                    SwUtilities.UpdateSurfaceConstraints(subD, out constraintsWork);
                }

                if (!constraintsWork)
                {
                    subD.WasEdited = true;
                }

                //Ensure we have a brep object. This brep will be held in
                //the subd/limitsurface object.
                if (!ConvertSubdToBrep(subD))
                {
                    return successValue;
                }

                //Create SW bodies from our brep object.
                if (subD.ConvertedSWBodies.Size == 0)
                {

                    try
                    {
                        //these files can be big, make them show progress.
                        if (subD.ConvertedBrep.GetFaces().Size > 100)
                        {
                            var convert = new ConvertBrepToSWProgress(Addin, false, subD.ConvertedBrep);
                            convert.CenterAfterLoad = false;
                            convert.fileName = subD.FileName;
                            if (convert.fileName == null)
                                convert.fileName = subD.Name;
                            convert.SubD = subD;
                            convert.ModDocPart = SwUtilities.GetPartModDoc();
                            convert.ModDocAssem = SwUtilities.GetAssemModDoc();
                            convert.ShowDialogAsSWChild();
                            successValue = convert.SuccessfulLoad;
                        }
                        else
                        {
                            var convert = new IwToSwConverter(false, false);

                            string fname = "";

                            if (subD.FileName != null)
                            {
                                var nodeByDots = subD.FileName.Split('\\');
                                fname = nodeByDots[nodeByDots.Length - 1].Split('.')[0];
                            }

                            if (subD.Name != null)
                                fname = subD.Name;

                            bool ShouldTranslateGeommetry = true;
                            
                            
                            //use the brep directly, do not use the progress bar.
                            var convert2 = new ConvertBrepToSWProgress(Addin, false, subD.ConvertedBrep);
                            successValue = convert.LoadBreps(subD, SwUtilities.GetPartModDoc(), SwUtilities.GetAssemModDoc(), fname, ShouldTranslateGeommetry, null);
                        }
                    }
                    catch (Exception e)
                    {
                        Addin.iSwApp.SendMsgToUser2("Failed to convert \"Scene Subd\" \n" + e.Message, (int)swMessageBoxIcon_e.swMbWarning, (int)swMessageBoxBtn_e.swMbOk);
                    }
                    finally
                    {
                        if (successValue && Addin.ContextDocMgr.ActivePartContext != null)
                        {
                            if (Addin.ContextDocMgr.ActivePartContext.FeatureContext != null)
                            {
                                Addin.ContextDocMgr.ActivePartContext.FeatureContext.SaveContextToStream();
                            }
                            else
                            {
                                IwAssert.Fails( "Feature context is null" );
                            }

                            var modDoc = SwUtilities.GetPartModDoc();
                            if (modDoc != null)
                            {
                                modDoc.SetSaveFlag();
                            }
                            else
                            {
                                IwAssert.Fails("SavedPartDoc is not set!");
                            }
                        }
                    }
                }

                return successValue;
            }
            finally
            {
                Global.RepaintAllViewsDisabled = prevValue;
            }
        }

        /// <summary>
        /// Our core function for creating the breps that are required by SolidWorks without causing regen of SW
        /// </summary>
        /// <param name="subD"></param>
        public bool ConvertShellSubd(VPGASubDObject subD, bool doingShelling, bool doingThicken)
        {
            var prevValue = Global.RepaintAllViewsDisabled;
            Global.RepaintAllViewsDisabled = true;

            try
            {
                var successValue = false;

                //Ensure we have a brep object. This brep will be held in
                //the subd/limitsurface object.
                if (!ConvertSubdToBrep(subD))
                {
                    return successValue;
                }

                //Create SW bodies from our brep object.
                if (subD.ConvertedSWBodies.Size == 0)
                {

                    try
                    {
                        //these files can be big, make them show progress.
                        if (subD.ConvertedBrep.GetFaces().Size > 100)
                        {
                            var convert = new ConvertBrepToSWProgress(Addin, true, subD.ConvertedBrep);
                            convert.CenterAfterLoad = false;
                            convert.fileName = subD.FileName;
                            if (convert.fileName == null)
                                convert.fileName = subD.Name;
                            convert.SubD = subD;
                            convert.ModDocPart = SwUtilities.GetPartModDoc();
                            convert.ModDocAssem = SwUtilities.GetAssemModDoc();
                            convert.ShowDialogAsSWChild();
                            successValue = convert.SuccessfulLoad;
                        }
                        else
                        {
                            var convert = new IwToSwConverter(doingShelling, doingThicken);

                            string fname = "";

                            if (subD.FileName != null)
                            {
                                var nodeByDots = subD.FileName.Split('\\');
                                fname = nodeByDots[nodeByDots.Length - 1].Split('.')[0];
                            }

                            if (subD.Name != null)
                                fname = subD.Name;

                            bool ShouldTranslateGeommetry = true;
                            
                            //use the brep directly, do not use the progress bar.
                            var convert2 = new ConvertBrepToSWProgress(Addin, true, subD.ConvertedBrep);
                            foreach (Body2 body2 in subD.ConvertedSWBodies)
                            {
                                Marshal.FinalReleaseComObject(body2);
                            }
                            subD.ConvertedSWBodies.ReSet();
                            if (Addin.PowerShellPage.PowerShellOptions != null)
                            {
                                subD.EditingFeature = Addin.PowerShellPage.PowerShellOptions.m_feature;
                            } else if (Addin.PowerShellPage.PowerThickenOptions != null)
                            {
                                subD.EditingFeature = Addin.PowerShellPage.PowerThickenOptions.m_feature;
                            }

                            successValue = convert.LoadBreps(subD, SwUtilities.GetPartModDoc(), SwUtilities.GetAssemModDoc(), fname, ShouldTranslateGeommetry, null);
                        }
                    }
                    catch (Exception e)
                    {
                        Addin.iSwApp.SendMsgToUser2("Failed to convert \"Scene Subd\" \n" + e.Message, (int)swMessageBoxIcon_e.swMbWarning, (int)swMessageBoxBtn_e.swMbOk);
                    }
                    finally
                    {
                        if (successValue && Addin.ContextDocMgr.ActivePartContext != null)
                        {
                            if (Addin.ContextDocMgr.ActivePartContext.FeatureContext != null)
                            {
                                Addin.ContextDocMgr.ActivePartContext.FeatureContext.SaveContextToStream();
                            }
                            else
                            {
                                IwAssert.Fails( "Feature context is null" );
                            }

                            var modDoc = SwUtilities.GetPartModDoc();
                            if (modDoc != null)
                            {
                                modDoc.SetSaveFlag();
                            }
                            else
                            {
                                IwAssert.Fails("SavedPartDoc is not set!");
                            }
                        }
                    }
                }

                return successValue;
            }
            finally
            {
                Global.RepaintAllViewsDisabled = prevValue;
            }
        }
    }
}

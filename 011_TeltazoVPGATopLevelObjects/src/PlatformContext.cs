/*
 * Holds one document's model state: persisted settings such as ambient occlusion, up axis, tool
 * values, build volume and active part, plus child containers in its graph (render settings,
 * viewports, animations, gizmos, materials, object executive). Many of those containers are found
 * on demand with GetSingleChild and cached in non-persisted fields, and several accessors build
 * the child when none is found, so reading a property can add nodes to the graph. The two-argument
 * constructor builds a new document's graph and ends with InitializeNonSerializedComponents and
 * InitializeGraphRecursive. ReadContextFromDB runs those same two steps after restoring nodes and
 * relations, so new and loaded documents reach the same state. Geometry-adding methods place new
 * containers under Global.OpenContext.ActivePart, which the constructor sets to this context.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using Teltazo.Imaging;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.VPGATopLevelObjects.Animation;
using System.Linq;
using Teltazo.VPGATopLevelObjects.ObjectLevel;
using Teltazo.VPGATopLevelObjects.Diagnostics;
using Teltazo.SubCommands;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.OpenGL;

namespace Teltazo.VPGATopLevelObjects
{
	[System.Serializable]
    [PersistedContract("psiw.vpgatoplevelobjects.platformcontext", 2)]
	public class PlatformContext : IwCoreContext
	{
        /// <summary>
        /// Not persisted, so it holds nothing after a document is read until other code sets it.
        /// </summary>
        [NonSerialized]
        public IwTArray<Guid> IsolatedHiddenObjects;

        /// <summary>
        /// Not persisted; kept only for the running session.
        /// </summary>
        [NonSerialized]
        public MemoryStream IsolateSavedCamera;

		#region Member Variables
		/// <summary>
		/// Cache for RenderSettings, reset to null in InitializeNonSerializedComponents so the
		/// getter looks up the graph child again.
		/// </summary>
		[NonSerialized]
		private DocumentRenderSettings m_renderSettings;
		[NonSerialized]
		private Camera m_renderCamera;
		/// <summary>
		/// Filled on first read of HDRIImage; only the file name in m_hdriFileName is persisted.
		/// </summary>
		[NonSerialized]
		public IwHDRIImage m_HDRIImage;
		/// <summary>
		/// A null or blank name means HDRIImage loads the startup environment beside the executing
		/// assembly.
		/// </summary>
		[PersistedField(3)]
		private string m_hdriFileName;

		/// <summary>
		/// Ambient occlusion is a scalar in shader range [0, 1].
		/// </summary>
		[PersistedField(1)]
		private double m_ambientOcclusionDarkness = 1.0;
		/// <summary>
		/// AO ray length is independent of the continuous AO strength slider.
		/// </summary>
		[PersistedField(2)]
		private double m_ambientOcclusionRayDistanceModelPercent = 2.5;
		/// <summary>
		/// Kept as a GUID rather than a reference; ActivePart resolves it and resets it to Empty
		/// when the node is gone or disposed.
		/// </summary>
		[PersistedField(4)]
		private Guid m_activePartGuid = Guid.Empty;
		[PersistedField(5)]
		private WorldUpAxis m_upDirection = WorldUpAxis.Z;
		[PersistedField(6)]
		private double m_advancedExpansionAngle = 30;
		[PersistedField(7)]
		private int m_advancedExpansionRings = 5;
		[PersistedField(8)]
		private int m_brushSize = 50;
		/// <summary>
		/// The field: target puts the persisted attribute on the auto-property's backing field.
		/// </summary>
		[field: PersistedField(9)]
		public EditingUpdateMode UpdatingModeForEditing { get; set; } = EditingUpdateMode.UpdateOnEndEditing;
		[PersistedField(10)]
		private bool m_useSensitiveTransforms = false;
		[PersistedField(11)]
		private double m_sensitiveTransformFactor = 10.0;
		[PersistedField(12)]
		private bool m_changeOnlyUnitsName;
		[PersistedField(13)]
		private int m_decimalPlacesToDisplay = 3;
		[PersistedField(14)]
		private double m_referenceMeshZPushBackScale = 1.0;
		[PersistedField(15)]
		private double m_objectZPushBackScale = 1.0;
		[PersistedField(16)]
		private double m_imageScale;
		[PersistedField(17)]
		private PrinterPresetsType m_printerPresets;
		/// <summary>
		/// The default is a 200 by 200 by 200 box centered on X and Y with its floor at Z = 0;
		/// ScaleEverything multiplies both corners.
		/// </summary>
		[PersistedField(18)]
		private IwExtent3d m_buildVolume = new IwExtent3d(new IwVector3d(-100, -100, 0), new IwVector3d(100, 100, 200));
		[NonSerialized]
		private GizmoContainer m_gizmoObjContainer;
		[NonSerialized]
		private ViewportContainer m_viewportContainer;
		[NonSerialized]
		private AnimationContainer m_animationContainer;
		[PersistedField(19)]
		private double m_smoothCmdRadius = 50.0;
		[PersistedField(20)]
		private double m_smoothCmdStrength = 0.3d;
		[PersistedField(21)]
		private IwVector3d objectCenter = new IwVector3d(0.0, 0.0, 40.0);
		[PersistedField(22)]
		private double objectRadius = 50.0;
		/// <summary>
		/// Created on first use by AssemblyEdits and disposed in Dispose.
		/// </summary>
		[NonSerialized]
		private AssemblyEditHistory m_assemblyEdits;
		[NonSerialized]
		private ObjectExecutive m_objectExec;
		/// <summary>
		/// 2 is the 2 in [PersistedContract("psiw.vpgatoplevelobjects.platformcontext", 2)]
		/// </summary>
		[PersistedField(24, "null", SinceVersion = 2)]
		string m_recordedScript;

		/// <summary>
		/// Empty means no active plane; ActiveConstructionPlane resolves it under
		/// GraphicObjContainer.
		/// </summary>
		[PersistedField(23)]
		protected Guid m_activeConstructionPlaneUniqueID = Guid.Empty;

		/// <summary>
		/// Created lazily by CMController, and its command stack is cleared in Dispose.
		/// </summary>
		[NonSerialized]
		private CommandModeController m_cmController;

		/// <summary>
		/// Static, so these writers are shared by every context.
		/// </summary>
		public static StreamWriter DebugStreamWrite;
		public static StreamWriter DebugStreamRead;
        #endregion
        #region Construction / Initialization


        /// <summary>
        /// Passes a null parent and builds no children or containers; only the two-argument
        /// constructor sets up a new document's graph.
        /// </summary>
        public PlatformContext()
			: base(null)
		{
			
		}

		public PlatformContext(string name, GraphNode parent)
			: base(parent)
		{
			// Up axis and ambient occlusion come from platform settings when present, else Z, 1.0
			// and 2.5, matching the field defaults. They are written to the fields directly, so
			// the property setters' clamping and change handling are not run here.
			m_upDirection = WorldUpAxisUtility.Normalize(Global.PlatformSettings?.UpDirection ?? WorldUpAxis.Z);
			ViewportEffectsSettings effects = Global.PlatformSettings?.ViewportEffects;
			m_ambientOcclusionDarkness = effects?.AoStrength ?? 1.0;
			m_ambientOcclusionRayDistanceModelPercent = effects?.AoRadiusPercent ?? 2.5;
			// Set before any child is built, because CreateInitialConstructionPlanes, the part
			// container below and the geometry methods reach this context through
			// Global.OpenContext.
			Global.OpenContext = this;

			// Touch these properties so they are created
			var _ = RenderSettings;
			var solidworksImportRegistry = SolidworksImports;
			var _2 = VolumeClippers;
			// The table is built with this context as parent; PartParameterTable later finds it by
			// type, so the local is not needed again.
			IwEquationTable eqnTable = new IwEquationTable(this);

			ModelUnits = Global.PlatformSettings.DefaultModelUnits;

			// The same container and single-viewport layout that EnsureViewportForPresentation
			// rebuilds for a read document that lacks them.
			ViewportContainer viewportContainer = new ViewportContainer(this);
			viewportContainer.Name = "ViewPort Container";
			ViewportLayout viewportLayout = new ViewportLayout(viewportContainer, "Layout1", ViewportLayoutType.SingleViewport);
			viewportContainer.ActiveChild = viewportLayout;

			var graphicObjContainer = new GraphicObjContainer(this);
			AnimationContainer animationContainer = new AnimationContainer(this);

			ObjectExecutive objectExecutive = new ObjectExecutive(this);

			IwMaterialContainer materialContainer = new IwMaterialContainer(this);
			// The template registry is read below and through MaterialTemlateContainer.
			IwMaterialTemplateContainer materialTemplates = new IwMaterialTemplateContainer(this);

			// All three default materials below are instances of this one template and differ only
			// in definition and name.
			IwMaterialTemplate materialTemplate = MaterialTemlateContainer[BuiltinMaterialType.HighlightedTextured];

			// The class node named Basic receives the SubD, Brep and Mesh default materials, each
			// with front and back-face colors from platform settings.
			GraphNode materialClass = new GraphNode(materialContainer) { Name = "Basic" };
			IwMaterialDefinition materialDefinition = new IwMaterialDefinition("SubD Default", Global.PlatformSettings.SubDDefaultColor, Global.PlatformSettings.SubDDefaultBackFaceColor);
			IwMaterial newMaterial = materialTemplate.Instantiate();
			newMaterial.MaterialDef = materialDefinition;
			newMaterial.Name = materialDefinition.MaterialName;
			materialClass.AddChild(newMaterial);

			materialDefinition = new IwMaterialDefinition("Brep Default", Global.PlatformSettings.BrepDefaultColor, Global.PlatformSettings.BrepDefaultBackFaceColor);
			newMaterial = materialTemplate.Instantiate();
			newMaterial.MaterialDef = materialDefinition;
			newMaterial.Name = materialDefinition.MaterialName;
			materialClass.AddChild(newMaterial);

			materialDefinition = new IwMaterialDefinition("Mesh Default", Global.PlatformSettings.MeshDefaultColor, Global.PlatformSettings.MeshDefaultBackFaceColor);
			newMaterial = materialTemplate.Instantiate();
			newMaterial.MaterialDef = materialDefinition;
			newMaterial.Name = materialDefinition.MaterialName;
			materialClass.AddChild(newMaterial);

			// Global.OpenContext is this context here, so the part container sits under this
			// context's graphic object container.
			PartHistoryContainer parts = new PartHistoryContainer(Global.OpenContext.GraphicObjContainer);
			// Puts the three built-in planes into the new part and makes the top plane active.
			CreateInitialConstructionPlanes(parts);

			// The same two steps ReadContextFromDB runs after a read, so a new and a restored
			// document end in matching state.
			InitializeNonSerializedComponents();

			this.InitializeGraphRecursive();

			PrinterPresetsForBuildVolume = Global.PlatformSettings.PrinterPresetsForBuildVolume;

			// Building the default graph is not a user edit, so the modified flag is cleared after
			// all setup above.
			IsContextModified = false;
			ResetWindows();
		}

		/// <summary>
		/// Repeat calls add no duplicates: a plane command with the expected name whose plane is
		/// locked against moving and deleting is reused. Each plane is kept at a fixed index (0
		/// top, 1 right, 2 front). The active plane is set on Global.OpenContext, not on a context
		/// derived from the container.
		/// </summary>
		public static void CreateInitialConstructionPlanes(GraphNode currentContainer, bool activateTopPlane = true)
		{
			IwAxis2Placement axis2Placement1 = new IwAxis2Placement();
			axis2Placement1.SetCanonical(new IwVector3d(0, 0, 0), new IwVector3d(0, 1, 0), new IwVector3d(-1, 0, 0));
			VPGAConstructionPlane topPlane = EnsurePlane("Top XY Plane", "Top - XY Plane", axis2Placement1, 0);
			if (activateTopPlane)
				Global.OpenContext.ActiveConstructionPlane = topPlane;

			IwAxis2Placement axis2Placement2 = new IwAxis2Placement();
			axis2Placement2.SetCanonical(new IwVector3d(0, 0, 0), new IwVector3d(-1, 0, 0), new IwVector3d(0, 0, 1));
			EnsurePlane("Right XZ Plane", "Right - XZ Plane", axis2Placement2, 1);

			IwAxis2Placement axis2Placement3 = new IwAxis2Placement();
			axis2Placement3.SetCanonical(new IwVector3d(0, 0, 0), new IwVector3d(0, 1, 0), new IwVector3d(0, 0, 1));
			EnsurePlane("Front YZ Plane", "Front - YZ Plane", axis2Placement3, 2);

			// Returns the existing built-in plane, or builds a locked plane inside a hidden,
			// non-renamable command.
			VPGAConstructionPlane EnsurePlane(string commandName, string planeName, IwAxis2Placement placement, int index)
			{
				// A same-named command whose plane can be moved or deleted does not count, so a
				// user plane is never taken as built-in.
				var existingPlane = currentContainer.GetChildren<ConstructionPlaneContainerCmd>()
					.FirstOrDefault(cmd => cmd.Name == commandName && cmd.ConstructionPlaneObject is { IsMoveable: false, IsDeletable: false });
				if (existingPlane != null)
					return existingPlane.ConstructionPlaneObject;

				ConstructionPlaneContainerCmd containerCmd = new ConstructionPlaneContainerCmd(currentContainer);
				containerCmd.Name = commandName;
				containerCmd.IsNodeNameEditable = false;
				VPGAConstructionPlane constructionPlane = new VPGAConstructionPlane(containerCmd, planeName, placement);
				constructionPlane.IsMoveable = false;
				constructionPlane.IsDeletable = false;
				constructionPlane.IsNodeNameEditable = false;
				constructionPlane.LocalTransformMatrix = placement.GetIwMatrixWithScale();
				containerCmd.IsNodeVisible = false;
				// Removing and reinserting moves the command to its index; Math.Min bounds the
				// index by the child count after removal, so index 2 with one remaining child
				// inserts at 1.
				currentContainer.RemoveChild(containerCmd);
				currentContainer.InsertChild(containerCmd, Math.Min(index, currentContainer.GetChildren().Size));
				return constructionPlane;
			}
		}

		/// <summary>
		/// Part of restoring a document is setting all the non-serialized fields.
		/// Those fields are members. there are also non-serialized objects that live in the ContextSet.
		/// </summary>
		public void InitializeNonSerializedComponents()
		{
			// Forces RenderSettings to look up its child again instead of keeping a reference from
			// before the read.
			m_renderSettings = null;

			// Reading AnimationContainer finds or creates the container; the document leaves here
			// with at least one animation.
			var animCont = AnimationContainer;
			if (animCont.Animations.Count == 0)
				animCont.CreateAnimation();

			// Constructed with this context as parent and the local discarded; GizmoObjContainer
			// finds it later by type. This runs both from the constructor and after every read.
			GizmoContainer gizmoContainer = new GizmoContainer(this);
		}

		/// <summary>
		/// Ends active editing through the UI command when the UI allows it, then clears selection
		/// on the open context's object executive.
		/// </summary>
		public void CleanupBeforeNewCommand()
		{
			if (GlobalCore.UICallback.CanExecuteCommand("EndEditingCommand"))
			{
				GlobalCore.UICallback.ExecuteCommand("EndEditingCommand");
			}

			Global.OpenContext.ObjectExec.ClearSelection();
		}

        public void ResetWindows()
		{
			// Null-checked so the context works with no UI attached.
			if (GlobalCore.UICallback != null)
				GlobalCore.UICallback.RefreshObjectViewer();
		}
        #endregion
        #region What is used from this in CommandModeCommands and to mark it modified

        public Camera RenderCamera
		{
			get { return m_renderCamera; }
			set { m_renderCamera = value; }
		}
		public DocumentRenderSettings RenderSettings
		{
			get
			{
				// Also rebuilt when the cached settings were disposed; new settings are made as a
				// child, so later lookups find them.
				if (m_renderSettings == null || m_renderSettings.IsDisposed)
					m_renderSettings = GetSingleChild<DocumentRenderSettings>() ?? new DocumentRenderSettings(this);
				return m_renderSettings;
			}
		}
		public string HDRIFileName => m_hdriFileName ?? string.Empty;
		public IwHDRIImage HDRIImage
		{
			get
			{
				// Loads once and caches it. The path is the saved file, then startup.hdr in the
				// HDRI folder beside the executing assembly, then null when neither exists.
				if (m_HDRIImage != null)
					return m_HDRIImage;

				// When the assembly location yields no directory name, AppContext.BaseDirectory is
				// used.
				string exeDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? AppContext.BaseDirectory;
				string defaultHdriPath = Path.Combine(exeDirectory, "PowerSurfaceExtraFiles", "HDRI", "startup.hdr");
				string hdriPath = string.IsNullOrWhiteSpace(m_hdriFileName) ? defaultHdriPath : m_hdriFileName;
				// Warns only about a saved name that is missing; m_hdriFileName is left unchanged,
				// so a later save still records it.
				if (!File.Exists(hdriPath) && !string.IsNullOrWhiteSpace(m_hdriFileName))
				{
					Trace.TraceWarning("[HDRI] Saved environment not found: {0}. Using the startup environment.", m_hdriFileName);
					hdriPath = defaultHdriPath;
				}
				// A null result is not cached, so each read repeats the file checks until a file
				// exists.
				if (!File.Exists(hdriPath))
					return null;

				IwHDRIImage hdriImage = new IwHDRIImage(hdriPath);
				if (hdriImage != null)
				{
					// The four lighting values are set between turning notifications off and on,
					// the file is read only afterwards, and the texture goes to the UI after that.
					hdriImage.Notifications = false;
					hdriImage.DiffuseSpread = 3;
					hdriImage.DiffuseStrength = 1.0;
					hdriImage.DiffuseGamma = 2.2;
					hdriImage.SpecularGamma = 1.0;
					hdriImage.Notifications = true;
					hdriImage.ReadFile();
					GlobalCore.UICallback.AddTextureFromHDRI(hdriImage, true, true);
					this.m_HDRIImage = hdriImage;
				}

				return m_HDRIImage;
			}
			set
			{
				// Setting null clears the saved name, sending later loads back to the startup
				// environment. The document is marked modified only when the name changes under
				// ordinal comparison.
				m_HDRIImage = value;
				string fileName = value?.HDRIFIleName;
				if (!string.Equals(m_hdriFileName, fileName, StringComparison.Ordinal))
				{
					m_hdriFileName = fileName;
					IsContextModified = true;
				}
			}
		}

		public PartHistoryContainer ActivePart
		{
			// Resolves the stored GUID under GraphicObjContainer. If that part is missing or
			// disposed, it takes the live history nearest the end of the recursive child list and
			// stores its GUID, so reading can change persisted state. Returns null with the GUID
			// left Empty when there is no live history.
			get
			{
				var container = GraphicObjContainer;
				if (m_activePartGuid != Guid.Empty)
				{
					var active = container?.GetChildByGuid(m_activePartGuid) as PartHistoryContainer;
					if (active != null && !active.IsDisposed)
						return active;
				}

				// Cleared before the search so a stale GUID does not survive when nothing is
				// found.
				m_activePartGuid = Guid.Empty;
				if (container == null)
					return null;

				var histories = container.GetChildrenRecursive<PartHistoryContainer>();
				for (int i = histories.Size - 1; i >= 0; i--)
				{
					PartHistoryContainer history = histories[i];
					if (history != null && !history.IsDisposed)
					{
						m_activePartGuid = history.UniqueGUID;
						return history;
					}
				}

				return null;
			}
			set
			{
				// Stores only the GUID; it does not check that the part belongs to this context.
				if (value == null)
					m_activePartGuid = Guid.Empty;
				else
					m_activePartGuid = value.UniqueGUID;
			}
		}

		/// <summary>
		/// Chooses the part that new geometry goes into. Outside database reads and writes, and
		/// when the container uses a single rollback, it looks for the marker node by its exact
		/// name. Under a part, that part becomes active. Under an assembly, the marker moves into a
		/// chosen history that then becomes active. In other cases it returns the active part when
		/// that part has a rollback node inside an assembly, and otherwise the preferred part or
		/// the active part.
		/// </summary>
		public PartHistoryContainer GetPartForGeometryCreation(PartHistoryContainer preferredPart = null)
		{
			GraphicObjContainer container = GraphicObjContainer;
			if (!GlobalCore.InsideDBOperation && container?.UsesSingleRollback == true)
			{
				RollbackCommand marker = container.GetChildrenRecursive<RollbackCommand>()
					?.FirstOrDefault(node => node.Name == "------ Rollback ------" && !node.IsDisposed);
				if (marker?.Parent is PartHistoryContainer markerParent)
				{
					ActivePart = markerParent;
					return markerParent;
				}

				if (marker?.Parent is VPGAAssemblyObject assembly)
				{
					PartHistoryContainer target = null;
					// The preferred part counts only when its chain of visible ancestors reaches
					// the assembly; a hidden ancestor stops the walk before the assembly is found.
					if (preferredPart != null && !preferredPart.IsDisposed && !HistoryRollback.IsRolledBack(preferredPart))
					{
						for (GraphNode node = preferredPart; node != null && node.IsNodeVisible; node = node.Parent)
						{
							if (node == assembly)
							{
								target = preferredPart;
								break;
							}
						}
					}

					if (target == null)
					{
						// The assembly's children before the marker are candidates, tried from the
						// one nearest the marker backwards.
						var candidates = new List<GraphNode>();
						foreach (GraphNode child in assembly.Children)
						{
							if (child == marker)
								break;
							candidates.Add(child);
						}

						for (int i = candidates.Count - 1; target == null && i >= 0; i--)
							target = ExistingHistory(candidates[i]);
					}

					// The next fallback is the nearest part history above the assembly.
					for (GraphNode node = assembly.Parent; target == null && node != null; node = node.Parent)
					{
						if (node is PartHistoryContainer parentHistory)
							target = parentHistory;
					}
					// The last fallbacks are the preferred part, even if it failed the checks
					// above, and then the active part.
					target ??= preferredPart ?? ActivePart;
					if (target == null)
						return null;

					// The marker leaves the assembly and is appended to the target's history, so
					// later calls find it under a part and take the first branch.
					assembly.RemoveChild(marker);
					target.AppendRollbackMarker(marker);
					ActivePart = target;
					return target;
				}
			}

			// Searches depth-first from the last child for the deepest live, visible, not
			// rolled-back part history. It returns the node itself when the node is a history with
			// no such descendant. Disposed, hidden or rolled-back nodes, and nodes that are
			// neither histories nor assemblies, end that branch. For example, an assembly whose
			// children are P1 and a hidden P2 yields P1 or P1's deepest history.
			PartHistoryContainer ExistingHistory(GraphNode node)
			{
				if (node.IsDisposed || !node.IsNodeVisible || HistoryRollback.IsRolledBack(node))
					return null;
				if (node is not PartHistoryContainer and not VPGAAssemblyObject)
					return null;

				for (int i = node.Children.Size - 1; i >= 0; i--)
				{
					PartHistoryContainer history = ExistingHistory(node.Children[i]);
					if (history != null)
						return history;
				}

				return node as PartHistoryContainer;
			}

			PartHistoryContainer active = ActivePart;
			// A rollback marker inside an assembly is an assembly boundary, not the
			// current model rollback. Inside that assembly a user should be able to create
			// regular geometry in the temporal instance history. The selected active history,
			// when it is inside an assembly, is the preferred target for this case.
			if (!GlobalCore.InsideDBOperation && active?.RollbackNode != null && AssemblyTransforms.ParentAssembly(active) != null)
				return active;
			// Outside the rollback cases, an explicit preferred part wins over the active one.
			return preferredPart ?? active;
		}
		
		public WorldUpAxis UpDirection
		{
			// Normalized on read too, so a value restored from a file is normalized even though
			// the setter never ran.
			get { return WorldUpAxisUtility.Normalize(m_upDirection); }
			set
			{
				WorldUpAxis normalized = WorldUpAxisUtility.Normalize(value);
				// Compared after normalizing, so a value that normalizes to the current axis
				// neither marks the document modified nor updates views.
				if (m_upDirection == normalized)
					return;
				m_upDirection = normalized;
				IsContextModified = true;
				// Pushed to the UI only for the open document; any other context just stores the
				// value.
				if (ReferenceEquals(this, Global.OpenContext))
					ApplyUpDirection();
			}
		}

		public void ApplyUpDirection()
		{
			// The UI receives the enum's integer value.
			GlobalCore.UICallback?.SetWorldUpAxis((int)UpDirection);
			Global.RepaintAllViews();
		}

		/// <summary>
		/// A plain pass-through like the tool settings that follow: no range check, and the
		/// document is not marked modified.
		/// </summary>
		public double AdvancedExpansionAngle
		{
			get
			{
				return m_advancedExpansionAngle;
			}
			set
			{
				m_advancedExpansionAngle = value;
			}
		}

        public int AdvancedExpansionRings
		{
			get
			{
				return m_advancedExpansionRings;
			}
			set
			{
				m_advancedExpansionRings = value;
			}
		}

		public int BrushSize
		{
			get
			{
				return m_brushSize;
			}
			set
			{
				m_brushSize = value;
			}
		}
		public bool UseSensitiveTransforms
		{
			get { return m_useSensitiveTransforms; }
			set { m_useSensitiveTransforms = value; }
		}

		public double SensitiveTransformFactor
		{
			get { return m_sensitiveTransformFactor; }
			set { m_sensitiveTransformFactor = value; }
		}

		public bool ChangeOnlyUnitsName
		{
			get { return m_changeOnlyUnitsName; }
			set { m_changeOnlyUnitsName = value; }
		}

		/// <summary>
		/// The number of decimal places to display on panels
		/// </summary>
		public int DecimalPlacesToDisplay
		{
			get
			{
				return m_decimalPlacesToDisplay;
			}
			set
			{
				m_decimalPlacesToDisplay = value;
			}
		}
		/// <summary>
		/// The apparent push back away from the viewer of objects on the reference mesh layer.
		/// </summary>
		public double ReferenceMeshZPushBackScale
		{
			get
			{
				return m_referenceMeshZPushBackScale;
			}
			set
			{
				// Negative values clamp to 0, and every set, even of an unchanged value, repaints
				// all views.
				if (value < 0)
				{
					m_referenceMeshZPushBackScale = 0;
				}
				else
				{
					m_referenceMeshZPushBackScale = value;
				}
				Global.RepaintAllViews();
			}
		}

		/// <summary>
		/// The apparent push back away from the viewer of all objects, except for mesh objects on the reference mesh layer.
		/// </summary>
		public double ObjectZPushBackScale
		{
			get
			{
				return m_objectZPushBackScale;
			}
			set
			{
				// Same clamp at 0 and repaint as ReferenceMeshZPushBackScale.
				if (value < 0)
				{
					m_objectZPushBackScale = 0;
				}
				else
				{
					m_objectZPushBackScale = value;
				}
				Global.RepaintAllViews();
			}
		}
		/// <summary>
		/// The field has no initializer, so it is 0 until set.
		/// </summary>
		public double ImageScale
		{
			get
			{
				return m_imageScale;
			}
			set
			{
				m_imageScale = value;
			}
		}

		public PrinterPresetsType PrinterPresetsForBuildVolume
		{
			get { return m_printerPresets; }
			set { m_printerPresets = value; }
		}

		public IwExtent3d BuildVolume
		{
			get { return m_buildVolume; }
			set { m_buildVolume = value; }
		}

		public double SmoothCmdRadius
		{
			get
			{
				return m_smoothCmdRadius;
			}

			set
			{
				m_smoothCmdRadius = value;
			}
		}

		public double SmoothCmdStrength
		{
			get
			{
				return m_smoothCmdStrength;
			}

			set
			{
				m_smoothCmdStrength = value;
			}
		}

		public GizmoContainer GizmoObjContainer
		{
			get
			{
				// Lookup only, never creates; a null result is not cached, so the next read
				// searches again.
				if (m_gizmoObjContainer == null)
					m_gizmoObjContainer = GetSingleChild<GizmoContainer>();
				return m_gizmoObjContainer;
			}
		}
		/// <summary>
		/// The active viewport for showing this context, built as a new context builds it when
		/// the context was read without one: the viewport container, its single-view layout and a
		/// camera are each made only where missing.
		/// </summary>
		public Viewport EnsureViewportForPresentation()
		{
			ViewportContainer viewportContainer = ViewportContainer;
			if (viewportContainer == null)
			{
				viewportContainer = new ViewportContainer(this);
				viewportContainer.Name = "ViewPort Container";
				// Cached directly because the getter's lookup found no container.
				m_viewportContainer = viewportContainer;
			}
			Viewport viewport = viewportContainer.ActiveViewport;
			if (viewport == null)
			{
				ViewportLayout viewportLayout = viewportContainer.ActiveChild as ViewportLayout;
				if (viewportLayout == null)
				{
					viewportLayout = new ViewportLayout(viewportContainer, "Layout1", ViewportLayoutType.SingleViewport);
					viewportContainer.ActiveChild = viewportLayout;
				}
				else
					viewportLayout.MakeViewport(0, 0, 0, 0);
				viewport = viewportContainer.ActiveViewport;
			}
			// The new camera is not stored here; it is given the viewport it belongs to.
			if (viewport.Camera == null)
				new Camera(true, viewport);
			return viewport;
		}

		public ViewportContainer ViewportContainer
		{
			get
			{
				// Lookup only; a read document may have none, which EnsureViewportForPresentation
				// handles.
				if (m_viewportContainer == null)
					m_viewportContainer = GetSingleChild<ViewportContainer>();
				return m_viewportContainer;
			}
		}
		public AnimationContainer AnimationContainer
		{
			get
			{
				if(m_animationContainer == null)
					m_animationContainer = GetSingleChild<AnimationContainer>() ?? new AnimationContainer(this);
				return m_animationContainer;
			}
		}
		/// <summary>
		/// The document's parameter table, made with the context.
		/// </summary>
		public IwEquationTable PartParameterTable => GetSingleChild<IwEquationTable>();

		/// <summary>
		/// A length given in the stated units, as a distance in the model's units.
		/// </summary>
		public Distance ConvertToModelUnits(double value, IwUnits units)
		{
			// A single multiplication by the conversion factor between the given units and
			// ModelUnits, with no rounding.
			return new Distance(value * IwMath.ConversionScale(units, ModelUnits));
		}

		/// <summary>
		/// The short label of the model units ("mm", "in").
		/// </summary>
		public string ModelUnitsAbreviation => Global.GetUnitLabel(ModelUnits);

		public VolumeClipperContainer VolumeClippers
		{
			get
			{
				// Not cached: each read searches the children and, when none is found, constructs
				// a container parented to this context, which is why the constructor touches this
				// property.
				return GetSingleChild<VolumeClipperContainer>() ?? new VolumeClipperContainer(this);
			}
		}

		public GraphicObjContainer GraphicObjContainer
		{
			get
			{
				// Null when the core container is not of this type.
				return CoreGraphicObjContainer as GraphicObjContainer;
			}
		}
		public IwMaterialContainer MaterialContainer => GetSingleChild<IwMaterialContainer>();
		/// <summary>
		/// The same find-or-create pattern; the constructor reads the highlighted template through
		/// it.
		/// </summary>
		public IwMaterialTemplateContainer MaterialTemlateContainer => GetSingleChild<IwMaterialTemplateContainer>() ?? new IwMaterialTemplateContainer(this);
		/// <summary>
		/// Delegates to GlobalCore, not to this context's own name manager.
		/// </summary>
		public string GetUniqueName(string baseName) => GlobalCore.GetUniqueName(baseName);
		public VPGAAssemblyDefinitionContainer AssemblyDefinitions
		{
			get
			{
				return GetSingleChild<VPGAAssemblyDefinitionContainer>() ?? new VPGAAssemblyDefinitionContainer(this);
			}
		}

		public AssemblyEditHistory AssemblyEdits
		{
			// Created on first access and disposed with the context.
			get { return m_assemblyEdits ?? (m_assemblyEdits = new AssemblyEditHistory(this)); }
		}

		public Animation.CameraContainer CameraContainer
		{
			get
			{
				return GetSingleChild<Animation.CameraContainer>() ?? new Animation.CameraContainer(this);
			}
		}

		public double AmbientOcclusionDarkness
		{
			get
			{
				return m_ambientOcclusionDarkness;
			}
			set
			{
				// Clamped to [0, 1], and NaN or infinity become the default 1.0; for example 1.4
				// stores 1.0 and -0.2 stores 0.
				double normalized = double.IsFinite(value) ? Math.Clamp(value, 0.0, 1.0) : 1.0;
				// An exact comparison after clamping, so setting 1.4 while 1.0 is stored does
				// nothing.
				if (m_ambientOcclusionDarkness == normalized)
					return;

				m_ambientOcclusionDarkness = normalized;
				ViewportAmbientOcclusionChanged(nameof(AmbientOcclusionDarkness));
			}
		}
		public double AmbientOcclusionRayDistanceModelPercent
		{
			get
			{
				return m_ambientOcclusionRayDistanceModelPercent;
			}
			set
			{
				// Clamped to [0, 5] percent, and non-finite values reset to 2.5; for example 7
				// stores 5.
				double normalized = double.IsFinite(value)
					? Math.Clamp(value, 0.0, 5.0)
					: 2.5;
				if (m_ambientOcclusionRayDistanceModelPercent == normalized)
					return;

				m_ambientOcclusionRayDistanceModelPercent = normalized;
				ViewportAmbientOcclusionChanged(nameof(AmbientOcclusionRayDistanceModelPercent));
			}
		}
		public ViewportEffectsOptions ApplyViewportAmbientOcclusion(ViewportEffectsOptions options)
		{
			// The with expression returns a copy of options in which only the two ambient
			// occlusion values come from this context.
			return options with
			{
				AoStrength = AmbientOcclusionDarkness,
				AoRadiusModelPercent = AmbientOcclusionRayDistanceModelPercent
			};
		}

		/// <summary>
		/// The property change is always raised. During database reads and writes the document is
		/// neither marked modified nor repainted, and repainting happens only for the open context.
		/// </summary>
		private void ViewportAmbientOcclusionChanged(string propertyName)
		{
			NotifyPropertyChanged(propertyName);
			if (GlobalCore.InsideDBOperation)
				return;

			IsContextModified = true;
			if (ReferenceEquals(this, Global.OpenContext))
				Global.RepaintAllViews();
		}

		public ObjectExecutive ObjectExec
		{
			get
			{
				// Lookup only; a null result is looked up again on the next read.
				if (m_objectExec == null)
					m_objectExec = GetSingleChild<ObjectExecutive>();
				return m_objectExec;
			}
		}

		public IwVector3d ObjectCenter
		{
			get
			{
				return objectCenter;
			}

			set
			{
				objectCenter = value;
			}
		}

		public double ObjectRadius
		{
			get
			{
				return objectRadius;
			}

			set
			{
				objectRadius = value;
			}
		}

		public string RecordedScript
		{
			get
			{
				return m_recordedScript;
			}
			// Settable only inside this assembly; persisted only from contract version 2.
			internal set
			{
				m_recordedScript = value;
			}
		}

		/// <summary>
		/// Gets or sets the active construction plane.
		/// </summary>
		public VPGAConstructionPlane ActiveConstructionPlane
		{
			get
			{
				// Empty means none; otherwise null results when the node is gone or is not a
				// construction plane.
				if (m_activeConstructionPlaneUniqueID == Guid.Empty)
					return null;
				return GraphicObjContainer.GetChildByGuid(m_activeConstructionPlaneUniqueID) as VPGAConstructionPlane;
			}
			set
			{
				// Stores only the GUID, so value must not be null because its UniqueGUID is read.
				m_activeConstructionPlaneUniqueID = value.UniqueGUID;
			}
		}

		#endregion

		/// <summary>
		/// The IsDisposed guard makes a second call do nothing. Assembly edits, the command stack
		/// and the diagnostic session are released only when disposing. Container notifications are
		/// switched off in both cases before the base tears down the graph, and IsDisposed is set
		/// last.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (!IsDisposed)
			{
				if (disposing)
				{
					m_assemblyEdits?.Dispose();
					m_assemblyEdits = null;

					if (m_cmController != null)
					{
						m_cmController.ClearCommandStack();
						m_cmController = null;
					}

					DiagnosticSessionRecorder.CompleteDocument(this);
				}

				if (GraphicObjContainer != null)
					GraphicObjContainer.DisableContainerNotifications = true;

				base.Dispose(disposing);
				IsDisposed = true;
			}
		}

		/// <summary>
		/// Scales Graphic Objects in the graph.
		/// This should be called during a file import to apply scale to all objects in the document.
		/// </summary>
		public void ScaleEverything(double scale)
		{
			// One uniform scale placement is applied to every object from
			// GetVisibleGeomObjectsInTree. For example, scale 10 turns the default build volume
			// (-100,-100,0)-(100,100,200) into (-1000,-1000,0)-(1000,1000,2000).
			IwAxis2Placement axis2Placement = new IwAxis2Placement(false);

			if (scale != 1.0)
				axis2Placement.Scale = new IwVector3d(scale, scale, scale);

			GraphicObjContainer objContainer = this.GraphicObjContainer;
			var objs = objContainer.GetVisibleGeomObjectsInTree(false);
			foreach (var obj in objs)
			{
				IwAxis2Placement placementWithScale = obj.NodePlacement;
				// The placement is transformed first and then pushed into the geometry; reference
				// geometry only has its placement updated.
				obj.NodePlacement = placementWithScale.TransformAxis2PlacementWithScale(axis2Placement);
				obj.PushTransformToGeometry();

				if (obj is not null)
				{
					if (obj.ReferenceGeometry != null)
					{
						IwAxis2Placement refGeomPlacementWithScale = obj.ReferenceGeometry.NodePlacement;
						obj.ReferenceGeometry.NodePlacement = refGeomPlacementWithScale.TransformAxis2PlacementWithScale(axis2Placement);
					}
				}
			}
			var min = this.BuildVolume.Min;
			var max = this.BuildVolume.Max;
			min *= scale; max *= scale;
			this.BuildVolume = new IwExtent3d(min, max);
		}

		/// <summary>
		/// Unlike CMController, never creates a controller, so it is null until one exists.
		/// </summary>
		public CommandModeController ExistingCommandModeController => m_cmController;

		public CommandModeController CMController
		{
			get
			{
				if (m_cmController == null)
				{
					// First access pushes a top-level selection mode, so a new stack starts with
					// one mode on it.
					m_cmController = new CommandModeController();
					m_cmController.PushCommandMode(new VPGATopLevelSelectionCmdMode(null));
				}
				return m_cmController;
			}
		}

		public override bool HasBackPointerConstructor() { return false; }

		#region Part Methods

		public SolidworksImportRegistry SolidworksImports
		{
			get
			{
				// Returns the first registry child, or constructs one under this context when
				// there is none.
				foreach (SolidworksImportRegistry existing in GetChildren<SolidworksImportRegistry>())
					return existing;
				return new SolidworksImportRegistry(this);
			}
		}

		public VPGAImagePlaneObject AddImagePlane(IwBrep brep, DisplayParameters pTessParams)
		{
			if (brep != null)
			{
				// Placed under Global.OpenContext.ActivePart, which need not be this context's
				// part.
				var imagePlaneCmd = new ImagePlaneContainerCmd(Global.OpenContext.ActivePart);

				VPGAImagePlaneObject part = new VPGAImagePlaneObject(imagePlaneCmd,brep);
                double diagLength = part.WorldSpaceBoundingBox.DiagonalVector.Length();
				part.AngleToleranceDeg = pTessParams.m_angleTolDeg;
				part.ChordHeightPercent = pTessParams.m_chordHeightPercent;
				// Max edge length is a percent of the world bounding-box diagonal: a 200 diagonal
				// at 5 percent gives 10.
				part.MaxEdgeLengthAbsolute = pTessParams.m_maxEdgeLengthPercent * diagLength / 100.0;
				part.SurfaceInfoDisplay = SurfaceDisplayType.None;
				part.HideEdges = true;
				part.Transparency = 0.0;
				var extent = part.LocalBoundingBox;
				// The pivot is placed at the center of the local bounding box, evaluated at 0.5 on
				// each axis.
				IwVector3d center = extent.Evaluate(0.5, 0.5, 0.5);
				IwAxis2Placement matrix = new IwAxis2Placement(false);
				matrix.Translate(center);
				part.NodePivotPlacement = matrix;
				return part;
			}
			else
				return null;
		}
		/// <summary>
		/// Adds a new real brep to the model.
		/// </summary>
		public VPGARealBrepObject AddBrep(IwBrep brep, DisplayParameters pTessParams, IwColor? initialObjectColor = null)
		{
			return AddBrep(brep, pTessParams, initialObjectColor, false, null);
		}

		/// <summary>
		/// Null brep gives null and adds nothing. The color is rebuilt from its ScR, ScG and ScB
		/// channels and normalized. The brep is assigned before the bounding box is read, so the
		/// pivot sits at the new geometry's center.
		/// </summary>
		public VPGARealBrepObject AddBrep(IwBrep brep, DisplayParameters pTessParams, IwColor? initialObjectColor,
			bool gammaCorrectMaterialColors, double? defaultMaterialRoughnessFactor = null)
		{
			if (brep != null)
			{
				RealBrepContainer brepContainerCmd = new RealBrepContainer(Global.OpenContext.ActivePart);

				VPGARealBrepObject part = brepContainerCmd.PartBrepObject;
				if (initialObjectColor.HasValue)
				{
					IwColor col = initialObjectColor.Value;
					IwVector3d colVector = new IwVector3d(col.ScR, col.ScG, col.ScB);
					part.ObjectColor = IwColor.FromIwVector3dNormalized(colVector);
				}
				
				part.Brep = brep;
				double diagLength = part.WorldSpaceBoundingBox.DiagonalVector.Length();
				part.SurfaceInfoDisplay = SurfaceDisplayType.None;
				part.HideEdges = false;
				var extent = part.LocalBoundingBox;
				IwVector3d center = extent.Evaluate(0.5, 0.5, 0.5);
				IwAxis2Placement matrix = new IwAxis2Placement(false);
				matrix.Translate(center);
				part.NodePivotPlacement = matrix;
				return part;
			}
			else
				return null;
		}

		/// <summary>
		/// Adds a new BrepRealObject to the model's graph.
		/// </summary>
		public VPGARealBrepObject AddBrep(IwBrep brep, DisplayParameters pTessParams, IwMatrix parentTransform, string name, IwColor? initialObjectColor = null)
		{
			return AddBrep(brep, pTessParams, parentTransform, name, initialObjectColor, false, null);
		}

		/// <summary>
		/// Like the overload above, plus a name and a placement taken from parentTransform. name
		/// must not be null because its Length is read.
		/// </summary>
		public VPGARealBrepObject AddBrep(IwBrep brep, DisplayParameters pTessParams, IwMatrix parentTransform, string name, IwColor? initialObjectColor,
			bool gammaCorrectMaterialColors, double? defaultMaterialRoughnessFactor = null)
		{
			if (brep != null)
			{
				RealBrepContainer brepContainer = new RealBrepContainer(Global.OpenContext.ActivePart);
				VPGARealBrepObject newPart = brepContainer.PartBrepObject;
				if (initialObjectColor.HasValue)
				{
					IwColor col = initialObjectColor.Value;
					IwVector3d colVector = new IwVector3d(col.ScR, col.ScG, col.ScB);
					newPart.ObjectColor = IwColor.FromIwVector3dNormalized(colVector);
				}
				
				newPart.Brep = brep;
				// An empty name keeps the default names; otherwise the container takes the name
				// and the object takes it with " Brep" appended.
				if (name.Length > 0)
				{
					newPart.Name = name + " Brep";
					brepContainer.Name = name;
				}
				
				double diagLength = newPart.WorldSpaceBoundingBox.DiagonalVector.Length();
				newPart.SurfaceInfoDisplay = SurfaceDisplayType.None;
				newPart.HideEdges = false;

				IwAxis2Placement placementWithScale = default;
				parentTransform.GetPlacementWithScale(ref placementWithScale);
				newPart.NodePlacement = placementWithScale;

				// The pivot is computed after the placement is set, from the local bounding box.
				var extent = newPart.LocalBoundingBox;
				IwVector3d center = extent.Evaluate(0.5, 0.5, 0.5);
				IwAxis2Placement matrix = new IwAxis2Placement(false);
				matrix.Translate(center);
				newPart.NodePivotPlacement = matrix;
				return newPart;
			}
			else
				return null;
		}

		public VPGAMeshObject AddMeshObjectToGraphicObjContainer(IwMesh mesh)
		{
			// Null gives null and adds nothing; otherwise a mesh container is made under the open
			// context's active part and its object receives the mesh.
			if (mesh != null)
			{
				var pContainer = new MeshContainerCmd(Global.OpenContext.ActivePart);
				pContainer.MeshObject.Mesh = mesh;
				return pContainer.MeshObject;
			}
			else
				return null;
		}
		#endregion

		#region Read / Write
		/// <summary>
		/// Builds the object without a parent, then wraps it in a container under the active part
		/// with brep conversion turned off. When copyFrom is given, its display, symmetry,
		/// subdivision and name settings are copied. Snapping is reset to no constraints in both
		/// cases. showWireframe sets the active viewport's wireframe flag, which applies to the
		/// whole view.
		/// </summary>
		public VPGASubDObject AddSubDObjectFromPolyBrep(IwPolyBrep pPolyBrep, GraphicObjContainer container, bool showWireframe = false, bool hasGoodNormals = false, VPGASubDObject copyFrom = null)
		{
			VPGASubDObject newObject = null;
			if (pPolyBrep != null)
			{
				newObject = new VPGASubDObject(null, pPolyBrep, null, true, false);
				newObject.HideEdges = true;
				newObject.HideVertices = true;
				var subDContainer = new SubDContainerCmd(Global.OpenContext.ActivePart, newObject);
				subDContainer.DoSubDToBrepConversion = false;// we already did it
				if (copyFrom != null)
				{
					newObject.ObjectColor = copyFrom.ObjectColor;
					newObject.ObjectColorBackFaces = copyFrom.ObjectColorBackFaces;
					newObject.EdgeColor = copyFrom.EdgeColor;
					newObject.VertexColor = copyFrom.VertexColor;
					newObject.DisplayMode = copyFrom.DisplayMode;
					newObject.HighlightSubDMesh = copyFrom.HighlightSubDMesh;
					newObject.HideEdges = copyFrom.HideEdges;
					newObject.HideVertices = copyFrom.HideVertices;
					newObject.Name = copyFrom.Name;
					newObject.SubdivisionLevel = copyFrom.SubdivisionLevel;
					newObject.SubDExec.SymmetryPlane = copyFrom.SubDExec.SymmetryPlane;
					newObject.SubDExec.SymmetryType = copyFrom.SubDExec.SymmetryType;
					newObject.CullMode = copyFrom.CullMode;
					newObject.SubDExec.BothSidesOfSymmetryAreVisible = copyFrom.SubDExec.BothSidesOfSymmetryAreVisible;
					newObject.FilletPostProcessEnabled = copyFrom.FilletPostProcessEnabled;
					newObject.SnappingParameters = new IwSnappingParameters(IwSnappingConstraintType.NoConstraints);
				}
				else
				{
					newObject.SnappingParameters = new IwSnappingParameters(IwSnappingConstraintType.NoConstraints);
				}
				if (hasGoodNormals)
					newObject.AlreadyHasSmoothMesh = true;
				
				if(Global.ActiveViewport != null)
					Global.ActiveViewport.DisplayWireframe = showWireframe;
				var extent = newObject.LocalBoundingBox;
				IwVector3d center = extent.Evaluate(0.5, 0.5, 0.5);
				IwAxis2Placement matrix = new IwAxis2Placement(false);
				matrix.Translate(center);
				newObject.NodePivotPlacement = matrix;
			}
			return newObject;
		}

		/// <summary>
		/// Writes the Platform Context to an IwDatabaseIO.
		/// </summary>
		public void WriteContextToDB(IwDatabaseIO db)
		{
			foreach (var animation in this.GetChildren<AnimationContainer>().SelectMany(container => container.Animations))
				AnimationObjectReferences.Refresh(animation, this);

			var _ = RenderSettings;
			var __ = base.UniqueNameManager;
			var ___ = VolumeClippers;

			IwTArray<GraphNode> allGraphNodes = new IwTArray<GraphNode>();
			// The hash array fills allGraphNodes as TraverseGraphCollectNodes visits nodes.
			IwHashArray<GraphNode> hashArray = new IwHashArray<GraphNode>(allGraphNodes, 20);

			this.TraverseGraphCollectNodes(hashArray);

			// Write Serialization indexes to all nodes
			for (int i = 0; i < allGraphNodes.Size; i++)
			{
				allGraphNodes[i].IndexForSerialization = i;
			}

			IwTArray<IwRelationHalf> tempRelations = new IwTArray<IwRelationHalf>();
			IwTArray<IwRelationHalf> relationList = new IwTArray<IwRelationHalf>();

			for (int i = 0; i < allGraphNodes.Size; i++)
			{
				allGraphNodes[i].GetOrderedRelations(tempRelations);
				relationList.Append(tempRelations);
			}

			//Write Shared Attributes
			IwAObject.LastSerializationIndex = -1;
			db.AttributeIndexDictionary = new Dictionary<IwAttribute, int>();

			//Write Nodes
			IwAObject.WriteObjectToDB(this, db);

			//Write Relations
			IwRelationContainer.WriteRelationContainerToDB(db, relationList);
		}

		/// <summary>
		/// Reads a Platform Context from an IwDatabaseIO
		/// </summary>
		public static PlatformContext ReadContextFromDB(IwDatabaseIO db)
		{
			// InsideDBOperation stays set for the whole read, and finally restores the earlier
			// value so nested reads keep the outer flag.
			bool wasInsideDbOperation = GlobalCore.InsideDBOperation;
			PlatformContext context = null;
			GlobalCore.InsideDBOperation = true;

			try
			{
				IwAObject loadedObject = IwAObject.ReadObjectFromDB(db);
				context = loadedObject as PlatformContext;

				// A root that is not a PlatformContext is disposed and reported as
				// InvalidDataException.
				if (context == null)
				{
					loadedObject?.Dispose();
					throw new InvalidDataException("The document contains no model context.");
				}

				IwTArray<GraphNode> allGraphNodes = new IwTArray<GraphNode>();
				IwHashArray<GraphNode> hashArray = new IwHashArray<GraphNode>(allGraphNodes, 20);

				// The same traversal the writer used to assign indexes, so relations resolve
				// against nodes in matching order.
				context.TraverseGraphCollectNodes(hashArray);

				context.RelationContainer = IwRelationContainer.CreateRelationContainerFromDB(db, allGraphNodes);

				context.InitializeNonSerializedComponents();

				context.InitializeGraphRecursive();

				return context;
			}
			catch
			{
				// Any failure after loading disposes the partial context and rethrows the original
				// exception.
				context?.Dispose();
				throw;
			}
			finally
			{
				GlobalCore.InsideDBOperation = wasInsideDbOperation;
			}
		}
		#endregion
	}
}

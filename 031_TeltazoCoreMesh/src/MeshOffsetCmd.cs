/*
 * Defines three serializable InteractiveCommand subclasses that replace the mesh held by their
 * MeshExec: an offset, a smoothing and a re-triangulation. Parameters are stored through GetValue
 * and SetValue under string keys equal to the property names. Before changing the mesh, each
 * command writes it to a MemoryStream, and UndoInternal rebuilds an IwMesh from that snapshot and
 * swaps it in, disposing the current mesh. Offset and smoothing delegate the geometry work to
 * GlobalFramework.UICallback and act only while ShowPreview is true. Re-triangulation computes
 * with IwReTriangulateMesh and never checks ShowPreview.
 */
using System;
using System.IO;
using Teltazo.OpenGL;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGAGraphics.CommandModes;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGASubObjectCommands.Resources;
using Teltazo.VPGASubObjectCommands.UICallbackClass;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.VPGACommandModeDistributor;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsApplications;
using Teltazo.VPGASubObjectCommands.CommandStack;

namespace Teltazo.CoreMesh
{
	#region MeshOffsetCmd
	[Serializable]
	public class MeshOffsetCmd : InteractiveCommand
	{
	    /// <summary>
	    /// Snapshot of the mesh from just before the latest preview run. It stays null until
	    /// ExecuteInternal runs with ShowPreview on and is reset to null once UndoInternal uses it.
	    /// Each run replaces it, so undo goes back to the mesh before the most recent run only.
	    /// </summary>
	    private MemoryStream m_originalMeshStream = null;

		#region Offset Parameters
		/// <summary>
		/// Entered in millimetres with a default of 1. ExecuteInternal reads DistanceInUnits and
		/// negates it unless OffsetToInside is set.
		/// </summary>
		[DistanceParamAttribute(DistanceUnits.mm, Title = "MeshOffsetDistance", Default = 1d, Inc = 1d), DialogDefaultable]
		public Distance MeshOffsetDistance
		{
			get { return GetValue<Distance>("MeshOffsetDistance"); }
			set { SetValue("MeshOffsetDistance", value); }
		}

		/// <summary>
		/// Clearance as a percentage of the offset distance, from 1 to 200. When the offset is
		/// zero, the value is used directly as an absolute clearance instead.
		/// </summary>
		[ParamAttribute(Title = "ClearencePercentage", Default = 10d, Min = 1d, Max = 200d, Inc = 5d), DialogDefaultable]
		public double ClearencePercentage
		{
			get { return GetValue<double>("ClearencePercentage"); }
			set { SetValue("ClearencePercentage", value); }
		}

		/// <summary>
		/// Passed to OffsetMesh as m_subdivisionsAndSmoothingLevels, from 0 to 6.
		/// </summary>
		[ParamAttribute(Title = "Number of Subdivisions", Default = 0, Min = 0, Max = 6, Inc = 1), DialogDefaultable]
		public int NumberSubdivisions
		{
			get { return GetValue<int>("NumberSubdivisions"); }
			set { SetValue("NumberSubdivisions", value); }
		}

		/// <summary>
		/// Passed through unchanged as m_quadSizePercentage, from 0.125 to 8.
		/// </summary>
		[ParamAttribute(Title = "QuadSizePercentage", Default = 1d, Min = 0.125, Max = 8d, Inc = 0.25), DialogDefaultable]
		public double QuadSizePercentage
		{
			get { return GetValue<double>("QuadSizePercentage"); }
			set { SetValue("QuadSizePercentage", value); }
		}

		/// <summary>
		/// Chooses the sign of the offset: false (the default) sends a negative distance and true a
		/// positive one.
		/// </summary>
		[ParamAttribute(Title = "OffsetToInside", Default = false), DialogDefaultable]
		public bool OffsetToInside
		{
			get { return GetValue<bool>("OffsetToInside"); }
			set { SetValue("OffsetToInside", value); }
		}

		[ParamAttribute(Title = "ShowPreview", Default = false), DialogDefaultable]
		public override bool ShowPreview
		{
			get { return GetValue<bool>("ShowPreview"); }
			set { SetValue("ShowPreview", value); }
		}

        [AngleParamAttribute(AngleUnits.degrees, Title = "CreaseAngle", Default = 0d, Min = 0d, Max = 360d, Inc = 5d),DialogDefaultable]
        public Angle CreaseAngle
		{
			get { return GetValue<Angle>("CreaseAngle"); }
			set { SetValue("CreaseAngle", value); }
		}

		#endregion

		public MeshOffsetCmd(MeshExecutive executive)
			: base(executive)
		{
		}

		protected override void Dispose(bool disposing)
		{
			if (disposed == false)
			{
				base.Dispose(disposing);
			}
		}

		public override AbstractSubObjectCommand Copy()
		{
			MeshOffsetCmd cmd = new MeshOffsetCmd(MeshExec);
			return cmd;
		}
		
		protected override GeomCommandExecutionResult ExecuteInternal()
		{
		    // With preview off, nothing is snapshotted or changed and an empty result is returned,
		    // so no refresh is requested.
		    if (ShowPreview)
		    {
		        // The snapshot is taken before the mesh is replaced so UndoInternal can rebuild
		        // it; the Position reset makes a later read start at the beginning.
		        m_originalMeshStream = MeshExec.Mesh.WriteToStream();
                m_originalMeshStream.Position = 0;
			    MeshExec.Invalidate(ValidationTypes.Geometry);
			    MeshExec.Invalidate(ValidationTypes.BoundingBox);

                try
                {
                    // The finally block restores the cursor even if OffsetMesh throws.
                    GlobalFramework.UICallback.SetBusyCursor();

                    IwMesh originalMesh = MeshExec.Mesh;

                    double absOffsetDist = MeshOffsetDistance.DistanceInUnits; 
                    if (!OffsetToInside)
                    {
                        // Example: a distance of 2 with OffsetToInside false gives -2; with
                        // ClearencePercentage 10, the clearance is 10 × 2 / 100 = 0.2, kept
                        // positive by Math.Abs.
                        absOffsetDist = -1.0 * absOffsetDist;
                    }

                    double absClearenceDist = ClearencePercentage * Math.Abs(absOffsetDist) / 100.0; //Clearence must be absolute

                    OffsetMeshInfo offsetParams = new OffsetMeshInfo();

                    // Example: a distance of 0 and ClearencePercentage 10 give a clearance of 10
                    // rather than 0.
                    if (absOffsetDist == 0) absClearenceDist = ClearencePercentage; //Use ClearencePercentage when no offset

                    offsetParams.m_clearenceDistanceAbsolute = absClearenceDist;
                    offsetParams.m_quadSizePercentage = QuadSizePercentage;
                    offsetParams.m_offsetDistanceAbsolute = absOffsetDist;
                    offsetParams.m_subdivisionsAndSmoothingLevels = NumberSubdivisions;
                    offsetParams.m_meshToOffset = MeshExec.Mesh;

                    GlobalFramework.UICallback.OffsetMesh(offsetParams);
                    // OffsetMesh reports its output through m_offsetResult. On success the old
                    // mesh is disposed and the result installed. On null the original mesh stays
                    // and an error is shown, but the full refresh result below is still returned.
                    if (offsetParams.m_offsetResult != null)
                    {
                        MeshExec.Mesh.Dispose();
                        MeshExec.Mesh = offsetParams.m_offsetResult;
                    }
                    else
                    {
                        GlobalFramework.UICallback.DisplayError("Failure in Offset of Mesh.");
                    }
                }
                finally
                {
                    GlobalFramework.UICallback.SetDefaultCursor();
                }
                GlobalFramework.UICallback.UpdateRetopoWindow();
			    return new GeomCommandExecutionResult(GeomOperationTypes.Geometry | GeomOperationTypes.BoundingBox | GeomOperationTypes.Visualization | GeomOperationTypes.FeatureVisualization | GeomOperationTypes.FeatureTreePropagate);
	        }
	        return new GeomCommandExecutionResult();
		}

        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = 0)
        {
            // Without a snapshot, either because no preview run happened or because undo already
            // used it, the mesh is left as is, yet the window update and refresh flags still
            // happen.
            if (m_originalMeshStream != null)
            {
                m_originalMeshStream.Position = 0;
                IwMesh mesh = new IwMesh(m_originalMeshStream);
                // Disposing and clearing the stream makes a second undo do nothing to the mesh.
                m_originalMeshStream.Dispose();
                m_originalMeshStream = null;
                MeshExec.Mesh.Dispose();
                MeshExec.Mesh = mesh;
            }
            GlobalFramework.UICallback.UpdateRetopoWindow();

            return GeomOperationTypes.FeatureTree | GeomOperationTypes.BoundingBox | GeomOperationTypes.Geometry | GeomOperationTypes.Visualization;
        }

	    public override string GetName()
		{
			return Resources.Strings.CommandLabels.MeshOffset;
		}
	}
	#endregion

    #region MeshSmoothCmd
    [Serializable]
    public class MeshSmoothCmd : InteractiveCommand
    {
        /// <summary>
        /// Same role as the offset command's snapshot: set by each preview run and consumed by
        /// UndoInternal.
        /// </summary>
        private MemoryStream m_originalMeshStream = null;
        #region Smooth Parameters
        /// <summary>
        /// Sent to SmoothMesh as m_centroidStandardDeviation, from 0.5 to 10.
        /// </summary>
        [ParamAttribute(Title = "CentroidSTDDev", Default = 1d, Min = 0.5, Max = 10d, Inc = 0.25), DialogDefaultable]
        public double CentroidSTDDev
        {
            get { return GetValue<double>("CentroidSTDDev"); }
            set { SetValue("CentroidSTDDev", value); }
        }

        /// <summary>
        /// Sent as m_subdivisionsAndSmoothingLevels, from 0 to 6.
        /// </summary>
        [ParamAttribute(Title = "NumberSubdivisions", Default = 0, Min = 0, Max = 6, Inc = 1), DialogDefaultable]
        public int NumberSubdivisions
        {
            get { return GetValue<int>("NumberSubdivisions"); }
            set { SetValue("NumberSubdivisions", value); }
        }

        /// <summary>
        /// Sent as m_normalStandardDeviation, from 0.5 to 10.
        /// </summary>
        [ParamAttribute(Title = "NormalSTDDev", Default = 1d, Min = 0.5, Max = 10d, Inc = 0.25), DialogDefaultable]
        public double NormalSTDDev
        {
            get { return GetValue<double>("NormalSTDDev"); }
            set { SetValue("NormalSTDDev", value); }
        }

        [ParamAttribute(Title = "ShowPreview", Default = false), DialogDefaultable]
        public override bool ShowPreview
        {
            get { return GetValue<bool>("ShowPreview"); }
            set { SetValue("ShowPreview", value); }
        }
        #endregion
        public MeshSmoothCmd(MeshExecutive executive)
            : base(executive)
        {
        }

        protected override void Dispose(bool disposing)
        {
            if (disposed == false)
            {
                base.Dispose(disposing);
            }
        }

        public override AbstractSubObjectCommand Copy()
        {
            MeshSmoothCmd cmd = new MeshSmoothCmd(MeshExec);
            return cmd;
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            // As with the offset command, a run with preview off changes nothing and returns an
            // empty result.
            if (ShowPreview)
            {
                m_originalMeshStream = MeshExec.Mesh.WriteToStream();
                m_originalMeshStream.Position = 0;
                MeshExec.Invalidate(ValidationTypes.Geometry);
                MeshExec.Invalidate(ValidationTypes.BoundingBox);

                try
                {
                    GlobalFramework.UICallback.SetBusyCursor();

                    // selectedFaceIds stays null when MeshExec has no current selection; otherwise
                    // the selected ids go to SmoothMesh.
                    IwTArray<int> selectedFaceIds = null;
                    if (MeshExec.CurrentSelection != null)
                    {
                        selectedFaceIds = MeshExec.CurrentSelection.GetSelectedIds();
                    }

                    IwMesh originalMesh = MeshExec.Mesh;

                    var smoothParams = new SmoothMeshInfo();
                    smoothParams.m_centroidStandardDeviation = CentroidSTDDev;
                    smoothParams.m_normalStandardDeviation = NormalSTDDev;
                    smoothParams.m_subdivisionsAndSmoothingLevels = NumberSubdivisions;
                    // The input mesh goes through the field named m_meshToOffset, and the output
                    // comes back in m_offsetResult.
                    smoothParams.m_meshToOffset = MeshExec.Mesh;
                    smoothParams.m_selectedFaceIds = selectedFaceIds;

                    GlobalFramework.UICallback.SmoothMesh(smoothParams);
                    if (smoothParams.m_offsetResult != null)
                    {
                        MeshExec.Mesh.Dispose();
                        MeshExec.Mesh = smoothParams.m_offsetResult;
                        // The selection is cleared only when a new mesh is installed; on failure
                        // both the original mesh and its selection remain.
                        MeshExec.ClearSelection();
                    }
                    else
                    {
                        GlobalFramework.UICallback.DisplayError("Failure in Offset of Mesh.");
                    }
                }
                finally
                {
                    GlobalFramework.UICallback.SetDefaultCursor();
                }
                GlobalFramework.UICallback.UpdateRetopoWindow();
                return new GeomCommandExecutionResult(GeomOperationTypes.Geometry | GeomOperationTypes.BoundingBox | GeomOperationTypes.Visualization | GeomOperationTypes.FeatureVisualization | GeomOperationTypes.FeatureTreePropagate);
            }
            return new GeomCommandExecutionResult();
        }

        /// <summary>
        /// Restores from the snapshot the same way as the offset command's undo, disposing the
        /// current mesh before installing the rebuilt one.
        /// </summary>
        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = 0)
        {
            if (m_originalMeshStream != null)
            {
                m_originalMeshStream.Position = 0;
                IwMesh mesh = new IwMesh(m_originalMeshStream);
                m_originalMeshStream.Dispose();
                m_originalMeshStream = null;
                MeshExec.Mesh.Dispose();
                MeshExec.Mesh = mesh;
            }
            GlobalFramework.UICallback.UpdateRetopoWindow();

            return GeomOperationTypes.FeatureTree | GeomOperationTypes.BoundingBox | GeomOperationTypes.Geometry | GeomOperationTypes.Visualization;
        }

        public override string GetName()
        {
            return Resources.Strings.CommandLabels.MeshSmooth;
        }
    }
    #endregion

    #region MeshReTriangulateCmd
    [Serializable]
    public class MeshReTriangulateCmd : InteractiveCommand
    {
        private MemoryStream m_originalMeshStream = null;
        #region Offset Parameters

        /// <summary>
        /// EdgeLengthPercentage has no ParamAttribute; its parameter is registered through this
        /// template instead.
        /// </summary>
        public static readonly ParameterTemplate<double> EdgeLengthPercentageTemplate =
            ParameterTemplate.Register<double>("EdgeLengthPercentage", typeof(MeshReTriangulateCmd), 0.5, 0.01, 50.0, 0.25);


        [DialogDefaultable]
        public double EdgeLengthPercentage
        {
            get { return GetValue<double>("EdgeLengthPercentage"); }
            set { SetValue("EdgeLengthPercentage", value); }
        }

        /// <summary>
        /// This ShowPreview is a plain auto-property, not stored with SetValue. The constructor
        /// sets it to false, and ExecuteInternal never reads it.
        /// </summary>
        public override bool ShowPreview
        {
            get;
            set;
        }

        /// <summary>
        /// Length of the mesh's bounding-box diagonal, computed once in the constructor and used as
        /// the reference length for EdgeLengthPercentage.
        /// </summary>
        public double InputMeshSize { get; set; }
        #endregion
        public MeshReTriangulateCmd(AbstractExecutive executive) : base(executive)
        {
            //Save away the mesh size for this command object so that the Percentage property will have something handy to use for a reference.
            IwExtent3d overallExtent = new IwExtent3d();
            // The constructor reads MeshExec.Mesh, so the executive must already hold a mesh. Copy
            // therefore measures whatever mesh is current when it is called.
            overallExtent.Init();
            IwExtent3d boundingExtent = MeshExec.Mesh.GetOrCalculateBoundingBox(true);
            // Union of the box with itself into the freshly initialised overallExtent. Example: a
            // box of 30 × 40 × 0 gives a diagonal, and so an InputMeshSize, of 50.
            boundingExtent.Union(boundingExtent, ref overallExtent);
            InputMeshSize =  overallExtent.DiagonalVector.Length();
            ShowPreview = false;
            
        }

        public override AbstractSubObjectCommand Copy()
        {
            MeshReTriangulateCmd cmd = new MeshReTriangulateCmd(MeshExec);
            return cmd;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposed == false)
            {
                base.Dispose(disposing);
            }
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            // The finally block restores the cursor even if re-triangulation throws. The snapshot
            // is taken on every run.
            try
            {
                HiPerfTimer commandTimer = new HiPerfTimer();
                commandTimer.Start();
                HiPerfTimer timer = new HiPerfTimer();
                timer.Start();
                GlobalFramework.UICallback.SetBusyCursor();

                IwMesh originalMesh = MeshExec.Mesh;
                m_originalMeshStream = originalMesh.WriteToStream();
                m_originalMeshStream.Position = 0;

                // Normals are created one per point when the mesh has none, before it is handed to
                // IwReTriangulateMesh.
                if (originalMesh.NormalVectors == null || originalMesh.NormalVectors.Size == 0)
                {
                    originalMesh.CreateOneToOneNormalPointMapping();
                }

                // Target edge length in model units. Example: 0.5 percent of an InputMeshSize of
                // 50 is 0.5 × 50 / 100 = 0.25.
                double edgeLengthPercent = EdgeLengthPercentage * InputMeshSize / 100.0;
                // The timer calls only report elapsed times between steps and do not affect the
                // result.
                timer.ShowAndReStart("Before IwShellExec");
                IwReTriangulateMesh shell = new IwReTriangulateMesh(originalMesh, edgeLengthPercent);
                shell.TrianglePointCloudOffsetCreation();
                timer.ShowAndReStart("After PointCloudOffsetCreation and before CreateMeshStructureFromPolyBrep");

                IwMesh newMesh = shell.ResultingMesh;
                timer.ShowAndReStart("After CreateMeshStructureFreomPolyBrep and before Dispose");

                // Both the helper and the original mesh are disposed here, so after a run only
                // newMesh and the serialized snapshot of the old mesh remain.
                shell.Dispose();
                // The original mesh is disposed before MeshExec.Mesh is reassigned, so the
                // snapshot is the only way back to it.
                originalMesh.Dispose();
                timer.ShowAndReStart("After Dispose and before CreateOneToOneNormalsPointMapping");

                // The new mesh gets flat normals before it replaces the old one in MeshExec.
                newMesh.CreateManyToOneFlatNormals();
                MeshExec.Mesh = newMesh;
                timer.ShowAndReStart("After CreateOneToOneNormalPointMapping");
                
                
                commandTimer.ShowAndReStart("*********************Mesh Re-Triangulate Command Total Time = ");
            }
            finally
            {
                GlobalFramework.UICallback.SetDefaultCursor();
            }
            GlobalFramework.UICallback.UpdateRetopoWindow();
            return new GeomCommandExecutionResult(GeomOperationTypes.Geometry | GeomOperationTypes.BoundingBox | GeomOperationTypes.Visualization | GeomOperationTypes.FeatureVisualization | GeomOperationTypes.FeatureTreePropagate);
        }

        /// <summary>
        /// Undo rebuilds the mesh from the snapshot taken before the last run and installs it in
        /// place of the current mesh.
        /// </summary>
        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = 0)
        {
            if (m_originalMeshStream != null)
            {
                m_originalMeshStream.Position = 0;
                IwMesh mesh = new IwMesh(m_originalMeshStream);
                m_originalMeshStream.Dispose();
                m_originalMeshStream = null;
                // The current mesh is disposed only if one is present; the rebuilt snapshot is
                // installed either way.
                if (MeshExec.Mesh != null)
                {
                    MeshExec.Mesh.Dispose();
                }
                MeshExec.Mesh = mesh;
            }
            GlobalFramework.UICallback.UpdateRetopoWindow();

            return GeomOperationTypes.FeatureTree | GeomOperationTypes.BoundingBox | GeomOperationTypes.Geometry | GeomOperationTypes.Visualization;
        }

        public override string GetName()
        {
            return Resources.Strings.CommandLabels.MeshOffset;
        }
    }
    #endregion
}

/*
 * Turns each input brep, or the brep behind a reference object, into a triangle mesh. It writes
 * the brep to an in-memory Wavefront OBJ stream and reads that stream back as an IwMesh. Output
 * mesh objects from an earlier run are reused in order. Once they run out, a new MeshContainerCmd
 * is made for the input and its mesh is added as an output. Execution is skipped while the
 * geometry is already valid, and the command marks its geometry valid when it finishes.
 */
using System;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Mesh;

namespace Teltazo.VPGATopLevelObjects {
	[Serializable]
	[PersistedContract("psiw.vpgatoplevelobjects.breptomeshcmd", 1)]
	public class BrepToMeshCmd : AbstractBrepToConversion {
		#region Command Interface
		public static string GetToolTip() {
			return "Convert Brep objects to Mesh";
		}
		public static string GetCommandName() {
			return "Brep To Mesh";
		}
		public static string GetURI24Resource() {
			return "avares://PowerSurfacingStudio/Resources/Brep/S_BrepToMesh_24.png";
		}
		public static string GetURI32Resource() {
			return "avares://PowerSurfacingStudio/Resources/Brep/S_BrepToMesh_32.png";
		}
		public override Uri GetURI() {
			return new Uri(GetURI24Resource());
		}
		public override string GetTypeName() {
			return GetCommandName();
		}
		#endregion Command Interface

		#region constructors and destructor
		public BrepToMeshCmd(GraphNode parent) : base(parent) {
		}
		/// <summary>
		/// Each given object becomes an input. The parameterless constructor adds no inputs and
		/// does not subscribe OnPropertyChange.
		/// </summary>
		public BrepToMeshCmd(GraphNode parent, IwTArray<AbsGeometricObject> baseObjects) : base(parent) {
			foreach (AbsGeometricObject obj in baseObjects) {
				AddInput(obj);
			}
			PropertyChanged += OnPropertyChange;
		}
		#endregion

		#region Public Methods
		public override void StartEditing() {
			base.StartEditing();
		}

		public override void CancelEditing() {
			if (AreEditingExistingCommand) {
				base.CancelEditing();
			}
		}

		public override void AcceptEditing() {
			if (AreEditingExistingCommand) {
				base.AcceptEditing();
			}
		}
		#endregion Public Methods

		#region Private Methods

		protected override GeomCommandExecutionResult ExecuteInternal() {
			// Valid geometry means the outputs already match the inputs, so the conversion is not
			// repeated.
			if (IsValid(ValidationTypes.Geometry)) {
				return new GeomCommandExecutionResult(GeomOperationTypes.All);
			}

			IwTArray<AbsGeometricObject> baseObjects = GetInputGeometryObjects();
			IwTArray<VPGAMeshObject> resultObjects = GetOutputMeshObjects();

			foreach (AbsGeometricObject baseObj in baseObjects) {
				VPGABrepObject brepObj = baseObj as VPGABrepObject;
				VPGAReferenceObject refObj = baseObj as VPGAReferenceObject;

				// An input that is neither a brep nor a reference is asserted and skipped. A
				// reference whose target is not a brep gets the same treatment just below.
				if (brepObj == null && refObj == null) {
					IwAssert.Fails();
					continue;
				}

				if (brepObj == null && refObj != null) {
					brepObj = refObj.ObjectBeingReferenced as VPGABrepObject;
				}

				if (brepObj == null) {
					IwAssert.Fails();
					continue;
				}

				// start code for export to mesh
				IwTArray<IwTArray<IwMaterialDefinition>> allMaterials = new IwTArray<IwTArray<IwMaterialDefinition>>();
				// The exporter takes parallel arrays with one entry per object. Here each array
				// holds exactly one entry, for the current input.
				IwTArray<object> brepsForObj = new IwTArray<object>();
				IwTArray<IwBrepGraphicsCacheContainer> graphicsForObj = new IwTArray<IwBrepGraphicsCacheContainer>();
				IwTArray<string> namesForObj = new IwTArray<string>();
				IwTArray<IwAxis2Placement> placementsForObj = new IwTArray<IwAxis2Placement>();
				IwTArray<IwVector3d> scalesForObj = new IwTArray<IwVector3d>();
				
				graphicsForObj.Add(brepObj.BrepGraphicsCacheContainer);
				brepsForObj.Add(brepObj.Brep);
				namesForObj.Add(baseObj.Name);
				IwAxis2Placement newPlacement = baseObj.NodePlacement;
				// The placement gets unit scale, and the node scale travels separately in
				// scalesForObj, so the exporter receives scale only through that array.
				newPlacement.Scale = new IwVector3d(1.0, 1.0, 1.0);
				placementsForObj.Add(newPlacement);
				scalesForObj.Add(baseObj.NodeScale);
				IwTArray<IwMaterialDefinition> materialDefs = new IwTArray<IwMaterialDefinition>();

				foreach (IwMaterialInstance matInst in baseObj.MaterialInstances.GetChildren<IwMaterialInstance>()) {
					IwMaterial mat = matInst.BaseMaterial;
					materialDefs.Add(mat.MaterialDef);
				}

				allMaterials.Add(materialDefs);
			
				using (System.IO.MemoryStream stream = new System.IO.MemoryStream()) {
					bool meshNotQuads = true;
					using (IwWavefrontOBJOutput exporter = new IwWavefrontOBJOutput(stream, IwFileType.BinaryFileType, out meshNotQuads)) {
						exporter.WriteObjects(brepsForObj, allMaterials, graphicsForObj, namesForObj, placementsForObj, scalesForObj, false);

						exporter.DataBase.OutStreamPtr.Flush();
						stream.Flush();
						// The stream is rewound so the reader starts at the first byte written.
						// Without this it would read from the end of the stream and find nothing.
						stream.Seek(0, System.IO.SeekOrigin.Begin);

						IwTArray<IwMaterialDefinition> materials = new IwTArray<IwMaterialDefinition>();
						IwMesh triMesh = new IwMesh();
						IwMesh.ReadFromWavefrontObjFile(null, Global.MESH_TOLERANCE, false, out triMesh, materials, stream);
						VPGAMeshObject mesh = null;
						// Earlier outputs are consumed one per input, in order. For example, with
						// two inputs and one existing output, the first input reuses that output
						// and the second gets a new MeshContainerCmd.
						if (resultObjects.Size > 0) {
							mesh = resultObjects.FirstElement;
							resultObjects.RemoveFirst();
						} else {
							MeshContainerCmd meshContainer = new MeshContainerCmd(Global.OpenContext.ActivePart);
							mesh = meshContainer.MeshObject;
							// Colors are copied only when the input differs from the platform's
							// default mesh color. Otherwise the new mesh keeps its own colors.
							if (!baseObj.ObjectColor.AreSameColor(Global.PlatformSettings.MeshDefaultColor)) {
								mesh.ObjectColor = baseObj.ObjectColor;
								mesh.ObjectColorBackFaces = baseObj.ObjectColorBackFaces;
								mesh.EdgeColor = baseObj.EdgeColor;
								mesh.VertexColor = baseObj.VertexColor;
							}
							mesh.IsNodeVisible = false;
							mesh.HideTriangles = false;

							AddOutput(mesh);
						}

						mesh.Mesh = triMesh;
						exporter.CompletedPolygonOutput();
						stream.Close();

						mesh.Invalidate(ValidationTypes.All);
					}
				}
				// end code for export to mesh
			}

			// The geometry is marked valid so the next execution returns at the IsValid check
			// until something invalidates it.
			Validate(ValidationTypes.Geometry);
			return new GeomCommandExecutionResult(GeomOperationTypes.All);
		}

		public override string ToString() {
			return GetTypeName();
		}
		#endregion Private Methods
	}
}

/*
 * Builds a NURBS brep from one SubD object and stores it as this command's resulting part brep.
 * ExecuteInternal converts the SubD using the chosen conversion type, quality and levels. It
 * carries face tags over from the previous run, places the brep by the SubD's node placement and
 * scale, and runs the post-creation and boolean operations. It then aligns the result's material
 * instances with the SubD's. BackFaceTags is persisted so face GUIDs can carry over between
 * executions. Setting SubdivisionQuality recomputes SubdivisionLevels from the input.
 */
using System;
using System.Security.AccessControl;

using Teltazo.SolidsSharp.Applications;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.VPGATopLevelObjects {
	[Serializable]
	[PersistedContract("psiw.vpgatoplevelobjects.subdtobrepcmd", 1)]
	public class SubDToBrepCmd : AbstractBrepFromConversion {
		/// <summary>
		/// These are the tags from the last conversion, and this command owns them. Each run
		/// replaces and disposes them, and matching new faces take their FaceGuid from them.
		/// </summary>
		[PersistedField(1)]
		public IwTArray<FaceToSubDFaceTag> BackFaceTags;
		
		#region Command Interface
		public static string GetToolTip() {
			return "Convert a SubD object to a NURBS Brep";
		}
		public static string GetCommandName() {
			return "SubD To Brep";
		}
		public static string GetURI24Resource() {
			return "avares://PowerSurfacingStudio/Resources/Brep/S_SubDToBrep_24.png";
		}
		public static string GetURI32Resource() {
			return "avares://PowerSurfacingStudio/Resources/Brep/S_SubDToBrep_32.png";
		}
		public override Uri GetURI() {
			return new Uri(GetURI24Resource());
		}
		public override string GetTypeName() {
			return GetCommandName();
		}
		#endregion Command Interface

		#region Parameters
		[Param(Title = "Do SubD To Brep Conversion", Default = true)]
		[DialogDefaultable]
		public bool DoSubDToBrepConversion {
			get { return GetValue<bool>("DoSubDToBrepConversion"); }
			set { SetValue("DoSubDToBrepConversion", value); }
		}
		[Param(Title = "Subdivisions", Default = 3, Min = 0, Max = 10, Inc = 1)]
		[DialogDefaultable]
		public int SubdivisionLevels {
			get { return GetValue<int>("SubdivisionLevels"); }
			set { SetValue("SubdivisionLevels", value); }
		}
		[Param(Title = "Subdivision Quality", Default = IwSSExec.SubDQuality.Coarse)]
		[DialogDefaultable]
		public IwSSExec.SubDQuality SubdivisionQuality {
			get { return GetValue<IwSSExec.SubDQuality>("SubdivisionQuality"); }
			set {
				SetValue("SubdivisionQuality", value);
				// Every quality change overwrites SubdivisionLevels through RecomputeLevels, so a
				// level set earlier may not survive.
				RecomputeLevels();
			}
		}
		[Param(Title = "Optimize for Shrink Wrap", Default = false)]
		[DialogDefaultable]
		public bool OptimizeForShrinkWrap {
			get { return GetValue<bool>("OptimizeForShrinkWrap"); }
			set { SetValue("OptimizeForShrinkWrap", value); }
		}
		[Param(Title = "Conversion Type", Default = SubDConversionType.StandardNurbs)]
		[DialogDefaultable]
		public SubDConversionType ConversionType {
			get { return GetValue<SubDConversionType>("ConversionType"); }
			set { SetValue("ConversionType", value); }
		}
		[Param(Title = "Operation:", Default = IwPostCreationOperation.NoOperations)]
		[DialogDefaultable]
		public override IwPostCreationOperation PostCreationOperation {
			get { return GetValue<IwPostCreationOperation>("PostCreationOperation"); }
			set {
				SetValue("PostCreationOperation", value);

				GlobalCore.UICallback.RefreshObjectViewer();
			}
		}
		#endregion Parameters

		#region constructors and destructor
		public SubDToBrepCmd(PartHistoryContainer parent) : base(parent) {
			PropertyChanged += OnPropertyChange;
		}

		/// <summary>
		/// The SubD is added as the only input, and every validation type is marked valid right
		/// away.
		/// </summary>
		public SubDToBrepCmd(PartHistoryContainer parent, VPGASubDObject subd) : base(parent) {
			AddInput(subd);
			PropertyChanged += OnPropertyChange;
			Validate(ValidationTypes.All);
		}
		#endregion
		#region Public Methods
		/// <summary>
		/// Asks the input SubD for the precise level that fits the current quality and level, and
		/// stores it. The second out value is discarded. With no SubD input nothing changes.
		/// </summary>
		public void RecomputeLevels() {
			VPGASubDObject input = GetSingleInput<VPGASubDObject>();
			if (input != null) {
				input.ComputePreciseSubdivisionLevels(SubdivisionQuality, SubdivisionLevels, out int subDLevel, out _);
				SubdivisionLevels = subDLevel;
			}
		}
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

		/// <summary>
		/// Tags the new brep's faces so each one links back to a SubD face. A new tag takes the
		/// FaceGuid of the old tag with the same minimum control ID, but only when DoTagsMatch
		/// agrees. The tag array then moves out of subDToBrepTags into BackFaceTags, so this must
		/// run before the caller disposes subDToBrepTags.
		/// </summary>
		private void TagFacesOfBrepUsingSubDTags(IwBrep brep, IwSubDToBrepTags subDToBrepTags) {
			// move the new tags over
			Guid subDUniqueGUID = (GetSingleChild<VPGASubDObject>() ?? GetSingleInput<VPGASubDObject>()).Parent.UniqueGUID;

			if (BackFaceTags == null) {
				// first time through
				BackFaceTags = subDToBrepTags.BackFaceTags;

				// transferred the tags, delete
				subDToBrepTags.BackFaceTags = null;
			} else {
				// set the guid of each of the new tags to the guid we had before, if we can find it
				var findOldTags = new System.Collections.Generic.Dictionary<int, int>();
				// Old tags are indexed by minimum control ID, and when IDs repeat only the first
				// index is kept. For example, old tags with IDs 7, 3, 7 give {7:0, 3:1}.
				for (int ii = 0; ii < BackFaceTags.Size; ++ii) {
					int min = BackFaceTags[ii].GetMinControlID();
					if (!findOldTags.ContainsKey(min)) {
						findOldTags.Add(min, ii);
					}
				}

				if (subDToBrepTags != null) {
					for (int ii = 0; ii < subDToBrepTags.BackFaceTags.Size; ++ii) {
						FaceToSubDFaceTag tag = subDToBrepTags.BackFaceTags[ii];
						int min = tag.GetMinControlID();

						if (findOldTags.ContainsKey(min)) {
							FaceToSubDFaceTag oldTag = BackFaceTags[findOldTags[min]];
							// Sharing a minimum ID is not enough on its own. Only a tag that
							// DoTagsMatch confirms takes the old GUID; any other keeps its own.
							if (tag.DoTagsMatch(oldTag)) {
								tag.FaceGuid = oldTag.FaceGuid;
							}
						}
					}
				}

				// transfer ownership
				BackFaceTags.DisposeContents();
				BackFaceTags.Dispose();
				BackFaceTags = subDToBrepTags.BackFaceTags;

				// transferred the tags, delete
				subDToBrepTags.BackFaceTags = null;
			}

			// brep might be null if this is DoSubDToBrepConversion == false, but in that case, this function
			// never gets called.
			if (brep != null) {
				IwTArray<IwFace> faces = brep.GetFaces();

				// The loop below walks subDToBrepTags.Faces and pairs face ii with
				// BackFaceTags[ii], so both arrays are expected to follow the same face order.
				if (subDToBrepTags.Faces.Size != faces.Size) {
					IwAssert.Fails();
				}
				
				for (int ii = 0; ii < subDToBrepTags.Faces.Size; ii++) {
					Guid faceGuid = BackFaceTags[ii].FaceGuid;
					IwTagAttribute tagAttribute = new IwTagAttribute((int)IwAttributeType.FaceToSubDFaceTag, subDUniqueGUID, 0, 
						(int)IwAttributeType.FaceToSubDFaceTag, faceGuid);

					IwFace face = subDToBrepTags.Faces[ii];
					// A null entry in Faces gets no attribute.
					face?.AddAttribute(tagAttribute);
				}

				// tag all of the unmarked-faces
				for (int ii = 0; ii < faces.Size; ++ii) {
					IwFace face = faces[ii];
					IwAttribute tagAttribute = face.FindAttribute((int)IwAttributeType.FaceToSubDFaceTag);

					// A face without a SubD tag gets a plain brep tag keyed by its index in
					// GetFaces. For example, the fifth face gets index 4.
					if (tagAttribute == null) {
						tagAttribute = new IwTagAttribute((int)IwAttributeType.BrepTag, subDUniqueGUID, ii);
						face.AddAttribute(tagAttribute);
					}
				}
			}
		}
		#endregion Public Methods

		#region Private Methods

		protected override GeomCommandExecutionResult ExecuteInternal() {
			// While an object owned by this command is being edited, nothing is rebuilt.
			if (Global.CurrentEditingObject != null && Global.CurrentEditingObject.Parent == this) {
				return new GeomCommandExecutionResult(GeomOperationTypes.All);
			}
			// With conversion switched off, the resulting brep keeps whatever it already holds.
			if (!DoSubDToBrepConversion) {
				return new GeomCommandExecutionResult(GeomOperationTypes.All);
			}
			if (IsValid(ValidationTypes.Geometry)) {
				return new GeomCommandExecutionResult(GeomOperationTypes.All);
			}

			// A SubD child is preferred over the input, and TagFacesOfBrepUsingSubDTags does the
			// same lookup for its GUID.
			VPGASubDObject inputObj = GetSingleChild<VPGASubDObject>() ?? GetSingleInput<VPGASubDObject>();
			IwBrep newBrep = null;

			newBrep = inputObj.CreateBrepFromSubDWithProgress(ConversionType, SubdivisionQuality, SubdivisionLevels, OptimizeForShrinkWrap, out IwSubDToBrepTags subDToBrepTags);

			// A failed conversion leaves the previous result untouched. The tags are disposed here
			// because nothing else takes them.
			if (newBrep == null) {
				subDToBrepTags?.Dispose();
				return new GeomCommandExecutionResult(GeomOperationTypes.All);
			}

			TagFacesOfBrepUsingSubDTags(newBrep, subDToBrepTags);
			// Its BackFaceTags were moved out and set to null above, so this releases only the
			// container.
			subDToBrepTags.Dispose();

			if (inputObj.SubDExec.UsingSymmetry) {
				using (IwTArray<IwFace> faces = newBrep.GetFaces()) {
					foreach (IwFace face in faces) {
						// Under symmetry, material IDs of 100000 or more are reduced to their
						// remainder. For example, 100003 becomes 3, while 42 stays 42.
						if (face.MaterialID >= 100000) {
							face.MaterialID %= 100000;
						}
					}
				}
			}

			IwAxis2Placement newBrepPlacement = inputObj.NodePlacement;
			// As in BrepToMeshCmd, the placement gets unit scale and the node scale is passed to
			// Transform separately.
			newBrepPlacement.Scale = new IwVector3d(1.0, 1.0, 1.0);
			IwVector3d newBrepScale = inputObj.NodeScale;
			newBrep.Transform(newBrepPlacement, newBrepScale);

			VPGABrepObject prevResult = ResultingPartBrep;

			// Unique IDs are generated before the post-creation and boolean operations run on the
			// brep.
			newBrep.IDMappersGenerateUniqueIDs();

			IwBrep newResultBrep = DoPostCreationAndBooleanOperations(newBrep, out VPGABrepObject parentBrepForAttributes);

			newResultBrep.GetFaces();

			inputObj.IsNodeVisible = false;
			// When an operation is chosen, the commands that FindBooleanedObjectCommandsAboveMe
			// returns are hidden along with the SubD.
			if (PostCreationOperation != IwPostCreationOperation.NoOperations) {
				var booleanCommonsAbove = OwningPart.FindBooleanedObjectCommandsAboveMe(this);
				foreach (AbstractTopLevelCommand topLevelCommand in booleanCommonsAbove) {
					topLevelCommand.IsNodeVisible = false;
				}
			}

			var subDMaterial = inputObj.MaterialInstances.GetChildren();
			IwMaterialInstanceContainer brepMatInstances = prevResult.MaterialInstances;
			// The previous result may not have a material container yet, in which case one is
			// created on it.
			if (brepMatInstances == null) {
				brepMatInstances = new IwMaterialInstanceContainer(prevResult);
			}

			var matInsts = brepMatInstances.GetChildren();
			// Assign any materials that the SubD has to the brep
			for (int ii = 0; ii < subDMaterial.Size; ++ii) {
				// Materials are matched by position, so SubD instance ii pairs with brep instance
				// ii. For example, with 3 SubD instances and 2 brep instances, indices 0 and 1 are
				// updated in place and index 2 is appended.
				IwMaterialInstance subDMatInst = subDMaterial[ii] as IwMaterialInstance;
				// [5.59 Hack] We should keep "SubD Default" but for now this change assures
				//		that the brep material is "Brep Default"
				bool isDefaultSubDMat = string.Equals(subDMatInst.BaseMaterial?.Name ?? subDMatInst.BaseMaterialName, "SubD Default", System.StringComparison.OrdinalIgnoreCase);
				// Check if our brep material does not have this material
				if (ii >= matInsts.Size) {
					if (!isDefaultSubDMat) {
						new IwMaterialInstance(brepMatInstances, subDMatInst);
					} else {
						// [5.59 Hack] Default our default mat to 'Brep Default'
						new IwMaterialInstance(brepMatInstances, Global.OpenContext.MaterialContainer, "Brep Default");
					}
				}
				// Update our brep material to match SubD
				else {
					IwMaterialInstance brepMatInst = matInsts[ii] as IwMaterialInstance;
					// [5.59 Hack] Either we are forcing our brep mat to be 'Brep Default' or we want to use subD mat
					bool forceBrepBaseMat = isDefaultSubDMat ? !string.Equals(brepMatInst.BaseMaterial?.Name, "Brep Default", System.StringComparison.OrdinalIgnoreCase)
																: brepMatInst.Name != subDMatInst.Name || brepMatInst.BaseMaterial != subDMatInst.BaseMaterial;
					// The replaced instance is disposed. The new one is taken from wherever its
					// constructor placed it and inserted at ii, so the positions stay paired.
					if (forceBrepBaseMat) {
						brepMatInst.Dispose();

						// [5.59 Hack] Default our default mat to 'Brep Default'
						IwMaterialInstance newMatInst = isDefaultSubDMat ? new IwMaterialInstance(brepMatInstances, Global.OpenContext.MaterialContainer, "Brep Default") : new IwMaterialInstance(brepMatInstances, subDMatInst);
						brepMatInstances.RemoveChild(newMatInst);
						brepMatInstances.InsertChild(newMatInst, ii);
					}
				}
			}

			// The existing brep object is kept and only its brep is swapped, so the object and its
			// materials carry over from run to run.
			prevResult.BrepExec.Brep = newResultBrep;
			prevResult.Invalidate(ValidationTypes.All);
			prevResult.BrepExec.Invalidate(ValidationTypes.All);
			prevResult.BrepExec.ClearSelectionSets();

			// When DoPostCreationAndBooleanOperations reports a parent brep, its attributes are
			// copied onto the result.
			if (parentBrepForAttributes != null) {
				parentBrepForAttributes.CopyAttributesTo(prevResult);
			}
			Validate(ValidationTypes.Geometry);
			// This command's geometry is marked valid, while commands downstream are invalidated
			// so they rebuild from the new brep.
			InvalidateForward(ValidationTypes.Geometry);
			GlobalCore.UICallback.RefreshObjectViewer();

			return new GeomCommandExecutionResult(GeomOperationTypes.All);
		}

		public override string ToString() {
			return GetTypeName();
		}

		#endregion Private Methods
	}
}

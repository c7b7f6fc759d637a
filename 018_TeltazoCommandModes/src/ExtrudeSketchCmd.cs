/*
 * Builds a solid brep by extruding a sketch, with up and down distances, offsets, draft angle,
 * flip, end caps and mirror all stored through GetValue/SetValue. GetExtrudeBrep creates the
 * extrusion in the sketch's local frame and can clip its top and bottom against faces picked in
 * two bounding selection lists, which GetSelectionGeometryInLocalSpace fetches and moves into that
 * frame. GetBrepAfterFillets adds sweep fillets on top of that result.
 * GetBrepAfterOperationsInWorldSpace either copies a cached part brep or rebuilds the local brep
 * and runs the post-creation boolean with the chosen operation.
 */
#nullable enable

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using System;
using Teltazo.SolidsSharp.Brep;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SubCommands;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Sketch;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.CommandModes
{
	/// <summary>
	/// Persisted fields 1 to 4 hold the three selection list flags and the extrude direction, and
	/// field number 5 is marked retired. The distance, angle and option properties are stored
	/// through GetValue/SetValue instead of persisted fields.
	/// </summary>
	[Serializable]
	[PersistedContract("psiw.commandmodes.extrudesketchcmd", 2, MinimumReaderVersion = 2)]
	[PersistedRetiredFields(5)]
	public class ExtrudeSketchCmd
		: SketchBasedCommands
	{
		public override string BooleanResultOperationName
		{
			get
			{
				return "Extrude";
			}
		}

		/// <summary>
		/// The property holds no state: reads give false and writes are discarded, so it only
		/// carries the parameter attribute for the boolean targets list control.
		/// </summary>
		[Param(Title = "Boolean targets", Default = false, ControlFlags = ParameterControlTypes.SpecialSelectionListBoolean )]
		public bool BooleanTargetsSelectionList { get { return false; } set { } }

		[Param(Title = "SelectionList0", Default = false, ControlFlags = ParameterControlTypes.SelectionList0),
		 DialogDefaultable]
		[field: PersistedField(1)]
		public bool SelectionList0 { get; set; }

		[Param(Title = "SelectionList1", Default = false, ControlFlags = ParameterControlTypes.SelectionList1),
		 DialogDefaultable]
		[field: PersistedField(2)]
		public bool SelectionList1 { get; set; }

		[DistanceParam(DistanceUnits.Inches, TabOrder = 1, Title = "Distance Up", Default = 10.0, Inc = 1.0),
		 DialogDefaultable]
		public Distance DistanceUp
		{
			get { return GetValue<Distance>("DistanceUp"); }
			// Each distance setter passes the value in units through IwMath.SnapAndTruncate before
			// storing it, so a later read returns the adjusted value rather than the raw input.
			set { SetValue("DistanceUp", new Distance(IwMath.SnapAndTruncate(value.DistanceInUnits)), true); }
		}

		[DistanceParam(DistanceUnits.Inches, TabOrder = 1, Title = "Offset Up", Default = 0.0, Inc = 1.0),
		 DialogDefaultable]
		public Distance OffsetUp
		{
			get { return GetValue<Distance>("OffsetUp"); }
			set { SetValue("OffsetUp", new Distance(IwMath.SnapAndTruncate(value.DistanceInUnits)), true); }
		}

		[Param(Title = "SelectionList2", Default = false, ControlFlags = ParameterControlTypes.SelectionList2),
		 DialogDefaultable]
		[field: PersistedField(3)]
		public bool SelectionList2 { get; set; }

		[DistanceParam(DistanceUnits.Inches, TabOrder = 2, Title = "Distance Down", Default = 0.0, Inc = 1.0),
		 DialogDefaultable]
		public Distance DistanceDown
		{
			get { return GetValue<Distance>("DistanceDown"); }
			set { SetValue("DistanceDown", new Distance(IwMath.SnapAndTruncate(value.DistanceInUnits)), true); }
		}

		[DistanceParam(DistanceUnits.Inches, TabOrder = 2, Title = "Offset Down", Default = 0.0, Inc = 1.0),
		 DialogDefaultable]
		public Distance OffsetDown
		{
			get { return GetValue<Distance>("OffsetDown"); }
			set { SetValue("OffsetDown", new Distance(IwMath.SnapAndTruncate(value.DistanceInUnits)), true); }
		}

		[Param(Title = "Operation:", Default = IwPostCreationOperation.Combine),
		 DialogDefaultable]
		public override IwPostCreationOperation PostCreationOperation
		{
			get { return GetValue<IwPostCreationOperation>("PostCreationOperation"); }
			set
			{
				SetValue("PostCreationOperation", value, true);

				// The object viewer is refreshed after the value is stored, so it reflects the
				// newly chosen operation.
				GlobalCore.UICallback.RefreshObjectViewer();
			}
		}

		[Param(Title = "Advanced Options", Default = false, ControlFlags = ParameterControlTypes.NameOfUIGrouping),
		 DialogDefaultable]
		public bool AdvancedOptions
		{
			get { return GetValue<bool>("AdvancedOptions"); }
			set
			{
				if (MoreOptions != value)
				{
					SetValue("AdvancedOptions", value, true);
				}
			}
		}

		[AngleParam(AngleUnits.Degrees, TabOrder = 3, Title = "Drafting Angle", Default = 0.0, Min = -60.0, Max = 60.0, Inc = 0.5),
		 DialogDefaultable]
		public Angle DraftingAngle
		{
			get { return GetValue<Angle>("DraftingAngle"); }
			// The angle is stored in degrees after the same snapping as the distances, and the
			// attribute bounds it to -60..60 in 0.5 degree steps.
			set { SetValue("DraftingAngle", new Angle(AngleUnits.Degrees, IwMath.SnapAndTruncate(value.AngleInUnits)), true); }
		}

		[DistanceParam(DistanceUnits.Inches, TabOrder = 4, Title = "Offset", Default = 0.0, Inc = 1.0),
		 DialogDefaultable]
		public Distance ExtrudeOffset
		{
			get { return GetValue<Distance>("ExtrudeOffset"); }
			set { SetValue("ExtrudeOffset", new Distance(IwMath.SnapAndTruncate(value.DistanceInUnits)), true); }
		}

		[Param(Title = "Flip Side (F)", Default = false),
		 DialogDefaultable]
		public bool FlipSide
		{
			get { return GetValue<bool>("FlipSide"); }
			set
			{
				// FlipSide, CapEnds and Mirror write only when the value actually changes, so
				// assigning the current value does not call SetValue.
				if (FlipSide != value)
				{
					SetValue("FlipSide", value, true);
				}
			}
		}

		[Param(Title = "Cap Ends (E)", Default = true),
		 DialogDefaultable]
		public bool CapEnds
		{
			get { return GetValue<bool>("CapEnds"); }
			set
			{
				if (CapEnds != value)
				{
					SetValue("CapEnds", value, true);
				}
			}
		}

		[Param(Title = "Mirror (O)", Default = false),
		 DialogDefaultable]
		public bool Mirror
		{
			get { return GetValue<bool>("Mirror"); }
			set
			{
				if (Mirror != value)
				{
					SetValue("Mirror", value, true);
				}
			}
		}

		public static string GetToolTip()
		{
			return "Create a new brep by extruding a sketch";
		}

		public static string GetCommandName()
		{
			return "Extrude Sketch";
		}

		public static string GetURI24Resource()
		{
			return "avares://PowerSurfacingStudio/Resources/Brep/Extrude_24.png";
		}

		public static string GetURI32Resource()
		{
			return "avares://PowerSurfacingStudio/Resources/Brep/Extrude_32.png";
		}

		public override string GetTypeName()
		{
			return GetCommandName();
		}

		public override Uri GetURI()
		{
			return new Uri(GetURI24Resource());
		}

		/// <summary>
		/// GetExtrudeBrep uses this vector as the extrusion direction and negates it when FlipSide
		/// is set.
		/// </summary>
		[field: PersistedField(4)]
		public IwVector3d ExtrudeDirection { get; set; }

		public override IwTArray<string> GetSelectionListNames()
		{
			return new IwTArray<string>() { "Extrude Profile", "Up To Here", "Down To Here", "Boolean targets" };
		}

		public ExtrudeSketchCmd(GraphNode parent)
			: base(parent, null)
		{
			// Both constructors call CaptureVisiblePostCreationTarget right after base
			// construction.
			CaptureVisiblePostCreationTarget();
		}

		public ExtrudeSketchCmd(GraphNode parent, VPGASketchObject inputSketch)
			: base(parent, inputSketch)
		{
			CaptureVisiblePostCreationTarget();

			//ensure that selection lists exist
			ExternalSelectionsList unusedList2 = ExternalSelection2;
			// Reading the property first and creating a list only when it is null keeps any list
			// that already exists.
			if(unusedList2 == null)
			{
				ExternalSelection2 = new ExternalSelectionsList();
			}

			ExternalSelectionsList unusedList3 = ExternalSelection3;
			if(unusedList3 == null)
			{
				ExternalSelection3 = new ExternalSelectionsList();
			}
		}

		/// <summary>
		/// Invalidate, Validate and IsValid only forward to the base class.
		/// </summary>
		public override void Invalidate(ValidationTypes flagsToInvalidate)
		{
			 base.Invalidate(flagsToInvalidate);
		}

		public override void Validate(ValidationTypes flagsToValidate)
		{
			 base.Validate(flagsToValidate);
		}

		public override bool IsValid(ValidationTypes flagsToTest)
		{
			 return base.IsValid(flagsToTest);
		}

		/// <summary>
		/// Returns null when there is no single sketch input. The out distance is the absolute sum
		/// of the up and down distances, or twice that when mirroring is folded into the extrusion,
		/// which mirrorAppliedInExtrude reports.
		/// </summary>
		public IwBrep GetExtrudeBrep(out bool mirrorAppliedInExtrude, out double distance)
		{
			mirrorAppliedInExtrude = false;
			distance = 0.0;

			VPGASketchObject sketchObj = base.GetSingleInputObjectOfType(typeof(VPGASketchObject)) as VPGASketchObject;
			if(sketchObj == null)
			{
				return null;
			}

			IwSketch inputSketch = sketchObj.Sketch;

			IwBrep resultBrep = new IwBrep();

			IwExtent3d inputSketchBoundingBox = new IwExtent3d();
			inputSketch.CalculateBoundingBox(ref inputSketchBoundingBox, false);
			// The tolerance scales with the sketch size at 1e-5 of the bounding box diagonal; a
			// 100 unit diagonal gives 0.001.
			double sketchExtentsBasedTolerance = 1.0e-6 * inputSketchBoundingBox.DiagonalVector.Length() * 10.0;
			resultBrep.SetTolerance(sketchExtentsBasedTolerance, false);

			// The brep carries a tag built from this command's UniqueGUID.
			IwTagAttribute extrudeTagAttr = new IwTagAttribute(40, this.UniqueGUID, 0);
			resultBrep.AddAttribute(extrudeTagAttr);

			Distance upDistance = DistanceUp;
			Distance downDistance = DistanceDown;

			// For example, up 10 and down -15 sum to -5, which is flipped to 5.
			distance = upDistance.DistanceInUnits + downDistance.DistanceInUnits;
			if(distance < 0.0)
			{
				distance = -distance;
			}
			
			// Mirror is handled inside the extrusion only when the offset is zero or negative and
			// the draft angle is exactly zero; for up 10 and down 0 that gives a distance of 20.
			if( Mirror )
			{
				Distance extrudeOffset = ExtrudeOffset;
				if(extrudeOffset.DistanceInUnits <= 0.0)
				{
					Angle mirrorDraftingAngle = DraftingAngle;
					if(mirrorDraftingAngle.InDegrees() == 0.0)
					{
						double multiplier = 2.0;
						distance = multiplier * Math.Abs(DistanceUp.DistanceInUnits + DistanceDown.DistanceInUnits);
						
						mirrorAppliedInExtrude = true;
					}
				}
			}

			// The inverse placement maps world geometry into the sketch's local frame, where local
			// z is height above the sketch plane.
			IwAxis2Placement sketchPlacement = AssemblyTransforms.EditingPlacement(sketchObj.AuthoredGeometryTransformMatrix);
			IwAxis2Placement inverseSketchPlacement = sketchPlacement.Invert();

			// With offset 2, up 10 and down 3, the solid runs from -1 to 12 on local z unless a
			// bounding selection replaces either end.
			double distanceFromSketchPlaneToBottom = (ExtrudeOffset.DistanceInUnits - DistanceDown.DistanceInUnits);
			double distanceFromSketchPlaneToTop = (ExtrudeOffset.DistanceInUnits + DistanceUp.DistanceInUnits);


			//code to add selection geometry.
			ExternalSelectionsList externalSelection5 = GetExternalSelection(1); //top prof
			ExternalSelectionsList externalSelection6 = GetExternalSelection(2); //bottom prof

			
			int numSelGroupsTop = externalSelection5.SelectionGroups.Size;
			int numSelGroupsBottom = externalSelection6.SelectionGroups.Size;

			IwSurface extSelTopSurface = null;
			IwSurface extSelBottomSurface = null;

			IwFace origTopFace = null;
			IwFace origBottomFace = null;

			if(numSelGroupsTop > 0)//profile 5
			{
				// A face selected as the top bound replaces the computed top height with the
				// highest z of that face's local box, which includes OffsetUp.
				if(GetSelectionGeometryInLocalSpace(externalSelection5, inverseSketchPlacement, OffsetUp.DistanceInUnits, out extSelTopSurface, out IwExtent3d topFaceBox, out origTopFace))
				{
					distanceFromSketchPlaneToTop = topFaceBox.Max.z;
				}
			}

			if(numSelGroupsBottom > 0)//profile 6
			{
				// A face selected as the bottom bound replaces the bottom height with the lowest z
				// of its local box, offset by OffsetDown.
				if(GetSelectionGeometryInLocalSpace(externalSelection6, inverseSketchPlacement, OffsetDown.DistanceInUnits, out extSelBottomSurface, out IwExtent3d bottomFaceBox, out origBottomFace))
				{
					distanceFromSketchPlaneToBottom = bottomFaceBox.Min.z;
				}
			}

			double draftingAngle = DraftingAngle.InDegrees();

			// The profile curves are prepared with the draft angle and the down distance before
			// extrusion.
			IwTArray<IwCurve> curvesForExtrudeOp = ProcessProfileWithOffsetInset(draftingAngle, DistanceDown.DistanceInUnits);
			
			IwVector3d extrudeDirection = ExtrudeDirection;
			if( FlipSide )
			{
				extrudeDirection = -ExtrudeDirection;
			}
			// In the example above the extrusion length is 12 - (-1) = 13; with mirror folded in
			// it is the doubled distance instead.
			double extrudeDistance = mirrorAppliedInExtrude ? distance : distanceFromSketchPlaneToTop - distanceFromSketchPlaneToBottom;
			using (IwExtrudeSketchNMO command = new IwExtrudeSketchNMO(curvesForExtrudeOp, extrudeDirection, extrudeDistance, DraftingAngle.InDegrees(), CapEnds))
			{
				command.ExecuteCommand(resultBrep);
			}
			
			resultBrep.EditingEnabled = true;
			// Editing is enabled before topological edges and vertices are removed.
			resultBrep.RemoveTopologicalEdgesAndVertices(false);

			if(mirrorAppliedInExtrude)
			{
				// With mirror folded in, the bottom sits at minus half the doubled length, so the
				// example's 20 unit solid is centred on the sketch plane from -10 to 10.
				distanceFromSketchPlaneToBottom = -distance / 2.0;
			}
			if( FlipSide )
			{
				// When flipped, the shift along local z is negated as well.
				distanceFromSketchPlaneToBottom = -distanceFromSketchPlaneToBottom;
			}

			// The extrusion is moved along local z by the bottom height, so the -1 bottom of the
			// example shifts it down one unit.
			IwAxis2Placement transformationFromSketchPlanetoOrigOfEditingBrep = new IwAxis2Placement(new IwVector3d(0.0, 0.0, distanceFromSketchPlaneToBottom));
			resultBrep.Transform(transformationFromSketchPlanetoOrigOfEditingBrep);


			//selection geometry selection handling below.			
			if(extSelTopSurface != null)//profile 5
			{	
				// The top bound surface becomes a single-face brep with the result's tolerance so
				// it can be intersected with the extrusion.
				IwBrep extSelTopBrep = new IwBrep();
				extSelTopBrep.SetTolerance(resultBrep.Tolerance, false);

				extSelTopBrep.CreateFaceFromSurface(extSelTopSurface, extSelTopSurface.NaturalUVDomain, out IwFace extSelTopFace);

				if(origTopFace != null)
				{
					// The selected face's tag is copied and nested with this command's GUID and
					// index 1, and the bottom face uses index 2. A missing source face or missing
					// tag triggers IwAssert.Fails and the face is left untagged.
					IwTagAttribute origFaceTag = origTopFace.FindAttribute(106) as IwTagAttribute;
					if(origFaceTag == null)
					{
						IwAssert.Fails();
					}
					else
					{
						IwTagAttribute origTopFaceTag = new IwTagAttribute(origFaceTag);
						origTopFaceTag.AddNestingToTag(this.UniqueGUID, 1, 1);

						extSelTopFace.AddAttribute(origTopFaceTag);
					}
				}
				else
				{
					IwAssert.Fails();
				}

				//result of boolean intersection to be stored here
				IwBrep editedResultOfIntersectWithExtSel;

				// The intersection uses the result's tolerance and a 15 degree angle tolerance,
				// and its output replaces resultBrep from here on.
				new IwMerge(resultBrep, extSelTopBrep, resultBrep.Tolerance, IwMath.DegreesToRadians(15.0)).ManifoldBoolean(IwBooleanOperationType.Intersection, out editedResultOfIntersectWithExtSel);

				resultBrep = editedResultOfIntersectWithExtSel;

				IwTArray<IwFace> allFacesAfterClipping = resultBrep.GetFaces();
				IwTArray<IwFace> addedFacesToDelete = new IwTArray<IwFace>();

				// Faces whose tag has first tag type 15 are collected and deleted after the clip,
				// and MakeManifold runs on what remains.
				foreach(IwFace currFace in allFacesAfterClipping)
				{
					IwTagAttribute faceTag = currFace.FindAttribute(106) as IwTagAttribute;

					if(faceTag != null && faceTag.FirstTagType == 15)
					{
						addedFacesToDelete.Add(currFace);
					}
				}

				resultBrep.EditingEnabled = true;

				resultBrep.DeleteFacesAdvanced(addedFacesToDelete, false);
				resultBrep.MakeManifold(null, false);
			}

			if( extSelBottomSurface != null )//profile 6
			{	
				// The bottom bound is clipped the same way as the top, using nesting index 2 and
				// deleting faces whose first tag type is 13.
				IwBrep extSelBottomBrep = new IwBrep();
				extSelBottomBrep.SetTolerance(resultBrep.Tolerance, false);

				extSelBottomBrep.CreateFaceFromSurface(extSelBottomSurface, extSelBottomSurface.NaturalUVDomain, out IwFace extSelBottomFace);

				if(origBottomFace != null)
				{
					IwTagAttribute origFaceTag = origBottomFace.FindAttribute(106) as IwTagAttribute;
					if(origFaceTag == null)
					{
						IwAssert.Fails();
					}
					else
					{
						IwTagAttribute origBottomFaceTag = new IwTagAttribute(origFaceTag);
						origBottomFaceTag.AddNestingToTag(this.UniqueGUID, 2, 1);

						extSelBottomFace.AddAttribute(origBottomFaceTag);
					}
				}
				else
				{
					IwAssert.Fails();
				}

				IwBrep editedResultOfIntersectWithExtSel;

				new IwMerge(resultBrep, extSelBottomBrep, resultBrep.Tolerance, IwMath.DegreesToRadians(15.0)).ManifoldBoolean(IwBooleanOperationType.Intersection, out editedResultOfIntersectWithExtSel);

				resultBrep = editedResultOfIntersectWithExtSel;

				IwTArray<IwFace> allFacesAfterClipping = resultBrep.GetFaces();
				IwTArray<IwFace> addedFacesToDelete = new IwTArray<IwFace>();

				foreach(IwFace currFace in allFacesAfterClipping)
				{
					IwTagAttribute faceTag = currFace.FindAttribute(106) as IwTagAttribute;
					if(faceTag != null && faceTag.FirstTagType == 13)
					{
						addedFacesToDelete.Add(currFace);
					}
				}

				resultBrep.EditingEnabled = true;

				resultBrep.DeleteFacesAdvanced(addedFacesToDelete, false);
				resultBrep.MakeManifold(null, false);
			}

			return resultBrep;
		}

		/// <summary>
		/// Returns false, with null surface and face and an empty box, when the list has no tags,
		/// the recorded object is not a VPGARealBrepObject, or no face matches the tag. On success
		/// it yields a trimmed copy of the face surface in local space, optionally offset, and its
		/// slightly enlarged bounding box.
		/// </summary>
		public bool GetSelectionGeometryInLocalSpace(
			ExternalSelectionsList extSel,
			IwAxis2Placement toLocalTransform,
			double outwardOffset,
			out IwSurface surface,
			out IwExtent3d localBoxOfSelection,
			out IwFace originalFace)
		{
			originalFace = null;
			surface = null;
			localBoxOfSelection = new IwExtent3d();

			// Only the first selection group and its first tag are read; callers check that the
			// group list is not empty first.
			IwSelectionGroup selGroups = extSel.SelectionGroups.FirstElement;
			if(selGroups.SelectionTags.Size == 0)
			{
					return false;
			}

			// The as cast gives null for an object that is not a VPGARealBrepObject, which ends in
			// a false return.
			AbsGeometricObject recordedSelGeometricObj = GlobalCore.OpenContext.GetChildByGuid(selGroups.TopLevelObjectUniqueGUID) as VPGARealBrepObject;

			if(recordedSelGeometricObj != null)
			{
				IwSelectionTag selTag = selGroups.SelectionTags.FirstElement;

				IwFace matchFaceForTag = ((VPGARealBrepObject) recordedSelGeometricObj).Brep.FindFaceMatchingSelectionTag(selTag);

				if(matchFaceForTag != null)
				{
					originalFace = matchFaceForTag;

					IwSurface surfCopy;
					// The face surface is copied before trimming and transforming, and the copy is
					// trimmed to the face's UV domain.
					matchFaceForTag.Surface.Copy(out surfCopy);

					surfCopy.TrimWithDomain(matchFaceForTag.UVDomain);

					surfCopy.Transform(toLocalTransform);

					// The UV directions are swapped when the face's shell region is not a void
					// region.
					if(!matchFaceForTag.UpwardFaceuse.Shell.Region.IsVoidRegion)
					{
						surfCopy.SwapUV();
					}
					if(outwardOffset != 0.0)
					{
						IwTArray<IwSurface> offsetSurfArr = new IwTArray<IwSurface>();

						// The offset uses half of the source brep's tolerance; if no offset
						// surface is produced, the unoffset copy is kept.
						surfCopy.CreateOffsetSurface(outwardOffset, (((VPGARealBrepObject) recordedSelGeometricObj).Brep.Tolerance / 2.0), offsetSurfArr);

						if(offsetSurfArr.Size > 0)
						{
							surfCopy = offsetSurfArr.FirstElement;
						}
					}

					var boxOfSelection = surfCopy.CalculateBoundingBox();
					// The box grows by a relative 0.001, which also moves the top and bottom
					// heights taken from it in GetExtrudeBrep.
					boxOfSelection.ExpandRelative(0.001);

					localBoxOfSelection = boxOfSelection;
					surface = surfCopy;

					return true;
				}
			}

			return false;
		}
		
		public IwBrep GetBrepAfterFillets(out bool mirrorAppliedInExtrude)
		{
			// The total distance from GetExtrudeBrep is discarded here; ID mappers are filled in
			// before the sweep fillets are applied.
			IwBrep resultBrep = GetExtrudeBrep(out mirrorAppliedInExtrude, out _);
			resultBrep.PopulateIDMappers(true, true, true);
			PostProcessSweepFillets(resultBrep);
			return resultBrep;
		}

		public override IwBrep GetBrepAfterMirrorAndFIlletInLocalSpace()
		{
			bool mirrorAppliedInLocal;
			IwBrep resultBrep = GetBrepAfterFillets(out mirrorAppliedInLocal);
			resultBrep.PopulateIDMappers(true, true, true);
			return resultBrep;
		}

		public override IwBrep GetDynamicBrepInLocalSpace()
		{
			bool mirrorAppliedInLocal;
			// The dynamic brep is the raw extrusion from GetExtrudeBrep, with no fillets and no ID
			// mapper population.
			IwBrep dynamicBrep = GetExtrudeBrep(out mirrorAppliedInLocal, out _);
			return dynamicBrep;
		}

		public override IwBrep GetBrepAfterOperationsInWorldSpace(out VPGABrepObject prevBrepObj)
		{
			// While the command tag cache is valid and a resulting part brep exists, a copy of
			// that brep is returned instead of rebuilding.
			if( IsValid(ValidationTypes.CommandTagCache) )
			{
				prevBrepObj = null;

				VPGARealBrepObject valid = base.ResultingPartBrep;
				if(valid != null)
				{
					IwBrep result = AssemblyTransforms.CopyBrep(valid, null);
					return result;
				}
			}
			
			prevBrepObj = null;
			
			// Without a single sketch input nothing is built, and prevBrepObj stays null.
			VPGASketchObject sketchObj = base.GetSingleInputObjectOfType(typeof(VPGASketchObject)) as VPGASketchObject;
			if(sketchObj == null)
			{
				return null;
			}

			IwBrep dynamicBrepInLocalExtrude = GetBrepAfterMirrorAndFIlletInLocalSpace();

			// The post-creation boolean combines the local extrusion with PostCreationOperation in
			// the sketch's frame and reports the previous brep object. Unique IDs are generated
			// only when a result is produced.
			IwBrep postCreationOpBrep = DoPostCreationBooleanInFrame(dynamicBrepInLocalExtrude, PostCreationOperation, sketchObj, out prevBrepObj);
			if(postCreationOpBrep != null)
			{
				postCreationOpBrep.IDMappersGenerateUniqueIDs();
			}

			return postCreationOpBrep;
		}
	}
}

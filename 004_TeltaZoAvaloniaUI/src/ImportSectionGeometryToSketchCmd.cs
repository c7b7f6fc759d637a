/*
 * Cuts the sketch's source mesh with a bounded plane and loads the cut into the sketch as section
 * edges. The plane placement and its 2D domain are kept as six persisted vectors that the two
 * properties assemble and split. ComputeIntersections intersects the mesh with that plane, and
 * Finish puts the segments into a fixed order and writes them to the sketch's section polyline as
 * point pairs. Finish then selects the new edges, or drops the old section when the cut is empty
 * and removal is on. ExecuteInternal only invalidates and reruns the container command.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.CommandModes;
using Teltazo.VPGATopLevelObjects.Diagnostics;

namespace Teltazo.AvaloniaUI
{
	[Serializable]
	[PersistedContract("psiw.avaloniaui.importsectiongeometrytosketchcmd", 2)]
	public class ImportSectionGeometryToSketchCmd : EditableConstructionPlaneCmd
	{
		/// <summary>
		/// The getter builds a new placement from the four stored vectors each time, and the setter
		/// splits one back into them.
		/// </summary>
		public IwAxis2Placement	SectionPlanePlacement
		{ 
			get
			{ 
				return new IwAxis2Placement(sectionOrigin, sectionXAxis, sectionYAxis, sectionScale); 
			} 
			set
			{ 
				sectionOrigin=value.Origin;
				sectionXAxis = value.XAxis;
				sectionYAxis = value.YAxis;
				sectionScale = value.Scale;
			} 
		}
		/// <summary>
		/// The domain is 2D but stored in 3D vectors with z set to 0; by default it spans (-1,-1)
		/// to (1,1).
		/// </summary>
		public IwExtent2d	SectionPlaneDomain
		{ 
			get
			{ 
				return new IwExtent2d(new IwVector2d(sectionDomainMin.x,sectionDomainMin.y), new IwVector2d(sectionDomainMax.x,sectionDomainMax.y)); 
			} 
			set
			{ 
				sectionDomainMin=new IwVector3d(value.Min.x, value.Min.y, 0); 
				sectionDomainMax=new IwVector3d(value.Max.x, value.Max.y, 0); 
			} 
		}

		/// <summary>
		/// Throws if the command has no mesh input; the caller's array is cleared before the
		/// results are written into it.
		/// </summary>
		public void	ComputeIntersections(IwTArray<FaceIntersectionSegment> intersections)
		{
			VPGAMeshObject	mesh=GetSingleInput<VPGAMeshObject>()??throw new	InvalidOperationException("The sketch section has no source mesh.");

			using	(IwBSPlane plane=new(SectionPlanePlacement.Origin, SectionPlanePlacement.XAxis,	SectionPlanePlacement.YAxis, new IwVector2d(1.0, 1.0), SectionPlaneDomain))
			{
				// The plane's constructor leaves its spline twin to the caller, as the kernel's own
				// callers do; the box is read from it.
				plane.MakeNurb();
				IwExtent3d	bounds	=plane.CalculateBoundingBox();
				// The plane's box is enlarged by a relative 0.01 and used to bound the mesh
				// search.
				bounds.ExpandRelative(0.01);
				intersections.ReSet();
				// The solver tolerance is one hundredth of the mesh tolerance, so a mesh tolerance
				// of 0.01 gives 0.0001.
				IwMeshSolverBVH.MeshPlaneIntersect(mesh.Mesh, SectionPlanePlacement, SectionPlaneDomain, bounds, mesh.Mesh.Tolerance/100,intersections);
			}
		}
		public void	Finish(bool cancel)
		{
			using (DiagnosticSessionRecorder.Mutation diag=DiagnosticTopLevelJournal.Begin(this, cancel ? "Delete" : "CommitAndDispose"))
			{
				if (!cancel)
				{
					// Throws before anything is changed if the parent is not a sketch.
					VPGASketchObject	parentSketch=Parent as VPGASketchObject??throw new InvalidOperationException("Section target is not a sketch.");
					using	(IwTArray<FaceIntersectionSegment> intersections=new ())
					{
						ComputeIntersections(intersections);
						using	(IwTArray<IwVector3d> edgePoints=new ())
						{
							// Each segment is oriented so that its smaller endpoint under
							// CompareVectors comes first, e.g. (1,0,0)-(0,5,0) becomes
							// (0,5,0)-(1,0,0) because 0 < 1 in x.
							List<(IwVector3d First, IwVector3d Second)>	orderedSegments=intersections
								.Select((segment) => CompareVectors(segment.startPoint, segment.endPoint) <= 0
									? (First: segment.startPoint, Second: segment.endPoint)
									: (First: segment.endPoint, Second: segment.startPoint))
								.ToList();
							// Sorting by first point, then by second point, makes the edge order
							// independent of the order the intersection returns.
							orderedSegments.Sort((a,b) =>
							{
								int last=CompareVectors(a.First, b.First);

								return last == 0 ? CompareVectors(a.Second, b.Second) : last;
							});
							// Points 2k and 2k+1 are the two ends of segment k, so the array
							// always has an even size.
							foreach ((IwVector3d, IwVector3d) segment in orderedSegments)
							{
								edgePoints.Add(segment.Item1);
								edgePoints.Add(segment.Item2);
							}

							// Faces are hidden and the selection is cleared whether or not any
							// segments were found.
							parentSketch.HideFaces=true;
							parentSketch.SketchExec.ClearSelection();
							if (edgePoints.Size>0)
							{
								// The last argument replaces the old section when RemoveOldSection
								// is set or when no section polyline exists yet.
								parentSketch.Sketch.CreateSectionEdges(edgePoints, true, RemoveOldSection || parentSketch.Sketch.SectionPoly==null);
								IwTArray<IwPolyEdge>	sectionEdges=parentSketch.Sketch.SectionPoly.GetPolyEdges();
								if (sectionEdges.Size>0)
								{
									// The first edge creates the selection and the remaining edges
									// are added to it by UniqueId.
									AbstractSketchSelection	selection=AbstractSketchSelection.CreateSelection(parentSketch.SketchExec, sectionEdges[0]);
									for (int i=1; i<sectionEdges.Size; i++)
										selection.Add(sectionEdges[i].UniqueId, null);
									parentSketch.SketchExec.CurrentSelection=selection;
								}
							}
							else if (RemoveOldSection)
							{
								// With no segments, the old section is disposed and cleared only
								// if removal is requested; otherwise it stays in place.
								parentSketch.Sketch.SectionPoly?.Dispose();
								parentSketch.Sketch.SectionPoly=null;
							}
							parentSketch.SketchExec.GeometryModifiedDuringEdit=true;
							parentSketch.Invalidate(ValidationTypes.Geometry);
						}
					}
				}
				Dispose();
				diag?.Complete();
			}
		}
		[Param(Title="Remove Old Section", Default=true)]
		[DialogDefaultable]
		public bool	RemoveOldSection
		{
			get => GetValue<bool>(nameof(RemoveOldSection)); 
			set	=> SetValue(nameof(RemoveOldSection), value);
		}
		/// <summary>
		/// Each field is marked SinceVersion=2, with a default string that matches its initializer.
		/// </summary>
		[PersistedField(1, "[0,0,0]", SinceVersion=2)]
		IwVector3d	sectionOrigin;
		[PersistedField(2, "[1,0,0]", SinceVersion=2)]
		IwVector3d	sectionXAxis = IwVector3d.UnitX;
		[PersistedField(3, "[0,1,0]", SinceVersion=2)]
		IwVector3d	sectionYAxis = IwVector3d.UnitY;
		[PersistedField(4, "[1,1,1]", SinceVersion=2)]
		IwVector3d	sectionScale = new (1,1,1);
		[PersistedField(5, "[-1,-1,0]", SinceVersion=2)]
		IwVector3d	sectionDomainMin = new (-1,-1,0);
		[PersistedField(6, "[1,1,0]", SinceVersion=2)]
		IwVector3d	sectionDomainMax = new (1,1,0);


		static public string	GetToolTip() => "Import geometry created by sectioning a Mesh";
		static public string	GetCommandName() => "Section";

		static public string	GetURI24Resource() => "avares://PowerSurfacingStudio/Resources/Sketch/New_Section_View_32.png";
		static public string	GetURI32Resource() => "avares://PowerSurfacingStudio/Resources/Sketch/New_Section_View_32.png";
		public override Uri		GetURI() => new (GetURI24Resource());
	
		public	override string	GetTypeName()	=> GetCommandName();

		/// <summary>
		/// No selection lists, and GetObjectTypesToImport returns empty arrays, so the command
		/// takes no picked geometry; the mesh comes from GetSingleInput.
		/// </summary>
		public override IwTArray<string>	GetSelectionListNames()=> new();

		public ImportSectionGeometryToSketchCmd(VPGASketchObject parent) : base(parent)
		{
			ExternalSelection=new ExternalSelectionsList();
		}
		public override void UpdateCommandIfInvalid()
		{	
			PublicExecuteInternal();
		}

		protected override GeomCommandExecutionResult	ExecuteInternal()
		{
			SketchContainerCmd	skcmd=((Parent as VPGASketchObject).Parent) as SketchContainerCmd;			//? must have this sketch on the command stack somewhere

			skcmd.Invalidate(ValidationTypes.Geometry|ValidationTypes.SketchConstraints|ValidationTypes.Geometry|ValidationTypes.AllGraphics);
			skcmd.SketchObject.SketchExec.GeometryModifiedDuringEdit=true;
			skcmd.UpdateCommandIfInvalid();
			return new GeomCommandExecutionResult(GeomOperationTypes.Topology | GeomOperationTypes.Topology | GeomOperationTypes.Geometry | GeomOperationTypes.Topology);
		}
		public override IwTArray<Type>	GetObjectTypesToImport(out IwTArray<IwSubObjectFilterType>	subObjectFilterTypes)
		{
			IwTArray<Type>	selectionTypes=[];

			subObjectFilterTypes=[];
			return selectionTypes;
		}
		/// <summary>
		/// Compares lexicographically by x, then y, then z; for example, (1,2,3) against (1,2,5) is
		/// decided by z and comes out negative.
		/// </summary>
		internal static int	CompareVectors(IwVector3d a, IwVector3d b)
		{
			int result=a.x.CompareTo(b.x);

			if (result == 0)
				result=a.y.CompareTo(b.y);
			if (result == 0)
				return a.z.CompareTo(b.z);
			return result;
		}
	}
}

using System;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Construction;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Fillet;
using Xunit;

namespace Teltazo.Tests.Fillet
{
	/// <summary>
	/// Rounding box edges through the kernel calls the fillet command (018 BrepFilletCmd) makes:
	/// the command fillets a copy of the operand with the groups its dialog fills (radius stored at
	/// law parameters 0 and 100, targets by edge unique id) and takes the result only when the
	/// error info stays clear.
	/// </summary>
	public class BrepFilletTests
	{
		// A 2 x 3 x 4 box at the origin, with the unique ids the program's breps carry.
		static IwBrep Box()
		{
			IwBrep brep = new IwBrep();
			new IwPrimitiveCreation(brep.InfiniteRegion).CreateBox(2.0, 3.0, 4.0, new IwAxis2Placement(new IwVector3d(0, 0, 0)));
			brep.IDMappersGenerateUniqueIDs();
			return brep;
		}

		static IwStatus Round(IwBrep brep, double radius, IwFilletErrorInfo info, params IwEdge[] edges)
		{
			CFilletGroup group = new CFilletGroup();
			group.Active = true;
			group.CrossSectionType = FilletCrossSectionType.CircularArc;
			group.SolverType = FilletShapeType.ConstantRadius;
			group.Radii.Add(radius);
			group.Parameters.Add(0.0);
			group.Radii.Add(radius);
			group.Parameters.Add(100);
			foreach (IwEdge edge in edges)
			{
				edge.EvaluatePoint(0.5, out IwVector3d mid);
				group.Targets.Add(new CFilletTarget
				{
					m_objectType = FilletObjectType.Edge,
					m_edgeOrFaceID = edge.UniqueId,
					m_selectionPoint = mid,
					m_eEdgeOrientationInString = IwOrientationType.SameOrientation,
					m_startLaw = 0,
					m_endLaw = 1,
				});
			}
			IwTArray<CFilletGroup> groups = new IwTArray<CFilletGroup> { group };
			brep.EditingEnabled = true;
			brep.IDMappersGenerateUsingExistingUniqueIDs();
			IwStatus status = IwFilletInterface.RoundBrepEdges(brep, false, false, groups, 0, groups.Size, 1, false, false, info);
			brep.IDMappersGenerateUniqueIDs();
			return status;
		}

		// The tessellated volume, as KernelJobTests measures it, with facets at most 0.1 long: each
		// facet across a rounded edge cuts a sliver off the round, together well under 0.001 per
		// unit of edge length at r = 0.5 (a chamfer would take 0.07 more per unit).
		static double Volume(IwBrep brep)
		{
			brep.ComputeProperties(new IwVector3d(0, 0, 0), 0.0, 0.1, out double _, out double volume, out IwVector3d _, new IwTArray<IwVector3d>());
			return volume;
		}

		// One closed solid: manifold, and each side of its faces is a single shell.
		static void AssertOneClosedSolid(IwBrep brep)
		{
			Assert.True(brep.IsManifoldSolid());
			int faceShells = 0;
			foreach (IwRegion region in brep.GetRegions())
			{
				IwTArray<IwShell> shells = new IwTArray<IwShell>();
				region.GetShells(shells);
				foreach (IwShell shell in shells)
				{
					if (shell.GetFirstFaceuse() == null)
						continue;
					IwTArray<IwFaceuse> faceuses = new IwTArray<IwFaceuse>();
					shell.GetFaceuses(faceuses);
					Assert.Equal(brep.GetFaces().Size, faceuses.Size);
					faceShells++;
				}
			}
			Assert.Equal(2, faceShells);
		}

		static IwEdge EdgeBetween(IwBrep brep, IwVector3d a, IwVector3d b)
		{
			foreach (IwEdge edge in brep.GetEdges())
			{
				IwVector3d p = edge.Vertex.Point, q = edge.GetOtherVertex(edge.Vertex).Point;
				if (p.DistanceBetween(a) + q.DistanceBetween(b) < 1e-6 || p.DistanceBetween(b) + q.DistanceBetween(a) < 1e-6)
					return edge;
			}
			throw new InvalidOperationException("no such edge");
		}

		[Fact]
		public void EachEdge_GivesSevenFacesFifteenEdges_AndTheBoxVolumeLessTheRoundedCorner()
		{
			int edges = Box().GetEdges().Size;
			Assert.Equal(12, edges);
			for (int i = 0; i < edges; i++)
			{
				IwBrep brep = new IwBrep(Box());
				IwEdge edge = brep.GetEdges()[i];
				double length = edge.Vertex.Point.DistanceBetween(edge.GetOtherVertex(edge.Vertex).Point);
				IwFilletErrorInfo info = new IwFilletErrorInfo();

				IwStatus status = Round(brep, 0.5, info, edge);

				Assert.Equal(IwStatus.Success, status);
				Assert.Equal(0, info.m_lErrorCode);
				Assert.Equal(7, brep.GetFaces().Size);
				Assert.Equal(15, brep.GetEdges().Size);
				AssertOneClosedSolid(brep);
				Assert.Equal(24.0 - (1.0 - Math.PI / 4.0) * 0.5 * 0.5 * length, Volume(brep), 0.004);
			}
		}

		[Fact]
		public void AllFourEdgesOfTheTopFace_GiveOneClosedSolid()
		{
			IwBrep brep = new IwBrep(Box());
			IwFilletErrorInfo info = new IwFilletErrorInfo();
			IwVector3d a = new IwVector3d(0, 0, 4), b = new IwVector3d(2, 0, 4), c = new IwVector3d(2, 3, 4), d = new IwVector3d(0, 3, 4);
			double r = 0.8;

			IwStatus status = Round(brep, r, info, EdgeBetween(brep, a, b), EdgeBetween(brep, b, c), EdgeBetween(brep, c, d), EdgeBetween(brep, d, a));

			Assert.Equal(IwStatus.Success, status);
			Assert.Equal(0, info.m_lErrorCode);
			// Six trimmed box faces and four fillets meeting in mitres at the top corners.
			Assert.Equal(10, brep.GetFaces().Size);
			Assert.Equal(20, brep.GetEdges().Size);
			AssertOneClosedSolid(brep);
			// Each round takes its cross section times its length, less what the mitres leave at its
			// two ends: the section's first moment about the side face, r^3 (5/6 - pi/4), each. The
			// facets' slivers take under 0.015 off it (extruding the sections to the corners, 0.2).
			double removed = 10.0 * (1.0 - Math.PI / 4.0) * r * r - 8.0 * r * r * r * (5.0 / 6.0 - Math.PI / 4.0);
			Assert.Equal(24.0 - removed, Volume(brep), 0.015);
		}

		[Fact]
		public void ThreeEdgesAtACorner_GiveOneClosedSolid()
		{
			IwBrep brep = new IwBrep(Box());
			IwFilletErrorInfo info = new IwFilletErrorInfo();
			IwVector3d o = new IwVector3d(0, 0, 0);

			IwStatus status = Round(brep, 0.5, info, EdgeBetween(brep, o, new IwVector3d(2, 0, 0)),
				EdgeBetween(brep, o, new IwVector3d(0, 3, 0)), EdgeBetween(brep, o, new IwVector3d(0, 0, 4)));

			Assert.Equal(0, info.m_lErrorCode);
			Assert.Equal(IwStatus.Success, status);
			// Six trimmed box faces, three fillets and the corner patch between them.
			Assert.Equal(10, brep.GetFaces().Size);
			Assert.Equal(21, brep.GetEdges().Size);
			AssertOneClosedSolid(brep);
			// Each round takes its cross section along the edge beyond the corner's cube of side r,
			// and that cube loses what lies outside the ball's eighth; the facets' slivers take
			// under 0.01 off it.
			double removed = (1.5 + 2.5 + 3.5) * (1.0 - Math.PI / 4.0) * 0.25 + 0.125 * (1.0 - Math.PI / 6.0);
			Assert.Equal(24.0 - removed, Volume(brep), 0.01);
		}

		[Fact]
		public void RadiusLargerThanTheAdjoiningFaces_ReturnsTheError_AndLeavesTheBox()
		{
			IwBrep brep = Box();
			IwFilletErrorInfo info = new IwFilletErrorInfo();

			IwStatus status = Round(brep, 2.5, info, EdgeBetween(brep, new IwVector3d(0, 0, 0), new IwVector3d(0, 3, 0)));

			Assert.Equal(IwStatus.Error, status);
			Assert.NotEqual(0, info.m_lErrorCode);
			Assert.Equal(6, brep.GetFaces().Size);
			Assert.Equal(12, brep.GetEdges().Size);
			AssertOneClosedSolid(brep);
			Assert.Equal(24.0, Volume(brep), 6);
		}
	}
}

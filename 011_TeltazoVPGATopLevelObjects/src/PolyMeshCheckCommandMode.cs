/*
 * Runs an interactive check of the active subdivision object's control mesh and drives it from a
 * property grid. The boolean properties toggle which problem kinds are checked and pass the
 * combined flags to the problem finder. The execute property runs the finder and caches its result
 * arrays. MeshCheck turns those caches into face and edge selections, records them in badFaces and
 * badEdges, and builds segment endpoints that Render draws in red. HideBadFaces and ShowAllFaces
 * switch face visibility based on badFaces, and EndMode restores visibility and resets the flags
 * and counts.
 */
using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Applications;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SubCommands;
using System.ComponentModel;

namespace Teltazo.VPGATopLevelObjects;

public class PolyMeshCheckCommandMode : AbstractSubObjectCommandMode
{
	Viewport view;
	/// <summary>
	/// Problem finder over the control mesh; its counts and result arrays feed numErrors and the
	/// caches below, and it stays null when SubDExec was absent at construction.
	/// </summary>
	IwTriangularMeshProblemFinder meshFixer;
	/// <summary>
	/// Flag set changed by the boolean properties and handed to the finder; it is independent of
	/// m_topToCheck and reset to None in EndMode.
	/// </summary>
	TopologyToCheck checkElements;

	bool m_checkLaminaEdges;
	bool m_zeroLengthEdges;
	bool m_degenerateFaces;
	bool m_selfIntersectingFaces;
	bool m_overLappingFaces;
	public bool m_execute;
	public bool m_hideMeshFaces;

	/// <summary>
	/// Error count: set to the finder's total when the checker runs, then adjusted by each toggle's
	/// own count.
	/// </summary>
	int m_numErrors;
	/// <summary>
	/// Display flags read by MeshCheck and Render, chosen through topToCheck.
	/// </summary>
	private TopologyToCheck m_topToCheck;

	public PolyMeshCheckCommandMode()
	{
		// The finder is built only when SubDExec exists; the second block replaces the first, so
		// the finder ends up created with m_topToCheck, which was just set to None.
		if (SubDExec != null)
		{
			meshFixer = new IwTriangularMeshProblemFinder(SubDExec.ControlMesh, checkElements);
			m_topToCheck = TopologyToCheck.None;
		}
		if (SubDExec != null)
		{
			meshFixer = new IwTriangularMeshProblemFinder(SubDExec.ControlMesh, m_topToCheck);
		}
	}

	[Category("mesh checker"), Description("laminas"), DisplayName("lamina edges")]
	public bool checkLaminaEdges
	{
		get
		{
			return m_checkLaminaEdges;
		}
		set
		{
			m_checkLaminaEdges = value;
			// The bit is flipped rather than set from value, so checkElements matches the bool
			// only when each assignment actually changes it.
			checkElements ^= TopologyToCheck.LaminaEdges;
			UpDateTopologyToCheck(checkElements);
			// Highlighting is refreshed when the check is switched off or once the checker has
			// run; switching it on before execute changes nothing visible.
			if (!m_checkLaminaEdges || m_execute)
			{
				MeshCheck();
			}
			// After a run, this kind's count is subtracted or added so numErrors follows the
			// enabled kinds; for example, 12 errors with 3 laminas become 9 when lamina checking
			// is switched off.
			if (!m_checkLaminaEdges && m_execute == true)
			{
				m_numErrors -= meshFixer.numLamins;
			}
			if (m_checkLaminaEdges && m_execute == true)
			{
				m_numErrors += meshFixer.numLamins;
			}
		}
	}

	[Category("mesh checker"), Description("zero length edges"), DisplayName("zero len Edges")]
	public bool zeroLengthEdges
	{
		get
		{
			return m_zeroLengthEdges;
		}
		set
		{
			m_zeroLengthEdges = value;
			// Same toggle pattern as lamina edges, counted through numDegenEdges.
			checkElements ^= TopologyToCheck.ZeroLengthEdges;
			UpDateTopologyToCheck(checkElements);
			if (!m_zeroLengthEdges || m_execute)
			{
				MeshCheck();
			}
			if (!m_zeroLengthEdges && m_execute == true)
			{
				m_numErrors -= meshFixer.numDegenEdges;
			}
			if (m_zeroLengthEdges && m_execute == true)
			{
				m_numErrors += meshFixer.numDegenEdges;
			}
		}
	}

	[Category("mesh checker"), Description("degen faces"), DisplayName("Degen faces")]
	public bool degenerateFaces
	{
		get
		{
			return m_degenerateFaces;
		}
		set
		{
			// Same toggle pattern; here the bit is flipped before the field is stored, and the
			// count comes from numDegenFaces.
			checkElements ^= TopologyToCheck.DegenerateFaces;
			UpDateTopologyToCheck(checkElements);
			m_degenerateFaces = value;
			if (!m_degenerateFaces || m_execute)
			{
				MeshCheck();
			}
			if (!m_degenerateFaces && m_execute == true)
			{
				m_numErrors -= meshFixer.numDegenFaces;
			}
			if (m_degenerateFaces && m_execute == true)
			{
				m_numErrors += meshFixer.numDegenFaces;
			}
		}
	}

	[Category("mesh checker"), Description("selfintersecting faces"), DisplayName("Selfintersecting Faces")]
	public bool selfIntersectingFaces
	{
		get
		{
			return m_selfIntersectingFaces;
		}
		set
		{
			checkElements ^= TopologyToCheck.SelfintersectingFaces;
			UpDateTopologyToCheck(checkElements);
			m_selfIntersectingFaces = value;
			if (!m_selfIntersectingFaces || m_execute)
			{
				MeshCheck();
			}
			if (!m_selfIntersectingFaces && m_execute == true)
			{
				m_numErrors -= meshFixer.numSelfIntersectingFaces;
			}
			if (m_selfIntersectingFaces && m_execute == true)
			{
				m_numErrors += meshFixer.numSelfIntersectingFaces;
			}
		}
	}

	[Category("mesh checker"), Description("coincident faces"), DisplayName("coincident faces")]
	public bool overlappingFaces
	{
		get
		{
			return m_overLappingFaces;
		}
		set
		{
			checkElements ^= TopologyToCheck.OverlappingFaces;
			UpDateTopologyToCheck(checkElements);
			m_overLappingFaces = value;
			if (!m_overLappingFaces || m_execute)
			{
				MeshCheck();
			}
			if (!m_overLappingFaces && m_execute == true)
			{
				// Overlaps are counted per edge, so one error here stands for one edge whose faces
				// coincide.
				m_numErrors -= meshFixer.numEdgesWithOverlappingFaces;
			}
			if (m_overLappingFaces && m_execute == true)
			{
				m_numErrors += meshFixer.numEdgesWithOverlappingFaces;
			}
		}
	}

	[Category("mesh checker"), Description("execute"), DisplayName("execute Checker")]
	public bool execute
	{
		get
		{
			return m_execute;
		}
		set
		{
			m_execute = value;
			// Switching on reruns the finder and refreshes the caches; switching off only clears
			// the object selection and keeps the cached arrays.
			if (m_execute)
			{
				RunTriangularMeshChecker();
			}
			if (!m_execute)
			{
				Global.OpenContext.ObjectExec.ClearSelection();
			}
		}
	}

	[Category("mesh checker"), Description("hide faces"), DisplayName("hide faces")]
	public bool HideMeshFaces
	{
		get
		{
			return m_hideMeshFaces;
		}
		set
		{
			m_hideMeshFaces = value;
			if (m_hideMeshFaces)
			{
				HideBadFaces();
			}
			else
			{
				ShowAllFaces();
			}
		}
	}

	[Category("mesh checker"), Description("num of errors"), DisplayName("numErrors")]
	public int numErrors
	{
		get
		{
			return m_numErrors;
		}
		// The empty setter discards edits from the grid; the count changes only through the
		// checker and the toggles.
		set
		{ }
	}

	/// <summary>
	/// Result caches filled by RunTriangularMeshChecker and read by MeshCheck; badFaces, badEdges
	/// and line are rebuilt on every MeshCheck call.
	/// </summary>
	IwTArray<IwLineSegClass> lineSegs = new();
	IwTArray<IwPolyFace> intersectingFaces = new();
	IwTArray<IwPolyFace> degenTris = new();
	IwTArray<IwPolyEdge> degenEdges = new();
	IwTArray<IwPolyFace> coincidentFaces = new();
	IwTArray<IwPolyEdge> edgesWithOverLappingFaces = new();
	IwTArray<IwPolyEdge> laminas = new();
	IwTArray<IwVector3d> line = new();
	IwTArray<IwPolyFace> badFaces = new();
	IwTArray<IwPolyEdge> badEdges = new();

	[Category("Display Option"), Description("display topology"), DisplayName("Display")]
	public TopologyToCheck topToCheck
	{
		get
		{
			return m_topToCheck;
		}
		set
		{
			m_topToCheck = value;
			// Changing the display set immediately rebuilds the selections and the segment list.
			MeshCheck();
		}
	}

	public override void Render(Viewport viewport)
	{
		// The first viewport passed in is kept and used for all later drawing.
		if (view == null)
		{
			view = viewport;
		}

		// line holds endpoint pairs, so entries i and i+1 form one segment; six points give three
		// segments. They are drawn only when the display set is exactly SelfintersectingFaces.
		if (line.Size > 1 && m_topToCheck == TopologyToCheck.SelfintersectingFaces)
		{
			for (int i = 0; i < line.Size; i += 2)
			{
				IwTArray<IwVector3d> tmp = new();

				tmp.Add(line[i]);
				tmp.Add(line[i + 1]);

				view.DrawScreenSpacePolyline(tmp, 0.5, ConvertColors.IwColorFromWMColor(Avalonia.Media.Colors.Red), true);
			}
		}
	}

	public void RunTriangularMeshChecker()
	{
		// The finder must execute before its getters are read; numErrors is reset to its total
		// here, which discards earlier per-toggle adjustments.
		meshFixer.ExecuteMeshChecker();
		intersectingFaces = meshFixer.GetSelfintersectingFaces();
		lineSegs = meshFixer.GetLineSegs();
		edgesWithOverLappingFaces = meshFixer.GetEdgesWithOverlappingFaces();
		degenTris = meshFixer.GetDegenerateFaces();
		degenEdges = meshFixer.GetDegenerateEdges();
		laminas = meshFixer.GetLaminaEdges();
		m_numErrors = meshFixer.numBadTopology;
	}

	public void MeshCheck()
	{
		// Fresh selections are built on each call and assigned to SubDExec.CurrentSelection, so
		// when several flags are set the last matching block decides which selection stays shown.
		PolyEdgeSelection currentSelectionEdge = new(SubDExec);
		PolyFaceSelection currentSelectionFace = new(SubDExec);
		badFaces.ReSet();
		badEdges.ReSet();
		line.Clear();
		currentSelectionFace.Clear();
		currentSelectionEdge.Clear();

		Global.OpenContext.ObjectExec.ClearSelection();

		if (m_topToCheck == TopologyToCheck.None && SubDExec.CurrentSelection != null)
		{
			SubDExec.CurrentSelection.Clear();
		}

		// Bitwise tests let several kinds contribute to badFaces and badEdges at once.
		if ((m_topToCheck & TopologyToCheck.SelfintersectingFaces) != 0)
		{
			foreach (IwPolyFace face in intersectingFaces)
			{
				currentSelectionFace.Add(face);
				badFaces.Add(face);
			}

			SubDExec.CurrentSelection = currentSelectionFace;

			for (int i = 0; i < lineSegs.Size; i++)
			{
				IwLineSegClass segment = lineSegs[i];

				int intervalLength = segment.Size;
				for (int j = 0; j < intervalLength; j++)
				{
					IwLineSegInterval interval = segment[j];
					IwPolyPointClassType pType = interval.MiddlePointClass.PointClass;
					// Only intervals whose midpoint lies on a face become drawn segments.
					if (pType == IwPolyPointClassType.OnFace || pType == IwPolyPointClassType.OnFace)
					{
						IwExtent1d ext = interval.Interval;

						double min = ext.Min;
						double max = ext.Max;

						IwVector3d start = segment.m_cLineStart;
						IwVector3d vec = segment.m_cLineVec;

						// Endpoints are the line start plus the direction scaled by the interval
						// bounds; start (0,0,0), vec (1,0,0) and interval [0.2,0.5] give (0.2,0,0)
						// and (0.5,0,0).
						IwVector3d p1 = start + (vec * min);
						IwVector3d p2 = start + (vec * max);

						// line is cleared at the start of each check, so only the current
						// segments are drawn.
						line.Add(p1);
						line.Add(p2);

					}
				}
			}
		}

		if ((m_topToCheck & TopologyToCheck.DegenerateFaces) != 0)
		{
			foreach (IwPolyFace face in degenTris)
			{
				currentSelectionFace.Add(face);
				badFaces.Add(face);
			}
			SubDExec.CurrentSelection = currentSelectionFace;

		}

		if ((m_topToCheck & TopologyToCheck.ZeroLengthEdges) != 0)
		{
			foreach (IwPolyEdge edge in degenEdges)
			{
				currentSelectionEdge.Add(edge);
				badEdges.Add(edge);
			}

			SubDExec.CurrentSelection = currentSelectionEdge;
		}

		if ((m_topToCheck & TopologyToCheck.OverlappingFaces) != 0)
		{
			foreach (IwPolyEdge edge in edgesWithOverLappingFaces)
			{
				// Both the edge's face and its radial partner's face are marked, so a face shared
				// by several such edges is added more than once.
				IwPolyFace tmp = edge.PolyFace;
				IwPolyFace tmp1 = edge.Radial.PolyFace;

				currentSelectionFace.Add(tmp);
				currentSelectionFace.Add(tmp1);

				badFaces.Add(tmp);
				badFaces.Add(tmp1);
				badEdges.Add(edge);
				currentSelectionEdge.Add(edge);
			}
			SubDExec.CurrentSelection = currentSelectionFace;
		}

		// Lamina edges are shown only when they are the sole display flag, unlike the bitwise
		// tests above.
		if (m_topToCheck == TopologyToCheck.LaminaEdges)
		{
			foreach (IwPolyEdge edge in laminas)
			{
				currentSelectionEdge.Add(edge);
				badEdges.Add(edge);
			}

			SubDExec.CurrentSelection = currentSelectionEdge;
		}

		// Notifying the mesh change and repainting makes the new selections and segment list
		// appear.
		SubDExec.OnMeshModified(GeomOperationTypes.All);
		SubDObject.Invalidate(ValidationTypes.Geometry | ValidationTypes.AllGraphics | ValidationTypes.Geometry);
		Global.RepaintAllViews();
	}

	public void UpDateTopologyToCheck(TopologyToCheck tmp)
	{
		meshFixer.UpdateTopologyToCheck(tmp);
	}

	public void HideBadFaces()
	{
		// With no recorded bad faces, visibility is left unchanged and only a repaint happens;
		// otherwise every face outside badFaces is hidden.
		if (badFaces.Size > 0)
		{
			IwTArray<IwPolyFace> tmp = new();
			SubDExec.ControlMesh.GetPolyFaces(tmp);

			foreach (IwPolyFace face in tmp)
			{
				if (!badFaces.DoesContainElement(face))
				{
					face.IsVisible = false;
				}
			}
		}

		SubDObject.Invalidate(ValidationTypes.Geometry | ValidationTypes.AllGraphics | ValidationTypes.Geometry);
		Global.RepaintAllViews();
	}

	public void ShowAllFaces()
	{
		IwTArray<IwPolyFace> tmp = new();
		SubDExec.ControlMesh.GetPolyFaces(tmp);

		foreach (IwPolyFace face in tmp)
		{
			face.IsVisible = true;
		}

		SubDObject.Invalidate(ValidationTypes.Geometry | ValidationTypes.AllGraphics | ValidationTypes.Geometry);
		Global.RepaintAllViews();
	}

	public override void BeginMode(CommandWithParameters workingCommand)
	{
		// Handing this object to the property grid turns its attributed properties into the mode's
		// controls.
		GlobalCore.UICallback.SetPropertyGridObject(this);
		Global.RepaintAllViews();
	}

	public override void Accept()
	{
		CmdModeManager.PopCommandMode(false);
		Global.RepaintAllViews();
	}

	public override void EndMode(bool cancelCommand = false)
	{
		// Faces are made visible before the mode is popped; then the flags, count and display set
		// go back to their defaults so a re-entered mode starts fresh.
		ShowAllFaces();
		CmdModeManager.PopCommandMode(cancelCommand);
		intersectingFaces.ReSet();
		line.Clear();
		Global.RepaintAllViews();

		checkElements = TopologyToCheck.None;
		m_checkLaminaEdges = false;
		m_degenerateFaces = false;
		m_execute = false;
		m_overLappingFaces = false;
		m_selfIntersectingFaces = false;
		m_hideMeshFaces = false;
		m_zeroLengthEdges = false;
		Global.OpenContext.ObjectExec.ClearSelection();

		GlobalCore.UICallback.SetPropertyGridObject(null);
		SubDExec.OnMeshModified(GeomOperationTypes.All);
		SubDObject.Invalidate(ValidationTypes.Geometry | ValidationTypes.AllGraphics | ValidationTypes.Geometry);

		m_numErrors = 0;
		m_topToCheck = TopologyToCheck.None;
	}
}

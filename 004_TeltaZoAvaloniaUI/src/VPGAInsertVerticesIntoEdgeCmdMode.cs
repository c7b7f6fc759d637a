/*
 * Inserts vertices into one edge chosen before the mode starts. BeginMode records that edge's
 * GUID, turns snapping off, and builds a temporary sketch that copies the real sketch and keeps
 * only that edge. Each click previews an insert on the temporary copy, then commits it to the real
 * sketch using the permanent GUID. After each commit, the temporary copy is rebuilt from the
 * updated sketch and CurrentCommand becomes a placeholder on the new copy. Render draws each
 * temporary edge's vertices in red after mapping them through the real sketch plane. EndMode
 * commits unless cancelled, then turns snapping back on.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Sketch;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using SolidsSharpVector3f = Teltazo.SolidsSharp.Core.IwVector3f;
using SolidsSharpVector3d = Teltazo.SolidsSharp.Core.IwVector3d;

namespace Teltazo.AvaloniaUI
{
	/// <summary>
	/// Summary description for VPGAInsertVerticesIntoEdgeCmdMode.
	/// </summary>
	public class VPGAInsertVerticesIntoEdgeCmdMode : AbstractSketchGeometryMultiPointCollectionCmdMode<InsertSketchVertexIntoEdgeCmd>
	{
		InsertSketchVertexIntoEdgeCmd insertSketchVertexIntoEdgeCommand { get => CurrentCommand; }

		/// <summary>
		/// GUID of the target edge inside the temporary sketch; it is re-read each time
		/// CreateNewTemporarySketch rebuilds that sketch.
		/// </summary>
		Guid tempEdgeID = Guid.Empty;
		/// <summary>
		/// GUID of the target edge in the real sketch, set in BeginMode and used for every
		/// committed insert.
		/// </summary>
		Guid permanentEdgeID = Guid.Empty;

		public VPGAInsertVerticesIntoEdgeCmdMode()
			: base()
		{
		}

		public override String ToString()
		{
			return String.Format("Insert a new Sketch Vertices into a Sketch Edge\n       Click to finalize point insertion position\n       Double Click to finish\n       Right Click to cancel");
		}

		public override void Render(Viewport viewport)
		{
			if (TempSketchExec != null && TempSketchExec.Sketch != null)
			{ 
				// Curves are updated first so the edges and vertices read below are current.
				TempSketchExec.Sketch.UpdateCurves();
				foreach (var iwSketchEdge in TempSketchExec.Sketch.GetEdges())
				{
					IwTArray<IwVector3d> vertList = new IwTArray<IwVector3d>();
					foreach (var iwSketchVertex in iwSketchEdge.Vertices)
					{
						vertList.Add(iwSketchVertex.Point);
					}

					IwAxis2Placement sketchPlacement = SketchExec.Sketch.SketchPlane;
					for (int i = 0; i < vertList.Size; i++)
					{
						// Each vertex is transformed by the real sketch's plane placement before
						// drawing.
						vertList[i] = sketchPlacement.TransformPoint(vertList[i]);
					}
					Viewport.AddTemporaryGeometry(vertList, 2.0, System.Drawing.Color.Red, false);
				}
			}

			base.Render(viewport);
		}

		public override void SendTemporaryCommand()
		{
			// One point is enough, since each insert places a single vertex.
			if (m_selectedPoints.Size < 1)
			{
				return;
			}

			MakeTemporaryCommandActive();

			IwTArray<IwSketchVertexCreationInfo> infoPoints = CreateInfoPointsFromSelectedPoints(true);
			// Only the first selected point is used as the vertex to insert.
			insertSketchVertexIntoEdgeCommand.VertexInfo = infoPoints[0];

			base.SendTemporaryCommand();
		}

		public override void SendPermanentCommand(bool closingCurve)
		{
			if (m_selectedPoints.Size == 0)
			{
				return;
			}

			IwTArray<IwSketchVertexCreationInfo> infoPoints = CreateInfoPointsFromSelectedPoints(false);

			InsertSketchVertexIntoEdgeCmd cmd = new InsertSketchVertexIntoEdgeCmd(SketchExec)
			{
				VertexInfo = infoPoints[0],
				EdgeUniqueId = permanentEdgeID,
			};
			cmd.Send();

			// Rebuilding from the updated real sketch puts the vertex that was just inserted into
			// the preview copy.
			CreateNewTemporarySketch(permanentEdgeID);

			// setup next insert cmd with the same edge, but no vert infos, so no update is done
			CurrentCommand = null;
			IwSketchVertexCreationInfo creationInfo = new IwSketchVertexCreationInfo(IwVector3d.Zero, Guid.Empty, TopologyType.Unknown);
			// The placeholder uses the tempEdgeID refreshed above, because the previous temporary
			// executive was disposed during the rebuild.
			var tempCmd = new InsertSketchVertexIntoEdgeCmd(TempSketchExec)
			{
				EdgeUniqueId = tempEdgeID,
				VertexInfo = creationInfo,
			};
			CurrentCommand = tempCmd;

			SketchExec.Invalidate((ValidationTypes)(int)(ValidationTypes.AllGraphics | ValidationTypes.Geometry | ValidationTypes.Geometry));
			SketchObject.Invalidate((ValidationTypes)(int)(ValidationTypes.AllGraphics | ValidationTypes.Geometry | ValidationTypes.Geometry));
		}

		public override void SendPermanentCommandIfNecessary()
		{
			if (m_selectedPoints.Size == 0)
			{
				return;
			}

			// Every click commits right away instead of waiting for a point count.
			SendPermanentCommand(false);
			MouseIsDown = false;
		}

		public void CreateNewTemporarySketch(Guid edgeID)
		{
			if (SketchExec != null)
			{
				IwSketch sketch = new IwSketch();
				sketch.SketchPlane = SketchExec.Sketch.SketchPlane;
				((IwAObject)TempSketchExec)?.Dispose();

				TempSketchExec = new SketchExecutive(this, sketch);
				TempSketchExec.IsTemporarySketch = true;
				// Copy current sketch into temp sketch
				MemoryStream msSketch = new MemoryStream();
				IwSketch.WriteSketchToMemoryStream(SketchExec.Sketch, msSketch);
				msSketch.Flush();
				// The stream is rewound so the read starts from the beginning of what was just
				// written.
				msSketch.Position = 0;

				IwSketch.ReadIntoSketchFromMemoryStream(TempSketchExec.Sketch, msSketch);

				// find target edge and keep it out of the list of edges to remove
				var edges = TempSketchExec.Sketch.GetEdges();
				int foundIndex = -1;
				// The loop does not stop at a match, so if several edges shared the GUID, the last
				// one would be kept.
				for (int i = 0; i < edges.Size; i++)
				{
					if (edges[i].UniqueGUID == edgeID)
					{
						foundIndex = i;
					}
				}
				if (foundIndex == -1)
				{
					// If the edge is not found, the method asserts and returns, leaving tempEdgeID
					// unchanged.
					IwAssert.Fails();
					return;
				}
				var foundEdge = edges[foundIndex];
				foundEdge.UniqueId = 1;
				// Taking the target out of the list keeps the dispose loop below from removing it.
				edges.RemoveAt(foundIndex);

				// remove other edges from sketch
				foreach (var edge in edges)
				{
					edge.Dispose();
				}
				// tempEdgeID is read only after IDs are regenerated, so it matches the temporary
				// sketch as it is now.
				TempSketchExec.Sketch.IDMappersGenerateUniqueIDs();

				tempEdgeID = foundEdge.UniqueGUID;
			}
		}

		public override void BeginMode(CommandWithParameters workingCommand)
		{
			TurnOffSnapping();
			// The mode works on the single edge that was selected before entering it.
			var edge = SketchExec.GetSingleEdgeFromSelection();
			permanentEdgeID = edge.UniqueGUID;

			// This temporary sketch contains only the edge from the original sketch being worked on..
			CreateNewTemporarySketch(permanentEdgeID);

			if (CurrentCommand == null)
			{
				IwSketchVertexCreationInfo creationInfo = new IwSketchVertexCreationInfo(IwVector3d.Zero, Guid.Empty, TopologyType.Unknown);
				var workingCmd = new InsertSketchVertexIntoEdgeCmd(TempSketchExec)
				{
					EdgeUniqueId = tempEdgeID,
					VertexInfo = creationInfo,
				};
				CurrentCommand = workingCmd;
			}
		}

		public override void EndMode(Boolean cancelCommand = false)
		{
			// Cancelling skips the commit; snapping is restored after base cleanup in either case.
			if (!cancelCommand)
			{
				SendPermanentCommand(false);
			}
			base.EndMode(cancelCommand);
			TurnOnSnapping();
		}
	}
}

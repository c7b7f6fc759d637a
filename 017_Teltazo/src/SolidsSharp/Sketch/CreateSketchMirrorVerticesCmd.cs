using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SubCommands;

namespace Teltazo.SolidsSharp.Sketch
{
   /// <summary>
   /// Command representing a request to mirror selected points about a selected 
   /// line or construction line
   /// </summary>
   [Serializable]
   [PersistedContract("psiw.solidsharp.sketch.createsketchmirrorverticescmd", 1)]
   public class CreateSketchMirrorVerticesCmd : AbstractPointCollectionCreateConstraintCmd
   {
      /// <summary>
      /// Gets the ToolTip of the SketchMirrorVerticesCmd
      /// </summary>
      /// <returns>ToolTip of the SketchMirrorVerticesCmd</returns>
      public static string GetToolTip()
      {
         return "Mirror selected points about a line or construction line";
      }

      /// <summary>
      /// Gets the command name of the SketchMirrorVerticesCmd
      /// </summary>
      /// <returns>command name of the SketchMirrorVerticesCmd</returns>
      public static string GetCommandName()
      {
         return "Mirror Verts";
      }

      /// <summary>
      /// Returns path to the png resource that is to be used for the button on the 
      /// command prompt
      /// </summary>
      /// <returns> path to the png resource</returns>
      public static string GetURI24Resource()
      {
         return "avares://PowerSurfacingStudio/Resources/Sketch/mirror_vertices_32.png";
      }

      /// <summary>
      /// DOEC still using 32px image, and not the correct 24px one
      /// </summary>
      /// <returns></returns>
      public static string GetURI32Resource()
      {
         return "avares://PowerSurfacingStudio/Resources/Sketch/mirror_vertices_32.png";
      }

      /// <summary>
      /// Initializes a new instance of the <see cref="CreateSketchMirrorVerticesCmd" /> class.
      /// </summary>
      public CreateSketchMirrorVerticesCmd()
         : base(null)
      {
      }    

      /// <summary>
      /// Initializes a new instance of the <see cref="CreateSketchMirrorVerticesCmd" /> class.
      /// </summary>
      /// <param name="executive">The executive.</param>
      public CreateSketchMirrorVerticesCmd(SketchExecutive executive)
         : base(executive)
      {
      }

      /// <summary>
      /// Performs the GetTypeName operation.
      /// </summary>
      /// <returns>System.String.</returns>
      public override string GetTypeName()
      {
         return CreateSketchMirrorVerticesCmd.GetCommandName();
      }

      /// <summary>
      /// Performs the GetURI operation.
      /// </summary>
      /// <returns>System.Uri.</returns>
      public override System.Uri GetURI()
      {
         return new System.Uri(CreateSketchMirrorVerticesCmd.GetURI24Resource());
      }

      /// <summary>
      /// Executes this instance.
      /// </summary>
      /// <returns>GeomCommandExecution.</returns>
      protected override GeomCommandExecutionResult ExecuteInternal()
      {
         /*
         select 2 entities (segments or points, 
         creates mirror relationships between points of line 1 etc
         */
         IwSketch sketch = SketchExec.Sketch;
         // The snapshot is taken before any constraint is added.
         this.WriteSketchToUndoStream(sketch);
         IwTArray<Guid> newSelIds = new IwTArray<Guid>();

         // The first edge ID is the mirror line, and its direction runs from start to end.
         IwSketchEdge mirrorLineEdge = sketch.GetEdgeFromGuid(this.EdgeIDs.FirstElement);
         IwVector3d mirrorLinePoint1 = mirrorLineEdge.StartPoint;
         IwVector3d mirrorLineDir = mirrorLineEdge.EndPoint-mirrorLineEdge.StartPoint;

         IwTArray<IwSketchVertex> vertsPointingToEdge = new IwTArray<IwSketchVertex>();

         IwTArray<IwSketchVertex> vertsPointingFromEdge = new IwTArray<IwSketchVertex>();

         // first filter out mirror line verts and move mirrored verts to their own array
         for (int i = 0; i < this.VertIDs.Size; ++i)
         {
            IwSketchVertex workVert = sketch.GetVertexFromGuid(this.VertIDs[i]);

            IwVector3d pointOnLine = IwGeometryUtilities.LineClosestPoint(mirrorLinePoint1, mirrorLineDir, workVert.Point);

            IwVector3d vectorToPointOnLine = workVert.Point - pointOnLine;

            // A squared distance below 1e-24, that is a distance under 1e-12, counts as a vertex
            // on the mirror line. Such vertices are skipped.
            if (vectorToPointOnLine.LengthSquared() < 1e-24)
            {
               // line is mirror line, ignore
               continue;
            }

            double factor;
            IwGeometryUtilities.LineClosestPoint(mirrorLinePoint1, mirrorLineDir, pointOnLine, out factor);

            // This is the cross product of the offset and the line direction. The sign of its Z
            // component tells which side of the line the vertex lies on, assuming the sketch lies
            // in the XY plane.
            IwVector3d pointVec = vectorToPointOnLine * mirrorLineDir;

            if (pointVec.Dot(IwVector3d.UnitZ) > 0.0)
            {
               vertsPointingFromEdge.Add(workVert);
            }
            else
            {
               vertsPointingToEdge.Add(workVert);
            }
         }


         // microscripts assume SelectedGeometry list has alternating vert-to-be-mirrored, mirrored_vert pairs, 
         // so filter out the mirror line verts for them
         if (vertsPointingToEdge.Size != vertsPointingFromEdge.Size)
         {
            return new GeomCommandExecutionResult(GeomOperationTypes.Error);
         }

         for (int i = 0; i < vertsPointingFromEdge.Size; ++i)
         {
            IwSketchVertex vertFrom = vertsPointingFromEdge[i];

            IwVector3d pointOnLine =
               IwGeometryUtilities.LineClosestPoint(mirrorLinePoint1, mirrorLineDir, vertFrom.Point);

            // The vertex is reflected through its foot point on the line, which is p' = 2·foot -
            // p. For example, the line y=0 and p=(1,2) give a foot of (1,0) and p'=(1,-2).
            IwVector3d reflectedPoint = pointOnLine + (pointOnLine - vertFrom.Point);

            // The start value is near double.MaxValue, so the first candidate always wins.
            double minDist = 1.7976931348623158e+307;
            int minIdx = -1;
            for (int j = 0; j < vertsPointingToEdge.Size; ++j)
            {
               double tmpDist = vertsPointingToEdge[j].Point.DistanceBetween(reflectedPoint);

               if (tmpDist < minDist)
               {
                  minDist = tmpDist;
                  minIdx = j;
               }
            }

            if(minIdx > -1)
            {
               IwSketchVertex vertTo = vertsPointingToEdge[minIdx];
               // The vertex that was matched is removed, so no vertex on the other side is paired
               // twice.
               vertsPointingToEdge.RemoveAt(minIdx, 1);

               // The constraint takes the from-vertex, the to-vertex and the mirror-line edge.
               IwSketchConstraint constraint = new IwSketchConstraint(IwConstraintType.MirrorPoints,
                                                                      sketch,
                                                                      vertFrom,
                                                                      vertTo,
                                                                      mirrorLineEdge);

               if (constraint != null)
               {
                  newSelIds.Add(constraint.UniqueGUID);
               }
            }           
         }

         return FinishExecuteInternal(newSelIds, TopologyType.Vertex);
      }
   }
}

/*
 * Adds a single point to the active sketch. On execution it resolves the persisted creation info
 * to a sketch vertex and wraps that vertex in a new point edge. It records the edge's ID in
 * NewEdgeIDs and returns a geometry result whose selection is the vertex.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SubCommands;

namespace Teltazo.SolidsSharp.Sketch
{
    [Serializable]
    [PersistedContract("psiw.solidsharp.sketch.createsketchpointcmd", 1)]
    public class CreateSketchPointCmd : AbstractPointCollectionSketchingCmd
    {
        public static string GetToolTip()
        {
            return "Create a point";
        }

        public static string GetCommandName()
        {
            return "Point";
        }

        public static String GetURI24Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Sketch/point_32.png";
        }

        public static string GetURI32Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Sketch/point_32.png";
        }

        [PersistedField(1)]
        public IwSketchVertexCreationInfo Point;

        public CreateSketchPointCmd(SketchExecutive executive) : base(executive)
        {
        }

        /// <summary>
        /// Only element 0 of infos is read. A null array leaves Point at its default.
        /// </summary>
        public CreateSketchPointCmd(SketchExecutive executive, IwTArray<IwSketchVertexCreationInfo> infos) : base(executive)
        {

            if (infos != null)
            {
                Point = infos[0];
            }
        }

        public override string GetTypeName()
        {
            return GetCommandName();
        }

        public override Uri GetURI()
        {
            return new Uri(GetURI24Resource());
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            var sketch = SketchExec.Sketch;
            var sketchPoint = new IwSketchPointEdge(sketch, IwSketchEdgeClassification.StandardCurve);
            // The base-class helper turns the persisted creation info into the sketch vertex that
            // the point edge is built on.
            var startSketchPoint = GetOrCreateSketchVertex(sketch, Point);
            sketchPoint.AddSketchVertex(startSketchPoint);
            // Unique IDs are generated for the sketch before the edge's UniqueGUID is read into
            // NewEdgeIDs.
            sketch.IDMappersGenerateUniqueIDs();
            NewEdgeIDs.Add(sketchPoint.UniqueGUID);

            var result = new GeomCommandExecutionResult(GeomOperationTypes.Geometry);

            // The returned selection holds the vertex, not the point edge whose ID was recorded.
            var newselection = AbstractSketchSelection.CreateSelection(SketchExec, startSketchPoint);
            result.NewSelection = newselection;
            return result;
        }
    }
}

/*
 * Creates a construction line by running the ordinary line command and then reclassifying the edge
 * it made as a construction curve. The static name, tooltip and icon members hide the line
 * command's ones. GetTypeName and GetURI are overridden so instances report the construction-line
 * name and icon.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SubCommands;

namespace Teltazo.SolidsSharp.Sketch
{
    [Serializable, PersistedContract( "psiw.solidsharp.sketch.createsketchconstructionlinecmd", 1 )]
    public class CreateSketchConstructionLineCmd : CreateSketchLineCmd
    {
        public static new string GetToolTip()
        {
            return "Create a Construction Line with two endpoints";
        }

        public static new string GetCommandName()
        {
            return "Construction Line";
        }

        public static string GetURI24Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Sketch/draw_construction_line_32.png";
        }

        public static string GetURI32Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Sketch/draw_construction_line_32.png";
        }

        public CreateSketchConstructionLineCmd( SketchExecutive executive )
            :
            base( executive )
        {
        }

        public CreateSketchConstructionLineCmd( SketchExecutive executive, IwTArray<IwSketchVertexCreationInfo> infos )
            :
            base( executive, infos )
        {
        }

        public override string GetTypeName()
        {
            return GetCommandName();
        }

        public override Uri GetURI()
        {
            return new Uri( GetURI24Resource() );
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            GeomCommandExecutionResult result = base.ExecuteInternal();
            // The combined GraphicalChangeOnly | None result is the no-change outcome. Only
            // otherwise is NewEdgeIDs read, and its first entry is switched to ConstructionCurve.
            if (result.OperationTypes != (GeomOperationTypes.GraphicalChangeOnly | GeomOperationTypes.None))
            {
                SketchExec.Sketch.GetEdgeFromGuid( NewEdgeIDs[0] ).Classification = IwSketchEdgeClassification.ConstructionCurve;
            }
            return result;
        }
    }

}

/*
 * Records a sketch fillet as a dimension. Executing first writes the sketch to the undo stream. It
 * then either reapplies radius and type from the dimension already linked to this command, or
 * creates a new fillet dimension over the vertices of the current selection. Only the dimension's
 * GUID is persisted, and the dimension is looked up in the live sketch on each read. Radius, type
 * and the tangent-arc flag sit in the GetValue/SetValue store; UpdateCommandIfInvalid copies
 * radius and type back onto the linked dimension, and undo restores the sketch from the stream.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SubCommands;

namespace Teltazo.SolidsSharp.Sketch
{
    [PersistedContract("psiw.solidsharp.sketch.sketchfilletcmd", 1)]
    [System.Serializable]
    public class SketchFilletCmd : AbstractInteractiveSketchingCmd
    {
        public static string GetToolTip()
        {
            return "Apply a fillet to the selected vertices.";
        }

        public static string GetCommandName()
        {
            return "Fillet";
        }

        /// <summary>
        /// Both the 24 and 32 resource getters return the same image path; GetURI builds its Uri
        /// from the 24 variant.
        /// </summary>
        public static string GetURI24Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Sketch/vertex_fillet_32.png";
        }
        public static string GetURI32Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Sketch/vertex_fillet_32.png";
        }

        [DialogDefaultable]
        [DistanceParam(DistanceUnits.Millimeters, Title = "Fillet Radius", Default = 1d, Inc = 1d)]
        public Distance FilletRadius
        {
            get { return GetValue<Distance>("FilletRadius"); }
            set
            {
                // A negative radius is replaced by 1 in the distance's own units before it is
                // stored, so -2 becomes 1 while 0 passes through unchanged.
                if (value.DistanceInUnits < 0)
                {
                    value.DistanceInUnits = 1;
                }

                SetValue("FilletRadius", value, true);
            }
        }

        [DialogDefaultable]
        [Param(Title = "Fillet Type:", Default = IwVertexFilletType.None)]
        public IwVertexFilletType FilletType
        {
            get { return GetValue<IwVertexFilletType>("FilletType"); }
            set { SetValue("FilletType", value, true); }
        }

        [Param(Title = "Convert to Tangent Arcs", Default = false)]
        [DialogDefaultable]
        public bool ConvertToTangentArcs
        {
            get { return GetValue<bool>("ConvertToTangentArcs"); }
            set { SetValue("ConvertToTangentArcs", value, true); }
        }

        [PersistedField(1)]
        protected System.Guid m_dimensionID = Guid.Empty; 


        public SketchFilletCmd()
            : base(null)
        {
        }

        public SketchFilletCmd(SketchExecutive executive) : base(executive)
        {
        }

        public override string GetTypeName() { return GetCommandName(); }
        public override System.Uri GetURI() { return new System.Uri(GetURI24Resource()); }

        public IwSketchDimension Dimension
        {
            set
            {
                if(value == null)
                {
                    m_dimensionID = Guid.Empty;
                    return;
                }

                m_dimensionID = value.UniqueGUID;
            }
            get
            {
                if(m_dimensionID == Guid.Empty)
                {
                    return null;
                }

                // Resolved on every access, so the result follows whatever sketch SketchExec holds
                // at that moment.
                return SketchExec.Sketch.GetDimensionFromGuid(m_dimensionID);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Single-value entry point for the interactive tool: the double is taken as millimetres
        /// and goes through FilletRadius, so the negative-radius rule applies here too.
        /// </summary>
        public override void SetValue(double newFilletRadius)
        {
            FilletRadius = new Distance(DistanceUnits.Millimeters, newFilletRadius);
        }

        public override double GetValue()
        {
            return FilletRadius.DistanceInUnits;
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            // The whole sketch is captured before anything changes, so UndoInternal can restore it
            // wholesale.
            WriteSketchToUndoStream(SketchExec.Sketch);

            // On a repeat execution, the linked dimension's stored values override the command's
            // current parameters. Value2 carries the fillet type as an integer.
            if (Dimension != null)
            {
                FilletRadius = new Distance(DistanceUnits.Millimeters, Dimension.Value);
                FilletType = (IwVertexFilletType)((int)(Dimension).Value2);
            }
            else
            {
                IwTArray<IwSketchVertex> vertices2Filet = SketchExec.GetSketchVerticesOfAnySelection();
                IwTArray<IwSketchVertex> vertSelection = new IwTArray<IwSketchVertex>();

                foreach (var v in vertices2Filet)
                {
                    if (v.Edges.Size == 1)
                    {
                        vertSelection.Add(v);
                    }
                }

                if (vertices2Filet != null && vertices2Filet.Size > 0)
                {
                    int filletDimensionType = (int)FilletType;
                    // The new dimension receives every vertex of the selection, the radius in
                    // units and the type as an int. Assigning it through Dimension stores its GUID
                    // for later executions.
                    Dimension = new IwSketchDimension(SketchExec.Sketch, vertices2Filet, FilletRadius.DistanceInUnits, filletDimensionType);
                }
            }

            var newSelection = new GeomCommandExecutionResult(GeomOperationTypes.Geometry);
            // When a dimension exists, the result makes it the new selection; otherwise the result
            // carries no selection change.
            if (Dimension != null)
            {
                var selection = AbstractSketchSelection.CreateSelection(SketchExec, Dimension);
                newSelection.NewSelection = selection;
            }
            return newSelection;
        }

       protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            UpdateSketchFromUndoStream(SketchExec.Sketch);

            return GeomOperationTypes.Geometry;
        }

        public override void UpdateCommandIfInvalid()
        {
            if (SketchCommandDiagnostics.BeginOperation != null)
            {
                // While a diagnostics session is active, the update runs through
                // SketchCommandDiagnostics.Update; otherwise it runs directly.
                SketchCommandDiagnostics.Update(this, UpdateRecordedSketchCommand);
                return;
            }

            UpdateRecordedSketchCommand();
        }

        private void UpdateRecordedSketchCommand()
        {
            if (Dimension != null)
            {
                // Copies parameter edits onto the dimension, the reverse of the copy in
                // ExecuteInternal. Nothing happens when no dimension is linked.
                Dimension.Value2 = (int)FilletType;
                Dimension.Value = FilletRadius.DistanceInUnits;
            }
        }
    }
}

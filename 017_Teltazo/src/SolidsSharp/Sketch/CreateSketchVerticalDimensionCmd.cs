/*
 * Adds a vertical dimension between two recorded vertices, using the snapped Distance parameter.
 * It takes a snapshot for undo first and then creates the dimension. It passes the dimension's
 * GUID to the finishing step and marks the command as updatable in place.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SubCommands;

namespace Teltazo.SolidsSharp.Sketch
{
    [Serializable, PersistedContract("psiw.solidsharp.sketch.createsketchverticaldimensioncmd", version: 1)]
    public class CreateSketchVerticalDimensionCmd : AbstractCreateSketchDimensionCmd
    {
        /// <summary>
        /// Static UI strings and resource paths that hide, rather than override, the base class
        /// statics.
        /// </summary>
        public new static string GetToolTip()
        {
            return "Set Vertical offset of two points";
        }

        public new static string GetCommandName()
        {
            return "Vertical Dim";
        }

        /// <see cref="AbstractTypeCommand.GetURI"/>
        /// 
        public new static string GetURI24Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Sketch/vertical_dimension_32.png";
        }

        /// <see cref="AbstractTypeCommand.GetURI"/>
        /// 
        public new static string GetURI32Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Sketch/vertical_dimension_32.png";
        }

        /// <summary>
        /// Get the Uri of this type
        /// </summary>
        /// <see cref="AbstractTypeCommand.GetNamespaceName"/>
        /// 
        public override Uri GetURI()
        {
            // Uses the 24-pixel resource; the 32-pixel method returns the same icon path.
            return new Uri(GetURI24Resource());
        }

        /// <see cref="AbstractTypeCommand.TypeName"/>
        /// 
        public override string GetTypeName()
        {
            return GetCommandName();
        }

        /// <summary>
        /// Every assignment, including one from SetDimensionValue, is snapped and truncated before
        /// being stored under the "Distance" key.
        /// </summary>
        [DistanceParam(DistanceUnits.Inches, Title = "Vertical Dist.", Default = 100.0, Inc = 1.0), DialogDefaultable]
        public Distance Distance
        {
            get
            {
                return GetValue<Distance>("Distance");
            }

            set
            {
                Distance snapvalue = new Distance(IwMath.SnapAndTruncate(value.DistanceInUnits));
                SetValue("Distance", snapvalue, true);
            }
        }

        public override void SetDimensionValue(double newValue)
        {
            Distance = new Distance(newValue);
        }
        /// <summary>
        /// Reports the value in universal units, which may differ from the DistanceInUnits value
        /// that ExecuteInternal uses.
        /// </summary>
        public override double GetDimensionValue()
        {
            return Distance.InUniversal();
        }

        /// <summary>
        /// The parameterless constructor leaves the executive null until one is supplied.
        /// </summary>
        public CreateSketchVerticalDimensionCmd()
            : base(null)
        {
        }

        public CreateSketchVerticalDimensionCmd(SketchExecutive executive)
            : base(executive)
        {
        }

        /// <see cref="AbstractGeomCommand.ExecuteInternal"/>
        override protected GeomCommandExecutionResult ExecuteInternal()
        {
            IwSketch sketch = SketchExec.Sketch;

            // The sketch is saved to the undo stream before the new dimension is added.
            WriteSketchToUndoStream(SketchExec.Sketch);

            // Uses the first two entries of VertIDs, in order, as the start and end vertices.
            IwSketchVertex startVert = sketch.GetVertexFromGuid(VertIDs[0]);
            IwSketchVertex endVert = sketch.GetVertexFromGuid(VertIDs[1]);

            IwSketchDimension newDim = new IwSketchDimension(sketch, startVert, endVert, Position, IwConstraintType.VerticalDimension, Distance.DistanceInUnits);

            return FinishExecuteInternalCreateDimension(newDim.UniqueGUID);
        }

        /// <summary>
        /// Always true, so refreshes update the existing dimension instead of re-executing the
        /// command.
        /// </summary>
        override protected bool CanUpdateInPlace()
        {
            return true;
        }
    }
}

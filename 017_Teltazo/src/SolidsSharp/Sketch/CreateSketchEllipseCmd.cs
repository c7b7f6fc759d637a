/*
 * Creates an ellipse edge from three persisted points: center, primary radius point and secondary
 * radius point. ExecuteInternal resolves each point to a sketch vertex through
 * GetOrCreateSketchVertex, attaches them to a new ellipse edge and finishes through the base
 * result path. The two radius parameters are dialog values snapped on every assignment. Updates
 * are not done in place: CanUpdateInPlace returns false and UpdateInPlace asks for a full update.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SubCommands;

namespace Teltazo.SolidsSharp.Sketch
{
    [Serializable, PersistedContract( "psiw.solidsharp.sketch.createsketchellipsecmd", 1 )]
    public class CreateSketchEllipseCmd : AbstractPointCollectionSketchingCmd
    {
        [PersistedField( 1 )]
        public IwSketchVertexCreationInfo CenterPoint;
        [PersistedField( 2 )]
        public IwSketchVertexCreationInfo PrimaryRadiusPoint;
        [PersistedField( 3 )]
        public IwSketchVertexCreationInfo SecondaryRadiusPoint;

        public static string GetToolTip()
        {
            return "Create an ellipse";
        }

        public static string GetCommandName()
        {
            return "Ellipse";
        }

        public static string GetURI24Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Sketch/create_ellipse_32.png";
        }

        public static string GetURI32Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Sketch/create_ellipse_32.png";
        }

        [DistanceParam( DistanceUnits.Millimeters, Title = "Primary Radius", Default = 100, Inc = 1 )]
        [DialogDefaultable]
        public Distance PrimaryRadius
        {
            get { return GetValue<Distance>( "PrimaryRadius" ); }
            set
            {
                // Every assignment is snapped with IwMath.SnapAndTruncate and stored, with no
                // unchanged-value check as in the spline commands.
                Distance val = new Distance( IwMath.SnapAndTruncate( value.DistanceInUnits ) );
                SetValue( "PrimaryRadius", val, true );
            }
        }

        [DistanceParam( DistanceUnits.Millimeters, Title = "Secondary Radius", Default = 100, Inc = 1 )]
        [DialogDefaultable]
        public Distance SecondaryRadius
        {
            get { return GetValue<Distance>( "SecondaryRadius" ); }
            set
            {
                Distance val = new Distance( IwMath.SnapAndTruncate( value.DistanceInUnits ) );
                SetValue( "SecondaryRadius", val, true );
            }
        }

        public CreateSketchEllipseCmd(SketchExecutive executive)
            : base( executive )
        {
        }

        public CreateSketchEllipseCmd(SketchExecutive executive, IwTArray<IwSketchVertexCreationInfo> infos)
            : base( executive )
        {
            // infos needs at least three entries, read as center, primary and secondary radius
            // point; a null list leaves all three fields unset.
            if (infos != null)
            {
                CenterPoint = infos[0];
                PrimaryRadiusPoint = infos[1];
                SecondaryRadiusPoint = infos[2];
            }
        }

        public override string GetTypeName()
        {
            return GetCommandName();
        }

        public override Uri GetURI()
        {
            return new Uri( GetURI24Resource() );
        }

        protected override bool CanUpdateInPlace()
        {
            return false;
        }

        protected override GeomOperationTypes UpdateInPlace()
        {
            return GeomOperationTypes.ForceFullUpdate;
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            IwSketch sketch = SketchExec.Sketch;
            IwSketchEdge edge = new IwSketchEllipseEdge( sketch, IwSketchEdgeClassification.StandardCurve );
            // The attach order is fixed: center first, then the primary and then the secondary
            // radius point, matching the constructor's index order.
            edge.AddSketchVertex( GetOrCreateSketchVertex( sketch, CenterPoint ) );
            edge.AddSketchVertex( GetOrCreateSketchVertex( sketch, PrimaryRadiusPoint ) );
            edge.AddSketchVertex( GetOrCreateSketchVertex( sketch, SecondaryRadiusPoint ) );
            NewEdgeIDs.Add( edge.UniqueGUID );
            return FinishExecuteInternal( NewEdgeIDs, TopologyType.Object );
        }
    }
}

/*
 * Builds a circular pattern primitive in a sketch from the currently selected sub-objects, or
 * re-applies the explode and dependent-curve settings to a pattern recorded earlier.
 * ExecuteInternal first snapshots the sketch into the undo stream. It then either edits the
 * primitive found under PrimitiveID or creates a new one around a center taken from the first
 * VertexInfos entry. UndoInternal restores the sketch from that same snapshot. When
 * ExplodeToCurves is set, ExplodeToCurvesNow turns the primitive's generated edges into standalone
 * edges and disposes the primitive.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Sketch;
using Teltazo.SubCommands;
using static Teltazo.SubCommands.CommandStack;

namespace Teltazo.SolidsSharp.Sketch
{
	#region Sketch Create Circular Pattern Command
	//******************************************************
	//******************************************************
	// CLASS CreateSketchCircularPatternCmd
	//******************************************************
	//******************************************************
	[PersistedContract( "psiw.solidsharp.sketch.createsketchcircularpatterncmd", 1 )]
	[Serializable]
	public class CreateSketchCircularPatternCmd : EditSketchCircularPatternCmd
	{
		#region Constructors

		public static string GetToolTip()
		{
			return "Insert a circular pattern of existing geometry into the sketch";
		}

		public static string GetCommandName()
		{
			return "Circular Pattern";
		}

		public static string GetURI24Resource()
		{
			return "avares://PowerSurfacingStudio/Resources/Sketch/circular_pattern_32.png";
		}

		public static string GetURI32Resource()
		{
			return "avares://PowerSurfacingStudio/Resources/Sketch/circular_pattern_32.png";
		}

		/// <summary>
		/// Persisted creation data for the pattern center; only the entry at index 0 is read by
		/// ExecuteInternal.
		/// </summary>
		[PersistedField( 1 )]
		IwTArray<IwSketchVertexCreationInfo> m_vertexInfos = new IwTArray<IwSketchVertexCreationInfo>();
		public IwTArray<IwSketchVertexCreationInfo> VertexInfos
		{
			get { return m_vertexInfos; }
			set { m_vertexInfos = value; }
		}

		public CreateSketchCircularPatternCmd( SketchExecutive executive )
			: base( executive, null )
		{ }

		public CreateSketchCircularPatternCmd( SketchExecutive executive, IwTArray<IwSketchVertexCreationInfo> vertexInfos )
			: base( executive, null ) // primitive set to null so members get defaulted
		{
			// Stores a new array instance built from vertexInfos rather than the caller's own
			// array reference.
			VertexInfos = new IwTArray<IwSketchVertexCreationInfo>( vertexInfos );
		}
		#endregion Constructors

		#region AbstractCmd Overrides

		public override string GetTypeName()
		{
			return "Circular Pattern";
		}

		public override Uri GetURI()
		{
			return new Uri( "avares://PowerSurfacingStudio/Resources/Sketch/circular_pattern_32.png" );
		}

		#endregion

		#region AbstractSketchCmd Overrides
		/// <summary>
		/// Called when the command needs to create a curve/edge, because ExplodeToCurves is true
		/// </summary>
		public override void ExplodeToCurvesNow( IwSketchPrimitive prim, IwTArray<IwSketchEdge> edgesCreated )
		{
			// Clears the output list first, so afterwards it holds only the edges taken from this
			// primitive.
			edgesCreated.ReSet();
			// Forces curve generation whatever the user's CreateDependentCurves setting, since
			// exploding needs the generated edges.
			prim.CreateDependentCurves = true;
			prim.UpdateCurves();

			// create the edge/curve from the primitive. 
			var dependentEdges = prim.OutputDependentEdges;
			for( int i = 0; i < dependentEdges.Size; i++ )
			{
				// Breaks the output-dependent link so each edge no longer belongs to the primitive
				// before the primitive is disposed below.
				prim.UnlinkObjects(dependentEdges[i], IwObjectRelationType.OutputDependent);
				edgesCreated.Add( dependentEdges[i] );
			}
			// After exploding, only the detached edges remain in the sketch; the pattern primitive
			// itself is gone.
			prim.Dispose();
		}
		#endregion

		protected override GeomCommandExecutionResult ExecuteInternal()
		{
			var sketch = SketchExec.Sketch;
			// The snapshot is taken before any change so that UndoInternal can restore the sketch
			// exactly.
			WriteSketchToUndoStream( sketch );

			// A primitive already recorded under PrimitiveID means this is a re-execution, so only
			// its settings are updated and no new pattern is built.
			IwCurvePatternPrimitive editPatt = sketch.GetPrimitiveFromID( PrimitiveID ) as IwCurvePatternPrimitive;
			if( editPatt != null ) // need to edit the current primitive
			{
				editPatt.CreateDependentCurves = CreateDependentCurves;
				if( ExplodeToCurves )
				{
					return ExplodeAndCreateResult( editPatt );
				}
				return new GeomCommandExecutionResult( GeomOperationTypes.None | GeomOperationTypes.GraphicalChangeOnly ); ;
			}

			// With an empty VertexInfos the center stays null and is passed that way to the
			// pattern constructor.
			IwSketchVertex center = null;
			if( VertexInfos.Size > 0 )
			{
				var vertexInfo = VertexInfos[0];
				// A Vertex entry reuses the existing sketch vertex by GUID; a non-vertex entry, or
				// a GUID no longer found, falls through to a new vertex at the stored point.
				if( vertexInfo.SubObjectType == TopologyType.Vertex )
				{
					center = sketch.GetVertexFromGuid( vertexInfo.SubObjectGuid );
				}
				if( center == null )
				{
					center = new IwSketchVertex( sketch, VertexInfos[0].Point );
				}
			}

			var curves = SketchExec.GetSelectedSubObjects();

			// The variable holds the primitive itself, not an ID; Angle is converted to degrees,
			// and Count, Mirror and ReverseDirection come from the inherited parameters.
			var patternID = new IwCircularPatternPrimitive( sketch, center, curves, Count, Angle.InDegrees(), Mirror, ReverseDirection );
			// Recording the ID makes any later execution take the edit branch above.
			PrimitiveID = patternID.UniqueId;
			if( ExplodeToCurves )
			{
				return ExplodeAndCreateResult( patternID );
			}

			var result = new GeomCommandExecutionResult( GeomOperationTypes.None | GeomOperationTypes.GraphicalChangeOnly );
			// The new pattern becomes the current selection through the result.
			var tSelectionsPattern = AbstractSketchSelection.CreateSelection( SketchExec, patternID ) as SketchPrimitiveSelection;
			result.NewSelection = tSelectionsPattern;
			return result;
		}

		protected override GeomOperationTypes UndoInternal( StackChangeType change = StackChangeType.MoveBack )
		{
			UpdateSketchFromUndoStream( SketchExec.Sketch );
			return ( GeomOperationTypes.None | GeomOperationTypes.GraphicalChangeOnly );
		}
	}
	#endregion Sketch Create Circular Pattern Command
}

/*
 * Defines two offset-curve commands. EditSketchOffsetCurveCmd holds the offset distance,
 * direction, corner type and the dependent-curve and explode flags as named parameters, and copies
 * them from an existing primitive when given one. UpdateCommandIfInvalid pushes those values back
 * into the primitive found by PrimitiveID, regenerates its curves, optionally explodes them and
 * selects the primitive. CreateSketchOffsetCurveCmd builds a new offset primitive from the current
 * selection, or updates the one it recorded earlier. Its explode override forces dependent curves
 * on before delegating.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Sketch;
using Teltazo.SubCommands;

namespace Teltazo.SolidsSharp.Sketch
{
	#region Sketch Edit Offset Curve Command
	//******************************************************
	//******************************************************
	// CLASS EditSketchOffsetCurveCmd
	//******************************************************
	//******************************************************
	[PersistedContract( "psiw.solidsharp.sketch.editsketchoffsetcurvecmd", 1 )]
	[Serializable]
	public class EditSketchOffsetCurveCmd : AbstractEditSketchCmd
	{
		#region Client-settable Parameters

		// param - Offset Distance
		[DistanceParam( DistanceUnits.Universal, Default = 1.0, Inc = 1.0, Title = "Offset Distance" ), DialogDefaultable]
		public Distance OffsetDistance
		{
			// Parameter values live in the command's named value store and are read and written by
			// key, so the string must match the property name.
			get { return GetValue<Distance>( "OffsetDistance" ); }
			set { SetValue( "OffsetDistance", value, true ); }
		}

		// param - Offset Direction
		[Param( Title = "Offset Direction Type:", Default = IwOffsetDirectionType.BothSides ), DialogDefaultable]
		public IwOffsetDirectionType OffsetDirection
		{
			get { return GetValue<IwOffsetDirectionType>( "OffsetDirection" ); }
			set
			{
				// The setter calls SetValue only when the value actually changes; repeated
				// assignments of the same value do nothing.
				if( OffsetDirection != value )
				{
					SetValue( "OffsetDirection", value, true ); ;
				}
			}
		}

		// param - Offset Corner
		[Param( Title = "Offset Corner Type:", Default = IwOffsetCornerType.FilletCorner ), DialogDefaultable]
		public IwOffsetCornerType OffsetCorner
		{
			get { return GetValue<IwOffsetCornerType>( "OffsetCorner" ); }
			set
			{
				if( OffsetCorner != value )
				{
					SetValue( "OffsetCorner", value, true ); ;
				}
			}
		}

		// param - Create Dependent Curves
		[Param( Title = "Create Dependent Curves", Default = false ), DialogDefaultable]
		public override bool CreateDependentCurves
		{
			get { return GetValue<bool>( "CreateDependentCurves" ); }
			set { SetValue( "CreateDependentCurves", value, true ); }
		}

		// param - Explode to Curves
		[Param( Title = "Explode To Curves", Default = false ), DialogDefaultable]
		public override bool ExplodeToCurves
		{
			get { return GetValue<bool>( "ExplodeToCurves" ); }
			set { SetValue( "ExplodeToCurves", value, true ); }
		}

		#endregion Client-settable Parameters

		#region Constructors

		public EditSketchOffsetCurveCmd( SketchExecutive executive )
			: base( executive )
		{ }

		public EditSketchOffsetCurveCmd( SketchExecutive executive, IwOffsetCurvePrimitive prim )
			: base( executive )
		{
			// A null primitive leaves every parameter at its attribute default;
			// CreateSketchOffsetCurveCmd relies on this by passing null.
			if( prim == null )
				return;

			PrimitiveID = prim.UniqueId;

			// Keeps a full data copy of the primitive as it was when the edit began.
			SavedPrimitiveValues = new IwDataBaseObject();
			SavedPrimitiveValues.CopyDataFrom( prim );

			CreateDependentCurves = prim.CreateDependentCurves;
			// The primitive holds a plain number in universal units, which is wrapped in a
			// Distance here; UpdateRecordedSketchCommand converts it back with InUniversal.
			OffsetDistance = new Distance( DistanceUnits.Universal, prim.OffsetDistance );

			OffsetDirection = prim.OffsetDirection;
			OffsetCorner = prim.OffsetCorner;
		}


		#endregion Constructors

		#region IAbstractCmd Overrides

		public override string GetTypeName()
		{
			// Name and icon come from the create command's static getters, so the edit and create
			// commands show the same label and image.
			return CreateSketchOffsetCurveCmd.GetCommandName();
		}

		public override Uri GetURI()
		{
			return new Uri( CreateSketchOffsetCurveCmd.GetURI24Resource() );
		}

		public override void UpdateCommandIfInvalid()
		{
			// When a diagnostics BeginOperation hook is set, the update runs through
			// SketchCommandDiagnostics.Update with UpdateRecordedSketchCommand as the callback;
			// otherwise it runs directly.
			if( SketchCommandDiagnostics.BeginOperation != null )
			{
				SketchCommandDiagnostics.Update( this, UpdateRecordedSketchCommand );
			}
			else
			{
				UpdateRecordedSketchCommand();
			}
		}

		private void UpdateRecordedSketchCommand()
		{
			var offsetCurvePrimitive = SketchExec.Sketch.GetPrimitiveFromID( PrimitiveID ) as IwOffsetCurvePrimitive;
			// If the primitive is no longer in the sketch, nothing changes, not even the
			// selection.
			if( offsetCurvePrimitive != null )
			{
				offsetCurvePrimitive.OffsetDistance = OffsetDistance.InUniversal();
				offsetCurvePrimitive.OffsetDirection = OffsetDirection;
				offsetCurvePrimitive.OffsetCorner = OffsetCorner;
				offsetCurvePrimitive.CreateDependentCurves = CreateDependentCurves;
				// All four values are set first, so the curves are regenerated once with the
				// complete new parameter set.
				offsetCurvePrimitive.UpdateCurves();
				if( ExplodeToCurves )
				{
					var edgesCreated = new IwTArray<IwSketchEdge>();
					ExplodeToCurvesNow( offsetCurvePrimitive, edgesCreated );
				}
				// The selection is set on the executive directly here, unlike ExecuteInternal,
				// which returns it inside a result.
				var selection = AbstractSketchSelection.CreateSelection( SketchExec, offsetCurvePrimitive ) as SketchPrimitiveSelection;
				SketchExec.CurrentSelection = selection;
			}
		}

		#endregion

		protected override GeomCommandExecutionResult ExecuteInternal()
		{
			// Delegates to the inherited implementation.
			return base.ExecuteInternal();
		}
	}
	#endregion Sketch Edit Offset Curve Command

	#region Sketch Create Offset Curve Command
	//******************************************************
	//******************************************************
	// CLASS CreateSketchOffsetCurveCmd
	//******************************************************
	//******************************************************
	[PersistedContract( "psiw.solidsharp.sketch.createsketchoffsetcurvecmd", 1 )]
	[Serializable]
	public class CreateSketchOffsetCurveCmd : EditSketchOffsetCurveCmd
	{
		#region Constructors

		public static string GetToolTip()
		{
			return "Offset selected curves";
		}

		public static string GetCommandName()
		{
			return "Offset";
		}

		public static string GetURI24Resource()
		{
			return "avares://PowerSurfacingStudio/Resources/Sketch/offset_curve_32.png";
		}

		public static string GetURI32Resource()
		{
			return "avares://PowerSurfacingStudio/Resources/Sketch/offset_curve_32.png";
		}

		[PersistedField( 1 )]
		IwTArray<IwSketchVertexCreationInfo> m_vertexInfos = new IwTArray<IwSketchVertexCreationInfo>();
		public IwTArray<IwSketchVertexCreationInfo> VertexInfos
		{
			get { return m_vertexInfos; }
			set { m_vertexInfos = value; }
		}

		/// <summary>
		/// Passing null keeps every offset parameter at its default until the client sets it.
		/// </summary>
		public CreateSketchOffsetCurveCmd( SketchExecutive executive )
			: base( executive, null )
		{ }
		#endregion Constructors

		#region AbstractCmd Overrides

		public override string GetTypeName()
		{
			return "Offset";
		}

		public override Uri GetURI()
		{
			return new Uri( "avares://PowerSurfacingStudio/Resources/Sketch/offset_curve_32.png" );
		}
		#endregion

		#region AbstractSketchCmd Overrides
		/// <summary>
		/// Called when the command needs to create a curve/edge, because ExplodeToCurves is true
		/// </summary>
		public override void ExplodeToCurvesNow( IwSketchPrimitive prim, IwTArray<IwSketchEdge> edgesCreated )
		{
			// Forces dependent curves on and regenerates them before the inherited explode step.
			prim.CreateDependentCurves = true;
			prim.UpdateCurves();
			base.ExplodeToCurvesNow( prim, edgesCreated );
		}
		#endregion

		protected override GeomCommandExecutionResult ExecuteInternal()
		{
			var sketch = SketchExec.Sketch;

			// An existing primitive under PrimitiveID means re-execution: only the flags are
			// applied, and no new offset is built.
			IwOffsetCurvePrimitive editOffset = sketch.GetPrimitiveFromID( PrimitiveID ) as IwOffsetCurvePrimitive;
			if( editOffset != null ) // need to edit the current primitive
			{
				editOffset.CreateDependentCurves = CreateDependentCurves;
				if( ExplodeToCurves )
				{
					return ExplodeAndCreateResult( editOffset );
				}
				return new GeomCommandExecutionResult( GeomOperationTypes.None | GeomOperationTypes.GraphicalChangeOnly ); ;
			}
			// The selected sub-objects are the source curves being offset.
			var curves = SketchExec.GetSelectedSubObjects();

			// Converts the distance to universal units, as the edit path does.
			var offsetID = new IwOffsetCurvePrimitive( sketch, curves, OffsetDistance.InUniversal(), OffsetDirection, OffsetCorner );
			// Recording the ID makes later executions take the edit branch above.
			PrimitiveID = offsetID.UniqueId;

			if( ExplodeToCurves )
			{
				return ExplodeAndCreateResult( offsetID );
			}

			var result = new GeomCommandExecutionResult( GeomOperationTypes.None | GeomOperationTypes.GraphicalChangeOnly );

			// Selects the new offset primitive through the returned result.
			var tSelectionsOffset = AbstractSketchSelection.CreateSelection( SketchExec, offsetID ) as SketchPrimitiveSelection;
			result.NewSelection = tSelectionsOffset;

			return result;
		}
	}
	#endregion Sketch Create Offset Curve Command
}

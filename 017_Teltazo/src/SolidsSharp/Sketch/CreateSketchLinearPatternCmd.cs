/*
 * Creates a linear-pattern primitive in the sketch from the current selection and records its ID.
 * An optional line edge, named by the first vertex info, is passed to the primitive. Width,
 * Height, the two counts, the offset and the mirror flags are inherited from
 * EditSketchLinearPatternCmd. With ExplodeToCurves set, the new primitive is exploded through the
 * linear overload of ExplodeToCurvesNow, and the created edges become an edge selection. Otherwise
 * the primitive itself is selected. UndoInternal disposes whatever primitive PrimitiveID names.
 */
using System;
using System.Linq;

using Teltazo.SolidsSharp.Core;
using Teltazo.SubCommands;
using static Teltazo.SubCommands.CommandStack;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SolidsSharp.Sketch
{
    // This persisted contract corresponds to the persisted structure of the CreateSketchLinearPatternCmd
    [Serializable,PersistedContract("psiw.solidsharp.sketch.createsketchlinearpatterncmd",1)]
    public class CreateSketchLinearPatternCmd : EditSketchLinearPatternCmd
    {
        #region Content

        #region VertexInfos Property

        /// <summary>
        /// VertexInfos property.
        /// </summary>
        public IwTArray<IwSketchVertexCreationInfo> VertexInfos
        {
            get
            {
                // Returns the stored array itself, so changes to its contents change the persisted
                // infos.
                return m_vertexInfos;
            }
            set
            {
                // Only element 0 of the assigned array is read by ExecuteInternal.
                m_vertexInfos = value;
            }
        }

        /// <summary>
        /// VertexInfos field.
        /// </summary>
        [PersistedField(1)]
        private IwTArray<IwSketchVertexCreationInfo> m_vertexInfos = new IwTArray<IwSketchVertexCreationInfo>();

        #endregion
        #endregion
        #region Class Functions

        /// <summary>
        /// GetToolTip.
        /// </summary>
        public static string GetToolTip()
        {
            return "Insert a linear pattern of existing geometry into the sketch";
        }

        /// <summary>
        /// GetCommandName.
        /// </summary>
        public static string GetCommandName()
        {
            // EditSketchLinearPatternCmd.GetTypeName returns this same string.
            return "Linear Pattern";
        }

        /// <summary>
        /// GetURI24Resource.
        /// </summary>
        public static string GetURI24Resource()
        {
            // EditSketchLinearPatternCmd.GetURI builds its icon from this getter. Both resource
            // getters return one path.
            return "avares://PowerSurfacingStudio/Resources/Sketch/linear_pattern_32.png";
        }

        /// <summary>
        /// GetURI32Resource.
        /// </summary>
        public static string GetURI32Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Sketch/linear_pattern_32.png";
        }

        #endregion
        #region Constructors

        /// <summary>
        /// CreateSketchLinearPatternCmd constructor.
        /// </summary>
        public CreateSketchLinearPatternCmd(SketchExecutive executive)
          : base(executive,null)
        {
        }

        /// <summary>
        /// CreateSketchLinearPatternCmd constructor from a vertex.
        /// </summary>
        public CreateSketchLinearPatternCmd(SketchExecutive executive, IwTArray<IwSketchVertexCreationInfo> vertexInfos)
          : base(executive,null)
        {
            // Stores a newly constructed array built from the given infos, not the caller's
            // instance.
            VertexInfos = new IwTArray<IwSketchVertexCreationInfo>(vertexInfos);
        }
        #endregion

        /// <summary>
        /// GetTypeName method.
        /// </summary>
        public override string GetTypeName()
        {
            return "Linear Pattern";
        }
        /// <summary>
        /// GetIcon method.
        /// </summary>
        public override Uri GetURI()
        {
            return new Uri("avares://PowerSurfacingStudio/Resources/Sketch/linear_pattern_32.png");
        }
        /// <summary>
        /// ExecuteInternal method.
        /// </summary>
        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            IwSketch sketch = SketchExec.Sketch;
            // A non-null result means PrimitiveID was stored by an earlier run, so that primitive
            // is reused and no second one is built.
            var primitive = sketch.GetPrimitiveFromID(PrimitiveID) as IwLinearPatternPrimitive;
            if(primitive != null)
            {
                // Only this flag is synced on re-run. Width, counts and the other pattern values
                // stay as the primitive holds them.
                primitive.CreateDependentCurves = CreateDependentCurves;
                if (ExplodeToCurves)
                {
                    return ExplodeAndCreateResult(primitive);
                }
                else
                {
                    return new GeomCommandExecutionResult(GeomOperationTypes.Topology);
                }
            }
            else
            {
                IwSketchLineEdge line = null;
                // Only the first info counts. With no infos, or a first info that is not an edge,
                // the line stays null.
                if (VertexInfos.Size > 0)
                {
                    IwSketchVertexCreationInfo info = VertexInfos[0];
                    if (info.SubObjectType == TopologyType.Edge)
                    {
                        // The "as" cast yields null when the edge exists but is not a line edge,
                        // so such an edge is treated like no edge at all.
                        line = sketch.GetEdgeFromGuid(info.SubObjectGuid) as IwSketchLineEdge;
                    }
                }
                var selectedSubObjects = SketchExec.GetSelectedSubObjects();
                // Width and Height are converted with InUniversal before being passed.
                // AlternatingOffsetPercent is passed as its raw value, for example 0 for the
                // default of 0 percent.
                var prim = new IwLinearPatternPrimitive(sketch, line, selectedSubObjects, Width.InUniversal(), Height.InUniversal(), WidthCount, HeightCount, AlternatingOffsetPercent.PercentValue, SkipLastOffsetElement, MirrorWidth, MirrorHeight);
                // Storing the ID lets a re-run and UndoInternal find this same primitive.
                PrimitiveID = prim.UniqueId;
                if (ExplodeToCurves)
                {
                    var edgesCreated = new IwTArray<IwSketchEdge>();
                    // Binds to the IwLinearPatternPrimitive overload declared in
                    // EditSketchLinearPatternCmd, which leaves the first two output edges out of
                    // edgesCreated.
                    ExplodeToCurvesNow(prim, edgesCreated);
                    var result = new GeomCommandExecutionResult(GeomOperationTypes.Topology);

                    // The exploded result is selected as an edge selection, because the primitive
                    // itself is disposed by the explode.
                    var sel = AbstractSketchSelection.CreateSelection(SketchExec, TopologyType.Edge) as SketchEdgeSelection;
                    foreach (IwSketchEdge edge in edgesCreated)
                    {
                        // Each edge collected by the explode is added, in the order the primitive
                        // output them.
                        sel.Add(edge);
                    }
                    result.NewSelection = sel;
                    return result;
                }
                else
                {
                    var result = new GeomCommandExecutionResult(GeomOperationTypes.Topology);

                    // Selects the primitive as a whole when it is kept rather than exploded.
                    var sel = AbstractSketchSelection.CreateSelection(SketchExec, prim) as SketchPrimitiveSelection;
                    result.NewSelection = sel;
                    return result;
                }
            }
        }

        /// <summary>
        /// UndoInternal method.
        /// </summary>
        protected override GeomOperationTypes UndoInternal(StackChangeType change = StackChangeType.MoveBack)
        {
            // The primitive is looked up again by the stored ID, not held in a field, so undo
            // works from persisted state.
            var primitive = SketchExec.Sketch.GetPrimitiveFromID(PrimitiveID);
            // The null-conditional call lets undo finish quietly when the ID resolves to no
            // primitive.
            primitive?.Dispose();

            return GeomOperationTypes.Topology;
        }
    }
}

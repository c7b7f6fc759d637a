/*
 * Creates a curve-pattern primitive in the sketch and records its ID so that later runs find and
 * reuse it. The geometry to repeat comes from the current selection, and the path edge comes from
 * the first recorded vertex info. Count, CurveUsed, CurvePatternType and ReverseCurveDirection are
 * inherited from EditSketchCurvePatternCmd and passed to the primitive's constructor. When
 * ExplodeToCurves is set, the primitive is handed to ExplodeAndCreateResult; otherwise the new
 * primitive becomes the selection. ExplodeToCurvesNow turns the primitive's output edges into
 * edges with no link to it, then disposes the primitive.
 */
using System;
using System.Linq;

using Teltazo.SolidsSharp.Core;
using Teltazo.SubCommands;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SolidsSharp.Sketch
{
    // This persisted contract corresponds to the persisted structure of the CreateSketchCurvePatternCmd
    [Serializable,PersistedContract("psiw.solidsharp.sketch.createsketchcurvepatterncmd",1)]
    public class CreateSketchCurvePatternCmd : EditSketchCurvePatternCmd
    {
        #region Content

        #region VertexInfos Property

        /// <summary>
        /// VertexInfos property.
        /// </summary>
        public IwTArray<IwSketchVertexCreationInfo> VertexInfos
        {
              // Returns the stored array itself, so a caller that changes its contents changes the
              // infos this command records and persists.
              get
            {
                return m_vertexInfos;
            }
            set
            {
                // ExecuteInternal reads only element 0 of whatever array is assigned here.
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
            return "Insert a curve pattern of existing geometry into the sketch";
        }

        /// <summary>
        /// GetCommandName.
        /// </summary>
        public static string GetCommandName()
        {
            // EditSketchCurvePatternCmd.GetTypeName returns this same string, so the create and
            // edit commands show one name.
            return "Curve Pattern";
        }

        /// <summary>
        /// GetURI24Resource.
        /// </summary>
        public static string GetURI24Resource()
        {
            // EditSketchCurvePatternCmd.GetURI builds its icon Uri from this getter. The 24 and 32
            // getters return the same resource path.
            return "avares://PowerSurfacingStudio/Resources/Sketch/curve_pattern_32.png";
        }

        /// <summary>
        /// GetURI32Resource.
        /// </summary>
        public static string GetURI32Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Sketch/curve_pattern_32.png";
        }

        #endregion
        #region Constructors

        /// <summary>
        /// CreateSketchCurvePatternCmd constructor.
        /// </summary>
        public CreateSketchCurvePatternCmd(SketchExecutive executive)
          : base(executive,null)
        {
        }

        /// <summary>
        /// CreateSketchCurvePatternCmd constructor from a vertex.
        /// </summary>
        public CreateSketchCurvePatternCmd(SketchExecutive executive, IwTArray<IwSketchVertexCreationInfo> vertexInfos)
          : base(executive,null)
        {
            // Stores a newly constructed array built from the caller's infos rather than the
            // caller's own array instance.
            VertexInfos = new IwTArray<IwSketchVertexCreationInfo>(vertexInfos);
        }
        #endregion

        #region Overrides

        /// <summary>
        /// GetTypeName method.
        /// </summary>
        public override string GetTypeName()
        {
            return "Curve Pattern";
        }

        /// <summary>
        /// GetIcon method.
        /// </summary>
        public override Uri GetURI()
        {
            return new Uri("avares://PowerSurfacingStudio/Resources/Sketch/curve_pattern_32.png");
        }

        /// <summary>
        /// Collects the primitive's generated edges into edgesCreated, detaches them from the
        /// primitive, and then disposes the primitive.
        /// </summary>
        public override void ExplodeToCurvesNow(IwSketchPrimitive prim, IwTArray<IwSketchEdge> edgesCreated)
        {
            // Clears the caller's list first, so that afterwards it holds only the edges from this
            // call.
            edgesCreated.ReSet();
            // Dependent curves are switched on whatever the command's own setting is, so that
            // UpdateCurves fills OutputDependentEdges before they are read below.
            prim.CreateDependentCurves = true;
            prim.UpdateCurves();


            var edges = prim.OutputDependentEdges;
            for (int n = 0; n < edges.Size; n++)
            {
                var edge = edges[n];
                // Each edge is unlinked from the output-dependent relation before the primitive is
                // disposed, so the collected edges are no longer tied to that primitive.
                prim.UnlinkObjects(edge, IwObjectRelationType.OutputDependent);

                edgesCreated.Add(edge);
            }
            // Runs only after every edge has been unlinked and collected.
            prim.Dispose();
        }

        /// <summary>
        /// ExecuteInternal method.
        /// </summary>
        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            IwSketch sketch = SketchExec.Sketch;
            // A primitive is found only when PrimitiveID already names a curve-pattern primitive,
            // as it does once the else branch below has stored one. On a first run the lookup
            // fails and a new primitive is built.
            var primitive = sketch.GetPrimitiveFromID(PrimitiveID) as IwCurvePatternPrimitive;
            if(primitive != null)
            {
                // On a re-run only the dependent-curves flag is synced from the command. The
                // primitive's pattern values are left as they are.
                primitive.CreateDependentCurves = CreateDependentCurves;
                if(ExplodeToCurves)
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
                IwSketchEdge line = null;
                // Only the first vertex info is consulted. An empty list, or a first info whose
                // sub-object is not an edge, leaves the path edge null, and the primitive is then
                // built with a null edge.
                if (VertexInfos.Size > 0)
                {
                    IwSketchVertexCreationInfo info = VertexInfos[0];
                    if (info.SubObjectType == TopologyType.Edge)
                    {
                        line = sketch.GetEdgeFromGuid(info.SubObjectGuid);
                        if(line == null)
                        {
                            // Reached when the recorded GUID names no edge in this sketch.
                            IwAssert.Fails();
                        }
                    }
                }
                var selectedSubObjects = SketchExec.GetSelectedSubObjects();
                // The selection read just above supplies the geometry to repeat. CurveUsed is
                // passed as its raw PercentValue, for example 100 for the default of 100 percent.
                var prim = new IwCurvePatternPrimitive(sketch, line, selectedSubObjects, Count, CurveUsed.PercentValue, CurvePatternType, ReverseCurveDirection);

                // Recording the ID makes the next execute take the first branch on this same
                // primitive.
                PrimitiveID = prim.UniqueId;

                if (ExplodeToCurves)
                {
                    return ExplodeAndCreateResult(prim);
                }
                else
                {
                    var result = new GeomCommandExecutionResult(GeomOperationTypes.Topology);
                    // Selects the new primitive itself, so the next edit acts on the pattern as a
                    // whole.
                    var sel = AbstractSketchSelection.CreateSelection(SketchExec, prim) as SketchPrimitiveSelection;
                    result.NewSelection = sel;
                    return result;
                }
            }
        }
        #endregion
    }
}

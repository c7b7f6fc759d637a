using Teltazo.SolidsSharp.Core;
#if !CCD || SERIALIZE
using Teltazo.SolidsSharp.Core.Persistence;
#endif
using Teltazo.SolidsSharp.Sketch;
using Teltazo.SubCommands;
using static Teltazo.SubCommands.CommandStack;

namespace Teltazo.SolidsSharp.Sketch
{
#if !CCD || SERIALIZE
    [PersistedContract("psiw.solidsharp.sketch.abstractpointcollectioncreateconstraintcmd", 1)]
#endif
    public class AbstractPointCollectionCreateConstraintCmd : AbstractPointCollectionSketchingCmd
    {
        #region Implementation

#if !CCD || SERIALIZE
        [PersistedField(1)]
#endif
        IwVector3d m_position = default;

        #endregion

        #region Overrides of AbstractGeomCmd

	protected override GeomOperationTypes UndoInternal(StackChangeType change = StackChangeType.MoveBack)
	{
        if(UndoMemStream == null) return base.UndoInternal(change);
            UpdateSketchFromUndoStream(SketchExec.Sketch);
            return GeomOperationTypes.Geometry;
	}

        #endregion        

        #region Properties

        public IwVector3d Position
        {
            get { return m_position; }
            set { m_position = value; }
        }

        #endregion

        #region Constructors

        public AbstractPointCollectionCreateConstraintCmd(SketchExecutive executive)
            : base(executive)
        {
        }

        #endregion

        #region Implementation

        /// <summary>
        /// will only load subclass commands 
        /// </summary>
        /// <returns></returns>
        public override bool HasBackPointerConstructor()
        {
            return false;
        }

        public void BeginExecuteInternal()
        {
            if (SketchExec == null)
                return;
            NewEdgeIDs.ReSet();
            NewVertexIDs.ReSet();
            VertIDs.ReSet();
            EdgeIDs.ReSet();

            var selectedSketchVertices = SketchExec.GetSelectedSketchVertices();
            var selectedSketchEdges = SketchExec.GetSelectedSketchEdges();
            if (selectedSketchVertices != null && selectedSketchVertices.Size > 0)
            {
                foreach (var v in selectedSketchVertices)
                    VertIDs.Add(v.UniqueGUID);
            }
            else if (selectedSketchEdges != null && selectedSketchEdges.Size > 0)
            {
                foreach (var sketchEdge in selectedSketchEdges)
                    EdgeIDs.Add(sketchEdge.UniqueGUID);
            }
        }
        #endregion
    }
}

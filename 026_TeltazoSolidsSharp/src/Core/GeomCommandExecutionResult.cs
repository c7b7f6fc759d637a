/*
 * Reports a geometry command's outcome: the operation types it ran, an optional new selection, and
 * a list of created objects that is made on first read.
 */
namespace Teltazo.SolidsSharp.Core
{
    public class GeomCommandExecutionResult
    {
        private IwTArray<object> m_newObjectsCreated;

        public GeomOperationTypes OperationTypes { get; private set; }

        public object NewSelection { get; set; }

        public IwTArray<object> NewObjectsCreated
        {
            get
            {
                m_newObjectsCreated ??= new IwTArray<object>();
                return m_newObjectsCreated;
            }
        }

        public GeomCommandExecutionResult(GeomOperationTypes operationTypes)
        {
            NewSelection = null;
            OperationTypes = operationTypes;
        }

        public static GeomCommandExecutionResult NoChange
        {
            // Builds a new instance on every access, so a caller that changes it cannot affect
            // other callers.
            get { return new GeomCommandExecutionResult(GeomOperationTypes.None); }
        }
    }
}

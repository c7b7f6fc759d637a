using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Mesh;

namespace Teltazo.SubCommands
{
    /// <summary>
    /// Mesh state is saved by hand in WriteToDB and ReadFromDB, so the mesh and temporary stack
    /// fields are marked NonSerialized.
    /// </summary>
    [Serializable]
    [PersistedContract("psiw.subcommands.meshexecutive", 1)]
    [PersistedCustomData(1)]
    public class MeshExecutive : AbstractExecutive
    {
        [NonSerialized]
        protected CommandStack m_temporaryCommandStack = null;
        [NonSerialized]
        private IwMesh m_mesh = null;

        [field: PersistedField(1)]
        public bool KeepCommandStack { get; set; }

        /// <summary>
        /// The mesh itself is the top-level object, so this returns null while no mesh is assigned.
        /// </summary>
        public override IwAObject GetTopLevelObject()
        {
            return Mesh;
        }

        public override AbstractTopologySelection CreateSelection(TopologyType selectionType)
        {
            return AbstractMeshSelection.CreateSelection(this, selectionType);
        }

        public override AbstractTopologySelection CreateSelection(IIdentifiable subObject)
        {
            return AbstractMeshSelection.CreateSelection(this, subObject);
        }

        public IwMesh Mesh
        {
            //important to Implement get to return a valid object if required during Initialize()
            get
            {
                return m_mesh;
            }
            // Assigning a mesh takes ownership: the previous mesh is disposed unless the same
            // instance is assigned again, so callers must not keep using a replaced mesh.
            set
            {
                if (m_mesh != null && !ReferenceEquals(m_mesh, value))
                    m_mesh.Dispose();
                m_mesh = value;
                if (m_mesh != null)
                {
                    // Every held mesh is given a face group container, so code reading the mesh
                    // never sees it missing.
                    if (m_mesh.FaceGroupContainer == null)
                    {
                        m_mesh.FaceGroupContainer = new MeshFaceGroupContainer(m_mesh);
                    }
                    // The bounding box is refreshed on every non-null assignment so
                    // LocalBoundingBox always matches the held mesh.
                    var bbox = m_mesh.GetOrCalculateBoundingBox(true, true);
                    LocalBoundingBox = bbox;
                }
            }
        }

        /// <summary>
        /// Mesh must not be null here, since the bounding box is read from it straight after
        /// assignment.
        /// </summary>
        public MeshExecutive(GraphNode Owner, IwMesh mesh) : this(Owner)
        {
            Mesh = mesh;
            // This recomputes the box with both flags false, replacing the one the setter stored
            // with flags true.
            this.LocalBoundingBox = Mesh.GetOrCalculateBoundingBox(false, false);
        }

        public MeshExecutive(GraphNode owner) : base(owner)
        {
            CommandStack = new CommandStack(this);
            CurrentSelection = null; // Initially we don't select anything

        }

        public override TopologyType GetSubObjectTypeOfIIdentifiable(IIdentifiable idObj)
        {
            if (idObj is IwMeshFace)
                return TopologyType.Face;
            else
                return TopologyType.Unknown;
        }

        protected override void Dispose(bool disposing)
        {
            if (!this.IsDisposed)
            {
                if (disposing)
                {
                    if (m_mesh != null)
                        m_mesh.Dispose();
                }
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Layout is base data, a marker, a presence flag, the mesh and its face group container if
        /// present, then a second marker. ReadFromDB must read in exactly this order.
        /// </summary>
        public override void WriteToDB(IwDatabaseIO db)
        {
            base.WriteToDB(db);

            db.SavePosition();
            if (m_mesh != null)
            {
                db.WriteBoolean(true);
                m_mesh.WriteToDB(IwMesh.CurrentVersion,db);
                IwAObject.WriteObjectToDB(m_mesh.FaceGroupContainer, db);
            }
            else
            {
                db.WriteBoolean(false);
            }
            db.SavePosition();
        }

        public override void ReadFromDB(IwDatabaseIO db, object topObj, object relationIndicesDictionary, IwTArray<IwAttribute> attributeIndexArray)
        {
            base.ReadFromDB(db, topObj, relationIndicesDictionary,attributeIndexArray);

            // Each ValidatePosition checks one SavePosition marker written by WriteToDB.
            db.ValidatePosition();
            {
                bool doesValueExist;
                db.ReadBoolean(out doesValueExist);
                if (doesValueExist==true)
                {
                    // The field is set directly, bypassing the setter, so no bounding box is set
                    // up and no earlier mesh is disposed here. The face group container is read
                    // with its groups and given its mesh, which is runtime-only.
                    m_mesh = new IwMesh();
                    m_mesh.ReadFromDB(IwMesh.CurrentVersion, db);
                    m_mesh.FaceGroupContainer = (MeshFaceGroupContainer)IwAObject.ReadObjectFromDB(db);
                    m_mesh.FaceGroupContainer.OwningMesh = m_mesh;
                }
                else
                {
                    m_mesh = null;
                }
            }
            db.ValidatePosition();
        }
    }
}

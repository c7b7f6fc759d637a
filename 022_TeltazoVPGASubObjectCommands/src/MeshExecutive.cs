using System;
using System.Runtime.Serialization;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Brep;
using Teltazo.VPGAGraphManager;
using GlobalFramework;

namespace Teltazo.VPGASubObjectCommands
{
    /// <summary>
    /// Executive that owns one IwMesh and its command stack, and disposes the mesh when it is
    /// disposed.
    /// </summary>
    [Serializable]
    public class MeshExecutive : AbstractExecutive
    {
        private IwMesh m_mesh;

        /// <summary>
        /// When enabled, the undo stack will be kept on serialize.
        /// </summary>
        public bool KeepCommandStack { get; set; }

        /// <summary>
        /// For multi-part objects, you
        /// should return the root object for 
        /// computing the bounding box.
        /// </summary>
        public override IwAObject GetTopLevelObject()
        {
            return this.Mesh;
        }

        public IwMesh Mesh
        {
            get { return m_mesh; }
            set { m_mesh = value; }
        }

        public override IwExtent3d LocalBoundingBox
        {
            get { return m_localBoundingBox; }
            set { m_localBoundingBox = value; }
        }

        private IwExtent3d m_localBoundingBox;

        /// <summary>
        /// Construct a MeshExecutive
        /// </summary>
        /// <param name="owner">The Node which owns this Executive</param>
        /// <param name="mesh">The IwMesh</param>
        public MeshExecutive(Node owner, IwMesh mesh)
            : this(owner)
        {
            this.Mesh = mesh; 
            // The bounding box is taken once here; assigning Mesh later does not refresh it.
            this.LocalBoundingBox = this.Mesh.GetOrCalculateBoundingBox(false, false);
        }

        public MeshExecutive(Node owner) : base(owner)
        {
            // Every constructor chain reaches this one, so CommandStack is never null after
            // construction.
            this.CommandStack = new CommandStack(this);
            this.CurrentSelection = null;
        }

        /// <summary>
        /// The source sketch is not read; the executive starts with an empty mesh.
        /// </summary>
        public MeshExecutive(Node owner, SketchExecutive source) : this(owner)
        {
            this.Mesh = new IwMesh();
        }

        public override IIdentifiableContainer IdObjectContainer { get { return Mesh; } }

        protected override void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    // The mesh is disposed only on an explicit Dispose, never from the finalizer
                    // path.
                    if (this.m_mesh != null)
                    {
                        this.m_mesh.Dispose();
                    }
                }

                // Must explicitly call IwObject.Dispose(disposing) before returning.
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Called before we serialize the object. We take the opportunity to push the temporary command
        /// stack into a save location for later use.
        /// </summary>
        /// <param name="sc"></param>
        [OnSerializing]
        private void OnSerializingInit(StreamingContext sc)
        {
            // Unless KeepCommandStack is set, the live undo stack is swapped for an empty one so
            // that it is not written out.
            if (!this.KeepCommandStack && this.CommandStack != null)
            {
                this.m_temporaryComandStack = this.CommandStack;
                this.CommandStack = new CommandStack(this);
            }
        }

        /// <summary>
        /// We want to run this callback once we are done with serialization, which
        /// will give us a chance to reload the undo stack.
        /// </summary>
        /// <param name="sc"></param>
        [OnSerialized]
        private void OnSerializedInit(StreamingContext sc)
        {
            // Runs after writing completes: the empty placeholder stack is disposed and the saved
            // stack is put back, so undo history survives a save.
            if (this.m_temporaryComandStack != null)
            {
                if (this.CommandStack != null)
                {
                    this.CommandStack.Dispose();
                }
                this.CommandStack = this.m_temporaryComandStack;
                this.m_temporaryComandStack = null;
            }
        }
    }
}

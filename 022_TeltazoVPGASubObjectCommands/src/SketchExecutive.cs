/*
 * Holds an IwSketch for an executive and keeps its local bounding box in step with it. Assigning
 * Sketch disposes the previous sketch and stores the new one; if the new one is not null, it also
 * recalculates the box. Each constructor first creates a command stack and sets the current
 * selection to null, then assigns any sketch. Dispose releases the sketch it holds.
 */
using System;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Brep;
using Teltazo.VPGAGraphManager;
using GlobalFramework;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public class SketchExecutive : AbstractExecutive
    {
        public override IwAObject GetTopLevelObject()
        {
            return this.Sketch;
        }

        public IwSketch Sketch
        {
            // Assigning null disposes the old sketch but leaves LocalBoundingBox at its last
            // value.
            set
            {
                if (this.m_sketch != null)
                {
                    this.m_sketch.Dispose();
                }

                this.m_sketch = value;

                if (this.m_sketch != null)
                {
                    IwExtent3d bbox = new IwExtent3d();
                    this.m_sketch.CalculateBoundingBox(ref bbox, false);
                    this.LocalBoundingBox = bbox;
                }
            }

            get
            {
                return this.m_sketch;
            }
        }

        public override IwExtent3d LocalBoundingBox
        {
            get { return m_localBoundingBox; }
            set { m_localBoundingBox = value; }
        }

        public override IIdentifiableContainer IdObjectContainer { get { return Sketch; } }

        public SketchExecutive(Node owner, IwSketch sketch) : this(owner)
        {
            this.Sketch = sketch;
        }

        public SketchExecutive(Node owner) : base(owner)
        {
            this.CommandStack = new CommandStack(this);
            this.CurrentSelection = null;
        }

        public SketchExecutive(Node owner, SketchExecutive source) : this(owner)
        {
            // Starts from a new empty sketch, so the bounding box is computed from that sketch.
            this.Sketch = new IwSketch();
        }

        protected override void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    if (this.Sketch != null)
                    {
                        this.Sketch.Dispose();
                        // The field is cleared directly instead of through the setter, which would
                        // dispose the sketch a second time.
                        this.m_sketch = null;
                    }
                }

                // Must explicitly call IwObject.Dispose(disposing) before returning.
                base.Dispose(disposing);
            }
        }

        private IwSketch m_sketch;
        private IwExtent3d m_localBoundingBox;
    }
}

/*
 * Defines a graph node that stands in for another geometric object and exposes two kinds of
 * children: a geometry object and a top-level command. The reference constructor registers the
 * source object as an input and copies its bounding box, placements, scale, colour and vertex
 * visibility, so the node starts with the source's extent and pose. Its own mesh, render, edit and
 * copy overrides produce nothing. Its picking, ray and box-selection overrides report no hit, so
 * it is never selected directly.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SubCommands;



namespace Teltazo.VPGATopLevelObjects
{
    [Serializable]
    [PersistedContract("psiw.vpgatoplevelobjects.vpgauserobject", 1)]
    public class VPGAUserObject : AbsGeometricObject
    {
        #region Public Properties

        public VPGAGeometryObject Geometry
        {
            get
            {
                if (Children != null)
                {
                    // Only the first child that is not a command is considered: if that child is
                    // not a VPGAGeometryObject, the cast yields null even when a later child is
                    // one.
                    foreach (GraphNode obj in Children)
                    {
                        if (!(obj is AbstractTopLevelCommand))
                            return obj as VPGAGeometryObject;
                    }
                }

                return null;
            }
        }

        public AbstractTopLevelCommand Command
        {
            get
            {
                if (Children != null)
                {
                    // Returns the first command child found, e.g. children [geometry, command]
                    // yield the second; null when there are no children or none is a command.
                    foreach (GraphNode obj in Children)
                    {
                        if (obj is AbstractTopLevelCommand)
                            return obj as AbstractTopLevelCommand;
                    }
                }

                return null;
            }
        }

        #endregion Public Properties

        #region Public Methods

        public override void TransformGeometry(IwAxis2Placement placement)
        {
            IwAssert.Fails();
        }

        #endregion Public Methods

        #region Constructors

        public VPGAUserObject(GraphNode parent)
            : base(parent)
        {
        }

        public VPGAUserObject(GraphNode parent, AbsGeometricObject objectBeingReferenced)
            : base(parent)
        {
            // The source must not be null, because its properties are read right after it is added
            // as an input.
            AddInput(objectBeingReferenced);

            RefExecutive refExecutive = new RefExecutive(this);

            LocalBoundingBox = objectBeingReferenced.LocalBoundingBox;
            NodePivotPlacement = objectBeingReferenced.NodePivotPlacement;
            NodePlacement = objectBeingReferenced.NodePlacement;
            NodeScale = objectBeingReferenced.NodeScale;
            ObjectColor = objectBeingReferenced.ObjectColor;
            HideVertices = objectBeingReferenced.HideVertices;
        }
        #endregion Constructors

        #region Methods

        public override void UpdateMeshes()
        {
        }

        public override AbsGeometricObject Copy()
        {
            return null;
        }

        public void UpdateMeshesInternal()
        {
        }

        public override void Render(Viewport viewport)
        {
        }

        public override bool RayFire(IwVector3d rayPoint, IwVector3d rayVector, out SelectionHit rayHit)
        {
            // The out parameter still gets a default hit so callers can read it after the false
            // result.
            rayHit = new SelectionHit();

            return false;
        }

        public override void SetAllMeshesAttributes(bool staticMeshModified = true)
        {
        }

        public override bool Pick(TopologyType subObjType, int x, int y)
        {
            return false;
        }

        public override bool IsInsideOf(IwPseudoBox box, bool fullyInside)
        {
            return false;
        }

        public override bool Pick(IwSubObjectFilterType subObjFilter, int x, int y)
        {
            return false;
        }

        public override bool Pick(int screenX, int screenY, IwSubObjectFilterType pickingFilter)
        {
            return false;
        }

        public override bool Pick(int screenX, int screenY, AbsGeometricObject objectToHilight = null)
        {
            return false;
        }

        public override IwPseudoBox CreateWorldSpacePseudoBox(int x, int y, int x2, int y2)
        {
            // Returns an empty box whatever the screen rectangle is.
            return new IwPseudoBox();
        }

        public override void Edit(EditOptionsFlags options = EditOptionsFlags.None)
        {
        }

        public override string ToString()
        {
            string name = "User Obj";

            // Produces text such as "User Obj: <guid> <Name>", with the unique GUID before the
            // node name.
            return name + ": " + UniqueGUID.ToString() + " " + Name;
        }
        #endregion Methods
    }
}

/*
 * Holds one node of a pointer-linked bounding volume hierarchy: its box, sphere fields, parent,
 * two children, owning tree and the objects stored in it. A node is a leaf when its first child is
 * null, and GetChild maps indices 0 and 1 to the two children. The static slab test decides
 * whether a ray meets an axis-aligned box before the ray's closest recorded hit, so callers can
 * skip subtrees that cannot hold a nearer hit.
 */
using System;
using Teltazo.SolidsSharp.Core;
namespace Teltazo.SolidsSharp.Performance
{
    public class IwBVHTreeNode : IDisposable
    {
        public IwTArray<IwBVHObject> m_objectsInNode;
        public IwBVHTree m_tree;
        public IwBVHTreeNode m_parent;
        public IwBVHTreeNode m_child1;
        public IwBVHTreeNode m_child2;
        public IwExtent3d m_bBox;
        public IwVector3d m_center;
        public double m_radius;
        public int m_maxDiffAxis;
        public int m_firstNodeToTraverse;
        public int m_index;
        public IwBVHTreeNode()
        {
        }

        /// <summary>
        /// Only the managed path does any work, and it releases only this node's object list;
        /// children, parent and tree are not disposed here, so each node has to be disposed on its
        /// own.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (m_objectsInNode != null)
                    m_objectsInNode.Dispose();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Keeps a parameter interval that starts as [0, ClosestHitParameter] and clips it against
        /// the two planes of each axis in turn, returning false as soon as the interval is empty. A
        /// box lying wholly behind the origin, or beyond the nearest hit found so far, is therefore
        /// rejected.
        /// </summary>
        public static bool DoesRayIntersectBBox(IwBVHRay ray, ref IwExtent3d bbox)
        {
            double tNear = 0;
            double tFar = ray.ClosestHitParameter;
            int ePosNegX = ray.PosNegX;
            IwVector3d MinMax_X0 = bbox.Min;
            IwVector3d MinMax_X1 = bbox.Max;
            IwVector3d RayOrigin = ray.Origin;
            IwVector3d invVector = ray.InvVector;
            // A zero component means the ray runs parallel to the x planes, so it can only meet
            // the box if its origin lies between them; this branch also keeps the inverse
            // component out of the arithmetic.
            if (ray.Vector.x == 0)
            {
                if (RayOrigin.x < MinMax_X0.x || RayOrigin.x > MinMax_X1.x)
                {
                    return false;
                }
            }
            else
            {
                double t1X;
                double t2X;
                // With PosNegX 0 the min plane gives the entry parameter; otherwise the planes are
                // swapped. Example: origin x 0, direction x 2 (inverse 0.5), box x 4 to 10 gives
                // t1X 2 and t2X 5.
                if (ePosNegX == 0)
                {
                    t1X = (MinMax_X0.x - RayOrigin.x) * invVector.x;
                    t2X = (MinMax_X1.x - RayOrigin.x) * invVector.x;
                }
                else
                {
                    t1X = (MinMax_X1.x - RayOrigin.x) * invVector.x;
                    t2X = (MinMax_X0.x - RayOrigin.x) * invVector.x;
                }
                // Entry takes the largest value seen so far and exit the smallest, so the interval
                // is the overlap of all slabs checked so far.
                if (t1X > tNear)
                {
                    tNear = t1X;
                }
                if (t2X < tFar)
                {
                    tFar = t2X;
                }
                // Continuing the example, a closest hit at 1.5 caps tFar at 1.5, which is below
                // tNear 2, so the box is missed. Equal values pass, so a ray grazing an edge
                // counts as a hit.
                if (tFar < tNear)
                {
                    return false;
                }
            }
            // The y and z axes repeat the same steps on the shared tNear and tFar.
            int ePosNegY = ray.PosNegY;
            if (ray.Vector.y == 0)
            {
                if (RayOrigin.y < MinMax_X0.y ||
                    RayOrigin.y > MinMax_X1.y)
                {
                    return false;
                }
            }
            else
            {
                double t1Y;
                double t2Y;
                if (ePosNegY == 0)
                {
                    t1Y = (MinMax_X0.y - RayOrigin.y) * invVector.y;
                    t2Y = (MinMax_X1.y - RayOrigin.y) * invVector.y;
                }
                else
                {
                    t1Y = (MinMax_X1.y - RayOrigin.y) * invVector.y;
                    t2Y = (MinMax_X0.y - RayOrigin.y) * invVector.y;
                }
                if (t1Y > tNear)
                {
                    tNear = t1Y;
                }
                if (t2Y < tFar)
                {
                    tFar = t2Y;
                }
                if (tFar < tNear)
                {
                    return false;
                }
            }
            int ePosNegZ = ray.PosNegZ;
            if (ray.Vector.z == 0)
            {
                if (RayOrigin.z < MinMax_X0.z ||
                    RayOrigin.z > MinMax_X1.z)
                {
                    return false;
                }
            }
            else
            {
                double t1Z;
                double t2Z;
                if (ePosNegZ == 0)
                {
                    t1Z = (MinMax_X0.z - RayOrigin.z) * invVector.z;
                    t2Z = (MinMax_X1.z - RayOrigin.z) * invVector.z;
                }
                else
                {
                    t1Z = (MinMax_X1.z - RayOrigin.z) * invVector.z;
                    t2Z = (MinMax_X0.z - RayOrigin.z) * invVector.z;
                }
                if (t1Z > tNear)
                {
                    tNear = t1Z;
                }
                if (t2Z < tFar)
                {
                    tFar = t2Z;
                }
                if (tFar < tNear)
                {
                    return false;
                }
            }
            // Every axis left a non-empty interval, so the ray enters the box before its closest
            // recorded hit.
            return true;
        }
        /// <summary>
        /// Only the first child is checked, so a node with only a second child still counts as a
        /// leaf.
        /// </summary>
        public bool IsLeaf()
        {
            if (m_child1 == null)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Any index other than 0 or 1 triggers IwAssert.Fails and yields null.
        /// </summary>
        public IwBVHTreeNode GetChild(int index)
        {
            if (index == 0)
                return m_child1;
            if (index == 1)
                return m_child2;
            IwAssert.Fails();
            return null;
        }
        public IwTArray<IwBVHObject> GetObjectsInNode()
        {
            return m_objectsInNode;
        }
        /// <summary>
        /// Draws this node's box and switches to cyan before walking a leaf's objects.
        /// </summary>
        public void Draw()
        {
            m_bBox.Draw();
            if( this.IsLeaf() )
            {
                Gfx.Cyan();
                foreach (IwBVHObject obj in this.GetObjectsInNode())
                {
                }
            }
        }
    }
}

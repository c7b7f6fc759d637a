/*
 * Provides the shared helpers that the selection wrappers use: reducing many objects to one common
 * value, writing one value to every object, and gathering brep objects from the current selection.
 * Both gather methods start from the executive's selected nodes, then the container's edit object,
 * and walk children depth-first. All roots share one set of visited GUIDs, so each node is handled
 * once. One gather resolves reference nodes to their brep target; the other keeps the reference
 * node itself. Both return an empty array when there is no open context or object executive.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SubCommands;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Teltazo.VPGATopLevelObjects
{
    public abstract class AbstractObjectSelection
    {
        protected delegate S Getter<S, T>(T instance);
        /// <summary>
        /// Returns the first object's value when every object matches it (compared with Equals),
        /// and null when the array is empty or any value differs. For example, values 2, 2, 3 give
        /// null, and values 2, 2 give 2. The first object is compared against itself, which always
        /// matches.
        /// </summary>
        protected static S? GetCommonValue<S, T>(IwTArray<T> objs, Getter<S, T> getter) where S : struct
        {
            S? v = null;
            if (objs.Size > 0)
            {
                v = getter(objs.First());
                foreach (T obj in objs)
                {
                    S val = getter(obj);
                    if (!val.Equals(v.Value))
                    {
                        v = null;
                        break;
                    }
                }
            }
            return v;
        }

        protected static IwTArray<VPGABrepObject> GetSelectedBrepObjectsIncludingDescendants()
        {
            IwTArray<VPGABrepObject> brepObjects = new IwTArray<VPGABrepObject>();
            if (Global.OpenContext == null || Global.OpenContext.ObjectExec == null)
            {
                return brepObjects;
            }

            // One visited set is shared by every root, so the edit object or a node inside two
            // selected subtrees is walked only once.
            HashSet<Guid> visited = new HashSet<Guid>();
            foreach (GraphNode selectedNode in Global.OpenContext.ObjectExec.GetSelectedNodes())
            {
                CollectBrepObjects(selectedNode, brepObjects, visited);
            }

            // The null-conditional skips the edit object when there is no graphic container,
            // instead of throwing.
            AbsGeometricObject editObj = Global.OpenContext.GraphicObjContainer?.EditObject;
            if (editObj != null)
            {
                CollectBrepObjects(editObj, brepObjects, visited);
            }

            return brepObjects;
        }

        protected static IwTArray<AbsGeometricObject> GetSelectedBrepDisplayObjectsIncludingDescendants()
        {
            IwTArray<AbsGeometricObject> brepObjects = new IwTArray<AbsGeometricObject>();
            if (Global.OpenContext == null || Global.OpenContext.ObjectExec == null)
            {
                return brepObjects;
            }

            HashSet<Guid> visited = new HashSet<Guid>();
            foreach (GraphNode selectedNode in Global.OpenContext.ObjectExec.GetSelectedNodes())
            {
                CollectBrepDisplayObjects(selectedNode, brepObjects, visited);
            }

            AbsGeometricObject editObj = Global.OpenContext.GraphicObjContainer?.EditObject;
            if (editObj != null)
            {
                CollectBrepDisplayObjects(editObj, brepObjects, visited);
            }

            return brepObjects;
        }

        private static void CollectBrepObjects(GraphNode node, IwTArray<VPGABrepObject> result, HashSet<Guid> visited)
        {
            // HashSet.Add returns false for a GUID already seen, which stops repeat visits and
            // ends the recursion on any cycle.
            if (node == null || !visited.Add(node.UniqueGUID))
            {
                return;
            }

            // Temporary breps are not collected, but the walk still goes on into their children
            // below.
            if (node is VPGABrepObject brep && !(node is VPGATemporaryBrepObject))
            {
                result.AddUnique(brep);
            }
            else if (node is VPGAReferenceObject reference &&
                     reference.ObjectBeingReferenced is VPGABrepObject referencedBrep)
            {
                // A reference contributes the brep it points to, not the reference node.
                result.AddUnique(referencedBrep);
            }

            // Children are walked whether or not this node matched, so breps nested under any kind
            // of node are found.
            if (node.Children != null)
            {
                foreach (GraphNode child in node.Children)
                {
                    CollectBrepObjects(child, result, visited);
                }
            }
        }

        private static void CollectBrepDisplayObjects(GraphNode node, IwTArray<AbsGeometricObject> result, HashSet<Guid> visited)
        {
            if (node == null || !visited.Add(node.UniqueGUID))
            {
                return;
            }

            if (node is VPGABrepObject brep && !(node is VPGATemporaryBrepObject))
            {
                result.AddUnique(brep);
            }
            else if (node is VPGAReferenceObject reference &&
                     reference.ObjectBeingReferenced is VPGABrepObject)
            {
                // Unlike CollectBrepObjects, this keeps the reference node and not its target.
                result.AddUnique(reference);
            }

            if (node.Children != null)
            {
                foreach (GraphNode child in node.Children)
                {
                    CollectBrepDisplayObjects(child, result, visited);
                }
            }
        }


        protected delegate void Setter<S, T>(T instance, S value);
        /// <summary>
        /// A null value does nothing, so passing back the null that GetCommonValue returns for
        /// mixed values leaves each object unchanged.
        /// </summary>
        protected static void SetValues<S, T>(IwTArray<T> objs, S? value, Setter<S, T> setter) where S : struct
        {
            if (value.HasValue)
            {
                foreach (T obj in objs)
                {
                    setter(obj, value.Value);
                }
            }
        }
    }
}

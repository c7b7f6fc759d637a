/*
 * Holds EdgeLoop objects in a TreeBag; LoopCount reports how many the bag currently holds.
 */
namespace Adjacency {
    using Teltazo.SolidsSharp.Core;
    using Teltazo.SolidsSharp.Sorting;
    
    internal sealed class LoopCollection : IwAObject {
        internal TreeBag<EdgeLoop> Loops = new TreeBag<EdgeLoop>();
        
        internal int LoopCount {
            get {
                return Loops.Count;
            }
        }
    }
}

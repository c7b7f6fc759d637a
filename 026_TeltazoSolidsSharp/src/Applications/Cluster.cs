/*
 * Declares a class that holds one private, initially empty array of integers.
 */
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Applications
{
    class Cluster
    {
        IwTArray<int> FacesInCluster = new IwTArray<int>();
    }
}

/*
 * Answers each sewing query the same way: whichever two topology elements and distance are passed
 * in, it reports a maximum distance of zero and keeps the first element.
 */
using Teltazo.SolidsSharp.Core;
using System;

namespace Teltazo.SolidsSharp.BrepOperations
{
    public class IwFastSewCallback : IwSewCallBack
    {
        public IwFastSewCallback()
        {
        }

        ~IwFastSewCallback()
        {
        }

        public override void SelectTopologyToKeep(IwTopology cpTopologyElement1, IwTopology cpTopologyElement2, double dDistBetween, out double rdMaxDistance, out Boolean rbKeepElement1)
        {

            rdMaxDistance = 0.0;
            rbKeepElement1 = true; 

        }
    }
}

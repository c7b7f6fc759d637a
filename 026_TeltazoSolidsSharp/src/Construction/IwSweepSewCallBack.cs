/*
 * Decides, during sewing, which of two matching topology elements survives, using the same-element
 * mappings of the IwTopologySweep given to the constructor. SelectTopologyToKeep looks up both
 * elements in the to-same and from-same mappings and keeps the one that has an entry, checking
 * to-same first. A pair linked to each other through to-same is unlinked, and the survivor is
 * mapped to itself.
 */
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Construction {
    public class IwSweepSewCallBack : IwSewCallBack {
		/// <summary>
		/// The sweep whose mappings SelectTopologyToKeep both reads and edits.
		/// </summary>
		private IwTopologySweep mpTopologySweep;

        /// <summary>
        /// Initializes a new instance of the IwSweepSewCallBack class.
        /// </summary>
		public IwSweepSewCallBack(IwTopologySweep pTopologySweep) {
			mpTopologySweep = pTopologySweep;
		}

		public override void SelectTopologyToKeep(IwTopology pTopologyElement1, IwTopology pTopologyElement2,
													double dDistBetween, out double rdMaxDistance, out bool rbKeepElement1) {
			// By default element 1 is kept, and the measured distance is accepted as the maximum;
			// rdMaxDistance is not changed afterwards.
			rbKeepElement1 = true;
			rdMaxDistance = dDistBetween;

			IwTopology paOldTopology1 = pTopologyElement1;
			IwTopology paOldTopology2 = pTopologyElement2;
			IwTopology poMatchingInSamePriv1 = mpTopologySweep.GetToSamePriv(paOldTopology2);
			IwTopology poMatchingFromSamePriv1 = mpTopologySweep.GetToSamePriv(paOldTopology1);
			IwTopology poMatchingInSecondSamePriv1 = mpTopologySweep.GetFromSamePriv(paOldTopology2);
			IwTopology poMatchingFromSecondSamePriv1 = mpTopologySweep.GetFromSamePriv(paOldTopology1);

			// Both elements having to-same entries is treated as a failure.
			if (poMatchingFromSamePriv1 != null) {
				if (poMatchingInSamePriv1 != null) { IwAssert.Fails(); }
			}

			// Only element 2 has a to-same entry, so element 2 survives. If that entry points at
			// element 1, both mapping entries are removed and element 2 is recorded as the same as
			// itself.
			if ((poMatchingInSamePriv1 != null) && (poMatchingFromSamePriv1 == null)) {
				if (poMatchingInSamePriv1 == paOldTopology1) {
					IwAssert.IsTrue(poMatchingFromSecondSamePriv1 == paOldTopology2);
					mpTopologySweep.RemoveFromToSamePriv(paOldTopology2);
					mpTopologySweep.RemoveFromFromSamePriv(paOldTopology1);
					mpTopologySweep.SetSame(pTopologyElement2, pTopologyElement2);
				}
				rbKeepElement1 = false;
			}

			// This mirrors the case above: only element 1 has a to-same entry, and element 1
			// survives.
			if ((poMatchingFromSamePriv1 != null) && (poMatchingInSamePriv1 == null)) {
				if (poMatchingFromSamePriv1 == paOldTopology2) {
					IwAssert.IsTrue(poMatchingInSecondSamePriv1 == paOldTopology1);
					mpTopologySweep.RemoveFromToSamePriv(paOldTopology1);
					mpTopologySweep.RemoveFromFromSamePriv(paOldTopology2);
					mpTopologySweep.SetSame(pTopologyElement1, pTopologyElement1);
				}
				rbKeepElement1 = true;
			}

			// If either poMatchingInSamePriv1 or poMatchingFromSamePriv1 are non-NULL, we're par for the course
			if ((poMatchingFromSamePriv1 != null) || (poMatchingInSamePriv1 != null)) { return; }

			// With no to-same entries, the from-same mapping decides. Both present fails;
			// otherwise the element with an entry is kept, and with neither, element 1 stays.
			if ((poMatchingFromSecondSamePriv1 != null) && (poMatchingInSecondSamePriv1 != null)) {
				IwAssert.Fails();
			}

			if ((poMatchingFromSecondSamePriv1 == null) && (poMatchingInSecondSamePriv1 != null)) {
				rbKeepElement1 = false;
			}

			if ((poMatchingFromSecondSamePriv1 != null) && (poMatchingInSecondSamePriv1 == null)) {
				rbKeepElement1 = true;
			}
        }
	}
}

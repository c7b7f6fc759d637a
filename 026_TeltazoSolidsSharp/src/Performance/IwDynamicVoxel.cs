/*
 * Grid cell that owns an element list, which stays null until the grid first inserts an element
 * into it.
 */
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Performance
{
    public class IwDynamicVoxel
    {
        // List of elements found inside my voxel.
        public IwTArray<IwDynamicGridElement> m_pElements;
    
        public IwDynamicVoxel() 
        {
        }

        public void Init(IwDynamicGrid pGrid)
        {
            m_pElements = null;
        }
    }
}

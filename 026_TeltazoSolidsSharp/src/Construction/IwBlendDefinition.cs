using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.SolidsSharp.Construction
{
    /// <summary>A description of a surface blend.</summary>
    public class IwBlendDefinition : IwAObject
    {
        // member variables ==============================================
        public IwSurfaceBlendExec m_pExec;

        /// <summary>
        /// Sides add themselves here from their own constructor.
        /// </summary>
        public IwTArray<IwSideStepOff> m_vSides = new IwTArray<IwSideStepOff>();

        /// <summary>List of new surfaces created.</summary>
        /// <remarks>Usually just one surface is created, but if there are 
        /// derivative discontinuities the system may take measures to adapt.
        /// In these cases it may create two or more surfaces to accommodate 
        /// this.</remarks>
        public IwTArray<IwSurface> m_vBlendSurfaces = new IwTArray<IwSurface>();

        /// <summary>Initializing constructor.</summary>
        /// <param name="pExec">blending exec object</param>
        public IwBlendDefinition(IwSurfaceBlendExec pExec)
        {
            m_pExec = pExec;

            // A definition adds itself to the exec's list on construction, so a discarded one has
            // to be removed from that list by hand.
            m_pExec.m_vBlendDefs.Add(this);
        }
    }
}

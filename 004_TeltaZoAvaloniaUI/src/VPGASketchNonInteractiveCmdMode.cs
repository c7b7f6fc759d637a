using System.Linq;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Sketch;

namespace Teltazo.AvaloniaUI
{
    /// <summary>
    /// The base abstract class that all Sketching Command Modes derive from.
    /// </summary>
    public abstract class VPGASketchNonInteractiveCmdMode : AbstractSubObjectCommandMode
    {
        //-----------------------------------------------------------------------------
        #region Properties

        #endregion
        
        //-----------------------------------------------------------------------------
        #region Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        protected VPGASketchNonInteractiveCmdMode()
            : base()
        {
        }

        #endregion
    }
}

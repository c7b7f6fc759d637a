namespace Teltazo.SolidsSharp.Core
{
    /// <summary>
    /// Provides the tick callback for a time loop.
    /// </summary>
    public class IwTimerCallback
    {
        /// <summary>
        /// Constructor for callback helper.
        /// </summary>
        public IwTimerCallback()
        {
        }
        /// <summary>
        /// Used for calling back timer processes.
        /// </summary>
        /// <param name="lNum">The current time in the loop.</param>
        /// <param name="lTotal">The total number of time.</param>
        /// <param name="bAbort">If true, the program needs to abort.</param>
        public virtual void TickTime(int lNum, int lTotal, out bool bAbort)
        {
            // Default never aborts; subclasses set bAbort to stop a long loop.
            bAbort = false;
        }
    }
}

namespace Teltazo.SketchingKernel
{
    /// <summary>
    /// Enumerated values to describe information the Sketcher SDK needs to tell to
    /// the MatchingInterface.
    /// </summary>
    public enum IwSketchNotifyMessage
    {
        /// <summary>
        /// Values are explicit, so they stay fixed even if members are reordered.
        /// </summary>
        AddSketchPoint = 0,

        RemoveSketchPoint = 1,

        UpdateSketchPoint = 2,
    }
}

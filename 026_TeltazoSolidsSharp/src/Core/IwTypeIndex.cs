namespace Teltazo.SolidsSharp.Core
{
    /// <summary>
    /// Attribute ids of kernel attribute types, as passed to FindAttribute.
    /// </summary>
    public enum IwTypeIndex
    {
        /// <summary>
        /// The tag attribute that carries an edge's identifier (id 113, the id the sketch code
        /// removes from a curve before giving it a new edge tag).
        /// </summary>
        IW_TA_EID_TAG = 113
    }
}

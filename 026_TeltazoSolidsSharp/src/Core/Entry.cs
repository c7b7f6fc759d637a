namespace Teltazo.SolidsSharp.Core
{
    /// <summary>
    /// Strongly typed entry class to make it easier to add FilterData entries
    /// </summary>
    public class Entry
    {
        /// <summary>
        /// Key/value pair
        /// </summary>
        public string Key;
        /// <summary>
        /// Key/value pair
        /// </summary>
        public object Value;
        /// <summary>
        /// Default constructor
        /// </summary>
        public Entry()
        {
            // Default
        }
        /// <summary>
        /// Key/value constructor
        /// </summary>
        /// <param name="key">Field key</param>
        /// <param name="value">Field value</param>
        public Entry(string key, object value)
        {
            Key = key;
            Value = value;
        }
    }
}

namespace Adjacency
{
    /// <summary>
    /// Holds a single mutable integer value.
    /// </summary>
    internal sealed class ValueHolder
    {
        /// <summary>
        /// The value.
        /// </summary>
        private int storedValue;

        /// <summary>
        /// Initializes a new instance of the <see cref= "ValueHolder" /> class.
        /// </summary>
        /// <param name = "initialValue">The initial value.</param>
        internal ValueHolder(int initialValue)
        {
            // Assigning through the property keeps one write path, so the initial value goes
            // through the same setter as later changes.
            this.Value = initialValue;
        }

        /// <summary>
        /// Gets or sets the value.
        /// </summary>
        /// <value>The value.</value>
        internal int Value
        {
            get => this.storedValue;
            // Any int, including zero and negatives, is stored unchanged.
            set => this.storedValue = value;
        }
    }
}

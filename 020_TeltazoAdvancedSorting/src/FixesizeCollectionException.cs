using System;


namespace Teltazo.SolidsSharp.Sorting {
	/// <summary>
	/// This exception is used to provide exception feedback to a <see cref="FixesizeCollection{T}"/>.
	/// </summary>
	[Serializable]
	public class FixesizeCollectionException : Exception {
		/// <summary>
		/// This constructor is used to create a FixesizeCollectionException.
		/// </summary>
		public FixesizeCollectionException() {
		}

		/// <summary>
		/// This constructor is used to create a FixesizeCollectionException.
		/// </summary>
		/// <param name="message">The message</param>
		public FixesizeCollectionException(string message)
			: base(message) {
		}
	}
}

using System;

namespace Teltazo.SolidsSharp.Core
{
    /// <summary>
    /// The base class for all custom IwSolids exceptions.
    /// </summary>
    public class IwException : ApplicationException
    {
        /// <summary>
        /// Initializes a new instance of this exception.
        /// </summary>
        public IwException() : base() { }

        /// <summary>
        /// Initializes a new instance of this exception.
        /// </summary>
        public IwException(string message) : base(message) { }

        /// <summary>
        /// Initializes a new instance of this exception.
        /// </summary>
        public IwException(string message, Exception inner) : base(message, inner) { }
    }
    /// <summary>
    /// The exception that is thrown if encoutering data that contains
    /// a known rule that is broken or does not fit the rules of 
    /// the service being called.
    /// </summary>
    public class IwInvalidDataException : IwException
    {
        /// <summary>
        /// Initializes a new instance of this exception.
        /// </summary>
        public IwInvalidDataException() : base() { }
        /// <summary>
        /// Initializes a new instance of this exception.
        /// </summary>
        public IwInvalidDataException(string message) : base(message) { }
    }
    /// <summary>
    /// The exception that is thrown if encountering bad data that 
    /// is unexpected and outside of known rule set that might be
    /// a valid calculation type (i.e. imposible mesh generation).
    /// </summary>
    public class IwComputationFailure : IwException
    {
        /// <summary>
        /// Initializes a new instance of this exception.
        /// </summary>
        public IwComputationFailure() : base() { }
        /// <summary>
        /// Initializes a new instance of this exception.
        /// </summary>
        public IwComputationFailure(string message) : base(message) { }
    }
    /// <summary>
    /// User aborted exception, this is a type of IwException
    /// thrown when the user aborted the operation.
    /// </summary>
    public class IwUserAbort : IwException
    {
        /// <summary>
        /// Initializes a new instance of this exception.
        /// </summary>
        public IwUserAbort() : base() { }
        /// <summary>
        /// Initializes a new instance of this exception.
        /// </summary>
        public IwUserAbort(string message) : base(message) { }
    }
}

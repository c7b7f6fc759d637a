#region Using Directives

using System;
using System.Runtime.Serialization;
using Teltazo.SolidsSharp.Core;

#endregion // Using Directives

namespace Teltazo.SubCommands
{
/// <summary>
/// Exception thrown when a SubDCommand#T# class tries to execute but it is invalid for the current state of the SubD object.
/// </summary>
[Serializable]
public sealed class InvalidSubdCommandException<T> : IwException
  where T : AbstractSubObjectCommand
{
  #region Constructors

  public InvalidSubdCommandException(string reason)
    : base(BuildExceptionMessage(reason))
  {
  }

  /// <summary>
  /// The serialized state is ignored, so a deserialized exception carries no message.
  /// </summary>
  public InvalidSubdCommandException(SerializationInfo info, StreamingContext context)
    : base()
  {
  }

  public InvalidSubdCommandException()
    : base()
  {
  }

  public InvalidSubdCommandException(string reason, Exception innerException)
    : base(BuildExceptionMessage(reason), innerException)
  {
  }

  private static string BuildExceptionMessage(string reason)
  {
    // The message names the command type, for example "Command Foo has been requested ...",
    // followed by the reason on a new line.
    return @"Command " + typeof(T).ToString() +
      " has been requested to execute but is invalid in this context:\n" + reason;
  }

  #endregion
}

/// <summary>
/// Exception thrown when some kind of error has occured while trying to execute a SubDCommand#T# class try to execute but it is invalid for the current state of the SubD object.
/// </summary>
[Serializable]
public sealed class SubdCommandExecutionException : IwException
{
  #region Constructors

  public SubdCommandExecutionException(Exception innerException)
    : base(s_errorMessage, innerException)
  {
  }

  public SubdCommandExecutionException(SerializationInfo info, StreamingContext context)
    : base()
  {
  }

  public SubdCommandExecutionException()
    : base()
  {
  }

  public SubdCommandExecutionException(string message, Exception innerException)
    : base(message, innerException)
  {
  }

  #endregion

  #region Private Fields

  private static string s_errorMessage = @"An error was encountered while trying to execute a SubD command. See " +
    @"InnerException for detail.";

  #endregion
}

/// <summary>
/// This exception is meant to be thrown if there is a problem at the user level updating the mesh.  This
/// exception really needs to be refactored with the SolidsSharp topology warning/error/code system,
/// but because we don't have built-in topology error codes, and these exceptions need to be able
/// to be thrown at the user level, we will need to wait until we have more time to refactor this
/// stuff.
/// </summary>
public class MeshUpdateError: IwException {
}

} // Namespace Teltazo.SubCommands

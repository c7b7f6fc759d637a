namespace Teltazo.Imaging;

/// <summary>
/// Specifies the action that was taken as the result of processing an image or 3D model in response to user input.
/// </summary>
/// <remarks>Use this enumeration to determine how an image or model was handled after an operation,
/// such as successful loading, processing, or display.</remarks>
public enum ReturnStatus
{
    /// <summary>
    /// Operation completed successfully.
    /// </summary>
    Success,
    /// <summary>
    /// Operation failed due to a general error.
    /// </summary>
    Failure,
}
/// <summary>
/// Specifies which properties of an object are considered valid for use or processing.
/// </summary>
/// <remarks>Use the InfoFlags values to indicate or determine which aspects of an object, such as program type,
/// gamma, or exposure, are valid in a given context. Combining multiple flags with a bitwise OR operation allows you to
/// specify or test for multiple valid properties simultaneously.</remarks>
public enum InfoFlags
{
    /// <summary>
    /// Indicates that the program type is valid.
    /// </summary>
    RGBE_VALID_PROGRAMTYPE = 1,
    /// <summary>
    /// Indicates that the gamma value is valid.
    /// </summary>
    RGBE_VALID_GAMMA = 2,
    /// <summary>
    /// Indicates that the exposure value is valid.
    /// </summary>
    RGBE_VALID_EXPOSURE = 4,
}

using Robotico.Result.Errors;

namespace PelraNor;

/// <summary>
/// Builds the errors that the graph codecs return.
/// </summary>
internal static class GraphErrors
{
    /// <summary>
    /// Error in the bytes of the container header or of a region.
    /// </summary>
    public static IError Format(string message) => new GraphError("Format", message);

    /// <summary>
    /// Error in the bytes of a write-ahead-log payload.
    /// </summary>
    public static IError WalPayload(string message) => new GraphError("WalPayload", message);

    /// <summary>
    /// Error message with the category that produced it.
    /// </summary>
    private sealed record GraphError(string Category, string Message) : IError;
}

using Robotico.Result;

namespace PelraNor.Tests;

/// <summary>
/// Unwraps results in tests: the value of a success, or the message of an error.
/// </summary>
internal static class ResultAssert
{
    public static T Ok<T>(this Result<T> result)
    {
        Assert.True(result.IsSuccess(out var value, out var error), error?.Message);
        return value;
    }

    public static string Fails<T>(this Result<T> result)
    {
        Assert.False(result.IsSuccess(out _, out var error));
        return error.Message;
    }

    public static string Fails(this Result result)
    {
        Assert.True(result.IsError(out var error));
        return error.Message;
    }
}

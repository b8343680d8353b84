// Stand-in for the Robotico.Result package, which no registry here serves: only the members that
// PelraNor calls, written from those calls.
using System.Diagnostics.CodeAnalysis;
using Robotico.Result.Errors;

namespace Robotico.Result.Errors
{
    /// <summary>
    /// An error carried by a failed result.
    /// </summary>
    public interface IError
    {
        /// <summary>
        /// Text that tells what failed.
        /// </summary>
        string Message { get; }
    }
}

namespace Robotico.Result
{
    /// <summary>
    /// Outcome of an operation without a value: success, or an error.
    /// </summary>
    public sealed class Result
    {
        private readonly IError? error;

        private Result(IError? error)
        {
            this.error = error;
        }

        public static Result Success() => new(null);

        public static Result Error(IError error) => new(error ?? throw new ArgumentNullException(nameof(error)));

        public static Result<T> Success<T>(T value) => new(value, null);

        public static Result<T> Error<T>(IError error) => new(default!, error ?? throw new ArgumentNullException(nameof(error)));

        /// <summary>
        /// True, with the error, when the operation failed.
        /// </summary>
        public bool IsError([NotNullWhen(true)] out IError? error)
        {
            error = this.error;
            return error is not null;
        }
    }

    /// <summary>
    /// Outcome of an operation that yields a <typeparamref name="T"/> on success.
    /// </summary>
    public sealed class Result<T>
    {
        private readonly T value;
        private readonly IError? error;

        internal Result(T value, IError? error)
        {
            this.value = value;
            this.error = error;
        }

        /// <summary>
        /// True, with the value, when the operation succeeded; false, with the error, otherwise.
        /// </summary>
        public bool IsSuccess(out T value, [NotNullWhen(false)] out IError? error)
        {
            value = this.value;
            error = this.error;
            return error is null;
        }
    }
}

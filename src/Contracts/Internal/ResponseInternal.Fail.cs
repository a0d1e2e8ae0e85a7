using System;

namespace NBomber.Contracts.Internal
{
    internal static partial class ResponseInternal
    {
        internal const string TimeoutStatusCode = "timeout";
        internal const string UnhandledStatusCode = "unhandled_exception";

        /// <summary>A cancelled step.</summary>
        internal static Response<T> failTimeout<T>() =>
            new(TimeoutStatusCode, true, 0, "The operation was cancelled (timeout).", default);

        /// <summary>A step that threw: the exception's message is the response's.</summary>
        internal static Response<T> failUnhandled<T>(Exception ex) =>
            new(UnhandledStatusCode, true, 0, ex.Message, default);
    }
}

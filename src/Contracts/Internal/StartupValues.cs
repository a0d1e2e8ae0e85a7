namespace NBomber.Contracts.Internal
{
    /// <summary>Values built once at start-up and shared.</summary>
    internal static class StartupValues
    {
        internal static class ResponseInternalInit
        {
            /// <summary>An ok response with no status code, no data and no payload.</summary>
            internal static readonly Response<object> OkEmpty = new("", false, 0, "", null);
        }
    }
}

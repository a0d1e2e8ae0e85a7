/*
 * Exposes okEmpty, an internal Response<object> read from the startup value holder.
 */
using Microsoft.FSharp.Core;

namespace NBomber.Contracts.Internal
{
    [CompilationMapping(SourceConstructFlags.Module)]
    internal static partial class ResponseInternal
    {
        [CompilationMapping(SourceConstructFlags.Value)]
        internal static NBomber.Contracts.Response<object> okEmpty
        {
            get
            {
                // Each get reads OkEmpty from StartupValues.ResponseInternalInit instead of
                // building a response here.
                return StartupValues.ResponseInternalInit.OkEmpty;
            }
        }
    }
}

using System;
using Microsoft.FSharp.Core;
using NBomber.Extensions.Internal;

namespace NBomber.Domain
{
    /// <summary>The licence server's reply: the licence's expiry date is read as ud.</summary>
    [Serializable, CompilationMapping(SourceConstructFlags.RecordType)]
    internal sealed class LicenseResponse(DateTime ud) : Record
    {
        [CompilationMapping(SourceConstructFlags.Field, 0)] public DateTime ud { get; } = ud;
    }

    internal static partial class License
    {
        internal static partial class Validation
        {
            /// <summary>A licence key is a Guid.</summary>
            internal static FSharpResult<string, Errors.LicenseError> checkFormat(string license) =>
                Guid.TryParse(license, out _)
                    ? FSharpResult<string, Errors.LicenseError>.NewOk(license)
                    : FSharpResult<string, Errors.LicenseError>.NewError(Errors.LicenseError.InvalidFormat);
        }
    }
}

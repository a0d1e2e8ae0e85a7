/*
 * Holds shared default values as static fields: the report formats, a set of timeouts, intervals
 * and delays, an empty configuration and a counter. None of these classes has methods, so there is
 * no call order to keep; the field initializers run once, before any field is first read.
 */
using System;
using System.Diagnostics;
using Microsoft.FSharp.Collections;
using NBomber.Contracts.Stats;
using Microsoft.Extensions.Configuration;

namespace NBomber
{
    internal static class Constants
    {
        /// <summary>
        /// Nested Cons calls build an immutable F# list in the order Txt, Html, Csv, Md, ending in
        /// Empty. Hiding it from debugger variable windows does not change its value.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static readonly FSharpList<ReportFormat> DefaultReportFormats =
            FSharpList<ReportFormat>.Cons(
                ReportFormat.Txt,
                FSharpList<ReportFormat>.Cons(
                    ReportFormat.Html,
                    FSharpList<ReportFormat>.Cons(
                        ReportFormat.Csv,
                        FSharpList<ReportFormat>.Cons(
                            ReportFormat.Md,
                            FSharpList<ReportFormat>.Empty)))
            );

        /// <summary>
        /// Both this and DefaultSessionTimeout are one minute but are separate fields, so changing
        /// one leaves the other as it is.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static readonly TimeSpan DefaultDuration = TimeSpan.FromMinutes(1.0);

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static readonly TimeSpan DefaultRefreshInterval = TimeSpan.FromSeconds(1.0);

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static readonly TimeSpan DefaultOperationTimeout = TimeSpan.FromSeconds(30.0);

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static readonly TimeSpan DefaultReportingInterval = TimeSpan.FromSeconds(5.0);

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static readonly TimeSpan DefaultWarmUpDuration = TimeSpan.FromSeconds(5.0);

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static readonly TimeSpan DefaultRetryDelay = TimeSpan.FromSeconds(5.0);

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static readonly TimeSpan DefaultPollInterval = TimeSpan.FromSeconds(1.0);

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static readonly TimeSpan DefaultShutdownDelay = TimeSpan.FromSeconds(3.0);

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static readonly TimeSpan DefaultConnectTimeout = TimeSpan.FromSeconds(10.0);

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static readonly TimeSpan DefaultSessionTimeout = TimeSpan.FromMinutes(1.0);

        /// <summary>
        /// A ConfigurationBuilder with no sources added builds a configuration that holds no keys,
        /// so every lookup in it finds nothing.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static readonly IConfiguration EmptyConfiguration = new ConfigurationBuilder().Build();

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static readonly TimeSpan DefaultStopTimeout = TimeSpan.FromSeconds(5.0);

        /// <summary>
        /// With no initializer this starts at zero, and since it is not readonly, any assignment
        /// within the assembly changes the value every reader sees.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static int DefaultCount;

        /// <summary>
        /// Unlike the Default fields above, these shorthand durations are not hidden from the
        /// debugger.
        /// </summary>
        internal static readonly TimeSpan ONE_SEC = TimeSpan.FromSeconds(1.0);

        internal static readonly TimeSpan THREE_SEC = TimeSpan.FromSeconds(3.0);

        internal static readonly TimeSpan TEN_SEC = TimeSpan.FromSeconds(10.0);

        internal static class Cluster
        {
            /// <summary>How long a node waits for the replies to one cluster request.</summary>
            internal static readonly TimeSpan RESPONSE_TIMEOUT = TimeSpan.FromSeconds(3.0);
        }
    }
}

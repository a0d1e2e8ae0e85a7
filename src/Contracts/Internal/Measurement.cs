using System;

namespace NBomber.Contracts.Internal
{
    /// <summary>One timed outcome: a step's (isScenario false) or a whole iteration's (isScenario
    /// true, with the copy that ran it), the response, the reporting time bucket it started in and
    /// its latency.</summary>
    internal sealed class Measurement(string name, bool isScenario, int copyNumber, IResponse response, TimeSpan timeBucket, TimeSpan latency)
    {
        internal readonly string name = name;
        internal readonly bool isScenario = isScenario;
        internal readonly int copyNumber = copyNumber;
        internal readonly IResponse response = response;
        internal readonly TimeSpan timeBucket = timeBucket;
        internal readonly TimeSpan latency = latency;
    }
}

using System.Collections.Generic;
using System.Linq;

namespace NBomber.Domain.Stats
{
    internal static partial class Statistics
    {
        internal static class StatusCodeStats
        {
            /// <summary>Adds up the counts of each status code; the percents are set where the
            /// merged step or scenario knows all its requests.</summary>
            internal static Contracts.Stats.StatusCodeStats[] merge(IEnumerable<Contracts.Stats.StatusCodeStats> items) =>
                items.GroupBy(x => x.StatusCode)
                    .Select(g => new Contracts.Stats.StatusCodeStats(g.Key, g.First().IsError, g.First().Message, g.Sum(x => x.Count), g.Sum(x => x.Percent)))
                    .ToArray();
        }
    }
}

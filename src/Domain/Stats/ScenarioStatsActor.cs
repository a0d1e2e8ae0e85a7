using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.FSharp.Core;
using NBomber.Contracts.Internal;
using NBomber.Contracts.Stats;
using Serilog;

namespace NBomber.Domain.Stats
{
    /// <summary>
    /// Collects one scenario's measurements from its queue and builds its stats: the realtime
    /// stats of each reporting tick (the measurements since the previous tick; with a merge
    /// function, merged with the agents' stats added for that tick) and the final stats of the
    /// whole run. The queue is drained when stats are built.
    /// </summary>
    internal sealed class ScenarioStatsActor(ILogger logger, DomainTypes.Scenario scenario, TimeSpan reportingInterval,
        FSharpOption<FSharpFunc<LoadSimulationStats, FSharpFunc<IEnumerable<ScenarioStats>, ScenarioStats>>> mergeStats)
    {
        internal abstract class ActorMessage
        {
            internal abstract int Tag { get; }
            internal static ActorMessage NewAddMeasurement(Measurement item) => new AddMeasurement(item);
            internal static ActorMessage NewAddStatsFromAgent(ScenarioStats item) => new AddStatsFromAgent(item);

            internal sealed class AddMeasurement(Measurement item) : ActorMessage
            {
                internal Measurement item { get; } = item;
                internal override int Tag => 0;
            }

            internal sealed class AddStatsFromAgent(ScenarioStats item) : ActorMessage
            {
                internal ScenarioStats item { get; } = item;
                internal override int Tag => 1;
            }
        }

        internal readonly ConcurrentQueue<ActorMessage> _queue = new();
        internal readonly TimeSpan _reportingInterval = reportingInterval;
        /// <summary>Set by the scheduler; stamped on the stats built.</summary>
        internal OperationType _currentOperation = OperationType.None;

        private readonly object _lock = new();
        private readonly List<Measurement> _all = new();
        private readonly List<Measurement> _current = new();
        private readonly List<ScenarioStats> _agentStats = new();
        private (TimeSpan duration, ScenarioStats stats)? _lastReport;

        private void drain()
        {
            while (_queue.TryDequeue(out var msg))
            {
                if (msg is ActorMessage.AddMeasurement m) { _all.Add(m.item); _current.Add(m.item); }
                else _agentStats.Add(((ActorMessage.AddStatsFromAgent)msg).item);
            }
        }

        /// <summary>The stats since the previous tick, RPS over the reporting interval. A second call
        /// for the same duration returns the same stats, so two readers of one tick agree.</summary>
        internal Task<ScenarioStats> BuildReportingStats(LoadSimulationStats simulationStats, TimeSpan duration)
        {
            lock (_lock)
            {
                if (_lastReport is { } last && last.duration == duration) return Task.FromResult(last.stats);
                drain();
                var own = Statistics.createScenarioStats(scenario.scenarioName, _current, simulationStats, _currentOperation, duration, _reportingInterval);
                var stats = mergeStats == null ? own : mergeStats.Value.Invoke(simulationStats).Invoke(_agentStats.Prepend(own).ToArray());
                _current.Clear();
                _agentStats.Clear();
                _lastReport = (duration, stats);
                return Task.FromResult(stats);
            }
        }

        /// <summary>This node's stats of the whole run, RPS over its duration.</summary>
        internal Task<ScenarioStats> BuildFinalStats(LoadSimulationStats simulationStats, TimeSpan duration)
        {
            lock (_lock)
            {
                drain();
                logger.Verbose("Final stats of {Scenario}: {Count} measurements", scenario.scenarioName, _all.Count);
                return Task.FromResult(Statistics.createScenarioStats(scenario.scenarioName, _all, simulationStats, _currentOperation, duration, duration));
            }
        }
    }
}

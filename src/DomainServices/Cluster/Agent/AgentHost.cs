/*
 * Holds the settings that identify an agent in a cluster and part of the agent node that runs a
 * test session. The settings class compares by value over its four strings, with ordinal ordering
 * and a hash built from the same fields. The node wraps scenario loading so that a fault is logged
 * and reduced to a bare error. At session end it builds stats, stores the session result, writes
 * the report to the console and disposes the test host. `_reportingManager` and `_testHost` must
 * therefore be set before `PrintReport` runs, and the test host is unusable afterwards.
 */
using System;
using System.Collections;
using System.Threading.Tasks;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using NBomber.Contracts;
using NBomber.Contracts.Cluster;
using NBomber.Contracts.Stats;
using NBomber.DomainServices.Reports;
using NBomber.Infra;
using Spectre.Console;
using Scenario = NBomber.Domain.DomainTypes.Scenario;

namespace NBomber.DomainServices.Cluster.Agent
{
    internal static class AgentHost
    {
        [Serializable]
        internal sealed class AgentHostSettings : IEquatable<AgentHostSettings>, IStructuralEquatable,
                                                  IComparable<AgentHostSettings>, IComparable, IStructuralComparable
        {
            internal AgentHostSettings(string agentId, string clusterId, string nATSServerURL, string agentGroup)
            {
                AgentId = agentId;
                ClusterId = clusterId;
                NATSServerURL = nATSServerURL;
                AgentGroup = agentGroup;
            }

            internal string AgentId { get; }
            internal string ClusterId { get; }
            internal string NATSServerURL { get; }
            internal string AgentGroup { get; }

            public override string ToString()
            {
                // Formats with the F# structured `%+A` pattern, which prints the record's fields
                // by name.
                var format = new PrintfFormat<FSharpFunc<AgentHostSettings, string>, Unit, string, string, AgentHostSettings>("%+A");
                return ExtraTopLevelOperators.PrintFormatToString(format).Invoke(this);
            }

            public int CompareTo(AgentHostSettings other)
            {
                // A null argument sorts before any instance, including one reached through the
                // object overloads, since casting null yields null.
                if (other == null)
                    return 1;

                // Fields are compared ordinally in the order AgentId, ClusterId, NATSServerURL,
                // AgentGroup, and the first difference decides. For example, equal AgentIds with
                // ClusterId "a" against "b" gives a negative result.
                var result = string.CompareOrdinal(AgentId, other.AgentId);
                if (result != 0)
                    return result;

                result = string.CompareOrdinal(ClusterId, other.ClusterId);
                if (result != 0)
                    return result;

                result = string.CompareOrdinal(NATSServerURL, other.NATSServerURL);
                if (result != 0)
                    return result;

                return string.CompareOrdinal(AgentGroup, other.AgentGroup);
            }

            public int CompareTo(object obj)
            {
                // A non-null argument of another type throws `InvalidCastException` from the cast.
                return CompareTo((AgentHostSettings)obj);
            }

            public int CompareTo(object obj, IComparer comp)
            {
                // The comparer argument is ignored, so ordering is always ordinal.
                return CompareTo((AgentHostSettings)obj);
            }

            public int GetHashCode(IEqualityComparer comp)
            {
                var hash = 0;
                // Fields are folded in reverse declaration order, and a null field contributes 0,
                // matching `Equals`, which treats two nulls as equal.
                foreach (var field in new[] { AgentGroup, NATSServerURL, ClusterId, AgentId })
                {
                    var fieldHash = field == null ? 0 : field.GetHashCode();
                    // Mixes the running hash with its shifted forms before adding the field hash
                    // and constant; overflow wraps in the default unchecked context. On the first
                    // field the hash is 0, so the result is the constant plus that field's hash.
                    hash = -1640531527 + (fieldHash + ((hash << 6) + (hash >> 2)));
                }
                return hash;
            }

            public override int GetHashCode()
            {
                return GetHashCode(LanguagePrimitives.GenericEqualityComparer);
            }

            public bool Equals(AgentHostSettings other)
            {
                if (other == null)
                    return false;

                return string.Equals(AgentId, other.AgentId)
                    && string.Equals(ClusterId, other.ClusterId)
                    && string.Equals(NATSServerURL, other.NATSServerURL)
                    && string.Equals(AgentGroup, other.AgentGroup);
            }

            public bool Equals(object obj, IEqualityComparer comp)
            {
                // The comparer is ignored here too; equality is always ordinal over all four
                // fields.
                return obj is AgentHostSettings other && Equals(other);
            }

            public override bool Equals(object obj)
            {
                return obj is AgentHostSettings other && Equals(other);
            }
        }

        [Serializable]
        internal partial class AgentNode : IDisposable
        {
            private TaskCompletionSource<NodeSessionResult> tcs;
            private AgentHostSettings settings;
            private FSharpList<Scenario> regScenarios;
            private NodeInfo nodeInfo;
            private FSharpFunc<Logger.LoggerInitSettings, Serilog.ILogger> createLogger;
            private AgentClient.IAgentClient agentClient;
            private IGlobalDependency _dep;
            private string _currentSessionId;
            private TestHost.TestHost _testHost;
            private TestHost.ReportingManager.IReportingManager _reportingManager;
            /// <summary>
            /// Empty until `PrintReport` stores the result it builds.
            /// </summary>
            private FSharpOption<NodeSessionResult> _sessionResult;

            /// <summary>
            /// Awaits scenario loading; on a fault it logs the fault message and returns an error
            /// carrying F# unit (null), otherwise it rewraps the same scenario list as Ok.
            /// </summary>
            private async Task<FSharpResult<FSharpList<Scenario>, Unit>> LogScenariosFault(
                Task<FSharpResult<FSharpList<Scenario>, Errors.IFault>> pendingScenarios)
            {
                var result = await pendingScenarios;

                if (result.IsError)
                {
                    LogExt.LogError(_dep, result.ErrorValue.Message);
                    return FSharpResult<FSharpList<Scenario>, Unit>.NewError(null);
                }

                return FSharpResult<FSharpList<Scenario>, Unit>.NewOk(result.ResultValue);
            }

            private async Task PrintReport()
            {
                // No threshold results are passed, so the stats carry none.
                var stats = await _reportingManager.BuildStatsData(_testHost.CurrentNodeInfo, Array.Empty<ThresholdResult>());
                // Built with an empty string and an empty agent list, so the result holds only
                // this node's data.
                var sessionResult = _testHost.BuildSessionResult(stats, "", FSharpList<AgentNodeInfo>.Empty);

                _sessionResult = FSharpOption<NodeSessionResult>.Some(sessionResult);

                var reports = Report.build(_dep.Logger, sessionResult, _testHost.TargetScenarios);

                // Each rendered piece of report content is written to the console in order.
                foreach (var content in reports.Content.Value)
                    AnsiConsole.Write(content);

                // Disposed only after the report is written, since building the report still reads
                // from the test host.
                _testHost.Dispose();
            }
        }
    }
}

/*
 * Defines the faults carried by Error results. There is one abstract class per area, each with a
 * numeric Tag, IsX checks on that Tag, static NewX factories or shared instances, and nested case
 * classes that supply Message. AppError wraps a cluster, scenario or licence fault behind one case
 * per area and forwards its Message. tryCastFault lets a caller look for a specific fault type
 * whether or not it sits inside an AppError. Tags are fixed per case class, so code that switches
 * on Tag depends on these numbers.
 */
using System;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;

namespace NBomber
{
    /// <summary>
    /// The faults the library returns in its Error results. Each union is a base class with Tag,
    /// IsX, NewX and nested case classes; every case gives its own Message.
    /// </summary>
    internal static class Errors
    {
        /// <summary>
        /// The one member every fault offers; each union's ToString returns this same text.
        /// </summary>
        internal interface IFault
        {
            string Message { get; }
        }

        internal abstract class ClusterError : IFault
        {
            /// <summary>
            /// Cluster case tags: AgentGroupEmpty 0, AgentGroupNotFound 1, MinAvailableAgents 2,
            /// CommunicationError 3, NotLocalAgents 4.
            /// </summary>
            internal abstract int Tag { get; }
            /// <summary>
            /// A field-less case, so one instance is created once and returned on every access.
            /// </summary>
            internal static ClusterError AgentGroupEmpty { get; } = new _AgentGroupEmpty();
            internal static ClusterError NewAgentGroupNotFound(string agentGroup) => new AgentGroupNotFound(agentGroup);
            internal static ClusterError NewMinAvailableAgents(int requested, int available) => new MinAvailableAgents(requested, available);
            internal static ClusterError NewCommunicationError(Exception ex) => new CommunicationError(ex);
            internal static ClusterError NewNotLocalAgents(string[] agentIds) => new NotLocalAgents(agentIds);
            /// <summary>
            /// Each check compares Tag with a fixed number, so it holds only for the matching case
            /// class.
            /// </summary>
            internal bool IsAgentGroupEmpty => Tag == 0;
            internal bool IsAgentGroupNotFound => Tag == 1;
            internal bool IsMinAvailableAgents => Tag == 2;
            internal bool IsCommunicationError => Tag == 3;
            public abstract string Message { get; }
            public override string ToString() => Message;

            /// <summary>
            /// Named with a leading underscore because a nested type may not share its name with
            /// the AgentGroupEmpty property of the same class.
            /// </summary>
            internal sealed class _AgentGroupEmpty : ClusterError
            {
                internal override int Tag => 0;
                public override string Message => "The agent group is empty: set AgentGroup in the cluster settings.";
            }

            /// <summary>
            /// Keeps the group name that was looked up, for the message and for callers.
            /// </summary>
            internal sealed class AgentGroupNotFound(string agentGroup) : ClusterError
            {
                internal string agentGroup { get; } = agentGroup;
                internal override int Tag => 1;
                public override string Message => $"The agent group '{agentGroup}' is not found in the agent groups of the cluster settings.";
            }

            /// <summary>
            /// For requested 5 and available 3, the message reads: The requested AgentsCount is 5,
            /// but 3 agents are available.
            /// </summary>
            internal sealed class MinAvailableAgents(int requested, int available) : ClusterError
            {
                internal int requested { get; } = requested;
                internal int available { get; } = available;
                internal override int Tag => 2;
                public override string Message => $"The requested AgentsCount is {requested}, but {available} agents are available.";
            }

            internal sealed class NotLocalAgents(string[] agentIds) : ClusterError
            {
                internal string[] agentIds { get; } = agentIds;
                internal override int Tag => 4;
                /// <summary>
                /// The ids are joined with ", ", for example "a1, a2".
                /// </summary>
                public override string Message => $"A local dev cluster runs every agent on this machine, but these run elsewhere: {string.Join(", ", agentIds)}";
            }

            internal sealed class CommunicationError(Exception ex) : ClusterError
            {
                /// <summary>
                /// The full exception stays reachable here, while the message shows only its
                /// Message.
                /// </summary>
                internal Exception ex { get; } = ex;
                internal override int Tag => 3;
                public override string Message => $"A cluster communication error: {ex.Message}";
            }
        }

        internal abstract class ScenarioError : IFault
        {
            /// <summary>
            /// Scenario case tags: TargetScenariosNotFound 0, EmptyScenarioName 1,
            /// DuplicateScenarioName 2, InitScenarioError 3; only the first has an IsX check.
            /// </summary>
            internal abstract int Tag { get; }
            internal static ScenarioError NewTargetScenariosNotFound(FSharpList<string> targets, FSharpList<string> registered) => new TargetScenariosNotFound(targets, registered);
            /// <summary>
            /// Unlike the shared field-less cases of the other unions, each call returns a new
            /// instance.
            /// </summary>
            internal static ScenarioError NewEmptyScenarioName() => new EmptyScenarioName();
            internal static ScenarioError NewDuplicateScenarioName(string scenarioName) => new DuplicateScenarioName(scenarioName);
            internal static ScenarioError NewInitScenarioError(Exception ex) => new InitScenarioError(ex);
            internal bool IsTargetScenariosNotFound => Tag == 0;
            public abstract string Message { get; }
            public override string ToString() => Message;

            internal sealed class TargetScenariosNotFound(FSharpList<string> targets, FSharpList<string> registered) : ScenarioError
            {
                internal FSharpList<string> targets { get; } = targets;
                internal FSharpList<string> registered { get; } = registered;
                internal override int Tag => 0;
                /// <summary>
                /// With targets a and registered b, c, the message is: Target scenarios a are not
                /// found. Available scenarios: b, c
                /// </summary>
                public override string Message =>
                    $"Target scenarios {string.Join(", ", targets)} are not found. Available scenarios: {string.Join(", ", registered)}";
            }

            internal sealed class EmptyScenarioName : ScenarioError
            {
                internal override int Tag => 1;
                public override string Message => "A scenario name can't be empty.";
            }

            /// <summary>
            /// TestHost.StartInit returns this when a scenario's init throws; the first such
            /// exception stops the remaining inits.
            /// </summary>
            internal sealed class InitScenarioError(Exception ex) : ScenarioError
            {
                internal Exception ex { get; } = ex;
                internal override int Tag => 3;
                public override string Message => $"A scenario's init failed: {ex.Message}";
            }

            internal sealed class DuplicateScenarioName(string scenarioName) : ScenarioError
            {
                internal string scenarioName { get; } = scenarioName;
                internal override int Tag => 2;
                /// <summary>
                /// For "login" the message is: The scenario name 'login' is registered more than
                /// once.
                /// </summary>
                public override string Message => $"The scenario name '{scenarioName}' is registered more than once.";
            }
        }

        internal abstract class LicenseError : IFault
        {
            internal abstract int Tag { get; }
            /// <summary>
            /// Field-less licence faults are shared Case instances with tags 0 to 3; a licence
            /// server error is a separate class with tag 4.
            /// </summary>
            internal static LicenseError LicenseEmpty { get; } = new Case(0, "The licence key is empty: set LicenseKey in the config.");
            internal static LicenseError NotFound { get; } = new Case(1, "The licence key is not found on the licence server.");
            internal static LicenseError Expired { get; } = new Case(2, "The licence has expired.");
            internal static LicenseError InvalidFormat { get; } = new Case(3, "The licence key has an invalid format.");
            internal static LicenseError NewLicenseServerError(string error) => new LicenseServerError(error);
            internal bool IsLicenseEmpty => Tag == 0;
            internal bool IsNotFound => Tag == 1;
            internal bool IsExpired => Tag == 2;
            internal bool IsInvalidFormat => Tag == 3;
            internal bool IsLicenseServerError => Tag == 4;
            public abstract string Message { get; }
            public override string ToString() => Message;

            /// <summary>The field-less cases, one shared instance each.</summary>
            internal sealed class Case(int tag, string message) : LicenseError
            {
                /// <summary>
                /// Tag and message come from the constructor, so one class serves every field-less
                /// licence case.
                /// </summary>
                internal override int Tag => tag;
                public override string Message => message;
            }

            internal sealed class LicenseServerError(string error) : LicenseError
            {
                /// <summary>
                /// The server's error text, kept as given and inserted into the message.
                /// </summary>
                internal string error { get; } = error;
                internal override int Tag => 4;
                /// <summary>
                /// With error "timeout", the message reads: The licence server could not confirm
                /// the licence: timeout
                /// </summary>
                public override string Message => $"The licence server could not confirm the licence: {error}";
            }
        }

        internal abstract class ThresholdError : IFault
        {
            internal abstract int Tag { get; }
            /// <summary>
            /// Every threshold fault is a Case built on the spot with its finished text; the
            /// argument is kept only inside the message, so callers can tell cases apart only by
            /// Tag.
            /// </summary>
            internal static ThresholdError NewParseMetricError(string metric) => new Case(0, $"Unknown metric '{metric}' in the threshold check expression.");
            internal static ThresholdError NewParseOperatorError(string op) => new Case(1, $"Unknown operator '{op}' in the threshold check expression.");
            internal static ThresholdError NewParseValueError(string value) => new Case(2, $"Invalid value '{value}' in the threshold check expression.");
            internal static ThresholdError NewParseCheckExpressionError(string expr) => new Case(3, $"Invalid threshold check expression '{expr}'.");
            internal static ThresholdError NewNotCompatibleThresholdError(string thresholdType, string metric) =>
                new Case(4, $"The threshold type {thresholdType} is not compatible with the metric '{metric}'.");
            internal static ThresholdError NewParseSettingError(string setting, string error) => new Case(5, $"Invalid threshold setting {setting}: {error}");
            /// <summary>
            /// The message lists the six settings, exactly one of which is required, followed by
            /// the offending setting.
            /// </summary>
            internal static ThresholdError NewThresholdTypeError(string setting) =>
                new Case(6, $"A threshold setting needs exactly one of OkRequest, FailRequest, OkLatency, OkDataTransfer, StatusCode, Metric: {setting}");
            internal bool IsParseMetricError => Tag == 0;
            internal bool IsParseOperatorError => Tag == 1;
            internal bool IsParseValueError => Tag == 2;
            internal bool IsParseCheckExpressionError => Tag == 3;
            internal bool IsNotCompatibleThresholdError => Tag == 4;
            internal bool IsParseSettingError => Tag == 5;
            internal bool IsThresholdTypeError => Tag == 6;
            public abstract string Message { get; }
            public override string ToString() => Message;

            internal sealed class Case(int tag, string message) : ThresholdError
            {
                internal override int Tag => tag;
                public override string Message => message;
            }
        }

        /// <summary>The fault a runner or validator returns: one case per area.</summary>
        internal abstract class AppError : IFault
        {
            /// <summary>
            /// AppError tags: Cluster 0, Scenario 1, License 2.
            /// </summary>
            internal abstract int Tag { get; }
            internal abstract IFault Fault { get; }
            internal static AppError NewCluster(ClusterError error) => new Cluster(error);
            internal static AppError NewScenario(ScenarioError error) => new Scenario(error);
            internal static AppError NewLicense(LicenseError error) => new License(error);
            internal bool IsCluster => Tag == 0;
            internal bool IsScenario => Tag == 1;
            internal bool IsLicense => Tag == 2;
            public string Message => Fault.Message;
            public override string ToString() => Message;

            /// <summary>
            /// Each case keeps the area fault twice: typed, as error, and as IFault through Fault.
            /// </summary>
            internal sealed class Cluster(ClusterError error) : AppError
            {
                internal ClusterError error { get; } = error;
                internal override int Tag => 0;
                internal override IFault Fault => error;
            }

            internal sealed class Scenario(ScenarioError error) : AppError
            {
                internal ScenarioError error { get; } = error;
                internal override int Tag => 1;
                internal override IFault Fault => error;
            }

            internal sealed class License(LicenseError error) : AppError
            {
                internal LicenseError error { get; } = error;
                internal override int Tag => 2;
                internal override IFault Fault => error;
            }
        }

        /// <summary>The fault as T, looking through an AppError to the fault it wraps.</summary>
        internal static FSharpValueOption<T> tryCastFault<T>(IFault fault) where T : IFault =>
            fault switch
            {
                // T is tried first, so asking for AppError returns the wrapper itself; otherwise
                // an AppError is unwrapped and searched recursively.
                // AppError.License(LicenseError.Expired) asked as LicenseError gives
                // ValueSome(Expired), and asked as ClusterError it gives ValueNone.
                T t => FSharpValueOption<T>.NewValueSome(t),
                AppError app => tryCastFault<T>(app.Fault),
                _ => FSharpValueOption<T>.ValueNone
            };
    }
}

/*
 * Holds the engine's own scenario and threshold records and the functions that build, filter and
 * check them. createScenarios turns each registered ScenarioProps into a Scenario with default
 * settings, but only after checking that every name is set and unique. Later steps like
 * applySettings, filterTargetScenarios and getScenariosForWarmUp each return a new F# list rather
 * than changing the one they are given. Because every field is readonly, applySettings changes the
 * sinks by building a new Scenario and copying each other field into it. A threshold holds one of
 * three ThresholdCheck subclasses, and each subclass wraps a predicate over scenario, step or
 * metric stats.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using NBomber.Configuration;
using NBomber.Contracts;
using NBomber.Contracts.Metrics;
using NBomber.Contracts.Stats;
using NBomber.Extensions.Internal;
using String = NBomber.Extensions.Internal.String;

namespace NBomber.Domain
{
    internal static class DomainTypes
    {
        /// <summary>A load simulation with the pause range between iterations and the data a copy
        /// is given.</summary>
        internal sealed class LoadSimulationProps(LoadSimulation simulation, FSharpOption<TimeSpan> minWaitTime,
            FSharpOption<TimeSpan> maxWaitTime, int minDataKB, int maxDataKB, FSharpOption<object> dataFeed)
        {
            /// <summary>
            /// createScenarios sets both wait times and dataFeed to null, which F# uses for None,
            /// and sets both data sizes to 0.
            /// </summary>
            internal readonly LoadSimulation simulation = simulation;
            internal readonly FSharpOption<TimeSpan> minWaitTime = minWaitTime;
            internal readonly FSharpOption<TimeSpan> maxWaitTime = maxWaitTime;
            internal readonly int minDataKB = minDataKB;
            internal readonly int maxDataKB = maxDataKB;
            internal readonly FSharpOption<object> dataFeed = dataFeed;
        }

        /// <summary>A registered scenario as the engine runs it.</summary>
        internal sealed class Scenario(string scenarioName, FSharpOption<FSharpFunc<IScenarioInitContext, Task>> scenarioInit,
            FSharpList<string> targetScenarios, FSharpOption<TimeSpan> warmUpDuration, FSharpList<LoadSimulationProps> loadSimulations,
            TimeSpan timeout, FSharpOption<TimeSpan> minWaitTime, FSharpOption<TimeSpan> maxWaitTime, bool enabledTrace,
            bool verboseLogging, bool enabled, bool isAddOnlyScenario, TimeSpan sendStatsInterval, string customSettings,
            FSharpList<string> sinks, FSharpOption<FSharpFunc<IScenarioInitContext, Task>> scenarioClean,
            FSharpFunc<IScenarioContext, Task<IResponse>> run)
        {
            internal readonly string scenarioName = scenarioName;
            internal readonly FSharpOption<FSharpFunc<IScenarioInitContext, Task>> scenarioInit = scenarioInit;
            /// <summary>
            /// createScenarios always starts this as an empty list.
            /// </summary>
            internal readonly FSharpList<string> targetScenarios = targetScenarios;
            internal readonly FSharpOption<TimeSpan> warmUpDuration = warmUpDuration;
            internal readonly FSharpList<LoadSimulationProps> loadSimulations = loadSimulations;
            /// <summary>
            /// createScenarios fills this with Constants.DefaultOperationTimeout, not a value from
            /// the registered props.
            /// </summary>
            internal readonly TimeSpan timeout = timeout;
            internal readonly FSharpOption<TimeSpan> minWaitTime = minWaitTime;
            internal readonly FSharpOption<TimeSpan> maxWaitTime = maxWaitTime;
            internal readonly bool enabledTrace = enabledTrace;
            internal readonly bool verboseLogging = verboseLogging;
            internal readonly bool enabled = enabled;
            internal readonly bool isAddOnlyScenario = isAddOnlyScenario;
            /// <summary>
            /// createScenarios fills this with Constants.DefaultReportingInterval.
            /// </summary>
            internal readonly TimeSpan sendStatsInterval = sendStatsInterval;
            internal readonly string customSettings = customSettings;
            /// <summary>
            /// applySettings rebuilds this list without the disabled sinks. Names are compared
            /// through String.contains, and the kept sinks stay in their original order.
            /// </summary>
            internal readonly FSharpList<string> sinks = sinks;
            internal readonly FSharpOption<FSharpFunc<IScenarioInitContext, Task>> scenarioClean = scenarioClean;
            /// <summary>
            /// The scenario body, wrapped from the registered Run delegate by ScenarioRunAdapter so
            /// the engine can call it as an F# function.
            /// </summary>
            internal readonly FSharpFunc<IScenarioContext, Task<IResponse>> run = run;

            /// <summary>
            /// Gives the same value as the scenarioName field.
            /// </summary>
            internal string ScenarioName => scenarioName;
        }

        /// <summary>
        /// Each subclass carries a single predicate, and callers tell them apart by subclass type.
        /// The New* factories return the base type, so the choice of subclass stays inside this
        /// class.
        /// </summary>
        internal abstract class ThresholdCheck
        {
            internal static ThresholdCheck NewCheckScenario(FSharpFunc<ScenarioStats, bool> check) => new CheckScenario(check);
            internal static ThresholdCheck NewCheckStep(FSharpFunc<StepStats, bool> check) => new CheckStep(check);
            internal static ThresholdCheck NewCheckMetric(FSharpFunc<MetricStats, bool> check) => new CheckMetric(check);

            internal sealed class CheckScenario(FSharpFunc<ScenarioStats, bool> check) : ThresholdCheck
            {
                internal FSharpFunc<ScenarioStats, bool> check { get; } = check;
            }

            internal sealed class CheckStep(FSharpFunc<StepStats, bool> check) : ThresholdCheck
            {
                internal FSharpFunc<StepStats, bool> check { get; } = check;
            }

            internal sealed class CheckMetric(FSharpFunc<MetricStats, bool> check) : ThresholdCheck
            {
                internal FSharpFunc<MetricStats, bool> check { get; } = check;
            }
        }

        /// <summary>A parsed threshold of a scenario (and step, or "" for the whole scenario).</summary>
        internal sealed class Threshold(FSharpOption<ThresholdSetting> settings, string scenarioName, string stepName,
            ThresholdCheck check, string checkExpression, FSharpOption<int> failureThreshold, TimeSpan checkWindow,
            string exceptionMsg, int errorCount)
        {
            /// <summary>
            /// These fields are stored exactly as given; nothing in this file derives or checks
            /// them.
            /// </summary>
            internal readonly FSharpOption<ThresholdSetting> settings = settings;
            internal readonly string scenarioName = scenarioName;
            internal readonly string stepName = stepName;
            internal readonly ThresholdCheck check = check;
            internal readonly string checkExpression = checkExpression;
            internal readonly FSharpOption<int> failureThreshold = failureThreshold;
            internal readonly TimeSpan checkWindow = checkWindow;
            internal readonly string exceptionMsg = exceptionMsg;
            internal readonly int errorCount = errorCount;
        }
    }

    /// <summary>A check expression split into its metric word, operator and value.</summary>
    internal sealed class ParsedExpression<TMetric, TOperator, TValue>(TMetric metric, TOperator @operator, TValue value)
    {
        internal TMetric Metric { get; } = metric;
        internal TOperator Operator { get; } = @operator;
        internal TValue Value { get; } = value;
    }

    internal static class ScenarioModule
    {
        /// <summary>
        /// Keeps the registration order and keeps any repeated names.
        /// </summary>
        internal static FSharpList<string> getScnNames(FSharpList<DomainTypes.Scenario> scenarios) =>
            ListModule.OfSeq(scenarios.Select(x => x.scenarioName));

        /// <summary>The registered scenarios whose names are among the targets, in registration order.</summary>
        internal static FSharpList<DomainTypes.Scenario> filterTargetScenarios(FSharpList<string> targets, FSharpList<DomainTypes.Scenario> scenarios) =>
            ListModule.OfSeq(scenarios.Where(x => String.contains(x.scenarioName, targets)));

        /// <summary>Drops the disabled reporting sinks from every scenario.</summary>
        internal static FSharpList<DomainTypes.Scenario> applySettings(FSharpList<string> disabledSinks, FSharpList<DomainTypes.Scenario> scenarios) =>
            ListModule.OfSeq(scenarios.Select(x => new DomainTypes.Scenario(
                x.scenarioName, x.scenarioInit, x.targetScenarios, x.warmUpDuration, x.loadSimulations, x.timeout, x.minWaitTime,
                x.maxWaitTime, x.enabledTrace, x.verboseLogging, x.enabled, x.isAddOnlyScenario, x.sendStatsInterval,
                x.customSettings, ListModule.OfSeq(x.sinks.Where(sink => !String.contains(sink, disabledSinks))),
                x.scenarioClean, x.run)));

        /// <summary>The scenarios with a positive warm-up duration.</summary>
        internal static FSharpList<DomainTypes.Scenario> getScenariosForWarmUp(FSharpList<DomainTypes.Scenario> scenarios) =>
            ListModule.OfSeq(scenarios.Where(x => x.warmUpDuration != null && x.warmUpDuration.Value > TimeSpan.Zero));

        /// <summary>Turns the registered scenarios into the engine's: names must be set and unique.</summary>
        internal static FSharpResult<FSharpList<DomainTypes.Scenario>, Errors.ScenarioError> createScenarios(FSharpList<ScenarioProps> scenarios)
        {
            // The blank-name check runs before the duplicate check. A null, empty or whitespace
            // name therefore yields EmptyScenarioName even when it also repeats; for example, two
            // scenarios both named "" report the empty name, not a duplicate.
            if (scenarios.Any(x => string.IsNullOrWhiteSpace(x.ScenarioName)))
                return FSharpResult<FSharpList<DomainTypes.Scenario>, Errors.ScenarioError>.NewError(Errors.ScenarioError.NewEmptyScenarioName());

            // GroupBy uses default string equality, which is case-sensitive, so "Load" and "load"
            // both pass. FirstOrDefault takes the first repeated name in first-seen order, so only
            // one name is reported; for names a, b, a, b the error names "a".
            var duplicate = scenarios.GroupBy(x => x.ScenarioName).FirstOrDefault(g => g.Count() > 1);
            if (duplicate != null)
                return FSharpResult<FSharpList<DomainTypes.Scenario>, Errors.ScenarioError>.NewError(Errors.ScenarioError.NewDuplicateScenarioName(duplicate.Key));

            // Gives each scenario fixed defaults: no target scenarios, no wait times, trace and
            // verbose logging off, enabled, not add-only, no custom settings and no sinks. Init
            // and Clean become Some only when they are not null, and WarmUpDuration is passed
            // through unchanged. Each load simulation is wrapped with no wait range, 0 KB data
            // sizes and no data feed.
            return FSharpResult<FSharpList<DomainTypes.Scenario>, Errors.ScenarioError>.NewOk(ListModule.OfSeq(scenarios.Select(x =>
                new DomainTypes.Scenario(
                    scenarioName: x.ScenarioName,
                    scenarioInit: x.Init == null ? null : FSharpOption<FSharpFunc<IScenarioInitContext, Task>>.Some(new StepRunners.FuncAdapters.ScenarioInitAdapter(x.Init)),
                    targetScenarios: FSharpList<string>.Empty,
                    warmUpDuration: x.WarmUpDuration,
                    loadSimulations: ListModule.OfSeq(x.LoadSimulations.Select(sim => new DomainTypes.LoadSimulationProps(sim, null, null, 0, 0, null))),
                    timeout: Constants.DefaultOperationTimeout,
                    minWaitTime: null,
                    maxWaitTime: null,
                    enabledTrace: false,
                    verboseLogging: false,
                    enabled: true,
                    isAddOnlyScenario: false,
                    sendStatsInterval: Constants.DefaultReportingInterval,
                    customSettings: "",
                    sinks: FSharpList<string>.Empty,
                    scenarioClean: x.Clean == null ? null : FSharpOption<FSharpFunc<IScenarioInitContext, Task>>.Some(new StepRunners.FuncAdapters.ScenarioCleanAdapter(x.Clean)),
                    run: new StepRunners.FuncAdapters.ScenarioRunAdapter(x.Run)))));
        }

        internal static class Validation
        {
            /// <summary>Ok with the targets when every one is registered; otherwise the targets that
            /// are not, with the registered names.</summary>
            internal static FSharpResult<FSharpList<string>, Errors.IFault> checkAvailableTargets(FSharpList<string> targets, FSharpList<string> scnNames)
            {
                // Keeps the targets' order and any repeats; a target counts as not found when
                // String.contains finds no match among the registered names.
                var notFound = ListModule.OfSeq<string>(targets.Where(x => !String.contains(x, scnNames)));
                // An empty target list has nothing to miss, so it returns Ok with the empty list.
                return notFound.IsEmpty
                    ? FSharpResult<FSharpList<string>, Errors.IFault>.NewOk(targets)
                    : FSharpResult<FSharpList<string>, Errors.IFault>.NewError(Errors.ScenarioError.NewTargetScenariosNotFound(notFound, scnNames));
            }
        }
    }
}

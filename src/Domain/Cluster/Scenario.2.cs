/*
 * Chooses and prepares the scenarios for a clustered run, split between a coordinator node and
 * agent nodes. On the coordinator side, target names come from the coordinator's own targets plus
 * the scenarios of agent groups that have connected agents. These names are validated against the
 * registered scenarios, given the agents' default load simulations, and enabled only where the
 * coordinator itself targets them. Further helpers scale load simulations by a per-scenario
 * cluster count, merge scenario lists, and number partitions per node. Partition numbering relies
 * on the Agent side to resolve which scenarios an agent group runs.
 */
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using NBomber.Configuration;
using NBomber.Contracts;
using NBomber.Contracts.Internal;
using NBomber.Contracts.Internal.Cluster;
using NBomber.Extensions.Internal;
using System;
using System.Collections.Generic;
using System.Linq;
using StringExt = NBomber.Extensions.Internal.String;

namespace NBomber.Domain.Cluster
{
    internal static class Scenario
    {
        internal static class Coordinator
        {
            internal static FSharpResult<FSharpList<DomainTypes.Scenario>, Errors.ScenarioError> filterClusterTargetScenarios(FSharpList<string> cordTargets, AgentsSessionArgs agentArgs, FSharpList<AgentNodeInfo> agents, FSharpList<DomainTypes.Scenario> registeredScenarios)
            {
                // Group names of the agents actually connected; group settings with no connected
                // agent contribute no scenario names below.
                var regNames = ListModule.Map(FuncConvert.FromFunc((AgentNodeInfo x) => x.agentGroup), agents);

                // Coordinator targets followed by the scenarios of every connected group, passed
                // through filterUnique. For example, cordTargets ["a"] and a connected group
                // listing ["a","b"] give a merged list of ["a","a","b"] before that call.
                var targetScenarioNames =
                    SeqModule.ToList(StringExt.filterUnique(
                        ListModule.Append(
                            cordTargets,
                            ListModule.Collect(
                                FuncConvert.FromFunc((AgentGroupSettings agentSetting) => agentSetting.scenarios),
                                ListModule.Filter(
                                    FuncConvert.FromFunc((AgentGroupSettings agentSetting) => StringExt.contains(agentSetting.agentGroup, regNames)),
                                    agentArgs.agentGroups)))));

                var scenarioNames = ScenarioModule.getScnNames(registeredScenarios);

                // A validation error is returned as is; on success only the names it reports as
                // available are used to pick scenarios.
                var availableNames = ScenarioModule.Validation.checkAvailableTargets(targetScenarioNames, scenarioNames);
                if (availableNames.IsError)
                    return FSharpResult<FSharpList<DomainTypes.Scenario>, Errors.ScenarioError>.NewError(availableNames.ErrorValue);

                var targetScns = ScenarioModule.filterTargetScenarios(availableNames.ResultValue, registeredScenarios);
                // An empty match is turned into an error that carries both the requested names and
                // every registered scenario name, so the caller can report what was asked for
                // against what exists.
                if (targetScns.Length > 0)
                    return FSharpResult<FSharpList<DomainTypes.Scenario>, Errors.ScenarioError>.NewOk(targetScns);

                var allScnNames = ListModule.Map(FuncConvert.FromFunc((DomainTypes.Scenario x) => x.scnName), registeredScenarios);
                return FSharpResult<FSharpList<DomainTypes.Scenario>, Errors.ScenarioError>.NewError(Errors.ScenarioError.NewTargetScenariosNotFound(targetScenarioNames, allScnNames));
            }

            /// <summary>
            /// The inner map rebuilds every scenario with the enabled flag set to false. The outer
            /// map then sets it back to true only for names in coordinatorTargets. Scenarios not
            /// targeted by the coordinator stay in the list but are disabled.
            /// </summary>
            internal static FSharpList<DomainTypes.Scenario> enableCoordinatorScenarios(FSharpList<string> coordinatorTargets, FSharpList<DomainTypes.Scenario> registeredScenarios)
            {
                return ListModule.Map(FuncConvert.FromFunc((DomainTypes.Scenario x) =>
                    StringExt.contains(x.scnName, coordinatorTargets)
                        ? new DomainTypes.Scenario(x.scnName, x.path, x.targetScns, x.conDataFeed, x.loadSimulations, x.conInit, x.conClean, x.stepsOrder, x.clean, x.reqTimeout, true, x.isInitialized, x.repeatOrder, x.dataFeeds, x.execOrder, x.randomSeed)
                        : x),
                    ListModule.Map(FuncConvert.FromFunc((DomainTypes.Scenario x) =>
                        new DomainTypes.Scenario(x.scnName, x.path, x.targetScns, x.conDataFeed, x.loadSimulations, x.conInit, x.conClean, x.stepsOrder, x.clean, x.reqTimeout, false, x.isInitialized, x.repeatOrder, x.dataFeeds, x.execOrder, x.randomSeed)),
                        registeredScenarios));
            }

            /// <summary>
            /// Keeps an agent only when its group has settings in agentArgs and those settings list
            /// at least one of the given scenario names. Agents whose group has no settings are
            /// dropped.
            /// </summary>
            internal static FSharpList<AgentNodeInfo> filterTargetAgents(FSharpList<DomainTypes.Scenario> scenarios, AgentsSessionArgs agentArgs, FSharpList<AgentNodeInfo> agents)
            {
                var scnNames = ListModule.Map(FuncConvert.FromFunc((DomainTypes.Scenario x) => x.scnName), scenarios);

                return ListModule.Filter(FuncConvert.FromFunc((AgentNodeInfo agent) =>
                {
                    // When several group settings share a name, only the first one found is
                    // consulted.
                    var x = SeqModule.TryFind(FuncConvert.FromFunc((AgentGroupSettings ag) => string.Equals(ag.agentGroup, agent.agentGroup)), agentArgs.agentGroups);
                    if (x == null) return false;

                    var agentGroup = x.Value;
                    return SeqModule.Exists(FuncConvert.FromFunc((string target) => StringExt.contains(target, scnNames)), agentGroup.scenarios);
                }), agents);
            }

            /// <summary>
            /// Expects target, loadSimulation and defaultLoadSimulations in the session args to be
            /// Some, since each is read with Value. The steps run in this order: select the cluster
            /// targets, apply the agents' default load simulations, then set the enabled flags from
            /// the coordinator targets.
            /// </summary>
            internal static FSharpResult<FSharpList<DomainTypes.Scenario>, Errors.AppError> getClusterTargetScenarios(SessionArgs cordArgs, AgentsSessionArgs agentArgs, FSharpList<AgentNodeInfo> agents, FSharpList<DomainTypes.Scenario> regScenarios)
            {
                var clusterTargetScns = filterClusterTargetScenarios(cordArgs.pluginsArgs.target.Value, agentArgs, agents, regScenarios);
                // The scenario error is wrapped as an application error so callers see a single
                // error type.
                if (clusterTargetScns.IsError)
                    return FSharpResult<FSharpList<DomainTypes.Scenario>, Errors.AppError>.NewError(Errors.AppError.NewScenario(clusterTargetScns.ErrorValue));

                var updatedScns = ScenarioModule.applySettings(agentArgs.localSessionArgs.pluginsArgs.loadSimulation.Value.defaultLoadSimulations.Value, clusterTargetScns.ResultValue);
                return FSharpResult<FSharpList<DomainTypes.Scenario>, Errors.AppError>.NewOk(enableCoordinatorScenarios(cordArgs.pluginsArgs.target.Value, updatedScns));
            }

            /// <summary>
            /// Returns the names of agent groups whose scenario list contains scnName, in the order
            /// the groups are configured; the result is empty when no group runs it.
            /// </summary>
            internal static FSharpList<string> getAgentGroupTargetScenarios(AgentsSessionArgs agentArgs, string scnName)
            {
                return ListModule.Map(
                    FuncConvert.FromFunc((AgentGroupSettings x) => x.agentGroup),
                    ListModule.Filter(FuncConvert.FromFunc((AgentGroupSettings x) => StringExt.contains(scnName, x.scenarios)), agentArgs.agentGroups));
            }

            /// <summary>
            /// Multiplies only the load-volume figures (copies, rate, minRate and maxRate) by the
            /// count for the scenario's name. Durations, intervals, iterations and the other load
            /// simulation properties are copied unchanged.
            /// </summary>
            internal static FSharpList<DomainTypes.Scenario> updateLoadSimulationsForCluster(FSharpFunc<string, int> getScenarioClusterCount, FSharpList<DomainTypes.Scenario> scenarios)
            {
                return ListModule.Map(FuncConvert.FromFunc((DomainTypes.Scenario scn) =>
                {
                    // The count is looked up once per scenario and applied to each of its load
                    // simulations. For example, KeepConstant with 10 copies and a count of 3
                    // becomes 30 copies.
                    var scnClusterCount = getScenarioClusterCount.Invoke(scn.scnName);
                    var loadSimulations = ListModule.Map(FuncConvert.FromFunc((DomainTypes.LoadSimulationProps simulation) => simulation.loadSimulation switch
                    {
                        LoadSimulation.RampingConstant s => new DomainTypes.LoadSimulationProps(LoadSimulation.NewRampingConstant(s.copies * scnClusterCount, s.during), simulation.stepName, simulation.duringMs, simulation.order, simulation.duringMinMs, simulation.applyToStepTimeout),
                        LoadSimulation.KeepConstant s => new DomainTypes.LoadSimulationProps(LoadSimulation.NewKeepConstant(s.copies * scnClusterCount, s.during), simulation.stepName, simulation.duringMs, simulation.order, simulation.duringMinMs, simulation.applyToStepTimeout),
                        LoadSimulation.RampingInject s => new DomainTypes.LoadSimulationProps(LoadSimulation.NewRampingInject(s.rate * scnClusterCount, s.interval, s.during), simulation.stepName, simulation.duringMs, simulation.order, simulation.duringMinMs, simulation.applyToStepTimeout),
                        LoadSimulation.Inject s => new DomainTypes.LoadSimulationProps(LoadSimulation.NewInject(s.rate * scnClusterCount, s.interval, s.during), simulation.stepName, simulation.duringMs, simulation.order, simulation.duringMinMs, simulation.applyToStepTimeout),
                        LoadSimulation.InjectRandom s => new DomainTypes.LoadSimulationProps(LoadSimulation.NewInjectRandom(s.minRate * scnClusterCount, s.maxRate * scnClusterCount, s.interval, s.during), simulation.stepName, simulation.duringMs, simulation.order, simulation.duringMinMs, simulation.applyToStepTimeout),
                        LoadSimulation.IterationsForConstant s => new DomainTypes.LoadSimulationProps(LoadSimulation.NewIterationsForConstant(s.copies * scnClusterCount, s.iterations), simulation.stepName, simulation.duringMs, simulation.order, simulation.duringMinMs, simulation.applyToStepTimeout),
                        LoadSimulation.IterationsForInject s => new DomainTypes.LoadSimulationProps(LoadSimulation.NewIterationsForInject(s.rate * scnClusterCount, s.interval, s.iterations), simulation.stepName, simulation.duringMs, simulation.order, simulation.duringMinMs, simulation.applyToStepTimeout),
                        _ => simulation,
                    }), scn.loadSimulations);

                    return new DomainTypes.Scenario(scn.scnName, scn.path, scn.targetScns, scn.conDataFeed, loadSimulations, scn.conInit, scn.conClean, scn.stepsOrder, scn.clean, scn.reqTimeout, scn.isEnabled, scn.isInitialized, scn.repeatOrder, scn.dataFeeds, scn.execOrder, scn.randomSeed);
                }), scenarios);
            }

            /// <summary>
            /// Appends the cluster targets before the coordinator's scenarios and sorts initialized
            /// scenarios first, because b is compared to a. DistinctBy keeps the first occurrence
            /// of each name, so an initialized copy wins over an uninitialized one. Since
            /// List.sortWith is stable, the cluster-target copy wins when both copies have the same
            /// flag.
            /// </summary>
            internal static FSharpList<DomainTypes.Scenario> mergeScenarios(FSharpList<DomainTypes.Scenario> clusterTargetScenarios, FSharpList<DomainTypes.Scenario> initializedCordScenarios)
            {
                return ListModule.DistinctBy(
                    FuncConvert.FromFunc((DomainTypes.Scenario x) => x.scnName),
                    ListModule.SortWith(
                        FuncConvert.FromFunc((DomainTypes.Scenario a, DomainTypes.Scenario b) => b.isInitialized.CompareTo(a.isInitialized)),
                        ListModule.Append(clusterTargetScenarios, initializedCordScenarios)));
            }

            /// <summary>
            /// Assigns each node a 1-based partition number per scenario, plus the total number of
            /// partitions for that scenario.
            /// </summary>
            internal static FSharpMap<string, FSharpMap<string, ScenarioPartition>> createScenarioPartitions(
                FSharpList<AgentNodeInfo> agents,
                FSharpList<AgentGroupSettings> agentGroups,
                FSharpList<string> coordinatorTargets,
                string cordNodeId,
                FSharpList<DomainTypes.Scenario> clusterTargetScenarios)
            {
                // Every node gets an empty scenario-to-number table, the coordinator first and
                // then each agent, so nodes that run nothing still appear in the result.
                var agentPartitions = Dict.ofSeq(SeqModule.Append(
                    new[] { new Tuple<string, Dictionary<string, int>>(cordNodeId, new Dictionary<string, int>()) },
                    SeqModule.Map(FuncConvert.FromFunc((AgentNodeInfo x) => new Tuple<string, Dictionary<string, int>>(x.nodeId, new Dictionary<string, int>())), agents)));

                // Running partition count per scenario, starting at zero; its final value becomes
                // the partition total.
                var allPartitions = Dict.ofSeq(SeqModule.Map(FuncConvert.FromFunc((DomainTypes.Scenario x) => new Tuple<string, int>(x.scnName, 0)), clusterTargetScenarios));
                var cordScenarios = new FSharpSet<string>(coordinatorTargets);

                // Agents are numbered before the coordinator, in list order.
                foreach (var scn in clusterTargetScenarios)
                {
                    foreach (var agent in agents)
                    {
                        // Returns None when the agent's group has no settings, which leaves that
                        // agent without partitions.
                        var ag = Agent.filterTargetScenarios(agent.agentGroup, agentGroups, clusterTargetScenarios);
                        if (ag != null && ListModule.Exists(FuncConvert.FromFunc((DomainTypes.Scenario x) => string.Equals(x.scnName, scn.scnName)), ag.Value))
                        {
                            // The pre-increment makes numbers start at 1. For example, with two
                            // agents in a group running "s" and the coordinator also targeting
                            // "s", the agents get 1 and 2 and the coordinator gets 3.
                            var partitionId = ++allPartitions[scn.scnName];
                            agentPartitions[agent.nodeId][scn.scnName] = partitionId;
                        }
                    }
                }

                foreach (var scn in clusterTargetScenarios)
                {
                    // Only scenarios in clusterTargetScenarios are counted, so a coordinator
                    // target missing from that list gets no partition.
                    if (cordScenarios.Contains(scn.scnName))
                    {
                        var partitionId = ++allPartitions[scn.scnName];
                        agentPartitions[cordNodeId][scn.scnName] = partitionId;
                    }
                }

                // Each partition pairs the node's number with the scenario's final count, which is
                // read only after both loops have finished.
                return MapModule.OfSeq(agentPartitions.Select(_ =>
                {
                    return new Tuple<string, FSharpMap<string, ScenarioPartition>>(_.Key, MapModule.OfSeq(_.Value.Select(p =>
                    {
                        return new Tuple<string, ScenarioPartition>(p.Key, new ScenarioPartition(p.Value, allPartitions[p.Key]));
                    })));
                }));
            }
        }

        internal static class Agent
        {
            /// <summary>
            /// Returns None when no settings match the group name, and otherwise Some of the
            /// group's scenarios found in the list, possibly empty. Only the first matching
            /// settings entry is used.
            /// </summary>
            internal static FSharpOption<FSharpList<DomainTypes.Scenario>> filterTargetScenarios(string currentAgentGroup, FSharpList<AgentGroupSettings> agentGroups, FSharpList<DomainTypes.Scenario> scenarios)
            {
                var x = ListModule.TryFind(FuncConvert.FromFunc((AgentGroupSettings g) => string.Equals(currentAgentGroup, g.agentGroup)), agentGroups);
                if (x == null) return FSharpOption<FSharpList<DomainTypes.Scenario>>.None;
                return FSharpOption<FSharpList<DomainTypes.Scenario>>.Some(ScenarioModule.filterTargetScenarios(x.Value.scenarios, scenarios));
            }
        }
    }
}

/*
 * Works out how the coordinator and agents of a cluster share the load of their scenarios. The
 * coordinator keeps the cluster target scenarios and enables only its own targets. It keeps the
 * agents whose group names at least one of those scenarios and multiplies each load simulation by
 * the scenario's cluster count. It then numbers each node's share of every scenario.
 * Agent.filterTargetScenarios is the shared lookup from an agent group to its scenarios, and
 * createScenarioPartitions relies on it. Scenarios are immutable records, so every change builds a
 * new Scenario and copies the other fields across.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NBomber.Contracts;
using NBomber.Contracts.Internal;
using NBomber.Contracts.Internal.Cluster;
using NBomber.Configuration;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using Dict = NBomber.Extensions.Internal.Dict;
using Str = NBomber.Extensions.Internal.String;
using ContractLoadSimulation = NBomber.Contracts.LoadSimulation;

namespace NBomber.Domain.Cluster
{
    internal static partial class Scenario
    {
        /// <summary>
        /// Wraps a C# delegate as an F# function so it can be passed to ListModule, SeqModule,
        /// OptionModule and ResultModule.
        /// </summary>
        private static FSharpFunc<T, TResult> Fn<T, TResult>(Func<T, TResult> f) => FuncConvert.FromFunc(f);

        internal static partial class Coordinator
        {
            /// <summary>
            /// Works in two passes. The first rebuilds every scenario with isEnabled set to false.
            /// The second turns it back on only where the name is found in coordinatorTargets by
            /// Str.contains. With an empty target list, every scenario comes back disabled.
            /// </summary>
            internal static FSharpList<DomainTypes.Scenario> enableCoordinatorScenarios(FSharpList<string> coordinatorTargets,
                                                                                        FSharpList<DomainTypes.Scenario> registeredScenarios)
            {
                var disabledScenarios = ListModule.Map(Fn<DomainTypes.Scenario, DomainTypes.Scenario>(x =>
                    new DomainTypes.Scenario(x.scnName, x.scnInit, x.clean, x.pluginsSettings, x.loadSimulations,
                                             x.minWorkingTime, x.timeout, x.schema, x.stepCount, false, x.isInitialized,
                                             x.weight, x.contextLogger)), registeredScenarios);

                return ListModule.Map(Fn<DomainTypes.Scenario, DomainTypes.Scenario>(x =>
                {
                    if(Str.contains(x.scnName, coordinatorTargets))
                        return new DomainTypes.Scenario(x.scnName, x.scnInit, x.clean, x.pluginsSettings, x.loadSimulations,
                                                        x.minWorkingTime, x.timeout, x.schema, x.stepCount, true, x.isInitialized,
                                                        x.weight, x.contextLogger);
                    else
                        return x;
                }), disabledScenarios);
            }

            /// <summary>
            /// Keeps an agent only if its group exists in agentArgs.agentsGroup and that group
            /// lists at least one of the given scenario names. Agents whose group is missing are
            /// dropped.
            /// </summary>
            internal static FSharpList<AgentNodeInfo> filterTargetAgents(FSharpList<DomainTypes.Scenario> scenarios,
                                                                         AgentsSessionArgs agentArgs,
                                                                         FSharpList<AgentNodeInfo> agents)
            {
                var scnNames = ListModule.Map(Fn<DomainTypes.Scenario, string>(x => x.scnName), scenarios);
                return ListModule.Filter(Fn<AgentNodeInfo, bool>(agent =>
                {
                    // True when any scenario name configured for the group appears among scnNames.
                    var existAnyValidGroup = Fn<AgentGroupSettings, bool>(ag =>
                            ag.scenarios.Any(target => Str.contains(target, scnNames)));

                    // Takes the first group setting whose name equals the agent's group, so a
                    // duplicated group name uses only its first entry.
                    var agentGroup = SeqModule.TryFind(Fn<AgentGroupSettings, bool>(ag => string.Equals(ag.agentGroup, agent.agentGroup)),
                                                       agentArgs.agentsGroup);

                    // A missing group maps to None, and DefaultValue turns that into false.
                    return OptionModule.DefaultValue(false, OptionModule.Map(existAnyValidGroup, agentGroup));

                }), agents);
            }


            /// <summary>
            /// Post-processing runs only if filterClusterTargetScenarios succeeds; an error result
            /// is passed through untouched. Both options are read with .Value, so the coordinator
            /// target list and the agents' global scenario settings must be set.
            /// </summary>
            internal static FSharpResult<FSharpList<DomainTypes.Scenario>, Errors.AppError> getClusterTargetScenarios(SessionArgs cordArgs,
                                                                                                                      AgentsSessionArgs agentArgs,
                                                                                                                      FSharpList<AgentNodeInfo> agents,
                                                                                                                      FSharpList<DomainTypes.Scenario> regScenarios)
            {
                return ResultModule.Map(Fn<FSharpList<DomainTypes.Scenario>, FSharpList<DomainTypes.Scenario>>(targetScn =>
                    {
                        // The agents' global scenario settings are applied first, and the enabled
                        // flags are set afterwards. If enableCoordinatorScenarios ran first, its
                        // flags could be overwritten.
                        var scns = ScenarioModule.applySettings(agentArgs.sessionArgs.config.scenarioSettings.Value.scenariosGlobalSettings.Value, targetScn);
                        return enableCoordinatorScenarios(cordArgs.config.coordinatorTargetScenarios.Value, scns);
                    }),
                    filterClusterTargetScenarios(cordArgs.config.coordinatorTargetScenarios.Value, agentArgs, agents, regScenarios));
            }


            /// <summary>
            /// Returns every group whose scenario list contains scnName, keeping the order of
            /// agentArgs.agentsGroup. The result is empty if no group runs it.
            /// </summary>
            internal static FSharpList<string> getCurrentAgentGroups(AgentsSessionArgs agentArgs, string scnName)
            {
                return ListModule.Map(Fn<AgentGroupSettings, string>(x => x.agentGroup),
                                      ListModule.Filter(Fn<AgentGroupSettings, bool>(x => Str.contains(scnName, x.scenarios)), agentArgs.agentsGroup));
            }


            /// <summary>
            /// Each load simulation is configured per node, so its copies or rates are scaled by
            /// how many nodes run the scenario. Durations and intervals are left as they are.
            /// </summary>
            internal static FSharpList<DomainTypes.Scenario> updateLoadSimulationsForCluster(FSharpFunc<string, int> getScenarioClusterCount,
                                                                                             FSharpList<DomainTypes.Scenario> scenarios)
            {
                return ListModule.Map(Fn<DomainTypes.Scenario, DomainTypes.Scenario>(scn =>
                {
                    // The count is looked up once per scenario and used for all of its
                    // simulations.
                    var scnClusterCount = getScenarioClusterCount.Invoke(scn.scnName);
                    var loadSim = ListModule.Map(Fn<DomainTypes.LoadSimulation, DomainTypes.LoadSimulation>(simulation =>
                    {
                        var ls = simulation.simulation;

                        // load is set per node, to calculate cluster behaviour we multiply it by the scenario's cluster count
                        if(ls.IsRampingConstant)
                        {
                            // RampingConstant with 5 copies and a cluster count of 3 becomes 15
                            // copies over the same duration.
                            var x = (ContractLoadSimulation.RampingConstant)ls;
                            return new DomainTypes.LoadSimulation(ContractLoadSimulation.NewRampingConstant(x.copies * scnClusterCount, x.during),
                                                                  simulation.simulationStats, simulation.actionDataLimit, simulation.durationStats, simulation.timeout);
                        }

                        if(ls.IsKeepConstant)
                        {
                            // KeepConstant with 10 copies on 4 nodes becomes 40 copies.
                            var x = (ContractLoadSimulation.KeepConstant)ls;
                            return new DomainTypes.LoadSimulation(ContractLoadSimulation.NewKeepConstant(x.copies * scnClusterCount, x.during),
                                                                  simulation.simulationStats, simulation.actionDataLimit, simulation.durationStats, simulation.timeout);
                        }

                        if(ls.IsRampingInject)
                        {
                            // Only the rate is multiplied. The interval keeps its length, so the
                            // injection frequency stays the same.
                            var x = (ContractLoadSimulation.RampingInject)ls;
                            return new DomainTypes.LoadSimulation(ContractLoadSimulation.NewRampingInject(x.rate * scnClusterCount, x.interval, x.during),
                                                                  simulation.simulationStats, simulation.actionDataLimit, simulation.durationStats, simulation.timeout);
                        }

                        if(ls.IsInject)
                        {
                            // Inject with a rate of 20 on 2 nodes becomes a rate of 40 per
                            // interval.
                            var x = (ContractLoadSimulation.Inject)ls;
                            return new DomainTypes.LoadSimulation(ContractLoadSimulation.NewInject(x.rate * scnClusterCount, x.interval, x.during),
                                                                  simulation.simulationStats, simulation.actionDataLimit, simulation.durationStats, simulation.timeout);
                        }

                        if(ls.IsInjectRandom)
                        {
                            // Both bounds are scaled, so the random range keeps its proportions: a
                            // range of 1–5 on 3 nodes becomes 3–15.
                            var x = (ContractLoadSimulation.InjectRandom)ls;
                            return new DomainTypes.LoadSimulation(ContractLoadSimulation.NewInjectRandom(x.minRate * scnClusterCount, x.maxRate * scnClusterCount, x.interval, x.during),
                                                                  simulation.simulationStats, simulation.actionDataLimit, simulation.durationStats, simulation.timeout);
                        }

                        // Any other kind of simulation passes through unscaled.
                        return simulation;

                    }), scn.loadSimulations);

                    // Only loadSimulations is replaced; every other field is copied from the
                    // original.
                    return new DomainTypes.Scenario(scn.scnName, scn.scnInit, scn.clean, scn.pluginsSettings, loadSim,
                                                    scn.minWorkingTime, scn.timeout, scn.schema, scn.stepCount,
                                                    scn.isEnabled, scn.isInitialized, scn.weight, scn.contextLogger);
                }), scenarios);
            }


            /// <summary>
            /// Where both lists contain the same scenario name, exactly one copy is kept. The
            /// ordering decides which one survives.
            /// </summary>
            internal static FSharpList<DomainTypes.Scenario> mergeScenarios(FSharpList<DomainTypes.Scenario> clusterTargetScenarios,
                                                                            FSharpList<DomainTypes.Scenario> initializedCordScenarios)
            {
                // OrderByDescending is stable, so initialized scenarios come first, and within
                // each group the cluster targets stay ahead of the coordinator's own scenarios.
                var merged = ListModule.Append(clusterTargetScenarios, initializedCordScenarios)
                                       .OrderByDescending(x => x.isInitialized);

                // DistinctBy keeps the first occurrence of each name. If "a" is uninitialized in
                // the cluster list but initialized in the coordinator list, the initialized copy
                // wins. If both have the same state, the cluster copy wins.
                return ListModule.DistinctBy(Fn<DomainTypes.Scenario, string>(x => x.scnName), ListModule.OfSeq(merged));
            }


            /// <summary>
            /// Gives every node a map from scenario name to its partition number and the total
            /// count for that scenario. Nodes that run nothing get an empty map.
            /// </summary>
            internal static FSharpMap<string, FSharpMap<string, ScenarioPartition>> createScenarioPartitions(FSharpList<AgentNodeInfo> agents,
                                                                                                              FSharpList<AgentGroupSettings> agentGroups,
                                                                                                              FSharpList<string> coordinatorTargets,
                                                                                                              string cordNodeId,
                                                                                                              FSharpList<DomainTypes.Scenario> clusterTargetScenarios)
            {
                // One empty per-node counter table is created for the coordinator and one for each
                // agent, so later writes always find their node.
                var partitions = Dict.ofSeq(new[] { new Tuple<string, Dictionary<string, int>>(cordNodeId, new Dictionary<string, int>()) }
                                        .Concat(agents.Select(x => new Tuple<string, Dictionary<string, int>>(x.nodeId, new Dictionary<string, int>()))));

                // A running total of partitions per scenario, starting at zero.
                var allPartitions = Dict.ofSeq(clusterTargetScenarios.Select(x => new Tuple<string, int>(x.scnName, 0)));
                var coordinatorTargetScenarioSet = new FSharpSet<string>(coordinatorTargets);

                // we need to add all scenarios from cluster target scenarios
                foreach (var targetScenario in clusterTargetScenarios)
                {
                    foreach (var agent in agents)
                    {
                        // Resolves the agent's scenarios from its group, anew for each pair of
                        // scenario and agent.
                        var targetScenariosOpt = Agent.filterTargetScenarios(agent.agentGroup, agentGroups, clusterTargetScenarios);

                        // An agent whose group is not configured gets None, which is null at
                        // runtime, and takes no partition.
                        if(targetScenariosOpt == null)
                            continue;

                        var targetScenarios = targetScenariosOpt.Value;

                        // if agent contains a scenario, we need to allocate cluster resource and increment global counter
                        if(targetScenarios.Any(x => x.scnName == targetScenario.scnName))
                        {
                            // Agents are numbered in list order from 1. For example, with two
                            // agents running "a", the first gets 1 and the second gets 2.
                            var counter = allPartitions[targetScenario.scnName] + 1;
                            allPartitions[targetScenario.scnName] = counter;
                            partitions[agent.nodeId][targetScenario.scnName] = counter;
                        }
                    }
                }

                // we need to add all target scenarios that the coordinator runs itself
                foreach (var targetScenario in clusterTargetScenarios)
                {
                    // Coordinator partitions are handed out only after all agents, so the
                    // coordinator always takes the highest number for its scenarios. In the
                    // example above it would get 3.
                    if(coordinatorTargetScenarioSet.Contains(targetScenario.scnName))
                    {
                        var counter = allPartitions[targetScenario.scnName] + 1;
                        allPartitions[targetScenario.scnName] = counter;
                        partitions[cordNodeId][targetScenario.scnName] = counter;
                    }
                }

                // The mutable dictionaries are turned into immutable F# maps.
                return MapModule.OfSeq(partitions.Select(x =>
                {
                    var nodeId = x.Key;
                    var nodePartitions = x.Value;
                    return new Tuple<string, FSharpMap<string, ScenarioPartition>>(nodeId, MapModule.OfSeq(nodePartitions.Select(p =>
                    {
                        var scnName = p.Key;
                        var partition = p.Value;
                        // The total is read after both loops have finished, so every node's
                        // partition carries the final count. In the example above that is
                        // ScenarioPartition(1, 3), (2, 3) and (3, 3).
                        return new Tuple<string, ScenarioPartition>(scnName, new ScenarioPartition(partition, allPartitions[scnName]));
                    })));
                }));
            }
        }

        internal static class Agent
        {
            /// <summary>
            /// Finds the first group whose name equals currentAgentGroup and filters the scenarios
            /// by that group's scenario names. Returns None when no group matches, which callers
            /// read as null.
            /// </summary>
            internal static FSharpOption<FSharpList<DomainTypes.Scenario>> filterTargetScenarios(string currentAgentGroup,
                                                                                                 FSharpList<AgentGroupSettings> agentGroups,
                                                                                                 FSharpList<DomainTypes.Scenario> scenarios)
            {
                return OptionModule.Map(Fn<AgentGroupSettings, FSharpList<DomainTypes.Scenario>>(group => ScenarioModule.filterTargetScenarios(group.scenarios, scenarios)),
                                        ListModule.TryFind(Fn<AgentGroupSettings, bool>(x => string.Equals(currentAgentGroup, x.agentGroup)), agentGroups));
            }
        }
    }
}

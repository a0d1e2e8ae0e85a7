/*
 * Selects which registered scenarios a cluster run executes and how their load is spread over the
 * nodes. On the coordinator side, target names come from the coordinator's own list and from the
 * settings of agent groups that have connected agents. These names are validated against the
 * registered scenarios, and the matching scenarios get the agents' disabled sinks applied; every
 * scenario except the coordinator's own targets is then disabled. Helpers then pick the agents
 * whose group targets a chosen scenario and scale load simulations by each scenario's node count.
 * They also merge the cluster list with the coordinator's initialized scenarios and give every
 * node a numbered partition per scenario. The Agent side resolves one agent group to the scenarios
 * that group targets.
 */
using System;
using System.Collections.Generic;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using NBomber.Configuration;
using NBomber.Contracts;
using static NBomber.Contracts.Cluster;
using NBomber.Contracts.Stats;
using NBomber.Extensions.Internal;
using System.Linq;

namespace NBomber.Domain.Cluster
{
    internal static class Scenario
    {
        internal static class Coordinator
        {
            /// <summary>
            /// Returns the registered scenarios named either by the coordinator's targets or by the
            /// scenario lists of agent groups with at least one connected agent. If
            /// checkAvailableTargets rejects the unique targets, that fault is returned as is. If
            /// the validated targets match no registered scenario, the result is a
            /// TargetScenariosNotFound error carrying the unique targets and every registered
            /// scenario name.
            /// </summary>
            internal static FSharpResult<FSharpList<DomainTypes.Scenario>, Errors.IFault> filterClusterTargetScenarios(
                FSharpList<string> cordTargets,
                AgentsSessionArgs agentArgs,
                FSharpList<AgentNodeInfo> agents,
                FSharpList<DomainTypes.Scenario> registeredScenarios)
            {
                // Group names of the connected agents, used only for membership tests. A group
                // configured in agentsGroupSettings with no connected agent adds no targets.
                var availableAgentsGroups = Microsoft.FSharp.Collections.ListModule.Map(
                    FuncConvert.FromFunc((AgentNodeInfo x) => x.agentGroup), agents);
                // Coordinator targets come first, then the scenarios of each matching group in
                // settings order, so repeats are expected here. For example, coordinator ["a"]
                // plus one group listing ["a","b"] gives ["a","a","b"].
                var targets = (Microsoft.FSharp.Core.Operators.op_Append(
                    cordTargets,
                    Microsoft.FSharp.Collections.ListModule.Collect(FuncConvert.FromFunc((AgentGroupSettings x) => x.scenarios), 
                        Microsoft.FSharp.Collections.ListModule.Filter(
                            FuncConvert.FromFunc((AgentGroupSettings agentSetting) =>
                                NBomber.Extensions.Internal.String.contains(agentSetting.agentGroup, availableAgentsGroups)),
                            agentArgs.agentsGroupSettings))));
                // These unique targets are what get validated and what the not-found error
                // reports.
                var uniqueTargets = Microsoft.FSharp.Collections.SeqModule.ToList(
                    NBomber.Extensions.Internal.String.filterUnique(targets));
                
                var scnNames = ScenarioModule.getScnNames(registeredScenarios);
                // On success, the validated list rather than the raw targets selects the scenarios
                // below.
                var checkResult = ScenarioModule.Validation.checkAvailableTargets(uniqueTargets, scnNames);
                if (checkResult.IsError)
                    return FSharpResult<FSharpList<DomainTypes.Scenario>, Errors.IFault>.NewError(checkResult.ErrorValue);

                var targetScns = ScenarioModule.filterTargetScenarios(checkResult.ResultValue, registeredScenarios);
                // An empty selection is turned into an error instead of an empty Ok result.
                return targetScns.Length > 0
                    ? FSharpResult<FSharpList<DomainTypes.Scenario>, Errors.IFault>.NewOk(targetScns)
                    : FSharpResult<FSharpList<DomainTypes.Scenario>, Errors.IFault>.NewError(
                        Errors.ScenarioError.NewTargetScenariosNotFound(
                                uniqueTargets,
                                Microsoft.FSharp.Collections.ListModule.Map(
                                    FuncConvert.FromFunc((DomainTypes.Scenario x) => x.scenarioName), registeredScenarios)));
            }

            /// <summary>
            /// The inner map runs first and sets enabled to false on every registered scenario. The
            /// outer map then sets enabled back to true only for names in coordinatorTargets, so no
            /// scenario keeps its earlier flag. Example: targets ["a"] over scenarios a and b gives
            /// a enabled and b disabled. All other fields are copied unchanged.
            /// </summary>
            internal static FSharpList<DomainTypes.Scenario> enableCoordinatorScenarios(
                FSharpList<string> coordinatorTargets,
                FSharpList<DomainTypes.Scenario> registeredScenarios) =>
                    Microsoft.FSharp.Collections.ListModule.Map(
                        FuncConvert.FromFunc((DomainTypes.Scenario x) => 
                            // coordinator starts scenario only if it is a target
                            NBomber.Extensions.Internal.String.contains(x.scenarioName, coordinatorTargets)
                                ? new DomainTypes.Scenario(
                                    scenarioName: x.scenarioName,
                                    scenarioInit: x.scenarioInit,
                                    targetScenarios: x.targetScenarios,
                                    warmUpDuration: x.warmUpDuration,
                                    loadSimulations: x.loadSimulations,
                                    timeout: x.timeout,
                                    minWaitTime: x.minWaitTime,
                                    maxWaitTime: x.maxWaitTime,
                                    enabledTrace: x.enabledTrace,
                                    verboseLogging: x.verboseLogging,
                                    enabled: true,
                                    isAddOnlyScenario: x.isAddOnlyScenario,
                                    sendStatsInterval: x.sendStatsInterval,
                                    customSettings: x.customSettings,
                                    sinks: x.sinks,
                                    scenarioClean: x.scenarioClean,
                                    run: x.run)
                                : x),
                        Microsoft.FSharp.Collections.ListModule.Map(
                            FuncConvert.FromFunc((DomainTypes.Scenario x) => new DomainTypes.Scenario(
                                scenarioName: x.scenarioName,
                                scenarioInit: x.scenarioInit,
                                targetScenarios: x.targetScenarios,
                                warmUpDuration: x.warmUpDuration,
                                loadSimulations: x.loadSimulations,
                                timeout: x.timeout,
                                minWaitTime: x.minWaitTime,
                                maxWaitTime: x.maxWaitTime,
                                enabledTrace: x.enabledTrace,
                                verboseLogging: x.verboseLogging,
                                enabled: false,
                                isAddOnlyScenario: x.isAddOnlyScenario,
                                sendStatsInterval: x.sendStatsInterval,
                                customSettings: x.customSettings,
                                sinks: x.sinks,
                                scenarioClean: x.scenarioClean,
                                run: x.run)),
                            registeredScenarios));

            /// <summary>
            /// Keeps each agent whose group has an entry in agentsGroupSettings that lists at least
            /// one of the given scenario names. An agent whose group has no entry maps to None and
            /// is dropped through DefaultValue(false). If several entries share a group name,
            /// TryFind uses only the first.
            /// </summary>
            internal static FSharpList<AgentNodeInfo> filterTargetAgents(
                FSharpList<DomainTypes.Scenario> scenarios, 
                AgentsSessionArgs agentArgs,
                FSharpList<AgentNodeInfo> agents)
            {
                FSharpList<string> scnNames = Microsoft.FSharp.Collections.ListModule.Map(
                    FuncConvert.FromFunc((DomainTypes.Scenario x) => x.scenarioName), scenarios);
                return Microsoft.FSharp.Collections.ListModule.Filter(
                    FuncConvert.FromFunc((AgentNodeInfo agent) => 
                        OptionModule.DefaultValue(false,
                            OptionModule.Map(
                                FuncConvert.FromFunc((AgentGroupSettings ag) =>
                                    Microsoft.FSharp.Collections.SeqModule.Exists(
                                        FuncConvert.FromFunc((string target) =>
                                            NBomber.Extensions.Internal.String.contains(target, scnNames)),
                                        ag.scenarios)),
                                Microsoft.FSharp.Collections.ListModule.TryFind(
                                    FuncConvert.FromFunc((AgentGroupSettings ag) => string.Equals(ag.agentGroup, agent.agentGroup)),
                                    agentArgs.agentsGroupSettings)))),
                    agents);
            }
            
            /// <summary>
            /// Reads .Value on coordinatorTargetScenarios, defaultSettings and disabledSinks, so
            /// all three options must be Some when this runs. The steps run in order: select
            /// targets, apply settings, then enable the coordinator's targets. An error from the
            /// selection step is returned without further work.
            /// </summary>
            internal static FSharpResult<FSharpList<DomainTypes.Scenario>, Errors.IFault> getClusterTargetScenarios(
                SessionArgs cordArgs, 
                AgentsSessionArgs agentArgs, 
                FSharpList<AgentNodeInfo> agents,
                FSharpList<DomainTypes.Scenario> regScenarios)
            {
                var result = filterClusterTargetScenarios(cordArgs.clusterSettings.coordinatorTargetScenarios.Value,
                    agentArgs, agents, regScenarios);
                if (result.IsError)
                    return FSharpResult<FSharpList<DomainTypes.Scenario>, Errors.IFault>.NewError(result.ErrorValue);

                // The disabled sinks are taken from the cluster default settings inside
                // agentArgs.sessionArgs, not from cordArgs.
                var scenarios = ScenarioModule.applySettings(agentArgs.sessionArgs.clusterSettings
                    .defaultSettings.Value.disabledSinks.Value, result.ResultValue);
                // Enabling runs last over the already-selected scenarios, so among them only the
                // coordinator's targets end up enabled.
                return FSharpResult<FSharpList<DomainTypes.Scenario>, Errors.IFault>.NewOk(
                    enableCoordinatorScenarios(cordArgs.clusterSettings.coordinatorTargetScenarios.Value, scenarios));
            }

            /// <summary>
            /// Returns the names of the agent groups whose scenario list contains scnName.
            /// </summary>
            internal static FSharpList<string> getScenarioAgentGroups(
                AgentsSessionArgs agentArgs, string scnName) =>
                    Microsoft.FSharp.Collections.ListModule.Map(
                        FuncConvert.FromFunc((AgentGroupSettings x) => x.agentGroup),
                        Microsoft.FSharp.Collections.ListModule.Filter(
                            FuncConvert.FromFunc((AgentGroupSettings x) =>
                                NBomber.Extensions.Internal.String.contains(scnName, x.scenarios)),
                        agentArgs.agentsGroupSettings));

            /// <summary>
            /// Multiplies the copy counts and rates of every load simulation by
            /// getScenarioClusterCount(scenario name). Durations, intervals, iteration counts and
            /// all other scenario fields are copied unchanged. Example: KeepConstant(copies 10,
            /// during 30s) with a count of 3 becomes KeepConstant(30, 30s). A count of 1 leaves the
            /// load as it was, and a count of 0 turns it to zero.
            /// </summary>
            internal static FSharpList<DomainTypes.Scenario> updateLoadSimulationsForCluster(
                FSharpFunc<string, int> getScenarioClusterCount,
                FSharpList<DomainTypes.Scenario> scenarios) =>
                Microsoft.FSharp.Collections.ListModule.Map(FuncConvert.FromFunc((DomainTypes.Scenario scn) =>
                    {
                        // Called once per scenario, before its simulations are mapped, so every
                        // simulation of one scenario shares the same multiplier.
                        var nodeCount = getScenarioClusterCount.Invoke(scn.scenarioName);
                        return new DomainTypes.Scenario(
                            scenarioName: scn.scenarioName,
                            scenarioInit: scn.scenarioInit,
                            targetScenarios: scn.targetScenarios,
                            warmUpDuration: scn.warmUpDuration,
                            loadSimulations: Microsoft.FSharp.Collections.ListModule.Map(
                                FuncConvert.FromFunc((DomainTypes.LoadSimulationProps simulation) =>
                                {
                                    // Each case rebuilds LoadSimulationProps, copying the
                                    // wait-time, data-size and data-feed fields; only the
                                    // simulation value is replaced.
                                    switch (simulation.simulation)
                                    {
                                        // Ramping target copies are scaled while the ramp duration
                                        // stays the same.
                                        case LoadSimulation.RampingConstant sim:
                                            return new DomainTypes.LoadSimulationProps(
                                                simulation: LoadSimulation.NewRampingConstant(sim.copies * nodeCount, sim.during),
                                                minWaitTime: simulation.minWaitTime,
                                                maxWaitTime: simulation.maxWaitTime,
                                                minDataKB: simulation.minDataKB,
                                                maxDataKB: simulation.maxDataKB,
                                                dataFeed: simulation.dataFeed);
                                        case LoadSimulation.KeepConstant sim:
                                            return new DomainTypes.LoadSimulationProps(
                                                simulation: LoadSimulation.NewKeepConstant(sim.copies * nodeCount, sim.during),
                                                minWaitTime: simulation.minWaitTime,
                                                maxWaitTime: simulation.maxWaitTime,
                                                minDataKB: simulation.minDataKB,
                                                maxDataKB: simulation.maxDataKB,
                                                dataFeed: simulation.dataFeed);
                                        // The rate per interval is scaled and the interval and
                                        // duration are kept. For example, rate 5 with a count of 4
                                        // becomes 20 per interval.
                                        case LoadSimulation.RampingInject sim:
                                            return new DomainTypes.LoadSimulationProps(
                                                simulation: LoadSimulation.NewRampingInject(sim.rate * nodeCount, sim.interval, sim.during),
                                                minWaitTime: simulation.minWaitTime,
                                                maxWaitTime: simulation.maxWaitTime,
                                                minDataKB: simulation.minDataKB,
                                                maxDataKB: simulation.maxDataKB,
                                                dataFeed: simulation.dataFeed);
                                        // Same scaling as RampingInject, applied to a fixed
                                        // injection rate.
                                        case LoadSimulation.Inject sim:
                                            return new DomainTypes.LoadSimulationProps(
                                                simulation: LoadSimulation.NewInject(sim.rate * nodeCount, sim.interval, sim.during),
                                                minWaitTime: simulation.minWaitTime,
                                                maxWaitTime: simulation.maxWaitTime,
                                                minDataKB: simulation.minDataKB,
                                                maxDataKB: simulation.maxDataKB,
                                                dataFeed: simulation.dataFeed);
                                        // Both bounds are scaled, so the random range keeps its
                                        // proportions. For example, min 2 and max 6 with a count
                                        // of 3 become 6 and 18.
                                        case LoadSimulation.InjectRandom sim:
                                            return new DomainTypes.LoadSimulationProps(
                                                simulation: LoadSimulation.NewInjectRandom(sim.minRate * nodeCount, sim.maxRate * nodeCount, sim.interval, sim.during),
                                                minWaitTime: simulation.minWaitTime,
                                                maxWaitTime: simulation.maxWaitTime,
                                                minDataKB: simulation.minDataKB,
                                                maxDataKB: simulation.maxDataKB,
                                                dataFeed: simulation.dataFeed);
                                        // Only copies grow; the iteration count is kept. For
                                        // example, copies 2 and iterations 100 with a count of 2
                                        // become copies 4 and iterations 100.
                                        case LoadSimulation.IterationsForConstant sim:
                                            return new DomainTypes.LoadSimulationProps(
                                                simulation: LoadSimulation.NewIterationsForConstant(sim.copies * nodeCount, sim.iterations),
                                                minWaitTime: simulation.minWaitTime,
                                                maxWaitTime: simulation.maxWaitTime,
                                                minDataKB: simulation.minDataKB,
                                                maxDataKB: simulation.maxDataKB,
                                                dataFeed: simulation.dataFeed);
                                        // The rate is scaled while the interval and iteration
                                        // count are kept.
                                        case LoadSimulation.IterationsForInject sim:
                                            return new DomainTypes.LoadSimulationProps(
                                                simulation: LoadSimulation.NewIterationsForInject(sim.rate * nodeCount, sim.interval, sim.iterations),
                                                minWaitTime: simulation.minWaitTime,
                                                maxWaitTime: simulation.maxWaitTime,
                                                minDataKB: simulation.minDataKB,
                                                maxDataKB: simulation.maxDataKB,
                                                dataFeed: simulation.dataFeed);
                                        // Any other simulation kind passes through without
                                        // scaling.
                                        default:
                                            return simulation;
                                    }
                                }),
                                scn.loadSimulations),
                            timeout: scn.timeout,
                            minWaitTime: scn.minWaitTime,
                            maxWaitTime: scn.maxWaitTime,
                            enabledTrace: scn.enabledTrace,
                            verboseLogging: scn.verboseLogging,
                            enabled: scn.enabled,
                            isAddOnlyScenario: scn.isAddOnlyScenario,
                            sendStatsInterval: scn.sendStatsInterval,
                            customSettings: scn.customSettings,
                            sinks: scn.sinks,
                            scenarioClean: scn.scenarioClean,
                            run: scn.run
                        );
                    }),
                    scenarios);


            /// <summary>
            /// Concatenates the cluster targets and then the coordinator's initialized scenarios.
            /// It sorts in descending order of isAddOnlyScenario (b compared with a), so add-only
            /// scenarios come first, then keeps the first scenario per name. ListModule.SortWith is
            /// stable, so when the flags are equal the cluster-target copy wins. Example: "a" that
            /// is not add-only among the targets and an add-only "a" from the coordinator leave the
            /// coordinator's copy.
            /// </summary>
            internal static FSharpList<DomainTypes.Scenario> mergeScenarios(
                FSharpList<DomainTypes.Scenario> clusterTargetScenarios, FSharpList<DomainTypes.Scenario> initializedCordScenarios) =>
                Microsoft.FSharp.Collections.ListModule.DistinctBy(
                    FuncConvert.FromFunc((DomainTypes.Scenario x) => x.scenarioName),
                    Microsoft.FSharp.Collections.ListModule.SortWith(
                        FuncConvert.FromFunc(
                            (DomainTypes.Scenario a, DomainTypes.Scenario b) => b.isAddOnlyScenario.CompareTo(a.isAddOnlyScenario)),
                        Microsoft.FSharp.Core.Operators.op_Append(
                            clusterTargetScenarios,
                            initializedCordScenarios)));

            /// <summary>
            /// Builds, for every node id, a map from scenario name to
            /// ScenarioPartition(currentPartition, allPartitions). For each scenario, agents
            /// targeting it are numbered from 1 in the order of the agents list, and the
            /// coordinator takes the next number if it targets the scenario. Example: agents A1 and
            /// A2 plus the coordinator all run "a", giving 1/3, 2/3 and 3/3. Nodes that run nothing
            /// get an empty inner map.
            /// </summary>
            internal static FSharpMap<string, FSharpMap<string, ScenarioPartition>> createScenarioPartitions(
                FSharpList<AgentNodeInfo> agents,
                FSharpList<AgentGroupSettings> agentGroups,
                FSharpList<string> coordinatorTargets,
                string cordNodeId,
                FSharpList<DomainTypes.Scenario> clusterTargetScenarios)
            {
                // Mutable per-agent dictionaries that the loops below fill. SeqModule.Map is lazy,
                // so the dictionaries are created when allPartitions enumerates this sequence.
                var agentPartitions = Microsoft.FSharp.Collections.SeqModule.Map(
                    FuncConvert.FromFunc((AgentNodeInfo agent) => Tuple.Create(agent.agentId, new Dictionary<string, int>())),
                    agents);

                var coordinatorPartitions = Microsoft.FSharp.Collections.FSharpList<Tuple<string, Dictionary<string, int>>>
                    .Cons(Tuple.Create(cordNodeId, new Dictionary<string, int>()),
                        FSharpList<Tuple<string, Dictionary<string, int>>>.Empty);

                // One dictionary per node, with the coordinator first, so every node appears in
                // the result even without partitions.
                var allPartitions = Dict.ofSeq<string, Dictionary<string, int>>(
                    Microsoft.FSharp.Collections.SeqModule.Append(
                        coordinatorPartitions,
                        agentPartitions));

                // Running count per scenario. After both loops it holds the number of nodes
                // running the scenario, which becomes allPartitions for every node.
                var partitionCounts = Dict.ofSeq<string, int>(Microsoft.FSharp.Collections.SeqModule.Map(
                    FuncConvert.FromFunc((DomainTypes.Scenario scn) => Tuple.Create(scn.scenarioName, 0)),
                    clusterTargetScenarios));

                // The set gives constant-time lookup and makes a repeated coordinator target count
                // once.
                var coordTargetScenarios = coordinatorTargets.ToHashSet();

                foreach (var scn in clusterTargetScenarios)
                {
                    foreach (var agent in agents)
                    {
                        // Resolved again for each scenario-agent pair, but the result depends only
                        // on the agent's group.
                        var nodeTargetScenarios = Agent.filterTargetScenarios(agent.agentGroup, agentGroups, clusterTargetScenarios);
                        // A null here is how an F# None option appears from C#. It happens when
                        // the agent's group has no settings entry, and such an agent gets no
                        // partitions.
                        if (nodeTargetScenarios != null)
                        {
                            var agentScns = nodeTargetScenarios.Value;

                            if (Microsoft.FSharp.Collections.ListModule.Exists(
                                FuncConvert.FromFunc((DomainTypes.Scenario x) => string.Equals(x.scenarioName, scn.scenarioName)), agentScns))
                            {
                                // Indexes start at 1, because the count starts at 0 and is
                                // incremented before use.
                                var index = partitionCounts[scn.scenarioName] + 1;
                                partitionCounts[scn.scenarioName] = index;

                                // Keyed by agent id, so two agents in the same group get separate,
                                // consecutive indexes.
                                allPartitions[agent.agentId][scn.scenarioName] = index;
                            }
                        }
                    }
                }

                // A separate pass after all agents, so the coordinator always takes the highest
                // index for each scenario it runs.
                foreach (var scn in clusterTargetScenarios)
                {
                    // A coordinator target that is absent from clusterTargetScenarios gets no
                    // partition, since only this list is walked.
                    if (coordTargetScenarios.Contains(scn.scenarioName))
                    {
                        var index = partitionCounts[scn.scenarioName] + 1;
                        partitionCounts[scn.scenarioName] = index;

                        // the coordinator's partition
                        allPartitions[cordNodeId][scn.scenarioName] = index;
                    }
                }

                // Converts the mutable dictionaries into immutable F# maps. allPartitions is read
                // from the final counts, so all nodes running a scenario report the same total.
                return Microsoft.FSharp.Collections.MapModule.OfSeq(
                    Microsoft.FSharp.Collections.SeqModule.Map(
                        FuncConvert.FromFunc((KeyValuePair<string, Dictionary<string, int>> publisher) =>
                            Tuple.Create(publisher.Key, Microsoft.FSharp.Collections.MapModule.OfSeq(
                                Microsoft.FSharp.Collections.SeqModule.Map(
                                    FuncConvert.FromFunc((KeyValuePair<string, int> trg) => Tuple.Create(trg.Key, new ScenarioPartition(
                                        currentPartition: trg.Value,
                                        allPartitions: partitionCounts[trg.Key]))),
                                    publisher.Value)))),
                        allPartitions));
            }
        }

        /// <summary>
        /// Resolves an agent group to its scenarios; the coordinator also uses it while numbering
        /// partitions.
        /// </summary>
        internal static class Agent
        {
            /// <summary>
            /// Finds the first settings entry whose agentGroup equals currentAgentGroup (ordinal,
            /// case-sensitive string.Equals). It returns the given scenarios named in that entry's
            /// scenario list. The result is None when the group has no entry and Some of an empty
            /// list when none of its names match.
            /// </summary>
            internal static FSharpOption<FSharpList<DomainTypes.Scenario>> filterTargetScenarios(
                string currentAgentGroup, 
                FSharpList<AgentGroupSettings> agentGroups,
                FSharpList<DomainTypes.Scenario> scenarios) =>
                    OptionModule.Map(
                        FuncConvert.FromFunc((AgentGroupSettings agentSetting) =>
                            ScenarioModule.filterTargetScenarios(agentSetting.scenarios, scenarios)),
                        Microsoft.FSharp.Collections.ListModule.TryFind(
                            FuncConvert.FromFunc((AgentGroupSettings x) => string.Equals(currentAgentGroup, x.agentGroup)), agentGroups));
        }
    }
}

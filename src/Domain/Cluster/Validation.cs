/*
 * Checks an optional agent group name against the manual agent settings and returns an F# Result.
 * validate runs checkEmptyName first, and calls checkExist only when the name is present and not
 * blank. checkExist scans the agents.aee list with an AgentGroupEquals predicate. Any ClusterError
 * is then wrapped as an AppError.
 */
using System;
using System.Diagnostics;
using NBomber.Domain;
using Microsoft.FSharp.Core;
using NBomber.Contracts.Internal;
using Microsoft.FSharp.Collections;
using NBomber.Configuration;
using static NBomber.Errors;

namespace NBomber.Domain.Cluster
{
    internal static class Agent
    {
        internal static class Validation
        {
            internal static FSharpResult<string, ClusterError> checkEmptyName(FSharpOption<string> agentGroup)
            {
                // An F# None option is represented as null, so a missing name gets the same
                // AgentGroupEmpty error as a blank one.
                if (agentGroup != null)
                {
                    string group = agentGroup.Value;

                    // Names made only of whitespace, such as "  ", count as empty. Any other name
                    // is returned as it is, without trimming.
                    return string.IsNullOrWhiteSpace(group)
                        ? FSharpResult<string, ClusterError>.NewError(ClusterError.AgentGroupEmpty)
                        : FSharpResult<string, ClusterError>.NewOk(group);
                }

                return FSharpResult<string, ClusterError>.NewError(ClusterError.AgentGroupEmpty);
            }

            internal static FSharpResult<string, ClusterError> checkExist(ManualAgentSettings agents, string agentGroup)
            {
                // Exists stops at the first entry whose aec equals the name and returns false for
                // an empty list. On a miss, the error carries the name that was looked for.
                return ListModule.Exists(new AgentGroupEquals(agentGroup), agents.aee)
                    ? FSharpResult<string, ClusterError>.NewOk(agentGroup)
                    : FSharpResult<string, ClusterError>.NewError(ClusterError.NewAgentGroupNotFound(agentGroup));
            }

            internal static FSharpResult<string, AppError> validate(ManualAgentSettings agents, FSharpOption<string> agentGroup)
            {
                FSharpResult<string, ClusterError> nameResult = Agent.Validation.checkEmptyName(agentGroup);

                // An empty name reports AgentGroupEmpty and never reaches the existence check, so
                // it can't also report AgentGroupNotFound.
                FSharpResult<string, ClusterError> res = nameResult.IsError
                    ? FSharpResult<string, ClusterError>.NewError(nameResult.ErrorValue)
                    : Agent.Validation.checkExist(agents, nameResult.ResultValue);

                // Moves the cluster-level outcome into the application-wide error type that
                // callers handle.
                return res.IsError
                    ? FSharpResult<string, AppError>.NewError(AppError.NewCluster(res.ErrorValue))
                    : FSharpResult<string, AppError>.NewOk(res.ResultValue);
            }

            [Serializable]
            internal sealed class AgentGroupEquals : FSharpFunc<AgentGroupSettings, bool>
            {
                public string agentGroup;

                [DebuggerNonUserCode]
                internal AgentGroupEquals(string agentGroup)
                {
                    this.agentGroup = agentGroup;
                }

                public override bool Invoke(AgentGroupSettings x)
                {
                    // string.Equals compares ordinally and is case-sensitive, so "Group1" does not
                    // match "group1".
                    return string.Equals(x.aec, this.agentGroup);
                }
            }
        }
    }
}

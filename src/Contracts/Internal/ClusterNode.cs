/*
 * Immutable record holding a node id, an agent group and a NodeInfo, with structural equality,
 * ordering and hashing over those three values. Ordering compares NodeId ordinally, then
 * AgentGroup ordinally, and only on a tie on both defers to NodeInfo. Equality tests the same
 * fields in the same order, stopping at the first mismatch. The hash mixes the fields in reverse
 * order, NodeInfo first and NodeId last, and the comparer-taking overloads pass their comparer on
 * to NodeInfo only.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Microsoft.FSharp.Core;
using NBomber.Contracts.Stats;
using static Microsoft.FSharp.Core.ExtraTopLevelOperators;
namespace NBomber.Contracts.Internal
{
    /// <summary>
    /// Marked serializable and as an F# record. All fields are readonly, so an instance cannot
    /// change after construction, which keeps its hash and sort position stable inside dictionaries
    /// and sorted sets.
    /// </summary>
    [Serializable]
    [CompilationMapping(SourceConstructFlags.RecordType)]
    internal sealed class ClusterNode : IEquatable<ClusterNode>, IStructuralEquatable, IComparable<ClusterNode>, IComparable, IStructuralComparable
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal readonly string _nodeId;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal readonly string _agentGroup;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal readonly NodeInfo _nodeInfo;

        [CompilationMapping(SourceConstructFlags.Field, 0)]
        public string NodeId
        {
            [DebuggerNonUserCode]
            get
            {
                return _nodeId;
            }
        }

        [CompilationMapping(SourceConstructFlags.Field, 1)]
        public string AgentGroup
        {
            [DebuggerNonUserCode]
            get
            {
                return _agentGroup;
            }
        }

        [CompilationMapping(SourceConstructFlags.Field, 2)]
        public NodeInfo NodeInfo
        {
            [DebuggerNonUserCode]
            get
            {
                return _nodeInfo;
            }
        }

        [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(ClusterNode))]
        public ClusterNode(string nodeId, string agentGroup, NodeInfo nodeInfo)
        {
            _nodeId = nodeId;
            _agentGroup = agentGroup;
            _nodeInfo = nodeInfo;
        }

        public override string ToString()
        {
            // The %+A format prints the record with its field names, including the nested
            // NodeInfo.
            return PrintFormatToString(new PrintfFormat<FSharpFunc<ClusterNode, string>, Unit, string, string, ClusterNode>("%+A")).Invoke(this);
        }

        /// <summary>
        /// Lexicographic order. For example, ids "a" and "b" return a negative value straight from
        /// CompareOrdinal, without looking at the groups. A null argument returns 1, so a non-null
        /// node sorts after null.
        /// </summary>
        public int CompareTo(ClusterNode obj)
        {
            if (this != null)
            {
                if (obj != null)
                {
                    IComparer genericComparer = LanguagePrimitives.GenericComparer;
                    int num = string.CompareOrdinal(_nodeId, obj._nodeId);
                    if (num < 0)
                    {
                        return num;
                    }
                    if (num > 0)
                    {
                        return num;
                    }
                    genericComparer = LanguagePrimitives.GenericComparer;
                    int num2 = string.CompareOrdinal(_agentGroup, obj._agentGroup);
                    if (num2 < 0)
                    {
                        return num2;
                    }
                    if (num2 > 0)
                    {
                        return num2;
                    }
                    genericComparer = LanguagePrimitives.GenericComparer;
                    NodeInfo nodeInfo = _nodeInfo;
                    NodeInfo obj2 = obj._nodeInfo;
                    return nodeInfo.CompareTo(obj2, genericComparer);
                }
                return 1;
            }
            return ((obj != null) ? (-1) : 0);
        }

        /// <summary>
        /// The cast throws InvalidCastException for an object that is not a ClusterNode. Null casts
        /// to null and yields 1.
        /// </summary>
        public int CompareTo(object obj)
        {
            return this.CompareTo((ClusterNode)obj);
        }

        /// <summary>
        /// Uses the same field order as the typed overload, but hands the caller's comparer to
        /// NodeInfo so structural comparison stays consistent through nested values.
        /// </summary>
        public int CompareTo(object obj, IComparer comp)
        {
            ClusterNode clusterNode = (ClusterNode)obj;
            if (this != null)
            {
                if ((ClusterNode)obj != null)
                {
                    int num = string.CompareOrdinal(_nodeId, clusterNode._nodeId);
                    if (num < 0)
                    {
                        return num;
                    }
                    if (num > 0)
                    {
                        return num;
                    }
                    int num2 = string.CompareOrdinal(_agentGroup, clusterNode._agentGroup);
                    if (num2 < 0)
                    {
                        return num2;
                    }
                    if (num2 > 0)
                    {
                        return num2;
                    }
                    NodeInfo nodeInfo = _nodeInfo;
                    NodeInfo obj2 = clusterNode._nodeInfo;
                    return nodeInfo.CompareTo(obj2, comp);
                }
                return 1;
            }
            return (((ClusterNode)obj != null) ? (-1) : 0);
        }

        /// <summary>
        /// Starts from 0 and folds in one field per step: the field's hash plus a shifted mix of
        /// the running value (num &lt;&lt; 6 plus num &gt;&gt; 2), plus a fixed constant. The
        /// strings use their own GetHashCode. Only NodeInfo receives comp.
        /// </summary>
        public int GetHashCode(IEqualityComparer comp)
        {
            if (this != null)
            {
                int num = 0;
                num = -1640531527 + (_nodeInfo.GetHashCode(comp) + ((num << 6) + (num >> 2)));
                num = -1640531527 + ((_agentGroup?.GetHashCode() ?? 0) + ((num << 6) + (num >> 2)));
                return -1640531527 + ((_nodeId?.GetHashCode() ?? 0) + ((num << 6) + (num >> 2)));
            }
            return 0;
        }

        /// <summary>
        /// Uses the F# generic equality comparer, so nodes that Equals treats as equal get the same
        /// hash.
        /// </summary>
        public override int GetHashCode()
        {
            return this.GetHashCode(LanguagePrimitives.GenericEqualityComparer);
        }

        /// <summary>
        /// The string checks are ordinal and case-sensitive, and two null strings count as equal.
        /// NodeInfo is compared with the supplied comparer.
        /// </summary>
        public bool Equals(ClusterNode obj, IEqualityComparer comp)
        {
            if (this != null)
            {
                if (obj != null)
                {
                    if (!string.Equals(_nodeId, obj._nodeId))
                    {
                        return false;
                    }
                    if (!string.Equals(_agentGroup, obj._agentGroup))
                    {
                        return false;
                    }
                    NodeInfo nodeInfo = _nodeInfo;
                    NodeInfo obj2 = obj._nodeInfo;
                    return nodeInfo.Equals(obj2, comp);
                }
                return false;
            }
            return obj == null;
        }

        public bool Equals(object obj, IEqualityComparer comp)
        {
            // The as cast turns any object that is not a ClusterNode into null, so the result is
            // false rather than an exception.
            return this.Equals(obj as ClusterNode, comp);
        }

        public bool Equals(ClusterNode obj)
        {
            if (this != null)
            {
                if (obj != null)
                {
                    if (!string.Equals(_nodeId, obj._nodeId))
                    {
                        return false;
                    }
                    if (!string.Equals(_agentGroup, obj._agentGroup))
                    {
                        return false;
                    }
                    // NodeInfo is compared through its own object Equals, not a supplied comparer.
                    return _nodeInfo.Equals((object)obj._nodeInfo);
                }
                return false;
            }
            return obj == null;
        }

        public override bool Equals(object obj)
        {
            // Anything that is not a ClusterNode, including null, gives false.
            return Equals(obj as ClusterNode);
        }
    }
}

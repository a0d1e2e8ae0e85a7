/*
 * Models a two-case union of commands: one case carries a scenario name and a reason, the other
 * carries only a reason. Outside code builds instances through the static New* factories, since
 * every ClusterCommand constructor is internal. Callers tell the cases apart by Tag, by the Is*
 * properties or by a type test. Equality, hashing and ordering all work over the case and its
 * strings, so two commands built from equal strings are equal and hash alike. Text output goes
 * through FSharp.Core's %A formatting, and the nested proxy classes give the debugger a view of
 * each case's fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Microsoft.FSharp.Core;

using StopScenario_ = NBomber.Contracts.Internal.Cluster.ClusterCommand.StopScenario;
using StopTest_ = NBomber.Contracts.Internal.Cluster.ClusterCommand.StopTest;
using System.Runtime.InteropServices;

namespace NBomber.Contracts.Internal.Cluster
{
    /// <summary>
    /// The attributes mark this as an F# sum type; the nested StopScenario and StopTest classes are
    /// its cases, numbered 0 and 1 in the CompilationMapping entries below.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    [DebuggerDisplay("{__DebugDisplay(),nq}")]
    [CompilationMapping(SourceConstructFlags.SumType)]
    public abstract class ClusterCommand :
        IEquatable<ClusterCommand>, IStructuralEquatable,
        IComparable<ClusterCommand>, IComparable, IStructuralComparable
    {
        [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicNestedTypes | DynamicallyAccessedMemberTypes.NonPublicNestedTypes | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(ClusterCommand))]
        [DebuggerNonUserCode]
        internal ClusterCommand() { }

        /// <summary>
        /// Strings are stored as given; a null string is accepted and is handled by the equality,
        /// hashing and comparison code below.
        /// </summary>
        [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
        public static ClusterCommand NewStopScenario(string _scenarioName, string _reason) => new StopScenario_(_scenarioName, _reason);

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [DebuggerNonUserCode]
        public bool IsStopScenario => this is StopScenario_;

        [CompilationMapping(SourceConstructFlags.UnionCase, 1)]
        public static ClusterCommand NewStopTest(string _reason) => new StopTest_(_reason);

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [DebuggerNonUserCode]
        public bool IsStopTest => this is StopTest_;

        /// <summary>
        /// Any instance that is not a StopTest reports 0. CompareTo subtracts tags, so a
        /// StopScenario always orders before a StopTest.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [DebuggerNonUserCode]
        public int Tag => this is StopTest_ ? 1 : 0;

        /// <summary>
        /// DebuggerDisplay calls this method, which formats with %+0.8A, a different format string
        /// from ToString's %+A.
        /// </summary>
        [SpecialName]
        [DebuggerNonUserCode]
        internal object __DebugDisplay() => ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<ClusterCommand, string>>(new PrintfFormat<FSharpFunc<ClusterCommand, string>, Unit, string, string, string>("%+0.8A")).Invoke(this);

        public override String ToString() => ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<ClusterCommand, string>>(new PrintfFormat<FSharpFunc<ClusterCommand, string>, Unit, string, string, ClusterCommand>("%+A")).Invoke(this);

        public int CompareTo(ClusterCommand obj)
        {
            // A null argument yields 1, so any command orders after null.
            if (obj == null)
                return 1;

            int thisTag = Tag;
            int objTag = obj.Tag;
            // Different cases order by tag: a StopScenario (0) against a StopTest (1) returns 0 -
            // 1 = -1.
            if (thisTag != objTag)
                return thisTag - objTag;

            if (this is StopScenario_ thisScenario)
            {
                // Equal tags mean obj is the same case as this, so this cast matches.
                var otherScenario = (StopScenario_)obj;
                // The scenario name is compared first and the reason only breaks ties, so
                // ("a","z") orders before ("b","a"). CompareOrdinal places a null string before
                // any non-null one.
                int result = string.CompareOrdinal(thisScenario._scenarioName, otherScenario._scenarioName);
                if (result != 0)
                    return result;
                return string.CompareOrdinal(thisScenario._reason, otherScenario._reason);
            }

            // Reached only when both values are StopTest, which order by reason alone.
            return string.CompareOrdinal(((StopTest_)this)._reason, ((StopTest_)obj)._reason);
        }

        /// <summary>
        /// An argument that is not a ClusterCommand makes the cast throw InvalidCastException,
        /// while null passes through and returns 1.
        /// </summary>
        public int CompareTo(object obj) => CompareTo((ClusterCommand)obj);

        public int CompareTo(object obj, IComparer comp) => CompareTo((ClusterCommand)obj);

        public int GetHashCode(IEqualityComparer comp)
        {
            if (this is StopScenario_ scenario)
            {
                int hash = 0;
                // StopScenario seeds with 0 and mixes in the reason, then the scenario name; a
                // null string contributes 0.
                hash = -1640531527 + ((scenario._reason?.GetHashCode() ?? 0) + ((hash << 6) + (hash >> 2)));
                hash = -1640531527 + ((scenario._scenarioName?.GetHashCode() ?? 0) + ((hash << 6) + (hash >> 2)));
                return hash;
            }

            var test = (StopTest_)this;
            // StopTest seeds with 1, not 0, so the two cases mix from different starting values.
            // With a null reason the result is -1640531527 + (1 << 6) = -1640531463.
            int testHash = 1;
            testHash = -1640531527 + ((test._reason?.GetHashCode() ?? 0) + ((testHash << 6) + (testHash >> 2)));
            return testHash;
        }

        /// <summary>
        /// Returning the structural hash keeps GetHashCode consistent with Equals, as dictionary
        /// and set keys require.
        /// </summary>
        public sealed override int GetHashCode() => GetHashCode(LanguagePrimitives.GenericEqualityComparer);

        /// <summary>
        /// The case check comes first: a StopTest equals only a StopTest with an equal reason, and
        /// a StopScenario equals only a StopScenario with an equal name and reason. string.Equals
        /// treats two nulls as equal, and a null obj fails the type test, giving false.
        /// </summary>
        public bool Equals(ClusterCommand obj, IEqualityComparer comp) => this is StopTest_ ? ((obj is StopTest_) && string.Equals(((StopTest_)((object)this))._reason, ((StopTest_)((object)obj))._reason)) : ((obj is StopScenario_) && string.Equals(((StopScenario_)((object)this))._scenarioName, ((StopScenario_)((object)obj))._scenarioName) && string.Equals(((StopScenario_)((object)this))._reason, ((StopScenario_)((object)obj))._reason));

        /// <summary>
        /// Any object that is not a ClusterCommand is turned into null, which the typed overload
        /// answers with false.
        /// </summary>
        public bool Equals(object obj, IEqualityComparer comp) => this.Equals(obj is ClusterCommand ? ((ClusterCommand)obj) : ((ClusterCommand)null), comp);

        /// <summary>
        /// Applies the same case-then-fields rules as the comparer overload above.
        /// </summary>
        public bool Equals(ClusterCommand obj) => this is StopTest_ ? ((obj is StopTest_) && string.Equals(((StopTest_)((object)this))._reason, ((StopTest_)((object)obj))._reason)) : ((obj is StopScenario_) && string.Equals(((StopScenario_)((object)this))._scenarioName, ((StopScenario_)((object)obj))._scenarioName) && string.Equals(((StopScenario_)((object)this))._reason, ((StopScenario_)((object)obj))._reason));

        public sealed override bool Equals(object obj) => this.Equals(obj is ClusterCommand ? ((ClusterCommand)obj) : ((ClusterCommand)null));

        [Serializable]
        [SpecialName]
        [DebuggerTypeProxy(typeof(StopScenarioProxy))]
        [DebuggerDisplay("{__DebugDisplay(),nq}")]
        public class StopScenario : ClusterCommand
        {
            /// <summary>
            /// Equality, hashing, comparison and the proxy read these backing fields directly;
            /// hiding them leaves only the public properties visible in the debugger.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly string _scenarioName;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly string _reason;

            [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(ClusterCommand))]
            [DebuggerNonUserCode]
            internal StopScenario(string _scenarioName, string _reason)
            {
                this._scenarioName = _scenarioName;
                this._reason = _reason;
            }

            /// <summary>
            /// The CompilationMapping indexes give case 0's fields in order: the name at 0 and the
            /// reason at 1.
            /// </summary>
            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 0, 0)]
            public string scenarioName => _scenarioName;

            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 0, 1)]
            public string reason => _reason;
        }

        [Serializable]
        [SpecialName]
        [DebuggerTypeProxy(typeof(StopTestProxy))]
        [DebuggerDisplay("{__DebugDisplay(),nq}")]
        public class StopTest : ClusterCommand
        {
            /// <summary>
            /// The single field of StopTest, mapped as field 0 of case 1.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly string _reason;

            [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(ClusterCommand))]
            [DebuggerNonUserCode]
            internal StopTest(string _reason)
            {
                this._reason = _reason;
            }

            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 1, 0)]
            public string reason => _reason;
        }

        /// <summary>
        /// Registered as StopScenario's DebuggerTypeProxy, so the debugger shows this class's
        /// properties in place of the case's own members.
        /// </summary>
        [SpecialName]
        internal class StopScenarioProxy
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal StopScenario_ _obj;

            [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(ClusterCommand))]
            [DebuggerNonUserCode]
            public StopScenarioProxy(StopScenario_ obj)
            {
                // Keeps the inspected instance, and each property reads its backing field on every
                // access.
                _obj = obj;
            }

            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 0, 0)]
            public string scenarioName => _obj._scenarioName;

            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 0, 1)]
            public string reason => _obj._reason;
        }

        /// <summary>
        /// Plays the same role for StopTest, showing only the reason.
        /// </summary>
        [SpecialName]
        internal class StopTestProxy
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal StopTest_ _obj;

            [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(ClusterCommand))]
            [DebuggerNonUserCode]
            public StopTestProxy(StopTest_ obj)
            {
                _obj = obj;
            }

            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 1, 0)]
            public string reason => _obj._reason;
        }
    }
}

/*
 * Holds a predicate object that F# collection functions can call to test whether a string contains
 * a stored name.
 */
using System;
using System.Diagnostics;
using System.Linq;
using NBomber.Contracts;
using Microsoft.FSharp.Core;
using NBomber.Contracts.Internal;
using Microsoft.FSharp.Collections;
using NBomber.Configuration;

namespace NBomber.Infra
{
    internal static class ResourceManager
    {
        [Serializable]
        internal sealed class ContainsName : FSharpFunc<string, bool>
        {
            public string name;

            [DebuggerNonUserCode]
            internal ContainsName(string name)
            {
                this.name = name;
            }

            public override bool Invoke(string x)
            {
                // This is an ordinal, case-sensitive substring test, so "api-v2" matches the name
                // "api".
                return x.Contains(this.name);
            }
        }
    }
}

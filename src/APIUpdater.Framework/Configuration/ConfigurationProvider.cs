/*
 * Collects update rules in one list per exact rule class and hands each kind out as a typed
 * sequence through Of<T>. Add appends rules, then recomputes ForceUpdateRound for every rule held,
 * old and new: it asks each rule for its destination (DestinationIn) and uses Leads to check
 * whether another rule's origin matches that destination. DefaultConfiguration gives a new, empty
 * provider on each read, and ScriptUpdatingConstants names a runtime helper class.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace APIUpdater.Framework.Configuration
{
    public enum APIUpdaterType
    {
        Patching,
        Runtime
    }

    /// <summary>The update rules, one list for each update step.</summary>
    public class ConfigurationProvider
    {
        /// <summary>
        /// Keyed by config.GetType(), so a MethodRetargetConfig gets its own list and does not show
        /// up in MemberReferencesToReplace, which asks for the base class.
        /// </summary>
        readonly Dictionary<Type, List<UpdateConfig>> configs = new Dictionary<Type, List<UpdateConfig>>();

        public APIUpdaterType Target { get; set; }

        public IEnumerable<TypeReferenceUpdateConfig> TypesToReplace => Of<TypeReferenceUpdateConfig>();

        public IEnumerable<MoveToNamespaceConfig> MoveToNamespace => Of<MoveToNamespaceConfig>();

        public IEnumerable<MemberReferenceReplacementConfig> MemberReferencesToReplace => Of<MemberReferenceReplacementConfig>();

        public IEnumerable<MethodRetargetConfig> MethodRetargets => Of<MethodRetargetConfig>();

        public IEnumerable<PropertyGetReplacementConfig> PropertiesToReplace => Of<PropertyGetReplacementConfig>();

        public IEnumerable<StringBasedMethodReplacementConfig> StringBasedMethodsToReplace => Of<StringBasedMethodReplacementConfig>();

        public IEnumerable<MemberReferenceRemovalConfig> MemberReferencesToRemove => Of<MemberReferenceRemovalConfig>();

        public IEnumerable<ImplicitlyConvertibleMemberTypeChangeConfig> ImplicitlyConvertibleMemberTypesToChange => Of<ImplicitlyConvertibleMemberTypeChangeConfig>();

        public IEnumerable<MethodSignatureChangeConfig> MethodSignatureChanges => Of<MethodSignatureChangeConfig>();

        public IEnumerable<AssemblyReferenceUpdateConfig> AssembliesToReplace => Of<AssemblyReferenceUpdateConfig>();

        /// <summary>Every rule, kind by kind.</summary>
        public IEnumerable<UpdateConfig> All => configs.Values.SelectMany(list => list);

        /// <summary>Adds rules (each to the list of its kind), then marks those whose target is the source of another rule.</summary>
        public void Add(IEnumerable<UpdateConfig> added)
        {
            foreach (var config in added)
            {
                if (!configs.TryGetValue(config.GetType(), out var list))
                    configs[config.GetType()] = list = new List<UpdateConfig>();
                // Nothing checks for duplicates, so a rule added twice is kept twice.
                list.Add(config);
            }

            // Copied to a list because every rule is tested against every other, and rules from
            // earlier calls are re-flagged against the new ones.
            var all = All.ToList();
            foreach (var config in all)
            {
                var destination = config.DestinationIn(this);
                // The other rule is told apart by reference. Example: a type rule A -> B and a
                // member rule on B.M flag the type rule, since B matches the member's declaring
                // type.
                config.ForceUpdateRound = destination != null && all.Any(other => other != config && Leads(destination, other.Origin));
            }
        }

        /// <summary>
        /// A Regex origin (assembly rules) never matches, and a member destination never leads into
        /// a type rule.
        /// </summary>
        static bool Leads(object destination, object source)
        {
            if (destination is TypeReferenceSpec type)
                return source is TypeReferenceSpec sourceType ? sourceType.Matches(type) : source is MemberReferenceSpec member && member.DeclaringType.Matches(type);

            return destination is MemberReferenceSpec target && source is MemberReferenceSpec sourceMember && sourceMember.Matches(target);
        }

        IEnumerable<T> Of<T>() where T : UpdateConfig
        {
            // Looks up the exact type, and the cast is lazy, so it sees later additions to an
            // existing list. A kind with no list yet gives an empty sequence that stays empty.
            return configs.TryGetValue(typeof(T), out var list) ? list.Cast<T>() : Enumerable.Empty<T>();
        }
    }

    public static class DefaultConfiguration
    {
        /// <summary>The built-in rules: none; each call gives a new provider.</summary>
        public static ConfigurationProvider Provider => new ConfigurationProvider();
    }

    public static class ScriptUpdatingConstants
    {
        /// <summary>The engine's class (in assembly UnityEngine) whose static GetComponent(GameObject, string sourceInfo, string typeName) reports an unresolved type name.</summary>
        public static readonly (string Namespace, string Name) RuntimeHelperClass = ("UnityEngine.Internal", "APIUpdaterRuntimeHelpers");
    }
}

/*
 * Defines the rule kinds: each UpdateConfig exposes an Origin, the thing it matches, and a
 * TargetText, which ToString prints after the arrow. Parse splits a line at its first colon and
 * first "->", picks the constructor by the kind's class name and checks the specs through TypeFrom
 * and MemberFrom, whose checks throw FormatException. Several constructors derive state from their
 * arguments: member replacements fill in a missing declaring type, signature changes dedupe and
 * range-check indices, and member type changes resolve their type in the provider's module.
 * DestinationIn gives ConfigurationProvider the form a rule leaves a reference in, so that rules
 * can be chained.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Mono.Cecil;

namespace APIUpdater.Framework.Configuration
{
    public interface IUpdateStepConfig
    {
        bool ForceUpdateRound { get; }
    }

    /// <summary>
    /// An update rule. It prints as one line, "Kind: source -> target", and Parse rebuilds it from that
    /// line: the rules read from a provider's attributes and those read from the cache are made alike.
    /// </summary>
    public abstract class UpdateConfig : IUpdateStepConfig
    {
        /// <summary>
        /// Recomputed by ConfigurationProvider.Add: true when another held rule starts from this
        /// rule's destination.
        /// </summary>
        public bool ForceUpdateRound { get; internal set; }

        /// <summary>
        /// A TypeReferenceSpec, MemberReferenceSpec or Regex; ConfigurationProvider.Leads compares
        /// it with other rules' destinations, and ToString prints it before the arrow.
        /// </summary>
        internal abstract object Origin { get; }

        /// <summary>
        /// Parse reads this back for each kind except PropertyGetReplacementConfig and
        /// MemberReferenceRemovalConfig, whose target text it ignores.
        /// </summary>
        internal abstract string TargetText { get; }

        // What the rule turns a reference into, in the form of the other rules' sources; null: nothing to chain.
        internal virtual object DestinationIn(ConfigurationProvider provider) => null;

        public override string ToString()
        {
            return $"{GetType().Name}: {Origin} -> {TargetText}";
        }

        /// <param name="provider">The provider's main module, in which member types (ImplicitlyConvertibleMemberTypeChangeConfig) are resolved.</param>
        public static UpdateConfig Parse(string line, ModuleDefinition provider)
        {
            var colon = line.IndexOf(':');
            var arrow = line.IndexOf("->", StringComparison.Ordinal);
            // A missing arrow gives -1, which is below any colon found, so it fails the same test
            // as an arrow placed before the colon.
            if (colon < 0 || arrow < colon)
                throw new FormatException("expected 'Kind: source -> target'");

            // Example: 'TypeReferenceUpdateConfig: A.B -> C.D' gives kind
            // 'TypeReferenceUpdateConfig', source 'A.B' and target 'C.D'. The lengths leave out
            // the colon and both arrow characters.
            var kind = line.Substring(0, colon).Trim();
            var source = line.Substring(colon + 1, arrow - colon - 1).Trim();
            var target = line.Substring(arrow + 2).Trim();
            switch (kind)
            {
                case nameof(TypeReferenceUpdateConfig):
                    return new TypeReferenceUpdateConfig(TypeFrom(source), TypeFrom(target));
                case nameof(MoveToNamespaceConfig):
                    // The first ']' ends the assembly name: '[Lib] New.Ns' gives namespace
                    // 'New.Ns' and assembly 'Lib'. The constructor takes the namespace before the
                    // assembly.
                    var end = target.IndexOf(']');
                    if (!target.StartsWith("[") || end < 0)
                        throw new FormatException($"expected '[new assembly full name] namespace', not '{target}'");
                    return new MoveToNamespaceConfig(TypeFrom(source), target.Substring(end + 1).Trim(), target.Substring(1, end - 1));
                case nameof(MemberReferenceReplacementConfig):
                    return new MemberReferenceReplacementConfig(MemberFrom(source), MemberFrom(target));
                case nameof(MethodRetargetConfig):
                    return new MethodRetargetConfig(MemberFrom(source), MemberFrom(target));
                case nameof(PropertyGetReplacementConfig):
                    return new PropertyGetReplacementConfig(MemberFrom(source));
                case nameof(StringBasedMethodReplacementConfig):
                    return new StringBasedMethodReplacementConfig(MemberFrom(source), target);
                case nameof(MemberReferenceRemovalConfig):
                    return new MemberReferenceRemovalConfig(MemberFrom(source));
                case nameof(MethodSignatureChangeConfig):
                    // '0, 2' gives indices 0 and 2; an empty or non-numeric piece makes int.Parse
                    // throw.
                    return new MethodSignatureChangeConfig(MemberFrom(source), target.Split(',').Select(index => int.Parse(index.Trim())));
                case nameof(ImplicitlyConvertibleMemberTypeChangeConfig):
                    return new ImplicitlyConvertibleMemberTypeChangeConfig(MemberFrom(source), TypeFrom(target), provider);
                case nameof(AssemblyReferenceUpdateConfig):
                    // The source is a regular expression over assembly names; the target goes
                    // through Cecil's assembly-name parser.
                    return new AssemblyReferenceUpdateConfig(new Regex(source), AssemblyNameReference.Parse(target));
                default:
                    throw new FormatException($"unknown kind '{kind}'");
            }
        }

        static TypeReferenceSpec TypeFrom(string text)
        {
            var spec = TypeReferenceSpec.Parse(text);
            // Rejects an empty entity name and any whitespace in the qualified name, e.g. 'My.Odd
            // Type'.
            if (spec.EntityName.Length == 0 || spec.QualifiedName.Any(char.IsWhiteSpace))
                throw new FormatException($"'{text}' is not a type");
            return spec;
        }

        static MemberReferenceSpec MemberFrom(string text)
        {
            var spec = MemberReferenceSpec.Parse(text);
            // Only the member name and the declaring type's qualified name are checked; the
            // parameter list is left as parsed.
            if (spec.MemberName.Length == 0 || spec.MemberName.Any(char.IsWhiteSpace) || spec.DeclaringType.QualifiedName.Any(char.IsWhiteSpace))
                throw new FormatException($"'{text}' is not a member");
            return spec;
        }
    }

    /// <summary>
    /// Gives each kind a typed Source, while Origin exposes it as object for the chaining check,
    /// which does not depend on the kind.
    /// </summary>
    public abstract class UpdateConfig<TSource> : UpdateConfig
    {
        protected UpdateConfig(TSource source)
        {
            Source = source;
        }

        public TSource Source { get; }

        internal override object Origin => Source;
    }

    public class TypeReferenceUpdateConfig : UpdateConfig<TypeReferenceSpec>
    {
        public TypeReferenceUpdateConfig(TypeReferenceSpec source, TypeReferenceSpec target) : base(source)
        {
            Target = target;
        }

        public TypeReferenceSpec Target { get; }

        internal override string TargetText => Target.ToString();

        /// <summary>
        /// Chains into any rule whose source is the new type or is declared in it.
        /// </summary>
        internal override object DestinationIn(ConfigurationProvider provider) => Target;
    }

    /// <summary>A type that kept its name but moved to namespace Target of assembly NewAssemblyName (a full name).</summary>
    public class MoveToNamespaceConfig : UpdateConfig<TypeReferenceSpec>
    {
        public MoveToNamespaceConfig(TypeReferenceSpec source, string target, string newAssemblyName) : base(source)
        {
            Target = target;
            NewAssemblyName = newAssemblyName;
            // A copy of the source with its namespace and assembly swapped. The assembly is cut to
            // its simple name, so '[Lib, Culture=neutral]' gives 'Lib'.
            Moved = new TypeReferenceSpec(source) { Namespace = target, DefiningAssembly = AssemblyNameReference.Parse(newAssemblyName).Name };
            // False when the source names no assembly, whatever the new one is. Names compare as
            // exact, case-sensitive strings.
            IsInDifferentAssembly = source.HasDefiningAssembly && source.DefiningAssembly != Moved.DefiningAssembly;
        }

        public string Target { get; }

        public string NewAssemblyName { get; }

        public bool IsInDifferentAssembly { get; }

        internal TypeReferenceSpec Moved { get; }

        internal override string TargetText => $"[{NewAssemblyName}] {Target}";

        internal override object DestinationIn(ConfigurationProvider provider) => Moved;
    }

    public class MemberReferenceReplacementConfig : UpdateConfig<MemberReferenceSpec>
    {
        public MemberReferenceReplacementConfig(MemberReferenceSpec source, MemberReferenceSpec target) : base(source)
        {
            // `NewName(P1, P2)` names a member of the source's own type.
            Target = target.DeclaringType.IsWildcard() && !target.HasSameParameterListAsOriginal()
                ? new MemberReferenceSpec(new TypeReferenceSpec(source.DeclaringType), target.MemberName, target.ElementType, true, target.ParameterTypes) { GenericArguments = target.GenericArguments }
                : target;
            // After the rewrite above, a wildcard type is left only for a bare name or for one
            // with the original's parameter list. That target takes the source's method flag,
            // which is set on the very spec passed in, since that spec stays as Target.
            if (IsSimpleNameReplacement())
                Target.IsMethod = source.IsMethod;
        }

        public MemberReferenceSpec Target { get; }

        /// <summary>A bare `-> NewName`: the member keeps its type (as moved by the type rules) and its signature.</summary>
        public bool IsSimpleNameReplacement()
        {
            // Relies on the constructor: a target naming its own, different parameter list has
            // already been moved onto the source's type, so it never counts here.
            return Target.DeclaringType.IsWildcard();
        }

        /// <summary>
        /// Follows one step of type rules: the first matching TypeReferenceUpdateConfig wins over
        /// MoveToNamespaceConfig, and the type itself is kept when neither matches. Example: with A
        /// -&gt; B and a move of A, the result is B.
        /// </summary>
        public TypeReferenceSpec UpdatedSourceTypeReference(ConfigurationProvider provider)
        {
            var type = Source.DeclaringType;
            var replaced = provider.TypesToReplace.FirstOrDefault(c => c.Source.Matches(type));
            return replaced?.Target ?? provider.MoveToNamespace.FirstOrDefault(c => c.Source.Matches(type))?.Moved ?? type;
        }

        internal override string TargetText => Target.ToString();

        internal override object DestinationIn(ConfigurationProvider provider)
        {
            // A bare name lands on the updated type with the target's name and signature, so rules
            // on that moved member can follow.
            return IsSimpleNameReplacement()
                ? new MemberReferenceSpec(UpdatedSourceTypeReference(provider), Target.MemberName, Target.ElementType, Target.IsMethod, Target.ParameterTypes)
                : Target;
        }
    }

    /// <summary>`a.M(p0, p1)` becomes `p0.M'(a, p1)`, M' being Target.</summary>
    public class MethodRetargetConfig : MemberReferenceReplacementConfig
    {
        public MethodRetargetConfig(MemberReferenceSpec source, MemberReferenceSpec target) : base(source, target)
        {
            // Checks the argument, not Target: a wildcard target with its own parameters is still
            // rejected here, although the base constructor rewrote it onto the source's type.
            if (target.DeclaringType.IsWildcard() || !target.IsMethod)
                throw new FormatException($"'{target}' is not a method of a named type");
        }
    }

    /// <summary>The getter of property Source becomes GetComponent&lt;T&gt;() of its declaring type.</summary>
    public class PropertyGetReplacementConfig : UpdateConfig<MemberReferenceSpec>
    {
        public PropertyGetReplacementConfig(MemberReferenceSpec source) : base(source)
        {
        }

        internal override string TargetText => "GetComponent<T>()";
    }

    /// <summary>A method taking a type name as a string becomes its generic form; TargetNamespace is tried for the name.</summary>
    public class StringBasedMethodReplacementConfig : UpdateConfig<MemberReferenceSpec>
    {
        public StringBasedMethodReplacementConfig(MemberReferenceSpec source, string targetNamespace) : base(source)
        {
            TargetNamespace = targetNamespace;
        }

        public string TargetNamespace { get; }

        internal override string TargetText => TargetNamespace;
    }

    public class MemberReferenceRemovalConfig : UpdateConfig<MemberReferenceSpec>
    {
        public MemberReferenceRemovalConfig(MemberReferenceSpec source) : base(source)
        {
        }

        internal override string TargetText => "(removed)";
    }

    /// <summary>Calls of Source lose the arguments at the (0-based) indices Removals.</summary>
    public class MethodSignatureChangeConfig : UpdateConfig<MemberReferenceSpec>
    {
        public MethodSignatureChangeConfig(MemberReferenceSpec source, IEnumerable<int> removals) : base(source)
        {
            // Distinct keeps the first occurrence, so '2, 0, 2' gives [2, 0]. Removals is set
            // before the check so that the message can print it through TargetText.
            Removals = removals.Distinct().ToList();
            // Each index must be under the parameter count, and an empty list fails. With no
            // parameter list the bound is int.MaxValue, so any non-negative index passes.
            if (Removals.Count == 0 || Removals.Any(i => i < 0 || i >= (source.ParameterTypes?.Count ?? int.MaxValue)))
                throw new FormatException($"parameter indices {TargetText} do not fit {source}");
        }

        public IList<int> Removals { get; }

        internal override string TargetText => string.Join(", ", Removals);

        internal override object DestinationIn(ConfigurationProvider provider)
        {
            // Drops the removed positions: M(int, string, bool) with Removals [1] becomes M(int,
            // bool). A null parameter list stays null, and the result is always marked as a
            // method.
            return new MemberReferenceSpec(Source.DeclaringType, Source.MemberName, Source.ElementType, true, Source.ParameterTypes?.Where((p, i) => !Removals.Contains(i)))
            {
                GenericArguments = Source.GenericArguments
            };
        }
    }

    /// <summary>Calls of Source typed with its former type (Source.ElementType) get its present type, ResolvedTargetType.</summary>
    public class ImplicitlyConvertibleMemberTypeChangeConfig : UpdateConfig<MemberReferenceSpec>
    {
        /// <summary>
        /// Kept only for TargetText; the rule's work uses ResolvedTargetType.
        /// </summary>
        readonly TypeReferenceSpec target;

        public ImplicitlyConvertibleMemberTypeChangeConfig(MemberReferenceSpec source, TypeReferenceSpec target, ModuleDefinition provider) : base(source)
        {
            this.target = target;
            if (provider == null)
                throw new FormatException("the provider's module is needed to resolve " + target);

            // Uses the provider's own reference to the assembly that the target names, compared by
            // simple name. When there is none, including when the target names no assembly, the
            // type is placed in the provider module itself.
            var scope = provider.AssemblyReferences.FirstOrDefault(r => r.Name == target.DefiningAssembly) ?? (IMetadataScope)provider;
            var reference = target.AsTypeReference(provider, scope);
            try
            {
                // Resolve can return null, or throw when the assembly cannot be found. Both cases
                // fall back to the unresolved reference, so a missing assembly does not stop
                // construction.
                ResolvedTargetType = reference.Resolve() ?? reference;
            }
            catch (AssemblyResolutionException)
            {
                ResolvedTargetType = reference;
            }
        }

        public TypeReference ResolvedTargetType { get; }

        internal override string TargetText => target.ToString();
    }

    /// <summary>References to an assembly whose whole name matches Source go to Target.</summary>
    public class AssemblyReferenceUpdateConfig : UpdateConfig<Regex>
    {
        public AssemblyReferenceUpdateConfig(Regex source, AssemblyNameReference target) : base(source)
        {
            Target = target;
        }

        public AssemblyNameReference Target { get; }

        /// <summary>
        /// Printed as the full name, which Parse reads back with AssemblyNameReference.Parse.
        /// </summary>
        internal override string TargetText => Target.FullName;
    }
}

/*
 * Parses, prints and matches the textual type and member references that update rules are written
 * in, and turns a type reference into a Cecil TypeReference. TypeReferenceSpec.Parse splits nested
 * names on '/' into a chain linked through DeclaringType. MemberReferenceSpec.Parse takes parts
 * off the end: the element type after ':', then the parameter list, then the generic arguments,
 * and finally splits declaring type from member name at the last dot. Both rely on SpecText's
 * bracket-aware scanning, so a dot, comma, slash or colon inside (), [] or <> is never taken as a
 * separator. Matches compares part by part, where "*" on either side, a missing assembly or a
 * missing parameter list matches anything.
 */
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;

namespace APIUpdater.Framework.Configuration
{
    public enum ReferenceParserOptions
    {
        None,
        IncludeReturnType
    }

    /// <summary>
    /// A type as update rules name it: `[Assembly] Namespace.Name`, `Namespace.Outer/Inner`,
    /// `Namespace.Generic&lt;T&gt;` (EntityName keeps the metadata name, `Generic`1`), or `*`.
    /// A missing defining assembly matches any; `*` in a part matches anything.
    /// </summary>
    public class TypeReferenceSpec
    {
        public enum TypeSubcomponent
        {
            DefiningAssembly,
            /// <summary>
            /// Defining has the same value as DefiningAssembly, so IsWildcard(part) treats the two
            /// alike.
            /// </summary>
            Defining = DefiningAssembly,
            Namespace,
            EntityName
        }

        /// <summary>
        /// A null namespace or entity name becomes "", so comparisons and concatenation never meet
        /// null. DefiningAssembly may stay null, and HasDefiningAssembly then reads it as "any
        /// assembly".
        /// </summary>
        public TypeReferenceSpec(string definingAssembly, string @namespace, string entityName)
        {
            DefiningAssembly = definingAssembly;
            Namespace = @namespace ?? "";
            EntityName = entityName ?? "";
        }

        /// <summary>
        /// Copies the declaring-type chain and the generic argument list rather than sharing them,
        /// so MovedFromRule can rewrite every level of the copy without touching the original.
        /// </summary>
        public TypeReferenceSpec(TypeReferenceSpec other) : this(other.DefiningAssembly, other.Namespace, other.EntityName)
        {
            DeclaringType = other.DeclaringType == null ? null : new TypeReferenceSpec(other.DeclaringType);
            GenericArguments = new List<string>(other.GenericArguments);
        }

        /// <summary>
        /// A new instance on each read, so setting a property on one wildcard never changes
        /// another.
        /// </summary>
        public static TypeReferenceSpec Wildcard => new TypeReferenceSpec(null, "", SpecText.Wildcard);

        public string DefiningAssembly { get; set; }

        public string Namespace { get; set; }

        public string EntityName { get; set; }

        public TypeReferenceSpec DeclaringType { get; set; }

        public IList<string> GenericArguments { get; set; } = new List<string>();

        public bool HasDefiningAssembly => !string.IsNullOrEmpty(DefiningAssembly);

        public bool HasDeclaringType => DeclaringType != null;

        public bool HasGenericArguments => GenericArguments != null && GenericArguments.Count > 0;

        /// <summary>
        /// For example, Parse("N.Outer/Inner&lt;T&gt;") gives Inner`1 with argument T and declaring
        /// type N.Outer. Printing it, the arity is dropped and the argument list is written back,
        /// giving "N.Outer/Inner&lt;T&gt;". A nested spec has an empty namespace, so only the
        /// outermost level prints one.
        /// </summary>
        public string QualifiedName => (HasDeclaringType ? DeclaringType.QualifiedName + "/" : string.IsNullOrEmpty(Namespace) ? "" : Namespace + ".")
            + (HasGenericArguments ? $"{SpecText.WithoutArity(EntityName)}<{string.Join(", ", GenericArguments)}>" : EntityName);

        // The name Type.GetType understands (nested types joined with '+'), for framework types such as System.Int64.
        public string FullyQualifiedName => (HasDeclaringType ? DeclaringType.FullyQualifiedName + "+" : string.IsNullOrEmpty(Namespace) ? "" : Namespace + ".") + EntityName;

        /// <summary>
        /// Only the entity name is checked, so a spec such as "*.T" is not a wildcard here.
        /// </summary>
        public bool IsWildcard()
        {
            return EntityName == SpecText.Wildcard;
        }

        /// <summary>
        /// Any value other than the assembly or namespace parts selects EntityName.
        /// </summary>
        public bool IsWildcard(TypeSubcomponent part)
        {
            var value = part == TypeSubcomponent.DefiningAssembly ? DefiningAssembly : part == TypeSubcomponent.Namespace ? Namespace : EntityName;
            return value == SpecText.Wildcard;
        }

        /// <summary>
        /// For example, "[A] N.T" matches "N.T", because an assembly is compared only when both
        /// specs have one. Declaring types are compared level by level, and a nested spec never
        /// matches a top-level one. Generic argument names are not compared; only the arity that
        /// EntityName carries is.
        /// </summary>
        public bool Matches(TypeReferenceSpec other)
        {
            if (other == null)
                return false;

            if (IsWildcard() || other.IsWildcard())
                return true;

            return (!HasDefiningAssembly || !other.HasDefiningAssembly || SpecText.PartMatches(DefiningAssembly, other.DefiningAssembly))
                && SpecText.PartMatches(Namespace, other.Namespace)
                && SpecText.PartMatches(EntityName, other.EntityName)
                && (HasDeclaringType ? DeclaringType.Matches(other.DeclaringType) : !other.HasDeclaringType);
        }

        public TypeReference AsTypeReference(ModuleDefinition module, IMetadataScope scope)
        {
            // A nested reference gets an empty namespace and is placed through DeclaringType
            // instead, which is built recursively with the same module and scope.
            var reference = new TypeReference(HasDeclaringType ? "" : Namespace, EntityName, module, scope);
            if (HasDeclaringType)
                reference.DeclaringType = DeclaringType.AsTypeReference(module, scope);

            // Each argument name becomes a GenericParameter owned by the new reference, so the
            // result names the open generic type.
            foreach (var name in GenericArguments ?? Enumerable.Empty<string>())
                reference.GenericParameters.Add(new GenericParameter(name, reference));

            return reference;
        }

        public override string ToString()
        {
            // Only the outermost assembly is printed; Parse gives that assembly to every nested
            // level again.
            return (HasDefiningAssembly ? $"[{DefiningAssembly}] " : "") + QualifiedName;
        }

        public static TypeReferenceSpec Parse(string text)
        {
            text = text?.Trim() ?? "";
            string assembly = null;
            // An assembly prefix is taken only when the text starts with '['. For example, "[A]
            // N.T" gives assembly "A" and leaves the text "N.T".
            if (text.StartsWith("[") && text.IndexOf(']') > 0)
            {
                assembly = text.Substring(1, text.IndexOf(']') - 1).Trim();
                text = text.Substring(text.IndexOf(']') + 1).Trim();
            }

            TypeReferenceSpec spec = null;
            // Empty or null text still yields one empty part, so the result is a spec whose entity
            // name is "" rather than null.
            foreach (var part in SpecText.Split(text, '/'))
            {
                var name = part.Trim();
                // Only the first, outermost part gets a namespace. The dot is found before the
                // argument list is cut off, but dots inside <> are skipped, so it lies before that
                // list and stays valid.
                var dot = spec == null ? SpecText.LastIndexOf(name, '.') : -1;
                var arguments = SpecText.TrailingList(ref name, '>') ?? new List<string>();
                // The arity is added only when the name does not already carry one. "Inner<T>"
                // becomes Inner`1, while "List`1<T>" keeps List`1.
                var entityName = arguments.Count > 0 && !name.Contains("`") ? $"{name.Substring(dot + 1)}`{arguments.Count}" : name.Substring(dot + 1);
                // Each part links to the spec built before it, so the spec returned is the
                // innermost type and the outer ones hang off DeclaringType.
                spec = new TypeReferenceSpec(assembly, dot < 0 ? "" : name.Substring(0, dot), entityName) { DeclaringType = spec, GenericArguments = arguments };
            }

            return spec;
        }
    }

    /// <summary>
    /// A method, property, field or event: `[Assembly] Namespace.Type.Name&lt;T&gt;(P1, P2) : ElementType`.
    /// A bare `Name` has a wildcard declaring type; no parameter list means "same as the original".
    /// </summary>
    public class MemberReferenceSpec
    {
        /// <summary>
        /// A null declaring or element type becomes a wildcard. A null parameter list stays null,
        /// which means the original's parameters; an empty list means a member with no parameters.
        /// </summary>
        public MemberReferenceSpec(TypeReferenceSpec declaringType, string memberName, TypeReferenceSpec elementType, bool isMethod = true, IEnumerable<TypeReferenceSpec> parameterTypes = null)
        {
            DeclaringType = declaringType ?? TypeReferenceSpec.Wildcard;
            MemberName = memberName ?? "";
            ElementType = elementType ?? TypeReferenceSpec.Wildcard;
            IsMethod = isMethod;
            ParameterTypes = parameterTypes?.ToList();
        }

        public TypeReferenceSpec DeclaringType { get; }

        public string MemberName { get; }

        /// <summary>
        /// Settable within the assembly: the member-type rule swaps this on a spec it has already
        /// built, before printing it.
        /// </summary>
        public TypeReferenceSpec ElementType { get; internal set; }

        public bool IsMethod { get; internal set; }

        public IList<TypeReferenceSpec> ParameterTypes { get; }

        public IList<string> GenericArguments { get; set; } = new List<string>();

        public bool HasGenericArguments => GenericArguments != null && GenericArguments.Count > 0;

        public bool HasSameParameterListAsOriginal()
        {
            return ParameterTypes == null;
        }

        /// <summary>
        /// For example, "N.T.M(int)" matches "N.T.M", because parameters are compared only when
        /// both sides list them, and then by count and pairwise. Generic arguments must agree in
        /// count only.
        /// </summary>
        public bool Matches(MemberReferenceSpec other)
        {
            return other != null
                && DeclaringType.Matches(other.DeclaringType)
                && SpecText.PartMatches(MemberName, other.MemberName)
                && ElementType.Matches(other.ElementType)
                && (ParameterTypes == null || other.ParameterTypes == null
                    || ParameterTypes.Count == other.ParameterTypes.Count && ParameterTypes.Zip(other.ParameterTypes, (mine, theirs) => mine.Matches(theirs)).All(m => m))
                && (GenericArguments?.Count ?? 0) == (other.GenericArguments?.Count ?? 0);
        }

        public override string ToString()
        {
            // A wildcard declaring type or element type is left out of the text, which Parse reads
            // back as a wildcard again.
            var text = (DeclaringType.IsWildcard() ? "" : DeclaringType + ".") + MemberName;
            if (HasGenericArguments)
                text += $"<{string.Join(", ", GenericArguments)}>";
            if (ParameterTypes != null)
                text += $"({string.Join(", ", ParameterTypes)})";

            return ElementType.IsWildcard() ? text : $"{text} : {ElementType}";
        }

        public static MemberReferenceSpec Parse(string text)
        {
            text = text?.Trim() ?? "";
            var elementType = TypeReferenceSpec.Wildcard;
            // The colon is looked for first because the element type is written last. A colon
            // inside brackets is not a separator.
            var colon = SpecText.LastIndexOf(text, ':');
            if (colon >= 0)
            {
                elementType = TypeReferenceSpec.Parse(text.Substring(colon + 1));
                text = text.Substring(0, colon).Trim();
            }

            // The parameter list is taken off before the generic arguments because it stands after
            // them. For example, "M<T>(T)" first loses "(T)", then "<T>".
            var parameters = SpecText.TrailingList(ref text, ')')?.Select(TypeReferenceSpec.Parse).ToList();
            var genericArguments = SpecText.TrailingList(ref text, '>') ?? new List<string>();

            var dot = SpecText.LastIndexOf(text, '.');
            // For "N.T..ctor" the last dot is at 4 and another dot precedes it, so the split moves
            // to 3, giving type "N.T" and name ".ctor". For a bare ".ctor" the dot at 0 becomes
            // -1.
            if (dot == 0 || dot > 0 && text[dot - 1] == '.')
                dot--; // .ctor, .cctor (a bare one has no declaring type)

            var declaringType = dot < 0 ? TypeReferenceSpec.Wildcard : TypeReferenceSpec.Parse(text.Substring(0, dot));
            // IsMethod is true only when a parameter list was written, so "N.T.M" parses as a
            // non-method whose parameters stay as in the original.
            return new MemberReferenceSpec(declaringType, text.Substring(dot + 1).Trim(), elementType, parameters != null, parameters) { GenericArguments = genericArguments };
        }
    }

    /// <summary>Scanning of the spec texts: separators count only outside of (), [] and &lt;&gt;.</summary>
    static class SpecText
    {
        public const string Wildcard = "*";

        public static bool PartMatches(string mine, string theirs)
        {
            // Comparison is exact and case-sensitive. "*" works only as the whole part; there are
            // no partial patterns.
            return mine == theirs || mine == Wildcard || theirs == Wildcard;
        }

        public static string WithoutArity(string name)
        {
            // For example, "Dictionary`2" becomes "Dictionary"; a name with no backtick is
            // returned as it is.
            var tick = name.LastIndexOf('`');
            return tick < 0 ? name : name.Substring(0, tick);
        }

        public static int LastIndexOf(string text, char separator)
        {
            // Answers -1 when no separator lies outside brackets.
            return Separators(text, separator).DefaultIfEmpty(-1).Last();
        }

        public static IEnumerable<string> Split(string text, char separator)
        {
            var start = 0;
            // The text's length is added as a final end, so n separators give n+1 parts, empty
            // ones included, and "" gives one "".
            foreach (var index in Separators(text, separator).Concat(new[] { text.Length }))
            {
                yield return text.Substring(start, index - start);
                start = index + 1;
            }
        }

        // Takes a trailing "(a, b)" or "<a, b>" off the text; null when there is none (or it is unbalanced).
        public static List<string> TrailingList(ref string text, char closing)
        {
            // The closing character must be the very last one. For example, "M<T>" asked for ')'
            // gives null and the text is left unchanged.
            if (!text.EndsWith(closing.ToString()))
                return null;

            var depth = 0;
            for (var i = text.Length - 1; i >= 0; i--)
            {
                // Scanning backwards, closers raise the depth and openers lower it; all three
                // bracket kinds count alike. For "M<T>(a, List<b>)" the depth returns to 0 at the
                // '(' at index 4, giving the items "a" and "List<b>" and leaving "M<T>".
                depth += "])>".IndexOf(text[i]) >= 0 ? 1 : "[(<".IndexOf(text[i]) >= 0 ? -1 : 0;
                if (depth != 0)
                    continue;

                var inner = text.Substring(i + 1, text.Length - i - 2);
                text = text.Substring(0, i).Trim();
                // Empty items are dropped, so "()" yields an empty list rather than null, which
                // keeps "no parameters" apart from "same as the original".
                return Split(inner, ',').Select(item => item.Trim()).Where(item => item.Length > 0).ToList();
            }

            // Reached only when the depth never returns to zero, so the text keeps its unbalanced
            // tail.
            return null;
        }

        /// <summary>
        /// Brackets themselves are never reported. After an unmatched closer the depth stays below
        /// zero, so no later separator is reported.
        /// </summary>
        static IEnumerable<int> Separators(string text, char separator)
        {
            var depth = 0;
            for (var i = 0; i < text.Length; i++)
            {
                if ("[(<".IndexOf(text[i]) >= 0)
                    depth++;
                else if ("])>".IndexOf(text[i]) >= 0)
                    depth--;
                else if (depth == 0 && text[i] == separator)
                    yield return i;
            }
        }
    }
}

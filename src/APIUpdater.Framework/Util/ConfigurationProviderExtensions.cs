/*
 * Builds a ConfigurationProvider from a default provider's configurations plus the rules of each
 * provider assembly. Each provider is loaded in memory with a resolver over its own folder and the
 * search paths. Its rule lines are then either read from a cache file, or derived from MovedFrom
 * attributes and from Obsolete messages carrying the upgradable marker. Every line goes through
 * UpdateConfig.Parse; a line failing with a format or argument error is logged and skipped. Rules
 * derived from attributes are then written to the cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Core;
using APIUpdater.Framework.Log;
using Mono.Cecil;

namespace APIUpdater.Framework.Util
{
    /// <summary>
    /// Reads the update rules that configuration provider assemblies publish as attributes,
    /// or their lines from the cache, where each provider's rules are
    /// kept in a file named by the SHA1 of the provider.
    /// </summary>
    public static class ConfigurationProviderExtensions
    {
        /// <summary>
        /// Searched for case-insensitively in Obsolete messages; the rule's arrow is looked for
        /// only after it.
        /// </summary>
        const string UpgradableMarker = "(UnityUpgradable)";

        /// <summary>
        /// MovedFrom's parameter names in constructor order. MovedFromArguments stores values under
        /// these keys when a parameter name is missing, and reads them back through them.
        /// </summary>
        static readonly string[] MovedFromParameters = { "autoUpdateAPI", "sourceNamespace", "sourceAssembly", "sourceClassName" };

        public static TypeReferenceSpec ParseType(this string text)
        {
            return TypeReferenceSpec.Parse(text);
        }

        /// <summary>
        /// The default provider's configurations come first, then each provider's in the order
        /// given. The target is kept from the default provider, or Patching when there is none.
        /// </summary>
        public static ConfigurationProvider ComputeConfigurationProvider(this IEnumerable<string> providerAssemblyPaths, string cachePath, ConfigurationProvider defaultProvider, IAPIUpdaterListener listener, string[] searchPaths)
        {
            listener = listener ?? LoggingService.DefaultListener;
            var configs = defaultProvider?.All.ToList() ?? new List<UpdateConfig>();
            foreach (var path in providerAssemblyPaths)
                configs.AddRange(ConfigurationsOf(path, cachePath, listener, searchPaths ?? new string[0]));

            var provider = new ConfigurationProvider { Target = defaultProvider?.Target ?? APIUpdaterType.Patching };
            provider.Add(configs);
            return provider;
        }

        static List<UpdateConfig> ConfigurationsOf(string path, string cachePath, IAPIUpdaterListener listener, string[] searchPaths)
        {
            var resolver = new AssemblyResolver(listener);
            // The provider's own folder is searched before the given search paths.
            foreach (var directory in new[] { Path.GetDirectoryName(Path.GetFullPath(path)) }.Concat(searchPaths))
                resolver.AddSearchDirectory(directory);

            var assembly = AssemblyDefinition.ReadAssembly(path, new ReaderParameters { AssemblyResolver = resolver, InMemory = true });
            // The key is a hash of the file's bytes, so a changed provider gets a new cache file.
            // A null cachePath turns caching off both for reading and for writing.
            var cacheFile = cachePath == null ? null : Path.Combine(cachePath, Sha1Of(path));
            if (cacheFile != null && File.Exists(cacheFile))
            {
                // Cached lines are still parsed against the provider's main module, even though
                // its attributes are not read.
                var cached = ConfigurationsFrom(File.ReadAllLines(cacheFile), assembly.MainModule, listener);
                listener.Log(LogLevel.Info, "{0} update configurations of '{1}' read from cache '{2}'.", cached.Count, path, cacheFile);
                return cached;
            }

            var configs = ConfigurationsFrom(RulesOf(assembly, listener), assembly.MainModule, listener);
            listener.Log(LogLevel.Info, "{0} update configurations of '{1}' read from its attributes.", configs.Count, path);
            // The cache holds the parsed configurations' text, not the raw lines, so lines that
            // failed to parse are not cached.
            if (cacheFile != null)
                WriteCache(cacheFile, configs, listener);

            return configs;
        }

        static List<UpdateConfig> ConfigurationsFrom(IEnumerable<string> lines, ModuleDefinition provider, IAPIUpdaterListener listener)
        {
            var configs = new List<UpdateConfig>();
            foreach (var line in lines.Where(l => !string.IsNullOrWhiteSpace(l)))
            {
                // Exceptions other than FormatException and ArgumentException are not caught and
                // end the whole read.
                try
                {
                    configs.Add(UpdateConfig.Parse(line, provider));
                    listener.Log(LogLevel.Debug, "Update configuration read: {0}", configs.Last());
                }
                catch (Exception e) when (e is FormatException || e is ArgumentException)
                {
                    listener.Log(LogLevel.Warning, "Update configuration '{0}' ignored: {1}.", line, e.Message);
                }
            }

            return configs;
        }

        // Each rule as the line "Kind: source -> target" that UpdateConfig.Parse reads.
        static IEnumerable<string> RulesOf(AssemblyDefinition assembly, IAPIUpdaterListener listener)
        {
            foreach (var movedFrom in assembly.CustomAttributes.Where(IsMovedFrom).Select(MovedFromArguments))
            {
                // For example, an assembly-level MovedFrom naming "Old.Lib", found in assembly
                // "New.Lib", maps references to ^Old\.Lib$ onto New.Lib's full name. An argument
                // naming the assembly itself gives no rule.
                if (movedFrom.AutoUpdate && movedFrom.Assembly != null && movedFrom.Assembly != assembly.Name.Name)
                    yield return $"{nameof(AssemblyReferenceUpdateConfig)}: ^{Regex.Escape(movedFrom.Assembly)}$ -> {assembly.Name.FullName}";
            }

            // GetTypes includes nested types, so they are scanned too.
            foreach (var type in assembly.Modules.SelectMany(m => m.GetTypes()))
            {
                foreach (var attribute in type.CustomAttributes.Where(IsMovedFrom))
                {
                    var rule = MovedFromRule(type, MovedFromArguments(attribute));
                    if (rule != null)
                        yield return rule;
                }

                // The type itself is included so that an Obsolete message on a type also yields a
                // rule.
                var members = new IMemberDefinition[] { type }.Concat(type.Methods).Concat(type.Properties).Concat(type.Fields).Concat(type.Events);
                foreach (var member in members)
                {
                    foreach (var attribute in member.CustomAttributes)
                    {
                        // Only the first constructor argument of System.ObsoleteAttribute is read,
                        // and only when it is a string.
                        var message = attribute.AttributeType.FullName == "System.ObsoleteAttribute" && attribute.ConstructorArguments.Count > 0 ? attribute.ConstructorArguments[0].Value as string : null;
                        var rule = message != null && message.IndexOf(UpgradableMarker, StringComparison.OrdinalIgnoreCase) >= 0 ? MessageRule(member, message, listener) : null;
                        if (rule != null)
                            yield return rule;
                    }
                }
            }
        }

        static string MessageRule(IMemberDefinition member, string message, IAPIUpdaterListener listener)
        {
            // For example, "Use Bar (marker) -> retarget: N.T.Bar()" yields the text after the
            // arrow. An arrow written before the marker is ignored.
            var arrow = message.IndexOf("->", message.IndexOf(UpgradableMarker, StringComparison.OrdinalIgnoreCase), StringComparison.Ordinal);
            if (arrow < 0)
            {
                listener.Log(LogLevel.Warning, "Update message of '{0}' ignored (no '->'): {1}", member.FullName, message);
                return null;
            }

            // An optional kind made of word characters and hyphens, followed by ':', stands before
            // the target. "retarget: N.T.Bar()" gives kind "retarget"; "N.NewType" gives kind ""
            // and the whole text as target.
            var match = Regex.Match(message.Substring(arrow + 2).Trim(), @"^(?:([\w-]+):)?\s*(.*)$", RegexOptions.Singleline);
            var target = match.Groups[2].Value.Trim();
            var method = member as MethodDefinition;
            // The member-type kind needs a method or a property getter to take the member's type
            // from.
            var typed = method ?? (member as PropertyDefinition)?.GetMethod;
            switch (match.Groups[1].Value)
            {
                case "" when member is TypeDefinition type:
                    return $"{nameof(TypeReferenceUpdateConfig)}: {type.AsReferenceSpec()} -> {target}";
                case "":
                    return $"{nameof(MemberReferenceReplacementConfig)}: {SpecOf(member)} -> {target}";
                case "retarget" when method != null:
                    return $"{nameof(MethodRetargetConfig)}: {SpecOf(member)} -> {target}";
                case "property-get" when member is PropertyDefinition:
                    // The property-get and remove kinds emit nothing after the arrow; any target
                    // in the message is ignored.
                    return $"{nameof(PropertyGetReplacementConfig)}: {SpecOf(member)} ->";
                case "string-based" when method != null:
                    return $"{nameof(StringBasedMethodReplacementConfig)}: {SpecOf(member)} -> {target}";
                case "remove" when method != null:
                    return $"{nameof(MemberReferenceRemovalConfig)}: {SpecOf(member)} ->";
                case "remove-parameters" when method != null:
                    return $"{nameof(MethodSignatureChangeConfig)}: {SpecOf(member)} -> {target}";
                case "member-type" when typed != null:
                    // The source is the member as it stands, except that its element type becomes
                    // the type written in the message. The rule maps that older type to the
                    // member's current return type.
                    var source = typed.AsReferenceSpec();
                    source.ElementType = target.ParseType();
                    return $"{nameof(ImplicitlyConvertibleMemberTypeChangeConfig)}: {source} -> {typed.ReturnType.AsReferenceSpec()}";
                // Also reached when the kind is known but does not fit this member, for example
                // retarget on a field.
                default:
                    listener.Log(LogLevel.Warning, "Update message of '{0}' ignored (unknown kind '{1}' for it): {2}", member.FullName, match.Groups[1].Value, message);
                    return null;
            }
        }

        /// <summary>
        /// Returns object so that the interpolation prints each spec through its own ToString. Any
        /// member that is not a method, property or field is cast to an event.
        /// </summary>
        static object SpecOf(IMemberDefinition member)
        {
            switch (member)
            {
                case MethodDefinition method:
                    return method.AsReferenceSpec();
                case PropertyDefinition property:
                    return property.AsReferenceSpec();
                case FieldDefinition field:
                    return field.AsReferenceSpec();
                default:
                    return ((EventDefinition)member).AsReferenceSpec();
            }
        }

        // MovedFrom on type T of assembly A: T was `[sourceAssembly ?? A] (sourceNamespace ?? T's namespace).(sourceClassName ?? T's name)`.
        static string MovedFromRule(TypeDefinition type, (bool AutoUpdate, string Namespace, string Assembly, string ClassName) movedFrom)
        {
            var assemblyName = type.Module.Assembly.Name;
            var current = type.AsReferenceSpec();
            // The copy keeps current untouched; only the innermost name is replaced by
            // sourceClassName.
            var old = new TypeReferenceSpec(current) { EntityName = movedFrom.ClassName ?? current.EntityName };
            // Every level of the chain gets the source assembly, but only the outermost gets the
            // source namespace, because nested specs carry none.
            for (var spec = old; spec != null; spec = spec.DeclaringType)
            {
                spec.DefiningAssembly = movedFrom.Assembly ?? assemblyName.Name;
                if (!spec.HasDeclaringType)
                    spec.Namespace = movedFrom.Namespace ?? spec.Namespace;
            }

            // No rule when auto-update is off or the old and current names print the same.
            if (!movedFrom.AutoUpdate || old.ToString() == current.ToString())
                return null;

            // For example, type N2.T in assembly A with MovedFrom("N1") has the same name on both
            // sides, so it gets MoveToNamespaceConfig "[A] N1.T -> [A's full name] N2". Only a
            // changed class name gives TypeReferenceUpdateConfig.
            if (old.EntityName != current.EntityName)
                return $"{nameof(TypeReferenceUpdateConfig)}: {old} -> {current}";

            var outermost = type;
            while (outermost.DeclaringType != null)
                outermost = outermost.DeclaringType;
            return $"{nameof(MoveToNamespaceConfig)}: {old} -> [{assemblyName.FullName}] {outermost.Namespace}";
        }

        static bool IsMovedFrom(CustomAttribute attribute)
        {
            // Matches by the name's suffix only, so an attribute type of any namespace whose name
            // ends in MovedFromAttribute counts.
            return attribute.AttributeType.Name.EndsWith("MovedFromAttribute", StringComparison.Ordinal);
        }

        // MovedFrom(bool autoUpdateAPI, string sourceNamespace = null, string sourceAssembly = null, string sourceClassName = null),
        // or MovedFrom(string sourceNamespace); arguments by position, or by name as properties or fields.
        static (bool AutoUpdate, string Namespace, string Assembly, string ClassName) MovedFromArguments(CustomAttribute attribute)
        {
            // Case-insensitive keys let named arguments such as AutoUpdateAPI land on the same
            // keys as the constructor parameters.
            var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            var arguments = attribute.ConstructorArguments;
            // Offset 1 for the string-only form. For example, MovedFrom("N1") without parameter
            // names stores "N1" under sourceNamespace.
            var offset = arguments.Count > 0 && arguments[0].Value is bool ? 0 : 1;
            for (var i = 0; i < arguments.Count && i + offset < MovedFromParameters.Length; i++)
            {
                var name = attribute.Constructor.Parameters[i].Name;
                values[string.IsNullOrEmpty(name) ? MovedFromParameters[i + offset] : name] = arguments[i].Value;
            }

            // Named arguments are read after the positional ones and override them.
            foreach (var named in attribute.Properties.Concat(attribute.Fields))
                values[named.Name] = named.Argument.Value;

            // An empty string counts as absent, just like a missing or non-string value.
            string Text(string key) => values.TryGetValue(key, out var value) && value is string text && text.Length > 0 ? text : null;
            // Auto-update defaults to true when not given, and otherwise only a boolean true
            // enables it. For example, MovedFrom("N1") gives (true, "N1", null, null).
            return (!values.TryGetValue(MovedFromParameters[0], out var auto) || auto is true, Text(MovedFromParameters[1]), Text(MovedFromParameters[2]), Text(MovedFromParameters[3]));
        }

        static void WriteCache(string cacheFile, IEnumerable<UpdateConfig> configs, IAPIUpdaterListener listener)
        {
            // Creates the cache folder first if it does not exist.
            Directory.CreateDirectory(Path.GetDirectoryName(cacheFile));
            File.WriteAllLines(cacheFile, configs.Select(c => c.ToString()));
            listener.Log(LogLevel.Info, "Update configurations cached in '{0}'.", cacheFile);
        }

        static string Sha1Of(string path)
        {
            using (var sha1 = SHA1.Create())
            using (var stream = File.OpenRead(path))
            {
                // Uppercase hex without dashes, 40 characters.
                return BitConverter.ToString(sha1.ComputeHash(stream)).Replace("-", "");
            }
        }
    }
}

/*
 * Checks how type and member specs parse and match, then how config providers are read into a
 * configuration provider. The specs are parsed from text and compared with Matches. The later
 * tests either compile the Provider source into Engine.dll or use the new engine, and pass it to
 * ComputeConfigurationProvider with DefaultConfiguration.Provider and a ReplayListener. Its Log is
 * then searched for warnings and cache messages.
 */
using System.IO;
using System.Linq;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Util;
using AssemblyUpdater.Core;
using Xunit;

namespace AssemblyUpdater.Tests
{
    public class RuleTests
    {
        [Fact]
        public void TypeSpecsMatchPartByPartWithWildcardsAndMissingAssemblies()
        {
            // Matches accepts a missing assembly or a * for assembly or namespace as matching
            // anything, while every part that is given must be equal.
            var spec = "[UnityEngine] UnityEngine.GameObject".ParseType();
            Assert.True(spec.Matches("UnityEngine.GameObject".ParseType()));
            Assert.True(spec.Matches("[*] UnityEngine.GameObject".ParseType()));
            Assert.True(spec.Matches("[UnityEngine] *.GameObject".ParseType()));
            Assert.True(TypeReferenceSpec.Wildcard.Matches(spec));
            Assert.False(spec.Matches("[UnityEditor] UnityEngine.GameObject".ParseType()));
            Assert.False(spec.Matches("[UnityEngine] UnityEngine.Component".ParseType()));
            Assert.False(spec.Matches("[UnityEngine] Other.GameObject".ParseType()));
        }

        [Fact]
        public void NestedTypeSpecsMatchTheirWholeChain()
        {
            var nested = "[UnityEngine] UnityEngine.Outer/Inner".ParseType();
            // QualifiedName keeps "/" as the nested separator, while FullyQualifiedName uses "+",
            // the form reflection uses for nested types.
            Assert.Equal("UnityEngine.Outer/Inner", nested.QualifiedName);
            Assert.Equal("UnityEngine.Outer+Inner", nested.FullyQualifiedName);
            Assert.True(nested.Matches("UnityEngine.Outer/Inner".ParseType()));
            Assert.False(nested.Matches("UnityEngine.Other/Inner".ParseType()));
            // The outer type is part of the comparison, so a top-level type with the inner name
            // does not match.
            Assert.False(nested.Matches("UnityEngine.Inner".ParseType()));
        }

        [Fact]
        public void MemberSpecsCompareParameterListsOnlyWhenBothHaveOne()
        {
            var method = MemberReferenceSpec.Parse("[UnityEngine] UnityEngine.GameObject.Send(System.String, System.Int32)");
            // If one side has no parameter list, any overload matches; if both have one, the
            // counts must be equal and each position equal or *.
            Assert.True(method.Matches(MemberReferenceSpec.Parse("[UnityEngine] UnityEngine.GameObject.Send")));
            Assert.True(method.Matches(MemberReferenceSpec.Parse("UnityEngine.GameObject.Send(System.String, *)")));
            Assert.False(method.Matches(MemberReferenceSpec.Parse("UnityEngine.GameObject.Send(System.String)")));
            Assert.False(method.Matches(MemberReferenceSpec.Parse("UnityEngine.GameObject.Send(System.String, System.String)")));
            Assert.False(method.Matches(MemberReferenceSpec.Parse("UnityEngine.GameObject.Post(System.String, System.Int32)")));
        }

        /// <summary>
        /// Provider declares MovedFromAttribute itself in its usual namespace, so this source
        /// compiles without any engine reference. The forms that get no entry in the expected list
        /// below are NotAutomatic, Retarget, OutOfRange, NoArrow, Unknown and NotAProperty, and
        /// five "ignored" warnings are expected among them.
        /// </summary>
        const string Provider = @"
using System;
using UnityEngine.Scripting.APIUpdating;
[assembly: MovedFrom(true, sourceAssembly: ""Engine.Old"")]
namespace UnityEngine.Scripting.APIUpdating
{
    public class MovedFromAttribute : Attribute
    {
        public MovedFromAttribute(bool autoUpdateAPI, string sourceNamespace = null, string sourceAssembly = null, string sourceClassName = null) { }
    }
}
namespace Ns
{
    [MovedFrom(true, ""Ns.Before"")] public class Moved { }
    [MovedFrom(true, sourceClassName: ""Former"")] public class Renamed { }
    [MovedFrom(false, ""Ns.Manual"")] public class NotAutomatic { }
    [Obsolete(""(UnityUpgradable) -> [Engine] Ns.Second"")] public class First { }
    [Obsolete(""(UnityUpgradable) -> [Engine] Ns.Third"")] public class Second { }
    public class Third
    {
        [Obsolete(""(UnityUpgradable) -> Renamed"")] public void Name(int a) { }
        [Obsolete(""(UnityUpgradable) -> Other(System.Int32)"")] public void WithList(int a, int b) { }
        [Obsolete(""(UnityUpgradable) -> retarget: Bare"")] public void Retarget(int a, int b) { }
        [Obsolete(""(UnityUpgradable) -> remove-parameters: 1"")] public void Remove(int a, int b) { }
        [Obsolete(""(UnityUpgradable) -> remove-parameters: 2"")] public void OutOfRange(int a, int b) { }
        [Obsolete(""gone (UnityUpgradable)"")] public void NoArrow() { }
        [Obsolete(""(UnityUpgradable) -> unknown-kind: x"")] public void Unknown() { }
        [Obsolete(""(UnityUpgradable) -> property-get:"")] public void NotAProperty() { }
    }
}";

        [Fact]
        public void ReadsEachMessageFormIntoItsListAndSkipsTheOthersWithAWarning()
        {
            // Naming the file Engine.dll makes every rule read from it name its assembly [Engine].
            var engine = Support.Compile(Path.Combine(Support.TempFolder(), "Engine.dll"), Provider);
            var listener = new ReplayListener();

            // A null cache folder makes the read come from the assembly itself, as the cache test
            // shows.
            var provider = new[] { engine }.ComputeConfigurationProvider(null, DefaultConfiguration.Provider, listener, new string[0]);

            // Sorted by text so provider order does not matter. A target with no assembly, like
            // Renamed, stays as written, while the WithList target gains the source's assembly and
            // type; namespace moves and assembly updates carry a full assembly name.
            Assert.Equal(new[]
            {
                "AssemblyReferenceUpdateConfig: ^Engine\\.Old$ -> Engine, Version=0.0.0.0, Culture=neutral, PublicKeyToken=null",
                "MemberReferenceReplacementConfig: [Engine] Ns.Third.Name(System.Int32) -> Renamed",
                "MemberReferenceReplacementConfig: [Engine] Ns.Third.WithList(System.Int32, System.Int32) -> [Engine] Ns.Third.Other(System.Int32)",
                "MethodSignatureChangeConfig: [Engine] Ns.Third.Remove(System.Int32, System.Int32) -> 1",
                "MoveToNamespaceConfig: [Engine] Ns.Before.Moved -> [Engine, Version=0.0.0.0, Culture=neutral, PublicKeyToken=null] Ns",
                "TypeReferenceUpdateConfig: [Engine] Ns.First -> [Engine] Ns.Second",
                "TypeReferenceUpdateConfig: [Engine] Ns.Former -> [Engine] Ns.Renamed",
                "TypeReferenceUpdateConfig: [Engine] Ns.Second -> [Engine] Ns.Third",
            }, provider.All.Select(c => c.ToString()).OrderBy(c => c));
            // A class obsoleted in favour of another (First) forces an update round, while a
            // MovedFrom rename (Former) does not.
            Assert.True(provider.TypesToReplace.Single(c => c.Source.EntityName == "First").ForceUpdateRound);
            Assert.False(provider.TypesToReplace.Single(c => c.Source.EntityName == "Former").ForceUpdateRound);
            Assert.Equal(5, listener.Log.Count(line => line.Contains("ignored")));
        }

        [Fact]
        public void ASecondReadComesFromTheCacheUnlessItIsDisabled()
        {
            // The first two reads share this folder, so the second can reuse what the first
            // stored.
            var cache = Support.TempFolder();
            var listener = new ReplayListener();
            var providers = new[] { Support.NewEngine };

            var first = providers.ComputeConfigurationProvider(cache, DefaultConfiguration.Provider, listener, new string[0]);
            var second = providers.ComputeConfigurationProvider(cache, DefaultConfiguration.Provider, listener, new string[0]);
            var uncached = providers.ComputeConfigurationProvider(null, DefaultConfiguration.Provider, listener, new string[0]);

            // Each read logs a line starting with the new engine's count, 18; "read from cache" on
            // that line marks the source, expected as fresh, cached, then fresh again without a
            // cache.
            var sources = listener.Log.Where(line => line.StartsWith("18 update configurations")).Select(line => line.Contains("read from cache")).ToArray();
            Assert.Equal(new[] { false, true, false }, sources);
            Assert.Equal(first.All.Select(c => c.ToString()), second.All.Select(c => c.ToString()));
            Assert.Equal(first.All.Select(c => c.ToString()), uncached.All.Select(c => c.ToString()));
            // After the cache round trip, the member-type entry still resolves its target type to
            // System.Int32.
            Assert.Equal("System.Int32", second.ImplicitlyConvertibleMemberTypesToChange.Single().ResolvedTargetType.FullName);
        }
    }
}

/*
 * Compiles small client and provider assemblies at test time with Support.Compile, runs the
 * updater on them through Support.Update, and checks three things: its exit code and output, the
 * rewritten module read back with Mono.Cecil, and what the updated client prints under Mono. The
 * tests assert exit code 11 when a file is written. They assert 0 or 9 when none is, and 130 when
 * a rule cancels the run. Provider and UpdatedClientPrints work as a pair: the first builds an old
 * and a new Engine.dll and a client compiled against the old one, and the second updates that
 * client into the new engine's folder and runs it there.
 */
using System.IO;
using System.Linq;
using Mono.Cecil;
using Xunit;

namespace AssemblyUpdater.Tests
{
    // Small assemblies of the tests' own, built against the old engine or a provider of the test's own, then updated.
    public class ClientUpdateTests
    {
        /// <summary>
        /// Path of a built file of the old engine; the default is the main UnityEngine.dll, and the
        /// first test also passes UnityEngine.ExtraModule.dll for Compass.
        /// </summary>
        static string OldEngine(string file = "UnityEngine.dll") => Support.Built("UnityEngine/Old", file);

        /// <summary>
        /// Lamp is placed in a base type, a nested array field, a generic argument, an event
        /// delegate, a property, a parameter, a local, a return type and a lambda. Lib types appear
        /// only in a typeof attribute argument and a catch clause, and the constraint
        /// IComparable&lt;T&gt; refers back to its own parameter.
        /// </summary>
        const string Client = @"
using System;
using System.Collections.Generic;
using UnityEngine;

[AttributeUsage(AttributeTargets.All)] public class TagAttribute : Attribute { public TagAttribute(Type type) { } }

public class Derived : Lamp { public class Nested { public Lamp[] Lamps; } }

[Tag(typeof(Lib.Marker))]
public class Holder<T> where T : IComparable<T>
{
    public Lamp Field;
    public List<Lamp> Many = new List<Lamp>();
    public event Action<Lamp> Changed;
    public Lamp Property { get; set; }
    public Lamp Keep(Lamp given) { Lamp local = given; Many.Add(local); if (Changed != null) Changed(local); return local; }
}

public static class Program
{
    public static void Main()
    {
        try { throw new Lib.Failure(); } catch (Lib.Failure) { }
        Func<Lamp, Lamp> same = lamp => lamp;
        Console.WriteLine(new Holder<int>().Keep(same(new Derived())) is Lamp);
        Console.WriteLine(new Compass().Describe());
    }
}";

        [Fact]
        public void ReplacesTypesEverywhereAndDropsOnlyReferencesThatNoTypeNames()
        {
            var folder = Support.TempFolder();
            // Lib.Marker and Lib.Failure are named only in the attribute argument and the catch
            // clause, so Lib stays referenced only if the updater reaches both places.
            var lib = Support.Compile(Path.Combine(folder, "Lib.dll"), "namespace Lib { public class Marker { } public class Failure : System.Exception { } }");
            var client = Support.Compile(Path.Combine(folder, "Client.exe"), Client, lib, OldEngine(), OldEngine("UnityEngine.ExtraModule.dll"));
            var updated = Path.Combine(Support.TempFolder(), "Client.exe");

            // The arguments are the new engine, its folder to search, and --disable-cache; 11 is
            // the code for an update that was written.
            Assert.Equal(11, Support.Update(client, updated, Support.NewEngine, Path.GetDirectoryName(Support.NewEngine), "--disable-cache").Code);

            var module = ModuleDefinition.ReadModule(updated);
            Assert.DoesNotContain(module.GetTypeReferences(), type => type.Name == "Lamp");
            // UnityEngine.ExtraModule is gone because Compass now lives in UnityEngine, while Lib,
            // mscorlib and UnityEngine are each still named by some type.
            Assert.Equal(new[] { "Lib", "mscorlib", "UnityEngine" }, module.AssemblyReferences.Select(r => r.Name).OrderBy(n => n));

            // Lib and the new engine are copied beside the updated client so that Mono can load
            // them when it runs.
            File.Copy(lib, Path.Combine(Path.GetDirectoryName(updated), "Lib.dll"));
            File.Copy(Support.NewEngine, Path.Combine(Path.GetDirectoryName(updated), "UnityEngine.dll"));
            // Derived now derives from Light, so the `is` test (rewritten from Lamp) prints True,
            // and Compass answers from the new UnityEngine; carriage returns are removed so line
            // endings do not matter.
            Assert.Equal("True\nnew engine: UnityEngine Compass\n", Support.Mono(updated).Replace("\r", ""));
        }

        [Fact]
        public void UpdatesNothingWhenNoProviderIsReferencedOrNothingChanged()
        {
            var folder = Support.TempFolder();
            var alone = Support.Compile(Path.Combine(folder, "Alone.dll"), "public class Alone { }");
            // Alone references no engine and is given an empty search path; 9 is the code expected
            // when no provider is referenced.
            Assert.Equal(9, Support.Update(alone, alone + ".out", Support.NewEngine, "").Code);

            // Only the GameObject constructor is used, and it has no rule, so nothing needs
            // rewriting and the expected code is 0.
            var unchanged = Support.Compile(Path.Combine(folder, "Unchanged.dll"), "public class Unchanged { public object Make() { return new UnityEngine.GameObject(\"x\"); } }", OldEngine());
            Assert.Equal(0, Support.Update(unchanged, unchanged + ".out", Support.NewEngine, Path.GetDirectoryName(Support.NewEngine)).Code);
            // Neither run may leave an .out file, so codes 9 and 0 both mean nothing was written.
            Assert.Empty(Directory.GetFiles(folder, "*.out"));
        }

        // Engine.dll before and after a change of Api.Get (or of what `use` calls), and a client of the first one.
        static (string Client, string NewEngine) Provider(string before, string after, string use = "Api.Get()")
        {
            var folder = Support.TempFolder();
            var old = Support.Compile(Path.Combine(folder, "Engine.dll"), before);
            var client = Support.Compile(Path.Combine(folder, "Client.exe"), "public static class Program { public static void Main() { System.Console.WriteLine(" + use + "); } }", old);
            // Deleting the old Engine.dll leaves only the new one, which is built under the same
            // file name in another folder so that the client's reference name still matches it.
            File.Delete(old);
            return (client, Support.Compile(Path.Combine(Support.TempFolder(), "Engine.dll"), after));
        }

        // Updates the client into the new engine's folder (exit code 11) and returns what it then prints.
        static string UpdatedClientPrints(string client, string engine)
        {
            // The output goes into the engine's folder so Mono finds Engine.dll beside it.
            var output = Path.Combine(Path.GetDirectoryName(engine), "Client.exe");
            Assert.Equal(11, Support.Update(client, output, engine, Path.GetDirectoryName(engine)).Code);
            return Support.Mono(output).Trim();
        }

        [Fact]
        public void AMemberTypeChangeOfANonPrimitiveTypeCancelsTheRun()
        {
            // The rule declares System.String as the type, but that is not a primitive, so the run
            // stops with 130 and the error text and writes no output file.
            var (client, engine) = Provider(
                "public class Api { public static string Get() { return \"old\"; } }",
                "public class Api { [System.Obsolete(\"(UnityUpgradable) -> member-type: System.String\")] public static int Get() { return 2; } }");
            var output = client + ".out";

            var run = Support.Update(client, output, engine, Path.GetDirectoryName(engine));

            Assert.Equal(130, run.Code);
            Assert.Contains("[Error] Member type change not supported", run.Output);
            Assert.False(File.Exists(output));
        }

        [Fact]
        public void AMemberMovedWithTheSameTypeNeedsNoConversion()
        {
            // The rule moves Get to Other.Get and names Int32 as its type, which matches the old
            // int return, so no conversion is added and the client prints Other's 2.
            var (client, engine) = Provider(
                "public class Api { public static int Get() { return 1; } }",
                "public class Api { [System.Obsolete(\"(UnityUpgradable) -> [Engine] Other.Get() : [mscorlib] System.Int32\")] public static int Get() { return 1; } } public class Other { public static int Get() { return 2; } }");
            Assert.Equal("2", UpdatedClientPrints(client, engine));
        }

        [Fact]
        public void ARuleNamingAnAssemblyThatIsNotFoundCancelsTheRun()
        {
            // The rule names the assembly [Missing], which is not in the engine's folder, so the
            // run cancels with 130.
            var (client, engine) = Provider(
                "public class Api { public static string Get() { return \"old\"; } }",
                "public class Api { [System.Obsolete(\"(UnityUpgradable) -> [Missing] Other.Get()\")] public static string Get() { return \"old\"; } }");

            var run = Support.Update(client, client + ".out", engine, Path.GetDirectoryName(engine));

            Assert.Equal(130, run.Code);
            Assert.Contains("[Error] Could not resolve assembly 'Missing' referenced in configuration", run.Output);
        }

        [Fact]
        public void AChainedRuleGetsItsExtraPassThoughALaterUpdateNeedsNone()
        {
            // A is redirected to B, and B is itself obsolete and redirected to C, so A ends at C;
            // X moves once to Y, so the output is "CY".
            var (client, engine) = Provider(
                "public class Api { public static string A() { return \"A\"; } public static string X() { return \"X\"; } }",
                @"public class Api { [System.Obsolete(""(UnityUpgradable) -> B"")] public static string A() { return ""A""; } [System.Obsolete(""(UnityUpgradable) -> C"")] public static string B() { return ""B""; }
                  public static string C() { return ""C""; } [System.Obsolete(""(UnityUpgradable) -> Y"")] public static string X() { return ""X""; } public static string Y() { return ""Y""; } }",
                "Api.A() + Api.X()");
            Assert.Equal("CY", UpdatedClientPrints(client, engine));
        }

        [Fact]
        public void RetargetsACallOfThreeArgumentsToItsFirst()
        {
            // The call's old receiver Api becomes Take's first argument, and the Item argument
            // becomes the receiver. Take returns a + b + (api != null), so "abTrue" shows that the
            // strings kept their order and the old receiver was passed along, not null.
            var (client, engine) = Provider(
                "public class Api { public string Put(Item item, string a, string b) { return \"old\"; } } public class Item { }",
                @"public class Api { [System.Obsolete(""(UnityUpgradable) -> retarget: [Engine] Item.Take(Api, [mscorlib] System.String, [mscorlib] System.String)"")] public string Put(Item item, string a, string b) { return ""old""; } }
                  public class Item { public string Take(Api api, string a, string b) { return a + b + (api != null); } }",
                "new Api().Put(new Item(), \"a\", \"b\")");
            Assert.Equal("abTrue", UpdatedClientPrints(client, engine));
        }
    }
}

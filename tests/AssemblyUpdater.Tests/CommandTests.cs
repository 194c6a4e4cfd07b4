/*
 * Runs the command-line program in-process through Support.Run and checks exit codes and printed
 * text for two commands. check-updater-config runs on the new engine assembly and on the game
 * executable, and the two must end with different codes. dependency-graph reads a graph file that
 * UnityEditor.exe, run under mono, writes for three freshly compiled assemblies. The checks cover
 * the order of its output, the filter option and the code for a missing input file.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace AssemblyUpdater.Tests
{
    public class CommandTests
    {
        [Fact]
        public void CheckUpdaterConfigTellsWhetherAnAssemblyPublishesRules()
        {
            var publisher = Support.Run("check-updater-config", "--assembly", Support.NewEngine);
            // The new engine is expected to end with 10 and say it publishes configurations, while
            // the game executable ends with 0.
            Assert.Equal(10, publisher.Code);
            Assert.Contains("publishes update configurations", publisher.Output);

            Assert.Equal(0, Support.Run("check-updater-config", "--assembly", Support.Game).Code);
        }

        [Fact]
        public void AnUnknownOptionIsACommandLineError()
        {
            // An otherwise valid call with one unrecognised option must end with 129, so extra
            // options are rejected, not ignored.
            Assert.Equal(129, Support.Run("check-updater-config", "--assembly", Support.Game, "--no-such-option").Code);
        }

        [Fact]
        public void DependencyGraphPrintsEachAssemblyAfterItsDependencies()
        {
            var folder = Support.TempFolder();
            // Rules is the only assembly carrying the (UnityUpgradable) marker and the only one
            // expected to show PublishesUpdaterConfigurations; User references Rules, and Both
            // references both.
            var rules = Support.Compile(Path.Combine(folder, "Rules.dll"), "[System.Obsolete(\"gone (UnityUpgradable) -> New\")] public class Old { }");
            var user = Support.Compile(Path.Combine(folder, "User.dll"), "public class User { public Old Field; }", rules);
            var both = Support.Compile(Path.Combine(folder, "Both.dll"), "public class Both { public Old A; public User B; }", rules, user);
            var graph = Path.Combine(folder, "assemblies.graph");
            // The graph path comes first, then the assemblies in reverse dependency order, so the
            // dependency-first order checked below must come from the command rather than from the
            // input.
            Support.Mono(Support.Built("UnityEditor", "UnityEditor.exe"), graph, both, user, rules);

            var shown = Support.Run("dependency-graph", "--input", graph);
            Assert.Equal(0, shown.Code);
            // Only header lines contain "(Status:", and dependencies follow on their own lines, so
            // this keeps one entry per assembly in printed order.
            var entries = shown.Output.Split('\n').Select(line => line.Trim()).Where(line => line.Contains("(Status:")).ToList();
            Assert.Equal(new[]
            {
                "Rules (Status: PublishesUpdaterConfigurations, NoCyclesDetected) (Dependencies: 0)",
                "User (Status: NoCyclesDetected) (Dependencies: 1)",
                "Both (Status: NoCyclesDetected) (Dependencies: 2)"
            }, entries);
            // Removing \r lets the check hold with either line ending; it shows a dependency
            // printed on a tab-indented line right after its assembly.
            Assert.Contains("User (Status: NoCyclesDetected) (Dependencies: 1)\n\tRules", shown.Output.Replace("\r", ""));

            // With this option only Rules, the publishing assembly, may keep its header line.
            var publishers = Support.Run("dependency-graph", "--input", graph, "--exclude-non-update-configs").Output;
            Assert.Contains("Rules (Status:", publishers);
            Assert.DoesNotContain("User (Status:", publishers);

            // A graph path that does not exist must end with 131.
            Assert.Equal(131, Support.Run("dependency-graph", "--input", Path.Combine(folder, "missing.graph")).Code);
        }
    }
}

/*
 * Command-line verbs read with the CommandLine library. "update" rewrites an assembly using the
 * configurations published by the listed provider assemblies. "check-updater-config" reports
 * whether one assembly publishes any. "dependency-graph" shows a graph file saved by the editor.
 */
using System.Collections.Generic;
using CommandLine;

namespace AssemblyUpdater.Application
{
    [Verb("update", HelpText = "Updates an assembly to the API of the given configuration providers.")]
    public class UpdateOptions
    {
        [Option("assembly", Required = true, HelpText = "Path of the assembly to update.")]
        public string Assembly { get; set; }

        [Option("output", Required = true, HelpText = "Path the updated assembly is written to.")]
        public string OutputPath { get; set; }

        [Option("api-version", Required = true, HelpText = "API version recorded in the updated assembly.")]
        public string APIVersion { get; set; }

        [Option("config-providers", HelpText = "Paths of the assemblies that publish update configurations.")]
        public IList<string> ConfigurationProviders { get; set; }

        /// <summary>
        /// Given as one string; the default "" means the property is empty rather than null when
        /// the option is left out.
        /// </summary>
        [Option("search-paths", Default = "", HelpText = "Folders to resolve assemblies from, separated by the path separator ('\\' escapes one, a leading '+' adds every subfolder holding dlls).")]
        public string AssemblySearchFolders { get; set; }

        [Option("disable-cache", HelpText = "Reads the update configurations without the cache.")]
        public bool DisableCache { get; set; }

        /// <summary>
        /// A long count of ticks; it stays 0 when the option is left out.
        /// </summary>
        [Option("timestamp", HelpText = "Start time of the caller, in ticks.")]
        public long TimeStamp { get; set; }
    }

    [Verb("check-updater-config", HelpText = "Tells whether an assembly publishes update configurations.")]
    public class CheckUpdaterConfigOptions
    {
        [Option("assembly", Required = true, HelpText = "Path of the assembly to check.")]
        public string Assembly { get; set; }

        [Option("timestamp", HelpText = "Start time of the caller, in ticks.")]
        public long TimeStamp { get; set; }
    }

    [Verb("dependency-graph", HelpText = "Shows a dependency graph saved by the editor.")]
    public class DependencyGraph
    {
        [Option("input", Required = true, HelpText = "Path of the dependency graph file.")]
        public string Input { get; set; }

        /// <summary>
        /// A plain switch: false unless the flag is given.
        /// </summary>
        [Option("exclude-non-update-configs", HelpText = "Shows only the assemblies that publish update configurations.")]
        public bool ExcludeNonUpdateConfigs { get; set; }
    }
}

/*
 * Builds the shared state for one assembly-update run: it loads the assembly with Mono.Cecil,
 * points a resolver at the directories where references may be found, and holds the flags that
 * steps set while they run. The path-based From reads the assembly into memory, adding the
 * assembly's own folder, the given search paths (expanding those that start with "+") and, for
 * .NETCore, .NETPortable or Windows Phone targets, a reference-assemblies folder. SearchPaths gets
 * its own expansion, which also unquotes entries. Setting Cancel clears RequiresAnotherPass, so a
 * pipeline that loops on that flag stops.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Core;
using APIUpdater.Framework.Log;
using APIUpdater.Framework.Util;
using Mono.Cecil;

namespace AssemblyUpdater.Core
{
    public class AssemblyUpdaterContext
    {
        /// <summary>
        /// A search path starting with this marker is searched recursively: its subdirectories
        /// holding DLLs are added as well.
        /// </summary>
        public const string RecursiveSearchMarker = "+";

        private bool cancel;

        /// <summary>
        /// Wraps an already-loaded assembly: the listener falls back to NullUpdaterListener, and
        /// SearchPaths stays null.
        /// </summary>
        public static AssemblyUpdaterContext From(AssemblyDefinition assembly, ConfigurationProvider configurationProvider = null)
        {
            return new AssemblyUpdaterContext(assembly, null)
            {
                AssemblyPath = "N/A",
                Configuration = configurationProvider
            };
        }

        public static AssemblyUpdaterContext From(string assemblyPath, string[] assemblySearchPaths, IAPIUpdaterListener listener = null)
        {
            return From(assemblyPath, null, assemblySearchPaths, listener);
        }

        public static AssemblyUpdaterContext From(string assemblyPath, ConfigurationProvider configuration, string[] assemblySearchPaths, IAPIUpdaterListener listener = null)
        {
            var finalListener = listener ?? new NullUpdaterListener();

            // Forces the provider to Runtime before any step can read it.
            if (configuration != null)
                configuration.Target = APIUpdaterType.Runtime;

            return new AssemblyUpdaterContext(ReadAssembly(assemblyPath, finalListener, FileAccess.ReadWrite, assemblySearchPaths), finalListener)
            {
                AssemblyPath = assemblyPath,
                Configuration = configuration,
                SearchPaths = ExpandSearchPaths(assemblySearchPaths).ToArray()
            };
        }

        public string[] SearchPaths { get; private set; }

        public string AssemblyPath { get; private set; }

        public IAPIUpdaterListener Listener { get; private set; }

        public AssemblyDefinition Assembly { get; private set; }

        /// <summary>
        /// Turning cancel on also clears RequiresAnotherPass, so the pipeline's do/while ends after
        /// the current round.
        /// </summary>
        public bool Cancel { get { return cancel; } set { cancel = value; if (cancel) RequiresAnotherPass = false; } }

        public bool RequiresAnotherPass { get; set; }

        public bool RequireUpdate { get; set; }

        public ConfigurationProvider Configuration { get; internal set; }

        private AssemblyUpdaterContext(AssemblyDefinition assembly, IAPIUpdaterListener listener)
        {
            Assembly = assembly;
            Listener = listener ?? new NullUpdaterListener();
        }

        private static AssemblyDefinition ReadAssembly(string assemblyPath, IAPIUpdaterListener listener, FileAccess mode, params string[] searchPaths)
        {
            using (var resolver = new AssemblyResolver(listener))
            {
                resolver.AddSearchDirectory(Path.GetDirectoryName(assemblyPath));

                foreach (var rawSearchPath in searchPaths)
                {
                    var actualSearchPath = rawSearchPath;
                    // Here the marker is stripped but the path is not unquoted, unlike
                    // ExpandSearchPaths.
                    if (actualSearchPath.StartsWith(RecursiveSearchMarker))
                    {
                        actualSearchPath = rawSearchPath.Substring(1);
                        AddSubdirectoriesContainingDlls(actualSearchPath, resolver);
                    }
                    else
                        resolver.AddSearchDirectory(actualSearchPath);
                }

                // ReadWrite maps to InMemory, so Cecil reads the whole file into memory rather
                // than reading from it lazily.
                var readParameters = new ReaderParameters
                {
                    AssemblyResolver = resolver,
                    InMemory = mode == FileAccess.ReadWrite,
                    SymbolReaderProvider = CecilExtensions.SymbolReaderProviderFor(assemblyPath)
                };
                var assemblyDefinition = AssemblyDefinition.ReadAssembly(assemblyPath, readParameters);

                // Runs after the read because the target framework comes from the assembly's own
                // attributes.
                AddFrameworkFolderToSearchPath(assemblyDefinition, resolver, listener);

                return assemblyDefinition;
            }
        }

        /// <summary>
        /// With AllDirectories, the root's DLLs are included too. A directory is skipped only when
        /// it matches the previous file's directory, so it is added once for each consecutive run
        /// of its files.
        /// </summary>
        private static void AddSubdirectoriesContainingDlls(string actualSearchPath, AssemblyResolver resolver)
        {
            var dlls = Directory.GetFiles(actualSearchPath, "*.dll", SearchOption.AllDirectories);

            string directoryName = null;

            foreach (var dll in dlls)
            {
                string currentDirectory = Path.GetDirectoryName(dll);
                
                if (currentDirectory == directoryName)
                    continue;

                directoryName = currentDirectory;
                resolver.AddSearchDirectory(currentDirectory);
            }
        }

        private static void AddFrameworkFolderToSearchPath(AssemblyDefinition assemblyDefinition, AssemblyResolver resolver, IAPIUpdaterListener listener)
        {
            // Matches any attribute type whose full name contains "TargetFramework";
            // SingleOrDefault throws if more than one attribute matches.
            var targetFrameworkAttr = assemblyDefinition.CustomAttributes.SingleOrDefault(ca => ca.AttributeType.FullName.Contains("TargetFramework"));
            if (targetFrameworkAttr == null)
                return;
            var frameworkFolderPath = AssemblyReferenceFolderFromTargetFrameworkAttribute(targetFrameworkAttr, listener);

            if (frameworkFolderPath == null)
                return;

            if (!Directory.Exists(frameworkFolderPath))
            {
                listener.Log(LogLevel.Warning, "Assembly reference folder does not exist: '{0}'", frameworkFolderPath);
                return;
            }

            listener.Log(LogLevel.Info, "Added '{0}' to assembly search path.", frameworkFolderPath);
            resolver.AddSearchDirectory(frameworkFolderPath);
        }

        /// <summary>
        /// Example: ".NETPortable,Version=v4.5,Profile=Profile78" becomes ".NETPortable\v4.5\" and
        /// is appended to "&lt;ProgramFiles(x86)&gt;\Reference Assemblies\Microsoft\Framework\".
        /// Names that are not platform names, such as ".NETFramework,...", return null.
        /// </summary>
        private static string AssemblyReferenceFolderFromTargetFrameworkAttribute(CustomAttribute targetFrameworkAttr, IAPIUpdaterListener listener)
        {
            var isPlatformRegex = new Regex("\\.NETCore|\\.NETPortable|WindowsPhoneApp|WindowsPhone");

            // When no string argument matches, SingleOrDefault yields a default argument whose
            // Value is null, so the cast gives null and the next check returns.
            var targetFramework = (string)targetFrameworkAttr.ConstructorArguments.SingleOrDefault(arg => arg.Type.FullName == typeof(string).FullName && isPlatformRegex.IsMatch((string)arg.Value)).Value;
            if (string.IsNullOrWhiteSpace(targetFramework))
                return null;

            // Prefers the 32-bit Program Files folder and falls back to ProgramFiles when it is
            // unset.
            var programFiles = Environment.GetEnvironmentVariable("ProgramFiles(x86)");
            if (string.IsNullOrWhiteSpace(programFiles))
                programFiles = Environment.GetEnvironmentVariable("ProgramFiles");

            if (string.IsNullOrWhiteSpace(programFiles))
            {
                listener.Log(LogLevel.Debug, "Could not resolve program files folder. No framework assembly reference path will be added to the search path.");
                return null;
            }

            var version = Regex.Replace(targetFramework, @",Version=|,Profile=Profile\d+", @"\");

            return Path.Combine(programFiles, @"Reference Assemblies\Microsoft\Framework\" + version);
        }

        /// <summary>
        /// Keeps the input order. A plain entry is only unquoted. A "+" entry adds its root even if
        /// it has no DLLs, then every descendant directory that directly holds a DLL, depth first.
        /// </summary>
        private static IEnumerable<string> ExpandSearchPaths(IEnumerable<string> searchPaths)
        {
            var result = new List<string>();
            foreach (var sp in searchPaths)
            {
                if (!sp.StartsWith(RecursiveSearchMarker))
                {
                    result.Add(sp.Unquote());
                    continue;
                }

                var actual = sp.Substring(1).Unquote();
                result.Add(actual);
                CollectDirectoriesRecursively(result, actual);
            }

            return result;
        }

        private static void CollectDirectoriesRecursively(List<string> result, string path)
        {
            // Descends into every subdirectory, including ones without DLLs, because deeper
            // folders may still hold some.
            var directories = Directory.GetDirectories(path);
            foreach (var d in directories)
            {
                if (Directory.GetFiles(d, "*.dll").Any())
                    result.Add(d);

                CollectDirectoriesRecursively(result, d);
            }
        }
    }
}

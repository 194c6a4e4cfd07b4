/*
 * Prints an assembly dependency graph file to the console. The static constructor runs before
 * Show. It compiles, in memory, a small assembly that only forwards AssemblyDependencyGraph to the
 * assembly that defines it here. It then answers every failed assembly load whose name contains
 * "UnityEditor" with that assembly, so a graph that names its types through a UnityEditor assembly
 * can still be loaded. Show then lists each assembly in SortedDependents order with its status and
 * dependencies.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Linq;
using System.Reflection;
using AssemblyUpdater.Extensions;
using UnityEditor.Scripting.APIUpdater;

namespace AssemblyUpdater.Core
{
    internal class DependencyGraphHandler
    {
        static DependencyGraphHandler()
        {
            var forwardingAssembly = EmitForwardingAssembly(typeof(AssemblyDependencyGraph));

            // Returning null lets other handlers or the default failure handle names that don't
            // match.
            AppDomain.CurrentDomain.AssemblyResolve += (sender, p) =>
            {
                if (p.Name.Contains("UnityEditor"))
                    return forwardingAssembly;
                return null;
            };
        }

        private static Assembly EmitForwardingAssembly(Type typeToBeForwarded)
        {
            var provider = CodeDomProvider.CreateProvider("CSharp");

            // The whole source is one assembly-level attribute, for example
            // [assembly:...TypeForwardedTo(typeof(UnityEditor.Scripting.APIUpdater.AssemblyDependencyGraph))].
            var forward = $"[assembly:System.Runtime.CompilerServices.TypeForwardedTo(typeof({typeToBeForwarded.Namespace}.{typeToBeForwarded.Name}))]";

            var parameters = new CompilerParameters
            {
                OutputAssembly = Path.Combine(Path.GetTempPath(), typeToBeForwarded.Name + "Forwarder.dll"),
                GenerateInMemory = true,
                GenerateExecutable = false,
            };

            // The compiler needs the defining assembly so that typeof in the attribute resolves.
            parameters.ReferencedAssemblies.Add(typeToBeForwarded.Assembly.Location);
            parameters.IncludeDebugInformation = false;
            Console.WriteLine(parameters.GenerateInMemory);
            CompilerResults results = provider.CompileAssemblyFromSource(parameters, forward);

            if (results.Errors.HasErrors)
            {
                // Compiler errors are joined into the exception message, one per line.
                throw new InvalidOperationException("Unable to emit forwarding assembly. " + string.Join("\r\n\t", results.Errors.OfType<CompilerError>()));
            }

            return results.CompiledAssembly;
        }


        /// <summary>
        /// When excludeNonUpdateConfigs is true, only assemblies that publish updater
        /// configurations are printed.
        /// </summary>
        public static void Show(string dependencyGraphFilePath, bool excludeNonUpdateConfigs)
        {
            using (var s = File.OpenRead(dependencyGraphFilePath))
            {
                var graph = AssemblyDependencyGraph.LoadFrom(s);
                foreach (var assembly in graph.SortedDependents())
                {
                    var dependencyEntry = graph.FindAssembly(assembly);
                    // The color is set before the check below. Whenever it is set, that entry is
                    // printed, and ResetColor then runs.
                    if (dependencyEntry.Status.HasFlag(AssemblyStatus.PublishesUpdaterConfigurations))
                        Console.ForegroundColor = ConsoleColor.Yellow;

                    if (!excludeNonUpdateConfigs || dependencyEntry.Status.HasFlag(AssemblyStatus.PublishesUpdaterConfigurations))
                    {
                        Console.WriteLine($"\r\n{dependencyEntry.Name} (Status: {dependencyEntry.Status}) (Dependencies: {dependencyEntry.Dependencies.Count})");
                        Console.ResetColor();
                        foreach (var dependency in dependencyEntry.Dependencies)
                        {
                            Console.WriteLine("\t" + dependency.Name);
                        }
                    }
                }
            }
        }
    }
}

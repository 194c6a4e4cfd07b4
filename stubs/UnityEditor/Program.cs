// Stand-in for the Unity editor's part that saves the dependency graph: the editor (a host
// program, not rebuilt) writes an AssemblyDependencyGraph with BinaryFormatter from an
// assembly named UnityEditor. Usage: mono UnityEditor.exe OUTPUT.graph A.dll B.dll ...
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using AssemblyUpdater.Extensions;
using UnityEditor.Scripting.APIUpdater;

namespace UnityEditor
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: UnityEditor.exe OUTPUT.graph ASSEMBLY.dll...");
                return 1;
            }

            var references = new Dictionary<string, string[]>();
            var publishers = new HashSet<string>();
            foreach (var path in args.Skip(1))
            {
                using (var pe = new PEReader(File.OpenRead(path)))
                {
                    var reader = pe.GetMetadataReader();
                    var name = reader.GetString(reader.GetAssemblyDefinition().Name);
                    references[name] = reader.AssemblyReferences.Select(r => reader.GetString(reader.GetAssemblyReference(r).Name)).ToArray();
                    if (reader.CustomAttributes.Any(a => IsUpgradable(reader, reader.GetCustomAttribute(a))))
                        publishers.Add(name);
                }
            }

            var graph = new AssemblyDependencyGraph();
            foreach (var name in references.Keys)
            {
                var status = publishers.Contains(name) ? AssemblyStatus.PublishesUpdaterConfigurations : AssemblyStatus.None;
                if (!Reaches(name, name, references, new HashSet<string>()))
                    status |= AssemblyStatus.NoCyclesDetected;
                graph.AddAssembly(name, status, references[name].Where(references.ContainsKey));
            }

            using (var output = File.Create(args[0]))
                graph.SaveTo(output);
            return 0;
        }

        // Whether 'target' is reached from 'from' through references among the given assemblies.
        private static bool Reaches(string from, string target, Dictionary<string, string[]> references, HashSet<string> seen)
        {
            foreach (var next in references[from].Where(references.ContainsKey))
            {
                if (next == target || (seen.Add(next) && Reaches(next, target, references, seen)))
                    return true;
            }
            return false;
        }

        // As Program.IsUpgradable: a ...MovedFromAttribute, or an ObsoleteAttribute whose message has "(UnityUpgradable)".
        private static bool IsUpgradable(MetadataReader reader, CustomAttribute attribute)
        {
            var typeName = attribute.FullTypeName(reader);
            if (typeName.Contains("MovedFromAttribute"))
                return true;
            if (typeName != "System.ObsoleteAttribute")
                return false;

            var blob = reader.GetBlobReader(attribute.Value);
            blob.ReadInt16();
            var message = blob.RemainingBytes > 2 ? blob.ReadSerializedString() : null;
            return message != null && message.IndexOf("(UnityUpgradable)", StringComparison.InvariantCultureIgnoreCase) >= 0;
        }
    }
}

/*
 * Records assemblies by name, each with a status number and links to the entries it depends on,
 * and saves or loads the whole graph with BinaryFormatter. AddAssembly creates entries on demand
 * through GetOrAdd, so each name has one entry and every link to it points to that same object.
 * SortedDependents walks the links depth first to put dependencies before the assemblies using
 * them. LoadFrom binds only the graph's own types while reading.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace UnityEditor.Scripting.APIUpdater
{
    // Saved by the editor (assembly UnityEditor) and read here through a forwarding assembly:
    // fields hold only nested and framework types (a status is kept as its number).
    [Serializable]
    public class AssemblyDependencyGraph
    {
        /// <summary>
        /// One entry per name, kept so by GetOrAdd.
        /// </summary>
        private List<DependencyEntry> assemblies = new List<DependencyEntry>();

        public static AssemblyDependencyGraph LoadFrom(Stream stream)
        {
            // The binder is used only when loading; SaveTo writes with a default formatter.
            return (AssemblyDependencyGraph)new BinaryFormatter { Binder = new GraphTypesOnly() }.Deserialize(stream);
        }

        // Binds only the graph's own types, so that a file from elsewhere can make no other object.
        class GraphTypesOnly : SerializationBinder
        {
            /// <summary>
            /// The list type is needed as well, since the graph and each entry hold lists of
            /// entries.
            /// </summary>
            static readonly Type[] Allowed = { typeof(AssemblyDependencyGraph), typeof(DependencyEntry), typeof(List<DependencyEntry>) };

            public override Type BindToType(string assemblyName, string typeName)
            {
                // Type.GetType answers null for a name it cannot find, and null is not in Allowed,
                // so such a name throws too.
                var type = Type.GetType($"{typeName}, {assemblyName}");
                if (!Allowed.Contains(type))
                    throw new SerializationException($"'{typeName}' is not a type of the dependency graph.");
                return type;
            }
        }

        public void SaveTo(Stream stream)
        {
            new BinaryFormatter().Serialize(stream, this);
        }

        internal void AddAssembly(string name, AssemblyStatus status, IEnumerable<string> dependencies)
        {
            // Adding a name again overwrites its status and dependencies but keeps the entry
            // object, so links from other entries stay valid.
            var entry = GetOrAdd(name);
            entry.status = (int)status;
            // A dependency not yet added gets an entry with status 0.
            entry.dependencies = dependencies.Select(GetOrAdd).ToList();
        }

        public DependencyEntry FindAssembly(string name)
        {
            // A linear, case-sensitive search by exact name; null when the name is absent.
            return assemblies.FirstOrDefault(a => a.Name == name);
        }

        // Every assembly name, each after the assemblies it depends on (a cycle is cut where it closes).
        public IEnumerable<string> SortedDependents()
        {
            var sorted = new List<string>();
            var visited = new HashSet<DependencyEntry>();
            foreach (var entry in assemblies)
                Visit(entry, visited, sorted);
            return sorted;
        }

        private static void Visit(DependencyEntry entry, HashSet<DependencyEntry> visited, List<string> sorted)
        {
            // An entry is marked before its dependencies are visited. For a cycle A→B→A, visiting
            // A reaches B, B finds A already marked and is added, and the order is B, A.
            if (!visited.Add(entry))
                return;
            foreach (var dependency in entry.dependencies)
                Visit(dependency, visited, sorted);
            sorted.Add(entry.Name);
        }

        private DependencyEntry GetOrAdd(string name)
        {
            var entry = FindAssembly(name);
            if (entry == null)
            {
                entry = new DependencyEntry { name = name };
                assemblies.Add(entry);
            }
            return entry;
        }

        [Serializable]
        public class DependencyEntry
        {
            /// <summary>
            /// BinaryFormatter stores fields by name, so renaming these changes the saved format.
            /// </summary>
            internal string name;
            internal int status;
            internal List<DependencyEntry> dependencies = new List<DependencyEntry>();

            public string Name => name;
            /// <summary>
            /// The status is stored as its number and cast back when read.
            /// </summary>
            internal AssemblyStatus Status => (AssemblyStatus)status;
            public IReadOnlyList<DependencyEntry> Dependencies => dependencies;
        }
    }
}

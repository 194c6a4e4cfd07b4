using APIUpdater.Framework;
using Mono.Cecil;
using Mono.Cecil.Cil;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace AssemblyUpdater.Extensions
{
    public static class StringExtensions
    {
        /// <summary>
        /// Given a file path to an Assembly and a target Unity version, return whether the assembly has any references 
        /// to Assemblies which have updated APIs and in the case of running the Updater is not already up to date in updating
        /// as part of that run.
        /// 
        /// This is determined by whether the assembly has the well known APIUpdater.ApplyingAttribute set, and the version set as 
        /// the unity version
        /// </summary>
        public static AssemblyObsoleteAPIUsageState IsPotentialCandidateForUpdating(this AssemblyDefinition assembly, string version, IEnumerable<string> extraAssemblyConfigurationPaths)
        {
            // Assemblies who don't have any references to assemblies with updated APIs are not considered candidates and don't need the attribute
            var referencedConfigurationPaths = assembly.ReferencedAssembliesWithUpdatedAPIs(extraAssemblyConfigurationPaths);
            // None of the referenced assemblies has a configuration file named after it, so there
            // is nothing to update and no attribute is needed.
            if (referencedConfigurationPaths.Count == 0)
            {
                return AssemblyObsoleteAPIUsageState.NoReferencesToAssembliesWithUpdaterConfig;
            }

            // The assembly is considered up to date if it has an enabled attribute with the Current Unity version and Config Hash
            var hashes = HashesFor(referencedConfigurationPaths);
            if (assembly.GetCompatibilityVersionFrom(version, hashes) != null)
            {
                return AssemblyObsoleteAPIUsageState.MarkedAsUptoDate;
            }
            return AssemblyObsoleteAPIUsageState.PotentialCandidateForUpdating;
        }

        public static AssemblyObsoleteAPIUsageState IsPotentialCandidateForUpdating(this string assemblyPath, string version, IEnumerable<string> extraAssemblyConfigurationPaths)
        {
            // Opened read-only just for the check and disposed afterwards.
            using (var assembly = AssemblyDefinition.ReadAssembly(assemblyPath))
            {
                return assembly.IsPotentialCandidateForUpdating(version, extraAssemblyConfigurationPaths);
            }
        }

        /// <summary>
        /// Returns an attribute if the assembly has the attribute, is enabled, matches the API version number and has a list of hashes 
        /// that match the update configurations. This allows for the combination of up-to-date assembly references and a references assembly to be updated. 
        /// </summary>
        static CustomAttribute GetCompatibilityVersionFrom(this AssemblyDefinition assembly, string apiVersion, IEnumerable<string> configHashes)
        {
            if (!assembly.HasCustomAttributes)
            {
                return null;
            }

            var apiReportingAttributes =
                from ca in assembly.CustomAttributes
                where ca.AttributeType.FullName == "UnityEngine.UnityAPICompatibilityVersionAttribute"
                      && ca.HasConstructorArguments && ca.ConstructorArguments[0].Type == assembly.MainModule.TypeSystem.String
                      && (string)ca.ConstructorArguments[0].Value == apiVersion
                select ca;

            if (!apiReportingAttributes.Any())
            {
                return null;
            }

            foreach (var attr in apiReportingAttributes)
            {
                // Only the two-argument forms are considered. A one-argument attribute never
                // counts, even when its version matches.
                if (attr.ConstructorArguments.Count == 2)
                {
                    //check for old attribute
                    if (attr.ConstructorArguments[1].Type == assembly.MainModule.TypeSystem.Boolean)
                    {
                        return attr;
                    }

                    // check hashes
                    if (attr.ConstructorArguments[1].Type.IsArray)
                    {
                        if (attr.ConstructorArguments[1].Type.GetElementType() == assembly.MainModule.TypeSystem.String)
                        {
                            var attrHashes = 
                                ((CustomAttributeArgument[])attr.ConstructorArguments[1].Value)
                                .Select(a => (string) a.Value);
                            // Set equality: order is ignored, so {"A:1","B:2"} matches
                            // {"B:2","A:1"}. Duplicates on either side do not matter.
                            if (!attrHashes.Except(configHashes).Any() && !configHashes.Except(attrHashes).Any())
                            {
                                return attr;
                            }
                        }
                    }
                }
            }

            return null;
        }

        public static IList<string> ReferencedAssembliesWithUpdatedAPIs(this AssemblyDefinition assembly, IEnumerable<string> configurationProviders)
        {
            var references = from m in assembly.Modules
                from assemblyRef in m.AssemblyReferences
                select assemblyRef.Name;

            // A configuration path matches a reference by file name without extension,
            // case-sensitively. For example, "cfg/Foo.Bar.xml" matches a reference named
            // "Foo.Bar".
            return (from candidate in configurationProviders
                where references.Contains(Path.GetFileNameWithoutExtension(candidate))
                select candidate).ToList();
        }

        public static IEnumerable<string> HashesFor(this IEnumerable<string> extraAssemblyConfigurationPaths)
        {
            var fileHashes = new List<string>();
            // One SHA1 instance is reused for all files. ComputeHash starts afresh on each call.
            using (SHA1 sha1 = SHA1.Create())
            {
                var sb = new StringBuilder();
                foreach (string filePath in extraAssemblyConfigurationPaths)
                {
                    using (var fs = File.OpenRead(filePath))
                    {
                        byte[] hash = sha1.ComputeHash(fs);
                        // Each entry has the form "<name>:<40 upper-case hex digits>", the same
                        // format the attribute's hash list is compared against.
                        sb.AppendFormat("{0}:{1}", Path.GetFileNameWithoutExtension(filePath), System.BitConverter.ToString(hash).Replace("-", ""));
                    }
                    fileHashes.Add(sb.ToString());
                    sb.Clear();
                } 
                return fileHashes;
            }
        }

        public static string UnEscape(this string str, char value)
        {
            // Example: UnEscape("a\\,b", ',') gives "a,b". Only a backslash directly before value
            // is removed.
            return str.Replace(string.Format("\\{0}", value), string.Format("{0}", value));
        }
    }
}

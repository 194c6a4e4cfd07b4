/*
 * Decides whether an assembly's target framework can be handled on the running OS. Windows accepts
 * everything. Elsewhere, an assembly is rejected if its TargetFrameworkAttribute names .NETCore or
 * .NETPortable, read straight from metadata.
 */
using System;
using System.Linq;
using System.Reflection.Metadata;
using System.Text.RegularExpressions;
using AssemblyUpdater.Extensions;

namespace AssemblyUpdater.Core
{
    class AssemblyUpdaterUtils
    {
        internal static bool IsTargetFrameworkValidOnCurrentOS(MetadataReader assembly)
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                return true;

            if (assembly.CustomAttributes.Count == 0)
                return true;

            return !assembly.CustomAttributes.Any(attr => TargetsWindowsSpecificFramework(assembly, attr));
        }

        private static bool TargetsWindowsSpecificFramework(MetadataReader reader, CustomAttributeHandle attrHandle)
        {
            var attr = reader.GetCustomAttribute(attrHandle);

            if (attr.FullTypeName(reader) != "System.Runtime.Versioning.TargetFrameworkAttribute")
                return false;

            var blob = reader.GetBlobReader(attr.Value);
            // Skips the two-byte custom-attribute prolog that ECMA-335 places before the fixed
            // arguments, so the next read is the framework name string.
            blob.ReadInt16();

            return TargetsNetCoreOrPcl(blob.ReadSerializedString());
        }

        private static bool TargetsNetCoreOrPcl(string targetFrameworkString)
        {
            return new Regex("\\.NETCore|\\.NETPortable").IsMatch(targetFrameworkString);
        }
    }
}

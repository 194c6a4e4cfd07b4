/*
 * Reads names out of System.Reflection.Metadata handles: a member's simple name, or the
 * namespace-qualified name of the type that declares a custom attribute's constructor. Both public
 * methods branch on whether the handle is a member reference or a method definition, then resolve
 * the strings through the MetadataReader passed in, which must be the one the handle came from.
 */
using System.Reflection.Metadata;

namespace AssemblyUpdater.Extensions
{
    public static class SystemReflectionMetadataExtensions
    {
        public static string Name(this EntityHandle self, MetadataReader reader)
        {
            if (self.Kind == HandleKind.MemberReference)
            {
                var memberRef = reader.GetMemberReference((MemberReferenceHandle)self);
                return reader.GetString(memberRef.Name);
            }
            else
            {
                var memberDef = reader.GetMethodDefinition((MethodDefinitionHandle) self);
                return reader.GetString(memberDef.Name);
            }
        }

        /// <summary>
        /// A custom attribute row stores only its constructor handle, so the attribute's type name
        /// is found through the type that owns that constructor.
        /// </summary>
        public static string FullTypeName(this CustomAttribute self, MetadataReader reader)
        {
            if (self.Constructor.Kind == HandleKind.MemberReference)
            {
                var memberRef = reader.GetMemberReference((MemberReferenceHandle)self.Constructor);
                var typeRef = reader.GetTypeReference((TypeReferenceHandle) memberRef.Parent);
                return MakeTypeName(reader, typeRef.Namespace, typeRef.Name);
            }
            else
            {
                var memberDef = reader.GetMethodDefinition((MethodDefinitionHandle) self.Constructor);
                var declaringType = reader.GetTypeDefinition(memberDef.GetDeclaringType());
                return MakeTypeName(reader, declaringType.Namespace, declaringType.Name);
            }
        }

        /// <summary>
        /// Joins namespace and type name with a single dot, e.g. "UnityEngine" and "Object" give
        /// "UnityEngine.Object".
        /// </summary>
        static string MakeTypeName(MetadataReader reader, StringHandle namespaceHandle, StringHandle typeNameHandle)
        {
            var ns = reader.GetString(namespaceHandle);
            var ty = reader.GetString(typeNameHandle);
            return ns + "." + ty;
        }
    }
}

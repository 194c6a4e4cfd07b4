/*
 * Turns Cecil type and member references into TypeReferenceSpec and MemberReferenceSpec values,
 * the form in which rule sources are written. It also helps rebuild references once a rule
 * applies: re-wrapping a replacement type in the original's modifiers, cloning method references
 * with a new name or return type, keeping accessor prefixes, and describing where a reference
 * sits. Specs drop wrappers and generic arguments, and member specs clear the assembly of their
 * parameter and element types through AsMemberTypeSpec.
 */
using System;
using System.IO;
using System.Linq;
using APIUpdater.Framework.Configuration;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Unity.Cecil.Visitor;

namespace APIUpdater.Framework.Util
{
    public static partial class CecilExtensions
    {
        static readonly string[] AccessorPrefixes = { "get_", "set_", "add_", "remove_" };

        /// <summary>
        /// The spec of a type, without its array/by-ref/pointer/modifier wrappers or generic arguments. A generic
        /// parameter is `!n` (of a type, which is its DeclaringType, as in Cecil) or `!!n` (of a method).
        /// </summary>
        public static TypeReferenceSpec AsReferenceSpec(this TypeReference type)
        {
            // Strips every wrapper and the generic instantiation, so List<int>[] and List<string>
            // both become the List`1 spec.
            type = type.GetElementType();
            // Example: the second type parameter of a class gives '!1', and the first type
            // parameter of a method gives '!!0'.
            var name = type is GenericParameter parameter ? (parameter.Type == GenericParameterType.Method ? "!!" : "!") + parameter.Position : type.Name;
            // Generic parameters carry no assembly; other types take the simple name of their
            // scope.
            var assembly = type is GenericParameter ? null : type.Scope.SimpleAssemblyName();
            // A nested type keeps its outer type as a spec, built by this same method.
            return new TypeReferenceSpec(assembly, type.Namespace, name) { DeclaringType = type.DeclaringType?.AsReferenceSpec() };
        }

        // The parameter and element types of member specs name no assembly, so that a framework type matches whichever assembly forwards it.
        public static MemberReferenceSpec AsReferenceSpec(this MethodReference method, ReferenceParserOptions options = ReferenceParserOptions.None)
        {
            var element = method.GetElementMethod();
            var returnType = options == ReferenceParserOptions.IncludeReturnType ? element.ReturnType.AsMemberTypeSpec() : TypeReferenceSpec.Wildcard;
            // Parameters come from the element method, so a generic instance method yields its
            // definition's '!!0' rather than the argument type. The name and declaring type come
            // from the reference itself.
            return new MemberReferenceSpec(method.DeclaringType.AsReferenceSpec(), method.Name, returnType, true, element.Parameters.Select(p => p.ParameterType.AsMemberTypeSpec()))
            {
                // Holds the definition's generic parameter names, not the instance's arguments.
                GenericArguments = element.GenericParameters.Select(p => p.Name).ToList()
            };
        }

        public static MemberReferenceSpec AsReferenceSpec(this FieldReference field)
        {
            return new MemberReferenceSpec(field.DeclaringType.AsReferenceSpec(), field.Name, field.FieldType.AsMemberTypeSpec(), false);
        }

        public static MemberReferenceSpec AsReferenceSpec(this PropertyReference property)
        {
            return new MemberReferenceSpec(property.DeclaringType.AsReferenceSpec(), property.Name, property.PropertyType.AsMemberTypeSpec(), false);
        }

        public static MemberReferenceSpec AsReferenceSpec(this EventReference @event)
        {
            return new MemberReferenceSpec(@event.DeclaringType.AsReferenceSpec(), @event.Name, @event.EventType.AsMemberTypeSpec(), false);
        }

        /// <summary>Puts the array/by-ref/pointer/modifier wrappers and generic arguments of original back around type.</summary>
        public static TypeReference WithSameTypeModifiersAs(this TypeReference type, TypeReference original)
        {
            // Rebuilds from the outside in by recursing into each wrapper's element type: with
            // original Old[]& and type New, the result is New[]&.
            switch (original)
            {
                case ArrayType array:
                    return new ArrayType(type.WithSameTypeModifiersAs(array.ElementType), array.Rank);
                case ByReferenceType byReference:
                    return new ByReferenceType(type.WithSameTypeModifiersAs(byReference.ElementType));
                case PointerType pointer:
                    return new PointerType(type.WithSameTypeModifiersAs(pointer.ElementType));
                case PinnedType pinned:
                    return new PinnedType(type.WithSameTypeModifiersAs(pinned.ElementType));
                case RequiredModifierType required:
                    return new RequiredModifierType(required.ModifierType, type.WithSameTypeModifiersAs(required.ElementType));
                case OptionalModifierType optional:
                    return new OptionalModifierType(optional.ModifierType, type.WithSameTypeModifiersAs(optional.ElementType));
                // Arguments are copied only onto a non-instance type with the same number of
                // generic parameters; otherwise the type comes back without them. Example:
                // original List<int> and a one-parameter replacement R give R<int>.
                case GenericInstanceType generic when !type.IsGenericInstance && type.GenericParameters.Count == generic.GenericArguments.Count:
                    var instance = new GenericInstanceType(type);
                    foreach (var argument in generic.GenericArguments)
                        instance.GenericArguments.Add(argument);
                    return instance;
                default:
                    return type;
            }
        }

        public static string SimpleAssemblyName(this IMetadataScope scope)
        {
            // null gives null. A module without an assembly, like any other scope, falls back to
            // its file name without extension, so 'Foo.dll' gives 'Foo'.
            switch (scope)
            {
                case null:
                    return null;
                case AssemblyNameReference assemblyName:
                    return assemblyName.Name;
                case ModuleDefinition module when module.Assembly != null:
                    return module.Assembly.Name.Name;
                default:
                    return Path.GetFileNameWithoutExtension(scope.Name);
            }
        }

        public static MethodReference Clone(this MethodReference method)
        {
            return method.CloneWith(method.Name, method.ReturnType);
        }

        public static MethodReference CloneWithName(this MethodReference method, string name)
        {
            return method.CloneWith(name, method.ReturnType);
        }

        public static MethodReference CloneWithReturnType(this MethodReference method, TypeReference returnType)
        {
            return method.CloneWith(method.Name, returnType);
        }

        /// <summary>The name to give a replacement of method: an accessor (get_, set_, add_, remove_) keeps its prefix.</summary>
        public static string FixMethodName(this MethodReference method, string newName)
        {
            // Uses the first prefix that the old name starts with: 'get_Foo' renamed to 'Bar'
            // gives 'get_Bar', while 'get_Bar' and names for non-accessors pass through. Any name
            // starting with a prefix counts, whether it is an accessor or not.
            var prefix = AccessorPrefixes.FirstOrDefault(p => method.Name.StartsWith(p, StringComparison.Ordinal));
            return prefix == null || newName.StartsWith(prefix, StringComparison.Ordinal) ? newName : prefix + newName;
        }

        public static bool IsExtensionMethod(this MethodDefinition method)
        {
            // A static method marked with ExtensionAttribute, found by the attribute's full name.
            return method.IsStatic && method.CustomAttributes.Any(a => a.AttributeType.FullName == "System.Runtime.CompilerServices.ExtensionAttribute");
        }

        public static bool IsEventAddMethod(this MethodReference method)
        {
            return method.Name.StartsWith("add_", StringComparison.Ordinal);
        }

        public static string HumanReadableName(this IGenericParameterProvider provider)
        {
            // Members print their full name and other providers their ToString; null stays null.
            return provider is MemberReference member ? member.FullName : provider?.ToString();
        }

        /// <summary>Where a visited reference is: the member that holds it, and the instruction if it is an operand.</summary>
        public static string ReferenceSiteDetails(this Context context)
        {
            // Climbs to the nearest enclosing member definition. The instruction is added only
            // when the starting context's data is itself an instruction; without any member, the
            // context's own data is printed, or null.
            for (var holder = context; holder != null; holder = holder.Parent)
            {
                if (holder.Data is IMemberDefinition member)
                    return context.Data is Instruction instruction ? $"{member.FullName} ({instruction})" : member.FullName;
            }

            return context.Data?.ToString();
        }

        static TypeReferenceSpec AsMemberTypeSpec(this TypeReference type)
        {
            var spec = type.AsReferenceSpec();
            // Only the top spec loses its assembly; a nested type's DeclaringType spec keeps it.
            spec.DefiningAssembly = null;
            return spec;
        }

        static MethodReference CloneWith(this MethodReference method, string name, TypeReference returnType)
        {
            // A generic instance is rebuilt around a clone of its element method, with the same
            // arguments.
            if (method is GenericInstanceMethod generic)
            {
                var instance = new GenericInstanceMethod(generic.ElementMethod.CloneWith(name, returnType));
                foreach (var argument in generic.GenericArguments)
                    instance.GenericArguments.Add(argument);
                return instance;
            }

            var clone = new MethodReference(name, returnType, method.DeclaringType)
            {
                HasThis = method.HasThis,
                ExplicitThis = method.ExplicitThis,
                CallingConvention = method.CallingConvention
            };
            // Generic parameters are recreated by name and owned by the clone.
            foreach (var parameter in method.GenericParameters)
                clone.GenericParameters.Add(new GenericParameter(parameter.Name, clone));
            foreach (var parameter in method.Parameters)
                clone.Parameters.Add(new ParameterDefinition(parameter.Name, parameter.Attributes, parameter.ParameterType));
            return clone;
        }
    }
}

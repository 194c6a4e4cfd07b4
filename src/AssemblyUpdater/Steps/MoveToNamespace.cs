/*
 * Rewrites type references matched by the MoveToNamespace configuration so they point at a new
 * namespace and, when configured, a new assembly. A reference that stays in its assembly is
 * renamed in place during the visit. A move into another assembly is queued in PostProcessors as a
 * closure. The closure builds the replacement reference and passes it to a chain of handlers. Each
 * handler recognizes one kind of referencing site through context.Data and swaps in the new
 * reference where metadata tokens match. Type-valued custom attribute arguments are handled by
 * rebuilding the attribute, and generic parameters are guarded against re-entrant visits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using APIUpdater.Framework;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Log;
using APIUpdater.Framework.Util;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Unity.Cecil.Visitor;

namespace AssemblyUpdater.Steps
{
    public class MoveToNamespace : PostProcessAssemblyUpdaterStepBase
    {
        protected override void Visit(TypeReference typeReference, Context context)
        {
            base.Visit(typeReference, context);

            // Definitions are never moved; only references are.
            if (typeReference.IsDefinition)
                return;

            var typeReferenceSpec = typeReference.AsReferenceSpec();
            // The first matching configuration entry wins; later entries that also match are
            // ignored.
            var config = updateContext.Configuration.MoveToNamespace.FirstOrDefault(cfg => cfg.Source.Matches(typeReferenceSpec));

            if (config == null)
                return;

            if (config.IsInDifferentAssembly)
            {
                // The change is queued rather than made now, and the closure captures
                // typeReference and context, so both are read when the post-processor runs.
                PostProcessors.Add(() =>
                {
                    var updatedTypeReference = UpdatedTypeReferenceFor(typeReference, config);
                    AssemblyNameReference newAssemblyNameReference;
                    // The updated scope must be an assembly name or a module; any other scope type
                    // throws NotSupportedException from inside the queued closure.
                    switch (updatedTypeReference.Scope.MetadataScopeType)
                    {
                        case MetadataScopeType.AssemblyNameReference:
                            newAssemblyNameReference = (AssemblyNameReference)updatedTypeReference.Scope;
                            break;
                        case MetadataScopeType.ModuleDefinition:
                            newAssemblyNameReference = ((ModuleDefinition)updatedTypeReference.Scope).Assembly.Name;
                            break;
                        default:
                            throw new NotSupportedException($"Unsupported scope type `{updatedTypeReference.Scope.MetadataScopeType}` when moving type `{typeReference.FullName}` to `{updatedTypeReference.FullName}`. Update skipped.");
                    }

                    HandleUpdateThatRequiresTypeReferenceFromDifferentAssembly(typeReference, context, updatedTypeReference);
                });
            }
            else
            {
                // A same-assembly move only changes Namespace on the existing reference object, so
                // every site sharing that object sees the new name; a reference A.B.T with target
                // C becomes C.T.
                var oldName = typeReference.FullName;
                typeReference.Namespace = config.Target;
                updateContext.Listener.Log(LogLevel.Info, "Type reference '{0}' replaced with '{1}' in '{2}'", oldName, typeReference.FullName, context.ReferenceSiteDetails());

                ReportUpdateApplied();
            }
        }

        private void HandleUpdateThatRequiresTypeReferenceFromDifferentAssembly(TypeReference typeReference, Context context, TypeReference updatedTypeReference)
        {
            // Counted once per queued move, before any handler has checked the site.
            ReportUpdateApplied();

            // Handlers are tried in this order and the first one returning true ends the chain, so
            // a handler that claims every context of its kind keeps later handlers from that kind;
            // a MethodReference context never reaches the generic-instance handler, since the
            // method-reference handler checks generic arguments itself.
            if (HandleReferenceInInstruction(typeReference, updatedTypeReference, context))
                return;

            if (HandleReferenceInGenericParameterConstraint(typeReference, updatedTypeReference, context))
                return;

            if (HandleReferenceInTypeDefinition(updatedTypeReference, context))
                return;

            if (HandleReferenceInMethodReturnType(typeReference, updatedTypeReference, context))
                return;

            if (HandleReferenceInMethodReference(typeReference, updatedTypeReference, context))
                return;

            if (HandleReferenceInParameter(typeReference, updatedTypeReference, context))
                return;

            if (HandleReferenceInFieldReference(typeReference, updatedTypeReference, context))
                return;

            if (HandleReferenceInLocalVariableDeclaration(typeReference, updatedTypeReference, context))
                return;

            if (HandleReferenceInGenericInstance(typeReference, updatedTypeReference, context.Data))
                return;
            
            HandleReferenceInPropertyReference(typeReference, updatedTypeReference, context);
        }

        bool HandleReferenceInInstruction(TypeReference originalTypeReference, TypeReference updatedTypeReference, Context context)
        {
            // Only instructions whose operand is a TypeReference carrying the original's metadata
            // token are rewritten; any other instruction falls through to the next handler.
            if (context.Data is not Instruction instruction || instruction.Operand is not TypeReference instructionTypeReference || instructionTypeReference.MetadataToken != originalTypeReference.MetadataToken)
                return false;

            updateContext.Listener.Log(LogLevel.Info, "Type reference '{0}' replaced with '{1}' in '{2}'.",
                originalTypeReference.FullName, updatedTypeReference.FullName, context.ReferenceSiteDetails());
            instruction.Operand = updatedTypeReference;
            return true;
        }

        TypeReference UpdatedTypeReferenceFor(TypeReference typeReference, MoveToNamespaceConfig config)
        {
            // A different-assembly target takes its scope from AddReferenceIfRequired, so the new
            // assembly is added to the module's references at most once; otherwise the original
            // scope is kept.
            var scope = config.IsInDifferentAssembly ? AddReferenceIfRequired(AssemblyNameReference.Parse(config.NewAssemblyName)) : typeReference.Scope;
            var tr = new TypeReference(config.Target, typeReference.Name, typeReference.Module, scope);
            // For a generic instance, one generic parameter is added per parameter of the element
            // type, so the new reference has the same arity.
            if (typeReference.IsGenericInstance)
            {
                foreach (var gp in typeReference.GetElementType().GenericParameters)
                    tr.GenericParameters.Add(new GenericParameter(gp.GetElementType()));
            }

            // Importing into the main module makes the reference usable from the assembly being
            // updated; WithSameTypeModifiersAs then applies the original's type modifiers to the
            // result.
            return updateContext.Assembly.MainModule.ImportReference(tr).WithSameTypeModifiersAs(typeReference);
        }

        private bool HandleReferenceInGenericParameterConstraint(TypeReference originalTypeReference, TypeReference updatedTypeReference, Context context)
        {
            // Returns true for any GenericParameter context, even when no constraint matched, so
            // no later handler sees these sites.
            if (context.Data is not GenericParameter gp)
                return false;

            for (int constraintIndex = 0; constraintIndex < gp.Constraints.Count; constraintIndex++)
            {
                // Every matching constraint is replaced, not just the first.
                if (gp.Constraints[constraintIndex].ConstraintType.MetadataToken == originalTypeReference.MetadataToken)
                {
                    updateContext.Listener.Log(LogLevel.Info,
                        "Type reference '{0}' replaced with '{1}' in generic constraint '{2}' of '{3}'.",
                        originalTypeReference.FullName, updatedTypeReference.FullName, gp.FullName, gp.Owner);
                    gp.Constraints[constraintIndex].ConstraintType = updatedTypeReference;
                }
            }

            return true;
        }

        private bool HandleReferenceInPropertyReference(TypeReference typeReference, TypeReference updatedTypeReference, Context context)
        {
            // Last in the chain, so this runs only when every earlier handler declined; the log
            // line is written before either token is compared.
            if (context.Data is not PropertyReference prop)
                return false;

            updateContext.Listener.Log(LogLevel.Info,
                "Type reference '{0}' replaced with '{1}' in '{2}' (property).",
                typeReference.FullName, updatedTypeReference.FullName, prop.FullName);

            if (prop.PropertyType.MetadataToken == typeReference.MetadataToken)
                prop.PropertyType = updatedTypeReference;

            if (prop.DeclaringType.MetadataToken == typeReference.MetadataToken)
                prop.DeclaringType = updatedTypeReference;

            return true;
        }

        private bool HandleReferenceInTypeDefinition(TypeReference updatedTypeReference, Context context)
        {
            // A TypeDefinition context is treated as the base-type site, and the base type is
            // replaced without comparing its token with the original.
            if (context.Data is not TypeDefinition td)
                return false;

            updateContext.Listener.Log(LogLevel.Info,
                "Type reference '{0}' replaced with '{1}' in '{2}' (base type).",
                td.BaseType.FullName, updatedTypeReference.FullName, td.FullName);

            td.BaseType = updatedTypeReference;
            return true;
        }

        private bool HandleReferenceInGenericInstance(TypeReference typeReference, TypeReference updatedTypeReference, object referencer)
        {
            // referencer may be context.Data, a local variable's type or a method reference;
            // anything that is not an IGenericInstance is declined.
            if (referencer is not IGenericInstance instance)
                return false;

            var args = instance.GenericArguments;
            for (var argIndex = 0; argIndex < args.Count; ++argIndex)
            {
                // Each generic argument with the original's token is replaced in place in the
                // instance's own argument collection.
                if (args[argIndex].MetadataToken == typeReference.MetadataToken)
                {
                    updateContext.Listener.Log(LogLevel.Info, "Type reference '{0}' replaced with '{1}' in '{2}'.",
                        typeReference.FullName, updatedTypeReference.FullName, instance);
                    args[argIndex] = updatedTypeReference;
                }
            }

            return true;
        }

        private bool HandleReferenceInParameter(TypeReference typeReference, TypeReference updatedTypeReference, Context context)
        {
            // A parameter whose type does not match is declined rather than claimed, so later
            // handlers can still try it.
            if (context.Data is not ParameterReference p || p.ParameterType.MetadataToken != typeReference.MetadataToken)
                return false;

            // The logged position is one-based: Index 0 is reported as parameter 1.
            updateContext.Listener.Log(LogLevel.Info, "Type reference '{0}' replaced with '{1}' in parameter '{2}' ({3}) of {4}.",
                typeReference.FullName, updatedTypeReference.FullName, p.Name, p.Index + 1, context.ReferenceSiteDetails());
            p.ParameterType = updatedTypeReference;
            return true;
        }

        bool HandleReferenceInLocalVariableDeclaration(TypeReference originalTypeReference, TypeReference updatedTypeReference, Context context)
        {
            if (context.Data is not VariableReference variableReference)
                return false;

            if (variableReference.VariableType.MetadataToken == originalTypeReference.MetadataToken)
            {
                updateContext.Listener.Log(LogLevel.Info, "Type reference '{0}' replaced with '{1}' in local variable '{2}' of {3}.",
                    originalTypeReference.FullName, updatedTypeReference.FullName, variableReference, context.ReferenceSiteDetails());

                variableReference.VariableType = updatedTypeReference;
            }

            // Runs on the variable's current type after the direct replacement, so the arguments
            // of a generic local type such as List<T>, with T the moved type, are also rewritten.
            HandleReferenceInGenericInstance(originalTypeReference, updatedTypeReference, variableReference.VariableType);

            return true;
        }

        bool HandleReferenceInMethodReturnType(TypeReference originalTypeReference, TypeReference updatedTypeReference, Context context)
        {
            if (context.Data is not MethodReturnType methodReturnType)
                return false;

            // Only the return type itself is compared; generic arguments inside it are not
            // inspected here.
            if (methodReturnType.ReturnType.MetadataToken == originalTypeReference.MetadataToken)
            {
                updateContext.Listener.Log(LogLevel.Info, "Type reference '{0}' replaced with '{1}' in return type of '{2}'.",
                    originalTypeReference.FullName, updatedTypeReference.FullName, methodReturnType.Method);

                methodReturnType.ReturnType = updatedTypeReference;
            }

            return false;
        }

        bool HandleReferenceInFieldReference(TypeReference originalTypeReference, TypeReference updatedTypeReference, Context context)
        {
            if (context.Data is not FieldReference f)
                return false;

            // The declaring type is checked first and a match there returns at once, so the field
            // type is not examined for that site.
            if (f.DeclaringType.MetadataToken == originalTypeReference.MetadataToken)
            {
                updateContext.Listener.Log(LogLevel.Info, "Type reference '{0}' replaced with '{1}' as the declaring type of field '{2}'.",
                    originalTypeReference.FullName, updatedTypeReference.FullName, f.FullName);
                f.DeclaringType = updatedTypeReference;

                return true;
            }

            if (f.FieldType.MetadataToken == originalTypeReference.MetadataToken)
            {
                updateContext.Listener.Log(LogLevel.Info, "Type reference '{0}' replaced with '{1}' as the field type of '{2}'.",
                    originalTypeReference.FullName, updatedTypeReference.FullName, f.FullName);
                f.FieldType = updatedTypeReference;
                return true;
            }

            // Neither position matched, so the site passes on to the local-variable and
            // generic-instance handlers.
            return false;
        }

        bool HandleReferenceInMethodReference(TypeReference originalReferenceType, TypeReference updatedTypeReference, Context context)
        {
            if (context.Data is not MethodReference methodReference)
                return false;

            if (methodReference.DeclaringType.MetadataToken == originalReferenceType.MetadataToken)
            {
                updateContext.Listener.Log(LogLevel.Info, "Type reference '{0}' replaced with '{1}' as the declaring type of method '{2}'.",
                    originalReferenceType.FullName, updatedTypeReference.FullName, methodReference.FullName);
                methodReference.DeclaringType = updatedTypeReference;
            }

            // Generic arguments of a generic method instance are checked too; true is returned for
            // any MethodReference, whether or not anything matched.
            HandleReferenceInGenericInstance(originalReferenceType, updatedTypeReference, methodReference);

            return true;
        }

        private IMetadataScope AddReferenceIfRequired(AssemblyNameReference assemblyNameReference)
        {
            // Existing references are matched by full name, so a parsed name equal in name,
            // version, culture and key token is reused instead of being added twice.
            var found = updateContext.Assembly.MainModule.AssemblyReferences.FirstOrDefault(ar => ar.FullName == assemblyNameReference.FullName);
            if (found != null)
                return found;

            updateContext.Assembly.MainModule.AssemblyReferences.Add(assemblyNameReference);
            return assemblyNameReference;
        }

        protected override void Visit(CustomAttribute customAttribute, Context context)
        {
            // context.Data must be the attribute's owner; the cast throws if it is some other kind
            // of object.
            var appliedTo = (ICustomAttributeProvider)context.Data;
            // The attribute type goes through the ordinary type-reference visit, so a moved
            // attribute class is handled like any other reference.
            Visit(customAttribute.Constructor.DeclaringType, context);

            var needsUpdate = false;
            // A replacement attribute is built with the same constructor and a copy of every
            // argument, with configured type-valued arguments substituted.
            var newCustomAttr = new CustomAttribute(customAttribute.Constructor);
            for (int i = 0; i < customAttribute.ConstructorArguments.Count; i++)
            {
                var updated = HandleCustomAttribute(customAttribute.ConstructorArguments[i], customAttribute, appliedTo);
                if (updated == null)
                    newCustomAttr.ConstructorArguments.Add(customAttribute.ConstructorArguments[i]);
                else
                {
                    needsUpdate = true;
                    newCustomAttr.ConstructorArguments.Add(updated.Value);
                }
            }

            // The |= operator evaluates both calls even after a change is found, which matters
            // because NeedsUpdate also fills newCustomAttr's properties and fields;
            // short-circuiting would leave them empty.
            needsUpdate |= NeedsUpdate(customAttribute, customAttribute.Properties, newCustomAttr.Properties, appliedTo);
            needsUpdate |= NeedsUpdate(customAttribute, customAttribute.Fields, newCustomAttr.Fields, appliedTo);

            if (!needsUpdate)
                return;

            // The swap is deferred to post-processing; removing and re-adding places the new
            // attribute at the end of the owner's attribute collection.
            PostProcessors.Add(() =>
            {
                appliedTo.CustomAttributes.Remove(customAttribute);
                appliedTo.CustomAttributes.Add(newCustomAttr);
                ReportUpdateApplied();
            });
        }

        private bool NeedsUpdate(CustomAttribute customAttribute, Mono.Collections.Generic.Collection<CustomAttributeNamedArgument> namedArguments, Mono.Collections.Generic.Collection<CustomAttributeNamedArgument> newNamedArguments, ICustomAttributeProvider owner)
        {
            var updated = false;
            for (int i = 0; i < namedArguments.Count; i++)
            {
                // Every named argument is copied to the new collection; one whose value changed is
                // rebuilt under the same name.
                var ca = namedArguments[i];
                var newCAArgument = HandleCustomAttribute(ca.Argument, customAttribute, owner);
                if (newCAArgument != null)
                {
                    ca = new CustomAttributeNamedArgument(ca.Name, newCAArgument.Value);
                    updated = true;
                }

                newNamedArguments.Add(ca);
            }

            return updated;
        }

        private CustomAttributeArgument? HandleCustomAttribute(CustomAttributeArgument argument, CustomAttribute customAttribute, ICustomAttributeProvider appliedTo)
        {
            // Only typeof-style arguments, whose value is a TypeReference, can change; null tells
            // the caller to keep the original argument.
            if (argument.Value is not TypeReference customAttributeTypeReference)
                return null;

            var customAttributeType = customAttributeTypeReference.AsReferenceSpec();
            var config = updateContext.Configuration.MoveToNamespace.FirstOrDefault(cfg => cfg.Source.Matches(customAttributeType));
            if (config == null)
                return null;

            // Unlike the visit path, the replacement is built at once, so a different-assembly
            // target may add an assembly reference during the traversal.
            var updatedTypeReference = UpdatedTypeReferenceFor(customAttributeTypeReference, config);
            // The argument keeps its declared type; only its value changes.
            var updatedArgument = new CustomAttributeArgument(argument.Type, updatedTypeReference);
            updateContext.Listener.Log(LogLevel.Info,
                "Type reference '{0}' replaced with '{1}' in custom attribute '{2}' applied to '{3}'.",
                customAttributeTypeReference.FullName, updatedTypeReference.FullName, customAttribute.AttributeType.FullName, appliedTo);

            return updatedArgument;
        }


        /// <summary>
        /// Holds hash codes of the generic parameters now being visited, pushed on entry and popped
        /// on exit, so only re-entry into a parameter still on the recursion path is blocked; a
        /// parameter met again after its visit ends is processed again.
        /// </summary>
        private Stack<long> visitedGenericParameterHashes = new Stack<long>();
        protected override void Visit(GenericParameter genericParameter, Context context)
        {
            // There is a bug somewhere in the usage of the Context that means that the same
            // GenericParameter instance is visited over and over again, with the Context.Data set
            // to the containing generic instance, forming what seems like an infinite recursion.
            // Track all visited generic parameters to avoid these.
            if (visitedGenericParameterHashes.Contains(genericParameter.GetHashCode()))
                return;

            visitedGenericParameterHashes.Push(genericParameter.GetHashCode());

            base.Visit(genericParameter, context);

            // Constraint types are visited with a GenericParameter context, the context that
            // HandleReferenceInGenericParameterConstraint recognizes.
            foreach (GenericParameterConstraint constraint in genericParameter.Constraints)
                base.VisitTypeReference(constraint.ConstraintType, context.GenericParameter(genericParameter));

            visitedGenericParameterHashes.Pop();
        }
    }
}

/*
 * Rewrites IL operands that refer to configured methods, property and event accessors, and fields
 * so that they point at replacement members built from the update configuration. For a method
 * operand, one matching rule is looked up: first by property, then by event, then by plain method
 * spec. A simple rename clones the reference in place. Any other rule resolves a target type and
 * builds a new MethodReference whose parameters and return type come from the rule and the
 * original. Those method rewrites are queued in PostProcessors, where static/instance changes,
 * leftover return values and numeric conversions are handled, while field operands are rewritten
 * immediately. Each applied change is logged at debug level and passed to ReportUpdateApplied with
 * the rule's ForceUpdateRound.
 */
using APIUpdater.Framework;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Log;
using APIUpdater.Framework.Util;
using AssemblyUpdater.Extensions;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Cecil.Visitor;

namespace AssemblyUpdater.Steps
{
    public class MemberReferenceReplacer : PostProcessAssemblyUpdaterStepBase
    {
        /// <summary>
        /// Every rule lookup below queries this sequence, so a subclass can override it to supply
        /// another rule set. Most lookups use SingleOrDefault, so two rules matching the same
        /// member make that lookup throw.
        /// </summary>
        protected virtual IEnumerable<MemberReferenceReplacementConfig> ConfiguredUpdates { get { return updateContext.Configuration.MemberReferencesToReplace; } }

        /// <summary>
        /// Visits only the property's declared type and its attributes, with contexts tagged by the
        /// property; the property itself is never rewritten here.
        /// </summary>
        protected override void Visit(PropertyDefinition propertyDefinition, Context context)
        {
            VisitTypeReference(propertyDefinition.PropertyType, context.ReturnType(propertyDefinition));
            foreach (var customAttribute in propertyDefinition.CustomAttributes)
                Visit(customAttribute, context.Attribute(propertyDefinition));
        }

        protected override void Visit(EventDefinition eventDefinition, Context context)
        {
            VisitTypeReference(eventDefinition.EventType, context.ReturnType(eventDefinition));
            foreach (var customAttribute in eventDefinition.CustomAttributes)
                Visit(customAttribute, context.Attribute(eventDefinition));
        }

        /// <summary>
        /// Rewrites only method references used as an instruction operand; a context whose Data is
        /// not an Instruction is ignored.
        /// </summary>
        protected override void Visit(MethodReference methodReference, Context context)
        {
            var inst = context.Data as Instruction;
            if (inst == null)
                return;

            var configuredReplacement = MemberReferenceReplacementFor(methodReference);

            if (configuredReplacement == null)
                return;

            string memberName = methodReference.FixMethodName(configuredReplacement.Target.MemberName);

            // Fast path for a plain rename of a non-generic method. The return type's simple name
            // must equal the target element type, or that type must be a wildcard. Example: a rule
            // renaming Bar to Baz with element type Int32 turns a call to int Foo.Bar() into a
            // cloned reference named Baz. No target type is resolved, and the operand changes at
            // once rather than in a post-processor.
            if (!methodReference.IsGenericInstance && configuredReplacement.IsSimpleNameReplacement() && (methodReference.ReturnType.Name == configuredReplacement.Target.ElementType.EntityName || configuredReplacement.Target.ElementType.IsWildcard()))
            {
                MethodReference replaced = methodReference.CloneWithName(memberName);
                inst.Operand = replaced;

                updateContext.Listener.Log(LogLevel.Debug, "Member replacement to '{0}' replaced with '{1}' in method '{2} ({3})'.", methodReference.FullName, replaced.FullName, context.AsMethodBody().Method.FullName, inst);
                ReportUpdateApplied(configuredReplacement.ForceUpdateRound);
                return;
            }

            // Otherwise the target declaring type is resolved, which may cancel the update, and
            // the replacement member is found or built on it.
            var resolvedReplacement = ResolveReplacement(configuredReplacement, ResolvedTargetType(configuredReplacement, methodReference), methodReference);

            // Null means either the target type or a member on it could not be resolved; the
            // operand is left unchanged.
            if (resolvedReplacement == null)
            {
                updateContext.Listener.Log(LogLevel.Warning, "Failed to resolve replacement method {0} in{3}{1}{3}\t{2}", configuredReplacement.Target, context.AsMethodBody().Method.FullName, context.AsMethodBody().Method.DebugInformation, Environment.NewLine);
                return;
            }

            // ApplyReplacement only queues the IL edit; the operand is not touched until the
            // post-processors run.
            ApplyReplacement(methodReference, configuredReplacement, context, resolvedReplacement, inst);
            ReportUpdateApplied(configuredReplacement.ForceUpdateRound);
        }

        protected override void Visit(FieldReference fieldReference, Context context)
        {
            // As with methods, only field references that are instruction operands are rewritten.
            var inst = context.Data as Instruction;
            if (inst == null)
                return;

            var fieldToFind = fieldReference.AsReferenceSpec();
            var configuredReplacement = ConfiguredUpdates.SingleOrDefault(c => c.Source.Matches(fieldToFind));
            if (configuredReplacement == null)
                return;

            // Besides matching the spec, the rule must name this exact field, or the reference is
            // left as is.
            if (fieldReference.Name != configuredReplacement.Source.MemberName)
                return;

            string memberName = configuredReplacement.Target.MemberName;
            var resolvedTargetType = ResolvedTargetType(configuredReplacement, fieldReference);
            // Null here means the target type failed to resolve; ResolveTypeDefinition has already
            // logged a warning and set Cancel.
            if (resolvedTargetType == null)
                return;

            // The field's own type may appear in TypesToReplace, so it is remapped and imported
            // into the field's module before the new reference is built.
            var replacedFieldType = fieldReference.Module.ImportReference(ResolvePossibleMappedType(fieldReference.FieldType));
            var finalField = new FieldReference(memberName, replacedFieldType, updateContext.Assembly.MainModule.ImportReference(resolvedTargetType));
            inst.Operand = finalField;
            updateContext.Listener.Log(LogLevel.Debug, "Field reference '{0}' replaced with '{1}' in method '{2} ({3})'.", fieldReference.FullName, inst.Operand, context.AsMethodBody().Method.FullName, inst);
            // Compared by reference, so the second debug line appears whenever mapping or import
            // produced a different TypeReference object.
            if (replacedFieldType != fieldReference.FieldType)
                updateContext.Listener.Log(LogLevel.Debug, "Field type of '{0}' replaced with '{1}' in '{2} ({3})'.", fieldReference.FullName, replacedFieldType, context.AsMethodBody().Method.FullName, inst);

            ReportUpdateApplied(configuredReplacement.ForceUpdateRound);
        }


        /// <summary>
        /// Rules are sought in priority order: property, event, then method. If the declaring type
        /// cannot be resolved, an error is logged and only method rules are tried.
        /// </summary>
        MemberReferenceReplacementConfig MemberReferenceReplacementFor(MethodReference methodReference)
        {
            var typeDefinition = ResolveIgnoringAssemblyResolutionFailures(methodReference.DeclaringType);

            MemberReferenceReplacementConfig updateConfig = null;
            if (typeDefinition != null)
                updateConfig = MemberReferenceReplacementForProperty(methodReference) ?? MemberReferenceReplacementForEvent(methodReference, typeDefinition);
            else
                updateContext.Listener.Log(LogLevel.Error, $"Failed to resolve type {methodReference.DeclaringType.FullName} while checking whether member {methodReference.FullName} is a property/event");

            if (updateConfig != null)
                return updateConfig;

            // Generic instance calls are matched through their element method. Names of the
            // method's own generic parameters are attached, so that rules listing generic
            // arguments can match.
            var methodToFind = methodReference.GetElementMethod().AsReferenceSpec();
            if (methodReference.HasGenericParameters)
                methodToFind.GenericArguments = methodReference.GenericParameters.Select(ga => ga.Name).ToList();

            // Only rules whose source is a method are candidates here, which keeps them apart from
            // the property and event rules checked first.
            var candidateUpdates = ConfiguredUpdates.Where(c => c.Source.IsMethod);
            var result = candidateUpdates.SingleOrDefault(c => c.Source.Matches(methodToFind));

            return result;
        }

        /// <summary>
        /// Matching is by accessor name alone: the first property whose getter or setter has the
        /// called method's name is taken. A non-method rule is then sought for a spec built from
        /// the declaring type, the property name and the property type.
        /// </summary>
        MemberReferenceReplacementConfig MemberReferenceReplacementForProperty(MethodReference method)
        {
            var resolvedType = ResolveIgnoringAssemblyResolutionFailures(method.DeclaringType);
            if (resolvedType == null)
            {
                updateContext.Listener.Log(LogLevel.Error, $"Failed to resolve type {method.DeclaringType.FullName} while checking whether member {method.FullName} is a property");
                return null;
            }

            var property = resolvedType.Properties.FirstOrDefault(p => (p.GetMethod != null && p.GetMethod.Name == method.Name) || (p.SetMethod != null && p.SetMethod.Name == method.Name));

            if (property == null)
                return null;

            var propertyReferenceSpec = new MemberReferenceSpec(method.DeclaringType.AsReferenceSpec(), property.Name, property.PropertyType.AsReferenceSpec(), false, new TypeReferenceSpec[0]);

            var candidateUpdates = ConfiguredUpdates.Where(c => !c.Source.IsMethod);
            var result = candidateUpdates.SingleOrDefault(c => c.Source.Matches(propertyReferenceSpec));
            return result;
        }

        /// <summary>
        /// Same scheme as the property lookup, using add and remove accessor names and the event
        /// type. It reuses the type its caller already resolved.
        /// </summary>
        MemberReferenceReplacementConfig MemberReferenceReplacementForEvent(MethodReference method, TypeDefinition resolvedType)
        {
            var evt = resolvedType.Events.FirstOrDefault(p => (p.AddMethod != null && p.AddMethod.Name == method.Name) || (p.RemoveMethod != null && p.RemoveMethod.Name == method.Name));

            if (evt == null)
                return null;

            var eventSpec = new MemberReferenceSpec(method.DeclaringType.AsReferenceSpec(), evt.Name, evt.EventType.AsReferenceSpec(), false, new TypeReferenceSpec[0]);

            var candidateUpdates = ConfiguredUpdates.Where(c => !c.Source.IsMethod);
            var result = candidateUpdates.SingleOrDefault(c => c.Source.Matches(eventSpec));
            return result;
        }

        /// <summary>
        /// Resolution is retried with HasThis flipped, because the replacement was built with the
        /// original's calling convention and the real target may differ. The flipped flag stays on
        /// the replacement. If neither form resolves, a warning is logged and nothing is queued.
        /// </summary>
        protected virtual void ApplyReplacement(MethodReference originalReference, MemberReferenceReplacementConfig configuredReplacement, Context context, MethodReference replacement, Instruction inst)
        {
            var resolved = replacement.Resolve();
            if (resolved == null)
            {
                replacement.HasThis = !replacement.HasThis;
                resolved = replacement.Resolve();
                if (resolved == null)
                {
                    updateContext.Listener.Log(LogLevel.Warning, "Failed to resolve replacement method {0} in{3}{1}{3}\t{2}", configuredReplacement.Target, context.AsMethodBody().Method.FullName, context.AsMethodBody().Method.DebugInformation, Environment.NewLine);
                    return;
                }
            }

            // The closure captures context, inst, resolved and replacement, and runs later from
            // PostProcessors rather than during this visit.
            PostProcessors.Add(() =>
            {
                var caller = context.AsMethodBody();
                var il = caller.GetILProcessor();

                // An instance member becomes a static one. For a static target configured as a
                // method that is not an extension method, a pop is inserted just before the
                // instruction. It discards the top stack value, which for an argument-less call is
                // the instance.
                if (originalReference.HasThis && resolved.IsStatic)
                {
                    var original = inst;
                    var previous = inst.Previous;
                    if (!resolved.IsExtensionMethod() && configuredReplacement.Target.IsMethod)
                        il.InsertBefore(inst, Instruction.Create(OpCodes.Pop));

                    // ReplaceInstanceMemberWithStatic may swap the instruction for a new one, so
                    // inst is reassigned. The rebalancing and conversions below then anchor on the
                    // new instruction.
                    inst = ReplaceInstanceMemberWithStatic(inst, il, replacement);
                    // Both the original instruction and its predecessor are captured before any
                    // insertion and handed to RedirectBranches.
                    caller.RedirectBranches(original, previous);
                }
                else
                {
                    var newRef = updateContext.Assembly.MainModule.ImportReference(replacement);
                    // A generic instance call keeps its type arguments by wrapping the imported
                    // element reference in a new GenericInstanceMethod.
                    if (originalReference.IsGenericInstance)
                        newRef = MakeGenericInstanceMethod(originalReference, newRef);

                    // The flag is set on the element method because a Cecil GenericInstanceMethod
                    // takes HasThis from its element method; this works for plain references too.
                    if (newRef.HasThis != resolved.HasThis)
                        newRef.GetElementMethod().HasThis = resolved.HasThis;

                    inst.Operand = newRef;
                }

                // The pop is inserted only when the original returned void and the replacement
                // does not. Example: void SetSize(int) replaced by bool SetSize(int) gets a pop
                // right after the call, so the stack matches what the caller expects.
                RebalanceStackIfNeeded(originalReference, replacement, il, inst);
                InjectNumericConversions(originalReference, configuredReplacement, caller, inst);

                updateContext.Listener.Log(LogLevel.Debug, "Member '{0}' replaced with '{1}' in method '{2}'.", originalReference.FullName, replacement.FullName, caller.Method.FullName);
            });
        }

        /// <summary>
        /// Copies the original's type arguments in order onto the replacement; the arguments are
        /// reused, not re-imported. The cast requires the original to be a GenericInstanceMethod.
        /// </summary>
        static MethodReference MakeGenericInstanceMethod(MethodReference originalMethod, MethodReference replacement)
        {
            var originalGenericInstanceMethod = (GenericInstanceMethod)originalMethod;
            var replacedGenericInstanceMethod =  new GenericInstanceMethod(replacement);
            foreach (var arg in originalGenericInstanceMethod.GenericArguments)
                replacedGenericInstanceMethod.GenericArguments.Add(arg);
            return replacedGenericInstanceMethod;
        }

        /// <summary>
        /// References scoped to a Windows Runtime assembly always yield null here. An
        /// AssemblyResolutionException is logged and turned into null; other exceptions propagate.
        /// </summary>
        TypeDefinition ResolveIgnoringAssemblyResolutionFailures(TypeReference typeReference)
        {
            var assemblyName = typeReference.Scope as AssemblyNameReference;
            if (assemblyName != null && assemblyName.IsWindowsRuntime)
                return null;

            try
            {
                return typeReference.GetElementType().Resolve();
            }
            catch(AssemblyResolutionException)
            {
                updateContext.Listener.Log(LogLevel.Error, "Failed to resolve assembly {0} when resolving type {1}.", assemblyName.FullName, typeReference.FullName);
            }
            return null;
        }

        void RebalanceStackIfNeeded(MethodReference methodReference, MethodReference resolvedReplacement, ILProcessor il, Instruction insertPoint)
        {
            var voidTypeReference = updateContext.Assembly.MainModule.TypeSystem.Void;

            // Void is detected by comparing full names with the main module's Void type.
            if (methodReference.ReturnType.FullName == voidTypeReference.FullName &&
                resolvedReplacement.ReturnType.FullName != voidTypeReference.FullName)
                il.InsertAfter(insertPoint, Instruction.Create(OpCodes.Pop));
        }

        /// <summary>
        /// ldftn keeps its opcode: ldnull is inserted before it and the operand is swapped,
        /// matching the IL pattern for a delegate to a static method. Any other opcode is replaced
        /// by a new call instruction, which is returned so callers can keep inserting around it.
        /// </summary>
        Instruction ReplaceInstanceMemberWithStatic(Instruction inst, ILProcessor ilProcessor, MethodReference resolvedTarget)
        {
            if (inst.OpCode == OpCodes.Ldftn)
            {
                ilProcessor.InsertBefore(inst, Instruction.Create(OpCodes.Ldnull));
                inst.Operand = updateContext.Assembly.MainModule.ImportReference(resolvedTarget);
            }
            else
            {
                var call = Instruction.Create(OpCodes.Call, updateContext.Assembly.MainModule.ImportReference(resolvedTarget));
                ilProcessor.Replace(inst, call);
                inst = call;
            }

            return inst;
        }

        /// <summary>
        /// With a wildcard target element type there is no concrete type to convert to, so nothing
        /// is injected. Otherwise ImplicitNumericConversionUpdater decides, given the fully
        /// qualified target element type.
        /// </summary>
        void InjectNumericConversions(MethodReference methodReference, MemberReferenceReplacementConfig replacement, MethodBody caller, Instruction inst)
        {
            if (replacement.Target.ElementType.IsWildcard())
                return;

            ImplicitNumericConversionUpdater.InjectConversionsIfRequired(updateContext, caller, replacement, inst, methodReference, replacement.Target.ElementType.FullyQualifiedName);
        }

        /// <summary>
        /// Picks a declaring type: for a simple rename, the rule's updated source type; otherwise
        /// the configured target type. It is built in the original member's module, within the
        /// scope from ResolveResolvingScope, then resolved and imported. If the original declaring
        /// type was a generic instance such as List&lt;int&gt;, the result is re-instantiated with
        /// the same arguments, e.g. NewList&lt;int&gt;.
        /// </summary>
        TypeReference ResolvedTargetType(MemberReferenceReplacementConfig replacement, MemberReference originalMember)
        {
            var resolvedScope = ResolveResolvingScope(replacement.Target.DeclaringType, originalMember.DeclaringType.Scope);

            var implicitlyResolvedTypeReference =
                (replacement.IsSimpleNameReplacement()
                    ? replacement.UpdatedSourceTypeReference(updateContext.Configuration)
                    : replacement.Target.DeclaringType)
                .AsTypeReference(originalMember.Module, resolvedScope);

            var resolvedTypeReference = ResolveTypeDefinition(implicitlyResolvedTypeReference.GetElementType());

            if (resolvedTypeReference != null && originalMember.DeclaringType.IsGenericInstance)
            {
                var originalRef = (GenericInstanceType)originalMember.DeclaringType;
                return updateContext.Assembly.MainModule.ImportReference(resolvedTypeReference.MakeGenericInstanceType(originalRef.GenericArguments.ToArray()));
            }

            return resolvedTypeReference;
        }

        /// <summary>
        /// On failure, logs a warning, sets updateContext.Cancel so the whole update is flagged as
        /// cancelled, and returns null.
        /// </summary>
        TypeReference ResolveTypeDefinition(TypeReference typeReference)
        {
            var typeDefinition = typeReference.Resolve();
            if (typeDefinition != null)
                return updateContext.Assembly.MainModule.ImportReference(typeDefinition);

            updateContext.Listener.Log(LogLevel.Warning, "Failed to resolve type '{0}'", typeReference.FullName);
            updateContext.Cancel = true;
            return null;
        }

        /// <summary>
        /// Null when the target type does not resolve. A property matching the target yields an
        /// accessor: the setter for void originals, the getter otherwise. A matching event yields
        /// add for an add-accessor call, remove otherwise. Otherwise a new reference named after
        /// the target is built, starting with the original return type.
        /// </summary>
        MethodReference ResolveReplacement(MemberReferenceReplacementConfig replacement, TypeReference targetType, MethodReference originalMethod)
        {
            var typeDefinition = targetType?.Resolve();
            if (typeDefinition == null)
                return null;

            var property = typeDefinition.Properties.SingleOrDefault(p => replacement.Target.Matches(p.AsReferenceSpec()));
            if (property != null)
            {
                if (originalMethod.ReturnType == TypeSystem.Void)
                    return property.SetMethod;

                return property.GetMethod;
            }

            var eventDefinition = typeDefinition.Events.SingleOrDefault(p => replacement.Target.Matches(p.AsReferenceSpec()));
            if (eventDefinition != null)
            {
                if (!originalMethod.IsEventAddMethod())
                    return eventDefinition.RemoveMethod;

                return eventDefinition.AddMethod;
            }

            var result = new MethodReference(replacement.Target.MemberName, originalMethod.ReturnType, targetType);

            // Generic targets take a separate path that adds generic parameters first; parameters
            // and return types index into them.
            if (replacement.Target.HasGenericArguments)
                return ResolveGenericMethod(replacement, result, originalMethod);

            // Parameters are added before the return type is set, then the reference is imported
            // into the main module.
            AddParametersToMethodReference(result, originalMethod, replacement, targetType);
            SetReturnType(result, replacement, originalMethod);

            return updateContext.Assembly.MainModule.ImportReference(result);
        }

        /// <summary>
        /// Matching uses the element type, so arrays or by-ref forms of a mapped type are mapped
        /// too, with the original modifiers reapplied. A target without a defining assembly
        /// inherits the original reference's assembly; an explicit wildcard assembly throws.
        /// </summary>
        TypeReference ResolvePossibleMappedType(TypeReference typeReference)
        {
            var typeReferenceSpec = typeReference.GetElementType().AsReferenceSpec();
            var applicableTypeReplacement = updateContext.Configuration.TypesToReplace.FirstOrDefault(c => c.Source.Matches(typeReferenceSpec));
            if (applicableTypeReplacement == null)
                return typeReference;

            var typeToReplaceWith = applicableTypeReplacement.Target;
            if (!typeToReplaceWith.HasDefiningAssembly)
            {
                typeToReplaceWith = new TypeReferenceSpec(typeToReplaceWith) {DefiningAssembly = typeReference.Scope.SimpleAssemblyName()};
            }
            else if ((typeToReplaceWith.IsWildcard(TypeReferenceSpec.TypeSubcomponent.DefiningAssembly)))
            {
                throw new Exception($"Unexpected wildcard in updater config: {applicableTypeReplacement}");
            }

            var resolvedTypeToBeReplacedWith = TypeReferenceFor(typeToReplaceWith);
            return resolvedTypeToBeReplacedWith.WithSameTypeModifiersAs(typeReference);
        }

        /// <summary>
        /// Generic parameters must exist before the return type and parameters are built, because
        /// both look them up by position. This path returns the reference without importing it.
        /// </summary>
        MethodReference ResolveGenericMethod(MemberReferenceReplacementConfig update, MethodReference replacementMethod, MethodReference originalMethod)
        {
            AddGenericParametersTo(replacementMethod, update.Target.GenericArguments);
            SetReturnType(replacementMethod, update, originalMethod);
            AddParametersToMethodReference(replacementMethod, originalMethod, update, replacementMethod.DeclaringType);

            return replacementMethod;
        }

        /// <summary>
        /// A non-generic return type goes through TypeReferenceFor, which keeps the original on a
        /// wildcard, and then through type mapping. A generic parameter return type is redirected
        /// to one of the replacement's own generic parameters.
        /// </summary>
        void SetReturnType(MethodReference methodReplacement, MemberReferenceReplacementConfig update, IMethodSignature originalMethod)
        {
            var originalReturnType = originalMethod.ReturnType.GetElementType() ?? originalMethod.ReturnType;
            if (!originalReturnType.IsGenericParameter)
            {
                var targetType = TypeReferenceFor(update.Target.ElementType, originalMethod.ReturnType, methodReplacement.DeclaringType.Scope);
                methodReplacement.ReturnType = ResolvePossibleMappedType(targetType);
            }
            else
            {
                var originalReturnTypeGenericParameter = (GenericParameter)originalReturnType;
                var genericArguments = originalReturnTypeGenericParameter.Type == GenericParameterType.Method ? update.Target.GenericArguments : update.Target.DeclaringType.GenericArguments;
                // With a wildcard element type the original position is kept. Otherwise the
                // position is that of the element type's name in the target's generic argument
                // list. Example: original returns T at position 0, and the target's arguments are
                // [U, T] with element type T, giving index 1.
                var index = update.Target.ElementType.IsWildcard() ? originalReturnTypeGenericParameter.Position : genericArguments.IndexOf(update.Target.ElementType.EntityName);

                var replacementGenericParameter = originalReturnTypeGenericParameter.Type == GenericParameterType.Method
                    ? methodReplacement.GenericParameters[index]
                    : methodReplacement.DeclaringType.GetElementType().GenericParameters[index];
                methodReplacement.ReturnType = replacementGenericParameter.WithSameTypeModifiersAs(originalMethod.ReturnType);
            }
        }

        /// <summary>
        /// Generic parameters map by position to the replacement's method or declaring-type
        /// parameters. Other types are resolved, imported and passed through type mapping.
        /// </summary>
        TypeReference ResolveCecilTypeReference(TypeReference typeReference, MethodReference replacement)
        {
            var tr = typeReference.GetElementType() ?? typeReference;
            var genericParameterType = tr as GenericParameter;
            if (genericParameterType != null)
            {
                if (genericParameterType.Type == GenericParameterType.Method)
                    return replacement.GenericParameters[genericParameterType.Position];
                else
                    return replacement.DeclaringType.GetElementType().GenericParameters[genericParameterType.Position];
            }
            return ResolvePossibleMappedType(ResolveTypeDefinition(typeReference));
        }

        static void AddGenericParametersTo(MethodReference reference, IEnumerable<string> genericParameters)
        {
            // Each name becomes a new GenericParameter owned by the reference, in the given order,
            // so positions match the configured argument list.
            foreach (var genericParameter in genericParameters.Select(name => new GenericParameter(name, reference)))
                reference.GenericParameters.Add(genericParameter);
        }

        /// <summary>
        /// Rule parameter types are paired by position with the original parameters after two
        /// adjustments. An instance call going to an extension-style static gains a leading
        /// receiver parameter. Example: Foo.Bar(int) to Ext.Bar(Foo, int) has two rule types
        /// against one original, so a Foo parameter is added and the int is paired with the
        /// original int.
        /// </summary>
        void AddParametersToMethodReference(MethodReference newMethod, MethodReference originalMethod, MemberReferenceReplacementConfig replacement, TypeReference targetType)
        {
            if (replacement.Target.HasSameParameterListAsOriginal())
            {
                CopyParameters(originalMethod, newMethod);
                return;
            }

            var paramTypes = replacement.Target.ParameterTypes.ToList();
            var originalParams = originalMethod.Parameters.ToList();
            if (IsInstanceMethodBeingReplacedWithExtensionMethod(originalMethod, paramTypes, originalParams))
            {
                newMethod.Parameters.Add(ParameterDefinitionFor(newMethod, paramTypes[0], originalMethod.DeclaringType));
                paramTypes.RemoveAt(0);
            }

            // The reverse case: static Ext.Bar(Foo, int) becoming Foo.Bar(int) drops the original
            // receiver parameter, so the remaining parameters line up.
            if (IsExtensionMethodBeingReplacedWithInstanceMethod(originalMethod, paramTypes, originalParams, targetType))
                originalParams.RemoveAt(0);

            for (var i = 0; i < paramTypes.Count; i++)
            {
                ParameterDefinition param = null;
                // Indexing needs at least paramTypes.Count original parameters after the
                // adjustments above, or it throws.
                var originalParamType = originalParams[i].ParameterType;

                // An original generic parameter keeps its position but is rebound to the new
                // method's or its declaring type's generic parameter.
                if (originalParamType.IsGenericParameter)
                {
                    var gp = (GenericParameter)originalParamType;
                    if (gp.Type == GenericParameterType.Method)
                        param = new ParameterDefinition(newMethod.GenericParameters[gp.Position]);
                    else
                        param = new ParameterDefinition(newMethod.DeclaringType.GetElementType().GenericParameters[gp.Position]);
                }
                else
                {
                    param = ParameterDefinitionFor(newMethod, paramTypes[i], originalParamType);
                }

                newMethod.Parameters.Add(param);
            }
        }

        static bool IsInstanceMethodBeingReplacedWithExtensionMethod(MethodReference originalMethod, List<TypeReferenceSpec> paramTypes, List<ParameterDefinition> originalParams)
        {
            return originalMethod.HasThis &&
                paramTypes.Count == originalParams.Count + 1 &&
                paramTypes[0].Matches(originalMethod.DeclaringType.AsReferenceSpec());
        }

        static bool IsExtensionMethodBeingReplacedWithInstanceMethod(MethodReference originalMethod, List<TypeReferenceSpec> paramTypes,
            List<ParameterDefinition> originalParams, TypeReference targetType)
        {
            return !originalMethod.HasThis &&
                paramTypes.Count + 1 == originalParams.Count &&
                originalMethod.Parameters[0].ParameterType.FullName == targetType.FullName;
        }

        /// <summary>
        /// Each type is translated through ResolveCecilTypeReference and gets its array, by-ref or
        /// similar modifiers back from the original parameter.
        /// </summary>
        void CopyParameters(MethodReference from, MethodReference to)
        {
            foreach (var parameter in from.Parameters)
            {
                var typeToBeReplaced = ResolveCecilTypeReference(parameter.ParameterType, to).WithSameTypeModifiersAs(parameter.ParameterType);
                to.Parameters.Add(new ParameterDefinition(typeToBeReplaced));
            }
        }

        /// <summary>
        /// A non-generic-instance original yields the target type with the original's modifiers.
        /// For a generic instance, the target is instantiated with the original arguments, and
        /// method-level generic parameters are swapped for the owner's parameter at the same
        /// position. Example: List&lt;T&gt; with T as method parameter 0 becomes NewList&lt;owner's
        /// first generic parameter&gt;.
        /// </summary>
        ParameterDefinition ParameterDefinitionFor(MethodReference methodOwner, TypeReferenceSpec paramType, TypeReference originalParamType)
        {
            var target = TypeReferenceFor(paramType, originalParamType, methodOwner.DeclaringType.Scope).GetElementType();
            if (!originalParamType.IsGenericInstance)
            {
                target = target.WithSameTypeModifiersAs(originalParamType);
                return new ParameterDefinition(target);
            }

            var originalGenericInstance = (GenericInstanceType)originalParamType;
            var genericTarget = new GenericInstanceType(target);
            var originalGenericArgs = originalGenericInstance.GenericArguments.ToArray();
            for (int i = 0; i < originalGenericArgs.Length; i++)
            {
                var originalGenericArg = originalGenericArgs[i] as GenericParameter;
                var arg = originalGenericArg != null && originalGenericArg.MetadataType == MetadataType.MVar
                    ? methodOwner.GenericParameters[originalGenericArg.Position]
                    : originalGenericArgs[i];
                genericTarget.GenericArguments.Add(arg);
            }

            return new ParameterDefinition(genericTarget);
        }

        /// <summary>
        /// A fully wildcard spec returns the original reference unchanged. A missing defining
        /// assembly is taken from the given scope, and a wildcard assembly from the original
        /// reference's scope. The type is then resolved, and the original's modifiers are
        /// reapplied.
        /// </summary>
        TypeReference TypeReferenceFor(TypeReferenceSpec toBeResolved, TypeReference originalTypeReference, IMetadataScope scopeToBeUsedForWildcardAssemblies)
        {
            if (toBeResolved.IsWildcard())
                return originalTypeReference;

            if (!toBeResolved.HasDefiningAssembly)
                toBeResolved = new TypeReferenceSpec(toBeResolved) {DefiningAssembly = scopeToBeUsedForWildcardAssemblies.SimpleAssemblyName()};

            if (toBeResolved.IsWildcard(TypeReferenceSpec.TypeSubcomponent.DefiningAssembly))
                toBeResolved = new TypeReferenceSpec(toBeResolved) {DefiningAssembly = originalTypeReference.Scope.SimpleAssemblyName()};

            return TypeReferenceFor(toBeResolved).WithSameTypeModifiersAs(originalTypeReference);
        }

        TypeReference TypeReferenceFor(TypeReferenceSpec typeSpec)
        {
            // The assembly is looked up by simple name with an empty Version. The reference is
            // built in the resolved assembly's name scope, or the plain name reference if that is
            // null. The reference then goes through ResolveTypeDefinition, which returns null and
            // cancels the update on failure.
            var definingAssembly = new AssemblyNameReference(typeSpec.DefiningAssembly, new Version());
            var resolvingAssembly = updateContext.Assembly.MainModule.AssemblyResolver.Resolve(definingAssembly);
            var scope = resolvingAssembly.Name ?? definingAssembly;
            return ResolveTypeDefinition(typeSpec.AsTypeReference(updateContext.Assembly.MainModule, scope));
        }
    }
}

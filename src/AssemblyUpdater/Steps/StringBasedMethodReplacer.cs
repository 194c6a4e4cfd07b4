using System;
using System.Collections.Generic;
using System.Linq;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Log;
using APIUpdater.Framework.Util;
using AssemblyUpdater.Extensions;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Unity.Cecil.Visitor;

namespace AssemblyUpdater.Steps
{
    /// <summary>
    /// Replaces string-based method calls that get their type name from a preceding ldstr with the
    /// generic overload.
    /// </summary>
    public class StringBasedMethodReplacer : PostProcessAssemblyUpdaterStepBase
    {
        // The transformation we will apply is the following:

        //      ldstr "Typename"
        //      call GameObject.GetComponent(string)
        // becomes
        //      call GameObject.GetComponent<Typename>()

        // The string load is removed, as it is no longer needed on the stack.

        protected override void Visit(MethodReference methodReference, Context context)
        {
            var referenceSpec = methodReference.AsReferenceSpec();

            // SingleOrDefault throws if more than one configured entry matches.
            var configEntry = updateContext.Configuration.StringBasedMethodsToReplace.SingleOrDefault(c => c.Source.Matches(referenceSpec));

            if (configEntry is null)
                return;

            Instruction currentInstruction = context.Data as Instruction;
            
            if (currentInstruction is null)
                return;
            
            // The parent context must hold the calling MethodDefinition.
            var methodBody = ((MethodDefinition)context.Parent.Data).Body;

            // Find potential near matches based on the stated namespace and typename.
            //
            // Due to working with visitor context's we may need to resolve types from the
            // scope of the caller chain.
            TypeReference? t = currentInstruction.Previous.OpCode != OpCodes.Ldstr || methodBody.Instructions.Any(i => i.Operand == currentInstruction)
                ? null // <- The Load Type instruction must load the user string, and no branch may jump past it.
                : ResolveTypeFromString(configEntry.TargetNamespace,
                                        (string)currentInstruction.Previous.Operand,
                                        methodReference,
                                        context);

            // Reported in both branches, because the unresolved path also rewrites the call.
            ReportUpdateApplied(configEntry.ForceUpdateRound);
            
            // Emit a warning if the type we want replace for couldn't be found.
            if (t is null)
            {
                UpdateUnresolvedComponentType(methodReference, methodBody, currentInstruction);
            }
            else
            {
                // The instruction of GetComponent we want to replace with the now typed
                // GetComponent.
                //
                // The operand should be replaced with the following:
                //
                // return [UnityEngine.GameObject].GetComponent<ParsedType>();
                var g = new GenericInstanceMethod(ResolveGenericMethod(methodReference));
                g.GenericArguments.Add(t);
                
                // Inline: Replace the GetComponent() call with the newly generic method.
                currentInstruction.Operand = updateContext.Assembly.MainModule.ImportReference(g);
                
                updateContext.Listener.Log(LogLevel.Verbose, "Member reference to '{0}' replaced with '{1}' in method '{2}'.", methodReference.FullName, g.FullName, methodBody.Method.FullName);
                
                // Post-process: remove the "magic string" load instruction.
                PostProcessors.Add(() => methodBody.Instructions.Remove(currentInstruction.Previous));
            }
        }

        private void UpdateUnresolvedComponentType(
            MethodReference methodReference,
            MethodBody methodBody,
            Instruction instruction)
        {
            // Replaces the call with a runtime helper call that reports the unresolved type name.
            // Single throws if UnityEngine is not referenced, or if zero or several helper methods
            // match.
            PostProcessors.Add(() =>
            {
                // Find the runtime helper in UnityEngine that reports the unresolved type.
                AssemblyNameReference? assemblyUnityEngine = updateContext.Assembly.MainModule.AssemblyReferences.Single(ar => ar.Name == "UnityEngine");
                var runtimeHelperClass = ScriptUpdatingConstants.RuntimeHelperClass;

                var runtimeHelperRef =
                    new TypeReference(runtimeHelperClass.Namespace, runtimeHelperClass.Name, updateContext.Assembly.MainModule, scope: assemblyUnityEngine);
                
                TypeDefinition runtimeHelperDef = updateContext.Assembly.MainModule.ImportReference(runtimeHelperRef).Resolve();
            
                // The helper is found by name, and its first parameter must be the type that
                // declares the original method.
                MethodReference warningMethod = updateContext.Assembly.MainModule.ImportReference(runtimeHelperDef.Methods
                    .Single(m => m.Name == methodReference.Name
                                 && m.Parameters[0].ParameterType.FullName == methodReference.DeclaringType.FullName));
            
                // Store the call target in a temporary variable, for passing into the
                // method call.
                var tempTypeVariable = new VariableDefinition(methodReference.DeclaringType);
                methodBody.Variables.Add(tempTypeVariable);
            
                // Store the remaining string typename in temporary variable, for passing into
                // the method call.
                var tempStringVariable = new VariableDefinition(TypeSystem.String);
                methodBody.Variables.Add(tempStringVariable);
            
                var ilProcessor = methodBody.GetILProcessor();
                var previous = instruction.Previous;
            
                // Store the string and the call target on the stack in temporary variables,
                // then load the call target back.
                ilProcessor.InsertBefore(instruction, ilProcessor.Create(OpCodes.Stloc, tempStringVariable));
            
                ilProcessor.InsertBefore(instruction, ilProcessor.Create(OpCodes.Stloc, tempTypeVariable));
            
                ilProcessor.InsertBefore(instruction, ilProcessor.Create(OpCodes.Ldloc, tempTypeVariable));
            
                // Build the message passed to the helper with the `string.Format` method.
                //
                // When calling, we have two parameters, `string`, and an `array of
                // objects`.
                ilProcessor.InsertBefore(instruction,
                    ilProcessor.Create(OpCodes.Ldstr, "Assembly: {0} Method: {1}"));
            
                // Arguments Array
                ilProcessor.InsertBefore(instruction,
                    ilProcessor.Create(OpCodes.Ldc_I4_2)); // <- 2 Parameters
                ilProcessor.InsertBefore(instruction,
                    ilProcessor.Create(OpCodes.Newarr, TypeSystem.String));
            
                // Filename
                ilProcessor.InsertBefore(instruction, ilProcessor.Create(OpCodes.Dup));
                ilProcessor.InsertBefore(instruction,
                    ilProcessor.Create(OpCodes.Ldc_I4_0));
                ilProcessor.InsertBefore(instruction,
                    ilProcessor.Create(OpCodes.Ldstr, updateContext.AssemblyPath));
                ilProcessor.InsertBefore(instruction,
                    ilProcessor.Create(OpCodes.Stelem_Ref));

                // Method with string
                ilProcessor.InsertBefore(instruction, ilProcessor.Create(OpCodes.Dup));
                ilProcessor.InsertBefore(instruction,
                    ilProcessor.Create(OpCodes.Ldc_I4_1));
                ilProcessor.InsertBefore(instruction,
                    ilProcessor.Create(OpCodes.Ldstr, methodBody.Method.FullName));
                ilProcessor.InsertBefore(instruction,
                    ilProcessor.Create(OpCodes.Stelem_Ref));

                // Build string
                ilProcessor.InsertBefore(instruction,
                    ilProcessor.Create(OpCodes.Call, StringFormatMethod()));

                // Load call parameters for actual error report method
                ilProcessor.InsertBefore(instruction,
                    ilProcessor.Create(OpCodes.Ldloc, tempStringVariable));

                // At the call the stack is [target, formatted message, typeName], in the helper's
                // parameter order.
                ilProcessor.Replace(instruction,
                    ilProcessor.Create(OpCodes.Call, warningMethod));
                methodBody.RedirectBranches(instruction, previous);

                updateContext.Listener.Log(LogLevel.Verbose, "Member reference to '{0}' replaced with '{1}' in method '{2}'.", methodReference.FullName, warningMethod.FullName, methodBody.Method.FullName);
            });
        }
        private TypeReference? ResolveTypeFromString(
            string configuredNamespace,
            string typeName,
            MethodReference methodReference,
            Context context)
        {
            // Scope order sets precedence: the callee's scope first, then the caller's.
            var candidateScopes = CollectCandidateScopes(methodReference, context.Parent.Data as MethodDefinition).ToArray();
            
            // Tried in order. For "Rigidbody" that means "Rigidbody", then
            // "UnityEngine.Rigidbody", then a configured move whose source is named "Rigidbody".
            return ResolveTypeFromStringInternal(configuredNamespace, typeName, candidateScopes)
                // try unity namespace
                ?? ResolveTypeFromStringInternal(configuredNamespace, $"UnityEngine.{typeName}", candidateScopes)
                // Try to map a type from a global to a predefined namespace.
                ?? ResolveMovedTypeFromString(configuredNamespace, typeName, candidateScopes);
        }

        private TypeReference? ResolveMovedTypeFromString(
            string configuredNamespace,
            string typeName,
            IMetadataScope[] resolutionScopes)
        {
            // Try to resolve the type in the namespace it was moved to, based on the
            // first configured move for this type name.
            var foundType = updateContext.Configuration.MoveToNamespace.FirstOrDefault(m => m.Source.QualifiedName == typeName);

            if (foundType is null)
                return null;

            // Keeps the last segment: "A.B.Foo" gives "Foo". With no dot, LastIndexOf gives -1, so
            // the whole name is kept.
            var movedTypeName = typeName.Substring(typeName.LastIndexOf('.') + 1);
            return ResolveTypeFromStringInternal(configuredNamespace, $"{foundType.Target}.{movedTypeName}", resolutionScopes);
        }

        private TypeReference? ResolveTypeFromStringInternal(
            string configuredNamespace,
            string typeName,
            IEnumerable<IMetadataScope> resolutionScopes)
        {
            // Returns the first non-null result across scopes, or null when no scope resolves the
            // name.
            var typeSpec = typeName.ParseType();
            
            // Find the first valid scoped type for the string representing the complete type
            // name.
            return resolutionScopes
                .Select(scope => ResolveTypeReferenceIn(configuredNamespace, typeSpec, scope))
                .FirstOrDefault(resolved => resolved is not null);
        }

        private IEnumerable<IMetadataScope> CollectCandidateScopes(
            MethodReference callee,
            MethodDefinition? caller)
        {
            // The type resolution happens in the context of the caller.
            //
            // Then the method invoked is the callee.
            //
            // We need to check scopes of both the callee and the caller to properly resolve
            // types.
            yield return callee.DeclaringType.Scope;
            yield return caller.DeclaringType.Scope;
        }

        private MethodReference? ResolveGenericMethod(MethodReference method)
        {
            return method.DeclaringType.Resolve().Methods
                .SingleOrDefault(m => m.Name == method.Name && m.HasGenericParameters);
        }
        
        private TypeReference? ResolveTypeReferenceIn(
            string configuredNamespace,
            TypeReferenceSpec typeSpec,
            IMetadataScope scope)
        {
            // Initially, search for entities with complete namespaces in the provided assembly
            // for resolution.
            TypeDefinition? typeDefinition = new TypeReference(
                typeSpec.Namespace,
                typeSpec.EntityName,
                updateContext.Assembly.MainModule,
                scope
            ).Resolve();
            // ^^^^ Use the scope we previously found.
            
            // If we can't find a type initially, retry with the configured namespace.
            if (typeDefinition is null)
                typeDefinition = new TypeReference(
                    configuredNamespace,
                    typeSpec.EntityName,
                    updateContext.Assembly.MainModule,
                    scope
                ).Resolve();

            return typeDefinition;
        }

        private MethodReference StringFormatMethod()
        {
            // Selects the Format overload with two parameters whose second is an array. Single
            // throws unless exactly one such overload exists.
            return updateContext.Assembly.MainModule.ImportReference(TypeSystem.String.Resolve().Methods
                .Single(m => m.Name == "Format" && m.Parameters.Count == 2 && m.Parameters[1].ParameterType.IsArray));
        }
    }
}

/*
 * Rewrites calls to configured methods so that the arguments at listed parameter indices are
 * dropped and the call targets the method with the shorter signature. Visit keeps only invocations
 * made by call, calli or callvirt, marks the update as required, and queues a post-processor. That
 * action clones the reference, pops every argument into new locals, reloads only the kept ones,
 * and points the call at the clone once the clone resolves.
 */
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
    class MethodSignatureChanger : PostProcessAssemblyUpdaterStepBase
    {
        protected override void Visit(MethodReference methodReference, Context context)
        {
            if (context.Role != Role.MethodReferenceInvoke)
                return;

            var candidate = methodReference.AsReferenceSpec();
            var config = updateContext.Configuration.MethodSignatureChanges.SingleOrDefault(c => c.Source.Matches(candidate));
            if (config is null)
                return;
            
            var ilCall = (Instruction)context.Data;

            if (ilCall.OpCode.Code != Code.Call && ilCall.OpCode.Code != Code.Calli && ilCall.OpCode.Code != Code.Callvirt) return;
            
            // Set as soon as a match is seen, before the queued rewrite has run.
            updateContext.RequireUpdate = true;

            PostProcessors.Add(() =>
            {
                MethodReference newMethodRef = methodReference.Clone();
                // Indices are removed highest first so that earlier removals do not shift later
                // ones: for removals {0, 2} on (a, b, c), removing 2 and then 0 leaves (b).
                var removal = config.Removals.OrderBy(i => i).Reverse().ToList();
                
                foreach (var removalIndex in removal)
                    newMethodRef.Parameters.RemoveAt(removalIndex);
            
                var methodBody = ((MethodDefinition)context.Parent.Data).Body;
                var il = methodBody.GetILProcessor();
                var previous = ilCall.Previous;

                var temporaryParams = new List<VariableDefinition>();
                // Walking from the last parameter matches the stack, whose top is the last
                // argument. removal.Remove both tests and consumes the index, and kept locals are
                // collected last-first.
                for (var i = methodReference.Parameters.Count - 1; i >= 0; i --)
                {
                    var parameterVariable = new VariableDefinition(methodReference.Parameters[i].ParameterType);
                    methodBody.Variables.Add(parameterVariable);
                
                    // Pop argument off the stack, storing it in a variable for loading into the new
                    // method signature
                    il.InsertBefore(ilCall, il.Create(OpCodes.Stloc, parameterVariable));
                
                    // Keep only the arguments that are not removed.
                    if (!removal.Remove(i)) 
                        temporaryParams.Add(parameterVariable);
                }
            
                // Reversing restores call order: with (a, b, c) and removal {1}, the kept locals
                // are [c, a] and are reloaded as a, then c.
                foreach (var loadVariable in temporaryParams.AsEnumerable().Reverse())
                    il.InsertBefore(ilCall, il.Create(OpCodes.Ldloc, loadVariable));
                methodBody.RedirectBranches(ilCall, previous);

                // throw error if we somehow can't resolve.
                if (newMethodRef.Resolve() is null)
                    throw new Exception($"Failed to resolve method after removing arguments. Original: {methodReference}, Updated: {newMethodRef}");
            
                // The operand is still the original reference here, because it is swapped only
                // after logging.
                updateContext.Listener.Log(LogLevel.Verbose,
                    $"Method reference '{ilCall.Operand}' replaces with '{newMethodRef}' in method '{context.AsMethodBody().Method.FullName}' ({ilCall})");
            
                ilCall.Operand = newMethodRef;
            });
        }
    }
}

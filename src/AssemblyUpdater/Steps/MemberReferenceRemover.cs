/*
 * Removes calls to configured members from method bodies by turning each matched call into stores
 * that pop its arguments into fresh locals, and also pop `this` for instance members. Visit only
 * finds the match and queues an edit on the inherited PostProcessors list. The IL changes happen
 * later, when PostProcess runs the queued actions.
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
    /// <summary>
    /// An implementation of a step that removes certain targetted member references from the
    /// script being updated.
    /// </summary>
    class MemberReferenceRemover : PostProcessAssemblyUpdaterStepBase
    {
        protected override void Visit(MethodReference methodReference, Context context)
        {
            var methodReferenceSpec = methodReference.AsReferenceSpec();
            // SingleOrDefault throws if more than one configured entry matches this reference.
            var configuredRemover = updateContext.Configuration.MemberReferencesToRemove.SingleOrDefault(c => c.Source.Matches(methodReferenceSpec));
            if (configuredRemover is null)
                return;
            var inst = context.Data as Instruction;
            var methodDefinition = (MethodDefinition)context.Parent.Data;
            var methodBody = methodDefinition.Body;
            var il = methodBody.GetILProcessor();

            PostProcessors.Add(() =>
            {
                // Captured before any stores are inserted, so it is the instruction that preceded
                // the original call.
                var previous = inst.Previous;
                // Pop stack for method level, ensure `this` and param's are removed properly.
                foreach (ParameterDefinition p in methodReference.Parameters.Reverse())
                {
                    // Arguments are popped last-first: for an instance call with two parameters,
                    // the stack [this, a, b] gets a store for b, then for a, leaving `this` for
                    // the store that replaces the call.
                    var variable = new VariableDefinition(p.ParameterType);
                    methodBody.Variables.Add(variable);
                    var i = Instruction.Create(OpCodes.Stloc, variable);
                    il.InsertBefore(inst, i);
                }
    
                if (!methodReference.HasThis)
                {
                    il.Remove(inst);
                    methodBody.RedirectBranches(inst, previous);
                    return;
                }

                VariableDefinition variableDefinition = new VariableDefinition(methodReference.DeclaringType);
                methodBody.Variables.Add(variableDefinition);
                Instruction newLoadVariable = Instruction.Create(OpCodes.Stloc, variableDefinition);
                // For instance members the call becomes a store into a local of the declaring
                // type, which pops `this`; only this path logs the removal.
                il.Replace(inst, newLoadVariable);
                methodBody.RedirectBranches(inst, previous);
                
                updateContext.Listener.Log(LogLevel.Verbose, "Reference to member {0} removed from method {1}.", methodReference.FullName, methodDefinition.FullName);
            });
            
            // Reported at visit time, before the queued edit has run.
            ReportUpdateApplied(configuredRemover.ForceUpdateRound);
        }
    }
}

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
    /// Reuses the replacer's matching against MethodRetargets; only the way a match is applied
    /// differs.
    /// </summary>
    public class MethodRetargeter : MemberReferenceReplacer
    {
        protected override IEnumerable<MemberReferenceReplacementConfig> ConfiguredUpdates => updateContext.Configuration.MethodRetargets;
        
        protected override void ApplyReplacement(
            MethodReference methodReference,
            MemberReferenceReplacementConfig configuredReplacement,
            Context context,
            MethodReference replacement,
            Instruction inst)
        {
            PostProcessors.Add(() =>
            {
                var methodBody = context.AsMethodBody();
                // HasThis is copied from the original before Resolve, so the lookup uses the
                // original's instance-ness.
                replacement.HasThis = methodReference.HasThis;
                var methodDefinition = replacement.Resolve();

                // Only instance calls retargeted to instance methods are rewritten; in every other
                // case the queued action leaves the call as it was.
                if (!methodReference.HasThis || methodDefinition.IsStatic)
                    return;
                
                var il = methodBody.GetILProcessor();
                var previous = inst.Previous;

                // The workflow is as follows:
                //
                // - Pop invoke parameters to Temp Vars
                // - Pop loaded Temp Var from stack
                // - Push values back in the order expected by the replacement method
                // - Point the call at the replacement method

                List<VariableDefinition> temporaryParams = PopArgumentsFromStack(methodReference, inst, il);

                // Example: for a.M(x, y) the stack holds a, x, y. temporaryParams is [y, x] and
                // this stores a. The pushes below leave x, a, y, so x becomes the new receiver.
                // Last() requires at least one parameter.
                VariableDefinition loadedObject = PopCallTargetReferenceFromStack(methodReference, inst, il);
                
                // Push the first argument, the new call target, back on the stack
                il.InsertBefore(inst, il.Create(OpCodes.Ldloc, temporaryParams.Last()));
                // load the stored call target
                il.InsertBefore(inst, il.Create(OpCodes.Ldloc, loadedObject));

                // Push the remaining arguments back on the stack
                foreach (var parameter in temporaryParams.Take(temporaryParams.Count - 1).Reverse())
                    il.InsertBefore(inst, il.Create(OpCodes.Ldloc, parameter));
                // previous was taken before the inserts, so it is the instruction that preceded
                // the original push sequence.
                methodBody.RedirectBranches(inst, previous);
                
                // Point the call at the replacement method.
                inst.Operand = updateContext.Assembly.MainModule.ImportReference(replacement);
                
                updateContext.Listener.Log(LogLevel.Verbose, "Member reference to '{0}' replaced with '{1}' in method '{2}'.", methodReference.FullName, methodDefinition.FullName, methodBody.Method.FullName);
            });
        }

        static VariableDefinition PopCallTargetReferenceFromStack(
            MethodReference methodReference,
            Instruction inst,
            ILProcessor il)
        {
            return PopFromStackStoringInLocalVar(methodReference.DeclaringType, inst, il, "newTarget");
        }

        static List<VariableDefinition> PopArgumentsFromStack(
            MethodReference methodReference,
            Instruction inst,
            ILProcessor il)
        {
            // We read variables off of the stack and into temporary variables based on the
            // passed in method reference that we found + were told to replace.
            var temporaryParams = new List<VariableDefinition>();
            // Reversed because the last argument is on top of the stack, so the list runs from the
            // last parameter to the first.
            foreach (ParameterDefinition p in methodReference.Parameters.Reverse())
            {
                VariableDefinition parameterVariable = PopFromStackStoringInLocalVar(p.ParameterType, inst, il);
                temporaryParams.Add(parameterVariable);
            }

            return temporaryParams;
        }

        // Store the current stack object in a temporary variable before repositioning it.
        static VariableDefinition PopFromStackStoringInLocalVar(
            TypeReference variableType,
            Instruction insertionPoint,
            ILProcessor il,
            string varName = null)
        {
            var variableDefinition = new VariableDefinition(variableType);
            il.Body.Variables.Add(variableDefinition);
            il.InsertBefore(insertionPoint, il.Create(OpCodes.Stloc, variableDefinition));
            return variableDefinition;
        }
    }
}

/*
 * Rewrites call sites of members whose type was changed to an implicitly convertible one. Each
 * call, callvirt or calli operand is parsed into a spec that includes its return type and matched
 * against the configuration. On a match, the instruction operand becomes a reference built by
 * CloneWithReturnType from the target type imported into the main module. A post-processor is then
 * queued to add numeric conversions to the method body. Setter calls with no match are only
 * logged, and only when a configured member has the same declaring type and name.
 */
using System;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Log;
using APIUpdater.Framework.Util;
using Unity.Cecil.Visitor;

namespace AssemblyUpdater.Steps
{
    public class ImplicitlyConvertibleMemberTypeChange : PostProcessAssemblyUpdaterStepBase
    {
        protected override void Visit(MethodReference methodReference, Context context)
        {
            base.Visit(methodReference, context);

            var inst = context.Data as Instruction;
            // Method references that are not instructions, or are instructions other than the
            // three call opcodes, are logged at debug level and left unchanged.
            if (inst == null || (inst.OpCode != OpCodes.Call && inst.OpCode != OpCodes.Callvirt && inst.OpCode != OpCodes.Calli))
            {
                updateContext.Listener.Log(LogLevel.Debug, "Reference to method {0} ignored in {1} (not a callsite)", methodReference.FullName, context.Data);
                return;
            }

            var other = methodReference.AsReferenceSpec(ReferenceParserOptions.IncludeReturnType);
            var config = updateContext.Configuration.ImplicitlyConvertibleMemberTypesToChange.SingleOrDefault(c => c.Source.Matches(other));
            
            if (config == null)
            {
                LogIfPropertySetterForUpdatedProperty(methodReference, context, other, inst);
                return;
            }
            
            inst.Operand = methodReference.CloneWithReturnType(updateContext.Assembly.MainModule.ImportReference(config.ResolvedTargetType));
            updateContext.Listener.Log(LogLevel.Verbose, "Member type of '{0}' changed to '{1}' in '{2}'.", methodReference.FullName, config.ResolvedTargetType.FullName, context.ReferenceSiteDetails());

            // Deferred as a closure over this instruction, the original reference and the config,
            // so it runs after the operand change above.
            PostProcessors.Add(() => ImplicitNumericConversionUpdater.InjectConversionsIfRequired(updateContext, MethodBodyFrom(context), config, inst, methodReference, config.ResolvedTargetType.FullName));

            ReportUpdateApplied(config.ForceUpdateRound);
        }

        void LogIfPropertySetterForUpdatedProperty(MethodReference methodReference, Context context, MemberReferenceSpec other, Instruction inst)
        {      
            if (!methodReference.Name.StartsWith("set_"))
            {
                return; // no spec'ed config and method name doesn't look like a setter? Fine
            }

            // try to get the property that is being assigned to (may not match, but we are using the hueristic of names that start with "set_")
            var setter = new MemberReferenceSpec(new TypeReferenceSpec(other.DeclaringType), other.MemberName, TypeReferenceSpec.Wildcard);
            // The call had no exact match, so this second lookup uses the declaring type and
            // member name from the parsed spec with a wildcard type. A hit means a configured
            // member by that name exists but this assignment was not rewritten, which is reported
            // at Info level.
            var match = updateContext.Configuration.ImplicitlyConvertibleMemberTypesToChange.SingleOrDefault(c => c.Source.Matches(setter));
            if (match == null)
            {
                return; 
            }
            updateContext.Listener.Log(LogLevel.Info, "Assigment to property {0} ignored in {1} IL offset {2} in assembly {3} ({4}: {5})", methodReference.FullName, context.Parent.Data, inst.Offset, context.Parent.Parent.Parent.Data, match.GetType().Name, match);
        }

        private static MethodBody MethodBodyFrom(Context context)
        {
            return ((MethodDefinition)context.Parent.Data).Body;
        }
    }
}

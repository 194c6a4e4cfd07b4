/*
 * Redirects calls to configured property getters to a generic GetComponent method on the getter's
 * declaring type, instantiated with the getter's return type. The operand of the call instruction
 * is replaced directly during the visit. No post-processing is deferred, and no IL is inserted or
 * removed.
 */
using System;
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
    /// Replaces calls to a configured property getter (`get_Property`) with a call to the
    /// generic `GetComponent<T>()` of the declaring type, where T is the property type.
    /// </summary>
    public class ReplacePropertyGetWithGenericMethod : AssemblyUpdaterStepBase
    {
        protected override void Visit(MethodReference methodReference, Context context)
        {
            var referenceSpec = methodReference.AsReferenceSpec();

            // Before matching, each config entry becomes a spec for its getter name (`get_` plus
            // the member name) on the configured declaring type and element type. More than one
            // match throws.
            var configEntry = updateContext.Configuration.PropertiesToReplace.SingleOrDefault(c =>
                MemberToReplaceFor(c, $"get_{c.Source.MemberName}").Matches(referenceSpec));

            if (configEntry is null)
                return;
            
            var instruction = (Instruction)context.Data;

            instruction.Operand = updateContext.Assembly.MainModule.ImportReference(GetGetComponentMethodFor(methodReference));
            var decl = (MethodDefinition)context.Parent.Data;
            updateContext.Listener.Log(LogLevel.Verbose, "Property access to '{0}' in '{1}' replaced with '{2}'.", methodReference.FullName, decl.FullName, instruction.Operand);
            
            ReportUpdateApplied(configEntry.ForceUpdateRound);
        }

        GenericInstanceMethod GetGetComponentMethodFor(MethodReference originalMethod)
        {
            TypeDefinition type = originalMethod.DeclaringType.Resolve();
            // Only methods declared on the resolved type itself are searched, and SingleOrDefault
            // throws if that type has several generic GetComponent methods.
            MethodDefinition getComponent = type.Methods.SingleOrDefault(m => m.Name == "GetComponent" && m.HasGenericParameters);
            if (getComponent is null)
            {
                throw new Exception($"Cannot find method GetComponent<T>() on {type.FullName}");
            }

            // For a getter get_Foo on X that returns Bar, this yields X.GetComponent<Bar>.
            return new GenericInstanceMethod(getComponent) { GenericArguments = { originalMethod.ReturnType } };
        }

        static MemberReferenceSpec MemberToReplaceFor(PropertyGetReplacementConfig config, string propertyGetterMethod)
        {
            return new MemberReferenceSpec(new TypeReferenceSpec(config.Source.DeclaringType), propertyGetterMethod, config.Source.ElementType, false);
        }
    }
}

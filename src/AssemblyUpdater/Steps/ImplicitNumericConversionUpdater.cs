/*
 * Inserts IL conversion opcodes right after a call instruction when the called member's return
 * type has changed between primitive numeric types, so the surrounding instructions still see the
 * type they expect. Non-primitive return types cancel the whole update instead.
 */
using System;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Log;
using Mono.Cecil;
using Mono.Cecil.Cil;
using AssemblyUpdater.Core;

namespace AssemblyUpdater.Steps
{
    ///<summary>
    ///Ensure consistent integral argument types for all intermediary instructions when there are a return type change occuring in chain of instructions  
    ///Example:  IL Statement ( Conv_I4,Sub,LdC_I4_0 )  converted to ( Conv_I4,Conv_I8,Sub,Conv_I4,LdC_I4_0 )  
    ///</summary>
    public class ImplicitNumericConversionUpdater
    {
        public static bool InjectConversionsIfRequired(
            AssemblyUpdaterContext context, 
            MethodBody caller, 
            IUpdateStepConfig config, 
            Instruction inst,
            MethodReference originalMethod,
            string targetType)
        {
            // Void or generic-parameter return types need no conversion, so nothing is inserted
            // and false is returned.
            if (originalMethod.ReturnType.Equals(context.Assembly.MainModule.TypeSystem.Void)
                || originalMethod.ReturnType.IsGenericParameter)
                return false;

            // Reference types and non-primitive value types cannot be converted by opcodes, so the
            // update is cancelled for the whole assembly.
            if (!originalMethod.ReturnType.IsValueType || !originalMethod.ReturnType.IsPrimitive)
            {
                context.Listener.Log(LogLevel.Error, "Member type change not supported: {0} in {1} IL offset {2} in assembly {3}", config, caller.Method.FullName, inst.Offset, context.Assembly);
                context.Cancel = true;
                return false;
            }

            // Both types are resolved through Type.GetType by name, and IntegralTypeConversions
            // maps the target and original types to the opcodes to insert.
            var convInstructions = IntegralTypeConversions.MapConversion(Type.GetType(targetType), Type.GetType(originalMethod.ReturnType.FullName));
            
            ILProcessor ilProcessor = caller.GetILProcessor();
            // Inserting each opcode after the previously inserted one keeps mapping order: opcodes
            // A then B end up as inst, A, B rather than inst, B, A.
            var lastAddedInstruction =inst;

            foreach (var conv in convInstructions)
            {
                var conversionInstruction = Instruction.Create(conv);
                ilProcessor.InsertAfter(lastAddedInstruction,conversionInstruction);
                lastAddedInstruction = conversionInstruction;
            }
            // Reports true even when the mapping yields no opcodes.
            return true;
        }
    }
}

// Stand-in for the engine maker's Unity.Cecil.Visitor library, written for this project.

namespace Unity.Cecil.Visitor
{
    public enum Role
    {
        None,
        Instruction,                 // a type or field operand; Data is the Instruction
        MethodReferenceInvoke,       // a method operand; Data is the Instruction
        CustomAttributeArgumentType, // a modreq/modopt's modifier type; Data is the modifier
    }
}

// Stand-in for the engine maker's Unity.Cecil.Visitor library, written for this project.

using Mono.Cecil;

namespace Unity.Cecil.Visitor
{
    public static class VisitorExtensions
    {
        public static void Accept(this AssemblyDefinition assembly, Visitor visitor)
        {
            visitor.Start(assembly);
        }
    }
}

/*
 * Gets the IL body of the method whose definition is the visitor context's parent.
 */
using Mono.Cecil;
using Mono.Cecil.Cil;
using Unity.Cecil.Visitor;

namespace AssemblyUpdater.Extensions
{
    public static class ContextExtensions
    {
        public static MethodBody AsMethodBody(this Context self)
        {
            return ((MethodDefinition)self.Parent.Data).Body;
        }
    }
}

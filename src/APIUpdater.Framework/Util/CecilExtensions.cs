using System.IO;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace APIUpdater.Framework.Util
{
    public static partial class CecilExtensions
    {
        /// <summary>
        /// Example: for "a.dll", either "a.pdb" or "a.dll.mdb" must exist. Otherwise this returns
        /// null and Cecil reads no symbols.
        /// </summary>
        public static ISymbolReaderProvider SymbolReaderProviderFor(string assemblyPath)
        {
            var hasSymbols = File.Exists(Path.ChangeExtension(assemblyPath, ".pdb")) || File.Exists(assemblyPath + ".mdb");
            return hasSymbols ? new DefaultSymbolReaderProvider(false) : null;
        }

        // Points the branches to `replaced` (a call rewritten in place) at what now stands after `previous`,
        // the instruction before it (null: at the body's start), so that no jump skips code put before the call.
        public static void RedirectBranches(this MethodBody body, Instruction replaced, Instruction previous)
        {
            var first = previous == null ? body.Instructions[0] : previous.Next;
            foreach (var instruction in body.Instructions)
            {
                // Single branch targets are replaced, and switch target arrays are edited in
                // place.
                if (instruction.Operand == replaced)
                    instruction.Operand = first;
                else if (instruction.Operand is Instruction[] targets)
                    for (var i = 0; i < targets.Length; i++)
                        targets[i] = targets[i] == replaced ? first : targets[i];
            }
        }
    }
}

using System.IO;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace APIUpdater.Framework.Util
{
    public static partial class CecilExtensions
    {
        public static ISymbolReaderProvider SymbolReaderProviderFor(string assemblyPath)
        {
            var hasSymbols = File.Exists(Path.ChangeExtension(assemblyPath, ".pdb")) || File.Exists(assemblyPath + ".mdb");
            return hasSymbols ? new DefaultSymbolReaderProvider(false) : null;
        }
    }
}

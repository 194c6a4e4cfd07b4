/*
 * Unquote trims a value and strips one pair of surrounding double quotes, so ' "a b" ' gives 'a
 * b'. HasRelatedDebugSymbolsFile asks CecilExtensions.SymbolReaderProviderFor for a symbol reader
 * provider for the assembly path.
 */
namespace APIUpdater.Framework.Util
{
    public static class PathExtensions
    {
        public static string Unquote(this string value)
        {
            var trimmed = value.Trim();
            if (trimmed.Length >= 2 && trimmed[0] == '"' && trimmed[trimmed.Length - 1] == '"')
                return trimmed.Substring(1, trimmed.Length - 2);

            return trimmed;
        }

        public static bool HasRelatedDebugSymbolsFile(this string assemblyPath)
        {
            return CecilExtensions.SymbolReaderProviderFor(assemblyPath) != null;
        }
    }
}

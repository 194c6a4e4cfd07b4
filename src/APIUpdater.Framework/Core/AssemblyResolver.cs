using APIUpdater.Framework.Log;
using Mono.Cecil;

namespace APIUpdater.Framework.Core
{
    /// <summary>
    /// Resolves the assemblies that the updated assembly and the configuration providers reference,
    /// from the search folders it is given; logs and answers null for one it cannot find.
    /// </summary>
    public class AssemblyResolver : DefaultAssemblyResolver
    {
        private readonly IAPIUpdaterListener listener;

        public AssemblyResolver(IAPIUpdaterListener listener)
        {
            this.listener = listener ?? LoggingService.DefaultListener;
        }

        public override AssemblyDefinition Resolve(AssemblyNameReference name)
        {
            try
            {
                return base.Resolve(name);
            }
            catch (AssemblyResolutionException)
            {
                listener.Log(LogLevel.Warning, "Could not resolve assembly '{0}'.", name.FullName);
                return null;
            }
        }
    }
}

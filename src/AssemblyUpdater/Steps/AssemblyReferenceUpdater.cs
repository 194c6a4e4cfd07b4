/*
 * Redirects references to assemblies named in the configuration's replacement list so they point
 * at each entry's target assembly. Visit repoints every type reference scoped to a matching
 * assembly. Apply, after running the base step, replaces each matched entry in the main module's
 * assembly reference list with its target, adding a target only once even when several sources map
 * to it.
 */
using AssemblyUpdater.Core;
using System.Linq;
using Unity.Cecil.Visitor;
using Mono.Cecil;

namespace AssemblyUpdater.Steps
{
    public class AssemblyReferenceUpdater : AssemblyUpdaterStepBase
    {
        public override void Apply(AssemblyUpdaterContext context)
        {
            if (context.Assembly == null)
            {
                return;
            }

            base.Apply(context);

            var moduleAssemblyRefs = context.Assembly.MainModule.AssemblyReferences;
            // ToArray takes a snapshot first, because the loop below removes items from the same
            // collection this query reads.
            var toUpdate = moduleAssemblyRefs.Select(asmRef => new { AssemblyRef = asmRef, Config = MatchingConfigurationFor(asmRef)})
                .Where(candidate => candidate.Config != null)
                .ToArray();

            if (!toUpdate.Any())
            {
                return;
            }

            // Set only when at least one reference matched, so assemblies with nothing to redirect
            // are left unflagged.
            context.RequireUpdate = true;

            foreach (var update in toUpdate)
            {
                moduleAssemblyRefs.Remove(update.AssemblyRef);
                if (!moduleAssemblyRefs.Contains(update.Config.Target))
                {
                    moduleAssemblyRefs.Add(update.Config.Target);
                }
            }
        }

        protected override void Visit(TypeReference typeReference, Context context)
        {
            // Types defined in this module or in a module reference have a scope that is not an
            // assembly and are skipped.
            var assemblyRef = typeReference.Scope as AssemblyNameReference;
            if (assemblyRef == null)
            {
                return;
            }

            var match = MatchingConfigurationFor(assemblyRef);
            if (match == null)
            {
                return;
            }

            match.Target.Version = assemblyRef.Version; // preserve the version of the target being replaced
            updateContext.Listener.Log(APIUpdater.Framework.Log.LogLevel.Verbose, string.Format("Assembly reference `{0}` replaced with reference `{1}` in `{2}`", typeReference.Scope, match.Target, updateContext.AssemblyPath));
            typeReference.Scope = match.Target;
        }

        APIUpdater.Framework.Configuration.AssemblyReferenceUpdateConfig MatchingConfigurationFor(AssemblyNameReference assembly)
        {
            if (assembly == null)
            {
                return null; // no op
            }
            // SingleOrDefault throws if more than one configured source matches the name, so the
            // sources must not overlap.
            return updateContext.Configuration.AssembliesToReplace.SingleOrDefault(c => c.Source.IsMatch(assembly.Name));
        }
    }
}

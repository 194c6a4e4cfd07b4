/*
 * Removes from an assembly's main module each assembly reference that no visited type reference
 * points at. Visiting a TypeReference records the full name of its assembly scope in _seen. When
 * the walk of an AssemblyDefinition finishes, each recorded name is logged and every module
 * assembly reference whose full name was not recorded is deleted.
 */
using System.Collections.Generic;
using System.Linq;
using APIUpdater.Framework;
using APIUpdater.Framework.Log;
using Mono.Cecil;
using Unity.Cecil.Visitor;

namespace AssemblyUpdater.Steps
{
    public class DanglingAssemblyReferenceRemover : Visitor
    {
        private readonly IAPIUpdaterListener _logger;

        /// <summary>
        /// Full names of the assemblies that visited type references point at; a reference survives
        /// only if its full name matches one of these exactly, so a different version or key token
        /// counts as unseen.
        /// </summary>
        ISet<string> _seen = new HashSet<string>();

        public DanglingAssemblyReferenceRemover(IAPIUpdaterListener logger) { _logger = logger; }

        // Override this because the base implementation switches on the type reference and
        // calls the wrong visitor method for GenericParameter sub-class, which causes an
        // infinite loop by iterating the types the generic type is constrained to over and
        // over again.
        protected override void Visit(GenericParameter genericParameter, Context context)
        {
            foreach (GenericParameterConstraint constraint in genericParameter.Constraints)
                Visit(constraint.ConstraintType, context.GenericParameter(genericParameter));
        }

        protected override void Visit(TypeReference typeReference, Context context)
        {
            // Types whose scope is a module are not recorded; only AssemblyNameReference scopes
            // count.
            if (typeReference.Scope is AssemblyNameReference scopeAssemblyNameReference && !_seen.Contains(scopeAssemblyNameReference.FullName))
                _seen.Add(scopeAssemblyNameReference.FullName);

            base.Visit(typeReference, context);
        }

        protected override void Visit(AssemblyDefinition assemblyDefinition, Context context)
        {
            foreach (CustomAttribute customAttribute in assemblyDefinition.CustomAttributes)
                Visit(customAttribute, context.Attribute(assemblyDefinition));


            base.Visit(assemblyDefinition, context);

            // This runs after the traversal, so _seen already holds every recorded name.
            foreach (var seen in _seen)
            {
                _logger.Log(LogLevel.Warning, "Type referencing '" + seen + "' found.");
            }

            // Walks backwards so RemoveAt(i) only shifts entries already checked; with three
            // references, removing index 1 leaves index 0, next in turn, where it was.
            for (int i = assemblyDefinition.MainModule.AssemblyReferences.Count - 1; i >= 0; i--)
            {
                if (!_seen.Contains(assemblyDefinition.MainModule.AssemblyReferences[i].FullName))
                {
                    _logger.Log(LogLevel.Info, "Removing '" + assemblyDefinition.MainModule.AssemblyReferences[i].FullName + "' from '" + assemblyDefinition.Name.Name + "' list of referenced assemblies (no type referencing this assembly was found).");
                    assemblyDefinition.MainModule.AssemblyReferences.RemoveAt(i);
                }
            }
        }
    }
}

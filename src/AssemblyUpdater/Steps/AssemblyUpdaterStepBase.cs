/*
 * Base class for update steps that walk an assembly with the Cecil visitor. Apply stores the
 * context in a field before visiting, and the protected helpers read that field, so Apply must run
 * first. Subclasses call ReportUpdateApplied to flag changes and ResolveResolvingScope to find the
 * scope a configured type should resolve in.
 */
using System;
using System.Reflection;
using APIUpdater.Framework;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Log;
using APIUpdater.Framework.Util;
using AssemblyUpdater.Core;
using AssemblyUpdater.Extensions;
using Mono.Cecil;
using Unity.Cecil.Visitor;

namespace AssemblyUpdater.Steps
{
  /// <summary>
  /// Recursively visits assembly as an IAssemblyVisitor and applies the update to the referencing assembly whenever IUpdateStepConfig.Matches returns true
  /// </summary>
  public class AssemblyUpdaterStepBase : Visitor, IAssemblyUpdaterStep
  {
    /// <summary>
    /// Null until Apply runs; every helper below dereferences it.
    /// </summary>
    protected AssemblyUpdaterContext updateContext;

    public virtual void Apply(AssemblyUpdaterContext context)
    {
      updateContext = context;
      updateContext.Assembly.Accept(this);
    }

    protected override void Visit(AssemblyDefinition assemblyDefinition, Context context)
    {
      base.Visit(assemblyDefinition, context);
      // Assembly-level custom attributes are visited explicitly after the base visit, each with an
      // attribute context for the assembly.
      foreach (var attribute in assemblyDefinition.CustomAttributes)
      {
        Visit(attribute, context.Attribute(assemblyDefinition));
      }
    }

    protected void ReportUpdateApplied(bool requiresAnotherPass = false)
    {
      updateContext.RequireUpdate = true;
      // OR-ed, so a later step that needs no further pass cannot clear a request made by an
      // earlier one.
      updateContext.RequiresAnotherPass |= requiresAnotherPass;
    }

    /// <summary>
    /// Returns the source scope when the spec names no defining assembly or a wildcard one. If
    /// resolution fails it logs, cancels the update and returns null, so callers must handle a null
    /// scope.
    /// </summary>
    protected IMetadataScope ResolveResolvingScope(TypeReferenceSpec target, IMetadataScope sourceScope)
    {
      if (!target.HasDefiningAssembly || target.IsWildcard(TypeReferenceSpec.TypeSubcomponent.Defining))
        return sourceScope;

      var definingAssemblyReference = AssemblyNameReference.Parse(target.DefiningAssembly);
      var resolved = updateContext.Assembly.MainModule.AssemblyResolver.Resolve(definingAssemblyReference);
      if (resolved == null)
      {
        updateContext.Listener.Log(LogLevel.Error, "Could not resolve assembly '{0}' referenced in configuration: {1}", target.DefiningAssembly, target);
        updateContext.Cancel = true;
      }

      return resolved?.MainModule;
    }

    protected TypeSystem TypeSystem { get { return updateContext.Assembly.MainModule.TypeSystem; } }


  }
}

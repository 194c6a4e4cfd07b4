/*
 * Rewrites type references throughout an assembly according to the configured type replacements,
 * as one updater step driven by the visitor base class. Each Visit override checks one place where
 * a type can appear (base type, field, return, property, parameter, local, generic argument or
 * constraint, instruction operand or modifier). It asks MatchingConfigurationFor for a rule,
 * builds the replacement with ApplyTypeReferenceUpdating, logs the old and new names and calls
 * ReportUpdateApplied with the rule's ForceUpdateRound flag. Rules are tried against the type
 * itself and then against each enclosing type, so a rule for an outer type also reaches its nested
 * types. Replacements are imported into the main module of the assembly held by updateContext.
 */
using System;
using System.Linq;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Log;
using APIUpdater.Framework.Util;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Unity.Cecil.Visitor;

namespace AssemblyUpdater.Steps
{
    public class TypeReferenceUpdater : AssemblyUpdaterStepBase
    {
        /// <summary>
        /// Only the base type is checked here, and a null BaseType yields no rule. The old name is
        /// captured before the assignment so the log shows both names, and children are visited
        /// afterwards whether or not anything changed.
        /// </summary>
        protected override void Visit(TypeDefinition typeDefinition, Context context)
        {
            var config = MatchingConfigurationFor(typeDefinition.BaseType);
            if (config != null)
            {
                var sourceTypeRefName = typeDefinition.BaseType.FullName;
                typeDefinition.BaseType = ApplyTypeReferenceUpdating(config, typeDefinition.BaseType);
                updateContext.Listener.Log(LogLevel.Info, "Type reference '{0}' replaced with '{1}' as base type of '{2}'.", sourceTypeRefName, typeDefinition.BaseType.FullName, typeDefinition.FullName);
                ReportUpdateApplied(config.ForceUpdateRound);
            }
            base.Visit(typeDefinition, context);
        }

        /// <summary>
        /// Two independent places on a field reference are checked, the declaring type and the
        /// field type, and each is replaced and reported on its own. Unlike the FieldDefinition
        /// case, the field type is matched as it is rather than by its element type.
        /// </summary>
        protected override void Visit(FieldReference fieldReference, Context context)
        {
            var config = MatchingConfigurationFor(fieldReference.DeclaringType);
            if (config != null)
            {
                var sourceTypeRefName = fieldReference.DeclaringType.FullName;
                fieldReference.DeclaringType = ApplyTypeReferenceUpdating(config, fieldReference.DeclaringType);
                updateContext.Listener.Log(LogLevel.Info, "Type reference '{0}' replaced with '{1}' in '{2}'.", sourceTypeRefName, fieldReference.DeclaringType.FullName, context.ReferenceSiteDetails());
                ReportUpdateApplied(config.ForceUpdateRound);
            }

            var fieldType = fieldReference.FieldType;
            config = MatchingConfigurationFor(fieldType);
            if (config != null)
            {
                var sourceTypeRefName = fieldType.FullName;
                fieldReference.FieldType = ApplyTypeReferenceUpdating(config, fieldType);
                updateContext.Listener.Log(LogLevel.Info, "Type reference '{0}' replaced with '{1}' in '{2}'.", sourceTypeRefName, fieldReference.FieldType.FullName, context.ReferenceSiteDetails());
                ReportUpdateApplied(config.ForceUpdateRound);
            }


            base.Visit(fieldReference, context);
        }

        /// <summary>
        /// The rule is looked up on the element type, so a field typed Foo[] matches a rule for
        /// Foo, while the full reference goes to ApplyTypeReferenceUpdating so the result can carry
        /// the same modifiers. After a replacement base.Visit is not called, so nothing beneath
        /// this field is visited by this step.
        /// </summary>
        protected override void Visit(FieldDefinition fieldDefinition, Context context)
        {
            var typeRef = fieldDefinition.FieldType;
            var config = MatchingConfigurationFor(typeRef.GetElementType());
            if (config == null)
            {
                base.Visit(fieldDefinition, context);
                return;
            }

            var sourceTypeRefName = fieldDefinition.FieldType.FullName;
            fieldDefinition.FieldType = ApplyTypeReferenceUpdating(config, typeRef);
            updateContext.Listener.Log(LogLevel.Info, "Type reference '{0}' replaced with '{1}' as the field type of '{2}'.", sourceTypeRefName, fieldDefinition.FieldType.FullName, fieldDefinition);

            ReportUpdateApplied(config.ForceUpdateRound);
        }

        /// <summary>
        /// Generic arguments are replaced in place by index, so the change is seen by everything
        /// holding this instance object. The instance's name is taken before the argument changes
        /// so the log shows the original. base.Visit is not called here.
        /// </summary>
        protected override void Visit(GenericInstanceType genericInstanceType, Context context)
        {
            for (var i = 0; i < genericInstanceType.GenericArguments.Count; i++)
            {
                var currentArg = genericInstanceType.GenericArguments[i];
                var config = MatchingConfigurationFor(currentArg);
                if (config != null)
                {
                    var typeRefName = genericInstanceType.GenericArguments[i].FullName;
                    var genericInstanceTypeRefName = genericInstanceType.ToString();
                    genericInstanceType.GenericArguments[i] = ApplyTypeReferenceUpdating(config, genericInstanceType.GenericArguments[i]);
                    updateContext.Listener.Log(LogLevel.Info, "Type reference '{0}' replaced with '{1}' as a generic parameter type in '{2}'.", typeRefName, genericInstanceType.GenericArguments[i].FullName, genericInstanceTypeRefName);
                    ReportUpdateApplied(config.ForceUpdateRound);
                }
            }
        }

        /// <summary>
        /// Children are visited first through base.Visit, then the return type is matched by its
        /// element type. The log call reads ReturnType before it is assigned, so it records the old
        /// name; keep that order.
        /// </summary>
        protected override void Visit(MethodDefinition methodDefinition, Context context)
        {
            base.Visit(methodDefinition, context);
            
            var config = MatchingConfigurationFor(methodDefinition.ReturnType.GetElementType());
            if (config == null)
                return;
            var updatedTypeReference = ApplyTypeReferenceUpdating(config, methodDefinition.ReturnType);
            
            updateContext.Listener.Log(LogLevel.Info, "Type reference '{0}' replaced with '{1}' as the return type of '{2}'.", methodDefinition.ReturnType.FullName, updatedTypeReference.FullName, methodDefinition.FullName);
            methodDefinition.ReturnType = updatedTypeReference;
            ReportUpdateApplied(config.ForceUpdateRound);
        }

        /// <summary>
        /// Generic method instances that are not definitions are only descended into, with no
        /// change to their return or declaring type here. Every other method reference has both
        /// checked before descending.
        /// </summary>
        protected override void Visit(MethodReference methodReference, Context context)
        {
            if (methodReference.IsGenericInstance && !methodReference.IsDefinition)
            {
                base.Visit(methodReference, context);
                return;
            }
            
            UpdateTypeReferencesInMethodReferences(methodReference, context);

            base.Visit(methodReference, context);
        }

        /// <summary>
        /// Function pointer signatures share the return and declaring type handling with method
        /// references through the generic helper.
        /// </summary>
        protected override void Visit(FunctionPointerType functionPointerType, Context context)
        {
            UpdateTypeReferencesInMethodReferences(functionPointerType, context);

            base.Visit(functionPointerType, context);
        }

        /// <summary>
        /// Same pattern as method return types: children are visited first, the property type is
        /// matched by its element type, and the old name is logged before assignment.
        /// </summary>
        protected override void Visit(PropertyDefinition propertyDefinition, Context context)
        {
            base.Visit(propertyDefinition, context);
            
            var config = MatchingConfigurationFor(propertyDefinition.PropertyType.GetElementType());
            if (config == null)
                return;
            var updatedTypeReference = ApplyTypeReferenceUpdating(config, propertyDefinition.PropertyType);
            
            updateContext.Listener.Log(LogLevel.Info, "Type reference '{0}' replaced with '{1}' as the property type of '{2}'.", propertyDefinition.PropertyType.FullName, updatedTypeReference.FullName, propertyDefinition);
            propertyDefinition.PropertyType = updatedTypeReference;
            ReportUpdateApplied(config.ForceUpdateRound);
        }
        
        /// <summary>
        /// As with fields, a replaced parameter is not visited further. The parameter's name and
        /// its method appear in the log.
        /// </summary>
        protected override void Visit(ParameterDefinition parameterDefinition, Context context)
        {
            var config = MatchingConfigurationFor(parameterDefinition.ParameterType.GetElementType());
            if (config == null)
            {
                base.Visit(parameterDefinition, context);
                return;
            }
            
            var updatedTypeReference = ApplyTypeReferenceUpdating(config, parameterDefinition.ParameterType);
            updateContext.Listener.Log(LogLevel.Info, "Type reference '{0}' replaced with '{1}' in '{2}' parameter type of {3}.", parameterDefinition.ParameterType.FullName, updatedTypeReference.FullName, parameterDefinition.Name, parameterDefinition.Method);
            parameterDefinition.ParameterType = updatedTypeReference;
            ReportUpdateApplied(config.ForceUpdateRound);
        }
        
        /// <summary>
        /// A replaced local variable is not visited further. The site comes from
        /// context.ReferenceSiteDetails because the variable itself carries no name here.
        /// </summary>
        protected override void Visit(VariableDefinition variableDefinition, Context context)
        {
            var config = MatchingConfigurationFor(variableDefinition.VariableType.GetElementType());
            if (config == null)
            {
                base.Visit(variableDefinition, context);
                return;
            }
            
            var updatedTypeReference = ApplyTypeReferenceUpdating(config, variableDefinition.VariableType);
            updateContext.Listener.Log(LogLevel.Info, "Type reference '{0}' replaced with '{1}' as type of local variable in '{2}'.", variableDefinition.VariableType.FullName, updatedTypeReference.FullName, context.ReferenceSiteDetails());
            variableDefinition.VariableType = updatedTypeReference;
            ReportUpdateApplied(config.ForceUpdateRound);
        }

        /// <summary>
        /// Each constraint type is matched directly, not by element type, and replaced in place.
        /// The owner's readable name is used in the log, and base.Visit is not called.
        /// </summary>
        protected override void Visit(GenericParameter genericParameter, Context context)
        {
            for (var i = 0; i < genericParameter.Constraints.Count; i++)
            {
                var config = MatchingConfigurationFor(genericParameter.Constraints[i].ConstraintType);
                if (config != null)
                {
                    var updatedTypeReference = ApplyTypeReferenceUpdating(config, genericParameter.Constraints[i].ConstraintType);
                    updateContext.Listener.Log(LogLevel.Info, "Type reference '{0}' replaced with '{1}' in generic constraint of '{2}'.", genericParameter.Constraints[i].ConstraintType.FullName, updatedTypeReference.FullName, genericParameter.Owner.HumanReadableName());
                    genericParameter.Constraints[i].ConstraintType = updatedTypeReference;
                    ReportUpdateApplied(config.ForceUpdateRound);
                }
            }
        }

        /// <summary>
        /// Only two roles lead to a replacement. One is an instruction operand, where context.Data
        /// is the Instruction; the other is CustomAttributeArgumentType, where Data must be a
        /// required or optional modifier type. The lookup and ApplyTypeReferenceUpdating run before
        /// the role check, so for any other role the replacement is built and then dropped without
        /// logging or reporting.
        /// </summary>
        protected override void Visit(TypeReference typeReference, Context context)
        {
            var config = MatchingConfigurationFor(typeReference);
            if (config == null)
                return;

            var updatedTypeReference = ApplyTypeReferenceUpdating(config, typeReference);
            switch (context.Role)
            {
                case Role.Instruction:
                    ((Instruction)context.Data).Operand = updatedTypeReference;
                    break;
                case Role.CustomAttributeArgumentType:
                    if (context.Data is RequiredModifierType requiredModifierType)
                    {
                        requiredModifierType.ModifierType = updatedTypeReference;
                        break;
                    }
                    if (context.Data is OptionalModifierType optionalModifierType)
                    {
                        optionalModifierType.ModifierType = updatedTypeReference;
                        break;
                    }
                    // Any other Data under this role is raised as an error rather than skipped.
                    throw new ArgumentException("Expected either RequiredModifierType or OptionalModifierType");
                default:
                    return;
            }
            updateContext.Listener.Log(LogLevel.Info, "Type reference '{0}' replaced with '{1}' in '{2}'.", typeReference.FullName, updatedTypeReference.FullName, context.ReferenceSiteDetails());
            ReportUpdateApplied(config.ForceUpdateRound);
        }

        /// <summary>
        /// Builds the replacement for one reference from the rule's target spec.
        /// ResolveResolvingScope picks the scope for the lookup from the target and the original
        /// reference's scope; the target is then created in the original's module and resolved to
        /// its definition.
        /// </summary>
        private TypeReference ApplyTypeReferenceUpdating(TypeReferenceUpdateConfig config, TypeReference typeReference)
        {
            var resolvingScopeToUse = ResolveResolvingScope(config.Target, typeReference.Scope);

            var type = config.Target.AsTypeReference(typeReference.Module, resolvingScopeToUse).Resolve();
            // When the target cannot be resolved, the error is logged and the original reference
            // is returned, so the caller's assignment leaves the member's type as it was.
            if (type == null)
            {
                updateContext.Listener.Log(LogLevel.Error, "Failed to resolve type '{0}' referenced in configuration: {1}", typeReference, config);
                return typeReference;
            }

            // The resolved definition is imported into the main module of the assembly being
            // updated, so the reference is usable there, and is then given the same type modifiers
            // as the reference it replaces.
            return updateContext.Assembly.MainModule.ImportReference(type).WithSameTypeModifiersAs(typeReference);
        }

        /// <summary>
        /// The constraint to MemberReference and IMethodSignature lets both MethodReference and
        /// FunctionPointerType use this helper. The return type and the declaring type are each
        /// matched directly, not by element type, and each replacement is logged and reported
        /// separately. A null declaring type yields no rule.
        /// </summary>
        private void UpdateTypeReferencesInMethodReferences<T>(T methodReference, Context context) where T : MemberReference, IMethodSignature
        {
            var config = MatchingConfigurationFor(methodReference.ReturnType);
            if (config != null)
            {
                var updatedTypeReference = ApplyTypeReferenceUpdating(config, methodReference.ReturnType);
                updateContext.Listener.Log(LogLevel.Info, "Type reference '{0}' replaced with '{1}' as return type of '{2}' in '{3}'.", methodReference.ReturnType.FullName, updatedTypeReference.FullName, methodReference, context.ReferenceSiteDetails());
                methodReference.ReturnType = updatedTypeReference;
                ReportUpdateApplied(config.ForceUpdateRound);
            }
            
            config = MatchingConfigurationFor(methodReference.DeclaringType);
            if (config != null)
            {
                var updatedTypeReference = ApplyTypeReferenceUpdating(config, methodReference.DeclaringType);
                updateContext.Listener.Log(LogLevel.Info, "Type reference '{0}' replaced with '{1}' as the declaring type of '{2}' in '{3}'.", methodReference.DeclaringType.FullName, updatedTypeReference.FullName, methodReference, context.ReferenceSiteDetails());
                methodReference.DeclaringType = updatedTypeReference;
                ReportUpdateApplied(config.ForceUpdateRound);
            }
        }

        /// <summary>
        /// Tries the type, then each enclosing type outward, against TypesToReplace.
        /// SingleOrDefault throws if more than one rule matches at the same level. A match on the
        /// type itself returns the configured rule unchanged; a match on an enclosing type yields a
        /// new rule whose source and target have the spec one level inside the match appended.
        /// </summary>
        private TypeReferenceUpdateConfig MatchingConfigurationFor(TypeReference type)
        {
            if (type == null)
                return null;

            // other walks the spec chain in step with type, and lastOther trails one level behind
            // it. declaringType keeps the starting type so the loop can tell whether the match
            // happened on the type itself.
            var lastOther = type.AsReferenceSpec();
            var other = lastOther;
            var declaringType = type;
            while (type != null)
            {
                var config = updateContext.Configuration.TypesToReplace.SingleOrDefault(c => c.Source.Matches(other));
                if (config != null)
                {
                    // Cutting lastOther from its enclosing specs lets Concat hang it under the
                    // rule's source and target. Example: for Outer/Inner with a rule from Outer to
                    // NewOuter, the first pass finds nothing for Inner. The second pass matches
                    // Outer with lastOther being Inner, giving a rule from Outer/Inner to
                    // NewOuter/Inner.
                    lastOther.DeclaringType = null;
                    return declaringType != type ? new TypeReferenceUpdateConfig(Concat(config.Source, lastOther), Concat(config.Target, lastOther)) : config;
                }

                // The loop ends once no enclosing type is left, and the method then returns null.
                type = type.DeclaringType;
                lastOther = other;
                other = other.DeclaringType;
            }

            return null;
        }

        /// <summary>
        /// Builds a spec from remainder, walks to its outermost declaring spec and attaches a spec
        /// built from root above it, so the result reads root followed by remainder. Example: root
        /// NewOuter and remainder Inner give NewOuter/Inner.
        /// </summary>
        private TypeReferenceSpec Concat(TypeReferenceSpec root, TypeReferenceSpec remainder)
        {
            var newConfigSource = new TypeReferenceSpec(remainder);
            var declaringType = newConfigSource;
            while (declaringType.HasDeclaringType)
                declaringType = declaringType.DeclaringType;

            declaringType.DeclaringType = new TypeReferenceSpec(root);
            return newConfigSource;
        }
    }
}

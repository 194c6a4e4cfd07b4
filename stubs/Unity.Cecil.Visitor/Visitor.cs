// Stand-in for the engine maker's Unity.Cecil.Visitor library, written for this project.

using Mono.Cecil;
using Mono.Cecil.Cil;

namespace Unity.Cecil.Visitor
{
    // Reaches every type reference in an assembly's modules; overrides that call base walk on.
    public class Visitor
    {
        internal void Start(AssemblyDefinition assembly)
        {
            Visit(assembly, new Context(null, assembly, Role.None));
        }

        // Not the assembly's own attributes. Every type, nested or not, hangs off the root, so an
        // instruction's Parent.Data is its method and Parent.Parent.Parent.Data the assembly.
        protected virtual void Visit(AssemblyDefinition assembly, Context context)
        {
            foreach (var module in assembly.Modules)
            {
                VisitAttributes(module, context);
                foreach (var type in module.GetTypes())
                    Visit(type, context.Child(type));
            }
        }

        protected virtual void Visit(TypeDefinition type, Context context)
        {
            VisitAttributes(type, context);
            VisitGenericParameters(type, context);
            VisitTypeReference(type.BaseType, context);
            foreach (var implementation in type.Interfaces)
            {
                VisitTypeReference(implementation.InterfaceType, context.Child(implementation));
                VisitAttributes(implementation, context);
            }

            foreach (var field in type.Fields)
                Visit(field, context.Child(field));
            foreach (var method in type.Methods)
                Visit(method, context.Child(method));
            foreach (var property in type.Properties)
                Visit(property, context.Child(property));
            foreach (var @event in type.Events)
                Visit(@event, context.Child(@event));
        }

        protected virtual void Visit(FieldDefinition field, Context context)
        {
            VisitAttributes(field, context);
            VisitTypeReference(field.FieldType, context);
        }

        protected virtual void Visit(MethodDefinition method, Context context)
        {
            VisitAttributes(method, context);
            VisitGenericParameters(method, context);
            VisitAttributes(method.MethodReturnType, context);
            foreach (var parameter in method.Parameters)
                VisitAttributes(parameter, context);
            VisitSignature(method, context);
            foreach (var overridden in method.Overrides)
                Visit(overridden, context);
            if (!method.HasBody)
                return;

            foreach (var variable in method.Body.Variables)
                Visit(variable, context.Child(variable));
            foreach (var instruction in method.Body.Instructions)
            {
                switch (instruction.Operand)
                {
                    case TypeReference type:
                        VisitTypeReference(type, context.Child(instruction, Role.Instruction));
                        break;
                    case MethodReference callee:
                        Visit(callee, context.Child(instruction, Role.MethodReferenceInvoke));
                        break;
                    case FieldReference field:
                        Visit(field, context.Child(instruction, Role.Instruction));
                        break;
                    case CallSite callSite:
                        VisitSignature(callSite, context.Child(instruction));
                        break;
                }
            }

            foreach (var handler in method.Body.ExceptionHandlers)
                VisitTypeReference(handler.CatchType, context.Child(handler));
        }

        protected virtual void Visit(PropertyDefinition property, Context context)
        {
            VisitTypeReference(property.PropertyType, context.ReturnType(property));
            VisitAttributes(property, context);
        }

        protected virtual void Visit(EventDefinition @event, Context context)
        {
            VisitTypeReference(@event.EventType, context.ReturnType(@event));
            VisitAttributes(@event, context);
        }

        protected virtual void Visit(ParameterDefinition parameter, Context context)
        {
            VisitTypeReference(parameter.ParameterType, context);
        }

        protected virtual void Visit(VariableDefinition variable, Context context)
        {
            VisitTypeReference(variable.VariableType, context);
        }

        // context.Data is the attribute's owner.
        protected virtual void Visit(CustomAttribute attribute, Context context)
        {
            var attributeContext = context.Child(attribute);
            Visit(attribute.Constructor, attributeContext);
            foreach (var argument in attribute.ConstructorArguments)
                VisitArgument(argument, attributeContext);
            foreach (var named in attribute.Fields)
                VisitArgument(named.Argument, attributeContext);
            foreach (var named in attribute.Properties)
                VisitArgument(named.Argument, attributeContext);
        }

        protected virtual void Visit(TypeReference type, Context context)
        {
            if (type.DeclaringType != null)
                VisitTypeReference(type.DeclaringType, context.Child(type));
        }

        protected virtual void Visit(GenericInstanceType instance, Context context)
        {
            VisitTypeReference(instance.ElementType, context);
            VisitArguments(instance, context);
        }

        protected virtual void Visit(GenericParameter genericParameter, Context context)
        {
            foreach (var constraint in genericParameter.Constraints)
                VisitTypeReference(constraint.ConstraintType, context.GenericParameter(genericParameter));
        }

        protected virtual void Visit(FunctionPointerType functionPointer, Context context)
        {
            VisitSignature(functionPointer, context.Child(functionPointer));
        }

        protected virtual void Visit(MethodReference method, Context context)
        {
            var methodContext = context.Child(method);
            if (method is GenericInstanceMethod instance)
            {
                VisitArguments(instance, context);
                Visit(instance.ElementMethod, methodContext);
                return;
            }

            VisitTypeReference(method.DeclaringType, methodContext);
            VisitSignature(method, methodContext);
        }

        protected virtual void Visit(FieldReference field, Context context)
        {
            var fieldContext = context.Child(field);
            VisitTypeReference(field.DeclaringType, fieldContext);
            VisitTypeReference(field.FieldType, fieldContext);
        }

        protected void VisitTypeReference(TypeReference type, Context context)
        {
            VisitTypeReference(type, context, false);
        }

        // A generic parameter met in a generic argument is not walked into: `where T : IComparable<T>` ends.
        void VisitTypeReference(TypeReference type, Context context, bool inArgument)
        {
            switch (type)
            {
                case null:
                    break;
                case GenericInstanceType instance:
                    Visit(instance, context);
                    break;
                case GenericParameter genericParameter:
                    if (!inArgument)
                        Visit(genericParameter, context);
                    break;
                case IModifierType modifier:
                    VisitTypeReference(modifier.ModifierType, context.Child(modifier, Role.CustomAttributeArgumentType), inArgument);
                    VisitTypeReference(modifier.ElementType, context, inArgument);
                    break;
                case FunctionPointerType functionPointer:
                    Visit(functionPointer, context);
                    break;
                case TypeSpecification specification:
                    VisitTypeReference(specification.ElementType, context, inArgument);
                    break;
                default:
                    Visit(type, context);
                    break;
            }
        }

        void VisitArguments(IGenericInstance instance, Context context)
        {
            foreach (var argument in instance.GenericArguments)
                VisitTypeReference(argument, context.Child(instance), true);
        }

        void VisitSignature(IMethodSignature signature, Context context)
        {
            VisitTypeReference(signature.ReturnType, context.ReturnType(signature.MethodReturnType));
            foreach (var parameter in signature.Parameters)
                Visit(parameter, context.Child(parameter));
        }

        void VisitGenericParameters(IGenericParameterProvider owner, Context context)
        {
            foreach (var genericParameter in owner.GenericParameters)
            {
                Visit(genericParameter, context);
                VisitAttributes(genericParameter, context);
                foreach (var constraint in genericParameter.Constraints)
                    VisitAttributes(constraint, context);
            }
        }

        void VisitAttributes(ICustomAttributeProvider provider, Context context)
        {
            if (!provider.HasCustomAttributes)
                return;
            foreach (var attribute in provider.CustomAttributes)
                Visit(attribute, context.Attribute(provider));
        }

        void VisitArgument(CustomAttributeArgument argument, Context context)
        {
            VisitTypeReference(argument.Type, context);
            if (argument.Value is TypeReference type)
                VisitTypeReference(type, context);
            else if (argument.Value is CustomAttributeArgument boxed)
                VisitArgument(boxed, context);
            else if (argument.Value is CustomAttributeArgument[] elements)
                foreach (var element in elements)
                    VisitArgument(element, context);
        }
    }
}

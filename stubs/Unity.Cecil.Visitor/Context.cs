// Stand-in for the engine maker's Unity.Cecil.Visitor library, written for this project.

using Mono.Cecil;

namespace Unity.Cecil.Visitor
{
    // Data holds what is visited; Parent is the holder's context. The root holds the assembly.
    public class Context
    {
        internal Context(Context parent, object data, Role role)
        {
            Parent = parent;
            Data = data;
            Role = role;
        }

        public object Data { get; }

        public Context Parent { get; }

        public Role Role { get; }

        public Context Attribute(ICustomAttributeProvider provider)
        {
            return Child(provider);
        }

        public Context GenericParameter(GenericParameter genericParameter)
        {
            return Child(genericParameter);
        }

        public Context ReturnType(object owner)
        {
            return Child(owner);
        }

        internal Context Child(object data, Role role = Role.None)
        {
            return new Context(this, data, role);
        }
    }
}

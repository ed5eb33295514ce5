// Stand-in for MagicOnion's IgnoreAttribute and MagicOnionClientGenerationAttribute, written for this project.
using System;

namespace MagicOnion
{
    // Marks a type the client generator skips.
    [AttributeUsage(AttributeTargets.Interface | AttributeTargets.Class | AttributeTargets.Method)]
    public class IgnoreAttribute : Attribute
    {
    }
}

namespace MagicOnion.Client
{
    // Marks the class that holds the generated clients of the given service and hub interfaces.
    [AttributeUsage(AttributeTargets.Class)]
    public class MagicOnionClientGenerationAttribute : Attribute
    {
        public Type[] TypesContainedInTargetAssembly { get; }

        public MagicOnionClientGenerationAttribute(params Type[] typesContainedInTargetAssembly)
        {
            TypesContainedInTargetAssembly = typesContainedInTargetAssembly;
        }
    }
}

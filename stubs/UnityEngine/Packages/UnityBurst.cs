// Stand-in for Unity's BurstCompileAttribute (Unity.Burst): a no-op marker, as there is no Burst compiler here.
using System;

namespace Unity.Burst
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Assembly)]
    public class BurstCompileAttribute : Attribute
    {
    }
}

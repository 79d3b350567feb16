// Stand-in for Unity's UnsafeUtility (Unity.Collections.LowLevel.Unsafe): raw copies of structs to and from unmanaged memory.
namespace Unity.Collections.LowLevel.Unsafe
{
    public static unsafe class UnsafeUtility
    {
        public static int SizeOf<T>() where T : struct => System.Runtime.CompilerServices.Unsafe.SizeOf<T>();

        public static void CopyStructureToPtr<T>(ref T input, void* ptr) where T : struct
        {
            System.Runtime.CompilerServices.Unsafe.Write(ptr, input);
        }

        public static void CopyPtrToStructure<T>(void* ptr, out T output) where T : struct
        {
            output = System.Runtime.CompilerServices.Unsafe.Read<T>(ptr);
        }
    }
}

/*
 * Keeps two unmanaged copies of a struct and alternates between them by frame parity, so native
 * code can read this frame's buffer while last frame's stays intact.
 */
using System.Runtime.InteropServices;
using UnityEngine;
using Unity.Collections.LowLevel.Unsafe;

namespace LANTALOR.Common.Native
{
	public class NativeStructs<TData> : System.IDisposable where TData : struct
	{
		public unsafe void SetData(ref TData data)
		{
			// Even frames write slot 0 and odd frames slot 1, and GetPointer in the same frame
			// returns this same slot.
			UnsafeUtility.CopyStructureToPtr(ref data, _nativePointers[Time.frameCount & 1].ToPointer());
		}

		public nint GetPointer()
		{
			return _nativePointers[Time.frameCount & 1];
		}

		public void Dispose()
		{
			for (var i = 0; i < _nativePointers.Length; i++)
			{
				if (_nativePointers[i] == System.IntPtr.Zero) return;
				Marshal.FreeHGlobal(_nativePointers[i]);
				_nativePointers[i] = System.IntPtr.Zero;
			}
		}

		private readonly nint[] _nativePointers = new nint[] { Marshal.AllocHGlobal(Marshal.SizeOf(typeof(TData))), Marshal.AllocHGlobal(Marshal.SizeOf(typeof(TData))) };
	}
}

/*
 * Keeps a window's native callback table next to its handle in unmanaged memory: @new takes a
 * block from Marshal.AllocHGlobal, ConstructCallbackHelper zeroes it and stores the handle, and
 * delete hands it back to Marshal.FreeHGlobal.
 */
namespace Ixtelin.RIG
{
    using System;
    using System.Runtime.InteropServices;

    internal unsafe struct CallbackHelper
    {
        public IIGL_Callbacks m_callbacks;
        public HWND__* m_hwnd;
    }

    internal static unsafe partial class NativeMethods
    {
        public static void* @new(long size) => Marshal.AllocHGlobal(new IntPtr(size)).ToPointer();

        public static void delete(void* pointer, long size) => Marshal.FreeHGlobal(new IntPtr(pointer));

        public static CallbackHelper* ConstructCallbackHelper(CallbackHelper* helper, HWND__* hwnd)
        {
            *helper = default(CallbackHelper);
            helper->m_hwnd = hwnd;
            return helper;
        }
    }
}

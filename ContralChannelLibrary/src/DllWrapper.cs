/*
 * Loads a native library by name through Kernel32's LoadLibrary, GetProcAddress and FreeLibrary,
 * and hands out managed delegates for its exports. Init must run before GetFunctionAddress. The
 * handle stays zero until then, or when loading fails, and lookups then return null. Finit and
 * Dispose free the library and zero the handle, so a second call does nothing.
 */
using System;
using System.Runtime.InteropServices;

namespace ContralChannelLibrary
{
    internal class DllWrapper : IDisposable
    {
        private IntPtr dllHnd;

        [DllImport("Kernel32", EntryPoint = "GetProcAddress")]
        public static extern IntPtr GetProcAddress(IntPtr handle, string funcname);

        [DllImport("Kernel32", EntryPoint = "LoadLibrary")]
        public static extern IntPtr LoadLibrary(string name);

        [DllImport("Kernel32", EntryPoint = "FreeLibrary")]
        public static extern IntPtr FreeLibrary(IntPtr handle);

        public DllWrapper()
        {
        }

        public void Init(string moduleName)
        {
            try
            {
                dllHnd = LoadLibrary(moduleName);
            }
            catch (Exception ex)
            {
                Log.Instance().Error("DllWrapper:Finit", ex.Message);
                dllHnd = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Wraps the export pointer with Marshal.GetDelegateForFunctionPointer using delegate type
        /// t. A missing export gives a zero pointer, which makes that call throw; the exception is
        /// logged and null returned.
        /// </summary>
        public Delegate GetFunctionAddress(string functionName, Type t)
        {
            try
            {
                if (dllHnd == IntPtr.Zero)
                {
                    return null;
                }
                IntPtr p = GetProcAddress(dllHnd, functionName);
                return Marshal.GetDelegateForFunctionPointer(p, t);
            }
            catch (Exception ex)
            {
                Log.Instance().Error("DllWrapper:GetFunctionAddress", ex.Message);
                return null;
            }
        }

        public void Finit()
        {
            try
            {
                if (dllHnd != IntPtr.Zero)
                {
                    FreeLibrary(dllHnd);
                    dllHnd = IntPtr.Zero;
                }
            }
            catch (Exception ex)
            {
                Log.Instance().Error("DllWrapper:Finit", ex.Message);
            }
        }

        public void Dispose()
        {
            Finit();
        }
    }
}

using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace EvneLio.Utilities
{
    /// <summary>
    /// Reads the type of a COM object from its IDispatch type information.
    /// </summary>
    public static class DispatchUtility
    {
        private const int LOCALE_SYSTEM_DEFAULT = 0x0800;

        /// <summary>
        /// The object's type, or null (or an exception when throwIfNotFound) when it has no IDispatch
        /// type information.
        /// </summary>
        public static Type GetType(object obj, bool throwIfNotFound)
        {
            if (obj is IDispatch dispatch && dispatch.GetTypeInfoCount(out int count) == 0 && count > 0)
            {
                dispatch.GetTypeInfo(0, LOCALE_SYSTEM_DEFAULT, out ITypeInfo typeInfo);
                IntPtr unknown = Marshal.GetIUnknownForObject(typeInfo);
                try
                {
                    return Marshal.GetTypeForITypeInfo(unknown);
                }
                finally
                {
                    Marshal.Release(unknown);
                }
            }

            if (throwIfNotFound)
                throw new InvalidCastException("The object has no IDispatch type information.");
            return null;
        }

        [ComImport, Guid("00020400-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IDispatch
        {
            [PreserveSig]
            int GetTypeInfoCount(out int count);

            void GetTypeInfo(int index, int lcid, out ITypeInfo typeInfo);
        }
    }
}

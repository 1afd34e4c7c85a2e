/*
 * Declares a COM interface, identified by its GUID, through which managed code writes log text,
 * reads and writes named string properties, and resolves string ids, with every string marshaled
 * as a BSTR.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace EvneLio.ManagedCustomActions.SuiteExtension.Interop
{
    /// <summary>
    /// TypeIdentifier combined with this GUID makes the local declaration type-equivalent to any
    /// same-GUID interface, so no separate interop assembly is needed.
    /// </summary>
    [Guid("BAFAEAED-08C6-4679-B94E-487A4D89DE63")]
    [ComImport]
    [TypeIdentifier]
    public interface ISuiteExtension
    {
        [DispId(2)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        void LogInfo([In][MarshalAs(UnmanagedType.BStr)] string bstr);
        /// <summary>
        /// IndexerName exposes the indexer as a member named Property, and its getter and setter
        /// share dispatch id 3.
        /// </summary>
        [DispId(3)]
        [IndexerName("Property")]
        string this[[In][MarshalAs(UnmanagedType.BStr)] string bstrName] { [DispId(3)][MethodImpl(MethodImplOptions.InternalCall)][return: MarshalAs(UnmanagedType.BStr)] get; [DispId(3)][MethodImpl(MethodImplOptions.InternalCall)][param: In][param: MarshalAs(UnmanagedType.BStr)] set; }
        [DispId(5)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string ResolveString([In][MarshalAs(UnmanagedType.BStr)] string bstrStringId);
    }
}

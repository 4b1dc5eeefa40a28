/*
 * Declares three COM interfaces, each with a fixed GUID and based on IUnknown, so managed code can
 * implement or call them for binding-window lookup, HTTP security prompts and service queries.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;

namespace QuaviBex
{
    [ComImport]
    [ComVisible(true), Guid("79eac9d5-bafa-11ce-8c82-00aa004ba90b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IWindowForBindingUI
    {
        [PreserveSig]
        [return: MarshalAs(UnmanagedType.I4)]
        int GetWindow([In] ref Guid rguidReason, [In, Out] ref IntPtr phwnd);
    }

    [ComImport]
    [ComVisible(true), Guid("79eac9d7-bafa-11ce-8c82-00aa004ba90b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IHttpSecurity
    {
        /// <summary>
        /// GetWindow is declared again before OnSecurityProblem because COM calls methods by vtable
        /// slot, so the methods must stay in native order.
        /// </summary>
        [PreserveSig]
        [return: MarshalAs(UnmanagedType.I4)]
        int GetWindow([In] ref Guid rguidReason, [In, Out] ref IntPtr phwnd);
        [PreserveSig]
        int OnSecurityProblem([In, MarshalAs(UnmanagedType.U4)] uint dwProblem);
    }

    [ComImport]
    [Guid("6D5140C1-7436-11CE-8034-00AA006009FA")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface UCOMIServiceProvider
    {
        /// <summary>
        /// PreserveSig returns the HRESULT as an int instead of throwing an exception, and
        /// ppvObject receives a raw interface pointer.
        /// </summary>
        [PreserveSig]
        [return: MarshalAs(UnmanagedType.I4)]
        int QueryService([In] ref Guid guidService, [In] ref Guid riid, out IntPtr ppvObject);
    }

}

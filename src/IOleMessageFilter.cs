/*
 * Declares the COM message-filter interface with its fixed ID, so the form can be passed to
 * CoRegisterMessageFilter. PreserveSig makes each method return its raw integer code.
 */
using System;
using System.Runtime.InteropServices;

namespace BridaTix
{
    [ComImport(), Guid("00000016-0000-0000-C000-000000000046"),
    InterfaceTypeAttribute(ComInterfaceType.InterfaceIsIUnknown)]
    interface IOleMessageFilter
    {
        [PreserveSig]
        int HandleInComingCall(int dwCallType, System.IntPtr hTaskCaller, int
        dwTickCount, System.IntPtr lpInterfaceInfo);

        [PreserveSig]
        int RetryRejectedCall(System.IntPtr hTaskCallee, int dwTickCount,
        int dwRejectType);

        [PreserveSig]
        int MessagePending(System.IntPtr hTaskCallee, int dwTickCount, int
        dwPendingType);
    }
}

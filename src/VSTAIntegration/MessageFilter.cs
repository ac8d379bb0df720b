using System;
using System.Runtime.InteropServices;

namespace VstaIntegration
{
    [ComImport]
    [Guid("00000016-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IOleMessageFilter
    {
        [PreserveSig]
        int HandleInComingCall(int dwCallType, IntPtr hTaskCaller, int dwTickCount, IntPtr lpInterfaceInfo);

        [PreserveSig]
        int RetryRejectedCall(IntPtr hTaskCallee, int dwTickCount, int dwRejectType);

        [PreserveSig]
        int MessagePending(IntPtr hTaskCallee, int dwTickCount, int dwPendingType);
    }

    /// <summary>
    /// The COM message filter for calls into the IDE: a call the IDE rejects as busy is retried.
    /// Registered while it lives; ole32 exists only on Windows, so elsewhere nothing is registered.
    /// </summary>
    internal class MessageFilter : IOleMessageFilter, IDisposable
    {
        private const int SERVERCALL_ISHANDLED = 0;
        private const int SERVERCALL_RETRYLATER = 2;
        private const int PENDINGMSG_WAITDEFPROCESS = 2;
        private IOleMessageFilter m_OldFilter;
        private bool m_bRegistered;

        public MessageFilter()
        {
            try
            {
                CoRegisterMessageFilter(this, out m_OldFilter);
                m_bRegistered = true;
            }
            catch (DllNotFoundException)
            {
            }
        }

        public void Dispose()
        {
            if (m_bRegistered)
            {
                IOleMessageFilter obFilter;
                CoRegisterMessageFilter(m_OldFilter, out obFilter);
                m_bRegistered = false;
            }
        }

        int IOleMessageFilter.HandleInComingCall(int dwCallType, IntPtr hTaskCaller, int dwTickCount, IntPtr lpInterfaceInfo)
        {
            return SERVERCALL_ISHANDLED;
        }

        int IOleMessageFilter.RetryRejectedCall(IntPtr hTaskCallee, int dwTickCount, int dwRejectType)
        {
            // Retry at once when the callee is busy; cancel any other rejection.
            return dwRejectType == SERVERCALL_RETRYLATER ? 99 : -1;
        }

        int IOleMessageFilter.MessagePending(IntPtr hTaskCallee, int dwTickCount, int dwPendingType)
        {
            return PENDINGMSG_WAITDEFPROCESS;
        }

        [DllImport("ole32.dll")]
        private static extern int CoRegisterMessageFilter(IOleMessageFilter lpMessageFilter, out IOleMessageFilter lplpMessageFilter);
    }
}

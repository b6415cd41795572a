using System;
using System.Runtime.InteropServices;
using Selridor.BareMachineRecovery.Infrastructure;

namespace Selridor.BareMachineRecovery.Helpers
{
    public static class PrivilegesHelper
    {
        private const uint TOKEN_QUERY = 0x0008;
        private const int TokenUser = 1;
        private const int TokenSessionId = 12;
        private const int WinLocalSystemSid = 22;

        /// <summary>
        /// Asks the process token whether this process runs as LocalSystem, and in which session.
        /// errCode is the Win32 error of the call that failed, or 0.
        /// </summary>
        public static void CheckPrivileges(out bool isSystem, out int errCode, out uint sessionId)
        {
            isSystem = false;
            errCode = 0;
            sessionId = 0;
            IntPtr token;
            if (!NativeMethods.OpenProcessToken(NativeMethods.GetCurrentProcess(), TOKEN_QUERY, out token))
            {
                errCode = Marshal.GetLastWin32Error();
                return;
            }
            IntPtr buffer = IntPtr.Zero;
            try
            {
                uint length;
                // The first call only asks for the size of the TOKEN_USER buffer.
                NativeMethods.GetTokenInformation(token, TokenUser, IntPtr.Zero, 0, out length);
                buffer = Marshal.AllocHGlobal((int)Math.Max(length, sizeof(uint)));
                if (!NativeMethods.GetTokenInformation(token, TokenUser, buffer, length, out length))
                {
                    errCode = Marshal.GetLastWin32Error();
                    return;
                }
                // TOKEN_USER starts with the pointer to the user's SID.
                isSystem = NativeMethods.IsWellKnownSid(Marshal.ReadIntPtr(buffer), WinLocalSystemSid);

                if (!NativeMethods.GetTokenInformation(token, TokenSessionId, buffer, sizeof(uint), out length))
                {
                    errCode = Marshal.GetLastWin32Error();
                    return;
                }
                sessionId = (uint)Marshal.ReadInt32(buffer);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
                NativeMethods.CloseHandle(token);
            }
        }
    }
}

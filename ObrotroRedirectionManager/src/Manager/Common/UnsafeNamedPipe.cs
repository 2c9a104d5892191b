/*
 * Builds a named pipe that only the current user can read and write, and tears it down again.
 * CreateVCPipe writes an SDDL string from the current user's SID and the process token's primary
 * group, obtained from GetPrimaryGroupSIDString. It parses that string into a binary security
 * descriptor and copies it to unmanaged memory just long enough for CreateNamedPipe. The result is
 * a single-instance, duplex, overlapped byte pipe. ClosePipe flushes, disconnects and closes such
 * a handle.
 */
using System;
using System.Diagnostics;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Runtime.InteropServices;
using Obrotro.Diagnostics;
using System.Security.Permissions;
using Microsoft.Win32.SafeHandles;

namespace Obrotro.RedirectionManager.Manager.Common
{
    [SecurityPermissionAttribute(SecurityAction.LinkDemand, UnmanagedCode = true)]
    [SecurityPermissionAttribute(SecurityAction.InheritanceDemand, UnmanagedCode = true)]
    class UnsafeNamedPipe
    {
        const uint PIPE_ACCESS_DUPLEX = 0x00000003;
        const uint FILE_FLAG_OVERLAPPED = 0x40000000;
        const uint PIPE_TYPE_BYTE = 0x00000000;
        const uint PIPE_WAIT = 0x00000000;
        const uint NMPWAIT_WAIT_FOREVER = 0xffffffff;
        const Int32 ERROR_INSUFFICIENT_BUFFER = 122;

        internal static SafeFileHandle CreateVCPipe(String pipename)
        {
            CdfLogger.TraceEntryExitLog("UnsafeNamedPipe::CreateVCPipe : Entry", new object[] { });

            WindowsIdentity windowsIdentity = WindowsIdentity.GetCurrent();
            // The SDDL string is assembled piecewise, and "O:" sets the owner to the user SID.
            String strAcl = "O:" + windowsIdentity.User.ToString();

            
            // GetPrimaryGroupSIDString returns an empty string when its token queries do not
            // succeed.
            strAcl += "G:" + GetPrimaryGroupSIDString();
            // "P" protects the DACL from inherited entries, so the single allow entry granting
            // generic read and write to the user is the whole access list.
            strAcl += "D:P(A;NP;GRGW;;;" + windowsIdentity.User.ToString() + ")";
            windowsIdentity.Dispose();
            windowsIdentity = null;

            // Parsing happens before any unmanaged allocation, so a malformed string throws with
            // nothing to free.
            RawSecurityDescriptor saSdV = new RawSecurityDescriptor(strAcl);
            UnsafeNativeMethods.SECURITY_ATTRIBUTES saAttributes = new UnsafeNativeMethods.SECURITY_ATTRIBUTES();
            saAttributes.nLength = Marshal.SizeOf(typeof(UnsafeNativeMethods.SECURITY_ATTRIBUTES));
            saAttributes.bInheritHandle = 0;
            byte[] buffer = new byte[saSdV.BinaryLength];
            saSdV.GetBinaryForm(buffer, 0);
            // CreateNamedPipe takes the descriptor through a raw pointer, so its binary form is
            // copied into an HGlobal block.
            saAttributes.lpSecurityDescriptor = Marshal.AllocHGlobal(buffer.Length);
            Marshal.Copy(buffer, 0, saAttributes.lpSecurityDescriptor, buffer.Length);


            // Arguments are one instance, 4096-byte out and in buffers, and an infinite default
            // wait. Because of FILE_FLAG_OVERLAPPED, I/O on the handle is asynchronous.
            SafeFileHandle retVal = UnsafeNativeMethods.CreateNamedPipe(pipename, PIPE_ACCESS_DUPLEX | FILE_FLAG_OVERLAPPED, PIPE_TYPE_BYTE | PIPE_WAIT, 1, 4096, 4096, NMPWAIT_WAIT_FOREVER, saAttributes);
            // The descriptor is needed only during the create call, so it is released immediately
            // afterwards.
            Marshal.FreeHGlobal(saAttributes.lpSecurityDescriptor);
            saAttributes.lpSecurityDescriptor = IntPtr.Zero;

            CdfLogger.TraceEntryExitLog("UnsafeNamedPipe::CreateVCPipe : Exit", new object[] { });

            return retVal;
        }

        
        
        internal static void ClosePipe(SafeFileHandle fHandle)
        {
            CdfLogger.TraceEntryExitLog("UnsafeNamedPipe::ClosePipe : Entry", new object[] { });
            // Invalid or already closed handles are skipped, which makes a repeated call harmless.
            if (!fHandle.IsInvalid && !fHandle.IsClosed)
            {
                // Flushing before disconnecting waits for the client to read pending data, which
                // disconnecting would otherwise discard.
                UnsafeNativeMethods.FlushFileBuffers(fHandle);
                UnsafeNativeMethods.DisconnectNamedPipe(fHandle);
                fHandle.Close();
            }
            CdfLogger.TraceEntryExitLog("UnsafeNamedPipe::ClosePipe : Exit", new object[] { });
        }
        
        private static string GetPrimaryGroupSIDString()
        {
            CdfLogger.TraceEntryExitLog("UnsafeNamedPipe::GetPrimaryGroupSIDString : Entry", new object[] { });
            string strSid = "";
            uint size = 0;
            SafeFileHandle token;
            Process proc = System.Diagnostics.Process.GetCurrentProcess();

            // A nonzero return means the token opened.
            UInt32 uReturn = UnsafeNativeMethods.OpenProcessToken(proc.Handle, UnsafeNativeMethods.TOKEN_QUERY, out token);

            if (0 != uReturn)
            {
                // The first call passes no buffer only to learn the required size, so it is
                // expected to fail with ERROR_INSUFFICIENT_BUFFER.
                UnsafeNativeMethods.GetTokenInformation(token, (uint)UnsafeNativeMethods.TOKEN_INFORMATION_CLASS.TokenPrimaryGroup, IntPtr.Zero, 0, out size);
                int error = Marshal.GetLastWin32Error();
                if (error == ERROR_INSUFFICIENT_BUFFER && size > 0)
                {
                    IntPtr ptrInfo = Marshal.AllocHGlobal((int)size);
                    if (ptrInfo != IntPtr.Zero)
                    {
                        uReturn = UnsafeNativeMethods.GetTokenInformation(token, (uint)UnsafeNativeMethods.TOKEN_INFORMATION_CLASS.TokenPrimaryGroup, ptrInfo, size, out size);
                        if (0 != uReturn)
                        {
                            CdfLogger.TraceMessage("UnsafeNamedPipe::GetPrimaryGroupSIDString : GetTokenInformation Succeeded {0} ", new object[] { size });
                            // PrimaryGroup points into ptrInfo, so the SID must be copied into a
                            // SecurityIdentifier before the buffer is freed.
                            TOKEN_PRIMARY_GROUP tokenInf = (TOKEN_PRIMARY_GROUP)Marshal.PtrToStructure(ptrInfo, typeof(TOKEN_PRIMARY_GROUP));
                            SecurityIdentifier sid = new SecurityIdentifier(tokenInf.PrimaryGroup);
                            strSid = sid.ToString();
                            CdfLogger.TraceMessage("UnsafeNamedPipe::GetPrimaryGroupSIDString : Received Sid {0}", new object[] { strSid });
                        }
                        Marshal.FreeHGlobal(ptrInfo);
                    }
                }
                else
                {
                    CdfLogger.TraceMessage("UnsafeNamedPipe::GetTokenInformation failed with Error code : {0}", new object[] { Marshal.GetLastWin32Error() });
                }
                token.Close();
            }

            CdfLogger.TraceEntryExitLog("UnsafeNamedPipe::GetPrimaryGroupSIDString : Exit", new object[] { });
            return strSid;
        }

        /// <summary>
        /// This mirrors the native layout, which is a single pointer to the primary group SID.
        /// </summary>
        public struct TOKEN_PRIMARY_GROUP
        {
            public IntPtr PrimaryGroup;
        }
    }
}

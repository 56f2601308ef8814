/*
 * Declares the P/Invoke entry points into MyRtpDllForDotNet.dll that MyRtp forwards to. Each
 * EntryPoint is a 32-bit stdcall-decorated name: an underscore, the function name, then @ and the
 * total argument size in bytes. These declarations therefore match a 32-bit build of that library.
 */
using System;
using System.Runtime.InteropServices;

namespace MyRtpDll
{
    static class NativeMethods
    {
        [DllImport("MyRtpDllForDotNet.dll", EntryPoint = "_add@8")]
        internal static extern int add(int a, int b);

        /// <summary>
        /// Twelve bytes: the handle (4), the ip pointer (4) and destPort widened to a 4-byte slot
        /// (4); CharSet.Ansi passes ip as a single-byte-character string.
        /// </summary>
        [DllImport("MyRtpDllForDotNet.dll", EntryPoint = "_addDestination@12", CharSet = CharSet.Ansi)]
        internal static extern int addDestination(IntPtr myRtp, string ip, ushort destPort);

        [DllImport("MyRtpDllForDotNet.dll", EntryPoint = "_beginDataAccess@4")]
        internal static extern int beginDataAccess(IntPtr myRtp);

        [DllImport("MyRtpDllForDotNet.dll", EntryPoint = "_createMyRtp@4")]
        internal static extern IntPtr createMyRtp(ushort portbase);

        [DllImport("MyRtpDllForDotNet.dll", EntryPoint = "_endDataAccess@4")]
        internal static extern int endDataAccess(IntPtr myRtp);

        [DllImport("MyRtpDllForDotNet.dll", EntryPoint = "_gotoFirstSourceWithData@4")]
        internal static extern int gotoFirstSourceWithData(IntPtr myRtp);

        [DllImport("MyRtpDllForDotNet.dll", EntryPoint = "_gotoNextSourceWithData@4")]
        internal static extern int gotoNextSourceWithData(IntPtr myRtp);

        [DllImport("MyRtpDllForDotNet.dll", EntryPoint = "_receiveData@8")]
        internal static extern uint receiveData(IntPtr myRtp, byte[] data);

        [DllImport("MyRtpDllForDotNet.dll", EntryPoint = "_sendData@12")]
        internal static extern int sendData(IntPtr myRtp, byte[] data, int length);

        [DllImport("MyRtpDllForDotNet.dll", EntryPoint = "_destroyMyRtp@4")]
        internal static extern void destroyMyRtp(IntPtr myRtp);
    }
}

/*
 * Wraps a native RTP library for managed code. Each instance method forwards one call unchanged to
 * a P/Invoke declaration. CreateMyRtp returns an opaque session handle; every other call except
 * Test takes that handle, and DestroyMyRtp releases it. Reading follows a fixed order:
 * BeginDataAccess, then walk sources with GotoFirstSourceWithData and GotoNextSourceWithData while
 * ReceiveData drains each one, then EndDataAccess.
 */
using System;
using System.Runtime.InteropServices;

namespace MyRtpDll
{
    internal class MyRtp
    {
        public int Test(int a, int b)
        {
            return NativeMethods.add(a, b);
        }
        /// <summary>
        /// The caller owns the returned handle and passes it to every later call until
        /// DestroyMyRtp.
        /// </summary>
        public IntPtr CreateMyRtp(UInt16 portbase)
        {
            return NativeMethods.createMyRtp(portbase);
        }

        public int AddDestination(IntPtr myRtp, string ip, UInt16 destPort)
        {
            return NativeMethods.addDestination(myRtp, ip, destPort);
        }

        /// <summary>
        /// The array is marshalled as a pointer to its first element, so the native side learns the
        /// byte count only from length.
        /// </summary>
        public int SendData(IntPtr myRtp, byte[] data, int length)
        {
            return NativeMethods.sendData(myRtp, data, length);
        }

        public int BeginDataAccess(IntPtr myRtp)
        {
            return NativeMethods.beginDataAccess(myRtp);
        }

        public int EndDataAccess(IntPtr myRtp)
        {
            return NativeMethods.endDataAccess(myRtp);
        }

        public int GotoFirstSourceWithData(IntPtr myRtp)
        {
            return NativeMethods.gotoFirstSourceWithData(myRtp);
        }

        public int GotoNextSourceWithData(IntPtr myRtp)
        {
            return NativeMethods.gotoNextSourceWithData(myRtp);
        }

        /// <summary>
        /// No size is passed with the array. The caller treats a zero return as meaning the current
        /// source has nothing more.
        /// </summary>
        public UInt32 ReceiveData(IntPtr myRtp, byte[] data)
        {
            return NativeMethods.receiveData(myRtp, data);
        }



        public void DestroyMyRtp(IntPtr myRtp)
        {
            NativeMethods.destroyMyRtp(myRtp);
        }
    }

    static class NativeMethods
    {
        /// <summary>
        /// Entry names use 32-bit stdcall decoration, where the number after @ is the argument size
        /// in bytes. For example, addDestination's 12 is three 4-byte values, so a changed
        /// signature must match the exported name.
        /// </summary>
        [DllImport("MyRtpDllForDotNet.dll", EntryPoint = "_add@8")]
        internal static extern int add(int a, int b);
        [DllImport("MyRtpDllForDotNet.dll", EntryPoint = "_createMyRtp@4")]
        internal static extern IntPtr createMyRtp(UInt16 portbase);
        [DllImport("MyRtpDllForDotNet.dll", EntryPoint = "_addDestination@12",CharSet = CharSet.Ansi)]
        internal static extern int addDestination(IntPtr myRtp, string ip, UInt16 destPort);
        [DllImport("MyRtpDllForDotNet.dll", EntryPoint = "_sendData@12")]
        internal static extern int sendData(IntPtr myRtp, byte[] data, int length);

        [DllImport("MyRtpDllForDotNet.dll", EntryPoint = "_beginDataAccess@4")]
        internal static extern int beginDataAccess(IntPtr myRtp);

        [DllImport("MyRtpDllForDotNet.dll", EntryPoint = "_endDataAccess@4")]
        internal static extern int endDataAccess(IntPtr myRtp);

        [DllImport("MyRtpDllForDotNet.dll", EntryPoint = "_gotoFirstSourceWithData@4")]
        internal static extern int gotoFirstSourceWithData(IntPtr myRtp);

        [DllImport("MyRtpDllForDotNet.dll", EntryPoint = "_gotoNextSourceWithData@4")]
        internal static extern int gotoNextSourceWithData(IntPtr myRtp);

        [DllImport("MyRtpDllForDotNet.dll", EntryPoint = "_receiveData@8")]
        internal static extern uint receiveData(IntPtr myRtp,byte[]data);


        [DllImport("MyRtpDllForDotNet.dll", EntryPoint = "_destroyMyRtp@4")]
        internal static extern void destroyMyRtp(IntPtr myRtp);

    }
}

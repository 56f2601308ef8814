/*
 * Exposes the native RTP functions as instance methods, and each method forwards its arguments
 * unchanged to NativeMethods and returns the native result. CreateMyRtp yields the handle that
 * every other method except Test takes as its first argument, and DestroyMyRtp receives it last.
 * As Program uses them, receiving is bracketed by BeginDataAccess and EndDataAccess. Inside that
 * bracket, GotoFirstSourceWithData and GotoNextSourceWithData step through sources and ReceiveData
 * reads each packet.
 */
using System;

namespace MyRtpDll
{
    class MyRtp
    {
        public int Test(int a, int b)
        {
            return NativeMethods.add(a, b);
        }

        public IntPtr CreateMyRtp(ushort portbase)
        {
            return NativeMethods.createMyRtp(portbase);
        }

        public int AddDestination(IntPtr myRtp, string ip, ushort destPort)
        {
            return NativeMethods.addDestination(myRtp, ip, destPort);
        }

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

        public UInt32 ReceiveData(IntPtr myRtp, byte[] data)
        {
            return NativeMethods.receiveData(myRtp, data);
        }

        public void DestroyMyRtp(IntPtr myRtp)
        {
            NativeMethods.destroyMyRtp(myRtp);
        }
    }
}

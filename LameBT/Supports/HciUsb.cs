using System;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Threading;
using Mono.Unix;

namespace LameBT.Supports
{
    /// <summary>
    /// The transport to one adaptor. The HCI packets travel as an H4 stream on a Unix socket: a
    /// type byte (0x01 command, 0x02 ACL data, 0x04 event), then the packet as the USB endpoints
    /// carry it. As the interrupt (events) and bulk (ACL) endpoints of a USB adaptor are read apart,
    /// events are raised on the reader thread and ACL data on a second thread fed in order by it, so
    /// a handler that waits for Number Of Completed Packets does not stop the events.
    /// </summary>
    internal sealed class HciUsb
    {
        public event BthEventDelegates.HciEventReceivedHandler HciEventReceived;
        public event BthEventDelegates.AclDataReceivedHandler AclDataReceived;

        /// <summary>
        /// Set by HCI when Reset completes
        /// </summary>
        public volatile bool ReadyToTell = false;

        private const int timeout = 10000;
        private string SocketPath;
        private Thread Reader;
        private Thread Acl;
        private Socket iSocket;
        private object SendLock = new object();
        private BlockingCollection<byte[]> AclQueue = new BlockingCollection<byte[]>();

        public HciUsb(string socketPath)
        {
            SocketPath = socketPath;
        }

        public void OpenUsbAdaptor()
        {
            try
            {
                iSocket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
                iSocket.Connect(new UnixEndPoint(SocketPath));
            }
            catch (SocketException e)
            {
                throw new BthException("Can not open the adaptor at " + SocketPath, e);
            }
            Reader = new Thread(ReadingThread);
            Reader.IsBackground = true;
            Reader.Start();
            Acl = new Thread(AclThread);
            Acl.IsBackground = true;
            Acl.Start();
        }

        /// <summary>
        /// Lets the ACL thread finish what is queued while events are still read, then closes the
        /// socket and waits for the reader, so the layers can close their handles afterwards.
        /// </summary>
        public void CloseUsbAdaptor()
        {
            AclQueue.CompleteAdding();
            if (Acl != null && Acl != Thread.CurrentThread)
                Acl.Join(timeout);
            if (iSocket != null)
            {
                try
                {
                    iSocket.Shutdown(SocketShutdown.Both);
                }
                catch (SocketException) { }
                iSocket.Close();
            }
            if (Reader != null && Reader != Thread.CurrentThread)
                Reader.Join(timeout);
        }

        public int SendHciCommand(byte[] data)
        {
            return Send(0x01, data);
        }

        public int SendAclData(byte[] data)
        {
            return Send(0x02, data);
        }

        private int Send(byte type, byte[] data)
        {
            byte[] tmp = new byte[data.Length + 1];
            tmp[0] = type;
            data.CopyTo(tmp, 1);
            try
            {
                lock (SendLock)
                    iSocket.Send(tmp);
            }
            catch (Exception)
            {
                return -3;
            }
            return 0;
        }

        private bool ReadFull(byte[] buffer, int start, int length)
        {
            while (length > 0)
            {
                int n = iSocket.Receive(buffer, start, length, SocketFlags.None);
                if (n <= 0)
                    return false;
                start += n;
                length -= n;
            }
            return true;
        }

        private void ReadingThread()
        {
            byte[] type = new byte[1];
            try
            {
                while (ReadFull(type, 0, 1))
                {
                    byte[] packet;
                    if (type[0] == 0x04)
                    {
                        // event code, parameter length, parameters
                        byte[] header = new byte[2];
                        if (!ReadFull(header, 0, 2)) break;
                        packet = new byte[2 + header[1]];
                        header.CopyTo(packet, 0);
                        if (!ReadFull(packet, 2, header[1])) break;
                        if (HciEventReceived != null)
                            HciEventReceived(packet);
                    }
                    else if (type[0] == 0x02)
                    {
                        // handle and flags, data length, data
                        byte[] header = new byte[4];
                        if (!ReadFull(header, 0, 4)) break;
                        int length = header[2] + (header[3] << 8);
                        packet = new byte[4 + length];
                        header.CopyTo(packet, 0);
                        if (!ReadFull(packet, 4, length)) break;
                        try
                        {
                            AclQueue.Add(packet);
                        }
                        catch (InvalidOperationException) { }   // closing: no more ACL data
                    }
                    else
                    {
                        Console.WriteLine(DateTime.Now.ToString() + " Unknown H4 packet type " + type[0].ToString("X2") + " in HciUsb");
                        break;
                    }
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
            AclQueue.CompleteAdding();
        }

        private void AclThread()
        {
            foreach (byte[] packet in AclQueue.GetConsumingEnumerable())
            {
                if (AclDataReceived != null)
                    AclDataReceived(packet);
            }
        }
    }
}

// Stand-in for the phones and their apps (not part of LameBT). It takes its own controller from
// BlueZ's btvirt through LameBT's HciUsb and HCI, enables inquiry and page scan, accepts the
// connection, asks the caller's name, and answers as the phone: the responder side of L2CAP, an SDP
// server with one record (its service UUID, RFCOMM channel 5), and RFCOMM with credit flow. It
// checks the FCS of each frame it receives. Modes, one for each phone app:
//   recv OUT            service 29F9C0FD-...: header, reply 01 00 03, chunks, a reply after each
//                       2048-byte chunk; writes OUT when all announced bytes came
//   send IN             service 29F9C0FD-...: header with IN's length, waits for the reply, chunks
//                       of at most 2048 bytes
//   talk IN OUT BLOCK   service 0000E000-...: sends IN as BLOCK-byte frames, writes all it receives
//                       to OUT, hangs up (DISC) once it got back as many bytes as it sent
// The adaptor is the first entry of LAMEBT_ADAPTORS (default /tmp/bt-server-bredr).
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using LameBT.Layers;
using LameBT.Lips;
using LameBT.Supports;

namespace BtPhone
{
    class Program
    {
        static readonly byte[] FileServiceUuid = { 0x29, 0xF9, 0xC0, 0xFD, 0xBB, 0x6E, 0x47, 0x97, 0x9F, 0xA9, 0x3E, 0xC9, 0xA8, 0x54, 0x29, 0x0C };
        static readonly byte[] TalkServiceUuid = { 0x00, 0x00, 0xE0, 0x00, 0x00, 0x00, 0x10, 0x00, 0x80, 0x00, 0x00, 0x80, 0x5F, 0x9B, 0x34, 0xFB };
        const byte Channel = 5;
        const byte InitialCredits = 7;

        static byte[] ServiceUuid;
        static HCI iHCI;
        static byte[] ConnectionHandle;
        static ManualResetEvent LinkEnded = new ManualResetEvent(false);
        static ManualResetEvent ScanEnabled = new ManualResetEvent(false);
        static ManualResetEvent Opened = new ManualResetEvent(false);
        static ManualResetEvent ChannelClosed = new ManualResetEvent(false);
        static object SendLock = new object();

        // L2CAP channels by local CID: { PSM, remote CID }
        static Dictionary<int, int[]> Channels = new Dictionary<int, int[]>();
        static int NextCid = 0x0040;
        static byte NextIdentifier = 1;

        // RFCOMM data channel; Lock guards the fields below and is pulsed on each change
        static object Lock = new object();
        static int DataDlci;
        static int SendCredits;
        static int MaxFrame = 127;
        static bool Closed;
        static List<byte> Incoming = new List<byte>();

        static int Main(string[] args)
        {
            if (args.Length < 2 || (args[0] == "talk" && args.Length < 4))
            {
                Console.WriteLine("usage: BtPhone recv OUT | send IN | talk IN OUT BLOCK");
                return 2;
            }
            ServiceUuid = args[0] == "talk" ? TalkServiceUuid : FileServiceUuid;

            HciUsb usb = new HciUsb(BthCluster.AdaptorPaths()[0]);
            try
            {
                iHCI = new HCI(usb);
            }
            catch (BthException e)
            {
                Console.WriteLine(e.Message);
                return 1;
            }
            byte[] address = null;
            ManualResetEvent addressRead = new ManualResetEvent(false);
            usb.HciEventReceived += OnHciEvent;
            iHCI.ReadAddressComplete += delegate(byte[] bd_addr) { address = (byte[])bd_addr.Clone(); addressRead.Set(); };
            iHCI.ConnectionComplete += delegate(BthDevice btd, byte[] connectionHandle, byte linkType)
            {
                ConnectionHandle = (byte[])connectionHandle.Clone();
                ThreadPool.QueueUserWorkItem(delegate { iHCI.RemoteNameRequest(btd); });
            };
            iHCI.RemoteNameRequestComplete += delegate(byte[] bd_addr, string name) { Console.WriteLine("caller: " + name); };
            iHCI.DisconnectionComplete += delegate(BthDevice btd, byte reason) { EndLink(); };
            iHCI.L2capDataReceived += OnL2capData;

            iHCI.Reset();
            while (!usb.ReadyToTell)
                Thread.Sleep(10);
            iHCI.ReadBufferSize();
            iHCI.ReadBD_ADDR();
            addressRead.WaitOne();
            iHCI.WriteScanEnable(0x03);
            ScanEnabled.WaitOne();
            Console.WriteLine("ready " + string.Format("{0:X2} {1:X2} {2:X2} {3:X2} {4:X2} {5:X2}",
                address[5], address[4], address[3], address[2], address[1], address[0]));

            Thread app = new Thread(delegate()
            {
                Opened.WaitOne();
                if (args[0] == "recv")
                    Recv(args[1]);
                else if (args[0] == "send")
                    Send(args[1]);
                else
                    Talk(args[1], args[2], Convert.ToInt32(args[3]));
            });
            app.IsBackground = true;
            app.Start();

            // btvirt drops no link when the caller's program closes its adaptor, so once the data
            // channel is closed the link counts as ended after a while, as a supervision timeout.
            WaitHandle.WaitAny(new WaitHandle[] { LinkEnded, ChannelClosed });
            if (LinkEnded.WaitOne(2000))
                Console.WriteLine("link ended");
            app.Join(5000);
            usb.CloseUsbAdaptor();
            return 0;
        }

        static void EndLink()
        {
            CloseChannel();
            Opened.Set();
            LinkEnded.Set();
        }

        static void CloseChannel()
        {
            lock (Lock)
            {
                Closed = true;
                Monitor.PulseAll(Lock);
            }
            ChannelClosed.Set();
        }

        #region phone apps

        static void Recv(string outFile)
        {
            byte[] header = Read(5);
            if (header == null)
                return;
            int announced = (header[1] << 24) | (header[2] << 16) | (header[3] << 8) | header[4];
            Console.WriteLine("announced length: " + announced);
            Write(new byte[] { 1, 0, 3 });
            MemoryStream received = new MemoryStream();
            while (received.Length < announced)
            {
                byte[] length = Read(2);
                byte[] chunk = length == null ? null : Read((length[0] << 8) | length[1]);
                if (chunk == null)
                    break;
                received.Write(chunk, 0, chunk.Length);
                if (chunk.Length == 2048)
                    Write(new byte[] { 1, 0, 3 });
            }
            if (received.Length == announced)
                File.WriteAllBytes(outFile, received.ToArray());
            Console.WriteLine("received length: " + received.Length);
        }

        static void Send(string inFile)
        {
            byte[] file = File.ReadAllBytes(inFile);
            int length = file.Length;
            Write(new byte[] { 1, (byte)(length >> 24), (byte)(length >> 16), (byte)(length >> 8), (byte)length });
            if (Read(3) == null)
                return;
            for (int sent = 0; sent < length; )
            {
                int n = Math.Min(2048, length - sent);
                byte[] chunk = new byte[n + 2];
                chunk[0] = (byte)(n >> 8);
                chunk[1] = (byte)n;
                Array.Copy(file, sent, chunk, 2, n);
                if (!Write(chunk))
                    return;
                sent += n;
            }
            Console.WriteLine("sent length: " + length);
        }

        static void Talk(string inFile, string outFile, int block)
        {
            byte[] file = File.ReadAllBytes(inFile);
            for (int sent = 0; sent < file.Length; sent += block)
            {
                byte[] frame = new byte[Math.Min(block, file.Length - sent)];
                Array.Copy(file, sent, frame, 0, frame.Length);
                if (!Write(frame))
                    break;
            }
            byte[] back;
            lock (Lock)
            {
                while (Incoming.Count < file.Length && !Closed)
                    Monitor.Wait(Lock);
                back = Incoming.ToArray();
            }
            File.WriteAllBytes(outFile, back);
            Console.WriteLine("sent length: " + file.Length + ", received length: " + back.Length);
            SendFrame(DataDlci, 0x53, null, 0);
            CloseChannel();
        }

        /// <summary>
        /// Blocks until n bytes came on the data channel; null when it closed before
        /// </summary>
        static byte[] Read(int n)
        {
            lock (Lock)
            {
                while (Incoming.Count < n && !Closed)
                    Monitor.Wait(Lock);
                if (Incoming.Count < n)
                    return null;
                byte[] data = Incoming.GetRange(0, n).ToArray();
                Incoming.RemoveRange(0, n);
                return data;
            }
        }

        /// <summary>
        /// Sends data on the data channel in frames of the agreed size, one credit each
        /// </summary>
        static bool Write(byte[] data)
        {
            for (int index = 0; index < data.Length; )
            {
                lock (Lock)
                {
                    while (SendCredits == 0 && !Closed)
                        Monitor.Wait(Lock);
                    if (Closed)
                        return false;
                    SendCredits--;
                }
                byte[] frame = new byte[Math.Min(MaxFrame, data.Length - index)];
                Array.Copy(data, index, frame, 0, frame.Length);
                SendFrame(DataDlci, 0xEF, frame, 0);
                index += frame.Length;
            }
            return true;
        }

        #endregion

        #region HCI and L2CAP

        static void OnHciEvent(byte[] data)
        {
            if (data[0] == 0x04)    // Connection Request: accept, stay slave
            {
                byte[] bd_addr = new byte[6];
                Array.Copy(data, 2, bd_addr, 0, 6);
                ThreadPool.QueueUserWorkItem(delegate { iHCI.AcceptConnectionRequest(bd_addr, 0x01); });
            }
            if (data[0] == 0x0E && data[3] == 0x1A && data[4] == 0x0C)  // Write Scan Enable complete
                ScanEnabled.Set();
        }

        static void SendL2cap(int cid, byte[] payload)
        {
            byte[] frame = new byte[payload.Length + 4];
            frame[0] = (byte)payload.Length;
            frame[1] = (byte)(payload.Length >> 8);
            frame[2] = (byte)cid;
            frame[3] = (byte)(cid >> 8);
            payload.CopyTo(frame, 4);
            lock (SendLock)
                iHCI.SendAclData(ConnectionHandle, 0x00, frame);
        }

        static void SendSignal(byte code, byte identifier, params int[] fields)
        {
            byte[] command = new byte[4 + 2 * fields.Length];
            command[0] = code;
            command[1] = identifier;
            command[2] = (byte)(2 * fields.Length);
            for (int i = 0; i < fields.Length; i++)
            {
                command[4 + 2 * i] = (byte)fields[i];
                command[5 + 2 * i] = (byte)(fields[i] >> 8);
            }
            SendL2cap(0x0001, command);
        }

        static void OnL2capData(BthDevice btd, byte[] connectionHandle, byte[] data)
        {
            int cid = data[2] | (data[3] << 8);
            byte[] payload = new byte[data.Length - 4];
            Array.Copy(data, 4, payload, 0, payload.Length);
            if (cid == 0x0001)
            {
                OnSignal(payload);
                return;
            }
            int[] channel;
            lock (Channels)
                if (!Channels.TryGetValue(cid, out channel))
                    return;
            if (channel[0] == 0x0001)
                OnSdpRequest(channel[1], payload);
            else
                OnRfcommFrame(channel[1], payload);
        }

        static void OnSignal(byte[] p)
        {
            // Signalling commands other than these three get no answer here, where L2CAP answers
            // an unknown command with Command Reject.
            switch (p[0])
            {
                case 0x02:  // Connection Request: PSM, source CID
                    {
                        int psm = p[4] | (p[5] << 8);
                        int remote = p[6] | (p[7] << 8);
                        if (psm != 0x0001 && psm != 0x0003)
                        {
                            SendSignal(0x03, p[1], 0, remote, 0x0002, 0);
                            break;
                        }
                        int local;
                        lock (Channels)
                        {
                            local = NextCid++;
                            Channels[local] = new int[] { psm, remote };
                        }
                        SendSignal(0x03, p[1], local, remote, 0, 0);
                        SendSignal(0x04, NextIdentifier++, remote, 0);
                    }
                    break;
                // Options are neither read nor checked, and the answer always reports success with
                // no options, whereas an L2CAP responder checks options such as MTU and may refuse
                // them.
                case 0x04:  // Configuration Request: accepted as it is
                    {
                        int[] channel;
                        lock (Channels)
                            if (!Channels.TryGetValue(p[4] | (p[5] << 8), out channel))
                                break;
                        SendSignal(0x05, p[1], channel[1], 0, 0);
                    }
                    break;
                case 0x06:  // Disconnection Request: destination (local) CID, source CID
                    {
                        int local = p[4] | (p[5] << 8);
                        lock (Channels)
                            Channels.Remove(local);
                        SendSignal(0x07, p[1], local, p[6] | (p[7] << 8));
                    }
                    break;
            }
        }

        #endregion

        #region SDP

        /// <summary>
        /// Only ServiceSearchAttributeRequest is answered, where an SDP server answers other or
        /// malformed requests with an error response. The pattern matches only a 128-bit UUID,
        /// found by scanning for its 0x1C byte, where an SDP server also matches the 16- and 32-bit
        /// forms. The attribute list and byte limit are ignored: the record always gives
        /// ProtocolDescriptorList alone, in one response with no continuation.
        /// </summary>
        static void OnSdpRequest(int remote, byte[] p)
        {
            if (p.Length < 7 || p[0] != 0x06)   // ServiceSearchAttributeRequest only
                return;
            // the search pattern: a sequence of UUIDs from p[5] on
            bool found = false;
            int end = Math.Min(p.Length, 7 + p[6]);
            for (int i = 7; i + 17 <= end; i++)
            {
                if (p[i] != 0x1C)
                    continue;
                found = true;
                for (int k = 0; k < 16; k++)
                    if (p[i + 1 + k] != ServiceUuid[k]) { found = false; break; }
                if (found)
                    break;
            }
            byte[] lists = found
                ? new byte[] { 0x35, 0x13, 0x35, 0x11, 0x09, 0x00, 0x04, 0x35, 0x0C,
                               0x35, 0x03, 0x19, 0x01, 0x00,
                               0x35, 0x05, 0x19, 0x00, 0x03, 0x08, Channel }
                : new byte[] { 0x35, 0x00 };
            byte[] reply = new byte[lists.Length + 8];
            reply[0] = 0x07;
            reply[1] = p[1];
            reply[2] = p[2];
            reply[3] = 0x00;
            reply[4] = (byte)(lists.Length + 3);
            reply[5] = 0x00;
            reply[6] = (byte)lists.Length;
            lists.CopyTo(reply, 7);
            SendL2cap(remote, reply);
        }

        #endregion

        #region RFCOMM

        static int RfcommCid;

        /// <summary>
        /// FCS of TS 07.10: reversed CRC-8 (x^8 + x^2 + x + 1) from 0xFF, complemented
        /// </summary>
        static byte Fcs(byte[] frame, int count)
        {
            int crc = 0xFF;
            for (int i = 0; i < count; i++)
            {
                crc ^= frame[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xE0 : crc >> 1;
            }
            return (byte)(0xFF - crc);
        }

        /// <summary>
        /// Sends one frame. A UIH frame with credits has control 0xFF and the credit byte after
        /// the length. UA and DM are responses (C/R set); the rest are commands.
        /// </summary>
        static void SendFrame(int dlci, byte control, byte[] info, int credits)
        {
            if (info == null)
                info = new byte[0];
            bool uih = (control & 0xEF) == 0xEF;
            bool response = control == 0x73 || control == 0x1F;
            int header = info.Length < 128 ? 3 : 4;
            if (control == 0xFF)
                header++;
            byte[] frame = new byte[header + info.Length + 1];
            frame[0] = (byte)((dlci << 2) | (response ? 0x03 : 0x01));
            frame[1] = control;
            if (info.Length < 128)
                frame[2] = (byte)((info.Length << 1) | 1);
            else
            {
                frame[2] = (byte)(info.Length << 1);
                frame[3] = (byte)(info.Length >> 7);
            }
            if (control == 0xFF)
                frame[header - 1] = (byte)credits;
            info.CopyTo(frame, header);
            frame[frame.Length - 1] = Fcs(frame, uih ? 2 : 3);
            SendL2cap(RfcommCid, frame);
        }

        static void OnRfcommFrame(int remote, byte[] f)
        {
            if (f.Length < 4)
                return;
            RfcommCid = remote;
            int dlci = f[0] >> 2;
            byte control = f[1];
            bool uih = (control & 0xEF) == 0xEF;
            int length, header;
            if ((f[2] & 1) != 0)
            {
                length = f[2] >> 1;
                header = 3;
            }
            else
            {
                length = (f[2] >> 1) | (f[3] << 7);
                header = 4;
            }
            if (Fcs(f, uih ? 2 : header) != f[f.Length - 1])
            {
                Console.WriteLine("bad FCS on DLCI " + dlci + " control " + control.ToString("X2"));
                return;
            }
            int credits = 0;
            if (control == 0xFF && dlci != 0)
                credits = f[header++];
            if (header + length + 1 > f.Length)
            {
                Console.WriteLine("bad length on DLCI " + dlci);
                return;
            }
            byte[] info = new byte[length];
            Array.Copy(f, header, info, 0, length);

            switch (control)
            {
                case 0x3F:  // SABM
                    SendFrame(dlci, 0x73, null, 0);
                    if (dlci != 0)
                        DataDlci = dlci;
                    break;
                // A DISC on DLCI 0 is answered with UA but leaves the data channel open, whereas
                // in TS 07.10 it closes the whole multiplexer session.
                case 0x53:  // DISC
                    SendFrame(dlci, 0x73, null, 0);
                    if (dlci != 0 && dlci == DataDlci)
                    {
                        Console.WriteLine("hung up by the caller");
                        CloseChannel();
                    }
                    break;
                case 0xEF:
                case 0xFF:
                    if (dlci == 0)
                        OnMultiplexerCommand(info);
                    else
                    {
                        lock (Lock)
                        {
                            SendCredits += credits;
                            Incoming.AddRange(info);
                            Monitor.PulseAll(Lock);
                        }
                        if (length > 0)
                            SendFrame(dlci, 0xFF, null, 1);
                    }
                    break;
            }
        }

        /// <summary>
        /// Only PN and MSC commands are handled. Others, such as RPN, RLS or Test, get no reply,
        /// where TS 07.10 answers a command it doesn't support with NSC. Responses from the caller
        /// are ignored.
        /// </summary>
        static void OnMultiplexerCommand(byte[] m)
        {
            if (m.Length < 2)
                return;
            byte[] values = new byte[m.Length - 2];
            Array.Copy(m, 2, values, 0, values.Length);
            if (m[0] == 0x83 && values.Length >= 8)     // PN command
            {
                lock (Lock)
                {
                    if (values[1] == 0xF0)
                        SendCredits = values[7];
                    MaxFrame = values[4] | (values[5] << 8);
                }
                byte[] reply = (byte[])values.Clone();
                reply[1] = 0xE0;
                reply[7] = InitialCredits;
                SendFrame(0, 0xEF, Multiplexer(0x81, reply), 0);
            }
            else if (m[0] == 0xE3 && values.Length >= 2)    // MSC command: answer, then our own
            {
                SendFrame(0, 0xEF, Multiplexer(0xE1, values), 0);
                SendFrame(0, 0xEF, Multiplexer(0xE3, new byte[] { values[0], 0x8D }), 0);
                Opened.Set();
            }
        }

        static byte[] Multiplexer(byte type, byte[] values)
        {
            byte[] m = new byte[values.Length + 2];
            m[0] = type;
            m[1] = (byte)((values.Length << 1) | 1);
            values.CopyTo(m, 2);
            return m;
        }

        #endregion
    }
}

/*
 * Runs the RFCOMM layer on top of an L2CAP channel. Connect opens an L2CAP link when the device
 * has none yet, brings up the control channel at address 0, and then brings up each user channel
 * over that link. Send, Recv and Disconnect act on a user channel found by device and channel
 * number. Two state machines, one per control channel and one per user channel, change state on
 * events. The events come from these public calls or from iL2CAP_RfcommDataReceived, which sends
 * each incoming frame on by its address byte, and the machines call each other to move the connect
 * along. Incoming user data goes into a per-channel ring buffer that Recv drains. A semaphore of
 * local credits holds back outgoing frames, and RemoteCredits counts what the peer may still send.
 * Both channel tables are shared by every path, and closing a channel wakes blocked callers and
 * may close the control channel.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using LameBT.Supports;
using LameBT.Lips;
using RfcommState = LameBT.Supports.BthConstants.RfcommState;
using RfcommEvent = LameBT.Supports.BthConstants.RfcommEvent;

namespace LameBT.Layers
{
    sealed internal class RFCOMM : IDisposable
    {
        /// <summary>
        /// The same ten-second limit also bounds the wait for a local credit in SendData and the
        /// wait for data in Recv.
        /// </summary>
        const uint timeout = 10000;//10 seconds connect timeout
        /// <summary>
        /// Largest user payload in one frame. Send cuts longer data into pieces of this size, and
        /// credits granted to the peer are free buffer bytes divided by this value.
        /// </summary>
        const ushort MaximumFrameSize = 666;
        /// <summary>
        /// Credits the peer may use at first: placed at index 12 of the outgoing parameter frame
        /// and used as the start value of each channel's RemoteCredits. Seven frames of 666 bytes
        /// are 4662 bytes, exactly BufferSize.
        /// </summary>
        const byte MaxRemoteCredits = 7;
        /// <summary>
        /// Receive ring buffer size per user channel, in bytes; an empty buffer holds 4662 / 666 =
        /// 7 full-size frames.
        /// </summary>
        const int BufferSize = 4662;
        /// <summary>
        /// Backing field for RfcommLinkRemoved. It is raised with the device and channel number
        /// when a user channel is closed through DISC or UA handling, or loses its L2CAP link.
        /// </summary>
        BthEventDelegates.RfcommLinkRemovedHandler RfcommLinkRemovedEvent;
        /// <summary>
        /// Set to 1 when a DM refuses the channel being opened. Connect clears it at its start and
        /// reads it after its wait to choose -20 over -12. It is a single field for the whole
        /// instance, so every Connect call uses it.
        /// </summary>
        private byte ConnectingRefusedFlag = 0;
        /// <summary>
        /// Add and remove run under the instance lock that MethodImplOptions.Synchronized takes, so
        /// concurrent subscribers do not overwrite each other's handlers.
        /// </summary>
        public event BthEventDelegates.RfcommLinkRemovedHandler RfcommLinkRemoved
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                                RfcommLinkRemovedEvent += value;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                                RfcommLinkRemovedEvent -= value;
            }
        }

        /// <summary>
        /// Handlers run synchronously on the closing thread, while the caller still holds the lock
        /// on the channel item or on UserChannelTable. With no subscribers the field is null and
        /// nothing is raised.
        /// </summary>
        void OnRfcommLinkRemoved(BthDevice btd, byte channelNumber)
        {
            if (RfcommLinkRemovedEvent != null)
            {
                RfcommLinkRemovedEvent(btd, channelNumber);
            }

        }
        /// <summary>
        /// State of the control channel (address 0) on one L2CAP link. Connect reuses the first
        /// entry it finds for a device, so later user channels to that device share its channel ID
        /// arrays and its negotiation.
        /// </summary>
        class ControlChannelItem
        {
            public BthDevice btd;
            /// <summary>
            /// The user channel being negotiated. The parameter and MS frames take its
            /// ChannelNumber, and the DM and MS completion paths act on it. Connect replaces it for
            /// each new channel on the link.
            /// </summary>
            public UserChannelItem CurrentUserChannel;
            /// <summary>
            /// Two-byte L2CAP channel ID, used to send and as the key for every table lookup, which
            /// compares the two bytes rather than array references.
            /// </summary>
            public byte[] SourceChannelID = new byte[2];
            public byte[] DestinationChannelID = new byte[2];
            /// <summary>
            /// Starts CLOSED. ControlChannelStateMachine moves it through WAIT_SABM_RSP,
            /// WAIT_PN_RSP and the MS states to OPEN.
            /// </summary>
            public RfcommState CurrentState = RfcommState.CLOSED;
        }

        /// <summary>
        /// One user channel: its address, credits in both directions, the receive ring buffer and
        /// the signals that blocked Send and Recv calls wait on. It enters UserChannelTable when
        /// SendSABM_Req is handled, not when Connect creates it.
        /// </summary>
        class UserChannelItem : IDisposable
        {
            public BthDevice btd;
            /// <summary>
            /// On the wire the address byte is (ChannelNumber &lt;&lt; 3) | 0x03. Channel 2 becomes
            /// 0x13, and the receive handler gets 2 back from 0x13 &gt;&gt; 3.
            /// </summary>
            public byte ChannelNumber;
            /// <summary>
            /// Connect makes this and the control item's field refer to the same array, so both
            /// tables match the link by the same bytes.
            /// </summary>
            public byte[] SourceChannelID = new byte[2];
            public byte[] DestinationChannelID = new byte[2];
            /// <summary>
            /// One unit per frame this side may send. It starts at zero, so SendData blocks until a
            /// parameter response or a credit frame releases units. A single release passes at most
            /// 255, as ReleaseLocalCredits takes a byte. Closing paths release one extra unit to
            /// wake a blocked sender.
            /// </summary>
            public Semaphore LocalCredits = new Semaphore(0, 255);
            /// <summary>
            /// Frames the peer may still send here. The receive handler subtracts one per data
            /// frame, and Recv and SendData add a grant only once it is zero or below.
            /// </summary>
            public int RemoteCredits = MaxRemoteCredits;
            /// <summary>
            /// Received user data. The receive handler advances P_Writer and Recv advances
            /// P_Reader, both under a lock on Buffer.SyncRoot.
            /// </summary>
            public byte[] Buffer = new byte[BufferSize];
            /// <summary>
            /// Set to 1 by closing paths before they release a credit unit, so a SendData woken by
            /// that unit returns -11 instead of sending.
            /// </summary>
            public byte SendingClosedFlag = 0;
            /// <summary>
            /// Next index Recv reads; wraps to 0 at BufferSize.
            /// </summary>
            public int P_Reader = 0;
            /// <summary>
            /// Next index the receive handler writes; wraps to 0 at BufferSize.
            /// </summary>
            public int P_Writer = 0;
            /// <summary>
            /// Equal pointers mean either empty or full. This flag tells which: true after a read
            /// means empty, false after a write means full. It starts true, so a new buffer counts
            /// as empty.
            /// </summary>
            public bool LastOpIsRead = true;
            /// <summary>
            /// Set to 1 by closing paths before WaitForData is set, so a Recv woken by that signal
            /// returns -11.
            /// </summary>
            public byte ReceivingClosedFlag = 0;
            /// <summary>
            /// Manual-reset signal that data is buffered or the channel closed. The receive handler
            /// sets it after writing, and Recv resets it under the buffer lock before counting.
            /// </summary>
            public ManualResetEvent WaitForData = new ManualResetEvent(false);
            /// <summary>
            /// Starts CLOSED. UserChannelStateMachine moves it through WAIT_SABM_RSP,
            /// WAIT_MS_COMPLETE, OPEN and WAIT_DISC, then back to CLOSED.
            /// </summary>
            public RfcommState CurrentState = RfcommState.CLOSED;
            /// <summary>
            /// Each DisconnectControlChannel call that finds this channel outside OPEN takes one
            /// off. Starting from 5 it drops below zero on the sixth such call, and the channel is
            /// then removed and disposed.
            /// </summary>
            public int LifeCounter = 5;

            private bool isDisposed;
            #region IDisposable Members

            /// <summary>
            /// Closes both wait handles on the first call only; later calls change nothing.
            /// </summary>
            public void Dispose()
            {
                if (isDisposed == false)
                {
                    WaitForData.Close();
                    LocalCredits.Close();
                }
                isDisposed = true;
            }

            #endregion
        }

        /// <summary>
        /// Tells Connect that the channel it is opening became OPEN or was refused. It is
        /// auto-reset and shared by all Connect calls, so one Set releases a single waiting
        /// Connect.
        /// </summary>
        AutoResetEvent ConnectingUC = new AutoResetEvent(false);

        /// <summary>
        /// Control channels from the moment SendSABM_Req is handled until they close or lose their
        /// link; every access in this class locks the list itself.
        /// </summary>
        List<ControlChannelItem> ControlChannelTable = new List<ControlChannelItem>();
        /// <summary>
        /// User channels from the moment SendSABM_Req is handled until they close. Lookups and
        /// removals lock the list, and DisconnectControlChannel walks a copy so it can remove
        /// entries inside its loop.
        /// </summary>
        List<UserChannelItem> UserChannelTable = new List<UserChannelItem>();

        /// <summary>
        /// L2CAP layer this instance sends through and receives frames from; set once in the
        /// constructor.
        /// </summary>
        L2CAP iL2CAP;

        /// <summary>
        /// Lookup table for FCS. Each step indexes it with the running value XORed with the next
        /// header byte.
        /// </summary>
        private readonly byte[] crctable = new byte[]{
            0x00, 0x91, 0xe3, 0x72, 0x07, 0x96, 0xe4, 0x75, 
            0x0e, 0x9f, 0xed, 0x7c, 0x09, 0x98, 0xea, 0x7b, 
            0x1c, 0x8d, 0xff, 0x6e, 0x1b, 0x8a, 0xf8, 0x69, 
            0x12, 0x83, 0xf1, 0x60, 0x15, 0x84, 0xf6, 0x67, 
            0x38, 0xa9, 0xdb, 0x4a, 0x3f, 0xae, 0xdc, 0x4d, 
            0x36, 0xa7, 0xd5, 0x44, 0x31, 0xa0, 0xd2, 0x43, 
            0x24, 0xb5, 0xc7, 0x56, 0x23, 0xb2, 0xc0, 0x51, 
            0x2a, 0xbb, 0xc9, 0x58, 0x2d, 0xbc, 0xce, 0x5f, 
            0x70, 0xe1, 0x93, 0x02, 0x77, 0xe6, 0x94, 0x05, 
            0x7e, 0xef, 0x9d, 0x0c, 0x79, 0xe8, 0x9a, 0x0b, 
            0x6c, 0xfd, 0x8f, 0x1e, 0x6b, 0xfa, 0x88, 0x19, 
            0x62, 0xf3, 0x81, 0x10, 0x65, 0xf4, 0x86, 0x17, 
            0x48, 0xd9, 0xab, 0x3a, 0x4f, 0xde, 0xac, 0x3d, 
            0x46, 0xd7, 0xa5, 0x34, 0x41, 0xd0, 0xa2, 0x33, 
            0x54, 0xc5, 0xb7, 0x26, 0x53, 0xc2, 0xb0, 0x21, 
            0x5a, 0xcb, 0xb9, 0x28, 0x5d, 0xcc, 0xbe, 0x2f, 
            0xe0, 0x71, 0x03, 0x92, 0xe7, 0x76, 0x04, 0x95, 
            0xee, 0x7f, 0x0d, 0x9c, 0xe9, 0x78, 0x0a, 0x9b, 
            0xfc, 0x6d, 0x1f, 0x8e, 0xfb, 0x6a, 0x18, 0x89, 
            0xf2, 0x63, 0x11, 0x80, 0xf5, 0x64, 0x16, 0x87, 
            0xd8, 0x49, 0x3b, 0xaa, 0xdf, 0x4e, 0x3c, 0xad, 
            0xd6, 0x47, 0x35, 0xa4, 0xd1, 0x40, 0x32, 0xa3, 
            0xc4, 0x55, 0x27, 0xb6, 0xc3, 0x52, 0x20, 0xb1, 
            0xca, 0x5b, 0x29, 0xb8, 0xcd, 0x5c, 0x2e, 0xbf, 
            0x90, 0x01, 0x73, 0xe2, 0x97, 0x06, 0x74, 0xe5, 
            0x9e, 0x0f, 0x7d, 0xec, 0x99, 0x08, 0x7a, 0xeb, 
            0x8c, 0x1d, 0x6f, 0xfe, 0x8b, 0x1a, 0x68, 0xf9, 
            0x82, 0x13, 0x61, 0xf0, 0x85, 0x14, 0x66, 0xf7, 
            0xa8, 0x39, 0x4b, 0xda, 0xaf, 0x3e, 0x4c, 0xdd, 
            0xa6, 0x37, 0x45, 0xd4, 0xa1, 0x30, 0x42, 0xd3, 
            0xb4, 0x25, 0x57, 0xc6, 0xb3, 0x22, 0x50, 0xc1, 
            0xba, 0x2b, 0x59, 0xc8, 0xbd, 0x2c, 0x5e, 0xcf
        };

        /// <summary>
        /// Subscribes to the L2CAP layer's data and link-removed events, so incoming frames and
        /// lost links reach this instance from here on; Dispose removes both handlers.
        /// </summary>
        public RFCOMM(L2CAP tL2CAP)
        {
            iL2CAP = tL2CAP;
            iL2CAP.RfcommDataReceived += new BthEventDelegates.RfcommDataReceivedHandler(iL2CAP_RfcommDataReceived);
            iL2CAP.L2capLinkRemovedForRfcomm += new BthEventDelegates.L2capLinkRemovedForRfcommHandler(iL2CAP_L2capLinkRemoved);
        }

        /// <summary>
        /// Same as Dispose.
        /// </summary>
        public void Close()
        {
            Dispose();
        }

        bool isDisposed;
        #region IDisposable Members

        /// <summary>
        /// Unhooks both L2CAP handlers, then disposes each user channel still in the table and the
        /// connect signal. The removals use new delegates for the same methods, which delegate
        /// equality matches to those added in the constructor. Control channels and L2CAP links are
        /// not closed here, and a second call does nothing.
        /// </summary>
        public void Dispose()
        {
            if (isDisposed == false)
            {
                iL2CAP.L2capLinkRemovedForRfcomm -= new BthEventDelegates.L2capLinkRemovedForRfcommHandler(iL2CAP_L2capLinkRemoved);
                iL2CAP.RfcommDataReceived -= new BthEventDelegates.RfcommDataReceivedHandler(iL2CAP_RfcommDataReceived);
                foreach (UserChannelItem item in UserChannelTable)
                {
                    item.Dispose();
                }
                ConnectingUC.Close();
            }
            isDisposed = true;
        }

        #endregion

        /// <summary>
        /// Moves one user channel to its next state for an event, under a lock on the channel item.
        /// Frames sent here are four bytes: address, a control byte, length byte 0x01 (zero data
        /// bytes under SendData's length rule), then an FCS over those three. Connecting runs
        /// CLOSED to WAIT_SABM_RSP on SendSABM_Req, to WAIT_MS_COMPLETE on UA, and to OPEN on
        /// MS_Complete. Closing ends in CLOSED with the item removed and disposed. Events a state
        /// does not handle are ignored.
        /// </summary>
        private void UserChannelStateMachine(UserChannelItem item, RfcommEvent eventCode)
        {
            byte[] send;
            byte[] payload;
            lock (item)
            {
                ControlChannelItem cc;

                switch (item.CurrentState)
                {
                    case RfcommState.CLOSED:
                        switch (eventCode)
                        {
                            // Only now does the channel enter UserChannelTable, so the receive
                            // handler can find it by address when the peer answers.
                            case RfcommEvent.SendSABM_Req:
                                item.CurrentState = RfcommState.WAIT_SABM_RSP;
                                lock (UserChannelTable)
                                {
                                    UserChannelTable.Add(item);
                                }
                                send = new byte[4];
                                payload = new byte[3];
                                // Channel 5 gives (5 << 3) | 3 = 0x2B. Every frame this class
                                // sends has the low two bits of its address byte set.
                                payload[0] = (byte)((item.ChannelNumber << 3) | 0x03);
                                payload[1] = 0x3F;
                                payload[2] = 0x01;
                                // The FCS covers all three header bytes and fills the last byte;
                                // CopyTo then writes bytes 0 to 2.
                                send[3] = FCS(payload);
                                payload.CopyTo(send, 0);
                                // Goes out on the L2CAP channel shared with the control channel,
                                // so only the address byte tells the two apart on the wire.
                                iL2CAP.SendData(item.SourceChannelID, send);
                                break;
                            case RfcommEvent.DM:
                                break;
                            case RfcommEvent.SABM_Req:
                                break;
                            case RfcommEvent.UA:
                                break;
                            case RfcommEvent.DISC_Req:
                                break;
                            case RfcommEvent.SendDISC_Req:
                                break;
                            case RfcommEvent.Data_Req:
                                break;
                            case RfcommEvent.PN_Rsp:
                                break;
                            case RfcommEvent.PN_Req:
                                break;
                            case RfcommEvent.MS_Rsp:
                                break;
                            case RfcommEvent.MS_Req:
                                break;
                            default:
                                break;
                        }
                        break;
                    case RfcommState.WAIT_SABM_RSP:
                        switch (eventCode)
                        {
                            case RfcommEvent.SendSABM_Req:
                                break;
                            case RfcommEvent.DM:
                                break;
                            case RfcommEvent.SABM_Req:
                                break;
                            case RfcommEvent.UA:
                                // The peer accepted the channel. The MS exchange now runs on the
                                // control channel of the same link, found by the shared channel
                                // ID. If none is found the item stays in WAIT_MS_COMPLETE and
                                // Connect times out.
                                item.CurrentState = RfcommState.WAIT_MS_COMPLETE;
                                cc = ControlChannelTableFindSourceCID(item.SourceChannelID);
                                if (cc != null)
                                {
                                    ControlChannelStateMachine(cc, RfcommEvent.SendMS_Req, null);
                                }
                                break;
                            case RfcommEvent.DISC_Req:
                                break;
                            case RfcommEvent.SendDISC_Req:
                                break;
                            case RfcommEvent.Data_Req:
                                break;
                            case RfcommEvent.PN_Rsp:
                                break;
                            case RfcommEvent.PN_Req:
                                break;
                            case RfcommEvent.MS_Rsp:
                                break;
                            case RfcommEvent.MS_Req:
                                break;
                            default:
                                break;
                        }
                        break;
                    case RfcommState.WAIT_MS_COMPLETE:
                        switch (eventCode)
                        {
                            case RfcommEvent.MS_Complete:
                                // Last step of a connect. Connect checks for OPEN after waking, so
                                // this Set makes it return 0.
                                item.CurrentState = RfcommState.OPEN;
                                ConnectingUC.Set();
                                break;
                            default:
                                break;
                        }
                        break;
                    case RfcommState.OPEN:
                        switch (eventCode)
                        {
                            case RfcommEvent.SendSABM_Req:
                                break;
                            case RfcommEvent.DM:
                                break;
                            case RfcommEvent.SABM_Req:
                                break;
                            case RfcommEvent.UA:
                                break;
                            case RfcommEvent.DISC_Req:
                                // The peer closed an open channel. The reply uses the byte the
                                // receive handler labels ua. Then blocked Recv and SendData calls
                                // are woken, the channel is removed, the event is raised and
                                // DisconnectControlChannel decides about the link. Removing first
                                // keeps this channel out of that method's count.
                                item.CurrentState = RfcommState.CLOSED;
                                send = new byte[4];
                                payload = new byte[3];
                                payload[0] = (byte)((item.ChannelNumber << 3) | 0x03);
                                payload[1] = 0x73;
                                payload[2] = 0x01;
                                send[3] = FCS(payload);
                                payload.CopyTo(send, 0);
                                iL2CAP.SendData(item.SourceChannelID, send);
                                // Each closed flag is set before its wake-up, so the woken Recv or
                                // SendData sees it and returns -11.
                                item.ReceivingClosedFlag = 1;
                                item.WaitForData.Set();
                                item.SendingClosedFlag = 1;

                                try
                                {
                                    // One unit frees one blocked SendData. If the semaphore is
                                    // already at 255 the release throws and the exception is only
                                    // logged.
                                    item.LocalCredits.Release(1);
                                }
                                catch (SemaphoreFullException)
                                {
                                    Console.WriteLine(DateTime.Now.ToString() + " SemaphoreFullException in RFCOMM.DISC");
                                }
                                lock (UserChannelTable)
                                {
                                    UserChannelTable.Remove(item);
                                }
                                OnRfcommLinkRemoved(item.btd, item.ChannelNumber);
                                DisconnectControlChannel(item.SourceChannelID);
                                // Disposed last, after every signal above has been given.
                                item.Dispose();
                                break;
                            case RfcommEvent.SendDISC_Req:
                                // Local close: sends the byte the receive handler labels disc and
                                // waits in WAIT_DISC for the peer. Nothing is torn down yet, so
                                // the channel stays in the table until the answer arrives.
                                item.CurrentState = RfcommState.WAIT_DISC;
                                send = new byte[4];
                                payload = new byte[3];
                                payload[0] = (byte)((item.ChannelNumber << 3) | 0x03);
                                payload[1] = 0x53;
                                payload[2] = 0x01;
                                send[3] = FCS(payload);
                                payload.CopyTo(send, 0);
                                iL2CAP.SendData(item.SourceChannelID, send);
                                break;
                            case RfcommEvent.Data_Req:
                                break;
                            case RfcommEvent.PN_Rsp:
                                break;
                            case RfcommEvent.PN_Req:
                                break;
                            case RfcommEvent.MS_Rsp:
                                break;
                            case RfcommEvent.MS_Req:
                                break;
                            default:
                                break;
                        }
                        break;
                    case RfcommState.WAIT_DISC:
                        switch (eventCode)
                        {
                            case RfcommEvent.SendSABM_Req:
                                break;
                            case RfcommEvent.DM:
                                break;
                            case RfcommEvent.SABM_Req:
                                break;
                            case RfcommEvent.UA:
                                // The peer confirmed the close. Teardown is the same as for a
                                // peer-initiated close, but no reply is sent.
                                item.CurrentState = RfcommState.CLOSED;
                                item.ReceivingClosedFlag = 1;
                                item.WaitForData.Set();
                                item.SendingClosedFlag = 1;

                                try
                                {
                                    item.LocalCredits.Release(1);
                                }
                                catch (SemaphoreFullException)
                                {
                                    Console.WriteLine(DateTime.Now.ToString() + " SemaphoreFullException in RFCOMM.DISC");
                                }
                                lock (UserChannelTable)
                                {
                                    UserChannelTable.Remove(item);
                                }
                                OnRfcommLinkRemoved(item.btd, item.ChannelNumber);
                                DisconnectControlChannel(item.SourceChannelID);
                                item.Dispose();
                                break;
                            case RfcommEvent.DISC_Req:
                                // Both sides sent a close. The peer's is answered with the ua
                                // byte, then the channel is torn down as above.
                                item.CurrentState = RfcommState.CLOSED;
                                send = new byte[4];
                                payload = new byte[3];
                                payload[0] = (byte)((item.ChannelNumber << 3) | 0x03);
                                payload[1] = 0x73;
                                payload[2] = 0x01;
                                send[3] = FCS(payload);
                                payload.CopyTo(send, 0);
                                iL2CAP.SendData(item.SourceChannelID, send);
                                item.ReceivingClosedFlag = 1;
                                item.WaitForData.Set();
                                item.SendingClosedFlag = 1;

                                try
                                {
                                    item.LocalCredits.Release(1);
                                }
                                catch (SemaphoreFullException)
                                {
                                    Console.WriteLine(DateTime.Now.ToString() + " SemaphoreFullException in RFCOMM.DISC");
                                }
                                lock (UserChannelTable)
                                {
                                    UserChannelTable.Remove(item);
                                }
                                OnRfcommLinkRemoved(item.btd, item.ChannelNumber);
                                DisconnectControlChannel(item.SourceChannelID);
                                item.Dispose();
                                break;
                            case RfcommEvent.SendDISC_Req:
                                break;
                            case RfcommEvent.Data_Req:
                                break;
                            case RfcommEvent.PN_Rsp:
                                break;
                            case RfcommEvent.PN_Req:
                                break;
                            case RfcommEvent.MS_Rsp:
                                break;
                            case RfcommEvent.MS_Req:
                                break;
                            default:
                                break;
                        }
                        break;
                    // These states, and any others, take no action for a user channel.
                    case RfcommState.WAIT_PN_RSP:
                    case RfcommState.WAIT_MS:
                    default:
                        break;
                }//end of switch(item.CurrentState)
            }//end lock(item)
        }

        /// <summary>
        /// Moves the control channel of one L2CAP link to its next state for an event, under a lock
        /// on its item. Connecting runs CLOSED, WAIT_SABM_RSP, WAIT_PN_RSP, WAIT_MS, then one of
        /// two MS orders into OPEN. From OPEN, SendPN_Req starts the same negotiation for another
        /// user channel. data is null for local events and for UA and DISC. DM, PN_Rsp, MS_Req and
        /// MS_Rsp carry the received frame, whose length the receive handler has checked for the
        /// indexes read here.
        /// </summary>
        private void ControlChannelStateMachine(ControlChannelItem item, RfcommEvent eventCode, byte[] data)
        {
            byte[] sendmessage;
            byte[] body;
            lock (item)
            {
                switch (item.CurrentState)
                {
                    case RfcommState.CLOSED:
                        switch (eventCode)
                        {
                            case RfcommEvent.SendSABM_Req:
                                // The item joins ControlChannelTable here, so the receive handler
                                // can find it by channel ID when the UA comes back.
                                item.CurrentState = RfcommState.WAIT_SABM_RSP;
                                lock (ControlChannelTable)
                                {
                                    ControlChannelTable.Add(item);
                                }
                                sendmessage = new byte[4];
                                body = new byte[3];
                                body[0] = 0x03;
                                body[1] = 0x3F;
                                body[2] = 0x01;
                                sendmessage[3] = FCS(body);
                                body.CopyTo(sendmessage, 0);
                                // Control frames use address byte 0x03, channel 0 under the same
                                // address rule as user channels.
                                iL2CAP.SendData(item.SourceChannelID, sendmessage);
                                break;
                            case RfcommEvent.DM:
                                break;
                            case RfcommEvent.SABM_Req:
                                break;
                            case RfcommEvent.UA:
                                break;
                            case RfcommEvent.DISC_Req:
                                break;
                            case RfcommEvent.SendDISC_Req:
                                break;
                            case RfcommEvent.Data_Req:
                                break;
                            case RfcommEvent.PN_Rsp:
                                break;
                            case RfcommEvent.PN_Req:
                                break;
                            case RfcommEvent.MS_Rsp:
                                break;
                            case RfcommEvent.MS_Req:
                                break;
                            default:
                                break;
                        }
                        break;
                    case RfcommState.WAIT_SABM_RSP:
                        switch (eventCode)
                        {
                            case RfcommEvent.SendSABM_Req:
                                break;
                            case RfcommEvent.DM:
                                break;
                            case RfcommEvent.SABM_Req:
                                break;
                            // The control channel is up; the parameter frame for
                            // CurrentUserChannel goes next. Length byte 0x15 gives 21 >> 1 = 10
                            // bytes, indexes 3 to 12. Index 3 holds type 0x83 and inner length
                            // 0x11 gives 8 bytes, indexes 5 to 12. Index 5 holds ChannelNumber <<
                            // 1, so channel 3 gives 6. Fixed bytes follow, then MaxRemoteCredits
                            // at 12 and an FCS over the two header bytes at 13.
                            case RfcommEvent.UA:
                                item.CurrentState = RfcommState.WAIT_PN_RSP;
                                sendmessage = new byte[14];
                                body = new byte[2];
                                body[0] = 0x03;
                                body[1] = 0xEF;
                                sendmessage[2] = 0x15;
                                sendmessage[3] = 0x83;
                                sendmessage[4] = 0x11;
                                sendmessage[5] = (byte)(item.CurrentUserChannel.ChannelNumber << 1);
                                sendmessage[6] = 0xF0;
                                sendmessage[7] = 0x0F;
                                sendmessage[8] = 0x00;
                                sendmessage[9] = 0x9A;
                                sendmessage[10] = 0x02;
                                sendmessage[11] = 0x00;
                                sendmessage[12] = MaxRemoteCredits;
                                sendmessage[13] = FCS(body);
                                // As in every frame here, the FCS is computed first and the header
                                // is then copied over indexes 0 and 1.
                                body.CopyTo(sendmessage, 0);
                                iL2CAP.SendData(item.SourceChannelID, sendmessage);
                                break;
                            case RfcommEvent.DISC_Req:
                                break;
                            case RfcommEvent.SendDISC_Req:
                                break;
                            case RfcommEvent.Data_Req:
                                break;
                            case RfcommEvent.PN_Rsp:
                                break;
                            case RfcommEvent.PN_Req:
                                break;
                            case RfcommEvent.MS_Rsp:
                                break;
                            case RfcommEvent.MS_Req:
                                break;
                            default:
                                break;
                        }
                        break;
                    case RfcommState.WAIT_PN_RSP:
                        switch (eventCode)
                        {
                            case RfcommEvent.SendSABM_Req:
                                break;
                            case RfcommEvent.DM:
                                // The state becomes OPEN before the address check, whatever the
                                // DM's address. DisconnectControlChannel below can then close the
                                // link, as the control machine sends its close frame from OPEN.
                                item.CurrentState = RfcommState.OPEN;
                                // The DM refuses the channel being opened only if its address
                                // matches that channel. ConnectingRefusedFlag then makes Connect
                                // return -20 instead of -12.
                                if ((data[0] >> 3) == item.CurrentUserChannel.ChannelNumber)
                                {
                                    ConnectingRefusedFlag = 1;
                                    ConnectingUC.Set();
                                    lock (UserChannelTable)
                                    {
                                        // The refused channel joins UserChannelTable only once the
                                        // PN response arrives, so in this state Remove finds
                                        // nothing and returns false for it.
                                        UserChannelTable.Remove(item.CurrentUserChannel);
                                    }
                                    // With the refused channel gone, the link's control channel
                                    // closes if no other user channel on it is counted.
                                    DisconnectControlChannel(item.SourceChannelID);
                                    item.CurrentUserChannel.Dispose();
                                }
                                break;
                            case RfcommEvent.SABM_Req:
                                break;
                            case RfcommEvent.UA:
                                break;
                            case RfcommEvent.PN_Rsp:
                                // Index 12 is where this class's own parameter frame carries its
                                // credit count. When byte 6 is 0xE0, byte 12 is released to the
                                // local semaphore as the peer's first credits, so 7 lets seven
                                // frames go out before any credit frame arrives. After that the
                                // user channel's own open starts.
                                item.CurrentState = RfcommState.WAIT_MS;
                                if (data[6] == 0xE0)
                                {
                                    if (data[12] > 0)
                                    {
                                        ReleaseLocalCredits(item.CurrentUserChannel, data[12]);
                                    }
                                }
                                UserChannelStateMachine(item.CurrentUserChannel, RfcommEvent.SendSABM_Req);
                                break;
                            case RfcommEvent.PN_Req:
                                break;
                            case RfcommEvent.MS_Rsp:
                                break;
                            case RfcommEvent.MS_Req:
                                break;
                            default:
                                break;
                        }
                        break;
                    case RfcommState.WAIT_MS:
                        switch (eventCode)
                        {
                            // Raised by UserChannelStateMachine once the user channel's UA
                            // arrives. Length byte 0x09 gives 4 bytes, indexes 3 to 6. Type 0xE3
                            // and inner length 0x05 (2 bytes) follow, then the user channel's
                            // address byte, a fixed byte and the FCS.
                            case RfcommEvent.SendMS_Req:
                                item.CurrentState = RfcommState.WAIT_MS_REQ_RSP;
                                sendmessage = new byte[8];
                                body = new byte[2];
                                body[0] = 0x03;
                                body[1] = 0xEF;
                                sendmessage[2] = 0x09;
                                sendmessage[3] = 0xE3;
                                sendmessage[4] = 0x05;
                                sendmessage[5] = (byte)((item.CurrentUserChannel.ChannelNumber << 3) | 0x03);
                                sendmessage[6] = 0x8D;
                                sendmessage[7] = FCS(body);
                                body.CopyTo(sendmessage, 0);
                                iL2CAP.SendData(item.SourceChannelID, sendmessage);
                                break;
                            // The peer's MS arrived before ours was sent. The reply has type 0xE1
                            // and echoes the peer's byte from data[5]. The machine then waits in
                            // WAIT_SEND_MS for the local SendMS_Req.
                            case RfcommEvent.MS_Req:
                                item.CurrentState = RfcommState.WAIT_SEND_MS;
                                sendmessage = new byte[8];
                                body = new byte[2];
                                body[0] = 0x03;
                                body[1] = 0xEF;
                                sendmessage[2] = 0x09;
                                sendmessage[3] = 0xE1;
                                sendmessage[4] = 0x05;
                                sendmessage[5] = data[5];
                                sendmessage[6] = 0x8D;
                                sendmessage[7] = FCS(body);
                                body.CopyTo(sendmessage, 0);
                                iL2CAP.SendData(item.SourceChannelID, sendmessage);
                                break;
                            // Any other event here calls DisconnectControlChannel for this link,
                            // which counts its user channels and ages those outside OPEN.
                            default:
                                this.DisconnectControlChannel(item.SourceChannelID);
                                break;
                        }
                        break;
                    case RfcommState.WAIT_MS_REQ_RSP:
                        switch (eventCode)
                        {
                            case RfcommEvent.SendSABM_Req:
                                break;
                            case RfcommEvent.DM:
                                break;
                            case RfcommEvent.SABM_Req:
                                break;
                            case RfcommEvent.UA:
                                break;
                            case RfcommEvent.PN_Rsp:
                                break;
                            case RfcommEvent.PN_Req:
                                break;
                            case RfcommEvent.MS_Rsp:
                                // Our MS was answered first; the peer's own MS is still awaited in
                                // WAIT_MS_REQ.
                                item.CurrentState = RfcommState.WAIT_MS_REQ;
                                break;
                            case RfcommEvent.MS_Req:
                                // The peer's MS arrived before the answer to ours. It is answered
                                // now, and the answer to ours is awaited in WAIT_MS_RSP.
                                item.CurrentState = RfcommState.WAIT_MS_RSP;
                                sendmessage = new byte[8];
                                body = new byte[2];
                                body[0] = 0x03;
                                body[1] = 0xEF;
                                sendmessage[2] = 0x09;
                                sendmessage[3] = 0xE1;
                                sendmessage[4] = 0x05;
                                sendmessage[5] = data[5];
                                sendmessage[6] = 0x8D;
                                sendmessage[7] = FCS(body);
                                body.CopyTo(sendmessage, 0);
                                iL2CAP.SendData(item.SourceChannelID, sendmessage);
                                break;
                            default:
                                break;
                        }
                        break;
                    case RfcommState.WAIT_MS_REQ:
                        switch (eventCode)
                        {
                            case RfcommEvent.SendSABM_Req:
                                break;
                            case RfcommEvent.DM:
                                break;
                            case RfcommEvent.SABM_Req:
                                break;
                            case RfcommEvent.UA:
                                break;
                            case RfcommEvent.PN_Rsp:
                                break;
                            case RfcommEvent.PN_Req:
                                break;
                            case RfcommEvent.MS_Rsp:
                                break;
                            case RfcommEvent.MS_Req:
                                // Both MS frames are answered once this reply goes out. The
                                // control channel is OPEN and the user channel gets MS_Complete,
                                // which wakes Connect.
                                item.CurrentState = RfcommState.OPEN;
                                sendmessage = new byte[8];
                                body = new byte[2];
                                body[0] = 0x03;
                                body[1] = 0xEF;
                                sendmessage[2] = 0x09;
                                sendmessage[3] = 0xE1;
                                sendmessage[4] = 0x05;
                                sendmessage[5] = data[5];
                                sendmessage[6] = 0x8D;
                                sendmessage[7] = FCS(body);
                                body.CopyTo(sendmessage, 0);
                                iL2CAP.SendData(item.SourceChannelID, sendmessage);
                                UserChannelStateMachine(item.CurrentUserChannel, RfcommEvent.MS_Complete);
                                break;
                            default:
                                break;
                        }
                        break;
                    case RfcommState.WAIT_SEND_MS:
                        switch (eventCode)
                        {
                            case RfcommEvent.SendSABM_Req:
                                break;
                            case RfcommEvent.DM:
                                break;
                            case RfcommEvent.SABM_Req:
                                break;
                            case RfcommEvent.UA:
                                break;
                            case RfcommEvent.PN_Rsp:
                                break;
                            case RfcommEvent.PN_Req:
                                break;
                            case RfcommEvent.MS_Rsp:
                                break;
                            case RfcommEvent.MS_Req:
                                break;
                            case RfcommEvent.SendMS_Req:
                                // The peer's MS has been answered; now ours goes out and its
                                // answer is awaited.
                                item.CurrentState = RfcommState.WAIT_MS_RSP;
                                sendmessage = new byte[8];
                                body = new byte[2];
                                body[0] = 0x03;
                                body[1] = 0xEF;
                                sendmessage[2] = 0x09;
                                sendmessage[3] = 0xE3;
                                sendmessage[4] = 0x05;
                                sendmessage[5] = (byte)((item.CurrentUserChannel.ChannelNumber << 3) | 0x03);
                                sendmessage[6] = 0x8D;
                                sendmessage[7] = FCS(body);
                                body.CopyTo(sendmessage, 0);
                                iL2CAP.SendData(item.SourceChannelID, sendmessage);
                                break;
                            default:
                                break;
                        }
                        break;
                    case RfcommState.WAIT_MS_RSP:
                        switch (eventCode)
                        {
                            case RfcommEvent.SendSABM_Req:
                                break;
                            case RfcommEvent.DM:
                                break;
                            case RfcommEvent.SABM_Req:
                                break;
                            case RfcommEvent.UA:
                                break;
                            case RfcommEvent.PN_Rsp:
                                break;
                            case RfcommEvent.PN_Req:
                                break;
                            case RfcommEvent.MS_Rsp:
                                // Our MS was answered and the peer's was answered earlier, so the
                                // negotiation ends here for this user channel.
                                item.CurrentState = RfcommState.OPEN;
                                UserChannelStateMachine(item.CurrentUserChannel, RfcommEvent.MS_Complete);
                                break;
                            case RfcommEvent.MS_Req:
                                break;
                            case RfcommEvent.SendMS_Req:
                                break;
                            default:
                                break;
                        }
                        break;
                    case RfcommState.OPEN:
                        switch (eventCode)
                        {
                            case RfcommEvent.SendSABM_Req:
                                break;
                            case RfcommEvent.DM:
                                break;
                            case RfcommEvent.SABM_Req:
                                break;
                            case RfcommEvent.UA:
                                break;
                            case RfcommEvent.DISC_Req:
                                // The peer closes the control channel. The item is dropped, the ua
                                // byte is sent back and the L2CAP link is closed right after.
                                item.CurrentState = RfcommState.CLOSED;
                                lock (ControlChannelTable)
                                {
                                    ControlChannelTable.Remove(item);
                                }
                                sendmessage = new byte[4];
                                body = new byte[3];
                                body[0] = 0x03;
                                body[1] = 0x73;
                                body[2] = 0x01;
                                sendmessage[3] = FCS(body);
                                body.CopyTo(sendmessage, 0);
                                iL2CAP.SendData(item.SourceChannelID, sendmessage);
                                // The L2CAP link closes right after the reply is handed to
                                // SendData.
                                iL2CAP.Disconnect(item.SourceChannelID);
                                break;
                            case RfcommEvent.SendDISC_Req:
                                // Local close, raised only by DisconnectControlChannel once no
                                // user channel counts on the link. The item leaves the table
                                // first, so a late answer finds nothing. The L2CAP link is closed
                                // straight after the frame, without waiting for a reply.
                                item.CurrentState = RfcommState.CLOSED;
                                lock (ControlChannelTable)
                                {
                                    ControlChannelTable.Remove(item);
                                }
                                sendmessage = new byte[4];
                                body = new byte[3];
                                body[0] = 0x03;
                                body[1] = 0x53;
                                body[2] = 0x01;
                                sendmessage[3] = FCS(body);
                                body.CopyTo(sendmessage, 0);
                                iL2CAP.SendData(item.SourceChannelID, sendmessage);
                                iL2CAP.Disconnect(item.SourceChannelID);
                                break;
                            case RfcommEvent.Data_Req:
                                break;
                            case RfcommEvent.PN_Rsp:
                                break;
                            // Another user channel on a link that is already open. Connect raises
                            // this, and the negotiation goes on from WAIT_PN_RSP as after the
                            // first UA. The frame is the same one built there.
                            case RfcommEvent.SendPN_Req:
                                item.CurrentState = RfcommState.WAIT_PN_RSP;
                                sendmessage = new byte[14];
                                body = new byte[2];
                                body[0] = 0x03;
                                body[1] = 0xEF;
                                sendmessage[2] = 0x15;
                                sendmessage[3] = 0x83;
                                sendmessage[4] = 0x11;
                                sendmessage[5] = (byte)(item.CurrentUserChannel.ChannelNumber << 1);
                                sendmessage[6] = 0xF0;
                                sendmessage[7] = 0x0F;
                                sendmessage[8] = 0x00;
                                sendmessage[9] = 0x9A;
                                sendmessage[10] = 0x02;
                                sendmessage[11] = 0x00;
                                sendmessage[12] = MaxRemoteCredits;
                                sendmessage[13] = FCS(body);
                                body.CopyTo(sendmessage, 0);
                                iL2CAP.SendData(item.SourceChannelID, sendmessage);

                                break;
                            case RfcommEvent.PN_Req:
                                break;
                            case RfcommEvent.MS_Rsp:
                                break;
                            case RfcommEvent.SendMS_Req:
                                break;
                            default:
                                break;
                        }
                        break;
                }//end of switch(item.CurrentState)
            }//end of lock
        }

        /// <summary>
        /// Returns the control channel whose two ID bytes equal the argument's, or null; the search
        /// runs under the table lock.
        /// </summary>
        ControlChannelItem ControlChannelTableFindSourceCID(byte[] sourceChannelID)
        {
            lock (ControlChannelTable)
            {
                return ControlChannelTable.Find(delegate(ControlChannelItem titem)
                {
                    return ((sourceChannelID[0] == titem.SourceChannelID[0]) &&
                            (sourceChannelID[1] == titem.SourceChannelID[1]));
                });
            }
        }

        /// <summary>
        /// Send, Recv and Disconnect find channels this way, so a channel becomes reachable only
        /// once SendSABM_Req has added it to the table. Returns null when none matches.
        /// </summary>
        UserChannelItem UserChannelTableFindBtdCN(BthDevice btd, byte channelNumber)
        {
            lock (UserChannelTable)
            {
                return UserChannelTable.Find(delegate(UserChannelItem item)
                {
                    return ((btd == item.btd) &&
                            (channelNumber == item.ChannelNumber));
                });
            }
        }

        /// <summary>
        /// The receive handler knows only the link's channel ID and the frame's address, which is
        /// the address byte shifted right by three. This lookup matches on both.
        /// </summary>
        UserChannelItem UserChannelTableFindSCidCN(byte[] sourceChannelID, byte channelNumber)
        {
            lock (UserChannelTable)
            {
                return UserChannelTable.Find(delegate(UserChannelItem item)
                {
                    return ((sourceChannelID[0] == item.SourceChannelID[0]) &&
                            (sourceChannelID[1] == item.SourceChannelID[1]) &&
                            (channelNumber == item.ChannelNumber));
                });
            }
        }

        /// <summary>
        /// Counts the user channels on a link after one is dropped or refused, or after a stray
        /// control event. Channels outside OPEN are aged and removed, and the control channel is
        /// asked to close when none are counted. Example: one OPEN channel plus one in
        /// WAIT_SABM_RSP with LifeCounter 0. The second drops to -1 and is removed and disposed;
        /// the count is 1, so the link stays. UserChannelTable stays locked while the control
        /// lookup and state machine run.
        /// </summary>
        private void DisconnectControlChannel(byte[] sourceChannelID)
        {
            int usercount = 0;
            lock (UserChannelTable)
            {
                // Loops over a copy so Remove inside the loop does not break the enumeration.
                foreach (UserChannelItem item in UserChannelTable.ToArray())
                {
                    if (item.SourceChannelID[0] == sourceChannelID[0] && item.SourceChannelID[1] == sourceChannelID[1])
                    {
                        // OPEN channels always count; others count until their LifeCounter runs
                        // out.
                        if (item.CurrentState != RfcommState.OPEN)
                        {
                            item.LifeCounter--;
                            if (item.LifeCounter < 0)
                            {
                                // The log shows the channel's state and the first byte of the
                                // device address in hex.
                                Console.WriteLine(DateTime.Now.ToString() + " RFCOMM UseChannelItem removed with state " + item.CurrentState + " on device " + item.btd.Address[0].ToString("X2"));
                                this.UserChannelTable.Remove(item);
                                item.Dispose();
                                continue;
                            }
                        }
                        usercount++;
                    }
                }

                if (usercount == 0)
                {
                    // From OPEN this sends the close frame and closes the L2CAP link.
                    ControlChannelItem item = ControlChannelTableFindSourceCID(sourceChannelID);
                    if (item != null)
                    {
                        this.ControlChannelStateMachine(item, RfcommEvent.SendDISC_Req, null);
                    }
                }
            }

        }

        /// <summary>
        /// Opens a user channel and blocks up to the timeout until it is OPEN. If a control channel
        /// for the device is already in the table, the link is reused through SendPN_Req. Otherwise
        /// a new L2CAP link is opened and its control channel started. Returns 0 on success, or the
        /// negative L2CAP result if the link cannot open. A DM refusal returns -20, and anything
        /// else, such as a timeout, returns -12.
        /// </summary>
        public int Connect(BthDevice btd, byte channelNumber)
        {
            // Clears the refusal flag and any earlier signal before this connect can set them.
            ConnectingRefusedFlag = 0;
            ConnectingUC.Reset();
            UserChannelItem newitem = new UserChannelItem();
            newitem.btd = btd;
            newitem.ChannelNumber = channelNumber;

            ControlChannelItem ccitem = null;
            lock (ControlChannelTable)
            {
                ccitem = ControlChannelTable.Find(delegate(ControlChannelItem titem)
                {
                    return btd == titem.btd;
                });
            }

            // The link is reused by device alone, whatever its state. If its control channel is
            // not OPEN, SendPN_Req does nothing and Connect returns -12 after the timeout.
            if (ccitem != null)
            {
                // The new channel shares the existing link's ID arrays, so lookups by channel ID
                // find both items.
                newitem.SourceChannelID = ccitem.SourceChannelID;
                newitem.DestinationChannelID = ccitem.DestinationChannelID;
                ccitem.CurrentUserChannel = newitem;
                this.ControlChannelStateMachine(ccitem, RfcommEvent.SendPN_Req, null);
            }
            else
            {
                // The out arguments fill the new channel's ID arrays, which the new control item
                // then shares.
                int result = iL2CAP.Connect(btd, new byte[2] { 0x03, 0x00 }, out newitem.SourceChannelID, out newitem.DestinationChannelID);
                if (result < 0)
                {
                    newitem.Dispose();
                    // The item never entered a table, so disposing it is the only cleanup; the
                    // L2CAP result is returned unchanged.
                    return result;
                }
                ccitem = new ControlChannelItem();
                ccitem.btd = newitem.btd;
                ccitem.SourceChannelID = newitem.SourceChannelID;
                ccitem.DestinationChannelID = newitem.DestinationChannelID;
                ccitem.CurrentUserChannel = newitem;

                // Starts the chain. The control opens and its UA comes back, the parameter frame
                // goes out, then the user channel opens and gets its UA. The MS exchange follows,
                // and MS_Complete sets ConnectingUC.
                this.ControlChannelStateMachine(ccitem, RfcommEvent.SendSABM_Req, null);
            }
            // Waking is not enough; the state must also be OPEN, as a DM refusal sets the same
            // event but leaves the channel CLOSED. No cleanup happens here on timeout. A channel
            // left outside OPEN can later be removed by DisconnectControlChannel's LifeCounter.
            if (ConnectingUC.WaitOne((int)(timeout), false) && newitem.CurrentState == RfcommState.OPEN)
            {
                return 0;
            }
            else
            {
                if (ConnectingRefusedFlag == 1)
                {
                    return -20;
                }
                else
                {
                    return -12;
                }
            }
        }

        /// <summary>
        /// Starts a local close and returns 0 at once, without waiting for the peer's answer; -11
        /// if no such channel is in the table. The close acts only in OPEN. In other states the
        /// call still returns 0 and nothing is sent.
        /// </summary>
        public int Disconnect(BthDevice btd, byte channelNumber)
        {
            UserChannelItem item = this.UserChannelTableFindBtdCN(btd, channelNumber);
            if (item != null)
            {
                UserChannelStateMachine(item, RfcommEvent.SendDISC_Req);
                return 0;
            }
            else
            {
                return -11;
            }
        }

        /// <summary>
        /// Each piece goes through SendData and so waits for its own local credit. For 1500 bytes
        /// the pieces are 666, 666 and 168. The first negative result is returned, and earlier
        /// pieces stay sent. Data of 666 bytes or less returns SendData's result as it is.
        /// </summary>
        public int Send(BthDevice btd, byte channelNumber, byte[] data)
        {
            if (data.Length <= MaximumFrameSize)
            {
                return this.SendData(btd, channelNumber, data);
            }
            else
            {
                int startIndex = 0;
                int remainLength = 0;
                while (startIndex < data.Length)
                {
                    remainLength = data.Length - startIndex;

                    if (remainLength >= MaximumFrameSize)
                    {
                        byte[] temp = new byte[MaximumFrameSize];
                        for (int i = 0; i < temp.Length; i++)
                        {
                            temp[i] = data[startIndex++];
                        }
                        int result = this.SendData(btd, channelNumber, temp);
                        if (result < 0)
                        {
                            return result;
                        }
                    }
                    else
                    {
                        byte[] temp = new byte[remainLength];
                        for (int i = 0; i < temp.Length; i++)
                        {
                            temp[i] = data[startIndex++];
                        }

                        int result = this.SendData(btd, channelNumber, temp);
                        if (result < 0)
                        {
                            return result;
                        }
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Sends one frame on a user channel. It takes one local credit, waiting up to the timeout:
        /// -12 if none comes, -11 if a close ended the wait. If the peer has no credits left, a
        /// grant from free buffer space rides along in a 0xFF frame; otherwise a plain 0xEF frame
        /// is sent. Returns -11 if the channel is not in the table, else the L2CAP send result.
        /// </summary>
        private int SendData(BthDevice btd, byte channelNumber, byte[] data)
        {
            int credits = 0;
            // Looked up on every call, so once a close removes the channel between two pieces of
            // Send, the next piece returns -11.
            UserChannelItem item = this.UserChannelTableFindBtdCN(btd, channelNumber);
            if (item != null)
            {
                // Cleared before the wait. A close during this wait sets it to 1 before releasing
                // a unit, and the check below then returns -11.
                item.SendingClosedFlag = 0;
                // Each successful wait uses up one credit for this frame.
                if (!(item.LocalCredits.WaitOne((int)(timeout), false)))
                {
                    return -12;
                }
                if (item.SendingClosedFlag == 1)
                {
                    return -11;
                }

                // A grant is offered only when the peer has run out. Free space comes from the
                // ring pointers: Reader 100 and Writer 1000 give 4662 - 1000 + 100 = 3762 free,
                // which buys 3762 / 666 = 5 credits.
                if (item.RemoteCredits <= 0)
                {
                    lock (item.Buffer.SyncRoot)
                    {
                        if (item.P_Reader < item.P_Writer)
                        {
                            credits = BufferSize - item.P_Writer + item.P_Reader;
                        }
                        else if (item.P_Reader > item.P_Writer)
                        {
                            credits = item.P_Reader - item.P_Writer;
                        }
                        else
                        {
                            // Equal pointers mean empty after a read, full after a write.
                            if (item.LastOpIsRead)
                            {
                                credits = BufferSize;
                            }
                            else
                            {
                                credits = 0;
                            }
                        }
                        // Integer division rounds down, so 665 or fewer free bytes grant nothing.
                        // The count is checked again and the grant counted under the buffer lock,
                        // as Recv and the receive handler change it too.
                        credits = (item.RemoteCredits <= 0) ? credits / MaximumFrameSize : 0;
                        // The grant is counted here, before the frame carrying it is built.
                        item.RemoteCredits += credits;
                    }
                }//end if(item.RemoteCredits <= 0)


                byte[] payload = new byte[2];
                // Same address rule as every user frame: channel 4 gives (4 << 3) | 3 = 0x23.
                payload[0] = (byte)((channelNumber << 3) | 0x03);
                // With a grant the control byte is 0xFF, and one more byte after the length holds
                // the count, so the frame is one byte longer than a plain one.
                if (credits > 0)
                {
                    payload[1] = 0xFF;
                    byte[] sendmessage;
                    // Lengths below 127 fit one byte with the low bit set: 10 bytes give (10 << 1)
                    // | 1 = 0x15.
                    if (data.Length < 127)
                    {
                        sendmessage = new byte[5 + data.Length];
                        sendmessage[2] = (byte)((data.Length << 1) | 0x01);
                        sendmessage[3] = (byte)credits;
                        for (int i = 0; i < data.Length; i++)
                        {
                            sendmessage[4 + i] = data[i];
                        }
                    }//end length <127
                    else
                    {
                        // From 127 bytes up the length takes two bytes, the first with its low bit
                        // clear. 666 gives 0x34, the low byte of 1332, and 666 >> 7 = 5; the
                        // receive handler decodes them as 26 + 5 × 128 = 666.
                        sendmessage = new byte[6 + data.Length];
                        sendmessage[2] = (byte)((data.Length) << 1);
                        sendmessage[3] = (byte)((data.Length) >> 7);
                        sendmessage[4] = (byte)credits;
                        for (int i = 0; i < data.Length; i++)
                        {
                            sendmessage[5 + i] = data[i];
                        }
                    }//end length >= 127
                    // The FCS covers only the address and control bytes, not the length, credits
                    // or data. It fills the last byte, and CopyTo then writes those two bytes at
                    // the front.
                    sendmessage[sendmessage.Length - 1] = FCS(payload);
                    payload.CopyTo(sendmessage, 0);
                    return iL2CAP.SendData(item.SourceChannelID, sendmessage);
                }//end special credits packet
                else
                {
                    // Plain data frame: control byte 0xEF and no credit byte.
                    payload[1] = 0xEF;
                    byte[] sendmessage;
                    if (data.Length < 127)
                    {
                        sendmessage = new byte[4 + data.Length];
                        sendmessage[2] = (byte)((data.Length << 1) | 0x01);
                        for (int i = 0; i < data.Length; i++)
                        {
                            sendmessage[3 + i] = data[i];
                        }
                    }//end length <127
                    else
                    {
                        sendmessage = new byte[5 + data.Length];
                        sendmessage[2] = (byte)((data.Length) << 1);
                        sendmessage[3] = (byte)((data.Length) >> 7);
                        for (int i = 0; i < data.Length; i++)
                        {
                            sendmessage[4 + i] = data[i];
                        }
                    }//end length >= 127
                    sendmessage[sendmessage.Length - 1] = FCS(payload);
                    payload.CopyTo(sendmessage, 0);
                    return iL2CAP.SendData(item.SourceChannelID, sendmessage);
                }
            }
            else
            {
                // No channel for this device and number, so nothing is sent.
                return -11;
            }//end item = null
        }

        /// <summary>
        /// Adds the peer's granted credits to the local semaphore, waking blocked senders. Zero
        /// adds nothing, and a release past 255 throws and is only logged.
        /// </summary>
        private void ReleaseLocalCredits(UserChannelItem item, byte credits)
        {
            if (credits > 0)
            {
                try
                {
                    item.LocalCredits.Release(credits);
                }
                catch (SemaphoreFullException)
                {
                    Console.WriteLine(DateTime.Now.ToString() + " SemaphoreFullException in RFCOMM.ReleaseLocalCredits");
                }
            }
        }

        /// <summary>
        /// Sends a credit-only frame: control 0xFF, length byte 0x01 (zero data bytes), the credit
        /// count, then an FCS over address and control. Nothing is sent if the channel has left the
        /// table. credits is cast to a byte; Recv's grants are at most 4662 / 666 = 7.
        /// </summary>
        private void SendCredits(BthDevice btd, byte channelNumber, int credits)
        {
            UserChannelItem item = this.UserChannelTableFindBtdCN(btd, channelNumber);
            if (item != null)
            {
                byte[] payload = new byte[2];
                payload[0] = (byte)((channelNumber << 3) | 0x03);
                payload[1] = 0xFF;
                byte[] sendmessage = new byte[5];
                sendmessage[2] = 0x01;
                sendmessage[3] = (byte)credits;
                sendmessage[sendmessage.Length - 1] = FCS(payload);
                payload.CopyTo(sendmessage, 0);
                iL2CAP.SendData(item.SourceChannelID, sendmessage);
            }
        }

        /// <summary>
        /// Copies up to maxLength buffered bytes into data from index start and returns the count.
        /// On an empty buffer it first waits up to the timeout: -12 on timeout, -11 if a close woke
        /// it. It also returns -11 if the channel is not in the table. After reading it may grant
        /// the peer new credits out of the freed space.
        /// </summary>
        public int Recv(BthDevice btd, byte channelNumber, byte[] data, int start, int maxLength)
        {
            int receivedlen = 0;
            UserChannelItem item = this.UserChannelTableFindBtdCN(btd, channelNumber);
            if (item != null)
            {
                int i;
                int toReceiveLength=0;
                // Cleared before any wait, so only a close during this call makes it return -11.
                item.ReceivingClosedFlag = 0;
                if ((item.P_Reader == item.P_Writer) && (item.LastOpIsRead == true))
                {//empty buffer
                    // The empty test above runs without the buffer lock. A frame arriving in
                    // between sets WaitForData, so this wait then returns at once.
                    if (!(item.WaitForData.WaitOne((int)(timeout), false)))
                    {
                        item.WaitForData.Reset();
                        return -12;
                    }
                    // A close sets this flag before signalling, so the woken call reports -11
                    // instead of reading.
                    if (item.ReceivingClosedFlag == 1)
                    {
                        return -11;
                    }
                }

                int credits = 0;
                lock (item.Buffer.SyncRoot)
                {
                    // Reset under the lock. The receive handler sets the event only while holding
                    // this lock, so bytes written before the reset are counted below and any later
                    // frame sets it again.
                    item.WaitForData.Reset();
                    if (item.P_Reader < item.P_Writer)
                    {
                        toReceiveLength = item.P_Writer - item.P_Reader;
                    }
                    else if (item.P_Reader > item.P_Writer)
                    {
                        // Wrapped data: Reader 4000 and Writer 300 give 4662 - 4000 + 300 = 962
                        // bytes waiting.
                        toReceiveLength = BufferSize - item.P_Reader + item.P_Writer;
                    }
                    else
                    {
                        if (item.LastOpIsRead)
                        {
                            // Woken with the buffer still empty; the call returns 0 bytes.
                            Console.WriteLine(DateTime.Now.ToString() + " Reading empty buffer in RFCOMM on " + btd.ToString());
                            toReceiveLength = 0;
                        }
                        else
                        {
                            toReceiveLength = BufferSize;
                        }
                    }

                    int limit;
                    // Reads the smaller of what is buffered and maxLength. The caller's array must
                    // have room for that many bytes from start.
                    if (toReceiveLength <= maxLength)
                    {
                        limit = start + toReceiveLength;
                        receivedlen = toReceiveLength;
                    }
                    else
                    {
                        limit = start + maxLength;
                        receivedlen = maxLength;
                    }

                    // Copies byte by byte, wrapping P_Reader to 0 at 4662.
                    for (i = start; i < limit; i++)
                    {
                        data[i] = item.Buffer[item.P_Reader++];
                        if (item.P_Reader == BufferSize)
                        {
                            item.P_Reader = 0;
                        }
                    }
                    // Equal pointers after this read mean empty.
                    item.LastOpIsRead = true;

                    // Free space after the read. LastOpIsRead is now true, so equal pointers mean
                    // empty, and the else branch then gives the full 4662.
                    int surplus = 0;
                    if (item.P_Reader > item.P_Writer)
                    {
                        surplus = item.P_Reader - item.P_Writer;
                    }
                    else
                    {
                        surplus = BufferSize - item.P_Writer + item.P_Reader;
                    }

                    // The number of whole 666-byte frames the free space can hold, offered to the
                    // remote side as new credits. They are granted only once the remote side has
                    // run out, so one grant is not stacked on top of another, and counted under
                    // the lock, as SendData and the receive handler change the count too.
                    credits = (item.RemoteCredits <= 0) ? surplus / MaximumFrameSize : 0;
                    item.RemoteCredits += credits;
                }//end lock item.buffer

                // Sent outside the buffer lock. Example: reading 2000 bytes from a full buffer
                // while the peer has no credits leaves 2000 free, so 2000 / 666 = 3 credits go
                // out.
                if (credits > 0)
                {
                    this.SendCredits(item.btd, item.ChannelNumber, credits);
                }
            }
            else
            {
                return -11;
            }
            return receivedlen;
        }//end of Recv()

        /// <summary>
        /// Runs when an L2CAP link is lost. Each user channel on that channel ID is marked closed,
        /// its blocked Recv and SendData are woken, RfcommLinkRemoved is raised and it leaves the
        /// table. Then the control channel on the link is dropped. Items are not disposed and no
        /// frame is sent. Both loops count down, so RemoveAt does not shift entries still to be
        /// visited.
        /// </summary>
        private void iL2CAP_L2capLinkRemoved(BthDevice btd, byte[] sourceChannelID)
        {
            int i;
            lock (UserChannelTable)
            {
                for (i = UserChannelTable.Count; (--i) >= 0; )
                {
                    if ((sourceChannelID[0] == UserChannelTable[i].SourceChannelID[0]) && (sourceChannelID[1] == UserChannelTable[i].SourceChannelID[1]))
                    {
                        UserChannelTable[i].ReceivingClosedFlag = 1;
                        UserChannelTable[i].WaitForData.Set();
                        UserChannelTable[i].SendingClosedFlag = 1;
                        try
                        {
                            UserChannelTable[i].LocalCredits.Release(1);
                        }
                        catch (SemaphoreFullException)
                        {
                            Console.WriteLine(DateTime.Now.ToString() + " SemaphoreFullException in RFCOMM.iL2CAP_L2capLinkRemoved");
                        }
                        // Raised while UserChannelTable is locked, with the device L2CAP reports.
                        OnRfcommLinkRemoved(btd, UserChannelTable[i].ChannelNumber);
                        UserChannelTable.RemoveAt(i);
                    }
                }
            }
            lock (ControlChannelTable)
            {
                for (i = ControlChannelTable.Count; (--i) >= 0; )
                {
                    if ((sourceChannelID[0] == ControlChannelTable[i].SourceChannelID[0]) && (sourceChannelID[1] == ControlChannelTable[i].SourceChannelID[1]))
                    {
                        ControlChannelTable.RemoveAt(i);
                    }
                }
            }
        }

        /// <summary>
        /// Entry point for every RFCOMM frame from L2CAP. Frames under three bytes are ignored.
        /// Otherwise the address byte shifted right by three picks the control channel (0) or a
        /// user channel, and the control byte picks the event. Control events go to
        /// ControlChannelStateMachine and user DISC and UA to UserChannelStateMachine. User data is
        /// written straight into the channel's ring buffer here.
        /// </summary>
        private void iL2CAP_RfcommDataReceived(BthDevice btd, byte[] sourceChannelID, byte[] data)
        {
            if (data == null || data.Length < 3)
            {
                return;
            }
            // 0x13 >> 3 = 2, so channel 2; the low three bits are dropped.
            byte DLC_Address = (byte)(data[0] >> 3);
            if (DLC_Address == 0x00)
            {
                switch (data[1])
                {
                    case 0x53://disc
                        {
                            // Frames for an unknown channel ID or address are ignored here and in
                            // every branch below.
                            ControlChannelItem item = this.ControlChannelTableFindSourceCID(sourceChannelID);
                            if (item != null)
                            {
                                ControlChannelStateMachine(item, RfcommEvent.DISC_Req, null);
                            }
                        }
                        break;
                    case 0x73://ua
                        {
                            ControlChannelItem item = this.ControlChannelTableFindSourceCID(sourceChannelID);
                            if (item != null)
                            {
                                ControlChannelStateMachine(item, RfcommEvent.UA, null);
                            }
                        }
                        break;
                    // On the control channel data[3] is the type byte of the message inside. The
                    // length checks below cover the highest index each handler reads.
                    case 0xEF://uih
                        {
                            if (data.Length < 4)
                            {
                                break;
                            }
                            switch (data[3])
                            {
                                case 0x81://PN RSP
                                    {
                                        ControlChannelItem item = this.ControlChannelTableFindSourceCID(sourceChannelID);
                                        // The PN_Rsp handler reads data[6] and data[12], so more
                                        // than 12 bytes are required.
                                        if (item != null && data.Length > 12)
                                        {
                                            ControlChannelStateMachine(item, RfcommEvent.PN_Rsp, data);
                                        }
                                    } break;
                                case 0xE3:
                                    {
                                        ControlChannelItem item = this.ControlChannelTableFindSourceCID(sourceChannelID);
                                        // The MS_Req handler echoes data[5], so more than 5 bytes
                                        // are required.
                                        if (item != null && data.Length > 5)
                                        {
                                            ControlChannelStateMachine(item, RfcommEvent.MS_Req, data);
                                        }
                                    } break;
                                case 0xE1:
                                    {
                                        ControlChannelItem item = this.ControlChannelTableFindSourceCID(sourceChannelID);
                                        if (item != null)
                                        {
                                            ControlChannelStateMachine(item, RfcommEvent.MS_Rsp, data);
                                        }
                                    } break;
                                case 0xE2:
                                    break;
                                default:
                                    break;
                            }//end switch
                        } break;
                    default:
                        break;
                }//end switch
            }//end if(DLC_Adddress==0x00)
            else
            {//user channel
                switch (data[1])
                {
                    // A DM on a user address goes to the control channel's machine, which compares
                    // its address with the channel being opened. It has an effect only in
                    // WAIT_PN_RSP.
                    case 0x1F://dm
                        ControlChannelItem item1 = this.ControlChannelTableFindSourceCID(sourceChannelID);
                        if (item1 != null)
                        {
                            ControlChannelStateMachine(item1, RfcommEvent.DM, data);
                        }
                        break;
                    case 0x53://disc
                        {
                            UserChannelItem item = this.UserChannelTableFindSCidCN(sourceChannelID, DLC_Address);
                            if (item != null)
                            {
                                UserChannelStateMachine(item, RfcommEvent.DISC_Req);
                            }
                        }
                        break;
                    case 0x73://ua
                        {
                            UserChannelItem item = this.UserChannelTableFindSCidCN(sourceChannelID, DLC_Address);
                            if (item != null)
                            {
                                UserChannelStateMachine(item, RfcommEvent.UA);
                            }
                        }
                        break;
                    // User data frame. A length byte with its low bit set holds up to 127, with a
                    // 3-byte header. With the bit clear, a second byte adds the high part and the
                    // header is 4 bytes, matching how SendData encodes it. A frame with zero
                    // length, or whose stated length runs past its end, is skipped and leaves
                    // credits unchanged.
                    case 0xEF://uih
                        {
                            UserChannelItem item = this.UserChannelTableFindSCidCN(sourceChannelID, DLC_Address);
                            if (item != null)
                            {
                                int length;
                                int headerSize;
                                int surplus = 0;
                                if ((data[2] & 0x01) != 0)
                                {
                                    length = data[2] >> 1;
                                    headerSize = 3;
                                }
                                else
                                {
                                    // A two-byte length needs data[3]; shorter frames are dropped.
                                    if (data.Length < 4)
                                    {
                                        break;
                                    }
                                    // The first byte's upper seven bits plus the second byte times
                                    // 128: 0x34 and 5 give 26 + 640 = 666.
                                    length = (data[2] >> 1) + (data[3] << 7);
                                    headerSize = 4;
                                }

                                if (length > 0 && headerSize + length <= data.Length)
                                {
                                    lock (item.Buffer.SyncRoot)
                                    {
                                        // Free space from the pointers, as in SendData: equal
                                        // pointers mean 4662 free after a read and 0 after a
                                        // write.
                                        if (item.P_Reader < item.P_Writer)
                                        {
                                            surplus = BufferSize - item.P_Writer + item.P_Reader;
                                        }
                                        else if (item.P_Reader > item.P_Writer)
                                        {
                                            surplus = item.P_Reader - item.P_Writer;
                                        }
                                        else
                                        {
                                            if (item.LastOpIsRead)
                                            {
                                                surplus = BufferSize;
                                            }
                                            else
                                            {
                                                surplus = 0;
                                            }
                                        }

                                        // A frame is stored whole or not at all. If it does not
                                        // fit it is dropped and logged, and Recv never sees it.
                                        if (surplus >= length)
                                        {
                                            for (int i = 0; i < length; i++)
                                            {
                                                item.Buffer[item.P_Writer++] = data[i + headerSize];
                                                if (item.P_Writer == BufferSize)
                                                {
                                                    item.P_Writer = 0;
                                                }
                                            }

                                            // Both happen under the lock. Clearing LastOpIsRead
                                            // makes equal pointers mean full if this write filled
                                            // the buffer exactly.
                                            item.WaitForData.Set();
                                            item.LastOpIsRead = false;
                                        }//end if there is space
                                        else
                                        {
                                            //overflow data dorp
                                            Console.WriteLine(DateTime.Now.ToString() + " No empty room in RFCOMM buffer on " + btd.ToString());
                                        }
                                        // One remote credit is used per data frame that carried a
                                        // length, whether or not the frame fitted in the buffer. Recv
                                        // and SendData grant more once this reaches zero. It is
                                        // counted under the buffer lock, so a Recv that reads this
                                        // frame's data also sees the credit gone.
                                        item.RemoteCredits--;
                                    }//end lock

                                }//end if length >0 this frame need to be processed

                            }//end if item!=null
                        } break;
                    // Data frame that also carries credits. The credit byte follows the length, so
                    // each header is one byte longer than in the 0xEF case. The credits are
                    // released before any data is stored. A zero-length frame, as SendCredits
                    // builds, only releases credits and leaves RemoteCredits unchanged.
                    case 0xFF://credits only
                        {
                            UserChannelItem item = this.UserChannelTableFindSCidCN(sourceChannelID, DLC_Address);
                            if (item != null)
                            {
                                int length;
                                int headerSize;
                                int surplus = 0;
                                if ((data[2] & 0x01) != 0)
                                {
                                    if (data.Length < 4)
                                    {
                                        break;
                                    }
                                    length = data[2] >> 1;
                                    // Credits are released even when the data part turns out too
                                    // long for the frame.
                                    ReleaseLocalCredits(item, data[3]);
                                    headerSize = 4;
                                }
                                else
                                {
                                    if (data.Length < 5)
                                    {
                                        break;
                                    }
                                    length = (data[2] >> 1) + (data[3] << 7);
                                    ReleaseLocalCredits(item, data[4]);
                                    headerSize = 5;
                                }

                                // Same checks and storage as the 0xEF branch, with the data
                                // starting one byte later.
                                if (length > 0 && headerSize + length <= data.Length)
                                {
                                    lock (item.Buffer.SyncRoot)
                                    {
                                        if (item.P_Reader < item.P_Writer)
                                        {
                                            surplus = BufferSize - item.P_Writer + item.P_Reader;
                                        }
                                        else if (item.P_Reader > item.P_Writer)
                                        {
                                            surplus = item.P_Reader - item.P_Writer;
                                        }
                                        else
                                        {
                                            if (item.LastOpIsRead)
                                            {
                                                surplus = BufferSize;
                                            }
                                            else
                                            {
                                                surplus = 0;
                                            }
                                        }

                                        if (surplus >= length)
                                        {
                                            for (int i = 0; i < length; i++)
                                            {
                                                item.Buffer[item.P_Writer++] = data[i + headerSize];
                                                if (item.P_Writer == BufferSize)
                                                {
                                                    item.P_Writer = 0;
                                                }
                                            }

                                            item.WaitForData.Set();
                                            item.LastOpIsRead = false;
                                        }//end if there is space
                                        else
                                        {
                                            //overflow data dorp
                                            Console.WriteLine(DateTime.Now.ToString() + " No empty room in RFCOMM buffer on " + btd.ToString());
                                        }
                                        // As in the 0xEF branch, one remote credit is used per
                                        // data frame, whether it was stored or dropped.
                                        item.RemoteCredits--;
                                    }//end lock

                                }//end if length >0 
                            }//end item!=null
                        } break;
                    default:
                        break;
                }//end switch
            }

        }

        /// <summary>
        /// FCS stands for "Frame-Check-Sequence"
        /// </summary>
        private byte FCS(byte[] payload)
        {
            // Starts from 0xFF and replaces the running value with crctable[running ^ byte] for
            // each byte. It returns 0xFF minus the result, which for a byte is its bitwise
            // complement. Every caller in this class passes a two- or three-byte header.
            byte runningValue = 0xFF;
            // The count is held in a byte and goes down to zero, one table step per payload byte.
            byte length = (byte)payload.Length;
            byte index = 0;
            while (length > 0)
            {
                length--;
                runningValue = crctable[runningValue ^ payload[index++]];
            }
            return (byte)(0xFF - runningValue);
        }

    }
}

/*
 * Implements an L2CAP channel layer on top of an HCI object. Outgoing connection, configuration,
 * data transfer and teardown run through a per-channel state machine, and each channel is keyed by
 * a locally assigned source channel ID. Connect sets up or reuses the ACL link, sends a connection
 * request and blocks on the shared Connecting event, which both the HCI connection callbacks and
 * the state machine signal. Incoming ACL payloads arrive through iHCI_L2capDataReceived, which
 * splits signaling commands out to SignalingHandler or routes data frames to the matching channel.
 * Payloads and channel removals are reported upward only for PSM 0x0001 (SDP) and 0x0003 (RFCOMM)
 * channels. An ACL link is asked to disconnect once no table entry uses its handle any more.
 */
using System;
using System.Collections.Generic;
using LameBT.Lips;
using LameBT.Supports.BthConstants;
using static LameBT.Supports.BthEventDelegates;
using System.Threading;

namespace LameBT.Layers
{
    /// <summary>
    /// Owns the channel table and subscribes to four HCI events in the constructor; Dispose
    /// detaches them, so an instance keeps receiving HCI traffic until it is disposed.
    /// </summary>
    internal sealed class L2CAP : IDisposable
    {
        #region Declartions, [Events]

        /// <summary>
        /// Backing delegate for SdpDataReceived; the add and remove accessors are marked
        /// Synchronized, so subscription changes are serialized by locking this instance.
        /// </summary>
        private SdpDataReceivedHandler sdpDataReceived;
        public event SdpDataReceivedHandler SdpDataReceived
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add { sdpDataReceived +=value; }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove { sdpDataReceived -= value; }
        }
        /// <summary>
        /// Raises SdpDataReceived with the channel's device, its local source channel ID and the
        /// payload stripped of the L2CAP header; nothing happens when no handler is attached.
        /// </summary>
        private void OnSdpDataReceived(BthDevice btd, byte[] sourceChannelID, byte[] data) { if (sdpDataReceived != null) { sdpDataReceived(btd, sourceChannelID, data); } }
        private RfcommDataReceivedHandler rfcommDataReceived;
        public event RfcommDataReceivedHandler RfcommDataReceived
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add { rfcommDataReceived += value; }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove { rfcommDataReceived -= value; }
        }
        /// <summary>
        /// Raises RfcommDataReceived for payloads arriving on a PSM 0x0003 channel; skipped when no
        /// handler is attached.
        /// </summary>
        private void OnRfcommDataReceived(BthDevice btd, byte[] sourceChannelID, byte[] data) { if (rfcommDataReceived != null) { rfcommDataReceived(btd, sourceChannelID, data); } }
        private L2capLinkRemovedForRfcommHandler l2capLinkRemovedForRfcomm;
        public event L2capLinkRemovedForRfcommHandler L2capLinkRemovedForRfcomm
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add { l2capLinkRemovedForRfcomm += value; }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove { l2capLinkRemovedForRfcomm -= value; }
        }
        /// <summary>
        /// Raised when a PSM 0x0003 channel leaves the table, either after a disconnect exchange or
        /// when the whole ACL link to the device drops.
        /// </summary>
        private void OnL2capLinkRemovedForRfcomm(BthDevice btd, byte[] sourceChannelID) { if (l2capLinkRemovedForRfcomm != null) { l2capLinkRemovedForRfcomm(btd, sourceChannelID); } }
        private L2capLinkRemovedForSdpHandler l2capLinkRemovedForSdp;
        public event L2capLinkRemovedForSdpHandler L2capLinkRemovedForSdp
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add { l2capLinkRemovedForSdp += value; }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove { l2capLinkRemovedForSdp -= value; }
        }
        /// <summary>
        /// Same notification as above, for PSM 0x0001 channels.
        /// </summary>
        private void OnL2capLinkRemovedForSdp(BthDevice btd, byte[] sourceChannelID) { if (l2capLinkRemovedForSdp != null) { l2capLinkRemovedForSdp(btd, sourceChannelID); } }
        

        private HCI iHCI;//HCI instance

        /// <summary>
        /// Signaling identifier stamped on each request this side sends; it is post-incremented as
        /// a byte, so after 255 it continues at 0. Responses instead copy the identifier from the
        /// remote's command (data[1]).
        /// </summary>
        private byte Identifier = 5; 

        /// <summary>
        /// Every channel that has sent a connection request and not yet been torn down; guarded by
        /// lock(LinkTable) and searched by source channel ID for all incoming traffic.
        /// </summary>
        private List<TableItem> LinkTable = new List<TableItem>();
        /// <summary>
        /// Slot written by the HCI ConnectionComplete and ConnectionError handlers and read by
        /// Connect after Connecting is signaled; a handle of 0,0 marks a failed ACL connection.
        /// </summary>
        private TableItem ConnectingAclLink = new TableItem();
        /// <summary>
        /// Auto-reset event shared by the two waits in Connect: first the ACL completion, then the
        /// end of the L2CAP open/config exchange (OPEN reached or connection refused).
        /// </summary>
        private AutoResetEvent Connecting = new AutoResetEvent(false);
        /// <summary>
        /// Serializes ACL setup in Connect with the count-then-disconnect check in
        /// DisconnectAclLink, so a link cannot be dropped between Connect looking up its handle and
        /// the new channel entering the table.
        /// </summary>
        private object TailLock = new object();
        /// <summary>
        /// Our receive MTU, advertised in each configuration request as the little-endian option
        /// bytes 0x00, 0x04.
        /// </summary>
        private const ushort LocalMTU = 1024;
        /// <summary>
        /// Holds the chosen ID only while it is being written into a new channel entry.
        /// </summary>
        private ushort SourceChannelIDPointer = 0x0040;
        /// <summary>
        /// Next never-used source channel ID; starts at 0x0040, and when incrementing past 0xFFFF
        /// wraps it to 0 it is reset to 0x0040.
        /// </summary>
        private ushort SourceChannelIdHat = 0x0040;
        /// <summary>
        /// Released source channel IDs, reused last-in first-out before any fresh ID is taken from
        /// SourceChannelIdHat.
        /// </summary>
        private Stack<ushort> SourceChannelIdPool = new Stack<ushort>();
        /// <summary>
        /// Milliseconds Connect waits on Connecting in each of its two phases.
        /// </summary>
        private const uint timeout = 10000;
        private bool isDisposed;
        #endregion

        #region Public members

        /// <summary>
        /// Subscribes to the HCI connection, error, disconnection and data events; from then on HCI
        /// callbacks can reach the channel table.
        /// </summary>
        public L2CAP(HCI tHCI)
        {
            this.iHCI = tHCI;
            this.iHCI.ConnectionComplete += iHCI_ConnectionComplete;
            this.iHCI.ConnectionError += iHCI_ConnectionError;
            this.iHCI.DisconnectionComplete += iHCI_DisconnectionComplete;
            this.iHCI.L2capDataReceived += iHCI_L2capDataReceived;
        }

#region Elements
        /// <summary>
        /// Same as Dispose.
        /// </summary>
        public void Close()
        {
            Dispose();
        }

        /// <summary>
        /// Unsubscribes from the HCI and closes the wait handle the first time only; later calls
        /// just set the flag again. Table entries and the ACL links they use are left as they are.
        /// </summary>
        public void Dispose()
        {
            if (!isDisposed)
            {
                this.iHCI.ConnectionComplete -= iHCI_ConnectionComplete;
                this.iHCI.ConnectionError -= iHCI_ConnectionError;
                this.iHCI.DisconnectionComplete -= iHCI_DisconnectionComplete;
                this.iHCI.L2capDataReceived -= iHCI_L2capDataReceived;
                Connecting.Close();
            }
            isDisposed = true;
        }

        /// <summary>
        /// Returns the table entry whose two-byte source channel ID equals data[start] and
        /// data[start+1], or null if none. The offset lets callers match a field inside a signaling
        /// command without copying it, e.g. offset 6 for the source CID of a connection response.
        /// </summary>
        private TableItem LinkTableFindSourceCID(byte[] data, int start)
        {
            lock (LinkTable)
            {
                return LinkTable.Find(delegate(TableItem item)
                {
                    return (data[start] == item.SourceChannelID[0] && data[start + 1] == item.SourceChannelID[1]);
                });
            }
        }
        /// <summary>
        /// Asks the HCI to disconnect the ACL link when no table entry still uses this handle.
        /// Callers remove their own entry first, so a count of zero means the channel just closed
        /// was the last one on that link.
        /// </summary>
        private void DisconnectAclLink(byte[] connectionHandle)
        {
            int ItemCount;
            lock (TailLock)
            {
                ItemCount = 0;
                lock (LinkTable)
                    foreach (TableItem item in LinkTable)
                    {
                        if (item.ConnectionHandle[0] == connectionHandle[0] && item.ConnectionHandle[1] == connectionHandle[1])
                        {
                            ItemCount++;
                        }
                    }
                if (ItemCount == 0)
                { iHCI.Disconnect(connectionHandle, 0x13); }
            }
        }
        /// <summary>
        /// Variant used by Connect's failure paths: it removes the given entry itself, recycling
        /// its ID only if it was still present, and then applies the same last-channel check.
        /// </summary>
        private void DisconnectAclLink(byte[] connectionHandle, TableItem excludeItem)
        {
            int ItemCount;
            lock (TailLock)
            {
                ItemCount = 0;
                lock (LinkTable)
                {
                    if (LinkTable.Remove(excludeItem))//Recyle SourceChannelID once, unless the item already left the table and gave it back
                        SourceChannelIdPool.Push((ushort)(excludeItem.SourceChannelID[0] | (excludeItem.SourceChannelID[1] << 8)));
                    foreach (TableItem item in LinkTable)
                    {
                        if (item.ConnectionHandle[0] == connectionHandle[0] && item.ConnectionHandle[1] == connectionHandle[1])
                        {
                            ItemCount++;
                        }
                    }
                }
                if (ItemCount == 0)
                { iHCI.Disconnect(connectionHandle, 0x13); }
            }
        }
        /// <summary>
        /// Per-channel L2CAP state machine. Each call runs under lock(item), so events for one
        /// channel are applied one at a time, and an event the current state does not handle is
        /// ignored. Outgoing signaling frames are built here in full: a four-byte basic header
        /// (length, then CID 0x0001) followed by code, identifier, command length and fields, all
        /// little-endian.
        /// </summary>
        private void StateMachine(TableItem item, L2capEvent eventCode, byte[] data)
        {
            lock (item)
                switch (item.CurrentState)
                {
                    #region CLOSED
                    case L2capState.CLOSED:
                        switch (eventCode)
                        {
                            // Local open request from Connect. The entry joins the table before
                            // the request goes out, so the remote's connection response can be
                            // matched by its source channel ID.
                            case L2capEvent.OpenChannel_Req:
                                {
                                    item.CurrentState = L2capState.WAIT_CONNECT_RSP;
                                    lock (LinkTable)
                                    {
                                        LinkTable.Add(item);//Add the new item to connectionTable
                                    }
                                    // Connection Request (code 0x02); basic length 8 = 4-byte
                                    // command header + 2-byte PSM + 2-byte source CID.
                                    byte[] temp = new byte[12];

                                    temp[0] = 8; temp[1] = 0;//Length
                                    temp[2] = 0x01; temp[3] = 0;//Destinationchannelid Signaling
                                    temp[4] = 0x02;//Code
                                    temp[5] = Identifier++;//Identifier
                                    temp[6] = 0x04; temp[7] = 0;//Length
                                    temp[8] = item.PSM[0];
                                    temp[9] = item.PSM[1];
                                    // Chooses the source channel ID: a recycled one if any,
                                    // otherwise the next fresh one. E.g. with an empty pool and
                                    // the hat at 0x0040, the channel gets 0x0040 and the hat moves
                                    // to 0x0041; if that channel is later removed, 0x0040 is
                                    // pushed and the next Connect pops it again.
                                    if (SourceChannelIdPool.Count == 0)
                                    {
                                        SourceChannelIDPointer = SourceChannelIdHat;
                                        SourceChannelIdHat++;
                                        if (SourceChannelIdHat == 0)
                                        {
                                            SourceChannelIdHat = 0x0040;
                                        }
                                    }
                                    else
                                    {
                                        SourceChannelIDPointer = SourceChannelIdPool.Pop();
                                    }
                                    // Stored little-endian, so 0x0041 becomes {0x41, 0x00}; every
                                    // table lookup compares these two bytes against incoming
                                    // frames.
                                    item.SourceChannelID[0] = (byte)(SourceChannelIDPointer & 0xFF);
                                    item.SourceChannelID[1] = (byte)((SourceChannelIDPointer >> 8) & 0xFF);
                                    temp[10] = item.SourceChannelID[0];//SourceCID
                                    temp[11] = item.SourceChannelID[1];//SourceCID

                                    iHCI.SendAclData(item.ConnectionHandle, 0x0, temp);
                                }
                                break;
                            default: break;
                        }
                        break;
                    #endregion

                    #region WAIT_CONNECT_RSP
                    case L2capState.WAIT_CONNECT_RSP:
                        switch (eventCode)
                        {
                            // Connection response fields: destination CID at 4-5 (the remote's
                            // channel), source CID at 6-7 (ours, used for the lookup), result at
                            // 8-9.
                            case L2capEvent.L2CAP_ConnectRsp:
                                {
                                    // Little-endian result: 0 is success, 1 is pending, and
                                    // anything larger is a refusal, each handled by one of the
                                    // three independent checks below.
                                    ushort response = (ushort)(data[8] | (data[9] << 8));//Result
                                    if (response == 0)//Success
                                    {
                                        // The remote's CID becomes the destination for all later
                                        // frames on this channel. SignalingHandler fires
                                        // ConfigureChannel_Req right after this event, which sends
                                        // our configuration request from WAIT_CONFIG.
                                        item.CurrentState = L2capState.WAIT_CONFIG;
                                        item.DestinationChannelID[0] = data[4];
                                        item.DestinationChannelID[1] = data[5];
                                    }

                                    if (response == 0x0001)//PendingReserved
                                    {
                                        item.CurrentState = L2capState.WAIT_CONNECT_RSP;
                                    }//A refuse message should get from other devices.

                                    // Refusal: the entry is removed and its ID recycled, the ACL
                                    // link may be dropped, and Connect is woken; Connect then sees
                                    // CLOSED and returns -10.
                                    if (response > 0x0001)//ErrorReserved
                                    {
                                        item.CurrentState = L2capState.CLOSED;
                                        lock (LinkTable)
                                        {
                                            LinkTable.Remove(item);//Remove the item from connectionTable
                                        }
                                        SourceChannelIdPool.Push((ushort)(item.SourceChannelID[0] | (item.SourceChannelID[1] << 8)));//Recyle SourceChannelID
                                        DisconnectAclLink(item.ConnectionHandle);
                                        Connecting.Set();
                                    }
                                }
                                break;
                            default: break;
                        }
                        break;
                    #endregion

                    #region WAIT_CONFIG
                    case L2capState.WAIT_CONFIG:
                        switch (eventCode)
                        {
                            // The remote's configuration request was handled before ours was sent.
                            // It is parsed and accepted, and our own request follows from
                            // WAIT_SEND_CONFIG.
                            case L2capEvent.L2CAP_ConfigReq:
                                {
                                    item.CurrentState = L2capState.WAIT_SEND_CONFIG;

                                    // Walks the options starting at offset 8, after code,
                                    // identifier, length, destination CID and flags. Each option
                                    // is type, length, value. Only MTU is stored; the other known
                                    // types skip a fixed size that includes the length byte, e.g.
                                    // a flush timeout skips 3 = length byte + 2-byte value.
                                    for (int i = 8; i < data.Length; )
                                    {
                                        byte type = data[i++];
                                        if (type == (byte)L2capOption.Mtu)
                                        {
                                            // Skips the MTU option's length byte and reads its two
                                            // little-endian value bytes into the entry.
                                            i++;
                                            item.MTU[0] = data[i++];
                                            item.MTU[1] = data[i++];
                                        }
                                        else
                                        {
                                            if (type == (byte)L2capOption.FlushTimeout)
                                            {
                                                i += 3;
                                            }
                                            else if (type == (byte)L2capOption.QosFlowSpecifications)
                                            {
                                                i += 23;
                                            }
                                            else if (type == (byte)L2capOption.RetransmissionFlowControlMode)
                                            {
                                                i += 10;
                                            }
                                            else
                                            {
                                                i += 1 + data[i];//other options: length, then value
                                            }
                                        }
                                    }

                                    // Configuration Response (code 0x05) with flags 0 and result
                                    // 0, so the remote's options are accepted as sent. The
                                    // identifier is copied from the request so the remote can pair
                                    // the two.
                                    byte[] send = new byte[14];

                                    send[0] = 10; send[1] = 0;//Length
                                    send[2] = 0x01; send[3] = 0;//Destinationchannelid Signaling
                                    send[4] = 0x05;//Code
                                    send[5] = data[1];//Identifier
                                    send[6] = 0x06; send[7] = 0;//Length
                                    send[8] = item.DestinationChannelID[0];//Source CID
                                    send[9] = item.DestinationChannelID[1];//Source CID
                                    send[10] = 0x00; send[11] = 0x00;//Flags
                                    send[12] = 0x00; send[13] = 0x00;//result

                                    iHCI.SendAclData(item.ConnectionHandle, 0x0, send);
                                }
                                break;
                            // Normal path right after a successful connection response. It sends
                            // our Configuration Request (code 0x04) carrying only the MTU option,
                            // then waits for both the remote's response and the remote's own
                            // request, in either order.
                            case L2capEvent.ConfigureChannel_Req:
                                {
                                    item.CurrentState = L2capState.WAIT_CONFIG_REQ_RSP;

                                    byte[] send = new byte[16];
                                    send[0] = 12; send[1] = 0;//Length
                                    send[2] = 0x01; send[3] = 0;//Destinationchannelid Signaling
                                    send[4] = 0x04;//Code
                                    send[5] = Identifier++;//Identifier
                                    send[6] = 0x08; send[7] = 0;//Length
                                    send[8] = item.DestinationChannelID[0];//Destination CID
                                    send[9] = item.DestinationChannelID[1];//Destination CID
                                    send[10] = 0x00; send[11] = 0x00;//Flags
                                    send[12] = (byte)L2capOption.Mtu;//ConfigurationOptions Type
                                    send[13] = 0x02;
                                    send[14] = (byte)(LocalMTU & 0xFF);//ConfigurationOptions MTU
                                    send[15] = (byte)(LocalMTU >> 8);
                                    iHCI.SendAclData(item.ConnectionHandle, 0x0, send);
                                }
                                break;
                            default: break;
                        }
                        break;
                    #endregion

                    #region WAIT_SEND_CONFIG
                    case L2capState.WAIT_SEND_CONFIG:
                        switch (eventCode)
                        {
                            // Our configuration request, sent after the remote's request was
                            // already answered; only the response to ours is still outstanding.
                            case L2capEvent.ConfigureChannel_Req:
                                {
                                    item.CurrentState = L2capState.WAIT_CONFIG_RSP;

                                    byte[] send = new byte[16];
                                    send[0] = 12; send[1] = 0;//Length
                                    send[2] = 0x01; send[3] = 0;//Destinationchannelid Signaling
                                    send[4] = 0x04;//Code
                                    send[5] = Identifier++;//Identifier
                                    send[6] = 0x08; send[7] = 0;//Length
                                    send[8] = item.DestinationChannelID[0];//Destination CID
                                    send[9] = item.DestinationChannelID[1];//Destination CID
                                    send[10] = 0x00; send[11] = 0x00;//Flags
                                    send[12] = (byte)L2capOption.Mtu;//ConfigurationOptions Type
                                    send[13] = 0x02;
                                    send[14] = (byte)(LocalMTU & 0xFF);//ConfigurationOptions MTU
                                    send[15] = (byte)(LocalMTU >> 8);
                                    iHCI.SendAclData(item.ConnectionHandle, 0x0, send);
                                }
                                break;
                            default: break;
                        }
                        break;
                    #endregion

                    #region WAIT_CONFIG_REQ_RSP
                    case L2capState.WAIT_CONFIG_REQ_RSP:
                        switch (eventCode)
                        {

                            // The remote's request came before the response to ours: answer it,
                            // then wait only for that response.
                            case L2capEvent.L2CAP_ConfigReq:
                                {

                                    item.CurrentState = L2capState.WAIT_CONFIG_RSP;

                                    byte[] send = new byte[14];

                                    send[0] = 10; send[1] = 0;//Length
                                    send[2] = 0x01; send[3] = 0;//Destinationchannelid Signaling
                                    send[4] = 0x05;//Code
                                    send[5] = data[1];//Identifier
                                    send[6] = 0x06; send[7] = 0;//Length
                                    send[8] = item.DestinationChannelID[0];//Source CID
                                    send[9] = item.DestinationChannelID[1];//Source CID
                                    send[10] = 0x00; send[11] = 0x00;//Flags
                                    send[12] = 0x00; send[13] = 0x00;//result
                                    iHCI.SendAclData(item.ConnectionHandle, 0x0, send);
                                }
                                break;
                            // The response to our request came first; the channel opens once the
                            // remote's own request is answered.
                            case L2capEvent.L2CAP_ConfigRsp:
                                item.CurrentState = L2capState.WAIT_CONFIG_REQ;
                                break;
                            default: break;
                        }
                        break;
                    #endregion

                    #region WAIT_CONFIG_REQ
                    case L2capState.WAIT_CONFIG_REQ:
                        switch (eventCode)
                        {
                            // Last step of the response-first order: answer the remote's request,
                            // open the channel and wake Connect.
                            case L2capEvent.L2CAP_ConfigReq:
                                {

                                    item.CurrentState = L2capState.OPEN;

                                    byte[] send = new byte[14];

                                    send[0] = 10; send[1] = 0;//Length
                                    send[2] = 0x01; send[3] = 0;//Destinationchannelid Signaling
                                    send[4] = 0x05;//Code
                                    send[5] = data[1];//Identifier
                                    send[6] = 0x06; send[7] = 0;//Length
                                    send[8] = item.DestinationChannelID[0];//Source CID
                                    send[9] = item.DestinationChannelID[1];//Source CID
                                    send[10] = 0x00; send[11] = 0x00;//Flags
                                    send[12] = 0x00; send[13] = 0x00;//result
                                    iHCI.SendAclData(item.ConnectionHandle, 0x0, send);

                                    Connecting.Set();
                                }
                                break;
                            default: break;
                        }
                        break;
                    #endregion

                    #region WAIT_CONFIG_RSP
                    case L2capState.WAIT_CONFIG_RSP:
                        switch (eventCode)
                        {
                            // Last step of the request-first order: the response to our request
                            // opens the channel and wakes Connect.
                            case L2capEvent.L2CAP_ConfigRsp:
                                item.CurrentState = L2capState.OPEN;
                                Connecting.Set();
                                break;
                            default: break;
                        }
                        break;
                    #endregion

                    #region OPEN
                    case L2capState.OPEN:
                        switch (eventCode)
                        {
                            //-----Actions about data-----//
                            case L2capEvent.SendData_Req:
                                // Prepends the basic header to the caller's payload: the low 16
                                // bits of its length, then the remote's CID. E.g. 3 bytes become
                                // {3, 0, dcidLo, dcidHi, b0, b1, b2}.
                                byte[] temp = new byte[data.Length + 4];
                                temp[0] = (byte)(data.Length & 0xFF);
                                temp[1] = (byte)((data.Length >> 8) & 0xFF);
                                temp[2] = item.DestinationChannelID[0];
                                temp[3] = item.DestinationChannelID[1];
                                for (int i = 0; i < data.Length; i++)
                                {
                                    temp[i + 4] = data[i];
                                }
                                iHCI.SendAclData(item.ConnectionHandle, 0x0, temp);
                                break;
                            case L2capEvent.L2CAP_Data:
                                // data is the whole frame from iHCI_L2capDataReceived, and its
                                // header length says how many payload bytes follow the 4-byte
                                // header. E.g. with 10 bytes, a length of 6 copies bytes 4-9 and a
                                // length of 8 drops the frame; with 12 bytes and a length of 6,
                                // the last 2 bytes are ignored.
                                int payloadLength = data[0] | (data[1] << 8);
                                if (payloadLength > data.Length - 4)
                                {
                                    break;
                                }
                                byte[] payload = new byte[payloadLength];
                                for (int i = 0; i < payload.Length; i++)
                                {
                                    payload[i] = data[i + 4];
                                }
                                // The payload goes to SDP listeners for PSM 0x0001 and to RFCOMM
                                // listeners for PSM 0x0003; channels with any other PSM deliver
                                // nothing.
                                if (item.PSM[0] == 0x01 && item.PSM[1] == 0x00)
                                {
                                    OnSdpDataReceived(item.btd, item.SourceChannelID, payload);
                                }

                                if (item.PSM[0] == 0x03 && item.PSM[1] == 0x00)
                                {
                                    OnRfcommDataReceived(item.btd, item.SourceChannelID, payload);
                                }
                                break;
                            //-----Actions about disconnect request-----//
                            case L2capEvent.L2CAP_DisconnectReq:
                                // The remote closes an open channel. We send the Disconnection
                                // Response (code 0x07), remove the entry, recycle its ID, drop the
                                // ACL link if this was its last channel, and notify listeners.
                                item.CurrentState = L2capState.CLOSED;

                                byte[] disconnectResponseOnA = new byte[12];
                                disconnectResponseOnA[0] = 8; disconnectResponseOnA[1] = 0;//Length
                                disconnectResponseOnA[2] = 0x01; disconnectResponseOnA[3] = 0;//Destinationchannelid Signaling
                                disconnectResponseOnA[4] = 0x07;//Code
                                disconnectResponseOnA[5] = data[1];//Identifier
                                disconnectResponseOnA[6] = 0x04; disconnectResponseOnA[7] = 0;//Length
                                disconnectResponseOnA[8] = item.SourceChannelID[0];//Destination CID of the request: this side's
                                disconnectResponseOnA[9] = item.SourceChannelID[1];
                                disconnectResponseOnA[10] = item.DestinationChannelID[0];//Source CID of the request: the remote's
                                disconnectResponseOnA[11] = item.DestinationChannelID[1];
                                iHCI.SendAclData(item.ConnectionHandle, 0x0, disconnectResponseOnA);

                                lock (LinkTable)
                                {
                                    LinkTable.Remove(item);//Remove the item from connectionTable
                                }
                                SourceChannelIdPool.Push((ushort)(item.SourceChannelID[0] | (item.SourceChannelID[1] << 8)));//Recyle SourceChannelID
                                DisconnectAclLink(item.ConnectionHandle);

                                if (item.PSM[0] == 0x01 && item.PSM[1] == 0x00)
                                {
                                    OnL2capLinkRemovedForSdp(item.btd, item.SourceChannelID);
                                }

                                if (item.PSM[0] == 0x03 && item.PSM[1] == 0x00)
                                {
                                    OnL2capLinkRemovedForRfcomm(item.btd, item.SourceChannelID);
                                }
                                break;
                            //-----Actions about close request-----//
                            case L2capEvent.CloseChannel_Req:
                                // Local close: send a Disconnection Request (code 0x06) with the
                                // remote's CID as destination and ours as source. Teardown
                                // finishes when the response, or a crossing request, arrives in
                                // WAIT_DISCONNECT.
                                item.CurrentState = L2capState.WAIT_DISCONNECT;

                                byte[] disconnectRequestFromA = new byte[12];
                                disconnectRequestFromA[0] = 8; disconnectRequestFromA[1] = 0;//Length
                                disconnectRequestFromA[2] = 0x01; disconnectRequestFromA[3] = 0;//Destinationchannelid Signaling
                                disconnectRequestFromA[4] = 0x06;//Code
                                disconnectRequestFromA[5] = Identifier++;//Identifier
                                disconnectRequestFromA[6] = 0x04; disconnectRequestFromA[7] = 0;//Length
                                disconnectRequestFromA[8] = item.DestinationChannelID[0];
                                disconnectRequestFromA[9] = item.DestinationChannelID[1];
                                disconnectRequestFromA[10] = item.SourceChannelID[0];
                                disconnectRequestFromA[11] = item.SourceChannelID[1];
                                iHCI.SendAclData(item.ConnectionHandle, 0x0, disconnectRequestFromA);
                                break;
                            // A disconnection response with no request of ours outstanding changes
                            // nothing.
                            case L2capEvent.L2CAP_DisconnectRsp:
                                break;
                            default: break;
                        }
                        break;
                    #endregion

                    #region WAIT_DISCONNECT
                    case L2capState.WAIT_DISCONNECT:
                        switch (eventCode)
                        {
                            // The requests crossed: the remote also asked to disconnect, so it is
                            // answered and the channel is torn down without waiting for our
                            // response.
                            case L2capEvent.L2CAP_DisconnectReq:
                                item.CurrentState = L2capState.CLOSED;

                                byte[] disconnectResponseOnB = new byte[12];
                                disconnectResponseOnB[0] = 8; disconnectResponseOnB[1] = 0;//Length
                                disconnectResponseOnB[2] = 0x01; disconnectResponseOnB[3] = 0;//Destinationchannelid Signaling
                                disconnectResponseOnB[4] = 0x07;//Code
                                disconnectResponseOnB[5] = data[1];//Identifier
                                disconnectResponseOnB[6] = 0x04; disconnectResponseOnB[7] = 0;//Length
                                disconnectResponseOnB[8] = item.SourceChannelID[0];//Destination CID of the request: this side's
                                disconnectResponseOnB[9] = item.SourceChannelID[1];
                                disconnectResponseOnB[10] = item.DestinationChannelID[0];//Source CID of the request: the remote's
                                disconnectResponseOnB[11] = item.DestinationChannelID[1];
                                iHCI.SendAclData(item.ConnectionHandle, 0x0, disconnectResponseOnB);

                                lock (LinkTable)
                                {
                                    LinkTable.Remove(item);//Remove the item from connectionTable
                                }
                                SourceChannelIdPool.Push((ushort)(item.SourceChannelID[0] | (item.SourceChannelID[1] << 8)));//Recyle SourceChannelID
                                DisconnectAclLink(item.ConnectionHandle);

                                if (item.PSM[0] == 0x01 && item.PSM[1] == 0x00)
                                {
                                    OnL2capLinkRemovedForSdp(item.btd, item.SourceChannelID);
                                }
                                if (item.PSM[0] == 0x03 && item.PSM[1] == 0x00)
                                {
                                    OnL2capLinkRemovedForRfcomm(item.btd, item.SourceChannelID);
                                }
                                break;
                            // Normal end of a local close; removal, ID recycling, the ACL check
                            // and the notifications match the request path above.
                            case L2capEvent.L2CAP_DisconnectRsp:
                                item.CurrentState = L2capState.CLOSED;
                                lock (LinkTable)
                                {
                                    LinkTable.Remove(item);//Remove the item from connectionTable
                                }
                                SourceChannelIdPool.Push((ushort)(item.SourceChannelID[0] | (item.SourceChannelID[1] << 8)));//Recyle SourceChannelID
                                DisconnectAclLink(item.ConnectionHandle);

                                if (item.PSM[0] == 0x01 && item.PSM[1] == 0x00)
                                {
                                    OnL2capLinkRemovedForSdp(item.btd, item.SourceChannelID);
                                }
                                if (item.PSM[0] == 0x03 && item.PSM[1] == 0x00)
                                {
                                    OnL2capLinkRemovedForRfcomm(item.btd, item.SourceChannelID);
                                }
                                break;
                            default: break;
                        }
                        break;
                        #endregion

                }
        }

#endregion

#region interface
        /// <summary>
        /// Opens an L2CAP channel to btd on the given two-byte little-endian PSM and blocks until
        /// it is OPEN, refused or timed out. On success it returns 0 and the channel's ID arrays,
        /// which are the same arrays the table entry holds. Otherwise it returns a negative code:
        /// the CreateConnection result, -7 or -28 for ACL failures, or -9 or -10 for L2CAP
        /// failures.
        /// </summary>
        public int Connect(BthDevice btd, byte[] PSM, out byte[] sourceChannelID, out byte[] destinationChannelID)
        {
            // Clears any leftover signal so the waits below only see completions that arrive after
            // this point.
            Connecting.Reset();
            sourceChannelID = null;
            destinationChannelID = null;
            TableItem temp = new TableItem();
            temp.btd = btd;
            temp.PSM[0] = PSM[0];
            temp.PSM[1] = PSM[1];
            byte[] aclHandle = null;
//************Critical Area**********//
            lock (TailLock)
            {
//************Critical Area**********//
                aclHandle = iHCI.GetConnectionHandle(btd);
                // No ACL link to this device yet: create one and wait for the HCI completion
                // callback.
                if (aclHandle == null)
                {
                    //ACL con
                    int createConnectionResult = iHCI.CreateConnection(btd, 0xCC18, 0x0000);
                    if (createConnectionResult < 0)
                    {
                        return createConnectionResult;
                    }
                    //等待CONNECTION COMPLETE
                    do
                    {
                        // Each wake-up carries whichever device's ACL completion arrived last; a
                        // completion for another device sends the loop back into another full
                        // wait.
                        if (Connecting.WaitOne((int)timeout, false) == false)
                        {
                            return -7;//Connect timeout
                        }
                        if (temp.btd == ConnectingAclLink.btd)
                        {
                            // iHCI_ConnectionError stores a 0,0 handle, so this means the ACL
                            // connection to this device failed.
                            if (ConnectingAclLink.ConnectionHandle[0] == 0 && ConnectingAclLink.ConnectionHandle[1] == 0)
                            {
                                return -28;//This device is not exist.
                            }
                            else
                            {
                                temp.ConnectionHandle[0] = ConnectingAclLink.ConnectionHandle[0];
                                temp.ConnectionHandle[1] = ConnectingAclLink.ConnectionHandle[1];
                                // These link settings are applied only to a newly created ACL
                                // link, not to a reused one.
                                iHCI.ReadLinkSupervisionTimeout(temp.ConnectionHandle);
                                iHCI.WriteLinkSupervisionTimeout(temp.ConnectionHandle, 0x3E80);
                                iHCI.ReadAutomaticFlushTimeout(temp.ConnectionHandle);
                                break;
                            }
                        }
                    } while ((temp.btd == ConnectingAclLink.btd) == false);
                }
                else
                {
                    // Reuses the existing link. Several channels can share one ACL handle, which
                    // is why DisconnectAclLink counts entries before dropping it.
                    temp.ConnectionHandle[0] = aclHandle[0];
                    temp.ConnectionHandle[1] = aclHandle[1];
                }

                //Through the L2CAP state machine.                    
                    StateMachine(temp, L2capEvent.OpenChannel_Req, null);
            }
            // Second phase, outside TailLock: waits for the state machine to open or refuse the
            // channel.
            if (Connecting.WaitOne((int)timeout, false) == false)
            {
                //Clear wait-disconnect from the table
                lock (LinkTable)
                {
                    // On timeout, entries for this device stuck in WAIT_DISCONNECT are cleared
                    // first, walking backwards so RemoveAt skips nothing. DisconnectAclLink then
                    // removes this attempt's entry, recycles its ID and drops the ACL link if
                    // nothing else uses it.
                    int i = LinkTable.Count;
                    while (true)
                    {
                        i--;
                        if (i < 0)
                            break;
                        if (LinkTable[i].btd == temp.btd && LinkTable[i].CurrentState == L2capState.WAIT_DISCONNECT)
                        {
                            LinkTable.RemoveAt(i);
                        }
                    }
                }

                DisconnectAclLink(temp.ConnectionHandle, temp);
                return -9;//Wait connect response timeout
            }
            // Being woken without reaching OPEN means the remote refused. The refusal branch
            // already removed the entry and recycled its ID, so DisconnectAclLink here only
            // rechecks the link.
            if (temp.CurrentState != L2capState.OPEN)
            {
                DisconnectAclLink(temp.ConnectionHandle, temp);
                return -10;//L2CAP connect failed
            }

            sourceChannelID = temp.SourceChannelID;
            destinationChannelID = temp.DestinationChannelID;

            return 0;
        }


        /// <summary>
        /// Starts closing the channel with this local ID and returns 0 whenever the entry exists,
        /// even if its state ignores the close. Returns -11 when no such channel is in the table.
        /// Completion follows later through the disconnection response.
        /// </summary>
        public int Disconnect(byte[] sourceChannelID)
        {
            TableItem item = LinkTableFindSourceCID(sourceChannelID, 0);
            if (item != null)
            {
                StateMachine(item, L2capEvent.CloseChannel_Req, null);
                return 0;
            }
            return -11;
        }

        /// <summary>
        /// Hands data to the matching channel and returns 0 when the entry exists (data is only
        /// sent in OPEN), or -11 otherwise.
        /// </summary>
        public int SendData(byte[] sourceChannelID, byte[] data)
        {
            TableItem item = LinkTableFindSourceCID(sourceChannelID, 0);
            if (item != null)
            {
                StateMachine(item, L2capEvent.SendData_Req, data);
                return 0;
            }
            return -11;
        }
        #endregion

#region Layer link
        /// <summary>
        /// Entry point for ACL payloads from the HCI. data is one L2CAP basic frame: length at 0-1,
        /// channel ID at 2-3, payload from 4. Frames shorter than that header are dropped.
        /// </summary>
        private void iHCI_L2capDataReceived(BthDevice btd, byte[] connectionHandle, byte[] data)
        {
            if (data == null || data.Length < 4)
            {
                return;
            }
            // CID 0x0001 is the signaling channel. One frame may carry several commands, each with
            // a four-byte header of code, identifier and two-byte length.
            if (data[2] == 0x01 && data[3] == 0x00)
            {
                int index = 4;
                while (index < data.Length)
                {
                    if (data.Length - index < 4)
                    {
                        break;
                    }
                    // Splits commands by their own length fields. E.g. a 14-byte frame holding one
                    // command of length 6: index 4, copy 10 bytes, index becomes 14, loop ends. A
                    // command whose length runs past the end stops the loop, dropping it and
                    // anything after it.
                    ushort length = (ushort)(data[index + 2] | (data[index + 3] << 8));
                    if (length > data.Length - index - 4)
                    {
                        break;
                    }
                    byte[] temp = new byte[length + 4];
                    System.Array.Copy(data, index, temp, 0, temp.Length);
                    index += temp.Length;
                    SignalingHandler(btd, connectionHandle, temp);
                }
            }
            else
            {
                // Any other CID is a data channel. The frame's destination CID is our source
                // channel ID, so the whole frame goes to the matching entry; unknown IDs are
                // dropped.
                byte[] channelID = new byte[2] { data[2], data[3] };
                TableItem item = LinkTableFindSourceCID(channelID, 0);
                if (item != null)
                {
                    StateMachine(item, L2capEvent.L2CAP_Data, data);
                }
            }
        }

        /// <summary>
        /// Dispatches one signaling command (code at 0, identifier at 1, length at 2-3, fields from
        /// 4) to the channel it names. Connection and disconnection responses carry our ID at
        /// offset 6; the other commands carry it at offset 4. Commands for unknown channels are
        /// dropped.
        /// </summary>
        private void SignalingHandler(BthDevice btd, byte[] connectionHandle, byte[] data)
        {
            TableItem item;
            switch (data[0])
            {
                case 0x03:
                    item = LinkTableFindSourceCID(data, 6);
                    if (item != null)
                    {
                        // ConfigureChannel_Req follows the response at once. It acts only in
                        // WAIT_CONFIG or WAIT_SEND_CONFIG, so a pending or refused connection
                        // ignores it.
                        StateMachine(item, L2capEvent.L2CAP_ConnectRsp, data);
                        StateMachine(item, L2capEvent.ConfigureChannel_Req, null);
                    }
                    break;
                case 0x04:
                    item = LinkTableFindSourceCID(data, 4);
                    if (item != null)
                    {
                        StateMachine(item, L2capEvent.L2CAP_ConfigReq, data);
                    }
                    break;
                case 0x05:
                    item = LinkTableFindSourceCID(data, 4);
                    if (item != null)
                    {
                        StateMachine(item, L2capEvent.L2CAP_ConfigRsp, data);
                    }
                    break;
                case 0x06:
                    item = LinkTableFindSourceCID(data, 4);
                    if (item != null)
                    {
                        StateMachine(item, L2capEvent.L2CAP_DisconnectReq, data);
                    }
                    break;
                case 0x07:
                    item = LinkTableFindSourceCID(data, 6);
                    if (item != null)
                    {
                        StateMachine(item, L2capEvent.L2CAP_DisconnectRsp, data);
                    }
                    break;
                // Information Request (code 0x0A) is answered with an Information Response (code
                // 0x0B). The reply echoes the requested info type from bytes 4-5 with result
                // 0x0001 and does not touch the table.
                case 0x0A:
                    byte[] rejectFromA = new byte[12];
                    rejectFromA[0] = 8; rejectFromA[1] = 0;//Length
                    rejectFromA[2] = 0x01; rejectFromA[3] = 0;//Destinationchannelid Signaling
                    rejectFromA[4] = 0x0B;//Code
                    rejectFromA[5] = data[1];//Identifier
                    rejectFromA[6] = 0x04; rejectFromA[7] = 0;//Length
                    rejectFromA[8] = data[4];
                    rejectFromA[9] = data[5];
                    rejectFromA[10] = 0x01; rejectFromA[11] = 0x00;
                    iHCI.SendAclData(connectionHandle, 0x0, rejectFromA);
                    break;
                default:
                    break;
            }
        }
//{--------------Layer Library Handlers-------------}
        private void iHCI_DisconnectionComplete(BthDevice btd, byte reason)
        {
            // The ACL link to btd is gone. Every entry for that device is removed, walking
            // backwards so RemoveAt skips nothing, and each entry's ID is recycled and its RFCOMM
            // or SDP listeners notified, all while LinkTable is locked.
            lock (LinkTable)
            {
                int i = LinkTable.Count;
                while (true)
                {
                    i--;
                    if (i < 0)
                        break;
                    if (btd == LinkTable[i].btd)
                    {
                        if (LinkTable[i].PSM[0] == 0x03 && LinkTable[i].PSM[1] == 0x00)
                        {
                            OnL2capLinkRemovedForRfcomm(btd, LinkTable[i].SourceChannelID);
                        }
                        if (LinkTable[i].PSM[0] == 0x01 && LinkTable[i].PSM[1] == 0x00)
                        {
                            OnL2capLinkRemovedForSdp(btd, LinkTable[i].SourceChannelID);
                        }
                        SourceChannelIdPool.Push((ushort)(LinkTable[i].SourceChannelID[0] | (LinkTable[i].SourceChannelID[1] << 8)));//Recyle SourceChannelID
                        LinkTable.RemoveAt(i);
                    }
                }
            }
        }            
        /// <summary>
        /// ACL connection succeeded: record the device and handle for Connect, then wake it.
        /// </summary>
        private void iHCI_ConnectionComplete(BthDevice btd, byte[] connectionHandle, byte linkType)
        {
            ConnectingAclLink.btd = btd;
            ConnectingAclLink.ConnectionHandle[0] = connectionHandle[0];
            ConnectingAclLink.ConnectionHandle[1] = connectionHandle[1];
            Connecting.Set();
        }
        /// <summary>
        /// ACL connection failed: record the device with a 0,0 handle, which Connect reports as
        /// -28.
        /// </summary>
        private void iHCI_ConnectionError(BthDevice btd, byte errorCode)
        {
            ConnectingAclLink.btd = btd;
            ConnectingAclLink.ConnectionHandle[0] = 0;
            ConnectingAclLink.ConnectionHandle[1] = 0;
            Connecting.Set();
        }
#endregion
        #endregion

#region private class TableItem
        /// <summary>
        /// One channel's state. The ID, PSM, MTU and handle fields are two-byte little-endian
        /// arrays allocated per entry and filled in place.
        /// </summary>
        private class TableItem
        {
            /// <summary>
            /// Device the channel belongs to; compared with == when matching HCI callbacks and
            /// disconnections.
            /// </summary>
            public BthDevice btd;
            public byte[] SourceChannelID = new byte[2];
            public byte[] DestinationChannelID = new byte[2];
            public byte[] PSM = new byte[2];
            /// <summary>
            /// The remote's MTU option value as received in its configuration request.
            /// </summary>
            public byte[] MTU = new byte[2];
            public byte[] ConnectionHandle = new byte[2];
            /// <summary>
            /// New entries start CLOSED, the only state that accepts OpenChannel_Req.
            /// </summary>
            public L2capState CurrentState = L2capState.CLOSED;
        }
#endregion
            
    }
}

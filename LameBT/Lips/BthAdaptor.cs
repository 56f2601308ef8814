/*
 * Joins one transport to HCI, L2CAP, SDP and RFCOMM objects built in the constructor. The
 * constructor subscribes to their events, resets the controller and waits up to about 10 s each
 * for the reset and for the address before the object can be used. Blocking calls send an HCI
 * request and wait on an AutoResetEvent that the matching event handler sets: one for the local
 * name and one for inquiry, whose results are gathered into FoundDevices, one per address. Connect
 * finds the service's RFCOMM channel by SDP, opens RFCOMM and records device, service and channel
 * in ConnectionTable, which Send, Recv and Disconnect search and an RFCOMM link removal prunes.
 * Both lists are locked because handlers change them while callers read them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using LameBT.Layers;
using LameBT.Supports;

namespace LameBT.Lips
{
    /// <summary>
    /// One Bluetooth adaptor: HCI, L2CAP, SDP and RFCOMM joined over one HciUsb
    /// </summary>
    public sealed class BthAdaptor
    {
        /// <summary>
        /// Milliseconds; used for each wait on the controller, and added as a margin to the inquiry
        /// wait.
        /// </summary>
        private const int timeout = 10000;
        /// <summary>
        /// General inquiry access code
        /// </summary>
        private const int GeneralLap = 0x9E8B33;
        /// <summary>
        /// Inquiry length in units of 1.28 seconds
        /// </summary>
        private const byte InquiryLength = 0x04;

        /// <summary>
        /// One row per RFCOMM connection made by Connect: device and service are the key callers
        /// use, and the channel number is what RFCOMM is addressed by.
        /// </summary>
        private class ConnectionItem
        {
            public BthDevice btd;
            public BthService service;
            public byte ChannelNumber;
        }
        private List<ConnectionItem> ConnectionTable = new List<ConnectionItem>();
        private List<BthDevice> FoundDevices = new List<BthDevice>();
        private string LocalName;
        private AutoResetEvent AddressRead = new AutoResetEvent(false);
        private AutoResetEvent NameRead = new AutoResetEvent(false);
        private AutoResetEvent InquiryDone = new AutoResetEvent(false);

        private HciUsb iHciUsb;
        private HCI iHCI;
        private L2CAP iL2CAP;
        private SDP iSDP;
        private RFCOMM iRFCOMM;

        internal BthAdaptor(HciUsb tHciUsb)
        {
            iHciUsb = tHciUsb;
            iHCI = new HCI(iHciUsb);
            iL2CAP = new L2CAP(iHCI);
            iSDP = new SDP(iL2CAP);
            iRFCOMM = new RFCOMM(iL2CAP);
            // The handlers are attached before any command is sent, so a completion that comes
            // quickly still sets its event.
            iHCI.ReadAddressComplete += delegate(byte[] bd_addr) { AddressRead.Set(); };
            iHCI.ReadLocalNameComplete += delegate(string name) { LocalName = name; NameRead.Set(); };
            iHCI.InquiryResult += iHCI_InquiryResult;
            iHCI.InquiryComplete += delegate() { InquiryDone.Set(); };
            iRFCOMM.RfcommLinkRemoved += iRFCOMM_RfcommLinkRemoved;

            iHCI.Reset();
            // Polls every 10 ms, but the loop counts sleeps rather than time, so it gives up after
            // 1000 polls, a little over 10 s. It then closes the layers before throwing, since the
            // caller never gets an object to close.
            for (int waited = 0; !iHciUsb.ReadyToTell; waited += 10)
            {
                if (waited >= timeout)
                {
                    Close();
                    throw new BthException("The adaptor did not complete Reset");
                }
                Thread.Sleep(10);
            }
            // Only the address read is awaited; the buffer size reply is not.
            iHCI.ReadBufferSize();
            iHCI.ReadBD_ADDR();
            if (AddressRead.WaitOne(timeout, false) == false)
            {
                Close();
                throw new BthException("The adaptor did not tell its address");
            }
        }

        /// <summary>
        /// The adaptor's local name
        /// </summary>
        public string AdaptorName
        {
            get
            {
                // The event is reset and the name cleared first, so an earlier Set or an old name
                // can't be returned; a failed request or a timeout gives null.
                NameRead.Reset();
                LocalName = null;
                if (iHCI.ReadLocalName() >= 0)
                    NameRead.WaitOne(timeout, false);
                return LocalName;
            }
            set
            {
                iHCI.WriteLocalName(value);
            }
        }

        /// <summary>
        /// Inquires and returns the devices that answered, one per address
        /// </summary>
        public ReadOnlyCollection<BthDevice> DiscoverDevices()
        {
            lock (FoundDevices)
                FoundDevices.Clear();
            InquiryDone.Reset();
            // Waits for the inquiry length plus the margin: 4 × 1280 ms = 5120 ms, plus 10000 ms,
            // 15120 ms in all. A refused Inquiry skips the wait. The copy returned doesn't change
            // with later inquiries.
            if (iHCI.Inquiry(GeneralLap, InquiryLength, 0) >= 0)
                InquiryDone.WaitOne(InquiryLength * 1280 + timeout, false);
            lock (FoundDevices)
                return new List<BthDevice>(FoundDevices).AsReadOnly();
        }

        /// <summary>
        /// Finds the RFCOMM channel of the service by SDP and connects it. 0 or a negative code.
        /// </summary>
        public int Connect(BthDevice btd, BthService service)
        {
            byte[] sdpChannelID;
            // A positive value is the channel; a negative one is an error code that passes on
            // unchanged as the result.
            int channel = iSDP.FindRfcommChannel(btd, service.GUID, out sdpChannelID);
            int result = channel;
            if (channel > 0)
                result = iRFCOMM.Connect(btd, (byte)channel);
            // The SDP channel is closed once RFCOMM's L2CAP channel is up, so the ACL link stays.
            if (sdpChannelID != null)
                iSDP.Disconnect(sdpChannelID);
            if (result < 0)
                return result;
            // Only a successful connect is recorded. Connecting the same device and service twice
            // adds a second row, and lookups return the first.
            ConnectionItem item = new ConnectionItem();
            item.btd = btd;
            item.service = service;
            item.ChannelNumber = (byte)channel;
            lock (ConnectionTable)
                ConnectionTable.Add(item);
            return 0;
        }

        public int Send(BthDevice btd, BthService service, byte[] data)
        {
            ConnectionItem item = ConnectionTableFind(btd, service);
            if (item == null)
                return -2;
            try
            {
                return iRFCOMM.Send(btd, item.ChannelNumber, data);
            }
            catch (ObjectDisposedException)
            {
                return -11;     // the channel closed meanwhile
            }
        }

        public int Recv(BthDevice btd, BthService service, byte[] data, int start, int maxLength)
        {
            ConnectionItem item = ConnectionTableFind(btd, service);
            if (item == null)
                return -2;
            try
            {
                return iRFCOMM.Recv(btd, item.ChannelNumber, data, start, maxLength);
            }
            catch (ObjectDisposedException)
            {
                return -11;     // the channel closed meanwhile
            }
        }

        /// <summary>
        /// The row is removed before the RFCOMM disconnect, so it is gone even when that returns an
        /// error.
        /// </summary>
        public int Disconnect(BthDevice btd, BthService service)
        {
            ConnectionItem item = ConnectionTableFind(btd, service);
            if (item == null)
                return -2;
            lock (ConnectionTable)
                ConnectionTable.Remove(item);
            return iRFCOMM.Disconnect(btd, item.ChannelNumber);
        }

        public void Close()
        {
            // The transport goes first, so no event reaches a layer whose handles are closed.
            iHciUsb.CloseUsbAdaptor();
            iRFCOMM.Close();
            iSDP.Close();
            iL2CAP.Close();
            iHCI.Close();
        }

        private ConnectionItem ConnectionTableFind(BthDevice btd, BthService service)
        {
            lock (ConnectionTable)
                return ConnectionTable.Find(delegate(ConnectionItem item)
                {
                    // Devices match by address, through BthDevice's == operator.
                    return item.btd == btd && item.service == service;
                });
        }

        /// <summary>
        /// Removes every row with that device and channel, whatever its service.
        /// </summary>
        private void iRFCOMM_RfcommLinkRemoved(BthDevice btd, byte channelNumber)
        {
            lock (ConnectionTable)
                ConnectionTable.RemoveAll(delegate(ConnectionItem item)
                {
                    return item.btd == btd && item.ChannelNumber == channelNumber;
                });
        }

        /// <summary>
        /// The parameters are arrays per field: BD_ADDR[6n], page scan repetition mode[n],
        /// reserved[n], reserved[n], class of device[3n], clock offset[2n].
        /// </summary>
        private void iHCI_InquiryResult(byte numberOfResults, byte[] results)
        {
            // Each device takes 14 bytes spread over the fields: 6+1+1+1+3+2. For n = 2, the
            // addresses are at 0 and 6, the page scan modes at 12 and 13, and the clock offsets at
            // 24–25 and 26–27; the reserved bytes and class of device are skipped. A buffer
            // shorter than 14n is dropped whole.
            int n = numberOfResults;
            if (results.Length < n * 14)
                return;
            for (int i = 0; i < n; i++)
            {
                BthDevice btd = new BthDevice(results, i * 6);
                btd.PageScanRepetitionMode = results[6 * n + i];
                btd.ClockOffset = new byte[2] { results[12 * n + 2 * i], results[12 * n + 2 * i + 1] };
                lock (FoundDevices)
                {
                    // A device reported twice in one inquiry is kept once, as first seen.
                    if (!FoundDevices.Exists(delegate(BthDevice found) { return found == btd; }))
                        FoundDevices.Add(btd);
                }
            }
        }
    }
}

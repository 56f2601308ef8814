/*
 * Signatures of the events each layer raises to the one above: raw packets from the transport,
 * decoded HCI events tied to a device, L2CAP payloads and channel losses split between SDP and
 * RFCOMM, and RFCOMM link losses by device and channel number.
 */
using LameBT.Lips;

namespace LameBT.Supports
{
    /// <summary>
    /// Delegate types of the events raised between the layers
    /// </summary>
    public static class BthEventDelegates
    {
        // HciUsb
        public delegate void HciEventReceivedHandler(byte[] data);
        /// <summary>
        /// As HciUsb raises them, both carry the packet without the H4 type byte: an event starts
        /// with its code and length, ACL data with handle and flags, then length.
        /// </summary>
        public delegate void AclDataReceivedHandler(byte[] data);

        // HCI
        public delegate void L2capDataReceivedHandler(BthDevice btd, byte[] connectionHandle, byte[] data);
        public delegate void HciCommandErrorHandler(string command, byte errorCode);
        public delegate void HciSemaphoreTimeoutHandler(bool commandOrData);
        public delegate void InquiryCompleteHandler();
        /// <summary>
        /// results holds one array per field, each numberOfResults entries long, laid out as
        /// BthAdaptor reads it.
        /// </summary>
        public delegate void InquiryResultHandler(byte numberOfResults, byte[] results);
        public delegate void ConnectionCompleteHandler(BthDevice btd, byte[] connectionHandle, byte linkType);
        public delegate void ConnectionErrorHandler(BthDevice btd, byte errorCode);
        public delegate void DisconnectionCompleteHandler(BthDevice btd, byte reason);
        public delegate void ReadAddressCompleteHandler(byte[] bd_addr);
        public delegate void RemoteNameRequestCompleteHanlder(byte[] bd_addr, string name);
        public delegate void ReadLocalNameCompleteHandler(string name);

        // L2CAP
        public delegate void SdpDataReceivedHandler(BthDevice btd, byte[] sourceChannelID, byte[] data);
        public delegate void RfcommDataReceivedHandler(BthDevice btd, byte[] sourceChannelID, byte[] data);
        public delegate void L2capLinkRemovedForSdpHandler(BthDevice btd, byte[] sourceChannelID);
        public delegate void L2capLinkRemovedForRfcommHandler(BthDevice btd, byte[] sourceChannelID);

        // RFCOMM
        public delegate void RfcommLinkRemovedHandler(BthDevice btd, byte channelNumber);
    }
}

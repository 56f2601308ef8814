using System;
using System.Threading;
using LameBT.Lips;
using LameBT.Supports;

namespace LameBT.Layers
{
    /// <summary>
    /// SDP client: finds the RFCOMM channel of a service by its 128-bit UUID over an L2CAP channel
    /// on PSM 0x0001.
    /// </summary>
    internal sealed class SDP : IDisposable
    {
        private const uint timeout = 10000;
        private L2CAP iL2CAP;
        private ushort TransactionID = 0;
        private byte[] WaitingChannelID;
        private byte[] Reply;
        private AutoResetEvent ReplyReceived = new AutoResetEvent(false);
        private bool isDisposed;

        public SDP(L2CAP tL2CAP)
        {
            iL2CAP = tL2CAP;
            iL2CAP.SdpDataReceived += iL2CAP_SdpDataReceived;
            iL2CAP.L2capLinkRemovedForSdp += iL2CAP_L2capLinkRemovedForSdp;
        }

        public void Close()
        {
            Dispose();
        }

        public void Dispose()
        {
            if (!isDisposed)
            {
                iL2CAP.SdpDataReceived -= iL2CAP_SdpDataReceived;
                iL2CAP.L2capLinkRemovedForSdp -= iL2CAP_L2capLinkRemovedForSdp;
                ReplyReceived.Close();
            }
            isDisposed = true;
        }

        /// <summary>
        /// Opens the SDP channel and asks for the ProtocolDescriptorList of the service. Returns the
        /// RFCOMM channel, -30 when the device has no such service, -7 when no reply comes, or the
        /// L2CAP result. The SDP channel stays open: the caller closes it with Disconnect.
        /// </summary>
        public int FindRfcommChannel(BthDevice btd, byte[] uuid, out byte[] sourceChannelID)
        {
            byte[] destinationChannelID;
            int result = iL2CAP.Connect(btd, new byte[2] { 0x01, 0x00 }, out sourceChannelID, out destinationChannelID);
            if (result < 0)
                return result;

            // ServiceSearchAttributeRequest: pattern { UUID-128 }, 0xFFFF bytes at most,
            // attributes { 0x0004 }, no continuation state.
            byte[] request = new byte[32];
            request[0] = 0x06;
            TransactionID++;
            request[1] = (byte)(TransactionID >> 8);
            request[2] = (byte)TransactionID;
            request[3] = 0x00; request[4] = 27;     // parameter length
            request[5] = 0x35; request[6] = 17;     // sequence of 17 bytes
            request[7] = 0x1C;                      // UUID, 16 bytes
            Array.Copy(uuid, 0, request, 8, 16);
            request[24] = 0xFF; request[25] = 0xFF; // maximum attribute byte count
            request[26] = 0x35; request[27] = 3;    // sequence of 3 bytes
            request[28] = 0x09;                     // unsigned int, 2 bytes
            request[29] = 0x00; request[30] = 0x04; // ProtocolDescriptorList
            request[31] = 0x00;                     // continuation state

            ReplyReceived.Reset();
            Reply = null;
            WaitingChannelID = sourceChannelID;
            result = iL2CAP.SendData(sourceChannelID, request);
            if (result < 0)
                return result;
            if (ReplyReceived.WaitOne((int)timeout, false) == false || Reply == null)
                return -7;
            return ParseRfcommChannel(Reply);
        }

        public int Disconnect(byte[] sourceChannelID)
        {
            return iL2CAP.Disconnect(sourceChannelID);
        }

        /// <summary>
        /// Reads the RFCOMM channel from a ServiceSearchAttributeResponse: the unsigned integer that
        /// follows the RFCOMM UUID (0x0003) in the attribute lists. -30 when there is none.
        /// </summary>
        public static int ParseRfcommChannel(byte[] pdu)
        {
            if (pdu == null || pdu.Length < 7 || pdu[0] != 0x07)
                return -30;
            int end = 7 + (pdu[5] << 8 | pdu[6]);
            if (end > pdu.Length)
                return -30;
            bool afterRfcomm = false;
            int index = 7;
            while (index < end)
            {
                int type = pdu[index] >> 3;
                int sizeIndex = pdu[index] & 0x07;
                index++;
                int size;
                if (sizeIndex < 5)
                    size = (type == 0) ? 0 : (1 << sizeIndex);
                else
                {
                    int count = 1 << (sizeIndex - 5);
                    if (index + count > end)
                        return -30;
                    size = 0;
                    for (int i = 0; i < count; i++)
                        size = (size << 8) | pdu[index++];
                }
                // sequences and alternatives are entered, their elements follow
                if (type == 6 || type == 7)
                    continue;
                if (index + size > end)
                    return -30;
                if (afterRfcomm && type == 1 && size == 1)
                    return pdu[index];
                afterRfcomm = (type == 3 && size == 2 && pdu[index] == 0x00 && pdu[index + 1] == 0x03);
                index += size;
            }
            return -30;
        }

        private void iL2CAP_SdpDataReceived(BthDevice btd, byte[] sourceChannelID, byte[] data)
        {
            byte[] waiting = WaitingChannelID;
            if (waiting != null && waiting[0] == sourceChannelID[0] && waiting[1] == sourceChannelID[1])
            {
                Reply = data;
                ReplyReceived.Set();
            }
        }

        private void iL2CAP_L2capLinkRemovedForSdp(BthDevice btd, byte[] sourceChannelID)
        {
            byte[] waiting = WaitingChannelID;
            if (waiting != null && waiting[0] == sourceChannelID[0] && waiting[1] == sourceChannelID[1])
                ReplyReceived.Set();
        }
    }
}

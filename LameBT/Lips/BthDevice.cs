using System;
using System.Collections.ObjectModel;

namespace LameBT.Lips
{
    /// <summary>
    /// Bluetooth device
    /// </summary>
    public sealed class BthDevice
    {
        private byte[] _Address = new byte[6];
        /// <summary>
        /// Device address, byte 0 lowest, as HCI carries it
        /// </summary>
        public ReadOnlyCollection<byte> Address
        {
            get { return Array.AsReadOnly(_Address); }
        }

        /// <summary>
        /// Page scan repetition mode, from inquiry
        /// </summary>
        public byte PageScanRepetitionMode { get; internal set; }

        /// <summary>
        /// Clock offset (2 bytes), from inquiry
        /// </summary>
        public byte[] ClockOffset { get; internal set; }

        /// <summary>
        /// BluetoothDevice object constructor
        /// </summary>
        /// <param name="address">Address with byte 0 lowest, e.g. 0x10203040506</param>
        public BthDevice(long address)
        {
            ClockOffset = new byte[2];
            for (int i = 0; i < 6; i++)
                _Address[i] = (byte)(address >> (8 * i));
        }

        /// <summary>
        /// BluetoothDevice object constructor
        /// </summary>
        /// <param name="data">Six address bytes from start on, as in HCI events</param>
        public BthDevice(byte[] data, int start)
        {
            ClockOffset = new byte[2];
            Array.Copy(data, start, _Address, 0, 6);
        }

        /// <summary>
        /// Compare operator
        /// </summary>
        public static bool operator ==(BthDevice btd1, BthDevice btd2)
        {
            // Only the address bytes are compared.
            if (!object.Equals(btd2, null) && !object.Equals(btd1, null))
            {
                for (int i = 0; i < 6; i++)
                {
                    if (btd1._Address[i] != btd2._Address[i]) { return false; }
                }
                return true;
            }
            else
            {
                if (object.Equals(btd2, null) && object.Equals(btd1, null)) { return true; } else { return false; }
            }
        }

        /// <summary>
        /// Not equal operator
        /// </summary>
        public static bool operator !=(BthDevice btd1, BthDevice btd2)
        {
            return !(btd1 == btd2);
        }

        /// <summary>
        /// Equals
        /// </summary>
        public override bool Equals(object obj)
        {
            return this == (obj as BthDevice);
        }

        /// <summary>
        /// GetHashCode
        /// </summary>
        public override int GetHashCode()
        {
            return BitConverter.ToInt32(_Address, 0);
        }
    }
}

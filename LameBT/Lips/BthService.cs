/*
 * Models a Bluetooth service as a display name plus a 16-byte identifier, where equality depends
 * only on the identifier bytes. The == and != operators compare those bytes one by one, Equals
 * goes through ==, and GetHashCode mixes two slices of the same bytes, so equal services always
 * hash alike.
 */
using System;
using System.Collections.Generic;

namespace LameBT.Lips
{
    /// <summary>
    /// Bluetooth service
    /// </summary>
    public sealed class BthService
    {
        private string _Name;
        /// <summary>
        /// Называние сервиса
        /// </summary>
        public string Name
        {
            get { return _Name; }
        }

        /// <summary>
        /// Уникальный GUID сервиса
        /// </summary>
        public byte[] GUID = new byte[16];

        /// <summary>
        /// BluetoothService object constructor
        /// </summary>
        /// <param name="name">Name of Service (not unique)</param>
        /// <param name="guid">Unique GUID for this service</param>
        public BthService(string name, byte[] guid)
        {
            _Name = name;
            // The bytes are copied into this object's own 16-byte buffer, so later changes to the
            // caller's array do not reach it; any other length throws.
            if (guid.Length == 16)
            {
                guid.CopyTo(GUID, 0);
            }
            else
            {
                throw new ArgumentException("GUID length error");
            }
        }

        /// <summary>
        /// Compare operator
        /// </summary>
        public static bool operator ==(BthService bts1, BthService bts2)
        {
            // The name plays no part, so two services with different names but the same 16 bytes
            // are equal.
            if (!object.Equals(bts2, null) && !object.Equals(bts1, null))
            {
                for (int i = 0; i < 16; i++)
                {
                    if (bts1.GUID[i] != bts2.GUID[i]) { return false; }
                }
                return true;
            }
            else
            {
                // Two nulls are equal, while exactly one null makes the pair unequal.
                if (object.Equals(bts2, null) && object.Equals(bts1, null)) { return true; } else { return false; }
            }
        }

        /// <summary>
        /// Not equal operator
        /// </summary>
        public static bool operator !=(BthService bts1, BthService bts2)
        {
            // Mirrors == branch for branch, so the two operators must be changed together.
            if (!object.Equals(bts2, null) && !object.Equals(bts1, null))
            {
                for (int i = 0; i < 16; i++)
                {
                    if (bts1.GUID[i] != bts2.GUID[i]) { return true; }
                }
                return false;
            }
            else
            {
                if (object.Equals(bts2, null) && object.Equals(bts1, null)) { return false; } else { return true; }
            }
        }

        /// <summary>
        /// Equals
        /// </summary>
        public override bool Equals(object obj)
        {
            // For an object that is not a BthService, as yields null, and since this is never null
            // the comparison returns false.
            return this == (obj as BthService);
        }

        /// <summary>
        /// GetHashCode
        /// </summary>
        public override int GetHashCode()
        {
            // Reads bytes 0–3 and 12–15 as two Int32 values and XORs them; bytes 4–11 do not
            // affect the hash.
            return BitConverter.ToInt32(GUID, 0) ^ BitConverter.ToInt32(GUID, 12);
        }
    }
}

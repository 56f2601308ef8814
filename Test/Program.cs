/*
 * Drives the first installed Bluetooth adaptor through a full session: it prints and renames the
 * adaptor, discovers devices, connects to one the user picks under a service, sends five bytes,
 * receives into a three-byte buffer, then disconnects and closes. Every call uses list index 0.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading;

using LameBT.Lips;

namespace Test
{
    class Program
    {
        private static ReadOnlyCollection<BthAdaptor> BthAdaptorList;

        static void Main(string[] args)
        {
            BthDevice bthDevice = new BthDevice(0x10203040506);
            BthAdaptorList = BthCluster.InstalledBthAdaptors;

            Thread.Sleep(1000);

            Console.WriteLine(BthAdaptorList[0].AdaptorName);
            BthAdaptorList[0].AdaptorName = "LameBT";
            Console.WriteLine("Searching...");
            var devices = BthAdaptorList[0].DiscoverDevices();
            foreach (var device in devices)
            {
                for (int i = 5; i >= 0; i--)
                {
                    // Prints indices 5 down to 0, so the byte at index 5 comes first.
                    Console.Write("{0} ", device.Address[i].ToString("X2"));
                }
                Console.WriteLine();
            }
            Console.WriteLine("Choose one to connect...");
            // Convert.ToByte throws on non-numeric text or values above 255.
            byte index = Convert.ToByte(Console.ReadLine());
            var service = new BthService("test", new byte[] { 0x29, 0xF9, 0xC0, 0xFD, 0xBB, 0x6E, 0x47, 0x97, 0x9F, 0xA9, 0x3E, 0xC9, 0xA8, 0x54, 0x29, 0x0C });
            BthAdaptorList[0].Connect(devices[index], service);

            int cid = 6688;
            // A leading 1, then cid big-endian: 6688 is 0x1A20, giving 1, 0, 0, 0x1A, 0x20.
            byte[] buffer = new byte[5] {
                1,
                (byte)(cid >> 24),
                (byte)(cid >> 16),
                (byte)(cid >> 8),
                (byte)(cid),
            };
            BthAdaptorList[0].Send(devices[index], service, buffer);

            byte[] buff = new byte[3];
            BthAdaptorList[0].Recv(devices[index], service, buff, 0, buff.Length);

            BthAdaptorList[0].Disconnect(devices[index], service);
            Console.WriteLine("Press any key to exit...");
            Console.ReadKey();
            BthAdaptorList[0].Close();
        }
    }
}

/*
 * Finds Bluetooth devices through the first installed adaptor, prints their addresses, lets the
 * user pick one by index, connects to a service on it and echoes back each full 35-byte block it
 * receives. A failed connect, send or receive prints a message, waits for a key and closes the
 * adaptor.
 */
using System;
using System.Net.Sockets;
using LameBT.Lips;

namespace TestNokiaBase
{
    class Program
    {
        /// <summary>
        /// Only index 0 is ever used, so at least one adaptor must be installed.
        /// </summary>
        static System.Collections.ObjectModel.ReadOnlyCollection<BthAdaptor> BthAdaptorList;
        static void Main(string[] args)
        {
            //Retrieving
            BthAdaptorList = BthCluster.InstalledBthAdaptors;
            Console.WriteLine("Searching...");
            System.Collections.ObjectModel.ReadOnlyCollection<BthDevice> DevList =
                BthAdaptorList[0].DiscoverDevices();
            foreach (var dev in DevList)
            {
                // The loop has no condition and breaks after index 0, so the six address bytes
                // print from index 5 down to 0.
                for (Int32 i = 5; ; --i)
                {
                    Console.Write(dev.Address[i].ToString("X2") + " ");
                    if (i == 0) break;
                }
                Console.WriteLine();
            }
            Console.WriteLine("Choose one to connect...");
            // A non-numeric or over-255 entry throws in Convert.ToByte, and a number past the
            // list's end throws when it is used as an index.
            Byte ChooseNo = Convert.ToByte(Console.ReadLine());
            Console.WriteLine("Connecting...");
            //Connecting
            BthService service = new BthService(
                "test",
                    new Byte[]
                    {
                        0x00, 0x00, 0xe0, 0x00,
                        0x00, 0x00, 0x10, 0x00,
                        0x80, 0x00, 0x00, 0x80,
                        0x5F, 0x9B, 0x34, 0xFB
                    }); 
            // A negative result from Connect means failure.
            if (BthAdaptorList[0].Connect(DevList[ChooseNo], service) < 0)
            {
                Console.WriteLine("Error, Press any key to exit...");
                Console.ReadKey();
                BthAdaptorList[0].Close();
                return;
            }
            //Connected, send loop
            Console.WriteLine("Connected.");
            Byte[] rec = new byte[35];
            // Recv returns the byte count and the offset advances by it, so a short read is
            // completed by the next ones; only a result of zero or less ends the loop.
            for (Int32 ret = 0, n; (n = BthAdaptorList[0].Recv(DevList[ChooseNo], service, rec, ret, rec.Length - ret)) > 0; )
            {
                ret += n;
                // A whole block of 35 bytes came, so it is echoed.
                if (ret == rec.Length)
                {
                    // The offset is reset before sending, so the next read refills the buffer from
                    // the start.
                    ret = 0;
                    Console.Write(".");
                    if (BthAdaptorList[0].Send(DevList[ChooseNo], service, rec) < 0)
                    {
                        Console.WriteLine("Send Error, Press any key to exit...");
                        Console.ReadKey();
                        BthAdaptorList[0].Close();
                        return;
                    }

                }
            }
            // Reached once Recv returns zero or less.
            Console.WriteLine("Receive error. Press any key to exit...");
            Console.ReadKey();
            BthAdaptorList[0].Close();
        }
    }
}

/*
 * Finds Bluetooth devices through the first installed adaptor, connects to the one the user picks,
 * and sends the bytes of test.jpg over a service. The transfer starts with a 5-byte header, a 1
 * followed by the file length high byte first, and then waits for a 3-byte reply. The file then
 * goes in chunks of at most 2048 bytes, each led by its length in two bytes, high byte first. Each
 * full chunk waits for a 3-byte reply, but the final partial chunk does not. A failed connect,
 * Send or Recv prints a message, waits for a key, then releases the connection and the adaptor
 * before returning.
 */
using System;
using LameBT;
using System.IO;

namespace TestFileToWM
{
    class Program
    {
        /// <summary>
        /// Filled once in Main; every call below uses only the element at index 0.
        /// </summary>
        static System.Collections.ObjectModel.ReadOnlyCollection<Lips.BthAdaptor> BthAdaptorList;
        static void Main(string[] args)
        {
            BthAdaptorList = Lips.BthCluster.InstalledBthAdaptors;
            Console.WriteLine("Searching...");
            System.Collections.ObjectModel.ReadOnlyCollection<Lips.BthDevice> list = BthAdaptorList[0].DiscoverDevices();
            foreach (Lips.BthDevice item in list)
            {
                // Prints the six address bytes from index 5 down to 0, so bytes 01 02 03 04 05 06
                // print as 06 05 04 03 02 01.
                for (int i = 5; i >= 0; i--)
                {
                    Console.Write(item.Address[i].ToString("X2") + " ");
                }
                Console.WriteLine();
            }
            Console.WriteLine("Choose one to connect...");
            // The typed number is used directly as an index into list, counting in discovery order
            // from 0.
            byte choice = Convert.ToByte(Console.ReadLine());
            Console.WriteLine("Connecting...");
            Lips.BthService service = new Lips.BthService("test", new byte[] { 0x29, 0xF9, 0xC0, 0xFD, 0xBB, 0x6E, 0x47, 0x97, 0x9F, 0xA9, 0x3E, 0xC9, 0xA8, 0x54, 0x29, 0x0C });
            // Any nonzero result from Connect is treated as failure.
            if (BthAdaptorList[0].Connect(list[choice], service) != 0)
            {
                Console.WriteLine("Error, Press any key to exit...");
                Console.ReadKey();
                BthAdaptorList[0].Close();
                return;
            }
            Console.WriteLine("Connected.");
            FileStream f = new FileStream("test.jpg", FileMode.Open);
            long length = f.Length;
            Byte[] data = new Byte[length];
            f.Read(data, 0, data.Length);
            f.Close();
            Console.WriteLine("Sending file...");
            // For a 5000-byte file the header is 01 00 00 13 88.
            Byte[] c = new byte[5];
            c[0] = 1;
            c[1] = (byte)(length >> 24);
            c[2] = (byte)(length >> 16);
            c[3] = (byte)(length >> 8);
            c[4] = (byte)(length);
            if (BthAdaptorList[0].Send(list[choice], service, c) < 0)
            {
                Console.WriteLine("Error when sending.");
                Console.Write("Press any key to exit...");
                Console.ReadKey();
                BthAdaptorList[0].Disconnect(list[choice], service);
                BthAdaptorList[0].Close();
                return;
            }
            // The same 3-byte buffer takes every reply, and its contents are never read; only a
            // negative Recv result counts as failure.
            Byte[] receiveData = new byte[3];
            if (BthAdaptorList[0].Recv(list[choice], service, receiveData, 0, receiveData.Length) < 0)
            {
                Console.WriteLine("Error when receiving.");
                Console.Write("Press any key to exit...");
                Console.ReadKey();
                BthAdaptorList[0].Disconnect(list[choice], service);
                BthAdaptorList[0].Close();
                return;
            }
            int sentLen = 0, thisLen;
            // The timestamps before and after the loop bracket the chunked transfer.
            Console.WriteLine(DateTime.Now);
            while (sentLen < data.Length)
            {
                thisLen = 2048;
                Byte[] thisData;
                // Taken while at least 2048 bytes remain, so exactly 2048 left still lands here,
                // waits for a reply and ends the loop.
                if (!(data.Length-sentLen<thisLen))
                {
                    thisData = new byte[thisLen + 2];
                    // A length of 2048 is 0x0800, so the payload is led by 08 00.
                    thisData[0] = (byte)((thisLen) >> 8);
                    thisData[1] = (byte)(thisLen);
                    for (int i = 2; i < thisData.Length; i++)
                    {
                        thisData[i] = data[sentLen + i - 2];
                    }
                    sentLen += thisLen;
                    if (BthAdaptorList[0].Send(list[choice], service, thisData) < 0)
                    {
                        Console.WriteLine("Error when sending.");
                        Console.Write("Press any key to exit...");
                        Console.ReadKey();
                        BthAdaptorList[0].Disconnect(list[choice], service);
                        BthAdaptorList[0].Close();
                        return;
                    }
                    if (BthAdaptorList[0].Recv(list[choice], service, receiveData, 0, receiveData.Length) < 0)
                    {
                        Console.WriteLine("Error when receiving.");
                        Console.Write("Press any key to exit...");
                        Console.ReadKey();
                        BthAdaptorList[0].Disconnect(list[choice], service);
                        BthAdaptorList[0].Close();
                        return;
                    }
                }
                else
                {
                    // Final partial chunk: for 5000 bytes, sentLen is 4096 after two full chunks,
                    // so this sends 904 bytes led by 03 88.
                    thisLen = data.Length - sentLen;
                    thisData = new byte[thisLen + 2];
                    thisData[0] = (byte)((thisLen) >> 8);
                    thisData[1] = (byte)(thisLen);
                    for (int i = 2; i < thisData.Length; i++)
                    {
                        thisData[i] = data[sentLen + i - 2];
                    }
                    sentLen = data.Length;
                    if (BthAdaptorList[0].Send(list[choice], service, thisData) < 0)
                    {
                        Console.WriteLine("Error when sending.");
                        Console.Write("Press any key to exit...");
                        Console.ReadKey();
                        BthAdaptorList[0].Disconnect(list[choice], service);
                        BthAdaptorList[0].Close();
                        return;
                    }
                    // No reply is read after this send before the loop ends.
                    Console.WriteLine("OK.");
                }
            }
            
            Console.WriteLine(DateTime.Now);
            Console.WriteLine("Press any key to exit...");
            Console.ReadKey();
            // Same order as the error paths: disconnect the device from the service, then close
            // the adaptor.
            BthAdaptorList[0].Disconnect(list[choice], service);
            BthAdaptorList[0].Close();

                
            
        }
    }
}

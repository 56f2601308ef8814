/*
 * Receives one file from a chosen Bluetooth device and saves it to disk, all within Main. It
 * discovers devices through the first installed adaptor, prints their addresses, reads the user's
 * choice and connects to a fixed service. After reading a 5-byte header that carries the file
 * length, it sends a short reply, then reads length-prefixed chunks into one buffer until the
 * whole file has arrived. Every failure after connecting prints a message, waits for a key,
 * disconnects and closes the adaptor.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;

using LameBT.Lips;

namespace TestFileFromWM
{
    class Program
    {
        /// <summary>
        /// Holds the adaptors reported by BthCluster; only the first entry is used for discovery,
        /// connecting, transfer and shutdown.
        /// </summary>
        static ReadOnlyCollection<BthAdaptor> BthAdaptorList;
        static void Main(string[] args)
        {
            BthAdaptorList = BthCluster.InstalledBthAdaptors;
            Console.WriteLine("Searching...");
            ReadOnlyCollection<BthDevice> bd = BthAdaptorList[0].DiscoverDevices();
            foreach (var i in bd)
            {
                // Prints the six address bytes from index 5 down to 0, so bytes 11 22 33 44 55 66
                // appear as "66 55 44 33 22 11".
                for (int n = 5; n >= 0; n--)
                {
                    Console.Write(i.Address[n].ToString("X2")+" ");    
                }
                Console.WriteLine();
            }
            Console.WriteLine("Choose one to connect...");
            // The typed number is used as an index into bd, in the order the addresses were
            // printed, with the first listed device at 0.
            byte m = Convert.ToByte(Console.ReadLine());
            Console.WriteLine("Connecting...");
            // The service is named "test" and identified by the 16-byte value given here; this
            // same object is passed to every later Connect, Recv, Send and Disconnect call.
            BthService service = new BthService("test", new byte[] { 41, 249, 192, 253, 187, 110, 71, 151, 159, 169, 62, 201, 168, 84, 41, 12 });
            // A nonzero result from Connect is taken as failure; this path closes the adaptor
            // without calling Disconnect.
            if (BthAdaptorList[0].Connect(bd[m], service) != 0)
            {
                Console.WriteLine("Error, Press any key to exit...");
                Console.ReadKey();
                BthAdaptorList[0].Close();
            }
            else
            {
                Console.WriteLine("Connected.");
                byte[] temp = new byte[5];
                // Recv may return fewer bytes than asked, so the header is read until all 5 came.
                int got = 0, n0 = 0;
                while (got < temp.Length && (n0 = BthAdaptorList[0].Recv(bd[m], service, temp, got, temp.Length - got)) > 0)
                    got += n0;
                if (got < temp.Length)
                {
                    Console.WriteLine("Error when receiving.");
                    Console.Write("Press any key to exit...");
                    Console.ReadKey();
                    BthAdaptorList[0].Disconnect(bd[m], service);
                    BthAdaptorList[0].Close();
                }
                else
                {
                    // The three-byte reply goes out only after the full 5-byte header has arrived
                    // and before the header is parsed; a negative result is taken as failure.
                    if (BthAdaptorList[0].Send(bd[m], service, new byte[] { 1, 0, 3 }) < 0)
                    {
                        Console.WriteLine("Error when sending.");
                        Console.Write("Press any key to exit...");
                        Console.ReadKey();
                        BthAdaptorList[0].Disconnect(bd[m], service);
                        BthAdaptorList[0].Close();
                    }
                    else
                    {
                        // Bytes 1 to 4 of the header form a big-endian length, and byte 0 is not
                        // used here; for 00 00 01 00 00 the length is 65536. A first length byte
                        // of 0x80 or more sets the sign bit, which the next check rejects.
                        int fileLength = (temp[1]<<24) | (temp[2]<<16) | (temp[3]<<8) | temp[4];
                        Console.WriteLine("File length: " + fileLength);
                        if (fileLength < 0)
                        {
                            Console.WriteLine("Invalid file length: " + fileLength);
                            Console.Write("Press any key to exit...");
                            Console.ReadKey();
                            BthAdaptorList[0].Disconnect(bd[m], service);
                            BthAdaptorList[0].Close();
                            return;
                        }
                        int sum = 0;
                        // The whole file is held in memory, and chunks are written into it back to
                        // back, each starting at offset sum.
                        byte[] file = new byte[fileLength];
                        // This timestamp and the one after the loop bracket the chunk transfer on
                        // the console.
                        Console.WriteLine(DateTime.Now);
                        // With a file length of 0 the loop body never runs and an empty file is
                        // written.
                        while (sum < fileLength)
                        {
                            // Each chunk starts with a 2-byte big-endian length read into the
                            // start of temp, reusing the header buffer; the header is no longer
                            // needed here. Both bytes are read, also when they come apart.
                            int n = 0;
                            got = 0;
                            while (got < 2 && (n = BthAdaptorList[0].Recv(bd[m], service, temp, got, 2 - got)) > 0)
                                got += n;
                            if (got < 2)
                            {
                                Console.WriteLine("Error when receving: " + n);
                                Console.Write("Press any key to exit...");
                                Console.ReadKey();
                                BthAdaptorList[0].Disconnect(bd[m], service);
                                BthAdaptorList[0].Close();
                                return;
                            }
                            // Big-endian, so bytes 01 F4 give 500; one chunk can carry at most
                            // 65535 bytes.
                            int chunkLength = (temp[0] << 8) | temp[1];
                            // Rejects a chunk that would run past the end of the file; with
                            // fileLength 5000 and sum 4096, a chunk of 904 is accepted and one of
                            // 1000 is not.
                            if (chunkLength > fileLength - sum)
                            {
                                Console.WriteLine("Invalid chunk length: " + chunkLength);
                                Console.Write("Press any key to exit...");
                                Console.ReadKey();
                                BthAdaptorList[0].Disconnect(bd[m], service);
                                BthAdaptorList[0].Close();
                                return;
                            }
                            int chunkReceived = 0;
                            // Recv may return fewer bytes than asked, so the loop keeps reading
                            // until the whole chunk of chunkLength bytes has arrived, writing each part
                            // after the previous one.
                            do
                            {
                                int n1 = BthAdaptorList[0].Recv(bd[m], service, file, sum + chunkReceived, chunkLength - chunkReceived);
                                // Zero is treated as failure as well as negative, since a
                                // zero-byte read would leave chunkReceived unchanged and loop forever.
                                if (n1 <= 0)
                                {
                                    Console.WriteLine("Error when receving: " + n1);
                                    Console.Write("Press any key to exit...");
                                    Console.ReadKey();
                                    BthAdaptorList[0].Disconnect(bd[m], service);
                                    BthAdaptorList[0].Close();
                                    return;
                                }
                                chunkReceived += n1;
                            } while (chunkReceived < chunkLength);
                            // sum grows only by whole chunks that passed the bound check, so it
                            // never exceeds fileLength and the loop ends when the two are equal.
                            sum += chunkLength;
                        }
                        Console.WriteLine(DateTime.Now);
                        // The received bytes are written as test.jpg in the current working
                        // directory, replacing any existing file of that name.
                        FileStream fs = new FileStream("test.jpg", FileMode.Create);
                        fs.Write(file, 0, file.Length);
                        fs.Close();
                        Console.WriteLine("Finished.");
                        Console.WriteLine("Press any key to exit...");
                        Console.ReadKey();
                        // On success the session ends as the error paths after connecting do:
                        // first a disconnect from the chosen device, then closing the adaptor.
                        BthAdaptorList[0].Disconnect(bd[m], service);
                        BthAdaptorList[0].Close();
                    }
                }
            }
        }
    }
}

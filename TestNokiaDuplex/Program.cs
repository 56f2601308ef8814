/*
 * Console test that discovers Bluetooth devices on the first installed adaptor, asks for two of
 * them by list position, and then runs two threads that each connect to one device and send back
 * whatever it receives. Thread A uses adaptor 0 and the first chosen device; thread B uses adaptor
 * 1 and the second. Both threads share only the static adaptor list, the device list, the chosen
 * indexes and the ready flags, which Main fills before it starts them.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using LameBT.Lips;

namespace TestNokiaDuplex
{
    internal class Program
    {
        /// <summary>
        /// Threads index this at 0 and 1, so at least two installed adaptors are needed.
        /// </summary>
        private static ReadOnlyCollection<BthAdaptor> bAry;
        /// <summary>
        /// Filled by discovery on adaptor 0 only, and both threads look up their device here.
        /// </summary>
        private static ReadOnlyCollection<BthDevice> dAry;
        /// <summary>
        /// Position in dAry chosen at the prompt; the initial 0 and 1 are overwritten before either
        /// thread starts.
        /// </summary>
        private static byte ic1 = 0;
        private static byte ic2 = 1;
        /// <summary>
        /// Each flag is set once its thread connects and is read in that thread's receive loop
        /// before echoing.
        /// </summary>
        private static bool ic1Ready = false;
        private static bool ic2Ready = false;

        private static void Main(string[] args)
        {
            bAry = BthCluster.InstalledBthAdaptors;
            Console.WriteLine("Searching...");
            dAry = bAry[0].DiscoverDevices();
            foreach (BthDevice d in dAry)
            {
                // Address bytes print from index 5 down to 0, so bytes {11,22,33,44,55,66} show as
                // "66 55 44 33 22 11".
                for (int i = 5; i >= 0; i--)
                {
                    Console.Write(d.Address[i].ToString("X2")+" ");
                }
                Console.WriteLine();
            }

            Console.WriteLine("Choose device A to connect...");
            // Convert.ToByte reads decimal text and throws on non-numeric text or values above
            // 255; a number past the end of dAry fails only when a thread indexes it.
            ic1 = Convert.ToByte(Console.ReadLine());
            Console.WriteLine("Choose device B to connect...");
            ic2 = Convert.ToByte(Console.ReadLine());
            Console.WriteLine("Press any key to continue...");
            Console.ReadKey();

            // Main returns right after starting both threads; as foreground threads they keep the
            // process running.
            System.Threading.Thread t;
            t = new System.Threading.Thread(ThreadA);
            t.Start();
            t = new System.Threading.Thread(ThreadB);
            t.Start();
        }

        static void ThreadA()
        {
            Console.WriteLine("A connecting...");
            // ThreadB builds the same name and 16-byte identifier, so both devices are reached
            // through the same service.
            BthService bs = new BthService("test", new byte[] { 0, 0, 224, 0, 0, 0, 16, 0, 128, 0, 0, 128, 95, 155, 52, 251 });
            // A negative result means the connect failed, and the adaptor is closed after a key
            // press.
            if (bAry[0].Connect(dAry[ic1], bs) < 0)
            {
                Console.WriteLine("Error, Press any key to exit...");
                Console.ReadKey();
                bAry[0].Close();
            }
            else
            {
                Console.WriteLine("A connected.");
                ic1Ready = true;
                // Recv fills at most 32 bytes; Take(n) sends only the n received, so 5 bytes in
                // means a 5-byte array out.
                byte[] b = new byte[32];
                int n;
                // The loop ends when Recv returns zero or less, and that falls through to the
                // receive error message. Each block received, as many bytes as came, is sent back
                // to the same device over the same service.
                while ((n = bAry[0].Recv(dAry[ic1], bs, b, 0, b.Length)) > 0)
                {
                    if (ic1Ready)
                    {
                        Console.Write("A");
                        if (bAry[0].Send(dAry[ic1], bs, b.Take(n).ToArray()) < 0)
                        {
                            Console.WriteLine("Send Error, Press any key to exit...");
                            Console.ReadKey();
                            bAry[0].Close();
                            return;
                        }
                    }
                    else
                    {
                        Console.Write("#");
                    }
                }
                Console.WriteLine("Receive Error, Press any key to exit...");
                Console.ReadKey();
                bAry[0].Close();
            }
        }

        /// <summary>
        /// Mirrors ThreadA with adaptor 1, device ic2, and "B" or "*" as progress marks, using its
        /// own buffer and service object.
        /// </summary>
        static void ThreadB()
        {
            Console.WriteLine("B connecting...");
            BthService bs = new BthService("test", new byte[] { 0, 0, 224, 0, 0, 0, 16, 0, 128, 0, 0, 128, 95, 155, 52, 251 });
            if (bAry[1].Connect(dAry[ic2], bs) < 0)
            {
                Console.WriteLine("Error, Press any key to exit...");
                Console.ReadKey();
                bAry[1].Close();
            }
            else
            {
                Console.WriteLine("B connected.");
                ic2Ready = true;
                byte[] b = new byte[32];
                int n;
                while ((n = bAry[1].Recv(dAry[ic2], bs, b, 0, b.Length)) > 0)
                {
                    if (ic2Ready)
                    {
                        Console.Write("B");
                        if (bAry[1].Send(dAry[ic2], bs, b.Take(n).ToArray()) < 0)
                        {
                            Console.WriteLine("Send Error, Press any key to exit...");
                            Console.ReadKey();
                            bAry[1].Close();
                            return;
                        }
                    }
                    else
                    {
                        Console.Write("*");
                    }
                }
                Console.WriteLine("Receive Error, Press any key to exit...");
                Console.ReadKey();
                bAry[1].Close();
            }
        }
    }
}

/*
 * Relays data both ways between a Bluetooth device and an RTP peer. Main creates a sending
 * session, reads the receive port, destination port and IP, and starts RtpReceivingThread before
 * discovering and connecting the Bluetooth device. After connecting, Main forwards each Bluetooth
 * chunk over RTP. The receiving thread runs its own session on RecvPort and forwards incoming
 * packets to the device. The two threads share the static device list, the chosen index ic, and
 * the flags BthReady and EndThread.
 */
using System;
using System.Threading;
using MyRtpDll;
using LameBT.Lips;

namespace TestNokiaRelay
{
    class Program
    {
        /// <summary>
        /// Size of both the Bluetooth receive buffer and the RTP receive buffer, so each Bluetooth
        /// read asks for at most 32 bytes.
        /// </summary>
        const int BufferSize = 32;
        static System.Collections.ObjectModel.ReadOnlyCollection<BthAdaptor> BthAdaptorList;
        static System.Collections.ObjectModel.ReadOnlyCollection<BthDevice> BthDeviceList;
        static ushort SendPort;
        static ushort RecvPort;


        static void Main(string[] args)
        {
            MyRtp rtp = new MyRtp();
            IntPtr provRtp = rtp.CreateMyRtp(7000);
            Console.WriteLine("Please input local RTP port (for receiving).");
            RecvPort = Convert.ToUInt16(Console.ReadLine());
            Console.WriteLine("Please input destination RTP port (for sending).");
            SendPort = Convert.ToUInt16(Console.ReadLine());
            Console.WriteLine("Please input destination IP address.");
            string DestIP = Console.ReadLine();
            rtp.AddDestination(provRtp, DestIP, SendPort);

            // RecvPort has already been read at this point, and the thread needs it when it
            // creates its session.
            Thread td = new Thread(new ThreadStart(RtpReceivingThread));
            td.Start();
            Console.WriteLine("RTP ready.");

            BthAdaptorList = BthCluster.InstalledBthAdaptors;
            if (BthAdaptorList.Count == 0)
            {
                Console.WriteLine("No Bluetooth adaptor. Press any key to exit...");
                Console.ReadKey();
                EndThread = true;
                return;
            }

            Console.WriteLine("Searching bluetooth device...");
            BthDeviceList = BthAdaptorList[0].DiscoverDevices();
            foreach (var i in BthDeviceList)
            {
                // Prints the six address bytes from index 5 down to 0.
                for (int j = 5; j >= 0; j--)
                {
                    Console.Write("{0:X2} ", i.Address[j]);
                }
                Console.WriteLine();
            }

            Console.WriteLine("Choose one to connect...");
            // The device list is printed without numbers, so the choice is the zero-based position
            // in the printed order.
            ic = Convert.ToInt32(Console.ReadLine());
            Console.WriteLine("Connecting...");

            // The range checks come first, so an invalid choice never indexes the list or attempts
            // Connect.
            if (ic < 0 || ic >= BthDeviceList.Count || BthAdaptorList[0].Connect(BthDeviceList[ic], bts) < 0)
            {
                Console.WriteLine("Error, Press any key to exit...");
                Console.ReadKey();
                BthAdaptorList[0].Close();
                EndThread = true;
                return;
            }
            BthReady = true;
            Console.WriteLine("Connected.");
            Console.WriteLine("Please start BTTalk in 10 seconds.");

            byte[] RecvData = new byte[BufferSize];
            int n;
            // Only a return of -2 ends the relay; each read's count n is passed as the RTP payload
            // length.
            while ((n = BthAdaptorList[0].Recv(BthDeviceList[ic], bts, RecvData, 0, RecvData.Length))
                != -2)
            {
                Console.Write(".");
                rtp.SendData(provRtp, RecvData, n);
            }
            EndThread = true;
        }


        private static BthService bts = new BthService
            ("test", new byte[]{0,0,0xe0,0,0,0,0x10, 0x00,0x80,0x00,0x00,0x80,0x5f,0x9b,0x34,0xfb});

        static void RtpReceivingThread()
        {
            MyRtp rtp = new MyRtp();
            IntPtr provRtp=rtp.CreateMyRtp(RecvPort);

            byte[] Data = new byte[BufferSize];

            while (true)
            {
                if (EndThread) return;
                rtp.BeginDataAccess(provRtp);
                if (rtp.GotoFirstSourceWithData(provRtp) > 0)
                {
                    do
                    {
                        while (rtp.ReceiveData(provRtp, Data) != 0)
                        {
                            // Packets arriving before the connection is made are dropped and
                            // marked with an asterisk.
                            if(BthReady){
                                Console.Write("-");
                                if (BthAdaptorList[0].Send(BthDeviceList[ic], bts, Data) == -200)
                                {
                                    Console.WriteLine("Send Error, Press any key to exit...");
                                    Console.ReadKey();
                                    BthAdaptorList[0].Close();
                                    return;
                                }
                            }
                            else Console.Write("*");
                        }
                    } while (rtp.GotoNextSourceWithData(provRtp) > 0);
                }
                rtp.EndDataAccess(provRtp);
            }
        }

        /// <summary>
        /// Stays -1 until the user chooses; the receiving thread reads it only after BthReady is
        /// set.
        /// </summary>
        private static int ic = -1;

        private static bool EndThread = false;
        private static bool BthReady = false;
    }
}

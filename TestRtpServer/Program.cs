using System;
using MyRtpDll;

namespace TestRtpServer
{
    class Program
    {
        static void Main(string[] args)
        {
            MyRtp mrtp = new MyRtp();
            mrtp.Test(4, 5);
            IntPtr pMyRtp = mrtp.CreateMyRtp(7000);
            string DestIp = "127.0.0.1";
            mrtp.AddDestination(pMyRtp, DestIp, 7000);
            int i = 1;
            while (true)
            {
                // Packs i little-endian, low byte first; for example, i = 258 gives the bytes 2,
                // 1, 0, 0.
                byte[] sendbuf = new byte[4];
                sendbuf[0] = (byte)i;
                sendbuf[1] = (byte)(i >> 8);
                sendbuf[2] = (byte)(i >> 16);
                sendbuf[3] = (byte)(i >> 24);
                mrtp.SendData(pMyRtp, sendbuf, sendbuf.Length);
                Console.WriteLine(i.ToString());
                i++;
                byte[] revbuf = new byte[4];
                mrtp.BeginDataAccess(pMyRtp);
                if (mrtp.GotoFirstSourceWithData(pMyRtp) > 0)
                {
                    do
                    {
                        while (mrtp.ReceiveData(pMyRtp, revbuf) != 0)
                        {
                            // Reverses the packing above, so the bytes 2, 1, 0, 0 read back as
                            // 258.
                            int rev = revbuf[0] | (revbuf[1] << 8) | (revbuf[2] << 16) | (revbuf[3] << 24);
                            Console.WriteLine(rev.ToString());
                        }
                    } while (mrtp.GotoNextSourceWithData(pMyRtp) > 0);
                }
                mrtp.EndDataAccess(pMyRtp);
                System.Threading.Thread.Sleep(1000);
            }
        }
    }
}

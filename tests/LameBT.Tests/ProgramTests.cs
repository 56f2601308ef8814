using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace LameBT.Tests
{
    /// <summary>
    /// Each program as its README starts it, against btvirt and the stand-in phone.
    /// </summary>
    [Collection("btvirt")]
    public class ProgramTests
    {
        private static byte[] RandomBytes(int length, int seed)
        {
            byte[] data = new byte[length];
            new Random(seed).NextBytes(data);
            return data;
        }

        [Fact]
        public void Test_SendsTheHeaderAfterRenamingTheAdaptor()
        {
            string folder = Running.NewFolder();
            string address;
            using (var phone = Running.Phone("recv out.bin", folder, out address))
            using (var program = new Running(Running.Exe("Test", "Test"), "", folder))
            {
                program.Choose(address);
                program.WaitForExit();
                phone.WaitFor("announced length: 6688");
                phone.WaitFor("caller: LameBT");
            }
        }

        [Fact]
        public void TestFileFromWM_ReceivesTheFileAsTestJpg()
        {
            string folder = Running.NewFolder();
            byte[] file = RandomBytes(5000, 3);
            File.WriteAllBytes(Path.Combine(folder, "in.bin"), file);
            string address;
            using (var phone = Running.Phone("send in.bin", folder, out address))
            using (var program = new Running(Running.Exe("TestFileFromWM", "TestFileFromWM"), "", folder))
            {
                program.Choose(address);
                program.WaitFor("Finished.");
                program.WaitForExit();
                Assert.Equal(file, File.ReadAllBytes(Path.Combine(folder, "test.jpg")));
            }
        }

        [Fact]
        public void TestFileToWM_SendsTestJpgInChunks()
        {
            string folder = Running.NewFolder();
            byte[] file = RandomBytes(2 * 2048 + 700, 4);
            File.WriteAllBytes(Path.Combine(folder, "test.jpg"), file);
            string address;
            using (var phone = Running.Phone("recv out.bin", folder, out address))
            using (var program = new Running(Running.Exe("TestFileToWM", "TestFileToWM"), "", folder))
            {
                program.Choose(address);
                program.WaitFor("OK.");
                phone.WaitFor("received length: " + file.Length);
                Assert.Equal(file, File.ReadAllBytes(Path.Combine(folder, "out.bin")));
            }
        }

        [Fact]
        public void TestNokiaBase_EchoesBlocksUntilThePhoneHangsUp()
        {
            string folder = Running.NewFolder();
            byte[] talk = RandomBytes(35 * 60, 5);
            File.WriteAllBytes(Path.Combine(folder, "in.bin"), talk);
            string address;
            using (var phone = Running.Phone("talk in.bin out.bin 35", folder, out address))
            using (var program = new Running(Running.Exe("TestNokiaBase", "TestNokiaBase"), "", folder))
            {
                program.Choose(address);
                program.WaitFor("Receive error.");
                phone.WaitFor("received length: " + talk.Length);
                Assert.Equal(talk, File.ReadAllBytes(Path.Combine(folder, "out.bin")));
            }
        }

        [Fact]
        public void TestNokiaDuplex_EchoesTwoPhonesOverTwoAdaptors()
        {
            string folder = Running.NewFolder();
            string folderB = Running.NewFolder();
            byte[] talkA = RandomBytes(32 * 40, 6), talkB = RandomBytes(32 * 40, 7);
            File.WriteAllBytes(Path.Combine(folder, "in.bin"), talkA);
            File.WriteAllBytes(Path.Combine(folderB, "in.bin"), talkB);
            string addressA, addressB;
            using (var phoneA = Running.Phone("talk in.bin out.bin 32", folder, out addressA))
            using (var phoneB = Running.Phone("talk in.bin out.bin 32", folderB, out addressB))
            using (var program = new Running(Running.Exe("TestNokiaDuplex", "TestNokiaDuplex"), "", folder,
                                             Btvirt.Socket + ":" + Btvirt.Socket))
            {
                program.Choose(addressA, "Choose device A");
                program.Choose(addressB, "Choose device B");
                program.Input("");
                phoneA.WaitFor("received length: " + talkA.Length);
                phoneB.WaitFor("received length: " + talkB.Length);
                Assert.Equal(talkA, File.ReadAllBytes(Path.Combine(folder, "out.bin")));
                Assert.Equal(talkB, File.ReadAllBytes(Path.Combine(folderB, "out.bin")));
            }
        }

        [Fact]
        public void TestNokiaRelay_RelaysThePhoneOverRtpBothWays()
        {
            const int receivePort = 7010, destinationPort = 7020;
            string folder = Running.NewFolder();
            byte[] talk = RandomBytes(32 * 30, 8);
            File.WriteAllBytes(Path.Combine(folder, "in.bin"), talk);
            using (var peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, destinationPort)))
            {
                // the RTP peer: every payload goes back as RTP to the program's receive port
                var echo = new Thread(() =>
                {
                    try
                    {
                        for (ushort sequence = 0; ; sequence++)
                        {
                            IPEndPoint from = null;
                            byte[] packet = peer.Receive(ref from);
                            byte[] back = new byte[packet.Length];
                            Array.Copy(packet, 12, back, 12, packet.Length - 12);
                            back[0] = 0x80; back[2] = (byte)(sequence >> 8); back[3] = (byte)sequence;
                            back[8] = 0x12; back[9] = 0x34; back[10] = 0x56; back[11] = 0x78;
                            peer.Send(back, back.Length, new IPEndPoint(IPAddress.Loopback, receivePort));
                        }
                    }
                    catch (SocketException) { }
                    catch (ObjectDisposedException) { }
                });
                echo.IsBackground = true;
                echo.Start();
                string address;
                using (var phone = Running.Phone("talk in.bin out.bin 32", folder, out address))
                using (var program = new Running(Running.Exe("TestNokiaRelay", "TestNokiaRelay"), "", folder))
                {
                    program.WaitFor("local RTP port");
                    program.Input(receivePort.ToString());
                    program.Input(destinationPort.ToString());
                    program.Input("127.0.0.1");
                    program.Choose(address);
                    phone.WaitFor("received length: " + talk.Length);
                    Assert.Equal(talk, File.ReadAllBytes(Path.Combine(folder, "out.bin")));
                    // the phone hung up: the relay stops its RTP thread too and ends
                    program.WaitForExit();
                }
            }
        }

        [Fact]
        public void TestRtpServer_ReceivesEachCounterItSends()
        {
            using (var program = new Running(Running.Exe("TestRtpServer", "TestRtpServer"), "", Running.NewFolder()))
            {
                program.WaitFor(line => line == "3", 10000);
                Thread.Sleep(300);
                string[] printed = program.Output.Split('\n');
                Assert.Equal(new[] { "1", "1", "2", "2", "3", "3" }, printed.Take(6).ToArray());
            }
        }

        [Fact]
        public void Connect_ToAServiceThePhoneLacks_PrintsTheError()
        {
            string folder = Running.NewFolder();
            string address;
            using (var phone = Running.Phone("recv out.bin", folder, out address))
            using (var program = new Running(Running.Exe("TestNokiaBase", "TestNokiaBase"), "", folder))
            {
                program.Choose(address);
                program.WaitFor("Error, Press any key to exit...");
                program.WaitForExit();
            }
        }

        [Fact]
        public void TestNokiaRelay_WithoutAdaptor_SaysSo()
        {
            string folder = Running.NewFolder();
            using (var program = new Running(Running.Exe("TestNokiaRelay", "TestNokiaRelay"), "", folder,
                                             Path.Combine(folder, "no-adaptor")))
            {
                program.Input("7010");
                program.Input("7020");
                program.Input("127.0.0.1");
                program.WaitFor("No Bluetooth adaptor.");
                program.WaitForExit();
            }
        }
    }
}

/*
 * Runs the EvdaTec.Server entry point in-process and checks its behaviour on fixed loopback ports
 * through raw sockets. It checks a fixed handshake, version echo, relaying only between clients on
 * the same port, UDP broadcast of relayed data, a bounded number of open file handles, and a crash
 * log when the server is started a second time.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Xunit;

namespace EvdaTec.Tests
{
    public class ServerTests
    {
        private static Socket Connect(int port)
        {
            // The 5-second receive timeout makes a missing reply fail the test instead of hanging
            // it.
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp) { ReceiveTimeout = 5000 };
            socket.Connect(IPAddress.Loopback, port);
            return socket;
        }

        private static byte[] Receive(Socket socket, int length)
        {
            var buffer = new byte[length];
            // A single Receive may return fewer bytes than asked, so this loops until length bytes
            // have arrived.
            for (var read = 0; read < length;)
                read += socket.Receive(buffer, read, length - read, SocketFlags.None);
            return buffer;
        }

        private static string ReceiveText(Socket socket, int length)
        {
            return Encoding.ASCII.GetString(Receive(socket, length));
        }

        /// <summary>
        /// Sends text and requires the same bytes back. It is used for the version announcements
        /// and for later round-trips.
        /// </summary>
        private static void Echo(Socket socket, string text)
        {
            socket.Send(Encoding.ASCII.GetBytes(text));
            Assert.Equal(text, ReceiveText(socket, text.Length));
        }

        [Fact]
        public void RelaysWithinEachPortBroadcastsGivesTheHandshakeAndLogsAFailedStart()
        {
            // Sets the broadcast address to loopback so the UdpClient on port 53050 can catch the
            // server's datagrams.
            Environment.SetEnvironmentVariable("EVDATEC_BROADCAST_ADDRESS", "127.0.0.1");
            using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 53050)))
            {
                udp.Client.ReceiveTimeout = 5000;
                // The entry point must return while the server keeps running, since the test goes
                // on to connect.
                var main = Assembly.Load("EvdaTec.Server").EntryPoint;
                main.Invoke(null, null);

                // Port 53031 is expected to send ten 0xAA bytes on connect.
                using (var handshake = Connect(53031))
                    Assert.Equal(Enumerable.Repeat((byte)0xAA, 10), Receive(handshake, 10));

                using (var client20 = Connect(53032))
                using (var second = Connect(53030))
                {
                    // Each client announces a version that is echoed back: client20 sends 2.0 on
                    // port 53032, and second sends 1.0 on port 53030.
                    Echo(client20, "2.0");
                    Echo(second, "1.0");
                    using (var first = Connect(53030))
                    {
                        // Data sent by first on port 53030 should reach second and echo back to
                        // first, while client20 on port 53032 receives nothing.
                        first.Send(Encoding.ASCII.GetBytes("hello relay"));

                        Assert.Equal("hello relay", ReceiveText(second, 11));
                        Assert.Equal("hello relay", ReceiveText(first, 11));
                        client20.ReceiveTimeout = 500;
                        // A receive that times out throws SocketException, showing nothing was
                        // relayed across ports.
                        Assert.Throws<SocketException>(() => client20.Receive(new byte[64]));

                        var from = new IPEndPoint(IPAddress.Any, 0);
                        string datagram;
                        // Skips any other datagrams until the relayed text arrives. Each Receive
                        // waits up to 5 seconds.
                        do
                            datagram = Encoding.ASCII.GetString(udp.Receive(ref from));
                        while (datagram != "hello relay");

                        // Counts this process's open descriptors through /proc, which exists only
                        // on Linux. Twenty more round-trips may add at most 5.
                        var openHandles = Directory.GetFileSystemEntries("/proc/self/fd").Length;
                        for (var i = 0; i < 20; i++)
                            Echo(first, "again");
                        Assert.InRange(Directory.GetFileSystemEntries("/proc/self/fd").Length, 0, openHandles + 5);
                    }
                }

                // The second start is expected to fail because the ports are still in use, and to
                // write a SocketException to this log file.
                var crashLog = Path.Combine(Path.GetTempPath(), "xfl-crash.log");
                // Deleting the log first keeps an old file from satisfying the check.
                File.Delete(crashLog);
                main.Invoke(null, null);
                Assert.Contains("SocketException", File.ReadAllText(crashLog));
            }
        }
    }
}

/*
 * Runs the built program as a child process with one device named AB, and the test plays both the
 * application and the server on loopback UDP. It checks how frames are changed on the way out and
 * back, that -T leaves them alone, and that an idle mapping is retired.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;
using R = ZalraTor.AtouchProxy.Properties.Resources;

namespace ZalraTor.AtouchProxy.Tests
{
    /// <summary>
    /// The test plays the local application and the remote server on loopback ports.
    /// </summary>
    public class RelayTests
    {
        /// <summary>
        /// Bytes 0 to 19, so each changed position can be traced.
        /// </summary>
        private static readonly byte[] Frame = Enumerable.Range(0, 20).Select(i => (byte)i).ToArray();

        private static UdpClient Endpoint()
        {
            UdpClient u = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            // A lost datagram then fails the test after 10 s instead of hanging it.
            u.Client.ReceiveTimeout = 10000;
            return u;
        }

        private static int Port(UdpClient u)
        {
            return ((IPEndPoint)u.Client.LocalEndPoint).Port;
        }

        /// <summary>
        /// Runs body with the server, the application and the device "AB" of a started program.
        /// </summary>
        private static void WithRelay(string args, int retire, Action<UdpClient, UdpClient, IPEndPoint> body)
        {
            // Only a free port number: the child binds it, and StartRelay waits for the child's
            // start record.
            int dev = TestEnv.FreeUdpPort();
            using (UdpClient server = Endpoint(), app = Endpoint())
            using (Process proc = TestEnv.StartRelay(args, Port(server), retire, "AB", dev))
            try
            {
                body(server, app, new IPEndPoint(IPAddress.Loopback, dev));
            }
            finally
            {
                // Runs even when body fails, so the child does not keep the ports.
                proc.Kill();
            }
        }

        [Fact]
        public void FrameGoesToTheServerAndTheReplyComesBack()
        {
            WithRelay("", 120, (server, app, device) =>
            {
                // Only the 20-byte frame is expected at the server, so the 13-byte one must be
                // dropped.
                app.Send(Frame, 13, device);
                app.Send(Frame, Frame.Length, device);
                IPEndPoint nat = null;
                byte[] sent = server.Receive(ref nat);
                // Bytes 0 to 13 are kept, then 2, A and B are inserted, then bytes 14 to 19
                // follow, and bytes 4 and 5 are inverted. The frame grows from 20 to 23 bytes, and
                // byte 4 turns from 0x04 to 0xFB.
                byte[] expected = Frame.Take(14).Concat(new byte[] { 2, (byte)'A', (byte)'B' }).Concat(Frame.Skip(14)).ToArray();
                expected[4] = (byte)~expected[4];
                expected[5] = (byte)~expected[5];
                Assert.Equal(expected, sent);
                // The server sees the relay's own port for this application, not the device's.
                Assert.NotEqual(device.Port, nat.Port);

                // Replies naming AX or cut to 14 or 16 bytes must be dropped. Only the exact reply
                // reaches the application, turned back into Frame.
                byte[] otherName = (byte[])sent.Clone();
                otherName[16] = (byte)'X';
                server.Send(otherName, otherName.Length, nat);
                server.Send(sent, 14, nat);
                server.Send(sent, 16, nat);
                server.Send(sent, sent.Length, nat);
                IPEndPoint from = null;
                Assert.Equal(Frame, app.Receive(ref from));
                // It comes from the device port, as if the device answered.
                Assert.Equal(device.Port, from.Port);
            });
        }

        [Fact]
        public void TransparentModePassesFramesUnchanged()
        {
            WithRelay("-T", 120, (server, app, device) =>
            {
                // The child logs -T at debug level, and StartRelay has loaded that log into
                // Program.LOG.
                Assert.True(TestEnv.Logged(Log.LogCategory.lgtDebug, R.infoTransparent));
                app.Send(Frame, Frame.Length, device);
                IPEndPoint nat = null;
                Assert.Equal(Frame, server.Receive(ref nat));
                server.Send(Frame, Frame.Length, nat);
                IPEndPoint from = null;
                Assert.Equal(Frame, app.Receive(ref from));
                Assert.Equal(device.Port, from.Port);
            });
        }

        [Fact]
        public void IdleMappingIsRetired()
        {
            WithRelay("", 1, (server, app, device) =>
            {
                // With a retire period of 1, back-to-back frames share one relay port, but after
                // 3.5 s idle the next frame gets another one.
                IPEndPoint first = null, again = null, later = null;
                app.Send(Frame, Frame.Length, device);
                server.Receive(ref first);
                app.Send(Frame, Frame.Length, device);
                server.Receive(ref again);
                Assert.Equal(first.Port, again.Port);

                Thread.Sleep(3500);
                app.Send(Frame, Frame.Length, device);
                server.Receive(ref later);
                Assert.NotEqual(first.Port, later.Port);
            });
        }
    }
}

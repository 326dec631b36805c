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
        private static readonly byte[] Frame = Enumerable.Range(0, 20).Select(i => (byte)i).ToArray();

        private static UdpClient Endpoint()
        {
            UdpClient u = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            u.Client.ReceiveTimeout = 10000;
            return u;
        }

        private static int Port(UdpClient u)
        {
            return ((IPEndPoint)u.Client.LocalEndPoint).Port;
        }

        private static IPEndPoint Loopback(int port)
        {
            return new IPEndPoint(IPAddress.Loopback, port);
        }

        [Fact]
        public void FrameGoesToTheServerAndTheReplyComesBack()
        {
            int dev = TestEnv.FreeUdpPort();
            using (UdpClient server = Endpoint(), app = Endpoint())
            using (Process proc = TestEnv.StartRelay("", Port(server), 120, "AB", dev))
            try
            {
                app.Send(Frame, 13, Loopback(dev));
                app.Send(Frame, Frame.Length, Loopback(dev));
                IPEndPoint nat = null;
                byte[] sent = server.Receive(ref nat);
                byte[] expected = Frame.Take(14).Concat(new byte[] { 2, (byte)'A', (byte)'B' }).Concat(Frame.Skip(14)).ToArray();
                expected[4] = (byte)~expected[4];
                expected[5] = (byte)~expected[5];
                Assert.Equal(expected, sent);
                Assert.NotEqual(dev, nat.Port);

                byte[] otherName = (byte[])sent.Clone();
                otherName[16] = (byte)'X';
                server.Send(otherName, otherName.Length, nat);
                server.Send(sent, 14, nat);
                server.Send(sent, 16, nat);
                server.Send(sent, sent.Length, nat);
                IPEndPoint from = null;
                Assert.Equal(Frame, app.Receive(ref from));
                Assert.Equal(dev, from.Port);
            }
            finally
            {
                proc.Kill();
            }
        }

        [Fact]
        public void TransparentModePassesFramesUnchanged()
        {
            int dev = TestEnv.FreeUdpPort();
            using (UdpClient server = Endpoint(), app = Endpoint())
            using (Process proc = TestEnv.StartRelay("-T", Port(server), 120, "AB", dev))
            try
            {
                Assert.True(TestEnv.Logged(Log.LogCategory.lgtDebug, R.infoTransparent));
                app.Send(Frame, Frame.Length, Loopback(dev));
                IPEndPoint nat = null;
                Assert.Equal(Frame, server.Receive(ref nat));
                server.Send(Frame, Frame.Length, nat);
                IPEndPoint from = null;
                Assert.Equal(Frame, app.Receive(ref from));
                Assert.Equal(dev, from.Port);
            }
            finally
            {
                proc.Kill();
            }
        }

        [Fact]
        public void IdleMappingIsRetired()
        {
            int dev = TestEnv.FreeUdpPort();
            using (UdpClient server = Endpoint(), app = Endpoint())
            using (Process proc = TestEnv.StartRelay("", Port(server), 1, "AB", dev))
            try
            {
                IPEndPoint first = null, again = null, later = null;
                app.Send(Frame, Frame.Length, Loopback(dev));
                server.Receive(ref first);
                app.Send(Frame, Frame.Length, Loopback(dev));
                server.Receive(ref again);
                Assert.Equal(first.Port, again.Port);

                Thread.Sleep(3500);
                app.Send(Frame, Frame.Length, Loopback(dev));
                server.Receive(ref later);
                Assert.NotEqual(first.Port, later.Port);
            }
            finally
            {
                proc.Kill();
            }
        }
    }
}

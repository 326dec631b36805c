/*
 * Checks how the program starts. It covers a first start in a child process that writes a default
 * configuration, reading a written configuration and opening its device ports, refusing each kind
 * of bad file with one fatal log record, and the error states Start ends in on an unknown host or
 * a taken port.
 */
using System;
using System.IO;
using System.Net.Sockets;
using Xunit;
using R = ZalraTor.AtouchProxy.Properties.Resources;

namespace ZalraTor.AtouchProxy.Tests
{
    public class StartTests
    {
        [Fact]
        public void FirstStartWritesDefaultsAndLogsIt()
        {
            // The child keeps its files in an AtouchProxy folder under XDG_DATA_HOME, which is set
            // here to a new folder.
            string home = TestEnv.NewAppPath();
            var proc = TestEnv.StartProgram(home, "");
            try
            {
                string dir = Path.Combine(home, "AtouchProxy");
                // The empty address is logged by Start, after the configuration is written.
                TestEnv.WaitFor(() => TestEnv.ChildLogged(home, Log.LogCategory.lgtError, String.Format(R.errStartAddress, "")));
                // ChildLogged has loaded the child's log into Program.LOG, so the first-start
                // record is looked for there.
                Assert.True(TestEnv.Logged(Log.LogCategory.lgtInfo, R.errFirstStart));
                // An empty address leaves the program running.
                Assert.False(proc.HasExited);

                Server srv = new Server(false);
                Assert.Equal(Server.ServerState.ssOK, srv.ReadFromFile(Path.Combine(dir, "AtouchProxyConfig.xml"), false));
                Configuration cfg = new Configuration();
                srv.GetConfiguration(ref cfg);
                // The written file equals a default Configuration.
                Assert.True(cfg.Equals(new Configuration()));
            }
            finally
            {
                proc.Kill();
                proc.WaitForExit();
            }
        }

        [Fact]
        public void LaterStartListensOnTheDevicePorts()
        {
            TestEnv.NewAppPath();
            int p1 = TestEnv.FreeUdpPort(), p2 = TestEnv.FreeUdpPort();
            string longName = new string('č', 128);
            // A retire period of 0 is written and read back as 1. The 128-character name is only
            // warned of, and both devices are kept.
            TestEnv.WriteConfig("127.0.0.1", 6000, 0, String.Format(
                "<Device port=\"{0}\">A</Device><Device port=\"{1}\">{2}</Device>", p1, p2, longName));
            Server srv = new Server(false);
            Assert.Equal(Server.ServerState.ssOK, srv.ReadFromFile(Program.AppConfig, true));
            Assert.True(TestEnv.Logged(Log.LogCategory.lgtWarning, String.Format(R.errNameToLenght, longName)));
            Configuration cfg = new Configuration();
            srv.GetConfiguration(ref cfg);
            Assert.Equal(1, cfg.RetirePeriod);
            Assert.Equal(2, cfg.Devices.Count);

            srv.Start();
            try
            {
                Assert.Equal(Server.ServerState.ssOK, srv.State);
                Assert.True(TestEnv.Logged(Log.LogCategory.lgtInfo, String.Format(R.infoStart, 2)));
                // While the server is started, binding either device port must fail.
                foreach (int port in new[] { p1, p2 })
                    Assert.Throws<SocketException>(() => TestEnv.TakePort(port).Close());
            }
            finally
            {
                srv.Stop();
            }
            // After Stop the port can be bound again.
            TestEnv.TakePort(p1).Close();
        }

        /// <summary>
        /// Each case gives the file, the expected state's name and the start of the single fatal
        /// record. That start is either a resource name or a path set into errConfigBadStrucure.
        /// </summary>
        [Theory]
        [InlineData(null, "ssFileIO", "errConfigNoFile")]
        [InlineData("<AtouchProxyConfig><ProxyServer>", "ssFileIO", "errConfigReadFile")]
        [InlineData("<AtouchProxyConfig><ProxyServer><Port>59</Port></ProxyServer></AtouchProxyConfig>", "ssFileStructure", "/ProxyServer/Address")]
        [InlineData("<AtouchProxyConfig><ProxyServer><Address>h</Address><Port>65536</Port></ProxyServer></AtouchProxyConfig>", "ssFileStructure", "/ProxyServer/Port")]
        [InlineData("<AtouchProxyConfig><ProxyServer><Address>h</Address><Port>59</Port></ProxyServer><Devices><Device>A</Device></Devices></AtouchProxyConfig>", "ssFileStructure", "/ProxyServer/Device[Port]")]
        [InlineData("<AtouchProxyConfig><ProxyServer><Address>h</Address><Port>59</Port></ProxyServer><Devices><Device port=\"5000\"> </Device></Devices></AtouchProxyConfig>", "ssFileStructure", "/ProxyServer/Device[Name]")]
        [InlineData("<AtouchProxyConfig><ProxyServer><Address>h</Address><Port>59</Port></ProxyServer><Devices><Device port=\"5000\">A</Device><Device port=\"5001\">A</Device></Devices></AtouchProxyConfig>", "ssFileStructure", "errConfigDuplDevice")]
        public void BadConfigurationIsRefusedAndLogged(string xml, string state, string logged)
        {
            TestEnv.NewAppPath();
            // A null case writes no file, which gives errConfigNoFile.
            if (xml != null)
                File.WriteAllText(Program.AppConfig, xml);
            Server srv = new Server(false);
            Assert.Equal(state, srv.ReadFromFile(Program.AppConfig, true).ToString());
            Log.Record rec = Assert.Single(Program.LOG.Msgs);
            Assert.Equal(Log.LogCategory.lgtFatal, rec.Category);
            // Only the text before the first placeholder is compared, since the record fills in
            // what the case does not know.
            string text = logged.StartsWith("/") ? String.Format(R.errConfigBadStrucure, logged) : R.ResourceManager.GetString(logged);
            Assert.StartsWith(text.Split('{')[0], rec.Text);
        }

        [Fact]
        public void StartEndsInAnErrorStateOnABadAddressOrATakenPort()
        {
            TestEnv.NewAppPath();
            int low = TestEnv.FreeUdpPort(), high = TestEnv.FreeUdpPort();
            // low is listed as A and high as B, and only high is held during Start, so A is the
            // device that had started.
            if (low > high) { int t = low; low = high; high = t; }
            string devices = String.Format("<Device port=\"{0}\">A</Device><Device port=\"{1}\">B</Device>", low, high);
            // An APContext is made so the tray text can be checked, and finally it is exited and
            // the statics are cleared for the next test.
            Program.appctx = new APContext();
            try
            {
                // A name under .invalid never resolves, so Start ends in ssAddress.
                TestEnv.WriteConfig("no.such.host.invalid", 6000, 120, devices);
                Program.SRV = new Server(false);
                Program.SRV.ReadFromFile(Program.AppConfig, true);
                Program.SRV.Start();
                Assert.Equal(Server.ServerState.ssAddress, Program.SRV.State);

                TestEnv.WriteConfig("127.0.0.1", 6000, 120, devices);
                Program.SRV = new Server(false);
                Program.SRV.ReadFromFile(Program.AppConfig, true);
                // B's port is held while Start runs, so Start ends in ssSocket.
                using (TestEnv.TakePort(high))
                    Program.SRV.Start();
                Assert.Equal(Server.ServerState.ssSocket, Program.SRV.State);
                // The device that had started is closed again.
                TestEnv.TakePort(low).Close();
                // The tray then shows the communication error.
                Program.UpdateSysTray();
                Assert.Equal(R.trayTextErrComm, Program.appctx.trayIcon.Text);
            }
            finally
            {
                Program.appctx.Exit();
                Program.appctx = null;
                Program.SRV = null;
            }
        }
    }
}

using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Xunit;

// Program's state is static, so the tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalraTor.AtouchProxy.Tests
{
    /// <summary>
    /// Sets Program's state as Main sets it, in a folder of the test's own.
    /// </summary>
    internal static class TestEnv
    {
        private static Mutex sync;

        internal static string NewAppPath()
        {
            string dir = Path.Combine(Path.GetTempPath(), "aptest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Program.AppPath = dir;
            Program.AppConfig = Path.Combine(dir, "AtouchProxyConfig.xml");
            Program.AppLog = Path.Combine(dir, "AtouchProxyLog");
            Program.LOG = new Log();
            Program.LOG.Init();
            Program.AppSettings = new Desktop(Path.Combine(dir, "AtouchProxyDesktop.xml"));
            if (sync == null)
            {
                bool createNew;
                sync = new Mutex(false, "ZalratorAtouchProxySyncMutex", out createNew);
                typeof(Program).GetField("sync", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, sync);
            }
            return dir;
        }

        /// <summary>
        /// Writes a configuration file; devices is the inner XML of Devices.
        /// </summary>
        internal static string WriteConfig(string address, int port, int retire, string devices)
        {
            File.WriteAllText(Program.AppConfig, String.Format(
                "<AtouchProxyConfig><ProxyServer><Address>{0}</Address><Port>{1}</Port></ProxyServer>" +
                "<NAT><RetirePeriod>{2}</RetirePeriod></NAT><Devices>{3}</Devices></AtouchProxyConfig>",
                address, port, retire, devices));
            return Program.AppConfig;
        }

        /// <summary>
        /// Starts the server on a configuration file and puts it in the tray, as Main does.
        /// </summary>
        internal static void StartAsMain(string address, int port, string devices)
        {
            NewAppPath();
            WriteConfig(address, port, 120, devices);
            Program.appctx = new APContext();
            Program.SRV = new Server(false);
            Program.SRV.ReadFromFile(Program.AppConfig, true);
            Program.SRV.Start();
            Program.UpdateSysTray();
        }

        internal static void StopAsMain()
        {
            Program.SRV.Stop();
            Program.SRV = null;
            Program.appctx.Exit();
            Program.appctx = null;
        }

        internal static T Field<T>(object o, string name)
        {
            return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        internal static bool Logged(Log.LogCategory cat, string text)
        {
            return Program.LOG.Msgs.Exists(r => r.Category == cat && r.Text == text);
        }

        internal static int FreeUdpPort()
        {
            using (UdpClient u = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                return ((IPEndPoint)u.Client.LocalEndPoint).Port;
        }

        /// <summary>
        /// Binds the port so that no other socket can, not even one of Mono's, which allow reuse.
        /// </summary>
        internal static Socket TakePort(int port)
        {
            Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            s.ExclusiveAddressUse = true;
            s.Bind(new IPEndPoint(IPAddress.Loopback, port));
            return s;
        }

        /// <summary>
        /// Starts the built program under Mono, with its files in a folder of the test's own.
        /// </summary>
        internal static Process StartProgram(string dataHome, string args)
        {
            ProcessStartInfo psi = new ProcessStartInfo("mono",
                "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AtouchProxy.exe") + "\" " + args);
            psi.UseShellExecute = false;
            psi.EnvironmentVariables["XDG_DATA_HOME"] = dataHome;
            return Process.Start(psi);
        }

        /// <summary>
        /// Reads the log of a program started by StartProgram into Program.LOG.
        /// </summary>
        internal static bool ChildLogged(string dataHome, Log.LogCategory cat, string text)
        {
            Program.AppLog = Path.Combine(dataHome, "AtouchProxy", "AtouchProxyLog");
            Program.LOG = new Log();
            Program.LOG.Init();
            return Logged(cat, text);
        }

        /// <summary>
        /// Starts the built program on a configuration of 127.0.0.1:serverPort and one device,
        /// and waits until the device listens.
        /// </summary>
        internal static Process StartRelay(string args, int serverPort, int retire, string name, int devicePort)
        {
            string home = NewAppPath();
            Program.AppConfig = Path.Combine(home, "AtouchProxy", "AtouchProxyConfig.xml");
            Directory.CreateDirectory(Path.GetDirectoryName(Program.AppConfig));
            WriteConfig("127.0.0.1", serverPort, retire, String.Format("<Device port=\"{0}\">{1}</Device>", devicePort, name));
            Process proc = StartProgram(home, args);
            WaitFor(() => ChildLogged(home, Log.LogCategory.lgtInfo, String.Format(Properties.Resources.infoStart, 1)));
            return proc;
        }

        internal static void WaitFor(Func<bool> done)
        {
            for (int i = 0; i < 300 && !done(); i++)
                Thread.Sleep(100);
            Assert.True(done());
        }
    }
}

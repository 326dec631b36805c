/*
 * Listens for UDP datagrams from local applications on one loopback port and sends replies back to
 * them. Start binds the socket and starts an asynchronous receive. That receive's callback is the
 * static delegate set by SetCommunication, so SetCommunication must run before any Start, and the
 * Device itself is passed as the async state. The callback calls GetFrameAndContinue, which
 * finishes the current receive and starts the next one at once, so one receive stays pending until
 * Close drops the socket.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace ZalraTor.AtouchProxy
{
    /// <summary>
    /// Trida reprezentujici vnitrni zarizeni
    /// </summary>
    internal class Device
    {
        internal enum DeviceType: int
        {
            dtUDP = 0,
            dtTCP
        }

        protected string sName;
        protected UInt16 wPort;
        protected DeviceType eDevType;
        protected bool boRunning;
        protected UdpClient UDP;
        protected IPEndPoint EP;

        /// <summary>
        /// Shared by every Device. Each BeginReceive takes the delegate at the time of the call, so
        /// replacing it affects only receives started afterwards.
        /// </summary>
        protected static AsyncCallback innercallback;

        internal string Name { get { return sName; } }
        internal UInt16 Port { get { return wPort; } }
        internal bool Running { get { return boRunning; } }

        /// <summary>
        /// Konstruktor
        /// </summary>
        internal Device(string name, UInt16 port)
        {
            sName = name;
            wPort = port;
            eDevType = DeviceType.dtUDP;
            UDP = null;
            EP = null;
            boRunning = false;
        }

        /// <summary>
        /// Destruktor
        /// </summary>
        ~Device()
        {
            Dispose();
        }

        internal void Dispose()
        {
            Close();
        }

        internal void Close()
        {
            // This flag is cleared before the socket closes, so a callback that fires for the
            // cancelled receive sees Running as false and can stop.
            boRunning = false;
            if (UDP != null)
            {
                try
                {
                    UDP.Close();
                }
                catch
                { }
                UDP = null;
            }
        }

        internal static void SetCommunication(AsyncCallback innclb)
        {
            innercallback = innclb;
        }
       
        /// <summary>
        /// Start posouchani na portu
        /// </summary>
        internal bool Start()
        {
            try
            {
                // Binds to the IPv4 loopback address only, so only programs on the same machine
                // can send to this port.
                EP = new IPEndPoint(IPAddress.Loopback, wPort);
                UDP = new UdpClient(EP);
                boRunning = true;
                UDP.BeginReceive(innercallback, this);
                return true;
            }
            catch (Exception e)
            {
                Program.LOG.Write(Log.LogCategory.lgtError,
                    String.Format(Properties.Resources.errStartLocalListen,
                     e.Message));
                return false;
            }
        }

        internal byte[] GetFrameAndContinue(ref IPEndPoint peerEP, IAsyncResult ar)
        {
            byte[] frame = null;
            if (UDP != null)
            {
                try
                {
                    frame = UDP.EndReceive(ar, ref peerEP);
                }
                finally
                {
                    // The next receive is started in finally, so it is pending even when
                    // EndReceive throws. That exception still reaches the caller.
                    UDP.BeginReceive(innercallback, this);
                }
            }
            // Null when the socket had already been dropped by Close.
            return frame;
        }

        internal void PacketBackward(ref byte[] pkt, UInt16 appPort)
        {
            if (UDP == null)
                return;
            try
            {
                IPEndPoint appEP = new IPEndPoint(IPAddress.Loopback, appPort);
                // Sent without a completion callback. Any exception at this point, such as one
                // from a socket that is closing, is swallowed and the reply is not sent.
                UDP.BeginSend(pkt, pkt.Length, appEP, null, this);
            }
            catch
            { }
        }
    }
}

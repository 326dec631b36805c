/*
 * Keeps a UDP relay's address translations. Each NATItem pairs an application port and an inner
 * port with its own UDP socket, which is bound to a system-chosen outer port. It sends their
 * packets to one shared server endpoint and hands replies to one shared receive callback.
 * NATItem.SetCommunication must run before ConnectAndListen or PacketForward, since both use its
 * static endpoint and callback. NATable indexes items both by packed key and by outer port, and
 * retires idle ones one per TimeCheck call; Devices keeps a similar double index of Device objects
 * by name and port.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Linq;
using System.Collections.Generic;
using System.Windows.Forms;

namespace ZalraTor.AtouchProxy
{
    /// <summary>
    /// Holds each Device under both its name and its port; Add keeps the two dictionaries in step,
    /// so a device is in both or in neither.
    /// </summary>
    internal class Devices : IEnumerable<Device>
    {
        protected SortedDictionary<string,Device>   colName;
        protected SortedDictionary<ushort, Device>  colPort;

        internal Devices()
        {
            colName = new SortedDictionary<string, Device>();
            colPort = new SortedDictionary<ushort, Device>();
        }
        ~Devices()
        {
            Dispose();
        }
        /// <summary>
        /// Clears the port index first, so only the name index is walked and each device is
        /// disposed once.
        /// </summary>
        internal void Dispose()
        {
            colPort.Clear();
            foreach (Device d in colName.Values)
            {
                d.Dispose();
            }
            colName.Clear();
        }
        internal void Close()
        {
            foreach (Device d in colName.Values)
            {
                d.Close();
            }
        }
        internal bool Add(Device device)
        {
            // Rejects a device whose name or port is already taken, leaving both indexes
            // unchanged.
            if ((colName.ContainsKey(device.Name))||(colPort.ContainsKey(device.Port)))
                return false;

            colName.Add(device.Name, device);
            colPort.Add(device.Port, device);
            return true;
        }
        internal Device Find(string name)
        {
            Device found;
            if (colName.TryGetValue(name, out found))
                return found;

            return null;
        }
        internal Device Find(UInt16 port)
        {
            Device found;
            if (colPort.TryGetValue(port, out found))
                return found;

            return null;
        }
        internal UInt32 Count
        {
            get
            {
                return (UInt32)colName.Count;
            }
        }

        //-----------------------------------------
        // IEnumerable stuffs

        public IEnumerator<Device> GetEnumerator()
        {
            // Enumerates in ascending port order, while Count reads the name index; both hold the
            // same devices.
            return colPort.Values.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return colPort.Values.GetEnumerator();
        }
    };

    internal class NATItem
    {
        protected UInt16		    portInner;
        protected UInt16		    portOuter;
        protected UInt16		    portApp;
		protected UdpClient		UDP;
		protected IPEndPoint    outEP;
		protected DateTime	    lastAccess;
        protected bool          boRunning;

        /// <summary>
        /// Shared by every item and set through SetCommunication, so all mappings send to the same
        /// server and report to the same callback.
        /// </summary>
        protected static IPEndPoint serverEP;
        protected static AsyncCallback outercallback;

        internal NATItem(UInt16 app, UInt16 inner)
		{
            portApp                 = app;
            portInner               = inner;
            portOuter               = 0;
			UDP						= null;
            outEP				    = null;
            lastAccess              = DateTime.Now;
            boRunning               = false;
		}
		~NATItem()
		{
			Dispose();
		}
        internal UInt16 PortApp
        {
            get { return portApp; }
        }
        internal UInt16 PortInner
        {
            get { return portInner; }
        }
        internal UInt16 PortOuter
        {
            get { return portOuter; }
        }
        internal bool Running
        {
            get { return boRunning; }
        }
		internal void Dispose()
		{
            boRunning       = false;
			if (UDP != null)
			{
				UDP.Close();
			}
			UDP				= null;
		}
        internal static void SetCommunication(IPEndPoint srvep, AsyncCallback outclb)
        {
            serverEP        = srvep;
            outercallback   = outclb;
        }
        internal static UInt32 MakeKey(UInt16 app, UInt16 inner)
        {
            // Packs app into the high 16 bits and inner into the low 16, so app 5000 and inner
            // 40000 give 5000*65536+40000 = 327720000, a distinct value for each pair.
            return ((UInt32)(app) << 16) | inner;
        }
        internal UInt32 Key
        {
            get { return MakeKey(portApp, portInner); }
        }
		internal Boolean ConnectAndListen()
		{
			try
			{
				// Port 0 lets the system pick a free port; the chosen number becomes portOuter,
				// the key of NATable's outer index.
				IPEndPoint    localEP = new IPEndPoint(IPAddress.Any,0);
				UDP             = new UdpClient(); 
				UDP.Client.Bind(localEP);
                portOuter       = (UInt16)(UDP.Client.LocalEndPoint as IPEndPoint).Port;
                boRunning       = true;
				// The item itself is passed as the async state, so the shared callback can tell
				// which mapping a frame arrived on.
				UDP.BeginReceive(outercallback, this);
				return true;
			}
			catch {}
			// Any failure to create, bind or start receiving returns false; a socket already
			// created stays in UDP for Dispose to close.
			return false;
		}
        /// <summary>
        /// Re-arms the receive straight after EndReceive, also when EndReceive throws (such as a
        /// reset after a send to an unreachable port), so the socket keeps listening; returns
        /// null once the item has been disposed.
        /// </summary>
        internal Byte[] GetFrameAndContinue(ref IPEndPoint peerEP, IAsyncResult ar)
        {
            Byte[] pkt = null;
            if (UDP != null)
            {
                try
                {
                    pkt     = UDP.EndReceive(ar, ref peerEP);
                }
                finally
                {
                    UDP.BeginReceive(outercallback, this);
                }
            }
            return pkt;
        }
		internal Boolean IsActual(DateTime retireTime)
		{
			return (lastAccess > retireTime);
		}
		internal void PacketForward(ref Byte[] pkt)
		{
			if (UDP == null)
				return;
			try
			{
				// Only sending refreshes lastAccess, so outbound traffic alone keeps an item alive
				// for TimeCheck; received frames do not.
				lastAccess = DateTime.Now;
				UDP.BeginSend(pkt, pkt.Length, serverEP, null, this);
			}
			catch {}
		}
	};

    /// <summary>
    /// Keeps each NATItem in two indexes, by packed key and by outer port; Add refuses an item if
    /// either key is taken, so the two stay in step.
    /// </summary>
    internal class NATable
    {
        protected SortedDictionary<UInt32, NATItem>   listInner;
        protected SortedDictionary<UInt16, NATItem>   listOuter;
        /// <summary>
        /// Position of the next item TimeCheck examines within the key-ordered inner index.
        /// </summary>
        protected int iCheckIdx;

		internal NATable()
		{
            listInner   = new SortedDictionary<uint, NATItem>();
            listOuter   = new SortedDictionary<ushort, NATItem>();
            iCheckIdx   = 0;
		}
		~NATable()
		{
			Dispose();
		}
		internal void Dispose()
		{
            listOuter.Clear();
            foreach (NATItem nat in listInner.Values)
            {
           		nat.Dispose();
            }
            listInner.Clear();
		}
		internal Boolean Add(NATItem item)
		{
			if ((listInner.ContainsKey(item.Key))||
                (listOuter.ContainsKey(item.PortOuter))) 
				return false;

            listInner.Add(item.Key, item);
            listOuter.Add(item.PortOuter, item);
            return true;
		}
		internal NATItem FindInner(UInt16 app, UInt16 inner)
		{
            NATItem        found;
            if (listInner.TryGetValue(NATItem.MakeKey(app, inner), out found))
            	return found;

            return null;
		}
		internal NATItem FindOuter(UInt16 port)
		{
			NATItem        found;
			if (listOuter.TryGetValue(port, out found))
				return found;

			return null;
		}
        /// <summary>
        /// Looks at one item per call and advances the index, so repeated calls sweep the table in
        /// key order; with 3 items, calls look at positions 0, 1, 2, then wrap to 0. A stale item
        /// is dropped from both indexes and its socket closed.
        /// </summary>
        internal void TimeCheck(DateTime retireTime)
        {
			try
			{
				if (iCheckIdx >= listInner.Count)
				{
					iCheckIdx	= 0;
				}
				// The second check catches an empty table, where the reset index 0 still equals
				// Count.
				if (iCheckIdx >= listInner.Count)
				{
					return;
				}
				NATItem 		item	= listInner.Values.ElementAt(iCheckIdx++);
				if (item != null)
				{
					// IsActual is true only if the last send happened after retireTime.
					if (!item.IsActual(retireTime))
					{
						listInner.Remove(item.Key);
						listOuter.Remove(item.PortOuter);
                        item.Dispose();
					}
				}
			}
			catch {}
        }
    };
}

/*
 * Relays UDP traffic between local applications and one remote server. Each Device listens on its
 * own loopback port, and a NATItem for each application port/device port pair carries the traffic
 * to the server endpoint and back. In normal mode, outgoing packets get bytes 4 and 5 of their
 * 14-byte header bit-inverted and a length-prefixed UTF-8 device name inserted after the header.
 * Incoming packets are checked for that name, which is then stripped, and the bytes are inverted
 * back. Transparent mode forwards frames unchanged. Start acts only in state ssOK, and all packet
 * handling runs under Program.Lock.
 */
using System;
using System.Text;
using System.Net.Sockets;
using System.Net;
using System.Xml;

namespace ZalraTor.AtouchProxy
{
    /// <summary>
    /// Serverova trida
    /// </summary>
    internal class Server
    {
        /// <summary>
        /// Same value as the default port in DeviceConfiguration.
        /// </summary>
        internal const ushort DEF_SERVER_PORT = 59;
        /// <summary>
        /// The name's length travels in the single byte at offset 14 of a relayed packet, which can
        /// hold at most 255.
        /// </summary>
        internal const ushort MAX_NAME_LEN = 255;
        /// <summary>
        /// Retire period is in seconds: 2 * 60 = 120 s.
        /// </summary>
        internal const ushort DEF_RETIRE_PERIOD = 2 * 60;

        /// <summary>
        /// ssOK means the settings are loaded and Start is allowed to run. The other values record
        /// why loading or starting failed, and Start and Stop do nothing unless the state is ssOK.
        /// </summary>
        internal enum ServerState
        {
            ssNotInitialized = 0,
            ssOK,
            ssFileIO,
            ssFileStructure,
            ssSocket,
            ssAddress
        }

        protected string sAddress;
        protected UInt16 wPort;
        protected UInt16 wRetirePeriod;
        protected ServerState eState;
        protected Devices DEVS;
        protected NATable NAT;
        protected IPEndPoint serverEP;

        protected AsyncCallback innercallback;
        protected AsyncCallback outercallback;
        /// <summary>
        /// Fixed for the server's lifetime at construction, and it decides which of the two frame
        /// formats both callbacks use.
        /// </summary>
        protected bool transparentMode;

        public ServerState State { get { return eState; } }

        /// <summary>
        /// Asynchronni prijem UDP packetu od zarizeni
        /// </summary>
        protected void innerUDPCallback(IAsyncResult ar)
        {
            Program.Lock();
            try
            {
                Device DEV = ar.AsyncState as Device;
                // A closed device is skipped without calling EndReceive, so no new receive is
                // started for it.
                if (!DEV.Running) return;
                // A placeholder that EndReceive overwrites with the sending application's address
                // and port.
                IPEndPoint peer = new IPEndPoint(IPAddress.None, 0);
                byte[] frame = DEV.GetFrameAndContinue(ref peer, ar);
                // Frames shorter than the 14-byte header are dropped. The next receive has already
                // been started by GetFrameAndContinue.
                if (frame.Length < 14) return;
                //prevedeni komunikace
                byte[] data, name;
                if (!transparentMode)
                {//neni to TRANSPARENT
                    //Jmeno -------------
                    name = System.Text.Encoding.UTF8.GetBytes(DEV.Name);
                    // Cut to 255 bytes so that the length fits in one byte.
                    if (name.Length > MAX_NAME_LEN)
                        Array.Resize<byte>(ref name, MAX_NAME_LEN);
                    //----------------------
                    data = new byte[frame.Length + 1 + name.Length];
                    Array.Copy(frame, 0, data, 0, 14);
                    // Inverting a byte twice gives back the original, so outerUDPCallback applying
                    // the same operation to a reply restores these two header bytes.
                    data[4] = (byte)~data[4];       //MASKOVANI
                    data[5] = (byte)~data[5];       //MASKOVANI
                    data[14] = (byte)name.Length; //DELKA JMENA
                    if (name.Length > 0)            //JMENO
                        Array.Copy(name, 0, data, 15, name.Length);
                    if (frame.Length > 14) //DATA
                        Array.Copy(frame, 14, data, 15 + name.Length, frame.Length - 14);
                    frame = data;
                }
                //nalezeni cilove smerovani
                NATItem ni = NAT.FindInner((UInt16)(peer.Port), DEV.Port);
                if (ni == null)
                {
                    ni = new NATItem((UInt16)(peer.Port), DEV.Port);
                    // If the outward socket cannot be set up, this packet is dropped and no entry
                    // is added, so the next packet from the same pair tries again.
                    if (!ni.ConnectAndListen())
                        return;
                    NAT.Add(ni);
                }
                ni.PacketForward(ref frame);
            }
            catch { }
            finally
            {
                Program.Unlock();
            }
        }

        /// <summary>
        /// Asynchronni prijem UDP packetu z internetu
        /// </summary>
        protected void outerUDPCallback(IAsyncResult ar)
        {
            Program.Lock();
            try
            {
                NATItem Item = ar.AsyncState as NATItem;
                if (!Item.Running) return;
                IPEndPoint peer = new IPEndPoint(IPAddress.None, 0);
                byte[] frame = Item.GetFrameAndContinue(ref peer, ar);
                // The mapping's inner port selects the device that replies are returned through.
                // If no device has that port, the packet is dropped.
                Device DEV = DEVS.Find(Item.PortInner);
                if (DEV == null) return;
                // Runs at most once: each check drops the packet with break, and PacketBackward is
                // reached only when every check passes.
                while (true)
                {
                    if (!transparentMode)
                    {//neni to TRANSPARENT
                        // 15 bytes are the 14-byte header plus the name length byte.
                        if (frame.Length < 15) //minimalni delka packetu
                            break;              //...tak typovy packet v NA mode...
                        byte[] data;
                        int iNameLen = frame[14];
                        // Drops packets whose declared name would run past the end of the frame.
                        if (frame.Length < 15 + iNameLen)
                            break;
                        //kontrola jména
                        if (iNameLen > 0)
                        {
                            data = new byte[iNameLen];
                            Array.Copy(frame, 15, data, 0, iNameLen);
                            string name = System.Text.Encoding.UTF8.GetString(data);
                            // An exact, case-sensitive comparison, so a reply addressed to a
                            // different device name is dropped.
                            if (DEV.Name != name)
                            {//jmena nesouhlasi!
                                break;
                            }
                        }
                        else
                        {//jmeno je prazdne - vyhovi jen zarizeni bez jmena
                            // A packet with an empty name is accepted only by a device whose name
                            // is blank.
                            if (!String.IsNullOrWhiteSpace(DEV.Name))
                                break;
                        }
                        //prekopiruji data
                        data = new byte[frame.Length - 1 - iNameLen];
                        Array.Copy(frame, 0, data, 0, 14);  //hlavicka
                        data[4] = (byte)~data[4];           //MASKOVANI
                        data[5] = (byte)~data[5];           //MASKOVANI
                        if (data.Length > 14) //data
                            Array.Copy(frame, 15 + iNameLen, data, 14,
                                frame.Length - 1 - iNameLen - 14);
                        frame = data;
                    }
                    // The reply goes to the loopback port of the application that opened this
                    // mapping.
                    DEV.PacketBackward(ref frame, Item.PortApp);
                    break;
                }
            }
            catch { }
            finally
            {
                Program.Unlock();
            }
        }

        /// <summary>
        /// Konstruktor
        /// </summary>
        internal Server(bool transparent)
        {
            sAddress = String.Empty;
            wPort = DEF_SERVER_PORT;
            wRetirePeriod = DEF_RETIRE_PERIOD;
            eState = ServerState.ssNotInitialized;
            DEVS = new Devices();
            NAT = new NATable();
            serverEP = null;
            // The delegates are created once here, and Start gives them to Device and NATItem.
            innercallback = new AsyncCallback(innerUDPCallback);
            outercallback = new AsyncCallback(outerUDPCallback);
            transparentMode = transparent;
            if(transparentMode)
                Program.LOG.Write(Log.LogCategory.lgtDebug,
                    Properties.Resources.infoTransparent);
        }

        internal void Dispose()
        {
            Program.Lock();
            DEVS.Dispose();
            NAT.Dispose();
            Program.Unlock();
        }

        internal void FirstStart(string FileName)
        {
            Program.LOG.Write(Log.LogCategory.lgtInfo,
                Properties.Resources.errFirstStart);
            try
            {
                // Saves the constructor defaults (empty address, port 59, 120 s and no devices)
                // and sets ssOK only if the save succeeds. A Start right afterwards then stops at
                // the empty address with ssAddress.
                WriteToFile(FileName);
                eState = ServerState.ssOK;
            }
            catch (Exception e)
            {
                Program.LOG.Write(Log.LogCategory.lgtError,
                    String.Format(Properties.Resources.errConfigWriteFile, e.Message));
            }
        }

        /// <summary>
        /// Nacteni konfigurace
        /// </summary>
        internal ServerState ReadFromFile(string FileName, bool writelog)
        {
            // Each check returns the first failing state, and the state becomes ssOK only at the
            // end. When writelog is false the file is checked without logging.
            if (!System.IO.File.Exists(FileName))
            {
                eState = ServerState.ssFileIO;
                if (writelog) Program.LOG.Write(Log.LogCategory.lgtFatal,
                     String.Format(Properties.Resources.errConfigNoFile, FileName));
                return eState;
            }
            //nacti z XML
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            try
            {
                doc.Load(FileName);
            }
            catch (Exception err)
            {
                eState = ServerState.ssFileIO;
                if (writelog) Program.LOG.Write(Log.LogCategory.lgtFatal,
                     String.Format(Properties.Resources.errConfigReadFile, err.Message));
                return eState;
            }
            //File structure
            XmlElement el = doc.SelectSingleNode("//ProxyServer/Address") as XmlElement;
            if (el == null)
            {
                eState = ServerState.ssFileStructure;
                if (writelog) Program.LOG.Write(Log.LogCategory.lgtFatal,
                     String.Format(Properties.Resources.errConfigBadStrucure,
                         "/ProxyServer/Address"));
                return eState;
            }
            // May be empty. Start rejects an empty address when it runs.
            sAddress = el.InnerText;
            //port ----------------
            el = doc.SelectSingleNode("//ProxyServer/Port") as XmlElement;
            // When parsing fails, TryParse has already set wPort to 0, and the state becomes
            // ssFileStructure.
            if ((el == null) || !UInt16.TryParse(el.InnerText, out wPort))
            {
                eState = ServerState.ssFileStructure;
                if (writelog) Program.LOG.Write(Log.LogCategory.lgtFatal,
                     String.Format(Properties.Resources.errConfigBadStrucure,
                         "/ProxyServer/Port"));
                return eState;
            }
            //------------------------------
            //NAT/RetirePeriod (v sec)
            el = doc.SelectSingleNode("//NAT/RetirePeriod") as XmlElement;
            // The retire period is optional. If the element is missing, the current value is kept.
            // "0" is raised to 1, and text that does not parse, such as "abc", resets it to 120.
            if (el != null)
            {
                if (UInt16.TryParse(el.InnerText, out wRetirePeriod))
                {
                    if(wRetirePeriod < 1)
                        wRetirePeriod = 1;
                }
                else wRetirePeriod = DEF_RETIRE_PERIOD;
            }
            //PROCHAZIM ZARIZENI v /ProxyServer -------------
            XmlNodeList nl = doc.SelectNodes("//Devices/Device");
            if (nl.Count == 0)
            {
                if (writelog) Program.LOG.Write(Log.LogCategory.lgtInfo,
                    Properties.Resources.errConfigEmptyDevices);
            }
            UInt16 iPort;
            foreach (XmlNode n in nl)
            {
                el = n as XmlElement;
                if (el == null)
                    continue;
                //nactu port
                if (!UInt16.TryParse(el.GetAttribute("port"), out iPort))
                {
                    eState = ServerState.ssFileStructure;
                    if (writelog) Program.LOG.Write(Log.LogCategory.lgtFatal,
                        String.Format(Properties.Resources.errConfigBadStrucure,
                        "/ProxyServer/Device[Port]"));
                    return eState;
                }
                //VSTUP v devices
                if (String.IsNullOrWhiteSpace(el.InnerText))
                {
                    eState = ServerState.ssFileStructure;
                    if (writelog) Program.LOG.Write(Log.LogCategory.lgtFatal,
                        String.Format(Properties.Resources.errConfigBadStrucure,
                        "/ProxyServer/Device[Name]"));
                    return eState;
                }
                Device DEV = new Device(el.InnerText, iPort);
                // If Devices.Add refuses a device, the load stops and the error is logged as a
                // duplicate. Devices added earlier in this loop stay in DEVS.
                if (!DEVS.Add(DEV))
                {
                    eState = ServerState.ssFileStructure;
                    if (writelog) Program.LOG.Write(Log.LogCategory.lgtFatal,
                        String.Format(Properties.Resources.errConfigDuplDevice, 
                        el.InnerText, iPort));
                    return eState;
                }
                //kontrola delky jmena
                if (System.Text.Encoding.UTF8.GetByteCount(DEV.Name) >
                MAX_NAME_LEN)
                {
                    if (writelog) Program.LOG.Write(Log.LogCategory.lgtWarning,
                    String.Format(Properties.Resources.errNameToLenght, DEV.Name));
                }
            }
            //------------------------------
            //KONEC
            eState = ServerState.ssOK;
            return ServerState.ssOK;
        }

        /// <summary>
        /// Ulozeni konfigurace
        /// </summary>
        internal void WriteToFile(string filename)
        {
            // Builds the layout that ReadFromFile expects: ProxyServer/Address and Port,
            // NAT/RetirePeriod, and Devices/Device with a port attribute and the name as text.
            // Exceptions from Save reach the caller, and FirstStart catches them.
            XmlDocument doc = new XmlDocument();
            XmlDeclaration xmldecl = doc.CreateXmlDeclaration("1.0", "UTF-16", null);
            doc.AppendChild(xmldecl);
            XmlElement root = doc.CreateElement("AtouchProxyConfig");
            doc.AppendChild(root);
            //Proxy server -----------------
            XmlElement el = doc.CreateElement("ProxyServer");
            root.AppendChild(el);
            XmlElement el2;
            el2 = doc.CreateElement("Address");
            el2.InnerText = sAddress;
            el.AppendChild(el2);
            el2 = doc.CreateElement("Port");
            el2.InnerText = wPort.ToString();
            el.AppendChild(el2);
            //NAT/retire
            el = doc.CreateElement("NAT");
            root.AppendChild(el);
            el2 = doc.CreateElement("RetirePeriod");
            el2.InnerText = wRetirePeriod.ToString();
            el.AppendChild(el2);
            //Devices -----------------
            el = doc.CreateElement("Devices");
            root.AppendChild(el);
            foreach (Device DEV in DEVS)
            {
                el2 = doc.CreateElement("Device");
                el2.InnerText = DEV.Name;
                el2.SetAttribute("port", DEV.Port.ToString());
                el.AppendChild(el2);
            }
            doc.Save(filename);
        }

        /// <summary>
        /// Spusteni serveroveho proxy
        /// </summary>
        internal void Start()
        {
            // Runs only in state ssOK. After Stop or a failed start, the state must be set back to
            // ssOK, for example by SetNewConfiguration.
            if (eState != ServerState.ssOK) return;
            try
            {
                if (String.IsNullOrWhiteSpace(sAddress))
                {
                    Program.LOG.Write(Log.LogCategory.lgtError,
                        String.Format(Properties.Resources.errStartAddress, sAddress));
                    eState = ServerState.ssAddress;
                    return;
                }
                else
                {
                    // Accepts a host name or a literal IP address. The first address returned
                    // becomes the remote endpoint, whichever address family it belongs to.
                    IPAddress[] addrs = Dns.GetHostAddresses(sAddress);
                    if (addrs == null || addrs.Length < 1)
                    {
                        Program.LOG.Write(Log.LogCategory.lgtError,
                            String.Format(Properties.Resources.errStartAddress, sAddress));
                        eState = ServerState.ssAddress;
                        return;
                    }
                    serverEP = new IPEndPoint(addrs[0], wPort);
                }
            }
            catch (Exception e)
            {
                Program.LOG.Write(Log.LogCategory.lgtError,
                    String.Format(Properties.Resources.errStartAddress2,
                        sAddress, e.Message));
                eState = ServerState.ssAddress;
                return;
            }
            // The lock is taken only after the DNS lookup, so a slow lookup does not hold up the
            // packet callbacks.
            Program.Lock();
            // The callbacks must be installed before any device starts, because Device.Start
            // begins receiving with the static delegate.
            Device.SetCommunication(innercallback);
            NATItem.SetCommunication(serverEP, outercallback);
            try
            {
                try
                {
                    NAT.Dispose();
                    bool ok = true;
                    // Stops at the first device that fails to bind.
                    foreach (Device DEV in DEVS)
                        if (!DEV.Start())
                        {
                            ok = false;
                            break;
                        }
                    if (ok)
                        Program.LOG.Write(Log.LogCategory.lgtInfo,
                            String.Format(Properties.Resources.infoStart, DEVS.Count));
                    else
                    {//Connection problem -> reset all
                        // Closes every device, including those already listening, so a partial
                        // start leaves none running. The ssSocket state then blocks further Start
                        // calls.
                        DEVS.Close();
                        eState = ServerState.ssSocket;
                    }
                }
                catch
                {//Connection problem -> reset all
                    DEVS.Close();
                    eState = ServerState.ssSocket;
                }
            }
            finally
            {
                Program.Unlock();
            }
        }

        /// <summary>
        /// Zastaveni serveroveho proxy
        /// </summary>
        internal void Stop()
        {
            if (eState != ServerState.ssOK) return;
            Program.Lock();
            try
            {
                NAT.Dispose();
                DEVS.Dispose();
                // Leaving ssOK makes a later Start return at once until the state is set to ssOK
                // again.
                eState = ServerState.ssNotInitialized;
            }
            finally
            {
                Program.Unlock();
            }
        }
        
        /// <summary>
        /// Aktivni fce vyrazujici z NAT stare zaznamy
        /// </summary>
        internal void TimeCheck()
        {
            // Example: at 10:02:00 with a period of 120 s the cutoff is 10:00:00, which is passed
            // to NAT.TimeCheck. The cutoff is computed before the lock is taken.
            DateTime dt = DateTime.Now.AddSeconds(-wRetirePeriod);
            Program.Lock();
            try
            {
                // Exceptions are swallowed, and the lock is still released in finally.
                NAT.TimeCheck(dt);
            }
            catch
            { }
            finally
            {
                Program.Unlock();
            }
        }

        /// <summary>
        /// Ziskani informaci o konfiguraci tridy
        /// # Tato fce slouzi jen jako doplnkova,
        /// # zajistujici UI komunikaci s tridou Server
        /// </summary>
        internal void GetConfiguration(ref Configuration cfg)
        {
            // Fills the caller's object with copies: the device list is cleared first and rebuilt
            // from new DeviceConfiguration objects, so editing them never touches the running
            // Device objects.
            cfg.Address = sAddress;
            cfg.Port = wPort;
            cfg.RetirePeriod = wRetirePeriod;
            cfg.Devices.Clear();
            foreach (Device dev in DEVS)
            {
                DeviceConfiguration dc = new DeviceConfiguration();
                dc.Name = dev.Name;
                dc.Port = dev.Port;
                cfg.Devices.Add(dc);
            }
        }

        /// <summary>
        /// Nastaveni nove konfigurace Serveru
        /// </summary>
        internal void SetNewConfiguration(Configuration newcfg)
        {
            Configuration cfg = new Configuration();
            GetConfiguration(ref cfg);
            // Identical settings, whatever the device order, cause no log entry and no restart.
            if (cfg.Equals(newcfg))
                return;
            Program.LOG.Write(Log.LogCategory.lgtInfo,
                Properties.Resources.txtNewConfig);
            // Stop acts only in state ssOK. DEVS is disposed again just below either way, before
            // the new devices are added.
            Stop();
            sAddress = newcfg.Address;
            wPort = newcfg.Port;
            wRetirePeriod = newcfg.RetirePeriod;
            DEVS.Dispose();
            foreach (DeviceConfiguration dc in newcfg.Devices)
            {
                Device dev = new Device(dc.Name, dc.Port);
                // The result of Add is ignored, so a device that Add refuses is left out without
                // any log entry.
                DEVS.Add(dev);
            }
            // Set to ssOK so that Start runs even after an earlier failure. Start then resolves
            // the address and binds the devices again, setting ssAddress or ssSocket if that
            // fails.
            eState = ServerState.ssOK;
            Start();
        }
    }
}

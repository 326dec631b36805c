/*
 * Holds the proxy settings as plain values: an address, a port, a retire period in seconds and a
 * list of device name/port pairs. Server.GetConfiguration copies the server's settings into one of
 * these, and Server.SetNewConfiguration uses Equals to compare them with a new set, restarting
 * only when they differ.
 */
using System;
using System.Collections.Generic;

namespace ZalraTor.AtouchProxy
{
    /// <summary>
    /// Konfigurace jednoho zarizeni
    /// </summary>
    internal class DeviceConfiguration
    {
        public string Name;
        public ushort Port;

        public DeviceConfiguration()
        {
            Name = String.Empty;
            // Same value as Server.DEF_SERVER_PORT.
            Port = 59;
        }

        public DeviceConfiguration(string name, ushort port)
        {
            Name = name;
            Port = port;
        }

        public bool Equals(DeviceConfiguration cfg)
        {
            // Names are compared case-sensitively, so "Lamp" and "lamp" are different devices. A
            // null cfg throws a NullReferenceException.
            return (String.Compare(Name, cfg.Name, false) == 0) &&
                (Port == cfg.Port);
        }
    }

    /// <summary>
    /// Konfigurace serveru
    /// </summary>
    internal class Configuration
    {
        public string Address = String.Empty;
        public ushort Port = Server.DEF_SERVER_PORT;
        public List<DeviceConfiguration> Devices = new List<DeviceConfiguration>();
        /// <summary>
        /// Seconds.
        /// </summary>
        public ushort RetirePeriod = Server.DEF_RETIRE_PERIOD;

        public Configuration()
        {
        }

        public bool Equals(Configuration cfg)
        {
            // The address is compared case-sensitively, so a host name that differs only in case
            // counts as a change and causes a restart.
            if (String.Compare(Address, cfg.Address, false) != 0)
                return false;
            if (Port != cfg.Port)
                return false;
            if (RetirePeriod != cfg.RetirePeriod)
                return false;
            // Equal counts plus every device here being found there, each match used once, makes
            // the lists match in any order.
            if (this.Devices.Count != cfg.Devices.Count)
                return false;
            // The loop removes entries from this copy, not from cfg's list. Example: here [A,B,B]
            // and there [B,A,B]: the first B found is removed for each B here, so both lists
            // match; with [A,B,B] against [A,A,B], the second B finds nothing and the result is
            // false.
            List<DeviceConfiguration> rest = new List<DeviceConfiguration>(cfg.Devices);
            foreach (DeviceConfiguration dc in this.Devices)
            {
                bool found = false;
                foreach (DeviceConfiguration other in rest)
                {
                    if (dc.Equals(other))
                    {
                        found = true;
                        // Exiting the inner loop right after Remove is needed: advancing a List
                        // enumerator after its list has changed throws.
                        rest.Remove(other);
                        break;
                    }
                }
                if (!found)
                    return false;
            }
            return true;
        }
    }
}

/*
 * Keeps the application's event log as an in-memory list of records, capped at LOG_DEPTH and
 * mirrored to the XML file Program.AppLog. Init loads the earlier records once. Each Write appends
 * a record while holding the Monitor lock on this Log instance, drops the oldest records beyond
 * the cap, rewrites the whole file and then raises the handler set by SetEvent. Code that reads
 * Msgs from another thread must bracket the read with synclock and syncunlock to see a consistent
 * list.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace ZalraTor.AtouchProxy
{
    /// <summary>
    /// Trida slouzici k ditanemu evidovani udalosti
    /// s vazbou na konfiguracni soubor
    /// </summary>
    internal class Log
    {
        /// <summary>
        /// Kategorie zpravy
        /// </summary>
        internal enum LogCategory :int
        {
            lgtFatal = 0,
            lgtError,
            lgtWarning,
            lgtTrace,
            lgtDebug,
            lgtInfo
        }

        internal class Record
        {
            /// <summary>
            /// A newly created DateTimeFormatInfo does not depend on the machine's culture, so a
            /// time saved on one machine parses the same way on another. Its general pattern keeps
            /// whole seconds only, so fractional seconds are lost when the file is saved and loaded
            /// again.
            /// </summary>
            private static System.IFormatProvider dtfp =
                new System.Globalization.DateTimeFormatInfo();

            public DateTime Date;
            public LogCategory Category;
            public string Text;
            /// <summary>
            /// A running sequence number, not an index into Msgs. It keeps increasing after the
            /// oldest records are dropped.
            /// </summary>
            internal int RecOrd;

            public Record(LogCategory cat, string txt)
            {
                Date = DateTime.Now;
                Category = cat;
                Text = txt;
                // -1 marks a record that is not yet in Msgs. Write and ReadFromFile assign the
                // real number when they add it.
                RecOrd = -1;
            }

            /// <summary>
            /// Prevod typu zpravy na retezec
            /// </summary>
            internal static string Cat2Str(LogCategory cat)
            {
                switch (cat)
                {
                    case LogCategory.lgtFatal: return "F";
                    case LogCategory.lgtError: return "E";
                    case LogCategory.lgtWarning: return "W";
                    case LogCategory.lgtTrace: return "T";
                    case LogCategory.lgtDebug: return "D";
                    case LogCategory.lgtInfo: return "I";
                    // Reached only for an integer cast outside the enum. The empty category then
                    // fails TryStr2Cat when the file is read back, so that record is dropped on
                    // reload.
                    default: return String.Empty;
                }
            }

            /// <summary>
            /// Prevod retezce na typ zpravy
            /// </summary>
            internal static bool TryStr2Cat(string s, out LogCategory cat)
            {
                switch (s)
                {
                    case "F": cat = LogCategory.lgtFatal; return true;
                    case "E": cat = LogCategory.lgtError; return true;
                    case "W": cat = LogCategory.lgtWarning; return true;
                    case "T": cat = LogCategory.lgtTrace; return true;
                    case "D": cat = LogCategory.lgtDebug; return true;
                    case "I": cat = LogCategory.lgtInfo; return true;
                    // An out parameter must be assigned even on failure. lgtInfo here is only a
                    // placeholder, and callers rely on the false return.
                    default: cat = LogCategory.lgtInfo; return false;
                }
            }

            internal static Record ReadFromXmlNode(XmlElement node)
            {
                // Returns null for any record it cannot read in full: a node that is not an
                // element, a missing, blank or unparsable time, or an unknown category letter. The
                // caller then skips that record.
                if (node == null) return null;
                DateTime dt;
                LogCategory cat;
                string sDT = node.GetAttribute("time");
                string sCat = node.GetAttribute("category");
                if (String.IsNullOrWhiteSpace(sDT) ||
                    !DateTime.TryParse(sDT, dtfp,
                        System.Globalization.DateTimeStyles.None, out dt))
                    return null;
                if (String.IsNullOrWhiteSpace(sCat) ||
                    !TryStr2Cat(sCat, out cat))
                    return null;
                Record rec = new Record(cat, node.InnerText);
                // The constructor stamps the current time, and that stamp is replaced with the
                // saved one here.
                rec.Date = dt;
                return rec;
            }

            internal void WriteToXmlNode(XmlElement node)
            {
                node.SetAttribute("time", Date.ToString(dtfp));
                node.SetAttribute("category", Cat2Str(Category));
                node.InnerText = Text;
            }

        }

        /// <summary>
        /// Upper limit on records kept in memory and in the file. The oldest records go first.
        /// </summary>
        internal const int LOG_DEPTH = 2048;
        internal List<Record> Msgs;

        protected EventHandler addhandler;

        /// <summary>
        /// Konstruktor tridy
        /// </summary>
        internal Log()
        {
            Msgs = new List<Record>();
            addhandler = null;
        }

        /// <summary>
        /// Inicializace
        /// </summary>
        internal void Init()
        {
            // The lock covers both loading and trimming, so a Write on another thread cannot run
            // in between.
            synclock();
            ReadFromFile(Program.AppLog);
            // Example: a file with 3000 records gives RecOrd 0 to 2999. Removing from the front
            // leaves the newest 2048, numbered 952 to 2999.
            while (Msgs.Count > LOG_DEPTH)
                Msgs.RemoveAt(0);
            syncunlock();
        }

        internal void SetEvent(EventHandler handler)
        {
            addhandler = handler;
        }

        /// <summary>
        /// Pridani udalosti do logovaciho striptu
        /// </summary>
        internal void Write(LogCategory cat, string msg)
        {
            Record rec = new Record(cat, msg);
            synclock();
            // Example: after the trim above the last RecOrd is 2999, so the new record gets 3000
            // even though the list holds 2048 records.
            if (Msgs.Count > 0)
                rec.RecOrd = Msgs[Msgs.Count - 1].RecOrd + 1;
            else
                rec.RecOrd = 0;
            Msgs.Add(rec);
            while (Msgs.Count > LOG_DEPTH)
                Msgs.RemoveAt(0);
            // Each call saves every record still held, up to 2048, while the lock is held.
            // WriteToFile swallows its own errors, so syncunlock is still reached.
            WriteToFile(Program.AppLog);
            syncunlock();
            // Raised after the lock is released, so the handler runs on the writing thread without
            // holding the log lock.
            if(addhandler != null)
                addhandler.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Zamknuti cle pro synchronizovany pristup
        /// </summary>
        internal void synclock()
        {
            // Monitor locks are re-entrant, so one thread may nest synclock calls as long as each
            // one is matched by a syncunlock.
            System.Threading.Monitor.Enter(this);
        }

        /// <summary>
        /// Uvolneni cle pro synchronizovany pristup
        /// </summary>
        internal void syncunlock()
        {
            System.Threading.Monitor.Exit(this);
        }

        /// <summary>
        /// Nacitani dat z asociovaneho souboru
        /// </summary>
        private void ReadFromFile(string FileName)
        {
            XmlDocument doc = new XmlDocument();
            // With no resolver, the file's external DTDs and entities are not fetched.
            doc.XmlResolver = null;
            try
            {
                // A missing or malformed file throws here, and the exception is swallowed, so Msgs
                // stays as it was.
                doc.Load(FileName);
                XmlNodeList nl = doc.SelectNodes("//LogRecord");
                Record rec;
                foreach (XmlNode n in nl)
                {
                    rec = Record.ReadFromXmlNode(n as XmlElement);
                    if (rec != null)
                    {
                        // Numbers records by their position when loaded, which continues the
                        // sequence from any records already in the list.
                        rec.RecOrd = Msgs.Count;
                        Msgs.Add(rec);
                    }
                }
            }
            catch { };
        }

        /// <summary>
        /// Ukladani dat do asociovaneho souboru
        /// </summary>
        private void WriteToFile(string FileName)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                // The declaration gives UTF-16 as the file's encoding.
                XmlDeclaration xmldecl = doc.CreateXmlDeclaration("1.0", "UTF-16", null);
                doc.AppendChild(xmldecl);
                XmlElement root = doc.CreateElement("AtouchProxyLog");
                XmlElement el;
                //log
                foreach (Record rec in Msgs)
                {
                    el = doc.CreateElement("LogRecord");
                    rec.WriteToXmlNode(el);
                    root.AppendChild(el);
                }
                doc.AppendChild(root);
                doc.Save(FileName);
            }
            catch { };
        }

    }
}

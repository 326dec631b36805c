using System;
using System.Xml;
using System.Drawing;

namespace ZalraTor.AtouchProxy
{
    /// <summary>
    /// Trida slouzici k ukladani a nacitani nastaveni 
    /// ze souboru s XML definici
    /// </summary>
    internal class Desktop
    {
        /// <summary>
        /// Used when the settings file is missing or has no valid size.
        /// </summary>
        protected readonly Size DEF_SIZE = new Size(524, 254);

        protected string FileName;
        internal Size MainFormSize;

        /// <summary>
        /// Konstruktor tridy
        /// </summary>
        internal Desktop(string fname)
        {
            FileName = fname;
            MainFormSize = DEF_SIZE;
        }

        /// <summary>
        /// Zkusi rozparsovat velikost z retezce
        /// </summary>
        protected Size TryParseSize(string sizestr)
        {
            // Expects "width,height", for example "524,254". Extra parts are ignored, and anything
            // unparsable gives DEF_SIZE.
            try
            {
                string[] ss = sizestr.Split(',');
                return new Size(Int32.Parse(ss[0]), Int32.Parse(ss[1]));
            }
            catch
            {
                return DEF_SIZE;
            }
        }

        /// <summary>
        /// Nacitani dat z asociovaneho souboru
        /// </summary>
        internal void Read()
        {
            // Any load error is ignored and MainFormSize keeps its value.
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            try
            {
                doc.Load(FileName);
                XmlNode nd = doc.SelectSingleNode("//MainFormSize");
                if (nd != null)
                    MainFormSize = TryParseSize(nd.InnerText);
            }
            catch { };
        }

        /// <summary>
        /// Ukladani dat do asociovaneho souboru
        /// </summary>
        internal void Write()
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                XmlDeclaration xmldecl = doc.CreateXmlDeclaration("1.0", "UTF-16", null);
                doc.AppendChild(xmldecl);
                XmlElement root = doc.CreateElement("AtouchProxyDesktop");
                //Velikost hlavniho okna
                XmlElement el = doc.CreateElement("MainFormSize");
                // The format must stay readable by TryParseSize.
                el.InnerText = String.Format("{0},{1}",
                    MainFormSize.Width, MainFormSize.Height);
                root.AppendChild(el);
                //zapis souboru
                doc.AppendChild(root);
                // Save errors are ignored.
                doc.Save(FileName);
            }
            catch { };
        }
    }
}

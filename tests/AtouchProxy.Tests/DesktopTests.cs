/*
 * Checks that Desktop writes the main window size and reads it back, and that reading a file whose
 * MainFormSize is a lone number instead of a size gives the default 524 by 254.
 */
using System.Drawing;
using System.IO;
using Xunit;

namespace ZalraTor.AtouchProxy.Tests
{
    public class DesktopTests
    {
        [Fact]
        public void WindowSizeIsKeptAndABadFileGivesTheDefault()
        {
            string file = Path.Combine(TestEnv.NewAppPath(), "AtouchProxyDesktop.xml");
            Desktop d = new Desktop(file);
            d.MainFormSize = new Size(700, 400);
            d.Write();
            d = new Desktop(file);
            d.Read();
            Assert.Equal(new Size(700, 400), d.MainFormSize);

            File.WriteAllText(file, "<AtouchProxyDesktop><MainFormSize>700</MainFormSize></AtouchProxyDesktop>");
            d.Read();
            Assert.Equal(new Size(524, 254), d.MainFormSize);
        }
    }
}

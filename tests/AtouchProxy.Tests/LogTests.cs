/*
 * Writes a log file by hand and loads it with Log.Init, checking that only the newest LOG_DEPTH
 * records are held with their text and time, and that a record written afterwards is found by a
 * fresh Log's Init.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace ZalraTor.AtouchProxy.Tests
{
    public class LogTests
    {
        [Fact]
        public void LogKeepsTheNewestRecordsAcrossInit()
        {
            TestEnv.NewAppPath();
            StringBuilder sb = new StringBuilder("<AtouchProxyLog>");
            sb.Append("<LogRecord time=\"not a time\" category=\"I\">bad time</LogRecord>");
            sb.Append("<LogRecord time=\"12/14/2026 10:00:00\" category=\"X\">bad category</LogRecord>");
            // LOG_DEPTH + 2 good records follow the two bad ones, so r0 and r1 fall outside the
            // newest LOG_DEPTH and r2 comes first.
            for (int i = 0; i < Log.LOG_DEPTH + 2; i++)
                sb.AppendFormat("<LogRecord time=\"12/14/2026 10:00:00\" category=\"E\">r{0}</LogRecord>", i);
            File.WriteAllText(Program.AppLog, sb.Append("</AtouchProxyLog>").ToString());

            Program.LOG.Init();
            Assert.Equal(Log.LOG_DEPTH, Program.LOG.Msgs.Count);
            Assert.Equal("r2", Program.LOG.Msgs[0].Text);
            Assert.Equal(new DateTime(2026, 12, 14, 10, 0, 0), Program.LOG.Msgs[0].Date);
            Program.LOG.Write(Log.LogCategory.lgtWarning, "new");

            // Reading the file again after one more write pushes r2 out, so r3 comes first and
            // "new" is last.
            Log again = new Log();
            Program.LOG = again;
            again.Init();
            Assert.Equal(Log.LOG_DEPTH, again.Msgs.Count);
            Assert.Equal("r3", again.Msgs[0].Text);
            Log.Record last = again.Msgs[Log.LOG_DEPTH - 1];
            Assert.Equal("new", last.Text);
            Assert.Equal(Log.LogCategory.lgtWarning, last.Category);
        }
    }
}

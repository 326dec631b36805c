/*
 * Drives MainForm in the test process through reflection on its private fields and methods, while
 * a timer answers each modal window the form opens. The constructor starts the server as Main does
 * and opens the window. Each test selects a page of the tree, then checks what the form shows,
 * what the running server holds and which message box texts appeared.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using Zalrator.ExtendedCSharpItems.Controls;
using R = ZalraTor.AtouchProxy.Properties.Resources;

namespace ZalraTor.AtouchProxy.Tests
{
    /// <summary>
    /// The window as the tray's "Open" item opens it, over a server started as Main starts it,
    /// with no address yet and the devices B and A.
    /// </summary>
    public class MainFormTests : IDisposable
    {
        /// <summary>
        /// FreeUdpPort binds port 0 and closes its socket at once, so each field holds a port that
        /// was free a moment ago and is left for the devices to bind.
        /// </summary>
        private readonly int portA = TestEnv.FreeUdpPort(), portB = TestEnv.FreeUdpPort();
        /// <summary>
        /// A Windows Forms timer fires only while this thread runs a message loop, which ShowDialog
        /// and MessageBox.Show do while they wait for an answer.
        /// </summary>
        private readonly System.Windows.Forms.Timer answering = new System.Windows.Forms.Timer();
        /// <summary>
        /// Message box texts in the order they appeared.
        /// </summary>
        private readonly List<string> shown = new List<string>();
        /// <summary>
        /// Set before each action that opens a device dialog, and it types into that dialog before
        /// the timer confirms it.
        /// </summary>
        private Action<Form> fill;
        private MainForm form;

        public MainFormTests()
        {
            TestEnv.StartAsMain("", 6000, String.Format("<Device port=\"{0}\">B</Device><Device port=\"{1}\">A</Device>", portB, portA));
            // Answers every modal window as a user would: a message box is read and confirmed;
            // a dialog is filled in by fill, then confirmed.
            answering.Interval = 50;
            answering.Tick += (s, e) =>
            {
                // The open forms are copied first, because confirming one closes it and changes
                // Application.OpenForms while the loop runs.
                foreach (Form f in new ArrayList(Application.OpenForms))
                {
                    if (!f.Modal) continue;
                    // A form whose type has a private field msgbox_text is taken for a message
                    // box, and that field gives its text.
                    FieldInfo text = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (text != null)
                        shown.Add((string)text.GetValue(f));
                    else if (fill != null)
                        fill(f);
                    // Confirming through AcceptButton, as Enter would, lets the call that opened
                    // the window return to the test.
                    f.AcceptButton.PerformClick();
                }
            };
            answering.Start();
            form = Open();
        }

        /// <summary>
        /// The timer goes first, so that no tick runs while the form and the server are torn down.
        /// </summary>
        public void Dispose()
        {
            answering.Dispose();
            form.Dispose();
            TestEnv.StopAsMain();
        }

        /// <summary>
        /// Passes a null sender to the private handler _Show, then reads back the window it keeps
        /// in its private mainForm field.
        /// </summary>
        private MainForm Open()
        {
            typeof(APContext).GetMethod("_Show", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(Program.appctx, new object[] { null, EventArgs.Empty });
            return TestEnv.Field<MainForm>(Program.appctx, "mainForm");
        }

        private T Get<T>(string name)
        {
            return TestEnv.Field<T>(form, name);
        }

        /// <summary>
        /// The tests select node 0 before the server settings, 1 before the device table, 2 before
        /// export and import, and 3 before the log.
        /// </summary>
        private void Select(int node)
        {
            TreeView tree = Get<TreeView>("tree");
            tree.SelectedNode = tree.Nodes[node];
        }

        private Configuration Running()
        {
            Configuration cfg = new Configuration();
            Program.SRV.GetConfiguration(ref cfg);
            return cfg;
        }

        private static Action<Form> Device(string name, int port)
        {
            return f =>
            {
                f.Controls["inpName"].Text = name;
                f.Controls["inpPort"].Text = port.ToString();
            };
        }

        /// <summary>
        /// Lists the device table as name:port in row order. The tests expect it sorted by name, so
        /// the configured B then A shows as A, B.
        /// </summary>
        private string[] Devices()
        {
            return Get<DataGridView>("devtable").Rows.Cast<DataGridViewRow>()
                .Select(r => r.Cells[0].Value + ":" + r.Cells[1].Value).ToArray();
        }

        /// <summary>
        /// The edit and delete buttons act on the current row, and the grid is returned for raising
        /// events on it.
        /// </summary>
        private DataGridView Row(int index)
        {
            DataGridView grid = Get<DataGridView>("devtable");
            grid.CurrentCell = grid.Rows[index].Cells[0];
            return grid;
        }

        /// <summary>
        /// Finds the protected handler by name and by the exact type of the event argument, to act
        /// as a key press or double click would.
        /// </summary>
        private static void Raise(Control c, string method, EventArgs e)
        {
            c.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { e.GetType() }, null)
                .Invoke(c, new object[] { e });
        }

        [Fact]
        public void ServerSettingsAreAppliedOrPutBack()
        {
            // Unchanged settings leave OK and Cancel disabled. An edit enables both, and Cancel
            // puts back the running value 6000 and disables them again.
            Select(0);
            NumberBox port = Get<NumberBox>("inpPort");
            Button ok = Get<Button>("btnOK1"), cancel = Get<Button>("btnCancel1");
            Assert.False(ok.Enabled || cancel.Enabled);
            port.Text = "7000";
            Assert.True(ok.Enabled && cancel.Enabled);
            cancel.PerformClick();
            Assert.Equal(6000u, port.Value);
            Assert.False(ok.Enabled || cancel.Enabled);

            // The server was started with an empty address, so the tray shows the communication
            // error until a good address is applied.
            Assert.Equal(R.trayTextErrComm, Program.appctx.trayIcon.Text);
            Get<TextBox>("inpAddress").Text = "127.0.0.1";
            Get<NumberBox>("inpRetire").Text = "30";
            // OK must bring the server to ssOK with the new address and a retire period of 30 and
            // update the tray. It must also write a file that a separate Server reads back equal.
            ok.PerformClick();
            Assert.Equal(Server.ServerState.ssOK, Program.SRV.State);
            Assert.Equal(R.trayTextOK, Program.appctx.trayIcon.Text);
            Configuration cfg = Running();
            Assert.Equal("127.0.0.1", cfg.Address);
            Assert.Equal(30, cfg.RetirePeriod);
            Server saved = new Server(false);
            saved.ReadFromFile(Program.AppConfig, false);
            Configuration written = new Configuration();
            saved.GetConfiguration(ref written);
            Assert.True(written.Equals(cfg));
            Assert.False(ok.Enabled);
        }

        [Fact]
        public void DevicesAreAddedEditedAndDeletedThroughDeviceEdit()
        {
            Select(1);
            DataGridView grid = Get<DataGridView>("devtable");
            // The configuration lists B then A, and the grid sorts them by name.
            Assert.Equal(new[] { "A:" + portA, "B:" + portB }, Devices());

            // Insert works from the toolbar button and from the Insert key on the grid, and each
            // opens a dialog that fill answers. The name 0 sorts before A.
            fill = Device("C", 40003);
            Get<ToolStripButton>("btnDevInsert").PerformClick();
            fill = Device("0", 40000);
            Raise(grid, "OnKeyDown", new KeyEventArgs(Keys.Insert));
            Assert.Equal(new[] { "0:40000", "A:" + portA, "B:" + portB, "C:40003" }, Devices());

            // F2, a double click and the Edit button each replace row 0, which after each re-sort
            // is in turn 0, then A, then B.
            fill = Device("D", 40004);
            Raise(Row(0), "OnKeyDown", new KeyEventArgs(Keys.F2));
            fill = Device("E", 40005);
            Raise(Row(0), "OnCellDoubleClick", new DataGridViewCellEventArgs(0, 0));
            fill = Device("F", 40006);
            Row(0);
            Get<ToolStripButton>("btnDevEdit").PerformClick();
            Assert.Equal(new[] { "C:40003", "D:40004", "E:40005", "F:40006" }, Devices());

            // The Delete key removes C, then the button removes F, which is row 2 of D, E, F.
            Raise(Row(0), "OnKeyDown", new KeyEventArgs(Keys.Delete));
            Row(2);
            Get<ToolStripButton>("btnDevDelete").PerformClick();
            Assert.Equal(new[] { "D:40004", "E:40005" }, Devices());

            // Deleting and applying a valid list show no message box, and the list reaches the
            // running server.
            Get<Button>("btnOK2").PerformClick();
            Assert.Empty(shown);
            Assert.Equal(new[] { "D:40004", "E:40005" }, Running().Devices.Select(d => d.Name + ":" + d.Port).ToArray());
        }

        [Fact]
        public void ApplyRefusesDuplicatesAndAnEmptyListAndALongNameIsWarnedOf()
        {
            Select(1);
            Configuration before = Running();
            // Renaming A to B gives two rows named B, so OK is refused with errDeviceDuplID.
            // Renaming the first row to C on B's port then gives errDeviceDuplPort.
            fill = Device("B", 40000);
            Row(0);
            Get<ToolStripButton>("btnDevEdit").PerformClick();
            Get<Button>("btnOK2").PerformClick();
            fill = Device("C", portB);
            Row(0);
            Get<ToolStripButton>("btnDevEdit").PerformClick();
            Get<Button>("btnOK2").PerformClick();
            // A 128-character name is warned of when its dialog is confirmed, before any apply.
            string longName = new string('č', 128);
            fill = Device(longName, 40000);
            Row(0);
            Get<ToolStripButton>("btnDevEdit").PerformClick();
            // Deleting both rows leaves an empty list, which OK refuses with errDeviceNoOne.
            Row(0);
            Get<ToolStripButton>("btnDevDelete").PerformClick();
            Row(0);
            Get<ToolStripButton>("btnDevDelete").PerformClick();
            Get<Button>("btnOK2").PerformClick();

            Assert.Equal(new[] { R.errDeviceDuplID, R.errDeviceDuplPort, String.Format(R.errNameToLenght, longName), R.errDeviceNoOne }, shown);
            // None of the refused applies reached the server.
            Assert.True(Running().Equals(before));
        }

        [Fact]
        public void ConfigurationIsExportedAndImported()
        {
            // Export must write a file that a fresh Server reads as ssOK and that equals the
            // running configuration.
            Select(2);
            string file = Path.Combine(Program.AppPath, "export.xml");
            Get<SaveFileDialog>("dlgSave").FileName = file;
            Get<Button>("btnExport").PerformClick();
            Server copy = new Server(false);
            Assert.Equal(Server.ServerState.ssOK, copy.ReadFromFile(file, false));
            Configuration exported = new Configuration();
            copy.GetConfiguration(ref exported);
            Assert.True(exported.Equals(Running()));

            OpenFileDialog open = Get<OpenFileDialog>("dlgOpen");
            // A cut-off file must fail with errImportFile, and a file without an Address with
            // errImportStruct.
            File.WriteAllText(file, "<AtouchProxyConfig><ProxyServer>");
            open.FileName = file;
            Get<Button>("btnImport").PerformClick();
            File.WriteAllText(file, "<AtouchProxyConfig><ProxyServer><Port>59</Port></ProxyServer></AtouchProxyConfig>");
            Get<Button>("btnImport").PerformClick();
            Assert.Equal(new[] { R.errImportFile, R.errImportStruct }, shown);

            // A good import fills the form only: the fields and the table take the file's values
            // and OK is enabled, but the server keeps its empty address until the import is
            // applied.
            File.WriteAllText(file, "<AtouchProxyConfig><ProxyServer><Address>localhost</Address><Port>7000</Port></ProxyServer>" +
                "<Devices><Device port=\"40000\">Z</Device></Devices></AtouchProxyConfig>");
            Get<Button>("btnImport").PerformClick();
            Assert.Equal("localhost", Get<TextBox>("inpAddress").Text);
            Assert.Equal(7000u, Get<NumberBox>("inpPort").Value);
            Assert.Equal(new[] { "Z:40000" }, Devices());
            Assert.True(Get<Button>("btnOK2").Enabled);
            Assert.Equal("", Running().Address);
        }

        [Fact]
        public void LogShowsTheRecordsHeldAndEachNewOne()
        {
            // The page starts with one row per record held, with the text in the third column.
            Select(3);
            DataGridView log = Get<DataGridView>("tableLog");
            Assert.Equal(Program.LOG.Msgs.Select(r => r.Text), log.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells[2].Value));
            // Relay callbacks write from socket threads.
            Thread writer = new Thread(() => Program.LOG.Write(Log.LogCategory.lgtError, "from a socket thread"));
            writer.Start();
            writer.Join();
            // Messages are pumped with DoEvents while waiting, so that a row added through the UI
            // thread's message queue can appear.
            TestEnv.WaitFor(() =>
            {
                Application.DoEvents();
                return Program.LOG.Msgs.Count == log.Rows.Count;
            });
            // The new row is last and shows its category as a letter, E for lgtError.
            Assert.Equal("from a socket thread", log.Rows[log.Rows.Count - 1].Cells[2].Value);
            Assert.Equal("E", log.Rows[log.Rows.Count - 1].Cells[1].Value);
        }

        [Fact]
        public void ClosingWithEditsIsRefusedAndTheSizeIsKept()
        {
            // An unapplied edit makes Close show infoChanged and keep the same window open and
            // held in mainForm.
            Get<TextBox>("inpAddress").Text = "localhost";
            form.Close();
            Assert.Equal(new[] { R.infoChanged }, shown);
            Assert.Same(form, TestEnv.Field<MainForm>(Program.appctx, "mainForm"));

            // After Cancel there are no edits, so Close goes through. It clears mainForm and
            // writes the size to the desktop file, which a reopened window takes.
            Get<Button>("btnCancel1").PerformClick();
            form.Size = new Size(700, 400);
            form.Close();
            Assert.Null(TestEnv.Field<MainForm>(Program.appctx, "mainForm"));
            Desktop saved = new Desktop(Path.Combine(Program.AppPath, "AtouchProxyDesktop.xml"));
            saved.Read();
            Assert.Equal(new Size(700, 400), saved.MainFormSize);
            form = Open();
            Assert.Equal(new Size(700, 400), form.Size);
        }
    }
}

/*
 * Exercises the simulator's parts end to end. It covers the SQLite reader and the project importer
 * on fixture files in the output's data folder, and a rung composed in code and scanned by
 * PlcRuntime while an MC client writes inputs over TCP. It also covers the ladder editor's undo
 * and redo, the self tests, and MainForm's watch table together with the import report dialog.
 * Private members are reached by reflection, and MC frames come from McDeviceServerTests.Frame and
 * Send.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using zenrelin.McCore;
using zenrelin.McSimulator;
using Xunit;

public class SimulatorTests
{
    static string Data(string name) { return Path.Combine(AppContext.BaseDirectory, "data", name); }

    [Fact]
    public void SqliteReadsRowsAcrossPagesOverflowAndRowidAlias()
    {
        var db = SqliteDb.Open(Data("sample.db"));
        Assert.Equal(new[] { "Notes", "Tags" }, db.TableNames.OrderBy(t => t));
        Assert.Equal(new[] { "Id", "Name", "Device", "Value" }, db.Columns("Tags"));
        var tags = db.Rows("Tags");
        Assert.Equal(300, tags.Count);
        for (int i = 1; i <= 300; i++)
        {
            var r = tags[i - 1];
            // The expected Id is i * 3 rather than the row's position, so each Id has to come back
            // as the row's stored key.
            Assert.Equal(i * 3L, r[0]);
            Assert.Equal("tag" + i, SqliteDb.AsString(r[1]));
            Assert.Equal("D" + i, r[2]);
            Assert.Equal(i + 0.5, r[3]);
        }
        var notes = db.Rows("Notes");
        // The first note is 3000 characters, ten digits repeated 300 times, so the reader must
        // reassemble the whole text.
        Assert.Equal(string.Concat(Enumerable.Repeat("0123456789", 300)), notes[0][0]);
        Assert.Equal(-7L, SqliteDb.AsLong(notes[1][1], 0));
        // AsLong falls back to its second argument when the value is not a number, so "x" gives 9.
        Assert.Equal(9L, SqliteDb.AsLong("x", 9));
        Assert.False(db.HasTable("Missing"));
        Assert.Null(db.Rows("Missing"));
        Assert.Equal(-1, SqliteDb.IndexOf(db.Columns("Tags"), "Other"));
        // A buffer of 200 zero bytes does not open as a database and yields null.
        Assert.Null(SqliteDb.FromBytes(new byte[200]));
    }

    [Fact]
    public void ImporterReadsProgramsTagsAndLadder()
    {
        var r = GxwImporter.Import(Data("project.gxw"));
        Assert.Equal("Q03UDE", r.Machine);
        Assert.Equal(new[] { "MAIN", "SUB" }, r.Programs);
        Assert.Equal(new[] { "X0000", "Y0000", "D0001" }, r.Project.Tags.Select(t => t.Name));
        var rungs = r.Project.Ladder.Rungs;
        Assert.Equal(5, rungs.Count);
        // The first rung's first stage holds two parallel branches, and its second stage begins
        // with an NC contact.
        Assert.Equal(2, rungs[0].Stages[0].Branches.Count);
        Assert.Equal("NC", rungs[0].Stages[1].Branches[0][0].Type);
        Assert.Equal(new[] { "TON", "SET" }, rungs[1].Outputs.Select(o => o.Type));
        Assert.Equal(10, rungs[1].Outputs[0].Preset);
        Assert.Equal(new[] { "MOVE", "ADD" }, rungs[2].Outputs.Select(o => o.Type));
        Assert.Equal("CTU", rungs[3].Outputs[0].Type);
        Assert.Equal("SUB", rungs[4].Section);
        Assert.Equal("RTRIG", rungs[4].Stages[0].Branches[0][0].Type);
        // One unsupported instruction, CJ, is counted; the report dialog check at the end shows it
        // as CJ×1.
        Assert.Equal("1", r.ReportData.Unsupported);
        Assert.Contains("CJ", r.ReportData.UnsupportedTypes);

        string bad = Path.GetTempFileName();
        File.WriteAllText(bad, "not a project");
        // A plain text file is not a project, so Import returns a result with no project and a
        // failure status.
        var f = GxwImporter.Import(bad);
        Assert.Null(f.Project);
        Assert.Equal("导入失败", f.ReportData.Status);
        File.Delete(bad);
    }

    static LsNode N(string type, string addr) { return new LsNode { Type = type, Addr = addr }; }

    // An MC client's bit write (pairs 10 00 / 00 00) and bit read of one point.
    static void BitWrite(System.Net.Sockets.NetworkStream ns, byte code, int n, bool on)
    {
        // Subcommand 1 writes in bit units, and the single point's on state is 0x10 in the first
        // data byte. n must fit in one byte, because the higher address bytes are sent as zero.
        McDeviceServerTests.Send(ns, McDeviceServerTests.Frame(false, 0x1401, 1, (byte)n, 0, 0, code, 1, 0, on ? (byte)0x10 : (byte)0, 0));
    }

    static bool BitRead(System.Net.Sockets.NetworkStream ns, byte code, int n)
    {
        // Byte 11 of a 3E reply is the first data byte, which is 0x10 when the point is on.
        return McDeviceServerTests.Send(ns, McDeviceServerTests.Frame(false, 0x0401, 1, (byte)n, 0, 0, code, 1, 0))[11] == 0x10;
    }

    [Fact]
    public void ComposedRungRunsAgainstWhatClientsWrite()
    {
        var stage = new LsStage(N("NO", "X0"));
        stage.Branches.Add(new List<LsNode> { N("NO", "M0") });
        var outs = new List<LsOutSpec>
        {
            new LsOutSpec { Type = "coil", Addr = "Y0" }, new LsOutSpec { Type = "SET", Addr = "M1" },
            new LsOutSpec { Type = "TON", Addr = "T0", Preset = 2 }, new LsOutSpec { Type = "CTU", Addr = "C0", Preset = 2 },
            new LsOutSpec { Type = "MOVE", Src = "K5", Addr = "D0" }, new LsOutSpec { Type = "ADD", Src = "D0", Src2 = "K1", Addr = "D1" },
        };
        // Stage one is X0 in parallel with M0, and stage two is NC X1. The rung therefore closes
        // when X0 or M0 is on and X1 is off.
        var rung = LsRungComposer.Compose(new List<LsStage> { stage, new LsStage(N("NC", "X1")) }, outs);
        // Output types come back upper-cased, so "coil" becomes "COIL".
        Assert.Equal(new[] { "COIL", "SET", "TON", "CTU", "MOVE", "ADD" }, rung.Outputs.Select(o => o.Type));
        var project = new LsProject { Rungs = { rung, LsRungComposer.Compose(new List<LsStage> { new LsStage(N("NO", "T0")) },
            new List<LsOutSpec> { new LsOutSpec { Type = "COIL", Addr = "Y1" } }),
            LsRungComposer.Compose(new List<LsStage> { new LsStage(N("RTRIG", "X2")) },
            new List<LsOutSpec> { new LsOutSpec { Type = "ADD", Src = "D20", Src2 = "K1", Addr = "D20" } }) } };
        var server = new McDeviceServer();
        server.Start(0);
        var mem = server.Memory;
        var rt = new PlcRuntime(mem);
        using (var tcp = new System.Net.Sockets.TcpClient("localhost", server.Port))
        {
            var ns = tcp.GetStream();
            // The first scan runs with every input off, so Y0 stays off.
            rt.Scan(project);
            Assert.False(BitRead(ns, McDevices.Y, 0));
            BitWrite(ns, McDevices.M, 0, true);               // parallel branch closes
            BitWrite(ns, McDevices.X, 2, true);               // rising edge
            rt.Scan(project);
            Assert.True(BitRead(ns, McDevices.Y, 0));
            Assert.True(BitRead(ns, McDevices.M, 1));
            Assert.Equal(5, mem.GetWord(McDevices.D, 0));
            // MOVE runs before ADD in the same scan, so D1 = D0 + 1 = 6 uses the 5 just moved.
            Assert.Equal(6, mem.GetWord(McDevices.D, 1));
            Assert.Equal(1, mem.GetWord(McDevices.CN, 0));
            // T0 has had only one closed scan, which is not yet its preset of 2, so the rung
            // reading T0 leaves Y1 off.
            Assert.False(BitRead(ns, McDevices.Y, 1));
            rt.Scan(project);                                 // timer reaches its preset
            Assert.True(BitRead(ns, McDevices.Y, 1));
            Assert.Equal(1, mem.GetWord(McDevices.CN, 0));    // counter counts edges only
            Assert.Equal(1, mem.GetWord(McDevices.D, 20));    // so does the rising contact
            BitWrite(ns, McDevices.X, 1, true);               // NC opens the rung
            rt.Scan(project);
            // SET latched M1, so it stays on while Y0 drops. Opening the rung also resets T0's
            // current value to 0.
            Assert.False(BitRead(ns, McDevices.Y, 0));
            Assert.True(BitRead(ns, McDevices.M, 1));
            Assert.Equal(0, mem.GetWord(McDevices.TN, 0));
        }
        server.Stop();
    }

    [Fact]
    public void EditorBuildsRungAndUndoRedoRestoresIt()
    {
        var ed = new LadderEditorControl();
        ed.Project = new LsProject();
        // Insert is private, so it is called by reflection with one node at a time.
        var insert = typeof(LadderEditorControl).GetMethod("Insert", BindingFlags.NonPublic | BindingFlags.Instance);
        insert.Invoke(ed, new object[] { N("NO", "X0") });
        insert.Invoke(ed, new object[] { N("COIL", "Y0") });
        Assert.Single(ed.Project.Rungs);
        Assert.Single(ed.Project.Rungs[0].Outputs);
        // The two inserts undo in three steps back to no rungs, and three redo steps rebuild the
        // rung with its contact and coil.
        ed.Undo();
        Assert.Empty(ed.Project.Rungs[0].Outputs);
        ed.Undo();
        ed.Undo();
        Assert.Empty(ed.Project.Rungs);
        ed.Redo(); ed.Redo(); ed.Redo();
        Assert.Equal("X0", ed.Project.Rungs[0].Stages[0].Branches[0][0].Addr);
        Assert.Equal("Y0", ed.Project.Rungs[0].Outputs[0].Addr);
    }

    [Fact]
    public void SelfTestsAndDeviceNames()
    {
        // A failing self test reports its name and detail in the assertion message.
        Assert.All(StSelfTest.RunAll(), i => Assert.True(i.Pass, i.Name + ": " + i.Detail));
        Assert.True(DeviceName.IsBitArea("x"));
        Assert.False(DeviceName.IsBitArea("dt"));
        Assert.Equal(McDevices.D, WatchItem.Parse("d0100").Code);
        Assert.Equal(100, WatchItem.Parse("D0100").Number);
        // Parse accepts device names in either case and drops leading zeros. A prefix such as DT
        // yields null.
        Assert.Null(WatchItem.Parse("DT0100"));

        // a peer in the probe's layout that answers every request OK with eight zero bytes
        var peer = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        // Port 0 lets the listener pick a free loopback port, which is then read back from
        // LocalEndpoint.
        peer.Start();
        // A background thread does not keep the process alive once the test ends.
        new System.Threading.Thread(() =>
        {
            using (var c = peer.AcceptTcpClient())
            {
                var r = new BinaryReader(c.GetStream());
                byte[] h;
                // The loop ends when fewer than four bytes arrive, which happens once the client
                // closes. A frame starting 0x54 gives its body length in the next two bytes; any
                // other frame takes it from bytes 2..3 of the four already read.
                while ((h = r.ReadBytes(4)).Length == 4)
                {
                    byte[] body = r.ReadBytes(h[0] == 0x54 ? r.ReadUInt16() : h[2] | h[3] << 8);
                    // The reply is the same fixed 16 bytes for every request, apart from the two
                    // echoed body bytes.
                    c.GetStream().Write(new byte[] { 0xD0, 0, body[0], body[1], 10, 0 }.Concat(new byte[10]).ToArray(), 0, 16);
                }
            }
        }) { IsBackground = true }.Start();
        var items = McSelfTest.RunAll("localhost", ((System.Net.IPEndPoint)peer.LocalEndpoint).Port);
        peer.Stop();
        // The expected pass pattern is tied to the order in which RunAll returns its checks.
        Assert.Equal(new[] { false, false, false, true, true, true, false, true, true }, items.Select(i => i.Pass));
    }

    [Fact]
    public void MainFormServesClientIntoWatchTableAndReportListsImport()
    {
        var form = new MainForm();
        Func<string, object> field = n => typeof(MainForm).GetField(n, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        Action<string, object[]> call = (n, a) => typeof(MainForm).GetMethod(n, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, a);
        ((System.Windows.Forms.NumericUpDown)field("_numPort")).Value = 0;
        // With the port control at 0 before StartServer, the test connects to whatever port
        // _server reports.
        call("StartServer", null);
        call("AddWatch", new object[] { "D0100" });
        call("AddWatch", new object[] { "M12" });
        var server = (McDeviceServer)field("_server");
        var watch = (System.ComponentModel.BindingList<WatchItem>)field("_watch");
        using (var tcp = new System.Net.Sockets.TcpClient("localhost", server.Port))
        {
            var ns = tcp.GetStream();
            McDeviceServerTests.Send(ns, McDeviceServerTests.Frame(false, 0x1401, 0, 100, 0, 0, 0xA8, 1, 0, 0x34, 0x12));
            BitWrite(ns, McDevices.M, 12, true);
            call("RefreshView", null);
            // D100 was written as 0x1234, which the watch table shows in decimal as 4660. The bit
            // M12 is on and shows as 1.
            Assert.Equal("4660", watch[0].Value);
            Assert.Equal("1", watch[1].Value);
            watch[1].Value = "0";                             // typed into the table
            // Editing a watch value changes nothing on the server until WriteWatch sends it; after
            // that, a client read sees M12 off.
            call("WriteWatch", new object[] { watch[1] });
            Assert.False(BitRead(ns, McDevices.M, 12));
        }
        // The client traffic above must have been recorded in the form's packet list.
        Assert.NotEmpty((System.ComponentModel.BindingList<McPacketRecord>)field("_packets"));
        form.Dispose();

        var dlg = new ImportReportDialog(GxwImporter.Import(Data("project.gxw")).ReportData);
        var list = (System.Windows.Forms.ListView)typeof(ImportReportDialog).GetField("_list", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dlg);
        // The report dialog lists each unsupported type with its count in the second column.
        Assert.Contains(list.Items.Cast<System.Windows.Forms.ListViewItem>(), i => i.SubItems[1].Text == "CJ×1");
        dlg.Dispose();
    }
}

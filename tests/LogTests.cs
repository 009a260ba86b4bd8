/*
 * Tests LogData and Syslog. LogData parses lines of the form "number date time <source> message"
 * into DataTable rows, raising an event per line and renumbering rows in arrival order. It can
 * also prune, flush, save and reload those rows. Syslog writes numbered, time-stamped lines to a
 * file. It can append, switch to another file, move into a new folder and open the log in a
 * viewer.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using Qualevex.Utilities;
using Xunit;

public class LogDataTests {
    static string NewFolder() { return Path.Combine(Path.GetTempPath(), "logtest_" + Guid.NewGuid().ToString("N")); }

    [Fact]
    public void ParsesLinesIntoRowsAndSavesThem() {
        string folder = NewFolder();
        LogData log = new LogData(folder + "/today.xml");
        int events = 0;
        // The handler counts events, one for each AddLogMsg.
        log.NewLogMsgEvent += sender => events++;
        log.AddLogMsg("1 12/14/26 10:00:00 <Pump> started");
        log.AddLogMsg("2 12/14/26 10:00:01 <Valve> Error: stuck");

        Assert.Equal(2, events);
        Assert.Equal(2, log.GetNumberOfRecords(""));
        DataRow[] rows = log.SnapShot();
        // A row's columns are line, time, source with its brackets, error flag and message. The
        // date is read month first with a two-digit year.
        Assert.Equal(new object[] { 1, new DateTime(2026, 12, 14, 10, 0, 0), "<Pump>", false, "started" }, rows[0].ItemArray);
        // The Valve message, which contains "Error:", is flagged as an error.
        Assert.True((bool)rows[1]["error"]);
        // GetLogMsg with an empty first argument looks a row up by line number. It formats the row
        // as the time's default string, the source, a colon and the message.
        Assert.Equal(new DateTime(2026, 12, 14, 10, 0, 1) + " <Valve>: Error: stuck", log.GetLogMsg("", 2));
        // For a line number with no row, the result is a single space.
        Assert.Equal(" ", log.GetLogMsg("", 3));

        log.SaveLogs();
        // After SaveLogs, a new LogData on today.bin in the same folder finds both rows.
        LogData again = new LogData(folder + "/today.bin");
        Assert.Equal(2, again.GetNumberOfRecords(""));
        Assert.Equal(log.GetLogMsg("", 2), again.GetLogMsg("", 2));
        again.AddLogMsg("3 12/14/26 10:00:02 <Pump> stopped");
        // The added line gets 3, after the two rows read back, whatever number its text carries.
        Assert.Equal(3, (int)again.SnapShot()[2]["line"]);
    }

    [Fact]
    public void TheSourceIsTheFirstBracketedNameAfterTheTime() {
        LogData log = new LogData(NewFolder() + "/t.xml");
        // The ">" inside the message does not end the source, because the source is the bracketed
        // name right after the time.
        log.AddLogMsg("13 12/14/26 10:00:02 <Valve> pressure > 5");
        log.AddLogMsg("12 12/14/26 10:00:01 no source");
        // A line with no bracketed source, or with no time, keeps its text behind the "MALFORMED
        // LOG MSG : " prefix and is flagged as an error.
        log.AddLogMsg("no time <Pump> at all");
        DataRow[] rows = log.SnapShot();
        Assert.Equal("<Valve>", rows[0]["source"]);
        Assert.Equal("pressure > 5", rows[0]["message"]);
        foreach (DataRow row in new[] { rows[1], rows[2] }) {
            Assert.StartsWith("MALFORMED LOG MSG : ", (string)row["message"]);
            Assert.True((bool)row["error"]);
        }
        // The texts carry 13, 12 and no number, yet the rows are numbered 1, 2, 3 in arrival
        // order.
        Assert.Equal(new object[] { 1, 2, 3 }, Array.ConvertAll(rows, r => r["line"]));
    }

    [Fact]
    public void PruneKeepsTheNewestRowsAndFlushEmpties() {
        LogData log = new LogData(NewFolder() + "/t.xml");
        for (int i = 1; i <= 10; i++)
            log.AddLogMsg(i + " 12/14/26 10:00:00 <Pump> message " + i);
        log.PruneTail(5);
        Assert.Equal(5, log.GetNumberOfRecords(""));
        Assert.Equal(6, (int)log.SnapShot()[0]["line"]);
        log.PruneTail(5);
        Assert.Equal(5, log.GetNumberOfRecords(""));
        log.FlushAll();
        Assert.Equal(0, log.GetNumberOfRecords(""));
    }

    [Fact]
    public void SaveTodaysLogWritesIntoANewFolder() {
        string folder = Path.Combine(NewFolder(), "nested");
        LogData log = new LogData(folder + "/today.xml");
        log.AddLogMsg("1 12/14/26 10:00:00 <Pump> started");
        // The nested folder does not exist yet; SaveTodaysLog creates it.
        log.SaveTodaysLog();
        LogData again = new LogData(folder + "/today.bin");
        Assert.Equal(log.GetLogMsg("", 1), again.GetLogMsg("", 1));
    }

    [Fact]
    public void AnUnreadableLogFileStartsAnEmptyTable() {
        string folder = NewFolder();
        Directory.CreateDirectory(folder);
        File.WriteAllText(folder + "/t.bin", "not a log");
        // The constructor does not throw on a file it cannot read; it starts an empty table, so
        // the first line counts as one.
        LogData log = new LogData(folder + "/t.bin");
        log.AddLogMsg("1 12/14/26 10:00:00 <Pump> started");
        Assert.Equal(1, log.GetNumberOfRecords(""));
    }

    [Fact]
    public void TimesAreMonthFirstUnderADayFirstCulture() {
        CultureInfo saved = Thread.CurrentThread.CurrentCulture;
        try {
            // en-GB reads dates day first, where 12/14 would mean month 14, yet the time still
            // parses month first.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-GB");
            LogData log = new LogData(NewFolder() + "/t.xml");
            log.AddLogMsg("1 12/14/26 10:00:00 <Pump> started");
            LogData.LogMsg msg = new LogData.LogMsg(log.SnapShot()[0]);
            Assert.Equal(new DateTime(2026, 12, 14, 10, 0, 0), msg._time);

            MemoryStream stream = new MemoryStream();
            // A BinaryFormatter round trip under the same culture keeps _time.
            new BinaryFormatter().Serialize(stream, msg);
            stream.Position = 0;
            Assert.Equal(msg._time, ((LogData.LogMsg)new BinaryFormatter().Deserialize(stream))._time);
        }
        finally {
            // CurrentCulture is per thread and the test thread may run other tests, so it is
            // restored.
            Thread.CurrentThread.CurrentCulture = saved;
        }
    }
}

[Collection("current directory")]
public class SyslogTests {
    static string NewFolder() { return Path.Combine(Path.GetTempPath(), "syslogtest_" + Guid.NewGuid().ToString("N")); }

    /// <summary>
    /// Splitting on "\r\n" works only because Syslog ends its lines with CR LF. Otherwise a line
    /// would keep its CR and the $-anchored patterns would fail.
    /// </summary>
    static string[] Lines(string path) { return File.ReadAllText(path).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries); }

    /// <summary>
    /// The stamp has two digits in every field, as in MM/dd/yy HH:mm:ss.
    /// </summary>
    const string Stamp = @"\d\d/\d\d/\d\d \d\d:\d\d:\d\d";

    [Fact]
    public void WritesNumberedEntriesRawLinesAndAClosingLine() {
        string path = Path.Combine(NewFolder(), "app.log");
        Syslog log = new Syslog(path);
        // LogFileName is the file name without its folder.
        Assert.Equal("app.log", log.LogFileName);
        Assert.True(log.Write("started"));
        Assert.True(log.RawWrite("raw text"));
        string outmsg;
        // The out parameter gets the written text, which ends with the message after a space.
        Assert.True(log.Write("second", out outmsg, 6));
        Assert.EndsWith(" second", outmsg);
        log.CloseLogFile();
        // Once the file is closed, Write returns false.
        Assert.False(log.Write("after close"));

        string[] lines = Lines(path);
        Assert.Matches("^1 " + Stamp + " started$", lines[0]);
        Assert.Equal("raw text", lines[1]);
        Assert.Matches("^2 " + Stamp + " second$", lines[2]);
        // RawWrite's line takes no number, so the closing line is number 3. It names the file path
        // and ends with a second stamp.
        Assert.Matches("^3 " + Stamp + " Log file: " + path + " closed " + Stamp + "$", lines[3]);

        // CreateNewLog returns the log, so Write can be chained. With true, it appends to the
        // existing file and restarts numbering at 1, on the fifth line after the four above.
        log.CreateNewLog(path, true).Write("appended");
        log.Dispose();
        Assert.Matches("^1 " + Stamp + " appended$", Lines(path)[4]);
    }

    [Fact]
    public void ABareFileNameLogsInTheCurrentFolder() {
        string folder = NewFolder();
        Directory.CreateDirectory(folder);
        string cwd = Environment.CurrentDirectory;
        try {
            Environment.CurrentDirectory = folder;
            // A bare file name is placed in the current directory.
            Syslog log = new Syslog("bare.log");
            Assert.True(log.Write("here"));
            log.Dispose();
        }
        finally {
            Environment.CurrentDirectory = cwd;
        }
        Assert.Matches("^1 " + Stamp + " here$", Lines(Path.Combine(folder, "bare.log"))[0]);
    }

    [Fact]
    public void ANewLogClosesTheOldOneUnderItsOwnName() {
        string folder = NewFolder();
        string first = Path.Combine(folder, "a.log"), second = Path.Combine(folder, "b.log");
        Syslog log = new Syslog(first);
        log.Write("one");
        log.CreateNewLog(second, false);
        log.Write("two");
        log.Dispose();
        // Switching files closes the old one with its own numbered closing line, here number 2
        // after "one".
        Assert.Matches("^2 " + Stamp + " Log file: " + first + " closed", Lines(first)[1]);
        Assert.Matches("^1 " + Stamp + " two$", Lines(second)[0]);
    }

    [Fact]
    public void ALogMovesIntoANewFolderAndGoesOnThere() {
        string folder = NewFolder();
        string path = Path.Combine(folder, "app.log");
        string archive = Path.Combine(folder, "archive", "2026");
        Syslog log = new Syslog(path);
        log.Write("before");
        // CreateNewLogFile with true moves the file into the archive folder, which it creates.
        log.CreateNewLogFile(archive, true);
        log.Write("after");
        log.Dispose();

        string moved = Path.Combine(archive, "app.log");
        Assert.False(File.Exists(path));
        Assert.Equal(moved, log.LogFilePath);
        string[] lines = Lines(moved);
        Assert.Matches(" before$", lines[0]);
        Assert.Contains("MoveFile(", lines[1]);
        Assert.Contains("Log file: " + path + " closed", lines[2]);
        // The moved file keeps "before", then a MoveFile line, then the closing line that names
        // the old path. Numbering restarts at 1 for writes after the move.
        Assert.Matches("^1 " + Stamp + " after$", lines[3]);
    }

    [Fact]
    public void ShowLogOpensTheLogInTheViewer() {
        string folder = NewFolder();
        string path = Path.Combine(folder, "app.log");
        Syslog log = new Syslog(path);
        log.Write("shown");
        string viewer = Path.Combine(folder, "viewer.sh");
        // The script copies its first argument to "<argument>.seen", so the copy shows which path
        // ShowLog passed to the viewer; chmod makes the script executable.
        File.WriteAllText(viewer, "#!/bin/sh\ncp \"$1\" \"$1.seen\"\n");
        Process.Start("chmod", "+x " + viewer).WaitForExit();
        log.ShowLog(viewer);
        // The viewer runs in its own process, so the test polls for up to 200 × 20 ms = 4 s.
        for (int i = 0; i < 200 && !File.Exists(path + ".seen"); i++)
            Thread.Sleep(20);
        Assert.Contains(" shown", File.ReadAllText(path + ".seen"));
        log.Dispose();
    }
}

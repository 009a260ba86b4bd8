/*
 * Tests the library's value types. ConfigValue parses "name = value;" assignments into ints,
 * doubles, strings and nested arrays, prints them back and converts between them. Also covered:
 * BTDateTime strings, BTThread start, quit and restart, Timer accumulation, BitRoutines packing at
 * byte offsets, CmdParam conversions and Point3D.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading;
using Qualevex.Utilities;
using Xunit;

public class ConfigValueTests {
    [Fact]
    public void ParsesEachKindPrintsItBackAndConverts() {
        ConfigValue i = ConfigValue.NewFromAssignment("x = 1;");
        Assert.Equal("x", i.Name);
        Assert.Equal(typeof(int), i.GetConfigValueType());
        // The stored int converts to a double.
        Assert.Equal(1.0, i.GetDouble());
        Assert.Equal("x = 1;", i.ToString());

        ConfigValue r = ConfigValue.NewFromAssignment("r = 2.0 ;");
        Assert.Equal(typeof(double), r.GetConfigValueType());
        // The space before ";" is dropped, and "2.0" stays a double printed with ".0".
        Assert.Equal("r = 2.0;", r.ToString());
        Assert.Equal(2, r.GetInt());

        // An "=" inside quotes does not split the assignment.
        ConfigValue s = ConfigValue.NewFromAssignment("s = \"a=b\";");
        Assert.Equal("a=b", s.GetString());
        Assert.Equal("s = \"a=b\";", s.ToString());
        // A value built from the string "42" parses when read as an int.
        Assert.Equal(42, new ConfigValue("n", "42").GetInt());

        ConfigValue a = ConfigValue.NewFromAssignment("arr = [1, 2.5, \"a\"];");
        Assert.Equal(3, a.GetArray().Count);
        Assert.Equal(2.5, a.GetArray()[1].GetDouble());
        Assert.Equal("arr = [1, 2.5, \"a\"];", a.ToString());

        // A comma inside a quoted string in a nested array is not an element separator, and the
        // array prints back unchanged.
        ConfigValue n = ConfigValue.NewFromAssignment("n = [1, [2, \"a,b\"]];");
        Assert.Equal("a,b", n.GetArray()[1].GetArray()[1].GetString());
        Assert.Equal("n = [1, [2, \"a,b\"]];", n.ToString());
    }

    [Fact]
    public void MalformedAssignmentsGiveNullAndBadArraysThrow() {
        // Each input lacks "=", lacks ";", has a name starting with a digit, has no name, or has
        // an unquoted word as its value. Each gives null, not an exception.
        foreach (string bad in new[] { "x 1;", "x = 1", "1x = 1;", " = 1;", "x = word;" })
            Assert.Null(ConfigValue.NewFromAssignment(bad));
        // Malformed arrays differ: a bad element or an empty array throws.
        Assert.ThrowsAny<Exception>(() => ConfigValue.NewFromAssignment("a = [1, word];"));
        Assert.ThrowsAny<Exception>(() => ConfigValue.NewFromAssignment("a = [];"));
    }

    [Fact]
    public void ConversionsFollowTheStoredType() {
        // 3000000000 is above int.MaxValue, 2147483647, and is stored as a double, not a long.
        Assert.Equal(typeof(double), ConfigValue.NewFromAssignment("big = 3000000000;").GetConfigValueType());
        // -2.7 becomes -2, truncated toward zero.
        Assert.Equal(-2, new ConfigValue("d", -2.7).GetInt());
        Assert.Equal(5.0, new ConfigValue("l", 5L).GetDouble());
        // Reading an array as an int, or a string as an array, gives ArgumentException; a
        // non-numeric string read as an int gives FormatException.
        Assert.Throws<ArgumentException>(() => ConfigValue.NewFromAssignment("a = [1];").GetInt());
        Assert.Throws<ArgumentException>(() => new ConfigValue("s", "x").GetArray());
        Assert.Throws<FormatException>(() => new ConfigValue("s", "x").GetInt());
    }
}

public class BTDateTimeTests {
    [Fact]
    public void GivesTheDateAndTimeStrings() {
        BTDateTime d = new BTDateTime();
        DateTime now = DateTime.Now;
        // Month and day have no leading zeros, and the year is its last two digits, zero-padded.
        Assert.Equal(now.Month + "/" + now.Day + "/" + (now.Year % 100).ToString("00"), d.GetDate());
        Assert.Equal(now.Month + "/" + now.Day + "/" + now.Year, d.GetDate(BTDateTime.YearFormat.FOUR_DIGIT_YEAR));
        Assert.Equal(now.Month + "-" + now.Day + "-" + now.Year, d.GetDateDash());
        // The month name is the invariant culture's English name.
        Assert.Equal(CultureInfo.InvariantCulture.DateTimeFormat.GetMonthName(now.Month), d.GetMonthWord());
        Assert.Equal("" + now.Year, d.GetFourDigitYear());
        Assert.Equal("" + now.Day, d.GetDom());
        // GetDay is the day of the year, while GetDom is the day of the month.
        Assert.Equal("" + now.DayOfYear, d.GetDay());
        Assert.Matches(new Regex(@"^\d{1,2}:\d{1,2}:\d{1,2}$"), d.GetTime());
        string stamp = d.GetDateTime();
        // Unlike GetTime, GetDateTime pads every field to two digits.
        Assert.Matches(new Regex(@"^\d\d/\d\d/\d\d \d\d:\d\d:\d\d$"), stamp);
        DateTime parsed = DateTime.ParseExact(stamp, "MM/dd/yy HH:mm:ss", CultureInfo.InvariantCulture);
        // Two seconds of slack cover the time between reading the clock and taking the stamp.
        Assert.InRange((parsed - now).TotalSeconds, -2, 2);
    }
}

public class BTThreadTests {
    class Worker : BTThread {
        public int Loops;
        public Worker() : base("worker") { }
        public override void ThreadMain() {
            // ThreadMain has to poll QuitStatus itself; Quit only sets it.
            while (!QuitStatus) {
                // Interlocked is used because the test thread reads Loops while the worker writes
                // it.
                Interlocked.Increment(ref Loops);
                Thread.Sleep(1);
            }
        }
    }

    class Thrower : BTThread {
        public Thrower() : base("thrower", ThreadPriority.Normal) { }
        public override void ThreadMain() { throw new InvalidOperationException(); }
    }

    /// <summary>
    /// WaitFor polls for up to 500 × 10 ms = 5 s, then asserts the condition one last time.
    /// </summary>
    static void WaitFor(Func<bool> done) {
        for (int i = 0; i < 500 && !done(); i++)
            Thread.Sleep(10);
        Assert.True(done());
    }

    [Fact]
    public void RunsUntilAskedToQuitAndRestarts() {
        Worker w = new Worker();
        Assert.Equal(BTThread.THREADSTATES.STOPPED, w.ThreadState);
        Assert.True(w.Start());
        Assert.True(w.IsActive);
        // Starting a thread that is already running returns false.
        Assert.False(w.Start());
        Assert.Equal("worker", w.ThreadName);
        Assert.True(w.SetThreadPriority(ThreadPriority.BelowNormal));
        WaitFor(() => w.Loops > 0);

        w.Quit();
        WaitFor(() => w.ThreadState == BTThread.THREADSTATES.STOPPED);
        int loops = w.Loops;
        // A stopped thread can be started again, and the new thread keeps the name.
        Assert.True(w.Start());
        Assert.Equal("worker", w.ThreadHandle.Name);
        WaitFor(() => w.Loops > loops);

        // Dispose leaves the thread stopped with QuitStatus set.
        w.Dispose();
        Assert.Equal(BTThread.THREADSTATES.STOPPED, w.ThreadState);
        Assert.True(w.QuitStatus);
    }

    [Fact]
    public void AThrowingThreadMainEndsStopped() {
        Thrower t = new Thrower();
        Assert.True(t.Start());
        // An exception from ThreadMain leaves the state STOPPED, and Start works again.
        WaitFor(() => t.ThreadState == BTThread.THREADSTATES.STOPPED);
        Assert.True(t.Start());
    }
}

public class TimerTests {
    [Fact]
    public void AccumulatesOnlyWhileRunning() {
        Qualevex.Utilities.Timer t = new Qualevex.Utilities.Timer();
        Assert.False(t.Running());
        Assert.Equal(0, t.Elapsed());
        t.Start();
        Thread.Sleep(50);
        t.Stop();
        double first = t.Elapsed();
        // Elapsed is in seconds: a 50 ms sleep gives at least 0.04, and the upper bound is loose.
        Assert.InRange(first, 0.04, 5);
        Thread.Sleep(30);
        // A stopped timer does not grow.
        Assert.Equal(first, t.Elapsed());

        t.Start();
        Thread.Sleep(50);
        // Start on a running timer keeps it running and does not drop the time already counted.
        t.Start();
        Assert.True(t.Running());
        Assert.True(t.Elapsed() >= first + 0.04);
        t.Reset();
        // Reset leaves about the total from before this run, so it drops only the current run's
        // time.
        Assert.InRange(t.Elapsed() - first, 0, 0.03);
    }
}

public class BitRoutinesTests {
    [Fact]
    public void ValuesAndStringsRoundTripAtOffsets() {
        byte[] b = new byte[64];
        // The offsets are packed back to back. Int at 0, long at 4, double at 12, float at 20,
        // short at 24, uint at 26, string at 30.
        BitRoutines.Copy(b, 0, -5);
        BitRoutines.Copy(b, 4, 1L << 40);
        BitRoutines.Copy(b, 12, 2.5);
        BitRoutines.Copy(b, 20, 1.5f);
        BitRoutines.Copy(b, 24, (short)-3);
        BitRoutines.Copy(b, 26, 4000000000u);
        BitRoutines.Copy(b, 30, "pump");
        Assert.Equal(-5, BitRoutines.GetInt(b, 0));
        Assert.Equal(1L << 40, BitRoutines.GetLong(b, 4));
        Assert.Equal(2.5, BitRoutines.GetDouble(b, 12));
        Assert.Equal(1.5f, BitRoutines.GetFloat(b, 20));
        Assert.Equal(-3, BitRoutines.GetShort(b, 24));
        Assert.Equal(4000000000u, BitRoutines.GetUint(b, 26));
        // The limit of 64 exceeds the bytes left, and the read stops at the terminator.
        Assert.Equal("pump", BitRoutines.GetString(b, 30, 64));
        Assert.Equal((byte)'p', BitRoutines.GetByte(b, 30));

        double d; long l; float f; int i; uint u; short s; byte y;
        // Memcpy reads the same bytes into its out parameter, one overload per type.
        BitRoutines.Memcpy(out d, b, 12);
        BitRoutines.Memcpy(out l, b, 4);
        BitRoutines.Memcpy(out f, b, 20);
        BitRoutines.Memcpy(out i, b, 0);
        BitRoutines.Memcpy(out u, b, 26);
        BitRoutines.Memcpy(out s, b, 24);
        BitRoutines.Memcpy(out y, b, 30);
        Assert.Equal(new object[] { 2.5, 1L << 40, 1.5f, -5, 4000000000u, (short)-3, (byte)'p' },
                     new object[] { d, l, f, i, u, s, y });
    }

    [Fact]
    public void StringsAreCutToFitAndKeepOneTerminator() {
        byte[] b = new byte[10];
        // The six bytes from 4 to 9 hold five characters plus the terminator at byte 9.
        BitRoutines.Copy(b, 4, "abcdefg");
        Assert.Equal("abcde", BitRoutines.GetString(b, 4, 100));
        Assert.Equal(0, b[9]);

        b = new byte[20];
        // A length of 8 holds seven characters and the terminator; GetString's limit of 3 cuts
        // further to "abc".
        BitRoutines.Copy(b, 0, "abcdefghij", 8);
        Assert.Equal("abcdefg", BitRoutines.GetString(b, 0, 100));
        Assert.Equal("abc", BitRoutines.GetString(b, 0, 3));

        // GetBytes turns the NUL into 1 and appends a terminating 0.
        Assert.Equal(new byte[] { (byte)'a', 1, (byte)'b', 0 }, BitRoutines.GetBytes("a\0b"));
        BitRoutines.Copy(b, 0, "a\0b");
        Assert.Equal("a\u0001b", BitRoutines.GetString(b, 0, 100));

        b = new byte[] { 9, 9, 9 };
        BitRoutines.Copy(b, 0, (byte)7);
        // A byte copy changes only its own index.
        BitRoutines.Copy(b, 2, (byte)8);
        Assert.Equal(new byte[] { 7, 9, 8 }, b);
    }
}

public class CommandTests {
    [Fact]
    public void ParametersAreReadInOtherTypes() {
        Command cmd = new Command { CmdId = 3, CompID = 9 };
        cmd.Params.Add(new CmdParam("speed", 40));
        cmd.Params.Add(new CmdParam("ratio", 2.9));
        cmd.Params.Add(new CmdParam("count", "7"));
        cmd.Params.Add(new CmdParam("on", true));
        cmd.Params.Add(new CmdParam("big", 1L << 33));
        cmd.Params.Add(new CmdParam("small", (short)-4));
        Assert.Equal(3, cmd.CmdId);
        Assert.Equal(9, cmd.CompID);

        CmdParam speed = cmd.Params[0];
        // An int parameter reads as double, long, short and string, while ValueType stays int.
        Assert.Equal(40.0, speed.Real);
        Assert.Equal(40L, speed.Long);
        Assert.Equal((short)40, speed.Short);
        Assert.Equal("40", speed.Str);
        Assert.Equal(typeof(int), speed.ValueType);
        // 2.9 read as a long is 2, and -2.9 read as an int is -2, both truncated toward zero.
        Assert.Equal(2L, cmd.Params[1].Long);
        Assert.Equal(-2, new CmdParam("neg", -2.9).Int);
        // The string "7" parses as a number.
        Assert.Equal(7, cmd.Params[2].Int);
        Assert.Equal(7.0, cmd.Params[2].Real);
        Assert.Equal("True", cmd.Params[3].Str);
        // 1L << 33 is 8589934592; read as an int it is 0, the value of its low 32 bits.
        Assert.Equal(0, cmd.Params[4].Int);
        Assert.Equal(-4, cmd.Params[5].Int);
        // Value returns the stored short itself.
        Assert.Equal((short)-4, cmd.Params[5].Value);
    }

    [Fact]
    public void UnconvertibleValuesThrow() {
        // A bool cannot become a double, and "x" cannot become an int. "2.5" does not parse as a
        // long either.
        Assert.Throws<InvalidCastException>(() => new CmdParam("on", true).Real);
        Assert.Throws<FormatException>(() => new CmdParam("s", "x").Int);
        Assert.Throws<FormatException>(() => new CmdParam("s", "2.5").Long);
    }
}

public class Point3DTests {
    [Fact]
    public void HoldsThreeCoordinates() {
        Point3D<double> p = new Point3D<double>();
        // A new point starts at zero in each coordinate.
        Assert.Equal(0.0, p.Z);
        p.X = 1;
        p.Y = 2;
        p.Z = 3;
        Assert.Equal(new[] { 1.0, 2.0, 3.0 }, new[] { p.X, p.Y, p.Z });
    }
}

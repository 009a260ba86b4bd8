/*
 * Tests SharedMem and MessageQ. SharedMem is a named block of bytes with typed reads and writes at
 * byte offsets, shared by every instance of one name. MessageQ is a FIFO of length-prefixed
 * messages, pushed and popped by any instance of one name. Each test takes fresh GUID names so
 * blocks never collide.
 */
using System;
using Qualevex.Utilities;
using Xunit;

public class SharedMemTests {
    static string NewName() { return "test_" + Guid.NewGuid().ToString("N"); }

    [Fact]
    public void TwoInstancesOfOneNameShareTheBlock() {
        string name = NewName();
        using (SharedMem a = new SharedMem(name, 32, false))
        using (SharedMem b = new SharedMem(name, 32, false)) {
            Assert.True(a.Created);
            Assert.False(b.Created);
            Assert.Equal(32, b.Size);

            // The int takes bytes 0-3 and the double bytes 4-11, so the string starts at 12.
            a.UnsafeWrite(0, 7);
            a.UnsafeWrite(4, 2.5);
            a.UnsafeWrite(12, "hello");
            Assert.Equal(7, b.UnsafeReadInt(0));
            Assert.Equal(2.5, b.UnsafeReadDouble(4));
            Assert.Equal("hello", b.UnsafeReadString(12));

            b.UnsafeWrite(24, "abcdefghij");
            // Ten characters from offset 24 in a 32-byte block leave room for seven plus the
            // terminator at byte 31.
            Assert.Equal("abcdefg", a.UnsafeReadString(24));
            Assert.Equal(0, a.UnsafeReadByte(31));

            // This Write overwrites the single byte at 12, turning "hello" into "Hello".
            b.Write(12, new byte[] { (byte)'H' });
            byte[] all = new byte[32];
            a.Read(all);
            Assert.Equal((byte)'H', all[12]);
        }
        using (SharedMem again = new SharedMem(name, 32, false)) {
            // Once both instances are disposed, the name makes a new, zeroed block.
            Assert.True(again.Created);
            Assert.Equal(0, again.UnsafeReadInt(0));
        }
    }

    [Fact]
    public void EachTypeRoundTrips() {
        using (SharedMem m = new SharedMem(NewName(), 64, false)) {
            // Values are packed with no alignment. Byte at 0, ushort at 1, short at 3, uint at 5,
            // ulong at 9, long at 17, float at 25, each starting where the last ends.
            m.UnsafeWrite(0, (byte)200);
            m.UnsafeWrite(1, (ushort)65000);
            m.UnsafeWrite(3, (short)-2);
            m.UnsafeWrite(5, 4000000000u);
            m.UnsafeWrite(9, ulong.MaxValue);
            m.UnsafeWrite(17, -3L);
            m.UnsafeWrite(25, 1.25f);
            Assert.Equal(200, m.UnsafeReadByte(0));
            Assert.Equal(65000, m.UnsafeReadUShort(1));
            Assert.Equal(-2, m.UnsafeReadShort(3));
            Assert.Equal(4000000000u, m.UnsafeReadUInt(5));
            Assert.Equal(ulong.MaxValue, m.UnsafeReadULong(9));
            Assert.Equal(-3L, m.UnsafeReadLong(17));
            Assert.Equal(1.25f, m.UnsafeReadFloat(25));

            byte[] data = new byte[64];
            for (int i = 0; i < data.Length; i++) data[i] = (byte)(i + 1);
            m.Write(data);
            // After bytes 1 to 64 fill the block, this copies data[10] and data[11], values 11 and
            // 12, to bytes 60 and 61.
            m.Write(60, data, 10, 2);
            // Only one byte, data[0] = 1, goes to byte 62.
            m.UnsafeWrite(62, data, 1);
            byte[] back = new byte[8];
            // Six bytes from 56 to 61 go into back[2..7]: 57, 58, 59, 60, 11, 12. back[0] and
            // back[1] stay zero.
            m.UnsafeRead(56, back, 2, 6);
            Assert.Equal(new byte[] { 0, 0, 57, 58, 59, 60, 11, 12 }, back);
            Assert.Equal(1, m.UnsafeReadByte(62));
        }
    }

    [Fact]
    public void StringsStopAtTheTerminatorTheLimitOrTheEnd() {
        using (SharedMem m = new SharedMem(NewName(), 16, false)) {
            m.UnsafeWrite(0, "ABCD");
            // The limit of 3 cuts the string; the larger limit stops at the terminator instead.
            Assert.Equal("ABC", m.UnsafeReadString(0, 3));
            Assert.Equal("ABCD", m.UnsafeReadString(0, 10));
            m.UnsafeWrite(0, "a\0b");
            Assert.Equal("a\u0001b", m.UnsafeReadString(0));
            m.UnsafeWrite(15, "xyz");
            // At the last byte only the terminator fits, so the string is empty.
            Assert.Equal("", m.UnsafeReadString(15));
            m.Write(new byte[] { 65, 65, 65, 65, 65, 65, 65, 65, 65, 65, 65, 65, 65, 65, 65, 65 });
            // With no terminator, the read from 4 runs to the block's end: 12 characters.
            Assert.Equal(new string('A', 12), m.UnsafeReadString(4));
        }
    }

    [Fact]
    public void ABlockOfNoSizeThrowsAndAReadOnlyAttacherReads() {
        // A block of size zero throws Win32Exception.
        Assert.Throws<System.ComponentModel.Win32Exception>(() => new SharedMem(NewName(), 0, false));

        string name = NewName();
        SharedMem w = new SharedMem(name, 8, false);
        // The read-only instance attaches to the existing block and sees the writer's int.
        using (SharedMem r = new SharedMem(name, 8, true)) {
            w.UnsafeWrite(0, 99);
            Assert.False(r.Created);
            Assert.Equal(99, r.UnsafeReadInt(0));
        }
        // On Linux, /proc/self/maps lists the block under its name while it is mapped.
        Assert.Contains(name, System.IO.File.ReadAllText("/proc/self/maps"));
        w.Dispose();
        // A second Dispose does not throw, and after disposal the mapping is gone.
        w.Dispose();
        Assert.DoesNotContain(name, System.IO.File.ReadAllText("/proc/self/maps"));
    }
}

public class MessageQTests {
    static string NewName() { return "testq_" + Guid.NewGuid().ToString("N"); }

    // A message of n bytes: its length, low byte first, then the byte fill.
    static byte[] Msg(int n, byte fill) {
        byte[] m = new byte[n];
        for (int i = 2; i < n; i++) m[i] = fill;
        // For n = 20 the bytes are 20 and 0.
        m[0] = (byte)n;
        m[1] = (byte)(n >> 8);
        return m;
    }

    [Fact]
    public void AFifoThatFillsWrapsAndEmpties() {
        // 16 header bytes leave 20 for messages.
        using (MessageQ q = new MessageQ(NewName(), 36)) {
            Assert.Null(q.Pop());
            // Two 8-byte messages take 16 of the 20 bytes, so a third does not fit.
            Assert.True(q.Push(Msg(8, 1)));
            Assert.True(q.Push(Msg(8, 2)));
            Assert.False(q.Push(Msg(8, 3)));
            Assert.Equal(Msg(8, 1), q.Pop());
            // Popping frees 8 bytes, so the third message fits by wrapping past the end.
            Assert.True(q.Push(Msg(8, 3)));
            Assert.Equal(Msg(8, 2), q.Pop());
            Assert.Equal(Msg(8, 3), q.Pop());
            Assert.Null(q.Pop());
        }
    }

    [Fact]
    public void AnAttacherSharesTheQueue() {
        string name = NewName();
        using (MessageQ a = new MessageQ(name, 64))
        using (MessageQ b = new MessageQ(name, 64)) {
            Assert.True(a.Push(Msg(5, 7)));
            Assert.Equal(Msg(5, 7), b.Pop());
            // b's Pop removed the message for a as well.
            Assert.Null(a.Pop());
        }
    }

    [Fact]
    public void AnExactFitFillsTheQueueAndLengthBytesMaySplitAtTheEnd() {
        using (MessageQ q = new MessageQ(NewName(), 36)) {
            Assert.True(q.Push(Msg(20, 1)));
            // After an exact 20-byte fit, even a 2-byte message, only its length, is refused, so a
            // full queue has no spare byte.
            Assert.False(q.Push(Msg(2, 0)));
            Assert.Equal(Msg(20, 1), q.Pop());

            // The 20-byte message left the write position back at the start, so these 19 bytes end
            // one byte short of the end.
            Assert.True(q.Push(Msg(19, 2)));
            Assert.Equal(Msg(19, 2), q.Pop());
            // The next message starts at the last byte, so its two length bytes are split.
            Assert.True(q.Push(Msg(5, 3)));
            Assert.Equal(Msg(5, 3), q.Pop());
            Assert.Null(q.Pop());
        }
    }
}

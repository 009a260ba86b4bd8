using System;
using System.Threading;
using System.Text;
using System.Runtime.InteropServices;

namespace Qualevex.Utilities
{
    /// <summary>
    /// SharedMem interface to memory mapped files
    /// </summary>
    public class SharedMem:IDisposable
    {
        /// <summary>
        /// Mutex pool to protect access.
        /// </summary>
        protected Mutex _memory_mutex;

        /// <summary>
        /// Name of the shared memory
        /// </summary>
        protected string _name;

        /// <summary>
        /// Memory handle used in Create 
        /// </summary>
        protected System.IntPtr _memhandle;

        /// <summary>
        /// Pointer in memory to the shared memory
        /// </summary>
        protected System.IntPtr _sharedmemory;

        /// <summary>
        /// Size of the shared memory
        /// </summary>
        protected int _memsize;

        /// <summary>
        /// True if it is created as read only (only applies to creator)
        /// </summary>
        protected bool _readonly;

        /// <summary>
        /// True if it was newly created.  False if it already existed.
        /// </summary>
        protected bool _created;

        /// <summary>
        /// File protection constants for Protect parameter on Create
        /// </summary>
        private enum FileProtection : uint
        {
            /// <summary>
            /// These values are passed to CreateFileMapping. ReadOnly and ReadWrite are page
            /// protections, and the Sec values are flags or-ed onto one of them.
            /// </summary>
            ReadOnly = 0x00000002,
            ReadWrite = 0x00000004,

            SecFile = 0x00800000,
            SecImage = 0x01000000,
            SecReserve = 0x04000000,
            SecCommit = 0x08000000,
            SecNoCache = 0x10000000,
            SecLargePages = 0x80000000,
        }

        /// <summary>
        /// File access flags.
        /// </summary>
        private enum FileRights:uint
        {
            /// <summary>
            /// These are access values for OpenFileMapping and MapViewOfFile. Write access to a
            /// view also allows reading it, so Write is what a read-write attacher asks for.
            /// </summary>
            Read = 0x0004,
            Write = 0x0002,
            ReadWrite = Read | Write,
        }

        /// <summary>
        /// Windows API Create memory mapped file.
        /// </summary>
        /// <param name="hFile">Win Handle</param>
        /// <param name="lpAttributes">Security Attributes</param>
        /// <param name="flProtect">Protection</param>
        /// <param name="dwMaximumSizeHigh">High 32 bits of size</param>
        /// <param name="dwMaximumSizeLow">Low 32 bits of size</param>
        /// <param name="lpName">Name of the memory mapped file</param>
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern System.IntPtr CreateFileMapping(System.IntPtr hFile, int lpAttributes, SharedMem.FileProtection flProtect, UInt32 dwMaximumSizeHigh, UInt32 dwMaximumSizeLow, string lpName);

        /// <summary>
        /// Open an existing shared memory with name.
        /// </summary>
        /// <param name="dwDesiredAccess">Rights desired for access</param>
        /// <param name="bInheritHandle">Whether to inherit this handle in child processes</param>
        /// <param name="lpName">Name of the shared memory object</param>
        /// <returns>Handle to the memory or zero if there was an error.</returns>
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern System.IntPtr OpenFileMapping(SharedMem.FileRights dwDesiredAccess, bool bInheritHandle, string lpName);

        /// <summary>
        /// Win API MapViewOfFile
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern System.IntPtr MapViewOfFile(System.IntPtr hFileMappingObject,  SharedMem.FileRights dwDesiredAccess,  UInt32 dwFileOffsetHigh,  UInt32 dwFileOffsetLow, UInt32 dwNumberOfBytesToMap);

        /// <summary>
        /// Win API UnMapViewOfFile
        /// </summary>
        [DllImport("Kernel32.dll")]
        private static extern bool UnmapViewOfFile(System.IntPtr map);

        /// <summary>
        /// CloseHandle Windows API call
        /// </summary>
        [DllImport("kernel32.dll")]
        static extern int CloseHandle(System.IntPtr hObject);


        /// <summary>
        /// Get error code from Windows call
        /// </summary>
        [DllImport("kernel32.dll")]
        static extern int GetLastError();

        /// <summary>
        /// SharedMem constructor.  Should be the only constructor called.
        /// </summary>
        /// <param name="name">Name of the shared memory - should start with Global\\ to make it systemwide</param>
        /// <param name="size">Size in bytes of the shared memory</param>
        /// <param name="ro">True if it should be readonly (by default)</param>
        public SharedMem(string name, int size, bool ro)
        {
            //
            // Create our shared memory
            // 
            _name = name;

            // The protection applies only when this process creates the mapping. An attacher gets
            // the access chosen in OpenFileMapping below.
            FileProtection prot = ro?FileProtection.ReadOnly:FileProtection.ReadWrite;
            prot |= SharedMem.FileProtection.SecCommit;
            prot |= SharedMem.FileProtection.SecNoCache;

            // create our mutex pool
            string mutex_name = name + "mutex";
            // Every process using the same name shares this named mutex, so the locking Read and
            // Write methods exclude each other across processes. It is created unowned.
            _memory_mutex = new Mutex(false, mutex_name);
            _created = false;

            // An existing mapping is opened first. A new one is created only when none exists with
            // this name, and only then is _created set.
            _memhandle = SharedMem.OpenFileMapping(ro?FileRights.Read:FileRights.Write ,
                false, _name);

            if (_memhandle == IntPtr.Zero)
            {
                // A handle of -1 backs the mapping with the system paging file instead of a disk
                // file. The size is used only here, so the creator fixes the mapping's size for
                // every later attacher.
                _memhandle = SharedMem.CreateFileMapping(new System.IntPtr(-1),  // use temp file
                                                         0, // no security
                                                         prot,
                                                         0, // size high
                                                         (uint)size,//size in bytes
                                                         _name); // our name

                _created = true;

                if (_memhandle == IntPtr.Zero)
                {
                    // When creation fails, _created stays false and _sharedmemory stays zero, so
                    // the check below throws.
                    _created = false;
                }
            }

            if (_memhandle != IntPtr.Zero)
            {
                // map it into our memory
                _sharedmemory = SharedMem.MapViewOfFile(_memhandle, ro ? FileRights.Read : FileRights.Write , 0, 0, 0);
            }

            if (_sharedmemory == IntPtr.Zero)
            {
                // Creating or mapping failed: what was opened is released and the error thrown.
                int errorcode = GetLastError();
                Dispose();
                throw new System.ComponentModel.Win32Exception(errorcode, "Could not map shared memory " + _name);
            }
            _readonly = ro;
            // The size comes from the argument, not from the existing mapping, so every process
            // attaching to a name must pass the same size. All bounds in this class use this
            // value.
            _memsize = size;
        }

        /// <summary>
        /// Release memory mapped file if it is still allocated
        /// </summary>
        ~SharedMem()
        {
            // This runs the same release as Dispose, so a missed Dispose still closes the handle.
            Dispose();
        }

        /// <summary>
        /// Read contents of memory and place it into byte[]
        /// </summary>
        public void Read(byte[] data)
        {
            _memory_mutex.WaitOne();

            try
            {
                // Exactly Size bytes are copied, so data must be at least Size long.
                Marshal.Copy(_sharedmemory, data, 0, _memsize);
            }
            finally
            {
                _memory_mutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Read data but don't lock on mutex
        /// </summary>
        /// <param name="pos">Position to read from</param>
        /// <param name="data">Array to fill</param>
        /// <param name="num">Number of bytes to read</param>
        public void UnsafeRead(int pos, byte[] data, int num)
        {
            // The Unsafe methods take no lock and check no bounds. pos is a byte offset from the
            // start, and pos plus the byte count must not exceed Size. Callers hold _memory_mutex
            // when a value must not be seen half written.
            Marshal.Copy(new IntPtr(_sharedmemory.ToInt64() + pos), data, 0, num);
        }

        /// <summary>
        /// Read but don't lock on mutex, but copy to an offset in data
        /// </summary>
        public void UnsafeRead(int pos, byte[] data, int dataOffset, int num)
        {
            Marshal.Copy(new IntPtr(_sharedmemory.ToInt64() + pos), data, dataOffset, num);
        }

        /// <summary>
        /// Write contents of byte[] to memory
        /// </summary>
        public void Write(byte[] data)
        {
            _memory_mutex.WaitOne();

            try
            {
                // Exactly Size bytes are copied from data, which must be at least that long.
                Marshal.Copy(data, 0, _sharedmemory, _memsize);
            }
            finally
            {
                _memory_mutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Write byte[] data starting at position pos in
        /// memory.
        /// </summary>
        public void Write(int pos, byte[] data)
        {
            Write(pos,data,data.Length);
        }

        /// <summary>
        /// Write byte[] starting at position pos in memory.
        /// </summary>
        public void Write(int pos, byte[] data, int num)
        {
            _memory_mutex.WaitOne();
            try
            {
                Marshal.Copy(data, 0, new IntPtr(_sharedmemory.ToInt64() + pos), num);
            }
            finally
            {
                _memory_mutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// 
        /// Write data in byte[] to shared memory offset from buffer start.
        /// </summary>
        public void Write(int pos, byte[] data, int dataOffset, int num)
        {
            _memory_mutex.WaitOne();

            try
            {
                Marshal.Copy(data, dataOffset, new IntPtr(_sharedmemory.ToInt64() + pos), num);
            }
            finally
            {
                _memory_mutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Read a single byte out of shared memory but don't lock mutex
        /// </summary>
        public byte UnsafeReadByte(int pos)
        {
            return Marshal.ReadByte(new System.IntPtr(_sharedmemory.ToInt64() + pos));
        }

        /// <summary>
        /// Read 16 bit unsigned integer out of shared memory beginning at
        /// position pos, but don't lock mutex
        /// </summary>
        public ushort UnsafeReadUShort(int pos)
        {
            return (ushort)Marshal.ReadInt16(new System.IntPtr(_sharedmemory.ToInt64() + pos));
        }

        /// <summary>
        /// Read 16 bit integer out of shared memory beginning at
        /// position pos, but don't lock mutex.
        /// </summary>
        public short UnsafeReadShort(int pos)
        {
            return Marshal.ReadInt16(new System.IntPtr(_sharedmemory.ToInt64() + pos));
        }

        /// <summary>
        /// Read 32 bit unsigned integer in shared memory beginning
        /// at position pos, but don't lock mutex.
        /// </summary>
        public uint UnsafeReadUInt(int pos)
        {
            return (uint)Marshal.ReadInt32(new System.IntPtr(_sharedmemory.ToInt64() + pos));
        }

        /// <summary>
        ///UNSAFE: Read an integer out of the shared memory at position pos
        ///Does not lock mutex. 
        /// </summary>
        public int UnsafeReadInt(int pos)
        {
            return Marshal.ReadInt32(new System.IntPtr(_sharedmemory.ToInt64() + pos));
        }

        /// <summary>
        ///UNSAFE: Read an long out of the shared memory at position pos
        ///Does not lock mutex. 
        /// </summary>
        public ulong UnsafeReadULong(int pos)
        {
            return (ulong)Marshal.ReadInt64(new System.IntPtr(_sharedmemory.ToInt64() + pos));
        }

        /// <summary>
        ///UNSAFE: Read an long out of the shared memory at position pos
        ///Does not lock mutex. 
        /// </summary>
        public long UnsafeReadLong(int pos)
        {
            return Marshal.ReadInt64(new System.IntPtr(_sharedmemory.ToInt64() + pos));
        }

        /// <summary>
        /// UNSAFE: Read a single to GC FLoat out of shared memory beginning at
        /// position pos, but don't lock mutex.
        /// </summary>
        public float UnsafeReadFloat(int pos)
        {
            byte[] data = new byte[4];
            System.Runtime.InteropServices.Marshal.Copy(new System.IntPtr(_sharedmemory.ToInt64() + pos),data,0,data.Length);
            // BitConverter uses this machine's byte order, which matches UnsafeWrite(float).
            return BitConverter.ToSingle(data,0);
        }

        /// <summary>
        /// UNSAFE: Read a double out of shared memory beginning at
        /// position pos, but don't lock mutex.
        /// </summary>
        public double UnsafeReadDouble(int pos)
        {
            byte[] data = new byte[8];
            System.Runtime.InteropServices.Marshal.Copy(new System.IntPtr(_sharedmemory.ToInt64() + pos), data, 0, data.Length);
            return BitConverter.ToDouble(data, 0);
        }

        /// <summary>
        /// UNSAFE: Reads a string out of shared memory.
        /// Position pos indicates where the string begins.
        /// String is assumed to be a null terminated string that
        /// ends before the end of shared memory.
        /// Less possibility of a runaway string, but could be
        /// really long.
        /// </summary>
        public string UnsafeReadString(int pos)
        {
            StringBuilder builder = new StringBuilder();
            // Each byte becomes one char, so only byte values 0 to 255 round-trip. Reading stops
            // at the first zero byte or at the end of memory, whichever comes first.
            while (pos < _memsize)
            {
                char c = (char)this.UnsafeReadByte(pos++);
                if (c == (char)0)
                    break;
                builder.Append(c);
            }
            return builder.ToString();
        }

        /// <summary>
        /// Read a null terminated string out of shared memory.  Assume the
        /// string starts at position pos.  Restrict it to a length of
        /// maxlen.
        /// </summary>
        public string UnsafeReadString(int pos, int maxlen)
        {
            StringBuilder builder = new StringBuilder();
            int count = 0;
            // At most maxlen bytes are read. Example: maxlen 3 over "ABCD" followed by a zero
            // gives "ABC".
            while (pos < _memsize && count++ < maxlen)
            {
                char c = (char)this.UnsafeReadByte(pos++);
                if (c == (char)0)
                    break;
                builder.Append(c);
            }
            return builder.ToString();
        }

        /// <summary>
        /// Write data at the offset indicated by pos in the 
        /// shared memory.
        /// </summary>
        public void UnsafeWrite(int pos, byte[] data, int num)
        {
            Marshal.Copy(data, 0, new IntPtr(_sharedmemory.ToInt64() + pos), num);
        }


        /// <summary>
        ///UNSAFE: Write a byte into the shared memory at position pos
        ///Does not lock mutex. 
        /// </summary>
        public void UnsafeWrite(int pos, byte v)
        {
            Marshal.WriteByte(_sharedmemory,pos,v);
        }

        /// <summary>
        ///UNSAFE: Write an unsigned short into the shared memory at position pos
        ///Does not lock mutex. 
        /// </summary>
        public void UnsafeWrite(int pos, ushort v)
        {
            // The bit pattern is stored unchanged, and UnsafeReadUShort casts it back.
            Marshal.WriteInt16(_sharedmemory, pos, (short)v);
        }

        /// <summary>
        ///UNSAFE: Write a short into the shared memory at position pos
        ///Does not lock mutex. 
        /// </summary>
        public void UnsafeWrite(int pos, short v)
        {
            Marshal.WriteInt16(_sharedmemory, pos, v);
        }

        /// <summary>
        ///UNSAFE: Write an integer out of the shared memory at position pos
        ///Does not lock mutex. 
        /// </summary>
        public void UnsafeWrite(int pos, uint v)
        {
            Marshal.WriteInt32(_sharedmemory, pos, (int)v);
        }

        /// <summary>
        ///UNSAFE: Write an integer out of the shared memory at position pos
        ///Does not lock mutex. 
        /// </summary>
        public void UnsafeWrite(int pos, int v)
        {
            Marshal.WriteInt32(_sharedmemory, pos, v);
        }


        /// <summary>
        ///UNSAFE: Write unsigned long at position in buffer
        ///Does not lock mutex. 
        /// </summary>
        public void UnsafeWrite(int pos, ulong v)
        {
            Marshal.WriteInt64(_sharedmemory, pos, (long)v);
        }

        /// <summary>
        ///UNSAFE: Write long at position in buffer
        ///Does not lock mutex. 
        /// </summary>
        public void UnsafeWrite(int pos, long v)
        {
            Marshal.WriteInt64(_sharedmemory, pos, v);
        }

        /// <summary>
        /// UNSAFE: Write a GC Float value into the shared memory at position pos.
        /// Does not lock mutex.
        /// </summary>
        public void UnsafeWrite(int pos, float v)
        {
            System.Runtime.InteropServices.Marshal.Copy(BitConverter.GetBytes(v), 0, new IntPtr(_sharedmemory.ToInt64() + pos), 4);
        }

        /// <summary>
        /// UNSAFE: Write a double value into the shared memory at position pos.
        /// Does not lock mutex.
        /// </summary>
        public void UnsafeWrite(int pos, double v)
        {
            System.Runtime.InteropServices.Marshal.Copy(BitConverter.GetBytes(v), 0, new IntPtr(_sharedmemory.ToInt64() + pos), 8);
        }

        /// <summary>
        /// UNSAFE: Write a null terminated string into shared memory starting at
        /// position pos.  Will truncate string if it is longer than the remaining space 
        /// in memory.
        /// </summary>
        public void UnsafeWrite(int pos, string v)
        {
            // This leaves room for the terminator inside memory. Example: Size 16, pos 10 and an
            // 8-char string give 18 >= 16, so len is 5; the chars go to 10..14 and the zero to 15.
            int len = ((v.Length + pos) >= _memsize) ? _memsize - 1 - pos : v.Length;
            // When pos is the last byte, len is negative and the array holds only the terminator.
            byte []data = new byte[Math.Max(len, 0) + 1];

            // we should add a null at the end
            int i=0;
            for (; i < len; i++)
            {
                char c = v[i];
                // Only the low byte of each char is kept.
                byte b = (byte)c;
                // A zero byte would end the string early when read back, so it is stored as 1.
                if (b == 0)
                     b=1;
                data[i]=b;
            }
            data[i] = 0;
                
            System.Runtime.InteropServices.Marshal.Copy(data,0, new IntPtr(_sharedmemory.ToInt64() + pos), data.Length);
        }
        /// <summary>
        /// Return size of shared memory buffer.
        /// </summary>
        public int Size  
        {
            get
            {
                return _memsize;
            }
        }

        /// <summary>
        /// Return whether this shared memory was newly created.
        /// </summary>
        public bool Created 
        {
            get
            {
                return _created;
            }
        }

        /// <summary>
        /// Release memory back to the system so others can access it or free
        /// up memory to the system.
        /// </summary>
        public void Dispose()
        {
            // _memory_mutex doubles as the disposed flag, so a second call does nothing. After
            // this no Read or Write method can be used.
            if (_memory_mutex != null)
            {
                _memory_mutex.Close();
                _memory_mutex = null;
                UnmapViewOfFile(_sharedmemory);
                _sharedmemory = IntPtr.Zero;
                CloseHandle(_memhandle);
                _memhandle = IntPtr.Zero;
            }
        }
    }
}

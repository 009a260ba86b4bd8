namespace Qualevex.Utilities
{
    /// <summary>
    /// MessageQ is a circular queue of byte[] messages.
    /// The FIFO queue is managed per instantiation name.
    /// 
    /// Message format is first 2 bytes indicate the length
    /// of the array.
    /// </summary>
    public class MessageQ:SharedMem
    {
        /// <summary>
        /// Pointer to where head is
        /// </summary>
        protected int _headptr;

        /// <summary>
        /// Pointer to where tail is 
        /// </summary>
        protected int _tailptr;

        /// <summary>
        /// Pointer to where size is
        /// </summary>
        protected int _sizeptr;

        /// <summary>
        /// Pointer to where messages is
        /// </summary>
        protected int _messagesptr;

        /// <summary>
        /// Beginning of queue data
        /// </summary>
        protected int _beginQdata;

        /// <summary>
        /// Initialize shared memory for the intended size
        /// </summary>
        public MessageQ(string name, int size)
            : base(name, size, false)
        {
            // The header is four ints: 0 total size, 4 message count, 8 head offset, 12 tail
            // offset. Queued bytes start at 16. Example: size 1024 leaves 1008 bytes, at offsets
            // 16 to 1023.
            _sizeptr = 0;
            _messagesptr = _sizeptr + 4; //_sizeptr +32bits(4bytes)

            _headptr = _messagesptr + 4; //_messageptr + 32bits(4bytes)
            _tailptr = _headptr + 4; //_headptr + 32bits(4bytes)
            _beginQdata = _tailptr + 4; //_tailptr + 32 bits(4bytes)

            // Only the creator writes the header. Later attachers use the values already in
            // memory.
            if (_created)
            {
                int head = _beginQdata;
                int tail = _beginQdata;
                int messages = 0;

                _memory_mutex.WaitOne();

                try
                {
                    UnsafeWrite(_headptr, head);
                    UnsafeWrite(_tailptr, tail);
                    UnsafeWrite(_sizeptr, _memsize);
                    UnsafeWrite(_messagesptr, messages);
                }
                finally
                {
                    _memory_mutex.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Push a message onto the end of
        /// the circular queue.  If there is not room for 
        /// it, a push can fail without writing the message.
        /// First 2 bytes are the size of the message in bytes!
        /// </summary>
        /// <param name="data"></param>
        public bool Push(byte[] data)
        {
            bool wroteit = false;

            // Push and Pop hold _memory_mutex for the whole update. The nested Write calls take it
            // again, and a .NET Mutex lets its owning thread re-enter, so they do not block.
            _memory_mutex.WaitOne();

            try
            {
                // get our current pointers
                int head = UnsafeReadInt(_headptr);
                int tail = UnsafeReadInt(_tailptr);
                int messages = UnsafeReadInt(_messagesptr);

                // The first two bytes of a message hold its length, low byte first. The length
                // counts those two bytes too, since exactly that many bytes are copied, and data
                // must be at least that long. Example: a 5-byte message starts 5, 0. Head or tail
                // pointers outside the data area make Push write nothing.
                bool pointers_in_range = head >= _beginQdata && head < _memsize
                                      && tail >= _beginQdata && tail < _memsize;

                // the size of our new message
                int data_size = (data[1] << 8) + data[0];

                // Calculate our remaining free space
                // if head and tail are the same, but we have
                // 0 messages, the queue is empty.
                // If they are the same and we have messages, then
                // the queue is full.
                int free;
                // Head equal to tail can mean empty or full, so the message count tells them
                // apart. Example: Size 1024, head 100 and tail 900 give free = 124 + 84 = 208.
                if (head > tail)
                {   // simple head after tail
                    free = head - tail;
                }
                else if (head < tail)
                {
                //    |--------------|
                //    |              |
                //    h--------------t       
                // else tail after head,
                // wrapped back around
                    free = _memsize - tail + (head-_beginQdata);
                }
                else
                {
                //      |--------------|
                //      |              |
                //      h--------------t       
                // else equal, now just see if there are queued messages
                // If there are, there is no space, otherwise there
                // is space if messages is empty (messages ==0)
                    if (messages == 0)
                        free = _memsize - _beginQdata;
                    else
                        free = 0;
                }

                // only write if there is room left
                if (pointers_in_range && data_size <= free)
                {

                    // A message may fill the free space exactly. Tail then equals head, and the
                    // nonzero count marks the queue full.
                    int space_to_end = _memsize - tail;

                    if (data_size < space_to_end)
                    {
                        Write(tail, data, data_size);
                        tail += data_size;
                    }
                    else if (data_size == space_to_end)
                    {
                        Write(tail, data, data_size);
                        // Tail never rests at Size; an exact fit wraps it to the data start.
                        tail = _beginQdata;
                    }
                    else
                    {
                        // wrap around
                        Write(tail, data, space_to_end);
                        // The message is split across the end. Example: tail 1020 and 10 bytes put
                        // 4 bytes at 1020..1023 and 6 at 16..21, and tail becomes 22.
                        Write(_beginQdata, data, space_to_end, data_size - space_to_end);
                        tail = _beginQdata + (data_size - space_to_end);
                    }

                    // Update our tail ptr.
                    UnsafeWrite(_tailptr,tail);
                    
                    //increment our messages
                    messages++;
                    UnsafeWrite(_messagesptr, messages);

                    wroteit = true;
                }
            }
            finally
            {
                 _memory_mutex.ReleaseMutex();
            }
            return wroteit;
        }

        /// <summary>
        /// Pop a message off the queue.
        /// If there is no message in the
        /// queue, then return null
        /// </summary>
        public byte[] Pop()
        {
            // Pop returns null on an empty queue.
            byte []data=null;

            _memory_mutex.WaitOne();

            try
            {
                int messages = UnsafeReadInt(_messagesptr);
                
                if (messages != 0)
                {

                    int head = UnsafeReadInt(_headptr);
                    int tail = UnsafeReadInt(_tailptr);

                    if (head >= _beginQdata && head < _memsize)
                    {
                        int data_size;
                        // When the two length bytes straddle the end, Push has put the low byte at
                        // the last offset and the high byte at the data start, so they are
                        // rejoined the same way.
                        if (head + 1 < _memsize)
                            data_size = UnsafeReadShort(head);
                        else
                            data_size = (short)((UnsafeReadByte(_beginQdata) << 8) | UnsafeReadByte(head));

                        // A length outside the data area leaves the queue unchanged, and Pop
                        // returns null even though the count is nonzero.
                        if (data_size >= 0 && data_size <= _memsize - _beginQdata)
                        {
                            // The returned array includes the two length bytes.
                            data = new byte[data_size];

                            int space_to_end = _memsize - head;

                            if (space_to_end < data_size)
                            {
                                UnsafeRead(head, data, space_to_end);
                                UnsafeRead(_beginQdata, data, space_to_end, data_size - space_to_end);
                                // where it begins
                                head = _beginQdata + (data_size - space_to_end);
                            }
                            else if (space_to_end == data_size)
                            {
                                UnsafeRead(head, data, data_size);
                                head = _beginQdata;
                            }
                            else
                            {
                                UnsafeRead(head, data, data_size);
                                head += data_size;
                            }

                            UnsafeWrite(_headptr,head);

                            // decrement messages
                            messages--;
                            UnsafeWrite(_messagesptr, messages);
                        }
                    }
                }
            }
            finally
            {
                _memory_mutex.ReleaseMutex();
            }

            return data;
        }
    }
}

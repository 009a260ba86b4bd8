/*
 * Packs primitive values and single-byte, zero-terminated strings into byte buffers at
 * caller-given offsets, and reads them back, as for a fixed binary record layout. Numeric writes
 * and reads go through BitConverter, so byte order follows the running machine. The Copy overloads
 * write; the Get and Memcpy methods read the same layouts back. Strings are stored one byte per
 * char with a trailing zero, so GetString undoes Copy and GetBytes for chars below 256 other than
 * zero.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Qualevex.Utilities
{
    public static class BitRoutines
    {

        #region Setter methods
        public static void Copy(byte[] bytes, int offset, byte value)
        {
            bytes[offset] = value;
        }

        /// <summary>
        /// Each numeric overload writes exactly the size of the value's type, starting at offset;
        /// CopyTo throws if the buffer has fewer bytes left than that.
        /// </summary>
        public static void Copy(byte[] bytes, int offset, Int16 value)
        {
            byte[] tmp = BitConverter.GetBytes(value);
            tmp.CopyTo(bytes, offset);
        }

        public static void Copy(byte[] bytes, int offset, uint value)
        {
            byte[] tmp = BitConverter.GetBytes(value);
            tmp.CopyTo(bytes, offset);
        }

        public static void Copy(byte[] bytes, int offset, Int32 value)
        {
            byte[] tmp = BitConverter.GetBytes(value);
            tmp.CopyTo(bytes, offset);
        }

        public static void Copy(byte[] bytes, int offset, Int64 value)
        {
            byte[] tmp = BitConverter.GetBytes(value);
            tmp.CopyTo(bytes, offset);
        }

        public static void Copy(byte[] bytes, int offset, float value)
        {
            byte[] tmp = BitConverter.GetBytes(value);
            tmp.CopyTo(bytes, offset);
        }

        public static void Copy(byte[] bytes, int offset, double value)
        {
            byte[] tmp = BitConverter.GetBytes(value);
            tmp.CopyTo(bytes, offset);
        }

        public static void Copy(byte[] bytes, int offset, string value)
        /* We don't allow zero in strings! */
        {
            // The length is clipped so the terminating zero always lands inside the array: with a
            // 10-byte buffer, offset 4 and a 6-char string, 10 >= 10 gives len 5, so chars go to
            // 4..8, the zero goes to 9 and the last char is dropped.
            int len = value.Length + offset >= bytes.Length ? bytes.Length - 1 - offset : value.Length;

            int i;
            for (i = 0; i < len; i++)
            {
                // Only the low 8 bits of each char are kept; a byte that comes out zero is stored
                // as 1 so it cannot end the string early when GetString reads it back.
                byte b = (byte)value[i];
                if (b == 0) b = 1;
                bytes[i + offset] = b;
            }
            bytes[i + offset] = 0;
        }
        public static byte[] GetBytes(string value)
        {
            // One extra byte holds the terminating zero, so "ab" yields three bytes with the last
            // one 0.
            byte[] tmp = new byte[value.Length + 1];

            int i;
            for (i = 0; i < value.Length; i++)
            {
                byte b = (byte)value[i];
                if (b == 0) b = 1;
                tmp[i] = b;
            }
            tmp[i] = 0;
            return tmp;
        }


        public static void Copy(byte[] bytes, int offset, string value, int maxsz)
        /* We don't allow zero in strings! */
        {
            int len = value.Length + offset >= bytes.Length ? bytes.Length - 1 - offset : value.Length;

            // maxsz counts the terminator too: with maxsz 4 and "hello" in a large buffer, len
            // becomes 3 and the field takes exactly 4 bytes.
            if (len >= maxsz) len = maxsz - 1;

            int i;
            for (i = 0; i < len; i++)
            {
                byte b = (byte)value[i];
                if (b == 0) b = 1;
                bytes[i + offset] = b;
            }
            bytes[i + offset] = 0;
        }
        #endregion

        #region Getter methods
        public static byte GetByte(byte[] bytes, int offset)
        {
            return bytes[offset];
        }

        public static Int16 GetShort(byte[] bytes, int offset)
        {
            return BitConverter.ToInt16(bytes, offset);
        }

        public static uint GetUint(byte[] bytes, int offset)
        {
            // The signed read is cast to uint, pairing this getter with the uint Copy overload.
            return (uint)BitConverter.ToInt32(bytes, offset);
        }

        public static Int32 GetInt(byte[] bytes, int offset)
        {
            return BitConverter.ToInt32(bytes, offset);
        }

        public static Int64 GetLong(byte[] bytes, int offset)
        {
            return BitConverter.ToInt64(bytes, offset);
        }

        public static float GetFloat(byte[] bytes, int offset)
        {
            return BitConverter.ToSingle(bytes, offset);
        }

        public static double GetDouble(byte[] bytes, int offset)
        {
            return BitConverter.ToDouble(bytes, offset);
        }

        public static string GetString(byte[] bytes, int offset, int maxlen)
        {
            StringBuilder sb = new StringBuilder();

            // Reading ends at maxlen bytes, at the end of the array or at the first zero,
            // whichever comes first, so a field without a terminator still stops within the array.
            for (int i = 0; i < maxlen && offset+i < bytes.Length; i++)
            {
                byte b = bytes[i + offset];
                if (b == 0) break;
                // Each byte becomes the char with the same code, 0 to 255.
                sb.Append((char)b);
            }
            return sb.ToString();
        }
        #endregion

        #region Memcpy methods

        /// <summary>
        /// The Memcpy overloads give through out parameters the same values as the matching Get
        /// methods; the uint one calls ToUInt32 directly.
        /// </summary>
        public static void Memcpy(out double val, byte[] bytes, int offset)
        {
            val = BitConverter.ToDouble(bytes, offset);
        }

        public static void Memcpy(out Int64 val, byte[] bytes, int offset)
        {
            val = BitConverter.ToInt64(bytes, offset);
        }


        public static void Memcpy(out float val, byte[] bytes, int offset)
        {
            val = BitConverter.ToSingle(bytes, offset);
        }

        public static void Memcpy(out Int32 val, byte[] bytes, int offset)
        {
            val = BitConverter.ToInt32(bytes, offset);
        }
        public static void Memcpy(out uint val, byte[] bytes, int offset)
        {
            val = BitConverter.ToUInt32(bytes, offset);
        }

      

        public static void Memcpy(out Int16 val, byte[] bytes, int offset)
        {
            val = BitConverter.ToInt16(bytes, offset);
        }

        public static void Memcpy(out byte val, byte[] bytes, int offset)
        {
            val = bytes[offset];
        }

        #endregion

    }
}

/*
 * Reads big-endian primitive values one after another from a byte array, with a single cursor that
 * each read advances by the number of bytes it consumed. Every read checks first that enough bytes
 * remain, so a failed read throws without moving the cursor. Signed and char reads reuse the
 * matching unsigned read and keep its bits. Floats reinterpret four bytes through a pointer, which
 * needs unsafe code enabled.
 */
using System;

namespace Sydenor.Utils.GpsData
{
    public class BigEndianReader
    {
        /// <summary>
        /// Holds a reference to the caller's array, not a copy, so later changes to that array show
        /// up in later reads.
        /// </summary>
        private byte[] data;
        /// <summary>
        /// Index of the next unread byte. It starts at zero and only moves forward.
        /// </summary>
        private int offset;

        public BigEndianReader(byte[] data)
        {
            this.data = data ?? throw new ArgumentNullException(nameof(data));
            offset = 0;
        }

        public byte ReadByte()
        {
            CheckBounds(1);
            return data[offset++];
        }

        public char ReadChar()
        {
            return (char)ReadUInt16();
        }

        public ushort ReadUInt16()
        {
            CheckBounds(2);
            // C# evaluates operands left to right, so the first byte becomes the high byte: 0x01,
            // 0x02 yields 0x0102 = 258.
            return (ushort)((data[offset++] << 8) | data[offset++]);
        }

        public short ReadInt16()
        {
            return (short)ReadUInt16();
        }

        public uint ReadUInt32()
        {
            CheckBounds(4);
            return (uint)((data[offset++] << 24) | (data[offset++] << 16) | (data[offset++] << 8) | data[offset++]);
        }

        public int ReadInt32()
        {
            // In an unchecked context the cast keeps the bit pattern, so bytes FF FF FF FF read as
            // -1.
            return (int)ReadUInt32();
        }

        public ulong ReadUInt64()
        {
            CheckBounds(8);
            return ((ulong)data[offset++] << 56) | ((ulong)data[offset++] << 48) | ((ulong)data[offset++] << 40) | ((ulong)data[offset++] << 32) |
                   ((ulong)data[offset++] << 24) | ((ulong)data[offset++] << 16) | ((ulong)data[offset++] << 8) | data[offset++];
        }

        public long ReadInt64()
        {
            CheckBounds(8);
            return (long)(((ulong)data[offset++] << 56) | ((ulong)data[offset++] << 48) | ((ulong)data[offset++] << 40) | ((ulong)data[offset++] << 32) |
                          ((ulong)data[offset++] << 24) | ((ulong)data[offset++] << 16) | ((ulong)data[offset++] << 8) | data[offset++]);
        }

        public unsafe float ReadFloat()
        {
            CheckBounds(4);
            int intValue = (data[offset++] << 24) | (data[offset++] << 16) | (data[offset++] << 8) | data[offset++];
            // Reinterprets the assembled bits as an IEEE 754 single instead of converting the
            // integer's numeric value.
            return *(float*)&intValue;
        }

        public byte[] ReadBytes(int count)
        {
            CheckBounds(count);
            byte[] result = new byte[count];
            Array.Copy(data, offset, result, 0, count);
            offset += count;
            return result;
        }

        private void CheckBounds(int sizeNeeded)
        {
            // The remaining bytes must cover the whole read. A read that ends exactly at the
            // array's end is allowed.
            if (offset + sizeNeeded > data.Length)
            {
                throw new InvalidOperationException("Not enough data to read.");
            }
        }
    }
}

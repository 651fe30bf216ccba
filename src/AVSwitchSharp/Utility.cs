using System;

namespace AVSwitchSharp
{
    internal class Utility
    {
        /// <summary>
        /// Little-endian: bytes {0x34, 0x12} give 0x1234. Any array that is not exactly 2 bytes
        /// long gives 0.
        /// </summary>
        public static ushort FormattedBytesToUInt16(byte[] bytes)
        {
            return bytes.Length != 2 ? (ushort)0 : (ushort)(bytes[0] + (bytes[1] << 8));
        }

        /// <summary>
        /// Inverse of FormattedBytesToUInt16: 0x1234 gives {0x34, 0x12}, low byte first.
        /// </summary>
        public static byte[] UInt16ToFormattedString(ushort value)
        {
            return new[] { (byte)(value & 0xFF), (byte)((value >> 8) & 0xFF) };
        }

        /// <param name="buffer">The Buffer you need a substring of</param>
        /// <param name="start">The offset to start copying bytes from</param>
        public static byte[] ByteSubstring(byte[] buffer, int start)
        {
            // Takes everything from start to the end. If start equals buffer.Length, the result is
            // an empty array.
            return ByteSubstring(buffer, start, buffer.Length - start);
        }

        /// <param name="buffer">The Buffer you need a substring of</param>
        /// <param name="start">The offset to start copying bytes from</param>
        /// <param name="length">The number of bytes to take</param>
        public static byte[] ByteSubstring(byte[] buffer, int start, int length)
        {
            // A negative length, or start + length past the end of buffer, makes BlockCopy throw.
            var subBuffer = new byte[length];
            Buffer.BlockCopy(buffer, start, subBuffer, 0, length);
            return subBuffer;
        }
    }
}

/*
 * Encodes and decodes the protobuf primitives the schemas build on: base-128 varints with optional
 * zigzag, little-endian 32- and 64-bit fixed values, tags, and varint-length-prefixed UTF-8
 * strings and byte blocks. Narrower overloads widen into the uint or ulong varint writers and the
 * int or ulong varint readers. float and double go through their raw bit patterns. Writers check
 * room before each block they write and return the bytes written. Readers return the bytes
 * consumed, so callers add the count to their index to reach the next item.
 */
using System;
using System.Text;

namespace CALTAVIA.ProtoEx
{
    public static class ProtoHelper
    {
		#region Values
        private const long Int64Msb = -1 - 0x7FFFFFFFFFFFFFFFL;
        private const int Int32Msb = -1 - 0x7FFFFFFF;

        /// <summary>
        /// Built without error detection, so decoding replaces invalid UTF-8 with U+FFFD instead of
        /// throwing.
        /// </summary>
        static readonly UTF8Encoding encoding = new UTF8Encoding();
        #endregion

        public static int WriteTag(int fieldNumber, ProtoWireType dataType, byte[] bytes, int index)
        {
            // The field number sits above the low three wire-type bits. Field 1 with
            // LENGTH_DELIMITED gives (1 << 3) | 2 = 10, which is one byte, 0x0A.
            uint tag = (((uint)fieldNumber) << 3) | (((uint)dataType) & 7);
            return WriteVariant(tag, bytes, index, false);
        }

        public static int WriteFixed32(int value, byte[] bytes, int index) {
			VerifySpace(4, bytes, index);
            // Little-endian, low byte first: 0x12345678 is written as 78 56 34 12.
            bytes[index++] = (byte)value;
            bytes[index++] = (byte)(value >> 8);
            bytes[index++] = (byte)(value >> 16);
            bytes[index] = (byte)(value >> 24);
			return 4;
		}

		public static int WriteFixed32(uint value, byte[] bytes, int index) {
            return WriteFixed32((int)value, bytes, index);
        }

		public static int WriteFixed32(float value, byte[] bytes, int index) {
            return WriteFixed32(Float2Int(value), bytes, index);
        }

		public static int WriteFixed64(long value, byte[] bytes, int index) {
			VerifySpace(8, bytes, index);
			// Same little-endian layout over eight bytes, with the lowest byte first.
			bytes[index++] = (byte)value;
			bytes[index++] = (byte)(value >> 8);
			bytes[index++] = (byte)(value >> 16);
			bytes[index++] = (byte)(value >> 24);
			bytes[index++] = (byte)(value >> 32);
			bytes[index++] = (byte)(value >> 40);
			bytes[index++] = (byte)(value >> 48);
			bytes[index] = (byte)(value >> 56);
			return 8;
		}

		public static int WriteFixed64(ulong value, byte[] bytes, int index) {
            return WriteFixed64((long)value, bytes, index);
        }

		public static int WriteFixed64(double value, byte[] bytes, int index) {
            return WriteFixed64(Double2Long(value), bytes, index);
        }

        public static int WriteVariant(bool value, byte[] bytes, int index, bool zigzag) {
			// false and true become 0 and 1, one byte each.
			return WriteVariant(Convert.ToByte(value), bytes, index, zigzag);
		}

		public static int WriteVariant(byte value, byte[] bytes, int index, bool zigzag) {
			// Widened without sign extension, so 200 stays 200 and fits in two bytes.
			return WriteVariant((uint)value, bytes, index, zigzag);
		}

		public static int WriteVariant(sbyte value, byte[] bytes, int index, bool zigzag) {
			// Sign-extended first, so -1 becomes 0xFFFFFFFF and takes five bytes unless zigzag is
			// set.
			return WriteVariant((int)value, bytes, index, zigzag);
		}

		public static int WriteVariant(int value, byte[] bytes, int index, bool zigzag) {
			return WriteVariant((uint)value, bytes, index, zigzag);
		}

		public static int WriteVariant(uint value, byte[] bytes, int index, bool zigzag)
		{
            if (zigzag)
            {
                // With zigzag, the bits are read as a signed int and folded, so 0xFFFFFFFF (-1)
                // becomes 1.
                value = Zig((int)value);
            }
            // 最大可能5个字节
            int count = ComputeVarint32Length(value);
			// The length is computed before the loop, so this single space check covers every byte
			// the loop will write.
			VerifySpace(count, bytes, index);
			uint temp;
			do
			{
				// Each byte carries seven bits, lowest first, with the high bit set; the final
				// byte has it cleared after the loop. So 300 becomes AC 02.
				bytes[index++] = unchecked((byte)((value & 0x7F) | 0x80));
				temp = value >> 7; // NOTE: Changed to a temp due to a failure in Mono 2
				value = temp;
			} while (temp != 0);
			bytes[index - 1] &= 0x7F;
            return count;
		}

		public static int WriteVariant(float value, byte[] bytes, int index, bool zigzag) {
			return WriteVariant(Float2Int(value), bytes, index, zigzag);
		}

		public static int WriteVariant(long value, byte[] bytes, int index, bool zigzag) {
			return WriteVariant((ulong)value, bytes, index, zigzag);
		}

		public static int WriteVariant(ulong value, byte[] bytes, int index, bool zigzag)
		{
            if (zigzag)
            {
                // This 64-bit path writes up to ten bytes, and a negative long without zigzag
                // always takes all ten.
                value = Zig((long)value);
            }
            // 最大可能10个字节
            int count = ComputeVarint64Length(value);
			VerifySpace(count, bytes, index);
			ulong temp;
			do
			{
				bytes[index++] = unchecked((byte)((value & 0x7FUL) | 0x80UL));
				temp = value >> 7;
				value = temp;
			} while (temp != 0);
			bytes[index - 1] &= 0x7F;
            return count;
		}

		public static int WriteVariant(double value, byte[] bytes, int index, bool zigzag) {
			return WriteVariant(Double2Long(value), bytes, index, zigzag);
		}

        public static int WriteString(string value, byte[] bytes, int index)
        {
			int length = value.Length;
            // An empty string is written as just the prefix 0.
            if(length == 0)
            {
                return WriteVariant(0, bytes, index, false);
            }

            int totalCount = 0;
            // The prefix is the UTF-8 byte count, not the char count. "é" is one char but two
            // bytes, so three bytes are written in all.
            int cnt = encoding.GetByteCount(value);
            totalCount = WriteVariant((uint)cnt, bytes, index, false);
            index += totalCount;
			VerifySpace(cnt, bytes, index);
			encoding.GetBytes(value, 0, length, bytes, index);
            totalCount += cnt;
            return totalCount;
        }

        public static int WriteBytes(byte[] source, int sourceIndex, byte[] bytes, int index, int length)
        {
            int totalCount = 0;
            // The prefix is the given length, and exactly that many bytes from sourceIndex are
            // copied after it.
            totalCount = WriteVariant(length, bytes, index, false);
            index += totalCount;
			VerifySpace(length, bytes, index);
            Buffer.BlockCopy(source, sourceIndex, bytes, index, length);
            totalCount += length;
            return totalCount;
        }

        public static int WriteBytes(ArraySegment<byte> source, byte[] bytes, int index)
        {
            // An empty segment from ReadBytes has a null Array, which BlockCopy rejects.
            return WriteBytes(source.Array ?? new byte[0], source.Offset, bytes, index, source.Count);
        }

        public static int ReadTag(byte[] source, int index, out ProtoWireType dataType, out int fieldNumber)
        {
            uint tmp;
            int readCount = ReadVariant(source, index, false, out tmp);
            // The low three bits are the wire type and the rest is the field number, undoing
            // WriteTag.
            dataType = (ProtoWireType)(tmp & 7);
            fieldNumber = (int)(tmp >> 3);
            return readCount;
        }

        public static int ReadFixed32(byte[] source, int index, out int value)
        {
            // Bytes are read lowest first. Only the array indexer guards the end, so a short
            // source throws IndexOutOfRangeException.
            value = (((int)source[index++])) | (((int)source[index++]) << 8) | (((int)source[index++]) << 16) | (((int)source[index++]) << 24);
            return 4;
        }

        public static int ReadFixed32(byte[] source, int index, out uint value)
        {
            int t;
            int readCount = ReadFixed32(source, index, out t);
            value = (uint)t;
            return readCount;
        }

		public static int ReadFixed32(byte[] source, int index, out float value) {
			int t;
			int readCount = ReadFixed32(source, index, out t);
			value = Int2Float(t);
			return readCount;
		}

        public static int ReadFixed64(byte[] source, int index, out long value)
        {
            value = (((long)source[index++]) | ((long)source[index++] << 8) | ((long)source[index++] << 16) | ((long)source[index++] << 24) |
                ((long)source[index++] << 32) | ((long)source[index++] << 40) | ((long)source[index++] << 48) | ((long)source[index++] << 56));
            return 8;
        }

        public static int ReadFixed64(byte[] source, int index, out ulong value)
        {
            long t;
            int readCount = ReadFixed64(source, index, out t);
            value = (ulong)t;
            return readCount;
        }

		public static int ReadFixed64(byte[] source, int index, out double value) {
			long t;
			int readCount = ReadFixed64(source, index, out t);
			value = Long2Double(t);
			return readCount;
		}

        public static int ReadVariant(byte[] source, int index, bool zigzag, out bool value) {
			int t;
			int readCount = ReadVariant(source, index, zigzag, out t);
			// Any nonzero value reads as true.
			value = Convert.ToBoolean(t);
			return readCount;
		}

		public static int ReadVariant(byte[] source, int index, bool zigzag, out byte value) {
			int t;
			int readCount = ReadVariant(source, index, zigzag, out t);
			value = (byte)t;
			return readCount;
		}

		public static int ReadVariant(byte[] source, int index, bool zigzag, out sbyte value) {
			int t;
			int readCount = ReadVariant(source, index, zigzag, out t);
			value = (sbyte)t;
			return readCount;
		}

		public static int ReadVariant(byte[] source, int index, bool zigzag, out int value)
		{
			// Unrolled decoder. A byte whose sign bit is clear ends the value, and each earlier
			// byte adds its low seven bits at the next multiple of seven. For example, AC 02 gives
			// 0x2C | (2 << 7) = 300.
			int result, readCount = index;
			sbyte byte8 = (sbyte)source[readCount++];
			if (byte8 >= 0) {
				value = zigzag ? Zag((uint)byte8) : byte8;
				return readCount - index;
			}
			result = byte8 & 0x7F;
			if ((byte8 = (sbyte)source[readCount++]) >= 0)
			{
				result |= byte8 << 7;
			}
			else
			{
				result |= (byte8 & 0x7F) << 7;
				if ((byte8 = (sbyte)source[readCount++]) >= 0)
				{
					result |= byte8 << 14;
				}
				else
				{
					result |= (byte8 & 0x7F) << 14;
					if ((byte8 = (sbyte)source[readCount++]) >= 0)
					{
						result |= byte8 << 21;
					}
					else
					{
						result |= (byte8 & 0x7F) << 21;
						// The fifth byte lands at bit 28, so only its low four bits fit into the
						// 32-bit result.
						result |= (byte8 = (sbyte)source[readCount++]) << 28;
						// A 64-bit encoding of a negative number continues past five bytes, and up
						// to five more are skipped. For example, FF ×9 then 01 reads as -1 over
						// ten bytes. If all ten keep the continuation bit, ArgumentException is
						// thrown.
						if (byte8 < 0)
						{
							// Discard upper 32 bits.
							for (int i = 0; i < 5; i++)
							{
								if ((sbyte)source[readCount++] >= 0) {
									value = zigzag ? Zag((uint)result) : result;
									return readCount - index;
								}
							}
							throw new ArgumentException("无效的Protobuf数据!!");
						}
					}
				}
			}
			value = zigzag ? Zag((uint)result) : result;
			return readCount - index;
		}

        public static int ReadVariant(byte[] source, int index, bool zigzag, out uint value) {
			int t;
			int readCount = ReadVariant(source, index, zigzag, out t);
			// Reinterprets the 32 bits, so -1 reads as 4294967295.
			value = unchecked((uint)t);
			return readCount;
		}

        public static int ReadVariant(byte[] source, int index, bool zigzag, out float value) {
			int t;
			int readCount = ReadVariant(source, index, zigzag, out t);
			value = Int2Float(t);
			return readCount;
		}

        public static int ReadVariant(byte[] source, int index, bool zigzag, out long value) {
			ulong t;
			int readCount = ReadVariant(source, index, zigzag, out t);
			// Reuses the ulong reader and reinterprets the 64 bits as signed.
			value = (long)t;
			return readCount;
		}
        
        public static int ReadVariant(byte[] source, int index, bool zigzag, out ulong value)
		{
			int readCount = index;
			int shift = 0;
			ulong result = 0;
			// Reads at most ten bytes at shifts 0, 7, …, 63; the tenth contributes only its lowest
			// bit. A continuation bit still set after it ends the loop and throws.
			while (shift < 64)
			{
				byte b = source[readCount++];
				result |= (ulong)(b & 0x7F) << shift;
				if ((b & 0x80) == 0)
				{
					value = zigzag ? (ulong)Zag(result) : result;
                    return readCount - index;
				}
				shift += 7;
			}
			throw new ArgumentException("无效的Protobuf数据!!");
		}

        public static int ReadVariant(byte[] source, int index, bool zigzag, out double value) {
			ulong t;
			int readCount = ReadVariant(source, index, zigzag, out t);
			value = Long2Double((long)t);
			return readCount;
		}

        /// <summary>
        /// 读取字符串
        /// </summary>
        /// <param name="source"></param>
        /// <param name="index"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public static int ReadString(byte[] source, int index, out string value)
        {
            int cnt = 0;
            int totalCount = ReadVariant(source, index, false, out cnt);
            // A zero count yields "" without reading any further.
            if(cnt == 0)
            {
                value = "";
                return totalCount;
            }
            // VerifyLength rejects a count that is negative, such as a prefix above int.MaxValue
            // read as an int, or one that runs past the end of source.
            VerifyLength(cnt, source, totalCount + index);
            value = encoding.GetString(source, totalCount + index, cnt);
            return totalCount + cnt;
        }

        public static int ReadBytes(byte[] source, int sourceIndex, out byte[] bytes)
        {
			int readCount;
			int totalCount = ReadVariant(source, sourceIndex, false, out readCount);
            if (readCount == 0)
            {
                bytes = new byte[0];
                return totalCount;
            }

            VerifyLength(readCount, source, sourceIndex + totalCount);
            // The payload is copied out, so the result does not depend on source afterwards.
            bytes = new byte[readCount];
			Buffer.BlockCopy(source, sourceIndex + totalCount, bytes, 0, readCount);
            return totalCount + readCount;
        }

        public static int ReadBytes(byte[] source, int sourceIndex, out ArraySegment<byte> bytes)
        {
			int readCount;
			int totalCount = ReadVariant(source, sourceIndex, false, out readCount);
            if (readCount == 0)
            {
                bytes = new ArraySegment<byte>();
                return totalCount;
            }

            VerifyLength(readCount, source, sourceIndex + totalCount);
            // The segment points into source without copying, so later changes to source show
            // through it.
            bytes = new ArraySegment<byte>(source, sourceIndex + totalCount, readCount);
            return totalCount + readCount;
        }

        /// <summary>
        /// 进行ZigZag操作
        /// </summary>
        public static uint Zig(int value) {
			// value >> 31 is 0 or -1, which interleaves the signs: 0→0, -1→1, 1→2, -2→3.
			return unchecked((uint)((value << 1) ^ (value >> 31)));
		}

		/// <summary>
		/// 进行ZigZag操作
		/// </summary>
		public static ulong Zig(long value) {
			return unchecked((ulong)((value << 1) ^ (value >> 63)));
		}

        private static int Zag(uint ziggedValue) {
			int value = (int)ziggedValue;
			// Inverse of Zig: the low bit picks the sign mask, so 3 becomes -1 ^ 1 = -2.
			return (-(value & 0x01)) ^ ((int)((uint)value >> 1) & Int32.MaxValue);
		}

		private static long Zag(ulong ziggedValue) {
			long value = (long)ziggedValue;
			return (-(value & 0x01L)) ^ ((long)((ulong)value >> 1) & Int64.MaxValue);
		}

		private static void VerifySpace(int required, byte[] bytes, int index)
		{
            // Throws when fewer than required bytes remain after index, before the caller writes
            // anything.
            if (bytes.Length - index < required)
            {
                throw new ArgumentOutOfRangeException("没有足够的空间!!");
            }
		}

		private static void VerifyLength(int length, byte[] source, int index)
		{
			// Rejects a negative length or one that reaches past the end of source.
			if (length < 0 || length > source.Length - index)
			{
				throw new ArgumentException("无效的Protobuf数据!!");
			}
		}

		public static int ComputeVarint32Length(uint value)
		{
			// Tests whether any bit at position 7, 14, 21 or 28 and above is set. 300 has bit 8
			// set but none from 14 up, so it needs 2 bytes.
			if ((value & (0xffffffff << 7)) == 0)
				return 1;
			if ((value & (0xffffffff << 14)) == 0)
				return 2;
			if ((value & (0xffffffff << 21)) == 0)
				return 3;
			if ((value & (0xffffffff << 28)) == 0)
				return 4;
			return 5;
		}

		public static int ComputeVarint64Length(ulong value)
		{
            if ((value & (0xffffffffffffffff << 07)) == 0)
                return 1;
            if ((value & (0xffffffffffffffff << 14)) == 0)
                return 2;
            if ((value & (0xffffffffffffffff << 21)) == 0)
                return 3;
            if ((value & (0xffffffffffffffff << 28)) == 0)
                return 4;
            if ((value & (0xffffffffffffffff << 35)) == 0)
                return 5;
            if ((value & (0xffffffffffffffff << 42)) == 0)
                return 6;
            if ((value & (0xffffffffffffffff << 49)) == 0)
                return 7;
            if ((value & (0xffffffffffffffff << 56)) == 0)
                return 8;
            // Only bit 63 remains in this mask, so a value using that bit needs a tenth byte.
            if ((value & (0xffffffffffffffff << 63)) == 0)
                return 9;
            return 10;
		}

		public static long Double2Long(double value) {
			// Reinterprets the bits through a byte round trip. Both directions use the same
			// machine byte order, so the bits come back unchanged.
			return BitConverter.ToInt64(BitConverter.GetBytes(value), 0);
		}

		public static int Float2Int(float value) {
			return BitConverter.ToInt32(BitConverter.GetBytes(value), 0);
		}

		public static double Long2Double(long value) {
			return BitConverter.ToDouble(BitConverter.GetBytes(value), 0);
		}

		public static float Int2Float(int value) {
			return BitConverter.ToSingle(BitConverter.GetBytes(value), 0);
		}
    }
}

/*
 * Checks the low-level primitives: field tags, varints with and without ZigZag, little-endian
 * fixed 32- and 64-bit values, and length-prefixed UTF-8 strings and byte blocks. Each writer
 * returns how many bytes it wrote, and the Written helper uses that count to show just that prefix
 * of the shared buffer as hex. The last test covers the errors for a buffer too small to write
 * into, a length longer than the data, and a varint that never ends.
 */
using System;
using CALTAVIA.ProtoEx;
using Xunit;

namespace CALTAVIA.ProtoEx.Tests
{
    public class ProtoHelperTests
    {
        private readonly byte[] buffer = new byte[16];

        /// <summary>
        /// Shows only the first count bytes of the buffer as hex, so a writer's return value picks
        /// out exactly what it wrote.
        /// </summary>
        private string Written(int count)
        {
            return BitConverter.ToString(buffer, 0, count);
        }

        [Fact]
        public void WritesAndReadsTags()
        {
            Assert.Equal(1, ProtoHelper.WriteTag(3, ProtoWireType.LENGTH_DELIMITED, buffer, 0));
            // (3 << 3) | 2 = 26 = 0x1A, with the field number above the three wire-type bits.
            Assert.Equal("1A", Written(1));

            ProtoWireType type;
            int field;
            Assert.Equal(1, ProtoHelper.ReadTag(buffer, 0, out type, out field));
            Assert.Equal(ProtoWireType.LENGTH_DELIMITED, type);
            Assert.Equal(3, field);
        }

        [Fact]
        public void WritesAndReadsVarints()
        {
            // 300 = 0b1_0010_1100: its low seven bits 0x2C with the continuation bit give AC, and
            // 300 >> 7 = 2 gives 02.
            Assert.Equal("AC-02", Written(ProtoHelper.WriteVariant(300, buffer, 0, false)));
            // Without ZigZag, int -1 goes out as its 32 bits in five bytes. With ZigZag, -2 maps
            // to 3 and fits in one byte.
            Assert.Equal("FF-FF-FF-FF-0F", Written(ProtoHelper.WriteVariant(-1, buffer, 0, false)));
            Assert.Equal("03", Written(ProtoHelper.WriteVariant(-2, buffer, 0, true)));

            int value;
            Assert.Equal(1, ProtoHelper.ReadVariant(buffer, 0, true, out value));
            Assert.Equal(-2, value);

            // A negative 64-bit value takes ten bytes, and the 32-bit reader accepts that form.
            Assert.Equal(10, ProtoHelper.WriteVariant(-5L, buffer, 0, false));
            // The 32-bit reader consumes all ten bytes and still yields -5.
            Assert.Equal(10, ProtoHelper.ReadVariant(buffer, 0, false, out value));
            Assert.Equal(-5, value);
            long longValue;
            ProtoHelper.ReadVariant(buffer, 0, false, out longValue);
            Assert.Equal(-5L, longValue);

            // ZigZag maps long.MinValue to ulong.MaxValue, whose 64 set bits need ten seven-bit
            // groups.
            Assert.Equal(10, ProtoHelper.WriteVariant(long.MinValue, buffer, 0, true));
            ProtoHelper.ReadVariant(buffer, 0, true, out longValue);
            Assert.Equal(long.MinValue, longValue);
            ulong ulongValue;
            ProtoHelper.WriteVariant(ulong.MaxValue, buffer, 0, false);
            ProtoHelper.ReadVariant(buffer, 0, false, out ulongValue);
            Assert.Equal(ulong.MaxValue, ulongValue);
        }

        [Fact]
        public void WritesAndReadsFixedValuesLittleEndian()
        {
            Assert.Equal("04-03-02-01", Written(ProtoHelper.WriteFixed32(0x01020304, buffer, 0)));
            uint uintValue;
            ProtoHelper.WriteFixed32(uint.MaxValue, buffer, 0);
            ProtoHelper.ReadFixed32(buffer, 0, out uintValue);
            Assert.Equal(uint.MaxValue, uintValue);
            float floatValue;
            // Floats and doubles go through the same fixed writers and come back exactly.
            ProtoHelper.WriteFixed32(-1.25f, buffer, 0);
            ProtoHelper.ReadFixed32(buffer, 0, out floatValue);
            Assert.Equal(-1.25f, floatValue);

            Assert.Equal("01-00-00-00-00-00-00-80",
                         Written(ProtoHelper.WriteFixed64(long.MinValue + 1, buffer, 0)));
            long longValue;
            Assert.Equal(8, ProtoHelper.ReadFixed64(buffer, 0, out longValue));
            Assert.Equal(long.MinValue + 1, longValue);
            ulong ulongValue;
            ProtoHelper.WriteFixed64(ulong.MaxValue - 1, buffer, 0);
            ProtoHelper.ReadFixed64(buffer, 0, out ulongValue);
            Assert.Equal(ulong.MaxValue - 1, ulongValue);
            double doubleValue;
            ProtoHelper.WriteFixed64(Math.PI, buffer, 0);
            ProtoHelper.ReadFixed64(buffer, 0, out doubleValue);
            Assert.Equal(Math.PI, doubleValue);
        }

        [Fact]
        public void WritesAndReadsUtf8StringsAndBytes()
        {
            // The length counts UTF-8 bytes, not chars.
            Assert.Equal("04-61-E4-B8-AD", Written(ProtoHelper.WriteString("a中", buffer, 0)));
            string text;
            // 'a' is one UTF-8 byte and 中 is three (E4-B8-AD), so the prefix is 4 and the read
            // consumes 5 bytes.
            Assert.Equal(5, ProtoHelper.ReadString(buffer, 0, out text));
            Assert.Equal("a中", text);
            Assert.Equal("00", Written(ProtoHelper.WriteString("", buffer, 0)));
            ProtoHelper.ReadString(buffer, 0, out text);
            Assert.Equal("", text);

            var source = new byte[] { 9, 1, 2, 3 };
            // This overload takes a source offset of 1 and a count of 2, so it copies 01-02.
            Assert.Equal("02-01-02", Written(ProtoHelper.WriteBytes(source, 1, buffer, 0, 2)));
            Assert.Equal("03-01-02-03", Written(ProtoHelper.WriteBytes(
                new ArraySegment<byte>(source, 1, 3), buffer, 0)));
            byte[] bytes;
            Assert.Equal(4, ProtoHelper.ReadBytes(buffer, 0, out bytes));
            Assert.Equal(new byte[] { 1, 2, 3 }, bytes);
            ArraySegment<byte> segment;
            Assert.Equal(4, ProtoHelper.ReadBytes(buffer, 0, out segment));
            // The segment form copies nothing; it points into the buffer that was read.
            Assert.Same(buffer, segment.Array);
            Assert.Equal(new byte[] { 1, 2, 3 }, segment.ToArray());
            // A zero length gives an empty segment, which writes back as the single length byte
            // 00.
            ProtoHelper.ReadBytes(new byte[] { 0 }, 0, out segment);
            Assert.Equal("00", Written(ProtoHelper.WriteBytes(segment, buffer, 0)));
        }

        [Fact]
        public void RejectsShortBuffersBadLengthsAndOverlongVarints()
        {
            var small = new byte[3];
            // A fixed 32 needs four bytes, -1 as a varint needs five, and "abc" with its prefix
            // needs four, all more than the three available.
            Assert.Throws<ArgumentOutOfRangeException>(
                () => ProtoHelper.WriteFixed32(1, small, 0));
            Assert.Throws<ArgumentOutOfRangeException>(
                () => ProtoHelper.WriteVariant(-1, small, 0, false));
            Assert.Throws<ArgumentOutOfRangeException>(
                () => ProtoHelper.WriteString("abc", small, 0));

            string text;
            byte[] bytes;
            // The prefix claims five bytes where only one follows.
            Assert.Throws<ArgumentException>(
                () => ProtoHelper.ReadString(new byte[] { 5, 1 }, 0, out text));
            // The prefix is the five-byte varint of a 32-bit value with every bit set, far past
            // the data.
            Assert.Throws<ArgumentException>(
                () => ProtoHelper.ReadBytes(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0x0F }, 0, out bytes));

            // Twelve bytes that all carry the continuation bit never end a varint, so both the
            // 32-bit and 64-bit readers refuse them.
            var overlong = new byte[12];
            for (var i = 0; i < overlong.Length; i++) {
                overlong[i] = 0x80;
            }
            int value;
            ulong ulongValue;
            Assert.Throws<ArgumentException>(
                () => ProtoHelper.ReadVariant(overlong, 0, false, out value));
            Assert.Throws<ArgumentException>(
                () => ProtoHelper.ReadVariant(overlong, 0, false, out ulongValue));
        }
    }
}

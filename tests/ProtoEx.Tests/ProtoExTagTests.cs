/*
 * Checks the extended tag encodings at byte level: the single int tag holding an ID, a format and
 * a raw flag, the message tag that also holds a field ID, and the repeated tag in front of lists.
 * Each test writes into a 16-byte buffer, checks the bytes or the byte count, and reads the tag
 * back to compare. The last test covers value equality and null handling for the ID and tag types.
 */
using System;
using CALTAVIA.ProtoEx;
using Xunit;

namespace CALTAVIA.ProtoEx.Tests
{
    public class ProtoExTagTests
    {
        private readonly byte[] buffer = new byte[16];

        [Fact]
        public void WritesAndReadsTheIntExTag()
        {
            // ((5 << 2 | 1) << 1) | 1 = 43 for ID 5, ZigZag, not raw.
            Assert.Equal(1, ProtoExHelper.WriteExTag(5, FieldFormat.ZigZag, false, buffer, 0));
            Assert.Equal(43, buffer[0]);

            int id;
            FieldFormat format;
            bool raw;
            // Reading returns the same one-byte count and splits 43 back into ID 5, ZigZag and a
            // false raw flag.
            Assert.Equal(1, ProtoExHelper.ReadExTag(buffer, 0, out id, out format, out raw));
            Assert.Equal(5, id);
            Assert.Equal(FieldFormat.ZigZag, format);
            Assert.False(raw);

            // Format 3 is undefined and falls back to DEFAULT.
            buffer[0] = (2 << 2 | 3) << 1;
            // (2 << 2 | 3) << 1 = 22 has its low bit clear, which reads as raw, the opposite of
            // the set low bit in 43 above.
            ProtoExHelper.ReadExTag(buffer, 0, out id, out format, out raw);
            Assert.Equal(FieldFormat.DEFAULT, format);
            Assert.True(raw);
        }

        [Fact]
        public void WritesAndReadsMessageTags()
        {
            var tag = ProtoExTag.Create(ProtoExID.Create(7), true, FieldFormat.Fixed, 3);
            Assert.Equal(2, ProtoExHelper.WriteExTag(tag, buffer, 0));
            // The first byte 1F is 31 = ((7 << 1 | 1) << 1) | 1, the same form as the message ID
            // tag in the registry tests.
            Assert.Equal("1F-0E", BitConverter.ToString(buffer, 0, 2));

            ProtoExTag read;
            Assert.Equal(2, ProtoExHelper.ReadExTag(buffer, 0, out read));
            // The read tag compares equal by value under both == and !=.
            Assert.True(read == tag);
            Assert.False(read != tag);

            // A raw tag always names its type; a message tag without an explicit type names none.
            var raw = ProtoExTag.Create(RawProtoExID.STRING.ToProtoExID(), false,
                                        FieldFormat.DEFAULT, 2);
            ProtoExHelper.WriteExTag(raw, buffer, 0);
            ProtoExHelper.ReadExTag(buffer, 0, out read);
            Assert.Equal(raw, read);
            Assert.True(read.Raw);
            ProtoExHelper.WriteExTag(ProtoExTag.Create(ProtoExID.Create(7), false,
                                                       FieldFormat.DEFAULT, 1), buffer, 0);
            ProtoExHelper.ReadExTag(buffer, 0, out read);
            // The ID is left off the wire, so it reads back as NULL while field ID 1 survives.
            Assert.Equal(ProtoExID.NULL, read.ID);
            Assert.Equal(1, read.FieldID);
        }

        [Fact]
        public void WritesAndReadsRepeatedTags()
        {
            var packedRaw = ProtoExRepTag.Create(RawProtoExID.INT.ToProtoExID(), true, true);
            Assert.Equal(1, ProtoExHelper.WriteRepeatedTag(packedRaw, buffer, 0));
            // A packed, explicit raw INT list fits its repeated tag in one byte.
            Assert.Equal(17, buffer[0]);
            ProtoExRepTag read;
            ProtoExHelper.ReadRepeatedTag(buffer, 0, out read);
            Assert.True(read.IsPacked);
            Assert.Equal(RawProtoExID.INT.ToProtoExID(), read.ProtoExID);

            // Packed message items without an explicit type write no ID.
            ProtoExHelper.WriteRepeatedTag(
                ProtoExRepTag.Create(ProtoExID.Create(5), true, false), buffer, 0);
            ProtoExHelper.ReadRepeatedTag(buffer, 0, out read);
            Assert.True(read.IsPacked);
            Assert.Equal(ProtoExID.NULL, read.ProtoExID);

            ProtoExHelper.WriteRepeatedTag(
                ProtoExRepTag.Create(ProtoExID.Create(5), true, true), buffer, 0);
            ProtoExHelper.ReadRepeatedTag(buffer, 0, out read);
            Assert.Equal(ProtoExID.Create(5), read.ProtoExID);
            Assert.False(read.IsRaw);

            // An unpacked list names no item type in its list tag even with the explicit flag set,
            // since each item carries its own tag.
            ProtoExHelper.WriteRepeatedTag(
                ProtoExRepTag.Create(RawProtoExID.INT.ToProtoExID(), false, true), buffer, 0);
            ProtoExHelper.ReadRepeatedTag(buffer, 0, out read);
            Assert.False(read.IsPacked);
            Assert.Equal(ProtoExID.NULL, read.ProtoExID);
        }

        [Fact]
        public void ComparesIdsAndTagsByValue()
        {
            Assert.True(ProtoExID.Create(5) == ProtoExID.Create(5));
            Assert.True(ProtoExID.Create(RawProtoExID.CHAR) != ProtoExID.Create(1));
            Assert.True(ProtoExID.Create(0) == ProtoExID.NULL);
            // Comparing an ID with null gives false, and equal IDs share a hash code.
            Assert.False(ProtoExID.Create(5) == null);
            Assert.Equal(ProtoExID.Create(5).GetHashCode(), ProtoExID.Create(5).GetHashCode());

            var tag = ProtoExTag.Create(ProtoExID.Create(5), true, FieldFormat.DEFAULT, 1);
            Assert.True(tag == ProtoExTag.Create(ProtoExID.Create(5), true, FieldFormat.DEFAULT, 1));
            // Tags that differ only in field ID are unequal.
            Assert.True(tag != ProtoExTag.Create(ProtoExID.Create(5), true, FieldFormat.DEFAULT, 2));
            // A null tag equals null and a real tag does not, with null on either side of the
            // operator.
            ProtoExTag none = null;
            Assert.True(none == null);
            Assert.False(none != null);
            Assert.True(tag != null);
            Assert.False(null == tag);
        }
    }
}

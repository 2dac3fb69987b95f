/*
 * Checks the writer against exact bytes and through round trips. It covers one simple message,
 * appending to a list the caller already holds, an empty message, an unregistered type, each
 * number format, every supported member type, and unsigned values over their full range. It also
 * covers packed and unpacked lists and nested messages with and without an explicit type. The
 * constructor clears the registry and registers the shared types; the Heartbeat test registers its
 * own. Message tags in the expected hex follow ((ID << 1 | 1) << 1) | 1, so ID 5 gives 0x17, 7
 * gives 0x1F, 8 gives 0x23, 9 gives 0x27, 10 gives 0x2B and 20 gives 0x53.
 */
using System;
using System.Collections.Generic;
using CALTAVIA.ProtoEx;
using FF.Common;
using Xunit;

namespace CALTAVIA.ProtoEx.Tests
{
    public class SerializeTests
    {
        public SerializeTests()
        {
            Wire.Reset(typeof(Simple), typeof(AllTypes), typeof(Formats), typeof(Lists),
                       typeof(Nested), typeof(Unsigned));
        }

        [Fact]
        public void SerializesARegisteredMessageToExactBytesAndBack()
        {
            var bytes = Wire.Bytes(new Simple() { A = 150, B = "hi" });

            // 96-01 is the varint of 150 and 02-68-69 is the length-prefixed "hi", for twelve
            // bytes in all.
            Assert.Equal("17-00-09-10-04-96-01-24-08-02-68-69", Wire.Hex(bytes));
            var result = Wire.Read<Simple>(bytes);
            Assert.Equal(150, result.A);
            Assert.Equal("hi", result.B);
        }

        [Fact]
        public void AppendsToACallersListThroughTheirBufferAndIndex()
        {
            // The list is filled before the call, so the test can see that the new bytes go after
            // what is already there.
            var data = new BytesList();
            data.Add(new byte[] { 0xAA }, 0, 1);
            var buffer = new byte[64];

            var size = ProtoEx.Serialize((object)new Simple() { A = 150, B = "hi" },
                                         buffer, 10, ref data);

            // The size counts only the 12 bytes of the message, not the 13 the list ends with.
            Assert.Equal(12, size);
            Assert.Equal("AA-17-00-09-10-04-96-01-24-08-02-68-69", Wire.Hex(data.ToArray()));
        }

        [Fact]
        public void SerializesAMessageWithNoMembersAloneAndNested()
        {
            // These registrations replace the constructor's for this test only, since xUnit runs
            // the constructor again for each test.
            Wire.Reset(typeof(Heartbeat), typeof(WithHeartbeat));

            var bytes = Wire.Bytes(new Heartbeat());

            // An empty message is still written, as its tag and two more bytes.
            Assert.Equal("53-00-00", Wire.Hex(bytes));
            Assert.IsType<Heartbeat>(Wire.Read<Heartbeat>(bytes));
            var result = Wire.Read<WithHeartbeat>(Wire.Bytes(new WithHeartbeat() {
                Beat = new Heartbeat(), Seq = 4
            }));
            // A nested empty message reads back as an instance rather than null, and the member
            // after it still lines up.
            Assert.NotNull(result.Beat);
            Assert.Equal(4, result.Seq);
        }

        [Fact]
        public void RejectsAnUnregisteredMessage()
        {
            BytesList data = null;
            // NoContract was never registered, so serializing it fails with this message.
            var e = Assert.Throws<ArgumentException>(
                () => ProtoEx.Serialize(new NoContract(), ref data));
            Assert.Contains("Not supported message!!", e.Message);
            // The generic form looks up the static type, so a registered object passed as
            // object is rejected there.
            Assert.Throws<ArgumentException>(
                () => ProtoEx.Serialize<object>(new Simple(), ref data));
        }

        [Fact]
        public void WritesEachFormatToItsWireForm()
        {
            Assert.Equal("1F-00-24-"
                         + "10-04-FF-FF-FF-FF-0F-"          // int -1, varint of its 32 bits
                         + "10-09-01-"                      // int -1, zigzag
                         + "10-0E-01-00-00-00-"             // int 1, fixed 32
                         + "14-11-03-"                      // long -2, zigzag
                         + "14-16-01-00-00-00-00-00-00-00-" // long 1, fixed 64
                         + "0C-18-FF-FF-FF-FF-0F",          // sbyte -1, as an int
                         Wire.Hex(Wire.Bytes(new Formats())));

            // The second round trip pushes each format to the extremes of its width, including the
            // sign bit.
            var result = Wire.Read<Formats>(Wire.Bytes(new Formats() {
                Default = int.MinValue, ZigZag = int.MinValue, Fixed = -5,
                LongZigZag = long.MinValue, LongFixed = long.MaxValue, SByte = sbyte.MinValue
            }));
            Assert.Equal(int.MinValue, result.Default);
            Assert.Equal(int.MinValue, result.ZigZag);
            Assert.Equal(-5, result.Fixed);
            Assert.Equal(long.MinValue, result.LongZigZag);
            Assert.Equal(long.MaxValue, result.LongFixed);
            Assert.Equal(sbyte.MinValue, result.SByte);
        }

        [Fact]
        public void RoundTripsEveryMemberTypeInFieldsAndProperties()
        {
            // "héllo" holds a two-byte UTF-8 character, and the internal property round-trips like
            // the public ones.
            var result = Wire.Read<AllTypes>(Wire.Bytes(new AllTypes() {
                Bool = true, Char = '中', SByte = -100, Short = -30000, Int = int.MinValue,
                Long = long.MinValue, Float = 1.5f, Double = -2.25, String = "héllo",
                Bytes = new byte[] { 1, 2, 3 }, IntProperty = 7, StringProperty = "p",
                InternalProperty = 8, Array = new int[] { 1 }
            }));

            Assert.True(result.Bool);
            Assert.Equal('中', result.Char);
            Assert.Equal(-100, result.SByte);
            Assert.Equal(-30000, result.Short);
            Assert.Equal(int.MinValue, result.Int);
            Assert.Equal(long.MinValue, result.Long);
            Assert.Equal(1.5f, result.Float);
            Assert.Equal(-2.25, result.Double);
            Assert.Equal("héllo", result.String);
            Assert.Equal(new byte[] { 1, 2, 3 }, result.Bytes);
            Assert.Equal(7, result.IntProperty);
            Assert.Equal("p", result.StringProperty);
            Assert.Equal(8, result.InternalProperty);
            // Arrays other than byte[] are not supported, so they are left out like other types.
            Assert.Null(result.Array);
        }

        [Fact]
        public void RoundTripsUnsignedMembersAndListsOverTheirWholeRange()
        {
            // Each value is above the signed maximum of its width (200 > 127, 65000 > 32767,
            // 4000000000 > int.MaxValue), so the full unsigned range is exercised in every format.
            var result = Wire.Read<Unsigned>(Wire.Bytes(new Unsigned() {
                Byte = 200, UShort = 65000, UInt = 4000000000, ULong = ulong.MaxValue,
                ZigZagByte = 200, ZigZagUShort = 65000, ZigZagUInt = 4000000000,
                ZigZagULong = ulong.MaxValue, FixedByte = 200, FixedUShort = 65000,
                FixedUInt = 4000000000, FixedULong = ulong.MaxValue,
                Bytes = new List<byte>() { 0, 200, 255 },
                UShorts = new List<ushort>() { 65000 },
                UInts = new List<uint>() { 4000000000 },
                ULongs = new List<ulong>() { ulong.MaxValue }
            }));

            // Widening every member to ulong lets one expected array serve all three format
            // groups.
            Assert.Equal(new ulong[] { 200, 65000, 4000000000, ulong.MaxValue },
                         new ulong[] { result.Byte, result.UShort, result.UInt, result.ULong });
            Assert.Equal(new ulong[] { 200, 65000, 4000000000, ulong.MaxValue },
                         new ulong[] { result.ZigZagByte, result.ZigZagUShort,
                                       result.ZigZagUInt, result.ZigZagULong });
            Assert.Equal(new ulong[] { 200, 65000, 4000000000, ulong.MaxValue },
                         new ulong[] { result.FixedByte, result.FixedUShort,
                                       result.FixedUInt, result.FixedULong });
            Assert.Equal(new byte[] { 0, 200, 255 }, result.Bytes);
            Assert.Equal(new ushort[] { 65000 }, result.UShorts);
            Assert.Equal(new uint[] { 4000000000 }, result.UInts);
            Assert.Equal(new ulong[] { ulong.MaxValue }, result.ULongs);
            // byte 200 goes out under BYTE (0C), the raw ID an sbyte member gets, as varint C8-01.
            Assert.StartsWith("27-00-35-0C-04-C8-01-08-08-00-",
                              Wire.Hex(Wire.Bytes(new Unsigned() { Byte = 200 })));
        }

        [Fact]
        public void WritesPackedAndUnpackedLists()
        {
            var bytes = Wire.Bytes(new Lists() {
                Packed = new List<int>() { 1, 2 },
                Mixed = new List<object>() { 1 }
            });
            // Packed: one list tag naming INT, then bare values; unpacked: an explicit tag on each item.
            Assert.Equal("23-00-0D-30-04-03-11-01-02-30-08-04-02-12-00-01", Wire.Hex(bytes));

            // The mixed list holds an int, a string, a long and a message, and each comes back as
            // its own type, so 3L must stay a long for the object comparison to pass.
            var result = Wire.Read<Lists>(Wire.Bytes(new Lists() {
                Packed = new List<int>() { 1, -1, 300 },
                Mixed = new List<object>() { 1, "two", 3L, new Simple() { A = 4 } },
                Messages = new List<Simple>() { new Simple() { A = 5 }, new Simple() { B = "x" } },
                UnpackedMessages = new List<Simple>() { new Simple() { A = 6 } }
            }));
            // -1 and 300 each take more than one varint byte inside the packed run.
            Assert.Equal(new List<int>() { 1, -1, 300 }, result.Packed);
            Assert.Equal(new object[] { 1, "two", 3L }, result.Mixed.GetRange(0, 3));
            Assert.Equal(4, ((Simple)result.Mixed[3]).A);
            // Packed message items carry no type ID, yet each item's members come back in the
            // right item.
            Assert.Equal(5, result.Messages[0].A);
            Assert.Equal("x", result.Messages[1].B);
            Assert.Equal(6, result.UnpackedMessages[0].A);
        }

        [Fact]
        public void WritesNestedAndExplicitTypedMessagesAndSkipsNullMembers()
        {
            var bytes = Wire.Bytes(new Nested() {
                Inner = new Simple() { A = 1 },
                Explicit = new Simple() { A = 2 }
            });
            // Field 1 names no type; field 2 carries message ID 5 (0x17); null members are left
            // out.
            Assert.Equal("2B-00-0C-01-04-03-10-04-01-17-08-03-10-04-02", Wire.Hex(bytes));

            var result = Wire.Read<Nested>(bytes);
            Assert.Equal(1, result.Inner.A);
            Assert.Equal(2, result.Explicit.A);
            // Members absent from the bytes keep their defaults, so Inner.B and Name read back
            // null.
            Assert.Null(result.Inner.B);
            Assert.Null(result.Name);
        }
    }
}

/*
 * Declares the contract types the tests serialize and the Wire helpers every test class uses to
 * reset the registry, write a message and read it back. Contract IDs are distinct except for the
 * NewWriter/OldReader and Before/After pairs, which share an ID and so are never registered
 * together. Wire's helpers assert on byte counts as they go, so every round trip also checks the
 * sizes.
 */
using System;
using System.Collections.Generic;
using CALTAVIA.ProtoEx;
using FF.Common;
using Xunit;

// MessageMapping and ProtoExSchemaFactory are process-wide registries without locks.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CALTAVIA.ProtoEx.Tests
{
    /// <summary>
    /// Contract 5 with an int and a string. Most tests register it, and the registration tests
    /// collide other types with its ID.
    /// </summary>
    [ProtoExContract(5)]
    public class Simple
    {
        [ProtoExField(1)] public int A;
        [ProtoExField(2)] public string B;
    }

    /// <summary>
    /// Holds one member of each supported primitive, string and byte[] kind, plus public and
    /// internal properties and an int[] that the serializer leaves out.
    /// </summary>
    [ProtoExContract(6)]
    public class AllTypes
    {
        [ProtoExField(1)] public bool Bool;
        [ProtoExField(2)] public char Char;
        [ProtoExField(3)] public sbyte SByte;
        [ProtoExField(4)] public short Short;
        [ProtoExField(5)] public int Int;
        [ProtoExField(6)] public long Long;
        [ProtoExField(7)] public float Float;
        [ProtoExField(8)] public double Double;
        [ProtoExField(9)] public string String;
        [ProtoExField(10)] public byte[] Bytes;
        [ProtoExField(11)] public int IntProperty { get; set; }
        [ProtoExField(12)] public string StringProperty { get; set; }
        [ProtoExField(13)] internal int InternalProperty { get; set; }
        [ProtoExField(14)] public int[] Array;
    }

    /// <summary>
    /// The initializers give a plain new Formats() a negative or non-zero value in each format, and
    /// the hex expectation in the serializer tests is built from those values.
    /// </summary>
    [ProtoExContract(7)]
    public class Formats
    {
        [ProtoExField(1)] public int Default = -1;
        [ProtoExField(2, Format = FieldFormat.ZigZag)] public int ZigZag = -1;
        [ProtoExField(3, Format = FieldFormat.Fixed)] public int Fixed = 1;
        [ProtoExField(4, Format = FieldFormat.ZigZag)] public long LongZigZag = -2;
        [ProtoExField(5, Format = FieldFormat.Fixed)] public long LongFixed = 1;
        [ProtoExField(6)] public sbyte SByte = -1;
    }

    /// <summary>
    /// Covers packed and unpacked lists of primitives, of mixed objects and of messages. The
    /// List&lt;object&gt; is declared unpacked, so each of its items carries its own typed tag.
    /// </summary>
    [ProtoExContract(8)]
    public class Lists
    {
        [ProtoExField(1)] public List<int> Packed;
        [ProtoExField(2, Unpacked = true)] public List<object> Mixed;
        [ProtoExField(3)] public List<Simple> Messages;
        [ProtoExField(4, Unpacked = true)] public List<Simple> UnpackedMessages;
    }

    [ProtoExContract(10)]
    public class Nested
    {
        [ProtoExField(1)] public Simple Inner;
        [ProtoExField(2, ExplicitType = true)] public Simple Explicit;
        [ProtoExField(3)] public string Name;
    }

    /// <summary>
    /// A contract with no members, used to check that an empty message works both alone and as a
    /// member.
    /// </summary>
    [ProtoExContract(20)]
    public class Heartbeat
    {
    }

    [ProtoExContract(21)]
    public class WithHeartbeat
    {
        [ProtoExField(1)] public Heartbeat Beat;
        [ProtoExField(2)] public int Seq;
    }

    /// <summary>
    /// Holds each unsigned width in the default, ZigZag and Fixed formats, plus a list of each.
    /// </summary>
    [ProtoExContract(9)]
    public class Unsigned
    {
        [ProtoExField(1)] public byte Byte;
        [ProtoExField(2)] public ushort UShort;
        [ProtoExField(3)] public uint UInt;
        [ProtoExField(4)] public ulong ULong;
        [ProtoExField(5, Format = FieldFormat.ZigZag)] public byte ZigZagByte;
        [ProtoExField(6, Format = FieldFormat.ZigZag)] public ushort ZigZagUShort;
        [ProtoExField(7, Format = FieldFormat.ZigZag)] public uint ZigZagUInt;
        [ProtoExField(8, Format = FieldFormat.ZigZag)] public ulong ZigZagULong;
        [ProtoExField(9, Format = FieldFormat.Fixed)] public byte FixedByte;
        [ProtoExField(10, Format = FieldFormat.Fixed)] public ushort FixedUShort;
        [ProtoExField(11, Format = FieldFormat.Fixed)] public uint FixedUInt;
        [ProtoExField(12, Format = FieldFormat.Fixed)] public ulong FixedULong;
        [ProtoExField(13)] public List<byte> Bytes;
        [ProtoExField(14)] public List<ushort> UShorts;
        [ProtoExField(15)] public List<uint> UInts;
        [ProtoExField(16)] public List<ulong> ULongs;
    }

    /// <summary>
    /// A newer writer and an older reader of message 40: the reader knows fields 1 and 8 only.
    /// </summary>
    [ProtoExContract(40)]
    public class NewWriter
    {
        [ProtoExField(1)] public int A;
        [ProtoExField(2)] public string Text;
        [ProtoExField(3)] public List<int> Numbers;
        [ProtoExField(4)] public Simple Inner;
        [ProtoExField(5, ExplicitType = true)] public Simple Explicit;
        [ProtoExField(6, Format = FieldFormat.Fixed)] public long Fixed;
        [ProtoExField(7)] public double Double;
        [ProtoExField(8)] public int Last;
    }

    /// <summary>
    /// Shares ID 40 with NewWriter, so the two are never registered at the same time.
    /// </summary>
    [ProtoExContract(40)]
    public class OldReader
    {
        [ProtoExField(1)] public int A;
        [ProtoExField(8)] public int Last;
    }

    /// <summary>
    /// Before and After share ID 30, so the registry test can swap one for the other across Clear.
    /// </summary>
    [ProtoExContract(30)]
    public class Before
    {
        [ProtoExField(1)] public int X;
    }

    [ProtoExContract(30)]
    public class After
    {
        [ProtoExField(1)] public int X;
        [ProtoExField(2)] public string Y;
    }

    /// <summary>
    /// Has no ProtoExContract attribute, so it can only be registered with an explicit ID.
    /// </summary>
    public class NoContract
    {
        [ProtoExField(1)] public int A;
    }

    internal static class Wire
    {
        /// <summary>
        /// Empties the registries and registers the given types, so each test starts alone.
        /// </summary>
        public static void Reset(params Type[] types)
        {
            MessageMapping.Clear();
            foreach (var type in types) {
                MessageMapping.RegistType(type);
            }
        }

        /// <summary>
        /// Starting from a null list lets Serialize create it. Asserting that the returned size
        /// equals its Count checks the size report on every write.
        /// </summary>
        public static byte[] Bytes<T>(T message)
        {
            BytesList data = null;
            var size = ProtoEx.Serialize(message, ref data);
            Assert.Equal(size, data.Count);
            return data.ToArray();
        }

        /// <summary>
        /// Asserting that the consumed count equals the buffer length makes any read that stops
        /// short fail.
        /// </summary>
        public static T Read<T>(byte[] bytes)
        {
            T result;
            Assert.Equal(bytes.Length, ProtoEx.Deserialize(bytes, 0, out result));
            return result;
        }

        public static string Hex(byte[] bytes)
        {
            return BitConverter.ToString(bytes);
        }
    }
}

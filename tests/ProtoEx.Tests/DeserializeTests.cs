/*
 * Checks reading messages back: consecutive messages from one buffer by index, filling an existing
 * object, skipping members an older type lacks, and refusing an ID nobody registered. The
 * constructor clears the registries and registers only the types a test needs, and one test swaps
 * its registrations partway through.
 */
using System;
using System.Collections.Generic;
using CALTAVIA.ProtoEx;
using FF.Common;
using Xunit;

namespace CALTAVIA.ProtoEx.Tests
{
    public class DeserializeTests
    {
        public DeserializeTests()
        {
            Wire.Reset(typeof(Simple), typeof(Nested));
        }

        [Fact]
        public void ReadsBackToBackMessagesAtAnIndex()
        {
            BytesList data = null;
            var first = ProtoEx.Serialize(new Simple() { A = 1 }, ref data);
            ProtoEx.Serialize(new Nested() { Name = "n" }, ref data);
            var bytes = data.ToArray();

            object one, two;
            // Deserialize returns the bytes it consumed, so that count is both the first message's
            // size and the index where the second message starts.
            var read = ProtoEx.Deserialize(bytes, 0, out one);
            Assert.Equal(first, read);
            read += ProtoEx.Deserialize(bytes, read, out two);

            Assert.Equal(bytes.Length, read);
            Assert.Equal(1, ((Simple)one).A);
            Assert.Equal("n", ((Nested)two).Name);
        }

        [Fact]
        public void FillsAnObjectPassedIn()
        {
            var target = new Simple() { A = 9, B = "kept" };
            object result;

            // The written message carries A but not the null B, so A is overwritten and B keeps
            // its earlier value.
            ProtoEx.Deserialize(Wire.Bytes(new Simple() { A = 1 }), 0, target, out result);

            Assert.Same(target, result);
            Assert.Equal(1, target.A);
            Assert.Equal("kept", target.B);
        }

        [Fact]
        public void AnOlderReaderSkipsMembersItDoesNotHave()
        {
            Wire.Reset(typeof(Simple), typeof(NewWriter));
            var bytes = Wire.Bytes(new NewWriter() {
                A = 1, Text = "text", Numbers = new List<int>() { 1, 2 },
                Inner = new Simple() { A = 2 }, Explicit = new Simple() { B = "b" },
                Fixed = -1, Double = 0.5, Last = 3
            });
            // NewWriter and OldReader share contract ID 40, and a second type cannot register on a
            // taken ID, so the writer's registrations are cleared before the reader registers.
            Wire.Reset(typeof(OldReader));

            var result = Wire.Read<OldReader>(bytes);

            Assert.Equal(1, result.A);
            Assert.Equal(3, result.Last);
        }

        [Fact]
        public void RejectsAnUnregisteredMessageId()
        {
            var bytes = Wire.Bytes(new Simple());
            // Reset with no types leaves the registry empty, so ID 5 in the bytes has nothing to
            // match.
            Wire.Reset();
            object result;

            Assert.Throws<NotSupportedException>(() => ProtoEx.Deserialize(bytes, 0, out result));
        }
    }
}

/*
 * Checks the message registry: lookup by contract ID and by type, clearing, registering under an
 * explicit ID, and the errors for a type without a contract or a second type on a taken ID. The
 * constructor clears everything, so each test starts empty.
 */
using System;
using CALTAVIA.ProtoEx;
using Xunit;

namespace CALTAVIA.ProtoEx.Tests
{
    public class MessageMappingTests
    {
        public MessageMappingTests()
        {
            Wire.Reset();
        }

        [Fact]
        public void RegistersByContractIdAndFindsByTypeAndId()
        {
            MessageMapping.RegistType(typeof(Simple));

            Assert.True(MessageMapping.Has(typeof(Simple)));
            Assert.True(MessageMapping.Has(ProtoExID.Create(5)));
            var info = MessageMapping.GetInfo(ProtoExID.Create(5));
            // Both lookups return one shared info object. Its field list holds Simple's two
            // members, and its Creater builds a fresh Simple.
            Assert.Same(info, MessageMapping.GetInfo(typeof(Simple)));
            Assert.Equal(2, info.FieldDescList.Count);
            Assert.IsType<Simple>(info.Creater());

            MessageMapping.Clear();
            Assert.False(MessageMapping.Has(typeof(Simple)));
            Assert.Null(MessageMapping.GetInfo(ProtoExID.Create(5)));
        }

        [Fact]
        public void ATypeRegisteredAgainOnAUsedIdAfterClearIsTheOneUsed()
        {
            MessageMapping.RegistType(typeof(Before));
            // Writing Before first puts ID 30 to use. Reading After's string member back
            // afterwards shows that Clear also drops what was built for Before.
            Wire.Bytes(new Before() { X = 1 });
            MessageMapping.Clear();
            MessageMapping.RegistType(typeof(After));

            var result = Wire.Read<After>(Wire.Bytes(new After() { X = 2, Y = "y" }));

            Assert.Equal(2, result.X);
            Assert.Equal("y", result.Y);
        }

        [Fact]
        public void RegistersUnderAnExplicitId()
        {
            MessageMapping.RegistType(typeof(NoContract), ProtoExID.Create(99));

            Assert.Same(MessageMapping.GetInfo(typeof(NoContract)),
                        MessageMapping.GetInfo(ProtoExID.Create(99)));
            // ID 99 goes into the message tag: ((99 << 1 | 1) << 1) | 1 = 399.
            var bytes = Wire.Bytes(new NoContract() { A = 1 });
            // 399 as a varint is 8F-03: its low seven bits 0x0F with the continuation bit give 8F,
            // and 399 >> 7 = 3 gives 03.
            Assert.Equal("8F-03-00-03-10-04-01", Wire.Hex(bytes));
            Assert.Equal(1, Wire.Read<NoContract>(bytes).A);
        }

        [Fact]
        public void RejectsMissingContractAndRepeatedId()
        {
            var e = Assert.Throws<ArgumentException>(
                () => MessageMapping.RegistType(typeof(NoContract)));
            Assert.Contains("Type must be ProtoExContract!!", e.Message);

            MessageMapping.RegistType(typeof(Simple));
            // Registering the same type again is accepted. Only a different type on ID 5 is
            // refused, and the refused type stays unregistered.
            MessageMapping.RegistType(typeof(Simple));
            e = Assert.Throws<ArgumentException>(
                () => MessageMapping.RegistType(typeof(NoContract), ProtoExID.Create(5)));
            Assert.Contains("Registration repeated!!", e.Message);
            Assert.False(MessageMapping.Has(typeof(NoContract)));
        }
    }
}

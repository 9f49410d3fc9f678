using System;
using System.Collections.ObjectModel;
using System.Linq;
using RalneRia;
using Xunit;

namespace RalneRia.Tests
{
    // The encoding rules that every read and write rests on: what RegItem.GetWriteRequest sends is what the
    // device answers in READ_RESPONSE, and SerialProtocol parses it back through RegItem.TryParse.
    public class EncodingTests
    {
        static RegItem Reg(uint id, ValType type, AccessType access = AccessType.RW)
        {
            return new RegItem { Id = id, VarType = type, Access = access, EnumStr = new[] { "OFF", "ON", "AUTO" }, EnumValue = new[] { 0, 1, 5 } };
        }

        static void Parse(byte[] packet, params RegItem[] registers)
        {
            ObservableCollection<RegItem> collection = new ObservableCollection<RegItem>(registers);
            new SerialProtocol(ref collection).ParseRegisterResp(packet);
        }

        [Theory]
        [InlineData(0x00000102u, ValType.INT, "4000000000")]
        [InlineData(0x00000202u, ValType.FLOAT, "-12.375")]
        [InlineData(0x00000302u, ValType.BIN, "00ABCDEF")]
        [InlineData(0x00000402u, ValType.IP, "127.0.0.1")]
        [InlineData(0x00000502u, ValType.ENUM, "AUTO")]
        [InlineData(0x00000604u, ValType.STRING, "RALNE")]
        public void WrittenValueParsesBackEqual(uint id, ValType type, string value)
        {
            RegItem written = Reg(id, type);
            written.NewValue = value;
            byte[] request = written.GetWriteRequest();
            Assert.Equal(4 + SerialProtocol.REG_LENGTH[id & 15], request.Length);

            RegItem read = Reg(id, type);
            Parse(RegsFixture.ReadResponse(request), read);
            Assert.Equal(value, read.Value);
        }

        [Fact]
        public void MinAndMaxClampTheWrittenValue()
        {
            RegItem real = Reg(0x00000202, ValType.FLOAT);
            real.Min = -1;
            real.Max = 10;
            real.NewValue = "25,5";
            RegItem integer = Reg(0x00000102, ValType.INT);
            integer.Min = 5;
            integer.Max = 100;
            integer.NewValue = "3";

            Parse(RegsFixture.ReadResponse(real.GetWriteRequest(), integer.GetWriteRequest()), real, integer);
            Assert.Equal("10.0", real.Value);
            Assert.Equal("5", integer.Value);
        }

        [Theory]
        [InlineData(AccessType.R, "5")]
        [InlineData(AccessType.RW, "")]
        [InlineData(AccessType.RWF, "five")]
        public void NothingIsWrittenForReadOnlyEmptyOrNonNumber(AccessType access, string value)
        {
            RegItem reg = Reg(0x00000102, ValType.INT, access);
            reg.NewValue = value;
            Assert.Empty(reg.GetWriteRequest());
        }

        [Fact]
        public void UnknownRegisterIsSkippedAndTheNextOneParsed()
        {
            RegItem known = Reg(0x00000102, ValType.INT);
            byte[] unknown = BitConverter.GetBytes(0x00000F03u).Concat(BitConverter.GetBytes(7UL)).ToArray();
            byte[] value = BitConverter.GetBytes(0x00000102u).Concat(BitConverter.GetBytes(42u)).ToArray();

            Parse(RegsFixture.ReadResponse(unknown, value), known);
            Assert.Equal("42", known.Value);
        }

        [Fact]
        public void EventWhoseParameterIsCutShortIsNotParsed()
        {
            byte[] data = { 5, 2, 0, 0, 1, 0, 0, 0, (byte)'a', (byte)'b' }; // ATT_REG_WRITTEN with 5 parameter bytes, 2 here
            Assert.Equal(0, new Attention().TryParse(ref data, 0));
        }
    }
}

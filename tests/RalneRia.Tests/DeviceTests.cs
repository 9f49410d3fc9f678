using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using RalneRia;
using Xunit;

namespace RalneRia.Tests
{
    // What the program does with the device, through the shared RegCollection and its SerialProtocol, over a pty
    // pair to the Device stand-in.
    [Collection("Regs")]
    public class DeviceTests
    {
        readonly RegsFixture fixture;

        public DeviceTests(RegsFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void EditedValueIsWrittenAndReadsBack()
        {
            RegCollection regs = this.fixture.Connected();
            RegItem level = regs.GetItem("KP_KEY_LEVEL_BASE");
            level.NewValue = "3.75";
            regs.SerPro.ReadAllRegisters();
            Assert.True(RegsFixture.Eventually(() => level.Value == "3.75"));

            RegItem task = regs.GetItem("SYS_TASK_CONTROL");
            task.NewValue = "9";
            regs.SerPro.ReadSingleReg(regs.Collection.IndexOf(task));
            Assert.True(RegsFixture.Eventually(() => task.Value == "9"));

            task.NewValue = "nine";
            regs.SerPro.ReadSingleReg(regs.Collection.IndexOf(task));
            Assert.True(RegsFixture.Eventually(() => task.NewValue == "9"));
        }

        [Fact]
        public void WriteAllAfterResetLeavesTheDefaultsInTheDevice()
        {
            RegCollection regs = this.fixture.Connected();
            regs.GetItem("CH2_TEMPER_SET").NewValue = "35.0";
            regs.ResetValuesToDefault();
            regs.SerPro.WriteAllRegisters();
            foreach (RegItem reg in regs.Collection)
            {
                reg.Value = null;
            }

            regs.SerPro.ReadAllRegisters();
            RegItem[] settings = regs.Collection.Where(r => r.Access == AccessType.RW).ToArray();
            Assert.True(RegsFixture.Eventually(() => settings.All(r => r.Value == r.Reset)));
            Assert.Equal("20.0", regs.GetItem("CH2_TEMPER_SET").Value);
        }

        [Fact]
        public void LiveGraphReadsItsSourceRegisters()
        {
            RegCollection regs = this.fixture.Connected();
            regs.GetItem("ch2_temper_set").NewValue = "21.5";
            regs.SerPro.ReadRegs(new string[] { "ch2_temper_set", "ch2_temper_measured", "wat_value_2_low", "wat_value_2_high" });
            Assert.True(RegsFixture.Eventually(() => regs.GetItem("ch2_temper_set").Number == 21.5));
        }

        [Fact]
        public void SerialNumberIsWritten()
        {
            RegCollection regs = this.fixture.Connected();
            regs.SerPro.WriteSerialNumber(123456);
            regs.SerPro.ReadSingleReg(regs.Collection.IndexOf(regs.GetItem("FACT_SERIAL_NUMBER")));
            Assert.True(RegsFixture.Eventually(() => regs.GetItem("FACT_SERIAL_NUMBER").Value == "123456"));
        }

        [Fact]
        public void EventsAreNamedFromTheDefinitions()
        {
            RegCollection regs = this.fixture.Connected();
            regs.SerPro.WriteSerialNumber(7);
            regs.SerPro.GetEventsFrom(0);
            Assert.True(RegsFixture.Eventually(() => regs.SerPro.AttQueue.Any(l => l.Contains("[ATT_REG_WRITTEN]: 0x02000112 \"Register written\""))));
            Assert.Contains(regs.SerPro.AttQueue, l => l.Contains("[ATT_POWER_ON]:  \"Device powered on\""));

            regs.SerPro.AttQueue.Clear();
            regs.SerPro.GetEventsFrom(0);
            Assert.True(RegsFixture.Eventually(() => regs.SerPro.AttQueue.Any(l => l.Contains("[ATT_POWER_ON]"))));
        }

        [Fact]
        public void TextLogReachesTheStatus()
        {
            RegCollection regs = this.fixture.Connected();
            regs.SerPro.WriteSerialNumber(8);
            regs.SerPro.GetTextLog();
            Assert.True(this.fixture.StatusShows("[LOG]: Register 0x02000112 written"));
        }

        [Fact]
        public void FirmwareIsUpgradedPageByPage()
        {
            RegCollection regs = this.fixture.Connected();
            File.WriteAllBytes("firmware.bin", Enumerable.Range(0, 2500).Select(i => (byte)i).ToArray());
            regs.SerPro.ResetUpgradeFirmware();
            regs.SerPro.ReadBinaryFile("firmware.bin");
            regs.SerPro.SendUpgradeData();
            Assert.True(RegsFixture.Eventually(() => regs.SerPro.GetUpgradeProgress() == 100));
            Assert.True(this.fixture.StatusShows("[PROTO] Firmware has been upgraded succesfully"));

            regs.SerPro.ReadBinaryFile("missing.bin");
            Assert.True(this.fixture.StatusShows("[PROTO] Error reading binary file"));
        }

        [Fact]
        public void OscilloscopeSamplesReachTheGraph()
        {
            RegCollection regs = this.fixture.Connected();
            double[] samples = null;
            regs.SerPro.SetGraphCallback(data => samples = data);
            RegItem start = regs.GetItem("osc_start");
            start.NewValue = "1";
            start.ForceWrite = 1;
            Assert.True(RegsFixture.Eventually(() => samples != null));
            Assert.Equal(64, samples.Length);
            Assert.Equal(1.0, samples[16], 5);
        }

        [Fact]
        public void PacketsAreFramedAfterNoiseAndFromPieces()
        {
            RegCollection regs = this.fixture.Connected();
            string[] pair = this.fixture.PtyPair("raw");
            regs.SerPro.SerCom.ClosePort();
            regs.SerPro.SerCom.OpenPort(pair[1]);
            RegItem task = regs.GetItem("SYS_TASK_CONTROL");
            using (SerialPort device = new SerialPort(pair[0], 115200))
            {
                device.Open();
                device.Write(new byte[] { 0x01, 0x02, 0x03 }.Concat(RegsFixture.ReadResponse(BitConverter.GetBytes(task.Id), BitConverter.GetBytes(77u))).ToArray(), 0, 15);
                Assert.True(RegsFixture.Eventually(() => task.Value == "77"));

                byte[] packet = RegsFixture.ReadResponse(BitConverter.GetBytes(task.Id), BitConverter.GetBytes(78u));
                device.Write(packet, 0, 5);
                Thread.Sleep(200);
                Assert.Equal("77", task.Value);
                device.Write(packet, 5, 7);
                Assert.True(RegsFixture.Eventually(() => task.Value == "78"));
            }
            regs.SerPro.SerCom.ClosePort();
        }

        [Fact]
        public void ClosedPortSendsNothingAndAMissingPortFailsToOpen()
        {
            RegCollection regs = this.fixture.Connected();
            RegItem task = regs.GetItem("SYS_TASK_CONTROL");
            task.NewValue = "5";
            regs.SerPro.ReadSingleReg(regs.Collection.IndexOf(task));
            Assert.True(RegsFixture.Eventually(() => task.Value == "5")); // in the device before the port closes
            regs.SerPro.SerCom.ClosePort();
            task.NewValue = "6";

            Assert.False(regs.SerPro.SerCom.OpenPort("/dev/ralneria-missing"));
            Assert.True(this.fixture.StatusShows("[SERIAL] Com port opening error using /dev/ralneria-missing"));

            Assert.True(regs.SerPro.SerCom.OpenPort(this.fixture.ProgramPort));
            regs.SerPro.ReadSingleReg(regs.Collection.IndexOf(task));
            Assert.True(RegsFixture.Eventually(() => task.NewValue == "5"));
        }
    }
}

using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using RalneRia;
using Xunit;

namespace RalneRia.Tests
{
    // What the program does with register map files, on the map that ships with the program.
    [Collection("Regs")]
    public class RegMapTests
    {
        readonly RegsFixture fixture;

        public RegMapTests(RegsFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void ShippedMapHoldsEveryRegisterThatGraphLogicReads()
        {
            RegCollection regs = this.fixture.Fresh();
            string[] names = { "ch1_count", "ch1_exc_result_real", "ch1_exc_result_imag", "ch1_exc_output_magn", "ch2_exc_result_real",
                "ch2_exc_result_imag", "ch2_exc_output_magn", "kp_rpm", "ch1_exc_samples_total", "ch1_display_temp", "ch1_display_humid",
                "ch2_display_temp", "ch2_display_humid", "ch2_temper_set", "ch2_temper_measured", "wat_value_2_low", "wat_value_2_high", "osc_start" };
            foreach (string name in names)
            {
                Assert.Equal(name.ToUpperInvariant(), regs.GetItem(name).FullName);
            }
        }

        [Fact]
        public void ShowDebugKeepsTheDebugRegistersAndShowAllBringsTheMapBack()
        {
            RegCollection regs = this.fixture.Fresh();
            int all = regs.Collection.Count;

            regs.ShowDebug();
            Assert.Equal(34, regs.Collection.Count);
            Assert.Contains(regs.Collection, r => r.FullName == "DBG_DIN_AVG_4");
            Assert.DoesNotContain(regs.Collection, r => r.FullName == "OSC_START");

            string[] pair = this.fixture.PtyPair("debug");
            regs.SerPro.SerCom.ClosePort();
            regs.SerPro.SerCom.OpenPort(pair[1]);
            using (SerialPort device = new SerialPort(pair[0], 115200))
            {
                device.Open();
                regs.GetItem("SYS_TASK_CONTROL").NewValue = "4";
                Assert.True(RegsFixture.Eventually(() => device.BytesToRead >= 12));
                Thread.Sleep(200);
                Assert.Equal(12, device.BytesToRead); // one WRITE_REG packet
            }
            regs.SerPro.SerCom.ClosePort();

            regs.ShowAll();
            Assert.Equal(all, regs.Collection.Count);
        }

        [Fact]
        public void StoredMapLoadsBackTheSame()
        {
            RegCollection regs = this.fixture.Fresh();
            regs.GetItem("KP_RPM").Value = "1500.5";
            regs.GetItem("DO2_MODE").Value = "ALARM";
            var before = regs.Collection.Select(r => (r.FullName, r.Id, r.VarType, r.Access, r.Value, r.Reset, r.Max)).ToList();

            regs.StoreToJson("stored-map.json");
            regs.LoadFromJson("stored-map.json");
            Assert.Equal(before, regs.Collection.Select(r => (r.FullName, r.Id, r.VarType, r.Access, r.Value, r.Reset, r.Max)));
        }

        [Fact]
        public void LanguageFileReplacesTextsByIdOnly()
        {
            RegCollection regs = this.fixture.Fresh();
            RegItem source = regs.GetItem("OSC_SOURCE");
            File.WriteAllText("language.json", "[{\"Id\": " + source.Id + ", \"Label\": \"Zdroj\", \"Description\": \"Signal osciloskopu\", \"EnumStr\": [\"K1\", \"K2\", \"KLIC\"]}]");

            regs.LoadLanguageFromJson("language.json");
            Assert.Equal(("Zdroj", "Signal osciloskopu"), (source.Label, source.Description));
            Assert.Equal(new[] { "K1", "K2", "KLIC" }, source.EnumStr);
            Assert.Equal("Speed", regs.GetItem("KP_RPM").Label);
        }

        [Fact]
        public void ResetSetsValueAndNewValueToTheDefault()
        {
            RegCollection regs = this.fixture.Fresh();
            regs.GetItem("CUR1_VALUE_MANUAL").Value = "12.0";

            regs.ResetValuesToDefault();
            Assert.Equal("4.0", regs.GetItem("CUR1_VALUE_MANUAL").Value);
            Assert.All(regs.Collection, r => Assert.Equal((r.Reset, r.Reset), (r.Value, r.NewValue)));
        }

        [Fact]
        public void MissingMapLeavesTheCollectionAndLogsAnError()
        {
            RegCollection regs = this.fixture.Fresh();
            int all = regs.Collection.Count;

            regs.LoadFromJson("RegMap/missing.json");
            Assert.Equal(all, regs.Collection.Count);
            string error = "[SYSTEM] Error reading register definition from JSON file RegMap/missing.json";
            Assert.True(this.fixture.StatusShows(error));
            Assert.True(RegsFixture.Eventually(() => File.ReadAllText(regs.LogFileName).Contains(error)));
        }
    }
}

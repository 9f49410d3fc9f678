using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using RalneRia;
using Xunit;

namespace RalneRia.Tests
{
    // The program makes one RegCollection, whose status thread never ends and appends to the Log file:
    // the tests share one, as the window does. The device tests connect it to the Device stand-in over a
    // socat pty pair, which this fixture starts and ends.
    public class RegsFixture : IDisposable
    {
        public const string Map = "RegMap/registers.json";
        public readonly RegCollection Regs = new RegCollection();
        public string ProgramPort;

        readonly string folder = Path.Combine(Path.GetTempPath(), "ralneria-" + Guid.NewGuid().ToString("N"));
        readonly List<Process> processes = new List<Process>();

        // The shipped map loaded again and the status lines of earlier tests dropped.
        public RegCollection Fresh()
        {
            this.Regs.LoadFromJson(Map);
            this.Regs.StatusOut.Clear();
            return this.Regs;
        }

        // Fresh, with the port open to the Device stand-in.
        public RegCollection Connected()
        {
            if (this.ProgramPort == null)
            {
                string[] pair = this.PtyPair("device");
                Process device = this.Start("dotnet", "Device.dll " + pair[0] + " " + Map);
                Assert.StartsWith("Device stand-in on", device.StandardOutput.ReadLine());
                this.ProgramPort = pair[1];
            }
            this.Fresh();
            this.Regs.SerPro.SerCom.ClosePort();
            this.Regs.SerPro.SerCom.OpenPort(this.ProgramPort);
            return this.Regs;
        }

        // Two linked serial ports.
        public string[] PtyPair(string name)
        {
            Directory.CreateDirectory(this.folder);
            string[] ends = { Path.Combine(this.folder, name + "-a"), Path.Combine(this.folder, name + "-b") };
            this.Start("socat", "pty,raw,echo=0,link=" + ends[0] + " pty,raw,echo=0,link=" + ends[1]);
            Assert.True(Eventually(() => ends.All(File.Exists)));
            return ends;
        }

        Process Start(string program, string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo(program, arguments) { RedirectStandardOutput = true };
            Process process = Process.Start(info);
            this.processes.Add(process);
            return process;
        }

        // A READ_RESPONSE packet as the device sends it, around the given register bytes.
        public static byte[] ReadResponse(params byte[][] registers)
        {
            byte[] body = registers.SelectMany(r => r).ToArray();
            byte[] packet = new byte[4 + body.Length];
            packet[0] = (byte)SerialProtocol.START_BYTE;
            packet[1] = (byte)SerialProtocol.PacketId.READ_RESPONSE;
            BitConverter.GetBytes((ushort)packet.Length).CopyTo(packet, 2);
            body.CopyTo(packet, 4);
            return packet;
        }

        public static bool Eventually(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > 5000)
                {
                    return false;
                }
                Thread.Sleep(20);
            }
            return true;
        }

        public bool StatusShows(string text)
        {
            return Eventually(() => this.Regs.StatusOut.Any(line => line.Contains(text)));
        }

        public void Dispose()
        {
            this.Regs.SerPro.SerCom.ClosePort();
            foreach (Process process in this.processes)
            {
                process.Kill();
            }
            if (Directory.Exists(this.folder))
            {
                Directory.Delete(this.folder, true);
            }
        }
    }

    [CollectionDefinition("Regs")]
    public class RegsCollection : ICollectionFixture<RegsFixture>
    {
    }
}

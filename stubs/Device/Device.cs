// Stand-in for the measuring device at the other end of RalneRia's serial port. It is not the device's firmware
// and measures nothing: it answers the packets that SerialProtocol sends from its own state, the register values
// written to it (zeros until written), the events and text lines it records, and the firmware pages it is sent.
// Start: dotnet run --project stubs/Device -- PORT [REGMAP]   (REGMAP: the program's RegMap/registers.json)
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Device
{
    public class Program
    {
        const byte START_BYTE = 0x90;
        const byte READ_RESPONSE = 0x05, TIME_SER = 0x08, EVENT_RESP = 0x0C, TEXT_RESP = 0x0D, FW_UPG_ACK = 0x7F;
        const byte WRITE_REG = 0x81, READ_REG = 0x82, GET_EVENT = 0x83, GET_TEXT = 0x84, FW_UPG_SEND = 0xFF;
        // Codes of RegMap/attention.txt
        const uint ATT_POWER_ON = 1, ATT_REG_WRITTEN = 2, ATT_FW_UPGRADED = 3;

        static SerialPort port;
        static uint oscStartId;
        static Dictionary<uint, byte[]> registers = new Dictionary<uint, byte[]>();
        static List<byte[]> events = new List<byte[]>();
        static StringBuilder text = new StringBuilder();
        static SortedDictionary<int, byte[]> firmware = new SortedDictionary<int, byte[]>();

        public static void Main(string[] args)
        {
            string regMap = args.Length > 1 ? args[1] : "src/RalneRia/RegMap/registers.json";
            JToken oscStart = JArray.Parse(File.ReadAllText(regMap)).FirstOrDefault(r => (string)r["Category"] == "OSC" && (string)r["Name"] == "START");
            oscStartId = oscStart == null ? 0 : (uint)oscStart["Id"];

            port = new SerialPort(args[0], 115200);
            port.Open();
            Record(ATT_POWER_ON, "", "Power on");
            Console.WriteLine("Device stand-in on " + args[0]);

            while (true)
            {
                byte[] header = ReadExactly(4);
                if (header[0] != START_BYTE)
                {
                    continue;
                }
                int length = BitConverter.ToUInt16(header, 2);
                byte[] packet = header.Concat(ReadExactly(Math.Max(length - 4, 0))).ToArray();
                Answer(packet);
            }
        }

        static byte[] ReadExactly(int count)
        {
            byte[] data = new byte[count];
            for (int read = 0; read < count;)
            {
                read += port.Read(data, read, count - read);
            }
            return data;
        }

        static void Answer(byte[] packet)
        {
            List<byte> answer = new List<byte>();
            switch (packet[1])
            {
                case READ_REG:
                    for (int index = 4; index + 4 <= packet.Length; index += 4)
                    {
                        uint id = BitConverter.ToUInt32(packet, index);
                        answer.AddRange(BitConverter.GetBytes(id));
                        answer.AddRange(registers.TryGetValue(id, out byte[] value) ? value : new byte[1 << (int)(id & 15)]);
                    }
                    Send(READ_RESPONSE, answer);
                    break;

                case WRITE_REG:
                    for (int index = 4; index + 4 <= packet.Length;)
                    {
                        uint id = BitConverter.ToUInt32(packet, index);
                        int length = 1 << (int)(id & 15);
                        byte[] value = packet.Skip(index + 4).Take(length).ToArray();
                        registers[id] = value;
                        index += 4 + length;
                        Record(ATT_REG_WRITTEN, "0x" + id.ToString("X8"), "Register 0x" + id.ToString("X8") + " written");
                        if (id == oscStartId && value.Any(b => b != 0))
                        {
                            SendSine();
                        }
                    }
                    break;

                case GET_EVENT:
                    uint from = BitConverter.ToUInt32(packet, 8);
                    foreach (byte[] e in events.Where(e => BitConverter.ToUInt32(e, 4) > from))
                    {
                        answer.AddRange(e);
                    }
                    Send(EVENT_RESP, answer);
                    break;

                case GET_TEXT:
                    Send(TEXT_RESP, Encoding.ASCII.GetBytes(text.ToString()));
                    text.Clear();
                    break;

                case FW_UPG_SEND:
                    int offset = BitConverter.ToInt32(packet, 4);
                    int pageLength = packet.Length - 8;
                    if (pageLength > 0)
                    {
                        firmware[offset] = packet.Skip(8).ToArray();
                    }
                    else
                    {
                        Record(ATT_FW_UPGRADED, "", "Firmware upgraded, " + firmware.Values.Sum(p => p.Length) + " B");
                    }
                    answer.AddRange(BitConverter.GetBytes(offset + pageLength));
                    answer.AddRange(BitConverter.GetBytes(0)); // flashed
                    Send(FW_UPG_ACK, answer);
                    break;
            }
        }

        // One period of a sine, laid out as SerialProtocol.ParseRegisterResp reads TIME_SER.
        static void SendSine()
        {
            const int samples = 64;
            byte[] body = new byte[16 + 4 * samples];
            BitConverter.GetBytes(samples).CopyTo(body, 12);
            for (int i = 0; i < samples; i++)
            {
                BitConverter.GetBytes((float)Math.Sin(2 * Math.PI * i / samples)).CopyTo(body, 16 + 4 * i);
            }
            Send(TIME_SER, body);
        }

        static void Record(uint code, string param, string line)
        {
            byte[] p = Encoding.ASCII.GetBytes(param);
            uint now = (uint)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            events.Add(BitConverter.GetBytes(code << 8 | (uint)p.Length).Concat(BitConverter.GetBytes(now)).Concat(p).ToArray());
            text.Append(line + "\n");
        }

        static void Send(byte id, IEnumerable<byte> body)
        {
            byte[] data = body.ToArray();
            byte[] packet = new byte[4 + data.Length];
            packet[0] = START_BYTE;
            packet[1] = id;
            BitConverter.GetBytes((ushort)packet.Length).CopyTo(packet, 2);
            data.CopyTo(packet, 4);
            port.Write(packet, 0, packet.Length);
        }
    }
}

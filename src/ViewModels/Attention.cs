/*
 * Decodes attention packets from a byte buffer and formats them as log lines. The constructor
 * loads a table of AttItem entries from a relative JSON file. TryParse reads one packet at an
 * offset, looks its code up in that table, and stores the name, description, timestamp and
 * parameter text in the public fields. CreateLogLine formats those fields, which hold only the
 * most recently parsed packet.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace RalneRia
{
    public class Attention
    {
        public List<AttItem> Attentions;
        public string Code;
        public uint Timestamp;
        public string Param;
        public DateTime Date;        
        public string Description;

        public Attention()
        {
            Code = "";
            Timestamp = 0;
            Param = "";

            LoadFromJson(@"RegMap/attention.txt");
        }

        /// <summary>
        /// The first line of the file is read and discarded, so the JSON array must start on the
        /// second line; any exception is swallowed, leaving Attentions as it was.
        /// </summary>
        public void LoadFromJson(string fileName)
        {
            JsonSerializer serializer = new JsonSerializer();
            serializer.NullValueHandling = NullValueHandling.Ignore;

            try
            {
                using (StreamReader sr = new StreamReader(fileName))
                {
                    sr.ReadLine(); // Skip description

                    using (JsonReader reader = new JsonTextReader(sr))
                    {
                        Attentions = serializer.Deserialize<List<AttItem>>(reader);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns the bytes consumed, or 0 with no field changed when fewer than 8 +
        /// parameter-length bytes remain. Example on a little-endian machine: header bytes 05 34 12
        /// 00 give 0x00123405, so 5 parameter bytes, code 0x1234, and a return of 13.
        /// </summary>
        public int TryParse(ref byte[] data, int index)
        {
            int pkt_len = 0;
            if ((data.Length - index) >= 8 && (data.Length - index) >= 8 + data[index]) // Min body =  4b header + 4b timestamp, then the parameter bytes (their count is the header's low byte)
            {
                uint uint_code = BitConverter.ToUInt32(data, index);
                int param_len = (int)uint_code & 0xff;
                uint_code >>= 8;

                Code = "ATT_UNKNOWN";
                Description = "No description";
                // The loop has no break, so if the table holds duplicate codes the last match
                // wins.
                foreach(AttItem at in Attentions)
                {
                    if(at.Code == uint_code)
                    {
                        Code = at.Name;
                        Description = at.Description;
                    }
                }

                index += 4;

                Timestamp = BitConverter.ToUInt32(data, index);

                index += 4;

                if (param_len > 0)
                {
                    byte[] arr_param = new byte[param_len];

                    Array.Copy(data, index, arr_param, 0, param_len);

                    Param = Encoding.Default.GetString(arr_param);
                }
                else
                {
                    Param = "";
                }

                pkt_len = 8 + param_len;
            }

            return pkt_len;
        }

        /// <summary>
        /// Timestamp is read as seconds since the Unix epoch in UTC and shown in local time; the
        /// raw number follows in parentheses, then the code name in brackets.
        /// </summary>
        public string CreateLogLine()
        {
            Date = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            Date = Date.AddSeconds(this.Timestamp).ToLocalTime();
            string sLogString = string.Format("{0}: ({2}) [{1}]: {3} \"{4}\" \r\n", Date.ToString("yyyy-MM-dd HH:mm:ss"), this.Code, this.Timestamp, this.Param, this.Description);
            return sLogString;
        }
    }
}

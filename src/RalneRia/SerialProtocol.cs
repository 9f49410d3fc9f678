/*
 * Builds request packets from a shared collection of RegItem objects and decodes the packets
 * SerialCommunication delivers, including a page-by-page firmware upload. Every packet starts with
 * START_BYTE, a PacketId byte and a 16-bit total length at bytes 2 and 3, with the payload from
 * byte 4. ParseRegisterResp is the callback for each received packet and dispatches on the id
 * byte. Register values go back into the collection through RegItem.TryParse, time series go to
 * the graph callback, and log lines go to StatusQueue or AttQueue. The firmware upload alternates
 * SendUpgradeData and ParseUpgradeResponse, with lastOffset, pendingOffset and ackSent carrying
 * progress between them.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using static RalneRia.SerialCommunication;

namespace RalneRia
{
    
    public class SerialProtocol
    {
        /// <summary>
        /// Payload size by the low four bits of a register Id: entry n is 2^n bytes, from 1 up to
        /// 32768.
        /// </summary>
        public static int[] REG_LENGTH = { 1, 2, 4, 8, 16, 32, 64, 128, 256, 512, 1024, 2048, 4096, 8192, 16384, 32768 };        
        /// <summary>
        /// Marks the first byte of every packet in both directions; GetPacketLength scans for it.
        /// </summary>
        public static uint START_BYTE = 0x90;
        const int DEFAULT_PAGE_SIZE = 1024;

        /// <summary>
        /// The ids this class sends are 0x81 and above. ParseRegisterResp handles READ_RESPONSE,
        /// TIME_SER, FW_UPG_ACK, EVENT_RESP and TEXT_RESP and ignores the rest.
        /// </summary>
        public enum PacketId
        {
            WRONG_PACKET = 0x00,
            READ_RESPONSE   = 0x05,
            TIME_SER    = 0x08,
            EVENT_RESP  = 0x0C,
            TEXT_RESP   = 0x0D,
            FW_UPG_ACK  = 0x7F,
            WRITE_REG   = 0x81,
            READ_REG    = 0x82,
            GET_EVENT   = 0x83,
            GET_TEXT    = 0x84,
            FW_UPG_SEND = 0xFF,
            
        }

        public SerialCommunication SerCom;

        /// <summary>
        /// The same collection instance the constructor received; register reads update its items
        /// in place.
        /// </summary>
        ObservableCollection<RegItem> collection;        
        public LimitedQueue<string> StatusQueue = new LimitedQueue<string>(50);
        /// <summary>
        /// AttQueue gets one line per event record. StatusQueue gets log text and protocol errors
        /// and is separate from SerCom.StatusQueue.
        /// </summary>
        public LimitedQueue<string> AttQueue = new LimitedQueue<string>(50);

        public delegate void GraphCallback(double[] data);
        GraphCallback grCb;

        /// <summary>
        /// Image size rounded up to whole 1024-byte pages; 0 means no image is loaded.
        /// </summary>
        int dataLength;
        byte[] binArray;
        /// <summary>
        /// Offset confirmed by the device, which is where the next page starts.
        /// </summary>
        int lastOffset = 0;
        /// <summary>
        /// Offset the next acknowledge must report, the end of the page just sent.
        /// </summary>
        int pendingOffset = 0;
        /// <summary>
        /// Set once the final empty FW_UPG_SEND has been sent, so a second acknowledge at the end
        /// logs completion instead.
        /// </summary>
        int ackSent = 0;

        Attention att;

        public SerialProtocol(ref ObservableCollection<RegItem> col)
        {
            collection = col;
            att = new Attention();
            // ParseRegisterResp becomes the packet callback and therefore runs on the serial
            // receive thread.
            SerCom = new SerialCommunication(new ParseRegisterData(ParseRegisterResp));
        }

        public void SetGraphCallback(GraphCallback grcb)
        {
            grCb = grcb;
        }

        public void ParseRegisterResp(byte[] data)
        {
            int startIndex = 4, parsedBytes = 0;

            try
            {
                // data[1] is the PacketId; data[0] is the start byte already located by
                // SerialCommunication.
                switch (data[1])
                {
                    case (byte)PacketId.TIME_SER: //graph response
                        // TIME_SER layout: graph type at 4, sample length at 6, float count at 16
                        // and floats from 20; the count and the floats are what reach the
                        // callback.
                        ushort graphType = BitConverter.ToUInt16(data, 4);
                        ushort sampleLen = BitConverter.ToUInt16(data, 6);
                        int tSize = BitConverter.ToInt32(data, 16);
                        // The count must fit the packet: a 60-byte packet allows at most (60 - 20)
                        // / 4 = 10 floats. Otherwise the throw lands in the catch below and is
                        // logged.
                        if (tSize < 0 || tSize > (data.Length - 20) / sizeof(float))
                        {
                            throw new InvalidDataException("Time series length " + tSize.ToString() + " does not fit packet of " + data.Length.ToString() + " B.");
                        }
                        float[] floatValues = new float[tSize];
                        Buffer.BlockCopy(data, 20, floatValues, 0, tSize * sizeof(float));
                        // Values are widened to double; with no callback set they are dropped.
                        grCb?.Invoke(Array.ConvertAll(floatValues, x => (double)x));
                        break;

                    case (byte)PacketId.READ_RESPONSE: //reg read response
                        // Records follow from byte 4 until TryParse returns 0, meaning no further
                        // complete record fits.
                        do
                        {
                            parsedBytes = RegItem.TryParse(ref data, startIndex, collection);
                            startIndex += parsedBytes;
                        }
                        while (parsedBytes != 0);
                        break;

                    case (byte)PacketId.FW_UPG_ACK: //upgrade firmware
                        // A valid acknowledge triggers the next page; a rejected one ends the
                        // upload, since nothing else is sent.
                        if (this.ParseUpgradeResponse(data)) //move to next packet
                        {                            
                            this.SendUpgradeData();
                        }
                        break;

                    case (byte)PacketId.EVENT_RESP: //attention logs response
                        do
                        {
                            // Attention parses one record per call, and each nonzero result yields
                            // one log line.
                            parsedBytes = att.TryParse(ref data, startIndex);
                            startIndex += parsedBytes;

                            if (parsedBytes != 0)
                            {
                                AttQueue.Enqueue(att.CreateLogLine());
                            }
                        }
                        while (parsedBytes != 0);
                        break;

                    case (byte)PacketId.TEXT_RESP: //text logs response                        
                        // The total length from bytes 2-3 minus the 4-byte header gives the text
                        // size: a length of 24 leaves 20 bytes of text.
                        short length = BitConverter.ToInt16(data, 2);
                        length -= 4;
                        if (length > 0)
                        {
                            // Decoded with the system default code page and split on '\n'; empty
                            // pieces, such as the one after a trailing newline, are skipped.
                            string txt = System.Text.Encoding.Default.GetString(data, 4, length);
                            string[] lines = txt.Split('\n');
                            foreach (String line in lines)
                            {
                                if (line.Length > 0) //empty lines
                                {
                                    StatusQueue.Enqueue("[LOG]: " + line);
                                }
                            }
                        }
                        break;

                    default:
                        break;
                }
            }
            catch(Exception e)
            {
                // Any malformed packet is logged here instead of escaping to the serial event
                // thread.
                StatusQueue.Enqueue("[PROTO] Error parsing incoming data. " + Environment.NewLine + e.ToString());
            }
        }

        public void GetEventsFrom(uint timestamp)
        {
            byte[] data = new byte[12];
            data[0] = (byte)SerialProtocol.START_BYTE;
            data[1] = (byte)SerialProtocol.PacketId.GET_EVENT; 
            // BitConverter writes a 4-byte int at 2, so bytes 4 and 5 briefly hold its upper
            // bytes, and the payload written afterwards at 4 overwrites them. The length must fit
            // in 16 bits and must be written before the payload; the other builders below follow
            // the same order.
            BitConverter.GetBytes(12).CopyTo(data, 2);
            // Payload: the Id of the first register in the collection, then the timestamp; the
            // collection must not be empty.
            BitConverter.GetBytes(collection[0].Id).CopyTo(data, 4);
            BitConverter.GetBytes(timestamp).CopyTo(data, 8);
            SerCom.SendData(data);
        }

        public void GetTextLog()
        {
            byte[] data = new byte[8];
            data[0] = (byte)SerialProtocol.START_BYTE;
            data[1] = (byte)SerialProtocol.PacketId.GET_TEXT;
            // An 8-byte packet whose bytes 4-7 are the upper bytes of the length, all zero.
            BitConverter.GetBytes(data.Length).CopyTo(data, 2);
            SerCom.SendData(data);
        }

        public void ReadSingleReg(int index)
        {
            byte[] regReq = collection[index].GetReadRequest();
            // Header plus one 4-byte Id, always 8 bytes.
            byte[] data = new byte[regReq.Length + 4];
            data[0] = (byte)SerialProtocol.START_BYTE;
            data[1] = (byte)SerialProtocol.PacketId.READ_REG;
            BitConverter.GetBytes(regReq.Length + 4).CopyTo(data, 2);
            regReq.CopyTo(data, 4);
            SerCom.SendData(data);
            
        }

        public void WriteSingleReg(int index)
        {
            byte[] regReq = collection[index].GetWriteRequest();
            byte[] data = new byte[regReq.Length + 4];
            // An empty write request means the register is not writable or its value could not be
            // converted, so no packet goes out.
            if (regReq.Length != 0)
            {
                data[0] = (byte)SerialProtocol.START_BYTE;
                data[1] = (byte)SerialProtocol.PacketId.WRITE_REG;
                BitConverter.GetBytes(regReq.Length + 4).CopyTo(data, 2);
                regReq.CopyTo(data, 4);
                SerCom.SendData(data);
            }
        }

        /// <summary>
        /// Names are compared case-insensitively with FullName, which has the form Category_Name.
        /// </summary>
        public void ReadRegs(string[] names)
        {   
            // Example: 3 names give 4 + 12 = 16 bytes.
            byte[] data = new byte[4 + 4 * names.Length];  

            data[0] = (byte)SerialProtocol.START_BYTE;
            data[1] = (byte)SerialProtocol.PacketId.READ_REG;
            BitConverter.GetBytes(4 + 4 * names.Length).CopyTo(data, 2);

            for (int i = 0; i < names.Length; i++)
            {
                RegItem reg = collection.FirstOrDefault(a => a.FullName.Equals(names[i], StringComparison.OrdinalIgnoreCase));
                // An unknown name is replaced by the first register, so every slot holds an Id and
                // the length stays as computed; the collection must then be non-empty.
                if (reg == null)
                {
                    //read first regiser as dummy request/reponse
                    reg = collection.First();
                }
                
                reg.GetReadRequest().CopyTo(data, 4 + i * 4);
            }

            SerCom.SendData(data);
        }

        public void ReadAllRegisters()
        {
            // Example: 100 registers give a 404-byte packet.
            byte[] data = new byte[collection.Count * 4 + 4];

            data[0] = (byte)SerialProtocol.START_BYTE;
            data[1] = (byte)SerialProtocol.PacketId.READ_REG;
            BitConverter.GetBytes(collection.Count * 4 + 4).CopyTo(data, 2);

            for (int i = 0; i < collection.Count; i++)
            {
                collection[i].GetReadRequest().CopyTo(data, 4 + i * 4);
            }

            SerCom.SendData(data);
        }

        public void WriteAllRegisters()
        {
            // Scratch buffer for the concatenated write records; together they must fit in 10000
            // bytes or CopyTo throws.
            byte[] regReq = new byte[10000];
            int startPos = 0;
            foreach (RegItem item in collection)
            {
                // Registers that are not writable or cannot be converted return empty arrays and
                // add nothing; if all of them do, a header-only packet is still sent.
                byte[] tmp = item.GetWriteRequest();
                tmp.CopyTo(regReq, startPos);
                startPos += tmp.Length;
            }

            byte[] data = new byte[startPos + 4];
            data[0] = (byte)SerialProtocol.START_BYTE;
            data[1] = (byte)SerialProtocol.PacketId.WRITE_REG;
            BitConverter.GetBytes(startPos + 4).CopyTo(data, 2);

            Buffer.BlockCopy(regReq, 0, data, 4, startPos);
            
            SerCom.SendData(data);
        }

        public void WriteSerialNumber(int sn)
        {
            // A fixed 20-byte write with two 8-byte records in the Id-then-value form that
            // GetWriteRequest produces; the second record's value is sn.
            byte[] data = new byte[20];

            data[0] = (byte)SerialProtocol.START_BYTE;
            data[1] = (byte)SerialProtocol.PacketId.WRITE_REG;
            BitConverter.GetBytes(20).CopyTo(data, 2);
            BitConverter.GetBytes(0x9000152).CopyTo(data, 4);
            BitConverter.GetBytes(0x0457).CopyTo(data, 8);
            BitConverter.GetBytes(0x02000112).CopyTo(data, 12);
            BitConverter.GetBytes(sn).CopyTo(data, 16);                       //Serial

            SerCom.SendData(data);
        }



        /// <summary>
        /// Loads a firmware image into binArray, zero-padded to whole pages, logs its header fields
        /// and resets lastOffset so sending restarts at 0.
        /// </summary>
        public void ReadBinaryFile(string filename)
        {
            try
            {
                FileStream fin = new FileStream(filename, FileMode.Open);
                this.dataLength = (int)fin.Length;
                // Example: for 5000 bytes, 5000 % 1024 = 904, so pad is 120, dataLength is 5120
                // and there are 5 pages.
                if ((this.dataLength % SerialProtocol.DEFAULT_PAGE_SIZE) != 0)
                {
                    int pad = SerialProtocol.DEFAULT_PAGE_SIZE - ((int)fin.Length % SerialProtocol.DEFAULT_PAGE_SIZE);
                    this.dataLength += pad;
                }
                binArray = new byte[this.dataLength];
                fin.Read(binArray, 0, (int)fin.Length);
                fin.Close();

                // Version and build date are read from the first 8 bytes of the second page and
                // shown in hex.
                uint ver = BitConverter.ToUInt32(binArray, SerialProtocol.DEFAULT_PAGE_SIZE);
                uint date = BitConverter.ToUInt32(binArray, (SerialProtocol.DEFAULT_PAGE_SIZE + 4));
                double pages = (double)this.dataLength / (double)SerialProtocol.DEFAULT_PAGE_SIZE;
                int totalpages = (int)Math.Ceiling(pages);
                this.lastOffset = 0;
                string txt = "[PROTO] Image loaded: version = " + ver.ToString("X") + ", build date = " + date.ToString("X") + ", name = " + filename + ", size = " + this.dataLength.ToString() + " B, " + "page length = " + SerialProtocol.DEFAULT_PAGE_SIZE.ToString() + " B" + ", number of pages = " + totalpages.ToString() + ".";
                StatusQueue.Enqueue(txt);
            }
            catch (Exception e)
            {
                StatusQueue.Enqueue("[PROTO] Error reading binary file" + Environment.NewLine + e.ToString());
            }
        }

        /// <summary>
        /// Call this before a new upload; it also clears ackSent, without which the final empty
        /// packet would not be sent again.
        /// </summary>
        public void ResetUpgradeFirmware()
        {
            lastOffset = 0;
            pendingOffset = 0;
            ackSent = 0;
        }

        /// <summary>
        /// Sends the page at lastOffset and records the offset the device's acknowledge must
        /// report. It does nothing when no image is loaded or once lastOffset reaches dataLength.
        /// </summary>
        public void SendUpgradeData()
        {
            if ((dataLength != 0) && (lastOffset != dataLength))
            {
                // dataLength is a multiple of 1024, so count is a full page. Example: with
                // dataLength 5120 and lastOffset 4096, count is 1024, the packet is 1032 bytes and
                // pendingOffset becomes 5120.
                int count = Math.Min(SerialProtocol.DEFAULT_PAGE_SIZE, this.dataLength - this.lastOffset);
                byte[] packet = new byte[8 + count];
                packet[0] = (byte)SerialProtocol.START_BYTE;
                packet[1] = (byte)PacketId.FW_UPG_SEND;
                // Length at 2, then the page offset at 4 overwrites the spill-over bytes of the
                // length, and the page data goes from 8.
                BitConverter.GetBytes(packet.Length).CopyTo(packet, 2);
                BitConverter.GetBytes(this.lastOffset).CopyTo(packet, 4);                
                Array.Copy(binArray, this.lastOffset, packet, 8, count);
                SerCom.SendData(packet);

                pendingOffset = lastOffset + count;

                if (this.lastOffset == 0)
                {
                    StatusQueue.Enqueue("[PROTO] First page of firmware upgrade has been sent");
                }
            }
        }

        /// <summary>
        /// Accepts an acknowledge only when its length is 12, its offset equals pendingOffset and
        /// its flash status is 0. On success lastOffset moves to the acknowledged offset; on
        /// failure both offsets reset to 0.
        /// </summary>
        private bool ParseUpgradeResponse(byte[] packet)
        {
            bool success = false;
            string reason = "Unknown";
            // Bytes 12 and 0 at positions 2-3 mean a 12-byte packet.
            if ((packet[2] == 12) && (packet[3] == 0))
            {
                // Stored before the comparison, so a mismatch is reported with the device's value;
                // the failure path below then resets it.
                this.lastOffset = BitConverter.ToInt32(packet, 4);
                if (lastOffset == pendingOffset)
                {
                    int flashStatus = BitConverter.ToInt32(packet, 8);
                    // Status values other than 0, 1 and 2 keep the reason "Unknown".
                    switch (flashStatus)
                    {
                        case 0:
                            success = true;
                            break;
                        case 1:
                            reason = "Writing data to internal MCU flash is not allowed or the write attempt failed.";
                            break;
                        case 2:
                            reason = "Invalid length of the data to be written into flash";
                            break;
                    }
                }
                else
                {
                    reason = "Wrong offset, acknowledged " + this.lastOffset + ", expected " + this.pendingOffset;
                }
            }
            else
            {
                reason = "Wrong length of acknowledge packet";

            }

            if (!success)
            {
                StatusQueue.Enqueue("[PROTO] Error upgrading firmware. Reason: " + reason);
                lastOffset = 0;
                pendingOffset = 0;
            }
            else
            {
                // At the end of the image, the first acknowledge triggers an 8-byte FW_UPG_SEND
                // carrying only the final offset. pendingOffset still equals dataLength, so the
                // device's acknowledge of it also passes and logs the restart message;
                // SendUpgradeData does nothing after either one.
                if (lastOffset == dataLength)
                {
                    if (ackSent == 0) //send final ack
                    {
                        ackSent = 1;
                        StatusQueue.Enqueue("[PROTO] Firmware has been sent succesfully. ");
                        byte[] data = new byte[8];
                        data[0] = (byte)SerialProtocol.START_BYTE;
                        data[1] = (byte)PacketId.FW_UPG_SEND;
                        BitConverter.GetBytes(data.Length).CopyTo(data, 2);
                        BitConverter.GetBytes(lastOffset).CopyTo(data, 4);
                        SerCom.SendData(data);
                    }
                    else
                    {
                        StatusQueue.Enqueue("[PROTO] Firmware has been upgraded succesfully, device will restart.");
                    }
                }
            }
            return success;
        }

        public int GetUpgradeProgress()
        {
            if (dataLength != 0)
            {
                // Integer percent of the padded image acknowledged: 2048 of 5120 gives 40.
                return ((100 * lastOffset) / dataLength);
            }
            else
            {
                return 0;
            }
        }


    }

}

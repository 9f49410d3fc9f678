/*
 * Owns one serial port at 115200 baud and turns the raw byte stream into framed packets for a
 * parser callback. Incoming bytes collect in serialReceivedBuffer. Each packet begins with
 * SerialProtocol.START_BYTE and carries its total length in bytes 2 and 3, low byte first, and
 * each complete packet is handed to the ParseRegisterData delegate supplied to the constructor. An
 * incomplete trailing packet is moved to the front of the buffer and kept for the next
 * DataReceived event. Outgoing packets go through SendData, which reopens the port after write
 * failures up to three consecutive times, and status and error messages are queued in StatusQueue.
 */
using System.IO.Ports;
using System.Collections.Generic;
using Microsoft.Win32;
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace RalneRia
{
    public class SerialCommunication
    {
        const int USB_BUFFER_LENGTH = 100000;
        SerialPort serPort;
        ParseRegisterData parse;
        public LimitedQueue<string> StatusQueue = new LimitedQueue<string>(50);
        /// <summary>
        /// Tracks whether this class regards the port as open; OpenPort, ClosePort and SendData all
        /// check this flag instead of asking the port.
        /// </summary>
        public bool portOpened = false;
        /// <summary>
        /// showPortClosed is a countdown read by GetShowPortClosed, and writeErrors counts
        /// consecutive failed writes.
        /// </summary>
        int showPortClosed = 0, writeErrors = 0;

        private byte[] serialReceivedBuffer = new byte[USB_BUFFER_LENGTH];
        /// <summary>
        /// Between events the unparsed bytes sit at buffer[0..bytesTotal) and indexRead equals
        /// bytesTotal, so the next read appends after them.
        /// </summary>
        private int indexRead = 0, bytesRead = 0, bytesTotal = 0, lastPacketLength = 0;

        /// <summary>
        /// Receives one complete packet, start byte included.
        /// </summary>
        public delegate void ParseRegisterData(byte[] data);

        public SerialCommunication(ParseRegisterData parseReg)
        {
            serPort = new SerialPort();
            parse = parseReg;

            serPort.BaudRate = 115200;
            // SerialPort raises DataReceived on a worker thread, so the parse callback runs there
            // too.
            serPort.DataReceived += DataReceived;
            
            serPort.WriteBufferSize = 10000;
            serPort.ReadBufferSize = 10000;
            
            serPort.WriteTimeout = 5000;
            serPort.ReadTimeout = 5000;
        }

        /// <summary>
        /// Finds the COM port names of USB devices with the given vendor and product ids by walking
        /// HKLM\SYSTEM\CurrentControlSet\Enum, then keeps only the ports the system currently
        /// lists.
        /// </summary>
        public List<string> ComPortNames(String VID, String PID)
        {
            // The '.' matches any one character, such as the '&' in device keys. Example: VID
            // "1234" and PID "ABCD" match "VID_1234&PID_ABCD", case-insensitively and only at the
            // start of the key name.
            String pattern = String.Format("^VID_{0}.PID_{1}", VID, PID);
            Regex _rx = new Regex(pattern, RegexOptions.IgnoreCase);
            List<string> comports = new List<string>();
            RegistryKey rk = Registry.LocalMachine;
            RegistryKey enumKey = rk.OpenSubKey("SYSTEM\\CurrentControlSet\\Enum");
            foreach (string busName in enumKey.GetSubKeyNames())
            {
                RegistryKey busKey = enumKey.OpenSubKey(busName);
                foreach (string deviceName in busKey.GetSubKeyNames())
                {
                    if (_rx.Match(deviceName).Success)
                    {
                        RegistryKey deviceKey = busKey.OpenSubKey(deviceName);
                        foreach (string instanceName in deviceKey.GetSubKeyNames())
                        {
                            RegistryKey instanceKey = deviceKey.OpenSubKey(instanceName);
                            RegistryKey parametersKey = instanceKey.OpenSubKey("Device Parameters");
                            comports.Add((string)parametersKey.GetValue("PortName"));
                        }
                    }
                }

            }

            string[] ports = SerialPort.GetPortNames();
            // Instances without a PortName value add null, and those entries are removed here.
            comports.RemoveAll(item => item == null);

            // Intersect keeps GetPortNames order and drops duplicates, so a device registered
            // under several instances appears once, and ports not currently listed are left out.
            comports = ports.Intersect(comports).ToList();

            return comports;
        }

        public bool OpenPort(string portName)
        {
            // This local result shadows the field and is true only when this call opened the port;
            // an already open port returns false without being reopened.
            bool portOpened = false;
            if (!this.portOpened)
            {
                serPort.PortName = portName;
                try
                {
                    serPort.Open();
                    this.portOpened = true;
                    StatusQueue.Enqueue("[SERIAL] Com port opened " + portName);
                    portOpened = true;
                }
                catch(Exception e)
                {
                    StatusQueue.Enqueue("[SERIAL] Com port opening error using " + portName + Environment.NewLine + e.ToString());
                    this.portOpened = false;
                }
            }
            return portOpened;
        }

        public bool ClosePort()
        {
            bool portClosed = false;
            if (this.portOpened)
            {
                try
                {
                    serPort.DiscardInBuffer();
                    serPort.DiscardOutBuffer();
                    serPort.Close();
                    StatusQueue.Enqueue("[SERIAL] Com port closed " + serPort.PortName);
                    portClosed = true;
                }
                catch
                {
                    StatusQueue.Enqueue("[SERIAL] Com port closing error using " + serPort.PortName);
                }

            }
            // Cleared even when Close threw, so a later OpenPort will try again.
            this.portOpened = false;
            return portClosed;
        }

        public void SendData(byte[] data)
        {
            if (portOpened)
            {
                try
                {
                    serPort.Write(data,0,data.Length);
                    // A successful write resets the consecutive error count.
                    writeErrors = 0;
                }
                catch (Exception e)
                {
                    // A failure closes the port and, for the first three consecutive errors, tries
                    // to reopen the same port; the failed data is not resent. On the fourth error
                    // the port stays closed, later SendData calls do nothing, and the countdown
                    // read by GetShowPortClosed is started.
                    ClosePort();
                    if (writeErrors < 3)
                    {
                        OpenPort(serPort.PortName);
                        writeErrors++;
                        StatusQueue.Enqueue("[SERIAL] Error sending data " + serPort.PortName + Environment.NewLine + e.ToString());
                    }
                    else
                    {
                        showPortClosed = 10;
                    }
                    
                }
            }
        }

        public int GetShowPortClosed()
        {
            // Decrements before returning, so after being set to 10 it returns 9, 8 and so on down
            // to 0 on successive calls, then stays at 0.
            if (showPortClosed > 0) { showPortClosed--; }
            return showPortClosed;
        }        

        /// <summary>
        /// Walks the buffer from indexRead and dispatches every complete packet. It stops at the
        /// first incomplete packet or when GetPacketLength returns 0. After a partial packet,
        /// indexRead is the number of bytes moved to the front; after consuming everything it is
        /// reset to 0.
        /// </summary>
        private void ParseReceivedData()
        {
            while (true)
            {
                lastPacketLength = GetPacketLength(ref serialReceivedBuffer, ref indexRead, bytesTotal);
                if (lastPacketLength != 0)
                {
                    // When the whole packet is present, it is copied into its own array for the
                    // callback and the index advances past it.
                    if (bytesTotal - indexRead >= lastPacketLength)
                    {
                        byte[] data = new byte[lastPacketLength];
                        Buffer.BlockCopy(serialReceivedBuffer, indexRead, data, 0, lastPacketLength);
                        parse(data);
                        indexRead += lastPacketLength; //move reading index
                    }
                    else //skip last packet, since not enough data is received
                    {
                        // For a partial packet, its bytes are shifted to the buffer start so the
                        // next read appends after them. Example: with bytesTotal 30 and a 16-byte
                        // packet starting at 20, 10 bytes move to 0..9 and indexRead becomes 10.
                        int remainingBytes = bytesTotal - indexRead;
                        Buffer.BlockCopy(serialReceivedBuffer, indexRead, serialReceivedBuffer, 0, remainingBytes);
                        indexRead = remainingBytes;
                        break;
                    }
                }
                else
                {
                    break;
                }

                //no more bytes to read
                if (indexRead == bytesTotal)
                {
                    // Buffer fully consumed: indexRead 0 makes DataReceived set bytesTotal to 0.
                    indexRead = 0;
                    break;
                }
            }
        }

        /// <summary>
        /// Advances indexRead to the next START_BYTE and returns the packet length stored after it.
        /// It returns 0 when no start byte is found before the last byte. It returns 4 when fewer
        /// than 4 bytes follow the start byte, so the caller treats the packet as incomplete and
        /// keeps it.
        /// </summary>
        int GetPacketLength(ref byte[] data, ref int indexRead, int bytesTotal)
        {
            
            ushort length = 0;
            int failCounter = 0, failFlag = 0;
            while (data[indexRead] != SerialProtocol.START_BYTE)
            {
                indexRead++;
                failCounter++;
                if (indexRead >= bytesTotal - 1) //we are too close to the end of received bytes
                {
                    ++indexRead;
                    failCounter++;
                    failFlag = 1;
                    break;
                }
            }

            if (failFlag == 1)
            {
                length = 0;
            }
            else if (bytesTotal - indexRead >= 4) //we can read length -- LITTLE ENDIAN
            {
                // Bytes 2 and 3 hold the length low byte first: 0x0C, 0x00 gives 12.
                length = (ushort)(256 * data[indexRead + 3] + data[indexRead + 2]);
            }
            else
            {
                length = 4;
            }

            // Bytes skipped before the start byte are reported with their count.
            if (failCounter != 0)
            {
                StatusQueue.Enqueue("[SERIAL] Header parsing error, flushing receive buffer of " + failCounter.ToString() + " unparsed data.");
            }

            return length;
        }

        /// <summary>
        /// Appends the waiting bytes to the buffer at indexRead, which holds the count of bytes
        /// kept from earlier events.
        /// </summary>
        private void DataReceived(object sender, SerialDataReceivedEventArgs e)
        {     
            SerialPort port = (SerialPort)sender;

            try
            {
                bytesRead = port.Read(serialReceivedBuffer, indexRead, port.BytesToRead);
            }
            catch(Exception ex)
            {
                StatusQueue.Enqueue("[SERIAL] Error receiving data" + serPort.PortName + Environment.NewLine + ex.ToString());
            }

            bytesTotal += bytesRead;
            // Parsing waits until at least 4 bytes are buffered, enough for the start byte, id and
            // length.
            if (bytesTotal >= 4)
            {
                indexRead = 0;
                ParseReceivedData();

                // The leftover partial packet now starts at 0, so its length becomes the new
                // total.
                bytesTotal = indexRead; //remaining data from last read are order from the beggining (and indexRead = 0)
            }
            else
            {
                // With too little to parse, the next read appends right after these bytes.
                indexRead = bytesTotal;
            }
        }

    }

}

/*
 * Models one device register for data binding and JSON storage, and converts its value to and from
 * the byte records exchanged over the serial link. Each record is a 4-byte register Id followed by
 * a payload whose size comes from SerialProtocol.REG_LENGTH, indexed by the low four bits of the
 * Id. Decoded device data enters through the static TryParse, which writes Value, and Value in
 * turn overwrites NewValue, the user-editable copy. GetWriteRequest encodes NewValue according to
 * VarType, clamps it to Min and Max, and returns an empty array whenever nothing should be sent.
 * Value, NewValue, EnumStr, IsVisible and ForceWrite raise PropertyChanged, and the other
 * properties do not.
 */
using System;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Net;
using System.Text;
using System.Globalization;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;


namespace RalneRia
{
    public class RegItem : INotifyPropertyChanged
    {
        string category;
        string name;
        string label;
        ValType varType;
        string description;
        string description2;
        AccessType access;
        /// <summary>
        /// Last value read from the device or loaded, as text in the format TryParse produces for
        /// VarType.
        /// </summary>
        string value;
        /// <summary>
        /// Pending value edited by the user; GetWriteRequest encodes this one, not value.
        /// </summary>
        string newValue;
        string reset;
        /// <summary>
        /// Min and Max both 0 mean no clamping; if either is nonzero, both bounds are applied in
        /// GetWriteRequest.
        /// </summary>
        double min;
        double max;
        string[] enumStr;
        uint id;
        /// <summary>
        /// EnumStr and EnumValue are parallel arrays: the label at index i names the device code at
        /// the same index, and both lookups loop over EnumValue's length.
        /// </summary>
        int[] enumVal;
        bool isVisible = true;
        bool configUser = false;
        int forceWrite;
        /// <summary>
        /// Cached Category + "_" + Name, built only in the Name setter.
        /// </summary>
        string fullName;
        string units;

        public event PropertyChangedEventHandler PropertyChanged;

        public RegItem()
        {
            
        }

        public string Category
        {
            get { return category; }
            set { category = value; }
        }

        public string Name
        {
            get { return name; }
            set
            {
                // fullName is built from whatever category holds now, so Category must be set
                // before Name, and changing Category later leaves FullName stale. Example:
                // category "NET" and name "IP" give "NET_IP".
                name = value;
                fullName = category + "_" + name;
            }
        }

        public string Label
        {
            get { return label; }
            set { label = value;  }

        }

        public uint Id
        {
            get { return id; }
            set { id = value; }

        }

        /// <summary>
        /// Serialized as the enum member name rather than its number.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public ValType VarType
        {
            get { return varType; }
            set { varType = value; }
        }

        [JsonConverter(typeof(StringEnumConverter))]
        public AccessType Access
        {
            get { return access; }
            set { access = value; }
        }

        public string Description
        {
            get { return description; }
            set { description = value; }
        }

        public string Description2
        {
            get { return description2; }
            set { description2 = value; }
        }


        public string Value
        {
            get { return value; }
            set
            {
                if (this.value != value)
                {
                    this.value = value;
                    OnPropertyChanged("Value");
                }
                // Runs even when the value is unchanged, so on every set any pending edit in
                // NewValue is replaced by the device or loaded value.
                NewValue = value;
            }
        }

        public string NewValue
        {
            get { return newValue; }
            set
            {
                if (newValue != value)
                {
                    newValue = value;
                    OnPropertyChanged("NewValue");
                }
            }
        }

        public string[] EnumStr
        {
            get { return enumStr; }
            set
            {
                // Notifies on every set, even when the same array is assigned again.
                enumStr = value;
                OnPropertyChanged("EnumStr");
            }
        }

        public int[] EnumValue
        {
            get { return enumVal; }
            set { enumVal = value; }
        }


        public string Reset
        {
            get { return reset; }
            set { reset = value; }
        }

        public double Min
        {
            get { return min; }
            set { min = value; }
        }

        public double Max
        {
            get { return max; }
            set { max = value; }
        }

        public string Units
        {
            get { return units; }
            set { units = value; }
        }

        public bool IsVisible
        {
            get { return isVisible; }
            set
            {
                if (isVisible != value)
                {
                    isVisible = value;
                    OnPropertyChanged("IsVisible");
                }
            }
        }

        public bool ConfigUser
        {
            get { return configUser; }
            set { configUser = value; }
        }

        [JsonIgnore]
        public int ForceWrite
        {
            get { return forceWrite; }
            // Raises PropertyChanged on every assignment, including the same number.
            set { forceWrite = value; OnPropertyChanged("ForceWrite"); }
        }

        [JsonIgnore]
        public bool ShowCombo
        {
            // Exactly one of ShowCombo and ShowText is true, chosen by whether VarType is ENUM;
            // both are derived and kept out of JSON.
            get { return (varType == ValType.ENUM); }
        }

        [JsonIgnore]
        public bool ShowText
        {
            get { return (varType != ValType.ENUM); }
        }

        [JsonIgnore]
        public string FullName
        {
            get
            {
                return fullName;
            }
        }

        [JsonIgnore]
        public double Number
        {
            get
            {
                // Parses the current Value with en-US rules, so the decimal separator is a dot;
                // unparsable or null text yields 0. Example: "3.25" gives 3.25, and "3,25" gives
                // 0.
                double tmp = 0.0;
                CultureInfo provider = new CultureInfo("en-US");
                double.TryParse(value, NumberStyles.Float, provider, out tmp);
                return tmp;    
            }
        }

        public byte[] GetReadRequest()
        {
            // A read request is just the 4-byte Id in host byte order; ReadRegs and
            // ReadAllRegisters place these side by side.
            return BitConverter.GetBytes(Id);
        }

        /// <summary>
        /// Builds one write record, the Id followed by nBytes of payload, from NewValue. It returns
        /// an empty array for registers other than RW or RWF, for input that cannot be converted,
        /// and for a payload shorter than the register size, so callers can skip it by length.
        /// </summary>
        public byte[] GetWriteRequest()
        {
            byte[] header = Array.Empty<byte>(), request = Array.Empty<byte>();
            int startPos = 0;
            if (access == AccessType.RW || access == AccessType.RWF)
            {
                // Payload size is 2^(Id & 15) bytes. Example: an Id ending in hex 2 gives
                // REG_LENGTH[2] = 4, so header is 8 bytes.
                int nBytes = SerialProtocol.REG_LENGTH[Id & 15];
                header = new byte[4 + nBytes];
                BitConverter.GetBytes(Id).CopyTo(header, startPos);
                startPos += 4;
                try
                {
                    
                    switch (varType)
                    {
                        case ValType.BIN:
                            // BIN text is hexadecimal: "1A" becomes 26.
                            UInt32 tmpbin = Convert.ToUInt32(newValue, 16);
                            // Example with Min 0 and Max 100: "FF" parses to 255 and is clamped to
                            // 100.
                            if ((min != 0) || (max != 0))
                            {
                                tmpbin = Math.Min(tmpbin, (UInt32)max);
                                tmpbin = Math.Max(tmpbin, (UInt32)min);
                            }
                            request = BitConverter.GetBytes(tmpbin);                        
                            break;
                        case ValType.IP:
                            // Gives four address bytes for IPv4 and sixteen for IPv6; the result
                            // must hold at least nBytes or the record is dropped below.
                            request = IPAddress.Parse(newValue).GetAddressBytes();
                            break;
                        case ValType.FLOAT:
                            // A comma decimal separator is accepted by turning it into a dot
                            // before parsing with en-US rules: "2,5" gives 2.5.
                            float tmpfloat = Convert.ToSingle(newValue.Replace(",", "."), new CultureInfo("en-US"));
                            
                            if ((min != 0) || (max != 0))
                            {
                                tmpfloat = Math.Min(tmpfloat, (float)max);
                                tmpfloat = Math.Max(tmpfloat, (float)min);
                            }
                            
                            request = BitConverter.GetBytes(tmpfloat);
                            break;
                        case ValType.ENUM:
                            // Maps the label to its code. If no label matches, request stays empty
                            // and the record is dropped; with duplicate labels the last match
                            // wins.
                            for (int i = 0; i < enumVal.Length; i++)
                            {
                                if (enumStr[i] == newValue)
                                {
                                    request = BitConverter.GetBytes((uint)enumVal[i]);
                                }
                            }
                            break;
                        case ValType.STRING:
                            // The payload is the ASCII bytes, and nBytes shrinks to the text
                            // length so a short string passes the check below. The header keeps
                            // its original size, with zero bytes after the text. An empty string
                            // makes nBytes 0 and drops the record.
                            request = Encoding.ASCII.GetBytes(newValue);
                            nBytes = Math.Min(nBytes, request.Length);
                            break;
                        default: //INT
                            // The default branch covers INT: decimal text is parsed as unsigned,
                            // so a negative number throws and is handled by the catch.
                            UInt32 tmpint = Convert.ToUInt32(newValue);
                            if ((min != 0) || (max != 0))
                            {
                                tmpint = Math.Min(tmpint, (UInt32)max);
                                tmpint = Math.Max(tmpint, (UInt32)min);
                            }
                            request = BitConverter.GetBytes(tmpint);
                            break;
                    }
                }
                catch
                {
                    // Any parse or format failure marks the record as not sendable by setting
                    // nBytes to 0.
                    nBytes = 0;
                }

                // Only the first nBytes of request are copied, so for registers smaller than 4
                // bytes the leading bytes of the value are kept. Example: value 5 on a 1-byte
                // register sends the single byte 05 on a little-endian host.
                if (request.Length < nBytes || nBytes == 0)
                {
                    header = Array.Empty<byte>();
                }
                else
                {
                    Array.Copy(request, 0, header, startPos, nBytes);
                }
            }
            
            return header;
        }


        /// <summary>
        /// Decodes one record starting at index into the matching register's Value. It returns the
        /// bytes consumed (4 + payload size), or 0 when the header or payload is not fully present,
        /// which ends the caller's loop.
        /// </summary>
        public static int TryParse(ref byte[] data, int index, ObservableCollection<RegItem> collection)
        {
            int parsedBytes = 0;
            RegItem reg;
            
            // Needs the 4-byte Id plus at least one payload byte; every register size in
            // REG_LENGTH is at least one byte.
            if (data.Length - index > 4) //4-byte header
            {
                UInt32 regId = BitConverter.ToUInt32(data, index);
                index += 4; //shift the data pointer
                
                int nBytes = SerialProtocol.REG_LENGTH[regId & 15];
                // A fresh item stands in when no register has this Id, so the record is still
                // decoded and stepped over but its value goes nowhere.
                reg = new RegItem();
                foreach (RegItem r in collection)
                {
                    if (r.Id == regId)
                    {
                        reg = r;
                        break;
                    }
                }

                if (data.Length - index >= nBytes)
                {
                    // The buffer holds at least 4 bytes, zero-filled past nBytes, so the 32-bit
                    // and float reads below work for 1- and 2-byte registers. Example: a 1-byte
                    // payload 07 becomes 07 00 00 00, and an INT register reads 7 on a
                    // little-endian host.
                    byte[] value = new byte[Math.Max(nBytes, 4)];
                    Array.Copy(data, index, value, 0, nBytes);
                    switch (reg.varType)
                    {
                        case ValType.BIN:
                            // Formatted as 8 uppercase hex digits, so 255 gives "000000FF", which
                            // the BIN branch of GetWriteRequest parses back.
                            reg.Value = BitConverter.ToUInt32(value, 0).ToString("X8");
                            break;
                        case ValType.IP:
                            // IPAddress accepts only 4 or 16 bytes; other sizes throw to the
                            // caller.
                            reg.Value = (new IPAddress(value)).ToString();
                            break;
                        case ValType.FLOAT:
                            // Uses en-US with at least one decimal: 2 gives "2.0", and 0.125 gives
                            // "0.125".
                            reg.Value = string.Format(new CultureInfo("en-US"), "{0:0.0#####}", BitConverter.ToSingle(value, 0));
                            break;
                        case ValType.ENUM:
                            // A code with no matching entry leaves Value unchanged.
                            for (int i = 0; i < reg.enumVal.Length; i++)
                            {
                                if (reg.enumVal[i] == (int)BitConverter.ToUInt32(value, 0))
                                {
                                    reg.Value = reg.enumStr[i];
                                }
                            }
                            break;
                        case ValType.STRING:
                            // Trailing NUL padding is trimmed.
                            reg.Value = Encoding.ASCII.GetString(value).TrimEnd('\0');
                            break;
                        default: //INT
                            reg.Value = BitConverter.ToUInt32(value, 0).ToString();
                            break;
                    }
                    // The consumed length lets the caller step to the next record: a 4-byte
                    // register consumes 8 bytes.
                    parsedBytes = nBytes + 4;
                }
            }
            
            return parsedBytes;
        }

        public void ToggleVisibility()
        {
            IsVisible = !IsVisible;
        }

        private void MinMaxBounds()
        {

        }

        protected void OnPropertyChanged(string name)
        {
            // Copying the delegate first means an unsubscribe between the null check and the call
            // cannot cause a null invocation.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

    }

}

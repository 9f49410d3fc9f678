/*
 * Owns the register list shared with SerialProtocol and links it to the device, the log and JSON
 * files. Each register added to Collection gets a PropertyChanged handler, so a changed NewValue
 * or a ForceWrite notice sends that register to the device by index. A background thread drains
 * three status queues into a timestamped log file and StatusOut. Definitions load and save as
 * JSON, a language file can overlay labels, and ShowDebug and ShowAll switch between a fixed
 * subset and the last loaded file.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Converters;

namespace RalneRia
{
    public class RegCollection : INotifyPropertyChanged
    {
        public ObservableCollection<RegItem> Collection;
        /// <summary>
        /// Receives graph data from SerialProtocol through GraphNewData; it must be assigned before
        /// that callback fires.
        /// </summary>
        public GraphSeries GraphMy;
        public SerialProtocol SerPro;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Each keeps at most 50 lines, dropping the oldest; StatusIn feeds the log thread and
        /// StatusOut holds lines already written.
        /// </summary>
        public LimitedQueue<string> StatusIn = new LimitedQueue<string>(50);
        public LimitedQueue<string> StatusOut = new LimitedQueue<string>(50);      

        protected static Thread threadStatusMiner;
        public string LogFileName;
        static FileStream outputFileStream;

        private string LastJsonFile;
        /// <summary>
        /// FullName values kept by ShowDebug; they must match exactly, including case.
        /// </summary>
        private string[] Debug = new string[] {"SYS_TIMESTAMP","SYS_TASK_CONTROL","FACT_SERIAL_NUMBER","FIRM_REVISION","COM_PASSWORD_ADMIN","COM_LOGIN_RESULT",
            "KP_RPM","KP_KEY_LEVEL_BASE","OSC_SOURCE","DBG_MB_ERRORS","DBG_RPM_AVERAGE","DBG_KP_FREE_MEAN",
            "CH1_SUPPLY","CH1_EXC_OUTPUT_MAGN","CH1_VALUE_DC","CH1_VALUE_RMS","CH2_SUPPLY","CH2_EXC_OUTPUT_MAGN","CH2_VALUE_DC","CH2_VALUE_RMS","CUR1_VALUE_MANUAL","CUR2_VALUE_MANUAL","CUR3_VALUE_MANUAL","CUR4_VALUE_MANUAL",
            "DO1_MODE","DO2_MODE","DO3_MODE","DO4_MODE","DO5_MODE","DO6_MODE","DBG_DIN_AVG_1","DBG_DIN_AVG_2","DBG_DIN_AVG_3","DBG_DIN_AVG_4"};

        public RegCollection()
        {
            this.Collection = new ObservableCollection<RegItem>();
            // Passed by ref so SerialProtocol works on the same collection the handlers watch, and
            // a register's index means the same in both.
            this.SerPro = new SerialProtocol(ref this.Collection);
            this.SerPro.SetGraphCallback(GraphNewData);

            LoadCollection();
            StatusMinerInit();
        }

        private void GraphNewData(double[] data)
        {
            GraphMy.DisplaySeries(data);
        }

        private void LoadCollection()
        {
            // Hooked before any register is added, so every later Add attaches
            // MyColl_PropertyChanged to the new item.
            this.Collection.CollectionChanged += this.MyColl_CollectionChanged;
        }

        private void StatusMinerInit()
        {
            string folder = @"Log";

            if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);

            // The name is fixed at construction, so one file collects all lines of this run.
            LogFileName = folder + "/" + DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss") + "-log.txt";

            threadStatusMiner = new Thread(StatusMiner);
            // A background thread, so its endless loop does not keep the process alive.
            threadStatusMiner.IsBackground = true;
            threadStatusMiner.Start();
        }

        private void StatusMiner()
        {
            while (true)
            {
                string line = null;               

                // Checked in this order, one line per pass: StatusIn is emptied before either
                // protocol queue is read, and the thread sleeps 50 ms only when all three are
                // empty.
                if (StatusIn.Count > 0)
                {
                    StatusIn.TryDequeue(out line);
                }
                else if (this.SerPro.SerCom.StatusQueue.Count > 0)
                {
                    this.SerPro.SerCom.StatusQueue.TryDequeue(out line);
                }
                else if (this.SerPro.StatusQueue.Count > 0)
                {
                    this.SerPro.StatusQueue.TryDequeue(out line);
                }

                if (line == null)
                {
                    Thread.Sleep(50);
                }
                else
                {
                    // Opened and closed for each line, so every entry is on disk as soon as it is
                    // written.
                    outputFileStream = new FileStream(LogFileName, FileMode.Append);
                    // Trailing CR and LF are stripped and one Environment.NewLine added, so each
                    // entry ends with exactly one line break.
                    string thisLine = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + line.TrimEnd(new char[] { '\r', '\n' }) + Environment.NewLine;

                    StatusOut.Enqueue(thisLine);

                    byte[] arr = System.Text.Encoding.Default.GetBytes(thisLine);
                    outputFileStream.Write(arr, 0, arr.Length);
                    outputFileStream.Close();
                }

            }
        }

        public void StoreToJson(string fileName)
        {
            JsonSerializer serializer = new JsonSerializer();
            serializer.Converters.Add(new JavaScriptDateTimeConverter());
            serializer.NullValueHandling = NullValueHandling.Ignore;

            try
            {
                using (StreamWriter sw = new StreamWriter(fileName))
                using (JsonWriter writer = new JsonTextWriter(sw))
                {
                    serializer.Formatting = Formatting.Indented;

                    // serialize object directly into file stream
                    serializer.Serialize(writer, this.Collection);
                }
            }
            catch (Exception ex)
            {
                // Failures go to StatusIn and so into the log file instead of being thrown.
                this.StatusIn.Enqueue("[SYSTEM] Error writing register definition to JSON file " + fileName + "." + ex.ToString());
            }
        }

        public void LoadFromJson(string fileName)
        {
            JsonSerializer serializer = new JsonSerializer();
            serializer.NullValueHandling = NullValueHandling.Ignore;

            try
            {
                using (StreamReader sr = new StreamReader(fileName))
                using (JsonReader reader = new JsonTextReader(sr))
                {
                    // Clear runs only after the file opened: a missing file leaves the collection
                    // unchanged, while a parse failure leaves it empty.
                    this.Collection.Clear();

                    List<RegItem> myColl = serializer.Deserialize<List<RegItem>>(reader);
                    foreach(RegItem reg in myColl)
                    {
                        // NewValue is set before Add, while no handler is attached yet, so loading
                        // sends no writes to the device.
                        reg.NewValue = reg.Value;
                        this.Collection.Add(reg);
                    }
                }
            }
            catch (Exception ex)
            {
                this.StatusIn.Enqueue("[SYSTEM] Error reading register definition from JSON file " + fileName + "." + ex.ToString());
            }

            // Recorded even when loading failed; ShowAll rereads this file.
            LastJsonFile = fileName;
        }

        public void ResetValuesToDefault()
        {
            foreach (RegItem reg in this.Collection)
            {    
                // Value is set first, so when NewValue changes it already matches Value and the
                // handler sends nothing.
                reg.Value = reg.Reset;
                reg.NewValue = reg.Reset;
            }
        }

        public void LoadLanguageFromJson(string fileName)
        {
            JsonSerializer serializer = new JsonSerializer();
            serializer.NullValueHandling = NullValueHandling.Ignore;

            try
            {
                // Deserialize sideload
                using (StreamReader sr = new StreamReader(fileName))
                using (JsonReader reader = new JsonTextReader(sr))
                {
                    List<RegItem> myColl = serializer.Deserialize<List<RegItem>>(reader);
                    foreach (RegItem reg in myColl)
                    {
                        // Matched by Id; only Label, Description and EnumStr are copied, and
                        // entries with no matching Id are skipped.
                        RegItem local = this.Collection.FirstOrDefault(a => a.Id.Equals(reg.Id));
                        if(local != null)
                        {
                            local.Label = reg.Label;
                            local.Description = reg.Description;
                            local.EnumStr = reg.EnumStr;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                this.StatusIn.Enqueue("[SYSTEM] Error reading register definition from JSON file " + fileName + "." + ex.ToString());
            }
        }

        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        void MyColl_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // A NewValue change writes only when it differs from Value by string comparison; a
            // ForceWrite change writes unconditionally.
            if (e.PropertyName == "NewValue")
            {
                RegItem regitem = (RegItem)sender;

                // If value changed locally - write to DAV
                if(regitem.Value != regitem.NewValue)
                {
                    // SerialProtocol addresses the register by its position in the shared
                    // collection.
                    int index = this.Collection.IndexOf(regitem);
                    this.SerPro.WriteSingleReg(index);   
                }
            }

            if(e.PropertyName == "ForceWrite")
            {
                RegItem regitem = (RegItem)sender;
                int index = this.Collection.IndexOf(regitem);
                this.SerPro.WriteSingleReg(index);
            }
        }

        void MyColl_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
                foreach (RegItem obj in e.NewItems) obj.PropertyChanged += MyColl_PropertyChanged;
            if (e.OldItems != null)
                foreach (RegItem obj in e.OldItems) obj.PropertyChanged -= MyColl_PropertyChanged;
        }

        public RegItem GetItem(string name)
        {
            // Case-insensitive match on FullName; an unknown name returns the first register
            // instead of null, and an empty collection makes First throw.
            RegItem result = this.Collection.FirstOrDefault(a => a.FullName.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (result == null)
            {
                result = this.Collection.First(); 
            }

            return result;
        }

        public void ShowAll()
        {
            // Restores the full list by rereading the file, so values come from the file rather
            // than from what was shown before.
            this.LoadFromJson(this.LastJsonFile);
        }

        public void ShowDebug()
        {
            // Contains compares exactly and case-sensitively, unlike GetItem.
            IList<RegItem> result = this.Collection.Where(a => this.Debug.Contains(a.FullName)).ToList();
            foreach (RegItem reg in this.Collection) reg.PropertyChanged -= MyColl_PropertyChanged; // Clear reports no OldItems
            this.Collection.Clear();

            // Re-adding attaches handlers again through CollectionChanged, so only the debug
            // registers stay wired to the device.
            foreach (RegItem reg in result)
            {
                this.Collection.Add(reg);
            }
        }
    }
}

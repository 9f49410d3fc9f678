/*
 * Drives four live charts from device registers on a DispatcherTimer. Each Update tick plots the
 * register values currently held in the shared RegCollection, then asks the serial protocol to
 * read those registers again, so plotted values come from a read requested on an earlier tick.
 * Source selects which registers feed which chart. Start must be called after Period, Points and
 * Source are set, since it applies the interval, titles and window length; Stop only halts the
 * timer.
 */
using LiveCharts.Wpf;
using System;
using System.Windows.Threading;

namespace RalneRia
{
    public class GraphLogic
    {
        /// <summary>
        /// Tick interval in milliseconds; the same amount is added to timeElapsed on each tick.
        /// </summary>
        public int Period;
        /// <summary>
        /// Points are added on every tick, but charts are redrawn only after this many milliseconds
        /// have accumulated.
        /// </summary>
        public int PeriodVisual = 500;
        public int Points;
        public bool IsEnabled { get; set; }
        public string Source { get; set; }

        private int timeElapsed = 0;
        /// <summary>
        /// Value string of ch1_count from the previous tick; an unchanged count means no new
        /// result, so nothing is plotted for CH sources.
        /// </summary>
        private string prevCount;

        private readonly DispatcherTimer timer = new DispatcherTimer();
        private GraphSeries gr1, gr2, gr3, gr4;
        RegCollection regs;

        /// <summary>
        /// Each GraphSeries binds itself to its chart; the register collection is kept for reading
        /// values and for reaching SerPro.
        /// </summary>
        public GraphLogic(ref CartesianChart graph1, ref CartesianChart graph2, ref CartesianChart graph3, ref CartesianChart graph4, ref RegCollection registers)
        {
            gr1 = new GraphSeries(ref graph1);
            gr2 = new GraphSeries(ref graph2);
            gr3 = new GraphSeries(ref graph3);
            gr4 = new GraphSeries(ref graph4);

            regs = registers;

            timer.Tick += new EventHandler(Update);
        }

        public void Update(object sender, EventArgs e)
        {
            // For sources beginning with CH, gr3 and gr4 always get kp_rpm and
            // ch1_exc_samples_total, even when Source matches no case below.
            if (Source.Substring(0, 2) == "CH")
            {
                if (regs.GetItem("ch1_count").Value != prevCount)
                {
                    switch (Source)
                    {
                        case "CH1_EXCENTRICITY":
                            gr1.AddPoint(regs.GetItem("ch1_exc_result_real").Number);
                            gr2.AddPoint(regs.GetItem("ch1_exc_result_imag").Number);
                            break;
                        case "CH2_EXCENTRICITY":
                            gr1.AddPoint(regs.GetItem("ch2_exc_result_real").Number);
                            gr2.AddPoint(regs.GetItem("ch2_exc_result_imag").Number);
                            break;
                        case "CH1_CH2_REAL":
                            gr1.AddPoint(regs.GetItem("ch1_exc_result_real").Number);
                            gr2.AddPoint(regs.GetItem("ch2_exc_result_real").Number);
                            break;
                        case "CH1_CH2_IMAG":
                            gr1.AddPoint(regs.GetItem("ch1_exc_result_imag").Number);
                            gr2.AddPoint(regs.GetItem("ch2_exc_result_imag").Number);
                            break;
                        case "CH1_CH2_MAGN":
                            gr1.AddPoint(regs.GetItem("ch1_exc_output_magn").Number);
                            gr2.AddPoint(regs.GetItem("ch2_exc_output_magn").Number);
                            break;
                    }

                    gr3.AddPoint(regs.GetItem("kp_rpm").Number);
                    gr4.AddPoint(regs.GetItem("ch1_exc_samples_total").Number);
                }

                // Stored after the comparison so the next tick compares against this tick's count.
                prevCount = regs.GetItem("ch1_count").Value;

                // Infinite loop read registers
                regs.SerPro.ReadRegs(new string[] { "ch1_exc_result_real", "ch1_exc_result_imag", "ch1_exc_output_magn", "ch1_count", "ch2_exc_result_real", "ch2_exc_result_imag", "ch2_exc_output_magn", "kp_rpm", "ch1_exc_samples_total" });
            }
            else
            {    
                switch (Source)
                {
                    case "NX_DISPL":
                        gr1.AddPoint(regs.GetItem("ch1_display_temp").Number);
                        gr2.AddPoint(regs.GetItem("ch1_display_humid").Number);
                        gr3.AddPoint(regs.GetItem("ch2_display_temp").Number);
                        gr4.AddPoint(regs.GetItem("ch2_display_humid").Number);
                        // Infinite loop read registers
                        regs.SerPro.ReadRegs(new string[] { "ch1_display_temp","ch1_display_humid", "ch2_display_temp", "ch2_display_humid" });
                        break;

                    case "NX_WATER_CH2":
                        gr1.AddPoint(regs.GetItem("ch2_temper_set").Number);
                        gr2.AddPoint(regs.GetItem("ch2_temper_measured").Number);
                        gr3.AddPoint(regs.GetItem("wat_value_2_low").Number);
                        gr4.AddPoint(regs.GetItem("wat_value_2_high").Number);
                        // Infinite loop read registers
                        regs.SerPro.ReadRegs(new string[] { "ch2_temper_set", "ch2_temper_measured", "wat_value_2_low", "wat_value_2_high" });
                        break;
                }     
            }


            // Example: Period 100 and PeriodVisual 500 redraw on every fifth tick; with Period 300
            // the sum reaches 600 on the second tick and resets to 0, so redraws come every 600
            // ms.
            timeElapsed += Period;

            if (timeElapsed >= PeriodVisual)
            {
                gr1.Update();
                gr2.Update();
                gr3.Update();
                gr4.Update();
                timeElapsed = 0;
            }
        }

        public void Start()
        {
            timer.Interval = TimeSpan.FromMilliseconds(Period);
            timer.IsEnabled = true;

            // Lengths are zeroed before ClearSeries so each series restarts empty instead of
            // filled with zeros, then set to Points below so AddPoint keeps a sliding window of
            // that many values.
            gr1.Length = 0;
            gr2.Length = 0;
            gr3.Length = 0;
            gr4.Length = 0;

            // Init metrics
            gr3.ClearSeries("SPEED [rpm] ___");
            gr4.ClearSeries("DEBUG [---] ___");

            switch (Source)
            {
                case "CH1_EXCENTRICITY":
                    gr1.ClearSeries("EXC CH1 - Real");
                    gr2.ClearSeries("EXC CH1 - Imag");
                    break;
                case "CH2_EXCENTRICITY":
                    gr1.ClearSeries("EXC CH2 - Real");
                    gr2.ClearSeries("EXC CH2 - Imag");
                    break;
                case "CH1_CH2_REAL":
                    gr1.ClearSeries("EXC CH1 - Real");
                    gr2.ClearSeries("EXC CH2 - Real");
                    break;
                case "CH1_CH2_IMAG":
                    gr1.ClearSeries("EXC CH1 - Imag");
                    gr2.ClearSeries("EXC CH2 - Imag");
                    break;
                case "CH1_CH2_MAGN":
                    gr1.ClearSeries("EXC CH1 - Magn");
                    gr2.ClearSeries("EXC CH2 - Magn");
                    break;
                case "NX_DISPL":
                    gr1.ClearSeries("Disp 1 - temper");
                    gr2.ClearSeries("Disp 1 - humid");
                    gr3.ClearSeries("Disp 2 - temper");
                    gr4.ClearSeries("Disp 2 - humid");
                    break;
                case "NX_WATER_CH2":
                    gr1.ClearSeries("CH2 - temper set");
                    gr2.ClearSeries("CH2 - temper meas");
                    gr3.ClearSeries("CH2 - water low");
                    gr4.ClearSeries("CH2 - water high");
                    break;
            }

            gr1.Length = Points;
            gr2.Length = Points;
            gr3.Length = Points;
            gr4.Length = Points;
        }

        public void Stop()
        {
            // Series keep their data until the next Start clears them.
            timer.IsEnabled = false;
        }

        public void OscilCapture()
        {
            // RegCollection writes a register whenever a ForceWrite change is reported; GetItem
            // returns the first register if osc_start is not found.
            RegItem regi = regs.GetItem("osc_start");
            regi.NewValue = "1";
            regi.ForceWrite = 1;
        }
    }
}

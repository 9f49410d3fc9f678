/*
 * Holds one line series for a chart and controls when its data reaches the screen. The constructor
 * binds the chart's Series to this object's Series property. AddPoint and DisplaySeries change
 * only the Values collection and set a flag. Update hands Values to the series only when that flag
 * is set, so the caller sets the redraw rate.
 */
using LiveCharts;
using LiveCharts.Wpf;
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace RalneRia
{
    public class GraphSeries : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public SeriesCollection Series { get; set; }
        /// <summary>
        /// Window size: AddPoint drops the oldest value once the count exceeds it; it also sizes
        /// the zero-filled array ClearSeries starts from.
        /// </summary>
        public int Length = 1024;

        double[] chart;        
        bool update;
        IChartValues Values;

        public GraphSeries(ref CartesianChart graph)
        {
            this.Series = new SeriesCollection();
            
            Binding myBinding = new Binding("Series");
            myBinding.Source = this;
            graph.SetBinding(CartesianChart.SeriesProperty, myBinding);

            chart = new double[Length];
            Values = new ChartValues<double>(chart);

            var series1 = new LineSeries
            {
                Title = "Serie ",
                Values = Values,
                Fill = Brushes.Transparent,
                LineSmoothness = 0,
                PointGeometry = null
            };

            this.Series.Add(series1);
        }

        public void ClearSeries(string Title)
        {
            chart = new double[Length];
            Values = new ChartValues<double>(chart);

            this.Series.Clear();

            var series1 = new LineSeries
            {
                Title = Title,
                Values = Values,
                Fill = Brushes.Transparent,
                LineSmoothness = 0,
                PointGeometry = null
            };

            this.Series.Add(series1);
        }

        public void AddPoint(double value)
        {
            // Example: with Length 3 holding a, b, c, AddPoint(d) gives a, b, c, d and then
            // removes a.
            Values.Add(value);
            if (Values.Count > Length)
            {
                Values.RemoveAt(0);
            }
            update = true;
        }

        public void DisplaySeries(double[] packet)
        {
            // Replaces the whole data set; it reaches the chart only at the next Update.
            this.chart = packet;
            update = true;

            Values = new ChartValues<double>(chart);
        }

        public void Update()
        {
            if (update)
            {
                update = false;
                this.Series[0].Values = Values;
            }
        }

        protected void OnPropertyChanged(string name)
        {
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

    }
}

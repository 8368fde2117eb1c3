using CefSharp;
using BrireTo.SelmeVex.G4.Utilities;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.MetaData;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Threading.Tasks;
namespace BrireTo.SelmeVex.G4.Core
{
    /// <summary>
    /// Chart Series
    /// </summary>
    public class ChartSeries
    {
        //see https://api.highcharts.com/highstock/series for options
        public string type { get; set; }//'line','scatter','spline','arearange',' Available types: area, areaspline, arearange
        /// <summary>
        /// Series name, also used as the label in the chart.
        /// </summary>
        public string name { get; set; }
        public bool visible { get; set; }
        public int unitType{ get; set; } // Pascal 0 or Decibel 1
        public string units { get; set; } // xx
    }

    public class AudioEntry
    {
        /// <summary>
        /// Index into G4.Parser.AudioEntries for the end
        /// </summary>
        public int index { get; set; }

        /// <summary>
        /// The audio starting time in seconds relative to the first whole second.
        /// </summary>
        public double start { get; set; }

        /// <summary>
        /// a negative number *audio ended before entry->time of measurement
        /// or
        /// a positive number: *audio ended after entry->time of measurement.
        /// </summary>
        public double end { get; set; }

        /// <summary>
        /// -1, 0, 1
        /// </summary>
        public int cause { get; set; }
    }

    /// <summary>
    /// A gap on the chart's time axis from "from" to "to".
    /// </summary>
    public class ChartBreaks
    {
        /// <summary>
        /// The start time
        /// </summary>
        public double from { get; set; }

        /// <summary>
        /// The end time
        /// </summary>
        public double to { get; set; }

        /// <summary>
        /// The break size
        /// </summary>
        public double breakSize { get; set; }

        /// <summary>
        /// Create a new instance
        /// </summary>
        public ChartBreaks(double f, double t, double size)
        {
            // A reversed range becomes one unit wide starting at f, for example (10, 4) gives 10
            // to 11.
            if (f > t)
                t = f + 1;

            this.from = f;
            this.to = t;
            this.breakSize = size;
        }
    }

    /// <summary>
    /// Object shared with the embedded chart page: the page calls its public methods to hand over
    /// edit bands, comments, chart HTML and height, and the app listens to its events.
    /// </summary>
    public class HtmlChartsBridge
    {
        private string _requestImageScript;
        private TaskCompletionSource<JObject> _receiver;

        public ChartSeries[] chartSeries { get; set; }
        public ChartBreaks[] chartBreaks { get; set; }

        /// <summary>
        /// Kept out of JSON so the browser control is not serialized along with the chart data.
        /// </summary>
        [JsonIgnore]
        public LDChromiumWebBrowser CefBrowser { get; set; }

        public double Height { get; private set; }

        public void AddEditBand(string editBandJson)
        {
            // Bad JSON from the page is caught so the call from the page never fails; nothing is
            // raised and the exception text is dropped.
            try
            {
                // Deserialize the JSON string into an EditBandInfo object.
                EditBandInfo editBandInfo = JsonConvert.DeserializeObject<EditBandInfo>(editBandJson);
                // A null result, for example from the JSON literal null, is still passed on to
                // listeners.
                RaiseProcessEditBandEvent(editBandInfo);
            }
            catch (Exception ex)
            {
                ex.ToFullExceptionString();
            }
        }

        /// <summary>
        /// Adds a comment from the graph
        /// </summary>
        /// <param name="commentJson">The comment json.</param>
        public void AddCommentFromGraph(string commentJson)
        {
            // Same handling as edit bands: parse failures are swallowed and no event is raised.
            try
            {
                // Deserialize the JSON string into a MarkerInfo object.
                MarkerInfo commentInfo = JsonConvert.DeserializeObject<MarkerInfo>(commentJson);

                RaiseProcessCommentEvent(commentInfo);
            }
            catch (Exception ex)
            {
                ex.ToFullExceptionString();
            }
        }

        public event EventHandler<EditBandEventArgs> EditBandChanged;
        public event EventHandler<CommentEventArgs> CommentChanged;
        public event EventHandler<EventArgs> GenerateReportHandler;
        public event EventHandler<BrowserHeightNeedsChangedEventArgs> HeightChanged;

        private void RaiseProcessEditBandEvent(EditBandInfo p)
        {
            EventHandler<EditBandEventArgs> handler = EditBandChanged;
            // Sender is null, so handlers cannot tell which bridge raised the event.
            if (null != handler) handler(null, new EditBandEventArgs(p));
        }

        private void RaiseProcessCommentEvent(MarkerInfo p)
        {
            EventHandler<CommentEventArgs> handler = CommentChanged;
            if (null != handler) handler(null, new CommentEventArgs(p));
        }

        /// <summary>
        /// Stores the script that asks the page for chart HTML; GetCharts does nothing until this
        /// is set.
        /// </summary>
        public void Connect(string script)
        {
            _requestImageScript = script;
        }

        /// <summary>
        /// Only one request can be pending at a time: each call replaces the receiver, so an
        /// earlier task is never completed. The task finishes only when the page calls SendCharts.
        /// </summary>
        public Task<JObject> GetCharts()
        {
            _receiver = new TaskCompletionSource<JObject>();

            if (!string.IsNullOrEmpty(_requestImageScript))
            {
                // The script has to run on the browser's UI thread; from any other thread the call
                // re-enters itself through the dispatcher.
                if (this.CefBrowser?.Dispatcher?.CheckAccess() == true)
                {
                    // If the browser is not ready, the task is still returned but stays pending
                    // until SendCharts is called.
                    if (this.CefBrowser.IsBrowserInitialized && this.CefBrowser.CanExecuteJavascriptInMainFrame)
                    {
                        LDChromiumWebBrowser result = this.CefBrowser;
                        if (result == null)
                            return _receiver.Task;

                        result.ExecuteScriptAsync(_requestImageScript);
                    }
                }
                else
                {
                    // The re-entered call makes a second receiver, and the task returned from this
                    // call is that new one.
                    this.CefBrowser?.Dispatcher?.Invoke(GetCharts);
                }
            }

            return _receiver.Task;
        }

        public void SendCharts(string html)
        {
            // A call with no request pending is ignored. Clearing the receiver stops a second
            // SendCharts from completing the same task twice.
            _receiver?.SetResult(new JObject() { { "html", html} });
            _receiver = null; // clear receiver
        }

        public void GenerateReport()
        {
            if (GenerateReportHandler != null) GenerateReportHandler(this, new EventArgs());
        }

        /// <summary>
        /// Stores the height before raising the event, so handlers that read Height get the new
        /// value.
        /// </summary>
        public void SetChartsHeight(double height)
        {
            this.Height = height;
            HeightChanged?.Invoke(this, new BrowserHeightNeedsChangedEventArgs(height));
        }
    }
}

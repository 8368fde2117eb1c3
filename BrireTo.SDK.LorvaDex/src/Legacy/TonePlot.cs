using System.Collections.Generic;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// Tone Plot is a class that holds the x-axis (frequency)
    /// and y-axis (level) values for a "tone plot". This class
    /// is used for three types of plots, regression lines, 
    /// critical bands, and center frequencies which is the 
    /// table tone, classification tone, and user tone mark.
    /// </summary>
    public class TonePlot
    {
        /// <summary>
        /// The lists are stored by reference, not copied, so later changes made by the caller show
        /// through this plot.
        /// </summary>
        public TonePlot(IList<float> frqs, IList<float> vals)
        {
            Frqs = frqs;
            Vals = vals;
        }
        
        
        /// <summary>
        /// Leaves both lists null, so readers must check them before use.
        /// </summary>
        public TonePlot()
        {
            Frqs = null;
            Vals = null;
        }


        public IList<float> Frqs { get; set; }
        public IList<float> Vals { get; set; }
    }


    /// <summary>
    /// ToneMetrics holds the tone plots used to display tone in a
    /// graphical user interface (gui). The Regression Line, Critical Band,
    /// and the Center Frequency plots are passed as a group.
    /// </summary>
    public class ToneMetrics
    {
        /// <summary>
        /// No constructor sets these, so any of the three plots may be null.
        /// </summary>
        public TonePlot CritBand { get; set; }
        public TonePlot RegLine { get; set; }
        public TonePlot CenterFrq { get; set; }
    }
}

/*
 * A note attached to a point in time. The constructor copies its timestamp into originalTimeStamp,
 * which only this class can set, while timeStamp stays open to change.
 */
using System;

#pragma warning disable 1591
namespace BrireTo.SDK.LorvaDex.Legacy
{
    public class MeterAnnotation
    {
        public DateTime originalTimeStamp { get; private set; }
        public DateTime timeStamp { get; set; }
        public string noteText { get; set; }
        public AnnotationTypes type { get; set; }

        /// <summary>
        /// The first call sets the text, and later calls join with a newline, so "a" then "b" gives
        /// "a\nb".
        /// </summary>
        public void Append(string text)
        {
            if (this.noteText == null)
                this.noteText = text;
            else
                this.noteText = this.noteText + "\n" + text;
        }

        public MeterAnnotation() { } 

        public MeterAnnotation(DateTime _timeStamp, AnnotationTypes _type = AnnotationTypes.MeterNote)
        {
            this.timeStamp = _timeStamp;
            this.originalTimeStamp = _timeStamp;
            this.noteText = null;
            this.type = _type;
        }
    }
}

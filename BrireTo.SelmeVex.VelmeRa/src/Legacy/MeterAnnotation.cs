/*
 * Holds a note with its type and an editable timestamp, and keeps the construction time apart so
 * moving the note does not lose it.
 */
using System;

namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
    public class MeterAnnotation
    {
        public DateTime originalTimeStamp { get; private set; }
        public DateTime timeStamp { get; set; }
        public string noteText { get; set; }
        public AnnotationTypes type { get; set; }

        public void Append(string text)
        {
            // On a null note the text simply becomes the note; otherwise lines are joined with \n,
            // so "a" then "b" gives "a\nb".
            if (noteText == null)
            {
                noteText = text;
                return;
            }
            noteText = noteText + "\n" + text;
        }

        public MeterAnnotation() { }

        public MeterAnnotation(DateTime _timeStamp,
            AnnotationTypes _type = AnnotationTypes.MeterNote)
        {
            timeStamp = _timeStamp;
            // originalTimeStamp is set only here, so the parameterless constructor leaves it at
            // default(DateTime).
            originalTimeStamp = _timeStamp;
            noteText = null;
            type = _type;
        }
    }
}

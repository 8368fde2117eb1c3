/*
 * Holds one edit band as mutable values: an id, an action, integer begin and end positions each
 * paired with a long time value, a float offset, a Prev set of the same fields, and a last-band
 * flag. Constructors set only the current fields, so the Prev fields and the flag keep their type
 * defaults until assigned. No property checks its value, so Begin may exceed End.
 */
using System;

using JsonSerializer = Newtonsoft.Json.JsonSerializer;
using JToken = Newtonsoft.Json.Linq.JToken;
using JObject = Newtonsoft.Json.Linq.JObject;
using JArray = Newtonsoft.Json.Linq.JArray;
using JValue = Newtonsoft.Json.Linq.JValue;
using Formatting = Newtonsoft.Json.Formatting;

using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;

using LimitationDescriptor = System.Tuple<int, float, int, float, float>;

namespace BrireTo.SDK.LorvaDex.MetaData
{
    public class EditBandInfo : IEditBandInfo
    {
        //
        // Member Variables
        //
        private int _id;

        private EditBandAction _action;
        private EditBandAction _prevAction;

        private int _begin;
        private int _end;
        private int _prevBegin;
        private int _prevEnd;

        private float _offset;
        private float _prevOffset;

        /// <summary>
        /// Stays false unless set, since no constructor assigns it.
        /// </summary>
        private bool _lastBand;


        public int Id
        {
            get => _id;
            set => _id = value;
        }

        public EditBandAction Action
        {
            get => _action;
            set => _action = value;
        }
        public EditBandAction PrevAction
        {
            get => _prevAction;
            set => _prevAction = value;
        }

        public int Begin
        { 
            get => _begin;    
            set => _begin = value;
        }

        public long BeginTime { get; set; }

        public int End 
        { 
            get => _end;    
            set => _end = value;
        }

        public long EndTime { get; set; }

        public int PrevBegin  
        { 
                get => _prevBegin;    
                set => _prevBegin = value;
        }

        public long PrevBeginTime { get; set; }

        public int PrevEnd
        {
            get => _prevEnd;
            set => _prevEnd = value;
        }

        public long PrevEndTime { get; set; }

        public float Offset
        {
            get => _offset;
            set => _offset = value;
        }

        public float PrevOffset
        {
            get => _prevOffset;
            set => _prevOffset = value;
        }

        public bool LastBand 
        {
            get => _lastBand;    
            set => _lastBand = value;
        }




        /// <summary>
        /// Default band has id 0, action Offset, all positions and times 0, and offset 0f.
        /// </summary>
        public EditBandInfo() :
            this(0, EditBandAction.Offset, 0, 0, 0, 0, 0f)
        {
            // Nothing more to do
        }

        /// <summary>
        /// Copies only the current fields of src. Its Prev values and LastBand are not carried
        /// over, so copying a band with PrevBegin 5 gives PrevBegin 0. A null src throws when its
        /// members are read.
        /// </summary>
        public EditBandInfo(EditBandInfo src) :
            this(src.Id, src.Action, src.Begin, src.BeginTime, src.End, src.EndTime, src.Offset)
        {
            // Nothing more to do
        }


        /// <summary>
        /// Assigns backing fields and time properties directly. PrevAction is left at the enum's
        /// zero value.
        /// </summary>
        public EditBandInfo(int id, EditBandAction action, int begin, long beginTime, int end, long endTime, float offset)
        {
            _id       = id;
            _action   = action;

            _begin    = begin;
            BeginTime = beginTime;

            _end      = end;  
            EndTime   = endTime;

            _offset   = offset;
        }



    }
}

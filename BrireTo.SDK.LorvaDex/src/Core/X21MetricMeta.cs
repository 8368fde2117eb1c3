/*
 * Describes one column of metric data: its header, id, units, position, width in columns and value
 * type, plus whether it is a metric, linear or adjustable. Column, ColumnCount, MetricListIndex,
 * Adjustable and DataType can change after construction; the rest are fixed.
 */
using BrireTo.SDK.LorvaDex.Legacy;
using System;

namespace BrireTo.SDK.LorvaDex.Core
{
    public class X21MetricMeta
    {
        public uint Length { get; }
        public uint Column { get; set; }
        public string Header { get; }
        public bool IsMetric { get; }
        public MetricId Id { get; }
        public bool IsLinear { get; }
        public string Units { get; }
        /// <summary>
        /// Stays -1 until a caller assigns a list position.
        /// </summary>
        public int MetricListIndex { get; set; } = -1;
        public uint ColumnCount { get; set; }
        public bool Adjustable { get; set; } = false;
        public Type DataType { get; set; }

        public X21MetricMeta(uint length, uint column, string header, MetricId id, bool isMetric, bool isLinear, string units, bool adjustable, Type dataType = null, uint columnCount = 1) {
            Length = length;
            Column = column;
            Header = header;
            Id = id;
            IsMetric = isMetric;
            IsLinear = isLinear;
            Units = units;
            ColumnCount = columnCount;
            //if dataType is null, then set default dataType and if given one is present, then that one will be setup   
            DataType = dataType ?? (isMetric ? typeof(float) : typeof(string));
            Adjustable = adjustable;
        }

        public override string ToString() {
            // For example, header LAeq at column 3 with IsMetric true gives "LAeq @ 3 : True".
            return $"{Header} @ {Column} : {IsMetric}";
        }
    }
}

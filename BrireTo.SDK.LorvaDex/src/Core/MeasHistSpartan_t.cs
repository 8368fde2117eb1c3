/*
 * Lays out a measurement-history record as an outer header and footer around three blocks:
 * any-data, Ln data and 48-bin octave-band data, each with its own header and footer. The struct
 * can be built from MeasHistSpartanV2_t by copying every public field of that type by name,
 * through reflection, into a boxed instance.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Net.Http.Headers;
using System.Reactive;
using System.Reactive.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using DynamicData;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using Newtonsoft.Json.Linq;
using ReactiveUI;
using static BrireTo.SDK.LorvaDex.Core.SpartanConvert;
using System.Collections.Immutable;


namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// History of measurement processes such as ANY data and Sound Recording.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    [Serializable]
    public unsafe struct MeasHistSpartan_t : ISupportByteArrayConversion
    {
        /// <summary>
        /// Sequential layout with Pack = 4 keeps the fields in declaration order, so this order
        /// must follow the record's block order.
        /// </summary>
        public BlockHeaderSpartan_t measRecordHeader;

        public BlockHeaderSpartan_t measAnyDataHeader;
        public MeasAnyDataSpartan_t measAnyData;
        public BlockFooterSpartan_t measAnyDataFooter;

        public BlockHeaderSpartan_t measLnDataHeader;
        public LnDataSpartan_t measLnData;
        public BlockFooterSpartan_t measLnDataFooter;

        public BlockHeaderSpartan_t measObaDataHeader;
        public ObaData48Bins_t measObaData;
        public BlockFooterSpartan_t measObaDataFooter;

        public BlockFooterSpartan_t measRecordFooter;

        /// <summary>
        /// Each public field of MeasHistSpartanV2_t must have a field with the same name here, or
        /// GetField returns null and the copy throws.
        /// </summary>
        public static explicit operator MeasHistSpartan_t(MeasHistSpartanV2_t v)
        {
            var a = (object)v;
            var b = (object)new MeasHistSpartan_t();

            var adt = typeof(MeasHistSpartanV2_t);
            var bdt = typeof(MeasHistSpartan_t);

            foreach (var fi in adt.GetFields())
            {
                bdt.GetField(fi.Name).SetValue(b, fi.GetValue(a));
            }

            return (MeasHistSpartan_t)b;
        }

    }
}

/*
 * A 196-byte header laid out at the offsets its comments give: three 4-byte identifiers, a serial
 * string, start and end words and a runtime, then fixed-width text fields, an options word, six
 * count-first-last triples, and a trailing long name.
 */
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy;

/// <summary>
/// The struct has no StructLayout attribute; as a struct it gets sequential layout, and the offset
/// comments depend on that.
/// </summary>
public struct DataFileHeader_t : ISupportByteArrayConversion
{
    public int length;                                              // +0
    public int ver;                                                 // +4
    public uint IDtag;                                              // +8
    /// <summary>
    /// With the default one-byte characters each ByValTStr field takes exactly SizeConst bytes and
    /// is null-terminated when marshalled, so serialnum keeps at most 11 characters and spans
    /// offsets 12 to 23.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 12)] public string serialnum;  // +12
    public uint began;                                              // +24
    public uint ended;                                              // +28
    public float runtime;                                           // +32
    /// <summary>
    /// name, title, model and version sit back to back at 13, 31, 11 and 11 bytes, ending at offset
    /// 102 with no padding, because text bytes need no alignment.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 13)] public string name;       // +36
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 31)] public string title;      // +49
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 11)] public string model;      // +80
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 11)] public string version;    // +91
    /// <summary>
    /// pad takes offsets 102 and 103, so options lands on the 4-byte boundary at 104; widening any
    /// earlier string moves every later offset.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 2)] public string pad;         // +102
    public uint options;                                            // +104
    /// <summary>
    /// Six triples follow, each a num, first and last uint, for logs, voice, msmt, excd, timehist
    /// and audio. At 12 bytes each they fill offsets 108 to 179.
    /// </summary>
    public uint numlogs;                                            // +108
    public uint firstlog;                                           // +112
    public uint lastlog;                                            // +116
    public uint numvoice;                                           // +120
    public uint firstvoice;                                         // +124
    public uint lastvoice;                                          // +128
    public uint nummsmt;                                            // +132
    public uint firstmsmt;                                          // +136
    public uint lastmsmt;                                           // +140
    public uint numexcd;                                            // +144
    public uint firstexcd;                                          // +148
    public uint lastexcd;                                           // +152
    public uint numtimehist;                                        // +156
    public uint firsttimehist;                                      // +160
    public uint lasttimehist;                                       // +164
    public uint numaudio;                                           // +168
    public uint firstaudio;                                         // +172
    public uint lastaudio;                                          // +176
    /// <summary>
    /// longname ends the header at offset 196, a multiple of 4, so the marshalled size needs no
    /// trailing padding.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)] public string longname;  // +180
}

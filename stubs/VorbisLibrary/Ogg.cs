// Stand-in for the in-house VorbisLibrary wrapper of libogg (not in the tree, no registry serves it):
// Ogg page sync and packet assembly, written after the libogg calls of the same names.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace VorbisLibrary
{
    internal sealed class OggPage
    {
        public byte[] Header;
        public byte[] Body;
        public int HeaderType => Header[5];
        public long GranulePos => BitConverter.ToInt64(Header, 6);
        public int Serial => BitConverter.ToInt32(Header, 14);
    }

    internal sealed class OggPacketData
    {
        public byte[] Data;
        public bool Bos, Eos;
        public long GranulePos = -1;
        public long PacketNo;
    }

    internal sealed class SyncState
    {
        public List<byte> Buffer = new List<byte>();
        public OggPage LastPage;
    }

    internal sealed class StreamState
    {
        public int Serial;
        public List<byte> Partial = new List<byte>();
        public bool Dropping;
        public long PacketNo;
        public Queue<OggPacketData> Packets = new Queue<OggPacketData>();
        public OggPacketData LastOut;
    }

    internal static class Handles
    {
        public static IntPtr New(object o) => GCHandle.ToIntPtr(GCHandle.Alloc(o));
        public static T Get<T>(IntPtr h) where T : class => h == IntPtr.Zero ? null : (T)GCHandle.FromIntPtr(h).Target;
        public static void Free(ref IntPtr h)
        {
            if (h != IntPtr.Zero) GCHandle.FromIntPtr(h).Free();
            h = IntPtr.Zero;
        }
    }

    public static unsafe class Ogg
    {
        public static int ogg_sync_init(ogg_sync_state* oy) { oy->state = Handles.New(new SyncState()); return 0; }
        public static int ogg_sync_clear(ogg_sync_state* oy) { Handles.Free(ref oy->state); return 0; }

        public static int ogg_sync_reset(ogg_sync_state* oy)
        {
            var s = Handles.Get<SyncState>(oy->state);
            s.Buffer.Clear();
            s.LastPage = null;
            return 0;
        }

        /// <summary>Appends bytes to the sync buffer (libogg's ogg_sync_buffer and ogg_sync_wrote in one).</summary>
        public static int ogg_sync_write(ogg_sync_state* oy, byte[] data, int offset, int count)
        {
            var s = Handles.Get<SyncState>(oy->state);
            for (int i = 0; i < count; i++) s.Buffer.Add(data[offset + i]);
            return 0;
        }

        /// <summary>1: a whole page is in og; 0: more data is needed; negative: that many bytes were skipped to regain sync.</summary>
        public static int ogg_sync_pageout(ogg_sync_state* oy, ogg_page* og)
        {
            var s = Handles.Get<SyncState>(oy->state);
            var b = s.Buffer;
            int start = FindCapture(b, 0);
            if (start != 0)
            {
                int skip = start < 0 ? Math.Max(0, b.Count - 3) : start;
                if (skip == 0) return 0;
                b.RemoveRange(0, skip);
                // Returns minus the number of bytes skipped on each such call, where libogg's
                // ogg_sync_pageout returns -1 only once when sync is lost and keeps searching.
                return -skip;
            }
            if (b.Count < 27) return 0;
            int segs = b[26];
            if (b.Count < 27 + segs) return 0;
            int bodyLen = 0;
            for (int i = 0; i < segs; i++) bodyLen += b[27 + i];
            if (b.Count < 27 + segs + bodyLen) return 0;

            // No CRC or version check is made, so a damaged page is accepted, whereas libogg
            // checks the page checksum and skips past a page that fails it.
            var page = new OggPage
            {
                Header = b.GetRange(0, 27 + segs).ToArray(),
                Body = b.GetRange(27 + segs, bodyLen).ToArray(),
            };
            b.RemoveRange(0, 27 + segs + bodyLen);
            s.LastPage = page;
            og->owner = oy->state;
            return 1;
        }

        private static int FindCapture(List<byte> b, int from)
        {
            for (int i = from; i + 3 < b.Count; i++)
                if (b[i] == 'O' && b[i + 1] == 'g' && b[i + 2] == 'g' && b[i + 3] == 'S') return i;
            return -1;
        }

        private static OggPage Page(ogg_page* og) => Handles.Get<SyncState>(og->owner).LastPage;

        public static int ogg_page_serialno(ogg_page* og) => Page(og).Serial;
        public static long ogg_page_granulepos(ogg_page* og) => Page(og).GranulePos;
        public static int ogg_page_bos(ogg_page* og) => (Page(og).HeaderType & 2) != 0 ? 1 : 0;
        public static int ogg_page_eos(ogg_page* og) => (Page(og).HeaderType & 4) != 0 ? 1 : 0;
        public static int ogg_page_continued(ogg_page* og) => (Page(og).HeaderType & 1) != 0 ? 1 : 0;

        public static int ogg_stream_init(ogg_stream_state* os, int serialno)
        {
            os->state = Handles.New(new StreamState { Serial = serialno });
            return 0;
        }

        public static int ogg_stream_clear(ogg_stream_state* os) { Handles.Free(ref os->state); return 0; }

        /// <summary>
        /// PacketNo is not reset, so packet numbers keep counting after a reset, whereas libogg's
        /// ogg_stream_reset restarts them at zero.
        /// </summary>
        public static int ogg_stream_reset(ogg_stream_state* os)
        {
            var s = Handles.Get<StreamState>(os->state);
            s.Partial.Clear();
            s.Packets.Clear();
            s.LastOut = null;
            return 0;
        }

        /// <summary>Splits a page into packets by its lacing values; 0 on success, -1 if the page belongs to another stream.</summary>
        public static int ogg_stream_pagein(ogg_stream_state* os, ogg_page* og)
        {
            var s = Handles.Get<StreamState>(os->state);
            var page = Page(og);
            // The page sequence number is never read, so a lost page leaves no gap mark, whereas
            // libogg notes the gap and its ogg_stream_packetout then returns -1 once.
            if (page.Serial != s.Serial) return -1;

            // A continued page with no packet begun (start, or after a reset) starts with a fragment
            // that cannot be completed; an unfinished packet before an uncontinued page is lost.
            bool continued = (page.HeaderType & 1) != 0;
            if (continued && s.Partial.Count == 0) s.Dropping = true;
            else if (!continued) { s.Partial.Clear(); s.Dropping = false; }

            int segs = page.Header[26], pos = 0;
            OggPacketData last = null;
            bool first = true;
            for (int i = 0; i < segs; i++)
            {
                int len = page.Header[27 + i];
                if (!s.Dropping)
                    for (int j = 0; j < len; j++) s.Partial.Add(page.Body[pos + j]);
                pos += len;
                if (len < 255)
                {
                    if (!s.Dropping)
                    {
                        last = new OggPacketData
                        {
                            Data = s.Partial.ToArray(),
                            Bos = first && (page.HeaderType & 2) != 0,
                            PacketNo = s.PacketNo++,
                        };
                        s.Packets.Enqueue(last);
                        first = false;
                    }
                    s.Partial.Clear();
                    s.Dropping = false;
                }
            }
            if (last != null)
            {
                last.GranulePos = page.GranulePos;
                last.Eos = (page.HeaderType & 4) != 0;
            }
            return 0;
        }

        /// <summary>1: a packet is in op; 0: none is complete yet.</summary>
        public static int ogg_stream_packetout(ogg_stream_state* os, ogg_packet* op)
        {
            var s = Handles.Get<StreamState>(os->state);
            if (s.Packets.Count == 0) return 0;
            var p = s.LastOut = s.Packets.Dequeue();
            op->owner = os->state;
            op->bytes = p.Data.Length;
            op->b_o_s = p.Bos ? 1 : 0;
            op->e_o_s = p.Eos ? 1 : 0;
            op->granulepos = p.GranulePos;
            op->packetno = p.PacketNo;
            return 1;
        }

        internal static OggPacketData Packet(ogg_packet* op) => Handles.Get<StreamState>(op->owner).LastOut;
    }
}

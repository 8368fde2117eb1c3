// Stand-in for the in-house VorbisLibrary wrapper of libogg/libvorbis (not in the tree, no registry
// serves it): the state structs LDOggStream holds by pointer. Each holds a handle to managed state.
using System;

namespace VorbisLibrary
{
    public struct ogg_sync_state { internal IntPtr state; }
    public struct ogg_stream_state { internal IntPtr state; }

    /// <summary>The last page ogg_sync_pageout gave; valid until the next call on its sync state.</summary>
    public struct ogg_page { internal IntPtr owner; }

    /// <summary>The last packet ogg_stream_packetout gave; valid until the next call on its stream state.</summary>
    public struct ogg_packet
    {
        internal IntPtr owner;
        public int bytes;
        public int b_o_s;
        public int e_o_s;
        public long granulepos;
        public long packetno;
    }

    public struct vorbis_info
    {
        internal IntPtr state;
        public int version;
        public int channels;
        public int rate;
    }

    public struct vorbis_comment
    {
        internal IntPtr state;
        public int comments;
    }

    public struct vorbis_dsp_state { internal IntPtr state; }
    public struct vorbis_block { internal IntPtr state; }
}

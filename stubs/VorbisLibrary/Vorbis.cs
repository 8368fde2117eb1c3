// Stand-in for the in-house VorbisLibrary wrapper of libvorbis (not in the tree, no registry serves it):
// the header calls are read here, the audio packets are decoded by NVorbis's StreamDecoder.
using System;
using System.Collections.Generic;
using System.Text;
using NVorbis;
using NVorbis.Contracts;

namespace VorbisLibrary
{
    internal sealed class PacketBytes : DataPacket
    {
        private readonly byte[] _data;
        private int _pos;

        public PacketBytes(OggPacketData p)
        {
            _data = p.Data;
            GranulePosition = p.GranulePos >= 0 ? p.GranulePos : (long?)null;
            IsEndOfStream = p.Eos;
        }

        protected override int TotalBits => _data.Length * 8;
        protected override int ReadNextByte() => _pos < _data.Length ? _data[_pos++] : -1;

        public override void Reset()
        {
            _pos = 0;
            base.Reset();
        }
    }

    /// <summary>Feeds the packets handed in to NVorbis, in order, without seeking.</summary>
    internal sealed class PacketQueue : NVorbis.Contracts.IPacketProvider
    {
        public readonly Queue<IPacket> Packets = new Queue<IPacket>();
        public bool EndQueued;

        public bool CanSeek => false;
        public int StreamSerial { get; set; }
        public IPacket GetNextPacket() => Packets.Count > 0 ? Packets.Dequeue() : null;
        public IPacket PeekNextPacket() => Packets.Count > 0 ? Packets.Peek() : null;
        public long GetGranuleCount() => throw new NotSupportedException();
        public long SeekTo(long granulePos, int preRoll, GetPacketGranuleCount getPacketGranuleCount) => throw new NotSupportedException();
    }

    internal sealed class InfoState
    {
        public readonly List<OggPacketData> Headers = new List<OggPacketData>();
    }

    internal sealed class CommentState
    {
        public string Vendor;
        public readonly List<string> Comments = new List<string>();
    }

    internal sealed class DspState
    {
        public List<OggPacketData> Headers;
        public PacketQueue Queue;
        public StreamDecoder Decoder;
        public int Channels;
        public float[][] Pcm;
        public int PcmCount;
    }

    internal sealed class BlockState
    {
        public DspState Dsp;
        public OggPacketData Packet;
    }

    public static unsafe class Vorbis
    {
        public const int OV_EFAULT = -129;
        public const int OV_ENOTVORBIS = -132;
        public const int OV_EBADHEADER = -133;
        public const int OV_ENOTAUDIO = -135;

        // The smallest Vorbis block is 64 samples and every audio packet after the first gives half of
        // two overlapping blocks, so at least 32 samples.
        private const int MinSamplesPerPacket = 32;

        public static void vorbis_info_init(vorbis_info* vi)
        {
            *vi = default;
            vi->state = Handles.New(new InfoState());
        }

        public static void vorbis_info_clear(vorbis_info* vi) { Handles.Free(ref vi->state); }

        public static void vorbis_comment_init(vorbis_comment* vc)
        {
            *vc = default;
            vc->state = Handles.New(new CommentState());
        }

        public static void vorbis_comment_clear(vorbis_comment* vc) { Handles.Free(ref vc->state); }

        /// <summary>The user comments ("TAG=value"), as libvorbis's vc->user_comments.</summary>
        public static string[] vorbis_comment_user_comments(vorbis_comment* vc) =>
            Handles.Get<CommentState>(vc->state).Comments.ToArray();

        /// <summary>Reads one of the three header packets into vi (identification) or vc (comments).</summary>
        public static int vorbis_synthesis_headerin(vorbis_info* vi, vorbis_comment* vc, ogg_packet* op)
        {
            var p = Ogg.Packet(op);
            var d = p?.Data;
            if (d == null || d.Length < 7 || Encoding.ASCII.GetString(d, 1, 6) != "vorbis") return OV_ENOTVORBIS;
            var info = Handles.Get<InfoState>(vi->state);
            try
            {
                switch (d[0])
                {
                    case 1:
                        if (info.Headers.Count != 0 || p.Bos == false) return OV_EBADHEADER;
                        vi->version = BitConverter.ToInt32(d, 7);
                        vi->channels = d[11];
                        vi->rate = BitConverter.ToInt32(d, 12);
                        // Only version, channels and rate are checked here, while libvorbis also
                        // checks the two block sizes and the framing bit before it accepts the
                        // identification header.
                        if (vi->version != 0 || vi->channels == 0 || vi->rate <= 0) return OV_EBADHEADER;
                        break;
                    case 3:
                        if (info.Headers.Count != 1) return OV_EBADHEADER;
                        var c = Handles.Get<CommentState>(vc->state);
                        int pos = 7, len = BitConverter.ToInt32(d, pos);
                        c.Vendor = Encoding.UTF8.GetString(d, pos + 4, len);
                        pos += 4 + len;
                        int count = BitConverter.ToInt32(d, pos);
                        pos += 4;
                        for (int i = 0; i < count; i++)
                        {
                            len = BitConverter.ToInt32(d, pos);
                            c.Comments.Add(Encoding.UTF8.GetString(d, pos + 4, len));
                            pos += 4 + len;
                        }
                        vc->comments = c.Comments.Count;
                        break;
                    case 5:
                        // The setup header is only counted here. Its codebooks are first read when
                        // Start builds the NVorbis decoder, so a bad setup header surfaces as
                        // OV_EBADHEADER from vorbis_synthesis_init. libvorbis's headerin unpacks
                        // the setup header and rejects it at this point.
                        if (info.Headers.Count != 2) return OV_EBADHEADER;
                        break;
                    default:
                        return OV_EBADHEADER;
                }
            }
            catch (ArgumentException) { return OV_EBADHEADER; }
            info.Headers.Add(p);
            return 0;
        }

        /// <summary>Starts the decoder once the three headers are in vi.</summary>
        public static int vorbis_synthesis_init(vorbis_dsp_state* vd, vorbis_info* vi)
        {
            var info = Handles.Get<InfoState>(vi->state);
            if (info.Headers.Count != 3) return OV_EFAULT;
            var dsp = new DspState { Headers = info.Headers, Channels = vi->channels };
            if (!Start(dsp)) return OV_EBADHEADER;
            vd->state = Handles.New(dsp);
            return 0;
        }

        /// <summary>Drops what is decoded and buffered, to go on from another page.</summary>
        public static int vorbis_synthesis_restart(vorbis_dsp_state* vd)
        {
            var dsp = Handles.Get<DspState>(vd->state);
            if (dsp == null) return OV_EFAULT;
            dsp.Decoder.Dispose();
            return Start(dsp) ? 0 : OV_EBADHEADER;
        }

        private static bool Start(DspState dsp)
        {
            dsp.Queue = new PacketQueue();
            foreach (var h in dsp.Headers) dsp.Queue.Packets.Enqueue(new PacketBytes(h));
            try { dsp.Decoder = new StreamDecoder(dsp.Queue); }
            catch (ArgumentException) { return false; }
            dsp.Pcm = new float[dsp.Channels][];
            for (int i = 0; i < dsp.Channels; i++) dsp.Pcm[i] = new float[0];
            dsp.PcmCount = 0;
            return true;
        }

        public static void vorbis_dsp_clear(vorbis_dsp_state* vd)
        {
            Handles.Get<DspState>(vd->state)?.Decoder.Dispose();
            Handles.Free(ref vd->state);
        }

        public static int vorbis_block_init(vorbis_dsp_state* vd, vorbis_block* vb)
        {
            vb->state = Handles.New(new BlockState { Dsp = Handles.Get<DspState>(vd->state) });
            return 0;
        }

        public static int vorbis_block_clear(vorbis_block* vb) { Handles.Free(ref vb->state); return 0; }

        /// <summary>Takes an audio packet into the block; OV_ENOTAUDIO for a header packet.</summary>
        public static int vorbis_synthesis(vorbis_block* vb, ogg_packet* op)
        {
            var p = Ogg.Packet(op);
            if (p == null || p.Data.Length == 0 || (p.Data[0] & 1) != 0) return OV_ENOTAUDIO;
            // The packet is only stored here and is decoded when vorbis_synthesis_pcmout next
            // finds nothing buffered. libvorbis's vorbis_synthesis decodes the packet into the
            // block at once.
            Handles.Get<BlockState>(vb->state).Packet = p;
            return 0;
        }

        public static int vorbis_synthesis_blockin(vorbis_dsp_state* vd, vorbis_block* vb)
        {
            var b = Handles.Get<BlockState>(vb->state);
            if (b.Packet == null) return OV_EFAULT;
            var dsp = Handles.Get<DspState>(vd->state);
            dsp.Queue.Packets.Enqueue(new PacketBytes(b.Packet));
            dsp.Queue.EndQueued |= b.Packet.Eos;
            b.Packet = null;
            return 0;
        }

        /// <summary>Gives the decoded samples not yet read, one array per channel; returns their count.</summary>
        public static int vorbis_synthesis_pcmout(vorbis_dsp_state* vd, out float[][] pcm)
        {
            var dsp = Handles.Get<DspState>(vd->state);
            if (dsp.PcmCount == 0) Decode(dsp);
            pcm = dsp.Pcm;
            return dsp.PcmCount;
        }

        /// <summary>Marks the first <paramref name="samples"/> samples pcmout gave as read.</summary>
        public static int vorbis_synthesis_read(vorbis_dsp_state* vd, int samples)
        {
            var dsp = Handles.Get<DspState>(vd->state);
            if (samples > dsp.PcmCount) return OV_EFAULT;
            for (int c = 0; c < dsp.Channels; c++)
                Array.Copy(dsp.Pcm[c], samples, dsp.Pcm[c], 0, dsp.PcmCount - samples);
            dsp.PcmCount -= samples;
            return 0;
        }

        // NVorbis pulls packets until a read is filled and takes a missing packet for the end of the
        // stream, so before the last packet has come a read asks only for what the queued packets
        // surely give, keeping one packet back.
        private static void Decode(DspState dsp)
        {
            int queued = dsp.Queue.Packets.Count;
            int samples = dsp.Queue.EndQueued ? 4096 : MinSamplesPerPacket * (queued - 1);
            if (samples <= 0) return;
            var buffer = new float[samples * dsp.Channels];
            int read = dsp.Decoder.Read(buffer, 0, buffer.Length) / dsp.Channels;
            for (int c = 0; c < dsp.Channels; c++)
            {
                var ch = new float[read];
                for (int i = 0; i < read; i++) ch[i] = buffer[i * dsp.Channels + c];
                dsp.Pcm[c] = ch;
            }
            dsp.PcmCount = read;
        }
    }
}

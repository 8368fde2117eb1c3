/*
 * Decodes an Ogg Vorbis source into interleaved 32-bit float samples through the Ogg and Vorbis
 * bindings. The constructor allocates the native states in Initialize and pushes source blocks
 * until the three header packets are in. It then walks the page headers to learn the decoded
 * length and returns the source to where reading stopped. DecodeBlock syncs pages, pulls packets,
 * finishes the headers to learn rate and channels, and synthesizes audio that interleave turns
 * into bytes. scanPages and getPageForPos map decoded byte positions to page offsets for seeking,
 * and UninitialiseOgg releases the native state.
 */
global using static VorbisLibrary.Ogg;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

using NAudio.Wave;

using VorbisLibrary;
using static VorbisLibrary.Ogg;
using static VorbisLibrary.Vorbis;

namespace LDAudioStreaming
{
    public partial class LDOggStream
    {
        /// <summary>
        /// Header packets read so far; audio follows the third.
        /// </summary>
        private int m_headerPackets = 0;
        /// <summary>
        /// Set when the first page's serial number initialises the stream state; after that, pages
        /// with another serial are refused by ogg_stream_pagein.
        /// </summary>
        private bool m_streamStarted = false;
        /// <summary>
        /// Both stay 0 until the third header packet is read.
        /// </summary>
        private int m_sampleRate = 0;
        private int m_channels = 0;

        public override int SampleRate { get { return m_sampleRate; } }
        public override int Channels { get { return m_channels; } }

        /// <summary>
        /// Opens a whole Ogg Vorbis file for playback; it is read and decoded as playback goes, and can seek.
        /// </summary>
        public LDOggStream(Stream data, bool dynamicGain) : base(0.75f, 300)
        {
            // true means the constructor finished or returned early on null data, so the base is
            // kept. It stays false only when an exception leaves the try, and then the finally
            // disposes the base.
            bool disposing = false;
            try
            {
                if (null == data)
                {
                    disposing = true;
                    return;
                }

                setCanSeek(true);
                m_source = data;

                byte[] block = new byte[FileBlockSize];
                Initialize(block, 0);
                int read;
                // Blocks are pushed until the header count reaches 3 or the source ends; a source
                // with fewer headers leaves sample rate and channels at 0.
                while (m_headerPackets < 3 && (read = data.Read(block, 0, block.Length)) > 0)
                    PushBytes(block, read);

                // scanPages moves the source back to its start, so the read position is saved
                // first and restored afterwards. Passing long.MaxValue makes it walk to the last
                // page, which leaves before as the decoded length in bytes.
                long resume = data.Position, before;
                scanPages(long.MaxValue, out before);
                m_expectedLengthInBytes = before;
                data.Position = resume;

                // The float format matches the interleaved float blocks that interleave produces.
                m_waveFormat = NAudio.Wave.WaveFormat.CreateIeeeFloatWaveFormat(SampleRate, Channels);
                setFFTSize(SampleRate);

                // Set last, as normalization needs the wave format.
                DynamicGain = dynamicGain;

                disposing = true;
            }
            finally
            { if (!disposing) base.Dispose(true); }
        }

        private unsafe void Initialize(byte[] data, int count)
        {
            // These are zeroed native allocations, freed only in UninitialiseOgg.
            oy = alloc<ogg_sync_state>();
            os = alloc<ogg_stream_state>();
            og = alloc<ogg_page>();
            op = alloc<ogg_packet>();
            vi = alloc<vorbis_info>();
            vc = alloc<vorbis_comment>();
            vd = alloc<vorbis_dsp_state>();
            vb = alloc<vorbis_block>();

            ogg_sync_init(oy);
            vorbis_info_init(vi);
            vorbis_comment_init(vc);

            // A sample value is 4 bytes; Read trims its counts to whole multiples of this.
            m_sizeOfSample = sizeof(float);
            m_initialized = true;

            // With a count of 0 nothing is written to the empty sync state, so this returns no
            // blocks at construction.
            List<byte[]> decoded = DecodeBlock(data, 0, count);
            foreach (byte[] block in decoded)
            {
                m_bytesWritten += block.Length;
                m_raw.Write(block, block.Length);
            }
        }

        private static unsafe T* alloc<T>() where T : unmanaged
        {
            return (T*)NativeMemory.AllocZeroed((nuint)sizeof(T));
        }

        /// <summary>
        /// Takes Ogg bytes in and returns the blocks of interleaved float samples they complete.
        /// </summary>
        private unsafe List<byte[]> DecodeBlock(byte[] data, int offset, int count)
        {
            List<byte[]> decoded = new List<byte[]>();
            if (!m_initialized)
                return decoded;

            if (count > 0)
                ogg_sync_write(oy, data, offset, count);

            int result;
            // pageout returns 1 for each complete page, 0 when it needs more bytes, and a negative
            // value after skipping bytes.
            while ((result = ogg_sync_pageout(oy, og)) != 0)
            {
                // Negative: bytes were skipped to find the next page.
                if (result < 0)
                    continue;

                if (!m_streamStarted)
                {
                    ogg_stream_init(os, ogg_page_serialno(og));
                    m_streamStarted = true;
                }

                // Pages of other logical streams are not ours.
                if (ogg_stream_pagein(os, og) < 0)
                    continue;

                while (ogg_stream_packetout(os, op) == 1)
                {
                    if (m_headerPackets < 3)
                    {
                        // A header packet rejected by vorbis_synthesis_headerin is skipped and not
                        // counted.
                        if (vorbis_synthesis_headerin(vi, vc, op) < 0)
                            continue;

                        if (++m_headerPackets == 3)
                        {
                            // Rate and channels come from the info the three headers filled;
                            // interleave and scanPages rely on m_channels from here on.
                            m_sampleRate = vi->rate;
                            m_channels = vi->channels;
                            m_comments.AddRange(vorbis_comment_user_comments(vc));

                            // If synthesis cannot start, m_initialized is cleared and later calls
                            // to DecodeBlock return an empty list.
                            if (vorbis_synthesis_init(vd, vi) == 0)
                                vorbis_block_init(vd, vb);
                            else m_initialized = false;
                        }
                    }
                    else if (vorbis_synthesis(vb, op) == 0)
                    {
                        vorbis_synthesis_blockin(vd, vb);

                        float[][] pcm;
                        int samples;
                        // pcmout gives one array per channel. Each batch is interleaved and then
                        // marked as used with synthesis_read, so the next call returns only new
                        // samples.
                        while ((samples = vorbis_synthesis_pcmout(vd, out pcm)) > 0)
                        {
                            decoded.Add(interleave(pcm, samples));
                            vorbis_synthesis_read(vd, samples);
                        }
                    }
                }
            }
            return decoded;
        }

        private unsafe byte[] interleave(float[][] pcm, int samples)
        {
            // For example, 1024 samples in stereo give 1024 × 2 × 4 = 8192 bytes, laid out as
            // left, right, left, right.
            byte[] block = new byte[samples * m_channels * sizeof(float)];
            fixed (byte* bytes = block)
            {
                float* output = (float*)bytes;
                for (int i = 0; i < samples; i++)
                    for (int c = 0; c < m_channels; c++)
                        *output++ = pcm[c][i];
            }
            return block;
        }

        /// <summary>
        /// Finds the page holding the decoded byte position pos; streamPos gets the decoded position
        /// where that page starts. The decoder restarts, as it resumes at that page.
        /// </summary>
        private unsafe long getPageForPos(long pos, ref long streamPos)
        {
            long before;
            long page = scanPages(pos, out before);
            streamPos = before;
            // Restarting the synthesis state drops what it held from before the jump.
            vorbis_synthesis_restart(vd);
            return page;
        }

        /// <summary>
        /// Walks the page headers of the source from its start. Returns the offset of the first page
        /// whose end granule passes the decoded byte position pos (or the source length), with the
        /// decoded byte position before it.
        /// </summary>
        private long scanPages(long pos, out long before)
        {
            long bytesPerSample = m_channels * sizeof(float);
            // An Ogg page header is 27 bytes, followed by a segment table of up to 255 entries.
            byte[] header = new byte[27 + 255];
            long offset = 0;
            before = 0;

            m_source.Position = 0;
            // The walk stops at the end of the source, or at bytes that do not begin with the
            // "OggS" capture pattern.
            while (m_source.Read(header, 0, 27) == 27 &&
                header[0] == 'O' && header[1] == 'g' && header[2] == 'g' && header[3] == 'S')
            {
                int segments = header[26];
                if (m_source.Read(header, 27, segments) != segments)
                    break;

                // The body length is the sum of the segment table entries.
                int bodyLength = 0;
                for (int i = 0; i < segments; i++)
                    bodyLength += header[27 + i];

                // The granule position is at byte 6 of the header. A page with a granule of 0 or
                // less leaves before unchanged.
                long granule = BitConverter.ToInt64(header, 6);
                if (granule > 0)
                {
                    // For example, stereo gives 8 bytes per sample. A granule of 44100 then covers
                    // 352800 decoded bytes, so a pos of 400000 passes this page and before becomes
                    // 352800.
                    if (granule * bytesPerSample > pos)
                        return offset;
                    before = granule * bytesPerSample;
                }

                // This moves on to the next page header; when the loop ends, offset is the end of
                // the last whole page read.
                offset += 27 + segments + bodyLength;
                m_source.Position = offset;
            }
            return offset;
        }

        protected override unsafe void applyVolume(byte* data, int length, float volume)
        {
            float* samples = (float*)data;
            // length is in bytes, and each float is scaled in place.
            for (int i = 0; i < length / sizeof(float); i++)
                samples[i] *= volume;
        }

        private unsafe void UninitialiseOgg()
        {
            // A second call, or a call before Initialize, does nothing.
            if (oy == null)
                return;
            m_initialized = false;

            // The library states are cleared before their memory is freed, and each pointer is set
            // to null afterwards.
            vorbis_block_clear(vb);
            vorbis_dsp_clear(vd);
            ogg_stream_clear(os);
            vorbis_comment_clear(vc);
            vorbis_info_clear(vi);
            ogg_sync_clear(oy);

            NativeMemory.Free(oy); oy = null;
            NativeMemory.Free(os); os = null;
            NativeMemory.Free(og); og = null;
            NativeMemory.Free(op); op = null;
            NativeMemory.Free(vi); vi = null;
            NativeMemory.Free(vc); vc = null;
            NativeMemory.Free(vd); vd = null;
            NativeMemory.Free(vb); vb = null;
        }
    }
}

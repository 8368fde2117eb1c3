using System;
using System.Collections.Generic;

namespace LDAudioStreaming
{
    /// <summary>
    /// Queue of byte blocks read out in order; a block only partly consumed is held separately with
    /// a read offset into it.
    /// </summary>
    public class PipeStream
    {
        Queue<byte[]> m_data = new Queue<byte[]>();

        //Technically we only ever need one block / channel to be stored partially at once.
        byte[] m_partial;
        int m_posInPartial = 0;
        int m_available = 0;

        /// <summary>
        /// Drops every queued block and the partial block, so Available returns to zero.
        /// </summary>
        public void Clear()
        {
            m_data.Clear();
            m_partial = null;
            m_posInPartial = 0;
            m_available = 0;
        }

        /// <summary>
        /// Count of bytes written but not yet read, across the queue and the partial block.
        /// </summary>
        public int Available { get { return m_available; } }

        /// <summary>
        /// Queues a copy of the first count bytes of data.
        /// </summary>
        public void Write(byte[] data, int count)
        {
            if (count <= 0)
                return;
            byte[] block = new byte[count];
            Array.Copy(data, block, count);
            m_data.Enqueue(block);
            m_available += count;
        }

        /// <summary>
        /// Reads up to count bytes in the order written, without waiting; returns how many were read.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            int read = 0;
            while (read < count)
            {
                if (m_partial == null)
                {
                    if (m_data.Count == 0)
                        break;
                    m_partial = m_data.Dequeue();
                    m_posInPartial = 0;
                }

                int n = Math.Min(count - read, m_partial.Length - m_posInPartial);
                Array.Copy(m_partial, m_posInPartial, buffer, offset + read, n);
                m_posInPartial += n;
                read += n;

                if (m_posInPartial == m_partial.Length)
                    m_partial = null;
            }
            m_available -= read;
            return read;
        }
    }
}

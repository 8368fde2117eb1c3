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
    }
}

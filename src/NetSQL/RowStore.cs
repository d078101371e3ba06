using System;
using System.Collections.Generic;

namespace NetSQL
{
    /// <summary>
    /// Keeps row buffers by key in memory pages of GlobalState.PageSize bytes, the value when the
    /// store is made. A buffer is copied into the last page, or a new one when it does not fit;
    /// inserting under a key again points the key at the new copy.
    /// </summary>
    public class RowStore : IDisposable
    {
        long m_PageSize;
        List<byte[]> m_Pages = new List<byte[]>();
        int m_PageUsed;
        Dictionary<long, (int Page, int Offset, int Length)> m_Index = new Dictionary<long, (int Page, int Offset, int Length)>();
        (int Page, int Offset, int Length) m_Current;

        public RowStore()
        {
            m_PageSize = GlobalState.PageSize;
        }

        /// <summary>
        /// Keeps a copy of buf under key. A buffer larger than a page throws MyDbException.
        /// </summary>
        public void Insert(long key, Row row, byte[] buf)
        {
            if (buf.Length > m_PageSize)
            {
                throw new MyDbException("A buffer of " + buf.Length + " bytes does not fit in a page of " + m_PageSize);
            }

            if (m_Pages.Count == 0 || m_PageUsed + buf.Length > m_PageSize)
            {
                m_Pages.Add(new byte[m_PageSize]);
                m_PageUsed = 0;
            }

            Array.Copy(buf, 0, m_Pages[m_Pages.Count - 1], m_PageUsed, buf.Length);
            m_Index[key] = (m_Pages.Count - 1, m_PageUsed, buf.Length);
            m_PageUsed += buf.Length;
        }

        /// <summary>
        /// Makes the buffer kept under key the current one; false when there is none.
        /// </summary>
        public bool SelectBinaryBuff(long key)
        {
            return m_Index.TryGetValue(key, out m_Current);
        }

        /// <summary>
        /// A copy of the buffer kept under key, or null.
        /// </summary>
        public byte[] GetBinaryBuff(long key)
        {
            if (!SelectBinaryBuff(key))
            {
                return null;
            }

            byte[] buf = new byte[m_Current.Length];
            Array.Copy(m_Pages[m_Current.Page], m_Current.Offset, buf, 0, m_Current.Length);
            return buf;
        }

        public void Dispose()
        {
            m_Pages.Clear();
            m_Index.Clear();
        }
    }
}

using System;

namespace NetSQL
{
    /// <summary>
    /// A long key that compares by value; a null key sorts first.
    /// </summary>
    public class LongSortKey : IComparable
    {
        long m_Value;

        public LongSortKey(long value)
        {
            m_Value = value;
        }

        public int CompareTo(object obj)
        {
            return obj == null ? 1 : m_Value.CompareTo(((LongSortKey)obj).m_Value);
        }
    }
}

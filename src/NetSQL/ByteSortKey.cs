using System;

namespace NetSQL
{
    /// <summary>
    /// A byte key that compares by value; a null key sorts first.
    /// </summary>
    public class ByteSortKey : IComparable
    {
        byte m_Value;

        public ByteSortKey(byte value)
        {
            m_Value = value;
        }

        public int CompareTo(object obj)
        {
            return obj == null ? 1 : m_Value.CompareTo(((ByteSortKey)obj).m_Value);
        }
    }
}

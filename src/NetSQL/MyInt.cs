using System;

namespace NetSQL
{
    /// <summary>
    /// An int key for BPlusTree, which needs a class: compares by value, and above null.
    /// </summary>
    public class MyInt : IComparable
    {
        int m_Value;

        public MyInt(int value)
        {
            m_Value = value;
        }

        public int CompareTo(object obj)
        {
            return obj == null ? 1 : m_Value.CompareTo(((MyInt)obj).m_Value);
        }
    }
}

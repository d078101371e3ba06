using System;

namespace NetSQL
{
    /// <summary>
    /// A column's type and its width in bytes; String has no fixed width and takes -1.
    /// </summary>
    public class FieldBase
    {
        /// <summary>
        /// The width of each DbDataType, indexed by the enum's value.
        /// </summary>
        static readonly int[] k_Lengths = { 1, 1, 2, 2, 4, 8, 8, -1, 8, 8, 4 };

        /// <summary>
        /// The CLR type of each DbDataType's values, indexed by the enum's value. DateTime stands
        /// at Date and at DateTime.
        /// </summary>
        internal static readonly Type[] k_ClrTypes = { typeof(byte), typeof(sbyte), typeof(char), typeof(short), typeof(int), typeof(long), typeof(double), typeof(string), typeof(DateTime), typeof(DateTime), typeof(float) };

        public FieldBase(DbDataType type, int length)
        {
            m_Type = type;
            m_Length = length;
        }

        /// <summary>
        /// The width a column of the given type takes.
        /// </summary>
        public static int GetLength(DbDataType type)
        {
            return k_Lengths[(int)type];
        }

        DbDataType m_Type;
        public DbDataType Type
        {
            get
            {
                return m_Type;
            }
            set
            {
                m_Type = value;
            }
        }

        int m_Length;
        public int Length
        {
            get
            {
                return m_Length;
            }
            set
            {
                m_Length = value;
            }
        }
    }
}

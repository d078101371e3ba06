/*
 * Turns one column value into a self-describing byte record and back. GetBytes writes a 7-bit
 * encoded Id, then a flags byte whose low six bits hold the DbDataType and whose top two bits mark
 * a missing name and a missing value. After that come the name as a length-prefixed string and the
 * value, either in the type's fixed little-endian width or as a length-prefixed string. Parse
 * reads that sequence from any offset of a larger buffer and reports where it stopped, so
 * Row.Deserialize can read field after field.
 */
using System;
using System.IO;

namespace NetSQL
{
    /// <summary>
    /// A column together with one value, boxed as the column type's CLR type (DateTime for Date
    /// and DateTime), or null. GetBytes writes the Id, a byte holding the type and what is null,
    /// the name and the value; Parse reads them back.
    /// </summary>
    public class FieldInstance : Field
    {
        /// <summary>
        /// Type values must stay below 64 so that bits 6 and 7 stay free for the two flags.
        /// </summary>
        const int k_TypeMask = 0x3F;
        const int k_NoName = 0x40;
        const int k_NoValue = 0x80;
        /// <summary>
        /// Keeps the low 62 bits; DateTime ticks never reach 2^62, which leaves the top two bits
        /// for the Kind (0 to 2).
        /// </summary>
        const long k_TicksMask = 0x3FFFFFFFFFFFFFFF;

        /// <summary>
        /// Copies the column's type, width, Id and name but no value, so the new instance starts
        /// with a null Value.
        /// </summary>
        public FieldInstance(Field field)
            : base(field)
        {
            Id = field.Id;
            FieldName = field.FieldName;
        }

        object m_Value;
        public object Value
        {
            get
            {
                return m_Value;
            }
            set
            {
                m_Value = value;
            }
        }

        public byte[] GetBytes()
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(ms);
            writer.Write7BitEncodedInt(Id);
            // Example: Id 3, an Int named Age holding 42, gives 03, flags 04, then 03 'A' 'g' 'e',
            // then 2A 00 00 00, ten bytes in all. An unnamed String with no value gets flags 07 |
            // 40 | 80 = C7 and nothing after it.
            writer.Write((byte)((int)Type | (FieldName == null ? k_NoName : 0) | (m_Value == null ? k_NoValue : 0)));
            if (FieldName != null)
            {
                writer.Write(FieldName);
            }

            if (m_Value != null)
            {
                switch (Type)
                {
                    // A value that Convert cannot turn into the column's type, or that lies
                    // outside its range, throws here.
                    case DbDataType.Byte: writer.Write(Convert.ToByte(m_Value)); break;
                    case DbDataType.SByte: writer.Write(Convert.ToSByte(m_Value)); break;
                    // A char is written as its 16-bit code unit rather than through the writer's
                    // text encoding, so it always takes the two bytes its width gives.
                    case DbDataType.Char: writer.Write((ushort)Convert.ToChar(m_Value)); break;
                    case DbDataType.Short: writer.Write(Convert.ToInt16(m_Value)); break;
                    case DbDataType.Int: writer.Write(Convert.ToInt32(m_Value)); break;
                    case DbDataType.Long: writer.Write(Convert.ToInt64(m_Value)); break;
                    case DbDataType.Double: writer.Write(Convert.ToDouble(m_Value)); break;
                    case DbDataType.Float: writer.Write(Convert.ToSingle(m_Value)); break;
                    case DbDataType.String: writer.Write(m_Value.ToString()); break;
                    // The ticks and the Kind share one long, as in DateTime itself; a Date keeps
                    // its day only.
                    case DbDataType.Date:
                    case DbDataType.DateTime:
                        DateTime dt = Convert.ToDateTime(m_Value);
                        if (Type == DbDataType.Date)
                        {
                            dt = dt.Date;
                        }
                        writer.Write(dt.Ticks | ((long)dt.Kind << 62));
                        break;
                }
            }

            writer.Flush();
            return ms.ToArray();
        }

        /// <summary>
        /// Reads one field written by GetBytes at buf[start]; next is the index just past it.
        /// </summary>
        public static FieldInstance Parse(byte[] buf, int start, out int next)
        {
            MemoryStream ms = new MemoryStream(buf);
            ms.Position = start;
            BinaryReader reader = new BinaryReader(ms);
            int id = reader.Read7BitEncodedInt();
            int flags = reader.ReadByte();
            DbDataType type = (DbDataType)(flags & k_TypeMask);
            // The Field is rebuilt from the type alone, so Length is the type's standard width.
            // The name is read only when the no-name flag is clear.
            Field field = new Field(type, (flags & k_NoName) != 0 ? null : reader.ReadString());
            field.Id = id;
            FieldInstance fi = new FieldInstance(field);

            if ((flags & k_NoValue) == 0)
            {
                switch (type)
                {
                    case DbDataType.Byte: fi.Value = reader.ReadByte(); break;
                    case DbDataType.SByte: fi.Value = reader.ReadSByte(); break;
                    case DbDataType.Char: fi.Value = (char)reader.ReadUInt16(); break;
                    case DbDataType.Short: fi.Value = reader.ReadInt16(); break;
                    case DbDataType.Int: fi.Value = reader.ReadInt32(); break;
                    case DbDataType.Long: fi.Value = reader.ReadInt64(); break;
                    case DbDataType.Double: fi.Value = reader.ReadDouble(); break;
                    case DbDataType.Float: fi.Value = reader.ReadSingle(); break;
                    case DbDataType.String: fi.Value = reader.ReadString(); break;
                    case DbDataType.Date:
                    case DbDataType.DateTime:
                        long packed = reader.ReadInt64();
                        // The shift is unsigned, so the Kind comes down as 0 to 3 without sign
                        // extension.
                        fi.Value = new DateTime(packed & k_TicksMask, (DateTimeKind)((ulong)packed >> 62));
                        break;
                }
            }

            // The stream spans the whole buffer, so Position is already the index in buf of the
            // next field.
            next = (int)ms.Position;
            return fi;
        }
    }
}

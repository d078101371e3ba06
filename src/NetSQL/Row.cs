using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace NetSQL
{
    /// <summary>
    /// The field instances of one record, in order. Serialize writes a mark byte, the field count
    /// and each field's GetBytes, so a row read back knows its own names and types.
    /// </summary>
    public class Row
    {
        /// <summary>
        /// First byte of every serialized row, so that a zeroed slot is told apart from a row.
        /// </summary>
        const byte k_RowMark = 0xA5;

        List<FieldInstance> m_Fields;
        Hashtable m_FieldNameHashTable;

        /// <summary>
        /// Keeps the given list itself, in its order.
        /// </summary>
        public Row(List<FieldInstance> fields)
        {
            m_Fields = fields;
        }

        /// <summary>
        /// One new instance, with a null value, for each field.
        /// </summary>
        public Row(List<Field> fields)
        {
            m_Fields = new List<FieldInstance>();
            foreach (Field field in fields)
            {
                m_Fields.Add(new FieldInstance(field));
            }
        }

        public int Count
        {
            get
            {
                return m_Fields.Count;
            }
        }

        public FieldInstance this[int index]
        {
            get
            {
                return m_Fields[index];
            }
        }

        /// <summary>
        /// The field of that name, ignoring case, or null. A name in the map that
        /// SetFieldNameHashTable handed in is found through it; others by a scan.
        /// </summary>
        public FieldInstance this[string name]
        {
            get
            {
                if (m_FieldNameHashTable != null && name != null)
                {
                    object index = m_FieldNameHashTable[name.ToUpper()];
                    if (index != null)
                    {
                        // The map counts from the field after RecNo.
                        return m_Fields[(int)index + 1];
                    }
                }

                foreach (FieldInstance fi in m_Fields)
                {
                    if (string.Equals(fi.FieldName, name, StringComparison.OrdinalIgnoreCase))
                    {
                        return fi;
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Takes the table's map of upper-cased names to indexes counted from the field after
        /// RecNo.
        /// </summary>
        public void SetFieldNameHashTable(Hashtable htbl)
        {
            m_FieldNameHashTable = htbl;
        }

        public byte[] Serialize()
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(ms);
            writer.Write(k_RowMark);
            writer.Write7BitEncodedInt(m_Fields.Count);
            foreach (FieldInstance fi in m_Fields)
            {
                writer.Write(fi.GetBytes());
            }

            writer.Flush();
            return ms.ToArray();
        }

        /// <summary>
        /// Reads a row written by Serialize; bytes after it, such as a slot's zero padding, are
        /// ignored. Bytes that hold no row throw MyDbException.
        /// </summary>
        public static Row Deserialize(byte[] buf)
        {
            if (buf == null || buf.Length == 0 || buf[0] != k_RowMark)
            {
                throw new MyDbException("The buffer holds no row");
            }

            try
            {
                BinaryReader reader = new BinaryReader(new MemoryStream(buf, 1, buf.Length - 1));
                int count = reader.Read7BitEncodedInt();
                int next = 1 + (int)reader.BaseStream.Position;
                List<FieldInstance> fields = new List<FieldInstance>();
                for (int i = 0; i < count; i++)
                {
                    fields.Add(FieldInstance.Parse(buf, next, out next));
                }

                return new Row(fields);
            }
            catch (Exception e)
            {
                throw new MyDbException("The buffer holds no valid row: " + e.Message, e);
            }
        }

        public byte[] ToBytes()
        {
            return Serialize();
        }

        public static Row Parse(byte[] buf)
        {
            return Deserialize(buf);
        }

        public byte[] ToBinaryBuff()
        {
            return Serialize();
        }

        public static Row FromBinaryBuff(byte[] buf)
        {
            return Deserialize(buf);
        }
    }
}

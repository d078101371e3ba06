using System;
using System.Collections.Generic;
using System.IO;

namespace NetSQL
{
    /// <summary>
    /// What every table file holds before its records: a 1024-byte header area with RecordSize as
    /// four bytes and then the header row, whose fields are RecNo (a Long with Id 0) and the
    /// table's fields with Ids 1 to n. CreateTable writes it and OpenTable reads it.
    /// </summary>
    public class TableBase
    {
        public const string RecNoHeaderName = "RecNo";

        protected Row _header;

        int m_RecordSize;
        public int RecordSize
        {
            get
            {
                return m_RecordSize;
            }
            set
            {
                m_RecordSize = value;
            }
        }

        /// <summary>
        /// The header fields, RecNo first.
        /// </summary>
        public List<Field> Header
        {
            get
            {
                List<Field> fields = new List<Field>();
                for (int i = 0; i < _header.Count; i++)
                {
                    fields.Add(_header[i]);
                }

                return fields;
            }
        }

        /// <summary>
        /// A new row of the header fields with null values on every call.
        /// </summary>
        public Row DefaultRow
        {
            get
            {
                return new Row(Header);
            }
        }

        public static void CreateTable(string[] names, Type[] types, int recordSize, string file)
        {
            List<Field> fields = new List<Field>();
            for (int i = 0; i < names.Length; i++)
            {
                // DateTime stands at Date and at DateTime, so the last match gives DateTime.
                int type = Array.LastIndexOf(FieldBase.k_ClrTypes, types[i]);
                if (type < 0)
                {
                    throw new MyDbException("Unsupported column type " + types[i] + " for " + names[i]);
                }

                fields.Add(new Field((DbDataType)type, names[i]));
            }

            CreateTable(fields, recordSize, file);
        }

        /// <summary>
        /// Creates the file, or empties it, holding the header only.
        /// </summary>
        public static void CreateTable(List<Field> fields, int recordSize, string file)
        {
            List<FieldInstance> header = new List<FieldInstance>();
            header.Add(new FieldInstance(new Field(DbDataType.Long, RecNoHeaderName)));
            for (int i = 0; i < fields.Count; i++)
            {
                FieldInstance fi = new FieldInstance(fields[i]);
                fi.Id = i + 1;
                header.Add(fi);
            }

            byte[] row = new Row(header).Serialize();
            if (4 + row.Length > 1024)
            {
                throw new MyDbException("The table header does not fit in 1024 bytes");
            }

            byte[] buf = new byte[1024];
            BitConverter.GetBytes(recordSize).CopyTo(buf, 0);
            row.CopyTo(buf, 4);
            File.WriteAllBytes(file, buf);
        }

        protected void OpenTable(FileStream fs, bool synchronizedAccess)
        {
            byte[] buf = new byte[1024];
            fs.Seek(0, SeekOrigin.Begin);
            if (fs.ReadAtLeast(buf, buf.Length, false) < buf.Length)
            {
                throw new MyDbException("The file holds no table header");
            }

            RecordSize = BitConverter.ToInt32(buf, 0);
            _header = Row.Deserialize(buf[4..]);
        }
    }
}

/*
 * Holds one stored record: a number, a status byte and its list of field instances, which the Row
 * property wraps for field lookup.
 */
using System.Collections.Generic;

namespace NetSQL
{
    public class DataRecord
    {
        public DataRecord()
        {
        }

        long m_Number;
        public long Number
        {
            get
            {
                return m_Number;
            }
            set
            {
                m_Number = value;
            }
        }

        byte m_Status;
        public byte Status
        {
            get
            {
                return m_Status;
            }
            set
            {
                m_Status = value;
            }
        }

        List<FieldInstance> m_FieldList;
        public List<FieldInstance> FieldList
        {
            get
            {
                return m_FieldList;
            }
            set
            {
                m_FieldList = value;
            }
        }

        /// <summary>
        /// Each read builds a new Row over the same list.
        /// </summary>
        public Row Row
        {
            get
            {
                return new Row(m_FieldList);
            }
        }

        /// <summary>
        /// FieldList must be assigned first; the constructor leaves it null.
        /// </summary>
        public void AddField(FieldInstance field)
        {
            m_FieldList.Add(field);
        }
    }
}
